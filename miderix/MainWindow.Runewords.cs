/*
 * Builds the runeword browser page and its rune table from the RUNES, GEMS, ITEMTYPES and AMW
 * tables. PrepareRunewordsPage skips rows whose complete flag is "0", then groups the rest by
 * their sorted set of item types and by socket count. While grouping, it records how many copies
 * of each rune every runeword needs and the largest such count per rune. It then calls
 * PrepareRuneTable, which creates the rune icons, count boxes and per-rune tooltip panels that the
 * runeword cards read next, so that call must come before the cards are built.
 * BuildPropertiesStackPanel turns HTML property text into plain text lines, and RecalcRunes
 * overwrites the rune count boxes with totals found in the transfer stash.
 */
using D2Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Text.RegularExpressions;
using TQVaultData;
using miderix;
using NLog;
using static miderix.MainWindow;

namespace miderix
{
    partial class MainWindow : Window
    {
        private void PrepareRunewordsPage()
        {
            // The page is built only once; without this guard a second call would add every group
            // box and every filter combo box entry again.
            if (dpRW.Children.Count > 0) return;

            // Outer key is the joined item type set of a runeword, inner key its socket count,
            // value the runeword row ids in table order.
            Dictionary<string, Dictionary<int, List<string>>> crw = new Dictionary<string, Dictionary<int, List<string>>>();

            foreach (var rw in D2Database.DB.GetList("RUNES", null))
            {
                if (D2Database.DB.GetRow("RUNES", rw)["complete"] == "0") continue;
                //Build runes list
                _runeInRunewords[rw] = new Dictionary<string, int>();
                //Build rw item types list
                String itypes = "";
                List<String> allitypes = new List<string>();
                // Columns itype1Index to itype6Index are read, and "0" marks an empty slot.
                for (uint j = 1; j < 7; j++)
                {
                    String itype = D2Database.DB.GetRow("RUNES", rw)["itype" + j + "Index"];
                    if (itype != "0") allitypes.Add(itype);
                }
                // Deduplicating and sorting makes the key independent of column order, e.g. types
                // "45", "26", "45" give the key "26;45", the same as "26", "45".
                itypes = String.Join(";", allitypes.Distinct().OrderBy(el => el).ToArray());

                //Initialize dict of rws per sockets
                if (!crw.ContainsKey(itypes))
                {
                    crw[itypes] = new Dictionary<int, List<string>>();
                }
                //Add runeword
                int sockets = 0;
                for (uint j = 1; j < 7; j++)
                {
                    // A rune index of "-1" marks an unused slot; it is still counted under the key
                    // "-1" and removed after the loop.
                    var rune_j = D2Database.DB.GetRow("RUNES", rw)["Rune" + j + "Index"];                    
                    //Calc runes
                    if (!_runeInRunewords[rw].ContainsKey(rune_j))
                    {
                        // Counts copies per rune, so a runeword listing one rune in two slots ends
                        // with a count of 2 for it.
                        _runeInRunewords[rw][rune_j] = 1;
                    }
                    else
                    {
                        _runeInRunewords[rw][rune_j]++;
                    }
                    // Socket count is the number of slots that are not "-1", e.g. three runes and
                    // three "-1" slots give 3.
                    sockets += (rune_j == "-1" ? 0 : 1);
                }
                //Calc runes
                foreach (var rune in _runeInRunewords[rw].Keys)
                {
                    if (_runeUsedInRWTotal.ContainsKey(rune))
                    {
                        // Keeps the maximum copies any single runeword needs, not a sum: a rune
                        // used once in one runeword and twice in another ends at 2.
                        _runeUsedInRWTotal[rune] = Math.Max(_runeUsedInRWTotal[rune], _runeInRunewords[rw][rune]);
                    }
                    else
                    {
                        _runeUsedInRWTotal[rune] = _runeInRunewords[rw][rune];
                    }
                }
                
                //Add sockets
                if (!crw[itypes].ContainsKey(sockets))
                {
                    crw[itypes][sockets] = new List<String>();
                }
                //Add
                crw[itypes][sockets].Add(rw);
            }
            // Drops the empty-slot placeholder so only real rune indices reach the rune table.
            _runeUsedInRWTotal.Remove("-1");
            // The rune table fills _runeTooltips, which the card loop below reads by rune code for
            // every used slot.
            PrepareRuneTable();
            // Build page

            //====== print        
            SortedDictionary<string, string> itematarr = new SortedDictionary<string, string>();
            // Only the keys matter here; they serve as a set of socket counts, sorted as text, for
            // the socket filter.
            SortedDictionary<string, string> socketsarr = new SortedDictionary<string, string>();
            foreach (String itypes in crw.Keys)
            {
                String itypestr = "";
                foreach (var itype in itypes.Split(new char[] { ';' }))
                {
                    // Maps each item type index to its translated title; the same type met in
                    // another set simply overwrites the same value.
                    itematarr[itype] = translation.CollectionPanTitle(D2Database.DB.GetRow("ITEMTYPES", itype)["code"]);
                    // Each title gets a leading "/", which the header strips with Substring(1),
                    // e.g. "/A/B" becomes "A/B".
                    itypestr += "/" + itematarr[itype];
                }
                foreach (var sockets in crw[itypes].Keys.OrderBy(q => q))
                {
                    socketsarr[sockets.ToString()] = "";
                    GroupBox gb = new GroupBox();
                    // Tag has the form "sockets/;types;", e.g. "3/;26;45;"; each type sits between
                    // semicolons, so a substring test for ";26;" cannot match inside another
                    // index.
                    gb.Tag = sockets.ToString() + "/;" + itypes + ";";
                    gb.SetValue(Control.ForegroundProperty, FindResource("LabelBG"));
                    gb.Header = sockets.ToString() + " " + translation.D2_Sockets + " " + itypestr.Substring(1);
                    gb.SetValue(MarginProperty, new Thickness(10));
                    gb.VerticalAlignment = VerticalAlignment.Top;
                    WrapPanel wp = new WrapPanel();
                    wp.Orientation = Orientation.Horizontal;
                    wp.VerticalAlignment = VerticalAlignment.Top;
                    wp.SetValue(DockPanel.DockProperty, Dock.Top);
                    wp.SetValue(MarginProperty, new Thickness(10));
                    gb.Content = wp;
                    // add runewords
                    foreach (var rw in crw[itypes][sockets])
                    {
                        //Build item
                        Border brd_rw = new Border();
                        brd_rw.VerticalAlignment = VerticalAlignment.Top;
                        // All three stops are black, so the border background renders as solid
                        // black.
                        LinearGradientBrush myBrush = new LinearGradientBrush(new GradientStopCollection()
                        {
                            new GradientStop(Colors.Black, 0.0),
                            new GradientStop(Colors.Black, 0.25),
                            new GradientStop(Colors.Black, 1.0)
                        },
                            new System.Windows.Point(0, 0), new System.Windows.Point(1, 5));
                        brd_rw.Background = myBrush;
                        brd_rw.BorderBrush = new SolidColorBrush(Colors.Gray);
                        brd_rw.BorderThickness = new Thickness(1);
                        brd_rw.Padding = new Thickness(0);
                        brd_rw.Margin = new Thickness(5);
                        DockPanel dp = new DockPanel();
                        dp.SetValue(MarginProperty, new Thickness(5));
                        dp.SetValue(Control.StyleProperty, FindResource("BlockNoShadow"));
                        // Keeps each runeword's outer border reachable by its row id after the
                        // page is built.
                        _runewordUI[rw] = brd_rw;
                        brd_rw.Child = dp;
                        Expander exp = new Expander();
                        exp.SetValue(MarginProperty, new Thickness(10, 10, 10, 10));
                        // magic props
                        StackPanel spInfo = new StackPanel();
                        spInfo.Orientation = Orientation.Vertical;
                        spInfo.SetValue(Control.BackgroundProperty, new SolidColorBrush(Colors.Black));
                        spInfo.Margin = new Thickness(-10, 10, -10, -10);
                        // Empty line as top spacing inside the expander.
                        spInfo.Children.Add(new TextBlock(new Run("")));
                        (spInfo.Children[0] as TextBlock).HorizontalAlignment = HorizontalAlignment.Center;
                        spInfo.SetValue(Control.ForegroundProperty, new SolidColorBrush(Item.GetColor2Rarity("Magic", false)));
                        //collect runes by type
                        String[] itypes_s = itypes.Split(new char[] { ';' });
                        List<String> combinedrune = new List<String>();
                        foreach (var itype in itypes_s)
                        {
                            // The trailing ";" lets the last code in the equivalence list match
                            // the "shld;", "tors;" and "helm;" tests.
                            String globaltypename = D2Database.DB.GetTypeEquivsListString(itype) + ";";
                            if (globaltypename.Contains("shld;"))
                            {
                                // Shields map to the shield category, torso and helm types to the
                                // helm category, and every other type to the weapon category.
                                combinedrune.Add(D2Database.DB.GemTargetDesc("shield"));
                            }
                            else if (globaltypename.Contains("tors;") || globaltypename.Contains("helm;"))
                            {
                                combinedrune.Add(D2Database.DB.GemTargetDesc("helm"));
                            }
                            else
                            {
                                combinedrune.Add(D2Database.DB.GemTargetDesc("weapon"));
                            }
                        }
                        // After deduplication the list holds one to three category headings, which
                        // select the rune bonuses shown below.
                        combinedrune = combinedrune.Distinct().ToList();

                        // For every used slot this adds the rune's name and then copies its
                        // tooltip bonuses for the categories this runeword can go in.
                        for (uint j = 1; j < 7; j++)
                        {
                            if (D2Database.DB.GetRow("RUNES", rw)["Rune" + j + "Index"] != "-1")
                            {
                                TextBlock mgtb_runename = new TextBlock();
                                mgtb_runename.Text = D2Database.DB.GetFriendlyName(D2Database.DB.GetRow("RUNES", rw)["rune" + j] + "L", "[ms]");
                                mgtb_runename.SetValue(Control.ForegroundProperty, new SolidColorBrush(Item.GetColor2Rarity("Unique", false)));
                                spInfo.Children.Add(mgtb_runename);
                                String tooltipText = "";
                                // Tooltip children come in order: name panel, then a heading
                                // TextBlock followed by a stats StackPanel for each category.
                                // tooltipText keeps the last heading, so a StackPanel is copied
                                // only when the heading just before it is one of this runeword's
                                // categories.
                                foreach (var runeItem in _runeTooltips[D2Database.DB.GetRow("RUNES", rw)["rune" + j]].Children)
                                {
                                    var rw_elem = (UIElement)runeItem;
                                    if (rw_elem is TextBlock)
                                    {
                                        tooltipText = ((TextBlock)rw_elem).Text;
                                        // A heading is shown only when several categories apply;
                                        // with one category its bonuses are listed without a
                                        // heading.
                                        if (combinedrune.Contains(tooltipText) && combinedrune.Count > 1)
                                        {
                                            mgtb_runename = new TextBlock();
                                            mgtb_runename.SetValue(DockPanel.DockProperty, Dock.Top);
                                            mgtb_runename.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                                            mgtb_runename.Text = tooltipText;
                                            mgtb_runename.SetValue(Control.ForegroundProperty, new SolidColorBrush(Item.GetColor2Rarity("Normal", true)));
                                            spInfo.Children.Add(mgtb_runename);
                                        }
                                    }
                                    if (rw_elem is StackPanel && combinedrune.Contains(tooltipText))
                                    {
                                        foreach (var mgtb in ((StackPanel)rw_elem).Children)
                                        {
                                            // The cast holds because BuildPropertiesStackPanel
                                            // adds only TextBlocks to the panels it returns.
                                            TextBlock mgtb_rw = (TextBlock)mgtb;
                                            mgtb_runename = new TextBlock();
                                            mgtb_runename.SetValue(DockPanel.DockProperty, Dock.Top);
                                            mgtb_runename.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                                            // Four spaces indent each bonus under its heading.
                                            mgtb_runename.Text = "    " + mgtb_rw.Text;
                                            mgtb_runename.SetValue(Control.ForegroundProperty, new SolidColorBrush(Item.GetColor2Rarity("Magic", false)));
                                            spInfo.Children.Add(mgtb_runename);
                                        }
                                    }
                                }
                            }
                        }
                        spInfo.Children.Add(new TextBlock(new Run("")));
                        var infoStats = new List<D2_ItemStatInfo>();
                        // Collects the runeword's own stats from the numbered T1Code, T1Min, T1Max
                        // and T1Param columns of its RUNES row into infoStats.
                        D2Database.CollectFlatMagicStats(rw, "RUNES", "T1Code{0}", "T1Min{0}", "T1Max{0}", "T1Param{0}", infoStats);

                        Panel stackpanelinfo = BuildPropertiesStackPanel(infoStats);
                        // New TextBlocks are made because a WPF element can have only one parent,
                        // and these lines are already children of the returned panel.
                        foreach (TextBlock tb in (stackpanelinfo).Children)
                        {
                            TextBlock info_tb = new TextBlock();
                            info_tb.SetValue(DockPanel.DockProperty, Dock.Top);
                            info_tb.Text = tb.Text;
                            info_tb.SetValue(Control.ForegroundProperty, new SolidColorBrush(Item.GetColor2Rarity("Magic", false)));
                            info_tb.Margin = new Thickness(10, 0, 10, 0);
                            info_tb.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                            spInfo.Children.Add(info_tb);
                        }
                        // Empty line as bottom spacing.
                        spInfo.Children.Add(new TextBlock(new Run("")));
                        exp.Content = spInfo;
                        DockPanel hdr_dp = new DockPanel();
                        hdr_dp.SetValue(MarginProperty, new Thickness(10, 0, 10, 0));
                        Label lhdr = new Label();
                        lhdr.Content =
                            D2Database.DB.GetFriendlyName(D2Database.DB.GetRow("RUNES", rw)["name"], "[ms]");
                        lhdr.SetValue(DockPanel.DockProperty, Dock.Top);
                        lhdr.SetValue(Control.ForegroundProperty, new SolidColorBrush(Item.GetColor2Rarity("Unique", false)));
                        lhdr.SetValue(Control.FontFamilyProperty, FindResource("D2Font"));
                        lhdr.SetValue(Control.PaddingProperty, new Thickness(0));
                        // Header shows the name label, the rune names in quotes and the rune codes
                        // in parentheses.
                        StackPanel runeNamesPanel = new StackPanel();
                        runeNamesPanel.Orientation = Orientation.Horizontal;
                        runeNamesPanel.Children.Add(new TextBlock(new Run("'")));
                        StackPanel runeCodesPanel = new StackPanel();
                        runeCodesPanel.Orientation = Orientation.Horizontal;
                        runeCodesPanel.SetValue(Control.ForegroundProperty, new SolidColorBrush(Colors.White));
                        runeCodesPanel.Children.Add(new TextBlock(new Run("(")));
                        for (uint j = 1; j < 7; j++)
                        {
                            if (D2Database.DB.GetRow("RUNES", rw)["Rune" + j + "Index"] != "-1")
                            {
                                // Each code is followed by " + ", and the last separator is
                                // removed after the loop.
                                runeCodesPanel.Children.Add(new TextBlock(new Run(D2Database.DB.GetRow("RUNES", rw)["rune" + j])));
                                runeCodesPanel.Children.Add(new TextBlock(new Run(" + ")));
                                runeNamesPanel.Children.Add(new TextBlock(new Run(D2Database.DB.GetFriendlyName(D2Database.DB.GetRow("RUNES", rw)["rune" + j] + "L", "[ms]"))));
                            }
                        }
                        // Drops the separator after the last code, e.g. "(A + B + " becomes "(A +
                        // B" before ")" is added.
                        runeCodesPanel.Children.RemoveAt(runeCodesPanel.Children.Count - 1);
                        runeCodesPanel.Children.Add(new TextBlock(new Run(")")));
                        runeNamesPanel.Children.Add(new TextBlock(new Run("'")));
                        // Both panels dock to the bottom in child order, so the codes panel, added
                        // first, sits lowest and the names panel fills the space above it.
                        runeCodesPanel.SetValue(DockPanel.DockProperty, Dock.Bottom);
                        runeCodesPanel.SetValue(Control.PaddingProperty, new Thickness(0));
                        runeNamesPanel.SetValue(Typography.CapitalsProperty, FontCapitals.Normal);
                        runeNamesPanel.SetValue(DockPanel.DockProperty, Dock.Bottom);
                        runeNamesPanel.SetValue(Control.ForegroundProperty, new SolidColorBrush(Item.GetColor2Rarity("Unique", false)));
                        runeNamesPanel.SetValue(Control.PaddingProperty, new Thickness(0));
                        hdr_dp.Children.Add(lhdr);
                        hdr_dp.Children.Add(runeCodesPanel);
                        hdr_dp.Children.Add(runeNamesPanel);
                        exp.Header = hdr_dp;
                        exp.Width = 400;
                        // add expander
                        dp.Children.Add(exp);
                        // add DP to WP
                        wp.Children.Add(brd_rw);
                    }
                    // add WP to group box
                    dpRW.Children.Add(gb);
                }
            }
            // Socket filter entries follow the text order of the sorted keys.
            foreach (String asockets in socketsarr.Keys)
            {
                cbRWCalc_FilterSockets.Items.Add(asockets);
            }
            // Item type filter entries are ordered by translated title; each Tag keeps the item
            // type index.
            foreach (var item in itematarr.OrderBy(x => x.Value).ToDictionary(x => x.Key, x => x.Value).Keys)
            {
                ComboBoxItem cbi = new ComboBoxItem();
                cbi.Content = itematarr[item];
                cbi.Tag = item;
                cbRWCalc_FilterItemType.Items.Add(cbi);
            }
        }

