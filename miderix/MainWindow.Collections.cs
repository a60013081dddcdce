/*
 * Builds the Collection tab pages of the main window and fills them on demand. Selecting a
 * collection tab fills its page once with one collapsible block per group in
 * dbHelper.ItemCollection, and a block's item cells are drawn only the first time its expander
 * opens. Later selections and expansions do not rebuild anything; they only ask dbHelper for the
 * counts again. Set pages read member counts from the set records, while other pages sort their
 * groups by translated title and colour each header by quality. Each header and cell is stored in
 * _itemUICountLabels under a key so count updates can find it, and clicking a cell stores its item
 * for the filter button.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using TQVaultData;

namespace miderix
{
    public partial class MainWindow : Window
    {
        // страница сборника строится при выборе вкладки, по её тегу (теги ставит tabControl_SelectionChanged, case 1)
        private void CollectionTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so marking it handled keeps it from
            // reaching the handlers of enclosing tab controls.
            e.Handled = true;
            var tab = CollectionTabControl.SelectedItem as TabItem;
            // The OriginalSource check drops selection changes that bubbled up from selectors
            // nested inside the pages; tabs without a tag are ignored.
            if (!e.OriginalSource.Equals(CollectionTabControl) || tab == null || tab.Tag == null) return;
            // Any tag other than SETS or FORMULAS goes to the generic builder, which expects a tag
            // of the form page-quality.
            if (tab.Tag.ToString() == "SETS") CreateSetCollectionPan("SETS");
            else if (tab.Tag.ToString() == "FORMULAS") CreateFormulasCollectionPan();
            else CreateCollectionItemsPan(tab.Tag.ToString());
        }

        /// <summary>
        /// Fills the set page once with one expander per set. It requires a tab with this tag whose
        /// content is a Grid holding a ScrollViewer over a StackPanel; First throws if no tab
        /// matches.
        /// </summary>
        private void CreateSetCollectionPan(string tabtag)
        {
            var tab = CollectionTabControl.Items.OfType<TabItem>().Where(ti => ti.Tag.ToString() == tabtag).First();
            var sp = ((tab.Content as Grid).Children).OfType<ScrollViewer>().First().Content as StackPanel;
            var spChildren = sp.Children;

            // A page that already has children has been built, so a repeat selection costs
            // nothing.
            if(spChildren.Count > 0) return;

            int total = 0;
            // Every group's WrapPanel binds its width to the tab control's ActualWidth through the
            // converter, so the item rows re-wrap when the window is resized.
            Binding bindingWidth = new Binding("ActualWidth");
            bindingWidth.ElementName = "CollectionTabControl";
            bindingWidth.Converter = new WindowWidth30Converter();
            // The shared ItemCollection is locked so that other code locking the same object
            // cannot change it while it is enumerated.
            lock(dbHelper.ItemCollection)
            {
                // Groups are walked in reverse and each block is inserted at index 0, so the
                // screen shows them in forward order: groups A, B, C are visited as C, B, A and
                // end up as A, B, C.
                foreach(var group in dbHelper.ItemCollection[tabtag][""].Reverse())
                {
                    // The group with the empty key gets no block.
                    if(group.Key == "")
                    {
                        continue;
                    }
                    var wp = new WrapPanel();
                    wp.HorizontalAlignment = HorizontalAlignment.Stretch;
                    wp.SetBinding(WrapPanel.WidthProperty, bindingWidth);
                    wp.Orientation = Orientation.Horizontal;
                    wp.ItemHeight = 140d;
                    wp.ItemWidth = 100d;
                    wp.Margin = new Thickness(0, 0, 0, 0);

                    var id = group.Key;
                    // The set record supplies the member list used for the maximum count on non-D2
                    // games.
                    DBRecordCollection SetRec = Database.DB.GetRecordFromFile(id, false);

                    var name = new Label();
                    var numItemsCollected = dbHelper.CollectionItemData(tabtag, "", group.Key, "Count");
                    // The header text is the set's order number, a dot and its name, for example
                    // "3. Name", drawn in the set's colour.
                    name.Content = NTQVGameData.SetNames[id].Order.ToString() + ". " + NTQVGameData.SetNames[id].Name;
                    name.SetValue(Label.ForegroundProperty, NTQVGameData.SetNames[id].Color);
                    name.Effect = dropShadowEffect;
                    name.Padding = new Thickness(10, 0, 10, 0);
                    name.Tag = id;
                    name.SetValue(DockPanel.DockProperty, Dock.Left);

                    var image = new Image();
                    image.Height = 20;

                    var numItemsMax = new Label();
                    var maxItems = 0;

                    // Non-D2 games take the maximum from setMembers, but TQ counts only members
                    // whose record resolves: five members with one missing record give 4. D2 asks
                    // its own database for the count.
                    if(!TQData.IsDiablo2)
                    {
                        maxItems = SetRec.GetAllStrings("setMembers").Count();
                        if (NTQVGameData.GameName == "TQ")
                        {
                            {
                                maxItems = 0;
                                foreach (var itemid in SetRec.GetAllStrings("setMembers"))
                                {
                                    DBRecordCollection itemrec = Database.DB.GetRecordFromFile(itemid, false);
                                    if (itemrec != null) maxItems++;
                                }
                            }

                        }
                    }
                    else
                    {
                        maxItems = D2Data.D2Database.DB.GetSetsItemCount(id);
                    }

                    // A negative collected count keeps the "(∞/max)" placeholder; otherwise 3 of 5
                    // collected shows "(3/5)".
                    numItemsMax.Content = "(∞/" + maxItems.ToString() + ")";

                    if (numItemsCollected >= 0)
                        numItemsMax.Content = "(" + numItemsCollected.ToString() + "/" + maxItems.ToString() + ")";

                    // The page-wide found and total counts are fetched and pushed to the tab's
                    // count label on every group, and a negative found count is shown as 0.
                    var SetNumFound = dbHelper.CollectionItemData("SETS", "", "", "Count");
                    var SetNumTotal = dbHelper.CollectionItemData("SETS", "", "", "Total");
                    UpdateCountLabel(tab.Tag.ToString(), "", "", (SetNumFound >= 0) ? SetNumFound.ToString() : "0", SetNumTotal.ToString());

                    numItemsMax.SetValue(Label.ForegroundProperty, new SolidColorBrush(Colors.White));
                    numItemsMax.SetValue(Label.MarginProperty, new Thickness(0, -5, 0, 0));

                    DockPanel headerPanel = new DockPanel();
                    headerPanel.Children.Add(name);
                    headerPanel.Children.Add(new Image());
                    headerPanel.Children.Add(numItemsMax);
                    // The check icon shows only when collected equals the maximum, for example
                    // 5/5. A negative count never matches, because the maximum is never negative.
                    image.Source = (numItemsCollected == maxItems) ? imageCheckIn : imageCheckNone;
                    var imagecont = new Label();
                    imagecont.SetValue(Label.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
                    imagecont.SetValue(Label.ForegroundProperty, new SolidColorBrush(Colors.White));
                    imagecont.SetValue(Label.MarginProperty, new Thickness(0, -5, 0, 0));
                    imagecont.Content = image;
                    headerPanel.Children.Add(imagecont);

                    // The header is stored under the set id, replacing any earlier entry, so later
                    // count updates can reach it.
                    _itemUICountLabels[id] = new List<UIElement> { headerPanel };

                    var exp = new Expander();
                    exp.Header = headerPanel;
                    exp.Content = wp;
                    exp.Padding = new Thickness(10, 10, 10, 10);
                    exp.Tag = id;
                    exp.IsExpanded = false;
                    // Member cells are not built here; CGSETExpanded1 draws them when the expander
                    // is first opened.
                    exp.Expanded += CGSETExpanded1;

                    var groupdp = new DockPanel();
                    groupdp.SetValue(Panel.StyleProperty, FindResource("Block"));
                    groupdp.Margin = new Thickness(0, 5, 20, 15);
                    groupdp.Tag = id;
                    groupdp.Children.Add(exp);

                    spChildren.Insert(0, groupdp);

                    total++;
                }
            }

            // After the lock is released, each group's Count is requested from dbHelper once more;
            // the results are not used here.
            foreach(var group in dbHelper.ItemCollection[tab.Tag.ToString()][""].Reverse())
                dbHelper.CollectionItemData(tab.Tag.ToString(), "", group.Key, "Count");
        }

        #region Collection Tab
        /// <summary>
        /// On the first expansion this draws one cell per set member into the empty WrapPanel. On
        /// later expansions it only asks dbHelper for each member's Count. Members come from
        /// setMembers on non-D2 games and from the D2 database otherwise.
        /// </summary>
        private void CGSETExpanded1(object sender, RoutedEventArgs e)
        {
            var wpContent = (sender as Expander).Content as WrapPanel;
            var wpChildren = wpContent.Children;

            var id = (sender as Expander).Tag.ToString();
            DBRecordCollection SetRootRec = Database.DB.GetRecordFromFile(id, true); //as it will be place holder set account
            string[] SIDs = !TQData.IsDiablo2 ?
                    SetRootRec.GetAllStrings("setMembers")
                    : D2Data.D2Database.DB.GetSetsItemList(id);
            // The page name stays empty on non-D2 games and is only filled for D2 set items.
            string iPaginName = "";

            if(wpChildren.Count > 0)
            {
                foreach(var itemid in SIDs)
                {
                    if (TQData.IsDiablo2)
                    {
                        // For D2 the page tag is the store page name plus "-SetItem". It is passed
                        // to CollectionItemPath and DrawItemBorder so the member resolves on the
                        // set-item page.
                        iPaginName = D2Data.D2Database.DB.ItemStorePageName(itemid, D2Data.D2_ItemQuality.SetItem) + "-SetItem";
                    }
                    
                    // CollectionItemPath splits the id into the type, class and index keys that
                    // CollectionItemData expects.
                    CollectionItemPath icp = new CollectionItemPath(itemid, NTQVGameData.GameName, iPaginName);
                    dbHelper.CollectionItemData(icp.iType, icp.iClass, icp.iIndex, "Count");
                }
            }
            else
            {
                foreach(var itemid in SIDs)
                {
                    if (TQData.IsDiablo2)
                    {
                        iPaginName = D2Data.D2Database.DB.ItemStorePageName(itemid, D2Data.D2_ItemQuality.SetItem) + "-SetItem";
                    }

                    var item = DrawItemBorder(itemid, iPaginName);
                    // DrawItemBorder returns null for an empty id, and such members are skipped.
                    if(item != null) wpChildren.Add(item);
                }
            }
        }

        /// <summary>
        /// Fills a generic collection page once. The tag is split on '-', and part [1] is read as
        /// the quality, so the tag must contain at least one '-'.
        /// </summary>
        private void CreateCollectionItemsPan(string tag)
        {
            NLogger.Debug("CreateCollectionItemsPan STARTED: page=" + tag);
            var tab = CollectionTabControl.Items.OfType<TabItem>().Where(ti => ti.Tag.ToString() == tag).First();
            var sp = ((tab.Content as Grid).Children).OfType<ScrollViewer>().First().Content as StackPanel;
            var spChildren = sp.Children;

            if (spChildren.Count > 0) return;

            Binding bindingWidth = new Binding("ActualWidth");
            bindingWidth.ElementName = "CollectionTabControl";
            bindingWidth.Converter = new WindowWidth30Converter();

            var tabtag = tab.Tag.ToString();
            string[] pageinfo = tabtag.Split(new[] { '-' });
            // The redraw thread is paused while the page is built and resumed after the lock is
            // released.
            dbHelper.TogglePauseRedrawThread(true);
            lock(dbHelper.ItemCollection)
            {
                //To sort by trnaslated title
                var sortedCollection = new SortedList<string, string>();
                // Groups are keyed by translated title so the SortedList orders them
                // alphabetically. Translated titles must be unique, because SortedList.Add throws
                // on a duplicate key.
                foreach (var iGroup in dbHelper.ItemCollection[tab.Tag.ToString()])
                    sortedCollection.Add(translation.CollectionPanTitle(iGroup.Key), iGroup.Key);

                // Reverse walking plus insertion at index 0 leaves the blocks in ascending title
                // order. Key holds the display title and Value holds the raw group key.
                foreach (var group in sortedCollection.Reverse())
                {
                    // The raw empty key gets no block.
                    if (group.Value == "")
                    {
                        continue;
                    }
                    var wp = new WrapPanel();
                    wp.HorizontalAlignment = HorizontalAlignment.Stretch;
                    wp.SetBinding(WrapPanel.WidthProperty, bindingWidth);
                    wp.Orientation = Orientation.Horizontal;
                    wp.Margin = new Thickness(0, 0, 0, 0);

                    var exp = new Expander();
                    // The expander name comes from the tab name with "CollectionTabItem" replaced
                    // by "exp", so every expander on a page gets the same name.
                    exp.Name = tab.Name.Replace("CollectionTabItem", "exp");
                    exp.SetValue(Expander.ForegroundProperty, new SolidColorBrush(Colors.White));

                    var numItemsColleced = dbHelper.CollectionItemData(tab.Tag.ToString(), group.Value, "", "Count");

                    var name = new Label();

                    // The colour defaults to rare, and the quality part of the tag overrides it.
                    // On Artifacts/Formulas/Components pages the group key decides instead: its
                    // part after the first '_' selects epic or legendary, so every group key there
                    // must contain '_'.
                    System.Drawing.Color inColor = Item.GetColor(ItemStyle.RARE, false);
                    if (pageinfo[1].ToUpperInvariant() == "UNIQUE") inColor = Item.GetColor(D2Data.D2_ItemQuality.Unique, false, false);
                    if (pageinfo[1].ToUpperInvariant() == "EPIC") inColor = Item.GetColor(ItemStyle.EPIC, false);
                    if (pageinfo[1].ToUpperInvariant() == "LEGENDARY") inColor = Item.GetColor(ItemStyle.LEGENDARY, false);

                    //Artifacts/Formulas/Components pages: calculate the item color on the grade part of the group
                    if (pageinfo[0].ToUpperInvariant() == "Artifacts/Formulas/Components".ToUpperInvariant())
                    {
                        string[] allItemsInGroup = group.Value.Split(new char[] { '_' });
                        inColor = Item.GetColor(ItemStyle.RARE, false);
                        if (allItemsInGroup[1].ToUpperInvariant() == "EPIC") inColor = Item.GetColor(ItemStyle.EPIC, false);
                        if (allItemsInGroup[1].ToUpperInvariant() == "LEGENDARY") inColor = Item.GetColor(ItemStyle.LEGENDARY, false);
                    }
                    // The System.Drawing colour is copied channel by channel, alpha included, into
                    // a WPF brush.
                    name.SetValue(Label.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromArgb(inColor.A, inColor.R, inColor.G, inColor.B)));

                    // The label shows the translated title, while its Tag keeps the raw group key.
                    name.Content = group.Key;
                    name.Tag = group.Value;
                    name.Effect = dropShadowEffect;

                    var numItemsMax = new Label();
                    numItemsMax.Content = "(∞/" + dbHelper.CollectionItemData(tab.Tag.ToString(), group.Value, "", "Total").ToString() + ")";
                    var maxItems = dbHelper.CollectionItemData(tab.Tag.ToString(), group.Value, "", "Total");
                    // A negative collected count keeps the ∞ placeholder; otherwise the label
                    // reads collected over the group total.
                    if (numItemsColleced >= 0)
                        numItemsMax.Content = "(" + numItemsColleced.ToString() + "/" + maxItems.ToString() + ")";

                    // The tab's page-wide count label is refreshed on every group, with a negative
                    // count shown as 0.
                    var numItemsCollectedInPage = dbHelper.CollectionItemData(tab.Tag.ToString(), "", "", "Count");
                    UpdateCountLabel(tab.Tag.ToString(), "", "", (numItemsCollectedInPage >= 0) ? numItemsCollectedInPage.ToString() : "0", dbHelper.CollectionItemData(tab.Tag.ToString(), "", "", "Total").ToString());

                    numItemsMax.SetValue(Label.ForegroundProperty, new SolidColorBrush(Colors.White));

                    var image = new Image();
                    image.Height = 20;
                    var imagecont = new Label();
                    imagecont.SetValue(Label.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
                    imagecont.SetValue(Label.ForegroundProperty, new SolidColorBrush(Colors.White));
                    imagecont.Content = image;

                    // The loading label must stay the last Label in the header, because CGExpanded
                    // finds it with OfType<Label>().Last().
                    var loadLabel = new Label();
                    loadLabel.SetValue(Label.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
                    loadLabel.SetValue(Label.ForegroundProperty, new SolidColorBrush(Colors.White));
                    loadLabel.SetValue(DockPanel.DockProperty, Dock.Right);
                    loadLabel.Content = "-Loading-";
                    loadLabel.Visibility = Visibility.Hidden;

                    var headerPanel = new StackPanel();
                    headerPanel.Orientation = Orientation.Horizontal;
                    headerPanel.Children.Add(name);
                    headerPanel.Children.Add(new Image());
                    headerPanel.Children.Add(numItemsMax);
                    headerPanel.Children.Add(imagecont);
                    headerPanel.Children.Add(loadLabel);

                    // The header is stored under the raw group key, replacing any earlier entry.
                    _itemUICountLabels[group.Value] = new List<UIElement> { headerPanel };

                    exp.Header = headerPanel;
                    exp.Content = wp;
                    exp.Padding = new Thickness(10, 10, 10, 10);
                    exp.Tag = group.Value;
                    exp.IsExpanded = false;
                    // Items are drawn lazily in CGExpanded on the first expansion.
                    exp.Expanded += CGExpanded;

                    var groupdp = new DockPanel();
                    groupdp.SetValue(Panel.StyleProperty, FindResource("Block"));
                    groupdp.Margin = new Thickness(0, 5, 20, 15);
                    groupdp.Tag = group.Value;
                    groupdp.Children.Add(exp);

                    spChildren.Insert(0, groupdp);
                }
            }
            dbHelper.TogglePauseRedrawThread(false);
            NLogger.Debug("CreateCollectionItemsPan FINISHED: tag=" + tag);
        }

        /// <summary>
        /// The page tab is found by walking up the exact nesting built above: Expander, DockPanel,
        /// StackPanel, ScrollViewer, Grid, TabItem. Changing that layout breaks the cast chain.
        /// </summary>
        private void CGExpanded(object sender, RoutedEventArgs e)
        {
            var tab = ((((((sender as Expander).Parent as DockPanel).Parent as StackPanel).Parent as ScrollViewer).Parent as Grid).Parent as TabItem);
            NLogger.Debug("CGExpanded STARTED: wrap=" + (sender as Expander).Tag.ToString());

            // An already filled group is not redrawn; each of its items only has its Count
            // requested again.
            if (((sender as Expander).Content as WrapPanel).Children.Count > 0)
            {
                foreach (var item in dbHelper.ItemCollection[tab.Tag.ToString()][(sender as Expander).Tag.ToString()].Reverse())
                    dbHelper.CollectionItemData(tab.Tag.ToString(), (sender as Expander).Tag.ToString(), item.Key, "Count");
            }
            else
            {
                Label uicountlabel; //Start the loading label
                uicountlabel = ((sender as Expander).Header as StackPanel).Children.OfType<Label>().Last();
                uicountlabel.SetValue(Label.VisibilityProperty, Visibility.Visible);

                var curTag = (sender as Expander).Tag.ToString();
                var tabitem = CollectionTabControl.Items.OfType<TabItem>().Where(t => t.Tag.ToString() == tab.Tag.ToString()).First();
                var ui = (sender as Expander).Content as WrapPanel;

                // The cells are drawn synchronously in this handler, between showing and hiding
                // the loading label.
                DrawCollectionGroupItems(ui);

                uicountlabel = ((sender as Expander).Header as StackPanel).Children.OfType<Label>().Last();
                uicountlabel.SetValue(Label.VisibilityProperty, Visibility.Hidden);
                NLogger.Debug("CGExpanded FINISHED: wrap=" + (sender as Expander).Tag.ToString());
            }
        }

        /// <summary>
        /// Draws every item of one group into the panel. The page tag is taken from the enclosing
        /// TabItem and the group key from the parent Expander, so the panel must sit in the nesting
        /// built by CreateCollectionItemsPan.
        /// </summary>
        private void DrawCollectionGroupItems(Panel UIContainer)
        {
            var tag = (((((((((UIContainer as WrapPanel).Parent as Expander).Parent as DockPanel).Parent as StackPanel).Parent as ScrollViewer).Parent as Grid).Parent as TabItem).Tag.ToString()));
            var content = ((UIContainer as WrapPanel).Parent as Expander).Tag.ToString();

            // The redraw thread is paused while the cells are inserted.
            dbHelper.TogglePauseRedrawThread(true);
            //Drawing collection items
            foreach(var item in dbHelper.ItemCollection[tag][content].Keys.Reverse()) {
                var border = DrawItemBorder(item, tag);
                // Reversed keys inserted at index 0 keep the collection's forward order on screen,
                // and null cells are skipped.
                if (border != null) UIContainer.Children.Insert(0, border);
            }
            dbHelper.TogglePauseRedrawThread(false);
        }

        /// <summary>
        /// Builds one 90×130 cell. A bordered gradient holds an 80×120 grid, which shows the item
        /// picture, a bottom strip with the Total value and a blueprint icon, and a top strip with
        /// the Count and a tier or DLC tag. An empty id returns null.
        /// </summary>
        private Border DrawItemBorder(string itemId, string pageTag = "")
        {
            NLogger.Debug("DrawItemBorder() item=" + itemId);
            if (itemId == "") return null;

            CollectionItemPath iCP = new CollectionItemPath(itemId, NTQVGameData.GameName, pageTag);
            string type = iCP.iType;
            string cls = iCP.iClass;
            string index = iCP.iIndex;

            Grid DP = new Grid();
            DP.Width = 80;
            DP.Height = 120;
            DP.Margin = new Thickness(0, 0, 0, 0);
            DP.Tag = "CollectionItem";

            // With the brush's default relative viewport units, the 0..1 viewport spans the whole
            // grid behind the picture.
            GeometryDrawing bgGDBG = new GeometryDrawing(new SolidColorBrush(Colors.Black), new Pen(new SolidColorBrush(Colors.DarkGray), 0), new RectangleGeometry(new Rect(0, 0, cellSize - 1, cellSize - 1)));

            DrawingBrush bg = new DrawingBrush(bgGDBG);
            bg.TileMode = TileMode.Tile;
            bg.Viewport = new Rect(0, 0, 1, 1);
            DP.Background = bg;
            DP.MouseUp += new MouseButtonEventHandler(CollectionItem_MouseClick);

            var numLabel = new Label();
            // The "Lv." label shows the item's Total value from dbHelper.
            var numItemsFound = dbHelper.CollectionItemData(type, cls, index, "Total");
            numLabel.Content = "Lv. " + numItemsFound.ToString();
            numLabel.SetValue(DockPanel.DockProperty, Dock.Right);
            numLabel.SetValue(Label.ForegroundProperty, FindResource("LabelBG"));
            numLabel.Padding = new Thickness(5, 2, 5, 2);
            numLabel.Width = 47;
            numLabel.HorizontalContentAlignment = HorizontalAlignment.Right;
            var cornerSet = new Label();
            var hasBluePrint = dbHelper.CollectionItemStringData(type, cls, index, "Blueprint");
            // The blueprint icon appears only when dbHelper returns a non-null Blueprint string.
            if (hasBluePrint != null)
            {
                var bp = new Image();
                bp.Source = blueprintPic;
                cornerSet.Content = bp;
                cornerSet.HorizontalContentAlignment = HorizontalAlignment.Left;
            }

            DockPanel cornerStats = new DockPanel();
            cornerStats.LastChildFill = true;
            cornerStats.SetValue(Panel.ZIndexProperty, 10);
            cornerStats.Height = 24;
            cornerStats.VerticalAlignment = VerticalAlignment.Bottom;

            // LastChildFill lets cornerSet take the space left of the right-docked number label.
            cornerStats.Children.Add(numLabel);
            cornerStats.Children.Add(cornerSet);

            var cornerLV = new Label();
            cornerLV.HorizontalContentAlignment = HorizontalAlignment.Left;
            cornerLV.SetValue(DockPanel.DockProperty, Dock.Left);
            cornerLV.SetValue(Label.ForegroundProperty, FindResource("NegativeButtonBrush"));
            cornerLV.Padding = new Thickness(5, 2, 5, 2);
            cornerLV.Width = 30;
            cornerLV.Content = "∞";

            var numFind = dbHelper.CollectionItemData(type, cls, index, "Count");
            // A negative Count keeps ∞, zero shows "-", and any other value shows the number.
            if(numFind >= 0) cornerLV.Content = (numFind == 0) ? "-" : numFind.ToString();

            var cornerEmpty = new Label();

            DockPanel cornerHigh = new DockPanel();
            cornerHigh.LastChildFill = true;
            cornerHigh.SetValue(Panel.ZIndexProperty, 10);
            cornerHigh.Height = 24;
            cornerHigh.VerticalAlignment = VerticalAlignment.Top;
            cornerHigh.Children.Add(cornerLV);
            cornerHigh.Children.Add(cornerEmpty);

            var outlinerectDP = new DockPanel();
            outlinerectDP.Children.Add(DP);
            outlinerectDP.Margin = new Thickness(0);

            var outlinebd = new Border
            {
                Height = 130,
                Width = 90,
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                Margin = new Thickness(5),
                Tag = index,
                Child = outlinerectDP
            };

            // The dummy item's D2 quality decides the registry key: set items use "SI_" plus the
            // index, uniques use "UI_" plus the index, and everything else uses the plain index.
            var curItem = Item.MakeDummyFromGameDB(index, true, string.Empty, string.Empty, pageTag);
            var blockIndex = index + "";
            if (curItem.D2_ItemStyle == D2Data.D2_ItemQuality.SetItem) blockIndex = "SI_" + index;
            if (curItem.D2_ItemStyle == D2Data.D2_ItemQuality.Unique) blockIndex = "UI_" + index;
            // Cell lists accumulate, so every cell for the same key is updated together, unlike
            // headers, which are replaced.
            if (!_itemUICountLabels.ContainsKey(blockIndex) || _itemUICountLabels[blockIndex] == null)
                _itemUICountLabels[blockIndex] = new List<UIElement>();
            _itemUICountLabels[blockIndex].Add(outlinebd);

            var drawing = CreatePicture(curItem, DP, 1.0);
            // The item is kept in the picture's resources, and CollectionItem_MouseClick reads it
            // back from the first Canvas in the grid.
            drawing.Resources["Item"] = curItem;

            var frameColor = Colors.Black;
            // Collected items, those with a Count above 0, get the positive brush on the count and
            // as the gradient's start colour.
            if (numFind > 0) {
                cornerLV.SetValue(Label.ForegroundProperty, FindResource("PositiveButtonBrush"));
                frameColor = (FindResource("PositiveButtonBrush") as SolidColorBrush).Color;
            }

            // The gradient runs diagonally from the frame colour at the top left, through black at
            // 80%, to the item's grid colour at the bottom right.
            var bgLGBColl = new GradientStopCollection();
            bgLGBColl.Add(new GradientStop(frameColor, 0.0));
            bgLGBColl.Add(new GradientStop(Colors.Black, 0.8));
            bgLGBColl.Add(new GradientStop(curItem.DBGridItemColor, 1.0));

            var bgLGB = new LinearGradientBrush(bgLGBColl, new Point(0,0), new Point(1,1));
            outlinebd.Background = bgLGB;

            DP.Children.Add(cornerStats);
            DP.Children.Add(cornerHigh);

            var cornerLvl = new Label();
            string tierString = "";

            if (NTQVGameData.GameName != "D2")
            {
                tierString = Database.DB.GetItemDLCTag(itemId);
                cornerLvl.SetValue(Label.ForegroundProperty, FindResource("LabelBG"));
                cornerLvl.Content = new Run(((tierString != null) ? tierString : "-"));
            }
            else
            {
                tierString = curItem.D2_tier.ToString();
                cornerLvl.SetValue(Label.ForegroundProperty, FindResource("BlockArchiveBG"));
                if (tierString == "1") tierString = "I"; if (tierString == "2") tierString = "II"; if (tierString == "3") tierString = "III";
                cornerLvl.Content = new Run(((tierString != "0") ? tierString : ""));
            }

            (cornerLvl.Content as Run).Typography.Capitals = FontCapitals.Normal;
            cornerLvl.SetValue(DockPanel.DockProperty, Dock.Right);
            cornerLvl.Opacity = 0.5;
            cornerLvl.Padding = new Thickness(5, 2, 10, 2);
            cornerLvl.Width = 47;
            cornerLvl.HorizontalContentAlignment = HorizontalAlignment.Right;
            cornerHigh.Children.Add(cornerLvl);

            return outlinebd;
        }

        /// <summary>
        /// A click on the cell grid is redirected to the grid's first Canvas, which holds the item
        /// picture. The handler then draws the selection, prints the description into rtbCIDesc and
        /// stores the item there for tbutFilterIt_Click.
        /// </summary>
        private void CollectionItem_MouseClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (sender is Grid) sender = (sender as Grid).Children.OfType<Canvas>().First();
            DrawSelectionRect(sender as Canvas);
            PrintSelectedItemDescription(false, sender as Canvas, rtbCIDesc);
            rtbCIDesc.Tag = (sender as Canvas).Resources["Item"];
        }

        private void tbutFilterIt_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens until a collection item has been clicked; the stored item's name is
            // then copied into the filter box.
            if(rtbCIDesc.Tag == null) return;
            tbFilterItemName.Text = (rtbCIDesc.Tag as Item).Name;
            butFilterApply_Click(sender, e); //Not as ApplyFilter() to swap frameworks or other branching navigations
            TabMenu.SelectedIndex = 0; //Make sure the filter tab is the selecting
        }
        #endregion Collection Tab
    }
}
