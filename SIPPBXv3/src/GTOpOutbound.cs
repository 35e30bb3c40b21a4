/*
 * Routes a call arriving on one PBX channel either out through the SIP account of an outbound dial
 * plan or to a local extension, and falls back to the extension's voicemail or forwarding when it
 * cannot ring. start() reads the caller and callee from the inbound channel, applies the dial
 * plan's admission checks, builds the callee and From strings, and hands them to transferCall,
 * which seizes a second channel and runs a GTOpCallTransfer. The result comes back through done(),
 * which either ends the inbound leg and charges the call limit or sends the caller on through
 * toVMB. toVMB may start a GTOpAnswerCall whose completion also returns to done(), so _exten must
 * be set before it runs.
 */
using System;
using System.Linq;
using GTAPIASM;


namespace SIPPBXv3
{
    /// <summary>
    /// Compound async operation that owns one inbound channel (_chan); the child operations it
    /// starts report to done() with themselves as opAsync, and that reference is how the two kinds
    /// of completion are told apart.
    /// </summary>
    public class GTOpOutbound : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXDialPlan _dp;
        public SIPPBXChan _chan;
        public GTOpCallTransfer _op_call_transfer;
        public GTOpAnswerCall _op_answer_call;
        public SIPPBXExten _exten;

        /// <summary>
        /// When true, outbound calls first require the caller's SIP address to match an extension;
        /// the constructor sets it to true.
        /// </summary>
        public bool _check_caller_extn;

        /// <summary>
        /// When non-empty, replaces the caller ID parsed from the channel; it must be set before
        /// start() to have any effect.
        /// </summary>
        public string _caller_id;
        /// <summary>
        /// When non-empty, replaces the callee ID parsed from the channel; it must be set before
        /// start() to have any effect.
        /// </summary>
        public string _called_id;
        /// <summary>
        /// Copied onto the seized outbound channel in transferCall when it is not null.
        /// </summary>
        public CallJob _call_job;
        /// <summary>
        /// Looked up in start() for outbound plans; null means no limit applies. It is handed to
        /// the transfer operation and charged in done() after a successful transfer.
        /// </summary>
        public CallLimit _cl = null;


        public GTOpOutbound(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXDialPlan dp)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;

            _dp = dp;

            _op_call_transfer = null;
            _exten = null;

            _check_caller_extn = true;
            _caller_id = "";
            _called_id = "";

