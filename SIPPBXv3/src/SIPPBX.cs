using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Data.SqlClient;
using System.IO;

using GTAPIASM;

namespace SIPPBXv3
{
    public class SIPPBX : SIPPBXBase
    {
        public SIPPBXChan[] chan_list;

        public int ChanNum;

        public string PBXLicKey;
        public bool bFreeVersion;
        public string LicOwner;
        public string LicExpDate;

        public int freeOutCallCount;

        public string USBKeyDriver;

        public string LicMAC;

        public bool lb_on;

        public List<SIPPBXDest> lb_addrs;

        public int lb_idx;

        public Queue acd_cdr_queue;

        public Queue pbx_cdr_queue;

        public Queue agent_cdr_queue;

        public Queue exten_cdr_queue;

        public SIPPBXManager manager;

        public SIPPBX()
        {
            ChanNum = 8;
            PBXLicKey = "";
            LicOwner = "";
            LicExpDate = "";
            bFreeVersion = true;
            freeOutCallCount = 0;

            USBKeyDriver = "";
            LicMAC = "";

            lb_on = false;
            lb_addrs = new List<SIPPBXDest>();
            lb_idx = 0;

            acd_cdr_queue = new Queue();
            pbx_cdr_queue = new Queue();
            agent_cdr_queue = new Queue();
            exten_cdr_queue = new Queue();
        }

        public void StartWebServer()
        {

        }

        public void StopWebServer()
        {

        }

        public void StartManager(GTSIPPBXEnv env)
        {
            manager = new SIPPBXManager();
            manager.pbx = this;
            manager.env = env;
            // The third argument is 1 when there is no licensee, the build is free, or the key is
            // shorter than 29 characters, and 200 otherwise.
            if (env.GetLicTo().Length == 0 || bFreeVersion || PBXLicKey.Length < 29)
            {
                manager.Start(sip_set.managerPort, "", 1);
            }
            else
            {
                manager.Start(sip_set.managerPort, "", 200);
            }

            // The audio converter is started together with the manager and stopped together with
            // it in StopManager.
            wav_work.pbx = this;
            wav_work.env = env;
            wav_work.StartConvert();
        }

        public void StopManager()
        {
            wav_work.StopConvert();
            manager.Stop();
            manager = null;
        }

