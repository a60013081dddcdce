/*
 * Copies a file or stream into an in-memory buffer and offers little-endian primitive reads
 * through BinaryReader or writes through BinaryWriter. It also splits a "JM" item list into D2Item
 * records by running a BitStream over the bytes after the list header. The constructor decides
 * which side exists: the stream constructor and "READ" mode create only the reader, and any other
 * mode creates only the writer. Save dumps the whole buffer to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace D2Data
{
    // Чтение/запись файлов D2 (little-endian) через MemoryStream и разбор списков предметов "JM"
    public class CD2FilesReader
    {
        public MemoryStream ms;
        private BinaryReader br;
        private BinaryWriter bw;

        public CD2FilesReader(Stream stream)
        {
            ms = new MemoryStream();
            stream.CopyTo(ms);
            // CopyTo leaves the buffer at its end, so it is rewound here before reading starts.
            ms.Position = 0;
            br = new BinaryReader(ms);
        }

        // mode: "READ" - читаем файл, "SAVE" - пустой буфер для записи
        public CD2FilesReader(string fileName, string mode, string mod = null)
        {
            // Any mode string other than exactly "READ" yields an empty writable buffer.
            if (mode == "READ")
            {
                ms = new MemoryStream(File.ReadAllBytes(fileName));
                br = new BinaryReader(ms);
            }
            else
            {
                ms = new MemoryStream();
                bw = new BinaryWriter(ms);
            }
        }

        public uint read_DWORD() { return br.ReadUInt32(); }
        public ushort read_WORD() { return br.ReadUInt16(); }
        public byte read_byte() { return br.ReadByte(); }

        public string read_str(int n)
        {
            // Reads exactly n bytes and removes every NUL, including NULs in the middle of the
            // string.
            return Encoding.ASCII.GetString(br.ReadBytes(n)).Replace("\0", "");
        }

        public string read_str0()
        {
            List<byte> bytes = new List<byte>();
            // The terminating zero is consumed but not returned. Running off the end throws
            // EndOfStreamException.
            for (byte b = br.ReadByte(); b != 0; b = br.ReadByte())
                bytes.Add(b);
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        // Расстояние от start до первого вхождения sign (или до конца данных)
        public int FindNextByteSign(byte[] data, int start, string sign)
        {
            byte[] s = Encoding.ASCII.GetBytes(sign);
            // Example: for data 41 4A 4D, start 0 and sign "JM", the match is at i 1 and the
            // method returns 1. When there is no match it returns the remaining length, so either
            // result can serve as a section length.
            for (int i = start; i <= data.Length - s.Length; i++)
            {
                int k = 0;
                while (k < s.Length && data[i + k] == s[k]) k++;
                if (k == s.Length)
                    return i - start;
            }
            return data.Length - start;
        }

        // data[pos]: "JM", u16 число предметов, предметы (вставленные в гнезда идут за родителем); pos - на байт после списка
        public List<D2Item> ParseItems(byte[] data, ref int pos)
        {
            // The count is the u16 after the two signature bytes. The signature itself is not
            // checked.
            int count = BitConverter.ToUInt16(data, pos + 2);
            pos += 4;
            // The BitStream sees only the bytes from the first item onward, so its bit positions
            // are relative to this copy.
            byte[] bytes = new byte[data.Length - pos];
            Array.Copy(data, pos, bytes, 0, bytes.Length);
            BitStream bs = new BitStream(bytes);
            List<D2Item> items = new List<D2Item>(count);
            D2Item parentItem = null;
            int sockets = 0;
            int prev = 0;
            // Socketed items don't count toward count. Example: with count 2 and a first item
            // whose SocketFilled is 2, the loop reads A, then B and C into A.InsertedItems, then
            // D, which is four records in total.
            while (items.Count < count || parentItem != null)
            {
                var item = new D2Item();
                item.read(bs);
                // DUMP holds (Position - prev)/8 whole bytes, starting at byte prev/8 of the copy.
                item.DUMP = new byte[(bs.Position - prev) / 8];
                Array.Copy(bytes, prev / 8, item.DUMP, 0, item.DUMP.Length);
                if (parentItem == null)
                {
                    if (item.SocketFilled > 0)
                    {
                        parentItem = item;
                        sockets = item.SocketFilled;
                    }
                    items.Add(item);
                }
                else
                {
                    parentItem.InsertedItems.Add(item);
                    if (--sockets == 0)
                        parentItem = null;
                }
                prev = bs.Position;
            }
            // prev is the bit position after the last record. Integer division turns it into a
            // byte count.
            pos += prev / 8;
            return items;
        }

        public void write_int(uint v) { bw.Write(v); }
        public void write_WORD(ushort v) { bw.Write(v); }
        public void write_byte(byte v) { bw.Write(v); }
        public void write_str(string s) { bw.Write(Encoding.ASCII.GetBytes(s)); }
        public void write_str0(string s) { write_str(s); bw.Write((byte)0); }

        public void Save(string fileName)
        {
            File.WriteAllBytes(fileName, ms.ToArray());
        }
    }
}
