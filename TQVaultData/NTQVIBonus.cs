namespace TQVaultData
{
    // бонус предмета: атрибут, его переменная и значение
    public class NTQVIBonus
    {
        public string Name { get; set; }
        public string Var { get; set; }
        /// <summary>
        /// Kept as text, so numeric values must be parsed before any arithmetic.
        /// </summary>
        public string Value { get; set; }
    }
}
