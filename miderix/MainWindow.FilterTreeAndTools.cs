/*
 * Drives the item filter sidebar and several data tools of the main window. Two checkbox trees,
 * for item types and rarities, are built from per-game XML files under Filters, keep their parent
 * checkboxes in a checked, unchecked or mixed state, and have their selection summarised into the
 * text boxes of two templated combo boxes. Damage checkboxes are combined through tag templates
 * into attribute names that become attribute filter panels. Other handlers import items from .gds
 * and .d2i files on background threads, which post progress through the dispatcher, and export
 * items to .gds, extract game archives, print game data and resize the transfer stash.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json.Linq;
using System.IO.Compression;

using System.Windows.Media.TextFormatting;
using Newtonsoft.Json;
using System.Drawing;
using System.Windows.Forms;
using TQVaultData;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using D2Data;
using System.Security.Cryptography;

namespace miderix {
	public partial class MainWindow : Window {
		/// <summary>
		/// Walks every TreeViewItem under curNode, whose Header must be a CheckBox, and does one of
		/// four jobs chosen by mode. Mode 3 appends the "typeName" resource of each checked node
		/// plus a trailing comma. Mode 1 sets every checkbox to setValue. Mode 2 uses result as a
		/// decimal counter and adds one for each checked node. Mode 0 builds a comma-separated list
		/// of labels for checked or mixed nodes.
		/// </summary>
		private void RecurseTVItem(ItemCollection curNode, int mode, ref string result, bool setValue) {
			foreach (TreeViewItem item in curNode) {
				System.Windows.Controls.CheckBox checkbox = (System.Windows.Controls.CheckBox)item.Header;
				switch (mode) {
					case 3:
						if (checkbox.IsChecked == true)
							result += (checkbox.Resources["typeName"] != null ? checkbox.Resources["typeName"].ToString() : "") + ",";
						RecurseTVItem(item.Items, mode, ref result, setValue);
						break;
					case 0:
						if (checkbox.IsChecked != false) {
							// The counter starts at "0" because mode 2 parses result as an integer
							// on every checked node.
							string i = "0";
							RecurseTVItem(item.Items, 2, ref i, false);
							if (item.Items.Count == 0)
								result += (result.Length == 0 ? "" : ", ") + checkbox.Content?.ToString();
							else {
								// The count from mode 2 covers the whole subtree, but it is
								// compared with the number of direct children. On a match the
								// group's own label is written in place of its children. Example:
								// three checked leaves under one group gives "3" == 3, so only the
								// group label appears.
								if (int.Parse(i) == item.Items.Count)
									result += (result.Length == 0 ? "" : ", ") + checkbox.Content?.ToString();
								else
									RecurseTVItem(item.Items, mode, ref result, setValue);
							}
						}
						break;
					case 1:
						checkbox.IsChecked = setValue;
						RecurseTVItem(item.Items, mode, ref result, setValue);
						break;
					case 2:
						if (checkbox.IsChecked == true)
							result = (int.Parse(result) + 1).ToString();
						RecurseTVItem(item.Items, mode, ref result, setValue);
						break;
				}
			}
		}
		/// <summary>
		/// Both summaries are built the same way: each label is prefixed with ", ", and
		/// Substring(2) drops the first separator, so ", A, B" becomes "A, B" and an empty string
		/// stays empty. "tb" is a named part inside each combo box template.
		/// </summary>
		private void SetcbItemTypesText() {
			string desc = "";
			SetCBItemFiltersText(tvTypeAll, ref desc);
			((System.Windows.Controls.TextBox)cbFilterType.Template.FindName("tb", cbFilterType)).Text = desc.Length > 2 ? desc.Substring(2) : desc;
			desc = "";
			SetCBItemFiltersText(tvRarityAll, ref desc);
			((System.Windows.Controls.TextBox)cbFilterRarity.Template.FindName("tb", cbFilterRarity)).Text = desc.Length > 2 ? desc.Substring(2) : desc;
		}

		/// <summary>
		/// Mode 1 ignores result, so the empty string only fills the ref parameter.
		/// </summary>
		private void SetTVGroupValue(ItemCollection group, bool value) {
			string i = "";
			if (group.Count > 0)
				RecurseTVItem(group, 1, ref i, value);
		}

		/// <summary>
		/// Recomputes the parent's checkbox from its children and then climbs until the parent is
		/// the TreeView itself. Checked children add 2, mixed (null) ones add 1, and unchecked ones
		/// add 0.
		/// </summary>
		private void CalcTVparent(TreeViewItem curItem) {
			if (curItem.Parent.GetType().ToString() == "System.Windows.Controls.TreeView")
				return;
			TreeViewItem vItem = (TreeViewItem)curItem.Parent;
			System.Windows.Controls.CheckBox pcheckbox = (System.Windows.Controls.CheckBox)vItem.Header;
			int chVal = 0;

			foreach (TreeViewItem item in vItem.Items) {
				System.Windows.Controls.CheckBox checkbox = (System.Windows.Controls.CheckBox)item.Header;
				if (checkbox.IsChecked == true)
					chVal += 2;
				if (checkbox.IsChecked == null)
					chVal++;
			}

			// Example: a parent with three children, two checked and one unchecked, scores 4. That
			// is neither 6 (all checked) nor 0, so the parent becomes mixed.
			if (chVal == vItem.Items.Count * 2)
				pcheckbox.IsChecked = true;
			else if (chVal == 0)
				pcheckbox.IsChecked = false;
			else
				pcheckbox.IsChecked = null;
			CalcTVparent(vItem);
		}

		/// <summary>
		/// Pushes state down to every descendant, then recomputes the ancestors. Because each
		/// recursive call also runs CalcTVparent, the ancestor chain is recalculated once per node
		/// in the subtree.
		/// </summary>
		private void SwitchTVitem(TreeViewItem curItem, bool? state) {
			System.Windows.Controls.CheckBox checkbox = (System.Windows.Controls.CheckBox)curItem.Header;
			checkbox.IsChecked = state;
			foreach (TreeViewItem item in curItem.Items)
				SwitchTVitem(item, state);
			CalcTVparent(curItem);
		}

		/// <summary>
		/// Descends only below unchecked or mixed nodes, so a fully checked group is listed under
		/// its own label and its children are skipped.
		/// </summary>
		private void SetCBItemFiltersText(TreeViewItem curItem, ref string desc) {
			System.Windows.Controls.CheckBox checkbox = (System.Windows.Controls.CheckBox)curItem.Header;
			if (checkbox.IsChecked == true) {
				desc += ", " + checkbox.Content?.ToString();
			}
			else {
				foreach (TreeViewItem item in curItem.Items)
					SetCBItemFiltersText(item, ref desc);
			}
		}

		/// <summary>
		/// The sender is the CheckBox used as a header, so its Parent is the TreeViewItem. A
		/// three-state checkbox cycles through null when clicked. Mapping null to false means a
		/// click only checks or unchecks, and the mixed state is set only by CalcTVparent.
		/// </summary>
		private void TVItemType_Click(object sender, RoutedEventArgs e) {
			System.Windows.Controls.CheckBox checkbox = (System.Windows.Controls.CheckBox)sender;
			TreeViewItem curItem = (TreeViewItem)checkbox.Parent;
			if (checkbox.IsThreeState) {
				if (checkbox.IsChecked == null) checkbox.IsChecked = false;
			}
			SwitchTVitem(curItem, checkbox.IsChecked);
			SetcbItemTypesText();
		}

		private void cbFilterType_LostFocus(object sender, RoutedEventArgs e) {
		}

		private void cbFilterType_Checked(object sender, RoutedEventArgs e) {
			tvItemTypes.Visibility = Visibility.Visible;
		}

		private void StackPanel_LostFocus(object sender, RoutedEventArgs e) {
		}

		private void cbFilterType_Unchecked(object sender, RoutedEventArgs e) {
			tvItemTypes.Visibility = Visibility.Collapsed;
		}

		private void CheckBox_Unchecked(object sender, RoutedEventArgs e) {
			System.Windows.Controls.CheckBox checkbox = (System.Windows.Controls.CheckBox)e.Source;
			TreeViewItem curItem = (TreeViewItem)checkbox.Parent;
			SetTVGroupValue(curItem.Items, false);
		}

		/// <summary>
		/// Opening the types popup hides the rarities tree and unchecks the rarities toggle ("tg"
		/// in its template), so at most one tree is shown at a time.
		/// </summary>
		private void cbItemTypesTGButton_Click(object sender, RoutedEventArgs e) {
			if (((ToggleButton)sender).IsChecked == true) {
				tvItemTypes.Visibility = Visibility.Visible;
				tvItemRarities.Visibility = Visibility.Collapsed;
				((ToggleButton)cbFilterRarity.Template.FindName("tg", cbFilterRarity)).IsChecked = false;
			}
			else
				tvItemTypes.Visibility = Visibility.Collapsed;
		}

		private void tvItemTypes_LostFocus(object sender, RoutedEventArgs e) {
		}

		/// <summary>
		/// Hides the types tree as soon as it loses mouse capture.
		/// </summary>
		private void tvItemTypes_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e) {
			tvItemTypes.Visibility = Visibility.Collapsed;
		}

		private void cbItemRaritiesTGButton_Click(object sender, RoutedEventArgs e) {
			if (((ToggleButton)sender).IsChecked == true) {
				tvItemRarities.Visibility = Visibility.Visible;
				tvItemTypes.Visibility = Visibility.Collapsed;
				((ToggleButton)cbFilterType.Template.FindName("tg", cbFilterType)).IsChecked = false;
			}
			else
				tvItemRarities.Visibility = Visibility.Collapsed;
		}

		private void butFilterSetClear_Click(object sender, RoutedEventArgs e) {
			cbFilterSet.SelectedIndex = -1;
		}

		/// <summary>
		/// Choosing a set resets every other filter and leaves only the set selection in place.
		/// </summary>
		private void cbFilterSet_DropDownClosed(object sender, EventArgs e) {
			if (cbFilterSet.SelectedIndex >= 0)
			{
				SetFilterDefaults(new object[] { cbFilterSet });
			}
		}

		/// <summary>
		/// Controls are matched by reference against excepts. Each one not listed is reset: no set,
		/// all rarities and all types checked, and an empty name. The combo box summaries are then
		/// rebuilt, because SwitchTVitem does not refresh them.
		/// </summary>
		private void SetFilterDefaults(object[] excepts) {
			if (!(excepts.Contains(cbFilterSet)))
				cbFilterSet.SelectedIndex = -1;
			if (!(excepts.Contains(cbFilterRarity)))
				SwitchTVitem(tvRarityAll, true);
			if (!(excepts.Contains(cbFilterType)))
				SwitchTVitem(tvTypeAll, true);
			if (!(excepts.Contains(tbFilterItemName)))
				tbFilterItemName.Text = "";
			SetcbItemTypesText();
		}

		/// <summary>
		/// Selecting all the text on mouse capture or keyboard focus lets the next keystrokes
		/// replace the value.
		/// </summary>
		private void tbFilterReqLvlMax_GotMouseCapture(object sender, System.Windows.Input.MouseEventArgs e) {
			(sender as System.Windows.Controls.TextBox).SelectAll();
		}

		private void tbFilterReqLvlMax_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
			(sender as System.Windows.Controls.TextBox).SelectAll();
		}

		/// <summary>
		/// Paths are built from CurrentGame; for example "TQ" gives Filters\TQItemTypes.xml. Each
		/// tree is cleared before it is rebuilt, so a reload does not duplicate nodes, and every
		/// node is wired to TVItemType_Click.
		/// </summary>
		public void ReloadTree() {
			XDocument xd;
			xd = XDocument.Load("Filters\\" + CurrentGame + "ItemTypes.xml");
			tvTypeAll.Items.Clear();
			CreateTypeItem(xd.Root.Elements(), tvTypeAll.Items, new RoutedEventHandler(TVItemType_Click));
			xd = XDocument.Load("Filters\\" + CurrentGame + "ItemRarities.xml");
			tvRarityAll.Items.Clear();
			CreateTypeItem(xd.Root.Elements(), tvRarityAll.Items, new RoutedEventHandler(TVItemType_Click));
		}

		/// <summary>
		/// ReloadTree runs first, so the type and rarity trees match CurrentGame before the set and
		/// attribute lists are loaded.
		/// </summary>
		private void LoadFilterSources() {
			ReloadTree();

			//Sets list
			XDocument xd = XDocument.Load("Filters\\" + CurrentGame + "Sets.xml");
			NTQVGameData.SetNames.Clear();
			int i = 1;
			// Each set gets a running order number starting at 1 and is keyed by its Index
			// attribute. Its colour is the legendary colour unless Rarity, compared
			// case-insensitively, is EPIC or SETITEM.
			foreach (XElement xSet in xd.Root.Elements()) {
				System.Drawing.Color vR = TQVaultData.Item.GetColor(ItemStyle.Legendary, false);
				if (xSet.Attribute("Rarity").Value.ToUpperInvariant() == "EPIC")
					vR = TQVaultData.Item.GetColor(ItemStyle.Epic, false);
				if (xSet.Attribute("Rarity").Value.ToUpperInvariant() == "SETITEM")
					vR = TQVaultData.Item.GetColor(D2Data.D2_ItemQuality.SetItem, false, false);
				// The System.Drawing colour is copied channel by channel into a WPF Color for the
				// brush. MinLvl, MaxLvl and Count must parse as integers.
				NTQVGameData.SetNames.Add(
					xSet.Attribute("Index").Value,
					new TTQSetDesc(CurrentGame, xSet.Attribute("NameTag").Value, i++, "", xSet.Attribute("Rarity").Value,
						new SolidColorBrush(System.Windows.Media.Color.FromArgb(vR.A, vR.R, vR.G, vR.B)),
						int.Parse(xSet.Attribute("MinLvl").Value), int.Parse(xSet.Attribute("MaxLvl").Value), int.Parse(xSet.Attribute("Count").Value))
					);
			}
			// The attribute document is kept in NTQVGameData so FindItemAttributeInXML can check
			// generated names against it later.
			cbFilterSet.ItemsSource = NTQVGameData.SetNames;

			//Attributes (Mods) list
			NTQVGameData.AttributesXDOC = XDocument.Load("Filters\\" + CurrentGame + "ItemAttributes.xml");
			// This LINQ query is deferred; it runs when lb1's binding enumerates it and yields
			// (Index, Name) pairs for each top-level Group element.
			IEnumerable<KeyValuePair<string, string>> dataSource =
					from eff in NTQVGameData.AttributesXDOC.Root.Elements("Group")
					select new KeyValuePair<string, string>(eff.Attribute("Index").Value, eff.Attribute("Name").Value);
			lb1.DataContext = dataSource;
		}

		private void butFilterItemNameClear_Click(object sender, RoutedEventArgs e) {
			tbFilterItemName.Text = "";
		}

		/// <summary>
		/// The element, specialty and crowd-control panels are enabled only when at least one
		/// damage class and at least one damage kind are checked.
		/// </summary>
		private void CheckBox_Checked(object sender, RoutedEventArgs e) {
			bool damageClassChecked = chbFilterDamageClass_Damage.IsChecked == true || chbFilterDamageClass_Resistance.IsChecked == true || chbFilterDamageClass_Retaliation.IsChecked == true, damageKindChecked = chbFilterDamage_Flat.IsChecked == true || chbFilterDamage_Percentage.IsChecked == true || chbFilterDamage_MaxResist.IsChecked == true;
			spFilterDamageElements.IsEnabled = damageClassChecked && damageKindChecked;
			spFilterDamageSpecialty.IsEnabled = damageClassChecked && damageKindChecked;
			spFilterDamageCrowdControl.IsEnabled = damageClassChecked && damageKindChecked;
		}

		/// <summary>
		/// Builds attribute names from tag templates. Each checked damage-kind tag has its "[1]"
		/// replaced by each checked damage-class tag, and "[3]" is filled in later. Example: class
		/// tag "A" with kind tag "[1]x[3]" gives "Ax[3]".
		/// </summary>
		private void butGDSFilterSearch_Click(object sender, RoutedEventArgs e) {
			List<string> tmpString = new List<string>();
			foreach (System.Windows.Controls.CheckBox checkBox1 in spGDSFilterDamageClass.Children.OfType<System.Windows.Controls.CheckBox>()) {
				if (checkBox1.IsChecked != true)
					continue;
				var vTag = checkBox1.Tag.ToString();
				foreach (System.Windows.Controls.CheckBox checkBox2 in spGDSFilterDamage.Children.OfType<System.Windows.Controls.CheckBox>()) {
					if (checkBox2.IsChecked != true)
						continue;
					string str = checkBox2.Tag.ToString();
					str = str.Replace("[1]", vTag);
					if (!tmpString.Contains(str))
						tmpString.Add(str);
				}
				// Retaliation always gets the flat-damage template, even when the flat checkbox is
				// unchecked. Upper-casing keeps "[3]" intact because brackets and digits have no
				// case.
				if (checkBox1 == chbFilterDamageClass_Retaliation && chbFilterDamage_Flat.IsChecked != true) {
					String eflat = chbFilterDamage_Flat.Tag.ToString();
					eflat = eflat.Replace("[1]", chbFilterDamageClass_Retaliation.Tag.ToString()).ToUpperInvariant();
					if (!tmpString.Contains(eflat))
						tmpString.Add(eflat);
				}
			}

			List<string> tmpString2 = new List<string>();
			foreach (var sp in FindVisualChildren<StackPanel>(spGDSFilterDamageWrapper)) {
				// Only StackPanels tagged "3" hold element checkboxes. A checked box without a tag
				// is reported and skipped.
				if (sp.Tag != null && sp.Tag.ToString() == "3") {
					foreach (System.Windows.Controls.CheckBox checkBox2 in sp.Children.OfType<System.Windows.Controls.CheckBox>()) {
						if (checkBox2.IsChecked != true)
							continue;
						if (checkBox2.Tag == null || checkBox2.Tag.ToString() == "") {
							System.Windows.MessageBox.Show("Tag not set for " + checkBox2.Content?.ToString());
							continue;
						}
						var vt = checkBox2.Tag.ToString();
						// An element tag can list several values separated by ',' or ';'. Each
						// value fills "[3]" in every template, and the upper-cased result is kept
						// only if it is new and appears as a Group Index in the attribute XML.
						// Example: "Ax[3]" with tag "b;c" tries "AXB" and "AXC".
						var vtArr = vt.Split(new char[] { ',', ';' });
						foreach (string it in vtArr) {
							foreach (string item in tmpString) {
								String filterStr = item.Replace("[3]", it).ToUpperInvariant();
								if (!(tmpString2).Contains(filterStr) && FindItemAttributeInXML(filterStr))
									tmpString2.Add(filterStr);
							}
						}
					}
				}
			}

			string dbgstr = "";
			foreach (string item in tmpString2)
				dbgstr += item + "\n";

			// While LeftCtrl is held, the generated names are shown, and a synthesized LeftCtrl
			// key-up is passed to Window_KeyUp.
			if (Keyboard.IsKeyDown(Key.LeftCtrl)) {
				System.Windows.MessageBox.Show(dbgstr);
				Window_KeyUp(null, new System.Windows.Input.KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, DateTime.Now.Millisecond, Key.LeftCtrl));
			}

			// Existing attribute filters are removed, then one panel is appended per generated
			// name. Inserting at Count places it at the end. SelectFilterButton is left pointing
			// at the last panel's toggle button.
			ClearAttributesFilter();
			foreach (string item in tmpString2) {
				DockPanel newDp = CreateFilterAttributePanel();
				SelectFilterButton = newDp.Children.OfType<Grid>().First().Children.OfType<ToggleButton>().First();
				SelectFilterButton.Content = item;
				SelectFilterButton.IsChecked = false;
				DockPanel filterDockPanel = newDp.Children.OfType<DockPanel>().First();
				System.Windows.Controls.Button filterButton = newDp.Children.OfType<Grid>().First().Children.OfType<System.Windows.Controls.Button>().First();
				filterButton.Visibility = Visibility.Visible;
				filterDockPanel.Visibility = Visibility.Collapsed;
				FilterSelectAttribute.Visibility = Visibility.Hidden;
				FilterPanelAttributes.Children.Insert(FilterPanelAttributes.Children.Count, newDp);
			}

			// A non-empty list closes the dialog and applies the filters at once; an empty list is
			// reported.
			if (tmpString2.Count > 0) {
				GDSFilterDialog.Visibility = Visibility.Collapsed;
				butFilterApply_Click(null, null);
			}
			else
				System.Windows.MessageBox.Show("Impossible combination");
		}

		/// <summary>
		/// Case-insensitive match against the Index attribute of any Group element at any depth.
		/// </summary>
		private bool FindItemAttributeInXML(string attr) {
			return NTQVGameData.AttributesXDOC.Root.Descendants("Group").Any(x => x.Attribute("Index").Value.ToUpperInvariant() == attr.ToUpperInvariant());
		}

		private void butGDSFilterClose_Click(object sender, RoutedEventArgs e) {
			Window_KeyUp(null, new System.Windows.Input.KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, DateTime.Now.Millisecond, Key.LeftCtrl));
			GDSFilterDialog.Visibility = Visibility.Collapsed;
		}

		private void TobGDSFilterANDOR_Checked(object sender, RoutedEventArgs e) {

		}

		private void TobGDSFilterANDOR_Unchecked(object sender, RoutedEventArgs e) {

		}

		private void butSelectTQVaultFolder_Click(object sender, RoutedEventArgs e) {

		}

		private void butPrintAttributes_Click(object sender, RoutedEventArgs e) {
			butDataExportWait.Visibility = Visibility.Visible;
			tbAttrExport.Clear();
			// Game data is loaded first when the database version is still 0. The PrintDBThread
			// instance is not stored; its constructor receives the output box, progress bar and
			// buttons.
			if (TQVaultData.Database.DB.VERSION == 0)
				NTQVGameData.LoadGameData();
			new PrintDBThread(cbPrintGameDataTree.SelectedIndex, NTQVGameData, translation, tbAttrExport, pbAttrExport, butSave2CollectionFile, giffThread, butDataExportWait);
		}

		private void butCorrectItemNames_Click(object sender, RoutedEventArgs e) {
			ModalDialog.Visibility = Visibility.Visible;
			lModalMessage.Content = "Обновление записей БД";
			// The modal dialog is made visible before the call, and the same dialog is passed to
			// the helper along with its progress label and bar.
			dbHelper.UtilCorrectNamesforGerera(lModalProgressMessage, pbModalProgress, ModalDialog);
		}

		private void butExtractGameArchives_Click(object sender, RoutedEventArgs e) {
			var dialog = new System.Windows.Forms.FolderBrowserDialog();
			System.Windows.Forms.DialogResult result = dialog.ShowDialog();
			// Anything but OK, including Cancel, stops before the log is cleared.
			if (!(result == System.Windows.Forms.DialogResult.OK))
				return;
			string folder = dialog.SelectedPath;
			tbExtractGALog.Clear();

			// The game path box is chosen by CurrentGame. For any value other than TQ, GD or D2,
			// no extraction is started. The three checkbox values choose which resource kinds are
			// extracted.
			if (CurrentGame == "TQ") {
				new ExtractGameResoursesThread(tbPath2TQGame.Text, 
					folder, tbExtractGALog, pbExtract, "TQ",
					chbExtractDB.IsChecked.Value,
					chbExtractRES.IsChecked.Value,
					chbExtractTXT.IsChecked.Value,
					NTQVGameData._dbHelper,
					giffThread);

			}
			if (CurrentGame == "GD") {
				new ExtractGameResoursesThread(tbPath2GDGame.Text,
					folder, tbExtractGALog, pbExtract, "GD",
					chbExtractDB.IsChecked.Value,
					chbExtractRES.IsChecked.Value,
					chbExtractTXT.IsChecked.Value,
					NTQVGameData._dbHelper,
					giffThread);

			}
			if (CurrentGame == "D2") {
				new ExtractGameResoursesThread(tbPath2D2Game.Text,
					folder, tbExtractGALog, pbExtract, "D2",
					chbExtractDB.IsChecked.Value,
					chbExtractRES.IsChecked.Value,
					chbExtractTXT.IsChecked.Value,
					NTQVGameData._dbHelper,
					giffThread);

			}
		}


		private void butSelectGDStashFolder_Click(object sender, RoutedEventArgs e) {
			var dialog = new System.Windows.Forms.OpenFileDialog();
			dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			dialog.Filter = "*.gds|*.gds";
			System.Windows.Forms.DialogResult result = dialog.ShowDialog();
			if (result == System.Windows.Forms.DialogResult.OK) {
				fdImportFromGDSLog.Blocks.Clear();
				if (!(File.Exists(dialog.FileName))) {
					fdImportFromGDSLog.Blocks.Add(new Paragraph(new Run("Файл не существует")));
					return;
				}
				// The .gds file is read on the UI thread, and only the database inserts run on the
				// worker. total is taken before the import so the final message can report the
				// difference.
				GDSExportFile TypedReader = new GDSExportFile(dialog.FileName);
				List<DBModel.TItem> items = TypedReader.read();
				int total = dbHelper.Items().Count();
				Thread thread = new Thread(delegate () {
					int count = 1, lcount = items.Count;
					// A progress update runs when part exceeds slice, which is every slice+2
					// items. Example: 5000 items gives slice 5, so progress updates every 7th
					// item. Under 1000 items slice is 0, so it updates every 2nd item.
					int slice = lcount / 1000;
					int part = 0;
					double vProgr = 0;
					// Database logging is turned off for the whole import and turned back on after
					// the final report.
					dbHelper.ShowLog = false;
					foreach (DBModel.TItem dbItem in items) {
						TQVaultData.Item item = TQVaultData.Item.MakeFromDBItem(dbItem);
						dbHelper.AddItem(NTQVGameData.CreateDBItemFromSSItem(item));


						if (part > slice) {
							part = 0;
							// Percentage of items handled so far; for example, item 700 of 5000
							// gives 14.
							vProgr = (100 / (double)lcount) * count;
							string progress = count.ToString() + "/" + lcount.ToString();
							// Controls belong to the UI thread, so the worker posts every change
							// through their Dispatcher with BeginInvoke instead of setting them
							// directly.
							lImportFromGDS.Dispatcher.BeginInvoke(new Action(() => lImportFromGDS.Content = progress));
							pbImportFromGDS.Dispatcher.BeginInvoke(new Action(() => pbImportFromGDS.Value = vProgr));
							Thread.Sleep(50);
						}
						else
							part++;

						Thread.Sleep(5);
						count++;
					}

					lImportFromGDS.Dispatcher.BeginInvoke(new Action(() => lImportFromGDS.Content = lcount.ToString() + "/" + lcount.ToString()));
					pbImportFromGDS.Dispatcher.BeginInvoke(new Action(() => pbImportFromGDS.Value = 100));
					fdImportFromGDSLog.Dispatcher.BeginInvoke(new Action(() => fdImportFromGDSLog.Blocks.Add(new Paragraph(new Run("Импортировано " + (dbHelper.Items().Count() - total).ToString() + " предметов")))));
					dbHelper.ShowLog = true;
				});
				// A background thread does not keep the process alive once the window closes.
				thread.IsBackground = true;
				thread.Start();
			}
		}

		private void Export2GDStash(List<DBModel.TItem> items, string fileName = null) {
			var dialog = new System.Windows.Forms.SaveFileDialog();
			if (fileName == null) {
				// The sortable "s" format gives yyyy-MM-ddTHH:mm:ss. Colons are replaced because
				// Windows file names cannot contain them.
				var fileNameDefault = DateTime.Now.ToString("s");
				fileNameDefault = fileNameDefault.Replace(':', '-');
				fileName = "miderix3_EXPORT_" + fileNameDefault;
			}
			dialog.FileName = fileName;
			dialog.Filter = "*.gds|*.gds";
			System.Windows.Forms.DialogResult result = dialog.ShowDialog();
			// Each item's BaseItemId is logged, numbered from 1, before the file is written. A
			// cancelled dialog writes nothing.
			if (result == System.Windows.Forms.DialogResult.OK) {
				int i = 1;
				foreach (DBModel.TItem item in items) {
					fdImportFromGDSLog.Blocks.Add(new Paragraph(new Run(i.ToString() + ": " + item.BaseItemId)));
					i++;
				}
				fdImportFromGDSLog.Blocks.Add(new Paragraph(new Run("Экспортировано " + items.Count().ToString() + " предметов")));
				GDSExportFile TypedWriter = new GDSExportFile(dialog.FileName);
				TypedWriter.write(items);
			}
			// The export menu is closed and the Ctrl flag is cleared whether or not the file was
			// saved.
			ShowHideMenu("sbToggleItemMenu_ExportOff");
			f_ctrlPressed = false;
		}

		private void butExport2GDStash_Click(object sender, RoutedEventArgs e) {
			List<DBModel.TItem> vItemsList = new List<DBModel.TItem>();
			// Copies every database item into a list, so the export covers the whole database.
			foreach (DBModel.TItem item in dbHelper.Items()) vItemsList.Add(item);
			Export2GDStash(vItemsList);

		}

		private void butSelectD2IFolder_Click(object sender, RoutedEventArgs e) {
			var dialog = new System.Windows.Forms.OpenFileDialog();
			dialog.InitialDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games");
			dialog.Filter = "d2i|*.d2i";
			dialog.Multiselect = true;
			System.Windows.Forms.DialogResult result = dialog.ShowDialog();
			// The log is cleared even when the dialog is cancelled.
			fdImportFromD2ILog.Blocks.Clear();
			if (result == System.Windows.Forms.DialogResult.OK) {
				List<string> list = dialog.FileNames.ToList();
				int total = dbHelper.Items().Count();
				// Items are imported as TQ items only when the second import option is selected
				// and the current game is TQ.
				bool asTQ = cbImportFromD2I.SelectedIndex == 1 && CurrentGame == "TQ";

				Thread thread = new Thread(delegate () {
					int count = 1, lcount = list.Count;
					foreach (string fname in list) {
						// Logs "n/total: name", where the name is the text after the last
						// backslash. line is declared inside the loop, so each posted action shows
						// its own file.
						string line = count.ToString() + "/" + lcount.ToString() + ": " + fname.Substring(fname.LastIndexOf('\\') + 1);
						fdImportFromD2ILog.Dispatcher.BeginInvoke(new Action(() => fdImportFromD2ILog.Blocks.Add(new Paragraph(new Run(line)))));
						NTQVGameData.AddItems(fname, asTQ);
						count++;
					}
					fdImportFromD2ILog.Dispatcher.BeginInvoke(new Action(() => fdImportFromD2ILog.Blocks.Add(new Paragraph(new Run("Импортировано " + (dbHelper.Items().Count() - total).ToString() + " предметов")))));
				});
				thread.IsBackground = true;
				thread.Start();
			}
		}

		private void butSelectSSS_Click(object sender, RoutedEventArgs e) {

		}

		private void butExport2D2I_Click(object sender, RoutedEventArgs e) {

		}

		/// <summary>
		/// Keeps the newest extraction log lines in view.
		/// </summary>
		private void tbExtractGALog_TextChanged(object sender, TextChangedEventArgs e) {
			(sender as System.Windows.Controls.TextBox).ScrollToEnd();
		}

		private void butChangeTQTransferPanelSize_Click(object sender, RoutedEventArgs e) {
			// The Tag of the checked radio button is a size code. 0 means 6×12, 1 means 13×13 and
			// 2 means 14×15. Any other code keeps the current size but still saves the stashes.
			int size = int.Parse((from x in dpChangeTQTransferPanelSize1.Children.OfType<System.Windows.Controls.RadioButton>() where x.IsChecked == true select x).First().Tag.ToString());
			switch (size) {
				case 0:
					NTQVGameData.transferStash.Width = 6;
					NTQVGameData.transferStash.Height = 12;
					break;
				case 1:
					NTQVGameData.transferStash.Width = 13;
					NTQVGameData.transferStash.Height = 13;
					break;
				case 2:
					NTQVGameData.transferStash.Width = 14;
					NTQVGameData.transferStash.Height = 15;
					break;
			}
			NTQVGameData.SaveAllModifiedStashes();
		}



	}
}
