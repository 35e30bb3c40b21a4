using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;

namespace SIPPBXv3
{
    /// <summary>
    /// Writes of the window's dialogs for SIP accounts, extensions, dial plans and IVR menus. Each
    /// method writes the rows in the form the tables of DBServerSetting define, so that
    /// LoadAllCfgFromDB gives them back, and returns false when the database refused the write.
    /// </summary>
    public static partial class SIPPBXCFGDB
    {
        private static readonly string[] SIPAcctCols = { "ID", "DisplayName", "UserName", "DomainServer", "ProxyServer",
            "AuthName", "Password", "ExpireSec", "RegWithProxyServer", "DIDS", "Disabled", "ModTag", "AcceptOtherID",
            "UseLocalIPInFrom", "MappedExten", "AppendExtenID", "SIPProtocol", "SIPTrunk", "UseSRTP" };

        private static readonly string[] ExtenCols = { "UserName", "RealName", "Password", "Email", "AltPhoneNumber",
            "MsgAccount", "VoiceMsg", "PriorityLevel", "VirtualExtenDestAddr", "ACDCallMethod", "RingTimeoutSec",
            "CallForwardingPlan", "RecordCall", "AcceptOtherID", "RestSeconds", "VMBOn", "VMBPrompt", "VMBEmail",
            "VMBMaxLength", "VMBPassword", "ModTag", "AuthType", "OnlyAgentLogin", "MultipleCall", "MaxRegExpSec", "UseSRTP" };

        private static readonly string[] DialPlanCols = { "DialPlanName", "CallDirection", "Caller", "Called", "CallPlan",
            "DestAddress", "OutboundPreStrip", "OutboundPrepend", "OutboundSIPAcct", "OutboundCallerID", "ExtenPriorityLevel",
            "TimeLimited", "TimeStartHour", "TimeStartMinute", "TimeEndHour", "TimeEndMinute", "TimeDay", "ExtenMembers", "ModTag" };

        private static readonly string[] IVRCols = { "MenuName", "Action", "MenuSound", "TransferTo", "MenuDTMFWaitMS",
            "DTMFAcceptExtenWaitMS", "DTMFAcceptExten", "ModTag" };

        private static object[] SIPAcctValues(SIPAccount acct)
        {
            return new object[] { acct.AccID, acct.DisplayName, acct.UserName, acct.DomainServer, acct.ProxyServer,
                acct.AuthName, acct.Password, acct.ExpireSec, acct.RegWithProxyServer ? 1 : 0, String.Join(";", acct.DIDList),
                acct.Disabled ? 1 : 0, 0, acct.OutboundAcceptOtherID ? 1 : 0, acct.UseLocalIPInFrom ? 1 : 0, acct.MappedExten,
                acct.OutboundAppendExtenID ? 1 : 0, acct.SIPProtocol, acct.SIPTrunk, acct.UseSRTP };
        }

        private static object[] ExtenValues(SIPPBXExten extn)
        {
            VoiceMailBox vmb = extn.vmb;
            return new object[] { extn.UserName, extn.RealName, extn.Password, extn.Email, extn.AlternativePhoneNumber,
                extn.MsgAccount, extn.VoiceMsg, (long)extn.PriorityLevel, extn.VirtualExtenDestAddr, extn.ACDCallMethod,
                extn.RingTimeoutSec, extn.CallForwardingPlan, extn.RecordCall ? 1 : 0, extn.bAcceptOtherID ? 1 : 0,
                extn.RestSeconds, vmb != null ? 1 : 0, vmb != null ? vmb.vmbPrompt : "", vmb != null ? vmb.vmbEmailAddr : "",
                vmb != null ? vmb.maxLengthInSecond : 0, vmb != null ? vmb.vmbPassword : "", 0, extn.AuthType,
                extn.bOnlyAgentLogin ? 1 : 0, extn.bMultipleCalls ? 1 : 0, (long)extn.RegMaxExp, extn.UseSRTP };
        }

