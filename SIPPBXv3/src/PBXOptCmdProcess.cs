/*
 * Carries PBX operation commands in two directions. The AddSrvCmd_ helpers insert a row of (0,
 * command name, argument text) into the opt_cmd table through the given DBServerSetting, catching
 * and logging any exception. ProcessPBXOptCmdQueue drains the PBX's opt_cmd_queue in order and
 * passes each PBXOptCmd to ProcessPBXOptCmd. That method picks a branch by command name, splits
 * the arguments on semicolons, commas, spaces and pipes, and acts on extensions, agents, channels,
 * dial plans, hunt groups and conference rooms. Several branches reply through pbx.manager events.
 * The arguments the helpers write for resetchan, resetacd, the two dial plan moves, agentlogin and
 * agentlogout use the names and layouts those branches parse.
 */
using System;
using System.Collections.Generic;

namespace SIPPBXv3
{
    /// <summary>
    /// Every member is static and the class keeps no fields, so each call works only on the PBX,
    /// environment, database and log objects handed to it.
    /// </summary>
    public class PBXOptCmdProcess
    {
        /// <summary>
        /// Escapes a value for a single-quoted SQL literal by doubling each single quote, so a'b
        /// becomes a''b. A null value becomes the empty string rather than throwing, which lets the
        /// helpers below concatenate names without null checks of their own.
        /// </summary>
        private static String SqlQuote(String value)
        {
            return (value == null) ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Records a request to move the named dial plan one position down; the movedowndialplan
        /// branch of the dispatcher matches the same command name and reads the whole argument as
        /// the plan name. A null plan writes nothing, and a failure is only logged, so callers get
        /// no signal that the row was not stored.
        /// </summary>
        public static void AddSrvCmd_MoveDownDialplan(SIPPBXDialPlan dp, DBServerSetting db_set, SIPPBXLog log)
        {
            if (dp != null)
            {
                try
                {
                    // The row has three values in table order: a literal 0, the command name and
                    // the quoted argument. The statement gives no column list, so it depends on
                    // opt_cmd having exactly three columns in that order.
                    String sqlstr = "INSERT INTO opt_cmd VALUES(0, ";
                    sqlstr += "'movedowndialplan', ";
                    sqlstr += "'" + SqlQuote(dp.planName) + "')";
                    // This call sits inside the try, so a null db_set raises a
                    // NullReferenceException that is caught and logged like any database error.
                    db_set.ExcuteNonQuerySQL(sqlstr, null);
                }
                catch (Exception er)
                {
                    // With no log the exception is swallowed and nothing is reported.
                    if (log != null)
                    {
                        log.LogoutText(er.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Mirror of the move-down helper, writing moveupdialplan with the plan name; the matching
        /// branch swaps that plan with the one before it.
        /// </summary>
        public static void AddSrvCmd_MoveUpDialplan(SIPPBXDialPlan dp, DBServerSetting db_set, SIPPBXLog log)
        {
            if (dp != null)
            {
                try
                {
                    String sqlstr = "INSERT INTO opt_cmd VALUES(0, ";
                    sqlstr += "'moveupdialplan', ";
                    sqlstr += "'" + SqlQuote(dp.planName) + "')";
                    db_set.ExcuteNonQuerySQL(sqlstr, null);
                }
                catch (Exception er)
                {
                    if (log != null)
                    {
                        log.LogoutText(er.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Writes the hunt group name as the argument. The resetacd branch first tries to parse the
        /// argument as a list index, so a hunt group whose name is a plain integer is looked up by
        /// position, not by name.
        /// </summary>
        public static void AddSrvCmd_ResetACD(SIPPBXACDHuntGroup acd, DBServerSetting db_set, SIPPBXLog log)
        {
            if (acd != null)
            {
                try
                {
                    String sqlstr = "INSERT INTO opt_cmd VALUES(0, ";
                    sqlstr += "'resetacd', ";
                    sqlstr += "'" + SqlQuote(acd.hgName) + "')";
                    db_set.ExcuteNonQuerySQL(sqlstr, null);
                }
                catch (Exception er)
                {
                    if (log != null)
                    {
                        log.LogoutText(er.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Asks for one channel or every channel to be reset. A null channel selects the all form,
        /// which the resetchan branch matches without regard to case; otherwise the channel index
        /// is written as decimal text, which that branch reads back with Convert.ToInt32. There is
        /// no outer null check here because null has its own meaning.
        /// </summary>
        public static void AddSrvCmd_ResetChannel(SIPPBXChan pbxChan, DBServerSetting db_set, SIPPBXLog log)
        {
            try
            {
                String sqlstr = "INSERT INTO opt_cmd VALUES(0, ";
                if (pbxChan != null)
                {
                    sqlstr += "'resetchan', ";
                    sqlstr += "'" + pbxChan.index.ToString() + "')";
                }
                else
                {
                    sqlstr += "'resetchan', ";
                    sqlstr += "'all')";
                }
                db_set.ExcuteNonQuerySQL(sqlstr, null);
            }
            catch (Exception er)
            {
                if (log != null)
                {
                    log.LogoutText(er.ToString());
                }
            }
        }
        /// <summary>
        /// Writes agentlogin when an extension is given and agentlogout when extn is null. The
        /// argument is agent code, extension name (empty for logout) and hunt group name (empty
        /// when acd is null), separated by pipes and always ending in a pipe. A null agent writes
        /// nothing.
        /// </summary>
        public static void AddSrvCmd_AgentLogin(SIPPBXAgent agent, SIPPBXExten extn, DBServerSetting db_set, SIPPBXLog log, SIPPBXACDHuntGroup acd)
        {
            if (agent != null)
            {
                try
                {
                    String sqlstr = "INSERT INTO opt_cmd VALUES(0, ";
                    if (extn != null)
                    {
                        sqlstr += "'agentlogin', ";
                        sqlstr += "'" + SqlQuote(agent.Code) +"|" + SqlQuote(extn.UserName) + "|";
                    }
                    else
                    {
                        sqlstr += "'agentlogout', ";
                        sqlstr += "'" + SqlQuote(agent.Code) + "||";
                    }
                    // Worked example: code A1, extension 100 and no hunt group give A1|100||,
                    // which splits into four fields A1, 100, empty and empty, so the agentlogin
                    // branch takes its three-or-more-field path and passes an empty name to
                    // getACDByName. Logout with group G gives A1||G|; the agentlogout branch reads
                    // field 2 as the group and ignores field 1.
                    if (acd != null)
                    {
                        sqlstr += SqlQuote(acd.hgName) + "|')";
                    }
                    else
                    {
                        sqlstr += "|')";
                    }
                    db_set.ExcuteNonQuerySQL(sqlstr, null);
                }
                catch (Exception er)
                {
                    if (log != null)
                    {
                        log.LogoutText(er.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Empties the command queue in first-in first-out order, skipping null entries. Nothing is
        /// caught here: an exception from one command, such as a FormatException from
        /// Convert.ToInt32 on a bad argument, leaves the loop with that command already dequeued
        /// and the rest still waiting for the next call.
        /// </summary>
        public static void ProcessPBXOptCmdQueue(SIPPBX pbx, GTSIPPBXEnv env)
        {
            PBXOptCmd c;
            while (pbx.opt_cmd_queue.Count > 0)
            {
                c = pbx.opt_cmd_queue.Dequeue();
                if (c != null)
                {
                    PBXOptCmdProcess.ProcessPBXOptCmd(pbx, env, c);
                }
            }
        }
        //-------------------------------------------------------
        // Process PBX Opt Cmds
        //----------------------------
        public static void ProcessPBXOptCmd(SIPPBX pbx, GTSIPPBXEnv env, PBXOptCmd cmd)
        {
            // Each branch compares the command name without regard to case. The first few use
            // String.Compare with ignoreCase and the rest lower the name first, and only the first
            // matching branch runs; an unknown name does nothing. Arguments are positional fields,
            // and parse errors from Convert are not caught apart from the few local try blocks
            // below, so malformed numbers reach the caller.
            if (String.Compare(cmd.CmdName, "extncallout", true) == 0)
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                // Split keeps empty entries, so adjacent delimiters add fields: 101, 5551234
                // splits on both the comma and the space into 101, empty and 5551234, which shifts
                // every later position.
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                // The fields are extension name, phone number, SIP account user name and ring
                // timeout, then optionally the two detect flags and the next-call value. With
                // fewer than four fields the command is dropped without a log line or reply.
                if (strArray.Length >= 4)
                {
                    SIPPBXExten exten = pbx.getExtensionByName(strArray[0]);
                    SIPAccount sip_acc = pbx.getSIPAccountByUserName(strArray[2]);
                    String phoneno = strArray[1];
                    // A non-numeric ring timeout throws a FormatException out of this method
                    // before anything is created.
                    int ringtimeout = Convert.ToInt32(strArray[3]);
                    String nextCall = "";
                    int detectPerson = 0;
                    int discAfterDetect = 0;
                    // The detect flags are read when there are at least six fields. The
                    // next-call value is read when there are at least seven.
                    if (strArray.Length >= 6)
                    {
                        detectPerson = Convert.ToInt32(strArray[4]);
                        discAfterDetect = Convert.ToInt32(strArray[5]);
                    }
                    if (strArray.Length >= 7)
                    {
                        nextCall = strArray[6];
                    }
                    if (exten != null && sip_acc != null)
                    {
                        // An extension flagged for agent-only use refuses to call out while no
                        // agent is logged in on it; the refusal is only logged.
                        if (exten.bOnlyAgentLogin && exten.Agent == null)
                        {
                            env.LogoutText("Exten " + exten.UserName + " is not allowed to call out because there is no agent login on it.");
                        }
                        else
                        {
                            // Each extension gets its own auto-dialer task and dial plan, both
                            // named ToExten plus the extension name, so repeated callouts for
                            // extension 101 reuse ToExten101 instead of creating new ones.
                            String autoDialTaskName = "ToExten" + exten.UserName;
                            AutoDialerTask task = pbx.getAutoDialerTaskByName(autoDialTaskName);
                            if (task == null)
                            {
                                task = new AutoDialerTask();
                                task.task_name = autoDialTaskName;
                                task.isOn = true;

                                try
                                {
                                    // The task type code is the extension number plus 13000, so
                                    // 101 gives 13101. If the name does not parse as a 16-bit
                                    // integer, the error is logged and the code falls back to
                                    // 13000, so every such extension gets that same code.
                                    task.type_code = Convert.ToInt16(exten.UserName);
                                    task.type_code += 13000;
                                }
                                catch (Exception er)
                                {
                                    env.LogoutText(er.ToString());
                                    task.type_code = 13000;
                                }

                                // The new task is switched on, bound to the given SIP account,
                                // limited to one simultaneous call and given the detect flags,
                                // each enabled only by the value 1.
                                task.sip_acc = sip_acc.UserName;
                                task.dial_plan = autoDialTaskName;
                                task.m_ringTimeout = ringtimeout;
                                task.m_maxSimCalls = 1;
                                task.m_bEnableDetect = (detectPerson == 1) ? true : false;
                                task.m_bDiscAfterDetect = (discAfterDetect == 1) ? true : false;
                                // If inserting the task fails, the database connection is reset;
                                // the task list is refreshed from the database in either case.
                                if (!SIPPBXCFGDB.AddAutoDialerTasksToDB(task, env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog()))
                                {
                                    env.pbxMain.dbPBXSet.ResetConnection();
                                }
                                SIPPBXCFGDB.RefreshAutoDialerTasks(env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog());
                            }
                            else
                            {
                                // An existing task is rewritten only when one of the listed fields
                                // differs or the task is switched off. This path sets the on flag,
                                // account, dial plan name, ring timeout and single-call limit, but
                                // leaves the detect flags and the type code as they were.
                                if (task.sip_acc != sip_acc.UserName || task.m_ringTimeout != ringtimeout ||
                                    task.type_code != Convert.ToInt16(exten.UserName) || task.dial_plan != autoDialTaskName
                                    || task.isOn == false)
                                {
                                    task.isOn = true;
                                    task.sip_acc = sip_acc.UserName;
                                    task.dial_plan = autoDialTaskName;
                                    task.m_ringTimeout = ringtimeout;
                                    task.m_maxSimCalls = 1;
                                    // Failure handling matches the insert: a false result resets
                                    // the connection, and the task list is refreshed regardless.
                                    if (!SIPPBXCFGDB.UpdateAutoDialerTaskInDB(task, env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog()))
                                    {
                                        env.pbxMain.dbPBXSet.ResetConnection();
                                    }
                                    SIPPBXCFGDB.RefreshAutoDialerTasks(env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog());
                                }
                            }


                            // The matching dial plan is created only when none has that name. It
                            // has inbound call direction, empty caller and called patterns, the
                            // dial-extension plan type with the extension as destination, and no
                            // time limit. It is stored, the connection is reset on failure, and
                            // the dial plan list is refreshed.
                            if (pbx.getDialPlanByPlanName(autoDialTaskName) == null)
                            {

                                SIPPBXDialPlan dp = new SIPPBXDialPlan();
                                dp.planName = autoDialTaskName;
                                dp.CallDirection = SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_INBOUND;
                                dp.CalledID = "";
                                dp.CallerID = "";
                                dp.CallPlan = SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION;
                                dp.DestAddress = exten.UserName;
                                dp.TimeLimited = false;
                                if (!SIPPBXCFGDB.AddDialPlanToDB(dp, env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog()))
                                {
                                    env.pbxMain.dbPBXSet.ResetConnection();
                                }
                                SIPPBXCFGDB.RefreshDialplansConfig(env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog());
                            }

                            // The job is queued under the extension name, with the task's type
                            // code, which is what the task fetches its jobs by.
                            SIPPBXDBUtil.AddAutoDialerJob(env.pbxMain.dbPBXSet, exten.UserName, phoneno, task.type_code, DateTime.Now, 1, nextCall);
                        }
                    }
                }
            }
            else if (String.Compare(cmd.CmdName, "extenstatus", true) == 0)
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length >= 1)
                {
                    SIPPBXExten exten = pbx.getExtensionByName(strArray[0]);
                    if (exten != null)
                    {
                        // Replies with an ExtenStatus event whose data is the extension name and
                        // its InCalling value joined by a pipe; an unknown extension gets no
                        // reply.
                        String eventdata = exten.UserName;
                        eventdata += "|" + exten.InCalling.ToString();
                        pbx.manager.SendEvent("ExtenStatus", eventdata);
                    }
                }
            }
            else if (String.Compare(cmd.CmdName, "agentstatus", true) == 0)
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length >= 1)
                {
                    SIPPBXAgent agent = pbx.getAgentByCode(strArray[0]);
                    if (agent != null)
                    {
                        // AgentStatus data is the agent code, the extension it is at and that
                        // extension's InCalling value, separated by pipes. An agent at no
                        // extension reports an empty extension and 0, for example A1||0.
                        String eventdata = agent.Code;
                        if (agent.AtExten != null)
                        {
                            eventdata += "|" + agent.AtExten.UserName;
                            eventdata += "|" + agent.AtExten.InCalling.ToString();
                        }
                        else
                        {
                            eventdata += "||0";
                        }
                        pbx.manager.SendEvent("AgentStatus", eventdata);
                    }
                }
            }
            else if (String.Compare(cmd.CmdName, "agentlogin", true) == 0)
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                // Needs an agent code and an extension name, and an unknown agent or extension is
                // ignored. The first inner test is reached only with exactly two fields, which
                // pass no hunt group. Any longer argument passes whatever getACDByName returns for
                // field 2.
                if (strArray.Length >= 2)
                {
                    SIPPBXAgent agent = pbx.getAgentByCode(strArray[0]);
                    SIPPBXExten exten = pbx.getExtensionByName(strArray[1]);
                    if (agent != null && exten != null)
                    {
                        if (strArray.Length <= 2)
                        {
                            pbx.AgentLogin(agent, exten, env, "", "", "", null);
                        }
                        else if (strArray.Length >= 3)
                        {
                            SIPPBXACDHuntGroup acd = null;
                            acd = pbx.getACDByName(strArray[2]);
                            pbx.AgentLogin(agent, exten, env, "", "", "", acd);
                        }
                    }
                }
            }
            else if (String.Compare(cmd.CmdName, "agentpaused", true) == 0)
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length >= 2)
                {
                    SIPPBXAgent agent = pbx.getAgentByCode(strArray[0]);
                    if (agent != null && agent.AtExten != null)
                    {
                        // Field 1 equal to 1 pauses the agent and any other integer resumes it;
                        // only agents currently at an extension are changed. The flag is set in
                        // memory before the database write, so it stays changed even when the
                        // write fails and the connection is reset.
                        agent.Paused = (Convert.ToInt32(strArray[1]) == 1) ? true : false;
                        if (!SIPPBXCFGDB.UpdateAgentPausedStatusIntoDB(agent, env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog()))
                        {
                            env.pbxMain.dbPBXSet.ResetConnection();
                        }
                    }
                }
            }
            else if (String.Compare(cmd.CmdName, "agentlogout", true) == 0)
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length >= 1)
                {
                    // Logs the agent out of the extension it is currently at, ignoring field 1. As
                    // with login, two fields or fewer pass no hunt group and three or more pass
                    // the group named by field 2. An agent at no extension is ignored.
                    SIPPBXAgent agent = pbx.getAgentByCode(strArray[0]);
                    if (agent != null && agent.AtExten != null)
                    {
                        if (strArray.Length <= 2)
                        {
                            pbx.AgentLogout(agent, agent.AtExten, env, "", "", "", null);
                        }
                        else if (strArray.Length >= 3)
                        {
                            SIPPBXACDHuntGroup acd = null;
                            acd = pbx.getACDByName(strArray[2]);
                            pbx.AgentLogout(agent, agent.AtExten, env, "", "", "", acd);
                        }
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "resetchan")
            {
                // The argument all, in any letter case, resets every channel the environment
                // reports; any other argument is read as a single channel index.
                if(cmd.CmdArgs.ToLower() == "all")
                {
                    for (int chan = 0; chan < env.GetChannelCount(); chan++)
                    {
                        GTAPIASM.GTAPIChan api_chan = env.GetChannel(chan);
                        // Idle channels are left alone, a channel already disconnecting is freed
                        // directly, and any other state gets a disconnect with cause 0, so
                        // channels in every call stage end up released.
                        switch (api_chan.ch_status)
                        {
                            case GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_IDLE:
                                break;
                            case GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_DISCONNECTING:
                                api_chan.Free();
                                break;
                            default:
                                env.DisconnectCall(chan, 0, "" ,"PBX: got command resetchan all, so disconnect the call");
                                break;
                        }
                    }
                }
                else
                {
                    // A non-numeric argument throws a FormatException here, and the same three-way
                    // rule is then applied to the one channel.
                    int chan = Convert.ToInt32(cmd.CmdArgs);
                    GTAPIASM.GTAPIChan api_chan = env.GetChannel(chan);
                    switch (api_chan.ch_status)
                    {
                        case GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_IDLE:
                            break;
                        case GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_DISCONNECTING:
                            api_chan.Free();
                            break;
                        default:
                            env.DisconnectCall(chan, 0, "","PBX: got command reset chan, so disconnect the call");
                            break;
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "makeextensioncall")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                // The fields are channel index, calling extension name, callee number and result
                // tag, and there must be exactly four; any other count is ignored with no reply.
                // Once the count matches and field 0 parses, a CommandResult event with the tag
                // and 1 or 0 is sent on every path, so a controller can match the outcome to its
                // request.
                if (strArray.Length == 4)
                {
                    int chan = Convert.ToInt32(strArray[0]);
                    SIPPBXExten calling_exten = pbx.getExtensionByName(strArray[1]);
                    String callee_num = strArray[2];
                    String result_tag = strArray[3];
                    bool bCallResult = false;
                    // The index must fall inside the PBX channel list and the API channel must be
                    // idle; otherwise the result is 0 and no call is attempted.
                    if(chan < 0 || chan >= pbx.chan_list.Length)
                    {
                        pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                    }
                    else if (env.GetChannel(chan).ch_status != GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_IDLE)
                    {
                        pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                    }
                    else
                    {
                        if (callee_num.Length == 0)
                        {
                            // An empty callee number is replaced by a SIP URI with user unknown at
                            // the mapped public SIP address, so Send_Make never gets an empty
                            // value here.
                            callee_num = "<sip:unknown@" + env.GetMappedPublicSIPIPAddress() + ">";
                        }
                        if (calling_exten != null)
                        {
                            //Make a virtual outbound call
                            if (calling_exten.IsVirtualExten())
                            {
                                if (calling_exten.VirtualExtenDestAddr.Contains(".") || calling_exten.VirtualExtenDestAddr.Contains("@"))
                                {
                                    String destAddr = calling_exten.VirtualExtenDestAddr;
                                    // Each successful path resets the PBX channel for the
                                    // extension, marks it outbound, starts the call with
                                    // Send_Make, sets the extension to OfferingCall and links the
                                    // channel to it. The bridgetwocalls branch later reads that
                                    // link_exten to decide which channel owns a bridge.
                                    pbx.chan_list[chan].ResetAll("", 0, pbx, calling_exten);
                                    pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                                    if( destAddr.Contains("sip:"))
                                        env.Send_Make(chan, calling_exten.VirtualExtenDestAddr, callee_num);
                                    else
                                        env.Send_Make(chan, "<sip:"+destAddr+">", callee_num);
                                    pbx.SetExtenCallingState(calling_exten, env, SIPPBXState.OfferingCall);

                                    pbx.chan_list[chan].link_exten = calling_exten;
                                    bCallResult = true;
                                }
                                else
                                {
                                    // The number is matched against the dial plans. Without a
                                    // matching plan, or without a SIP account for that plan, the
                                    // result stays 0.
                                    SIPPBXDialPlan dp = pbx.getDialPlanByCalledNum(env, calling_exten.VirtualExtenDestAddr, "", "", "", null, 1);
                                    if (dp != null)
                                    {
                                        SIPAccount sip_acc = pbx.getDialPlanSIPAccount(dp);
                                        if (sip_acc != null)
                                        {
                                            // The called URI drops as many leading characters as
                                            // OutboundPreStrip is long, without comparing them,
                                            // then prefixes OutboundPrepend and adds the account's
                                            // domain. Example: prepend 9, strip 0 and destination
                                            // 0123 give 9123 and then <sip:9123@domain>. That URI
                                            // is dialed with the account's AuthName and Password.
                                            String calledNum = dp.OutboundPrepend + calling_exten.VirtualExtenDestAddr.Substring(dp.OutboundPreStrip.Length);
                                            calledNum = calledNum + "@" + sip_acc.DomainServer;
                                            calledNum = "<sip:" + calledNum + ">";
                                            pbx.chan_list[chan].ResetAll("", 0, pbx, calling_exten);
                                            pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                                            pbx.chan_list[chan].sip_acct = sip_acc;
                                            env.Send_Make(chan, calledNum, callee_num, "", "", sip_acc.AuthName, sip_acc.Password);
                                            pbx.SetExtenCallingState(calling_exten, env, SIPPBXState.OfferingCall);
                                            pbx.chan_list[chan].link_exten = calling_exten;
                                            bCallResult = true;
                                        }
                                    }
                                }
                            }
                            //A registered sip phone
                            else if (calling_exten.IsRegistered())
                            {
                                // A registered phone is called only when it is not in a call or
                                // allows multiple calls; otherwise the result is 0.
                                if ((calling_exten.InCalling == SIPPBXState.NotInCall) || calling_exten.bMultipleCalls)
                                {
                                    pbx.chan_list[chan].ResetAll("", 0, pbx, calling_exten);
                                    pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                                    if (calling_exten.MappedContactAddr.Length > 0)
                                    {
                                        String peer_addr = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, calling_exten.MappedContactAddr);
                                        String peer_port = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(3, calling_exten.MappedContactAddr);
                                        // The channel index is combined by bitwise OR with the
                                        // extension's getChanIndexMask value before Send_Make.
                                        // When a mapped contact address exists, the values
                                        // GetSIPAddressInfo returns from it for selectors 2 and 3
                                        // are added as the last two arguments. The second is
                                        // parsed as UInt16, so a non-numeric or out-of-range value
                                        // throws.
                                        env.Send_Make(chan | calling_exten.getChanIndexMask(), calling_exten.ContactAddr, callee_num,
                                            "", "", "", "", peer_addr, Convert.ToUInt16(peer_port));
                                    }
                                    else
                                    {
                                        env.Send_Make(chan | calling_exten.getChanIndexMask(), calling_exten.ContactAddr, callee_num);
                                    }
                                    pbx.SetExtenCallingState(calling_exten, env, SIPPBXState.OfferingCall);
                                    pbx.chan_list[chan].link_exten = calling_exten;
                                    bCallResult = true;
                                }
                            }
                        }
                        // bCallResult stays false for an unknown extension, a virtual route with
                        // no plan or account, and a busy registered phone.
                        if (bCallResult)
                        {
                            pbx.manager.SendEvent("CommandResult", result_tag + "|1");
                        }
                        else
                        {
                            pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                        }
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "makecall")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                bool bCallResult = false;
                // The fields are result tag, channel index, a number passed in the same Send_Make
                // position as the callee number in makeextensioncall, the destination address, and
                // then optional pairs. Fewer than four fields return with no CommandResult reply.
                if (strArray.Length < 4)
                {
                    return;
                }
                String result_tag = strArray[0];
                int chan = Convert.ToInt32(strArray[1]);
                if (chan < 0 || chan >= pbx.chan_list.Length)
                {
                    pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                }
                else if (env.GetChannel(chan).ch_status != GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_IDLE)
                {
                    pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                }
                else
                {
                    // The destination is mapped to an extension by the part GetSIPAddressInfo
                    // returns for selector 1. A match follows the same virtual and registered
                    // paths as makeextensioncall, with field 2 in place of the callee number.
                    SIPPBXExten exten = pbx.getExtensionByName(GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, strArray[3]));
                    if (exten != null)
                    {
                        //Make a virtual outbound call
                        if (exten.IsVirtualExten())
                        {
                            if (exten.VirtualExtenDestAddr.Contains(".") || exten.VirtualExtenDestAddr.Contains("@"))
                            {
                                String destAddr = exten.VirtualExtenDestAddr;
                                pbx.chan_list[chan].ResetAll("", 0, pbx, exten);
                                pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                                if (destAddr.Contains("sip:"))
                                    env.Send_Make(chan, exten.VirtualExtenDestAddr, strArray[2]);
                                else
                                    env.Send_Make(chan, "<sip:" + destAddr + ">", strArray[2]);
                                pbx.SetExtenCallingState(exten, env, SIPPBXState.OfferingCall);

                                pbx.chan_list[chan].link_exten = exten;
                                bCallResult = true;
                            }
                            else
                            {
                                SIPPBXDialPlan dp = pbx.getDialPlanByCalledNum(env, exten.VirtualExtenDestAddr, "", "", "", null, 1);
                                if (dp != null)
                                {
                                    SIPAccount sip_acc = pbx.getDialPlanSIPAccount(dp);
                                    if (sip_acc != null)
                                    {
                                        String calledNum = dp.OutboundPrepend + exten.VirtualExtenDestAddr.Substring(dp.OutboundPreStrip.Length);
                                        calledNum = calledNum + "@" + sip_acc.DomainServer;
                                        calledNum = "<sip:" + calledNum + ">";
                                        pbx.chan_list[chan].ResetAll("", 0, pbx, exten);
                                        pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                                        pbx.chan_list[chan].sip_acct = sip_acc;
                                        env.Send_Make(chan, calledNum, strArray[2], "", "", sip_acc.AuthName, sip_acc.Password);
                                        pbx.SetExtenCallingState(exten, env, SIPPBXState.OfferingCall);
                                        pbx.chan_list[chan].link_exten = exten;
                                        bCallResult = true;
                                    }
                                }
                            }
                        }
                        //A registered sip phone
                        else if (exten.IsRegistered())
                        {
                            if ((exten.InCalling == SIPPBXState.NotInCall) || exten.bMultipleCalls)
                            {
                                pbx.chan_list[chan].ResetAll("", 0, pbx, exten);
                                pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                                if (exten.MappedContactAddr.Length > 0)
                                {
                                    String peer_addr = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, exten.MappedContactAddr);
                                    String peer_port = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(3, exten.MappedContactAddr);
                                    env.Send_Make(chan | exten.getChanIndexMask(), exten.ContactAddr,
                                        strArray[2], "", "", "", "", peer_addr, Convert.ToUInt16(peer_port));
                                }
                                else
                                {
                                    env.Send_Make(chan | exten.getChanIndexMask(), exten.ContactAddr, strArray[2]);
                                }
                                pbx.SetExtenCallingState(exten, env, SIPPBXState.OfferingCall);
                                pbx.chan_list[chan].link_exten = exten;
                                bCallResult = true;
                            }
                        }
                        if (bCallResult)
                        {
                            pbx.manager.SendEvent("CommandResult", result_tag + "|1");
                        }
                        else
                        {
                            pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                        }
                    }
                    else
                    {
                        // A destination that is not an extension is dialed as given, and the field
                        // count chooses the Send_Make form. Any count other than 4, 6 or 8, such
                        // as five fields, replies 0 without dialing.
                        if (strArray.Length == 4)
                        {
                            pbx.chan_list[chan].ResetAll("", 0, pbx, exten);
                            pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                            env.Send_Make(chan, strArray[3], strArray[2]);
                            // On this path the reply is 1 once Send_Make has been called; it does
                            // not depend on anything Send_Make reports.
                            pbx.manager.SendEvent("CommandResult", result_tag + "|1");
                        }
                        else if (strArray.Length == 6)
                        {
                            // Six fields add fields 4 and 5 in the Send_Make positions that take
                            // the account's AuthName and Password on the dial plan path.
                            pbx.chan_list[chan].ResetAll("", 0, pbx, exten);
                            pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                            env.Send_Make(chan, strArray[3], strArray[2], "", "", strArray[4], strArray[5]);
                            if (exten != null)
                            {
                                pbx.SetExtenCallingState(exten, env, SIPPBXState.OfferingCall);
                            }
                            pbx.manager.SendEvent("CommandResult", result_tag + "|1");
                        }
                        else if (strArray.Length == 8)
                        {
                            // Eight fields also pass fields 6 and 7 in the two positions the
                            // six-field form leaves empty. The field order therefore differs from
                            // the argument order: 6 and 7 come before 4 and 5.
                            pbx.chan_list[chan].ResetAll("", 0, pbx, exten);
                            pbx.chan_list[chan].call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                            env.Send_Make(chan, strArray[3], strArray[2],
                                strArray[6], strArray[7], strArray[4],
                                strArray[5]);
                            if (exten != null)
                            {
                                pbx.SetExtenCallingState(exten, env, SIPPBXState.OfferingCall);
                            }
                            pbx.manager.SendEvent("CommandResult", result_tag + "|1");
                        }
                        else
                        {
                            pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                        }
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "answercall")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length >= 1)
                {
                    // Answers the call on the channel in field 0; extra fields are ignored.
                    env.Send_Answer(Convert.ToInt32(strArray[0]));
                }
            }
            else if (cmd.CmdName.ToLower() == "hangupcall")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                // One field hangs up the channel with cause 0 and no text. Three fields pass field
                // 1 as an integer and field 2 as text to DisconnectCall. Two fields, or more than
                // three, do nothing.
                if (strArray.Length == 1)
                {
                    env.DisconnectCall(Convert.ToInt32(strArray[0]), 0, "","PBX: got command hangupcall");
                }
                else if (strArray.Length == 3)
                {
                    env.DisconnectCall(Convert.ToInt32(strArray[0]), Convert.ToInt32(strArray[1]), strArray[2], "PBX: got command hangupcall");
                }
            }
            else if (cmd.CmdName.ToLower() == "holdcall")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length == 1)
                {
                    // The call is held only when there is exactly one field, the channel index.
                    env.Send_Hold(Convert.ToInt32(strArray[0]));
                }
            }
            else if (cmd.CmdName.ToLower() == "transfercall")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                // Two fields transfer the channel to the target in field 1; three fields use
                // Send_TransferEx with field 2 as an integer. Other counts are ignored.
                if (strArray.Length == 2)
                {
                    env.Send_Transfer(Convert.ToInt32(strArray[0]), strArray[1]);
                }
                else if (strArray.Length == 3)
                {
                    env.Send_TransferEx(Convert.ToInt32(strArray[0]), strArray[1], Convert.ToInt32(strArray[2]));
                }
            }
            else if (cmd.CmdName.ToLower() == "bridgetwocalls")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                // The fields are two channel indexes and a result tag. An out-of-range index
                // replies 0. Otherwise the reply is 1 as soon as the bridge operation is started,
                // whatever its later outcome.
                if (strArray.Length >= 3)
                {
                    int chan_1 = Convert.ToInt32(strArray[0]);
                    int chan_2 = Convert.ToInt32(strArray[1]);
                    String result_tag = strArray[2];
                    if (chan_1 < 0 || chan_1 >= pbx.chan_list.Length)
                    {
                        pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                    }
                    else if (chan_2 < 0 || chan_2 >= pbx.chan_list.Length)
                    {
                        pbx.manager.SendEvent("CommandResult", result_tag + "|0");
                    }
                    else
                    {
                        SIPPBXChan pbx_chan1 = pbx.chan_list[chan_1];
                        SIPPBXChan pbx_chan2 = pbx.chan_list[chan_2];
                        // The channel linked to an extension owns the GTOpCallBridge and is passed
                        // first; channel 1 wins when both are linked or neither is. The new
                        // operation replaces whatever async_op_compound the owner had.
                        if (pbx_chan1.link_exten != null)
                        {
                            pbx_chan1.async_op_compound = new GTOpCallBridge(pbx, env, pbx_chan1, pbx_chan2);
                            pbx_chan1.async_op_compound.start();
                            pbx.manager.SendEvent("CommandResult", result_tag + "|1");
                        }
                        else if (pbx_chan2.link_exten != null)
                        {
                            pbx_chan2.async_op_compound = new GTOpCallBridge(pbx, env , pbx_chan2, pbx_chan1);
                            pbx_chan2.async_op_compound.start();
                            pbx.manager.SendEvent("CommandResult", result_tag + "|1");
                        }
                        else
                        {
                            pbx_chan1.async_op_compound = new GTOpCallBridge(pbx, env, pbx_chan1, pbx_chan2);
                            pbx_chan1.async_op_compound.start();
                            pbx.manager.SendEvent("CommandResult", result_tag + "|1");
                        }
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "magictransfer")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                // The fields are a channel index and a dialed code, and an out-of-range channel
                // returns silently. The code is tested in a fixed order and the first match wins:
                // parking slot name, parking slot from getParkingSlot, trunk hook flash code, then
                // the extension and trunk transfer codes.
                if (strArray.Length >= 2)
                {
                    int chan = Convert.ToInt32(strArray[0]);
                    if (chan < 0 || chan >= env.pbx.chan_list.Length)
                    {
                        return;
                    }
                    SIPPBXChan pbx_chan = env.pbx.chan_list[chan];
                    SIPPBXParkingSlot pbx_ps = env.pbx.getParkingSlotByName(strArray[1]);
                    if (pbx_ps != null)
                    {
                        //park a call
                        pbx_ps.pbxChan = pbx_chan;
                        // Parking stores the channel in the slot, disconnects the channel it was
                        // linked to, and clears the link, so the parked channel no longer refers
                        // to the ended leg.
                        if (pbx_chan.link_chan != null)
                        {
                            env.DisconnectCall(pbx_chan.link_chan.index, 0 ,"", "PBX: got command magictransfer, so diconnect linked channel");
                        }
                        pbx_chan.link_chan = null;
                    }
                    else
                    {
                        pbx_ps = env.pbx.getParkingSlot(strArray[1]);
                        if (pbx_ps != null)
                        {
                            //retrieve call
                            pbx_ps.pbxChan = pbx_chan;
                            // Retrieval appends CallPark:, the slot's psDTMF and a semicolon to
                            // the ivrKeys of this channel and of its linked channel, for example
                            // CallPark:701; when psDTMF is 701. It then disconnects the linked
                            // channel and clears the link.
                            String ivrKey = "CallPark:" + pbx_ps.psDTMF + ";";
                            pbx_chan.ivrKeys += ivrKey;
                            if (pbx_chan.link_chan != null)
                            {
                                pbx_chan.link_chan.ivrKeys += ivrKey;
                                env.DisconnectCall(pbx_chan.link_chan.index, 0, "");
                            }
                            pbx_chan.link_chan = null;
                        }
                        else if (env.pbx.isTrunkHookFlashCode(strArray[1]))
                        {
                            // A hook flash code makes the channel play the DTMF string X.
                            env.Send_PlayDTMFStr(pbx_chan.index, "X");
                        }
                        else
                        {
                            // When the code ends with any of the four configured transfer codes
                            // and the channel is linked, the two legs are disconnected from each
                            // other with Send_DuplexDisconnect before a specific transfer is
                            // chosen below. EndsWith is used, so a code with extra leading digits
                            // still matches.
                            if (strArray[1].EndsWith(env.pbx.blindtrans_code) || strArray[1].EndsWith(env.pbx.consulttrans_code)
                                || strArray[1].EndsWith(env.pbx.trunk_blindtrans_code) || strArray[1].EndsWith(env.pbx.trunk_consulttrans_code) )
                            {
                                if (pbx_chan.link_chan != null)
                                {
                                    env.Send_DuplexDisconnect(pbx_chan.index, pbx_chan.link_chan.index);
                                }
                            }
                            //check blindtransfer
                            SIPPBXExten target_exten = env.pbx.isBlindTransfer(strArray[1]);
                            if (target_exten != null)
                            {
                                // A blind transfer to an extension first clears the linked
                                // channel's own operation and then starts GTOpCallTransBlind on
                                // this channel. It also runs when there is no link, with a null
                                // linked channel.
                                if (pbx_chan.link_chan != null)
                                    pbx_chan.link_chan.async_op_compound = null;
                                pbx_chan.async_op_compound = new GTOpCallTransBlind(env.pbx, env, pbx_chan, pbx_chan.link_chan, target_exten);
                                pbx_chan.async_op_compound.start();
                            }
                            else
                            {
                                //check consulttransfer
                                target_exten = env.pbx.isConsultTransfer(strArray[1]);
                                // A consult transfer to an extension needs a linked channel;
                                // without one, control falls through to the trunk checks.
                                if (target_exten != null && (pbx_chan.link_chan != null) )
                                {
                                    pbx_chan.link_chan.async_op_compound = null;
                                    pbx_chan.async_op_compound = new GTOpCallTransConsult(env.pbx, env, pbx_chan, pbx_chan.link_chan, target_exten);
                                    pbx_chan.async_op_compound.start();
                                }
                                else
                                {
                                    // A non-empty result from isTrunkBlindTransferCode becomes the
                                    // user part of the transfer URI built below.
                                    String trunk_uri = env.pbx.isTrunkBlindTransferCode(strArray[1]);
                                    if (trunk_uri.Length > 0)
                                    {
                                        GTAPIASM.GTAPIChan pbx_chan_obj = env.GetChannel(pbx_chan.index);
                                        String farAddr;
                                        // The far end's address is the callee number when this
                                        // channel originated the call and the caller number
                                        // otherwise. Its host and port are the GetSIPAddressInfo
                                        // results for selectors 2 and 3.
                                        if (pbx_chan_obj.originate)
                                            farAddr = pbx_chan_obj.callee_num;
                                        else
                                            farAddr = pbx_chan_obj.caller_num;
                                        String sFromHost = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, farAddr);
                                        String sPort = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(3, farAddr);
                                        // For a call this channel did not originate, a host that
                                        // is not a valid IP address is replaced by the address the
                                        // call came from. The port is kept only when it is neither
                                        // 5060, the standard SIP port, nor 0.
                                        if (!pbx_chan_obj.originate && !SIPPBXWinUtil.IsValidIPAddress(sFromHost))
                                        {
                                            sFromHost = pbx_chan.sFromIP;
                                            if (pbx_chan.nFromPort != 5060 && pbx_chan.nFromPort != 0)
                                                sPort = pbx_chan.nFromPort.ToString();
                                            else
                                                sPort = "";
                                        }

                                        if (sPort.Length > 0)
                                            trunk_uri = "<sip:" + trunk_uri + "@" + sFromHost + ":" + sPort + ">";
                                        else
                                            trunk_uri = "<sip:" + trunk_uri + "@" + sFromHost + ">";
                                        env.Send_Transfer(pbx_chan.index, trunk_uri);
                                    }
                                    else
                                    {
                                        trunk_uri = env.pbx.isTrunkConsultTransferCode(strArray[1]);
                                        // A trunk consult transfer needs a linked channel. After
                                        // this channel's operation starts, the linked channel's
                                        // link_dtmf is emptied and its own operation dropped, so
                                        // this channel's operation is the only one left in the
                                        // pair.
                                        if(trunk_uri.Length >0 && pbx_chan.link_chan != null)
                                        {
                                            pbx_chan.async_op_compound = new GTOpCallTransConsultTrunk(pbx, env, pbx_chan, pbx_chan.link_chan, trunk_uri);
                                            pbx_chan.async_op_compound.start();
                                            pbx_chan.link_chan.link_dtmf = "";
                                            pbx_chan.link_chan.async_op_compound = null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "rundialplan")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length == 2)
                {
                    // Takes exactly two fields, channel index and dial plan name; an out-of-range
                    // channel returns silently.
                    int chan = Convert.ToInt32(strArray[0]);
                    if (chan < 0 || chan >= pbx.chan_list.Length)
                    {
                        return;
                    }
                    // The channel's dial plan is overwritten with the lookup result even when no
                    // plan has that name, so an unknown name sets it to null. Only a plan that was
                    // found is run.
                    pbx.chan_list[chan].dp = pbx.getDialPlanByPlanName(strArray[1]);
                    if (pbx.chan_list[chan].dp != null)
                    {
                        env.DoDialPlan(chan, pbx.chan_list[chan], null, null);
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "resetacd")
            {
                SIPPBXACDHuntGroup acd = null;
                try
                {
                    // The argument is first tried as an index into the hunt group list. An index
                    // outside the list leaves acd null and skips the name lookup. Only text that
                    // Int32.Parse rejects, such as Sales, falls back to a lookup by name.
                    int acdIndex = Int32.Parse(cmd.CmdArgs);
                    if (acdIndex >= 0 && acdIndex < pbx.sip_huntgroups.Count)
                    {
                        acd = pbx.sip_huntgroups[acdIndex];
                    }
                }
                catch
                {
                    acd = pbx.getACDByName(cmd.CmdArgs);
                }
                if (acd != null && acd.calls.Count > 0)
                {
                    // Every queued call whose operation has a PBX channel is disconnected with
                    // cause 0; calls with no operation or no channel are left. An empty group or
                    // an unresolved argument does nothing.
                    for (int i = 0; i < acd.calls.Count; i++)
                    {
                        GTOpAsync op = acd.calls[i].op;
                        if (op != null && op.getPBXChan() != null)
                        {
                            env.DisconnectCall(op.getPBXChan().index, 0 , "");
                        }
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "moveupdialplan")
            {
                // Finds the first dial plan whose name equals the argument exactly, letter case
                // included, and swaps it with the one before it, first in the database and then in
                // the list. Example: A, B, C with C gives A, C, B. A plan that is already first,
                // or an unknown name, changes nothing.
                for (int i = 0; i < pbx.sip_dialplan.Count; i++)
                {
                    if (pbx.sip_dialplan[i].planName == cmd.CmdArgs)
                    {
                        if (i > 0)
                        {
                            // The database exchange returns nothing that is checked here, and the
                            // list swap below happens in every case.
                            SIPPBXCFGDB.ExchangeDialPlanInDB(pbx.sip_dialplan[i], pbx.sip_dialplan[i - 1],
                                    env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog());
                            SIPPBXDialPlan dp_temp = pbx.sip_dialplan[i];
                            pbx.sip_dialplan[i] = pbx.sip_dialplan[i - 1];
                            pbx.sip_dialplan[i - 1] = dp_temp;
                        }
                        break;
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "movedowndialplan")
            {
                for (int i = 0; i < pbx.sip_dialplan.Count; i++)
                {
                    if (pbx.sip_dialplan[i].planName == cmd.CmdArgs)
                    {
                        // Works like move up in the other direction: the plan swaps with the next
                        // one, and the last plan stays where it is. Example: A, B, C with A gives
                        // B, A, C.
                        if (i < (pbx.sip_dialplan.Count - 1))
                        {
                            SIPPBXCFGDB.ExchangeDialPlanInDB(pbx.sip_dialplan[i], pbx.sip_dialplan[i + 1],
                                env.pbxMain, pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog());
                            SIPPBXDialPlan dp_temp = pbx.sip_dialplan[i];
                            pbx.sip_dialplan[i] = pbx.sip_dialplan[i + 1];
                            pbx.sip_dialplan[i + 1] = dp_temp;
                        }
                        break;
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "monitorcall")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                // The fields are supervisor extension, agent extension and an integer monitor
                // command. Each refusal is only logged: an unknown extension, a supervisor
                // extension that IsSupervisorExten rejects, or either side whose InCalling is not
                // 30.
                if (strArray.Length >= 3)
                {
                    SIPPBXExten supervisorExten = pbx.getExtensionByName(strArray[0]);
                    SIPPBXExten agentExten = pbx.getExtensionByName(strArray[1]);
                    int monitorCmd = Convert.ToInt32(strArray[2]);
                    if (supervisorExten != null && agentExten != null)
                    {
                        if (supervisorExten.IsSupervisorExten())
                        {
                            if (supervisorExten.InCalling == 30 &&
                                agentExten.InCalling == 30)
                            {
                                SIPPBXChan supervisorChan = pbx.getChanByExten(supervisorExten);
                                pbx.getChanByExten(agentExten);
                                // The supervisor's channel holds a single monitor operation. The
                                // first command creates and starts a GTOpMonitorCmd, and later
                                // commands are forwarded to that operation's _callmonitor.
                                if (supervisorChan.async_op_compound == null)
                                {
                                    supervisorChan.async_op_compound = new GTOpMonitorCmd(pbx, env, supervisorChan, supervisorExten, agentExten, monitorCmd);
                                    supervisorChan.async_op_compound.start();
                                }
                                else
                                {
                                    try
                                    {
                                        ((GTOpMonitorCmd)(supervisorChan.async_op_compound))._callmonitor.ProcessMonitorCallCommand(supervisorExten, agentExten, monitorCmd);
                                        // After forwarding, a command of -1 drops the operation,
                                        // so the next command creates a new one.
                                        if (monitorCmd == -1)
                                        {
                                            supervisorChan.async_op_compound = null;
                                        }
                                    }
                                    catch (Exception er)
                                    {
                                        // Any exception while forwarding, including an
                                        // InvalidCastException when the channel's operation is of
                                        // another type, is logged and the operation is dropped.
                                        env.pbxMain.LogoutText(er.ToString());
                                        supervisorChan.async_op_compound = null;
                                    }
                                }
                            }
                            else
                            {
                                env.pbxMain.LogoutText("MonitorCall Command: Supervisor or Agent is not in calling status!");
                            }
                        }
                        else
                        {
                            env.pbxMain.LogoutText("MonitorCall Command: Extension " + strArray[0] + " is not supervisor!");
                        }
                    }
                    else
                    {
                        env.pbxMain.LogoutText("MonitorCall Command: Extension " + strArray[0] + " or " + strArray[1] + " doesn't exist!");
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "setchaninconfroom")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length >= 3)
                {
                    int chan = Convert.ToInt32(strArray[0]);
                    String conf_name = strArray[1];
                    // The fields are channel index, conference room name and mode. Modes 1 and 2
                    // first stop audio on the channel with the user-defined stop code and then put
                    // it into the room with that mode. Mode 0 removes it from its room, and any
                    // other mode does nothing.
                    int mode = Convert.ToInt32(strArray[2]);
                    if (chan < 0 || chan >= env.pbx.chan_list.Length)
                    {
                        return;
                    }
                    if (mode == 1 ||
                        mode == 2)
                    {
                        env.Send_StopAudioEx(chan, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                        env.pbx.SetChanIntoConferenceRoom(env, env.pbx.chan_list[chan], conf_name, mode);
                    }
                    else if (mode == 0)
                    {
                        env.pbx.RemoveChanFromConferenceRoom(env, env.pbx.chan_list[chan] );
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "setchanconfmask")
            {
                char[] delimiterChars = { ';', ',', ' ', '|' };
                String[] strArray = cmd.CmdArgs.Split(delimiterChars);
                if (strArray.Length >= 2)
                {
                    int chan = Convert.ToInt32(strArray[0]);
                    // The mask is parsed as an unsigned 32-bit value and handed to the environment
                    // together with the channel index.
                    uint confm = Convert.ToUInt32(strArray[1]);
                    env.SetChanConfMask(chan, confm);
                }
            }
            else if (cmd.CmdName.ToLower() == "createconfroom")
            {
                // The trimmed name is written back into the command, so the room is keyed by the
                // name without surrounding spaces. A blank name, or a name already in use, creates
                // nothing.
                cmd.CmdArgs = cmd.CmdArgs.Trim();
                if (cmd.CmdArgs.Length > 0)
                {
                    SIPConferRoom conferRoom = pbx.getConferenceRoomByName(cmd.CmdArgs);
                    if (conferRoom == null)
                    {
                        conferRoom = new SIPConferRoom();
                        // A new room gets its handle from CreateConf, a conf_max_num of 30, empty
                        // prompts, music directory and host password, and disc_call and
                        // conf_record set to false. It is only added to the in-memory room list;
                        // nothing here writes it to the database.
                        conferRoom.conf_handle = env.CreateConf();
                        conferRoom.conf_name = cmd.CmdArgs;
                        conferRoom.conf_max_num = 30;
                        conferRoom.join_prompt = "";
                        conferRoom.leave_prompt = "";
                        conferRoom.moh_dir = "";
                        conferRoom.disc_call = false;
                        conferRoom.host_pw = "";
                        conferRoom.host_pw_prompt = "";
                        conferRoom.conf_record = false;
                        env.pbx.sip_conferooms.Add(conferRoom);
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "destroyconfroom")
            {
                // The room's conference handle is destroyed before the room is removed from the
                // list. Unlike createconfroom, the name is not trimmed here, and an unknown name
                // does nothing.
                if (cmd.CmdArgs.Length > 0)
                {
                    SIPConferRoom conferRoom = env.pbx.getConferenceRoomByName(cmd.CmdArgs);
                    if (conferRoom != null)
                    {
                        env.DestroyConf(conferRoom.conf_handle);
                        env.pbx.sip_conferooms.Remove(conferRoom);
                    }
                }
            }
            else if (cmd.CmdName.ToLower() == "confstatus")
            {
                // A room name sends SendConferenceStatus for that room only, and nothing for an
                // unknown name; an empty argument calls the overload that takes no room.
                if (cmd.CmdArgs.Length > 0)
                {
                    SIPConferRoom conferRoom = env.pbx.getConferenceRoomByName(cmd.CmdArgs);
                    if (conferRoom != null)
                    {
                        env.pbx.manager.SendConferenceStatus(conferRoom, IntPtr.Zero);
                    }
                }
                else
                {
                    env.pbx.manager.SendConferenceStatus(IntPtr.Zero);
                }
            }
        }
    }
}
