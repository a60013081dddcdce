/*
 * Builds a text lookup for game strings from one of two sources, chosen by D2Database.IsD2R. In
 * D2R mode the constructor feeds eight JSON string files through ReadD2RString into one dictionary
 * keyed by both numeric id and text Key. Otherwise it loads string.tbl into a CTBLer and merges
 * the expansion and patch tables into it. GetString and GetValueByName branch on the same flag, so
 * it must keep its value between construction and lookup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json;
using System.Text;
using System.IO;

namespace D2Data
{
    public class CD2StringsReader
    {
        /// <summary>
        /// The log delegate and UI element are used only in ReadD2RString's error path, through the
        /// element's Dispatcher.
        /// </summary>
        public DelegateAddLogRow _addLogRow = null;
        public UIElement _uielement = null;
        /// <summary>
        /// Filled only in D2R mode; an id or Key seen again in a later file overwrites the earlier
        /// value.
        /// </summary>
        Dictionary<string, string> strings = new Dictionary<string, string>();
        /// <summary>
        /// Set only in classic mode, so it stays null when IsD2R is true.
        /// </summary>
        CTBLer TBLer = null;


        public CD2StringsReader(UIElement tbLog, DelegateAddLogRow addLogRowDelegate)
        {
            _addLogRow = addLogRowDelegate;
            _uielement = tbLog; // gui reference to write to

            if (D2Database.IsD2R)
            {
                // The files load in this order, so on a shared id or Key the later file's text
                // wins.
                var reader = D2Database.LoadFile("data\\local\\lng\\strings\\item-names.json", 0, false);
                ReadD2RString(reader, "item-names.json");
                reader = D2Database.LoadFile("data\\local\\lng\\strings\\item-nameaffixes.json", 0, false);
                ReadD2RString(reader, "item-nameaffixes.json");
                reader = D2Database.LoadFile("data\\local\\lng\\strings\\item-modifiers.json", 0, false);
                ReadD2RString(reader, "item-modifiers.json");
                reader = D2Database.LoadFile("data\\local\\lng\\strings\\item-gems.json", 0, false);
                ReadD2RString(reader, "item-gems.json");
                reader = D2Database.LoadFile("data\\local\\lng\\strings\\item-runes.json", 0, false);
                ReadD2RString(reader, "item-runes.json");
                reader = D2Database.LoadFile("data\\local\\lng\\strings\\skills.json", 0, false);
                ReadD2RString(reader, "skills.json");
                reader = D2Database.LoadFile("data\\local\\lng\\strings\\monsters.json", 0, false);
                ReadD2RString(reader, "monsters.json");
                reader = D2Database.LoadFile("data\\local\\lng\\strings\\levels.json", 0, false);
                ReadD2RString(reader, "levels.json");
            }
            else
            {
                {
                    // The base table must be created first because both Merge calls below need
                    // TBLer to exist.
                    BinaryReader reader = D2Database.LoadFile("data\\local\\lng\\" + D2Database.Language + "\\string.tbl", 0, true);
                    TBLer = new CTBLer("string.tbl", reader, "");
                }
                {
                    BinaryReader reader = D2Database.LoadFile("data\\local\\lng\\" + D2Database.Language + "\\expansionstring.tbl", 0, true);
                    // Each table passes its own offset to Merge: 20000 here and 10000 for
                    // patchstring.tbl.
                    TBLer.Merge("expansionstring.tbl", reader, 20000);
                }
                {
                    BinaryReader reader = D2Database.LoadFile("data\\local\\lng\\" + D2Database.Language + "\\patchstring.tbl", 0, true);
                    TBLer.Merge("patchstring.tbl", reader, 10000);
                }
            }
        }

        /// <summary>
        /// Each JSON element needs id, Key and enUS properties plus a property named after a
        /// language code; a missing property throws and ends the file early.
        /// </summary>
        void ReadD2RString(BinaryReader reader, string fileName)
        {
            string lang = D2Database.Language;
            string lastid = null;
            string lastkey = null;
            string value = null;
            try
            {
                // Reads the whole stream in one call and then closes the caller's reader.
                byte[] bytes = reader.ReadBytes((int)reader.BaseStream.Length);
                reader.Close();

                string json = Encoding.UTF8.GetString(bytes);
                // Strips a leading or trailing byte-order mark and zero-width space from the
                // decoded text before it is parsed.
                json = json.Trim('\uFEFF', '\u200B');


                dynamic tlngdata = JsonConvert.DeserializeObject(json);

                foreach (var item in tlngdata)
                {
                    lastid = item.id.ToString();
                    lastkey = item.Key.ToString();
                    value = item.enUS.ToString();
                    // Example: if lang is "esMX" and an entry lacks it, baselang is "es" and the
                    // first four-letter property starting with "es", such as "esES", becomes the
                    // language. This changes D2Database.Language for all later entries, files and
                    // lookups.
                    if (item[lang] == null)
                    {
                        string baselang = lang.Substring(0, 2);

                        // if null, try another variant of the same base language
                        foreach (var item2 in item)
                        {
                            if (item2.Name.Length == 4 && item2.Name.StartsWith(baselang))
                            {
                                D2Database.Language = item2.Name;
                                lang = D2Database.Language;

                                break;
                            }
                        }
                        // hard fallback to enUS
                        if (item[lang] == null)
                        {
                            D2Database.Language = "enUS";
                            lang = D2Database.Language;
                        }
                    }
                    // Stored under both id and Key so GetString (by number) and GetValueByName (by
                    // name) both find it.
                    strings[item.id.ToString()] = item[lang].ToString();
                    strings[item.Key.ToString()] = item[lang].ToString();
                }
            }
            catch (Exception ex)
            {
                // writes debug output to log
                _uielement.Dispatcher.BeginInvoke(new Action(() => _addLogRow(_uielement as System.Windows.Controls.TextBlock, -1, "CD2StringsReader ERROR: D2Database.Language=[{0}], fileName=[{3}], id=[{1}], key=[{2}]", true, lang, lastid, lastkey, fileName)));
            }
        }

        /// <summary>
        /// A missing D2R entry returns a message string as the value instead of throwing; classic
        /// mode defers to the CTBLer.
        /// </summary>
        public KeyValuePair<string, string> GetString(int index)
        {
            if (D2Database.IsD2R)
            {
                try
                {
                    return new KeyValuePair<string, string>(index.ToString(), strings[index.ToString()]);
                }
                catch (Exception ex)
                {
                    return new KeyValuePair<string, string>(index.ToString(), string.Format("d2r string not found by index [{0}] for language [{1}]", index, D2Database.Language));
                }
            }
            else
                return TBLer.GetString(index);
        }

        /// <summary>
        /// Lookups by Key share the dictionary with numeric ids, so passing a number as text also
        /// matches.
        /// </summary>
        public string GetValueByName(string name)
        {
            if (D2Database.IsD2R)
            {
                try
                {
                    return strings[name];
                }
                catch (Exception ex)
                {
                    return string.Format("d2r string by name [{0}] not found for language [{1}]", name, D2Database.Language);
                }
            }
            else
                return TBLer.GetValueByName(name);
        }

    }
}
