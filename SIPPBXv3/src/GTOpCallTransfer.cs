/*
 * Joins an existing PBX channel (the main leg returned by getPBXChan) to a second channel,
 * trans_chan, by placing a call on it, then follows channel events until the pair is finished or
 * handed to another operation. beginOp links the two legs and dials; ringing and session progress
 * arm a ring timer that On_Timer uses to give up; On_RecvConnected records and joins the audio;
 * On_RecvIdle decides between finishing, redirecting and handing off. While the call is up, DTMF
 * sequences and transfer requests from either leg can pass the channels to park, transfer,
 * dialplan or bridge operations. The transfering_* fields carry one pending transfer across
 * On_RecvTransfering, On_RecvDialing, On_RecvConnected and On_RecvIdle. _pbxChan and trans_chan
 * can be replaced midway, so later handlers act on the new pair.
 */
using System;
using System.Windows.Forms;

namespace SIPPBXv3
{
    public class GTOpCallTransfer : GTOpAsync
    {
        /// <summary>
        /// Passed to MakeOutboundCall or MakeExtensionCall in beginOp; callee_num is overwritten
        /// with the target taken from a 300/301/302/305 answer before the call is placed again.
        /// </summary>
        public string caller_num;
        public string callee_num;
        /// <summary>
        /// When non-null, beginOp places an outbound call through this account; when null it places
        /// an extension call to trans_chan.link_exten. A redirect sets it to null, so the repeated
        /// call takes the extension branch.
        /// </summary>
        public SIPPBXv3.SIPAccount sip_acct;

        /// <summary>
        /// Second leg of the pair. It is replaced by the newly connected channel when a transfer
        /// completes, so it cannot be assumed to be the channel passed to the constructor.
        /// </summary>
        public SIPPBXv3.SIPPBXChan trans_chan;
        /// <summary>
        /// Ring time in seconds. A negative value makes beginOp abort at once; a positive value
        /// arms a timer of ring_seconds * 1000 ms on session progress and on each ringing event;
        /// zero arms no timer.
        /// </summary>
        public int ring_seconds;
        /// <summary>
        /// Set once both legs are answered and joined. It selects which half of On_RecvIdle runs
        /// and stops On_RecvError from ending the operation.
        /// </summary>
        public bool trans_succeed;
        /// <summary>
        /// True while the PBX itself is giving ringback to the main leg, either by session progress
        /// with a tone or by playing audio. Each place that ends ringing checks it to decide
        /// whether to send Send_StopAudioEx.
        /// </summary>
        public bool played_ringback_tone;
        /// <summary>
        /// Set when the called leg goes idle while ringback is playing. The failure is then
        /// reported from On_RecvAudioPlayDone instead of right away.
        /// </summary>
        public bool wait_for_ringback_tone_done;

        /// <summary>
        /// Channel that sent a pending transfer request, or the outbound channel later seized to
        /// reach its target; -1 means no transfer is pending.
        /// </summary>
        public int transfering_chan_index;
        /// <summary>
        /// When the target connects, this channel becomes the new main leg.
        /// </summary>
        public SIPPBXv3.SIPPBXChan transfering_wait_chan;//  transfering target's wait channel
        /// <summary>
        /// Set on the first idle event of the transfering channel, so a second idle event on it
        /// goes straight to the voicemail or disconnect path.
        /// </summary>
        public bool transfering_chan_got_idle_evt;
        /// <summary>
        /// Address from the transfer request. On_RecvIdle looks it up as a local extension.
        /// </summary>
        public string transfering_addr;
        /// <summary>
        /// A non-empty value marks a consult transfer; an empty one marks a blind transfer.
        /// </summary>
        public string transfering_replaces_callid;
        /// <summary>
        /// Channel linked to the channel whose call ID matched the replaces call ID. It is the leg
        /// that will be joined to the waiting channel.
        /// </summary>
        public SIPPBXv3.SIPPBXChan transfering_replaces_chan;

        /// <summary>
        /// Decide whether the other leg is disconnected when one leg goes idle. By default the
        /// called leg is dropped when the main leg ends, and the main leg is kept when the called
        /// leg ends.
        /// </summary>
        public bool disc_trans_chan;
        public bool disc_main_chan;

        /// <summary>
        /// When set, its idle event before success tears down both legs and ends the operation as
        /// aborted. This code only ever sets it to null.
        /// </summary>
        public SIPPBXv3.SIPPBXChan monitor_chan;
        /// <summary>
        /// Code and description of the last idle event before success. The redirect check reads the
        /// code for a 3xx value and the description for the new target.
        /// </summary>
        public int disc_code;
        public string disc_desc;

        /// <summary>
        /// Call limit. When non-null, the legs are joined with Send_DuplexConnect instead of
        /// Send_RTPDuplexConnect, and a timer on the main leg drives the warning sounds and the
        /// final disconnect.
        /// </summary>
        public SIPPBXv3.CallLimit _cl;

        /// <summary>
        /// callConnectedTime is the base for the elapsed time that On_Timer compares with the call
        /// limit. Both values are reset to now on each connect.
        /// </summary>
        public DateTime callConnectedTime, callDisconnectedTime;

        /// <summary>
        /// Passed as the recording file name for the main leg in the ordinary answer paths;
        /// transfer paths pass an empty name instead.
        /// </summary>
        public string audio_recording_fn;

        /// <summary>
        /// The account is copied onto trans_chan.sip_acct so the new leg carries it. All transfer
        /// state starts empty with index -1, and both times start at construction so elapsed-time
        /// checks have a base before any connect.
        /// </summary>
        public GTOpCallTransfer(GTOpAsyncCompound ac, SIPPBXv3.GTSIPPBXEnv env, SIPPBXv3.SIPPBXChan pbx_chan, string dtmfStr,//  from active channel
            SIPPBXv3.SIPPBXChan transChan, string callee, string caller, int ringSeconds, SIPPBXv3.SIPAccount acct) : base(ac, env, pbx_chan, dtmfStr)
        {
            callee_num = callee;
            caller_num = caller;
            sip_acct = acct;
            trans_chan = transChan;
            trans_chan.sip_acct = acct;
            ring_seconds = ringSeconds;
            trans_succeed = false;
            played_ringback_tone = false;
            wait_for_ringback_tone_done = false;
            transfering_chan_index = (-1);
            transfering_wait_chan = null;
            transfering_chan_got_idle_evt = false;
            transfering_addr = "";
            transfering_replaces_callid = "";
            transfering_replaces_chan = null;
            disc_trans_chan = true;
            disc_main_chan = false;
            monitor_chan = null;
            disc_code = 0;
            disc_desc = "";

            audio_recording_fn = "";

            _cl = null;

            callConnectedTime = callDisconnectedTime = DateTime.Now;
        }

