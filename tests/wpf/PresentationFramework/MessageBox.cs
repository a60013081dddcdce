// Test-only stand-in for WPF's PresentationFramework.dll (see ../PresentationCore/PresentationCore.csproj).
namespace System.Windows
{
    public enum MessageBoxResult { None = 0 }

    public sealed class MessageBox
    {
        /// <summary>
        /// Throws with the text, so reaching a message box fails the test.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText) { throw new NotSupportedException(messageBoxText); }
    }
}
