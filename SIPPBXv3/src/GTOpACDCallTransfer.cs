/*
 * Connects a caller leg to a target agent or extension leg, then watches the bridged pair until
 * one side hangs up. beginOp links the two channels and dials the target. Ringing, progress and
 * timer events enforce the ring limit, and On_RecvConnected joins the audio and copies queue data
 * onto the target. On_RecvIdle and On_RecvError pick the result passed to fireDone. While the pair
 * is bridged, DTMF feature codes and hold are handled here. A transfer request from the target
 * fills the transfering_ fields, which later connect, dialing and idle events read to move the
 * caller onto a new leg, so _pbxChan and trans_chan can change mid-call.
 */
using GTAPIASM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SIPPBXv3
{
    //called by ACD Queue Waitting Channel or Wraped Extension Channel to Transfer ACD Queue Caller to Target Extension Wraped Channel
    public class GTOpACDCallTransfer : GTOpAsync
    {
        /// <summary>
        /// Caller ID handed to MakeOutboundCall or MakeExtensionCall in beginOp; the dial placed
        /// for a blind transfer in On_RecvIdle builds its own caller ID and does not read this.
        /// </summary>
        public string caller_num;
        /// <summary>
        /// Number dialed on trans_chan in beginOp, passed unchanged to the outbound or extension
        /// call.
        /// </summary>
        public string callee_num;
        /// <summary>
        /// When non-null, beginOp places an outbound call through this account; when null,
        /// trans_chan is rung as the local extension in its link_exten.
        /// </summary>
        public SIPAccount sip_acct;     //target SIPAccount to dial. can be null
        /// <summary>
        /// Must be non-null, because the constructor writes its sip_acct. It is repointed to a new
        /// party when a transfer completes.
        /// </summary>
        public SIPPBXChan trans_chan;   //target channel to dial

        /// <summary>
        /// A negative value aborts in beginOp. Zero means no ring timer is ever started. A positive
        /// value is turned into milliseconds, e.g. 30 becomes 30000, and restarted on each ringing
        /// or progress message from the target.
        /// </summary>
        public int ring_seconds;        //transfers to dial wait in seconds before return ring-no-answer to caller side
        /// <summary>
        /// Set only when the original target answers in On_RecvConnected. Once true, a hang-up on
        /// either leg is a normal end in On_RecvIdle, and On_RecvError stops reporting errors.
        /// </summary>
        public bool trans_succeed;      //indicate transfer executed successfully or dial failed

        /// <summary>
        /// Read only to choose between stopping music on hold and stopping a prompt when the target
        /// answers, and for bUseGroupName when a transfer caller ID is built. Each use checks it
        /// for null.
        /// </summary>
        public SIPPBXACDHuntGroup hunt_group;       //the hunt group in which the caller channel resides
        /// <summary>
        /// -1 means no transfer is pending. Connect, dialing and idle events for this index go to
        /// the transfer branches before any other handling.
        /// </summary>
        public int transfering_chan_index;          //used for ACD transfer when Extension A transfer ACD Queue Caller to Extension B. when B got IDLE, transfer B-->ACD Caller to Extension C
        /// <summary>
        /// The leg that stays up during a transfer, taken from _pbxChan when the request arrives.
        /// It becomes _pbxChan again once the new party answers.
        /// </summary>
        public SIPPBXChan transfering_wait_chan;    // transferring channel index  is restored in may avalable
        /// <summary>
        /// False until the first idle of the pending channel has been handled. A second idle on the
        /// pending index finds it true and sends the waiting leg to voicemail or hangs it up
        /// instead of dialing again.
        /// </summary>
        public bool transfering_chan_got_idle_evt;
        /// <summary>
        /// Target address from the transfer request. On_RecvIdle resolves it with
        /// getExtensionBySIPAddr, and an address that is not a local extension ends the op.
        /// </summary>
        public string transfering_addr;
        /// <summary>
        /// Non-empty for a transfer that replaces an existing call. It selects the channel search
        /// in On_RecvTransfering and the replaces branch in On_RecvIdle.
        /// </summary>
        public string transfering_replaces_callid;
        /// <summary>
        /// Party linked to the channel whose call ID matched the replaces value. It stays null when
        /// no match is found.
        /// </summary>
        public SIPPBXChan transfering_replaces_chan;

        //record disconnect code and description if the called party leg released with error
        public int disc_code;
        /// <summary>
        /// Both fields are overwritten on every idle event received while trans_succeed is false,
        /// before the channel is compared, so the latest code wins.
        /// </summary>
        public string disc_desc;

        /// <summary>
        /// Only stores the dial parameters and clears all transfer state; no call is placed until
        /// beginOp.
        /// </summary>
        public GTOpACDCallTransfer(GTOpAsyncCompound ac, GTSIPPBXEnv env,
                                                SIPPBXChan pbx_chan, string dtmfStr,
                                                SIPPBXChan transChan,
                                                string callee, string caller,
                                                int ringSeconds, SIPPBXACDHuntGroup hg,
                                                SIPAccount acct)
                                                : base(ac, env, pbx_chan,dtmfStr)
        {
            this.callee_num = callee;
            this.caller_num = caller;
            this.sip_acct = acct;
            this.trans_chan = transChan;
            // The account is also copied onto the channel itself, so code reading
            // trans_chan.sip_acct sees this op's choice, null included. A null transChan throws
            // NullReferenceException here.
            this.trans_chan.sip_acct = acct;
            this.ring_seconds = ringSeconds;
            this.trans_succeed = false;

            this.hunt_group = hg;
            // -1 marks that no transfer is pending; the transfer branches test for >= 0.
            this.transfering_chan_index = -1;
            transfering_wait_chan = null;
            transfering_chan_got_idle_evt = false;
            transfering_addr = "";
            transfering_replaces_callid = "";
            transfering_replaces_chan = null;

            disc_code = 0;
            disc_desc = "";
        }

        /// <summary>
        /// Links both channels and starts the dial to the target, then returns; the result arrives
        /// later through the event handlers. No ring timer is started here: the first ringing or
        /// session progress message from the target starts it.
        /// </summary>
        public override void beginOp()
        {
            base.beginOp();

            LogoutText(LOG_LEVEL_APP_DEBUG, "Start perform asyncronized step - GTOpACDCallTransfer!");

            // A negative ring time ends the op before any channel is linked or dialed. abort then
            // either fires OP_RESULT_ABORTED or hangs up trans_chan, depending on getPerformCount.
            if (ring_seconds < 0)
            {
                LogoutText(LOG_LEVEL_APP_DEBUG, "Ring seconds < 0. Always forward! Aborting GTOpACDCallTransfer ......");
                setHwCode(1);
                abort();
                return;
            }

            // The two-way link lets code holding one channel find its peer. The transfer handling
            // rewrites these links when the parties change.
            getPBXChan().link_chan = trans_chan;
            trans_chan.link_chan = getPBXChan();        //create two-way link of channels

            // Clearing both buffers makes feature-code matching in On_RecvDTMFKeyUp start from the
            // first key pressed on this call.
            getPBXChan().link_dtmf = "";       //clear DTMF buffer
            trans_chan.link_dtmf = "";

            // A non-null account means an outbound call; otherwise trans_chan is dialed as a local
            // extension through its link_exten.
            if (sip_acct != null)
            {
                //make outbound selection call
                if (_env.pbx.sip_set.bForwardPAssertedIdentity)
                {
                    // The caller's P-Asserted-Identity is copied to the target leg only when
                    // forwarding is on and the caller has one; an empty string leaves the target
                    // untouched.
                    string sPAssertID = getEnv().GetPAssertedIdentity(getPBXChan().index);
                    if (sPAssertID.Length > 0)
                    {
                        getEnv().SetPAssertedIdentity(trans_chan.index, sPAssertID);
                    }
                }

                //link the ifs file path of two channel
                if (_env.pbx.sip_set.doExtenProxy && getPBXChan().link_exten != null
                    && trans_chan.link_exten != null)
                {
                    // The proxy connect is sent only when both channels belong to local
                    // extensions. The same test appears in the extension branch below.
                    getEnv().Send_ProxyConnect(getPBXChan().index, trans_chan.index);
                }
                // Dialing on trans_chan.index means every later event for the target arrives with
                // the index the handlers compare against.
                getEnv().pbx.MakeOutboundCall(getEnv(), trans_chan.index, callee_num, caller_num, sip_acct);

            }
            else
            {
                //link the ifs file path of two channel
                if (_env.pbx.sip_set.doExtenProxy && getPBXChan().link_exten != null
                    && trans_chan.link_exten != null)
                {
                    // Extension path: the same proxy rule, then the extension in
                    // trans_chan.link_exten is rung on trans_chan.
                    getEnv().Send_ProxyConnect(getPBXChan().index, trans_chan.index);
                }
                //make internal local extension call, trans_chan is the extension channel
                getEnv().pbx.MakeExtensionCall(getEnv(), trans_chan.index, callee_num, caller_num, trans_chan.link_exten);
            }
        }

        /// <summary>
        /// base.abort runs first. If the op has already performed and is not done, only trans_chan
        /// is hung up and no result is fired here; the result comes from On_RecvIdle when that
        /// channel goes idle. If nothing has performed yet, OP_RESULT_ABORTED is fired at once. A
        /// later call finds _bAborting set and does nothing.
        /// </summary>
        public override void abort()
        {
            base.abort();
            if (!_bAborting && !isDone() && getPerformCount() > 0)
            {
                //if op is already performed, need to disconnect call
                _bAborting = true;
                getEnv().LOG_Trace(LOG_LEVEL_APP_DEBUG, "Aborting transfer in GTOpACDCallTransfer::abort");
                getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: Aborting transfer in GTOpACDCallTransfer::abort");
            }
            else if (!_bAborting && getPerformCount() == 0)
            {
                // This path does not set _bAborting, so a later abort can still reach the
                // disconnect branch once the op has performed.
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
        }

        /// <summary>
        /// Handles the answer of two kinds of leg. A leg belonging to a pending transfer is tested
        /// first, then the original target. An answer on the caller leg or any other channel does
        /// nothing beyond the base call.
        /// </summary>
        public override void On_RecvConnected(int ch)
        {
            //record the first time get connected event
            base.On_RecvConnected(ch);

            // A pending transfer leg answered. The waiting leg becomes _pbxChan and the answered
            // channel becomes trans_chan, so every later handler works on the new pair.
            if (transfering_chan_index >= 0 && ch == transfering_chan_index)
            {
                //stop dialing timer
                getEnv().StopTimer(ch);

                _pbxChan = transfering_wait_chan;
                // Looked up by index, because the answered channel may have been seized in
                // On_RecvIdle, and only its index was kept.
                trans_chan = getEnv().pbx.chan_list[transfering_chan_index];

                getPBXChan().link_chan = trans_chan;
                trans_chan.link_chan = getPBXChan();        //create two-way link of channels

                // Audio is cross-connected only when neither Record call returned true. RTP relay
                // is used when the setting is on and both legs report the same codec; otherwise
                // Send_DuplexConnect joins them. Every later reconnect in this class follows the
                // same rule.
                bool bForward = getPBXChan().Record(getEnv(), trans_chan, "");
                bool bBackward = trans_chan.Record(getEnv(), getPBXChan(), "");
                if (!bForward && !bBackward)
                {
                    if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index)
                        && _env.pbx.sip_set.doRTPRelay)
                    {
                        getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                    }
                    else
                    {
                        getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                    }
                }

                // Stops whatever audio the waiting leg was playing while the new party was being
                // reached.
                getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");

                // DTMF is re-enabled, and its buffer cleared, only on legs tied to a local
                // extension, since only those are matched against feature codes in
                // On_RecvDTMFKeyUp.
                if (getPBXChan().link_exten != null)
                {
                    getPBXChan().link_dtmf = "";       //clear DTMF buffer
                    getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                }
                if (trans_chan.link_exten != null)
                {
                    trans_chan.link_dtmf = "";       //clear DTMF buffer
                    getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                }

                // Clearing the transfer state returns the op to plain supervision of the new pair;
                // trans_succeed is not touched here.
                transfering_chan_index = -1;
                transfering_wait_chan = null;
                transfering_chan_got_idle_evt = false;
                transfering_addr = "";
                transfering_replaces_callid = "";
                transfering_replaces_chan = null;
            }
            else if (ch == trans_chan.index)
            {
                //stop dialing timer
                getEnv().StopTimer(ch);

                // Stops what the caller has been hearing in the queue: music on hold when the hunt
                // group plays it, otherwise the current prompt. With no hunt group, the prompt is
                // stopped.
                if (hunt_group != null)
                {
                    if (hunt_group.playMOH)
                    {
                        getEnv().Send_StopMusicOnHold(getPBXChan().index);
                    }
                    else
                    {
                        getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                    }
                }
                else
                {
                    getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                }

                //call establish, build audio connection of two channel
                bool bForward = getPBXChan().Record(getEnv(), trans_chan, "");
                bool bBackward = trans_chan.Record(getEnv(), getPBXChan(), "");
                // Same audio rule as the transfer branch; the codec is read through ch, which
                // equals trans_chan.index here.
                if (!bForward && !bBackward)
                {
                    if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(ch)
                        && _env.pbx.sip_set.doRTPRelay)
                    {
                        getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                    }
                    else
                    {
                        getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                    }
                }

                // From here on, a hang-up of either leg counts as a normal end and errors are no
                // longer reported.
                trans_succeed = true;

                //update ACD settings for trans_chan
                _pbxChan.call_reached_agent = true;
                // Both legs are marked as having reached an agent. The queue, queue entry and exit
                // times and acd_to_extn move to the target, so its own record carries the caller's
                // queue data. acd_cdr_saved is reset so that record is treated as not yet saved.
                trans_chan.call_reached_agent = true;
                trans_chan.acd_queue = _pbxChan.acd_queue;
                trans_chan.acd_cdr_saved = false;
                trans_chan.in_queue_time = _pbxChan.in_queue_time;
                trans_chan.out_queue_time = _pbxChan.out_queue_time;
                trans_chan.acd_to_extn = _pbxChan.acd_to_extn;

                // DTMF is re-enabled on extension legs so park, transfer and cancel codes work
                // during the bridged call.
                if (getPBXChan().link_exten != null)
                {
                    getPBXChan().link_dtmf = "";       //clear DTMF buffer
                    getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                }
                if (trans_chan.link_exten != null)
                {
                    trans_chan.link_dtmf = "";       //clear DTMF buffer
                    getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                }
            }
        }

        /// <summary>
        /// Idle events are checked in this order: first the pending transfer channel; then, with
        /// trans_succeed set, either bridged leg as a normal end; otherwise either leg as a
        /// failure. Every transfer branch returns, so an idle on the pending index never reaches
        /// the result logic below.
        /// </summary>
        public override void On_RecvIdle(int ch, int code,string desc)
        {
            base.On_RecvIdle(ch, code, desc);

            if (transfering_chan_index >= 0 && ch == transfering_chan_index)
            {
                getEnv().StopTimer(ch);

                // Replacing transfer. If the replaced party is already connected, it is joined to
                // the waiting leg now; otherwise the op starts waiting on that party's channel.
                if (transfering_replaces_callid.Length > 0 && transfering_replaces_chan != null)
                {
                    //check replace channel status
                    if (_env.IsChanConnected(transfering_replaces_chan.index))
                    {
                        // Repointing _pbxChan and trans_chan makes the waiting leg and the
                        // replaced party the pair watched from now on.
                        _pbxChan = transfering_wait_chan;
                        trans_chan = transfering_replaces_chan;

                        getPBXChan().link_chan = trans_chan;
                        trans_chan.link_chan = getPBXChan();        //create two-way link of channels

                        bool bForward = getPBXChan().Record(getEnv(), trans_chan, "");
                        bool bBackward = trans_chan.Record(getEnv(), getPBXChan(), "");
                        if (!bForward && !bBackward)
                        {
                            if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index)
                                && _env.pbx.sip_set.doRTPRelay)
                            {
                                getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                            }
                            else
                            {
                                getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                            }
                        }

                        getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");

                        if (getPBXChan().link_exten != null)
                        {
                            getPBXChan().link_dtmf = "";       //clear DTMF buffer
                            getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                        }
                        if (trans_chan.link_exten != null)
                        {
                            trans_chan.link_dtmf = "";       //clear DTMF buffer
                            getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                        }

                        transfering_chan_index = -1;
                        transfering_wait_chan = null;
                        transfering_chan_got_idle_evt = false;
                        transfering_addr = "";
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;

                        return;
                    }
                    else
                    {
                        //setup receive replace condition
                        trans_chan = transfering_replaces_chan;
                        // The replaced party's channel becomes the pending index, so its answer is
                        // completed by the transfer branch of On_RecvConnected and its idle
                        // returns here. got_idle_evt is set and the replaces call ID is cleared,
                        // so that later idle takes the voicemail-or-hang-up path below instead of
                        // dialing.
                        transfering_chan_index = trans_chan.index;
                        transfering_wait_chan = _pbxChan;
                        transfering_chan_got_idle_evt = true;
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;

                        //stream audio from consult caller to trans_chan
                        if (_env.pbx.sip_set.doRTPRelay)
                        {
                            // Media is joined between the two legs before the replaced party
                            // reports connected, without the codec comparison used elsewhere.
                            _env.Send_RTPDuplexConnect(_pbxChan.index, trans_chan.index);
                        }
                        else
                        {
                            _env.Send_DuplexConnect(_pbxChan.index, trans_chan.index);
                        }

                        return;
                    }
                }
                else
                {
                    // Blind transfer. The target must be a local extension found by its SIP
                    // address; if there is none, the waiting leg is disconnected and the op still
                    // fires OP_RESULT_SUCCESS.
                    SIPPBXExten new_exten;

                    //wait for next dial
                    new_exten = getEnv().pbx.getExtensionBySIPAddr(transfering_addr);
                    if (new_exten == null)
                    {
                        //error !
                        string s = "GTOpACDCallTransfer => Transfering to address " + transfering_addr + " is not an extension of local PBX! Call Transfering Failed!";
                        LogoutText(LOG_LEVEL_APP_WARN, s);

                        getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: " + s);
                        fireDone(ResultCode.OP_RESULT_SUCCESS, 0);

                        transfering_chan_index = -1;
                        transfering_wait_chan = null;
                        transfering_chan_got_idle_evt = false;
                        transfering_addr = "";
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;
                        return;
                    }

                    // Read before branching, because both paths below fall back to this mailbox
                    // when the extension cannot be rung or did not answer.
                    VoiceMailBox new_vmb = new_exten.vmb;

                    // First idle of the transferring leg: place the new call. A later idle on the
                    // pending index can only come from a new leg that never connected, since a
                    // connect clears the pending state; that case takes the else branch.
                    if (transfering_chan_got_idle_evt == false)
                    {
                        GTAPIChan chan = getEnv().GetChannel(transfering_wait_chan.index);

                        transfering_chan_got_idle_evt = true;           //now wait for channel got idle, before handle it

                        // The seized channel's index replaces the old one in
                        // transfering_chan_index, so the new leg's dialing, connect and idle
                        // events reach the transfer branches. ResetAll gives it the waiting leg's
                        // unique call ID and direction. If no channel is obtained, ch_obj stays
                        // null and the code falls through to voicemail or hang-up.
                        SIPPBXChan ch_obj = _env.pbx.SeizeChannelForOutbound(_env, transfering_chan_index);
                        if (ch_obj != null)
                        {
                            transfering_chan_index = ch_obj.index;
                            ch_obj.ResetAll(transfering_wait_chan.unique_call_id, transfering_wait_chan.call_dir, getEnv().pbx, new_exten);
                            ch_obj.link_exten = new_exten;
                            ch_obj.link_chan = transfering_wait_chan;
                            transfering_wait_chan.link_chan = ch_obj;
                        }
                        string sCaller;
                        // With bUseGroupName, the caller ID shown to the new extension is built
                        // from the hunt group name; otherwise it is built with an empty name.
                        if (hunt_group != null && hunt_group.bUseGroupName)
                        {
                            sCaller = SIPPBXWinUtil.BuildCallerID(chan, hunt_group.hgName);
                        }
                        else
                        {
                            sCaller = SIPPBXWinUtil.BuildCallerID(chan, "");
                        }

                        // The extension is rung only if it is registered and a channel was seized.
                        // A registered extension with no free channel goes to its mailbox instead.
                        if (new_exten.IsRegistered() && ch_obj != null)
                        {
                            string sCallee = SIPPBXWinUtil.BuildCalleeID(chan, new_exten, getEnv().pbx.chan_list[transfering_wait_chan.index]);

                            SIPPBXWinUtil.SetChanAudioCodec(new_exten, _env, _env.pbx,
                                _env.pbx.chan_list[transfering_chan_index], transfering_wait_chan);

                            getEnv().pbx.SetExtenCallingState(new_exten, getEnv(), SIPPBXState.Ringing);
                            // The pending state is left in place on return, because the new leg's
                            // answer or idle must still match transfering_chan_index.
                            getEnv().pbx.MakeExtensionCall(getEnv(), transfering_chan_index, sCallee, sCaller, new_exten);

                            // Media between the waiting leg and the new leg is joined while the
                            // new leg is still being rung, with no codec comparison.
                            if (_env.pbx.sip_set.doRTPRelay)
                            {
                                getEnv().Send_RTPDuplexConnect(transfering_wait_chan.index, transfering_chan_index);
                            }
                            else
                            {
                                getEnv().Send_DuplexConnect(transfering_wait_chan.index, transfering_chan_index);
                            }
                            return;
                        }
                        else if (new_vmb != null)
                        {
                            //run a GTOpVMB
                            transfering_wait_chan.async_op_compound = new GTOpVMB(getEnv().pbx, getEnv(), transfering_wait_chan,
                                new_vmb);
                            // The waiting leg's op compound is replaced by a new GTOpVMB for the
                            // mailbox and started; fireDone is not called on this path.
                            transfering_wait_chan.async_op_compound.start();
                        }
                        else
                        {
                            // With no mailbox, the waiting leg is hung up and the op completes
                            // with OP_RESULT_SUCCESS.
                            getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: vmb is null in OpACDCallTransfer");
                            fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                        }

                        // The transfer attempt is finished whatever the outcome, so the pending
                        // state is cleared.
                        transfering_chan_index = -1;
                        transfering_wait_chan = null;
                        transfering_chan_got_idle_evt = false;
                        transfering_addr = "";
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;
                    }
                    else
                    {
                        //got idle event of the channel before transfer to it
                        //do not call transfer a second time, just run next step
                        if (new_vmb != null)
                        {
                            //run a GTOpVMB
                            transfering_wait_chan.async_op_compound = new GTOpVMB(getEnv().pbx, getEnv(), transfering_wait_chan,
                                new_vmb);
                            transfering_wait_chan.async_op_compound.start();
                        }
                        else
                        {
                            // Same fallback as the first attempt: the mailbox if the extension has
                            // one, otherwise hang up and report success.
                            getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: vmb is null in OpACDCallTransfer 1");
                            fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                        }

                        transfering_chan_index = -1;
                        transfering_wait_chan = null;
                        transfering_chan_got_idle_evt = false;
                        transfering_addr = "";
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;
                    }

                    return;
                }
            }
            // The target had answered. Whichever leg hangs up, the other leg is released, or
            // handed to GTOpCallPark when IsPBXChanInParkingSlot finds it in a slot. The op then
            // ends with OP_RESULT_SUCCESS.
            if (trans_succeed)
            {
                //after connect, simple check trans_chan idle or not
                if (ch == trans_chan.index)
                {
                    //stop dialing timer
                    getEnv().StopTimer(ch);

                    //send break to A's IVR condition after trans_chan idle
                    SIPPBXParkingSlot ps = getEnv().pbx.IsPBXChanInParkingSlot(getPBXChan());
                    // A slot found for the remaining leg starts a GTOpCallPark on it in place of a
                    // disconnect.
                    if (ps != null)
                    {
                        getPBXChan().async_op_compound = new GTOpCallPark(_env.pbx, _env, _pbxChan, ps);
                        getPBXChan().async_op_compound.start();
                    }
                    else
                    {
                        getEnv().DisconnectCall(getPBXChan().index, 0, "", "PBX: call is done successfully in On_RecvIdle of OpACDCallTransfer");
                    }

                    fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                }
                else if (ch == getPBXChan().index)
                {
                    //stop dialing timer
                    getEnv().StopTimer(ch);

                    //send break to B's IVR condition after A idle
                    SIPPBXParkingSlot ps = getEnv().pbx.IsPBXChanInParkingSlot(trans_chan);
                    if (ps != null)
                    {
                        trans_chan.async_op_compound = new GTOpCallPark(_env.pbx, _env, trans_chan, ps);
                        trans_chan.async_op_compound.start();
                    }
                    else
                    {
                        getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: call is done successfully in On_RecvIdle in OpACDCallTransfer 1");
                    }

                    fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                }
            }
            else
            {
                // Not yet answered, so the cause of this idle is kept for the caller of the op.
                disc_code = code;
                disc_desc = desc;

                // The target went idle without ever answering, for example after On_Timer hung it
                // up. The op ends with OP_RESULT_ERROR and the channel's last message code.
                if (ch == trans_chan.index)
                {
                    //stop dialing timer
                    getEnv().StopTimer(ch);

                    //record status of this call in fireDone
                    fireDone(ResultCode.OP_RESULT_ERROR, getEnv().GetChanLastMsgCode(ch));
                }
                else if (ch == getPBXChan().index)
                {
                    //disconnect the other side
                    if (getEnv().IsChanConnected(trans_chan.index))
                    {
                        // The caller hung up before the target answered. The target is
                        // disconnected here only if it is connected, passing on the caller's code
                        // and description. abort then hangs up trans_chan or fires
                        // OP_RESULT_ABORTED, depending on getPerformCount.
                        getEnv().DisconnectCall(trans_chan.index, code, desc, "PBX: other side disconnected, so disconnect this call in On_RecvIdle of OpACDCallTransfer");
                    }

                    getEnv().StopTimer(ch);
                    this.abort();
                }
            }
        }

        /// <summary>
        /// Only progress from the target, with a positive ring time, restarts the timer.
        /// </summary>
        public override void On_RecvSessionProgress(int ch)
        {
            //called when 18x except 183
            base.On_RecvSessionProgress(ch);

            // Each message restarts the full period. With ring_seconds 25, a 25000 ms timer starts
            // again on every progress message, so the limit counts from the last one.
            if (ch == trans_chan.index && ring_seconds > 0)
            {
                //reset ring timer
                getEnv().StartTimer(ch, Convert.ToUInt32(ring_seconds) * 1000);
            }
        }

        /// <summary>
        /// Passes ringing on to the caller while the caller leg is not yet connected, then restarts
        /// the ring timer.
        /// </summary>
        public override void On_RecvRinging(int ch)
        {
            //called when 180 or 183
            base.On_RecvRinging(ch);

            if (ch == trans_chan.index)
            {
                // A caller that is not a local extension gets early media with the PBX ringback
                // tone when bPlayRingbackTone is on. Extension callers, or any caller when the
                // setting is off, get a plain ring.
                if (!getEnv().IsChanConnected(getPBXChan().index))
                {
                    if (getPBXChan().link_exten == null
                        && _env.pbx.pbx_sys_set.bPlayRingbackTone)
                    {
                        getEnv().Send_SessionProgress(getPBXChan().index, _env.pbx.pbx_ringback_tone);
                    }
                    else
                    {
                        getEnv().Send_Ring(getPBXChan().index);
                    }
                }

                // Same timer restart as for session progress.
                if (ring_seconds > 0)
                {
                    //reset ring timer
                    getEnv().StartTimer(ch, Convert.ToUInt32(ring_seconds) * 1000);
                }
            }
        }

        public override void On_RecvDialing(int ch, string sCaller, string sCallee)
        {
            //only process dialing by transfering procedure, I know it is verylucky to do like this!
            base.On_RecvDialing(ch, sCaller, sCallee);

            // Only the pending transfer channel is handled. It is linked to the waiting leg in
            // both directions and given a new, empty GTOpAsyncCompound.
            if (transfering_chan_index >= 0 && ch == transfering_chan_index)
            {
                //obtain the channel index of A channel
                //IS 183 or 180, check this channel should link to A channel
                getEnv().pbx.chan_list[ch].link_chan = transfering_wait_chan;
                getEnv().pbx.chan_list[ch].async_op_compound = new GTOpAsyncCompound();
                transfering_wait_chan.link_chan = getEnv().pbx.chan_list[ch];
            }
        }

        /// <summary>
        /// Errors on either leg end the op with OP_RESULT_ERROR and the error code, but only before
        /// the target has answered.
        /// </summary>
        public override void On_RecvError(int ch, int errCode)
        {
            base.On_RecvError(ch, errCode);

            if (ch == getPBXChan().index || ch == trans_chan.index)
            {
                // Codes 100042 and 100043 are excluded and leave the op running.
                if (errCode != 100042 && errCode != 100043 && !trans_succeed)
                {
                    fireDone(ResultCode.OP_RESULT_ERROR, errCode);
                }
            }
        }

        /// <summary>
        /// Runs when a timer expires; only a timer on trans_chan is acted on.
        /// </summary>
        public override void On_Timer(int ch)
        {
            //called when user defined timer expired
            base.On_Timer(ch);
            if (ch == trans_chan.index)
            {
                // setHwCode(1) is recorded on any such timer, but the call is hung up only if it
                // is still dialing. Any idle that follows is reported by On_RecvIdle as an error,
                // because trans_succeed is still false.
                setHwCode(1);

                //timeout, check and make disconnect of dialing party
                if (_env.GetChannel(ch).ch_status == GTAPI_CHANNEL_STATE.CH_S_DIALING)
                {
                    _env.DisconnectCall(ch, 0, "", "PBX: ringing timeout in OpACDCallTransfer");
                }
            }
        }

        /// <summary>
        /// Collects keys pressed on a local-extension leg into that leg's link_dtmf and matches the
        /// buffer against feature codes: park, hook flash, blind or consult transfer to an
        /// extension or trunk, and dialplan transfer. The two halves mirror each other with the
        /// roles of _pbxChan and trans_chan swapped. Keys from a leg without link_exten are
        /// ignored, and unmatched keys stay in the buffer, so each check sees all keys since the
        /// last clear.
        /// </summary>
        public override void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks)
        {
            //detect dtmf for feature codes
            base.On_RecvDTMFKeyUp(ch, keyValue, ticks);

            if (ch == trans_chan.index && trans_chan.link_exten != null)
            {
                // Each key byte becomes the character with that code, so 53 appends '5'.
                trans_chan.link_dtmf += Convert.ToChar(keyValue).ToString();

                //check park
                SIPPBXParkingSlot ps = getEnv().pbx.getParkingSlot(trans_chan.link_dtmf);
                // Park: the caller leg is stored in the slot, and a text such as
                // CallPark:101->701; built from the user name and slot code is appended to both
                // legs' ivrKeys. The parking extension leg is then hung up and both links are
                // cleared.
                if (ps != null)
                {
                    ps.pbxChan = getPBXChan();

                    string ivrCmd = "CallPark:" + trans_chan.link_exten.UserName + "->" + ps.psDTMF + ";";
                    getPBXChan().ivrKeys += ivrCmd;
                    trans_chan.ivrKeys += ivrCmd;

                    getEnv().DisconnectCall(trans_chan.index, 0, "", "call parked in park slot in On_RecvDTMFKeyUp of OpACDCallTransfer");
                    getPBXChan().link_chan = null;
                    trans_chan.link_chan = null;
                }
                else if (getEnv().pbx.isTrunkHookFlashCode(trans_chan.link_dtmf))
                {
                    // Hook flash code: the string "X" is sent as DTMF to the other leg, and the
                    // buffer is cleared so the code is not matched again.
                    getEnv().Send_PlayDTMFStr(_pbxChan.index, "X");
                    trans_chan.link_dtmf = "";
                }
                else
                {
                    // A buffer ending with any of the four transfer codes breaks the media between
                    // the legs before the specific checks run, even if no later check matches.
                    if (trans_chan.link_dtmf.EndsWith(getEnv().pbx.blindtrans_code)
                        || trans_chan.link_dtmf.EndsWith(getEnv().pbx.consulttrans_code)
                        || trans_chan.link_dtmf.EndsWith(getEnv().pbx.trunk_blindtrans_code)
                        || trans_chan.link_dtmf.EndsWith(getEnv().pbx.trunk_consulttrans_code))
                    {
                        _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);
                    }

                    //check blind transfer
                    SIPPBXExten in_exten = getEnv().pbx.isBlindTransfer(trans_chan.link_dtmf);
                    // Blind transfer to a local extension: the target leg's compound is cleared,
                    // and a GTOpCallTransBlind is started on the caller leg with both legs and the
                    // extension.
                    if (in_exten != null)
                    {
                        trans_chan.async_op_compound = null;
                        getPBXChan().async_op_compound = new GTOpCallTransBlind(_env.pbx, _env, getPBXChan(), trans_chan, in_exten);
                        getPBXChan().async_op_compound.start();
                        return;
                    }

                    //check consult transfer
                    in_exten = getEnv().pbx.isConsultTransfer(trans_chan.link_dtmf);
                    // Consult transfer works the same way with GTOpCallTransConsult.
                    if (in_exten != null)
                    {
                        trans_chan.async_op_compound = null;
                        getPBXChan().async_op_compound = new GTOpCallTransConsult(_env.pbx, _env, getPBXChan(), trans_chan, in_exten);
                        getPBXChan().async_op_compound.start();
                        return;
                    }

                    //check trunk blind transfer
                    string trunk_num = getEnv().pbx.isTrunkBlindTransferCode(trans_chan.link_dtmf);
                    // Trunk blind transfer: the caller leg is sent a transfer to a SIP URI built
                    // from the returned number and that leg's remote host and port.
                    if (trunk_num.Length > 0)
                    {
                        GTAPIChan chan = getEnv().GetChannel(getPBXChan().index);
                        string remote_number;
                        // The caller leg's remote party is the callee if that leg originated the
                        // call, otherwise the caller.
                        if (chan.originate)
                        {
                            remote_number = chan.callee_num;
                        }
                        else
                        {
                            remote_number = chan.caller_num;
                        }
                        string sIP = GTAPIEnv.GetSIPAddressInfo(2, remote_number);
                        string sPort = GTAPIEnv.GetSIPAddressInfo(3, remote_number);
                        if (!chan.originate && !SIPPBXWinUtil.IsValidIPAddress(sIP))
                        {
                            //not registered endpoint, use IP/Port in INVITE
                            sIP = _pbxChan.sFromIP;
                            if (_pbxChan.nFromPort != 5060 && _pbxChan.nFromPort != 0)
                            {
                                sPort = _pbxChan.nFromPort.ToString();
                            }
                            else
                            {
                                sPort = "";
                            }
                        }
                        // The port is added only when known. nFromPort 5080 gives
                        // <sip:NUM@HOST:5080>, while 5060 or 0 gives <sip:NUM@HOST>.
                        if (sPort.Length > 0)
                        {
                            trunk_num = "<sip:" + trunk_num + "@" + sIP + ":" + sPort + ">";
                        }
                        else
                        {
                            trunk_num = "<sip:" + trunk_num + "@" + sIP + ">";
                        }

                        // This op stays in place after Send_Transfer; only the key buffer is
                        // cleared.
                        getEnv().Send_Transfer(_pbxChan.index, trunk_num);

                        trans_chan.link_dtmf = "";
                    }
                    else
                    {
                        //check trunk consult transfer
                        trunk_num = getEnv().pbx.isTrunkConsultTransferCode(trans_chan.link_dtmf);
                        // Trunk consult transfer hands the caller leg to GTOpCallTransConsultTrunk
                        // and clears the target leg's compound.
                        if (trunk_num.Length > 0)
                        {
                            getPBXChan().async_op_compound = new GTOpCallTransConsultTrunk(_env.pbx, _env, getPBXChan(), trans_chan, trunk_num);
                            getPBXChan().async_op_compound.start();

                            trans_chan.link_dtmf = "";
                            trans_chan.async_op_compound = null;

                        }
                        else
                        {
                            //check dialplan transfer
                            SIPPBXDialPlanWrap dp_info = getEnv().pbx.isDialplanTransfer(getEnv(),
                                trans_chan, trans_chan.link_exten.UserName,
                                trans_chan.link_exten);
                            // Dialplan transfer. trans_type 2 with an outbound plan starts
                            // GTOpCallTransConsultDP. Any other match hangs up the extension leg
                            // and sends the caller into the plan: through GTOpOutbound with the
                            // matched called ID for outbound plans, or through DoDialPlan
                            // otherwise.
                            if (dp_info != null)
                            {
                                this.LogoutText(LOG_LEVEL_APP_DEBUG, "GTOpACDCallTransfer 1: Transfer call to dialplan " + dp_info.dp.planName);
                                if (dp_info.trans_type == 2
                                    && dp_info.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                                {
                                    trans_chan.async_op_compound = null;
                                    getPBXChan().async_op_compound = new GTOpCallTransConsultDP(_env.pbx, _env, getPBXChan(), trans_chan,
                                        dp_info.dp, dp_info.called_id);

                                    getPBXChan().async_op_compound.start();

                                    return;
                                }
                                else
                                {
                                    _env.DisconnectCall(trans_chan.index, 0, "", "PBX: call transfered to dialplan in On_RecvDTMFKeyUp of OpACDCallTransfer");
                                    _pbxChan.dp = dp_info.dp;
                                    if (dp_info.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                                    {
                                        GTOpOutbound op = new GTOpOutbound(_env.pbx, _env, _pbxChan,
                                            dp_info.dp);
                                        // The outbound op gets _check_caller_extn turned off and
                                        // the called ID from the dialplan match, both set before
                                        // start.
                                        op._check_caller_extn = false;
                                        op._called_id = dp_info.called_id;
                                        _pbxChan.async_op_compound = op;
                                        _pbxChan.async_op_compound.start();
                                    }
                                    else
                                    {
                                        _env.DoDialPlan(_pbxChan.index, _pbxChan, null, null);
                                    }

                                    return;
                                }
                            }
                        }
                    }
                }

            }
            else if (ch == getPBXChan().index && getPBXChan().link_exten != null)
            {
                // Caller-side half. Keys are collected only when the caller leg is itself a local
                // extension.
                getPBXChan().link_dtmf += Convert.ToChar(keyValue).ToString();

                //check magic cancel DTMF code.
                if (getPBXChan().link_dtmf.Length >= _env.pbx.magic_cancel_code.Length
                    && getPBXChan().link_dtmf.Substring(getPBXChan().link_dtmf.Length - _env.pbx.magic_cancel_code.Length) == _env.pbx.magic_cancel_code)
                {
                    // Magic cancel: when the buffer ends with magic_cancel_code, the target leg is
                    // hung up. The length test keeps Substring in range for short buffers, and
                    // processing goes on to the checks below.
                    _env.DisconnectCall(trans_chan.index, 0, "", "PBX: magic cancel code in On_RecvDTMFKeyUp of OpACDCallTransfer");
                }

                //check park
                SIPPBXParkingSlot ps = getEnv().pbx.getParkingSlot(getPBXChan().link_dtmf);
                if (ps != null)
                {
                    // Park with roles reversed: the target leg goes into the slot and the caller's
                    // extension leg is hung up.
                    ps.pbxChan = trans_chan;

                    string ivrCmd = "CallPark:" + getPBXChan().link_exten.UserName + "->" + ps.psDTMF + ";";
                    getPBXChan().ivrKeys += ivrCmd;
                    trans_chan.ivrKeys += ivrCmd;

                    getEnv().DisconnectCall(getPBXChan().index, 0, "", "PBX: call parked in On_RecvDTMFKeyUp of OpACDCallTransfer 1");
                    getPBXChan().link_chan = null;
                    trans_chan.link_chan = null;
                }
                else if (getEnv().pbx.isTrunkHookFlashCode(_pbxChan.link_dtmf))
                {
                    getEnv().Send_PlayDTMFStr(trans_chan.index, "X");
                    _pbxChan.link_dtmf = "";
                }
                else
                {
                    if (getPBXChan().link_dtmf.EndsWith(getEnv().pbx.blindtrans_code)
                        || getPBXChan().link_dtmf.EndsWith(getEnv().pbx.consulttrans_code)
                        || getPBXChan().link_dtmf.EndsWith(getEnv().pbx.trunk_blindtrans_code)
                        || getPBXChan().link_dtmf.EndsWith(getEnv().pbx.trunk_consulttrans_code))
                    {
                        _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);
                    }

                    //check blind transfer
                    SIPPBXExten in_exten = getEnv().pbx.isBlindTransfer(getPBXChan().link_dtmf);
                    if (in_exten != null)
                    {
                        // Roles swapped: the transfer op runs on trans_chan, and the caller leg's
                        // compound is cleared.
                        getPBXChan().async_op_compound = null;
                        trans_chan.async_op_compound = new GTOpCallTransBlind(_env.pbx, _env, trans_chan, getPBXChan(), in_exten);
                        trans_chan.async_op_compound.start();
                        return;
                    }

                    //check consult transfer
                    in_exten = getEnv().pbx.isConsultTransfer(getPBXChan().link_dtmf);
                    if (in_exten != null)
                    {
                        getPBXChan().async_op_compound = null;
                        trans_chan.async_op_compound = new GTOpCallTransConsult(_env.pbx, _env, trans_chan, getPBXChan(), in_exten);
                        trans_chan.async_op_compound.start();
                        return;
                    }

                    //check trunk blind transfer
                    string trunk_num = getEnv().pbx.isTrunkBlindTransferCode(getPBXChan().link_dtmf);
                    if (trunk_num.Length > 0)
                    {
                        // Here the remote party is read from trans_chan, and the transfer is sent
                        // to trans_chan.
                        GTAPIChan chan = getEnv().GetChannel(trans_chan.index);
                        string remote_number;
                        if (chan.originate)
                        {
                            remote_number = chan.callee_num;
                        }
                        else
                        {
                            remote_number = chan.caller_num;
                        }
                        string sIP = GTAPIEnv.GetSIPAddressInfo(2, remote_number);
                        string sPort = GTAPIEnv.GetSIPAddressInfo(3, remote_number);
                        if (!chan.originate && !SIPPBXWinUtil.IsValidIPAddress(sIP))
                        {
                            //not registered endpoint, use IP/Port in INVITE
                            sIP = trans_chan.sFromIP;
                            if (trans_chan.nFromPort != 5060 && trans_chan.nFromPort != 0)
                            {
                                sPort = trans_chan.nFromPort.ToString();
                            }
                            else
                            {
                                sPort = "";
                            }
                        }
                        if (sPort.Length > 0)
                        {
                            trunk_num = "<sip:" + trunk_num + "@" + sIP + ":" + sPort + ">";
                        }
                        else
                        {
                            trunk_num = "<sip:" + trunk_num + "@" + sIP + ">";
                        }

                        getEnv().Send_Transfer(trans_chan.index, trunk_num);

                        getPBXChan().link_dtmf = "";
                    }
                    else
                    {
                        //check trunk consult transfer
                        trunk_num = getEnv().pbx.isTrunkConsultTransferCode(getPBXChan().link_dtmf);
                        if (trunk_num.Length > 0)
                        {
                            trans_chan.async_op_compound = new GTOpCallTransConsultTrunk(_env.pbx, _env, trans_chan, getPBXChan(), trunk_num);
                            trans_chan.async_op_compound.start();

                            getPBXChan().link_dtmf = "";
                            getPBXChan().async_op_compound = null;
                        }
                        else
                        {
                            //check dialplan transfer
                            SIPPBXDialPlanWrap dp_info = getEnv().pbx.isDialplanTransfer(getEnv(),
                                _pbxChan, _pbxChan.link_exten.UserName,
                                _pbxChan.link_exten);
                            if (dp_info != null)
                            {
                                LogoutText(LOG_LEVEL_APP_DEBUG, "GTOpACDCallTransfer 2: Transfer call to dialplan " + dp_info.dp.planName);

                                if (dp_info.trans_type == 2
                                    && dp_info.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                                {
                                    getPBXChan().async_op_compound = null;
                                    trans_chan.async_op_compound = new GTOpCallTransConsultDP(_env.pbx, _env, trans_chan, getPBXChan(),
                                        dp_info.dp, dp_info.called_id);

                                    trans_chan.async_op_compound.start();

                                    return;
                                }
                                else
                                {
                                    // Here the caller's extension leg is hung up and the target
                                    // leg enters the plan; the caller leg's compound is cleared
                                    // afterwards.
                                    _env.DisconnectCall(_pbxChan.index, 0, "", "PBX: call is transfered into dialplan in On_RecvDTMFKeyUp of OpACDCallTransfer 1");

                                    trans_chan.dp = dp_info.dp;
                                    if (dp_info.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                                    {
                                        GTOpOutbound op = new GTOpOutbound(_env.pbx, _env, trans_chan,
                                            dp_info.dp);
                                        op._check_caller_extn = false;
                                        op._called_id = dp_info.called_id;
                                        trans_chan.async_op_compound = op;
                                        trans_chan.async_op_compound.start();
                                    }
                                    else
                                    {
                                        _env.DoDialPlan(trans_chan.index, trans_chan, null, null);
                                    }

                                    getPBXChan().async_op_compound = null;
                                    return;
                                }
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Hold from one connected leg breaks the media and plays music on hold from moh_dir to the
        /// other leg, in random order when bRandomPlayMOH is set. Any hold_on other than 1 counts
        /// as unhold, which stops the music and reconnects with the usual Record and codec rule.
        /// Hold while the other leg is not connected is ignored.
        /// </summary>
        public override void On_RecvHolding(int ch, int hold_on)
        {
            //get party hold off
            base.On_RecvHolding(ch, hold_on);

            if (ch == trans_chan.index)
            {
                if (!_env.IsChanConnected(getPBXChan().index))
                {
                    //ignore hold off 
                    return;
                }

                //put party on hold, because I think caller want to disconnect audio
                if (hold_on == 1)
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, ch);

                    _env.Send_StartMusicOnHold(getPBXChan().index, _env.pbx.moh_dir, getEnv().pbx.pbx_sys_set.bRandomPlayMOH ? 1 : 0, 0);
                }
                else
                {
                    _env.Send_StopMusicOnHold(getPBXChan().index);

                    bool bForward = getPBXChan().Record(getEnv(), trans_chan, "");
                    bool bBackward = trans_chan.Record(getEnv(), getPBXChan(), "");
                    if (!bForward && !bBackward)
                    {
                        if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index)
                            && _env.pbx.sip_set.doRTPRelay)
                        {
                            getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                        }
                        else
                        {
                            getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                        }
                    }
                }
            }
            else if (ch == getPBXChan().index)
            {
                if (!_env.IsChanConnected(trans_chan.index))
                {
                    //ignore hold off 
                    return;
                }

                //put party on hold, because I think caller want to disconnect audio
                if (hold_on == 1)
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);

                    _env.Send_StartMusicOnHold(trans_chan.index, _env.pbx.moh_dir, getEnv().pbx.pbx_sys_set.bRandomPlayMOH ? 1 : 0, 0);
                }
                else
                {
                    _env.Send_StopMusicOnHold(trans_chan.index);
                    
                    bool bForward = getPBXChan().Record(getEnv(), trans_chan, "");
                    bool bBackward = trans_chan.Record(getEnv(), getPBXChan(), "");
                    if (!bForward && !bBackward)
                    {
                        if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index)
                            && _env.pbx.sip_set.doRTPRelay)
                        {
                            getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                        }
                        else
                        {
                            getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a transfer request that arrives on trans_chan only. The caller leg stays up as
        /// transfering_wait_chan, and the transferring leg is hung up at the end in every case.
        /// Without a replaces call ID, only the pending state is recorded, and the idle of the
        /// hung-up leg makes On_RecvIdle dial the target address. With one, the channel carrying
        /// the replaced call is searched for, and its linked party is joined to the waiting leg.
        /// </summary>
        public override void On_RecvTransfering(int ch, string sAddr, string sReplaceCallID, string sReplaceFromTag, string sReplaceToTag)
        {
            base.On_RecvTransfering(ch, sAddr, sReplaceCallID, sReplaceFromTag, sReplaceToTag);

            if (ch == trans_chan.index)
            {
                //traffic "B-T-->A" in SipX, means "A-T-->B", so we need convert to "A-I-->T"

                _env.LOG_Trace(LOG_LEVEL_APP_DEBUG, "GTOpACDCallTransfer::On_RecvTransfering : " + ch.ToString() + " " + sAddr + " " + sReplaceCallID);

                // Pending state is set before the search, so a match found below can clear it
                // again at once.
                transfering_chan_index = ch;
                transfering_wait_chan = getPBXChan();
                transfering_chan_got_idle_evt = false;
                transfering_addr = sAddr;
                transfering_replaces_callid = sReplaceCallID;
                transfering_replaces_chan = null;

                if (transfering_replaces_callid.Length > 0)
                {
                    // Media to the transferring leg is cut before the search, since that leg is
                    // hung up at the end.
                    _env.Send_DuplexDisconnect(getPBXChan().index, ch);

                    //found and disconnect channel with call_id being replaced in transfer process
                    for (int i = 0; i < _env.GetChannelCount(); i++)
                    {
                        GTAPIChan ch_repl = _env.GetChannel(i);
                        string sCallID = _env.GetChanCallID(i);
                        if (sCallID.Length > 0)
                        {
                            _env.LOG_Trace(LOG_LEVEL_APP_DEBUG, "Channel-" + i.ToString() + " CallID: " + sCallID);

                            string sCallID1;
                            // Only the part before '@' is compared, and it must appear at the
                            // start of the replaces value: a channel call ID "abc@h1" yields
                            // "abc", which matches a replaces ID "abc@h1".
                            int n = sCallID.IndexOf('@');
                            if (n >= 0)
                            {
                                sCallID1 = sCallID.Substring(0, n);
                            }
                            else
                            {
                                sCallID1 = sCallID;
                            }

                            _env.LOG_Trace(LOG_LEVEL_APP_DEBUG, "Channel-" + i.ToString() + " CallID1: " + sCallID1);

                            // Idle channels are skipped, and the first non-idle match ends the
                            // loop through the break below.
                            if (ch_repl.ch_status != GTAPI_CHANNEL_STATE.CH_S_IDLE
                                && sReplaceCallID.IndexOf(sCallID1) == 0)
                            {
                                // The replacing party is the channel linked to the matched leg,
                                // not the matched leg itself.
                                transfering_replaces_chan = _env.pbx.chan_list[i].link_chan;

                                if (transfering_replaces_chan != null)
                                {
                                    // Media between the matched leg and its linked party is cut
                                    // before either is rejoined.
                                    _env.Send_DuplexDisconnect(i, transfering_replaces_chan.index);

                                    //check replace channel status
                                    if (_env.IsChanConnected(transfering_replaces_chan.index))
                                    {
                                        // All three legs are flagged as transferred.
                                        trans_chan.transferred = true;
                                        transfering_wait_chan.transferred = true;
                                        transfering_replaces_chan.transferred = true;

                                        // Already connected: the waiting leg and the replacing
                                        // party become the watched pair at once, and the pending
                                        // state is cleared. The later idle of the hung-up
                                        // transferring leg then normally matches neither leg in
                                        // On_RecvIdle.
                                        _pbxChan = transfering_wait_chan;
                                        trans_chan = transfering_replaces_chan;

                                        getPBXChan().link_chan = trans_chan;
                                        trans_chan.link_chan = getPBXChan();        //create two-way link of channels

                                        bool bForward = getPBXChan().Record(getEnv(), trans_chan, "");
                                        bool bBackward = trans_chan.Record(getEnv(), getPBXChan(), "");
                                        if (!bForward && !bBackward)
                                        {
                                            if (getEnv().GetChanAudioCodec(getPBXChan().index) == getEnv().GetChanAudioCodec(trans_chan.index)
                                                && _env.pbx.sip_set.doRTPRelay)
                                            {
                                                getEnv().Send_RTPDuplexConnect(getPBXChan().index, trans_chan.index);
                                            }
                                            else
                                            {
                                                getEnv().Send_DuplexConnect(getPBXChan().index, trans_chan.index);
                                            }
                                        }

                                        //connect player <-> A  and channel <-> B
                                        getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                                        getEnv().Send_StopAudioEx(trans_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");

                                        if (getPBXChan().link_exten != null)
                                        {
                                            getPBXChan().link_dtmf = "";       //clear DTMF buffer
                                            getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                                        }
                                        if (trans_chan.link_exten != null)
                                        {
                                            trans_chan.link_dtmf = "";       //clear DTMF buffer
                                            getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                                        }

                                        transfering_chan_index = -1;
                                        transfering_wait_chan = null;
                                        transfering_chan_got_idle_evt = false;
                                        transfering_addr = "";
                                        transfering_replaces_callid = "";
                                        transfering_replaces_chan = null;
                                    }
                                    else
                                    {
                                        //A  <-> channel
                                        getPBXChan().async_op_compound = new GTOpCallBridge(_env.pbx, getEnv(), getPBXChan(), transfering_replaces_chan);
                                        // Not yet connected: a GTOpCallBridge takes over the
                                        // waiting leg with the replacing party. The pending state
                                        // is kept, so the replaces branch of On_RecvIdle runs when
                                        // the transferring leg goes idle.
                                        getPBXChan().async_op_compound.start();

                                        getPBXChan().link_chan = transfering_replaces_chan;
                                        transfering_replaces_chan.link_chan = getPBXChan();
                                    }

                                }

                                // The matched leg is unlinked, its compound cleared, and it is
                                // hung up, whether or not a linked party was found.
                                _env.pbx.chan_list[i].link_chan = null;
                                _env.pbx.chan_list[i].async_op_compound = null;
                                _env.DisconnectCall(i, 0, "", "PBX: call disconnected in On_RecvTransfering in OpACDCallTransfer");

                                break;
                            }
                        }
                    }
                }

                // The transferring leg is hung up in every case; the transfer branch in
                // On_RecvIdle is what handles its idle.
                getEnv().DisconnectCall(ch, 0, "", "PBX: call disconnected in On_RecvTransfering in OpACDCallTransfer 1");
            }
        }
    }
}