        public override void beginOp()
        {
            // The base step runs first. Any abort below then goes through the overridden abort
            // with the perform count the base step has set.
            base.beginOp();
            LogoutText(4, "Start perform asyncronized step - GTOpCallTransfer!");

            // A negative ring time means the call should not ring here. The hardware code is set
            // to 1 and the operation is aborted before any call is placed.
            if (ring_seconds < 0)
            {
                LogoutText(4, "Ring seconds < 0. Always forward! Aborting GTOpCallTransfer ......");
                setHwCode(1);
                abort();
                return;
            }

            // The cross links let later handlers and other operations find each leg's partner.
            // They must be in place before the call starts, because events for trans_chan can
            // arrive at once.
            getPBXChan().link_chan = trans_chan;
            trans_chan.link_chan = getPBXChan();

            // Clears digit buffers left from earlier calls, so old digits cannot combine with new
            // ones into a service or transfer code in On_RecvDTMFKeyUp.
            getPBXChan().link_dtmf = "";
            trans_chan.link_dtmf = "";

            SIPPBXWinUtil.SetChanAudioCodec(trans_chan.link_exten, _env, _env.pbx, trans_chan, getPBXChan());

            if (sip_acct != null)
            {
                // The P-Asserted-Identity of the main leg is copied to the new leg only when the
                // setting is on and the value is not empty.
                if (_env.pbx.sip_set.bForwardPAssertedIdentity)
                {
                    string pai = getEnv().GetPAssertedIdentity(getPBXChan().index);
                    if (pai.Length > 0)
                        getEnv().SetPAssertedIdentity(trans_chan.index, pai);
                }

                // Proxy connect is only used between two extensions with doExtenProxy enabled. It
                // is sent before the call is placed, as in the extension branch below.
                if (_env.pbx.sip_set.doExtenProxy && getPBXChan().link_exten != null && trans_chan.link_exten != null)
                {
                    getEnv().Send_ProxyConnect(getPBXChan().index, trans_chan.index);
                }

                getEnv().pbx.MakeOutboundCall(getEnv(), trans_chan.index, callee_num, caller_num, sip_acct);
            }
            else
            {
                if (_env.pbx.sip_set.doExtenProxy && getPBXChan().link_exten != null && trans_chan.link_exten != null)
                    getEnv().Send_ProxyConnect(getPBXChan().index, trans_chan.index);
                getEnv().pbx.MakeExtensionCall(getEnv(), trans_chan.index, callee_num, caller_num, trans_chan.link_exten);
            }

            // Exten proxy , duplex connection not needed
            if (!_env.pbx.sip_set.doExtenProxy || getPBXChan().link_exten == null || trans_chan.link_exten == null)
            {
                // The RTP duplex connection is chosen only when RTP relay is enabled and there is
                // no call limit; otherwise a plain duplex connection is used.
                if (_env.pbx.sip_set.doRTPRelay && _cl == null)
                    getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                else
                    getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
            }
        }

