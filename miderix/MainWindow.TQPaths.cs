/*
 * Finds, checks and saves the folders for the two games tagged TQ and GD: the save folder, the
 * game install folder and this program's own database file. Candidate install folders come from
 * the Windows registry and from Steam library manifests, which ParseVDF2JSON turns into JSON for
 * Newtonsoft's dynamic parser. Each candidate becomes a combobox item built by AddPath2Combobox,
 * and the DropDownClosed handlers read the path back out of that item's fixed layout. The Check
 * methods test for a marker file in each folder, log or show a message box on failure, and write
 * accepted paths to config. CheckTQDBPath also seeds settings files in the save folder and
 * replaces dbHelper when the database file changes.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using D2Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Colors = System.Windows.Media.Colors;
using Path = System.IO.Path;
using DialogResult = System.Windows.Forms.DialogResult;
using ComboBox = System.Windows.Controls.ComboBox;

namespace miderix
{
    public partial class MainWindow
    {

        /// <summary>
        /// Builds a combobox item that shows a highlighted source label ("Default", "Registry",
        /// "Steam") beside the path. The path label must stay the second child of the panel,
        /// because the DropDownClosed handlers cast each level and read it back through
        /// Children[1]; changing this layout breaks them.
        /// </summary>
        void AddPath2Combobox(string label, string path, ComboBox dest)
        {
            var _label = new Label();
            _label.Content = label;
            _label.Background = new SolidColorBrush(Colors.Aqua);
            _label.FontWeight = FontWeights.Bold;
            _label.BorderBrush = new SolidColorBrush(Colors.Black);
            _label.BorderThickness = new Thickness(2);

            var _path = new Label();
            _path.Content = path;

            StackPanel myStackPanel = new StackPanel();
            myStackPanel.Orientation = Orientation.Horizontal;
            myStackPanel.Children.Add(_label);
            myStackPanel.Children.Add(_path);

            // The item's Content is an InlineUIContainer, the exact type the DropDownClosed
            // handlers cast to.
            var _insert = new InlineUIContainer(myStackPanel);

            ComboBoxItem _newItem = new ComboBoxItem();
            _newItem.Content = _insert;
            dest.Items.Add(_newItem);
        }

        /// <summary>
        /// Converts a line-based VDF stream into JSON properties by recursion. A line that splits
        /// on double quotes into three parts, such as "AppState" giving ["", "AppState", ""], opens
        /// a nested object whose body is parsed by a recursive call. A key/value line such as
        /// "installdir"  "Foo" splits into five parts and writes property parts[1] with string
        /// value parts[3]. A trimmed "}" ends the current level, and end of stream also returns.
        /// </summary>
        void ParseVDF2JSON(StreamReader file, JsonTextWriter jw)
        {
            string line = " ";
            while (line != "" || (!file.EndOfStream))
            {
                line = file.ReadLine();
                if (line == null)
                {
                    return;
                }

                line = line.Trim();

                if (line == "}")
                {
                    return;
                }

                string[] LineSplitted = line.Split('"');
                if (LineSplitted.Count() == 3)
                {
                    string name = LineSplitted[1];
                    // пропустим открывающую {
                    file.ReadLine();
                    jw.WritePropertyName(name);
                    jw.WriteStartObject();
                    // The recursive call consumes lines up to and including the matching "}", so
                    // the WriteEndObject after it pairs with the WriteStartObject before it.
                    ParseVDF2JSON(file, jw);
                    jw.WriteEndObject();
                }
                else
                {
                    jw.WritePropertyName(LineSplitted[1]);
                    jw.WriteValue(LineSplitted[3]);
                }

            }
        }

        /// <summary>
        /// Checks the TQ setup in a fixed order and stops at the first failure. The save folder
        /// must pass first, because the database path is derived from it, and dpFileTQDB is enabled
        /// only after that. A true result means all three checks passed.
        /// </summary>
        bool CheckTQGamePaths()
        {
            if (!CheckPath2TQSave(true))
                return false;

            dpFileTQDB.IsEnabled = true;

            if (!CheckTQDBPath())
                return false;

            if (!CheckPath2TQGame(true))
                return false;

            return true;
        }

        /// <summary>
        /// Accepts tbPath2TQSave only if it contains Sys\winsys.dxb. With logging true a failure
        /// goes to lbLOG; CheckSelectedPath2TQSave passes false and shows a message box instead. On
        /// success it also runs CheckTQDBPath and ignores that result.
        /// </summary>
        bool CheckPath2TQSave(bool logging)
        {
            var fn = Path.Combine(tbPath2TQSave.Text, "Sys", "winsys.dxb");
            if (!File.Exists(
                fn
            ))
            {

                if (logging)
                {
                    // The ListBoxItem only assembles the message; just its text is passed on to
                    // AddLogRow.
                    ListBoxItem lbi6 = new ListBoxItem();
                    lbi6.Foreground = new SolidColorBrush(Colors.DarkOrange);
                    lbi6.Content = "!!!ОШИБКА!!! Папка с файлами сохранения TITAN QUEST не найдена по сохраненному в настройках пути: [" +
                                   tbPath2TQSave.Text + "]";
                    this.AddLogRow(this.lbLOG, -1, lbi6.Content.ToString(), true);
                }
                return false;
            }

            CheckTQDBPath();
            return true;
        }

        /// <summary>
        /// Accepts tbPath2TQGame only if Database\database.arz exists below it. With logging false
        /// the failure is silent and the caller reports it.
        /// </summary>
        bool CheckPath2TQGame(bool logging)
        {
            string dbFile = Path.Combine(tbPath2TQGame.Text, "Database", "database.arz");
            if (!File.Exists(dbFile))
            {
                if (logging)
                {
                    ListBoxItem lbi6 = new ListBoxItem();
                    lbi6.Foreground = new SolidColorBrush(Colors.DarkOrange);
                    lbi6.Content = "!!!ОШИБКА!!! Папка с файлами игры TITAN QUEST не найдена по сохраненному в настройках пути:" + dbFile + "]";
                    this.AddLogRow(this.lbLOG, 1, lbi6.Content.ToString(), true);
                }
                return false;
            }

            return true;
        }

        bool CheckTQDBPath()
        {
            // The caption defaults to the remote-toggle text on every call and is switched to the
            // local text below only when the path is remote.
            butConnectTQRemoteDB.IsEnabled = true;
            butConnectTQRemoteDB.Content = translation.Button_ToggleRemoteDBText;

            bool dbRemote = tbPath2TQDB.Text.StartsWith("http://");

            if (dbRemote)
            {
                butConnectTQRemoteDB.Content = translation.Button_ToggleLocalDBText;
            }
            else
            {
                tbPath2TQDB.Text = DB_Check("TQ", tbPath2TQSave.Text);
                if (tbPath2TQDB.Text == "")
                    return false;
            }

            config.Path2TQDB = tbPath2TQDB.Text;
            config.Save();

            // скопировать Маску сбора предметов для сохранения, если её еще нет
            var appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // File.Copy and XDocument.Save do not create missing directories, so this part relies
            // on the MIDERIX folder already existing inside the save folder.
            var miderixPath = Path.Combine(tbPath2TQSave.Text, "MIDERIX");
            var miderixGrabFilterFileName = Path.Combine(miderixPath, "GrabFilter.xml");
            // Because existence is checked first and overwrite is false, a filter the user has
            // edited is never replaced.
            if (!File.Exists(miderixGrabFilterFileName))
                File.Copy(Path.Combine(appFolder, "GrabFilters", "TQ-GrabFilter.xml"), miderixGrabFilterFileName, false);
            var miderixMentorSettingsFileName = Path.Combine(miderixPath, "MentorSettings.xml");
            if (!File.Exists(miderixMentorSettingsFileName))
            {
                // A new settings document with an empty Group root is written only when none
                // exists, so existing settings are kept.
                XDocument xroot = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
                xroot.Add(new XElement("Group"));
                xroot.Save(miderixMentorSettingsFileName);
            }

            // файл БД изменился
            if (NTQVGameData != null)
                if (tbPath2TQDB.Text != NTQVGameData.GetDBFileName())
                {
                    // если DBHelper уже выполняется, то сначала остановить его
                    if (dbHelper != null)
                        dbHelper.Stop();

                    dbHelper = new DBHelper(NLogger, this, "TQ", tbPath2TQDB.Text);
                    // SharedDBEnabled is copied from the radio button when the helper is created.
                    // The count comes from the new helper, so it reflects the newly selected
                    // database file.
                    dbHelper.SharedDBEnabled = rbutSharedDBEnabled.IsChecked.Value;

                    tbDBTotalItemsCount.Text = dbHelper.ItemsCount().ToString();
                }

            return true;
        }
        
        /// <summary>
        /// Always returns true and always leaves tbPath2TQDB holding the MIDERIX\miderixTQ.db path,
        /// even if creating the file fails. When the file is missing, it enables the create button
        /// and calls that button's handler directly with a null sender and null args, which the
        /// handler does not use.
        /// </summary>
        bool CheckLocalTQDBPath()
        {
            // проверим, что существует база нашей программы в папке игръ, если нет то предложим создать
            // сначала имя нашей базы зависит от пути к сохранениям
            var _DB = Path.Combine(tbPath2TQSave.Text, "MIDERIX", "miderixTQ.db");
            if (!File.Exists(_DB))
            {
                tbPath2TQDB.Text = translation.TextBoxTQDBFileNotFoundText;
                butCreateTQDBFolder.IsEnabled = true;
                butCreateTQDBFolder_Click(null, null);
            }

            // создадим паку для бэкапов
            Directory.CreateDirectory(Path.Combine(tbPath2TQSave.Text, "MIDERIX", "Backup", "Characters"));

            // Writes over the not-found text set above, so afterwards the box shows the path
            // rather than the message.
            tbPath2TQDB.Text = _DB;
            return true;
        }

        /// <summary>
        /// Opens a WinForms folder dialog starting at the current text and, on OK, stores the
        /// choice and checks it. Unlike the DropDownClosed handlers, it does not call
        /// CheckGamesInitialization.
        /// </summary>
        void butSelectTQGameFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();

            dlg.SelectedPath = tbPath2TQGame.Text;

            DialogResult resl = dlg.ShowDialog();

            if (resl == System.Windows.Forms.DialogResult.OK)
            {
                tbPath2TQGame.Text = dlg.SelectedPath;
                CheckSelectedPath2TQGame();
            }
        }

        /// <summary>
        /// Works the same way for the save folder; CheckSelectedPath2TQSave also enables or
        /// disables dpFileTQDB.
        /// </summary>
        void butSelectTQSaveFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();

            dlg.SelectedPath = tbPath2TQSave.Text;

            DialogResult resl = dlg.ShowDialog();

            if (resl == System.Windows.Forms.DialogResult.OK)
            {
                tbPath2TQSave.Text = dlg.SelectedPath;
                CheckSelectedPath2TQSave();
            }

        }

        /// <summary>
        /// Copies the template miderix.db from the program folder into the save folder's MIDERIX
        /// subfolder as miderixTQ.db. The copy does not overwrite, so an existing file makes
        /// File.Copy throw and the user sees the error box. CheckGamesInitialization runs only
        /// after a successful copy.
        /// </summary>
        void butCreateTQDBFolder_Click(object sender, RoutedEventArgs e)
        {
            string path = tbPath2TQSave.Text;

            path = Path.Combine(path, "MIDERIX");
            // создадим папку miderix в сохранениях
            Directory.CreateDirectory(path);
            // скопируем в папку с сохранениями базу из дирректории программы
            path = Path.Combine(path, "miderixTQ.db");

            var appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            try
            {
                File.Copy(Path.Combine(appFolder, "miderix.db"), path, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не могу скопировать файл пустой БД в папку с сохранениями.\n" + ex.Message, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            CheckGamesInitialization(true);
        }

        /// <summary>
        /// Reads the chosen path back from the item built by AddPath2Combobox, going from
        /// ComboBoxItem to InlineUIContainer to panel to the second Label. Closing the dropdown
        /// with nothing selected returns early. CheckGamesInitialization(true) runs whatever the
        /// check finds; the check only decides whether config is saved.
        /// </summary>
        void tbPath2TQGame_DropDownClosed(object sender, EventArgs e)
        {
            ComboBoxItem cbi = (ComboBoxItem)this.tbPath2TQGame.SelectedItem;
            if (cbi == null)
                return;

            InlineUIContainer iuc = (InlineUIContainer)cbi.Content;
            Panel p = (Panel)iuc.Child;
            Label _path = (Label)p.Children[1];
            tbPath2TQGame.Text = _path.Content.ToString();

            CheckSelectedPath2TQGame();
            CheckGamesInitialization(true);
        }

        /// <summary>
        /// Works the same way for the save-folder combobox, so the item layout rule from
        /// AddPath2Combobox applies here too.
        /// </summary>
        void tbPath2TQSave_DropDownClosed(object sender, EventArgs e)
        {
            ComboBoxItem cbi = (ComboBoxItem)this.tbPath2TQSave.SelectedItem;
            if (cbi == null)
                return;

            InlineUIContainer iuc = (InlineUIContainer)cbi.Content;
            Panel p = (Panel)iuc.Child;
            Label _path = (Label)p.Children[1];
            tbPath2TQSave.Text = _path.Content.ToString();

            CheckSelectedPath2TQSave();
            CheckGamesInitialization(true);
        }

        /// <summary>
        /// On success saves the game path to config. On failure it shows a message box rather than
        /// logging, which is why CheckPath2TQGame is called with logging false.
        /// </summary>
        void CheckSelectedPath2TQGame()
        {
            if (CheckPath2TQGame(false))
            {
                config.Path2TQGame = tbPath2TQGame.Text;
                config.Save();
            }
            else
            {
                MessageBox.Show("В указанной в настройках папке не обнаружены файлы игры + [" + Path.Combine(tbPath2TQGame.Text, "Database", "database.arz") + "].", null, MessageBoxButton.OK, MessageBoxImage.Hand);
            }

        }

        /// <summary>
        /// dpFileTQDB is enabled or disabled to match the result, so choosing a database file is
        /// only possible while the save folder is valid.
        /// </summary>
        void CheckSelectedPath2TQSave()
        {
            bool ok = CheckPath2TQSave(false);
            dpFileTQDB.IsEnabled = ok;
            if (ok)
            {
                config.Path2TQSave = tbPath2TQSave.Text;
                config.Save();
            }
            else
            {
                MessageBox.Show("В указанной в настройках папке не обнаружены файлы сохранений [" + Path.Combine(tbPath2TQSave.Text, "Sys", "winsys.dxb") + "].", null, MessageBoxButton.OK, MessageBoxImage.Hand);
            }

        }

        /// <summary>
        /// Marking the routed event handled stops the selection change from bubbling up to handlers
        /// on parent elements.
        /// </summary>
        void tbPath2TQSave_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Offers a fixed save location under the user's Documents folder as a "Default" candidate
        /// without checking that it exists; it is checked only when chosen.
        /// </summary>
        void FindTQSaveFolder()
        {
            var p = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var d = p + "\\My Games\\Titan Quest - Immortal Throne\\SaveData";

            AddPath2Combobox("Default", d, tbPath2TQSave);
        }

        /// <summary>
        /// Lists install folders recorded under HKLM. A 64-bit process reads the WOW6432Node
        /// branch, where keys written by 32-bit installers appear. If a key along the chain is
        /// missing, OpenSubKey returns null and the next call throws, and the catch turns that into
        /// a quiet return.
        /// </summary>
        void FindTQGameFolderInRegistry()
        {
            // первым делом глянем в реестр windows
            // путь к игре в разных местах реестра может хранится
            bool x64 = Environment.Is64BitProcess;

            RegistryKey regk;

            try
            {
                // 32-битный
                //                HKEY_LOCAL_MACHINE\SOFTWARE\Iron Lore\Titan Quest Immortal Throne\Install Path
                // HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Iron Lore\Titan Quest Immortal Throne\Install Path
                if (x64)
                    regk = Registry.LocalMachine
                        .OpenSubKey("SOFTWARE")
                        .OpenSubKey("WOW6432Node")
                        .OpenSubKey("Iron Lore");
                else
                    regk = Registry.LocalMachine
                        .OpenSubKey("Software")
                        .OpenSubKey("Iron Lore");

                // The last key can be null without anything throwing, so it is turned into the
                // same exception to reuse the catch.
                if (regk == null)
                    throw new NullReferenceException();
            }
            catch (NullReferenceException)
            {
                return;
            }

            List<string> folderlist = new List<string>();

            // запросим все подкаталоги
            foreach (string sGameVersion in regk.GetSubKeyNames())
            {
                // Each child key is read as one install. Children without an "install location"
                // value are skipped, and the one name excluded below is never offered.
                var regValue = regk.OpenSubKey(sGameVersion).GetValue("install location", null);
                if (regValue == null)
                    continue;

                var s = regValue.ToString();

                if (s != null && sGameVersion != "Titan Quest")
                {
                    // Doubled backslashes are collapsed, so C:\\Games\\X becomes C:\Games\X.
                    AddPath2Combobox("Registry", s.Replace("\\\\", "\\"), tbPath2TQGame);
                }
            }
        }

        /// <summary>
        /// Collects Steam library folders and looks in each for known app manifest files, adding
        /// each install it finds to the TQ or GD game combobox. The main library comes from the
        /// SteamExe registry value and the others from libraryfolders.vdf. A failure at any stage
        /// either ends the search quietly or skips that entry.
        /// </summary>
        void FindGameFolderInSteam()
        {
            // steam может хранить свои игры на нескольких устройствах, сначала попробуем найти стим, найдем папку основную
            // далее зная её попробуем запустить парсинг основной папки steam для поиска всех возможных библиотек (путей)


            RegistryKey regkSteam;

            try
            {
                regkSteam = Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("Valve").OpenSubKey("Steam");
                if (regkSteam == null)
                    throw new NullReferenceException();
            }
            catch (NullReferenceException)
            {
                return;
            }

            if (regkSteam == null)
                return;

            List<String> steamLibraryFolderList = new List<string>();
            // сначала посмотрим находится ли steam где то в папке, определяемой реестром
            var steamExeValue = regkSteam.GetValue("SteamExe", null);
            if (steamExeValue == null)
                return;

            // Turns the executable path into its folder: c:/steam/steam.exe becomes
            // c:\steam\steam.exe and then c:\steam. The removal is case-sensitive, so it matches
            // only a lowercase file name.
            string steamFolder = steamExeValue.ToString().Replace("/", "\\").Replace("\\steam.exe", "");
            // в любом случае попробуем парсить основную папку
            steamLibraryFolderList.Add(steamFolder + "\\steamapps");

            string vdf = Path.Combine(steamFolder, "steamapps", "libraryfolders.vdf");
            // Without the library list the method returns here, so no manifests are searched,
            // including in the main folder added above.
            if (!File.Exists(vdf))
                return;

            var file = new StreamReader(new FileStream(vdf, FileMode.Open));

            StringBuilder sb = new StringBuilder();
            JsonTextWriter jw = new JsonTextWriter(new StringWriter(sb));
            ParseVDF2JSON(file, jw);

            // The parser writes no enclosing object, so braces are added around its output to form
            // one JSON object.
            var str = "{" + sb + "}";
            jw.Close();
            file.Close();

            dynamic parsedData = JsonConvert.DeserializeObject(str);
            // If the mixed-case key gives null, the lowercase key is tried instead.
            dynamic o = parsedData.LibraryFolders;

            // файл может перейти в строчной формат
            if (o == null)
                o = parsedData.libraryfolders;

            // Only entries whose name parses as an integer and whose value converts to a string
            // are used; anything else throws and the empty catch skips it. For example, key "1"
            // with file text D:\\Games\\Steam is escaped again when written as JSON and read back
            // as D:\\Games\\Steam. It is then collapsed to D:\Games\Steam and stored as
            // D:\Games\Steam\steamapps.
            foreach (var keyValue in o)
            {
                try
                {
                    // учитываем только библиотеки с числовым номером
                    int libraryIndex = int.Parse(keyValue.Name);
                    string _val = keyValue.Value;
                    steamLibraryFolderList.Add(_val.Replace("\\\\", "\\") + "\\steamapps");
                }
                catch
                {
                    ;
                }
            }


            // Maps manifest file names to the game tag that picks the destination combobox;
            // several names share one tag.
            Dictionary<string, string> gameManifests = new Dictionary<string, string>();
            gameManifests.Add("appmanifest_4550.acf", "TQ");
            gameManifests.Add("appmanifest_475150.acf", "TQ");
            gameManifests.Add("appmanifest_741350.acf", "TQ");
            gameManifests.Add("appmanifest_219990.acf", "GD");
            gameManifests.Add("appmanifest_642280.acf", "GD");

            // теперь сможем искать файлики для игры согласно пути
            foreach (var library in steamLibraryFolderList)
            {
                // Every library is tried against every manifest. A missing file, or a manifest
                // without AppState.installdir, throws and is skipped, so only manifests that are
                // present and complete add an entry.
                foreach (var manifest in gameManifests)
                {
                    try
                    {
                        string filename = library + "\\" + manifest.Key;

                        file = new StreamReader(new FileStream(filename.Replace("\\\\", "\\"), FileMode.Open));
                        sb = new StringBuilder();
                        jw = new JsonTextWriter(new StringWriter(sb));

                        ParseVDF2JSON(file, jw);
                        jw.Close();
                        file.Close();

                        str = "{" + sb + "}";
                        dynamic o2 = JsonConvert.DeserializeObject(str);

                        // The install folder is library\common\installdir, for example
                        // D:\Games\Steam\steamapps\common\Foo.
                        string gamePath = library + @"\common\" + (string)o2.AppState.installdir;

                        AddPath2Combobox("Steam", gamePath.Replace("\\\\", "\\"),
                            manifest.Value == "TQ" ? tbPath2TQGame : tbPath2GDGame);
                    }
                    catch
                    {
                        ;
                    }
                }
            }
        }

        /// <summary>
        /// Does for GD what CheckTQGamePaths does for TQ, with the same order and early returns,
        /// enabling dpFileGDDB once the save folder passes.
        /// </summary>
        bool CheckGDGamePaths()
        {
            if (!CheckPath2GDSave(true))
                return false;

            dpFileGDDB.IsEnabled = true;

            if (!CheckGDDBPath())
                return false;

            if (!CheckPath2GDGame(true))
                return false;

            return true;
        }

        /// <summary>
        /// Accepts the GD save folder only if it contains transfer.gst. On success it runs
        /// CheckGDDBPath and ignores that result.
        /// </summary>
        bool CheckPath2GDSave(bool logging)
        {
            var fn = Path.Combine(tbPath2GDSave.Text, "transfer.gst");
            if (!File.Exists(
                fn
            ))
            {

                if (logging)
                {
                    ListBoxItem lbi6 = new ListBoxItem();
                    lbi6.Foreground = new SolidColorBrush(Colors.DarkOrange);
                    lbi6.Content = "!!!ОШИБКА!!! Папка с файлами сохранения GRIM DAWN не найдена по сохраненному в настройках пути: [" +
                                   tbPath2GDSave.Text + "]";
                    this.AddLogRow(this.lbLOG, -1, lbi6.Content.ToString(), true);
                }
                return false;
            }

            CheckGDDBPath();
            return true;
        }

        /// <summary>
        /// Uses the same Database\database.arz marker as the TQ check, applied to tbPath2GDGame.
        /// </summary>
        bool CheckPath2GDGame(bool logging)
        {
            string dbFile = Path.Combine(tbPath2GDGame.Text, "Database", "database.arz");
            if (!File.Exists(dbFile))
            {
                if (logging)
                {
                    ListBoxItem lbi6 = new ListBoxItem();
                    lbi6.Foreground = new SolidColorBrush(Colors.DarkOrange);
                    lbi6.Content = "!!!ОШИБКА!!! Папка с файлами игры GRIM DAWN не найдена по сохраненному в настройках пути:" + dbFile + "]";
                    this.AddLogRow(this.lbLOG, -1, lbi6.Content.ToString(), true);
                }
                return false;
            }

            return true;
        }

    }
}
