/*
 * Receives the telephony engine's per-channel callbacks for a SIP PBX and turns them into routing
 * decisions, call state and manager events. An offered call is classified in On_RecvOffered
 * (blacklist, callback rule, paging, pin code, dial plan, extension, shortcodes). It is then
 * answered, rejected or handed to an asynchronous operation stored in the channel's
 * async_op_compound. Answered calls finish their routing in On_RecvConnected, usually through
 * DoDialPlan, and most other callbacks forward the event to the operation of every channel. Shared
 * state lives in pbx.chan_list indexed by channel number, and auto dialer jobs on a channel are
 * finalized in On_RecvIdle or On_Timer. On_RecvRTPPacket and On_SentRTPPacket resample audio
 * between the call and a per-channel OpenAI session, guarded by a lock on the channel object.
 */
namespace SIPPBXv3;
using System;
using System.Collections.Generic;
using GTAPIASM;

/// <summary>
/// Every handler indexes pbx.chan_list with the engine's channel number, and the fan-out loops run
/// i up to GetChannelCount(). So pbx must be assigned, with a channel list at least that long,
/// before the engine starts raising events.
/// </summary>
public class GTSIPPBXEnv : GTAPIASM.GTAPIEnv
{
    /// <summary>
    /// Only the log queue is created here; pbx and pbxMain stay null until they are assigned from
    /// outside.
    /// </summary>
    public GTSIPPBXEnv()
    {
        m_logQueue = new Queue<string>();
    }
    /// <summary>
    /// Supplies the database connection and log used when an extension's registration status is
    /// saved in On_ProxyUserRegistered.
    /// </summary>
    public SIPPBXMain pbxMain = null;

    /// <summary>
    /// Holds everything the handlers read and change: channels, extensions, dial plans, plugins,
    /// groups, the manager used for events and the load-balancing state.
    /// </summary>
    public SIPPBX               pbx = null;

