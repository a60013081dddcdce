namespace TQVaultData
{
    // Персонаж в списках выбора: файл сохранения и имя (в ComboBox показывается Name)
    public class CharacterDescInfo
    {
        public string File { get; set; }
        public string Name { get; set; }

        public CharacterDescInfo(string file, string name)
        {
            File = file;
            Name = name;
        }

        /// <summary>
        /// List controls display Name through this, and a null Name gives null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
