using System;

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
            return SaveSecurityFilter(ft, db_set, log, true);
        }

        public static bool UpdateSecurityFilterInDB(IPFilter ft, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSecurityFilter(ft, db_set, log, false);
        }

        public static bool RemoveSecurityFilterFromDB(IPFilter ft, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // True only when exactly one row with this DBIdx was deleted; a missing row or a
            // failed statement (-1) both give false.
            return Exec(db_set, log, "DELETE FROM cfg_security WHERE ID = @p0", ft.DBIdx) == 1;
        }

        private static bool SaveSecurityFilter(IPFilter ft, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // ID is the key column, so an update finds its row by ft.DBIdx and an insert adds the
            // row with ModTag 0.
            return SaveRow(db_set, log, "cfg_security", "ID, WhiteOrBlack, FilterType, IPAddr, CallID, MacAddr", insert,
                ft.DBIdx, ft.WhiteOrBlack, ft.FilterType, ft.IPAddr, ft.CallID, ft.MACAddr);
        }
    }
}
