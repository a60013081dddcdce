/*
 * Imports item files picked in a file dialog into the item database and runs a two-stage filtered
 * listing of database items on background threads. The bulk import runs on its own thread and
 * reports progress and per-file errors back to the window through the controls' dispatchers.
 * FilterDBItemsThread runs the database filter, appends the matches to a shared list under a lock
 * and then sets a wait handle. ShowDBItemsThread blocks on a handle, then turns one page of its
 * list into items for an ItemsControl. The show stage only sees the filtered results when both
 * stages get the same list and the same handle. TTQSetDesc holds display data for one set and
 * resolves its name through the database of the matching game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Interop;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Data.SQLite;
using Newtonsoft.Json;
using System.Threading;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.ServiceModel;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Net.Http;
using NLog;
using D2Data;

namespace miderix
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Импорт файла D2I
        /// </summary>
        private void ImportFromD2I()
        {
            var multiselect = true;
            var dialog = new OpenFileDialog();
            dialog.CheckFileExists = true;
            dialog.CheckPathExists = true;
            var g = GameConst.gameContents[gameType];
            // The dialog opens in the Save folder under the mod install path of the current game
            // type.
            dialog.InitialDirectory = string.Format("{0}\\Save", g.EnableModInstallPath);

            var modName = g.ModName;
            var d2istash = g.StashFileMask;
            // Three filter entries: the stash mask with ".d2x" widened to ".*" so any extension
            // matches, the exact stash mask, and all files.
            dialog.Filter = string.Format(modName + " file ({0})|{0}|" + modName + " stash ({1})|{1}|All files|*.*", d2istash.Replace(".d2x", ".*"), d2istash);
            dialog.Multiselect = multiselect;
            CD2IFile d2i;
            if (dialog.ShowDialog().Value)
            {
                if (!multiselect)
                {
                    d2i = new CD2IFile(dialog.FileName);
                    d2i.read();
                    TQVaultData.Item it = new TQVaultData.Item();
                    it.ParseFromD2Stash(d2i.Item);
                    dbHelper.AddItem(NTQVGameData.CreateDBItemFromSSItem(it));
                }
                else
                {
                    // The item count before import is kept so the final message can report how
                    // many items were added as a difference.
                    var total = dbHelper.Items().Count;
                    var list = dialog.FileNames.ToList();
                    Thread th = new Thread(() =>
                    {
                        var lcount = list.Count;
                        // Progress is refreshed only after counter exceeds divider, so every
                        // divider+2 files. With 25 files divider is 2: files 1–3 raise counter to
                        // 3, and file 4 updates the display and resets it. Under 10 files divider
                        // is 0, so every second file updates.
                        int divider = lcount / 10;
                        int counter = 0;
                        double value = 0;
                        int n = 1;
                        // Database logging is switched off for the whole batch and switched back
                        // on after the loop.
                        dbHelper.ShowLog = false;

                        foreach (var f in list)
                        {
                            try
                            {
                                d2i = new CD2IFile(f);
                                d2i.read();
                                TQVaultData.Item it = new TQVaultData.Item();
                                it.ParseFromD2Stash(d2i.Item);
                                // Items with a version below 100 are parsed but not stored; only a
                                // log line is added for them.
                                if (d2i.Item.Version >= 100)
                                {
                                    dbHelper.AddItem(NTQVGameData.CreateDBItemFromSSItem(it));
                                }
                                else
                                {
                                    fdImportFromD2ILog.Dispatcher.BeginInvoke((Action)(() => this.fdImportFromD2ILog.Blocks.Add(new Paragraph(new Run("ERROR: " + f + " - file's version is less than 100")))));
                                }
                                if (counter > divider)
                                {
                                    counter = 0;
                                    // Percentage of files handled so far, counting the current
                                    // one. With 25 files and n = 4 this gives 16.
                                    value = ((double)100 / (double)lcount) * n;
                                    lImportFromD2I.Dispatcher.BeginInvoke((Action)(() => this.lImportFromD2I.Content = n.ToString() + "/" + lcount.ToString()));
                                    pbImportFromD2I.Dispatcher.BeginInvoke((Action)(() => this.pbImportFromD2I.Value = value));
                                    Thread.Sleep(10);
                                }
                                else
                                {
                                    counter++;
                                }
                                Thread.Sleep(5);
                                n++;
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                // Access denials and overlong paths are logged per file and the
                                // loop goes on to the next file. Other exception types are not
                                // caught here.
                                Console.WriteLine(ex.Message);
                                fdImportFromD2ILog.Dispatcher.BeginInvoke((Action)(() => this.fdImportFromD2ILog.Blocks.Add(new Paragraph(new Run("ERROR: " + f + " - " + ex.Message)))));
                            }
                            catch (PathTooLongException ex)
                            {
                                Console.WriteLine(ex.Message);
                                fdImportFromD2ILog.Dispatcher.BeginInvoke((Action)(() => this.fdImportFromD2ILog.Blocks.Add(new Paragraph(new Run("ERROR: " + f + " - " + ex.Message)))));
                            }
                        }

                        // After the loop the label and bar are forced to the full state, because
                        // the periodic update may have skipped the last files.
                        lImportFromD2I.Dispatcher.BeginInvoke((Action)(() => this.lImportFromD2I.Content = lcount.ToString() + "/" + lcount.ToString()));
                        pbImportFromD2I.Dispatcher.BeginInvoke((Action)(() => this.pbImportFromD2I.Value = 100));
                        // The imported count is the database size now minus the size taken before
                        // the thread started. It therefore counts every item added in that time,
                        // not only items from these files.
                        fdImportFromD2ILog.Dispatcher.BeginInvoke((Action)(() => this.fdImportFromD2ILog.Blocks.Add(new Paragraph(new Run("Импортировано " + (dbHelper.Items().Count - total).ToString() + " предметов")))));
                        dbHelper.ShowLog = true;
                        Console.WriteLine("{0} files found.", dialog.FileNames.Count().ToString());
                    });
                    th.Start();
                }
            }
        }

    }

    /// <summary>
    /// Display record for one item set: a level range, a sort key, a colour, a rarity and a count.
    /// </summary>
    public class TTQSetDesc
    {
        public string GameName;
        public string Name
        {
            // TQ and GD names come from the TQVault database using the tag's gender. D2 names come
            // from D2Database with NameTag parsed as an integer, which throws for non-numeric
            // tags. Other game names, or a null lookup result, give "tagNotFound in game".
            get
            {
                string ret = null;
                if (GameName == "TQ" || GameName == "GD")
                {
                    var gender = TQVaultData.Database.DB.GetTagGender(this.NameTag);

                    ret = TQVaultData.Database.DB.GetFriendlyName(this.NameTag, gender);
                }
                if (GameName == "D2") ret = D2Database.DB.GetFriendlyName(int.Parse(this.NameTag));
                return ret != null ? ret : "tagNotFound in game";
            }
        }
        public int Order { get; set; }
        public string Label { get; set; }
        public string Rarity { get; set; }
        public Brush Color { get; set; }
        public int MinLvl { get; set; }
        public int MaxLvl { get; set; }
        public string Lvl { get; set; }
        public string OrderString { get; set; }
        public string NameTag { get; set; }
        public int Count { get; set; }
        public TTQSetDesc(string gameName, string NameTag, int Order, string label, string Rarity, Brush Color, int MinLvl, int MaxLvl, int count)
        {
            GameName = gameName;
            this.NameTag = NameTag;
            this.Order = Order;
            this.Label = label;
            this.Color = Color;
            this.MinLvl = MinLvl;
            this.MaxLvl = MaxLvl;
            this.Rarity = Rarity;
            // MinLvl 5 and MaxLvl 12 give "(5-12)".
            this.Lvl = String.Format("({0}-{1})", MinLvl, MaxLvl);
            // The minimum level is padded to three digits so that string sorting orders by level
            // first, for example "005 " followed by the name. This reads Name, so GameName and
            // NameTag must already be set, as they are above.
            this.OrderString = MinLvl.ToString("D3") + " " + this.Name;
            this.Count = count;
        }
    }

/// <summary>
/// First stage of a filtered listing. It runs the database filter off the UI thread and hands the
/// results to the second stage through the shared list and the wait handle.
/// </summary>
internal class FilterDBItemsThread
    {

        private TQVaultData.NTQVIRequirements reqs;

        private Thread thread = null;

        private EventWaitHandle _wh;
        
        private GameData gData = null;
        private DBHelper _dbHelper = null;
        private Dictionary<string, string> filterBonuses = null;
        private List<string> filterBonusesMinus = null;
        private int attrFilterType = 0;
        private Button _butWait;
        private string itemName = "";
        private string setName = "";
        private string types = "";
        private string rarities = "";
        private CTranslation translation = null;
    
        /// <summary>
        /// Only stores the criteria and starts the worker. The list is handed to the thread as its
        /// start argument, and the caller gets no handle to the thread.
        /// </summary>
        public FilterDBItemsThread(
            GameData gData, 
            DBHelper dbHelper, 
            string itemName, 
            Dictionary<string, string> filterBonuses,
            List<string> filterBonusesMinus,
            int attrFilterType,
            TQVaultData.NTQVIRequirements reqs,
            string setName,
            string types,
            string rarities,
            ref List<DBModel.TItem> itemsList,
            CTranslation translation,
            EventWaitHandle waitHandle,
            Button butWait
            )
        {
            this._wh = waitHandle;
            this.gData = gData;
            this._dbHelper = dbHelper;
            this.itemName = itemName;
            this.filterBonuses = filterBonuses;
            this.filterBonusesMinus = filterBonusesMinus;
            this.attrFilterType = attrFilterType;
            this.reqs = reqs;
            this.setName = setName;
            this.types = types;
            this.rarities = rarities;
            this.translation = translation;
            this._butWait = butWait;
            thread = new Thread(func);
            thread.IsBackground = true;
            thread.Name = "FilterDBItemsThread";
            thread.Start(itemsList);
        }

    /// <summary>
    /// Shows the wait button, runs FilterItems with the stored criteria, copies the result into the
    /// caller's list and signals the handle. Hiding the button is left to the show stage.
    /// </summary>
    private void func(object itemsList)
    {
        int c = 0;
        this._butWait.Dispatcher.BeginInvoke((Action)(() => this._butWait.Visibility = Visibility.Visible));
        List<DBModel.TItem> _list = this._dbHelper.FilterItems(
            this.itemName,
            this.filterBonuses,
            this.filterBonusesMinus,
            this.attrFilterType,
            this.reqs,
            this.setName,
            this.types,
            this.rarities
            );
        // Locks the list object itself, the same object ShowDBItemsThread locks while reading its
        // page.
        lock (itemsList)
        {
            foreach (DBModel.TItem i in _list)
            {
                (itemsList as List<DBModel.TItem>).Add(i);
            }
        }
        // Releases a ShowDBItemsThread blocked in WaitOne on this handle. The signal comes only
        // after all matches have been appended.
        this._wh.Set();
    }

}


    /// <summary>
    /// Second stage of a filtered listing. It waits for the filter signal and then fills an
    /// ItemsControl with one page of the list, item by item. Stop can cut it short.
    /// </summary>
    internal class ShowDBItemsThread
    {
        private ItemsControl _itemsControl;
        private Thread _thread = null;
        private EventWaitHandle _wh;
        private int _count;
        private Boolean _stopRequest = false;
        private object locker = new object();
        private int _page;
        private TextBox _tbShown;
        private Button _butWait;
    
        public ShowDBItemsThread(ItemsControl itemsControl, ref List<DBModel.TItem> itemsList, int count, int page, EventWaitHandle waitHandle, TextBox tbShown, Button butWait)
        {
            this._itemsControl = itemsControl;
            this._count = count;
            this._page = page;
            this._tbShown = tbShown;
            this._butWait = butWait;
            this._wh = waitHandle;
            this._thread = new Thread(func);
            this._thread.IsBackground = true;
            this._thread.Name = "ShowDBItemsThread";
            this._thread.Start(itemsList);
        }

        private void func(object itemsList)
        {
            // Blocks until the filter stage sets the handle, so the page is never taken from a
            // list that is still being filled.
            this._wh.WaitOne();
            this._butWait.Dispatcher.BeginInvoke((Action)(() => this._butWait.Visibility = Visibility.Visible));
            int c = 0;
            this._tbShown.Dispatcher.BeginInvoke((Action)(() => this._tbShown.IsEnabled = false));
            // Clear is queued before any Add. Dispatcher calls posted with the same priority run
            // in order, so old items go first.
            this._itemsControl.Dispatcher.BeginInvoke((Action)(() => this._itemsControl.Items.Clear()));
            lock (itemsList)
            {
                // Page bounds are clamped to the list size. With page 2, count 50 and 120 items,
                // start is 100 and end is 120, and the text reads "[101-120] of 120".
                var start = this._page * this._count;
                int total = (itemsList as List<DBModel.TItem>).Count;
                var end = start + this._count;
                if (end > total) end = total;
                this._tbShown.Dispatcher.BeginInvoke((Action)(() => this._tbShown.Text = string.Format("[{0}-{1}] of {2}", start + 1, end, total)));
                for (int i = 0; i < this._count; i++)
                {
                    // Each item is built while holding locker, so Stop can only set the flag
                    // between items. The loop ends on a stop request or when the page runs past
                    // the end of the list.
                    lock (this.locker)
                    {
                        if (this._stopRequest)
                        {
                            break;
                        }
                        if (!(start + i < total))
                        {
                            break;
                        }
                        TQVaultData.Item it = TQVaultData.Item.MakeFromDBItem((itemsList as List<DBModel.TItem>)[start + i]);
                        // Requirements and the bitmap are evaluated here on the worker thread,
                        // before the item is queued to the UI thread.
                        it.GetRequirements();
                        System.Drawing.Bitmap bitm = it.ItemBitmap;
                        
                        this._itemsControl.Dispatcher.BeginInvoke((Action)(() => this._itemsControl.Items.Add(it)));
                        Thread.Sleep(10);
                    }
                }
            }           
            this._tbShown.Dispatcher.BeginInvoke((Action)(() => this._tbShown.IsEnabled = true));
            this._butWait.Dispatcher.BeginInvoke((Action)(() => this._butWait.Visibility = Visibility.Hidden));
        }

        /// <summary>
        /// Sets the stop flag and waits for the worker to finish. If the worker is still blocked in
        /// WaitOne, Join does not return until the handle is set.
        /// </summary>
        public void Stop()
        {
            lock (this.locker)
            {
                this._stopRequest = true;
            }
            this._thread.Join();
        }
    }

}
