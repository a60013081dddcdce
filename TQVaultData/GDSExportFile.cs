/*
 * Reads and writes item lists in an unencrypted binary layout through BinaryReader and
 * BinaryWriter. read accepts format versions 1 to 3 and skips the fields that later versions add.
 * write always produces version 1 with those fields left out and empty trailing fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using DBModel;

namespace TQVaultData
{
    // экспорт GDStash (*.gds): int версия, int число, затем предметы (строки: байт длины + UTF-8)
    public class GDSExportFile
    {
        private string _fileName;

        public GDSExportFile(string fileName)
        {
            _fileName = fileName;
        }

        public List<TItem> read()
        {
            var items = new List<TItem>();
            using (var reader = new BinaryReader(File.OpenRead(_fileName)))
            {
                // Version 2 adds two strings after AugmentSeed and an int after StackSize, and
                // version 3 adds one more int.
                int version = reader.ReadInt32();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var item = new TItem();
                    item.BaseItemId = ReadString(reader);
                    item.PrefixId = ReadString(reader);
                    item.SuffixId = ReadString(reader);
                    item.ModifierId = ReadString(reader);
                    item.TransmuteId = ReadString(reader);
                    item.Seed = reader.ReadUInt32();
                    item.RelicId = ReadString(reader);
                    item.RelicBonusId = ReadString(reader);
                    item.RelicSeed = reader.ReadUInt32();
                    item.AugmentId = ReadString(reader);
                    item.Unknown = reader.ReadUInt32();
                    item.AugmentSeed = reader.ReadUInt32();
                    if (version >= 2)
                    {
                        ReadString(reader); // ascendant
                        ReadString(reader);
                    }
                    item.Var1 = reader.ReadUInt32();
                    item.StackSize = reader.ReadUInt32();
                    if (version >= 2)
                        reader.ReadInt32(); // rerolls
                    if (version >= 3)
                        reader.ReadInt32();
                    // The trailing byte and string of each item are read only to keep the stream
                    // aligned, and are not stored.
                    reader.ReadByte(); // hardcore
                    ReadString(reader); // имя персонажа
                    items.Add(item);
                }
            }
            return items;
        }

        public void write(List<TItem> items)
        {
            using (var writer = new BinaryWriter(File.Create(_fileName)))
            {
                writer.Write(1); // версия 1: без ascendant/rerolls
                writer.Write(items.Count);
                foreach (var item in items)
                {
                    WriteString(writer, item.BaseItemId);
                    WriteString(writer, item.PrefixId);
                    WriteString(writer, item.SuffixId);
                    WriteString(writer, item.ModifierId);
                    WriteString(writer, item.TransmuteId);
                    // Seed is cast directly, while the fields below are nullable and written as 0
                    // when null.
                    writer.Write((uint)item.Seed);
                    WriteString(writer, item.RelicId);
                    WriteString(writer, item.RelicBonusId);
                    writer.Write((uint)(item.RelicSeed ?? 0));
                    WriteString(writer, item.AugmentId);
                    writer.Write((uint)(item.Unknown ?? 0));
                    writer.Write((uint)(item.AugmentSeed ?? 0));
                    writer.Write((uint)(item.Var1 ?? 0));
                    writer.Write((uint)(item.StackSize ?? 0));
                    writer.Write((byte)0); // hardcore
                    // A zero length byte is how ReadString encodes an empty string.
                    writer.Write((byte)0); // имя персонажа: нет
                }
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            // The length is a single byte, so a string can be at most 255 bytes long.
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));
        }

        private static void WriteString(BinaryWriter writer, string s)
        {
            byte[] data = Encoding.UTF8.GetBytes(s ?? "");
            // The length is written as one byte to match ReadString.
            writer.Write((byte)data.Length);
            writer.Write(data);
        }
    }
}
