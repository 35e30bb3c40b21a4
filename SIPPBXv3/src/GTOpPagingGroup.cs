/*
 * Pages a group by joining the caller's channel and every answered leg in one conference. The
 * conference handle is stored on the paging group itself. GTOpPagingGroup.start creates that
 * conference when the group has none yet, then launches a single GTOpPagingGroupDial. The dial op
 * reserves a free channel for each destination, places the calls and records each placed leg in
 * trans_chans. Channel events then drive the dial op: an answered leg joins the conference, a
 * ringing leg gets a no-answer timer, and a leg that goes idle, errors or times out leaves the
 * conference and the list. The op finishes when the caller hangs up, when the list empties, or on
 * abort.
 */
using System;
using GTAPIASM;
using System.Collections.Generic;

namespace SIPPBXv3
{
    /// <summary>
    /// Compound op that owns the paging session for one inbound channel. Its only child is
    /// op_paginggroup_dial, and done only forwards to the base class, so the dial op's result is
    /// not acted on here.
    /// </summary>
    class GTOpPagingGroup : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;    
        public SIPPBX     _pbx;
        /// <summary>
        /// _pg is shared with the dial op, which reads conf_handle from it. The handle therefore
        /// lives on the group rather than on this op, and later starts reuse it while it stays
        /// non-zero.
        /// </summary>
        public SIPPBXPagingGroup _pg;
        public SIPPBXChan _chan;
        public string _moh_dir;

        //local async operations
        public GTOpPagingGroupDial op_paginggroup_dial;

        public GTOpPagingGroup(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXPagingGroup pg, string moh_dir)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _pg   = pg;
            _moh_dir = moh_dir;

