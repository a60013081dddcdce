/*
 * Holds one item's identity from a save (record ids of base, affixes and relics, seeds, stack and
 * position) together with descriptive data resolved from the game database: name, class, style,
 * size, requirements, bonuses and bitmap. Factories build items from a stored DB row, a GD stash
 * item or a bare id, and TQData.IsDiablo2 sends them down the D2 path. Otherwise GetDBData
 * resolves the records, and requirements fall back to cost-table formulas when the record gives no
 * level requirement. GetAttributes walks the records of all ids to build HTML and fill Bonuses.
 * The color methods map item styles, D2 quality names, color-tag letters and rarity strings to
 * fixed RGB values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TQVaultData
{
    // предмет TQ/GD/D2: идентичность из сохранения + описание из базы игры
    public partial class Item
    {
        // картинка реликвии/компонента в предмете
        public class Info
        {
            public string Bitmap { get; set; }
        }

        // размер клетки сундука в пикселях картинки
        private const int ItemUnitSize = 32;

        /// <summary>
        /// Ids are record paths resolved through GetRecord. An empty string means none, which is
        /// why they default to "" rather than null.
        /// </summary>
        public string BaseItemId { get; set; } = "";
        public string PrefixID { get; set; } = "";
        public string SuffixID { get; set; } = "";
        public string RelicID { get; set; } = "";
        public string RelicBonusId { get; set; } = "";
        public string Relic2ID { get; set; } = "";
        public string Relic2BonusId { get; set; } = "";
        public string AugmentId { get; set; } = "";
        public string ModifierId { get; set; } = "";
        public string TransmuteId { get; set; } = "";
        public uint Seed { get; set; }
        public uint RelicSeed { get; set; }
        public uint AugmentSeed { get; set; }
        public uint Var1 { get; set; }
        public uint Var2 { get; set; }
        public uint Unknown { get; set; }
        /// <summary>
        /// Defaults to 1, so an item with no stack data counts as a single item.
        /// </summary>
        public int StackSize { get; set; } = 1;
        public int PositionX { get; set; }
        public int PositionY { get; set; }
        /// <summary>
        /// One cell by default, until SetSizeFromBitmap or the D2 tables set the real size.
        /// </summary>
        public int Width { get; set; } = 1;
        public int Height { get; set; } = 1;

        public string Name { get; set; } = "";
        public string ItemClass { get; set; } = "";
        public ItemStyle ItemStyle { get; set; } = ItemStyle.Mundane;
        public string SetName { get; set; } = "";
        public int ItemLevel { get; set; }
        public string DLC { get; set; } = "";
        public string PickerName { get; set; }
        public string PickTime { get; set; }
        public NTQVIRequirements Requirements { get; set; } = new NTQVIRequirements();
        public List<NTQVIBonus> Bonuses { get; set; } = new List<NTQVIBonus>();
        public Info RelicInfo { get; set; }
        // D2: гнёзда, вставленные предметы, id уникального/комплектного, уровень (0-3), биты предмета
        public int D2_SocketCount { get; set; }
        public List<Item> D2_InsertedItems { get; set; } = new List<Item>();
        public string D2_SetUniqueName { get; set; }
        public int D2_tier { get; set; }
        public byte[] Dump { get; set; }
        /// <summary>
        /// True for stacks above 1 and for any class starting with OneShot, even when only one item
        /// is present.
        /// </summary>
        public bool DoesStack => StackSize > 1 || ItemClass.StartsWith("OneShot", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Name parts cached by the database readers. relicText feeds ToString, bitmapId feeds
        /// ItemBitmap, and d2Quality feeds GetColor under D2.
        /// </summary>
        private string baseText = "", prefixText = "", suffixText = "", relicText = "", bitmapId = "", d2Quality = "";
        private Bitmap bitmap;

        public Bitmap ItemBitmap
        {
            get
            {
                // Loaded on first access and cached. An item with an empty bitmapId outside D2
                // keeps returning null.
                if (bitmap == null && TQData.IsDiablo2) bitmap = LoadBitmapD2();
                else if (bitmap == null && bitmapId != "") bitmap = Database.DB.LoadBitmap(bitmapId);
                return bitmap;
            }
            set { bitmap = value; }
        }

        public System.Windows.Media.Color DBGridItemColor
        {
            // Converts the drawing color to the WPF color type used by the grid.
            get { Color c = GetColor(); return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B); }
        }

        // классы предметов, которые показываются в коллекциях и фильтрах
        public static readonly List<string> VisibleItemClasses = new List<string>
        {
            "ARMORPROTECTIVE_HEAD", "ARMORPROTECTIVE_FOREARM", "ARMORPROTECTIVE_HANDS", "ARMORPROTECTIVE_FEET", "ARMORPROTECTIVE_LOWERBODY",
            "ARMORPROTECTIVE_UPPERBODY", "ARMORPROTECTIVE_CHEST", "ARMORPROTECTIVE_LEGS", "ARMORPROTECTIVE_SHOULDERS", "ARMORPROTECTIVE_WAIST",
            "ARMORJEWELRY_AMULET", "ARMORJEWELRY_RING", "ARMORJEWELRY_MEDAL", "WEAPONARMOR_SHIELD", "WEAPONARMOR_OFFHAND",
            "WEAPONMELEE_AXE", "WEAPONMELEE_AXE2H", "WEAPONMELEE_MACE", "WEAPONMELEE_MACE2H", "WEAPONMELEE_SWORD", "WEAPONMELEE_SWORD2H",
            "WEAPONMELEE_DAGGER", "WEAPONMELEE_SCEPTER", "WEAPONHUNTING_BOW", "WEAPONHUNTING_SPEAR", "WEAPONHUNTING_RANGEDONEHAND",
            "WEAPONHUNTING_RANGED1H", "WEAPONHUNTING_RANGED2H", "WEAPONMAGICAL_STAFF", "ITEMARTIFACT", "ITEMRELIC", "ITEMCHARM"
        };
        // служебные переменные записи, не атрибуты
        public static readonly List<string> NotWantedAttributes = new List<string>
        {
            "CLASS", "FILENAME", "TEMPLATENAME", "BITMAP", "RELICBITMAP", "SHARDBITMAP", "DESCRIPTION", "ITEMNAMETAG", "ITEMTEXT",
            "ITEMCLASSIFICATION", "ITEMLEVEL", "ITEMCOSTNAME", "ITEMSETNAME", "MESH", "BASETEXTURE", "BUMPTEXTURE", "ACTOR", "DROPSOUND",
            "ARTIFACTCLASSIFICATION", "LOOTRANDOMIZERNAME", "MAXSTACKSIZE", "COMPLETEDRELICLEVEL", "QUEST"
        };
        // требования: фильтруются отдельно
        public static readonly List<string> Hidden4FilterAttributes = new List<string>
        {
            "LEVELREQUIREMENT", "STRENGTHREQUIREMENT", "DEXTERITYREQUIREMENT", "INTELLIGENCEREQUIREMENT"
        };

        #region создание

        public static Item MakeDummyFromGameDB(string itemId, bool researchPossible = false, string prefixId = "", string suffixId = "", string pageTag = "")
        {
            // Null affix ids become empty strings. D2 dummies also use pageTag, while other games
            // resolve only from the ids.
            var item = new Item { BaseItemId = itemId, PrefixID = prefixId ?? "", SuffixID = suffixId ?? "" };
            if (TQData.IsDiablo2)
                item.MakeDummyD2(pageTag);
            else
                item.GetDBData();
            return item;
        }

        public static Item MakeFromDBItem(DBModel.TItem dbItem)
        {
            // D2 rows are rebuilt from their Dump bytes alone. The id columns are used only for
            // the other games.
            if (TQData.IsDiablo2)
            {
                var d2Item = new Item();
                d2Item.FromDBItemD2(dbItem);
                return d2Item;
            }
            var item = new Item
            {
                BaseItemId = dbItem.BaseItemId ?? "",
                PrefixID = dbItem.PrefixId ?? "",
                SuffixID = dbItem.SuffixId ?? "",
                RelicID = dbItem.RelicId ?? "",
                RelicBonusId = dbItem.RelicBonusId ?? "",
                Relic2ID = dbItem.Relic2Id ?? "",
                Relic2BonusId = dbItem.Relic2BonusId ?? "",
                AugmentId = dbItem.AugmentId ?? "",
                ModifierId = dbItem.ModifierId ?? "",
                TransmuteId = dbItem.TransmuteId ?? "",
                Seed = (uint)dbItem.Seed,
                RelicSeed = (uint)(dbItem.RelicSeed ?? 0),
                AugmentSeed = (uint)(dbItem.AugmentSeed ?? 0),
                Var1 = (uint)(dbItem.Var1 ?? 0),
                Var2 = (uint)(dbItem.Var2 ?? 0),
                Unknown = (uint)(dbItem.Unknown ?? 0),
                StackSize = (int)(dbItem.StackSize ?? 1),
            };
            item.GetDBData();
            // Includes affix, relic and other records and keeps existing bonuses, so Bonuses is
            // filled when the item is made.
            item.GetAttributes(true, false);
            return item;
        }

        public void ParseFromGDStash(GDItem gdItem, bool fromDB)
        {
            BaseItemId = gdItem.baseName;
            PrefixID = gdItem.prefixName;
            SuffixID = gdItem.suffixName;
            ModifierId = gdItem.modifierName;
            TransmuteId = gdItem.transmuteName;
            Seed = gdItem.seed;
            RelicID = gdItem.relicName;
            RelicBonusId = gdItem.relicBonus;
            RelicSeed = gdItem.relicSeed;
            AugmentId = gdItem.augmentName;
            Unknown = gdItem.unknown;
            AugmentSeed = gdItem.augmentSeed;
            Var1 = gdItem.var1;
            // A stackCount of 0 becomes 1.
            StackSize = (int)Math.Max(1, gdItem.stackCount);
            PositionX = (int)gdItem.xOffset;
            PositionY = (int)gdItem.yOffset;
            // With fromDB false, no database lookup is made, so name, size, style and requirements
            // keep their defaults.
            if (fromDB) GetDBData();
        }

        public Item Clone()
        {
            // MemberwiseClone shares references, so Requirements and the Bonuses list are replaced
            // to keep edits on the clone apart. The bonus objects themselves, D2_InsertedItems,
            // Dump and the cached bitmap stay shared.
            var item = (Item)MemberwiseClone();
            item.Requirements = new NTQVIRequirements { LevelMin = Requirements.LevelMin, LevelMax = Requirements.LevelMax, STR = Requirements.STR, DEX = Requirements.DEX, INT = Requirements.INT };
            item.Bonuses = new List<NTQVIBonus>(Bonuses);
            return item;
        }

        private static DBRecordCollection GetRecord(string id)
        {
            // A null or empty id gives null without touching the database. Every caller treats
            // null as "no record".
            return string.IsNullOrEmpty(id) ? null : Database.DB.GetRecordFromFile(id);
        }

        // имя, класс, стиль, набор, размер, картинка и требования из базы игры (TQ/GD)
        internal void GetDBData()
        {
            DBRecordCollection record = GetRecord(BaseItemId);
            // Without a base record, Name and base text fall back to the raw id and every other
            // field keeps its value.
            if (record == null)
            {
                Name = baseText = BaseItemId;
                return;
            }
            ItemClass = record.GetString("Class");
            ItemLevel = record.GetInt32("itemLevel");
            SetName = record.GetString("itemSetName");
            DLC = Database.DB.GetItemDLCTag(BaseItemId) ?? "";

            string nameTag = record.GetString("itemNameTag");
            // Items without itemNameTag use their description tag instead.
            if (nameTag == string.Empty) nameTag = record.GetString("description");
            string gender = Database.DB.GetTagGender(nameTag);
            // The friendly name falls back to the tag itself when no text is found.
            baseText = Database.DB.GetFriendlyName(nameTag, gender) ?? nameTag;
            prefixText = AffixText(PrefixID, gender);
            suffixText = AffixText(SuffixID, gender);
            // Missing affixes give empty text, which is skipped, so a plain item is just its base
            // name.
            Name = string.Join(" ", new[] { prefixText, baseText, suffixText }.Where(s => s != ""));

            // Must follow the ItemClass assignment, because GetItemStyle reads it.
            ItemStyle = GetItemStyle(record);
            bitmapId = record.GetString("bitmap");
            // Relics and charms may carry only relicBitmap, which is then used for the item
            // picture.
            if (bitmapId == string.Empty) bitmapId = record.GetString("relicBitmap");

            DBRecordCollection relic = GetRecord(RelicID);
            if (relic != null)
            {
                relicText = Database.DB.GetFriendlyName(relic.GetString("description")) ?? "";
                string relicBitmap = relic.GetString("relicBitmap");
                // The relic's own picture prefers relicBitmap and falls back to bitmap.
                RelicInfo = new Info { Bitmap = relicBitmap != string.Empty ? relicBitmap : relic.GetString("bitmap") };
            }
            // Depends on bitmapId being resolved above.
            SetSizeFromBitmap();
            GetRequirementsData(record);
        }

        private string AffixText(string affixId, string gender)
        {
            DBRecordCollection affix = GetRecord(affixId);
            if (affix == null) return "";
            string tag = affix.GetString("lootRandomizerName");
            // An affix without lootRandomizerName contributes no text. An unresolved tag is shown
            // as is.
            return tag == string.Empty ? "" : Database.DB.GetFriendlyName(tag, gender) ?? tag;
        }

        private ItemStyle GetItemStyle(DBRecordCollection record)
        {
            // Class checks come before itemClassification. For artifacts, artifactClassification
            // decides: GREATER gives Epic, and any unlisted value gives Artifact.
            if (ItemClass.Equals("ItemArtifact", StringComparison.OrdinalIgnoreCase))
            {
                switch (record.GetString("artifactClassification").ToUpperInvariant())
                {
                    case "LESSER": return ItemStyle.Rare;
                    case "GREATER": return ItemStyle.Epic;
                    case "DIVINE": return ItemStyle.Legendary;
                }
                return ItemStyle.Artifact;
            }
            if (ItemClass.StartsWith("ItemRelic", StringComparison.OrdinalIgnoreCase) || ItemClass.StartsWith("ItemCharm", StringComparison.OrdinalIgnoreCase))
                return ItemStyle.Relic;
            if (ItemClass.Equals("ItemArtifactFormula", StringComparison.OrdinalIgnoreCase)) return ItemStyle.Formulae;
            if (ItemClass.StartsWith("OneShot_Scroll", StringComparison.OrdinalIgnoreCase)) return ItemStyle.Scroll;
            if (ItemClass.StartsWith("OneShot_Potion", StringComparison.OrdinalIgnoreCase)) return ItemStyle.Potion;
            if (ItemClass.StartsWith("QuestItem", StringComparison.OrdinalIgnoreCase)) return ItemStyle.Quest;
            switch (record.GetString("itemClassification").ToUpperInvariant())
            {
                case "BROKEN": return ItemStyle.Broken;
                case "MAGICAL": return ItemStyle.Common;
                case "RARE": return ItemStyle.Rare;
                case "EPIC": return ItemStyle.Epic;
                case "LEGENDARY": return ItemStyle.Legendary;
                case "QUEST": return ItemStyle.Quest;
            }
            // With no recognised classification, having either affix makes the item Common;
            // otherwise it is Mundane.
            return PrefixID != "" || SuffixID != "" ? ItemStyle.Common : ItemStyle.Mundane;
        }

        // размер в клетках = размер картинки / 32 (текстура читается без System.Drawing)
        private void SetSizeFromBitmap()
        {
            // Integer division by ItemUnitSize: a 64x96 texture gives 2x3 cells, and anything
            // under 32 pixels still gives 1. When decoding returns null, the previous size stays.
            TexImage image = TexImage.Decode(Database.DB.LoadResource(bitmapId));
            if (image == null) return;
            Width = Math.Max(1, image.Width / ItemUnitSize);
            Height = Math.Max(1, image.Height / ItemUnitSize);
        }

        #endregion

        #region требования

        private void GetRequirementsData(DBRecordCollection record)
        {
            Requirements = new NTQVIRequirements
            {
                LevelMin = record.GetInt32("levelRequirement"),
                STR = record.GetInt32("strengthRequirement"),
                DEX = record.GetInt32("dexterityRequirement"),
                INT = record.GetInt32("intelligenceRequirement"),
            };
            // Formulas are used only when the record has no level requirement. Then the level
            // always comes from the formula, and each stat only where the record had 0.
            if (Requirements.LevelMin != 0) return;
            NTQVIRequirements dyn = GetDynamicRequirements(record);
            if (dyn == null) return;
            Requirements.LevelMin = dyn.LevelMin;
            if (Requirements.STR == 0) Requirements.STR = dyn.STR;
            if (Requirements.DEX == 0) Requirements.DEX = dyn.DEX;
            if (Requirements.INT == 0) Requirements.INT = dyn.INT;
        }

        public static NTQVIRequirements GetDynamicRequirementsFromRecordN(string recordId)
        {
            DBRecordCollection record = GetRecord(recordId);
            // Returns null when the record does not exist.
            return record == null ? null : GetDynamicRequirements(record);
        }

        // требования по формулам стоимости предмета (itemCostName, по умолчанию records/game/itemcost.dbr):
        // переменные <класс>LevelEquation, <класс>StrengthEquation... от itemLevel и totalAttCount
        private static NTQVIRequirements GetDynamicRequirements(DBRecordCollection record)
        {
            string costId = record.GetString("itemCostName");
            // When the record names no cost table, the default itemcost record is used. A missing
            // table gives no requirements.
            DBRecordCollection cost = GetRecord(costId != string.Empty ? costId : "records/game/itemcost.dbr");
            if (cost == null) return null;
            string itemClass = record.GetString("Class");
            // Takes the class part after the first underscore and lowercases its first letter, so
            // "WeaponMelee_Sword" reads variables such as swordLevelEquation. With no underscore,
            // IndexOf gives -1 and the whole class is used; a trailing underscore gives null.
            string prefix = itemClass.Substring(itemClass.IndexOf('_') + 1);
            if (prefix == string.Empty) return null;
            prefix = char.ToLowerInvariant(prefix[0]) + prefix.Substring(1);
            string itemLevel = record.GetInt32("itemLevel").ToString(CultureInfo.InvariantCulture);
            // totalAttCount counts the record's variables that are known attributes and hold a
            // non-zero value.
            string attCount = record.variables.Keys.Count(k => ItemAttributes.GetAttributeData(k) != null && IsNonZero(record.GetString(k))).ToString(CultureInfo.InvariantCulture);
            var calc = new ILCalc.CalcContext<double>();
            Func<string, int> eval = name =>
            {
                string equation = cost.GetString(prefix + name + "Equation");
                if (equation == string.Empty) return 0;
                // Names are replaced as invariant-culture numbers, so "itemLevel*0.9" at level 40
                // becomes "40*0.9", which evaluates to 36.
                equation = equation.Replace("itemLevel", itemLevel).Replace("totalAttCount", attCount);
                // Rounded up, so 35.2 becomes 36. A missing equation gives 0 for that requirement.
                return (int)Math.Ceiling(calc.Evaluate(equation));
            };
            return new NTQVIRequirements { LevelMin = eval("Level"), STR = eval("Strength"), DEX = eval("Dexterity"), INT = eval("Intelligence") };
        }

        // HTML требований (Requirements заполняются при чтении описания из базы)
        public string GetRequirements()
        {
            var sb = new StringBuilder();
            string color = Database.HtmlColor(GetColor(ItemStyle.Mundane));
            Action<string, int> line = (text, value) =>
            {
                // Requirements of 0 produce no line.
                if (value > 0) sb.AppendFormat("<font color={0}>{1}: {2}</font><br>", color, Database.MakeSafeForHtml(text), value);
            };
            line("Level", Requirements.LevelMin);
            line("Strength", Requirements.STR);
            line("Dexterity", Requirements.DEX);
            line("Intelligence", Requirements.INT);
            return sb.ToString();
        }

        #endregion

        #region имя и описание

        public override string ToString()
        {
            return ToString(false, false);
        }

        public string ToString(bool basicInfoOnly, bool relicInfoOnly)
        {
            // Returns only the relic text, which is empty when there is no relic.
            if (relicInfoOnly) return relicText;
            string name = Name;
            if (basicInfoOnly) return name;
            if (relicText != "") name += " (" + relicText + ")";
            // A stack is shown as "Name (relic) (5)". A single item gets no count.
            if (StackSize > 1) name += " (" + StackSize.ToString(CultureInfo.InvariantCulture) + ")";
            return name;
        }

        public string NameString()
        {
            return baseText;
        }

        // withGender: в роде основы предмета, иначе в мужском роде
        public string PrefixString(bool withGender)
        {
            // Without gender, the affix record is looked up again on each call instead of using
            // the cached text.
            return withGender ? prefixText : AffixText(PrefixID, "[ms]");
        }

        public string SuffixString(bool withGender)
        {
            return withGender ? suffixText : AffixText(SuffixID, "[ms]");
        }

        private static bool IsNonZero(string value)
        {
            double d;
            // Empty means zero. Text that is not a number, such as a record path, counts as
            // non-zero, and "0.0" counts as zero.
            return value != string.Empty && (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d != 0);
        }

        // HTML-описание: имя и атрибуты записей предмета; заполняет Bonuses
        // _appendAdditiveAttribs: добавить атрибуты аффиксов, реликвий и т.п. к атрибутам основы
        // _overrideExisting: заменить значение уже собранного бонуса
        public string GetAttributes(bool _appendAdditiveAttribs, bool _overrideExisting)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("<font color={0}><b>{1}</b></font><br>", Database.HtmlColor(GetColor()), Database.MakeSafeForHtml(ToString(false, false)));
            // Without additive attributes, only the base record contributes. Otherwise each id is
            // read in this order, and empty ids are skipped through GetRecord.
            var ids = _appendAdditiveAttribs
                ? new[] { BaseItemId, PrefixID, SuffixID, RelicID, RelicBonusId, Relic2ID, Relic2BonusId, AugmentId, ModifierId, TransmuteId }
                : new[] { BaseItemId };
            string color = Database.HtmlColor(GetColor(TQColor.Aqua));
            foreach (string id in ids)
            {
                DBRecordCollection record = GetRecord(id);
                if (record == null) continue;
                foreach (string key in record.variables.Keys)
                {
                    // Internal variables and requirements are skipped. Requirements are shown by
                    // GetRequirements instead.
                    if (NotWantedAttributes.Contains(key.ToUpperInvariant()) || Hidden4FilterAttributes.Contains(key.ToUpperInvariant())) continue;
                    ItemAttributesData data = ItemAttributes.GetAttributeData(key);
                    string value = record.GetString(key);
                    // Only variables known to ItemAttributes with a non-zero value produce a line
                    // and a bonus.
                    if (data == null || !IsNonZero(value)) continue;
                    string text = Database.CleanupItemName(Database.DB.GetItemAttributeFriendlyText(key, true) ?? key);
                    // текст игры несёт место значения: "{%.0f0}% Fire Resistance"; без него "текст: значение"
                    text = Regex.IsMatch(text, @"\{%[^}]*\}") ? Regex.Replace(text, @"\{%[^}]*\}", value) : text + ": " + value;
                    sb.AppendFormat("<font color={0}>{1}</font><br>", color, Database.MakeSafeForHtml(text));
                    // Bonuses are keyed by effect plus variable. Values are not summed: the first
                    // one stays unless _overrideExisting, in which case a later record's value,
                    // such as a prefix after the base, replaces it.
                    NTQVIBonus bonus = Bonuses.Find(b => b.Name == data.Effect && b.Var == data.Variable);
                    if (bonus == null)
                        Bonuses.Add(new NTQVIBonus { Name = data.Effect, Var = data.Variable, Value = value });
                    else if (_overrideExisting)
                        bonus.Value = value;
                }
            }
            return sb.ToString();
        }

        // HTML: имя набора и его предметы
        public string GetItemSetString()
        {
            // Under D2, set names come from the D2 tables instead of set records.
            if (TQData.IsDiablo2) return ItemSetStringD2();
            DBRecordCollection set = GetRecord(SetName);
            if (set == null) return "";
            var sb = new StringBuilder();
            // itemIsSetBonus true always returns yellow, so the set title ignores ItemStyle.
            sb.AppendFormat("<font color={0}><b>{1}</b></font><br>", Database.HtmlColor(GetColor(ItemStyle, true)),
                Database.MakeSafeForHtml(Database.DB.GetFriendlyName(set.GetString("setName")) ?? SetName));
            string color = Database.HtmlColor(GetColor(ItemStyle.Mundane));
            // A set without setMembers prints only its title, and members without a record are
            // skipped.
            foreach (string member in set.GetAllStrings("setMembers") ?? new string[0])
            {
                DBRecordCollection record = GetRecord(member);
                if (record == null) continue;
                string tag = record.GetString("itemNameTag");
                if (tag == string.Empty) tag = record.GetString("description");
                sb.AppendFormat("<font color={0}>{1}</font><br>", color, Database.MakeSafeForHtml(Database.DB.GetFriendlyName(tag, Database.DB.GetTagGender(tag)) ?? member));
            }
            return sb.ToString();
        }

        // текстовые теги описаний классов, редкостей и артефактов
        public static string GetItemClassDescTag(string itemClass)
        {
            // "WeaponMelee_Sword" gives "tagItemSword". A class without an underscore gives an
            // empty tag.
            int i = itemClass.IndexOf('_');
            return i < 0 ? "" : "tagItem" + itemClass.Substring(i + 1);
        }

        public static string GetItemRarityDescTag(string rarity)
        {
            return "tagItemRarity" + rarity;
        }

        public static string GetArtifactClassificationTag(string classification)
        {
            return "tagArtifactClass" + classification;
        }

        #endregion

        #region цвета

        public Color GetColor()
        {
            // Under D2, the cached quality name is used, and socketed items of an unlisted quality
            // turn gray. The other games map ItemStyle.
            return TQData.IsDiablo2 ? GetColorD2(d2Quality, D2_SocketCount > 0) : GetColor(ItemStyle);
        }

        public static Color GetColor(ItemStyle style, bool itemIsSetBonus = false)
        {
            // The set-bonus flag wins over any style.
            if (itemIsSetBonus) return GetColor(TQColor.Yellow);
            switch (style)
            {
                case ItemStyle.Broken: return GetColor(TQColor.DarkGray);
                case ItemStyle.Common: return GetColor(TQColor.Yellow);
                // Upper-case style names share the colors of their mixed-case counterparts.
                case ItemStyle.Rare:
                case ItemStyle.RARE: return GetColor(TQColor.Green);
                case ItemStyle.Epic:
                case ItemStyle.EPIC: return GetColor(TQColor.Blue);
                case ItemStyle.Legendary:
                case ItemStyle.LEGENDARY:
                case ItemStyle.Quest: return GetColor(TQColor.Purple);
                case ItemStyle.Relic: return GetColor(TQColor.Orange);
                case ItemStyle.Potion:
                case ItemStyle.Red: return GetColor(TQColor.Red);
                case ItemStyle.Scroll: return GetColor(TQColor.YellowGreen);
                case ItemStyle.Parchment: return GetColor(TQColor.Blue);
                case ItemStyle.Formulae:
                case ItemStyle.Artifact: return GetColor(TQColor.Turquoise);
                case ItemStyle.Runeword: return GetColor(TQColor.golden);
            }
            // Mundane and any style without a case are white.
            return GetColor(TQColor.White);
        }

        public static Color GetColor(TQColor color)
        {
            switch (color)
            {
                case TQColor.Aqua: return Color.FromArgb(0, 255, 255);
                case TQColor.Blue: return Color.FromArgb(0, 163, 255);
                case TQColor.LightCyan: return Color.FromArgb(224, 255, 255);
                case TQColor.DarkGray: return Color.FromArgb(153, 153, 153);
                case TQColor.Fuschia: return Color.FromArgb(255, 0, 255);
                case TQColor.Green: return Color.FromArgb(64, 255, 64);
                case TQColor.Indigo: return Color.FromArgb(75, 0, 130);
                case TQColor.Khaki: return Color.FromArgb(195, 176, 145);
                case TQColor.YellowGreen: return Color.FromArgb(145, 203, 0);
                case TQColor.Maroon: return Color.FromArgb(128, 0, 0);
                case TQColor.Orange: return Color.FromArgb(255, 173, 0);
                case TQColor.Purple: return Color.FromArgb(217, 5, 255);
                case TQColor.Red: return Color.FromArgb(255, 0, 0);
                case TQColor.Silver: return Color.FromArgb(224, 224, 224);
                case TQColor.Turquoise: return Color.FromArgb(0, 255, 209);
                case TQColor.Yellow: return Color.FromArgb(255, 245, 43);
                case TQColor.golden: return Color.FromArgb(199, 179, 119);
                case TQColor.Magic: return Color.FromArgb(105, 105, 255);
            }
            // Any color without a case, including White, gives pure white.
            return Color.FromArgb(255, 255, 255);
        }

        // буква цветового тега игры ({^K} или ^K)
        public static Color GetColorTagByLetter(string letter)
        {
            // Matching ignores case, so "k" and "K" both give khaki. Any other letter gives white.
            switch (letter.ToUpperInvariant())
            {
                case "A": return GetColor(TQColor.Aqua);
                case "B": return GetColor(TQColor.Blue);
                case "C": return GetColor(TQColor.LightCyan);
                case "D": return GetColor(TQColor.DarkGray);
                case "F": return GetColor(TQColor.Fuschia);
                case "G": return GetColor(TQColor.Green);
                case "I": return GetColor(TQColor.Indigo);
                case "K": return GetColor(TQColor.Khaki);
                case "L": return GetColor(TQColor.YellowGreen);
                case "M": return GetColor(TQColor.Maroon);
                case "O": return GetColor(TQColor.Orange);
                case "P": return GetColor(TQColor.Purple);
                case "R": return GetColor(TQColor.Red);
                case "S": return GetColor(TQColor.Silver);
                case "T": return GetColor(TQColor.Turquoise);
                case "Y": return GetColor(TQColor.Yellow);
            }
            return GetColor(TQColor.White);
        }

        // цвет по строке редкости из БД (TItem.Rarity); socketed - D2 предмет с гнёздами
        public static System.Windows.Media.Color GetColor2Rarity(string rarity, bool socketed = false)
        {
            Color c = GetColorD2(rarity, socketed);
            ItemStyle style;
            // The D2 mapping is computed first. Outside D2, a string that Enum.TryParse accepts as
            // an ItemStyle replaces it, so "Epic" gives blue; rejected strings keep the D2 result.
            if (!TQData.IsDiablo2 && Enum.TryParse(rarity, out style)) c = GetColor(style);
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        // цвета качества D2 по имени качества
        private static Color GetColorD2(string quality, bool socketed)
        {
            // Names are matched case-sensitively against the D2_ItemQuality names. Any other name
            // is white, or gray when socketed.
            switch (quality)
            {
                case "Unique": return GetColor(TQColor.golden);
                case "SetItem": return Color.FromArgb(0, 255, 0);
                case "Magic": return GetColor(TQColor.Magic);
                case "Rare": return Color.FromArgb(255, 255, 100);
                case "Craft": return Color.FromArgb(255, 168, 0);
            }
            return socketed ? Color.FromArgb(105, 105, 105) : GetColor(TQColor.White);
        }

        #endregion
    }
}