        private static object[] DialPlanValues(SIPPBXDialPlan dp)
        {
            // TimeDay holds one bit per weekday, bit 0 for Monday as TimeDays[0].
            int nDays = 0;
            for (int i = 0; i < 7; i++)
            {
                if (dp.TimeDays[i] != 0)
                    nDays |= (1 << i);
            }
            string sMembers = (dp.MemberList == null) ? "" : dp.MemberList.mb_type + ":" + String.Join(",", dp.MemberList.members);
            return new object[] { dp.planName, (int)dp.CallDirection, dp.CallerID, dp.CalledID, ((int)dp.CallPlan).ToString(),
                dp.DestAddress, dp.OutboundPreStrip, dp.OutboundPrepend, dp.OutboundSIPAcct, dp.OutboundCallerID,
                (long)dp.ExtenPriorityLevel, dp.TimeLimited ? 1 : 0, dp.TimeStartHour, dp.TimeStartMinute, dp.TimeEndHour,
                dp.TimeEndMinute, nDays, sMembers, 0 };
        }

        private static object[] IVRValues(SIPPBXIVR ivr)
        {
            return new object[] { ivr.name, ivr.action, ivr.sound_file, ivr.transfer_to, ivr.menu_dtmf_wait_ms,
                ivr.dtmf_accept_exten_wait_ms, ivr.dtmf_accept_exten ? 1 : 0, 0 };
        }

        /// <summary>
        /// Runs one statement with the values as parameters @p0, @p1 ... on SQL Server (dbType 0 and
        /// up) or SQLite (dbType -1). Returns the rows changed, or -1 when the statement failed.
        /// </summary>
        private static int ExecDialogs1SQL(DBServerSetting db_set, SIPPBXLog log, string sql, object[] values)
        {
            try
            {
                DbCommand cmd;
                if (db_set.dbType >= 0)
                    cmd = new SqlCommand(sql, db_set.myConn);
                else if (db_set.dbType == -1)
                    cmd = new SQLiteCommand(sql, db_set.sqliteConn);
                else
                    return -1;
                cmd.CommandTimeout = 3;
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter par = cmd.CreateParameter();
                    par.ParameterName = "@p" + i;
                    par.Value = values[i] ?? "";
                    cmd.Parameters.Add(par);
                }
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.LogoutText(ex.Message);
                return -1;
            }
        }

        private static bool InsertDialogs1Row(DBServerSetting db_set, SIPPBXLog log, string table, string[] cols, object[] values)
        {
            string sPars = "@p0";
            for (int i = 1; i < cols.Length; i++)
                sPars += ", @p" + i;
            return ExecDialogs1SQL(db_set, log, "INSERT INTO " + table + "(" + String.Join(", ", cols) + ") VALUES(" + sPars + ")", values) == 1;
        }

        /// <summary>
        /// Updates the row whose first column equals the first value; the first column itself is kept.
        /// </summary>
        private static bool UpdateDialogs1Row(DBServerSetting db_set, SIPPBXLog log, string table, string[] cols, object[] values)
        {
            string sSet = cols[1] + " = @p1";
            for (int i = 2; i < cols.Length; i++)
                sSet += ", " + cols[i] + " = @p" + i;
            return ExecDialogs1SQL(db_set, log, "UPDATE " + table + " SET " + sSet + " WHERE " + cols[0] + " = @p0", values) == 1;
        }

        private static bool DeleteDialogs1Rows(DBServerSetting db_set, SIPPBXLog log, string table, string keyCol, object key)
        {
            return ExecDialogs1SQL(db_set, log, "DELETE FROM " + table + " WHERE " + keyCol + " = @p0", new object[] { key }) >= 0;
        }

        public static bool AddSIPAccountToDB(SIPAccount acct, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return InsertDialogs1Row(db_set, log, "cfg_sipaccounts", SIPAcctCols, SIPAcctValues(acct));
        }

