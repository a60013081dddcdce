/*
 * Generates filter data for item tags, item types and item attributes from tab-separated game
 * tables and a JSON modifier list, and runs the mouse-driven picking, previewing and placing of
 * item canvases in the stash grids. GenerateItemTags rewrites the English strings file, writes
 * Filters/D2ItemTypes.xml and, on success, calls GenerateItemAttribs, which reads descstrpos
 * values through RetrieveDescstrposValues and writes Filters/D2ItemAttributes.xml. The selection
 * code shares SelectedItem, ActiveTransferStashGrid, the SelectedFrame and CursorFrame shapes, the
 * selectionMoveItem mode and the selection brushes. A mouse-up picks an item, mouse moves
 * reposition and retint the preview, a second mouse-up places or drops it, and ClearSelection
 * resets everything. PrintSelectedItemDescription fills the log and the description browser for
 * the chosen item.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

namespace miderix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
		/// <summary>
		/// Fills codeToTypeDictionary from tab-separated lines whose first line is a header. The
		/// key column is "code" when present, otherwise "item", and the value column is "type". If
		/// either column is missing, the dictionary is left as it was. Later rows overwrite earlier
		/// ones with the same code, and entries not in the file stay untouched.
		/// </summary>
		private void ParseCodeToTypeMappings(string[] lines, Dictionary<string, string> codeToTypeDictionary)
        {
            if (lines.Length > 0)
            {
                string[] headers = lines[0].Split('\t');
                int codeColumnIndex = 0;
                // Prefers "code" over "item": with the header "name\titem\tcode\ttype" the key
                // column is index 2, not 1.
                if (headers.Contains("code"))
                {
                    codeColumnIndex = Array.IndexOf(headers, "code");
                }
                else
                {
                    codeColumnIndex = Array.IndexOf(headers, "item");
                }
                int typeColumnIndex = Array.IndexOf(headers, "type");

                // Every data row must reach both columns. A shorter row throws
                // IndexOutOfRangeException, which is not caught here; a blank trailing line
                // counts, because it splits into one empty field.
                if (codeColumnIndex != -1 && typeColumnIndex != -1)
                {
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] columns = lines[i].Split('\t');
                        string code = columns[codeColumnIndex];
                        string type = columns[typeColumnIndex];
                        codeToTypeDictionary[code] = type; // Add or update the mapping in the dictionary
                    }
                }
            }
        }

        // Process a table file and populate the dictionary of codes to ItemClass
        private void PopulateCodeToItemClass(Dictionary<string, string> codeToItemClassDictionary, string fileName, string itemClass)
        {
            // Maps every data row's code to the same itemClass. Calling this for several tables in
            // turn leaves each code with the class of the last table that lists it. A header with
            // neither "code" nor "item" leaves the dictionary untouched.
            string[] lines = File.ReadAllLines(fileName);
            if (lines.Length > 0)
            {
                string[] headers = lines[0].Split('\t');
                int codeColumnIndex = 0;
                if (headers.Contains("code"))
                {
                    codeColumnIndex = Array.IndexOf(headers, "code");
                }
                else
                    codeColumnIndex = Array.IndexOf(headers, "item");

                if (codeColumnIndex != -1)
                {
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] columns = lines[i].Split('\t');
                        string code = columns[codeColumnIndex];
                        codeToItemClassDictionary[code] = itemClass; // Add or update the mapping in the dictionary
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the set.xml text into the unique.xml text after a run of two closing Group tags
        /// and writes the result to mergedXmlPath. Any exception is only written to the console.
        /// Afterwards the files named set.xml and unique.xml in the working directory are deleted
        /// whatever the outcome, regardless of the paths passed in.
        /// </summary>
        public static void MergeXmlFiles(string uniqueXmlPath, string setXmlPath, string mergedXmlPath)
        {
            try
            {
                // Load the contents of set.xml
                string setXmlContents = File.ReadAllText(setXmlPath);

                // Add a line break to the end of the set.xml contents to ensure it
                // will be sequential with unique.xml contents
                setXmlContents = setXmlContents.TrimEnd() + "\n";

                // Load the contents of unique.xml
                string uniqueXmlContents = File.ReadAllText(uniqueXmlPath);

                // Find the occurrence of the closing group pattern in unique.xml
                string searchPattern = @"(\s*</Group>\s*</Group>)";
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(uniqueXmlContents, searchPattern);
                int matchCount = 0;
                
                // Steps forward twice from the first match, so after the loop match holds the
                // third occurrence of the pattern. Trace with three occurrences: first, then
                // second (count 1), then third (count 2), and the loop ends. With fewer than three
                // occurrences match is unsuccessful and nothing is written.
                while (match.Success && matchCount < 2)
                {
                    match = match.NextMatch();
                    matchCount++;
                }
                if (match.Success)
                {
                    // Insert set.xml contents after the matched pattern in unique.xml
                    int insertionIndex = match.Index + match.Length;
                    // The set text is wrapped in newlines so it starts on its own line right after
                    // the matched closing tags.
                    string mergedXmlContents = uniqueXmlContents.Insert(insertionIndex, "\n" + setXmlContents.TrimEnd() + "\n");

                    // Ensure there is always one line break at the end
                    mergedXmlContents = System.Text.RegularExpressions.Regex.Replace(mergedXmlContents, @"(\s*\n)+\z", "\n").Replace("</Group>\r\n\r\n</Group>\r\n\r\n</Group>", "</Groups>");

                    // Save the merged contents to a new file
                    File.WriteAllText(mergedXmlPath, mergedXmlContents);

                    Console.WriteLine("XML files merged successfully.");
                }
                else
                    Console.WriteLine("Error: Second occurrence of the pattern not found in unique.xml");
                
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            // These are relative paths, so they resolve against the process working directory, not
            // against the arguments.
            if (File.Exists("set.xml")) File.Delete("set.xml");
            if (File.Exists("unique.xml")) File.Delete("unique.xml");
        }

        /// <summary>
        /// Maps the item class codes from the types table to XML group names. Any other value,
        /// including the empty string, becomes "Other", and GenerateItemTags relies on the empty
        /// string reaching that default branch.
        /// </summary>
        private string GetXmlGroupName(string itemClass)
        {
            switch (itemClass)
            {
                case "armo":
                    return "Armor";
                case "weap":
                    return "Weapon";
                case "misc":
                    return "Misc";
                default:
                    return "Other";
            }
        }

        /// <summary>
        /// Removes the previous marker, rebuilds the tag lines in the English strings file, writes
        /// the item types XML and then chains into GenerateItemAttribs. Only IOException is caught
        /// here; any other exception propagates to the caller and skips the chained step.
        /// </summary>
        private void GenerateItemTags()
        {
            string Lines = File.ReadAllText(englishFilePath);
            Lines = Lines.Replace("\r\n--Autogenerated Tags--", "".Trim());
            File.WriteAllText(englishFilePath, Lines);
            try
            {
                // Dictionary to store the code and corresponding type
                Dictionary<string, Tuple<string, string>> codeToInfoDictionary = new Dictionary<string, Tuple<string, string>>();

                // Read and filter itemtypes.txt lines
                foreach (string line in File.ReadLines(itemTypesFilePath, Encoding.UTF8).Skip(1))
                {
                    // Check if the line is not empty or contains only whitespace
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // The type column depends on the row width: 36 columns gives column 34,
                        // and 38 columns gives column 36. Any other width leaves type null, so
                        // that code ends up in no XML group later.
                        string[] columns = line.Split('\t');
                        string type = null;
                        string itemName = null;
                        if (columns.Length == 36)
                            type = columns[34].Trim();
						if (columns.Length == 38)
                            type = columns[36].Trim();
                        if (columns.Length > 1)
                            itemName = columns[0].Trim();
                        string code = columns[1].Trim();
                        // Column 1 is the code, so each row is assumed to have at least two
                        // columns. The first row for a code wins, and rows whose name contains any
                        // digit are skipped: "Axe 2" is dropped, while "Axe" is kept.
                        if (!codeToInfoDictionary.ContainsKey(code) && !itemName.Any(char.IsDigit))
                        {
                            codeToInfoDictionary[code] = Tuple.Create(type, itemName);
                        }
                    }
                }

                // Read lines from the file and delete lines starting with "tagItem_" and excluding "Rare," "Epic," or "Low."
                List<string> filteredLines = new List<string>();
                foreach (string line in File.ReadLines(englishFilePath, Encoding.UTF8))
                {
                    bool skipLine = false;

                    // Check if the line is a short "tagItem_" tag
                    if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^tagItem_\w{3,4}=(?:(?!Rare\b|Epic\b|Low\b).)*$"))
                    {
                        // Drops a tag line whose code has three or four word characters, unless
                        // its text contains Rare, Epic or Low as whole, case-sensitive words. For
                        // example, "tagItem_axe=Axe" is dropped and "tagItem_rare=Rare" is kept.
                        skipLine = true;
                    }

                    // Check if the line corresponds to a code in codeToInfoDictionary
                    foreach (string code in codeToInfoDictionary.Keys)
                    {
                        // This is a prefix match, so the code "ax" also drops "tagItem_axe=..."
                        // lines. It also removes the per-code lines appended by an earlier run
                        // before they are appended again below.
                        string tagPrefix = "tagItem_" + code;
                        if (line.StartsWith(tagPrefix))
                        {
                            skipLine = true;
                            break;
                        }
                    }

                    // Add the line to the filteredLines list if it shouldn't be skipped
                    if (!skipLine)
                    {
                        filteredLines.Add(line);
                    }
                }


                // Add the additional lines to the last entry
                filteredLines.Add("\r\n--Autogenerated Tags--");
                // The fixed category tags follow the marker, and then one line per collected code
                // comes in dictionary enumeration order.
                filteredLines.Add("tagItem_allitems=All ItemTypes");
                filteredLines.Add("tagItem_allrarities=All Rarities");
                filteredLines.Add("tagItem_armor=Armors");
                filteredLines.Add("tagItem_weapon=Weapons");
                filteredLines.Add("tagItem_other=Other");
                filteredLines.Add("tagItem_crafted=Armors");
                filteredLines.Add("tagItem_low=Inferior");
                filteredLines.Add("tagItem_magic=Magic");
                filteredLines.Add("tagItem_normal=Runewords");
                filteredLines.Add("tagItem_quest=Quest");
                filteredLines.Add("tagItem_rare=Rare");
                filteredLines.Add("tagItem_setitem=Set");
                filteredLines.Add("tagItem_superior=Superior");
                filteredLines.Add("tagItem_unique=Unique");

                //Don't exist in itemTypes.txt
                filteredLines.Add("tagItem_h2h2=Assassin Claws (h2h2)");
                // Each line uses the name from column 0 as its text; for example, code "axe" with
                // name "Axe" gives "tagItem_axe=Axe".
                foreach (string code in codeToInfoDictionary.Keys)
                {
                    string line = "tagItem_" + code + "=" + codeToInfoDictionary[code].Item2;
                    filteredLines.Add(line);
                }


                // Write the filtered lines back to the file with UTF-8 encoding
                File.WriteAllLines(englishFilePath, filteredLines, Encoding.UTF8);

                //Code/Item Names
                XElement doc = new XElement("Group",
                   new XAttribute("Index", "AllItems"),
                   new XAttribute("Name", "Все предметы")
                );

                // Generate the XML elements for each unique type
                string[] itemClasses = { "armo", "weap", "misc", "" };
                // Builds one child group per class under the AllItems root. The empty-string class
                // yields the "Other" group, which only collects codes whose type cell was blank.
                // Null types and unlisted classes match none of the four classes and appear
                // nowhere.
                foreach (string itemClass in itemClasses)
                {
                    string groupName = GetXmlGroupName(itemClass);

                    XElement groupElement = new XElement("Group",
                        new XAttribute("Index", groupName),
                        new XAttribute("Name", groupName)
                    );

                    foreach (string code in codeToInfoDictionary.Keys)
                    {
                        // Plain string equality, so a null Item1 never equals the empty-string
                        // class.
                        if (codeToInfoDictionary[code].Item1 == itemClass)
                        {

                            groupElement.Add(new XElement("Item",
                                new XAttribute("Index", code),
                                new XAttribute("Name", codeToInfoDictionary[code].Item2)
                            ));
                        }
                    }

                    doc.Add(groupElement);
                }

                // Save the XML file
                doc.Save("Filters/D2ItemTypes.xml");

                Console.WriteLine("XML file generated successfully.");
                // Runs only when everything above succeeded, because a caught IOException jumps
                // past it.
                GenerateItemAttribs();
            }
            catch (IOException ex)
            {
                Console.WriteLine("An error occurred while reading/writing the file: " + ex.Message);
            }
        }

        /// <summary>
        /// Same mapping as GetXmlGroupName: "armo", "weap" and "misc" get display names, and
        /// everything else becomes "Other".
        /// </summary>
        private string GetItemClass(string itemClassValue)
        {
            switch (itemClassValue)
            {
                case "armo":
                    return "Armor";
                case "weap":
                    return "Weapon";
                case "misc":
                    return "Misc";
                default:
                    return "Other";
            }
        }

        /// <summary>
        /// Counts single digits, not whole numbers. "100" and "a1b2c3" both give three matches and
        /// return true, while "12" returns false.
        /// </summary>
        static bool ContainsThreeOrMoreNumbers(string input)
        {
            // Use a regular expression to match every digit in the input
            System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(input, @"\d");

            // Check if there are at least three matches
            return matches.Count >= 3;
        }

        /// <summary>
        /// Writes one group per descstrpos value under a single "all" group, each group holding one
        /// item with the same index. Names come from the first itemModifiers.json entry whose Key
        /// equals the value, with printf-style placeholders rewritten. Any exception is shown in a
        /// message box and on the console. The TempGen directory is removed only after a successful
        /// save.
        /// </summary>
        private void GenerateItemAttribs()
        {
            string outputFile = "Filters\\D2ItemAttributes.xml";
            try
            {
                // Retrieve descstrpos values from itemStatCost.txt file
                List<string> descstrposValues = RetrieveDescstrposValues(itemStatCostFilePath);

                // An empty list (from an empty file, a missing column or a read error) ends here
                // without a message box and without writing the output file.
                if (descstrposValues.Count == 0)
                {
                    Console.WriteLine("No descstrpos values found in the input file.");
                    return;  // Stop execution if no values found
                }

                // Load itemModifiers.json
                string itemModifiersJson = File.ReadAllText(itemModifiersFilePath);
                // The file must be a JSON array. Each entry is cast to JObject below, so a
                // non-object entry throws InvalidCastException and ends the whole run in the
                // catch.
                JArray itemModifiers = JArray.Parse(itemModifiersJson);

                XmlDocument doc = new XmlDocument();
                XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                doc.AppendChild(xmlDeclaration);

                // Create the root element
                XmlElement rootElement = doc.CreateElement("Group");
                rootElement.SetAttribute("Name", "Все аттрибуты");
                doc.AppendChild(rootElement);

                // Create the child groups
                XmlElement childGroup3 = doc.CreateElement("Group");
                childGroup3.SetAttribute("Index", "all");
                childGroup3.SetAttribute("Name", "all");
                rootElement.AppendChild(childGroup3);

                // groupIndex is the position in the retrieved list, not the table row number,
                // because RetrieveDescstrposValues skips rows too short to reach the column.
                for (int groupIndex = 0; groupIndex < descstrposValues.Count; groupIndex++)
                {
                    string descstrposVal = descstrposValues[groupIndex];
                    string enUS = null;


                    // Look up the translation for this descstrpos key
                    foreach (JToken modifier in itemModifiers)
                    {
                        var modifierObj = (JObject)modifier;
                        var key = modifierObj["Key"]?.ToString();
                        var translation = modifierObj["enUS"]?.ToString();

                        if (key != null && key == descstrposVal && translation != null)
                        {
                            enUS = translation;
                            break;
                        }
                    }


                    // Without a translation the group is named by its index; for example, the
                    // fifth value with no match is named "4".
                    if (string.IsNullOrEmpty(enUS))
                    {
                        enUS = groupIndex.ToString();
                    }
                    if (string.IsNullOrEmpty(descstrposVal))
                    {
                        descstrposVal = groupIndex.ToString();
                    }

                    XmlElement groupElement = doc.CreateElement("Group");
                    groupElement.SetAttribute("Index", groupIndex.ToString());
                    // The replacements run in order. "%+d to Strength" becomes "+ Strength", "%d%%
                    // Chance to Block" becomes "% Chance to Block", and "Adds %d %s damage"
                    // becomes "Adds X damage". "%+d to " must run before the shorter "%+d " so the
                    // "to" is removed with it.
                    groupElement.SetAttribute("Name", enUS.Replace("%+d to ", "+ ").Replace("%+d ", "+ ").Replace("%+d%% ", "% ").Replace("%d%% ", "% ").Replace(" %d%%", " %").Replace(" %+d%%", " %").Replace(" %d %s ", " X "));
                    childGroup3.AppendChild(groupElement);

                    XmlElement itemElement = doc.CreateElement("Item");
                    itemElement.SetAttribute("Index", groupIndex.ToString());
                    // Same rewritten text as the group name, so the group and its item display
                    // identically.
                    itemElement.SetAttribute("Name", enUS.Replace("%+d to ", "+ ").Replace("%+d ", "+ ").Replace("%+d%% ", "% ").Replace("%d%% ", "% ").Replace(" %d%%", " %").Replace(" %+d%%", " %").Replace(" %d %s ", " X "));
                    groupElement.AppendChild(itemElement);
                }

                // Save the XML document to the specified output file
                doc.Save(outputFile);
                // Recursively deletes the TempGen working directory once the output is saved.
                if (Directory.Exists("TempGen")) Directory.Delete("TempGen", true);
                MessageBox.Show("Auto-Generation functions have completed, please restart the Vault to complete configuration setup.");
                Console.WriteLine("XML file generated successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                MessageBox.Show("An error occurred: " + ex.Message);
            }
        }


        /// <summary>
        /// Returns the descstrpos cell of every data row in file order, empty cells included. Rows
        /// too short to reach the column are skipped. An error is logged and ends the scan,
        /// returning what was collected so far. An empty file, or a header without the column,
        /// gives an empty list.
        /// </summary>
        private static List<string> RetrieveDescstrposValues(string filePath)
        {
            List<string> descstrposValues = new List<string>();

            try
            {
                string[] lines = File.ReadAllLines(filePath);

                if (lines.Length == 0)
                {
                    Console.WriteLine("The file is empty.");
                    return descstrposValues;
                }

                string[] headers = lines[0].Split('\t');
                int descstrposIndex = Array.IndexOf(headers, "descstrpos");

                if (descstrposIndex == -1)
                {
                    Console.WriteLine("Column 'descstrpos' not found in the header.");
                    return descstrposValues;
                }

                // For example, the header "Stat\tID\tdescstrpos" gives index 2, and a row "a\t1"
                // has only two columns and is skipped.
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] columns = lines[i].Split('\t');
                    if (columns.Length > descstrposIndex)
                    {
                        string descstrposValue = columns[descstrposIndex];
                        descstrposValues.Add(descstrposValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while retrieving descstrpos values: " + ex.Message);
            }

            return descstrposValues;
        }

        /// <summary>
        /// Truncates the cursor cell coordinates to ints and asks TestSelectedItemCanPlace for the
        /// canvases at that cell. Callers treat a null result as nothing to do.
        /// </summary>
        private List<Canvas> GetItemsUnderCursor()
        {
            var pp = GetCursorCell();
            return TestSelectedItemCanPlace((int)pp.X, (int)pp.Y);
        }
        
        /// <summary>
        /// Detaches both frames from whatever panel holds them. It snaps the selected canvas back
        /// to the cell stored in its linked data item, drops it to z-index 0, and then forgets the
        /// selection. The reset must happen before SelectedItem is nulled, since it reads from it.
        /// A canvas dragged in move mode returns to its stored cell unless StashGrid_MouseUp
        /// updated the data item first.
        /// </summary>
        private void ClearSelection()
        {
            if (SelectedFrame.Parent != null) ((Panel)SelectedFrame.Parent).Children.Remove(SelectedFrame);
            if (CursorFrame.Parent != null) ((Panel)CursorFrame.Parent).Children.Remove(CursorFrame);
            if (SelectedItem != null)
            {
                TQVaultData.Item LinkedNTQItem = GetLinkedNTQItem(SelectedItem);
                SelectedItem.SetValue(Grid.ColumnProperty, LinkedNTQItem.PositionX);
                SelectedItem.SetValue(Grid.RowProperty, LinkedNTQItem.PositionY);
                SelectedItem.SetValue(Panel.ZIndexProperty, 0);
            }
            SelectedItem = null;
            // Called with no argument, DrawSelectionRect only detaches CursorFrame.
            DrawSelectionRect();
            // Blanks the description browser, leaving only the background colour.
            rtbDesc.NavigateToString("<body bgcolor=#2e291f />");

            BlockInterface(false);
            ToggleItemActionBlocks();
        }

        /// <summary>
        /// Finds the grid that holds an item. For a Rectangle it is the parent grid. For a Canvas
        /// it is the parent grid, or the grid one level further up when the parent is named
        /// ImageGrid. Any other sender gives null.
        /// </summary>
        private Grid GetParentGrid(object sender)
        {
            if (sender is Rectangle) return (sender as Rectangle).Parent as Grid;
            if (sender is Canvas)
            {
                if (((sender as Canvas).Parent as Grid).Name == "ImageGrid")
                    return ((sender as Canvas).Parent as Grid).Parent as Grid;
                else
                    return (sender as Canvas).Parent as Grid;
            }                

            return null;
        }        

        private void DBItemMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from bubbling further up the element tree. A left
            // click selects the first canvas inside the first child grid of the clicked cell; any
            // other button only clears the selection.
            e.Handled = true;
            ClearSelection();
            if (e.ChangedButton == MouseButton.Left)
            {                
                SelectedItem = (sender as Grid).Children.OfType<Grid>().First().Children.OfType<Canvas>().First();
                DrawSelectionRect(SelectedItem);
                PrintSelectedItemDescription(true);                
            }
            ToggleItemActionBlocks();
        }

        /// <summary>
        /// Enables or disables the menus, the filter button and the suit controls together, while
        /// TopMenu is set enabled in both cases. The transfer-stash save button is only touched
        /// when game data loaded without failure. Every tab except the current one is toggled, so
        /// the user can't switch stash while holding an item.
        /// </summary>
        private void BlockInterface(bool block = true)
        {
            tbGameMenu.IsEnabled = !block;
            VaultActionMenuBlock.IsEnabled = !block;
            VaultActionMenuBlockBackupsControl.IsEnabled = !block;
            TopMenu.IsEnabled = true;
            butFilter.IsEnabled = !block;

			//SuitsStash
            dpSuitsList.IsEnabled = !block;
			butSuitSave.IsEnabled = !block;

            if (NTQVGameData != null && (!NTQVGameData.f_LoadDataFailure)) butSaveTransferStash.IsEnabled = !block;
            foreach (TabItem ti in StashesTabControl.Items) if (ti != StashesTabControl.SelectedItem) ti.IsEnabled = !block;
        }

        /// <summary>
        /// Handles both picking and placing. A left click with nothing selected picks the item
        /// whose Polygon was hit, a left click with a selection tries to place it, and a right
        /// click cancels. First, a selection in another grid, or in a grid whose name starts with
        /// "cse", is dropped.
        /// </summary>
        private void StashGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            tcFilter.SelectedIndex = 1;
            if (SelectedItem != null)
            {
                Grid GridWithItem = GetParentGrid(SelectedItem);
                if (GridWithItem != sender)
                    ClearSelection();
                if (GridWithItem.Name.StartsWith("cse"))
                    ClearSelection();
            }

            // If the transfer stash file changed on disk while archive actions are disabled,
            // ToggleVaultBackupOn(false) runs before the click is handled.
            if (NTQVGameData.CheckTransferStashFileDateTimeChanged() && VaultArchiveMenuBlock.IsEnabled == false)
            {
                ToggleVaultBackupOn(false);
            }

            if (e.ChangedButton == MouseButton.Left)
            {
                if (SelectedItem == null)
                {
                    // Only a hit on the item's Polygon counts, and the Polygon's parent Canvas is
                    // the item.
                    if (e.OriginalSource is Polygon)
                    {
                        SelectedItem = ((e.OriginalSource as Polygon).Parent as Canvas);
                        ActiveTransferStashGrid = GetParentGrid(SelectedItem);
                        // Lifts the item above its neighbours and sizes SelectedFrame to the
                        // item's cells. For example, a 2×3 item at column 4, row 1 gets a frame
                        // over columns 4–5 and rows 1–3, 2*cellSize wide and 3*cellSize tall.
                        SelectedItem.SetValue(Panel.ZIndexProperty, 10);
                        TQVaultData.Item LinkedNTQItem = GetLinkedNTQItem(SelectedItem);
                        SelectedFrame.SetValue(Grid.ColumnProperty, LinkedNTQItem.PositionX);
                        SelectedFrame.SetValue(Grid.RowProperty, LinkedNTQItem.PositionY);
                        SelectedFrame.SetValue(Grid.ColumnSpanProperty, LinkedNTQItem.Width);
                        SelectedFrame.SetValue(Grid.RowSpanProperty, LinkedNTQItem.Height);
                        SelectedFrame.Width = LinkedNTQItem.Width * cellSize;
                        SelectedFrame.Height = LinkedNTQItem.Height * cellSize;
                        SelectedFrame.Stroke = new SolidColorBrush(Colors.White);
                        ActiveTransferStashGrid.Children.Add(SelectedFrame);
                        DrawSelectionRect(SelectedItem);
                        PrintSelectedItemDescription(true);
                        // Locks the rest of the UI until the selection is cleared.
                        BlockInterface();                        
                    }
                }
                else
                {
                    // Placing is allowed only in grids named TransferStash... or SuitsStash...,
                    // and only while archive actions are disabled; otherwise the selection is
                    // dropped and the item snaps back. Because && binds tighter than ||, the two
                    // name checks form one term.
                    if (VaultArchiveMenuBlock.IsEnabled || !ActiveTransferStashGrid.Name.StartsWith("TransferStash") && !ActiveTransferStashGrid.Name.StartsWith("SuitsStash"))
                    {
                        ClearSelection();
                        return;
                    }
                    TQVaultData.Item LinkedNTQItem = GetLinkedNTQItem(SelectedItem);
                    // A red cursor frame, set by StashGrid_MouseMove, marks the spot as blocked,
                    // so the click is ignored and the selection kept. The check compares brush
                    // references.
                    if (CursorFrame.Stroke == SelectionRedStrokeBrush) return;
                    // In move mode the canvas already sits at the target cell, moved there by
                    // StashGrid_MouseMove; otherwise the target comes from CursorFrame. Either way
                    // the data item's position is updated before anything else.
                    if (selectionMoveItem) { LinkedNTQItem.PositionX = (int)SelectedItem.GetValue(Grid.ColumnProperty); LinkedNTQItem.PositionY = (int)SelectedItem.GetValue(Grid.RowProperty); }
                    else { LinkedNTQItem.PositionX = (int)CursorFrame.GetValue(Grid.ColumnProperty); LinkedNTQItem.PositionY = (int)CursorFrame.GetValue(Grid.RowProperty); }
                    SelectedItem.SetValue(Grid.ColumnProperty, LinkedNTQItem.PositionX);
                    SelectedItem.SetValue(Grid.RowProperty, LinkedNTQItem.PositionY);
                    SelectedItem.SetValue(Panel.ZIndexProperty, 0);                    
                    // If the first canvas at the new spot is another item, that item is picked
                    // next. The selection is cleared and a synthetic mouse-up with that item's
                    // Polygon as source is raised on this grid, re-entering this handler with
                    // nothing selected.
                    List<Canvas> exItems = TestSelectedItemCanPlace(LinkedNTQItem.PositionX, LinkedNTQItem.PositionY);
                    if (exItems != null && exItems[0] != SelectedItem)
                    {
                        ClearSelection();
                        (sender as Grid).RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, e.ChangedButton) { RoutedEvent = Mouse.MouseUpEvent, Source = exItems[0].Children.OfType<Polygon>().First() });
                    }
                    else
                        ClearSelection();
                }
            }
            else if (e.ChangedButton == MouseButton.Right)
            {                
                // A right click in a grid other than TransferStash..., or while archive actions
                // are enabled, just drops the selection.
                if (SelectedItem == null) return;
                if (VaultArchiveMenuBlock.IsEnabled || !ActiveTransferStashGrid.Name.StartsWith("TransferStash"))
                {
                    ClearSelection();
                    return;
                }
                // In move mode the right click is ignored unless the first canvas at the item's
                // stored cell is the item itself. Otherwise ClearSelection snaps the canvas back
                // to that stored cell.
                if (selectionMoveItem)
                {
                    TQVaultData.Item LinkedNTQItem = GetLinkedNTQItem(SelectedItem);
                    List<Canvas> exItems = TestSelectedItemCanPlace(LinkedNTQItem.PositionX, LinkedNTQItem.PositionY);
                    if (exItems[0] != SelectedItem) return;
                }
                ClearSelection();
            }
            ToggleItemActionBlocks();
        }

        private void StashGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Updates the preview only for the grid that holds the selection, and only while
            // archive actions are disabled. The frame starts red with Tag 1 and turns green when
            // placement looks allowed. In move mode that means fewer than two canvases under the
            // cursor; in the other mode it means the first canvas there is the selected item,
            // which also sets Tag to 0.
            if (SelectedItem == null) return;
            if (GetParentGrid(SelectedItem) != sender) return;
            if (VaultArchiveMenuBlock.IsEnabled) return;
            TQVaultData.Item LinkedNTQItem = GetLinkedNTQItem(SelectedItem);
            Point CellPoint = GetCursorCell();
            List<Canvas> exItems = GetItemsUnderCursor();
            if (exItems == null) return;            
            if (selectionMoveItem)
            {
                // Move mode drags the canvas itself, while the other mode leaves the canvas and
                // moves only CursorFrame.
                SelectedItem.SetValue(Grid.ColumnProperty, (int)CellPoint.X);
                SelectedItem.SetValue(Grid.RowProperty, (int)CellPoint.Y);
            }
            else
            {
                CursorFrame.SetValue(Grid.ColumnProperty, (int)CellPoint.X);
                CursorFrame.SetValue(Grid.RowProperty, (int)CellPoint.Y);
            }
            CursorFrame.Stroke = SelectionRedStrokeBrush;
            CursorFrame.Fill = SelectionRedBrush;
            CursorFrame.Tag = 1;
            if (selectionMoveItem && exItems.Count < 2)
            {                
                CursorFrame.Stroke = SelectionGreenStrokeBrush;
                CursorFrame.Fill = SelectionGreenBrush;
            }
            else if (!selectionMoveItem && exItems[0] == SelectedItem)
            {
                CursorFrame.Stroke = SelectionGreenStrokeBrush;
                CursorFrame.Fill = SelectionGreenBrush;
                CursorFrame.Tag = 0;
            }
        }

        /// <summary>
        /// Draws the highlight for itemCanvas, or only removes it when called with null.
        /// CursorFrame is detached first because a WPF element can have only one parent panel.
        /// </summary>
        private void DrawSelectionRect(Canvas itemCanvas = null)
        {
            if (CursorFrame.Parent != null) ((Panel)CursorFrame.Parent).Children.Remove(CursorFrame);
            if (itemCanvas != null)
            {
                Grid parentOfItem = GetParentGrid(itemCanvas);
                // Collection cells and the DBItemGrid get a thick red outline over a 3×3 cell
                // span, sized to the parent's actual size.
                if ((parentOfItem.Tag != null && parentOfItem.Tag.ToString() == "CollectionItem") || parentOfItem.Name == "DBItemGrid")
                {
                    CursorFrame.Stroke = SelectionRedStrokeBrush;
                    CursorFrame.StrokeThickness = 3;
                    CursorFrame.Fill = SelectionTransparentBrush;
                    CursorFrame.Width = parentOfItem.ActualWidth-1;
                    CursorFrame.Height = parentOfItem.ActualHeight;
                    CursorFrame.SetValue(Grid.ColumnProperty, 0);
                    CursorFrame.SetValue(Grid.RowProperty, 0);
                    CursorFrame.SetValue(Grid.ColumnSpanProperty, 3);
                    CursorFrame.SetValue(Grid.RowSpanProperty, 3);
                    parentOfItem.Children.Add(CursorFrame);                    
                }
                else
                {
                    itemCanvas.SetValue(Panel.ZIndexProperty, 10);
                    TQVaultData.Item LinkedNTQItem = GetLinkedNTQItem(itemCanvas);

                    // In move mode the frame rides inside the item canvas at 0.25 opacity and
                    // SelectedFrame is hidden. Otherwise it sits in ActiveTransferStashGrid over
                    // the item's cells at 0.5 opacity, so ActiveTransferStashGrid must be set
                    // first. The opacity changes apply to the shared brush objects, so every shape
                    // using them is affected.
                    if (selectionMoveItem)
                    {
                        SelectedFrame.Stroke = SelectionTransparentBrush;
                        CursorFrame.Fill = SelectionGreenBrush;
                        SelectionGreenBrush.Opacity = 0.25;
                        SelectionRedBrush.Opacity = 0.25;
                        CursorFrame.Width = LinkedNTQItem.Width * cellSize;
                        CursorFrame.Height = LinkedNTQItem.Height * cellSize;
                        itemCanvas.Children.Add(CursorFrame);
                    }
                    else
                    {
                        CursorFrame.Stroke = SelectionGreenStrokeBrush;
                        CursorFrame.StrokeThickness = 3;
                        CursorFrame.Fill = SelectionGreenBrush;
                        SelectionGreenBrush.Opacity = 0.5;
                        SelectionRedBrush.Opacity = 0.5;
                        CursorFrame.SetValue(Grid.ColumnProperty, LinkedNTQItem.PositionX);
                        CursorFrame.SetValue(Grid.RowProperty, LinkedNTQItem.PositionY);
                        CursorFrame.SetValue(Grid.ColumnSpanProperty, LinkedNTQItem.Width);
                        CursorFrame.SetValue(Grid.RowSpanProperty, LinkedNTQItem.Height);
                        CursorFrame.Width = LinkedNTQItem.Width * cellSize;
                        CursorFrame.Height = LinkedNTQItem.Height * cellSize;
                        ActiveTransferStashGrid.Children.Add(CursorFrame);
                    }
                }
            }
        }

        /// <summary>
        /// Describes item, or SelectedItem when item is null, in targetWebBrowser (rtbDesc by
        /// default). With printInLog it also rewrites lbLOG with the name, seed, quality, class,
        /// set, nonzero requirements, modifier id and named bonuses.
        /// </summary>
        private void PrintSelectedItemDescription(bool printInLog, Canvas item = null, WebBrowser targetWebBrowser = null)
        {
            if (item == null) item = SelectedItem;
            TQVaultData.Item LinkedNTQItem = GetLinkedNTQItem(item);
            string desc;
            if (printInLog)
            {
                lbLOG.Text = "";
                String cleanText = System.Text.RegularExpressions.Regex.Replace(LinkedNTQItem.Name, "(\u00FFc).", "");
                AddLogRowFunc(lbLOG, 0, "Item Name: {0}{1}", true, LinkedNTQItem.DBGridItemColor, cleanText);
                AddLogRowFunc(lbLOG, 0, "Seed: " + LinkedNTQItem.Seed.ToString(), true);               
                string itemQuality = LinkedNTQItem.D2_ItemStyle.ToString();
                AddLogRowFunc(lbLOG, 0, "Item Quality: " + itemQuality, true);                
                AddLogRowFunc(lbLOG, 0, "Item Type: " + LinkedNTQItem.ItemClass, true);
                if (LinkedNTQItem.SetName != "") AddLogRowFunc(lbLOG, 0, "Set: " + LinkedNTQItem.SetName, true);
                if (LinkedNTQItem.Requirements.LevelMin > 0) AddLogRowFunc(lbLOG, 0, "Required Level: " + LinkedNTQItem.Requirements.LevelMin.ToString(), true);
                if (LinkedNTQItem.Requirements.STR > 0) AddLogRowFunc(lbLOG, 0, "Required Strength: " + LinkedNTQItem.Requirements.STR.ToString(), true);
                if (LinkedNTQItem.Requirements.DEX > 0) AddLogRowFunc(lbLOG, 0, "Required Dexterity: " + LinkedNTQItem.Requirements.DEX.ToString(), true);
                if (LinkedNTQItem.Requirements.INT > 0) AddLogRowFunc(lbLOG, 0, "Required Energy: " + LinkedNTQItem.Requirements.INT.ToString(), true);
                AddLogRowFunc(lbLOG, 0, "Active Mods: " + LinkedNTQItem.ModifierId, true);
            }
            if (targetWebBrowser == null) targetWebBrowser = rtbDesc;
            // Diablo 2 data uses GetToolTipD2, whose second argument follows the debug checkbox;
            // other data uses GetToolTip.
            desc = TQVaultData.TQData.IsDiablo2 ? GetToolTipD2(item, chbDescDebug.IsChecked == true) : GetToolTip(item);            

            foreach (TQVaultData.NTQVIBonus bonus in LinkedNTQItem.Bonuses) if (printInLog && bonus.Name != "") AddLogRowFunc(lbLOG, 0, bonus.Name + ": " + bonus.Value, true);
            // The FOUND line is added only when DataContext is exactly TQVaultData.Item and a
            // picker name is set. A subclass fails the GetType comparison. The line uses the
            // Artifact style colour.
            if (item.DataContext != null && item.DataContext.GetType() == typeof(TQVaultData.Item))
                if (LinkedNTQItem.PickerName != null) { desc += "<hr />"; desc += string.Format("<font color={0}>FOUND: {1} ({2})</font><br>", TQVaultData.Database.HtmlColor(TQVaultData.Item.GetColor(TQVaultData.ItemStyle.Artifact, false)), LinkedNTQItem.PickerName, LinkedNTQItem.PickTime); }

            targetWebBrowser.NavigateToString(desc);
        }

        /// <summary>
        /// Turns a System.Drawing.Bitmap into a WPF BitmapImage by saving it as BMP into a memory
        /// stream. MakeTransparent changes the passed bitmap itself, turning every opaque black
        /// pixel transparent.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage ConvertBitmap2ImageSource1(object value)
        {
            ((System.Drawing.Bitmap)value).MakeTransparent(System.Drawing.Color.FromArgb(255, 0, 0, 0));
            MemoryStream memory = new MemoryStream();
            ((System.Drawing.Bitmap)value).Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
            System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();
            // Save leaves the stream positioned at its end, so rewinding lets BitmapImage read
            // from the start.
            memory.Seek(0, SeekOrigin.Begin);
            bitmapImage.StreamSource = memory;
            bitmapImage.EndInit();
            return bitmapImage;
        }
     }
}
