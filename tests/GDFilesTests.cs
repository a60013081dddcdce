/*
 * Checks the Grim Dawn-style character, formulas, quest and item-export file classes by writing
 * files to the temp folder and reading them back. MakeGdc fills a CGDCFile in memory and writes it
 * with a seed, and the character tests read that file and rewrite it. The formulas and quest files
 * are built byte by byte, the quest file through GddBytes, which applies a running XOR key the
 * same way the reader must undo it. The export test writes two TItem records and compares the
 * fields read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DBModel;
using TQVaultData;
using Xunit;

namespace miderix.Tests
{
    public class GDFilesTests
    {
        /// <summary>
        /// Shrine IDs are compared as 32-digit hex strings, that is 16 bytes.
        /// </summary>
        const string Shrine = "00112233445566778899AABBCCDDEEFF";

        static string MakeGdc()
        {
            var gdc = new CGDCFile("");
            gdc.Name = "Hero";
            gdc.ClassID = "tagSkillClassName01";
            gdc.Level = 42;
            gdc.Inventory._flag = 1;
            // Fills sixteen equipment slots, and only the first is given a record name.
            for (int i = 0; i < 16; i++)
                gdc.Inventory.Equipment.Items.Add(new GDItem());
            gdc.Inventory.Equipment.Items[0].baseName = "records/items/gearhead/a01_head001.dbr";
            var sack = new GDSack();
            sack.Items.Add(new GDItem { baseName = "records/items/misc/potion.dbr", xOffset = 3, yOffset = 5 });
            gdc.Inventory.Sacks.Add(sack);
            gdc.Skills.CharacterSkills.Add(new GDSkill { name = "records/skills/playerclass01/_classtraining_class01.dbr", level = 7 });
            gdc.FactionsList.FactionsData.Add(new GDFaction { value = 1500f });
            gdc.ShrinesList.UIDList(0).Add(Shrine);
            // PlayStats bytes are given raw, and the test expects exactly these bytes back.
            gdc.PlayStats.Data = new byte[] { 11, 0, 0, 0, 9, 8, 7 };
            string path = Path.GetTempFileName();
            // The file is written with seed 0x1234567, which is what the read-back test decodes.
            gdc.Write(path, 0x1234567);
            return path;
        }

        [Fact]
        public void Gdc_WrittenAndReadBack_KeepsValues()
        {
            var gdc = new CGDCFile(MakeGdc());
            gdc.Read();

            Assert.Equal("Hero", gdc.Name);
            Assert.Equal(42u, gdc.Level);
            Assert.Equal("records/items/gearhead/a01_head001.dbr", gdc.Inventory.Equipment.Items[0].baseName);
            Assert.Equal(5f, gdc.Inventory.Sacks[0].Items[0].yOffset);
            Assert.Equal(7u, gdc.Skills.CharacterSkills.Single().level);
            Assert.Equal(1500f, gdc.FactionsList.FactionsData[0].value);
            Assert.Contains(Shrine, gdc.ShrinesList.UIDList(0));
            Assert.Equal(new byte[] { 11, 0, 0, 0, 9, 8, 7 }, gdc.PlayStats.Data);
        }

        [Fact]
        public void Gdc_ChangedValue_SavedAndReread()
        {
            string path = MakeGdc();
            var gdc = new CGDCFile(path);
            gdc.Read();
            gdc.Name = "testGDC" + gdc.Name;
            gdc.FactionsList.FactionsData[0].value = -250f;
            // Rewrites the same path after reading, so the test checks that a file produced by
            // Read and Write still reads back.
            gdc.Write(path, 0);

            var again = new CGDCFile(path);
            again.Read();
            Assert.Equal("testGDCHero", again.Name);
            Assert.Equal(-250f, again.FactionsList.FactionsData[0].value);
            Assert.Equal("records/items/gearhead/a01_head001.dbr", again.Inventory.Equipment.Items[0].baseName);
        }

        // seed 0 (0x55555555 в файле) даёт нулевой ключ: файл собирается как есть
        [Theory]
        [InlineData(0x12345678u, 2u)]
        [InlineData(0x58434447u, 9u)]
        public void Gdc_WrongMagicOrVersion_Refused(uint magic, uint version)
        {
            string path = Path.GetTempFileName();
            // Four uints: the seed field, the magic, the version and a zero. The first row changes
            // the magic and the second sets version 9, and both must be refused.
            File.WriteAllBytes(path, new uint[] { 0x55555555, magic, version, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
            Assert.Throws<ArgumentException>(() => new CGDCFile(path).Read());
        }

        static byte[] Str(string s)
        {
            // An int32 length followed by ASCII characters, with no terminator.
            return BitConverter.GetBytes(s.Length).Concat(Encoding.ASCII.GetBytes(s)).ToArray();
        }

        [Fact]
        public void Formulas_MadeFile_ListsBlueprints()
        {
            string bp1 = "records/items/crafting/blueprints/armor/craft_feet01.dbr";
            string bp2 = "records/items/crafting/blueprints/relic/craft_relic_a01.dbr";
            var bytes = new List<byte>();
            bytes.AddRange(Str("begin_block").Concat(BitConverter.GetBytes(0xB01DFACE)));
            bytes.AddRange(Str("formulasVersion").Concat(BitConverter.GetBytes(3)));
            // numEntries is 2, matching the two itemName entries that follow.
            bytes.AddRange(Str("numEntries").Concat(BitConverter.GetBytes(2)));
            bytes.AddRange(Str("expansionStatus").Concat(new byte[] { 7 }));
            foreach (var bp in new[] { bp1, bp2 })
                bytes.AddRange(Str("itemName").Concat(Str(bp)).Concat(Str("formulaRead")).Concat(BitConverter.GetBytes(1)));
            bytes.AddRange(Str("end_block").Concat(BitConverter.GetBytes(0xDEADC0DE)));
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes.ToArray());

            var file = new CGDFormulasFile(path);
            file.read();
            Assert.Equal(new List<string> { bp1, bp2 }, file.GetFormulas());

            // A file holding a single key with no value must fail with ArgumentException.
            File.WriteAllBytes(path, Str("formulasVersion"));
            Assert.Throws<ArgumentException>(() => new CGDFormulasFile(path).read());
        }

        // шифрование по публичному описанию quests.gdd (decryptquests.cc с lost.org.uk, gd-edit gdd_reader.clj):
        // в файле seed ^ 0x55555555; таблица k = rotr(k, 1) * 39916801; значение XOR ключ, затем ключ ^= table[байт файла];
        // длина блока и 0 в конце блока - XOR ключ без смены ключа
        class GddBytes
        {
            public List<byte> Bytes = new List<byte>();
            uint key;
            uint[] table = new uint[256];

            public GddBytes(uint seed)
            {
                // The file's first four bytes store seed ^ 0x55555555 unencrypted, and the running
                // key starts as the seed itself.
                Bytes.AddRange(BitConverter.GetBytes(seed ^ 0x55555555));
                key = seed;
                for (int i = 0; i < 256; i++)
                    table[i] = seed = ((seed >> 1) | (seed << 31)) * 39916801;
            }

            void Put(byte[] raw, bool keepKey = false)
            {
                Bytes.AddRange(raw);
                // The key changes from the bytes as they appear in the file, after XOR, so the
                // reader can follow the same key using only what it reads.
                if (!keepKey) foreach (byte b in raw) key ^= table[b];
            }

            public void Int(uint v, bool keepKey = false) { Put(BitConverter.GetBytes(v ^ key), keepKey); }

            /// <summary>
            /// Only the key's low byte is used for a single byte.
            /// </summary>
            public void Byte(byte v) { Put(new[] { (byte)(v ^ key) }); }

            public void Uid() { for (byte i = 0; i < 16; i++) Byte(i); }

            /// <summary>
            /// Writes an id, a 4-byte length placeholder, the body, and an end marker; blocks nest
            /// in the same way inside the body.
            /// </summary>
            public void Block(uint id, Action body)
            {
                Int(id);
                int at = Bytes.Count;
                // The length is XORed with the key as it stood before the body, and the
                // placeholder bytes do not change the key.
                uint lenKey = key;
                Bytes.AddRange(new byte[4]);
                body();
                // The length counts only the body bytes; a body of three Ints gives 12 ^ lenKey.
                byte[] len = BitConverter.GetBytes((uint)(Bytes.Count - at - 4) ^ lenKey);
                for (int i = 0; i < 4; i++) Bytes[at + i] = len[i];
                // The zero end marker is XORed with the key but leaves the key unchanged.
                Int(0, true);
            }
        }

        [Fact]
        public void Quests_MadeFile_ListsDoneQuests()
        {
            // квест 1A2B3C4D: обе задачи в состоянии 3; квест 0BADF00D: одна задача ещё в состоянии 2
            var f = new GddBytes(0x2468ACE1);
            f.Int(0x58545351);
            f.Int(0);
            f.Uid();
            // Block 10 carries three ints and three text bytes, which the test does not check.
            f.Block(10, () => { f.Int(2); f.Int(1); f.Int(3); foreach (char c in "tok") f.Byte((byte)c); });
            f.Block(11, () =>
            {
                f.Int(3);
                f.Int(2);
                foreach (var quest in new[] { new uint[] { 0x1A2B3C4D, 3, 3 }, new uint[] { 0x0BADF00D, 3, 2 } })
                {
                    f.Int(quest[0]);
                    f.Uid();
                    f.Block(0, () =>
                    {
                        f.Int(2);
                        for (int t = 1; t < 3; t++)
                        {
                            f.Int((uint)t);
                            f.Uid();
                            // quest[t] gives the state of task t, so the first quest's tasks read
                            // 3 and 3 while the second quest's second task reads 2.
                            f.Block(0, () => { f.Int(quest[t]); f.Byte(1); f.Int(7); });
                        }
                    });
                }
            });
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, f.Bytes.ToArray());

            var file = new CGDQuestFile(path);
            file.Read();
            // Only the quest whose tasks are all in state 3 is listed, as uppercase hex.
            Assert.Equal(new List<string> { "1A2B3C4D" }, file.DoneQuests);
        }

        [Fact]
        public void Gds_TwoItems_RoundTrip()
        {
            // A seed above Int32.MaxValue checks that its top bit survives the round trip. The
            // second item has an empty RelicId, a stack size of 2 and an augment seed.
            var items = new List<TItem>
            {
                new TItem { BaseItemId = "records/items/gearweapons/swords1h/a01_sword01.dbr", PrefixId = "records/items/lootaffixes/prefix/a001.dbr", Seed = 3000000000, RelicSeed = 5, Var1 = 1, StackSize = 1 },
                new TItem { BaseItemId = "records/items/materia/compa_ancientarmorplate.dbr", RelicId = "", Var1 = 3, StackSize = 2, AugmentSeed = 77 }
            };
            string path = Path.GetTempFileName();
            new GDSExportFile(path).write(items);

            // A new GDSExportFile reads the path back, so nothing is carried over from the writer
            // object.
            var read = new GDSExportFile(path).read();
            Assert.Equal(2, read.Count);
            Assert.Equal(items[0].BaseItemId, read[0].BaseItemId);
            Assert.Equal(items[0].PrefixId, read[0].PrefixId);
            Assert.Equal(3000000000, read[0].Seed);
            Assert.Equal(items[1].BaseItemId, read[1].BaseItemId);
            Assert.Equal(2, read[1].StackSize);
            Assert.Equal(77, read[1].AugmentSeed);
        }
    }
}
