/*
 * Reads the list of item names from a key/value formulas file. Each value is preceded by a
 * length-prefixed key string that must match the expected name, and numbers are read
 * little-endian. Only the itemName values are kept, and every other value is read and discarded.
 * GetFormulas exposes the result once read has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TQVaultData
{
    // formulas.gst Grim Dawn (изученные чертежи): открытый поток ключ/значение, как в TQ
    public class CGDFormulasFile
    {
        private string _fileName;
        private List<string> _formulas = new List<string>();

        public CGDFormulasFile(string fileName)
        {
            _fileName = fileName;
        }

        public void read()
        {
            // Keys are checked in a fixed order. Any mismatch aborts with ArgumentException, and
            // using still closes the file.
            using (var reader = new BinaryReader(File.OpenRead(_fileName)))
            {
                ReadKey(reader, "begin_block");
                reader.ReadUInt32();
                ReadKey(reader, "formulasVersion");
                uint version = reader.ReadUInt32();
                ReadKey(reader, "numEntries");
                uint count = reader.ReadUInt32();
                // Version 3 and above add an expansionStatus byte before the entries.
                if (version >= 3)
                {
                    ReadKey(reader, "expansionStatus");
                    reader.ReadByte();
                }
                // Cleared so that a repeated read does not append duplicates.
                _formulas.Clear();
                for (uint i = 0; i < count; i++)
                {
                    ReadKey(reader, "itemName");
                    _formulas.Add(ReadString(reader));
                    ReadKey(reader, "formulaRead");
                    reader.ReadUInt32();
                }
                ReadKey(reader, "end_block");
            }
        }

        public List<string> GetFormulas()
        {
            // Returns the internal list itself, so callers see later reads and their changes reach
            // this object.
            return _formulas;
        }

        private static string ReadString(BinaryReader reader)
        {
            // An Int32 length prefix, then that many bytes decoded with code page 28591
            // (ISO-8859-1), one char per byte.
            return Encoding.GetEncoding(28591).GetString(reader.ReadBytes(reader.ReadInt32()));
        }

        private static void ReadKey(BinaryReader reader, string key)
        {
            if (ReadString(reader) != key)
                throw new ArgumentException("formulas.gst: '" + key + "' expected");
        }
    }
}
