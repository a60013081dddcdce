using System;
using System.Collections.Generic;
using System.IO;

namespace D2Data {
    /// <summary>
    /// Reader for the Strings.tbl files
    /// </summary>
    class CTBLer {
        /// <summary>
        /// list of all tbl files in the mod
        /// </summary>
        private List<tTBLFilesInfo> fFiles;
        /// <summary>
        /// number of rows in the tbl file
        /// </summary>
        private int fCount;
        private byte fCoding;
        /// <summary>
        /// CTBLer constructor
        /// </summary>
        /// <param name="fName">the .tbl file parameter</param>
        /// <param name="codePageFileName">codepage file name</param>
        public CTBLer(string fName, string codePageFileName = "") {
            // The file and reader are disposed once loading ends, since every string has been
            // copied into fList by then.
            using (FileStream fs = new FileStream(fName, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fs))
                LoadFromBinaryReader(fName, reader, 0);
        }

        /// <summary>
        /// CTBLer constructor
        /// </summary>
        /// <param name="fName">the string table file name</param>
        /// <param name="reader">the binary reader</param>
        /// <param name="codePageFileName">the locale file name info</param>
        public CTBLer(string fName, BinaryReader reader, string codePageFileName = "") {
            // The caller keeps ownership of reader; it is not disposed here.
            LoadFromBinaryReader(fName, reader, 0);
        }

        /// <summary>
        /// Merge the .tbl file with the main .tbl file.
        /// </summary>
        /// <param name="fName">string table file name</param>
        /// <param name="startIndex">the start index to be merged with</param>
        public void Merge(string fName, int startIndex) {
            using (FileStream fs = new FileStream(fName, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fs))
                LoadFromBinaryReader(fName, reader, startIndex);
        }

        /// <summary>
        /// Merge the .tbl file with the main .tbl file.
        /// </summary>
        /// <param name="fName">string table file name</param>
        /// <param name="reader">the binary reader</param>
        /// <param name="startIndex">the start index to be merged with</param>
        public void Merge(string fName, BinaryReader reader, int startIndex) {
            LoadFromBinaryReader(fName, reader, startIndex);
        }

