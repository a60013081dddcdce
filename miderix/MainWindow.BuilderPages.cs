/*
 * When a local character is chosen, its save file is read and wrapped for data binding, and then
 * one builder panel after another is filled from it. Each print routine clears the panels it owns
 * before adding controls, so choosing a new character replaces the earlier display instead of
 * appending to it. Names, icons and records are looked up through DB, and shrine layout comes from
 * an XML file that is loaded once and kept in sQuestXmlFile. In the checklist panels, a ticked and
 * highlighted entry means the character's data contains that database entry; entries the database
 * does not know are appended or reported after the known ones.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using NLog;
using TQVaultData;
using static TQVaultData.Database;
using Path = System.IO.Path;

namespace miderix
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		#region builder routines
		private void cbBuilderLocalCharacters_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Marks the routed event handled so it does not bubble on to parent handlers.
			e.Handled = true;
			// SelectedIndex is -1 when the selection is cleared, and continuing would leave
			// charInfo null.
			if (cbBuilderLocalCharacters.SelectedIndex < 0) return;
			var charInfo = cbBuilderLocalCharacters.SelectedItem as CharacterDescInfo;
			// Read must finish before any section is used, because every print routine below reads
			// from the parsed sections of gdc.
			var gdc = new CGDCFile(charInfo.File);
			gdc.Read();
			// The file goes into the BUILDER_LoadedGDC holder, and the panel's DataContext is set
			// to that holder, so the bindings in dpBuilderCharacterData resolve through it.
			this.BUILDER_LoadedGDC.File = gdc;
			this.dpBuilderCharacterData.DataContext = BUILDER_LoadedGDC;

			// unknown bytes
			var lb = new StringBuilder(gdc.CharacterInfo._RemainderRAWBytes.Length * 2);
			// Each byte becomes two lowercase hex digits and a space, so 0x0A, 0xFF shows as "0a
			// ff ". The capacity of Length*2 is only a starting size, and the builder grows past
			// it.
			foreach (var b in gdc.CharacterInfo._RemainderRAWBytes) lb.AppendFormat("{0:x2} ", b);
			tbBuilder_CharacterInfo_UnknownBytes.Text = lb.ToString();

			// Skills Info
			Builder_PrintSkills(gdc);

			// char inventory
			Builder_PrintInventory(gdc);

			// char stash
			Builder_PrintPersonalStash(gdc);

			// char factions
			Builder_PrintFactions(gdc);

			// char respawn points
			Builder_PrintRespawnPoints(gdc);

			// char teleports
			Builder_PrintTeleports(gdc);
							
			// char markers
			Builder_PrintMarkers(gdc);

			// survival tokens
			Builder_PrintSurvivalModeTokens(gdc);

			// shrines info
			Builder_PrintShrines(gdc);

			// Lore Notes Info
			Builder_PrintLoreNotes(gdc);

			// Tutorial Pages Info
			Builder_PrintTutorialPages(gdc);

			// UI Settings
			Builder_PrintHotSlots(gdc);
		}

		private void Builder_PrintHotSlots(CGDCFile gdc)
		{
			// All six hot slot panels are emptied here because the loop below spreads slots across
			// them by index.
			spBuilder_UISettings_HotSlots10.Children.Clear();
			spBuilder_UISettings_HotSlots11.Children.Clear();
			spBuilder_UISettings_HotSlots21.Children.Clear();
			spBuilder_UISettings_HotSlots20.Children.Clear();
			spBuilder_UISettings_HotSlots30.Children.Clear();
			spBuilder_UISettings_HotSlots31.Children.Clear();

			for (int i = 0; i < gdc.UISettings.HotSlots.Count; i++)
			{
				var slot = gdc.UISettings.HotSlots[i];
				var tooltip = "";
				System.Drawing.Bitmap bitmap = null;
				// Type 2 and type 3 always show fixed health and energy potion icons, type 0
				// resolves a skill record, and type 4 uses the slot's own label and bitmap. Any
				// other type keeps an empty tooltip and a null bitmap, and that pair is still
				// passed on.
				if (slot.type == 2)
				{
					tooltip = DB.GetFriendlyName("tagPotionHealthA01", "[ms]");
					bitmap = DB.LoadBitmap(@"items/misc/potion_healtha01up.tex");
				}
				if (slot.type == 3)
				{
					tooltip = DB.GetFriendlyName("tagPotionEnergyA01", "[ms]");
					bitmap = DB.LoadBitmap(@"items/misc/potion_energya01up.tex");
				}
				if (slot.type == 0 && !string.IsNullOrEmpty(slot.skill))
				{
					var smr = DB.GetRecordFromFile(slot.skill, true);
					var bitmapName = smr.GetString("skillUpBitmapName", 0);
					// When the skill record has no up-bitmap, the buffSkillName record is used
					// instead. Because smr is reassigned, the display name on the next lines also
					// comes from that buff record.
					if (bitmapName == string.Empty)
					{
						smr = DB.GetRecordFromFile(smr.GetString("buffSkillName", 0), true);
						bitmapName = smr.GetString("skillUpBitmapName", 0);
					}
					tooltip = DB.GetFriendlyName(smr.GetString("skillDisplayName", 0), "[ms]");
					bitmap = DB.LoadBitmap(bitmapName);
				}
				if (slot.type == 4)
				{
					tooltip = slot.label;
					bitmap = DB.LoadBitmap(slot.bitmapUp);
				}
				// Slots are placed by position: 0-9 go to panel 10, 10 and 12 to panel 11, 11 and
				// 13 to panel 21, 14-23 to panel 20, 24-33 to panel 30, and 35-36 to panel 31.
				if (i < 10) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots10, bitmap, tooltip);
				else if (i == 10) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots11, bitmap, tooltip);
				else if (i == 12) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots11, bitmap, tooltip);
				else if (i == 11) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots21, bitmap, tooltip);
				else if (i == 13) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots21, bitmap, tooltip);
				else if (i < 24) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots20, bitmap, tooltip);
				else if (i < 34) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots30, bitmap, tooltip);
				else if (i == 35) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots31, bitmap, tooltip);
				else if (i == 36) AddSkillImageToStackPanel(spBuilder_UISettings_HotSlots31, bitmap, tooltip);
			}
		}

		private void Builder_PrintTutorialPages(CGDCFile gdc)
		{
			spBuilder_TutorialPages21.Children.Clear();

			// Maps each page number the character has, as decimal text, to 0. A page is set to 1
			// when a database record matches it, and pages still at 0 are listed at the end.
			var _tutPgLookup = gdc.TutorialPagesList.TutorialPages.ToDictionary(x => x.ToString(), x => 0);
			// Maps friendly name to record key. Add throws ArgumentException if two records
			// resolve to the same friendly name.
			var _mytuts = new Dictionary<string, string>();

			for (var i = 0; i < DB.ArzFileCollection.GetKeyList("TUTORIALPAGES").Count; i++)
			{
				var arecKeyName = DB.ArzFileCollection.GetKeyList("TUTORIALPAGES")[i];
				var rec = DB.GetRecordFromFile(arecKeyName, true);
				// When NuggetArray is set, the text tag is read from the referenced record instead
				// of the listed one.
				if (rec.GetString("NuggetArray", 0) != string.Empty)
					rec = DB.GetRecordFromFile(rec.GetString("NuggetArray", 0), true);
				var FName = DB.GetFriendlyName(rec.GetString("TextTag", 0), "[ms]");
				// If no friendly name is found, the record key is used, so the entry is still
				// shown and sorted.
				if (string.IsNullOrEmpty(FName)) FName = arecKeyName;
				_mytuts.Add(FName, arecKeyName);
			}

			// Sorting the friendly names gives the checklist alphabetical order rather than
			// database order.
			var tutkeys = _mytuts.Keys.ToList();
			tutkeys.Sort();

			var nline = 0;
			foreach (var key in tutkeys)
			{
				var val = _mytuts[key];
				var cb = new CheckBox();
				cb.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
				cb.Height = 34;
				cb.VerticalAlignment = VerticalAlignment.Center;
				// The page number is cut from the record path by trying "\tutorial_pg", then
				// "\tutorial_page", then "\tutorial_p". The shortest pattern must come last
				// because it also matches the longer ones: on "\tutorial_page12_x" it would yield
				// "age12" instead of "12". Each branch expects an underscore after the digits.
				var found = val.IndexOf("\\tutorial_pg", 0, StringComparison.OrdinalIgnoreCase);
				var fndx1 = -1;
				var fndx2 = -1;
				var endx = -1;
				var number = "";
				if (found >= 0)
				{
					// For "\tutorial_pg05_a", the search for "_" starts at the final "g", finds
					// the underscore after "05", and the substring between them is "05".
					endx = val.IndexOf("_", found + 11, StringComparison.OrdinalIgnoreCase);
					number = val.Substring(found + 12, endx - found - 12);
				}

				if (number == "")
				{
					fndx1 = val.IndexOf("\\tutorial_page", 0, StringComparison.OrdinalIgnoreCase);
					if (fndx1 >= 0)
					{
						endx = val.IndexOf("_", fndx1 + 13, StringComparison.OrdinalIgnoreCase);
						number = val.Substring(fndx1 + 14, endx - fndx1 - 14);
					}
				}

				if (number == "")
				{
					fndx2 = val.IndexOf("\\tutorial_p", 0, StringComparison.OrdinalIgnoreCase);
					if (fndx2 >= 0)
					{
						endx = val.IndexOf("_", fndx2 + 10, StringComparison.OrdinalIgnoreCase);
						number = val.Substring(fndx2 + 11, endx - fndx2 - 11);
					}
				}

				if (number != "")
				{
					// uint.Parse throws if the cut text is not all digits.
					if (gdc.TutorialPagesList.TutorialPages.Contains(uint.Parse(number)))
					{
						cb.IsChecked = true;
						cb.SetValue(Control.ForegroundProperty, FindResource("ButtonGoodBrush"));
						// The key here is the text cut from the path, so it matches the
						// uint.ToString key only when the path has no leading zeros. With "05" the
						// indexer adds a new key and the entry "5" stays 0.
						_tutPgLookup[number] = 1;
					}
				}

				// The running number is padded to three characters, so the seventh entry reads "
				// 7. Name (12)".
				cb.Content = (++nline).ToString().PadLeft(3, ' ') + ". " + key + " (" + number + ")";
				cb.ToolTip = val;
				spBuilder_TutorialPages21.Children.Add(cb);
			}

			// Pages stored on the character that matched no record are appended as ticked boxes
			// showing only the raw number, and numbering continues from the known entries.
			foreach (var x in _tutPgLookup.Where(x => x.Value == 0))
			{
				var cb = new CheckBox();
				cb.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
				cb.Height = 34;
				cb.VerticalAlignment = VerticalAlignment.Center;
				cb.IsChecked = true;
				cb.Content = (++nline).ToString().PadLeft(3, ' ') + ". i don't know -) (" + x.Key + ")";
				cb.ToolTip = x.Key;
				spBuilder_TutorialPages21.Children.Add(cb);
			}
		}

		private void Builder_PrintLoreNotes(CGDCFile gdc)
		{
			spBuilder_LoreNotes21.Children.Clear();

			// Groups notes as sub-heading name, then description name, then record path. Assigning
			// by indexer means a repeated description under the same heading keeps only the last
			// path.
			var all = new Dictionary<string, Dictionary<string, string>>();
			for (var i = 0; i < DB.ArzFileCollection.GetKeyList("LORENOTES").Count; i++)
			{
				// Backslashes become forward slashes so that the path used for lookup, tooltip and
				// matching against the character's notes has one form.
				var arecKeyName = DB.ArzFileCollection.GetKeyList("LORENOTES")[i].Replace("\\", "/");
				var rec = DB.GetRecordFromFile(arecKeyName, true);

				var sh = DB.GetFriendlyName(rec.GetString("subHeading", 0), "[ms]");
				if (!all.ContainsKey(sh)) all[sh] = new Dictionary<string, string>();
				all[sh][DB.GetFriendlyName(rec.GetString("description", 0), "[ms]")] = arecKeyName.Replace("\\", "/");
			}

			// ToDictionary throws if the character's list holds the same note twice. Each note
			// starts at 0 and is set to 1 when a database entry matches it.
			var dict = gdc.LoreNotesList.LoreNotes.ToDictionary(x => x.ToString(), x => 0);
			var nline = 0;

			var keylist = all.Keys.ToList();
			keylist.Sort();
			// Headings are sorted and notes are sorted within each heading, so the running number
			// follows display order across all groups.
			foreach (var key in keylist)
			{
				var header = new Label();
				header.Content = key;
				header.SetValue(Control.ForegroundProperty, FindResource("BadBG"));
				spBuilder_LoreNotes21.Children.Add(header);
				var innerlist = all[key].Keys.ToList();
				innerlist.Sort();
				foreach (var innerkey in innerlist)
				{
					var val = all[key][innerkey];
					var cb = new CheckBox();
					cb.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
					cb.Height = 34;
					cb.VerticalAlignment = VerticalAlignment.Center;
					var recunused = DB.GetRecordFromFile(val, true);
					cb.Content = (++nline).ToString().PadLeft(3, ' ') + ". " + innerkey;
					cb.ToolTip = val;
					// The check is an exact string match between the slash-normalised record path
					// and the character's stored note text.
					if (gdc.LoreNotesList.LoreNotes.Contains(val))
					{
						cb.IsChecked = true;
						cb.SetValue(Control.ForegroundProperty, FindResource("ButtonGoodBrush"));
						dict[val] = 1;
					}
					spBuilder_LoreNotes21.Children.Add(cb);
				}
			}

			// One message box appears for each character note that matched no database record, so
			// many unknown notes mean many dialogs.
			foreach (var x in dict.Where(x => x.Value == 0))
				MessageBox.Show("Character LoreNote [" + x.Key + "] NOT FOUND in DictLN");
		}

		private void Builder_PrintShrines(CGDCFile gdc)
		{
			spBuilder_Shrines0.Children.Clear();
			spBuilder_Shrines1.Children.Clear();
			spBuilder_Shrines2.Children.Clear();
			// The XML is read only on first use and then reused. The path is relative to the
			// working directory and depends on the game name.
			if (sQuestXmlFile == null) sQuestXmlFile = XDocument.Load("Mentor\\" + NTQVGameData.GameName + "-SQuests.xml");
			// Each act heading is added to all three difficulty panels, so the three columns stay
			// in step act by act.
			foreach (var xact in sQuestXmlFile.Root.Element("Shrines").Elements("Act"))
			{
				var header = new Label();
				header.Content = translation.QuestTVActHeader + " " + xact.Attribute("Index").Value;
				header.SetValue(Control.ForegroundProperty, FindResource("BadBG"));
				spBuilder_Shrines0.Children.Add(header);

				header = new Label();
				header.Content = translation.QuestTVActHeader + " " + xact.Attribute("Index").Value;
				header.SetValue(Control.ForegroundProperty, FindResource("BadBG"));
				spBuilder_Shrines1.Children.Add(header);

				header = new Label();
				header.Content = translation.QuestTVActHeader + " " + xact.Attribute("Index").Value;
				header.SetValue(Control.ForegroundProperty, FindResource("BadBG"));
				spBuilder_Shrines2.Children.Add(header);

				// List 0 is checked against Normal, 1 against Elite and 2 against Ultimate
				// objectives, and these three indexes decide which column a UID ticks in. The
				// lists do not depend on the act.
				var uidList1 = gdc.ShrinesList.UIDList(0);
				var uidList2 = gdc.ShrinesList.UIDList(1);
				var uidList3 = gdc.ShrinesList.UIDList(2);

				foreach (var xarea in xact.Elements("Shrine"))
				{
					// Every Shrine element must have AreaTag and UID attributes, every Act an
					// Index, and every Objective a Difficulty. A missing one causes a null
					// dereference on .Value.
					var sTag = xarea.Attribute("AreaTag").Value;
					var sUID = xarea.Attribute("UID").Value;

					// A shrine appears in a difficulty's column only if it has an objective for
					// that difficulty, compared case-insensitively. It is ticked only when its UID
					// is in that difficulty's list.
					if (xarea.Elements("Objective").Any(el => el.Attribute("Difficulty").Value.ToUpperInvariant() == "NORMAL".ToUpperInvariant()))
					{
						var cb = new CheckBox();
						cb.Content = DB.GetFriendlyName(sTag, "[ms]");
						cb.ToolTip = sUID;
						cb.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
						if (uidList1.Contains(sUID))
						{
							cb.IsChecked = true;
							cb.SetValue(Control.ForegroundProperty, FindResource("ButtonGoodBrush"));
						}
						spBuilder_Shrines0.Children.Add(cb);
					}

					if (xarea.Elements("Objective").Any(el => el.Attribute("Difficulty").Value.ToUpperInvariant() == "ELITE".ToUpperInvariant()))
					{
						var cb = new CheckBox();
						cb.Content = DB.GetFriendlyName(sTag, "[ms]");
						cb.ToolTip = sUID;
						cb.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
						if (uidList2.Contains(sUID))
						{
							cb.IsChecked = true;
							cb.SetValue(Control.ForegroundProperty, FindResource("ButtonGoodBrush"));
						}
						spBuilder_Shrines1.Children.Add(cb);
					}

					if (xarea.Elements("Objective").Any(el => el.Attribute("Difficulty").Value.ToUpperInvariant() == "ULTIMATE".ToUpperInvariant()))
					{
						var cb = new CheckBox();
						cb.Content = DB.GetFriendlyName(sTag, "[ms]");
						cb.ToolTip = sUID;
						cb.SetValue(Control.ForegroundProperty, FindResource("BlockArchiveBG"));
						if (uidList3.Contains(sUID))
						{
							cb.IsChecked = true;
							cb.SetValue(Control.ForegroundProperty, FindResource("ButtonGoodBrush"));
						}
						spBuilder_Shrines2.Children.Add(cb);
					}
				}
			}
		}

		private void Builder_PrintSurvivalModeTokens(CGDCFile gdc)
		{ 
			spBuilder_SurvivalModeTokens0.Children.Clear();
			// Tokens[0], Tokens[1] and Tokens[2] each feed their own panel, with one text box per
			// token string.
			for(int i=0;i<gdc.SurvivalModeTokens.Tokens[0].Count;i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.SurvivalModeTokens.Tokens[0][i];
				spBuilder_SurvivalModeTokens0.Children.Add(cb);
			}
			
			spBuilder_SurvivalModeTokens1.Children.Clear();
			for (int i = 0; i < gdc.SurvivalModeTokens.Tokens[1].Count; i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.SurvivalModeTokens.Tokens[1][i];
				spBuilder_SurvivalModeTokens1.Children.Add(cb);
			}
			
			spBuilder_SurvivalModeTokens2.Children.Clear();
			for (int i = 0; i < gdc.SurvivalModeTokens.Tokens[2].Count; i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.SurvivalModeTokens.Tokens[2][i];
				spBuilder_SurvivalModeTokens2.Children.Add(cb);
			}
		}

		private void Builder_PrintMarkers(CGDCFile gdc)
		{
			spBuilder_Markers0.Children.Clear();
			// Markers, teleports and respawn points below follow the same pattern: UIDCount(d)
			// sets the loop bound and UIDString(d, i) supplies the text for difficulty column d.
			for (int i = 0; i < gdc.MarkersList.UIDCount(0); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.MarkersList.UIDString(0,i);
				spBuilder_Markers0.Children.Add(cb);
			}

			spBuilder_Markers1.Children.Clear();
			for (int i = 0; i < gdc.MarkersList.UIDCount(1); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.MarkersList.UIDString(1, i);
				spBuilder_Markers1.Children.Add(cb);
			}

			spBuilder_Markers2.Children.Clear();
			for (int i = 0; i < gdc.MarkersList.UIDCount(2); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.MarkersList.UIDString(2, i);
				spBuilder_Markers2.Children.Add(cb);
			}
		}

		private void Builder_PrintTeleports(CGDCFile gdc)
		{
			spBuilder_Teleports0.Children.Clear();
			for (int i = 0; i < gdc.TeleportsList.UIDCount(0); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.TeleportsList.UIDString(0, i);
				spBuilder_Teleports0.Children.Add(cb);
			}

			spBuilder_Teleports1.Children.Clear();
			for (int i = 0; i < gdc.TeleportsList.UIDCount(1); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.TeleportsList.UIDString(1, i);
				spBuilder_Teleports1.Children.Add(cb);
			}

			spBuilder_Teleports2.Children.Clear();
			for (int i = 0; i < gdc.TeleportsList.UIDCount(2); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.TeleportsList.UIDString(2, i);
				spBuilder_Teleports2.Children.Add(cb);
			}
		}

		private void Builder_PrintRespawnPoints(CGDCFile gdc)
		{
			spBuilder_RespawnPoints0.Children.Clear();
			for (int i = 0; i < gdc.RespawnsList.UIDCount(0); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.RespawnsList.UIDString(0, i);
				spBuilder_RespawnPoints0.Children.Add(cb);
			}

			spBuilder_RespawnPoints1.Children.Clear();
			for (int i = 0; i < gdc.RespawnsList.UIDCount(1); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.RespawnsList.UIDString(1, i);
				spBuilder_RespawnPoints1.Children.Add(cb);
			}

			spBuilder_RespawnPoints2.Children.Clear();
			for (int i = 0; i < gdc.RespawnsList.UIDCount(2); i++)
			{
				TextBox cb = new TextBox();
				cb.Text = gdc.RespawnsList.UIDString(2, i);
				spBuilder_RespawnPoints2.Children.Add(cb);
			}
		}

		private void Builder_PrintFactions(CGDCFile gdc)
		{
			spBuilder_Factions30.Children.Clear();
			spBuilder_Factions31.Children.Clear();
			spBuilder_Factions32.Children.Clear();
			spBuilder_Factions33.Children.Clear();
			spBuilder_Factions34.Children.Clear();
			spBuilder_Factions35.Children.Clear();
			// Each faction adds exactly one text box to each of the six column panels, so row i
			// lines up across columns as one faction. The first column is left blank.
			foreach (var faction in gdc.FactionsList.FactionsData)
			{
				TextBox cb = new TextBox();
				cb.Text = "";
				spBuilder_Factions30.Children.Add(cb);


				cb = new TextBox();
				cb.Text = faction.modified.ToString();
				spBuilder_Factions31.Children.Add(cb);

				cb = new TextBox();
				cb.Text = faction.unlocked.ToString();
				spBuilder_Factions32.Children.Add(cb);

				cb = new TextBox();
				cb.Text = faction.value.ToString();
				spBuilder_Factions33.Children.Add(cb);

				cb = new TextBox();
				cb.Text = faction.positiveBoost.ToString();
				spBuilder_Factions34.Children.Add(cb);
			
				cb = new TextBox();
				cb.Text = faction.negativeBoost.ToString();
				spBuilder_Factions35.Children.Add(cb);
			}
		}

		private void Builder_PrintPersonalStash(CGDCFile gdc)
		{
			svBuilder_PersonalStash_Sacks.Children.Clear();
			for (var i = 0; i < gdc.PersonalStash.Sacks.Count(); i++)
			{
				var mygrid = new Grid();
				// Each sack gets its own grid sized from the sack's Width and Height.
				SetStashGridsProperties(mygrid, (int)gdc.PersonalStash.Sacks[i].Width, (int)gdc.PersonalStash.Sacks[i].Height);
				mygrid.Name = "Builder_PersonalStash_Sack" + i.ToString();
				// Tag keeps the sack index so StashGrid_MouseUp can tell which sack was clicked.
				mygrid.Tag = i;
				mygrid.MouseUp += StashGrid_MouseUp;

				mygrid.Children.Clear();
				foreach (var item in gdc.PersonalStash.Sacks[i].Items)
				{
					var citem = new Item();
					// Each stored item is converted into an Item before a canvas for it is added
					// to the sack's grid.
					citem.ParseFromGDStash(item,true);
					CreateItemCanvas(citem, mygrid, 0, 0);
				}

				var myScrollViewer = new ScrollViewer
				{
					CanContentScroll = true,
					VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
					HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
					Content = mygrid
				};

				myScrollViewer.SetValue(DockPanel.DockProperty, Dock.Top);

				// Set the maximum width of the viewbox to be 1.5 times the default width.
				var viewbox = new Viewbox
				{
					Margin = new Thickness(10),
					MaxWidth = mygrid.ColumnDefinitions.Count * cellSize * 1.5,
					Child = myScrollViewer
				};

				// Viewboxes are added in sack order. A grid 8 columns wide gets a maximum width of
				// 12 cell widths.
				svBuilder_PersonalStash_Sacks.Children.Add(viewbox);
			}
		}
		#endregion
	}
}
