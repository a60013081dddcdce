/*
 * Reads and rewrites a shared-stash save. CSSSFile.read parses the file header (signature,
 * version, optional shared gold, page count) and then each page header. It cuts out the item bytes
 * of a page up to the next "ST" signature and hands them to a BitStream, from which D2Item.read
 * decodes one item at a time, field by field, using D2Database tables for item types and stat bit
 * widths. Each item keeps its raw bytes in DUMP, and items that follow a socketed item are
 * attached to it until its filled-socket count is used up. On save, D2Item.write patches the
 * grid-position bits inside DUMP before copying it out, and CSSSFile.write writes the header and
 * then each page.
 */
using StormLibSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows.Documents;
using Path = System.IO.Path;
using System.Runtime;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Windows.Threading;
using System.CodeDom;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using System.IO.Compression;
using System.CodeDom.Compiler;

namespace D2Data
{
    public class D2Item
    {
        public string itemCode;
        public string relicName;
        public string relicBonus;

        /// <summary>
        /// Set by read: 3 bits wide in D2R mode, 8 bits otherwise. ReadPropertyData compares it
        /// with 0x65 to choose between the "Save Bits"/"Save Add" columns and the "1.09-" columns.
        /// </summary>
        public byte Version = 0;
        /// <summary>
        /// Raw bytes of this item exactly as read. CSSSFile.read fills it after read returns, and
        /// write sends it back out (after patching the position bits unless issock is set), so any
        /// field change not written into DUMP is lost on save.
        /// </summary>
        public byte[] DUMP = null;
        public uint stackCount;
        public uint seed;
        public uint relicSeed;
        public uint unknown;

        public string PrefixName = "";
        public string SuffixName = "";
        /// <summary>
        /// Looked up from D2Database by itemCode as soon as the code is decoded.
        /// </summary>
        public int tier = 0;
        public string modifierName = "";
        public string transmuteName = "";
        public uint augmentSeed;
        public string augmentName = "";
        public uint var1;
        /// <summary>
        /// xOffset and yOffset are 4-bit grid coordinates from the stream; write turns each back
        /// into exactly four binary digits.
        /// </summary>
        public float xOffset;
        public float yOffset;

        // Extended flags
        public ItemLocation Location = ItemLocation.Stored;
        public StorageType StorageId = StorageType.Unknown;
        public EquipmentLocation PositionOnBody = EquipmentLocation.None;
        /// <summary>
        /// Defaults to Craft but read overwrites it with the 4-bit quality on every non-simple
        /// item.
        /// </summary>
        public D2_ItemQuality rarity = D2_ItemQuality.Craft;
        /// <summary>
        /// Read only for Low and Superior quality; null otherwise.
        /// </summary>
        public byte? qualityEx = null;
        /// <summary>
        /// Null when the 1-bit presence flag before it is clear, otherwise a 3-bit value.
        /// </summary>
        public byte? gfxIndex = null;
        /// <summary>
        /// 11-bit value, present only when its 1-bit flag is set.
        /// </summary>
        public ushort? AutoMagicIndex = null;

        // Filling
        public byte SocketCount = 0;
        /// <summary>
        /// 3-bit count of filled sockets; CSSSFile.read attaches this many following items to the
        /// item as InsertedItems.
        /// </summary>
        public byte SocketFilled = 0;

        // Recursive item
        public List<D2Item> InsertedItems = new List<D2Item>();

        /// <summary>
        /// 7 bits from the stream.
        /// </summary>
        public int ItemLevel = 0;

        // Item Stats
        public ushort? MaxDurability = null, Durability = null, Defense = null;
        /// <summary>
        /// These base values come from the item's "AMW" table row, not from the bit stream, and are
        /// filled only for weapons and armor.
        /// </summary>
        public int BaseDefenseMin = 0, BaseDefenseMax = 0, BaseDamageMin = 0, BaseDamageMax = 0;
        public int BaseDamage2HMin = 0, BaseDamage2HMax = 0, BaseDamageThrowMin = 0, BaseDamageThrowMax = 0;
        /// <summary>
        /// 9 bits, present only for items of type "Stackable".
        /// </summary>
        public ushort? Quantity = null;
        public bool IsEthereal = false;

        // Bonuses
        public List<string> MagicPrefixes = new List<string>(), MagicSuffixes = new List<string>();

        // Set stuff
        public string UniqueSetID = null;
        /// <summary>
        /// 16-bit index, read only when the runeword flag bit is set.
        /// </summary>
        public ushort? RunewordNameIndex = null;

        // Property lists
        public List<D2_ItemStatInfo> MagicItemStats = new List<D2_ItemStatInfo>();
        /// <summary>
        /// Keyed 2 through 6, one entry for each of the five set-bonus flag bits; read always
        /// creates all five keys for a set item, even those with empty lists.
        /// </summary>
        public Dictionary<int, List<D2_ItemStatInfo>> SetItemStats = new Dictionary<int, List<D2_ItemStatInfo>>();
        public List<D2_ItemStatInfo> RunewordItemStats = new List<D2_ItemStatInfo>();

