/*
 * Builds the mentor page's shrine and quest trees from per-game XML files and manages the list of
 * saved builds. PrepareShrinesPage and PrepareQuestsPage clear and refill tvShrines and tvQuests.
 * Each loads its XML into the sQuestXmlFile or mQuestXmlFile field on first use and reuses it
 * afterwards. RefreshCharacterShrines must run after PrepareShrinesPage, because it depends on
 * what that method built: the UIDs stored in node Tags, the order of the act header labels and the
 * "(x/total)" progress text. The build list handlers edit, open or remove entries of
 * lvMentorBuilds, and the edit and remove handlers call MentorSaveBuilds after each change.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using Serializer = System.Xml.Serialization.XmlSerializer;
using System.Data.SQLite;
using TQVaultData;

namespace miderix
{
	public partial class MainWindow : Window
	{
        /// <summary>
        /// Rebuilds tvShrines for the difficulty selected in cbMentorSelectDifficulty, with one
        /// expanded node per Act and one child per Shrine that has objectives at that difficulty.
        /// Every shrine starts unchecked with its map button disabled.
        /// </summary>
        private void PrepareShrinesPage()
        {
            // Requires a selected ComboBoxItem. Its text is upper-cased here and compared with
            // each Objective's upper-cased Difficulty attribute, so the match ignores case.
            string difficulty = ((cbMentorSelectDifficulty.SelectedItem as ComboBoxItem).Content.ToString()).ToUpperInvariant();

            tvShrines.Items.Clear();

            // The document is cached in the field, so later calls reuse it even if
            // NTQVGameData.GameName changes.
            if(sQuestXmlFile == null) sQuestXmlFile = XDocument.Load("Mentor\\" + NTQVGameData.GameName + "-SQuests.xml");
            foreach(XElement xeAct in sQuestXmlFile.Root.Element("Shrines").Elements("Act"))
            {
                var tviAct = new TreeViewItem();

                var lblActIndex = new Label { Content = translation.QuestTVActHeader + " " + xeAct.Attribute("Index").Value };
                lblActIndex.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
                lblActIndex.Effect = dropShadowEffect;

                // The denominator counts only shrines with at least one Objective at this
                // difficulty, the same filter applied at the shrine loop, so it equals the number
                // of shrine nodes added. Example: an act with 3 shrines, 2 of which have
                // objectives for the chosen difficulty, gets "(∞/2)". The ∞ numerator is replaced
                // by RefreshCharacterShrines.
                var lblActProgress = new Label
                {
                    Content = "(∞/" + xeAct.Elements("Shrine").Where(e => e.Elements("Objective").Where(x => x.Attribute("Difficulty").Value.ToUpperInvariant() == difficulty).Any()).Count().ToString() + ")",
                    Foreground = new SolidColorBrush(Colors.White)
                };

                var imgProgress = new Image { Height = 20 };
                var lblProgress = new Label
                {
                    Background = new SolidColorBrush(Colors.Transparent),
                    Foreground = new SolidColorBrush(Colors.White),
                    Content = imgProgress
                };

                // Created hidden, and nothing in this method shows it.
                var lblClickCount = new Label
                {
                    Content = "-cчитаем-",
                    Foreground = new SolidColorBrush(Colors.White),
                    Background = new SolidColorBrush(Colors.Transparent),
                    Visibility = Visibility.Hidden
                };
                DockPanel.SetDock(lblClickCount, Dock.Right);

                // Child order matters: RefreshCharacterShrines takes the second Label in this
                // panel as the progress label.
                var spActHeader = new StackPanel { Orientation = Orientation.Horizontal };
                spActHeader.Children.Add(lblActIndex);
                spActHeader.Children.Add(lblActProgress);
                spActHeader.Children.Add(lblProgress);
                spActHeader.Children.Add(lblClickCount);

                tviAct.Header = spActHeader;
                // The act Index in Tag is the key RefreshCharacterShrines uses to count completed
                // shrines per act.
                tviAct.Tag = xeAct.Attribute("Index").Value;
                tviAct.IsExpanded = true;

                tvShrines.Items.Add(tviAct);

                foreach (XElement xeShr in xeAct.Elements("Shrine"))
                {
                    // RefreshCharacterShrines reads this row by type: the first Label holds the
                    // check image and the first Button is the map button.
                    DockPanel dpShr = new DockPanel { Height = 27, Margin = new Thickness(0, 5, 0, 5) };

                    var imgCheck = new Image
                    {
                        Height = 20,
                        Source = imageCheckNone
                    };

                    var lblCheck = new Label
                    {
                        Padding = new Thickness(4),
                        Content = imgCheck
                    };
                    dpShr.Children.Add(lblCheck);

                    WrapPanel wpName = new WrapPanel();

                    var lblLocationName = new Label
                    {
                        Padding = new Thickness(10, 0, 10, 0),
                        Content = TQVaultData.Database.DB.GetFriendlyName(xeShr.Attribute("AreaTag").Value, "[ms]")
                    };
                    lblLocationName.SetValue(Control.ForegroundProperty, brushQuestName);
                    wpName.Children.Add(lblLocationName);

                    Label lblArrow = new Label
                    {
                        Padding = new Thickness(0),
                        Content = "->",
                        Foreground = new SolidColorBrush(Colors.White)
                    };
                    wpName.Children.Add(lblArrow);

                    Label lblShrineName = new Label
                    {
                        Padding = new Thickness(10, 0, 10, 0),
                        Content = "\"" + TQVaultData.Database.DB.GetFriendlyName(xeShr.Attribute("Tag").Value, "[ms]") + "\"",
                        Foreground = new SolidColorBrush(Colors.White)
                    };
                    wpName.Children.Add(lblShrineName);
                    dpShr.Children.Add(wpName);

                    // The map button starts disabled with its "Completed" resource at "0".
                    // RefreshCharacterShrines sets that resource to "1" and collapses the button
                    // for shrines the character has done.
                    Button butOpenMap = new Button
                    {
                        Content = translation.Button_ShowMap,
                        Background = FindResource("ButtonGoodBrush") as Brush,
                        Style = FindResource("ButtonGood") as Style,
                        Template = FindResource("ArrowedRightButtonControlTemplate") as ControlTemplate,
                        Tag = "0"
                    };
                    butOpenMap.Resources.Add("Completed", "0");
                    butOpenMap.Click += butOSChGTLink_Click;
                    butOpenMap.IsEnabled = false;
                    dpShr.Children.Add(butOpenMap);

                    // The UID in Tag is matched case-insensitively against the character's shrine
                    // list.
                    TreeViewItem tviShr = new TreeViewItem
                    {
                        Header = dpShr,
                        Tag = xeShr.Attribute("UID").Value
                    };

                    var shrObjectives = xeShr.Elements("Objective").Where(el => el.Attribute("Difficulty").Value.ToUpperInvariant() == difficulty.ToUpperInvariant());
                    string tributeNames = "";


                    // A shrine with no objectives at this difficulty is built but never added to
                    // the act, so it is not shown and cannot be marked.
                    if (shrObjectives.Count() > 0)
                    {
                        Label shrine = new Label();
                        shrine.Padding = new Thickness(10, 0, 10, 0);
                        // Any EXTERMINATE objective sets the label text. Other objectives append
                        // their item's friendly name to a comma-separated list. The colour is set
                        // on each pass, so it comes from the last objective processed.
                        foreach (var objective in shrObjectives)
                        {
                            if (objective.Attribute("Type").Value == "EXTERMINATE")
                            {
                                shrine.Foreground = new SolidColorBrush(Colors.OrangeRed);
                                shrine.Content = translation.ShrineObjectiveExterminate;
                            }
                            else
                            {
                                tributeNames += (tributeNames.Length > 0 ? ", " : "") + TQVaultData.Database.DB.GetFriendlyName(objective.Attribute("ItemTag").Value, "[ms]");
                                shrine.Foreground = new SolidColorBrush(Colors.Violet);
                            }
                        }
                        // Used only when no EXTERMINATE objective set the content. Example: two
                        // tribute objectives whose items are named A and B give the tribute prefix
                        // followed by "A, B".
                        if (shrine.Content == null) shrine.Content = translation.ShrineObjectiveTribute + tributeNames;

                        TreeViewItem tviObj= new TreeViewItem { Header = shrine};
                        tviShr.Items.Add(tviObj);
                        tviAct.Items.Add(tviShr);
                    }
                }
            }
        }
        /// <summary>
        /// Marks the shrines the current character has completed and writes "(done/total)" into
        /// each act header. Nodes marked by an earlier call are not unmarked; only
        /// PrepareShrinesPage rebuilds them unchecked.
        /// </summary>
        private void RefreshCharacterShrines()
        {
            var shrinesProgress = new Dictionary<string, int>();
            // Every act starts at zero so that every key exists when the progress labels are
            // rewritten below.
            foreach(TreeViewItem tviAct in tvShrines.Items) shrinesProgress[tviAct.Tag.ToString()] = 0;

            // The list index passed is the difficulty index times two; for example, selected index
            // 2 passes 4.
            foreach (string UID in currentCharacter.chrFile.ShrinesList.UIDList(cbMentorSelectDifficulty.SelectedIndex * 2))
            {
                foreach (TreeViewItem tviAct in tvShrines.Items)
                {
                    var tviShr = tviAct.Items.OfType<TreeViewItem>().FirstOrDefault(i => i.Tag.ToString().ToUpperInvariant() == UID.ToUpperInvariant());
                    if (tviShr != null)
                    {
                        // The map button is restyled and collapsed, and "Completed" becomes "1".
                        var clkButton = (tviShr.Header as DockPanel).Children.OfType<Button>().First();
                        clkButton.SetValue(Control.BackgroundProperty, FindResource("BlockArchiveBG"));
                        clkButton.Visibility = Visibility.Collapsed;
                        clkButton.Resources["Completed"] = "1";
                        shrinesProgress[tviAct.Tag.ToString()]++;

                        var chkImage = (tviShr.Header as DockPanel).Children.OfType<Label>().First().Content as Image;
                        chkImage.Source = imageCheckIn;

                        // Once a UID is found in one act, the other acts are not searched, so the
                        // UID counts toward a single act.
                        break;
                    }
                }
            }

            foreach (TreeViewItem tviAct in tvShrines.Items)
            {
                // Index 1 is the progress label, because the act index label is added to the
                // header before it.
                var lblActProgress = (tviAct.Header as StackPanel).Children.OfType<Label>().ElementAt(1);

                string total = lblActProgress.Content.ToString();
                // Keeps the text after "/", including the closing parenthesis. For example,
                // "(∞/5)" with 3 matches becomes "(3/5)". An already refreshed "(2/5)" works the
                // same way.
                total = total.Substring(total.IndexOf("/") + 1);
                lblActProgress.Content = "(" + shrinesProgress[tviAct.Tag.ToString()] + "/" + total;
            }

        }
        /// <summary>
        /// Rebuilds tvQuests from the main-quest XML, with one expanded node per Act and one child
        /// per Quest. Every quest starts with an unchecked image.
        /// </summary>
        private void PrepareQuestsPage()
        {
            string difficulty = ((cbMentorSelectDifficulty.SelectedItem as ComboBoxItem).Content.ToString());

            tvQuests.Items.Clear();

            // The document is loaded once and cached in mQuestXmlFile, like the shrine document.
            if(mQuestXmlFile == null) mQuestXmlFile = XDocument.Load("Mentor\\" + NTQVGameData.GameName + "-MQuests.xml");

            // Act elements sit directly under the root here, while shrine acts sit under a Shrines
            // element.
            foreach (XElement xeAct in mQuestXmlFile.Root.Elements("Act"))
            {
                var tviAct = new TreeViewItem();

                tviAct.Header = translation.QuestTVActHeader + " " + xeAct.Attribute("Index").Value;
                tviAct.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));

                var lblActIndex = new Label { Content = translation.QuestTVActHeader + " " + xeAct.Attribute("Index").Value };
                lblActIndex.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
                lblActIndex.Effect = dropShadowEffect;

                // Counts every Quest in the act, with no difficulty filter.
                var lblActProgress = new Label
                {
                    Content = "(∞/" + xeAct.Elements("Quest").Count().ToString() + ")",
                    Foreground = new SolidColorBrush(Colors.White)
                };

                var imgProgress = new Image { Height = 20 };
                var lblProgress = new Label
                {
                    Background = new SolidColorBrush(Colors.Transparent),
                    Foreground = new SolidColorBrush(Colors.White),
                    Content = imgProgress
                };

                var lblClickCount = new Label
                {
                    Content = "-cчитаем-",
                    Foreground = new SolidColorBrush(Colors.White),
                    Background = new SolidColorBrush(Colors.Transparent),
                    Visibility = Visibility.Hidden
                };
                DockPanel.SetDock(lblClickCount, Dock.Right);

                var spActHeader = new StackPanel { Orientation = Orientation.Horizontal };
                spActHeader.Children.Add(lblActIndex);
                spActHeader.Children.Add(lblActProgress);
                spActHeader.Children.Add(lblProgress);
                spActHeader.Children.Add(lblClickCount);

                tviAct.Header = spActHeader;
                tviAct.Tag = xeAct.Attribute("Index").Value;
                tviAct.IsExpanded = true;

                tvQuests.Items.Add(tviAct);

                foreach (XElement xeQst in xeAct.Elements("Quest"))
                {
                    DockPanel dpQst = new DockPanel{ Height = 27, Margin = new Thickness(0, 5, 0, 5) };

                    var imgCheck = new Image
                    {
                        Height = 20,
                        Source = imageCheckNone
                    };

                    var lblCheck = new Label
                    {
                        Padding = new Thickness(4),
                        Content = imgCheck
                    };
                    dpQst.Children.Add(lblCheck);

                    var lblName = new Label
                    {
                        Padding = new Thickness(10, 0, 10, 0)
                    };
                    lblName.SetValue(Control.ForegroundProperty, brushQuestName);

                    string questName = xeQst.Attribute("File").Value;
                    // The display name is looked up by the upper-cased ID, while the node's Tag
                    // keeps the ID as written in the XML.
                    lblName.Content = TQVaultData.Database.DB.Quests[xeQst.Attribute("ID").Value.ToUpperInvariant()]["name"];
                    dpQst.Children.Add(lblName);

                    TreeViewItem tviQst = new TreeViewItem
                    {
                        Header = dpQst,
                        Tag = xeQst.Attribute("ID").Value
                    };

                    tviAct.Items.Add(tviQst);
                }
            }
        }

        /// <summary>
        /// Each build entry pairs an int key with an inner pair. The inner key is the link that the
        /// double-click handler loads, and the inner value is the description. A selected entry is
        /// required for the cast.
        /// </summary>
        private void MentorBuildSList_EditDesc_Click(object sender, RoutedEventArgs e)
        {
            KeyValuePair<int, KeyValuePair< string, string>> selected = (KeyValuePair<int, KeyValuePair<string, string>>)lvMentorBuilds.SelectedItem;
            // The prompt is prefilled with the current description. An empty reply leaves the
            // entry unchanged, so a description cannot be cleared this way.
            var description = Microsoft.VisualBasic.Interaction.InputBox("Enter description", "Edit BUILD description", selected.Value.Value);
            if (string.IsNullOrEmpty(description)) return; // Cancel: InputBox returns ""
            KeyValuePair<string, string> changed = new KeyValuePair<string, string>(selected.Value.Key, description);

            // KeyValuePair is immutable, so both levels are rebuilt, keeping the int and the link,
            // and the rebuilt pair replaces the item at SelectedIndex.
            KeyValuePair<int, KeyValuePair<string, string>> edited = new KeyValuePair<int, KeyValuePair<string, string>>(selected.Key, changed);
            lvMentorBuilds.Items[lvMentorBuilds.SelectedIndex] = edited;

            MentorSaveBuilds();
        }

        private void LvMentorBuilds_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Copies the entry's link into tbGTUrl, then calls the load handler directly with null
            // sender and arguments, so that handler must not rely on them.
            var item = (KeyValuePair<int, KeyValuePair<string, string>>)(e.Source as ListViewItem).Content;
            tbGTUrl.Text = item.Value.Key;
            butLoadGT_Click(null, null);
        }

        private void MentorBuildSList_Remove_Click(object sender, RoutedEventArgs e)
        {
            // Removes the selected entry and saves the shortened list.
            lvMentorBuilds.Items.Remove(lvMentorBuilds.SelectedItem);
            MentorSaveBuilds();
        }
    }
}
