/*
 * Two click handlers of the main window. The first writes the export text box's contents to a file
 * named by the bracketed part of the clicked button's caption, in a subfolder chosen by keywords
 * in that name. The second shows the modal dialog and passes its progress controls to dbHelper,
 * which deletes enhanced duplicates.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Window = System.Windows.Window;
using Clipboard = System.Windows.Clipboard;
using Microsoft.CSharp.RuntimeBinder;
using System.Dynamic;
using System.Data.SQLite;
using Microsoft.EntityFrameworkCore;

namespace miderix
{
    public partial class MainWindow : Window
    {
        private void butSave2CollectionFile_Click(object sender, RoutedEventArgs e)
        {
            var fn = (sender as Button).Content.ToString();
            // Takes the first bracketed part of the caption, so a caption such as "Save
            // [Sets.txt]" gives "[Sets.txt]".
            fn = Regex.Match(fn, @"\[[^\]]*\]").Groups[0].Value;
            fn = fn.Replace("[", String.Empty).Replace("]", String.Empty);
            // The checks run in order, so a name containing both "Sets" and "Collection" goes to
            // Filters. A name matching none stays relative to the working directory.
            if (fn.IndexOf("Sets") >=0) fn = Path.Combine("Filters", fn);
            else if (fn.IndexOf("Collection") >=0) fn = Path.Combine("Collections", fn);
            else if (fn.IndexOf("backsearch") >=0 || fn.IndexOf("MQuests") >=0) fn = Path.Combine("Mentor", fn);
            using var sw = new StreamWriter(fn);
            sw.WriteLine(tbAttrExport.Text);
            sw.Close();
        }

        private void butClearEnhancements_Click(object sender, RoutedEventArgs e) {
            ModalDialog.Visibility = Visibility.Visible;
            lModalMessage.Content = "Обновление записей БД";
            // The dialog is made visible before the call, and its label, progress bar and the
            // dialog itself are handed to the helper.
            dbHelper.DeleteEnhancedDuplicates(lModalProgressMessage, pbModalProgress, ModalDialog);
        }
    }
}