        /// <summary>
        /// Decodes one item from the current BitStream position. Every field is read in a fixed
        /// order, and unused values are still read, because each read advances the stream; dropping
        /// or resizing any read shifts every later field. Ear, gold and simple items return early,
        /// and most paths pad to the next byte boundary so the next item starts on a whole byte.
        /// </summary>
        public void read(BitStream bs)
        {
            try
            {
                // Outside D2R mode each item starts with a two-byte ASCII header, which is read
                // and then discarded.
                if (!D2Database.IsD2R)
                {
                    string JM = Encoding.ASCII.GetString(bs.ReadReversedBytes(2));
                }

                // Header flag bits, read one bit at a time. Only IsIdentified through IsRuneword
                // change what follows: IsEar, IsSimpleItem, IsSocketable, IsPersonalized and
                // IsRuneword choose later branches.
                bool Uk = Convert.ToBoolean(bs.ReadReversed(1));//is Unknown
                var Zero = bs.ReadReversed(2);
                bool RA = Convert.ToBoolean(bs.ReadReversed(1));

                bool IsIdentified = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk5 = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk6 = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk7 = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk8 = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk9 = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk10 = Convert.ToBoolean(bs.ReadReversed(1));
                bool IsSocketable = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk12 = Convert.ToBoolean(bs.ReadReversed(1));
                bool IsNewItem = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk14 = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk15 = Convert.ToBoolean(bs.ReadReversed(1));
                bool IsEar = Convert.ToBoolean(bs.ReadReversed(1));
                bool IsStarter = Convert.ToBoolean(bs.ReadReversed(1));
                var Zero2 = bs.ReadReversed(3);
                bool IsSimpleItem = Convert.ToBoolean(bs.ReadReversed(1));
                IsEthereal = Convert.ToBoolean(bs.ReadReversed(1));
                bool Unk23 = Convert.ToBoolean(bs.ReadReversed(1));
                bool IsPersonalized = Convert.ToBoolean(bs.ReadReversed(1));
                bool Zero3 = Convert.ToBoolean(bs.ReadReversed(1));
                bool IsRuneword = Convert.ToBoolean(bs.ReadReversed(1));
                var Unk2 = bs.ReadReversed(5);

                // The version field is 3 bits in D2R mode. Otherwise it is 8 bits, followed by 2
                // more bits that are skipped.
                if (D2Database.IsD2R) Version = Convert.ToByte(bs.ReadReversed(3));
                else
                {
                    Version = Convert.ToByte(bs.ReadReversed(8));
                    var blank_2 = bs.ReadReversed(2);
                }


                // Fixed-width placement fields: location 3 bits, body position 4, x 4, y 4,
                // storage 3.
                Location = (ItemLocation)bs.ReadReversed(3);
                PositionOnBody = (EquipmentLocation)bs.ReadReversed(4);
                xOffset = Convert.ToByte(bs.ReadReversed(4));
                yOffset = Convert.ToByte(bs.ReadReversed(4));

                System.Console.WriteLine("yOffset=" + yOffset.ToString());

                StorageId = (StorageType)bs.ReadReversed(3);

                // Ear items hold a 3-bit class, a 7-bit level and a 7-bit-per-character name, then
                // pad to a byte boundary and return with no item code.
                if (IsEar)
                {
                    CharacterClass EarCharClass = (CharacterClass)bs.ReadReversed(3);
                    byte EarLevel = Convert.ToByte(bs.ReadReversed(7));
                    string EarName = bs.ReadReversedString(7);
                    // Padding example: at bit position 45, 45 % 8 = 5, so 3 bits are read to reach
                    // 48.
                    if (bs.Position % 8 > 0)
                        bs.ReadReversed(8 - bs.Position % 8);
                    return;
                }

                if (D2Database.IsD2R)
                {
                    // D2R item codes are Huffman-coded; the decoded text is trimmed of NUL and
                    // space characters so table lookups match.
                    itemCode = D2RHuffman.DecodeFromBitStream(bs, 4);
                    itemCode = itemCode.Trim(new char[] {'\0', ' '});

                }
                else itemCode = bs.ReadReversedString(3, 8);

                System.Console.WriteLine("++++++++++ itemCode=" + itemCode);

                // Needs itemCode, so it must come after the code is decoded.
                tier = D2Database.DB.GetTier(itemCode);

                if (!D2Database.IsD2R)
                {
                    // Outside D2R mode one extra byte follows the code and is discarded.
                    var DC0 = bs.ReadReversedByte();
                }

                // Gold: one flag bit chooses a 32-bit or a 12-bit amount. The amount is not
                // stored, and read returns straight after it.
                if (itemCode == "gld")
                {
                    uint stacked = Convert.ToBoolean(bs.ReadReversed(1)) ? Convert.ToUInt32(bs.ReadReversed(32)) : Convert.ToUInt32(bs.ReadReversed(12));

                    return;
                }


                var spaceOffset = 0;
                var spaceBits = 0;
                // In D2R mode a simple item of type "Quest" carries a value whose width comes from
                // ITEMSTATCOST row 356, minus that row's Save Add. Every D2R simple item then has
                // one more bit to skip.
                if (D2Database.IsD2R)
                {
                    if (IsSimpleItem)
                    {
                        if (D2Database.DB.IsType(itemCode, "Quest"))
                        {
                            var questBits = int.Parse(D2Database.DB.GetRow("ITEMSTATCOST", "356")["Save Bits"]);
                            spaceBits = Convert.ToUInt16(bs.ReadReversed(questBits));
                            spaceBits -= ushort.Parse(D2Database.DB.GetRow("ITEMSTATCOST", "356")["Save Add"]);
                        }

                        bs.ReadReversed(1);
                    }
                }

                // Simple items stop here, after padding to a byte boundary, so they get no seed,
                // quality, stats or property lists.
                if (IsSimpleItem)
                {
                    spaceOffset = bs.Position % 8;
                    if (spaceOffset > 0)
                        bs.ReadReversed(8 - spaceOffset);
                    return;
                }

                SocketFilled = Convert.ToByte(bs.ReadReversed(3));

                // 32-bit seed, then the 7-bit item level, then the 4-bit quality that decides the
                // branches below.
                seed = Convert.ToUInt32(bs.ReadReversed(32));
                ItemLevel = Convert.ToByte(bs.ReadReversed(7));

                D2_ItemQuality quality = (D2_ItemQuality)bs.ReadReversed(4);
                rarity = quality;

                bool keyExists = Convert.ToBoolean(bs.ReadReversed(1));
                gfxIndex = keyExists ? Convert.ToByte(bs.ReadReversed(3)) : (byte?)null;
                System.Console.WriteLine("gfxIndex=" + gfxIndex.ToString());




                bool isDefaultClassAutomagic = Convert.ToBoolean(bs.ReadReversed(1));
                if (isDefaultClassAutomagic)
                {
                    AutoMagicIndex = Convert.ToUInt16(bs.ReadReversed(11));
                }


                qualityEx = quality == D2_ItemQuality.Low || quality == D2_ItemQuality.Superior
                    ? Convert.ToByte(bs.ReadReversed(3))
                    : (byte?)null;

                // Charm, tome and body-part quantities are read only for Normal quality. Their
                // values are dropped, but the 12, 5 or 10 bits must still be consumed.
                ushort? QuantityP = quality == D2_ItemQuality.Normal && D2Database.DB.IsType(itemCode, "Charm") ? Convert.ToUInt16(bs.ReadReversed(12)) : (ushort?)null;

                byte? BonusQuantity = quality == D2_ItemQuality.Normal && D2Database.DB.IsType(itemCode, "ScrollOrTome") ? Convert.ToByte(bs.ReadReversed(5)) : (byte?)null;

                ushort? BonusQuantity2 = quality == D2_ItemQuality.Normal && D2Database.DB.IsType(itemCode, "BodyPart") ? Convert.ToUInt16(bs.ReadReversed(10)) : (ushort?)null;

                // Parsing prefixes
                if (quality == D2_ItemQuality.Magic)
                {
                    // Magic items always have one 11-bit prefix id and one 11-bit suffix id,
                    // stored as decimal strings.
                    MagicPrefixes.Add(Convert.ToUInt16(bs.ReadReversed(11)).ToString());
                    MagicSuffixes.Add(Convert.ToUInt16(bs.ReadReversed(11)).ToString());
                }

                // Rare and Craft items store two 8-bit name ids, then three rounds of an optional
                // prefix and an optional suffix. For example, flags 1,0 / 1,1 / 0,0 give two
                // prefixes and one suffix, using 6 flag bits plus 3 × 11 bits.
                bool haveBonuses = quality == D2_ItemQuality.Rare || quality == D2_ItemQuality.Craft;
                PrefixName = haveBonuses ? Convert.ToByte(bs.ReadReversed(8)).ToString() : "";
                SuffixName = haveBonuses ? Convert.ToByte(bs.ReadReversed(8)).ToString() : "";

                if (haveBonuses)
                {
                    for (uint i = 0; i < 3; i++)
                    {
                        bool prefixExists = Convert.ToBoolean(bs.ReadReversed(1));
                        if (prefixExists) MagicPrefixes.Add(Convert.ToUInt16(bs.ReadReversed(11)).ToString());

                        bool suffixExists = Convert.ToBoolean(bs.ReadReversed(1));
                        if (suffixExists) MagicSuffixes.Add(Convert.ToUInt16(bs.ReadReversed(11)).ToString());
                    }
                }

                // Unique and set items carry a 12-bit id, kept as a decimal string; other
                // qualities leave it null.
                bool haveUniqueSetID = quality == D2_ItemQuality.Unique || quality == D2_ItemQuality.SetItem;
                UniqueSetID = haveUniqueSetID ? Convert.ToUInt16(bs.ReadReversed(12)).ToString() : null;

                RunewordNameIndex = IsRuneword ? Convert.ToUInt16(bs.ReadReversed(16)) : (ushort?)null;

                // The personalized name is read only to move the stream past it; it is not stored.
                string PersonalizedName = IsPersonalized ? bs.ReadReversedString(7) : null;

                // When this flag bit is set, 97 bits are skipped.
                var X5 = Convert.ToBoolean(bs.ReadReversed(1));
                if (X5) bs.ReadReversed(97);

                // Armor
                bool isArmor = D2Database.DB.IsType(itemCode, "Armor");
                // Defense width and bias come from ITEMSTATCOST row 31. For example, with Save Add
                // 10, a raw value of 110 gives Defense 100.
                if (isArmor)
                {
                    var defBits = int.Parse(D2Database.DB.GetRow("ITEMSTATCOST", "31")["Save Bits"]);
                    Defense = Convert.ToUInt16(bs.ReadReversed(defBits));
                    Defense = (ushort?)(Defense - ushort.Parse(D2Database.DB.GetRow("ITEMSTATCOST", "31")["Save Add"]));
                }

                bool isWeapon = D2Database.DB.IsType(itemCode, "Weapon");
                // Weapons and armor both take their base stats from the "AMW" row and then read a
                // max durability, stored with the bias from ITEMSTATCOST row 73.
                if (isWeapon || isArmor)
                {
                    Dictionary<string, string> damages = D2Database.DB.GetRow("AMW", itemCode);
                    BaseDefenseMin = int.Parse(damages["minac"]);
                    BaseDefenseMax = int.Parse(damages["maxac"]);
                    BaseDamageMin = int.Parse(damages["mindam"]);
                    BaseDamageMax = int.Parse(damages["maxdam"]);
                    BaseDamage2HMin = int.Parse(damages["2handmindam"]);
                    BaseDamage2HMax = int.Parse(damages["2handmaxdam"]);
                    BaseDamageThrowMin = int.Parse(damages["minmisdam"]);
                    BaseDamageThrowMax = int.Parse(damages["maxmisdam"]);


                    int bits = int.Parse(D2Database.DB.GetRow("ITEMSTATCOST", "73")["Save Bits"]);
                    MaxDurability = Convert.ToUInt16(bs.ReadReversed(bits));
                    MaxDurability = (ushort?)(MaxDurability - ushort.Parse(D2Database.DB.GetRow("ITEMSTATCOST", "73")["Save Add"]));
                }

                // A lifted comparison with null is false, so items that never set MaxDurability
                // read no current durability. A zero maximum also skips it.
                if (MaxDurability > 0)
                {
                    var curWearBits = int.Parse(D2Database.DB.GetRow("ITEMSTATCOST", "72")["Save Bits"]);
                    Durability = Convert.ToUInt16(bs.ReadReversed(curWearBits));
                    Durability = (ushort?)(Durability - ushort.Parse(D2Database.DB.GetRow("ITEMSTATCOST", "72")["Save Add"]));
                }

                System.Console.WriteLine("MaxDurability=" + MaxDurability.ToString());
                System.Console.WriteLine("Durability=" + Durability.ToString());

                if (D2Database.DB.IsType(itemCode, "Stackable"))
                    Quantity = Convert.ToUInt16(bs.ReadReversed(9));

                // The 4-bit socket count is present only when the socketable flag was set.
                if (IsSocketable)
                    SocketCount = Convert.ToByte(bs.ReadReversed(4));

                // For set items, five 1-bit flags say which of the five set-bonus property lists
                // follow the main list.
                byte[] MagicalSetBonusFlags = new byte[5];
                if (quality == D2_ItemQuality.SetItem)
                {
                    for (uint i = 0; i < 5; i++)
                        MagicalSetBonusFlags[i] = Convert.ToByte(bs.ReadReversed(1));
                }

                // Read property lists

                MagicItemStats = ReadPropertyList(bs, "magic").OrderBy(o => o.order).ToList().Reverse<D2_ItemStatInfo>().ToList();

                // Each set-bonus list is sorted by descpriority in ascending order and then
                // reversed, so the highest priority comes first. A flag of 0 leaves an empty list
                // under its key.
                if (quality == D2_ItemQuality.SetItem)
                {
                    for (byte i = 0; i < 5; i++)
                    {
                        var list = new List<D2_ItemStatInfo>();
                        for (byte j = 0; j < MagicalSetBonusFlags[i]; j++)
                            list.AddRange(ReadPropertyList(bs, "set"));

                        SetItemStats[i + 2] = list.OrderBy(o => o.order).ToList().Reverse<D2_ItemStatInfo>().ToList();
                    }
                }

                // The runeword list is kept in stream order, unlike the magic and set lists.
                if (IsRuneword)
                    RunewordItemStats = ReadPropertyList(bs, "runeword");
                

                // Final pad so the next item starts on a whole byte; CSSSFile.read depends on this
                // when it slices DUMP.
                spaceOffset = bs.Position % 8;
                if (spaceOffset > 0)
                    bs.ReadReversed(8 - spaceOffset);

                System.Console.WriteLine("++++++++++ item WAS READ SUCCESSFUL =" + itemCode);


            }
            catch (Exception e)
            {

                // Logs the item code, rarity and transmuteName reached so far, then rethrows so
                // CSSSFile.read aborts the load.
                System.Console.WriteLine("Exception: " + e.Message);
                    System.Console.WriteLine("StackTrace: " + e.StackTrace);
                // выводим данные по ошибке
                System.Console.WriteLine("EEEEEEEEEEEEEEEEEEEEEEEEEE " + itemCode + "\n" + rarity.ToString() + "\n" + transmuteName);

                // и передаем выше, чтоб сработали fail-safes
                throw e;
            }
        }


