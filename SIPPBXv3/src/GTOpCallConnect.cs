/*
 * Runs the talking stage of a call between two PBX channels. It links _pbxChan and trans_chan,
 * joins their media, and then reacts to events on either leg until the call ends, is parked or is
 * handed to another operation. beginOp makes the first link, stops waiting audio, tries recording
 * and joins media, then arms DTMF on legs that belong to an extension. Key presses grow a per-leg
 * digit buffer that is matched against parking slots, hook flash, transfer codes and dialplans,
 * and a hit puts a new operation into a leg's async_op_compound. A transfer request is stored in
 * the transfering_* fields by On_RecvTransfering and read by On_RecvDialing, On_RecvConnected and
 * On_RecvIdle, and several paths reset those fields to -1, null, false and empty strings.
 */
using System;
using System.Linq;
using GTAPIASM;

namespace SIPPBXv3
{
    /// <summary>
    /// Each override receives only a channel index, so each one first decides whether the event
    /// belongs to the pending transfer channel, to trans_chan or to _pbxChan, and does nothing of
    /// its own for any other channel.
    /// </summary>
    public class GTOpCallConnect : GTOpAsync
    {
        /// <summary>
        /// Second leg of the pair; the first is the base class's _pbxChan. Transfer paths in
        /// On_RecvConnected, On_RecvIdle and On_RecvTransfering reassign it, so a value read in one
        /// event may name a different channel in the next.
        /// </summary>
        public SIPPBXChan trans_chan = null;
        /// <summary>
        /// Read only in beginOp. When it is null or playMOH is false, audio is stopped with
        /// Send_StopAudioEx; when playMOH is true, Send_StopMusicOnHold is used instead.
        /// </summary>
        public SIPPBXACDHuntGroup hunt_group = null;

        //used to process transfering
        public int transfering_chan_index = -1;//index of channel which send transfering command
        /// <summary>
        /// The leg left over when the other one asks to transfer. It is the one later joined to the
        /// target, sent to an extension or to voice mail, or disconnected.
        /// </summary>
        public SIPPBXChan transfering_wait_chan = null;
        /// <summary>
        /// Set by the first idle of the pending channel that reaches the extension lookup in
        /// On_RecvIdle, and by the unanswered Replaces path. While it is true, the next such idle
        /// sends the waiting leg to voice mail instead of dialing again.
        /// </summary>
        public bool transfering_chan_got_idle_evt = false;
        /// <summary>
        /// Target taken from the transfer request. On_RecvIdle resolves it with
        /// getExtensionBySIPAddr and drops the waiting leg when no local extension matches.
        /// </summary>
        public String transfering_addr = "";
        /// <summary>
        /// A non-empty value selects the replace handling in On_RecvTransfering and On_RecvIdle. A
        /// channel matches when this string starts with that channel's call id cut at '@'.
        /// </summary>
        public String transfering_replaces_callid = "";
        /// <summary>
        /// Partner of the channel matched in that scan; it is null when no scan ran or the matched
        /// channel had no link.
        /// </summary>
        public SIPPBXChan transfering_replaces_chan = null;

        /// <summary>
        /// pbx_chan becomes _pbxChan through the base class and transChan becomes trans_chan. hg
        /// may be null; it only decides how waiting audio is stopped.
        /// </summary>
        public GTOpCallConnect(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, SIPPBXChan transChan, SIPPBXACDHuntGroup hg) :
            base(ac, env, pbx_chan, "")
        {
            trans_chan = transChan;
            hunt_group = hg;
        }

