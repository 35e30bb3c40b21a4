using System;
using System.Collections.Generic;

namespace SIPPBXv3
{
    /// <summary>
    /// Add, update and remove of the groups, agents, conference rooms, call rules, auto dialer
    /// tasks and AI nodes that the window's dialogs edit, in the rows LoadAllCfgFromDB reads.
    /// Members are stored as "a;b;c"; ring and paging group destinations are cfg_dests rows
    /// that belong to the group's name.
    /// </summary>
    public static partial class SIPPBXCFGDB
    {
        // ---------------------------------------------------------------- hunt groups

        private static bool SaveACDHuntGroup(SIPPBXACDHuntGroup hg, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // As for extensions, a missing mailbox writes VMBOn false and a blank VoiceMailBox's
            // values.
            VoiceMailBox vmb = hg.vmb ?? new VoiceMailBox();
            // Agents are joined as "a;b;c"; hg.agents must not be null.
            return SaveRow(db_set, log, "cfg_huntgroups", "Name, Type, PlayMOH, MOHDir, DialplanDTMF, DialplanName, WaitTimeout, WaitTimeoutTo, " +
                "VMBDTMF, VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, VMBPassword, AgentType, Agents, MaxNumOfCalls, CallForwardingType, " +
                "CallForwardingPlan, PromptQueuePosition", insert, hg.hgName, hg.hgType, hg.playMOH, hg.mohDir, hg.dpDTMF, hg.dpName,
                hg.waitTimeout, hg.waitTimeoutTo, hg.vmbDTMF, hg.vmb != null, vmb.vmbPrompt, vmb.vmbEmailAddr, vmb.maxLengthInSecond,
                vmb.vmbPassword, hg.agentType, string.Join(";", hg.agents), hg.maxNumOfCalls, hg.callForwardingType, hg.callForwardingPlan,
                hg.promptQueuePosition);
        }

        public static bool AddACDHuntGroupToDB(SIPPBXACDHuntGroup hg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveACDHuntGroup(hg, db_set, log, true);
        }

        public static bool UpdateACDHuntGroupInDB(SIPPBXACDHuntGroup hg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveACDHuntGroup(hg, db_set, log, false);
        }

        public static bool RemoveACDHuntGroupFromDB(SIPPBXACDHuntGroup hg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return Exec(db_set, log, "DELETE FROM cfg_huntgroups WHERE Name = @p0", hg.hgName) == 1;
        }

        /// <summary>
        /// The six log-in/log-out prompts that ACDAgentPrompts edits.
        /// </summary>
        public static bool UpdateSysACDAgentPromptsToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // All six prompt names are passed in one string. A seventh prompt is written only if
            // its name is added here.
            return SaveSysKeys(pbx, db_set, log, Keys("", "acd_agent_prompt1 acd_agent_prompt2 acd_agent_prompt3 acd_agent_prompt4 " +
                "acd_agent_prompt5 acd_agent_prompt6"));
        }

        // ---------------------------------------------------------------- agents

        /// <summary>
        /// The agent's settings; where it is logged in is written by UpdateAgentStatusInDB.
        /// </summary>
        private static bool SaveAgent(SIPPBXAgent agent, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // Only these five columns are written; the logged-in columns are left as they are.
            return SaveRow(db_set, log, "cfg_agents", "Code, Name, Password, RecordCall, SkillLevel", insert, agent.Code, agent.Name,
                agent.Password, agent.RecordCall, agent.SkillLevel);
        }

        public static bool AddAgentToDB(SIPPBXAgent agent, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveAgent(agent, db_set, log, true);
        }

        public static bool UpdateAgentInDB(SIPPBXAgent agent, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveAgent(agent, db_set, log, false);
        }

        public static bool RemoveAgentFromDB(SIPPBXAgent agent, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return Exec(db_set, log, "DELETE FROM cfg_agents WHERE Code = @p0", agent.Code) == 1;
        }

        // ---------------------------------------------------------------- ring and paging groups

        private static bool SaveRingGroup(SIPPBXRingGroup rg, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            VoiceMailBox vmb = rg.vmb ?? new VoiceMailBox();
            // The destinations are saved through SaveDests only after the group row succeeded.
            // They belong to the group by its name, so renaming a group leaves the old name's rows
            // to SaveDests.
            return SaveRow(db_set, log, "cfg_ringgroups", "Name, Type, PlayMOH, MOHDir, VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, VMBPassword, " +
                "AnswerCallFirst", insert, rg.gpName, rg.ringType, rg.playMOH, rg.mohDir, rg.vmb != null, vmb.vmbPrompt, vmb.vmbEmailAddr,
                vmb.maxLengthInSecond, vmb.vmbPassword, rg.bAnswerCallFirst) && SaveDests(db_set, log, rg.gpName, rg.destList);
        }

