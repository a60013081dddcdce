/*
 * Reads bit fields from a byte array with a bit cursor that every read advances. The byte and
 * string helpers all go through ReadReversed, so reads of mixed widths follow each other with no
 * byte alignment.
 */
using System;
using System.IO;
using System.Text;

namespace D2Data
{
    // Чтение битов в порядке D2: бит p потока = (data[p >> 3] >> (p & 7)) & 1, первый прочитанный бит - младший
    public class BitStream
    {
        private byte[] _data;

        /// <summary>
        /// This is a bit offset, not a byte offset. ParseItems divides it by 8 to find byte
        /// boundaries.
        /// </summary>
        public int Position { get; private set; } = 0;

        public BitStream(byte[] data)
        {
            _data = data;
        }

        public uint ReadReversed(int bits)
        {
            // The bounds check runs before any bit is consumed, so a read that runs short throws
            // and leaves Position unchanged.
            if (Position + bits > _data.Length * 8)
                throw new EndOfStreamException();
            uint value = 0;
            // Example: with data {0xA5}, Position 4 and bits 4, bits 4..7 are 0,1,0,1, giving
            // value 0b1010 = 10. Bits past the 32nd still advance Position but are dropped.
            for (int i = 0; i < bits; i++, Position++)
                if (i < 32 && ((_data[Position >> 3] >> (Position & 7)) & 1) != 0)
                    value |= 1u << i;
            return value;
        }

        public byte ReadReversedByte()
        {
            return (byte)ReadReversed(8);
        }

        public byte[] ReadReversedBytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = ReadReversedByte();
            return bytes;
        }

        // Строка до нулевого символа (не длиннее 16 символов)
        public string ReadReversedString(int bitsPerChar)
        {
            StringBuilder sb = new StringBuilder();
            // Stops either at a zero char, which is consumed, or after 16 chars when no terminator
            // has been read.
            for (int i = 0; i < 16; i++)
            {
                char c = (char)ReadReversed(bitsPerChar);
                if (c == '\0')
                    break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public string ReadReversedString(int count, int bitsPerChar)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count; i++)
                sb.Append((char)ReadReversed(bitsPerChar));
            return sb.ToString();
        }
    }
}
