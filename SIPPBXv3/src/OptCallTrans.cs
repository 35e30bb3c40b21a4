/*
 * Carries out call transfers on the PBX. There are three kinds: blind transfer, consult transfer
 * to a local or virtual extension, and consult transfer to an outside number through a dial plan
 * account. Each compound op's start() works out the destination and calls transferCall(), which
 * seizes a second outbound channel and starts a GTOpCallTransfer child. The parent's done() then
 * gets that child's result and chooses what to do next: hang up, bridge two channels with
 * GTOpCallConnect, play a prompt, or forward the held caller with toVMB. The child ops are stored
 * in fields before perform() is called, because done() tells completions apart only by comparing
 * references. Two small GTOpAsync steps for trunk calls also live here: one waits for two channels
 * to go idle, the other waits for a hold confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTAPIASM;

namespace SIPPBXv3
{
    /// <summary>
    /// Blind transfer. The transferring channel is dropped at once, the destination is dialled for
    /// _chan on a newly seized outbound channel, and _chan is handed to toVMB forwarding whenever
    /// the dial cannot start or ends without success.
    /// </summary>
    class GTOpCallTransBlind : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        /// <summary>
        /// Channel of the party being transferred; it stays in the call and is the only channel
        /// this op connects, disconnects or forwards after start().
        /// </summary>
        public SIPPBXChan _chan;
        /// <summary>
        /// Channel that asked for the transfer; start() disconnects it before any dialling, and
        /// nothing else in this class uses it.
        /// </summary>
        public SIPPBXChan _trans_chan;
        public SIPPBXExten _to_exten;
        /// <summary>
        /// Child transfer op created by transferCall(). It stays null until a dial actually starts,
        /// so done() ignores every completion until then.
        /// </summary>
        public GTOpCallTransfer _op_call_transfer;
        public GTOpCallTransBlind(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXChan transChan, SIPPBXExten extn)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _trans_chan = transChan;
            _to_exten = extn;
            _op_call_transfer = null;
        }
        /// <summary>
        /// Picks a dial target from _to_exten. A failure to start the dial goes straight to toVMB;
        /// a dial that starts reports back later through done().
        /// </summary>
        public override void start()
        {
            base.start();

            _env.LOG_Trace((int)GTAPI_STATUS.GTAPI_TRACE_LEVEL.GTAPI_TRACE_LEVEL_DETAIL,
                "GTOpCallTransBlind::start()########################====>>");

            //just disconnect the old extension first
            _env.DisconnectCall(_trans_chan.index, 0, "", "PBX: disconnect the old extension first in start() of OpCallTransBlind");

            GTAPIChan pchan = _env.GetChannel(_chan.index);
            SIPPBXExten toexten = _to_exten;
            // The caller ID is built from the live channel state, so it reflects whoever is on
            // _chan at this moment, not the original inbound header.
            string chanCallerID = SIPPBXWinUtil.BuildCallerID(pchan, "");
            string chanCallerCID = GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, chanCallerID);
            // The SIP ID part of the number the caller first dialled; it replaces every '*' in a
            // virtual extension's destination pattern.
            string chanCalleeNum = GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, pchan.callee_num);
            // With no target extension, nothing is dialled and nothing is forwarded; the already
            // disconnected transferring channel stays down.
            if (toexten != null)
            {
                // A virtual extension maps to some other destination rather than a registered
                // phone, so its target comes from VirtualExtenDestAddr or from the PBX's virtual
                // extension routing.
                if (toexten.IsVirtualExten())
                {
                    // A '.' or '@' in the destination means it is used as a direct SIP address.
                    // Any other value is passed to transferCallToVirtualExtension to be resolved.
                    if (toexten.VirtualExtenDestAddr.Contains(".") ||
                        toexten.VirtualExtenDestAddr.Contains("@"))
                    {
                        string virtualDestination = toexten.VirtualExtenDestAddr;
                        // Every '*' becomes the dialled number. For example, with chanCalleeNum
                        // "200", a pattern of "*" followed by "@" and a host becomes "200@" plus
                        // that host.
                        virtualDestination = virtualDestination.Replace("*", chanCalleeNum);

                        if (virtualDestination.Contains("sip:"))
                        {
                            // transferCall() returns false only when no outbound channel could be
                            // seized, so the caller is forwarded at once instead of waiting for
                            // done().
                            if (!transferCall(virtualDestination, chanCallerID, toexten, null))
                            {
                                toVMB(toexten);
                                return;
                            }
                        }
                        else
                        {
                            if (!transferCall("<sip:" + virtualDestination + ">", chanCallerID, toexten, null))
                            {
                                toVMB(toexten);
                                return;
                            }
                        }
                    }
                    else
                    {
                        // The wrap bundles the callee URI, the caller ID, the extension and the
                        // SIP account to dial with. A null wrap means no route was found, and the
                        // caller is forwarded.
                        SIPPBXVirExtenTransferWrap wrap = _env.pbx.transferCallToVirtualExtension(_env,
                             toexten, _chan, chanCallerID, chanCalleeNum);
                        if (wrap != null)
                        {
                            if (!transferCall(wrap.callee, wrap.caller, wrap.extn, wrap.acct))
                            {
                                toVMB(toexten);
                                return;
                            }
                        }
                        else
                        {
                            toVMB(toexten);
                            return;
                        }
                    }
                }
                else
                {
                    // A normal extension is dialled only if it is registered and is either idle or
                    // allows multiple calls. A busy or unregistered extension sends the caller
                    // straight to forwarding.
                    if (toexten.IsRegistered() && (toexten.InCalling == SIPPBXState.NotInCall  || toexten.bMultipleCalls ))
                    {
                        // BuildCalleeID builds the SIP callee from the caller's channel, the
                        // target extension and the PBX channel together.
                        string callee = SIPPBXWinUtil.BuildCalleeID(pchan, toexten, _chan);
                        if (!transferCall(callee, chanCallerID, toexten, null))
                        {
                            toVMB(toexten);
                            return;
                        }
                    }
                    else
                    {
                        toVMB(toexten);
                        return;
                    }
                }   
            }
            else
            {
                return;
            }
        }//end start

        /// <summary>
        /// Acts only on the child transfer's completion. Whether _chan is still connected chooses
        /// the branch, and the transfer result chooses between forwarding and hanging up.
        /// </summary>
        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync == _op_call_transfer)
            {
                // _chan still up means the caller is still on this channel and has to be handled
                // here.
                if (_env.IsChanConnected(_chan.index))
                {
                    // A parked channel is left alone: done() takes no further action, so the
                    // parking logic keeps control of it.
                    SIPPBXParkingSlot park_slot = _pbx.IsPBXChanInParkingSlot(_chan);
                    if (park_slot == null)
                    {
                        if( !_op_call_transfer.trans_succeed )
                        {
                            if (_to_exten != null)
                            {
                                // An aborted transfer with hardware code 1 and every other kind of
                                // failure both lead to forwarding to the target extension.
                                if (_op_call_transfer.getHwCode() == 1 && _op_call_transfer.isAborting())
                                {
                                    toVMB(_to_exten);
                                    return;
                                }
                                else
                                {
                                    toVMB(_to_exten);
                                    return;
                                }
                            }
                            else
                            {
                                return;
                            }
                        }
                        else
                        {
                            // The transfer succeeded, so the caller's leg on _chan is dropped with
                            // cause 0.
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: call succeed in done() of OpCallTransBlind");
                            return;
                        }
                    }//end if
                }
                else
                {
                    // _chan is no longer reported as connected. A failure still calls toVMB, but
                    // toVMB forwards only while _chan is connected.
                    if (!_op_call_transfer.trans_succeed)
                    {
                        if (_to_exten != null)
                        {
                            if (_op_call_transfer.getHwCode() == 1 && _op_call_transfer.isAborting())
                            {
                                toVMB(_to_exten);
                                return;
                            }
                            else
                            {
                                toVMB(_to_exten);
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        // On success the transfer op's own disconnect code and description are
                        // passed on to _chan, instead of the plain cause 0 used above.
                        _env.DisconnectCall(_chan.index, _op_call_transfer.disc_code,
                            _op_call_transfer.disc_desc, "PBX: call succeed in done() of OpCallTransBlind 1");
                    }
                }
            }//end if
        }//end done
        /// <summary>
        /// Starts the outbound leg for a transfer. Returns false only when no channel can be
        /// seized; true means the dial is under way and its result arrives through done().
        /// </summary>
        public bool transferCall(string callee, string caller, SIPPBXExten extn, SIPAccount acct)
        {
            SIPPBXChan chan2 = _pbx.SeizeChannelForOutbound(_env);
            if (chan2 == null)
            {
                _env.LogoutText("GTOpCallTransBlind::transferCall SeizeChannelForOutbound return null. No enough outbound channel for calling!");
                return false;
            }
            // Both legs are marked as transferred before dialling, so other PBX code that checks
            // this flag already sees them as part of a transfer.
            _chan.transferred = true;
            chan2.transferred = true;
            // The new leg takes _chan's unique_call_id and call direction, so both legs count as
            // one call.
            chan2.ResetAll(_chan.unique_call_id, _chan.call_dir, _pbx, extn);
            chan2.link_exten = extn;
            // The extension is marked as being offered a call only when there is an extension and
            // its ring timeout is not negative. With a null extension the transfer gets a ring
            // timeout of 0.
            if (extn != null && extn.RingTimeoutSec >= 0)
            {
                _pbx.SetExtenCallingState(extn, _env, SIPPBXState.OfferingCall);
            }
            // In a blind transfer the child op runs on _chan itself, using _chan's DTMF buffer,
            // and no monitor channel is set.
            _op_call_transfer = new GTOpCallTransfer(this, _env, _chan, _chan.DTMFBuf,
                chan2, callee, caller, extn != null ? extn.RingTimeoutSec : 0, acct);
            _op_call_transfer.perform();
            return true;
        }//end 

        /// <summary>
        /// Forwards the caller by the extension's call forwarding rules. It does nothing if _chan
        /// has already disconnected.
        /// </summary>
        public void toVMB(SIPPBXExten extn)
        {
            if (_env.IsChanConnected(_chan.index))
            {
                SIPPBXWinUtil.DoCallForwardingForExtension(_pbx, _env, _chan, extn);
            }
        }
    }
    /// <summary>
    /// Consult transfer to an extension. _chan is put on music on hold while _trans_chan talks to
    /// the new party on _chan2. Prompts and GTOpCallConnect bridges then settle who ends up
    /// connected to whom.
    /// </summary>
    class GTOpCallTransConsult : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        /// <summary>
        /// Consulting party's channel. The child transfer runs on it, and the failure and "caller
        /// gone" prompts are played on it.
        /// </summary>
        public SIPPBXChan _trans_chan;
        /// <summary>
        /// Outbound leg seized by transferCall(); it stays null until a channel is seized.
        /// </summary>
        public SIPPBXChan _chan2;
        public SIPPBXExten _to_exten;
        public GTOpCallTransfer _op_call_transfer;
        /// <summary>
        /// Bridge op that reconnects _chan to _trans_chan or to _chan2 once the consult finishes.
        /// </summary>
        public GTOpCallConnect _op_call_connect;
        /// <summary>
        /// Prompt op started by transFailed(); its monitor_chan decides what done() does when the
        /// prompt ends.
        /// </summary>
        public GTOpAudioPlay _audio_trans_failed;
        /// <summary>
        /// Prompt op started by originalCallerDisconnected(); when it ends, done() hangs up the
        /// channel chosen by _call_stage.
        /// </summary>
        public GTOpAudioPlay _audio_orig_caller_failed;
        /// <summary>
        /// Values 1 and 2 are set just before originalCallerDisconnected(), so that done() knows
        /// whether to hang up _trans_chan or _chan2 after the prompt.
        /// </summary>
        public int _call_stage; // 0 for consult caller; 1 for trans caller; 2 for orig caller
        public GTOpCallTransConsult(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXChan transChan, SIPPBXExten extn)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _trans_chan = transChan;
            _to_exten = extn;
            _op_call_transfer = null;
            _op_call_connect = null;
            _audio_trans_failed = null;
            _audio_orig_caller_failed = null;
            _call_stage = 0;
        }
        public override void start()
        {
            base.start();

            _env.LOG_Trace((int)GTAPI_STATUS.GTAPI_TRACE_LEVEL.GTAPI_TRACE_LEVEL_DETAIL, 
                "GTOpCallTransConsult::start()########################====>>");
            // The link between _chan and _trans_chan is broken before music on hold starts, so the
            // held caller no longer hears the consulting party.
            if (_trans_chan != null)
            {
                _env.Send_DuplexDisconnect(_chan.index, _trans_chan.index);
            }
            // The last-but-one argument is 1 when the system settings ask for random music-on-hold
            // order and 0 otherwise.
            _env.Send_StartMusicOnHold(_chan.index, _pbx.moh_dir, _pbx.pbx_sys_set.bRandomPlayMOH ? 1 : 0, 0);

            GTAPIChan pchan = _env.GetChannel(_chan.index);
            SIPPBXExten toexten = _to_exten;

            string chanCallerID = SIPPBXWinUtil.BuildCallerID(pchan, "");
            string chanCallerCID = GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, chanCallerID);
            string chanCalleeNum = GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, pchan.callee_num);
            // Same routing as the blind transfer. The difference is that every failure plays the
            // failure prompt to _trans_chan instead of forwarding the held caller.
            if (toexten != null)
            {
                if (toexten.IsVirtualExten())
                {
                    if (toexten.VirtualExtenDestAddr.Contains(".") ||
                        toexten.VirtualExtenDestAddr.Contains("@"))
                    {
                        string virtualDestination = toexten.VirtualExtenDestAddr;
                        virtualDestination = virtualDestination.Replace("*", chanCalleeNum);

                        if (virtualDestination.Contains("sip:"))
                        {
                            if (!transferCall(virtualDestination, chanCallerID, toexten, null))
                            {
                                // Passing _chan as the monitor means that when the prompt ends,
                                // done() tries to put _chan back with _trans_chan.
                                transFailed(_chan);
                                return;
                            }
                        }
                        else
                        {
                            if (!transferCall("<sip:" + virtualDestination + ">", chanCallerID, toexten, null))
                            {
                                transFailed(_chan);
                                return;
                            }
                        }
                    }
                    else
                    {
                        SIPPBXVirExtenTransferWrap wrap = _env.pbx.transferCallToVirtualExtension(_env,
                             toexten, _chan, chanCallerID, chanCalleeNum);
                        if (wrap != null)
                        {
                            if (!transferCall(wrap.callee, wrap.caller, wrap.extn, wrap.acct))
                            {
                                transFailed(_chan);
                                return;
                            }
                        }
                        else
                        {
                            transFailed(_chan);
                            return;
                        }
                    }
                }
                else
                {
                    if (toexten.IsRegistered() && (toexten.InCalling == SIPPBXState.NotInCall || toexten.bMultipleCalls ))
                    {
                        string callee = SIPPBXWinUtil.BuildCalleeID(pchan, toexten, _chan);
                        if (!transferCall(callee, chanCallerID, toexten, null))
                        {
                            transFailed(_chan);
                            return;
                        }
                    }
                    else
                    {
                        transFailed(_chan);
                        return;
                    }
                }
            }
            else
            {
                return;
            }

        }//end start
        /// <summary>
        /// Handles completions of three children: the transfer, the "caller gone" prompt and the
        /// failure prompt. Whether _trans_chan is still connected decides whether the held caller
        /// goes back to the consulting party or is joined to the new leg.
        /// </summary>
        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync == _op_call_transfer)
            {
                // The consulting party is still on the line, so _chan is reconnected to
                // _trans_chan or _trans_chan is told what happened.
                if (_env.IsChanConnected(_trans_chan.index))
                {
                    if (!_op_call_transfer.trans_succeed)
                    {
                        // The failure prompt goes to _trans_chan and carries the transfer's
                        // monitor channel along for its own completion handling.
                        transFailed(_op_call_transfer.monitor_chan);
                        return;
                    }
                    else
                    {
                        if (_op_call_transfer.monitor_chan != null)
                        {
                            // Music on hold on _chan is stopped before bridging, so it does not
                            // play into the joined call.
                            _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                            _op_call_connect = new GTOpCallConnect(this, _env, _chan, _trans_chan, null);
                            _op_call_connect.perform();
                        }
                        else
                        {
                            // No monitored caller is left, so stage 1 makes done() hang up
                            // _trans_chan after the "caller gone" prompt.
                            _call_stage = 1;
                            originalCallerDisconnected(_trans_chan);
                        }
                    }
                }
                else
                {
                    // The consulting party has hung up, so the held caller _chan is either joined
                    // to the new leg or forwarded.
                    if (!_op_call_transfer.trans_succeed)
                    {
                        // Even without a successful transfer, a non-idle _chan2 means the new
                        // party is still there, so _chan is bridged to it.
                        if (_env.GetChannel(_chan2.index).ch_status != GTAPI_CHANNEL_STATE.CH_S_IDLE)
                        {
                            _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                            _op_call_connect = new GTOpCallConnect(this, _env, _chan, _chan2, null);
                            _op_call_connect.perform();
                        }
                        else
                        {
                            // _chan2 is idle and the transfer failed. The held caller is forwarded
                            // if still monitored; otherwise nothing more is done.
                            if (_op_call_transfer.monitor_chan != null)
                            {
                                toVMB(_to_exten);
                                return;
                            }
                            return;
                        }
                    }
                    else
                    {
                        if (_op_call_transfer.monitor_chan != null)
                        {
                            // For a call that came from an ACD queue, both legs are marked as
                            // having reached an agent. The queue, queue timing and target
                            // extension are copied to _chan2, and its CDR-saved flag is cleared.
                            if( _chan.acd_queue != null )
                            {
                                _chan.call_reached_agent = true;
                                _chan2.call_reached_agent = true;
                                _chan2.acd_queue = _chan.acd_queue;
                                _chan2.acd_cdr_saved = false;
                                _chan2.in_queue_time = _chan.in_queue_time;
                                _chan2.out_queue_time = _chan.out_queue_time;
                                _chan2.acd_to_extn = _chan.acd_to_extn;
                            }
                            _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                            _op_call_connect = new GTOpCallConnect(this, _env, _chan, _chan2, null);
                            _op_call_connect.perform();
                        }
                        else
                        {
                            // Stage 2 makes done() hang up _chan2 after the new party hears that
                            // the original caller is gone.
                            _call_stage = 2;
                            originalCallerDisconnected(_chan2);
                        }
                    }
                }
            }//end
            else
                if (opAsync == _audio_orig_caller_failed)
                {
                    // Stage 1 hangs up the consulting party and stage 2 hangs up the new leg. Each
                    // is done only if that channel is still connected; stage 0 does nothing.
                    if (_call_stage == 1 && _trans_chan != null)
                    {
                        if (_env.IsChanConnected(_trans_chan.index))
                        {
                            _env.DisconnectCall(_trans_chan.index, 0, "", "PBX: original caller failed in done() of OpCallTransConsult");
                        }
                    }
                    else
                        if (_call_stage == 2 && _chan2 != null)
                        {
                            if (_env.IsChanConnected(_chan2.index))
                            {
                                _env.DisconnectCall(_chan2.index, 0, "", "PBX: original caller failed in done() of OpCallTransConsult 1");
                            }
                        }
                }
                else
                    if (opAsync == _audio_trans_failed)
                    {
                        // A monitored caller still exists. If the consulting party is still on the
                        // line they are bridged back together; otherwise the held caller is
                        // forwarded.
                        if (_audio_trans_failed.monitor_chan != null)
                        {
                            if (_env.IsChanConnected(_trans_chan.index))
                            {
                                _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                                _op_call_connect = new GTOpCallConnect(this, _env, _chan, _trans_chan, null);
                                _op_call_connect.perform();
                            }
                            else
                            {
                                toVMB(_to_exten);
                                return;
                            }
                        }
                        else
                        {
                            // No monitored caller: if _trans_chan is still up it hears the "caller
                            // gone" prompt and is then hung up as stage 1.
                            if (_env.IsChanConnected(_trans_chan.index))
                            {
                                _call_stage = 1;
                                originalCallerDisconnected(_trans_chan);
                            }
                        }
                    }//end if
        }//end done
        /// <summary>
        /// Seizes _chan2 and starts the consult dial from _trans_chan. Returns false only when no
        /// outbound channel is free.
        /// </summary>
        public bool transferCall(string callee, string caller, SIPPBXExten extn, SIPAccount acct)
        {
            _chan2 = _pbx.SeizeChannelForOutbound(_env);
            if (_chan2 == null)
            {
                _env.LogoutText("GTOpCallTransConsult::transferCall SeizeChannelForOutbound return null. No enough outbound channel for calling!");
                return false;
            }
           _chan.transferred = true;
            _chan2.transferred = true;
            _chan2.ResetAll(_chan.unique_call_id, _chan.call_dir, _pbx, extn);
            _chan2.link_exten = extn;
            if (extn != null && extn.RingTimeoutSec >= 0)
            {
                _pbx.SetExtenCallingState(extn, _env, SIPPBXState.OfferingCall);
            }
            // Unlike the blind transfer, the child runs on _trans_chan with that channel's DTMF
            // buffer, so the consulting party is the one dialling.
            _op_call_transfer = new GTOpCallTransfer(this, _env, _trans_chan, _trans_chan.DTMFBuf, 
                _chan2, callee, caller, extn != null ? extn.RingTimeoutSec : 0, acct);
            // _trans_chan must stay usable after the transfer, because done() may bridge it back
            // to _chan or play prompts on it.
            _op_call_transfer.disc_trans_chan = false;
            // The held caller is recorded as the monitor channel; done() reads it back to decide
            // whether _chan still needs reconnecting.
            _op_call_transfer.monitor_chan = _chan;
            _op_call_transfer.perform();
            return true;
        }//end 
        /// <summary>
        /// Plays the "Original caller has already disconnected" prompt on the given channel, using
        /// the audio folder under pbx_dir. Callers set _call_stage first so that done() hangs up
        /// the right channel afterwards.
        /// </summary>
        public void originalCallerDisconnected(SIPPBXChan achan)
        {
            List<string> playList = new List<string>();
            playList.Add(_pbx.pbx_dir + @"\audio\" + "Original-caller-has-already-disconnected.wav");
            _audio_orig_caller_failed = new GTOpAudioPlay(this, _env, achan, achan.DTMFBuf,
                playList, new List<string>(), 0, "", (int)GTAPI_STATUS.GTAPI_AUDIO_INPUT_TYPE.GTAPI_AUDIO_INPUT_TYPE_DTMF);
            _audio_orig_caller_failed.perform();
        }
        /// <summary>
        /// Plays the "Call transfer failed" prompt to _trans_chan and stores monitor_chan on the
        /// play op; done() reads it back from there after the prompt.
        /// </summary>
        public void transFailed(SIPPBXChan monitor_chan)
        {
            List<string> playList = new List<string>();
            playList.Add(_pbx.pbx_dir + @"\audio\" + "Call-transfer-failed.wav");
            _audio_trans_failed = new GTOpAudioPlay(this, _env, _trans_chan, _trans_chan.DTMFBuf,
                playList, new List<string>(), 0, "", (int)GTAPI_STATUS.GTAPI_AUDIO_INPUT_TYPE.GTAPI_AUDIO_INPUT_TYPE_DTMF);
            _audio_trans_failed.monitor_chan = monitor_chan;
            _audio_trans_failed.perform();
        }
        /// <summary>
        /// Music on hold on _chan is stopped first, even if forwarding is then skipped because
        /// _chan has disconnected.
        /// </summary>
        public void toVMB(SIPPBXExten extn)
        {
            _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
            if (_env.IsChanConnected(_chan.index))
            {
                SIPPBXWinUtil.DoCallForwardingForExtension(_pbx, _env, _chan, extn);
            }
        }

    }
    /// <summary>
    /// Consult transfer to an outside number through a dial plan. It builds caller and callee URIs
    /// for the dial plan's SIP account and checks the call limit and blacklist before dialling.
    /// Completion handling is the same as the extension consult, with call-limit charging added.
    /// </summary>
    class GTOpCallTransConsultDP : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXChan _trans_chan;
        public SIPPBXChan _chan2;
        /// <summary>
        /// Dial plan that supplies the SIP account and the prepend and strip rules used on
        /// _dst_number.
        /// </summary>
        public SIPPBXDialPlan _dp;
        public string _dst_number;
        public GTOpCallTransfer _op_call_transfer;
        public GTOpCallConnect _op_call_connect;
        public GTOpAudioPlay _audio_trans_failed;
        public GTOpAudioPlay _audio_orig_caller_failed;
        public int _call_stage; // 0 for consult caller; 1 for trans caller; 2 for orig caller
        /// <summary>
        /// Call limit that applies to this caller and callee. It stays null when no limit applies,
        /// and is then neither checked, passed on nor charged.
        /// </summary>
        public CallLimit _cl;

        public GTOpCallTransConsultDP(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXChan transChan, SIPPBXDialPlan dp, string dst_number)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _trans_chan = transChan;
            _dp = dp;
            _dst_number = dst_number;
            _op_call_transfer = null;
            _op_call_connect = null;
            _audio_trans_failed = null;
            _audio_orig_caller_failed = null;
            _call_stage = 0;
            _cl = null;
        }
        public override void start()
        {
            base.start();

            _env.LOG_Trace((int)GTAPI_STATUS.GTAPI_TRACE_LEVEL.GTAPI_TRACE_LEVEL_DETAIL, 
                "GTOpCallTransConsultDP::start()########################====>>");
            // Unlike the extension consult, this runs without a null check, so _trans_chan must be
            // set when this op starts.
            _env.Send_DuplexDisconnect(_chan.index, _trans_chan.index);
            _env.Send_StartMusicOnHold(_chan.index, _pbx.moh_dir, _pbx.pbx_sys_set.bRandomPlayMOH ? 1 : 0, 0);

            GTAPIChan pchan = _env.GetChannel(_chan.index);

            string chanCallerID = SIPPBXWinUtil.BuildCallerID(pchan, "");
            string chanCallerCID = GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, chanCallerID);

            SIPPBXDialPlan dp = _dp;
            // If the dial plan has no SIP account, start() does nothing after putting _chan on
            // hold.
            SIPAccount acct = _pbx.getDialPlanSIPAccount(dp);
            if (acct != null)
            {
                //build callee
                string callee = dp.OutboundPrepend + _dst_number.Substring(dp.OutboundPreStrip.Length);
                callee = callee + "@" + acct.DomainServer;
                callee = "<sip:" + callee + ">";
                // build caller
                string caller = acct.UserName;
                if (acct.OutboundAcceptOtherID || acct.SIPTrunk == 1)
                {
                    // A caller that maps to a local extension uses its alternative number if there
                    // is one. Otherwise it uses the account's first DID, with the extension user
                    // name appended when OutboundAppendExtenID is set.
                    SIPPBXExten exten = _pbx.getExtensionBySIPAddr(chanCallerID);
                    if (exten != null)
                    {
                        if (exten.AlternativePhoneNumber.Length > 0)
                        {
                            caller = exten.AlternativePhoneNumber;
                        }
                        else
                            if (acct.DIDList.Count > 0)
                            {
                                caller = acct.DIDList[0];
                                if (acct.OutboundAppendExtenID)
                                {
                                    caller = caller + exten.UserName;
                                }
                            }
                    }
                    else
                    {
                        // For a caller that is not an extension, its own SIP ID is used, and the
                        // account user name replaces the literal "unknown".
                        caller = GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, chanCallerID);
                        if (caller == "unknown")
                        {
                            caller = acct.UserName;
                        }
                    }
                }

                // Fallback order for an empty caller: the caller's CID, then the first DID, both
                // only when other IDs are accepted; then the account user name; then "unknown".
                if (caller == "")
                {
                    bool acceptOtherID = acct.OutboundAcceptOtherID || acct.SIPTrunk == 1;
                    if (chanCallerCID.Length > 0 && acceptOtherID)
                    {
                        caller = chanCallerCID;
                    }
                    else
                        if (acct.DIDList.Count > 0 && acceptOtherID)
                        {
                            caller = acct.DIDList[0];
                        }
                        else
                            if (acct.UserName.Length > 0)
                            {
                                caller = acct.UserName;
                            }
                            else
                            {
                                caller = "unknown";
                            }
                }

                // The caller's host is the PBX's configured SIP address, or the mapped public IP
                // when none is set, if the account wants the local IP in From. Otherwise it is the
                // account's domain server.
                if (acct.UseLocalIPInFrom)
                {
                    if (_pbx.sip_set.sipAddr.Length > 0)
                    {
                        caller = caller + "@" + _pbx.sip_set.sipAddr;
                    }
                    else
                    {
                        caller = caller + "@" + _env.GetMappedPublicSIPIPAddress();
                    }
                }
                else
                {
                    caller = caller + "@" + acct.DomainServer;
                }

                // The display name is put before the URI, giving the form name<sip:user@host>.
                caller = SIPPBXWinUtil.GetCallerDisplayName(pchan) + "<sip:" + caller + ">";

                // The limit is looked up by the bare SIP IDs of caller and callee; a limit with
                // zero or fewer seconds left rejects the transfer.
                _cl = _pbx.getCallLimit(_dp, GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, caller), 
                    GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, callee), _chan);
                if (_cl != null)
                {
                    if (_cl.Seconds <= 0)
                    {
                        _env.LOG_Trace((int)GTAPI_STATUS.GTAPI_TRACE_LEVEL.GTAPI_TRACE_LEVEL_DETAIL,
                            "GTOpCallTransConsultDP: Call is rejected because there is no enough minute left!");
                        _env.LogoutText("GTOpCallTransConsultDP: Call is rejected bbecause there is no enough minute left!");
                        // A rejection goes through the normal failure prompt, so the consulting
                        // party is told and _chan can be reconnected afterwards.
                        transFailed(_chan);
                        return;
                    }
                }

                if (!_pbx.passCallBlackList(_env, _dp, GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, caller),
                    GTAPIEnv.GetSIPAddressInfo((int)SIP_ADDR_INFO_TYPE.SIP_ADDR_ID, callee) ) )
                {
                    _env.LOG_Trace((int)GTAPI_STATUS.GTAPI_TRACE_LEVEL.GTAPI_TRACE_LEVEL_DETAIL,
                        "GTOpCallTransConsultDP: Call is rejected because it is in blacklist!");
                    _env.LogoutText("GTOpCallTransConsultDP: Call is rejected bbecause it is in blacklist!");
                    transFailed(_chan);
                    return;
                }

                // No extension is passed, so no extension is marked as offered a call and the
                // transfer gets a ring timeout of 0.
                if (!transferCall(callee, caller, null, acct))
                {
                    transFailed(_chan);
                    return;
                }
            }
        }//end start
        /// <summary>
        /// Same decision tree as the extension consult. toVMB(null) here only stops music on hold,
        /// and the completion of the bridge op charges the call limit.
        /// </summary>
        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync == _op_call_transfer)
            {
                if (_env.IsChanConnected(_trans_chan.index))
                {
                    if (!_op_call_transfer.trans_succeed)
                    {
                        transFailed(_op_call_transfer.monitor_chan);
                        return;
                    }
                    else
                    {
                        if (_op_call_transfer.monitor_chan != null)
                        {
                            _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                            _op_call_connect = new GTOpCallConnect(this, _env, _chan, _trans_chan, null);
                            _op_call_connect.perform();
                        }
                        else
                        {
                            _call_stage = 1;
                            originalCallerDisconnected(_trans_chan);
                        }
                    }
                }
                else
                {
                    if (!_op_call_transfer.trans_succeed)
                    {
                        if (_env.GetChannel(_chan2.index).ch_status != GTAPI_CHANNEL_STATE.CH_S_IDLE)
                        {
                            _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                            _op_call_connect = new GTOpCallConnect(this, _env, _chan, _chan2, null);
                            _op_call_connect.perform();
                        }
                        else
                        {
                            if (_op_call_transfer.monitor_chan != null)
                            {
                                // With no extension to forward to, this only stops music on hold
                                // on _chan.
                                toVMB(null);
                                return;
                            }
                            return;
                        }
                    }
                    else
                    {
                        if (_op_call_transfer.monitor_chan != null)
                        {
                            _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                            _op_call_connect = new GTOpCallConnect(this, _env, _chan, _chan2, null);
                            _op_call_connect.perform();
                        }
                        else
                        {
                            _call_stage = 2;
                            originalCallerDisconnected(_chan2);
                        }
                    }
                }
            }
            else
                if (opAsync == _audio_orig_caller_failed)
                {
                    if (_call_stage == 1 && _trans_chan != null)
                    {
                        if (_env.IsChanConnected(_trans_chan.index))
                        {
                            _env.DisconnectCall(_trans_chan.index, 0, "", "PBX: original caller failed in done() of OpCallTransConsultDP");
                        }
                    }
                    else
                        if (_call_stage == 2 && _chan2 != null)
                        {
                            if (_env.IsChanConnected(_chan2.index))
                            {
                                _env.DisconnectCall(_chan2.index, 0, "", "PBX: original caller failed in done() of OpCallTransConsultDP 1");
                            }
                        }
                }
                else
                    if (opAsync == _audio_trans_failed)
                    {
                        if (_audio_trans_failed.monitor_chan != null)
                        {
                            if (_env.IsChanConnected(_trans_chan.index))
                            {
                                _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                                _op_call_connect = new GTOpCallConnect(this, _env, _chan, _trans_chan, null);
                                _op_call_connect.perform();
                            }
                            else
                            {
                                toVMB(null);
                                return;
                            }
                        }
                        else
                        {
                            if (_env.IsChanConnected(_trans_chan.index))
                            {
                                _call_stage = 1;
                                originalCallerDisconnected(_trans_chan);
                                return;
                            }
                        }
                    }
                    else
                        if (opAsync == _op_call_connect)
                        {
                            // When the bridge op completes, the time since _trans_chan's call
                            // started is charged to the call limit. For example, a start 90
                            // seconds earlier charges a 90-second TimeSpan.
                            if (_cl != null)
                            {
                                GTAPIChan chan = _env.GetChannel(_trans_chan.index);
                                TimeSpan ts = DateTime.Now - chan.call_start_time;
                                _pbx.countCallLimit(_env, _cl, ts);
                            }
                        }
        }//end done
        public bool transferCall(string callee, string caller, SIPPBXExten extn, SIPAccount acct)
        {
            _chan2 = _pbx.SeizeChannelForOutbound(_env);
            if (_chan2 == null)
            {
                _env.LogoutText("GTOpCallTransConsultDP::transferCall SeizeChannelForOutbound return null. No enough outbound channel for calling!");
                return false;
            }
            _chan.transferred = true;
            _chan2.transferred = true;
            _chan2.ResetAll(_chan.unique_call_id, _chan.call_dir, _pbx, extn);
            _chan2.link_exten = extn;
            if (extn != null && extn.RingTimeoutSec >= 0)
            {
                _pbx.SetExtenCallingState(extn, _env, SIPPBXState.OfferingCall);
            }
            _op_call_transfer = new GTOpCallTransfer(this, _env, _trans_chan, _trans_chan.DTMFBuf, 
                _chan2, callee, caller, extn != null ? extn.RingTimeoutSec : 0, acct);
            _op_call_transfer.disc_trans_chan = false;
            _op_call_transfer.monitor_chan = _chan;
            // The call limit is handed to the transfer op too, so the outbound leg can see the
            // same limit.
            _op_call_transfer._cl = _cl;
            _op_call_transfer.perform();
            return true;
        }//end 
        public void originalCallerDisconnected(SIPPBXChan achan)
        {
            List<string> playList = new List<string>();
            playList.Add(_pbx.pbx_dir + @"\audio\" + "Original-caller-has-already-disconnected.wav");
            _audio_orig_caller_failed = new GTOpAudioPlay(this, _env, achan, achan.DTMFBuf,
                playList, new List<string>(), 0, "", (int)GTAPI_STATUS.GTAPI_AUDIO_INPUT_TYPE.GTAPI_AUDIO_INPUT_TYPE_DTMF);
            _audio_orig_caller_failed.perform();
        }
        public void transFailed(SIPPBXChan monitor_chan)
        {
            List<string> playList = new List<string>();
            playList.Add(_pbx.pbx_dir + @"\audio\" + "Call-transfer-failed.wav");
            _audio_trans_failed = new GTOpAudioPlay(this, _env, _trans_chan, _trans_chan.DTMFBuf,
                playList, new List<string>(), 0, "", (int)GTAPI_STATUS.GTAPI_AUDIO_INPUT_TYPE.GTAPI_AUDIO_INPUT_TYPE_DTMF);
            _audio_trans_failed.monitor_chan = monitor_chan;
            _audio_trans_failed.perform();
        }
        /// <summary>
        /// The null check lets done() stop music on hold without forwarding when there is no target
        /// extension.
        /// </summary>
        public void toVMB(SIPPBXExten extn)
        {
            _env.Send_StopAudioEx(_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
            if (_env.IsChanConnected(_chan.index) && extn != null)
            {
                SIPPBXWinUtil.DoCallForwardingForExtension(_pbx, _env, _chan, extn);
            }
        }
    }

    /// <summary>
    /// Trunk step that waits until both _pbxChan and _chan2 report idle, then completes with
    /// success. Each channel has a timer that forces a disconnect if it is still not idle when the
    /// timer fires.
    /// </summary>
    public class GTOpCallTransConsultTrunkCallRelease : GTOpAsync
    {
        public SIPPBXChan _chan2;
        /// <summary>
        /// Set once per channel by On_RecvIdle; the flags make repeated idle events do nothing and
        /// show when both legs are free.
        /// </summary>
        public bool pbxChanIdle;
        public bool pbxChan2Idle;

        public GTOpCallTransConsultTrunkCallRelease(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr, SIPPBXChan chan2)
            : base(ac, env, pbx_chan, dtmfStr)
        {
            _chan2 = chan2;
            pbxChanIdle = false;
            pbxChan2Idle = false;
        }
        public override void beginOp()
        {
            base.beginOp();
            LogoutText((int)GTAPI_STATUS.GTAPI_TRACE_LEVEL.GTAPI_TRACE_LEVEL_DETAIL,
            "Start perform asyncronized step - GTOpCallTransConsultTrunkCallRelease!");
            // One timer per channel, both started with the value 6000, so a leg that never goes
            // idle is hung up by On_Timer.
            _env.StartTimer(_pbxChan.index, 6000);
            _env.StartTimer(_chan2.index, 6000);
        }

        /// <summary>
        /// The first idle event for a channel stops its timer. If the other channel is already idle
        /// the step succeeds; if not, that other channel's async_op_compound is pointed at this
        /// step's compound.
        /// </summary>
        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);

            if (ch == _pbxChan.index)
            {
                if (!pbxChanIdle)
                {
                    pbxChanIdle = true;
                    _env.StopTimer(ch);
                    if (pbxChan2Idle)
                    {
                        fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                        return;
                    }
                    else
                    {
                        _chan2.async_op_compound = _async_compund;
                        return;
                    }
                }
            }
            else
            {
                if (ch == _chan2.index)
                {
                    if (!pbxChan2Idle)
                    {
                        pbxChan2Idle = true;
                        _env.StopTimer(ch);
                        if (pbxChanIdle)
                        {
                            fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                            return;
                        }
                        else
                        {
                            _pbxChan.async_op_compound = _async_compund;
                            return;
                        }
                    }
                }//end if
            }//end if
        }//end On_RecvIdle
        /// <summary>
        /// A timer firing for a channel that is still not idle hangs that channel up. Timers for
        /// channels already idle, or for unrelated channels, are ignored.
        /// </summary>
        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);

            if (ch == _pbxChan.index)
            {
                if (!pbxChanIdle)
                {
                    _env.DisconnectCall(ch, 0, "", "PBX: On_Timer of OpCallTransTrunkCallRelease");
                    return;
                }
            }
            else
            {
                if (ch == _chan2.index)
                {
                    if (!pbxChan2Idle)
                    {
                        _env.DisconnectCall(ch, 0, "", "PBX: On_Timer of OpCallTransTrunkCallRelease 1");
                        return;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Trunk step that puts _pbxChan on hold and succeeds once the hold is confirmed.
    /// pbxChan2Holded starts as true, so only the _pbxChan confirmation is waited for.
    /// </summary>
    public class GTOpCallTransConsultTrunkCallHold : GTOpAsync
    {
        public SIPPBXChan _chan2;
        public bool pbxChanHolded;
        public bool pbxChan2Holded;

        public GTOpCallTransConsultTrunkCallHold(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr, SIPPBXChan chan2)
            : base(ac, env, pbx_chan, dtmfStr)
        {
            _chan2 = chan2;
            pbxChanHolded = false;
            pbxChan2Holded = true;
        }
        public override void beginOp()
        {
            base.beginOp();
            LogoutText((int)GTAPI_STATUS.GTAPI_TRACE_LEVEL.GTAPI_TRACE_LEVEL_DETAIL,
                "Start perform asyncronized step - GTOpCallTransConsultTrunkCallHold!");
            getEnv().Send_Hold(_pbxChan.index);
        }
        /// <summary>
        /// Once the step has been performed and is not yet done, an abort sends hold again to each
        /// channel whose flag is set, _chan2 included since its flag starts true, and then
        /// completes with ABORTED. An abort before any perform just completes with ABORTED.
        /// </summary>
        public override void abort()
        {
            base.abort();
            if (!_bAborting && !isDone() && getPerformCount() > 0)
            {
                _bAborting = true;
                getEnv().LOG_Trace((int)GTAPI_STATUS.GTAPI_TRACE_LEVEL.GTAPI_TRACE_LEVEL_DETAIL,
                    "Aborting transfer in GTOpCallTransConsultTrunkCallHold::abort");
                if(pbxChanHolded )
                {
                    getEnv().Send_Hold(_pbxChan.index);
                }
                if (pbxChan2Holded)
                {
                    getEnv().Send_Hold(_chan2.index);
                }
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
            else
                if (!_bAborting && getPerformCount() == 0)
                {
                    fireDone(ResultCode.OP_RESULT_ABORTED, 0);
                }
        }
        /// <summary>
        /// Only events on _pbxChan count. hold_on equal to 1 marks it held and can complete the
        /// step; any other value ends the step with OP_RESULT_ERROR.
        /// </summary>
        public override void On_RecvHolding(int ch, int hold_on)
        {
            base.On_RecvHolding(ch, hold_on);
            if (ch == _pbxChan.index)
            {
                if (hold_on == 1)
                {
                    pbxChanHolded = true;
                    if (pbxChanHolded && pbxChan2Holded)
                    {
                        fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                        return;
                    }
                }
                else
                {
                    fireDone(ResultCode.OP_RESULT_ERROR, 0);
                    return; 
                }
            }
        }
    }
}
