using System;
using System.Windows;
using System.Windows.Controls;

namespace miderix
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds helper script functions to the page in wbGT and calls them to read the character
        /// level and each slot's item. It then adds a level/URL entry to lvMentorBuilds and refills
        /// lbGTItems, and any exception ends up in an error box.
        /// </summary>
        private void ReadDataFromGTBuildPage()
        {
            // Each key is looked up on the object named in tbGTFunc and also ends the name of a
            // generated function, so "ring1" gives n_Getring1.
            string[] _codes = { "chest", "head", "legs", "shoulders", "hands", "feet", "waist", "weapon1", "weapon2", "amulet", "ring1", "ring2", "medal", "relic" };
            try
            {
                var _htmlDoc = wbGT.Document as mshtml.HTMLDocument;
                var _scripts = new System.Collections.Generic.List<mshtml.IHTMLElement>();
                foreach (var _code in _codes)
                {
                    var _script = _htmlDoc.createElement("script");
                    // The text of tbGTFunc is pasted into the script as it is, so it must evaluate
                    // to an object indexed by these slot keys.
                    _script.setAttribute("text", "function n_Get" + _code + "() { return JSON.stringify(" + tbGTFunc.Text + "['" + _code + "']); }");
                    _scripts.Add(_script);
                }
                var _lvlScript = _htmlDoc.createElement("script");
                _lvlScript.setAttribute("text", "function n_GetLvl() { return $('.char-level-selector').text(); }");
                _scripts.Add(_lvlScript);
                var _heads = _htmlDoc.getElementsByTagName("head");
                // The scripts go into the first head element only, and the break stops after it.
                foreach (mshtml.HTMLHeadElement _head in _heads)
                {
                    foreach (var _script in _scripts) _head.appendChild((mshtml.IHTMLDOMNode)_script);
                    break;
                }

                // The scripts must be added before InvokeScript, or the functions don't exist.
                // int.Parse throws on non-numeric level text, which skips the list updates below.
                tbGTLvl.Text = wbGT.InvokeScript("n_GetLvl").ToString();
                var _lvlBuild = new System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.KeyValuePair<string, string>>(
                            int.Parse(tbGTLvl.Text),
                            new System.Collections.Generic.KeyValuePair<string, string>(tbGTUrl.Text, "")
                            );
                lvMentorBuilds.Items.Add(_lvlBuild);
                // Clearing first keeps repeated loads from piling up duplicate sort rules, so
                // entries stay ordered by level.
                lvMentorBuilds.Items.SortDescriptions.Clear();
                lvMentorBuilds.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Key", System.ComponentModel.ListSortDirection.Ascending));

                lbGTItems.Items.Clear();
                foreach (var _code in _codes)
                {
                    var _dataJSON = wbGT.InvokeScript("n_Get" + _code).ToString();
                    dynamic _data = Newtonsoft.Json.JsonConvert.DeserializeObject(_dataJSON);
                    string _tag = _data.item.itemStyleTag;
                    // Relics take their base name from field d, and every other slot uses a.
                    string _base = _code != "relic" ? _data.item.a : _data.item.d;
                    string _pre = null;
                    if (_data.prefix != null && _data.prefix.c != null) _pre = _data.prefix.c;
                    string _suf = null;
                    if (_data.Zb != null && _data.Zb.c != null) _suf = _data.Zb.c;
                    string _rarity = _data.item.f;
                    // A magical item with both a prefix and a suffix becomes Rare, and otherwise
                    // Common. Other rarity text passes through unchanged.
                    if (_rarity.ToUpperInvariant() == "MAGICAL")
                    {
                        if (_suf != null && _pre != null) _rarity = "Rare";
                        else _rarity = "Common";
                    }
                    CreateMentorItemsTreeViewItem(null, _rarity, _tag, _pre, _base, _suf);
                    // This runs on every pass of the loop, and repeating it has no further effect.
                    butMentorLoadingWaitButton.Visibility = Visibility.Collapsed;
                    tcMentorPages.SelectedIndex = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, null, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
