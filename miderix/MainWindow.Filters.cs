/*
 * Drives the main window's item filtering: jumping from the displayed item to a set filter or a
 * web search, showing and hiding collection entries, saving and restoring the type, rarity and
 * level filters, and building attribute filter rows. The displayed item is read from
 * rtbCIDesc.Tag. Filter settings are stored in config under keys built from "Last", the game name
 * and a suffix, and LoadFilterFromConfig reads back the same keys. An attribute row is created in
 * code, then filled by a three-page picker (lb1, lb2, lb3). The picker writes its choice into the
 * toggle button that FilterAttribute_Click stored in SelectFilterButton, so that click must come
 * before the picker's pages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Xml.Linq;
using TQVaultData;

namespace miderix
{
	public partial class MainWindow : Window
	{
        /// <summary>
        /// Selects the set filter entry for the displayed item's set and applies the filter. Combo
        /// keys are compared after turning slashes into backslashes and upper-casing, so
        /// "records/a/set.dbr" matches the key "RECORDS\A\SET.DBR". If no key matches, the previous
        /// selection stays and the filter is applied with it.
        /// </summary>
        private void tbutFilterItWholeSet_Click(object sender, RoutedEventArgs e)
        {
            // A null Tag means no item is being described, so there is no set name to use.
            if (rtbCIDesc.Tag == null)
                return;

            string SetName = (rtbCIDesc.Tag as Item).SetName;

            foreach (KeyValuePair<string, TTQSetDesc> CBItem in cbFilterSet.Items)
                if (CBItem.Key == SetName.Replace("/", "\\").ToUpperInvariant())
                {
                    cbFilterSet.SelectedItem = CBItem;
                    break; ;
                }

            // Applying the filter also saves the current filter settings to config, then the view
            // switches to the first tab.
            butFilterApply_Click(sender, e);
            TabMenu.SelectedIndex = 0;

        }

        /// <summary>
        /// Builds a search query from the displayed item's name and hands the URL to Process.Start.
        /// </summary>
        private void tbutFindItInGrimTools_Click(object sender, RoutedEventArgs e)
        {
            if (rtbCIDesc.Tag == null)
                return;

            string SearchUrl = "https://www.grimtools.com/db/search?query={0}&in_description=0&exact_match=0";

            string ItemName = (rtbCIDesc.Tag as Item).Name;

            // When the name holds a quoted part, only that part is searched, so A "Brand" B
            // becomes Brand. With a single quote, everything after it is kept.
            var i = ItemName.IndexOf("\"");
            if (i > -1)
            {
                ItemName = ItemName.Substring(i + 1);
                i = ItemName.IndexOf("\"");
                if (i > -1)
                    ItemName = ItemName.Substring(0, i);
            }

            // The name is escaped with Uri.EscapeDataString, so spaces and ampersands cannot break
            // the query string.
            Process.Start(String.Format(SearchUrl, Uri.EscapeDataString(ItemName)));
        }

        /// <summary>
        /// Reapplies the collection filter when the crafted-state combo changes.
        /// </summary>
        private void cbCollectionFilterCrafted_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking the event handled keeps this SelectionChanged from bubbling up to enclosing
            // selectors such as a TabControl, which raise the same routed event.
            e.Handled = true;

            // The combo can raise this while the window is still initialising, before the
            // collection tabs exist or are loaded.
            if (CollectionTabControl == null) return;
            if (!CollectionTabControl.IsLoaded) return;

            ToggleCollectionItemsVisibility();
        }

        /// <summary>
        /// Sets every collection entry's visibility from the crafted-state combo and the name text.
        /// It expects each TabItem to hold a Grid, then a ScrollViewer, then a StackPanel of
        /// DockPanels, each with an Expander wrapping a WrapPanel of Borders.
        /// </summary>
        private void ToggleCollectionItemsVisibility()
        {
            // A coral panel background shows that a name filter is active.
            dpCollectionFilter.SetValue(BackgroundProperty, new SolidColorBrush((tbCollectionFilter.Text.Trim() != "") ? Colors.Coral : Colors.White));

            // The redraw thread is paused while visibilities change and resumed at the end. An
            // exception in between would leave it paused.
            this.dbHelper.TogglePauseRedrawThread(true);
            foreach (TabItem curType in CollectionTabControl.Items)
            {
                var Panels = ((((curType.Content as Grid).Children.OfType<ScrollViewer>().First().Content as StackPanel).Children).OfType<DockPanel>());

                // TabItem.Tag names the collection type and each DockPanel.Tag names its group,
                // together keying dbHelper.ItemCollection.
                string TypeTitle = curType.Tag.ToString();
                foreach (var DP in Panels)
                {
                    var Borders = ((DP.Children[0] as Expander).Content as WrapPanel).Children.OfType<Border>();
                    int TotItemVisible = 0;
                    string GrandTag = DP.Tag.ToString();
                    // Sets are stored under an empty group key rather than under the panel's tag.
                    if (TypeTitle == "SETS")
                        GrandTag = "";

                    // Ids whose UI elements cannot be found are skipped. If none are found,
                    // TotItemVisible stays zero and the group is collapsed whenever it has
                    // borders.
                    foreach (string ItemId in this.dbHelper.ItemCollection[TypeTitle][GrandTag].Keys.Reverse())
                    {
                        List<UIElement> UI_item = this.FindItemBorder(TypeTitle, GrandTag, ItemId);
                        if (UI_item == null)
                            continue;

                        foreach (Border itemBorder in Borders)
                        {
                            bool ItemVisibility = true;


                            // The Item object lives in the resources of the first Canvas inside
                            // the entry's Grid. Entries without a Grid give null.
                            Item item = (itemBorder.Child as DockPanel).Children[0] is Grid itemGrid ? itemGrid.Children.OfType<Canvas>().First().Resources["Item"] as Item : null;


                            // The Blueprint value is looked up by the border's Tag. A null result
                            // counts as not crafted.
                            String IsCrafted = this.dbHelper.CollectionItemStringData(TypeTitle, GrandTag, itemBorder.Tag as string, "Blueprint");

                            // Index 1 keeps entries with no Blueprint value, index 2 keeps those
                            // that have one, and any other index keeps all.
                            if (cbCollectionFilterCrafted.SelectedIndex == 1)
                                ItemVisibility = (IsCrafted == null);
                            else if (cbCollectionFilterCrafted.SelectedIndex == 2)
                                ItemVisibility = (IsCrafted != null);
                            else
                                ItemVisibility = true;

                            // The match is a case-insensitive substring test on the untrimmed
                            // text. A blank box skips it, but " sword" only matches names
                            // containing " SWORD".
                            if (tbCollectionFilter.Text.Trim() != "")
                            {
                                ItemVisibility &= (item.Name.ToUpperInvariant().IndexOf(tbCollectionFilter.Text.ToUpperInvariant()) >= 0);
                            }

                            itemBorder.Visibility = (ItemVisibility) ? Visibility.Visible : Visibility.Collapsed;
                            if (ItemVisibility) TotItemVisible++;

                        }
                    }

                    // A group is collapsed only when it has entries and none stay visible, so a
                    // group with no entries is always shown.
                    if (Borders.Count() > 0 && TotItemVisible == 0)
                        DP.Visibility = Visibility.Collapsed;
                    else
                        DP.Visibility = Visibility.Visible;

                }
            }
            this.dbHelper.TogglePauseRedrawThread(false);

        }

        private void butCollectionFilter_Click(object sender, RoutedEventArgs e)
        {
            Filtercollection();
        }

        /// <summary>
        /// Shares the loaded-control guard with the combo handler before running the visibility
        /// pass.
        /// </summary>
        private void Filtercollection()
        {
            if (CollectionTabControl == null) return;
            if (!CollectionTabControl.IsLoaded) return;

            ToggleCollectionItemsVisibility();


        }

        /// <summary>
        /// Pressing Enter in the name box runs the filter, just like the filter button.
        /// </summary>
        private void tbCollectionFilter_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                Filtercollection();
        }

        /// <summary>
        /// Restores the type, rarity and level filters saved by SaveFilter2Config for the current
        /// game.
        /// </summary>
        private void LoadFilterFromConfig()
        {
            // A tree node is checked when its label appears anywhere in the stored text.
            CheckCBItemFilters(tvTypeAll, (string)config["Last" + NTQVGameData.GameName + "FilterType"]);
            CheckCBItemFilters(tvRarityAll, (string)config["Last" + NTQVGameData.GameName + "FilterRarity"]);

            string lvls = (string)config["Last" + NTQVGameData.GameName + "FilterLvls"];
            // Only values of ten or more characters are split. For example, "1;90;0;0;0" loads,
            // while "0;0;0;0;0" (nine characters) leaves the boxes unchanged. At least five parts
            // are needed, or indexing a[4] throws.
            if (lvls.Length >= 10)
            {
                string[] a = lvls.Split(new[] { ';' });
                tbFilterReqLvlMin.Text = a[0];
                tbFilterReqLvlMax.Text = a[1];
                tbFilterReqStr.Text = a[2];
                tbFilterReqDex.Text = a[3];
                tbFilterReqInt.Text = a[4];
            }
        }

        /// <summary>
        /// Saves the type and rarity summary text and the level boxes for the current game, then
        /// writes config to storage.
        /// </summary>
        private void SaveFilter2Config()
        {
            // The text comes from the template part named "tb". That part exists only after the
            // template is applied, hence the IsLoaded check.
            if (cbFilterType.IsLoaded)
                config["Last" + NTQVGameData.GameName + "FilterType"] = ((TextBox)cbFilterType.Template.FindName("tb", cbFilterType)).Text;
            if (cbFilterType.IsLoaded)
                config["Last" + NTQVGameData.GameName + "FilterRarity"] = ((TextBox)cbFilterRarity.Template.FindName("tb", cbFilterRarity)).Text;

            // The order min;max;str;dex;int must match the indexes LoadFilterFromConfig reads.
            config["Last" + NTQVGameData.GameName + "FilterLvls"] = String.Format("{0};{1};{2};{3};{4}", tbFilterReqLvlMin.Text, tbFilterReqLvlMax.Text, tbFilterReqStr.Text, tbFilterReqDex.Text, tbFilterReqInt.Text);
            config.Save();
        }
        /// <summary>
        /// Recursively turns XML nodes into TreeViewItems headed by checkboxes that all share
        /// procHandler. A node with a Disabled attribute is skipped together with all its children.
        /// </summary>
        private void CreateTypeItem(IEnumerable<XElement> nodes, ItemCollection tvitem, RoutedEventHandler procHandler)
        {
            foreach (var node in nodes)
            {
                if (node.Attribute("Disabled") != null)
                    continue;

                CheckBox cb = new CheckBox();

                // The translation object is locked while reading the label, so lookups do not
                // overlap with other users of that lock. Nodes without an Index attribute use
                // their Name attribute as the label.
                lock (this.translation)
                {
                    cb.Content = (node.Attribute("Index") != null) ? this.translation.CollectionPanTitle(node.Attribute("Index").Value) : node.Attribute("Name").Value;
                }

                cb.VerticalContentAlignment = VerticalAlignment.Center;
                cb.Click += new RoutedEventHandler(procHandler);
                cb.IsChecked = false;
                // Item nodes keep their Index as typeName and start chCount at zero in the
                // checkbox resources, where other handlers can read them.
                if (node.Name == "Item")
                {
                    cb.Resources.Add("typeName", node.Attribute("Index").Value);
                    cb.Resources.Add("chCount", 0);
                }

                TreeViewItem thisItem = new TreeViewItem();
                thisItem.Header = cb;
                thisItem.IsExpanded = true;
                tvitem.Add(thisItem);
                // Group checkboxes are three-state so they can show a partly checked set of
                // children.
                if (node.Name == "Group")
                {
                    cb.IsThreeState = true;
                    CreateTypeItem(node.Elements(), thisItem.Items, procHandler);
                }
            }
        }

        /// <summary>
        /// Checks each node whose checkbox label occurs in desc, then walks all children whether or
        /// not the parent matched. The test is a plain substring search, so the label "Ring" also
        /// matches stored text containing "Rings".
        /// </summary>
        private void CheckCBItemFilters(TreeViewItem curItem, string desc)
        {
            CheckBox cb = (CheckBox)curItem.Header;
            if (desc.IndexOf(cb.Content.ToString()) >= 0)
            {
                cb.IsChecked = true;
                SwitchTVitem(curItem, true);
            }
            foreach (TreeViewItem a in curItem.Items)
                CheckCBItemFilters(a, desc);
        }

        /// <summary>
        /// In GDS mode the GDS dialog opens instead of a new row being added.
        /// </summary>
        private void butAddFilter_Click(object sender, RoutedEventArgs e)
        {
            if (rbutAttrFilterGDS.IsChecked == true)
            {
                GDSFilterDialog.Visibility = Visibility.Visible;
                return;
            }

            FilterPanelAttributes.Children.Add(CreateFilterAttributePanel());
        }

        /// <summary>
        /// Builds one attribute filter row as a DockPanel. The children are added in this order:
        /// the remove button docked right, the value panel docked right, then the Grid that fills
        /// the rest because LastChildFill is true. Other handlers find these parts by type: the
        /// first DockPanel child is the value panel, and the first Button in the Grid is the
        /// "+"/"-" switch.
        /// </summary>
        private DockPanel CreateFilterAttributePanel()
        {
            Button bub = new Button();
            bub.SetValue(StyleProperty, this.FindResource("PolygonButtonStyle1"));
            bub.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            bub.Content = "+";
            // The "+"/"-" switch stays hidden until an attribute has been chosen in the picker.
            bub.Visibility = Visibility.Hidden;
            bub.Click += new RoutedEventHandler(FilterAttributeToggle_Click);

            ToggleButton AttribBut = new ToggleButton();
            AttribBut.VerticalAlignment = VerticalAlignment.Center;

            AttribBut.Content = translation.Button_FilterSelectAttributeText;
            AttribBut.FontWeight = FontWeights.Normal;
            AttribBut.Margin = new Thickness(10, 10, 0, 10);
            AttribBut.Height = 30;
            AttribBut.Click += new RoutedEventHandler(FilterAttribute_Click);
       
            Label lab = new Label();
            lab.Content = " ≥ ";
            lab.SetValue(DockPanel.DockProperty, Dock.Right);
            lab.Margin = new Thickness(0, 10, 0, 10);
            lab.SetValue(ForegroundProperty, this.FindResource("BlockBG"));
            lab.VerticalAlignment = VerticalAlignment.Top;
            lab.VerticalContentAlignment = VerticalAlignment.Top;
            lab.Height = 30;
            lab.Padding = new Thickness(0);


            TextBox tb = new TextBox();
            tb.SetValue(DockPanel.DockProperty, Dock.Right);
            tb.VerticalAlignment = VerticalAlignment.Top;
            tb.Width = 50;
            tb.Margin = new Thickness(0, 10, 0, 10);
            tb.Height = 30;

            DockPanel dpval = new DockPanel();
            dpval.SetValue(DockPanel.DockProperty, Dock.Right);

            dpval.Children.Add(tb);
            dpval.Children.Add(lab);
            // The value box and its "≥" label stay hidden until an attribute that takes a number
            // is chosen.
            dpval.Visibility = Visibility.Hidden;

            Button but = new Button();
            but.Content = "-";
            but.SetValue(DockPanel.DockProperty, Dock.Right);
            but.Width = 17;
            but.Height = 17;
            but.Margin = new Thickness(10, 16, 10, 10);
            but.Padding = new Thickness(-1, -7, 0, 0);
            but.Foreground = new SolidColorBrush(Colors.Red);
            but.FontWeight = FontWeights.Bold;
            but.VerticalAlignment = VerticalAlignment.Top;
            but.Click += new RoutedEventHandler(butRemoveFilter_Click);

            // With no rows or columns, both children share one cell, and the later-added switch is
            // drawn over the attribute button.
            Grid bp = new Grid();
            bp.SetValue(HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
            bp.Margin = new Thickness(0, 0, 0, 0);
            bp.Children.Add(AttribBut);
            bp.Children.Add(bub);



            DockPanel u = new DockPanel();

            u.SetValue(StyleProperty, this.FindResource("ButtonGoodOnlyColor"));
            // New rows start with the positive brush, and FilterAttributeToggle_Click swaps it.
            u.SetValue(BackgroundProperty, this.FindResource("PositiveButtonBrush")); 
            
            AttribBut.FontSize = 16;
            u.LastChildFill = true;
            u.Margin = new Thickness(0, 1, 0, 1);
            u.SetValue(BorderThicknessProperty, new Thickness(2));
            u.SetValue(BorderBrushProperty, new SolidColorBrush(Colors.Gray));
            u.SetValue(EffectProperty, this.FindResource("BlockShadow1"));

            u.Children.Add(but);
            u.Children.Add(dpval);
            u.Children.Add(bp);


            return u;
        }

        /// <summary>
        /// Removes only the DockPanel rows, leaving any other children of FilterPanelAttributes in
        /// place.
        /// </summary>
        private void ClearAttributesFilter()
        {
            while (FilterPanelAttributes.Children.OfType<DockPanel>().Any())
                FilterPanelAttributes.Children.Remove(FilterPanelAttributes.Children.OfType<DockPanel>().First());
        }

        private void butRemoveFilter_Click(object sender, RoutedEventArgs e)
        {
            // The remove button is a direct child of the row, so its Parent is the row to delete.
            DockPanel w = (DockPanel)((Button)sender).Parent;
            FilterPanelAttributes.Children.Remove(w);

        }

        /// <summary>
        /// Remembers which row's button opened the picker, because the picker's pages write their
        /// result into SelectFilterButton.
        /// </summary>
        private void FilterAttribute_Click(object sender, RoutedEventArgs e)
        {
            SelectFilterButton = (ToggleButton)sender;

            FilterSelectAttribute.Margin = new Thickness(0, 0, 0, 0);
            FilterSelectAttributeTabControl.SelectedIndex = 0;
            FilterSelectAttribute.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Double-clicking an entry on any of the picker's lists advances the picker as the
        /// next-page button does.
        /// </summary>
        private void lb1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            butFilterSelectNextPage_Click(sender, e);

        }

        private void lb2_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            butFilterSelectNextPage_Click(sender, e);

        }

        private void lb3_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            butFilterSelectNextPage_Click(sender, e);
        }

        private void butFilterSelectClose_Click(object sender, RoutedEventArgs e)
        {
            FilterSelectAttribute.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Advances the three-page attribute picker. Each page returns early if its list has no
        /// selection.
        /// </summary>
        private void butFilterSelectNextPage_Click(object sender, RoutedEventArgs e)
        {

            if (FilterSelectAttributeTabControl.SelectedIndex == 0)
            {
                if (lb1.SelectedItem == null)
                    return;

                string Index1 = ((KeyValuePair<string, string>)lb1.SelectedItem).Key;

                // First throws if no top-level Group carries the chosen Index.
                XElement RootDesc = NTQVGameData.AttributesXDOC.Root.Elements("Group").Where(el => el.Attribute("Index").Value == Index1).First();

                IEnumerable<string> it = RootDesc.Elements("Group").Select(attr => attr.Attribute("Index").Value);
                Dictionary<string, string> XDocItems = new Dictionary<string, string>();
                foreach (string ell in it)
                {
                    string TagName = "";

                    // In Diablo II mode, each child Group's own Name attribute is used as the
                    // label. Its Index must parse as an int.
                    if (TQData.IsDiablo2) 
                    {
                       D2Data.D2_ItemStatInfo item = new D2Data.D2_ItemStatInfo() {
                            id = int.Parse(ell),  
                            order = 0
                        };

                        if(item != null)
                        {
                            string nodeValue = RootDesc.Elements("Group")
                                                    .FirstOrDefault(attr => attr.Attribute("Index").Value == ell)?
                                                    .Attribute("Name")?.Value;

                            if (!string.IsNullOrWhiteSpace(nodeValue) && nodeValue.Any(char.IsLetter))
                            {
                                TagName = nodeValue;
                            }
                        }
                    }
                    else
                    {
                        // Otherwise the attribute whose Effect equals the Index supplies the
                        // label. Placeholders in braces are removed and the rest trimmed, so "{0}%
                        // Fire Damage" becomes "% Fire Damage".
                        var Attrib = ItemAttributes.AttributeDictionary.Where(el => el.Value.Effect == ell).Select(p => new { p.Key, p.Value }).FirstOrDefault();
                        if (Attrib != null)
                        {
                            string k1 = Database.DB.GetItemAttributeFriendlyText(Attrib.Key, false);
                            if (k1 != null)
                            {
                                k1 = Regex.Replace(k1, @"\{(.*?)\}", "");
                                k1 = k1.Trim();
                            }


                            TagName = k1;
                        }
                    }
                    // Entries whose label has no letter are dropped. A repeated Index among the
                    // child groups makes Add throw.
                    if (TagName != null && TagName.Any(char.IsLetter))
                    {
                        XDocItems.Add(ell, TagName);
                    }
                }





                lb2.DataContext = XDocItems;

                FilterSelectAttributeTabControl.SelectedIndex = 1;
            }
            else if (FilterSelectAttributeTabControl.SelectedIndex == 1)
            {
                if (lb2.SelectedItem == null)
                    return;

                // Page two still depends on lb1's selection, to find the parent group again.
                string Index1 = ((KeyValuePair<string, string>)lb1.SelectedItem).Key;
                string Index2 = ((KeyValuePair<string, string>)lb2.SelectedItem).Key;
                XElement RootDesc = NTQVGameData.AttributesXDOC.Root.Elements("Group").Where(el => el.Attribute("Index").Value == Index1).First();
                XElement RootDesc2 = RootDesc.Elements("Group").Where(el => el.Attribute("Index").Value == Index2).First();

                // Each item of the chosen subgroup is listed with its Index as both key and value.
                var ItemsList2 = RootDesc2.Elements("Item").Select(attr => new KeyValuePair<string, string>(attr.Attribute("Index").Value, attr.Attribute("Index").Value));
                lb3.DataContext = ItemsList2;

                // In in-game mode the user picks a single item on page three. Otherwise the
                // subgroup itself becomes the filter and the picker closes.
                if (rbutAttrFilterINGAME.IsChecked == true)
                {
                    FilterSelectAttributeTabControl.SelectedIndex = 2;
                }
                else
                {
                    var selItem2 = (KeyValuePair<string, string>)lb2.SelectedItem;

                    var dpNewFilter = (DockPanel)((Grid)SelectFilterButton.Parent).Parent;

                    SelectFilterButton.Content = selItem2.Value;
                    // The subgroup key goes into Tag while the button shows its display name. The
                    // value panel stays hidden.
                    SelectFilterButton.Tag = selItem2.Key;
                    SelectFilterButton.IsChecked = false;


                    DockPanel CombinePanel = dpNewFilter.Children.OfType<DockPanel>().First();
                    Button expandbut = dpNewFilter.Children.OfType<Grid>().First().Children.OfType<Button>().First();
                    expandbut.Visibility = Visibility.Visible;
                    CombinePanel.Visibility = Visibility.Hidden;

                    FilterSelectAttribute.Visibility = Visibility.Collapsed;
                }
            }
            else if (FilterSelectAttributeTabControl.SelectedIndex == 2)
            {
                if (lb3.SelectedItem == null)
                    return;

                var selItem = (KeyValuePair<string, string>)lb3.SelectedItem;

                var dpNewFilter = (DockPanel)((Grid)SelectFilterButton.Parent).Parent;
                // Page three sets only Content. The button's Tag is not changed here.
                SelectFilterButton.Content = selItem.Key;
                SelectFilterButton.IsChecked = false;

                DockPanel CombinePanel = dpNewFilter.Children.OfType<DockPanel>().First();
                var tbValue = CombinePanel.Children.OfType<TextBox>().First();
                Button expandbut = dpNewFilter.Children.OfType<Grid>().First().Children.OfType<Button>().First();
                expandbut.Visibility = Visibility.Visible;
                CombinePanel.Visibility = Visibility.Hidden;
                // Attributes whose Index ends in TAG or NAME (case-insensitive) take no number, so
                // their value box is cleared and stays hidden. Others show the box preset to "0".
                // For example, "itemNameTag" hides the box and "offensiveFireMin" shows it.
                if (!selItem.Value.ToUpperInvariant().EndsWith("TAG")
                    && !selItem.Value.ToUpperInvariant().EndsWith("NAME")
                    )
                {
                    tbValue.Text = "0"; 
                    CombinePanel.Visibility = Visibility.Visible;
                }
                else
                    tbValue.Text = "";

                FilterSelectAttribute.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Flips a row between including and excluding its attribute. The "+"/"-" label and the
        /// row's brush change together.
        /// </summary>
        private void FilterAttributeToggle_Click(object sender, RoutedEventArgs e)
        {
            DockPanel dp = (DockPanel)((Grid)((Button)e.Source).Parent).Parent;
            Button b = e.Source as Button;

            // This is a reference comparison. It matches because Content is only ever set to the
            // "+" and "-" literals in this code.
            if (b.Content == (object)"+")
            {
                b.Content = "-";
                dp.SetValue(BackgroundProperty, this.FindResource("NegativeButtonBrush"));
            }
            else
            {
                b.Content = "+";
                dp.SetValue(BackgroundProperty, this.FindResource("PositiveButtonBrush"));
            }
        }

        /// <summary>
        /// Switches to the results tab, closes the filter toggle, saves the settings and then runs
        /// the database filter.
        /// </summary>
        public void butFilterApply_Click(object sender, RoutedEventArgs e)
        {
            tcFilter.SelectedIndex = 1;
            butFilter.IsChecked = false;
            SaveFilter2Config();
            FilterDBItems();
        }

        /// <summary>
        /// Clears the type tree through RecurseTVItem and resets the combo's summary text.
        /// </summary>
        public void butFilterTypeClear_Click(object sender, RoutedEventArgs e)
        {
            string a = "";
            RecurseTVItem(tvItemTypes.Items, 1, ref a, false);

            ((TextBox)cbFilterType.Template.FindName("tb", cbFilterType)).Text = "Show All ItemTypes";
        }

        /// <summary>
        /// Clears the rarity tree the same way and resets its summary text.
        /// </summary>
        public void butFilterRarityClear_Click(object sender, RoutedEventArgs e)
        {
            string a = "";
            RecurseTVItem(tvItemRarities.Items, 1, ref a, false);
            ((TextBox)cbFilterRarity.Template.FindName("tb", cbFilterRarity)).Text = "Show All Rarities";
        }

        /// <summary>
        /// Clamps a level box to 0 through 250. Non-numeric or overflowing text becomes "0", "-5"
        /// becomes "0" and "300" becomes "250".
        /// </summary>
        private void tbFilterReqLvl_LostFocus(object sender, RoutedEventArgs e)
        {
            int val;

            if (!Int32.TryParse(((TextBox)sender).Text, out val))
                ((TextBox)sender).Text = "0";

            if (Int32.Parse(((TextBox)sender).Text) < 0)
                ((TextBox)sender).Text = "0";

            if (Int32.Parse(((TextBox)sender).Text) > 250)
                ((TextBox)sender).Text = "250";


        }

        /// <summary>
        /// After clamping, a minimum above the maximum raises the maximum: min 40 with max 30 sets
        /// max to 40. Int32.Parse throws if the other box holds non-numeric text.
        /// </summary>
        private void tbFilterReqLvlMin_LostFocus(object sender, RoutedEventArgs e)
        {
            tbFilterReqLvl_LostFocus(sender, e);

            if (Int32.Parse(tbFilterReqLvlMin.Text) > Int32.Parse(tbFilterReqLvlMax.Text))
                tbFilterReqLvlMax.Text = tbFilterReqLvlMin.Text;
        }

        /// <summary>
        /// After clamping, a maximum below the minimum lowers the minimum to match, the mirror of
        /// the handler above.
        /// </summary>
        private void tbFilterReqLvlMax_LostFocus(object sender, RoutedEventArgs e)
        {
            tbFilterReqLvl_LostFocus(sender, e);

            if (Int32.Parse(tbFilterReqLvlMax.Text) < Int32.Parse(tbFilterReqLvlMin.Text))
                tbFilterReqLvlMin.Text = tbFilterReqLvlMax.Text;
        }
    }
}
