/*
 * Holds the database choice for the PBX (a SQLite file beside the executable, the SQLEXPRESS named
 * instance, or another SQL Server instance) and turns it into connection strings, schema creation
 * and query calls. Setup work goes through the master database: CanConnectMaster,
 * CheckDatabaseExists and CreateDB each open and close their own short-lived connection built by
 * GetMasterConnStr. Runtime code calls ConnectDB first, which opens the one shared connection kept
 * in myConn or sqliteConn. TestTables and the ExcuteQuerySQL and ExcuteNonQuerySQL helpers then
 * run on that shared connection, so they depend on ConnectDB having succeeded. For SQLite the
 * schema is built inside ConnectDB, while for SQL Server it is built only when TestTables is
 * called, and dbType decides every branch along the way.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using System.Data.SqlClient;

using System.Diagnostics;
using System.IO;

using System.Security.Principal;

using System.Net.Sockets;


namespace SIPPBXv3
{
    /// <summary>
    /// One instance carries both connection fields, but ConnectDB opens only the one that matches
    /// dbType, while DisconnectDB closes whichever of the two is non-null. After changing dbType on
    /// a connected object, DisconnectDB followed by ConnectDB brings the fields back in line with
    /// the setting.
    /// </summary>
    public class DBServerSetting
    {
        /// <summary>
        /// Shared SQL Server connection opened by ConnectDB when dbType is 0 or more. It is null
        /// before that call, after a failed open and after DisconnectDB. The CREATE TABLE steps in
        /// TestTables and TestCfgTables and both query helpers run their commands on it.
        /// </summary>
        public SqlConnection myConn;
        /// <summary>
        /// Shared SQLite connection opened by ConnectDB when dbType is -1. It is null before that
        /// call, after any failure while opening or building tables, and after DisconnectDB.
        /// SQLiteTableExists and SQLiteCreateTables read it directly and expect it to be open.
        /// </summary>
        public System.Data.SQLite.SQLiteConnection sqliteConn;

        /// <summary>
        /// 0 makes both connection builders send User Id and Password from sUserName and sPassword.
        /// Any other value makes them emit Trusted_Connection=Yes (Windows integrated security) and
        /// ignore the user and password fields.
        /// </summary>
        public int authType; // 0: sa  1: Trusted_Connection
        /// <summary>
        /// -1 selects a SQLite file; 0 targets the SQLEXPRESS named instance on sDBServer or the
        /// local machine; 1 or more targets sDBServer as given, or localhost. Values below -1 match
        /// none of the branches in ConnectDB, IsDBConnected or the query helpers, which then report
        /// false, null or 0.
        /// </summary>
        public int dbType; // -1: sqlite 0: sqlexpress 1: mssqlserver
        /// <summary>
        /// For dbType 0 the builders append \SQLEXPRESS to this value, so it is expected to hold
        /// only a host name there. For dbType 1 or more it is used as given. Empty means the local
        /// machine in both cases.
        /// </summary>
        public string sDBServer;
        /// <summary>
        /// Database name for SQL Server and the base of the SQLite file name (sDBName + ".db").
        /// GetConnStr, CheckDatabaseExists and CreateDB fall back to "sippbxv3" when it is empty;
        /// ConnectDB's SQLite branch uses it as is.
        /// </summary>
        public string sDBName;
        /// <summary>
        /// Both connection builders overwrite an empty value with "sa" in this very field, so just
        /// building a connection string can change the object's state.
        /// </summary>
        public string sUserName;
        /// <summary>
        /// Copied into the connection string as given when authType is 0; not used otherwise.
        /// </summary>
        public string sPassword;

        /// <summary>
        /// The defaults describe SQL Server Express on the local machine, with SQL login sa and the
        /// database sippbxv3. Nothing is opened here; both connection fields stay null until
        /// ConnectDB runs.
        /// </summary>
        public DBServerSetting()
        {
            sqliteConn = null;
            myConn = null;
            authType = 0;
            dbType = 0;
            sDBServer = "";
            sDBName = "sippbxv3";
            sUserName = "sa";
            sPassword = "";
        }

        /// <summary>
        /// Copies only the six settings. myConn and sqliteConn on this object are left as they are,
        /// so an open connection keeps pointing at the old target until DisconnectDB and ConnectDB
        /// run again.
        /// </summary>
        public void CopyFrom(DBServerSetting db_set)
        {
            this.dbType = db_set.dbType;
            this.authType = db_set.authType;
            this.sDBServer = db_set.sDBServer;
            this.sDBName = db_set.sDBName;
            this.sUserName = db_set.sUserName;
            this.sPassword = db_set.sPassword;
        }

        /// <summary>
        /// Starts the Web Platform Installer from its fixed install path and asks for the
        /// SQLExpressTools product. It returns as soon as the process starts and does not wait for
        /// the install. If that executable is absent, Process.Start throws Win32Exception, and
        /// nothing here catches it.
        /// </summary>
        public void InstallSQLExpressWPI()
        {
            Process.Start("C:\\Program Files\\Microsoft\\Web Platform Installer\\webplatforminstaller.exe", 
                " /id SQLExpressTools");
        }

        /// <summary>
        /// Runs SQL Server setup unattended from a fixed folder. It installs the engine and tools
        /// as the instance SQLExpress, the same instance name dbType 0 connects to. Local
        /// Administrators are made sysadmins, so integrated security (authType non-zero) can log in
        /// from an administrator account. The call returns once the setup process has started; the
        /// instance is usable only after setup finishes, which CanConnectMaster can be used to
        /// detect.
        /// </summary>
        public void InstallSQLExpress()
        {
            Process.Start("c:\\temp\\sqlsetup\\setup.exe",
                "/q /Action=Install " +
                "/Hideconsole " +
                "/IAcceptSQLServerLicenseTerms=True " +
                "/Features=SQL,Tools /InstanceName=SQLExpress " +
                "/SQLSYSADMINACCOUNTS=\"Builtin\\Administrators\" " +
                "/SQLSVCACCOUNT=\"DomainName\\UserName\" /SQLSVCPASSWORD=\"StrongPassword\"");
        }

        /// <summary>
        /// Builds a connection string to the master database, used for checks and for CREATE
        /// DATABASE before the application database exists. For example, dbType 1 with sDBServer
        /// "db01" and authType 1 gives "Data Source=db01;DATABASE=master;Trusted_Connection=Yes;".
        /// dbType 0 with an empty server and authType 1 gives "Data
        /// Source=.\SQLEXPRESS;DATABASE=master;Trusted_Connection=Yes;".
        /// </summary>
        public string GetMasterConnStr()
        {
            string connStr = "Data Source=";
            // Side effect on the field itself: later reads, GetConnStr and CopyFrom all see "sa"
            // from here on.
            if (sUserName.Length == 0) sUserName = "sa";
            if (dbType == 0)
            {
                if (sDBServer.Length == 0)
                {
                    // The dot stands for the local machine, so this reaches the SQLEXPRESS named
                    // instance on this host.
                    connStr += ".\\SQLEXPRESS;";
                }
                else
                {
                    connStr += sDBServer + "\\SQLEXPRESS;";
                }
            }
            else if (dbType >= 1)
            {
                if (sDBServer.Length == 0)
                {
                    // Default SQL Server instance on this host.
                    connStr += "localhost;";
                }
                else
                {
                    connStr += sDBServer + ";";
                }
            }

            // SqlClient accepts DATABASE as a synonym of Initial Catalog, so every command on this
            // connection runs in master.
            connStr += "DATABASE=master;";
            // Same rule as authType: only 0 sends a SQL login; every other value switches to
            // integrated security.
            if (authType == 0)
            {
                connStr += "User Id=" + sUserName + ";";
                connStr += "Password=" + sPassword + ";";
            }
            else
            {
                connStr += "Trusted_Connection=Yes;";
            }

            return connStr;
        }
        /// <summary>
        /// Reports whether a login to master succeeds with the current settings. Any open failure,
        /// such as the server being down, a wrong password or a missing instance, is swallowed and
        /// yields false. SQLite (dbType below 0) has no server and always answers false. The
        /// connection is opened and closed here and is never stored in myConn.
        /// </summary>
        public bool CanConnectMaster()
        {
            if (dbType < 0)
                return false;

            bool bret = false;
            // Built fresh on each call, so edits to the settings take effect on the next check
            // without reconnecting.
            SqlConnection connection = new SqlConnection(GetMasterConnStr());

            try
            {
                connection.Open();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // The Open state is the only success signal: if Open threw, the state stays Closed
                // and bret stays false.
                if (connection.State == ConnectionState.Open)
                {
                    bret = true;
                    connection.Close();
                }
            }

            return bret;
        }
        /// <summary>
        /// Looks up a database name in master.dbo.sysdatabases through a connection of its own.
        /// False covers a missing database, a refused login and a failed query alike; callers that
        /// need to tell these apart can call CanConnectMaster first.
        /// </summary>
        public bool CheckDatabaseExists(string databaseName)
        {
            if (dbType < 0)
                return false;

            bool bret = false;
            SqlConnection connection = new SqlConnection(GetMasterConnStr());

            // Two-step fallback: an empty argument uses sDBName, and if that is empty too,
            // "sippbxv3". For example, an argument of "" with sDBName "pbx1" searches for "pbx1".
            if (databaseName.Length == 0) databaseName = this.sDBName;
            if (databaseName.Length == 0) databaseName = "sippbxv3";

            // The name is bound as a parameter, so it needs no quoting here, unlike the DDL text
            // in CreateDB.
            string queryString = "select * from master.dbo.sysdatabases where name=@name";

            try
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(
                    queryString, connection))
                {
                    command.Parameters.AddWithValue("@name", databaseName);
                    // ExecuteScalar returns null when no row matches, so any non-null value means
                    // a database with that name exists.
                    object found = command.ExecuteScalar();
                    if (found == null)
                    {
                        bret = false;
                    }
                    else bret = true;
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }

            return bret;
        }

        /// <summary>
        /// Creates the application database, with its data and log files placed in pbx.pbx_dir. SQL
        /// Server reads FILENAME on its own host, so that folder must exist there and be writable
        /// by the server's service account. Every error is swallowed, including a database that
        /// already exists, so CheckDatabaseExists is the way to confirm the result. SQLite returns
        /// at once because its file is created by ConnectDB.
        /// </summary>
        public void CreateDB(SIPPBX pbx)
        {
            if (dbType < 0)
                return;

            SqlConnection masterConn = new SqlConnection(GetMasterConnStr());

            string dbName = sDBName;
            if (dbName.Length == 0) dbName = "sippbxv3";

            // Example: with pbx_dir C:\pbx and the default name, the files are
            // C:\pbx\sippbxv3Data.mdf and C:\pbx\sippbxv3Log.ldf.
            string dataName = pbx.pbx_dir + "\\" + dbName + "Data.mdf";
            string logName = pbx.pbx_dir + "\\" + dbName + "Log.ldf";

            // CREATE DATABASE takes no parameters, so the values are spliced into the text. A ]
            // inside a bracketed identifier is doubled, and a ' inside a string literal is
            // doubled. For example, the name a]b becomes [a]]b], and the path C:\it's\x becomes
            // 'C:\it''s\x'.
            string safeName = dbName.Replace("]", "]]");
            string safeDataName = dataName.Replace("'", "''");
            string safeLogName = logName.Replace("'", "''");

            // The data file starts at 10 MB and grows by 10% up to 4096 MB. The log starts at 5 MB
            // and grows by 10% up to 100 MB. The data file's logical name follows dbName, but the
            // log's logical name is always MyDatabase_Log.
            SqlCommand command = new SqlCommand(
                "CREATE DATABASE [" + safeName + "] " +
                "ON PRIMARY " +
                "(NAME = [" + safeName + "_Data], " +
                "FILENAME = '" + safeDataName + "', " +
                "SIZE = 10MB, " +
                "MAXSIZE = 4096MB, " +
                "FILEGROWTH = 10%) " +
                "LOG ON " +
                "(NAME = MyDatabase_Log, " +
                "FILENAME = '" + safeLogName + "', " +
                "SIZE = 5MB, " +
                "MAXSIZE = 100MB, " +
                "FILEGROWTH = 10%)", masterConn);

            // Open sits inside the try, so an unreachable server ends quietly, the same way a
            // failed CREATE does.
            try
            {
                masterConn.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (masterConn.State == ConnectionState.Open)
                {
                    masterConn.Close();
                }
            }
        }

        /// <summary>
        /// Builds the connection string for the application database itself, using sDBName or
        /// "sippbxv3" when it is empty. For dbType 1 or higher an empty server name falls back to
        /// "localhost", as in GetMasterConnStr. For example, dbType 0, an empty server
        /// and the default name give "Data Source=.\SQLEXPRESS;Initial Catalog=sippbxv3;User
        /// Id=sa;Password=;".
        /// </summary>
        public string GetConnStr()
        {
            string connStr = "Data Source=";
            // Same in-place default as in GetMasterConnStr, so the field is left holding "sa"
            // afterwards.
            if (sUserName.Length == 0) sUserName = "sa";
            if (dbType == 0)
            {
                if (sDBServer.Length == 0)
                {
                    connStr += ".\\SQLEXPRESS;Initial Catalog=";
                }
                else
                {
                    connStr += sDBServer + "\\SQLEXPRESS;Initial Catalog=";
                }
            }
            else if (dbType >= 1)
            {
                // No instance suffix is added on this branch, so sDBServer may carry a
                // host\instance or host,port form here, which SqlClient accepts in Data Source.
                connStr += (sDBServer.Length == 0 ? "localhost" : sDBServer) + ";Initial Catalog=";
            }

            // Initial Catalog selects the application database, so commands on this connection
            // need no database prefix, unlike the master connection used for setup.
            if (sDBName.Length == 0)
            {
                connStr += "sippbxv3;";
            }
            else
            {
                connStr += sDBName + ";";
            }

            // Connection strings built here and in GetMasterConnStr differ only in the catalog
            // part, so both follow the same login rules.
            if (authType == 0)
            {
                connStr += "User Id=" + sUserName + ";";
                connStr += "Password=" + sPassword + ";";
            }
            else
            {
                connStr += "Trusted_Connection=Yes;";
            }
            return connStr;
        }

        /// <summary>
        /// Opens the long-lived connection kept in myConn (SQL Server) or sqliteConn (SQLite);
        /// later queries in this class reuse it. For SQL Server an open failure leaves myConn null
        /// and returns false; so does a SQLite file that cannot be made, opened or given its
        /// tables, which leaves sqliteConn null.
        /// </summary>
        public bool ConnectDB()
        {
            if (dbType >= 0)
            {
                // Each call builds a new SqlConnection and assigns it to myConn without touching
                // the previous object. ResetConnection calls DisconnectDB before coming here.
                myConn = new SqlConnection(GetConnStr());
                try
                {
                    myConn.Open();
                }
                catch (Exception ex)
                {
                    myConn = null;
                    // The exception text goes only to the console; the false return is the
                    // caller's only signal. The schema is not built on this branch; that is left
                    // to TestTables.
                    Console.WriteLine(ex.ToString());
                    return false;
                }
                return true;
            }
            else if (dbType == -1)
            {
                try
                {
                    // The file lives beside the executable, not in pbx_dir. sDBName is used as is,
                    // with no "sippbxv3" fallback here, so an empty name gives a file called
                    // ".db".
                    string dbFileName = Application.StartupPath + "\\" + sDBName + ".db";
                    // CreateFile makes an empty database file; SQLiteCreateTables below fills in
                    // the schema.
                    if (!System.IO.File.Exists(dbFileName)) {
                        System.Data.SQLite.SQLiteConnection.CreateFile(dbFileName);
                    }

                    // Quoting the path keeps it a single value even when it contains spaces or
                    // semicolons. Version=3 selects the SQLite 3 file format.
                    sqliteConn = new System.Data.SQLite.SQLiteConnection("Data Source='" + dbFileName + "';Version=3;");
                    sqliteConn.Open();

                    // Runs on every connect. Existing tables are skipped, so repeated connects add
                    // only tables that are still missing.
                    SQLiteCreateTables();
                }
                catch (Exception ex)
                {
                    // Reached by a failure in any step, whether creating the file, opening it or
                    // building the tables; the field is reset to null so that IsDBConnected
                    // reports false.
                    sqliteConn = null;
                    Console.WriteLine(ex.ToString());
                    return false;
                }
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Closes and drops both connections whatever dbType is, so it also cleans up after dbType
        /// was changed while connected. Close errors are ignored and the fields are still nulled,
        /// which leaves IsDBConnected false. The return value is always true.
        /// </summary>
        public bool DisconnectDB()
        {
            if (null != myConn)
            {
                try
                {
                    myConn.Close();
                }
                catch (Exception ex)
                {
                }
                // Nulled even when Close threw, so the next ConnectDB starts from an empty field.
                myConn = null;
            }

            if (null != sqliteConn)
            {
                try
                {
                    sqliteConn.Close();
                }
                catch (Exception ex)
                {
                }
                sqliteConn = null;
            }

            return true;
        }

        /// <summary>
        /// Checks only whether the connection field for the current dbType is non-null, not the
        /// live state of the connection. A connection the server has since dropped still reports
        /// true until DisconnectDB or ResetConnection runs.
        /// </summary>
        public bool IsDBConnected()
        {
            if (dbType >= 0)
                return myConn != null;
            else if (dbType == -1)
                return sqliteConn != null;

            return false;
        }

        /// <summary>
        /// Drops and reopens the shared connection for the current settings. ConnectDB's return
        /// value is discarded, so callers learn the outcome from IsDBConnected. After a failed
        /// reopen the field is null, and the query helpers return null or 0.
        /// </summary>
        public void ResetConnection()
        {
            try
            {
                this.DisconnectDB();
            }
            catch (Exception ex)
            {
            }

            // A fixed 100 ms pause between closing and reopening; it blocks the calling thread for
            // that time.
            System.Threading.Thread.Sleep(100);

            try
            {
                this.ConnectDB();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Static, so it works on any caller-supplied SqlConnection, which must already be open
        /// because it is not opened here. The table name is prefixed with dbo., so only tables in
        /// the dbo schema are found. COL_LENGTH gives NULL when either the table or the column is
        /// missing, so both cases return false. A null column name is sent as an empty string and
        /// also gives false.
        /// </summary>
        public static bool ColumnExists(SqlConnection dbConn, String columnName, String tableName)
        {
            String queryString =
                "IF COL_LENGTH(@table, @column) IS NOT NULL SELECT 'true' ELSE SELECT 'false'";

            SqlCommand command = new SqlCommand(queryString, dbConn)
            { CommandType = CommandType.Text };
            command.Parameters.AddWithValue("@table", "dbo." + tableName);
            command.Parameters.AddWithValue("@column", columnName ?? "");

            // The batch returns the text 'true' or 'false', which Convert.ToBoolean parses into
            // the bool.
            return Convert.ToBoolean(command.ExecuteScalar());
        }
      
        /// <summary>
        /// Opens a fresh connection from the given string on every call instead of using myConn, so
        /// it also works before ConnectDB. OBJECT_ID with type 'U' matches only user tables, and an
        /// unqualified name resolves against the login's default schema, the same schema an
        /// unqualified CREATE TABLE uses. Connection and query errors are not caught and propagate
        /// to the caller.
        /// </summary>
        public bool SQLServerTableExists(string tableNameAndSchema, string connectionString)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(
                        "IF OBJECT_ID(@name, 'U') IS NOT NULL SELECT 'true' ELSE SELECT 'false'",
                        conn)
                { CommandType = CommandType.Text };
                cmd.Parameters.AddWithValue("@name", tableNameAndSchema ?? "");

                // With an unchanged connection string, SqlClient pooling lets each call reuse a
                // physical connection, which keeps the many checks in TestTables and TestCfgTables
                // from paying a full login each.
                conn.Open();
                bool retVal = Convert.ToBoolean(cmd.ExecuteScalar());
                conn.Close();

                return retVal;
            }
        }

        /// <summary>
        /// Requires sqliteConn to be open; it is called from SQLiteCreateTables during ConnectDB.
        /// sqlite_master lists every table in the file, and the name is matched through a
        /// parameter. The = comparison is case-sensitive, so names must be passed in the same case
        /// in which the tables were created.
        /// </summary>
        public bool SQLiteTableExists(string tableName)
        {
            bool bret = false;

            var cmd = sqliteConn.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@name;";
            cmd.Parameters.AddWithValue("@name", tableName ?? "");
            System.Data.Common.DbDataReader drd = cmd.ExecuteReader();
            if (drd.HasRows)
                bret = true;

            // The reader is closed before returning so that it does not stay open on the shared
            // connection while the next CREATE TABLE runs.
            drd.Close();

            return bret;
        }

        /// <summary>
        /// Creates each missing table of the SQLite schema, one CREATE TABLE at a time, reusing one
        /// command object and swapping only CommandText. A table that already exists is left as it
        /// is, so a column added to a definition below does not reach an existing database file;
        /// only new tables appear. The definitions mirror TestTables and TestCfgTables, except that
        /// the SQLite cdr_*, opt_cmd and log_sys tables have no identity ID column. Any failure
        /// throws out to ConnectDB, which then reports false.
        /// </summary>
        public void SQLiteCreateTables()
        {
            string sqlCmd;
            var cmd = sqliteConn.CreateCommand();

            // No primary key, so the schema allows several rows with the same CfgName; any
            // uniqueness has to come from the code that writes to this table.
            if (!this.SQLiteTableExists("cfg_sys"))
            {
                sqlCmd = "CREATE TABLE cfg_sys(" +
                    "CfgName varchar(180) NOT NULL," +
                    "CfgValue varchar(250) NULL," +
                    "ModTag SmallInt NOT NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // ID is a plain column here with no key, unlike cfg_sipaccounts and cfg_blacklist, so
            // duplicate IDs are accepted.
            if (!this.SQLiteTableExists("cfg_security"))
            {
                sqlCmd = "CREATE TABLE cfg_security(" +
                    "ID INT NOT NULL," +
                    "WhiteOrBlack SmallInt NOT NULL," +
                    "FilterType SmallInt NOT NULL," +
                    "IPAddr varchar(250) NULL," +
                    "CallID varchar(250) NULL," +
                    "MacAddr varchar(250) NULL," +
                    "ModTag SmallInt NOT NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // ID is declared INT, not INTEGER, so in SQLite it is an ordinary key column rather
            // than an alias of rowid. Inserts must supply the ID, and NOT NULL rejects a missing
            // one. Most columns are NOT NULL with no default, so every insert must list them.
            if (!this.SQLiteTableExists("cfg_sipaccounts"))
            {
                sqlCmd = "CREATE TABLE cfg_sipaccounts(" +
                    "ID INT NOT NULL," +
                    "DisplayName varchar(80) NOT NULL," +
                    "UserName varchar(80) NOT NULL," +
                    "DomainServer varchar(120) NOT NULL," +
                    "ProxyServer varchar(120) NOT NULL," +
                    "AuthName varchar(80) NOT NULL," +
                    "Password varchar(80) NOT NULL," +
                    "ExpireSec INT NOT NULL," +
                    "RegWithProxyServer TinyInt NOT NULL," +
                    "DIDS varchar(1000) NOT NULL," +
                    "Disabled TinyInt NOT NULL," +
                    "ModTag SmallInt NOT NULL," +
                    "AcceptOtherID TinyInt NULL," +
                    "UseLocalIPInFrom TinyInt NULL," +
                    "MappedExten varchar(80) NULL," +
                    "AppendExtenID TinyInt NULL," +
                    "SIPProtocol TinyInt NULL," +
                    "SIPTrunk TinyInt NULL," +
                    "UseSRTP TinyInt NULL," +
                    "PRIMARY KEY (ID)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Keyed by UserName, so two extensions cannot share a user name. SQLite treats
            // varchar(n), DATETIME and TINYINT as type affinities and does not enforce the
            // lengths, so a value accepted here may still be too long for the SQL Server version
            // of this table.
            if (!this.SQLiteTableExists("cfg_extensions"))
            {
                sqlCmd = "CREATE TABLE cfg_extensions(" +
                    "UserName varchar(80) NOT NULL," +
                    "RealName varchar(80) NULL," +
                    "Password varchar(80) NOT NULL," +
                    "Email varchar(80) NULL," +
                    "AltPhoneNumber varchar(80)," +
                    "RegSDKTime BIGINT," +
                    "RegisterTime DATETIME," +
                    "RegisterExpire INT," +
                    "ContactAddr varchar(120)," +
                    "RegFromID varchar(120)," +
                    "RegToID varchar(120)," +
                    "UAName varchar(80)," +
                    "NATType INT," +
                    "MsgWaitingCount INT," +
                    "MsgTotalCount INT," +
                    "MsgAccount varchar(80)," +
                    "VoiceMsg varchar(80)," +
                    "PriorityLevel INT NOT NULL," +
                    "VirtualExtenDestAddr varchar(120)," +
                    "ACDCallMethod INT," +
                    "RingTimeoutSec INT," +
                    "CallForwardingPlan varchar(80)," +
                    "RecordCall TINYINT," +
                    "AcceptOtherID TINYINT," +
                    "RestSeconds INT," +
                    "VMBOn TINYINT," +
                    "VMBPrompt varchar(250)," +
                    "VMBEmail varchar(80)," +
                    "VMBMaxLength INT," +
                    "VMBPassword varchar(40)," +
                    "ModTag SmallInt NOT NULL," +
                    "AuthType INT," +
                    "OnlyAgentLogin TINYINT," +
                    "MappedContactAddr varchar(120)," +
                    "RegSrcIP varchar(120)," +
                    "RegSrcPort INT," +
                    "MultipleCall TINYINT NULL," +
                    "MaxRegExpSec INT NULL," +
                    "UseSRTP TINYINT NULL," +
                    "PRIMARY KEY (UserName)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Keyed by DialPlanName. DialPlanIndex is NOT NULL with no default, so every insert
            // has to provide it alongside the key.
            if (!this.SQLiteTableExists("cfg_dialplans"))
            {
                sqlCmd = "CREATE TABLE cfg_dialplans(" +
                    "DialPlanName varchar(80) NOT NULL," +
                    "CallDirection SmallInt NOT NULL," +
                    "Caller varchar(80) NOT NULL," +
                    "Called varchar(80) NULL," +
                    "CallPlan varchar(80)," +
                    "DestAddress varchar(120)," +
                    "OutboundPreStrip varchar(40)," +
                    "OutboundPrepend varchar(40)," +
                    "OutboundSIPAcct INT," +
                    "OutboundCallerID varchar(40)," +
                    "ExtenPriorityLevel INT," +
                    "TimeLimited TINYINT," +
                    "TimeStartHour INT," +
                    "TimeStartMinute INT," +
                    "TimeEndHour INT," +
                    "TimeEndMinute INT," +
                    "TimeDay INT," +
                    "ExtenMembers varchar(2048)," +
                    "ModTag SmallInt NOT NULL," +
                    "DialPlanIndex INT NOT NULL," +
                    "PRIMARY KEY (DialPlanName)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Keyed by Name. Agents is a single varchar(2048) column rather than a child table, so
            // all of a group's agent entries are stored together in one string.
            if (!this.SQLiteTableExists("cfg_huntgroups"))
            {
                sqlCmd = "CREATE TABLE cfg_huntgroups(" +
                    "Name varchar(80) NOT NULL," +
                    "Type INT NOT NULL," +
                    "PlayMOH TINYINT," +
                    "MOHDir varchar(250) NULL," +
                    "DialplanDTMF varchar(20)," +
                    "DialplanName varchar(80)," +
                    "WaitTimeout INT," +
                    "WaitTimeoutTo varchar(80)," +
                    "VMBDTMF varchar(20)," +
                    "VMBOn TINYINT," +
                    "VMBPrompt varchar(250)," +
                    "VMBEmail varchar(250)," +
                    "VMBMaxLength INT," +
                    "VMBPassword varchar(40)," +
                    "AgentType INT," +
                    "Agents varchar(2048)," +
                    "ModTag SmallInt NOT NULL," +
                    "MaxNumOfCalls INT NULL," +
                    "CallForwardingType SmallInt NULL," +
                    "CallForwardingPlan varchar(80)," +
                    "PromptQueuePosition SmallInt NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Shares the music-on-hold, dialplan and voicemail column set with cfg_huntgroups but
            // has no agent or call-limit columns.
            if (!this.SQLiteTableExists("cfg_parkingslots"))
            {
                sqlCmd = "CREATE TABLE cfg_parkingslots(" +
                    "Name varchar(80) NOT NULL," +
                    "DTMFStr varchar(20)," +
                    "PlayMOH TINYINT," +
                    "MOHDir varchar(250) NULL," +
                    "DialplanDTMF varchar(20)," +
                    "DialplanName varchar(80)," +
                    "WaitTimeout INT," +
                    "WaitTimeoutTo varchar(80)," +
                    "VMBDTMF varchar(20)," +
                    "VMBOn TINYINT," +
                    "VMBPrompt varchar(250)," +
                    "VMBEmail varchar(250)," +
                    "VMBMaxLength INT," +
                    "VMBPassword varchar(40)," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // No key: several rows may share BelongTo, and nothing in the schema ties BelongTo to
            // another table, so deleting an owner does not remove these rows by itself.
            if (!this.SQLiteTableExists("cfg_dests"))
            {
                sqlCmd = "CREATE TABLE cfg_dests(" +
                    "TYPE INT NOT NULL," +
                    "Addr varchar(120) NOT NULL," +
                    "RingTimeout INT," +
                    "BelongTo varchar(80) NOT NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Keyed by Name; apart from AnswerCallFirst its columns are a subset of
            // cfg_huntgroups.
            if (!this.SQLiteTableExists("cfg_ringgroups"))
            {
                sqlCmd = "CREATE TABLE cfg_ringgroups(" +
                    "Name varchar(80) NOT NULL," +
                    "Type INT NOT NULL," +
                    "PlayMOH TINYINT," +
                    "MOHDir varchar(250) NULL," +
                    "VMBOn TINYINT," +
                    "VMBPrompt varchar(250)," +
                    "VMBEmail varchar(250)," +
                    "VMBMaxLength INT," +
                    "VMBPassword varchar(40)," +
                    "AnswerCallFirst TINYINT," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("cfg_paginggroups"))
            {
                sqlCmd = "CREATE TABLE cfg_paginggroups(" +
                    "Name varchar(80) NOT NULL," +
                    "DID varchar(40) NULL," +
                    "UseGroupName SmallInt NULL," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Extensions is stored as one varchar(2048) string rather than as separate rows.
            if (!this.SQLiteTableExists("cfg_monitorgroups"))
            {
                sqlCmd = "CREATE TABLE cfg_monitorgroups(" +
                    "Name varchar(80) NOT NULL," +
                    "Number varchar(20)," +
                    "PasswordPrompt varchar(250)," +
                    "Password varchar(60)," +
                    "KeyBargeIn varchar(20)," +
                    "KeyBargeOut varchar(20)," +
                    "KeyWhisper varchar(20)," +
                    "ExtenPrompt varchar(250)," +
                    "ExtenAll TINYINT," +
                    "Extensions varchar(2048)," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Keyed by Code, not by Name, so two agents may share a Name but not a Code.
            if (!this.SQLiteTableExists("cfg_agents"))
            {
                sqlCmd = "CREATE TABLE cfg_agents(" +
                    "Name varchar(80) NOT NULL," +
                    "Code varchar(40) NOT NULL," +
                    "Password varchar(60)," +
                    "RecordCall TINYINT," +
                    "AtExten varchar(80)," +
                    "LogInTime DATETIME," +
                    "LogOutTime DATETIME," +
                    "ModTag SmallInt NOT NULL," +
                    "SkillLevel SmallInt NULL," +
                    "Paused TinyInt NULL," +
                    "PRIMARY KEY (Code)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // No key; rows are grouped only through BelongTo, and the schema does not stop two
            // rows in one group from having the same DTMFStr.
            if (!this.SQLiteTableExists("cfg_ivrsubitems"))
            {
                sqlCmd = "CREATE TABLE cfg_ivrsubitems(" +
                    "DTMFStr varchar(20) NOT NULL," +
                    "IVRMenuAction INT NOT NULL," +
                    "IVRMenuSoundFile varchar(250)," +
                    "IVRMenuTransferTo varchar(120)," +
                    "BelongTo varchar(80)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Keyed by MenuName, and MenuSound is NOT NULL, so every menu must name a sound at
            // insert time.
            if (!this.SQLiteTableExists("cfg_ivrs"))
            {
                sqlCmd = "CREATE TABLE cfg_ivrs(" +
                    "MenuName varchar(80) NOT NULL," +
                    "Action INT NOT NULL," +
                    "MenuSound varchar(250) NOT NULL," +
                    "TransferTo varchar(120)," +
                    "MenuDTMFWaitMS INT," +
                    "DTMFAcceptExtenWaitMS INT," +
                    "DTMFAcceptExten TINYINT," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (MenuName)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Keyed by Name; Enabled and TypeCode are NOT NULL with no default, so every insert
            // must set them.
            if (!this.SQLiteTableExists("cfg_autodialertasks"))
            {
                sqlCmd = "CREATE TABLE cfg_autodialertasks(" +
                    "Name varchar(80) NOT NULL," +
                    "Enabled TINYINT NOT NULL," +
                    "TypeCode SMALLINT NOT NULL," +
                    "SIPAcct varchar(80)," +
                    "DialPlan varchar(80)," +
                    "RingTimeout INT," +
                    "MaxSimCalls INT," +
                    "ModTag SmallInt NOT NULL," +
                    "EnableDetect TinyINT NULL," +
                    "DiscAfterDetect TinyINT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("cfg_pickupgroups"))
            {
                sqlCmd = "CREATE TABLE cfg_pickupgroups(" +
                    "Name varchar(80) NOT NULL," +
                    "MemberType INT NOT NULL," +
                    "Members varchar(2048)," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // MaxCallNum is NOT NULL with no default, so every insert must give a value for it.
            if (!this.SQLiteTableExists("cfg_conferencerooms"))
            {
                sqlCmd = "CREATE TABLE cfg_conferencerooms(" +
                    "Name varchar(80) NOT NULL," +
                    "ModTag SmallInt NOT NULL," +
                    "MaxCallNum INT NOT NULL," +
                    "JoinPrompt varchar(256)," +
                    "LeavePrompt varchar(256)," +
                    "MOHDir varchar(256)," +
                    "DiscCall TinyINT," +
                    "HostPW varchar(256)," +
                    "HostPrompt varchar(256)," +
                    "RecordCall TinyINT," +
                    "EveryonePW TinyINT," +
                    "PRIMARY KEY (Name)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // No key, so the schema allows several rows for the same DialPlan.
            if (!this.SQLiteTableExists("cfg_calllimit"))
            {
                sqlCmd = "CREATE TABLE cfg_calllimit(" +
                    "DialPlan varchar(80) NOT NULL," +
                    "Seconds INT NOT NULL," +
                    "RoundupSeconds INT NOT NULL," +
                    "ModTag SmallInt NOT NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Callee and Caller are varchar(20); SQLite does not enforce that length, while the
            // SQL Server table does.
            if (!this.SQLiteTableExists("cfg_blacklist"))
            {
                sqlCmd = "CREATE TABLE cfg_blacklist(" +
                    "ID INT NOT NULL," +
                    "Callee varchar(20) NOT NULL," +
                    "Caller varchar(20) NULL," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (ID)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Neither attribute table has a key; cfg_attrs rows share AttrType with cfg_attrdef,
            // but no relation between them is declared.
            if (!this.SQLiteTableExists("cfg_attrdef"))
            {
                sqlCmd = "CREATE TABLE cfg_attrdef(" +
                    "AttrType INT NOT NULL," +
                    "AttrName varchar(80) NOT NULL," +
                    "AttrDesc varchar(256) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("cfg_attrs"))
            {
                sqlCmd = "CREATE TABLE cfg_attrs(" +
                    "AttrType INT NOT NULL," +
                    "AttrItemId varchar(80) NOT NULL," +
                    "AttrItemValue varchar(256) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // ID INT primary key, again not a rowid alias, so the writer chooses each ID.
            if (!this.SQLiteTableExists("cfg_callback"))
            {
                sqlCmd = "CREATE TABLE cfg_callback(" +
                    "ID INT NOT NULL," +
                    "Callee varchar(40) NOT NULL," +
                    "Caller varchar(40) NULL," +
                    "DialPlan varchar(80) NULL," +
                    "Exten varchar(80) NULL," +
                    "ExtraAttr varchar(80)," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (ID)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // BIGINT PRIMARY KEY is not the exact INTEGER form either, so it is not a rowid alias
            // and the writer supplies the value.
            if (!this.SQLiteTableExists("auto_dialer_jobs"))
            {
                sqlCmd = "CREATE TABLE auto_dialer_jobs(" +
                    "ID BIGINT NOT NULL," +
                    "Type SMALLINT NOT NULL," +
                    "Caller varchar(80) NULL," +
                    "Callee varchar(80) NULL," +
                    "CallTime datetime NULL," +
                    "JobID varchar(60) NULL," +
                    "PRIMARY KEY (ID)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // No key here, unlike auto_dialer_jobs, so the same ID can appear in several rows.
            if (!this.SQLiteTableExists("auto_dialer_done"))
            {
                sqlCmd = "CREATE TABLE auto_dialer_done(" +
                    "ID BIGINT NOT NULL," +
                    "Type SMALLINT NOT NULL," +
                    "Caller varchar(80) NULL," +
                    "Callee varchar(80) NULL," +
                    "Result int NOT NULL," +
                    "CallInit datetime NULL," +
                    "CallBegin datetime NULL," +
                    "CallEnd datetime NULL," +
                    "DTMFs varchar(2048) NULL," +
                    "JobID varchar(60) NULL," +
                    "DetectResult int NULL," +
                    "FinalCode int NULL," +
                    "FinalDesc varchar(120) NULL," +
                    "CallID varchar(40) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // No ID column in SQLite, whereas the SQL Server version adds an identity ID, so SQL
            // that names ID works only against SQL Server. Every SQLite row still has the implicit
            // rowid.
            if (!this.SQLiteTableExists("cdr_pbx"))
            {
                sqlCmd = "CREATE TABLE cdr_pbx(" +
                    "Connected tinyint NOT NULL," +
                    "Caller varchar(80) NOT NULL," +
                    "Callee varchar(80) NOT NULL," +
                    "StartTime datetime NOT NULL," +
                    "EndTime datetime NOT NULL," +
                    "ACD_Name varchar(40) NULL," +
                    "ACD_In_Time datetime NULL," +
                    "ACD_Out_Time datetime NULL," +
                    "ACD_To_Exten varchar(40) NULL," +
                    "ACD_To_Agent varchar(40) NULL," +
                    "RecordFile varchar(256) NULL," +
                    "CallID varchar(40) NULL," +
                    "CallDir tinyint," +
                    "Transferred tinyint," +
                    "IVRKeys varchar(256)," +
                    "DiscReason varchar(256)," +
                    "ConfName varchar(80)," +
                    "HangupParty varchar(250)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Same ID difference as cdr_pbx; the ACD columns come first here, followed by the call
            // columns.
            if (!this.SQLiteTableExists("cdr_acd"))
            {
                sqlCmd = "CREATE TABLE cdr_acd(" +
                    "ACD_Name varchar(40) NOT NULL," +
                    "ACD_In_Time datetime NOT NULL," +
                    "ACD_Out_Time datetime NOT NULL," +
                    "ACD_To_Exten varchar(40) NULL," +
                    "ACD_To_Agent varchar(40) NULL," +
                    "Connected tinyint NOT NULL," +
                    "Caller varchar(80) NOT NULL," +
                    "Callee varchar(80) NOT NULL," +
                    "StartTime datetime NOT NULL," +
                    "EndTime datetime NOT NULL," +
                    "RecordFile varchar(256) NULL," +
                    "CallID varchar(40) NULL," +
                    "CallDir tinyint," +
                    "Transferred tinyint," +
                    "DiscReason varchar(256)," +
                    "HangupParty varchar(250)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // The cdr_pbx column set with Extension added and without IVRKeys or ConfName; it has
            // no ID in SQLite.
            if (!this.SQLiteTableExists("cdr_exten"))
            {
                sqlCmd = "CREATE TABLE cdr_exten(" +
                    "Extension varchar(80) NOT NULL," +
                    "Connected tinyint NOT NULL," +
                    "Caller varchar(80) NOT NULL," +
                    "Callee varchar(80) NOT NULL," +
                    "StartTime datetime NOT NULL," +
                    "EndTime datetime NOT NULL," +
                    "ACD_Name varchar(40) NULL," +
                    "ACD_In_Time datetime NULL," +
                    "ACD_Out_Time datetime NULL," +
                    "ACD_To_Exten varchar(40) NULL," +
                    "ACD_To_Agent varchar(40) NULL," +
                    "RecordFile varchar(256) NULL," +
                    "CallID varchar(40) NULL," +
                    "CallDir tinyint," +
                    "Transferred tinyint," +
                    "DiscReason varchar(256)," +
                    "HangupParty varchar(250)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // No ID column here, while the SQL Server version has an identity ID.
            if (!this.SQLiteTableExists("cdr_agent"))
            {
                sqlCmd = "CREATE TABLE cdr_agent(" +
                    "AgentCode varchar(40) NOT NULL," +
                    "Action tinyint NOT NULL," +
                    "LogTime datetime NOT NULL," +
                    "Extension varchar(80) NOT NULL," +
                    "Param1 varchar(80)," +
                    "Param2 varchar(80)," +
                    "Param3 varchar(80)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // The status_* tables have no keys, so duplicate rows are not blocked by the schema.
            if (!this.SQLiteTableExists("status_acd"))
            {
                sqlCmd = "CREATE TABLE status_acd(" +
                    "ACD_Name varchar(40) NOT NULL," +
                    "ACD_Type varchar(20) NOT NULL," +
                    "Agents varchar(1024) NULL," +
                    "Calls varchar(1024) NULL," +
                    "WaitTime varchar(1024) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("status_channel"))
            {
                sqlCmd = "CREATE TABLE status_channel(" +
                    "ChanID INT NOT NULL," +
                    "CallStatus varchar(40)," +
                    "Caller varchar(80) NOT NULL," +
                    "Callee varchar(80) NOT NULL," +
                    "CallStartTime datetime NULL," +
                    "LinkedExten varchar(80) NULL," +
                    "DTMFBuf varchar(80) NULL," +
                    "Dialplan varchar(40) NULL," +
                    "OutboundCallTask varchar(40) NULL," +
                    "ACD_Name varchar(40) NULL," +
                    "ACD_In_Time datetime NULL," +
                    "ACD_Out_Time datetime NULL," +
                    "ACD_To_Exten varchar(40) NULL," +
                    "ACD_To_Agent varchar(40) NULL," +
                    "RecordFile varchar(256) NULL," +
                    "CallID varchar(40) NULL," +
                    "AutoDialerId bigint NULL," +
                    "AutoDialerJobId varchar(60) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("status_exten"))
            {
                sqlCmd = "CREATE TABLE status_exten(" +
                    "ExtenID varchar(40) NOT NULL," +
                    "Name varchar(40) NULL," +
                    "IdleStartTime datetime NULL," +
                    "ChanIndex INT," +
                    "Agent varchar(40) NULL," +
                    "Status varchar(40) NULL," +
                    "Contact varchar(80) NULL," +
                    "RegTime datetime NULL," +
                    "RegExpireSec INT NULL," +
                    "UAName varchar(80) NULL," +
                    "NATType INT NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("status_sipaccount"))
            {
                sqlCmd = "CREATE TABLE status_sipaccount(" +
                    "AccID INT NOT NULL," +
                    "DisplayName varchar(80) NULL," +
                    "UserName varchar(80) NULL," +
                    "Status varchar(40) NULL," +
                    "DomainServer varchar(120) NULL," +
                    "ProxyServer varchar(120) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("status_agent"))
            {
                sqlCmd = "CREATE TABLE status_agent(" +
                    "AgentCode varchar(40) NOT NULL," +
                    "AgentName varchar(40) NULL," +
                    "Status varchar(40) NULL," +
                    "LoginTime datetime NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("status_parkingslot"))
            {
                sqlCmd = "CREATE TABLE status_parkingslot(" +
                    "Name varchar(80) NOT NULL," +
                    "Number varchar(80) NULL," +
                    "ParkedCall varchar(80) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("status_conferenceroom"))
            {
                sqlCmd = "CREATE TABLE status_conferenceroom(" +
                    "Name varchar(80) NOT NULL," +
                    "Chans varchar(1024) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLiteTableExists("status_plugin"))
            {
                sqlCmd = "CREATE TABLE status_plugin(" +
                    "Name varchar(80) NOT NULL," +
                    "Type varchar(40) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // ToEmail and VMFile are the only NOT NULL columns, so they must be set on every
            // insert.
            if (!this.SQLiteTableExists("voice_mailbox"))
            {
                sqlCmd = "CREATE TABLE voice_mailbox(" +
                    "Extension varchar(80) NULL," +
                    "ToEmail varchar(80) NOT NULL," +
                    "Caller varchar(80) NULL," +
                    "Callee varchar(80) NULL," +
                    "VMTime datetime NULL," +
                    "VMDuration INT," +
                    "VMFile varchar(256) NOT NULL," +
                    "VMStatus INT," +
                    "CallID varchar(40) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // No ID column in SQLite; the SQL Server version numbers rows with an identity ID, so
            // ordering by ID works only there.
            if (!this.SQLiteTableExists("opt_cmd"))
            {
                sqlCmd = "CREATE TABLE opt_cmd(" +
                    "CmdType SMALLINT NOT NULL," +
                    "CmdName varchar(80) NOT NULL," +
                    "CmdArgs varchar(1024) NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Like opt_cmd, this has no ID column in SQLite, while the SQL Server version adds an
            // identity key.
            if (!this.SQLiteTableExists("log_sys"))
            {
                sqlCmd = "CREATE TABLE log_sys(" +
                    "LogTime DateTime," +
                    "LogInfo varchar(2000)" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // DefDesc is varchar(8000), the largest sized varchar SQL Server allows; the same
            // definition is used in TestCfgTables.
            if (!this.SQLiteTableExists("cfg_openainodes"))
            {
                sqlCmd = "CREATE TABLE cfg_openainodes(" +
                    "NodeName varchar(180) NOT NULL," +
                    "APIKey varchar(250) NULL," +
                    "DefDesc varchar(8000) NULL," +
                    "Args varchar(250) NULL," +
                    "Menus varchar(250) NULL," +
                    "ModTag SmallInt NOT NULL" +
                    ")";

                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Creates any missing configuration table in the SQL Server database; TestTables calls it
        /// after the runtime tables. Existence is checked on a separate connection built from
        /// GetConnStr, but creation runs on myConn, so ConnectDB must have succeeded first or
        /// CreateCommand throws on the null field. Nothing is caught: the first failure stops the
        /// remaining checks and reaches the caller. Existing tables are never altered. SQLite
        /// returns at once because its schema comes from SQLiteCreateTables.
        /// </summary>
        public void TestCfgTables()
        {
            if (dbType < 0)
                return;

            // GetConnStr is rebuilt for every check; with unchanged settings it yields the same
            // string, so the pooled connection is reused.
            if (!this.SQLServerTableExists("cfg_sys", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_sys(" +
                    "CfgName varchar(180) NOT NULL," +
                    "CfgValue varchar(250) NULL," +
                    "ModTag SmallInt NOT NULL" +
                    ")";

                // A new command per table on the shared connection. CREATE TABLE names no schema,
                // so the table lands in the login's default schema, which is also where
                // SQLServerTableExists looks.
                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_security", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_security(" +
                    "ID INT NOT NULL," +
                    "WhiteOrBlack SmallInt NOT NULL," +
                    "FilterType SmallInt NOT NULL," +
                    "IPAddr varchar(250) NULL," +
                    "CallID varchar(250) NULL," +
                    "MacAddr varchar(250) NULL," +
                    "ModTag SmallInt NOT NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // In SQL Server a PRIMARY KEY creates a clustered index on ID by default; inserts must
            // supply the ID because it has no identity.
            if (!this.SQLServerTableExists("cfg_sipaccounts", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_sipaccounts(" +
                    "ID INT NOT NULL," +
                    "DisplayName varchar(80) NOT NULL," +
                    "UserName varchar(80) NOT NULL," +
                    "DomainServer varchar(120) NOT NULL," +
                    "ProxyServer varchar(120) NOT NULL," +
                    "AuthName varchar(80) NOT NULL," +
                    "Password varchar(80) NOT NULL," +
                    "ExpireSec INT NOT NULL," +
                    "RegWithProxyServer TinyInt NOT NULL," +
                    "DIDS varchar(1000) NOT NULL," +
                    "Disabled TinyInt NOT NULL," +
                    "ModTag SmallInt NOT NULL," +
                    "AcceptOtherID TinyInt NULL," +
                    "UseLocalIPInFrom TinyInt NULL," +
                    "MappedExten varchar(80) NULL," +
                    "AppendExtenID TinyInt NULL," +
                    "SIPProtocol TinyInt NULL," +
                    "SIPTrunk TinyInt NULL," +
                    "UseSRTP TinyInt NULL," +
                    "PRIMARY KEY (ID)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Same columns as the SQLite definition, but here the varchar lengths are enforced, so
            // values that are too long raise a truncation error instead of being stored.
            if (!this.SQLServerTableExists("cfg_extensions", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_extensions(" +
                    "UserName varchar(80) NOT NULL," +
                    "RealName varchar(80) NULL," +
                    "Password varchar(80) NOT NULL," +
                    "Email varchar(80) NULL," +
                    "AltPhoneNumber varchar(80)," +
                    "RegSDKTime BIGINT," +
                    "RegisterTime DATETIME," +
                    "RegisterExpire INT," +
                    "ContactAddr varchar(120)," +
                    "RegFromID varchar(120)," +
                    "RegToID varchar(120)," +
                    "UAName varchar(80)," +
                    "NATType INT," +
                    "MsgWaitingCount INT," +
                    "MsgTotalCount INT," +
                    "MsgAccount varchar(80)," +
                    "VoiceMsg varchar(80)," +
                    "PriorityLevel INT NOT NULL," +
                    "VirtualExtenDestAddr varchar(120)," +
                    "ACDCallMethod INT," +
                    "RingTimeoutSec INT," +
                    "CallForwardingPlan varchar(80)," +
                    "RecordCall TINYINT," +
                    "AcceptOtherID TINYINT," +
                    "RestSeconds INT," +
                    "VMBOn TINYINT," +
                    "VMBPrompt varchar(250)," +
                    "VMBEmail varchar(80)," +
                    "VMBMaxLength INT," +
                    "VMBPassword varchar(40)," +
                    "ModTag SmallInt NOT NULL," +
                    "AuthType INT," +
                    "OnlyAgentLogin TINYINT," +
                    "MappedContactAddr varchar(120)," +
                    "RegSrcIP varchar(120)," +
                    "RegSrcPort INT," +
                    "MultipleCall TINYINT NULL," +
                    "MaxRegExpSec INT NULL," +
                    "UseSRTP TINYINT NULL," +
                    "PRIMARY KEY (UserName)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_dialplans", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_dialplans(" +
                    "DialPlanName varchar(80) NOT NULL," +
                    "CallDirection SmallInt NOT NULL," +
                    "Caller varchar(80) NOT NULL," +
                    "Called varchar(80) NULL," +
                    "CallPlan varchar(80)," +
                    "DestAddress varchar(120)," +
                    "OutboundPreStrip varchar(40)," +
                    "OutboundPrepend varchar(40)," +
                    "OutboundSIPAcct INT," +
                    "OutboundCallerID varchar(40)," +
                    "ExtenPriorityLevel INT," +
                    "TimeLimited TINYINT," +
                    "TimeStartHour INT," +
                    "TimeStartMinute INT," +
                    "TimeEndHour INT," +
                    "TimeEndMinute INT," +
                    "TimeDay INT," +
                    "ExtenMembers varchar(2048)," +
                    "ModTag SmallInt NOT NULL," +
                    "DialPlanIndex INT NOT NULL," +
                    "PRIMARY KEY (DialPlanName)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_huntgroups", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_huntgroups(" +
                    "Name varchar(80) NOT NULL," +
                    "Type INT NOT NULL," +
                    "PlayMOH TINYINT," +
                    "MOHDir varchar(250) NULL," +
                    "DialplanDTMF varchar(20)," +
                    "DialplanName varchar(80)," +
                    "WaitTimeout INT," +
                    "WaitTimeoutTo varchar(80)," +
                    "VMBDTMF varchar(20)," +
                    "VMBOn TINYINT," +
                    "VMBPrompt varchar(250)," +
                    "VMBEmail varchar(250)," +
                    "VMBMaxLength INT," +
                    "VMBPassword varchar(40)," +
                    "AgentType INT," +
                    "Agents varchar(2048)," +
                    "ModTag SmallInt NOT NULL," +
                    "MaxNumOfCalls INT NULL," +
                    "CallForwardingType SmallInt NULL," +
                    "CallForwardingPlan varchar(80)," +
                    "PromptQueuePosition SmallInt NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_parkingslots", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_parkingslots(" +
                    "Name varchar(80) NOT NULL," +
                    "DTMFStr varchar(20)," +
                    "PlayMOH TINYINT," +
                    "MOHDir varchar(250) NULL," +
                    "DialplanDTMF varchar(20)," +
                    "DialplanName varchar(80)," +
                    "WaitTimeout INT," +
                    "WaitTimeoutTo varchar(80)," +
                    "VMBDTMF varchar(20)," +
                    "VMBOn TINYINT," +
                    "VMBPrompt varchar(250)," +
                    "VMBEmail varchar(250)," +
                    "VMBMaxLength INT," +
                    "VMBPassword varchar(40)," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_dests", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_dests(" +
                    "TYPE INT NOT NULL," +
                    "Addr varchar(120) NOT NULL," +
                    "RingTimeout INT," +
                    "BelongTo varchar(80) NOT NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_ringgroups", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_ringgroups(" +
                    "Name varchar(80) NOT NULL," +
                    "Type INT NOT NULL," +
                    "PlayMOH TINYINT," +
                    "MOHDir varchar(250) NULL," +
                    "VMBOn TINYINT," +
                    "VMBPrompt varchar(250)," +
                    "VMBEmail varchar(250)," +
                    "VMBMaxLength INT," +
                    "VMBPassword varchar(40)," +
                    "AnswerCallFirst TINYINT," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_paginggroups", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_paginggroups(" +
                    "Name varchar(80) NOT NULL," +
                    "DID varchar(40) NULL," +
                    "UseGroupName SmallInt NULL," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_monitorgroups", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_monitorgroups(" +
                    "Name varchar(80) NOT NULL," +
                    "Number varchar(20)," +
                    "PasswordPrompt varchar(250)," +
                    "Password varchar(60)," +
                    "KeyBargeIn varchar(20)," +
                    "KeyBargeOut varchar(20)," +
                    "KeyWhisper varchar(20)," +
                    "ExtenPrompt varchar(250)," +
                    "ExtenAll TINYINT," +
                    "Extensions varchar(2048)," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_agents", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_agents(" +
                    "Name varchar(80) NOT NULL," +
                    "Code varchar(40) NOT NULL," +
                    "Password varchar(60)," +
                    "RecordCall TINYINT," +
                    "AtExten varchar(80)," +
                    "LogInTime DATETIME," +
                    "LogOutTime DATETIME," +
                    "ModTag SmallInt NOT NULL," +
                    "SkillLevel SmallInt NULL," +
                    "Paused TinyInt NULL," +
                    "PRIMARY KEY (Code)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_ivrsubitems", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_ivrsubitems(" +
                    "DTMFStr varchar(20) NOT NULL," +
                    "IVRMenuAction INT NOT NULL," +
                    "IVRMenuSoundFile varchar(250)," +
                    "IVRMenuTransferTo varchar(120)," +
                    "BelongTo varchar(80)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_ivrs", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_ivrs(" +
                    "MenuName varchar(80) NOT NULL," +
                    "Action INT NOT NULL," +
                    "MenuSound varchar(250) NOT NULL," +
                    "TransferTo varchar(120)," +
                    "MenuDTMFWaitMS INT," +
                    "DTMFAcceptExtenWaitMS INT," +
                    "DTMFAcceptExten TINYINT," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (MenuName)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_autodialertasks", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_autodialertasks(" +
                    "Name varchar(80) NOT NULL," +
                    "Enabled TINYINT NOT NULL," +
                    "TypeCode SMALLINT NOT NULL," +
                    "SIPAcct varchar(80)," +
                    "DialPlan varchar(80)," +
                    "RingTimeout INT," +
                    "MaxSimCalls INT," +
                    "ModTag SmallInt NOT NULL," +
                    "EnableDetect TinyINT NULL," +
                    "DiscAfterDetect TinyINT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_pickupgroups", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_pickupgroups(" +
                    "Name varchar(80) NOT NULL," +
                    "MemberType INT NOT NULL," +
                    "Members varchar(2048)," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (Name)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_conferencerooms", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_conferencerooms(" +
                    "Name varchar(80) NOT NULL," +
                    "ModTag SmallInt NOT NULL," +
                    "MaxCallNum INT NOT NULL," +
                    "JoinPrompt varchar(256)," +
                    "LeavePrompt varchar(256)," +
                    "MOHDir varchar(256)," +
                    "DiscCall TinyINT," +
                    "HostPW varchar(256)," +
                    "HostPrompt varchar(256)," +
                    "RecordCall TinyINT," +
                    "EveryonePW TinyINT," +
                    "PRIMARY KEY (Name)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_calllimit", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_calllimit(" +
                    "DialPlan varchar(80) NOT NULL," +
                    "Seconds INT NOT NULL," +
                    "RoundupSeconds INT NOT NULL," +
                    "ModTag SmallInt NOT NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Callee and Caller are limited to 20 characters in this SQL Server table.
            if (!this.SQLServerTableExists("cfg_blacklist", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_blacklist(" +
                    "ID INT NOT NULL," +
                    "Callee varchar(20) NOT NULL," +
                    "Caller varchar(20) NULL," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (ID)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_attrdef", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_attrdef(" +
                    "AttrType INT NOT NULL," +
                    "AttrName varchar(80) NOT NULL," +
                    "AttrDesc varchar(256) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_attrs", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_attrs(" +
                    "AttrType INT NOT NULL," +
                    "AttrItemId varchar(80) NOT NULL," +
                    "AttrItemValue varchar(256) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cfg_callback", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_callback(" +
                    "ID INT NOT NULL," +
                    "Callee varchar(40) NOT NULL," +
                    "Caller varchar(40) NULL," +
                    "DialPlan varchar(80) NULL," +
                    "Exten varchar(80) NULL," +
                    "ExtraAttr varchar(80)," +
                    "ModTag SmallInt NOT NULL," +
                    "PRIMARY KEY (ID)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // DefDesc at varchar(8000) is the largest sized varchar SQL Server accepts; longer
            // text would need varchar(max).
            if (!this.SQLServerTableExists("cfg_openainodes", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE cfg_openainodes(" +
                    "NodeName varchar(180) NOT NULL," +
                    "APIKey varchar(250) NULL," +
                    "DefDesc varchar(8000) NULL," +
                    "Args varchar(250) NULL," +
                    "Menus varchar(250) NULL," +
                    "ModTag SmallInt NOT NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Entry point for building the SQL Server schema. It creates the missing runtime tables
        /// (auto dialer, call records, status, mailbox, command and log), then calls TestCfgTables
        /// for the configuration tables. It needs an open myConn from ConnectDB. SQLite returns at
        /// once because ConnectDB has already built its schema. An exception from any step
        /// propagates and leaves the later tables uncreated until the next call.
        /// </summary>
        public void TestTables()
        {
            if (dbType < 0)
                return;

            if (!this.SQLServerTableExists("auto_dialer_jobs", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE auto_dialer_jobs(" +
                    "ID BIGINT NOT NULL," +
                    "Type SMALLINT NOT NULL," +
                    "Caller varchar(80) NULL," +
                    "Callee varchar(80) NULL," +
                    "CallTime datetime NULL," +
                    "JobID varchar(60) NULL," +
                    "PRIMARY KEY (ID)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("auto_dialer_done", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE auto_dialer_done(" +
                    "ID BIGINT NOT NULL," +
                    "Type SMALLINT NOT NULL," +
                    "Caller varchar(80) NULL," +
                    "Callee varchar(80) NULL," +
                    "Result int NOT NULL," +
                    "CallInit datetime NULL," +
                    "CallBegin datetime NULL," +
                    "CallEnd datetime NULL," +
                    "DTMFs varchar(2048) NULL," +
                    "JobID varchar(60) NULL," +
                    "DetectResult int NULL," +
                    "FinalCode int NULL," +
                    "FinalDesc varchar(120) NULL," +
                    "CallID varchar(40) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cdr_pbx", GetConnStr()))
            {
                // ID is IDENTITY(1,1): the server numbers rows 1, 2, 3 and so on, and rejects an
                // explicit ID unless IDENTITY_INSERT is on, so inserts leave ID out. PRIMARY KEY
                // CLUSTERED stores the rows in ID order.
                string sqlCmd = "CREATE TABLE cdr_pbx(" +
                    "ID bigint IDENTITY(1,1) PRIMARY KEY CLUSTERED," +
                    "Connected tinyint NOT NULL," +
                    "Caller varchar(80) NOT NULL," +
                    "Callee varchar(80) NOT NULL," +
                    "StartTime datetime NOT NULL," +
                    "EndTime datetime NOT NULL," +
                    "ACD_Name varchar(40) NULL," +
                    "ACD_In_Time datetime NULL," +
                    "ACD_Out_Time datetime NULL," +
                    "ACD_To_Exten varchar(40) NULL," +
                    "ACD_To_Agent varchar(40) NULL," +
                    "RecordFile varchar(256) NULL," +
                    "CallID varchar(40) NULL," +
                    "CallDir tinyint," +
                    "Transferred tinyint," +
                    "IVRKeys varchar(256)," +
                    "DiscReason varchar(256)," +
                    "ConfName varchar(80)," +
                    "HangupParty varchar(250)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cdr_acd", GetConnStr()))
            {
                // Same server-numbered clustered ID as cdr_pbx, which the SQLite version lacks.
                string sqlCmd = "CREATE TABLE cdr_acd(" +
                    "ID bigint IDENTITY(1,1) PRIMARY KEY CLUSTERED," +
                    "ACD_Name varchar(40) NOT NULL," +
                    "ACD_In_Time datetime NOT NULL," +
                    "ACD_Out_Time datetime NOT NULL," +
                    "ACD_To_Exten varchar(40) NULL," +
                    "ACD_To_Agent varchar(40) NULL," +
                    "Connected tinyint NOT NULL," +
                    "Caller varchar(80) NOT NULL," +
                    "Callee varchar(80) NOT NULL," +
                    "StartTime datetime NOT NULL," +
                    "EndTime datetime NOT NULL," +
                    "RecordFile varchar(256) NULL," +
                    "CallID varchar(40) NULL," +
                    "CallDir tinyint," +
                    "Transferred tinyint," +
                    "DiscReason varchar(256)," +
                    "HangupParty varchar(250)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cdr_exten", GetConnStr()))
            {
                // Same identity key as cdr_pbx; inserts leave ID out.
                string sqlCmd = "CREATE TABLE cdr_exten(" +
                    "ID bigint IDENTITY(1,1) PRIMARY KEY CLUSTERED," +
                    "Extension varchar(80) NOT NULL," +
                    "Connected tinyint NOT NULL," +
                    "Caller varchar(80) NOT NULL," +
                    "Callee varchar(80) NOT NULL," +
                    "StartTime datetime NOT NULL," +
                    "EndTime datetime NOT NULL," +
                    "ACD_Name varchar(40) NULL," +
                    "ACD_In_Time datetime NULL," +
                    "ACD_Out_Time datetime NULL," +
                    "ACD_To_Exten varchar(40) NULL," +
                    "ACD_To_Agent varchar(40) NULL," +
                    "RecordFile varchar(256) NULL," +
                    "CallID varchar(40) NULL," +
                    "CallDir tinyint," +
                    "Transferred tinyint," +
                    "DiscReason varchar(256)," +
                    "HangupParty varchar(250)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("cdr_agent", GetConnStr()))
            {
                // Same identity key as the other cdr tables.
                string sqlCmd = "CREATE TABLE cdr_agent(" +
                    "ID bigint IDENTITY(1,1) PRIMARY KEY CLUSTERED," +
                    "AgentCode varchar(40) NOT NULL," +
                    "Action tinyint NOT NULL," +
                    "LogTime datetime NOT NULL," +
                    "Extension varchar(80) NOT NULL," +
                    "Param1 varchar(80)," +
                    "Param2 varchar(80)," +
                    "Param3 varchar(80)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // Status tables are created without any key or identity, matching their SQLite
            // versions.
            if (!this.SQLServerTableExists("status_acd", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE status_acd(" +
                    "ACD_Name varchar(40) NOT NULL," +
                    "ACD_Type varchar(20) NOT NULL," +
                    "Agents varchar(1024) NULL," +
                    "Calls varchar(1024) NULL," +
                    "WaitTime varchar(1024) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("status_channel", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE status_channel(" +
                    "ChanID INT NOT NULL," +
                    "CallStatus varchar(40)," +
                    "Caller varchar(80) NOT NULL," +
                    "Callee varchar(80) NOT NULL," +
                    "CallStartTime datetime NULL," +
                    "LinkedExten varchar(80) NULL," +
                    "DTMFBuf varchar(80) NULL," +
                    "Dialplan varchar(40) NULL," +
                    "OutboundCallTask varchar(40) NULL," +
                    "ACD_Name varchar(40) NULL," +
                    "ACD_In_Time datetime NULL," +
                    "ACD_Out_Time datetime NULL," +
                    "ACD_To_Exten varchar(40) NULL," +
                    "ACD_To_Agent varchar(40) NULL," +
                    "RecordFile varchar(256) NULL," +
                    "CallID varchar(40) NULL," +
                    "AutoDialerId bigint NULL," +
                    "AutoDialerJobId varchar(60) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("status_exten", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE status_exten(" +
                    "ExtenID varchar(40) NOT NULL," +
                    "Name varchar(40) NULL," +
                    "IdleStartTime datetime NULL," +
                    "ChanIndex INT," +
                    "Agent varchar(40) NULL," +
                    "Status varchar(40) NULL," +
                    "Contact varchar(80) NULL," +
                    "RegTime datetime NULL," +
                    "RegExpireSec INT NULL," +
                    "UAName varchar(80) NULL," +
                    "NATType INT NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("status_sipaccount", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE status_sipaccount(" +
                    "AccID INT NOT NULL," +
                    "DisplayName varchar(80) NULL," +
                    "UserName varchar(80) NULL," +
                    "Status varchar(40) NULL," +
                    "DomainServer varchar(120) NULL," +
                    "ProxyServer varchar(120) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("status_agent", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE status_agent(" +
                    "AgentCode varchar(40) NOT NULL," +
                    "AgentName varchar(40) NULL," +
                    "Status varchar(40) NULL," +
                    "LoginTime datetime NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("status_parkingslot", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE status_parkingslot(" +
                    "Name varchar(80) NOT NULL," +
                    "Number varchar(80) NULL," +
                    "ParkedCall varchar(80) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("status_conferenceroom", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE status_conferenceroom(" +
                    "Name varchar(80) NOT NULL," +
                    "Chans varchar(1024) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("status_plugin", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE status_plugin(" +
                    "Name varchar(80) NOT NULL," +
                    "Type varchar(40) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("voice_mailbox", GetConnStr()))
            {
                string sqlCmd = "CREATE TABLE voice_mailbox(" +
                    "Extension varchar(80) NULL," +
                    "ToEmail varchar(80) NOT NULL," +
                    "Caller varchar(80) NULL," +
                    "Callee varchar(80) NULL," +
                    "VMTime datetime NULL," +
                    "VMDuration INT," +
                    "VMFile varchar(256) NOT NULL," +
                    "VMStatus INT," +
                    "CallID varchar(40) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("opt_cmd", GetConnStr()))
            {
                // The identity ID gives each row an increasing number, so rows can be read back in
                // insertion order by ID on SQL Server.
                string sqlCmd = "CREATE TABLE opt_cmd(" +
                    "ID bigint IDENTITY(1,1) PRIMARY KEY CLUSTERED," +
                    "CmdType SMALLINT NOT NULL," +
                    "CmdName varchar(80) NOT NULL," +
                    "CmdArgs varchar(1024) NULL" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            if (!this.SQLServerTableExists("log_sys", GetConnStr()))
            {
                // Identity key as in opt_cmd, so log rows can be read back in insertion order by
                // ID.
                string sqlCmd = "CREATE TABLE log_sys(" +
                    "ID bigint IDENTITY(1,1) PRIMARY KEY CLUSTERED," +
                    "LogTime DateTime," +
                    "LogInfo varchar(2000)" +
                    ")";

                var cmd = myConn.CreateCommand();
                cmd.CommandText = sqlCmd;
                cmd.ExecuteNonQuery();
            }

            // The configuration tables come last, so a failure among the runtime tables above
            // stops before any configuration table is checked.
            this.TestCfgTables();
        }

        /// <summary>
        /// Runs sqlstr as is, with no parameters, on the shared connection and returns an open
        /// reader. The caller owns the reader and must close it: GetConnStr does not enable
        /// MultipleActiveResultSets, so with SqlClient a second command on myConn fails while this
        /// reader is open. Null means either a failure, which is logged through env when env is not
        /// null, or a dbType below -1. If ConnectDB failed, CreateCommand throws on the null field
        /// and the catch turns that into null.
        /// </summary>
        public System.Data.Common.DbDataReader ExcuteQuerySQL(string sqlstr, GTSIPPBXEnv env)
        {
            try
            {
                if (dbType >= 0)
                {
                    var cmd = myConn.CreateCommand();
                    // CommandTimeout is in seconds, so a SQL Server query that takes longer than 3
                    // seconds raises a timeout, and the catch then turns it into null.
                    cmd.CommandTimeout = 3;
                    cmd.CommandText = sqlstr;
                    return cmd.ExecuteReader();
                }
                else if (dbType == -1)
                {
                    var cmd = sqliteConn.CreateCommand();
                    cmd.CommandTimeout = 3;
                    cmd.CommandText = sqlstr;
                    return cmd.ExecuteReader();
                }
            }
            catch (Exception ex)
            {
                // env may be null, in which case the error is dropped without a trace. Otherwise
                // the same message goes to both LogoutText and LOG_Trace.
                if (env != null) {
                    env.LogoutText(ex.Message);
                    env.LOG_Trace(1, ex.Message);
                }
                return null;
            }

            // Reached only when dbType is below -1, since both branches above return.
            return null;
        }

        /// <summary>
        /// Runs a statement that returns no rows on the shared connection and returns the row count
        /// reported by the provider. A failure, a null connection and a dbType below -1 all give 0,
        /// the same as a statement that changed no rows, so 0 by itself does not show success. For
        /// statements other than INSERT, UPDATE and DELETE, SqlClient reports -1.
        /// </summary>
        public int ExcuteNonQuerySQL(string sqlstr, GTSIPPBXEnv env)
        {
            try
            {
                if (dbType >= 0)
                {
                    var cmd = myConn.CreateCommand();
                    // The same 3-second limit as in ExcuteQuerySQL; a timeout ends in the catch
                    // and returns 0.
                    cmd.CommandTimeout = 3;
                    cmd.CommandText = sqlstr;
                    return cmd.ExecuteNonQuery();
                }
                else if (dbType == -1)
                {
                    // Typed as the base DbCommand here; the calls that follow are the same as on
                    // the SQL Server branch.
                    System.Data.Common.DbCommand cmd = sqliteConn.CreateCommand();
                    cmd.CommandTimeout = 3;
                    cmd.CommandText = sqlstr;
                    return cmd.ExecuteNonQuery();
                }
                else return 0;
            }
            catch (Exception ex)
            {
                // With a null env the failure leaves no log entry, and the caller sees only the 0
                // return value.
                if (env != null)
                {
                    env.LogoutText(ex.Message);
                    env.LOG_Trace(1, ex.Message);
                }

                return 0;
            }
        }
    }
}
