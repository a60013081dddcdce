/*
 * Named entity whose Items are one string column rather than a relation.
 */
using Microsoft.EntityFrameworkCore;

namespace DBModel
{
    public class TSuit
    {
        public TSuit()
        {
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Items { get; set; }
    }
}
