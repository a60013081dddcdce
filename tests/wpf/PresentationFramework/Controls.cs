// Test-only stand-in for WPF's PresentationFramework.dll (see ../PresentationCore/PresentationCore.csproj):
// GameData's constructor names these controls (null in the tests).
namespace System.Windows.Controls
{
    public class TextBlock
    {
    }

    public class Label
    {
    }

    public class Button
    {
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
