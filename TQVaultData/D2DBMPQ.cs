namespace TQVaultData
{
    // only `using static TQVaultData.D2DBMPQ;` names it (MainWindow.3.xaml.cs)
    public static class D2DBMPQ
    {
    }
}