        public static bool AddRingGroupToDB(SIPPBXRingGroup rg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveRingGroup(rg, db_set, log, true);
        }

        public static bool UpdateRingGroupInDB(SIPPBXRingGroup rg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveRingGroup(rg, db_set, log, false);
        }

        public static bool RemoveRingGroupFromDB(SIPPBXRingGroup rg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // The destinations are cleared by saving an empty list, and only when exactly one
            // group row was deleted. If the group row is already gone, its cfg_dests rows stay.
            return Exec(db_set, log, "DELETE FROM cfg_ringgroups WHERE Name = @p0", rg.gpName) == 1
                && SaveDests(db_set, log, rg.gpName, new List<SIPPBXDest>());
        }

        private static bool SavePagingGroup(SIPPBXPagingGroup pg, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // The paging group writes its row, then its destinations, in the same order as a ring
            // group.
            return SaveRow(db_set, log, "cfg_paginggroups", "Name, DID, UseGroupName", insert, pg.gpName, pg.did, pg.bUseGroupName)
                && SaveDests(db_set, log, pg.gpName, pg.destList);
        }

        public static bool AddPagingGroupToDB(SIPPBXPagingGroup pg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SavePagingGroup(pg, db_set, log, true);
        }

        public static bool UpdatePagingGroupInDB(SIPPBXPagingGroup pg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SavePagingGroup(pg, db_set, log, false);
        }

        public static bool RemovePagingGroupFromDB(SIPPBXPagingGroup pg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // As with ring groups, the destinations are cleared only after exactly one row was
            // deleted.
            return Exec(db_set, log, "DELETE FROM cfg_paginggroups WHERE Name = @p0", pg.gpName) == 1
                && SaveDests(db_set, log, pg.gpName, new List<SIPPBXDest>());
        }

        // ---------------------------------------------------------------- monitor and pickup groups

        private static bool SaveMonitorGroup(SIPPBXMonitorGroup mg, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // mgKeyOut goes to the KeyBargeOut column. The extension list is stored as "a;b;c" and
            // must not be null.
            return SaveRow(db_set, log, "cfg_monitorgroups", "Name, Number, PasswordPrompt, Password, KeyBargeIn, KeyBargeOut, KeyWhisper, " +
                "ExtenPrompt, ExtenAll, Extensions", insert, mg.mgName, mg.mgNumber, mg.mgPasswordPrompt, mg.mgPassword, mg.mgKeyBargeIn,
                mg.mgKeyOut, mg.mgKeyWhisper, mg.mgExtenPrompt, mg.mgAllExtens, string.Join(";", mg.mgExtenList));
        }

        public static bool AddMonitorGroupToDB(SIPPBXMonitorGroup mg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveMonitorGroup(mg, db_set, log, true);
        }

        public static bool UpdateMonitorGroupInDB(SIPPBXMonitorGroup mg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveMonitorGroup(mg, db_set, log, false);
        }

        public static bool RemoveMonitorGroupFromDB(SIPPBXMonitorGroup mg, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return Exec(db_set, log, "DELETE FROM cfg_monitorgroups WHERE Name = @p0", mg.mgName) == 1;
        }

        private static bool SavePickupGroup(PickUpGroup pug, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // pug.ml must not be null; its member type and its joined members fill two columns.
            return SaveRow(db_set, log, "cfg_pickupgroups", "Name, MemberType, Members", insert, pug.name, pug.ml.mb_type,
                string.Join(";", pug.ml.members));
        }

        public static bool AddPickupGroupToDB(PickUpGroup pug, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SavePickupGroup(pug, db_set, log, true);
        }

        public static bool UpdatePickupGroupInDB(PickUpGroup pug, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SavePickupGroup(pug, db_set, log, false);
        }

        public static bool RemovePickupGroupFromDB(PickUpGroup pug, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return Exec(db_set, log, "DELETE FROM cfg_pickupgroups WHERE Name = @p0", pug.name) == 1;
        }

        // ---------------------------------------------------------------- conference rooms

