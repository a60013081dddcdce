/*
 * Applies NTQVContext's migrations to a new SQLite file, checks that both migrations are recorded,
 * and then reads column names of two tables through a separate SQLite connection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DBModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Xunit;

// Database.DB, D2Database.DB and TQData's flags are static: the test classes run one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace miderix.Tests
{
    public class DBModelTests
    {
        [Fact]
        public void MigrateCreatesSchemaAndRecordsBothMigrations()
        {
            // A random name under the temp folder gives each run a new, empty database.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
            var options = new DbContextOptionsBuilder<NTQVContext>().UseSqlite("Data Source=" + file)
                // EF Core 10 (the test runtime) checks the snapshot against the model; EF Core 3.1 does not
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)).Options;
            using (var context = new NTQVContext(options))
            {
                // Migrate creates the file and applies every pending migration in order.
                context.Database.Migrate();
                Assert.Equal(new[] { "20190523181531_InitialCreate", "20190524181101_PlusDump" },
                    context.Database.GetAppliedMigrations().ToArray());
            }
            // Opened after the context is disposed, so the check sees what Migrate wrote to disk.
            using (var conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                Assert.Contains("dump", Columns(conn, "tItems"));
                Assert.Contains("name", Columns(conn, "tItems"));
                Assert.Contains("item", Columns(conn, "tBonuses"));
            }
        }

        static List<string> Columns(SqliteConnection conn, string table)
        {
            var result = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + table + ")";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        result.Add(reader.GetString(1));
            }
            return result;
        }
    }
}
