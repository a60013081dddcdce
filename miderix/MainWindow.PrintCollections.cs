/*
 * Builds XML catalogues from game databases on a background worker: one method fills a collection
 * of notable items, one lists item attributes, one lists item sets and one lists item rarities.
 * Each method takes an XDocument whose root is a Group element, sets that root's name and appends
 * nested Group and Item elements to it. TQ and GD data come from the records in the Database ITEMS
 * key dictionary, while D2 data come from D2Database text tables. Progress goes to the shared pb
 * bar and tb text block through Dispatcher.BeginInvoke, with short sleeps so the UI thread can
 * run. The collection and sets methods finish by queueing the save button with its target file
 * name.
 */
using D2Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TQVaultData;

namespace miderix
{
    public partial class MainWindow : Window
    {
        private partial class PrintDBThread
        {

            /// <summary>
            /// Collects TQ/GD items into a four-level index of rarity, type group, item class and
            /// record key. It then writes only the rarities and type groups named in the two
            /// arrays, in array order, as a type-rarity Group holding one Group per class and one
            /// Item per record. For D2 it walks the UniqueItems or SetItems table for each item
            /// type listed in the filter file. The root must be a Group element, or
            /// SetAttributeValue on the null result throws.
            /// </summary>
            private void PrintGameBlueVioletItemCollections(XDocument xdoc)
            {
                XElement root = xdoc.Element("Group");
                root.SetAttributeValue("Name", "Все предметы");
                // Maps item class names to type groups. For TQ/GD each Item element's Index is a
                // class and its parent Group's Name is the type group. For D2 the parent Group's
                // Index names the type group.
                XDocument xdTypeLevel = XDocument.Load(@"Filters\" + gamedata.GameName + @"ItemTypes.xml");

                if (gamedata.GameName == "TQ" || gamedata.GameName == "GD")
                {
                    // Fills gamedata.Blueprints, which the output loop reads to add a Blueprint
                    // attribute to items that have one.
                    gamedata.CollectBlueprintsList();
                    string[] rarityGroups = { "Epic", "Legend", "Legendary" };
                    string[] typeGroups = { "Weapon", "Armor", "Jewelry", "Artifacts/Formulas/Components" };
                    // The index runs rarity, type group, item class, record key, description.
                    // Rarities and type groups outside the two arrays above are collected here but
                    // never written.
                    var itemRarityTypeSetDescIndex = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, TCItemDesc>>>>();
                    int itemsCount = 0;
                    foreach (KeyValuePair<string, string> pair in Database.DB.ArzFileCollection.GetKeyDict("ITEMS"))
                    {
                        string key = pair.Key;
                        string arzfile = pair.Value;
                        DBRecordCollection dataRecord = Database.DB.GetRecordFromFile(key);
                        string rarity = dataRecord.GetString("itemClassification");
                        string itemClass = dataRecord.GetString("Class");
                        string itemSet = dataRecord.GetString("setName");
                        // Records whose FileDescription contains both BASE and BLANK, in any case,
                        // are skipped, as are soulbound ones.
                        if (dataRecord.GetString("FileDescription").ToUpperInvariant().Contains("BASE") && dataRecord.GetString("FileDescription").ToUpperInvariant().Contains("BLANK")) continue;
                        if (dataRecord.GetInt32("soulbound") == 1) continue;

                        // skip notags items except Artifacts
                        if (itemClass != "ItemArtifact" && dataRecord.GetString("itemNameTag") == string.Empty) continue;
                        // Formula records are dropped even though artifacts pass the tag check
                        // above.
                        if (itemClass.ToUpperInvariant() == ("ItemArtifactFormula").ToUpperInvariant()) continue; // skip formulas

                        // Class lookup is case-insensitive. A class absent from the filter file
                        // excludes the item. When a class appears more than once, the first
                        // match's parent group wins.
                        var query = xdTypeLevel.Root.Descendants("Item").Where(el => el.Attribute("Index").Value.ToUpperInvariant() == itemClass.ToUpperInvariant());
                        if (!query.Any()) continue; // skip non-listed items
                        string typeGroup = query.First().Parent.Attribute("Name").Value;

                        // set subtype by artifacts type
                        if (itemClass.ToUpperInvariant() == ("ItemArtifact").ToUpperInvariant())
                        {
                            // Artifacts are keyed by their artifact classification instead of
                            // their class, so the output loop sees values such as Greater, Divine
                            // or Lesser and maps them to artifact indexes. Every artifact is filed
                            // under Legendary whatever its itemClassification says.
                            itemClass = dataRecord.GetString("artifactClassification");
                            rarity = "Legendary";
                        };
                        // set type for set items
                        if (itemSet != string.Empty) typeGroup = "Наборы";
                        // A set item's type group is the set group name, which typeGroups does not
                        // list, so such items stay in the index but are not written out. The three
                        // checks create each missing level of the nested index before the item is
                        // stored.
                        if (!itemRarityTypeSetDescIndex.ContainsKey(rarity)) itemRarityTypeSetDescIndex[rarity] = new Dictionary<string, Dictionary<string, Dictionary<string, TCItemDesc>>>();
                        if (!itemRarityTypeSetDescIndex[rarity].ContainsKey(typeGroup)) itemRarityTypeSetDescIndex[rarity][typeGroup] = new Dictionary<string, Dictionary<string, TCItemDesc>>();
                        if (!itemRarityTypeSetDescIndex[rarity][typeGroup].ContainsKey(itemClass)) itemRarityTypeSetDescIndex[rarity][typeGroup][itemClass] = new Dictionary<string, TCItemDesc>();
                        // The display name comes from the item name tag, using the gender
                        // GetTagGender returns for it. If that tag has no friendly name, the
                        // description tag is tried the same way. A name that is still null is
                        // stored as an empty string.
                        var gen = Database.DB.GetTagGender(dataRecord.GetString("itemNameTag"));
                        string itemTooltip = Database.DB.GetFriendlyName(dataRecord.GetString("itemNameTag"), gen);
                        if (itemTooltip == null)
                        {
                            gen = Database.DB.GetTagGender(dataRecord.GetString("description"));
                            itemTooltip = Database.DB.GetFriendlyName(dataRecord.GetString("description"), gen);
                        }
                        var lvlreq = dataRecord.GetInt32("levelRequirement");
                        // A zero levelRequirement falls back to the minimum level of the item's
                        // dynamic requirements when those exist, so an item with neither keeps
                        // level 0.
                        if (lvlreq == 0)
                        {
                            var dynreq = Item.GetDynamicRequirementsFromRecordN(key);
                            if (dynreq != null) lvlreq = dynreq.LevelMin;
                        }
                        // ADD ITEM to struct
                        itemRarityTypeSetDescIndex[rarity][typeGroup][itemClass][key] = new TCItemDesc(
                                    itemTooltip != null ? itemTooltip : "",
                                    lvlreq,
                                    arzfile);
                        // Keys come from a dictionary, so each record is stored once and the
                        // counter equals the number of kept items.
                        itemsCount++;
                        // Every 100 kept items the count and the bar are updated. The bar covers 0
                        // to 40 over all ITEMS records, skipped ones included; for example, 2000
                        // kept of 5000 records gives 16. The sleep gives the UI thread time to
                        // process the queued updates.
                        if (itemsCount % 100 == 0)
                        {
                            tb.Dispatcher.BeginInvoke((Action)(() => tb.Text = itemsCount.ToString()), new object[0]);
                            pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = (40.0 / Database.DB.ArzFileCollection.GetKeyDict("ITEMS").Count) * itemsCount), new object[0]);
                            Thread.Sleep(10);
                        }
                    }
                    // Collection is done, so the bar is set to 40 however many records were
                    // skipped.
                    pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 40), new object[0]);
                    Thread.Sleep(10);
                    // Output order follows rarityGroups and then typeGroups, not dictionary order.
                    // A rarity or type group with no entries writes no Group.
                    foreach (var rarityGroup in rarityGroups)
                    {
                        if (!itemRarityTypeSetDescIndex.ContainsKey(rarityGroup)) continue;
                        foreach (var typeGroup in typeGroups)
                        {
                            if (!itemRarityTypeSetDescIndex[rarityGroup].ContainsKey(typeGroup)) continue;
                            // Group names join type and rarity, for example Weapon-Epic.
                            XElement xeTypeGroup = new XElement("Group", new XAttribute("Name", typeGroup + "-" + rarityGroup));
                            root.Add(xeTypeGroup);
                            foreach (string itemTypeName in itemRarityTypeSetDescIndex[rarityGroup][typeGroup].Keys.ToList())
                            {
                                // itemType is a copy because artifact classifications are renamed
                                // for the Index attribute, while itemTypeName still keys the
                                // lookup of the items below.
                                string itemType = itemTypeName;
                                string itemName = "";
                                // The class description tag gives the group name. Only a null
                                // friendly name falls back to the rarity description tag, so an
                                // empty class tag leaves the name empty with no fallback.
                                string descTag = Item.GetItemClassDescTag(itemType);
                                if (descTag != "") itemName = Database.DB.GetFriendlyName(descTag, "[ms]");
                                if (itemName == null) itemName = Database.DB.GetFriendlyName(Item.GetItemRarityDescTag(itemType), "[ms]");
                                // For artifact groups the name always comes from the artifact
                                // classification tag. The three known classifications become
                                // indexes, for example Greater becomes Artifact_Epic_TQ in TQ; any
                                // other classification keeps its own value.
                                if (typeGroup == "Artifacts/Formulas/Components")
                                {
                                    string gen = Database.DB.GetTagGender(Item.GetArtifactClassificationTag(itemType));
                                    itemName = Database.DB.GetFriendlyName(Item.GetArtifactClassificationTag(itemType), gen);
                                    if (itemType.ToUpperInvariant().Equals("GREATER")) itemType = "Artifact_Epic_" + gamedata.GameName;
                                    if (itemType.ToUpperInvariant().Equals("DIVINE")) itemType = "Artifact_Legendary_" + gamedata.GameName;
                                    if (itemType.ToUpperInvariant().Equals("LESSER")) itemType = "Artifact_Rare_" + gamedata.GameName;
                                }
                                // A null name from the artifact lookup becomes empty, because an
                                // XAttribute cannot take a null value.
                                if (itemName == null) itemName = "";
                                XElement xeItemGroup = new XElement("Group", new XAttribute("Index", itemType), new XAttribute("Name", itemName));
                                xeTypeGroup.Add(xeItemGroup);

                                var items = itemRarityTypeSetDescIndex[rarityGroup][typeGroup][itemTypeName].ToList<KeyValuePair<string, TCItemDesc>>();
                                // Items of one class are written sorted by TCItemDesc.OrderString.
                                items = items.OrderBy(el => el.Value.OrderString).ToList<KeyValuePair<string, TCItemDesc>>();
                                pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50), new object[0]);
                                Thread.Sleep(10);
                                // The counter is reset for every class group, so progress restarts
                                // at 50 for each one.
                                itemsCount = 0;
                                foreach (KeyValuePair<string, TCItemDesc> item in items)
                                {
                                    var xaItemAttrs = new XAttribute[]{
                                                    new XAttribute("Index", item.Key),
                                                    new XAttribute("Name", item.Value.Name),
                                                    new XAttribute("Lvl", item.Value.Lvl),
                                                    new XAttribute("DLC", item.Value.DLC),
                                                };
                                    XElement itemElem = new XElement("Item", xaItemAttrs);
                                    // Records found in the blueprint map get their blueprint value
                                    // as an extra attribute.
                                    if (gamedata.Blueprints.ContainsKey(item.Key))
                                    {
                                        itemElem.Add(new XAttribute("Blueprint", gamedata.Blueprints[item.Key]));
                                    }
                                    xeItemGroup.Add(itemElem);
                                    // progress is computed into a local so the queued lambda shows
                                    // this item's value. With 20 items, the eleventh item (counter
                                    // 10) gives 50 + 2.5 * 10 = 75.
                                    double progress = 50 + ((50.0 / items.Count) * itemsCount++);
                                    pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = progress), new object[0]);
                                    Thread.Sleep(10);
                                }
                            }
                        }
                    }
                }

                // D2 does not use the record index. Every type group is written for each rarity,
                // even when none of its item types has rows.
                if (gamedata.GameName == "D2")
                {
                    string[] rarityGroups = new string[] { "Unique", "SetItem" };
                    string[] typeGroups = new string[] { "Weapon", "Armor", "Misc" };
                    foreach (var rarityGroup in rarityGroups)
                    {
                        // Unique rows come from UNIQUEITEMS and set rows come from SETITEMS.
                        var treferTablename = rarityGroup == "Unique" ? "UNIQUEITEMS" : "SETITEMS";
                        foreach (string typeGroup in typeGroups)
                        {
                            XElement xeTypeGroup = new XElement("Group", new XAttribute("Name", typeGroup + "-" + rarityGroup));
                            root.Add(xeTypeGroup);

                            // Item types are the Item children of the filter Group whose Index
                            // equals the type group.
                            foreach (var e in xdTypeLevel.Root.Elements("Group").Where(e => e.Attribute("Index").Value == typeGroup).Elements("Item"))
                            {
                                string itemType = e.Attribute("Index").Value;
                                XElement xeItemGroup = new XElement("Group", new XAttribute("Index", itemType), new XAttribute("Name", itemType));
                                pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50), new object[0]);
                                Thread.Sleep(10);
                                int itemsCount = 0;
                                // The whole table is scanned once per item type, keeping rows
                                // whose code maps to that type through D2Database.DB.ItemType.
                                List<string> itemTypeIndexList = D2Database.DB.GetList(treferTablename);
                                foreach (string itemTypeRow in itemTypeIndexList)
                                {
                                    var itemData = D2Database.DB.GetRow(treferTablename, itemTypeRow);
                                    // Disabled unique rows, with enabled equal to 0, are left out;
                                    // set rows have no such check.
                                    if (rarityGroup == "Unique" && itemData["enabled"] == "0") continue;
                                    if (D2Database.DB.ItemType(itemData["code"]) != itemType) continue;
                                    var xaItemAttrs = new XAttribute[]{
                                                new XAttribute("Index", itemTypeRow),
                                                new XAttribute("Name", itemData["name"]),
                                                new XAttribute("Lvl", itemData["lvl req"]),
                                            };
                                    XElement itemElem = new XElement("Item", xaItemAttrs);
                                    xeItemGroup.Add(itemElem);
                                }
                                // Item type groups with no matching rows are dropped, unlike the
                                // type groups above them, which are always added.
                                if (xeItemGroup.Elements().Count() > 0) xeTypeGroup.Add(xeItemGroup);
                                // Progress is queued once per item type.
                                pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50 + (50 / itemTypeIndexList.Count) * itemsCount++), new object[0]);
                                Thread.Sleep(10);
                            }
                        }
                    }
                }
                // The save button text comes from the translation format filled with the file
                // name, for example TQ-Collection.xml. Both updates are queued to the button's
                // dispatcher and run in the order queued.
                string bcText = string.Format(_translation.ButtonSaveToCollectionFileText, gamedata.GameName + "-Collection.xml");
                _doneAndSaveButton.Dispatcher.BeginInvoke((Action)(() => _doneAndSaveButton.Content = bcText), new object[0]);
                _doneAndSaveButton.Dispatcher.BeginInvoke((Action)(() => _doneAndSaveButton.Visibility = Visibility.Visible), new object[0]);
            }

            /// <summary>
            /// Lists every item attribute name found in visible TQ/GD item records, grouped by
            /// effect type and then by effect. For D2 it lists every ItemStatCost row under a
            /// single group named all. Each TQ/GD attribute becomes an Item whose Index and Name
            /// are both the variable name.
            /// </summary>
            private void PrintGameItemAttributes(XDocument xdoc, bool gds = false)
            {
                XElement root = xdoc.Element("Group");
                root.SetAttributeValue("Name", "Все аттрибуты");
                if (gamedata.GameName == "TQ" || gamedata.GameName == "GD")
                {
                    int itemsCount = 0;
                    var AttribIndex = new Dictionary<string, ItemAttributesData>();
                    foreach (KeyValuePair<string, string> pair in Database.DB.ArzFileCollection.GetKeyDict("ITEMS"))
                    {
                        string recordname = pair.Key;
                        DBRecordCollection record = Database.DB.GetRecordFromFile(recordname);

                        // Only records whose upper-cased Class is in Item.VisibleItemClasses
                        // contribute attributes.
                        if (!Item.VisibleItemClasses.Contains(record.GetString("Class").ToUpperInvariant())) continue;

                        // add attributes
                        foreach (KeyValuePair<string, Variable> pair2 in record.variables)
                        {
                            // skip
                            if (Item.NotWantedAttributes.Contains(pair2.Key.ToUpperInvariant())) continue;
                            // Variables in the unwanted or filter-hidden lists, compared
                            // upper-cased, are not listed.
                            if (Item.Hidden4FilterAttributes.Contains(pair2.Key.ToUpperInvariant())) continue;
                            string attrib = null;
                            string attridx = null;
                            // A variable without attribute data gets placeholder data built with
                            // effect type other, so it still appears under that type.
                            var attrdata = ItemAttributes.GetAttributeData(pair2.Key);
                            if (attrdata == null)
                            {
                                attrib = "UNKNOWN attribute";
                                attrdata = new ItemAttributesData(ItemAttributesEffectType.other, "UNKNOWN attribute", pair2.Key, "", 0);
                            }
                            else
                            {
                                attrib = attrdata.Effect;
                                attridx = attrdata.Variable;
                            }
                            // The index is keyed by variable name, so a variable seen in many
                            // records is listed once, with the data from the last record that had
                            // it.
                            AttribIndex[pair2.Key] = attrdata;
                        }
                        itemsCount++;
                        // Every 100 records the bar moves through 10 to 100 in proportion to
                        // records read. After the loop it is set to 40 and then to 50.
                        if (itemsCount % 100 == 0)
                        {
                            pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 10 + (90.0 / Database.DB.ArzFileCollection.GetKeyDict("ITEMS").Count) * itemsCount), new object[0]);
                            Thread.Sleep(10);
                        }
                    }
                    pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 40), new object[0]);
                    Thread.Sleep(10);
                    var itemAttribNames = AttribIndex.Keys.ToList<string>();
                    itemAttribNames.Sort();
                    pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50), new object[0]);
                    Thread.Sleep(10);
                    itemsCount = 0;
                    // One Group is added for each ItemAttributesEffectType value, in the order
                    // Enum.GetValues returns, even if no attribute has that type.
                    foreach (var groupt in (ItemAttributesEffectType[])Enum.GetValues(typeof(ItemAttributesEffectType)))
                    {
                        string typeName = groupt.ToString();
                        XElement xeTypeGroup = new XElement("Group", new XAttribute("Index", typeName), new XAttribute("Name", typeName));
                        root.Add(xeTypeGroup);

                        var field2Index = new Dictionary<string, string>();
                        // The query is deferred, so it re-filters AttribIndex each time it is
                        // enumerated below.
                        var items = from at in AttribIndex where at.Value.EffectType == groupt select at;
                        var fields = new List<string>();
                        // Distinct Effect values are kept in first-seen order. Each becomes a
                        // Group, and an empty effect is shown as other.
                        foreach (var i in items.ToDictionary(l => l.Key, l => l.Value.Effect))
                            if (!fields.Contains(i.Value)) fields.Add(i.Value);
                        foreach (var attr in fields)
                        {
                            XElement xeAttrGroup = new XElement("Group", new XAttribute("Index", attr), new XAttribute("Name", attr != "" ? attr : "other"));
                            xeTypeGroup.Add(xeAttrGroup);
                            // Attributes for an effect follow AttribIndex enumeration order, not
                            // the sorted name list.
                            foreach (var pair2 in items.Where(at => at.Value.EffectType == groupt && at.Value.Effect == attr))
                            {
                                var xaAttrAttr = new XAttribute[]{
                                        new XAttribute("Index", pair2.Key),
                                        new XAttribute("Name", pair2.Key),
                                    };
                                XElement attrElem = new XElement("Item", xaAttrAttr);
                                xeAttrGroup.Add(attrElem);
                                itemsCount++;
                                // Progress is queued every 100 attributes written.
                                if (itemsCount % 100 == 0)
                                {
                                    pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50 + (50 / itemAttribNames.Count) * itemsCount), new object[0]);
                                    Thread.Sleep(10);
                                }
                            }
                        }
                    }
                }
                // D2 has one group, all, holding a Group and an Item for every ITEMSTATCOST row.
                if (gamedata.GameName == "D2")
                {
                    var xaAttrAttr = new XAttribute[]{
                                        new XAttribute("Index", "all"),
                                        new XAttribute("Name", "all"),
                                    };
                    XElement xeTypeGroup = new XElement("Group", xaAttrAttr);
                    root.Add(xeTypeGroup);

                    foreach (string itemStatCostRow in D2Database.DB.GetList("ITEMSTATCOST"))
                    {
                        var row = D2Database.DB.GetRow("ITEMSTATCOST", itemStatCostRow);
                        // The row key is parsed as the stat id, so each ITEMSTATCOST key must be
                        // an integer or int.Parse throws.
                        D2_ItemStatInfo e = new D2_ItemStatInfo() { id = int.Parse(itemStatCostRow), order = 0 };
                        // A blank formatted name falls back to the row key.
                        var name = e.ToString(false, true).Trim();
                        var xaAttrAttr2 = new XAttribute[]{
                                        new XAttribute("Index", itemStatCostRow),
                                        new XAttribute("Name", string.IsNullOrEmpty(name) ? itemStatCostRow : name),
                                    };
                        XElement xeAttrGroup = new XElement("Group", xaAttrAttr2);
                        xeTypeGroup.Add(xeAttrGroup);

                        // The same attribute array is passed to both elements. LINQ to XML copies
                        // an attribute that already has a parent, so the Group and the Item get
                        // identical Index and Name.
                        XElement attrElem = new XElement("Item", xaAttrAttr2);
                        xeAttrGroup.Add(attrElem);
                    }
                }
            }
            /// <summary>
            /// Writes one Item per entry of gamedata.SetNames directly under the root, carrying the
            /// set's name tag, name, rarity, level range and count. It then offers saving as
            /// GameName followed by Sets.xml. SetNames is read right after CollectSetNames runs.
            /// </summary>
            private void PrintGameSets(XDocument xdoc)
            {
                gamedata.CollectSetNames();
                pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50), new object[0]);
                Thread.Sleep(10);
                XElement root = xdoc.Element("Group");
                root.SetAttributeValue("Name", "Все наборы");
                int itemsCount = 0;
                foreach (var e in gamedata.SetNames)
                {
                    var xaItemAttrs = new XAttribute[]{
                                new XAttribute("Index", e.Key),
                                new XAttribute("NameTag", e.Value.NameTag),
                                new XAttribute("Name", e.Value.Name),
                                new XAttribute("Rarity", e.Value.Rarity),
                                new XAttribute("MinLvl", e.Value.MinLvl),
                                new XAttribute("MaxLvl", e.Value.MaxLvl),
                                new XAttribute("Count", e.Value.Count),
                            };
                    XElement xeSetItem = new XElement("Item", xaItemAttrs);
                    root.Add(xeSetItem);
                    // Progress steps from 50 toward 100, once per set.
                    pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50 + (50 / gamedata.SetNames.Count) * itemsCount++), new object[0]);
                    Thread.Sleep(10);
                }
                // Unlike the collection file name, this one has no hyphen, for example TQSets.xml.
                string bcText = string.Format(_translation.ButtonSaveToCollectionFileText, gamedata.GameName + "Sets.xml");
                _doneAndSaveButton.Dispatcher.BeginInvoke((Action)(() => _doneAndSaveButton.Content = bcText), new object[0]);
                _doneAndSaveButton.Dispatcher.BeginInvoke((Action)(() => _doneAndSaveButton.Visibility = Visibility.Visible), new object[0]);
            }
            /// <summary>
            /// Lists each distinct rarity as an Item under the root, which also gets the Index
            /// AllRarities. TQ/GD rarities come from the itemClassification of every ITEMS record,
            /// with a localized name. D2 uses a fixed list of eight. Any other game name leaves the
            /// root with no children.
            /// </summary>
            private void PrintGameItemRarities(XDocument xdoc)
            {
                XElement root = xdoc.Element("Group");
                root.SetAttributeValue("Index", "AllRarities");
                root.SetAttributeValue("Name", "Все качества");

                var AllRarities = new Dictionary<string, string>(); ;
                if (gamedata.GameName == "TQ" || gamedata.GameName == "GD")
                {
                    foreach (KeyValuePair<string, string> pair in Database.DB.ArzFileCollection.GetKeyDict("ITEMS"))
                    {
                        string key = pair.Key;
                        DBRecordCollection dataRecord = Database.DB.GetRecordFromFile(key, true);
                        string rarity = dataRecord.GetString("itemClassification");
                        // Records without a classification are gathered under N/A.
                        if (rarity == "") rarity = "N/A";
                        string rarityName = Database.DB.GetFriendlyName(Item.GetItemRarityDescTag(rarity), "[ms]");
                        // Repeated rarities collapse into one entry. Without a friendly name, the
                        // raw rarity serves as its display name.
                        AllRarities[rarity] = rarityName != null ? rarityName : rarity;
                    }
                    pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 40), new object[0]);
                    Thread.Sleep(10);
                }
                if (gamedata.GameName == "D2")
                {
                    // D2 rarities use their own identifiers as display names.
                    AllRarities["low"] = "low";
                    AllRarities["normal"] = "normal";
                    AllRarities["superior"] = "superior";
                    AllRarities["magic"] = "magic";
                    AllRarities["setitem"] = "setitem";
                    AllRarities["rare"] = "rare";
                    AllRarities["unique"] = "unique";
                    AllRarities["crafted"] = "crafted";
                }
                // Keys are sorted with the default culture-aware string comparer, so output order
                // does not depend on record order.
                var AllRarityKeys= AllRarities.Keys.ToList<string>();
                AllRarityKeys.Sort();
                pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50), new object[0]);
                Thread.Sleep(10);
                int itemsCount = 0;
                foreach (var typeName in AllRarityKeys)
                {
                    XElement xeTypeGroup = new XElement("Item", new XAttribute("Index", typeName), new XAttribute("Name", AllRarities[typeName]));
                    root.Add(xeTypeGroup);
                    // Progress is queued once per rarity, from 50 toward 100.
                    pb.Dispatcher.BeginInvoke((Action)(() => pb.Value = 50 + (50 / AllRarityKeys.Count) * itemsCount++), new object[0]);
                    Thread.Sleep(10);
                }
            }
        }
    }
}
