using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using K4os.Compression.LZ4;

namespace TQVaultData
{
    /// <summary>
    /// архив ресурсов (.arc): TQ (версия 1, zlib) и GD (версия 3, LZ4)
    /// </summary>
    public class ArcFile
    {
        private class ArcEntry
        {
            public string Name;
            public int StorageType;
            public int Offset;
            public int RealSize;
            public int PartCount;
            public int FirstPart;
        }

        private int version;
        private int[][] parts; // offset, compressed, real
        private Dictionary<string, ArcEntry> entries;

        public string FileName { get; }

        public ArcFile(string file)
        {
            FileName = file;
        }

        public bool Read()
        {
            if (!File.Exists(FileName)) return false;
            using (var reader = new BinaryReader(File.OpenRead(FileName)))
            {
                if (reader.ReadInt32() != 0x435241) return false; // "ARC\0"
                version = reader.ReadInt32();
                int fileCount = reader.ReadInt32();
                int partCount = reader.ReadInt32();
                int partTableSize = reader.ReadInt32();
                int stringTableSize = reader.ReadInt32();
                int tocOffset = reader.ReadInt32();

                reader.BaseStream.Position = tocOffset;
                parts = new int[partCount][];
                for (int i = 0; i < partCount; i++)
                    parts[i] = new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() };

                reader.BaseStream.Position = tocOffset + partTableSize;
                byte[] names = reader.ReadBytes(stringTableSize);

                entries = new Dictionary<string, ArcEntry>(fileCount);
                for (int i = 0; i < fileCount; i++)
                {
                    var entry = new ArcEntry();
                    entry.StorageType = reader.ReadInt32();
                    entry.Offset = reader.ReadInt32();
                    reader.ReadInt32(); // сжатый размер
                    entry.RealSize = reader.ReadInt32();
                    reader.ReadBytes(12); // хэш, время файла
                    entry.PartCount = reader.ReadInt32();
                    entry.FirstPart = reader.ReadInt32();
                    int nameLength = reader.ReadInt32();
                    int nameOffset = reader.ReadInt32();
                    entry.Name = Encoding.ASCII.GetString(names, nameOffset, nameLength);
                    entries[ArzFile.NormalizeRecordPath(entry.Name)] = entry;
                }
            }
            return true;
        }

        public string[] GetKeyTable()
        {
            var keys = new string[entries.Count];
            int i = 0;
            foreach (var entry in entries.Values) keys[i++] = entry.Name;
            return keys;
        }

        /// <summary>
        /// содержимое файла архива или null
        /// </summary>
        public byte[] GetData(string entryName)
        {
            if (!entries.TryGetValue(ArzFile.NormalizeRecordPath(entryName), out ArcEntry entry)) return null;
            var data = new byte[entry.RealSize];
            using (var file = File.OpenRead(FileName))
            {
                if (entry.StorageType == 1)
                {
                    file.Position = entry.Offset;
                    file.Read(data, 0, data.Length);
                    return data;
                }
                int pos = 0;
                for (int i = entry.FirstPart; i < entry.FirstPart + entry.PartCount; i++)
                {
                    var packed = new byte[parts[i][1]];
                    file.Position = parts[i][0];
                    file.Read(packed, 0, packed.Length);
                    if (parts[i][1] == parts[i][2])
                        Buffer.BlockCopy(packed, 0, data, pos, packed.Length);
                    else if (version == 3)
                        LZ4Codec.Decode(packed, 0, packed.Length, data, pos, parts[i][2]);
                    else
                        using (var inflate = new DeflateStream(new MemoryStream(packed, 2, packed.Length - 2), CompressionMode.Decompress))
                            inflate.CopyTo(new MemoryStream(data, pos, parts[i][2]));
                    pos += parts[i][2];
                }
            }
            return data;
        }

        /// <summary>
        /// извлекает файл архива; "" если удачно, иначе текст ошибки
        /// </summary>
        public string Write(string destFolder, string entry, string destName)
        {
            try
            {
                byte[] data = GetData(entry);
                if (data == null) return entry + ": not found in " + FileName;
                string path = Path.Combine(destFolder, destName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
                return "";
            }
            catch (Exception ex)
            {
                return entry + ": " + ex.Message;
            }
        }
    }
}
