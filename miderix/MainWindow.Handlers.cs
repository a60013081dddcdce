/*
 * Event handlers for the main window. Switching stash tabs picks which transfer-stash grid is
 * active. The paging buttons restart a ShowDBItemsThread over FilteredItems, 100 items per page,
 * and keep the current page index in tbDBItemsCount.Tag. Vault archive mode swaps styles and menus
 * and shows backup stashes instead of the live one. Holding left Ctrl reveals export menus and
 * per-entry buttons in the shrine, chest and item trees, and releasing it hides them again. The
 * remaining handlers save settings or reload translations. Many handlers end with
 * ToggleItemActionBlocks so it runs after their state changes.
 */
using miderix.Properties;
using DBModel;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using TQVaultData;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Group = System.Text.RegularExpressions.Group;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UIElement = System.Windows.UIElement;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Button2 = System.Windows.Forms.Button;
using ComboBox2 = System.Windows.Forms.ComboBox;
using CheckBox2 = System.Windows.Forms.CheckBox;
namespace miderix {
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {

        /// <summary>
        /// Marking the event handled stops SelectionChanged from inner selectors bubbling further.
        /// Index 0 takes the grid from the selected stash tab, index 2 resets the suits combo box,
        /// and any other index clears ActiveTransferStashGrid.
        /// </summary>
        private void StashesTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            e.Handled = true;
            HideTabItemHeaders(this.tcCharacterSacks);

            if (StashesTabControl.SelectedIndex == 0) {
                // With no stash tabs, or a selected tab whose content is not a Viewbox, the method
                // returns here. ActiveTransferStashGrid keeps its old value and
                // ToggleItemActionBlocks is not called.
                if (StashTabControl == null || StashTabControl.Items.Count == 0 || !((StashTabControl.SelectedItem as TabItem).Content is Viewbox)) return;
                Viewbox elem = (StashTabControl.SelectedItem as TabItem).Content as Viewbox;
                ScrollViewer scrollElem = elem.Child as ScrollViewer;
                // Relies on the tab content being nested as Viewbox, then ScrollViewer, then Grid.
                ActiveTransferStashGrid = scrollElem.Content as Grid;
            } else if (StashesTabControl.SelectedIndex == 2) {
                ActiveTransferStashGrid = null;
                this.dpSuitsGrid.Visibility = Visibility.Hidden;
                // The selection is cleared before ItemsSource is replaced with a fresh list from
                // dbHelper.Suits(null), and the suits grid stays hidden until something is chosen.
                this.cbSuits.SelectedIndex = -1;
                this.cbSuits.ItemsSource = dbHelper.Suits(null);
                ActiveTransferStashGrid = null;
            } else {
                ActiveTransferStashGrid = null;
            }

            ToggleItemActionBlocks();
        }

        /// <summary>
        /// Tag holds the zero-based page. A Text of "0" means there is nothing to page through.
        /// With 250 filtered items the last page is (250 - 1) / 100 = 2, so moving on from page 2
        /// gives 3 and returns with Tag unchanged.
        /// </summary>
        private void butShowDBItemsNextPage_Click(object sender, RoutedEventArgs e) {
            int page = Int32.Parse(tbDBItemsCount.Tag.ToString());
            if (tbDBItemsCount.Text != "0") {
                if (++page > (FilteredItems.Count - 1) / 100) return;
                ClearSelection();
                // The running thread is stopped before its replacement is built over the same list
                // and wait handle. Setting the handle afterwards lets the new thread draw the
                // requested page.
                drawDBItemsThread.Stop();
                drawDBItemsThread = new ShowDBItemsThread(DBItemList, ref FilteredItems, 100, page, filteringWaitHandle, tbDBItemsCount, butFilterDBWait);
                filteringWaitHandle.Set();
                // Tag is written only after the new thread has been started, so an early return
                // leaves the stored page untouched.
                tbDBItemsCount.Tag = page;
            }
        }

