/*
 * Loads one character backup. LoadFile opens the zip archive, copies each entry into memory and
 * passes it, by lowercased name, to the Titan Quest, Grim Dawn or Diablo II reader. Entries with
 * other names are skipped. A later entry that sets the same property replaces the earlier result,
 * because each reader assigns Sacks, PersonalStash or EquipmentSack as a whole. The Titan Quest
 * reader finds its sections by searching for length-prefixed key names with FindKey and then reads
 * fields in order through Item's helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace TQVaultData
{
    // Персонаж из бэкапа (zip): TQ player.chr (+ winsys.dxg), GD player.gdc, D2 <имя>.d2s (PlayerCollection.D2.cs)
    public partial class PlayerCollection
    {
        public string playerName;
        private string file;
        public CGDCFile chrFile;
        /// <summary>
        /// These start as empty arrays and an empty sack, so callers can enumerate them without
        /// null checks before loading, or after an archive with no recognized entry (NumberOfSacks
        /// is then 0).
        /// </summary>
        public SackCollection[] Sacks { get; private set; } = new SackCollection[0];
        public SackCollection[] PersonalStash { get; private set; } = new SackCollection[0];
        // пустые слоты - предметы с пустым BaseItemId
        public SackCollection EquipmentSack { get; private set; } = new SackCollection();

        public string PlayerName
        {
            get { return playerName; }
        }

        public int NumberOfSacks
        {
            get { return Sacks.Length; }
        }

        public PlayerCollection(string playerName, string file)
        {
            this.playerName = playerName;
            this.file = file;
        }

        public void LoadFile(ObservableCollection<CharacterDescInfo> descs, int modChoice, bool cacheDbr)
        {
            using (var zip = ZipFile.OpenRead(file))
            {
                foreach (var entry in zip.Entries)
                {
                    // Each entry is buffered in memory because the readers need a seekable stream
                    // or a byte array for FindKey. Position is reset so LoadGD and LoadD2 start at
                    // the first byte.
                    var ms = new MemoryStream();
                    using (var s = entry.Open())
                        s.CopyTo(ms);
                    ms.Position = 0;
                    // The whole path inside the archive is compared. 'Player.CHR' at the root
                    // matches, but 'save/player.chr' does not.
                    string name = entry.FullName.ToLowerInvariant();
                    if (name == "player.chr")
                        LoadTQ(ms.ToArray());
                    else if (name == "winsys.dxg")
                    {
                        // This entry is parsed as a checksum-verified Titan Quest stash. The
                        // stash-level Width and Height are copied onto its single page, because
                        // Stash.LoadTQ leaves that page's own size at 0.
                        var stash = new Stash(playerName, null);
                        stash.LoadTQ(ms.ToArray());
                        stash.Sack[0].Width = stash.Width;
                        stash.Sack[0].Height = stash.Height;
                        PersonalStash = stash.Sack;
                    }
                    else if (name == "player.gdc")
                        LoadGD(ms);
                    else if (name.EndsWith(".d2s"))
                        LoadD2(ms, modChoice);
                }
            }
        }

        partial void LoadD2(Stream stream, int modChoice);

        // ключ потока TQ (int32 длина + имя); позиция за ним
        private static int FindKey(byte[] data, string key)
        {
            // The pattern is the key length as four BitConverter bytes followed by the ASCII name.
            // For 'useAlternate' (12 characters) that is the bytes of 12 and then the 12 name
            // bytes. The first match wins, and the returned index points just past it.
            byte[] pattern = BitConverter.GetBytes(key.Length).Concat(Encoding.ASCII.GetBytes(key)).ToArray();
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i + j;
            }
            throw new ArgumentException("TQ player: '" + key + "' not found");
        }

        // сумки: после itemPositionsSavedAsGridCoords; экипировка: после useAlternate, 12 слотов,
        // пары оружия (7-8, 9-10) в блоке с alternate
        private void LoadTQ(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                // Adding 4 skips the 4-byte value stored after this key, so the next field read is
                // numberOfSacks.
                reader.BaseStream.Position = FindKey(data, "itemPositionsSavedAsGridCoords") + 4;
                Sacks = new SackCollection[Item.ReadInt(reader, "numberOfSacks")];
                Item.ReadInt(reader, "currentlyFocusedSackNumber");
                Item.ReadInt(reader, "currentlySelectedSackNumber");
                for (int i = 0; i < Sacks.Length; i++)
                {
                    // Sack 0 is the main inventory at 12x5; every later sack is 8x5.
                    Sacks[i] = new SackCollection { Width = i == 0 ? 12 : 8, Height = 5 };
                    Sacks[i].ParseTQPlayerSack(reader);
                }

                reader.BaseStream.Position = FindKey(data, "useAlternate") + 4;
                Item.ReadInt(reader, "equipmentCtrlIOStreamVersion");
                EquipmentSack = new SackCollection();
                // The extra block reads at i == 7/9 and i == 8/10 must stay tied to these indexes.
                // If they shift, every later read is misaligned, including the itemAttached value
                // after each slot.
                for (int i = 0; i < 12; i++)
                {
                    if (i == 7 || i == 9)
                    {
                        Item.ReadInt(reader, "begin_block");
                        Item.ReadInt(reader, "alternate");
                    }
                    var item = new Item();
                    item.ParseTQ(reader, Item.TQContainer.Equipment);
                    Item.ReadInt(reader, "itemAttached");
                    EquipmentSack.AddItem(item);
                    if (i == 8 || i == 10)
                        Item.ReadInt(reader, "end_block");
                }
            }
        }

        private void LoadGD(Stream stream)
        {
            chrFile = new CGDCFile(stream);
            chrFile.Read();
            // Grim Dawn inventory sacks get a fixed size, 12x8 for the first and 8x8 for the rest.
            // Personal stash pages use the width and height stored in the file, and equipment is
            // built with size 0x0.
            Sacks = chrFile.Inventory.Sacks.Select((s, i) => MakeGDSack(s.Items, i == 0 ? 12 : 8, 8)).ToArray();
            PersonalStash = chrFile.PersonalStash.Sacks.Select(s => MakeGDSack(s.Items, (int)s.Width, (int)s.Height)).ToArray();
            EquipmentSack = MakeGDSack(chrFile.Inventory.Equipment.Items, 0, 0);
        }

        /// <summary>
        /// Converts each Grim Dawn item into an Item in input order and appends it; an empty
        /// sequence gives an empty sack of the requested size.
        /// </summary>
        private static SackCollection MakeGDSack(IEnumerable<GDItem> gdItems, int width, int height)
        {
            var sack = new SackCollection { Width = width, Height = height };
            foreach (var gdItem in gdItems)
            {
                var item = new Item();
                item.ParseFromGDStash(gdItem, true);
                sack.AddItem(item);
            }
            return sack;
        }
    }
}
