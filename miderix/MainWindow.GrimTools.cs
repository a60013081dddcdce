/*
 * Builds the item list from a downloaded JSON build and links each entry to the local item
 * database and the auto-grab filter file. GTLoaded parses the equipment entries and calls
 * CreateMentorItemsTreeViewItem2 for each, which looks up matching stored items and may add child
 * rows for single-affix variants. The three filter methods share GrabFilter.xml under
 * NTQVGameData.Path2Save\MIDERIX and the same case-insensitive matching rules, and each change is
 * followed by giffThread?.ReloadFilterXML(). The web-browser handlers read the loaded build page
 * and then refresh the saved builds for the selected character.
 */
using DBModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Xml.Linq;
using TQVaultData;

namespace miderix
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region tcMentorPages

        /// <summary>
        /// Completion handler for a string download: on error it only hides the wait button and
        /// reports the message, otherwise it rebuilds lbGTItems from the JSON result.
        /// </summary>
        private void GTLoaded(object sender, DownloadStringCompletedEventArgs e)
        {
            butMentorLoadingWaitButton.Visibility = Visibility.Collapsed;
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, null, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The list is cleared before parsing, so each successful load replaces the previous
            // entries instead of appending to them.
            tcMentorPages.SelectedIndex = 1;
            lbGTItems.Items.Clear();

            dynamic dvdata = JsonConvert.DeserializeObject(e.Result);

            // Each entry under data.equipment is read through .Value, and an entry whose item
            // field is null is skipped, so empty equipment slots produce no row.
            foreach (dynamic itemData in dvdata.data.equipment)
            {
                string itemId = itemData.Value.item;
                if (itemId == null) continue;
                // A missing prefix or suffix becomes string.Empty, which the rest of the code
                // treats as "no affix".
                string prefixId = (string)itemData.Value.prefix ?? string.Empty;
                string suffixId = (string)itemData.Value.suffix ?? string.Empty;

                CreateMentorItemsTreeViewItem2(null, itemId, prefixId, suffixId);
            }
        }

        /// <summary>
        /// Creates one row for a base item plus optional prefix and suffix and adds it to the
        /// parent row, or to lbGTItems when parent is null.
        /// </summary>
        private void CreateMentorItemsTreeViewItem2(TreeViewItem parent, string itemId, string prefixId, string suffixId)
        {
            Item dummyItemFromBase = Item.MakeDummyFromGameDB(itemId, researchPossible: true, prefixId, suffixId, pageTag: string.Empty);

            System.Drawing.Color itemColor = Item.GetColor(dummyItemFromBase.ItemStyle, itemIsSetBonus: false);
            Brush colorBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(itemColor.A, itemColor.R, itemColor.G, itemColor.B));
            Brush colorBrushGray = new SolidColorBrush(Colors.DimGray);

            Label mentorPrefixLabel = new Label();
            // The affix label is left blank when no affix id was given, and the blank label is
            // then kept out of the wrap panel.
            mentorPrefixLabel.Content = prefixId != string.Empty ? dummyItemFromBase.PrefixString(parent != null) : "";
            mentorPrefixLabel.SetValue(ForegroundProperty, colorBrush);

            Label mentorSuffixLabel = new Label();
            mentorSuffixLabel.Content = suffixId != string.Empty ? dummyItemFromBase.SuffixString(parent != null) : "";
            mentorSuffixLabel.SetValue(ForegroundProperty, colorBrush);

            Label mentorNameLabel = new Label();
            mentorNameLabel.Content = dummyItemFromBase.NameString();
            mentorNameLabel.SetValue(ForegroundProperty, colorBrush);

            // For Epic and Legendary items the affix labels are drawn in dim gray instead of the
            // item color.
            if (dummyItemFromBase.ItemStyle == ItemStyle.Epic || dummyItemFromBase.ItemStyle == ItemStyle.Legendary)
            {
                mentorPrefixLabel.SetValue(ForegroundProperty, colorBrushGray);
                mentorSuffixLabel.SetValue(ForegroundProperty, colorBrushGray);
            }

            // All three ids are compared upper-cased, so stored items match regardless of letter
            // case; empty prefix or suffix ids match only stored items with an empty id in that
            // field.
            List<TItem> itemsListFromBase = dbHelper.Items(i => i.BaseItemId.ToUpperInvariant() == itemId.ToUpperInvariant() &&
                                                                        i.PrefixId.ToUpperInvariant() == prefixId.ToUpperInvariant() &&
                                                                        i.SuffixId.ToUpperInvariant() == suffixId.ToUpperInvariant());

            TreeViewItem newTreeItem = new TreeViewItem();

            WrapPanel wrapPanel = new WrapPanel();
            if (mentorPrefixLabel.Content.ToString() != "") wrapPanel.Children.Add(mentorPrefixLabel);
            wrapPanel.Children.Add(mentorNameLabel);
            if (mentorSuffixLabel.Content.ToString() != "") wrapPanel.Children.Add(mentorSuffixLabel);

            Image mentorCheckInImage = new Image();
            mentorCheckInImage.Source = itemsListFromBase.Count() > 0 ? imageCheckIn : imageCheckNone; 
            // The first matching stored item becomes the row's Tag, so code that reads the Tag
            // gets a stored item only when at least one match exists.
            if (itemsListFromBase.Count() > 0) newTreeItem.Tag = itemsListFromBase[0];
            mentorCheckInImage.Height = 20;
            Label mentorCheckInLabel = new Label();
            mentorCheckInLabel.Content = mentorCheckInImage;

            DockPanel newTreeItemHeader = new DockPanel();
            newTreeItemHeader.Children.Add(mentorCheckInLabel);
            newTreeItemHeader.Children.Add(wrapPanel);
            // With at least one stored match, a search button shows the match count and carries
            // the first match in its Tag for butMentorItemsShow_Click.
            if (itemsListFromBase.Count() > 0)
            {
                Image imageSearch4Buttons = new Image();
                imageSearch4Buttons.Source = this.imageSearch;
                imageSearch4Buttons.Height = 20;
                DockPanel buttonMentorContent = new DockPanel();
                Label tbMentorButton1 = new Label();
                tbMentorButton1.Content = itemsListFromBase.Count();
                tbMentorButton1.Padding = new Thickness(5, 0, 2, 0);
                buttonMentorContent.Children.Add(imageSearch4Buttons);
                buttonMentorContent.Children.Add(tbMentorButton1);

                Button buttonMentor = new Button();
                buttonMentor.Content = buttonMentorContent;
                buttonMentor.Tag = itemsListFromBase[0];
                buttonMentor.Click += butMentorItemsShow_Click;
                buttonMentor.SetValue(StyleProperty, this.FindResource("ButtonGood"));
                buttonMentor.SetValue(MarginProperty, new Thickness(1, 2, 1, 1));
                newTreeItemHeader.Children.Add(buttonMentor);

                buttonMentor = new Button();
                buttonMentor.Content = "whole set";
                buttonMentor.Click += butMentorItemsShow_Click;
                buttonMentor.SetValue(StyleProperty, this.FindResource("ButtonGood"));
                buttonMentor.SetValue(MarginProperty, new Thickness(1, 2, 1, 1));
            }

            // Only items that are neither Epic nor Legendary get the auto-grab toggle, and its
            // image shows whether a STORE filter for this exact base, prefix and suffix already
            // exists.
            if (dummyItemFromBase.ItemStyle != ItemStyle.Epic && dummyItemFromBase.ItemStyle != ItemStyle.Legendary)
            {
                    Image imageSearch4Buttons = new Image();
                imageSearch4Buttons.Source = this.CheckGrabFilterExist2("STORE", new[] { "baseItemID", "prefixID", "suffixID" }, new[] { itemId, prefixId, suffixId }) ? imageAutoGathererOn : imageAutoGathererOff;
                imageSearch4Buttons.Height = 20;
                
                Button buttonMentorAdd2AutoGrabber = new Button();
                    buttonMentorAdd2AutoGrabber.Content = imageSearch4Buttons;
                    // The dummy item is passed through Tag so the click handler can build the
                    // filter from its ids.
                    buttonMentorAdd2AutoGrabber.Tag = dummyItemFromBase;
                    buttonMentorAdd2AutoGrabber.Click += butMentorItemsAdd2AutoGrabber_Click2;
                    buttonMentorAdd2AutoGrabber.SetValue(StyleProperty, this.FindResource("ButtonGood"));
                    buttonMentorAdd2AutoGrabber.SetValue(MarginProperty, new Thickness(1, 2, 1, 1));
                    wrapPanel.Children.Add(buttonMentorAdd2AutoGrabber);
            }

            newTreeItem.Header = newTreeItemHeader;

            // Only top-level rows with no stored match get children, and the children are built
            // with a non-null parent, so the recursion stops after one level. Example: item X with
            // prefix P and suffix S and no stored match gets two children, X+P and X+S.
            if (parent == null && itemsListFromBase.Count() == 0)
            {
                if (prefixId != string.Empty) CreateMentorItemsTreeViewItem2(newTreeItem, itemId, prefixId, string.Empty); 
                if (suffixId != string.Empty) CreateMentorItemsTreeViewItem2(newTreeItem, itemId, string.Empty, suffixId);
            }

            if (parent == null) lbGTItems.Items.Add(newTreeItem);
            else parent.Items.Add(newTreeItem);
        }

        #region grab settings

        /// <summary>
        /// Returns true when some Filter of the given type (case-insensitive) matches every key
        /// whose value is non-empty; the file is read from disk on each call.
        /// </summary>
        public bool CheckGrabFilterExist2(string fType, string[] keys, string[] values)
        {
            XDocument autograbSettings = XDocument.Load(System.IO.Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "GrabFilter.xml"));
            IEnumerable<XElement> filterGList = autograbSettings.Root.Elements("Filter").Where(e => e.Attribute("Type").Value.ToUpperInvariant() == fType.ToUpperInvariant());

            foreach (XElement filterG in filterGList)
            {
                bool isSameFilterG = true;

                for (int i = 0; i < keys.Length; i++)
                {
                    // An empty value is skipped, so that key acts as a wildcard. With values {X,
                    // "", S} a filter with baseItemID=X, prefixID=P and suffixID=S still matches.
                    // If every value is empty, any filter of the type matches.
                    if (values[i] == "") continue;

                    // Key and value are compared upper-cased, and keys in the filter that are not
                    // asked about do not stop a match.
                    XElement xasAttribute = filterG.Elements().FirstOrDefault(e => e.Attribute("Key").Value.ToUpperInvariant() == keys[i].ToUpperInvariant());

                    if (xasAttribute != null)
                    {
                        if (xasAttribute.Attribute("Value").Value.ToUpperInvariant() != values[i].ToUpperInvariant())
                        {
                            isSameFilterG = false;
                            break;
                        }
                    }
                    else
                    {
                        // A filter that lacks one of the requested keys cannot match.
                        isSameFilterG = false;
                        break;
                    }
                }

                if (isSameFilterG) return true;
            }

            return false;
        }

        /// <summary>
        /// Appends a filter of the given type with one Item element per non-empty value, unless
        /// CheckGrabFilterExist2 already reports a match, and then saves the file.
        /// </summary>
        public void AddAutoGrabFilter2(string fType, string[] keys, string[] values)
        {
            // Because matching skips empty values and ignores extra keys, an existing filter with
            // more keys can count as a match here, and nothing is added.
            if (CheckGrabFilterExist2(fType, keys, values)) return;
            
            XDocument xdoc = XDocument.Load(System.IO.Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "GrabFilter.xml"));

            XElement xeFilterGroup = new XElement("Filter", new XAttribute("Type", fType));
            for (int i = 0; i < keys.Length; i++) if (values[i] != "")
                xeFilterGroup.Add(new XElement("Item", new[] { new XAttribute("Key", keys[i]), new XAttribute("Value", values[i]) }));
            
            xdoc.Root.Add(xeFilterGroup);
            xdoc.Save(System.IO.Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "GrabFilter.xml"));
            // The grab thread is told to reload only when it exists, so the file change takes
            // effect without a restart.
            giffThread?.ReloadFilterXML();
        }

        /// <summary>
        /// Removes every filter of the given type that matches by the same rules as
        /// CheckGrabFilterExist2, and saves the file after each removal.
        /// </summary>
        private void DeleteAutoGrabFilter2(string fType, string[] keys, string[] values)
        {
            XDocument autograbSettings = XDocument.Load(System.IO.Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "GrabFilter.xml"));
            // ToList takes a copy of the matching elements, so removing them from the document
            // inside the loop does not change the sequence being iterated.
            IEnumerable<XElement> filterGList = autograbSettings.Root.Elements("Filter").Where(e => e.Attribute("Type").Value.ToUpperInvariant() == fType.ToUpperInvariant()).ToList();

            foreach (XElement filterG in filterGList)
            {                
                bool isSameFilterG = true;

                for (int i = 0; i < keys.Length; i++)
                {
                    if (values[i] == "") continue;

                    XElement xasAttribute = filterG.Elements().FirstOrDefault(e => e.Attribute("Key").Value.ToUpperInvariant() == keys[i].ToUpperInvariant());

                    if (xasAttribute != null)
                    {
                        if (xasAttribute.Attribute("Value").Value.ToUpperInvariant() != values[i].ToUpperInvariant())
                        {
                            isSameFilterG = false;
                            break;
                        }
                    }
                    else
                    {
                        isSameFilterG = false;
                        break;
                    }
                }

                if (isSameFilterG)
                {
                    filterG.Remove();
                    autograbSettings.Save(System.IO.Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "GrabFilter.xml"));
                }
            }
            // The reload runs even when nothing was removed.
            giffThread?.ReloadFilterXML();
        }

        #endregion

        #endregion


        /// <summary>
        /// Calls the page script function n_GetHeadAlert in wbGT and shows its result; any
        /// exception, including a null result, ends in a fixed error message.
        /// </summary>
        private void butExecuteWBScript_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                object result = wbGT.InvokeScript("n_GetHeadAlert");
                MessageBox.Show(result.ToString());
            }
            catch
            {
                MessageBox.Show("Облом");
            }
        }

        /// <summary>
        /// After the page loads, each script element whose src contains "calc.js" has its src
        /// passed to FindItemFunctionInScript; scripts without a src are skipped.
        /// </summary>
        private void wbGT_LoadCompleted(object sender, NavigationEventArgs e)
        {
            var doc = wbGT.Document as mshtml.HTMLDocument;
            
            foreach (mshtml.IHTMLElement dok in doc.scripts)
            {
                var si = (mshtml.HTMLScriptElement) dok;

                if (si.getAttribute("src") != null && (si.getAttribute("src") as string).Contains("calc.js"))
                {
                    FindItemFunctionInScript(si.getAttribute("src"));
                }
            }
        }

        /// <summary>
        /// An empty text is ignored. Otherwise the build page data is read and the wait button is
        /// hidden before the character check, so both happen even when no character is selected.
        /// </summary>
        private void tbGTFunc_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tbGTFunc.Text == "") return;

            ReadDataFromGTBuildPage();
            butMentorLoadingWaitButton.Visibility = Visibility.Collapsed;

            if (cbMentorSelectCharacter.SelectedItem == null) return;

            // Saving comes before reloading, so the rebuilt list includes the build that was just
            // read.
            MentorSaveBuilds();
            MentorLoadBuildsList();
        }
    }
}
