using System;
using System.IO;
using System.Linq;
using DBModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Xunit;

namespace miderix.Tests
{
    public class AppDataTests
    {
        // the app's data files, in the source tree
        static string AppFile(string name)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "003_miderix", "src", name)))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "003_miderix", "src", name);
        }

        [Fact]
        public void InitiateDBGivesTheSchemaTheModelUses()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
            using (var conn = new SqliteConnection("Data Source=" + file))
            using (var cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = File.ReadAllText(AppFile("InitiateDB.sql"));
                cmd.ExecuteNonQuery();
            }
            var options = new DbContextOptionsBuilder<NTQVContext>().UseSqlite("Data Source=" + file)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)).Options;
            using (var db = new NTQVContext(options))
            {
                Assert.Empty(db.Database.GetPendingMigrations());
                var item = new TItem { Name = "Axe", SetName = "", BaseItemId = "records/axe.dbr", Seed = 7, Dump = new byte[] { 1, 2 },
                    Relic2Id = "r2", Relic2BonusId = "b2", Var2 = 3, DLC = "gdx1" };
                item.Bonuses.Add(new TBonus { Name = "offensiveFire", Var = "1", Value = "5" });
                db.TItems.Add(item);
                db.TSuits.Add(new TSuit { Name = "suit", Items = "{}" });
                db.SaveChanges();
            }
            using (var db = new NTQVContext(options))
            {
                var item = db.TItems.Include(i => i.Bonuses).Single();
                Assert.Equal(new byte[] { 1, 2 }, item.Dump);
                Assert.Equal(3, item.Var2);
                Assert.Equal("gdx1", item.DLC);
                Assert.Equal("1", item.Bonuses.Single().Var);
                db.TItems.Remove(item);
                db.SaveChanges();
                Assert.Equal(0, db.TBonuses.Count());
                Assert.Equal("suit", db.TSuits.Single().Name);
            }
        }
    }
}
