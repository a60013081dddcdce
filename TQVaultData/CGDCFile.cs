/*
 * Loads and saves a Grim Dawn character file. The header fields go into properties, and then a
 * fixed sequence of block objects each reads or writes its own section through one shared
 * GDCrypto. Read and Write both walk Parts(), so that array sets the block order on disk in both
 * directions. Each block derives from GDPart, which frames the body with the block id and version
 * and hands the body to readData or writeData. Sections that are not decoded are kept as raw
 * bytes, so a save reproduces them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TQVaultData
{
    // player.gdc Grim Dawn: заголовок, uid и 15 блоков; чтение и запись
    public class CGDCFile
    {
        private string _fileName;
        /// <summary>
        /// When _stream is set, Read uses it instead of _fileName.
        /// </summary>
        private Stream _stream = null;

        public string Name { get; set; } = "";
        public string ClassID { get; set; } = "";
        public uint Level { get; set; }
        public byte Sex { get; set; }
        public bool IsHardcore { get; set; }
        /// <summary>
        /// Expansion is read and written only when Version is 2.
        /// </summary>
        public byte Expansion { get; set; }
        public uint Version { get; set; } = 2;
        public byte[] Uid { get; set; } = new byte[16];

        public GDCharacterInfo CharacterInfo { get; set; } = new GDCharacterInfo();
        public GDCharacterBio Bio { get; set; } = new GDCharacterBio();
        public GDInventory Inventory { get; set; } = new GDInventory();
        public GDPersonalStash PersonalStash { get; set; } = new GDPersonalStash();
        /// <summary>
        /// The second argument is the number of uid lists the block holds, so shrines have 6 lists
        /// and the others have 3.
        /// </summary>
        public GDUIDList RespawnsList { get; set; } = new GDUIDList(5, 3);
        public GDUIDList TeleportsList { get; set; } = new GDUIDList(6, 3);
        public GDUIDList MarkersList { get; set; } = new GDUIDList(7, 3);
        public GDUIDList ShrinesList { get; set; } = new GDUIDList(17, 6);
        public GDSkills Skills { get; set; } = new GDSkills();
        public GDLoreNotes LoreNotesList { get; set; } = new GDLoreNotes();
        public GDFactions FactionsList { get; set; } = new GDFactions();
        public GDUISettings UISettings { get; set; } = new GDUISettings();
        public GDTutorialPages TutorialPagesList { get; set; } = new GDTutorialPages();
        /// <summary>
        /// Block 16 is kept undecoded as raw bytes.
        /// </summary>
        public GDRawBlock PlayStats { get; set; } = new GDRawBlock(16);
        public GDTokens SurvivalModeTokens { get; set; } = new GDTokens();

        public CGDCFile(string fileName)
        {
            _fileName = fileName;
        }

        public CGDCFile(Stream stream)
        {
            _stream = stream;
        }

        public void Read()
        {
            // The whole input is buffered into memory before GDCrypto touches it.
            using (var ms = new MemoryStream(_stream != null ? ReadAll(_stream) : File.ReadAllBytes(_fileName)))
            {
                var gdc = new GDCrypto(ms);
                // read_key comes first. Every later field is read through the same gdc, strictly
                // in file order.
                gdc.read_key();
                gdc.read_int(0x58434447, "magic"); // GDCX
                Version = gdc.read_int();
                // Only versions 1 and 2 are accepted. Version 2 adds the Expansion byte after
                // IsHardcore.
                if (Version != 1 && Version != 2)
                    throw new ArgumentException("GD file: wrong version " + Version);
                Name = gdc.read_wstr();
                Sex = gdc.read_byte();
                ClassID = gdc.read_str();
                Level = gdc.read_int();
                IsHardcore = gdc.read_byte() != 0;
                if (Version == 2)
                    Expansion = gdc.read_byte();
                // The header must be followed by a zero from next_int. Any other value throws.
                if (gdc.next_int() != 0)
                    throw new ArgumentException("GD file: bad header");
                // 8 is passed as the expected data version, and Write always emits 8 here.
                gdc.read_int(8, "data version");
                Uid = gdc.read_bytes(16);

                // Each part reads its whole block before the next part starts, in Parts() order.
                foreach (var part in Parts())
                    part.read(gdc);
            }
        }

        /// <summary>
        /// Mirrors Read field for field. seed goes to write_key, and the Version property decides
        /// whether Expansion is written. Output goes to fileName, not to the name given to the
        /// constructor.
        /// </summary>
        public void Write(string fileName, int seed)
        {
            using (var ms = new MemoryStream())
            {
                var gdc = new GDCrypto(ms);
                gdc.write_key((uint)seed);
                gdc.write_int(0x58434447);
                gdc.write_int(Version);
                gdc.write_wstr(Name);
                gdc.write_byte(Sex);
                gdc.write_str(ClassID);
                gdc.write_int(Level);
                gdc.write_byte((byte)(IsHardcore ? 1 : 0));
                if (Version == 2)
                    gdc.write_byte(Expansion);
                // Writes the zero that Read checks with next_int.
                gdc.write_next_int(0);
                gdc.write_int(8);
                gdc.write_bytes(Uid);

                foreach (var part in Parts())
                    part.write(gdc);

                // The file is written only after every block has been serialized, so an exception
                // from a block leaves the file untouched.
                File.WriteAllBytes(fileName, ms.ToArray());
            }
        }

        // поток из ZIP не умеет Position
        private static byte[] ReadAll(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        // порядок блоков в файле
        private GDPart[] Parts()
        {
            // Read and Write share this order, so changing it changes the layout in both
            // directions. The id inside each part does not affect ordering.
            return new GDPart[] { CharacterInfo, Bio, Inventory, PersonalStash, RespawnsList, TeleportsList, MarkersList, ShrinesList,
                Skills, LoreNotesList, FactionsList, UISettings, TutorialPagesList, PlayStats, SurvivalModeTokens };
        }
    }

    // блок player.gdc: {id, длина, версия, данные, 0}
    public abstract class GDPart
    {
        /// <summary>
        /// Each subclass constructor sets id, and it is passed to read_block_start and
        /// write_block_start.
        /// </summary>
        public uint id;
        /// <summary>
        /// Read replaces version with the file's value, so a later Write writes back the file's
        /// version rather than the constructor default.
        /// </summary>
        public uint version;

        public void read(GDCrypto gdc)
        {
            // b carries the block end, which subclasses use to size trailing raw data, and
            // read_block_end receives it to close the block.
            var b = gdc.read_block_start(id);
            version = gdc.read_int();
            readData(gdc, b);
            gdc.read_block_end(b);
        }

        public void write(GDCrypto gdc)
        {
            // The handle returned here must be handed to write_block_end after the body, so the
            // pair brackets the version and data.
            var b = gdc.write_block_start(id);
            gdc.write_int(version);
            writeData(gdc);
            gdc.write_block_end(b);
        }

        protected abstract void readData(GDCrypto gdc, GDBlock b);
        protected abstract void writeData(GDCrypto gdc);

        /// <summary>
        /// Format: a uint count, then that many strings. A count of 0 gives an empty list.
        /// </summary>
        protected static List<string> readStrings(GDCrypto gdc)
        {
            var list = new List<string>();
            for (uint n = gdc.read_int(); n > 0; n--)
                list.Add(gdc.read_str());
            return list;
        }

        protected static void writeStrings(GDCrypto gdc, List<string> list)
        {
            // Writes the list's current Count first, which is what readStrings' loop reads.
            gdc.write_int((uint)list.Count);
            foreach (var s in list)
                gdc.write_str(s);
        }
    }

    // блок, хранимый как есть
    public class GDRawBlock : GDPart
    {
        public byte[] Data = new byte[0];

        public GDRawBlock(uint blockId) { id = blockId; }

        /// <summary>
        /// Takes everything from the current position to the block end. The version has already
        /// been consumed, so Data excludes it, and writeData puts it back verbatim.
        /// </summary>
        protected override void readData(GDCrypto gdc, GDBlock b) { Data = gdc.read_bytes((int)(b.end - gdc.Position)); }
        protected override void writeData(GDCrypto gdc) { gdc.write_bytes(Data); }
    }

    public class GDCharacterInfo : GDPart
    {
        public byte isInMainQuest, hasBeenInGame, difficulty, greatestDifficulty;
        public uint money { get; set; }
        public byte greatestSurvivalDifficulty;
        public uint currentTribute;
        public byte compassState, skillWindowShowHelp, weaponSwapActive, weaponSwapEnabled;
        public string texture = "";
        // неизвестный хвост (настройки фильтра добычи и т.п.)
        public byte[] _RemainderRAWBytes = new byte[0];

        public GDCharacterInfo() { id = 1; version = 5; }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            isInMainQuest = gdc.read_byte();
            hasBeenInGame = gdc.read_byte();
            difficulty = gdc.read_byte();
            greatestDifficulty = gdc.read_byte();
            money = gdc.read_int();
            greatestSurvivalDifficulty = gdc.read_byte();
            currentTribute = gdc.read_int();
            compassState = gdc.read_byte();
            skillWindowShowHelp = gdc.read_byte();
            weaponSwapActive = gdc.read_byte();
            weaponSwapEnabled = gdc.read_byte();
            texture = gdc.read_str();
            // Everything after texture up to the block end is kept raw and written back unchanged,
            // so fields that are not parsed survive a save.
            _RemainderRAWBytes = gdc.read_bytes((int)(b.end - gdc.Position));
        }

        protected override void writeData(GDCrypto gdc)
        {
            // Field order must match readData exactly, with the raw tail written last.
            gdc.write_byte(isInMainQuest);
            gdc.write_byte(hasBeenInGame);
            gdc.write_byte(difficulty);
            gdc.write_byte(greatestDifficulty);
            gdc.write_int(money);
            gdc.write_byte(greatestSurvivalDifficulty);
            gdc.write_int(currentTribute);
            gdc.write_byte(compassState);
            gdc.write_byte(skillWindowShowHelp);
            gdc.write_byte(weaponSwapActive);
            gdc.write_byte(weaponSwapEnabled);
            gdc.write_str(texture);
            gdc.write_bytes(_RemainderRAWBytes);
        }
    }

    public class GDCharacterBio : GDPart
    {
        public uint level, totalDevotionUnlocked;
        // свойства: их правит страница конструктора (привязки dpBuilderCharacterData)
        public uint experience { get; set; }
        public uint attributePointsUnspent { get; set; }
        public uint skillPointsUnspent { get; set; }
        public uint devotionPointsUnspent { get; set; }
        public float physique, cunning, spirit, health, energy;

        public GDCharacterBio() { id = 2; version = 8; }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            level = gdc.read_int();
            experience = gdc.read_int();
            attributePointsUnspent = gdc.read_int();
            skillPointsUnspent = gdc.read_int();
            devotionPointsUnspent = gdc.read_int();
            totalDevotionUnlocked = gdc.read_int();
            physique = gdc.read_float();
            cunning = gdc.read_float();
            spirit = gdc.read_float();
            health = gdc.read_float();
            energy = gdc.read_float();
        }

        protected override void writeData(GDCrypto gdc)
        {
            // The arrays fix the write order, six uints and then five floats, which must match
            // readData.
            foreach (var v in new[] { level, experience, attributePointsUnspent, skillPointsUnspent, devotionPointsUnspent, totalDevotionUnlocked })
                gdc.write_int(v);
            foreach (var v in new[] { physique, cunning, spirit, health, energy })
                gdc.write_float(v);
        }
    }

    // сумка инвентаря или вкладка сундука
    public class GDSack
    {
        /// <summary>
        /// Only the personal stash stores Width and Height, and only inventory sacks store
        /// tempBool.
        /// </summary>
        public uint Width { get; set; }
        public uint Height { get; set; }
        public byte tempBool;
        public List<GDItem> Items { get; set; } = new List<GDItem>();
    }

    public class GDInventory : GDPart
    {
        /// <summary>
        /// A _flag of 0 means the block carries no inventory data after this byte.
        /// </summary>
        public byte _flag;
        public uint focused, selected;
        public byte useAlternate, alternate1, alternate2;
        public List<GDSack> Sacks { get; set; } = new List<GDSack>();
        // 12 слотов + 2 оружия первого набора + 2 второго
        public GDSack Equipment { get; set; } = new GDSack();

        public GDInventory() { id = 3; version = 4; }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            _flag = gdc.read_byte();
            // With a zero flag, Sacks and Equipment keep whatever they held before.
            if (_flag == 0)
                return;
            // The sack count comes before focused and selected, and the sacks follow as sub-blocks
            // opened with id 0.
            uint numBags = gdc.read_int();
            focused = gdc.read_int();
            selected = gdc.read_int();
            Sacks = new List<GDSack>();
            for (uint i = 0; i < numBags; i++)
            {
                var sb = gdc.read_block_start(0);
                var sack = new GDSack { tempBool = gdc.read_byte() };
                for (uint n = gdc.read_int(); n > 0; n--)
                {
                    var item = new GDItem();
                    item.read(gdc);
                    // Inventory sacks store item positions as uints, while the stash reads them as
                    // floats.
                    item.xOffset = gdc.read_int();
                    item.yOffset = gdc.read_int();
                    sack.Items.Add(item);
                }
                gdc.read_block_end(sb);
                Sacks.Add(sack);
            }
            // Equipment is reset, so the three readEquipment calls append exactly 16 items in
            // groups of 12, 2 and 2, each group preceded by one flag byte.
            Equipment = new GDSack();
            useAlternate = gdc.read_byte();
            readEquipment(gdc, 12);
            alternate1 = gdc.read_byte();
            readEquipment(gdc, 2);
            alternate2 = gdc.read_byte();
            readEquipment(gdc, 2);
        }

        /// <summary>
        /// Appends to Equipment instead of replacing it, so the caller must clear it first, as
        /// readData does.
        /// </summary>
        private void readEquipment(GDCrypto gdc, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var item = new GDItem();
                item.read(gdc);
                // Each equipped item is followed by its attached byte.
                item.attached = gdc.read_byte();
                Equipment.Items.Add(item);
            }
        }

        protected override void writeData(GDCrypto gdc)
        {
            gdc.write_byte(_flag);
            if (_flag == 0)
                return;
            // The count comes from the list, so added or removed sacks stay consistent with the
            // loop below.
            gdc.write_int((uint)Sacks.Count);
            gdc.write_int(focused);
            gdc.write_int(selected);
            foreach (var sack in Sacks)
            {
                var sb = gdc.write_block_start(0);
                gdc.write_byte(sack.tempBool);
                gdc.write_int((uint)sack.Items.Count);
                foreach (var item in sack.Items)
                {
                    item.write(gdc);
                    gdc.write_int((uint)item.xOffset);
                    gdc.write_int((uint)item.yOffset);
                }
                gdc.write_block_end(sb);
            }
            // Requires Equipment.Items to hold at least 16 items in read order. The flag bytes go
            // out before indexes 0, 12 and 14, reproducing the layout that readData consumes.
            for (int i = 0; i < 16; i++)
            {
                if (i == 0) gdc.write_byte(useAlternate);
                if (i == 12) gdc.write_byte(alternate1);
                if (i == 14) gdc.write_byte(alternate2);
                Equipment.Items[i].write(gdc);
                gdc.write_byte(Equipment.Items[i].attached);
            }
        }
    }

    public class GDPersonalStash : GDPart
    {
        public List<GDSack> Sacks { get; set; } = new List<GDSack>();

        public GDPersonalStash() { id = 4; version = 6; }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            Sacks = new List<GDSack>();
            // The outer count is the number of tabs. Each tab is a sub-block holding Width, Height
            // and an item count, then items with float offsets.
            for (uint i = gdc.read_int(); i > 0; i--)
            {
                var sb = gdc.read_block_start(0);
                var sack = new GDSack { Width = gdc.read_int(), Height = gdc.read_int() };
                for (uint n = gdc.read_int(); n > 0; n--)
                {
                    var item = new GDItem();
                    item.read(gdc);
                    item.xOffset = gdc.read_float();
                    item.yOffset = gdc.read_float();
                    sack.Items.Add(item);
                }
                gdc.read_block_end(sb);
                Sacks.Add(sack);
            }
        }

        protected override void writeData(GDCrypto gdc)
        {
            gdc.write_int((uint)Sacks.Count);
            foreach (var sack in Sacks)
            {
                var sb = gdc.write_block_start(0);
                gdc.write_int(sack.Width);
                gdc.write_int(sack.Height);
                gdc.write_int((uint)sack.Items.Count);
                foreach (var item in sack.Items)
                {
                    item.write(gdc);
                    // Offsets are written as floats, matching readData.
                    gdc.write_float(item.xOffset);
                    gdc.write_float(item.yOffset);
                }
                gdc.write_block_end(sb);
            }
        }
    }

    // списки uid по сложностям (точки возрождения, телепорты, маркеры, святилища)
    public class GDUIDList : GDPart
    {
        /// <summary>
        /// One list per index. The constructor fixes how many there are, and readData refills these
        /// same list objects.
        /// </summary>
        public List<string>[] UIDs;
        // только точки возрождения: текущая точка для каждой сложности
        public string[] Spawns = new string[0];

        public GDUIDList(uint blockId, int lists)
        {
            id = blockId;
            // Block 17 starts with version 2 and the others with version 1. Read later replaces
            // this with the file's value.
            version = blockId == 17 ? 2u : 1u;
            UIDs = Enumerable.Range(0, lists).Select(x => new List<string>()).ToArray();
            // Only block 5 gets Spawns entries, three of them, which are read and written after
            // all the lists.
            if (blockId == 5)
                Spawns = new string[] { uidString(new byte[16]), uidString(new byte[16]), uidString(new byte[16]) };
        }

        /// <summary>
        /// diff indexes UIDs directly, so a value outside the list count throws
        /// IndexOutOfRangeException.
        /// </summary>
        public int UIDCount(int diff) { return UIDs[diff].Count; }

        public string UIDString(int diff, int i) { return UIDs[diff][i]; }

        public List<string> UIDList(int diff) { return UIDs[diff]; }

        /// <summary>
        /// Turns 16 bytes into 32 uppercase hex digits with the dashes removed. For example, 0A 1B
        /// gives "0A1B".
        /// </summary>
        private static string uidString(byte[] uid) { return BitConverter.ToString(uid).Replace("-", ""); }

        private static byte[] uidBytes(string uid)
        {
            // The inverse of uidString: it parses the first 32 hex digits in pairs. A string
            // shorter than 32 characters makes Substring throw.
            return Enumerable.Range(0, 16).Select(i => Convert.ToByte(uid.Substring(i * 2, 2), 16)).ToArray();
        }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            foreach (var list in UIDs)
            {
                list.Clear();
                // Each list is prefixed by a uint count of 16-byte uids.
                for (uint n = gdc.read_int(); n > 0; n--)
                    list.Add(uidString(gdc.read_bytes(16)));
            }
            // The length of Spawns, set by the constructor, decides how many extra uids are read:
            // three for block 5, none otherwise.
            for (int i = 0; i < Spawns.Length; i++)
                Spawns[i] = uidString(gdc.read_bytes(16));
        }

        protected override void writeData(GDCrypto gdc)
        {
            foreach (var list in UIDs)
            {
                gdc.write_int((uint)list.Count);
                foreach (var uid in list)
                    gdc.write_bytes(uidBytes(uid));
            }
            foreach (var uid in Spawns)
                gdc.write_bytes(uidBytes(uid));
        }
    }

    public class GDSkill
    {
        public string name = "";
        public uint level;
        public byte enabled;
        public uint devotionLevel, experience, active;
        public byte unknown1, unknown2;
        public string autoCastSkill = "";
        public string autoCastController = "";
    }

    public class GDItemSkill
    {
        public string name = "";
        public string autoCastSkill = "";
        public string autoCastController = "";
        public uint itemSlot;
        public string itemName = "";
    }

    public class GDSkills : GDPart
    {
        public List<GDSkill> CharacterSkills { get; set; } = new List<GDSkill>();
        public List<GDItemSkill> ItemSkills { get; set; } = new List<GDItemSkill>();
        public uint masteriesAllowed, skillReclamationPointsUsed, devotionReclamationPointsUsed;

        public GDSkills() { id = 8; version = 5; }

        /// <summary>
        /// Layout: the skill count and its records, then three uints, then the item-skill count and
        /// its records. writeData follows the same order.
        /// </summary>
        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            CharacterSkills = new List<GDSkill>();
            // Object initializer assignments run in textual order, so the member order here is the
            // file order.
            for (uint n = gdc.read_int(); n > 0; n--)
                CharacterSkills.Add(new GDSkill
                {
                    name = gdc.read_str(),
                    level = gdc.read_int(),
                    enabled = gdc.read_byte(),
                    devotionLevel = gdc.read_int(),
                    experience = gdc.read_int(),
                    active = gdc.read_int(),
                    unknown1 = gdc.read_byte(),
                    unknown2 = gdc.read_byte(),
                    autoCastSkill = gdc.read_str(),
                    autoCastController = gdc.read_str()
                });
            masteriesAllowed = gdc.read_int();
            skillReclamationPointsUsed = gdc.read_int();
            devotionReclamationPointsUsed = gdc.read_int();
            ItemSkills = new List<GDItemSkill>();
            for (uint n = gdc.read_int(); n > 0; n--)
                ItemSkills.Add(new GDItemSkill
                {
                    name = gdc.read_str(),
                    autoCastSkill = gdc.read_str(),
                    autoCastController = gdc.read_str(),
                    itemSlot = gdc.read_int(),
                    itemName = gdc.read_str()
                });
        }

        protected override void writeData(GDCrypto gdc)
        {
            gdc.write_int((uint)CharacterSkills.Count);
            foreach (var s in CharacterSkills)
            {
                gdc.write_str(s.name);
                gdc.write_int(s.level);
                gdc.write_byte(s.enabled);
                gdc.write_int(s.devotionLevel);
                gdc.write_int(s.experience);
                gdc.write_int(s.active);
                gdc.write_byte(s.unknown1);
                gdc.write_byte(s.unknown2);
                gdc.write_str(s.autoCastSkill);
                gdc.write_str(s.autoCastController);
            }
            gdc.write_int(masteriesAllowed);
            gdc.write_int(skillReclamationPointsUsed);
            gdc.write_int(devotionReclamationPointsUsed);
            gdc.write_int((uint)ItemSkills.Count);
            foreach (var s in ItemSkills)
            {
                gdc.write_str(s.name);
                gdc.write_str(s.autoCastSkill);
                gdc.write_str(s.autoCastController);
                gdc.write_int(s.itemSlot);
                gdc.write_str(s.itemName);
            }
        }
    }

    public class GDLoreNotes : GDPart
    {
        public List<string> LoreNotes { get; set; } = new List<string>();

        public GDLoreNotes() { id = 12; version = 1; }

        protected override void readData(GDCrypto gdc, GDBlock b) { LoreNotes = readStrings(gdc); }
        protected override void writeData(GDCrypto gdc) { writeStrings(gdc, LoreNotes); }
    }

    public class GDFaction
    {
        public byte modified, unlocked;
        public float value, positiveBoost, negativeBoost;
    }

    public class GDFactions : GDPart
    {
        public uint faction;
        public List<GDFaction> FactionsData { get; set; } = new List<GDFaction>();

        public GDFactions() { id = 13; version = 5; }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            // faction comes before the count of faction records.
            faction = gdc.read_int();
            FactionsData = new List<GDFaction>();
            for (uint n = gdc.read_int(); n > 0; n--)
                FactionsData.Add(new GDFaction
                {
                    modified = gdc.read_byte(),
                    unlocked = gdc.read_byte(),
                    value = gdc.read_float(),
                    positiveBoost = gdc.read_float(),
                    negativeBoost = gdc.read_float()
                });
        }

        protected override void writeData(GDCrypto gdc)
        {
            gdc.write_int(faction);
            gdc.write_int((uint)FactionsData.Count);
            foreach (var f in FactionsData)
            {
                gdc.write_byte(f.modified);
                gdc.write_byte(f.unlocked);
                gdc.write_float(f.value);
                gdc.write_float(f.positiveBoost);
                gdc.write_float(f.negativeBoost);
            }
        }
    }

    // type: 0 умение, 2/3 зелья, 4 предмет, 0xFFFFFFFF пусто
    public class GDHotSlot
    {
        /// <summary>
        /// Defaults to the empty value 0xFFFFFFFF, which GDUISettings writes as just the type with
        /// no payload.
        /// </summary>
        public uint type = uint.MaxValue;
        public string skill = "";
        public byte isItemSkill;
        public string item = "";
        public uint equipLocation;
        public string bitmapUp = "";
        public string bitmapDown = "";
        public string label = "";
    }

    public class GDUISettings : GDPart
    {
        public byte unknown1, unknown3;
        public uint unknown2;
        public string[] unknown4 = { "", "", "", "", "" };
        public string[] unknown5 = { "", "", "", "", "" };
        public byte[] unknown6 = new byte[5];
        public float cameraDistance;
        /// <summary>
        /// Fixed at 46 slots. readData walks this list, so its length sets how many slots are read.
        /// </summary>
        public List<GDHotSlot> HotSlots { get; set; } = Enumerable.Range(0, 46).Select(x => new GDHotSlot()).ToList();

        public GDUISettings() { id = 14; version = 5; }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            unknown1 = gdc.read_byte();
            unknown2 = gdc.read_int();
            unknown3 = gdc.read_byte();
            // Five interleaved string, string, byte triples.
            for (int i = 0; i < 5; i++)
            {
                unknown4[i] = gdc.read_str();
                unknown5[i] = gdc.read_str();
                unknown6[i] = gdc.read_byte();
            }
            foreach (var slot in HotSlots)
            {
                slot.type = gdc.read_int();
                // Only types 0 and 4 carry a payload. Any other type, such as 2, is just the uint.
                if (slot.type == 0)
                {
                    slot.skill = gdc.read_str();
                    slot.isItemSkill = gdc.read_byte();
                    slot.item = gdc.read_str();
                    slot.equipLocation = gdc.read_int();
                }
                else if (slot.type == 4)
                {
                    slot.item = gdc.read_str();
                    slot.bitmapUp = gdc.read_str();
                    slot.bitmapDown = gdc.read_str();
                    // The label is read as a wide string, unlike the other slot fields.
                    slot.label = gdc.read_wstr();
                }
            }
            // cameraDistance follows the last slot.
            cameraDistance = gdc.read_float();
        }

        protected override void writeData(GDCrypto gdc)
        {
            gdc.write_byte(unknown1);
            gdc.write_int(unknown2);
            gdc.write_byte(unknown3);
            for (int i = 0; i < 5; i++)
            {
                gdc.write_str(unknown4[i]);
                gdc.write_str(unknown5[i]);
                gdc.write_byte(unknown6[i]);
            }
            foreach (var slot in HotSlots)
            {
                // Must mirror readData: the type, then a payload only for type 0 or 4.
                gdc.write_int(slot.type);
                if (slot.type == 0)
                {
                    gdc.write_str(slot.skill);
                    gdc.write_byte(slot.isItemSkill);
                    gdc.write_str(slot.item);
                    gdc.write_int(slot.equipLocation);
                }
                else if (slot.type == 4)
                {
                    gdc.write_str(slot.item);
                    gdc.write_str(slot.bitmapUp);
                    gdc.write_str(slot.bitmapDown);
                    gdc.write_wstr(slot.label);
                }
            }
            gdc.write_float(cameraDistance);
        }
    }

    public class GDTutorialPages : GDPart
    {
        public List<uint> TutorialPages { get; set; } = new List<uint>();

        public GDTutorialPages() { id = 15; version = 1; }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            TutorialPages = new List<uint>();
            // A uint count followed by that many uint page ids.
            for (uint n = gdc.read_int(); n > 0; n--)
                TutorialPages.Add(gdc.read_int());
        }

        protected override void writeData(GDCrypto gdc)
        {
            gdc.write_int((uint)TutorialPages.Count);
            foreach (var p in TutorialPages)
                gdc.write_int(p);
        }
    }

    // жетоны триггеров (в т.ч. режима выживания) по сложностям
    public class GDTokens : GDPart
    {
        public List<string>[] Tokens { get; set; } = { new List<string>(), new List<string>(), new List<string>() };

        public GDTokens() { id = 10; version = 2; }

        protected override void readData(GDCrypto gdc, GDBlock b)
        {
            // Exactly three lists are read, while writeData writes as many lists as Tokens holds.
            for (int i = 0; i < 3; i++)
                Tokens[i] = readStrings(gdc);
        }

        protected override void writeData(GDCrypto gdc)
        {
            foreach (var list in Tokens)
                writeStrings(gdc, list);
        }
    }
}
