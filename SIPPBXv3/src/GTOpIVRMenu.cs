/*
 * Runs one call channel through a configured IVR menu: it plays the menu's prompt, collects keypad
 * digits and then carries out the menu's action, which can be moving to another menu or handing
 * the call to an extension, ACD group, monitor group, ring group, conference room, mailbox, plugin
 * or dial plan. start() clears the previous child operations and either launches a prompt or
 * detection operation or performs the action at once. done() is the completion callback for those
 * child operations; it tells them apart by reference and picks the next step. Matching digits
 * replaces _ivr with a child menu and calls start() again. Handing off to another service replaces
 * _chan.async_op_compound with a new compound operation and starts it. Transfers seize an outbound
 * channel, and failures fall back to the extension's mailbox or forwarding.
 */
using System;
using System.Collections.Generic;

using GTAPIASM;
using Newtonsoft.Json;

namespace SIPPBXv3
{
    /// <summary>
    /// Compound asynchronous operation that owns one inbound channel while the caller is inside the
    /// IVR menus.
    /// </summary>
    public class GTOpIVRMenu : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env = null;
        public SIPPBX _pbx = null;
        /// <summary>
        /// The menu currently in effect. It is replaced whenever the caller moves to a child or
        /// transferred menu, so every later read of _ivr refers to the new menu.
        /// </summary>
        public SIPPBXIVR _ivr = null;
        public SIPPBXChan _chan = null;
        /// <summary>
        /// Extension targeted by the last transferCall. done() uses it for the forwarding fallback
        /// when that transfer fails.
        /// </summary>
        public SIPPBXExten _exten = null;

        /// <summary>
        /// done() compares the finished operation against these three references by identity, so
        /// each one is nulled before a new step to keep a late completion of an old operation from
        /// matching.
        /// </summary>
        public GTOpAudioPlay _op_audio_play = null;
        public GTOpDTMFDetect _op_dtmf_detect = null;
        public GTOpCallTransfer _op_call_transfer = null;
        //
        public GTOpIVRMenu(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXIVR ivr)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _ivr = ivr;
            _exten = null;

