using DBModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Security;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using TQVaultData;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace miderix
{
    /// <summary>
    ///     Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region Events
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            if (!IsLoaded) return;
            if (!e.OriginalSource.Equals(tabControl)) return;

            try
            {
                switch (tabControl.SelectedIndex)
                {
                    case 0: //Хранилище предметов
                        if (!NTQVGameData.f_DataLoaded)
                        {
                            foreach (TabItem tabitem in CollectionTabControl.Items)
                            {
                                var gridattached = tabitem.Content as Grid;
                                var scrollattached = gridattached.Children
                                    .OfType<ScrollViewer>()
                                    .First();
                                var panelattached = scrollattached.Content as StackPanel;
                                panelattached.Children.Clear();
                            }

                            ModalDialog.Visibility = Visibility.Visible;
                            if (giffThread != null) giffThread.StopRequest();
                            var bgWorker = (BackgroundWorker) FindResource("BGWorkerLoadGameData");
                            bgWorker.RunWorkerAsync();
                        }

                        ShowHideMenu("sbToggleItemMenu_DB2StashAll");
                        break;

                    case 1: //Менеджер сборника
                        tbutFindItInGrimTools.Visibility = NTQVGameData.GameName == "GD"
                            ? Visibility.Visible
                            : Visibility.Collapsed;

                        _itemUICountLabels["Weapon-Unique"] = new List<UIElement>() {CPTC_Epic_Weapon};
                        _itemUICountLabels["Weapon-SetItem"] = new List<UIElement>() {CPTC_Legendary_Weapon};
                        _itemUICountLabels["Armor-Unique"] = new List<UIElement>() {CPTC_Epic_Armor};
                        _itemUICountLabels["Armor-SetItem"] = new List<UIElement>() {CPTC_Legendary_Armor};
                        _itemUICountLabels["Misc-Unique"] = new List<UIElement>() {CPTC_Epic_Accessory};
                        _itemUICountLabels["Misc-SetItem"] = new List<UIElement>() {CPTC_Legendary_Accessory};
                        _itemUICountLabels["SETS"] = new List<UIElement>() {CPTC_SETS};
                        _itemUICountLabels["Artifacts/Formulas/Components-Legendary"] = new List<UIElement>()
                            {CPTC_Artifact};
                        _itemUICountLabels["FORMULAS"] = new List<UIElement>() {CPTC_Formulas};
                        
                        CollectionTabItem_Formulas.Visibility = NTQVGameData.GameName == "GD"
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                        CollectionTabItem_Artifact.Visibility = NTQVGameData.GameName != "D2"
                            ? Visibility.Visible
                            : Visibility.Collapsed;

                        if (TQData.IsDiablo2)
                        {
                            ((TabItem) CollectionTabControl.Items[0]).Tag = "Weapon-Unique";
                            tiImageEpicWeapon.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/weaponGold.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[1]).Tag = "Weapon-SetItem";
                            tiImageLegendWeapon.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/weaponGreen.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[2]).Tag = "Armor-Unique";
                            tiImageEpicArmor.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/armorGold.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[3]).Tag = "Armor-SetItem";
                            tiImageLegendArmor.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/armorGreen.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[4]).Tag = "Misc-Unique";
                            tiImageEpicAccessory.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/ringGold.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[5]).Tag = "Misc-SetItem";
                            tiImageLegendAccessory.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/ringGreen.png",
                                    UriKind.RelativeOrAbsolute));
                        }
                        else
                        {
                            ((TabItem) CollectionTabControl.Items[0]).Tag = "Weapon-Epic";
                            tiImageEpicWeapon.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/weaponBlue.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[1]).Tag = "Weapon-Legendary";
                            tiImageLegendWeapon.Source =
                                new BitmapImage(new Uri(
                                    "pack://application:,,,/miderix;component/Images/weaponViolet.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[2]).Tag = "Armor-Epic";
                            tiImageEpicArmor.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/armorBlue.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[3]).Tag = "Armor-Legendary";
                            tiImageLegendArmor.Source =
                                new BitmapImage(new Uri(
                                    "pack://application:,,,/miderix;component/Images/armorViolet.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[4]).Tag = "Jewelry-Epic";
                            tiImageEpicAccessory.Source =
                                new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/ringBlue.png",
                                    UriKind.RelativeOrAbsolute));

                            ((TabItem) CollectionTabControl.Items[5]).Tag = "Jewelry-Legendary";
                            tiImageLegendAccessory.Source =
                                new BitmapImage(new Uri(
                                    "pack://application:,,,/miderix;component/Images/ringViolet.png",
                                    UriKind.RelativeOrAbsolute));
                        }

                        foreach (TabItem tabitem in CollectionTabControl.Items)
                        {
                            var tabTag = tabitem.Tag.ToString();
                            var panel = tabitem.Header as StackPanel;
                            var labels = panel.Children.OfType<Label>();
                            labels.First().Content = translation.CollectionTabTitle(tabTag);
                            labels.ElementAt(1).Content = "0/∞";
                        }

                        if (CollectionTabControl.SelectedIndex == 0)
                        {
                            CollectionTabControl.SelectedIndex = -1;
                        }

                        break;

                    case 2: //Настройки игры
                        dpPathesTQ.Visibility = Visibility.Collapsed;
                        dpPathesGD.Visibility = Visibility.Collapsed;
                        dpPathesD2.Visibility = Visibility.Collapsed;

                        tbPath2TQGame.Items.Clear();
                        tbPath2GDGame.Items.Clear();
                        tbPath2D2Game.Items.Clear();
                        tbPath2TQSave.Items.Clear();
                        tbPath2GDSave.Items.Clear();
                        tbPath2D2Save.Items.Clear();
                        FindGameFolderInSteam();
                        if (CurrentGame == "TQ")
                        {
                            FindTQGameFolderInRegistry();
                            FindTQSaveFolder();
                            dpPathesTQ.Visibility = Visibility.Visible;
                        }

                        if (CurrentGame == "GD")
                        {
                            FindGDSaveFolder();
                            dpPathesGD.Visibility = Visibility.Visible;
                        }

                        if (CurrentGame == "D2")
                        {
                            FindD2GameFolderInRegistry();
                            dpPathesD2.Visibility = Visibility.Visible;
                        }

                        break;

                    case 3: //Функции

                        cbGame2Export.Text = CurrentGame;

                        //Defaults
                        dpChangeTQTransferPanelSize.Visibility = Visibility.Collapsed;
                        dpImportFromSSTQVault.Visibility = Visibility.Collapsed;
                        dpImportFromGDStash.Visibility = Visibility.Collapsed;
                        (cbPrintGameDataTree.Items[5] as ComboBoxItem).IsEnabled = false;
                        dpExtractResources.IsEnabled = true;

                        //В TQ можно менять размер основного хранилища и импортировать коллекцию из TQVault
                        if (CurrentGame == "TQ")
                        {
                            dpChangeTQTransferPanelSize.Visibility = Visibility.Visible;
                            dpImportFromSSTQVault.Visibility = Visibility.Visible;

                            dpChangeTQTransferPanelSizeMessage.Visibility = Visibility.Visible;
                            dpChangeTQTransferPanelSize2.Visibility = Visibility.Collapsed;

                            if (NTQVGameData.transferStash.Sack[0].Count() == 0)
                            {
                                dpChangeTQTransferPanelSizeMessage.Visibility = Visibility.Collapsed;
                                dpChangeTQTransferPanelSize2.Visibility = Visibility.Visible;
                                dpChangeTQTransferPanelSize.IsEnabled = true;

                                if (NTQVGameData.transferStash.Width == 6 && NTQVGameData.transferStash.Height == 12)
                                    dpChangeTQTransferPanelSize1.Children.OfType<RadioButton>().ElementAt(0)
                                        .IsChecked = true;
                                if (NTQVGameData.transferStash.Width == 13 && NTQVGameData.transferStash.Height == 13)
                                    dpChangeTQTransferPanelSize1.Children.OfType<RadioButton>().ElementAt(1)
                                        .IsChecked = true;
                                if (NTQVGameData.transferStash.Width == 14 && NTQVGameData.transferStash.Height == 15)
                                    dpChangeTQTransferPanelSize1.Children.OfType<RadioButton>().ElementAt(2)
                                        .IsChecked = true;
                            }
                        }

                        //В GD можно импортирова коллекцию из GD Stash
                        if (CurrentGame == "GD")
                        {
                            dpImportFromGDStash.Visibility = Visibility.Visible;
                            (cbPrintGameDataTree.Items[5] as ComboBoxItem).IsEnabled = true;
                        }

                        //В D2 нельзя экстранктить ресурсы
                        if (CurrentGame == "D2")
                        {
                            dpExtractResources.IsEnabled = false;
                        }

                        break;

                    case 4: //Списки для отметок
                        PrepareOneShotChestsPage();
                        PrepareShrinesPage();
                        PrepareQuestsPage();
                        LoadGTCheckListPages();
                        if (cbMentorSelectCharacter.SelectedIndex >= 0)
                            cbMentorSelectCharacter.SelectedItem =
                                cbMentorSelectCharacter.Items[cbMentorSelectCharacter.SelectedIndex];
                        break;


                    case 6:
                        PrepareRunewordsPage();
                        RecalcRunes();
                        RefreshAbleRuneWords();
                        break;
                    case 7:
                        if (cbD2LootCalc_Act.SelectedItem == null) PrepareD2LootCalcSources();
                        break;
                }
            }
            catch (Exception exception)
            {
                ModalDialog.Visibility = Visibility.Visible;
                tbModalErrorMessage.Text = "Message: " + exception.Message + Environment.NewLine +
                                           "Data: " + exception.Data + Environment.NewLine +
                                           "InnerException: " + exception.InnerException + Environment.NewLine +
                                           "StackTrace: " + exception.StackTrace + Environment.NewLine;
            }
        }

        private void tbGameMenu_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
        }

        private void SetGameMenuButtonPic(MenuItem menuItem)
        {
            GameIco.Source = (menuItem.Header as StackPanel).Children.OfType<System.Windows.Controls.Image>().First()
                .Source;
            
            if (CurrentGame == "D2" && D2Data.D2Database.IsD2R) GameIco.Source=new BitmapImage(new Uri("pack://application:,,,/miderix;component/Images/StasherIcon.png", UriKind.RelativeOrAbsolute));
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (e != null) e.Handled = true;
            try
            {
                var menuItem = sender as MenuItem;
                var game = menuItem.Tag as string;
                Resources.MergedDictionaries[0] = new ResourceDictionary()
                    {Source = new Uri("pack://application:,,,/themes/" + game + "/rd.xaml")};
                Resources.MergedDictionaries[0].MergedDictionaries.Add(
                    new ResourceDictionary {Source = new Uri("pack://application:,,,/rd_general.xaml")});

                //Первоначальная настройка. Смена игры
                if (CurrentGame != game || NTQVGameData == null || NTQVGameData.GameName != game)
                {
                    CurrentGame = game;
                    config.LastGame = CurrentGame;
                    config.Save();

                    CheckGamesInitialization(false);
                    if (f_GameInitialized)
                    {
                        SetGameMenuButtonPic(menuItem);

                        if (dbHelper != null) dbHelper.Stop();

                        if (CurrentGame == "TQ")
                        {
                            dbHelper = new DBHelper(NLogger, this, "TQ", tbPath2TQDB.Text);
                            NTQVGameData = new GameData("TQ", dbHelper, tbPath2TQGame.Text, tbPath2TQSave.Text,
                                tbPath2TQDB.Text, lbLOG, lLastCharacterLoaded);
                        }

                        if (CurrentGame == "GD")
                        {
                            dbHelper = new DBHelper(NLogger, this, "GD", tbPath2GDDB.Text);
                            NTQVGameData = new GameData("GD", dbHelper, tbPath2GDGame.Text, tbPath2GDSave.Text,
                                tbPath2GDDB.Text, lbLOG, lLastCharacterLoaded);
                        }

                        if (CurrentGame == "D2")
                        {
                            dbHelper = new DBHelper(NLogger, this, "D2", tbPath2D2DB.Text);
                            NTQVGameData = new GameData("D2", dbHelper, tbPath2D2Game.Text, tbPath2D2Save.Text,
                                tbPath2D2DB.Text, lbLOG, lLastCharacterLoaded);
                        }

                        dbHelper.SharedDBEnabled = rbutSharedDBEnabled.IsChecked.Value;
                        NTQVGameData.AutoGrabberOn = rbutGrabberEnabled.IsChecked.Value;
                        NTQVGameData.AutoGrabberSoundOn = rbutGrabberSoundOn.IsChecked.Value;
                        NTQVGameData.BackUpFiles(0, "_OpenProgram");
                    }

                    DBItemList.Items.Clear();
                    TabMenu.SelectedIndex = -1;
                }

                if (f_GameInitialized) TabMenu.SelectedIndex = 0;
                else TabMenu.SelectedIndex = 2;
            }
            catch (Exception exception)
            {
                ModalDialog.Visibility = Visibility.Visible;
                tbModalErrorMessage.Text = "Message: " + exception.Message + Environment.NewLine +
                                           "Data: " + exception.Data + Environment.NewLine +
                                           "InnerException: " + exception.InnerException + Environment.NewLine +
                                           "StackTrace: " + exception.StackTrace + Environment.NewLine;
            }
        }

        private void TabItem_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void TabMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            if (tabControl != null) tabControl.SelectedIndex = (sender as ListBox).SelectedIndex;
        }

        private void TabMenu_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void TabMenu_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (tabControl != null) tabControl.SelectedIndex = (sender as ListBox).SelectedIndex;
        }

        private void TabMenu_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void rbutMoveCursor_Checked(object sender, RoutedEventArgs e)
        {
            config.InterfaceMoveItem = "0";
            config.Save();
            selectionMoveItem = false;
        }

        private void rbutMoveItem_Checked(object sender, RoutedEventArgs e)
        {
            config.InterfaceMoveItem = "1";
            config.Save();
            selectionMoveItem = true;
        }

        private void TransferStashGrid1_LostFocus(object sender, RoutedEventArgs e)
        {
            ClearSelection();
        }

        private void DockPanel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (SelectedItem != null)
            {
                e.Handled = true;
            }
            else ClearSelection();
        }

        private void DockPanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void TransferStashGrid1_LostMouseCapture(object sender, MouseEventArgs e)
        {
            ClearSelection();
        }
        #endregion

        #region Item Attributes Tree

        private void FillAttributesTree()
        {
            // load the file.                
            if (CurrentGame == "TQ")
            {
                var filtersDoc = XDocument.Load("filters.xml");
                CreateTypeItem(
                    filtersDoc
                        .Element("Trees")
                        .Element("TypesTree")
                        .Elements(),
                    tvTypeAll.Items,
                    TVItemType_Click
                );

                CreateTypeItem(
                    filtersDoc
                        .Element("Trees")
                        .Element("RaritiesTree")
                        .Elements(),
                    tvRarityAll.Items,
                    TVItemType_Click
                );
            }

            cbFilterSet.ItemsSource = null;
            cbFilterSet.ItemsSource = NTQVGameData.SetNames;
        }

        #endregion

        #region Загрузка данных из игр

        private void BGWorkerLoadGameData_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            lModalMessage.Content = e.UserState.ToString();
            lModalProgressMessage.Content = e.ProgressPercentage + "%";
            pbModalProgress.Value = e.ProgressPercentage;
        }

        private void BGWorkerLoadGameData_DoWork(object sender, DoWorkEventArgs e)
        {
            (sender as BackgroundWorker).ReportProgress(30,
                translation.LoadGameDataMessage["LoadGameData"]);
            Thread.Sleep(10);
            try
            {
                Database.DB = new Database();
                NTQVGameData.LoadDataFailureStage = "LoadGameData";
                NTQVGameData.LoadGameData();
                (sender as BackgroundWorker).ReportProgress(50,
                    translation.LoadGameDataMessage["LoadSaveFiles"]);
                NTQVGameData.LoadDataFailureStage = "LoadTransferStash";
                Thread.Sleep(10);
                NTQVGameData.LoadTransferStash();
                (sender as BackgroundWorker).ReportProgress(70,
                    translation.LoadGameDataMessage["LoadFilters"]);
                NTQVGameData.LoadDataFailureStage = "LoadFilters";
                Thread.Sleep(10);
                (sender as BackgroundWorker).ReportProgress(90,
                    translation.LoadGameDataMessage["PrepareStashView"]);
                Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                NTQVGameData.f_LoadDataFailure = true;
                NTQVGameData.LoadDataFailureMessage = ex.ToString();
            }
        }

        private void BGWorkerLoadGameData_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            tbDBTotalItemsCount.Text = dbHelper.ItemsCount().ToString();
            if (NTQVGameData.f_LoadDataFailure)
            {
                var item = new ListBoxItem();
                item.Content = "!!!ERROR!!! Произошла ошибка при загрузке на этапе: " +
                               NTQVGameData.LoadDataFailureStage;
                lbLOG.Text = item.Content.ToString();
                tbModalErrorMessage.Text = NTQVGameData.LoadDataFailureMessage;
                col2.IsEnabled = false;
                NTQVGameData.f_DataLoaded = false;
                return;
            }

            ToggleVaultArchiveOff();
            LoadFilterSources();
            NTQVGameData.f_DataLoaded = true;
            PrepareItemsGrid();
            PrepareSuitGrid();
            ModalDialog.Visibility = Visibility.Collapsed;
            if (giffThread != null) giffThread.StopRequest();
            if (NTQVGameData.AutoGrabberOn)
                giffThread = new ThreadGrabItemsFromFiles(this, NTQVGameData, dbHelper, lbLOG, MentorRefreshCharacterPages);
        }

        #endregion

        #region Хранилища предметов выбранного персонажа

        private void butReloadTransferStash_Click(object sender, RoutedEventArgs e)
        {
            butReloadTransferStash.IsEnabled = false;
            if (sender.Equals(butReloadTransferStash)) NTQVGameData.BackUpFiles(2, "_beforeReloadStash");
            NTQVGameData.LoadTransferStash();
            ToggleVaultArchiveOff();
            RefreshStashItems(ActiveTransferStashGrid, StashSack(NTQVGameData.transferStash));
            butReloadTransferStash.IsEnabled = true;
        }
        #endregion

        private void rbutLanguageDefault_Checked(object sender, RoutedEventArgs e)
        {
            config.InterfaceLanguage = (sender as RadioButton).Content.ToString();
            config.Save();
            translation = new CTranslation(this);
            translation.Load((sender as RadioButton).Content.ToString());
            if (tbPath2TQSave.Text != "") CheckTQDBPath();
            if (tbPath2GDSave.Text != "") CheckGDDBPath();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (giffThread != null) giffThread.StopRequest();
            if (dbHelper != null) dbHelper.Stop();
        }

        private void butSaveStash1_Click(object sender, RoutedEventArgs e)
        {
        }

        #region Хранилища предметов персонажа

        private void bCharacterMenu_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = (sender as Button).ContextMenu;
            cm.IsEnabled = true;
            cm.PlacementTarget = sender as Button;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.IsOpen = true;
            cm.Items.Clear();

            NTQVGameData.CollectCharacterSaveFilesList(cm, CharacterSacksMenuItem_Click);
        }

        private void CharacterSacksMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClearSelection();
            var characterName = (sender as MenuItem).Header.ToString();

            if (NTQVGameData.GameName == "GD")
            {
                var playersavefull = NTQVGameData.Path2Save + "\\main\\_" + characterName + "\\player.gdc";
                if (!File.Exists(playersavefull)) return;

                loadedPlayer = NTQVGameData.LoadCharacter(characterName, playersavefull, 99, true);
                lCharacterName.Content = loadedPlayer.PlayerName;

                dpCharacterSacks.IsEnabled = true;
                RefreshCharacterEquipment();
                if (loadedPlayerInventoryGrids != null)
                {
                    PreparePlayerInventoryItemsGrid();
                    tcCharacterInventory.SelectedIndex = -1;
                    tcCharacterInventory.SelectedIndex = 0;
                }
                if (loadedPlayerPersonalStashGrids != null)
                {
                    PreparePlayerPersonalStashItemsGrid();
                    tcCharacterPersonalStash.SelectedIndex = -1;
                    tcCharacterPersonalStash.SelectedIndex = 0;
                }
            }

            if (NTQVGameData.GameName == "TQ")
            {
                var playersavefull = NTQVGameData.Path2Save + "\\main\\_" + characterName + "\\player.chr";
                if (!File.Exists(playersavefull)) return;

                loadedPlayer = NTQVGameData.LoadCharacter(characterName, playersavefull, 99, true);
                lCharacterName.Content = loadedPlayer.PlayerName;

                dpCharacterSacks.IsEnabled = true;
                RefreshCharacterEquipment();
                if (loadedPlayerInventoryGrids != null)
                {
                    PreparePlayerInventoryItemsGrid();
                    tcCharacterInventory.SelectedIndex = -1;
                    tcCharacterInventory.SelectedIndex = 0;
                }
                if (loadedPlayerPersonalStashGrids != null)
                {
                    PreparePlayerPersonalStashItemsGrid();
                    tcCharacterPersonalStash.SelectedIndex = -1;
                    tcCharacterPersonalStash.SelectedIndex = 0;
                }
            }
            
            if (NTQVGameData.GameName == "D2")
            {
                var loadMode = 0;
                if (!tbPath2D2Game.Text.Contains("ReMoDDeD")) loadMode = 1;

                var playersavefull = NTQVGameData.Path2Save + "\\" + characterName + ".d2s";
                if (!File.Exists(playersavefull)) return;

                loadedPlayer = NTQVGameData.LoadCharacter(characterName, playersavefull, loadMode, true);
                lCharacterName.Content = (sender as MenuItem).Header.ToString();

                dpCharacterSacks.IsEnabled = true;
                RefreshCharacterEquipment();
                if (loadedPlayerInventoryGrids != null)
                {
                    PreparePlayerInventoryItemsGrid();
                    tcCharacterInventory.SelectedIndex = -1;
                    tcCharacterInventory.SelectedIndex = 0;
                }
                if (loadedPlayerPersonalStashGrids != null)
                {
                    PreparePlayerPersonalStashItemsGrid();
                    tcCharacterPersonalStash.SelectedIndex = -1;
                    tcCharacterPersonalStash.SelectedIndex = 0;
                }
            }
        }

        private void TabCharacterSacksMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            if (loadedPlayer == null) return;
            tcCharacterSacks.SelectedIndex = TabCharacterSacksMenu.SelectedIndex;
        }

        private void tcCharacterSacks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            switch (tcCharacterSacks.SelectedIndex)
            {
                case 1: //Сумка1
                    if (loadedPlayerInventoryGrids == null) PreparePlayerInventoryItemsGrid();
                    break;

                case 2:
                    if (loadedPlayerPersonalStashGrids == null) PreparePlayerPersonalStashItemsGrid();
                    break;
            }
        }


        private void tcCharacterInventory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            if (!IsLoaded) return;
            if (tcCharacterInventory.SelectedItem == null) return;
            ActiveTransferStashGrid =
                ((((tcCharacterInventory.SelectedItem as TabItem).Content as Viewbox).Child as ScrollViewer)
                    .Content as Grid);
            RefreshStashItems(ActiveTransferStashGrid, loadedPlayer.Sacks[(int) ActiveTransferStashGrid.Tag]);
        }


        private void tcCharacterPersonalStash_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            ClearSelection();
            if (!IsLoaded) return;
            if (tcCharacterPersonalStash.SelectedItem == null) return;
            ActiveTransferStashGrid =
                ((((tcCharacterPersonalStash.SelectedItem as TabItem).Content as Viewbox).Child as ScrollViewer)
                    .Content as Grid);
            RefreshStashItems(ActiveTransferStashGrid, loadedPlayer.PersonalStash[(int) ActiveTransferStashGrid.Tag]);
        }

        private void tcCharacterSacks_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion
    }
}
