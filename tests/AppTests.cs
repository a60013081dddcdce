/*
 * Tests the app's database, collection, loot-table, grabber and D2 logic without showing its
 * window. Objects are made with RuntimeHelpers.GetUninitializedObject, so no constructor runs, and
 * only the private fields the tested method reads are filled, by reflection (Field) or by a
 * compiled assignment (Set). NewDB builds a temporary SQLite file from InitiateDB.sql and points a
 * DBHelper at it. Tests seed that file through NTQVContext and read it back through DBHelper. Code
 * that reaches the window's dispatcher runs in a second copy of the app (WpfContext), so its
 * objects are handled only through reflection and delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using DBModel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using TQVaultData;
using Xunit;

namespace miderix.Tests
{
    // The app's logic under the window. DBHelper's constructor reads the window's controls, so DBHelper is made without it,
    // with the one field the calls below need, and opens its database as the app does (ChangeDB).
    public class AppTests
    {
        // the app's data files, in the source tree
        static string AppFile(string name)
        {
            // Walks up from the test output folder until a parent holds miderix/name; if no parent
            // holds it, dir becomes null and the loop throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "miderix", name)))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "miderix", name);
        }

        static object Field(object o, string name, object value = null)
        {
            // A missing field name gives null here, so the next lines throw a
            // NullReferenceException instead of skipping it.
            var f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // A null value means read only, so this helper can never set a field to null; it
            // returns the field's value after any write.
            if (value != null) f.SetValue(o, value);
            return f.GetValue(o);
        }

        // a new item database, made from InitiateDB.sql as DB_Create makes it
        internal static DBHelper NewDB(out string file)
        {
            // Each call gets a fresh random file, so tests never share rows.
            file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
            using (var conn = new SqliteConnection("Data Source=" + file))
            using (var cmd = conn.CreateCommand())
            {
                conn.Open();
                // The whole script runs as one command, creating the schema that the migrations
                // check below expects to match.
                cmd.CommandText = File.ReadAllText(AppFile("InitiateDB.sql"));
                cmd.ExecuteNonQuery();
            }
            // Skipping the constructor leaves every field unset; only the queue and what ChangeDB
            // sets are filled.
            var h = (DBHelper)RuntimeHelpers.GetUninitializedObject(typeof(DBHelper));
            // AddItem and DeleteItem only put work on this queue, so it must exist before those
            // calls.
            Field(h, "_queue", new Queue<NTQVQueueItem>());
            h.ChangeDB(file);
            return h;
        }

        /// <summary>
        /// A copy of the queue's contents, taken at the time of the call.
        /// </summary>
        internal static List<NTQVQueueItem> Queued(DBHelper h) => ((Queue<NTQVQueueItem>)Field(h, "_queue")).ToList();

        [Fact]
        public void ItemDB_FromInitiateDB_ItemsAddedFilteredAndDeleted()
        {
            var h = NewDB(out string file);
            // The app's model and the script's schema are compared below by GetPendingMigrations,
            // not by this warning, so the warning is turned off.
            var options = new DbContextOptionsBuilder<NTQVContext>().UseSqlite("Data Source=" + file)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)).Options;
            // DBHelperFunc stores the queue this way (it logs to the window on every step, so it cannot run here)
            using (var db = new NTQVContext(options))
            {
                // An empty list means the tables made by InitiateDB.sql need no migration for the
                // current model.
                Assert.Empty(db.Database.GetPendingMigrations());
                var item = new TItem { Name = "Axe", SetName = "", BaseItemId = "records/axe.dbr", Seed = 7, Rarity = "Epic", Dump = new byte[] { 1, 2 },
                    Relic2Id = "r2", Relic2BonusId = "b2", Var2 = 3, DLC = "gdx1" };
                item.Bonuses.Add(new TBonus { Name = "offensiveFire", Var = "1", Value = "5" });
                db.TItems.Add(item);
                db.TItems.Add(new TItem { Name = "Cap", SetName = "", BaseItemId = "records/cap.dbr", Seed = 8, Rarity = "Common" });
                db.TSuits.Add(new TSuit { Name = "suit", Items = "{}" });
                db.SaveChanges();
            }

            // Both rows written through the context are visible to DBHelper, which opened the same
            // file.
            Assert.Equal(2, h.ItemsCount());
            var epic = h.Items(i => i.Rarity == "Epic").Single();
            Assert.Equal(new byte[] { 1, 2 }, epic.Dump);
            Assert.Equal(("gdx1", 3L), (epic.DLC, epic.Var2.Value));
            // The filter is given as text; only the Cap (Seed 8) passes Seed > 7, so the count is
            // 1.
            Assert.Equal(1, h.ItemsCountExStr("item.Seed > 7"));
            Assert.Equal("suit", h.Suits().Single().Name);
            // Adding and deleting only enqueue work, action 1 then -1, and leave the table
            // unchanged.
            h.AddItem(epic);
            h.DeleteItem(epic);
            Assert.Equal(new[] { 1, -1 }, Queued(h).Select(q => q.action));

            using (var db = new NTQVContext(options))
            {
                // Loading the bonuses with Include lets EF delete them with the item, leaving
                // TBonuses empty.
                db.TItems.Remove(db.TItems.Include(i => i.Bonuses).Single(i => i.Seed == 7));
                db.SaveChanges();
                Assert.Equal(0, db.TBonuses.Count());
            }
            // Only the Cap is left after the epic axe is removed.
            Assert.Equal("records/cap.dbr", h.Items().Single().BaseItemId);
        }

        // DBHelper.FilterItems logs to the window through its dispatcher, which .NET 10's WindowsBase lacks: the app is loaded
        // once more, beside a WindowsBase stand-in (tests/wpf/WindowsBase) whose dispatcher runs nothing
        class WpfContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name) =>
                name.Name == "WindowsBase" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "wpf", "WindowsBase.dll"))
                : name.Name == "miderix" ? LoadFromAssemblyPath(typeof(DBHelper).Assembly.Location) : null;
        }

        // the window (no control made) in a copy of the app of its own
        internal static object NewWindow() =>
            RuntimeHelpers.GetUninitializedObject(new WpfContext().LoadFromAssemblyName(new AssemblyName("miderix")).GetType("miderix.MainWindow"));

        // a method as a delegate, and a field set by compiled code: reflection's Invoke and SetValue would first run the window's
        // static fields, whose WPF property registration has no stand-in here
        internal static T Method<T>(object o, string name) where T : Delegate =>
            (T)o.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                typeof(T).GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray(), null).CreateDelegate(typeof(T), o);

        /// <summary>
        /// The field is assigned through a lambda built and compiled for the object's own runtime
        /// type, then run once on o.
        /// </summary>
        internal static void Set(object o, string name, object value)
        {
            var target = System.Linq.Expressions.Expression.Parameter(typeof(object));
            var field = System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Convert(target, o.GetType()), name);
            System.Linq.Expressions.Expression.Lambda<Action<object>>(System.Linq.Expressions.Expression.Assign(field, System.Linq.Expressions.Expression.Constant(value)), target).Compile()(o);
        }

        static object WithDispatcher(string file)
        {
            var window = NewWindow();
            // DBHelper is taken from the second copy of the app, so the window it holds matches
            // its field type.
            var h = RuntimeHelpers.GetUninitializedObject(window.GetType().Assembly.GetType("miderix.DBHelper"));
            Field(h, "_window", window);
            // These are the controls and the pause event that FilterItems and the count thread
            // touch; the null logger keeps logging silent.
            Field(h, "_collectionCalcQueueSpeed", new System.Windows.Controls.Label());
            Field(h, "_collectionWaitButton", new System.Windows.Controls.Button());
            Field(h, "_threadRedrawCollectionWaitEvent", new System.Threading.ManualResetEvent(false));
            Field(h, "_logger", NLog.LogManager.CreateNullLogger());
            // ChangeDB is called by reflection because this DBHelper type is not the test
            // assembly's DBHelper.
            h.GetType().GetMethod("ChangeDB").Invoke(h, new object[] { file });
            return h;
        }

        [Fact]
        public void DBFilter_RequirementEqualToTheCharacters_AndDecimalBonus_UnderDotCulture()
        {
            NewDB(out string file);
            using (var db = new NTQVContext(new DbContextOptionsBuilder<NTQVContext>().UseSqlite("Data Source=" + file).Options))
            {
                // Required strength is 20, 21 and 10, against a strength bonus of 12.5, 14 and
                // 13.5.
                foreach (var (name, str, value) in new[] { ("Helm", 20L, "12.5"), ("Cap", 21L, "14"), ("Hood", 10L, "13.5") })
                {
                    var item = new TItem { Name = name, SetName = "", BaseItemId = name, Rarity = "Epic", Type = "Head", ReqStr = str };
                    item.Bonuses.Add(new TBonus { Name = "characterStrength", Value = value });
                    db.TItems.Add(item);
                }
                db.SaveChanges();
            }
            var h = WithDispatcher(file);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The bonus values are written with a dot, so the current culture is set to one whose
            // decimal separator is a dot while the filter parses them.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            try
            {
                // The filter keeps items whose characterStrength bonus is at least min and whose
                // requirements fit a character with 20 strength, up to level 100.
                Func<string, IEnumerable<string>> filter = min => ((List<TItem>)h.GetType().GetMethod("FilterItems").Invoke(h, new object[] { "",
                    new Dictionary<string, string> { { "characterStrength", min } }, null, 1,
                    new NTQVIRequirements { LevelMax = 100, STR = 20 }, "", "", "" })).Select(i => i.Name);

                // The Cap needs 21 strength and is dropped; the Helm needs exactly 20 and is kept,
                // and its bonus of 12.5 equals the minimum.
                Assert.Equal(new[] { "Helm", "Hood" }, filter("12.5"));
                // With a minimum of 13, the Helm's 12.5 fails and only the Hood's 13.5 passes.
                Assert.Equal(new[] { "Hood" }, filter("13"));
            }
            finally
            {
                // The culture is restored even when an assertion fails, so later tests in the same
                // thread are not affected.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        // the collection files shipped in Collections\ (the app's output): one group a collection tab, named by the tab's tag
        [Fact]
        public void Collections_ShippedFiles_GiveEveryTabItsGroup()
        {
            NewDB(out string file);
            // TQ and GD are checked against the same seven tab tags.
            string[] tqgd = { "Weapon-Epic", "Weapon-Legendary", "Armor-Epic", "Armor-Legendary", "Jewelry-Epic", "Jewelry-Legendary", "Artifacts/Formulas/Components-Legendary" };
            foreach (var (game, tags) in new[] { ("TQ", tqgd), ("GD", tqgd),
                ("D2", new[] { "Weapon-Unique", "Weapon-SetItem", "Armor-Unique", "Armor-SetItem", "Misc-Unique", "Misc-SetItem" }) })
            {
                // Each game gets a new helper, so groups from the previous game do not remain in
                // ItemCollection.
                var h = WithDispatcher(file);
                Field(h, "_gameName", game);
                // An empty collection document and an empty formula list, so that
                // PrepareCollections builds its groups from the shipped files for _gameName.
                Field(h, "CollectionXML", System.Xml.Linq.XDocument.Parse("<Root/>"));
                Field(h, "FormulasCollection1", new Dictionary<string, Dictionary<string, string>>());
                var collection = (Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, object>>>>)
                    Field(h, "ItemCollection", new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, object>>>>());
                h.GetType().GetMethod("PrepareCollections", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h, null);

                // Each tab gets one group, plus the SETS and FORMULAS groups; the keys are sorted
                // because the dictionary order is not compared.
                Assert.Equal(tags.Concat(new[] { "SETS", "FORMULAS" }).OrderBy(t => t), collection.Keys.OrderBy(t => t));
                // The first tab has a summary entry under two empty keys, whose Total starts at 0
                // here.
                Assert.Equal(0, collection[tags[0]][""][""]["Total"]);
            }
        }

        // DBHelper's count thread (RedrawCollectionFunc) recounts a class each time an item of it comes or goes
        [Fact]
        public void Collections_ClassRecounted_AddsItsCountToTheTabOnce()
        {
            NewDB(out string file);
            using (var db = new NTQVContext(new DbContextOptionsBuilder<NTQVContext>().UseSqlite("Data Source=" + file).Options))
            {
                // One epic axe, of the class that the recount below looks up.
                db.TItems.Add(new TItem { Name = "Axe", SetName = "", BaseItemId = "records/axe.dbr", Type = "WeaponMelee_Axe", Rarity = "Epic" });
                db.SaveChanges();
            }
            var h = WithDispatcher(file);
            Field(h, "_collectionTabControl", new System.Windows.Controls.TabControl());
            Field(h, "_calcQueue", new LinkedList<string[]>());
            // Counts builds one row's Count and Total.
            Dictionary<string, object> Counts(int count, int total) => new Dictionary<string, object> { ["Count"] = count, ["Total"] = total };
            // The tab has a summary row under "" and the axe class row with Count -1; the wait
            // loop below treats a negative Count as not yet counted.
            var tab = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>
            {
                [""] = new Dictionary<string, Dictionary<string, object>> { [""] = Counts(0, 3) },
                ["WeaponMelee_Axe"] = new Dictionary<string, Dictionary<string, object>> { [""] = Counts(-1, 3) },
            };
            Field(h, "ItemCollection", new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, object>>>> { ["Weapon-Epic"] = tab });
            ((System.Threading.ManualResetEvent)Field(h, "_threadRedrawCollectionWaitEvent")).Set(); // not paused
            Exception failed = null;
            // An exception on this thread would not reach xUnit, so it is kept and checked after
            // Join.
            var thread = new System.Threading.Thread(() =>
            {
                // The delegate avoids reflection's Invoke, which would first run MainWindow's
                // static WPF registrations.
                try { Method<Action<object>>(h, "RedrawCollectionFunc")(new List<System.Windows.UIElement> { new System.Windows.Controls.Label(), new System.Windows.Controls.Label() }); }
                catch (Exception e) { failed = e; }
            });
            thread.Start();
            try
            {
                for (int recount = 0; recount < 2; recount++) // the second as when another axe is added and deleted again
                {
                    // This queues the axe class of the Weapon-Epic tab for recounting by the
                    // thread.
                    Method<Action<string, string, string>>(h, "PushCalcQueue")("Weapon-Epic", "WeaponMelee_Axe", "");
                    // Polls at most 100 times, 50 ms apart, so about five seconds, while the class
                    // Count is still negative.
                    for (int wait = 0; wait < 100 && (int)tab["WeaponMelee_Axe"][""]["Count"] < 0; wait++)
                        System.Threading.Thread.Sleep(50);
                    // One axe in the database gives the class a Count of 1, and the tab's summary
                    // stays at 1 after the second recount instead of adding up to 2.
                    Assert.Equal((1, 1), ((int)tab["WeaponMelee_Axe"][""]["Count"], (int)tab[""][""]["Count"]));
                }
            }
            finally
            {
                // Setting the stop flag ends the thread's loop, and Join waits for it before
                // failed is read.
                Field(h, "f_StopRequest", true);
                thread.Join();
                Assert.Null(failed);
            }
        }

        [Fact]
        public void VaultMove_StashItemToDBAndBack_KeepsTheItem()
        {
            // ItemTests.TQGame sets up the game data for the helm and affix records used below.
            ItemTests.TQGame();
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "winsys.dxg");
            File.WriteAllBytes(file, StashTests.TQStashBytes());
            var stash = new Stash("TransferStash", file);
            stash.LoadFile();
            // The item's name comes from its prefix affix and base record, as the Name assertion
            // below expects.
            var item = Item.MakeDummyFromGameDB("records/items/helm.dbr", prefixId: "records/affix/strong.dbr");
            item.Seed = 12345;
            item.Var1 = 2;
            item.Relic2ID = "records/affix/strong.dbr";
            var gameData = new GameData("TQ", NewDB(out _), "", "", "", null, null);

            // Stash item to database row and back, the same round trip the vault makes.
            TItem dbItem = gameData.CreateDBItemFromSSItem(item);
            var again = Item.MakeFromDBItem(dbItem);
            stash.Sack[0].AddItem(again);
            stash.Save(file);
            var reloaded = new Stash("TransferStash", file);
            reloaded.LoadFile();
            // The added item is read at index 1, after the item the stash file already held.
            again = reloaded.Sack[0].GetItem(1);

            Assert.Equal(("Stronger Helmet", "Rare", 20), (dbItem.Name, dbItem.Rarity, dbItem.ReqStr));
            // Every listed field, including size, style and level requirement, must survive both
            // the DB round trip and a save and reload of the stash file.
            Assert.Equal((item.ToString(true, false), item.BaseItemId, item.PrefixID, item.Relic2ID, item.Seed, item.Var1, item.ItemStyle, item.Width, item.Requirements.LevelMin),
                (again.ToString(true, false), again.BaseItemId, again.PrefixID, again.Relic2ID, again.Seed, again.Var1, again.ItemStyle, again.Width, again.Requirements.LevelMin));
        }

        // the loot table page prints a dynamic-weight table (ParseDynTableDBR) into the window's text box
        [Fact]
        public void LootTable_DynamicWeights_PrintEachLootsShare_AndRecordTypes()
        {
            ItemTests.TQGame();
            var window = NewWindow();
            var output = new System.Windows.Controls.TextBox();
            // The page prints into this text box, set by a compiled assignment so no static WPF
            // setup runs.
            Set(window, "rtbPrintLootTableTreeOutput", output);
            var table = new DBRecordCollection("records/loot/dyn.dbr", "LootItemTable_DynWeight");
            // the helm (item level 10) is at the target level; the cap (no record: level 0) is 10 levels off, where the bell slope gives no weight
            foreach (var (name, type, values) in new (string, VariableDataType, object[])[] {
                ("LOOTNAME1", VariableDataType.StringVar, new object[] { "records/items/helm.dbr" }), ("LOOTWEIGHT1", VariableDataType.Integer, new object[] { 100 }),
                ("LOOTNAME2", VariableDataType.StringVar, new object[] { "records/items/cap.dbr" }), ("LOOTWEIGHT2", VariableDataType.Integer, new object[] { 100 }),
                ("BELLSLOPE", VariableDataType.Float, new object[] { 1f, 0f }), ("MINITEMLEVELEQUATION", VariableDataType.StringVar, new object[] { "0" }),
                ("MAXITEMLEVELEQUATION", VariableDataType.StringVar, new object[] { "20" }), ("TARGETLEVELEQUATION", VariableDataType.StringVar, new object[] { "10" }) })
            {
                var v = new Variable(name, type);
                v.Values.AddRange(values);
                table.variables[name] = v;
            }
            // The table is given a 50% share of the drop, so each loot's own share is scaled by
            // 0.5 in its total.
            Method<Action<DBRecordCollection, float, Dictionary<string, object>, int>>(window, "ParseDynTableDBR")(table, 50f, null, 0);

            // The helm holds all the weight at its level, so 100% of the table and 100% times 50%
            // = 50% in total.
            Assert.Contains("[records/items/helm.dbr] (ilvl=10)\n    └─ 100% (total: 50%) to drop from monster of {1-250} levels", output.Text);
            Assert.Contains("[records/items/cap.dbr] (ilvl=0)\n    └─ 0% (total: 0%) to drop from monster of {1-250} levels", output.Text);
            // Records named mt_ and lt_ get MT> and LT> prefixes in their lines; any other record
            // gets none.
            Assert.Equal(new[] { "MT> ", "LT> ", "" }, new[] { "records/items/mt_weapons.dbr", "records/xpack_items/lt_axes.dbr", "records/items/axe.dbr" }
                .Select(Method<Func<string, string>>(window, "DBRID_Prefix")));
        }

        [Fact]
        public void AutoGrabber_TakesOnlyItemsMatchingAStoreFilter()
        {
            string save = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(save, "Sys"));
            Directory.CreateDirectory(Path.Combine(save, "MIDERIX"));
            // The STORE filter's path differs from the item's path only in letter case, so a match
            // here shows that filter paths ignore case.
            File.WriteAllText(Path.Combine(save, "MIDERIX", "GrabFilter.xml"), @"<GrabFilter><Filter Type=""STORE""><Item Key=""baseItemID"" Value=""RECORDS\B.DBR""/></Filter>
                <Filter Type=""SKIP""><Item Key=""baseItemID"" Value=""records\a.dbr""/></Filter></GrabFilter>");
            // The shared database object is created only if no earlier test made it.
            if (Database.DB == null)
                Database.DB = new Database();
            var gameData = new GameData("TQ", NewDB(out _), "", save, "", null, null);
            // The file goes to the path GameData derives from the save folder, and
            // LoadTransferStash reads it from there.
            File.WriteAllBytes(gameData.transferStashFile, StashTests.TQStashBytes());
            gameData.LoadTransferStash();
            // The stash then holds its original item followed by this b.dbr item.
            gameData.transferStash.Sack[0].AddItem(new Item { BaseItemId = @"records\b.dbr" });
            // the grabber's thread, its file check and its log need the window: its filter rule is run alone
            var grabber = (ThreadGrabItemsFromFiles)RuntimeHelpers.GetUninitializedObject(typeof(ThreadGrabItemsFromFiles));
            Field(grabber, "_gameData", gameData);
            grabber.ReloadFilterXML();
            var isGrabbed = typeof(ThreadGrabItemsFromFiles).GetMethod("IsGrabbed", BindingFlags.NonPublic | BindingFlags.Instance);

            // The stash's own item matches no STORE filter and is not grabbed; the b.dbr item is.
            Assert.Equal(new[] { false, true }, gameData.transferStash.Sack[0].Select(i => (bool)isGrabbed.Invoke(grabber, new object[] { i })));
        }
    }

    /// <summary>
    /// Sharing D2DataTests' collection keeps these tests from running in parallel with it.
    /// </summary>
    [Collection("Test collection for miderix.Tests.D2DataTests")]
    public class AppD2Tests : IClassFixture<D2Game>
    {
        /// <summary>
        /// The fixture only has to be created to set up the D2 game data; the instance itself is
        /// not used.
        /// </summary>
        public AppD2Tests(D2Game game) { }

        // the D2 loot calculator's color chances (ApplyMF) read the magic find box of the window
        [Fact]
        public void D2LootCalculator_EmptyMagicFindBox_IsNoMagicFind()
        {
            var window = AppTests.NewWindow();
            var box = new System.Windows.Controls.TextBox();
            AppTests.Set(window, "tbD2LootCalc_MF", box);
            var applyMF = AppTests.Method<Action<string, int, Dictionary<string, double>, Dictionary<string, double>>>(window, "ApplyMF");
            // Each call types mf into the box, runs ApplyMF for an ssd at level 50 from all-zero
            // chances, and returns the resulting color chances.
            Func<string, double[]> chances = mf =>
            {
                box.Text = mf;
                var colors = new[] { "unique", "set", "rare", "magic", "high", "norm", "low" }.ToDictionary(c => c, c => 0d);
                applyMF("ssd", 50, colors, new[] { "unique", "set", "rare", "magic" }.ToDictionary(c => c, c => 0d));
                return colors.Values.ToArray();
            };

            // An empty box must give the same chances as 0.
            Assert.Equal(chances("0"), chances(""));
            // The first value, unique, must rise with 300 magic find.
            Assert.True(chances("300")[0] > chances("0")[0]);
        }

        // the vault archive: a backup of the PlugY shared stash, loaded back
        [Fact]
        public void D2VaultArchive_PlugYStashBackup_LoadsBack()
        {
            string save = Directory.CreateTempSubdirectory().FullName;
            // The backup folder must exist before BackUpFiles writes into it.
            Directory.CreateDirectory(Path.Combine(save, "MIDERIX", "Backup"));
            var gameData = new GameData("D2", AppTests.NewDB(out _), "", save, "", null, null);
            // A shared stash file with one page holding one r01 item at column 3, row 4.
            File.WriteAllBytes(gameData.transferStashFile, D2DataTests.Cat("SSS\0", "02", 0u, 1u, "ST", 0u, "\0", "JM", (ushort)1, D2DataTests.Item(false, "r01", 0, 5, 3, 4)));
            gameData.BackUpFiles(2);
            // BackUpFiles made one file, which is loaded back as the backup stash.
            gameData.LoadTransferStashBackup(Directory.GetFiles(Path.Combine(save, "MIDERIX", "Backup")).Single());

            Assert.Equal("r01@3,4x1", StashTests.Positions(gameData.transferStashBackup.Sack[0]));
        }

        // the item's description: two like jewels in its sockets add up, the same each time it is shown
        [Fact]
        public void D2ItemDescription_TwoLikeSocketedPieces_AddUpOnEveryCall()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sword.d2i");
            // Each socketed piece gives 3 strength, so the two filled sockets add up to +6.
            byte[] piece = D2DataTests.Item(false, "ssd", 6, 0, socketsFilled: 0, strength: 3);
            File.WriteAllBytes(file, D2DataTests.Cat(D2DataTests.Item(false, "ssd", 0, 5, socketsFilled: 2, sockets: 2), piece, piece));
            try
            {
                // The D2 flag is static and read by the item code, so it is set only for this test
                // and reset in finally.
                TQData.IsDiablo2 = true;
                var d2i = new D2Data.CD2IFile(file);
                d2i.read();
                var item = new Item();
                item.ParseFromD2Stash(d2i.Item);
                string first = item.GetAttributes_D2(false);

                Assert.Contains("+6 to Strength", first);
                // A second call must not add the pieces again and so must give the same text.
                Assert.Equal(first, item.GetAttributes_D2(false));
            }
            finally
            {
                TQData.IsDiablo2 = false;
            }
        }

        [Fact]
        public void D2iFile_ImportedByGameDataAddItems_GoesToTheDBWithItsRune()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sword.d2i");
            byte[][] sword = D2DataTests.SocketedSword(false);
            File.WriteAllBytes(file, D2DataTests.Cat(sword));
            var h = AppTests.NewDB(out _);
            try
            {
                TQData.IsDiablo2 = true;
                // AddItems reads the d2i file and queues its item for the database instead of
                // writing it at once.
                new GameData("D2", h, "", "", "", null, null).AddItems(file, false);
                var queued = AppTests.Queued(h).Single();
                var back = Item.MakeFromDBItem(queued.item);

                // Var1 holds the sword's number of socketed items, here its one rune's count of 2.
                Assert.Equal((1, "ssd", 2L), (queued.action, queued.item.BaseItemId, queued.item.Var1.Value));
                // The dump is a count byte of 1, then the offset where the rune starts (two header
                // bytes plus the sword's bytes, so a 20-byte sword gives 22), then the sword and
                // the rune.
                Assert.Equal(D2DataTests.Cat(new byte[] { 1, (byte)(2 + sword[0].Length) }, sword[0], sword[1]), queued.item.Dump);
                // The item rebuilt from the row still has its rune r01 socketed.
                Assert.Equal(("ssd", "r01"), (back.BaseItemId, back.D2_InsertedItems.Single().BaseItemId));
            }
            finally
            {
                TQData.IsDiablo2 = false;
            }
        }
    }
}
