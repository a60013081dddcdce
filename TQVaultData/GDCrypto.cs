/*
 * Stream cipher for GD save files, together with a block framing on top of it. read_key or
 * write_key must come first, since they set the key and the 256-entry table. Each
 * read_int/read_byte or write_int/write_byte XORs its value with the current key and then folds
 * the encrypted bytes into the key through the table, so fields must be read in exactly the order
 * they were written. next_int and write_next_int leave the key unchanged, and are used for block
 * lengths and terminators. A block is an id, a length, the content and a zero; the writer reserves
 * the length and fills it in at the block's end.
 */
using System;
using System.IO;
using System.Text;

namespace TQVaultData
{
    // блок файла GD: {id, длина, ..., 0}
    public class GDBlock
    {
        public uint id;
        /// <summary>
        /// Stream position just after the length field plus the length. read_block_end expects the
        /// zero terminator at this point.
        /// </summary>
        public long end;
        /// <summary>
        /// Key at the moment the length slot was reserved. The length is encrypted with it when
        /// filled in later.
        /// </summary>
        internal uint lenKey;
    }

    // Потоковое шифрование сохранений Grim Dawn (player.gdc, transfer.gst, formulas.gst):
    // seed ^ 0x55555555 -> ключ и таблица из 256 значений; каждое значение XOR ключ, затем ключ меняется по зашифрованным байтам
    public class GDCrypto
    {
        private Stream _stream;
        private uint _key;
        private uint[] _table = new uint[256];

        public uint Seed { get; private set; }

        public GDCrypto(Stream stream)
        {
            _stream = stream;
        }

        public long Position { get { return _stream.Position; } }

        public long Length { get { return _stream.Length; } }

        private void MakeTable(uint k)
        {
            Seed = k;
            _key = k;
            for (int i = 0; i < 256; i++)
            {
                // Rotates right by one bit, then multiplies with 32-bit wraparound. Each table
                // entry depends on the one before it.
                k = (k >> 1) | (k << 31);
                k *= 39916801;
                _table[i] = k;
            }
        }

        private void UpdateKey(byte[] raw)
        {
            // The ciphertext bytes are folded into the key, so both reader and writer update it
            // from the same bytes.
            foreach (byte b in raw)
                _key ^= _table[b];
        }

        private byte[] ReadRaw(int count)
        {
            byte[] raw = new byte[count];
            // A read shorter than requested throws ArgumentException, which stops the parse.
            if (_stream.Read(raw, 0, count) != count)
                throw new ArgumentException("GD file: unexpected end of file");
            return raw;
        }

        public void read_key()
        {
            // The seed is stored in the file XORed with a constant, and write_key applies the same
            // XOR.
            MakeTable(BitConverter.ToUInt32(ReadRaw(4), 0) ^ 0x55555555);
        }

        // значение без смены ключа (длина блока, конец блока)
        public uint next_int()
        {
            return BitConverter.ToUInt32(ReadRaw(4), 0) ^ _key;
        }

        public uint read_int()
        {
            byte[] raw = ReadRaw(4);
            uint ret = BitConverter.ToUInt32(raw, 0) ^ _key;
            UpdateKey(raw);
            return ret;
        }

        public byte read_byte()
        {
            byte[] raw = ReadRaw(1);
            // Only the low byte of the key is used for single bytes.
            byte ret = (byte)(raw[0] ^ _key);
            UpdateKey(raw);
            return ret;
        }

        public float read_float()
        {
            // The decrypted bits are reinterpreted as a float, not converted as a number.
            return BitConverter.ToSingle(BitConverter.GetBytes(read_int()), 0);
        }

        public byte[] read_bytes(int count)
        {
            byte[] ret = new byte[count];
            for (int i = 0; i < count; i++)
                ret[i] = read_byte();
            return ret;
        }

        public string read_str()
        {
            uint len = read_int();
            // The length prefix counts bytes.
            return Encoding.GetEncoding(28591).GetString(read_bytes((int)len));
        }

        public string read_wstr()
        {
            uint len = read_int();
            // The length prefix counts UTF-16 code units, so twice that many bytes are read.
            return Encoding.Unicode.GetString(read_bytes((int)len * 2));
        }

        public GDBlock read_block_start()
        {
            var b = new GDBlock();
            b.id = read_int();
            // Read without advancing the key, to match write_block_start, which reserves the
            // length outside the key stream.
            uint len = next_int();
            b.end = _stream.Position + len;
            return b;
        }

        public GDBlock read_block_start(uint id)
        {
            var b = read_block_start();
            if (b.id != id)
                throw new ArgumentException("GD file: block " + id + " expected, " + b.id + " found");
            return b;
        }

        public void read_block_end(GDBlock b)
        {
            // Fails unless the content was consumed exactly up to end and the next value decrypts
            // to 0.
            if (_stream.Position != b.end || next_int() != 0)
                throw new ArgumentException("GD file: bad end of block " + b.id);
        }

        // проверка версии/сигнатуры
        public uint read_int(uint expected, string what)
        {
            uint v = read_int();
            if (v != expected)
                throw new ArgumentException("GD file: wrong " + what + " " + v);
            return v;
        }

        public void write_key(uint seed)
        {
            WriteRaw(BitConverter.GetBytes(seed ^ 0x55555555));
            MakeTable(seed);
        }

        private void WriteRaw(byte[] raw)
        {
            _stream.Write(raw, 0, raw.Length);
        }

        public void write_int(uint val)
        {
            byte[] raw = BitConverter.GetBytes(val ^ _key);
            WriteRaw(raw);
            UpdateKey(raw);
        }

        // пара к next_int: без смены ключа
        public void write_next_int(uint val)
        {
            WriteRaw(BitConverter.GetBytes(val ^ _key));
        }

        public void write_byte(byte val)
        {
            byte[] raw = new byte[] { (byte)(val ^ _key) };
            WriteRaw(raw);
            UpdateKey(raw);
        }

        public void write_float(float val)
        {
            write_int(BitConverter.ToUInt32(BitConverter.GetBytes(val), 0));
        }

        public void write_bytes(byte[] data)
        {
            foreach (byte b in data)
                write_byte(b);
        }

        public void write_str(string s)
        {
            byte[] data = Encoding.GetEncoding(28591).GetBytes(s ?? "");
            write_int((uint)data.Length);
            write_bytes(data);
        }

        public void write_wstr(string s)
        {
            s = s ?? "";
            write_int((uint)s.Length);
            write_bytes(Encoding.Unicode.GetBytes(s));
        }

        public GDBlock write_block_start(uint id)
        {
            write_int(id);
            // Captured after the id has advanced the key and before the placeholder is written,
            // which is the key next_int will use when reading the length.
            var b = new GDBlock { id = id, lenKey = _key };
            // Four raw zero bytes that do not touch the key; write_block_end overwrites them.
            WriteRaw(new byte[4]);
            b.end = _stream.Position;
            return b;
        }

        // дописывает длину блока (шифруется ключом на момент её места) и 0 конца блока
        public void write_block_end(GDBlock b)
        {
            long pos = _stream.Position;
            _stream.Position = b.end - 4;
            // The length is the number of bytes written since the slot. For example, 12 content
            // bytes store 12 XOR lenKey, after which the position returns to the end of the
            // stream.
            WriteRaw(BitConverter.GetBytes((uint)(pos - b.end) ^ b.lenKey));
            _stream.Position = pos;
            // The terminating zero is written outside the key stream, as read_block_end expects.
            write_next_int(0);
        }
    }
}
