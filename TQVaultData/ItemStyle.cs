/*
 * Enumerates item styles with implicit values from Broken = 0 to Runeword = 18, so any stored or
 * compared number depends on member order.
 */
namespace TQVaultData
{
    // стиль (редкость) предмета; RARE/EPIC/LEGENDARY - отдельные значения, не синонимы
    public enum ItemStyle
    {
        Broken,
        Mundane,
        Common,
        Rare,
        Epic,
        Legendary,
        Quest,
        Relic,
        Potion,
        Scroll,
        Parchment,
        Formulae,
        Artifact,
        Normal,
        RARE,
        EPIC,
        LEGENDARY,
        Red,
        Runeword
    }
}
