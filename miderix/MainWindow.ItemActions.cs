/*
 * Picks the SQLite item database file and moves items between the database list, the vault
 * transfer stash pages and suit layouts in the main window. DB_Check decides which file to use. It
 * either builds the file from an embedded SQL script or brings an existing one up to the current
 * schema, checking for each table or column before it adds it. The button handlers share
 * SelectedItem, ActiveTransferStashGrid, DBItemList, FilteredItems and NTQVGameData.transferStash.
 * Single-item handlers do the work, and the "All" handlers loop by setting SelectedItem and
 * calling them; e.Source tells the single handlers to leave saving and redrawing to one pass at
 * the end. ToggleItemActionBlocks works out which action panels are visible and enabled from the
 * selected tabs and the current selection. Suits are stored as JSON that maps "X,Y" grid positions
 * to database items.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Xml.Serialization;
using DBModel;
using TQVaultData;


namespace miderix
{
    public partial class MainWindow : Window
    {
        // Check DB file existance & create it if it is missing, return DB file path or null if error happend
        public string DB_Check(string gameName, string saveFolder)
        {
            // DB folder is SaveFolder
            string miderixPath = Path.Combine(saveFolder, "MIDERIX");
            // create filepath from gameName & saveFolder
            string src = tbPath2GDDB.Text;
            // The path typed in tbPath2GDDB is used only if that file exists and the two
            // characters just before its last three match gameName; for "...\miderixAB.db" the
            // slice is "AB". Otherwise the default MIDERIX\miderix{gameName}.db under saveFolder
            // is used.
            if (!File.Exists(src) || (src.Substring(src.Length - 5, 2) != gameName))
                src = Path.Combine(miderixPath, "miderix" + gameName + ".db");
            // check it
            if (!File.Exists(src))
            {
                // CreateDirectory also creates the MIDERIX folder and does nothing if the folders
                // already exist. The folder must exist before SQLite creates the file, because
                // SQLite does not create missing directories.
                Directory.CreateDirectory(Path.Combine(miderixPath, "Backup", "Characters"));
                try
                {
                    DB_Create(src);
                }
                catch (Exception ex)
                {
                    // Any exception from the schema script is shown to the user and the method
                    // returns null, which callers must treat as "no usable database".
                    MessageBox.Show("createDB error:\n" + ex.Message, null, MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
            else
            {
                try
                {
                    // An existing file goes through the schema steps on every check. Each step
                    // tests for its table or column first, so a file that is already up to date is
                    // left unchanged.
                    DB_UpdateVersion(src);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("updateDB error:\n" + ex.Message, null, MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
            return src;
        }

        private bool DB_Create(string dbFile)
        {
            // The schema script is compiled into the assembly as a WPF resource and read whole
            // through a pack URI.
            Uri iUri = new Uri("pack://application:,,,/miderix;component/InitiateDB.sql", UriKind.Absolute);
            using var reader = new StreamReader(Application.GetResourceStream(iUri).Stream);

            string connectionString = "Data Source = " + dbFile;
            string queries = reader.ReadToEnd();
            using (var connection = new SQLiteConnection(connectionString))
            {
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = queries;
                    // The whole script text goes to one ExecuteNonQuery call, and
                    // System.Data.SQLite runs each statement in it in turn.
                    command.ExecuteNonQuery();
                    connection.Close();
                }
            }
            return false;
        }

        private bool DB_UpdateVersion(string dbFile)
        {
            string connectionString = "Data Source = " + dbFile;
            using (SQLiteConnection objConnection = new SQLiteConnection(connectionString))
            {
                objConnection.Open();
                // When the Entity Framework Core history table is missing, it is created and
                // seeded with the initial migration row, so EF Core sees the file as already at
                // that migration.
                if (!ExecSQLForExist(objConnection, "SELECT name FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsHistory';"))
                {
                    ExecSQLNonQuery(objConnection, "CREATE TABLE IF NOT EXISTS '__EFMigrationsHistory' ('MigrationId' TEXT NOT NULL CONSTRAINT 'PK___EFMigrationsHistory' PRIMARY KEY, 'ProductVersion' TEXT NOT NULL);");
                    ExecSQLNonQuery(objConnection, "INSERT INTO '__EFMigrationsHistory' ('MigrationId', 'ProductVersion') VALUES('20190523181531_InitialCreate', '2.2.4-servicing-10062');");
                }
                if (!CheckIfColumnExists(objConnection, "tItems", "dump"))
                {
                    // Adding the dump column also records its migration row, so the history
                    // matches the schema.
                    ExecSQLNonQuery(objConnection, "ALTER TABLE 'tItems' ADD 'dump' BLOB;");
                    ExecSQLNonQuery(objConnection, "INSERT INTO '__EFMigrationsHistory' ('MigrationId', 'ProductVersion') VALUES('20190524181101_PlusDump', '2.2.4-servicing-10062');");
                }
                // Only relic2ID is tested, and its presence is taken to mean that all three of
                // these columns exist.
                if (!CheckIfColumnExists(objConnection, "tItems", "relic2ID"))
                {
                    ExecSQLNonQuery(objConnection, "ALTER TABLE 'tItems' ADD 'relic2ID' TEXT; ");
                    ExecSQLNonQuery(objConnection, "ALTER TABLE 'tItems' ADD 'relic2BonusID' TEXT; ");
                    ExecSQLNonQuery(objConnection, "ALTER TABLE 'tItems' ADD 'var2' INTEGER; ");
                }
                if (!CheckIfColumnExists(objConnection, "tBonuses", "var"))
                {
                    // DEFAULT '' gives rows that already exist an empty string rather than NULL.
                    ExecSQLNonQuery(objConnection, "ALTER TABLE 'tBonuses' ADD COLUMN 'var' TEXT DEFAULT ''; ");
                }
                if (!CheckIfColumnExists(objConnection, "tItems", "dlc"))
                {
                    ExecSQLNonQuery(objConnection, "ALTER TABLE 'tItems' ADD COLUMN 'dlc' TEXT DEFAULT ''; ");
                }
                if (!ExecSQLForExist(objConnection, "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'tSuits';"))
                {
                    // tSuits keeps each suit under a unique name; items is JSON text that defaults
                    // to the empty object '{}', the format SuitItems reads back.
                    ExecSQLNonQuery(objConnection, "CREATE TABLE IF NOT EXISTS 'tSuits' (`id`\tINTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,`name`\tTEXT NOT NULL UNIQUE,`items`\tTEXT NOT NULL DEFAULT '{}');");
                }
                objConnection.Close();
            }
            return true;
        }

        private void ExecSQLNonQuery(SQLiteConnection objConnection, string sql)
        {
            using (SQLiteCommand objCommand = objConnection.CreateCommand())
            {
                objCommand.CommandText = sql;
                objCommand.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Returns an open reader, which the caller must read and dispose while objConnection is
        /// still open.
        /// </summary>
        private SQLiteDataReader ExecSQLQuery(SQLiteConnection objConnection, string sql)
        {
            using (SQLiteCommand objCommand = objConnection.CreateCommand())
            {
                objCommand.CommandText = sql;
                return objCommand.ExecuteReader();
            }
        }
        /// <summary>
        /// Returns true when the query yields at least one row; here it is used with sqlite_master
        /// lookups to test whether a table exists.
        /// </summary>
        private bool ExecSQLForExist(SQLiteConnection objConnection, string sql)
        {
            using (SQLiteCommand objCommand = objConnection.CreateCommand())
            {
                objCommand.CommandText = sql;
                using (SQLiteDataReader reader = objCommand.ExecuteReader())
                    return (reader.HasRows);
            }
        }
        private bool CheckIfColumnExists(SQLiteConnection objConnection, string tableName, string columnName)
        {
            using (SQLiteCommand objCommand = objConnection.CreateCommand())
            {
                objCommand.CommandText = string.Format("PRAGMA table_info({0})", tableName);
                using SQLiteDataReader reader = objCommand.ExecuteReader();
                int columnNameIndex = reader.GetOrdinal("Name");
                while (reader.Read())
                {
                    // Column names are compared with Equals, so the match is case-sensitive.
                    if (reader.GetString(columnNameIndex).Equals(columnName)) return true;
                }
            }
            return false;
        }

        private void ShowHideMenu(string storyboardKey)
        {
            // The key must name a Storyboard in the window's Resources; otherwise sb is null and
            // Begin throws.
            Storyboard sb = this.Resources[storyboardKey] as Storyboard;
            sb.Begin();
        }
        private void SetEnablesButton1_OLD()
        {
            // Applies the same enabling rules as SetEnablesItemButton_DB, but first writes a log
            // line with the current panel state.
            LogButtonsBlock();
            bool cs = SelectedItem != null;
            // The menu animation plays only when the selection goes from present to absent or
            // back, tracked in f_Selected, so repeated calls in the same state don't replay it.
            if (cs != f_Selected)
            {
                if (cs)
                    ShowHideMenu("sbToggleItemMenu_DB2Stash1");
                else
                    ShowHideMenu("sbToggleItemMenu_DB2StashAll");
            }
            f_Selected = cs;
            // Moving all DB items to the stash needs four things: the vault archive menu disabled,
            // a non-empty DB list, the transfer tab shown, and an active grid whose name starts
            // with TRANSFERSTASH in any letter case.
            ItemActionMenuBlock_DB2StashAll.IsEnabled = !VaultArchiveMenuBlock.IsEnabled && DBItemList.Items.Count > 0 && (StashesTabControl.SelectedItem == stashTab_TransferPanel) && ActiveTransferStashGrid.Name.ToUpperInvariant().StartsWith("TRANSFERSTASH");
            ItemActionMenuBlock_Stash2DBAll.IsEnabled = ActiveTransferStashGrid != null && ActiveTransferStashGrid.Children.OfType<Canvas>().Any();
            if (!cs) return;
            // A selection whose DataContext is exactly Item, not a subclass, counts as a
            // database-list entry. Any other selection counts as a stash item and enables
            // Stash2DB1 instead.
            bool db1selected = SelectedItem.DataContext != null && SelectedItem.DataContext.GetType() == typeof(Item);
            ItemActionMenuBlock_DB2Stash1.IsEnabled = !VaultArchiveMenuBlock.IsEnabled && StashesTabControl.SelectedItem == stashTab_TransferPanel && db1selected && ActiveTransferStashGrid.Name.ToUpperInvariant().StartsWith("TRANSFERSTASH");
            ItemActionMenuBlock_Stash2DB1.IsEnabled = !db1selected;
        }

        private void SetEnablesItemButton_DB()
        {
            bool cs = SelectedItem != null;
            if (cs != f_Selected)
            {
                if (cs)
                    ShowHideMenu("sbToggleItemMenu_DB2Stash1");
                else
                    ShowHideMenu("sbToggleItemMenu_DB2StashAll");
            }
            f_Selected = cs;
            ItemActionMenuBlock_DB2StashAll.IsEnabled = !VaultArchiveMenuBlock.IsEnabled && DBItemList.Items.Count > 0 && StashesTabControl.SelectedItem == stashTab_TransferPanel && ActiveTransferStashGrid.Name.ToUpperInvariant().StartsWith("TRANSFERSTASH");
            ItemActionMenuBlock_Stash2DBAll.IsEnabled = ActiveTransferStashGrid != null && ActiveTransferStashGrid.Children.OfType<Canvas>().Any();
            if (!cs) return;
            bool db1selected = SelectedItem.DataContext != null && SelectedItem.DataContext.GetType() == typeof(Item);
            ItemActionMenuBlock_DB2Stash1.IsEnabled = !VaultArchiveMenuBlock.IsEnabled && StashesTabControl.SelectedItem == stashTab_TransferPanel && db1selected && ActiveTransferStashGrid.Name.ToUpperInvariant().StartsWith("TRANSFERSTASH");
            ItemActionMenuBlock_Stash2DB1.IsEnabled = !db1selected;
        }

        private void ToggleItemActionBlocks()
        {
            // The index is read before the storage-tab branch forces the left panel back to tab 0,
            // so the test below still sees the tab the user had open.
            int LeftPanelSelectedTabIndex = tcItemsListToggle.SelectedIndex;
            int ActiveTabIndex = StashesTabControl.SelectedIndex;
            bool ItemsListSelected = SelectedItem != null;
            bool SuitsListSelected = lvDBSuitList.SelectedItem != null && SelectedItem == null;
            if (ActiveTabIndex == 1) // если выбран таб хранилища
            {
                // скрытие друих табов
                tcItemsListToggle.SelectedIndex = 0;
                (tcItemsListToggle.Items[1] as TabItem).IsEnabled = false;
                (tcItemsListToggle.Items[2] as TabItem).IsEnabled = false;

                ItemActionMenuBlock_2Stashes.IsEnabled = false;
                // On the storage tab, only single-item transfers to the DB are offered:
                // Stash2DBAll is shown but disabled, and delete and move are off, which leaves
                // copy as the only action.
                if (LeftPanelSelectedTabIndex == 0)
                {
                    //  скрытие кнопок таба СУТЕЙ
                    ItemActionMenuBlock_SuitEditor.Visibility = Visibility.Hidden;
                    //  показ кнопок предметов полочного хранилища
                    ItemActionMenuBlock_Stash2DB1.Visibility = Visibility.Visible;
                    ItemActionMenuBlock_Stash2DB1.IsEnabled = true;
                    ItemActionMenuBlock_Stash2DBAll.Visibility = Visibility.Visible;
                    ItemActionMenuBlock_Stash2DBAll.IsEnabled = false;
                    ItemActionMenuBlock_2DB.IsEnabled = true;
                    butDeleteFromStash1.IsEnabled = false;
                    butMove2DB1.IsEnabled = false;
                    ShowHideMenu("sbToggleItemMenu_DB2Stash1");
                }
                else
                {   //  перемещение в БД запрещено
                    // Any left-panel tab other than the items list blocks every transfer into the
                    // DB.
                    ItemActionMenuBlock_2DB.IsEnabled = false;
                }
                //  что можно копировать в БД:
                if (ActiveTransferStashGrid != null && (ActiveTransferStashGrid.Name.StartsWith("cse_") || ActiveTransferStashGrid.Name.StartsWith("PlayerInventory") || ActiveTransferStashGrid.Name.StartsWith("CharacterPersonalStash")) && SelectedItem != null)
                {
                    //  кнопка копировать - активная
                    butCopy2DB1.IsEnabled = true;
                }
                else
                {
                    //  кнопка копировать - НЕ активная
                    butCopy2DB1.IsEnabled = false;
                }
            }
            //  ======================================================
            //  ХРАНИЛИЩЕ СУТЕЙ
            else if (ActiveTabIndex == 2) // если выбран таб гардероба
            {
                // The suits tab also forces the left panel to the items list and locks its other
                // two tabs.
                tcItemsListToggle.SelectedIndex = 0;
                (tcItemsListToggle.Items[1] as TabItem).IsEnabled = false;
                (tcItemsListToggle.Items[2] as TabItem).IsEnabled = false;

                ItemActionMenuBlock_2Stashes.IsEnabled = true;
                ItemActionMenuBlock_2DB.IsEnabled = true;

                // Stash transfer panels are hidden and the suit-editor panels are shown in their
                // place.
                ItemActionMenuBlock_DB2Stash1.Visibility = Visibility.Hidden;
                ItemActionMenuBlock_DB2StashAll.Visibility = Visibility.Hidden;
                ItemActionMenuBlock_Stash2DB1.Visibility = Visibility.Hidden;
                ItemActionMenuBlock_Stash2DBAll.Visibility = Visibility.Hidden;
                ItemActionMenuBlock_Suits2Stash.Visibility = Visibility.Hidden;

                ItemActionMenuBlock_DB2SuitEditor1.Visibility = Visibility.Visible;
                ItemActionMenuBlock_DB2SuitEditorAll.Visibility = Visibility.Visible;
                ItemActionMenuBlock_SuitEditor.Visibility = Visibility.Visible;


                // Copying from the DB into a suit needs a non-empty DB list and SuitsGrid as the
                // active grid.
                butCopyDB2Suit1.IsEnabled = (DBItemList.Items.Count != 0 && ActiveTransferStashGrid == SuitsGrid);
                butCopyDB2SuitAll.IsEnabled = (DBItemList.Items.Count != 0 && ActiveTransferStashGrid == SuitsGrid);
                // Deleting from a suit needs a selected item whose parent grid's name starts with
                // SuitsStash.
                butDeleteFromSuit1.IsEnabled = (SelectedItem != null && GetParentGrid(SelectedItem).Name.StartsWith("SuitsStash"));

                if (SelectedItem != null)
                {
                    ShowHideMenu("sbToggleItemMenu_DB2SuitEditor1");
                }
                else
                {
                    ShowHideMenu("sbToggleItemMenu_DB2SuitEditorAll");
                }
            }
            else // если выбран таб трансфера
            {
                //  показ заблокированных ранее панелей трансфера
                (tcItemsListToggle.Items[1] as TabItem).IsEnabled = true;
                (tcItemsListToggle.Items[2] as TabItem).IsEnabled = true;

                ItemActionMenuBlock_DB2SuitEditor1.Visibility = Visibility.Hidden;
                ItemActionMenuBlock_DB2SuitEditorAll.Visibility = Visibility.Hidden;
                ItemActionMenuBlock_SuitEditor.Visibility = Visibility.Hidden;
                // The transfer tab turns back on the delete, move and copy buttons that the
                // storage branch turned off.
                butDeleteFromStash1.IsEnabled = true;
                butMove2DB1.IsEnabled = true;
                butCopy2DB1.IsEnabled = true;
                //  ======================================================
                if (tcItemsListToggle.SelectedIndex == 0)
                {
                    ItemActionMenuBlock_DB2Stash1.Visibility = Visibility.Visible;
                    ItemActionMenuBlock_DB2StashAll.Visibility = Visibility.Visible;
                    ItemActionMenuBlock_Stash2DB1.Visibility = Visibility.Visible;
                    ItemActionMenuBlock_Stash2DBAll.Visibility = Visibility.Visible;
                    ItemActionMenuBlock_Suits2Stash.Visibility = Visibility.Hidden;

                    // The grid-name prefixes show where the selection lives: DBItemGrid for a
                    // database entry, TransferStash for a stash page. Because && stops at the
                    // first false test, GetParentGrid runs only when SelectedItem is not null.
                    ItemActionMenuBlock_DB2Stash1.IsEnabled = DBItemList.Items.Count != 0 && SelectedItem != null && GetParentGrid(SelectedItem).Name.StartsWith("DBItemGrid") && ActiveTransferStashGrid.Name.StartsWith("TransferStash");
                    ItemActionMenuBlock_2Stashes.IsEnabled = true;
                    ItemActionMenuBlock_DB2StashAll.IsEnabled = DBItemList.Items.Count != 0 && ActiveTransferStashGrid.Name.StartsWith("TransferStash");
                    ItemActionMenuBlock_Stash2DB1.IsEnabled = SelectedItem != null && GetParentGrid(SelectedItem).Name.StartsWith("TransferStash");
                    // Moving a whole page into the DB is offered only while nothing is selected.
                    ItemActionMenuBlock_Stash2DBAll.IsEnabled = SelectedItem == null && ActiveTransferStashGrid != null && ActiveTransferStashGrid.Name.StartsWith("TransferStash");

                    if (SelectedItem != null)
                    {
                        ShowHideMenu("sbToggleItemMenu_DB2Stash1");
                    }
                    else
                    {
                        ShowHideMenu("sbToggleItemMenu_DB2StashAll");
                    }
                }
                //  ======================================================
                else
                {
                    ItemActionMenuBlock_DB2Stash1.Visibility = Visibility.Hidden;
                    ItemActionMenuBlock_DB2StashAll.Visibility = Visibility.Hidden;
                    ItemActionMenuBlock_Stash2DB1.Visibility = Visibility.Hidden;
                    ItemActionMenuBlock_Stash2DBAll.Visibility = Visibility.Hidden;
                    ItemActionMenuBlock_Suits2Stash.Visibility = Visibility.Visible;

                    // A suit can be placed only on an empty transfer page. _selectedSuitDBID is -1
                    // when no suit is selected in the list.
                    bool cond = (ActiveTransferStashGrid != null && ActiveTransferStashGrid.Name.StartsWith("TransferStash") && ActiveTransferStashGrid.Children.Count == 0);
                    // The single & evaluates both sides, but both are plain bools, so the result
                    // equals &&.
                    butCopySuit2Stash.IsEnabled = _selectedSuitDBID >= 0 & cond;
                    if (!cond)
                        rtbDesc.NavigateToString("A SUIT can be copied to the EMPTY page only!");
                }
            }
        }

        private void LogButtonsBlock()
        {
            // "NULL" stands in for a missing grid or selection so the log line can always be
            // built.
            string ActiveTransferStashGridName = ActiveTransferStashGrid == null ? "NULL" : ActiveTransferStashGrid.Name;
            string selectedItemName = SelectedItem == null ? "NULL" : SelectedItem.Name;
            AddColorRow2TextBlock(lbLOG, 1, "ToggleSuitItemActionBlocks: ItemsList=" + tcItemsListToggle.SelectedIndex.ToString() + ", ActiveTransferStashGrid=" + ActiveTransferStashGridName + ", SelectedItem=" + selectedItemName);
        }
        private void butProcess1_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a selection; otherwise it moves the item to the stash if it
            // lies outside the active stash grid, or into the DB if it lies on that grid.
            if (SelectedItem == null) return;
            if (GetParentGrid(SelectedItem) != ActiveTransferStashGrid)
            {
                // When CheckTransferStashFileDateTimeChanged returns true, nothing is moved, vault
                // backup is switched off and the method returns before ClearSelection.
                if (NTQVGameData.CheckTransferStashFileDateTimeChanged())
                {
                    ToggleVaultBackupOn(false);
                    return;
                }
                else
                    butMove2Stash1_Click(sender, e);
            }
            else
                butMove2DB1_Click(sender, e);
            ClearSelection();
        }

        private void butMove2Stash1_Click(object sender, RoutedEventArgs e)
        {
            // The sender picks the mode: butCopy2Stash1 only copies, butDeleteFromDB1 only deletes
            // after confirmation, and any other sender places the item and then deletes it from
            // the DB.
            Item ntqi = GetLinkedNTQItem(SelectedItem);
            // Copy2Stash1 runs before the delete confirmation, but for butDeleteFromDB1 it places
            // nothing.
            bool wasPlaced = Copy2Stash1(ntqi, sender, e);

            if (!sender.Equals(butCopy2Stash1))
            {
                //  удаление из DB, если это не копия
                if (sender.Equals(butDeleteFromDB1))
                {
                    // запрос подтверждения операции
                    if (!(MessageBox.Show(String.Format("Действительно удалить [{0}] из БД?", ntqi.Name),
                            "Удаление предметов", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
                        return;
                }
                else
                {
                    // A move stops before the DB delete when there is no room, so the item stays
                    // in the database.
                    if (!wasPlaced)
                    {
                        MessageBox.Show(String.Format("В хранилище нет места под [{0}]. Операция отменена.", ntqi.Name),
                                "Удаление предметов", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // The DB row is deleted through a TItem rebuilt from the Item. The FilteredItems
                // entry is then found by comparing every identity field, so among identical items
                // the first one matches.
                dbHelper.DeleteItem(NTQVGameData.CreateDBItemFromSSItem(ntqi));
                TItem f = FilteredItems.Find(i => i.Seed == ntqi.Seed
                        && i.BaseItemId == ntqi.BaseItemId
                        && i.PrefixId == ntqi.PrefixID
                        && i.SuffixId == ntqi.SuffixID
                        && i.RelicId == ntqi.RelicID
                        && i.RelicBonusId == ntqi.RelicBonusId
                        && i.RelicSeed == ntqi.RelicSeed
                        && i.Var1 == ntqi.Var1
                        && i.AugmentId == ntqi.AugmentId
                        && i.AugmentSeed == ntqi.AugmentSeed
                        && i.ModifierId == ntqi.ModifierId
                        && i.TransmuteId == ntqi.TransmuteId
                        && i.Unknown == ntqi.Unknown);
                FilteredItems.Remove(f);
                try
                {
                    // The list is not rebuilt; the row's ContentPresenter is shrunk to height 0
                    // instead. This needs SelectedItem to sit in a Grid inside a Grid whose visual
                    // parent is a ContentPresenter.
                    var grid = (Grid)(SelectedItem.Parent as Grid).Parent;
                    var cph = (ContentPresenter)VisualTreeHelper.GetParent(grid);
                    cph.Height = 0;
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateException ex) { rtbDesc.NavigateToString(ex.InnerException.ToString()); }
            }
            // The (int) cast unboxes Tag, so Tag must hold an int; Copy2Stash1 reads the same
            // value through int.Parse(Tag.ToString()).
            RefreshStashItems(ActiveTransferStashGrid, NTQVGameData.transferStash.Sack[(int)ActiveTransferStashGrid.Tag]);
        }

        private bool Copy2Stash1(Item ntqi, object sender, RoutedEventArgs e)
        {
            // place the item into the vault transfer stash if it is not a deletion
            Item tmp = ntqi.Clone();
            if (!sender.Equals(butDeleteFromDB1))
            {
                // FindEnoughPlaceInStash signals that no free space was found with a negative X.
                Point pPos = FindEnoughPlaceInStash(ntqi);
                if (pPos.X < 0) return false; //notes: нет свободного места в хранилище
                tmp.PositionX = (int)pPos.X;
                tmp.PositionY = (int)pPos.Y;
                CreateItemCanvas(tmp, ActiveTransferStashGrid);
                NTQVGameData.transferStash.Sack[int.Parse(ActiveTransferStashGrid.Tag.ToString())].AddItem(tmp);
            }
            // For butDeleteFromDB1 nothing is placed, yet the method still marks the stash
            // modified and returns true, which callers read as "go ahead and delete".
            NTQVGameData.f_StashModified = true;
            // Saving is skipped when the click came from the bulk buttons, so a bulk run saves
            // once at the end.
            if (!e.Source.Equals(butCopy2StashAll) && !e.Source.Equals(butMove2StashAll))
                NTQVGameData.SaveAllModifiedStashes(); // modified
            return true;
        }
        private void DeleteFromDB1(Item ntqi, object sender)
        {
            dbHelper.DeleteItem(NTQVGameData.CreateDBItemFromSSItem(ntqi));
        }

        private void butMove2DB1_Click(object sender, RoutedEventArgs e)
        {
            // The sender picks the mode: butDeleteFromStash1 removes without adding to the DB,
            // butCopy2DB1 adds without removing, and any other sender adds and removes.
            Item ntqi = GetLinkedNTQItem(SelectedItem);

            //  добавление в БД если это не удаление

            if (!(sender == butDeleteFromStash1))
            {
                dbHelper.AddItem(NTQVGameData.CreateDBItemFromSSItem(ntqi));
            }
            //  удаление из stash, если это не копия
            if (!(sender == butCopy2DB1))
            {
                // Confirmation is asked only for single deletes; a bulk delete is confirmed once
                // in butMove2DBAll_Click.
                if ((sender == butDeleteFromStash1) && !(e.Source == butDeleteFromStashAll))
                    if (!(MessageBox.Show(String.Format("Действительно удалить [{0}] из хранилища?", ntqi.ToString(false, false)),
                            "Удаление предметов", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
                        return;
                // The item is removed both from the sack data and from the grid's Children.
                // Removing it from Children is what lets the loop in butMove2DBAll_Click end.
                NTQVGameData.transferStash.Sack[(int)ActiveTransferStashGrid.Tag].RemoveItem(ntqi);
                ActiveTransferStashGrid.Children.Remove(SelectedItem);
                ClearSelection();
                // When the check returns true, the method stops before saving and redrawing.
                if (NTQVGameData.CheckTransferStashFileDateTimeChanged())
                {
                    ToggleVaultBackupOn(false);
                    return;
                }

                // если перемещались одиночные предметы, то сохранить и перерисовать:
                if (!((e.Source == butCopy2DBAll) || (e.Source == butMove2DBAll) || (e.Source == butDeleteFromStashAll)))
                {
                    NTQVGameData.SaveAllModifiedStashes(); // modified
                    RefreshStashItems(ActiveTransferStashGrid, NTQVGameData.transferStash.Sack[(int)ActiveTransferStashGrid.Tag]);
                }
            }
        }

        private void butMove2DBAll_Click(object sender, RoutedEventArgs e)
        {
            var ccs = ActiveTransferStashGrid.Children.OfType<Canvas>();
            // A bulk delete asks for one confirmation covering every item canvas on the page.
            if ((sender == butDeleteFromStashAll) && ccs.Count() > 0)
                if (!(MessageBox.Show(String.Format("Действительно удалить {0} предмет(ов) из хранилища?", (ccs.Count())),
                            "Удаление предметов", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
                    return;

            while (true)
            {
                // Children is re-read on each pass and the first Canvas is taken, because each
                // call removes that canvas and a foreach over a changing collection would throw.
                ccs = ActiveTransferStashGrid.Children.OfType<Canvas>();
                if (ccs.Count() == 0) break;
                SelectedItem = ccs.First();
                if (sender.Equals(butMove2DBAll)) butMove2DB1_Click(butMove2DB1, e);
                if (sender.Equals(butDeleteFromStashAll)) butMove2DB1_Click(butDeleteFromStash1, e);
            }
            // After the loop, all changes are saved once and the page is redrawn.
            NTQVGameData.SaveAllModifiedStashes(); // modified
            ClearSelection();
            RefreshStashItems(ActiveTransferStashGrid, NTQVGameData.transferStash.Sack[(int)ActiveTransferStashGrid.Tag]);
        }

        private void butCopy2DBAll_Click(object sender, RoutedEventArgs e)
        {
            lbLOG.Text = ActiveTransferStashGrid.Children.OfType<Canvas>().Count().ToString() + "\n\u0007";
            int cnt = 0;
            // With butCopy2DB1 as sender, items are only added to the DB and Children does not
            // change, so a plain foreach works here.
            foreach (Canvas c in ActiveTransferStashGrid.Children.OfType<Canvas>())
            {
                SelectedItem = c;
                butMove2DB1_Click(butCopy2DB1, e);
            }
            ClearSelection();
        }

        private void butMove2StashAll_Click(object sender, RoutedEventArgs e)
        {
            if (NTQVGameData.CheckTransferStashFileDateTimeChanged())
            {
                ToggleVaultBackupOn(false);
                return;
            }
            // Delete-all asks for confirmation once, with the count of items in the DB list.
            if (sender.Equals(butDeleteFromDBAll))
                if (!(MessageBox.Show(String.Format("Действительно удалить {0} предмет(ов) из БД?", (DBItemList.Items.Count)),
                        "Удаление предметов", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
                    return;
            int errs = 0;
            bool wp = true;
            // For delete-all, wp stays true and every listed item is deleted. For move-all, only
            // items that were placed are deleted, and each failure adds one to errs.
            foreach (var item in DBItemList.Items)
            {
                Item ntqi = item as Item;
                if (sender.Equals(butMove2StashAll))
                    wp = Copy2Stash1(ntqi, sender, e);
                if (wp)
                    DeleteFromDB1(ntqi, sender);
                else errs++;
            }
            NTQVGameData.SaveAllModifiedStashes(); // modified
            RefreshStashItems(ActiveTransferStashGrid, NTQVGameData.transferStash.Sack[(int)ActiveTransferStashGrid.Tag]);
            if (errs > 0)
            {
                MessageBox.Show(String.Format("В хранилище не хватает места для некоторых предметов из фильтра БД. {0} предмет(ов) не были перемещены.", errs),
                        "Перемещение предметов", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // FilterDBItems reloads the DB list after the deletions, so the list shows only what
            // remains.
            FilterDBItems();
            ClearSelection();
            RefreshStashItems(ActiveTransferStashGrid, NTQVGameData.transferStash.Sack[(int)ActiveTransferStashGrid.Tag]);
        }

        private void butCopy2StashAll_Click(object sender, RoutedEventArgs e)
        {
            if (NTQVGameData.CheckTransferStashFileDateTimeChanged())
            {
                ToggleVaultBackupOn(false);
                return;
            }
            foreach (var item in DBItemList.Items)
            {
                Item ntqi = item as Item;
                // When an item does not fit, Copy2Stash1 returns false, and that result is ignored
                // here, so the item is skipped without a message.
                Copy2Stash1(ntqi, sender, e);
            }
            NTQVGameData.SaveAllModifiedStashes(); // modified
            RefreshStashItems(ActiveTransferStashGrid, NTQVGameData.transferStash.Sack[(int)ActiveTransferStashGrid.Tag]);
            ClearSelection();
        }

        private void ButExportDB_Click(object sender, RoutedEventArgs e)
        {
            // click from all bts, but only from ItemActionMenuBlock_DB2Stash1 has SelectedItem
            if (SelectedItem != null)
            {
                Item ntqi = GetLinkedNTQItem(SelectedItem);
                TItem tmp = NTQVGameData.CreateDBItemFromSSItem(ntqi);
                Export2GDStash(new List<TItem>() { tmp }, tmp.Name);
            }
            else if (sender.Equals(butExportDB) && FilteredItems != null && FilteredItems.Count > 0)
            {
                Export2GDStash(FilteredItems, "FILTERED");
            }
            else if (sender.Equals(butExportStash))
            {
                List<TItem> tmp = new List<TItem>();
                foreach (var c in ActiveTransferStashGrid.Children.OfType<Canvas>())
                {
                    // Each stash canvas keeps its Item under the "Item" key in its Resources.
                    Item ntqi = (Item)c.Resources["Item"];
                    tmp.Add(NTQVGameData.CreateDBItemFromSSItem(ntqi));
                }
                Export2GDStash(tmp, "TRANSFERPAGE");
            }
        }
        private bool CopyDB2Suit1(Item ntqi)
        {
            // Unlike Copy2Stash1, this only adds a canvas to SuitsGrid; nothing reaches the game
            // data or the DB until butSuitSave_Click.
            Item tmp = ntqi.Clone();
            //  вычисление координат в сутах
            Point pPos = FindEnoughPlaceInStash(ntqi);
            if (pPos.X < 0) return false;//notes: нет свободного места в хранилище
            tmp.PositionX = (int)pPos.X;
            tmp.PositionY = (int)pPos.Y;
            CreateItemCanvas(tmp, SuitsGrid);
            return true;
        }
        private void butCopyDB2Suit1_Click(object sender, RoutedEventArgs e)
        {
            CopyDB2Suit1(GetLinkedNTQItem(SelectedItem));
        }

        private void butCopyDB2SuitAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in DBItemList.Items)
            {
                Item ntqi = item as Item;
                CopyDB2Suit1((ntqi));
            }
            ClearSelection();
        }
        private void butDeleteFromSuit1_Click(object sender, RoutedEventArgs e)
        {
            // Only the canvas is removed; the suit is rebuilt from the canvases left in the grid
            // when it is saved.
            SuitsGrid.Children.Remove(SelectedItem);
            ClearSelection();
        }

        // предметы суты: TSuit.Items = JSON { "X,Y": TItem }
        private IEnumerable<Item> SuitItems(TSuit suit)
        {
            // The dictionary keys are "X,Y" positions: the key "3,5" gives PositionX 3 and
            // PositionY 5. Because of yield, the JSON is parsed only when the result is
            // enumerated.
            foreach (var p in JsonConvert.DeserializeObject<Dictionary<string, TItem>>(suit.Items))
            {
                Item item = Item.MakeFromDBItem(p.Value);
                item.PositionX = int.Parse(p.Key.Split(',')[0]);
                item.PositionY = int.Parse(p.Key.Split(',')[1]);
                yield return item;
            }
        }

        private void cbSuits_Changed(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            TSuit suit = cbSuits.SelectedItem as TSuit;
            // Returns early when nothing is selected and either the text is empty or the grid is
            // already shown. A typed new name with the grid hidden opens an empty grid for a new
            // suit.
            if (suit == null && (cbSuits.Text == "" || dpSuitsGrid.Visibility == Visibility.Visible)) return;
            PrepareSuitGrid();
            // SuitsGrid becomes the active grid, so later placement and ToggleItemActionBlocks
            // work on it.
            ActiveTransferStashGrid = SuitsGrid;
            if (suit != null)
                foreach (Item item in SuitItems(suit))
                    CreateItemCanvas(item, SuitsGrid);
            dpSuitsGrid.Visibility = Visibility.Visible;
            ToggleItemActionBlocks();
        }

        private void butSuitSave_Click(object sender, RoutedEventArgs e)
        {
            if (dpSuitsGrid.Visibility != Visibility.Visible) return;
            // Keys are built from each item's position; two canvases at the same position make
            // ToDictionary throw.
            var items = SuitsGrid.Children.OfType<Canvas>().Select(c => GetLinkedNTQItem(c))
                .ToDictionary(i => i.PositionX + "," + i.PositionY, i => NTQVGameData.CreateDBItemFromSSItem(i));
            dbHelper.AddItem(new TSuit() { Name = cbSuits.Text, Items = JsonConvert.SerializeObject(items) });
        }

        private void lvDBSuitList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            // -1 means no suit is selected; ToggleItemActionBlocks uses it to enable
            // butCopySuit2Stash.
            _selectedSuitDBID = lvDBSuitList.SelectedItem == null ? -1 : (lvDBSuitList.SelectedItem as TSuit).Id;
            ToggleItemActionBlocks();
        }

        private void butCopySuit2Stash_Click(object sender, RoutedEventArgs e)
        {
            // Items are placed at their saved coordinates with no free-space search;
            // ToggleItemActionBlocks enables this button only for an empty transfer page.
            foreach (Item item in SuitItems(lvDBSuitList.SelectedItem as TSuit))
            {
                CreateItemCanvas(item, ActiveTransferStashGrid);
                NTQVGameData.transferStash.Sack[int.Parse(ActiveTransferStashGrid.Tag.ToString())].AddItem(item);
            }
            // The page is saved right away, since this handler has no bulk caller to leave saving
            // to.
            NTQVGameData.f_StashModified = true;
            NTQVGameData.SaveAllModifiedStashes();
            ToggleItemActionBlocks();
        }

        private void cbBuilderLocalCharacters_DropDownOpened(object sender, EventArgs e)
        {
            // The list of character save files is filled again each time the drop-down opens.
            NTQVGameData.CollectCharacterSaveFilesList(cbBuilderLocalCharacters, null);
        }
    }
}
