// Test-only stand-in for WPF's System.Xaml.dll (see ../PresentationCore/PresentationCore.csproj): MainWindow implements it.
namespace System.Windows.Markup
{
    public interface IComponentConnector
    {
        void Connect(int connectionId, object target);
        void InitializeComponent();
    }
}
