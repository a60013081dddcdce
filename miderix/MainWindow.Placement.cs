/*
 * Draws the loaded character's equipment slots for whichever of three games is active, builds HTML
 * item tooltips, and works out where an item can go in the transfer-stash sack currently shown.
 * Stash canvases carry their Item in Resources["Item"], and the stash helpers read that resource
 * to learn which grid cells are taken. TestSelectedItemCanPlace checks one target cell for the
 * selected item, while FindEnoughPlaceInStash searches for the first free spot. Both take the sack
 * index from the Tag of ActiveTransferStashGrid. The rest covers an administrator check, a
 * visual-tree search and the window title for the current game.
 */
using miderix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TQVaultData;
using D2Data;
using DBModel;
using System.Data.SQLite;
using System.ComponentModel;
using System.Security.Principal;

namespace miderix
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector

    {
        

        /// <summary>
        /// Rebuilds every equipment slot from loadedPlayer.EquipmentSack. All sixteen slot panels
        /// are emptied first so that canvases from an earlier refresh don't remain. Each game
        /// branch then shows or hides slot borders, moves them where needed and fills slots from
        /// fixed sack indices. If GameName matches none of "GD", "TQ" or "D2", the slots stay
        /// empty.
        /// </summary>
        private void RefreshCharacterEquipment()
        {
            this.cse_Head.Children.Clear();
            this.cse_Amulet.Children.Clear();
            this.cse_Torso.Children.Clear();
            this.cse_Legs.Children.Clear();
            this.cse_Boots.Children.Clear();
            this.cse_Arms.Children.Clear();
            this.cse_Ring1.Children.Clear();
            this.cse_Ring2.Children.Clear();
            this.cse_Waist.Children.Clear();
            this.cse_Shoulders.Children.Clear();
            this.cse_Medal.Children.Clear();
            this.cse_Artifact.Children.Clear();
            this.cse_Weapon11.Children.Clear();
            this.cse_Weapon12.Children.Clear();
            this.cse_Weapon21.Children.Clear();
            this.cse_Weapon22.Children.Clear();
            // Each slot panel's Parent is cast to Border before use, so the panels must sit
            // directly inside a Border. This Grim Dawn branch sets only the visibility of the five
            // optional borders and leaves sizes and margins as they are.
            if (NTQVGameData.GameName == "GD")
            {
                (this.cse_Legs.Parent as Border).Visibility = Visibility.Visible;
                (this.cse_Waist.Parent as Border).Visibility = Visibility.Visible;
                (this.cse_Shoulders.Parent as Border).Visibility = Visibility.Visible;
                (this.cse_Medal.Parent as Border).Visibility = Visibility.Visible;
                (this.cse_Artifact.Parent as Border).Visibility = Visibility.Visible;
                // The sack is read only when it holds at least one item. Each of the sixteen slots
                // then reads its own fixed index, from 0 for the head through 15 for Weapon22.
                if (this.loadedPlayer.EquipmentSack.Count > 0)
                {
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(0), this.cse_Head, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(1), this.cse_Amulet, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(2), this.cse_Torso, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(3), this.cse_Legs, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(4), this.cse_Boots, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(5), this.cse_Arms, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(6), this.cse_Ring1, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(7), this.cse_Ring2, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(8), this.cse_Waist, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(9), this.cse_Shoulders, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(10), this.cse_Medal, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(11), this.cse_Artifact, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(12), this.cse_Weapon11, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(13), this.cse_Weapon12, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(14), this.cse_Weapon21, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(15), this.cse_Weapon22, 0, 0);
                }
            }
            // Titan Quest hides legs, waist, shoulders and medal and keeps the artifact. The
            // weapon borders are set to 122 high and moved, and the artifact and amulet borders
            // are resized. Margins are Thickness values in left, top, right, bottom order.
            if (NTQVGameData.GameName == "TQ")
            {
                (this.cse_Legs.Parent as Border).Visibility = Visibility.Collapsed;
                (this.cse_Waist.Parent as Border).Visibility = Visibility.Collapsed;
                (this.cse_Shoulders.Parent as Border).Visibility = Visibility.Collapsed;
                (this.cse_Medal.Parent as Border).Visibility = Visibility.Collapsed;
                (this.cse_Artifact.Parent as Border).Visibility = Visibility.Visible;
                (this.cse_Weapon11.Parent as Border).SetValue(Border.HeightProperty, 122.0);
                (this.cse_Weapon11.Parent as Border).SetValue(Border.MarginProperty, new Thickness(10.0, 10.0, 190.0, 165.0));
                (this.cse_Weapon12.Parent as Border).SetValue(Border.HeightProperty, 122.0);
                (this.cse_Weapon12.Parent as Border).SetValue(Border.MarginProperty, new Thickness(190.0, 10.0, 10.0, 165.0));
                (this.cse_Weapon21.Parent as Border).SetValue(Border.HeightProperty, 122.0);
                (this.cse_Weapon21.Parent as Border).SetValue(Border.MarginProperty, new Thickness(70.0, 88.0, 130.0, 87.0));
                (this.cse_Weapon22.Parent as Border).SetValue(Border.HeightProperty, 122.0);
                (this.cse_Weapon22.Parent as Border).SetValue(Border.MarginProperty, new Thickness(131.0, 88.0, 69.0, 87.0));
                (this.cse_Torso.Parent as Border).SetValue(Border.MarginProperty, new Thickness(10.0, 141.0, 190.0, 82.0));
                (this.cse_Torso.Parent as Border).SetValue(Border.MarginProperty, new Thickness(10.0, 141.0, 190.0, 82.0));
                (this.cse_Artifact.Parent as Border).SetValue(Border.WidthProperty, 50.0);
                (this.cse_Artifact.Parent as Border).SetValue(Border.HeightProperty, 50.0);
                (this.cse_Arms.Parent as Border).SetValue(Border.MarginProperty, new Thickness(190.0, 142.0, 10.0, 105.0));
                (this.cse_Amulet.Parent as Border).SetValue(Border.WidthProperty, 50.0);
                (this.cse_Amulet.Parent as Border).SetValue(Border.MarginProperty, new Thickness(190.0, 195.0, 10.0, 62.0));
                (this.cse_Artifact.Parent as Border).SetValue(Border.MarginProperty, new Thickness(10.0, 221.0, 190.0, 0.0));
                // Twelve entries are placed here. Indices 7 and 8 fill Weapon11 and Weapon21, and
                // 9 and 10 fill Weapon12 and Weapon22, which differs from the Grim Dawn order. The
                // artifact comes last at index 11.
                if (this.loadedPlayer.EquipmentSack.Count> 0)
                {
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(0), this.cse_Head, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(1), this.cse_Amulet, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(2), this.cse_Torso, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(3), this.cse_Boots, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(4), this.cse_Arms, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(5), this.cse_Ring1, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(6), this.cse_Ring2, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(7), this.cse_Weapon11, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(8), this.cse_Weapon21, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(9), this.cse_Weapon12, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(10), this.cse_Weapon22, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(11), this.cse_Artifact, 0, 0);
                }
            }
            // Diablo II keeps the waist but hides legs, shoulders, medal and artifact. It
            // rearranges torso, weapons, waist, arms, rings and amulet by margin alone, without
            // changing any height.
            if (NTQVGameData.GameName == "D2")
            {
                (this.cse_Legs.Parent as Border).Visibility = Visibility.Collapsed;
                (this.cse_Waist.Parent as Border).Visibility = Visibility.Visible;
                (this.cse_Shoulders.Parent as Border).Visibility = Visibility.Collapsed;
                (this.cse_Medal.Parent as Border).Visibility = Visibility.Collapsed;
                (this.cse_Artifact.Parent as Border).Visibility = Visibility.Collapsed;
                (this.cse_Torso.Parent as Border).SetValue(Border.MarginProperty, new Thickness(100.0, 88.0, 100.0, 111.0));
                (this.cse_Weapon11.Parent as Border).SetValue(Border.MarginProperty, new Thickness(10.0, 20.0, 190.0, 179.0));
                (this.cse_Weapon12.Parent as Border).SetValue(Border.MarginProperty, new Thickness(190.0, 20.0, 10.0, 179.0));
                (this.cse_Weapon21.Parent as Border).SetValue(Border.MarginProperty, new Thickness(40.0, 120.0, 160.0, 79.0));
                (this.cse_Weapon22.Parent as Border).SetValue(Border.MarginProperty, new Thickness(160.0, 120.0, 40.0, 79.0));
                (this.cse_Waist.Parent as Border).SetValue(Border.MarginProperty, new Thickness(100.0, 237.0, 100.0, 34.0));
                (this.cse_Arms.Parent as Border).SetValue(Border.MarginProperty, new Thickness(10.0, 237.0, 190.0, 10.0));
                (this.cse_Ring1.Parent as Border).SetValue(Border.MarginProperty, new Thickness(67.0, 237.0, 157.0, 34.0));
                (this.cse_Ring2.Parent as Border).SetValue(Border.MarginProperty, new Thickness(157.0, 237.0, 67.0, 34.0));
                (this.cse_Amulet.Parent as Border).SetValue(Border.MarginProperty, new Thickness(157.0, 34.0, 67.0, 237.0));
                // Twelve entries are mapped. Weapons sit at indices 3 and 4 and again at 10 and
                // 11, with the waist at 7, boots at 8 and arms at 9.
                if (this.loadedPlayer.EquipmentSack.Count > 0)
                {
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(0), this.cse_Head, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(1), this.cse_Amulet, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(2), this.cse_Torso, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(3), this.cse_Weapon11, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(4), this.cse_Weapon12, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(5), this.cse_Ring1, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(6), this.cse_Ring2, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(7), this.cse_Waist, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(8), this.cse_Boots, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(9), this.cse_Arms, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(10), this.cse_Weapon21, 0, 0);
                    this.CreateItemCanvas(this.loadedPlayer.EquipmentSack.GetItem(11), this.cse_Weapon22, 0, 0);
                }
            }
        }

        

        /// <summary>
        /// Searches the active stash grid in order for the canvas whose Resources["Item"] equals
        /// the given item under ==, and returns null when none does. Every grid child is cast to
        /// Canvas, so any other element type there throws InvalidCastException.
        /// </summary>
        private Canvas FindCanvasBySSVItem(Item item)
        {
            foreach (Canvas canvas in this.ActiveTransferStashGrid.Children)
            {
                if ((Item)canvas.Resources["Item"] == item) return canvas;
            }
            return null;
        }

        /// <summary>
        /// Checks whether the selected item fits with its top-left corner at column c and row r of
        /// the active sack. Returns null when it would stick out of the sack. Returns a list
        /// holding only SelectedItem when nothing else overlaps. Otherwise returns the canvases of
        /// the items it would overlap.
        /// </summary>
        private List<Canvas> TestSelectedItemCanPlace(int c, int r)
        {
            List<Canvas> list = new List<Canvas>();
            Item linkedNtqItem = this.GetLinkedNTQItem(this.SelectedItem);
            // Rects use inclusive cell corners: width and height are one less than the cell count,
            // so a 2x3 item at (4,1) spans columns 4..5 and rows 1..3. Rect.Intersect treats
            // shared edges as touching, which with inclusive corners means sharing a cell, so
            // items in neighbouring cells don't collide.
            Rect itemRect = new Rect(c, r, linkedNtqItem.Width - 1U, linkedNtqItem.Height - 1U);
            // The sack index is parsed from the grid's Tag. A sack whose Width or Height is 0
            // falls back to the stash-wide size. For example, a width-0 sack in a 10 by 8 stash
            // gives columns 0..9 and rows 0..7, so a 2-wide item at column 9 has Right 10 and is
            // rejected.
            Rect stashRect = new Rect(0.0, 0.0, (double)this.NTQVGameData.transferStash.Sack[int.Parse(this.ActiveTransferStashGrid.Tag.ToString())].Width == 0.0 ? (double)(this.NTQVGameData.transferStash.Width - 1U) : (double)(this.NTQVGameData.transferStash.Sack[int.Parse(this.ActiveTransferStashGrid.Tag.ToString())].Width - 1), (double)(this.NTQVGameData.transferStash.Sack[int.Parse(this.ActiveTransferStashGrid.Tag.ToString())].Height == 0 ? this.NTQVGameData.transferStash.Height - 1 : this.NTQVGameData.transferStash.Sack[int.Parse(this.ActiveTransferStashGrid.Tag.ToString())].Height - 1));
            if (itemRect.Left < stashRect.Left || itemRect.Right > stashRect.Right || itemRect.Top < stashRect.Top || itemRect.Bottom > stashRect.Bottom) return null;
            // The selected item's own linked item is skipped, so moving an item onto cells it
            // already covers doesn't count as a clash.
            foreach (Item ntqi in this.ActiveTransferStashGrid.Children.OfType<Canvas>().Select<Canvas, Item>(i => (Item)i.Resources["Item"]))
            {
                if (ntqi != this.GetLinkedNTQItem(this.SelectedItem))
                {
                    Rect otherRect = new Rect(ntqi.PositionX, ntqi.PositionY, ntqi.Width - 1U, ntqi.Height - 1U);
                    if (Rect.Intersect(itemRect, otherRect) != Rect.Empty)
                        list.Add(this.FindCanvasBySSVItem(ntqi));
                }
            }
            // An empty overlap list is replaced by the selected canvas itself. Callers can tell
            // this free spot from a real overlap by comparing the single entry with SelectedItem,
            // and from out of bounds by the null.
            if (list.Count<Canvas>() == 0) list.Add(this.SelectedItem);
            return list;
        }

        /// <summary>
        /// Builds the Diablo II tooltip as a full HTML page for the given canvas, or for
        /// SelectedItem when none is passed. showDebugInfo is passed on to GetAttributes_D2.
        /// </summary>
        private string GetToolTipD2(Canvas canvas = null, bool showDebugInfo = false)
        {
            string s = "";
            Item ntqi = this.GetLinkedNTQItem(canvas == null ? this.SelectedItem : canvas);

            // An item with DLC "0" outside D2R gets only a plain warning text in place of the HTML
            // page.
            if (ntqi.DLC == "0" && !D2Database.IsD2R)
            {
                return "Item was imported from version of D2 less than 1.10, so IT NEED TO BE LOADED IN GAME FOR CORRECT PROPERTIES BY RIGHT WAY!!";
            }

            string attr = ntqi.GetAttributes_D2(false, showDebugInfo);
            string set = ntqi.GetItemSetString();
            string requirements = ntqi.GetRequirements();

            string tReq = Database.MakeSafeForHtml("?Requirements?");
            tReq = string.Format("<font size=+2 color={0}>{1}</font><br>", Database.HtmlColor(Item.GetColor(ItemStyle.Red)), tReq);
            string hr1 = string.Format("<hr color={0}>", Database.HtmlColor(Item.GetColor(ItemStyle.Runeword)));
            string hr2 = string.Format("<hr color={0}><br>", Database.HtmlColor(Item.GetColor(ItemStyle.Normal)));


            // Attributes come first, followed by a rule in the runeword color. The set text and a
            // second rule are added only for Unique quality, and the requirements close the
            // content.
            s = s + attr + hr1;
            if (ntqi.D2_ItemStyle == D2_ItemQuality.Unique) s = s + set + hr2;
            s += requirements;


            // The head declares UTF-8 and a locally loaded font family named Goth, which the body
            // uses. It also defines collapsible classes that stay hidden until the show class is
            // also present.
            string style = "<head><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'><style>";
            style += "@font-face { font-family: Goth; src: local(Kalkinfont.TTF) format('truetype'); } ";
            style += "b {font-size:14pt;} ";
            style += ".collapsible { display: none;} ";
            style += ".collapsible.show { display: block;}";
            style += "ul {margin:0 10px; padding:0 10px; } ";
            style += "</style><script></script>";
            style += "</head><body style='font-size:16pt; font-family:Goth;' bgcolor=#000 text=white>";

            s = style + s + "</body>";
            return s;
        }
        
        /// <summary>
        /// Builds the tooltip HTML for the given canvas, or for SelectedItem. The attribute, set
        /// and requirement texts are joined in one of three layouts, then a DLC badge, blueprint
        /// collection names and the base item id are added.
        /// </summary>
        private string GetToolTip(Canvas canvas = null)
        {
            string tooltip = "<head><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'><style>body { font-size: 10px; background-color:red; }</style></head>";
            Item ntqi = this.GetLinkedNTQItem(canvas == null ? this.SelectedItem : canvas);
            
            string attr = ntqi.GetAttributes(true, true);
            string itemSet = ntqi.GetItemSetString();
            string requirements = ntqi.GetRequirements();
            // With no requirements, only the attributes are used, even when a set text exists.
            // With requirements but no set, one rule separates attributes from requirements. With
            // both, rules separate all three parts.
            if (requirements.Length < 1)
            {
                tooltip = attr;
            }
            else if (itemSet.Length < 1)
            {
                string tReq = Database.MakeSafeForHtml("?Requirements?");
                string reqHeader = string.Format("<font size=+2 color={0}>{1}</font><br>", Database.HtmlColor(Item.GetColor(ItemStyle.Red)), tReq);
                string hr1 = string.Format("<hr color={0}><br>", Database.HtmlColor(Item.GetColor(ItemStyle.Normal)));
                tooltip = attr + hr1 + requirements;
            }
            else
            {
                string tReq = Database.MakeSafeForHtml("?Requirements?");
                string reqHeader = string.Format("<font size=+2 color={0}>{1}</font><br>", Database.HtmlColor(Item.GetColor(ItemStyle.Red)), tReq);
                string hr1 = string.Format("<hr color={0}>", Database.HtmlColor(Item.GetColor(ItemStyle.Normal)));
                string hr2 = string.Format("<hr color={0}><br>", Database.HtmlColor(Item.GetColor(ItemStyle.Normal)));
                tooltip = attr + hr1 + itemSet + hr2 + requirements;
            }
            tooltip = "<div>" + tooltip + "</div>";

            // Non-empty DLC text is shown as a semi-transparent box floated to the right, placed
            // ahead of the tooltip content.
            string dlcDiv = "";
            if (ntqi.DLC != "")
                dlcDiv = "<div style='float: right; font-weight: bold;font-family: sans-serif;opacity:0.5;'><div style='background: #795548; float: right; padding: 10px; border: solid #f9ffac;'>"+ntqi.DLC+"</div></div>";

            string html = "<head><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'>" +
                "<style>b {font-size:14pt;}</style></head>" +
                "<body style='font-size:12pt;' bgcolor=#2e291f text=white>";

            tooltip = html + dlcDiv + tooltip + "</body>";

            // CollectionItemStringData is queried with the base item id and "Blueprint". A
            // non-null result is split on semicolons into record ids. Each id is loaded and shown
            // by the friendly name of its description field, using the "[ms]" argument.
            string itemCollection = dbHelper.CollectionItemStringData(ntqi.BaseItemId, "Blueprint");
            if (itemCollection != null)
            {
                tooltip += "<hr />";
                string[] strArray = itemCollection.Split(new char[1] { ';' });

                foreach (string id in strArray)
                {
                    DBRecordCollection item = Database.DB.GetRecordFromFile(id, true);
                    
                    tooltip += string.Format("<font color={0}>{1}</font><br>", Database.HtmlColor(Item.GetColor(ItemStyle.Runeword)), Database.DB.GetFriendlyName(item.GetString("description"), "[ms]"));
                }
            }

            // The raw base item id always closes the tooltip, in the artifact color, appended
            // after the closing body tag.
            tooltip += "<hr />";
            tooltip += string.Format("<font color={0}>{1}</font><br>", Database.HtmlColor(Item.GetColor(ItemStyle.Artifact)), ntqi.BaseItemId);
            return tooltip;
        }
        

        /// <summary>
        /// Finds the first free top-left cell for an item in the active sack, scanning row by row
        /// and left to right. It returns that cell as (column, row), or (-1, -1) when nothing fits.
        /// The grid is flattened into one array whose rows are widened by Width - 1 padding cells
        /// marked as occupied. A placement running past the right edge therefore lands on a padding
        /// cell, and the scan needs no separate edge test.
        /// </summary>
        private Point FindEnoughPlaceInStash(Item ntqi)
        {
            // Sack width and height fall back to the stash-wide values when the sack reports 0, as
            // in TestSelectedItemCanPlace.
            int stashWidth = this.NTQVGameData.transferStash.Sack[int.Parse(this.ActiveTransferStashGrid.Tag.ToString())].Width == 0 ? this.NTQVGameData.transferStash.Width : this.NTQVGameData.transferStash.Sack[int.Parse(this.ActiveTransferStashGrid.Tag.ToString())].Width;
            int stashHeight = this.NTQVGameData.transferStash.Sack[int.Parse(this.ActiveTransferStashGrid.Tag.ToString())].Height == 0 ? this.NTQVGameData.transferStash.Height : this.NTQVGameData.transferStash.Sack[int.Parse(this.ActiveTransferStashGrid.Tag.ToString())].Height;
            // itemCellOffsets holds each item cell's distance from its top-left cell in the padded
            // layout, whose stride is stashWidth + Width - 1. For example, a 4-wide stash and a
            // 2x2 item give stride 5 and offsets 0, 1, 5, 6. The last entry is the bottom-right
            // cell, the largest offset.
            int[] itemCellOffsets = new int[ntqi.Width * ntqi.Height];

            for (uint index1 = 0; (long)index1 < (long)ntqi.Width; ++index1)
            {
                for (uint index2 = 0; (long)index2 < (long)ntqi.Height; ++index2)
                    itemCellOffsets[(int)index2 * ntqi.Width + (int)index1] = (int)((long)index2 * ((long)stashWidth + ((long)ntqi.Width - 1L)) + (long)index1);
            }
            // Cells covered by items already on the grid are marked byte.MaxValue. Each item's
            // position is converted to a flat index with the same padded stride.
            int[] occupiedCells = new int[(stashWidth + (ntqi.Width - 1)) * stashHeight];
            foreach (Item stashItem in this.ActiveTransferStashGrid.Children.OfType<Canvas>().Select<Canvas, Item>(i => (Item)i.Resources["Item"]))
            {
                for (uint index1 = 0; (long)index1 < (long)stashItem.Width; ++index1)
                {
                    for (uint index2 = 0; (long)index2 < (long)stashItem.Height; ++index2)
                        occupiedCells[(stashItem.PositionY + (int)index2) * (stashWidth + (ntqi.Width - 1)) + (stashItem.PositionX + (int)index1)] = byte.MaxValue;
                }
            }
            // The last Width - 1 cells of each padded row are marked occupied. With stride 5 and 3
            // rows this marks flat indices 4, 9 and 14. A 1-wide item adds no padding.
            for (int index = 0; index < stashHeight; ++index)
                for (int pad = 1; pad < ntqi.Width; ++pad)
                    occupiedCells[((long)index + 1L) * ((long)stashWidth + ((long)ntqi.Width - 1L)) - (long)pad] = byte.MaxValue;
            bool fits = true;
            // Start indices stop where the item's largest offset would leave the array. A 3-row
            // grid of stride 5 has 15 cells, so with largest offset 6 the starts 0 to 8 are tried.
            // If an existing item covers cells 0, 1, 5 and 6, start 2 fits (cells 2, 3, 7, 8),
            // while start 3 is blocked by padding cell 4.
            for (uint index1 = 0; (long)index1 < ((long)stashWidth + ((long)ntqi.Width - 1L)) * (long)stashHeight - (long)itemCellOffsets[itemCellOffsets.Length - 1]; ++index1)
            {
                fits = true;
                for (uint index2 = 0; (long)index2 < (long)itemCellOffsets.Length; ++index2)
                {
                    if ((long)index1 + (long)itemCellOffsets[(int)index2] < 999L && occupiedCells[(int)((long)index1 + (long)itemCellOffsets[(int)index2])] == byte.MaxValue)
                    {
                        fits = false;
                        break;
                    }
                }
                // The flat start index is split back into column and row with the padded stride,
                // so start 7 at stride 5 becomes (2, 1).
                if (fits)
                    return new Point((double)((long)index1 % ((long)stashWidth + ((long)ntqi.Width - 1L))), (double)((long)index1 / ((long)stashWidth + ((long)ntqi.Width - 1L))));
            }
            return new Point(-1.0, -1.0);
        }

        /// <summary>
        /// Canvas overload: resolves the canvas's linked Item and searches with that.
        /// </summary>
        private Point FindEnoughPlaceInStash(Canvas item)
        {
            return this.FindEnoughPlaceInStash(this.GetLinkedNTQItem(item));
        }

        /// <summary>
        /// Returns true when the current Windows identity's token belongs to the built-in
        /// Administrators group. Under UAC, a process that isn't elevated runs with a filtered
        /// token, so this returns false there.
        /// </summary>
        internal bool IsRunAsAdmin()
        {
            WindowsIdentity current = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Lazily walks the visual tree under depObj depth first and yields every descendant of
        /// type T. A null root yields nothing, and no work happens until the result is enumerated.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }
                    
                    // For a GroupBox or ScrollViewer, the Content is also checked. When it is a T,
                    // it is yielded and becomes the node the walk continues from, in place of the
                    // container.
                    if(child is GroupBox)
                    {
                        GroupBox gb = child as GroupBox;
                        object gpchild = gb.Content;
                        if(gpchild is T)
                        {
                            yield return (T)gpchild;
                            child = gpchild as T;
                        }
                    }
                    if (child is ScrollViewer)
                    {
                        ScrollViewer sv = child as ScrollViewer;
                        object svchild = sv.Content;
                        if (svchild is T)
                        {
                            yield return (T)svchild;
                            child = svchild as T;
                        }
                    }
                    // Recursion continues from child, which by now may be the content of a
                    // GroupBox or ScrollViewer. When that content wasn't a T, the container itself
                    // is descended.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
        
        public CTranslation translation { get; set; }
        
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Maps the internal game code to its display name. Every value other than "TQ" and "D2",
        /// "GD" included, gives "Grim Dawn".
        /// </summary>
        private string GetNameTitle(string gameInternal)
        {
            switch (gameInternal)
            {
                case "TQ":
                    return "Titan Quest";
                case "D2":
                    return "Diablo II";
                default:
                    return "Grim Dawn";
            }
        }
        /// <summary>
        /// Stores the internal game code and keeps the window title, held in MyTitleProperty, in
        /// step with it.
        /// </summary>
        public string CurrentGame { 
            get { return currentGameInternal; }
            set {
                currentGameInternal = value;
                
                // For "TQ" the title becomes "The Vault " plus MIDERIXVersion plus " - [Titan
                // Quest]", while an empty string leaves only the name and version. A null value is
                // not equal to "" and falls to the default case, which gives the Grim Dawn suffix.
                this.SetValue(MyTitleProperty, "The Vault " + MIDERIXVersion + (value == "" ? "" : " - [" + this.GetNameTitle(currentGameInternal) + "]"));
            }
        }
    }
}
