/*
 * Loads an interface language from a key=text file and applies it. Keys are routed by prefix into
 * group titles, tab titles, load messages or plain texts. Plain texts are then pushed onto window
 * elements found by name. The properties and lookup methods return the key itself when no text is
 * loaded, so a missing translation shows the key instead of failing. A later Load overwrites
 * matching keys but keeps keys the new file lacks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace miderix
{
    /// <summary>
    /// Язык интерфейса: файл Localization\{язык}.txt, строки ключ=текст.
    /// tagItem_X - названия групп коллекций (X: тип/редкость предмета), tagTab_X - вкладки коллекций,
    /// tagLoad_X - сообщения загрузки, остальные ключи - свойства этого класса или имена элементов окна
    /// </summary>
    public class CTranslation
    {
        private MainWindow _window;
        private Dictionary<string, string> _texts = new Dictionary<string, string>();
        private Dictionary<string, string> _collectionTabTitles = new Dictionary<string, string>();
        public Dictionary<string, string> CollectionPanTitles = new Dictionary<string, string>();
        public Dictionary<string, string> LoadGameDataMessage = new Dictionary<string, string>();

        public CTranslation(MainWindow w)
        {
            _window = w;
        }

        public void Load(string language)
        {
            // Takes the first file in the Localization folder whose name is the language plus any
            // extension. If no such file exists, First throws.
            foreach (string line in File.ReadAllLines(Directory.GetFiles("Localization", language + ".*").First()))
            {
                int i = line.IndexOf('=');
                // Lines without '=', or with '=' as the first character (an empty key), are
                // skipped.
                if (i <= 0) continue;
                string key = line.Substring(0, i).Trim();
                // Only the first '=' splits the line, so later ones belong to the text. The text
                // is not trimmed, so spaces after '=' stay part of it.
                string text = line.Substring(i + 1);
                // Group and tab keys are stored upper-cased after the prefix so lookups ignore
                // case; for example, tagItem_Rare is stored under RARE. Load-message keys keep
                // their case.
                if (key.StartsWith("tagItem_")) CollectionPanTitles[key.Substring(8).ToUpperInvariant()] = text;
                else if (key.StartsWith("tagTab_")) _collectionTabTitles[key.Substring(7).ToUpperInvariant()] = text;
                else if (key.StartsWith("tagLoad_")) LoadGameDataMessage[key.Substring(8)] = text;
                else _texts[key] = text;
            }
            // The main window is localized right after the file is read.
            Localize(_window);
        }

        /// <summary>
        /// тексты элементов окна по их именам
        /// </summary>
        private void Localize(FrameworkElement w)
        {
            foreach (var t in _texts)
            {
                var el = w.FindName(t.Key);
                // HeaderedContentControl is tested first because it also derives from
                // ContentControl. A key that matches no element, or matches some other element
                // type, is ignored.
                if (el is HeaderedContentControl) (el as HeaderedContentControl).Header = t.Value;
                else if (el is ContentControl) (el as ContentControl).Content = t.Value;
                else if (el is TextBlock) (el as TextBlock).Text = t.Value;
            }
        }

        /// <summary>
        /// CallerMemberName makes each property's own name the key, so Button_ShowMap looks up
        /// "Button_ShowMap".
        /// </summary>
        private string T([CallerMemberName] string key = null)
        {
            return _texts.TryGetValue(key, out string s) ? s : key;
        }

        public string Button_ToggleRemoteDBText => T();
        public string Button_ToggleLocalDBText => T();
        public string TextBoxTQDBFileNotFoundText => T();
        public string Button_FilterSelectAttributeText => T();
        public string Button_GDSFilterAdd => T();
        public string ButtonSaveToCollectionFileText => T();
        public string D2_Sockets => T();
        public string QuestTVActHeader => T();
        public string Button_ShowMap => T();
        public string ShrineObjectiveExterminate => T();
        public string ShrineObjectiveTribute => T();

        public string CollectionPanTitle(string key)
        {
            // The key is upper-cased to match how Load stored it. The key is returned unchanged
            // when it is absent.
            return CollectionPanTitles.TryGetValue(key.ToUpperInvariant(), out string s) ? s : key;
        }

        public string CollectionTabTitle(string key)
        {
            return _collectionTabTitles.TryGetValue(key.ToUpperInvariant(), out string s) ? s : key;
        }

        public void LocalizeScanServersWindow(SelectRemoteDBHostWindow w)
        {
            // The title has its own key. The window's named elements are then filled from the same
            // plain texts as the main window.
            w.Title = T("ScanServersWindowTitle");
            Localize(w);
        }
    }
}
