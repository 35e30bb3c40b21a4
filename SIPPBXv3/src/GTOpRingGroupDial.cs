/*
 * Rings the destinations of a ring group one at a time, in a rotating order set by the group's
 * strategy. The constructor picks the starting index. beginOp dials the destination at
 * idx_current_in_round and then moves that index on; the index stays on the object between runs.
 * Each placed call is kept in trans_chans. The first answer ends the op with SUCCESS for
 * GTOpRingGroup to connect. A caller hang-up ends it with SUCCESS after dropping the legs. An
 * idle, error or timeout that empties the list ends it with ERROR.
 */
using System;
using GTAPIASM;
using System.Collections.Generic;

namespace SIPPBXv3
{
	/// <summary>
	/// Ring-group counterpart of the paging dial op. The DialExtension routes are the same, but
	/// only one destination is dialled per beginOp, no conference is used, and an answer ends the
	/// op.
	/// </summary>
	public class GTOpRingGroupDial : GTOpAsync
	{
		public List<SIPPBXChan> trans_chans;		
		public int ring_seconds;
		public SIPPBXRingGroup ring_group;
		/// <summary>
		/// This is the index of the next destination to ring. It wraps around after the last one.
		/// </summary>
		public int idx_current_in_round = 0; //start to dial from 1st extension

		public GTOpRingGroupDial(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr, 
		                         SIPPBXRingGroup rg, int ringSeconds)
			:base(ac, env, pbx_chan, dtmfStr)
		{
			ring_seconds = ringSeconds;
			ring_group = rg;
			trans_chans = new List<SIPPBXChan>();

			// Ascending starts at the first destination and descending at the last. Any other
			// strategy starts at a random index from Random.Next, whose upper bound is exclusive:
			// with 4 destinations the start is 0, 1 or 2, and with 1 destination it is 0. With no
			// destinations, Next(0, -1) throws ArgumentOutOfRangeException.
			if (rg.Strategy == SIPPBXRingGroup.SIPPBXRingGroupStrategy.RING_GROUP_ASCENDING.ToString())
			{
				idx_current_in_round = 0;
			}			
			else if (rg.Strategy == SIPPBXRingGroup.SIPPBXRingGroupStrategy.RING_GROUP_DESCENDING.ToString())
			{
				idx_current_in_round = rg.destList.Count - 1;
			}		
			else
			{
				int num_extens = rg.destList.Count;
				Random rand = new Random();
				idx_current_in_round = rand.Next(0, num_extens - 1);
			}	
		}

		public override void beginOp()
		{
			base.beginOp();
            LogoutText((int)GTAPI_LOG.GTAPI_LOG_STATE, "Start perform asyncronized step - GTOpRingGroupDial!");

			GTAPIChan cc = getEnv().GetChannel(this.getPBXChan().index);
            // Unlike the paging op, the caller ID here never carries the group name.
            string from = SIPPBXWinUtil.BuildCallerID(cc, "");

			// The destination is read before the index moves. Descending steps down and wraps to
			// the last entry; every other strategy, random included, steps up and wraps to 0. With
			// 3 destinations, descending from 2 gives 2, 1, 0, 2, and ascending from 0 gives 0, 1,
			// 2, 0. The index moves even when no channel is reserved below.
			SIPPBXDest dest = ring_group.destList[idx_current_in_round];
			if (ring_group.Strategy == SIPPBXRingGroup.SIPPBXRingGroupStrategy.RING_GROUP_DESCENDING.ToString())
			{
				idx_current_in_round--;
				if (idx_current_in_round < 0)
				{
					idx_current_in_round = ring_group.destList.Count - 1;
				}
			}
			else
			{
				idx_current_in_round++;
				if (idx_current_in_round >= ring_group.destList.Count)
				{
					idx_current_in_round = 0;
				}
			}
			
			//start dial each extension for ring timer_msec seconds if ringing

			//find 1st free acquired channel
			int idx = -1;
			// Same top-down channel search as the paging op. With no free channel, idx stays -1
			// and nothing is dialled.
			for (int i=(int)getEnv().GetChannelCount()-1; i >= 0; i--)
			{
				if (getEnv().GetChannel(i).Reserve())
				{
					idx = i;
					break;
				}
			}

			if (idx >= 0) //if found...
			{
				// Only DEST_TYPE_INTERNAL_EXTEN destinations are dialled; for any other type the
				// reserved channel is freed unused.
				if (dest.DestType == (int)SIPPBXDest.SIPPBXAgentDestType.DEST_TYPE_INTERNAL_EXTEN)
				{
					SIPPBXExten tmpExten = getEnv().pbx.getExtensionByName(dest.DestAddr);
                    if (tmpExten != null)
                    {
                        getEnv().pbx.chan_list[idx].ResetAll(getPBXChan().unique_call_id, getPBXChan().call_dir, getEnv().pbx, tmpExten);
                        DialExtension(idx, tmpExten, from, dest, cc);
                    }
					else
					{
						getEnv().LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_ERROR,"Cannot call to extension " + dest.DestAddr);

						// Besides the log entry, a warning naming the missing extension is sent as
						// feedback, tagged with the caller's unique call id.
						SIPPBXWinUtil.SendBackFeedback(getEnv()._env, "Couldn't find extension in ring group " + dest.DestAddr + "!", SIPPBXWinUtil.FeedbackType.Warning, getPBXChan().unique_call_id);
						getEnv().GetChannel(idx).Free();
					}
				}
				else
				{
					getEnv().GetChannel(idx).Free();
				}
			}
		}