        /// <summary>
        /// Mirror of the next-page handler. Going back from page 0 gives -1 and returns without
        /// changing Tag or restarting the thread.
        /// </summary>
        private void butShowDBItemsPrevPage_Click(object sender, RoutedEventArgs e) {
            int page = Int32.Parse(tbDBItemsCount.Tag.ToString());
            if (tbDBItemsCount.Text != "0") {
                if (--page < 0) return;
                ClearSelection();
                drawDBItemsThread.Stop();
                drawDBItemsThread = new ShowDBItemsThread(DBItemList, ref FilteredItems, 100, page, filteringWaitHandle, tbDBItemsCount, butFilterDBWait);
                filteringWaitHandle.Set();
                tbDBItemsCount.Tag = page;
            }
        }

        private void tbDBItemsCount_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The IsLoaded check skips ToggleItemActionBlocks for enabled changes that fire before
            // the text box is loaded.
            if((sender as TextBox).IsLoaded)
                this.ToggleItemActionBlocks();
        }



        private void FilterBlock_KeyDown(object sender, KeyEventArgs e)

        {
            // Enter in any filter field runs the apply handler as if butFilterApply had been
            // clicked.
            if (e.Key == Key.Return)
            {
                this.butFilterApply_Click(this.butFilterApply, new RoutedEventArgs());
            }

        }

        private void butFilterFavoritesSave_Click(object sender, RoutedEventArgs e) {

            // Shows the filled star when the toggle is checked and the empty star otherwise,
            // loading both images from application resources.
            if (butFilterFavoritesSave.IsChecked.Value) (butFilterFavoritesSave.Content as Image).Source = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/star.png"));
            else
                (butFilterFavoritesSave.Content as Image).Source = new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/starEmpty.png"));


        }



        private void butConnectTQRemoteDB_Click(object sender, RoutedEventArgs e) {
            // A UNC path or an http URL means a remote database is in use. The button then
            // switches back to the local file MIDERIX/miderixTQ.db under the save folder;
            // otherwise it opens the host picker.
            if (this.tbPath2TQDB.Text.StartsWith(@"\\") || this.tbPath2TQDB.Text.StartsWith("http://")) {
                //remote file share or shared DB: back to the local file, auto-search
                string newPath2TQDB = Path.Combine(this.tbPath2TQSave.Text, "MIDERIX", "miderixTQ.db");
                this.tbPath2TQDB.Text = newPath2TQDB;
                CheckGamesInitialization(true);
            } else {
                SelectRemoteDBHostWindow wSrv = new SelectRemoteDBHostWindow();
                wSrv.Owner = this;

                // The dialog is localized and given the game name before it is shown.
                this.translation.LocalizeScanServersWindow(wSrv);
                wSrv.tbGameName.Text = NTQVGameData.GameName;

                if (wSrv.ShowDialog() == true) {
                    this.tbPath2TQDB.Text = $@"http://{wSrv.HostsList.SelectedItem.ToString()}:{config.SharedDBPort}/ntqv2db/{NTQVGameData.GameName}";
                    CheckGamesInitialization(true);
                }
            }
        }

        private void butToggleVaultArchiveModeOn_Click(object sender, RoutedEventArgs e) {
            ClearSelection();
            // When no backup file is current yet, one is loaded in the same direction the
            // previous-backup button uses, so the grid has a backup stash to show.
            if (NTQVGameData.GetCurrentTransferStashBackupFile() == null) NTQVGameData.LoadTransferStashBackup(null, true);
            RefreshStashItems(ActiveTransferStashGrid, StashSack(NTQVGameData.transferStashBackup));
            ToggleVaultBackupOn(true);
        }

        /// <summary>
        /// Switches styles, backgrounds and menu blocks to archive mode and shows the current
        /// backup file name. With the default bybutton of false, it also shows a message telling
        /// the user to close the game and reload.
        /// </summary>
        private void ToggleVaultBackupOn(bool bybutton = false) {
            ShowHideMenu("sbShowVaultArchiveMenu");
            dpVaultPan.SetValue(StyleProperty, FindResource("BlockArchive"));
            gVaultPan.SetValue(BackgroundProperty, FindResource("BlockArchiveBG"));

            VaultActionMenuBlock.IsEnabled = false;
            VaultArchiveMenuBlock.IsEnabled = true;

            ToggleItemActionBlocks();

            this.lVaultArchiveDateTime.Content = NTQVGameData.GetCurrentTransferStashBackupFile();

            butToggleVaultArchiveModeOff.Visibility = Visibility.Visible;
            // The button path passes true, so this message appears only for callers that use the
            // default.
            if (!bybutton) MessageBox.Show("Game is currently using active files; please close game and click the reload button to access updated info.");
        }

        private void butToggleVaultArchiveModeOff_Click(object sender, RoutedEventArgs e) {
            ClearSelection();
            // The live transfer stash is reloaded through the reload button's handler with null
            // event args, and only when a stash grid is active.
            if (this.ActiveTransferStashGrid != null) this.butReloadTransferStash_Click(sender, null);
            ToggleVaultArchiveOff();
            // Repaints the active grid from the live transferStash rather than
            // transferStashBackup.
            if (this.ActiveTransferStashGrid != null) RefreshStashItems(ActiveTransferStashGrid, StashSack(NTQVGameData.transferStash));
            ToggleItemActionBlocks();
        }

        /// <summary>
        /// Reverses ToggleVaultBackupOn's styles and menu enabling and hides the off button, but
        /// does not refresh items.
        /// </summary>
        private void ToggleVaultArchiveOff() {
            ShowHideMenu("sbHideVaultArchiveMenu");
            dpVaultPan.SetValue(StyleProperty, FindResource("Block"));
            gVaultPan.SetValue(BackgroundProperty, FindResource("BlockBG"));

            VaultArchiveMenuBlock.IsEnabled = false;
            VaultActionMenuBlock.IsEnabled = true;
            butToggleVaultArchiveModeOff.Visibility = Visibility.Hidden;
        }

        private void butNextVaultBackup_Click(object sender, RoutedEventArgs e) {
            // Passes false, where the previous-backup button passes true. The label and grid are
            // then refreshed from whatever backup became current.
            NTQVGameData.LoadTransferStashBackup(null, false);
            this.lVaultArchiveDateTime.Content = NTQVGameData.GetCurrentTransferStashBackupFile();
            RefreshStashItems(ActiveTransferStashGrid, StashSack(NTQVGameData.transferStashBackup));
        }

        private void butPrevVaultBackup_Click(object sender, RoutedEventArgs e) {
            NTQVGameData.LoadTransferStashBackup(null, true);
            this.lVaultArchiveDateTime.Content = NTQVGameData.GetCurrentTransferStashBackupFile();
            RefreshStashItems(ActiveTransferStashGrid, StashSack(NTQVGameData.transferStashBackup));
        }

        



        //**** MainMenu ******************

        private void butStart_Click(object sender, RoutedEventArgs e) {
            this.ToggleItemActionBlocks();
            this.tcFilter.SelectedIndex = 1;
        }

        private void rbutCollectionsAutoCalcOn_Checked(object sender, RoutedEventArgs e) {
            // The setting is stored as the string "1" or "0" and saved at once, like its
            // counterpart below.
            config.CollectionsAutoCalc = "1";
            config.Save();
        }

        private void rbutCollectionsAutoCalcOff_Checked(object sender, RoutedEventArgs e) {
            config.CollectionsAutoCalc = "0";
            config.Save();
        }

        private void ButModalDialogClose_Click(object sender, RoutedEventArgs e) {
            ModalDialog.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The close button is hidden on every mouse move and stays visible only while both
        /// LeftCtrl and LeftAlt are held.
        /// </summary>
        private void ModalDialog_MouseMove(object sender, MouseEventArgs e) {
            this.butModalDialogClose.Visibility = Visibility.Collapsed;
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftAlt)) {
                this.butModalDialogClose.Visibility = Visibility.Visible;
            }
        }

        private void CbHideEmpty_Click(object sender, RoutedEventArgs e) {
            // Tab i is paired with transferStash.Sack[i]. The loop stops before the last tab, and
            // the last tab is also excluded by reference, so it is never hidden.
            TabItem lastStashTab = StashTabControl.Items.OfType<TabItem>().Last();
            for (int i = 0; i < StashTabControl.Items.Count - 1; i++) {
                TabItem currentStashTab = StashTabControl.Items[i] as TabItem;

                // A tab collapses only when its sack is empty and the box is checked, so
                // unchecking makes every looped tab visible again.
                if (currentStashTab != lastStashTab) {
                    (StashTabControl.Items[i] as TabItem).Visibility = (NTQVGameData.transferStash.Sack[i].Count == 0 && cbHideEmpty.IsChecked == true) ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        // ------ MainWindow

        private void Window_MouseMove(object sender, MouseEventArgs e) {

        }

        private void Window_KeyDown(object sender, KeyEventArgs e) {

            // f_ctrlPressed keeps key repeat from rerunning this block while Ctrl is held. It is
            // cleared in Window_KeyUp.
            if (e.Key == Key.LeftCtrl && !f_ctrlPressed) {
                f_ctrlPressed = true;
                if (tcItemsListToggle.SelectedIndex == 0) this.ShowHideMenu("sbToggleItemMenu_ExportOn");
                if ((this.rbutAttrFilterGDS.IsChecked == true)) this.FilterPanelAttributes.Visibility = Visibility.Visible;

                // Both tree views are walked two levels deep, and the first Button in each child
                // header's DockPanel is made visible.
                foreach (var setLvl in tvShrines.Items) {
                    foreach (var shrine in (setLvl as TreeViewItem).Items) {
                        var b = (shrine as TreeViewItem).Header as DockPanel;
                        b.Children.OfType<Button>().First().Visibility = Visibility.Visible;
                    }
                }

                foreach (var setLvl in tvOSChests.Items) {
                    foreach (var shrine in (setLvl as TreeViewItem).Items) {
                        var b = (shrine as TreeViewItem).Header as DockPanel;
                        b.Children.OfType<Button>().First().Visibility = Visibility.Visible;

                    }

                }

                // For lbGTItems, the button in each top-level header is shown as well as each
                // child's button.
                foreach (var setLvl in lbGTItems.Items) {
                    var sLvl = ((setLvl as TreeViewItem).Header as DockPanel).Children.OfType<Button>().First();
                    
                    sLvl.Visibility = Visibility.Visible;

                    foreach (var shrine in (setLvl as TreeViewItem).Items) {
                        var b = ((shrine as TreeViewItem).Header as DockPanel).Children.OfType<Button>().First();
                        b.Visibility = Visibility.Visible;
                    }
                }


                this.gridWBDescSettings.Visibility = Visibility.Visible;

            }

        }

        private void Window_KeyUp(object sender, KeyEventArgs e) {
            // Undoes Window_KeyDown. The export menu, attribute panel and description settings are
            // hidden whatever tab is open, but tree buttons are re-hidden only when tabControl is
            // on index 4; on other tabs they stay visible.
            if (e.Key == Key.LeftCtrl) {
                f_ctrlPressed = false;
                if (tcItemsListToggle.SelectedIndex == 0) this.ShowHideMenu("sbToggleItemMenu_ExportOff");
                this.ToggleItemActionBlocks();

                if ((this.rbutAttrFilterGDS.IsChecked == true)) this.FilterPanelAttributes.Visibility = Visibility.Hidden;


                if (tabControl.SelectedIndex == 4) {

                    foreach (var setLvl in tvShrines.Items) {
                        foreach (var shrine in (setLvl as TreeViewItem).Items) {
                            var b = (shrine as TreeViewItem).Header as DockPanel;
                            var a = b.Children.OfType<Button>().First();
                            // Shrine and chest buttons are hidden when their "Completed" resource
                            // is "1".
                            if (a.Resources["Completed"].ToString() == "1")
                                a.Visibility = Visibility.Collapsed;
                        }
                    }

                    foreach (var setLvl in tvOSChests.Items) {
                        foreach (var shrine in (setLvl as TreeViewItem).Items) {
                            var b = (shrine as TreeViewItem).Header as DockPanel;
                            var a = b.Children.OfType<Button>().First();
                            if (a.Resources["Completed"].ToString() == "1")
                                a.Visibility = Visibility.Collapsed;
                        }

                    }

                    foreach (var setLvl in lbGTItems.Items) {
                        var sLvl = ((setLvl as TreeViewItem).Header as DockPanel).Children.OfType<Button>().First();
                        // Unlike shrines and chests, item buttons are hidden when "Completed" is
                        // "0", so those left visible are the completed ones.
                        if (sLvl.Resources["Completed"].ToString() == "0") 
                            sLvl.Visibility = Visibility.Collapsed;

                        foreach (var shrine in (setLvl as TreeViewItem).Items) {
                            var b = ((shrine as TreeViewItem).Header as DockPanel).Children.OfType<Button>().First();
                            if (b.Resources["Completed"].ToString() == "0") b.Visibility = Visibility.Collapsed;
                        }
                    }

                }


                this.gridWBDescSettings.Visibility = Visibility.Collapsed;

            }

        }

        private void ButOpenBackupFolder_Click(object sender, RoutedEventArgs e) {
            // Opens MIDERIX/Backup under the save path through the shell, which shows the folder.
            Process.Start(Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "Backup"));
        }

        private void butRestartRecalc_Click(object sender, RoutedEventArgs e) {
            dbHelper.TogglePauseRedrawThread(false);
        }

        private void s(object sender, TextChangedEventArgs e) {

        }

        private void butMentor_UploadBuild2GDC_Click(object sender, RoutedEventArgs e) {

        }

        private void tcItemsListToggle_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            e.Handled = true;
            // Changing the items-list tab resets the selected suit id to -1 before
            // ToggleItemActionBlocks runs.
            this._selectedSuitDBID = -1;
            this.ToggleItemActionBlocks();
            if (tcItemsListToggle.SelectedIndex == 1) {
                // Setting ItemsSource to null first makes the ListView rebind even if Suits
                // returns the same collection instance.
                lvDBSuitList.ItemsSource = null;
                lvDBSuitList.ItemsSource = dbHelper.Suits(null);
            }

        }

        private void cbFilterSet_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        }

        private void butSelectD2GameFolder_Copy_Click(object sender, RoutedEventArgs e) {


        }

        /// <summary>
        /// Recursively mirrors root into dest, creating missing subfolders before descending. dest
        /// itself must already exist, and File.Copy without overwrite throws if a file of the same
        /// name is already there.
        /// </summary>
        static void CloneDirectory(string root, string dest) {
            foreach (var directory in Directory.GetDirectories(root)) {
                string dirName = Path.GetFileName(directory);
                if (!Directory.Exists(Path.Combine(dest, dirName))) {
                    Directory.CreateDirectory(Path.Combine(dest, dirName));
                }
                CloneDirectory(directory, Path.Combine(dest, dirName));
            }
            foreach (var file in Directory.GetFiles(root)) {
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
            }
        }

        private void rbutSoftcore_Checked(object sender, RoutedEventArgs e) {
            // SCHC is true for softcore and false for hardcore, and it is saved as soon as the
            // button is checked.
            if (this.rbutSoftcore.IsChecked == true) miderix.Properties.Settings.Default.SCHC = true;
            else 
                miderix.Properties.Settings.Default.SCHC = false;
            miderix.Properties.Settings.Default.Save();
        }

        private void rbutHardcore_Checked(object sender, RoutedEventArgs e) {
            // Sets the opposite value to rbutSoftcore_Checked, so whichever button was checked
            // last decides SCHC.
            if (this.rbutHardcore.IsChecked == true) miderix.Properties.Settings.Default.SCHC = false;
            else miderix.Properties.Settings.Default.SCHC = true;
            miderix.Properties.Settings.Default.Save();


        }

        private void cbRWCalc_FilterSockets_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The sockets filter and the item type filter both rebuild the list of possible
            // runewords.
            RefreshAbleRuneWords();
        }

        private void cbRWCalc_FilterItemType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            RefreshAbleRuneWords();
        }



        //***************************************************************************************
        //LANGUAGE
        //***************************************************************************************

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Saves the chosen language, then builds and loads a new CTranslation for it. Database
            // paths are rechecked only for games whose save path text is not empty.
            config.InterfaceLanguage = (sender as ComboBox).SelectedItem.ToString();
            config.Save();
            translation = new CTranslation(this);
            translation.Load((sender as ComboBox).SelectedItem.ToString());
            if (tbPath2TQSave.Text != "") CheckTQDBPath();
            if (tbPath2GDSave.Text != "") CheckGDDBPath();
        }

        private void newLangBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Same steps as ComboBox_SelectionChanged, for the other language combo box.
            config.InterfaceLanguage = (sender as ComboBox).SelectedItem.ToString();
            config.Save();
            translation = new CTranslation(this);
            translation.Load((sender as ComboBox).SelectedItem.ToString());
            if (tbPath2TQSave.Text != "") CheckTQDBPath();
            if (tbPath2GDSave.Text != "") CheckGDDBPath();
        }

        //***************************************************************************************
        //***************************************************************************************

    }
}
