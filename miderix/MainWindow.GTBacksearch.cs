/*
 * Lets the user pick a JSON character export, resolves each skill it names to a skill record in
 * the game database, and lists them in the fd_GTBacksearch_Skills document. Skill ids come from
 * the player's nine class skill trees and from devotion constellations, and go into one dictionary
 * that maps each id to a record path. The lines are then printed sorted by id. Any exception
 * aborts the listing and is shown in a message box.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Markup;

namespace miderix
{
	public partial class MainWindow : Window, IComponentConnector, IStyleConnector
	{
		private void but_GTBacksearch_Skills_Click(object sender, RoutedEventArgs e)
		{
			// Each key is both the field read from the player section and the label for its tree
			// record path.
			Dictionary<string, string> skillTrees = new Dictionary<string, string>();
			skillTrees["skillTree1"] = "records\\skills\\playerclass01\\_classtree_class01.dbr";
			skillTrees["skillTree2"] = "records\\skills\\playerclass02\\_classtree_class02.dbr";
			skillTrees["skillTree3"] = "records\\skills\\playerclass03\\_classtree_class03.dbr";
			skillTrees["skillTree4"] = "records\\skills\\playerclass04\\_classtree_class04.dbr";
			skillTrees["skillTree5"] = "records\\skills\\playerclass05\\_classtree_class05.dbr";
			skillTrees["skillTree6"] = "records\\skills\\playerclass06\\_classtree_class06.dbr";
			skillTrees["skillTree7"] = "records\\skills\\playerclass07\\_classtree_class07.dbr";
			skillTrees["skillTree8"] = "records\\skills\\playerclass08\\_classtree_class08.dbr";
			skillTrees["skillTree9"] = "records\\skills\\playerclass09\\_classtree_class09.dbr";
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			openFileDialog.Filter = "*.*|*.*";
			DialogResult dialogResult = openFileDialog.ShowDialog();
			// The document is cleared before the dialog result is checked, so cancelling also
			// empties it.
			this.fd_GTBacksearch_Skills.Blocks.Clear();
			if (dialogResult == System.Windows.Forms.DialogResult.OK)
			{
				try
				{
					Dictionary<string, string> skills = new Dictionary<string, string>();
					string data = File.ReadAllText(openFileDialog.FileName);
					// Escaped quotes are turned into plain quotes before parsing, so \" in the
					// file becomes ".
					dynamic character = JsonConvert.DeserializeObject(data.Replace("\\\"", "\""));
					foreach (dynamic section in character)
					{
						if (section.Name == "player")
						{
							foreach (string key in skillTrees.Keys)
							{
								TQVaultData.DBRecordCollection treeRecord = TQVaultData.Database.DB.GetRecordFromFile(skillTrees[key], true);
								foreach (dynamic entry in section.Value[key])
								{
									// Only entries whose name starts with SKILLNAME, in any case,
									// count. The entry name is also the field read from the tree
									// record.
									if (!((string)entry.Name).ToUpperInvariant().StartsWith("SKILLNAME"))
									{
										continue;
									}
									// The entry's value becomes the key, so a repeated id keeps
									// only the last path found.
									skills[entry.Value.Value] = treeRecord.GetString(entry.Name, 0);
								}
							}
						}
						if (section.Name == "devotions")
						{
							TQVaultData.DBRecordCollection masterTable = TQVaultData.Database.DB.GetRecordFromFile("records\\ui\\skills\\devotion\\devotion_mastertable.dbr", true);
							foreach (dynamic constellation in section.Value)
							{
								TQVaultData.DBRecordCollection constellationRecord = TQVaultData.Database.DB.GetRecordFromFile(masterTable.GetString("devotionConstellation" + constellation.Name, 0));
								// Sorting the node names ties the nth name in order to
								// devotionButtonN. For example, nodes c, a, b give a to button1, b
								// to button2 and c to button3.
								SortedList<string, string> sortedList = new SortedList<string, string>();
								foreach (dynamic node in constellation.Value.Jd)
								{
									sortedList[node.Name] = "";
								}
								int buttonNumber = 1;
								foreach (string nodeKey in sortedList.Keys)
								{
									skills[nodeKey] = TQVaultData.Database.DB.GetRecordFromFile(constellationRecord.GetString("devotionButton" + buttonNumber++, 0), true).GetString("skillName", 0);
								}
							}
						}
					}
					foreach (KeyValuePair<string, string> skill in skills.OrderBy((KeyValuePair<string, string> x) => x.Key))
					{
						TQVaultData.DBRecordCollection record = TQVaultData.Database.DB.GetRecordFromFile(skill.Value, true);
						// A non-empty petSkillName redirects to that record first. buffSkillName
						// is then checked on whichever record resulted.
						if (record.GetString("petSkillName", 0) != string.Empty)
						{
							record = TQVaultData.Database.DB.GetRecordFromFile(record.GetString("petSkillName", 0), true);
						}
						if (record.GetString("buffSkillName", 0) != string.Empty)
						{
							record = TQVaultData.Database.DB.GetRecordFromFile(record.GetString("buffSkillName", 0), true);
						}
						string displayTag = record.GetString("skillDisplayName", 0);
						// Each line ends with a comma, so the output reads as entries of a JSON
						// object. Quotes in the friendly name become &quot;.
						Paragraph paragraph = new Paragraph(new Run($"\"{skill.Key}\": {{ \"dbr\": \"{skill.Value}\", \"tag\":\"{displayTag}\", \"name\":\"{TQVaultData.Database.DB.GetFriendlyName(displayTag, "[ms]").Replace("\"", "&quot;")}\" }}, "));
						// A zero margin keeps the paragraphs as consecutive lines with no gaps.
						paragraph.Margin = new Thickness(0.0);
						this.fd_GTBacksearch_Skills.Blocks.Add(paragraph);
					}
				}
				catch (Exception ex)
				{
					System.Windows.MessageBox.Show(ex.Message);
				}
			}
		}
	}
}
