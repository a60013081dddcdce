/*
 * Turns a Diablo II character file into this collection's pages. The parsed inventory, cube,
 * corpse and mercenary equipment become Sacks, the personal stash becomes the one PersonalStash
 * page, and the equipment becomes EquipmentSack. Stash also uses MakeD2Sack to build shared-stash
 * pages.
 */
using System.Collections.Generic;
using System.IO;
using D2Data;

namespace TQVaultData
{
    // D2: персонаж .d2s (CD2SFile)
    public partial class PlayerCollection
    {
        partial void LoadD2(Stream stream, int modChoice)
        {
            var d2s = new CD2SFile(stream);
            d2s.Read(modChoice);
            // This order fixes the sack indexes: 0 inventory, 1 cube, 2 corpse, 3 mercenary
            // equipment.
            Sacks = new[] { MakeD2Sack(d2s.Inventory), MakeD2Sack(d2s.Cube), MakeD2Sack(d2s.Corpse), MakeD2Sack(d2s.MercEquipment) };
            PersonalStash = new[] { MakeD2Sack(d2s.PersonalStash) };
            EquipmentSack = MakeD2Sack(d2s.Equipment);
        }

        // пустой слот экипировки (null в D2Sack) - пустой Item; items == null - файл не прочитан (не та сигнатура)
        internal static SackCollection MakeD2Sack(D2Sack d2Sack)
        {
            // Size and page name are copied from the D2 sack; the items keep the order of the
            // source list.
            var sack = new SackCollection { Width = (int)d2Sack.width, Height = (int)d2Sack.height, pageName = d2Sack.pageName };
            foreach (var d2Item in d2Sack.items ?? new List<D2Item>())
            {
                var item = new Item();
                if (d2Item != null)
                    item.ParseFromD2Stash(d2Item);
                sack.AddItem(item);
            }
            return sack;
        }
    }
}
