/*
 * Works out Diablo II item drop chances for the loot calculator tab and prints Titan Quest loot
 * table trees. Choosing an act fills the area list, and the party-size and player-count selectors
 * set the players bonus shown in a label. Clicking a monster link reads that label, the difficulty
 * and the MF box, and follows the monster's treasure class through SimulateDropsRec. For each base
 * item found, CalculateColorChances and ApplyMF split its chance into quality tiers, and these are
 * shared out over unique and set items by rarity. The Titan Quest side hands each record to a
 * parser chosen by its Class field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Security.Permissions;
using System.Data.SQLite;
using Microsoft.EntityFrameworkCore;

namespace miderix
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{

		/// <summary>
		/// Rebuilds the area list for the chosen act; index 5 gets a single "---" entry and
		/// disables the area picker.
		/// </summary>
		private void cbD2LootCalc_Act_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			e.Handled = true;
			// The list is cleared before refilling, so the area SelectionChanged handler can
			// briefly see no selected item.
			cbD2LootCalc_Areas.Items.Clear();
			if (cbD2LootCalc_Act.SelectedIndex == 5)
			{
				var zero = new ComboBoxItem();
				zero.Content = "---";
				cbD2LootCalc_Areas.Items.Add(zero);
				dpD2LootCalc_AreaSelect.IsEnabled = false;
			}
			else
			{
				// Keeps only LEVELS rows of this act whose MonLvl1Ex is not "0"; each row key
				// becomes the item's Tag and its LevelName, made readable with "[ms]", becomes the
				// text.
				foreach (var row in D2Data.D2Database.DB.GetList("LEVELS", el => el.Value["act"] == cbD2LootCalc_Act.SelectedIndex.ToString() && el.Value["MonLvl1Ex"] != "0"))
				{
					if (row == "0") continue;
					var cbi = new ComboBoxItem();
					cbi.Content = D2Data.D2Database.DB.GetFriendlyName(D2Data.D2Database.DB.GetRow("LEVELS", row)["LevelName"],"[ms]");
					cbi.Tag = row;
					cbD2LootCalc_Areas.Items.Add(cbi);
					dpD2LootCalc_AreaSelect.IsEnabled = true;
				}
			}
			// Selecting the first entry raises the areas SelectionChanged handler, which refreshes
			// the monster lists for the new area.
			cbD2LootCalc_Areas.SelectedIndex = 0;
		}

		private void cbD2LootCalc_Areas_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			e.Handled = true;
			// Null while the list is being cleared or when it is empty; nothing is refreshed then.
			if (cbD2LootCalc_Areas.SelectedItem == null) return;
			RefreshMonsterLists();
		}

		/// <summary>
		/// Computes the players bonus from the party size and the player count (the count is one
		/// more than the selected index).
		/// </summary>
		private void cbD2LootCalc_PlayersX_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			e.Handled = true;
			// Both controls may not exist yet while the window's XAML is still loading and this
			// handler fires.
			if (cbD2LootCalc_PartySize == null) return;
			if (tbD2LootCalc_PlayersBonus == null) return;
			var minPlayers = cbD2LootCalc_PartySize.SelectedIndex + 1;
			// The division is integer division before the cast, so odd gaps round down; for
			// example party size 1 and 8 players give 1 + 7/2 = 1 + 3 = 4.
			tbD2LootCalc_PlayersBonus.Content = Math.Floor((double)minPlayers + (double)((cbD2LootCalc_PlayersX.SelectedIndex +1  - minPlayers) / 2));
		}

		/// <summary>
		/// Builds one paragraph with a Run for each trimmed string; coloredEl -1 colours every Run,
		/// otherwise only the Run at that index, and tab &gt; 0 right-pads each string to that
		/// width.
		/// </summary>
		private Paragraph FormParagraph2(Color color, int coloredEl, int tab, params String[] strings)
		{
			var paragraph = new Paragraph();
			paragraph.Margin = new Thickness(0);
			var _tab = tab;
			for (var i = 0; i < strings.Length; i++)
			{
				var s = strings[i].Trim();
				if (_tab > 0) s = s.PadRight(_tab);
				Run run = new Run(s);
				if ((coloredEl == -1) || (coloredEl == i)) run.Foreground = new SolidColorBrush(color);
				paragraph.Inlines.Add(run);
			}
			return paragraph;
		}

		private void hlD2PrintLootTable4monster_Click(object sender, RoutedEventArgs e)
		{
			// The link Tag must hold "quality#monstatsRow#monsterLevel"; fewer than three parts
			// throws here.
			var ps = ((sender as Hyperlink).Tag.ToString()).Split('#');
			var _Q = ps[0];
			var _ID = ps[1];
			var _mLvl = ps[2];
			// Maps the quality letter from the Tag to the label printed; a letter not listed
			// throws KeyNotFoundException.
			var _QMap = new Dictionary<String, String>()
			{
				{"o", "REGULAR"},
				{"c", "CHAMPION"},
				{"u", "UNIQUE"},
				{"s", "SUPERUNIQUE"},
				{"b", "BOSS"},
				{"q", "BOSS (QUEST)"},
				{"m", "Minion"}
			};
			rtbD2PrintLootTableTreeOutput.Blocks.Clear();
			rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(Colors.Purple, 1, 32, "Name", D2Data.D2Database.DB.GetFriendlyName(Int32.Parse(D2Data.D2Database.DB.GetRow("MONSTATS", _ID)["NameStr"]))));
			rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(Colors.Purple, 1, 32, "Quality", _QMap[_Q]));
			rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(Colors.Purple, 1, 32, "Level", _mLvl));
			rtbD2PrintLootTableTreeOutput.Blocks.Add(new Paragraph(new Run("-----------------------------------------------")));

			// Picks which TreasureClass column to read: 1 for regular and minion, 2 for champion,
			// 3 for unique, superunique and boss, 4 for quest boss.
			var _cummulativeKey = "1";
			if (_Q == "c") _cummulativeKey = "2";
			if ((_Q == "u") || (_Q == "s") || (_Q == "b")) _cummulativeKey = "3";
			if (_Q == "q") _cummulativeKey = "4";

			// The column name is completed with the suffix for the selected difficulty, giving the
			// monster's base treasure class value.
			var _monsterLastBaseTC = D2Data.D2Database.DB.GetRow("MONSTATS", _ID)["TreasureClass" + _cummulativeKey + _D2DifficultySuffix[cbD2LootCalc_Difficulty.SelectedIndex]];
			if (_monsterLastBaseTC == "0")
			{
				rtbD2PrintLootTableTreeOutput.Blocks.Add(new Paragraph(new Run("NO DROP AT ALL")));
				return;
			}

			var _iBaseTC = Int32.Parse(_monsterLastBaseTC);
			// The value from monstats is reduced by 161 before it is used as a TREASURECLASSEX row
			// index.
			_iBaseTC -= 161;
			rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(Colors.Black, 1, 32, "baseTC (from monstats.bin)", D2Data.D2Database.DB.GetRow("TREASURECLASSEX", _iBaseTC)["treasure class"]));
			var _TCGroup = D2Data.D2Database.DB.GetRow("TREASURECLASSEX", _iBaseTC)["group"];
			var _TCUpgradeName = D2Data.D2Database.DB.GetRow("TREASURECLASSEX", _iBaseTC)["treasure class"];
			var _monsterLevel = Int32.Parse(_mLvl);

			// A TC with group "0" is never upgraded; otherwise the upgrade is sought only when the
			// monster level is above the base TC's level.
			if (_TCGroup != "0")
			{
				var _minLvlDif = 99;
				var _curLvLDif = 0;
				var _curTCLevel = 0;
				if (_monsterLevel > Int32.Parse(D2Data.D2Database.DB.GetRow("TREASURECLASSEX", _iBaseTC)["level"]))
				{
					// Scans every TC in the same group and keeps the one with the highest level
					// not above the monster level; for example with group levels 60, 66 and 72 and
					// monster level 70, 66 wins with a difference of 4.
					foreach (var _tgRow in D2Data.D2Database.DB.GetList("TREASURECLASSEX", row => row.Value["group"] == _TCGroup))
					{
						_curTCLevel = Int32.Parse(D2Data.D2Database.DB.GetRow("TREASURECLASSEX", _tgRow)["level"]);
						if (_curTCLevel > _monsterLevel) continue;
						_curLvLDif = _monsterLevel - _curTCLevel;
						if (_curLvLDif < _minLvlDif) { _minLvlDif = _curLvLDif; _TCUpgradeName = _tgRow; }
					}
				}
			}

			rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(Colors.Purple, 1, 32, "upgradedTC", D2Data.D2Database.DB.GetRow("TREASURECLASSEX", _TCUpgradeName)["treasure class"]));
			rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(Colors.Purple, 1, 32, "playersBonus", tbD2LootCalc_PlayersBonus.Content.ToString()));
			rtbD2PrintLootTableTreeOutput.Blocks.Add(new Paragraph(new Run("-----------------------------------------------")));

			// probs collects, per base item code, the chance it drops at least once; colorFab
			// collects the highest Unique/Set/Rare/Magic values seen anywhere in the tree.
			Dictionary<string, double> probs = new Dictionary<string, double>();
			 Dictionary<string, double> colorFab = new Dictionary<string, double>
              {
                {"unique", 0},
                { "set", 0},
                { "rare", 0},
                { "magic", 0}
              };
			 SimulateDrops(_TCUpgradeName,probs, colorFab);

			var _UniqueProbs = new Dictionary<string, double>();
			var _SetProbs = new Dictionary<string, double>();
			foreach (var iCode in probs.Keys)
			{
				// Splits this base item's drop chance into quality tiers, using the monster level
				// and the collected modifiers.
				var _ItemColorChances = CalculateColorChances(iCode, _monsterLevel, colorFab);

				var _UniqueRaritySum = 0;
				// Only unique items of this base code with lvl strictly below the monster level
				// can drop.
				foreach (var _uRow in D2Data.D2Database.DB.GetList("UNIQUEITEMS", row => row.Value["code"] == iCode && Int32.Parse(row.Value["lvl"]) < _monsterLevel))
				{
					var _rarity = Int32.Parse(D2Data.D2Database.DB.GetRow("UNIQUEITEMS", _uRow)["rarity"]);
					_UniqueRaritySum += _rarity;
					// Stores rarity × unique chance × base chance; the next loop divides by the
					// rarity sum, so each unique gets its rarity-weighted share of the base's
					// unique chance.
					_UniqueProbs[_uRow] = _rarity * _ItemColorChances["unique"] * probs[iCode];
				}
				// Runs the same query a second time, because the sum is only known after the first
				// pass.
				foreach (var _uRow in D2Data.D2Database.DB.GetList("UNIQUEITEMS", row => row.Value["code"] == iCode && Int32.Parse(row.Value["lvl"]) < _monsterLevel))
					_UniqueProbs[_uRow] /= _UniqueRaritySum;

				var _SetRaritySum = 0;
				// Set items get the same two-pass rarity weighting as uniques.
				foreach (var _sRow in D2Data.D2Database.DB.GetList("SETITEMS", row => row.Value["code"] == iCode && Int32.Parse(row.Value["lvl"]) < _monsterLevel))
				{
					var _rarity = Int32.Parse(D2Data.D2Database.DB.GetRow("SETITEMS", _sRow)["rarity"]);
					_SetRaritySum += _rarity;
					_SetProbs[_sRow] = _rarity * _ItemColorChances["set"] * probs[iCode];
				}
				foreach (var _sRow in D2Data.D2Database.DB.GetList("SETITEMS", row => row.Value["code"] == iCode && Int32.Parse(row.Value["lvl"]) < _monsterLevel))
					_SetProbs[_sRow] /= _SetRaritySum;
			}

			if (chbD2LootCalc_ShowItems_Normal.IsChecked == true)
			{
				// Normal listing excludes runes, which have their own checkbox; values are printed
				// as percentages rounded to 5 decimals.
				var _SortedProbs = probs.Where(x => !D2Data.D2Database.DB.IsType(x.Key, "Rune")).OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
				foreach (var k in _SortedProbs.Keys) rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(Colors.Black, 0, 64, D2Data.D2Database.DB.GetFriendlyName(k, "[ms]"), Math.Round(probs[k] * 100, 5).ToString()));
			}

			if (chbD2LootCalc_ShowItems_Unique.IsChecked == true)
			{
				var _SortedProbs = _UniqueProbs.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
				// Uniques and sets are keyed by their own row in UNIQUEITEMS or SETITEMS, not by
				// base code, so their names come from those tables.
				foreach (var k in _SortedProbs.Keys) rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(TQVaultData.Item.GetColor2Rarity("Unique"), 0, 64, D2Data.D2Database.DB.GetFriendlyName(D2Data.D2Database.DB.GetRow("UNIQUEITEMS", k)["name"], "[ms]"), Math.Round(_UniqueProbs[k] * 100, 5).ToString()));
			}

			if (chbD2LootCalc_ShowItems_Set.IsChecked == true)
			{
				var _SortedProbs = _SetProbs.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
				foreach (var k in _SortedProbs.Keys) rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(TQVaultData.Item.GetColor2Rarity("SetItem"), 0, 64, D2Data.D2Database.DB.GetFriendlyName(D2Data.D2Database.DB.GetRow("SETITEMS", k)["name"], "[ms]"), Math.Round(_SetProbs[k] * 100, 5).ToString()));
			}

			if (chbD2LootCalc_ShowItems_Rune.IsChecked == true)
			{
				var _SortedProbs = probs.Where(x => D2Data.D2Database.DB.IsType(x.Key, "Rune")).OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
				foreach (var k in _SortedProbs.Keys) rtbD2PrintLootTableTreeOutput.Blocks.Add(FormParagraph2(Colors.Purple, 0, 64, D2Data.D2Database.DB.GetFriendlyName(k, "[ms]"), Math.Round(probs[k] * 100, 5).ToString()));
			}

		}

		/// <summary>
		/// Starts the recursion at chance 1 and one pick; the accumulated no-drop chance is
		/// discarded.
		/// </summary>
		private void SimulateDrops(string TCName, Dictionary<string, double> probs, Dictionary<string, double> chanceModificators)
		{
			var _NoDropChance = 0d;
			SimulateDropsRec(TCName, 1d, 1, ref _NoDropChance, probs, chanceModificators);
		}

		/// <summary>
		/// Walks one treasure class, adding to probs for base items (keys found in AMW) and
		/// recursing into other entries, which are treated as nested treasure classes.
		/// </summary>
		private void SimulateDropsRec(string TCName, double chance, int totalpicks, ref double chance_nodrop, Dictionary<string, double> probs, Dictionary<string, double> chanceModificators)
		{
			var _Row = D2Data.D2Database.DB.GetRow("TREASURECLASSEX", TCName);

			// picks is unused; totalpicks carries the number of picks multiplied along the path.
			int picks = totalpicks;
			double noDropChance = Int32.Parse(_Row["NoDrop"]);
			// The sign of picks is read again later to choose the mode; its absolute value is the
			// count.
			int i_picks = Math.Abs(Int32.Parse(_Row["picks"]));
			// The total weight is NoDrop plus every ProbN present for N = 1..50.
			double total = noDropChance;
			for (int i = 1; i < 51; i++)
			{
				if (!_Row.ContainsKey("Prob" + i)) continue;
				total += Int32.Parse(_Row["Prob" + i]);
			}
			// Parses the bonus label set by the player-count handler; a non-number throws.
			var playerBonus = Int32.Parse(tbD2LootCalc_PlayersBonus.Content.ToString());

			// With more than one effective player, a picks value of 7 is cut to 6.
			if ((i_picks == 7) && (playerBonus > 1)) i_picks = 6;

			// These maxima accumulate over every TC visited in the whole walk, not only along the
			// current path, so the deepest or any high-valued TC raises them for all items.
			chanceModificators["unique"] = Math.Max(Int32.Parse(_Row["Unique"]), chanceModificators["unique"]);
			chanceModificators["set"] = Math.Max(Int32.Parse(_Row["Set"]), chanceModificators["set"]);
			chanceModificators["rare"] = Math.Max(Int32.Parse(_Row["Rare"]), chanceModificators["rare"]);
			chanceModificators["magic"] = Math.Max(Int32.Parse(_Row["Magic"]), chanceModificators["magic"]);
			// If there are no probabilities assigned, then this treasure class will never be used, so return		

			if (total == 0)
			{ return; }
				else
			{
				// Raises the NoDrop share to the power of the player bonus and rebuilds the NoDrop
				// weight from it; for example NoDrop 100 of total 200 with bonus 2 gives 0.5² =
				// 0.25, a new NoDrop of floor(100 × 0.25 / 0.75) = 33, and a total of 133.
				if (playerBonus > 1)
				{
					var noDrop = noDropChance / total;
					noDrop = Math.Pow(noDrop, playerBonus);
					var _NewTotal = Math.Floor((total - noDropChance) * noDrop / (1 - noDrop));
					total = total - noDropChance + _NewTotal;
					noDropChance = _NewTotal;
				}
			}


			// Add this drop's "no drop" chance
			chance_nodrop += chance * noDropChance / total;

			// If we're re-using the tree this many times, add that to the totalpicks
			if (Int32.Parse(_Row["picks"]) >= 0)
			{
				// Positive picks: every pick rolls independently, so picks multiply down the tree.
				totalpicks *= i_picks;
				for (int i = 1; i < 51; i++)
				{
					if (!_Row.ContainsKey("Item" + i)) continue;
					var item = _Row["Item" + i];
					if (item == "") continue;
					// Only the text before the first comma, with quotes removed, is used as the
					// entry name.
					item = item.Split(',')[0].Replace("\"", "");

					// The entry's share of this TC's weight times the chance of reaching this TC.
					var item_chance = Int32.Parse(_Row["Prob" + i]) / total * chance;
					if (D2Data.D2Database.DB.TableHasKey("AMW", item))
					{
						if (!probs.ContainsKey(item)) probs[item] = (double)0;
						// Chance of at least one hit in totalpicks tries, 1 − (1 − p)^n, added to
						// any chance the item already has from other branches.
						probs[item] += 1 - Math.Pow(1 - item_chance, totalpicks);
					}
					else SimulateDropsRec(item, item_chance, totalpicks, ref chance_nodrop, probs, chanceModificators);
				}
			}
			// Else, recurse into each item group
			else
			{
				// Negative picks: ProbN is a fixed number of picks given to each entry in order,
				// capped by the picks still left, and the loop stops when none remain.
				for (int i = 1; i < 51 && i_picks > 0; i++)
				{
					if (!_Row.ContainsKey("Item" + i)) continue;
					var item = _Row["Item" + i];
					if (item == "") continue;
					item = item.Split(',')[0].Replace("\"", "");

					int subPicks = Int32.Parse(_Row["Prob" + i]);
					if (subPicks > i_picks) subPicks = i_picks;
					i_picks -= subPicks;

					if (D2Data.D2Database.DB.TableHasKey("AMW", item))
					{
						if (!probs.ContainsKey(item)) probs[item] = (double)0;
						// In this mode the parent's chance is used unchanged for each of the
						// entry's picks, not scaled by ProbN.
						probs[item] += 1 - Math.Pow(1 - chance, subPicks * totalpicks);
					}
					else SimulateDropsRec(item, chance, subPicks * totalpicks, ref chance_nodrop, probs, chanceModificators);
				}
			}
		}

		/// <summary>
		/// Returns fractions for unique, set, rare, magic, high, norm and low for one base item.
		/// </summary>
		private Dictionary<string, double> CalculateColorChances(string iIndex, int mLvl, Dictionary<string, double> chanceModificators)
		{
			 Dictionary<string, double> colorFab = new Dictionary<string, double>
              {
                {"unique", 0},
                { "set", 0},
                { "rare", 0},
                { "magic", 0},
                {"high", 0},
                {"norm", 0},
                { "low", 0}
              };

			// The base item's typeIndex selects its ITEMTYPES row, which holds the Normal, Magic
			// and Rare flags.
			var typeIndex = D2Data.D2Database.DB.GetRow("AMW", iIndex)["typeIndex"];

			// If the item is always normal
			var isNormal = D2Data.D2Database.DB.GetRow("ITEMTYPES", typeIndex)["Normal"] == "1";
			// Types flagged Normal always drop as normal quality, so MF and modifiers are skipped.
			if (isNormal) { colorFab["norm"] = 1; return colorFab; }
			// If the item is always magic or always rare
			var isMagic = D2Data.D2Database.DB.GetRow("ITEMTYPES", typeIndex)["Magic"] == "1";
			var isRare = D2Data.D2Database.DB.GetRow("ITEMTYPES", typeIndex)["Rare"] == "1";
			// If there are no unique items that spawn for this item type, default to magic
			if ((isMagic) && (!isRare) && (D2Data.D2Database.DB.GetList("UNIQUEITEMS", row => (row.Value["code"] == iIndex) && (Int32.Parse(row.Value["lvl"]) < mLvl)).Count() == 0))
			{ 
				// Magic-only types with no qualifying unique drop as magic with certainty.
				colorFab["magic"] = 1;
				return colorFab;
			}

			// Calculate the color chances as explained here: http://forums.d2jsp.org/topic.php?t=56552877&f=124
			ApplyMF(iIndex, mLvl, colorFab, chanceModificators);

			// If the item is always magic, convert all color chances to magic
			if (isMagic) { colorFab["magic"] += colorFab["high"] + colorFab["norm"] + colorFab["low"]; colorFab["high"] = 0; colorFab["norm"] = 0; colorFab["low"] = 0; }
			// If the item can't be rare, convert all rare chances to magic
			if (!isRare) { colorFab["magic"] += colorFab["rare"]; colorFab["rare"] = 0; }

			// For magic types the high, normal and low shares move to magic; for types that cannot
			// be rare, the rare share moves to magic.
			return colorFab;
		}

		/// <summary>
		/// Fills the quality chances in fixed order unique, set, rare, magic, high, normal, low;
		/// each takes its fraction of what the earlier tiers left, and low gets the rest, so the
		/// values add to 1.
		/// </summary>
		private void ApplyMF(string iIndex, int mLvl, Dictionary<string, double> chances, Dictionary<string, double> chanceModificators)
		{
			var iLvl = Int32.Parse(D2Data.D2Database.DB.GetRow("AMW", iIndex)["level"]);
			// ITEMRATIO rows are keyed by two digits: "1" if code differs from normcode, then "1"
			// if the item type's class is not "255".
			string Versions = D2Data.D2Database.DB.GetRow("AMW", iIndex)["code"] != D2Data.D2Database.DB.GetRow("AMW", iIndex)["normcode"] ? "1" : "0";
			string typeIndex = D2Data.D2Database.DB.GetRow("AMW", iIndex)["typeIndex"];
			string bitmask1 = D2Data.D2Database.DB.GetRow("ITEMTYPES", typeIndex)["class"] != "255" ? "1" : "0";
			string tierflag = Versions + bitmask1;
			double colorItemBaseChance = 1d;

			Int32.TryParse(tbD2LootCalc_MF.Text, out var mfInput); // пусто или не число: без MF
			double mfLeveledUnique = mfInput;
			double mfLeveledSet = mfInput;
			double mfLeveledRare = mfInput;
			double mfLeveledMagic = mfInput;
			// Above 10 MF, unique, set and rare MF have diminishing returns, while magic MF stays
			// linear; MF 300 gives 136, 187 and 200.
			if (mfInput > 10)
			{
				mfLeveledUnique = Math.Floor((Double)(250f * mfInput / (mfInput + 250)));
				mfLeveledSet = Math.Floor((Double)(500f * mfInput / (mfInput + 500)));
				mfLeveledRare = Math.Floor((Double)(600f * mfInput / (mfInput + 600)));
			}

			var mUnique = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["Unique"]);
			var divUnique = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["UniqueDivisor"]);
			var minUnique = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["UniqueMin"]);
			// The base ratio drops by one step per divisor levels the monster is above the item;
			// for example Unique 400, divisor 1, monster level 85, item level 50 gives 128 × 365 =
			// 46720.
			var muniqueBase = 128 * (mUnique - Math.Floor((double)(mLvl - iLvl) / divUnique));
			// MF divides the ratio by (100 + MF)%, rounded down, and the minimum from the table is
			// then enforced.
			double uChanceBase = Math.Floor(muniqueBase * 100d / (100d + mfLeveledUnique));
			if (uChanceBase < minUnique) uChanceBase = minUnique;
			// The largest Unique value from the TCs lowers the ratio by value/1024; with 983 the
			// 46720 above becomes 46720 − 44849 = 1871.
			uChanceBase -= Math.Floor(uChanceBase * chanceModificators["unique"] / 1024);


			// The roll succeeds with chance 128/ratio, so 1871 gives about 0.068; any ratio of 128
			// or less means certainty.
			if (uChanceBase <= 128)
			{
				chances["unique"] = 1;
			}
			else
			{
				chances["unique"] = 128 / uChanceBase;
			}

			// Later tiers only share what unique did not take.
			colorItemBaseChance -= chances["unique"];


			var mSetBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["Set"]);
			var divSetBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["SetDivisor"]);
			var msetBase = 128 * (mSetBase - Math.Floor((double)(mLvl - iLvl) / divSetBase));
			var minSet = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["SetMin"]);
			double sChanceBase = Math.Floor(msetBase * 100d / (100d + mfLeveledSet));
			

			if (sChanceBase < minSet) sChanceBase = minSet;
			sChanceBase -= Math.Floor(sChanceBase * chanceModificators["set"] / 1024);


			if (sChanceBase <= 128)
			{
				// Set, rare and magic follow the same steps, with their own MF, minimum and
				// modifier, scaled by what is left.
				chances["set"] = colorItemBaseChance;
			}
			else
			{
				chances["set"] = 128 / sChanceBase * colorItemBaseChance;
			}

			colorItemBaseChance -= chances["set"];


			var mRareBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["Rare"]);
			var divRareBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["RareDivisor"]);
			var minRare = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["RareMin"]);
			var mRareModified = 128 * (mRareBase - Math.Floor((double)(mLvl - iLvl) / divRareBase));
			double rChanceBase = Math.Floor(mRareModified * 100d / (100d + mfLeveledRare));

			if (rChanceBase < minRare) rChanceBase = minRare;
			rChanceBase -= Math.Floor(rChanceBase * chanceModificators["rare"] / 1024);

			if (rChanceBase <= 128)
			{
				chances["rare"] = colorItemBaseChance;
			}
			else
			{
				chances["rare"] = 128 / rChanceBase * colorItemBaseChance;
			}
			colorItemBaseChance = colorItemBaseChance - chances["rare"];


			var mMagicBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["Magic"]);
			var divMagicBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["MagicDivisor"]);
			var minMagic = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["MagicMin"]);
			var mMagicModified = 128 * (mMagicBase - Math.Floor((double)(mLvl - iLvl) / divMagicBase));
			double mChanceBase = Math.Floor(mMagicModified * 100d / (100d + mfLeveledMagic));
			if (mChanceBase < minMagic) mChanceBase = minMagic;
			mChanceBase -= Math.Floor(mChanceBase * chanceModificators["magic"] / 1024);

			if (mChanceBase <= 128)
			{
				chances["magic"] = colorItemBaseChance;
			}
			else
			{
				chances["magic"] = 128 / mChanceBase * colorItemBaseChance;
			}

			colorItemBaseChance -= chances["magic"];


			var mHBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["HiQuality"]);
			var divHBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["HiQualityDivisor"]);
			// High and normal quality use neither MF, a minimum nor the TC modifiers.
			var mHMod = 128 * (mHBase - Math.Floor((double)(mLvl - iLvl) / divHBase));

			if (mHMod <= 128)
			{
				chances["high"] = colorItemBaseChance;
			}
			else
			{
				chances["high"] = 128 / mHMod * colorItemBaseChance;
			}

			colorItemBaseChance -= chances["high"];


			var mNBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["Normal"]);
			var divNBase = Int32.Parse(D2Data.D2Database.DB.GetRow("ITEMRATIO", tierflag)["NormalDivisor"]);
			var mNMod = 128 * (mNBase - Math.Floor((double)(mLvl - iLvl) / divNBase));

			if (mNMod <= 128)
			{
				chances["norm"] = colorItemBaseChance;
			}
			else
			{
				chances["norm"] = 128 / mNMod * colorItemBaseChance;
			}

			colorItemBaseChance -= chances["norm"];
			// Low quality takes whatever chance the other tiers left.
			chances["low"] = colorItemBaseChance;
		}

		private void TabItem_LayoutUpdated(object sender, EventArgs e)
		{

		}

		private void TabItem_SizeChanged(object sender, SizeChangedEventArgs e)
		{

		}
		/// <summary>
		/// Collects every variable name starting with LOOTMISC from all LOOTTABLES records and
		/// shows the largest table and item numbers found.
		/// </summary>
		private void butPrintLootTableLootMiscStrings_Click(object sender, RoutedEventArgs e)
		{
			// A SortedList is used so repeated names across records are kept once and listed in
			// order.
			SortedList<String, String> _miscStr = new SortedList<string, string>();
			foreach (var _iRow in TQVaultData.Database.DB.ArzFileCollection.GetKeyList("LOOTTABLES"))
			{
				var _Record = TQVaultData.Database.DB.GetRecordFromFile(_iRow);
				if (_Record == null) { MessageBox.Show("no DBR [" + tbLootCalcPrintLT.Text + "]"); return; }
				foreach (var __r in _Record.variables)
					if (__r.Key.ToUpperInvariant().StartsWith("LOOTMISC"))
						_miscStr[__r.Key] = __r.Key;
			}
			// Joining the pairs prints each as "[key, key]".
			rtbPrintLootTableTreeOutput.AppendText(String.Join(Environment.NewLine, _miscStr));
			var _maxSeq = 0;
			var _maxEl = 0;
			foreach (var __kv in _miscStr)
			{
				var pLoc = __kv.Key.IndexOf("Item", StringComparison.OrdinalIgnoreCase);
				// Assumes names like "lootMisc12Item3": the 8 characters of the prefix are
				// skipped, 12 is read before "Item" and 3 after it; a name without "Item" throws.
				var curSeq = Int32.Parse(__kv.Key.Substring(8, pLoc - 8));
				if (curSeq > _maxSeq) { _maxSeq = curSeq; }
				var curEl = Int32.Parse(__kv.Key.Substring(pLoc + 4));
				if (curEl > _maxEl) { _maxEl = curEl; }
			}
			tbLootCalcLMCount.Text = _maxSeq.ToString();
			tbLootCalcLMICount.Text = _maxEl.ToString();

		}

		private void butPrintLootTableTree_Click(object sender, RoutedEventArgs e)
		{
			rtbPrintLootTableTreeOutput.Text = ""; //очищаем таблицу
			// Starts the tree at 100% chance and print level 0, with no parent parameters.
			LoadDBR(tbLootCalcPrintLT.Text, 100.0f, null, 0);
		}

		/// <summary>
		/// Loads a record and passes it, with the chance, parameters and print level, to the parser
		/// for its Class; classes not matched are ignored.
		/// </summary>
		private void LoadDBR(string dbrID, float parentChance, Dictionary<string, Object> pParams, int printLvl)
		{


			var dbr = TQVaultData.Database.DB.GetRecordFromFile(dbrID);
			if (dbr == null) { MessageBox.Show("no DBR [" + dbrID + "]"); return; }

			var dbrClass = dbr.GetString("Class");

			// Class names are compared in upper case, so letter case in the record does not
			// matter.
			if (dbrClass.ToUpperInvariant() == "MONSTER")
			{
				ParseEnemyDBR(dbr, parentChance, pParams, printLvl);
				return;
			}

			if (dbrClass.ToUpperInvariant() == "LOOTMASTERTABLE")
			{
				ParseMasterTableDBR(dbr, parentChance, pParams, printLvl);
				return;
			}

			if (dbrClass.ToUpperInvariant() == "LEVELTABLE")
			{
				ParseLevelTableDBR(dbr, parentChance, pParams, printLvl);
				return;
			}
			if (dbrClass.ToUpperInvariant() == "LOOTITEMTABLE_DYNWEIGHT")
			{
				ParseDynTableDBR(dbr, parentChance, pParams, printLvl);
				return;
			}

		}
	}
}
