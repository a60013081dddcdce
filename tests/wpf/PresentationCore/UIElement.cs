// Test-only stand-in for WPF's PresentationCore.dll (see PresentationCore.csproj).
namespace System.Windows
{
    /// <summary>
    /// Empty; exists so Label can derive from it.
    /// </summary>
    public class UIElement
    {
    }
}
