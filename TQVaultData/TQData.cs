/*
 * Static settings shared by the whole program: the selected game flags, install paths, whether the
 * expansion is present, and the map name, which defaults to "main".
 */
namespace TQVaultData
{
    public static class TQData
    {
        public static bool IsDiablo2 { get; set; }
        public static bool IsGrimDawn { get; set; }
        public static string TQPath { get; set; }
        public static string ImmortalThronePath { get; set; }
        public static bool IsITInstalled { get; set; }
        public static string MapName { get; set; } = "main";
    }
}
