/*
 * Checks the schema of the TestHost database in two ways. A fresh database must have every
 * expected table and record version 3 in DbInfo. A database set back to version 1, with Post
 * rebuilt on three columns and SyncUpdate dropped, must be brought to version 3 by InitializeDb,
 * gaining the newer Post columns and a SyncUpdate table it can write to again.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AppLib.Tests
{
    public class DatabaseTests : IDisposable
    {
        readonly TestHost host = new TestHost();

        public void Dispose() { host.Dispose(); }

        [Fact]
        public void FreshDatabaseHasEveryTableAtVersionThree()
        {
            // sqlite_master lists the schema objects; aliasing name to Value lets sqlite-net map
            // each row onto the Name class.
            var tables = host.Dal.Database.Query<Name>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").Select(t => t.Value).ToList();
            foreach (var table in new[] { "DownloadQueue", "Post", "PostFields", "SynchronizedUpdates", "SyncState", "SyncUpdate", "DbInfo" })
                Assert.Contains(table, tables);
            Assert.Equal(3, host.Dal.GetItem<DbInfo>("DbInfo").Version);
            Assert.StartsWith(host.Home, InstituteDal.GetDbFilePath());
        }

        [Fact]
        public void VersionOneDatabaseIsUpgradedWithItsNewColumns()
        {
            host.Dal.Database.Execute("DROP TABLE Post");
            host.Dal.Database.Execute("DROP TABLE SyncUpdate");
            host.Dal.Database.Execute("CREATE TABLE Post (ID integer primary key autoincrement, Key varchar, Txt varchar)");
            host.Dal.Database.Execute("UPDATE DbInfo SET Version = 1");

            host.Dal.InitializeDb();

            Assert.Equal(3, host.Dal.GetItem<DbInfo>("DbInfo").Version);
            var columns = host.Dal.Database.GetTableInfo("Post").Select(c => c.Name).ToList();
            Assert.Contains("Visibility", columns);
            Assert.Contains("RateSubmitCount", columns);
            // SaveItem gives 1 only when it inserts a row, so this shows that SyncUpdate exists
            // again after the upgrade.
            Assert.Equal(1, host.Dal.SaveItem(new SyncUpdate { Key = "a;1" }));
        }

        class Name { public string Value { get; set; } }
    }
}
