using System;
using SIPPBXv3;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SIPPBX.Tests
{
    public class SQLiteTests
    {
        [Fact]
        public void NewDatabaseGetsItsTables()
        {
            DBServerSetting db = new DBServerSetting();
            db.dbType = -1;
            // A new name each run, so ConnectDB starts from an empty database and must create the
            // tables.
            db.sDBName = "pbx-test-" + Guid.NewGuid().ToString("N");
            Assert.True(db.ConnectDB());
            Assert.True(db.SQLiteTableExists("cfg_extensions"));
            Assert.True(db.SQLiteTableExists("log_sys"));
            db.DisconnectDB();
        }
    }
}
