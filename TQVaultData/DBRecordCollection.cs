/*
 * Holds one database record as variables keyed by upper-cased name, and reads typed values from
 * them by name and index. The typed getters go through Find and fall back to "", 0 or 0f when the
 * variable is absent or the index is past its value count. Write saves the record as a text file.
 */
using System.Collections.Generic;
using System.IO;

namespace TQVaultData
{
    /// <summary>
    /// одна запись базы (.dbr): переменные по имени (ключ в верхнем регистре)
    /// </summary>
    public class DBRecordCollection
    {
        public string Id { get; }
        public string RecordType { get; }
        /// <summary>
        /// Lookups upper-case the requested name, so entries added here must use upper-case keys or
        /// they will never be found.
        /// </summary>
        public Dictionary<string, Variable> variables = new Dictionary<string, Variable>();

        public DBRecordCollection(string id, string recordType)
        {
            Id = id;
            RecordType = recordType;
        }

        private Variable Find(string name, int index)
        {
            // An index at or above NumberOfValues counts as missing. For example, index 2 on a
            // two-value variable returns null, and the caller's default is used.
            if (variables.TryGetValue(name.ToUpperInvariant(), out Variable variable) && index < variable.NumberOfValues)
                return variable;
            return null;
        }

        public string GetString(string name, int index = 0)
        {
            return Find(name, index)?.GetString(index) ?? string.Empty;
        }

        public int GetInt32(string name, int index = 0)
        {
            return Find(name, index)?.GetInt32(index) ?? 0;
        }

        public float GetSingle(string name, int index = 0)
        {
            return Find(name, index)?.GetSingle(index) ?? 0f;
        }

        public string[] GetAllStrings(string name)
        {
            // Unlike the single-value getters, a missing variable gives null here rather than an
            // empty result.
            if (!variables.TryGetValue(name.ToUpperInvariant(), out Variable variable)) return null;
            var result = new string[variable.NumberOfValues];
            for (int i = 0; i < result.Length; i++) result[i] = variable.GetString(i);
            return result;
        }

        /// <summary>
        /// пишет запись текстовым .dbr (name,value;value,) в папку
        /// </summary>
        public void Write(string baseFolder, string fileName)
        {
            // Uses Id as the relative path when fileName is null, and turns both slash kinds into
            // the platform separator. For example, "records\a/b.dbr" becomes records, a, b.dbr
            // under baseFolder.
            string path = Path.Combine(baseFolder, (fileName ?? Id).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The append flag is false, so an existing file at the path is overwritten.
            using (var writer = new StreamWriter(path, false))
                foreach (var variable in variables.Values)
                    writer.WriteLine(variable.Name + "," + variable + ",");
        }
    }
}
