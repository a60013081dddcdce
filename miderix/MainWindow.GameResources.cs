/*
 * Unpacks game archives and builds XML data reports on worker threads for the main window,
 * alongside small helper types for weighted loot per level. Both worker classes pause the DB
 * helper's redraw thread and the item-grabbing thread in their constructor, start a new thread
 * running func, and resume both at the end of func, so each pause stays paired with a resume.
 * Every UI update from a worker goes through the control's Dispatcher with BeginInvoke, because
 * the text box, progress bar and buttons belong to the UI thread. Extraction mirrors selected game
 * folders into the output path, while PrintDBThread fills an XDocument chosen by a number and
 * shows it as text.
 */
using D2Data;
using DBModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.Security.Policy;
using System.Security.RightsManagement;
using System.Security.Authentication;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using CASCLibNET;
using TQVaultData;

namespace miderix {
	/// <summary>
	/// Логика взаимодействия для MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window {
		/// <summary>
		/// A match means the input holds a character other than a digit, dot or minus: "12.5" has
		/// no match, "1a" matches at "a".
		/// </summary>
		private static readonly Regex _regexDigitOnly = new Regex("[^0-9.-]+");  // regex that matches (!) disallowed text
		// create logger
		private static Logger NLogger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Each of these events starts unsignaled; as AutoResetEvent, a Set releases one waiting
		/// thread and then resets itself.
		/// </summary>
		private static EventWaitHandle filteringWaitHandle = new AutoResetEvent(false);
		private static EventWaitHandle recalcCollectionWaitHandle = new AutoResetEvent(false);
		private static EventWaitHandle redrawCollectionWaitHandle = new AutoResetEvent(false);
		/// <summary>
		/// Registered under the name "currentGame" with a null default; bindings use that
		/// registered name, not the field name.
		/// </summary>
		public static readonly DependencyProperty MyTitleProperty = DependencyProperty.Register("currentGame", typeof(string), typeof(MainWindow), new UIPropertyMetadata(null));
		#region класс CLoreNoteInfo...
		private class CLoreNoteInfo {
			DBRecordCollection dbr = null;
			string subheader = null;
			string title = null;
		}
		#endregion

		#region класс LootData...
		/// <summary>
		/// id and lvl are fixed at construction, while weight and diffLvl can be changed
		/// afterwards.
		/// </summary>
		private class LootData {
			public string id { get; }
			public int lvl { get; }
			public int weight { get; set; }
			public int diffLvl { get; set; }
			public LootData(string id, int lvl, int weight, int diffLvl) {
				this.id = id;
				this.lvl = lvl;
				this.weight = weight;
				this.diffLvl = diffLvl;
			}
		}
		#endregion

		#region класс LevelData...
		private class LevelData {
			public int lvl = 0;
			public List<LootData> loots { get; set; }
			private int _sum = 0;
			/// <summary>
			/// Recomputed from loots on every read, with _sum holding only the last result: weights
			/// 3, 5 and 2 give 10, and an empty list gives 0.
			/// </summary>
			public int sum {
				get {
					_sum = 0;
					foreach (LootData loot in loots)
						_sum += loot.weight;
					return _sum;
				}
			}
			public LevelData(int lvl) {
				this.lvl = lvl;
				loots = new List<LootData>();
				_sum = 0;
			}
			public void AddLoot(LootData loot) {
				loots.Add(loot);
			}
		}
		#endregion

