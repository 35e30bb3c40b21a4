// PLACEHOLDER (skeleton): surface of SIPPBXCFGDB; bodies come with its issue.
using System;
namespace SIPPBXv3
{
    public static partial class SIPPBXCFGDB
    {
        public static bool LoadAllCfgFromDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, SIPPBXLog log) { return false; }
        public static bool LoadCallLimitConfigFromDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static string GetSysPBXVersionSettingsFromDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return ""; }
        public static bool GetSysProxySiteSettingsFromDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool GetPBXLicOwner(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool RefreshDialplansConfig(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool RefreshAutoDialerTasks(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool AddDialPlanToDB(SIPPBXDialPlan dp, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool ExchangeDialPlanInDB(SIPPBXDialPlan dp1, SIPPBXDialPlan dp2, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool AddAutoDialerTasksToDB(AutoDialerTask task, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateAutoDialerTaskInDB(AutoDialerTask task, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool AddParkingSlotToDB(SIPPBXParkingSlot ps, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateParkingSlotInDB(SIPPBXParkingSlot ps, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool RemoveParkingSlotFromDB(SIPPBXParkingSlot ps, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateCallLimitInDB(CallLimit cl, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log, int opt) { return false; }
        public static bool UpdateExtensionVMBInDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool SaveExtensionStatusConfigToDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateAgentStatusInDB(SIPPBXAgent agent, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateAgentPausedStatusIntoDB(SIPPBXAgent agent, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateLoadBalanceConfig(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateSysCDROptionToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateSysNetworkSettingsToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateSysOptionsToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateSysProxySiteToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateSysRegLicKeyToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateSysServerFoldersToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
        public static bool UpdateSysSpecialNumberToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log) { return false; }
    }
}