        /// <summary>
        /// Actual method for reading the .tbl file
        /// </summary>
        /// <param name="fName">the file to be read</param>
        /// <param name="br">the bianry reader from the caller</param>
        /// <param name="startIndex">start index for position of descriptions</param>
        private void LoadFromBinaryReader(string fName, BinaryReader br, int startIndex = 0) {
            tTBLFilesInfo tfi = new tTBLFilesInfo(fName, startIndex, false);
            tTBLHeader hd = new tTBLHeader();
            // The header is 21 bytes: two 16-bit fields, one 32-bit count, one version byte and
            // three 32-bit fields. The reads must keep this order and width.
            hd.crc = br.ReadUInt16();
            hd.stringCount = br.ReadUInt16();
            hd.entryCount = br.ReadUInt32();
            hd.version = br.ReadByte();
            hd.dataStart = br.ReadUInt32();
            hd.numLoops = br.ReadUInt32();
            hd.dataEnd = br.ReadUInt32();
            tfi.fTBLStringIndicies = new List<ushort>();
            // There is one 16-bit entry index per string. String i is described by
            // entries[fTBLStringIndicies[i]], not by entries[i].
            for(int i = 0; i < hd.stringCount; i++)
                tfi.fTBLStringIndicies.Add(br.ReadUInt16());
            List<tTBLEntry> entries = new List<tTBLEntry>();
            // Each entry is 17 bytes (1 + 2 + 4 + 4 + 4 + 2).
            for(long i = 0; i < hd.entryCount; i++) {
                tTBLEntry entry = new tTBLEntry();
                entry.active = br.ReadByte();
                entry.stringIndex = br.ReadUInt16();
                entry.hash = br.ReadUInt32();
                entry.offsetStringName = br.ReadUInt32();
                entry.offsetStringValue = br.ReadUInt32();
                entry.valueLength = br.ReadUInt16();
                entries.Add(entry);
            }
            // Only the data section is buffered. It must directly follow the entry table, because
            // no seek is made before this read.
            byte[] b = br.ReadBytes((int)(hd.dataEnd - hd.dataStart));
            tfi.fList = new Dictionary<int, KeyValuePair<string, string>>();
            MemoryStream ms = new MemoryStream(b);
            BinaryReader mreader = new BinaryReader(ms);
            for(int i = 0; i < hd.stringCount; i++) {
                // Entry offsets are absolute positions in the file, but the buffer starts at
                // dataStart, so subtracting dataStart gives the position inside the buffer. For
                // example, dataStart 1000 and a name at 1040 give buffer position 40.
                uint position = entries[tfi.fTBLStringIndicies[i]].offsetStringName - hd.dataStart;
                // The name length is the gap between the name and value offsets, so it includes
                // the name's terminating zero byte, which is stripped below.
                uint keynamelenght = entries[tfi.fTBLStringIndicies[i]].offsetStringValue - entries[tfi.fTBLStringIndicies[i]].offsetStringName;
                mreader.BaseStream.Seek(position, SeekOrigin.Begin);
                string keyname = System.Text.Encoding.ASCII.GetString(mreader.ReadBytes((int)keynamelenght), 0, (int)keynamelenght);
                // The value is read from wherever the name read stopped. That is its own offset
                // only because the value directly follows the name.
                byte[] sb = mreader.ReadBytes(entries[tfi.fTBLStringIndicies[i]].valueLength);
                string keyvalue = System.Text.Encoding.GetEncoding(1252).GetString(sb, 0, entries[tfi.fTBLStringIndicies[i]].valueLength);
                // Keys are offset by fStartIndex, so a file merged at 10000 with three strings
                // fills keys 10000, 10001 and 10002. Add throws if the same key is added twice.
                tfi.fList.Add(tfi.fStartIndex + i, new KeyValuePair<string, string>(keyname.Replace("\0", ""), keyvalue.Replace("\0", "")));
            }
            // fFiles is created on the first load and later loads append to it. Lookups scan from
            // the last file back, so a merged file overrides earlier ones for the same index or
            // name.
            if (fFiles == null)
                fFiles = new List<tTBLFilesInfo>();
            fFiles.Add(tfi);
        }
        /// <summary>
        /// returns number of entries is .tbl file
        /// </summary>
        /// <param name="fileIndex">the file index</param>
        /// <returns>number of rows in file</returns>
        private int GetCountInFile(int fileIndex) {
            return fFiles[fileIndex].fList.Count;
        }
        /// <summary>
        /// Returns the total number of entries in all loaded .tbl files
        /// </summary>
        /// <returns></returns>
        private int Count() {
            // This sums every loaded file, so an index present in two files is counted twice.
            int count = 0;
            for (int i = 0; i < fFiles.Count; i++)
                count += fFiles[i].fList.Count;
            return count;
        }
        /// <summary>
        /// return name located at index
        /// </summary>
        /// <param name="index">the index</param>
        /// <returns>the string located @ index</returns>
        private string Names(int index) {
            // Files are searched newest first. The range test skips files whose index span cannot
            // hold the index before the dictionary is searched.
            for(int i = fFiles.Count - 1; i >= 0; i--) {
                if(index >= fFiles[i].fStartIndex && index <= fFiles[i].fStartIndex + fFiles[i].fList.Count - 1 && fFiles[i].fList.ContainsKey(index))
                    return fFiles[i].fList[index].Key;
            }
            return "#ERROR# index not found";
        }
        /// <summary>
        /// return value located @ index
        /// </summary>
        /// <param name="index">the index</param>
        /// <returns>The value at index</returns>
        private string Values(int index) {
            for(int i = fFiles.Count - 1; i >= 0; i--) {
                if(index >= fFiles[i].fStartIndex && index <= fFiles[i].fStartIndex + fFiles[i].fList.Count - 1 && fFiles[i].fList.ContainsKey(index))
                    return fFiles[i].fList[index].Value;
            }
            return "#ERROR# index not found";
        }
        /// <summary>
        /// Returns the string based on provided name
        /// </summary>
        /// <param name="name">string name</param>
        /// <returns>string value</returns>
        public string GetValueByName(string name) {
            for(int i = fFiles.Count - 1; i >= 0; i--) {
                foreach (KeyValuePair<string, string> temp in fFiles[i].fList.Values) {
                    // The name comparison ignores case. Within one file the first match in
                    // dictionary order wins.
                    if (temp.Key.ToUpperInvariant() == name.ToUpperInvariant())
                        return temp.Value;
                }
            }
            return "#ERROR# value not found";
        }
        /// <summary>
        /// Returns the string pair at an index in the tbl Indexes
        /// </summary>
        /// <param name="index">Index to be read</param>
        /// <returns>The string key stored at an index</returns>
        public KeyValuePair<string, string> GetString(int index) {
            for(int i = fFiles.Count - 1; i >= 0; i--) {
                if (fFiles[i].fList.ContainsKey(index))
                    return fFiles[i].fList[index];
            }
            // A missing index throws here, rather than returning the "#ERROR#" text the other
            // lookups use.
            throw new NullReferenceException();
        }
        /// <summary>
        /// current file name at index 
        /// </summary>
        /// <param name="fileIndex">file index</param>
        /// <returns>file name associaged with index</returns>
        public string FileNames(int fileIndex) {
            return fFiles[fileIndex].fName;
        }
        /// <summary>
        /// Returns the start index for the tbl
        /// </summary>
        /// <param name="fileIndex">index</param>
        /// <returns>Start index at index</returns>
        private int StartIndexes(int fileIndex) {
            return fFiles[fileIndex].fStartIndex;
        }
    }
}
