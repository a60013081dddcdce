/*
 * Holds the working state for one game, chosen by the GameName code "TQ", "GD" or "D2". That state
 * covers the game and save paths, the transfer stash and its backups, the character list, and the
 * set and blueprint lookups. The constructor fixes the transfer stash path, and LoadGameData then
 * sets the static TQData/D2Data flags and loads that game's database, which CollectSetNames and
 * character loading read afterwards. Characters are zipped into the backup folder first and then
 * loaded from that zip, and transfer stash backups are extracted to the temp folder before
 * loading. SaveAllModifiedStashes zips a backup before writing and refreshes the timestamp used to
 * detect outside changes to the stash file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TQVaultData;

namespace miderix
{
    public class GameData
    {
        /// <summary>
        /// Last write time of the transfer stash file, recorded by LoadTransferStash and
        /// SaveAllModifiedStashes. CheckTransferStashFileDateTimeChanged compares the file against
        /// it.
        /// </summary>
        private DateTime _loadedTransferStashDateTime;
        public DBHelper _dbHelper = null;
        private TextBlock lbLog = null;
        private Label _statusLoadCharacter = null;

        /// <summary>
        /// Only for "GD": copies the detected language archive into the temp folder, overwriting
        /// any earlier copy, and caches that path. Later reads return the cached copy without
        /// touching the disk. It returns null for other games, and also when no options file or
        /// matching localization is found.
        /// </summary>
        public string TranslationFile
        {
            get
            {
                if (TQData.IsGrimDawn)
                {
                    if (_translationFile != null) return _translationFile;

                    string languageFile = FindGDGameLanguage();
                    if (languageFile == null) return null;
                    string tmpFile =  Path.Combine(Path.GetTempPath(), Path.GetFileName(languageFile));
                    File.Copy(languageFile, tmpFile, true);
                    _translationFile = tmpFile;
                    return tmpFile;
                }
                else return null;
            }
        }
        /// <summary>
        /// Path of the temp copy made by TranslationFile; it stays null until a language archive
        /// has been found.
        /// </summary>
        private string _translationFile = null;
        /// <summary>
        /// Replaced by FindIniValue with the value of any "fonts" line it reads, so it changes as a
        /// side effect of language detection.
        /// </summary>
        public string GDGameLanguage = "EN";

        public string GameName = null;

        public string Path2Game { get; }
        public string Path2Save { get; }
        public bool AutoGrabberOn = false;
        public bool AutoGrabberSoundOn = false;
        public Dictionary<string, TTQSetDesc> SetNames { get; set; } = new Dictionary<string, TTQSetDesc>();
        /// <summary>
        /// Maps an upper-cased crafted item record id to its blueprint record keys, joined with
        /// ';'; it is filled by CollectBlueprintsList.
        /// </summary>
        public Dictionary<string, string> Blueprints = new Dictionary<string, string>();

        private System.Collections.ObjectModel.ObservableCollection<CharacterDescInfo> _characterDescs = new System.Collections.ObjectModel.ObservableCollection<CharacterDescInfo>();

        public System.Collections.ObjectModel.ObservableCollection<CharacterDescInfo> CharacterDescs
        {
            get { return _characterDescs; }
            set
            {
                _characterDescs = value;
                NotifyPropertyChanged(nameof(CharacterDescs));
            }
        }

        /// <summary>
        /// Stashes that loaded successfully, keyed by their full file path; LoadTransferStash
        /// reuses an entry with the same path.
        /// </summary>
        public Dictionary<string, Stash> stashes = new Dictionary<string, Stash>();
        public string transferStashFile = null;
        public Stash transferStash;
        public Stash relicStash = null;

        /// <summary>
        /// Full path of the backup currently shown. When no name is given, it is also the reference
        /// point for previous/next navigation.
        /// </summary>
        private string transferStashBackupFile = null;
        public Stash transferStashBackup;

        public bool f_StashModified = false;
        public bool f_DBModified = false;
        public bool f_DataLoaded = false;
        public bool f_LoadDataFailure = false;
        public System.Xml.Linq.XDocument AttributesXDOC = null;

        public string LoadDataFailureMessage = null;
        public string LoadDataFailureStage = null;

        public GameData(string gameName, DBHelper dBHelper, string path2Game, string path2Save, string path2DB, TextBlock lbLog, Label statusLoadCharacter)
        {
            this.lbLog = lbLog; _statusLoadCharacter = statusLoadCharacter;
            Path2Game = path2Game; Path2Save = path2Save; this.GameName = gameName;

            // An unknown game code leaves transferStashFile null.
            if (gameName == "TQ")
            {
                transferStashFile = Path.Combine(Path2Save, "Sys", "winsys.dxg");
            }
            if (gameName == "GD")
            {
                transferStashFile = Path.Combine(Path2Save, "transfer.gst");
            }

            if (gameName == "D2")
            {
                this.transferStashFile = Path.Combine(Path2Save, "_LOD_SharedStashSave.sss");
                // For D2R the SCHC setting picks the shared stash: true selects the soft-core
                // file, false the hard-core one.
                if (D2Data.D2Database.IsD2R)
                    if (Properties.Settings.Default.SCHC)
                        transferStashFile = Path.Combine(Path2Save, "SharedStashSoftCoreV2.d2i");
                    else
                        transferStashFile = Path.Combine(Path2Save, "SharedStashHardCoreV2.d2i");

            }

            _dbHelper = dBHelper;
        }

        /// <summary>
        /// Derives the settings folder from the save path by dropping "save\", so "...\save" plus
        /// "Settings\options.txt" becomes "...\Settings\options.txt". An English language, or no
        /// language entry at all, yields resources\text_en.arc. Any other language is matched
        /// against the "language" value in each localization zip's language.def, and the first zip
        /// that matches is returned.
        /// </summary>
        private string FindGDGameLanguage()
        {
            string optionsFile = Path.Combine(Path2Save, "Settings", "options.txt");
            optionsFile = optionsFile.Replace("save\\", string.Empty);
            if (!File.Exists(optionsFile)) return null;
            // FindIniValue closes its reader, which also closes this FileStream.
            string language = FindIniValue(new FileStream(optionsFile, FileMode.Open), "language");
            if (language == null) return Path.Combine(Path2Game, "resources", "text_en.arc");
            language = language.Replace("\"", string.Empty);
            if (language == "English (US)" || language == "English") return Path.Combine(Path2Game, "resources", "text_en.arc");

            string rLocaleFolder = Path.Combine(Path2Game, "localization");
            if (!Directory.Exists(rLocaleFolder)) return null;
            var rLocalizations = Directory.GetFiles(rLocaleFolder);
            foreach (var localizationFile in rLocalizations)
            {
                // Each localization file is opened as a zip, so the archive handle is released at
                // the end of each loop pass.
                using var zipFile = ZipFile.OpenRead(localizationFile);
                var zipEntry = zipFile.GetEntry("language.def");
                if(zipEntry!=null)
                {
                    var zipEntryStream = zipEntry.Open();
                    string localizationLanguage = FindIniValue(zipEntryStream, "language");
                    zipEntryStream.Close();
                    if (language == localizationLanguage)
                    {
                        return localizationFile;
                    }
                }
            }
            return null;
        }

        public void LoadGameData()
        {
            // The TQData and D2Data flags are static, process-wide state, so they are reset here
            // on every call to match the current game.
            if (GameName == "TQ" || GameName == "GD")
            {
                TQData.IsDiablo2 = false;
                TQData.TQPath = Path2Game;
                TQData.ImmortalThronePath = Path2Game;
                TQData.IsITInstalled = true;

                if (GameName == "TQ") {
                    TQData.IsGrimDawn = false;
                    Database.DB.LoadDBFile(0, null);
                }
                if (GameName == "GD")
                {
                    TQData.IsGrimDawn = true;
                    // TranslationFile is evaluated here, so language detection and the temp copy
                    // happen during this load.
                    Database.DB.LoadDBFile(3, TranslationFile);
                    Database.DB.ParseQuests2TextDB();
                    // Blueprints must be filled before UpdateFormulas below, which receives
                    // Blueprints.Count.
                    CollectBlueprintsList();

                    // The formulas file sits beside the transfer stash, so "transfer.gst" in the
                    // path becomes "formulas.gst".
                    CGDFormulasFile formulasFile = new CGDFormulasFile(transferStashFile.Replace("transfer", "formulas"));
                    formulasFile.read();
                    List<string> formulasList = formulasFile.GetFormulas();
                    //relic crafing blueprints hack
                    formulasList.Add(@"records\items\crafting\blueprints\relic\craft_relic_b001.dbr");
                    formulasList.Add(@"records\items\crafting\blueprints\relic\craft_relic_b002.dbr");
                    formulasList.Add(@"records\items\crafting\blueprints\relic\craft_relic_b003.dbr");
                    // The three relic blueprint records are added to what the formulas file lists
                    // before the database update.
                    _dbHelper.UpdateFormulas(formulasList, true, Blueprints.Count);
                }
            }
            if (GameName == "D2")
            {
                TQData.IsGrimDawn = false;
                TQData.IsDiablo2 = true;
                D2Data.D2Database.GamePath = Path2Game;
                D2Data.D2Database.SavePath = Path2Save;
                D2Data.D2Database.DB.LoadDBFiles();
            }
        }

        public string GetDBFileName()
        {
            return _dbHelper.DBFileName;
        }
        /// <summary>
        /// загрузить персонажа подвергнув цвета если модчойз >0
        /// </summary>
        /// <param name="playerName"></param>
        /// <param name="fileName"></param>
        /// <param name="modChoice"></param>
        /// <param name="F_CASHDBR"></param>
        /// <returns></returns>
        public PlayerCollection LoadCharacter(string playerName, string fileName, int modChoice, bool F_CASHDBR = true)
        {
            string newBackupFile = BackupCharacter(fileName, out string rFileDate);
            var rChar = new PlayerCollection(playerName, newBackupFile);//загрузить игрока из бэкапа
            rChar.LoadFile(CharacterDescs, modChoice, F_CASHDBR);
            _statusLoadCharacter.Dispatcher.BeginInvoke(new Action(() => _statusLoadCharacter.Content = $"[{DateTime.Now.ToString("s")}] - {fileName} {rFileDate}"));
            return rChar;
        }

        /// <summary>
        /// Loads a throwaway stash with item filtering switched on. It neither changes
        /// transferStash nor adds anything to the stashes cache.
        /// </summary>
        public Stash LoadTransferStash4AG(string file)
        {
            DateTime fileDT = File.GetLastWriteTime(file);
            var stash = new Stash("Temp", file);
            stash.FilterItems = true;
            stash.LoadFile();
            _statusLoadCharacter.Dispatcher.BeginInvoke(new Action(() => _statusLoadCharacter.Content = $"[{DateTime.Now.ToString("s")}] - {file} {fileDT}"));
            return stash;
        }
        /// <summary>
        /// Загрузка Панели Передачи
        /// </summary>
        public void LoadTransferStash()
        {
            // Any IOException, including one from reading the file's timestamp, leaves
            // transferStash null.
            try
            {
                Stash stash;
                bool f_LoadSuccessful = true;
                try
                {
                    // Reuses the cached stash for this path. Otherwise a new one is created, and
                    // only a successful LoadFile puts it into the cache below.
                    stash = stashes[transferStashFile];
                }
                catch (KeyNotFoundException)
                {
                    f_LoadSuccessful = false;
                    stash = new Stash("TransferStash", transferStashFile);
                    stash.IsImmortalThrone = true;
                }
                try
                {
                    // The result of LoadFile decides success, which overrides the false set by the
                    // cache miss above.
                    f_LoadSuccessful = stash.LoadFile();
                }
                catch (ArgumentException)
                {
                    f_LoadSuccessful = false;
                }

                if (f_LoadSuccessful)
                {
                    f_StashModified = false;
                    stashes[transferStashFile] = stash;
                }
                // transferStash is assigned even when loading failed, and the timestamp is
                // recorded for later change checks.
                transferStash = stash;
                _loadedTransferStashDateTime = File.GetLastWriteTime(transferStashFile);
                if (GameName == "TQ")
                    try
                    {
                        // For "TQ", the relic stash lives beside the transfer stash under the name
                        // "miscsys" instead of "winsys". An ArgumentException while loading it is
                        // ignored, and relicStash keeps its previous value.
                        stash = new Stash("RelicStash", transferStashFile.Replace("winsys", "miscsys"));
                        if (stash.LoadFile()) relicStash = stash;
                    }
                    catch (ArgumentException) { ;}
            }
            catch (IOException) { transferStash = null; }
        }
        public bool CheckTransferStashFileDateTimeChanged()
        {
            // Returns true when the file's last write time differs from the one recorded at the
            // last load or save.
            return !_loadedTransferStashDateTime.Equals(File.GetLastWriteTime(transferStashFile));
        }

        /// <summary>
        /// получить имя файла текущего бакапа ПП
        /// если ничего не загружено то null
        /// </summary>
        /// <returns></returns>
        public string GetCurrentTransferStashBackupFile()
        {
            if (transferStashBackupFile == null) return null;
            return Path.GetFileName(transferStashBackupFile);
        }
        /// <summary>
        /// загрузить обменный бакап по имени,если имя null то загрузить предыдущий по отношению к текущему
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="toPrev">true-предыдущий false-следующий(для fname=null)</param>
        public void LoadTransferStashBackup(string fname = null, bool toPrev = true)
        {
            if (fname != null)
            {
                transferStashBackupFile = fname;
            }
            else //try to load previous transferStashBackup to current
            {

                DateTime curTSFileDateTime = File.GetLastWriteTime(transferStashFile);
                if (transferStashBackupFile != null)
                    curTSFileDateTime = File.GetLastWriteTime(transferStashBackupFile);
                if (toPrev)//previous
                {
                    DateTime prevTSFileDateTime = DateTime.MinValue;
                    string[] files = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(_dbHelper.DBFileName), "Backup"));
                    foreach (string file in files)
                    {
                        DateTime fileDT = File.GetLastWriteTime(file);
                        if (fileDT.CompareTo(prevTSFileDateTime) > 0 && fileDT.CompareTo(curTSFileDateTime) < 0)
                        {
                            prevTSFileDateTime = fileDT;
                            transferStashBackupFile = file;
                        }
                    }
                    if (prevTSFileDateTime == DateTime.MinValue)
                    {
                        MessageBox.Show("Нет более ранних резервных копий Панели передачи");
                        return;
                    }
                }
                else//next
                {
                    DateTime nextTSFileDateTime = DateTime.MaxValue;
                    string[] files = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(_dbHelper.DBFileName), "Backup"));
                    foreach (string file in files)
                    {
                        DateTime fileDT = File.GetLastWriteTime(file);
                        if (fileDT.CompareTo(nextTSFileDateTime) < 0 && fileDT.CompareTo(curTSFileDateTime) > 0)
                        {
                            nextTSFileDateTime = fileDT;
                            transferStashBackupFile = file;
                        }
                    }
                    if (nextTSFileDateTime == DateTime.MaxValue)
                    {
                        MessageBox.Show("Нет более поздних резервных копий Панели передачи");
                        return;

                    }
                }
            }

            string backupFile = null;
            // A ".gst" backup is loaded in place. Any other backup is treated as a zip, and the
            // stash entry named for the game is extracted into the temp folder under its entry
            // name.
            if (Path.GetExtension(transferStashBackupFile).Equals(".gst", StringComparison.OrdinalIgnoreCase))
                backupFile = transferStashBackupFile;
            else
            {
                using (ZipArchive archive = ZipFile.OpenRead(transferStashBackupFile))
                {
                    string f = "winsys.dxg";
                    if (GameName == "GD") f = "transfer.gst";
                    if (GameName == "D2") f = Path.GetFileName(transferStashFile);
                    ZipArchiveEntry tsentry = archive.GetEntry(f);
                    backupFile = Path.Combine(Path.GetTempPath(), tsentry.Name);
                    tsentry.ExtractToFile(backupFile, true);
                }
            }

            transferStashBackup = new Stash("StashBackup", backupFile);
            transferStashBackup.IsImmortalThrone = true;
            transferStashBackup.LoadFile();
        }

        /// <summary>
        /// A stash-only backup (mode 2) is written before saving. Refreshing the timestamp
        /// afterwards keeps the change check from reporting this program's own write.
        /// </summary>
        public void SaveAllModifiedStashes()
        {
            BackUpFiles(2, "_beforeSaveStash");
            transferStash.Save(transferStash.StashFile);
            _loadedTransferStashDateTime = File.GetLastWriteTime(transferStashFile);
            f_StashModified = false;
        }

        /// <summary>
        /// </summary>
        /// <param name="mode">0-eachSave;1-dbOnly;2-stashOnly</param>
        /// <param name="comment"></param>
        public void BackUpFiles(int mode, string comment = "")
        {
            DateTime rDT = DateTime.Now;
            string fileDate = rDT.ToString("s") + "-" + rDT.ToString("fff");
            fileDate = fileDate.Replace(':', '-');

            //запсись бэкапа базы в директорию temp
            string tmpDirName =  Path.Combine(Path.GetTempPath(), fileDate);
            Directory.CreateDirectory(tmpDirName);

            if (mode == 0||mode==1)
            {
                // A remote database has no local file to copy, so it is left out of the backup.
                if (!_dbHelper.IsRemoteDB)
                    File.Copy(_dbHelper.DBFileName,  Path.Combine(tmpDirName, Path.GetFileName(_dbHelper.DBFileName)));
            }
            //записать бэкап панели передачи
            string backupFile = Path.Combine(tmpDirName,Path.GetFileName(transferStashFile));
            if (mode == 0 || mode == 2)
            {
                File.Copy(transferStashFile,backupFile , true);
                // "GD" also needs formulas.gst and "TQ" also needs the ".dxb" companion of
                // winsys.dxg, both copied next to the stash.
                if (GameName == "GD")
                    File.Copy(transferStashFile.Replace("transfer", "formulas"), Path.Combine(tmpDirName, Path.GetFileName(transferStashFile.Replace("transfer", "formulas"))));
                if (GameName == "TQ")
                    File.Copy(transferStashFile.Replace(".dxg", ".dxb"), Path.Combine(tmpDirName, Path.GetFileName(transferStashFile.Replace(".dxg", ".dxb"))));
            }

            string backUpDir = Path.Combine(Path2Save, "MIDERIX", "Backup");
            string fileToCreate = Path.Combine(backUpDir,  fileDate+comment+".zip");

            // Any zip of the same name is removed first, because CreateFromDirectory will not
            // overwrite an existing file.
            File.Delete(fileToCreate);
            ZipFile.CreateFromDirectory(tmpDirName,fileToCreate);
            Directory.Delete(tmpDirName,true);
            f_DBModified = false;
            f_StashModified = false;
        }

        /// <summary>
        /// The zip is named after the save file's own last write time, so backing up an unchanged
        /// save again replaces the same zip. fileDate returns that time formatted as "[MM/dd/yyyy
        /// HH:mm:ss]" for the status line.
        /// </summary>
        public  string BackupCharacter(string charSaveFile, out string fileDate)
        {
            //grab last char save file datetime into str
            DateTime rDT = File.GetLastWriteTime(charSaveFile);
            string date = rDT.ToString("s") + "-" + rDT.ToString("fff");
            date = date.Replace(':', '-');
            string charName = "";
            if (GameName != "D2")
            {
                // The folder name minus its leading character: "...\main\_Hero\player.gdc" gives
                // "\_Hero" after LastIndexOf, then "Hero" after dropping the backslash and the
                // first character.
                charName = Path.GetDirectoryName(charSaveFile);
                var i2 = charName.LastIndexOf("\\");
                charName = charName.Substring(i2);
                charName = charName.Substring(2);
            }
            else charName = Path.GetFileNameWithoutExtension(charSaveFile);

            //запсись бэкапа игрока1 в директорию temp
            string tmpCharDirName =  Path.Combine(Path.GetTempPath(), charName, date );
            Directory.CreateDirectory(tmpCharDirName);

            string backupCharFile =  Path.Combine(tmpCharDirName, Path.GetFileName(charSaveFile));
            fileDate = "[" + (File.GetLastWriteTime(charSaveFile)).ToString("MM/dd/yyyy HH:mm:ss") + "]";
            //записываем бэкап гд-персонажа в TMP
            File.Copy(charSaveFile, backupCharFile,true);
            // Companion files are copied beside the save in the same relative layout: winsys.dxg
            // for "TQ", quests.gdd from each difficulty folder for "GD", and the ".d2x" file for
            // "D2".
            if (GameName == "TQ")
            {
                var backWinsys = charSaveFile.Replace("player.chr", "winsys.dxg");
                if (File.Exists(backWinsys))
                    File.Copy(backWinsys, backupCharFile.Replace("player.chr", "winsys.dxg"), true);
            }
            if (GameName == "GD")
            {
                var backQuests = charSaveFile.Replace("player.gdc", "levels_world001.map\\Normal\\quests.gdd");
                if (File.Exists(backQuests))
                {
                    Directory.CreateDirectory(backupCharFile.Replace("player.gdc", "levels_world001.map\\Normal"));
                    File.Copy(backQuests, backupCharFile.Replace("player.gdc", "levels_world001.map\\Normal\\quests.gdd"), true);
                }
                backQuests = charSaveFile.Replace("player.gdc", "levels_world001.map\\Elite\\quests.gdd");
                if (File.Exists(backQuests))
                {
                    Directory.CreateDirectory(backupCharFile.Replace("player.gdc", "levels_world001.map\\Elite"));
                    File.Copy(backQuests, backupCharFile.Replace("player.gdc", "levels_world001.map\\Elite\\quests.gdd"), true);
                }
                backQuests = charSaveFile.Replace("player.gdc", "levels_world001.map\\Ultimate\\quests.gdd");
                if (File.Exists(backQuests))
                {
                    Directory.CreateDirectory(backupCharFile.Replace("player.gdc", "levels_world001.map\\Ultimate"));
                    File.Copy(backQuests, backupCharFile.Replace("player.gdc", "levels_world001.map\\Ultimate\\quests.gdd"), true);
                }
            }
            if (GameName == "D2")
            {//записываем бэкап персонажа в TMP
              string d2xName = charSaveFile.Replace(".d2s", ".d2x");
                if (File.Exists(d2xName)) File.Copy(d2xName, backupCharFile.Replace(".d2s", ".d2x"), true);
            }

            //пакуем backup в zip и удаляем tmp
            string fileToCreate = Path.Combine(Path2Save, "MIDERIX", "Backup", "Characters", charName + "_" + date + ".zip");
            // The zip goes to MIDERIX\Backup\Characters under the save path; its path is returned
            // so the caller can load from it.
            File.Delete(fileToCreate);
            ZipFile.CreateFromDirectory(tmpCharDirName , fileToCreate);
            Directory.Delete(tmpCharDirName,true);//удалить бэкап игрока из tmp

            return fileToCreate;
        }

        /// <summary>
        /// импорт предмета (с вставленными в него) из файла .d2i в БД
        /// </summary>
        public void AddItems(string fileName, bool flag)
        {
            // The item read from the .d2i file, together with any items inserted in it, is
            // converted into one database item and added.
            var d2i = new D2Data.CD2IFile(fileName);
            d2i.read();
            var item = new Item();
            item.ParseFromD2Stash(d2i.Item);
            _dbHelper.AddItem(CreateDBItemFromSSItem(item));
        }

        /// <summary>
        /// создает dbItemы из ssItemov
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public DBModel.TItem CreateDBItemFromSSItem(Item item)
        {
            var dbItem = new DBModel.TItem();
            dbItem.Name = item.ToString(true, false);
            dbItem.ReqStr = item.Requirements.STR;
            dbItem.ReqDex = item.Requirements.DEX;
            dbItem.ReqInt = item.Requirements.INT;
            dbItem.ReqLvl = item.Requirements.LevelMin;
            dbItem.Rarity = item.ItemStyle.ToString();
            dbItem.Seed = item.Seed;
            dbItem.SetName = item.SetName;
            dbItem.TargetItem = -1;
            dbItem.Type = item.ItemClass;
            dbItem.BaseItemId = item.BaseItemId;
            dbItem.PrefixId = item.PrefixID;
            dbItem.SuffixId = item.SuffixID;
            dbItem.RelicId = item.RelicID;
            dbItem.RelicBonusId = item.RelicBonusId;
            dbItem.RelicSeed = item.RelicSeed;
            dbItem.Relic2Id = item.Relic2ID;
            dbItem.Relic2BonusId = item.Relic2BonusId;
            dbItem.Var1 = item.Var1;
            dbItem.Var2 = item.Var2;
            dbItem.AugmentId = item.AugmentId;
            dbItem.AugmentSeed = item.AugmentSeed;
            dbItem.ModifierId = item.ModifierId;
            dbItem.TransmuteId = item.TransmuteId;
            dbItem.Unknown = item.Unknown;
            dbItem.StackSize = item.StackSize;
            foreach (var rIBonus in item.Bonuses)
            {
                var bonus = new DBModel.TBonus();
                bonus.Name = rIBonus.Name;
                bonus.Var = rIBonus.Var;
                bonus.Value = rIBonus.Value;
                dbItem.Bonuses.Add(bonus);
            }
            if (TQData.IsDiablo2)
            {
                dbItem.Var1 = item.D2_SocketCount;
                dbItem.Rarity = item.D2_ItemStyle.ToString();
                dbItem.AugmentId = item.D2_SetUniqueName == null ? "" : item.D2_SetUniqueName;
                // Dump layout: byte 0 holds the inserted-item count N, bytes 1..N hold each
                // inserted item's start offset, then comes the main item's dump, then each
                // inserted dump in order. With a 10-byte main dump and inserted dumps of 4 and 6
                // bytes, the total is 23 and the header is [2, 13, 17]. Offsets are cast to byte,
                // so only their low 8 bits are kept.
                int dumpHeadLength = 1 + item.D2_InsertedItems.Count;
                int dumpLength = dumpHeadLength + item.Dump.Length;
                foreach (var rInsertedItem in item.D2_InsertedItems)
                    dumpLength += rInsertedItem.Dump.Length;
                dbItem.Dump = new byte[dumpLength];
                dbItem.Dump[0] = (byte)item.D2_InsertedItems.Count;
                Array.Copy(item.Dump, 0, dbItem.Dump, dumpHeadLength, item.Dump.Length);
                int dumpHeadIndex = 1;
                int dumpIndex = dumpHeadLength + item.Dump.Length;
                foreach (var rInsertedItem in item.D2_InsertedItems)
                {
                    dbItem.Dump[dumpHeadIndex] = (byte)dumpIndex;
                    Array.Copy(rInsertedItem.Dump, 0, dbItem.Dump, dumpIndex, rInsertedItem.Dump.Length);
                    dumpIndex += rInsertedItem.Dump.Length;
                    dumpHeadIndex++;
                }
            }
            return dbItem;
        }

        /// <summary>
        /// собирает список бонусов для ItemPage
        /// </summary>
        public void CollectSetNames()
        {
            // Rebuilds SetNames from scratch on each call; entries are sorted by OrderString and
            // given Order values 1, 2, 3 and so on.
            SetNames = new Dictionary<string, TTQSetDesc>();
            List<KeyValuePair<string, TTQSetDesc>> tmpList = new List<KeyValuePair<string, TTQSetDesc>>();
            if (GameName == "TQ" || GameName == "GD")
                foreach (var key in Database.DB.ArzFileCollection.GetKeyList("SETS"))
                {
                    string itemDifficulty = "";
                    // The minimum starts at 250 and the maximum at 0. A set whose members are all
                    // skipped keeps these values, and its count is 0.
                    int iLevmin = 250; int iLevmax = 0;
                    System.Drawing.Color iColor = Item.GetColor(ItemStyle.Epic, false);
                    string sEmpowered = "";
                    var rDBSet = Database.DB.GetRecordFromFile(key, true);

                    var setMembers = rDBSet.GetAllStrings("setMembers");

                    int iCount = 0;
                    // Sets without a setMembers list are not added at all.
                    if (setMembers != null)
                    {
                        foreach (string setMember in setMembers)
                        {
                            var setItem = Database.DB.GetRecordFromFile(setMember, true);
                            if (setItem == null) continue;
                            int itemLevelRequirement = setItem.GetInt32("levelRequirement", 0); //Уровень требований от базовых подзаписей см baseitems
                            // A zero level requirement falls back to the requirements computed for
                            // that record.
                            if (itemLevelRequirement == 0)
                            {
                                //здесь пытаемся запросить уровень требования из файла в линии
                                var reqRec = Item.GetDynamicRequirementsFromRecordN(setMember);
                                if (reqRec != null) itemLevelRequirement = reqRec.LevelMin;
                            }
                            if (itemLevelRequirement < iLevmin) iLevmin = itemLevelRequirement;
                            if (itemLevelRequirement > iLevmax) iLevmax = itemLevelRequirement;
                            itemDifficulty = setItem.GetString("itemClassification", 0);
                            // Difficulty and colour are overwritten for each member, so the last
                            // member read decides them: "EPIC" gives the epic colour, and anything
                            // else gives legendary.
                            iColor = Item.GetColor((itemDifficulty.ToUpperInvariant() == "EPIC" ? ItemStyle.Epic : ItemStyle.Legendary), false);
                            iCount++;
                        }
                        sEmpowered = "";
                        // A set record key ending in "b.dbr" is labelled " [Empowered]".
                        if (key.EndsWith("b.dbr", StringComparison.OrdinalIgnoreCase)) sEmpowered = " [Empowered]";


                        string setName = rDBSet.GetString("setName", 0);
                        string itemRecordTagGender = Database.DB.GetTagGender(setName);
                        var sname = Database.DB.GetFriendlyName(setName, itemRecordTagGender);
                        // The record key is shown when the set name has no translation.
                        if (sname == null) sname = key;

                        var tSetDesc = new TTQSetDesc(GameName, setName, 0, sEmpowered, itemDifficulty, new SolidColorBrush(System.Windows.Media.Color.FromArgb(iColor.A,
                                                                                                                                iColor.R,
                                                                                                                                iColor.G,
                                                                                                                                iColor.B)),
                                                                                            iLevmin, iLevmax, iCount);
                        tmpList.Add(new KeyValuePair<string, TTQSetDesc>(key, tSetDesc));
                    }
                }

            if (GameName == "D2")
            {
                foreach (var setKey in D2Data.D2Database.DB.GetList("SETS", null))
                {
                    int iLevmin = 250;
                    int iLevmax = 0;
                    int iCount = 0;
                    // Every SETITEMS row is scanned for each set, and only rows whose "set" column
                    // equals the set key are counted.
                    foreach (var itemKey in D2Data.D2Database.DB.GetList("SETITEMS", null))
                    {
                        var trow = D2Data.D2Database.DB.GetRow("SETITEMS", itemKey);
                        if (trow["set"] == setKey)
                        {
                            int itemLevelRequirement = int.Parse(trow["lvl req"]);
                            if (itemLevelRequirement < iLevmin) iLevmin = itemLevelRequirement;
                            if (itemLevelRequirement > iLevmax) iLevmax = itemLevelRequirement;
                            iCount++;
                        }
                    }
                    TTQSetDesc tSetDesc = new TTQSetDesc(GameName, D2Data.D2Database.DB.GetRow("SETS", setKey)["name"], 0, "", "SetItem", new SolidColorBrush(System.Windows.Media.Colors.LimeGreen),

                                                                                        iLevmin, iLevmax, iCount);
                    tmpList.Add(new KeyValuePair<string, TTQSetDesc>(setKey, tSetDesc));
                }
            }
            tmpList.Sort(new Comparison<KeyValuePair<string, TTQSetDesc>>((a, b) => a.Value.OrderString.CompareTo(b.Value.OrderString)));
            int order = 1;
            foreach (var tSetDesc in tmpList)
            {
                tSetDesc.Value.Order = order++;
                SetNames.Add(tSetDesc.Key, tSetDesc.Value);
            }
        }

        internal void CollectBlueprintsList()
        {

            // Keys containing "TEST" are skipped. The blueprint's artifactName is upper-cased and
            // '/' becomes '\'. If that record is a LootItemTable, its lootName1 is used as the key
            // instead.
            foreach (var bkey in Database.DB.ArzFileCollection.GetKeyList("BLUEPRINTS"))
            {
                if (bkey.ToUpperInvariant().IndexOf("TEST") >= 0) continue;
                var bpRecord = Database.DB.GetRecordFromFile(bkey, false);
                var artifactId = bpRecord.GetString("artifactName", 0).ToUpperInvariant().Replace("/", "\\");
                bpRecord = Database.DB.GetRecordFromFile(artifactId, false);
                // A blueprint whose target record does not exist is logged to the console and
                // skipped.
                if (bpRecord == null) { Console.WriteLine("==== BUG ===" + artifactId + " not exist!!!"); continue; }
                if (bpRecord.GetString("Class", 0).StartsWith("LootItemTable", StringComparison.OrdinalIgnoreCase))
                    artifactId = bpRecord.GetString("lootName1", 0).ToUpperInvariant().Replace("/", "\\");
                if (Blueprints.ContainsKey(artifactId))
                {
                    // Both sides get a trailing ';' so only whole keys match. Adding "X\B1.DBR" to
                    // an entry holding "X\B10.DBR" searches for "X\B1.DBR;" in "X\B10.DBR;", finds
                    // nothing, and appends it.
                    if ((Blueprints[artifactId] + ";").IndexOf(bkey + ";") < 0) Blueprints[artifactId] += ";" + bkey;
                }
                else Blueprints.Add(artifactId, bkey);
            }
        }

        public void CollectCharacterSaveFilesList(UIElement toUIElement = null, RoutedEventHandler clickDelegate = null )
        {
            List<string> rChars;
            // "D2" lists the ".d2s" files in the save folder; other games list the character
            // folders under "main", whose save is taken to be player.gdc.
            if (GameName == "D2")         rChars = Directory.GetFiles(Path2Save, "*.d2s").ToList();
            else rChars = Directory.GetDirectories(
                        Path.Combine(this.Path2Save, "main")).Where(f => !f.Contains(@"\/__")).ToList();
            foreach (var rCharName in rChars)
            {
                string rCharFileName = rCharName;
                // The display name drops underscores and ".d2s", so "_Hero" gives "Hero".
                string cname = Path.GetFileName(rCharName).Replace("_", string.Empty).Replace(".d2s", string.Empty);
                if (GameName != "D2") rCharFileName = Path.Combine(rCharFileName, "player.gdc");
                var charDesc = new CharacterDescInfo(rCharFileName, cname);
                // A character whose name is already listed is not added again, but a context menu
                // still gets an entry for it.
                if (!CharacterDescs.Any(x => x.Name == cname)) CharacterDescs.Add(charDesc);
                if (toUIElement == null) continue;


                if (toUIElement is ContextMenu)
                {
                    var mi = new MenuItem();
                    mi.Header = cname;
                    mi.Click += clickDelegate;
                    (toUIElement as ContextMenu).Items.Add(mi);
                    continue;
                }

            }
            // Clearing ItemsSource before reassigning makes the ComboBox rebuild its items, even
            // though the same collection instance is set again.
            if (toUIElement is ComboBox) 
            {
                (toUIElement as ComboBox).ItemsSource = null;
                (toUIElement as ComboBox).ItemsSource = CharacterDescs; 
            }
        }
        /// <summary>
        /// поиск ключа в ini
        /// </summary>
        /// <param name="iniFileStream"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string FindIniValue(Stream iniFileStream, string key)
        {
            string iniValue = null;
            StreamReader sr = new StreamReader(iniFileStream);
            string[] records = sr.ReadToEnd().Split('\n');
            sr.Close();
            foreach (string reccord in records)
            {
                string[] fields = reccord.Split('=');
                if (fields[0].Trim().ToLowerInvariant() == "language") iniValue = fields[1].Trim();
                if (fields[0].Trim().ToLowerInvariant() == "fonts") GDGameLanguage = fields[1].Trim();
            }
            return iniValue;
        }
        public virtual event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event once for each given name, then once more for "HasError". Nothing is
        /// raised when there are no subscribers.
        /// </summary>
        protected virtual void NotifyPropertyChanged(params string[] propertyNames)
        {
            if (PropertyChanged != null)
            {
                foreach (var propertyName in propertyNames)
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("HasError"));
            }
        }

    }
}
