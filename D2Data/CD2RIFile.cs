using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.IO;
using System.Windows;

namespace D2Data
{
    /// <summary>
    /// Stash file of up to 99 pages, each a 68-byte header followed by its item bits.
    /// </summary>
    public class CD2RIFile
    {
        private string _fileName;
        private Stream _stream = null;

        public string version;
        public string mod;
        public List<D2Sack> sacks;

        public CD2RIFile(string fileName)
        {
            _fileName = fileName;
        }

        public CD2RIFile(Stream stream)
        {
            _stream = stream;
        }

        public void read()
        {
            CD2FilesReader reader = _stream == null ? new CD2FilesReader(_fileName, "READ") : new CD2FilesReader(_stream);
            try
            {
                int MAX_SACKS = 99; // MAX PAGES
                sacks = new List<D2Sack>(MAX_SACKS);
                for (uint page = 0; page < MAX_SACKS; ++page)
                {
                    // The log text also parses INVENTORY row 24, so a missing row fails here
                    // before the page is read.
                    System.Console.WriteLine("========================== CD2FilesReader: start read page " + page + uint.Parse(D2Database.DB.GetRow("INVENTORY", 24)["gridX"]));
                    uint signature = reader.read_DWORD();
                    if (signature != 0xAA55AA55)
                        throw new BadImageFormatException();
                    uint version = reader.read_DWORD();
                    uint D2VER = reader.read_DWORD();
                    D2Sack sack = new D2Sack();
                    // Every page takes its grid size from INVENTORY row 24, not from the file.
                    sack.width = uint.Parse(D2Database.DB.GetRow("INVENTORY", 24)["gridX"]);
                    sack.height = uint.Parse(D2Database.DB.GetRow("INVENTORY", 24)["gridY"]);
                    sack.gold = reader.read_DWORD();
                    // stash_size counts the whole page: 5 DWORDs, 44 bytes, "JM" and the u16 count
                    // make 20 + 44 + 2 + 2 = 68 header bytes; the rest is items.
                    uint stash_size = reader.read_DWORD();
                    string stash = reader.read_str(44);
                    string head = reader.read_str(2);
                    if (head != "JM")
                        throw new BadImageFormatException();
                    ushort nItems = reader.read_WORD();

                    sack.items = new List<D2Item>(nItems);
                    // Testing stash_size < 68 first keeps the uint subtraction from wrapping; the
                    // second test keeps the buffer within the data left.
                    if (stash_size < 68 || stash_size - 68 > reader.ms.Length - reader.ms.Position)
                        throw new BadImageFormatException();
                    byte[] buf = new byte[stash_size - 68];
                    reader.ms.Read(buf, 0, buf.Length);
                    BitStream bs = new BitStream(buf);
                    D2Item ParentItem = null;
                    int needToLink = 0;
                    int itemStart = 0;
                    // item counts only top-level items; socketed children read while ParentItem is
                    // set do not advance it.
                    for (int item = 0; item < nItems || ParentItem != null;)
                    {
                        D2Item d2Item = new D2Item();
                        d2Item.read(bs);

                        // Whole bytes only, so each item is assumed to end on a byte boundary.
                        int itemLength = (bs.Position - itemStart) / 8;
                        d2Item.DUMP = new byte[itemLength];
                        Array.Copy(buf, itemStart / 8, d2Item.DUMP, 0, itemLength);

                        if (ParentItem == null)
                        {
                            if (d2Item.SocketFilled > 0)
                            {
                                System.Console.WriteLine($"------------------------- item [{d2Item.itemCode}] has filled socket [{d2Item.SocketFilled}]");
                                ParentItem = d2Item;
                                needToLink = d2Item.SocketFilled;
                            }
                            sack.items.Add(d2Item);
                            ++item;
                        }
                        else
                        {
                            ParentItem.InsertedItems.Add(d2Item);
                            if (--needToLink == 0)
                                ParentItem = null;
                        }
                        itemStart = bs.Position;
                    }
                    sacks.Add(sack);
                    // A page ending exactly at the end of the data stops reading; otherwise
                    // another page must follow, starting with the signature.
                    if (reader.ms.Position == reader.ms.Length)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                reader.ms.Close();
            }
        }

        /// <summary>
        /// Version 1 and D2VER 99 are written for every page whatever was read; stash_size is
        /// recomputed from the DUMP lengths so it matches the bytes that follow.
        /// </summary>
        public void write(string filename)
        {
            CD2FilesReader writer = new CD2FilesReader("", "SAVE");
            foreach (D2Sack sack in sacks)
            {
                writer.write_int(0xAA55AA55);
                writer.write_int(0x01);
                writer.write_int(99);
                writer.write_int(sack.gold);
                int stash_size = 68;
                foreach (D2Item item in sack.items)
                {
                    stash_size += item.DUMP.Length;
                    foreach (D2Item mitem in item.InsertedItems)
                        stash_size += mitem.DUMP.Length;
                }
                writer.write_int((uint)stash_size);
                for (uint i = 0; i < 44; ++i) writer.write_byte(0);
                // head
                writer.write_byte(0x4A);
                writer.write_byte(0x4D);
                // The count holds top-level items only, matching the read loop.
                writer.write_WORD((ushort)sack.items.Count);
                foreach (D2Item item in sack.items)
                {
                    // Each parent goes before its socketed items, since the reader links children
                    // to the item before them by SocketFilled. The second argument is true only
                    // for those children.
                    item.write(writer, false);
                    foreach (D2Item child in item.InsertedItems)
                    {
                        child.write(writer, true);
                    }
                }

            }
            writer.Save(filename);
        }
    }
}
