/*
 * Mutable record for one stat in a group, built with its total, equality flag, description
 * template, nullable function and value numbers, and stat info.
 */
namespace D2Data {
    public class D2_GroupStat {
        public D2_ItemStatInfo StatInfo;
        public int Total = 0;
        public bool MustBeEqual = false;
        /// <summary>
        /// The constructor never sets Count, Value or Strings, so they keep these defaults.
        /// </summary>
        public int Count = 0;
        public string Value = "";
        public string Strings = "";
        public string Desc = "";
        public int? DescFunc = 0;
        public int? DescVal = 0;
        public D2_GroupStat(int total, bool mustBeEqual, string descTemplate, int? descfunc, int? descval, D2_ItemStatInfo statinfo) {
            Total = total;
            MustBeEqual = mustBeEqual;
            Desc = descTemplate;
            DescFunc = descfunc;
            DescVal = descval;
            StatInfo = statinfo;
        }
    }
}
