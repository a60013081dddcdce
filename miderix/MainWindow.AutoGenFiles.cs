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
        private void VerifyAutoGenFiles()
        {
            if (!tbPath2D2Game.Text.Contains("ReMoDDeD"))
            {
                string text = tbPath2D2Game.Text + "/data/global/excel/";
                string text2 = tbPath2D2Game.Text + "/data/local/lng/strings/";
                if (Directory.Exists("TempGen"))
                {
                    Directory.Delete("TempGen", true);
                }
                Directory.CreateDirectory("TempGen");
                (string, bool)[] array = new (string, bool)[10]
                {
                    (text + "armor.txt", false),
                    (text + "itemtypes.txt", false),
                    (text + "itemstatcost.txt", false),
                    (text2 + "item-modifiers.json", true),
                    (text2 + "item-names.json", true),
                    (text + "misc.txt", false),
                    (text + "sets.txt", false),
                    (text + "setitems.txt", false),
                    (text + "uniqueitems.txt", false),
                    (text + "weapons.txt", false)
                };
                List<string> list = new List<string>();
                (string, bool)[] array2 = array;
                for (int i = 0; i < array2.Length; i++)
                {
                    (string, bool) tuple = array2[i];
                    string item = tuple.Item1;
                    bool item2 = tuple.Item2;
                    if (!File.Exists(item))
                    {
                        list.Add(Path.GetFileName(item));
                        if (item2)
                        {
                            File.WriteAllBytes("TempGen/" + Path.GetFileName(item), (byte[])Properties.Resources.ResourceManager.GetObject("retail_" + Path.GetFileNameWithoutExtension(item).Replace("-", "_")));
                        }
                        else
                        {
                            File.WriteAllText("TempGen/" + Path.GetFileName(item), (string)Properties.Resources.ResourceManager.GetObject("retail_" + Path.GetFileNameWithoutExtension(item)));
                        }
                    }
                    else
                    {
                        File.Copy(item, "TempGen/" + Path.GetFileName(item), true);
                    }
                }
                if (list.Count > 0)
                {
                    string text3 = "Unable to locate the following file(s) needed to complete tagging:\n\n";
                    text3 = text3 + string.Join("\n", list) + "\n\nRetail copies of these files will now be generated for you so the tagging process can finish";
                    MessageBox.Show(text3, "Missing Files");
                }
            }
            ReadAutoGenFiles();
        }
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
            englishFilePath = "Localization/english.txt";
            itemStatCostFilePath = "TempGen/itemstatcost.txt";
            itemModifiersFilePath = "TempGen/item-modifiers.json";
        }
        private void GenerateXML_ReadStart()
        {
            CreateRMDTXT();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
            Dictionary<string, string> UniqueGameName = new Dictionary<string, string>();
            ParseCodeToTypeMappings(armorLines, dictionary);
            ParseCodeToTypeMappings(miscLines, dictionary);
            ParseCodeToTypeMappings(weaponsLines, dictionary);
            PopulateCodeToItemClass(dictionary2, "TempGen/armor.txt", "Armor");
            PopulateCodeToItemClass(dictionary2, "TempGen/misc.txt", "Misc");
            PopulateCodeToItemClass(dictionary2, "TempGen/weapons.txt", "Weapon");
            Dictionary<string, int> dictionary3 = new Dictionary<string, int>();
            Dictionary<string, string> dictionary4 = new Dictionary<string, string>();
            Dictionary<string, int> levelRequirementDictionary = new Dictionary<string, int>();
            Dictionary<string, string> dictionary5 = new Dictionary<string, string>();
            Dictionary<string, string> itemTypeDictionary = new Dictionary<string, string>();
            Dictionary<string, string> itemClassDictionary = new Dictionary<string, string>();
            string[] array = File.ReadAllLines(uniqueItemsFilePath);
            if (array.Length != 0)
            {
                string[] array2 = array[0].Split('\t');
                int num = Array.IndexOf(array2, "enabled");
                int num2 = Array.IndexOf(array2, "code");
                int num3 = Array.IndexOf(array2, "lvl req");
                int num4 = Array.IndexOf(array2, "index");
                if (num != -1 && num2 != -1 && num3 != -1 && num4 != -1)
                {
                    for (int i = 1; i < array.Length; i++)
                    {
                        string[] array3 = array[i].Split('\t');
                        if (array3.Length > num && array3[num] == "1")
                        {
                            int num5 = 0;
                            string key = array3[num5];
                            int value = int.Parse(array3[num5 + 1]);
                            dictionary3[key] = value;
                            string value2 = array3[num2];
                            dictionary4[key] = value2;
                            int value3 = int.Parse(array3[num3]);
                            levelRequirementDictionary[key] = value3;
                            string value4 = array3[num4];
                            dictionary5[key] = value4;
                            string value5 = (dictionary.ContainsKey(value2) ? dictionary[value2] : "N/A");
                            itemTypeDictionary[key] = value5;
                            string value6 = (dictionary2.ContainsKey(value2) ? dictionary2[value2] : "N/A");
                            itemClassDictionary[key] = value6;
                        }
                    }
                }
            }
            string[] array4 = File.ReadAllLines(itemNamesFilePath);
            List<string> list = new List<string>();
            List<string> list2 = new List<string>
            {
                "Amulet of the Viper",
                "Staff of Kings",
                "Horadric Staff",
                "Hell Forge Hammer",
                "KhalimFlail",
                "SuperKhalimFlail"
            };
            foreach (KeyValuePair<string, int> item in dictionary3)
            {
                string key2 = item.Key;
                int value7 = item.Value;
                string text = string.Empty;
                if (list2.Contains(key2))
                {
                    continue;
                }
                string[] array5 = array4;
                foreach (string text2 in array5)
                {
                    if (text2.Contains("\"" + key2 + "\""))
                    {
                        int num6 = Array.IndexOf(array4, text2);
                        for (int k = num6 + 1; k < array4.Length; k++)
                        {
                            if (array4[k].Contains("enUS"))
                            {
                                text = array4[k];
                                break;
                            }
                        }
                        break;
                    }
                }
                if (!string.IsNullOrWhiteSpace(text))
                {
                    int num7 = text.IndexOf("\"enUS\":\"") + "\"enUS\":\"".Length + 6;
                    int num8 = text.IndexOf("\",", num7);
                    if (num8 != -1)
                    {
                        string text3 = text.Substring(num7, num8 - num7);
                        if (text3.StartsWith("ÿc") && text3.Length >= 3)
                        {
                            text3 = text3.Substring(3);
                        }
                        UniqueGameName[key2] = text3;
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
                    list.Add(key2);
                }
            }
            foreach (string item2 in list)
            {
                dictionary3.Remove(item2);
                dictionary4.Remove(item2);
                levelRequirementDictionary.Remove(item2);
                dictionary5.Remove(item2);
                itemTypeDictionary.Remove(item2);
                itemClassDictionary.Remove(item2);
                UniqueGameName.Remove(item2);
                list2.Remove(item2);
            }
            var list3 = (from kvp in dictionary3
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
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            stringBuilder.AppendLine("<Group Name=\"Все предметы\">");
            foreach (var item3 in list3)
            {
                stringBuilder.AppendLine("  <Group Name=\"" + item3.ItemClass + "\">");
                foreach (var itemType in item3.ItemTypes)
                {
                    stringBuilder.AppendLine("    <Group Index=\"" + itemType.ItemType + "\" Name=\"\">");
                    foreach (var item4 in itemType.Items)
                    {
                        stringBuilder.AppendLine($"      <Item Index=\"{item4.ItemIndex}\" Name=\"{item4.InGameName}\" Lvl=\"{item4.LevelRequirement}\" />");
                    }
                    stringBuilder.AppendLine("    </Group>");
                }
                stringBuilder.AppendLine("  </Group>");
            }
            stringBuilder.AppendLine("</Group>");
            File.WriteAllText("unique.xml", stringBuilder.ToString());
        }
        private void GenerateXML_ReadStartSet()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
            Dictionary<string, string> UniqueGameName = new Dictionary<string, string>();
            ParseCodeToTypeMappings(armorLines, dictionary);
            ParseCodeToTypeMappings(miscLines, dictionary);
            ParseCodeToTypeMappings(weaponsLines, dictionary);
            PopulateCodeToItemClass(dictionary2, "TempGen/armor.txt", "Armor");
            PopulateCodeToItemClass(dictionary2, "TempGen/misc.txt", "Misc");
            PopulateCodeToItemClass(dictionary2, "TempGen/weapons.txt", "Weapon");
            Dictionary<string, int> dictionary3 = new Dictionary<string, int>();
            Dictionary<string, string> dictionary4 = new Dictionary<string, string>();
            Dictionary<string, int> levelRequirementDictionary = new Dictionary<string, int>();
            Dictionary<string, string> dictionary5 = new Dictionary<string, string>();
            Dictionary<string, string> itemTypeDictionary = new Dictionary<string, string>();
            Dictionary<string, string> itemClassDictionary = new Dictionary<string, string>();
            string[] array = File.ReadAllLines(setItemsFilePath);
            if (array.Length != 0)
            {
                string[] array2 = array[0].Split('\t');
                int num = Array.IndexOf(array2, "item");
                int num2 = Array.IndexOf(array2, "lvl req");
                int num3 = Array.IndexOf(array2, "index");
                if (num != -1 && num2 != -1 && num3 != -1)
                {
                    for (int i = 1; i < array.Length; i++)
                    {
                        string[] array3 = array[i].Split('\t');
                        if (array3.Length != 0)
                        {
                            string text = array3[num3];
                            if (!(text == "Expansion"))
                            {
                                int num4 = 0;
                                string key = array3[num4];
                                int value = int.Parse(array3[num4 + 1]);
                                dictionary3[key] = value;
                                string value2 = array3[num];
                                dictionary4[key] = value2;
                                int value3 = int.Parse(array3[num2]);
                                levelRequirementDictionary[key] = value3;
                                string value4 = array3[num3];
                                dictionary5[key] = value4;
                                string value5 = (dictionary.ContainsKey(value2) ? dictionary[value2] : "N/A");
                                itemTypeDictionary[key] = value5;
                                string value6 = (dictionary2.ContainsKey(value2) ? dictionary2[value2] : "N/A");
                                itemClassDictionary[key] = value6;
                                Console.WriteLine(value2);
                            }
                        }
                    }
                }
            }
            string[] array4 = File.ReadAllLines(itemNamesFilePath);
            List<string> list = new List<string>();
            foreach (KeyValuePair<string, int> item in dictionary3)
            {
                string key2 = item.Key;
                int value7 = item.Value;
                string text2 = string.Empty;
                string[] array5 = array4;
                foreach (string text3 in array5)
                {
                    if (text3.Contains("\"" + key2 + "\""))
                    {
                        int num5 = Array.IndexOf(array4, text3);
                        for (int k = num5 + 1; k < array4.Length; k++)
                        {
                            if (array4[k].Contains("enUS"))
                            {
                                text2 = array4[k];
                                break;
                            }
                        }
                        break;
                    }
                }
                if (!string.IsNullOrWhiteSpace(text2))
                {
                    int num6 = text2.IndexOf("\"enUS\":\"") + "\"enUS\":\"".Length + 6;
                    int num7 = text2.IndexOf("\",", num6);
                    if (num7 != -1)
                    {
                        string text4 = text2.Substring(num6, num7 - num6);
                        if (text4.StartsWith("ÿc") && text4.Length >= 3)
                        {
                            text4 = text4.Substring(3);
                        }
                        UniqueGameName[key2] = text4;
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
                    list.Add(key2);
                }
            }
            foreach (string item2 in list)
            {
                dictionary3.Remove(item2);
                dictionary4.Remove(item2);
                levelRequirementDictionary.Remove(item2);
                dictionary5.Remove(item2);
                itemTypeDictionary.Remove(item2);
                itemClassDictionary.Remove(item2);
                UniqueGameName.Remove(item2);
            }
            var list2 = (from kvp in dictionary3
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
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var item3 in list2)
            {
                stringBuilder.AppendLine("  <Group Name=\"" + item3.ItemClass + "\">");
                foreach (var itemType in item3.ItemTypes)
                {
                    stringBuilder.AppendLine("    <Group Index=\"" + itemType.ItemType + "\" Name=\"\">");
                    foreach (var item4 in itemType.Items)
                    {
                        stringBuilder.AppendLine($"      <Item Index=\"{item4.ItemIndex}\" Name=\"{item4.InGameName}\" Lvl=\"{item4.LevelRequirement}\" />");
                    }
                    stringBuilder.AppendLine("    </Group>");
                }
                stringBuilder.AppendLine("  </Group>");
            }
            File.WriteAllText("set.xml", stringBuilder.ToString());
            string sourceFile = "unique.xml";
            string sourceFile2 = "set.xml";
            string destinationFile = "Collections/D2-Collection.xml";
            MergeXmlFiles(sourceFile, sourceFile2, destinationFile);
            GenerateXML_SetGroups();
        }
        private void GenerateXML_SetGroups()
        {
            string filePath = "Filters/D2Sets.xml";
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            string[] array = File.ReadAllLines(setsFilePath);
            string[] array2 = File.ReadAllLines(setItemsFilePath);
            string[] array3 = array[0].Split('\t');
            string[] array4 = array2[0].Split('\t');
            int num = Array.IndexOf(array3, "index");
            int num2 = Array.IndexOf(array4, "lvl req");
            if (num == -1)
            {
                Console.WriteLine("Header 'index' not found in the sets file.");
                return;
            }
            if (num2 == -1)
            {
                Console.WriteLine("Header 'lvl req' not found in the setitems file.");
                return;
            }
            Dictionary<string, int> dictionary2 = LoadItemNamesFromJson(itemNamesFilePath);
            for (int i = 1; i < array.Length; i++)
            {
                string[] array5 = array[i].Split('\t');
                if (num < array5.Length)
                {
                    string text = array5[num];
                    if (!string.IsNullOrWhiteSpace(text) && !dictionary.ContainsKey(text) && !text.Equals("Expansion"))
                    {
                        dictionary[text] = i;
                    }
                }
            }
            var enumerable = from x in dictionary
                             orderby x.Key
                             select x;
            XmlDocument xmlDocument = new XmlDocument();
            XmlDeclaration newChild = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDocument.AppendChild(newChild);
            XmlElement xmlElement = xmlDocument.CreateElement("Group");
            xmlDocument.AppendChild(xmlElement);
            xmlElement.SetAttribute("Name", "Все наборы");
            foreach (KeyValuePair<string, int> item in enumerable)
            {
                int num3 = CountTargetStringInSetHeader(setItemsFilePath, item.Key);
                string levelRequirement = GetLevelRequirement(setItemsFilePath, item.Key, num2);
                string attributeValue = (dictionary2.ContainsKey(item.Key) ? dictionary2[item.Key].ToString() : "N/A");
                XmlElement xmlElement2 = xmlDocument.CreateElement("Item");
                if (item.Value >= 17)
                {
                    xmlElement2.SetAttribute("Index", (item.Value - 2).ToString());
                }
                else
                {
                    xmlElement2.SetAttribute("Index", (item.Value - 1).ToString());
                }
                xmlElement2.SetAttribute("NameTag", attributeValue);
                xmlElement2.SetAttribute("Name", item.Key.ToString());
                xmlElement2.SetAttribute("Rarity", "SetItem");
                xmlElement2.SetAttribute("MinLvl", levelRequirement);
                xmlElement2.SetAttribute("MaxLvl", levelRequirement);
                xmlElement2.SetAttribute("Count", num3.ToString());
                xmlElement.AppendChild(xmlElement2);
            }
            xmlDocument.Save(filePath);
            GenerateItemTags();
        }
        private Dictionary<string, int> LoadItemNamesFromJson(string filePath)
        {
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            try
            {
                string value = File.ReadAllText(filePath);
                Newtonsoft.Json.Linq.JArray jArray = Newtonsoft.Json.Linq.JArray.Parse(value);
                foreach (Newtonsoft.Json.Linq.JToken item in jArray)
                {
                    Newtonsoft.Json.Linq.JObject val = (Newtonsoft.Json.Linq.JObject)item;
                    string text = ((object)val["Key"]).ToString();
                    int num = int.Parse(((object)val["id"]).ToString());
                    dictionary[text] = num;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading JSON file '" + filePath + "': " + ex.Message);
            }
            return dictionary;
        }
        private string GetLevelRequirement(string filePath, string targetString, int lvlReqColumnIndex)
        {
            try
            {
                string[] array = File.ReadAllLines(filePath);
                for (int i = 1; i < array.Length; i++)
                {
                    string[] array2 = array[i].Split('\t');
                    if (array2.Length <= lvlReqColumnIndex)
                    {
                        continue;
                    }
                    string text = array2[Array.IndexOf(array[0].Split('\t'), "set")];
                    if (!string.IsNullOrWhiteSpace(text) && text.Equals(targetString))
                    {
                        return array2[lvlReqColumnIndex];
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
        private static int CountTargetStringInSetHeader(string filePath, string targetString)
        {
            try
            {
                string[] array = File.ReadAllLines(filePath);
                int num = Array.IndexOf(array[0].Split('\t'), "set");
                if (num == -1)
                {
                    Console.WriteLine("Header 'set' not found in the file.");
                    return 0;
                }
                int num2 = 0;
                for (int i = 1; i < array.Length; i++)
                {
                    string[] array2 = array[i].Split('\t');
                    if (array2.Length <= num)
                    {
                        continue;
                    }
                    string text = array2[num];
                    if (!string.IsNullOrWhiteSpace(text) && text.Equals(targetString))
                    {
                        num2++;
                    }
                }
                return num2;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading file '" + filePath + "': " + ex.Message);
                return 0;
            }
        }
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
            Dictionary<string, List<ItemData>> dictionary2 = dictionary;
            return dictionary2;
        }
    }
}
