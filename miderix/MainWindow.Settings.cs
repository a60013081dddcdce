/*
 * Manages the main window's settings for the "GD" and "D2" game configurations. Game, save and
 * database paths come from combo-box drop-downs, folder dialogs or registry scans; each is checked
 * for marker files and written into config, which is saved at once. Accepting a database path also
 * places template files in a "MIDERIX" subfolder of the save folder, and when that path differs
 * from the loaded game data's database, the running DBHelper is stopped and replaced. The
 * remaining handlers turn radio-button choices into "0"/"1"/"2" config strings and push them live
 * onto dbHelper, NTQVGameData or the grabber thread when those objects exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Microsoft.Win32;
using System.Xml.Linq;

namespace miderix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolves the GD database path and seeds the per-save helper files. It returns false only
        /// when a non-URL path comes back empty from DB_Check; a remote URL is accepted as typed.
        /// </summary>
        private bool CheckGDDBPath()
        {
            // The button is reset to its remote-mode text before every check, and the URL branch
            // flips it, so its label always follows the current path.
            butConnectGDRemoteDB.IsEnabled = true;
            butConnectGDRemoteDB.Content = translation.Button_ToggleRemoteDBText;
            bool isURL = tbPath2GDDB.Text.StartsWith("http://");
            if (isURL)
            {
                butConnectGDRemoteDB.Content = translation.Button_ToggleLocalDBText;
            }
            else
            {
                // DB_Check is given the save folder and its result overwrites the textbox, so an
                // invalid entry is replaced by "" and the method stops here.
                tbPath2GDDB.Text = DB_Check("GD", tbPath2GDSave.Text);
                if (tbPath2GDDB.Text == "") return false;
            }

            // The path is persisted before the template files are touched, so a failing copy below
            // still leaves the accepted path in config.
            config.Path2GDDB = tbPath2GDDB.Text;
            config.Save();
            string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string miderixFolder = Path.Combine(tbPath2GDSave.Text, "MIDERIX");
            string filterFilenameSave = Path.Combine(miderixFolder, "GrabFilter.xml");

            // The template is copied only when the save folder has no filter yet, so an existing,
            // possibly edited, GrabFilter.xml is never overwritten.
            if (!File.Exists(filterFilenameSave))
                File.Copy(Path.Combine(appFolder, "GrabFilters", "GD-GrabFilter.xml"), filterFilenameSave, false);

            string mentorSettingsFilenameSave = Path.Combine(miderixFolder, "MentorSettings.xml");
            // MentorSettings.xml is created once as a document with a declaration and an empty
            // Group root element; an existing file is left as is.
            if (!File.Exists(mentorSettingsFilenameSave))
            {
                XDocument xdoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), null);
                xdoc.Add(new XElement("Group"));
                xdoc.Save(mentorSettingsFilenameSave);
            }

            // The helper is rebuilt only when game data is loaded and its database file differs
            // from the new path; with NTQVGameData null no helper is created here.
            if (NTQVGameData != null && tbPath2GDDB.Text != NTQVGameData.GetDBFileName())
            {
                // The old helper is stopped first so two helpers never serve the same window at
                // once.
                if (dbHelper != null) dbHelper.Stop();
                dbHelper = new DBHelper(NLogger, this, "GD", tbPath2GDDB.Text);
                // The new helper takes the current shared-DB radio state, since that state is
                // otherwise pushed only by the radio handlers.
                dbHelper.SharedDBEnabled = rbutSharedDBEnabled.IsChecked.Value;
                tbDBTotalItemsCount.Text = dbHelper.ItemsCount().ToString();
            }
            return true;
        }
        /// <summary>
        /// Each combo item holds an InlineUIContainer whose panel's second child is a Label
        /// carrying the path; the cast chain depends on that layout. Closing without a selection
        /// leaves cbi null and does nothing.
        /// </summary>
        private void tbPath2GDGame_DropDownClosed(object sender, EventArgs e)
        {
            ComboBoxItem cbi = (ComboBoxItem)tbPath2GDGame.SelectedItem;
            if (cbi == null) return;
            InlineUIContainer cont = (InlineUIContainer)cbi.Content;
            Panel sp = (Panel)cont.Child;
            Label label = (Label)sp.Children[1];
            tbPath2GDGame.Text = label.Content.ToString();
            // The path is validated and saved first, then all games are re-initialized with the
            // new value.
            CheckSelectedPath2GDGame();
            CheckGamesInitialization(true);
        }
        private void tbPath2GDSave_DropDownClosed(object sender, EventArgs e)
        {
            ComboBoxItem cbi = (ComboBoxItem)tbPath2GDSave.SelectedItem;
            if (cbi == null) return;
            InlineUIContainer cont = (InlineUIContainer)cbi.Content;
            Panel sp = (Panel)cont.Child;
            Label label = (Label)sp.Children[1];
            tbPath2GDSave.Text = label.Content.ToString();
            CheckSelectedPath2GDSave();
            CheckGamesInitialization(true);
        }
        /// <summary>
        /// Saves the game folder only when CheckPath2GDGame accepts it; otherwise an error box
        /// names the expected file, e.g. a folder "C:\G" yields "C:\G\Database\database.arz".
        /// </summary>
        private void CheckSelectedPath2GDGame()
        {
            if (CheckPath2GDGame(false))
            {
                config.Path2GDGame = tbPath2GDGame.Text;
                config.Save();
            }
            else
            {
                MessageBox.Show(string.Format("В указанной в настройках папке не обнаружены файлы игры + [{0}].", Path.Combine(tbPath2GDGame.Text, "Database", "database.arz")), null, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// The database file panel is enabled only for a valid save folder, and the folder is saved
        /// only then; a failure names the expected transfer.gst path.
        /// </summary>
        private void CheckSelectedPath2GDSave()
        {
            bool Check = CheckPath2GDSave(false);
            dpFileGDDB.IsEnabled = Check;
            if (Check)
            {
                config.Path2GDSave = tbPath2GDSave.Text;
                config.Save();
            }
            else
            {
                MessageBox.Show(string.Format("В указанной в настройках папке не обнаружены файлы сохранений [{0}].", Path.Combine(tbPath2GDSave.Text, "transfer.gst")), null, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// The dialog opens at the current text; Cancel changes nothing. Unlike the drop-down
        /// handler, a picked folder is validated but games are not re-initialized.
        /// </summary>
        private void butSelectGDGameFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = tbPath2GDGame.Text;
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                tbPath2GDGame.Text = dialog.SelectedPath;
                CheckSelectedPath2GDGame();
            }
        }
        private void butSelectGDSaveFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = tbPath2GDSave.Text;
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                tbPath2GDSave.Text = dialog.SelectedPath;
                CheckSelectedPath2GDSave();
            }
        }
        /// <summary>
        /// Fills the game combo boxes from registry entries under the GOG.com key. A 64-bit process
        /// reads the WOW6432Node branch, because entries written by 32-bit installers live there in
        /// the 64-bit view, while a 32-bit process reaches them through redirection.
        /// </summary>
        private void FindGameFolderInRegistryGOG()
        {
            bool is64BitProcess = Environment.Is64BitProcess;
            RegistryKey RK;
            try
            {
                if (is64BitProcess)
                    RK = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("WOW6432Node").OpenSubKey("GOG.com").OpenSubKey("Games");
                else
                    RK = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("GOG.com").OpenSubKey("Games");
                // The last OpenSubKey can return null without throwing, so it is routed into the
                // same catch.
                if (RK == null) throw new NullReferenceException();
            }
            catch (NullReferenceException)
            { //Игры GOG не установлены
                return;
            }
            // Each registry subkey name is paired with a game tag; the tag picks the target combo
            // box below.
            Dictionary<string, string> GOGGameKeys = new Dictionary<string, string>();
            GOGGameKeys.Add("1196955511", "TQ");
            GOGGameKeys.Add("1449651388", "GD");
            foreach (KeyValuePair<string, string> kvp in GOGGameKeys)
            {
                try
                {
                    // A game whose subkey is absent leaves gameRK null, so GetValue throws and the
                    // empty catch skips just that game.
                    RegistryKey gameRK = RK.OpenSubKey(kvp.Key);
                    object workingDirValue = gameRK.GetValue("WORKINGDIR", null);
                    if (workingDirValue == null) continue;
                    string workingDir = workingDirValue.ToString();
                    // Doubled backslashes are collapsed, e.g. a value holding "C:\\Games" becomes
                    // "C:\Games"; the "TQ" tag goes to the TQ combo, every other tag to the GD
                    // combo.
                    AddPath2Combobox("GOG", workingDir.Replace("\\\\", "\\"), kvp.Value == "TQ" ? tbPath2TQGame : tbPath2GDGame);
                }
                catch
                { }
            }
        }
        /// <summary>
        /// Offers the default save folder beneath the user's Documents folder; it is added without
        /// checking that it exists.
        /// </summary>
        private void FindGDSaveFolder()
        {
            string GDSaveFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\My Games\Grim Dawn\save";
            AddPath2Combobox("Default", GDSaveFolder, tbPath2GDSave);
        }
        private void butConnectGDRemoteDB_Click(object sender, RoutedEventArgs e)
        {
            if (tbPath2GDDB.Text.StartsWith(@"\\") || tbPath2GDDB.Text.StartsWith("http://"))
            {
                tbPath2GDDB.Text = Path.Combine(tbPath2GDSave.Text, "MIDERIX", "miderixGD.db");
                CheckGamesInitialization(true);
                return;
            }

            // Otherwise the host picker opens, owned by this window and localized, with the
            // current game name filled in.
            var ScanServersWindow = new SelectRemoteDBHostWindow();
            ScanServersWindow.Owner = this;
            translation.LocalizeScanServersWindow(ScanServersWindow);

            ScanServersWindow.tbGameName.Text = NTQVGameData.GameName;
            bool? dialogResult = ScanServersWindow.ShowDialog();
            if (dialogResult == true)
            {
                tbPath2GDDB.Text = "http://" + ScanServersWindow.HostsList.SelectedItem.ToString() + ":" + config.SharedDBPort + "/ntqv2db/" + NTQVGameData.GameName;
                CheckGamesInitialization(true);
            }
        }
        #region D2Data
        /// <summary>
        /// Check if the game path is valid
        /// </summary>
        /// <returns>True: if file exist, false is file is missing</returns>
        private bool CheckD2GamePaths()
        {
            // The save folder is checked first because the database path is resolved inside it;
            // the game folder is checked last.
            if (!CheckPath2D2Save(true))
                return false;
            // The database panel is enabled as soon as the save folder passes, even if the later
            // checks fail.
            dpFileD2DB.IsEnabled = true;
            if (!CheckD2DBPath())
                return false;

            if (!CheckPath2D2Game(true))
                return false;

            D2Data.D2Database.IsD2R = true;

            int i = tbPath2D2Game.Text.IndexOf(@"\mods\", StringComparison.OrdinalIgnoreCase);
            if (i > 0)
                D2Data.D2Database.IsD2R = true;
            return true;
        }
        /// <summary>
        /// Check where the save location if exist
        /// </summary>
        /// <param name="logging">Log not found to window</param>
        private bool CheckPath2D2Save(bool logging)
        {
            string check;
            // Two stash file names are accepted; the second is tried only when the first is
            // absent.
            check = Path.Combine(tbPath2D2Save.Text, "_LOD_SharedStashSave.sss");

            if (!File.Exists(check))
            {
                check = Path.Combine(tbPath2D2Save.Text, "SharedStashSoftCoreV2.d2i");
            }

            bool chk = File.Exists(check);
            // The ListBoxItem only builds the message text; the row added to lbLOG comes from
            // AddLogRow.
            if (!chk && logging)
            {
                ListBoxItem lbi = new ListBoxItem();
                lbi.Foreground = new SolidColorBrush(Colors.DarkOrange);
                lbi.Content = "!!!ОШИБКА!!! Папка с файлами сохранения DIABLO II не найдена по сохраненному в настройках пути: [" + tbPath2D2Save.Text + "]";
                this.AddLogRow(this.lbLOG, -1, lbi.Content.ToString(), true);
            }

            // A valid save folder also resolves the database path, so choosing a save folder alone
            // prepares the database and filter files.
            if (chk)
                CheckD2DBPath();
            return chk;
        }
        //Check where installation of the game is.
        private bool CheckPath2D2Game(bool logging)
        {
            string check;
            // Three marker files are tried in order, Storm.dll, d2r.exe, modinfo.json; a folder
            // holding any one of them is accepted, and check keeps the last name tried.
            check = Path.Combine(tbPath2D2Game.Text, "Storm.dll");
            if (!File.Exists(check))
            {
                check = Path.Combine(tbPath2D2Game.Text, "d2r.exe");
            }
            if (!File.Exists(check))
            {
                check = Path.Combine(tbPath2D2Game.Text, "modinfo.json");
            }
            bool chk = File.Exists(check);
            if (!chk && logging)
            {
                ListBoxItem lbi = new ListBoxItem();
                lbi.Foreground = new SolidColorBrush(Colors.DarkOrange);
                lbi.Content = "!!!ОШИБКА!!! Папка с файлами игры DIABLO II не найдена по сохраненному в настройках пути:" + check + "]";
                this.AddLogRow(this.lbLOG, -1, lbi.Content.ToString(), true);
            }
            return chk;
        }
        /// <summary>
        /// Ensures a local miderixD2.db exists, creating it through the create-folder handler,
        /// which ignores its sender and event arguments. It returns true even when that copy fails.
        /// </summary>
        private bool CheckLocalD2DBPath()
        {
            string newLocation = Path.Combine(tbPath2D2Save.Text, "MIDERIX", "miderixD2.db");
            if (!File.Exists(newLocation))
            {
                tbPath2D2DB.Text = translation.TextBoxTQDBFileNotFoundText;
                butCreateD2DBFolder.IsEnabled = true;
                butCreateD2DBFolder_Click(null, null);
            }
            // The Backup\Characters folder is created on every call; CreateDirectory does nothing
            // when it already exists.
            Directory.CreateDirectory(Path.Combine(tbPath2D2Save.Text, "MIDERIX", "Backup", "Characters"));
            tbPath2D2DB.Text = newLocation;
            return true;
        }
        private bool CheckD2DBPath()
        {
            bool isURL = tbPath2D2DB.Text.StartsWith("http://");
            if (isURL)
            {
            }
            else
            {
                tbPath2D2DB.Text = DB_Check("D2", tbPath2D2Save.Text);
                if (tbPath2D2DB.Text == "") return false;
            }

            config.Path2D2DB = tbPath2D2DB.Text;
            config.Save();
            string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string miderixFolder = Path.Combine(tbPath2D2Save.Text, "MIDERIX");
            string filterFilenameSave = Path.Combine(miderixFolder, "GrabFilter.xml");
            // The D2 filter template is copied only into a save folder that lacks GrabFilter.xml.
            if (!File.Exists(filterFilenameSave))
                File.Copy(Path.Combine(appFolder, "GrabFilters", "D2-GrabFilter.xml"), filterFilenameSave, false);

            // As for GD, the helper is replaced only when loaded game data reports a different
            // database file.
            if (NTQVGameData != null && tbPath2D2DB.Text != NTQVGameData.GetDBFileName())
            {
                if (dbHelper != null) dbHelper.Stop();
                dbHelper = new DBHelper(NLogger, this, "D2", tbPath2D2DB.Text);
                dbHelper.SharedDBEnabled = rbutSharedDBEnabled.IsChecked.Value;
                tbDBTotalItemsCount.Text = dbHelper.ItemsCount().ToString();
            }
            return true;
        }
        /// <summary>
        /// After a folder is picked it is validated, and the restart notice appears whenever a save
        /// folder is also set, whatever the validation result.
        /// </summary>
        private void butSelectD2GameFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = tbPath2D2Game.Text;
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                tbPath2D2Game.Text = dialog.SelectedPath;

                // check the if the file is the right file.
                CheckSelectedPath2D2Game();
                if (!string.IsNullOrEmpty(tbPath2D2Save.Text))
                {
                    MessageBox.Show("Please restart the program so we can edit core engine files\nMake sure your mod and save locations are correct please!");
                }
            }
        }
        /// <summary>
        /// The same flow for the save folder; the restart notice depends on the game path being
        /// non-empty.
        /// </summary>
        private void butSelectD2SaveFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = tbPath2D2Save.Text;
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                tbPath2D2Save.Text = dialog.SelectedPath;
                CheckSelectedPath2D2Save();
                if (!string.IsNullOrEmpty(tbPath2D2Game.Text))
                {
                    MessageBox.Show("Please restart the program so we can edit core engine files\nMake sure your mod and save locations are correct please!");
                }
            }
        }
        /// <summary>
        /// Creates MIDERIX in the save folder and copies the blank miderix.db from the application
        /// folder as miderixD2.db. The copy does not overwrite, so an existing file makes it throw;
        /// the error box then shows and games are not re-initialized.
        /// </summary>
        private void butCreateD2DBFolder_Click(object sender, RoutedEventArgs e)
        {
            string newLocation;
            newLocation = Path.Combine(tbPath2D2Save.Text, "MIDERIX");
            Directory.CreateDirectory(newLocation);
            newLocation = Path.Combine(newLocation, "miderixD2.db");
            string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            try
            {
                File.Copy(Path.Combine(appFolder, "miderix.db"), newLocation, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не могу скопировать файл пустой БД в папку с сохранениями." + "\n" + ex.Message, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            CheckGamesInitialization(true);
        }
        /// <summary>
        /// Saves the game folder only when one of the three marker files is present; the message
        /// lists all three names.
        /// </summary>
        private void CheckSelectedPath2D2Game()
        {
            if (CheckPath2D2Game(false))
            {
                config.Path2D2Game = tbPath2D2Game.Text;
                config.Save();
            }
            else
            {
                MessageBox.Show("The game files not found: [ Storm.dll || d2r.exe || modinfo.json ].", null, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// The database panel follows the save-folder check, and the path is saved only when a
        /// stash file is found.
        /// </summary>
        private void CheckSelectedPath2D2Save()
        {
            bool Check = CheckPath2D2Save(false);
            dpFileD2DB.IsEnabled = Check;
            if (Check)
            {
                config.Path2D2Save = tbPath2D2Save.Text;
                config.Save();
            }
            else
            {
                MessageBox.Show("The public stash file not found: [ _LOD_SharedStashSave.sss || SharedStashSoftCoreV2.d2i ].", null, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        
        /// <summary>
        /// Selecting a D2 game entry also derives the matching save folder, saves both paths and
        /// closes the window.
        /// </summary>
        public void tbPath2D2Game_DropDownClosed(object sender, EventArgs e)
        {
            ComboBoxItem cbi = (ComboBoxItem)tbPath2D2Game.SelectedItem;
            if (cbi == null) return;
            InlineUIContainer cont = (InlineUIContainer)cbi.Content;
            Panel sp = (Panel)cont.Child;
            Label label = (Label)sp.Children[1];
            tbPath2D2Game.Text = label.Content.ToString();

            // The pattern matches the last path segment ending in ".mpq", backslash included; it
            // is case-sensitive, so ".MPQ" does not match.
            string pattern = @"\\([^\\]+)\.mpq$";
            Regex regex = new Regex(pattern);
            Match match = regex.Match(label.Content.ToString());

            if (match.Success)
            {
                // match.Value keeps the leading backslash, e.g. "...\mods\Foo\Foo.mpq" yields
                // "\Foo.mpq", then "\Foo", which is appended straight onto the mods save folder
                // path.
                string filename = match.Value;
                filename = filename.Replace(".mpq", "");
                tbPath2D2Save.Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Saved Games\Diablo II Resurrected\mods" + filename;

                Properties.Settings.Default.Path2D2Game = tbPath2D2Game.Text;
                Properties.Settings.Default.Path2D2Save = tbPath2D2Save.Text;

                Properties.Settings.Default.Save();
            }
            else
            {
                // Entries without an .mpq file, such as the retail install folder, fall back to
                // the base save folder under the user profile.
                MessageBox.Show("Pattern not found in the input.");
                tbPath2D2Save.Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Saved Games\Diablo II Resurrected\";
            }
            
            // Both paths are validated, which may show error boxes, before the XML generation
            // steps run.
            CheckSelectedPath2D2Game();
            CheckSelectedPath2D2Save();
            GenerateXML_ReadStart();
            GenerateXML_ReadStartSet();
            // Reset returns every stored setting to its default, so after this block only the two
            // paths keep non-default values.
            Properties.Settings.Default.Reset();
            Properties.Settings.Default.Path2D2Game = tbPath2D2Game.Text;
            Properties.Settings.Default.Path2D2Save = tbPath2D2Save.Text;
            Properties.Settings.Default.Save();
            // The marker file exists only while the game path lacks "ReMoDDeD". The path is
            // relative to the working directory, so a missing References folder makes File.Create
            // throw; Dispose releases the handle at once.
            if (!tbPath2D2Game.Text.Contains("ReMoDDeD"))
            {
                File.Create("References/playing_vnp.txt").Dispose();
            }
            else
            {
                if (File.Exists("References/playing_vnp.txt"))
                    File.Delete("References/playing_vnp.txt");
            }

            //this fixes some of the file lock errors from closing too fast.
            System.Threading.Thread.Sleep(2000);
            // The window closes after every selection here, including the not-found branch.
            Close();
        }
        /// <summary>
        /// Same item layout as the other drop-downs: the Label text becomes the save path, which is
        /// validated before games re-initialize.
        /// </summary>
        private void tbPath2D2Save_DropDownClosed(object sender, EventArgs e)
        {
            ComboBoxItem cbi = (ComboBoxItem)tbPath2D2Save.SelectedItem;
            if (cbi == null) return;
            InlineUIContainer cont = (InlineUIContainer)cbi.Content;
            Panel sp = (Panel)cont.Child;
            Label label = (Label)sp.Children[1];
            tbPath2D2Save.Text = label.Content.ToString();
            CheckSelectedPath2D2Save();
            CheckGamesInitialization(true);
        }
        /// <summary>
        /// The same remote/local toggle as for GD, reverting to miderixD2.db in the save folder's
        /// MIDERIX subfolder.
        /// </summary>
        private void butConnectD2RemoteDB_Click(object sender, RoutedEventArgs e)
        {
            if (tbPath2D2DB.Text.StartsWith(@"\\") || tbPath2D2DB.Text.StartsWith("http://"))
            {
                tbPath2D2DB.Text = Path.Combine(tbPath2D2Save.Text, "MIDERIX", "miderixD2.db");
                CheckGamesInitialization(true);
                return;
            }
            var ScanServersWindow = new SelectRemoteDBHostWindow();
            ScanServersWindow.Owner = this;
            translation.LocalizeScanServersWindow(ScanServersWindow);

            ScanServersWindow.tbGameName.Text = NTQVGameData.GameName;
            bool? dialogResult = ScanServersWindow.ShowDialog();
            if (dialogResult == true)
            {
                tbPath2D2DB.Text = "http://" + ScanServersWindow.HostsList.SelectedItem.ToString() + ":" + config.SharedDBPort + "/ntqv2db/" + NTQVGameData.GameName;
                CheckGamesInitialization(true);
            }
        }
        /// <summary>
        /// Rebuilds the D2 game combo from the install folder and its mod folders. The uninstall
        /// key's InstallLocation is used when the key exists; otherwise the fallback below runs.
        /// </summary>
        private void FindD2GameFolderInRegistry()
        {
            string installLocation = "";
            RegistryKey rkD2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Diablo II Resurrected");

            if (rkD2 != null)
            {
                object value = rkD2.GetValue("InstallLocation");
                // If the key exists but lacks the value, installLocation stays "" and the fallback
                // scan is not tried.
                if (value != null)
                {
                    installLocation = value.ToString();
                }
            }
            else
            {
                //Getting a true install location seems to not be possible via registry after the game is updated with new exe. The only way now is detecting the d2r.exe.
                string subKeyPath = @"System\GameConfigStore\Children";

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                {
                    using (RegistryKey subKey = baseKey.OpenSubKey(subKeyPath))
                    {
                        if (subKey != null)
                        {
                            string[] subSubKeyNames = subKey.GetSubKeyNames();
                            List<string> matchedFilePaths = new List<string>();

                            foreach (string subSubKeyName in subSubKeyNames)
                            {
                                using (RegistryKey subSubKey = subKey.OpenSubKey(subSubKeyName))
                                {
                                    // Each child key is checked for a MatchedExeFullPath value,
                                    // and only paths containing "D2R.exe" with that exact casing
                                    // are collected.
                                    if (subSubKey.GetValue("MatchedExeFullPath") != null)
                                    {
                                        string matchedExeFullPath = subSubKey.GetValue("MatchedExeFullPath").ToString();
                                        if (matchedExeFullPath.Contains(@"D2R.exe"))
                                            matchedFilePaths.Add(matchedExeFullPath);
                                    }
                                }
                            }

                            // Exactly one match gives the install folder by stripping "\D2R.exe";
                            // two or more only raise a notice, so installLocation stays "".
                            if (matchedFilePaths.Count == 1)
                            {
                                installLocation = matchedFilePaths[0].Replace(@"\D2R.exe", "");
                            }

                            if (matchedFilePaths.Count >= 2)
                                MessageBox.Show("If you experience mod loading issues, please contact Renritia in Discord", "Multiple Install Locations found!");
                        }
                    }
                }
            }
            // Mainly to get mods for D2 saves

            string modPath = Path.Combine(installLocation, "Mods");
            // With an empty installLocation, modPath becomes the relative "Mods", resolved against
            // the working directory; a missing folder yields no mod entries.
            string[] folderPaths = Directory.Exists(modPath) ? Directory.GetDirectories(modPath) : new string[0];
            string addedPath = "";
            // The combo is cleared so repeated scans do not duplicate entries; the install folder
            // is always added first.
            tbPath2D2Game.Items.Clear();
            AddPath2Combobox("Retail", installLocation, tbPath2D2Game);


            foreach(string folderPath in folderPaths)
            {

                // Folders are skipped when their full path contains "Backup" or "docs" anywhere,
                // not only in the final name.
                if (!folderPath.Contains("Backup") &&
                    !folderPath.Contains("docs"))
                {
                    // Each mod entry points at a file named after its folder, e.g. "Mods\Foo"
                    // gives "Mods\Foo\Foo.mpq"; the file's existence is not checked.
                    string expectedFilePath = Path.GetFileName(folderPath) + ".mpq";
                    addedPath = Path.GetFileName(folderPath);
                    AddPath2Combobox(addedPath, Path.Combine(folderPath, (expectedFilePath)), tbPath2D2Game);
                }
                
            }
            // Same reset-then-store pattern as the drop-down handler, keeping only the two path
            // settings.
            Properties.Settings.Default.Reset();
            Properties.Settings.Default.Path2D2Game = tbPath2D2Game.Text;
            Properties.Settings.Default.Path2D2Save = tbPath2D2Save.Text;
            Properties.Settings.Default.Save();
        }

        #endregion

        #region Language
        /// <summary>
        /// Builds one styled radio button per file in the relative Localization folder, labelled
        /// with the file name without extension. All share one group, so checking one unchecks the
        /// others.
        /// </summary>
        public void ReadTranslationFiles()
        {
            dpLanguage.Children.Clear();
            foreach (string tl in Directory.GetFiles("Localization"))
            {
                RadioButton rb = new RadioButton();
                rb.Content = Path.GetFileNameWithoutExtension(tl);
                rb.HorizontalAlignment = HorizontalAlignment.Left;
                rb.Padding = new Thickness(8, -2, 8, -2);
                rb.Height = 24;
                rb.VerticalAlignment = VerticalAlignment.Top;
                rb.SetValue(StyleProperty, this.FindResource("ButtonGood"));
                rb.SetValue(Control.ForegroundProperty, new SolidColorBrush(Colors.White));
                rb.GroupName = "rgLanguage";
                rb.FontSize = 18;
                rb.SetValue(TemplateProperty, this.FindResource("RadioButtonControlTemplate1"));
                rb.Margin = new Thickness(0, 5, 0, 5);
                // Every button uses the same Checked handler, which receives the chosen button as
                // sender.
                rb.Checked += new RoutedEventHandler(rbutLanguageDefault_Checked);
                dpLanguage.Children.Add(rb);
            }
            // The configured language is matched case-insensitively; First throws
            // InvalidOperationException when no file matches, and setting IsChecked fires the
            // Checked handler.
            dpLanguage.Children.OfType<RadioButton>().Where(rb => rb.Content.ToString().ToUpperInvariant() == config.InterfaceLanguage.ToUpperInvariant()).First().IsChecked = true;
        }

        /// <summary>
        /// Only the last OpenSubKey opens its key for writing. Any missing key or access error is
        /// swallowed, so nothing is written.
        /// </summary>
        public void SetRegistryWebBrowserHack()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE").OpenSubKey("Microsoft").OpenSubKey("Internet Explorer").OpenSubKey("Main").OpenSubKey("FeatureControl").OpenSubKey("FEATURE_BROWSER_EMULATION", true);
                // The value name is fixed, so the entry affects only a process whose executable is
                // named miderix.exe.
                rk.SetValue("miderix.exe", 11000, RegistryValueKind.DWord);
            }
            catch (Exception) { }

        }
        #endregion
        #region Gameplay settings handlers       
        /// <summary>
        /// The setting is stored as "1"/"0", and a running helper switches mode at once instead of
        /// waiting for a restart.
        /// </summary>
        private void rbutClearEnhancementsOn_Checked(object sender, RoutedEventArgs e)
        {
            config.ClearEnhancementsOnImport = "1";
            config.Save();
            if (dbHelper != null) dbHelper.ToggleClearEchancementsMode(true);
        }
        private void rbutClearEnhancementsOff_Checked(object sender, RoutedEventArgs e)
        {
            config.ClearEnhancementsOnImport = "0";
            config.Save();
            if (dbHelper != null) dbHelper.ToggleClearEchancementsMode(false);
        }
        #endregion

        #region Attributes filter settings handlers
        /// <summary>
        /// Filter types are stored as "0" Simple, "1" INGAME and "2" GDS. Each handler clears the
        /// filter panel first so no controls from the previous type remain.
        /// </summary>
        private void RbutAttrFilterINGAME_Checked(object sender, RoutedEventArgs e)
        {
            FilterPanelAttributes.Children.Clear();
            butAddFilter.Content = "+";
            FilterPanelAttributes.Visibility = Visibility.Visible;
            config.AttributeFilterType = "1";
            config.Save();
            if (NTQVGameData != null) FillAttributesTree();
        }
        /// <summary>
        /// GDS mode hides the attribute panel and uses translated button text, while the other two
        /// modes show the panel with a "+" button.
        /// </summary>
        private void RbutAttrFilterGDS_Checked(object sender, RoutedEventArgs e)
        {
            FilterPanelAttributes.Children.Clear();
            butAddFilter.Content = translation.Button_GDSFilterAdd;
            FilterPanelAttributes.Visibility = Visibility.Collapsed;
            config.AttributeFilterType = "2";
            config.Save();
            if (NTQVGameData != null) FillAttributesTree();
        }
        private void RbutAttrFilterSimple_Checked(object sender, RoutedEventArgs e)
        {
            FilterPanelAttributes.Children.Clear();
            butAddFilter.Content = "+";
            FilterPanelAttributes.Visibility = Visibility.Visible;
            config.AttributeFilterType = "0";
            config.Save();
            if (NTQVGameData != null) FillAttributesTree();
        }
        #endregion

        #region WinGameFilesMonitor settings handlers on MainWindow
        /// <summary>
        /// The grabber thread starts only when game data is loaded and the game is not "D2"; each
        /// enable creates a new ThreadGrabItemsFromFiles and replaces the stored reference.
        /// </summary>
        private void rbutGrabberEnabled_Checked(object sender, RoutedEventArgs e)
        {
            config.AutoGatherer = "1";
            config.Save();
            if (NTQVGameData != null && NTQVGameData.f_DataLoaded)
                if(NTQVGameData.GameName != "D2")
                    giffThread = new ThreadGrabItemsFromFiles(this, NTQVGameData, dbHelper, lbLOG, MentorRefreshCharacterPages);
        }
        /// <summary>
        /// Disabling only requests a stop and keeps the thread reference; config is saved even when
        /// no data is loaded.
        /// </summary>
        private void rbutGrabberDisabled_Checked(object sender, RoutedEventArgs e)
        {
            config.AutoGatherer = "0";
            config.Save();
            if (NTQVGameData != null && NTQVGameData.f_DataLoaded)
                if(giffThread != null)
                    giffThread.StopRequest();
        }

        /// <summary>
        /// The sound flag reaches loaded game data at once; without it only config changes.
        /// </summary>
        private void rbutGrabberSoundOn_Checked(object sender, RoutedEventArgs e)
        {
            config.Sound = "1";
            config.Save();
            if (NTQVGameData != null) NTQVGameData.AutoGrabberSoundOn = true;
        }
        private void rbutGrabberSoundOff_Checked(object sender, RoutedEventArgs e)
        {
            config.Sound = "0";
            config.Save();
            if (NTQVGameData != null) NTQVGameData.AutoGrabberSoundOn = false;
        }
        #endregion

        #region SharedDB
        /// <summary>
        /// Shared-DB mode is stored and applied to the live helper; a helper created later reads
        /// the radio button instead.
        /// </summary>
        private void rbutSharedDBEnabled_Checked(object sender, RoutedEventArgs e)
        {
            config.SharedDB = "1";
            config.Save();
            if (dbHelper != null) dbHelper.SharedDBEnabled = true;
        }
        private void rbutSharedDBDisabled_Checked(object sender, RoutedEventArgs e)
        {
            config.SharedDB = "0";
            config.Save();
            if (dbHelper != null) dbHelper.SharedDBEnabled = false;
        }
        #endregion

        #region Builder Mode
        /// <summary>
        /// The builder tab and suits tab are enabled only when a game is initialized, it is "GD"
        /// and builder mode is "1", so the disabling handler always turns both off.
        /// </summary>
        private void rbutBuilderModeEnabled_Checked(object sender, RoutedEventArgs e)
        {
            config.BuilderMode = "1";
            config.Save();
            tbBuilder.IsEnabled = f_GameInitialized && CurrentGame == "GD" && config.BuilderMode == "1";
            tiItemsBuilderSuits.IsEnabled = f_GameInitialized && CurrentGame == "GD" && config.BuilderMode == "1";

        }
        private void rbutBuilderModeDisabled_Checked(object sender, RoutedEventArgs e)
        {
            config.BuilderMode = "0";
            config.Save();
            tbBuilder.IsEnabled = f_GameInitialized && CurrentGame == "GD" && config.BuilderMode == "1";
            tiItemsBuilderSuits.IsEnabled = f_GameInitialized && CurrentGame == "GD" && config.BuilderMode == "1";
        }
        #endregion
        /// <summary>
        /// For "ReMoDDeD" game paths, writes eight embedded text resources into the relative
        /// TempGen folder and copies two string tables from the game's data folder, overwriting
        /// older copies; a missing source file makes File.Copy throw.
        /// </summary>
        private void CreateRMDTXT()
        {
            if (tbPath2D2Game.Text.Contains("ReMoDDeD"))
            {
                if (!Directory.Exists("TempGen"))
                    Directory.CreateDirectory("TempGen");
                File.WriteAllText("TempGen/uniqueitems.txt", Properties.Resources.uniqueitems);
                File.WriteAllText("TempGen/armor.txt", Properties.Resources.armor);
                File.WriteAllText("TempGen/weapons.txt", Properties.Resources.weapons);
                File.WriteAllText("TempGen/misc.txt", Properties.Resources.misc);
                File.WriteAllText("TempGen/setitems.txt", Properties.Resources.setitems);
                File.WriteAllText("TempGen/sets.txt", Properties.Resources.sets);
                File.WriteAllText("TempGen/itemtypes.txt", Properties.Resources.itemtypes);
                File.WriteAllText("TempGen/itemstatcost.txt", Properties.Resources.itemstatcost);
                File.Copy(tbPath2D2Game.Text + "/data/local/lng/strings/item-modifiers.json", "TempGen/item-modifiers.json", true);
                File.Copy(tbPath2D2Game.Text + "/data/local/lng/strings/item-names.json", "TempGen/item-names.json", true);
            }

            // VerifyAutoGenFiles runs for every game path, whether or not files were written
            // above.
            VerifyAutoGenFiles();
        }
    }
}
