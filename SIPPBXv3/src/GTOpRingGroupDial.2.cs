/*
 * Dials the members of a ring group for a caller's channel, either all at once or one after
 * another, and reports the outcome through fireDone. beginOp reserves free channels, resets each
 * to carry the caller's call ID and direction, and places an extension, outbound, SIP-address or
 * agent call. Each placed leg goes into trans_chans, with link_chan and link_dest pointing back to
 * the caller and its destination entry. The callbacks then act per channel: ringing starts a
 * per-destination timer, and a connect keeps the answered leg and ends the rest. Idle, error or
 * timeout drop a leg and, in sequential mode, advance ring_group.uiCurrentPos to the next
 * destination, which beginOp resets to zero before any callback reads it. The operation fails when
 * no leg remains.
 */
using System;
using System.Collections.Generic;

using System.Linq;

namespace SIPPBXv3
{
    /// <summary>
    /// Runs as one asynchronous step of the compound operation handed to the base constructor;
    /// completion is signalled only through fireDone, with a success, error or aborted result code.
    /// </summary>
    public class GTOpRingGroupDial : GTOpAsync
    {
        /// <summary>
        /// Outgoing legs placed by this operation; every callback ignores a channel whose index is
        /// not in this list, and after a connect in simultaneous mode it holds only the answered
        /// leg.
        /// </summary>
        public List<SIPPBXChan> trans_chans;

        public int ring_seconds;

        public bool trans_succeed;

        /// <summary>
        /// Ring group being dialled; besides its destination list and ring type, its uiCurrentPos
        /// serves as the sequential hunt cursor, so progress is kept on this shared object between
        /// callbacks.
        /// </summary>
        public SIPPBXRingGroup ring_group;

        /// <summary>
        /// Hands the compound operation, environment, caller channel and DTMF string to the base
        /// and starts with an empty leg list; nothing is dialled until beginOp runs.
        /// </summary>
        public GTOpRingGroupDial(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr, SIPPBXRingGroup rg, int ringSeconds):base(ac, env, pbx_chan, dtmfStr)
        {
            ring_seconds = ringSeconds;
            trans_succeed = false;

            ring_group = rg;
            trans_chans = new List<SIPPBXChan>();
        }