        private static bool SaveConferenceRoom(SIPConferRoom room, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // attendance_need_password is stored in the EveryonePW column, and host_pw_prompt in
            // HostPrompt.
            return SaveRow(db_set, log, "cfg_conferencerooms", "Name, MaxCallNum, JoinPrompt, LeavePrompt, MOHDir, DiscCall, HostPW, HostPrompt, " +
                "RecordCall, EveryonePW", insert, room.conf_name, room.conf_max_num, room.join_prompt, room.leave_prompt, room.moh_dir,
                room.disc_call, room.host_pw, room.host_pw_prompt, room.conf_record, room.attendance_need_password);
        }

        public static bool AddConferenceRoomToDB(SIPConferRoom room, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveConferenceRoom(room, db_set, log, true);
        }

        public static bool UpdateConferenceRoomInDB(SIPConferRoom room, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveConferenceRoom(room, db_set, log, false);
        }

        public static bool RemoveConferenceRoomFromDB(SIPConferRoom room, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return Exec(db_set, log, "DELETE FROM cfg_conferencerooms WHERE Name = @p0", room.conf_name) == 1;
        }

        // ---------------------------------------------------------------- black list, call back rules

        /// <summary>
        /// The switches calllimit_enabled, callblock_enabled and callback_enabled.
        /// </summary>
        public static bool UpdateSysCallRulesToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSysKeys(pbx, db_set, log, Keys("", "calllimit_enabled callblock_enabled callback_enabled"));
        }

        public static bool AddCallBlockToDB(CallBlock cb, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // Add always inserts and update always rewrites, both keyed by ID.
            return SaveRow(db_set, log, "cfg_blacklist", "ID, Callee, Caller", true, cb.ID, cb.Callee, cb.Caller);
        }

        public static bool UpdateCallBlockInDB(CallBlock cb, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveRow(db_set, log, "cfg_blacklist", "ID, Callee, Caller", false, cb.ID, cb.Callee, cb.Caller);
        }

        public static bool RemoveCallBlockFromDB(CallBlock cb, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // A block rule is removed only when exactly one row with that ID went.
            return Exec(db_set, log, "DELETE FROM cfg_blacklist WHERE ID = @p0", cb.ID) == 1;
        }

        private static bool SaveCallBack(CallBack cb, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // The call back row is keyed by ID like a block rule, with the dial plan, extension
            // and extra attribute added.
            return SaveRow(db_set, log, "cfg_callback", "ID, Callee, Caller, DialPlan, Exten, ExtraAttr", insert, cb.ID, cb.Callee, cb.Caller,
                cb.DialPlan, cb.Exten, cb.ExtraAttr);
        }

        public static bool AddCallBackToDB(CallBack cb, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveCallBack(cb, db_set, log, true);
        }

        public static bool UpdateCallBackInDB(CallBack cb, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveCallBack(cb, db_set, log, false);
        }

        public static bool RemoveCallBackFromDB(CallBack cb, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return Exec(db_set, log, "DELETE FROM cfg_callback WHERE ID = @p0", cb.ID) == 1;
        }

        // ---------------------------------------------------------------- auto dialer tasks, AI nodes

        public static bool RemoveAutoDialerTaskFromDB(AutoDialerTask task, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // This returns true only when exactly one task row of that name was deleted.
            return Exec(db_set, log, "DELETE FROM cfg_autodialertasks WHERE Name = @p0", task.task_name) == 1;
        }

        private static bool SaveOpenAINode(SIPPBXOpenAINode node, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // The API key is stored as plain column text with the other node fields.
            return SaveRow(db_set, log, "cfg_openainodes", "NodeName, APIKey, DefDesc, Args, Menus", insert, node.NodeName, node.APIKey,
                node.DefDesc, node.Args, node.Menus);
        }

        public static bool AddOpenAINodeToDB(SIPPBXOpenAINode node, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveOpenAINode(node, db_set, log, true);
        }

        public static bool UpdateOpenAINodeInDB(SIPPBXOpenAINode node, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveOpenAINode(node, db_set, log, false);
        }

        public static bool RemoveOpenAINodeFromDB(SIPPBXOpenAINode node, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // Unlike the other removals, this succeeds when more than one row shares the node
            // name. It fails only when none was deleted.
            return Exec(db_set, log, "DELETE FROM cfg_openainodes WHERE NodeName = @p0", node.NodeName) >= 1;
        }
    }
}
