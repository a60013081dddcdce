/*
 * Code-behind for the main window. It holds the state of the stash, filter, rune and builder
 * pages, and switches between the game codes TQ, GD and D2. The constructor assigns the delegate
 * fields, builds the shared brushes and images, and calls InitializeComponent. When the window
 * loads, Window_Loaded restores saved settings into the path boxes and radio buttons, creates the
 * Database and D2Database singletons, and calls CheckGamesInitialization to enable the tabs and
 * run the game menu handler. FilterDBItems gathers the filter controls into a FilterDBItemsThread
 * and a ShowDBItemsThread, which share the FilteredItems list and filteringWaitHandle.
 * AddLogRowFunc writes coloured log rows into a TextBlock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TQVaultData;
using NLog;
using WMEncoding = System.Text.Encoding;
using Microsoft.EntityFrameworkCore;
using DBModel;
using System.Security.Principal;
using System.Windows.Media.Effects;
using System.Xml;
using System.Xml.Linq;
using System.Net.Http;
using System.Xml.XPath;
using Microsoft.CSharp;
using Microsoft.VisualBasic.FileIO;
using miderix.Properties;
using System.Security.Policy;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using D2Data;
using NLog.Fluent;
using System.Windows.Media.Media3D;

namespace miderix
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
    #region DELEGATES
        /// <summary>
        /// Takes a quest index; the constructor assigns MentorRefreshCharacterPagesFunc to the
        /// MentorRefreshCharacterPages field of this type.
        /// </summary>
        public delegate void DelegateMentorRefreshCharacterPagesFunc(int questIndex);
    #endregion DELEGATES
        /// <summary>
        /// Suffixes read by position: the first entry is empty and the next two are the literal
        /// "(N)" and "(H)" strings.
        /// </summary>
        private string[] _D2DifficultySuffix = new[] { "", "(N)", "(H)" };
        private PlayerCollection currentCharacter = null;
        private XDocument mQuestXmlFile = null;
        private XDocument sQuestXmlFile = null;
        private CGDQuestFile questFile = null;
        private Dictionary<string, string> oschLinks = null;
        private Dictionary<string, string> shrnLinks = null;
        private WebClient webClient = new WebClient();
        private int f_GTCheckListPageIsLoaded = 0;
        private bool f_MentorChangeCharacterFromEvent = true;
        /// <summary>
        /// The hex ARGB string is parsed once into a brush that stays reused for the window's
        /// lifetime.
        /// </summary>
        private Brush brushQuestName = (Brush)new BrushConverter().ConvertFrom("#FF6078E2");
    #region RWCALC
        private SortedDictionary<string, int> _runeUsedInRWTotal = new SortedDictionary<string, int>();
        private Dictionary<string, UIElement> _runeCountTextBoxes = new Dictionary<string, UIElement>();
        private Dictionary<string, UIElement> _runewordUI = new Dictionary<string, UIElement>();
        private Dictionary<string, Dictionary<string, int>> _runeInRunewords = new Dictionary<string, Dictionary<string, int>>();
        private Dictionary<string, StackPanel> _runeTooltips = new Dictionary<string, StackPanel>();
        private long _selectedSuitDBID = -1;
    #region BUILDER
        public BUILDERGDC BUILDER_LoadedGDC { get; set; } = new BUILDERGDC();
        /// <summary>
        /// Pack URIs load these pictures from resources compiled into the miderix assembly, not
        /// from disk.
        /// </summary>
        private BitmapImage blueprintPic = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/blueprint.png", UriKind.RelativeOrAbsolute));
        private BitmapImage blueprintPic1 = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/blueprint1.png", UriKind.RelativeOrAbsolute));

    #endregion BUILDER
    #endregion RWCALC
    #region DROPCALCD2
        public Dictionary<string, List<UIElement>> _itemUICountLabels = new Dictionary<string, List<UIElement>>();
    #endregion DROPCALCD2
        #region GameData
        Stopwatch _watch = new Stopwatch();
        #endregion GameData

        #region STASH_LOADER
        private string uniqueItemsFilePath = "";
        private string itemNamesFilePath = "";
        private string itemTypesFilePath = "";
        private string setItemsFilePath = "";
        private string setsFilePath = "";
        private string itemStatCostFilePath = "";
        private string itemModifiersFilePath = "";
        private string englishFilePath = "";
        private string[] armorLines = null;
        private string[] miscLines = null;
        private string[] weaponsLines = null;
        private List<ItemData> itemDataList = new List<ItemData>();
        /// <summary>
        /// The version string that Window_Loaded compares against the name of the *.xyz marker file
        /// in the working directory.
        /// </summary>
        private string MIDERIXVersion = "1.1.5";
        #endregion STASH_LOADER
        #region DB
        private ShowDBItemsThread drawDBItemsThread = null;
        private Random rand = new Random();
        private miderix.Properties.Settings config = null;
        GameData NTQVGameData = null;
        public DBHelper dbHelper = null;
        #endregion DB
        #region STASH_MANAGER

        /// <summary>
        /// Pixel size of one stash cell. GetCursorCell divides by it, and each tile geometry built
        /// in the constructor is cellSize - 1 on a side.
        /// </summary>
        int cellSize = 24;
        Grid ActiveTransferStashGrid = null;
        Grid SuitsGrid = null;

        PlayerCollection loadedPlayer = null;

        Canvas SelectedItem = null;
        bool selectionMoveItem = false;

        Brush SelectionGreenBrush = new SolidColorBrush(Colors.LightGreen);
        Brush SelectionRedBrush = new SolidColorBrush(Colors.Red);
        Brush SelectionGreenStrokeBrush = new SolidColorBrush(Colors.LightGreen);
        Brush SelectionRedStrokeBrush = new SolidColorBrush(Colors.Red);
        Brush SelectionTransparentBrush = new SolidColorBrush(Colors.Transparent);

        ThreadGrabItemsFromFiles giffThread = null;

        GeometryDrawing geodCIPositive = null;
        GeometryDrawing geodCINegative = null;
        #endregion STASH_MANAGER
        #region BASE
        string currentGameInternal = "TQ";
        bool f_GameInitialized = false;
        bool f_ctrlPressed = false;
        bool f_Selected = false;
        #endregion BASE

        #region EVENTS
        public MainWindow()
        {
            // Logging is switched off globally through LogManager before anything else runs, so
            // NLog calls made later stay silent.
            LogManager.DisableLogging();
            // Create delegates
            UpdateCountLabel = UpdateCountLabelFunc;
            MentorRefreshCharacterPages = MentorRefreshCharacterPagesFunc;
            AddLogRow = AddLogRowFunc;

            dropShadowEffect = new DropShadowEffect();
            dropShadowEffect.Color = Colors.Black;
            dropShadowEffect.ShadowDepth = 2;
            dropShadowEffect.Direction = 310;
            dropShadowEffect.Opacity = 100;
            dropShadowEffect.BlurRadius = 1;

            geodCIPositive = new GeometryDrawing(Brushes.Lime, new Pen(Brushes.DarkGray, 0.2),
                new RectangleGeometry(new Rect(0, 0, cellSize - 1, cellSize - 1)));
            geodCINegative = new GeometryDrawing(Brushes.Lime, new Pen(Brushes.DarkGray, 0.2),
                new RectangleGeometry(new Rect(0, 0, cellSize - 1, cellSize - 1)));
            // DataContext is set to the window itself before InitializeComponent, so XAML bindings
            // resolve against this window's public properties such as BUILDER_LoadedGDC.
            DataContext = this;
            // Named controls only exist after this call; the tbRunewordCalc check at the end of
            // the constructor depends on that.
            InitializeComponent();

            GeometryDrawing checkerBoardDrawing = new GeometryDrawing(Brushes.Black, new Pen(Brushes.DarkGray, 0.2),
                new RectangleGeometry(new Rect(0, 0, cellSize - 1, cellSize - 1 )));
            // The black square drawing is tiled (TileMode.Tile), so dbrush repeats it across
            // whatever area it fills.
            dbrush = new DrawingBrush(checkerBoardDrawing);
            dbrush.TileMode = TileMode.Tile;

            imageSearch = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/search.png", UriKind.RelativeOrAbsolute));

            imageAutoGathererOn = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/magneton.png", UriKind.RelativeOrAbsolute));
            imageAutoGathererOff = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/magnetoff.png", UriKind.RelativeOrAbsolute));

            imageCheckIn = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/checkIn.png", UriKind.RelativeOrAbsolute));
            imageCheckNone = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/checkNone.png", UriKind.RelativeOrAbsolute));
            // The path is relative to the current directory. If that file is absent, the runeword
            // calculator tab is disabled for the rest of the session.
            if (!File.Exists("References\\playing_vnp.txt")) tbRunewordCalc.IsEnabled = false;
        }
        #region LoggingFunctionsFuncDelegated
        /// <summary>
        /// Status picks the base colour: -99 violet red, 0 white, 1 green-yellow, -1 red, and any
        /// other value wheat. The format is split on '{'. In each piece, the digits before '}'
        /// index mparams. A Color parameter only sets the brush for the next placeholder and emits
        /// nothing. Any other parameter is cast to string and added as a shadowed Run. Example:
        /// "{0}{1} done" with (Colors.Red, "x") gives "x" in red, then " done" in the base colour.
        /// </summary>
        private void AddColorRow2TextBlock(TextBlock tb, int status, string mformat, bool wrap = true, params object[] mparams)
        {
            Brush baseBrush = Brushes.Wheat;
            switch (status)
            {
                case -99:
                    baseBrush = Brushes.MediumVioletRed;
                    break;
                case 0:
                    baseBrush = Brushes.White;
                    break;
                case 1:
                    baseBrush = Brushes.GreenYellow;
                    break;
                case -1:
                    baseBrush = Brushes.Red;
                    break;
            }

            // Text before the first '{' becomes the first piece and is written in the base colour.
            // A '}' with no numeric index in front of it makes Int32.Parse throw.
            string[] pstr = mformat.Split('{');
            Brush locBrush = baseBrush;
            foreach (string substring in pstr)
            {
                string str = substring;
                int ind = -1;

                var endInd = str.IndexOf('}');
                if (endInd >= 0)
                {
                    ind = Int32.Parse(str.Substring(0, endInd));
                    str = substring.Remove(0, endInd + 1);
                    // Non-Color parameters go through a cast to string, so any other type throws
                    // InvalidCastException. An index beyond mparams throws
                    // IndexOutOfRangeException.
                    if (mparams[ind] is System.Windows.Media.Color)
                    {
                        locBrush = new SolidColorBrush((System.Windows.Media.Color)mparams[ind]);
                        // Skipping here keeps the colour in locBrush for the next piece, and the
                        // text after this placeholder's '}' in the same piece is not written.
                        continue;
                    }
                    var runparam = new Run((string)mparams[ind]);
                    runparam.SetValue(UIElement.EffectProperty, dropShadowEffect);
                    runparam.Foreground = locBrush;
                    tb.Inlines.Add(runparam);
                    // The brush goes back to base after each placeholder, so a Color applies to
                    // only one following run.
                    locBrush = baseBrush;
                }
                Run run = new Run(str);
                run.Foreground = locBrush;
                tb.Inlines.Add(run);
                locBrush = baseBrush;
            }
            // A trailing CRLF run ends the row unless wrap is false, which lets callers build one
            // line from several calls.
            if (wrap)
            {
                Run rAdd = new Run("\r\n");
                rAdd.Foreground = baseBrush;
                tb.Inlines.Add(rAdd);
            }
        }
        /// <summary>
        /// Public entry assigned to the AddLogRow delegate in the constructor; Window_Loaded passes
        /// that delegate to the D2Database constructor.
        /// </summary>
        public void AddLogRowFunc(TextBlock tb, int status, string mformat, bool wrap = true, params object[] mparams)
        {
            AddColorRow2TextBlock(tb, status, mformat, wrap, mparams);
        }
        #endregion LoggingFunctionsFuncDelegated

        /// <summary>
        /// Collapses the tab strip of the given TabControl through the "headerPanel" part of the
        /// TabControlStyle1 template. It returns early when the control is null or not yet loaded,
        /// because template parts are only found after the template is applied.
        /// </summary>
        private void HideTabItemHeaders(TabControl tabControl)
        {
            if (tabControl == null)
                return;
            if (!tabControl.IsLoaded)
                return;
            // FindResource throws if TabControlStyle1 is missing from the resource lookup chain.
            Style fixer = this.FindResource("TabControlStyle1") as Style;
            foreach (Setter setter in fixer.Setters)
            {
                if (setter.Property == TemplateProperty)
                {
                    ControlTemplate template = (ControlTemplate)setter.Value;
                    TemplateContent content = template.Template;
                    // FindName with tabControl as templated parent finds the part only when that
                    // control actually uses this template; otherwise it returns null and nothing
                    // is changed.
                    DependencyObject headerPanel = template.FindName("headerPanel", tabControl) as DependencyObject;
                    if (headerPanel != null)
                    {
                        headerPanel.SetValue(TabPanel.VisibilityProperty, Visibility.Collapsed);
                    }
                }
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GDSFilterDialog.Visibility = Visibility.Collapsed;

            SetRegistryWebBrowserHack();
            HideTabItemHeaders(tabControl);
            string path = Environment.CurrentDirectory;
            // The marker name is the first *.xyz file with its directory and extension stripped.
            // Example: "1.1.4.xyz" gives "1.1.4", which differs from "1.1.5", so every marker is
            // deleted and "1.1.5.xyz" is created. With no marker, null also counts as different.
            var lastRunVersion = Directory.GetFiles(path, "*.xyz")
                .FirstOrDefault()?.Replace(path+"\\","").Replace(".xyz", "");
            if (lastRunVersion != MIDERIXVersion)
            {
                foreach (var file in Directory.GetFiles(path, "*.xyz").Where(item => item.EndsWith(".xyz")))
                {
                    File.Delete(file);
                }
                File.Create($"{MIDERIXVersion}.xyz").Close();
            }
            // Settings must be loaded before the reads below, and ReadTranslationFiles must run
            // before D2Database gets translation.CollectionPanTitles.
            config = miderix.Properties.Settings.Default;
            ReadTranslationFiles();

            tbPath2TQGame.Text = config.Path2TQGame;
            tbPath2TQSave.Text = config.Path2TQSave;
            tbPath2TQDB.Text = config.Path2TQDB;
            tbPath2GDGame.Text = config.Path2GDGame;
            tbPath2GDSave.Text = config.Path2GDSave;
            tbPath2GDDB.Text = config.Path2GDDB;
            tbPath2D2Game.Text = config.Path2D2Game;
            tbPath2D2Save.Text = config.Path2D2Save;
            tbPath2D2DB.Text = config.Path2D2DB;
            CurrentGame = config.LastGame;
            // Any saved game code other than TQ, GD or D2 is replaced by TQ and written back, so
            // the rest of the method sees one of the three.
            if (CurrentGame != "TQ" && CurrentGame != "GD" && CurrentGame != "D2")
            {
                CurrentGame = "TQ";
                config.LastGame = CurrentGame;
                config.Save();
            }
            if (config.InterfaceMoveItem == "1") rbutMoveItem.IsChecked = true;
            else rbutMoveCursor.IsChecked = true;
            // The auto-gatherer always starts off, whatever was stored; the setting is changed in
            // memory but not saved here.
            config.AutoGatherer = "0";
            rbutGrabberDisabled.IsChecked = true;
            if (config.Sound == "1") rbutGrabberSoundOn.IsChecked = true;
            else rbutGrabberSoundOff.IsChecked = true;
            if (config.ClearEnhancementsOnImport == "1") rbutClearEnhancementsOn.IsChecked = true;
            else rbutClearEnhancementsOff.IsChecked = true;
            if (config.AttributeFilterType == "2") rbutAttrFilterGDS.IsChecked = true;
            else if (config.AttributeFilterType == "0") rbutAttrFilterSimple.IsChecked = true;
            else rbutAttrFilterINGAME.IsChecked = true;
            // For D2, a stored in-game attribute filter is downgraded to the simple filter and
            // saved; the lines below also disable the in-game option unless the game is GD or TQ,
            // and GDS unless it is GD.
            if (CurrentGame == "D2" && rbutAttrFilterINGAME.IsChecked == true)
            {
                rbutAttrFilterSimple.IsChecked = true;
                config.AttributeFilterType = "0";
                config.Save();
            }
            rbutAttrFilterINGAME.IsEnabled = (CurrentGame == "GD" || CurrentGame == "TQ")?true:false;
            rbutAttrFilterGDS.IsEnabled = (CurrentGame == "GD") ? true : false;
            if (config.CollectionsAutoCalc == "1") rbutCollectionsAutoCalcOn.IsChecked = true;
            else rbutCollectionsAutoCalcOff.IsChecked = true;
            // The shared database option is honoured and enabled only when the process runs with
            // administrator rights.
            if (IsRunAsAdmin() && config.SharedDB == "1") rbutSharedDBEnabled.IsChecked = true;
            else rbutSharedDBDisabled.IsChecked = true;
            rbutSharedDBEnabled.IsEnabled = IsRunAsAdmin();
            if (config.BuilderMode == "1") rbutBuilderModeEnabled.IsChecked = true;
            else rbutBuilderModeDisabled.IsChecked = true;
            if (config.SCHC) rbutSoftcore.IsChecked = true;
            else rbutHardcore.IsChecked = true;
            cbRWCalc_FilterSockets.SelectedIndex = 0;
            ClearSelection();
            rtbDesc.NavigateToString("<body bgcolor=\"#2e291f\" scroll=\"no\"></body>");
            // Global singletons are created before the game check, because the menu handler called
            // from CheckGamesInitialization may rely on them.
            Database.DB = new Database();
            Database.DB.TQLanguage = "";
            TQData.MapName = "main";
            D2Database.IsD2R = true;
            D2Database.DB = new D2Database(translation.CollectionPanTitles, lbLOGError, AddLogRow);
            DispatcherTimer timer = new DispatcherTimer();
            // When the check returns true, the method ends here, so the timer is never started and
            // TabMenu keeps whatever the menu handler selected.
            if (CheckGamesInitialization()) return;
            timer.Tick += StartAnimTimer_Tick;
            timer.Interval = new TimeSpan(0, 0, 10);
            timer.Start();
            TabMenu.SelectedIndex = 2;
        }
        private void StartAnimTimer_Tick(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Sets f_GameInitialized from the path check for the current game; for any other code it
        /// keeps its previous value. It then enables the vault, collections and utilities tabs from
        /// that flag. The loot calculator shows only for TQ and GD, the runeword and D2 loot tabs
        /// only for D2, and the builder only for GD with BuilderMode "1". With fromSettings, it
        /// invokes the context menu item for the game (index 0 TQ, 1 GD, 2 D2) and returns true.
        /// </summary>
        private bool CheckGamesInitialization(bool fromSettings = true)
        {
            if (CurrentGame == "TQ")
            {
                f_GameInitialized = CheckTQGamePaths();
            }
            if (CurrentGame == "GD")
            {
                f_GameInitialized = CheckGDGamePaths();
            }
            if (CurrentGame == "D2")
            {
                f_GameInitialized = CheckD2GamePaths();
            }
            tbVault.IsEnabled = f_GameInitialized;
            tbCollections.IsEnabled = f_GameInitialized;
            tbUtils.IsEnabled = f_GameInitialized;
            tbLootCalc.Visibility = (f_GameInitialized && CurrentGame!="D2" ? Visibility.Visible : Visibility.Collapsed);
            tbRunewordCalc.Visibility = (f_GameInitialized && CurrentGame == "D2" ? Visibility.Visible : Visibility.Collapsed);
            tbD2LootCalc.Visibility = (f_GameInitialized && CurrentGame == "D2" ? Visibility.Visible : Visibility.Collapsed);
            tbBuilder.IsEnabled = (f_GameInitialized && CurrentGame == "GD" && config.BuilderMode == "1");
            if (fromSettings)
            {
                // MenuItem_Click receives null event arguments, so that handler must not read them
                // on this path.
                if (CurrentGame == "GD") { MenuItem_Click((tbGameMenu.ContextMenu.Items[1] as MenuItem), null); return true; }
                if (CurrentGame == "TQ") { MenuItem_Click((tbGameMenu.ContextMenu.Items[0] as MenuItem), null); return true; }
                if (CurrentGame == "D2") { MenuItem_Click((tbGameMenu.ContextMenu.Items[2] as MenuItem), null); return true; }
            }
            return false;
        }
        #endregion EVENTS
        #region INTERFACE

        #region STASH_MANAGER
        /// <summary>
        /// Converts the mouse position over ActiveTransferStashGrid into a cell index. Subtracting
        /// half a cell before rounding selects the cell whose 24-pixel span holds the point.
        /// Example: x=50 gives (50-12)/24 = 1.58, rounded to 1.58 → 2; x=40 gives 1.17 → 1. Exact
        /// borders follow Math.Round's round-to-even rule (x=24 → 0, x=48 → 2). Points outside the
        /// grid give negative or too-large indices, since nothing clamps them.
        /// </summary>
        private Point GetCursorCell()
        {
            Point pt = Mouse.GetPosition(ActiveTransferStashGrid);
            int x = (int)Math.Round((pt.X - (cellSize / 2)) / cellSize);
            int y = (int)Math.Round((pt.Y - (cellSize / 2)) / cellSize);
            return new Point(x, y);
        }
        private void butSaveTransferStash_Click(object sender, RoutedEventArgs e)
        {
            NTQVGameData.SaveAllModifiedStashes();
        }
        /// <summary>
        /// Returns to filter page 0, unchecks the filter toggle, resets every control and reruns
        /// the filter, so the list shows all items again.
        /// </summary>
        private void butShowAll_Click(object sender, RoutedEventArgs e)
        {
            tcFilter.SelectedIndex = 0;
            butFilter.IsChecked = false;
            ClearFilterTab();
            FilterDBItems();
        }
        /// <summary>
        /// Resets the filter controls to their defaults. The requirement boxes get "0" and a level
        /// range of 0 to 250, values that FilterDBItems can parse.
        /// </summary>
        public void ClearFilterTab()
        {
            tbFilterItemName.Text = "";
            List<DockPanel> UnFilteredList = new List<DockPanel>();
            // The clear handlers are called with null sender and args, so they must work without
            // either.
            butFilterTypeClear_Click(null, null);
            butFilterRarityClear_Click(null, null);
            foreach (DockPanel dp in FilterPanel.Children.OfType<DockPanel>())
            {
                UnFilteredList.Add(dp);
            }

            ClearAttributesFilter();
            tbFilterReqLvlMin.Text = "0";
            tbFilterReqLvlMax.Text = "250";
            tbFilterReqStr.Text = "0";
            tbFilterReqDex.Text = "0";
            tbFilterReqInt.Text = "0";
            cbFilterSet.SelectedIndex = -1;
        }

        /// <summary>
        /// Reads every filter control and starts the filter and display objects. Each attribute row
        /// must be a DockPanel with a Grid holding a ToggleButton and a Button, plus an inner
        /// DockPanel with a TextBox; First() throws if any part is missing.
        /// </summary>
        private void FilterDBItems()
        {
            ClearSelection();
            Dictionary<string, string> attributesToBeFiltered = new Dictionary<string, string>();
            List<string> attributesToBeFilteredOut = new List<string>();
            foreach (var child in FilterPanelAttributes.Children)
            {
                if (child is DockPanel)
                {
                    var grd = ((DockPanel)child).Children.OfType<Grid>().First();
                    var tTB = grd.Children.OfType<ToggleButton>().First();
                    var valuePanel = ((DockPanel)child).Children.OfType<DockPanel>().First();
                    var valueTextBox = valuePanel.Children.OfType<System.Windows.Controls.TextBox>().First();
                    // Rows whose toggle still shows the placeholder prompt are ignored. An empty
                    // value is written back as "0" before use.
                    if ((string)tTB.Content != "выберите аттрибут")
                    {
                        if (valueTextBox.Text == "")
                            valueTextBox.Text = "0";
                        var tsw = grd.Children.OfType<System.Windows.Controls.Button>().First().Content;
                        // A "+" button includes the attribute's Tag with its value, and any other
                        // content excludes it. A Tag repeated among included rows makes
                        // Dictionary.Add throw.
                        if (tsw.ToString() == "+")
                            attributesToBeFiltered.Add(tTB.Tag.ToString(), valueTextBox.Text);
                        else
                            attributesToBeFilteredOut.Add(tTB.Tag.ToString());
                    }
                }
            }

            NTQVIRequirements reqs = new NTQVIRequirements();
            // int.Parse throws FormatException if a requirement box is empty or not numeric.
            reqs.LevelMin = int.Parse(tbFilterReqLvlMin.Text);
            reqs.LevelMax = int.Parse(tbFilterReqLvlMax.Text);
            reqs.STR = int.Parse(tbFilterReqStr.Text);
            reqs.DEX = int.Parse(tbFilterReqDex.Text);
            reqs.INT = int.Parse(tbFilterReqInt.Text);

            string setFilter = "";
            if (cbFilterSet.SelectedIndex >= 0)
                setFilter= ((KeyValuePair<string, TTQSetDesc>)cbFilterSet.SelectedItem).Key;

            string itypefilter = "";
            // A type or rarity filter string is built only when the "all" checkbox is not checked;
            // IsChecked != true also covers the indeterminate state. Otherwise the string stays
            // empty.
            if (((CheckBox)tvTypeAll.Header).IsChecked != true)
                RecurseTVItem(tvTypeAll.Items, 3, ref itypefilter, false);

            string irarityfilter = "";
            if (((CheckBox)tvRarityAll.Header).IsChecked != true)
                RecurseTVItem(tvRarityAll.Items, 3, ref irarityfilter, false);

            FilteredItems = new List<TItem>();
            int isInGameMode = 0;// 2 - GDS only, 1 - InGame only, 0 - Simple
            if (rbutAttrFilterGDS.IsChecked == true)
                isInGameMode = 2;
            if (rbutAttrFilterINGAME.IsChecked == true)
                isInGameMode = 1;

            // FilteredItems is replaced with a new list just before this call and is passed by
            // ref. The filter object and the ShowDBItemsThread created below share that list,
            // filteringWaitHandle and butFilterDBWait.
            var t = new FilterDBItemsThread(NTQVGameData, dbHelper, tbFilterItemName.Text, attributesToBeFiltered, attributesToBeFilteredOut, isInGameMode,
                reqs, setFilter, itypefilter, irarityfilter,
                ref FilteredItems, translation, filteringWaitHandle, butFilterDBWait);
            // The count label's Tag is reset to 0 before the display object is created for the new
            // result.
            tbDBItemsCount.Tag = 0;
            this.drawDBItemsThread = new ShowDBItemsThread(DBItemList, ref FilteredItems, 100, 0, filteringWaitHandle, tbDBItemsCount, butFilterDBWait);
        }

        /// <summary>
        /// Checking the toggle loads the saved filter, shows filter page 2, collapses both tree
        /// views and closes both dropdown toggles. Unchecking shows page 1. ClearSelection runs
        /// first and resets the item list toggle to page 0.
        /// </summary>
        private void butFilter_Click(object sender, RoutedEventArgs e)
        {
            ClearSelection();
            tcItemsListToggle.SelectedIndex = 0;
            if (((ToggleButton)sender).IsChecked.Value)
            {
                LoadFilterFromConfig();
                tcFilter.SelectedIndex = 2;
                // UpdateLayout applies the combo box templates so that Template.FindName("tg") can
                // find the inner toggle; before that the lookup can return null.
                cbFilterType.UpdateLayout();
                cbFilterRarity.UpdateLayout();
                tvItemTypes.Visibility = Visibility.Collapsed;
                var toggle1 = (ToggleButton)cbFilterType.Template.FindName("tg", cbFilterType);
                toggle1.IsChecked = false;
                tvItemRarities.Visibility = Visibility.Collapsed;
                toggle1 = (ToggleButton)cbFilterRarity.Template.FindName("tg", cbFilterRarity);
                toggle1.IsChecked = false;
                SetcbItemTypesText();
            }
            else
            {
                tcFilter.SelectedIndex = 1;
            }
        }
        #endregion STASH_MANAGER

        private void DBItemList_KeyDown(object sender, KeyEventArgs e)
        {
            var t = new ListBoxItem();
            t.Content = ((ListBoxItem)sender).Content;
        }
        #endregion INTERFACE
    }
}
