using System;
using System.Data.Common;

namespace SIPPBXv3
{
    /// <summary>
    /// The rows of cfg_security, written by the window's Security dialog; one row per IPFilter,
    /// ID being its DBIdx.
    /// </summary>
    public static partial class SIPPBXCFGDB
    {
        public static bool AddSecurityFilterToDB(IPFilter ft, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return RunSecurityFilterSQL("INSERT INTO cfg_security(ID, WhiteOrBlack, FilterType, IPAddr, CallID, MacAddr, ModTag) VALUES(@id, @wb, @type, @ip, @callid, @mac, 0)", ft, db_set, log);
        }

        public static bool UpdateSecurityFilterInDB(IPFilter ft, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return RunSecurityFilterSQL("UPDATE cfg_security SET WhiteOrBlack=@wb, FilterType=@type, IPAddr=@ip, CallID=@callid, MacAddr=@mac WHERE ID=@id", ft, db_set, log);
        }

        public static bool RemoveSecurityFilterFromDB(IPFilter ft, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return RunSecurityFilterSQL("DELETE FROM cfg_security WHERE ID=@id", ft, db_set, log);
        }

        /// <summary>
        /// Runs one statement on the SQL Server (dbType 0 and up) or SQLite (-1) connection with
        /// the filter's fields as parameters. True when a row was written.
        /// </summary>
        private static bool RunSecurityFilterSQL(string sql, IPFilter ft, DBServerSetting db_set, SIPPBXLog log)
        {
            try
            {
                DbCommand cmd;
                if (db_set.dbType >= 0) cmd = db_set.myConn.CreateCommand();
                else if (db_set.dbType == -1) cmd = db_set.sqliteConn.CreateCommand();
                else return false;
                cmd.CommandTimeout = 3;
                cmd.CommandText = sql;
                object[] values = { ft.DBIdx, ft.WhiteOrBlack, ft.FilterType, ft.IPAddr, ft.CallID, ft.MACAddr };
                string[] names = { "@id", "@wb", "@type", "@ip", "@callid", "@mac" };
                for (int i = 0; i < names.Length; i++)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = names[i];
                    p.Value = values[i] ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                return cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception x)
            {
                if (log != null)
                    log.LogoutText(x.ToString());
                return false;
            }
        }
    }
}