        public override void beginOp()
        {
            base.beginOp();

            LogoutText(4, "Start perform asyncronized step - GTOpRingGroupDial!");

            // The caller's API channel supplies the caller ID built below and, for extension
            // calls, the dialled number and display data.
            GTAPIASM.GTAPIChan cur_chan = getEnv().GetChannel(getPBXChan().index);

            //setup connection
            string strCallerID;
            // With bUseGroupName set, the group name is put into the caller ID that members see;
            // otherwise an empty name is passed to BuildCallerID.
            if (ring_group.bUseGroupName) {
                strCallerID = SIPPBXWinUtil.BuildCallerID(cur_chan, ring_group.gpName);
            } else {
                strCallerID = SIPPBXWinUtil.BuildCallerID(cur_chan, "");
            }
            
            SIPPBXDest cur_dest = null;
            // Simultaneous mode tries every destination in one pass, each on its own reserved
            // channel; a destination that cannot be dialled is skipped and the rest still ring.
            if (ring_group.ringType == (int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL) {  //simultaneous ring
                for (int k = 0; k < ring_group.destList.Count; k++) {
                    cur_dest = ring_group.destList[k];

                    int chan_index = -1;
                    // The channel search runs from the highest index down and takes the first
                    // channel whose Reserve() succeeds; e.g. with 8 channels and 7 and 6 busy,
                    // index 5 is used. Every path below that places no call releases this channel
                    // again with Free().
                    for (int i = Convert.ToInt32(getEnv().GetChannelCount()) - 1; i >= 0; i--) {
                        if (getEnv().GetChannel(i).Reserve()) {
                            chan_index = i;
                            break;
                        }
                    }
                    // When no channel can be reserved, this destination is skipped and the loop
                    // goes on with the next one rather than stopping.
                    if (chan_index >= 0) {   //found an empty line
                        if (cur_dest.DestType == (int)SIPPBXDestType.SIPPBX_DEST_INTERNAL) {  //extension
                            // Extension destinations are looked up by name; an unknown name is
                            // logged and its reserved channel released.
                            SIPPBXExten pbx_dest = getEnv().pbx.getExtensionByName(cur_dest.DestAddr);
                            if (pbx_dest != null) {
                                //we use incoming's callID and call_dir here
                                getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, pbx_dest);

                                // The result is ignored because every destination is tried anyway;
                                // DialExtension frees the channel itself when the call cannot be
                                // placed.
                                DialExtension(chan_index, pbx_dest, strCallerID, cur_dest, cur_chan);
                            } else {
                                getEnv().LOG_Trace(1, "Cannot call to extension " + cur_dest.DestAddr + ", this extension doesn't exist!");
                                getEnv().GetChannel(chan_index).Free();
                            }
                        } else if (cur_dest.DestType == 1) {  //outgoing phone number
                            //we use incoming's callID and call_dir here
                            getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, null);
                            // DialOutboundCall likewise frees the channel when no dial plan or SIP
                            // account matches, so nothing is left reserved.
                            DialOutboundCall(chan_index, cur_dest.DestAddr, strCallerID, cur_dest);
                        } else if (cur_dest.DestType == 2) {  //SIP INVITE adress
                            //we use incoming's callID and call_dir here
                            getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, null);

                            // A SIP-address destination is passed to MakeSIPAddrCall as stored,
                            // without the "<sip:...>" wrapping that DialOutboundCall applies, and
                            // is added as a leg straight away.
                            getEnv().pbx.MakeSIPAddrCall(getEnv(), chan_index, cur_dest.DestAddr, strCallerID);
                            // link_chan and link_dest let later callbacks reach the caller and
                            // this destination's RingTimeout from the leg's channel alone.
                            getEnv().pbx.chan_list[chan_index].link_chan = getPBXChan();
                            getEnv().pbx.chan_list[chan_index].link_dest = cur_dest;
                            trans_chans.Add(getEnv().pbx.chan_list[chan_index]);
                        } else if (cur_dest.DestType == 3) {  //agent
                            // Agents are looked up by code and rung at the extension they are
                            // currently at (AtExten); an agent with none is logged as not logged
                            // in and skipped.
                            SIPPBXAgent pbx_dest = getEnv().pbx.getAgentByCode(cur_dest.DestAddr);
                            if (pbx_dest != null) {
                                if (pbx_dest.AtExten != null) {
                                    //we use incoming's callID and call_dir here
                                    getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, pbx_dest.AtExten);

                                    DialExtension(chan_index, pbx_dest.AtExten, strCallerID, cur_dest, cur_chan);
                                } else {
                                    getEnv().LOG_Trace(1, "Agent " + cur_dest.DestAddr + " is not logged in yet! Cannot forward ringgroup call to it.");
                                    getEnv().GetChannel(chan_index).Free();
                                }
                            } else {
                                getEnv().LOG_Trace(1, "Cannot call to agent " + cur_dest.DestAddr);
                                getEnv().GetChannel(chan_index).Free();
                            }
                        } else {  //other types not supported so far
                            // Unknown destination types just release the reserved channel.
                            getEnv().GetChannel(chan_index).Free();
                        }
                    }
                }
            } else {   //seq ring
                // Sequential mode restarts the shared cursor at the first destination; it is
                // incremented before each dial, so it always points at the next untried entry when
                // a callback resumes the hunt.
                ring_group.uiCurrentPos = 0;

                while (ring_group.uiCurrentPos < ring_group.destList.Count) {
                    cur_dest = ring_group.destList[ring_group.uiCurrentPos];
                    ring_group.uiCurrentPos++;
                    
                    int chan_index = -1;
                    for (int i = Convert.ToInt32(getEnv().GetChannelCount()) - 1; i >= 0; i--) {
                        if (getEnv().GetChannel(i).Reserve()) {
                            chan_index = i;
                            break;
                        }
                    }

                    // Unlike simultaneous mode, running out of channels stops the whole hunt here.
                    if (chan_index < 0) {
                        break;
                    }

                    if (cur_dest.DestType == (int)SIPPBXDestType.SIPPBX_DEST_INTERNAL) {  //extension
                        SIPPBXExten pbx_dest = getEnv().pbx.getExtensionByName(cur_dest.DestAddr);
                        if (pbx_dest != null) {
                            //we use incoming's callID and call_dir here
                            getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, pbx_dest);

                            // A placed call ends the loop so that only one member rings at a time;
                            // a failed dial falls through to the next destination.
                            if (DialExtension(chan_index, pbx_dest, strCallerID, cur_dest, cur_chan)) {
                                break;
                            }
                        } else {
                            getEnv().LOG_Trace(1, "Cannot call to extension " + cur_dest.DestAddr);
                            getEnv().GetChannel(chan_index).Free();
                        }
                    } else if (cur_dest.DestType == 1) {  //outgoing phone number
                        //we use incoming's callID and call_dir here
                        getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, null);
                        // On failure DialOutboundCall has already freed the channel, so the loop
                        // moves on to the next member.
                        if (DialOutboundCall(chan_index, cur_dest.DestAddr, strCallerID, cur_dest)) {
                            break;
                        }
                    } else if (cur_dest.DestType == 2) {  //SIP INVITE adress
                        //we use incoming's callID and call_dir here
                        getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, null);

                        getEnv().pbx.MakeSIPAddrCall(getEnv(), chan_index, cur_dest.DestAddr, strCallerID);
                        getEnv().pbx.chan_list[chan_index].link_chan = getPBXChan();
                        getEnv().pbx.chan_list[chan_index].link_dest = cur_dest;
                        trans_chans.Add(getEnv().pbx.chan_list[chan_index]);

                        // A SIP-address destination counts as placed and stops the hunt.
                        break;
                    } else if (cur_dest.DestType == 3) {  //agent
                        SIPPBXAgent pbx_dest = getEnv().pbx.getAgentByCode(cur_dest.DestAddr);
                        if (pbx_dest != null) {
                            if (pbx_dest.AtExten != null) {
                                //we use incoming's callID and call_dir here
                                getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, pbx_dest.AtExten);

                                // Agents go through DialExtension at their current extension, so
                                // an unregistered extension makes the hunt continue.
                                if (DialExtension(chan_index, pbx_dest.AtExten, strCallerID, cur_dest, cur_chan)) {
                                    break;
                                }
                            } else {
                                getEnv().LOG_Trace(1, "Agent " + cur_dest.DestAddr + " is not logged in yet! Cannot forward ringgroup call to it.");
                                getEnv().GetChannel(chan_index).Free();
                            }
                        } else {
                            getEnv().LOG_Trace(1, "Cannot call to agent " + cur_dest.DestAddr);
                            getEnv().GetChannel(chan_index).Free();
                        }
                    } else {  //other types not supported so far
                        getEnv().GetChannel(chan_index).Free();
                    }
                }
            }// end else

            // No legs after either mode means every destination failed or no channel was free; the
            // error is reported with -1.
            if (trans_chans.Count <= 0) {
                fireDone(ResultCode.OP_RESULT_ERROR, -1);
            }
        }

        //abort current operation
        public override void abort()
        {
            // The base abort runs first; the checks below then decide whether legs must be torn
            // down.
            base.abort();

            // Once the operation has been performed and is not done, every leg is hung up and the
            // result is ABORTED; _bAborting is set first so a second abort does nothing.
            if ((!_bAborting) && (!isDone()) && (getPerformCount() > 0))
            {
                _bAborting = true;

                getEnv().LOG_Trace(4, "Aborting transfer in GTOpRingGroupDial::abort");

                for (int i = 0; i < trans_chans.Count; i++)
                {
                    getEnv().DisconnectCall(trans_chans[i].index, 0, "", "PBX: aborting in ringgroup dial of OpRingGroup");
                }

                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
            else if ((!_bAborting) && (this.getPerformCount() == 0))
            {
                // If the operation was never performed, nothing was dialled, so it just finishes
                // as aborted.
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }

        }

        /// <summary>
        /// Places a call to addr on reserved channel idx and links it to the caller. Returns true
        /// after adding the leg to trans_chans, or false after freeing idx when no dial plan or SIP
        /// account applies.
        /// </summary>
        public bool DialOutboundCall(int idx, string addr, string sCaller, SIPPBXDest dest)
        {
            // An address with a dot or "@" is treated as SIP; e.g. "100@host" is sent as
            // "<sip:100@host>", while one already containing "sip:" is passed unchanged.
            if ((addr.Contains(".")) || (addr.Contains("@"))){  //a sip call
                if (addr.Contains("sip:")) {
                    getEnv().pbx.MakeSIPAddrCall(getEnv(), idx, addr, sCaller);
                } else {
                    getEnv().pbx.MakeSIPAddrCall(getEnv(), idx, "<sip:" + addr + ">", sCaller);
                }

                getEnv().pbx.chan_list[idx].link_chan = getPBXChan();
                getEnv().pbx.chan_list[idx].link_dest = dest;
                
                trans_chans.Add(getEnv().pbx.chan_list[idx]);

                return true;
            } else {  //a phone call >>>> related with switch SIP accounts.

                // Other addresses are routed by a dial plan chosen from the called number, parts 1
                // and 2 taken from sCaller, and the caller's extension if sCaller maps to one.
                SIPPBXDialPlan plan = getEnv().pbx.getDialPlanByCalledNum(_env, addr,
                        "", GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, sCaller), GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, sCaller),
                         getEnv().pbx.getExtensionBySIPAddr(sCaller), 1); //1-caller

                if (plan != null) {
                    SIPAccount sip_account = getEnv().pbx.getDialPlanSIPAccount(plan);
                    if (sip_account != null) {
                        //strip + prepend
                        string calleeNum = plan.OutboundPrepend + addr.Substring(plan.OutboundPreStrip.Length);
                        // The request URI puts the callee number at the account's DomainServer,
                        // e.g. "<sip:10155501@DomainServer>".
                        string destAddr = calleeNum + "@" + sip_account.DomainServer;
                        destAddr = "<sip:" + destAddr + ">";
                        
                        string szFromPhone = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, sCaller);
                        // The caller identity starts as the account user name and is only replaced
                        // when the account accepts other IDs or is a TRUNK_BOTH trunk.
                        string setFromPhone = sip_account.UserName;
                        if ((sip_account.OutboundAcceptOtherID) || (sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                        {
                            //if Accept Other ID, use extension's DID or its alternative phone number
                            SIPPBXExten pbx_exten = getEnv().pbx.getExtensionBySIPAddr(sCaller);
                            if (pbx_exten != null)
                            {
                                // For a known caller extension the order is its alternative
                                // number, else the first DID (with the extension user name
                                // appended if OutboundAppendExtenID), else the account user name
                                // stays.
                                if (pbx_exten.AlternativePhoneNumber.Length > 0)  //use alternative phone number first
                                {
                                    setFromPhone = pbx_exten.AlternativePhoneNumber;
                                }
                                else if (sip_account.DIDList.Count > 0)  //use the first DID
                                {
                                    setFromPhone = sip_account.DIDList[0];
                                    if (sip_account.OutboundAppendExtenID)
                                    {
                                        setFromPhone += pbx_exten.UserName;
                                    }
                                }
                            } 
                            else 
                            {
                                // Without a matching extension, the first DID is used, else the
                                // caller's own number from sCaller, with "unknown" mapped back to
                                // the account user name.
                                if (sip_account.DIDList.Count > 0)
                                {
                                    setFromPhone = sip_account.DIDList[0];
                                }
                                else
                                {
                                    setFromPhone = szFromPhone;

                                    if (setFromPhone == "unknown")
                                    {
                                        setFromPhone = sip_account.UserName;
                                    }
                                }
                            }
                        }
                        
                        // An empty result, e.g. from an empty account user name, is filled from
                        // the caller's number, then the first DID (both only for accounts
                        // accepting other IDs), else the user name, else the literal "unknown".
                        if (setFromPhone == "")
                        {
                            if ((szFromPhone.Length > 0) && ((sip_account.OutboundAcceptOtherID) || (sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)))
                            {
                                setFromPhone = szFromPhone;
                            }
                            else if ((sip_account.DIDList.Count > 0) && ((sip_account.OutboundAcceptOtherID) || (sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)))
                            {
                                setFromPhone = sip_account.DIDList[0];
                            }
                            else
                            {
                                if (sip_account.UserName.Length > 0)
                                {
                                    setFromPhone = sip_account.UserName;
                                }
                                else
                                {
                                    setFromPhone = "unknown";
                                }
                            }
                        }
                        
                        // The From host is the PBX's configured SIP address if set, else the
                        // mapped public SIP IP, or the account's DomainServer when
                        // UseLocalIPInFrom is off.
                        if (sip_account.UseLocalIPInFrom)
                        {
                            if (_env.pbx.sip_set.sipAddr.Length > 0)
                            {
                                setFromPhone = setFromPhone + "@" + _env.pbx.sip_set.sipAddr;
                            }
                            else
                            {
                                setFromPhone = setFromPhone + "@" + _env.GetMappedPublicSIPIPAddress();
                            }
                        }
                        else
                        {
                            setFromPhone = setFromPhone + "@" + sip_account.DomainServer;
                        }

                        // Part 0 of sCaller is placed in front of the URI, giving a From such as
                        // Name<sip:2001@host>.
                        setFromPhone = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(0, sCaller) + "<sip:" + setFromPhone + ">";

                        // With forwarding enabled, a non-empty P-Asserted-Identity from the
                        // caller's channel is set on the new leg ahead of MakeOutboundCall.
                        if (getEnv().pbx.sip_set.bForwardPAssertedIdentity) {
                            string sPAsserted = getEnv().GetPAssertedIdentity(getPBXChan().index);
                            if (sPAsserted.Length > 0) {
                                getEnv().SetPAssertedIdentity(idx, sPAsserted);
                            }
                        }
                        getEnv().pbx.MakeOutboundCall(getEnv(), idx, destAddr, setFromPhone, sip_account);
                        
                        // The link is recorded after placing the call so callbacks can find the
                        // caller and destination for this leg.
                        getEnv().pbx.chan_list[idx].link_chan = getPBXChan();
                        getEnv().pbx.chan_list[idx].link_dest = dest;
                        
                        trans_chans.Add(getEnv().pbx.chan_list[idx]);
                        
                        return true;
                    } else {
                        // No SIP account for the plan: the channel is released and false returned
                        // so a sequential hunt moves on.
                        getEnv().GetChannel(idx).Free();
                        return false;
                    }
                } else {
                    getEnv().GetChannel(idx).Free();
                    return false;
                }
            }// end if (addr.Contains(".") || addr.Contains("@"))
        }


        /// <summary>
        /// Rings a PBX extension on reserved channel idx. Virtual extensions forward to
        /// VirtualExtenDestAddr, as a SIP URI or through a dial plan, and real ones are called only
        /// when registered. Returns true once the leg is in trans_chans, or false after freeing
        /// idx.
        /// </summary>
        public bool DialExtension(int idx, SIPPBXExten extn, string sCaller, SIPPBXDest dest, GTAPIASM.GTAPIChan api_chan) 
        {
            // calleeNum is part 1 of the number the caller dialled; it replaces "*" in a virtual
            // SIP destination and may replace the dialled digits when bAcceptOtherID is set.
            string calleeNum = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, api_chan.callee_num);
            if (extn.IsVirtualExten()) {  //a virtual extention
                string destAddr;
                if (extn.VirtualExtenDestAddr.Contains(".") || (extn.VirtualExtenDestAddr.Contains("@"))) {  //a sip call
                    // Each "*" in the virtual destination is replaced, e.g. "*@gw" with calleeNum
                    // "3001" becomes "3001@gw", then wrapped in "<sip:...>" unless it already
                    // contains "sip:".
                    destAddr = extn.VirtualExtenDestAddr.Replace("*", calleeNum);

                    if (destAddr.Contains("sip:")) {
                        getEnv().pbx.MakeSIPAddrCall(getEnv(), idx, destAddr, sCaller);
                    } else {
                        getEnv().pbx.MakeSIPAddrCall(getEnv(), idx, "<sip:" + destAddr + ">", sCaller);
                    }
                    // Extension legs also record link_exten and clear link_dtmf, which the
                    // outbound and plain SIP-address legs do not set.
                    getEnv().pbx.chan_list[idx].link_chan = this.getPBXChan();
                    getEnv().pbx.chan_list[idx].link_exten = extn;
                    getEnv().pbx.chan_list[idx].link_dtmf = "";
                    getEnv().pbx.chan_list[idx].link_dest = dest;
                    trans_chans.Add(getEnv().pbx.chan_list[idx]);
                    return true;
                } else {  //a phone call
                    // Digit destinations use the same dial plan routing as DialOutboundCall, keyed
                    // on the virtual destination number instead of a ring group address.
                    SIPPBXDialPlan plan = getEnv().pbx.getDialPlanByCalledNum(_env, extn.VirtualExtenDestAddr,
                            "", GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, sCaller), GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, sCaller),
                            getEnv().pbx.getExtensionBySIPAddr(sCaller), 1); //1-caller

                    if (plan != null) {
                        SIPAccount sip_account = getEnv().pbx.getDialPlanSIPAccount(plan);
                        if (sip_account != null) {
                            //strip + prepend
                            string str_dest = plan.OutboundPrepend + extn.VirtualExtenDestAddr.Substring(plan.OutboundPreStrip.Length);

                            // With bAcceptOtherID, a non-empty dialled number replaces the
                            // stripped and prepended destination entirely, so the plan's strip and
                            // prepend have no effect.
                            if (extn.bAcceptOtherID)  //invite virtual extention to accept other call ID
                            {
                                if (calleeNum.Length > 0) {
                                    str_dest = calleeNum;
                                }
                            }

                            str_dest = str_dest + "@" + sip_account.DomainServer;
                            str_dest = "<sip:" + str_dest + ">";

                            string setFromPhone = sip_account.UserName;
                            // Same caller identity order as DialOutboundCall, except that a caller
                            // with no extension goes straight to the caller's number and the DID
                            // list is not consulted.
                            if ((sip_account.OutboundAcceptOtherID) || (sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)) {
                                SIPPBXExten pbx_exten = getEnv().pbx.getExtensionBySIPAddr(sCaller);
                                if (pbx_exten != null) {
                                    if (pbx_exten.AlternativePhoneNumber.Length > 0) {  //use alternative phone number first
                                        setFromPhone = pbx_exten.AlternativePhoneNumber;
                                    } else if (sip_account.DIDList.Count > 0) { //use the first DID
                                        setFromPhone = sip_account.DIDList[0];
                                        if (sip_account.OutboundAppendExtenID) {
                                            setFromPhone += pbx_exten.UserName;
                                        }
                                    }
                                } else {
                                    setFromPhone = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, sCaller);
                                    if (setFromPhone == "unknown") {
                                        setFromPhone = sip_account.UserName;
                                    }
                                }
                            }// end if ((sip_account.OutboundAcceptOtherID) || (sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))

                            // szFromPhone is only read by the empty-result fallback below, so it
                            // is taken here after the main identity choice.
                            string szFromPhone = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, sCaller);
                            if (setFromPhone == "") {
                                if ((szFromPhone.Length > 0) && ((sip_account.OutboundAcceptOtherID) || (sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))) {
                                    setFromPhone = szFromPhone;
                                } else if ((sip_account.DIDList.Count > 0) && ((sip_account.OutboundAcceptOtherID) || (sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))) {
                                    setFromPhone = sip_account.DIDList[0];
                                } else {
                                    if (sip_account.UserName.Length > 0) {
                                        setFromPhone = sip_account.UserName;
                                    } else {
                                        setFromPhone = "unknown";
                                    }
                                }
                            }
                            
                            if (sip_account.UseLocalIPInFrom) {
                                if (_env.pbx.sip_set.sipAddr.Length > 0) {
                                    setFromPhone = setFromPhone + "@" + _env.pbx.sip_set.sipAddr;
                                } else {
                                    setFromPhone = setFromPhone + "@" + _env.GetMappedPublicSIPIPAddress();
                                }
                            } else {
                                setFromPhone = setFromPhone + "@" + sip_account.DomainServer;
                            }

                            // The display name comes from the caller's API channel, not from part
                            // 0 of sCaller as in DialOutboundCall.
                            setFromPhone = SIPPBXWinUtil.GetCallerDisplayName(api_chan) + "<sip:" + setFromPhone + ">";

                            if (getEnv().pbx.sip_set.bForwardPAssertedIdentity) {
                                string sPAsserted = getEnv().GetPAssertedIdentity(getPBXChan().index);
                                if (sPAsserted.Length > 0) {
                                    getEnv().SetPAssertedIdentity(idx, sPAsserted);
                                }
                            }
                            getEnv().pbx.MakeOutboundCall(getEnv(), idx, str_dest, setFromPhone, sip_account);
                            
                            getEnv().pbx.chan_list[idx].link_chan = this.getPBXChan();
                            getEnv().pbx.chan_list[idx].link_exten = extn;
                            getEnv().pbx.chan_list[idx].link_dtmf = "";
                            getEnv().pbx.chan_list[idx].link_dest = dest;
                            trans_chans.Add(getEnv().pbx.chan_list[idx]);
                            
                            return true;
                        } else {
                            getEnv().GetChannel(idx).Free();
                            return false;
                        }
                    } else {
                        getEnv().GetChannel(idx).Free();
                        return false;
                    }
                }// end else
            } else {  //real extension
                // A real extension must be registered; an offline one frees the channel and
                // returns false, so a sequential hunt tries the next member.
                if (extn.IsRegistered())  //this extension is in online state now.
                {
                    //we use incoming's callerInfo and callee_num here
                    string setCalleeNum = SIPPBXWinUtil.BuildCalleeID(api_chan, extn, getEnv().pbx.chan_list[idx]);
                    // The callee ID passed here is built from the caller's incoming data, the
                    // extension and the new leg's channel.
                    getEnv().pbx.MakeExtensionCall(getEnv(), idx, setCalleeNum, sCaller, extn);
                    getEnv().pbx.chan_list[idx].link_chan = this.getPBXChan();
                    getEnv().pbx.chan_list[idx].link_exten = extn;
                    getEnv().pbx.chan_list[idx].link_dtmf = "";
                    getEnv().pbx.chan_list[idx].link_dest = dest;
                    trans_chans.Add(getEnv().pbx.chan_list[idx]);

                    return true;
                } else {
                    getEnv().GetChannel(idx).Free();
                    return false;
                }
            }// end if (extn.IsVirtualExten())
        }

        //callback functions
        public override void On_RecvConnected(int ch)
        {
            // The base handler runs first; the checks below only concern this operation's legs.
            base.On_RecvConnected(ch);

            // Events on channels that are not legs of this operation, including the caller's own,
            // are ignored.
            if (!(trans_chans.Exists((x) => {
                return x.index == ch;
            }))) {
                return;
            }

            // The answered leg's ring timer is stopped so On_Timer cannot later hang it up as
            // unanswered.
            getEnv().StopTimer(ch);

            // In simultaneous mode every other leg is hung up and the list is rebuilt from
            // chan_list to hold only the answered leg.
            if (ring_group.ringType == (int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL) {  //simultaneous ring
                for (int i = 0; i < trans_chans.Count; i++) {
                    if (trans_chans[i].index != ch) {
                        getEnv().DisconnectCall(trans_chans[i].index, 0, "", "PBX: disconnecting in ringgroup dial of OpRingGroup because another channel got connected");
                    }
                }
                trans_chans.Clear();
                trans_chans.Add(getEnv().pbx.chan_list[ch]);
            }

            // Success ends the operation; the answered leg stays in trans_chans.
            fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
        }

        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);

            // The caller hanging up ends every leg, empties the list and fails the operation with
            // code 0.
            if (ch == this.getPBXChan().index) {   //my caller's branch
                for (int i = 0; i < trans_chans.Count; i++)
                {
                    getEnv().DisconnectCall(trans_chans[i].index, 0, "", "PBX: caller hung up the call in ringgroup dial of OpRingGroup");
                }
                trans_chans.Clear();

                fireDone(ResultCode.OP_RESULT_ERROR, 0);

                return;
            }

            // Idle on a channel that is not a leg is ignored; for a leg its timer is stopped
            // before the leg is dropped.
            if (!(trans_chans.Exists((x) => {
                return x.index == ch;
            }))) {
                return;
            }

            getEnv().StopTimer(ch);
            
            // The caller ID is rebuilt because the sequential hunt below may place a new call.
            GTAPIASM.GTAPIChan cur_chan = getEnv().GetChannel(getPBXChan().index);
            string strCallerID;
            if (ring_group.bUseGroupName) {
                strCallerID = SIPPBXWinUtil.BuildCallerID(cur_chan, ring_group.gpName);
            } else {
                strCallerID = SIPPBXWinUtil.BuildCallerID(cur_chan, "");
            }
            
            // Simultaneous mode removes only this leg and fails only when none is left; e.g. with
            // three legs, after two refuse, the third keeps ringing.
            if (ring_group.ringType == (int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL) {  //simultaneous ring
                for (int i = 0; i < trans_chans.Count; i++) {
                    if (trans_chans[i].index == ch) {
                        trans_chans.RemoveAt(i);
                        break;
                    }
                }

                if (trans_chans.Count == 0) {
                    fireDone(ResultCode.OP_RESULT_ERROR, 0);
                }
            } else {   //seq ring
                // Sequential mode has a single leg, so the list is cleared and the hunt resumes
                // from the shared cursor where beginOp or the last callback left it.
                trans_chans.Clear();

                bool bNoChannel = false;
                SIPPBXDest cur_dest = null;
                while (ring_group.uiCurrentPos < ring_group.destList.Count) {
                    cur_dest = ring_group.destList[ring_group.uiCurrentPos];
                    ring_group.uiCurrentPos++;

                    int chan_index = -1;
                    for (int i = Convert.ToInt32(getEnv().GetChannelCount()) - 1; i >= 0; i--) {
                        if (getEnv().GetChannel(i).Reserve()) {
                            chan_index = i;
                            break;
                        }
                    }

                    // No free channel stops the hunt with result -1, as in beginOp, while an
                    // exhausted destination list fails with 0.
                    if (chan_index < 0) {
                        bNoChannel = true;
                        break;
                    }

                    if (cur_dest.DestType == (int)SIPPBXDestType.SIPPBX_DEST_INTERNAL) {  //extension
                        SIPPBXExten pbx_dest = getEnv().pbx.getExtensionByName(cur_dest.DestAddr);
                        if (pbx_dest != null) {
                            //we use incoming's callID and call_dir here
                            getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, pbx_dest);

                            if (DialExtension(chan_index, pbx_dest, strCallerID, cur_dest, cur_chan)) {
                                break;
                            }
                        } else {
                            getEnv().LOG_Trace(1, "Cannot call to extension " + cur_dest.DestAddr);
                            getEnv().GetChannel(chan_index).Free();
                        }
                    } else if (cur_dest.DestType == 1) {  //outgoing phone number
                        //we use incoming's callID and call_dir here
                        getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, null);
                        if (DialOutboundCall(chan_index, cur_dest.DestAddr, strCallerID, cur_dest)) {
                            break;
                        }
                    } else if (cur_dest.DestType == 2) {  //SIP INVITE adress
                        //we use incoming's callID and call_dir here
                        getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, null);

                        getEnv().pbx.MakeSIPAddrCall(getEnv(), chan_index, cur_dest.DestAddr, strCallerID);
                        getEnv().pbx.chan_list[chan_index].link_chan = getPBXChan();
                        getEnv().pbx.chan_list[chan_index].link_dest = cur_dest;
                        trans_chans.Add(getEnv().pbx.chan_list[chan_index]);

                        break;
                    } else if (cur_dest.DestType == 3) {  //agent
                        SIPPBXAgent pbx_dest = getEnv().pbx.getAgentByCode(cur_dest.DestAddr);
                        if (pbx_dest != null) {
                            if (pbx_dest.AtExten != null) {
                                //we use incoming's callID and call_dir here
                                getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, pbx_dest.AtExten);

                                if (DialExtension(chan_index, pbx_dest.AtExten, strCallerID, cur_dest, cur_chan)) {
                                    break;
                                }
                            } else {
                                getEnv().LOG_Trace(1, "Agent " + cur_dest.DestAddr + " is not logged in yet! Cannot forward ringgroup call to it.");
                                getEnv().GetChannel(chan_index).Free();
                            }
                        } else {
                            getEnv().LOG_Trace(1, "Cannot call to agent " + cur_dest.DestAddr);
                            getEnv().GetChannel(chan_index).Free();
                        }
                    } else {  //not supported types
                        getEnv().GetChannel(chan_index).Free();
                    }
                }// end while

                if (bNoChannel) {
                    fireDone(ResultCode.OP_RESULT_ERROR, -1);
                } else if (trans_chans.Count == 0) {  //over the end of available dest list
                    fireDone(ResultCode.OP_RESULT_ERROR, 0);
                }

                if (trans_chans.Count == 0) {
                    fireDone(ResultCode.OP_RESULT_ERROR, 0);
                }
            }
        }

        public override void On_RecvError(int ch, int errCode)
        {
            base.On_RecvError(ch, errCode);

            // An error on a channel is handled exactly like that channel going idle, with errCode
            // passed as the idle code.
            On_RecvIdle(ch, errCode, "");
        }

        public override void On_RecvRinging(int ch)
        {
            base.On_RecvRinging(ch);

            // Ringing starts the leg's no-answer timer from its own destination's RingTimeout in
            // seconds; e.g. 20 gives 20000 ms. Every dial path sets link_dest, which this lookup
            // needs.
            if (!(trans_chans.Exists((x) => { return x.index == ch; }))) {
                return;
            }

            SIPPBXDest cur_dest = getEnv().pbx.chan_list[ch].link_dest;
            getEnv().StartTimer(ch, Convert.ToUInt32(cur_dest.RingTimeout * 1000));
        }

        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);

            // Only timers on this operation's legs are handled; others are left to the base.
            if (!(trans_chans.Exists((x) => { return x.index == ch; }))) {
                return;
            }

            GTAPIASM.GTAPIChan cur_chan = getEnv().GetChannel(getPBXChan().index);
            string strCallerID;
            if (ring_group.bUseGroupName) {
                strCallerID = SIPPBXWinUtil.BuildCallerID(cur_chan, ring_group.gpName);
            } else {
                strCallerID = SIPPBXWinUtil.BuildCallerID(cur_chan, "");
            }

            // The timed-out leg is hung up and removed from the list before deciding what happens
            // next.
            getEnv().DisconnectCall(ch, 0, "", "PBX: ringing timeout in ringgroup dial of OpRingGroup");
            for (int i = 0; i < trans_chans.Count; i++) {
                if (trans_chans[i].index == ch) {
                    trans_chans.RemoveAt(i);
                    break;
                }
            }

            // Simultaneous mode fails only once the last leg has timed out.
            if (ring_group.ringType == (int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL) {  //simultaneous ring
                if (trans_chans.Count == 0) {
                    fireDone(ResultCode.OP_RESULT_ERROR, 0);
                }
            } else {   //seq ring
                // Sequential mode moves on to the next member from the shared cursor, in the same
                // way as On_RecvIdle.
                trans_chans.Clear();

                bool bNoChannel = false;
                SIPPBXDest cur_dest = null;
                while (ring_group.uiCurrentPos < ring_group.destList.Count) {
                    cur_dest = ring_group.destList[ring_group.uiCurrentPos];
                    ring_group.uiCurrentPos++;

                    int chan_index = -1;
                    for (int i = Convert.ToInt32(getEnv().GetChannelCount()) - 1; i >= 0; i--) {
                        if (getEnv().GetChannel(i).Reserve()) {
                            chan_index = i;
                            break;
                        }
                    }

                    if (chan_index < 0) {
                        bNoChannel = true;
                        break;
                    }

                    if (cur_dest.DestType == (int)SIPPBXDestType.SIPPBX_DEST_INTERNAL) {  //extension
                        SIPPBXExten pbx_dest = getEnv().pbx.getExtensionByName(cur_dest.DestAddr);
                        if (pbx_dest != null) {
                            //we use incoming's callID and call_dir here
                            getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, pbx_dest);

                            if (DialExtension(chan_index, pbx_dest, strCallerID, cur_dest, cur_chan)) {
                                break;
                            }
                        } else {
                            getEnv().LOG_Trace(1, "Cannot call to extension " + cur_dest.DestAddr);
                            getEnv().GetChannel(chan_index).Free();
                        }
                    } else if (cur_dest.DestType == 1) {  //outgoing phone number
                        //we use incoming's callID and call_dir here
                        getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, null);
                        if (DialOutboundCall(chan_index, cur_dest.DestAddr, strCallerID, cur_dest)) {
                            break;
                        }
                    } else if (cur_dest.DestType == 2) {  //SIP INVITE adress
                        //we use incoming's callID and call_dir here
                        getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, null);

                        getEnv().pbx.MakeSIPAddrCall(getEnv(), chan_index, cur_dest.DestAddr, strCallerID);
                        getEnv().pbx.chan_list[chan_index].link_chan = getPBXChan();
                        getEnv().pbx.chan_list[chan_index].link_dest = cur_dest;
                        trans_chans.Add(getEnv().pbx.chan_list[chan_index]);

                        break;
                    } else if (cur_dest.DestType == 3) {  //agent
                        SIPPBXAgent pbx_dest = getEnv().pbx.getAgentByCode(cur_dest.DestAddr);
                        if (pbx_dest != null) {
                            if (pbx_dest.AtExten != null) {
                                //we use incoming's callID and call_dir here
                                getEnv().pbx.chan_list[chan_index].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, pbx_dest.AtExten);

                                if (DialExtension(chan_index, pbx_dest.AtExten, strCallerID, cur_dest, cur_chan)) {
                                    break;
                                }
                            } else {
                                getEnv().LOG_Trace(1, "Agent " + cur_dest.DestAddr + " is not logged in yet! Cannot forward ringgroup call to it.");
                                getEnv().GetChannel(chan_index).Free();
                            }
                        } else {
                            getEnv().LOG_Trace(1, "Cannot call to agent " + cur_dest.DestAddr);
                            getEnv().GetChannel(chan_index).Free();
                        }
                    } else {  //not supported types
                        getEnv().GetChannel(chan_index).Free();
                    }
                }// end while

                // Running out of channels fails with -1; reaching the end of the destination list
                // without a placed call fails with 0.
                if (bNoChannel) {
                    fireDone(ResultCode.OP_RESULT_ERROR, -1);
                } else if (trans_chans.Count == 0) {  //over the end of available dest list
                    fireDone(ResultCode.OP_RESULT_ERROR, 0);
                }

                if (trans_chans.Count == 0) {
                    fireDone(ResultCode.OP_RESULT_ERROR, 0);
                }
            }// end if (ring_group.ringType == (int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL)
        }
    }
}