    /// <summary>
    /// Messages from LogoutText accumulate here. Writers lock on the queue itself, and
    /// Queue&lt;T&gt; is not thread safe, so anything that drains it has to take the same lock.
    /// </summary>
    public Queue<String>        m_logQueue; 
    /// <summary>
    /// on_recv_rtp_pkt
    /// </summary>
    public override
    unsafe void On_RecvRTPPacket(Int32 ch, Int32 fmt, IntPtr buf, Int32 buflen, UInt16 seq, UInt32 timestamp, IntPtr pSysTime)
    {
        // Audio is passed to an AI session only when the system setting enables it; otherwise the
        // packet is left alone and no channel lookup happens.
        if (pbx.pbx_sys_set.useOpenAI == 0)
            return;
        SIPPBXChan pbx_chan = pbx.chan_list[ch];
        // The lock on the channel object is the same one taken when the session is created in
        // DoDialPlan and freed in On_RecvIdle, so openAI cannot be replaced or released while this
        // packet is copied.
        lock (pbx_chan)
        {
            if (pbx_chan.openAI != null)
            {
                // Conver 8K sample rate audio to 24K sample rate through interpolation
                Byte[] udpAudioBufferExpanded = new Byte[buflen * 3]; // 8k to 24K sample rate, 3x expand
                // The buffer is treated as 16-bit samples in host byte order. Each loop pass reads
                // one input sample and writes three output samples (six bytes), so the pass count
                // equals buflen / 2. For 320 input bytes (160 samples) the output is 960 bytes
                // (480 samples).
                int expanded_buf_len = buflen * 3;
                int expanded_buf_index = 0;
                byte* buffer_ptr = (Byte*)buf;
                for (int i = 0; i < expanded_buf_len;i += 6)
                {
                    // The first of the three output samples is the original input sample itself.
                    udpAudioBufferExpanded[i + 0] = *buffer_ptr;
                    udpAudioBufferExpanded[i + 1] = *(buffer_ptr + 1);
                    // Every pass except the last also reads the next input sample so the two
                    // inserted points can lie between them; the last pass has no next sample
                    // inside the packet.
                    if(i < expanded_buf_len - 6)
                    {
                        Byte[] bytes = new Byte[2];
                        bytes[0] = *buffer_ptr;
                        bytes[1] = *(buffer_ptr + 1);
                        Int16 int16_sample_1 = System.BitConverter.ToInt16(bytes, 0);
                        bytes[0] = *(buffer_ptr + 2);
                        bytes[1] = *(buffer_ptr + 3);
                        Int16 int16_sample_2 = System.BitConverter.ToInt16(bytes, 0);

                        // Linear interpolation with integer division truncating toward zero. For
                        // samples 300 and 600 the inserted values are 300 + 300/3 = 400 and 300 +
                        // 600/3 = 500, giving 300, 400, 500. For 0 and -5 they are -1 and -3.
                        bytes = BitConverter.GetBytes((Int16)((int16_sample_2 - int16_sample_1) / 3 + int16_sample_1));
                        udpAudioBufferExpanded[i + 2] = bytes[0];
                        udpAudioBufferExpanded[i + 3] = bytes[1];

                        bytes = BitConverter.GetBytes((Int16)((int16_sample_2 - int16_sample_1) * 2 / 3 + int16_sample_1));
                        udpAudioBufferExpanded[i + 4] = bytes[0];
                        udpAudioBufferExpanded[i + 5] = bytes[1];
                    }
                    else
                    {
                        // On the final input sample the value is repeated, so the output ends with
                        // three equal samples instead of reading past the packet.
                        udpAudioBufferExpanded[i + 2] = *buffer_ptr;
                        udpAudioBufferExpanded[i + 3] = *(buffer_ptr + 1);
                        udpAudioBufferExpanded[i + 4] = *buffer_ptr;
                        udpAudioBufferExpanded[i + 5] = *(buffer_ptr + 1);
                    }

                    // Advance one input sample: the pointer moves 2 bytes per pass while the
                    // output index moves 6.
                    buffer_ptr += 2;
                }
                // The whole expanded buffer is handed over for each packet. fmt is not consulted,
                // so the bytes are read as 16-bit samples whatever the packet format.
                pbx_chan.openAI.AddAudioToOpenAI(udpAudioBufferExpanded);
            }
        }
    }
    public override
    unsafe void On_SentRTPPacket(Int32 ch, Int32 fmt, IntPtr buf, Int32 buflen, UInt16 seq, UInt32 timestamp, IntPtr pSysTime)
    {
        // Outgoing packets are overwritten in place with AI audio just before they are sent; with
        // the setting off, the buffer leaves unchanged.
        if (pbx.pbx_sys_set.useOpenAI == 0)
            return;
        SIPPBXChan pbx_chan = pbx.chan_list[ch];
        lock (pbx_chan)
        {
            if (pbx_chan.openAI != null)
            {
                // When no AI audio is available, the outgoing packet keeps whatever the engine put
                // in it.
                Byte[]? openai_audio = pbx_chan.openAI.GetAudioFromOpenAI();
                if(openai_audio != null)
                {
                    Byte * buf_p = (Byte*)buf;
                    // Down-samples by keeping every third 16-bit sample (bytes idx and idx+1 in
                    // steps of 6) and writing them one after another into buf. The loop stops
                    // after buflen*3 source bytes or at the end of the AI buffer, whichever comes
                    // first. With 960 AI bytes and buflen 320, 160 samples fill all 320 bytes; a
                    // 480-byte chunk fills only the first 160 bytes, and the rest of buf stays as
                    // it was.
                    for (int idx = 0; idx < buflen * 3 && idx + 1 < openai_audio.Length; idx += 6)
                    {
                        *buf_p++ = openai_audio[idx];
                        *buf_p++ = openai_audio[idx + 1];
                    }
                }
            }
        }
    }
    public override
    void On_RecvOffered(Int32 ch, String sCaller, String sCallee, String sDestAddr, String sViaAddr, String sFromIP, UInt16 nFromPort)
    {
        // Any exception in routing is only traced. No disconnect is sent from the catch, so a call
        // that fails midway stays in whatever state it had reached.
        try
        {
            String sMsg = "";

            base.On_RecvOffered(ch, sCaller, sCallee, sDestAddr, sViaAddr, sFromIP, nFromPort);
            SIPPBXChan pbx_chan = pbx.chan_list[ch];

            // The raw SIP values are stored on the channel so that later handlers and operations
            // can read them after this callback returns.
            pbx_chan.sCaller = sCaller;
            pbx_chan.sCallee = sCallee;
            pbx_chan.sDestAddr = sDestAddr;
            pbx_chan.sViaAddr = sViaAddr;
            pbx_chan.sFromIP = sFromIP;
            pbx_chan.nFromPort = nFromPort;


            // Either lookup may return null. caller_exten decides most permissions below (outbound
            // plans, shortcodes, monitor groups), while called_exten is the target when no dial
            // plan matches.
            SIPPBXExten caller_exten = pbx.getExtensionBySIPAddr(sCaller);
            SIPPBXExten called_exten= pbx.getExtensionBySIPAddr(sCallee);
            String s_calling_num = GetSIPAddressInfo(1, sCaller);
            String s_called_num = GetSIPAddressInfo(1, sCallee);

            // The request's destination address is wrapped in angle brackets so GetSIPAddressInfo
            // can parse it like the caller and callee headers. Its number part, s_tg_num, is a
            // second candidate for dial plan matching and for the target DID.
            String destAddr = "<" + sDestAddr + ">";
            String s_tg_num = GetSIPAddressInfo(1, destAddr);
            SIPPBXDialPlan? dp = null;
            SIPPBXDialPlan? dp1 = null;
            SIPPBXParkingSlot? parking_slot = pbx.getParkingSlotByNumber(s_called_num);
            SIPPBXMonitorGroup? mg = pbx.getMonitorGroupByNumber(s_called_num);
            // Numbers that belong to a parking slot or monitor group skip dial plan matching
            // entirely. dp stays null, and the call is routed by the slot or group branches
            // further down.
            if (parking_slot == null && mg == null)
            {
                // Each pass tries the callee number first and the request-destination number
                // second, and a callee match wins. The last argument is 0 on the first pass; only
                // when that finds nothing and the caller is an extension is the same pair retried
                // with 1.
                dp = pbx.getDialPlanByCalledNum(this, s_called_num, GetSIPAddressInfo(2, sCallee), s_calling_num, GetSIPAddressInfo(2, sCaller), caller_exten, 0);
                dp1 = pbx.getDialPlanByCalledNum(this, s_tg_num, GetSIPAddressInfo(2, destAddr), s_calling_num, GetSIPAddressInfo(2, sCaller), caller_exten, 0);
                if (dp == null && dp1 != null)
                    dp = dp1;
                if (dp == null && caller_exten != null)
                {
                    dp = pbx.getDialPlanByCalledNum(this, s_called_num, GetSIPAddressInfo(2, sCallee), s_calling_num, GetSIPAddressInfo(2, sCaller), caller_exten, 1);
                    dp1 = pbx.getDialPlanByCalledNum(this, s_tg_num, GetSIPAddressInfo(2, destAddr), s_calling_num, GetSIPAddressInfo(2, sCaller), caller_exten, 1);
                    if (dp == null && dp1 != null)
                        dp = dp1;
                }
            }
            // The channel is reset with the caller extension after the lookups and before any
            // plugin host or operation is attached to it below.
            pbx_chan.ResetAll("", 0, pbx, caller_exten);

            // The plugin list is scanned in order, and the scan stops at the first null entry. A
            // Gateway plugin takes the whole call: once one is found the method returns whether or
            // not Register succeeds, so event reporting, blacklist checks and routing never run
            // for that call.
            for (int i = 0; i < pbx.plugins.Count; i++)
            {
                ISIPPBXPluginClient? plugin = pbx.plugins[i];
                if (plugin == null) break;
                if (plugin.Type == "Gateway")
                {
                    SIPPBXPluginHost pluginHost = new SIPPBXPluginHost();
                    pbx_chan.plugin_host = pluginHost;
                    pluginHost.pbx_chan = pbx_chan;
                    pluginHost.env = this;
                    pluginHost.Client = plugin;
                    plugin.Host = pluginHost;
                    if (pluginHost.Register(plugin))
                    {
                        pbx_chan.async_op_compound = new GTOpPluginCompound(pbx, this, pbx_chan);
                        pluginHost.event_wait_handle.Set();
                    }
                    return;
                }
                // CallOffered plugins run synchronously on this callback, Start then Done. A
                // plugin that throws is logged without stopping the call or the scan.
                if(plugin.Type == "CallOffered")
                {
                    SIPPBXPluginHost pluginHost = new SIPPBXPluginHost();
                    pluginHost.pbx_chan = pbx_chan;
                    pluginHost.env = this;
                    pluginHost.Client = plugin;
                    plugin.Host = pluginHost;
                    try
                    {
                        plugin.Start();
                        plugin.Done();
                    }
                    catch (Exception e)
                    {
                        LogoutText(e.ToString());
                    }
                }
            }
            base.LOG_Trace(4, "On_RecvOffered Step 8");
            sMsg = "";
            sMsg += ch.ToString() + "|";
            sMsg += pbx_chan.unique_call_id + "|";
            if (caller_exten != null)
            {
                sMsg += "EXTN:" + caller_exten.UserName + "|";
            }
            else
            {
                sMsg += GetSIPAddressInfo(1, sCaller) + "|";
            }

            if (called_exten != null)
            {
                sMsg += "EXTN:" + called_exten.UserName + "|";
            }
            else
            {
                sMsg += s_called_num + "|";
            }
            // The target field prefers a parking slot name, then a monitor group, then the dial
            // plan, and is empty when none applies.
            if (parking_slot != null)
            {
                sMsg += parking_slot.psName + "|";
            }
            else if (mg != null)
            {
                sMsg += mg.mgName + "|";
            }
            else if (dp != null)
            {
                sMsg += dp.planName + "|";
            }
            else
            {
                sMsg += "|";
            }
            sMsg += pbx_chan.RecordFileName + "|";
            pbx.manager.SendEvent("CallOffered", sMsg);

            // The blacklist and callback checks run after the event is sent, so managers see every
            // offered call, including ones rejected here.
            if (!pbx.passCallBlackList(this, dp, s_calling_num, s_called_num))
            {
                DisconnectCall(ch, 0, "", "PBX: Call is rejected because it is in blacklist!");
                base.LOG_Trace(4, "Call is rejected because it is in blacklist!");
                LogoutText("Call is rejected because it is in blacklist!");
                return;
            }
            // A call matching a callback rule is refused and answered later by dialing back. A
            // one-job auto dialer task is queued whose single job calls the original caller's
            // number through the rule's dial plan and SIP account.
            CallBack callback_info = pbx.getCallBackByCallInfo(this, s_calling_num, s_called_num);
            if (callback_info != null)
            {
                DisconnectCall(ch, 0, "", "PBX: Call is rejected because it is call back! " + callback_info.Caller + "=>" + callback_info.Callee + " " + callback_info.DialPlan);
                base.LOG_Trace(4, "Call is rejected because it is call back! " + callback_info.Caller + "=>" + callback_info.Callee + " " + callback_info.DialPlan);
                LogoutText("Call is rejected because it is call back! " + callback_info.Caller + "=>" + callback_info.Callee + " " + callback_info.DialPlan);
                AutoDialerTask task = new AutoDialerTask();

                // The task type code is the callback ID plus 23000. Convert.ToInt16 throws for IDs
                // outside the Int16 range; the outer catch only traces that, after the call has
                // already been hung up.
                task.type_code = Convert.ToInt16(callback_info.ID);
                task.type_code += 23000;
                task.task_name = "CallBack-AutoDialer-Task" + callback_info.ID.ToString();
                task.sip_acc = callback_info.ExtraAttr;
                // With detection off, On_RecvConnected takes the callback job straight to the
                // task's dial plan once it is answered.
                task.m_bEnableDetect = false;
                task.m_bDiscAfterDetect = false;
                task.isOn = true;
                task.dial_plan = callback_info.DialPlan;


                CallJob job = new CallJob();
                // isCallBack keeps the finished job out of the task's m_JobsDone queue in
                // On_RecvIdle and On_Timer.
                job.isCallBack = true;
                job.JobTypeCode = task.type_code;
                job.ID = 0;
                job.Caller = "";
                job.Callee = s_calling_num;
                job.JobID = "";
                job.Task = task;
                task.m_JobsQueue.Enqueue(job);

                // The task is only queued here; dialing happens wherever pbx.call_back_queue is
                // consumed.
                pbx.call_back_queue.Enqueue(task);
                return;
            }
            // From here on the channel carries the chosen plan and linked extension.
            // On_RecvConnected relies on dp being set to run DoDialPlan for calls answered below.
            pbx_chan.dp = dp;
            pbx_chan.link_exten = caller_exten;
            if(caller_exten != null)
                SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
            pbx_chan.target_did = pbx.GetTargetDID(s_called_num, s_tg_num);
            if (pbx_chan.link_exten != null)
            {
                // The linked extension moves to OfferingCall. Ringing, Dialing, the connected
                // state and NotInCall are set by the matching callbacks below.
                pbx.SetExtenCallingState(pbx_chan.link_exten, this, SIPPBXState.OfferingCall);
                RefreshMainWnd();
            }
            /* check paging groups */
            if (caller_exten != null)
            {
                // Paging group numbers and the extension's own pin code are checked before the
                // dial plan, so they take precedence over any matched plan. These calls are only
                // answered here; On_RecvConnected recognises the same number and starts the paging
                // or pin code operation.
                foreach (SIPPBXPagingGroup pg in pbx.sip_paginggroups)
                {
                    if (pg.did == s_called_num)
                    {
                        base.Send_Answer(ch);
                        LogoutText("Extension " + caller_exten.UserName + " called to " + s_called_num + " for paging group " + pg.gpName);
                        return;
                    }
                }
                if (caller_exten.PinCode == s_called_num)
                {
                    base.Send_Answer(ch);
                    LogoutText("Extension " + caller_exten.UserName + " called to pin code " + s_called_num);
                    return;
                }
            }
            // With a dial plan, its direction decides. Outbound plans need an extension caller and
            // start GTOpOutbound at once without answering, while most inbound plans are answered
            // now and finished by DoDialPlan when On_RecvConnected fires.
            if (dp != null)
            {
                LogoutText("Call to " + sCallee + " using dialplan " + dp.planName);
                if (dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                {
                    pbx_chan.call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                    if (caller_exten != null)
                    {
                        // An extension with a pin code may not use outbound plans directly. It
                        // must first dial the pin code number, which the pin code operation
                        // handles after answer.
                        if (caller_exten.PinCode.Length > 0)
                        {
                            String sMsg4 = "Call(from " + sCaller + "to " + sCallee + ") is rejected because caller extension must dial pin code first!";
                            LogoutText(sMsg4);
                            DisconnectCall(ch, 406, "Not Acceptable", "PBX: " + sMsg4);
                            return;
                        }

                        // Calling out is allowed when the engine reports call credit for the
                        // channel or the extension's AuthType is 2; otherwise the call gets 406.
                        if (base.GetChanCallCredit(ch) > 0 || caller_exten.AuthType == 2)
                        {
                            //OK to have a call.
                            if (caller_exten.bOnlyAgentLogin==true && caller_exten.Agent==null)
                            {
                                // An extension flagged bOnlyAgentLogin may call out only while an
                                // agent is logged in on it; otherwise it gets 480.
                                String sMsg4 = "Extension " + caller_exten.UserName + " must have an agent to login in order to call out!"
                                ;
                                LogoutText(sMsg4);
                                DisconnectCall(ch, 480, "Temporarily Unavailable", "PBX: " + sMsg4);
                                return;
                            }
                            // The outbound operation is built and started before any answer, so
                            // the caller stays in the offered state while the outbound leg is
                            // placed.
                            pbx_chan.async_op_compound = new GTOpOutbound(pbx, this, pbx_chan, dp);
                            pbx_chan.async_op_compound.start();
                        }
                        else
                        {
                            //Call is rejected because caller doesn't have enough credit balance to make call.
                            String sMsg4 = "Call(from " + sCaller + "to " + sCallee + ") is rejected because caller didn't pass authentication!";
                            LogoutText(sMsg4);
                            DisconnectCall(ch, 406, "Not Acceptable", "PBX: " + sMsg4);
                            return;
                        }
                    }
                    else
                    {
                        //Call is rejected. Call source is 3rd party channel other than internal extension.
                        String sMsg4 = "Call(from " + sCaller + "to " + sCallee + ") is rejected because caller is not an extension!";
                        LogoutText(sMsg4);
                        DisconnectCall(ch, 406, "Not Acceptable", "PBX: " + sMsg4);
                        return;
                    }
                }
                else /* inbound */
                {
                    if (caller_exten != null)
                    {
                        // An extension caller may reach inbound plans only when the system option
                        // allows it; callers that are not extensions are not checked here.
                        if (pbx.pbx_sys_set.bExtenCanInbound == false)
                        {
                            String sMsg2 = "Extensions cannot try inbound dialplan. You can change this setting in menu server/system options/extensions.";
                            DisconnectCall(ch, 488, "Not Acceptable Here", "PBX: " + sMsg2);
                            LogoutText(sMsg2);
                            return;
                        }
                    }
                    // For auto attendant, ACD queue and voice mail plans, only the codec is set
                    // and the call answered. The matching operation is started by DoDialPlan after
                    // On_RecvConnected.
                    if(dp.CallPlan== SIPPBXDialPlan.DIALPLAN_CALL_PLAN.AUTO_ATTENDANT)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                    }    
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ACD_QUEUE)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                       
                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.VOICE_MAIL_BOX)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                    }
                    // A separate if chain starts here. Its values differ from the three above, so
                    // at most one of the two chains acts. DIAL_EXTENSION starts GTOpOutbound
                    // straight away on the unanswered call, as outbound plans do.
                    if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION)
                    {
                        pbx_chan.async_op_compound = new GTOpOutbound(pbx, this, pbx_chan, dp);
                        pbx_chan.async_op_compound.start();
                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DO_NOT_DISTURB)
                    {
                        String sMsg4 = "Call(from " + sCaller + "to " + sCallee + ") is rejected because DND is used!";
                        LogoutText(sMsg4);
                        DisconnectCall(ch, 486, "Busy Here", "PBX: " + sMsg4);
                        return;
                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.MONITOR_GROUP)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.RING_GROUP)
                    {
                        // A ring group set to answer first is answered, and DoDialPlan starts it
                        // later. Otherwise the caller is sent ringing and the ring group operation
                        // starts immediately on the unanswered call.
                        SIPPBXRingGroup? rg = pbx.getRingGroupByName(pbx_chan.dp.DestAddress);
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        if (rg != null)
                        {
                            if (rg.bAnswerCallFirst)
                            {
                                base.Send_Answer(ch);
                            }
                            else
                            {
                                base.Send_Ring(ch);
                                pbx_chan.async_op_compound = new GTOpRingGroup(pbx, this, pbx_chan, rg, pbx.moh_dir);
                                pbx_chan.async_op_compound.start();
                            }
                        }
                        else
                        {
                            String sMsg4 = "Cannot find ring group(" + pbx_chan.dp.DestAddress + ") for incoming calls.";
                            LogoutText(sMsg4);
                            DisconnectCall(ch, 0, "", "PBX: " + sMsg4);
                            return;
                        }

                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.CONFERENCE_ROOM)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.PLUGIN_ROUTINE)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                    }
                    else if(dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.CALL_FORWARDING)
                    {
                        // DestAddress may carry a prefix before '@'; only the text after the first
                        // '@' names the forwarding plan, so 'fwd@OutPlan' selects plan OutPlan.
                        // The target plan must be outbound or the call gets 486, and no answer is
                        // sent before forwarding.
                        String strDialPlanName = pbx_chan.dp.DestAddress;
                        if (pbx_chan.dp.DestAddress.Contains("@"))
                        {
                            strDialPlanName = pbx_chan.dp.DestAddress.Substring(pbx_chan.dp.DestAddress.IndexOf('@') + 1);
                        }
                        SIPPBXDialPlan? fwd_plan1 = pbx.getDialPlanByPlanName(strDialPlanName);

                        if (fwd_plan1 != null)
                        {
                            if (fwd_plan1.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                            {
                                pbx_chan.async_op_compound = new GTOpOutbound(pbx, this, pbx_chan, fwd_plan1);
                                pbx_chan.async_op_compound.start();
                            }
                            else
                            {
                                String sMsg4 = "Call(from " + sCaller + "to " + sCallee + ") is rejected because call forwarding is not set to an outbound dialplan!";
                                LogoutText(sMsg4);
                                DisconnectCall(ch, 486, "Busy Here", "PBX: " + sMsg4);
                                return;
                            }
                        }
                        else
                        {
                            String sMsg4 = "Call(from " + sCaller + "to " + sCallee + ") is rejected because call forwarding is not set to an outbound dialplan!";
                            LogoutText(sMsg4);
                            DisconnectCall(ch, 486, "Busy Here", "PBX: " + sMsg4);
                            return;
                        }
                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.MUSIC_SERVER)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ECHO_TEST)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                    }
                    else if (dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.OPENAI_NODE)
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                    }
                }
            }
            else if (called_exten != null)
            {
                // Without a dial plan, a callee that is a PBX extension is dialed directly.
                pbx_chan.async_op_compound = new GTOpDialExten(pbx, this, pbx_chan, null, called_exten);
                pbx_chan.async_op_compound.start();
            }
            else if (caller_exten != null && pbx.vmb_code == s_called_num)
            {
                // The voice mail access number is answered only for an extension that has a
                // mailbox. link_exten equals caller_exten here because it was assigned above, and
                // the mailbox operation starts in On_RecvConnected.
                if (pbx_chan.link_exten.vmb != null)
                {
                    base.Send_Answer(ch);
                    LogoutText("Extension " + caller_exten.UserName + " called to " + pbx.vmb_code + " to access voice mail box.");
                }
                else
                {
                    String sMsg2 = "Extension " + caller_exten.UserName + " voice mailbox is NOT enabled.";
                    DisconnectCall(ch, 488, "Not Acceptable Here", "PBX: " + sMsg2);
                    LogoutText("Extension " + caller_exten.UserName + " called to " + pbx.vmb_code + " to access voice mail box. Rejected because its voice mail box is NOT enabled.");
                }
            }
            else if (caller_exten != null && pbx.agent_login_number == s_called_num)
            {
                // The agent login and logout numbers are answered here. On_RecvConnected starts
                // GTOpACDAgentLog with true for login and false for logout.
                SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                base.Send_Answer(ch);
                LogoutText("Extension " + caller_exten.UserName + " called to " + pbx.agent_login_number + " to login.");
            }
            else if (caller_exten != null && pbx.agent_logout_number == s_called_num)
            {
                SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                base.Send_Answer(ch);
                LogoutText("Extension " + caller_exten.UserName + " called to " + pbx.agent_logout_number + " to logout.");
            }
            else if (caller_exten != null && pbx.acd_number == s_called_num)
            {
                // The ACD number is open to extensions whose ACDCallMethod is 2 and to supervisor
                // extensions; other extensions get 488.
                if (caller_exten.ACDCallMethod == 2 || caller_exten.IsSupervisorExten())
                {
                    SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                    base.Send_Answer(ch);
                    LogoutText("Extension " + caller_exten.UserName + " called to " + pbx.acd_number + ". Call answered.");
                }
                else
                {
                    String sMsg2 = "Extension " + caller_exten.UserName + " is not allowed to call " + pbx.acd_number;
                    DisconnectCall(ch, 488, "Not Acceptable Here", "PBX: " + sMsg2);
                    LogoutText(sMsg2);
                }
            }
            else if (s_called_num == pbx.pickup_shortcode
                && caller_exten != null
                && parking_slot == null
                && mg == null)//pickup shortcode
            {
                // Dialing the pickup shortcode alone picks up a ringing call in the caller's own
                // pickup group. The search runs in On_RecvConnected after the answer.
                SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                base.Send_Answer(ch);
                LogoutText("Extension " + caller_exten.UserName + " trying to pickup the call in its group.");
            }
            else if (s_called_num.IndexOf(pbx.pickup_shortcode) == 0
                && caller_exten != null
                && parking_slot == null
                && mg == null)//pickup shortcode
            {
                // A number that starts with the shortcode carries the target after it: with
                // shortcode '*8', dialing '*8101' later looks for a ringing extension or agent
                // code '101'. The exact-match branch above has the same other conditions, so this
                // branch only sees numbers longer than the shortcode.
                SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                base.Send_Answer(ch);
                LogoutText("Extension " + caller_exten.UserName + " trying to pickup the call in other group.");
            }
            else if (caller_exten != null && parking_slot != null)
            {
                // A parked call is picked up by answering now and bridging to the parked channel
                // in On_RecvConnected.
                SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                base.Send_Answer(ch);
                LogoutText("Call to " + sCallee + " answered! " + caller_exten.UserName + " is picking up the call on channel " + parking_slot.pbxChan.index.ToString());
            }
            else if (caller_exten != null && pbx.getParkingSlot(s_called_num) != null)
            {
                // getParkingSlotByNumber found nothing, but getParkingSlot found a slot for this
                // number; the call is rejected with 488 as having no call parked.
                String sMsg2 = "Call to " + sCallee + " is rejected because there is no call parked in!";
                DisconnectCall(ch, 488, "Not Acceptable Here", "PBX: " + sMsg2);
                LogoutText(sMsg2);
            }
            else if (mg != null)
            {
                // Calls to a monitor group number are accepted only from supervisor extensions.
                // Anyone else, including callers that are not extensions, gets 488.
                if (caller_exten != null)
                {
                    if (caller_exten.IsSupervisorExten())
                    {
                        SIPPBXWinUtil.SetChanAudioCodec(caller_exten, this, pbx, pbx_chan, null);
                        base.Send_Answer(ch);
                        LogoutText("Call From " + sCaller + " to " + sCallee + " is Answered! Monitor group " + mg.mgName + " will apply this call.");
                    }
                    else
                    {
                        String sMsg2 = "Call to " + sCallee + " is rejected! Only supervisor exten can call monitor group!";
                        DisconnectCall(ch, 488, "Not Acceptable Here", "PBX: " + sMsg2);
                        LogoutText(sMsg2);
                    }
                }
                else
                {
                    String sMsg2 = "Call to " + sCallee + " is rejected! Only supervisor exten can call monitor group!";
                    DisconnectCall(ch, 488, "Not Acceptable Here", "PBX: " + sMsg2);
                    LogoutText(sMsg2);
                }
            }
            else
            {
                // Nothing matched, so the call is refused with 488 rather than left pending.
                String sMsg2 = "Call to " + sCallee + " is rejected! No any dial plan match!";
                DisconnectCall(ch, 488, "Not Acceptable Here", "PBX: " + sMsg2);
                LogoutText(sMsg2);

            }
        }
        catch (Exception ex)
        {
            base.LOG_Trace(1, "*************On_RecvOffered got exception: " + ex.Message);
            base.LOG_Trace(1, ex.ToString());
        }
    }
    /// <summary>
    /// Starts the work for an inbound dial plan on a channel that is already connected, using
    /// pbx_chan.dp; plans with any other direction get no action. It is called from
    /// On_RecvConnected and On_DetectHumanVoiceDone, and it calls itself when an ACD overflow
    /// forwards to another dial plan. The extn and mg arguments are overwritten in the voice mail
    /// and monitor group branches, which look their targets up from DestAddress.
    /// </summary>
    public void DoDialPlan(Int32 ch, SIPPBXChan pbx_chan, SIPPBXExten extn, SIPPBXMonitorGroup mg)
    {
        if (pbx_chan.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_INBOUND)
        {
            // An AUTO_ATTENDANT plan means DestAddress names an IVR menu.
            if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.AUTO_ATTENDANT)
            {
                // An auto attendant plan whose IVR menu cannot be found hangs up the answered
                // call.
                SIPPBXIVR? ivr = pbx.getIVRMenuByName(pbx_chan.dp.DestAddress);
                if (ivr != null)
                {
                    pbx_chan.async_op_compound = new GTOpIVRMenu(pbx, this, pbx_chan, ivr);
                    pbx_chan.async_op_compound.start();
                }
                else
                {
                    String sMsg4 = "Cannot find IVR menu(" + pbx_chan.dp.DestAddress + ") for incoming calls.";
                    LogoutText(sMsg4);
                    DisconnectCall(ch, 0, "", "PBX: " + sMsg4);
                }
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION)
            {
                // DIAL_EXTENSION reuses the outbound operation with the channel's current plan.
                pbx_chan.async_op_compound = new GTOpOutbound(pbx, this, pbx_chan, pbx_chan.dp);
                pbx_chan.async_op_compound.start();
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ACD_QUEUE)
            {
                SIPPBXACDHuntGroup? acd = pbx.getACDByName(pbx_chan.dp.DestAddress);
                if (acd != null)
                {
                    // A queue counts as full when it holds at least maxNumOfCalls calls, and a
                    // maximum of 0 or less disables the limit. With a limit of 5 and 5 queued
                    // calls, the next call is forwarded according to callForwardingType.
                    if (acd.calls.Count >= acd.maxNumOfCalls && acd.maxNumOfCalls > 0)
                    {
                        if (acd.callForwardingType == (int)ACDcallForwardingType.Forwarding2ACD)
                        {
                            // Overflow to another ACD starts that group without checking that
                            // group's own limit.
                            SIPPBXACDHuntGroup? acd1 = pbx.getACDByName(acd.callForwardingPlan);
                            if (acd1 != null)
                            {
                                pbx_chan.async_op_compound = new GTOpACD(pbx, this, pbx_chan, acd1, pbx.moh_dir, false);
                                pbx_chan.async_op_compound.start();
                            }
                            else
                            {
                                String sMsg3 = "Cannot find huntgroup(" + acd.callForwardingPlan + ") for incoming calls.";
                                LogoutText(sMsg3);
                                DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                            }
                        }
                        else if (acd.callForwardingType == (int)ACDcallForwardingType.Forwarding2Dialplan)
                        {
                            SIPPBXDialPlan? dp1 = pbx.getDialPlanByPlanName(acd.callForwardingPlan);
                            if (dp1 != null)
                            {
                                // Overflow to a dial plan replaces the channel's plan and
                                // re-enters DoDialPlan, so the forwarded plan is handled like any
                                // inbound plan, including another overflow.
                                pbx_chan.dp = dp1;
                                DoDialPlan(pbx_chan.index, pbx_chan, null, null);
                            }
                            else
                            {
                                String sMsg3 = "Cannot find dialplan(" + acd.callForwardingPlan + ") for incoming calls.";
                                LogoutText(sMsg3);
                                DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                            }
                        }
                        else
                        {
                            String sMsg3 = "ACD group " + acd.hgName + " queue is full, but forwarding type is not correct!";
                            LogoutText(sMsg3);
                            DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                        }
                    }
                    else
                    {
                        pbx_chan.async_op_compound = new GTOpACD(pbx, this, pbx_chan, acd, pbx.moh_dir, false);
                        pbx_chan.async_op_compound.start();
                    }
                }
                else
                {
                    String sMsg3 = "Cannot find huntgroup(" + pbx_chan.dp.DestAddress + ") for incoming calls.";
                    LogoutText(sMsg3);
                    DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                }
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DO_NOT_DISTURB)
            {
                String sMsg3 = "Call is rejected because the dialplan is set to DND(DO NOT DISTURB)";
                LogoutText(sMsg3);
                DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.VOICE_MAIL_BOX)
            {
                // DestAddress names the extension whose mailbox takes the message; the call is
                // dropped if that extension or its mailbox is gone.
                extn = pbx.getExtensionByName(pbx_chan.dp.DestAddress);
                if (extn != null)
                {
                    if (extn.vmb != null)
                    {
                        pbx_chan.async_op_compound = new GTOpVMB(pbx, this, pbx_chan, extn.vmb);
                        pbx_chan.async_op_compound.start();
                    }
                    else
                    {
                        String sMsg3 = "Call is rejected because the extension " + pbx_chan.dp.DestAddress + " doesn't have a voice mail box.";
                        LogoutText(sMsg3);
                        DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                    }
                }
                else
                {
                    String sMsg3 = "Call is rejected because the extension " + pbx_chan.dp.DestAddress + " doesn't exist anymore.";
                    LogoutText(sMsg3);
                    DisconnectCall(ch, 0, "", "PBX :" + sMsg3);
                }
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.RING_GROUP)
            {
                SIPPBXRingGroup? rg = pbx.getRingGroupByName(pbx_chan.dp.DestAddress);
                if (rg != null)
                {
                    pbx_chan.async_op_compound = new GTOpRingGroup(pbx, this, pbx_chan, rg, pbx.moh_dir);
                    pbx_chan.async_op_compound.start();
                }
                else
                {
                    String sMsg3 = "Cannot find ring group(" + pbx_chan.dp.DestAddress + ") for incoming calls.";
                    LogoutText(sMsg3);
                    DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                }
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.MONITOR_GROUP)
            {
                // Monitor groups are found by number here. The operation gets the channel's linked
                // extension, which is null when the caller is not an extension.
                mg = pbx.getMonitorGroupByNumber(pbx_chan.dp.DestAddress);
                if (mg != null)
                {
                    pbx_chan.async_op_compound = new GTOpMonitorGroup(pbx, this, pbx_chan, mg, pbx_chan.link_exten);
                    pbx_chan.async_op_compound.start();
                }
                else
                {
                    String sMsg3 = "Cannot find monitor group(" + pbx_chan.dp.DestAddress + ") for incoming calls.";
                    LogoutText(sMsg3);
                    DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                }
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.CONFERENCE_ROOM)
            {
                // The channel joins the conference named by DestAddress; no operation object is
                // stored for it here.
                pbx.SetChanIntoConferenceRoom(this, pbx_chan, pbx_chan.dp.DestAddress, 1);
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.PLUGIN_ROUTINE)
            {
                // A plugin routine runs only on channel 0 in three cases: a free version, a
                // license key shorter than 29 characters, or an empty licensee from the engine.
                // Calls on other channels are hung up with a log message.
                if ((pbx.bFreeVersion))
                {
                    if (ch > 0)
                    {
                        String sMsg3 = "Free Version only allows pbx to run plugin on the first channel!";
                        LogoutText(sMsg3);
                        DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                        return;
                    }
                }
                else
                {
                    if (pbx.PBXLicKey.Length < 29)
                    {
                        if (ch > 0)
                        {
                            String sMsg3 = "Free Version only allows pbx to run plugin on the first channel!";
                            LogoutText(sMsg3);
                            DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                            return;
                        }
                    }
                    else
                    {
                        if (base.GetLicTo().Length == 0)
                        {
                            //Trail Version only allows one call on the first channel.
                            if (ch > 0)
                            {
                                String sMsg3 = "Trail Version only allows pbx to run plugin on the first channel!";
                                LogoutText(sMsg3);
                                DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                                return;
                            }
                        }
                    }
                }
                // The plugin is found by the name in DestAddress and must be of type IVRMenu; a
                // plugin of any other type named here is refused.
                ISIPPBXPluginClient? plugin = pbx.GetPluginClientInterfaceByName(pbx_chan.dp.DestAddress);
                if (plugin == null)
                {
                    //Cannot find plugin client interface.
                    String sMsg3 = "Plugin(" + pbx_chan.dp.DestAddress + ") doesn't exist in the plugin list.";
                    LogoutText(sMsg3);
                    DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                    return;
                }
                if (plugin.Type != "IVRMenu")
                {
                    //plugin type is not correct
                    String sMsg3 = "Plugin(" + pbx_chan.dp.DestAddress + ") is not IVRMenu Type!";
                    LogoutText(sMsg3);
                    DisconnectCall(ch, 0, "", "PBX: " + sMsg3);
                    return;
                }
                // The plugin host is attached to the channel before registration. When Register
                // succeeds, a plugin compound operation is stored and the host's wait handle is
                // signalled.
                SIPPBXPluginHost pluginHost = new SIPPBXPluginHost();
                pbx_chan.plugin_host = pluginHost;

                pluginHost.pbx_chan = pbx_chan;
                pluginHost.env = this;
                if (pluginHost.Register(plugin))
                {
                    pbx_chan.async_op_compound = new GTOpPluginCompound(pbx, this, pbx_chan);
                    pluginHost.event_wait_handle.Set();
                }

            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.CALL_FORWARDING)
            {
                // Uses the same '@' parsing as On_RecvOffered. Here the call is already answered,
                // and a missing or non-outbound target plan hangs it up with 486.
                String strDialPlanName = pbx_chan.dp.DestAddress;
                if (pbx_chan.dp.DestAddress.Contains("@"))
                {
                    strDialPlanName = pbx_chan.dp.DestAddress.Substring(pbx_chan.dp.DestAddress.IndexOf('@') + 1);
                }
                SIPPBXDialPlan? fwd_plan1 = pbx.getDialPlanByPlanName(strDialPlanName);

                if (fwd_plan1 != null)
                {
                    if (fwd_plan1.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                    {
                        pbx_chan.async_op_compound = new GTOpOutbound(pbx, this, pbx_chan, fwd_plan1);
                        pbx_chan.async_op_compound.start();
                    }
                    else
                    {
                        String sMsg4 = "Call is rejected because call forwarding is not set to an outbound dialplan!";
                        LogoutText(sMsg4);
                        DisconnectCall(ch, 486, "Busy Here", "PBX: " + sMsg4);
                    }
                }
                else
                {
                    String sMsg4 = "Call is rejected because call forwarding is not set to a valid outbound dialplan!";
                    LogoutText(sMsg4);
                    DisconnectCall(ch, 486, "Busy Here", "PBX: " + sMsg4);
                }
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.MUSIC_SERVER)
            {
                // A DestAddress that is not an existing directory, or whose check throws, falls
                // back to the PBX's default music-on-hold directory. The third argument is 1 when
                // random play is enabled.
                Boolean bIsDir = false;
                try
                {
                    bIsDir = System.IO.Directory.Exists(pbx_chan.dp.DestAddress);
                }
                catch (Exception)
                {
                    bIsDir = false;
                }
                if (bIsDir)
                {
                    base.Send_StartMusicOnHold(ch, pbx_chan.dp.DestAddress, (pbx.pbx_sys_set.bRandomPlayMOH == true ? 1 : 0), 0);
                }
                else
                {
                    String sMsg2 = "Dir(" + pbx_chan.dp.DestAddress + ") doesn't exist. Using " + pbx.moh_dir + " to host music server";
                    LogoutText(sMsg2);
                    base.Send_StartMusicOnHold(ch, pbx.moh_dir, (pbx.pbx_sys_set.bRandomPlayMOH == true ? 1 : 0), 0);

                }
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ECHO_TEST)
            {
                // The echo test half-connects the channel to itself, so its audio is returned to
                // the same channel.
                base.Send_HalfConnect(ch, ch);
            }
            else if (pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.OPENAI_NODE)
            {
                // The AI session is created under the channel lock that the RTP callbacks use. If
                // Initialize returns false or anything throws, openAI stays null and those
                // callbacks leave audio untouched, with no hangup issued.
                if (pbx.pbx_sys_set.useOpenAI == 1)
                {
                    SIPPBXOpenAINode aiAgent = pbx.getOpenAIAgentByName(pbx_chan.dp.DestAddress);
                    if (aiAgent != null)
                    {
                        lock (pbx_chan)
                        {
                            try
                            {
                                pbx_chan.openAI = new OpenAIRealtimeAccess();
                                pbx_chan.openAI.OpenAIKey = aiAgent.APIKey;
                                pbx_chan.openAI.sessionUpdateJson = aiAgent.DefDesc;
                                pbx_chan.openAI.env = this;
                                if (!pbx_chan.openAI.Initialize())
                                    pbx_chan.openAI = null;
                            }
                            catch (Exception e)
                            {
                                LogoutText(e.ToString());
                                pbx_chan.openAI = null;
                            }
                        }
                    }
                    else
                        base.Send_HangUp(pbx_chan.index, 0, "OpenAI agent '" + pbx_chan.dp.DestAddress + "' doesn't exist!");
                }
                else
                    base.Send_HangUp(pbx_chan.index, 0, "OpenAI is not enabled!");
            }
        }
    }
    /// <summary>
    /// Runs when voice detection ends; only auto dialer jobs with detection enabled are handled
    /// beyond the base call. The job is either hung up (disconnect after detect) or continued into
    /// its dial plan, the same way On_RecvConnected continues jobs without detection.
    /// </summary>
    public override
    void On_DetectHumanVoiceDone(Int32 ch, Int32 result)
    {
        base.On_DetectHumanVoiceDone(ch, result);
        GTAPIChan channel = GetChannel(ch);
        SIPPBXChan pbx_chan = pbx.chan_list[ch];
        SIPPBXExten? link_exten = pbx_chan.link_exten;
        if (pbx_chan.call_job != null && pbx_chan.call_job.Task.m_bEnableDetect)
        {
            // A result of 2 is written by On_RecvToneDetected when a tone is heard, and it is kept
            // instead of being overwritten by the voice detection result.
            if (pbx_chan.call_job.DetectResult != 2)
            {
                pbx_chan.call_job.DetectResult = result;
            }
            if (pbx_chan.call_job.Task.m_bDiscAfterDetect)
            {
                DisconnectCall(ch, 0, "", "PBX: Disconnect call after human/answer machine/fax detection");
                return;
            }
            else
            {
                // The job is marked connected (CallResult 1) with begin and end set to now; for
                // such jobs On_RecvIdle later advances only EndTime.
                pbx_chan.call_job.BeginTime = pbx_chan.call_job.EndTime = DateTime.Now;
                pbx_chan.call_job.CallResult = 1;

                // The task's dial plan is looked up by name, and a missing plan hangs up the call.
                // A two-way DIAL_EXTENSION plan on a channel that already has link_chan set leads
                // to no action.
                pbx_chan.dp = pbx.getDialPlanByPlanName(pbx_chan.call_job.Task.dial_plan);
                if (pbx_chan.dp != null)
                {
                    if (pbx_chan.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_BOTH
                        && pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION)
                    {
                        // For a two-way DIAL_EXTENSION job plan, the auto dialer rang the
                        // extension first (ProcessJobs), and its answered leg is turned into an
                        // outbound call to the job's callee. Caller and callee are
                        // swapped on the channel so the CDR and the outbound operation see the
                        // correct direction.
                        if (pbx_chan.link_chan == null)
                        {
                            // Before the hand-off, the job's times restart and its result is
                            // cleared to 0; the job then travels with the outbound operation
                            // rather than the channel.
                            pbx_chan.call_job.InitTime = pbx_chan.call_job.BeginTime = pbx_chan.call_job.EndTime = DateTime.Now;
                            pbx_chan.call_job.CallResult = 0;
                            channel.originate = false;
                            String tmp = channel.caller_num;
                            channel.caller_num = channel.callee_num;
                            channel.callee_num = tmp;
                            // Replace the normal dialplan with the OB_DialPlan
                            pbx_chan.dp = new SIPPBXDialPlan();
                            pbx_chan.dp.CallDirection = SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND;
                            pbx_chan.dp.DestAddress = pbx_chan.call_job.Callee;
                            // The outbound plan uses the task's SIP account, stored as its index
                            // in pbx.sip_acct; an unknown account name falls back to index 0.
                            SIPAccount? acct = pbx.getSIPAccountByUserName(pbx_chan.call_job.Task.sip_acc);
                            if (acct != null)
                                pbx_chan.dp.OutboundSIPAcct = pbx.sip_acct.IndexOf(acct);
                            else
                                pbx_chan.dp.OutboundSIPAcct = 0;
                            // The operation skips the caller extension check and uses the job's
                            // caller and callee IDs instead of the channel's.
                            GTOpOutbound? op = new GTOpOutbound(pbx, this, pbx_chan, pbx_chan.dp);
                            op._check_caller_extn = false;
                            op._caller_id = pbx_chan.call_job.Caller;
                            op._called_id = pbx_chan.call_job.Callee;
                            op._call_job = pbx_chan.call_job;
                            pbx_chan.call_job = null; //Otherwise the call will be stopped because it is an autodialer call
                            pbx_chan.async_op_compound = op;
                            pbx_chan.async_op_compound.start();
                            return;
                        }
                    }
                    else
                    {
                        DoDialPlan(ch, pbx_chan, link_exten, null);
                        return;
                    }
                }
                else
                {
                    String sMsg2 = "Hungup the call because diaplan(" + pbx_chan.call_job.Task.dial_plan + ") is not found.";
                    LogoutText(sMsg2);
                    DisconnectCall(ch, 0, "", "PBX: " + sMsg2);
                    return;
                }
            }
        }
     

    }
    /// <summary>
    /// Any detected tone, whatever its frequency, sets the job's DetectResult to 2; the tones come
    /// from the list registered in On_RecvConnected.
    /// </summary>
    public override
    void On_RecvToneDetected(Int32 ch, Int32 freq)
    {
        base.On_RecvToneDetected(ch, freq);
        SIPPBXChan pbx_chan = pbx.chan_list[ch];
        if (pbx_chan.call_job != null && pbx_chan.call_job.Task.m_bEnableDetect)
        {
            pbx_chan.call_job.DetectResult = 2;
        }
    }
    /// <summary>
    /// Called when a channel is answered. It marks the channel connected, reports the event, runs
    /// CallConnected plugins and optional recording, then finishes the routing that On_RecvOffered
    /// began: paging and pin code numbers, auto dialer jobs, dial plans and the shortcodes answered
    /// there. Every channel's operation then receives the event.
    /// </summary>
    public override
    void On_RecvConnected(Int32 ch)
    {
        base.On_RecvConnected(ch);
        GTAPIChan channel = GetChannel(ch);
        SIPPBXChan pbx_chan = pbx.chan_list[ch];
        // call_connected is set before any routing, so it is already true when operations are
        // started below.
        pbx_chan.call_connected = true;
        SIPPBXExten? link_exten = pbx_chan.link_exten;
        if (link_exten != null)
        {
            pbx.SetExtenCallingState(link_exten, this, 30);
            RefreshMainWnd();
            base.LOG_Trace(4, "On_RecvConnected " + ch.ToString() + " extension " + link_exten.UserName + " is set to connected.");
        }
        String sMsg2;
        /* plugins for specific events */
        string sMsg = "";
        // CallConnected event format: channel|call id|plan name or empty|record file|.
        sMsg += ch.ToString() + "|";
        sMsg += pbx_chan.unique_call_id + "|";
        if (pbx_chan.dp != null)
        {
            sMsg += pbx_chan.dp.planName + "|";
        }
        else
        {
            sMsg += "|";
        }
        sMsg += pbx_chan.RecordFileName + "|";
        pbx.manager.SendEvent("CallConnected", sMsg);
        // Each CallConnected plugin gets a new host that replaces pbx_chan.plugin_host, and a
        // successful Register also replaces async_op_compound, so with several such plugins the
        // last one registered owns the channel. Because async_op_compound is then non-null, the
        // dial plan and shortcode routing below is skipped for calls without an auto dialer job.
        for (int i = 0; i < pbx.plugins.Count; i++)
        {
            ISIPPBXPluginClient? plugin = pbx.plugins[i];
            if (plugin == null) break;
            if (plugin.Type == "CallConnected")
            {
                SIPPBXPluginHost pluginHost = new SIPPBXPluginHost();
                pbx_chan.plugin_host = pluginHost;
                pluginHost.pbx_chan = pbx_chan;
                pluginHost.env = this;
                if (pluginHost.Register(plugin))
                {
                    pbx_chan.async_op_compound = new GTOpPluginCompound(pbx, this, pbx_chan);
                    pluginHost.event_wait_handle.Set();
                }
            }
        }
        // With RecordAllCalls on, recording starts on every answered channel before routing.
        if (pbx.RecordAllCalls)
        {
            pbx_chan.Record(this, null, "");
        }
        // The callee number is taken from the engine's channel record rather than from the values
        // stored in On_RecvOffered.
        String internal_callee = GetSIPAddressInfo(1, GetChannel(ch).callee_num);
        SIPPBXParkingSlot? parking_slot = pbx.getParkingSlotByNumber(internal_callee);
        SIPPBXMonitorGroup? mg = pbx.getMonitorGroupByNumber(internal_callee);

        // These checks repeat the ones in On_RecvOffered that answered the call. They run before
        // auto dialer and dial plan handling and return once their operation starts; the pin code
        // operation starts only when the channel is not linked to another channel.
        if (pbx_chan.link_exten != null)
        {
            /* check paging groups */
            foreach (SIPPBXPagingGroup pg in pbx.sip_paginggroups)
            {
                if (pg.did == internal_callee)
                {
                    pbx_chan.async_op_compound = new GTOpPagingGroup(pbx, this, pbx_chan, pg, pbx.moh_dir);
                    pbx_chan.async_op_compound.start();
                    return;
                }
            }
            if (pbx_chan.link_exten.PinCode == internal_callee
                && pbx_chan.link_chan == null)
            {
                pbx_chan.async_op_compound = new GTOpPincodeCall(pbx, this, pbx_chan);
                pbx_chan.async_op_compound.start();
                return;
            }
        }
        // An auto dialer job stops the ring timer armed in On_RecvRinging. With detection on, two
        // tones are registered and tone detection starts, and the outcome arrives through
        // On_RecvToneDetected and On_DetectHumanVoiceDone, which continue the job. Without
        // detection, the job continues right away.
        if (pbx_chan.call_job != null)
        {
            StopTimer(pbx_chan.index);
            if (pbx_chan.call_job.Task.m_bEnableDetect)
            {
                base.Send_AddTone(ch, 1100, 400);
                base.Send_AddTone(ch, 2100, 400);
                base.Send_StartToneDetection(ch);
            }
            else
            {
                pbx_chan.call_job.BeginTime = pbx_chan.call_job.EndTime = DateTime.Now;
                pbx_chan.call_job.CallResult = 1;

                pbx_chan.dp = pbx.getDialPlanByPlanName(pbx_chan.call_job.Task.dial_plan);
                if (pbx_chan.dp != null)
                {
                    if (pbx_chan.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_BOTH
                        && pbx_chan.dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION)
                    {
                        if (pbx_chan.link_chan == null)
                        {
                            pbx_chan.call_job.InitTime = pbx_chan.call_job.BeginTime = pbx_chan.call_job.EndTime = DateTime.Now;
                            pbx_chan.call_job.CallResult = 0;
                            channel.originate = false;
                            String tmp = channel.caller_num;
                            channel.caller_num = channel.callee_num;
                            channel.callee_num = tmp;
                            // Replace the normal dialplan with the OB_DialPlan
                            pbx_chan.dp = new SIPPBXDialPlan();
                            pbx_chan.dp.CallDirection = SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND;
                            pbx_chan.dp.DestAddress = pbx_chan.call_job.Callee;
                            SIPAccount? acct = pbx.getSIPAccountByUserName(pbx_chan.call_job.Task.sip_acc);
                            if (acct != null)
                                pbx_chan.dp.OutboundSIPAcct = pbx.sip_acct.IndexOf(acct);
                            else
                                pbx_chan.dp.OutboundSIPAcct = 0;
                            GTOpOutbound? op = new GTOpOutbound(pbx, this, pbx_chan, pbx_chan.dp);
                            op._check_caller_extn = false;
                            op._caller_id = pbx_chan.call_job.Caller;
                            op._called_id = pbx_chan.call_job.Callee;
                            op._call_job = pbx_chan.call_job;
                            pbx_chan.call_job = null; //Otherwise the call will be stopped because it is an autodialer call
                            pbx_chan.async_op_compound = op;
                            pbx_chan.async_op_compound.start();
                            return;
                        }
                    }
                    else
                    {
                        DoDialPlan(ch, pbx_chan, link_exten, mg);
                        return;
                    }
                }
                else
                {
                    sMsg2 = "Hungup the call because diaplan(" + pbx_chan.call_job.Task.dial_plan + ") is not found.";
                    LogoutText(sMsg2);
                    DisconnectCall(ch, 0, "", "PBX: " + sMsg2);
                    return;
                }
            }
        }
        else if (pbx_chan.async_op_compound == null)
        {
            // Reached only when there is no auto dialer job and no operation owns the channel yet,
            // as after an answer sent by On_RecvOffered. A stored dial plan goes to DoDialPlan;
            // otherwise the callee number selects a voice mail, agent, pickup, parking or monitor
            // group operation.
            if (pbx_chan.dp != null)
            {
                DoDialPlan(ch, pbx_chan, link_exten, mg);
            }
            else
            {
                if (pbx_chan.link_exten != null && pbx.vmb_code == internal_callee)//enter voice mail box
                {
                    if (pbx_chan.link_exten.vmb != null)
                    {
                        // The mailbox access operation is given the linked extension, so the
                        // caller reaches that extension's own mailbox.
                        pbx_chan.async_op_compound = new GTOpVMBAccess(pbx, this, pbx_chan, link_exten);
                        pbx_chan.async_op_compound.start();
                    }
                    else
                    {
                        sMsg2 = "Extension " + pbx_chan.link_exten.UserName + " doesn't have mailbox enabled";
                        LogoutText(sMsg2);
                        DisconnectCall(ch, 0, "", "PBX: " + sMsg2);
                    }
                }
                else if (pbx_chan.link_exten != null && pbx.agent_login_number == internal_callee)
                {
                    pbx_chan.async_op_compound = new GTOpACDAgentLog(pbx, this, pbx_chan, true);
                    pbx_chan.async_op_compound.start();
                }
                else if (pbx_chan.link_exten != null && pbx.agent_logout_number == internal_callee)
                {
                    pbx_chan.async_op_compound = new GTOpACDAgentLog(pbx, this, pbx_chan, false);
                    pbx_chan.async_op_compound.start();
                }
                else if (internal_callee == pbx.pickup_shortcode && link_exten != null
                    && parking_slot == null && mg == null)//pickup shortcode
                {
                    base.LOG_Trace(1, "trying to find the extension which is in ringing status.");

                    // Own-group pickup has two phases. First it finds a pickup group that lists
                    // the caller, by user name when mb_type is 0 or otherwise by the caller's
                    // agent code. Then it scans that group's members for an extension in Ringing
                    // state and the channel linked to it. Groups are tried in order, and the first
                    // ringing match wins.
                    for (int k = 0; k < pbx.pickup_groups.Count; k++)
                    {
                        SIPPBXExten? exten = null;
                        PickUpGroup? pug = null;
                        for (int i = 0; i < pbx.pickup_groups[k].ml.members.Count; i++)
                        {
                            if (pbx.pickup_groups[k].ml.mb_type == 0)
                            {
                                if (pbx.pickup_groups[k].ml.members[i] == link_exten.UserName)
                                {
                                    pug = pbx.pickup_groups[k];
                                    break;
                                }
                            }
                            else if (link_exten.Agent != null)
                            {
                                if (pbx.pickup_groups[k].ml.members[i] == link_exten.Agent.Code)
                                {
                                    pug = pbx.pickup_groups[k];
                                    break;
                                }
                            }
                        }
                        if (pug != null)
                        {
                            for (int j = 0; j < pug.ml.members.Count; j++)
                            {
                                if (pug.ml.mb_type == 0)
                                {
                                    exten = pbx.getExtensionByName(pug.ml.members[j]);
                                }
                                else if (link_exten.Agent != null)
                                {
                                    // For agent-type groups this yields the extension the
                                    // scanned member agent is logged in at.
                                    exten = pbx.getAgentByCode(pug.ml.members[j])?.AtExten;
                                }
                                else
                                {
                                    exten = null;
                                }
                                if (exten != null)
                                {
                                    //Found extension
                                    if (exten.InCalling != SIPPBXState.Ringing)
                                    {
                                        base.LOG_Trace(1, "Exten " + exten.UserName + " is not in ringing status!"
                                            + exten.InCalling.ToString());
                                        continue;
                                    }
                                    // The channel scan ties the ringing extension to the channel
                                    // carrying its call. The picking channel adopts that channel's
                                    // call id and direction, so both legs share them.
                                    for (int idx = 0; idx < GetChannelCount(); idx++)
                                    {
                                        if (pbx.chan_list[idx].link_exten == exten
                                            && exten.InCalling == SIPPBXState.Ringing)
                                        {
                                            pbx_chan.unique_call_id = pbx.chan_list[idx].unique_call_id;
                                            pbx_chan.call_dir = pbx.chan_list[idx].call_dir;
                                            pbx_chan.async_op_compound = new GTOpCallPickup(pbx, this, pbx_chan, pug, pbx.chan_list[idx]);
                                            pbx_chan.async_op_compound.start();
                                            return;
                                        }
                                        else
                                        {
                                            base.LOG_Trace(1, "Channel " + idx.ToString() + " is linked to extension "
                                                + (pbx.chan_list[idx].link_exten != null ? pbx.chan_list[idx].link_exten.UserName : ""));
                                        }
                                    }
                                }
                                else
                                {
                                    base.LOG_Trace(1, "Pickup Group member " + pug.ml.members[j] + " doesn't have an extension match!");
                                    continue;
                                }
                            }
                        }
                    }
                }
                else if (internal_callee.IndexOf(pbx.pickup_shortcode) == 0 && link_exten != null
                    && parking_slot == null && mg == null)//pickup shortcode
                {
                    // The part after the shortcode is compared with each ringing channel's
                    // extension user name or its logged-in agent code. The first match is picked
                    // up; if nothing matches, no operation is started.
                    String call_id = internal_callee.Substring(pbx.pickup_shortcode.Length);
                    for (int idx = 0; idx < GetChannelCount(); idx++)
                    {
                        if (pbx.chan_list[idx].link_exten != null)
                        {
                            if (pbx.chan_list[idx].link_exten.InCalling == SIPPBXState.Ringing)
                            {
                                if (pbx.chan_list[idx].link_exten.UserName == call_id
                                    || (pbx.chan_list[idx].link_exten.Agent != null ? pbx.chan_list[idx].link_exten.Agent.Code : "") == call_id)
                                {
                                    pbx_chan.unique_call_id = pbx.chan_list[idx].unique_call_id;
                                    pbx_chan.call_dir = pbx.chan_list[idx].call_dir;
                                    pbx_chan.async_op_compound = new GTOpCallPickup(pbx, this, pbx_chan, null, pbx.chan_list[idx]);
                                    pbx_chan.async_op_compound.start();
                                    return;
                                }
                                else
                                {
                                    base.LOG_Trace(1, "Channel " + idx.ToString() + " linked extension " + pbx.chan_list[idx].link_exten.UAName + " is in ringing, but is not choosed for pickup!");
                                }
                            }
                            else
                            {
                                base.LOG_Trace(1, "Channel " + idx.ToString() + " is not in ringing status");
                            }
                        }
                        else
                        {
                            base.LOG_Trace(1, "Channel " + idx.ToString() + " doesn't have an extension!");
                        }

                    }
                }
                else if (link_exten != null && parking_slot != null)
                {
                    // A parked call may be playing hold music, which is stopped before the bridge.
                    // The slot's channel reference and the parked channel's operation are cleared
                    // after the bridge starts, so the slot reads as empty.
                    if (parking_slot.playMOH)
                    {
                        base.Send_StopMusicOnHold(parking_slot.pbxChan.index);
                    }
                    pbx_chan.unique_call_id = parking_slot.pbxChan.unique_call_id;
                    pbx_chan.call_dir = parking_slot.pbxChan.call_dir;
                    
                    pbx_chan.async_op_compound = new GTOpCallBridge(pbx, this, pbx_chan, parking_slot.pbxChan);
                    pbx_chan.async_op_compound.start();
                    parking_slot.pbxChan.async_op_compound = null;
                    parking_slot.pbxChan = null;
                }
                else if (link_exten != null && mg != null)//calling into monitor group
                {
                    pbx_chan.async_op_compound = new GTOpMonitorGroup(pbx, this, pbx_chan, mg, pbx_chan.link_exten);
                    pbx_chan.async_op_compound.start();
                }
            }
        }

        //Now check connectivity of all channels. Handle connectivity of special calling targets(like conference room)
        for (int i = 0; i < GetChannelCount(); i++)
        {
            // Every channel's operation sees this channel's connect event, not only the operation
            // on ch, so an operation that manages another leg can react to it.
            if(pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvConnected(ch);
            }
        }
    }
    /// <summary>
    /// Tears a channel down after its call ends. The steps run in order: release the AI session,
    /// record the disconnect reason and hangup party, send CallIdle, clear parking and conference
    /// membership, mark the extension idle, notify operations, write the CDR, finalize any auto
    /// dialer job and run CallIdle plugins. The channel is reset only at the end. Most steps sit in
    /// their own try block, so one failure does not skip the later ones.
    /// </summary>
    public override
    void On_RecvIdle(Int32 ch, Int32 code, String desc)
    {
        base.On_RecvIdle(ch, code, desc);
        GTAPIChan channel = GetChannel(ch);
        SIPPBXChan pbx_chan = pbx.chan_list[ch];
        lock (pbx_chan)
        {
            // The session is freed under the channel lock, so an RTP callback cannot use it
            // mid-release, and openAI is nulled even when Free throws.
            if (pbx_chan.openAI != null)
            {
                try
                {
                    pbx_chan.openAI.Free();
                }
                catch (Exception e)
                {
                    LogoutText(e.ToString());
                }
                finally
                {
                    pbx_chan.openAI = null;
                }
            }
        }
        // An engine description may carry 'HangupParty:' followed by the address of the party that
        // hung up; 12 is that marker's length. For 'Normal HangupParty:<sip:101@pbx>', the stored
        // reason is 'Normal ' and the party is what GetSIPAddressInfo(1, ...) yields for
        // '<sip:101@pbx>'.
        int idx = desc.IndexOf("HangupParty:");
        if (idx >= 0)
        {
            string hangup_party_num = GetSIPAddressInfo(1, desc.Substring(idx + 12));
            pbx_chan.SetHangupParty(this, hangup_party_num);
            pbx_chan.SetDiscReason(this, desc.Substring(0, idx));
        }
        else
        {
            pbx_chan.SetDiscReason(this, desc);
        }
        try
        {
            String sMsg = "";
            sMsg += ch.ToString() + "|";
            sMsg += pbx_chan.unique_call_id + "|";
            if (pbx_chan.dp != null)
            {
                sMsg += pbx_chan.dp.planName + "|";
            }
            else
            {
                sMsg += "|";
            }
            sMsg += pbx_chan.RecordFileName + "|";
            pbx.manager.SendEvent("CallIdle", sMsg);
        }
        catch (Exception e)
        {
            base.LOG_Trace(1, e.ToString());
            LogoutText(e.ToString());
        }
        try
        {
            // A channel that goes idle while parked frees its slot.
            SIPPBXParkingSlot? parking_slot = pbx.IsPBXChanInParkingSlot(pbx_chan);
            if (parking_slot != null)
            {
                parking_slot.pbxChan = null;

            }
        }
        catch (Exception e)
        {
            base.LOG_Trace(1, e.ToString());
            LogoutText(e.ToString());
        }
        try
        {
            pbx.RemoveChanFromConferenceRoom(this, pbx_chan);
        }
        catch (Exception e)
        {
            base.LOG_Trace(1, e.ToString());
            LogoutText(e.ToString());
        }
        // The linked extension returns to NotInCall, and its idle time restarts.
        SIPPBXExten? link_exten = pbx_chan.link_exten;
        if (link_exten != null)
        {
            pbx.SetExtenCallingState(link_exten, this, SIPPBXState.NotInCall);
            link_exten.IdleStartTime = DateTime.Now;
            RefreshMainWnd();
            base.LOG_Trace(4, "On_RecvIdle " + ch.ToString() + " extension " + link_exten.UserName + " is set to idle");
        }
       
        // Operations are told about the idle channel before the CDR is written and the channel is
        // reset, so they can still read its state.
        try
        {
            // Alert association
            for (int i = 0; i < GetChannelCount(); i++)
            {
                if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
                {
                    pbx.chan_list[i].async_op_compound.op.On_RecvIdle(ch, code, desc);
                }
            }
        }
        catch (Exception e)
        {
            base.LOG_Trace(1, e.ToString());
            LogoutText(e.ToString());
        }

        // The CDR written here supplies the call id and record file copied into any auto dialer
        // job below.
        PBX_CDR cdr0 = pbx.WriteCDR(this, channel, pbx_chan);
        /* check call job */
        try
        {
            // For a job that connected (CallResult 1), only EndTime moves. For any other job,
            // begin and end both become now, and a result still at 0 becomes the engine's last
            // message code for the channel, so a job left at 180 keeps 180.
            if (pbx_chan.call_job != null)
            {
                if (pbx_chan.call_job.CallResult == 1)
                {
                    pbx_chan.call_job.EndTime = DateTime.Now;
                }
                else
                {
                    pbx_chan.call_job.BeginTime = pbx_chan.call_job.EndTime = DateTime.Now;
                    if (pbx_chan.call_job.CallResult == 0)
                    {
                        pbx_chan.call_job.CallResult = GetChanLastMsgCode(ch);
                    }
                }
                pbx_chan.call_job.finalCode = code;
                pbx_chan.call_job.finalCodeDesc = desc;
                pbx_chan.call_job.CallID = cdr0.unique_call_id;
                pbx_chan.call_job.RecordFile = cdr0.record_file;
                // Jobs that used detection also get VAD turned off on the channel.
                if (pbx_chan.call_job.Task.m_bEnableDetect)
                {
                    base.Send_DisableVAD(pbx_chan.index);
                }
                // Callback jobs finish without entering m_JobsDone. The reference is then cleared,
                // so no later event on this channel sees the job again.
                if (!pbx_chan.call_job.isCallBack)
                {
                    pbx_chan.call_job.Task.m_JobsDone.Enqueue(pbx_chan.call_job);
                }

                pbx_chan.call_job = null;
            }
        }
        catch (Exception e)
        {
            base.LOG_Trace(1, e.ToString());
            LogoutText(e.ToString());
        }
        /* plugins for specific events */

        for (int i = 0; i < pbx.plugins.Count; i++)
        {
            // CallIdle plugins run synchronously after the CDR, while the channel still holds its
            // call data.
            ISIPPBXPluginClient? plugin = pbx.plugins[i];
            if (plugin == null) break;
            if (plugin.Type == "CallIdle")
            {
                SIPPBXPluginHost pluginHost = new SIPPBXPluginHost();
                pluginHost.pbx_chan = pbx_chan;
                pluginHost.env = this;
                pluginHost.Client = plugin;
                plugin.Host = pluginHost;
                try
                {
                    plugin.Start();
                    plugin.Done();
                }
                catch (Exception e)
                {
                    LogoutText(e.ToString());
                }
            }
        }

        // Reset comes last because every step above reads the channel's call data.
        pbx_chan.Reset();

    }
    /// <summary>
    /// Marks the linked extension Ringing, sends CallRinging (channel|call id|plan|record file|)
    /// and arms the ring timeout for auto dialer jobs. It then runs CallRinging plugins and
    /// forwards the event to every operation.
    /// </summary>
    public override
    void On_RecvRinging(Int32 ch)
    {
        base.On_RecvRinging(ch);
        SIPPBXExten? link_exten = pbx.chan_list[ch].link_exten;
        if (link_exten != null)
        {
            pbx.SetExtenCallingState(link_exten, this, SIPPBXState.Ringing);
            RefreshMainWnd();
            base.LOG_Trace(4, "On_RecvRinging " + ch.ToString() + " extension " + link_exten.UserName + " is set to ringing.");
        }

        string sMsg = "";
        sMsg += ch.ToString() + "|";
        sMsg += pbx.chan_list[ch].unique_call_id + "|";
        if (pbx.chan_list[ch].dp != null)
        {
            sMsg += pbx.chan_list[ch].dp.planName + "|";
        }
        else
        {
            sMsg += "|";
        }
        sMsg += pbx.chan_list[ch].RecordFileName + "|";

        pbx.manager.SendEvent("CallRinging", sMsg);
        if (pbx.chan_list[ch].call_job != null)
        {
            // CallResult 180 is what On_Timer checks to treat the timer as a ring timeout before
            // answer. m_ringTimeout is in seconds and StartTimer takes milliseconds, so 30 becomes
            // 30000; a timeout of 0 or less arms no timer.
            pbx.chan_list[ch].call_job.CallResult = 180;
            if(pbx.chan_list[ch].call_job.Task.m_ringTimeout > 0)
                StartTimer(ch, (uint)(pbx.chan_list[ch].call_job.Task.m_ringTimeout * 1000));
        }
        for (int i = 0; i < pbx.plugins.Count; i++)
        {
            ISIPPBXPluginClient? plugin = pbx.plugins[i];
            if (plugin == null) break;
            if (plugin.Type == "CallRinging")
            {
                SIPPBXPluginHost pluginHost = new SIPPBXPluginHost();
                pluginHost.pbx_chan = pbx.chan_list[ch];
                pluginHost.env = this;
                pluginHost.Client = plugin;
                plugin.Host = pluginHost;
                try
                {
                    plugin.Start();
                    plugin.Done();
                }
                catch (Exception e)
                {
                    LogoutText(e.ToString());
                }
            }
        }
        //Now check connectivity of all channels. Handle connectivity of special calling targets(like conference room)
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvRinging(ch);
            }
        }
    }
    /// <summary>
    /// Called while a channel places a call. The extension moves to Dialing, and a CallDialing
    /// event is built with caller and callee numbers.
    /// </summary>
    public override
    void On_RecvDialing(Int32 ch, String sCaller, String sCallee)
    {
        base.On_RecvDialing(ch, sCaller, sCallee);
        SIPPBXExten? link_exten = pbx.chan_list[ch].link_exten;
        if (link_exten != null)
        {
            pbx.SetExtenCallingState(link_exten, this, SIPPBXState.Dialing);
            RefreshMainWnd();
            base.LOG_Trace(4, "On_RecvDialing " + ch.ToString() + " extension " + link_exten.UserName + " is set to calling.");
        }

        string sMsg = "";
        sMsg += ch.ToString() + "|";
        sMsg += pbx.chan_list[ch].unique_call_id + "|";

        String from_num = GetSIPAddressInfo(1, sCaller);
        String to_num = GetSIPAddressInfo(1, sCallee);
        if (link_exten != null)
        {
            sMsg += from_num + "|";
            sMsg += "EXTN:" + to_num + "|";
        }
        else
        {
            sMsg += from_num + "|";
            sMsg += to_num + "|";
        }

        if (pbx.chan_list[ch].dp != null)
        {
            sMsg += pbx.chan_list[ch].dp.planName + "|";
        }
        else
        {
            sMsg += "|";
        }
        sMsg += pbx.chan_list[ch].RecordFileName + "|";

        pbx.manager.SendEvent("CallDialing", sMsg);
        for (int i = 0; i < pbx.plugins.Count; i++)
        {
            ISIPPBXPluginClient? plugin = pbx.plugins[i];
            if (plugin == null) break;
            if (plugin.Type == "CallDialing")
            {
                SIPPBXPluginHost pluginHost = new SIPPBXPluginHost();
                pluginHost.pbx_chan = pbx.chan_list[ch];
                pluginHost.env = this;
                pluginHost.Client = plugin;
                plugin.Host = pluginHost;
                try
                {
                    plugin.Start();
                    plugin.Done();
                }
                catch (Exception e)
                {
                    LogoutText(e.ToString());
                }
            }
        }
        //Now check connectivity of all channels. Handle connectivity of special calling targets(like conference room)
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvDialing(ch, sCaller, sCallee);
            }
        }
    }
    /// <summary>
    /// Transfer requests get no PBX handling of their own; every channel's operation receives them
    /// together with the replace identifiers.
    /// </summary>
    public override
    void On_RecvTransfering(Int32 ch, String sAddr, String sReplaceCallID, String sReplaceFromTag, String sReplaceToTag)
    {
        base.On_RecvTransfering(ch, sAddr, sReplaceCallID, sReplaceFromTag, sReplaceToTag);
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvTransfering(ch, sAddr, sReplaceCallID, sReplaceFromTag, sReplaceToTag);
            }
        }
    }
    /// <summary>
    /// Traced, then forwarded to every channel's operation, like the other audio and DTMF
    /// completion callbacks below.
    /// </summary>
    public override
    void On_RecvConfAudioPlayDone(Int32 ch, Int32 doneReason, String dtmfBuffer)
    {
        base.On_RecvConfAudioPlayDone(ch, doneReason, dtmfBuffer);
        base.LOG_Trace(4, "On_RecvConfAudioPlayDone " + ch.ToString() + " " + doneReason.ToString());
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvConfAudioPlayDone(ch, doneReason, dtmfBuffer);
            }
        }
    }
    public override
    void On_RecvConfAudioRecordDone(Int32 ch, Int32 doneReason, String dtmfBuffer)
    {
        base.On_RecvConfAudioRecordDone(ch, doneReason, dtmfBuffer);
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvConfAudioRecordDone(ch, doneReason, dtmfBuffer);
            }
        }
    }
    public override
    void On_RecvAudioPlayDone(Int32 ch, Int32 doneReason, String dtmfBuffer)
    {
        base.On_RecvAudioPlayDone(ch, doneReason, dtmfBuffer);
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvAudioPlayDone(ch, doneReason, dtmfBuffer);
            }
        }
    }
    public override
    void On_RecvAudioRecordDone(Int32 ch, Int32 doneReason, String dtmfBuffer)
    {
        base.On_RecvAudioRecordDone(ch, doneReason, dtmfBuffer);
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvAudioRecordDone(ch, doneReason, dtmfBuffer);
            }
        }
    }
    /// <summary>
    /// Each key release is forwarded as it arrives; On_RecvDTMFDone below carries the collected
    /// buffer and a done reason.
    /// </summary>
    public override
    void On_RecvDTMFKeyUp(Int32 ch, Byte keyValue, UInt32 ticks)
    {
        base.On_RecvDTMFKeyUp(ch, keyValue, ticks);
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvDTMFKeyUp(ch, keyValue, ticks);
            }
        }
    }
    public override
    void On_RecvDTMFDone(Int32 ch, Int32 doneReason, String dtmfBuf)
    {
        base.On_RecvDTMFDone(ch, doneReason, dtmfBuf);
        //Step on pbx_chan.async_op_compound
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvDTMFDone(ch, doneReason, dtmfBuf);
            }
        }
    }
    /// <summary>
    /// Engine errors are not acted on here; only the operations see them.
    /// </summary>
    public override
    void On_RecvError(Int32 ch, Int32 errCode)
    {
        base.On_RecvError(ch, errCode);
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvError(ch, errCode);
            }
        }
    }
    /// <summary>
    /// Treated like ringing: the extension moves to Ringing and a CallRinging event is sent rather
    /// than a separate one. Auto dialer jobs record 183 and get the same ring timer, and no plugins
    /// run here.
    /// </summary>
    public override
    void On_RecvSessionProgress(Int32 ch)
    {
        base.On_RecvSessionProgress(ch);
        
        SIPPBXExten? link_exten = pbx.chan_list[ch].link_exten;
        if (link_exten != null)
        {
            pbx.SetExtenCallingState(link_exten, this, SIPPBXState.Ringing);
            RefreshMainWnd();
            base.LOG_Trace(4, "On_RecvSessionProgress " + ch.ToString() + " extension " + link_exten.UserName + " is set to ringing.");
        }

        string sMsg = "";
        sMsg += ch.ToString() + "|";
        sMsg += pbx.chan_list[ch].unique_call_id + "|";
        if (pbx.chan_list[ch].dp != null)
        {
            sMsg += pbx.chan_list[ch].dp.planName + "|";
        }
        else
        {
            sMsg += "|";
        }
        sMsg += pbx.chan_list[ch].RecordFileName + "|";

        pbx.manager.SendEvent("CallRinging", sMsg);
        if (pbx.chan_list[ch].call_job != null)
        {
            pbx.chan_list[ch].call_job.CallResult = 183;
            if (pbx.chan_list[ch].call_job.Task.m_ringTimeout > 0)
                StartTimer(ch, (uint)(pbx.chan_list[ch].call_job.Task.m_ringTimeout * 1000));
        }
        
        //Now check connectivity of all channels. Handle connectivity of special calling targets(like conference room)
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvSessionProgress(ch);
            }
        }
    }
    /// <summary>
    /// Operations are notified before the CallHolding event, whose last field is the hold_on value
    /// with no trailing '|'.
    /// </summary>
    public override
    void On_RecvHolding(Int32 ch, Int32 hold_on)
    {
        base.On_RecvHolding(ch, hold_on);
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_RecvHolding(ch, hold_on);
            }
        }
        string sMsg = "";
        sMsg += ch.ToString() + "|";
        sMsg += pbx.chan_list[ch].unique_call_id + "|";
        sMsg += hold_on.ToString();

        pbx.manager.SendEvent("CallHolding", sMsg);
    }
    /// <summary>
    /// In this class, StartTimer is used only for the auto dialer ring timeout. A job still at 180
    /// or 183 when the timer fires is hung up and finalized here, then cleared from the channel, so
    /// a later idle event finds no job to finalize. Returning here skips forwarding to operations;
    /// other timer events reach them.
    /// </summary>
    public override
    void On_Timer(Int32 ch)
    {
        base.On_Timer(ch);
        if (pbx.chan_list[ch].call_job != null)
        {
            if (pbx.chan_list[ch].call_job.CallResult == 180
                || pbx.chan_list[ch].call_job.CallResult == 183)
            {
                //This is only for auto dialer call mode.
                DisconnectCall(ch, 0, "", "PBX: Ring timeout for auto dialer call job");
                pbx.chan_list[ch].call_job.BeginTime = pbx.chan_list[ch].call_job.EndTime = DateTime.Now;
                pbx.chan_list[ch].call_job.CallID = pbx.chan_list[ch].unique_call_id;
                pbx.chan_list[ch].call_job.RecordFile = pbx.chan_list[ch].RecordFileName;
                if (!pbx.chan_list[ch].call_job.isCallBack)
                {
                    pbx.chan_list[ch].call_job.Task.m_JobsDone.Enqueue(pbx.chan_list[ch].call_job);
                }
                pbx.chan_list[ch].call_job = null;
                return;
            }

        }
        for (int i = 0; i < GetChannelCount(); i++)
        {
            if (pbx.chan_list[i].async_op_compound != null && pbx.chan_list[i].async_op_compound.op != null)
            {
                pbx.chan_list[i].async_op_compound.op.On_Timer(ch);
            }
        }
    }
    /// <summary>
    /// user_id is an index into pbx.sip_acct. Status 1 marks the account registered; any other
    /// status clears the flag only for accounts that register with a proxy server, so other
    /// accounts keep their flag.
    /// </summary>
    public override
    void On_RecvRegStatus(Int32 user_id, Int32 status, Int32 regtime)
    {
        base.On_RecvRegStatus(user_id, status, regtime);
        if (pbx.sip_acct.Count > 0 && user_id < pbx.sip_acct.Count)
        {
            if (status == 1)
            {
                pbx.sip_acct[user_id].Registered = true;
                LogoutText("SIP Account(" + pbx.sip_acct[user_id].UserName + ") Registered to " + pbx.sip_acct[user_id].DomainServer);
            }
            else
            {
                if (pbx.sip_acct[user_id].RegWithProxyServer == true)
                {
                    pbx.sip_acct[user_id].Registered= false;
                    LogoutText("SIP Account(" + pbx.sip_acct[user_id].UserName + ") couldn't registered to " + pbx.sip_acct[user_id].DomainServer);
                }
            }
        }
        RefreshMainWnd();
    }
    /// <summary>
    /// The trace quotes the configured NoAudioDisconnectDur, and the hangup happens only when
    /// bNoAudioDisconnect is on.
    /// </summary>
    public override
    void On_RecvNoAudio(Int32 ch, Int32 reserved)
    {
        base.On_RecvNoAudio(ch, reserved);
        base.LOG_Trace(4, "No Audio Stream for " + pbx.pbx_sys_set.NoAudioDisconnectDur.ToString() + " seconds. ");
        if (pbx.pbx_sys_set.bNoAudioDisconnect)
        {
            base.LOG_Trace(4, "Disconnect chan " + ch.ToString() + " for no audio stream");
            DisconnectCall(ch, 0, "", "PBX: No audio disconnect");
        }
    }
    public string GetSIPContactAddrInfo(String sContactAddr)
    {
        int idx = sContactAddr.IndexOf("<sip:");
        if(idx >= 0)
        {
            int idx1 = sContactAddr.Substring(idx).IndexOf('>');
            if(idx1 > 0)
            {
                // idx1 is measured from idx, so idx1 + 1 is the length up to and including '>'.
                return sContactAddr.Substring(idx, idx1 + 1);
            }
        }
        return GTAPIEnv.MakeSIPAddrByContactInfo(sContactAddr);
    }
    /// <summary>
    /// Copies a proxy registration onto the matching extension, logs it, saves the extension's
    /// status to the database and refreshes its voice mail. The whole body runs under lock(this),
    /// so registrations are applied one at a time, and exceptions are only traced.
    /// </summary>
    public override
    void On_ProxyUserRegistered(UInt32 pid, String username, UInt64 tnow, UInt32 exp_sec,
        String org_contact, String mapped_contact, String szUAName, Int32 UANatType,
        String from_id, String to_id, String src_ip, UInt16 src_port)
    {
        lock (this)//Thread safe
        {
            try
            {
                base.On_ProxyUserRegistered(pid, username, tnow, exp_sec, org_contact, mapped_contact, szUAName, UANatType,
            from_id, to_id, src_ip, src_port);
                Boolean bExtenUpdated = false;
                SIPPBXExten? exten = pbx.getExtensionByName(username);
                if (exten != null)
                {
                    exten.RegSDKTime = tnow;
                    exten.RegisterTime = DateTime.Now;
                    exten.RegisterExpire = exp_sec;
                    exten.ContactAddr = GetSIPContactAddrInfo(org_contact);
                    exten.MappedContactAddr = mapped_contact;
                    exten.UAName = szUAName;
                    exten.NATType = UANatType;
                    // Negative NAT types are stored as 0.
                    if (exten.NATType < 0)
                    {
                        exten.NATType = 0;
                    }
                    exten.RegFromID = from_id;
                    exten.RegToID = to_id;
                    exten.RegSrcIP = src_ip;
                    exten.RegSrcPort = src_port;
                    bExtenUpdated = true;
                }
                String sMsg = "";

                // exp_sec 0 is an unregistration, which is logged only for a known extension. A
                // registration for an unknown user name gets its own warning below.
                if (exp_sec > 0)
                {
                    sMsg += "Extension " + username + " just registered! Its contact info: " + org_contact;
                    if (mapped_contact.Length > 0)
                    {
                        sMsg += " Mapped Contact:" + mapped_contact;
                    }
                }
                else
                {
                    if (bExtenUpdated)
                    {
                        sMsg += "Extension " + username + " just unregistered!";
                    }
                }
                if (sMsg.Length > 0)
                {
                    LogoutText(sMsg);
                }
                if (!bExtenUpdated && exp_sec > 0)
                {
                    LogoutText(username + " registered, but it is not an extension any more!");
                }
                RefreshMainWnd();

                //save extension status into db
                if (exten != null)
                {
                    // A failed save resets the database connection before the next attempt.
                    if (SIPPBXCFGDB.SaveExtensionStatusConfigToDB(exten, pbxMain, pbx, this, pbxMain.dbPBXSet, pbxMain.GetPBXLog()) == false)
                    {
                        sMsg = "Extension " + username + " latest status cannot be saved into DB";
                        LogoutText(sMsg);
                        pbxMain.dbPBXSet.ResetConnection();
                    }
                    // Voice mail is reloaded only for extensions that are registered and have a
                    // mailbox.
                    if(exten.IsRegistered() && exten.vmb != null)
                    {
                        SIPPBXDBUtil.UpdateExtenVoiceMailFromDB(pbx, this, exten, pbxMain.dbPBXSet, pbxMain.GetPBXLog());
                    }    
                }
            }
            catch (Exception e)
            {
                base.LOG_Trace(1, "*************On_ProxyUserRegistered got exception: " + e.Message);
                base.LOG_Trace(1, e.ToString());
            }
        }
    }
    /// <summary>
    /// Turns a load-balancing destination into the string On_ProxyNewCallSession returns. A
    /// DestAddr containing '.' or '@' is a SIP address, wrapped as '&lt;sip:...&gt;' unless it
    /// already contains 'sip:'. Any other value is a number, matched to a dial plan with last
    /// argument 1 and rewritten into To, From, User and Password fields when that plan has a SIP
    /// account; otherwise the result is empty.
    /// </summary>
    public string ProxyLBOutboundCall(SIPPBXDest dest, String sCallee, String sCaller, SIPPBXExten? caller_extn)
    {
        if (dest.DestAddr.Contains(".") || dest.DestAddr.Contains("@"))
        {
            if (dest.DestAddr.Contains("sip:"))
                return dest.DestAddr;
            else
                return "<sip:" + dest.DestAddr + ">";
        }
        else
        {
            SIPPBXDialPlan? dp0 = pbx.getDialPlanByCalledNum(this, dest.DestAddr, "", sCaller, "", caller_extn, 1);
            if (dp0 != null)
            {
                SIPAccount? acct = pbx.getDialPlanSIPAccount(dp0);
                if (acct != null)
                {
                    //set destaddr to appropriate value, address and device
                    String s_tg_num = dp0.OutboundPrepend + dest.DestAddr.Substring(dp0.OutboundPreStrip.Length);
                    s_tg_num += "@" + acct.DomainServer;
                    s_tg_num = "<sip:" + s_tg_num + ">";
                    String s_from = acct.UserName + "@" + acct.DomainServer;
                    s_from = acct.DisplayName + "<sip:" + s_from + ">";
                    // Result shape:
                    // 'To<sip:95551234@domain>|FromName<sip:user@domain>|User<auth>|Password<pwd>'.
                    return "To" + s_tg_num + "|From" + s_from + "|User<" + acct.AuthName + ">|Password<" + acct.Password + ">";
                }
            }
        }
        return "";
    }
    /// <summary>
    /// Decides how the proxy handles a new call session. The result is 'channel' (the default, also
    /// used after any exception), 'unauthorized', 'rejected', or, with load balancing on, a
    /// destination string chosen round robin. The dial plan is matched with last argument 2.
    /// </summary>
    public override
    string On_ProxyNewCallSession(UInt32 pid, UInt32 sid, IntPtr msg, String authid, String fromid, String toid, String suri, String via, String saddr, UInt16 nport, Boolean bCredit)
    {
        String result = "channel";

        try
        {
            base.LOG_Trace(4, "On_ProxyNewCallSession " + pid.ToString() + " " + sid.ToString()
                + " " + msg.ToString() + " " + authid + " " + fromid + " " + toid
                + " " + suri + " " + via + " " + saddr + " " + nport.ToString() + " " + (bCredit ? "1" : "0"));
            String sCalleeNum = GetSIPAddressInfo(1, toid);
            String sCallerNum = GetSIPAddressInfo(1, fromid);
            SIPPBXExten? caller_extn = pbx.getExtensionBySIPAddr(fromid);
            SIPPBXExten? extn1 = pbx.getExtensionBySIPAddr(toid);

            SIPPBXDialPlan? dp = pbx.getDialPlanByCalledNum(this, sCalleeNum, GetSIPAddressInfo(2, toid), sCallerNum, GetSIPAddressInfo(2, fromid), caller_extn, 2);

            SIPPBXParkingSlot? parking_slot = pbx.getParkingSlotByNumber(sCalleeNum);
            // An extension caller without credit is refused unless its AuthType is 2, before any
            // dial plan check.
            if (caller_extn != null)
            {
                if (!bCredit && caller_extn.AuthType != 2)
                {
                    result = "unauthorized";
                    return result;
                }
            }
            if (dp != null)
            {
                // Without credit, outbound plans are refused for callers that are not extensions.
                if (dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND && (!bCredit))
                {
                    if (caller_extn != null)
                    {
                        //This is a call from extension to outside.
                        if (caller_extn.AuthType != 2)
                        {
                            result = "unauthorized";
                        }
                    }
                    else
                    {
                        //This is a call from non-extension to outside.
                        result = "rejected";
                    }
                }
            }
            // Load balancing applies only to calls still set to 'channel'. The result is cleared
            // first, so it stays empty when no destination yields an address.
            if (result == "channel" && pbx.lb_on == true)
            {
                result = "";
                SIPPBXDest? dest = null;
                if (pbx.lb_addrs.Count > 0)
                {
                    // lb_idx walks the list and wraps: with three addresses it serves 0, 1 and 2,
                    // then finds 3 out of range, serves 0 again and moves to 1.
                    if (pbx.lb_idx >= 0 && pbx.lb_idx < pbx.lb_addrs.Count)
                    {
                        dest = pbx.lb_addrs[pbx.lb_idx++];
                    }
                    else
                    {
                        dest = pbx.lb_addrs[0];
                        pbx.lb_idx = 1;
                    }
                    if (dest != null)
                    {
                        switch (dest.DestType)
                        {
                            // Internal destinations return the extension's registered contact
                            // address; an unknown extension leaves the result empty.
                            case (int)SIPPBXDestType.SIPPBX_DEST_INTERNAL:// SIP_DEST_TYPE_EXTENSION:
                                SIPPBXExten? dest_extn = pbx.getExtensionByName(dest.DestAddr);
                                if (dest_extn != null)
                                {
                                    result = dest_extn.ContactAddr;
                                }
                                break;
                            case 1://SIP_DEST_TYPE_SIP_URI:
                                result = ProxyLBOutboundCall(dest, sCalleeNum, sCallerNum, caller_extn);
                                break;
                            case 2://SIP_DEST_TYPE_SIP_IP_Address:
                                result = dest.DestAddr;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            base.LOG_Trace(1, "*************On_ProxyNewCallSession got exception: " + e.Message);
            base.LOG_Trace(1, e.ToString());
            result = "channel";
        }
        return result;
    }
    /// <summary>
    /// Relays a SIP MESSAGE to a registered extension's contact. If the target extension is offline
    /// and the sender is an extension, an error text goes back to the sender with the target as its
    /// From; messages for non-extensions are only logged.
    /// </summary>
    public override
    void On_RecvMessageText(Int32 ch, String sFrom, String sTo, String sDestAddr, String sViaAddr, String sContent)
    {
        base.On_RecvMessageText(ch, sFrom, sTo, sDestAddr, sViaAddr, sContent);
        SIPPBXExten? from_extn = pbx.getExtensionBySIPAddr(sFrom);
        SIPPBXExten? to_extn = pbx.getExtensionBySIPAddr(sTo);
        if (to_extn != null)
        {
            if (to_extn.IsRegistered())
            {
                base.Send_MessageText(ch, sFrom, to_extn.ContactAddr, sContent);
            }
            else
            {
                if (from_extn != null)
                {
                    base.Send_MessageText(ch, sTo, from_extn.ContactAddr, "ERROR: " + to_extn.UserName + " is not online yet!");
                }
            }
        }
        else
        {
            LogoutText("Got MESSAGE from " + sFrom + " to " + sTo + " for " + sDestAddr + " :[" + sContent + "]");
        }
        
    }
    public override
    void On_RecvMessageTextDelivered(Int32 ch, Int32 msg_code, String msg_txt)
    {
        base.On_RecvMessageTextDelivered(ch, msg_code, msg_txt);
    }
    private
    void RefreshMainWnd()
    {
    }
    /// <summary>
    /// Only queues the text under the queue's lock; whatever drains m_logQueue does the actual
    /// output.
    /// </summary>
    public void LogoutText(String s)//handle new log
    {
        lock (m_logQueue)
        {
            m_logQueue.Enqueue(s);

        }
    }
    public void DisconnectCall(Int32 ch, Int32 code, String desc)
    {
        DisconnectCall(ch, code, desc, "");

    }
    /// <summary>
    /// An empty dbdesc becomes 'PBX'. code and desc go to the engine with the hangup, while dbdesc
    /// is what SetDiscReason records on the channel afterwards.
    /// </summary>
    public void DisconnectCall(Int32 ch, Int32 code, String desc, String dbdesc)
    {
        if (dbdesc == "") dbdesc = "PBX";
        base.Send_HangUp(ch, code, desc);
        pbx.chan_list[ch].SetDiscReason(this, dbdesc);
    }
    /// <summary>
    /// Reads the engine's channel status; the PBX channel's call_connected flag plays no part.
    /// </summary>
    public Boolean IsChanConnected(Int32 ch)
    {
        GTAPIChan channel = GetChannel(ch);
        // Only the connected and held states count as connected.
        if (channel.ch_status == GTAPI_CHANNEL_STATE.CH_S_CONNECTED
            || channel.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL
            || channel.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE)
            return true;
        return false;
    }
}