            op_paginggroup_dial = null;
        }

        public override void start()
        {
            base.start();
            _env.LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_STATE, "GTOpPagingGroup::start()########################====>>"); 

            // A zero handle means no conference exists yet. It is created only then, so a later
            // page to the same group joins the conference already stored on the group.
            if (_pg.conf_handle == IntPtr.Zero)
            {
                _pg.conf_handle = _env.CreateConf();
            }

            //call paging group dialing op
            op_paginggroup_dial = new GTOpPagingGroupDial(this, _env, _chan, _chan.DTMFBuf, _pg, 30);  //dail each extension for 30 seconds if ringing
            // perform hands control to the dial op's beginOp. The 30 is only stored as
            // ring_seconds; each leg's actual no-answer timer comes from its destination's
            // RingTimeout in On_RecvRinging.
            op_paginggroup_dial.perform();
        }

        /// <summary>
        /// Child results go only to the base class. The conference and the legs are not touched
        /// here.
        /// </summary>
        public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
        }
    }

    /// <summary>
    /// Dials every destination of a paging group in one pass and keeps the legs it placed in
    /// trans_chans. Unlike the ring-group dial op, an answered leg does not end the op; it is added
    /// to the conference, so several answered legs share it with the caller.
    /// </summary>
    public class GTOpPagingGroupDial : GTOpAsync
    {
        /// <summary>
        /// Holds only legs whose call DialExtension actually placed. Every event handler below
        /// ignores channels that are not in this list.
        /// </summary>
        public List<SIPPBXChan> trans_chans;
        public int ring_seconds;
        public SIPPBXPagingGroup paging_group;

        public GTOpPagingGroupDial(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr,
                                    SIPPBXPagingGroup pg, int ringSeconds)
            :base(ac, env, pbx_chan, dtmfStr)
        {
            ring_seconds = ringSeconds;
            paging_group = pg;
            trans_chans  = new List<SIPPBXChan>();
        }

        public override void beginOp()
        {
            base.beginOp();
            LogoutText((int)GTAPI_LOG.GTAPI_LOG_STATE, "Start perform asyncronized step - GTOpPagingGroupDial!");

            // cc is the caller's API channel. It supplies the caller ID here and, inside
            // DialExtension, the callee number and the display name.
            GTAPIChan cc = getEnv().GetChannel(this.getPBXChan().index);

            // The caller joins the conference with 1 before any leg is dialled. Answered legs
            // later join with 2, and 0 is passed on every path that takes a channel out.
            this._env.SetChanInConf(paging_group.conf_handle, this.getPBXChan().index, 1);

            string from;
            // With bUseGroupName the group name is passed to BuildCallerID along with the caller's
            // channel; otherwise an empty name is passed.
            if (paging_group.bUseGroupName)
            {
                from = SIPPBXWinUtil.BuildCallerID(cc, paging_group.gpName);
            }
            else
            {
                from = SIPPBXWinUtil.BuildCallerID(cc, "");
            }

            SIPPBXDest dest = null;
            // Every destination gets its own outbound channel. Only internal-extension
            // destinations are dialled; for other types the reserved channel is freed unused.
            for (Int32 i = 0; i < paging_group.destList.Count; i++)
            {
                //start dial each extension for ring timer_msec seconds if ringing

                dest = paging_group.destList[i];

                //find 1st free acquired channel
                int idx = -1;
                // Scans from the highest channel index down and takes the first channel that
                // Reserve accepts. For example, with 8 channels where 7 and 6 refuse, idx is 5. If
                // none accepts, idx stays -1 and this destination is skipped without a log entry.
                for (int k = Convert.ToInt32(getEnv().GetChannelCount()) - 1; k >= 0; k--)
                {
                    if (getEnv().GetChannel(k).Reserve())
                    {
                        idx = k;
                        break;
                    }
                }

                if (idx >= 0)
                {
                    if (dest.DestType == (int)SIPPBXDestType.SIPPBX_DEST_INTERNAL)
                    {
                        // The destination address is looked up as an extension name. A null result
                        // means no extension has that name; the error is logged and the reserved
                        // channel is released.
                        SIPPBXExten dest_extn = getEnv().pbx.getExtensionByName(dest.DestAddr);
                        if (dest_extn != null)
                        {
                            // ResetAll prepares the reserved PBX channel with the caller's call
                            // id, call direction and the target extension before DialExtension
                            // places the call on it.
                            getEnv().pbx.chan_list[idx].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, dest_extn);
                            // The boolean result is ignored. Success shows up only as a new entry
                            // in trans_chans, and every failing path inside DialExtension frees
                            // idx itself.
                            DialExtension(idx, dest_extn, from, dest, cc);
                        }
                        else
                        {
                            getEnv().LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_ERROR, "Cannot call to extension " + dest.DestAddr);

                            getEnv().GetChannel(idx).Free();
                        }
                    }
                    else
                    {
                        getEnv().GetChannel(idx).Free();
                    }
                }
            }

            // If no destination produced a leg, the caller is taken back out of the conference and
            // the op fails at once with hwStatus -1. Otherwise the op stays open and waits for
            // channel events.
            if (trans_chans.Count <= 0)
            {
                this._env.SetChanInConf(paging_group.conf_handle, this.getPBXChan().index, 0);
                this.fireDone(ResultCode.OP_RESULT_ERROR, -1);
            }
        }

        public override void abort()
        {
            base.abort();
            // A running op sets _bAborting, disconnects its legs and reports ABORTED. An op that
            // was never performed reports ABORTED directly. An op that already finished or is
            // already aborting does nothing, so a repeated abort has no effect.
            if (!_bAborting && !isDone() && getPerformCount() > 0)
            {
                _bAborting = true; //flag us as aborting now... we'll flag done later

                //abort all trans calls
                getEnv().LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_STATE, "Aborting transfer in GTOpPagingGroupDial::abort");
                for (int i = 0; i < trans_chans.Count; i++)
                {
                    getEnv().DisconnectCall(trans_chans[i].index, 0, "", "PBX: aborting in paging group dial of GTOpPagingGroupDial");
                }

                //now tell the async op that it's been aborted we're done aborting
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
            else if (!_bAborting && getPerformCount() == 0)
            {
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
        }

        /// <summary>
        /// Places the call for one extension on the reserved channel idx. There are three routes: a
        /// virtual extension whose target looks like a SIP address, a virtual extension routed
        /// through a dial plan and a SIP account, or a registered ordinary extension. Each route
        /// that places a call links the new PBX channel back to the caller and appends it to
        /// trans_chans. Each route that cannot place a call frees idx and returns false.
        /// </summary>
        public bool DialExtension(int idx, SIPPBXExten extn, string sCaller, SIPPBXDest dest, GTAPIChan api_chan)
        {
            // calleeNum is the part selected by 1 from the caller channel's callee_num address, as
            // split by GetSIPAddressInfo. It can replace the dialled target below.
            string calleeNum = GTAPIEnv.GetSIPAddressInfo(1, api_chan.callee_num);

            if (extn.IsVirtualExten())
            {
                string virtualNumber;
                // A dot or an at sign marks the target as a SIP address rather than a number. Any
                // '*' in it is replaced by calleeNum: target '*@host' with calleeNum '200' gives
                // '200@host', which has no 'sip:' and is sent as '<sip:200@host>'.
                if (extn.VirtualExtenDestAddr.Contains(".") || extn.VirtualExtenDestAddr.Contains("@"))
                {
                    virtualNumber = (extn.VirtualExtenDestAddr).Replace("*", calleeNum);
                    if (virtualNumber.Contains("sip:"))
                    {
                        getEnv().pbx.MakeSIPAddrCall(getEnv(), idx, virtualNumber, sCaller);

                        // These link fields tie the leg to the caller's channel, extension and
                        // destination. On_RecvRinging and On_Timer read link_dest from the leg's
                        // channel.
                        getEnv().pbx.chan_list[idx].link_chan = getPBXChan();
                        getEnv().pbx.chan_list[idx].link_exten = extn;
                        getEnv().pbx.chan_list[idx].link_dtmf = "";
                        getEnv().pbx.chan_list[idx].link_dest = dest;

                        trans_chans.Add(getEnv().pbx.chan_list[idx]);
                        return true;
                    }
                    else
                    {
                        getEnv().pbx.MakeSIPAddrCall(getEnv(), idx, "<sip:" + virtualNumber + ">", sCaller);

                        getEnv().pbx.chan_list[idx].link_chan = getPBXChan();
                        getEnv().pbx.chan_list[idx].link_exten = extn;
                        getEnv().pbx.chan_list[idx].link_dtmf = "";
                        getEnv().pbx.chan_list[idx].link_dest = dest;

                        trans_chans.Add(getEnv().pbx.chan_list[idx]);
                        return true;
                    }
                }
                else
                {
                    // Any other virtual target is treated as a number and matched against the dial
                    // plans, using the caller's address parts and extension. If no plan matches,
                    // or the plan has no SIP account, idx is freed and the method returns false.
                    SIPPBXDialPlan dp = getEnv().pbx.getDialPlanByCalledNum(this._env, extn.VirtualExtenDestAddr, "",
                        GTAPIEnv.GetSIPAddressInfo(1, sCaller),
                        GTAPIEnv.GetSIPAddressInfo(2, sCaller),
                        getEnv().pbx.getExtensionBySIPAddr(sCaller), 1);  //make an internal call
                    if (dp != null)
                    {
                        SIPAccount sip_account = getEnv().pbx.getDialPlanSIPAccount(dp);
                        if (sip_account != null)
                        {
                            // Drops as many leading characters as OutboundPreStrip is long,
                            // without comparing them, then prepends OutboundPrepend. Target '0123'
                            // with prestrip '0' and prepend '9' gives '9123'. A prestrip longer
                            // than the target makes Substring throw ArgumentOutOfRangeException.
                            string phone_number = dp.OutboundPrepend + extn.VirtualExtenDestAddr.Substring(dp.OutboundPreStrip.Length);
                            if (extn.bAcceptOtherID && calleeNum.Length > 0) //this is for virtual extensions such as call forward
                            {
                                phone_number = calleeNum;
                            }
                            // The request URI is completed with the provider's domain server:
                            // '9123' with DomainServer D becomes '<sip:9123@D>'.
                            phone_number = phone_number + "@" + sip_account.DomainServer;
                            phone_number = "<sip:" + phone_number + ">";

                            // The From user starts as the account user name. It is replaced below
                            // only when the provider accepts another ID, that is, with
                            // OutboundAcceptOtherID set or a TRUNK_BOTH trunk.
                            string from = sip_account.UserName;

                            if (sip_account.OutboundAcceptOtherID || sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH) //this SIP service provider accepts the username from our end!
                            {
                                // A caller that is a local extension presents its alternative
                                // number if one is set. Otherwise it presents the account's first
                                // DID, with the extension's user name appended when
                                // OutboundAppendExtenID is on; DID '5550' and user '101' give
                                // '5550101'. With no alternative number and no DIDs, the user name
                                // is kept.
                                SIPPBXExten orig_caller_exten = getEnv().pbx.getExtensionBySIPAddr(sCaller);
                                if (orig_caller_exten != null)
                                {
                                    if (orig_caller_exten.AlternativePhoneNumber.Length > 0)
                                    {
                                        from = orig_caller_exten.AlternativePhoneNumber;
                                    }
                                    else
                                    {
                                        if (sip_account.DIDList.Count > 0)
                                        {
                                            from = sip_account.DIDList[0];
                                            if (sip_account.OutboundAppendExtenID)
                                            {
                                                from = from + orig_caller_exten.UserName;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A caller that is not a local extension passes its own number
                                    // through. The literal 'unknown' falls back to the account
                                    // user name.
                                    from = GTAPIEnv.GetSIPAddressInfo(1, sCaller);
                                    if (from == "unknown")
                                    {
                                        from = sip_account.UserName;
                                    }
                                }
                            }

                            string orig_caller = GTAPIEnv.GetSIPAddressInfo(1, sCaller);
                            // An empty From is filled, in this order, from the caller's number,
                            // then the first DID (both only when the provider accepts another ID),
                            // then the account user name, then 'unknown'. An empty From therefore
                            // never leaves this block.
                            if (from == "")
                            {
                                if (orig_caller.Length > 0 && (sip_account.OutboundAcceptOtherID || sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                                {
                                    from = orig_caller;
                                }
                                else if (sip_account.DIDList.Count > 0 && (sip_account.OutboundAcceptOtherID || sip_account.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH))
                                {
                                    from = sip_account.DIDList[0];
                                }
                                else if (sip_account.UserName.Length > 0)
                                {
                                    from = sip_account.UserName;
                                }
                                else
                                {
                                    from = "unknown";
                                }
                            }

                            // With UseLocalIPInFrom set, the host part is the configured PBX SIP
                            // address, or the mapped public IP when that address is blank.
                            // Otherwise the host part is the provider's domain server.
                            if (sip_account.UseLocalIPInFrom)
                            {
                                if (_env.pbx.sip_set.sipAddr.Length > 0)
                                {
                                    from = from + "@" + _env.pbx.sip_set.sipAddr;
                                }
                                else
                                {
                                    from = from + "@" + _env.GetMappedPublicSIPIPAddress();
                                }
                            }
                            else
                            {
                                from = from + "@" + sip_account.DomainServer;
                            }

                            // The final From is the caller's display name followed by
                            // '<sip:user@host>'.
                            from = SIPPBXWinUtil.GetCallerDisplayName(api_chan) + "<sip:" + from + ">";

                            // With bForwardPAssertedIdentity set, a non-empty P-Asserted-Identity
                            // from the caller's channel is copied onto the outbound channel before
                            // MakeOutboundCall places the call.
                            if (getEnv().pbx.sip_set.bForwardPAssertedIdentity)
                            {
                                string pai = getEnv().GetPAssertedIdentity(getPBXChan().index);
                                if (pai.Length > 0)
                                {
                                    getEnv().SetPAssertedIdentity(idx, pai);
                                }
                            }
                            getEnv().pbx.MakeOutboundCall(getEnv(), idx, phone_number, from, sip_account);

                            getEnv().pbx.chan_list[idx].link_chan = getPBXChan();
                            getEnv().pbx.chan_list[idx].link_exten = extn;
                            getEnv().pbx.chan_list[idx].link_dtmf = "";
                            getEnv().pbx.chan_list[idx].link_dest = dest;

                            trans_chans.Add(getEnv().pbx.chan_list[idx]);
                            return true;
                        }
                        else
                        {
                            getEnv().GetChannel(idx).Free();

                            return false;
                        }
                    }
                    else
                    {
                        getEnv().GetChannel(idx).Free();
                        return false;
                    }
                }
            }
            else
            {
                // An ordinary extension is dialled only while it is registered. BuildCalleeID
                // derives the callee ID from the caller's channel, the extension and the new PBX
                // channel.
                if (extn.IsRegistered())
                {
                    string callee_id = SIPPBXWinUtil.BuildCalleeID(api_chan, extn, getEnv().pbx.chan_list[idx]);

                    getEnv().pbx.MakeExtensionCall(getEnv(), idx, callee_id, sCaller, extn);

                    getEnv().pbx.chan_list[idx].link_chan = getPBXChan();
                    getEnv().pbx.chan_list[idx].link_exten = extn;
                    getEnv().pbx.chan_list[idx].link_dtmf = "";
                    getEnv().pbx.chan_list[idx].link_dest = dest;

                    trans_chans.Add(getEnv().pbx.chan_list[idx]);
                    return true;
                }
                else
                {
                    getEnv().GetChannel(idx).Free();

                    return false;
                }
            }
        }


        /// <summary>
        /// An answer on one of our legs stops that leg's no-answer timer and moves it into the
        /// conference with 2. The op keeps running, so the other legs can still answer.
        /// </summary>
        public override void On_RecvConnected(int ch)
        {
            base.On_RecvConnected(ch);

            //it must be a channel we've extended
            bool bFound = false;
            for (int i = 0; i < trans_chans.Count; i++)
            {
                if (ch == trans_chans[i].index)
                {
                    bFound = true;
                    break;
                }
            }
            if (!bFound)
            {
                return;
            }

            //we got an answer, 
            getEnv().StopTimer(ch);

            this._env.SetChanInConf(paging_group.conf_handle, ch, 2);
        }

        /// <summary>
        /// Handles a hang-up on either side. If the caller's channel goes idle, the caller and
        /// every leg leave the conference, all legs are disconnected, the list is cleared and the
        /// op ends with SUCCESS. If one of our legs goes idle, only that leg is removed, and the op
        /// ends with SUCCESS once no leg remains.
        /// </summary>
        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);

            //it can be here
            if (ch == getPBXChan().index)
            {
                this._env.SetChanInConf(paging_group.conf_handle, this.getPBXChan().index, 0);

                //if we got a on close then it's the caller just closing
                for (int i = 0; i < trans_chans.Count; i++)
                {
                    getEnv().DisconnectCall(trans_chans[i].index, 0, "", "PBX: caller hung up the call in paginggroup dial of OpPagingGroupDial");

                    this._env.SetChanInConf(paging_group.conf_handle, trans_chans[i].index, 0);
                }

                trans_chans.Clear();
                fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
            }
            else
            {
                //maybe it's got to be an extended channel..
                bool bFound = false;
                for (int i = 0; i < trans_chans.Count; i++)
                {
                    if (ch == trans_chans[i].index)
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    return;
                }

                //we got an idle, so terminate that transfer
                getEnv().StopTimer(ch);

                // Removes the first entry with this index and takes it out of the conference; the
                // search just above guarantees such an entry exists.
                for (int i = 0; i < trans_chans.Count; i++)
                {
                    if (trans_chans[i].index == ch)
                    {
                        this._env.SetChanInConf(paging_group.conf_handle, trans_chans[i].index, 0);
                        trans_chans.RemoveAt(i);
                        break;
                    }
                }
                if (trans_chans.Count == 0)
                {
                    this._env.SetChanInConf(paging_group.conf_handle, this.getPBXChan().index, 0);

                    fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                }
            }
        }

        /// <summary>
        /// An error is handled exactly like an idle event, with the error code passed as the idle
        /// code and an empty description.
        /// </summary>
        public override void On_RecvError(int ch, int errCode)
        {
            base.On_RecvError(ch, errCode);
            On_RecvIdle(ch, errCode, "");
        }

        /// <summary>
        /// Arms the no-answer timer only for our legs, in milliseconds, from the leg's destination:
        /// RingTimeout 20 gives 20000. A negative product makes Convert.ToUInt32 throw
        /// OverflowException.
        /// </summary>
        public override void On_RecvRinging(int ch)
        {
            base.On_RecvRinging(ch);

            //it must be a channel we've extended
            bool bFound = false;
            for (int i = 0; i < trans_chans.Count; i++)
            {
                if (ch == trans_chans[i].index)
                {
                    bFound = true;
                    break;
                }
            }
            if (!bFound)
            {
                return;
            }

            SIPPBXDest dest = getEnv().pbx.chan_list[ch].link_dest;
            getEnv().StartTimer(ch, Convert.ToUInt32(dest.RingTimeout * 1000));
        }


        /// <summary>
        /// Runs when a ringing leg reaches its RingTimeout without an answer. The leg is
        /// disconnected and dropped from the conference and the list. If it was the last leg, the
        /// caller leaves the conference and the op ends with ERROR, whereas the idle path reports
        /// SUCCESS in the same situation.
        /// </summary>
        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);

            //it should be a transfer channel we've extended
            bool bFound = false;
            for (int i = 0; i < trans_chans.Count; i++)
            {
                if (ch == trans_chans[i].index)
                {
                    bFound = true;
                    break;
                }
            }
            if (!bFound)
            {
                return;
            }

            GTAPIChan cc = getEnv().GetChannel(this.getPBXChan().index);
            string sCaller;
            if (paging_group.bUseGroupName)
            {
                sCaller = SIPPBXWinUtil.BuildCallerID(cc, paging_group.gpName);
            }
            else
            {
                sCaller = SIPPBXWinUtil.BuildCallerID(cc, "");
            }

            //transfer ringing timeout
            getEnv().DisconnectCall(ch, 0, "", "PBX: ringing timeout in paginggroup dial of OpPagingGroupDial");
            for (int i = 0; i < trans_chans.Count; i++)
            {
                if (trans_chans[i].index == ch)
                {
                    this._env.SetChanInConf(paging_group.conf_handle, trans_chans[i].index, 0);
                    trans_chans.RemoveAt(i);
                    break;
                }
            }
            if (trans_chans.Count == 0)
            {
                this._env.SetChanInConf(paging_group.conf_handle, this.getPBXChan().index, 0);

                fireDone(GTOpAsync.ResultCode.OP_RESULT_ERROR, 0);
            }
        }
    }
}
