/*
 * Reads and writes TQ item records as key/value pairs, where every key and string is an int32 byte
 * length followed by single-byte text, and each value follows its key. ParseTQ walks a fixed key
 * order that depends on the container, checks each key by name, and calls GetDBData once the
 * identity is read. EncodeTQ writes the same keys back in the stash layout. The optional
 * second-relic group is detected by peeking with NextStringIs, which restores the stream position,
 * and it is written back only when one of its fields is set.
 */
using System;
using System.IO;
using System.Text;

namespace TQVaultData
{
    // Запись предмета TQ в потоке ключ/значение: "ключ" (int32 длина + байты), затем значение
    public partial class Item
    {
        internal enum TQContainer { Stash, PlayerSack, Equipment }

        /// <summary>
        /// These values are written after the begin_block and end_block keys. On reading, the ints
        /// after those keys are consumed but not compared with them.
        /// </summary>
        internal const int BeginBlock = -1340212530; // 0xB01DFACE
        internal const int EndBlock = -559038242; // 0xDEADC0DE

        /// <summary>
        /// Code page 28591 is single-byte, so byte counts equal character counts. NextStringIs
        /// relies on this when it compares the length prefix with key.Length.
        /// </summary>
        private static readonly Encoding TQEncoding = Encoding.GetEncoding(28591);

        internal static string ReadCString(BinaryReader reader)
        {
            int len = reader.ReadInt32();
            // Negative lengths and lengths past the end of the stream are rejected before the
            // read, so a corrupt prefix fails with the stream position in the message.
            if (len < 0 || len > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new ArgumentException("TQ file: bad string length at " + reader.BaseStream.Position);
            return TQEncoding.GetString(reader.ReadBytes(len));
        }

        internal static void ValidateNextString(BinaryReader reader, string key)
        {
            string s = ReadCString(reader);
            // Keys match ignoring case, so "BaseName" passes for "baseName".
            if (!s.Equals(key, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("TQ file: '" + key + "' expected, '" + s + "' found at " + reader.BaseStream.Position);
        }

        internal static bool NextStringIs(BinaryReader reader, string key)
        {
            long pos = reader.BaseStream.Position;
            try
            {
                // Unlike ValidateNextString, this comparison is case-sensitive. The finally block
                // resets the position even when reading past the end throws, so the caller reads
                // the key again.
                return reader.ReadInt32() == key.Length && TQEncoding.GetString(reader.ReadBytes(key.Length)) == key;
            }
            finally
            {
                reader.BaseStream.Position = pos;
            }
        }

        internal static int ReadInt(BinaryReader reader, string key)
        {
            ValidateNextString(reader, key);
            return reader.ReadInt32();
        }

        internal static string ReadString(BinaryReader reader, string key)
        {
            ValidateNextString(reader, key);
            return ReadCString(reader);
        }

        internal static void WriteCString(BinaryWriter writer, string s)
        {
            // Null is written as an empty string: a length of 0 and no bytes.
            byte[] data = TQEncoding.GetBytes(s ?? "");
            writer.Write(data.Length);
            writer.Write(data);
        }

        internal static void WriteInt(BinaryWriter writer, string key, int value)
        {
            WriteCString(writer, key);
            writer.Write(value);
        }

        internal static void WriteString(BinaryWriter writer, string key, string value)
        {
            WriteCString(writer, key);
            WriteCString(writer, value);
        }

        // сундук: stackCount (на 1 меньше стопки), блок предмета, xOffset/yOffset (float)
        // сумка игрока: begin_block, блок предмета, pointX/pointY (int), end_block; экипировка: только блок предмета
        internal void ParseTQ(BinaryReader reader, TQContainer container)
        {
            if (container == TQContainer.Stash)
                StackSize = ReadInt(reader, "stackCount") + 1;
            if (container == TQContainer.PlayerSack)
                ReadInt(reader, "begin_block");
            ReadInt(reader, "begin_block");
            BaseItemId = ReadString(reader, "baseName");
            PrefixID = ReadString(reader, "prefixName");
            SuffixID = ReadString(reader, "suffixName");
            RelicID = ReadString(reader, "relicName");
            RelicBonusId = ReadString(reader, "relicBonus");
            Seed = (uint)ReadInt(reader, "seed");
            Var1 = (uint)ReadInt(reader, "var1");
            // The second-relic keys appear only in some files. Peeking keeps older records
            // readable without consuming anything.
            if (NextStringIs(reader, "relicName2"))
            {
                Relic2ID = ReadString(reader, "relicName2");
                Relic2BonusId = ReadString(reader, "relicBonus2");
                Var2 = (uint)ReadInt(reader, "var2");
            }
            ReadInt(reader, "end_block");
            if (container == TQContainer.Stash)
            {
                ValidateNextString(reader, "xOffset");
                // Stash positions are floats rounded to whole cells. Math.Round rounds midpoints
                // to even, so 2.5 gives 2.
                PositionX = (int)Math.Round(reader.ReadSingle());
                ValidateNextString(reader, "yOffset");
                PositionY = (int)Math.Round(reader.ReadSingle());
            }
            if (container == TQContainer.PlayerSack)
            {
                PositionX = ReadInt(reader, "pointX");
                PositionY = ReadInt(reader, "pointY");
                ReadInt(reader, "end_block");
            }
            // Descriptive data is loaded only after every identity field, including relics and
            // seed, has been set.
            GetDBData();
        }

        // предмет сундука; поля второй реликвии (Atlantis) - только если они есть, как при чтении
        internal void EncodeTQ(BinaryWriter writer)
        {
            // Mirrors the read side: a StackSize of 1 or less, including 0, writes 0.
            WriteInt(writer, "stackCount", Math.Max(StackSize, 1) - 1);
            WriteInt(writer, "begin_block", BeginBlock);
            WriteString(writer, "baseName", BaseItemId);
            WriteString(writer, "prefixName", PrefixID);
            WriteString(writer, "suffixName", SuffixID);
            WriteString(writer, "relicName", RelicID);
            WriteString(writer, "relicBonus", RelicBonusId);
            WriteInt(writer, "seed", (int)Seed);
            WriteInt(writer, "var1", (int)Var1);
            // The group is written only when a field is set, so an item read without it
            // round-trips without it.
            if (Relic2ID != "" || Relic2BonusId != "" || Var2 != 0)
            {
                WriteString(writer, "relicName2", Relic2ID);
                WriteString(writer, "relicBonus2", Relic2BonusId);
                WriteInt(writer, "var2", (int)Var2);
            }
            WriteInt(writer, "end_block", EndBlock);
            // Positions are raw floats rather than ints, so the key is written alone and followed
            // by the float.
            WriteCString(writer, "xOffset");
            writer.Write((float)PositionX);
            WriteCString(writer, "yOffset");
            writer.Write((float)PositionY);
        }
    }
}
