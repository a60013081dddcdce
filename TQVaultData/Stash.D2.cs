/*
 * Reads and writes Diablo II shared stashes. LoadD2 uses the D2R .d2i reader for that extension
 * and the PlugY .sss reader for anything else, builds each page through
 * PlayerCollection.MakeD2Sack and keeps the parsed file object. SaveD2 reuses that same object and
 * replaces only each page's item list before writing, so LoadD2 must have run on this instance
 * first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using D2Data;

namespace TQVaultData
{
    // D2: PlugY .sss (CSSSFile) и D2R SharedStash*.d2i (CD2RIFile)
    public partial class Stash
    {
        private CSSSFile sssFile;
        private CD2RIFile d2iFile;

        partial void LoadD2(byte[] data)
        {
            List<D2Sack> sacks;
            if (Path.GetExtension(StashFile).ToLowerInvariant() == ".d2i")
            {
                d2iFile = new CD2RIFile(new MemoryStream(data));
                d2iFile.read();
                sacks = d2iFile.sacks;
            }
            else
            {
                sssFile = new CSSSFile(new MemoryStream(data));
                sssFile.read();
                sacks = sssFile.sacks;
            }
            Sack = sacks.Select(PlayerCollection.MakeD2Sack).ToArray();
            // The stash-level size comes from the first page; with no pages it keeps its previous
            // values.
            if (Sack.Length > 0)
            {
                Width = Sack[0].Width;
                Height = Sack[0].Height;
            }
        }

        partial void SaveD2(string file)
        {
            var sacks = d2iFile != null ? d2iFile.sacks : sssFile.sacks;
            // Pages are matched to the parsed file's sacks by index; the current items of each
            // page replace that sack's whole item list.
            for (int i = 0; i < Sack.Length; i++)
                sacks[i].items = Sack[i].Select(ToD2Item).ToList();
            if (d2iFile != null)
                d2iFile.write(file);
            else
                sssFile.write(file);
        }

        // запись предмета D2 - его сырые биты (Dump) с новой позицией
        private static D2Item ToD2Item(Item item)
        {
            // Socketed items are converted recursively, so each inserted item keeps its own raw
            // bits and position.
            return new D2Item
            {
                DUMP = item.Dump,
                xOffset = item.PositionX,
                yOffset = item.PositionY,
                InsertedItems = item.D2_InsertedItems.Select(ToD2Item).ToList()
            };
        }
    }
}
