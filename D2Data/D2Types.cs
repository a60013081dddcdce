using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace D2Data
{
    public enum D2_ItemQuality { Low = 1, Normal = 2, Superior = 3, Magic = 4, SetItem = 5, Rare = 6, Unique = 7, Craft = 8 }

    // Поле "parent" предмета (3 бита); лежащие в инвентаре, кубе и тайнике имеют 0
    public enum ItemLocation { Stored = 0, StoredInInventory = 0, Equipped = 1, Belt = 2, Cursor = 4, Socketed = 6 }

    public enum StorageType { Unknown = 0, Inventory = 1, Cube = 4, Stash = 5 }

    public enum EquipmentLocation { None = 0, Head, Neck, Torso, RightHand, LeftHand, RightRing, LeftRing, Belt, Feet, Gloves, RightHandSwitch, LeftHandSwitch }

    public enum CharacterClass { Amazon = 0, Sorceress, Necromancer, Paladin, Barbarian, Druid, Assassin }

    public delegate void DelegateAddLogRow(TextBlock tb, int status, string mformat, bool wrap = true, params object[] mparams);

    // Свойство предмета: id из ItemStatCost, значение и параметры
    public class D2_ItemStatInfo
    {
        public int id;
        public int order;
        public int Min, Max;
        public List<int> Values = new List<int>();

        public D2MinMax MinMax
        {
            get { return new D2MinMax { Min = Min, Max = Max }; }
        }

        public string ToString(bool isGroup, bool onlyTemplate)
        {
            var row = D2Database.DB.GetRow("ITEMSTATCOST", id.ToString());
            string template = D2Database.DB.GetFriendlyName(int.Parse(row[Min < 0 ? "descstrneg" : "descstrpos"]));
            return D2Database.DescString(template, int.Parse(row["descfunc"]), int.Parse(row["descval"]), this, isGroup, onlyTemplate);
        }
    }

    // Значение свойства как текст ("5" или "3-7"); формат вида {0:+0;-0;0} применяется к числам
    public struct D2MinMax : IFormattable
    {
        public int Min, Max;

        public static implicit operator string(D2MinMax m) { return m.ToString(); }

        public override string ToString() { return ToString(null, null); }

        public string ToString(string format, IFormatProvider provider)
        {
            return Min == Max ? Min.ToString(format, provider) : Min.ToString(format, provider) + "-" + Max;
        }
    }
}
