using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using K4os.Compression.LZ4;

namespace TQVaultData
{
    /// <summary>
    /// база записей игры (.arz): TQ (zlib) и GD (LZ4)
    /// </summary>
    public class ArzFile
    {
        private class RecordInfo
        {
            public string Id;
            public string RecordType;
            public int Offset;
            public int CompressedSize;
            public int DecompressedSize;
        }

        private string[] strings;
        private Dictionary<string, RecordInfo> records;
        private Dictionary<string, DBRecordCollection> cache = new Dictionary<string, DBRecordCollection>();

        public string FileName { get; }
        public int GameType { get; }
        public int Version { get; private set; }

        public ArzFile(string file, int gameType)
        {
            FileName = file;
            GameType = gameType;
        }

        public static string NormalizeRecordPath(string id)
        {
            return id.ToUpperInvariant().Replace('/', '\\');
        }

        public bool Read()
        {
            if (!File.Exists(FileName)) return false;
            using (var reader = new BinaryReader(File.OpenRead(FileName)))
            {
                reader.ReadInt16(); // unknown
                Version = reader.ReadInt16();
                int recordStart = reader.ReadInt32();
                reader.ReadInt32(); // размер таблицы записей
                int recordCount = reader.ReadInt32();
                int stringStart = reader.ReadInt32();
                int stringSize = reader.ReadInt32();

                // строки: один (TQ) или несколько (GD) блоков {count, count × (len, bytes)}
                var list = new List<string>();
                reader.BaseStream.Position = stringStart;
                while (reader.BaseStream.Position < stringStart + stringSize)
                {
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                        list.Add(ReadString(reader));
                }
                strings = list.ToArray();

                records = new Dictionary<string, RecordInfo>(recordCount);
                reader.BaseStream.Position = recordStart;
                for (int i = 0; i < recordCount; i++)
                {
                    var info = new RecordInfo();
                    info.Id = strings[reader.ReadInt32()];
                    info.RecordType = ReadString(reader);
                    info.Offset = reader.ReadInt32() + 24;
                    info.CompressedSize = reader.ReadInt32();
                    if (GameType == 3)
                    {
                        info.DecompressedSize = reader.ReadInt32();
                        reader.ReadInt64(); // filetime
                    }
                    else reader.ReadInt64();
                    records[NormalizeRecordPath(info.Id)] = info;
                }
            }
            return true;
        }

        private static string ReadString(BinaryReader reader)
        {
            int len = reader.ReadInt32();
            return Encoding.GetEncoding(28591).GetString(reader.ReadBytes(len));
        }

        public string[] GetKeyTable()
        {
            var keys = new string[records.Count];
            int i = 0;
            foreach (var info in records.Values) keys[i++] = info.Id;
            return keys;
        }

        /// <summary>
        /// id записи и её класс (тип записи в таблице), без распаковки
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetRecordTypes()
        {
            foreach (var info in records.Values)
                yield return new KeyValuePair<string, string>(info.Id, info.RecordType);
        }

        public bool Contains(string id)
        {
            return records.ContainsKey(NormalizeRecordPath(id));
        }

        public DBRecordCollection GetItem(string id, bool cache)
        {
            string key = NormalizeRecordPath(id);
            if (this.cache.TryGetValue(key, out DBRecordCollection record)) return record;
            if (!records.TryGetValue(key, out RecordInfo info)) return null;

            byte[] data;
            using (var file = File.OpenRead(FileName))
            {
                file.Position = info.Offset;
                var packed = new byte[info.CompressedSize];
                file.Read(packed, 0, packed.Length);
                if (GameType == 3)
                {
                    data = new byte[info.DecompressedSize];
                    LZ4Codec.Decode(packed, 0, packed.Length, data, 0, data.Length);
                }
                else
                {
                    // zlib: 2 байта заголовка, затем deflate
                    using (var inflate = new DeflateStream(new MemoryStream(packed, 2, packed.Length - 2), CompressionMode.Decompress))
                    using (var ms = new MemoryStream())
                    {
                        inflate.CopyTo(ms);
                        data = ms.ToArray();
                    }
                }
            }

            record = new DBRecordCollection(info.Id, info.RecordType);
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                while (reader.BaseStream.Position + 8 <= data.Length)
                {
                    var type = (VariableDataType)reader.ReadInt16();
                    int count = reader.ReadInt16();
                    var variable = new Variable(strings[reader.ReadInt32()], type);
                    for (int i = 0; i < count; i++)
                    {
                        if (type == VariableDataType.Float) variable.Values.Add(reader.ReadSingle());
                        else if (type == VariableDataType.StringVar) variable.Values.Add(strings[reader.ReadInt32()]);
                        else variable.Values.Add(reader.ReadInt32());
                    }
                    record.variables[variable.Name.ToUpperInvariant()] = variable;
                }
            }
            if (cache) this.cache[key] = record;
            return record;
        }
    }
}