		#region класс ExtractGameResoursesThread...
		/// <summary>
		/// The constructor does all the setup and starts the work; the thread is not marked as
		/// background, so the process stays alive until extraction ends.
		/// </summary>
		private class ExtractGameResoursesThread {
			Thread thread = null;
			TextBox tb = null;
			ProgressBar pb = null;
			string game;
			string path2game;
			string path2extract;
			bool extractDB;
			bool extractRES;
			bool extractTXT;
			int fileCount = 0;
			/// <summary>
			/// Each path is read relative to the game folder and written under the same relative
			/// path in the extract folder; the D2 branch replaces this list.
			/// </summary>
			string[] folders = { "database", "resources", "resources\\xpack", "resources\\xpack2", "resources\\xpack3",
				"text", "localization",
				"gdx1\\database", "gdx1\\resources", "survivalmode1\\database", "survivalmode1\\resources",
				"gdx2\\database", "gdx2\\resources",
				"survivalmode2\\database", "survivalmode2\\resources",
				"mods\\survivalmode\\database", "mods\\survivalmode\\resources"};
			ThreadGrabItemsFromFiles _threadGrabItems = null;
			DBHelper _dbHelper = null;
			public ExtractGameResoursesThread(string path2game, string path2extract, TextBox tbLog, ProgressBar progressBar, string game, bool extractDB, bool extractRES, bool extractTXT, DBHelper dbHelper, ThreadGrabItemsFromFiles threadGrabItems) {
				tb = tbLog;
				this.path2game = path2game;
				this.path2extract = path2extract;
				pb = progressBar;
				this.game = game;
				this.extractDB = extractDB;
				this.extractRES = extractRES;
				this.extractTXT = extractTXT;
				_dbHelper = dbHelper;
				_threadGrabItems = threadGrabItems;
				// Paused before the worker starts and resumed at the end of func, so these threads
				// stay idle while files are written.
				if (_dbHelper != null)
					_dbHelper.TogglePauseRedrawThread(true);
				if (_threadGrabItems != null)
					_threadGrabItems.TogglePauseThread(true);
				thread = new Thread(new ThreadStart(func));
				thread.Name = "ExtractGameResoursesThread";
				thread.Start();
			}