        public void LoadPlugins(GTSIPPBXEnv env)
        {
            // The list is cleared first, so loading again replaces plugins instead of adding
            // duplicates.
            plugins.Clear();

            // Every DLL in the plugin folder is scanned, and each type implementing
            // ISIPPBXPluginClient is created with its public parameterless constructor. A DLL that
            // fails to load, or whose types cannot be listed, is logged and skipped, and the
            // remaining files are still loaded.
            string[] sPlugfiles = Directory.GetFiles(plugin_dir, "*.DLL");

            for (int i = 0; i < sPlugfiles.Length; i++)
            {
                try
                {
                    Assembly pluginAssembly = null;

                    pluginAssembly = Assembly.LoadFile(sPlugfiles[i]);
                    if (pluginAssembly != null)
                    {
                        foreach (Type pluginType in pluginAssembly.GetTypes())
                        {

                            if (typeof(ISIPPBXPluginClient).IsAssignableFrom(pluginType) == true)
                            {
                                ISIPPBXPluginClient plugclient = (ISIPPBXPluginClient)Activator.CreateInstance(pluginType);

                                plugins.Add(plugclient);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    env.LOG_Trace(1, ex.Message);
                    env.LogoutText(ex.Message);
                }
            }
        }

        public int getTotalChanCount()
        {
            // This counts the allocated channel array, which can differ from ChanNum.
            return chan_list.GetLength(0);
        }

        public DBServerSetting GetDBServerSet()
        {
            // Callers get a copy, so changes they make do not alter the live settings. null is
            // returned when no DB is configured.
            if (db_set != null)
            {
                DBServerSetting ret_set = new DBServerSetting();
                ret_set.CopyFrom(db_set);
                return ret_set;
            }
            else
            {
                return null;
            }
        }

        public ISIPPBXPluginClient GetPluginClientInterfaceByName(string name)
        {
            for (int i = 0; i < plugins.Count; i++)
            {
                if (plugins[i].Name == name)
                {
                    return plugins[i];
                }
            }
            return null;
        }

        public void FreeSeizedOutboundChannel(GTAPIEnv env, int chan_idx)
        {
            GTAPIChan ch = env.GetChannel(chan_idx);
            if (ch != null)
            {
                ch.Free();
            }
        }

        public SIPPBXChan SeizeChannelForOutbound(GTAPIEnv env, int no_idx)
        {
            SIPPBXChan ret_chan = null;

            // cstart is where the preferred range for outbound calls begins, so the top OutPercent
            // of channels is tried first. With 8 channels and OutPercent 25, 8 * 0.75 = 6, so
            // channels 6 and 7 are tried before 0 to 5. Convert.ToInt32 rounds half to even, so 10
            // channels at 25 percent gives 7.5, which becomes 8.
            int cstart = Convert.ToInt32(env.GetChannelCount() * (1.0 - ((double)pbx_sys_set.OutPercent / 100.0)));

            for (int i = cstart; i < env.GetChannelCount(); i++)
            {
                // no_idx is skipped so the channel already carrying the call is never seized for
                // its own outbound leg. Reserve() both tests and claims the channel, so the first
                // true result is kept.
                if (i != no_idx &&
                    env.GetChannel(i).Reserve())
                {
                    ret_chan = chan_list[i];
                    return ret_chan;
                }
            }

            if (ret_chan == null)
            {
                // This is the fallback pass over the lower channels, used only when the preferred
                // range is fully reserved. It returns null when every channel is busy.
                for (int i = 0; i < cstart; i++)
                {
                    if (i != no_idx &&
                        env.GetChannel(i).Reserve())
                    {
                        ret_chan = chan_list[i];
                        return ret_chan;
                    }
                }
            }

            return ret_chan;
        }

        public SIPPBXChan SeizeChannelForOutbound(GTAPIEnv env)
        {
            SIPPBXChan ret_chan = null;

            // This works the same way as the overload above, but no channel is excluded.
            int cstart = Convert.ToInt32(env.GetChannelCount() * (1.0 - ((double)pbx_sys_set.OutPercent / 100.0)));

            for (int i = cstart; i < env.GetChannelCount(); i++)
            {
                if (env.GetChannel(i).Reserve())
                {
                    ret_chan = chan_list[i];
                    return ret_chan;
                }
            }
            
            if (ret_chan == null)
            {
                for (int i = 0; i < cstart; i++)
                {
                    if (env.GetChannel(i).Reserve())
                    {
                        ret_chan = chan_list[i];
                        return ret_chan;
                    }
                }
            }

            return ret_chan;
        }

        /*
         * sCallee sip:xxx
         */
        public void MakeSIPAddrCall(GTSIPPBXEnv env, int idx, string sCallee, string sCaller)
        {
            // These fields describe the previous call on this channel. They are reset first so
            // that queue and CDR data from that call cannot leak into the new one. The same reset
            // appears in every Make method.
            chan_list[idx].call_connected = false;
            chan_list[idx].call_reached_agent = false;
            chan_list[idx].acd_queue = null;
            chan_list[idx].acd_cdr_saved = false;
            chan_list[idx].in_queue_time = chan_list[idx].out_queue_time = DateTime.Now;
            chan_list[idx].acd_to_extn = null;

            env.Send_Make(idx, sCallee, sCaller);
        }

        public void MakeExtensionCall(GTSIPPBXEnv env, int idx, string sCallee, string sCaller, SIPPBXExten extn)
        {
            chan_list[idx].call_connected = false;
            chan_list[idx].call_reached_agent = false;
            chan_list[idx].acd_queue = null;
            chan_list[idx].acd_cdr_saved = false;
            chan_list[idx].in_queue_time = chan_list[idx].out_queue_time = DateTime.Now;
            chan_list[idx].acd_to_extn = null;

            chan_list[idx].link_exten = extn;

            if (extn != null)
            {
                env.LOG_Trace(4, "MakeExtensionCall extn.getChanIndexMask() returns " + extn.getChanIndexMask().ToString());

                if (extn.IsVirtualExten())
                {
                    env.Send_Make(idx, sCallee, sCaller);
                }
                else
                {
                    // For a registered extension behind NAT, the call is sent to the mapped public
                    // host and port, and the contact address is kept as the target URI. A mapped
                    // address without a port defaults to 5060, the SIP default.
                    if (extn.IsRegistered() && extn.MappedContactAddr.Length > 0)
                    {
                        string port;
                        port = GTAPIEnv.GetSIPAddressInfo(3, extn.MappedContactAddr);
                        if (port == "")
                        {
                            port = "5060";
                        }
                        // The extension's mask is ORed into the channel index so the API layer
                        // receives both in one value.
                        env.Send_Make(idx | extn.getChanIndexMask(), sCallee, sCaller,
                            extn.ContactAddr, "", "", "",
                            GTAPIEnv.GetSIPAddressInfo(2, extn.MappedContactAddr), Convert.ToUInt16(port));
                    }
                    else
                    {
                        env.Send_Make(idx | extn.getChanIndexMask(), sCallee, sCaller,
                            extn.ContactAddr, "", "", "");
                    }
                }
            }
            else
            {
                env.Send_Make(idx, sCallee, sCaller);
            }
        }

        public void MakeOutboundCall(GTSIPPBXEnv env, int idx, string sCallee, string sCaller, SIPAccount sip_acct)
        {
            chan_list[idx].call_connected = false;
            chan_list[idx].call_reached_agent = false;
            chan_list[idx].acd_queue = null;
            chan_list[idx].acd_cdr_saved = false;
            chan_list[idx].in_queue_time = chan_list[idx].out_queue_time = DateTime.Now;
            chan_list[idx].acd_to_extn = null;
            chan_list[idx].sip_acct = sip_acct;
            if (sip_acct.MappedExten.Length > 0)
            {
                SIPPBXExten mapped_extn = getExtensionByName(sip_acct.MappedExten);
                if (mapped_extn != null)
                {
                    env.LOG_Trace(4, "MakeOutboundCall extn.getChanIndexMask() returns " + mapped_extn.getChanIndexMask().ToString());
                    if (mapped_extn.IsVirtualExten() == false)
                    {
                        string sBoundAddr;
                        string to_uri;
                        string to_id;
                        string domain;
                        string via_port;
                        if (mapped_extn.IsRegistered() && mapped_extn.MappedContactAddr.Length > 0)
                        {
                            sBoundAddr = mapped_extn.MappedContactAddr;
                        }
                        else
                        {
                            sBoundAddr = mapped_extn.ContactAddr;
                        }
                        if (sBoundAddr.Length > 0)
                        {
                            to_uri = sCallee;
                            to_id = GTAPIEnv.GetSIPAddressInfo(1, to_uri);

                            domain = GTAPIEnv.GetSIPAddressInfo(2, sBoundAddr);
                            via_port = GTAPIEnv.GetSIPAddressInfo(3, sBoundAddr);
                            if (via_port.Length > 0)
                            {
                                sBoundAddr = "<sip:" + to_id + "@" + domain + ":" + via_port + ">";
                            }
                            else
                            {
                                sBoundAddr = "<sip:" + to_id + "@" + domain + ">";
                            }
                            
                            env.Send_Make(idx | mapped_extn.getChanIndexMask(), to_uri, sCaller,sBoundAddr, "", "", "");
                        }
                        // This returns even when the extension has no address, so in that case no
                        // call is sent and the trunk path below is not used.
                        return;
                    }
                }
            }

            /* New SIP connection go through trunks, NO DIRECT IP CALL any more; api layer has be revised to receive any sIP addres as CallTo */
            env.Send_Make(idx,  sCallee, sCaller, "", "", sip_acct.AuthName, sip_acct.Password);
            
        }

        public SIPPBXChan getChanByExten(SIPPBXExten extn)
        {
            if (extn != null)
            {
                // Only the first ChanNum channels are searched.
                for (int i = 0; i < ChanNum; i++)
                {
                    if (chan_list[i].link_exten == extn)
                    {
                        return chan_list[i];
                    }
                }
            }
            return null;
        }

        /*shared hold*/
        public void SetExtenCallingState(SIPPBXExten extn, GTSIPPBXEnv env, int state)
        {
            extn.InCalling = state;
            // This maps call states to presence states: 0 is terminated, 10 is an early call as
            // initiator, 20 and 21 are early calls as recipient, and any other value is confirmed.
            // The manager event has the form "user|state".
            switch (extn.InCalling)
            {
                case SIPPBXState.NotInCall:
                    env.ProxyUpdateUserState(0,  extn.UserName, "", "terminated");
                    break;
                case SIPPBXState.OfferingCall:
                    env.ProxyUpdateUserState(0,  extn.UserName, "initiator", "early");
                    break;
                case SIPPBXState.Dialing:
                    env.ProxyUpdateUserState(0,  extn.UserName, "recipient", "early");
                    break;
                case SIPPBXState.Ringing:
                    env.ProxyUpdateUserState(0,  extn.UserName, "recipient", "early");
                    break;
                default:
                    env.ProxyUpdateUserState(0,  extn.UserName, "", "confirmed");
                    break;
            }
            string s = extn.UserName;
            s += "|" + extn.InCalling.ToString();
            if (manager != null)
            {
                manager.SendEvent("ExtenStatus", s);
            }
        }

        public int getNextSIPAccountID()
        {
            // The next ID is the highest existing ID plus one, so an empty list gives 1 and gaps
            // are never reused.
            int max_ID = 0;
            for (int i = 0; i < sip_acct.Count; i++)
            {
                if (sip_acct[i].AccID > max_ID)
                {
                    max_ID = sip_acct[i].AccID;
                }
            }
            return max_ID + 1;
        }

        public SIPAccount getSIPAccountByID(int acc_id)
        {
            for (int i = 0; i < sip_acct.Count; i++)
            {
                if (sip_acct[i].AccID == acc_id)
                {
                    return sip_acct[i];
                }
            }
            return null;
        }

        public SIPAccount getSIPAccountByDomain(string acc_domain)
        {
            for (int i = 0; i < sip_acct.Count; i++)
            {
                if (sip_acct[i].DomainServer == acc_domain)
                {
                    return sip_acct[i];
                }
            }
            return null;
        }

        public SIPAccount getSIPAccountByDisplayName(string display_name)
        {
            for (int i = 0; i < sip_acct.Count; i++)
            {
                if (sip_acct[i].DisplayName == display_name)
                {
                    return sip_acct[i];
                }
            }
            return null;
        }

        public SIPAccount getSIPAccountByUserName(string user_name)
        {
            for (int i = 0; i < sip_acct.Count; i++)
            {
                // User names are compared without regard to case. Extension, agent and group names
                // elsewhere in this class are compared exactly.
                if (String.Equals(sip_acct[i].UserName, user_name, StringComparison.OrdinalIgnoreCase))
                {
                    return sip_acct[i];
                }
            }
            return null;
        }

        public IPFilter getSecurityFilterByID(int idx)
        {
            for (int i = 0; i < IPFilterList.Count; i++)
            {
                if (IPFilterList[i].DBIdx == idx)
                {
                    return IPFilterList[i];
                }
            }
            return null;
        }

        public int getSecurityFilterMaxID()
        {
            // This works the same way: highest DBIdx plus one, and 1 when the list is empty.
            int max_ID = 0;
            for (int i = 0; i < IPFilterList.Count; i++)
            {
                if (IPFilterList[i].DBIdx > max_ID)
                {
                    max_ID = IPFilterList[i].DBIdx;
                }
            }
            return max_ID + 1;
        }

        public SIPPBXExten getExtensionBySIPAddr(string sip_addr)
        {
            // Only the user part is used for the lookup; the domain of the address is ignored.
            string sName = GTAPIEnv.GetSIPAddressInfo(1, sip_addr);
            string sDomain = GTAPIEnv.GetSIPAddressInfo(2, sip_addr);
            return getExtensionByName(sName);
        }

        public SIPPBXExten getExtensionByName(string extn_name)
        {
            for (int i = 0; i < sip_exten.Count; i++)
            {
                if (sip_exten[i].UserName == extn_name)
                {
                    return sip_exten[i];
                }
            }
            return null;
        }

        public SIPPBXOpenAINode getOpenAIAgentByName(string agent_name)
        {
            for (int i = 0; i < openai_nodes.Count; i++)
            {
                if (openai_nodes[i].NodeName == agent_name)
                {
                    return openai_nodes[i];
                }
            }
            return null;
        }

        public SIPPBXAgent getAgentByName(string sName)
        {
            for (int i = 0; i < sip_agents.Count; i++)
            {
                if (sip_agents[i].Name == sName)
                {
                    return sip_agents[i];
                }
            }
            return null;
        }

        public SIPPBXAgent getAgentByCode(string agent_code)
        {
            for (int i = 0; i < sip_agents.Count; i++)
            {
                if (sip_agents[i].Code == agent_code)
                {
                    return sip_agents[i];
                }
            }
            return null;
        }

        public string getACDDigitName(SIPPBXACDHuntGroup acd)
        {
            string sDigit = "";
            // Only the digits of the group name are kept, so "Sales12" gives "12". A name without
            // digits gives "", and getACDByDigit returns the first such group when asked for "".
            for (int i = 0; i < acd.hgName.Length; i++)
            {
                if (Char.IsDigit(acd.hgName[i]))
                {
                    sDigit += acd.hgName[i];
                }
            }
            return sDigit;
        }

        public SIPPBXACDHuntGroup getACDByDigit(string acd_digit_name)
        {
            for (int i = 0; i < sip_huntgroups.Count; i++)
            {
                if (getACDDigitName(sip_huntgroups[i]) == acd_digit_name)
                {
                    return sip_huntgroups[i];
                }
            }
            return null;
        }

        public SIPPBXACDHuntGroup getACDByName(string acd_name)
        {
            for (int i = 0; i < sip_huntgroups.Count; i++)
            {
                if (sip_huntgroups[i].hgName == acd_name)
                {
                    return sip_huntgroups[i];
                }
            }
            return null;
        }

        public SIPPBXPagingGroup getPagingGroupByName(string pg_name)
        {
            for (int i = 0; i < sip_paginggroups.Count; i++)
            {
                if (sip_paginggroups[i].gpName == pg_name)
                {
                    return sip_paginggroups[i];
                }
            }
            return null;
        }

        public SIPPBXRingGroup getRingGroupByName(string rg_name)
        {
            for (int i = 0; i < sip_ringgroups.Count; i++)
            {
                if (sip_ringgroups[i].gpName == rg_name)
                {
                    return sip_ringgroups[i];
                }
            }
            return null;
        }

        public AutoDialerTask getAutoDialerTaskByName(string sName)
        {
            for (int i = 0; i < auto_dialer_tasks.Count; i++)
            {
                if (auto_dialer_tasks[i].task_name == sName)
                {
                    return auto_dialer_tasks[i];
                }
            }
            return null;
        }

        public PickUpGroup getPickupGroupByName(string sName)
        {
            for (int i = 0; i < pickup_groups.Count; i++)
            {
                if (pickup_groups[i].name == sName)
                {
                    return pickup_groups[i];
                }
            }
            return null;
        }

        public bool DialPlanTimeMatched(SIPPBXDialPlan dp)
        {
            bool pass;
            if (dp.TimeLimited == false)
            {
                return true;
            }
          

            try
            {
                DateTime now;

                now = DateTime.Now;

                // An hour or minute out of range makes this constructor throw, and the catch
                // treats that as not matched.
                DateTime dtStart = new DateTime(now.Year, now.Month, now.Day, dp.TimeStartHour, dp.TimeStartMinute, 0);
                DateTime dtEnd = new DateTime(now.Year, now.Month, now.Day, dp.TimeEndHour, dp.TimeEndMinute, 0);

                int idx = 0;
                // TimeDays is indexed from Monday as 0 to Sunday as 6, not by the DayOfWeek value,
                // which starts at Sunday.
                switch (now.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        idx = 0;
                        break;
                    case DayOfWeek.Tuesday:
                        idx = 1;
                        break;
                    case DayOfWeek.Wednesday:
                        idx = 2;
                        break;
                    case DayOfWeek.Thursday:
                        idx = 3;
                        break;
                    case DayOfWeek.Friday:
                        idx = 4;
                        break;
                    case DayOfWeek.Saturday:
                        idx = 5;
                        break;
                    case DayOfWeek.Sunday:
                        idx = 6;
                        break;
                    default:
                        break;
                }

                if (dp.TimeDays[idx] == 0)
                {
                    return false;
                }

                // When start is later than end, the window crosses midnight. With 22:00 to 06:00,
                // the check passes at 23:00 and at 05:00 and fails at 12:00. The day mask is read
                // for the current date even in the part after midnight.
                if (dtStart <= dtEnd)
                {
                    if (now >= dtStart && now <= dtEnd)
                    {
                        pass = true;
                    }
                    else
                    {
                        pass = false;
                    }
                }
                else
                {
                    if (now > dtEnd && now < dtStart)
                    {
                        pass = false;
                    }
                    else
                    {
                        pass = true;
                    }
                }

                return pass;
            }
            catch (Exception)
            {
                return false;
            }
           
        }

        public SIPAccount getDialPlanSIPAccount(SIPPBXDialPlan dp)
        {
            SIPAccount acct = null;
            // Up to three accounts are tried in order. An account that registers with a proxy is
            // used only while it is registered; one that does not register is always usable. An
            // index outside sip_acct is skipped.
            if (dp.OutboundSIPAcct >= 0 && dp.OutboundSIPAcct < sip_acct.Count)
            {
                acct = sip_acct[dp.OutboundSIPAcct];
                if (acct.RegWithProxyServer)
                {
                    if (acct.Registered)
                    {
                        return acct;
                    }
                }
                else
                {
                    return acct;
                }

            }

            if (dp.OutboundSIPAcct1 >= 0 && dp.OutboundSIPAcct1 < sip_acct.Count)
            {
                acct = sip_acct[dp.OutboundSIPAcct1];
                if (acct.RegWithProxyServer)
                {
                    if (acct.Registered)
                    {
                        return acct;
                    }
                }
                else
                {
                    return acct;
                }
            }

            if (dp.OutboundSIPAcct2 >= 0 && dp.OutboundSIPAcct2 < sip_acct.Count)
            {
                acct = sip_acct[dp.OutboundSIPAcct2];
                if (acct.RegWithProxyServer)
                {
                    if (acct.Registered)
                    {
                        return acct;
                    }
                }
                else
                {
                    return acct;
                }
            }

            return null;
        }

        public SIPPBXDialPlan getDialPlanByPlanName(string plan_name)
        {
            for (int i = 0; i < sip_dialplan.Count; i++)
            {
               
                if (String.Equals(sip_dialplan[i].planName, plan_name, StringComparison.OrdinalIgnoreCase))
                {
                   
                    return sip_dialplan[i];
                }
            }
            return null;
        }

        public SIPPBXDialPlan getDialPlanByCalledNum(GTSIPPBXEnv env, string called_num, string called_ip, 
            string caller_num,string caller_ip, SIPPBXExten caller_extn, int dp_dir)
        {
            SIPPBXDialPlan dp = null;
            if (sip_dialplan.Count != 0)
            {
                for (int i = 0; i < sip_dialplan.Count; i++)
                {
                    // dp_dir 0 skips outbound-only plans, 1 skips inbound-only plans, and any
                    // other value, such as the 2 used for transfers, checks every plan. Plans are
                    // tested in list order and the first full match wins.
                    if (dp_dir == 0)
                    {
                        if (sip_dialplan[i].CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                        {
                            continue;
                        }
                    }
                    else if (dp_dir == 1)
                    {
                        if (sip_dialplan[i].CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_INBOUND)
                        {
                            continue;
                        }
                    }

                    if (DialPlanTimeMatched(sip_dialplan[i]) == true)
                    {
                        // dp is set only when a CallerID or CalledID pattern matches. A plan with
                        // both fields empty leaves dp null here and is never chosen.
                        dp = null;
                        if (sip_dialplan[i].CallerID.Length > 0)
                        {
                            string sCaller = sip_dialplan[i].CallerID;
                            string sCallerIP = "";
                       
                            // An "@" entry splits into a user part and a host part. The host part
                            // must then equal the caller's IP exactly, with no wildcards.
                            if (sip_dialplan[i].CallerID.Contains("@"))
                            {
                                sCaller = GTAPIEnv.GetSIPAddressInfo(1, sip_dialplan[i].CallerID);
                                sCallerIP = GTAPIEnv.GetSIPAddressInfo(2, sip_dialplan[i].CallerID);
                            }

                            // Only entries that contain '*' or '?' go through PatternMatch. Any
                            // other entry must be equal to the number exactly.
                            if ((sCaller.Contains("*") || sCaller.Contains("?")))
                            {
                                if (PatternMatch(sCaller, caller_num) == true)
                                {
                                    dp = sip_dialplan[i];
                                }
                                else
                                {
                                    dp = null;
                                    continue;
                                }
                            }
                            else
                            {
                                if (sCaller == caller_num)
                                {
                                    dp = sip_dialplan[i];
                                }
                                else
                                {
                                    dp = null;
                                    continue;
                                }
                            }

                            if (sCallerIP.Length > 0)
                            {
                                if (sCallerIP != caller_ip)
                                {
                                    dp = null;
                                    continue;
                                }
                            }


                        }

                        if (sip_dialplan[i].CalledID.Length > 0)
                        {
                            string sCalled = sip_dialplan[i].CalledID;
                            string sCalledIP = "";
                            if (sip_dialplan[i].CalledID.Contains("@"))
                            {
                                sCalled = GTAPIEnv.GetSIPAddressInfo(1, sip_dialplan[i].CalledID);
                                sCalledIP = GTAPIEnv.GetSIPAddressInfo(2, sip_dialplan[i].CalledID);
                            }

                            if ((sCalled.Contains("*") || sCalled.Contains("?")))
                            {
                                if (PatternMatch(sCalled, called_num) == true)
                                {
                                    dp = sip_dialplan[i];
                                }
                                else
                                {
                                    dp = null;
                                    continue;
                                }
                            }
                            else
                            {
                                if (sCalled == called_num)
                                {
                                    dp = sip_dialplan[i];
                                }
                                else
                                {
                                    dp = null;
                                    continue;
                                }
                            }

                            if (sCalledIP.Length > 0)
                            {
                                if (sCalledIP != called_ip)
                                {
                                    dp = null;
                                    continue;
                                }
                            }
                        }

                        if (dp != null)
                        {
                            // A member list limits the plan to certain callers. mb_type 0 compares
                            // extension user names, and any other value compares the agent code
                            // logged in at the caller's extension. A caller that is not an
                            // extension can never pass.
                            if (dp.MemberList != null)
                            {
                                if (caller_extn == null)
                                {
                                    dp = null;
                                    continue;
                                }

                                bool found = false;
                                for (int m = 0; m < dp.MemberList.members.Count; m++)
                                {
                                    if (dp.MemberList.mb_type == 0)
                                    {
                                        if (dp.MemberList.members[m] == caller_extn.UserName)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (caller_extn.Agent != null &&
                                            dp.MemberList.members[m] == caller_extn.Agent.Code)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                if (found == false)
                                {
                                    dp = null;
                                    continue;
                                }
                            }

                            break;
                        }
                    }
                }
            }
            return dp;
        }

        public bool PatternMatch(string pattern, string s1)
        {
            int jp = 0;
            int ip;

            ip = 0;
            // '?' consumes exactly one character. A '*' at the end of the pattern accepts the rest
            // of the input. A '*' followed by a character skips input until that character
            // appears, and then consumes both. For example, "1*5" matches "12345", "9*" matches
            // "9123", and "1?3" matches "123" but not "1234".
            while (ip < s1.Length && jp < pattern.Length)
            {
                if (pattern[jp] == '*')
                {
                    // While the character after '*' has not been reached, only ip advances, so the
                    // '*' keeps swallowing input.
                    if (jp < pattern.Length - 1)
                    {
                        if (s1[ip] == pattern[jp + 1])
                        {
                            jp += 2;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (pattern[jp] == '?')
                {
                    jp++;
                }
                else
                {
                    if (s1[ip] != pattern[jp])
                    {
                        return false;
                    }
                    else
                    {
                        jp++;
                    }
                }
                ip++;
            }

            // Both strings must be used up exactly. An empty input never reaches the loop, so it
            // matches only an empty pattern; "*" alone does not match "".
            if (ip == s1.Length && jp == pattern.Length)
            {
                return true;
            }

            return false;
        }

        /*
         * map special feature codes of DTMF with PSTN Extensions
         */
        public bool isTrunkHookFlashCode(string dtmfStr)
        {
            if (dtmfStr.Contains(trunk_hook_flash_code))
            {
                return true;
            }

            return false;
        }

        public string isTrunkConsultTransferCode(string dtmfStr)
        {
            // The target is whatever follows the last occurrence of the code, with trailing '#'
            // removed. With code "*2", the digits "12*2100#" give "100". An empty string means no
            // transfer.
            if (dtmfStr.Contains(trunk_consulttrans_code) && dtmfStr.EndsWith("#") == true)
            {
                int idx = dtmfStr.LastIndexOf(trunk_consulttrans_code);
                if (idx == -1)
                {
                    return "";
                }

                string callee;

                callee = dtmfStr.Substring(idx + trunk_consulttrans_code.Length);
                if (callee.Length == 0)
                {
                    return "";
                }

                callee = callee.TrimEnd('#');

                return callee;
            }

            return "";
        }

        public string isTrunkBlindTransferCode(string dtmfStr)
        {
            if (dtmfStr.Contains(trunk_blindtrans_code) && dtmfStr.EndsWith("#") == true)
            {
                int idx = dtmfStr.LastIndexOf(trunk_blindtrans_code);
                if (idx == -1)
                {
                    return "";
                }

                string callee;

                callee = dtmfStr.Substring(idx + trunk_blindtrans_code.Length);
                if (callee.Length == 0)
                {
                    return "";
                }

                callee = callee.TrimEnd('#');

                return callee;
            }

            return "";
        }

        /*
         * extensions
         */
        public SIPPBXExten isBlindTransfer(string dtmfStr)
        {
            for (int i = 0; i < sip_exten.Count; i++)
            {
                // This is a suffix match on the digits dialled so far. With code "#1", the digits
                // "55#1203" select extension 203. Extensions are checked before agent codes, and
                // an agent matches only while logged in at an extension.
                string target = this.blindtrans_code + sip_exten[i].UserName;
                if (dtmfStr.Length >= target.Length &&
                    dtmfStr.Substring(dtmfStr.Length - target.Length) == target)
                {
                    return sip_exten[i];
                }
            }
            for (int k = 0; k < sip_agents.Count; k++)
            {
                string target = this.blindtrans_code + sip_agents[k].Code;
                if (dtmfStr.Length >= target.Length &&
                    dtmfStr.Substring(dtmfStr.Length - target.Length) == target)
                {
                    if (sip_agents[k].AtExten != null)
                    {
                        return sip_agents[k].AtExten;
                    }
                }
            }
            return null;
        }

        public SIPPBXExten isConsultTransfer(string dtmfStr)
        {
            for (int i = 0; i < sip_exten.Count; i++)
            {
                string target = this.consulttrans_code + sip_exten[i].UserName;
                if (dtmfStr.Length >= target.Length &&
                    dtmfStr.Substring(dtmfStr.Length - target.Length) == target)
                {
                    return sip_exten[i];
                }
            }
            for (int k = 0; k < sip_agents.Count; k++)
            {
                string target = this.consulttrans_code + sip_agents[k].Code;
                if (dtmfStr.Length >= target.Length &&
                    dtmfStr.Substring(dtmfStr.Length - target.Length) == target)
                {
                    if (sip_agents[k].AtExten != null)
                    {
                        return sip_agents[k].AtExten;
                    }
                }
            }
            return null;
        }

        /*
         * dialplan
         */
        public SIPPBXDialPlanWrap isDialplanTransfer(GTSIPPBXEnv env, SIPPBXChan pbxChan, string caller_num, SIPPBXExten caller_extn)
        {
            string callee = "";
            string link_dtmf = pbxChan.link_dtmf;
            // Whichever code appears last in the collected digits decides the transfer type.
            // trans_type is 1 for blind and 2 for consult. If both codes are found at the same
            // index, which happens when one code starts the other, consult wins.
            int i = link_dtmf.LastIndexOf(this.consulttrans_code);
            int j = link_dtmf.LastIndexOf(this.blindtrans_code);
            int trans_type = 1;
            if (i == -1 && j == -1)
            {
                return null;
            }

            if (i > j && i != -1)
            {
                callee = link_dtmf.Substring(i + this.consulttrans_code.Length);
                trans_type = 2;
            }
            else if (j > i && j != -1)
            {
                callee = link_dtmf.Substring(j + this.blindtrans_code.Length);
            }
            else if (i != -1)
            {
                callee = link_dtmf.Substring(i + this.consulttrans_code.Length);
                trans_type = 2;
            }
            if (callee.Length == 0)
            {
                return null;
            }

            // The target counts only once the caller ends it with '#'. Until then null is
            // returned, and the digits collected so far are kept so more can be added.
            if (callee.EndsWith("#") == false)
            {
                return null;
            }

            callee = callee.TrimEnd('#');

            // dp_dir 2 lets a transfer match inbound, outbound and two-way plans alike.
            SIPPBXDialPlan dp = getDialPlanByCalledNum(env, callee, "", caller_num, "", caller_extn, 2);
            if (dp == null)
            {
                // When no plan matches, the digit buffer is cleared so the same digits are not
                // tried again on the next key press.
                pbxChan.link_dtmf = "";
                return null;
            }

            return new SIPPBXDialPlanWrap()
            {
                dp = dp,
                called_id = callee,
                trans_type = trans_type
            };
        }

        public SIPPBXVirExtenTransferWrap transferCallToVirtualExtension(GTSIPPBXEnv env, SIPPBXExten vir_extn, SIPPBXChan pbxChan, string caller_num, string called_num)
        {
            GTAPIChan api_chan = env.GetChannel(pbxChan.index);

            // A '*' in the destination is replaced by the number the caller dialled. With "9*" and
            // 5551234 dialled, the destination becomes "95551234".
            string digit_as_callee = vir_extn.VirtualExtenDestAddr;
            if (vir_extn.VirtualExtenDestAddr.Contains("*"))
            {
                digit_as_callee = vir_extn.VirtualExtenDestAddr.Replace("*", called_num);
            }

            SIPPBXDialPlan dp;
            dp = env.pbx.getDialPlanByCalledNum(env, digit_as_callee, "",
                GTAPIEnv.GetSIPAddressInfo(1, caller_num),
                GTAPIEnv.GetSIPAddressInfo(2, caller_num),
                env.pbx.getExtensionBySIPAddr(caller_num),
                1);
            if (dp != null)
            {
                SIPAccount acct = env.pbx.getDialPlanSIPAccount(dp);
                if (acct != null)
                {
                    // The dial plan's prefix is removed by length, not by comparing text, and its
                    // own prefix is added. With OutboundPreStrip "9" and OutboundPrepend "00",
                    // "95551234" becomes "005551234". The number must be at least as long as the
                    // strip string, or Substring throws.
                    string sTargetTo = dp.OutboundPrepend + digit_as_callee.Substring(dp.OutboundPreStrip.Length);
                    if (vir_extn.bAcceptOtherID && called_num.Length > 0 &&
                        vir_extn.VirtualExtenDestAddr.Contains("*") == false)
                    {
                        sTargetTo = dp.OutboundPrepend + called_num.Substring(dp.OutboundPreStrip.Length);
                    }
                    sTargetTo += "@" + acct.DomainServer;
                    sTargetTo = "<sip:" + sTargetTo + ">";

                    string uac = acct.UserName;
                    // The caller ID shown on the trunk is chosen in this order: the extension's
                    // alternative number, then the first DID (with the extension name appended if
                    // OutboundAppendExtenID is set), then the caller's user part for callers that
                    // are not extensions. The account user name is used when that user part is
                    // "unknown".
                    if (acct.OutboundAcceptOtherID || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)
                    {
                        SIPPBXExten caller_extn = env.pbx.getExtensionBySIPAddr(caller_num);
                        if (caller_extn != null)
                        {
                            if (caller_extn.AlternativePhoneNumber.Length > 0)
                            {
                                uac = caller_extn.AlternativePhoneNumber;
                            }
                            else if (acct.DIDList.Count > 0)
                            {
                                uac = acct.DIDList[0];
                                if (acct.OutboundAppendExtenID)
                                {
                                    uac += caller_extn.UserName;
                                }
                            }
                        }
                        else
                        {
                            uac = GTAPIEnv.GetSIPAddressInfo(1, caller_num);
                            if (uac == "unknown")
                            {
                                uac = acct.UserName;
                            }
                        }
                    }
                    // If still empty, the caller ID falls back to the raw caller number, then the
                    // first DID, then the account user name, and finally the literal "unknown".
                    if (uac == "")
                    {
                        if (caller_num.Length > 0 &&
                            (acct.OutboundAcceptOtherID || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                        {
                            uac = caller_num;
                        }
                        else if (acct.DIDList.Count > 0 &&
                            (acct.OutboundAcceptOtherID || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                        {
                            uac = acct.DIDList[0];
                        }
                        else if (acct.UserName.Length > 0)
                        {
                            uac = acct.UserName;
                        }
                        else
                        {
                            uac = "unknown";
                        }
                    }
                    // The From host is the PBX's own address when UseLocalIPInFrom is set. The
                    // configured SIP address is preferred over the mapped public IP.
                    if (acct.UseLocalIPInFrom == true)
                    {
                        if (env.pbx.sip_set.sipAddr.Length > 0)
                        {
                            uac += "@" + env.pbx.sip_set.sipAddr;
                        }
                        else
                        {
                            uac += "@" + env.GetMappedPublicSIPIPAddress();
                        }
                    }
                    else
                    {
                        uac += "@" + acct.DomainServer;
                    }

                    uac = SIPPBXWinUtil.GetCallerDisplayName(api_chan) + "<sip:" + uac + ">";

                    return new SIPPBXVirExtenTransferWrap()
                    {
                        caller = uac,
                        callee = sTargetTo,
                        extn = vir_extn,
                        acct = acct
                    };
                }

            }

            return null;
        }

        /*
         * parking slot
         */
        public SIPPBXParkingSlot getParkingSlotByName(string sName)
        {
            for (int i = 0; i < sip_parkingslots.Count; i++)
            {
                if (sip_parkingslots[i].psName == sName)
                {
                    return sip_parkingslots[i];
                }
            }
            return null;
        }

        public SIPPBXParkingSlot getParkingSlot(string dtmfStr)
        {
            for (int i = 0; i < sip_parkingslots.Count; i++)
            {
                // This finds only free slots whose number ends the dialled digits.
                // getParkingSlotByNumber below finds only occupied slots.
                if (dtmfStr.Length >= sip_parkingslots[i].psDTMF.Length)
                {
                    string strDTMF = dtmfStr.Substring(dtmfStr.Length - sip_parkingslots[i].psDTMF.Length);
                    if (sip_parkingslots[i].pbxChan == null &&
                        strDTMF == sip_parkingslots[i].psDTMF)
                    {
                        return sip_parkingslots[i];
                    }
                }
            }
            return null;
        }

        public SIPPBXParkingSlot getParkingSlotByNumber(string sNumber)
        {
            for (int i = 0; i < sip_parkingslots.Count; i++)
            {
                if (sip_parkingslots[i].pbxChan != null &&
                    sip_parkingslots[i].psDTMF == sNumber)
                {
                    return sip_parkingslots[i];
                }
            }
            return null;
        }

        public SIPPBXMonitorGroup getMonitorGroupByName(string sName)
        {
            for (int i = 0; i < sip_monitorgroups.Count; i++)
            {
                if (sip_monitorgroups[i].mgName == sName)
                {
                    return sip_monitorgroups[i];
                }
            }
            return null;
        }

        public SIPPBXMonitorGroup getMonitorGroupByNumber(string sNumber)
        {
            for (int i = 0; i < sip_monitorgroups.Count; i++)
            {
                if (sip_monitorgroups[i].mgNumber == sNumber)
                {
                    return sip_monitorgroups[i];
                }
            }
            return null;
        }

        public SIPPBXIVR getIVRMenuByName(string ivr_name)
        {
            for (int i = 0; i < sip_ivrs.Count; i++)
            {
                if (sip_ivrs[i].name == ivr_name)
                {
                    return sip_ivrs[i];
                }
            }
            return null;
        }

        /*
         * conferences
         */
        public bool SetChanIntoConferenceRoom(GTSIPPBXEnv env, SIPPBXChan pbx_chan, string conf_name, int opt)
        {
            bool ret = true;
            SIPConferRoom conf_room = getConferenceRoomByName(conf_name);
            if (conf_room != null)
            {
                // A channel already in the room is not added again. The room status is resent and
                // true is returned.
                if (conf_room.conf_chans.Contains(pbx_chan))
                {
                    string sInfo = "Channel " + pbx_chan.index.ToString() + " is already in conference room " + conf_name + ".";
                    env.LogoutText(sInfo);
                    env.pbx.manager.SendConferenceStatus(conf_room, IntPtr.Zero);
                    ret = true;
                }
                else
                {
                    pbx_chan.async_op_compound = new GTOpConference(env.pbx, env, pbx_chan, conf_room, opt);
                    pbx_chan.async_op_compound.start();
                }
            }
            else
            {
                // An unknown room disconnects the caller and returns false.
                string sInfo = "Cannot find conference room(" + conf_name + ") for incoming calls.";
                env.LogoutText(sInfo);
                env.DisconnectCall(pbx_chan.index, 0, "", "PBX: " + sInfo);
                ret = false;
            }
            return ret;
        }

        public void RemoveChanFromConferenceRoom(GTSIPPBXEnv env, SIPPBXChan pbx_chan)
        {
            for (int i = 0; i < sip_conferooms.Count; i++)
            {
                // The removal goes through the channel's conference operation, and any error is
                // only logged. A channel with no such operation is left listed in the room.
                if (sip_conferooms[i].conf_chans.Contains(pbx_chan))
                {
                    try
                    {
                        if (pbx_chan.async_op_compound != null)
                        {
                            ((GTOpConference)pbx_chan.async_op_compound).RemoveChanFromConferenceRoom();
                        }
                    }
                    catch (Exception e)
                    {
                        env.LogoutText(e.ToString());
                    }
                }
            }
        }

        public SIPConferRoom getConferenceRoomByName(string conf_name)
        {
            for (int i = 0; i < sip_conferooms.Count; i++)
            {
                if (sip_conferooms[i].conf_name == conf_name)
                {
                    return sip_conferooms[i];
                }
            }
            return null;
        }

        public SIPPBXParkingSlot IsPBXChanInParkingSlot(SIPPBXChan chan)
        {
            for (int i = 0; i < sip_parkingslots.Count; i++)
            {
                if (sip_parkingslots[i].pbxChan == chan)
                {
                    return sip_parkingslots[i];
                }
            }
            return null;
        }

        public string GetTargetDID(string to_id, string uri_id)
        {
            // When the To user and the request URI user differ, whichever one is a DID of an
            // account named by the other is returned. If neither is a known account, the To user
            // is returned.
            if (to_id == uri_id)
            {
                return to_id;
            }

            SIPAccount acct = getSIPAccountByUserName(to_id);
            if (acct != null)
            {
                if (acct.DIDList.Contains(uri_id))
                {
                    return uri_id;
                }
                else
                {
                    return to_id;
                }
            }

            acct = getSIPAccountByUserName(uri_id);
            if (acct != null)
            {
                if (acct.DIDList.Contains(to_id))
                {
                    return to_id;
                }
                else
                {
                    return uri_id;
                }
            }

            return to_id;
        }

        public void SaveCDRToTxtFile(string header, string cdr_str, string fn, GTSIPPBXEnv env)
        {
            // Up to four attempts are made, with 100 ms between them. API events are pumped during
            // the wait so call handling does not stall while the file is locked. When all attempts
            // fail, the records are lost.
            int retry_count = 0;
            // An empty batch writes nothing, so no empty file is created.
            if (cdr_str.Length > 0 )
            {
                while (true)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(fn);
                        // The header is written only when the file is created, so it appears once,
                        // as the first line.
                        if (fi.Exists == false)
                        {
                            cdr_str = header + "\r\n" + cdr_str;
                        }
                        FileStream fileStream = new FileStream(fn, FileMode.Append, FileAccess.Write);
                        StreamWriter streamWriter = new StreamWriter(fileStream);
                        streamWriter.WriteLine(cdr_str);
                        streamWriter.Close();
                        fileStream.Close();
                        break;
                    }
                    catch (Exception)
                    {
                        if (retry_count++ >= 3)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                        env.ProcessGTAPIEvent();
                    }
                }
            }
        }

        public static string getFileExtension(string fileName)
        {
            return new FileInfo(fileName).Extension;
        }

        public static string GetFileNameOnly(string sFileName)
        {
            FileInfo fi = new FileInfo(sFileName);
            string sExten = fi.Extension;
            string sOrgName = fi.Name;
            string sName = "";
            // The name is returned without its last extension, so "c:\rec\a.b.wav" gives "a.b".
            for (int i = 0; i < sOrgName.Length - sExten.Length; i++)
            {
                sName += sOrgName[i];
            }
            return sName;
        }

        public string handleAudioFileName(string fn)
        {
            string tmp_file_wav, tmp_file_mp3, tmp_file_gsm;

            string tmpPath;

            tmpPath = System.IO.Path.GetTempPath();
            if (tmpPath[tmpPath.Length - 1] != '\\')
            {
                tmpPath += "\\";
            }

            tmp_file_wav = tmpPath + "*.wav";
            tmp_file_mp3 = tmpPath + "*.mp3";
            tmp_file_gsm = tmpPath + "*.gsm";
            // Earlier decoded files in the temp folder are removed first. Any failure here is
            // ignored.
            try
            {
                File.Delete(tmp_file_wav);
                File.Delete(tmp_file_mp3);
                File.Delete(tmp_file_gsm);
            }
            catch (Exception)
            {
            }

            string sFN = SIPPBX.GetFileNameOnly(fn);
            string sExt = SIPPBX.getFileExtension(fn);
            // Encoded recordings are decoded into the temp folder under the same base name with
            // the plain extension: .wzp to .wav, .mzp to .mp3, .gzp to .gsm. The decoded path is
            // returned; other files are returned unchanged.
            if (sExt == ".wzp")
            {
                string decode_fn = tmpPath + sFN + ".wav";
                try
                {
                    File.Delete(decode_fn);
                }
                catch (Exception)
                {
                }
                GTEncode.FileDecode(fn, decode_fn);
                fn = decode_fn;

            }
            else if (sExt == ".mzp")
            {
                string decode_fn = tmpPath + sFN + ".mp3";
                try
                {
                    File.Delete(decode_fn);
                }
                catch (Exception)
                {
                }
                GTEncode.FileDecode(fn, decode_fn);
                fn = decode_fn;
            }
            else if (sExt == ".gzp")
            {
                string decode_fn = tmpPath + sFN + ".gsm";
                try
                {
                    File.Delete(decode_fn);
                }
                catch (Exception)
                {
                }
                GTEncode.FileDecode(fn, decode_fn);
                fn = decode_fn;
            }
            return fn;
        }

        public string processAudioFormatAndEncode(string fn, bool doConvert)
        {
            // This returns the file name the converter will produce. With doConvert false it only
            // predicts that name and queues no job. With AudioFormat 1 and AudioEncode 1, "a.wav"
            // becomes "a.mzp"; with AudioFormat 2 and no encoding, it becomes "a_gsm.wav".
            if (fn.Length > 0)
            {
                if (AudioFormat == (int)RECORD_AUDIO_FORMAT.WAV_FORMAT && AudioEncode == 1)
                {
                    if (doConvert)
                    {
                        wav_work.AddJob(fn, 0, AudioEncode);
                    }
                    return fn.Replace(".wav", ".wzp");
                }
                

                if (AudioFormat == (int)RECORD_AUDIO_FORMAT.MP3_FORMAT)
                {
                    if (fn.Contains(".wav"))
                    {
                        if (doConvert)
                        {
                            wav_work.AddJob(fn, 1, AudioEncode);
                        }
                        if (AudioEncode == 1)
                        {
                            return fn.Replace(".wav", ".mzp");
                        }
                        return fn.Replace(".wav", ".mp3");
                    }
                    else if (fn.Contains(".mp3"))
                    {
                        if (AudioEncode == 1)
                        {
                            if (doConvert)
                            {
                                wav_work.AddJob(fn, 1, AudioEncode);
                            }
                            return fn.Replace(".mp3", ".mzp");
                        }
                    }
                }
                
                if (AudioFormat == 2)
                {
                    if (fn.Contains(".wav"))
                    {
                        if (doConvert)
                        {
                            wav_work.AddJob(fn, 2, AudioEncode);
                        }
                        if (AudioEncode == 1)
                        {
                            return fn.Replace(".wav", "_gsm.wzp");
                        }
                        return fn.Replace(".wav", "_gsm.wav");
                    }
                }
                
            }
            return fn;
        }

        //pbx global cdr save procedure
        public void SaveCDRQueue(GTSIPPBXEnv env, DBServerSetting active_dbset)
        {
            string cdr_str = "";

            // Each queue is drained fully before its text lines are written in one append. A null
            // entry ends the draining early and leaves anything after it for the next run.
            while (pbx_cdr_queue.Count > 0 )
            { 
                PBX_CDR cdr = (PBX_CDR)pbx_cdr_queue.Dequeue();
                if (cdr == null)
                {
                    break;
                }

                // Only PBX records skip conversion when there is no recording. The queues below
                // pass every name through, and an empty name is returned unchanged.
                if (cdr.record_file.Length > 0)
                {
                    cdr.record_file = processAudioFormatAndEncode(cdr.record_file, cdr.do_convert);
                }

                
                if (cdr_option.pbx_cdr_to_txt()) //write to text file only if enabled
                {
                    if (cdr_str.Length == 0)
                    {
                        cdr_str += cdr.GetTxtCDR();
                    }
                    else
                    {
                        cdr_str += "\r\n" + cdr.GetTxtCDR();
                    }
                }
                
                // When a database write fails, the record is logged and the connection is reset
                // for the following records. The failed record is not queued again.
                if (cdr_option.pbx_cdr_to_db())  //write to db if enabled
                {
                    //write directly into database
                    if (cdr.SaveToDB(active_dbset) == false)
                    {
                        env.LOG_Trace(1, "****Cannot save pbx cdr log into database.");
                        env.LogoutText("****Cannot save pbx cdr log into database.");
                        env.LOG_Trace(1, "Caller:" + cdr.caller);
                        env.LOG_Trace(1, "Callee:" + cdr.callee);
                        env.LOG_Trace(1, "RecordFile:" + cdr.record_file);
                        env.LOG_Trace(1, "DiscReason:" + cdr.discReason);
                        env.LOG_Trace(1, "ConfName:" + cdr.confName);

                        env.LOG_Trace(1, "Resetting DB Connection ......");
                        try
                        {
                            active_dbset.DisconnectDB();
                        }
                        catch (Exception  e)
                        {
                            env.LOG_Trace(1, "Disconnecting DB error: " + e.ToString());
                        }

                        try
                        {
                            active_dbset.ConnectDB();
                        }
                        catch (Exception e)
                        {
                            env.LOG_Trace(1, "Reconnecting DB error: " + e.ToString());
                        }
                    }
                    
                }
                
            }

            SaveCDRToTxtFile(PBX_CDR.GetTxtHeader(), cdr_str, report_dir + "pbx_cdr.txt", env);
            cdr_str = "";

            while (acd_cdr_queue.Count > 0 )
            {
                ACD_CDR cdr = (ACD_CDR)acd_cdr_queue.Dequeue();
                if (cdr == null)
                {
                    break;
                }
                cdr.record_file = processAudioFormatAndEncode(cdr.record_file, cdr.do_convert);

               
                if (cdr_option.acd_cdr_to_txt())
                {
                    if (cdr_str.Length == 0)
                    {
                        cdr_str += cdr.GetTxtCDR();
                    }
                    else
                    {
                        cdr_str += "\r\n" + cdr.GetTxtCDR();
                    }
                }
                

                
                if (cdr_option.acd_cdr_to_db())
                {
                    //write directly into database
                    if (cdr.SaveToDB(active_dbset) == false)
                    {
                        env.LOG_Trace(1, "****Cannot save acd cdr log into database.");
                        env.LogoutText("****Cannot save acd cdr log into database.");
                        try
                        {
                            active_dbset.DisconnectDB();
                        }
                        catch (Exception)
                        {

                        }
                        try
                        {
                            active_dbset.ConnectDB();
                        }
                        catch (Exception e)
                        {
                            env.LOG_Trace(1, "Reconnecting DB error: " + e.ToString());
                        }
                    }
                  
                }
                
            }

            SaveCDRToTxtFile(ACD_CDR.GetTxtHeader(), cdr_str, report_dir + "acd_cdr.txt", env);
            cdr_str = "";   //refresh it

            //write extensions cdr into files
            while (exten_cdr_queue.Count > 0)
            {
                Exten_CDR cdr = (Exten_CDR)exten_cdr_queue.Dequeue();
                if (cdr == null)
                {
                    break;
                }

                cdr.record_file = processAudioFormatAndEncode(cdr.record_file, cdr.do_convert);

                if (cdr_option.exten_cdr_to_txt()) //write to text file only if enabled
                {
                    if (cdr_str.Length == 0)
                    {
                        cdr_str += cdr.GetTxtCDR();
                    }
                    else
                    {
                        cdr_str += "\r\n" + cdr.GetTxtCDR();
                    }
                }

                if (cdr_option.exten_cdr_to_db())
                {
                    //write directly into database
                    if (cdr.SaveToDB(active_dbset) == false)
                    {
                        env.LOG_Trace(1, "****Cannot save extension cdr log into database.");
                        env.LogoutText("****Cannot save extension cdr log into database.");
                        try
                        {
                            active_dbset.DisconnectDB();
                        }
                        catch (Exception)
                        {

                        }
                        try
                        {
                            active_dbset.ConnectDB();
                        }
                        catch (Exception e)
                        {
                            env.LOG_Trace(1, "Reconnecting DB error: " + e.ToString());
                        }
                    }
                   
                }
            }
            SaveCDRToTxtFile(Exten_CDR.GetTxtHeader(), cdr_str, report_dir + "exten_cdr.txt", env);
            cdr_str = "";   //refresh it

            //write agents cdr into files
            while (agent_cdr_queue.Count > 0)
            {
                Agent_CDR cdr = (Agent_CDR)agent_cdr_queue.Dequeue();
                if (cdr == null)
                {
                    break;
                }
                
                if (cdr_option.agent_cdr_to_txt()) //write to text file only if enabled
                {
                    if (cdr_str.Length == 0)
                    {
                        cdr_str += cdr.GetTxtCDR();
                    }
                    else
                    {
                        cdr_str += "\r\n" + cdr.GetTxtCDR();
                    }
                }

                if (cdr_option.agent_cdr_to_db())
                {
                    //write directly into database
                    if (cdr.SaveToDB(active_dbset) == false)
                    {
                        env.LOG_Trace(1, "****Cannot save agent cdr log into database.");
                        env.LogoutText("****Cannot save agent cdr log into database.");
                        try
                        {
                            active_dbset.DisconnectDB();
                        }
                        catch (Exception)
                        {

                        }
                        try
                        {
                            active_dbset.ConnectDB();
                        }
                        catch (Exception e)
                        {
                            env.LOG_Trace(1, "Reconnecting DB error: " + e.ToString());
                        }
                    }
                    
                }
            }
            SaveCDRToTxtFile(Agent_CDR.GetTxtHeader(), cdr_str, report_dir + "agent_cdr.txt", env);
        }

        //record agents loggin and logout events
        public void WriteAgentCDR(SIPPBXExten extn, SIPPBXAgent agent, bool login, string p1, string p2, string p3)
        {
            Agent_CDR acdr = new Agent_CDR();
            acdr.agent_code = agent.Code;
            if (login == true)
            {
                acdr.agent_log_action = 1;
                acdr.agent_log_time = agent.LogInTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                acdr.agent_log_action = 0;
                acdr.agent_log_time = agent.LogOutTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            acdr.agent_log_exten = extn.UserName;
            // The agent's hunt groups are appended to p1, so "x" with groups A and B gives
            // "x;A;B".
            for (int i = 0; i < agent.LoggedInACD.Count; i++)
            {
                p1 = p1 + ";" + agent.LoggedInACD[i];
            }
            acdr.param1 = p1;
            acdr.param2 = p2;
            acdr.param3 = p3;

            agent_cdr_queue.Enqueue(acdr);
        }

        /*
         * record one acd hunt group call only
         */
        public void WriteACDCDR(GTAPIChan api_chan, SIPPBXChan pbx_chan)
        {
            ACD_CDR acdr = new ACD_CDR();

            if (pbx_chan.acd_queue != null)
            {
                acdr.acd_name = pbx_chan.acd_queue.hgName;
                acdr.acd_in_time = pbx_chan.in_queue_time.ToString("yyyy-MM-dd HH:mm:ss");
                acdr.acd_out_time = pbx_chan.out_queue_time.ToString("yyyy-MM-dd HH:mm:ss");

                if (pbx_chan.acd_to_extn != null)
                {
                    acdr.acd_to_exten = pbx_chan.acd_to_extn.UserName;
                    if (pbx_chan.acd_to_extn.Agent != null)
                    {
                        acdr.acd_to_agent = pbx_chan.acd_to_extn.Agent.Code;

                        if (pbx_chan.acd_to_extn.Agent.RecordCall)
                        {
                            acdr.record_file = pbx_chan.RecordFileName; ;
                        }
                    }
                    else if (pbx_chan.acd_to_extn.RecordCall)
                    {
                        acdr.record_file = pbx_chan.RecordFileName; ;
                    }
                }

                // connected is 0 when the call was not answered, 1 when it was answered, and 2
                // when it was answered and reached an agent.
                if (pbx_chan.call_connected == true)
                {
                    if (pbx_chan.call_reached_agent == true)
                    {
                        acdr.connected = 2;
                    }
                    else
                    {
                        acdr.connected = 1;
                    }
                }
                else
                {
                    acdr.connected = 0;
                }

                acdr.caller = GTAPIEnv.GetSIPAddressInfo(1, api_chan.caller_num);
                acdr.callee = GTAPIEnv.GetSIPAddressInfo(1, api_chan.callee_num);
                acdr.start_time = api_chan.call_start_time.ToString("yyyy-MM-dd HH:mm:ss");
                acdr.end_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                acdr.unique_call_id = pbx_chan.unique_call_id;
                acdr.inbound = pbx_chan.call_dir == (int)SIPCALLDIR.CALL_DIR_INBOUND ? true : false;
                acdr.transferred = pbx_chan.transferred;
                acdr.discReason = pbx_chan.discReason;
                acdr.hangupParty = pbx_chan.hangupParty;
                acdr.chan_id = pbx_chan.index;

                acd_cdr_queue.Enqueue(acdr);
            }
        }

        public PBX_CDR WriteCDR(GTSIPPBXEnv env, GTAPIChan api_chan, SIPPBXChan pbx_chan)
        {
            PBX_CDR pcdr = new PBX_CDR();
            pcdr.env = env;
            // A channel with neither caller nor callee returns an empty record without queuing
            // anything.
            if(api_chan.caller_num == "" && api_chan.callee_num == "")
            {
                return pcdr;
            }


            env.LOG_Trace(4, "WriteCDR Channel " + pbx_chan.index.ToString());

            if (pbx_chan.call_connected == true)
            {
                pcdr.connected = 1;
            }
            else
            {
                pcdr.connected = 0;
            }

            pcdr.caller = GTAPIEnv.GetSIPAddressInfo(1, api_chan.caller_num);
            pcdr.callee = GTAPIEnv.GetSIPAddressInfo(1, api_chan.callee_num);
            pcdr.start_time = api_chan.call_start_time.ToString("yyyy-MM-dd HH:mm:ss");
            pcdr.end_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            pcdr.discReason = pbx_chan.discReason;
            pcdr.hangupParty = pbx_chan.hangupParty;
            pcdr.confName = pbx_chan.confName;
            if (pbx_chan.sip_acct != null)
            {
                pcdr.sipAcct = pbx_chan.sip_acct.UserName + "@" + pbx_chan.sip_acct.DomainServer;
            }
            pcdr.chan_id = pbx_chan.index;

            if (pbx_chan.confName.Length > 0)
            {
                pcdr.record_file = pbx_chan.RecordFileName;
                pcdr.do_convert = pbx_chan.doConfRecordConvert;
            }
            

            if (api_chan.originate == true)
            {
                if (pbx_chan.link_chan != null)
                {
                    GTAPIChan chan = env.GetChannel(pbx_chan.link_chan.index);

                    pcdr.org_caller_id = GTAPIEnv.GetSIPAddressInfo(1, chan.caller_num);
                    pcdr.org_called_id = GTAPIEnv.GetSIPAddressInfo(1, chan.callee_num);
                }

            }

            if (pbx_chan.acd_queue != null)
            {
                env.LOG_Trace(4, "WriteCDR acd_queue " + pbx_chan.acd_queue.hgName);
                if (pbx_chan.link_chan != null)
                {
                    env.LOG_Trace(4, "WriteCDR link_chan " + pbx_chan.link_chan.index.ToString());
                    // If the linked call is still connected, the queue data is copied to it so its
                    // own CDR can report the hunt group. Its saved flag is set to the opposite of
                    // this channel's flag.
                    if (env.IsChanConnected(pbx_chan.link_chan.index) == true)
                    {
                        env.LOG_Trace(4, "WriteCDR link_chan copy acd_queue");
                        pbx_chan.link_chan.acd_queue = pbx_chan.acd_queue;
                        pbx_chan.link_chan.acd_cdr_saved = pbx_chan.acd_cdr_saved == true ? false : true;
                        pbx_chan.link_chan.in_queue_time = pbx_chan.in_queue_time;
                        pbx_chan.link_chan.out_queue_time = pbx_chan.out_queue_time;
                        pbx_chan.link_chan.acd_to_extn = pbx_chan.acd_to_extn;
                    }
                }

                pcdr.acd_name = pbx_chan.acd_queue.hgName;
                pcdr.acd_in_time = pbx_chan.in_queue_time.ToString("yyyy-MM-dd HH:mm:ss");
                pcdr.acd_out_time = pbx_chan.out_queue_time.ToString("yyyy-MM-dd HH:mm:ss");

                if (pbx_chan.acd_to_extn != null)
                {
                    pcdr.acd_to_exten = pbx_chan.acd_to_extn.UserName;
                    if (pbx_chan.acd_to_extn.Agent != null)
                    {
                        pcdr.acd_to_agent = pbx_chan.acd_to_extn.Agent.Code;

                        if (pbx_chan.acd_to_extn.Agent.RecordCall )
                        {
                            pcdr.record_file = pbx_chan.RecordFileName; ;
                        }
                    }
                    else if (pbx_chan.acd_to_extn.RecordCall)
                    {
                        pcdr.record_file = pbx_chan.RecordFileName; ;
                    }
                }

                if (pbx_chan.call_connected == true)
                {
                    if (pbx_chan.call_reached_agent == true)
                    {
                        pcdr.connected = 2;
                    }
                    else
                    {
                        pcdr.connected = 1;
                    }
                }
                else
                {
                    pcdr.connected = 0;
                }

                // Each queued call writes its ACD record only once per channel. The flag stays set
                // until the next Make resets it.
                if (pbx_chan.acd_cdr_saved == false)
                {
                    env.LOG_Trace(4, "WriteCDR acd_queue in real for " + pcdr.acd_name);
                    WriteACDCDR(api_chan, pbx_chan);
                    pbx_chan.acd_cdr_saved = true;
                }
            }
            else if (pbx_chan.link_chan != null)
            {
                if (pbx_chan.link_chan.acd_queue != null)
                {
                    pcdr.acd_name = pbx_chan.link_chan.acd_queue.hgName;
                    pcdr.acd_in_time = pbx_chan.link_chan.in_queue_time.ToString("yyyy-MM-dd HH:mm:ss");
                    pcdr.acd_out_time = pbx_chan.link_chan.out_queue_time.ToString("yyyy-MM-dd HH:mm:ss");
                }
                if (pbx_chan.link_chan.acd_to_extn != null)
                {
                    pcdr.acd_to_exten = pbx_chan.link_chan.acd_to_extn.UserName;
                    if (pbx_chan.link_chan.acd_to_extn.Agent != null)
                    {
                        pcdr.acd_to_agent = pbx_chan.link_chan.acd_to_extn.Agent.Code;

                        if (pbx_chan.link_chan.acd_to_extn.Agent.RecordCall )
                        {
                            pcdr.record_file = pbx_chan.link_chan.RecordFileName; ;
                        }
                    }
                    else if (pbx_chan.link_chan.acd_to_extn.RecordCall)
                    {
                        pcdr.record_file = pbx_chan.link_chan.RecordFileName; ;
                    }
                }
            }


            // A call linked to an extension also produces an extension record. It takes queue data
            // from this channel first, or else from the linked channel.
            if (pbx_chan.link_exten != null)
            {
                env.LOG_Trace(4, "WriteCDR link_exten " + pbx_chan.link_exten.UserName);
                Exten_CDR ecdr = new Exten_CDR();
                ecdr.exten_name = pbx_chan.link_exten.UserName;

                if (pbx_chan.call_connected == true)
                {
                    ecdr.connected = 1;
                }
                else
                {
                    ecdr.connected = 0;
                }
                ecdr.caller = GTAPIEnv.GetSIPAddressInfo(1, api_chan.caller_num);
                ecdr.callee = GTAPIEnv.GetSIPAddressInfo(1, api_chan.callee_num);
                ecdr.start_time = api_chan.call_start_time.ToString("yyyy-MM-dd HH:mm:ss");
                ecdr.end_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                ecdr.transferred = pbx_chan.transferred;
                ecdr.discReason = pbx_chan.discReason;
                ecdr.hangupParty = pbx_chan.hangupParty;
                ecdr.chan_id = pbx_chan.index;
                if (pbx_chan.sip_acct != null)
                {
                    ecdr.sipAcct = pbx_chan.sip_acct.UserName + "@" + pbx_chan.sip_acct.DomainServer;
                }

                if (pbx_chan.acd_queue != null)
                {
                    env.LOG_Trace(4, "WriteCDR link_exten acd_queue " + pbx_chan.acd_queue.hgName);
                    ecdr.acd_name = pbx_chan.acd_queue.hgName;
                    ecdr.acd_in_time = pbx_chan.in_queue_time.ToString("yyyy-MM-dd HH:mm:ss");
                    ecdr.acd_out_time = pbx_chan.out_queue_time.ToString("yyyy-MM-dd HH:mm:ss");
                    if (pbx_chan.acd_to_extn != null)
                    {
                        ecdr.acd_to_exten = pbx_chan.acd_to_extn.UserName;
                        if (pbx_chan.acd_to_extn.Agent != null)
                        {
                            ecdr.acd_to_agent = pbx_chan.acd_to_extn.Agent.Code;

                            if (pbx_chan.acd_to_extn.Agent.RecordCall )
                            {
                                ecdr.record_file = pbx_chan.RecordFileName;
                            }
                            else if (pbx_chan.acd_to_extn.RecordCall)
                            {
                                ecdr.record_file = pbx_chan.RecordFileName;
                            }
                        }
                        else if (pbx_chan.acd_to_extn.RecordCall)
                        {
                            ecdr.record_file = pbx_chan.RecordFileName;
                        }
                    }
                }
				else if (pbx_chan.link_chan != null && pbx_chan.link_chan.acd_queue != null)
                {
                    ecdr.acd_name = pbx_chan.link_chan.acd_queue.hgName;
                    ecdr.acd_in_time = pbx_chan.link_chan.in_queue_time.ToString("yyyy-MM-dd HH:mm:ss");
                    ecdr.acd_out_time = pbx_chan.link_chan.out_queue_time.ToString("yyyy-MM-dd HH:mm:ss");
                    if (pbx_chan.link_chan.acd_to_extn != null)
                    {
                        ecdr.acd_to_exten = pbx_chan.link_chan.acd_to_extn.UserName;
                        if (pbx_chan.link_chan.acd_to_extn.Agent != null)
                        {
                            ecdr.acd_to_agent = pbx_chan.link_chan.acd_to_extn.Agent.Code;

                            if (pbx_chan.link_chan.acd_to_extn.Agent.RecordCall )
                            {
                                ecdr.record_file = pbx_chan.link_chan.RecordFileName;
                            }
                            else if (pbx_chan.link_chan.acd_to_extn.RecordCall)
                            {
                                ecdr.record_file = pbx_chan.link_chan.RecordFileName;
                            }
                        }
                        else if (pbx_chan.link_chan.acd_to_extn.RecordCall)
                        {
                            ecdr.record_file = pbx_chan.link_chan.RecordFileName;
                        }
                    }
                }

                // An agent logged in at the extension overrides the queue target. The recording is
                // kept when either the agent or the extension records calls.
                if (pbx_chan.link_exten.Agent != null)
                {
                    ecdr.acd_to_exten = pbx_chan.link_exten.UserName;
                    ecdr.acd_to_agent = pbx_chan.link_exten.Agent.Code;

                    if (pbx_chan.link_exten.Agent.RecordCall)
                    {
                        ecdr.record_file = pbx_chan.RecordFileName;
                    }
                    else if (pbx_chan.link_exten.RecordCall)
                    {
                        ecdr.record_file = pbx_chan.RecordFileName;
                    }
                }
                else if (pbx_chan.link_exten.RecordCall)
                {
                    ecdr.record_file = pbx_chan.RecordFileName;
                }

                ecdr.unique_call_id = pbx_chan.unique_call_id;
                ecdr.inbound = pbx_chan.call_dir == (int)SIPCALLDIR.CALL_DIR_INBOUND ? true : false;
                ecdr.transferred = pbx_chan.transferred;

                exten_cdr_queue.Enqueue(ecdr);
            }

            if (pbx_chan.link_exten != null)
            {
                if (pbx_chan.link_exten.Agent != null)
                {
                    pcdr.acd_to_exten = pbx_chan.link_exten.UserName;
                    pcdr.acd_to_agent = pbx_chan.link_exten.Agent.Code;

                    if (pbx_chan.link_exten.Agent.RecordCall )
                    {
                        pcdr.record_file = pbx_chan.RecordFileName;
                    }
                    else if (pbx_chan.link_exten.RecordCall)
                    {
                        pcdr.record_file = pbx_chan.RecordFileName;
                    }
                }
                else if (pbx_chan.link_exten.RecordCall )
                {
                    pcdr.record_file = pbx_chan.RecordFileName;
                }
            }


            pcdr.unique_call_id = pbx_chan.unique_call_id;
            pcdr.inbound = pbx_chan.call_dir == (int)SIPCALLDIR.CALL_DIR_INBOUND ? true : false;
            pcdr.transferred = pbx_chan.transferred;
            pcdr.ivrKeys = pbx_chan.ivrKeys;

            pbx_cdr_queue.Enqueue(pcdr);
            

            return pcdr;
        }

        public bool AgentLogin(SIPPBXAgent agent, SIPPBXExten extn, GTSIPPBXEnv env, string p1, string p2, string p3, SIPPBXACDHuntGroup acd)
        {
            // Logging in fails without writing a CDR or sending events when there is no agent, or
            // when the agent rejects the login.
            if (agent == null)
            {
                return false;
            }

            if (agent.Login(extn, acd) == false)
            {
                return false;
            }

            if (acd != null)
            {
                WriteAgentCDR(extn, agent, true, p1, acd.hgName, p3);
            }
            else
            {
                WriteAgentCDR(extn, agent, true, p1, p2, p3);
            }

            // A failed DB update is logged and the connection reset. The login still counts as
            // successful.
            if (SIPPBXCFGDB.UpdateAgentStatusInDB(agent, env.pbxMain, this, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog()) == false)
            {
                env.LogoutText("AgentLogin UpdateAgentStatusInDB failed! Agent:" + agent.Code);
                env.pbxMain.dbPBXSet.ResetConnection();
            }

            string sEvent = "";
            // The event has the form "code|exten|p1|p2|p3", with "|group" added when a hunt group
            // is given.
            sEvent += agent.Code + "|" + extn.UserName + "|" + p1 + "|" + p2 + "|" + p3;
            if (acd != null)
            {
                sEvent += "|" + acd.hgName;
            }

            manager.SendEvent("AgentLogin", sEvent);

            // The status event has the form "code|exten|state|group|groups|". An agent not at an
            // extension sends "||0", and the group names are joined with no separator.
            sEvent = agent.Code;
            if (agent.AtExten != null)
            {
                sEvent += "|" + agent.AtExten.UserName;
                sEvent += "|" + agent.AtExten.InCalling.ToString();
            }
            else
            {
                sEvent += "||0";
            }
            if (acd != null)
            {
                sEvent += "|" + acd.hgName;
            }

            sEvent += "|";
            if (agent.LoggedInACD.Count > 0)
            {
                for (int i = 0; i < agent.LoggedInACD.Count; i++)
                {
                    sEvent += agent.LoggedInACD[i];
                }
            }
            sEvent += "|";

            {
                manager.SendEvent("AgentStatus", sEvent);
            }

            env.LogoutText("Agent " + agent.Code + " successfully login!");

            return true;
        }

        public bool AgentLogout(SIPPBXAgent agent, SIPPBXExten extn, GTSIPPBXEnv env, string p1, string p2, string p3, SIPPBXACDHuntGroup acd)
        {
            agent.Logout(extn, acd);

            if (acd != null)
            {
                WriteAgentCDR(extn, agent, false, p1, acd.hgName, p3);
            }
            else
            {
                WriteAgentCDR(extn, agent, false, p1, p2, p3);
            }

            if (SIPPBXCFGDB.UpdateAgentStatusInDB(agent, env.pbxMain, this, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog()) == false)
            {
                env.pbxMain.dbPBXSet.ResetConnection();
            }

            string sEvent = "";
            // The logout event leaves the extension field empty.
            sEvent += agent.Code + "||" + p1 + "|" + p2 + "|" + p3;
            if (acd != null)
            {
                sEvent += "|" + acd.hgName;
            }

            manager.SendEvent("AgentLogout", sEvent);

            sEvent = agent.Code;
            if (agent.AtExten != null)
            {
                sEvent += "|" + agent.AtExten.UserName;
                sEvent += "|" + agent.AtExten.InCalling.ToString();
            }
            else
            {
                sEvent += "||0";
            }
            if (acd != null)
            {
                sEvent += "|" + acd.hgName;
            }

            sEvent += "|";
            if (agent.LoggedInACD.Count > 0)
            {
                for (int i = 0; i < agent.LoggedInACD.Count; i++)
                {
                    sEvent += agent.LoggedInACD[i];
                }
            }
            sEvent += "|";
            {
                manager.SendEvent("AgentStatus", sEvent);
            }

            return true;
        }

        public CallBack getCallBackByCallInfo(GTSIPPBXEnv env, string caller_num, string callee_num)
        {
            CallBack cb = null;
            if (call_backlist.Count > 0)
            {
                if (callback_enabled)
                {
                    // Entries are tested in list order and the first match wins. An entry with a
                    // callee pattern needs that pattern to match, and also its caller pattern if
                    // one is set. An entry with only a caller pattern needs that to match. An
                    // entry with neither never matches.
                    for (int i = 0; i < call_backlist.Count; i++)
                    {
                        if (call_backlist[i].Callee.Length > 0)
                        {
                            if (!PatternMatch(call_backlist[i].Callee, callee_num))
                            {
                                continue;
                            }
                            if (call_backlist[i].Caller.Length > 0)
                            {
                                if (!PatternMatch(call_backlist[i].Caller, caller_num))
                                {
                                    continue;
                                }
                                cb = call_backlist[i];
                                break;
                            }
                            cb = call_backlist[i];
                            break;
                        }
                        if (call_backlist[i].Caller.Length > 0 && PatternMatch(call_backlist[i].Caller, caller_num))
                        {
                            cb = call_backlist[i];
                            break;
                        }
                    }
                }
            }
            return cb;
        }

        public bool passCallBlackList(GTSIPPBXEnv env, SIPPBXDialPlan dp, string caller_num, string callee_num)
        {
            // Returns false when the call is blocked. The matching rules are the same as for
            // callbacks, and true is returned when blocking is disabled or the list is empty.
            if (call_blocks.Count > 0)
            {
                if (callblock_enabled)
                {
                    for (int i = 0; i < call_blocks.Count; i++)
                    {
                        if (call_blocks[i].Callee.Length > 0)
                        {
                            if (PatternMatch(call_blocks[i].Callee, callee_num))
                            {
                                if (call_blocks[i].Caller.Length > 0)
                                {
                                    if (PatternMatch(call_blocks[i].Caller, caller_num))
                                    {
                                        return false;
                                    }
                                    continue;
                                }
                                return false;
                            }
                            continue;
                        }
                        if (call_blocks[i].Caller.Length > 0 && PatternMatch(call_blocks[i].Caller, caller_num))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        public void countCallLimit(GTSIPPBXEnv env, CallLimit cl, TimeSpan tsp)
        {
            // The time used is rounded up to whole units. With a 60 s unit, 61 s deducts 120 s, 60
            // s deducts 60 s, and 0 s deducts nothing. A unit of zero or less is set to 60 before
            // use.
            int cnt_seconds = Convert.ToInt32(tsp.TotalSeconds);
            if (cl.roundupSeconds <= 0)
            {
                cl.roundupSeconds = 60;
            }
            int usedRoundup = ((cnt_seconds + cl.roundupSeconds) - 1) / cl.roundupSeconds;
            cl.Seconds = cl.Seconds - (usedRoundup * cl.roundupSeconds);
            env.LOG_Trace(4, "countCallLimit: " + cl.Name + " " + cl.Seconds.ToString());
            if (!SIPPBXCFGDB.UpdateCallLimitInDB(cl, null, this, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog(), 0))
            {
                env.pbxMain.dbPBXSet.ResetConnection();
            }
        }

        public CallLimit getCallLimit(SIPPBXDialPlan dp, string caller_num, string callee_num, SIPPBXChan pbx_chan)
        {
            // The first limit found wins, searched in this order: the channel's limit ID, the dial
            // plan, the calling extension, the plan's three accounts in order, and then a pattern
            // on the callee.
            if (call_credits.Count > 0)
            {
                if (calllimit_enabled)
                {
                    SIPPBXExten extn;
                    if (pbx_chan != null)
                    {
                        if (pbx_chan.sCallLimitID.Length > 0)
                        {
                            for (int i = 0; i < call_credits.Count; i++)
                            {
                                if (PatternMatch(call_credits[i].Name, pbx_chan.sCallLimitID))
                                {
                                    return call_credits[i];
                                }
                            }
                        }
                    }
                    for (int i = 0; i < call_credits.Count; i++)
                    {
                        if (call_credits[i].dp == dp)
                        {
                            return call_credits[i];
                        }
                    }
                    extn = getExtensionByName(caller_num);
                    if (extn != null)
                    {
                        for (int i = 0; i < call_credits.Count; i++)
                        {
                            if (call_credits[i].extn == extn)
                            {
                                return call_credits[i];
                            }
                        }
                    }
                    if (sip_acct != null)
                    {
                        if (dp.OutboundSIPAcct >= 0 && dp.OutboundSIPAcct < sip_acct.Count)
                        {
                            SIPAccount acct = sip_acct[dp.OutboundSIPAcct];
                            for (int i = 0; i < call_credits.Count; i++)
                            {
                                if (call_credits[i].sipaccount == acct)
                                {
                                    return call_credits[i];
                                }
                            }
                        }
                        if (dp.OutboundSIPAcct1 >= 0 && dp.OutboundSIPAcct1 < sip_acct.Count)
                        {
                            SIPAccount acct2 = sip_acct[dp.OutboundSIPAcct1];
                            for (int i = 0; i < call_credits.Count; i++)
                            {
                                if (call_credits[i].sipaccount == acct2)
                                {
                                    return call_credits[i];
                                }
                            }
                        }
                        if (dp.OutboundSIPAcct2 >= 0 && dp.OutboundSIPAcct2 < sip_acct.Count)
                        {
                            SIPAccount acct3 = sip_acct[dp.OutboundSIPAcct2];
                            for (int i = 0; i < call_credits.Count; i++)
                            {
                                if (call_credits[i].sipaccount == acct3)
                                {
                                    return call_credits[i];
                                }
                            }
                        }
                    }
                    for (int i = 0; i < call_credits.Count; i++)
                    {
                        if (PatternMatch(call_credits[i].Name, callee_num))
                        {
                            return call_credits[i];
                        }
                    }
                }
            }
            return null;
        }

        public void setCallLimitParameters(CallLimit cl)
        {
            // A limit name is tied to a dial plan first, then to an extension, then to an account
            // user name. Only the first match is stored.
            cl.dp = getDialPlanByPlanName(cl.Name);
            if (cl.dp == null)
            {
                cl.extn = getExtensionByName(cl.Name);
                if (cl.extn == null)
                {
                    cl.sipaccount = getSIPAccountByUserName(cl.Name);
                }
            }
        }

        public CallLimit getCallLimitByName(string clname)
        {
            CallLimit cl = null;
            for (int i = 0; i < call_credits.Count; i++)
            {
                if (String.Equals(call_credits[i].Name, clname, StringComparison.OrdinalIgnoreCase))
                {
                    cl = call_credits[i];
                    break;
                }
            }
            return cl;
        }

        public void playCallLimitSound(GTSIPPBXEnv env, int ch1, int ch2)
        {
            env.Send_PlayAudio(ch1, call_limit_prompt, 0, "", 0, 0);
            env.Send_PlayAudio(ch2, call_limit_prompt, 0, "", 0, 0);
        }

        public CallBack getCallBackByID(int ID)
        {
            CallBack cb = null;
            for (int i = 0; i < call_backlist.Count; i++)
            {
                if (call_backlist[i].ID == ID)
                {
                    cb = call_backlist[i];
                    break;
                }
            }
            return cb;
        }

        public CallBlock getCallBlockByID(int ID)
        {
            CallBlock cb = null;
            for (int i = 0; i < call_blocks.Count; i++)
            {
                if (call_blocks[i].ID == ID)
                {
                    cb = call_blocks[i];
                    break;
                }
            }
            return cb;
        }

        public IntPtr getSpareConf(GTSIPPBXEnv env)
        {
            // A pooled conference is reused only if it was returned at least 10 seconds ago;
            // otherwise a new one is created. The queue is first in, first out, so the oldest
            // entry is the only one checked.
            if (share_confs.Count == 0)
            {
                return env.CreateConf();
            }
            else
            {
                var ts = DateTime.Now - share_confs.Peek().FreeTime;
                if (ts.TotalSeconds < 10.0)
                {
                    return env.CreateConf();
                }

                return share_confs.Dequeue().ConfHandle;
            }
        }

        public void retSpareConf(IntPtr conf)
        {
            // The release time is stored so getSpareConf can enforce the 10-second wait before
            // reuse.
            ConfItem ci = new ConfItem();
            ci.ConfHandle = conf;
            ci.FreeTime = System.DateTime.Now;
            share_confs.Enqueue(ci);
        }
    }
}
