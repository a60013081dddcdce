namespace TQVaultData
{
    // only `using static TQVaultData.D2DBMPQ;` names it (MainWindow.FilterTreeAndTools.cs)
    public static class D2DBMPQ
    {
    }
}
