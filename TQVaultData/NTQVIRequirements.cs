/*
 * Holds an item's allowed level range and the strength, dexterity and intelligence it requires.
 */
namespace TQVaultData
{
    // требования предмета (передаётся по WCF)
    public class NTQVIRequirements
    {
        public int LevelMin { get; set; }
        public int LevelMax { get; set; }
        public int STR { get; set; }
        public int DEX { get; set; }
        public int INT { get; set; }
    }
}
