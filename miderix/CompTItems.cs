using System.Collections.Generic;

namespace miderix
{
    /// <summary>
    /// порядок найденных предметов: по имени, затем по уровню
    /// </summary>
    public class CompTItems<T> : IComparer<T> where T : DBModel.TItem
    {
        /// <summary>
        /// Names compare case-insensitively in the current culture. Equal names fall back to
        /// required level, lowest first.
        /// </summary>
        public int Compare(T x, T y)
        {
            int c = string.Compare(x.Name, y.Name, System.StringComparison.CurrentCultureIgnoreCase);
            return c != 0 ? c : x.ReqLvl.CompareTo(y.ReqLvl);
        }
    }
}
