using System;
using System.Collections.Generic;

namespace SIPPBXv3
{
    /// <summary>
    /// Writes of the window's dialogs for SIP accounts, extensions, dial plans and IVR menus, in
    /// the row form the loaders of this class read back. Each returns false when the database
    /// refused the write.
    /// </summary>
    public static partial class SIPPBXCFGDB
    {
        private static bool SaveSIPAccount(SIPAccount acct, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // Column names and values are listed in the same order, so keep them aligned when
            // adding a column. DIDList is stored as "a;b;c" and must not be null, or string.Join
            // throws.
            return SaveRow(db_set, log, "cfg_sipaccounts", "ID, DisplayName, UserName, DomainServer, ProxyServer, AuthName, Password, ExpireSec, " +
                "RegWithProxyServer, DIDS, Disabled, AcceptOtherID, UseLocalIPInFrom, MappedExten, AppendExtenID, SIPProtocol, SIPTrunk, UseSRTP", insert,
                acct.AccID, acct.DisplayName, acct.UserName, acct.DomainServer, acct.ProxyServer, acct.AuthName, acct.Password, acct.ExpireSec,
                acct.RegWithProxyServer, string.Join(";", acct.DIDList), acct.Disabled, acct.OutboundAcceptOtherID, acct.UseLocalIPInFrom,
                acct.MappedExten, acct.OutboundAppendExtenID, acct.SIPProtocol, acct.SIPTrunk, acct.UseSRTP);
        }

        public static bool AddSIPAccountToDB(SIPAccount acct, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSIPAccount(acct, db_set, log, true);
        }

        public static bool UpdateSIPAccountInDB(SIPAccount acct, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSIPAccount(acct, db_set, log, false);
        }

        public static bool RemoveSIPAccountFromDB(SIPAccount acct, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // This succeeds only when exactly one row went, so an ID no longer in the table
            // returns false.
            return Exec(db_set, log, "DELETE FROM cfg_sipaccounts WHERE ID = @p0", acct.AccID) == 1;
        }

        /// <summary>
        /// The configuration columns of the extension with its voice mail box; the registration
        /// columns stay as SaveExtensionStatusConfigToDB wrote them. The attributes (caller ID
        /// block, PIN code) go to cfg_attrs through SaveAttrs.
        /// </summary>
        private static bool SaveExtension(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // With no mailbox, VMBOn is written false and the other VMB columns take the values of
            // a blank VoiceMailBox.
            VoiceMailBox vmb = extn.vmb ?? new VoiceMailBox();
            return SaveRow(db_set, log, "cfg_extensions", "UserName, RealName, Password, Email, AltPhoneNumber, PriorityLevel, VirtualExtenDestAddr, " +
                "ACDCallMethod, RingTimeoutSec, CallForwardingPlan, RecordCall, AcceptOtherID, RestSeconds, VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, " +
                "VMBPassword, AuthType, OnlyAgentLogin, MultipleCall, MaxRegExpSec, UseSRTP", insert,
                extn.UserName, extn.RealName, extn.Password, extn.Email, extn.AlternativePhoneNumber, extn.PriorityLevel, extn.VirtualExtenDestAddr,
                extn.ACDCallMethod, extn.RingTimeoutSec, extn.CallForwardingPlan, extn.RecordCall, extn.bAcceptOtherID, extn.RestSeconds,
                extn.vmb != null, vmb.vmbPrompt, vmb.vmbEmailAddr, vmb.maxLengthInSecond, vmb.vmbPassword, extn.AuthType, extn.bOnlyAgentLogin,
                extn.bMultipleCalls, extn.RegMaxExp, extn.UseSRTP)
                && extn.SaveAttrs(pbxMain, pbx, null, db_set, log);
        }

        public static bool AddExtensionToDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveExtension(extn, pbxMain, pbx, db_set, log, true);
        }

