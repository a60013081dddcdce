/*
 * Fills the character builder tabs from a loaded character file and drives the loot-calculator
 * monster list. Builder_PrintInventory puts the equipped items into their slot panels and each
 * sack into a scrollable grid. Builder_PrintSkills reads game database records to draw the mastery
 * and devotion button canvases through AddSkillImageToBtnGrid, then dumps the raw skill fields
 * into parallel text columns. On the loot side, the difficulty and filter handlers call
 * RefreshMonsterLists, which builds one CreateMonsterLink hyperlink per monster from the D2
 * tables. PrepareD2LootCalcSources re-selects the act so the act selection handler runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Bitmap = System.Drawing.Bitmap;

namespace miderix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Redraws the builder's equipment slots and sacks from the inventory of the given
        /// character file. Each slot panel is cleared before its item is added, so calling it again
        /// replaces the old view instead of stacking items.
        /// </summary>
        private void Builder_PrintInventory(TQVaultData.CGDCFile gdc)
        {
            // A zero flag is treated as no inventory block: the method returns before clearing
            // anything, so whatever the panels showed before stays on screen.
            if (gdc.Inventory._flag == 0)
                return;

            //remove everething but not backpack
            this.wpBuilder_Items_Equipment_Head.Children.Clear();
            this.wpBuilder_Items_Equipment_Amulet.Children.Clear();
            this.wpBuilder_Items_Equipment_Torso.Children.Clear();
            this.wpBuilder_Items_Equipment_Legs.Children.Clear();
            this.wpBuilder_Items_Equipment_Boots.Children.Clear();
            this.wpBuilder_Items_Equipment_Arms.Children.Clear();
            this.wpBuilder_Items_Equipment_Ring1.Children.Clear();
            this.wpBuilder_Items_Equipment_Ring2.Children.Clear();
            this.wpBuilder_Items_Equipment_Waist.Children.Clear();
            this.wpBuilder_Items_Equipment_Shoulders.Children.Clear();
            this.wpBuilder_Items_Equipment_Medal.Children.Clear();
            this.wpBuilder_Items_Equipment_Artifact.Children.Clear();

            this.wpBuilder_Items_Equipment_Weapon11.Children.Clear();
            this.wpBuilder_Items_Equipment_Weapon12.Children.Clear();
            this.wpBuilder_Items_Equipment_Weapon21.Children.Clear();
            this.wpBuilder_Items_Equipment_Weapon22.Children.Clear();

            // Equipment.Items is read by fixed position, 0 to 15, one item per slot in the order
            // below, so the list must have at least 16 entries or the indexing throws. A fresh
            // Item is made for every slot so that each canvas gets its own parsed object.
            TQVaultData.Item It = new TQVaultData.Item();

            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[0], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Head);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[1], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Amulet);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[2], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Torso);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[3], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Legs);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[4], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Boots);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[5], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Arms);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[6], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Ring1);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[7], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Ring2);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[8], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Waist);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[9], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Shoulders);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[10], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Medal);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[11], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Artifact);

            // Positions 12 and 13 feed the first weapon set and 14 and 15 the second, going by the
            // panel names.
            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[12], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Weapon11);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[13], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Weapon12);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[14], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Weapon21);

            It = new TQVaultData.Item();
            It.ParseFromGDStash(gdc.Inventory.Equipment.Items[15], true);
            CreateItemCanvas(It, this.wpBuilder_Items_Equipment_Weapon22);

            //Sacks
            this.svBuilder_Items_Sack0.Children.Clear();
            // Both sack hosts are emptied up front because the loop below only adds; without this
            // a reload would show the old sacks next to the new ones.
            this.svBuilder_Items_Sacks.Children.Clear();

            // Sack 0 gets a 12-wide grid and goes to its own panel; every later sack gets an
            // 8-wide grid and goes into the shared sacks panel.
            for (int iSk = 0; iSk < gdc.Inventory.Sacks.Count; iSk++)
            {
                Grid SkGrid = new Grid();
                SetStashGridsProperties(SkGrid, iSk == 0 ? 12 : 8);
                SkGrid.Name = "Builder_Inventory_Sack" + iSk.ToString();
                // The sack index is kept in Tag and the grid gets the shared StashGrid_MouseUp
                // handler, so the handler can tell which sack was clicked from the sender.
                SkGrid.Tag = iSk;
                SkGrid.MouseUp += new MouseButtonEventHandler(StashGrid_MouseUp);
                SkGrid.Children.Clear();

                //add items
                foreach (TQVaultData.GDItem Sk in gdc.Inventory.Sacks[iSk].Items)
                {
                    It = new TQVaultData.Item();
                    It.ParseFromGDStash(Sk, true);
                    CreateItemCanvas(It, SkGrid);
                }

                ScrollViewer svC = new ScrollViewer();
                svC.CanContentScroll = true;
                svC.SetValue(DockPanel.DockProperty, Dock.Top);
                svC.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                svC.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                svC.Content = SkGrid;

                // The Viewbox scales the scroll viewer to fit, but never wider than 1.5 times the
                // grid's natural width. For example, with 12 columns and a cellSize of 32 the cap
                // would be 12 × 32 × 1.5 = 576.
                Viewbox vbC = new Viewbox();
                vbC.Margin = new Thickness(10);
                vbC.MaxWidth = SkGrid.ColumnDefinitions.Count * cellSize * 1.5;
                vbC.Child = svC;

                if (iSk == 0)
                    this.svBuilder_Items_Sack0.Children.Add(vbC);
                else
                    this.svBuilder_Items_Sacks.Children.Add(vbC);
            }
        }

        /// <summary>
        /// Builds the two mastery skill canvases and the devotion canvas from database records,
        /// marking which skills the character has, then lists the raw skill and item-skill fields.
        /// Both mastery canvases are cleared first; the devotion canvas and labels are overwritten
        /// rather than cleared.
        /// </summary>
        private void Builder_PrintSkills(TQVaultData.CGDCFile gdc)
        {
            this.cBuilder_SkillsClass1.Children.Clear();
            this.cBuilder_SkillsClass2.Children.Clear();

            //First, find classes selected by player
            List<string> classes = new List<string>();

            foreach (TQVaultData.GDSkill gdsk in gdc.Skills.CharacterSkills)
            {
                // A skill counts as a chosen mastery when its record path starts with the
                // player-class folder and contains the class-training segment; both tests ignore
                // case.
                if (gdsk.name.StartsWith("records/skills/playerclass", StringComparison.OrdinalIgnoreCase) && gdsk.name.ToUpperInvariant().Contains("/_classtraining_class".ToUpperInvariant()))
                {
                    TQVaultData.DBRecordCollection raw_stats = TQVaultData.Database.DB.GetRecordFromFile(gdsk.name);

                    // The class id is the MasteryEnumeration value without its "SkillClass"
                    // prefix; e.g. "SkillClass01" becomes "01", which the next loop turns into
                    // records/ui/skills/class01/classtable.dbr.
                    string MasteryEnumeration = raw_stats.GetString("MasteryEnumeration").Replace("SkillClass", "");

                    classes.Add(MasteryEnumeration);
                }
            }

            //2nd, create all skill grids from table records
            for (int i = 0; i < classes.Count; i++)
            {
                string tableclassrecordname = "records/ui/skills/class" + classes[i] + "/classtable.dbr";
                TQVaultData.DBRecordCollection tableclassrecord = TQVaultData.Database.DB.GetRecordFromFile(tableclassrecordname);

                // Index 0 fills the first mastery label and canvas; every later index writes to
                // the second ones, so a third class would overwrite the second label and add its
                // buttons to the same canvas.
                if (i == 0)
                    this.lBuilder_SkillClass1.Content = TQVaultData.Database.DB.GetFriendlyName(tableclassrecord.GetString("skillTabTitle"));
                else
                    this.lBuilder_SkillClass2.Content = TQVaultData.Database.DB.GetFriendlyName(tableclassrecord.GetString("skillTabTitle"));

                // The background is reached in two steps: the class table names a bitmap record,
                // and that record's bitmapName is the image to load. The canvas is then sized to
                // the image in pixels so button coordinates line up with it.
                TQVaultData.DBRecordCollection backgroundtexturerecord = TQVaultData.Database.DB.GetRecordFromFile(tableclassrecord.GetString("skillPaneBaseBitmap"));
                Bitmap backgroundtexture = TQVaultData.Database.DB.LoadBitmap(backgroundtexturerecord.GetString("bitmapName"));

                System.Windows.Media.ImageBrush backgroundtexturebrush = new System.Windows.Media.ImageBrush(ConvertBitmap2ImageSource1(backgroundtexture));

                if (i == 0)
                {
                    this.cBuilder_SkillsClass1.Background = backgroundtexturebrush;

                    this.cBuilder_SkillsClass1.Width = backgroundtexture.Width;
                    this.cBuilder_SkillsClass1.Height = backgroundtexture.Height;

                }
                else
                {
                    this.cBuilder_SkillsClass2.Background = backgroundtexturebrush;

                    this.cBuilder_SkillsClass2.Width = backgroundtexture.Width;
                    this.cBuilder_SkillsClass2.Height = backgroundtexture.Height;
                }


                //add skills buttons
                foreach (string bn in tableclassrecord.GetAllStrings("tabSkillButtons"))
                {
                    // Each button record holds the pixel position of the button on the pane and
                    // the path of the skill record it shows.
                    TQVaultData.DBRecordCollection skbtnrecord = TQVaultData.Database.DB.GetRecordFromFile(bn);

                    int skPosX = skbtnrecord.GetInt32("bitmapPositionX");
                    int skPosY = skbtnrecord.GetInt32("bitmapPositionY");

                    string skilldbrname = skbtnrecord.GetString("skillName");
                    TQVaultData.DBRecordCollection sk = TQVaultData.Database.DB.GetRecordFromFile(skilldbrname);

                    // Buff-style wrapper skills keep their display name, icons and max level in a
                    // linked buff record, so the reference is followed before reading them. The
                    // checks run in order, so one button can go through several hops, e.g. a pet
                    // modifier whose pet skill is itself a toggled buff.
                    if (sk.GetString("Class") == "SkillSecondary_BuffSelfDuration" ||
                        sk.GetString("Class") == "Skill_BuffRadiusToggled" ||
                        sk.GetString("Class") == "Skill_AttackBuffRadius" ||
                        sk.GetString("Class") == "Skill_AttackProjectileDebuf" ||
                        sk.GetString("Class") == "Skill_AttackBuff" ||
                        sk.GetString("Class") == "Skill_BuffRadius" ||
                        sk.GetString("Class") == "SkillSecondary_OnHitBuffRadius"
                        )
                        sk = TQVaultData.Database.DB.GetRecordFromFile(sk.GetString("buffSkillName"));

                    if (sk.GetString("Class") == "SkillSecondary_PetModifier")
                        sk = TQVaultData.Database.DB.GetRecordFromFile(sk.GetString("petSkillName"));

                    if (sk.GetString("Class") == "Skill_BuffRadiusToggled")
                        sk = TQVaultData.Database.DB.GetRecordFromFile(sk.GetString("buffSkillName"));

                    if (sk.GetString("Class") == "Skill_BuffOther")
                        sk = TQVaultData.Database.DB.GetRecordFromFile(sk.GetString("buffSkillName"));

                    string skFriendlyName = TQVaultData.Database.DB.GetFriendlyName(sk.GetString("skillDisplayName"));

                    // Ownership is tested with the button's own skill path, not the resolved one,
                    // because the character file lists the skill the button points at. An owned
                    // skill shows its up bitmap and an unowned one its down bitmap.
                    TQVaultData.GDSkill skState = gdc.Skills.CharacterSkills.Where(s => s.name == skilldbrname).FirstOrDefault();
                    Bitmap skBitmap = TQVaultData.Database.DB.LoadBitmap(sk.GetString(skState != null ? "skillUpBitmapName" : "skillDownBitmapName"));
                    // A missing bitmap only raises a message box naming the record and the bitmap
                    // path; the button is still added with a null bitmap, which
                    // AddSkillImageToBtnGrid handles by leaving the image empty.
                    if (skBitmap == null)
                    {
                        MessageBox.Show(skilldbrname + " => " + sk.GetString(skState != null ? "skillUpBitmapName" : "skillDownBitmapName"));
                    }
                    int skMaxLevel = sk.GetInt32("skillMaxLevel");
                    // Unowned skills get level 0, which AddSkillImageToBtnGrid draws dimmed and
                    // without a level label.
                    int skLevel = skState != null ? (int)skState.level : 0;

                    AddSkillImageToBtnGrid(i == 0 ? cBuilder_SkillsClass1 : cBuilder_SkillsClass2, skBitmap, skFriendlyName, skPosX, skPosY, skLevel, skMaxLevel);
                }
            }

            //Devotions
            TQVaultData.DBRecordCollection backgroundrecord = TQVaultData.Database.DB.GetRecordFromFile("records/ui/skills/devotion/devotion_mastertable.dbr");
            // The devotion master table gives both the background tile and the full canvas size in
            // sizeX and sizeY.
            Bitmap background = TQVaultData.Database.DB.LoadBitmap(backgroundrecord.GetString("bgTile"));
            //Asumption: it's seamless (other way we cann't make infinite)

            var backgroundbrush = new System.Windows.Media.ImageBrush(ConvertBitmap2ImageSource1(background));
            // Tile mode with an absolute viewport the size of the bitmap repeats the tile at its
            // native pixel size across the whole canvas instead of stretching one copy.
            backgroundbrush.TileMode = System.Windows.Media.TileMode.Tile;
            backgroundbrush.Viewport = new Rect(0, 0, background.Width, background.Height);
            backgroundbrush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;

            this.cBuilder_SkillsDevotions.Background = backgroundbrush;
            this.cBuilder_SkillsDevotions.Width = backgroundrecord.GetInt32("sizeX");
            this.cBuilder_SkillsDevotions.Height = backgroundrecord.GetInt32("sizeY");

            // Only variables named devotionConstellation… are constellation references; the master
            // table's other variables are skipped.
            foreach (string constvar in backgroundrecord.variables.Keys)
            {
                if (!constvar.StartsWith("devotionConstellation", StringComparison.OrdinalIgnoreCase))
                    continue;

                TQVaultData.DBRecordCollection constrecord = TQVaultData.Database.DB.GetRecordFromFile(backgroundrecord.GetString(constvar));

                string constFriendlyName = TQVaultData.Database.DB.GetFriendlyName(constrecord.GetString("constellationDisplayTag"));

                //somme don't have 'dark' fond - and their bmps records don't contain "bitmapNameDisabled"
                if (constrecord.variables.ContainsKey("constellationBackground".ToUpperInvariant()))
                {
                    continue;
                }

                // Each devotionButton… variable is one star of the constellation. Every star takes
                // the constellation's display name as its tooltip.
                foreach (string btnvar in constrecord.variables.Keys)
                {
                    if (!btnvar.StartsWith("devotionButton", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string btnrecordname = constrecord.GetString(btnvar);
                    TQVaultData.DBRecordCollection btnrecord = TQVaultData.Database.DB.GetRecordFromFile(btnrecordname);

                    string skilldbrname = btnrecord.GetString("skillName");
                    TQVaultData.GDSkill skState = gdc.Skills.CharacterSkills.Where(s => s.name == skilldbrname).FirstOrDefault();

                    // A taken star shows its "down" bitmap and an untaken one its "disabled"
                    // bitmap.
                    Bitmap btnBitmap = TQVaultData.Database.DB.LoadBitmap(btnrecord.GetString(skState != null ? "bitmapNameDown" : "bitmapNameDisabled"));
                    int skPosX = btnrecord.GetInt32("bitmapPositionX");
                    int skPosY = btnrecord.GetInt32("bitmapPositionY");

                    // Star positions are offsets from the canvas centre. For example, a sizeX of
                    // 4000 and a bitmapPositionX of -120 put the star at 2000 - 120 = 1880. Level
                    // 1 with max 0 keeps the star fully opaque and adds no level label.
                    AddSkillImageToBtnGrid(cBuilder_SkillsDevotions, btnBitmap, constFriendlyName,
                        (int)(cBuilder_SkillsDevotions.Width / 2) + skPosX, (int)(cBuilder_SkillsDevotions.Height / 2) + skPosY, 1, 0);
                }
            }

            //Show raw data
            spBuilder_Skills11.Children.Clear();
            spBuilder_Skills12.Children.Clear();
            spBuilder_Skills13.Children.Clear();
            spBuilder_Skills14.Children.Clear();
            spBuilder_Skills15.Children.Clear();
            spBuilder_Skills16.Children.Clear();
            spBuilder_Skills17.Children.Clear();
            spBuilder_Skills18.Children.Clear();
            spBuilder_Skills19.Children.Clear();
            spBuilder_Skills20.Children.Clear();

            foreach (TQVaultData.GDSkill skill in gdc.Skills.CharacterSkills)
            {
                //skills
                TextBox t = new TextBox();
                t.Text = skill.name;
                this.spBuilder_Skills11.Children.Add(t);

                t = new TextBox();
                t.Text = skill.level.ToString();
                this.spBuilder_Skills12.Children.Add(t);

                t = new TextBox();
                t.Text = skill.enabled.ToString();
                this.spBuilder_Skills13.Children.Add(t);

                t = new TextBox();
                t.Text = skill.devotionLevel.ToString();
                this.spBuilder_Skills14.Children.Add(t);

                t = new TextBox();
                t.Text = skill.experience.ToString();
                this.spBuilder_Skills15.Children.Add(t);

                t = new TextBox();
                t.Text = skill.active.ToString();
                this.spBuilder_Skills16.Children.Add(t);

                t = new TextBox();
                t.Text = skill.unknown1.ToString();
                this.spBuilder_Skills17.Children.Add(t);

                t = new TextBox();
                t.Text = skill.unknown2.ToString();
                this.spBuilder_Skills18.Children.Add(t);

                t = new TextBox();
                t.Text = skill.autoCastSkill;
                this.spBuilder_Skills19.Children.Add(t);

                t = new TextBox();
                t.Text = skill.autoCastController;
                this.spBuilder_Skills20.Children.Add(t);
            }

            // The five item-skill columns follow the same row-per-entry layout as the skill
            // columns above.
            spBuilder_Skills21.Children.Clear();
            spBuilder_Skills22.Children.Clear();
            spBuilder_Skills23.Children.Clear();
            spBuilder_Skills24.Children.Clear();
            spBuilder_Skills25.Children.Clear();

            foreach (TQVaultData.GDItemSkill skill in gdc.Skills.ItemSkills)
            {
                //item skills
                TextBox t = new TextBox();
                t.Text = skill.name;
                this.spBuilder_Skills21.Children.Add(t);

                t = new TextBox();
                t.Text = skill.autoCastSkill;
                this.spBuilder_Skills22.Children.Add(t);

                t = new TextBox();
                t.Text = skill.autoCastController;
                this.spBuilder_Skills23.Children.Add(t);

                t = new TextBox();
                t.Text = skill.itemName;
                this.spBuilder_Skills24.Children.Add(t);

                t = new TextBox();
                t.Text = skill.itemSlot.ToString();
                this.spBuilder_Skills25.Children.Add(t);
            }
        }

        /// <summary>
        /// Adds a fixed 32×32 icon with a tooltip to a stack panel; a null bitmap gives an image
        /// with no source rather than an exception.
        /// </summary>
        private void AddSkillImageToStackPanel(StackPanel sp, Bitmap bm, string title)
        {
            Image img = new Image();
            img.Width = 32;
            img.Height = 32;
            img.Margin = new Thickness(2);
            img.ToolTip = title;

            BitmapImage bitmapImage = null;
            if (bm != null)
                bitmapImage = ConvertBitmap2ImageSource1(bm);

            img.Source = bitmapImage;
            sp.Children.Add(img);
        }

        /// <summary>
        /// Places one skill button on a canvas at (posX, posY): the image at the bitmap's own size
        /// inside a transparent button, with a row for level text below it. The level row is filled
        /// only when lvl is above 0 and maxlvl is not 0. A null bitmap leaves the image unsized and
        /// without a source.
        /// </summary>
        private void AddSkillImageToBtnGrid(Canvas canvas, Bitmap bm, string title, int posX, int posY, int lvl, int maxlvl)
        {
            Image img = new Image();
            if (bm != null)
            {
                img.Width = bm.Width;
                img.Height = bm.Height;
            }
            img.Margin = new Thickness(2);
            img.ToolTip = title;

            BitmapImage bitmapImage = null;
            if (bm != null)
                bitmapImage = ConvertBitmap2ImageSource1(bm);

            img.Source = bitmapImage;

            var btn = new Button();
            btn.Content = img;
            btn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);

            btn.SetValue(DockPanel.DockProperty, Dock.Top);
            btn.Padding = new Thickness(0);
            btn.Margin = new Thickness(0);
            btn.HorizontalAlignment = HorizontalAlignment.Center;

            // The outer dock stacks the button on top and the level row under it; the whole dock,
            // not the button, is what gets placed on the canvas.
            DockPanel dock = new DockPanel();
            dock.HorizontalAlignment = HorizontalAlignment.Center;
            dock.Children.Add(btn);

            DockPanel dis = new DockPanel();
            dis.HorizontalAlignment = HorizontalAlignment.Center;

            // For example, lvl 3 with maxlvl 12 gives two labels reading "3" and "/12", and the
            // dock is widened to 50 so the text fits. Devotion stars pass maxlvl 0 and so never
            // get labels.
            if (lvl > 0 && maxlvl != 0)
            {
                dock.Width = 50;

                Label lvlLabel = new Label();
                lvlLabel.Content = lvl.ToString();
                lvlLabel.Foreground = (System.Windows.Media.Brush)this.FindResource("BlockArchiveBG");
                lvlLabel.Padding = new Thickness(0);
                lvlLabel.Margin = new Thickness(0);

                Label maxLabel = new Label();
                maxLabel.Content = "/" + maxlvl.ToString();
                maxLabel.Foreground = (System.Windows.Media.Brush)this.FindResource("BlockArchiveBG");
                maxLabel.Padding = new Thickness(0);
                maxLabel.Margin = new Thickness(0);

                dis.Children.Add(lvlLabel);
                dis.Children.Add(maxLabel);
            }

            // Level 0 marks a skill the character does not have; it is drawn at 35% opacity, with
            // or without labels.
            if(lvl == 0)
            {
                img.Opacity = 0.35d;
            }

            dock.Children.Add(dis);

            canvas.Children.Add(dock);

            // Canvas positions are set on the dock after it is added; the values are the record's
            // pixel coordinates, already centre-shifted for devotions.
            Canvas.SetLeft(dock, posX);
            Canvas.SetTop(dock, posY);
        }

        /// <summary>
        /// Saves the loaded builder character as a separate copy whose name has the testGDC prefix,
        /// under the game's main save folder.
        /// </summary>
        private void butBuilderSaveChar_Click(object sender, RoutedEventArgs e)
        {
            // Any existing "testGDC" is stripped before it is prepended, so saving again does not
            // stack prefixes: "Hero" becomes "testGDCHero", and so does "testGDCHero". Replace
            // removes the text wherever it occurs in the name, not only at the start.
            string curName = BUILDER_LoadedGDC.File.Name.Replace("testGDC", "");
            BUILDER_LoadedGDC.File.Name = "testGDC" + curName;

            // The folder is Path2Save/main/_<new name>; CreateDirectory does nothing if it already
            // exists, and player.gdc inside it is then written.
            string dirPath = Path.Combine(NTQVGameData.Path2Save, "main", "_" + BUILDER_LoadedGDC.File.Name);
            Directory.CreateDirectory(dirPath);

            BUILDER_LoadedGDC.File.Write(Path.Combine(dirPath, "player.gdc"), 0);
        }

        /// <summary>
        /// Forces the act combo box to raise its selection change again by going through -1, so the
        /// act-dependent lists rebuild even when the index did not change. With nothing selected it
        /// falls back to index 5, the boss view in RefreshMonsterLists.
        /// </summary>
        private void PrepareD2LootCalcSources()
        {
            int tmpAct = this.cbD2LootCalc_Act.SelectedIndex;
            if (tmpAct == -1)
                tmpAct = 5;
            this.cbD2LootCalc_Act.SelectedIndex = -1;
            this.cbD2LootCalc_Act.SelectedIndex = tmpAct;
        }

        /// <summary>
        /// Builds one clickable monster entry for the loot calculator, showing name and monster
        /// level. tagPrefix picks the source table and level rule: "s" super unique, "b" and "q"
        /// boss entries, "c", "u" and "m" area monsters with a level bonus, and "o" the plain case.
        /// The same prefix picks the style resource and starts the tag that the click handler
        /// receives.
        /// </summary>
        private TextBlock CreateMonsterLink(string index, string tagPrefix = "o")
        {
            //monstat calc
            string mon = "";
            int mlvl = 0;

            //title
            if (index == "")
                mon = "objects of area";
            else if (tagPrefix == "s") //super uniques
                mon = D2Data.D2Database.DB.GetFriendlyName(Int32.Parse(D2Data.D2Database.DB.GetRow("SUPERUNIQUES", index)["Name"]));
            else
                mon = D2Data.D2Database.DB.GetFriendlyName(Int32.Parse(D2Data.D2Database.DB.GetRow("MONSTATS", index)["NameStr"]));

            //level
            if (tagPrefix == "b" || tagPrefix == "q")
                mlvl = Int32.Parse(D2Data.D2Database.DB.GetRow("MONSTATS", index)["Level" + _D2DifficultySuffix[this.cbD2LootCalc_Difficulty.SelectedIndex]]);
            else if (tagPrefix == "s")
                mlvl = Int32.Parse(D2Data.D2Database.DB.GetRow("SUPERUNIQUES", index)["Level" + _D2DifficultySuffix[this.cbD2LootCalc_Difficulty.SelectedIndex]]);
            else
            {
                // Normal difficulty takes the monster's own level; the higher difficulties take
                // the area's level instead, from the MonLvlNEx column where N is the difficulty
                // index plus one, e.g. index 1 reads MonLvl2Ex. This needs an area selected in
                // cbD2LootCalc_Areas.
                if (this.cbD2LootCalc_Difficulty.SelectedIndex == 0)
                    mlvl = Int32.Parse(D2Data.D2Database.DB.GetRow("MONSTATS", index)["Level"]); //for normal use direct value as monsters are scaling up
                else
                {
                    string recordName = (this.cbD2LootCalc_Areas.SelectedItem as ComboBoxItem).Tag.ToString();

                    mlvl = Int32.Parse(D2Data.D2Database.DB.GetRow("LEVELS", recordName)["MonLvl" + (this.cbD2LootCalc_Difficulty.SelectedIndex + 1).ToString() + "Ex"]);

                }
            }

            //with tweaks for non minion
            if (tagPrefix == "c") //champions
                mlvl += 2;
            // For example, a unique in an area of level 40 is shown as 43 and a champion as 42.
            if (tagPrefix == "u") //unique
                mlvl += 3;
            if (tagPrefix == "m")  //boss
                mlvl += 3;

            //create link
            var hyperlink = new System.Windows.Documents.Hyperlink();

            hyperlink.Click += new RoutedEventHandler(hlD2PrintLootTable4monster_Click);
             // The non-breaking space keeps the level in parentheses on the same line as the name
             // when entries wrap.
             hyperlink.Inlines.Add(mon + "\u00A0(" + mlvl.ToString() + ")"); //\u00A0 equals &nbsp;

            //style
            hyperlink.SetValue(System.Windows.Documents.Hyperlink.StyleProperty, this.FindResource("D2HL" + tagPrefix));

            //data tag
            if (tagPrefix == "s")
                index = D2Data.D2Database.DB.GetRow("SUPERUNIQUES", index)["class"];

            // The tag is prefix, row key and level joined by '#', e.g. "c#<row>#42". For "s" the
            // row key was just replaced with the super unique's class column, so the handler gets
            // a monster class rather than the super unique's own key.
            hyperlink.Tag = tagPrefix + "#" + index + "#" + mlvl.ToString();

            //paragraph
            var tb = new TextBlock();
            tb.Inlines.Add(hyperlink);
            tb.Margin = new Thickness(5, 0, 5, 0);

            //for tips
            tb.Tag = hyperlink.Tag;

            // The wrapping TextBlock carries the same tag so tooltips on the entry can read it
            // without reaching into the hyperlink.
            return tb;
        }

        /// <summary>
        /// Rebuilds the loot-calculator monster list for the selected act, area, difficulty and
        /// type check boxes. The panel is cleared first, so each call fully replaces the list.
        /// </summary>
        private void RefreshMonsterLists()
        {
            string[] validTags = { "", "u" };

            this.tbD2LootCalc_Objects.Children.Clear();

            //bosses for act 5
            if (this.cbD2LootCalc_Act.SelectedIndex == 5)
            {
                // Act index 5 lists every MONSTATS row flagged as a boss whose third treasure
                // class for this difficulty is not "0", plus a second "q" entry when the fourth
                // treasure class is also set, followed by every super unique. Area and type
                // filters are not applied here.
                foreach (string m in D2Data.D2Database.DB.GetList("MONSTATS", (m) => m.Value["boss"] == "1"))
                {
                    if (D2Data.D2Database.DB.GetRow("MONSTATS", m)["TreasureClass3" + _D2DifficultySuffix[this.cbD2LootCalc_Difficulty.SelectedIndex]] == "0")
                        continue;

                    this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(m, "b"));

                    if (D2Data.D2Database.DB.GetRow("MONSTATS", m)["TreasureClass4" + _D2DifficultySuffix[this.cbD2LootCalc_Difficulty.SelectedIndex]] != "0")
                        this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(m, "q"));
                }

                foreach (string s in D2Data.D2Database.DB.GetList("SUPERUNIQUES"))
                    this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(s, "s"));
            }
            else
            {
                // Any other act lists monsters from the selected area's LEVELS row, which has 25
                // numbered slots per monster column; a slot holding "-1" is empty.
                string recordName = (this.cbD2LootCalc_Areas.SelectedItem as ComboBoxItem).Tag.ToString();

                for (int i = 0; i < 25; i++)
                {
                    string curMon;
                    // On Normal, regulars come from the monN columns and champions, uniques and
                    // minions from the umonN columns; the higher difficulties take all four kinds
                    // from the nmonN columns.
                    if (this.cbD2LootCalc_Difficulty.SelectedIndex == 0)
                    {
                        curMon = D2Data.D2Database.DB.GetRow("LEVELS", recordName)["mon" + (i + 1).ToString()];
                        if (curMon != "-1" && this.chbD2LootCalc_ShowMonsters_Regulars.IsChecked == true)
                            this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(curMon, "o"));

                        curMon = D2Data.D2Database.DB.GetRow("LEVELS", recordName)["umon" + (i + 1).ToString()];
                        if (curMon != "-1")
                        {
                            // IsChecked is a nullable bool, so comparing with true treats both
                            // unchecked and indeterminate as off.
                            if (this.chbD2LootCalc_ShowMonsters_Champions.IsChecked == true)
                                this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(curMon, "c"));

                            if (this.chbD2LootCalc_ShowMonsters_Unique.IsChecked == true)
                                this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(curMon, "u"));

                            if (this.chbD2LootCalc_ShowMonsters_Minions.IsChecked == true)
                                this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(curMon, "m"));
                        }
                    }
                    else
                    {
                        string curNMon = D2Data.D2Database.DB.GetRow("LEVELS", recordName)["nmon" + (i + 1).ToString()];
                        if (curNMon != "-1")
                        {
                            if (this.chbD2LootCalc_ShowMonsters_Regulars.IsChecked == true)
                                this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(curNMon, "o"));

                            if (this.chbD2LootCalc_ShowMonsters_Champions.IsChecked == true)
                                this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(curNMon, "c"));

                            if (this.chbD2LootCalc_ShowMonsters_Unique.IsChecked == true)
                                this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(curNMon, "u"));

                            if (this.chbD2LootCalc_ShowMonsters_Minions.IsChecked == true)
                                this.tbD2LootCalc_Objects.Children.Add(CreateMonsterLink(curNMon, "m"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the event handled so it does not bubble further, and skips the refresh until the
        /// combo box has loaded, because setting its initial selection can raise this event before
        /// the rest of the window is ready.
        /// </summary>
        private void cbD2LootCalc_Difficulty_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            if (!this.cbD2LootCalc_Difficulty.IsLoaded)
                return;

            RefreshMonsterLists();
        }

        /// <summary>
        /// Shared check-box handler that rebuilds the monster list; it waits until the Regulars box
        /// is loaded so changes made while the window is still being built do not trigger a
        /// refresh.
        /// </summary>
        private void chbD2LootCalc_ShowMonsters_Minions_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.chbD2LootCalc_ShowMonsters_Regulars.IsLoaded)
                return;

            RefreshMonsterLists();
        }
    }
}
