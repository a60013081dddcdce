/*
 * Part of the main window. It updates collection counters in tab headers, group headers and item
 * tiles, and shows which runewords the entered rune counts allow. It also builds the Mentor pages
 * for one-shot chests, character quests and GrimTools map links. Counter updates go through a
 * registry of UI elements keyed by type, group or item, and each element's kind decides how the
 * counter is drawn. Map links are loaded once from the quest XML and copied onto buttons that
 * start disabled, so a page must exist before RefreshLinks can enable its buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using D2Data;
using TQVaultData;

namespace miderix
{
    public partial class MainWindow : Window
    {
        Rectangle CursorFrame = new Rectangle();
        Rectangle SelectedFrame = new Rectangle();
        ToggleButton SelectFilterButton = null;
        DropShadowEffect dropShadowEffect = null;
        /// <summary>
        /// These icons are swapped in by reference. LoadCharacterQuests counts done quests by
        /// comparing an image source to imageCheckIn, so these same objects must be reused, not
        /// recreated.
        /// </summary>
        BitmapImage imageSearch, imageAutoGathererOn, imageAutoGathererOff, imageCheckIn, imageCheckNone;
        List<DBModel.TItem> FilteredItems = null;
        public DelegateAddLogRow AddLogRow;
        public DelegateUpdateCountLabel UpdateCountLabel;
        public DelegateMentorRefreshCharacterPages MentorRefreshCharacterPages;
        string gameType => CurrentGame;

        #region Collection counters
        // элементы сборника, зарегистрированные под ключом: тип, группа или предмет (D2: SI_/UI_ + id)
        private List<UIElement> FindItemBorder(string type, string group, string itemId)
        {
            // The most specific non-empty id wins: the item id, else the group, else the type.
            // Empty strings, not null, mark absent parts.
            string key = itemId != "" ? itemId : (group != "" ? group : type);
            // Set and unique items are registered with a prefix, so type "D2-SetItem" with item
            // "12" looks up "SI_12".
            if (itemId != "" && type.EndsWith("-SetItem")) key = "SI_" + itemId;
            if (itemId != "" && type.EndsWith("-Unique")) key = "UI_" + itemId;
            // This applies only when the key fell back to the type and nothing is registered under
            // it. The last Label in each matching tab's header is taken as the counter, which
            // requires every such header to be a StackPanel.
            if (key == type && !_itemUICountLabels.ContainsKey(key)) // TQ/GD: счетчик в заголовке вкладки с этим тегом
                return CollectionTabControl.Items.OfType<TabItem>().Where(t => type.Equals(t.Tag))
                    .Select(t => (UIElement)(t.Header as StackPanel).Children.OfType<Label>().Last()).ToList();
            // Returns null when nothing is registered, which the caller treats as nothing to
            // update.
            return _itemUICountLabels.ContainsKey(key) ? _itemUICountLabels[key] : null;
        }

        private void UpdateCountLabelFunc(string itype, string iclass, string item, string count, string total)
        {
            var uiList = FindItemBorder(itype, iclass, item);
            if (uiList == null) return;
            foreach (var ui in uiList)
            {
                if (ui is Label) // счетчик в заголовке вкладки
                    (ui as Label).Content = count + "/" + total;
                else if (ui is Panel) // заголовок группы: (найдено/всего) и отметка
                {
                    var labels = (ui as Panel).Children.OfType<Label>();
                    // The second label holds the count text and the third holds the check image.
                    // The check appears only when count and total are equal strings, for example
                    // "12" and "12".
                    labels.ElementAt(1).Content = "(" + count + "/" + total + ")";
                    (labels.ElementAt(2).Content as Image).Source = (count == total) ? imageCheckIn : imageCheckNone;
                }
                else if (ui is Border) // предмет: число найденных в углу и подсветка рамки
                {
                    // A tile's border holds a DockPanel whose first Grid holds the tile content.
                    // The last DockPanel in that grid, if any, holds the corner counter.
                    var grid = ((ui as Border).Child as DockPanel).Children.OfType<Grid>().First();
                    var corner = grid.Children.OfType<DockPanel>().LastOrDefault();
                    if (corner == null) continue; // у формул без пути в сборнике счетчика нет
                    var cornerLV = corner.Children.OfType<Label>().First();
                    // The count is compared as text. Exactly "0" means not found and shows "-"
                    // with the negative brush and a black gradient; any other value is shown as-is
                    // with the positive brush.
                    bool found = count != "0";
                    cornerLV.Content = found ? count : "-";
                    cornerLV.SetValue(Label.ForegroundProperty, FindResource(found ? "PositiveButtonBrush" : "NegativeButtonBrush"));
                    ((ui as Border).Background as LinearGradientBrush).GradientStops[0].Color =
                        found ? (FindResource("PositiveButtonBrush") as SolidColorBrush).Color : Colors.Black;
                }
            }
        }
        #endregion

        // сетка-квадрат size x size
        private void SetStashGridsProperties(Grid grid, int size)
        {
            SetStashGridsProperties(grid, size, size);
        }

        #region Runewords
        private void RefreshAbleRuneWords()
        {
            // A null selection in either filter box turns that filter off.
            var sockets = cbRWCalc_FilterSockets.SelectedItem as string;
            var itype = (cbRWCalc_FilterItemType.SelectedItem as ComboBoxItem)?.Tag.ToString();
            foreach (GroupBox gb in dpRW.Children.OfType<GroupBox>())
            {
                string tag = gb.Tag.ToString();
                // Each group box's tag is matched as socket count before a slash and item types
                // between semicolons. For example, tag "3/;axe;" is visible for sockets "3" with
                // type "axe" and hidden for sockets "4".
                gb.Visibility = (sockets == null || tag.StartsWith(sockets + "/")) && (itype == null || tag.Contains(";" + itype + ";"))
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            foreach (var rw in _runewordUI.Keys)
            {
                // A runeword counts as makeable when, for each required rune except key "-1", the
                // typed count is at least the required amount. A runeword with no rune entries is
                // makeable, because All on an empty sequence is true.
                bool able = _runeInRunewords[rw].Where(r => r.Key != "-1").All(r =>
                {
                    int have;
                    // The rune key is a row number in the AMW table, and that row's code column
                    // names the count box. Text that does not parse counts as 0.
                    int.TryParse(((TextBox)_runeCountTextBoxes[D2Database.DB.GetRow("AMW", int.Parse(r.Key))["code"]]).Text, out have);
                    return have >= r.Value;
                });
                ((_runewordUI[rw] as Border).Background as LinearGradientBrush).GradientStops[0].Color =
                    able ? (FindResource("PositiveButtonBrush") as SolidColorBrush).Color : Colors.Black;
            }
        }

        private void TextBoxRuneCount_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true blocks the typed text when the regex matches. The regex must
            // therefore match the characters to reject.
            e.Handled = _regexDigitOnly.IsMatch(e.Text);
        }

        private void TextBoxRuneCount_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any count change recomputes every runeword.
            RefreshAbleRuneWords();
        }
        #endregion

        #region Mentor
        private void PrepareOneShotChestsPage()
        {
            // The page is rebuilt from scratch on each call.
            tvOSChests.Items.Clear();
            // The quest XML is loaded once and kept; LoadGTCheckListPages reads the same document.
            if (sQuestXmlFile == null) sQuestXmlFile = XDocument.Load("Mentor\\" + NTQVGameData.GameName + "-SQuests.xml");
            foreach (XElement xeAct in sQuestXmlFile.Root.Elements("OneShotChests").Elements("Act"))
            {
                var tviAct = new TreeViewItem { Header = translation.QuestTVActHeader + " " + xeAct.Attribute("Index").Value, IsExpanded = true };
                tviAct.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
                tvOSChests.Items.Add(tviAct);
                foreach (XElement xeCh in xeAct.Elements("Chest"))
                {
                    var dpCh = new DockPanel { Height = 27, Margin = new Thickness(0, 5, 0, 5) };
                    dpCh.Children.Add(new Label { Padding = new Thickness(4), Content = new Image { Height = 20, Source = imageCheckNone } });
                    var lblName = new Label { Padding = new Thickness(10, 0, 10, 0), Content = Database.DB.GetFriendlyName(xeCh.Attribute("AreaTag").Value, "[ms]") };
                    lblName.SetValue(Control.ForegroundProperty, brushQuestName);
                    dpCh.Children.Add(lblName);
                    // The map button starts disabled with Tag "0". RefreshLinks later stores the
                    // link in Tag and enables the button.
                    var butOpenMap = new Button
                    {
                        Content = translation.Button_ShowMap,
                        Style = FindResource("ButtonGood") as Style,
                        Template = FindResource("ArrowedRightButtonControlTemplate") as ControlTemplate,
                        Tag = "0",
                        IsEnabled = false
                    };
                    butOpenMap.Resources.Add("Completed", "0");
                    butOpenMap.Click += butOSChGTLink_Click;
                    dpCh.Children.Add(butOpenMap);
                    // The chest UID stored in Tag is the key RefreshLinks looks up.
                    tviAct.Items.Add(new TreeViewItem { Header = dpCh, Tag = xeCh.Attribute("UID").Value });
                }
            }
        }

        // квесты персонажа: счетчики выполненных по актам
        private void LoadCharacterQuests()
        {
            // quests.gdd выбранной сложности из папки персонажа
            string file = System.IO.Path.Combine(NTQVGameData.Path2Save, "main", "_" + (cbMentorSelectCharacter.SelectedItem as CharacterDescInfo).Name,
                "levels_world001.map", (cbMentorSelectDifficulty.SelectedItem as ComboBoxItem).Content.ToString(), "quests.gdd");
            // A new quest file object is built each time. Read is skipped when the file does not
            // exist.
            questFile = new CGDQuestFile(file);
            if (System.IO.File.Exists(file)) questFile.Read();
            foreach (TreeViewItem tviAct in tvQuests.Items)
            {
                // Quest tags are upper-cased before the membership test, so they match only
                // upper-case ids in DoneQuests.
                foreach (TreeViewItem tviQst in tviAct.Items)
                    if (questFile.DoneQuests.Contains(tviQst.Tag.ToString().ToUpperInvariant()))
                        ((tviQst.Header as DockPanel).Children.OfType<Label>().First().Content as Image).Source = imageCheckIn;
                // The done count relies on reference equality with imageCheckIn. For example, 3
                // checked quests out of 7 give "(3/7)" in the act header's second label.
                int done = tviAct.Items.OfType<TreeViewItem>()
                    .Count(q => ((q.Header as DockPanel).Children.OfType<Label>().First().Content as Image).Source == imageCheckIn);
                (tviAct.Header as StackPanel).Children.OfType<Label>().ElementAt(1).Content = "(" + done + "/" + tviAct.Items.Count + ")";
            }
        }

        // ссылки на карту GrimTools (атрибут GTLink в Mentor\{game}-SQuests.xml)
        private void LoadGTCheckListPages()
        {
            // The flag makes the link dictionaries build only once. Building them needs
            // sQuestXmlFile already loaded, which PrepareOneShotChestsPage does.
            if (f_GTCheckListPageIsLoaded == 0)
            {
                // Builds a UID-to-link map from every element of the given kind in all acts,
                // skipping elements without GTLink. Duplicate UIDs make ToDictionary throw.
                Func<string, string, Dictionary<string, string>> links = (section, element) => sQuestXmlFile.Root.Elements(section).Elements("Act").Elements(element)
                    .Where(x => x.Attribute("GTLink") != null).ToDictionary(x => x.Attribute("UID").Value, x => x.Attribute("GTLink").Value);
                shrnLinks = links("Shrines", "Shrine");
                oschLinks = links("OneShotChests", "Chest");
                f_GTCheckListPageIsLoaded = 1;
            }
            // Links are applied again on every call, not only after the first load.
            RefreshLinks();
        }

        private void RefreshLinks()
        {
            // Before the links are loaded there is nothing to apply.
            if (f_GTCheckListPageIsLoaded == 0) return;
            foreach (var tv in new[] { tvShrines, tvOSChests })
                foreach (TreeViewItem tviAct in tv.Items)
                    foreach (TreeViewItem tvi in tviAct.Items)
                    {
                        string link;
                        // Items without a link keep their disabled button.
                        if (!(tv == tvShrines ? shrnLinks : oschLinks).TryGetValue(tvi.Tag.ToString(), out link)) continue;
                        var butOpenMap = (tvi.Header as DockPanel).Children.OfType<Button>().First();
                        butOpenMap.Tag = link;
                        butOpenMap.IsEnabled = true;
                    }
        }

        private void butOSChGTLink_Click(object sender, RoutedEventArgs e)
        {
            // Starts the link stored in the button's Tag.
            Process.Start((sender as Button).Tag.ToString());
        }

        // имя выражения со снаряжением (['chest'], ['head'] ...) в calc.js страницы GrimTools
        private void FindItemFunctionInScript(object src)
        {
            // The script path is resolved against the current page address, so a relative src
            // works.
            string script = webClient.DownloadString(new Uri(wbGT.Source, src.ToString()));
            // Captures the dotted name just before ['chest'], ["chest"] or .chest; for example, in
            // a.b.gear['chest'] the text becomes "a.b.gear". When nothing matches, the group value
            // is empty and the box is cleared.
            tbGTFunc.Text = Regex.Match(script, @"([\w$]+(?:\.[\w$]+)*)(?:\[[""']chest[""']\]|\.chest\b)").Groups[1].Value;
        }

        private void CreateMentorItemsTreeViewItem(TreeViewItem parent, string rarity, string tag, string prefixId, string baseId, string suffixId)
        {
            // Null affix ids become empty strings before the call is forwarded.
            CreateMentorItemsTreeViewItem2(parent, baseId, prefixId ?? string.Empty, suffixId ?? string.Empty);
        }

        private void butMentorItemsShow_Click(object sender, RoutedEventArgs e)
        {
            // Searches by the item's name, runs the filter as if its apply button were pressed,
            // then switches to the first tab.
            tbFilterItemName.Text = ((sender as Button).Tag as DBModel.TItem).Name;
            butFilterApply_Click(sender, e);
            TabMenu.SelectedIndex = 0;
        }

        private void butMentorItemsAdd2AutoGrabber_Click2(object sender, RoutedEventArgs e)
        {
            // Toggles a STORE filter on the item's base, prefix and suffix ids: it removes the
            // filter when present and adds it otherwise. The icon then shows the new state. The
            // auto-grabber matches these key names to Item properties ignoring case.
            var item = (sender as Button).Tag as Item;
            string[] keys = { "baseItemID", "prefixID", "suffixID" };
            string[] values = { item.BaseItemId, item.PrefixID, item.SuffixID };
            bool exists = CheckGrabFilterExist2("STORE", keys, values);
            if (exists) DeleteAutoGrabFilter2("STORE", keys, values);
            else AddAutoGrabFilter2("STORE", keys, values);
            ((sender as Button).Content as Image).Source = exists ? imageAutoGathererOff : imageAutoGathererOn;
        }
        #endregion
    }
}
