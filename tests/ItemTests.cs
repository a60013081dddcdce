/*
 * Builds small TQ and D2 game data in temporary folders and checks what items made from that data
 * report: name, class, style, grid size, requirements and bonus texts. TQGame writes a database
 * archive, a text archive and a resource archive through Arz, Arc and Tex. It then points the
 * static TQData path and Database.DB at that folder, so each TQ test calls it again before
 * building an item. The D2 test writes bin and string tables through D2Game.Put and loads them
 * into D2Database.DB. It then packs one item's bits by hand and parses them, switching
 * TQData.IsDiablo2 on only for the parse and back off in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using D2Data;
using TQVaultData;
using Xunit;

namespace miderix.Tests
{
    public class ItemTests
    {
        /// <summary>
        /// Writes an int32 character count followed by the ASCII bytes; the count matches the byte
        /// count only because every string passed here is ASCII.
        /// </summary>
        static void Str(BinaryWriter w, string s) { w.Write(s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }

        // TQ .arz: records (id, class, name/value pairs: int, float or string), zlib data (tqvault.md §3.1)
        static byte[] Arz(params (string id, string cls, object[] vars)[] records)
        {
            // Shared string table for the whole archive: S adds a string the first time it is seen
            // and returns its index, so a repeated name such as "ArmorProtective_Head" is stored
            // once and referenced by index.
            var strings = new List<string>();
            int S(string s) { if (!strings.Contains(s)) strings.Add(s); return strings.IndexOf(s); }
            var file = new MemoryStream(); var f = new BinaryWriter(file);
            var table = new MemoryStream(); var t = new BinaryWriter(table);
            // Reserves the 24-byte header (two shorts and five ints), which is filled in after
            // every section position is known.
            f.Write(new byte[24]);
            foreach (var r in records)
            {
                var ms = new MemoryStream(); var w = new BinaryWriter(ms);
                // vars alternates name and value. Each pair becomes a short type (0 int, 1 float,
                // 2 string), a value count of 1, the name's string index, then the value, with
                // strings stored as their table index.
                for (int i = 0; i < r.vars.Length; i += 2)
                {
                    object v = r.vars[i + 1];
                    w.Write((short)(v is int ? 0 : v is float ? 1 : 2)); w.Write((short)1); w.Write(S((string)r.vars[i]));
                    if (v is int n) w.Write(n); else if (v is float x) w.Write(x); else w.Write(S((string)v));
                }
                var z = new MemoryStream();
                // leaveOpen keeps z readable after the zlib stream is disposed, and disposing
                // flushes it, so z.Length counts every compressed byte.
                using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(ms.ToArray());
                // Table entry: id index, class as a length-prefixed string, blob offset measured
                // from the end of the header, compressed length, then 8 zero bytes. It is written
                // before the blob, so file.Position still marks where that blob starts; the first
                // record gets offset 0.
                t.Write(S(r.id)); Str(t, r.cls); t.Write((int)file.Position - 24); t.Write((int)z.Length); t.Write(0L);
                f.Write(z.ToArray());
            }
            // The record table follows all blobs, and the string table follows the record table.
            int recordStart = (int)file.Position;
            f.Write(table.ToArray());
            int stringStart = (int)file.Position;
            f.Write(strings.Count); strings.ForEach(s => Str(f, s));
            int end = (int)file.Position;
            file.Position = 0;
            // Header: shorts 2 and 3, then record table start and size, record count, string table
            // start and size. Each size is the difference between two positions measured above.
            f.Write((short)2); f.Write((short)3);
            foreach (int x in new[] { recordStart, stringStart - recordStart, records.Length, stringStart, end - stringStart }) f.Write(x);
            return file.ToArray();
        }

        // .arc with stored (uncompressed) entries (tqvault.md §3.3)
        static byte[] Arc(params (string name, byte[] data)[] files)
        {
            var file = new MemoryStream(); var f = new BinaryWriter(file);
            // Reserves the 28-byte header (seven ints), written at the end.
            f.Write(new byte[28]);
            // Select is lazy, so ToList forces the writes in order; each offset is the position
            // just before that entry's raw, uncompressed bytes.
            var offsets = files.Select(x => { int o = (int)file.Position; f.Write(x.data); return o; }).ToList();
            int toc = (int)file.Position;
            // Names are joined NUL-terminated into one block, and each entry later points into it
            // by offset.
            byte[] names = Encoding.ASCII.GetBytes(string.Concat(files.Select(x => x.name + "\0")));
            f.Write(names);
            // Each entry is 11 ints: a leading 1, data offset, the data length twice (stored size
            // equals real size), five zeros, name length and name offset. For names "a.txt" and
            // "b", the name offsets are 0 and 6.
            for (int i = 0, nameOffset = 0; i < files.Length; nameOffset += files[i].name.Length + 1, i++)
                foreach (int x in new[] { 1, offsets[i], files[i].data.Length, files[i].data.Length, 0, 0, 0, 0, 0, files[i].name.Length, nameOffset }) f.Write(x);
            file.Position = 0;
            // The header's fourth and fifth ints stay 0 here; the toc position points at the names
            // block, and the entry records follow it.
            foreach (int x in new[] { 0x435241, 1, files.Length, 0, 0, names.Length, toc }) f.Write(x);
            return file.ToArray();
        }

        // .tex: "TEX", version, fps, size, then an uncompressed 32-bit DDS of w x h pixels
        static byte[] Tex(int w, int h)
        {
            var ms = new MemoryStream(); var b = new BinaryWriter(ms);
            // The size field is 128 + w*h*4 because the DDS part is a 4-byte magic, a 124-byte
            // header and 4 bytes per pixel; for 64x96 that is 24704.
            b.Write(Encoding.ASCII.GetBytes("TEX\u0001")); b.Write(0); b.Write(128 + w * h * 4);
            b.Write(Encoding.ASCII.GetBytes("DDS "));
            // DDS header size 124, flags, then height before width, and a row pitch of w*4 bytes.
            foreach (int x in new[] { 124, 0x100F, h, w, w * 4, 0, 0 }) b.Write(x);
            b.Write(new byte[44]);
            // Thirteen uints: a 32-byte pixel format with 32 bits per pixel and red, green, blue
            // and alpha masks, then five caps words. Together with the 28 bytes and 44 reserved
            // bytes above, this makes the 124 header bytes.
            foreach (uint x in new[] { 32u, 0x41u, 0u, 32u, 0xFF0000u, 0xFF00u, 0xFFu, 0xFF000000u, 0x1000u, 0u, 0u, 0u, 0u }) b.Write(x);
            b.Write(new byte[w * h * 4]);
            return ms.ToArray();
        }

        // a TQ game folder: a helm (4 bonuses, STR 20, level from records/game/itemcost.dbr), a prefix, texts and the helm's 64x96 bitmap
        internal static void TQGame()
        {
            // A fresh random folder on each call, so one call never reads files left by another.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            void Put(string path, byte[] data)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
                File.WriteAllBytes(Path.Combine(root, path), data);
            }
            // The helm has four bonus variables (characterStrength, defensiveProtection,
            // offensivePhysicalMin, defensiveFire), which supply totalAttCount for the itemcost
            // equation.
            Put("Database/database.arz", Arz(
                ("records/items/helm.dbr", "ArmorProtective_Head", new object[] { "Class", "ArmorProtective_Head", "description", "tagHelm",
                    "itemClassification", "Rare", "bitmap", "Items/helm.tex", "itemLevel", 10, "strengthRequirement", 20,
                    "characterStrength", 5.0f, "defensiveProtection", 30, "offensivePhysicalMin", 10, "defensiveFire", 15.5f }),
                ("records/affix/strong.dbr", "LootRandomizer", new object[] { "lootRandomizerName", "tagStrong", "characterLife", 10 }),
                ("records/game/itemcost.dbr", "ItemCost", new object[] { "headLevelEquation", "(itemLevel*2+totalAttCount)/2" })));
            // bonus texts by the game's tags: defensiveProtection -> DefenseAbsorptionProtection, offensivePhysical -> DamageBasePhysical, defensiveFire -> DefenseFire
            string text = "tagHelm=[fs]Helmet\r\ntagStrong=[ms]Strong[fs]Stronger\r\ncharacterStrength=Strength\r\nDefenseAbsorptionProtection=Armor\r\n" +
                "DamageBasePhysical={^E}Physical Damage\r\nDefenseFire={%.0f0}% {^E}Fire Resistance\r\n";
            // UTF-16 text with its byte-order mark in front, one tag=text pair per CRLF line.
            Put("Text/Text_EN.arc", Arc(("x.txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray())));
            // The helm's bitmap "Items/helm.tex" is read from the entry helm.tex in
            // Resources/Items.arc. The tests expect its 64x96 pixels to give a 2x3 item.
            Put("Resources/Items.arc", Arc(("helm.tex", Tex(64, 96))));
            // These statics must be set before the new Database loads, because LoadDBFile(0, null)
            // reads from TQData.ImmortalThronePath.
            TQData.IsDiablo2 = false;
            TQData.ImmortalThronePath = root;
            Database.DB = new Database();
            Database.DB.LoadDBFile(0, null);
        }

        [Fact]
        public void TQItemFromDatabase_HasNameStyleSizeAndRequirements()
        {
            TQGame();
            // tagHelm's text begins with [fs], so the prefix takes the [fs] form of tagStrong,
            // giving "Stronger Helmet" rather than "Strong".
            var item = Item.MakeDummyFromGameDB("records/items/helm.dbr", prefixId: "records/affix/strong.dbr");

            Assert.Equal(("Stronger Helmet", "ArmorProtective_Head", ItemStyle.Rare), (item.Name, item.ItemClass, item.ItemStyle));
            Assert.Equal((2, 3), (item.Width, item.Height));
            Assert.Equal((20, 12), (item.Requirements.STR, item.Requirements.LevelMin)); // level: (10*2 + 4 attributes)/2
        }

        [Fact]
        public void Attributes_OfItemWithBonuses_ShowTheGameTexts()
        {
            TQGame();
            var item = Item.MakeDummyFromGameDB("records/items/helm.dbr");

            // GetAttributes returns HTML text, so the checks below look for substrings, some of
            // them bounded by the surrounding tag brackets.
            string html = item.GetAttributes(_appendAdditiveAttribs: true, _overrideExisting: false);

            Assert.Contains("Strength: 5", html);
            Assert.Contains("Armor: 30", html);
            Assert.Contains(">Physical Damage Min: 10<", html);
            // The {%.0f0} placeholder is filled with 15.5 and {^E} does not appear in the output,
            // giving "15.5% Fire Resistance".
            Assert.Contains(">15.5% Fire Resistance<", html);
            // Each bonus is shown as Name + Var = Value and the list is sorted, so the check does
            // not depend on the order of Bonuses; the float 5.0 prints as "5".
            Assert.Equal(new[] { "characterStrength=5", "defensiveFire=15.5", "defensiveProtection=30", "offensivePhysicalMin=10" }, item.Bonuses.Select(b => b.Name + b.Var + "=" + b.Value).OrderBy(s => s));
        }

        [Fact]
        public void Equation_WithUnknownName_IsAnError()
        {
            // parentLevel is not defined in a fresh CalcContext, so evaluation must fail with
            // FormatException instead of returning a number.
            Assert.Throws<FormatException>(() => new ILCalc.CalcContext<double>().Evaluate("parentLevel*2"));
        }

        // classic D2 bin table: int32 count, fixed-size records given as offset, value pairs
        static byte[] Bin(int size, params object[][] records)
        {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            // Each record is a zeroed array of the given size; offset/value pairs overwrite it as
            // ASCII string bytes, one byte, two ushort bytes, or otherwise four int bytes. Any
            // other boxed type would throw at the (int) cast.
            w.Write(records.Length);
            foreach (var r in records)
            {
                var rec = new byte[size];
                for (int i = 0; i < r.Length; i += 2)
                    (r[i + 1] is string s ? Encoding.ASCII.GetBytes(s) : r[i + 1] is byte v ? new[] { v } : r[i + 1] is ushort u ? BitConverter.GetBytes(u) : BitConverter.GetBytes((int)r[i + 1])).CopyTo(rec, (int)r[i]);
                w.Write(rec);
            }
            return ms.ToArray();
        }

        [Fact]
        public void D2ItemFromItsBytes_HasCodeNameQualityAndSize()
        {
            // The D2 data path is a new random folder; IsD2R false selects the classic file
            // layout.
            D2Database.GamePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            D2Database.IsD2R = false;
            D2Game.Put(@"data\local\use", new byte[] { 0 });
            D2Game.Put(@"data\local\lng\ENG\string.tbl", D2DataTests.Tbl("qui", "Quilted Armor"));
            D2Game.Put(@"data\local\lng\ENG\expansionstring.tbl", D2DataTests.Tbl("x", "x"));
            D2Game.Put(@"data\local\lng\ENG\patchstring.tbl", D2DataTests.Tbl("Hiquality", "Superior"));
            D2Game.Put(@"data\global\excel\storepage.bin", Bin(4, new object[] { 0, "armo" }, new object[] { 0, "weap" }, new object[] { 0, "misc" }));
            D2Game.Put(@"data\global\excel\ItemTypes.bin", Bin(228, new object[] { 0, "none", 34, (byte)255 }, new object[] { 0, "tors", 34, (byte)0 }));
            // quilted armor: defense 8-11, STR 12, 2 x 3 cells
            D2Game.Put(@"data\global\excel\Armor.bin", Bin(428, new object[] { 128, "qui", 204, 8, 208, 11, 266, (ushort)12, 271, (byte)2, 272, (byte)3, 286, (ushort)1 }));
            D2Game.Put(@"data\global\excel\Weapons.bin", Bin(428, new object[] { 128, "ssd", 286, (ushort)1 }));
            D2Game.Put(@"data\global\excel\Misc.bin", Bin(428, new object[] { 128, "r01", 286, (ushort)1 }));
            // defense: 11 bits, +10; durability: 8 bits
            D2Game.Put(@"data\global\excel\ItemStatCost.bin", Bin(324, new object[] { 0, (ushort)31, 25, (byte)11, 26, (byte)10, 28, 10, 32, 10 },
                new object[] { 0, (ushort)72, 25, (byte)8, 26, (byte)8 }, new object[] { 0, (ushort)73, 25, (byte)8, 26, (byte)8 }));
            // GetUninitializedObject creates the database without running its constructor, so only
            // LoadDBFiles fills it from GamePath.
            D2Database.DB = (D2Database)RuntimeHelpers.GetUninitializedObject(typeof(D2Database));
            D2Database.DB.LoadDBFiles();

            // a superior quilted armor in the stash at 1,2 (bits lowest first)
            var bits = new List<bool>();
            // Appends the n lowest bits of v, lowest first, matching the order in which bits are
            // packed into bytes below.
            void Add(long v, int n) { for (int i = 0; i < n; i++) bits.Add(((v >> i) & 1) != 0); }
            foreach (char c in "JM") Add(c, 8);
            Add(1 << 4, 32); Add(101, 8); Add(0, 2);
            // The 4-bit fields 1 and 2 are the stash position checked as PositionX 1 and PositionY
            // 2, and 5 is the 3-bit field that follows them.
            Add(0, 3); Add(0, 4); Add(1, 4); Add(2, 4); Add(5, 3);
            foreach (char c in "qui ") Add(c, 8);
            Add(0, 3); Add(777, 32); Add(30, 7); Add(3, 4); Add(0, 2); Add(1, 3); Add(0, 1);
            // The stored defence is the value plus the bias of 10, so 20 stands for 10; the two
            // 8-bit durability values follow.
            Add(10 + 10, 11); Add(20, 8); Add(20, 8); Add(0x1FF, 9);
            // Rounds the bit count up to whole bytes; bit i goes into byte i/8 at bit i%8.
            var bytes = new byte[(bits.Count + 7) / 8];
            for (int i = 0; i < bits.Count; i++) if (bits[i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllBytes(file, bytes);
            try
            {
                // The D2 mode is on only while the item is read and parsed; finally turns it off
                // so the TQ tests that share TQData see their own mode.
                TQData.IsDiablo2 = true;
                var d2i = new CD2IFile(file);
                d2i.read();
                var item = new Item();
                item.ParseFromD2Stash(d2i.Item);

                // The name combines the quality text looked up by the Hiquality key ("Superior")
                // with the base name from string.tbl.
                Assert.Equal(("qui", "Superior Quilted Armor", D2_ItemQuality.Superior), (item.BaseItemId, item.Name, item.D2_ItemStyle));
                Assert.Equal((2, 3, 1, 2, 12), (item.Width, item.Height, item.PositionX, item.PositionY, item.Requirements.STR));
            }
            finally
            {
                TQData.IsDiablo2 = false;
            }
        }
    }
}
