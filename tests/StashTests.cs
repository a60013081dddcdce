using System;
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
        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stash_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Positions(SackCollection sack)
        {
            return string.Join(";", sack.Select(i => $"{i.BaseItemId}@{i.PositionX},{i.PositionY}x{i.StackSize}"));
        }

        // ключ/значение TQ: int32 длина + байты
        private static void Key(BinaryWriter w, string s)
        {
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

        private static byte[] TQStashBytes()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            KeyInt(w, "begin_block", -1340212530);
            KeyInt(w, "stashVersion", 5);
            Key(w, "fName");
            Key(w, "winsys.dxg");
            KeyInt(w, "sackWidth", 18);
            KeyInt(w, "sackHeight", 20);
            KeyInt(w, "numItems", 1);
            KeyInt(w, "stackCount", 0);
            TQItemBlock(w, @"records\a.dbr");
            Key(w, "xOffset");
            w.Write(3f);
            Key(w, "yOffset");
            w.Write(4f);
            KeyInt(w, "end_block", -559038242);
            byte[] data = ms.ToArray();
            uint crc = 0;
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

            stash.Sack[0].AddItem(new Item { BaseItemId = @"records\b.dbr", PositionX = 5, PositionY = 6, StackSize = 3 });
            stash.Save(stash.StashFile);

            var again = new Stash("TransferStash", file);
            Assert.True(again.LoadFile());
            Assert.Equal(18, again.Width);
            Assert.Equal(@"records\a.dbr@3,4x1;records\b.dbr@5,6x3", Positions(again.Sack[0]));
            Assert.True(new Stash("TransferStash", Path.ChangeExtension(file, ".dxb")).LoadFile());
        }

        [Fact]
        public void TQStash_WrongChecksum_IsRefused()
        {
            string file = Path.Combine(NewDir(), "winsys.dxg");
            byte[] data = TQStashBytes();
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
            for (int i = 0; i < 12; i++)
            {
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
            ZipFile.CreateFromDirectory(dir, zip);

            var player = new PlayerCollection("Hero", zip);
            player.LoadFile(new ObservableCollection<CharacterDescInfo>(), 99, true);

            Assert.Equal(1, player.NumberOfSacks);
            Assert.Equal(@"records\sword.dbr@2,1x1;records\potion.dbr@0,0x2", Positions(player.Sacks[0]));
            Assert.Equal(12, player.EquipmentSack.Count);
            Assert.Equal(@"records\eq0.dbr", player.EquipmentSack.GetItem(0).BaseItemId);
            Assert.Equal(@"records\eq8.dbr", player.EquipmentSack.GetItem(8).BaseItemId);
            Assert.Equal("", player.EquipmentSack.GetItem(1).BaseItemId);
        }

        // transfer.gst: ключ; 2; блок 18 { версия 5, 0, mod, 3, вкладки }
        private static byte[] GDStashBytes(uint signature)
        {
            var ms = new MemoryStream();
            var gdc = new GDCrypto(ms);
            gdc.write_key(0x1234567);
            gdc.write_int(signature);
            var block = gdc.write_block_start(18);
            gdc.write_int(5);
            gdc.write_next_int(0);
            gdc.write_str("");
            gdc.write_byte(3);
            gdc.write_int(2);
            for (int t = 0; t < 2; t++)
            {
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
            Assert.Equal("records/items/t1.dbr@2,2x1;records/items/t0.dbr@7,2x1", Positions(again.Sack[1]));
            Assert.Equal(10, again.Sack[1].Width);
        }

        [Fact]
        public void GDStash_WrongSignature_IsRefused()
        {
            string file = Path.Combine(NewDir(), "transfer.gst");
            File.WriteAllBytes(file, GDStashBytes(3));
            Assert.Throws<ArgumentException>(() => new Stash("TransferStash", file).LoadFile());
        }
    }
}