            _op_audio_play = null;
            _op_dtmf_detect = null;
            _op_call_transfer = null;
        }
        /// <summary>
        /// Starts an asynchronous transfer of the inbound channel to callee over a newly seized
        /// outbound channel. It returns true as soon as the transfer operation is launched, and
        /// done() receives the outcome later. It returns false only when no outbound channel is
        /// free, and by then it has already logged the condition and disconnected the inbound call.
        /// </summary>
        public bool transferCall(string callee, string caller, SIPPBXExten extn, SIPAccount acct)
        {
            SIPPBXChan pbxChan = _pbx.SeizeChannelForOutbound(_env);
            if (pbxChan == null)
            {
                _env.LogoutText("GTOpIVRMenu::transferCall SeizeChannelForOutbound return null. No enough outbound channel for calling! Disconnecting ......");
                _env.DisconnectCall(_chan.index, 0, "",
                                    "PBX: GTOpIVRMenu::transferCall SeizeChannelForOutbound return null. No enough outbound channel for calling! Disconnecting ......");
                return false;
            }
            else
            {
                // Clears all child operation references so that done() matches only the transfer
                // operation from this point on.
                _op_audio_play = null;
                _op_dtmf_detect = null;
                _op_call_transfer = null;
                //
                pbxChan.ResetAll(_chan.unique_call_id, _chan.call_dir, _pbx, extn);
                pbxChan.link_exten = extn;
                _exten = extn;

                // The extension is marked as being offered a call only when a target extension
                // exists and its ring timeout is not negative.
                if (extn != null && extn.RingTimeoutSec >= 0)
                {
                    _pbx.SetExtenCallingState(extn, _env, SIPPBXState.OfferingCall);
                }
                // With no target extension the ring timeout passed is 0. The inbound channel's
                // DTMFBuf is passed along with both channels.
                _op_call_transfer = new GTOpCallTransfer(
                    this,
                    _env,
                    _chan,
                    _chan.DTMFBuf,
                    pbxChan,
                    callee,
                    caller,
                    extn != null ? extn.RingTimeoutSec : 0, // no less than 0
                    acct);
                _op_call_transfer.perform();
                return true;
            }
        }
        /// <summary>
        /// Looks up an extension by name and starts that extension's voicemail box on this channel.
        /// It returns false, with no other effect, when the extension is missing or has no mailbox.
        /// </summary>
        public bool TryReachVoiceMailBox(string vmb_name)
        {
            SIPPBXExten extn = _pbx.getExtensionByName(vmb_name);
            if (extn != null && extn.vmb != null)
            {
                // Replaces the channel's active compound operation, so GTOpVMB drives the call
                // from here on and this menu is no longer the channel's active compound.
                _chan.async_op_compound = new GTOpVMB(_pbx, _env, _chan, extn.vmb);
                _chan.async_op_compound.start();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Hands the call to the named ACD hunt group. It returns false and logs when the group or
        /// its overflow target cannot be found.
        /// </summary>
        public bool TryReachACD(string acd_name)
        {
            SIPPBXACDHuntGroup acd = _pbx.getACDByName(acd_name);
            if (acd != null)
            {
                // The queue counts as full only when maxNumOfCalls is positive and reached. With
                // max 5 and 5 calls in the queue the call overflows; with max 0 it never does,
                // whatever the count.
                if (acd.calls.Count >= acd.maxNumOfCalls && acd.maxNumOfCalls > 0)
                {
                    // On overflow the group's callForwardingPlan names either another hunt group
                    // or a dial plan, depending on callForwardingType. Any other type gives up.
                    if (acd.callForwardingType == (int)ACDcallForwardingType.Forwarding2ACD)
                    {
                        SIPPBXACDHuntGroup fwd_acd = _pbx.getACDByName(acd.callForwardingPlan);
                        if (fwd_acd != null)
                        {
                            _chan.async_op_compound = new GTOpACD(_pbx, _env, _chan, fwd_acd, _pbx.moh_dir, false);
                            _chan.async_op_compound.start();
                            return true;
                        }
                        else
                        {
                            _env.LogoutText("Cannot find huntgroup(" + acd.callForwardingPlan + ") for incoming calls.");
                            return false;
                        }
                    }
                    else if (acd.callForwardingType == (int)ACDcallForwardingType.Forwarding2Dialplan)
                    {
                        SIPPBXDialPlan dp = _pbx.getDialPlanByPlanName(acd.callForwardingPlan);
                        if (dp != null)
                        {
                            // The dial plan must be stored on the channel before DoDialPlan runs,
                            // because DoDialPlan receives only the channel and no plan.
                            _chan.dp = dp;
                            _env.DoDialPlan(_chan.index, _chan, null, null);
                            return true;
                        }
                        else
                        {
                            _env.LogoutText("Cannot find dialplan(" + acd.callForwardingPlan + ") for incoming calls.");
                            return false;
                        }
                    }
                    else
                    {
                        _env.LogoutText("ACD group " + acd.hgName + " queue is full, but forwarding type is not correct!");
                        return false;
                    }

                }
                else
                {
                    _chan.async_op_compound = new GTOpACD(_pbx, _env, _chan, acd, _pbx.moh_dir, false);
                    _chan.async_op_compound.start();
                    return true;
                }
            }
            else
            {
                _env.LogoutText("Cannot find huntgroup(" + acd_name + ") for incoming calls.");
                return false;
            }
        }
        /// <summary>
        /// Starts the named monitor group on this channel. The channel's linked extension is passed
        /// along, and GTOpMonitorGroup leaves that extension out of the ones the caller may pick.
        /// </summary>
        public bool TryReachMonitorGroup(string mg_name)
        {
            SIPPBXMonitorGroup mg = _pbx.getMonitorGroupByNumber(mg_name);
            if (mg != null)
            {
                _chan.async_op_compound = new GTOpMonitorGroup(_pbx, _env, _chan, mg, _chan.link_exten);
                _chan.async_op_compound.start();
                return true;
            }
            else
            {
                _env.LogoutText("Cannot find monitor group(" + mg_name + ") for incoming calls.");
                return false;
            }
        }
        /// <summary>
        /// Starts the named ring group, passing the PBX music-on-hold directory for callers who
        /// wait.
        /// </summary>
        public bool TryReachRingGroup(string rg_name)
        {
            SIPPBXRingGroup rg = _pbx.getRingGroupByName(rg_name);
            if (rg != null)
            {
                _chan.async_op_compound = new GTOpRingGroup(_pbx, _env, _chan, rg, _pbx.moh_dir);
                _chan.async_op_compound.start();
                return true;
            }
            else
            {
                _env.LogoutText("Cannot find ringgroup(" + rg_name + ") for incoming calls.");
                return false;
            }
        }
        /// <summary>
        /// Overload that takes a mailbox object directly. It does no lookup and always starts
        /// GTOpVMB.
        /// </summary>
        public void TryReachVoiceMailBox(VoiceMailBox vmb)
        {
            _chan.async_op_compound = new GTOpVMB(_pbx, _env, _chan, vmb);
            _chan.async_op_compound.start();
        }
        /// <summary>
        /// Runs the named plugin of type "IVRMenu" on this channel. It returns false when the
        /// license check, the lookup or the type check fails.
        /// </summary>
        public bool TryRunPlugin(string plugin_name)
        {
            // A free build, or a license key shorter than 29 characters, allows plugins only on
            // channel index 0. A full key with an empty GetLicTo result gets the same restriction.
            if (_pbx.bFreeVersion || (_pbx.PBXLicKey.Length < 29))
            {
                if (_chan.index > 0)
                {
                    _env.LogoutText("Free Version only allows pbx to run plugin on the first channel!");
                    return false;
                }
            }
            else
            {
                string expiredate = _env.GetLicTo();
                if (expiredate.Length == 0)
                {
                    if (_chan.index > 0)
                    {
                        _env.LogoutText("Trail Version only allows pbx to run plugin on the first channel!");
                        return false;
                    }
                }
            }
            ISIPPBXPluginClient plugin_client = _pbx.GetPluginClientInterfaceByName(plugin_name);
            if (plugin_client == null)
            {
                _env.LogoutText("Plugin(" + plugin_name + ") doesn't exist!");
                return false;
            }
            if (plugin_client.Type != "IVRMenu")
            {
                _env.LogoutText("Plugin(" + plugin_name + ") is not IVRMenu Type!");
                return false;
            }
            // The host is attached to the channel before Register runs. The method returns true
            // once the type check passes, whether or not Register succeeds; only a successful
            // Register installs GTOpPluginCompound and signals the host's wait handle.
            SIPPBXPluginHost host = new SIPPBXPluginHost();
            _chan.plugin_host = host;
            host.pbx_chan = _chan;
            host.env = _env;
            if (host.Register(plugin_client))
            {
                _chan.async_op_compound = new GTOpPluginCompound(_pbx, _env, _chan);
                host.event_wait_handle.Set();
            }
            return true;
        }
        /// <summary>
        /// Routes the call to the named extension. An unknown name returns false with no side
        /// effects. A virtual extension whose destination contains "." or "@" is dialed as a SIP
        /// address. Other virtual extensions ask the PBX for a transfer target. A registered
        /// extension is dialed directly, and an unregistered one goes to its mailbox. Whenever the
        /// transfer cannot start, the extension's mailbox is tried; without a mailbox the method
        /// returns false, or in the SIP-address branch it disconnects and still returns true.
        /// </summary>
        public bool TryReachExtension(string exten_name)
        {
            //Do Virtual Extension check first.
            SIPPBXExten extn = _pbx.getExtensionByName(exten_name);
            if (extn == null)
            {
                return false;
            }

            // The caller ID is built from the underlying API channel. It is passed in full to the
            // transfers, and its user part is handed to the virtual-extension lookup.
            GTAPIChan gtChan = _env.GetChannel(_chan.index);
            string caller = SIPPBXWinUtil.BuildCallerID(gtChan, "");               //IVRMENU
            // Takes the user part of the caller ID and of the dialed number. The dialed number
            // replaces "*" in a virtual extension's destination.
            string caller_id = GTAPIEnv.GetSIPAddressInfo(1, caller);
            string called_num = GTAPIEnv.GetSIPAddressInfo(1, gtChan.callee_num);

            if (extn.IsVirtualExten())
            {
                if (extn.VirtualExtenDestAddr.Contains(".") == true || extn.VirtualExtenDestAddr.Contains("@"))
                {
                    // For example, "1001@*" becomes "1001@" followed by the number that was
                    // dialed.
                    string destAddr = extn.VirtualExtenDestAddr.Replace("*", called_num);
                    // A destination that already carries "sip:" is used as it is. Otherwise it is
                    // wrapped, so "1001@host" becomes "<sip:1001@host>".
                    if (destAddr.Contains("sip:"))
                    {
                        if (!transferCall(destAddr, caller, extn, null))
                        {
                            if (extn.vmb != null)
                                TryReachVoiceMailBox(extn.vmb);
                            else
                                _env.DisconnectCall(_chan.index, 0, "",
                                                    "PBX: TryReachExtension in IVRMenu. No VMB.");
                        }
                    }
                    else
                    {
                        if (!transferCall("<sip:" + destAddr + ">", caller, extn, null))     //IVRMENU
                        {
                            if (extn.vmb != null)
                                TryReachVoiceMailBox(extn.vmb);
                            else
                                _env.DisconnectCall(_chan.index, 0, "",
                                                    "PBX: TryReachExtension in IVRMenu. No VMB 1.");
                        }
                    }

                }
                else
                {
                    //Check if this virtual extension has TransferCallee&&TransferCaller
                    SIPPBXVirExtenTransferWrap wrap = _env.pbx.transferCallToVirtualExtension(_env,
                                                                extn,
                                                                _chan,
                                                                caller,
                                                                called_num);
                    if (wrap != null)
                    {
                        if (!transferCall(wrap.callee, wrap.caller, wrap.extn, wrap.acct))
                        {
                            if (extn.vmb != null)
                                TryReachVoiceMailBox(extn.vmb);
                            else
                                return false;
                        }
                    }
                    else
                    {
                        if (extn.vmb != null)
                            TryReachVoiceMailBox(extn.vmb);
                        else
                            return false;
                    }
                }
            }
            else if (extn.IsRegistered())
            {
                // A registered extension is dialed at the callee address built from the API
                // channel, the extension and this channel.
                string callee = SIPPBXWinUtil.BuildCalleeID(gtChan, extn, _chan);
                if (!transferCall(callee, caller, extn, null))
                {
                    if (extn.vmb != null)
                        TryReachVoiceMailBox(extn.vmb);
                    else
                        return false;
                }
            }
            else
            {
                if (extn.vmb != null)
                    TryReachVoiceMailBox(extn.vmb);
                else
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Matches the caller's digits and returns true when something took over the call. When the
        /// menu accepts extension numbers, the digits are first tried as an extension. After that
        /// the menu options are scanned in order, and the first entry that matches wins. An empty
        /// string matches an option whose DTMFStr is "No Input"; any other string needs an exact
        /// match. A match moves _ivr to the option's child menu and restarts through start(). Each
        /// success appends "menuName,digits;" to the call job, but only when a job exists and the
        /// menu has a name.
        /// </summary>
        public bool MatchIVRMenu(string dtmfStr)
        {
            if (_ivr.dtmf_accept_exten && TryReachExtension(dtmfStr))
            {
                if (_chan.call_job != null && _ivr.name.Length > 0)
                {
                    _chan.call_job.DTMFs += _ivr.name + "," + dtmfStr + ";";
                }
                return true;
            }
            for (int i = 0; i < _ivr.dtmfs.Count; i++)
            {   
                if (dtmfStr == "" && _ivr.dtmfs[i].DTMFStr == "No Input")//No Input DTMF
                {
                    if (_chan.call_job != null && _ivr.name.Length > 0)
                    {
                        _chan.call_job.DTMFs += _ivr.name + "," + dtmfStr + ";";
                    }
                    // The child menu may be null; start() then disconnects the call.
                    _ivr = _ivr.dtmfs[i].IVRMenu;
                    start();
                    return true;
                }
                if (dtmfStr == _ivr.dtmfs[i].DTMFStr)
                {
                    if (_chan.call_job != null && _ivr.name.Length > 0)
                    {
                        _chan.call_job.DTMFs += _ivr.name + "," + dtmfStr + ";";
                    }
                    _ivr = _ivr.dtmfs[i].IVRMenu;
                    start();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Completion callback for the prompt, detection and transfer operations that this class
        /// launches. It chooses the next step from whichever operation finished. The option list
        /// and its longest entry are recomputed from the current _ivr exactly as start() does.
        /// </summary>
        public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            List<string> nextDTMFs = getDTMFOptions();
            int max_len_of_dtmfs = 0;
            for (int i = 0; i < nextDTMFs.Count; i++)
            {
                if (nextDTMFs[i].Length > max_len_of_dtmfs)
                    max_len_of_dtmfs = nextDTMFs[i].Length;
            }

            if (opAsync == _op_audio_play) 
            {
                // Nothing is done when the caller has already hung up or the menu's action is
                // invalid.
                if (_env.IsChanConnected(_chan.index) && _ivr.action != (int)ACTION_FOR_IVR_MENU.IVR_INVALID)
                {
                    if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_INPUT_DTMFS)
                    {
                        // The prompt collected digits that matched an option. A trailing "#" is
                        // stripped before matching, so "12#" is matched as "12". When no menu
                        // option accepts the digits, the same menu is played again.
                        if (_op_audio_play.isDTMFMatched())
                        {
                            _chan.ivrKeys += _ivr.name + ":" + _op_audio_play.getDTMFStr() + ";"; //IVRMENU
                            if (!MatchIVRMenu(_op_audio_play.getDTMFStr().TrimEnd('#')))
                            {
                                start();
                            }
                        }
                        else
                        {
                            _chan.ivrKeys += _ivr.name + ":" + _op_audio_play.getDTMFStr() + ";"; //IVRMENU
                            // The prompt ended without a match, so the partial input is kept in
                            // DTMFBuf. From four digits on, the menu is simply restarted, and
                            // start() clears the buffer. Shorter input keeps listening for the
                            // remaining length. With options "1", "2" and "1001", the longest is
                            // 4; after the caller types "10", up to 2 more digits are awaited.
                            _chan.DTMFBuf = _op_audio_play.getDTMFStr().TrimEnd('#');
                            if (_chan.DTMFBuf.Length >= 4)
                            {
                                start();
                            }
                            else
                            {
                                _op_dtmf_detect = new GTOpDTMFDetect(
                                this,
                                _env,
                                _chan,
                                _chan.DTMFBuf,
                                nextDTMFs, max_len_of_dtmfs - _chan.DTMFBuf.Length, "#", _ivr.menu_dtmf_wait_ms);
                                // timeout1 is set to the extension-entry wait, and the menu-wide
                                // wait goes to the constructor.
                                _op_dtmf_detect.timeout1 = _ivr.dtmf_accept_exten_wait_ms;
                                _op_dtmf_detect.perform();
                            }
                        }
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_EXTEN)
                    {
                        if (!TryReachExtension(_ivr.transfer_to))
                        {
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: extension is not right, hungup here in IVRMenu");
                        }
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_IVR)
                    {
                        SIPPBXIVR nextIvr = _pbx.getIVRMenuByName(_ivr.transfer_to);
                        if (nextIvr != null)
                        {
                            _ivr = nextIvr;
                            start();
                        }
                        else
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: IVRMenu " + _ivr.transfer_to + " cannot be found in IVRMenu");
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_ACD)
                    {
                        if (!TryReachACD(_ivr.transfer_to))
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: cannot reach ACD in IVRMenu");
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_QUEUE)
                    {
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_MONITOR_GROUP)
                    {
                        if (!TryReachMonitorGroup(_ivr.transfer_to))
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: cannot reach MonitorGroup in IVRMenu");
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_RING_GROUP)
                    {
                        if (!TryReachRingGroup(_ivr.transfer_to))
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: cannot reach RingGroup in IVRMenu");
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_CONF_ROOM)
                    {
                        // The conference room is entered here even if the prompt collected digits;
                        // those digits are ignored.
                        _pbx.SetChanIntoConferenceRoom(_env, _chan, _ivr.transfer_to, 1);
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_VMB)
                    {
                        if (!TryReachVoiceMailBox(_ivr.transfer_to))
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: cannot reach VoiceMailBox in IVRMenu");
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_END_OF_CALL)
                    {
                        _env.DisconnectCall(_chan.index, 0, "", "PBX: play sound(if available) and hung up");
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_RUN_PLUGIN)
                    {
                        if (!TryRunPlugin(_ivr.transfer_to))
                        {
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: TryRunPlugin failed in IVRMenu");
                        }
                    }
                    else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_DIALPLAN)
                    {
                        SIPPBXDialPlan dp = _pbx.getDialPlanByPlanName(_ivr.transfer_to);
                        if (dp != null)
                        {
                            _chan.dp = dp;
                            _env.DoDialPlan(_chan.index, _chan, null, null);
                        }
                        else
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: Dialplan " + _ivr.transfer_to + " cannot be found in IVRMenu");
                    }
                }
            }
            else if (opAsync == _op_dtmf_detect)
            {
                // The detected digits are logged to the channel's ivrKeys on every completion
                // while the call is connected. Only a digit-input menu acts on them; a failed
                // match replays the menu.
                if (_env.IsChanConnected(_chan.index))
                {
                    _chan.ivrKeys += _ivr.name + ":" + _op_dtmf_detect.getDTMFStr() + ";"; //IVRMENU
                    if (_ivr.action != (int)ACTION_FOR_IVR_MENU.IVR_INVALID)
                    {
                        if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_INPUT_DTMFS)
                        {
                            if (!MatchIVRMenu(_op_dtmf_detect.getDTMFStr()))
                            {
                                start();
                            }
                        }
                        else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_EXTEN)
                        {

                        }
                    }
                }
            }
            else if (opAsync == _op_call_transfer)
            {
                // Outcome of a transfer started by transferCall. On success, and only when the
                // channel is not held in a parking slot, a failed transfer falls back to
                // forwarding for _exten, or disconnects with the transfer's disconnect code. A
                // completed transfer ends the inbound leg with that same code.
                if (_env.IsChanConnected(_chan.index))
                {
                    if (_op_call_transfer.getResult() == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                    {
                        if (_pbx.IsPBXChanInParkingSlot(_chan) == null)
                        if (_op_call_transfer.trans_succeed == false)
                        {
                            if (_exten != null)
                            {
                                toVMB(_exten);
                            }
                            else
                                _env.DisconnectCall(_chan.index, _op_call_transfer.disc_code, _op_call_transfer.disc_desc, "PBX: call transfer failed in IVRMenu");
                        }
                        else
                            _env.DisconnectCall(_chan.index, _op_call_transfer.disc_code, _op_call_transfer.disc_desc, "PBX: call transfer succeed in IVRMenu");
                    }
                    else 
                    {
                        // On any other result the only action is the forwarding fallback, and only
                        // when the transfer did not succeed and an extension is known. In every
                        // other case the channel is left as it is.
                        if (_op_call_transfer.trans_succeed == false)
                        {
                            if (_exten != null)
                            {
                                toVMB(_exten);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds every string the caller may enter in the current menu. When the menu accepts
        /// extensions, every extension username comes first, followed by each option's DTMFStr,
        /// including a "No Input" entry. Callers use the longest entry as the digit limit:
        /// extensions "101" and "1002" with options "1" and "2" give 4.
        /// </summary>
        public List<string> getDTMFOptions()
        {
            List<string> nextDTMFs = new List<string>();
            
            if (_ivr.dtmf_accept_exten)
            {
                for (int i = 0; i < _pbx.sip_exten.Count; i++)
                {
                    nextDTMFs.Add(_pbx.sip_exten[i].UserName);
                }
            }
            for (int i = 0; i < _ivr.dtmfs.Count; i++)
            {
                nextDTMFs.Add(_ivr.dtmfs[i].DTMFStr);
            }
            return nextDTMFs;
        }
        /// <summary>
        /// Entry point, called again on each menu change or retry. A null menu disconnects the
        /// call. Otherwise the old child operations and buffered digits are cleared, and the menu's
        /// action is started. When the menu has a sound file, most actions play it first and leave
        /// the action to done(). Without one, the action runs at once.
        /// </summary>
        public override void start()
        {
            base.start();

            _env.LOG_Trace(4, "GTOpIVRMenu::start()########################====>>");

            if (_ivr == null)
            {
                _env.DisconnectCall(_chan.index, 0, "", "PBX: _ivr is null in start() of IVRMenu");
                return;
            }

            _op_audio_play = null;
            _op_dtmf_detect = null;
            _op_call_transfer = null;
            // DTMFBuf is cleared before the options are computed, so the length arguments below
            // equal the longest option.
            _chan.DTMFBuf = "";

            List<string> audio_files = new List<string>();
            audio_files.Add(_ivr.sound_file);

            List<string> nextDTMFs = getDTMFOptions();
            int max_len_of_dtmfs = 0;
            for (int i = 0; i < nextDTMFs.Count; i++)
            {
                if (nextDTMFs[i].Length > max_len_of_dtmfs)
                    max_len_of_dtmfs = nextDTMFs[i].Length;
            }

            if (_ivr.action != (int)ACTION_FOR_IVR_MENU.IVR_INVALID)
            {
                if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_INPUT_DTMFS)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        // The prompt plays with the option list, a "#" terminator and the
                        // extension-entry timeout, so digits typed during the prompt are
                        // collected. Without a sound file, a detection operation listens silently
                        // with the menu's wait time.
                        _op_audio_play = new GTOpAudioPlay(
                            this, 
                            _env, 
                            _chan, 
                            _chan.DTMFBuf, 
                            audio_files, 
                            nextDTMFs, max_len_of_dtmfs - _chan.DTMFBuf.Length, "#", 0);
                        _op_audio_play.timeout1 = _ivr.dtmf_accept_exten_wait_ms;
                        _op_audio_play.perform();
                    }
                    else
                    {
                        _op_dtmf_detect = new GTOpDTMFDetect(
                                this,
                                _env,
                                _chan,
                                _chan.DTMFBuf,
                                nextDTMFs, max_len_of_dtmfs - _chan.DTMFBuf.Length, "#", _ivr.menu_dtmf_wait_ms);
                        _op_dtmf_detect.timeout1 = _ivr.dtmf_accept_exten_wait_ms;
                        _op_dtmf_detect.perform();
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_EXTEN)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        // Passing no options and a zero length plays the prompt without collecting
                        // digits. done() then performs the transfer.
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, null, 0, "", 0);
                        _op_audio_play.perform();
                    }
                    else
                    {
                        if (!TryReachExtension(_ivr.transfer_to))
                            _env.DisconnectCall(_chan.index, 0, "",
                                "PBX: try reaching extension failed, hungup here in IVRMenu");
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_IVR)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, null, 0, "", 0);
                        _op_audio_play.perform();
                    }
                    else
                    {
                        // A menu that moves to another menu with no prompt switches _ivr and
                        // re-enters start() directly, on the same call stack.
                        SIPPBXIVR nextIvr = _pbx.getIVRMenuByName(_ivr.transfer_to);
                        if (nextIvr != null)
                        {
                            _ivr = nextIvr;
                            start();
                        }
                        else
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: ivrmenu " + _ivr.transfer_to + " is null in IVRMenu");
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_ACD)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, null, 0, "", 0);
                        _op_audio_play.perform();
                    }
                    else
                    {
                        if (!TryReachACD(_ivr.transfer_to))
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: try reaching ACD " + _ivr.transfer_to + " failed in IVRMenu");
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_QUEUE)
                {
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_MONITOR_GROUP)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, null, 0, "", 0);
                        _op_audio_play.perform();
                    }
                    else
                    {
                        if (!TryReachMonitorGroup(_ivr.transfer_to))
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: try reaching MonitorGroup " + _ivr.transfer_to + " failed in IVRMenu");
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_RING_GROUP)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, null, 0, "", 0);
                        _op_audio_play.perform();
                    }
                    else
                    {
                        if (!TryReachRingGroup(_ivr.transfer_to))
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: try reaching RingGroup " + _ivr.transfer_to + " failed in IVRMenu");
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_CONF_ROOM)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        // Conference room and mailbox prompts are played with the full option list
                        // and the "#" terminator. done() still performs the fixed action
                        // afterwards.
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, nextDTMFs, max_len_of_dtmfs, "#", 0);
                        _op_audio_play.timeout1 = _ivr.dtmf_accept_exten_wait_ms;
                        _op_audio_play.perform();
                    }
                    else
                    {
                        _pbx.SetChanIntoConferenceRoom(_env, _chan, _ivr.transfer_to, 1);
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_VMB)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, nextDTMFs, max_len_of_dtmfs, "#", 0);
                        _op_audio_play.timeout1 = _ivr.dtmf_accept_exten_wait_ms;
                        _op_audio_play.perform();
                    }
                    else
                    {
                        if (_ivr.sound_file.Length > 0)
                        {
                            _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, nextDTMFs, max_len_of_dtmfs, "#", 0);
                            _op_audio_play.timeout1 = _ivr.dtmf_accept_exten_wait_ms;
                            _op_audio_play.perform();
                        }
                        else
                        {
                            if (!TryReachVoiceMailBox(_ivr.transfer_to))
                                _env.DisconnectCall(_chan.index, 0,	"", "PBX: try reaching VoiceMailBox " + _ivr.transfer_to + " failed in IVRMenu");
                        }
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_END_OF_CALL)
                {
                    // An end-of-call menu plays its prompt and hangs up in done(). Without a
                    // prompt it hangs up at once.
                    if (_ivr.sound_file.Length > 0)
                    {
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, null, 0, "", 0);
                        _op_audio_play.perform();
                    }
                    else
                        _env.DisconnectCall(_chan.index, 0, "",
                            "PBX: sound file _ivr.sound_file is null in IVRMenu");
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_RUN_PLUGIN)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, null, 0, "", 0);
                        _op_audio_play.perform();
                    }
                    else
                    {
                        // Without a prompt, the plugin is started immediately; if that fails the
                        // call is disconnected.
                        if (!TryRunPlugin(_ivr.transfer_to))
                        {
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: run plugin " + _ivr.transfer_to + " failed in IVRMenu");
                        }
                    }
                }
                else if (_ivr.action == (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_DIALPLAN)
                {
                    if (_ivr.sound_file.Length > 0)
                    {
                        _op_audio_play = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_files, null, 0, "", 0);
                        _op_audio_play.perform();
                    }
                    else
                    {
                        SIPPBXDialPlan dp = _pbx.getDialPlanByPlanName(_ivr.transfer_to);
                        if (dp != null)
                        {
                            _chan.dp = dp;
                            _env.DoDialPlan(_chan.index, _chan, null, null);
                        }
                        else
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: dialplan " + _ivr.transfer_to + " is null in IVRMenu");
                    }
                }
            }
        }

        /// <summary>
        /// Hands the channel to the extension's call-forwarding handling. done() calls it when a
        /// transfer fails and _exten is set.
        /// </summary>
        public void toVMB(SIPPBXExten extn)
        {
            SIPPBXWinUtil.DoCallForwardingForExtension(_pbx, _env, _chan, extn);
        }
    }
}
