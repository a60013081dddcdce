/*
 * Entity pairing a character name with its collection of TItem rows.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace DBModel
{
    public class TCharacter
    {
        public TCharacter()
        {
            // Starts empty so items can be added before any load.
            Items = new HashSet<TItem>();
        }
        public long Id { get; set; }
        public string Name { get; set; }
        public virtual ICollection<TItem> Items { get; set; }
    }
}
