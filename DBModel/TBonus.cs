using Microsoft.EntityFrameworkCore;

namespace DBModel
{
    public class TBonus
    {
        public long Id { get; set; }
        public long ItemId { get; set; }
        public string Name { get; set; }
        public string Var { get; set; }
        public string Value { get; set; }

        [System.Runtime.Serialization.IgnoreDataMember]
        public virtual TItem Item { get; set; }
    }
}
