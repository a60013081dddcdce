using System.Windows;

namespace miderix
{
    public partial class App : Application
    {
    }
}
