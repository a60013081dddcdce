namespace miderix
{
    /// <summary>
    /// предмет коллекции при выгрузке: имя, уровень, дополнение (по файлу .arz)
    /// </summary>
    public class TCItemDesc
    {
        public string Name { get; set; }
        public int Lvl { get; set; }
        public string DLC { get; set; }
        public string OrderString { get; set; }
        public TCItemDesc(string name, int lvl, string arzFile)
        {
            Name = name;
            Lvl = lvl;
            // A null file name or "DATABASE" in any case is the base game, so DLC is left empty.
            DLC = arzFile == null || arzFile.ToUpperInvariant() == "DATABASE" ? "" : arzFile;
            // The zero-padded level sorts as text in level order, so level 7 "Axe" gives "007
            // Axe". Levels over 999 get four digits and break that order.
            OrderString = lvl.ToString("D3") + " " + name;
        }
    }
}
