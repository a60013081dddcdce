/*
 * Loads and saves one shared stash file, choosing the Titan Quest, Grim Dawn or Diablo II path by
 * file extension. Loading fills Sack with pages and Width/Height with the stash size. It also
 * keeps the format's header values in private fields: the TQ version and fName bytes, and the GD
 * seed, version, mod and expansion. Save writes those values back, so it depends on a prior
 * LoadFile on the same instance. The Titan Quest format stores a CRC in its first four bytes; it
 * is checked on load and recomputed on save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TQVaultData
{
    // Общий сундук (панель передачи) игры: TQ winsys.dxb/.dxg, GD transfer.gst/.gsh, D2 .sss/.d2i (Stash.D2.cs)
    public partial class Stash
    {
        public string StashFile { get; private set; }
        public bool IsImmortalThrone { get; set; }
        // режим автосборщика
        public bool FilterItems { get; set; }
        public SackCollection[] Sack { get; private set; } = new SackCollection[0];
        public int Width { get; set; }
        public int Height { get; set; }

        // TQ
        private int stashVersion;
        /// <summary>
        /// The stored file name as raw bytes, kept so Save can write them back and change their
        /// last character.
        /// </summary>
        private byte[] fName = new byte[0];
        // GD
        private uint gdSeed, gdVersion;
        private string gdMod = "";
        private byte gdExpansion;

        public Stash(string label, string file)
        {
            StashFile = file;
        }

        public bool LoadFile()
        {
            // False is returned only for a missing file. Parse failures surface as exceptions, and
            // every extension other than the TQ and GD ones goes to the Diablo II reader.
            if (!File.Exists(StashFile))
                return false;
            byte[] data = File.ReadAllBytes(StashFile);
            string ext = Path.GetExtension(StashFile).ToLowerInvariant();
            if (ext == ".dxb" || ext == ".dxg")
                LoadTQ(data);
            else if (ext == ".gst" || ext == ".gsh")
                LoadGD(data);
            else
                LoadD2(data);
            return true;
        }

        public void Save(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".dxb" || ext == ".dxg")
            {
                // игра держит две копии, .dxb и .dxg; имя файла в fName отличается последней буквой
                foreach (char c in "bg")
                {
                    // Example: saving 'winsys.dxb' writes 'winsys.dxb' and then 'winsys.dxg'.
                    // Before each write, fName's last byte is set to that letter, but only if it
                    // already ends in 'b' or 'g'.
                    if (fName.Length > 0 && (fName[fName.Length - 1] == 'b' || fName[fName.Length - 1] == 'g'))
                        fName[fName.Length - 1] = (byte)c;
                    // EncodeTQ runs once per copy, so each file's checksum covers its own patched
                    // fName.
                    File.WriteAllBytes(file.Substring(0, file.Length - 1) + c, EncodeTQ());
                }
            }
            else if (ext == ".gst" || ext == ".gsh")
                File.WriteAllBytes(file, EncodeGD());
            else
                SaveD2(file);
        }

        // число найденных предметов по коду (руны D2)
        public IDictionary<string, (int Total, List<Item> Items)> FindItems(List<string> itemCodes)
        {
            // For each code, collects items from all pages whose BaseItemId equals it exactly
            // (case-sensitive) and counts any StackSize below 1 as 1. Stacks of 3 and 0 give Total
            // 4. A code with no match maps to (0, empty list), and a repeated code simply
            // reassigns its entry.
            var result = new Dictionary<string, (int Total, List<Item> Items)>();
            foreach (string code in itemCodes)
            {
                var items = Sack.SelectMany(s => s).Where(i => i.BaseItemId == code).ToList();
                result[code] = (items.Sum(i => Math.Max(i.StackSize, 1)), items);
            }
            return result;
        }

        partial void LoadD2(byte[] data);

        partial void SaveD2(string file);

        // CRC32 без начального/конечного XOR по файлу с обнулённым полем CRC (первые 4 байта)
        private static uint TQChecksum(byte[] data)
        {
            // Starting at index 4 gives the same value as hashing four zero bytes first: with crc
            // at 0, zero bytes leave it at 0.
            uint crc = 0;
            for (int i = 4; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }

        internal void LoadTQ(byte[] data)
        {
            // Data shorter than 4 bytes, or whose stored value (a BitConverter uint at offset 0)
            // does not match the computed CRC, is rejected before any field is read. The reader
            // then skips those 4 bytes.
            if (data.Length < 4 || BitConverter.ToUInt32(data, 0) != TQChecksum(data))
                throw new ArgumentException("TQ stash: wrong checksum");
            using (var reader = new BinaryReader(new MemoryStream(data, 4, data.Length - 4)))
            {
                Item.ReadInt(reader, "begin_block");
                stashVersion = Item.ReadInt(reader, "stashVersion");
                Item.ValidateNextString(reader, "fName");
                // fName is a raw int32 length followed by that many bytes, which are kept as bytes
                // for Save.
                fName = reader.ReadBytes(reader.ReadInt32());
                Width = Item.ReadInt(reader, "sackWidth");
                Height = Item.ReadInt(reader, "sackHeight");
                var sack = new SackCollection();
                // A Titan Quest stash holds one page, created without a size, so its own Width and
                // Height stay 0.
                sack.ParseTQStash(reader);
                Item.ReadInt(reader, "end_block");
                Sack = new SackCollection[] { sack };
            }
        }

        private byte[] EncodeTQ()
        {
            var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms))
            {
                // A 4-byte placeholder for the checksum, overwritten once the whole buffer is
                // encoded.
                writer.Write(0);
                Item.WriteInt(writer, "begin_block", Item.BeginBlock);
                Item.WriteInt(writer, "stashVersion", stashVersion);
                Item.WriteCString(writer, "fName");
                writer.Write(fName.Length);
                writer.Write(fName);
                Item.WriteInt(writer, "sackWidth", Width);
                Item.WriteInt(writer, "sackHeight", Height);
                // Only the first page is written, so Sack must hold at least one page, as LoadTQ
                // guarantees.
                Sack[0].EncodeTQStash(writer);
                Item.WriteInt(writer, "end_block", Item.EndBlock);
            }
            // MemoryStream.ToArray still works after the writer has closed the stream. The CRC is
            // computed over bytes 4 onward and then copied over the placeholder.
            byte[] data = ms.ToArray();
            BitConverter.GetBytes(TQChecksum(data)).CopyTo(data, 0);
            return data;
        }

        // GD: ключ; 2; блок 18 { версия, 0, mod, [расширение], вкладки { ширина, высота, предметы с float x/y } }
        private void LoadGD(byte[] data)
        {
            // The key comes first, and its Seed is kept so EncodeGD can write the file with the
            // same seed.
            var gdc = new GDCrypto(new MemoryStream(data));
            gdc.read_key();
            gdSeed = gdc.Seed;
            gdc.read_int(2, "signature");
            var block = gdc.read_block_start(18);
            gdVersion = gdc.read_int();
            // The field after the version must be 0, or the file is rejected before any tab is
            // read.
            if (gdc.next_int() != 0)
                throw new ArgumentException("GD stash: bad header");
            gdMod = gdc.read_str();
            // The expansion byte exists only from version 5 on; EncodeGD applies the same test, so
            // the written layout matches.
            if (gdVersion >= 5)
                gdExpansion = gdc.read_byte();
            Sack = new SackCollection[gdc.read_int()];
            for (int i = 0; i < Sack.Length; i++)
            {
                var tab = gdc.read_block_start();
                // Each tab stores its own width and height before its item count.
                Sack[i] = new SackCollection { Width = (int)gdc.read_int(), Height = (int)gdc.read_int() };
                uint count = gdc.read_int();
                for (uint j = 0; j < count; j++)
                {
                    var gdItem = new GDItem();
                    gdItem.read(gdc);
                    // The float positions follow each item record and are set on the GDItem before
                    // it is converted.
                    gdItem.xOffset = gdc.read_float();
                    gdItem.yOffset = gdc.read_float();
                    var item = new Item();
                    item.ParseFromGDStash(gdItem, true);
                    Sack[i].AddItem(item);
                }
                gdc.read_block_end(tab);
            }
            gdc.read_block_end(block);
            // The stash size comes from the first tab; with no tabs, Width and Height keep their
            // previous values.
            if (Sack.Length > 0)
            {
                Width = Sack[0].Width;
                Height = Sack[0].Height;
            }
        }

        private byte[] EncodeGD()
        {
            var ms = new MemoryStream();
            var gdc = new GDCrypto(ms);
            gdc.write_key(gdSeed);
            gdc.write_int(2);
            // Fields are written in the order LoadGD reads them, using the saved header values;
            // each tab block below is opened with id 0.
            var block = gdc.write_block_start(18);
            gdc.write_int(gdVersion);
            gdc.write_next_int(0);
            gdc.write_str(gdMod);
            if (gdVersion >= 5)
                gdc.write_byte(gdExpansion);
            gdc.write_int((uint)Sack.Length);
            foreach (var sack in Sack)
            {
                var tab = gdc.write_block_start(0);
                gdc.write_int((uint)sack.Width);
                gdc.write_int((uint)sack.Height);
                gdc.write_int((uint)sack.Count);
                foreach (var item in sack)
                {
                    // Each Item is turned back into a GDItem field by field, and StackSize is
                    // written as stackCount.
                    new GDItem
                    {
                        baseName = item.BaseItemId,
                        prefixName = item.PrefixID,
                        suffixName = item.SuffixID,
                        modifierName = item.ModifierId,
                        transmuteName = item.TransmuteId,
                        seed = item.Seed,
                        relicName = item.RelicID,
                        relicBonus = item.RelicBonusId,
                        relicSeed = item.RelicSeed,
                        augmentName = item.AugmentId,
                        unknown = item.Unknown,
                        augmentSeed = item.AugmentSeed,
                        var1 = item.Var1,
                        stackCount = (uint)item.StackSize
                    }.write(gdc);
                    // Positions go after the item record, matching the order LoadGD reads them
                    // back.
                    gdc.write_float(item.PositionX);
                    gdc.write_float(item.PositionY);
                }
                gdc.write_block_end(tab);
            }
            gdc.write_block_end(block);
            return ms.ToArray();
        }
    }
}
