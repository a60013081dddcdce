/*
 * Builds and refreshes the WPF grids that show item stashes: each transfer stash sack, the
 * optional relic stash, a suits grid, and the loaded player's inventory and personal stash pages
 * each get a Grid of cellSize squares inside a TabItem → Viewbox → ScrollViewer chain. The Prepare
 * methods create the grids and tabs, then reset SelectedIndex so the tab control shows its first
 * page. For the transfer stash, StashTabControl_SelectionChanged then picks
 * ActiveTransferStashGrid and fills it through RefreshStashItems. RefreshStashItems calls
 * CreateItemCanvas per item, which uses CreatePicture for the bitmap, relic and socket overlays
 * and DrawColorCorner for the tier marker, stack count and outline. Tab order matters: transfer
 * sack tabs come first in sack order, then the relic tab, then the settings tab, because the
 * handler and the header relabelling index tabs by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using D2Data;
using DBModel;
using Newtonsoft.Json;
using TQVaultData;

namespace miderix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One grid per transfer stash sack; the array index, the grid's Tag and the sack index are
        /// the same number, which StashSack and the selection handler rely on.
        /// </summary>
        private Grid[] TransferStashGrids;
        /// <summary>
        /// Created only when NTQVGameData.relicStash is not null; its Tag is -1, so it has to be
        /// recognised by comparison before Tag is used as a sack index.
        /// </summary>
        private Grid RelicStashGrid;

        // страница тайника для выбранной сетки; у сетки реликвий Tag = -1, её страница - relicStash.Sack[0]
        private SackCollection StashSack(Stash stash)
        {
            // The relic check comes first because -1 is not a valid Sack index; the relic branch
            // ignores the stash argument and returns the live relic sack even when a backup stash
            // is passed.
            return ActiveTransferStashGrid == RelicStashGrid ? NTQVGameData.relicStash.Sack[0] : stash.Sack[(int)ActiveTransferStashGrid.Tag];
        }

        /// <summary>
        /// Grids for the loaded player's sacks and personal stash pages, indexed like their sacks
        /// and rebuilt by the Prepare methods below.
        /// </summary>
        private Grid[] loadedPlayerInventoryGrids;
        private Grid[] loadedPlayerPersonalStashGrids;

        /// <summary>
        /// Tile brush template; SetStashGridsProperties clones it for every grid, so it must be
        /// assigned before any grid is prepared.
        /// </summary>
        private DrawingBrush dbrush;

        /// <summary>
        /// Used only to free the HBITMAP handles that GetHbitmap creates.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        // картинка GDI для WPF; дескриптор из GetHbitmap освобождается сразу
        private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            // The finally block frees the handle even when the conversion throws; Int32Rect.Empty
            // takes the whole bitmap and no palette handle is passed.
            try { return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); }
            finally { DeleteObject(hBitmap); }
        }

        /// <summary>
        /// Builds the item canvas, sized Width × Height cells times scale, with the item bitmap as
        /// background, an optional relic badge and one marker per socket, adds it to container and
        /// returns it for positioning. The Item is stored under the "Item" resource key, where
        /// GetLinkedNTQItem finds it.
        /// </summary>
        private Canvas CreatePicture(Item item, Panel container, double scale = 1)
        {
            Canvas c = new();
            {
                // Pure black becomes transparent; this changes item.ItemBitmap itself, so every
                // later use of that bitmap sees the transparency too.
                item.ItemBitmap.MakeTransparent(System.Drawing.Color.FromArgb(255, 0, 0, 0));
                // Example: a 2×3 item at scale 1 gets a canvas 2 cells wide and 3 cells high.
                c.Width = item.Width * cellSize * scale;
                c.Height = item.Height * cellSize * scale;

                var im = ToBitmapSource(item.ItemBitmap);

                ImageBrush ib = new ImageBrush(im);
                // A frozen brush is read-only, which lets WPF skip change tracking for it.
                ib.Freeze();
                c.SetValue(BackgroundProperty, ib);
                c.Resources.Add("Item", item);
                // Keeps badges and socket markers from drawing past the item's own cells.
                c.ClipToBounds = true;
            }
            c.Cursor = Cursors.Hand;

            if (item.RelicInfo != null)
            {
                Canvas relic = new();
                {
                    var relicBitmap = Database.DB.LoadBitmap(item.RelicInfo.Bitmap);
                    relicBitmap.MakeTransparent(System.Drawing.Color.FromArgb(255, 0, 0, 0));

                    // The badge is two thirds of a cell per side (cellSize / 1.5), scaled like the
                    // item.
                    relic.Width = cellSize / 1.5 * scale;
                    relic.Height = cellSize / 1.5 * scale;

                    var relicImage = ToBitmapSource(relicBitmap);

                    ImageBrush rib = new ImageBrush(relicImage);
                    rib.Freeze();
                    relic.SetValue(BackgroundProperty, rib);
                }
                // Bottom-right corner with a 2-unit gap from both edges.
                Canvas.SetLeft(relic, c.Width - relic.Width - 2);
                Canvas.SetTop(relic, c.Height - relic.Height - 2);
                c.Children.Add(relic);
            }

            // Socket indices beyond the inserted items show the empty socket picture; the rest
            // show the inserted item's picture.
            for (int i = 0; i < item.D2_SocketCount; i++)
            {
                var cellsize2 = cellSize * scale;

                Canvas jem = new();
                {
                    jem.Width = cellSize / 1.5 * scale;
                    jem.Height = cellSize / 1.5 * scale;

                    ImageSource im = null;
                    // Example: 3 sockets with 1 inserted item draw that item at index 0 and empty
                    // sockets at indices 1 and 2.
                    if (i >= item.D2_InsertedItems.Count())
                    {
                        var socketSocketBitmap = D2Database.DB.LoadBitmap("GEMSOCKET");
                        socketSocketBitmap.MakeTransparent(System.Drawing.Color.FromArgb(255, 0, 0, 0));
                        // The empty socket picture loses two colours, pure black and the
                        // near-black 8,4,4.
                        socketSocketBitmap.MakeTransparent(System.Drawing.Color.FromArgb(255, 8, 4, 4));
                        im = ToBitmapSource(socketSocketBitmap);
                    }
                    else
                    {
                        var bitmap = D2Database.DB.LoadBitmap("NORMAL", item.D2_InsertedItems[i].BaseItemId);
                        bitmap.MakeTransparent(System.Drawing.Color.FromArgb(255, 0, 0, 0));
                        im = ToBitmapSource(bitmap);
                    }

                    ImageBrush ib = new ImageBrush(im);
                    ib.Freeze();
                    jem.SetValue(BackgroundProperty, ib);
                }

                // The position is in cell units; multiplying by the scaled cell size and
                // subtracting half the marker size centres the marker on that point.
                var findPos = D2Database.FindPosForSocked(i, item.Width, item.Height, item.D2_SocketCount);

                Canvas.SetLeft(jem, cellsize2 * findPos.X - jem.Width / 2);
                Canvas.SetTop(jem, cellsize2 * findPos.Y - jem.Height / 2);
                c.Children.Add(jem);
            }

            // The canvas is already added here, so callers must not add it to the container again.
            container.Children.Add(c);
            return c;
        }

        /// <summary>
        /// A DataContext whose exact runtime type is Item wins (derived types fail this check);
        /// otherwise the Item that CreatePicture stored in the canvas resources is returned.
        /// </summary>
        private Item GetLinkedNTQItem(Canvas canvas)
        {
            if (canvas.DataContext != null)
                if (canvas.DataContext.GetType() == typeof(Item))
                    return (Item)canvas.DataContext;
            return (Item)canvas.Resources["Item"];
        }

        private void PrepareSuitGrid()
        {
            // dpSuitsGrid keeps its first child; a second child, the grid from an earlier call, is
            // removed before the new one is appended.
            if (dpSuitsGrid.Children.Count > 1)
                dpSuitsGrid.Children.Remove(dpSuitsGrid.Children[1]);

            SuitsGrid = new Grid();
            // Sized from the transfer stash's overall width and height, not from any single sack.
            SetStashGridsProperties(SuitsGrid, NTQVGameData.transferStash.Width, NTQVGameData.transferStash.Height);
            SuitsGrid.Name = "SuitsStash";
            // The Tag here is the string "0", while the other stash grids carry integer Tags.
            SuitsGrid.Tag = "0";

            SuitsGrid.MouseUp += StashGrid_MouseUp;
            SuitsGrid.MouseMove += StashGrid_MouseMove;
            SuitsGrid.LostFocus += TransferStashGrid1_LostFocus;
            SuitsGrid.LostMouseCapture += TransferStashGrid1_LostMouseCapture;

            dpSuitsGrid.Children.Add(SuitsGrid);
        }

        private void PrepareItemsGrid()
        {
            // The settings tab is taken as the last tab before clearing and is put back as the
            // last one afterwards.
            var settingsTab = StashTabControl.Items.OfType<TabItem>().Last();
            StashTabControl.Items.Clear();

            TransferStashGrids = new Grid[NTQVGameData.transferStash.Sack.Count()];

            for (int sackCounter = 0; sackCounter < NTQVGameData.transferStash.Sack.Count(); sackCounter++)
            {
                TransferStashGrids[sackCounter] = new Grid();
                // A sack Width or Height of 0 falls back to the stash-wide size; example: a 0×0
                // sack in a 10×8 stash gets a 10×8 grid.
                SetStashGridsProperties(TransferStashGrids[sackCounter],
                    NTQVGameData.transferStash.Sack[sackCounter].Width == 0 ? NTQVGameData.transferStash.Width : NTQVGameData.transferStash.Sack[sackCounter].Width,
                    NTQVGameData.transferStash.Sack[sackCounter].Height == 0 ? NTQVGameData.transferStash.Height : NTQVGameData.transferStash.Sack[sackCounter].Height);
                TransferStashGrids[sackCounter].Name = "TransferStash" + sackCounter.ToString();
                TransferStashGrids[sackCounter].Tag = sackCounter;

                TransferStashGrids[sackCounter].MouseUp += StashGrid_MouseUp;
                TransferStashGrids[sackCounter].MouseMove += StashGrid_MouseMove;
                TransferStashGrids[sackCounter].LostFocus += TransferStashGrid1_LostFocus;
                TransferStashGrids[sackCounter].LostMouseCapture += TransferStashGrid1_LostMouseCapture;

                // An empty or null pageName is passed as null, so the header falls back to the
                // one-based sack number.
                StashTabControl.Items.Add(CreateTabItemWithGrid(sackCounter, TransferStashGrids[sackCounter], string.IsNullOrEmpty(NTQVGameData.transferStash.Sack[sackCounter].pageName) ? null : NTQVGameData.transferStash.Sack[sackCounter].pageName));
                var lastTab = StashTabControl.Items[StashTabControl.Items.Count - 1] as TabItem;
                // Collapsed only when all four hold: game "D2", IsD2R false, no items in the sack
                // and the hide-empty box checked; the grid and tab still exist, so tab positions
                // stay aligned with sack indices.
                if (NTQVGameData.GameName == "D2" && !D2Database.IsD2R && NTQVGameData.transferStash.Sack[sackCounter].Count == 0 && cbHideEmpty.IsChecked == true)
                {
                    lastTab.Visibility = Visibility.Collapsed;
                } 
            }

            if (NTQVGameData.relicStash != null)
            {
                RelicStashGrid = new Grid();
                SetStashGridsProperties(RelicStashGrid, NTQVGameData.relicStash.Width, NTQVGameData.relicStash.Height);
                RelicStashGrid.Name = "RelicStash";
                // Tag -1 makes CreateTabItemWithGrid use "RelicStash" as the tab tag.
                RelicStashGrid.Tag = -1;

                // Unlike the transfer grids, no MouseMove handler is attached.
                RelicStashGrid.MouseUp += StashGrid_MouseUp;
                RelicStashGrid.LostFocus += TransferStashGrid1_LostFocus;
                RelicStashGrid.LostMouseCapture += TransferStashGrid1_LostMouseCapture;

                StashTabControl.Items.Add(CreateTabItemWithGrid(-1, RelicStashGrid, null));
                var lastTab = StashTabControl.Items[StashTabControl.Items.Count - 1] as TabItem;

                // Example: three relics give the header "RelicStash [3]"; RefreshStashItems leaves
                // it alone because it only walks as many tabs as there are transfer sacks.
                lastTab.Header = lastTab.Tag?.ToString() + " [" + NTQVGameData.relicStash.Sack[0].Count.ToString() + "]";
            }

            StashTabControl.Items.Add(settingsTab);
            settingsTab.Visibility = NTQVGameData.GameName == "D2" ? Visibility.Visible : Visibility.Collapsed;

            // Passing through -1 raises SelectionChanged even if tab 0 was already selected, so
            // the first sack gets drawn.
            StashTabControl.SelectedIndex = -1;
            StashTabControl.SelectedIndex = 0;
            // Set directly because the selection handler returns early while the window is not yet
            // loaded.
            ActiveTransferStashGrid = TransferStashGrids[0];
        }

        private void PreparePlayerInventoryItemsGrid()
        {
            tcCharacterInventory.Items.Clear();
            // NumberOfSacks sizes both the array and the loop, so Sacks needs at least that many
            // entries; these grids get only a MouseUp handler.
            loadedPlayerInventoryGrids = new Grid[loadedPlayer.NumberOfSacks];
            for (int sackCounter = 0; sackCounter < loadedPlayer.NumberOfSacks; sackCounter++)
            {
                loadedPlayerInventoryGrids[sackCounter] = new Grid();
                SetStashGridsProperties(loadedPlayerInventoryGrids[sackCounter], loadedPlayer.Sacks[sackCounter].Width, loadedPlayer.Sacks[sackCounter].Height);
                loadedPlayerInventoryGrids[sackCounter].Name = "PlayerInventory" + sackCounter.ToString();
                loadedPlayerInventoryGrids[sackCounter].Tag = sackCounter;
                loadedPlayerInventoryGrids[sackCounter].MouseUp += StashGrid_MouseUp;

                tcCharacterInventory.Items.Add(CreateTabItemWithGrid(sackCounter, loadedPlayerInventoryGrids[sackCounter], loadedPlayer.Sacks[sackCounter].pageName));
            }
            // Same -1 then 0 reset, so the first inventory tab is freshly selected.
            tcCharacterInventory.SelectedIndex = -1;
            tcCharacterInventory.SelectedIndex = 0;
        }

        private void PreparePlayerPersonalStashItemsGrid()
        {
            tcCharacterPersonalStash.Items.Clear();
            // Headers are the one-based page numbers because no page name is passed.
            loadedPlayerPersonalStashGrids = new Grid[loadedPlayer.PersonalStash.Count()];
            for (int sackCounter = 0; sackCounter < loadedPlayer.PersonalStash.Count(); sackCounter++)
            {
                loadedPlayerPersonalStashGrids[sackCounter] = new Grid();
                SetStashGridsProperties(loadedPlayerPersonalStashGrids[sackCounter], loadedPlayer.PersonalStash[sackCounter].Width, loadedPlayer.PersonalStash[sackCounter].Height);
                loadedPlayerPersonalStashGrids[sackCounter].Name = "CharacterPersonalStash" + sackCounter.ToString();
                loadedPlayerPersonalStashGrids[sackCounter].Tag = sackCounter;
                loadedPlayerPersonalStashGrids[sackCounter].MouseUp += StashGrid_MouseUp;

                tcCharacterPersonalStash.Items.Add(CreateTabItemWithGrid(sackCounter, loadedPlayerPersonalStashGrids[sackCounter], null));
            }
            tcCharacterPersonalStash.SelectedIndex = -1;
            tcCharacterPersonalStash.SelectedIndex = 0;
        }

        /// <summary>
        /// The selection handler walks this exact TabItem → Viewbox → ScrollViewer → Grid chain
        /// back to the grid, so changing the nesting breaks it.
        /// </summary>
        public TabItem CreateTabItemWithGrid(int index, Grid grid, string pageName = null)
        {
            ScrollViewer scrollViewer = new ScrollViewer();
            scrollViewer.CanContentScroll = true;
            scrollViewer.SetValue(DockPanel.DockProperty, Dock.Top);
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            scrollViewer.Content = grid;

            Viewbox vb = new();
            vb.Margin = new Thickness(10);
            // The Viewbox can enlarge the grid to at most twice its natural width; example: 10
            // columns allow up to 20 cells of width.
            vb.MaxWidth = grid.ColumnDefinitions.Count * cellSize * 2;
            vb.Child = scrollViewer;

            TabItem tabItem = new();
            // Index 0 gives tag "1"; any negative index gives "RelicStash". RefreshStashItems
            // later builds its "Tab" headers from this Tag.
            var tabTag = index >= 0 ? (index + 1).ToString() : "RelicStash";
            tabItem.Tag = tabTag;
            tabItem.Header = pageName == null ? tabTag : pageName;
            // FindResource throws if the "StashTabItemStyle" resource cannot be found.
            tabItem.SetValue(StyleProperty, FindResource("StashTabItemStyle"));
            tabItem.Margin = new Thickness(3);
            tabItem.Height = 50;
            tabItem.BorderThickness = new Thickness(5, 0, 0, 0);
            tabItem.Padding = new Thickness(0);
            tabItem.FontSize = 14;
            tabItem.Content = vb;
            return tabItem;
        }

        /// <summary>
        /// Points use parent.Width and Height, so the canvas must already be sized, as
        /// CreatePicture does; tier 2 is used only when the argument is omitted.
        /// </summary>
        private void DrawColorCorner(Canvas parent, System.Windows.Media.Color color, int tier = 2)
        {
            Polygon p = new Polygon();
            p.Stroke = Brushes.Black;
            p.Fill = new SolidColorBrush(color);
            p.StrokeThickness = 2;
            p.HorizontalAlignment = HorizontalAlignment.Right;
            p.VerticalAlignment = VerticalAlignment.Bottom;

            PointCollection sharpPoints = new PointCollection();

            // A triangle with 11-unit legs in the bottom-right corner, stroked 2 wide.
            if (tier == 0)
            {
                sharpPoints.Add(new Point(parent.Width - 1, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 12, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 1, parent.Height - 12));
            }

            // One bar 4 wide and 11 tall, 1 unit in from the right and bottom edges.
            if (tier == 1)
            {
                p.StrokeThickness = 1;
                sharpPoints.Add(new Point(parent.Width - 1, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 1, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 5, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 5, parent.Height - 1));
            }

            // Two 4-wide bars with a 1-unit gap; it is one closed outline, so the bars join along
            // the bottom edge.
            if (tier == 2)
            {
                p.StrokeThickness = 1;
                sharpPoints.Add(new Point(parent.Width - 1, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 1, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 5, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 5, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 6, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 6, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 10, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 10, parent.Height - 1));
            }
            // Three 3-wide bars with 1-unit gaps, covering the same 11 units as the tier 0
            // triangle.
            if (tier == 3)
            {
                p.StrokeThickness = 1;

                sharpPoints.Add(new Point(parent.Width - 1, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 1, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 4, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 4, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 5, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 5, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 8, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 8, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 9, parent.Height - 1));
                sharpPoints.Add(new Point(parent.Width - 9, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 12, parent.Height - 12));
                sharpPoints.Add(new Point(parent.Width - 12, parent.Height - 1));
            }

            // For a tier outside 0 to 3 the point list is empty, so the polygon is added but draws
            // nothing.
            p.Points = sharpPoints;
            parent.Children.Add(p);

            // Relies on the "Item" resource or the DataContext set up for this canvas.
            var item = GetLinkedNTQItem(parent);

            Polygon trueColorsCorner = new Polygon();
            {
                trueColorsCorner.Stroke = new SolidColorBrush(color);
                trueColorsCorner.Fill = Brushes.Transparent;
                trueColorsCorner.StrokeThickness = 0.5;
                trueColorsCorner.HorizontalAlignment = HorizontalAlignment.Right;
                trueColorsCorner.VerticalAlignment = VerticalAlignment.Bottom;

                // A rectangle inset 1 unit from every edge of the item canvas.
                Point topLeft = new Point(1, 1);
                Point topRight = new Point(parent.Width - 1, 1);
                Point bottomRight = new Point(parent.Width - 1, parent.Height - 1);
                Point bottomLeft = new Point(1, parent.Height - 1);

                PointCollection points = new PointCollection();
                points.Add(topLeft);
                points.Add(topRight);
                points.Add(bottomRight);
                points.Add(bottomLeft);

                trueColorsCorner.Points = points;
            }

            if (item.DoesStack)
            {
                // The count is drawn three times: bold black copies at (5,2) and (1,0), then a
                // white copy at (3,1) between them, so the white digits get a dark edge on both
                // sides.
                TextBlock blackBack = new TextBlock();
                blackBack.SetValue(Canvas.LeftProperty, (double)5);
                blackBack.SetValue(Canvas.TopProperty, (double)2);
                blackBack.SetValue(StyleProperty, FindResource("ShadowedText1"));
                blackBack.SetValue(ForegroundProperty, new SolidColorBrush(Colors.Black));
                blackBack.FontWeight = FontWeights.Bold;
                blackBack.Text = item.StackSize.ToString();
                parent.Children.Add(blackBack);

                blackBack = new TextBlock();
                blackBack.SetValue(Canvas.LeftProperty, (double)1);
                blackBack.SetValue(Canvas.TopProperty, (double)0);
                blackBack.SetValue(StyleProperty, FindResource("ShadowedText1"));
                blackBack.SetValue(ForegroundProperty, new SolidColorBrush(Colors.Black));
                blackBack.FontWeight = FontWeights.Bold;
                blackBack.Text = item.StackSize.ToString();
                parent.Children.Add(blackBack);

                blackBack = new TextBlock();
                blackBack.SetValue(Canvas.LeftProperty, (double)3);
                blackBack.SetValue(Canvas.TopProperty, (double)1);
                blackBack.SetValue(StyleProperty, FindResource("ShadowedText1"));
                blackBack.SetValue(ForegroundProperty, new SolidColorBrush(Colors.White));
                blackBack.Text = item.StackSize.ToString();
                parent.Children.Add(blackBack);
            }
            // Added last so the outline is drawn above the marker and the count.
            parent.Children.Add(trueColorsCorner);
        }

        private void StashTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marks the event handled so SelectionChanged goes no further up the element tree.
            e.Handled = true;
            // The selection is cleared on every tab change, even before the window is loaded.
            SelectedItem = null;
            if (!IsLoaded)
                return;

            // The last tab is the settings tab, which has no grid to draw.
            if (StashTabControl.SelectedIndex == StashTabControl.Items.Count - 1)
            {
                return;
            }

            if (StashTabControl.SelectedItem == null)
                return;

            ActiveTransferStashGrid = ((((StashTabControl.SelectedItem as TabItem).Content as Viewbox).Child as ScrollViewer).Content as Grid);
            // With VaultArchiveMenuBlock disabled the live transfer stash is shown, otherwise the
            // backup pages; the relic grid always shows the live relic sack.
            if (!VaultArchiveMenuBlock.IsEnabled)
            {
                if (ActiveTransferStashGrid == RelicStashGrid)
                    RefreshStashItems(ActiveTransferStashGrid, NTQVGameData.relicStash.Sack[0]);
                else RefreshStashItems(ActiveTransferStashGrid, NTQVGameData.transferStash.Sack[(int)ActiveTransferStashGrid.Tag]);
            }
            else
                RefreshStashItems(ActiveTransferStashGrid, StashSack(NTQVGameData.transferStashBackup));

            ToggleItemActionBlocks();
        }

        private void SetStashGridsProperties(Grid grid, int width, int height)
        {
            var newBrush = dbrush.Clone();
            // With the brush's viewport in relative units, one tile covers one cell; example: an
            // 8×5 grid gets tiles of 0.125 by 0.2, 40 in all.
            newBrush.Viewport = new Rect(0, 0, 1.0 / width, 1.0 / height);

            grid.SetValue(BackgroundProperty, newBrush);
            grid.Width = cellSize * width;
            grid.Height = cellSize * height;
            var gridLength = new GridLength(cellSize);

            // Clearing first stops definitions from piling up when a grid is sized again.
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (ushort i = 0; i < width; i++)
            {
                var cd = new ColumnDefinition();
                cd.Width = gridLength;
                grid.ColumnDefinitions.Add(cd);
            }
            for (ushort i = 0; i < height; i++)
            {
                var rd = new RowDefinition();
                rd.Height = gridLength;
                grid.RowDefinitions.Add(rd);
            }
        }

        private void RefreshStashItems(Grid grid, SackCollection sack)
        {
            // Old canvases are removed first; items with an empty BaseItemId are skipped by
            // CreateItemCanvas.
            grid.Children.Clear();
            foreach (var item in sack)
            {
                CreateItemCanvas(item, grid);
            }

            // Counts come from the backup stash when the archive block is enabled, matching the
            // sacks the selection handler shows.
            var stash = NTQVGameData.transferStash;
            if (VaultArchiveMenuBlock.IsEnabled)
                stash = NTQVGameData.transferStashBackup;

            // Tab i gets sack i's count, which replaces any page-name header; example: Tag "3"
            // with 5 items reads "Tab 3 " followed by a red "[5]".
            for (int i = 0; i < stash.Sack.Length; i++)
            {
                // Any failure while labelling one tab, such as a tab that is not a TabItem, is
                // ignored and the loop moves on.
                try
                {
                    var tabItem = StashTabControl.Items[i] as TabItem;
                    StackPanel sp = new StackPanel();
                    sp.Orientation = Orientation.Horizontal;
                    sp.Children.Add(new TextBlock(new Run($"Tab {tabItem.Tag} ")));
                    var tb = new TextBlock(new Run($"[{stash.Sack[i].Count}]"));
                    tb.Foreground = new SolidColorBrush(Colors.Red);
                    sp.Children.Add(tb);
                    tabItem.Header = sp;
                }
                catch { }
            }
        }

        /// <summary>
        /// width and height act only as flags: a non-zero value makes the canvas span every row or
        /// column of destGrid instead of the item's own size.
        /// </summary>
        private void CreateItemCanvas(Item item, Grid destGrid, int width = 0, int height = 0)
        {
            if (string.IsNullOrEmpty(item.BaseItemId))
            {
                return;
            }
            var c = CreatePicture(item, destGrid);

            // PositionX and PositionY are zero-based cell coordinates in the grid.
            c.SetValue(Grid.RowProperty, item.PositionY);
            c.SetValue(Grid.ColumnProperty, item.PositionX);
            // Example: a 2×3 item at (4,1) with default flags sits in column 4, row 1 and spans 2
            // columns and 3 rows; an item with Height 0 spans one cell.
            if (item.Height == 0)
            {
                c.SetValue(Grid.RowSpanProperty, height == 0 ? 1 : destGrid.RowDefinitions.Count());
                c.SetValue(Grid.ColumnSpanProperty, width == 0 ? 1 : destGrid.ColumnDefinitions.Count());
            }
            else
            {
                c.SetValue(Grid.RowSpanProperty, height == 0 ? item.Height : destGrid.RowDefinitions.Count());
                c.SetValue(Grid.ColumnSpanProperty, width == 0 ? item.Width : destGrid.ColumnDefinitions.Count());
            }

            // Only the RGB parts of the item colour are used, so the marker is opaque; D2_tier
            // selects the marker shape.
            DrawColorCorner(c, System.Windows.Media.Color.FromRgb(item.GetColor().R, item.GetColor().G, item.GetColor().B), item.D2_tier);
        }
    }
}
