/*
 * Holds one page of items as an ordered list and offers add, remove, indexed access and
 * enumeration, plus the Titan Quest readers and writer for stash pages and character sacks.
 * Insertion order is the index GetItem uses and the order EncodeTQStash writes.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace TQVaultData
{
    // Одна страница (сумка) предметов: страница сундука, сумка персонажа, экипировка
    public class SackCollection : IEnumerable<Item>
    {
        private List<Item> items = new List<Item>();

        // 0 - размер берётся у Stash.Width/Height
        public int Width { get; set; }
        public int Height { get; set; }
        public string pageName;

        public int Count
        {
            get { return items.Count; }
        }

        public void AddItem(Item item)
        {
            items.Add(item);
        }

        public void RemoveItem(Item item)
        {
            // Removes only the first equal occurrence, as List.Remove does; an item that is not
            // present is ignored.
            items.Remove(item);
        }

        public Item GetItem(int index)
        {
            // An index outside 0..Count-1 throws ArgumentOutOfRangeException.
            return items[index];
        }

        public IEnumerator<Item> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // TQ: numItems + предметы сундука
        internal void ParseTQStash(BinaryReader reader)
        {
            int numItems = Item.ReadInt(reader, "numItems");
            for (int i = 0; i < numItems; i++)
            {
                var item = new Item();
                item.ParseTQ(reader, Item.TQContainer.Stash);
                AddItem(item);
            }
        }

        internal void EncodeTQStash(BinaryWriter writer)
        {
            // Writes numItems as Count, then each item in list order, in the layout ParseTQStash
            // reads.
            Item.WriteInt(writer, "numItems", Count);
            foreach (var item in items)
                item.EncodeTQ(writer);
        }

        // TQ player.chr: begin_block, tempBool, size, предметы; стопка - повтор записи с x = y = -1
        internal void ParseTQPlayerSack(BinaryReader reader)
        {
            Item.ReadInt(reader, "begin_block");
            Item.ReadInt(reader, "tempBool");
            int size = Item.ReadInt(reader, "size");
            for (int i = 0; i < size; i++)
            {
                var item = new Item();
                item.ParseTQ(reader, Item.TQContainer.PlayerSack);
                // A record at (-1,-1) adds one unit to the previous item. For example, records
                // A(2,3), (-1,-1), (-1,-1) give a single item whose StackSize is raised by 2. If
                // such a record comes first (Count == 0), it is kept as its own item.
                if (item.PositionX == -1 && item.PositionY == -1 && Count > 0)
                    items[Count - 1].StackSize++;
                else
                    AddItem(item);
            }
            Item.ReadInt(reader, "end_block");
        }
    }
}