        public static bool UpdateSIPAccountInDB(SIPAccount acct, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return UpdateDialogs1Row(db_set, log, "cfg_sipaccounts", SIPAcctCols, SIPAcctValues(acct));
        }

        public static bool RemoveSIPAccountFromDB(SIPAccount acct, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return DeleteDialogs1Rows(db_set, log, "cfg_sipaccounts", "ID", acct.AccID);
        }

        /// <summary>
        /// The extension's row carries its voice mail box (VMB columns); its attributes (caller ID
        /// block, PIN code) go to cfg_attrs through SaveAttrs.
        /// </summary>
        public static bool AddExtensionToDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            if (!InsertDialogs1Row(db_set, log, "cfg_extensions", ExtenCols, ExtenValues(extn)))
                return false;
            return extn.SaveAttrs(pbxMain, pbx, env, db_set, log);
        }

        public static bool UpdateExtensionInDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            if (!UpdateDialogs1Row(db_set, log, "cfg_extensions", ExtenCols, ExtenValues(extn)))
                return false;
            return extn.SaveAttrs(pbxMain, pbx, env, db_set, log);
        }

        public static bool RemoveExtensionFromDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            if (!DeleteDialogs1Rows(db_set, log, "cfg_extensions", "UserName", extn.UserName))
                return false;
            return extn.DelAttrs(pbxMain, pbx, env, db_set, log);
        }

        /// <summary>
        /// Rewrites every column of the plan's row but its name and DialPlanIndex, so the plan
        /// keeps its place in the order.
        /// </summary>
        public static bool UpdateDialPlanInDB(SIPPBXDialPlan dp, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return UpdateDialogs1Row(db_set, log, "cfg_dialplans", DialPlanCols, DialPlanValues(dp));
        }

        public static bool RemoveDialPlanFromDB(SIPPBXDialPlan dp, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return DeleteDialogs1Rows(db_set, log, "cfg_dialplans", "DialPlanName", dp.planName);
        }

        /// <summary>
        /// One cfg_ivrs row for the menu, and one cfg_ivrsubitems row (BelongTo = menu name) for
        /// each key with the sound, action and destination of its submenu.
        /// </summary>
        public static bool AddIVRMenuToDB(SIPPBXIVR ivr, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return InsertDialogs1Row(db_set, log, "cfg_ivrs", IVRCols, IVRValues(ivr)) && AddIVRSubItemsToDB(ivr, db_set, log);
        }

        public static bool UpdateIVRMenuInDB(SIPPBXIVR ivr, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return UpdateDialogs1Row(db_set, log, "cfg_ivrs", IVRCols, IVRValues(ivr))
                && DeleteDialogs1Rows(db_set, log, "cfg_ivrsubitems", "BelongTo", ivr.name) && AddIVRSubItemsToDB(ivr, db_set, log);
        }

        public static bool RemoveIVRMenuFromDB(SIPPBXIVR ivr, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return DeleteDialogs1Rows(db_set, log, "cfg_ivrsubitems", "BelongTo", ivr.name)
                && DeleteDialogs1Rows(db_set, log, "cfg_ivrs", "MenuName", ivr.name);
        }

        private static bool AddIVRSubItemsToDB(SIPPBXIVR ivr, DBServerSetting db_set, SIPPBXLog log)
        {
            string[] cols = { "DTMFStr", "IVRMenuAction", "IVRMenuSoundFile", "IVRMenuTransferTo", "BelongTo" };
            foreach (SIPPBXDTMF dtmf in ivr.dtmfs)
            {
                SIPPBXIVR sub = dtmf.IVRMenu ?? new SIPPBXIVR();
                if (!InsertDialogs1Row(db_set, log, "cfg_ivrsubitems", cols, new object[] { dtmf.DTMFStr, sub.action, sub.sound_file, sub.transfer_to, ivr.name }))
                    return false;
            }
            return true;
        }
    }
}
