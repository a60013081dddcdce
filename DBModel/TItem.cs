/*
 * Entity for one item row holding level and attribute requirements, rarity and set, string ids for
 * its base, affixes, relics, augment and transmute, seeds, an optional raw byte dump and its
 * attached bonuses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace DBModel
{
    public class TItem
    {
        public TItem()
        {
            // Starts empty so Bonuses is not null on a newly constructed item.
            Bonuses = new HashSet<TBonus>();
        }

        /// <summary>
        /// Sets the column's store type to integer.
        /// </summary>
        [Column(TypeName = "integer")]
        public long Id { get; set; }
        public string Name { get; set; }
        public long ReqLvl { get; set; }
        public long ReqStr { get; set; }
        public long ReqDex { get; set; }
        public long ReqInt { get; set; }
        public string SetName { get; set; }
        public string Rarity { get; set; }
        public long TargetItem { get; set; }
        public long Seed { get; set; }
        public string BaseItemId { get; set; }
        public string PrefixId { get; set; }
        public string SuffixId { get; set; }
        public string RelicId { get; set; }
        public string RelicBonusId { get; set; }
        /// <summary>
        /// Nullable longs may be absent on an item, while the non-nullable requirement and Seed
        /// fields always hold a value.
        /// </summary>
        public long? RelicSeed { get; set; }
        public long? Var1 { get; set; }
        public string AugmentId { get; set; }
        public long? AugmentSeed { get; set; }
        public string ModifierId { get; set; }
        public string TransmuteId { get; set; }
        public long? Unknown { get; set; }
        public long? StackSize { get; set; }
        public string Type { get; set; }
        public byte[] Dump { get; set; }
        public string Relic2Id { get; set; }
        public string Relic2BonusId { get; set; }
        public long? Var2 { get; set; }
        public string DLC { get; set; }

        public virtual ICollection<TBonus> Bonuses { get; set; }
    }
}
