// Test-only stand-in for WPF's PresentationFramework.dll (see ../PresentationCore/PresentationCore.csproj):
// GameData's constructor names these controls (null in the tests).
namespace System.Windows.Controls
{
    public class TextBlock
    {
    }

    // DBHelper's count thread gets its two labels as UIElements
    public class Label : UIElement
    {
    }

    public class Button
    {
    }

    // the collections tab control: DBHelper's count thread posts its labels through its dispatcher
    public class TabControl
    {
    }

    // the window's text boxes: the loot table page prints into one, the D2 loot calculator reads its magic find from one
    public class TextBox : Primitives.TextBoxBase
    {
        public string Text { get; set; } = "";
    }
}

namespace System.Windows.Controls.Primitives
{
    public class TextBoxBase
    {
        /// <summary>
        /// The cast throws for any subclass other than TextBox.
        /// </summary>
        public void AppendText(string textData) { ((TextBox)this).Text += textData; }
    }
}

// MainWindow's base and interface (AppTests.WithDispatcher makes a window for DBHelper)
namespace System.Windows
{
    public class Window
    {
    }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}
