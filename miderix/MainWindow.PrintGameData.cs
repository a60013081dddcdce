/*
 * Builds XML catalogs of game data from inside a worker thread class: item classes grouped by
 * kind, item and affix records indexed by name tag, quests grouped into acts, and item attributes
 * grouped by prefix and description. Each method fills the root "Group" element of the XDocument
 * passed in. Records come from Database.DB, or from D2Database.DB when gamedata.GameName is "D2".
 * These methods run off the UI thread, so progress reaches the pb bar through
 * Dispatcher.BeginInvoke, followed by a short Thread.Sleep. Two of the methods end by setting the
 * save button's caption to a file name built from the game name and then making the button
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using D2Data;
using TQVaultData;

namespace miderix
{
	public partial class MainWindow : Window
	{
		private partial class PrintDBThread
		{
			/// <summary>
			/// Groups item classes under fixed main groups and writes one Item per class. xdoc's
			/// root must be a "Group" element, because a null from Element("Group") fails at the
			/// first SetAttributeValue. glist maps each class to a pair of (display name, main
			/// group). Many records of one class collapse into a single entry, and the last record
			/// seen writes it.
			/// </summary>
			private void PrintGameItemtypes(XDocument xdoc)
			{
				string[] sMainGroup = null;
				XElement xml_item = xdoc.Element("Group");
				xml_item.SetAttributeValue("Index", "AllItems");
				xml_item.SetAttributeValue("Name", "Все предметы");
				Dictionary<string, KeyValuePair<string, string>> glist = new Dictionary<string, KeyValuePair<string, string>>();
				List<string> catalog_list = null;
				if (gamedata.GameName == "TQ" || gamedata.GameName == "GD")
				{
					sMainGroup = new string[5]
					{
						"Weapon",
						"Armor",
						"Jewelry",
						"Artifacts/Formulas/Components",
						"Other"
					};
					foreach (KeyValuePair<string, string> it in Database.DB.ArzFileCollection.GetKeyDict("ITEMS"))
					{
						string dbr = it.Key;
						DBRecordCollection record = Database.DB.GetRecordFromFile(dbr, cache: false);
						string itemClass = record.GetString("Class");
						string MainGroup = sMainGroup[4];
						// The checks run in order and do not stop at a match, so the last match
						// wins. A class starting "ArmorJewelry" first matches Armor and is then
						// moved to Jewelry. A class that matches none stays in Other.
						if (itemClass.StartsWith("Weapon"))
						{
							MainGroup = sMainGroup[0];
						}
						if (itemClass.StartsWith("Armor"))
						{
							MainGroup = sMainGroup[1];
						}
						if (itemClass.StartsWith("ArmorJewelry"))
						{
							MainGroup = sMainGroup[2];
						}
						if (itemClass.StartsWith("ItemArtifact"))
						{
							MainGroup = sMainGroup[3];
						}
						if (itemClass.StartsWith("ItemCharm"))
						{
							MainGroup = sMainGroup[3];
						}
						if (itemClass.StartsWith("ItemRelic"))
						{
							MainGroup = sMainGroup[3];
						}
						glist[itemClass] = new KeyValuePair<string, string>(Database.DB.GetFriendlyName(Item.GetItemClassDescTag(itemClass), "[ms]"), MainGroup);
					}
					// Controls belong to the UI thread, so the value is set through its
					// dispatcher. The sleep gives that thread a moment to apply it.
					pb.Dispatcher.BeginInvoke((Action)delegate
					{
						pb.Value = 40.0;
					});
					Thread.Sleep(10);
				}
				if (gamedata.GameName == "D2")
				{
					sMainGroup = new string[4]
					{
						"Weapon",
						"Armor",
						"Misc",
						"Other"
					};
					// For "D2" the main group is the type collection's value. A type whose value
					// is not one of the four names in sMainGroup never gets an Item element below.
					foreach (KeyValuePair<string, string> it2 in D2Database.DB.ItemTypeCollection())
					{
						string genera = D2Database.DB.GetGenera(it2.Key);
						glist[it2.Key] = new KeyValuePair<string, string>(D2Database.DB.GetFriendlyName(it2.Key, genera), it2.Value);
					}
				}
				// Sorting makes the items inside each main group appear in key order.
				catalog_list = glist.Keys.ToList();
				catalog_list.Sort();
				pb.Dispatcher.BeginInvoke((Action)delegate
				{
					pb.Value = 50.0;
				});
				Thread.Sleep(10);
				int i = 0;
				// Each main group scans the whole sorted key list, so the work grows as groups
				// times classes.
				foreach (string curMainGroup in sMainGroup)
				{
					XElement item = new XElement("Group", new XAttribute("Index", curMainGroup), new XAttribute("Name", curMainGroup));
					xml_item.Add(item);
					foreach (string ikey in catalog_list)
					{
						if (glist[ikey].Value != curMainGroup)
						{
							continue;
						}
						XElement arg = new XElement("Item", new XAttribute("Index", ikey), new XAttribute("Name", (glist[ikey].Key != null) ? glist[ikey].Key : ""));
						item.Add(arg);
						// i++ runs inside the delegate on the UI thread, so it counts completed
						// updates there. With 200 classes, the 100th update shows 50 + 50*99/200 =
						// 74.75. The 10 ms sleep per item adds at least 2 seconds for 200 classes.
						pb.Dispatcher.BeginInvoke((Action)delegate
						{
							pb.Value = 50.0 + 50.0 * i++ / catalog_list.Count;
						});
						Thread.Sleep(10);
					}
				}
			}

			/// <summary>
			/// Builds a reverse index from item name tags to the records that use them, then from
			/// affix randomizer names to affix records. Both tags are upper-cased, so the grouping
			/// ignores case.
			/// </summary>
			private void PrintGTItemsDescList(XDocument xdoc)
			{
				XElement m_xml_item = xdoc.Element("Group");
				m_xml_item.SetAttributeValue("Name", "Все описания");
				int i = 0;
				foreach (KeyValuePair<string, string> it in Database.DB.ArzFileCollection.GetKeyDict("ITEMS"))
				{
					string dbr = it.Key;
					DBRecordCollection record = Database.DB.GetRecordFromFile(dbr, cache: false);
					string itemNameTag = record.GetString("itemNameTag").ToUpperInvariant();
					// Records with no name tag are skipped and are not counted in i.
					if (!(itemNameTag == ""))
					{
						XElement item = null;
						// Finding an existing ItemTag scans every child, so cost grows with the
						// number of distinct tags. Count() and First() each run the query again.
						IEnumerable<XElement> list = from e in m_xml_item.Elements("ItemTag")
							where (string)e.Attribute("Name") == itemNameTag
							select e;
						if (list.Count() == 0)
						{
							item = new XElement("ItemTag", new XAttribute("Name", itemNameTag));
							m_xml_item.Add(item);
						}
						else
						{
							item = list.First();
						}
						string itemStyleTag = record.GetString("itemStyleTag").ToUpperInvariant();
						int itemLevel = record.GetInt32("itemLevel");
						XElement node = new XElement("Item", new XAttribute("Style", itemStyleTag));
						node.Add(new XAttribute("Level", itemLevel));
						node.Add(new XAttribute("ID", dbr));
						item.Add(node);
						i++;
						// Progress is posted every 500 tagged items against the total record
						// count. The bar reaches 50 only if every record has a tag: with 3000
						// records of which 1500 are tagged, the last update shows 25. The delegate
						// reads i when it runs, not when it is queued.
						if (i % 500 == 0)
						{
							pb.Dispatcher.BeginInvoke((Action)delegate
							{
								pb.Value = 50.0 * i / Database.DB.ArzFileCollection.GetKeyDict("ITEMS").Count;
							});
							Thread.Sleep(10);
						}
					}
				}
				// i restarts so the affix phase maps its own count onto the 50 to 100 range.
				i = 0;
				foreach (string akey in Database.DB.ArzFileCollection.GetKeyList("AFFIXES"))
				{
					DBRecordCollection affixRecord = Database.DB.GetRecordFromFile(akey, cache: false);
					string affixTag = affixRecord.GetString("lootRandomizerName").ToUpperInvariant();
					// Affixes with no randomizer name are left out and are not counted.
					if (affixTag == "")
					{
						continue;
					}
					int levelRequirement = affixRecord.GetInt32("levelRequirement");
					XElement item2 = null;
					IEnumerable<XElement> list2 = from e in m_xml_item.Elements("AffixTag")
						where (string)e.Attribute("Name") == affixTag
						select e;
					if (list2.Count() == 0)
					{
						item2 = new XElement("AffixTag", new XAttribute("Name", affixTag));
						m_xml_item.Add(item2);
					}
					else
					{
						item2 = list2.First();
					}
					XElement arg = new XElement("Affix", new XAttribute("ID", akey));
					arg.Add(new XAttribute("Level", levelRequirement));
					item2.Add(arg);
					i++;
					if (i % 500 == 0)
					{
						pb.Dispatcher.BeginInvoke((Action)delegate
						{
							pb.Value = 50.0 + 50.0 * i / Database.DB.ArzFileCollection.GetKeyList("AFFIXES").Count;
						});
						Thread.Sleep(10);
					}
				}
				// ButtonSaveToCollectionFileText is a format string whose placeholder receives the
				// file name, e.g. "GD-backsearch.xml" when GameName is "GD".
				string buttonSaveText = string.Format(_translation.ButtonSaveToCollectionFileText, gamedata.GameName + "-backsearch.xml");
				_doneAndSaveButton.Dispatcher.BeginInvoke((Action)delegate
				{
					_doneAndSaveButton.Content = buttonSaveText;
				});
				// Both updates go through the same dispatcher at the same priority, so the caption
				// is set before the button is shown.
				_doneAndSaveButton.Dispatcher.BeginInvoke((Action)delegate
				{
					_doneAndSaveButton.Visibility = Visibility.Visible;
				});
			}

			/// <summary>
			/// Groups quests into Act elements keyed by their dir value plus an optional one-letter
			/// suffix, which splits some areas into several acts.
			/// </summary>
			private void PrintQuests2(XDocument xdoc)
			{
				Dictionary<string, XElement> actDict = new Dictionary<string, XElement>();
				// A dir value's position in this array, plus one, gives its act number.
				string[] sActList = new string[7]
				{
					"",
					"GDAREAB",
					"GDAREAC",
					"GDAREAD",
					"GDAREAE",
					"GDAREAF",
					"GDAREAG"
				};
				XElement m_xml_item = xdoc.Element("Group");
				m_xml_item.SetAttributeValue("Name", "Все квесты");
				pb.Dispatcher.BeginInvoke((Action)delegate
				{
					pb.Value = 10.0;
				});
				Thread.Sleep(10);
				int i = 0;
				foreach (string questId in Database.DB.Quests.Keys)
				{
					Dictionary<string, string> q = Database.DB.Quests[questId];
					string uid = "";
					// Each later test may override an earlier one. A quest that matches none keeps
					// an empty suffix and lands in the plain act for its dir.
					if (q["dir"] == "GDAREAC" && q["file"].StartsWith("SQ_NECROS"))
					{
						uid = "a";
					}
					if (q["dir"] == "GDAREAC" && q["file"].StartsWith("SQ_ZEALOTS"))
					{
						uid = "b";
					}
					if (q["dir"] == "GDAREAD" && q["file"].StartsWith("SQ_EXILE"))
					{
						uid = "a";
					}
					if (q["dir"] == "GDAREAE" && q["file"].StartsWith("SQ_WENDIGOCULT"))
					{
						uid = "a";
					}
					// Substring(6, 1) tests the seventh character, so a file starting "MQ_B" gets
					// suffix "a" only when that character is an underscore.
					if (q["dir"] == "GDAREAG" && q["file"].StartsWith("MQ_B") && q["file"].Substring(6, 1) == "_")
					{
						uid = "a";
					}
					if (q["dir"] == "GDAREAG" && q["file"].StartsWith("MQ_D") && q["file"].Substring(6, 1) == "_")
					{
						uid = "b";
					}
					if (q["dir"] == "GDAREAG" && q["file"].StartsWith("MQ_S") && q["file"].Substring(6, 1) == "_")
					{
						uid = "c";
					}
					if (q["dir"] == "GDAREAG" && q["file"].StartsWith("SQ_BYSMIEL_"))
					{
						uid = "a";
					}
					if (q["dir"] == "GDAREAG" && q["file"].StartsWith("SQ_DREEG_"))
					{
						uid = "b";
					}
					if (q["dir"] == "GDAREAG" && q["file"].StartsWith("SQ_SOLAEL_"))
					{
						uid = "c";
					}
					if (q["dir"] == "GDAREAG" && q["file"].StartsWith("SQ_ENDLESSDUNGEON_"))
					{
						uid = "d";
					}
					// A dir of "GDAREAC" sits at index 2 and yields "3", while a dir missing from
					// sActList gives IndexOf -1 and so "0". With suffix "a", that quest goes to
					// the act keyed "GDAREACa", named "Act 3a".
					string actNum = (Array.IndexOf(sActList, q["dir"]) + 1).ToString();
					XElement arg = new XElement("Quest", new XAttribute("ID", questId), new XAttribute("File", q["file"]), new XAttribute("Group", q["group"]), new XAttribute("Name", q["name"]));
					if (!actDict.ContainsKey(q["dir"] + uid))
					{
						actDict[q["dir"] + uid] = new XElement("Act", new XAttribute("Index", actNum + uid), new XAttribute("Name", "Act " + actNum + uid));
					}
					actDict[q["dir"] + uid].Add(arg);
					pb.Dispatcher.BeginInvoke((Action)delegate
					{
						// Over all quests the bar moves from 10 toward 60, pausing 10 ms per
						// quest.
						pb.Value = 10.0 + 50.0 * i++ / Database.DB.Quests.Count;
					});
					Thread.Sleep(10);
				}
				// Every key starts with the empty first entry of sActList, so this first pass adds
				// all acts ordered by key and nulls their entries. Later passes meet only null
				// values, which XContainer.Add ignores.
				foreach (string act in sActList)
				{
					foreach (string actKey in actDict.Keys.ToList().Where((string x) => x.ToUpperInvariant().StartsWith(act.ToUpperInvariant())).OrderBy<string, string>((string x) => x)
						.ToList())
					{
						m_xml_item.Add(actDict[actKey]);
						// The null marks the act as already added. Keys are enumerated from a
						// copied list, so changing actDict here does not disturb the loop.
						actDict[actKey] = null;
					}
				}
				// Adds any act whose entry is still non-null.
				foreach (KeyValuePair<string, XElement> it2 in actDict)
				{
					if (it2.Value != null)
					{
						m_xml_item.Add(it2.Value);
					}
				}
				string buttonSaveText = string.Format(_translation.ButtonSaveToCollectionFileText, gamedata.GameName + "-MQuests.xml");
				_doneAndSaveButton.Dispatcher.BeginInvoke((Action)delegate
				{
					_doneAndSaveButton.Content = buttonSaveText;
				});
				_doneAndSaveButton.Dispatcher.BeginInvoke((Action)delegate
				{
					_doneAndSaveButton.Visibility = Visibility.Visible;
				});
			}

			/// <summary>
			/// Collects every variable name found in item records. Each name gets a main group from
			/// its prefix and a subgroup from its cleaned effect text, and is written as nested
			/// Group and Item elements. Only "TQ" and "GD" produce output.
			/// </summary>
			private void PrintGameItemAttributesGDS(XDocument xdoc)
			{
				if (gamedata.GameName == "TQ" || gamedata.GameName == "GD")
				{
					string[] sMainGroupList = new string[12]
					{
						"shield",
						"character",
						"defensive",
						"defensiveSlow",
						"item",
						"offensive",
						"offensiveSlow",
						"retaliation",
						"retaliationSlow",
						"skill",
						"Requirement",
						"other"
					};
					XElement m_xml_item = xdoc.Element("Group");
					m_xml_item.SetAttributeValue("Name", "Все аттрибуты");
					int i = 0;
					Dictionary<string, KeyValuePair<string, string>> attrGroupDict = new Dictionary<string, KeyValuePair<string, string>>();
					foreach (KeyValuePair<string, string> it in Database.DB.ArzFileCollection.GetKeyDict("ITEMS"))
					{
						string dbr = it.Key;
						DBRecordCollection record = Database.DB.GetRecordFromFile(dbr, cache: false);
						foreach (KeyValuePair<string, Variable> kvpVar in record.variables)
						{
							string curMainGroup = "other";
							// Names are compared against upper-cased group names, and the last
							// match is kept. So a name starting "DEFENSIVESLOW" ends in
							// defensiveSlow, because that entry comes after defensive.
							foreach (string mainGroup in sMainGroupList)
							{
								if (kvpVar.Key.StartsWith(mainGroup.ToUpperInvariant()))
								{
									curMainGroup = mainGroup;
								}
							}
							// A name ending in REQUIREMENT goes to Requirement whatever its
							// prefix.
							if (kvpVar.Key.EndsWith("Requirement".ToUpperInvariant()))
							{
								curMainGroup = "Requirement";
							}
							string desc = kvpVar.Key;
							ItemAttributesData ida = ItemAttributes.GetAttributeData(kvpVar.Key);
							// Attributes with no data go to "UNKNOWN group", which is not in
							// sMainGroupList, so they are counted but never written.
							if (ida == null)
							{
								desc = "UNKNOWN attribute";
								curMainGroup = "UNKNOWN group";
							}
							else
							{
								desc = ida.Effect;
							}
							if (desc != null)
							{
								// The lazy pattern removes each brace pair and its content
								// separately, so "{0} Damage to {1}" becomes "Damage to" after
								// trimming.
								desc = Regex.Replace(desc, "\\{(.*?)\\}", "");
								desc = desc.Trim();
							}
							// A name seen in many records keeps the description and group from the
							// last record processed.
							attrGroupDict[kvpVar.Key] = new KeyValuePair<string, string>((desc != null) ? desc : "", curMainGroup);
						}
						i++;
						// Every 100 records the bar moves across 10 to 100. After the loop it is
						// set back to 40 and then 50 for the writing phase.
						if (i % 100 == 0)
						{
							pb.Dispatcher.BeginInvoke((Action)delegate
							{
								pb.Value = 10.0 + 90.0 * i / Database.DB.ArzFileCollection.GetKeyDict("ITEMS").Count;
							});
							Thread.Sleep(10);
						}
					}
					pb.Dispatcher.BeginInvoke((Action)delegate
					{
						pb.Value = 40.0;
					});
					Thread.Sleep(10);
					List<string> catalog_list = attrGroupDict.Keys.ToList();
					catalog_list.Sort();
					pb.Dispatcher.BeginInvoke((Action)delegate
					{
						pb.Value = 50.0;
					});
					Thread.Sleep(10);
					i = 0;
					foreach (string curMainGroup in sMainGroupList)
					{
						XElement item = new XElement("Group", new XAttribute("Index", curMainGroup), new XAttribute("Name", curMainGroup));
						m_xml_item.Add(item);
						// This query is deferred, so it runs again over the whole dictionary each
						// time it is enumerated, here and once for each subgroup below.
						IEnumerable<KeyValuePair<string, KeyValuePair<string, string>>> list = from at in attrGroupDict
							where at.Value.Value == curMainGroup
							select at;
						List<string> catalogs = new List<string>();
						foreach (KeyValuePair<string, string> it2 in list.ToDictionary((KeyValuePair<string, KeyValuePair<string, string>> l) => l.Key, (KeyValuePair<string, KeyValuePair<string, string>> l) => l.Value.Key))
						{
							// Each distinct description is kept once and becomes a subgroup. An
							// empty description is named "other" but keeps an empty Index.
							if (!catalogs.Contains(it2.Value))
							{
								catalogs.Add(it2.Value);
							}
						}
						foreach (string m_catalog in catalogs)
						{
							XElement m_el = new XElement("Group", new XAttribute("Index", m_catalog), new XAttribute("Name", (m_catalog != "") ? m_catalog : "other"));
							item.Add(m_el);
							foreach (KeyValuePair<string, KeyValuePair<string, string>> it3 in from at in list
								where at.Value.Value == curMainGroup && at.Value.Key == m_catalog
								select at)
							{
								XElement arg = new XElement("Item", new XAttribute("Index", it3.Key), new XAttribute("Name", it3.Key));
								m_el.Add(arg);
								i++;
								if (i % 100 == 0)
								{
									pb.Dispatcher.BeginInvoke((Action)delegate
									{
										// The divisor counts every collected name, including
										// unknown ones that are never written, so when unknown
										// names exist the bar stops short of 100.
										pb.Value = 50.0 + 50.0 * i / catalog_list.Count;
									});
									Thread.Sleep(10);
								}
							}
						}
					}
				}
				if (gamedata.GameName == "D2")
				{
				}
			}
		}

		/// <summary>
		/// Plain mutable property holder with no logic of its own.
		/// </summary>
		public class ItemData
		{
			public int Index { get; set; }

			public string Name { get; set; }

			public string Code { get; set; }

			public int LevelRequirement { get; set; }

			public string Type { get; set; }

			public string Class { get; set; }

			public string InGameName { get; set; }
		}
	}
}