        /// <summary>
        /// Ends the transfer early. The _bAborting flag makes later calls do nothing, which matters
        /// because DisconnectCall below leads to an idle event whose handler may call abort again.
        /// </summary>
        public override void abort()
        {
            base.abort();

            // Work has started and is not finished: stop any ringback, hang up the called leg and
            // report the operation as aborted.
            if (!_bAborting && !isDone() && getPerformCount() > 0)
            {
                _bAborting = true;
                getEnv().LOG_Trace(4, "Aborting transfer in GTOpCallTransfer::abort");
                if (played_ringback_tone)
                    getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: aborting in CallTransfer");
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
            else if (!_bAborting && getPerformCount() == 0)
            {
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
        }

        /// <summary>
        /// Handles three connect events: the target of a pending transfer, the called leg, and the
        /// main leg answering after the PBX sent Send_Answer. Each path links, records and joins
        /// the pair, then re-enables DTMF for extension legs.
        /// </summary>
        public override void On_RecvConnected(int ch)
        {
            // test connection after blind transfering 
            base.On_RecvConnected(ch);
            // The target of a pending transfer answered. The waiting channel becomes the main leg
            // and the answering channel becomes trans_chan, so all later events apply to the new
            // pair.
            if (transfering_chan_index >= 0 && ch == transfering_chan_index)
            {
                // Stops the ring timer so On_Timer cannot treat the answered leg as a ring
                // timeout.
                getEnv().StopTimer(ch);
                if (played_ringback_tone)
                {
                    getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                }

                _pbxChan = transfering_wait_chan;
                trans_chan = _env.pbx.chan_list[transfering_chan_index];
                getPBXChan().link_chan = trans_chan;
                trans_chan.link_chan = getPBXChan();

                // Both legs are asked to record against each other. The audio is joined here only
                // when neither Record call returns true.
                bool bR1 = getPBXChan().Record(getEnv(), trans_chan, "");
                bool bR2 = trans_chan.Record(getEnv(), getPBXChan(), "");

                if (!bR1 && !bR2)
                {
                    // The RTP duplex connection needs matching codecs on both legs, RTP relay on
                    // and no call limit; otherwise the legs go through Send_DuplexConnect.
                    if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index) && _env.pbx.sip_set.doRTPRelay && _cl == null)
                        getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                    else
                        getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);

                }

                // Stops any prompt or hold audio still playing to the waiting leg, whether or not
                // ringback was flagged.
                getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                // Extension legs get an empty digit buffer and DTMF detection switched on again,
                // so the new pair can use park and transfer codes.
                if (getPBXChan().link_exten != null)
                {
                    getPBXChan().link_dtmf = "";
                    getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                }
                if (trans_chan.link_exten != null)
                {
                    trans_chan.link_dtmf = "";
                    getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                }

                // The transfer is settled: all pending transfer state is cleared, and both times
                // restart because the new pair is connected now.
                transfering_chan_index = (-1);
                transfering_wait_chan = null;
                transfering_chan_got_idle_evt = false;
                transfering_addr = "";
                transfering_replaces_callid = "";
                transfering_replaces_chan = null;
                callConnectedTime = callDisconnectedTime = DateTime.Now;
            }
            else if (ch == trans_chan.index)
            {
                getEnv().StopTimer(ch);
                if (played_ringback_tone)
                {
                    getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                }

                // If the main leg is already connected, the pair can be joined now. Otherwise the
                // main leg is answered first, and the join happens in the main-leg branch below
                // when its own connect event arrives.
                if (getEnv().IsChanConnected(getPBXChan().index))
                {
                    bool bR1 = getPBXChan().Record(getEnv(), trans_chan, audio_recording_fn);
                    bool bR2 = trans_chan.Record(getEnv(), getPBXChan(), "");

                    if (!bR1 && !bR2)
                    {
                        if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index) && _env.pbx.sip_set.doRTPRelay && _cl == null)
                            getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                        else
                            getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                    }
                    // From here on, idle events are handled as a finished call and errors no
                    // longer end the operation.
                    trans_succeed = true;
                    if (getPBXChan().link_exten != null)
                    {
                        getPBXChan().link_dtmf = "";
                        getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                    }
                    if (trans_chan.link_exten != null)
                    {
                        trans_chan.link_dtmf = "";
                        getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                    }
                    // Worked example: with Seconds = 120 the warning sound plays now and the timer
                    // fires at 120000 ms. On_Timer then sees about 120 s elapsed, which is at
                    // least 117, and disconnects. With Seconds = 600 the timer is first set to
                    // (600 - 180) * 1000 = 420000 ms. At 420 s the elapsed time is below 597, so
                    // the sound plays and a 180 s timer starts. At 600 s the call is disconnected.
                    if (_cl != null)
                    {
                        // start limit timer when peer answered
                        if (_cl.Seconds > 0 && _cl.Seconds <= 180)
                        {
                            _env.pbx.playCallLimitSound(_env, getPBXChan().index, trans_chan.index);
                            _env.StartTimer(getPBXChan().index, Convert.ToUInt32(_cl.Seconds * 1000));
                        }
                        else if (_cl.Seconds > 180)
                        {
                            _env.StartTimer(getPBXChan().index, Convert.ToUInt32((_cl.Seconds - 180) * 1000));
                        }
                    }
                }
                else
                {
                    // The codec is set from the main leg's extension before answering, so the
                    // answered main leg and trans_chan are set up against each other.
                    SIPPBXWinUtil.SetChanAudioCodec(_pbxChan.link_exten, _env, _env.pbx, _pbxChan, trans_chan);
                    // for call limit. always answer the incoming call
                    _env.Send_Answer(_pbxChan.index);
                }
                callConnectedTime = callDisconnectedTime = DateTime.Now;
            }
            else if (ch == _pbxChan.index)
            {
                getEnv().StopTimer(ch);

                // The recording file name is passed here because this path completes an ordinary
                // call rather than a transfer.
                bool bR1 = getPBXChan().Record(getEnv(), trans_chan, audio_recording_fn);
                bool bR2 = trans_chan.Record(getEnv(), getPBXChan(), "");

                if (!bR1 && !bR2)
                {
                    if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index) && _env.pbx.sip_set.doRTPRelay && _cl == null)
                        getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                    else
                        getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                }
                trans_succeed = true;
                if (getPBXChan().link_exten != null)
                {
                    getPBXChan().link_dtmf = "";
                    getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                }
                if (trans_chan.link_exten != null)
                {
                    trans_chan.link_dtmf = "";
                    getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                }

                if (_cl != null)
                {
                    if (_cl.Seconds > 0 && _cl.Seconds <= 180)
                    {
                        _env.pbx.playCallLimitSound(_env, getPBXChan().index, trans_chan.index);
                        _env.StartTimer(getPBXChan().index, Convert.ToUInt32(_cl.Seconds * 1000));
                    }
                    else if (_cl.Seconds > 180)
                    {
                        _env.StartTimer(getPBXChan().index, Convert.ToUInt32((_cl.Seconds - 180) * 1000));
                    }
                }
                callConnectedTime = callDisconnectedTime = DateTime.Now;
            }
        }

        /// <summary>
        /// The checks run in a fixed order: the monitor channel, then a pending transfer channel,
        /// then the finished-call case, then the failed-call case. Each earlier branch returns or
        /// excludes the later ones.
        /// </summary>
        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);
            // Monitor Channel
            if (monitor_chan != null && monitor_chan.index == ch)
            {
                // Cleared first, so a second idle event for the same channel cannot tear the pair
                // down twice.
                monitor_chan = null;
                if (!trans_succeed)
                {
                    if (played_ringback_tone)
                    {
                        getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                    }
                    getEnv().DisconnectCall(getPBXChan().index, code, desc, "PBX: call transfer failed in On_RecvIdle of CallTransfer");
                    getEnv().DisconnectCall(trans_chan.index, code, desc, "PBX: call transfer failed in On_RecvIdle of CallTransfer");
                    fireDone(ResultCode.OP_RESULT_ABORTED, 0);
                }
                return;
            }

            // transfering target destroyed
            if (transfering_chan_index >= 0 && ch == transfering_chan_index)
            {
                getEnv().StopTimer(ch);
                // Consult transfer whose replaced leg was found in On_RecvTransfering.
                if (transfering_replaces_callid.Length > 0 && transfering_replaces_chan != null)
                {
                    // If the replaced leg is connected, the waiting channel and that leg become
                    // the new pair and are joined at once, as in the transfer branch of
                    // On_RecvConnected.
                    if (getEnv().IsChanConnected(transfering_replaces_chan.index))
                    {
                        _pbxChan = transfering_wait_chan;
                        trans_chan = transfering_replaces_chan;
                        getPBXChan().link_chan = trans_chan;
                        trans_chan.link_chan = getPBXChan();

                        bool bR1 = getPBXChan().Record(getEnv(), trans_chan, "");
                        bool bR2 = trans_chan.Record(getEnv(), getPBXChan(), "");

                        if (!bR1 && !bR2)
                        {
                            if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index) && _env.pbx.sip_set.doRTPRelay && _cl == null)
                                getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                            else
                                getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                        }
                        getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                        if (getPBXChan().link_exten != null)
                        {
                            getPBXChan().link_dtmf = "";
                            getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                        }
                        if (trans_chan.link_exten != null)
                        {
                            trans_chan.link_dtmf = "";
                            getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                        }
                        transfering_chan_index = (-1);
                        transfering_wait_chan = null;
                        transfering_chan_got_idle_evt = false;
                        transfering_addr = "";
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;
                    }
                    else
                    {
                        // If the replaced leg is not connected yet, it becomes the pending
                        // transfer channel and its idle flag is preset. Its later connect then
                        // joins it through On_RecvConnected, and a later idle goes to the
                        // voicemail path.
                        trans_chan = transfering_replaces_chan;
                        transfering_chan_index = trans_chan.index;
                        transfering_wait_chan = _pbxChan;
                        transfering_chan_got_idle_evt = true;
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;

                        if (_env.pbx.sip_set.doRTPRelay && _cl == null)
                            _env.Send_RTPDuplexConnect(_pbxChan.index, trans_chan.index);
                        else
                            _env.Send_DuplexConnect(_pbxChan.index, trans_chan.index);
                    }
                    return;
                }

                // transfer to a extension
                SIPPBXv3.SIPPBXExten dest = getEnv().pbx.getExtensionBySIPAddr(transfering_addr);
                if (dest == null)
                {
                    string DestNotInPBX = "GTOpCallTransfer => Transfering to address " + transfering_addr + " is not an extension of local PBX! Call Transfering Failed!";
                    LogoutText(3, DestNotInPBX);

                    getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: " + DestNotInPBX);

                    fireDone(ResultCode.OP_RESULT_SUCCESS, 0);

                    transfering_chan_index = (-1);
                    transfering_wait_chan = null;
                    transfering_chan_got_idle_evt = false;
                    transfering_addr = "";
                    transfering_replaces_callid = "";
                    transfering_replaces_chan = null;
                    return;
                }

                SIPPBXv3.VoiceMailBox vmb = dest.vmb;

                // On the first idle of this channel, the target is called in one of two ways. A
                // waiting channel with no compound operation starts a GTOpDialExten of its own.
                // Otherwise an outbound channel is seized and driven from here.
                if (!transfering_chan_got_idle_evt)
                {
                    GTAPIASM.GTAPIChan call_info = getEnv().GetChannel(transfering_wait_chan.index);
                    transfering_chan_got_idle_evt = true;
                    //call dest
                    if (transfering_wait_chan.async_op_compound == null)
                    {
                        // Blind transfering, wait chan. do dial and get response!
                        getEnv().Send_StopAudioEx(transfering_wait_chan.index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                        transfering_wait_chan.async_op_compound = new GTOpDialExten(getEnv().pbx, getEnv(), transfering_wait_chan, null, dest);
                        transfering_wait_chan.async_op_compound.start();
                    }
                    else
                    {// Consult transfering, need to setup call
                        // The seized channel replaces transfering_chan_index. Its dialing, connect
                        // and idle events therefore match the pending transfer in On_RecvDialing,
                        // On_RecvConnected and the branch above.
                        SIPPBXChan selected_chan = _env.pbx.SeizeChannelForOutbound(getEnv(), transfering_chan_index);
                        if (selected_chan != null)
                        {
                            transfering_chan_index = selected_chan.index;
                            // The new channel takes over the waiting channel's call ID and
                            // direction and is linked both ways with it.
                            selected_chan.ResetAll(transfering_wait_chan.unique_call_id, transfering_wait_chan.call_dir, getEnv().pbx, dest);
                            selected_chan.link_exten = dest;
                            selected_chan.link_chan = transfering_wait_chan;
                            transfering_wait_chan.link_chan = selected_chan;
                        }
                        else
                        {
                            // not good. no available channel found!
                            string NoChannelAvailable = "GTOpCallTransfer => Transfering to address " + transfering_addr + " Failed because there is no free channel to call out!";
                            LogoutText(3, NoChannelAvailable);
                            getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: " + NoChannelAvailable);

                            fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                            transfering_chan_index = (-1);
                            transfering_wait_chan = null;
                            transfering_chan_got_idle_evt = false;
                            transfering_addr = "";
                            transfering_replaces_callid = "";
                            transfering_replaces_chan = null;
                            return;
                        }

                        string strCallerID = SIPPBXWinUtil.BuildCallerID(call_info, "");
                        // If the target extension is registered, it is marked as being offered a
                        // call, dialed with caller and callee IDs built from the waiting channel,
                        // and joined to the waiting channel. The transfer state stays pending
                        // until the target answers or goes idle.
                        if (dest.IsRegistered() && selected_chan != null)
                        {
                            string sCalleeID = SIPPBXWinUtil.BuildCalleeID(call_info, dest, getEnv().pbx.chan_list[transfering_wait_chan.index]);
                            SIPPBXWinUtil.SetChanAudioCodec(dest, _env, _env.pbx, _env.pbx.chan_list[transfering_chan_index], transfering_wait_chan);

                            getEnv().pbx.SetExtenCallingState(dest, getEnv(), SIPPBXState.OfferingCall);
                            getEnv().pbx.MakeExtensionCall(getEnv(), transfering_chan_index, sCalleeID, strCallerID, dest);

                            if (_env.pbx.sip_set.doRTPRelay && _cl == null)
                                getEnv().Send_RTPDuplexConnect(transfering_wait_chan.index, transfering_chan_index);
                            else
                                getEnv().Send_DuplexConnect(transfering_wait_chan.index, transfering_chan_index);
                        }
                        else
                        {
                            // If the target is unregistered, the waiting caller goes to the
                            // extension's voicemail when it has one; otherwise the caller is hung
                            // up and the operation reports success.
                            if (vmb != null)
                            {
                                transfering_wait_chan.async_op_compound = new GTOpVMB(getEnv().pbx, getEnv(), transfering_wait_chan, vmb);
                                transfering_wait_chan.async_op_compound.start();
                            }
                            else
                            {
                                getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: On_RecvIdle of CallTransfer VMB is null");
                                fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                            }

                            transfering_chan_index = (-1);
                            transfering_wait_chan = null;
                            transfering_chan_got_idle_evt = false;
                            transfering_addr = "";
                            transfering_replaces_callid = "";
                            transfering_replaces_chan = null;
                        }
                    }//else
                }//!transfering_chan_got_idle_evt
                else
                {
                    if (vmb != null)
                    {
                        transfering_wait_chan.async_op_compound = new GTOpVMB(getEnv().pbx, getEnv(), transfering_wait_chan, vmb);
                        transfering_wait_chan.async_op_compound.start();
                    }
                    else
                    {
                        getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: On_RecvIdle of CallTransfer VMB is null 1");
                        fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                    }

                    transfering_chan_index = (-1);
                    transfering_wait_chan = null;
                    transfering_chan_got_idle_evt = false;
                    transfering_addr = "";
                    transfering_replaces_callid = "";
                    transfering_replaces_chan = null;
                }
            }
            else if (trans_succeed)
            {
                // After success, the called leg ended. If the main leg is sitting in a parking
                // slot, a park operation takes it over and this operation finishes.
                if (ch == trans_chan.index)
                {
                    callDisconnectedTime = DateTime.Now;
                    getEnv().StopTimer(ch);
                    SIPPBXv3.SIPPBXParkingSlot park_slot = getEnv().pbx.IsPBXChanInParkingSlot(getPBXChan());
                    if (park_slot != null)
                    {
                        getPBXChan().async_op_compound = new GTOpCallPark(_env.pbx, _env, _pbxChan, park_slot);
                        getPBXChan().async_op_compound.start();
                        fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                    }
                    else if (disc_main_chan && getEnv().IsChanConnected(getPBXChan().index))
                    {
                        getEnv().DisconnectCall(getPBXChan().index, 0, "", "PBX: transfer call succeed in On_RecvIdle of CallTransfer");
                    }
                    else
                    {
                        fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                    }
                }
                else if (ch == getPBXChan().index)
                {
                    callDisconnectedTime = DateTime.Now;
                    getEnv().StopTimer(ch);
                    SIPPBXv3.SIPPBXParkingSlot park_slot = getEnv().pbx.IsPBXChanInParkingSlot(trans_chan);
                    if (park_slot != null)
                    {
                        trans_chan.async_op_compound = new GTOpCallPark(_env.pbx, _env, trans_chan, park_slot);
                        trans_chan.async_op_compound.start();
                        fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                    }
                    else
                    {
                        if (disc_trans_chan && getEnv().IsChanConnected(trans_chan.index))
                        {
                            getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: transfer call succeed in On_RecvIdle of CallTransfer");
                        }
                        fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                    }
                }
            }
            else// trans_succeed==false
            {
                // The idle code and description are kept for the redirect check below.
                disc_code = code;
                disc_desc = desc;

                // The called leg failed before success. The branches are tried in order: drop the
                // main leg, report an abort started earlier, wait for ringback to stop, follow a
                // redirect, or report an error.
                if (ch == trans_chan.index)
                {
                    getEnv().StopTimer(ch);

                    if (disc_main_chan && getEnv().IsChanConnected(getPBXChan().index))
                    {
                        getEnv().DisconnectCall(getPBXChan().index, code, desc, "PBX: transfer call succeed in On_RecvIdle of CallTransfer");
                    }
                    else if (_bAborting)
                    {
                        fireDone(ResultCode.OP_RESULT_ABORTED, 0);
                    }
                    else if (played_ringback_tone)
                    {
                        getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                        wait_for_ringback_tone_done = true;
                    }
                    else if (disc_code == 300 ||
                        disc_code == 301 ||
                        disc_code == 302 ||
                        disc_code == 305)
                    {
                        int pos = disc_desc.IndexOf("<sip:");
                        if (pos > 0)
                        {
                            // redirect
                            trans_chan.link_exten = null;
                            trans_chan.sip_acct = sip_acct = null;
                            callee_num = disc_desc.Substring(pos);

                            {
                                trans_succeed = false;
                                played_ringback_tone = false;
                                wait_for_ringback_tone_done = false;
                                transfering_chan_index = (-1);
                                transfering_wait_chan = null;
                                transfering_chan_got_idle_evt = false;
                                transfering_addr = "";
                                transfering_replaces_callid = "";
                                transfering_replaces_chan = null;
                                disc_trans_chan = true;
                                disc_main_chan = false;
                                monitor_chan = null;
                                disc_code = 0;
                                disc_desc = "";

                                callConnectedTime = callDisconnectedTime = DateTime.Now;
                            }

                            beginOp();
                        }
                        else
                            fireDone(ResultCode.OP_RESULT_ERROR, disc_code);
                    }
                    else
                    {
                        fireDone(ResultCode.OP_RESULT_ERROR, getEnv().GetChanLastMsgCode(ch));
                    }
                }
                else if (ch == getPBXChan().index)
                {
                    // Abort
                    if (getEnv().IsChanConnected(trans_chan.index))
                        getEnv().DisconnectCall(trans_chan.index, code, desc, "PBX: transfer call failed in On_RecvIdle of CallTransfer");

                    getEnv().StopTimer(ch);
                    abort();
                }
            }
        }

        /// <summary>
        /// Completes the failure deferred when the called leg went idle during ringback. It only
        /// fires when both flags are set.
        /// </summary>
        public override void On_RecvAudioPlayDone(int ch, int doneReason, string dtmfBuffer)
        {
            base.On_RecvAudioPlayDone(ch, doneReason, dtmfBuffer);
            if (played_ringback_tone && wait_for_ringback_tone_done)
            {
                fireDone(ResultCode.OP_RESULT_ERROR, getEnv().GetChanLastMsgCode(ch));
            }
        }

        /// <summary>
        /// Early media from the called leg arms the ring timeout. For example, ring_seconds = 30
        /// gives a 30000 ms timer on trans_chan.
        /// </summary>
        public override void On_RecvSessionProgress(int ch)
        {
            base.On_RecvSessionProgress(ch);
            if (ch == trans_chan.index && ring_seconds > 0)
            {
                getEnv().StartTimer(ch, Convert.ToUInt32(ring_seconds) * 1000);
            }
        }

        /// <summary>
        /// The timer is re-armed on every ringing event, so the timeout counts from the latest
        /// ringing.
        /// </summary>
        public override void On_RecvRinging(int ch)
        {
            base.On_RecvRinging(ch);
            if (ch == trans_chan.index)
            {
                // While the main leg is unanswered, ringback reaches the caller by signalling. It
                // is sent as session progress with the PBX tone only for a non-extension main leg
                // with the setting on; otherwise a ring indication is sent.
                if (!getEnv().IsChanConnected(getPBXChan().index))
                {
                    if (getPBXChan().link_exten == null && _env.pbx.pbx_sys_set.bPlayRingbackTone)
                    {
                        getEnv().Send_SessionProgress(getPBXChan().index, _env.pbx.pbx_ringback_tone);
                        played_ringback_tone = true;
                    }
                    else
                    {
                        getEnv().Send_Ring(getPBXChan().index);
                        played_ringback_tone = false;
                    }
                }
                else
                {
                    // With the main leg already connected, the tone is played as audio. Under RTP
                    // relay the legs are first reconnected through Send_DuplexConnect.
                    if (_env.pbx.sip_set.doRTPRelay && _cl == null)
                    {
                        getEnv().Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);
                        getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                    }
                    getEnv().Send_PlayAudio(getPBXChan().index, getEnv().pbx.pbx_ringback_tone, 0, "",0, 0);
                    played_ringback_tone = true;
                }
                if (ring_seconds > 0)
                {
                    getEnv().StartTimer(ch, Convert.ToUInt32(ring_seconds) * 1000);
                }
            }
        }
        /// <summary>
        /// When the outbound channel seized for a consult transfer starts dialing, it is linked
        /// both ways with the waiting channel and given an empty compound operation.
        /// </summary>
        public override void On_RecvDialing(int ch, string sCaller, string sCallee)
        {
            base.On_RecvDialing(ch, sCaller, sCallee);
            if (transfering_chan_index >= 0 && ch == transfering_chan_index)
            {
                _env.pbx.chan_list[ch].link_chan = transfering_wait_chan;
                _env.pbx.chan_list[ch].async_op_compound = new GTOpAsyncCompound();
                transfering_wait_chan.link_chan = _env.pbx.chan_list[ch];
            }
        }
        /// <summary>
        /// Errors on either leg end the operation with the error code, except for the three listed
        /// codes and once the transfer has succeeded.
        /// </summary>
        public override void On_RecvError(int ch, int errCode)
        {
            base.On_RecvError(ch, errCode);
            if (ch == getPBXChan().index || ch == trans_chan.index)
            {
                if (errCode != 100042 && errCode != 100043 && errCode != 100018 && !trans_succeed)
                    fireDone(ResultCode.OP_RESULT_ERROR, errCode);
            }
        }

        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);
            // Ring timeout on the called leg. The leg is hung up with _bAborting set, so its idle
            // event reports OP_RESULT_ABORTED unless disc_main_chan applies first.
            if (ch == trans_chan.index)
            {
                setHwCode(1);
                _bAborting = true;
                getEnv().LOG_Trace(4, "Aborting transfer in GTOpCallTransfer::On_Timer");
                if (played_ringback_tone)
                    getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: ring timeout in On_Timer of CallTransfer");
            }
            else if (ch == getPBXChan().index)
            {
                // The main-leg timer is the call-limit timer started in On_RecvConnected. The
                // 3-second margin lets a timer that fires near the limit end the call.
                if (_cl != null)
                {
                    // call limit
                    if ((DateTime.Now - callConnectedTime).TotalSeconds >= _cl.Seconds - 3)
                    {
                        getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: call limit is reached.");
                    }
                    else
                    {
                        _env.pbx.playCallLimitSound(_env, getPBXChan().index, trans_chan.index);
                        _env.StartTimer(getPBXChan().index, 180 * 1000);
                    }
                }
            }
        }

        /// <summary>
        /// Digits are collected only from a leg that is a local extension, and are appended to that
        /// leg's link_dtmf. The buffer keeps growing until a matching code clears it or another
        /// operation takes over.
        /// </summary>
        public override void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks)
        {
            base.On_RecvDTMFKeyUp(ch, keyValue, ticks);
            String msg;

            // got dtmf from callee
            if (ch == trans_chan.index && trans_chan.link_exten != null)
            {
                trans_chan.link_dtmf += Convert.ToChar(keyValue).ToString();
                msg = "GTOpCallTransfer::On_RecvDTMFKeyUp trans_chan.link_dtmf " + trans_chan.link_dtmf;
                LogoutText(3, msg);

                // call park
                SIPPBXv3.SIPPBXParkingSlot park_slot = getEnv().pbx.getParkingSlot(trans_chan.link_dtmf);
                // Parking by the called leg: the main leg is put in the slot and both legs'
                // ivrKeys are tagged with a CallPark entry. The called leg is then hung up and the
                // links cleared, so its idle event is not treated as a finished call's partner.
                if (park_slot != null)
                {
                    park_slot.pbxChan = getPBXChan();

                    {
                        string slot_id = "CallPark:" + trans_chan.link_exten.UserName + "->" + park_slot.psDTMF + ";";
                        getPBXChan().ivrKeys += slot_id;
                        trans_chan.ivrKeys += slot_id;
                    }
                    getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: call parked in On_RecvDTMFKeyUp of CallTransfer");
                    getPBXChan().link_chan = null;
                    trans_chan.link_chan = null;
                    return;
                }
                else if (getEnv().pbx.isTrunkHookFlashCode(trans_chan.link_dtmf))
                {
                    getEnv().Send_PlayDTMFStr(_pbxChan.index, "X");
                    trans_chan.link_dtmf = "";
                    return;
                }
                else
                {
                    // Once the buffer ends with any transfer prefix, the legs' audio is split
                    // before the destination digits are matched below.
                    if (trans_chan.link_dtmf.EndsWith(getEnv().pbx.blindtrans_code) ||
                        trans_chan.link_dtmf.EndsWith(getEnv().pbx.consulttrans_code) ||
                        trans_chan.link_dtmf.EndsWith(getEnv().pbx.trunk_blindtrans_code) ||
                        trans_chan.link_dtmf.EndsWith(getEnv().pbx.trunk_consulttrans_code))
                    {
                        msg = "GTOpCallTransfer::On_RecvDTMFKeyUp transfer code detected!";
                        LogoutText(3, msg);
                        _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);
                    }
                }

                // A blind or consult transfer to an extension: the called leg's operation is
                // dropped and the main leg gets a new operation with the roles ordered main first,
                // then trans_chan.
                SIPPBXExten exten = getEnv().pbx.isBlindTransfer(trans_chan.link_dtmf);
                if (exten != null)
                {
                    LogoutText(4,
                        "Blind transfer call to " + exten.UserName + " " + exten.IsRegistered().ToString() + " " + exten.InCalling.ToString());
                    trans_chan.async_op_compound = null;
                    getPBXChan().async_op_compound = new GTOpCallTransBlind(_env.pbx, _env, _pbxChan, trans_chan,
                        exten);
                    getPBXChan().async_op_compound.start();
                    return;
                }
                exten = getEnv().pbx.isConsultTransfer(trans_chan.link_dtmf);
                if (exten != null)
                {
                    LogoutText(4,
                        "Consult transfer call to " + exten.UserName + " " + exten.IsRegistered().ToString() + " " + exten.InCalling.ToString());
                    trans_chan.async_op_compound = null;
                    getPBXChan().async_op_compound = new GTOpCallTransConsult(_env.pbx, _env, _pbxChan, trans_chan, exten);
                    getPBXChan().async_op_compound.start();
                    return;
                }
                // Trunk blind transfer: the SIP address is built from the main leg's remote
                // number. That is the callee number if this side originated the call, otherwise
                // the caller number.
                string sSIPAddr = getEnv().pbx.isTrunkBlindTransferCode(trans_chan.link_dtmf);
                if (sSIPAddr.Length > 0)//Found a routed trunk for the addr
                {
                    LogoutText(4, "Trunk transfer call to " + sSIPAddr);
                    GTAPIASM.GTAPIChan info = getEnv().GetChannel(_pbxChan.index);
                    string remote_number;
                    if (info.originate)
                        remote_number = info.callee_num;
                    else
                        remote_number = info.caller_num;
                    string sAddr = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, remote_number);
                    string sPort = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(3, remote_number);
                    // For an incoming call whose host part is not a valid IP address, the main
                    // leg's source IP is used. The port is omitted when it is 5060 or 0; for
                    // example, port 5070 gives "<sip:300@host:5070>" and port 5060 gives
                    // "<sip:300@host>".
                    if (!info.originate && !SIPPBXWinUtil.IsValidIPAddress(sAddr))
                    {
                        sAddr = _pbxChan.sFromIP;
                        if (_pbxChan.nFromPort != 5060 && _pbxChan.nFromPort != 0)
                            sPort = _pbxChan.nFromPort.ToString();
                        else
                            sPort = "";
                    }
                    if (sPort.Length > 0)
                        sSIPAddr = "<sip:" + sSIPAddr + "@" + sAddr + ":" + sPort + ">";
                    else
                        sSIPAddr = "<sip:" + sSIPAddr + "@" + sAddr + ">";
                    getEnv().Send_Transfer(_pbxChan.index, sSIPAddr);
                    trans_chan.link_dtmf = "";
                    return;
                }
                // Trunk consult transfer runs as a separate operation on the main leg; the digit
                // buffer and the called leg's operation are cleared.
                sSIPAddr = getEnv().pbx.isTrunkConsultTransferCode(trans_chan.link_dtmf);
                if (sSIPAddr.Length > 0)//get destination sip address
                {
                    LogoutText(4, "Trunk Consult transfer call to " + sSIPAddr);
                    _pbxChan.async_op_compound = new SIPPBXv3.GTOpCallTransConsultTrunk(_env.pbx, _env, _pbxChan, trans_chan, sSIPAddr);
                    _pbxChan.async_op_compound.start();
                    trans_chan.link_dtmf = "";
                    trans_chan.async_op_compound = null;
                    return;
                }

                // direct call to destination! dialplan
                SIPPBXDialPlanWrap wrap;
                // Falls back to the dialplan with the called leg's extension as caller account.
                // Null means the digits match nothing yet, so the buffer is kept for the next key.
                wrap = getEnv().pbx.isDialplanTransfer(getEnv(), trans_chan,
                    trans_chan.link_exten.UserName,//caller_account
                    trans_chan.link_exten);
                if (wrap != null)
                {
                    LogoutText(4, "GTOpCallTranswer 1: Transfer call to dialplan " + wrap.dp.planName);

                    // Consult transfer to dialplan, disconnect other channel
                    if (wrap.trans_type == 2 && wrap.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                    {
                        trans_chan.async_op_compound = null;
                        getPBXChan().async_op_compound = new GTOpCallTransConsultDP(_env.pbx, _env, _pbxChan, trans_chan,
                            wrap.dp, wrap.called_id);
                        getPBXChan().async_op_compound.start();
                        return;
                    }
                    else
                    {
                        // Any other dialplan match: the called leg, which dialed, is hung up and
                        // the main leg is sent into the dialplan. This is an outbound operation
                        // without a caller-extension check, or DoDialPlan for other directions.
                        LogoutText(4, "Disconnect channel " + trans_chan.index.ToString());
                        _env.DisconnectCall(trans_chan.index, 0, "", "PBX: call transfered to dialplan in On_RecvDTMFKeyUp of CallTransfer");
                        _pbxChan.dp = wrap.dp;

                        if (wrap.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                        {
                            LogoutText(4, "Run  CALL_DIR_OUTBOUND diaplan " + wrap.dp.planName);

                            GTOpOutbound op_outbd = new GTOpOutbound(_env.pbx, _env, _pbxChan, wrap.dp);
                            op_outbd._check_caller_extn = false;
                            op_outbd._called_id = wrap.called_id;
                            _pbxChan.async_op_compound = op_outbd;
                            _pbxChan.async_op_compound.start();
                            return;
                        }
                        else
                        {
                            LogoutText(4, "DoDialPlan " + wrap.dp.planName);
                            _env.DoDialPlan(_pbxChan.index, _pbxChan, null, null);
                            return;
                        }
                    }//CALL_DIR_OUTBOUND
                }//wrap not NULL
            }
            // got dtmf from caller
            else if (ch == getPBXChan().index && getPBXChan().link_exten != null)
            {
                getPBXChan().link_dtmf += Convert.ToChar(keyValue).ToString();
                msg = "GTOpCallTransfer::On_RecvDTMFKeyUp getPBXChan().link_dtmf " + getPBXChan().link_dtmf;
                LogoutText(3, msg);

                // PBX ServiceCode
                if (getPBXChan().link_dtmf.Length >= _env.pbx.magic_cancel_code.Length &&
                    getPBXChan().link_dtmf.Substring(getPBXChan().link_dtmf.Length - _env.pbx.magic_cancel_code.Length) == _env.pbx.magic_cancel_code)
                {
                    _env.DisconnectCall(trans_chan.index, 0, "", "PBX: reached magic cancel code in On_RecvDTMFKeyUp of CallTransfer");
                }

                SIPPBXv3.SIPPBXParkingSlot park_slot = getEnv().pbx.getParkingSlot(getPBXChan().link_dtmf);
                if (park_slot != null)
                {
                    // Parking by the main leg puts the called leg in the slot and hangs up the
                    // main leg.
                    park_slot.pbxChan = trans_chan;

                    {
                        string slot_id = "CallPark:" + getPBXChan().link_exten.UserName + "->" + park_slot.psDTMF + ";";
                        getPBXChan().ivrKeys += slot_id;
                        trans_chan.ivrKeys += slot_id;
                    }
                    getEnv().DisconnectCall(getPBXChan().index, 0, "", "PBX: call parked in On_RecvDTMFKeyUp of CallTransfer 1");
                    getPBXChan().link_chan = null;
                    trans_chan.link_chan = null;
                    return;
                }
                else if (getEnv().pbx.isTrunkHookFlashCode(_pbxChan.link_dtmf))
                {
                    getEnv().Send_PlayDTMFStr(trans_chan.index, "X");
                    _pbxChan.link_dtmf = "";
                    return;
                }
                else
                {
                    if (getPBXChan().link_dtmf.EndsWith(getEnv().pbx.blindtrans_code) ||
                        getPBXChan().link_dtmf.EndsWith(getEnv().pbx.consulttrans_code) ||
                        getPBXChan().link_dtmf.EndsWith(getEnv().pbx.trunk_blindtrans_code) ||
                        getPBXChan().link_dtmf.EndsWith(getEnv().pbx.trunk_consulttrans_code))
                    {
                        _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);
                    }
                }

                SIPPBXExten exten = getEnv().pbx.isBlindTransfer(getPBXChan().link_dtmf);

                if (exten != null)
                {
                    getPBXChan().async_op_compound = null;
                    trans_chan.async_op_compound = new GTOpCallTransBlind(_env.pbx, _env, trans_chan, _pbxChan,
                        exten);
                    trans_chan.async_op_compound.start();
                    return;
                }
                exten = getEnv().pbx.isConsultTransfer(getPBXChan().link_dtmf);
                if (exten != null)
                {
                    getPBXChan().async_op_compound = null;
                    trans_chan.async_op_compound = new GTOpCallTransConsult(_env.pbx, _env, trans_chan, _pbxChan, exten);
                    trans_chan.async_op_compound.start();
                    return;
                }
                // The address is built the same way as in the called-leg branch, but from
                // trans_chan's channel info, source IP and port.
                string sSIPAddr = getEnv().pbx.isTrunkBlindTransferCode(getPBXChan().link_dtmf);
                if (sSIPAddr.Length > 0)//Found a routed trunk for the addr
                {
                    GTAPIASM.GTAPIChan info = getEnv().GetChannel(trans_chan.index);
                    string remote_number;
                    if (info.originate)
                        remote_number = info.callee_num;
                    else
                        remote_number = info.caller_num;
                    string sAddr = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, remote_number);
                    string sPort = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(3, remote_number);
                    if (!info.originate && !SIPPBXWinUtil.IsValidIPAddress(sAddr))
                    {
                        sAddr = trans_chan.sFromIP;
                        if (trans_chan.nFromPort != 5060 && trans_chan.nFromPort != 0)
                            sPort = trans_chan.nFromPort.ToString();
                        else
                            sPort = "";
                    }
                    if (sPort.Length > 0)
                        sSIPAddr = "<sip:" + sSIPAddr + "@" + sAddr + ":" + sPort + ">";
                    else
                        sSIPAddr = "<sip:" + sSIPAddr + "@" + sAddr + ">";
                    getEnv().Send_Transfer(trans_chan.index, sSIPAddr);
                    getPBXChan().link_dtmf = "";
                    return;
                }
                sSIPAddr = getEnv().pbx.isTrunkConsultTransferCode(getPBXChan().link_dtmf);
                if (sSIPAddr.Length > 0)//get destination sip address
                {
                    trans_chan.async_op_compound = new SIPPBXv3.GTOpCallTransConsultTrunk(_env.pbx, _env, trans_chan, _pbxChan, sSIPAddr);
                    trans_chan.async_op_compound.start();
                    getPBXChan().link_dtmf = "";
                    getPBXChan().async_op_compound = null;
                    return;
                }

                SIPPBXDialPlanWrap wrap;
                // Dialplan matching uses the main leg's extension as caller account. Any match
                // other than consult-to-outbound hangs up the main leg and runs the dialplan on
                // trans_chan.
                wrap = getEnv().pbx.isDialplanTransfer(getEnv(), _pbxChan,
                    _pbxChan.link_exten.UserName,//caller_account
                    _pbxChan.link_exten);
                if (wrap != null)
                {
                    LogoutText(4, "GTOpCallTranswer 2: Transfer call to dialplan " + wrap.dp.planName);

                    // Consult transfer to dialplan, disconnect other channel
                    if (wrap.trans_type == 2 && wrap.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                    {
                        // reset async operation
                        getPBXChan().async_op_compound = null;
                        trans_chan.async_op_compound = new GTOpCallTransConsultDP(_env.pbx, _env, trans_chan, _pbxChan,
                            wrap.dp, wrap.called_id);
                        trans_chan.async_op_compound.start();
                        return;
                    }
                    else
                    {
                        _env.DisconnectCall(_pbxChan.index, 0, "", "PBX: call transfered to dialplan in On_RecvDTMFKeyUp of CallTransfer");
                        trans_chan.dp = wrap.dp;

                        if (wrap.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                        {
                            GTOpOutbound op_outbd = new GTOpOutbound(_env.pbx, _env, trans_chan, wrap.dp);
                            op_outbd._check_caller_extn = false;
                            op_outbd._called_id = wrap.called_id;
                            trans_chan.async_op_compound = op_outbd;
                            trans_chan.async_op_compound.start();
                        }
                        else
                        {
                            _env.DoDialPlan(trans_chan.index, trans_chan, null, null);
                        }
                        getPBXChan().async_op_compound = null;
                        return;
                    }
                }//
            }
        }

        /// <summary>
        /// Channel info for both legs is read before branching. Hold signalling from one leg is
        /// then copied to the other according to that leg's hold_on value and the partner's current
        /// state.
        /// </summary>
        public override void On_RecvHolding(int ch, int hold_on)
        {
            base.On_RecvHolding(ch, hold_on);
            GTAPIASM.GTAPIChan main_info = _env.GetChannel(getPBXChan().index);
            GTAPIASM.GTAPIChan trans_info = _env.GetChannel(trans_chan.index);
            // The called leg was put on hold by its remote side, so a hold is sent to the main
            // leg. The same is done when it is taken off hold while the main leg is held locally.
            if (ch == trans_chan.index && hold_on == 1 && trans_info.ch_status == GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE)
            {
                _env.Send_Hold(getPBXChan().index);
            }
            else if (ch == trans_chan.index && hold_on == 0 && main_info.ch_status == GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL)
            {
                _env.Send_Hold(getPBXChan().index);
            }
            else if (ch == getPBXChan().index && hold_on == 1 && main_info.ch_status == GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE)
            {
                _env.Send_Hold(trans_chan.index);
            }
            else if (ch == getPBXChan().index && hold_on == 0 && trans_info.ch_status == GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL)
            {
                _env.Send_Hold(trans_chan.index);
            }
        }

        public override void On_RecvTransfering(int ch, string sAddr, string sReplaceCallID,
            string sReplaceFromTag, string sReplaceToTag)
        {
            //just respond the first one!!
            base.On_RecvTransfering(ch, sAddr, sReplaceCallID, sReplaceFromTag, sReplaceToTag);
            // A transfer request from the main leg is only handled when that leg is an extension.
            // The called leg becomes the waiting channel.
            if (ch == getPBXChan().index && (getPBXChan().link_exten != null))//Receive from caller
            {
                _env.LOG_Trace(4, "GTOpCallTransfer::On_RecvTransfering : " + ch.ToString() + " " + sAddr + " " + sReplaceCallID);
                // Pending state is recorded before the main leg is hung up below. Its idle event
                // then enters the transfer branch of On_RecvIdle.
                transfering_chan_index = ch;
                transfering_wait_chan = trans_chan;
                transfering_chan_got_idle_evt = false;
                transfering_addr = sAddr;
                transfering_replaces_callid = sReplaceCallID;
                transfering_replaces_chan = null;

                // A consult transfer first splits the requester from the waiting leg. It then
                // looks for the channel carrying the call to be replaced.
                if (transfering_replaces_callid.Length > 0)//consult transfering
                {
                    _env.Send_DuplexDisconnect(trans_chan.index, ch);
                    for (int i = 0; i < _env.GetChannelCount(); i++)
                    {
                        GTAPIASM.GTAPIChan ch_info = _env.GetChannel(i);
                        var chan_call_id = _env.GetChanCallID(i);
                        // Channels without a call ID are skipped. An empty ID would pass the
                        // prefix test below, because IndexOf of an empty string returns 0.
                        if (chan_call_id.Length == 0)
                            continue;
                        _env.LOG_Trace(4, "Channel-" + i.ToString() + " CallID: " + chan_call_id);
                        String sCallID;
                        // The call ID is compared up to its '@'. A channel matches when it is not
                        // idle and the replaces ID starts with that part; for example, "abc@pbx"
                        // gives "abc", which matches "abc@pbx".
                        int at = chan_call_id.IndexOf('@');
                        if (at >= 0)
                            sCallID = chan_call_id.Substring(0, at);
                        else
                            sCallID = chan_call_id;
                        _env.LOG_Trace(4, "Channel-" + i.ToString() + " CallID1: " + sCallID);

                        if (ch_info.ch_status != GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_IDLE
                            && sReplaceCallID.IndexOf(sCallID) == 0)
                        {
                            // The matched channel's partner is the leg to join. The matched
                            // channel is split from it, and the waiting leg is bridged to it by a
                            // GTOpCallBridge.
                            transfering_replaces_chan = _env.pbx.chan_list[i].link_chan;
                            if (transfering_replaces_chan != null)
                            {
                                _env.Send_DuplexDisconnect(i, transfering_replaces_chan.index);
                                if (_env.IsChanConnected(transfering_replaces_chan.index))
                                {
                                    trans_chan.async_op_compound = new GTOpCallBridge(_env.pbx, getEnv(), trans_chan, transfering_replaces_chan);
                                    trans_chan.async_op_compound.start();
                                    getPBXChan().async_op_compound = null;
                                    getPBXChan().link_chan = null;

                                    trans_chan.link_chan = transfering_replaces_chan;
                                    transfering_replaces_chan.link_chan = trans_chan;
                                    // If the joined leg is already connected, the transfer is
                                    // settled here and the pending state is cleared.
                                    transfering_chan_index = (-1);
                                    transfering_wait_chan = null;
                                    transfering_chan_got_idle_evt = false;
                                    transfering_addr = "";
                                    transfering_replaces_callid = "";
                                    transfering_replaces_chan = null;
                                }
                                else

                                {
                                    // If it is not connected, the pending state is kept with the
                                    // replaced leg set. The requester's idle event then finishes
                                    // the join in On_RecvIdle.
                                    trans_chan.async_op_compound = new GTOpCallBridge(_env.pbx, getEnv(), trans_chan, transfering_replaces_chan);
                                    trans_chan.async_op_compound.start();
                                    getPBXChan().async_op_compound = null;
                                    getPBXChan().link_chan = null;
                                    trans_chan.link_chan = transfering_replaces_chan;
                                    transfering_replaces_chan.link_chan = trans_chan;
                                }
                            }
                            // The matched channel is unlinked and its operation removed before it
                            // is hung up. Its idle event then affects neither the joined leg nor
                            // any operation.
                            _env.pbx.chan_list[i].link_chan = null;
                            _env.pbx.chan_list[i].async_op_compound = null;
                            _env.DisconnectCall(i, 0, "", "PBX: call transfering in GTOpCallTransfer a");
                            break;
                        }
                    }//for
                }//consult

                // The requester is hung up in every case, blind or consult, so its idle event
                // drives the rest of a blind transfer.
                getEnv().DisconnectCall(ch, 0, "", "PBX: call transfering in GTOpCallTransfer b");
                return;
            }
            else if (ch == trans_chan.index)//Receive from callee
            {
                _env.LOG_Trace(4, "GTOpCallTransfer::On_RecvTransfering : " + ch.ToString() + " " + sAddr + " " + sReplaceCallID);
                transfering_chan_index = ch;
                transfering_wait_chan = getPBXChan();
                transfering_chan_got_idle_evt = false;
                transfering_addr = sAddr;
                transfering_replaces_callid = sReplaceCallID;
                transfering_replaces_chan = null;

                if (transfering_replaces_callid.Length > 0)//consult transfering
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, ch);
                    for (int i = 0; i < _env.GetChannelCount(); i++)
                    {
                        GTAPIASM.GTAPIChan ch_info = _env.GetChannel(i);
                        var chan_call_id = _env.GetChanCallID(i);
                        if (chan_call_id.Length == 0)
                            continue;
                        _env.LOG_Trace(4, "Channel-" + i.ToString() + " CallID: " + chan_call_id);
                        String sCallID;
                        int at = chan_call_id.IndexOf('@');
                        if (at >= 0)
                            sCallID = chan_call_id.Substring(0, at);
                        else
                            sCallID = chan_call_id;
                        _env.LOG_Trace(4, "Channel-" + i.ToString() + " CallID1: " + sCallID);

                        if (ch_info.ch_status != GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_IDLE
                            && sReplaceCallID.IndexOf(sCallID) == 0)
                        {
                            transfering_replaces_chan = _env.pbx.chan_list[i].link_chan;
                            if (transfering_replaces_chan != null)
                            {
                                _env.Send_DuplexDisconnect(i, transfering_replaces_chan.index);
                                // If the replaced leg is connected, the three channels are marked
                                // transferred. The waiting main leg and the replaced leg then
                                // become this operation's pair and are joined here directly,
                                // without a bridge operation.
                                if (_env.IsChanConnected(transfering_replaces_chan.index))
                                {
                                    // Making it as it is a blind transfer !!!
                                    trans_chan.transferred = true;
                                    transfering_wait_chan.transferred = true;
                                    transfering_replaces_chan.transferred = true;
                                    _pbxChan = transfering_wait_chan;
                                    trans_chan = transfering_replaces_chan;
                                    getPBXChan().link_chan = trans_chan;
                                    trans_chan.link_chan = getPBXChan();

                                    // Hold music and other audio are stopped on both new legs
                                    // before DTMF is enabled again and the pending state is
                                    // cleared.
                                    _env.Send_StopMusicOnHold(getPBXChan().index);
                                    _env.Send_StopMusicOnHold(trans_chan.index);

                                    bool bR1 = getPBXChan().Record(getEnv(), trans_chan, "");
                                    bool bR2 = trans_chan.Record(getEnv(), getPBXChan(), "");

                                    if (!bR1 && !bR2)
                                    {
                                        if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index) && _env.pbx.sip_set.doRTPRelay && _cl == null)
                                            getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                                        else
                                            getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                                    }

                                    getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                                    getEnv().Send_StopAudioEx(trans_chan.index, (int)GTAPIASM.GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");

                                    if (getPBXChan().link_exten != null)
                                    {
                                        getPBXChan().link_dtmf = "";
                                        getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                                    }
                                    if (trans_chan.link_exten != null)
                                    {
                                        trans_chan.link_dtmf = "";
                                        getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                                    }
                                    transfering_chan_index = (-1);
                                    transfering_wait_chan = null;
                                    transfering_chan_got_idle_evt = false;
                                    transfering_addr = "";
                                    transfering_replaces_callid = "";
                                    transfering_replaces_chan = null;
                                }
                                else
                                {
                                    // If the replaced leg is not connected, the main leg is
                                    // bridged to it by a GTOpCallBridge. The pending state stays
                                    // set for the requester's idle event.
                                    getPBXChan().async_op_compound = new GTOpCallBridge(_env.pbx, getEnv(), getPBXChan(), transfering_replaces_chan);
                                    getPBXChan().async_op_compound.start();
                                    getPBXChan().link_chan = transfering_replaces_chan;
                                    transfering_replaces_chan.link_chan = getPBXChan();
                                }
                            }
                            _env.pbx.chan_list[i].link_chan = null;
                            _env.pbx.chan_list[i].async_op_compound = null;
                            _env.DisconnectCall(i, 0, "", "PBX: call disconnect in On_RecvTransfering of CallTransfer c");
                            break;
                        }
                    }//for
                }//consult

                // The called leg, which sent the request, is hung up.
                getEnv().DisconnectCall(ch, 0, "", "PBX: call disconnect in On_RecvTransfering of CallTransfer d");
            }
        }
    }

};
