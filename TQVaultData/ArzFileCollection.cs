using System.Collections.Generic;
using System.IO;

namespace TQVaultData
{
    /// <summary>
    /// все .arz игры (основной и дополнения): запись ищется с конца, дополнение перекрывает основной
    /// </summary>
    public class ArzFileCollection
    {
        private readonly List<ArzFile> files = new List<ArzFile>();
        private readonly Dictionary<string, List<string>> keyLists = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, Dictionary<string, string>> keyDicts = new Dictionary<string, Dictionary<string, string>>();

        public void Add(ArzFile file)
        {
            files.Add(file);
            string dlc = Path.GetFileNameWithoutExtension(file.FileName);
            foreach (var pair in file.GetRecordTypes())
                foreach (string category in GetCategories(pair.Key, pair.Value))
                {
                    if (!keyLists.ContainsKey(category))
                    {
                        keyLists[category] = new List<string>();
                        keyDicts[category] = new Dictionary<string, string>();
                    }
                    string key = ArzFile.NormalizeRecordPath(pair.Key);
                    if (!keyDicts[category].ContainsKey(key)) keyLists[category].Add(pair.Key.Replace('/', '\\'));
                    keyDicts[category][key] = dlc;
                }
        }

        private static IEnumerable<string> GetCategories(string id, string recordType)
        {
            string path = ArzFile.NormalizeRecordPath(id);
            string type = recordType.ToUpperInvariant();
            if (type.StartsWith("ITEM") || type.StartsWith("WEAPON") || type.StartsWith("ARMOR") || type.StartsWith("ONESHOT")) yield return "ITEMS";
            if (type == "ITEMSET") yield return "SETS";
            if (type == "ITEMARTIFACTFORMULA") yield return "BLUEPRINTS";
            if (type.StartsWith("LOOTITEMTABLE")) yield return "LOOTTABLES";
            if (type == "LOOTRANDOMIZER") yield return "AFFIXES";
            if (Path.GetFileName(path.Replace('\\', '/')).StartsWith("TUTORIAL_P")) yield return "TUTORIALPAGES";
            if (path.Contains("\\LORE\\")) yield return "LORENOTES";
        }

        public DBRecordCollection GetItem(string id, bool cache)
        {
            for (int i = files.Count - 1; i >= 0; i--)
                if (files[i].Contains(id)) return files[i].GetItem(id, cache);
            return null;
        }

        /// <summary>
        /// id записей категории (регистр как в базе, разделитель '\')
        /// </summary>
        public List<string> GetKeyList(string category)
        {
            return keyLists.TryGetValue(category, out List<string> list) ? list : new List<string>();
        }

        /// <summary>
        /// id записи (верхний регистр, '\') -> имя .arz, из которого она
        /// </summary>
        public Dictionary<string, string> GetKeyDict(string category)
        {
            return keyDicts.TryGetValue(category, out Dictionary<string, string> dict) ? dict : new Dictionary<string, string>();
        }
    }
}
