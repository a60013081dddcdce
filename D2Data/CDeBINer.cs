/*
 * Turns the game's compiled binary data tables into in-memory string tables that callers query by
 * table name, row key and column name. GetXLS is the single entry point. On the first request for
 * a name it picks the matching .bin file, hands the reader from D2Database.LoadFile to one Parse
 * method, and caches the result in _xlsData so later requests reuse it. Every parser reads a
 * 4-byte row count followed by fixed-size records, branches on D2Database.IsD2R where the two
 * record layouts differ, and stores every field as a string. Several parsers resolve numeric
 * indexes through other tables by calling GetXLS themselves, so loading ITEMTYPES pulls in
 * STOREPAGE, AMW pulls in ITEMTYPES, and RUNES pulls in ITEMTYPES, AMW and GEMS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using StormLibSharp;

namespace D2Data
{
    /// <summary>
    /// Holds every parsed table in one nested dictionary. An instance starts empty and fills
    /// lazily, so through GetXLS each table name is parsed at most once per instance.
    /// </summary>
    class CDeBINer
    {
        /// <summary>
        /// Case-insensitive ordinal comparer used for nearly every row and column dictionary, so
        /// lookups of "Rarity" and "rarity" reach the same entry. The AMW row dictionary and the
        /// table-name keys of _xlsData itself compare case-sensitively instead.
        /// </summary>
        StringComparer _comparer = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Table name (upper case, as GetXLS produces it) maps to row key, then column name, then
        /// value. Row keys differ per table: row position, an index read from the record, an item
        /// code or a treasure-class name, as each parser shows.
        /// </summary>
        Dictionary<string, Dictionary<string, Dictionary<string, string>>> _xlsData = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        string[] SuperUniquesLocations = new string[] {"3","10","9","4","5","38","25","30","32","33","49","60","61","43","59","64","54","44","74",
                                                          "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        /// <summary>
        /// Per-row level data for ParseSuperUniques, matched to file rows by position only. Row i
        /// of the file takes columns 0, 1 and 2 of row i here as level, level(N) and level(H).
        /// Column 3 is a label that no code reads. The file must not have more rows than this table
        /// has, or the lookup throws IndexOutOfRangeException.
        /// </summary>
        string[,] SuperUniquesLevels = new string[,] { { "4", "39", "82", "Bishibosh" }, { "5", "40", "86", "Bonebreak" }, { "7", "39", "80", "Coldcrow" }, { "8", "40", "71", "Rakanishu" }, { "5", "38", "69", "Treehead WoodFist" }, 
                                                               { "5", "39", "84", "Griswold" }, { "11", "45", "82", "The Countess" }, { "14", "44", "74", "Pitspawn Fouldog" },
                                                               { "0","0","0","Flamespike the Crawler" },
                                                               { "17", "45", "75", "Boneash" }, { "16", "49", "83", "Radament" }, { "17", "48", "85", "Bloodwitch the Wild" }, { "21", "50", "86", "Fangskin" }, { "19", "48", "79", "Beetleburst" }, 
                                                               { "18", "47", "82", "Leatherarm-Creeping Feature" }, { "14", "49", "88", "Coldworm the Burrower" }, { "21", "51", "81", "Fire Eye" }, { "20", "49", "80", "Dark Elder" }, { "18", "55", "80", "The Summoner" }, 
                                                               { "23", "52", "83", "Ancient Kaa the Soulless" }, { "13", "43", "73", "The Smith" }, { "25", "53", "82", "Web Mage the Burning-Sszark" }, { "27", "54", "86", "Witch Doctor Endugu" }, { "26", "53", "83", "Stormtree" }, 
                                                               { "26", "56", "87", "Sarina the Battlemaid" }, { "25", "55", "87", "Icehawk Riftwing" }, { "28", "57", "85", "Ismail Vilehand" }, { "28", "57", "85", "Geleb Flamefinger" }, { "28", "58", "86", "Bremm Sparkfist" },
                                                               { "28", "57", "85", "Toorc Icefist" }, { "28", "57", "86", "Wyand Voidfinger" }, { "28", "58", "86", "Maffer Dragonhand" }, { "0", "0", "0", "Winged Death" }, { "0", "0", "0", "The Tormentor" }, 
                                                               { "0", "0", "0", "Taintbreeder" }, { "0", "0", "0", "Riftwraith the Cannibal" }, { "33", "61", "88", "Infector of Souls" }, { "33", "61", "88", "Lord De Seis" }, { "33", "61", "88", "Grand Vizier of Chaos" }, 
                                                               { "31", "67", "86", "The Cow King" }, { "4", "39", "82", "Corpsefire" }, { "28", "60", "88", "The Feature Creep-Hephasto The Armorer" }, { "36", "61", "83", "Siege Boss-Shenk The Overseer" }, { "40", "71", "90", "Ancient Barbarian 1" }, 
                                                               { "40", "71", "90", "Ancient Barbarian 2" }, { "40", "71", "90", "Ancient Barbarian 3" }, { "0", "0", "0", "Axe Dweller" }, { "36", "64", "86", "Bonesaw Breaker" }, { "37", "61", "83", "Dac Farren" }, 
                                                               { "34", "62", "84", "Megaflow Rectifier-Eldritch The Rectifier" }, { "35", "62", "84", "Eyeback Unleashed" }, { "41", "63", "84", "Threash Socket" }, { "45", "66", "86", "Pindleskin" }, { "40", "65", "86", "Snapchip Shatter" }, 
                                                               { "0", "0", "0", "Anodized Elite" }, { "0", "0", "0", "Vinvear Molech" }, { "39", "62", "84", "Sharp Tooth Sayer" }, { "0", "0", "0", "Magma Torquer" }, { "0", "0", "0", "Blaze Ripper" }, { "46", "64", "86", "Frozenstein" }, 
                                                               { "68", "73", "95", "Nihlathak Boss" }, { "43", "69", "88", "Baal Subject 1-Colenzo The Annnihilator" }, { "43", "69", "88", "Baal Subject 2-Achmel The Cursed" }, { "43", "69", "88", "Baal Subject 3-Bartuc The Bloody" }, { "43", "69", "88", "Baal Subject 4-Ventar The Unholy" }, { "58", "69", "88", "Baal Subject 5-Lister The Tormentor" }, 
                                                               { "0", "0", "0", "Enderaku" }, { "0", "0", "0", "Forsaken Izual" }, { "0", "0", "0", "Gurka" }, { "0", "0", "0", "Deddomer" }, { "0", "0", "0", "Majiko" }, { "0", "0", "0", "Rakuranth" }, { "0", "0", "0", "Anuburak" }, { "0", "0", "0", "Grizzlepaw" }, { "0", "0", "0", "Kelthir" }, { "0", "0", "0", "Queen Syndred" } };

        /// <summary>
        /// Does no work; tables are parsed only when GetXLS is first asked for them.
        /// </summary>
        public CDeBINer() { }
        /// <summary>
        /// Reads the classic STOREPAGE table: a count, then one 4-character name per page, keyed by
        /// page position as a string ("0", "1", ...). An extra row "255" with an empty name is
        /// appended so that ParseItemTypes can resolve a store-page byte of 255 without a missing
        /// key.
        /// </summary>
        void Parse1ColumnFile(BinaryReader reader, string xlsName) {
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            // Pages are read with no seek, so each record must be exactly the 4 characters of its
            // name for the next page to line up.
            int count = reader.ReadInt32();
            for (var page = 0; page < count; page++) {
                _xlsData[xlsName][page.ToString()] = new Dictionary<string, string>(_comparer);
                _xlsData[xlsName][page.ToString()]["name"] = ParseString(reader.ReadChars(4));
                Console.WriteLine("STOREPAGE[" + page.ToString() + "]----" + _xlsData[xlsName][page.ToString()]["name"]);
            }
            _xlsData[xlsName]["255"] = new Dictionary<string, string>(_comparer);
            _xlsData[xlsName]["255"]["name"] = "";
        }
        /// <summary>
        /// Builds ITEMTYPES keyed by row position. Classic records carry charm, gem and CostFormula
        /// bytes; D2R records instead carry two socket level thresholds and a trailing byte. Every
        /// IsD2R branch must stay in step with the file, or all later fields and rows shift. The
        /// store-page byte is translated to its name through STOREPAGE, which GetXLS loads first if
        /// needed.
        /// </summary>
        void ParseItemTypes(BinaryReader reader, string xlsName) {                                    /// ITEMTYPE.TXT
            var storepage = GetXLS("STOREPAGE");
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int itemType = 0; itemType < count; itemType++) {
                string itemTypeString = itemType.ToString();
                _xlsData[xlsName][itemTypeString] = new Dictionary<string, string>(_comparer);
                // ParseString strips the NUL padding, so a code shorter than four characters comes
                // back without it.
                _xlsData[xlsName][itemTypeString]["code"] = ParseString(reader.ReadChars(4));
                // The equiv, shoots and quiver fields are kept as raw row indexes here and turned
                // into codes in the second loop, because an index may point at a row that has not
                // been read yet.
                _xlsData[xlsName][itemTypeString]["equiv1index"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][itemTypeString]["equiv2index"] = reader.ReadUInt16().ToString();
                reader.ReadChars(4);
                _xlsData[xlsName][itemTypeString]["shootsindex"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][itemTypeString]["quiverindex"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][itemTypeString]["throwable"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["reload"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["reequip"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["autostack"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["magic"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["rare"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["normal"] = reader.ReadByte().ToString();
                // Only classic rows get charm and gem columns. On D2R rows these keys are absent,
                // and looking them up throws KeyNotFoundException.
                if (!D2Database.IsD2R) {
                    _xlsData[xlsName][itemTypeString]["charm"] = reader.ReadByte().ToString();
                    _xlsData[xlsName][itemTypeString]["gem"] = reader.ReadByte().ToString();
                }
                _xlsData[xlsName][itemTypeString]["beltable"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["MaxSock1"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["MaxSock25"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["MaxSock40"] = reader.ReadByte().ToString();
                // Only D2R rows get the two threshold columns, read in the position where classic
                // rows have no bytes.
                if (D2Database.IsD2R) {
                    _xlsData[xlsName][itemTypeString]["MaxSocketsLevelThreshold1"] = reader.ReadByte().ToString();
                    _xlsData[xlsName][itemTypeString]["MaxSocketsLevelThreshold2"] = reader.ReadByte().ToString();
                }
                _xlsData[xlsName][itemTypeString]["TreasureClass"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["Rarity"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["StaffMods"] = reader.ReadByte().ToString();
                if (!D2Database.IsD2R) {
                    _xlsData[xlsName][itemTypeString]["CostFormula"] = reader.ReadByte().ToString();
                }
                _xlsData[xlsName][itemTypeString]["Class"] = reader.ReadByte().ToString();
                Byte temp = reader.ReadByte();
                // The byte is used as a row key of STOREPAGE, so every value in the file must be a
                // page position or 255. Any other value throws KeyNotFoundException.
                _xlsData[xlsName][itemTypeString]["storepage"] = storepage[temp.ToString()]["name"];
                _xlsData[xlsName][itemTypeString]["varinvgfx"] = reader.ReadByte().ToString();
                _xlsData[xlsName][itemTypeString]["invgfx1"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][itemTypeString]["invgfx2"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][itemTypeString]["invgfx3"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][itemTypeString]["invgfx4"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][itemTypeString]["invgfx5"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][itemTypeString]["invgfx6"] = ParseString(reader.ReadChars(32));
                // D2R rows end with one more byte, kept as unknown0. There is no seek between
                // rows, so without this read the next row would start one byte early.
                if (D2Database.IsD2R) {
                    _xlsData[xlsName][itemTypeString]["unknown0"] = reader.ReadByte().ToString();
                }
                Console.WriteLine("ITEMTYPES[" + itemType.ToString() + "]----" + _xlsData[xlsName][itemType.ToString()]["storepage"]);
            }
            // Second pass: every row now exists, so each stored index can be used as a row key to
            // copy that row's code. Example: if row 5 has equiv1index 3, row 5's equiv1 becomes
            // row 3's code. An index at or beyond count throws KeyNotFoundException.
            for (int itemType = 0; itemType < count; itemType++) {
                string itemTypeString = itemType.ToString();
                string equiv1Index = _xlsData[xlsName][itemTypeString]["equiv1index"];
                _xlsData[xlsName][itemTypeString]["equiv1"] = _xlsData[xlsName][equiv1Index]["code"];
                string equiv2Index = _xlsData[xlsName][itemTypeString]["equiv2index"];
                _xlsData[xlsName][itemTypeString]["equiv2"] = _xlsData[xlsName][equiv2Index]["code"];
                string shootsIndex = _xlsData[xlsName][itemTypeString]["shootsindex"];
                _xlsData[xlsName][itemTypeString]["shoots"] = _xlsData[xlsName][shootsIndex]["code"];
                string quiverIndex = _xlsData[xlsName][itemTypeString]["quiverindex"];
                _xlsData[xlsName][itemTypeString]["quiver"] = _xlsData[xlsName][quiverIndex]["code"];
            }
                
        }
        /// <summary>
        /// Converts a fixed-width character field to text. Every NUL is removed, not only trailing
        /// ones, and surrounding whitespace is trimmed. Example: "ab\0\0" becomes "ab", and an
        /// all-NUL field becomes "", which ParseUniqueItems treats as a row to drop.
        /// </summary>
        string ParseString(char[] data) {
            string str = new string(data);
            return str.Replace("\0", "").Trim();
        }
        /// <summary>
        /// Adds the armor, weapon or misc records of one file to the shared AMW table, keyed by
        /// each item's own code. The table is created only when absent, so the three calls in
        /// GetXLS accumulate into one dictionary, and a code that appears twice keeps the later
        /// record.
        /// </summary>
        void ParseAMW(BinaryReader reader, string xlsName) {                                  /// ARMOR.TXT, WEAPONS.TXT, MISC.TXT
            // Loaded first because every record's type indexes are resolved against it below.
            var itemTypes = GetXLS("ITEMTYPES");
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            int count = reader.ReadInt32();
            // Records are assumed equal-sized: the file length minus the 4-byte count, divided by
            // the count. Example: a 4004-byte file with 4 rows gives 1000 bytes per record. A
            // count of zero makes this division throw DivideByZeroException before any row is
            // read.
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                // Marks the record start so the final seek can jump to the next record, however
                // many fields the body reads.
                long pos = reader.BaseStream.Position;
                // Peeks at the code field first. It lies 128 bytes in, after four 32-character
                // fields, and becomes the row key. Seeking back 132 (128 plus the 4 just read)
                // returns to the record start so the body can be read in order. The arithmetic
                // relies on each character taking one byte in the reader's encoding.
                reader.BaseStream.Position += 128;
                string key = ParseString(reader.ReadChars(4));
                reader.BaseStream.Position -= 132;
                _xlsData[xlsName][key] = new Dictionary<string, string>(_comparer);
                // The display name is read only to advance the stream; it is not stored.
                string name = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][key]["invfile"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][key]["uniqueinvfile"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][key]["setinvfile"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][key]["code"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["normcode"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["ubercode"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["ultracode"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["alternategfx"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["pspell"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["state"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["cstate1"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["cstate2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["stat1"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["stat2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["stat3"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["calc1"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["calc2"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["calc3"] = reader.ReadUInt32().ToString();
                reader.ReadUInt32();// constv
                _xlsData[xlsName][key]["spelldesc"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["spelldescstr"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["spelldesccalc"] = reader.ReadUInt16().ToString();
                reader.ReadUInt16();
                // D2R records carry an extra 4-byte field and a colour field here. Classic records
                // have neither, so the skip must match the edition.
                if (D2Database.IsD2R) {
                    reader.ReadUInt32();
                    _xlsData[xlsName][key]["spelldesccolor"] = reader.ReadUInt32().ToString();
                }
                _xlsData[xlsName][key]["bettergem"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["wclass"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["2handedwclass"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["tmogtype"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["minac"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["maxac"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["gamble cost"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["speed"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][key]["bitfield1"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["cost"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["minstack"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["maxstack"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["spawnstack"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][key]["gemoffset"] = reader.ReadUInt32().ToString();
                reader.ReadByte(); //hashorzratio
                reader.ReadByte(); // unused54
                _xlsData[xlsName][key]["version"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["auto prefix"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["missiletype"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["rarity"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["level"] = reader.ReadByte().ToString();
                if (D2Database.IsD2R) {
                    reader.ReadByte(); // cosmetic level
                }
                _xlsData[xlsName][key]["mindam"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["maxdam"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["minmisdam"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["maxmisdam"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["2handmindam"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["2handmaxdam"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["rangeadder"] = reader.ReadByte().ToString();
                if (!D2Database.IsD2R) {
                    reader.ReadByte(); // unnused96
                }
                _xlsData[xlsName][key]["strbonus"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["dexbonus"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["reqstr"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["reqdex"] = reader.ReadUInt16().ToString();
                // The absorbs column exists only on classic rows; D2R rows do not have the key.
                if (!D2Database.IsD2R) {
                    _xlsData[xlsName][key]["absorbs"] = reader.ReadByte().ToString();
                }
                _xlsData[xlsName][key]["invwidth"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["invheight"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["block"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["durability"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["nodurability"] = reader.ReadByte().ToString();
                reader.ReadByte(); //UnusedcompA
                _xlsData[xlsName][key]["component"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["rarm"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["larm"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["torso"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["legs"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["rspad"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["lspad"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][key]["useable"] = reader.ReadByte().ToString();
                if (D2Database.IsD2R) {
                    reader.ReadByte();
                }
                // The type index is a position in ITEMTYPES. ElementAt walks the dictionary's
                // values, so this depends on ITEMTYPES enumerating rows in the order
                // ParseItemTypes inserted them, with row n at position n. An index past the end
                // throws ArgumentOutOfRangeException. type2 below is resolved the same way.
                int n = reader.ReadUInt16();
                _xlsData[xlsName][key]["typeindex"] = n.ToString();
                _xlsData[xlsName][key]["type"] = itemTypes.Values.ElementAt(n)["code"];
                int tc = reader.ReadUInt16();
                _xlsData[xlsName][key]["type2index"] = tc.ToString();
                _xlsData[xlsName][key]["type2"] = itemTypes.Values.ElementAt(tc)["code"];
                reader.ReadInt16(); //dboffset
                // invfileheight, gemapplytype and, further down, Class are read into locals only
                // to advance past their bytes. A separate gemapplytype byte is stored later.
                int invfileheight = reader.ReadUInt16();
                int gemapplytype = reader.ReadUInt16();
                _xlsData[xlsName][key]["dropsfxframe"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["unique"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["quest"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["questdiffcheck"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["transparent"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["transtbl"] = reader.ReadByte().ToString();
                reader.ReadByte(); // eImgVersion
                _xlsData[xlsName][key]["lightradius"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["belt"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["autobelt"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["stackable"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["spawnable"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["spellicon"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["durwarning"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["qntwarning"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["hasinv"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["gemsockets"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["transmogrify"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["tmogmin"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["tmogmax"] = reader.ReadByte().ToString();
                int Class = reader.ReadByte();  //class
                _xlsData[xlsName][key]["1or2handed"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["gemapplytype"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["levelreq"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["magic lvl"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["transform"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["invtrans"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["compactsave"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["skipname"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["nameable"] = reader.ReadByte().ToString();
                reader.ReadBytes(85); // afterwards starts a new 4-byte aligned block
                reader.ReadByte(); // AkaraMinGold
                _xlsData[xlsName][key]["nightmareupgrade"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["hellupgrade"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][key]["permstoreitem"] = reader.ReadByte().ToString();
                _xlsData[xlsName][key]["multibuy"] = reader.ReadByte().ToString();
                // Jumps to the next record start. Any bytes after multibuy are skipped, and a body
                // that reads fewer bytes than rectSize still leaves the stream aligned.
                reader.BaseStream.Position = pos + rectSize;
                Console.WriteLine("AMW[" + key + "]----" + _xlsData[xlsName][key]["code"]);
            }
        }
        /// <summary>
        /// Builds SETS keyed by the index stored in each record. Each record is consumed by
        /// sequential reads with no seek: 16 header bytes (three UInt16 fields and 10 skipped
        /// characters), 4 partial-bonus tiers of two 16-byte properties, 8 full-set properties of
        /// 16 bytes, then 24 trailing characters. That is 296 in all, so any layout change must
        /// keep the total equal to the real record size.
        /// </summary>
        void ParseSets(BinaryReader reader, string xlsName) {                                           /// SETS.TXT
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int set = 0; set < count; set++) {
                // The set index becomes the row key, so two records with the same index leave only
                // the later one.
                string setIndex = reader.ReadUInt16().ToString();
                _xlsData[xlsName][setIndex] = new Dictionary<string, string>(_comparer);
                _xlsData[xlsName][setIndex]["name"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][setIndex]["version"] = reader.ReadUInt16().ToString();
                reader.ReadChars(10); //IndexID
                // Partial bonuses are numbered by item count, 2 through 5, each with an "a" and a
                // "b" property. Keys come out as pcode2a, pparam2a and so on, up to pmax5b.
                for (int bonusnum = 2; bonusnum < 6; bonusnum++) {// do 2 items-->5 items bonuses.
                    _xlsData[xlsName][setIndex]["pcode" + bonusnum.ToString() + "a"] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][setIndex]["pparam" + bonusnum.ToString() + "a"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][setIndex]["pmin" + bonusnum.ToString() + "a"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][setIndex]["pmax" + bonusnum.ToString() + "a"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][setIndex]["pcode" + bonusnum.ToString() + "b"] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][setIndex]["pparam" + bonusnum.ToString() + "b"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][setIndex]["pmin" + bonusnum.ToString() + "b"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][setIndex]["pmax" + bonusnum.ToString() + "b"] = reader.ReadInt32().ToString();
                }
                // Full-set bonuses 1 through 8, stored as fcode1 to fcode8 with their param, min
                // and max.
                for (int fullnum = 1; fullnum < 9; fullnum++) {// do 1 bonus-->8 bonuses.
                    _xlsData[xlsName][setIndex]["fcode" + fullnum.ToString()] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][setIndex]["fparam" + fullnum.ToString()] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][setIndex]["fmin" + fullnum.ToString()] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][setIndex]["fmax" + fullnum.ToString()] = reader.ReadInt32().ToString();
                }
                Console.WriteLine("SETS[" + setIndex + "]----" + _xlsData[xlsName][setIndex]["name"]);
                reader.ReadChars(24); //hash
            }
        }
        /// <summary>
        /// Builds SETITEMS keyed by row position ("0", "1", ...) rather than by any id in the
        /// record, reading each record straight through with no seek. Nine fixed properties (prop,
        /// par, min and max, 1 to 9) are followed by five partial-set tiers with "a" and "b"
        /// properties. D2R records end with one extra UInt32, kept as unknown0.
        /// </summary>
        void ParseSetItems(BinaryReader reader, string xlsName) {                                       /// SETITEMS.TXT
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                string index = item.ToString();
                _xlsData[xlsName][index] = new Dictionary<string, string>(_comparer);
                reader.ReadUInt16(); //iindex
                _xlsData[xlsName][index]["name"] = ParseString(reader.ReadChars(32));
                reader.ReadUInt32(); //verifycode
                reader.ReadUInt16(); //param
                _xlsData[xlsName][index]["code"] = ParseString(reader.ReadChars(4));
                _xlsData[xlsName][index]["set"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][index]["lvl"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][index]["lvl req"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][index]["rarity"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][index]["cost mult"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][index]["cost add"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][index]["chrtransform"] = reader.ReadByte().ToString();
                _xlsData[xlsName][index]["invtransform"] = reader.ReadByte().ToString();
                _xlsData[xlsName][index]["flippyfile"] = ParseString(reader.ReadChars(32));
                _xlsData[xlsName][index]["invfile"] = ParseString(reader.ReadChars(32));
                reader.ReadUInt32(); // drop + use sounds
                _xlsData[xlsName][index]["dropsfxframe"] = reader.ReadByte().ToString();
                _xlsData[xlsName][index]["add func"] = reader.ReadByte().ToString();
                for (int prop = 1; prop < 10; prop++) {
                    _xlsData[xlsName][index]["prop" + prop.ToString()] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][index]["par" + prop.ToString()] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][index]["min" + prop.ToString()] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][index]["max" + prop.ToString()] = reader.ReadInt32().ToString();
                }
                for (int aprop = 1; aprop < 6; aprop++) {
                    _xlsData[xlsName][index]["aprop" + aprop.ToString() + "a"] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][index]["apar" + aprop.ToString() + "a"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][index]["amin" + aprop.ToString() + "a"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][index]["amax" + aprop.ToString() + "a"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][index]["aprop" + aprop.ToString() + "b"] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][index]["apar" + aprop.ToString() + "b"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][index]["amin" + aprop.ToString() + "b"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][index]["amax" + aprop.ToString() + "b"] = reader.ReadInt32().ToString();
                }
                if (D2Database.IsD2R) _xlsData[xlsName][index]["unknown0"] = reader.ReadUInt32().ToString();
                Console.WriteLine(xlsName + "[" + index + "]----" + _xlsData[xlsName][index]["code"]);
            }
        }
        /// <summary>
        /// Reads one affix file into its own table (AUTOMAGIC, MAGICPREFIX or MAGICSUFFIX),
        /// replacing any earlier table of that name. Row keys start at "1": the first record is
        /// stored as "1", the second as "2". A lookup by 0-based row position must therefore add
        /// one. Each affix carries up to three modifiers, seven included and five excluded item
        /// type indexes, all kept as raw numbers.
        /// </summary>
        void ParseMagicAffixes(BinaryReader reader, string xlsName) {                                   /// MAGICPREFIX.TXT, MAGICSUFFIX.TXT and AUTOMAGIC.TXT
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                string id = (item + 1).ToString();
                _xlsData[xlsName][id] = new Dictionary<string, string>(_comparer);
                _xlsData[xlsName][id]["code"] = ParseString(reader.ReadChars(32));
                reader.ReadUInt16();
                _xlsData[xlsName][id]["version"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["mod1code"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["mod1param"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["mod1min"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][id]["mod1max"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][id]["mod2code"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["mod2param"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["mod2min"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][id]["mod2max"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][id]["mod3code"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["mod3param"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["mod3min"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][id]["mod3max"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][id]["spawnable"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["transformcolor"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["level"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["group"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["maxlevel"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["rare"] = reader.ReadByte().ToString();
                _xlsData[xlsName][id]["levelreq"] = reader.ReadByte().ToString();
                _xlsData[xlsName][id]["classspecific"] = reader.ReadByte().ToString();
                reader.ReadUInt16();
                reader.ReadByte();
                _xlsData[xlsName][id]["itype1"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["itype2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["itype3"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["itype4"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["itype5"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["itype6"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["itype7"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["etype1"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["etype2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["etype3"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["etype4"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["etype5"] = reader.ReadUInt16().ToString();
                // Classic records store frequency in 4 bytes plus 2 skipped bytes, D2R records in
                // only 2 bytes. D2R rows are therefore 4 bytes shorter from here on, and there is
                // no seek to correct a mismatch.
                if (!D2Database.IsD2R) {
                    _xlsData[xlsName][id]["frequency"] = reader.ReadUInt32().ToString();
                    reader.ReadUInt16();
                } else _xlsData[xlsName][id]["frequency"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][id]["multiply"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][id]["add"] = reader.ReadUInt32().ToString();
                Console.WriteLine(xlsName + "[" + id + "]----" + _xlsData[xlsName][id]["code"]);
            }
        }
        /// <summary>
        /// Builds QUALITYITEMS keyed by row position. Ten applicability bytes (armor through belt)
        /// are followed by 2 skipped bytes and two modifiers of four UInt32 fields. That is 44
        /// bytes per record, read without seeking.
        /// </summary>
        void ParseQualityItems(BinaryReader reader, string xlsName) {                                /// QUALITYITEMS.TXT
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int armorType = 0; armorType < count; armorType++) {
                string armorTypeString = armorType.ToString();
                _xlsData[xlsName][armorTypeString] = new Dictionary<string, string>(_comparer);
                _xlsData[xlsName][armorTypeString]["armor"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["weapon"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["shield"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["scepter"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["wand"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["staff"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["bow"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["boots"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["gloves"] = reader.ReadByte().ToString();
                _xlsData[xlsName][armorTypeString]["belt"] = reader.ReadByte().ToString();
                reader.ReadUInt16();
                _xlsData[xlsName][armorTypeString]["mod1code"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][armorTypeString]["mod1param"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][armorTypeString]["mod1min"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][armorTypeString]["mod1max"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][armorTypeString]["mod2code"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][armorTypeString]["mod2param"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][armorTypeString]["mod2min"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][armorTypeString]["mod2max"] = reader.ReadUInt32().ToString();
                Console.WriteLine(xlsName + "[" + armorTypeString + "]----" + armorTypeString);
            }
        }
        /// <summary>
        /// Appends rare name parts to the shared RAREAFFIX table, creating it only if absent. Keys
        /// continue from the rows already present, so the call order in GetXLS matters. Suffixes
        /// are read first and take keys 1 to S; prefixes then take S+1 onward. Example: with 10
        /// suffixes, the first prefix is stored as "11". Only the 32-character name is kept, as
        /// code.
        /// </summary>
        void ParseRareAffixes(BinaryReader reader, string xlsName) {                                    /// RAREPREFIX.TXT and RARESUFFIX.TXT
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            // Number of rows already in the table before this file, used as the offset for the new
            // keys.
            int prevCnt = _xlsData[xlsName].Count();
            for (int item = 0; item < count; item++) {
                string id = (prevCnt + item + 1).ToString();
                _xlsData[xlsName][id] = new Dictionary<string, string>(_comparer);
                // 38 leading characters and, after the name, 2 trailing bytes are skipped. Each
                // record is read as 72 bytes in total.
                reader.ReadChars(38);
                _xlsData[xlsName][id]["code"] = ParseString(reader.ReadChars(32));
                reader.ReadUInt16();
                Console.WriteLine(xlsName + "[" + id + "]----" + _xlsData[xlsName][id]["code"]);
            }
        }
        /// <summary>
        /// Builds ITEMSTATCOST keyed by the stat id read from each record, and also stores that id
        /// as the id column. Classic records carry a divide field that D2R records lack; D2R
        /// records end with an extra advdisplay field. Records are read straight through with no
        /// seek, so fixed skips such as the 226-character block must add up exactly to each
        /// record's length.
        /// </summary>
        void ParseItemStatCosts(BinaryReader reader, string xlsName) {                   /// ItemStatCost.txt
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            long rectSize = ((reader.BaseStream.Length - 4) / count);
            for (int stat = 0; stat < count; stat++) {
                string statIndex = reader.ReadInt16().ToString();
                _xlsData[xlsName][statIndex] = new Dictionary<string, string>(_comparer);
                _xlsData[xlsName][statIndex]["id"] = statIndex;
                reader.ReadInt16(); //all 0 "write bit"
                // Read into a local only to advance past its two bytes.
                ushort save = reader.ReadUInt16();
                reader.ReadInt16(); //same crap
                _xlsData[xlsName][statIndex]["send bits"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["send param bits"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["csvbits"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["csvparam"] = reader.ReadByte().ToString();
                if (!D2Database.IsD2R) _xlsData[xlsName][statIndex]["divide"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][statIndex]["multiply"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][statIndex]["add"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][statIndex]["valshift"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["save bits"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["1.09-save bits"] = reader.ReadByte().ToString();
                reader.ReadByte();//alignment
                _xlsData[xlsName][statIndex]["save add"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][statIndex]["1.09-save add"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][statIndex]["save param bits"] = reader.ReadUInt32().ToString();
                reader.ReadInt32();//blank
                _xlsData[xlsName][statIndex]["minaccr"] = reader.ReadUInt32().ToString();
                _xlsData[xlsName][statIndex]["encode"] = reader.ReadByte().ToString();
                reader.ReadByte(); //another alignment
                _xlsData[xlsName][statIndex]["maxstat"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["descpriority"] = reader.ReadUInt16().ToString(); //"DescPriority" 0 (if empty string) or 100 (otherwise)
                _xlsData[xlsName][statIndex]["descfunc"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["descval"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["descstrpos"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["descstrneg"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["descstr2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["dgrp"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["dgrpfunc"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["dgrpval"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["dgrpstrpos"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["dgrpstrneg"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["dgrpstr2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["itemevent1"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["itemevent2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["itemeventfunc1"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["itemeventfunc2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["keepzero"] = reader.ReadByte().ToString();
                reader.ReadInt16();//yet another alignment
                reader.ReadByte();
                _xlsData[xlsName][statIndex]["op"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["op param"] = reader.ReadByte().ToString();
                _xlsData[xlsName][statIndex]["op base"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["op stat1"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["op stat2"] = reader.ReadUInt16().ToString();
                _xlsData[xlsName][statIndex]["op stat3"] = reader.ReadUInt16().ToString();
                reader.ReadChars(226); // hash
                _xlsData[xlsName][statIndex]["stuff"] = reader.ReadUInt32().ToString();
                if (D2Database.IsD2R) _xlsData[xlsName][statIndex]["advdisplay"] = reader.ReadUInt32().ToString();
                // These two checks only write a console marker when particular ids are reached;
                // they change no data.
                if (_xlsData[xlsName][statIndex]["id"] == "386") Console.WriteLine("just did 386");
                if (_xlsData[xlsName][statIndex]["id"] == "389") Console.WriteLine("just did 389");
                Console.WriteLine(xlsName + "[" + statIndex + "]----" + _xlsData[xlsName][statIndex]["id"]);
            }
        }
        /// <summary>
        /// Appends unique item records to UNIQUEITEMS keyed by row position. Rows with an empty
        /// code field are read but not stored, so the keys have gaps where those rows sit, yet
        /// every stored key still equals the record's position in the file. Each row is built in a
        /// local dictionary first, so a dropped row leaves no partial entry behind.
        /// </summary>
        void ParseUniqueItems(BinaryReader reader, string xlsName) {                                 /// UNIQUEITEMS.TXT
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int unique = 0; unique < count; unique++) {
                long pos = reader.BaseStream.Position;
                string index = unique.ToString();
                Dictionary<string, string> _data = new Dictionary<string, string>(_comparer);
                reader.ReadUInt16(); // id
                _data["name"] = ParseString(reader.ReadChars(32));
                reader.ReadUInt16(); // tbl index
                _data["version"] = reader.ReadUInt16().ToString();
                reader.ReadUInt16(); // alignment
                _data["code"] = ParseString(reader.ReadChars(4));
                // Convert.ToString(b, 2) gives the binary digits most significant first; after
                // padding to 8, index 7 is the lowest bit. Example: flag byte 5 gives "00000101",
                // so enabled becomes "1".
                string enabled = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                _data["enabled"] = enabled.Substring(7, 1);
                reader.ReadUInt16(); // rest of flags
                reader.ReadByte(); // rest of flags
                _data["rarity"] = reader.ReadUInt16().ToString(); //"HardWeightOverride"
                reader.ReadUInt16(); // carry1
                _data["lvl"] = reader.ReadUInt16().ToString();
                _data["lvl req"] = reader.ReadUInt16().ToString();
                _data["chrtransform"] = reader.ReadByte().ToString();
                _data["invtransform"] = reader.ReadByte().ToString();
                _data["flippyfile"] = ParseString(reader.ReadChars(32));
                _data["invfile"] = ParseString(reader.ReadChars(32));
                reader.ReadUInt16(); // not used but maybe something uninitialized
                _data["cost mult"] = reader.ReadUInt32().ToString();
                _data["cost add"] = reader.ReadUInt32().ToString();
                _data["dropsound"] = reader.ReadUInt16().ToString();
                _data["usesound"] = reader.ReadUInt16().ToString();
                _data["dropsfxframe"] = reader.ReadByte().ToString(); //"DropSfxFrame"
                reader.ReadUInt16(); // hash offset
                reader.ReadByte(); // both prop and stat hash offset are not aligned
                // Twelve properties, stored as prop1, par1, min1 and max1 through prop12 to max12.
                for (int prop = 0; prop < 12; prop++) {
                    _data["prop" + (prop + 1).ToString()] = reader.ReadUInt32().ToString();
                    _data["par" + (prop + 1).ToString()] = reader.ReadInt32().ToString();
                    _data["min" + (prop + 1).ToString()] = reader.ReadInt32().ToString();
                    _data["max" + (prop + 1).ToString()] = reader.ReadInt32().ToString();
                }
                if (D2Database.IsD2R) _data["unknown0"] = reader.ReadUInt32().ToString(); //"special stats count"
                // Seeks to the next record, so trailing bytes after the properties, which differ
                // between editions, are skipped whatever their size.
                reader.BaseStream.Position = pos + rectSize;
                if (_data["code"] != "")
                    _xlsData[xlsName][index] = _data;
                Console.WriteLine(xlsName + "[" + index + "]---->>" + _data["name"]);
            }
        }
        /// <summary>
        /// Builds GEMS keyed by item code instead of by row. Each record holds a number used as a
        /// position in the AMW table; ElementAt turns it into that item's code, which becomes both
        /// the row key and the code column. This relies on AMW enumerating entries in insertion
        /// order (Armor, then Weapons, then Misc rows, as GetXLS parses them). A number beyond the
        /// size of AMW throws. Two gems that map to one code leave only the later one.
        /// </summary>
        void ParseGems(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                Dictionary<string, string> _data = new Dictionary<string, string>(_comparer);
                _data["name"] = ParseString(reader.ReadChars(32));
                _data["letter"] = ParseString(reader.ReadChars(8));
                uint code = reader.ReadUInt32(); //don't know how... but there is gemIndex in the middle of AMW.txt
                reader.ReadUInt16(); //verification and alignment
                _data["nummods"] = reader.ReadByte().ToString();
                _data["transform"] = reader.ReadByte().ToString();
                // Each gem has three slot types (weapon, helm, shield) with three modifiers each.
                // This gives keys from weaponmod1code to shieldmod3max, 144 bytes per gem for this
                // block.
                string[] types = new string[] { "weapon", "helm", "shield" };
                string key;
                for (uint j = 0; j < 3; j++) {
                    for (uint i = 1; i < 4; i++) {
                        _data[types[j] + "mod" + i.ToString() + "code"] = reader.ReadUInt32().ToString();
                        _data[types[j] + "mod" + i.ToString() + "param"] = reader.ReadUInt32().ToString();
                        _data[types[j] + "mod" + i.ToString() + "min"] = reader.ReadInt32().ToString();
                        _data[types[j] + "mod" + i.ToString() + "max"] = reader.ReadInt32().ToString();
                    }
                }
                // GetXLS loads AMW on the first gem if it is not yet cached; later calls return
                // the cached table.
                key = GetXLS("AMW").ElementAt((int)code).Key;
                _xlsData[xlsName][key] = _data;
                _xlsData[xlsName][key]["code"] = key;
            }
        }
        /// <summary>
        /// Builds CHARSTATS keyed by row position. The 32-character name is skipped, and the
        /// 16-character class name is kept as class. Ten starting items follow, each a code, a
        /// location byte and a count byte, then 2 skipped bytes. D2R records have two extra bytes
        /// after statperlevel and ten extra characters at the end, read only so the next row starts
        /// in the right place, since there is no seek.
        /// </summary>
        void ParseCharStats(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                Dictionary<string, string> data = new Dictionary<string, string>(_comparer);
                reader.ReadChars(32); //  name
                string className = ParseString(reader.ReadChars(16));
                data["class"] = className;
                data["str"] = reader.ReadByte().ToString();
                data["dex"] = reader.ReadByte().ToString();
                data["int"] = reader.ReadByte().ToString();
                data["vit"] = reader.ReadByte().ToString();
                data["stamina"] = reader.ReadByte().ToString();
                data["hpadd"] = reader.ReadByte().ToString();
                data["percentstr"] = reader.ReadByte().ToString();
                data["percentint"] = reader.ReadByte().ToString();
                data["percentdex"] = reader.ReadByte().ToString();
                data["percentvit"] = reader.ReadByte().ToString();
                data["manaregen"] = reader.ReadUInt16().ToString();
                data["tohitfactor"] = reader.ReadInt32().ToString();
                data["walkvelocity"] = reader.ReadByte().ToString();
                data["runvelocity"] = reader.ReadByte().ToString();
                data["rundrain"] = reader.ReadByte().ToString();
                data["lifeperlevel"] = reader.ReadByte().ToString();
                data["staminaperlevel"] = reader.ReadByte().ToString();
                data["manaperlevel"] = reader.ReadByte().ToString();
                data["lifepervitality"] = reader.ReadByte().ToString();
                data["staminapervitality"] = reader.ReadByte().ToString();
                data["manapermagic"] = reader.ReadByte().ToString();
                data["blockfactor"] = reader.ReadByte().ToString();
                reader.ReadUInt16();
                data["basewclass"] = ParseString(reader.ReadChars(4));
                data["statperlevel"] = reader.ReadUInt16().ToString();
                if (D2Database.IsD2R) reader.ReadUInt16();
                data["strallSkills"] = reader.ReadUInt16().ToString();
                data["strskilltab1"] = reader.ReadUInt16().ToString();
                data["strskilltab2"] = reader.ReadUInt16().ToString();
                data["strskilltab3"] = reader.ReadUInt16().ToString();
                data["strclassonly"] = reader.ReadUInt16().ToString();
                for (int itemN = 0; itemN < 10; itemN++) {
                    data["item" + (itemN + 1).ToString()] = ParseString(reader.ReadChars(4));
                    data["item" + (itemN + 1).ToString() + "loc"] = reader.ReadByte().ToString();
                    data["item" + (itemN + 1).ToString() + "count"] = reader.ReadByte().ToString();
                    reader.ReadUInt16();
                }
                data["startskill"] = reader.ReadUInt16().ToString();
                for (int skillN = 0; skillN < 10; skillN++)
                    data["skill " + (skillN + 1).ToString()] = reader.ReadUInt16().ToString();
                reader.ReadUInt16();
                if (D2Database.IsD2R) reader.ReadChars(10);
                _xlsData[xlsName][item.ToString()] = data;
            }
        }
        /// <summary>
        /// Builds PROPERTIES keyed by the index read from each record, which is also stored as
        /// code. Each record has seven entries spread over four parallel arrays (set bytes, val
        /// words, func bytes, stat words), and each byte array is padded by one byte. With the
        /// index, that is 46 bytes in all. The loops store them as set1 to set7, val1 to val7,
        /// func1 to func7 and stat1 to stat7.
        /// </summary>
        void ParseProperties(BinaryReader reader, string xlsName) {
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int prop = 0; prop < count; prop++) {
                string propIndex = reader.ReadUInt16().ToString();
                _xlsData[xlsName][propIndex] = new Dictionary<string, string>(_comparer);
                _xlsData[xlsName][propIndex]["code"] = propIndex;
                for (int i = 0; i < 7; i++) _xlsData[xlsName][propIndex]["set" + (i + 1).ToString()] = reader.ReadByte().ToString();
                //7 bytes func set for properties
                reader.ReadByte(); //dword alignment
                for (int i = 0; i < 7; i++) _xlsData[xlsName][propIndex]["val" + (i + 1).ToString()] = reader.ReadUInt16().ToString();
                //14 bytes func val for properties
                for (int i = 0; i < 7; i++) _xlsData[xlsName][propIndex]["func" + (i + 1).ToString()] = reader.ReadByte().ToString();
                //7 bytes func functions for properties
                reader.ReadByte(); //alignment
                for (int i = 0; i < 7; i++) _xlsData[xlsName][propIndex]["stat" + (i + 1).ToString()] = reader.ReadUInt16().ToString();
                //14 bytes func stat1...stat7 for properties
                Console.WriteLine(xlsName + "[" + propIndex + "]----" + _xlsData[xlsName][propIndex]["code"]);
            }
        }
        /// <summary>
        /// Builds SKILLS keyed by the id read from each record. D2R records are read only in part
        /// (skill name, charclass and skilldesc), with the gaps skipped by fixed counts. Classic
        /// records decode five flag bytes into single-digit columns and a run of numeric fields
        /// before skilldesc. Both paths end by skipping the rest of the record, since there is no
        /// seek.
        /// </summary>
        void ParseSkills(BinaryReader reader, string xlsName) {
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int skill = 0; skill < count; skill++) {
                string skillIndex = reader.ReadUInt16().ToString();
                _xlsData[xlsName][skillIndex] = new Dictionary<string, string>(_comparer);
                _xlsData[xlsName][skillIndex]["id"] = skillIndex;
                if (D2Database.IsD2R) {
                    _xlsData[xlsName][skillIndex]["skill"] = ParseString(reader.ReadChars(32));
                    reader.ReadBytes(10);
                    _xlsData[xlsName][skillIndex]["charclass"] = reader.ReadInt32().ToString();
                    // Two D2R record sizes are handled: with 692-byte records skilldesc is a
                    // UInt32, otherwise a UInt16. Reads up to skilldesc consume 2 + 32 + 10 + 4 +
                    // 468 = 516 bytes. The trailing skip is therefore rectSize minus 520 here (172
                    // bytes for a 692-byte record) and rectSize minus 518 in the other branch.
                    if (rectSize == 692) {
                        reader.ReadBytes(468);
                        _xlsData[xlsName][skillIndex]["skilldesc"] = reader.ReadUInt32().ToString();
                        reader.ReadChars(rectSize - 468 - 52);
                        Console.WriteLine(count.ToString() + " " + rectSize.ToString() + "  testing row count " + (skill + 1).ToString());
                    } else {
                        reader.ReadBytes(468);
                        _xlsData[xlsName][skillIndex]["skilldesc"] = reader.ReadUInt16().ToString();
                        reader.ReadChars(rectSize - 468 - 50);
                        Console.WriteLine(count.ToString() + " " + rectSize.ToString() + "  testing row count " + skill.ToString());
                    }
                } else {
                    string flags;
                    reader.ReadUInt16(); 
                    // Each flag byte is expanded to 8 binary digits, most significant first, so
                    // Substring(7, 1) is the lowest bit. Example: a byte of 3 gives "00000011",
                    // which sets decquant and lob to "1" and the other six to "0".
                    flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                    _xlsData[xlsName][skillIndex]["decquant"] = flags.Substring(7, 1);
                    _xlsData[xlsName][skillIndex]["lob"] = flags.Substring(6, 1);
                    _xlsData[xlsName][skillIndex]["progressive"] = flags.Substring(5, 1);
                    _xlsData[xlsName][skillIndex]["finishing"] = flags.Substring(4, 1);
                    _xlsData[xlsName][skillIndex]["passive"] = flags.Substring(3, 1);
                    _xlsData[xlsName][skillIndex]["aura"] = flags.Substring(2, 1);
                    _xlsData[xlsName][skillIndex]["periodic"] = flags.Substring(1, 1);
                    _xlsData[xlsName][skillIndex]["prgstack"] = flags.Substring(0, 1);
                    flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                    _xlsData[xlsName][skillIndex]["intown"] = flags.Substring(7, 1);
                    _xlsData[xlsName][skillIndex]["kick"] = flags.Substring(6, 1);
                    _xlsData[xlsName][skillIndex]["ingame"] = flags.Substring(5, 1);
                    _xlsData[xlsName][skillIndex]["repeat"] = flags.Substring(4, 1);
                    _xlsData[xlsName][skillIndex]["stsuccessonly"] = flags.Substring(3, 1);
                    _xlsData[xlsName][skillIndex]["stsounddelay"] = flags.Substring(2, 1);
                    _xlsData[xlsName][skillIndex]["weaponsnd"] = flags.Substring(1, 1);
                    _xlsData[xlsName][skillIndex]["immediate"] = flags.Substring(0, 1);
                    flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                    _xlsData[xlsName][skillIndex]["noammo"] = flags.Substring(7, 1);
                    _xlsData[xlsName][skillIndex]["enhanceable"] = flags.Substring(6, 1);
                    _xlsData[xlsName][skillIndex]["durability"] = flags.Substring(5, 1);
                    _xlsData[xlsName][skillIndex]["useattackrate"] = flags.Substring(4, 1);
                    _xlsData[xlsName][skillIndex]["targetableonly"] = flags.Substring(3, 1);
                    _xlsData[xlsName][skillIndex]["searchenemyxy"] = flags.Substring(2, 1);
                    _xlsData[xlsName][skillIndex]["searchenemynear"] = flags.Substring(1, 1);
                    _xlsData[xlsName][skillIndex]["searchopenxy"] = flags.Substring(0, 1);
                    flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                    _xlsData[xlsName][skillIndex]["targetcorpse"] = flags.Substring(7, 1);
                    _xlsData[xlsName][skillIndex]["targetpet"] = flags.Substring(6, 1);
                    _xlsData[xlsName][skillIndex]["targetally"] = flags.Substring(5, 1);
                    _xlsData[xlsName][skillIndex]["targetitem"] = flags.Substring(4, 1);
                    _xlsData[xlsName][skillIndex]["attacknomana"] = flags.Substring(3, 1);
                    _xlsData[xlsName][skillIndex]["itemtgtdo"] = flags.Substring(2, 1);
                    _xlsData[xlsName][skillIndex]["leftskill"] = flags.Substring(1, 1);
                    _xlsData[xlsName][skillIndex]["interrupt"] = flags.Substring(0, 1);
                    // The fifth flag byte maps only seven flags; its highest bit (index 0) is not
                    // stored.
                    flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                    _xlsData[xlsName][skillIndex]["tgtplacecheck"] = flags.Substring(7, 1);
                    _xlsData[xlsName][skillIndex]["itemcheckstart"] = flags.Substring(6, 1);
                    _xlsData[xlsName][skillIndex]["itemcltcheckstart"] = flags.Substring(5, 1);
                    _xlsData[xlsName][skillIndex]["general"] = flags.Substring(4, 1);
                    _xlsData[xlsName][skillIndex]["scroll"] = flags.Substring(3, 1);
                    _xlsData[xlsName][skillIndex]["usemanaondo"] = flags.Substring(2, 1);
                    _xlsData[xlsName][skillIndex]["warp"] = flags.Substring(1, 1);
                    reader.ReadByte();
                    reader.ReadUInt16(); //dword alignment
                    _xlsData[xlsName][skillIndex]["charclass"] = reader.ReadInt32().ToString();
                    _xlsData[xlsName][skillIndex]["anim"] = reader.ReadByte().ToString();
                    _xlsData[xlsName][skillIndex]["monanim"] = reader.ReadByte().ToString();
                    _xlsData[xlsName][skillIndex]["seqtrans"] = reader.ReadByte().ToString();
                    _xlsData[xlsName][skillIndex]["seqnum"] = reader.ReadByte().ToString();
                    _xlsData[xlsName][skillIndex]["range"] = reader.ReadByte().ToString();
                    _xlsData[xlsName][skillIndex]["selectproc"] = reader.ReadByte().ToString();
                    _xlsData[xlsName][skillIndex]["seqinput"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["itypea1"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["itypea2"] = reader.ReadUInt16().ToString();
                    reader.ReadUInt16(); //dword alignment
                    _xlsData[xlsName][skillIndex]["itypeb1"] = reader.ReadUInt16().ToString();
                    reader.ReadUInt32(); //..still dw alignment; due to itypeb being single
                    _xlsData[xlsName][skillIndex]["etypea1"] = reader.ReadUInt16().ToString();
                    reader.ReadUInt16(); //dword alignment
                    reader.ReadUInt32(); //great, the next ones are single again.. 
                    _xlsData[xlsName][skillIndex]["srvstfunc"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvdofunc"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvprgfunc1"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvprgfunc2"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvprgfunc3"] = reader.ReadUInt16().ToString();
                    reader.ReadUInt16(); //alignment
                    _xlsData[xlsName][skillIndex]["prgcalc1"] = reader.ReadUInt32().ToString();     //<-------------------------342 bytes here--
                    _xlsData[xlsName][skillIndex]["prgcalc2"] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][skillIndex]["prgcalc3"] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][skillIndex]["prgdam"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvmissile"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvmissilea"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvmissileb"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvmissilec"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["srvoverlay"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["aurafilter"] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][skillIndex]["aurastat1"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["aurastat2"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["aurastat3"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["aurastat4"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["aurastat5"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["aurastat6"] = reader.ReadUInt16().ToString();
                    _xlsData[xlsName][skillIndex]["auralencalc"] = reader.ReadUInt32().ToString();
                    _xlsData[xlsName][skillIndex]["aurarangecalc"] = reader.ReadUInt32().ToString();
                    // Skipped block before skilldesc. Counting every read in this branch,
                    // skilldesc ends 408 bytes into the record. That is the 342 + 66 subtracted by
                    // the final skip, which leaves the stream at the next record.
                    reader.ReadChars(300);
                    _xlsData[xlsName][skillIndex]["skilldesc"] = reader.ReadUInt32().ToString();
                    reader.ReadChars(rectSize - 342 - 66);
                }
            }
        }
        /// <summary>
        /// Builds SKILLDESC keyed by the id in each record. The id is also stored under skilldesc,
        /// the same column name that SKILLS uses for its value. Only the first 10 bytes (id, six
        /// layout bytes and the name string index) are decoded; the rest of each record is skipped
        /// as rectSize minus 10.
        /// </summary>
        void ParseSkillDesc(BinaryReader reader, string xlsName) {
            _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int skill = 0; skill < count; skill++) {
                string skillIndex = reader.ReadUInt16().ToString();
                _xlsData[xlsName][skillIndex] = new Dictionary<string, string>(_comparer);
                _xlsData[xlsName][skillIndex]["skilldesc"] = skillIndex;
                _xlsData[xlsName][skillIndex]["skillpage"] = reader.ReadByte().ToString();
                _xlsData[xlsName][skillIndex]["skillrow"] = reader.ReadByte().ToString();
                _xlsData[xlsName][skillIndex]["skillcolumn"] = reader.ReadByte().ToString();
                _xlsData[xlsName][skillIndex]["listrow"] = reader.ReadByte().ToString();
                _xlsData[xlsName][skillIndex]["listpool"] = reader.ReadByte().ToString();
                _xlsData[xlsName][skillIndex]["iconcel"] = reader.ReadByte().ToString();
                _xlsData[xlsName][skillIndex]["str name"] = reader.ReadUInt16().ToString();
                reader.ReadBytes(rectSize - 10); 
            }
        }
        /// <summary>
        /// Builds RUNES keyed by row position. Item types and runes are stored both as raw indexes
        /// and as resolved codes. itype indexes go through ITEMTYPES and rune indexes through AMW,
        /// each by position with ElementAt, so both depend on those tables' insertion order.
        /// ITEMTYPES, AMW and GEMS are loaded through GetXLS before the loop. Each row ends with a
        /// seek to the next record, so bytes after the seven t1 properties are skipped.
        /// </summary>
        void ParseRunes(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            var itemTypes = GetXLS("ITEMTYPES");
            var AMWs = GetXLS("AMW");
            var gems = GetXLS("GEMS");
            for (int rune = 0; rune < count; rune++) {
                long pos = reader.BaseStream.Position;
                Dictionary<string, string> data = new Dictionary<string, string>(_comparer);

                data["name"] = ParseString(reader.ReadChars(64));
                // Classic records hold a 64-character rune name. D2R records hold two UInt16
                // fields there instead, so D2R rows have no rune name column.
                if (!D2Database.IsD2R) {
                    data["rune name"] = ParseString(reader.ReadChars(64));
                } else {
                    reader.ReadUInt16(); //uprunename and uprunename2
                    reader.ReadUInt16(); //alignment
                }
                data["complete"] = reader.ReadByte().ToString();
                data["server"] = reader.ReadByte().ToString();
                reader.ReadUInt32();
                uint _item;
                for (uint i = 1; i < 7; i++) {
                    _item = reader.ReadUInt16();
                    data["itype" + i.ToString() + "index"] = _item.ToString();
                    data["itype" + i.ToString()] = itemTypes.Values.ElementAt((int)_item)["code"];
                }
                for (uint i = 1; i < 4; i++) data["etype" + i.ToString()] = reader.ReadUInt16().ToString();
                // A rune index of -1 marks an empty slot: its index column is stored, but no rune
                // column is written and it is left out of the list.
                for (uint i = 1; i < 7; i++) {
                    int _rune = reader.ReadInt32();
                    data["rune" + i.ToString() + "index"] = _rune.ToString();
                    if (_rune == -1) continue;
                    string runeCode = AMWs.Values.ElementAt(_rune)["code"];
                    data["rune" + i.ToString()] = runeCode;
                    // runenumslist starts empty at the first real rune. Because the row dictionary
                    // ignores case, the check and the assignment refer to the same key. Later
                    // runes are joined with " + ", so runes coded A and B give "A + B".
                    if (!data.ContainsKey("runeNumslist")) data["runenumslist"] = "";
                    data["runenumslist"] += (data["runenumslist"] != "" ? " + " : "") + runeCode;
                }
                for (uint i = 1; i < 8; i++) {
                    data["t1code" + i.ToString()] = reader.ReadUInt32().ToString();
                    data["t1param" + i.ToString()] = reader.ReadUInt32().ToString();
                    data["t1min" + i.ToString()] = reader.ReadInt32().ToString();
                    data["t1max" + i.ToString()] = reader.ReadInt32().ToString();
                }
                reader.BaseStream.Position = pos + rectSize;
                _xlsData[xlsName][rune.ToString()] = data;
            }
        }
        /// <summary>
        /// Builds MONSTATS keyed by the signed id read from each record, also kept as Id. Four flag
        /// bytes become single-digit columns, most significant bit first, and only five bits of the
        /// last byte are stored. Difficulty variants share a base column name with (N) or (H)
        /// appended. D2R records add a 48-character idstr after the id.
        /// </summary>
        void ParseMonStats(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                Dictionary<string, string> data = new Dictionary<string, string>(_comparer);
                // The id becomes the row key, so a record whose id repeats an earlier one replaces
                // it.
                string dataIndex = reader.ReadInt16().ToString();
                data["Id"] = dataIndex;
                if (D2Database.IsD2R) data["idstr"] = ParseString(reader.ReadChars(48));
                data["BaseId"] = reader.ReadInt16().ToString();
                data["NextInClass"] = reader.ReadInt16().ToString();
                data["NameStr"] = reader.ReadUInt16().ToString();
                data["DescStr"] = reader.ReadUInt16().ToString();
                reader.ReadInt16();
                string flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                data["isSpawn"] = flags[7].ToString();
                data["isMelee"] = flags[6].ToString();
                data["noRatio"] = flags[5].ToString();
                data["opendoors"] = flags[4].ToString();
                data["SetBoss"] = flags[3].ToString();
                data["BossXfer"] = flags[2].ToString();
                data["boss"] = flags[1].ToString();
                data["primeevil"] = flags[0].ToString();
                flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                data["npc"] = flags[7].ToString();
                data["interact"] = flags[6].ToString();
                data["inTown"] = flags[5].ToString();
                data["lUndead"] = flags[4].ToString();
                data["hUndead"] = flags[3].ToString();
                data["demon"] = flags[2].ToString();
                data["flying"] = flags[1].ToString();
                data["killable"] = flags[0].ToString();
                flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                data["switchai"] = flags[7].ToString();
                data["nomultishot"] = flags[6].ToString();
                data["neverCount"] = flags[5].ToString();
                data["petIgnore"] = flags[4].ToString();
                data["deathDmg"] = flags[3].ToString();
                data["genericSpawn"] = flags[2].ToString();
                data["zoo"] = flags[1].ToString();
                data["placespawn"] = flags[0].ToString();
                flags = System.Convert.ToString(reader.ReadByte(), 2).PadLeft(8, '0');
                data["inventory"] = flags[4].ToString();
                data["enabled"] = flags[3].ToString();
                data["NoShldBlock"] = flags[2].ToString();
                data["noAura"] = flags[1].ToString();
                data["rangedtype"] = flags[0].ToString();
                data["Code"] = ParseString(reader.ReadChars(4));
                data["MonSound"] = reader.ReadInt16().ToString();
                data["UMonSound"] = reader.ReadInt16().ToString();
                data["MonStatsEx"] = reader.ReadInt16().ToString();
                data["MonProp"] = reader.ReadInt16().ToString();
                data["MonType"] = reader.ReadInt16().ToString();
                data["AI"] = reader.ReadInt16().ToString();
                data["spawn"] = reader.ReadInt16().ToString();
                data["spawnx"] = reader.ReadSByte().ToString();
                data["spawny"] = reader.ReadSByte().ToString();
                data["spawnmode"] = reader.ReadByte().ToString();
                reader.ReadByte();
                data["minion1"] = reader.ReadInt16().ToString();
                data["minion2"] = reader.ReadInt16().ToString();
                reader.ReadInt16();
                data["PartyMin"] = reader.ReadByte().ToString();
                data["PartyMax"] = reader.ReadByte().ToString();
                data["Rarity"] = reader.ReadByte().ToString();
                data["MinGrp"] = reader.ReadByte().ToString();
                data["MaxGrp"] = reader.ReadByte().ToString();
                data["sparsePopulate"] = reader.ReadByte().ToString();
                data["Velocity"] = reader.ReadInt16().ToString();
                data["Run"] = reader.ReadInt16().ToString();
                reader.ReadInt32();
                data["MissA1"] = reader.ReadInt16().ToString();
                data["MissA2"] = reader.ReadInt16().ToString();
                data["MissS1"] = reader.ReadInt16().ToString();
                data["MissS2"] = reader.ReadInt16().ToString();
                data["MissS3"] = reader.ReadInt16().ToString();
                data["MissS4"] = reader.ReadInt16().ToString();
                data["MissC"] = reader.ReadInt16().ToString();
                data["MissSQ"] = reader.ReadInt16().ToString();
                reader.ReadInt16();
                data["Align"] = reader.ReadByte().ToString();
                data["TransLvl"] = reader.ReadByte().ToString();
                data["threat"] = reader.ReadByte().ToString();
                data["aidel"] = reader.ReadByte().ToString();
                data["aidel(N)"] = reader.ReadByte().ToString();
                data["aidel(H)"] = reader.ReadByte().ToString();
                data["aidist"] = reader.ReadByte().ToString();
                data["aidist(N)"] = reader.ReadByte().ToString();
                data["aidist(H)"] = reader.ReadByte().ToString();
                reader.ReadByte();
                for (int i = 1; i < 9; i++) {
                    data["aip" + i.ToString()] = reader.ReadInt16().ToString();
                    data["aip" + i.ToString() + "(N)"] = reader.ReadInt16().ToString();
                    data["aip" + i.ToString() + "(H)"] = reader.ReadInt16().ToString();
                }
                // Treasure classes are laid out per difficulty: four with no suffix, then four
                // with (N), then four with (H).
                string[] difficulties = new string[] { "", "(N)", "(H)" };
                foreach (string difficulty in difficulties) {
                    data["TreasureClass1" + difficulty] = reader.ReadInt16().ToString();
                    data["TreasureClass2" + difficulty] = reader.ReadInt16().ToString();
                    data["TreasureClass3" + difficulty] = reader.ReadInt16().ToString();
                    data["TreasureClass4" + difficulty] = reader.ReadInt16().ToString();
                }
                data["TCQuestId"] = reader.ReadByte().ToString();
                data["TCQuestCP"] = reader.ReadByte().ToString();
                data["Drain"] = reader.ReadByte().ToString();
                data["Drain(N)"] = reader.ReadByte().ToString();
                data["Drain(H)"] = reader.ReadByte().ToString();
                data["ToBlock"] = reader.ReadByte().ToString();
                data["ToBlock(N)"] = reader.ReadByte().ToString();
                data["ToBlock(H)"] = reader.ReadByte().ToString();
                data["Crit"] = reader.ReadByte().ToString();
                reader.ReadByte();
                data["SkillDamage"] = reader.ReadInt16().ToString();
                data["Level"] = reader.ReadInt16().ToString();
                data["Level(N)"] = reader.ReadInt16().ToString();
                data["Level(H)"] = reader.ReadInt16().ToString();
                // Skips the rest of the record. Classic reads consume 176 bytes up to Level(H),
                // and D2R's extra idstr adds 48, so the skip is rectSize minus that total and the
                // next row starts in place.
                if (D2Database.IsD2R) reader.ReadBytes(rectSize - 176 - 48);
                else reader.ReadBytes(rectSize - 176);
                _xlsData[xlsName][dataIndex] = data;
                Console.WriteLine(xlsName + "[" + dataIndex + "]----" + _xlsData[xlsName][dataIndex]["Id"]);
            }
        }
        /// <summary>
        /// Builds SUPERUNIQUES keyed by the id read from each record. Classic records hold an
        /// EClass byte and two padding fields that D2R records lack. The three level columns do not
        /// come from the file; they are copied from SuperUniquesLevels by row position, so row
        /// order in the file must match that table.
        /// </summary>
        void ParseSuperUniques(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                Dictionary<string, string> data = new Dictionary<string, string>(_comparer);
                string dataIndex = reader.ReadInt16().ToString();
                data["Superunique"] = dataIndex;
                data["Name"] = reader.ReadInt16().ToString();
                data["Class"] = reader.ReadInt32().ToString();
                data["hcIdx"] = reader.ReadInt32().ToString();
                data["Mod1"] = reader.ReadInt32().ToString();
                data["Mod2"] = reader.ReadInt32().ToString();
                data["Mod3"] = reader.ReadInt32().ToString();
                data["MonSound"] = reader.ReadInt32().ToString();
                data["MinGrp"] = reader.ReadInt32().ToString();
                data["MaxGrp"] = reader.ReadInt32().ToString();
                data["AutoPos"] = reader.ReadByte().ToString();
                if (!D2Database.IsD2R) data["EClass"] = reader.ReadByte().ToString();
                data["Stacks"] = reader.ReadByte().ToString();
                data["Replaceable"] = reader.ReadByte().ToString();
                data["Utrans"] = reader.ReadByte().ToString();
                data["Utrans(N)"] = reader.ReadByte().ToString();
                data["Utrans(H)"] = reader.ReadByte().ToString();
                if (!D2Database.IsD2R) reader.ReadByte();
                data["TC"] = reader.ReadInt16().ToString();
                data["TC(N)"] = reader.ReadInt16().ToString();
                data["TC(H)"] = reader.ReadInt16().ToString();
                if (!D2Database.IsD2R) reader.ReadInt16();
                data["level"] = SuperUniquesLevels[item, 0];
                data["level(N)"] = SuperUniquesLevels[item, 1];
                data["level(H)"] = SuperUniquesLevels[item, 2];
                _xlsData[xlsName][dataIndex] = data;
                Console.WriteLine(xlsName + "[" + dataIndex + "]----" + _xlsData[xlsName][dataIndex]["name"]);
            }
        }
        /// <summary>
        /// Reads TREASURECLASSEX keyed by treasure class name, then adds generated classes for base
        /// items. The file part stores item1 to item10 and prob1 to prob10 for every row. The
        /// generated part walks every AMW item and files it under a class named by an item type
        /// code plus a level rounded up to a multiple of 3.
        /// </summary>
        void ParseTreasureClassEx(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                Dictionary<string, string> data = new Dictionary<string, string>(_comparer);
                string dataIndex = ParseString(reader.ReadChars(32));
                data["treasure class"] = dataIndex;
                // D2R records carry 16 extra bytes after the name, skipped here.
                if (D2Database.IsD2R) reader.ReadBytes(16);
                data["picks"] = reader.ReadInt32().ToString();
                data["group"] = reader.ReadInt16().ToString();
                data["level"] = reader.ReadInt16().ToString();
                data["magic"] = reader.ReadInt16().ToString();
                data["rare"] = reader.ReadInt16().ToString();
                data["set"] = reader.ReadInt16().ToString();
                data["unique"] = reader.ReadInt16().ToString();
                reader.ReadInt32();
                data["NoDrop"] = reader.ReadInt32().ToString();
                // Each item slot is a 64-character name. An empty slot becomes an empty string but
                // is still stored, so the slot counts as taken.
                for (int i = 1; i < 11; i++) data["item" + i.ToString()] = ParseString(reader.ReadChars(64));
                for (int i = 1; i < 11; i++) data["prob" + i.ToString()] = reader.ReadInt32().ToString();
                _xlsData[xlsName][dataIndex] = data;
                Console.WriteLine(xlsName + "[" + dataIndex + "]----" + _xlsData[xlsName][dataIndex]["treasure class"]);
            }
            //Creating Base Weapons Treasure classes
            var TC_1_ItemTypes = D2Database.DB.GetList("ITEMTYPES", row => row.Value["TreasureClass"] == "1");
            // The values returned here are used as AMW row keys below, one item per value.
            var AMWTypeCodes = D2Database.DB.GetList("AMW");
            foreach (string itemCode in AMWTypeCodes) {
                var item = D2Database.DB.GetRow("AMW", itemCode);
                string typeIndex = item["typeIndex"];
                int level = 0, rarity = 0;
                // Only types found both in the TreasureClass "1" list and in the list
                // GetFullTypeListIndexes returns for the item's own type index produce entries. An
                // item with no such type is not added anywhere.
                IEnumerable<string> types = TC_1_ItemTypes.Intersect(D2Database.DB.GetFullTypeListIndexes(typeIndex));
                foreach (string type in types) {
                    // level and rarity depend only on the item, so they are set on the first
                    // matching type. level rounds the item level up to a multiple of 3: level 7
                    // gives ((7 + 2) / 3) * 3 = 9, level 9 stays 9, and level 10 gives 12. rarity
                    // comes from the item's own type row, not from the matched type.
                    if (level == 0) {
                        level = ((int.Parse(D2Database.DB.GetRow("AMW", itemCode)["level"]) + 2) / 3) * 3;
                        rarity = int.Parse(D2Database.DB.GetRow("ITEMTYPES", typeIndex)["rarity"]);
                    }
                    // The class name is the matched type's code followed by the level. Items of
                    // that type whose levels round to the same value share one class.
                    string key = D2Database.DB.GetRow("ITEMTYPES", type)["code"] + level.ToString();
                    // A new class gets one pick and zero for all quality and NoDrop columns. A
                    // class already present, including one read from the file, is extended
                    // instead.
                    if (!_xlsData[xlsName].ContainsKey(key)) {
                        Dictionary<string, string> data = new Dictionary<string, string>(_comparer);
                        data["treasure class"] = key;
                        data["picks"] = "1";
                        data["group"] = "0";
                        data["level"] = "0";
                        data["magic"] = "0";
                        data["rare"] = "0";
                        data["set"] = "0";
                        data["unique"] = "0";
                        data["NoDrop"] = "0";

                        _xlsData[xlsName][key] = data;
                    }
                    // The item goes into the first empty item slot from 1 to 50, with its rarity
                    // as the probability. A class read from the file already fills item1 to
                    // item10, so appended items start at item11. When all 50 slots are taken, the
                    // item is not added and nothing reports it.
                    for (int i = 1; i < 51; i++)
                        if (!_xlsData[xlsName][key].ContainsKey("item" + i.ToString())) {
                            _xlsData[xlsName][key]["item" + i.ToString()] = itemCode;
                            _xlsData[xlsName][key]["prob" + i.ToString()] = rarity.ToString();
                            break;
                        }
                }
            }
        }
        /// <summary>
        /// Builds ITEMRATIO keyed by the Uber byte followed by the signed Class Specific byte,
        /// joined as text. Uber 1 and Class Specific 0 give "10"; Uber 0 and Class Specific -1 give
        /// "0-1". Rows with the same pair overwrite each other, so the last one wins. The
        /// hi-quality and normal ratios have no Min field.
        /// </summary>
        void ParseItemRatio(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                Dictionary<string, string> data = new Dictionary<string, string>(_comparer);
                data["Unique"] = reader.ReadUInt32().ToString();
                data["UniqueDivisor"] = reader.ReadUInt32().ToString();
                data["UniqueMin"] = reader.ReadUInt32().ToString();
                data["Rare"] = reader.ReadUInt32().ToString();
                data["RareDivisor"] = reader.ReadUInt32().ToString();
                data["RareMin"] = reader.ReadUInt32().ToString();
                data["Set"] = reader.ReadUInt32().ToString();
                data["SetDivisor"] = reader.ReadUInt32().ToString();
                data["SetMin"] = reader.ReadUInt32().ToString();
                data["Magic"] = reader.ReadUInt32().ToString();
                data["MagicDivisor"] = reader.ReadUInt32().ToString();
                data["MagicMin"] = reader.ReadUInt32().ToString();
                data["HiQuality"] = reader.ReadUInt32().ToString();
                data["HiQualityDivisor"] = reader.ReadUInt32().ToString();
                data["Normal"] = reader.ReadUInt32().ToString();
                data["NormalDivisor"] = reader.ReadUInt32().ToString();
                data["Version"] = reader.ReadUInt16().ToString();
                data["Uber"] = reader.ReadByte().ToString();
                data["Class Specific"] = reader.ReadSByte().ToString();
                _xlsData[xlsName][data["Uber"] + data["Class Specific"]] = data;
                Console.WriteLine(xlsName + "[" + item.ToString() + "]----" + data["Magic"]);
            }
        }
        /// <summary>
        /// Builds LEVELS keyed by the level id. D2R stores the id as a 4-byte value followed by two
        /// skipped bytes; classic stores it in 2 bytes. Classic also has an IsInside byte and a
        /// 160-byte block after EntryFile that D2R lacks, while D2R has one extra byte before
        /// WarpDist. Records are read without a seek, so each edition branch must keep a row's
        /// total reads equal to its size.
        /// </summary>
        void ParseLevels(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                Dictionary<string, string> data = new Dictionary<string, string>(_comparer);
                string ID = "";
                if (D2Database.IsD2R) {
                    ID = reader.ReadInt32().ToString();
                    reader.ReadInt16();
                } else
                    ID = reader.ReadInt16().ToString();
                data["id"] = ID;
                data["Pal"] = reader.ReadByte().ToString();
                data["Act"] = reader.ReadByte().ToString();
                data["Teleport"] = reader.ReadByte().ToString();
                data["Rain"] = reader.ReadByte().ToString();
                data["Mud"] = reader.ReadByte().ToString();
                data["NoPer"] = reader.ReadByte().ToString();
                if (!D2Database.IsD2R) data["IsInside"] = reader.ReadByte().ToString();
                data["DrawEdges"] = reader.ReadByte().ToString();
                reader.ReadUInt16();
                if (D2Database.IsD2R) reader.ReadByte();
                data["WarpDist"] = reader.ReadInt32().ToString();
                data["MonLvl1"] = reader.ReadInt16().ToString();
                data["MonLvl2"] = reader.ReadInt16().ToString();
                data["MonLvl3"] = reader.ReadInt16().ToString();
                data["MonLvl1Ex"] = reader.ReadInt16().ToString();
                data["MonLvl2Ex"] = reader.ReadInt16().ToString();
                data["MonLvl3Ex"] = reader.ReadInt16().ToString();
                data["MonDen"] = reader.ReadInt32().ToString();
                data["MonDen(N)"] = reader.ReadInt32().ToString();
                data["MonDen(H)"] = reader.ReadInt32().ToString();
                data["MonUMin"] = reader.ReadByte().ToString();
                data["MonUMin(N)"] = reader.ReadByte().ToString();
                data["MonUMin(H)"] = reader.ReadByte().ToString();
                data["MonUMax"] = reader.ReadByte().ToString();
                data["MonUMax(N)"] = reader.ReadByte().ToString();
                data["MonUMax(H)"] = reader.ReadByte().ToString();
                data["MonWndr"] = reader.ReadByte().ToString();
                data["MonSpcWalk"] = reader.ReadByte().ToString();
                data["Quest"] = reader.ReadByte().ToString();
                data["rangedspawn"] = reader.ReadByte().ToString();
                data["NumMon"] = reader.ReadInt32().ToString();
                // 25 entries each for mon, nmon and umon, then four cmon and four cpct values, all
                // as signed 16-bit numbers with 1-based column names.
                for (int i = 1; i < 26; i++) data["mon" + i.ToString()] = reader.ReadInt16().ToString();
                for (int i = 1; i < 26; i++) data["nmon" + i.ToString()] = reader.ReadInt16().ToString();
                for (int i = 1; i < 26; i++) data["umon" + i.ToString()] = reader.ReadInt16().ToString();
                for (int i = 1; i < 5; i++) data["cmon" + i.ToString()] = reader.ReadInt16().ToString();
                for (int i = 1; i < 5; i++) data["cpct" + i.ToString()] = reader.ReadInt16().ToString();
                reader.ReadInt32(); // MonsterPop fields (unknown mon_dat_x field)       
                reader.ReadInt32();
                data["Waypoint"] = reader.ReadByte().ToString();
                // Object groups and probabilities are numbered from 0 (ObjGrp0 to ObjGrp7 and
                // ObjPrb0 to ObjPrb7), unlike the 1-based monster columns.
                for (int i = 0; i < 8; i++) data["ObjGrp" + i.ToString()] = reader.ReadByte().ToString();
                for (int i = 0; i < 8; i++) data["ObjPrb" + i.ToString()] = reader.ReadByte().ToString();
                data["LevelName"] = ParseString(reader.ReadChars(40));
                data["LevelWarp"] = ParseString(reader.ReadChars(40));
                data["EntryFile"] = ParseString(reader.ReadChars(40));
                if (!D2Database.IsD2R) reader.ReadBytes(160);
                reader.ReadInt16();
                reader.ReadByte();
                data["Themes"] = reader.ReadInt32().ToString();
                data["FloorFilter"] = reader.ReadInt32().ToString();
                data["BlankScreen"] = reader.ReadInt32().ToString();
                data["SoundEnv"] = reader.ReadInt32().ToString();
                _xlsData[xlsName][ID] = data;
                Console.WriteLine(xlsName + "[" + ID + "]----" + _xlsData[xlsName][ID]["id"]);
            }
        }
        /// <summary>
        /// Builds INVENTORY keyed by row position. Only the first 18 bytes of each record are
        /// decoded (four UInt32 bounds and two grid sizes); the rest is skipped as rectSize minus
        /// 18.
        /// </summary>
        void ParseInventory(BinaryReader reader, string xlsName) {
            if (!_xlsData.ContainsKey(xlsName) || _xlsData[xlsName] == null) _xlsData[xlsName] = new Dictionary<string, Dictionary<string, string>>(_comparer);
            int count = reader.ReadInt32();
            int rectSize = (int)((reader.BaseStream.Length - 4) / count);
            for (int item = 0; item < count; item++) {
                Dictionary<string, string> data = new Dictionary<string, string>(_comparer);
                data["invLeft"] = reader.ReadUInt32().ToString();
                data["invRight"] = reader.ReadUInt32().ToString();
                data["invTop"] = reader.ReadUInt32().ToString();
                data["invBottom"] = reader.ReadUInt32().ToString();
                data["gridX"] = reader.ReadByte().ToString();
                data["gridY"] = reader.ReadByte().ToString();
                reader.ReadBytes(rectSize - 18); //don't need
                _xlsData[xlsName][item.ToString()] = data;
                Console.WriteLine(xlsName + "[" + item.ToString() + "]----" + _xlsData[xlsName][item.ToString()]["gridX"]);
            }
        }
        /// <summary>
        /// Returns the named table, parsing it on first use. The name is upper-cased, so "amw" and
        /// "AMW" reach the same cached entry. Parsers that need other tables call back into GetXLS,
        /// so dependencies load on demand in whatever order they are first needed. A name with no
        /// case below leaves the cache without that key, and the final lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetXLS(string name) {
            string _name = name.ToUpperInvariant();
            if (!_xlsData.ContainsKey(_name)) {
                switch (_name) {
                    // On D2R the store pages are built in code rather than read from a file: pages
                    // 0 to 3 plus the empty "255" entry that Parse1ColumnFile also adds.
                    // ParseItemTypes therefore finds the same fallback key in both editions.
                    case "STOREPAGE": if (D2Database.IsD2R) {
                            _xlsData["STOREPAGE"] = new Dictionary<string, Dictionary<string, string>>(_comparer);
                            _xlsData["STOREPAGE"]["0"] = new Dictionary<string, string>(_comparer);
                            _xlsData["STOREPAGE"]["0"]["name"] = "armo";
                            _xlsData["STOREPAGE"]["1"] = new Dictionary<string, string>(_comparer);
                            _xlsData["STOREPAGE"]["1"]["name"] = "weap";
                            _xlsData["STOREPAGE"]["2"] = new Dictionary<string, string>(_comparer);
                            _xlsData["STOREPAGE"]["2"]["name"] = "mag";
                            _xlsData["STOREPAGE"]["3"] = new Dictionary<string, string>(_comparer);
                            _xlsData["STOREPAGE"]["3"]["name"] = "misc";
                            _xlsData["STOREPAGE"]["255"] = new Dictionary<string, string>(_comparer);
                            _xlsData["STOREPAGE"]["255"]["name"] = "";
                        } else Parse1ColumnFile(D2Database.LoadFile(@"data\global\excel\storepage.bin"), "STOREPAGE"); break;
                    case "ITEMTYPES": ParseItemTypes(D2Database.LoadFile(@"data\global\excel\ItemTypes.bin"), _name); break;
                    // AMW is filled from three files in a fixed order: Armor, Weapons, Misc.
                    // ParseGems and ParseRunes turn numbers into AMW entries by position, so this
                    // order decides which item a number names.
                    case "AMW":
                        ParseAMW(D2Database.LoadFile(@"data\global\excel\Armor.bin"), _name);
                        ParseAMW(D2Database.LoadFile(@"data\global\excel\Weapons.bin"), _name);
                        ParseAMW(D2Database.LoadFile(@"data\global\excel\Misc.bin"), _name);
                        break;
                    case "SETS": ParseSets(D2Database.LoadFile(@"data\global\excel\Sets.bin"), _name); break;
                    case "SETITEMS": ParseSetItems(D2Database.LoadFile(@"data\global\excel\SetItems.bin"), _name); break;
                    case "UNIQUEITEMS": ParseUniqueItems(D2Database.LoadFile(@"data\global\excel\UniqueItems.bin"), _name); break;
                    // Each magic affix file gets its own table here, unlike the two rare affix
                    // files, which share RAREAFFIX.
                    case "AUTOMAGIC": ParseMagicAffixes(D2Database.LoadFile(@"data\global\excel\AutoMagic.bin"), _name); break;
                    case "MAGICPREFIX": ParseMagicAffixes(D2Database.LoadFile(@"data\global\excel\MagicPrefix.bin"), _name); break;
                    case "MAGICSUFFIX": ParseMagicAffixes(D2Database.LoadFile(@"data\global\excel\MagicSuffix.bin"), _name); break;
                    case "QUALITYITEMS": ParseQualityItems(D2Database.LoadFile(@"data\global\excel\QualityItems.bin"), _name); break;
                    case "ITEMSTATCOST": ParseItemStatCosts(D2Database.LoadFile(@"data\global\excel\ItemStatCost.bin"), _name); break;
                    // Suffixes are parsed before prefixes, so suffix rows take the lower keys in
                    // RAREAFFIX.
                    case "RAREAFFIX":
                        ParseRareAffixes(D2Database.LoadFile(@"data\global\excel\RareSuffix.bin"), _name);
                        ParseRareAffixes(D2Database.LoadFile(@"data\global\excel\RarePrefix.bin"), _name);
                        break;
                    case "GEMS": ParseGems(D2Database.LoadFile(@"data\global\excel\gems.bin"), _name); break;
                    case "CHARSTATS": ParseCharStats(D2Database.LoadFile(@"data\global\excel\CharStats.bin"), _name); break;
                    case "PROPERTIES": ParseProperties(D2Database.LoadFile(@"data\global\excel\properties.bin"), _name); break;
                    case "SKILLS": ParseSkills(D2Database.LoadFile(@"data\global\excel\skills.bin"), _name); break;
                    case "SKILLDESC": ParseSkillDesc(D2Database.LoadFile(@"data\global\excel\skilldesc.bin"), _name); break;
                    case "RUNES": ParseRunes(D2Database.LoadFile(@"data\global\excel\runes.bin"), _name); break;
                    case "MONSTATS": ParseMonStats(D2Database.LoadFile(@"data\global\excel\monstats.bin"), _name); break;
                    case "SUPERUNIQUES": ParseSuperUniques(D2Database.LoadFile(@"data\global\excel\superuniques.bin"), _name); break;
                    case "TREASURECLASSEX": ParseTreasureClassEx(D2Database.LoadFile(@"data\global\excel\treasureclassex.bin"), _name); break;
                    case "LEVELS": ParseLevels(D2Database.LoadFile(@"data\global\excel\levels.bin"), _name); break;
                    case "ITEMRATIO": ParseItemRatio(D2Database.LoadFile(@"data\global\excel\itemratio.bin"), _name); break;
                    case "INVENTORY": ParseInventory(D2Database.LoadFile(@"data\global\excel\inventory.bin"), _name); break;
                }
            }
            // Returns the cached dictionary itself, so a change one caller makes is seen by every
            // later caller of the same table.
            return _xlsData[_name];
        }
    }
}