        // Чтение списка параметров (если этот список от сета, то читать нужно особо)
        private List<D2_ItemStatInfo> ReadPropertyList(BitStream bs, string propBlock)
        {
            // Reads 9-bit stat ids until one has all nine bits set (0x1FF). Each id's data is
            // decoded into the list in stream order, and paired stats add extra entries.
            List<D2_ItemStatInfo> list = new List<D2_ItemStatInfo>();

            while (true)
            {
                // Читаем ID
                int id = Convert.ToInt32(bs.ReadReversed(9));
                if (id == 0x1FF) // Нужно остановиться на каждом наборе свойств
                    break;
                // Читаем данные о свойствах согласно его ID

                ReadPropertyData(bs, list, id, Version);

            }

            return list;
        }

        /// <summary>
        /// Decodes the fields of one stat. The bit widths come from its ITEMSTATCOST row and its
        /// Encode column. Min and Max are always equal, and any extra fields go into Values. Some
        /// ids are directly followed by partner stats that have no id of their own in the stream;
        /// these are read recursively.
        /// </summary>
        private static void ReadPropertyData(BitStream bs, List<D2_ItemStatInfo> list, int id, byte version)
        {
            D2_ItemStatInfo Prop = new D2_ItemStatInfo();
            Prop.id = id;

            Dictionary<string, string> ItemStatCost = D2Database.DB.GetRow("ITEMSTATCOST", Prop.id.ToString());
            if (ItemStatCost == null)
            {
                MessageBox.Show("ItemStatCost row " + id.ToString() + " not found!");
            }

            // descpriority becomes order, which read uses to sort the magic and set lists.
            Prop.order = int.Parse(ItemStatCost["descpriority"]);

            // Version 0x65 and D2R mode use the current columns; any other version uses the
            // "1.09-" columns, which can give different widths and biases.
            var saveBits = int.Parse(ItemStatCost[(version == 0x65 || D2Database.IsD2R) ? "Save Bits" : "1.09-Save Bits"]);
            var saveAdd = int.Parse(ItemStatCost[(version == 0x65 || D2Database.IsD2R) ? "Save Add" : "1.09-Save Add"]);

            // Encode 1: a skill-type field, then the biased value. Both version branches read the
            // same widths.
            if (ItemStatCost["Encode"] == "1")
            {
                if (version == 0x65 || D2Database.IsD2R)
                {
                    // For stat 97 the first field is 10 bits unless "References\playing_vnp.txt"
                    // exists relative to the working directory, in which case it is 9 bits like
                    // every other Encode 1 stat.
                    if (Prop.id == 97 && !File.Exists("References\\playing_vnp.txt"))
                    {
                        int class_ = Convert.ToInt32(bs.ReadReversed(10));

                        Prop.Values.Add(class_);

                        Prop.Min = Convert.ToInt32(bs.ReadReversed(saveBits) - saveAdd);
                        Prop.Max = Prop.Min;
                    }
                    else
                    {
                        int skill_id = Convert.ToInt32(bs.ReadReversed(9));
                        Prop.Values.Add(skill_id);

                        Prop.Min = Convert.ToInt32(bs.ReadReversed(saveBits) - saveAdd);
                        Prop.Max = Prop.Min;
                    }
                }
                else
                {
                    if (Prop.id == 97 && !File.Exists("References\\playing_vnp.txt"))
                    {
                        int class_ = Convert.ToInt32(bs.ReadReversed(10));

                        Prop.Values.Add(class_);

                        Prop.Min = Convert.ToInt32(bs.ReadReversed(saveBits) - saveAdd);
                        Prop.Max = Prop.Min;
                    }
                    else
                    {
                        int skill_id = Convert.ToInt32(bs.ReadReversed(9));
                        Prop.Values.Add(skill_id);

                        Prop.Min = Convert.ToInt32(bs.ReadReversed(saveBits) - saveAdd);
                        Prop.Max = Prop.Min;
                    }
                }
            }

            else if (ItemStatCost["Encode"] == "2")
            {
                // Encode 2: a 6-bit level, a 10-bit field, then the value. Older versions use a
                // fixed 5-bit width for the value instead of saveBits, but still subtract saveAdd.
                if (version == 0x65 || D2Database.IsD2R)
                {
                    Prop.Min = Convert.ToInt32(bs.ReadReversed(6));
                    Prop.Max = Prop.Min;

                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(10)));
                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(saveBits) - saveAdd));
                }
                else
                {
                    Prop.Min = Convert.ToInt32(bs.ReadReversed(6));
                    Prop.Max = Prop.Min;

                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(10)));
                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(5) - saveAdd));
                }
            }
            else if (ItemStatCost["Encode"] == "3")
            {
                // Encode 3: four fields whose widths depend on the version, 6/10/8/8 bits (32 in
                // total) versus 7/8/7/8 (30 in total).
                if (version == 0x65 || D2Database.IsD2R)
                {
                    Prop.Min = Convert.ToInt32(bs.ReadReversed(6));
                    Prop.Max = Prop.Min;

                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(10)));
                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(8)));
                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(8)));
                }
                else
                {
                    Prop.Min = Convert.ToInt32(bs.ReadReversed(7));
                    Prop.Max = Prop.Min;

                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(8)));
                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(7)));
                    Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(8)));
                }
            }
            else
            {
                // Некоторым свойствам, кроме значения, нужны ещё и Param
                if (version == 0x65 || D2Database.IsD2R)
                {
                    // Only current and D2R data carry a parameter, read first with the width given
                    // by "Save Param Bits" when that width is non-zero.
                    int paramBits = int.Parse(ItemStatCost["Save Param Bits"]);
                    if (paramBits > 0)
                        Prop.Values.Add(Convert.ToInt32(bs.ReadReversed(paramBits)));
                }

                // Every non-encoded stat ends with its value, stored as raw bits minus saveAdd.
                // For example, with Save Add 32, a raw value of 40 gives 8.
                Prop.Min = Convert.ToInt32(bs.ReadReversed(saveBits) - saveAdd);
                Prop.Max = Prop.Min;
            }
            //Хоть тут может быть 1 или 2 свойства, каждое свойство может содержать до 3 своих
            switch (Prop.id)
            {
                case 17:
                    ReadPropertyData(bs,list, 18, version);
                    break;
                case 48:
                    ReadPropertyData(bs,list, 49, version);
                    break;
                case 50:
                    ReadPropertyData(bs,list, 51, version);
                    break;
                case 52:
                    ReadPropertyData(bs,list, 53, version);
                    break;
                case 54:
                    ReadPropertyData(bs,list, 55, version);
                    ReadPropertyData(bs,list, 56, version);
                    break;
                case 57:
                    ReadPropertyData(bs,list, 58, version);
                    ReadPropertyData(bs,list, 59, version);
                    break;
                // These ids arrive here only through the recursive calls above, so they must not
                // chain any further.
                case 49:
                case 51:
                case 53:
                    // Пропускаем один, т.к. чтение идёт по 2
                    break;
                default:
                    break;
            }

            list.Add(Prop);
        }

        /// <summary>
        /// Writes DUMP through the shared writer. Socketed children (issock true) are copied
        /// unchanged. Other items first have their x/y offsets packed back into fixed bytes of
        /// DUMP, which therefore must already have been filled by CSSSFile.read.
        /// </summary>
        public void write(CD2FilesReader reader, bool issock = false)
        {
            if (!issock)
            {
                string prefString = "00000000";

                // Builds a four-digit binary string. For example, y = 5 gives "101", padded to
                // "0101". Offsets must be 0–15, because a longer string makes the Substring length
                // negative and throws.
                string yOffsetBin = Convert.ToString(((byte)yOffset), 2);
                yOffsetBin = prefString.Substring(0, 4 - yOffsetBin.Length) + yOffsetBin;

                string xOffsetBin = Convert.ToString(((byte)xOffset), 2);
                xOffsetBin = prefString.Substring(0, 4 - xOffsetBin.Length) + xOffsetBin;
                // D2R layout: byte 4 keeps only its low 3 bits (string index 0 is the most
                // significant bit). Byte 5 gets y bits 2–3, all four x bits and "00". Byte 6 keeps
                // its top 3 bits, then "101" and y bits 0–1.
                if (D2Database.IsD2R)
                {
                    // change byte index 4:
                    string str4 = Convert.ToString(DUMP[4], 2);
                    str4 = prefString.Substring(0, 8 - (str4.Length)) + str4;
                    //change bytes index 5:
                    string str5 = Convert.ToString(DUMP[5], 2);
                    str5 = prefString.Substring(0, 8 - (str5.Length)) + str5;
                    //change bytes index 6:
                    string str6 = Convert.ToString(DUMP[6], 2);
                    str6 = prefString.Substring(0, 8 - (str6.Length)) + str6;

                    string byte4 = "00000" + str4[5] + str4[6] + str4[7];
                    DUMP[4] = Convert.ToByte(byte4, 2);


                    // For example, with x = 3 ("0011") and y = 5 ("0101"), this gives "01" +
                    // "0011" + "00" = 0x4C.
                    string byte5 = yOffsetBin[2].ToString() + yOffsetBin[3] + xOffsetBin[0] + xOffsetBin[1] + xOffsetBin[2] + xOffsetBin[3] + "00";
                    DUMP[5] = Convert.ToByte(byte5, 2);

                    // With the old byte 6 as "11100000" and y = 5, this gives "111" + "101" + "01"
                    // = 0xF5.
                    string byte6 = str6[0].ToString() + str6[1] + str6[2] + "101" + yOffsetBin[0] + yOffsetBin[1];
                    DUMP[6] = Convert.ToByte(byte6, 2);

                }
                else
                {
                    // change byte index 7:
                    string str7 = Convert.ToString(DUMP[7], 2);
                    str7 = prefString.Substring(0, 8 - (str7.Length)) + str7;
                    //change bytes index 9:
                    string str9 = Convert.ToString(DUMP[9], 2);
                    str9 = prefString.Substring(0, 8 - (str9.Length)) + str9;



                    // Outside D2R mode, byte 7 ends up with its former top two bits moved to the
                    // bottom and all other bits cleared.
                    string byte7 = "000000" + str7[0] + str7[1];
                    DUMP[7] = Convert.ToByte(byte7, 2);


                    // Byte 8 holds y bits 1–3, the four x bits and a trailing 0. Byte 9 keeps its
                    // top 4 bits, then "101" and y bit 0.
                    string byte8 = yOffsetBin[1].ToString() + yOffsetBin[2] + yOffsetBin[3] + xOffsetBin[0] + xOffsetBin[1] + xOffsetBin[2] + xOffsetBin[3] + "0";
                    DUMP[8] = Convert.ToByte(byte8, 2);

                    string byte9 = str9[0].ToString() + str9[1] + str9[2] + str9[3] + "101" + yOffsetBin[0];
                    DUMP[9] = Convert.ToByte(byte9, 2);

                }

            }
            foreach (byte b in DUMP)
                reader.write_byte(b);
        }

    }

    /// <summary>
    /// Loads a stash from a path or an open stream into version, sharedGold and a list of pages,
    /// and can save them again to a file.
    /// </summary>
    public class CSSSFile
    {
        private String _fileName;


        public String version;
        public UInt32 sharedGold;

        public String mod;
        public List<D2Sack> sacks;

        /// <summary>
        /// When set, read uses this stream in place of _fileName and closes it in the finally
        /// block.
        /// </summary>
        private System.IO.Stream _stream = null;

        public CSSSFile(String fileName)
        {
            _fileName = fileName;
        }

        public CSSSFile(System.IO.Stream stream)
        {
            _stream = stream;
        }



        public void read()
        {
            // Whichever constructor was used decides the source.
            var reader = (_stream != null) ? new CD2FilesReader(_stream) : new CD2FilesReader(_fileName, "READ");

            try
            {
                // Only versions "01" and "02" are accepted; "02" adds a 32-bit shared gold value,
                // and any other version throws BadImageFormatException.
                String signature = reader.read_str(4);

                version = reader.read_str(2);
                if (version == "02")
                    this.sharedGold = reader.read_DWORD();
                else if (version != "01")
                    throw new BadImageFormatException();

                // A "CSTM" signature is followed by one extra DWORD, which is skipped.
                if (signature == "CSTM")
                {
                    reader.read_DWORD();
                }

                int pagesCount = (int)reader.read_DWORD();
                // Copies everything after the page count into bytes and restores the stream
                // position. From here on, start indexes into bytes rather than into the file.
                int start = (int)reader.ms.Position;
                byte[] bytes = new byte[reader.ms.Length - reader.ms.Position];
                reader.ms.Read(bytes, 0, (int)(reader.ms.Length - reader.ms.Position));
                reader.ms.Position = start;
                start = 0;

            sacks = new List<D2Sack>(pagesCount);

                // Read stash pages
                for (uint pagesi = 0; pagesi < pagesCount; pagesi++)
                {
                    var pg = new D2Sack();

                    // Every page is given a fixed 10 × 10 grid.
                    pg.width = 10;
                    pg.height = 10;

                    signature = reader.read_str(2);
                    // offset counts the header bytes of this page, measured from start in bytes,
                    // so that the item data can be located.
                    int offset = 2;

                    // Looks ahead without consuming: skip a null-terminated string and read two
                    // characters. If they are not "JM", the page has a 4-byte flags field before
                    // its name. The position is then restored.
                    long lastPos = reader.ms.Position;
                    reader.read_str0();
                    signature = reader.read_str(2);
                    reader.ms.Position = lastPos;
                    if (signature != "JM")
                    {
                        pg.flags = (int)reader.read_DWORD();
                        offset += 4;
                    }

                        pg.pageName = reader.read_str0();
                        offset += pg.pageName.Length + 1;

                        signature = reader.read_str(2);
                        offset += 2;

                        var ItemCount = (int)reader.read_WORD();
                        offset += 2;

                        // Read items
                        int mlen = reader.FindNextByteSign(bytes, start + offset, "ST");
                        byte[] mbytes = new byte[mlen];
                        Array.Copy(bytes, start + offset, mbytes, 0, mlen);


                        BitStream bs = new BitStream(mbytes);
                        pg.items = new List<D2Item>(ItemCount);

                        // parentItem and sockets track a socketed item that is still waiting for
                        // its children; prev is the bit position where the current item began.
                        D2Item parentItem = null;
                        int sockets = 0;
                        int prev = 0;
                        int readItemsCount = 0;
                    
                        // Children do not count toward ItemCount, so the loop also runs on while a
                        // parent still needs children. For example, with ItemCount 2, if the first
                        // item has SocketFilled 2, the next two items go into its InsertedItems
                        // and the fourth item read becomes the second page item.
                        while (readItemsCount < ItemCount || parentItem != null)
                        {
                            var item = new D2Item();
                            item.read(bs);




                            // read pads to a byte boundary on its item, ear and simple-item ends,
                            // so the bit span divided by 8 gives the byte count and prev / 8 gives
                            // the first byte.
                            int bytesCount = (bs.Position - prev) / 8;
                            item.DUMP = new byte[bytesCount];
                            System.Array.Copy(mbytes, prev / 8, item.DUMP, 0, bytesCount);

                            if (parentItem == null)
                            {
                                if (item.SocketFilled > 0)
                                {
                                    parentItem = item;
                                    sockets = item.SocketFilled;
                                }

                                pg.items.Add(item);
                                readItemsCount++;
                            }
                            else
                            {
                                parentItem.InsertedItems.Add(item);
                                // Once the last socket is filled, the next item read is top-level
                                // again.
                                if ((--sockets) == 0)
                                    parentItem = null;
                            }

                            prev = bs.Position;
                        }

                        sacks.Add(pg);

                        // start moves past this whole page inside bytes. The stream moves only by
                        // mlen, because the header fields were already read from it.
                        start += mlen + offset;
                        reader.ms.Position += mlen;

                }


            }
            catch (Exception e)
            {
                // Пробрасываем выше
                throw e;
            }
            finally
            {
                // Closes the stream even when parsing fails, including a stream passed in by the
                // caller.
                reader.ms.Close();
            }
        }

        /// <summary>
        /// Builds the file in memory: the "SSS" signature, the version, shared gold only for "02",
        /// the page count and then each page, and then saves it to filename.
        /// </summary>
        public void write(string filename)
        {

            var reader = new CD2FilesReader("", "SAVE");

            reader.write_str0("SSS");
            reader.write_str(version);
            if (version == "02")
            {
                reader.write_int(sharedGold);
            }
            reader.write_int((uint)sacks.Count);
            foreach (D2Sack p in this.sacks)
            {
                p.write(reader);
            }
            reader.Save(filename);
        }
    }

    // Структура заголовка tTBL таблицы
    internal class tTBLHeader
    {
        public ushort crc;
        public ushort stringCount;
        public uint entryCount;
        public byte version;

        // Версия ниже 1
        public uint dataStart;
        public uint numLoops;

        // Версия выше или равно 1
        public uint dataEnd;
    }


    // Структура tTBL записи строки
    internal class tTBLEntry
    {
        public byte active;
        public ushort stringIndex;
        public uint hash;
        public uint offsetStringName;
        public uint offsetStringValue;
        public ushort valueLength;
    }

    //Structure for memory save loaded file
    internal class tTBLFilesInfo
    {
        public string fName;

        //Start index in filesToWork array, means index of NAMESTR array to this file.
        public int fStartIndex;

        /// <summary>
        /// fTBLStringIndicies and fList are not set by the constructor and stay null until
        /// assigned.
        /// </summary>
        public List<UInt16> fTBLStringIndicies;

        //Словарь с названиям и значениями строк
        //Dictionary Key is index
        //Dictionary Value is KeyValuePair with string NameField, and string ValueField
        public Dictionary<int, KeyValuePair<string, string>> fList;

        //Признак того, что этот файл был модифицирован
        //Флаг для того чтоб сказать, что этот файл необходимо пересохранить
        private bool fModified;

        /// <summary>
        /// Sets only the name, start index and modified flag.
        /// </summary>
        public tTBLFilesInfo(string fName, int fStartIndex, bool fModified)
        {
            this.fName = fName;
            this.fStartIndex = fStartIndex;
            this.fModified = fModified;
        }
    }
}
