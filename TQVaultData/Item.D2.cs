/*
 * Builds an Item from a parsed D2Item. ParseFromD2Stash copies the identity fields and wraps every
 * inserted item as a child Item through the same method. GetD2DBData then reads size, requirements
 * and a composed display name from D2Database tables. Collection entries come in through
 * MakeDummyD2, which has only an id and a page tag, and stored records through FromDBItemD2, which
 * splits the byte dump into the host and its inserted items before parsing. GetAttributes_D2 and
 * D2_PrintProperties render the HTML description and fill Bonuses, adding the stats of inserted
 * items onto matching host stats. The d2Item field stays null for dummies, so every path that
 * reads stats or affix lists checks it first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using D2Data;

namespace TQVaultData
{
    // предмет Diablo II: обёртка D2Item + описание из таблиц D2Database
    public partial class Item
    {
        /// <summary>
        /// Set only by ParseFromD2Stash. It stays null for items built by MakeDummyD2, and then
        /// descriptions stop after the name line and the bitmap lookup gets no gfxIndex.
        /// </summary>
        private D2Item d2Item;

        /// <summary>
        /// Its enum name is also cached in d2Quality by GetD2DBData, and GetColor passes that name
        /// to GetColorD2.
        /// </summary>
        public D2_ItemQuality D2_ItemStyle { get; set; } = D2_ItemQuality.Normal;

        public void ParseFromD2Stash(D2Item item)
        {
            d2Item = item;
            BaseItemId = item.itemCode;
            Seed = item.seed;
            PositionX = (int)item.xOffset;
            PositionY = (int)item.yOffset;
            D2_ItemStyle = item.rarity;
            D2_SocketCount = item.SocketCount;
            // Each inserted item goes through this same method, so it gets its own table lookups,
            // name and Dump, and nesting follows the D2Item tree to any depth.
            D2_InsertedItems = item.InsertedItems.Select(i => { var it = new Item(); it.ParseFromD2Stash(i); return it; }).ToList();
            Dump = item.DUMP;
            D2_SetUniqueName = item.UniqueSetID;
            D2_tier = item.tier;
            PrefixID = item.PrefixName;
            SuffixID = item.SuffixName;
            ModifierId = item.modifierName;
            TransmuteId = item.transmuteName;
            AugmentId = item.augmentName;
            AugmentSeed = item.augmentSeed;
            RelicID = item.relicName ?? "";
            RelicBonusId = item.relicBonus ?? "";
            RelicSeed = item.relicSeed;
            Unknown = item.unknown;
            Var1 = item.var1;
            // Quantity wins when present. Otherwise stackCount is used with a floor of 1, so a
            // stackCount of 0 still gives StackSize 1.
            StackSize = item.Quantity ?? (int)Math.Max(1, item.stackCount);
            ItemLevel = item.ItemLevel;
            // Version below 100 gives DLC "0"; any other version gives an empty tag.
            DLC = item.Version < 100 ? "0" : "";
            // Must run last, because it reads BaseItemId, D2_ItemStyle, D2_SetUniqueName,
            // PrefixID, SuffixID and d2Item, all assigned above.
            GetD2DBData();
        }

        // класс, набор, размер, имя и требования из таблиц D2
        private void GetD2DBData()
        {
            D2Database db = D2Database.DB;
            // Kept as a string so GetColor can pick the D2 color by quality name.
            d2Quality = D2_ItemStyle.ToString();
            Dictionary<string, string> amw = db.GetRow("AMW", BaseItemId);
            ItemClass = db.ItemType(BaseItemId);
            // Size and base requirements come from the AMW row of the base code, and these columns
            // must parse as integers.
            Width = int.Parse(amw["invwidth"]);
            Height = int.Parse(amw["invheight"]);
            Requirements = new NTQVIRequirements { LevelMin = int.Parse(amw["levelreq"]), STR = int.Parse(amw["reqstr"]), DEX = int.Parse(amw["reqdex"]) };

            // The base name's grammatical gender is passed to every later name lookup, so the
            // affix and set/unique names agree with it.
            string gender = db.GetGenera(BaseItemId);
            baseText = db.GetFriendlyName(BaseItemId, gender);
            prefixText = suffixText = "";
            SetName = "";
            Dictionary<string, string> row = null;
            // Set items read their row from SETITEMS. Every other quality that carries a
            // set/unique id reads UNIQUEITEMS.
            if (D2_SetUniqueName != null)
                row = db.GetRow(D2_ItemStyle == D2_ItemQuality.SetItem ? "SETITEMS" : "UNIQUEITEMS", D2_SetUniqueName);
            if (row != null)
            {
                // The set or unique name takes the prefix slot, so Name becomes "<unique name>
                // <base name>".
                prefixText = db.GetFriendlyName(row["name"], gender);
                if (D2_ItemStyle == D2_ItemQuality.SetItem) SetName = row["set"];
                // The level requirement is the larger of the two values. For example, a base
                // levelreq of 12 and a row 'lvl req' of 30 give 30.
                Requirements.LevelMin = Math.Max(Requirements.LevelMin, int.Parse(row["lvl req"]));
            }
            else if (d2Item != null && D2_ItemStyle == D2_ItemQuality.Magic)
            {
                // Only the first magic prefix and the first magic suffix are named. A missing one
                // yields an empty string from AffixNameD2.
                prefixText = AffixNameD2("MAGICPREFIX", d2Item.MagicPrefixes.FirstOrDefault(), gender);
                suffixText = AffixNameD2("MAGICSUFFIX", d2Item.MagicSuffixes.FirstOrDefault(), gender);
            }
            else if (D2_ItemStyle == D2_ItemQuality.Rare || D2_ItemStyle == D2_ItemQuality.Craft)
                prefixText = (AffixNameD2("RAREAFFIX", PrefixID, gender) + " " + AffixNameD2("RAREAFFIX", SuffixID, gender)).Trim();
            else if (d2Item != null && d2Item.qualityEx != null)
                prefixText = db.GetQualityExDesc(D2_ItemStyle, d2Item.qualityEx.Value, gender);
            // Empty parts are dropped, so a normal item is just its base name and a magic one
            // reads "prefix base suffix".
            Name = string.Join(" ", new[] { prefixText, baseText, suffixText }.Where(s => !string.IsNullOrEmpty(s)));
        }

        private static string AffixNameD2(string table, string id, string gender)
        {
            // An empty id or "0" means no affix. Otherwise the row's code column is turned into a
            // gendered friendly name.
            if (string.IsNullOrEmpty(id) || id == "0") return "";
            return D2Database.DB.GetFriendlyName(D2Database.DB.GetRow(table, id)["code"], gender);
        }

        private Bitmap LoadBitmapD2()
        {
            // Unique and set art is looked up by the set/unique id, and everything else by base
            // code. gfxIndex is passed only when a parsed item exists.
            string rarity = D2_ItemStyle == D2_ItemQuality.Unique ? "UNIQUE" : D2_ItemStyle == D2_ItemQuality.SetItem ? "SET" : "NORMAL";
            return D2Database.DB.LoadBitmap(rarity, rarity == "NORMAL" ? BaseItemId : D2_SetUniqueName, d2Item?.gfxIndex);
        }

        // предмет коллекции: pageTag "<страница>-Unique" / "<страница>-SetItem" выбирает таблицу; иначе код обычного предмета
        private void MakeDummyD2(string pageTag)
        {
            // Reset first, so an untagged page always gives a Normal item.
            D2_ItemStyle = D2_ItemQuality.Normal;
            // On a Unique or SetItem page, BaseItemId arrives holding the unique/set id. That id
            // moves into D2_SetUniqueName and is replaced by the real base code, so the AMW lookup
            // in GetD2DBData finds the base row.
            if (pageTag.EndsWith("-Unique") || pageTag.EndsWith("-SetItem"))
            {
                D2_ItemStyle = pageTag.EndsWith("-Unique") ? D2_ItemQuality.Unique : D2_ItemQuality.SetItem;
                D2_SetUniqueName = BaseItemId;
                BaseItemId = D2Database.DB.BaseItemCode(BaseItemId, D2_ItemStyle);
            }
            GetD2DBData();
        }

        // Dump из БД: [n][n смещений][биты предмета][биты вставленных предметов] (GameData.CreateDBItemFromSSItem)
        private void FromDBItemD2(DBModel.TItem dbItem)
        {
            // Byte 0 is the count n, followed by n one-byte start offsets. Each offset is a single
            // byte, so every part except the last must start below 256.
            byte[] dump = dbItem.Dump;
            int n = dump[0];
            // Boundaries run from the first byte after the offset table to the end. For example,
            // with n=2, offsets 10 and 25 and length 40, the bounds are [3,10,25,40] and the parts
            // are bytes 3–9, 10–24 and 25–39.
            var bounds = new List<int> { 1 + n };
            for (int i = 1; i <= n; i++) bounds.Add(dump[i]);
            bounds.Add(dump.Length);
            var parts = new List<D2Item>();
            for (int i = 0; i + 1 < bounds.Count; i++)
            {
                var bytes = new byte[bounds[i + 1] - bounds[i]];
                Array.Copy(dump, bounds[i], bytes, 0, bytes.Length);
                var part = new D2Item();
                part.read(new BitStream(bytes));
                // Each part keeps its own bytes, which ParseFromD2Stash copies into Dump for the
                // host and for each inserted item.
                part.DUMP = bytes;
                parts.Add(part);
            }
            // The first part is the host. The rest are attached as its inserted items before
            // parsing, so ParseFromD2Stash wraps them as child Items.
            parts[0].InsertedItems.AddRange(parts.Skip(1));
            ParseFromD2Stash(parts[0]);
            // Called only to fill Bonuses, without clearing existing entries; the returned HTML is
            // discarded.
            GetAttributes_D2(false);
        }

        // HTML: имя комплекта и его предметы
        private string ItemSetStringD2()
        {
            // GetD2DBData sets SetName only for SetItem quality, so every other item prints
            // nothing here.
            if (SetName == "") return "";
            D2Database db = D2Database.DB;
            var sb = new StringBuilder();
            sb.AppendFormat("<font color={0}><b>{1}</b></font><br>", Database.HtmlColor(GetColor(D2_ItemQuality.SetItem)), Database.MakeSafeForHtml(db.GetFriendlyName(SetName)));
            // Each member id of the set is resolved through its SETITEMS row to a display name.
            foreach (string id in db.GetSetsItemList(SetName))
                sb.AppendFormat("{0}<br>", Database.MakeSafeForHtml(db.GetFriendlyName(db.GetRow("SETITEMS", id)["name"])));
            return sb.ToString();
        }

        public static Color GetColor(D2_ItemQuality quality, bool socketed = false, bool ethereal = false)
        {
            // Ethereal overrides quality with gray. Otherwise the enum name goes through the same
            // name-based table used for stored rarity strings.
            return ethereal ? Color.FromArgb(105, 105, 105) : GetColorD2(quality.ToString(), socketed);
        }

        // HTML-описание D2 (имя, база, свойства предмета, рунного слова и вставленных предметов); заполняет Bonuses
        public string GetAttributes_D2(bool _overrideExisting, bool showDebugInfo = false)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("<font color={0}><b>{1}</b></font><br>", Database.HtmlColor(GetColor()), Database.MakeSafeForHtml(Name));
            // Items without a parsed D2Item show only their name line.
            if (d2Item == null) return sb.ToString();
            if (d2Item.Defense != null) sb.AppendFormat("Defense: {0}<br>", d2Item.Defense);
            if (d2Item.BaseDamageMax > 0) sb.AppendFormat("Damage: {0}-{1}<br>", d2Item.BaseDamageMin, d2Item.BaseDamageMax);
            if (d2Item.MaxDurability > 0) sb.AppendFormat("Durability: {0}/{1}<br>", d2Item.Durability, d2Item.MaxDurability);
            // The debug line shows base code, item level and seed for identifying the entry.
            if (showDebugInfo) sb.AppendFormat("[{0} ilvl {1} seed {2}]<br>", BaseItemId, ItemLevel, Seed);
            // With override, Bonuses is rebuilt from scratch. Without it, D2_PrintProperties only
            // adds names that are not yet present.
            if (_overrideExisting) Bonuses.Clear();
            var output = new List<string>();
            // Stats of all inserted items are collected into one flat list, so the merge can add
            // them onto the host's matching stats. Children without a parsed item contribute
            // nothing.
            var inserted = D2_InsertedItems.Where(i => i.d2Item != null).SelectMany(i => i.d2Item.MagicItemStats).ToList();
            // Host magic and runeword stats are printed as one list in the magic color, before
            // merging.
            D2_PrintProperties(output, d2Item.MagicItemStats.Concat(d2Item.RunewordItemStats).ToList(), Database.HtmlColor(GetColor(TQColor.Magic)), false, Bonuses, inserted);
            // D2_PrintProperties appends exactly one string, so output[0] holds the whole list.
            sb.Append(output[0]);
            return sb.ToString();
        }

        // строки свойств (<li>) в output[0]; addedProps (свойства вставленных предметов) складываются с props; bonuses (если не null) получает свойства
        public static void D2_PrintProperties(List<string> output, List<D2_ItemStatInfo> props, string htmlColor, bool isGroup, List<NTQVIBonus> bonuses, List<D2_ItemStatInfo> addedProps)
        {
            // New objects carry Min and Max, so the summing below never changes the stat objects
            // of the host or its inserted items.
            Func<D2_ItemStatInfo, D2_ItemStatInfo> copy = p => new D2_ItemStatInfo { id = p.id, order = p.order, Min = p.Min, Max = p.Max, Values = p.Values };
            var merged = props.Select(copy).ToList();
            foreach (var added in addedProps)
            {
                // A stat merges only with one that has the same id and an equal Values sequence.
                // For example, host +10 and jewel +5 of that stat become a single +15 line, while
                // different Values stay separate lines.
                var same = merged.FirstOrDefault(p => p.id == added.id && p.Values.SequenceEqual(added.Values));
                if (same == null)
                    merged.Add(copy(added));
                else
                {
                    same.Min += added.Min;
                    same.Max += added.Max;
                }
            }
            var sb = new StringBuilder();
            foreach (var prop in merged)
            {
                // Each merged stat becomes one list item. The second ToString form is the Bonuses
                // key, and a key already present is not added again, so its first value stays.
                sb.AppendFormat("<li style='list-style:none'><font color={0}>{1}</font>&nbsp;</li>", htmlColor, Database.MakeSafeForHtml(prop.ToString(isGroup, false)));
                string name = prop.ToString(isGroup, true);
                if (bonuses != null && !bonuses.Any(b => b.Name == name))
                    bonuses.Add(new NTQVIBonus { Name = name, Var = "", Value = prop.MinMax.ToString() });
            }
            output.Add(sb.ToString());
        }
    }
}
