/*
 * Builds TQ archives (zlib) and GD archives (LZ4 blocks) in temporary game folders and checks that
 * Database, ArzFile, ArcFile and TexImage read records, texts, quests and textures from them. Pack
 * compresses each record or file, Arz and Arc lay out headers and tables around the packed data,
 * and GameFolder writes the files and sets the static TQData.ImmortalThronePath. Because that path
 * is shared, each test builds its own folder before creating a Database. GD() sets up a main and
 * an expansion database with their text archives and loads them with version 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using K4os.Compression.LZ4;
using TQVaultData;
using Xunit;

namespace miderix.Tests
{
    public class TQDatabaseTests
    {
        // .arz/.arc bytes built from the layout the readers expect (tqvault.md §3.1-§3.3)
        static byte[] Pack(byte[] data, bool gd)
        {
            var ms = new MemoryStream();
            // For GD data, the buffer is sized for the worst case and then trimmed to the length
            // LZ4 reports; otherwise the data is zlib-compressed into ms.
            if (gd) { var buf = new byte[LZ4Codec.MaximumOutputSize(data.Length)]; return buf.Take(LZ4Codec.Encode(data, buf)).ToArray(); }
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(data);
            return ms.ToArray();
        }

        static void Str(BinaryWriter w, string s) { w.Write(s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }

        // records: id, class, variables (type 0 int / 1 float / 2 string, name, values)
        static byte[] Arz(bool gd, params (string id, string cls, (short type, string name, object[] vals)[] vars)[] records)
        {
            var strings = new List<string>();
            int S(string s) { if (!strings.Contains(s)) strings.Add(s); return strings.IndexOf(s); }
            var blobs = new List<(byte[] packed, int size)>();
            foreach (var r in records)
            {
                var ms = new MemoryStream(); var w = new BinaryWriter(ms);
                foreach (var v in r.vars)
                {
                    // Each variable is its type, its value count, its name index and then the
                    // values, so one variable can hold several values, as "scale" does with two.
                    w.Write(v.type); w.Write((short)v.vals.Length); w.Write(S(v.name));
                    foreach (var x in v.vals)
                        if (v.type == 1) w.Write((float)x); else if (v.type == 2) w.Write(S((string)x)); else w.Write((int)x);
                }
                // The uncompressed size is kept next to each packed blob because GD table entries
                // record it.
                blobs.Add((Pack(ms.ToArray(), gd), (int)ms.Length));
            }
            var file = new MemoryStream(); var f = new BinaryWriter(file);
            f.Write(new byte[24]);
            blobs.ForEach(b => f.Write(b.packed));
            // The first blob starts right after the 24-byte header, so offsets count from there
            // and begin at 0.
            int recordStart = (int)file.Position, offset = 0;
            for (int i = 0; i < records.Length; i++)
            {
                f.Write(S(records[i].id)); Str(f, records[i].cls); f.Write(offset); f.Write(blobs[i].packed.Length);
                // The if covers only the uncompressed size, so GD entries are 4 bytes longer; the
                // 8 zero bytes are written for both kinds.
                if (gd) f.Write(blobs[i].size); f.Write(0L);
                offset += blobs[i].packed.Length;
            }
            int stringStart = (int)file.Position;
            f.Write(strings.Count); strings.ForEach(s => Str(f, s));
            int stringEnd = (int)file.Position;
            file.Position = 0;
            f.Write((short)2); f.Write((short)3);
            foreach (int x in new[] { recordStart, stringStart - recordStart, records.Length, stringStart, stringEnd - stringStart }) f.Write(x);
            return file.ToArray();
        }

        static byte[] Arc(bool gd, params (string name, byte[] data)[] files)
        {
            var file = new MemoryStream(); var f = new BinaryWriter(file);
            f.Write(new byte[28]);
            // Each part is remembered as (offset, packed length, real length) for the part table
            // and the entry records.
            var parts = files.Select(x => { var p = Pack(x.data, gd); int o = (int)file.Position; f.Write(p); return (o, p.Length, x.data.Length); }).ToList();
            int toc = (int)file.Position;
            // Part table at toc: three ints per file; the names block and then the 11-int entry
            // records follow it.
            parts.ForEach(p => { f.Write(p.o); f.Write(p.Item2); f.Write(p.Item3); });
            var names = new MemoryStream();
            foreach (var x in files) { names.Write(Encoding.ASCII.GetBytes(x.name)); names.WriteByte(0); }
            f.Write(names.ToArray());
            for (int i = 0, nameOffset = 0; i < files.Length; nameOffset += files[i].name.Length + 1, i++)
                foreach (int x in new[] { 3, parts[i].o, parts[i].Item2, parts[i].Item3, 0, 0, 0, 1, i, files[i].name.Length, nameOffset }) f.Write(x);
            file.Position = 0;
            f.Write(0x435241); f.Write(gd ? 3 : 1);
            // Counts: files twice, then the part table size of 12 bytes per file (e.g. 24 for two
            // files), the names length and the toc position.
            foreach (int x in new[] { files.Length, files.Length, files.Length * 12, (int)names.Length, toc }) f.Write(x);
            return file.ToArray();
        }

        static string GameFolder(params (string path, byte[] data)[] files)
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (var x in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, x.path)));
                File.WriteAllBytes(Path.Combine(root, x.path), x.data);
            }
            TQData.ImmortalThronePath = root;
            return root;
        }

        static Database GD()
        {
            // UTF-8 text with a '#' comment line; tagSword has two gendered forms, tagPlain has
            // none.
            var text = Encoding.UTF8.GetBytes("# items\ntagSword=[ms]Меч[fs]Сабля\ntagPlain=Plain\n");
            var root = GameFolder(
                ("database/database.arz", Arz(true, ("records/items/sword.dbr", "WeaponMelee_Sword", new (short, string, object[])[] { (2, "itemNameTag", new object[] { "tagSword" }) }))),
                ("gdx1/database/GDX1.arz", Arz(true, ("records/items/gdx1/ring.dbr", "ArmorJewelry_Ring", new (short, string, object[])[] {
                    (0, "levelRequirement", new object[] { 50 }), (2, "itemNameTag", new object[] { "tagRing" }) }))),
                ("resources/text_en.arc", Arc(true, ("tags_items.txt", text))),
                ("gdx1/resources/text_en.arc", Arc(true, ("tagsgdx1_items.txt", Encoding.UTF8.GetBytes("tagRing=Ring of the Expansion\n")))));
            var db = new Database();
            // Only the main text archive is passed, yet the ring's name check expects the
            // expansion's text archive to be read as well.
            db.LoadDBFile(3, Path.Combine(root, "resources/text_en.arc"));
            return db;
        }

        [Fact]
        public void TQDatabaseLoadsFromGameFolder()
        {
            GameFolder(
                ("Database/database.arz", Arz(false, ("records\\xpack\\items\\relic.dbr", "ItemRelic", new (short, string, object[])[] {
                    (2, "description", new object[] { "tagRelic" }), (0, "levelRequirement", new object[] { 12 }), (1, "scale", new object[] { 1.5f, 2f }) }))),
                ("Text/Text_EN.arc", Arc(false, ("x.txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("tagRelic=Relic\r\n")).ToArray()))));
            var db = new Database();
            db.LoadDBFile(0, null);

            // The id is looked up with different case and with backslashes, and variable names
            // below with different case; the test expects both to match.
            var rec = db.GetRecordFromFile("Records/XPack/Items/RELIC.dbr");
            Assert.Equal("tagRelic", rec.GetString("DESCRIPTION"));
            Assert.Equal(12, rec.GetInt32("levelRequirement"));
            Assert.Equal(2f, rec.GetSingle("scale", 1));
            Assert.Equal(2, rec.variables["SCALE"].NumberOfValues);
            Assert.Equal("Relic", db.GetFriendlyName("tagRelic"));
            Assert.Equal(3, db.VERSION);
            // The DLC tag is the uppercased "xpack" folder from the record path.
            Assert.Equal("XPACK", db.GetItemDLCTag("records\\xpack\\items\\relic.dbr"));
        }

        [Fact]
        public void GameArchivesExtractToFiles()
        {
            string root = GameFolder(("x.arz", Arz(false, ("records\\a.dbr", "ItemRelic", new (short, string, object[])[] { (1, "scale", new object[] { 0.5f, 2f }) }))),
                ("x.arc", Arc(false, ("dir/a.txt", Encoding.ASCII.GetBytes("abc")))));
            var arz = new ArzFile(Path.Combine(root, "x.arz"), 0);
            arz.Read();
            // Writes the record as text: each variable as name, values joined by ';', then a
            // trailing comma, e.g. "scale,0.5;2,".
            arz.GetItem(arz.GetKeyTable()[0], false).Write(Path.Combine(root, "out"), "a.dbr");
            var arc = new ArcFile(Path.Combine(root, "x.arc"));
            arc.Read();

            // Write returns an empty string on success and a non-empty message when the entry is
            // not in the archive.
            Assert.Equal("", arc.Write(Path.Combine(root, "out"), arc.GetKeyTable()[0], "b.txt"));
            Assert.Equal("scale,0.5;2,", File.ReadAllText(Path.Combine(root, "out", "a.dbr")).Trim());
            Assert.Equal("abc", File.ReadAllText(Path.Combine(root, "out", "b.txt")));
            Assert.NotEqual("", arc.Write(root, "none.txt", "none.txt"));
        }

        [Fact]
        public void GDDatabaseReadsMainAndExpansionArz()
        {
            var db = GD();
            Assert.Equal("tagSword", db.GetRecordFromFile("records/items/sword.dbr").GetString("itemNameTag", 0));
            var ring = db.GetRecordFromFile("RECORDS\\ITEMS\\GDX1\\RING.DBR", cache: false);
            Assert.Equal(50, ring.GetInt32("levelRequirement"));
            Assert.Equal("Ring of the Expansion", db.GetFriendlyName(ring.GetString("itemNameTag")));
            // Keys are uppercased with backslashes and listed in load order: main database first,
            // then the expansion.
            Assert.Equal(new[] { "RECORDS\\ITEMS\\SWORD.DBR", "RECORDS\\ITEMS\\GDX1\\RING.DBR" }, db.ArzFileCollection.GetKeyDict("ITEMS").Keys);
            Assert.Equal("GDX1", db.GetItemDLCTag("records/items/gdx1/ring.dbr"));
            // A path without an expansion folder has no DLC tag.
            Assert.Null(db.GetItemDLCTag("records/items/sword.dbr"));
        }

        [Fact]
        public void FriendlyNameComesFromTextArchiveWithGender()
        {
            var db = GD();
            // The gender is the first marker in the text. [fs] selects Сабля; [ns] has no form of
            // its own and falls back to the first one; an unmarked tag gives the same text for any
            // gender.
            Assert.Equal("[ms]", db.GetTagGender("tagSword"));
            Assert.Equal("Сабля", db.GetFriendlyName("tagSword", "[fs]"));
            Assert.Equal("Меч", db.GetFriendlyName("tagSword", "[ns]"));
            Assert.Equal("Plain", db.GetFriendlyName("tagPlain", "[fs]"));
        }

        [Fact]
        public void MissingRecordOrTagGivesNullOrEmpty()
        {
            var db = GD();
            Assert.Null(db.GetRecordFromFile("records/items/none.dbr"));
            Assert.Null(db.GetFriendlyName("tagNone", "[ms]"));
            var rec = db.GetRecordFromFile("records/items/sword.dbr");
            // Index 1 is past the only value, giving "" rather than null; a missing variable gives
            // "" from GetString but null from GetAllStrings.
            Assert.Equal("", rec.GetString("itemNameTag", 1));
            Assert.Equal("", rec.GetString("bitmap"));
            Assert.Null(rec.GetAllStrings("bitmap"));
        }

        [Fact]
        public void GDQuestsComeFromQuestArchive()
        {
            // Twelve zero bytes, a uint id, then the strings read for the quest; the id becomes
            // the uppercase hex key "A1B2C3D4".
            var qst = new byte[12].Concat(BitConverter.GetBytes(0xA1B2C3D4u)).Concat(Encoding.ASCII.GetBytes("\u0005enUS\0\u0007Act 1\0\u0003Necros\0")).ToArray();
            GameFolder(("gdx1/resources/Quests.arc", Arc(true, ("quests/gdareac/sq_necros_01.qst", qst))));
            var db = new Database();
            db.ParseQuests2TextDB();

            var q = db.Quests["A1B2C3D4"];
            // dir and file come from the entry path, uppercased and without extension; group and
            // name come from the strings in the quest data.
            Assert.Equal(new[] { "GDAREAC", "SQ_NECROS_01", "Act 1", "Necros" }, new[] { q["dir"], q["file"], q["group"], q["name"] });
        }

        [Fact]
        public void TextureDecodesToPixels()
        {
            // "DDSR" header, 4x4 DXT1: colour 0 red, colour 1 blue; row 0 takes colour 0, row 1 colour 1
            var dds = new BinaryWriter(new MemoryStream());
            dds.Write(Encoding.ASCII.GetBytes("DDSR"));
            foreach (int x in new[] { 124, 0x1007, 4, 4, 0, 0, 1 }) dds.Write(x);
            dds.Write(new byte[44]);
            foreach (uint x in new uint[] { 32, 4, 0x31545844, 0, 0, 0, 0, 0, 0x1000, 0, 0, 0, 0 }) dds.Write(x);
            // DXT1 block: colour 0 is 0xF800 (pure red in 5:6:5), colour 1 is 0x001F (pure blue),
            // then one index byte per row. 0x00 gives row 0 index 0 and 0x55 gives row 1 index 1.
            dds.Write(new byte[] { 0x00, 0xF8, 0x1F, 0x00, 0x00, 0x55, 0x00, 0x00 });
            var ddsBytes = ((MemoryStream)dds.BaseStream).ToArray();
            var tex = Encoding.ASCII.GetBytes("TEX\x01").Concat(BitConverter.GetBytes(0)).Concat(BitConverter.GetBytes(ddsBytes.Length)).Concat(ddsBytes).ToArray();
            GameFolder(("gdx1/resources/Items.arc", Arc(true, ("misc/potion.tex", tex))));
            var db = new Database();
            // The text archive path does not exist; the test expects resources to load from
            // gdx1/resources anyway.
            db.LoadDBFile(3, "none.arc");

            var image = TexImage.Decode(db.LoadResource("Items/misc/potion.tex"));
            Assert.Equal((4, 4), (image.Width, image.Height));
            // Pixels are stored B, G, R, A, so red reads 0,0,255,255. Byte 16 is pixel 4, the
            // first pixel of row 1, which is blue: 255,0,0,255.
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, image.Bgra.Take(4));
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, image.Bgra.Skip(16).Take(4));
        }
    }
}