        /// <summary>
        /// Converts a stat list to plain text lines. D2_PrintProperties writes HTML into the first
        /// list entry, which is stripped of formatting tags. Each &lt;li&gt; in it becomes a "• "
        /// line appended after any other entries, and the HTML entry is then removed.
        /// </summary>
        private static Panel BuildPropertiesStackPanel(List<D2_ItemStatInfo> rwProperties)
        {
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Vertical;
            List<String> sagreg = new List<String>();
            Item.D2_PrintProperties(sagreg, rwProperties, Database.HtmlColor(Item.GetColor(TQColor.Magic)), false, null, new List<D2_ItemStatInfo>());
            // Without RegexOptions.Singleline, "." never matches a newline, so every pattern here
            // only matches tags that open and close on the same line.
            sagreg[0] = Regex.Replace(sagreg[0], "<font(.*?)>", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            sagreg[0] = Regex.Replace(sagreg[0], "<\\/font>", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            sagreg[0] = Regex.Replace(sagreg[0], "<li(.*?)>", "<li>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            sagreg[0] = Regex.Replace(sagreg[0], "&nbsp;", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Existing bullets are removed here so that each line gets exactly one "• " prefix
            // when list items are extracted below.
            sagreg[0] = Regex.Replace(sagreg[0], "•", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            sagreg[0] = Regex.Replace(sagreg[0], "<sup>(.*?)<\\/sup>", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Each <details> block is replaced by its <summary> content alone, and the rest of the
            // block is dropped.
            var lirx = new Regex("<details>(.*?)<\\/details>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var mm = lirx.Matches(sagreg[0]);
            foreach (Match m in mm)
            {
                var mmm_rx = new Regex("<summary>(.*?)<\\/summary>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var mmm = mmm_rx.Matches(m.Groups[1].Value);
                // Takes the first summary inside the block.
                var subs = mmm[0].Groups[1].Value;
                sagreg[0] = sagreg[0].Replace(m.Value, subs);
            }
            var lirx2 = new Regex("<li>(.*?)<\\/li>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var mm2 = lirx2.Matches(sagreg[0]);
            foreach (Match m in mm2) sagreg.Add("• " + m.Groups[1].Value);
            // Removes the stripped HTML entry, leaving any other entries from D2_PrintProperties
            // followed by the extracted bullet lines.
            sagreg.RemoveAt(0);
            foreach (var arr_rw in sagreg)
            {
                TextBlock mgtb_rw = new TextBlock();
                mgtb_rw.Text = arr_rw.Replace('\u00A0', '\0');
                mgtb_rw.SetValue(Control.ForegroundProperty, new SolidColorBrush(Item.GetColor2Rarity("Magic", false)));
                mgtb_rw.Margin = new Thickness(10, 0, 10, 0);
                stackPanel.Children.Add(mgtb_rw);
            }
            return stackPanel;
        }

        /// <summary>
        /// Rebuilds the rune table with one column per rune index in _runeUsedInRWTotal: an icon
        /// with a bonus tooltip over a count box that starts at the largest count any single
        /// runeword needs.
        /// </summary>
        private void PrepareRuneTable()
        {
            dpRuneTable.Children.Clear();
            foreach (String rune in _runeUsedInRWTotal.Keys)
            {
                DockPanel dp = new DockPanel();
                dp.SetValue(MarginProperty, new Thickness(10));
                dp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                //
                Button runeButton = new Button();
                runeButton.SetValue(DockPanel.DockProperty, Dock.Top);
                runeButton.SetValue(Control.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
                runeButton.SetValue(Control.BorderThicknessProperty, new Thickness(0));
                runeButton.SetValue(MarginProperty, new Thickness(0, 0, 0, 5));
                System.Windows.Controls.Image img2 = new System.Windows.Controls.Image();
                
                img2.Width = 32;
                // Keys are AMW row indices stored as strings; the row's code is the rune item code
                // used for the icon, the names, the GEMS lookup and as the key of both
                // dictionaries filled here.
                var r_code = D2Database.DB.GetRow("AMW", Int32.Parse(rune))["code"];
                Bitmap bmp = D2Database.DB.LoadBitmap("NORMAL", r_code, null);
                // Both colours are near-black and become transparent, so the icon background does
                // not show.
                bmp.MakeTransparent(System.Drawing.Color.FromArgb(0xFF, 0x00, 0x00, 0x00));
                bmp.MakeTransparent(System.Drawing.Color.FromArgb(0xFF, 0x08, 0x04, 0x04));

                img2.Source = ToBitmapSource(bmp);

                runeButton.Content = img2;

                // Children are added in the order the runeword cards expect: the name panel, then
                // a heading and a stats panel for each category.
                _runeTooltips[r_code] = new StackPanel();
                DockPanel runedp = new DockPanel() ;
                runedp.Children.Add(new TextBlock(new Run(D2Database.DB.GetFriendlyName(r_code + "L", "[ms]") + " (" + r_code + ")")));
                _runeTooltips[r_code].Children.Add(runedp);

                string[] rune_itypes = new string[] { "weapon", "helm", "shield" };
                List<D2_ItemStatInfo> infoStatsRW = null;
                // Heading j comes from GemTargetDesc(j) and its stats from the GEMS columns with
                // prefix rune_itypes[j], in weapon, helm, shield order. The cards match these
                // headings against GemTargetDesc with those same names.
                for (int j = 0; j < 3; j++)
                {
                    var itempgtb = new TextBlock();
                    itempgtb.Text = D2Database.DB.GemTargetDesc(j);
                    _runeTooltips[r_code].Children.Add(itempgtb);

                    // Reads the numbered Mod columns for the category, e.g. weaponMod1Code and
                    // weaponMod1Min; the returned list is used because no list is passed in.
                    infoStatsRW = D2Database.CollectFlatMagicStats(r_code, "GEMS", rune_itypes[j] + "Mod{0}Code", rune_itypes[j] + "Mod{0}Min", rune_itypes[j] + "Mod{0}Max", rune_itypes[j] + "Mod{0}Param", null);
                    _runeTooltips[r_code].Children.Add(BuildPropertiesStackPanel(infoStatsRW));
                }


                img2.ToolTip =
                    _runeTooltips[r_code];
                //
                DockPanel dp2 = new DockPanel();
                TextBox tb = new TextBox();
                // The box name carries the rune code.
                tb.Name = "tbTableRune_" + r_code;
                tb.Width = 36;
                tb.PreviewTextInput += TextBoxRuneCount_PreviewTextInput;
                tb.TextChanged += TextBoxRuneCount_TextChanged;
                // Handlers are attached before Text is set, so this assignment already raises
                // TextChanged.
                tb.Text = _runeUsedInRWTotal[rune].ToString();
                tb.SetValue(HorizontalContentAlignmentProperty, HorizontalAlignment.Center);
                dp2.Children.Add(tb);
                // Lets RecalcRunes reach each count box by rune code.
                _runeCountTextBoxes[r_code] = tb;
                //
                dp.Children.Add(runeButton);
                dp.Children.Add(dp2);
                dpRuneTable.Children.Add(dp);
            }
        }

        /// <summary>
        /// Overwrites the count box of each rune found in the transfer stash with its total found
        /// there; boxes of runes with no result keep their text.
        /// </summary>
        private void RecalcRunes()
        {
            // Guard against running before the named runeword panel exists.
            if (dpRW == null) return;
            // Keys are converted from AMW row indices to rune codes, so the results come back
            // keyed by code, the same key as _runeCountTextBoxes. PrepareRuneTable must run first,
            // since the boxes are looked up by that code.
            var results = NTQVGameData.transferStash.FindItems(_runeUsedInRWTotal.Select(el => D2Database.DB.GetRow("AMW", int.Parse(el.Key))["code"]).ToList());
            foreach (var el in results)
            {
                ((TextBox)_runeCountTextBoxes[el.Key]).Text = el.Value.Total.ToString();
            }
        }
    }
}
