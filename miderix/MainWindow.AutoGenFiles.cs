/*
 * Builds item catalogue XML files from tab-separated item tables and JSON string tables that are
 * staged in a local TempGen folder. VerifyAutoGenFiles fills TempGen by copying each source file
 * from the configured install path, or by writing an embedded resource when the file is absent,
 * and then ReadAutoGenFiles records the staged paths and reads three tables into fields.
 * GenerateXML_ReadStart turns enabled unique items into unique.xml. GenerateXML_ReadStartSet does
 * the same for set items, merges both files into Collections/D2-Collection.xml, and then chains
 * into GenerateXML_SetGroups, which writes one entry per set to Filters/D2Sets.xml before calling
 * GenerateItemTags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Xml;
using D2Data;
using Microsoft.Win32;
using NLog;
using miderix.Properties;
using TQVaultData;

namespace miderix
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Stages the ten source tables in TempGen, then loads them through ReadAutoGenFiles; the
        /// path read from tbPath2D2Game decides where the files come from.
        /// </summary>
        private void VerifyAutoGenFiles()
        {
            // When the path contains "ReMoDDeD" nothing is deleted or copied, so ReadAutoGenFiles
            // reads whatever TempGen already holds, and it fails if a needed file is not there.
            if (!tbPath2D2Game.Text.Contains("ReMoDDeD"))
            {
                string excelFolder = tbPath2D2Game.Text + "/data/global/excel/";
                string stringsFolder = tbPath2D2Game.Text + "/data/local/lng/strings/";
                // TempGen is removed with all its contents and created again, so no file from an
                // earlier run can stand in for one that is now missing.
                if (Directory.Exists("TempGen"))
                {
                    Directory.Delete("TempGen", true);
                }
                Directory.CreateDirectory("TempGen");
                (string, bool)[] sourceFiles = new (string, bool)[10]
                {
                    (excelFolder + "armor.txt", false),
                    (excelFolder + "itemtypes.txt", false),
                    (excelFolder + "itemstatcost.txt", false),
                    (stringsFolder + "item-modifiers.json", true),
                    (stringsFolder + "item-names.json", true),
                    (excelFolder + "misc.txt", false),
                    (excelFolder + "sets.txt", false),
                    (excelFolder + "setitems.txt", false),
                    (excelFolder + "uniqueitems.txt", false),
                    (excelFolder + "weapons.txt", false)
                };
                // Collects only file names, not full paths, so the message below lists short names
                // such as "armor.txt".
                List<string> missingFiles = new List<string>();
                for (int i = 0; i < sourceFiles.Length; i++)
                {
                    (string, bool) tuple = sourceFiles[i];
                    string filePath = tuple.Item1;
                    bool isJson = tuple.Item2;
                    // The tuple's bool marks the two JSON string tables, whose embedded resources
                    // are stored as bytes rather than text.
                    if (!File.Exists(filePath))
                    {
                        missingFiles.Add(Path.GetFileName(filePath));
                        if (isJson)
                        {
                            // Resource key is "retail_" plus the file name without extension, with
                            // hyphens turned into underscores; for example, item-names.json maps
                            // to "retail_item_names".
                            File.WriteAllBytes("TempGen/" + Path.GetFileName(filePath), (byte[])Properties.Resources.ResourceManager.GetObject("retail_" + Path.GetFileNameWithoutExtension(filePath).Replace("-", "_")));
                        }
                        else
                        {
                            // Text tables use the file name without extension as it stands, so
                            // armor.txt maps to "retail_armor".
                            File.WriteAllText("TempGen/" + Path.GetFileName(filePath), (string)Properties.Resources.ResourceManager.GetObject("retail_" + Path.GetFileNameWithoutExtension(filePath)));
                        }
                    }
                    else
                    {
                        // A file that exists is copied with overwrite, so the staged copy always
                        // matches the install folder at the time of the call.
                        File.Copy(filePath, "TempGen/" + Path.GetFileName(filePath), true);
                    }
                }
                // The message is shown once, after every file has been staged, and it only informs
                // the user; the generated copies are already written by then.
                if (missingFiles.Count > 0)
                {
                    string message = "Unable to locate the following file(s) needed to complete tagging:\n\n";
                    message = message + string.Join("\n", missingFiles) + "\n\nRetail copies of these files will now be generated for you so the tagging process can finish";
                    MessageBox.Show(message, "Missing Files");
                }
            }
            // Runs in both branches, so the fields below are set even when copying was skipped.
            ReadAutoGenFiles();
        }
        /// <summary>
        /// Must run before any GenerateXML method, because those read the path fields and line
        /// arrays set here. Armor, misc and weapons are read into memory now; the other tables are
        /// stored only as paths and are read when each generator runs.
        /// </summary>
        private void ReadAutoGenFiles()
        {
            uniqueItemsFilePath = "TempGen/uniqueitems.txt";
            setItemsFilePath = "TempGen/setitems.txt";
            setsFilePath = "TempGen/sets.txt";
            armorLines = File.ReadAllLines("TempGen/armor.txt");
            miscLines = File.ReadAllLines("TempGen/misc.txt");
            weaponsLines = File.ReadAllLines("TempGen/weapons.txt");
            itemNamesFilePath = "TempGen/item-names.json";
            itemTypesFilePath = "TempGen/itemtypes.txt";
            // Unlike the other paths, this one points into the Localization folder and is not
            // staged in TempGen.
            englishFilePath = "Localization/english.txt";
            itemStatCostFilePath = "TempGen/itemstatcost.txt";
            itemModifiersFilePath = "TempGen/item-modifiers.json";
        }
        /// <summary>
        /// Writes unique.xml. Each unique row is joined to its base item's type and class through
        /// the item code, given its English name from item-names.json, and then grouped as class,
        /// then type, then item.
        /// </summary>
        private void GenerateXML_ReadStart()
        {
            // CreateRMDTXT runs first, before any table is parsed here.
            CreateRMDTXT();
            Dictionary<string, string> codeToTypeDictionary = new Dictionary<string, string>();
            Dictionary<string, string> codeToItemClassDictionary = new Dictionary<string, string>();
            Dictionary<string, string> UniqueGameName = new Dictionary<string, string>();
            // The three base tables all feed one code-to-type dictionary, and the class dictionary
            // below is labelled by the file each code came from.
            ParseCodeToTypeMappings(armorLines, codeToTypeDictionary);
            ParseCodeToTypeMappings(miscLines, codeToTypeDictionary);
            ParseCodeToTypeMappings(weaponsLines, codeToTypeDictionary);
            PopulateCodeToItemClass(codeToItemClassDictionary, "TempGen/armor.txt", "Armor");
            PopulateCodeToItemClass(codeToItemClassDictionary, "TempGen/misc.txt", "Misc");
            PopulateCodeToItemClass(codeToItemClassDictionary, "TempGen/weapons.txt", "Weapon");
            // These parallel dictionaries share one key, the text in column 0 of each unique row;
            // a repeated key keeps the values of its last enabled row.
            Dictionary<string, int> itemIdDictionary = new Dictionary<string, int>();
            Dictionary<string, string> itemCodeDictionary = new Dictionary<string, string>();
            Dictionary<string, int> levelRequirementDictionary = new Dictionary<string, int>();
            Dictionary<string, string> indexDictionary = new Dictionary<string, string>();
            Dictionary<string, string> itemTypeDictionary = new Dictionary<string, string>();
            Dictionary<string, string> itemClassDictionary = new Dictionary<string, string>();
            string[] lines = File.ReadAllLines(uniqueItemsFilePath);
            if (lines.Length != 0)
            {
                string[] headers = lines[0].Split('\t');
                // Columns are located by exact header text, so renamed or reordered columns still
                // work as long as the header names match.
                int enabledColumnIndex = Array.IndexOf(headers, "enabled");
                int codeColumnIndex = Array.IndexOf(headers, "code");
                int lvlReqColumnIndex = Array.IndexOf(headers, "lvl req");
                int indexColumnIndex = Array.IndexOf(headers, "index");
                // If any of the four headers is missing, no rows are read and unique.xml ends up
                // holding only the root group.
                if (enabledColumnIndex != -1 && codeColumnIndex != -1 && lvlReqColumnIndex != -1 && indexColumnIndex != -1)
                {
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] columns = lines[i].Split('\t');
                        // Only rows whose "enabled" cell is exactly "1" are kept; a row too short
                        // to reach that column is skipped.
                        if (columns.Length > enabledColumnIndex && columns[enabledColumnIndex] == "1")
                        {
                            int keyColumnIndex = 0;
                            string key = columns[keyColumnIndex];
                            // The item id is taken from column 1, right after the key; a
                            // non-numeric value there makes int.Parse throw.
                            itemIdDictionary[key] = int.Parse(columns[keyColumnIndex + 1]);
                            string code = columns[codeColumnIndex];
                            itemCodeDictionary[key] = code;
                            levelRequirementDictionary[key] = int.Parse(columns[lvlReqColumnIndex]);
                            indexDictionary[key] = columns[indexColumnIndex];
                            // A code not found in the base tables yields the type or class "N/A",
                            // which the grouping below treats as a separate group.
                            itemTypeDictionary[key] = (codeToTypeDictionary.ContainsKey(code) ? codeToTypeDictionary[code] : "N/A");
                            itemClassDictionary[key] = (codeToItemClassDictionary.ContainsKey(code) ? codeToItemClassDictionary[code] : "N/A");
                        }
                    }
                }
            }
            string[] itemNamesLines = File.ReadAllLines(itemNamesFilePath);
            List<string> unnamedKeys = new List<string>();
            // Keys in this list get no name entry, so the ContainsKey filter in the query below
            // leaves them out of the output.
            List<string> questItemKeys = new List<string>
            {
                "Amulet of the Viper",
                "Staff of Kings",
                "Horadric Staff",
                "Hell Forge Hammer",
                "KhalimFlail",
                "SuperKhalimFlail"
            };
            foreach (KeyValuePair<string, int> item in itemIdDictionary)
            {
                string key2 = item.Key;
                int value7 = item.Value;
                string enUSLine = string.Empty;
                if (questItemKeys.Contains(key2))
                {
                    continue;
                }
                // Finds the first line that holds the key in double quotes, then takes the next
                // line after it that contains "enUS" as the English entry.
                foreach (string line in itemNamesLines)
                {
                    if (line.Contains("\"" + key2 + "\""))
                    {
                        int lineIndex = Array.IndexOf(itemNamesLines, line);
                        for (int k = lineIndex + 1; k < itemNamesLines.Length; k++)
                        {
                            if (itemNamesLines[k].Contains("enUS"))
                            {
                                enUSLine = itemNamesLines[k];
                                break;
                            }
                        }
                        break;
                    }
                }
                if (!string.IsNullOrWhiteSpace(enUSLine))
                {
                    // The name is read from 14 characters past the start of the "enUS":" marker
                    // (its 8 characters plus 6) up to the next quote-comma pair; a line with no
                    // quote-comma after that point gives "N/A".
                    int nameStart = enUSLine.IndexOf("\"enUS\":\"") + "\"enUS\":\"".Length + 6;
                    int nameEnd = enUSLine.IndexOf("\",", nameStart);
                    if (nameEnd != -1)
                    {
                        string gameName = enUSLine.Substring(nameStart, nameEnd - nameStart);
                        // A name beginning with "ÿc" loses its first three characters, so only the
                        // text after that prefix is kept.
                        if (gameName.StartsWith("ÿc") && gameName.Length >= 3)
                        {
                            gameName = gameName.Substring(3);
                        }
                        UniqueGameName[key2] = gameName;
                    }
                    else
                    {
                        UniqueGameName[key2] = "N/A";
                    }
                }
                else
                {
                    UniqueGameName[key2] = "N/A";
                }
                // Keys are only gathered here and removed after the loop, because a dictionary
                // cannot be changed while it is being enumerated.
                if (UniqueGameName[key2] == "N/A")
                {
                    unnamedKeys.Add(key2);
                }
            }
            // Removing an unnamed key from every dictionary keeps them aligned, so later lookups
            // by key in the query cannot fail.
            foreach (string unnamedKey in unnamedKeys)
            {
                itemIdDictionary.Remove(unnamedKey);
                itemCodeDictionary.Remove(unnamedKey);
                levelRequirementDictionary.Remove(unnamedKey);
                indexDictionary.Remove(unnamedKey);
                itemTypeDictionary.Remove(unnamedKey);
                itemClassDictionary.Remove(unnamedKey);
                UniqueGameName.Remove(unnamedKey);
                questItemKeys.Remove(unnamedKey);
            }
            // GroupBy keeps the order of first appearance, so sorting before grouping puts classes
            // in the order Weapon, Armor, Misc, then any other class; inside each class, types
            // come in ascending order and items in rising level requirement. A class group is
            // named like "Armor-Unique".
            var itemGroups = (from kvp in itemIdDictionary
                         where UniqueGameName.ContainsKey(kvp.Key)
                         orderby GetItemClassOrder(itemClassDictionary[kvp.Key]), itemTypeDictionary[kvp.Key], levelRequirementDictionary[kvp.Key]
                         group kvp by itemClassDictionary[kvp.Key] + "-Unique" into classGroup
                         select new
                         {
                             ItemClass = classGroup.Key,
                             ItemTypes = (from typeItem in classGroup
                                          group typeItem by itemTypeDictionary[typeItem.Key] into typeGroup
                                          select new
                                          {
                                              ItemType = typeGroup.Key,
                                              Items = (from itemKvp in typeGroup
                                                       where UniqueGameName.ContainsKey(itemKvp.Key)
                                                       select new
                                                       {
                                                           ItemIndex = itemKvp.Value,
                                                           InGameName = UniqueGameName[itemKvp.Key],
                                                           LevelRequirement = levelRequirementDictionary[itemKvp.Key]
                                                       }).ToList()
                                          }).ToList()
                         }).ToList();
            // The XML is built as text, so each name is written exactly as it was read.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            stringBuilder.AppendLine("<Group Name=\"Все предметы\">");
            foreach (var classEntry in itemGroups)
            {
                stringBuilder.AppendLine("  <Group Name=\"" + classEntry.ItemClass + "\">");
                foreach (var itemType in classEntry.ItemTypes)
                {
                    // Each type group carries its type in the Index attribute and an empty Name.
                    stringBuilder.AppendLine("    <Group Index=\"" + itemType.ItemType + "\" Name=\"\">");
                    foreach (var itemEntry in itemType.Items)
                    {
                        // Item Index is the numeric id from column 1 of the unique row, not its
                        // row position.
                        stringBuilder.AppendLine($"      <Item Index=\"{itemEntry.ItemIndex}\" Name=\"{itemEntry.InGameName}\" Lvl=\"{itemEntry.LevelRequirement}\" />");
                    }
                    stringBuilder.AppendLine("    </Group>");
                }
                stringBuilder.AppendLine("  </Group>");
            }
            stringBuilder.AppendLine("</Group>");
            // Overwrites unique.xml in the working directory; GenerateXML_ReadStartSet later
            // merges this file.
            File.WriteAllText("unique.xml", stringBuilder.ToString());
        }
        /// <summary>
        /// Builds set.xml from setitems.txt in the same way that unique.xml is built, then merges
        /// both files and generates the set list. It expects unique.xml to be present already.
        /// </summary>
        private void GenerateXML_ReadStartSet()
        {
            Dictionary<string, string> codeToTypeDictionary = new Dictionary<string, string>();
            Dictionary<string, string> codeToItemClassDictionary = new Dictionary<string, string>();
            Dictionary<string, string> UniqueGameName = new Dictionary<string, string>();
            ParseCodeToTypeMappings(armorLines, codeToTypeDictionary);
            ParseCodeToTypeMappings(miscLines, codeToTypeDictionary);
            ParseCodeToTypeMappings(weaponsLines, codeToTypeDictionary);
            PopulateCodeToItemClass(codeToItemClassDictionary, "TempGen/armor.txt", "Armor");
            PopulateCodeToItemClass(codeToItemClassDictionary, "TempGen/misc.txt", "Misc");
            PopulateCodeToItemClass(codeToItemClassDictionary, "TempGen/weapons.txt", "Weapon");
            Dictionary<string, int> itemIdDictionary = new Dictionary<string, int>();
            Dictionary<string, string> itemCodeDictionary = new Dictionary<string, string>();
            Dictionary<string, int> levelRequirementDictionary = new Dictionary<string, int>();
            Dictionary<string, string> indexDictionary = new Dictionary<string, string>();
            Dictionary<string, string> itemTypeDictionary = new Dictionary<string, string>();
            Dictionary<string, string> itemClassDictionary = new Dictionary<string, string>();
            // Rows come from setitems.txt; unlike the unique table, no "enabled" column is checked
            // here.
            string[] lines = File.ReadAllLines(setItemsFilePath);
            if (lines.Length != 0)
            {
                string[] headers = lines[0].Split('\t');
                int itemColumnIndex = Array.IndexOf(headers, "item");
                int lvlReqColumnIndex = Array.IndexOf(headers, "lvl req");
                int indexColumnIndex = Array.IndexOf(headers, "index");
                // Only the item, lvl req and index headers are required; the item code comes from
                // the "item" column instead of "code".
                if (itemColumnIndex != -1 && lvlReqColumnIndex != -1 && indexColumnIndex != -1)
                {
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] columns = lines[i].Split('\t');
                        if (columns.Length != 0)
                        {
                            string indexValue = columns[indexColumnIndex];
                            // Rows whose index cell is exactly "Expansion" are skipped, and every
                            // other row is kept.
                            if (!(indexValue == "Expansion"))
                            {
                                int keyColumnIndex = 0;
                                string key = columns[keyColumnIndex];
                                itemIdDictionary[key] = int.Parse(columns[keyColumnIndex + 1]);
                                string code = columns[itemColumnIndex];
                                itemCodeDictionary[key] = code;
                                levelRequirementDictionary[key] = int.Parse(columns[lvlReqColumnIndex]);
                                indexDictionary[key] = columns[indexColumnIndex];
                                itemTypeDictionary[key] = (codeToTypeDictionary.ContainsKey(code) ? codeToTypeDictionary[code] : "N/A");
                                itemClassDictionary[key] = (codeToItemClassDictionary.ContainsKey(code) ? codeToItemClassDictionary[code] : "N/A");
                                // Writes each accepted code to the console as it is read.
                                Console.WriteLine(code);
                            }
                        }
                    }
                }
            }
            // Name lookup and removal repeat the unique-item steps, with no quest-item exclusion.
            string[] itemNamesLines = File.ReadAllLines(itemNamesFilePath);
            List<string> unnamedKeys = new List<string>();
            foreach (KeyValuePair<string, int> item in itemIdDictionary)
            {
                string key2 = item.Key;
                int value7 = item.Value;
                string enUSLine = string.Empty;
                foreach (string line in itemNamesLines)
                {
                    if (line.Contains("\"" + key2 + "\""))
                    {
                        int lineIndex = Array.IndexOf(itemNamesLines, line);
                        for (int k = lineIndex + 1; k < itemNamesLines.Length; k++)
                        {
                            if (itemNamesLines[k].Contains("enUS"))
                            {
                                enUSLine = itemNamesLines[k];
                                break;
                            }
                        }
                        break;
                    }
                }
                if (!string.IsNullOrWhiteSpace(enUSLine))
                {
                    int nameStart = enUSLine.IndexOf("\"enUS\":\"") + "\"enUS\":\"".Length + 6;
                    int nameEnd = enUSLine.IndexOf("\",", nameStart);
                    if (nameEnd != -1)
                    {
                        string gameName = enUSLine.Substring(nameStart, nameEnd - nameStart);
                        if (gameName.StartsWith("ÿc") && gameName.Length >= 3)
                        {
                            gameName = gameName.Substring(3);
                        }
                        UniqueGameName[key2] = gameName;
                    }
                    else
                    {
                        UniqueGameName[key2] = "N/A";
                    }
                }
                else
                {
                    UniqueGameName[key2] = "N/A";
                }
                if (UniqueGameName[key2] == "N/A")
                {
                    unnamedKeys.Add(key2);
                }
            }
            // After this pass every remaining key has a name, so the query below needs no
            // ContainsKey filter.
            foreach (string unnamedKey in unnamedKeys)
            {
                itemIdDictionary.Remove(unnamedKey);
                itemCodeDictionary.Remove(unnamedKey);
                levelRequirementDictionary.Remove(unnamedKey);
                indexDictionary.Remove(unnamedKey);
                itemTypeDictionary.Remove(unnamedKey);
                itemClassDictionary.Remove(unnamedKey);
                UniqueGameName.Remove(unnamedKey);
            }
            // The set ordering puts Armor first, then Misc, then Weapon; class groups are named
            // like "Armor-SetItem".
            var itemGroups = (from kvp in itemIdDictionary
                         orderby GetItemClassOrderSet(itemClassDictionary[kvp.Key]), itemTypeDictionary[kvp.Key], levelRequirementDictionary[kvp.Key]
                         group kvp by itemClassDictionary[kvp.Key] + "-SetItem" into classGroup
                         select new
                         {
                             ItemClass = classGroup.Key,
                             ItemTypes = (from typeItem in classGroup
                                          group typeItem by itemTypeDictionary[typeItem.Key] into typeGroup
                                          select new
                                          {
                                              ItemType = typeGroup.Key,
                                              Items = (from itemKvp in typeGroup
                                                       select new
                                                       {
                                                           ItemIndex = itemKvp.Value,
                                                           InGameName = UniqueGameName[itemKvp.Key],
                                                           LevelRequirement = levelRequirementDictionary[itemKvp.Key]
                                                       }).ToList()
                                          }).ToList()
                         }).ToList();
            // No XML declaration or root element is written, so set.xml holds only the class
            // groups at two-space indent.
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var classEntry in itemGroups)
            {
                stringBuilder.AppendLine("  <Group Name=\"" + classEntry.ItemClass + "\">");
                foreach (var itemType in classEntry.ItemTypes)
                {
                    stringBuilder.AppendLine("    <Group Index=\"" + itemType.ItemType + "\" Name=\"\">");
                    foreach (var itemEntry in itemType.Items)
                    {
                        stringBuilder.AppendLine($"      <Item Index=\"{itemEntry.ItemIndex}\" Name=\"{itemEntry.InGameName}\" Lvl=\"{itemEntry.LevelRequirement}\" />");
                    }
                    stringBuilder.AppendLine("    </Group>");
                }
                stringBuilder.AppendLine("  </Group>");
            }
            // Both intermediate files are passed to MergeXmlFiles with
            // Collections/D2-Collection.xml as the destination.
            File.WriteAllText("set.xml", stringBuilder.ToString());
            string sourceFile = "unique.xml";
            string sourceFile2 = "set.xml";
            string destinationFile = "Collections/D2-Collection.xml";
            MergeXmlFiles(sourceFile, sourceFile2, destinationFile);
            // Generation continues in a chain: set groups next, then item tags.
            GenerateXML_SetGroups();
        }
        /// <summary>
        /// Writes Filters/D2Sets.xml with one Item element per distinct set name from sets.txt,
        /// giving each set's member count and the level requirement of its first member row in
        /// setitems.txt.
        /// </summary>
        private void GenerateXML_SetGroups()
        {
            string filePath = "Filters/D2Sets.xml";
            Dictionary<string, int> setRowNumbers = new Dictionary<string, int>();
            string[] setsLines = File.ReadAllLines(setsFilePath);
            string[] setItemsLines = File.ReadAllLines(setItemsFilePath);
            string[] setsHeaders = setsLines[0].Split('\t');
            string[] setItemsHeaders = setItemsLines[0].Split('\t');
            int indexColumnIndex = Array.IndexOf(setsHeaders, "index");
            int lvlReqColumnIndex = Array.IndexOf(setItemsHeaders, "lvl req");
            // A missing header is reported on the console, and the method returns without writing
            // the XML or calling GenerateItemTags.
            if (indexColumnIndex == -1)
            {
                Console.WriteLine("Header 'index' not found in the sets file.");
                return;
            }
            if (lvlReqColumnIndex == -1)
            {
                Console.WriteLine("Header 'lvl req' not found in the setitems file.");
                return;
            }
            // Maps each string-table Key to its numeric id; set names are looked up in it to fill
            // NameTag.
            Dictionary<string, int> itemNameIds = LoadItemNamesFromJson(itemNamesFilePath);
            // Here i is the line number in sets.txt, with the header at 0, and it is stored as the
            // set's row number.
            for (int i = 1; i < setsLines.Length; i++)
            {
                string[] columns = setsLines[i].Split('\t');
                if (indexColumnIndex < columns.Length)
                {
                    string setName = columns[indexColumnIndex];
                    // Only the first row for each non-blank name is recorded, and the name
                    // "Expansion" is skipped.
                    if (!string.IsNullOrWhiteSpace(setName) && !setRowNumbers.ContainsKey(setName) && !setName.Equals("Expansion"))
                    {
                        setRowNumbers[setName] = i;
                    }
                }
            }
            // Elements are written in set-name order, sorted with the default string comparer, not
            // in file order.
            var sortedSets = from x in setRowNumbers
                             orderby x.Key
                             select x;
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.AppendChild(xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement rootElement = xmlDocument.CreateElement("Group");
            xmlDocument.AppendChild(rootElement);
            rootElement.SetAttribute("Name", "Все наборы");
            foreach (KeyValuePair<string, int> item in sortedSets)
            {
                // Both helpers read setitems.txt again for each set, matching on its "set" column.
                int setItemCount = CountTargetStringInSetHeader(setItemsFilePath, item.Key);
                string levelRequirement = GetLevelRequirement(setItemsFilePath, item.Key, lvlReqColumnIndex);
                // A set name with no matching Key in the JSON gets NameTag "N/A".
                string nameTag = (itemNameIds.ContainsKey(item.Key) ? itemNameIds[item.Key].ToString() : "N/A");
                XmlElement itemElement = xmlDocument.CreateElement("Item");
                // Index is the row number minus 1, or minus 2 from row 17 on; for example, row 5
                // gives 4, row 16 gives 15, and row 17 gives 15 as well.
                if (item.Value >= 17)
                {
                    itemElement.SetAttribute("Index", (item.Value - 2).ToString());
                }
                else
                {
                    itemElement.SetAttribute("Index", (item.Value - 1).ToString());
                }
                itemElement.SetAttribute("NameTag", nameTag);
                itemElement.SetAttribute("Name", item.Key);
                itemElement.SetAttribute("Rarity", "SetItem");
                // MinLvl and MaxLvl both hold the same single level requirement.
                itemElement.SetAttribute("MinLvl", levelRequirement);
                itemElement.SetAttribute("MaxLvl", levelRequirement);
                itemElement.SetAttribute("Count", setItemCount.ToString());
                rootElement.AppendChild(itemElement);
            }
            // Save overwrites any existing file, and only then does tag generation start.
            xmlDocument.Save(filePath);
            GenerateItemTags();
        }
        /// <summary>
        /// Expects a JSON array of objects, each with "Key" and "id" fields; a repeated Key keeps
        /// the last id.
        /// </summary>
        private Dictionary<string, int> LoadItemNamesFromJson(string filePath)
        {
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            try
            {
                // Any failure, such as a missing file, a non-object element or a non-numeric id,
                // ends the loop; the error goes to the console and the entries read before it are
                // returned.
                Newtonsoft.Json.Linq.JArray jArray = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(filePath));
                foreach (Newtonsoft.Json.Linq.JToken item in jArray)
                {
                    Newtonsoft.Json.Linq.JObject val = (Newtonsoft.Json.Linq.JObject)item;
                    string key = val["Key"].ToString();
                    int id = int.Parse(val["id"].ToString());
                    dictionary[key] = id;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading JSON file '" + filePath + "': " + ex.Message);
            }
            return dictionary;
        }
        /// <summary>
        /// Returns the lvl req cell of the first data row whose "set" cell equals targetString
        /// exactly, or "N/A" when no row matches or reading fails.
        /// </summary>
        private string GetLevelRequirement(string filePath, string targetString, int lvlReqColumnIndex)
        {
            try
            {
                string[] lines = File.ReadAllLines(filePath);
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] columns = lines[i].Split('\t');
                    if (columns.Length <= lvlReqColumnIndex)
                    {
                        continue;
                    }
                    // The "set" column is looked up from the header again for each row; if that
                    // header is absent, the index is -1, the access throws, and the catch returns
                    // "N/A".
                    string setName = columns[Array.IndexOf(lines[0].Split('\t'), "set")];
                    if (!string.IsNullOrWhiteSpace(setName) && setName.Equals(targetString))
                    {
                        return columns[lvlReqColumnIndex];
                    }
                }
                return "N/A";
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading file '" + filePath + "': " + ex.Message);
                return "N/A";
            }
        }
        /// <summary>
        /// Counts the data rows whose "set" cell equals targetString; it returns 0 when the header
        /// is absent or the file cannot be read.
        /// </summary>
        private static int CountTargetStringInSetHeader(string filePath, string targetString)
        {
            try
            {
                string[] lines = File.ReadAllLines(filePath);
                int setColumnIndex = Array.IndexOf(lines[0].Split('\t'), "set");
                if (setColumnIndex == -1)
                {
                    Console.WriteLine("Header 'set' not found in the file.");
                    return 0;
                }
                int count = 0;
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] columns = lines[i].Split('\t');
                    // Rows too short to reach the set column are skipped rather than counted.
                    if (columns.Length <= setColumnIndex)
                    {
                        continue;
                    }
                    string setName = columns[setColumnIndex];
                    // The match is ordinal and case-sensitive, so a set name that differs only in
                    // case counts as a different set.
                    if (!string.IsNullOrWhiteSpace(setName) && setName.Equals(targetString))
                    {
                        count++;
                    }
                }
                return count;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading file '" + filePath + "': " + ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// Sort rank for unique items: Weapon 1, Armor 2, Misc 3, and 4 for any other value,
        /// including "N/A".
        /// </summary>
        private int GetItemClassOrder(string itemClass)
        {
            switch (itemClass)
            {
                case "Weapon":
                    return 1;
                case "Armor":
                    return 2;
                case "Misc":
                    return 3;
                default:
                    return 4;
            }
        }
        /// <summary>
        /// Sort rank for set items, which places Armor before Misc and Weapon; unknown classes
        /// still rank 4.
        /// </summary>
        private int GetItemClassOrderSet(string itemClass)
        {
            switch (itemClass)
            {
                case "Armor":
                    return 1;
                case "Misc":
                    return 2;
                case "Weapon":
                    return 3;
                default:
                    return 4;
            }
        }
        /// <summary>
        /// Buckets items by Class and sorts each bucket by LevelRequirement. List.Sort is not
        /// stable, so items with equal levels may change their relative order.
        /// </summary>
        private static Dictionary<string, List<ItemData>> GroupAndSortItemsSet(List<ItemData> itemDataList)
        {
            Dictionary<string, List<ItemData>> dictionary = new Dictionary<string, List<ItemData>>();
            foreach (ItemData itemData in itemDataList)
            {
                string @class = itemData.Class;
                string type = itemData.Type;
                if (!dictionary.ContainsKey(@class))
                {
                    dictionary[@class] = new List<ItemData>();
                }
                dictionary[@class].Add(itemData);
            }
            foreach (KeyValuePair<string, List<ItemData>> item in dictionary)
            {
                item.Value.Sort((ItemData item1, ItemData item2) => item1.LevelRequirement.CompareTo(item2.LevelRequirement));
            }
            return dictionary;
        }
    }
}
