/*
 * Lets Entity Framework Core design-time tools build an NTQVContext backed by a SQLite file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace DBModel
{
    public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<NTQVContext>
    {
        public NTQVContext CreateDbContext(string[] args)
        {
            DbContextOptionsBuilder<NTQVContext> builder = new DbContextOptionsBuilder<NTQVContext>();
            // The relative file name resolves against the tool's working directory, and args are
            // ignored.
            string conn = @"Data Source =" + "miderix3.db";
            builder.UseSqlite(conn);
            return new NTQVContext(builder.Options);
        }
    }
}
