/*
 * Runs a background loop that checks, once a second, the last-write times of the transfer stash
 * and every character file. When the stash changes, its filter-matching items are added to the
 * database and removed from the stash, and the stash is saved after a backup. When a character
 * file changes, it is reloaded and passed to the window's dispatcher to refresh its pages. The
 * constructor loads the filters and records the current file times before starting the thread, so
 * files already on disk do not count as changed. Pause and stop share one reset event, so a paused
 * thread can still be woken to exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Xml.Linq;
using TQVaultData;

namespace miderix
{
    /// <summary>
    /// Автосборщик: следит за файлами сохранений; предметы панели передачи, подходящие под фильтры STORE
    /// из {Save}\MIDERIX\GrabFilter.xml, переносит в БД; при сохранении персонажа обновляет его страницы
    /// </summary>
    public class ThreadGrabItemsFromFiles
    {
        private MainWindow _window;
        private GameData _gameData;
        private DBHelper _dbHelper;
        private TextBlock _log;
        private DelegateMentorRefreshCharacterPages _refreshCharacter;
        private Thread _thread;
        private bool f_StopRequest = false;
        /// <summary>
        /// Starts signaled so the loop runs at once; Reset pauses it at the next wait.
        /// </summary>
        private ManualResetEvent _runEvent = new ManualResetEvent(true);
        private List<XElement> _filters = new List<XElement>();
        /// <summary>
        /// Last seen write time for each path. It is also updated after this class saves the stash
        /// itself.
        /// </summary>
        private Dictionary<string, DateTime> _fileTimes = new Dictionary<string, DateTime>();
        private SoundPlayer _spItemGrabbed = new SoundPlayer("Sounds/geo_success.wav");

        public ThreadGrabItemsFromFiles(MainWindow window, GameData gameData, DBHelper dbHelper, TextBlock log, DelegateMentorRefreshCharacterPages refreshCharacter)
        {
            _window = window;
            _gameData = gameData;
            _dbHelper = dbHelper;
            _log = log;
            _refreshCharacter = refreshCharacter;
            // Filters must load before the thread starts. A missing GrabFilter.xml makes
            // XDocument.Load throw, so construction fails.
            ReloadFilterXML();
            // Primes the time table, so the first poll sees no change.
            foreach (var file in WatchedFiles())
                FileChanged(file);
            _thread = new Thread(GrabFunc);
            _thread.Name = "GrabItemsFromFilesThread";
            // A background thread does not keep the process alive when the application exits.
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void StopRequest()
        {
            // Setting only the flag would leave a paused thread blocked, so the event is set as
            // well.
            f_StopRequest = true;
            _runEvent.Set();
        }

        public void TogglePauseThread(bool pause)
        {
            // Pausing blocks the loop at its next WaitOne; a pass already running finishes first.
            if (pause) _runEvent.Reset();
            else _runEvent.Set();
        }

        public void ReloadFilterXML()
        {
            var xdoc = XDocument.Load(Path.Combine(_gameData.Path2Save, "MIDERIX", "GrabFilter.xml"));
            // Keeps only filters whose Type is STORE in any letter case. A Filter element without
            // a Type attribute makes this line throw.
            _filters = xdoc.Root.Elements("Filter").Where(e => e.Attribute("Type").Value.ToUpperInvariant() == "STORE").ToList();
        }

        private IEnumerable<string> WatchedFiles()
        {
            // The list is rebuilt on every pass, so character files added to CharacterDescs are
            // picked up. The first check of a new file only records its time.
            return new[] { _gameData.transferStashFile }.Concat(_gameData.CharacterDescs.Select(c => c.File)).ToList();
        }

        /// <summary>
        /// файл изменился с прошлой проверки (первая проверка только запоминает время)
        /// </summary>
        private bool FileChanged(string file)
        {
            DateTime dt = File.GetLastWriteTime(file);
            // For a file seen before, any different time counts as a change, including an older
            // one.
            bool changed = _fileTimes.ContainsKey(file) && _fileTimes[file] != dt;
            _fileTimes[file] = dt;
            return changed;
        }

        private void GrabFunc()
        {
            while (!f_StopRequest)
            {
                _runEvent.WaitOne();
                // One-second poll interval. The stop flag is checked again after the sleep, so a
                // stop during the sleep ends the loop without another scan.
                Thread.Sleep(1000);
                if (f_StopRequest) break;
                try
                {
                    foreach (var file in WatchedFiles())
                    {
                        if (!FileChanged(file)) continue;
                        if (file == _gameData.transferStashFile)
                            GrabFromTransferStash(file);
                        else
                        {
                            // Loads the character by the name of the first description that owns
                            // this file. First throws if no description owns the file any more,
                            // and the catch below logs that.
                            var character = _gameData.LoadCharacter(_gameData.CharacterDescs.First(c => c.File == file).Name, file, 0);
                            // The refresh runs on the window's thread; BeginInvoke does not wait
                            // for it.
                            _window.Dispatcher.BeginInvoke(_refreshCharacter, character);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop goes on with the next pass. FileChanged has
                    // already stored the new time, so a failed file is not retried until it
                    // changes again.
                    Log(-1, "AutoGrabber ERROR: " + ex.Message);
                }
            }
        }

        private void GrabFromTransferStash(string file)
        {
            Stash stash = _gameData.LoadTransferStash4AG(file);
            int moved = 0;
            // ToList copies each sack, so removing items during the loop does not disturb the
            // enumeration.
            foreach (var sack in stash.Sack)
                foreach (var item in sack.ToList().Where(IsGrabbed))
                {
                    // Each item goes to the database before it leaves the sack. An exception here
                    // ends the pass before the stash is saved.
                    _dbHelper.AddItem(_gameData.CreateDBItemFromSSItem(item));
                    sack.RemoveItem(item);
                    moved++;
                }
            // Nothing is written when no item matched.
            if (moved == 0) return;
            // The backup is taken before the stash file is overwritten.
            _gameData.BackUpFiles(2, "_beforeAutoGrab");
            stash.Save(file);
            // Records the write time caused by this save, so the next poll does not treat it as a
            // change made by the game.
            FileChanged(file);
            Log(1, "AutoGrabber: " + moved.ToString() + " item(s) moved from " + Path.GetFileName(file) + " to DB");
            if (_gameData.AutoGrabberSoundOn) _spItemGrabbed.Play();
        }

        /// <summary>
        /// предмет подходит под один из фильтров: все Item Key="свойство предмета" Value совпадают
        /// </summary>
        private bool IsGrabbed(Item item)
        {
            // A filter with no Item children matches nothing. Otherwise every Item condition of a
            // filter must hold, and any one matching filter grabs the item.
            return _filters.Any(f => f.Elements("Item").Any() && f.Elements("Item").All(c =>
            {
                // The key names a public instance property of Item, looked up ignoring case. An
                // unknown key makes that condition fail.
                var p = typeof(Item).GetProperty(c.Attribute("Key").Value, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Values are compared as upper-cased strings, and a null property compares as an
                // empty string. For example, Key="prefixID" with Value="" matches an item whose
                // PrefixID is null or empty.
                return p != null && (p.GetValue(item) ?? "").ToString().ToUpperInvariant() == c.Attribute("Value").Value.ToUpperInvariant();
            }));
        }

        private void Log(int status, string text)
        {
            // Passes the row to the window's thread without waiting for it.
            _window.Dispatcher.BeginInvoke(new Action(() => _window.AddLogRowFunc(_log, status, text, true)));
        }
    }
}
