/*
 * Builds a small classic game folder of binary tables and string tables under the temp folder,
 * points the static D2Database at it, and checks table lookups, stat text and the reading and
 * writing of character, item and stash files. D2Game writes every table through Bin, Tbl and Put,
 * sets GamePath, IsD2R and DB, then loads and parses the tables before any test runs. D2DataTests
 * receives that one fixture through IClassFixture, so all its tests share the loaded database.
 * Bits, Item, Ear, Cat and D2RPage assemble bit-packed items and whole files, which CD2SFile,
 * CD2IFile, CSSSFile and CD2RIFile then read. Because IsD2R is static, each test that sets it puts
 * it back to false in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using D2Data;
using Xunit;

namespace miderix.Tests
{
    /// <summary>
    /// A module initializer runs when the test assembly loads, before the fixture writes or reads
    /// any .tbl, so the 1252 code page is registered before the first lookup needs it.
    /// </summary>
    static class CodePages
    {
        // the game's .tbl text is Windows-1252: built into net48, on .NET 10 (where the tests run) served by this provider
        [ModuleInitializer]
        internal static void Register() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    // A classic game folder of loose files, built once: D2Database and its caches are static.
    public class D2Game
    {
        /// <summary>
        /// A random folder name for each run keeps files left by earlier runs out of this database.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// xUnit builds this fixture once for D2DataTests. The static state it sets is shared with
        /// every other test class, which is why the assembly turns off parallel test runs.
        /// </summary>
        public D2Game()
        {
            Directory.CreateDirectory(Dir);
            // Tables go under the "d2" subfolder, while Temp in the tests writes straight into
            // Dir, so the save files never mix with the tables.
            D2Database.GamePath = Path.Combine(Dir, "d2");
            // Classic layout: the record sizes below (424 for items, 324 for stats) are the
            // classic ones.
            D2Database.IsD2R = false;
            Put(@"data\local\use", new byte[] { 0 });
            // Tbl numbers strings by their position in the pairs, so "to Strength" is string 0 and
            // "High Quality" is string 1; the test expects GetFriendlyName(0) to return "to
            // Strength".
            Put(@"data\local\lng\ENG\string.tbl", D2DataTests.Tbl("ModStr1a", "to Strength", "Hiquality", "High Quality"));
            Put(@"data\local\lng\ENG\expansionstring.tbl", D2DataTests.Tbl("GemXp3", "[ms]Weapons[fs]Armes d\u0092hast"));
            // The key "Hiquality" also appears in string.tbl, so the test shows which table wins
            // when the same key is found in both.
            Put(@"data\local\lng\ENG\patchstring.tbl", D2DataTests.Tbl("Hiquality", "\u00FFc4Superior"));
            // Store pages are 4-byte name records: index 0 armo, 1 weap, 2 misc. The byte at
            // offset 34 of an item type picks one of these indexes.
            Put(@"data\global\excel\storepage.bin", Bin(4, R(0, "armo"), R(0, "weap"), R(0, "misc")));
            // item types: 0 none, 1 tors (armor page), 2 swor (weapon page), 3 rune (misc page), 4 ring (misc, pictures @36 + 32 * n)
            Put(@"data\global\excel\ItemTypes.bin", Bin(228, R(0, "none", 34, (byte)255), R(0, "tors", 34, (byte)0),
                R(0, "swor", 34, (byte)1), R(0, "rune", 34, (byte)2), R(0, "ring", 34, (byte)2, 68, "invrin2")));
            // classic item records are 424 bytes (0x1A8)
            Put(@"data\global\excel\Armor.bin", Bin(424, R(128, "qui", 204, 8, 208, 11, 286, (ushort)1)));
            // Offset 286 holds the item-type index: 2 selects "swor", which is what
            // ItemType("ssd") returns. Armor uses 1 (tors), and Misc uses 3 (rune) and 4 (ring).
            Put(@"data\global\excel\Weapons.bin", Bin(424, R(128, "ssd", 254, (byte)2, 255, (byte)7, 286, (ushort)2)));
            // AMW joins Armor, Weapons and Misc in that order: qui 0, ssd 1, r01 2, r02 3, rin 4.
            // The gem and runeword records below refer to items by these indexes.
            Put(@"data\global\excel\Misc.bin", Bin(424, R(128, "r01", 286, (ushort)3), R(128, "r02", 286, (ushort)3), R(128, "rin", 286, (ushort)4)));
            // stats: 0 strength (8 bits, +32), 31 defense (11 bits, +10), 72/73 durability (8 bits)
            Put(@"data\global\excel\ItemStatCost.bin", Bin(324,
                R(0, (ushort)0, 25, (byte)8, 26, (byte)8, 28, 32, 32, 32, 52, (ushort)67, 54, (byte)1, 55, (byte)1, 56, (ushort)0),
                R(0, (ushort)31, 25, (byte)11, 26, (byte)10, 28, 10, 32, 10),
                R(0, (ushort)72, 25, (byte)8, 26, (byte)8), R(0, (ushort)73, 25, (byte)8, 26, (byte)8),
                R(0, (ushort)107, 54, (byte)27, 55, (byte)0))); // 107 item_singleskill
            // String 4001 is given the text "(Amazon Only)" in the D2R class-skill test.
            Put(@"data\global\excel\CharStats.bin", Bin(196, R(32, "Amazon", 0x5A, (ushort)4001))); // StrClassOnly
            // Every one of the 25 grid records defaults to 10 columns and 4 rows; offset 16 is
            // gridX, as the row-24 assertion shows.
            var inv = Enumerable.Range(0, 25).Select(i => R(16, (byte)10, 17, (byte)4)).ToArray();
            inv[23] = R(16, (byte)3, 17, (byte)4);
            // Row 24 becomes 6 by 8, so GetRow("INVENTORY", 24)["gridX"] returns "6".
            inv[24] = R(16, (byte)6, 17, (byte)8);
            Put(@"data\global\excel\inventory.bin", Bin(18, inv));
            // skill 12 of class 0, its skilldesc 5 names it by string 4000
            Put(@"data\global\excel\skills.bin", Bin(572, R(0, 12, 0x194, 5)));
            // Skilldesc 5 stores string id 4000 at offset 8.
            Put(@"data\global\excel\skilldesc.bin", Bin(288, R(0, (ushort)5, 8, (ushort)4000)));
            // property 17: func1 1, stat1 0 (strength)
            Put(@"data\global\excel\properties.bin", Bin(46, R(0, (ushort)17, 0x18, (byte)1)));
            // unique items (0x14C): id, name @2, code @0x28, flags @0x2C, rarity @0x30, lvl @0x34, lvl req @0x36, invfile @0x5A, props @0x8C
            Put(@"data\global\excel\UniqueItems.bin", Bin(332,
                R(0, (ushort)0, 2, "The Gnasher", 0x28, "lsd", 0x2C, 1, 0x30, (ushort)5, 0x34, (ushort)7, 0x36, (ushort)5,
                    0x5A, "invgnasher", 0x8C, 17, 0x94, 60, 0x98, 70),
                R(0, (ushort)1, 2, "Deathspade", 0x28, "axe", 0x2C, 1, 0x34, (ushort)12),
                R(0, (ushort)2, 2, "Bloodfist", 0x28, "qui", 0x2C, 1, 0x34, (ushort)9),
                R(0, (ushort)3, 2, "Nagelring", 0x28, "rin", 0x2C, 1)));
            // gem (0xC0): code @0x28 = item index (r01), weapon mods @0x30 {prop, param, min, max}: +5 and +3 strength
            Put(@"data\global\excel\gems.bin", Bin(192, R(0, "El Rune", 0x20, "El", 0x28, 2, 0x2E, (byte)2,
                0x30, 17, 0x38, 5, 0x3C, 5, 0x40, 17, 0x48, 3, 0x4C, 3, 0x50, -1)));
            // item ratios (0x44): unique, rare, set and magic {ratio, divisor, min}, high quality and normal {ratio, divisor}, version,
            // then the key: uber (exceptional/elite) and class specific, one record each way
            Put(@"data\global\excel\itemratio.bin", Bin(68, new[] { (0, 0), (1, 0), (0, 1), (1, 1) }.Select(k => R(0, 400, 4, 1, 8, 6400, 12, 100, 16, 1,
                20, 3200, 24, 160, 28, 1, 32, 5600, 36, 34, 40, 3, 44, 192, 48, 12, 52, 8, 56, 2, 60, 2, 66, (byte)k.Item1, 67, (byte)k.Item2)).ToArray()));
            // monsters (0x1A8): id, flags @0x0C (bit 0 isSpawn, bit 6 boss): 0 a boss, 1 a spawner
            Put(@"data\global\excel\monstats.bin", Bin(424, R(0, (ushort)0, 0x0C, (byte)0x40), R(0, (ushort)1, 0x0C, (byte)0x01)));
            // runewords (0x120): complete @0x80, itype @0x86, runes (item indexes) @0x98, properties @0xB0
            Put(@"data\global\excel\runes.bin", Bin(288,
                R(0, "Runeword1", 0x40, "Steel", 0x80, (byte)1, 0x86, (ushort)2, 0x98, 2, 0x9C, 3, 0xA0, -1, 0xA4, -1, 0xA8, -1, 0xAC, -1,
                    0xB0, 17, 0xB8, 20, 0xBC, 20),
                R(0, "Runeword2", 0x40, "Stealth", 0x80, (byte)1, 0x86, (ushort)1, 0x98, 3, 0x9C, 2, 0xA0, -1, 0xA4, -1, 0xA8, -1, 0xAC, -1,
                    0xB0, 5, 0xB8, 10, 0xBC, 10)));
            // DB is the single static instance that the tests and the file readers all use.
            D2Database.DB = new D2Database(new Dictionary<string, string>(), null, null);
            for (int load = 0; load < 2; load++) // twice, as when the user switches D2 -> TQ -> D2
            {
                // Each pass loads again before parsing, so a reload on top of tables parsed in the
                // first pass has already happened before any test runs.
                D2Database.DB.LoadDBFiles();
                // gems first: a gem record names its item by its place in AMW, which is parsed then on demand
                foreach (string t in new[] { "GEMS", "STOREPAGE", "ITEMTYPES", "AMW", "ITEMSTATCOST", "CHARSTATS", "INVENTORY", "SKILLS", "SKILLDESC",
                    "PROPERTIES", "UNIQUEITEMS", "RUNES" })
                    D2Database.DB.GetList(t); // parsed now, in classic layout, for the D2R tests too
            }
        }

        // LoadFile looks for GamePath + "\" + name (on Linux one file name with backslashes)
        public static void Put(string name, byte[] data)
        {
            string path = D2Database.GamePath + "\\" + name;
            // On Windows this creates the nested data folders. On Linux it creates only Dir\d2's
            // parent, and the backslashes stay inside the file name.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Collects its arguments so that a record reads as alternating offset, value pairs.
        /// </summary>
        static object[] R(params object[] fields) => fields;

        // int32 count, then fixed-size records; fields given as offset, value pairs
        static byte[] Bin(int size, params object[][] records)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The record count goes first as a little-endian int32; for example, Bin(4, three
            // records) gives a 4-byte count followed by 12 record bytes.
            w.Write(records.Length);
            foreach (var f in records)
            {
                // Each record starts zeroed, so any field not given is 0 and a string shorter than
                // its slot ends with a zero byte.
                var rec = new byte[size];
                for (int i = 0; i < f.Length; i += 2)
                {
                    // The boxed type sets the width: strings are ASCII with no terminator, byte is
                    // 1 byte, ushort is 2, and anything else is unboxed as int (4 bytes, so -1
                    // becomes FF FF FF FF). A boxed long would throw InvalidCastException.
                    byte[] b = f[i + 1] is string s ? Encoding.ASCII.GetBytes(s) : f[i + 1] is byte v ? new[] { v }
                        : f[i + 1] is ushort u ? BitConverter.GetBytes(u) : BitConverter.GetBytes((int)f[i + 1]);
                    // Later pairs overwrite earlier ones where they overlap, and a field that runs
                    // past the record size throws.
                    b.CopyTo(rec, (int)f[i]);
                }
                w.Write(rec);
            }
            return ms.ToArray();
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same D2Game, built before the first test
    /// runs.
    /// </summary>
    public class D2DataTests : IClassFixture<D2Game>
    {
        readonly D2Game game;

        public D2DataTests(D2Game game)
        {
            this.game = game;
        }

        // LSB-first bit writer, the order BitStream reads
        class Bits
        {
            readonly List<bool> bits = new List<bool>();
            /// <summary>
            /// Writes the low n bits of v, lowest first; for example, Add(5, 3) appends 1, 0, 1.
            /// </summary>
            public Bits Add(long v, int n) { for (int i = 0; i < n; i++) bits.Add(((v >> i) & 1) != 0); return this; }
            public Bits Chars(string s) { foreach (char c in s) Add(c, 8); return this; }
            /// <summary>
            /// Appends each character's code bit by bit, in the order the string spells it. Only
            /// characters present in HuffmanCodes can be encoded; any other character throws.
            /// </summary>
            public Bits Huffman(string s) { foreach (char c in s) foreach (char b in HuffmanCodes[c]) Add(b - '0', 1); return this; }
            public byte[] Bytes()
            {
                // Bit i goes to byte i / 8 at position i % 8, and the last byte is padded with
                // zeros.
                var r = new byte[(bits.Count + 7) / 8];
                for (int i = 0; i < bits.Count; i++) if (bits[i]) r[i / 8] |= (byte)(1 << (i % 8));
                return r;
            }
        }

        // D2R item-code codes (d2s format documentation), in reading order
        static readonly Dictionary<char, string> HuffmanCodes = new Dictionary<char, string>
        {
            [' '] = "10", ['r'] = "11100", ['0'] = "11111011", ['1'] = "1111100", ['s'] = "0010", ['d'] = "110001",
            ['h'] = "00011", ['p'] = "11001",
        };

        // One item as D2Item.read expects it (classic: "JM", 8-bit version; D2R: 3-bit version, Huffman code)
        internal static byte[] Item(bool d2r, string code, int location, int storage, int x = 0, int y = 0, int body = 0,
            int socketsFilled = -1, int sockets = 0, int quality = 2, int defense = 0, int strength = 0)
        {
            // A negative socketsFilled marks a simple item: after the code there is nothing more
            // in classic, and a single extra bit in D2R.
            bool simple = socketsFilled < 0;
            var b = new Bits();
            if (!d2r) b.Chars("JM");
            // Bit 4 is set on every item built here, bit 11 when the item has sockets, and bit 21
            // when it is simple.
            b.Add(1 << 4 | (sockets > 0 ? 1 << 11 : 0) | (simple ? 1 << 21 : 0), 32);
            // Version 101 is the value the single-item test reads back as Version.
            if (d2r) b.Add(5, 3); else b.Add(101, 8).Add(0, 2);
            // These 18 bits place the item; the tests use storage 1 for the inventory, 4 for the
            // cube and 5 for the stash, location 1 for equipped items and location 6 for a
            // socketed rune.
            b.Add(location, 3).Add(body, 4).Add(x, 4).Add(y, 4).Add(storage, 3);
            // The item code plus a space makes 4 characters, for example "r01 ".
            if (d2r) b.Huffman(code + " "); else b.Chars(code + " ");
            if (simple)
                return (d2r ? b.Add(0, 1) : b).Bytes();
            // Filled sockets (3 bits), a 32-bit id, level 30 (7 bits), quality (4 bits), then 2
            // zero bits.
            b.Add(socketsFilled, 3).Add(0x12345678, 32).Add(30, 7).Add(quality, 4).Add(0, 2);
            // Quality 4, which reads back as Magic, is followed by two 11-bit affix ids.
            if (quality == 4) b.Add(5, 11).Add(7, 11);
            b.Add(0, 1);
            // Defense is stored with the stat's offset of 10 added, so 12 is written as 22.
            if (defense > 0) b.Add(defense + 10, 11);
            // Two 8-bit durability values; the character test expects Durability to read 15.
            b.Add(20, 8).Add(15, 8);
            if (sockets > 0) b.Add(sockets, 4);
            // Stat id 0 in 9 bits, then the value plus 32 in 8 bits; a strength of 10 is written
            // as 42.
            if (strength != 0) b.Add(0, 9).Add(strength + 32, 8);
            // The 9-bit id 0x1FF ends the stat list.
            return b.Add(0x1FF, 9).Bytes();
        }

        /// <summary>
        /// A byte[][] passed here arrives as the params array itself, so each inner array is
        /// written in turn; this is how Cat(SocketedSword(...)) and D2RPage(items) join their
        /// items.
        /// </summary>
        internal static byte[] Cat(params object[] parts)
        {
            var ms = new MemoryStream();
            foreach (var p in parts)
                if (p is string s) ms.Write(Encoding.ASCII.GetBytes(s));
                else if (p is byte[] a) ms.Write(a);
                else if (p is ushort u) ms.Write(BitConverter.GetBytes(u));
                else if (p is byte v) ms.WriteByte(v);
                else ms.Write(BitConverter.GetBytes(Convert.ToUInt32(p)));
            return ms.ToArray();
        }

        // classic string table: key, value pairs; string i gets index i; a value is 8-bit text, one byte per char (below 256)
        public static byte[] Tbl(params string[] kv)
        {
            // The header is 21 bytes and each entry is 19 (a 2-byte index plus a 17-byte record),
            // so texts start at 21 + 19n; for n = 2 that is 59.
            int n = kv.Length / 2, start = 21 + 2 * n + 17 * n;
            var data = new MemoryStream();
            var entries = new MemoryStream();
            var w = new BinaryWriter(entries);
            for (int i = 0; i < n; i++)
            {
                byte[] key = Encoding.ASCII.GetBytes(kv[2 * i] + "\0"), val = Encoding.Latin1.GetBytes(kv[2 * i + 1] + "\0");
                w.Write((byte)1); w.Write((ushort)i); w.Write(0);
                // Key and value offsets are absolute file positions: the key begins where the data
                // so far ends, and the value follows the key's zero byte.
                w.Write((uint)(start + data.Length)); w.Write((uint)(start + data.Length + key.Length)); w.Write((ushort)val.Length);
                data.Write(key); data.Write(val);
            }
            var ms = new MemoryStream();
            var h = new BinaryWriter(ms);
            h.Write((ushort)0); h.Write((ushort)n); h.Write((uint)n); h.Write((byte)0);
            // Text start, a zero, then the end of all text.
            h.Write((uint)start); h.Write(0u); h.Write((uint)(start + data.Length));
            // The index list maps each position to itself, in the same order as the entries.
            for (int i = 0; i < n; i++) h.Write((ushort)i);
            h.Write(entries.ToArray()); h.Write(data.ToArray());
            return ms.ToArray();
        }

        string Temp(byte[] data)
        {
            // Each call writes a new randomly named file in Dir, so tests never overwrite each
            // other's files.
            string f = Path.Combine(game.Dir, Path.GetRandomFileName());
            File.WriteAllBytes(f, data);
            return f;
        }

        [Fact]
        public void DatabaseAnswersRowsListsAndDescribesProperties()
        {
            var db = D2Database.DB;
            Assert.Equal("8", db.GetRow("AMW", "qui")["minac"]);
            Assert.Equal("swor", db.ItemType("ssd"));
            Assert.Equal(new[] { "qui", "ssd", "r01", "r02", "rin" }, db.GetList("AMW"));
            Assert.Equal(new[] { "r01", "r02" }, db.GetList("AMW", r => r.Value["type"] == "rune"));
            Assert.True(db.IsType("qui", "Armor"));
            Assert.Equal("Weapon", db.ItemStorePageName("ssd"));
            Assert.Equal("6", db.GetRow("INVENTORY", 24)["gridX"]);
            // When Min equals Max one number is printed; 3 and 7 give "+3-7".
            Assert.Equal("+10 to Strength", new D2_ItemStatInfo { id = 0, Min = 10, Max = 10 }.ToString(false, false));
            Assert.Equal("+3-7 to Strength", new D2_ItemStatInfo { id = 0, Min = 3, Max = 7 }.ToString(false, false));
            // Only monster 0 has bit 6 (0x40) set at 0x0C, so it is the only boss. Monster 1 has
            // bit 0 (0x01) set, which reads as isSpawn "1".
            Assert.Equal(new[] { "0" }, db.GetList("MONSTATS", m => m.Value["boss"] == "1"));
            var spawner = db.GetRow("MONSTATS", "1");
            Assert.Equal(("1", "0", "0"), (spawner["isSpawn"], spawner["boss"], spawner["primeevil"]));
        }

        [Fact]
        public void UniqueItemsAndRunewords_ReadAtTheGameRecordPlaces()
        {
            var db = D2Database.DB;
            var u = db.GetRow("UNIQUEITEMS", "0");
            Assert.Equal(("The Gnasher", "lsd", "1", "5", "7", "5", "invgnasher", "17", "60", "70"),
                (u["name"], u["code"], u["enabled"], u["rarity"], u["lvl"], u["lvl req"], u["invfile"], u["prop1"], u["min1"], u["max1"]));
            Assert.Equal(new[] { "Deathspade axe 12", "Bloodfist qui 9" },
                new[] { "1", "2" }.Select(i => db.GetRow("UNIQUEITEMS", i)).Select(r => r["name"] + " " + r["code"] + " " + r["lvl"]));
            var rw = new[] { "0", "1" }.Select(i => db.GetRow("RUNES", i)).ToArray();
            // Runes at 0x98 are AMW indexes 2 and 3, which read as "r01 + r02". Itype 2 reads as
            // swor, and property 17 has min and max 20.
            Assert.Equal(("1", "swor", "r01 + r02", "17", "20"), (rw[0]["complete"], rw[0]["itype1"], rw[0]["runenumslist"], rw[0]["t1code1"], rw[0]["t1max1"]));
            Assert.Equal(("1", "tors", "r02 + r01", "5", "10"), (rw[1]["complete"], rw[1]["itype1"], rw[1]["runenumslist"], rw[1]["t1code1"], rw[1]["t1min1"]));
            // the picture LoadBitmap asks for: a unique ring's picture index picks its type's picture (GDI+ itself does not run here)
            var resId = typeof(D2Database).GetMethod("GetResID", BindingFlags.NonPublic | BindingFlags.Instance);
            // Nagelring's code "rin" has type ring, and picture index 1 selects the slot at 36 +
            // 32 * 1 = 68, where "invrin2" is stored.
            Assert.Equal(@"data\global\items\invrin2.dc6", resId.Invoke(db, new object[] { "UNIQUE", "3", (byte?)1 }));
        }

        [Fact]
        public void RunewordCalculatorList_MergesAStatOnce()
        {
            // The El gem record points to r01 and carries property 17 twice, +5 and +3 strength.
            var stats = D2Database.CollectFlatMagicStats("r01", "GEMS", "weaponMod{0}Code", "weaponMod{0}Min", "weaponMod{0}Max",
                "weaponMod{0}Param", new List<D2_ItemStatInfo>());
            // Both mods map to stat 0 and are merged into one entry, 5 + 3 = 8, rather than listed
            // twice.
            Assert.Equal(new[] { (0, 8) }, stats.Select(s => (s.id, s.Min)));
        }

        [Fact]
        public void ClassSkillText_D2R_NamesTheClass()
        {
            // the D2R strings as CD2StringsReader.ReadD2RString keeps them from the json files (by id and by key);
            // the reader itself does not run here: its error branch names WPF's Dispatcher
            var reader = typeof(D2Database).GetField("stringsReader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(D2Database.DB);
            // These entries stay in the shared reader after this test ends.
            var strings = (Dictionary<string, string>)reader.GetType().GetField("strings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader);
            strings["4000"] = "Multiple Shot";
            strings["4001"] = "(Amazon Only)";
            strings["ItemModifierClassSkill"] = "%+d to %s %s";
            try
            {
                D2Database.IsD2R = true;
                // Values holds skill 12, which leads through skilldesc 5 to string 4000. The
                // class-only text is string 4001, which CharStats gives the Amazon row, and the
                // format fills "%+d" with 2.
                var stat = new D2_ItemStatInfo { id = 107, Min = 2, Max = 2, Values = { 12 } };
                Assert.Equal("+2 to <font color =#00FFFF>Multiple Shot (Amazon Only)</font>", stat.ToString(false, false));
            }
            finally
            {
                D2Database.IsD2R = false;
            }
        }

        [Fact]
        public void MissingTableFileThrows()
        {
            // No levels table was written, so the lookup has to open a missing file.
            Assert.Throws<FileNotFoundException>(() => D2Database.DB.GetRow("LEVELS", "0"));
        }

        [Fact]
        public void ClassicStringTablesMergeAndPatchWins()
        {
            var db = D2Database.DB;
            Assert.Equal("to Strength", db.GetFriendlyName(0));
            Assert.Equal("ÿc4Superior", db.GetFriendlyName("Hiquality")); // patchstring.tbl is looked at first; FF = ÿ
            Assert.Equal("Armes d’hast", db.GetFriendlyName("GemXp3", "[fs]")); // Windows-1252: 92 = ’
            Assert.Equal("Weapons", db.GemTargetDesc(0));
        }

        [Fact]
        public void D2RHuffmanDecodesItemCodes()
        {
            // The four codes of "hp1 " are followed by one extra bit set to 1.
            var bs = new BitStream(new Bits().Huffman("hp1 ").Add(1, 1).Bytes());
            Assert.Equal("hp1 ", D2RHuffman.DecodeFromBitStream(bs, 4));
            // That extra bit reads back as 1, which shows the decoder consumed exactly the four
            // codes and no more.
            Assert.Equal(1u, bs.ReadReversed(1));
        }

        [Fact]
        public void ReadsCharacterWithItems()
        {
            // Header fields: signature and version 96 at 0, name at 20, flag byte 0x20 at 36,
            // level at 43, and the "gf" stats marker at 765.
            var header = new byte[767];
            Cat(0xAA55AA55u, 96u).CopyTo(header, 0);
            Encoding.ASCII.GetBytes("Zon").CopyTo(header, 20);
            header[36] = 0x20; // expansion
            header[43] = 42;
            Encoding.ASCII.GetBytes("gf").CopyTo(header, 765);
            // Each stat is a 9-bit id followed by its value: id 0 with 10 bits (75), id 7 with 21
            // bits (300 × 256, read back as MaxHP 300), id 13 with 32 bits, id 15 with 25 bits. Id
            // 511 ends the list.
            var stats = new Bits().Add(0, 9).Add(75, 10).Add(7, 9).Add(300 * 256, 21).Add(13, 9).Add(123456, 32)
                .Add(15, 9).Add(5000, 25).Add(511, 9).Bytes();
            // "if" is followed by 30 zero bytes, then an item list of 4, an empty second list
            // (corpse), and the trailing "jf" and "kf" sections.
            var d2s = Cat(header, stats, "if", new byte[30], "JM", (ushort)4,
                Item(false, "r01", 0, 1, 2, 3), Item(false, "r01", 0, 4), Item(false, "r01", 0, 5, 5, 7),
                Item(false, "qui", 1, 0, body: 3, socketsFilled: 0, quality: 4, defense: 12, strength: 10),
                "JM", (ushort)0, "jf", "kf", (byte)0);

            var c = new CD2SFile(Temp(d2s));
            // The argument 0 is passed as the test shows; its meaning is not checked here.
            c.Read(0);

            Assert.Equal(("Zon", "Amazon", 42, true, false), (c.Name, c.ClassID, c.Level, c.IsExpansion, c.IsHardcore));
            Assert.Equal((75, 300, 123456u, 5000), (c.Strength, c.MaxHP, c.Experience, c.StashedGold));
            // The 10 by 4 inventory is the default grid size written to the inventory table.
            Assert.Equal((10u, 4u), (c.Inventory.width, c.Inventory.height));
            Assert.Equal((2f, 3f), (c.Inventory.items.Single().xOffset, c.Inventory.items.Single().yOffset));
            Assert.Equal("r01", c.Cube.items.Single().itemCode);
            Assert.Equal((5f, 7f), (c.PersonalStash.items.Single().xOffset, c.PersonalStash.items.Single().yOffset));
            // The equipped armor was written at body 3, and the test finds it at Equipment index
            // 2.
            var armor = c.Equipment.items[2];
            Assert.Equal(("qui", D2_ItemQuality.Magic, (ushort?)12, (ushort?)15), (armor.itemCode, armor.rarity, armor.Defense, armor.Durability));
            Assert.Equal(10, armor.MagicItemStats.Single().Min);
            Assert.Empty(c.Corpse.items);
        }

        // a socketed short sword with a rune in it, both in the stash
        internal static byte[][] SocketedSword(bool d2r) => new[]
        {
            Item(d2r, "ssd", 0, 5, 1, 2, socketsFilled: 1, sockets: 2, strength: 5), Item(d2r, "r01", 6, 0),
        };

        [Fact]
        public void ReadsSingleItemFile()
        {
            // Temp writes the joined bytes to a file in Dir, and CD2IFile reads that file; Version
            // 101 and the socket count of 2 come from the bits Item wrote.
            var f = new CD2IFile(Temp(Cat(SocketedSword(false))));
            f.read();
            Assert.Equal(("ssd", (byte)101, (byte)2, 5), (f.Item.itemCode, f.Item.Version, f.Item.SocketCount, f.Item.MagicItemStats.Single().Min));
            Assert.Equal("r01", f.Item.InsertedItems.Single().itemCode);
        }

        // an ear (a simple item): class 3 bits, level 7 bits, the name in 7-bit chars ending in 0, then bits up to a whole byte
        static byte[] Ear(string name)
        {
            // Flag bits 16 (ear) and 21 (simple), zeroed place fields, storage 5, then class 1 and
            // level 42.
            var b = new Bits().Chars("JM").Add(1 << 4 | 1 << 16 | 1 << 21, 32).Add(101, 8).Add(0, 2).Add(0, 3 + 4 + 4 + 4).Add(5, 3).Add(1, 3).Add(42, 7);
            // Each name character, including the final zero, takes 7 bits.
            foreach (char c in name + "\0") b.Add(c, 7);
            return b.Bytes();
        }

        [Fact]
        public void PlugYStashReadsAndWritesBack()
        {
            var sword = SocketedSword(false);
            // shared stash pages: flags bit 0 shared, bit 1 index page
            var sss = Cat("SSS\0", "02", 777u, 2u, "ST", 1u, "P1\0", "JM", (ushort)1, sword[0], sword[1],
                "ST", 3u, "\0", "JM", (ushort)2, Ear("Bob"), Item(false, "r01", 0, 5, 9, 9));
            var s = new CSSSFile(new MemoryStream(sss));
            s.read();
            Assert.Equal((777u, 2, "P1", 1, 3), (s.sharedGold, s.sacks.Count, s.sacks[0].pageName, s.sacks[0].flags, s.sacks[1].flags));
            Assert.Equal("r01", s.sacks[0].items.Single().InsertedItems.Single().itemCode);
            // Page 2 holds the ear and a rune at 9,9.
            Assert.Equal((2, 9f, 9f), (s.sacks[1].items.Count, s.sacks[1].items[1].xOffset, s.sacks[1].items[1].yOffset));

            string file = Path.Combine(game.Dir, "out.sss");
            s.write(file);
            // The written file must match the input byte for byte.
            Assert.Equal(sss, File.ReadAllBytes(file));
        }

        /// <summary>
        /// Builds one D2R stash page: signature, 1, 99, gold, page length, 44 zero bytes, then
        /// "JM", an item count of 1 and the items.
        /// </summary>
        internal static byte[] D2RPage(uint gold, params byte[][] items)
        {
            var body = Cat(items);
            // The page length counts its own 68 header bytes (64 plus "JM" and the count); a
            // 100-byte body gives 168.
            return Cat(0xAA55AA55u, 1u, 99u, gold, (uint)(68 + body.Length), new byte[44], "JM", (ushort)1, body);
        }

        [Fact]
        public void D2RSharedStashReadsWritesAndReadsAgain()
        {
            // Item(true, ...) builds the D2R bit layout, so IsD2R is switched on before reading.
            var d2i = Cat(D2RPage(100, SocketedSword(true)), D2RPage(0, Item(true, "r01", 0, 5, 3, 4)));
            try
            {
                D2Database.IsD2R = true;
                var s = new CD2RIFile(new MemoryStream(d2i));
                s.read();
                string file = Path.Combine(game.Dir, "out.d2i");
                s.write(file);
                // Written bytes must match the input, and then the same file is read a second
                // time.
                Assert.Equal(d2i, File.ReadAllBytes(file));

                s = new CD2RIFile(file);
                s.read();
                Assert.Equal((2, 100u, 6u), (s.sacks.Count, s.sacks[0].gold, s.sacks[0].width));
                var sword = s.sacks[0].items.Single();
                Assert.Equal(("ssd", 5, "r01"), (sword.itemCode, sword.MagicItemStats.Single().Min, sword.InsertedItems.Single().itemCode));
                Assert.Equal((3f, 4f), (s.sacks[1].items.Single().xOffset, s.sacks[1].items.Single().yOffset));

                // 80 zero bytes carry no page signature, and reading them must fail with
                // BadImageFormatException.
                Assert.Throws<BadImageFormatException>(() => new CD2RIFile(new MemoryStream(new byte[80])).read());
            }
            finally
            {
                D2Database.IsD2R = false;
            }
        }
    }
}