        public static bool UpdateExtensionInDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveExtension(extn, pbxMain, pbx, db_set, log, false);
        }

        public static bool RemoveExtensionFromDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // The attributes are removed only when exactly one extension row was deleted.
            return Exec(db_set, log, "DELETE FROM cfg_extensions WHERE UserName = @p0", extn.UserName) == 1
                && extn.DelAttrs(pbxMain, pbx, env, db_set, log);
        }

        /// <summary>
        /// Rewrites the plan's row as AddDialPlanToDB writes it, but for DialPlanIndex, so the plan
        /// keeps its place in the order.
        /// </summary>
        public static bool UpdateDialPlanInDB(SIPPBXDialPlan dp, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // Bit i is set when TimeDays[i] is nonzero, and TimeDays needs at least 7 entries. For
            // example, {1,0,0,0,0,0,1} gives 1 + 64 = 65.
            int days = 0;
            for (int i = 0; i < 7; i++)
                days |= (dp.TimeDays[i] != 0 ? 1 : 0) << i;
            // No member list stores ""; otherwise it is the type, a colon, then the members. For
            // example, type 2 with members x and y gives "2:x;y".
            string members = "";
            if (dp.MemberList != null)
                members = dp.MemberList.mb_type.ToString() + ":" + string.Join(";", dp.MemberList.members);
            // This is always an update, never an insert. CallPlan is written as the text of its
            // number, while CallDirection is written as an int.
            return SaveRow(db_set, log, "cfg_dialplans", "DialPlanName, CallDirection, Caller, Called, CallPlan, DestAddress, OutboundPreStrip, " +
                "OutboundPrepend, OutboundSIPAcct, OutboundCallerID, ExtenPriorityLevel, TimeLimited, TimeStartHour, TimeStartMinute, TimeEndHour, " +
                "TimeEndMinute, TimeDay, ExtenMembers", false,
                dp.planName, (int)dp.CallDirection, dp.CallerID, dp.CalledID, ((int)dp.CallPlan).ToString(), dp.DestAddress, dp.OutboundPreStrip,
                dp.OutboundPrepend, PackAcctIndexes(dp), dp.OutboundCallerID, dp.ExtenPriorityLevel, dp.TimeLimited, dp.TimeStartHour,
                dp.TimeStartMinute, dp.TimeEndHour, dp.TimeEndMinute, days, members);
        }

        public static bool RemoveDialPlanFromDB(SIPPBXDialPlan dp, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return Exec(db_set, log, "DELETE FROM cfg_dialplans WHERE DialPlanName = @p0", dp.planName) == 1;
        }

        /// <summary>
        /// One cfg_ivrs row for the menu and one cfg_ivrsubitems row (BelongTo = menu name) for each
        /// key, with the sound, action and destination of the one-step menu the key leads to.
        /// </summary>
        private static bool SaveIVRMenu(SIPPBXIVR ivr, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // All key rows of the menu are deleted before being written again, so keys removed in
            // the dialog do not stay behind. Zero deleted rows still counts as success, as a new
            // menu has none.
            bool bret = SaveRow(db_set, log, "cfg_ivrs", "MenuName, Action, MenuSound, TransferTo, MenuDTMFWaitMS, DTMFAcceptExtenWaitMS, " +
                "DTMFAcceptExten", insert, ivr.name, ivr.action, ivr.sound_file, ivr.transfer_to, ivr.menu_dtmf_wait_ms,
                ivr.dtmf_accept_exten_wait_ms, ivr.dtmf_accept_exten)
                && Exec(db_set, log, "DELETE FROM cfg_ivrsubitems WHERE BelongTo = @p0", ivr.name) >= 0;
            // Once one write fails, the && skips every later Exec, so the remaining keys are not
            // inserted.
            foreach (SIPPBXDTMF dtmf in ivr.dtmfs)
            {
                // A key without a menu is written with the action, sound and destination of a
                // blank SIPPBXIVR.
                SIPPBXIVR sub = dtmf.IVRMenu ?? new SIPPBXIVR();
                bret = bret && Exec(db_set, log, "INSERT INTO cfg_ivrsubitems(DTMFStr, IVRMenuAction, IVRMenuSoundFile, IVRMenuTransferTo, BelongTo) " +
                    "VALUES(@p0, @p1, @p2, @p3, @p4)", dtmf.DTMFStr, sub.action, sub.sound_file, sub.transfer_to, ivr.name) == 1;
            }
            return bret;
        }

        public static bool AddIVRMenuToDB(SIPPBXIVR ivr, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveIVRMenu(ivr, db_set, log, true);
        }

        public static bool UpdateIVRMenuInDB(SIPPBXIVR ivr, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveIVRMenu(ivr, db_set, log, false);
        }

        public static bool RemoveIVRMenuFromDB(SIPPBXIVR ivr, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // The key rows go first and may number zero. The menu row must then be removed exactly
            // once.
            return Exec(db_set, log, "DELETE FROM cfg_ivrsubitems WHERE BelongTo = @p0", ivr.name) >= 0
                && Exec(db_set, log, "DELETE FROM cfg_ivrs WHERE MenuName = @p0", ivr.name) == 1;
        }
    }
}
