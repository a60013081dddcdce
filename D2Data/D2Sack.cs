using System.Collections.Generic;

namespace D2Data
{
    // Страница/контейнер предметов (страница тайника PlugY, инвентарь, куб, страница общего тайника D2R)
    public class D2Sack
    {
        public List<D2Item> items;
        public uint width, height;
        public string pageName;
        public uint gold;
        public int? flags;

        // Страница PlugY: "ST", [флаги], имя\0, "JM", число предметов, предметы
        public void write(CD2FilesReader w)
        {
            w.write_str("ST");
            if (flags != null)
                w.write_int((uint)flags);
            w.write_str0(pageName);
            w.write_str("JM");
            w.write_WORD((ushort)items.Count);
            foreach (D2Item item in items)
            {
                item.write(w, false);
                foreach (D2Item child in item.InsertedItems)
                    child.write(w, true);
            }
        }
    }
}
