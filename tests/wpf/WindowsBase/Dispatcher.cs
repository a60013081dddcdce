// Test-only stand-in for WPF's WindowsBase.dll (see WindowsBase.csproj): the dispatcher that DBHelper logs to the window
// through; it runs nothing.
namespace System.Windows.Threading
{
    public class DispatcherObject
    {
        /// <summary>
        /// A new dispatcher on every access.
        /// </summary>
        public Dispatcher Dispatcher { get { return new Dispatcher(); } }
    }

    public sealed class Dispatcher
    {
        /// <summary>
        /// Drops the delegate and returns null, so posted work never runs.
        /// </summary>
        public DispatcherOperation BeginInvoke(Delegate method, params object[] args) { return null; }
    }

    public sealed class DispatcherOperation
    {
    }
}

namespace System.Windows
{
    public class DependencyObject : Threading.DispatcherObject
    {
    }
}