		public override	void	abort()
		{
			base.abort();
			
			// A running op sets _bAborting, disconnects every leg and reports ABORTED. An op never
			// performed reports ABORTED directly. A finished or already aborting op does nothing.
			if (!_bAborting && !isDone() && getPerformCount() > 0)
			{
				_bAborting = true; //flag us as aborting now... we'll flag done later    				

				//abort all trans calls
				getEnv().LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_STATE, "Aborting transfer in SIPPBXRingGroup.cs::GTOpRingGroupDial::abort");
				for (int i=0; i < trans_chans.Count; i++)
				{
					getEnv().DisconnectCall(trans_chans[i].index, 0, "", "PBX: aborting in round robin dial of GTOpRingGroupDial");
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
		/// Uses the same three routes, failure handling and From rules as
		/// GTOpPagingGroupDial.DialExtension. Here the target part comes from GetSIPAddressInfo
		/// with CallerIDName, and the trunk test compares SIPTrunk with 1 instead of TRUNK_BOTH.
		/// </summary>
		public bool DialExtension(int idx, SIPPBXExten extn, string sCaller, SIPPBXDest dest, GTAPIChan api_chan)
		{
            string cdname = GTAPIEnv.GetSIPAddressInfo((int)SIPPBXWinUtil.CallInfo.CallerIDName, api_chan.callee_num);

			if (extn.IsVirtualExten())
			{
				string virtualNumber;
				if (extn.VirtualExtenDestAddr.Contains(".") || extn.VirtualExtenDestAddr.Contains("@"))
				{
					// A '*' in an address-like target is replaced by cdname: '*@host' with cdname
					// '300' becomes '300@host', which is sent as '<sip:300@host>'.
					virtualNumber = (extn.VirtualExtenDestAddr).Replace("*", cdname);
					if (virtualNumber.Contains("sip:"))
					{						
						getEnv().pbx.MakeSIPAddrCall(getEnv(), idx, virtualNumber, sCaller);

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
					SIPPBXDialPlan dp = getEnv().pbx.getDialPlanByCalledNum(this._env, extn.VirtualExtenDestAddr, "",
						GTAPIEnv.GetSIPAddressInfo((int)SIPPBXWinUtil.CallInfo.CallerIDNumber, sCaller),
						GTAPIEnv.GetSIPAddressInfo((int)SIPPBXWinUtil.CallInfo.CallerIDName, sCaller),
						getEnv().pbx.getExtensionBySIPAddr(sCaller), 1);  //make an internal call
					if (dp != null)
					{
						SIPAccount sip_account = getEnv().pbx.getDialPlanSIPAccount(dp);
						if (sip_account != null)
						{
							// Drops OutboundPreStrip.Length leading characters and adds
							// OutboundPrepend. A prestrip longer than the target makes Substring
							// throw.
							string phone_number = dp.OutboundPrepend + extn.VirtualExtenDestAddr.Substring(dp.OutboundPreStrip.Length);
							if (extn.bAcceptOtherID && cdname.Length > 0) //this is for virtual extensions such as call forward
							{
								phone_number = cdname;
							}
							phone_number = phone_number + "@" + sip_account.DomainServer;
							phone_number = "<sip:" + phone_number + ">";
                            string from = sip_account.UserName;

							if (sip_account.OutboundAcceptOtherID || sip_account.SIPTrunk == 1) //this SIP service provider accepts the username from our end!
							{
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
                                    from = GTAPIEnv.GetSIPAddressInfo((int)SIPPBXWinUtil.CallInfo.CallerIDNumber, sCaller);
									if (from == "unknown")
									{
										from = sip_account.UserName;
									}
								}
							}

                            string orig_caller = GTAPIEnv.GetSIPAddressInfo((int)SIPPBXWinUtil.CallInfo.CallerIDNumber, sCaller);
							// An empty From falls back to the caller's number, then the first DID
							// (both only for providers that accept another ID), then the account
							// user name, then 'unknown'.
							if (from == "")
							{
                                if (orig_caller.Length > 0 &&  (sip_account.OutboundAcceptOtherID || sip_account.SIPTrunk == 1))
								{
									from = orig_caller;
								}
								else if (sip_account.DIDList.Count > 0 && (sip_account.OutboundAcceptOtherID || sip_account.SIPTrunk == 1))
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

							if (getEnv().pbx.sip_set.bForwardPAssertedIdentity)
							{
								//forward the PAI from incoming call to outbound call
								string pai = getEnv().GetPAssertedIdentity(getPBXChan().index);
								if (pai.Length > 0)
									getEnv().SetPAssertedIdentity(idx, pai);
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
                // An ordinary extension is dialled only while it is registered; otherwise idx is
                // freed and the method returns false.
                if (extn.IsRegistered())
                {
                    string cidname = SIPPBXWinUtil.BuildCalleeID(api_chan, extn, getEnv().pbx.chan_list[idx]);

                    getEnv().pbx.MakeExtensionCall(getEnv(), idx, cidname, sCaller, extn);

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
		/// The first answer on any of our legs stops its timer and ends the op with SUCCESS. The
		/// leg stays in trans_chans so that GTOpRingGroup.done can connect the caller to
		/// trans_chans[0].
		/// </summary>
		public override void On_RecvConnected(int ch)
		{
			base.On_RecvConnected(ch);

			//it must be a channel we've extended
			bool bFound = false;
			for (int i=0; i < trans_chans.Count;i++)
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

			//we got an answer, so flag that we're done
			getEnv().StopTimer(ch);	
			fireDone(ResultCode.OP_RESULT_SUCCESS, 0);		
		}

		/// <summary>
		/// When the caller's channel goes idle, all legs are disconnected, the list is cleared and
		/// the op reports SUCCESS with an empty list, which GTOpRingGroup.done treats as no answer.
		/// </summary>
		public override void On_RecvIdle(int ch, int code, string desc)
		{
			base.On_RecvIdle(ch,code,desc);

			//it can be here
			if (ch == getPBXChan().index)
			{
				//if we got a on close then it's the caller just closing
				for (int i=0; i < trans_chans.Count; i++)
				{
					getEnv().DisconnectCall(trans_chans[i].index, 0, "", "PBX: caller hung up the call in roundrobin dial of OpRingGroupDial");
				}

				trans_chans.Clear();
				fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
			}
			else
			{
				//maybe it's got to be an extended channel..
				bool bFound = false;
				for (int i=0; i < trans_chans.Count;i++)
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

				// An idle leg is removed here and, like the timeout path, the op ends with an error
				// when the list becomes empty.
				for (int i =0; i < trans_chans.Count; i++)
				{
					if (trans_chans[i].index == ch)
					{
						trans_chans.RemoveAt(i);
						break;
					}
				}
				// The isDone check stops a later idle on the answered leg, which is still listed
				// after the op ended, from reporting a second result.
				if (trans_chans.Count == 0 && !isDone())
				{
					fireDone(ResultCode.OP_RESULT_ERROR, 0);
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
		/// Arms the no-answer timer for our legs only, in milliseconds: RingTimeout 15 gives 15000.
		/// </summary>
		public override void On_RecvRinging(int ch)
		{
			base.On_RecvRinging(ch);	

			//it must be a channel we've extended
			bool bFound = false;
			for (int i=0; i < trans_chans.Count;i++)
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
			getEnv().StartTimer(ch, Convert.ToUInt32(dest.RingTimeout*1000));
		}


		/// <summary>
		/// Both branches disconnect the timed-out leg and drop it from the list, ending the op with
		/// ERROR once the list is empty. They differ only in the feedback warning sent for
		/// destinations that are neither internal extensions nor external phones. No further
		/// destination is dialled from here.
		/// </summary>
		public override void On_Timer(int ch)
		{
			base.On_Timer(ch);

			//it should be a transfer channel we've extended
			bool bFound = false;
			for (int i=0; i < trans_chans.Count;i++)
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

            GTAPIChan callerChan = getEnv().GetChannel(this.getPBXChan().index);
            string sCaller = SIPPBXWinUtil.BuildCallerID(callerChan, "");

			SIPPBXDest dest = getEnv().pbx.chan_list[ch].link_dest;
			if (dest.DestType == (int)SIPPBXDest.SIPPBXAgentDestType.DEST_TYPE_INTERNAL_EXTEN ||
				dest.DestType == (int)SIPPBXDest.SIPPBXAgentDestType.DEST_TYPE_EXTERNAL_PHONE)
			{
				//extension is not registered, we need to start another timer and dial next extension in the round robin
				//and hang up the round robin timed out voip extension too
				getEnv().DisconnectCall(ch, 0, "", "PBX: no answer timeout and extension not registered in round robin");
				for (int i=0; i < trans_chans.Count;i++)
				{				
					if (trans_chans[i].index == ch)
					{
						trans_chans.RemoveAt(i);
						break;
					}
				}
				if (trans_chans.Count == 0)
				{
					fireDone(ResultCode.OP_RESULT_ERROR, 0);
				}
			}
			else 
			{
                SIPPBXWinUtil.SendBackFeedback(getEnv()._env, "Ringing not answered! Transfer to answer!", SIPPBXWinUtil.FeedbackType.Warning, getPBXChan().unique_call_id);
				
                //transfer ringing timeout
                getEnv().DisconnectCall(ch, 0, "", "PBX: ringing timeout in ringgroupdial of OpRingGroupDial");
                for (int i=0; i < trans_chans.Count;i++)
                {				
                    if (trans_chans[i].index == ch)
                    {
                        trans_chans.RemoveAt(i);
						break;
                    }
                }
				if (trans_chans.Count == 0)
				{
					fireDone(GTOpAsync.ResultCode.OP_RESULT_ERROR, 0);
				}
			}			
		}
	}
}
