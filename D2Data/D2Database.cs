/*
 * Provides the game data the rest of the program uses. It finds raw files in one of three places:
 * loose on disk, inside the classic .mpq archives, or in CASC storage when IsD2R is set. It
 * exposes the parsed tables through GetRow and GetList, resolves localized strings, builds item
 * icons and turns item stat records into display text. Tables come from CDeBINer and strings from
 * CD2StringsReader, and both are created in LoadDBFiles, so that call must come before any table
 * or string lookup. Many members, including every static helper, go through the static DB instance
 * rather than this, so DB must be assigned before they run. Icons flow GetResID → LoadFile →
 * LoadDC6 or LoadD2RSprite and are kept per resource path; stat text flows CollectFlatMagicStats →
 * D2_ItemStatInfo → DescString.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Controls;
using StormLibSharp;
using System.Windows;
using System.Drawing;

namespace D2Data
{
    public class D2Database
    {
        /// <summary>
        /// Raw palette bytes that LoadDC6 reads on first use. LoadDC6 reads and writes it through
        /// DB._palette, so the copy that gets filled is the one on the shared DB instance.
        /// </summary>
        private byte[] _palette = null;
        /// <summary>
        /// Stays null until LoadDBFiles runs. GetList, TableHasKey, both GetRow overloads and the
        /// set-item helpers all dereference it.
        /// </summary>
        private CDeBINer deBINer = null;
        /// <summary>
        /// Stays null until LoadDBFiles runs. GetGenera and both GetFriendlyName overloads
        /// dereference it.
        /// </summary>
        private CD2StringsReader stringsReader = null;
        /// <summary>
        /// GetCTranslatedName looks keys up after ToUpperInvariant, so entries must be stored in
        /// upper case unless the dictionary's comparer ignores case.
        /// </summary>
        private Dictionary<string, string> _translation = null;
        /// <summary>
        /// Static and opened lazily by the first IsD2R read that falls through to storage. It is
        /// then reused for the life of the process, so a later change to GamePath does not reopen
        /// it.
        /// </summary>
        private static CASCLibNET.CASCStorage _casc = null;
        /// <summary>
        /// Static, case-insensitive reader cache shared by all instances. Loose files are keyed by
        /// their full path, and archive reads by the plain or "data:"-prefixed name. A cached
        /// reader is handed out again on every hit, so callers must not close it or hold its
        /// position across calls.
        /// </summary>
        private static Dictionary<string, BinaryReader> _filesCache =
            new Dictionary<string, BinaryReader>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps normalized asset names, and "name##normal/uber/ultra" keys, to sprite paths.
        /// LoadImageNames fills it. Its comparer ignores case, so the lower-cased set names and the
        /// mixed-case unique names in GetD2RImageFileName both match.
        /// </summary>
        private static Dictionary<string, string> _imageNamesCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the same entries as _imageNamesCache but compares ordinally, so a lookup here must
        /// match the JSON key's spelling exactly. GetD2RImageFileName uses it for item codes.
        /// </summary>
        private static Dictionary<string, string> _imageNamesCacheUpper =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-instance cache of decoded icons keyed by resource path. It also stores DefaultBitmap
        /// for paths that failed to load, so a failed path is not read again.
        /// </summary>
        private Dictionary<string, System.Drawing.Bitmap> bitmaps;
        public static string GamePath { get; set; }
        public static string SavePath { get; set; }
        /// <summary>
        /// Chooses between two data layouts everywhere in this class: CASC versus MPQ archives,
        /// JSON-named sprites versus DC6 images, the registry versus a data file for the language,
        /// and several DescString branches.
        /// </summary>
        public static bool IsD2R { get; set; } = false;
        /// <summary>
        /// Log target handed to CD2StringsReader in LoadDBFiles; this class does not write to it
        /// itself.
        /// </summary>
        public UIElement _tbLog;
        public DelegateAddLogRow _addLogRow;
        /// <summary>
        /// Only stores its arguments and creates an empty icon cache. No file is touched until
        /// LoadDBFiles or LoadFile is called.
        /// </summary>
        public D2Database(Dictionary<string, string> translation, UIElement tbLog, DelegateAddLogRow addLogRowDelegate)
        {
            _tbLog = tbLog;
            _addLogRow = addLogRowDelegate;
            _translation = translation;
            bitmaps = new Dictionary<string, Bitmap>();
        }

        /// <summary>
        /// Shared instance through which the static helpers (CollectFlatMagicStats, DescString,
        /// ReformattedStringFromTBL) and many instance methods reach the tables. It must be set
        /// before any of them run.
        /// </summary>
        public static D2Database DB { get; set; }
        public static string Language { get; set; }
        /// <summary>
        /// Returns a three-letter language code that LoadDBFiles stores in Language. In IsD2R mode
        /// the code is the registry value as written; otherwise it comes from a one-byte data file.
        /// </summary>
        private string FindD2GameLanguage()
        {
            if (IsD2R)
            {
                // Opens the key under HKEY_CURRENT_USER in the 64-bit registry view, with write
                // access requested. A missing key throws at once instead of falling back to a
                // default language.
                var regkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser,
                            Microsoft.Win32.RegistryView.Registry64).OpenSubKey(
                @"Software\Blizzard Entertainment\Battle.net\Launch Options\OSI", true) ??
                throw new Exception("Failed to find registry key");

                // If the LOCALE value is absent, GetValue returns null and ToString throws.
                // Whichever branch follows, the string read here is what gets returned.
                string language = regkey.GetValue("LOCALE").ToString();
                if (language == "0")
                    return regkey.GetValue("LOCALE").ToString();
                else
                    return language;
            }
            else
            {
                // Uses cashIt false because the reader is closed right after the first byte is
                // read; a cached reader would be left closed for later callers. On a classic
                // install with no such file, LoadFile throws FileNotFoundException.
                var br = LoadFile(@"data\local\use", cashIt: false);
                int lanID = br.ReadByte();
                br.Close();
                // Each byte value from 1 to 11 selects a fixed code. For example, byte 3 gives
                // "FRA" and byte 11 gives "RUS". A zero byte or any value above 11 gives "ENG".
                if (lanID == 1) return "ESP";
                else if (lanID == 2) return "DEU";
                else if (lanID == 3) return "FRA";
                else if (lanID == 4) return "POR";
                else if (lanID == 5) return "ITA";
                else if (lanID == 6) return "JPN";
                else if (lanID == 7) return "KOR";
                else if (lanID == 8) return "SIN";
                else if (lanID == 9) return "CHI";
                else if (lanID == 10) return "POL";
                else if (lanID == 11) return "RUS";
                else return "ENG";
            }
        }

        /// <summary>
        /// Resolves the language first, then builds the strings reader and the table loader. Until
        /// this runs, deBINer and stringsReader are null and every table or string lookup throws
        /// NullReferenceException.
        /// </summary>
        public void LoadDBFiles()
        {
            Language = FindD2GameLanguage();
            stringsReader = new CD2StringsReader(_tbLog, _addLogRow);
            deBINer = new CDeBINer();
        }
        /// <summary>
        /// Archives are searched in this order and the first one that holds the file wins. mpqNum
        /// indexes into this array.
        /// </summary>
        static string[] _mpqs = new string[] { "patch_d2.mpq", "d2exp.mpq", "d2data.mpq" };
        /// <summary>
        /// Search order is the reader cache, then a loose file under GamePath, then CASC storage
        /// (IsD2R) or the MPQ archives. The classic path throws FileNotFoundException when nothing
        /// is found; the IsD2R path returns null on any failure. With cashIt true, the returned
        /// reader is shared and must not be closed by the caller.
        /// </summary>
        public static BinaryReader LoadFile(string fileName, int mpqNum = 0, bool cashIt = true)
        {
            string fullpath = GamePath + "\\" + fileName;
            // Only the full-path key is checked here. A hit rewinds the shared stream to 0 so each
            // caller starts reading from the beginning.
            if (_filesCache.ContainsKey(fullpath))
            {
                _filesCache[fullpath].BaseStream.Position = 0;
                return _filesCache[fullpath];
            }
            else if (File.Exists(fullpath))
            {
                // Copies the whole file into memory and closes the file, so the returned reader
                // holds no file handle and its stream length equals the file size. LoadDC6 and
                // LoadD2RSprite rely on that length.
                FileStream fsSource = new FileStream(fullpath, FileMode.Open);
                MemoryStream memoryStream = new MemoryStream();
                fsSource.CopyTo(memoryStream);
                fsSource.Close();
                memoryStream.Position = 0;
                BinaryReader br = new BinaryReader(memoryStream);

                // With cashIt false, the caller owns the reader and may close it, as
                // FindD2GameLanguage, LoadDC6 and LoadD2RSprite do.
                if (cashIt)
                {
                    _filesCache[fullpath] = br;
                    return _filesCache[fullpath];
                }
                else
                    return br;
            }
            else
            {
                if (IsD2R)
                {
                    // Storage paths are addressed with a "data:" prefix. Because fileName is
                    // rewritten here, the cache key below carries the prefix too.
                    fileName = "data:" + fileName;
                    try
                    {
                        var folder = GamePath;
                        // When GamePath points at a mod's .mpq, the storage root is the part
                        // before the "mods" folder. For example, "Game\mods\m\m.mpq" becomes
                        // "Game". If "mods" is absent, Substring gets a negative length and
                        // throws, and the catch turns that into the null return.
                        if (folder.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
                        {
                            int indexMods = folder.IndexOf("mods", StringComparison.OrdinalIgnoreCase);
                            folder = folder.Substring(0, indexMods - 1);
                        }
                        // The storage is opened once from whichever folder is computed on the
                        // first call and is kept in the static field afterwards.
                        if (_casc == null)
                            _casc = new CASCLibNET.CASCStorage(folder);
                        BinaryReader br = new BinaryReader(_casc.OpenFile(fileName));
                        if (br == null)
                            throw new System.IO.FileNotFoundException();
                        if (cashIt)
                        {
                            _filesCache[fileName] = br;
                            return _filesCache[fileName];
                        }
                        else
                            return br;
                    }
                    catch (Exception) { }
                }
                else
                {
                    try
                    {
                        // Opens the archive at index mpqNum. Once mpqNum passes the last entry,
                        // the array index throws, and the catch below reports that as
                        // FileNotFoundException.
                        MpqArchive mpq = new MpqArchive(Path.Combine(GamePath, _mpqs[mpqNum]), FileAccess.Read);

                        // A miss releases this archive and recurses with the next index. With the
                        // default start of 0, the file is looked for in patch_d2.mpq, then
                        // d2exp.mpq, then d2data.mpq.
                        if (!mpq.HasFile(fileName))
                        {
                            mpq.Dispose();
                            return LoadFile(fileName, ++mpqNum, cashIt);
                        }
                        MpqFileStream fileStream = mpq.OpenFile(fileName);
                        BinaryReader br = new BinaryReader(fileStream);
                        if (br == null)
                            throw new FileNotFoundException();
                        if (cashIt)
                        {
                            _filesCache[fileName] = br;
                            return _filesCache[fileName];
                        }
                        else
                            return br;
                    }
                    catch (Exception)
                    {
                        // Every failure on the classic path, including running out of archives,
                        // surfaces as FileNotFoundException. The LoadPicture helper in LoadBitmap
                        // catches exactly this type.
                        throw new FileNotFoundException();
                    }
                }
                // Reached only by the IsD2R branch after its catch swallows an error, so IsD2R
                // callers must expect null.
                return null;
            }
        }
        /// <summary>
        /// Returns row keys in table enumeration order. With a predicate, only rows whose
        /// key/column-map pair passes it are kept. For example, a predicate testing
        /// row.Value["set"] == "x" yields the codes of that set's rows.
        /// </summary>
        public List<string> GetList(string tableName, Func<KeyValuePair<string, Dictionary<string, string>>, bool> predicate = null)
        {
            if (predicate == null)
                return deBINer.GetXLS(tableName).Keys.ToList();
            else
                return deBINer.GetXLS(tableName).Where(predicate).Select(row => row.Key).ToList();
        }
        /// <summary>
        /// Membership test on row codes; it does not fetch the row.
        /// </summary>
        public bool TableHasKey(string tableName, string code)
        {
            return deBINer.GetXLS(tableName).ContainsKey(code);
        }
        /// <summary>
        /// Returns the column map for a row, or null after logging to the console when the table or
        /// code is missing. Callers in this class index the result directly, so a missing code
        /// there ends in NullReferenceException.
        /// </summary>
        public Dictionary<string, string> GetRow(string tableName, string code)
        {
            var table = deBINer.GetXLS(tableName);
            if (table == null)
            {
                Console.WriteLine($"Table '{tableName}' not found.");
                return null;
            }

            if (table.ContainsKey(code))
            {
                return table[code];
            }
            else
            {
                Console.WriteLine($"Key '{code}' not found in table '{tableName}'.");
                return null;
            }
        }
        /// <summary>
        /// Positional access through ElementAt, which walks the table from the start, so each call
        /// costs time proportional to the index. Indices outside 0 to Count-1 log and return null.
        /// </summary>
        public Dictionary<string, string> GetRow(string tableName, int index)
        {
            var table = deBINer.GetXLS(tableName);
            if (table == null)
            {
                Console.WriteLine($"Table '{tableName}' not found.");
                return null;
            }

            if (index >= 0 && index < table.Count)
            {
                Console.WriteLine($"Accessing index '{index}' in table '{tableName}'.");
                return table.ElementAt(index).Value;
            }
            else
            {
                Console.WriteLine($"Invalid index '{index}' in table '{tableName}'.");
                return null;
            }
        }
        /// <summary>
        /// Reads a string's grammatical-gender tag. Text not starting with "[" gives the default
        /// "[ms]"; otherwise the first four characters are returned, such as "[fs]" from
        /// "[fs]Alpha[ms]Beta".
        /// </summary>
        public string GetGenera(string name)
        {
            string val = stringsReader.GetValueByName(name);
            if (!val.StartsWith("["))
                return "[ms]";
            else
                return val.Substring(0, 4);
        }
        /// <summary>
        /// Looks up the localized text by name and keeps only the part tagged with genera, falling
        /// back to the "[ms]" part (see SelectGenera).
        /// </summary>
        public string GetFriendlyName(string name, string genera = "[ms]")
        {
            return SelectGenera(stringsReader.GetValueByName(name), genera);
        }
        // текст в нужном роде из строки вида "[ms]...[fs]..."
        public static string SelectGenera(string val, string genera)
        {
            // Text without any "[" is returned whole. For example, with val "[ms]Alpha[fs]Beta"
            // and genera "[fs]", posMS is 9, no "[" follows index 13, so posAux becomes 18 and
            // Substring(13, 5) returns "Beta". If neither genera nor "[ms]" occurs, the whole
            // string comes back tags included.
            if (val.IndexOf("[") < 0)
                return val;
            int posMS = val.IndexOf(genera);
            if (posMS < 0)
                posMS = val.IndexOf("[ms]");
            if (posMS < 0)
                return val;
            // Tags are assumed to be exactly four characters, hence the +4 offsets. The segment
            // ends at the next "[" or at the end of the string.
            int posAux = val.IndexOf("[", posMS + 4);
            if (posAux < 0) posAux = val.Length;
            return val.Substring(posMS + 4, posAux - posMS - 4);
        }
        /// <summary>
        /// Index-based string lookup, with no gender selection.
        /// </summary>
        public string GetFriendlyName(int index)
        {
            return stringsReader.GetString(index).Value;
        }
        /// <summary>
        /// Looks the name up upper-cased and returns it unchanged when no translation exists.
        /// </summary>
        public string GetCTranslatedName(string name)
        {
            return _translation.ContainsKey(name.ToUpperInvariant()) ? _translation[name.ToUpperInvariant()] : name;
        }
        /// <summary>
        /// Low, Normal and Superior all give an empty string, so the caller can skip a quality
        /// prefix for them. An unknown value gives a marker string containing the enum value.
        /// </summary>
        public string GetQualityDesc(D2_ItemQuality quality)
        {
            switch (quality)
            {
                case D2_ItemQuality.Low:
                case D2_ItemQuality.Normal:
                case D2_ItemQuality.Superior:
                    return "";
                case D2_ItemQuality.Magic:
                    return "Magic";
                case D2_ItemQuality.Rare:
                    return "Rare";
                case D2_ItemQuality.SetItem:
                    return "SetItem";
                case D2_ItemQuality.Unique:
                    return "Unique";
                case D2_ItemQuality.Craft:
                    return "Craft";
                default:
                    return "### Quality not found ### - " + quality;
            }
        }
        /// <summary>
        /// Superior maps to the "Hiquality" string. For Low quality, ex 0 to 3 map to four
        /// different strings. Any other combination, such as Low with ex 4 or Magic with any ex,
        /// returns a marker string like "### QualityEx not found ### - Magic.0".
        /// </summary>
        public string GetQualityExDesc(D2_ItemQuality quality, int ex, string genera = "[ms]")
        {
            if (quality == D2_ItemQuality.Superior)
                return GetFriendlyName("Hiquality", genera);
            if (quality == D2_ItemQuality.Low)
            {
                if (ex == 0)
                    return GetFriendlyName("Crude", genera);
                if (ex == 1)
                    return GetFriendlyName("Cracked", genera);
                if (ex == 2)
                    return GetFriendlyName("Damaged", genera);
                if (ex == 3)
                    return GetFriendlyName("Low Quality", genera);
            }
            return "### QualityEx not found ### - " + quality + "." + ex;
        }

        /// <summary>
        /// Unique and set rows point to their base item through the "code" column. Other qualities
        /// already use base codes and pass through unchanged.
        /// </summary>
        public string BaseItemCode(string icode, D2_ItemQuality itemQuality = D2_ItemQuality.Normal)
        {
            if (itemQuality == D2_ItemQuality.Unique)
                return GetRow("UNIQUEITEMS", icode)["code"];
            if (itemQuality == D2_ItemQuality.SetItem)
                return GetRow("SETITEMS", icode)["code"];
            return icode;
        }
        /// <summary>
        /// Builds comma-joined treasure-class names: each type in the base item's type chain whose
        /// TreasureClass is "1" contributes its code followed by the rounded level.
        /// </summary>
        public string BaseTC(string icode, D2_ItemQuality itemQuality = D2_ItemQuality.Normal)
        {
            List<string> tarr = new List<string>();
            string bcode = BaseItemCode(icode, itemQuality);
            Dictionary<string, string> amw = GetRow("AMW", bcode);
            // Rounds the item level up to a multiple of 3. For example, level 7 gives (9 / 3) * 3
            // = 9, level 9 stays 9, and level 10 gives 12.
            int level = (int.Parse(amw["level"]) + 2) / 3 * 3;
            List<string> typesIndexs = GetFullTypeListIndexes(amw["typeIndex"]);
            foreach (string it in typesIndexs)
                if (GetRow("ITEMTYPES", it)["TreasureClass"] == "1")
                    tarr.Add(GetRow("ITEMTYPES", it)["code"] + level.ToString());
            return string.Join(",", tarr);
        }
        /// <summary>
        /// Returns only the primary type's code; type2Index is ignored here, unlike in
        /// GetItemTypesList and IsType.
        /// </summary>
        public string ItemType(string icode, D2_ItemQuality itemQuality = D2_ItemQuality.Normal)
        {
            if (itemQuality == D2_ItemQuality.Unique)
                icode = GetRow("UNIQUEITEMS", icode)["code"];
            if (itemQuality == D2_ItemQuality.SetItem)
                icode = GetRow("SETITEMS", icode)["code"];
            string t = GetRow("AMW", icode)["typeIndex"];
            return GetRow("ITEMTYPES", t)["code"];
        }
        /// <summary>
        /// Walks the ITEMTYPES equivalence graph depth-first: the type itself, then everything
        /// reachable through equiv1Index, then through equiv2Index. "0" ends a branch and yields an
        /// empty list. A type reachable by two paths appears twice, and a cycle in the table would
        /// recurse without end.
        /// </summary>
        public List<string> GetFullTypeListIndexes(string tindex)
        {
            List<string> retList = new List<string>();
            if (tindex != "0")
            {
                retList.Add(tindex);
                retList.AddRange(GetFullTypeListIndexes(GetRow("ITEMTYPES", tindex)["equiv1Index"]));
                retList.AddRange(GetFullTypeListIndexes(GetRow("ITEMTYPES", tindex)["equiv2Index"]));
            }
            return retList;
        }
        /// <summary>
        /// Same walk as GetFullTypeListIndexes but collects type codes instead of indexes. The
        /// argument is still an ITEMTYPES index.
        /// </summary>
        public List<string> GetFullTypeListCodes(string tindex)
        {
            List<string> retList = new List<string>();
            if (tindex != "0")
            {
                retList.Add(GetRow("ITEMTYPES", tindex)["code"]);
                retList.AddRange(GetFullTypeListCodes(GetRow("ITEMTYPES", tindex)["equiv1Index"]));
                retList.AddRange(GetFullTypeListCodes(GetRow("ITEMTYPES", tindex)["equiv2Index"]));
            }
            return retList;
        }
        /// <summary>
        /// Removes duplicates from the walk and sorts the codes ordinally, so the result does not
        /// depend on table order. For example, codes a, c, a, b become "a;b;c".
        /// </summary>
        public string GetTypeEquivsListString(string tcode)
        {
            var tlist = GetFullTypeListCodes(tcode);
            return string.Join(";", tlist.Distinct().OrderBy((el) => el).ToArray());
        }
        /// <summary>
        /// Merges the type chains of both type columns, keeps first-seen order, and removes
        /// duplicates.
        /// </summary>
        public string GetItemTypesList(string icode, D2_ItemQuality itemQuality = D2_ItemQuality.Normal)
        {
            if (itemQuality == D2_ItemQuality.Unique)
                icode = GetRow("UNIQUEITEMS", icode)["code"];
            if (itemQuality == D2_ItemQuality.SetItem)
                icode = GetRow("SETITEMS", icode)["code"];

            var tlist = GetFullTypeListCodes(GetRow("AMW", icode)["typeIndex"]);
            tlist.AddRange(GetFullTypeListCodes(GetRow("AMW", icode)["type2Index"]));
            return string.Join(";", tlist.Distinct().ToArray());
        }
        /// <summary>
        /// Returns the raw storepage column of the primary type, such as "weap", "armo" or "misc".
        /// </summary>
        public string ItemStorePage(string icode, D2_ItemQuality itemQuality = D2_ItemQuality.Normal)
        {
            if (itemQuality == D2_ItemQuality.Unique)
                icode = GetRow("UNIQUEITEMS", icode)["code"];
            if (itemQuality == D2_ItemQuality.SetItem)
                icode = GetRow("SETITEMS", icode)["code"];

            string t = GetRow("AMW", icode)["typeIndex"];
            return GetRow("ITEMTYPES", t)["storepage"];
        }
        /// <summary>
        /// Any storepage other than the three known ones, including an empty one, gives an empty
        /// string.
        /// </summary>
        public string ItemStorePageName(string icode, D2_ItemQuality itemQuality = D2_ItemQuality.Normal)
        {
            string page = ItemStorePage(icode, itemQuality);
            if (page == "weap")
                return "Weapon";
            if (page == "armo")
                return "Armor";
            if (page == "misc")
                return "Misc";
            return "";
        }

        /// <summary>
        /// Tests an item against a named category by looking at both of its type columns. The item
        /// matches if either side yields "1". Unknown category names are compared directly with the
        /// ITEMTYPES code, so "ring" works as a category name. Only the direct type rows are
        /// checked, not the full equivalence chain.
        /// </summary>
        public bool IsType(string icode, string itype)
        {
            string t1 = GetRow("AMW", icode)["typeIndex"];
            string t2 = GetRow("AMW", icode)["type2Index"];
            string r1 = "0";
            string r2 = "0";
            if (itype == "Charm")
            {
                // Classic tables carry a charm column. IsD2R tables are tested instead by whether
                // the type's equivalence column holds "char".
                if (!IsD2R)
                {
                    r1 = GetRow("ITEMTYPES", t1)["charm"];
                    r2 = GetRow("ITEMTYPES", t2)["charm"];
                }
                else
                {
                    // The primary type is read through equiv1 and the secondary through equiv2.
                    // The Shield test below uses the same pairing.
                    r1 = GetRow("ITEMTYPES", t1)["equiv1"] == "char" ? "1" : "0";
                    r2 = GetRow("ITEMTYPES", t2)["equiv2"] == "char" ? "1" : "0";
                }
            }
            else if (itype == "Rune")
            {
                t1 = GetRow("ITEMTYPES", t1)["code"];
                t2 = GetRow("ITEMTYPES", t2)["code"];
                r1 = t1 == "rune" ? "1" : "0";
                r2 = t2 == "rune" ? "1" : "0";
            }
            else if (itype == "ScrollOrTome")
            {
                t1 = GetRow("ITEMTYPES", t1)["code"];
                t2 = GetRow("ITEMTYPES", t2)["code"];
                r1 = t1 == "book" || t1 == "scro" ? "1" : "0";
                r2 = t2 == "book" || t2 == "scro" ? "1" : "0";
            }
            else if (itype == "BodyPart")
            {
                t1 = GetRow("ITEMTYPES", t1)["code"];
                t2 = GetRow("ITEMTYPES", t2)["code"];
                r1 = t1 == "body" ? "1" : "0";
                r2 = t2 == "body" ? "1" : "0";
            }
            else if (itype == "Armor")
            {
                r1 = GetRow("ITEMTYPES", t1)["storepage"] == "armo" ? "1" : "0";
                r2 = GetRow("ITEMTYPES", t2)["storepage"] == "armo" ? "1" : "0";
            }
            else if (itype == "Shield")
            {
                r1 = GetRow("ITEMTYPES", t1)["equiv1"] == "shld" ? "1" : "0";
                r2 = GetRow("ITEMTYPES", t2)["equiv2"] == "shld" ? "1" : "0";
            }
            else if (itype == "Weapon")
            {
                r1 = GetRow("ITEMTYPES", t1)["storepage"] == "weap" ? "1" : "0";
                r2 = GetRow("ITEMTYPES", t2)["storepage"] == "weap" ? "1" : "0";

                // If neither type's store page is "weap", the primary type still counts as a
                // weapon when either of its equivalence columns is "comb", "jave" or "thro". The
                // secondary type is not checked in this fallback.
                if (r1 == "0" && r2 == "0")
                {
                    string t1Equiv1 = GetRow("ITEMTYPES", t1)["equiv1"];
                    string t1Equiv2 = GetRow("ITEMTYPES", t1)["equiv2"];
                    r1 = (t1Equiv1 == "comb" || t1Equiv2 == "comb" ||
                                          t1Equiv1 == "jave" || t1Equiv2 == "jave" ||
                                          t1Equiv1 == "thro" || t1Equiv2 == "thro") ? "1" : "0";
                }
            }
            else if (itype == "Stackable")
            {
                // An item-level stackable flag answers at once. Otherwise the AutoStack columns of
                // the two types are used as the "1"/"0" results.
                var stk = GetRow("AMW", icode)["stackable"];
                if (stk == "1")
                    return true;
                r1 = GetRow("ITEMTYPES", t1)["AutoStack"];
                r2 = GetRow("ITEMTYPES", t2)["AutoStack"];
            }
            else if (itype == "Quest")
            {
                t1 = GetRow("ITEMTYPES", t1)["code"];
                t2 = GetRow("ITEMTYPES", t2)["code"];
                r1 = t1 == "ques" ? "1" : "0";
                r2 = t2 == "ques" ? "1" : "0";
            }
            else
            {
                t1 = GetRow("ITEMTYPES", t1)["code"];
                t2 = GetRow("ITEMTYPES", t2)["code"];
                r1 = t1 == itype ? "1" : "0";
                r2 = t2 == itype ? "1" : "0";
            }
            // Only the literal string "1" counts, so an empty or other value in a flag column
            // means no.
            return r1 == "1" || r2 == "1";
        }
        /// <summary>
        /// Fetches the whole key list of the table on each call, so the cost grows with table size.
        /// </summary>
        public bool IsItemInTable(string itemcode, string table)
        {
            return DB.GetList(table).Contains(itemcode);
        }

        /// <summary>
        /// Tests in the order weapon, shield, armor, so an item passing more than one test gets the
        /// first match: 0 weapon, 2 shield, 1 armor. 99 means none. GemTargetDesc(int) uses the
        /// same numbers.
        /// </summary>
        public int GemTarget(string itemCode)
        {
            if (DB.IsType(itemCode, "Weapon"))
                return 0;
            else if (DB.IsType(itemCode, "Shield"))
                return 2;
            else if (DB.IsType(itemCode, "Armor"))
                return 1;
            return 99;
        }
        /// <summary>
        /// Unlike GemTarget, there is no weapon test and no "none" result: any item that is neither
        /// shield nor armor is reported as "weapon". Armor is labelled "helm".
        /// </summary>
        public string GemTargetString(string itemCode)
        {
            if (DB.IsType(itemCode, "Shield"))
                return "shield";
            else if (DB.IsType(itemCode, "Armor"))
                return "helm";
            return "weapon";
        }
        /// <summary>
        /// "helm" and "shield" get their own strings; any other target, including "weapon", uses
        /// GemXp3.
        /// </summary>
        public string GemTargetDesc(string target)
        {
            string genericDesc = "GemXp3";
            if (target == "helm")
                genericDesc = "GemXp4";
            if (target == "shield")
                genericDesc = "GemXp2";
            return DB.GetFriendlyName(genericDesc, "[ms]");
        }
        /// <summary>
        /// Numeric version of the above: 1 (armor, or "helm") gives GemXp4, 2 (shield) gives
        /// GemXp2, and anything else gives GemXp3.
        /// </summary>
        public string GemTargetDesc(int target)
        {
            string genericDesc = "GemXp3";
            if (target == 1)
                genericDesc = "GemXp4";
            if (target == 2)
                genericDesc = "GemXp2";
            return DB.GetFriendlyName(genericDesc, "[ms]");
        }
        /// <summary>
        /// For weapons and armor, compares the code with the row's code, ubercode and ultracode
        /// columns. The later checks overwrite earlier ones, so a code equal to several of them
        /// reports the highest tier. Everything else is tier 0.
        /// </summary>
        public int GetTier(string itemCode)
        {
            int tier = 0;

            if (IsType(itemCode, "Weapon") || IsType(itemCode, "Armor"))
            {
                if (itemCode == DB.GetRow("AMW", itemCode)["code"])
                    tier = 1;
                if (itemCode == DB.GetRow("AMW", itemCode)["ubercode"])
                    tier = 2;
                if (itemCode == DB.GetRow("AMW", itemCode)["ultracode"])
                    tier = 3;
            }
            return tier;
        }
        /// <summary>
        /// Classifies every item type code by its store page into Weapon, Armor, Misc or Other. If
        /// two rows share a code, the later one decides.
        /// </summary>
        public Dictionary<string, string> ItemTypeCollection()
        {
            Dictionary<string, string> retDict = new Dictionary<string, string>();
            string[] stores = new string[] { "Weapon", "Armor", "Misc", "Other" };
            foreach (string it in GetList("ITEMTYPES"))
            {
                string classific = stores[3];
                if (GetRow("ITEMTYPES", it)["storepage"] == "weap")
                    classific = stores[0];
                else if (GetRow("ITEMTYPES", it)["storepage"] == "armo")
                    classific = stores[1];
                else if (GetRow("ITEMTYPES", it)["storepage"] == "misc")
                    classific = stores[2];
                string key = GetRow("ITEMTYPES", it)["code"];
                retDict[key] = classific;
            }
            return retDict;
        }
        /// <summary>
        /// Counts the SETITEMS rows whose "set" column equals setID exactly.
        /// </summary>
        public int GetSetsItemCount(string setID)
        {
            return deBINer.GetXLS("SETITEMS").Where((i) => i.Value["set"] == setID).Count();
        }
        /// <summary>
        /// Returns the keys of the same rows GetSetsItemCount counts, in table order.
        /// </summary>
        public string[] GetSetsItemList(string setID)
        {
            return deBINer.GetXLS("SETITEMS").Where((i) => i.Value["set"] == setID).Select((i) => i.Key).ToArray();
        }
        /// <summary>
        /// Turns an item reference into the path of its image resource. GEMSOCKET always maps to
        /// one fixed panel image. Any exception during the lookup, such as an unknown code, gives
        /// null, which LoadBitmap answers with DefaultBitmap.
        /// </summary>
        private string GetResID(string rarity, string itCode, byte? gfxIndex)
        {
            string retResPath = "";

            try
            {
                if (rarity == "GEMSOCKET")
                {
                    retResPath = @"data\global\ui\PANEL\gemsocket.dc6";
                }
                else
                {
                    if (IsD2R)
                    {
                        retResPath = GetD2RImageFileName(rarity, itCode, gfxIndex);
                    }
                    else
                    {
                        retResPath = GetImageFileName(rarity, itCode, gfxIndex);
                        retResPath = @"data\global\items\" + retResPath + ".dc6";
                    }
                }
            }
            catch (Exception) { retResPath = null; }
            return retResPath;
        }
        /// <summary>
        /// Returns the cached bitmap for the resource path or loads and decodes it. Failing loads
        /// try the path without ".lowend", and for uniques and sets the base item's NORMAL image,
        /// before settling on DefaultBitmap. Every outcome, including the default, is cached.
        /// </summary>
        public System.Drawing.Bitmap LoadBitmap(string rarity, string itCode = null, byte? gfxIndex = null)
        {
            string resId = GetResID(rarity, itCode, gfxIndex);
            if (resId == null)
                return DefaultBitmap;
            System.Drawing.Bitmap bitmap = null;
            try
            {
                Console.WriteLine("Testing Crash -- " + resId);
                // A cache miss is detected by catching KeyNotFoundException from the indexer; all
                // the loading logic lives in the catch block.
                bitmap = bitmaps[resId];
            }
            catch (KeyNotFoundException)
            {
                var br = LoadPicture(resId);
                if (br == null)
                {
                    //Try without ".lowend"
                    br = LoadPicture(resId.Replace(".lowend", ""));
                }
                // Falls back to the base item's NORMAL image. itCode must still be a valid
                // UNIQUEITEMS or SETITEMS key here, or GetRow returns null and indexing it throws
                // out of LoadBitmap.
                if (br == null && (rarity == "UNIQUE" || rarity == "SET"))
                {
                    //Try unique/set with NORMAL image name.
                    string icode = GetRow(rarity == "UNIQUE" ? "UNIQUEITEMS" : "SETITEMS", itCode)["code"];
                    resId = GetResID("NORMAL", icode, null);
                    br = LoadPicture(resId);
                    if (br == null)
                    {
                        //Try without ".lowend"
                        br = LoadPicture(resId.Replace(".lowend", ""));
                    }
                }
                if (br == null)
                {
                    bitmap = DefaultBitmap;
                }
                else
                {
                    // GEMSOCKET is always a DC6 path even in IsD2R mode, so it goes through
                    // LoadDC6.
                    if (!IsD2R || rarity == "GEMSOCKET")
                        bitmap = LoadDC6(br);
                    else
                        bitmap = LoadD2RSprite(br);
                    if (bitmap == null)
                    {
                        bitmap = DefaultBitmap;
                    }
                }
                // The result is stored under the last resId tried, which is the NORMAL path when
                // the fallback above ran.
                bitmaps[resId] = bitmap;
            }
            return bitmap;

            // картинки нет ни в папке, ни в архивах (классическая ветка LoadFile бросает исключение): null, как в D2R
            BinaryReader LoadPicture(string file)
            {
                // cashIt false matters because both decoders close the reader after reading it.
                try { return LoadFile(file, cashIt: false); }
                catch (FileNotFoundException) { return null; }
            }
        }

        /// <summary>
        /// Returns the inventory image name for classic data, without folder or extension. Sets and
        /// uniques fall back from their own invfile to the base item's setinvfile or uniqueinvfile,
        /// then to the NORMAL image name. Any other rarity returns null.
        /// </summary>
        private string GetImageFileName(string rarity, string itCode, byte? gfxIndex)
        {
            string file = null;
            if (rarity == "NORMAL")
            {
                file = GetRow("AMW", itCode)["invfile"];
                if (gfxIndex != null)
                {
                    string t = GetRow("AMW", itCode)["typeIndex"];
                    // gfxIndex is zero-based while the columns are numbered from 1. For example,
                    // gfxIndex 2 reads "invgfx3". An empty column keeps the item's own invfile.
                    string newInvfile = GetRow("ITEMTYPES", t)["invgfx" + (gfxIndex + 1)];
                    if (newInvfile != "") file = newInvfile;
                }
            }
            else if (rarity == "SET")
            {
                // An empty invfile on the set row passes control to the base item row, and then to
                // the NORMAL lookup with the same gfxIndex.
                file = GetRow("SETITEMS", itCode)["invfile"];
                if (file == "")
                {
                    string code = GetRow("SETITEMS", itCode)["code"];
                    file = GetRow("AMW", code)["setinvfile"];
                    if (file == "")
                        file = GetImageFileName("NORMAL", code, gfxIndex);
                }
            }
            else if (rarity == "UNIQUE")
            {
                file = GetRow("UNIQUEITEMS", itCode)["invfile"];
                if (file == "")
                {
                    string code = GetRow("UNIQUEITEMS", itCode)["code"];
                    file = GetRow("AMW", code)["uniqueinvfile"];
                    if (file == "")
                        file = GetImageFileName("NORMAL", code, gfxIndex);
                }
                // For uniques, a non-empty invgfx column of the base type overrides whatever
                // invfile was chosen above, even one set on the unique row itself.
                if (gfxIndex != null)
                {
                    string t = GetRow("AMW", GetRow("UNIQUEITEMS", itCode)["code"])["typeIndex"];
                    string newInvfile = GetRow("ITEMTYPES", t)["invgfx" + (gfxIndex + 1)];
                    if (newInvfile != "") file = newInvfile;
                }
            }
            return file;
        }
        /// <summary>
        /// Builds an IsD2R sprite path from names loaded out of the items, sets and uniques JSON
        /// files, under a weapon, armor or misc folder. ".lowend.sprite" is always appended. A
        /// failed dictionary lookup throws, and GetResID turns that into null.
        /// </summary>
        private string GetD2RImageFileName(string rarity, string itCode, byte? gfxIndex)
        {
            string type = "misc";
            string retVal = null;
            // The JSON is parsed again whenever itCode is not yet a cached key. A code that is
            // never in the JSON therefore re-reads the file on every call.
            if (!_imageNamesCache.ContainsKey(itCode))
            {
                var br = LoadFile(@"data\hd\items\items.json", cashIt: false);
                LoadImageNames(br, "items.json");

            }
            if (rarity == "NORMAL")
            {
                // Armor is tested after Weapon, so an item passing both tests goes in the armor
                // folder. Items passing neither stay under misc.
                if (DB.IsType(itCode, "Weapon")) type = "weapon";
                if (DB.IsType(itCode, "Armor")) type = "armor";

                retVal = @"data\hd\global\ui\items\" + type + "\\" + _imageNamesCacheUpper[itCode];

                // The JSON name is followed by gfxIndex + 1. For example, gfxIndex 0 gives the
                // suffix "1".
                if (gfxIndex != null)
                    retVal += (gfxIndex + 1);
            }
            else if (rarity == "SET")
            {
                if (!_imageNamesCache.ContainsKey(itCode))
                {
                    var br = LoadFile(@"data\hd\items\sets.json", cashIt: false);
                    LoadImageNames(br, "sets.json");

                }
                string code = GetRow("SETITEMS", itCode)["code"];
                if (DB.IsType(code, "Weapon")) type = "weapon";
                if (DB.IsType(code, "Armor")) type = "armor";
                string tierStr = "normal";
                int tier = GetTier(code);
                if (tier == 2) tierStr = "uber";
                if (tier == 3) tierStr = "ultra";
                // Lower-cased and stripped of spaces, hyphens, apostrophes and underscores so it
                // matches the keys LoadImageNames builds from the JSON. A missing name##tier key
                // throws here.
                string setName = GetRow("SETITEMS", itCode)["name"].ToLowerInvariant().
                                        Replace(" ", "").Replace("-", "").Replace("'", "").Replace("_", ""); ;

                retVal = @"data\hd\global\ui\items\" + type + "\\" + _imageNamesCache[setName + "##" + tierStr];
            }
            else if (rarity == "UNIQUE")
            {
                if (!_imageNamesCache.ContainsKey(itCode))
                {
                    var br = LoadFile(@"data\hd\items\uniques.json", cashIt: false);
                    LoadImageNames(br, "uniques.json");

                }
                string code = GetRow("UNIQUEITEMS", itCode)["code"];
                if (DB.IsType(code, "Weapon")) type = "weapon";
                if (DB.IsType(code, "Armor")) type = "armor";

                string tierStr = "normal";
                int tier = GetTier(code);
                if (tier == 2) tierStr = "uber";
                if (tier == 3) tierStr = "ultra";
                // Starts with the base item's sprite when the code is known, then replaces it with
                // a unique-specific name##tier sprite when one exists. When neither exists, retVal
                // stays null.
                if (_imageNamesCache.ContainsKey(code))
                    retVal = @"data\hd\global\ui\items\" + type + "\\" + _imageNamesCacheUpper[code];

                string uniqueName = GetRow("UNIQUEITEMS", itCode)["name"].
                                        Replace(" ", "").Replace("-", "").Replace("'", "").Replace("_", "");
                if (_imageNamesCache.ContainsKey(uniqueName + "##" + tierStr))
                    retVal = @"data\hd\global\ui\items\" + type + "\\" + _imageNamesCache[uniqueName + "##" + tierStr];
            }
            // Concatenating onto null yields just ".lowend.sprite", which cannot be loaded and
            // ends in DefaultBitmap. LoadBitmap also retries without ".lowend".
            retVal += ".lowend.sprite";
            return retVal;
        }

        /// <summary>
        /// Created on first access and reused for the instance's lifetime, so every failed icon
        /// shares one bitmap object.
        /// </summary>
        public System.Drawing.Bitmap DefaultBitmap
        {
            get
            {
                if (defaultBitmap == null)
                {
                    CreateDefaultBitmap();
                }
                    
                return defaultBitmap;
            }
        }

        private Bitmap defaultBitmap = null;

        /// <summary>
        /// Draws a 24×24 image: black background, an orange 18×18 square inset by 3 pixels, and a
        /// centred "?" in a 12-pixel font (24 - 4*3). MakeTransparent then clears the black border.
        /// </summary>
        private void CreateDefaultBitmap()
        {
            Bitmap b = new Bitmap(24, 24);
            Graphics g = Graphics.FromImage(b);
            SolidBrush blackBrush = new SolidBrush(Color.Black);
            g.FillRectangle(blackBrush, 0, 0, 24, 24);
            SolidBrush orangeBrush = new SolidBrush(Color.Orange);
            float margin = 3;
            g.FillRectangle(orangeBrush, Convert.ToInt32(margin), Convert.ToInt32(margin), 24 - Convert.ToInt32(2 * margin), 24 - Convert.ToInt32(2 * margin));
            // Colour (1,1,1) is nearly black but not Color.Black, so the "?" survives the
            // MakeTransparent call that removes the black background.
            SolidBrush charBrush = new SolidBrush(Color.FromArgb(1, 1, 1));
            System.Drawing.Font f = new Font("Arial", 24 - Convert.ToInt32(4 * margin), GraphicsUnit.Pixel);
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            g.DrawString("?", f, charBrush, new RectangleF(margin, margin, 24 - 2 * margin, 24 - 2 * margin), sf);
            b.MakeTransparent(Color.Black);
            defaultBitmap = b;
        }

        /// <summary>
        /// Decodes a classic image and returns only its first frame. The act 5 palette is read once
        /// and kept on the DB instance. The caller's reader is read to its end and closed.
        /// </summary>
        Bitmap LoadDC6(BinaryReader br)
        {
            if (DB._palette == null)
            {
                var brPalette = LoadFile(@"data\global\palette\act5\pal.dat", cashIt: false);
                DB._palette = brPalette.ReadBytes((int)brPalette.BaseStream.Length);
                brPalette.Close();
            }
            var bytes = br.ReadBytes((int)br.BaseStream.Length);
            br.Close();

            // Only index 0 of the transformed frames is used; other frames are discarded.
            var dc6File = new DC6File(bytes, DB._palette, null, 0);
            var out_images = dc6File.Transform();
            return (Bitmap)out_images[0];
        }

        /// <summary>
        /// Decodes an IsD2R sprite: a 40-byte header, then pixel data. A format word at offset 4
        /// selects how pixels are stored, and width and height sit at offsets 8 and 12. Empty input
        /// gives null, which LoadBitmap replaces with DefaultBitmap.
        /// </summary>
        Bitmap LoadD2RSprite(BinaryReader br)
        {
            var bytes = br.ReadBytes((int)br.BaseStream.Length);
            br.Close();

            if (bytes == null) return null;
            if (bytes.Length == 0) return null;

            UInt16 style = BitConverter.ToUInt16(bytes, 4);
            Int32 w = BitConverter.ToInt32(bytes, 8);
            Int32 h = BitConverter.ToInt32(bytes, 12);

            Bitmap b = new Bitmap(w, h);
            // Uncompressed layout with 4 bytes per pixel in R, G, B, A order, rows stored top to
            // bottom. Alpha comes from the fourth byte.
            if (style == 31)
            {
                for (int y = 0; y < h; ++y)
                    for (int x = 0; x < w; ++x)
                    {
                        // For example, with w 10, pixel (2, 1) starts at 40 + 1*4*10 + 2*4 = 88.
                        int offsetPixel = 40 + (y * 4 * w) + (x * 4);
                        b.SetPixel(x, y, Color.FromArgb(bytes[offsetPixel + 3], bytes[offsetPixel + 0],
                            bytes[offsetPixel + 1], bytes[offsetPixel + 2]));
                    }
            }
            else if (style == 61)
            {
                // Block-compressed layout: DxtDecoder expands the data after the header into a
                // w*h*4 RGBA buffer, which is copied pixel by pixel without the 40-byte offset.
                byte[] raw = new byte[w * h * 4];
                Dxt.DxtDecoder.DecompressDXT5(bytes.Skip(40).ToArray(), w, h, raw);
                for (int y = 0; y < h; ++y)
                    for (int x = 0; x < w; ++x)
                    {
                        int offsetPixel = (y * 4 * w) + (x * 4);
                        b.SetPixel(x, y, Color.FromArgb(raw[offsetPixel + 3], raw[offsetPixel + 0],
                            raw[offsetPixel + 1], raw[offsetPixel + 2]));
                    }
            }

            // Any other format value returns a blank w×h bitmap rather than null, so it is cached
            // like a decoded icon.
            return b;
        }

        /// <summary>
        /// Returns where socket sIndex sits on an item, in inventory-cell units measured from the
        /// top-left corner. For example, a 2×3 item with 5 sockets has four corner sockets and
        /// index 2 at its centre (1, 1.5). Any layout or index not listed falls through to (0.5,
        /// 0.5), the centre of the top-left cell.
        /// </summary>
        public static PointF FindPosForSocked(int sIndex, int iWidth, int iHeight, int sCount)
        {
            if (iWidth == 1 && iHeight == 2 && sCount == 1) return new PointF(0.5f, 1f);
            // Only index 1 is listed for this layout; index 0 falls to the final (0.5, 0.5), which
            // is the upper of the two socket positions.
            if (iWidth == 1 && iHeight == 2 && sCount == 2) { if (sIndex == 1) return new PointF(0.5f, 1.5f); }

            if (iWidth == 1 && iHeight == 3 && sCount == 1) return new PointF(0.5f, 1.5f);
            if (iWidth == 1 && iHeight == 3 && sCount == 2)
            {
                if (sIndex == 0) return new PointF(0.5f, 1f);
                if (sIndex == 1) return new PointF(0.5f, 2f);
            }
            if (iWidth == 1 && iHeight == 3 && sCount == 3)
            {
                if (sIndex == 1) return new PointF(0.5f, 1.5f);
                if (sIndex == 2) return new PointF(0.5f, 2.5f);
            }

            if (iWidth == 1 && iHeight == 4 && sCount == 1) return new PointF(0.5f, 2f);
            if (iWidth == 1 && iHeight == 4 && sCount == 2)
            {
                if (sIndex == 0) return new PointF(0.5f, 1.5f);
                if (sIndex == 1) return new PointF(0.5f, 2.5f);
            }
            if (iWidth == 1 && iHeight == 4 && sCount == 3)
            {
                if (sIndex == 0) return new PointF(0.5f, 1f);
                if (sIndex == 1) return new PointF(0.5f, 2f);
                if (sIndex == 2) return new PointF(0.5f, 3f);
            }
            if (iWidth == 1 && iHeight == 4 && sCount == 4)
            {
                if (sIndex == 0) return new PointF(0.5f, 0.5f);
                if (sIndex == 1) return new PointF(0.5f, 1.5f);
                if (sIndex == 2) return new PointF(0.5f, 2.5f);
                if (sIndex == 3) return new PointF(0.5f, 3.5f);
            }

            if (iWidth == 2 && iHeight == 1 && sCount == 1) { return new PointF(1f, 0.5f); }

            if (iWidth == 2 && iHeight == 2 && sCount == 1) { if (sIndex == 0) return new PointF(1f, 1f); }
            if (iWidth == 2 && iHeight == 2 && sCount == 2)
            {
                if (sIndex == 0) return new PointF(1f, 0.5f);
                if (sIndex == 1) return new PointF(1f, 1.5f);
            }
            if (iWidth == 2 && iHeight == 2 && sCount == 3)
            {
                if (sIndex == 0) return new PointF(0.5f, 0.5f);
                if (sIndex == 1) return new PointF(1.5f, 0.5f);
                if (sIndex == 2) return new PointF(1f, 1.5f);
            }
            if (iWidth == 2 && iHeight == 2 && sCount == 4)
            {
                if (sIndex == 0) return new PointF(0.5f, 0.5f);
                if (sIndex == 1) return new PointF(1.5f, 0.5f);
                if (sIndex == 2) return new PointF(0.5f, 1.5f);
                if (sIndex == 3) return new PointF(1.5f, 1.5f);
            }

            if (iWidth == 2 && iHeight == 3 && sCount == 1) { return new PointF(1f, 1.5f); }
            if (iWidth == 2 && iHeight == 3 && sCount == 2)
            {
                if (sIndex == 0) return new PointF(1f, 1f);
                if (sIndex == 1) return new PointF(1f, 2f);
            }
            if (iWidth == 2 && iHeight == 3 && sCount == 3)
            {
                if (sIndex == 0) return new PointF(1f, 0.5f);
                if (sIndex == 1) return new PointF(1f, 1.5f);
                if (sIndex == 2) return new PointF(1f, 2.5f);
            }
            if (iWidth == 2 && iHeight == 3 && sCount == 4)
            {
                if (sIndex == 0) return new PointF(0.5f, 1f);
                if (sIndex == 1) return new PointF(1.5f, 1f);
                if (sIndex == 2) return new PointF(0.5f, 2f);
                if (sIndex == 3) return new PointF(1.5f, 2f);
            }
            // Indices 3 and 4 are tested before 2, but each test returns only on an exact match,
            // so the order does not change the result.
            if (iWidth == 2 && iHeight == 3 && sCount == 5)
            {
                if (sIndex == 0) return new PointF(0.5f, 0.5f);
                if (sIndex == 1) return new PointF(1.5f, 0.5f);
                if (sIndex == 3) return new PointF(0.5f, 2.5f);
                if (sIndex == 4) return new PointF(1.5f, 2.5f);
                if (sIndex == 2) return new PointF(1f, 1.5f);
            }
            if (iWidth == 2 && iHeight == 3 && sCount == 6)
            {
                if (sIndex == 0) return new PointF(0.5f, 0.5f);
                if (sIndex == 1) return new PointF(1.5f, 0.5f);
                if (sIndex == 2) return new PointF(0.5f, 1.5f);
                if (sIndex == 3) return new PointF(1.5f, 1.5f);
                if (sIndex == 4) return new PointF(0.5f, 2.5f);
                if (sIndex == 5) return new PointF(1.5f, 2.5f);
            }

            if (iWidth == 2 && iHeight == 4 && sCount == 1) { return new PointF(1f, 2f); }
            if (iWidth == 2 && iHeight == 4 && sCount == 2)
            {
                if (sIndex == 0) return new PointF(1f, 1.5f);
                if (sIndex == 1) return new PointF(1f, 2.5f);
            }
            if (iWidth == 2 && iHeight == 4 && sCount == 3)
            {
                if (sIndex == 0) return new PointF(1f, 1f);
                if (sIndex == 1) return new PointF(1f, 2f);
                if (sIndex == 2) return new PointF(1f, 3f);
            }
            if (iWidth == 2 && iHeight == 4 && sCount == 4)
            {
                if (sIndex == 0) return new PointF(1f, 0.5f);
                if (sIndex == 1) return new PointF(1f, 1.5f);
                if (sIndex == 2) return new PointF(1f, 2.5f);
                if (sIndex == 3) return new PointF(1f, 3.5f);
            }
            if (iWidth == 2 && iHeight == 4 && sCount == 5)
            {
                if (sIndex == 0) return new PointF(0.5f, 1f);
                if (sIndex == 1) return new PointF(1.5f, 1f);
                if (sIndex == 3) return new PointF(0.5f, 3f);
                if (sIndex == 4) return new PointF(1.5f, 3f);
                if (sIndex == 2) return new PointF(1f, 2f);
            }
            if (iWidth == 2 && iHeight == 4 && sCount == 6)
            {
                if (sIndex == 0) return new PointF(0.5f, 1f);
                if (sIndex == 1) return new PointF(1.5f, 1f);
                if (sIndex == 2) return new PointF(0.5f, 2f);
                if (sIndex == 3) return new PointF(1.5f, 2f);
                if (sIndex == 4) return new PointF(0.5f, 3f);
                if (sIndex == 5) return new PointF(1.5f, 3f);
            }

            // Shared fallback for unlisted sizes, counts and indexes.
            return new PointF(0.5f, 0.5f);
        }

        /// <summary>
        /// Reads the property columns of one table row and turns each property into D2_ItemStatInfo
        /// entries through the PROPERTIES table. propT, minT, maxT and parT are format strings for
        /// the column names. Without toList, a new list is returned with one entry per produced
        /// stat. With toList, entries are merged into that list and their Min and Max are summed
        /// (see AddStat).
        /// </summary>
        public static List<D2_ItemStatInfo> CollectFlatMagicStats(string itemCode, string table, string propT, string minT,
                                                            string maxT, string parT, List<D2_ItemStatInfo> toList = null)
        {
            List<D2_ItemStatInfo> magicalAttributes = new List<D2_ItemStatInfo>();

            // In list mode the caller's list is filled in place and also returned.
            bool listMode = toList != null;
            if (listMode)
            {
                magicalAttributes = toList;
            }

            var row = DB.GetRow(table, itemCode);
            // A "{0}" in propT means numbered columns, tried from 1 to 98. Without it, only one
            // pass runs, with i = 1.
            for (uint i = 1; i < (propT.Contains("{0}") ? 99 : 2); i++)
            {
                string prop = string.Format(propT, i);
                // The first missing numbered column ends the scan, so columns after a gap are
                // never read.
                if (!row.ContainsKey(prop)) break;
                string propCode = row[prop];
                // 4294967295 (UInt32.MaxValue) marks an empty slot: an empty property is skipped,
                // and an empty min, max or parameter is read as 0.
                if (propCode != "4294967295")
                {
                    string min = row[string.Format(minT, i)];
                    bool vmin = (min == "4294967295");
                    if (vmin)
                        min = "0";
                    string max = row[string.Format(maxT, i)];
                    bool vmax = (max == "4294967295");
                    if (vmax)
                        max = "0";
                    string par = row[string.Format(parT, i)];
                    bool vpar = (par == "4294967295");
                    if (vpar)
                        par = "0";

                    // If propCode is not a PROPERTIES key, GetRow returns null and the indexing
                    // below throws out of this method.
                    var prop_row = DB.GetRow("PROPERTIES", propCode);

                    string dfuncPosibili = "0";
                    // Looks at func1 to func7 of the property. A "3" reuses the last non-"3"
                    // function code seen in this row with this slot's stat column. A "3" before
                    // any other code becomes "0" and adds nothing.
                    for (int function = 1; function < 8; function++)
                    {
                        string dfunc = prop_row["func" + function];
                        if (dfunc != "3")
                            dfuncPosibili = dfunc;

                        if (dfunc == "3")
                            dfunc = dfuncPosibili;

                        switch (dfunc)
                        {
                            // Plain range: the slot's stat gets min and max. Cases "8" and "14" do
                            // the same.
                            case "1": case "2":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max));
                                }
                                break;
                            // Function codes 5, 6, 7, 20 and 23 ignore the stat column and write
                            // to fixed stat ids. Code 5 writes three ids, code 6 three, code 7
                            // two.
                            case "5":
                                {
                                    AddStat(magicalAttributes,
                                        21, int.Parse(min), int.Parse(max));
                                    AddStat(magicalAttributes,
                                        23, int.Parse(min), int.Parse(max));
                                    AddStat(magicalAttributes,
                                        159, int.Parse(min), int.Parse(max));
                                }
                                break;
                            case "6":
                                {
                                    AddStat(magicalAttributes,
                                        22, int.Parse(min), int.Parse(max));
                                    AddStat(magicalAttributes,
                                        24, int.Parse(min), int.Parse(max));
                                    AddStat(magicalAttributes,
                                        160, int.Parse(min), int.Parse(max));
                                }
                                break;
                            case "7":
                                {
                                    AddStat(magicalAttributes,
                                        17, int.Parse(min), int.Parse(max));
                                    AddStat(magicalAttributes,
                                        18, int.Parse(min), int.Parse(max));
                                }
                                break;

                            case "8":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max));
                                }
                                break;
                            case "10":
                                {
                                    // Packs the parameter into eight slots per group. For example,
                                    // par 4 gives 4/3*8 + 4%3 = 9. ColoredSkillTabName reads such
                                    // a value back as row 9/8 = 1 and tab column 9%8 + 1 = 2.
                                    int sls = int.Parse(par) / 3 * 8 + int.Parse(par) % 3;
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max), sls);
                                }
                                break;
                            case "11":
                                {
                                    // Stores max as both bounds and keeps par and min as Values[0]
                                    // and Values[1]. Case 19 does the same and adds min again as
                                    // Values[2].
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(max), int.Parse(max),
                                        int.Parse(par), int.Parse(min));
                                }
                                break;
                            case "12":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max),
                                        int.Parse(par));
                                }
                                break;
                            case "14":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max));
                                }
                                break;
                            case "15":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(min));
                                }
                                break;
                            case "16":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(max), int.Parse(max));
                                }
                                break;
                            // The parameter, not min or max, becomes both bounds.
                            case "17":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(par), int.Parse(par));
                                }
                                break;
                            case "19":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(max), int.Parse(max),
                                        int.Parse(par), int.Parse(min), int.Parse(min));
                                }
                                break;
                            case "20":
                                {
                                    AddStat(magicalAttributes,
                                        152, int.Parse(min), int.Parse(max));
                                }
                                break;
                            case "21":
                                {
                                    // Takes the extra value from the property's own val column
                                    // instead of the row's parameter. Case 36 does the same.
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max),
                                        int.Parse(prop_row["val" + function]));
                                }
                                break;
                            case "22":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max),
                                        int.Parse(par));
                                }
                                break;
                            case "23":
                                {
                                    AddStat(magicalAttributes,
                                        98, int.Parse(min), int.Parse(max));
                                }
                                break;
                            case "24":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max),
                                        int.Parse(par));
                                }
                                break;
                            case "36":
                                {
                                    AddStat(magicalAttributes,
                                        int.Parse(prop_row["stat" + function]), int.Parse(min), int.Parse(max),
                                        int.Parse(prop_row["val" + function]));
                                }
                                break;
                            case "0":
                            case "4294967295":
                                break;
                            // An unlisted function code is stored under the negated code as stat
                            // id, keeping min, max and par. AddStat gives negative ids order 9999,
                            // so they sort after everything else.
                            default:
                                {
                                    AddStat(magicalAttributes, -int.Parse(dfunc), int.Parse(min), int.Parse(max), int.Parse(par));
                                }
                                break;
                        }
                    }
                }
            }
            return magicalAttributes;

            // Adds or updates one entry. In merge mode an existing entry is reused only if its id
            // matches and each stored value equals the corresponding v0, v1 and v2 argument; a
            // null argument never equals a stored value. Values are filled only on a new entry,
            // and an entry already in the list is not added again.
            void AddStat(List<D2_ItemStatInfo> list, int stat, int min, int max, int? v0 = null, int? v1 = null, int? v2 = null)
            {
                D2_ItemStatInfo info = null;
                if (toList != null)
                {
                    info = list.FirstOrDefault((el) => el.id == stat);
                    if (info != null)
                        if (info.Values.Count > 0 && v0 != info.Values[0]) info = null;
                    if (info != null)
                        if (info.Values.Count > 1 && v1 != info.Values[1]) info = null;
                    if (info != null)
                        if (info.Values.Count > 2 && v2 != info.Values[2]) info = null;
                }
                if (info == null) info = new D2_ItemStatInfo();
                info.id = stat;
                info.order = 9999;
                // Sort priority: ids of 9000 and above get 99, other non-negative ids take
                // descpriority from ITEMSTATCOST, and negative ids keep 9999.
                if (stat >= 9000)
                    info.order = 99;
                else if (stat >= 0)
                    info.order = int.Parse(DB.GetRow("ITEMSTATCOST", stat.ToString())["descpriority"]);

                // For example, merging min 3 and max 5 into an entry holding 2 and 4 gives 5 and
                // 9. Without a target list, values are assigned rather than summed.
                if (toList != null)
                {
                    info.Min += min;
                    info.Max += max;
                }
                else
                {
                    info.Min = min;
                    info.Max = max;
                }
                if (info.Values.Count == 0)
                {
                    if (v0 != null) info.Values.Add((int)v0);
                    if (v1 != null) info.Values.Add((int)v1);
                    if (v2 != null) info.Values.Add((int)v2);
                }
                if (!list.Contains(info)) list.Add(info);
            }
        }

        /// <summary>
        /// Converts printf-style placeholders into .NET composite format items in order of
        /// appearance. For example, "%+d to %s" becomes "{0:+#;-#;0} to {1}". Then "%%" becomes
        /// "%", and the positional %0 to %3 become {0} to {3}.
        /// </summary>
        public static string ReformattedString(string format)
        {
            string retFor = format;

            Regex regex = new Regex(@"%d|%s|%\+d|%i|%\+i");
            int replaceCount = 0;
            MatchCollection mcol = regex.Matches(retFor);
            // Each pass replaces only the first remaining match, so numbering follows
            // left-to-right order. Signed forms get a format that adds "+" to positive values.
            foreach (Match m in mcol)
                retFor = regex.Replace(retFor, "{" + (replaceCount++) + (m.Value.Contains("+") ? ":+#;-#;0" : "") + "}", 1);

            // Runs after numbering, so an escaped percent never counts as a placeholder.
            retFor = retFor.Replace(@"%%", @"%");
            retFor = retFor.Replace(@"%0", @"{0}");
            retFor = retFor.Replace(@"%1", @"{1}");
            retFor = retFor.Replace(@"%2", @"{2}");
            retFor = retFor.Replace(@"%3", @"{3}");

            return retFor;
        }
        /// <summary>
        /// With expandrange, each "%d" and "%+d" gets a second "%d" for the upper bound. For
        /// example, "%+d Alpha" becomes "{0:+#;-#;0}-{1} Alpha".
        /// </summary>
        public static string ReformattedStringFromTBL(string tblstring, bool expandrange = false)
        {
            string val = DB.GetFriendlyName(tblstring, "[ms]");
            if (expandrange) val = val.Replace("%d", "%d-%d").Replace("%+d", "%+d-%d");
            return ReformattedString(val);
        }
        public static string ReformattedStringFromTBL(int tblindex)
        {
            string val = DB.GetFriendlyName(tblindex);
            return ReformattedString(val);
        }
        /// <summary>
        /// Renders one stat as display text. descTemplate, func and val come from the caller. A few
        /// stat ids replace them with their own template and mode, then the mode picks a formatting
        /// rule. An empty result gives a magenta diagnostic line, and an exception gives a white
        /// one, so the caller always gets a string.
        /// </summary>
        public static string DescString(string descTemplate, int func, int val, D2_ItemStatInfo prop, bool isGroup = false, bool onlyTemplate = false)
        {
            string retDecString = "";

            try
            {
                // These ids ignore the caller's template and use a fixed string in mode func 1,
                // val 1 ("+N text") or func 3, val 0.
                if (prop.id == 159)
                {
                    descTemplate = DB.GetFriendlyName("ModStr1g", "[ms]");
                    func = 1;
                    val = 1;
                }
                if (prop.id == 160)
                {
                    descTemplate = DB.GetFriendlyName("ModStr1f", "[ms]");
                    func = 1;
                    val = 1;
                }
                if (prop.id == 56)
                {
                    descTemplate = DB.GetFriendlyName("StrSkill13", "[ms]");
                    func = 1;
                    val = 1;
                }
                if (prop.id == 59)
                {
                    descTemplate = DB.GetFriendlyName("StrSkill14", "[ms]");
                    func = 1;
                    val = 1;
                }
                if (prop.id == 73)
                {
                    if (IsD2R)
                    {
                        descTemplate = DB.GetFriendlyName(3628) + " %d <font color=#555555><sup>[H]</sup></font>";
                        func = 3;
                        val = 0;
                    }
                    else
                    {
                        descTemplate = DB.GetFriendlyName("max", "[ms]") + " " + DB.GetFriendlyName("ItemStats1d", "[ms]") + " +%d <font color=#555555><sup>[H]</sup></font>";
                        func = 3;
                        val = 0;
                    }
                }
                if (prop.id == 194)
                {
                    descTemplate = DB.GetFriendlyName("ModStre8c", "[ms]") + " <font color=#555555></font>";
                    func = 3;
                    val = 0;
                }
                // The text is chosen by Values[0]; an empty Values list uses string 22745. The
                // four values listed on each line share one label, and any unlisted value gives
                // "UNKNOWN".
                if (prop.id == 98)
                {
                    if (prop.Values.Count == 0)
                        descTemplate = DB.GetFriendlyName(22745);
                    else if (prop.Values[0] == 175)
                        descTemplate = "DISPLAY UNIQUE AURA";
                    else if (prop.Values[0] == 176)
                        descTemplate = "TRANSFORMS INTO VAMPIRE";
                    else if (prop.Values[0] == 187 || prop.Values[0] == 196 || prop.Values[0] == 205 || prop.Values[0] == 214)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#ffffff> White </font>";
                    else if (prop.Values[0] == 188 || prop.Values[0] == 197 || prop.Values[0] == 206 || prop.Values[0] == 215)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#3d3c3c> Black </font>";
                    else if (prop.Values[0] == 189 || prop.Values[0] == 198 || prop.Values[0] == 207 || prop.Values[0] == 216)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#6e6eff> Blue </font>";
                    else if (prop.Values[0] == 190 || prop.Values[0] == 199 || prop.Values[0] == 208 || prop.Values[0] == 217)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#ff4d4d> Red </font>";
                    else if (prop.Values[0] == 191 || prop.Values[0] == 200 || prop.Values[0] == 209 || prop.Values[0] == 218)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#00ff00> Green </font>";
                    else if (prop.Values[0] == 192 || prop.Values[0] == 201 || prop.Values[0] == 210 || prop.Values[0] == 219)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#ffff64> Yellow </font>";
                    else if (prop.Values[0] == 193 || prop.Values[0] == 202 || prop.Values[0] == 211 || prop.Values[0] == 220)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#c7b377> Gold </font>";
                    else if (prop.Values[0] == 194 || prop.Values[0] == 203 || prop.Values[0] == 212 || prop.Values[0] == 221)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#ae00ff> Purple </font>";
                    else if (prop.Values[0] == 195 || prop.Values[0] == 204 || prop.Values[0] == 213 || prop.Values[0] == 222)
                        descTemplate = "<font color =#e6050a>Color Dyed:</font> <font color =#ffa800> Orange </font>";
                    else if (prop.Values[0] == 274)
                        descTemplate = "<font color =#e6050a>Corrupted:</font> <font color =#ffa800> Orange </font>";
                    else
                        descTemplate = "UNKNOWN";
                    // Every template chosen for id 98 gets this grey superscript appended.
                    descTemplate += " <font color =#555555><sup>[HC]</sup></font>";
                }
                if (prop.id == 181)
                {
                    descTemplate = "FADE <font color =#555555><sup>[HC]</sup></font>";
                }
                // Returns after the id overrides but before any formatting, so the caller sees the
                // template that would be used.
                if (onlyTemplate)
                {
                    return descTemplate;
                }
                var stcost = DB.GetRow("ITEMSTATCOST", prop.id.ToString());
                // "{}" becomes "{0}" when Values[0] equals Values[1], otherwise "{0}-{1}", and is
                // then filled from Values. This needs at least two values.
                if (func == -1)
                {
                    string descWithArray = descTemplate.Replace("{}", "{0}" + (prop.Values[0] == prop.Values[1] ? "" : "-{1}"));
                    retDecString = string.Format(descWithArray, prop.Values.Select((x) => x.ToString()).ToArray());
                }
                if (func == 0)
                {
                    string reformatted = ReformattedString(descTemplate);
                    retDecString = string.Format(reformatted, prop.MinMax);
                }
                if (func == 1 && val == 1)
                {
                    retDecString = string.Format("{0:+0;-0;0}", prop.MinMax) + " " + descTemplate;
                }
                if (func == 1 && val == 2)
                    retDecString = descTemplate + " " + string.Format("{0:+0;-0;0}", prop.MinMax);
                if (func == 2 && val == 1)
                    retDecString = prop.MinMax + "% " + descTemplate;
                if (func == 2 && val == 2)
                    retDecString = descTemplate + " " + prop.MinMax + "%";
                // Fills the template's own placeholders first, then appends the values it does not
                // use in brackets. For example, "%d Alpha" with MinMax "5" and Values [7, 8] has
                // required 1, so "{1}, {2}" is appended and the result is "5 Alpha [7, 8]".
                if (func == 3 && val == 0)
                {
                    int required = Regex.Matches(descTemplate, @"%d|%s|%\+d|%i|%\+i").Count;
                    retDecString = ReformattedString(descTemplate);
                    string emptyReplaceArr = "";
                    for (int rem = required; rem < prop.Values.Count + 1; rem++) emptyReplaceArr += "{" + rem + "}" + ", ";
                    if (emptyReplaceArr != "")
                        emptyReplaceArr = emptyReplaceArr.Substring(0, emptyReplaceArr.Length - 2);
                    var modProperties = new List<string>();
                    modProperties.Add(prop.MinMax);
                    modProperties.AddRange(prop.Values.Select((x) => x.ToString()).ToList());
                    retDecString = retDecString + (emptyReplaceArr.Length > 0 ? " [" + emptyReplaceArr + "]" : "");
                    retDecString = string.Format(retDecString, modProperties.ToArray());
                }
                if (func == 3 && val == 2)
                    retDecString = descTemplate + " " + prop.MinMax;
                if (func == 4 && val == 1)
                {
                    retDecString = string.Format("{0:+0;-0;0}", prop.MinMax) + "% " + descTemplate;
                }
                if (func == 4 && val == 2)
                {
                    retDecString = descTemplate + " " + string.Format("{0:+0;-0;0}", prop.MinMax) + "%";
                }
                if (func == 5)
                {
                    // Scales Min by 100/128 with integer division. For example, Min 64 gives 50
                    // and Min 1 gives 0.
                    if (val == 0) retDecString = string.Format(ReformattedString(descTemplate), ((prop.Min * 100) / 128));
                    if (val == 2) retDecString = ReformattedString(descTemplate) + " " + ((prop.Min * 100) / 128).ToString() + "%";
                }
                double dresult = 0;
                int op = int.Parse(stcost["op"]);
                int op_param = int.Parse(stcost["op param"]);
                // Opcodes 2 and 4 divide Min by 2 raised to op param. For example, Min 10 with op
                // param 3 gives 1.25. Other opcodes leave 0, and funcs 6 and 7 then produce no
                // text. The op and op param columns must parse as integers, or the catch branch
                // produces the diagnostic text.
                if (op == 2 || op == 4) dresult = prop.Min / (Math.Pow(2, op_param));
                if (func == 6 && val == 1) if (dresult != 0) retDecString = string.Format("{0:+0.##;-0.##;0.##}", dresult) + " " + descTemplate;
                if (func == 7 && val == 1) if (dresult != 0) retDecString = dresult.ToString() + "% " + descTemplate;
                if (func == 7 && val == 2) if (dresult != 0) retDecString = descTemplate + " " + string.Format("{0:+0.##;-0.##;0.##}", dresult) + "%";
                if (func == 8 && val == 1) retDecString = string.Format("{0:+0;-0;0}", dresult) + "% " + descTemplate;
                if (func == 8 && val == 2) retDecString = descTemplate + " " + string.Format("{0:+0;-0;0}", prop.MinMax) + "%";
                // Fills string 21242 with 1 and 100 / Min. For example, Min 20 gives 5. A Min of 0
                // throws in integer division and lands in the catch branch.
                if (func == 11 && val == 0) retDecString = string.Format(ReformattedStringFromTBL(21242), 1, 100 / prop.Min);
                if (func == 12 && val == 2) retDecString = descTemplate + " " + string.Format("{0:+0;-0;0}", prop.MinMax);
                if (func == 13 && val == 0)
                {
                    retDecString = string.Format(ReformattedString(DB.ColoredClassName(prop.Values[0])), prop.Min);
                }
                if (func == 13 && val == 1)
                {
                    retDecString = string.Format("{0:+0;-0;0}", prop.MinMax) + " " + ReformattedString(DB.ColoredClassName(prop.Values[0]));
                }
                if (func == 14 && val == 0) retDecString = string.Format(ReformattedString(DB.ColoredSkillTabName(prop.Values[0])), prop.MinMax);
                if (func == 15 && val == 0)
                {
                    retDecString = string.Format(ReformattedString(descTemplate), prop.Values[1], prop.MinMax, DB.ColoredSkillName(prop.Values[0]));
                }
                if (func == 16 && val == 0) retDecString = string.Format(ReformattedString(descTemplate), prop.MinMax, DB.ColoredSkillName(prop.Values[0]));
                // IsD2R templates with differing Min and Max get a range form and receive Min, Max
                // and Values[0]. The classic branch divides the parsed MinMax by 8.
                if (func == 19 && val == 0)
                {
                    if (IsD2R)
                    {
                        if (prop.Min != prop.Max) // = a - b
                            descTemplate = descTemplate.Replace("%d", "%d-%d").Replace("%+d", "%+d-%d");
                        retDecString = string.Format(ReformattedString(descTemplate),
                                                        prop.Min, prop.Max,
                                                        prop.Values.Count > 0 ? prop.Values[0] : 0);
                    }
                    else
                        retDecString = string.Format(ReformattedString(descTemplate), int.Parse(prop.MinMax) / 8);
                }
                if (func == 19 && val == 2)
                {
                    if (IsD2R)
                    {
                        if (prop.Min != prop.Max) // = a - b
                            descTemplate = descTemplate.Replace("%d", "%d-%d").Replace("%+d", "%+d-%d");
                        retDecString = string.Format(ReformattedString(descTemplate),
                                                        prop.Min, prop.Max,
                                                        prop.Values.Count > 0 ? prop.Values[0] : 0);
                    }
                    else
                        retDecString = string.Format(ReformattedString(descTemplate), prop.MinMax);
                }
                if (func == 20 && val == 1) retDecString = "-" + prop.MinMax + "% " + descTemplate;
                if (func == 23 && val == 0)
                {
                    if (IsD2R)
                    {
                        retDecString = string.Format(ReformattedString(descTemplate),
                                                        prop.Min, DB.ColoredMonsterName(prop.Values[0]));
                    }
                }
                if (func == 24 && val == 0)
                {
                    if (IsD2R)
                        retDecString = string.Format(ReformattedString(descTemplate),
                                                        prop.Min, DB.ColoredSkillName(prop.Values[0]), prop.Values[1], prop.Values[2]);
                    else
                        retDecString = DB.GetFriendlyName("ModStre10b", "[ms]") + " " + prop.MinMax + " " + DB.ColoredSkillName(prop.Values[0]) + " " + string.Format(ReformattedString(descTemplate), prop.Values[1], prop.Values[2]);
                }
                if (func == 27 && val == 0)
                {
                    if (IsD2R)
                    {
                        // In IsD2R mode, Values[0] up to 10 prints a fixed random-skill sentence.
                        // Larger values are treated as a skill id and formatted with its class.
                        if (prop.Values[0] <= 10) //into class
                        {
                            retDecString = "+" + prop.Values[0].ToString() + " to a random Sorceress skill";
                        }
                        else
                            retDecString = "+" + DB.FormatPlusSkillString(prop.Values[0], true, prop.MinMax);
                    }
                    else
                        retDecString = string.Format("{0:+0;-0;0}", prop.MinMax) + " " + DB.GetFriendlyName("to", "[ms]") + " " + DB.ColoredSkillName(prop.Values[0], true);
                }
                if (func == 27 && val == 1)
                {
                    if (IsD2R)
                    {
                        retDecString = "+" + DB.FormatPlusSkillString(prop.Values[0], false, prop.MinMax);
                    }
                    else
                        retDecString = string.Format("{0:+0;-0;0}", prop.MinMax) + " " + DB.GetFriendlyName("to", "[ms]") + " " + DB.ColoredSkillName(prop.Values[0], true);
                }
                if (func == 28 && val == 0)
                {
                    if (IsD2R)
                    {
                        retDecString = string.Format("+{0:+0;-0;0} to", prop.MinMax) + " " + DB.ColoredSkillName(prop.Values[0]);
                    }
                    else
                        retDecString = string.Format("{0:+0;-0;0}", prop.MinMax) + " " + DB.ColoredSkillName(prop.Values[0]);
                }
                // These suffixes are appended after formatting, so they also land on a result that
                // may be empty.
                if (prop.id == 21) retDecString += " (1-hand)";
                if (prop.id == 23) retDecString += " (2-hand)";
                if (prop.id == 159 || prop.id == 160) retDecString += " (throw) <font color=#555555><sup>[H,HC]</sup></font>";
                if (prop.id == 187) retDecString += " (Immunity)";
                // A blank result is replaced by a magenta dump of func, val, bounds and values
                // unless isGroup is set; with isGroup, the blank string is returned as is.
                if (retDecString.Trim() != "" | isGroup)
                    return retDecString.Trim();
                else
                    return "<font color=#ff00ff>" + "| dfunc: " + func + ", dval: " + val + ", min:" + prop.Min + ", max:" + prop.Max +
                        (prop.Values.Count > 0 ? ", V0:" + prop.Values[0] : "") +
                        (prop.Values.Count > 1 ? ", V1:" + prop.Values[1] : "") +
                        (prop.Values.Count > 2 ? ", V2:" + prop.Values[2] : "") +
                        " | Encode: " + stcost["Encode"] +
                        " | >> " + descTemplate + "</font>";
            }
            catch (Exception)
            {
                // Looks the row up again because the one in the try block is out of scope. If the
                // id is not in ITEMSTATCOST, this lookup throws out of DescString.
                var stcost = DB.GetRow("ITEMSTATCOST", prop.id.ToString());
                retDecString += "<font color=#ffffff>" + "EXCEPTION: dfunc: " + func + ", dval: " + val + ", min:" + prop.Min + ", max:" + prop.Max +
                        (prop.Values.Count > 0 ? ", V0:" + prop.Values[0] : "") +
                        (prop.Values.Count > 1 ? ", V1:" + prop.Values[1] : "") +
                        (prop.Values.Count > 2 ? ", V2:" + prop.Values[2] : "") +
                        " | Encode: " + stcost["Encode"] +
                        " | >> " + descTemplate + "</font>";
            }
            return retDecString;
        }

        /// <summary>
        /// Builds a "+N to skill" phrase from the SKILLS row, its SKILLDESC row and the localized
        /// skill name. With printClass, the owning class name from CHARSTATS follows the skill
        /// name; a null class string adds only a space.
        /// </summary>
        private string FormatPlusSkillString(int skillid, bool printClass, string amount)
        {
            var skill = DB.GetRow("SKILLS", skillid.ToString());
            var SkillDesc = DB.GetRow("SKILLDESC", skill["skilldesc"]);
            string skillClass = "";
            string skillName = DB.GetFriendlyName(int.Parse(SkillDesc["str name"]));
            if (printClass)
            {
                Console.WriteLine(int.Parse(SkillDesc["str name"]) + "GRRRRRRRRRRRRRR");
                if (DB.GetFriendlyName(int.Parse(DB.GetRow("CHARSTATS", skill["charclass"])["StrClassOnly"])) == null)
                {
                    if (printClass)
                        skillName += " ";
                }
                else if (printClass)
                        skillName += " " + DB.GetFriendlyName(int.Parse(DB.GetRow("CHARSTATS", skill["charclass"])["StrClassOnly"]));
                return string.Format(ReformattedStringFromTBL("ItemModifierClassSkill", false), amount, "<font color =#00FFFF>" + skillName + "</font>", skillClass);
            }
            else
                return string.Format(ReformattedStringFromTBL("ItemModifierNonClassSkill", false), amount, skillName);
        }
        /// <summary>
        /// Returns the localized skill name in cyan. -1 replaces the looked-up name with a fixed
        /// random-skill text. printClass appends the class name from CHARSTATS.
        /// </summary>
        private string ColoredSkillName(int skillid, bool printClass = false)
        {
            var skill = DB.GetRow("SKILLS", skillid.ToString());
            var SkillDesc = DB.GetRow("SKILLDESC", skill["skilldesc"]);
            string skillName = DB.GetFriendlyName(int.Parse(SkillDesc["str name"]));
            if (skillid == -1)
                skillName = "a random Skill <font color=#555555><sup>[H,HC]</sup></font>";
            if (printClass)
                skillName += " " + DB.GetFriendlyName(int.Parse(DB.GetRow("CHARSTATS", skill["charclass"])["StrClassOnly"]));
            return "<font color=#00FFFF>" + skillName + "</font>";
        }
        /// <summary>
        /// Splits the id into a CHARSTATS row (id / 8) and a tab column (id % 8 + 1). For example,
        /// 10 reads row 1, column StrSkillTab3, and the class name comes from the same row.
        /// </summary>
        private string ColoredSkillTabName(int skilltabid)
        {
            var classRow = DB.GetRow("CHARSTATS", (skilltabid / 8).ToString());
            var skillTreeName = classRow["StrSkillTab" + (skilltabid % 8 + 1)];
            var className = classRow["StrClassOnly"];
            return "<font color=#00aaaa>" + DB.GetFriendlyName(int.Parse(skillTreeName)) + " " +
                                            DB.GetFriendlyName(int.Parse(className)) + "</font>";
        }
        /// <summary>
        /// Uses the class's StrAllSkills string as the template; DescString passes it through
        /// ReformattedString.
        /// </summary>
        private string ColoredClassName(int classid)
        {
            var classRow = DB.GetRow("CHARSTATS", classid.ToString());
            var className = classRow["StrAllSkills"];
            return "<font color=#006666>" + DB.GetFriendlyName(int.Parse(className)) + "</font>";
        }
        /// <summary>
        /// Takes the monster name string index from MONSTATS and wraps the name in the same cyan as
        /// skill names.
        /// </summary>
        private string ColoredMonsterName(int monid)
        {
            var monsterRow = DB.GetRow("MONSTATS", monid.ToString());
            string monsterName = DB.GetFriendlyName(int.Parse(monsterRow["NameStr"]));
            return "<font color=#00FFFF>" + monsterName + "</font>";
        }
        /// <summary>
        /// Parses one sprite-name JSON file into both static name caches. Keys are asset names
        /// stripped of spaces, hyphens, apostrophes and underscores, with "##normal", "##uber" and
        /// "##ultra" variants for tiered entries. The reader is consumed and closed. Later files
        /// overwrite equal keys.
        /// </summary>
        internal static void LoadImageNames(BinaryReader reader, string fileName)
        {
            string currentName = null;
            try
            {
                var bytes = reader.ReadBytes((int)reader.BaseStream.Length);
                reader.Close();

                // Trims a leading byte-order mark or zero-width space so the JSON parser sees
                // valid text.
                dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(Encoding.UTF8.GetString(bytes).Trim(new char[] { '\uFEFF', '\u200B' }));
                // Expects a two-level structure: each top-level element is enumerated, and each
                // property inside it is one named asset.
                foreach (var data in json)
                {
                    foreach (var asset in data)
                    {
                        currentName = asset.Name.ToString();
                        // Uses the same stripping as GetD2RImageFileName, so "Alpha Beta-Gamma"
                        // and "AlphaBetaGamma" map to one key.
                        string thenewName = currentName.Replace(" ", "").Replace("-", "").Replace("'", "").Replace("_", "");

                        if (asset.Value["asset"] != null)
                        {
                            // Forward slashes become backslashes to match the path style used
                            // everywhere in LoadFile.
                            _imageNamesCache[thenewName] = ((string)asset.Value["asset"]).Replace("/", @"\");
                        }
                        if (asset.Value["normal"] != null)
                        {
                            _imageNamesCache[thenewName + "##normal"] = ((string)asset.Value["normal"]).Replace("/", @"\");
                        }
                        if (asset.Value["uber"] != null)
                        {
                            _imageNamesCache[thenewName + "##uber"] = ((string)asset.Value["uber"]).Replace("/", @"\");
                        }
                        if (asset.Value["ultra"] != null)
                        {
                            _imageNamesCache[thenewName + "##ultra"] = ((string)asset.Value["ultra"]).Replace("/", @"\");
                        }
                        // The same four writes repeat for the ordinal cache, so the two
                        // dictionaries hold identical data and differ only in case handling.
                        if (asset.Value["asset"] != null)
                        {
                            _imageNamesCacheUpper[thenewName] = ((string)asset.Value["asset"]).Replace("/", @"\");
                        }
                        if (asset.Value["normal"] != null)
                        {
                            _imageNamesCacheUpper[thenewName + "##normal"] = ((string)asset.Value["normal"]).Replace("/", @"\");
                        }
                        if (asset.Value["uber"] != null)
                        {
                            _imageNamesCacheUpper[thenewName + "##uber"] = ((string)asset.Value["uber"]).Replace("/", @"\");
                        }
                        if (asset.Value["ultra"] != null)
                        {
                            _imageNamesCacheUpper[thenewName + "##ultra"] = ((string)asset.Value["ultra"]).Replace("/", @"\");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A parse error is logged with the last asset name reached and is not rethrown.
                // Entries stored before the error stay in both caches.
                Console.WriteLine("EEEEEEEEEEEEEE: " + currentName + " --------- " + e.Message);
            }
        }
    }
}
