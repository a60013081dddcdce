/*
 * Builds the Formulas tab of the collection view in two stages, grouping the entries of
 * dbHelper.FormulasCollection1 by their "rarity" and "classId" values. CreateFormulasCollectionPan
 * runs once per panel: it adds one collapsed Expander per rarity/class pair, whose header shows a
 * coloured title, a found/total count, a check image and a hidden loading label. Expanding a group
 * fires FormulasCGExpanded, which turns the Expander's Tag back into rarity and class and fills
 * its empty WrapPanel with tiles from DrawFormulaItemBorder. Both stages call
 * dbHelper.TogglePauseRedrawThread(true) before building controls, and DrawFormulaItemBorder
 * registers each tile in _itemUICountLabels.
 */
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Threading;

namespace miderix {
    public partial class MainWindow : Window {
        #region Formulas
        /// <summary>
        /// Returns at once if the Formulas StackPanel already has children, so calling it again
        /// adds no duplicate groups. Otherwise it builds every group header and leaves the item
        /// tiles empty until a group is expanded.
        /// </summary>
        private void CreateFormulasCollectionPan() {
            NLogger.Debug("CreateFormulasCollectionPan STARTED: page=FORMULAS");
        
            //Get the Formulas TabItem
            TabItem formulasTPI = CollectionTabControl.Items.OfType<TabItem>().Where(ti => ti.Tag.ToString() == "FORMULAS").First();
            // Depends on the tab's layout being Grid, then ScrollViewer, then StackPanel; any
            // other layout makes a cast yield null and the next line throw.
            StackPanel formulasTPScrollPan = (formulasTPI.Content as Grid).Children.OfType<ScrollViewer>().First().Content as StackPanel;
            UIElementCollection childrens = formulasTPScrollPan.Children;

            //Check if the Formulas collection grid are already created
            if(childrens.Count > 0)
                return;

            //The width used for all WrapPanel is the CollectionTabControl.ActualWidth - Converter: Width - 30 (for the ScrollBar width)
            Binding myBinding = new Binding("ActualWidth");
            myBinding.ElementName = "CollectionTabControl";
            myBinding.Converter = new WindowWidth30Converter();
            // Pauses the redraw thread while many controls are created; this method only pauses
            // it.
            dbHelper.TogglePauseRedrawThread(true);

            //Order by rarity
            List<string> listRarity = dbHelper.FormulasCollection1.Select(r => r.Value["rarity"]).Distinct().ToList();
            // Both lists are sorted ascending, but each group is inserted at index 0 further down,
            // so the last rarity and class in sort order is displayed first.
            listRarity.Sort();

            foreach (string rarity in listRarity) {
                // A deferred LINQ query, so it scans the whole collection again each time it is
                // used for a class.
                var dictRarity = dbHelper.FormulasCollection1.Where(r => r.Value["rarity"] == rarity);
                //Filters all iClass
                List<string> listClasses = dictRarity.Select(c => c.Value["classId"]).Distinct().ToList();
                listClasses.Sort(); //Sort Class names

                foreach (string iClass in listClasses) {
                    //Filters all items with the same iClass and gather its ids
                    var dictItemsWithClass = dictRarity.Where(i => i.Value["classId"] == iClass);
                    
                    // Stays empty until the group is expanded; FormulasCGExpanded treats an empty
                    // WrapPanel as "not loaded yet".
                    WrapPanel wpColl = new WrapPanel();
                    wpColl.HorizontalAlignment = HorizontalAlignment.Stretch;
                    wpColl.SetBinding(WidthProperty, myBinding);
                    wpColl.Orientation = Orientation.Horizontal;
                    wpColl.Margin = new Thickness(0, 0, 0, 0);

                    Expander ExpItem = new Expander();
                    // Every Expander made here gets the same Name, taken from the tab's Name with
                    // "CollectionTabItem" replaced by "exp".
                    ExpItem.Name = formulasTPI.Name.Replace("CollectionTabItem", "exp");
                    ExpItem.SetValue(Expander.ForegroundProperty, new SolidColorBrush(Colors.White));
                    // An entry counts as found only when its "Found" value is exactly the string
                    // "1".
                    int FoundCount = dictItemsWithClass.Where(i1 => i1.Value["Found"] == "1").Count();

                    Label cName = new Label();
                    // A chain of independent ifs, so a later match overrides an earlier one and
                    // the class checks win over rarity. For example, rarity "RARE" with class
                    // "ItemRelic" ends on tag letter "K", and "EPIC" with "ItemRelic" ends on "O".
                    var cc = TQVaultData.Item.GetColor(TQVaultData.ItemStyle.Normal);
                    if(rarity.ToUpperInvariant() == "UNIQUE") cc = TQVaultData.Item.GetColor(D2Data.D2_ItemQuality.Unique);
                    if(rarity.ToUpperInvariant() == "EPIC") cc = TQVaultData.Item.GetColor(TQVaultData.ItemStyle.Epic);
                    if(rarity.ToUpperInvariant() == "LEGENDARY") cc = TQVaultData.Item.GetColor(TQVaultData.ItemStyle.Legendary);
                    if(rarity.ToUpperInvariant() == "QUEST") cc = TQVaultData.Item.GetColor(TQVaultData.TQColor.golden);
                    if(rarity.ToUpperInvariant() == "MAGICAL") cc = TQVaultData.Item.GetColor(D2Data.D2_ItemQuality.Rare);
                    if(rarity.ToUpperInvariant() == "RARE") cc = TQVaultData.Item.GetColor(TQVaultData.ItemStyle.Rare);
                    if(iClass.ToUpperInvariant().StartsWith("Artifact_".ToUpperInvariant())) cc = TQVaultData.Item.GetColor(TQVaultData.ItemStyle.Artifact);
                    if(iClass.ToUpperInvariant() == "ItemRelic".ToUpperInvariant()) cc = (rarity.ToUpperInvariant() == "RARE" ? TQVaultData.Item.GetColorTagByLetter("K") : TQVaultData.Item.GetColorTagByLetter("O"));
                    if(iClass.ToUpperInvariant() == "OneShot_Scroll".ToUpperInvariant()) cc = TQVaultData.Item.GetColorTagByLetter("R");
                    if(iClass.ToUpperInvariant() == "ItemEnchantment".ToUpperInvariant()) cc = TQVaultData.Item.GetColorTagByLetter("L");
                    cName.SetValue(Expander.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromArgb(cc.A, cc.R, cc.G, cc.B)));
                    // Title is the translated tab title, " - ", then the translated rarity plus a
                    // space, then the translated class. The rarity part is dropped for classes
                    // starting with "Artifact_" and for rarity "QUEST", so "QUEST" with any class
                    // reads as title, " - " and class only.
                    cName.Content = translation.CollectionTabTitle("Formulas") + " - " + (iClass.ToUpperInvariant().StartsWith("Artifact_".ToUpperInvariant())?"":
                                                                                            (rarity.ToUpperInvariant() == "QUEST"?"":
                                                                                             translation.CollectionPanTitle(rarity) + " ")) + 
                                    translation.CollectionPanTitle(iClass);
                    cName.Tag = rarity;
                    cName.Effect = dropShadowEffect;

                    Label fc = new Label();
                    var ColTotalCount = dictItemsWithClass.Count();
                    fc.Content = "(" + "∞" + "/" + ColTotalCount.ToString() + ")";
                    // Count() cannot be negative, so the text is always "(found/total)", e.g. 3 of
                    // 10 found gives "(3/10)".
                    if (FoundCount >= 0)
                        fc.Content = "(" + FoundCount.ToString() + "/" + ColTotalCount.ToString() + ")";

                    fc.SetValue(Expander.ForegroundProperty, new SolidColorBrush(Colors.White));

                    Image imgCheck = new Image();
                    // The check image shows only when every entry in the group is found, e.g. 10
                    // of 10.
                    imgCheck.Source = FoundCount == ColTotalCount ? imageCheckIn : imageCheckNone;
                    imgCheck.Height = 20;
                    Label LblCheck = new Label();
                    LblCheck.SetValue(Label.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
                    LblCheck.SetValue(Label.ForegroundProperty, new SolidColorBrush(Colors.White));
                    LblCheck.Content = imgCheck;

                    Label LoadingLabel = new Label();
                    LoadingLabel.SetValue(DockPanel.DockProperty, Dock.Right);
                    // Hidden rather than Collapsed keeps its space in the header.
                    // FormulasCGExpanded finds this label as the last Label in the header, so it
                    // must remain the last Label added below.
                    LoadingLabel.Content = "-Loading-";
                    LoadingLabel.SetValue(Label.ForegroundProperty, new SolidColorBrush(Colors.White));
                    LoadingLabel.SetValue(Label.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
                    LoadingLabel.Visibility = Visibility.Hidden;

                    StackPanel expHeaderPanel = new StackPanel();
                    expHeaderPanel.Orientation = Orientation.Horizontal;
                    expHeaderPanel.Children.Add(cName);
                    expHeaderPanel.Children.Add(fc);
                    expHeaderPanel.Children.Add(LblCheck);
                    expHeaderPanel.Children.Add(LoadingLabel);

                    ExpItem.Header = expHeaderPanel;
                    ExpItem.Content = wpColl;
                    ExpItem.Padding = new Thickness(10, 10, 10, 10);
                    // This "rarity-classId" Tag is split on '-' by FormulasCGExpanded, which uses
                    // only the first two parts, so neither value may contain '-'.
                    ExpItem.Tag = rarity + "-" + iClass;
                    ExpItem.IsExpanded = false;
                    ExpItem.Expanded += new RoutedEventHandler(FormulasCGExpanded);
                    DockPanel dp = new DockPanel();
                    // Applies the "Block" style from resources; FindResource throws if it is not
                    // found.
                    dp.SetValue(StyleProperty, FindResource("Block"));
                    dp.Margin = new Thickness(0, 5, 20, 15);
                    dp.Tag = rarity + "-" + iClass;
                    dp.Children.Add(ExpItem);
                    // Inserting at index 0 reverses the loop order on screen.
                    childrens.Insert(0, dp);
                }
            }
            dbHelper.UpdateFormulas(null, true, NTQVGameData.Blueprints.Count());
            NLogger.Debug("CreateFormulasCollectionPan FINISHED: tag=FORMULAS");
        }
        
        /// <summary>
        /// Climbs five Parent levels from the Expander to its TabItem, relying on the layout built
        /// by CreateFormulasCollectionPan.
        /// </summary>
        private void FormulasCGExpanded(object sender, RoutedEventArgs e) {
            var ti = (((((sender as Expander).Parent as DockPanel).Parent as StackPanel).Parent as ScrollViewer).Parent as Grid).Parent as TabItem;
            NLogger.Debug("FormulasCGExpanded STARTED: wrap=" + (sender as Expander).Tag.ToString());
            //Check if the Formulas collection grid are already created
            if((((sender as Expander).Content as WrapPanel).Children.Count > 0) ){
                return;
            }

            //Show the loading label
            Label LoadingLabel = ((sender as Expander).Header as StackPanel).Children.OfType<Label>().Last();
            LoadingLabel.SetValue(Label.VisibilityProperty, Visibility.Visible);
            
            TabItem tabItem = CollectionTabControl.Items.OfType<TabItem>().Where(t => t.Tag.ToString() == ti.Tag.ToString()).First();
            WrapPanel wp = (sender as Expander).Content as WrapPanel;

            //Pause the redraw thread
            dbHelper.TogglePauseRedrawThread(true);

            // Index 0 is the rarity and index 1 is the classId, as written into the Tag by
            // CreateFormulasCollectionPan.
            string[] FormulaType = (sender as Expander).Tag.ToString().Split('-');

            //get the blueprints with the same rarity and class from the formulas collection
            foreach (string FormulaId in dbHelper.FormulasCollection1.Where(i => i.Value["rarity"] == FormulaType[0] && i.Value["classId"] == FormulaType[1]).Select(i => i.Key))
            {
                // A null result means the entry has an empty itemId and is skipped. Each tile is
                // inserted at index 0, so tiles appear in reverse enumeration order.
                var border = DrawFormulaItemBorder(FormulaId, dbHelper.FormulasCollection1[FormulaId]);
                if (border != null) wp.Children.Insert(0, border);
            }

            //Resume the redraw thread
            dbHelper.TogglePauseRedrawThread(false);

            //Hide the loading label
            StackPanel llPanel = (((sender as Expander).Content as WrapPanel).Parent as Expander).Header as StackPanel;
            // Finds the same loading label again by going from the WrapPanel back to its
            // Expander's header.
            Label ll = llPanel.Children.OfType<Label>().Last();
            ll.SetValue(Label.VisibilityProperty, Visibility.Hidden);
            NLogger.Debug("FormulasCGExpanded FINISHED: wrap=" + (sender as Expander).Tag.ToString());
        }

        /// <summary>
        /// Builds one 90x130 tile for a formula entry and returns null when the entry's "itemId" is
        /// empty. The entry must have "itemId", "rarity", "classId", "Lvl" and "Found" keys, or the
        /// dictionary indexer throws.
        /// </summary>
        private Border DrawFormulaItemBorder(string formulaId, Dictionary<string, string> formulaDesc) {
            string itemId = formulaDesc["itemId"];
            NLogger.Debug("DrawItemBorder() item=" + itemId);
            if (itemId == "") return null;

            CollectionItemPath cItemPath = null;
            string iType = "", iClass = "";            
            // Only EPIC or LEGENDARY entries whose class is not "ItemEnchantment" resolve a
            // CollectionItemPath. That switches itemId to its iIndex and supplies iType/iClass for
            // dbHelper lookups. For all other entries cItemPath stays null, which later selects
            // the level source, skips the count row and skips the DLC label.
            if(formulaDesc["rarity"].ToUpperInvariant() == "EPIC" || formulaDesc["rarity"].ToUpperInvariant() == "LEGENDARY") {
                if(formulaDesc["classId"] != "ItemEnchantment") {
                    cItemPath = new CollectionItemPath(itemId, NTQVGameData.GameName);
                    iType = cItemPath.iType;
                    iClass = cItemPath.iClass;
                    itemId = cItemPath.iIndex;
                }
            }

            Grid itemGrid = new Grid();
            {
                itemGrid.Width = 80;
                itemGrid.Height = 120;
                itemGrid.Margin = new Thickness(0,0,0,0);
                itemGrid.Tag = "CollectionItem";
                // With the default relative Viewport of 0,0,1,1, one tile of this drawing
                // stretches over the whole grid, giving a black background with a zero-width dark
                // grey pen.
                GeometryDrawing GDr = new GeometryDrawing(Brushes.Black, new Pen(Brushes.DarkGray, 0), new RectangleGeometry(new Rect(0, 0, cellSize - 1, cellSize - 1)));
                DrawingBrush DrB = new DrawingBrush(GDr);
                DrB.TileMode = TileMode.Tile;
                DrB.Viewport = new Rect(0, 0, 1, 1);
                itemGrid.Background = DrB;
                // Clicks on the tile go to CollectionItem_MouseClick.
                itemGrid.MouseUp += CollectionItem_MouseClick;
            }                 

            Label itemLoaded = new Label();
            {
                itemLoaded.VerticalAlignment = VerticalAlignment.Bottom;
                // A resolved item shows its "Total" from dbHelper; any other entry shows its own
                // "Lvl" value.
                itemLoaded.Content = "Lv. " + (cItemPath != null ? dbHelper.CollectionItemData(iType, iClass, itemId, "Total").ToString() : formulaDesc["Lvl"]);
                itemLoaded.SetValue(DockPanel.DockProperty, Dock.Right);
                itemLoaded.SetValue(Label.ForegroundProperty, FindResource("LabelBG"));
                itemLoaded.Padding = new Thickness(0, 2, 5, 2);
                itemLoaded.HorizontalContentAlignment = HorizontalAlignment.Right;
            }

            Label BlueprintLabel = new Label();
            // For an unresolved entry this is the empty string, which is not null, so the
            // blueprint image is still shown. It is omitted only when the lookup returns null.
            string bluenameS = cItemPath != null ? dbHelper.CollectionItemStringData(iType, iClass, itemId, "Blueprint") : "";
            if(bluenameS != null) {
                Image BPLabel = new Image();
                // A "Found" value of "0" selects blueprintPic; any other value selects
                // blueprintPic1.
                BPLabel.Source = formulaDesc["Found"] == "0" ? blueprintPic : blueprintPic1;
                BPLabel.Height = 30;
                BPLabel.Width = 30;
                BlueprintLabel.Content = BPLabel;
                BlueprintLabel.HorizontalContentAlignment = HorizontalAlignment.Left;
            }

            Grid ItemInfoG = new Grid();
            {
                // ZIndex 10 keeps this info strip above the item picture drawn into the same grid.
                ItemInfoG.SetValue(Panel.ZIndexProperty, 10);
                ItemInfoG.Height = 24;
                ItemInfoG.VerticalAlignment = VerticalAlignment.Bottom;
                ItemInfoG.Children.Add(itemLoaded);
                ItemInfoG.Children.Add(BlueprintLabel);

                DockPanel itemLabel = null;
                int cAmount = 0;
                Label itemCount = null;
                if(cItemPath != null){
                    itemCount = new Label();
                    {
                         itemCount.HorizontalContentAlignment = HorizontalAlignment.Left;
                        itemCount.SetValue(DockPanel.DockProperty, Dock.Left);
                        itemCount.SetValue(Label.ForegroundProperty, FindResource("NegativeButtonBrush"));
                        itemCount.Padding = new Thickness(5, 2, 5, 2);
                        itemCount.Width = 30;
                        itemCount.Content = "∞";
                        // The label starts as "∞" and is replaced when the count is zero or more:
                        // 0 shows "-", and 2 shows "2".
                        cAmount = cItemPath != null ? dbHelper.CollectionItemData(iType, iClass, itemId, "Count") : -7;
                        if(cAmount >= 0)
                            itemCount.Content = cAmount == 0 ? "-" : cAmount.ToString();
                    }
                    Label itemTag = new Label();
                    {
                        // LastChildFill gives the remaining width to the last child, which is the
                        // DLC label added at the end of this method.
                        itemLabel = new DockPanel();
                        itemLabel.LastChildFill = true;
                        itemLabel.SetValue(Panel.ZIndexProperty, 10);
                        itemLabel.Height = 24;
                        itemLabel.VerticalAlignment = VerticalAlignment.Top;
                        itemLabel.Children.Add(itemCount);
                        itemLabel.Children.Add(itemTag);
                    }
                }

                DockPanel itemInfo = new DockPanel();
                {
                    itemInfo.Children.Add(itemGrid);
                    itemInfo.Margin = new Thickness(0);
                }

                Border bItem = new Border();
                {
                    bItem.Height = 130;
                    bItem.Width = 90;
                    bItem.BorderBrush = new SolidColorBrush(Colors.Gray);
                    bItem.BorderThickness = new Thickness(1);
                    bItem.Padding = new Thickness(0);
                    bItem.Margin = new Thickness(5, 5, 5, 5);
                    bItem.Tag = itemId;
                    bItem.Child = itemInfo;

                    // Builds an item object from the game database by id; its quality decides the
                    // lookup key below.
                    var curItem = TQVaultData.Item.MakeDummyFromGameDB(itemId);
                    string SearchIndex = itemId;
                    // Set items are keyed "SI_" plus id and uniques "UI_" plus id, other items by
                    // id alone. The list is created when it is absent or null, and each call
                    // appends this tile, so drawing the same id twice adds two entries.
                    if(curItem.D2_ItemStyle == D2Data.D2_ItemQuality.SetItem) SearchIndex = "SI_" + itemId;
                    if(curItem.D2_ItemStyle == D2Data.D2_ItemQuality.Unique) SearchIndex = "UI_" + itemId;
                    if(!_itemUICountLabels.ContainsKey(SearchIndex) || _itemUICountLabels[SearchIndex] == null)
                        _itemUICountLabels[SearchIndex] = new List<UIElement>();
                    _itemUICountLabels[SearchIndex].Add(bItem);

                    // Draws the item picture into itemGrid at scale 1.0 and stores the item object
                    // in the canvas resources under "Item".
                    Canvas pic = CreatePicture(curItem, itemGrid, 1.0);
                    pic.Resources["Item"] = curItem;

                    Color opColor = Colors.Black;
                    // At least one owned copy turns the top-left gradient stop and the count text
                    // to the positive brush colour; otherwise the corner stays black.
                    if(cAmount > 0) {
                        opColor = (FindResource("PositiveButtonBrush") as SolidColorBrush).Color;
                        itemCount.SetValue(Label.ForegroundProperty, FindResource("PositiveButtonBrush"));
                    }
                    GradientStopCollection myGradientStopCollection = new GradientStopCollection();
                    myGradientStopCollection.Add(new GradientStop(opColor, 0.0));
                    myGradientStopCollection.Add(new GradientStop(Colors.Black, 0.8));
                    // The gradient runs diagonally: the corner colour at 0.0, black at 0.8, and
                    // the item's DBGridItemColor at the bottom-right corner.
                    myGradientStopCollection.Add(new GradientStop(curItem.DBGridItemColor, 1.0));
                    LinearGradientBrush linearGradientBrush = new LinearGradientBrush(myGradientStopCollection, new Point(0.0,0.0), new Point(1.0,1.0));
                    bItem.Background = linearGradientBrush;

                    itemGrid.Children.Add(ItemInfoG);
                    // The count row and DLC label exist only for resolved items; itemLabel was
                    // created in the matching branch above.
                    if(cItemPath != null){
                        if(itemLabel != null)
                            itemGrid.Children.Add(itemLabel);
                        Label masteryLabel = new Label();
                        {
                            string dlcLabel = TQVaultData.Database.DB.GetItemDLCTag(itemId);
                            // Shows the item's DLC tag, or "-" when GetItemDLCTag returns null.
                            var dlcTag = new Run(dlcLabel != null ? dlcLabel : "-");
                            dlcTag.Typography.Capitals = FontCapitals.Normal;
                            masteryLabel.Content = dlcTag;
                            masteryLabel.SetValue(DockPanel.DockProperty, Dock.Right);
                            masteryLabel.SetValue(Label.ForegroundProperty, FindResource("LabelBG"));
                            masteryLabel.Opacity = .5;
                            masteryLabel.Padding = new Thickness(5, 2, 10, 2);
                            masteryLabel.Width = 47;
                            masteryLabel.HorizontalContentAlignment = HorizontalAlignment.Right;
                        }
                        itemLabel.Children.Add(masteryLabel);
                    }
                    return bItem;
                }
            }
        }
        #endregion
    }
}