        /// <summary>
        /// Sets up the pair in a fixed order: cross-link through link_chan, clear both digit
        /// buffers, stop waiting audio on _pbxChan only, try recording, join media if recording did
        /// not, then arm DTMF.
        /// </summary>
        public override void beginOp()
        {
            base.beginOp();

            LogoutText(4, "Start perform asyncronized step - GTOpCallConnect!");

            //connect channels
            this.getPBXChan().link_chan = trans_chan;
            // link_chan is kept two-way, and the re-links later in this class also set both sides;
            // On_RecvTransfering reads it to find the partner of a matched channel.
            trans_chan.link_chan = this.getPBXChan();

            // Clearing both buffers keeps digits from an earlier step from joining new ones, since
            // On_RecvDTMFKeyUp matches with EndsWith and whole-buffer lookups; for example, a
            // stale "*" followed by a new "2" would read as "*2".
            getPBXChan().link_dtmf = "";//reset DTMF buffer for new async op
            trans_chan.link_dtmf = "";

            //stop music on hold
            if (hunt_group != null)
            {
                // Hunt groups that play music on hold stop it with the dedicated command. Every
                // other case, including a null hunt_group, uses Send_StopAudioEx with the
                // user-defined stop code.
                if (hunt_group.playMOH)
                {
                    _env.Send_StopMusicOnHold(_pbxChan.index);
                }
                else
                {
                    getEnv().Send_StopAudioEx(_pbxChan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                }
            }
            else
            {
                getEnv().Send_StopAudioEx(_pbxChan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
            }

            //if call record is turned on, both will be connected by voice record operation
            bool ret1 = getPBXChan().Record(getEnv(), trans_chan, "");
            bool ret2 = trans_chan.Record(getEnv(), getPBXChan(), "");

            // Media is joined here only when both Record calls return false; if either returns
            // true, the pair is left to the recording path, as the comment above says.
            if (!ret1 && !ret2)
            {
                // RTP relay needs equal codecs on both channels and doRTPRelay set. Equal codecs
                // with relay off, or relay on with different codecs, both take Send_DuplexConnect.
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

            //listen to DTMF events for call transfer
            if (getPBXChan().link_exten != null)
                getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
            // DTMF is armed only on legs with a link_exten, in line with On_RecvDTMFKeyUp ignoring
            // digits from legs without one.
            if (trans_chan.link_exten != null)
                getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
        }

        public override void abort()
        {
            base.abort();
            // After base.abort, a step that has run at least once and is not done is ended by
            // disconnecting _pbxChan, and _bAborting is set so a second abort does nothing more. A
            // step never performed finishes at once with OP_RESULT_ABORTED. A step that is already
            // aborting, or that is done after running, is left alone.
            if (!_bAborting && !isDone() && getPerformCount() > 0)
            {
                _bAborting = true;
                getEnv().LOG_Trace(4, "Aborting transfer in GTOpACDCallConnect::abort");
                // Unlike the never-performed case below, this path calls no fireDone itself.
                getEnv().DisconnectCall(_pbxChan.index, 0, "", "PBX: Aborting transfer in GTOpACDCallConnect");
            }
            else if (!_bAborting && this.getPerformCount() == 0)
            {
                this.fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
        }

        /// <summary>
        /// Finishes a pending transfer when its target answers. Only an event on
        /// transfering_chan_index counts, and the op then serves the waiting leg and that channel
        /// as its new pair.
        /// </summary>
        public override void On_RecvConnected(int ch)
        {
            base.On_RecvConnected(ch);
            //Since the step might be interrupted, it will lose the event for first channel
            //So, we need to consider when a transfering comes in while re-connecting.
            if (transfering_chan_index >= 0 && ch == transfering_chan_index)//channel has been answered!
            {
                //switch back channel id
                _pbxChan = this.transfering_wait_chan;
                // The new trans_chan is whatever chan_list holds at the pending index, which
                // On_RecvTransfering set to the sender and On_RecvIdle may have moved.
                trans_chan = getEnv().pbx.chan_list[this.transfering_chan_index];

                //connect transfering_wait_chan and transfering_chan
                getPBXChan().link_chan = trans_chan;
                trans_chan.link_chan = getPBXChan();

                //if call record is turned on, both will be connected by voice record operation
                bool ret1 = getPBXChan().Record(getEnv(), trans_chan, "");
                bool ret2 = trans_chan.Record(getEnv(), getPBXChan(), "");

                // Same join rule as beginOp: media is connected only if neither leg started a
                // recording, using RTP relay only for equal codecs with doRTPRelay set.
                if (!ret1 && !ret2)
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

                //stop music on hold
                getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, ""); //first, stop current audio

                //listen to DTMF events for call transfer
                if (getPBXChan().link_exten != null)
                {
                    getPBXChan().link_dtmf = "";//reset buffer for new event
                    getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                }
                if (trans_chan.link_exten != null)
                {
                    trans_chan.link_dtmf = "";//reset buffer for new event
                    getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                }

                //reset transfering information in case received collision idle!
                transfering_chan_index = -1;
                // The pending state is cleared only after the new pair is joined. With
                // transfering_chan_index back at -1, a later idle on either channel is handled as
                // an ordinary leg idle in On_RecvIdle.
                transfering_wait_chan = null;
                transfering_chan_got_idle_evt = false;
                transfering_addr = "";
                transfering_replaces_callid = "";
                transfering_replaces_chan = null;
            }
        }

        /// <summary>
        /// Three cases are checked in order. An idle on the pending transfer channel runs the
        /// transfer, an idle on trans_chan parks or ends _pbxChan, and an idle on _pbxChan parks or
        /// ends trans_chan.
        /// </summary>
        public override void On_RecvIdle(int ch, int code, String desc)
        {
            base.On_RecvIdle(ch, code, desc);
            if (transfering_chan_index >= 0 && ch == transfering_chan_index)//call transfering has completed
            {
                String log;
                SIPPBXExten exten;
                VoiceMailBox vmb;

                //is call replace
                if (this.transfering_replaces_callid.Length > 0 
                    && this.transfering_replaces_chan != null)
                {
                    // With a Replaces id and a known replaced channel, the outcome depends on
                    // whether that channel is connected: a connected channel is joined to the
                    // waiting leg now, otherwise it becomes the new pending target.
                    if (_env.IsChanConnected(transfering_replaces_chan.index))//the channel in replaced call has been answered!
                    {
                        //switch back channel id
                        _pbxChan = this.transfering_wait_chan;
                        trans_chan = this.transfering_replaces_chan;

                        //connect transfering_wait_chan and transfering_chan
                        getPBXChan().link_chan = trans_chan;
                        trans_chan.link_chan = getPBXChan();

                        //if call record is turned on, both will be connected by voice record operation
                        bool ret1 = getPBXChan().Record(getEnv(), trans_chan, "");
                        bool ret2 = trans_chan.Record(getEnv(), getPBXChan(), "");

                        // Same join rule as beginOp, applied to the waiting leg and the replaced
                        // channel.
                        if (!ret1 && !ret2)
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

                        //stop music on hold
                        getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, ""); //first, stop current audio

                        //listen to DTMF events for call transfer
                        if (getPBXChan().link_exten != null)
                        {
                            getPBXChan().link_dtmf = "";//reset buffer for new event
                            getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                        }
                        if (trans_chan.link_exten != null)
                        {
                            trans_chan.link_dtmf = "";//reset buffer for new event
                            getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                        }

                        //reset transfering information in case received collision idle!
                        transfering_chan_index = -1;
                        transfering_wait_chan = null;
                        transfering_chan_got_idle_evt = false;
                        transfering_addr = "";
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;
                    }
                    else
                    {
                        // The replaced channel is adopted as trans_chan and as the pending index,
                        // with the idle flag already true and the Replaces fields cleared. Its
                        // answer is then caught by On_RecvConnected, and an idle on it goes
                        // through the extension lookup straight to the voice-mail branch. Media is
                        // joined at once, without the codec check used elsewhere.
                        trans_chan = transfering_replaces_chan;
                        this.transfering_chan_index = this.trans_chan.index;
                        this.transfering_wait_chan = this._pbxChan;
                        transfering_chan_got_idle_evt = true;
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;
                        if (_env.pbx.sip_set.doRTPRelay)
                        {
                            _env.Send_RTPDuplexConnect(_pbxChan.index, trans_chan.index);
                        }
                        else
                        {
                            _env.Send_DuplexConnect(_pbxChan.index, trans_chan.index);
                        }
                    }

                    // Returning here keeps a Replaces transfer out of the extension lookup below,
                    // even though transfering_addr was also set.
                    return;
                }

                //find destination extension
                exten = getEnv().pbx.getExtensionBySIPAddr(transfering_addr);
                // An address that is not a local extension ends the transfer: the waiting leg is
                // disconnected, the op reports OP_RESULT_SUCCESS and the pending state is cleared.
                if (exten == null)
                {
                    log = "GTOpCallConnect => Transfering to address " + transfering_addr + " is not an extension of local PBX! Call Transfering Failed!";
                    LogoutText(3, log);

                    // transfering_wait_chan is read here before the reset below sets it to null,
                    // so these steps have to stay in this order.
                    getEnv().DisconnectCall(this.transfering_wait_chan.index, 0, "", "PBX: " + log);
                    this.fireDone(ResultCode.OP_RESULT_SUCCESS, 0);

                    //reset transfering information
                    transfering_chan_index = -1;
                    transfering_wait_chan = null;
                    transfering_chan_got_idle_evt = false;
                    transfering_addr = "";
                    transfering_replaces_callid = "";
                    transfering_replaces_chan = null;
                    return;
                }

                // vmb can be null. Both the unregistered-extension fallback and the later-idle
                // branch test it before starting GTOpVMB.
                vmb = exten.vmb; //get vmb of destination extension

                // The flag separates the first idle of the pending channel from later ones: the
                // first tries to reach the extension, and a later one goes to voice mail.
                if (transfering_chan_got_idle_evt == false)//first idle event, then transfer call to the extension at that PBX
                {
                    // The waiting leg's channel info is read before anything changes and is the
                    // source for caller_id and callee_id below.
                    GTAPIChan wait_chan_info = getEnv().GetChannel(this.transfering_wait_chan.index);
                    transfering_chan_got_idle_evt = true;

                    //we need to keep current audio connected to destiation extension
                    if (transfering_wait_chan.async_op_compound == null)//a direct transfer
                    {
                        // A waiting leg without its own operation gets a GTOpDialExten after its
                        // audio is stopped. The pending fields are kept and the flag stays true,
                        // so a further idle on transfering_chan_index takes the voice-mail branch.
                        getEnv().Send_StopAudioEx(transfering_wait_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                        transfering_wait_chan.async_op_compound = new GTOpDialExten(getEnv().pbx, getEnv(), this.transfering_wait_chan, null, exten);
                        transfering_wait_chan.async_op_compound.start();
                    }
                    else//a converted transfer
                    {
                        // The waiting leg already has an operation, so the extension is reached
                        // over a newly seized outbound channel; SeizeChannelForOutbound is given
                        // the current pending index.
                        SIPPBXChan chan = _env.pbx.SeizeChannelForOutbound(_env, transfering_chan_index);
                        if (chan != null)
                        {
                            // From here on, transfering_chan_index names the seized channel. The
                            // codec, media and MakeExtensionCall steps below address that channel
                            // until the reset at the end of this branch.
                            this.transfering_chan_index = chan.index;//update channel
                            // ResetAll gives the seized channel the waiting leg's unique_call_id
                            // and call_dir, and the two channels are then cross-linked.
                            chan.ResetAll(transfering_wait_chan.unique_call_id, transfering_wait_chan.call_dir, getEnv().pbx, exten);
                            chan.link_exten = exten;
                            chan.link_chan = transfering_wait_chan;
                            transfering_wait_chan.link_chan = chan;
                        }
                        else
                        {
                            // Without a free channel, the waiting leg is disconnected and the
                            // transfer ends with OP_RESULT_SUCCESS, as for an unknown address.
                            log = "GTOpCallConnect => Transfering to address " + transfering_addr + " Failed because there is no free channel to call out!";
                            LogoutText(3, log);

                            getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: " + log);
                            this.fireDone(ResultCode.OP_RESULT_SUCCESS, 0);

                            //reset transfering information
                            transfering_chan_index = -1;
                            transfering_wait_chan = null;
                            transfering_chan_got_idle_evt = false;
                            transfering_addr = "";
                            transfering_replaces_callid = "";
                            transfering_replaces_chan = null;
                            return;
                        }


                        // caller_id comes from the waiting leg's channel info read above and is
                        // used only when the extension is called.
                        String caller_id = SIPPBXWinUtil.BuildCallerID(wait_chan_info, "");

                        // A registered extension is called on the seized channel. An unregistered
                        // one falls back to its voice mailbox, and without a mailbox the waiting
                        // leg is disconnected.
                        if (exten.IsRegistered() && chan != null) //call bridged extension
                        {
                            String callee_id = SIPPBXWinUtil.BuildCalleeID(wait_chan_info, exten, getEnv().pbx.chan_list[transfering_wait_chan.index]);
                            // The seized channel's codec is set from the extension and the waiting
                            // leg before media is joined and the call is placed.
                            SIPPBXWinUtil.SetChanAudioCodec(exten, _env, _env.pbx, _env.pbx.chan_list[transfering_chan_index], transfering_wait_chan);

                            if (_env.pbx.sip_set.doRTPRelay)
                            {
                                // The waiting leg is joined to the seized channel before
                                // MakeExtensionCall, by RTP relay when doRTPRelay is set and with
                                // no codec comparison.
                                getEnv().Send_RTPDuplexConnect(transfering_wait_chan.index, transfering_chan_index);
                            }
                            else
                            {
                                getEnv().Send_DuplexConnect(transfering_wait_chan.index, transfering_chan_index);
                            }

                            //set ext to BUSY in case other call goes into
                            //almost kin to direct-inward-dial, but the latter will reject!!!
                            getEnv().pbx.SetExtenCallingState(exten, getEnv(), 30);

                            // The call goes out on the seized channel with the callee_id and
                            // caller_id built from the waiting leg.
                            getEnv().pbx.MakeExtensionCall(getEnv(), transfering_chan_index, callee_id, caller_id, exten);
                        }
                        else if (vmb != null)
                        {
                            // Voice mail replaces the waiting leg's operation; the links to the
                            // seized channel set above are not undone here.
                            transfering_wait_chan.async_op_compound = new GTOpVMB(getEnv().pbx, getEnv(), transfering_wait_chan, vmb);
                            transfering_wait_chan.async_op_compound.start();
                        }
                        else
                        {
                            getEnv().DisconnectCall(transfering_wait_chan.index, 0, "","PBX: VMB is null in On_RecvIdle of CallConnect");
                            this.fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                        }

                        //reset transfering information
                        transfering_chan_index = -1;
                        transfering_wait_chan = null;
                        transfering_chan_got_idle_evt = false;
                        transfering_addr = "";
                        transfering_replaces_callid = "";
                        transfering_replaces_chan = null;

                        return;
                    }

                }//second time idle event, then transfer current call to voice mail box
                else
                {
                    // On a later idle, the waiting leg goes to voice mail if the extension has a
                    // mailbox. Otherwise it is disconnected and the op reports OP_RESULT_SUCCESS.
                    if (vmb != null)//has VMB
                    {
                        transfering_wait_chan.async_op_compound = new GTOpVMB(getEnv().pbx, getEnv(), transfering_wait_chan, vmb);
                        transfering_wait_chan.async_op_compound.start();
                    }
                    else
                    {
                        getEnv().DisconnectCall(transfering_wait_chan.index, 0, "", "PBX: VMB is null in On_RecvIdle of CallConnect 1");
                        this.fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                    }

                    //reset transfering information
                    transfering_chan_index = -1;
                    transfering_wait_chan = null;
                    transfering_chan_got_idle_evt = false;
                    transfering_addr = "";
                    transfering_replaces_callid = "";
                    transfering_replaces_chan = null;
                    return;
                }
            }
            else if (ch == this.trans_chan.index) //animous channel idle
            {
                //Does it parked?
                SIPPBXParkingSlot slot = getEnv().pbx.IsPBXChanInParkingSlot(getPBXChan());
                // When trans_chan ends, _pbxChan is checked for a parking slot. If it is in one,
                // it gets a GTOpCallPark as its operation and this handler stops without fireDone.
                if (slot != null)
                {
                    getPBXChan().async_op_compound = new GTOpCallPark(_env.pbx, _env, _pbxChan, slot);
                    getPBXChan().async_op_compound.start();
                    return;
                }

                // Otherwise a still-connected _pbxChan is disconnected, and the op finishes here
                // only when that leg is already down.
                if (getEnv().IsChanConnected(getPBXChan().index))
                    getEnv().DisconnectCall(getPBXChan().index, 0, "", "PBX: park slot is null in On_RecvIdle of CallConnect");
                else
                    fireDone(ResultCode.OP_RESULT_SUCCESS, 0);

            }
            else if (ch == this.getPBXChan().index)
            {
                //Does it parked?
                SIPPBXParkingSlot slot = getEnv().pbx.IsPBXChanInParkingSlot(trans_chan);
                // Mirror of the case above with the legs swapped: a parked trans_chan gets
                // GTOpCallPark; if it is not parked, it is disconnected when connected, and the op
                // finishes only when it is not.
                if (slot != null)
                {
                    trans_chan.async_op_compound = new GTOpCallPark(_env.pbx, _env, trans_chan, slot);
                    trans_chan.async_op_compound.start();
                    return;
                }

                if (getEnv().IsChanConnected(trans_chan.index))
                    getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: park slot is null in On_RecvIdle of CallConnect 1");
                else
                    fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
            }

        }

        public override void On_RecvDialing(int ch, String sCaller, String sCallee)
        {
            base.On_RecvDialing(ch, sCaller, sCallee);

            //current transferee has been answered!
            if (transfering_chan_index >= 0 && ch == transfering_chan_index)
            {
                // The dialing channel is linked to the waiting leg both ways and given an empty
                // GTOpAsyncCompound, which replaces any operation it had.
                getEnv().pbx.chan_list[ch].link_chan = this.transfering_wait_chan;
                getEnv().pbx.chan_list[ch].async_op_compound = new GTOpAsyncCompound();
                transfering_wait_chan.link_chan = getEnv().pbx.chan_list[ch];
            }
        }

        /// <summary>
        /// Two mirrored branches: digits from trans_chan act on _pbxChan as the leg to be moved,
        /// and digits from _pbxChan act on trans_chan. Each branch appends the digit to the
        /// pressing leg's buffer and tries parking, hook flash, extension blind and consult
        /// transfer, trunk blind and consult transfer, then dialplan transfer, returning on the
        /// first hit. With no hit, the digits stay in the buffer for the next key.
        /// </summary>
        public override void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks)
        {
            base.On_RecvDTMFKeyUp(ch, keyValue, ticks);

            if (ch == trans_chan.index && trans_chan.link_exten != null) //dtmf event from animous channel
            {
                // Convert.ToChar turns the key byte into a character, so the buffer holds the
                // digits as text; for example, "*2" followed by key '1' becomes "*21".
                trans_chan.link_dtmf += Convert.ToChar(keyValue).ToString();

                //check if any parking slot match DTMF digits --> call parking with BLF
                SIPPBXParkingSlot slot = getEnv().pbx.getParkingSlot(trans_chan.link_dtmf);
                // A buffer that getParkingSlot resolves parks the other leg: that leg becomes
                // slot.pbxChan, the pressing leg is disconnected and both links are cleared.
                if (slot != null)
                {
                    slot.pbxChan = getPBXChan();

                    //attachment be used in CDR
                    String attchmt = "CallPark:" + trans_chan.link_exten.UserName + "->" + slot.psDTMF + ";";
                    // The same CDR text goes to both legs' ivrKeys; for example, extension user
                    // 101 parking into slot code 701 appends "CallPark:101->701;".
                    getPBXChan().ivrKeys += attchmt;
                    trans_chan.ivrKeys += attchmt;
                    getEnv().DisconnectCall(trans_chan.index, 0, "", "PBX: Call parked in CallConnect");

                    getPBXChan().link_chan = null;
                    trans_chan.link_chan = null;
                    return ;
                }

                //is hook flash code?
                if (getEnv().pbx.isTrunkHookFlashCode(trans_chan.link_dtmf))
                {
                    // A hook flash code sends the DTMF string "X" toward _pbxChan and empties the
                    // buffer, so the code is not matched again on the next key.
                    getEnv().Send_PlayDTMFStr(_pbxChan.index, "X");
                    trans_chan.link_dtmf = "";
                    return;
                }

                //check if any call transfer DTMF digits
                if (trans_chan.link_dtmf.EndsWith(getEnv().pbx.blindtrans_code))//blind transfer
                {
                    // A buffer ending in any of the four pbx transfer codes breaks the media
                    // between the legs but neither returns nor clears the buffer, so the lookups
                    // below still run and later digits extend the same buffer.
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);//disconnect two channels for call transfer feature support
                }
                else if (trans_chan.link_dtmf.EndsWith(getEnv().pbx.consulttrans_code))//consult transfer
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);//disconnect two channels for call transfer feature support

                }
                else if (trans_chan.link_dtmf.EndsWith(getEnv().pbx.trunk_blindtrans_code))//blind transfer to trunk peer
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);//disconnect two channels for call transfer feature support
                }
                else if (trans_chan.link_dtmf.EndsWith(getEnv().pbx.trunk_consulttrans_code))//consult transfer
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);//disconnect two channels for call transfer feature support

                }

                SIPPBXExten exten;


                //is blind transfer ?
                exten = getEnv().pbx.isBlindTransfer(trans_chan.link_dtmf);

                // A blind transfer match puts GTOpCallTransBlind on _pbxChan, the leg being moved,
                // with trans_chan as its second channel, and clears trans_chan's operation.
                if (exten != null)
                {
                    trans_chan.async_op_compound = null;
                    getPBXChan().async_op_compound = new GTOpCallTransBlind(_env.pbx, _env, _pbxChan, trans_chan, exten);
                    getPBXChan().async_op_compound.start();
                    return;
                }

                // A consult transfer is set up the same way, with GTOpCallTransConsult.
                exten = getEnv().pbx.isConsultTransfer(trans_chan.link_dtmf);
                if (exten != null)
                {
                    trans_chan.async_op_compound = null;
                    getPBXChan().async_op_compound = new GTOpCallTransConsult(_env.pbx, _env, _pbxChan, trans_chan, exten);
                    getPBXChan().async_op_compound.start();
                    return;
                }

                String peer_num_transfer;

                //is blind transfer to trunk peer?
                peer_num_transfer = getEnv().pbx.isTrunkBlindTransferCode(trans_chan.link_dtmf);

                // isTrunkBlindTransferCode gives the peer number or an empty string. A number is
                // turned into a SIP URI built from _pbxChan's channel info and sent to _pbxChan
                // with Send_Transfer.
                if (peer_num_transfer.Length > 0)
                {
                    GTAPIChan transfer_chan_info = getEnv().GetChannel(_pbxChan.index);
                    String caller_or_callee;
                    // An originating channel takes transfer_addr and transfer_port from
                    // callee_num, and any other channel takes them from caller_num.
                    if (transfer_chan_info.originate)
                    {
                        caller_or_callee = transfer_chan_info.callee_num;
                    }
                    else
                    {
                        caller_or_callee = transfer_chan_info.caller_num;
                    }

                    String transfer_addr = GTAPIEnv.GetSIPAddressInfo(2, caller_or_callee);
                    String transfer_port = GTAPIEnv.GetSIPAddressInfo(3, caller_or_callee);

                    // For an incoming channel whose transfer_addr is not a valid IP address,
                    // sFromIP replaces it. nFromPort is kept unless it is 0 or 5060, the standard
                    // SIP port, in which case no port is written.
                    if (!transfer_chan_info.originate && !SIPPBXWinUtil.IsValidIPAddress(transfer_addr))
                    {
                        transfer_addr = _pbxChan.sFromIP;
                        if (_pbxChan.nFromPort != 5060 && _pbxChan.nFromPort != 0)
                        {
                            transfer_port = _pbxChan.nFromPort.ToString();
                        }
                        else
                        {
                            transfer_port = "";
                        }
                    }

                    if (transfer_port.Length > 0)
                    {
                        // For example, peer "200", host HOST and port "5070" give
                        // "<sip:200@HOST:5070>"; with an empty port the result is
                        // "<sip:200@HOST>".
                        peer_num_transfer = "<sip:" + peer_num_transfer + "@" + transfer_addr + ":" + transfer_port + ">";
                    }
                    else
                    {
                        peer_num_transfer = "<sip:" + peer_num_transfer + "@" + transfer_addr + ">";
                    }

                    // The transfer request goes to _pbxChan and the buffer is cleared; no new
                    // operation is started for either leg here.
                    getEnv().Send_Transfer(_pbxChan.index, peer_num_transfer);
                    trans_chan.link_dtmf = "";

                    return;
                }

                peer_num_transfer = getEnv().pbx.isTrunkConsultTransferCode(trans_chan.link_dtmf);

                if (peer_num_transfer.Length > 0)
                {
                    // A trunk consult code starts GTOpCallTransConsultTrunk on _pbxChan with the
                    // peer number, then clears the buffer and trans_chan's operation.
                    _pbxChan.async_op_compound = new GTOpCallTransConsultTrunk(_env.pbx, _env, _pbxChan, trans_chan, peer_num_transfer);
                    _pbxChan.async_op_compound.start();
                    trans_chan.link_dtmf = "";
                    trans_chan.async_op_compound = null;
                    return;
                }

                //is dialplan transfer ?
                SIPPBXDialPlanWrap dialplan = getEnv().pbx.isDialplanTransfer(getEnv(), trans_chan, trans_chan.link_exten.UserName, trans_chan.link_exten);

                // The dialplan lookup uses the pressing leg and its extension's UserName. Once a
                // dialplan is found, this handler returns on either path below.
                if (dialplan != null)
                {
                    this.LogoutText(4, "GTOpCallConnect 1: Transfer call to dialplan " + dialplan.dp.planName);

                    //convert transfer
                    if (dialplan.trans_type == 2 && dialplan.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                    {
                        // trans_type 2 with an outbound dialplan keeps both legs up and hands them
                        // to GTOpCallTransConsultDP on _pbxChan. Any other match disconnects
                        // trans_chan and routes _pbxChan alone.
                        getPBXChan().async_op_compound = new GTOpCallTransConsultDP(
                            _env.pbx, _env, _pbxChan, trans_chan, dialplan.dp, dialplan.called_id);
                        getPBXChan().async_op_compound.start();
                    }
                    else
                    {
                        //disconnect two channels for call transfer feature support
                        _env.Send_DuplexDisconnect(_pbxChan.index, trans_chan.index);
                        _env.DisconnectCall(trans_chan.index, 0, "", "PBX: DialplanTransfer in CallConnect");

                        _pbxChan.dp = dialplan.dp;//copy dp to use IVR and callerid out extension

                        if (dialplan.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                        {
                            // An outbound dialplan routes _pbxChan through GTOpOutbound to
                            // dialplan.called_id; other directions go to DoDialPlan with null
                            // extra arguments.
                            GTOpOutbound outbound_op = new GTOpOutbound(_env.pbx, _env, _pbxChan, dialplan.dp);
                            outbound_op._check_caller_extn = false; //-- Should check it at routing in View.
                            outbound_op._called_id = dialplan.called_id;
                            _pbxChan.async_op_compound = outbound_op;
                            _pbxChan.async_op_compound.start();
                        }
                        else
                        {
                            _env.DoDialPlan(_pbxChan.index, _pbxChan, null, null);
                        }
                    }

                    //dailplan has been entered!
                    return;
                }
            }
            else if (ch == getPBXChan().index && getPBXChan().link_exten != null)//dtmf event from trunk channel
            {
                // Same sequence with the roles swapped: digits collect in _pbxChan's buffer, and
                // trans_chan is the leg that is parked, transferred or routed.
                getPBXChan().link_dtmf += Convert.ToChar(keyValue).ToString();

                //check if any parking slot match DTMF digits --> call parking with BLF
                SIPPBXParkingSlot slot = getEnv().pbx.getParkingSlot(getPBXChan().link_dtmf);
                if (slot != null)
                {
                    // Here trans_chan is the parked leg, and _pbxChan, the pressing leg, is
                    // disconnected.
                    slot.pbxChan = trans_chan;

                    //attachment be used in CDR
                    String attchmt = "CallPark:" + getPBXChan().link_exten.UserName + "->" + slot.psDTMF + ";";
                    getPBXChan().ivrKeys += attchmt;
                    trans_chan.ivrKeys += attchmt;
                    getEnv().DisconnectCall(getPBXChan().index, 0, "", "PBX: call parked in CallConnect"); ;
                    getPBXChan().link_chan = null;
                    trans_chan.link_chan = null;
                    return;
                }


                //is hook flash code?
                if (getEnv().pbx.isTrunkHookFlashCode(this._pbxChan.link_dtmf))
                {
                    // In this branch the "X" string goes toward trans_chan.
                    getEnv().Send_PlayDTMFStr(trans_chan.index, "X");
                    _pbxChan.link_dtmf = "";
                    return;
                }

                //check if any call transfer DTMF digits
                if (getPBXChan().link_dtmf.EndsWith(getEnv().pbx.blindtrans_code))//blind transfer
                {
                    // As in the first branch, only the media is broken here, and the lookups below
                    // still run.
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);//disconnect two channels for call transfer feature support

                }
                else if (getPBXChan().link_dtmf.EndsWith(getEnv().pbx.consulttrans_code))//consult transfer
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);//disconnect two channels for call transfer feature support

                }
                else if (getPBXChan().link_dtmf.EndsWith(getEnv().pbx.trunk_blindtrans_code))//blind transfer to trunk peer
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);//disconnect two channels for call transfer feature support

                }
                else if (getPBXChan().link_dtmf.EndsWith(getEnv().pbx.trunk_consulttrans_code))//consult transfer
                {
                    _env.Send_DuplexDisconnect(getPBXChan().index, trans_chan.index);//disconnect two channels for call transfer feature support

                }

                SIPPBXExten exten;

                //is blind transfer ?
                exten = getEnv().pbx.isBlindTransfer(getPBXChan().link_dtmf);

                if (exten != null)
                {
                    getPBXChan().async_op_compound = null;
                    // The transfer op goes on trans_chan with _pbxChan as its second channel, and
                    // _pbxChan's operation is cleared.
                    trans_chan.async_op_compound = new GTOpCallTransBlind(_env.pbx, _env, trans_chan, _pbxChan, exten);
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


                String peer_num_transfer;

                //is blind transfer to trunk peer?
                peer_num_transfer = getEnv().pbx.isTrunkBlindTransferCode(getPBXChan().link_dtmf);

                if (peer_num_transfer.Length > 0)
                {
                    // transfer_addr and transfer_port come from trans_chan's channel info, with
                    // trans_chan's sFromIP and nFromPort as the fallback, under the same rules as
                    // the first branch.
                    GTAPIChan transfer_chan_info = getEnv().GetChannel(trans_chan.index);
                    String caller_or_callee;
                    if (transfer_chan_info.originate)
                    {
                        caller_or_callee = transfer_chan_info.callee_num;
                    }
                    else
                    {
                        caller_or_callee = transfer_chan_info.caller_num;
                    }

                    String transfer_addr = GTAPIEnv.GetSIPAddressInfo(2, caller_or_callee);
                    String transfer_port = GTAPIEnv.GetSIPAddressInfo(3, caller_or_callee);

                    if (!transfer_chan_info.originate && !SIPPBXWinUtil.IsValidIPAddress(transfer_addr))
                    {
                        transfer_addr = trans_chan.sFromIP;
                        if (trans_chan.nFromPort != 5060 && trans_chan.nFromPort != 0)
                        {
                            transfer_port = trans_chan.nFromPort.ToString();
                        }
                        else
                        {
                            transfer_port = "";
                        }
                    }

                    if (transfer_port.Length > 0)
                    {
                        peer_num_transfer = "<sip:" + peer_num_transfer + "@" + transfer_addr + ":" + transfer_port + ">";
                    }
                    else
                    {
                        peer_num_transfer = "<sip:" + peer_num_transfer + "@" + transfer_addr + ">";
                    }

                    // Send_Transfer goes to trans_chan, and _pbxChan's buffer is cleared.
                    getEnv().Send_Transfer(trans_chan.index, peer_num_transfer);
                    getPBXChan().link_dtmf = "";

                    return;
                }

                peer_num_transfer = getEnv().pbx.isTrunkConsultTransferCode(getPBXChan().link_dtmf);

                if (peer_num_transfer.Length > 0)
                {
                    // GTOpCallTransConsultTrunk runs on trans_chan, and _pbxChan's operation is
                    // cleared.
                    trans_chan.async_op_compound = new GTOpCallTransConsultTrunk(_env.pbx, _env, trans_chan, _pbxChan, peer_num_transfer);
                    trans_chan.async_op_compound.start();
                    getPBXChan().link_dtmf = "";
                    getPBXChan().async_op_compound = null;
                    return;
                }

                //is dialplan transfer ?
                SIPPBXDialPlanWrap dialplan = getEnv().pbx.isDialplanTransfer(getEnv(), _pbxChan, _pbxChan.link_exten.UserName, _pbxChan.link_exten);

                if (dialplan != null)
                {
                    this.LogoutText(4, "GTOpCallConnect 1: Transfer call to dialplan " + dialplan.dp.planName);

                    //convert transfer
                    if (dialplan.trans_type == 2 && dialplan.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                    {
                        getPBXChan().async_op_compound = null;
                        // Unlike the first branch, the pressing leg's operation is cleared before
                        // the consult op starts on the other leg.
                        trans_chan.async_op_compound = new GTOpCallTransConsultDP(_env.pbx, _env, trans_chan, _pbxChan, dialplan.dp, dialplan.called_id);
                        trans_chan.async_op_compound.start();
                    }
                    else
                    {
                        //disconnect two channels for call transfer feature support
                        _env.Send_DuplexDisconnect(_pbxChan.index, trans_chan.index);
                        // _pbxChan is disconnected and trans_chan takes over the dialplan;
                        // _pbxChan's operation is cleared at the end of this path.
                        _env.DisconnectCall(_pbxChan.index, 0, "", "PBX: DialplanTransfer in CallConnect");

                        trans_chan.dp = dialplan.dp;//copy dp to use IVR and callerid out extension

                        // trans_chan is routed by the dialplan's direction, as in the first
                        // branch.
                        if (dialplan.dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                        {
                            GTOpOutbound outbound_op = new GTOpOutbound(_env.pbx, _env, trans_chan, dialplan.dp);
                            outbound_op._check_caller_extn = false; //-- Should check it at routing in View.
                            outbound_op._called_id = dialplan.called_id;
                            trans_chan.async_op_compound = outbound_op;

                            trans_chan.async_op_compound.start();

                        }
                        else
                        {
                            _env.DoDialPlan(trans_chan.index, trans_chan, null, null);
                        }

                        getPBXChan().async_op_compound = null;
                    }

                    //dialplan has been entered!
                    return;
                }
            }
        }

        //This function will processed some big issues, for example, hold.
        //extension holding:
        //1. if user holds another side, we need to send HOLD command when the channel connected
        //2. if other side of this extension hold this side ==> this side should be released!
        //It also can solve sip device status issues!
        public override void On_RecvHolding(int ch, int hold_on)
        {
            // Hold is mirrored to the other leg. Send_Hold is issued both to hold and to release.
            // A hold is passed on only while the reporting leg reads as held by its far end, and a
            // release only while the other leg reads as held. Events that change nothing send nothing.
            base.On_RecvHolding(ch, hold_on);
            // Both channel states are read on every event, because the decision for one leg
            // depends on the other leg's status.
            GTAPIChan main_info = _env.GetChannel(getPBXChan().index);
            GTAPIChan trans_info = _env.GetChannel(trans_chan.index);

            // For example, trans_chan reports hold_on 1 while its status is CH_S_HELD_REMOTE, so
            // Send_Hold goes to _pbxChan. If trans_chan then reports hold_on 0 and _pbxChan reads
            // CH_S_HELD_LOCAL, Send_Hold goes to _pbxChan again to release it.
            if (ch == trans_chan.index && hold_on == 1 && (trans_info.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE))
            {
                _env.Send_Hold(getPBXChan().index);
            }
            else if (ch == trans_chan.index && hold_on == 0 && (main_info.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL))
            {
                _env.Send_Hold(getPBXChan().index);
            }
            else if (ch == getPBXChan().index && hold_on == 1 && (main_info.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE))
            {
                _env.Send_Hold(trans_chan.index);
            }
            else if (ch == getPBXChan().index && hold_on == 0 && (trans_info.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL))
            {
                _env.Send_Hold(trans_chan.index);
            }
        }

        /// <summary>
        /// Stores an incoming transfer request from either leg. Without a Replaces id it only
        /// records the request and disconnects the sender, so an idle on the sender can then match
        /// transfering_chan_index in On_RecvIdle. With a Replaces id it first looks for the channel
        /// carrying the replaced call and joins that channel's partner to the waiting leg.
        /// </summary>
        public override void On_RecvTransfering(int ch, String sAddr, String sReplaceCallID, String sReplaceFromTag, String sReplaceToTag)
        {
            base.On_RecvTransfering(ch, sAddr, sReplaceCallID, sReplaceFromTag, sReplaceToTag);

            // _pbxChan is accepted as sender only when it has a link_exten; the trans_chan branch
            // below has no such test.
            if (ch == getPBXChan().index && getPBXChan().link_exten != null) //call transfering from animous channel
            {
                _env.LOG_Trace(4, "GTOpCallConnect::On_RecvTransfering : " + ch + " " + sAddr + " " + sReplaceCallID);

                // The sender becomes the pending channel and the other leg becomes the waiting
                // one; the idle flag and any earlier replaced channel are cleared.
                transfering_chan_index = ch;
                transfering_wait_chan = this.trans_chan;
                this.transfering_chan_got_idle_evt = false;
                this.transfering_addr = sAddr;
                transfering_replaces_callid = sReplaceCallID;
                transfering_replaces_chan = null;

                if (this.transfering_replaces_callid.Length > 0)
                {
                    // Media between the waiting leg and the sender is broken before the scan.
                    this._env.Send_DuplexDisconnect(trans_chan.index, ch);
                    // Every channel index is scanned. A channel counts when it has a non-empty
                    // call id, is not idle, and sReplaceCallID starts with that call id cut at
                    // '@'; for example, call id "abc@HOST" gives "abc", which matches a Replaces
                    // id "abc@HOST".
                    for (int iPos = 0; iPos < this._env.GetChannelCount(); iPos++)
                    {
                        GTAPIChan ch_info = this._env.GetChannel(iPos);
                        String callid = this._env.GetChanCallID(iPos);
                        if (callid.Length > 0)
                        {

                            this._env.LOG_Trace(4, "Channel-" + iPos + " CallID: " + callid);

                            String sCallId;
                            int pos_id = callid.IndexOf('@');
                            if (pos_id >= 0)
                            {
                                sCallId = callid.Substring(0, pos_id);
                            }
                            else
                            {
                                sCallId = callid;
                            }
                            this._env.LOG_Trace(4, "Channel-" + iPos + " CallID1: " + sCallId);
                            if (ch_info.ch_status != GTAPI_CHANNEL_STATE.CH_S_IDLE
                                && sReplaceCallID.IndexOf(sCallId) == 0)
                            {
                                // The replaced channel is the partner of the matched channel. Its
                                // media to the matched channel is broken, and the waiting leg is
                                // bridged to it with GTOpCallBridge whether or not it is connected
                                // yet.
                                transfering_replaces_chan = this._env.pbx.chan_list[iPos].link_chan;
                                if (transfering_replaces_chan != null)
                                {
                                    this._env.Send_DuplexDisconnect(iPos, transfering_replaces_chan.index);
                                    if (_env.IsChanConnected(transfering_replaces_chan.index))
                                    {
                                        // The bridge op belongs to trans_chan, the waiting leg,
                                        // and _pbxChan drops its operation and link; only the
                                        // connected case also clears the pending state.
                                        trans_chan.async_op_compound = new GTOpCallBridge(this._env.pbx, this.getEnv(), trans_chan, transfering_replaces_chan);
                                        trans_chan.async_op_compound.start();
                                        getPBXChan().async_op_compound = null;
                                        getPBXChan().link_chan = null;

                                        // The waiting leg and the replaced channel are
                                        // cross-linked after the bridge op has started.
                                        trans_chan.link_chan = transfering_replaces_chan;
                                        transfering_replaces_chan.link_chan = trans_chan;

                                        //reset transfering information
                                        transfering_chan_index = -1;
                                        transfering_wait_chan = null;
                                        transfering_chan_got_idle_evt = false;
                                        transfering_addr = "";
                                        transfering_replaces_callid = "";
                                        transfering_replaces_chan = null;
                                    }
                                    else
                                    {
                                        trans_chan.async_op_compound = new GTOpCallBridge(this._env.pbx, this.getEnv(), trans_chan, transfering_replaces_chan);
                                        trans_chan.async_op_compound.start();
                                        getPBXChan().async_op_compound = null;
                                        getPBXChan().link_chan = null;

                                        trans_chan.link_chan = transfering_replaces_chan;
                                        transfering_replaces_chan.link_chan = trans_chan;

                                    }
                                }
                                // The matched channel loses its link and operation and is
                                // disconnected, and the loop stops at the first match, so at most
                                // one channel is handled.
                                _env.pbx.chan_list[iPos].link_chan = null;
                                _env.pbx.chan_list[iPos].async_op_compound = null;
                                _env.DisconnectCall(iPos, 0, "", "PBX: call transfering in CallConnect");
                                break;
                            }
                        }
                    }
                }
                // The sender is disconnected in every case. When the pending state was not cleared
                // above, its idle can then match transfering_chan_index in On_RecvIdle.
                getEnv().DisconnectCall(ch, 0, "", "PBX: call transfering in CallConnect");
            }
            else if (ch == trans_chan.index) //call transfering from animous channel
            {
                // In this branch the waiting leg is _pbxChan and the sender is trans_chan.
                _env.LOG_Trace(4, "GTOpCallConnect::On_RecvTransfering : " + ch + " " + sAddr + " " + sReplaceCallID);

                transfering_chan_index = ch;
                transfering_wait_chan = this.getPBXChan();
                this.transfering_chan_got_idle_evt = false;
                this.transfering_addr = sAddr;
                transfering_replaces_callid = sReplaceCallID;
                transfering_replaces_chan = null;

                if (this.transfering_replaces_callid.Length > 0)
                {
                    // Media between the waiting leg and the sender is broken before the same scan
                    // as above.
                    this._env.Send_DuplexDisconnect(getPBXChan().index, ch);
                    for (int iPos = 0; iPos < this._env.GetChannelCount(); iPos++)
                    {
                        GTAPIChan ch_info = this._env.GetChannel(iPos);
                        String callid = this._env.GetChanCallID(iPos);
                        if (callid.Length > 0)
                        {

                            this._env.LOG_Trace(4, "Channel-" + iPos + " CallID: " + callid);

                            String sCallId;
                            int pos_id = callid.IndexOf('@');
                            if (pos_id >= 0)
                            {
                                sCallId = callid.Substring(0, pos_id);
                            }
                            else
                            {
                                sCallId = callid;
                            }
                            this._env.LOG_Trace(4, "Channel-" + iPos + " CallID1: " + sCallId);
                            if (ch_info.ch_status != GTAPI_CHANNEL_STATE.CH_S_IDLE
                                && sReplaceCallID.IndexOf(sCallId) == 0)
                            {
                                transfering_replaces_chan = this._env.pbx.chan_list[iPos].link_chan;
                                if (transfering_replaces_chan != null)
                                {
                                    this._env.Send_DuplexDisconnect(iPos, transfering_replaces_chan.index);

                                    // A connected replaced channel makes this op serve the waiting
                                    // leg and that channel directly. All three channels are marked
                                    // transferred, media is joined as in beginOp, audio is
                                    // stopped, DTMF is re-armed and the pending state is cleared.
                                    if (_env.IsChanConnected(transfering_replaces_chan.index))
                                    {
                                        trans_chan.transferred = true;
                                        transfering_wait_chan.transferred = true;
                                        transfering_replaces_chan.transferred = true;

                                        //switch back channel id
                                        this._pbxChan = this.transfering_wait_chan;
                                        // _pbxChan is set to the waiting leg, which is already
                                        // _pbxChan here, and trans_chan becomes the replaced
                                        // channel, so the calls below act on the new pair.
                                        trans_chan = this.transfering_replaces_chan;

                                        //connect transfering_wait_chan and transfering_chan
                                        getPBXChan().link_chan = trans_chan;
                                        trans_chan.link_chan = getPBXChan();

                                        //if call record is turned on, both will be connected by voice record operation
                                        bool ret1 = getPBXChan().Record(getEnv(), trans_chan, "");
                                        bool ret2 = trans_chan.Record(getEnv(), getPBXChan(), "");

                                        if (!ret1 && !ret2)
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

                                        //stop music on hold
                                        getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, ""); //first, stop current audio
                                        // Unlike the other re-join paths, audio is stopped on both
                                        // channels of the new pair here.
                                        getEnv().Send_StopAudioEx(trans_chan.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, ""); //first, stop current audio

                                        //listen to DTMF events for call transfer
                                        if (getPBXChan().link_exten != null)
                                        {
                                            getPBXChan().link_dtmf = "";//reset buffer for new event
                                            getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
                                        }
                                        if (trans_chan.link_exten != null)
                                        {
                                            trans_chan.link_dtmf = "";//reset buffer for new event
                                            getEnv().Send_EnableDTMF(trans_chan.index, 0, "", 0);
                                        }


                                        //reset transfering information
                                        transfering_chan_index = -1;
                                        transfering_wait_chan = null;
                                        transfering_chan_got_idle_evt = false;
                                        transfering_addr = "";
                                        transfering_replaces_callid = "";
                                        transfering_replaces_chan = null;
                                    }
                                    else
                                    {
                                        // An unconnected replaced channel is bridged to _pbxChan
                                        // through GTOpCallBridge, which replaces _pbxChan's
                                        // operation; the pending state stays set.
                                        getPBXChan().async_op_compound = new GTOpCallBridge(this._env.pbx, this.getEnv(), getPBXChan(), transfering_replaces_chan);
                                        getPBXChan().async_op_compound.start();

                                        getPBXChan().link_chan = transfering_replaces_chan;
                                        transfering_replaces_chan.link_chan = getPBXChan();

                                    }
                                }
                                // As in the other branch, the matched channel is unlinked, its
                                // operation cleared and the channel disconnected, and the scan
                                // stops.
                                _env.pbx.chan_list[iPos].link_chan = null;
                                _env.pbx.chan_list[iPos].async_op_compound = null;
                                _env.DisconnectCall(iPos, 0, "", "PBX: call transfering in CallConnect");
                                break;
                            }
                        }
                    }
                }

                // The sender, trans_chan, is disconnected in every case.
                getEnv().DisconnectCall(ch, 0, "", "PBX: call transfering in CallConnect");
            }
        }
    }
}
