/*
 * Checks that TQ, GD and D2 stash and character files load, keep items and positions through an
 * edit-and-save round trip, and are refused on a bad checksum or signature. Each test writes its
 * own file with a byte builder, loads it through Stash or PlayerCollection, and compares Positions
 * strings. StashTests builds TQ key/value streams and GD encrypted streams in fresh temp folders.
 * StashD2Tests takes its folder from the D2Game fixture and shares an xUnit collection with
 * D2DataTests, so the two never run in parallel while both switch the static D2Database.IsD2R
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TQVaultData;
using Xunit;

namespace miderix.Tests
{
    public class StashTests
    {
        // an empty game database: items have no records in it
        private static string NewDir()
        {
            // Creates Database.DB only if no test has created it yet; the items used here have no
            // records in it.
            if (Database.DB == null)
                Database.DB = new Database();
            string dir = Path.Combine(Path.GetTempPath(), "stash_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string Positions(SackCollection sack)
        {
            // One "id@x,yxstack" entry per item in sack order, joined by ';', e.g.
            // "records\a.dbr@3,4x1".
            return string.Join(";", sack.Select(i => $"{i.BaseItemId}@{i.PositionX},{i.PositionY}x{i.StackSize}"));
        }

        // TQ key/value stream: int32 length + bytes
        private static void Key(BinaryWriter w, string s)
        {
            // Used both for key names and for string values, so an empty value is written as a
            // zero length with no bytes.
            w.Write(s.Length);
            w.Write(Encoding.ASCII.GetBytes(s));
        }

        private static void KeyInt(BinaryWriter w, string key, int value)
        {
            Key(w, key);
            w.Write(value);
        }

        private static void TQItemBlock(BinaryWriter w, string baseName)
        {
            // An item record: block start, the five name fields with only baseName set, seed and
            // var1, then block end. The same two marker values open and close every block in these
            // streams.
            KeyInt(w, "begin_block", -1340212530);
            foreach (var k in new[] { "baseName", "prefixName", "suffixName", "relicName", "relicBonus" })
            {
                Key(w, k);
                Key(w, k == "baseName" ? baseName : "");
            }
            KeyInt(w, "seed", 7);
            KeyInt(w, "var1", 0);
            KeyInt(w, "end_block", -559038242);
        }

        internal static byte[] TQStashBytes()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Four placeholder bytes for the checksum, which is computed over everything after
            // them and written in at the end.
            w.Write(0);
            KeyInt(w, "begin_block", -1340212530);
            KeyInt(w, "stashVersion", 5);
            Key(w, "fName");
            Key(w, "winsys.dxg");
            KeyInt(w, "sackWidth", 18);
            KeyInt(w, "sackHeight", 20);
            KeyInt(w, "numItems", 1);
            KeyInt(w, "stackCount", 0);
            // The only item, followed by its float offsets 3 and 4, which load as position 3,4.
            TQItemBlock(w, @"records\a.dbr");
            Key(w, "xOffset");
            w.Write(3f);
            Key(w, "yOffset");
            w.Write(4f);
            KeyInt(w, "end_block", -559038242);
            byte[] data = ms.ToArray();
            uint crc = 0;
            // CRC-32 with the reflected polynomial 0xEDB88320, but starting from 0 and without a
            // final inversion. It is stored in BitConverter's byte order over the first four
            // bytes.
            for (int i = 4; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            BitConverter.GetBytes(crc).CopyTo(data, 0);
            return data;
        }

        [Fact]
        public void TQStash_SavedAndLoaded_KeepsItemPositions()
        {
            string file = Path.Combine(NewDir(), "winsys.dxg");
            File.WriteAllBytes(file, TQStashBytes());
            var stash = new Stash("TransferStash", file);
            Assert.True(stash.LoadFile());
            Assert.Equal(@"records\a.dbr@3,4x1", Positions(stash.Sack[0]));

            // The added item carries a Relic2ID, so the reload also checks that the second relic
            // field is saved.
            stash.Sack[0].AddItem(new Item { BaseItemId = @"records\b.dbr", PositionX = 5, PositionY = 6, StackSize = 3, Relic2ID = @"records\r2.dbr" });
            stash.Save(stash.StashFile);

            var again = new Stash("TransferStash", file);
            Assert.True(again.LoadFile());
            Assert.Equal(18, again.Width);
            Assert.Equal(@"records\a.dbr@3,4x1;records\b.dbr@5,6x3", Positions(again.Sack[0]));
            Assert.Equal(@"records\r2.dbr", again.Sack[0].GetItem(1).Relic2ID);
            // The folder is new, so a .dxb file can only have come from Save; the test expects it
            // to load as well.
            Assert.True(new Stash("TransferStash", Path.ChangeExtension(file, ".dxb")).LoadFile());
        }

        [Fact]
        public void TQStash_WrongChecksum_IsRefused()
        {
            string file = Path.Combine(NewDir(), "winsys.dxg");
            byte[] data = TQStashBytes();
            // Byte 20 lies in the checksummed part, so flipping one bit makes the stored CRC
            // mismatch and LoadFile must throw.
            data[20] ^= 1;
            File.WriteAllBytes(file, data);
            Assert.Throws<ArgumentException>(() => new Stash("TransferStash", file).LoadFile());
        }

        [Fact]
        public void TQPlayer_FromBackupZip_ListsSacksAndEquipment()
        {
            string dir = NewDir();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            KeyInt(w, "playerLevel", 5);
            KeyInt(w, "itemPositionsSavedAsGridCoords", 1);
            KeyInt(w, "numberOfSacks", 1);
            KeyInt(w, "currentlyFocusedSackNumber", 0);
            KeyInt(w, "currentlySelectedSackNumber", 0);
            KeyInt(w, "begin_block", -1340212530);
            KeyInt(w, "tempBool", 0);
            KeyInt(w, "size", 3);
            // The third entry has position -1,-1. The test expects it to be merged into the potion
            // before it, leaving two items with the potion's stack at 2.
            foreach (var (name, x, y) in new[] { (@"records\sword.dbr", 2, 1), (@"records\potion.dbr", 0, 0), (@"records\potion.dbr", -1, -1) })
            {
                KeyInt(w, "begin_block", -1340212530);
                TQItemBlock(w, name);
                KeyInt(w, "pointX", x);
                KeyInt(w, "pointY", y);
                KeyInt(w, "end_block", -559038242);
            }
            KeyInt(w, "end_block", -559038242);
            KeyInt(w, "useAlternate", 0);
            KeyInt(w, "equipmentCtrlIOStreamVersion", 1);
            // Twelve equipment slots, each an item block plus an itemAttached flag; only slots 0
            // and 8 hold items.
            for (int i = 0; i < 12; i++)
            {
                // A block with an "alternate" key opens before slots 7 and 9 and closes after 8
                // and 10, so the pairs 7-8 and 9-10 each sit inside one extra block.
                if (i == 7 || i == 9)
                {
                    KeyInt(w, "begin_block", -1340212530);
                    KeyInt(w, "alternate", 0);
                }
                TQItemBlock(w, i == 0 || i == 8 ? $@"records\eq{i}.dbr" : "");
                KeyInt(w, "itemAttached", i == 0 || i == 8 ? 1 : 0);
                if (i == 8 || i == 10)
                    KeyInt(w, "end_block", -559038242);
            }
            File.WriteAllBytes(Path.Combine(dir, "player.chr"), ms.ToArray());
            string zip = dir + ".zip";
            // The player is loaded from the zip path, not from the folder, so the character file
            // is read from inside the archive.
            ZipFile.CreateFromDirectory(dir, zip);

            var player = new PlayerCollection("Hero", zip);
            player.LoadFile(new ObservableCollection<CharacterDescInfo>(), 99, true);

            Assert.Equal(1, player.NumberOfSacks);
            Assert.Equal(@"records\sword.dbr@2,1x1;records\potion.dbr@0,0x2", Positions(player.Sacks[0]));
            Assert.Equal(12, player.EquipmentSack.Count);
            Assert.Equal(@"records\eq0.dbr", player.EquipmentSack.GetItem(0).BaseItemId);
            Assert.Equal(@"records\eq8.dbr", player.EquipmentSack.GetItem(8).BaseItemId);
            // Empty slots still count among the 12 and have an empty BaseItemId.
            Assert.Equal("", player.EquipmentSack.GetItem(1).BaseItemId);
        }

        // transfer.gst: key; 2; block 18 { version 5, 0, mod, 3, tabs }
        private static byte[] GDStashBytes(uint signature)
        {
            var ms = new MemoryStream();
            // All following writes go through the GDCrypto wrapper, which is seeded by the key
            // written first.
            var gdc = new GDCrypto(ms);
            gdc.write_key(0x1234567);
            // The loader accepts this value only as 2; the wrong-signature test passes 3.
            gdc.write_int(signature);
            // write_block_start returns a handle that must be passed to the matching
            // write_block_end to close the block.
            var block = gdc.write_block_start(18);
            gdc.write_int(5);
            gdc.write_next_int(0);
            gdc.write_str("");
            gdc.write_byte(3);
            gdc.write_int(2);
            for (int t = 0; t < 2; t++)
            {
                // Each tab is a block holding width 10, height 18, one item and its float x and y;
                // with x = t + 1, item t0 sits at 1,2 and t1 at 2,2.
                var tab = gdc.write_block_start(0);
                gdc.write_int(10);
                gdc.write_int(18);
                gdc.write_int(1);
                new GDItem { baseName = $"records/items/t{t}.dbr", stackCount = 1 }.write(gdc);
                gdc.write_float(t + 1);
                gdc.write_float(2);
                gdc.write_block_end(tab);
            }
            gdc.write_block_end(block);
            return ms.ToArray();
        }

        [Fact]
        public void GDStash_SavedAndLoaded_KeepsPagesAndPositions()
        {
            string file = Path.Combine(NewDir(), "transfer.gst");
            File.WriteAllBytes(file, GDStashBytes(2));
            var stash = new Stash("TransferStash", file);
            Assert.True(stash.LoadFile());
            Assert.Equal(2, stash.Sack.Length);

            var item = stash.Sack[0].GetItem(0);
            stash.Sack[0].RemoveItem(item);
            item.PositionX = 7;
            stash.Sack[1].AddItem(item);
            stash.Save(file);

            var again = new Stash("TransferStash", file);
            Assert.True(again.LoadFile());
            Assert.Equal(0, again.Sack[0].Count);
            // t1 keeps its 2,2 position; the moved t0 is appended after it with its new x of 7 and
            // the y of 2 it already had.
            Assert.Equal("records/items/t1.dbr@2,2x1;records/items/t0.dbr@7,2x1", Positions(again.Sack[1]));
            Assert.Equal(10, again.Sack[1].Width);
        }

        [Fact]
        public void GDStash_WrongSignature_IsRefused()
        {
            string file = Path.Combine(NewDir(), "transfer.gst");
            // Any signature other than 2 should make LoadFile throw.
            File.WriteAllBytes(file, GDStashBytes(3));
            Assert.Throws<ArgumentException>(() => new Stash("TransferStash", file).LoadFile());
        }
    }

    [Collection("Test collection for miderix.Tests.D2DataTests")]
    public class StashD2Tests : IClassFixture<D2Game>
    {
        readonly D2Game game;

        public StashD2Tests(D2Game game)
        {
            this.game = game;
        }

        // a simple classic D2 item (rune r01), bits LSB first
        private static byte[] Rune(int storage, int x, int y)
        {
            var bits = new List<bool>();
            // Same layout as the item in ItemTests: "JM", a 32-bit flags field, an 8-bit version
            // of 101, nine zero bits, x, y, the 3-bit storage field and the code "r01 ". It ends
            // there, with no extended fields.
            void Add(long v, int n) { for (int i = 0; i < n; i++) bits.Add(((v >> i) & 1) != 0); }
            foreach (char c in "JM") Add(c, 8);
            Add(1 << 4 | 1 << 21, 32);
            Add(101, 8);
            Add(0, 2 + 3 + 4);
            Add(x, 4);
            Add(y, 4);
            Add(storage, 3);
            foreach (char c in "r01 ") Add(c, 8);
            var bytes = new byte[(bits.Count + 7) / 8];
            for (int i = 0; i < bits.Count; i++)
                if (bits[i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            return bytes;
        }

        private static byte[] Cat(params object[] parts)
        {
            // Strings become ASCII, byte arrays are copied, ushort becomes two bytes and anything
            // else is unboxed as uint. An int argument would throw, which is why callers write
            // literals such as 5u.
            var ms = new MemoryStream();
            foreach (var p in parts)
                ms.Write(p is string s ? Encoding.ASCII.GetBytes(s) : p is byte[] a ? a : p is ushort u ? BitConverter.GetBytes(u) : BitConverter.GetBytes((uint)p));
            return ms.ToArray();
        }

        [Fact]
        public void D2PlugYStash_SavedAndLoaded_KeepsPagesAndPositions()
        {
            string file = Path.Combine(game.Dir, "_LOD_SharedStashSave.sss");
            // Two pages follow the file header. Each page is "ST", a zero uint, a NUL-terminated
            // name ("P1", then empty), "JM", an item count of 1 and one rune, at 1,2 and 3,4.
            File.WriteAllBytes(file, Cat("SSS\0", "02", 5u, 2u, "ST", 0u, "P1\0", "JM", (ushort)1, Rune(5, 1, 2), "ST", 0u, "\0", "JM", (ushort)1, Rune(5, 3, 4)));
            var stash = new Stash("TransferStash", file);
            Assert.True(stash.LoadFile());

            var item = stash.Sack[0].GetItem(0);
            stash.Sack[0].RemoveItem(item);
            item.PositionX = 6;
            item.PositionY = 7;
            stash.Sack[1].AddItem(item);
            stash.Save(file);

            var again = new Stash("TransferStash", file);
            Assert.True(again.LoadFile());
            // After the save, the first page keeps its name "P1" but is empty, and the second
            // holds its own rune followed by the moved one at 6,7.
            Assert.Equal(("P1", 0), (again.Sack[0].pageName, again.Sack[0].Count));
            Assert.Equal("r01@3,4x1;r01@6,7x1", StashTests.Positions(again.Sack[1]));
        }

        [Fact]
        public void D2RSharedStash_SavedAndLoaded_KeepsPagesAndPositions()
        {
            string file = Path.Combine(game.Dir, "SharedStashSoftCoreV2.d2i");
            File.WriteAllBytes(file, D2DataTests.Cat(D2DataTests.D2RPage(100, D2DataTests.SocketedSword(true)),
                D2DataTests.D2RPage(0, D2DataTests.Item(true, "r01", 0, 5, 3, 4))));
            try
            {
                // Set before the Stash is created so loading uses the D2R layout; finally restores
                // the classic mode for the other tests in the collection.
                D2Data.D2Database.IsD2R = true;
                var stash = new Stash("TransferStash", file);
                Assert.True(stash.LoadFile());

                var item = stash.Sack[0].GetItem(0);
                stash.Sack[0].RemoveItem(item);
                item.PositionX = 0;
                item.PositionY = 5;
                stash.Sack[1].AddItem(item);
                stash.Save(file);

                var again = new Stash("TransferStash", file);
                Assert.True(again.LoadFile());
                Assert.Equal((2, 0), (again.Sack.Length, again.Sack[0].Count));
                Assert.Equal("r01@3,4x1;ssd@0,5x1", StashTests.Positions(again.Sack[1]));
                // The moved sword is the second item in the page, and its socketed rune must
                // survive the save and reload.
                Assert.Equal("r01", again.Sack[1].GetItem(1).D2_InsertedItems.Single().BaseItemId);
            }
            finally
            {
                D2Data.D2Database.IsD2R = false;
            }
        }

        [Fact]
        public void D2Character_FromBackupZip_LoadsAsPlayerCollection()
        {
            // A 767-byte header: the signature and 96 at the start, the character name at byte 20
            // and "gf" in its last two bytes.
            var header = new byte[767];
            Cat(0xAA55AA55u, 96u).CopyTo(header, 0);
            Encoding.ASCII.GetBytes("Zon").CopyTo(header, 20);
            Encoding.ASCII.GetBytes("gf").CopyTo(header, 765);
            string dir = Path.Combine(game.Dir, Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // After the header come the bytes FF 01, "if" and 30 zero bytes, then one item list
            // holding a rune at 2,3 with storage 1, and a second "JM" list that is empty.
            File.WriteAllBytes(Path.Combine(dir, "Zon.d2s"), Cat(header, new byte[] { 0xFF, 0x01 }, "if", new byte[30], "JM", (ushort)1, Rune(1, 2, 3), "JM", (ushort)0));
            ZipFile.CreateFromDirectory(dir, dir + ".zip");

            var player = new PlayerCollection("Zon", dir + ".zip");
            player.LoadFile(new ObservableCollection<CharacterDescInfo>(), 0, true);

            Assert.Equal(("Inventory", 10, "r01@2,3x1"), (player.Sacks[0].pageName, player.Sacks[0].Width, StashTests.Positions(player.Sacks[0])));
            Assert.Equal(12, player.EquipmentSack.Count);
            Assert.All(player.EquipmentSack, i => Assert.Equal("", i.BaseItemId));
        }

        [Fact]
        public void D2Character_WrongSignature_LoadsNothing()
        {
            string dir = Path.Combine(game.Dir, Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // The first int differs from the valid header's, and the test expects loading to
            // finish with no items rather than throw.
            File.WriteAllBytes(Path.Combine(dir, "Zon.d2s"), Cat(0x55AA55AAu, 96u, new byte[800]));
            ZipFile.CreateFromDirectory(dir, dir + ".zip");

            var player = new PlayerCollection("Zon", dir + ".zip");
            player.LoadFile(new ObservableCollection<CharacterDescInfo>(), 0, true);

            Assert.Equal(0, player.EquipmentSack.Count + player.Sacks.Sum(s => s.Count));
        }
    }
}