            _call_job = null;
        }

        /// <summary>
        /// Every rejection disconnects the inbound channel itself and returns at once. A null dial
        /// plan, a plan that is neither outbound nor DIAL_EXTENSION, or a destination name that
        /// resolves to no extension leaves the call untouched here.
        /// </summary>
        public override void start()
        {
            base.start();

            _env.LOG_Trace(4, "GTOpOutbound::start()" + "########################====>>");

            // from_str is the full caller string, used to find the calling extension and as the
            // From of calls to local extensions; from_id and to_id are the forms returned by
            // GetSIPAddressInfo and are used for limits, the blacklist and dialing.
            GTAPIASM.GTAPIChan ch0 = _env.GetChannel(_chan.index);
            string from_str = SIPPBXWinUtil.BuildCallerID(ch0, "");
            string to_str = ch0.callee_num;
            string from_id = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, from_str);
            string to_id = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, to_str);

            // The overrides are applied after parsing, so the call limit, the blacklist and the
            // outbound number all use them, while from_str keeps the channel's own caller.
            if (_called_id.Length > 0) to_id = _called_id;
            if (_caller_id.Length > 0) from_id = _caller_id;


            SIPPBXExten exten = null;
            if (_dp != null)
            {
                _env.LOG_Trace(4, "Start perform asyncronized compound - GTOpOutbound 1!");
                if (_dp.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                {
                    _env.LOG_Trace(4, "Start perform asyncronized compound - GTOpOutbound 2!");
                    if (_check_caller_extn == true)
                    {
                        // Only the raw caller string is matched here. With no match, a plan that
                        // has a member list rejects the call, while a plan whose member list is
                        // null lets the caller continue with exten still null.
                        exten = _pbx.getExtensionBySIPAddr(from_str);
                        if (exten == null && _dp.MemberList != null)
                        {
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because caller is not an extension!");
                            _env.LOG_Trace(4, "Call is rejected because caller is not an extension!");

                            _env.LogoutText("Call is rejected because caller is not an extension!");
                            return;
                        }
                    }

                    // A limit with zero or negative seconds left refuses the call; a limit with
                    // time left travels with the call and is charged when the transfer succeeds.
                    _cl = _pbx.getCallLimit(_dp, from_id, to_id, _chan);
                    if (_cl != null && _cl.Seconds <= 0)
                    {
                        _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because there is no enough minute left!");
                        _env.LOG_Trace(4, "Call is rejected because there is no enough minute left!");

                        _env.LogoutText("Call is rejected bbecause there is no enough minute left!");
                        return;
                    }

                    if (_pbx.passCallBlackList(_env, _dp, from_id, to_id) == false)
                    {
                        _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because it is in blacklist!");
                        _env.LOG_Trace(4, "Call is rejected because it is in blacklist!");

                        _env.LogoutText("Call is rejected bbecause it is in blacklist!");
                        return;
                    }


                    // ExtenPriorityLevel is a bit mask; at least one bit must match the caller's
                    // level. A plan level of 0 switches this check off. A caller that is not an
                    // extension has no level and is refused.
                    if (_dp.ExtenPriorityLevel != 0 &&
                        (exten == null || (_dp.ExtenPriorityLevel & exten.PriorityLevel) == 0))
                    {
                        //Call is rejected!!!
                        _env.DisconnectCall(_chan.index, 0, "", "PBX: not authorized to make this call");
                        return;
                    }

                    // An account is needed to build both the callee domain and the From header;
                    // without one the call is refused in the else branch below.
                    SIPAccount acct = _pbx.getDialPlanSIPAccount(_dp);
                    if (acct != null)
                    {
                        _env.LOG_Trace(4, "GTOpOutbound::start()####" + " Calling out using sip_account: "
                                + acct.DisplayName + " "
                                + acct.UserName + " "
                                + _dp.OutboundPrepend + " "
                                + _dp.OutboundPreStrip);

                        // The OutboundPreStrip text is used only for its length: that many leading
                        // characters are cut from to_id whatever they are, then OutboundPrepend is
                        // put in front. Example: prepend "1", strip "9" and to_id "95551234" give
                        // "15551234", which becomes "<sip:15551234@" plus the account's
                        // DomainServer plus ">". A to_id shorter than the strip text makes
                        // Substring throw.
                        string calleeStr = _dp.OutboundPrepend + to_id.Substring(_dp.OutboundPreStrip.Length);
                        calleeStr = calleeStr + "@" + acct.DomainServer;
                        calleeStr = "<sip:" + calleeStr + ">";

                        // The From user part starts as the account user name. When the account
                        // accepts other IDs or is a two-way trunk, it is replaced by the calling
                        // extension's alternative number, else by the account's first DID (with
                        // the extension user name appended if OutboundAppendExtenID is set), or by
                        // from_id itself for a caller that is not an extension.
                        string from_header = acct.UserName;

                        if (acct.OutboundAcceptOtherID == true || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)
                        {
                            // This lookup goes by name with from_id, unlike the earlier lookup by
                            // SIP address, so a caller ID override can pick a different extension
                            // here.
                            SIPPBXExten exten1 = _pbx.getExtensionByName(from_id);
                            if (exten1 != null)
                            {
                                if (exten1.AlternativePhoneNumber.Length > 0)
                                {
                                    from_header = exten1.AlternativePhoneNumber;
                                }
                                else if (acct.DIDList.Count > 0)
                                {
                                    // If the extension has no alternative number and the account
                                    // has no DIDs, from_header keeps the account user name.
                                    from_header = acct.DIDList[0];
                                    if (acct.OutboundAppendExtenID == true)
                                    {
                                        from_header += exten1.UserName;
                                    }
                                }

                            }
                            else
                            {
                                from_header = from_id;
                                // A non-extension caller reported as "unknown" is sent under the
                                // account user name instead.
                                if (from_header == "unknown") from_header = acct.UserName;
                            }
                        }
                        // An empty user part arises from an empty account user name or an empty
                        // from_id. Example: UserName "" with neither override flag set skips the
                        // first two choices, finds UserName empty, and ends with "unknown".
                        if (from_header == "")
                        {
                            if (from_id.Length > 0 &&
                                (acct.OutboundAcceptOtherID == true || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                            {
                                from_header = from_id;
                            }
                            else if (acct.DIDList.Count > 0 &&
                                (acct.OutboundAcceptOtherID == true || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                            {
                                from_header = acct.DIDList[0];
                            }
                            else if (acct.UserName.Length > 0)
                            {
                                from_header = acct.UserName;
                            }
                            else
                            {
                                from_header = "unknown";
                            }
                        }

                        // The host part is the configured local SIP address, else the mapped
                        // public address from the environment; it is the account's DomainServer
                        // when UseLocalIPInFrom is off.
                        if (acct.UseLocalIPInFrom==true)
                        {
                            if (_pbx.sip_set.sipAddr.Length > 0)
                            {
                                from_header = from_header + "@" + _pbx.sip_set.sipAddr;
                            }
                            else
                            {
                                from_header = from_header + "@" + _env.GetMappedPublicSIPIPAddress();
                            }
                        }
                        else
                        {
                            from_header = from_header + "@" + acct.DomainServer;
                        }

                        // The final From is the inbound caller's display name followed by
                        // "<sip:user@host>".
                        from_header = SIPPBXWinUtil.GetCallerDisplayName(ch0) + "<sip:"
                            + from_header + ">";

                        // false only means no outbound channel could be seized; a transfer that
                        // later fails is reported through done(). No extension is passed, so no
                        // ringing state or ring timeout is applied.
                        if (transferCall(calleeStr, from_header, null, acct) == false)
                        {
                            _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                            this._env.LOG_Trace(4, "Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");

                            _env.LogoutText("Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                            return;
                        }
                    }
                    else
                    {
                        _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because it cannot find right SIP account for outbound!");
                        this._env.LOG_Trace(4, "Call is rejected because it cannot find right SIP account for outbound!");

                        _env.LogoutText("Call is rejected because it cannot find right SIP account for outbound!");
                        return;
                    }
                }
                else if (_dp.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION)
                {
                    // For DIAL_EXTENSION plans DestAddress names the target extension; the called
                    // number to_id is used only when that extension is virtual.
                    exten = _pbx.getExtensionByName(_dp.DestAddress);
                    if (exten != null)
                    {
                        if (exten.IsVirtualExten() == true)
                        {
                            // A virtual destination containing "." or "@" is dialed as an address,
                            // with every "*" replaced by to_id; any other destination goes through
                            // transferCallToVirtualExtension.
                            if (exten.VirtualExtenDestAddr.Contains(".") || exten.VirtualExtenDestAddr.Contains("@"))
                            {
                                string assumeCalleeSIPAddress = exten.VirtualExtenDestAddr.Replace("*", to_id);
                                if (assumeCalleeSIPAddress.Contains("@"))
                                {
                                    // The text after the first "@" is tried as a dial plan name.
                                    // Example: destination "*@Trunk1" with to_id "5551234" gives
                                    // "5551234@Trunk1" and plan name "Trunk1"; if that plan exists
                                    // and is outbound, the call leaves through its account,
                                    // otherwise the string is dialed below as a SIP address.
                                    string assumeOutboundPlanName = assumeCalleeSIPAddress.Substring(assumeCalleeSIPAddress.IndexOf('@') + 1);

                                    SIPPBXDialPlan outbound_plan = _pbx.getDialPlanByPlanName(assumeOutboundPlanName);
                                    if (outbound_plan != null && outbound_plan.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                                    {
                                        SIPAccount acct = _pbx.getDialPlanSIPAccount(outbound_plan);
                                        if (acct != null)
                                        {

                                            // The strip length is applied to the substituted
                                            // address before the "@" plan name.
                                            string calleeStr = outbound_plan.OutboundPrepend + assumeCalleeSIPAddress.Substring(0, assumeCalleeSIPAddress.IndexOf('@')).Substring(outbound_plan.OutboundPreStrip.Length);
                                            calleeStr = calleeStr + "@" + acct.DomainServer;
                                            calleeStr = "<sip:" + calleeStr + ">";

                                            // Same From selection as the outbound branch but with
                                            // the matched plan's account; the virtual extension is
                                            // passed to transferCall so its ringing state and ring
                                            // timeout apply.
                                            string from_header = acct.UserName;

                                            if (acct.OutboundAcceptOtherID == true || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)
                                            {
                                                SIPPBXExten exten1 = _pbx.getExtensionByName(from_id);
                                                if (exten1 != null)
                                                {
                                                    if (exten1.AlternativePhoneNumber.Length > 0)
                                                    {
                                                        from_header = exten1.AlternativePhoneNumber;
                                                    }
                                                    else if (acct.DIDList.Count > 0)
                                                    {
                                                        from_header = acct.DIDList[0];
                                                        if (acct.OutboundAppendExtenID == true)
                                                        {
                                                            from_header += exten1.UserName;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    from_header = from_id;
                                                    if (from_header == "unknown") from_header = acct.UserName;
                                                }
                                            }
                                            if (from_header == "")
                                            {
                                                if (from_id.Length > 0 &&
                                                    (acct.OutboundAcceptOtherID == true || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                                                {
                                                    from_header = from_id;
                                                }
                                                else if (acct.DIDList.Count > 0 &&
                                                    (acct.OutboundAcceptOtherID == true || acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                                                {
                                                    from_header = acct.DIDList[0];
                                                }
                                                else if (acct.UserName.Length > 0)
                                                {
                                                    from_header = acct.UserName;
                                                }
                                                else
                                                {
                                                    from_header = "unknown";
                                                }
                                            }
                                            if (acct.UseLocalIPInFrom == true)
                                            {
                                                if (_pbx.sip_set.sipAddr.Length > 0)
                                                {
                                                    from_header = from_header + "@" + _pbx.sip_set.sipAddr;
                                                }
                                                else
                                                {
                                                    from_header = from_header + "@" + _env.GetMappedPublicSIPIPAddress();
                                                }
                                            }
                                            else
                                            {
                                                from_header = from_header + "@" + acct.DomainServer;
                                            }

                                            from_header = SIPPBXWinUtil.GetCallerDisplayName(ch0) + "<sip:"
                                                + from_header + ">";

                                            if (transferCall(calleeStr, from_header, exten, acct) == false)
                                            {
                                                _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                                this._env.LOG_Trace(4, "Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");

                                                _env.LogoutText("Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because it cannot find right SIP account for outbound!");
                                            this._env.LOG_Trace(4, "Call is rejected because it cannot find right SIP account for outbound!");

                                            _env.LogoutText("Call is rejected because it cannot find right SIP account for outbound!");
                                        }

                                        // Once an outbound plan matched, start() ends here whether
                                        // or not it had an account, so the substituted string is
                                        // never dialed directly.
                                        return;
                                    }
                                }

                                // A destination that already contains "sip:" is used as given,
                                // otherwise it is wrapped in "<sip:...>"; the From is the raw
                                // caller string and no account is used.
                                if (assumeCalleeSIPAddress.Contains("sip:"))
                                {
                                    if (transferCall(assumeCalleeSIPAddress, from_str, exten, null) == false)
                                    {
                                        _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                        this._env.LOG_Trace(4, "Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");

                                        _env.LogoutText("Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                        return;
                                    }
                                }
                                else
                                {
                                    if (transferCall("<sip:" + assumeCalleeSIPAddress + ">", from_str, exten, null) == false)
                                    {
                                        _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                        this._env.LOG_Trace(4, "Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");

                                        _env.LogoutText("Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                //Virtual extension pass _env
                                SIPPBXVirExtenTransferWrap transfer_wrap
                                    = _env.pbx.transferCallToVirtualExtension(_env, exten, _chan, from_str, to_id);
                                // A null wrapper means no outbound dial plan matched the virtual
                                // destination.
                                if (transfer_wrap != null)
                                {
                                    if (transferCall(transfer_wrap.callee,
                                        transfer_wrap.caller,
                                        transfer_wrap.extn,
                                        transfer_wrap.acct) == false)
                                    {
                                        _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                        this._env.LOG_Trace(4, "Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");

                                        _env.LogoutText("Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                        return;
                                    }
                                }
                                else
                                {
                                    _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because there is no outbound dialplan matched!");
                                    this._env.LOG_Trace(4, "Call is rejected because there is no outbound dialplan matched!");

                                    _env.LogoutText("Call is rejected because there is no outbound dialplan matched!");
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Only a registered extension that is idle or allows multiple calls is
                            // rung; a busy or unregistered one goes to voicemail or forwarding
                            // instead.
                            if (exten.IsRegistered() == true
                                && (exten.InCalling == SIPPBXState.NotInCall || exten.bMultipleCalls == true))
                            {
                                string calleeStr = SIPPBXWinUtil.BuildCalleeID(ch0, exten, _chan);
                                if (transferCall(calleeStr, from_str, exten, null) == false)
                                {
                                    _env.DisconnectCall(_chan.index, 0, "", "PBX: Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                    this._env.LOG_Trace(4, "Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");

                                    _env.LogoutText("Call is rejected because there is no idle channel! You need to upgrade your PBX for more channels.");
                                    return;
                                }
                            }
                            else
                            {
                                // Stored before toVMB because answering an offering call finishes
                                // in done(), which reads _exten rather than the argument.
                                _exten = exten;
                                toVMB(exten);
                            }
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Only the transfer operation and a successful answer operation are acted on; completions
        /// from anything else, and failed answers, are ignored.
        /// </summary>
        public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);

            if (opAsync == _op_call_transfer)
            {
                GTAPIChan ch = _env.GetChannel(_chan.index);
                // On success the inbound leg is dropped if it is still connected, unless it sits
                // in a parking slot, where it must stay up.
                if (_op_call_transfer.trans_succeed == true)
                {
                    if (_env.IsChanConnected(_chan.index) == true
                        && _pbx.IsPBXChanInParkingSlot(_chan) == null)
                        _env.DisconnectCall(_chan.index, 0, "", "PBX: transfer call done in Outbound");

                    if (_cl != null)
                    {
                        // The charge is the time from the outbound channel's call_start_time to
                        // now; a call started 90 seconds ago counts a 90-second TimeSpan against
                        // _cl.
                        GTAPIChan ch1 = _env.GetChannel(_op_call_transfer.trans_chan.index);
                        TimeSpan ts = DateTime.Now - ch1.call_start_time;

                        _pbx.countCallLimit(_env, _cl, ts);
                    }
                }
                else
                {
                    // On failure the extension linked to the outbound channel decides what
                    // follows; it is null for calls sent out through a trunk from the outbound
                    // branch, so those callers are simply disconnected.
                    _exten = _op_call_transfer.trans_chan.link_exten;
                    if (_exten != null)
                    {
                        // A caller still connected or still offering goes to voicemail; an idle
                        // channel is left alone and any other state is disconnected with the
                        // transfer's own code and description.
                        if (_env.IsChanConnected(_chan.index) == true
                            || ch.ch_status == GTAPI_CHANNEL_STATE.CH_S_OFFERING)
                        {
                            toVMB(_exten);
                        }
                        else
                        {
                            if (ch.ch_status != GTAPI_CHANNEL_STATE.CH_S_IDLE)
                            {
                                _env.DisconnectCall(_chan.index,
                                    _op_call_transfer.disc_code, _op_call_transfer.disc_desc, "PBX: transfer failed in Outbound");
                            }
                        }
                    }
                    else
                    {
                        _env.DisconnectCall(_chan.index,
                            _op_call_transfer.disc_code, _op_call_transfer.disc_desc, "PBX: transfer failed in Outbound");
                    }
                }


            }
            else if (opAsync == _op_answer_call && result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
            {
                // The extension comes from start() for a busy target or from a failed transfer.
                if (_exten != null)
                {
                    SIPPBXWinUtil.DoCallForwardingForExtension(_pbx, _env, _chan, _exten);
                }
                else
                {
                    _env.DisconnectCall(_chan.index, 0, "", "PBX: answered call, but _exten is null in Outbound");
                }
            }
        }

        /// <summary>
        /// Returns false only when no outbound channel is free; otherwise it returns true as soon
        /// as the transfer operation is started, before its outcome is known.
        /// </summary>
        public bool transferCall(string callee, string caller, SIPPBXExten extn, SIPAccount acct)
        {
            SIPPBXChan pbxChanTx = _pbx.SeizeChannelForOutbound(_env);
            if (pbxChanTx == null)
            {
                _env.LogoutText("GTOpOutbound::transferCall SeizeChannelForOutbound return null. No enough outbound channel for calling!");
                return false;
            }

            // The new channel takes the inbound call's unique ID and direction so both legs belong
            // to one call, and is linked to extn so done() can find the extension after a failed
            // transfer.
            pbxChanTx.ResetAll(_chan.unique_call_id, _chan.call_dir, _pbx, extn);
            pbxChanTx.link_exten = extn;

            // A negative RingTimeoutSec skips marking the extension as being offered a call.
            if (extn != null && extn.RingTimeoutSec >= 0)
            {
                _pbx.SetExtenCallingState(extn, this._env, SIPPBXState.OfferingCall);
            }
            if (_call_job != null) pbxChanTx.call_job = _call_job;

            // A ring timeout of 0 is passed when there is no extension. _op_call_transfer is
            // replaced on each call, and done() compares against it, so only the latest transfer
            // is recognised.
            _op_call_transfer = new GTOpCallTransfer(this, _env, _chan, _chan.DTMFBuf, pbxChanTx,
                                callee, caller, (extn != null) ? extn.RingTimeoutSec : 0, acct);
            // The limit must be attached before perform() starts the transfer.
            _op_call_transfer._cl = _cl;
            _op_call_transfer.perform();

            return true;
        }

        /// <summary>
        /// An inbound call still offering is answered first and the forwarding happens in done()
        /// once the answer succeeds, using _exten; a dialing channel is forwarded at once with
        /// extn; any other state does nothing.
        /// </summary>
        public void toVMB(SIPPBXExten extn)
        {
            GTAPIChan ch = _env.GetChannel(_chan.index);

            if (ch.ch_status == GTAPI_CHANNEL_STATE.CH_S_OFFERING)
            {
                _op_answer_call = new GTOpAnswerCall(this, _env, _chan);
                _op_answer_call.perform();
            }
            else if (ch.ch_status == GTAPI_CHANNEL_STATE.CH_S_DIALING)
            {
                SIPPBXWinUtil.DoCallForwardingForExtension(_pbx, _env, _chan, extn);
            }
        }
    }
}
