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
}
