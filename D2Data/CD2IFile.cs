/*
 * Loads one or more items from a file. It reads the whole file into memory, splits it into records
 * that each begin with the two bytes 0x4A 0x4D, and parses each record as a D2Item. The first
 * record becomes Item. When that item has filled sockets, that many following records are attached
 * to its InsertedItems, and then reading stops.
 */
using System;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Windows;

namespace D2Data
{
    public class CD2IFile
    {
        private string fileName;
        public string version;
        public string mod;
        /// <summary>
        /// Top-level item that read sets; it stays null until read runs.
        /// </summary>
        public D2Item Item;

        public CD2IFile(string fileName)
        {
            this.fileName = fileName;
        }
        public void read()
        {
            CD2FilesReader reader = new CD2FilesReader(fileName, "READ");
            try
            {
                int len = (int)reader.ms.Length;
                byte[] buf = new byte[len];
                reader.ms.Read(buf, 0, len);

                D2Item ParentItem = null;
                int needToLink = 0;
                int itemStart = 0;
                do
                {
                    // The search starts two bytes in, so this record's own marker is skipped.
                    // Example: markers at 0 and 30 give itemLength 28, a 30-byte DUMP, and a next
                    // itemStart of 30.
                    int itemLength = FindNextItemSign(buf, itemStart + 2);
                    D2Item item = new D2Item();
                    item.DUMP = new byte[itemLength + 2];
                    Array.Copy(buf, itemStart, item.DUMP, 0, itemLength + 2);

                    byte[] itemData = new byte[itemLength];
                    Array.Copy(buf, itemStart + 2, itemData, 0, itemLength);

                    BitStream bs = new BitStream(D2Database.IsD2R ? itemData : item.DUMP); // classic item is read from its "JM"
                    item.read(bs);
                    if (ParentItem == null)
                    {
                        if (item.SocketFilled > 0)
                        {
                            ParentItem = item;
                            // Counts down the records still to attach. With SocketFilled 2, the
                            // next two records are added, and then the loop ends.
                            needToLink = item.SocketFilled;
                        }
                        this.Item = item;
                        if (ParentItem == null)
                            break;
                    }
                    else
                    {
                        ParentItem.InsertedItems.Add(item);
                        if (--needToLink == 0)
                            break;
                    }
                    itemStart += itemLength + 2;
                }
                while (true);

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Closes the stream even when parsing throws.
                reader.ms.Close();
            }
        }
        /// <summary>
        /// Returns the distance from start to the next marker, or to the end of map when no marker
        /// follows, so the last record runs to the end of the data.
        /// </summary>
        int FindNextItemSign(byte[] map, int start)
        {
            for (int i = start; i < map.Length - 1; ++i)
            {
                if (map[i] == 0x4A && map[i + 1] == 0x4D)
                    return i - start;
            }
            return map.Length - start;
        }
    }
}