			void func() {
				if (game == "TQ" || game == "GD") {
					foreach (string folder in folders) {
						// "database" folders need extractDB, any "resources" or "xpack" folder
						// needs extractRES, and "text" or "localization" need extractTXT; for
						// example "gdx2\\database" is skipped when extractDB is false.
						if ((folder.EndsWith("database")) && (!extractDB))
							continue;
						else if ((folder.EndsWith("resources")) && (!extractRES))
							continue;
						else if ((folder.EndsWith("resources\\xpack")) && (!extractRES))
							continue;
						else if ((folder.EndsWith("resources\\xpack2")) && (!extractRES))
							continue;
						else if ((folder.EndsWith("resources\\xpack3")) && (!extractRES))
							continue;
						else if ((folder.EndsWith("text")) && (!extractTXT))
							continue;
						else if ((folder.EndsWith("localization")) && (!extractTXT))
							continue;
						tb.Dispatcher.BeginInvoke(new Action(() => tb.AppendText(folder + Environment.NewLine)), new object[] { });
						string pathFolder2Read = Path.Combine(path2game, folder);
						// The folder name is already logged, but a folder that is absent from this
						// install is skipped without further output.
						if (!Directory.Exists(pathFolder2Read)) continue;
						string pathFolder2Write = Path.Combine(path2extract, folder);
						Directory.CreateDirectory(pathFolder2Write);
						string[] files = Directory.GetFiles(pathFolder2Read);
						foreach (string file in files) {
							string tmpFolder2Write = Path.Combine(pathFolder2Write, Path.GetFileName(file));
							// Each archive gets its own output directory named after the archive
							// file, extension included, such as "database\\database.arz".
							Directory.CreateDirectory(tmpFolder2Write);
							tb.Dispatcher.BeginInvoke(new Action(() => tb.AppendText("--" + Path.GetFileName(file) + Environment.NewLine)), new object[] { });
							if (file.EndsWith(".zip")) {
								using ZipArchive archive = ZipFile.OpenRead(file);
								fileCount = 0;
								int entryCount = archive.Entries.Count;
								// The trailing separator keeps a sibling folder whose name merely
								// starts with the same text from passing the prefix check below.
								string zipBasePath = Path.GetFullPath(tmpFolder2Write).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
								foreach (var zfile in archive.Entries) {
									// Entries ending in "/" are directories; the needed folders
									// are instead created from each file's own path.
									if (zfile.FullName.EndsWith("/") == true) continue;
									string entryPath = Path.GetFullPath(Path.Combine(tmpFolder2Write, zfile.FullName));
									if (!entryPath.StartsWith(zipBasePath, StringComparison.OrdinalIgnoreCase)) continue;
									Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
									zfile.ExtractToFile(entryPath, true);
									// The increment runs on the UI thread when the action
									// executes; with 200 entries each step adds 0.5 to the bar.
									pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = (100d / entryCount) * fileCount++), new object[] { });
									Thread.Sleep(0);
								}
								continue;
							}
							if (file.EndsWith(".arz")) {
								ArzFile arzFile = new ArzFile(file, game == "GD" ? 3 : 0);
								arzFile.Read();
								string[] fileNameList = arzFile.GetKeyTable();
								fileCount = 0;
								List<string> fileNameList2 = fileNameList.ToList();
								// Names are taken from the front of a copy and removed only after
								// a successful write, so after an OutOfMemoryException and a
								// collection the same name is tried again.
								while (fileNameList2.Count() > 0) {
									string fileName = fileNameList2.First();
									try {
										DBRecordCollection DBRec = arzFile.GetItem(fileName, false);
										DBRec.Write(tmpFolder2Write, null);
										pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = (100d / fileNameList.Length) * fileCount++), new object[] { });
										Thread.Sleep(0);
									} catch (OutOfMemoryException) {
										GC.Collect();
										continue;
									}
									fileNameList2.RemoveAt(0);
								}
								continue;
							}
							if (file.EndsWith(".arc")) {
								ArcFile arcFile = new ArcFile(file);
								arcFile.Read();
								string[] fileNameList = arcFile.GetKeyTable();
								fileCount = 0;
								foreach (string fileName in fileNameList) {
									string res = arcFile.Write(tmpFolder2Write, fileName, fileName);
									// A non-empty string returned by Write is shown in the log; an
									// empty one adds nothing.
									if (res != "")
										tb.Dispatcher.BeginInvoke(new Action(() => tb.AppendText(res + Environment.NewLine)), new object[] { });
									pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = (100d / fileNameList.Length) * fileCount++), new object[] { });
									Thread.Sleep(0);
								}
								continue;
							}
							Thread.Sleep(0);
						}
					}
				}
				// For D2 only the two listed folders are considered, each gated by its own flag,
				// and the storage is opened from the game path and disposed per folder.
				if (game == "D2") {
					folders = new string[]{
					"data\\global\\excel",
					"data\\local\\lng\\strings",
				};
					foreach (string folder in folders) {
						if ((folder.EndsWith("excel")) && (!extractDB))
							continue;
						else if ((folder.EndsWith("strings")) && (!extractTXT))
							continue;
						using (CASCStorage storage = new CASCStorage(path2game)) {
							foreach (var file in storage.Files) {
							}
						}
					}
				}
				// Runs for any game value, including one that matches neither branch, so the bar,
				// completion message and resumes always happen once func ends normally.
				pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 100d), new object[] { });
				tb.Dispatcher.BeginInvoke(new Action(() => tb.AppendText("Unpacking completed.")), new object[] { });
				if (_dbHelper != null)
					_dbHelper.TogglePauseRedrawThread(false);
				if (_threadGrabItems != null)
					_threadGrabItems.TogglePauseThread(false);
			}
		}
		#endregion

		#region класс PrintDBThread...
		private partial class PrintDBThread {
			Thread thread = null;
			TextBox tb = null;
			ProgressBar pb = null;
			int data = -1;
			GameData gamedata = null;
			CTranslation _translation = null;
			Button _doneAndSaveButton = null;
			ThreadGrabItemsFromFiles _threadGrabItems = null;
			Button _butDataExportWait = null;
			/// <summary>
			/// Same pause-then-start pattern as the extractor, but as a background thread it does
			/// not keep the process alive on exit.
			/// </summary>
			public PrintDBThread(int data, GameData gamedata, CTranslation translation, TextBox tbLog, ProgressBar progressBar, Button doneAndSaveButton, ThreadGrabItemsFromFiles threadGrabItems, Button butDataExportWait) {
				this.data = data;
				this.gamedata = gamedata;
				tb = tbLog;
				pb = progressBar;
				_translation = translation;
				_doneAndSaveButton = doneAndSaveButton;
				_threadGrabItems = threadGrabItems;
				_butDataExportWait = butDataExportWait;
				if (gamedata._dbHelper != null)
					gamedata._dbHelper.TogglePauseRedrawThread(true);
				if (_threadGrabItems != null)
					_threadGrabItems.TogglePauseThread(true);
				thread = new Thread(new ThreadStart(func));
				thread.Name = "PrintDBThread";
				thread.IsBackground = true;
				thread.Start();
			}

			void func() {
				// The save button is hidden first; a report method can show it again with new text
				// once its output is ready.
				_doneAndSaveButton.Dispatcher.BeginInvoke(new Action(() => _doneAndSaveButton.Visibility = Visibility.Hidden), new object[] { });
				pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 10d), new object[] { });
				Thread.Sleep(10);
				string xmlString = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Group></Group>";
				XDocument xdoc = XDocument.Parse(xmlString);
				// data picks one report from 0 to 7; any other value leaves the document as the
				// empty Group element.
				if (data == 0) PrintGameItemtypes(xdoc);
				if (data == 1) PrintGameItemRarities(xdoc);
				if (data == 2) PrintGameSets(xdoc);
				if (data == 3) PrintGameItemAttributes(xdoc, false);
				if (data == 4) PrintGameBlueVioletItemCollections(xdoc);
				if (data == 5) PrintGTItemsDescList(xdoc);
				if (data == 6) PrintQuests2(xdoc);
				if (data == 7) PrintGameItemAttributesGDS(xdoc);
				pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 100d), new object[] { });
				// The declaration is added by hand because XDocument.ToString leaves it out.
				tb.Dispatcher.BeginInvoke(new Action(() => tb.Text = xdoc.Declaration.ToString() + Environment.NewLine + xdoc.ToString()), new object[] { });
				Thread.Sleep(0);
				if (gamedata._dbHelper != null)
					gamedata._dbHelper.TogglePauseRedrawThread(false);
				if (_threadGrabItems != null)
					_threadGrabItems.TogglePauseThread(false);
				// The wait button is hidden last, after both threads have been resumed.
				_butDataExportWait.Dispatcher.BeginInvoke(new Action(() => _butDataExportWait.Visibility = Visibility.Hidden), new object[] { });
			}
			/// <summary>
			/// Names the root group, walks every key in the BLUEPRINTS list, reads each record's
			/// artifactName and loads that record, moving the bar from 50 toward 100.
			/// </summary>
			void PrintGameBlueprints(XDocument xdoc) {
				pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 50d), new object[] { });
				Thread.Sleep(10);
				XElement root = xdoc.Element("Group");
				root.SetAttributeValue("Name", "Все рецепты");
				var keyList = TQVaultData.Database.DB.ArzFileCollection.GetKeyList("BLUEPRINTS");
				int ind = 0;
				foreach (string record in keyList) {
					DBRecordCollection rec = TQVaultData.Database.DB.GetRecordFromFile(record, false);
					string artifactName = rec.GetString("artifactName", 0);
					rec = TQVaultData.Database.DB.GetRecordFromFile(artifactName, false);
					pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 50d + (50 / gamedata.SetNames.Count) * ind++), new object[] { });
					Thread.Sleep(10);
				}
				// The button text carries the target file name, so a game named "TQ" yields
				// "TQSets.xml".
				string str = string.Format(_translation.ButtonSaveToCollectionFileText, gamedata.GameName + "Sets.xml");
				_doneAndSaveButton.Dispatcher.BeginInvoke(new Action(() => _doneAndSaveButton.Content = str), new object[] { });
				_doneAndSaveButton.Dispatcher.BeginInvoke(new Action(() => _doneAndSaveButton.Visibility = Visibility.Visible), new object[] { });
			}
		}
		#endregion
	}
}
