namespace TQVaultData
{
    // цвета текста игры (буквы {^X}) + golden и Magic
    public enum TQColor
    {
        Aqua,
        Blue,
        LightCyan,
        DarkGray,
        Fuschia,
        Green,
        Indigo,
        Khaki,
        YellowGreen,
        Maroon,
        Orange,
        Purple,
        Red,
        Silver,
        Turquoise,
        White,
        Yellow,
        /// <summary>
        /// golden and Magic follow the text colors; adding members before them changes their
        /// values.
        /// </summary>
        golden,
        Magic
    }
}
