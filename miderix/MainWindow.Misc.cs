/*
 * Walks loot-table database records and prints an indented tree of drop chances into
 * rtbPrintLootTableTreeOutput. It also drives the Mentor tab: character selection, a builds list
 * read from an XML settings file, page refresh and loading a GrimTools calculator page. Each Parse
 * method takes a record, the chance inherited from its parent, an optional level range and an
 * indent depth. Level and master tables pass each child record to LoadDBR with a narrowed level
 * range or a scaled chance, and printLvl + 1. The Mentor handlers share currentCharacter and the
 * f_MentorChangeCharacterFromEvent flag, which decides whether a selection change reloads the
 * character from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TQVaultData;
using Path = System.IO.Path;

namespace miderix
{
    public partial class MainWindow
    {
        /// <summary>
        /// For each player level in the range, this evaluates the record's min, max and target
        /// item-level equations and keeps the loot whose item level lies in that window. It scales
        /// each kept weight by the bell-slope curve according to its distance from the target,
        /// turns weights into percentages, and merges consecutive levels that share a percentage
        /// into level ranges for printing.
        /// </summary>
        private void ParseDynTableDBR(DBRecordCollection dbr, float parentChance, Dictionary<string, object> pParams,
            int printLvl)
        {
            // float.Parse uses the current culture and throws on a malformed value, which aborts
            // the whole table.
            var _bellSlope = dbr.GetAllStrings("BELLSLOPE");
            var bellSlope = new float[_bellSlope.Length];
            for (int i = 0; i < _bellSlope.Length; i++)
                bellSlope[i] = float.Parse(_bellSlope[i]);

            var listLoot = new Dictionary<string, Dictionary<string, object>>();
            // Slots 1 to 80 are probed; an empty name means the slot is unused.
            for (int idx = 1; idx < 81; idx++)
            {
                var lootName = $"LOOTNAME{idx}";
                var loot = dbr.GetString(lootName);
                if (loot == string.Empty)
                    continue;
                var lootWeightName = $"LOOTWEIGHT{idx}";
                var lootWeight = dbr.GetInt32(lootWeightName);
                if (lootWeight == 0)
                {
                    MessageBox.Show(lootName + "=" + loot + ", but " + lootWeightName + "=0");
                    continue;
                }

                // Item level and colour come from a dummy item built from the record. listLoot is
                // keyed by record name, so a name repeated in two slots keeps only the later
                // slot's weight.
                var itemDB = Item.MakeDummyFromGameDB(loot);
                int ilvl = itemDB.ItemLevel;

                Dictionary<string, object> _lootDesc = new Dictionary<string, object>();
                _lootDesc["weight"] = lootWeight;
                _lootDesc["ilvl"] = ilvl;
                _lootDesc["color"] = Item.GetColor(itemDB.ItemStyle);

                listLoot[loot] = _lootDesc;
            }

            var equMax = dbr.GetString("MINITEMLEVELEQUATION");
            rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) + "   [MinItemLevelEquation: " +
                                                   equMax + "] ");
            equMax = dbr.GetString("MAXITEMLEVELEQUATION");
            rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) + "   [MaxItemLevelEquation: " +
                                                   equMax + "]\n");

            var calc = new ILCalc.CalcContext<double>();
            // A non-null pParams must hold both "minLvl" and "maxLvl", or the indexer throws.
            // Without it the range is 1 to 250 inclusive.
            var minLvl = (pParams != null && pParams["minLvl"] != null) ? (int) pParams["minLvl"] : 1;
            var maxLvl = (pParams != null && pParams["maxLvl"] != null) ? (int) pParams["maxLvl"] : 250;

            var levelList = new List<LevelData>();
            for (var playerLevel = minLvl; playerLevel < maxLvl+1; playerLevel++)
            {
                var levelData = new LevelData(playerLevel);

                var equMin = dbr.GetString("MINITEMLEVELEQUATION");
                // The level is substituted as text before evaluation. For example, "parentLevel+2"
                // at level 10 becomes "10+2", which gives 12. Min and max are truncated, but the
                // target is rounded.
                equMin = equMin.Replace("parentLevel", playerLevel.ToString());
                double minItemLvl = Math.Truncate(calc.Evaluate(equMin));

                equMax = dbr.GetString("MAXITEMLEVELEQUATION");
                equMax = equMax.Replace("parentLevel", playerLevel.ToString());
                double maxItemLvl = Math.Truncate(calc.Evaluate(equMax));

                string equTargetLevel = dbr.GetString("TARGETLEVELEQUATION");
                equTargetLevel = equTargetLevel.Replace("parentLevel", playerLevel.ToString());
                double targetItemLvl = Math.Round(calc.Evaluate(equTargetLevel));

                int maxDiffLvl = 0;

                // The window is inclusive at both ends. lvlDiff is the distance from the target
                // level, and maxDiffLvl bounds the bucket loop below.
                foreach (var _loot in listLoot)
                    if (((int) _loot.Value["ilvl"]) >= minItemLvl && ((int) _loot.Value["ilvl"]) <= maxItemLvl)
                    {
                        int lvlDiff = Math.Abs((int) _loot.Value["ilvl"] - (int) targetItemLvl);
                        levelData.AddLoot(new LootData(_loot.Key, (int) _loot.Value["ilvl"], (int) _loot.Value["weight"],
                            lvlDiff));

                        if (lvlDiff > maxDiffLvl)
                            maxDiffLvl = lvlDiff;
                    }

                // idx2 counts matched loot across all distance buckets rather than the distance
                // itself, so loot is visited in ascending distance and each takes the next slope
                // value, reusing the last one when the array runs out. With slopes {1, 0.5} and
                // loot at distances 0, 0 and 1, the weights are multiplied by 1, 0.5 and 0.5.
                // Rounding to int can bring a small weight to 0.
                int idx2 = 0;
                for (int diffLvl = 0; diffLvl < maxDiffLvl + 1; diffLvl++)
                foreach (var l in levelData.loots)
                    if (l.diffLvl - diffLvl == 0)
                    {
                        l.weight = (int) Math.Round(l.weight * bellSlope[idx2 < bellSlope.Length ? idx2 : bellSlope.Length - 1]);
                        idx2++;
                    }

                levelList.Add(levelData);
            }

            // maxWeight maps loot to start level and then to (percentage, end level). maxW holds
            // the percentage of the loot's current run, and maxWLvl holds that run's start level.
            var maxWeight = new Dictionary<string, Dictionary<int, KeyValuePair<float, int>>>();
            var maxW = new Dictionary<string, float>();
            var maxWLvl = new Dictionary<string, int>();
            foreach (var _loot in listLoot)
            {
                maxW[_loot.Key] = -1;
                maxWLvl[_loot.Key] = 0;
            }

            foreach (var lvl in levelList)
            {
                // Levels where no loot fell inside the window add no rows.
                if (lvl.loots.Count == 0) continue;
                var sum = lvl.sum;
                foreach (var loot in lvl.loots)
                {
                    if (!maxWeight.ContainsKey(loot.id))
                        maxWeight[loot.id] = new Dictionary<int, KeyValuePair<float, int>>();

                    var weightPercent = loot.weight * 100.0f / sum;

                    // Exact float comparison decides whether a run continues. With 20% at levels 5
                    // to 7 and 25% at level 8, the entries are 5→(20, 7) and 8→(25, 8). A level
                    // where the loot is absent does not end a run.
                    if (weightPercent != maxW[loot.id])
                    {
                        if (!maxWeight[loot.id].ContainsKey(lvl.lvl))
                        {
                            var valPair = new KeyValuePair<float, int>(weightPercent, lvl.lvl);
                            maxWeight[loot.id][lvl.lvl] = valPair;
                            maxW[loot.id] = weightPercent;
                            maxWLvl[loot.id] = lvl.lvl;
                        }
                    }
                    else
                    {
                        var _valPair = maxWeight[loot.id][maxWLvl[loot.id]];
                        var valPair_ = new KeyValuePair<float, int>(_valPair.Key, lvl.lvl);
                        maxWeight[loot.id][maxWLvl[loot.id]] = valPair_;
                    }
                }
            }

            foreach (var ml in maxWeight)
            {
                rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) +
                                                       "└─ " +
                                                       String.Format("[{0}] (ilvl={1})\n", ml.Key,
                                                           listLoot[ml.Key]["ilvl"]));

                foreach (var val in ml.Value)
                {
                    // The percentage within this table is scaled by the chance of reaching the
                    // table, for example 50% of a 10% parent gives 5%.
                    var totalEnemyPercent = val.Value.Key * parentChance / 100.0f;

                    // An end level of 0 prints an open "≥start" range; otherwise the range is
                    // printed as "start-end".
                    var diff = (val.Value.Value != 0
                        ? (val.Key + "-" + val.Value.Value)
                        : ("≥" + val.Key));
                    rtbPrintLootTableTreeOutput.AppendText(
                        new string(' ', (printLvl + 1) * 4) + "└─ " +
                        val.Value.Key + "% (total: " +
                        totalEnemyPercent +
                        "%) to drop from monster of {" + diff + "} levels \n");
                }
            }
        }

        /// <summary>
        /// Reports, for each loot entry, the player levels between which the item level falls
        /// inside the equation window, without weighting. minMLvl is the first level whose max
        /// equation reaches the item level, and maxMLvl is the first whose min equation does.
        /// </summary>
        private void ParseDynTableDBR2(DBRecordCollection dbr, float parentChance, Dictionary<string, object> pParams,
            int printLvl)
        {
            var equation = dbr.GetString("MINITEMLEVELEQUATION");
            rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) + "   MinItemLevelEquation: " +
                                                   equation + "\n");
            equation = dbr.GetString("MAXITEMLEVELEQUATION");
            rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) + "   MaxItemLevelEquation: " +
                                                   equation + "\n");

            var calc = new ILCalc.CalcContext<double>();

            var sumWeigth = 0;
            var list = new List<Dictionary<string, object>>();
            for (var idx = 1; idx < 81; idx++)
            {
                var lootName = $"LOOTNAME{idx}";
                var loot = dbr.GetString(lootName);
                if (loot == string.Empty)
                    continue;
                var lootWeightName = $"LOOTWEIGHT{idx}";
                var lootWeight = dbr.GetInt32(lootWeightName);
                if (lootWeight == 0)
                {
                    MessageBox.Show(lootName + "=" + loot + ", but " + lootWeightName + "=0");
                    continue;
                }

                sumWeigth += lootWeight;

                // The item level is read straight from the loot record's ITEMLEVEL field.
                var dbrLoot = Database.DB.GetRecordFromFile(loot);
                var ilvl = dbrLoot.GetInt32("ITEMLEVEL");

                var minLvl = (pParams != null && pParams["minLvl"] != null) ? (int) pParams["minLvl"] : 1;
                var maxLvl = (pParams != null && pParams["maxLvl"] != null) ? (int) pParams["maxLvl"] : 250;

                // 0 and 251 are "not found yet" markers, replaced after the loop by the range
                // ends. For example, with max "parentLevel+3", min "parentLevel-2" and ilvl 20,
                // this prints {17-22}. The (int) cast truncates toward zero.
                var minMLvl = 0;
                var maxMLvl = 251;
                for (var playerLevel = minLvl; playerLevel < maxLvl + 1; playerLevel++)
                {
                    equation = dbr.GetString("MAXITEMLEVELEQUATION");
                    equation = equation.Replace("parentLevel", playerLevel.ToString());
                    var maxItemLvl = calc.Evaluate(equation);
                    if ((int) maxItemLvl >= ilvl)
                        if (minMLvl == 0)
                            minMLvl = playerLevel;

                    equation = dbr.GetString("MINITEMLEVELEQUATION");
                    equation = equation.Replace("parentLevel", playerLevel.ToString());
                    var minItemLvl = calc.Evaluate(equation);
                    if ((int) minItemLvl >= ilvl)
                        if (maxMLvl == 251)
                            maxMLvl = playerLevel;
                }

                if (minMLvl == 0)
                    minMLvl = minLvl;
                if (maxMLvl == 251)
                    maxMLvl = maxLvl;

                var diff = ("{" + $"{minMLvl}-{maxMLvl}" + "}");
                rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) + "└─ " +
                                                       DBRID_Prefix(loot) +
                                                       String.Format("[{0}] (ilvl={1}) will drop from monster of {2} levels\n",
                                                           loot, ilvl, diff));

                Dictionary<string, object> lootDesc = new Dictionary<string, object>();
                lootDesc["loot"] = loot;
                lootDesc["lootWeight"] = lootWeight;
                lootDesc["ilvl"] = ilvl;
                lootDesc["minMLvl"] = minMLvl;
                lootDesc["maxMLvl"] = maxMLvl;

                list.Add(lootDesc);
            }
        }

        /// <summary>
        /// Pairs the LEVELS array with RECORDS, so each record covers its level up to the next
        /// entry minus one, and the last covers up to 250. For example, LEVELS {1, 20, 40} gives
        /// 1-19, 20-39 and 40-250. It then passes that range to LoadDBR for each child.
        /// </summary>
        private void ParseLevelTableDBR(DBRecordCollection dbr, float parentChance, Dictionary<string, object> pParams,
            int printLvl)
        {
            var list = new SortedList<int, KeyValuePair<string, int>>();
            for (var idx = 0; idx < dbr.variables["LEVELS"].NumberOfValues; idx++)
            {
                // Ranges come from array order; the SortedList only orders printing. A duplicate
                // level makes Add throw.
                var levelTo = idx >= dbr.variables["LEVELS"].NumberOfValues - 1 ? 250 : dbr.GetInt32("LEVELS", idx + 1) - 1;
                list.Add(dbr.GetInt32("LEVELS", idx),
                    new KeyValuePair<string, int>(dbr.GetString("RECORDS", idx), levelTo));
            }

            foreach (var mt in list)
            {
                if (mt.Value.Key == string.Empty)
                {
                    MessageBox.Show("for level [" + mt.Key + "] not presents record");
                    continue;
                }

                // An end of 250 is printed as an open range.
                var diff = (mt.Value.Value != 250 ? (mt.Key + "-" + mt.Value.Value) : ("≥" + mt.Key));
                rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) + "└─ " +
                                                       DBRID_Prefix(mt.Value.Key) + "monster of {" + diff +
                                                       "} levels will drop [" + mt.Value.Key + "]\n");
                var pParams2 = new Dictionary<string, object>();
                pParams2.Add("minLvl", mt.Key);
                pParams2.Add("maxLvl", mt.Value.Value);
                // The parent chance passes through unchanged, since a level table picks by monster
                // level rather than by weight.
                LoadDBR(mt.Value.Key, parentChance, pParams2, printLvl + 1);
            }
        }

        /// <summary>
        /// Lists up to 45 weighted entries, giving each a share of the weight total and scaling it
        /// by the parent chance. For example, weights 3 and 1 under a 40% parent give 75% (30%
        /// total) and 25% (10% total).
        /// </summary>
        private void ParseMasterTableDBR(DBRecordCollection dbr, float parentChance, Dictionary<string, object> pParams,
            int printLvl)
        {
            var sumWeigth = 0;
            var list = new List<KeyValuePair<int, string>>();
            for (var idx = 1; idx < 46; idx++)
            {
                var lootName = $"LOOTNAME{idx}";
                var loot = dbr.GetString(lootName);
                if (loot == string.Empty)
                    continue;
                var lootWeightName = $"LOOTWEIGHT{idx}";
                var lootWeight = dbr.GetInt32(lootWeightName);
                if (lootWeight == 0)
                {
                    MessageBox.Show(lootName + "=" + loot + ", but " + lootWeightName + "=0");
                    continue;
                }

                sumWeigth += lootWeight;
                list.Add(new KeyValuePair<int, string>(lootWeight, loot));
            }

            foreach (var ml in list)
            {
                var enemyPercent = ml.Key * 100.0f / sumWeigth;
                var totalEnemyPercent = enemyPercent * parentChance / 100.0f;

                rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) + "└─ " +
                                                       DBRID_Prefix(ml.Value) + enemyPercent + "% (total: " +
                                                       totalEnemyPercent +
                                                       "%) to drop [" + ml.Value + "]\n");
                // Children receive only the scaled chance; no level range is passed down.
                LoadDBR(ml.Value, totalEnemyPercent, null, printLvl + 1);
            }
        }

        /// <summary>
        /// For each of the 13 equipment slots with a positive CHANCETOEQUIP value, this reads up to
        /// six weighted groups and lists every record in each group. Totals are based on the slot's
        /// equip chance, not on parentChance.
        /// </summary>
        private void ParseEnemyDBR(DBRecordCollection dbr, float parentChance, Dictionary<string, object> pParams,
            int printLvl)
        {
            string[] enemyDifficulty = {"normal", "elite", "ultimate"};
            var chances = new List<string>();
            chances.Add("HEAD");
            chances.Add("CHEST");
            chances.Add("SHOULDERS");
            chances.Add("HANDS");
            chances.Add("LEGS");
            chances.Add("FEET");
            chances.Add("RIGHTHAND");
            chances.Add("LEFTHAND");
            chances.Add("FINGER1");
            chances.Add("FINGER2");
            chances.Add("MISC1");
            chances.Add("MISC2");
            chances.Add("MISC3");

            var numOfGroups = 6;
            foreach (var chance in chances)
            {
                var equipName = $"CHANCETOEQUIP{chance}";
                var equipChance = dbr.GetSingle(equipName);
                if (equipChance <= 0)
                    continue;
                // This header line is not indented by printLvl.
                rtbPrintLootTableTreeOutput.AppendText("ET> " + equipChance + "% to equip [" +
                                                       chance + "]\n");

                var sumWeigth = 0;
                var list = new List<KeyValuePair<int, string[]>>();
                for (var idx = 1; idx < numOfGroups + 1; idx++)
                {
                    var lootName = $"LOOT{chance}ITEM{idx}";
                    var loot = dbr.GetAllStrings(lootName);
                    if (loot == null)
                        continue;
                    var lootWeightName = $"CHANCETOEQUIP{chance}ITEM{idx}";
                    var lootWeight = dbr.GetInt32(lootWeightName);
                    if (lootWeight == 0)
                    {
                        MessageBox.Show(lootName + "=" + loot + ", but " + lootWeightName + "=0");
                        continue;
                    }

                    sumWeigth += lootWeight;
                    list.Add(new KeyValuePair<int, string[]>(lootWeight, loot));
                }

                foreach (var ml in list)
                {
                    var difIdx = 0;
                    // Records in a group are labelled normal, elite and ultimate by position, and
                    // the label array holds three names.
                    foreach (var _ml1 in ml.Value)
                    {
                        var enemyPercent = ml.Key * 100.0f / sumWeigth;
                        var totalEnemyPercent = enemyPercent * equipChance / 100.0f;

                        rtbPrintLootTableTreeOutput.AppendText(new string(' ', printLvl * 4) + "└─ " +
                                                               DBRID_Prefix(_ml1) + enemyPercent + "% (total: " +
                                                               totalEnemyPercent +
                                                               "%) to drop [" + _ml1 + "] on [" + enemyDifficulty[difIdx++] +
                                                               "]\n");
                        LoadDBR(_ml1, totalEnemyPercent, null, printLvl + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the text after the last '/', keeps the part before the first '_' and uppercases
        /// it. For example, "records/loot/mt_foo.dbr" yields "MT&gt; ". Any part other than MT, LT
        /// or TDYN gets no prefix.
        /// </summary>
        private string DBRID_Prefix(string dbrId)
        {
            var markers = new List<string>();
            markers.Add("MT");
            markers.Add("LT");
            markers.Add("TDYN");

            var st = dbrId.LastIndexOf("/");
            if (st < 0) st = 0;
            string recordType = dbrId.Substring(st + 1).Split('_')[0].ToUpperInvariant();
            return (markers.IndexOf(recordType) >= 0) ? recordType + "> " : "";
        }
        /// <summary>
        /// Rebuilds the character list each time the drop-down opens, so new saves appear.
        /// </summary>
        private void cbMentorSelectCharacter_DropDownOpened(object sender, EventArgs e)
        {
            NTQVGameData.CollectCharacterSaveFilesList(cbMentorSelectCharacter, null);
        }

        private void MentorCharacterMenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// A negative index means the selection was cleared, and nothing is loaded. Any failure,
        /// including one from the builds file, is shown in the modal error overlay instead of
        /// propagating.
        /// </summary>
        private void cbMentorSelectCharacter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            if (cbMentorSelectCharacter.SelectedIndex < 0)
                return;
            try
            {
                MentorLoadBuildsList();
                var item = (CharacterDescInfo) cbMentorSelectCharacter.SelectedItem;
                butMentorLoadGT.IsEnabled = cbMentorSelectCharacter.SelectedIndex >= 0;

                var name2 = item.Name;

                // When the flag is false, the selection was made in code by
                // MentorRefreshCharacterPagesFunc, which has already set currentCharacter, so the
                // load from disk is skipped. The flag is then reset so the next user pick reloads.
                if (f_MentorChangeCharacterFromEvent)
                    currentCharacter =
                        NTQVGameData.LoadCharacter(name2,
                            Path.Combine(NTQVGameData.Path2Save, "main", "_" + name2, "player.gdc"), 99,
                            true);

                f_MentorChangeCharacterFromEvent = true;

                RefreshMentorCharacterPages();
            }
            catch (Exception ex)
            {
                ModalDialog.Visibility = Visibility.Visible;
                tbModalErrorMessage.Text = "Message: " + ex.Message + Environment.NewLine
                                           + "Data: " + ex.Data + Environment.NewLine
                                           + "InnerException: " + ex.InnerException + Environment.NewLine
                                           + "StackTrace: " + ex.StackTrace + Environment.NewLine;
            }
        }

        /// <summary>
        /// Fills the builds list from MIDERIX/MentorSettings.xml under the save path, matching the
        /// character by a case-insensitive Name. Each Build becomes (Level, (URL, Description)). A
        /// missing attribute or a non-numeric Level throws, and a missing character or Builds
        /// element leaves the list empty.
        /// </summary>
        private void MentorLoadBuildsList()
        {
            lvMentorBuilds.Items.Clear();
            var cname = (cbMentorSelectCharacter.SelectedItem as CharacterDescInfo).Name;
            XDocument xdoc = XDocument.Load(Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "MentorSettings.xml"));
            var Group = xdoc.Element("Group");
            var character = Group.Elements("Character").Where(el => el.Attribute("Name").Value.ToUpperInvariant() == cname.ToUpperInvariant()).FirstOrDefault();
            if (character == null)
                return;
            var Builds = character.Elements("Builds").FirstOrDefault();
            if (Builds == null)
                return;

            foreach (var xel in Builds.Elements("Build"))
            {
                var builds = new KeyValuePair<int, KeyValuePair<string, string>>(
                    Int32.Parse(xel.Attribute("Level").Value),
                    new KeyValuePair<string, string>(xel.Attribute("URL").Value,
                    xel.Attribute("Description").Value));
                lvMentorBuilds.Items.Add( builds );
            }
        }

        /// <summary>
        /// Clearing the selection with the flag set to false raises SelectionChanged with index -1,
        /// which returns early and leaves the flag false. Selecting the matching character then
        /// refreshes pages without reloading from disk. First throws if no entry has the player's
        /// name.
        /// </summary>
        private void MentorRefreshCharacterPagesFunc(PlayerCollection character)
        {
            currentCharacter = character;
            NTQVGameData.CollectCharacterSaveFilesList(cbMentorSelectCharacter, null);
            cbMentorSelectCharacter.SelectedIndex = -1;
            f_MentorChangeCharacterFromEvent = false;
            cbMentorSelectCharacter.SelectedItem = cbMentorSelectCharacter.Items.OfType<CharacterDescInfo>()
                .Where(el => el.Name == character.playerName).First();
        }

        /// <summary>
        /// Page layouts are prepared before the character's shrine, quest and link data are filled
        /// in.
        /// </summary>
        private void RefreshMentorCharacterPages()
        {
            if (cbMentorSelectCharacter.SelectedIndex < 0)
                return;
            PrepareOneShotChestsPage();
            PrepareShrinesPage();
            PrepareQuestsPage();

            RefreshCharacterShrines();
            LoadCharacterQuests();

            RefreshLinks();
        }

        /// <summary>
        /// Clears the previous output, shows the waiting indicator, and appends the text box
        /// contents to the calculator URL. An exception from Navigate is reported in a message box.
        /// </summary>
        private void butLoadGT_Click(object sender, RoutedEventArgs e)
        {
            tbGTFunc.Text = "";
            butMentorLoadingWaitButton.Visibility = Visibility.Visible;
            try
            {
                wbGT.Navigate("https://www.grimtools.com/calc/" + tbGTUrl.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("GrimTools.com not available");
            }
        }
    }
}
