/*
 * Holds the in-memory model of a SIP PBX: extensions with their live registration state,
 * call-center agents, ACD hunt groups, proxy settings, IVR menus, dial plans, paging, ring,
 * monitor and pickup groups, parking slots, per-channel call state and conference rooms. Most
 * types are plain field holders whose constructors set defaults. SIPPBXExten stores two
 * per-extension attributes in a cfg_attrs table, keyed by UserName with AttrType 1001 and 1002,
 * using hand-built SQL. Agent login keeps SIPPBXAgent.AtExten and SIPPBXExten.Agent pointing at
 * each other. SIPPBXChan objects are reused across calls: ResetAll clears per-call state, and
 * GenerateRecordFileName and Record choose the recording path by agent, then extension, then
 * whole-PBX settings.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Data;
using System.Collections.Generic;
using System.ServiceProcess;

using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data.SQLite;
using Newtonsoft.Json.Linq;
using NAudio.Wave;
using Newtonsoft.Json;

using GTAPIASM;
using SIPPBXv3;
using NAudio.SoundFont;
using static SIPPBXv3.SIPPBXDialPlan;

namespace SIPPBXv3
{
	/// <summary>
	/// One configured extension together with its live registration and messaging state; the fields
	/// are public and are filled in by callers.
	/// </summary>
	public class SIPPBXExten
	{
		public string UserName;
		public string RealName;
		public string Password;
		public string Email;
		public string AlternativePhoneNumber;
		/// <summary>
		/// IsRegistered treats zero here as never registered, whatever the other registration
		/// fields hold.
		/// </summary>
		public ulong RegSDKTime;
		public DateTime RegisterTime;
		/// <summary>
		/// Registration lifetime in seconds, counted from RegisterTime by IsRegistered.
		/// </summary>
		public uint RegisterExpire;
		public uint RegMaxExp;
		public string ContactAddr;
		public string MappedContactAddr;
		public string UAName;
		/// <summary>
		/// Packed into bits 16 and up of getChanIndexMask.
		/// </summary>
		public int NATType;
		public string RegFromID;
		public string RegToID;
		public string RegSrcIP;
		public UInt16 RegSrcPort;
		public bool bAcceptOtherID;
		public int InCalling;
		public DateTime IdleStartTime;
		public int RestSeconds;
		public int MsgNewCount;
		public int MsgOldCount;
		public int MsgNewUrgentCount;
		public int MsgOldUrgentCount;
		public string MsgAccount;
		public string VoiceMsg;
		/// <summary>
		/// Set by SIPPBXAgent.Login and cleared by SIPPBXAgent.Logout, which also set or clear the
		/// agent's AtExten, so the two links change together.
		/// </summary>
		public SIPPBXAgent Agent;
		public VoiceMailBox vmb;
		public bool bSubscribed;

		/// <summary>
		/// Compared for exact equality with PBXExtenType values by IsNormalExten, IsSupervisorExten
		/// and IsVirtualExten.
		/// </summary>
		public UInt32 PriorityLevel;
		public string VirtualExtenDestAddr;
		public int ACDCallMethod;
		public bool RecordCall;
		public int RingTimeoutSec;
		public string CallForwardingPlan;
		public int AuthType;
		/// <summary>
		/// Packed into bits 20 and up of getChanIndexMask.
		/// </summary>
		public int UseSRTP;
		public bool bOnlyAgentLogin;
		public bool bMultipleCalls;
		/// <summary>
		/// Persisted as cfg_attrs AttrType 1001, stored as the text "1" or "0".
		/// </summary>
		public bool bBlockIncomingCallerId;
		/// <summary>
		/// Persisted as cfg_attrs AttrType 1002, stored as free text.
		/// </summary>
		public string PinCode;

		/// <summary>
		/// RegisterTime and IdleStartTime start at construction time, and RegisterExpire and
		/// RegSDKTime start at zero, so a new extension reports unregistered until both are set.
		/// </summary>
		public SIPPBXExten()
		{
			UserName = "";
			RealName = "";
			Password = "";
			Email = "";
			AlternativePhoneNumber = "";
			RegisterTime = DateTime.Now;
			RegSDKTime = 0;
			RegisterExpire = 0;
			RegMaxExp = 0;
			NATType = 0;
			UAName = "";
			ContactAddr = "";
			MappedContactAddr = "";
			RegFromID = "";
			RegToID = "";
			RegSrcIP = "";
			RegSrcPort = 0;
			InCalling = SIPPBXState.NotInCall;
			IdleStartTime = DateTime.Now;
			RestSeconds = 0;
			MsgNewCount = 0;
			MsgOldCount = 0;
			MsgNewUrgentCount = 0;
			MsgOldUrgentCount = 0;
			MsgAccount = "";
			VoiceMsg = "";
			bSubscribed = false;

			PriorityLevel = (uint)PBXExtenType.EXTEN_TYPE_NORMAL;
			VirtualExtenDestAddr = "";
			ACDCallMethod = (int)ACDCallDistMethod.ACD_CALL_ONE_AHEAD;
			vmb = null;
			Agent = null;
			RecordCall = false;
			bAcceptOtherID = false;
			RingTimeoutSec = 20;
			CallForwardingPlan = "";
			AuthType = (int)ExtenAuth.CALL_AUTHED_BY_PENDING_CALL_ID;
			UseSRTP = 0;
			bOnlyAgentLogin = false;
			bMultipleCalls = false;
			bBlockIncomingCallerId = false;

			PinCode = "";
		}

		/// <summary>
		/// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. O'Brien
		/// becomes O''Brien; null yields an empty string.
		/// </summary>
		private static string SqlQuote(string s)
		{
			if (s == null)
				return "";
			return s.Replace("'", "''");
		}

		/// <summary>
		/// Deletes every cfg_attrs row whose AttrItemId is this UserName, so attribute types 1001
		/// and 1002 both go. Errors are logged and swallowed, and the method returns true in every
		/// case.
		/// </summary>
		public bool DelAttrs(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
		{
			try
			{
				string querySQL = "DELETE FROM cfg_attrs WHERE AttrItemId = '" + SqlQuote(this.UserName) + "'";
				db_set.ExcuteNonQuerySQL(querySQL, env);
			}
			catch (Exception ex)
			{
				if (log != null)
					log.LogoutText(ex.ToString());
				SIPPBXMain.LogMessageToFile(ex.ToString());
			}
			return true;
		}

		/// <summary>
		/// Upserts the two attributes in separate try blocks, so a failure while saving the first
		/// does not stop the second. Each block SELECTs to see whether a row exists, then INSERTs
		/// or UPDATEs. The inner catch logs; the outer catch discards, without logging, anything
		/// thrown outside the inner try, including from the query call itself or from Close.
		/// Returns true in every case.
		/// </summary>
		public bool SaveAttrs(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            bool bRecExist = false;

            try
            {
				// BlockIncomingCallerId
				string querySQL = "SELECT AttrItemValue FROM cfg_attrs WHERE AttrType = 1001 AND AttrItemId = '" + SqlQuote(this.UserName) + "'";
				DbDataReader dbRd = db_set.ExcuteQuerySQL(querySQL, env);
				try
				{
					if (dbRd.Read())
					{
						bRecExist = true;
					}
					else
						bRecExist = false;

					// Encoded as text so ReadAttrs can parse it back with Convert.ToInt32.
					string sBlockInCallid = "0";
					if (this.bBlockIncomingCallerId == true)
					{
						sBlockInCallid = "1";
					}

					// Inserting only when the SELECT found nothing keeps this method to one row
					// per user and type.
					if (bRecExist == false)
						querySQL = "INSERT INTO cfg_attrs(AttrType, AttrItemId, AttrItemValue) VALUES(1001, '" + SqlQuote(this.UserName) + "', '" + sBlockInCallid + "')";
					else
						querySQL = "UPDATE cfg_attrs SET AttrItemValue='" + sBlockInCallid + "' WHERE AttrType = 1001 AND AttrItemId = '" + SqlQuote(this.UserName) + "'";
					db_set.ExcuteNonQuerySQL(querySQL, env);

                }
				catch (Exception ex)
				{
					if (log != null)
						log.LogoutText(ex.ToString());
					SIPPBXMain.LogMessageToFile(ex.ToString());
				}
				finally
				{
					dbRd.Close();
				}

            }
            catch (Exception)
			{
			}

            // Same existence-check pattern for the PIN (type 1002); bRecExist is reassigned, so
            // the first block's result does not carry over.
            try
            {
                // pin code
                string querySQL = "SELECT AttrItemValue FROM cfg_attrs WHERE AttrType = 1002 AND AttrItemId = '" + SqlQuote(this.UserName) + "'";
                DbDataReader dbRd = db_set.ExcuteQuerySQL(querySQL, env);
                try
                {
                    if (dbRd.Read())
                    {
                        bRecExist = true;
                    }
                    else
                        bRecExist = false;


                    // Unlike the 1001 value, the PIN is user-supplied text, so it is passed
                    // through SqlQuote as well.
                    if (bRecExist == false)
                        querySQL = "INSERT INTO cfg_attrs(AttrType, AttrItemId, AttrItemValue) VALUES(1002, '" + SqlQuote(this.UserName) + "', '" + SqlQuote(this.PinCode) + "')";
                    else
                        querySQL = "UPDATE cfg_attrs SET AttrItemValue='" + SqlQuote(this.PinCode) + "' WHERE AttrType = 1002 AND AttrItemId = '" + SqlQuote(this.UserName) + "'";
                    db_set.ExcuteNonQuerySQL(querySQL, env);

                }
                catch (Exception ex)
                {
                    if (log != null)
                        log.LogoutText(ex.ToString());
                    SIPPBXMain.LogMessageToFile(ex.ToString());
                }
                finally
                {
                    dbRd.Close();
                }

            }
            catch (Exception)
            {
            }

            return true;
		}

        // reads extension settings from the database
        public bool ReadAttrs(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
		{
			// A null reader skips that attribute and leaves its field at its current value; errors
			// are logged and the method still returns true.
			try
			{
				// BlockIncomingCallerId
				string querySQL = "SELECT AttrItemValue FROM cfg_attrs WHERE AttrType = 1001 AND AttrItemId = '" + SqlQuote(this.UserName) + "'";
				DbDataReader dbRd = db_set.ExcuteQuerySQL(querySQL, env);
				if (dbRd != null)
				{
					try
					{
						if (dbRd.Read())
						{
							try
							{
								// Only a value parsing to 1 enables blocking. "1" gives true, "2"
								// gives false, and a value Convert cannot parse falls into the
								// catch and gives false.
								this.bBlockIncomingCallerId = Convert.ToInt32(dbRd.GetString(0)) == 1 ? true : false;
							}
							catch (Exception)
							{
								this.bBlockIncomingCallerId = false;
							}
						}
						else
							this.bBlockIncomingCallerId = false;

					}
					catch (Exception ex)
					{
						if (log != null)
							log.LogoutText(ex.ToString());
						SIPPBXMain.LogMessageToFile(ex.ToString());
					}
					finally
					{
						dbRd.Close();
					}
				}

                // pin code
                querySQL = "SELECT AttrItemValue FROM cfg_attrs WHERE AttrType = 1002 AND AttrItemId = '" + SqlQuote(this.UserName) + "'";
                dbRd = db_set.ExcuteQuerySQL(querySQL, env);
                if (dbRd != null)
                {
                    try
                    {
                        // With no row the PIN is cleared; if reading throws, the catch logs and
                        // PinCode keeps its previous value.
                        if (dbRd.Read())
                        {
                            this.PinCode = dbRd.GetString(0);
                        }
                        else
                            this.PinCode = "";

                    }
                    catch (Exception ex)
                    {
                        if (log != null)
                            log.LogoutText(ex.ToString());
                        SIPPBXMain.LogMessageToFile(ex.ToString());
                    }
                    finally
                    {
                        dbRd.Close();
                    }
                }

            }
            catch (Exception ex)
			{
				if (log != null)
					log.LogoutText(ex.ToString());
				SIPPBXMain.LogMessageToFile(ex.ToString());
			}
			return true;
		}

		/// <summary>
		/// True only when RegisterExpire and RegSDKTime are both nonzero, ContactAddr is non-empty
		/// and now lies in [RegisterTime, RegisterTime + RegisterExpire). Example: RegisterExpire
		/// 3600 gives true from RegisterTime up to one second short of an hour later, and false
		/// from the hour on. An expiry above int.MaxValue makes Convert.ToInt32 throw
		/// OverflowException.
		/// </summary>
		public bool IsRegistered()
		{
			bool bRegistered = false;
			DateTime dtNow;

			if (this.RegisterExpire > 0 && this.RegSDKTime > 0)
			{
				TimeSpan ts = new TimeSpan(0, 0, Convert.ToInt32((this.RegisterExpire)));
				dtNow = System.DateTime.Now;

				// A clock reading earlier than RegisterTime also counts as not registered.
				if ((dtNow >= this.RegisterTime) && (dtNow < (this.RegisterTime + ts)) && this.ContactAddr.Length > 0)
				{
					bRegistered = true;
				}
			}

			return bRegistered;
		}

		public bool IsNormalExten()
		{
			return (this.PriorityLevel == (uint)PBXExtenType.EXTEN_TYPE_NORMAL);
		}

		public bool IsSupervisorExten()
		{
			return (this.PriorityLevel == (uint)PBXExtenType.EXTEN_TYPE_SUPERVISOR);
		}

		// pass this value to chan when  GTAPI_CreateCallEx.AccessFlags are its extracted
		public int getChanIndexMask()
		{
			// Example: NATType 2 and UseSRTP 1 give 0x20000 | 0x100000 = 0x120000. The two fields
			// stay separate only while NATType is below 16.
			return ((this.NATType << 16)  | (this.UseSRTP << 20));
		}

		public bool IsVirtualExten()
		{
			return (this.PriorityLevel == (uint)PBXExtenType.EXTEN_TYPE_VIRTUAL);
		}
	}

	/// <summary>
	/// An agent who logs in at an extension; LoggedInACD records the hunt group names the agent is
	/// logged into.
	/// </summary>
	public class SIPPBXAgent
	{
		public string Name;
		public string Code;
		public string Password;
		public SIPPBXExten AtExten;
		public DateTime LogInTime;
		public DateTime LogOutTime;
		public bool RecordCall;
		public Int16 SkillLevel;
		public bool Paused;
		/// <summary>
		/// Holds hgName strings, matched by exact, case-sensitive equality.
		/// </summary>
		public List<string> LoggedInACD;

		public SIPPBXAgent()
		{
			Code = "";
			Password = "";
			AtExten = null;
			LogInTime = DateTime.Now;
			LogOutTime = DateTime.Now;
			RecordCall = false;
			SkillLevel = 0;
			Paused = false;
			LoggedInACD = new List<string>();
		}

		/// <summary>
		/// Linear search by group name; the list holds no duplicates when filled only through
		/// Login.
		/// </summary>
		private bool IsACDAlreadyInList(SIPPBXACDHuntGroup acd)
		{
			for (int i = 0; i < this.LoggedInACD.Count; i++)
			{
				if (acd.hgName == this.LoggedInACD[i])
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Removes only the first entry matching hgName and returns false when no entry matches.
		/// </summary>
		private bool RemoveACDFromList(SIPPBXACDHuntGroup acd)
		{
			int indexToRemove = -1;
			for (int i = 0; i < this.LoggedInACD.Count; i++)
			{
				if (acd.hgName == this.LoggedInACD[i])
				{
					indexToRemove = i;
					break;
				}
			}

			if (indexToRemove >= 0)
			{
				this.LoggedInACD.RemoveAt(indexToRemove);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Binds agent and extension in both directions and unpauses before checking the group, so
		/// the binding stands even when it returns false. With a null acd it returns true. An
		/// ACD_AGENT_ONCALL group has its name added once and returns true. Any other agentType
		/// returns false and adds nothing to the list.
		/// </summary>
		public bool Login(SIPPBXExten extn, SIPPBXACDHuntGroup acd)
		{
			this.AtExten = extn;
			extn.Agent = this;
			this.LogInTime = DateTime.Now;
			this.Paused = false;

			if (acd != null)
			{
				if (acd.agentType == (int)ACD_AGENT_TYPE.ACD_AGENT_ONCALL)
				{
					if (IsACDAlreadyInList(acd) == false)
					{
						this.LoggedInACD.Add(acd.hgName);
					}
					return true;
				}
				else
					return false;
			}
			else
				return true;
		}

		/// <summary>
		/// Partial or full logout. Example: LoggedInACD ["sales","support"] and Logout(x, sales)
		/// leaves ["support"] and returns true while still bound to the extension. Logging out of a
		/// group not in the list returns false and changes nothing. A null acd, or removal of the
		/// last group, unbinds the extension, records LogOutTime and clears the list.
		/// </summary>
		public bool Logout(SIPPBXExten extn, SIPPBXACDHuntGroup acd)
		{
			if (acd != null)
			{
				if (RemoveACDFromList(acd) == false)
				{
					return false;
				}

				if (this.LoggedInACD.Count > 0)
				{
					return true;
				}
			}

			// Falling back to AtExten clears the extension's Agent link even when the caller
			// passes no extension.
			if (extn == null)
				extn = AtExten;

			this.AtExten = null;
			if (extn != null)
				extn.Agent = null;
			this.LogOutTime = DateTime.Now;
			this.Paused = false;

			this.LoggedInACD.Clear();

			return true;
		}
	}

	/// <summary>
	/// Configuration and live state of an ACD hunt group; agents holds agent identifiers as
	/// strings, and calls holds asynchronous operations tied to the group.
	/// </summary>
	public class SIPPBXACDHuntGroup
	{
		public string hgName;
		public int hgType;
		/// <summary>
		/// Position kept between calls so circular hunting can resume where the last call stopped.
		/// </summary>
		public int circularCursor;	// for circular choice
		public bool playMOH;
		public string mohDir;
		public int agentType;	// on-call agent or standby agents
		public List<string> agents;
		public List<GTOpAsyncCompound> calls;
		public string vmbDTMF;
		public VoiceMailBox vmb;
		public string dpDTMF;
		public string dpName;
		public int waitTimeout;
		public string waitTimeoutTo;
		public bool bUseGroupName;
		public int maxNumOfCalls;
		public short callForwardingType;
		public string callForwardingPlan;
		public bool promptQueuePosition;

		public SIPPBXACDHuntGroup()
		{
			hgName = "";
			hgType = (int)ACD_HUNT_TYPE.ACD_HG_HUNT_ALL;
			circularCursor = 0;
			playMOH = false;
			mohDir = "";
			agentType = 0;
			agents = new List<string>();
			calls = new List<GTOpAsyncCompound>();
			vmb = null;
			vmbDTMF = "";
			dpDTMF = "";
			dpName = "";
			waitTimeout = 0;
			waitTimeoutTo = "";
			bUseGroupName = false;
			maxNumOfCalls = 0;
			// Forwarding defaults to Forwarding2ACD with an empty plan name.
			callForwardingType = (short)ACDcallForwardingType.Forwarding2ACD;
			callForwardingPlan = "";
			promptQueuePosition = false;
		}
	}

	/// <summary>
	/// Proxy-mode options; the constructor turns on recordRoute, udpRelay, mapSIPAddr and
	/// optionPingExten, and turns off qop and opaque.
	/// </summary>
	public class SIPProxySite
	{
		public string domainList;

		// following external server to do digest authentication. In this way, sipbx doesn't support qop at all
		public bool qop;
		public bool opaque;

		// always response 'Record-Route: SIP server addr:port' to the other party
		public bool recordRoute;
		public bool udpRelay;
		public bool mapSIPAddr;
		public bool optionPingExten;

		public SIPProxySite()
		{
			this.domainList = "";
			this.qop = false;
			this.opaque = false;
			this.recordRoute = true;
			this.udpRelay = true;
			this.mapSIPAddr = true;
			this.optionPingExten = true;
		}
	}

	// DTMF and IVR

	public class SIPPBXDTMF
	{
		/// <summary>
		/// Links a DTMF string to the IVR menu it leads to; IVRMenu is null until set.
		/// </summary>
		public string DTMFStr;
		public SIPPBXIVR IVRMenu;

		public SIPPBXDTMF()
		{
			this.DTMFStr = "";
			this.IVRMenu = null;
		}
	}

	/// <summary>
	/// An IVR menu; waits are in milliseconds, defaulting to 15000 for a menu choice and 1600 for
	/// direct extension digits, and action starts as IVR_INVALID.
	/// </summary>
	public class SIPPBXIVR
	{
		public string name;
		public string sound_file;
		public int menu_dtmf_wait_ms;
		public int action;
		public List<SIPPBXDTMF> dtmfs;
		public string transfer_to;
		public bool dtmf_accept_exten;
		public int dtmf_accept_exten_wait_ms;

		public SIPPBXIVR()
		{
			name = "";
			sound_file = "";
			transfer_to = "";
			action = (int)ACTION_FOR_IVR_MENU.IVR_INVALID;
			dtmfs = new List<SIPPBXDTMF>();
			dtmf_accept_exten = false;
			dtmf_accept_exten_wait_ms = 1600;
			menu_dtmf_wait_ms = 15000;
		  }
	}

   

    // plan.TimeDays: 1-Mon; 2-Tue; 3-Wed; 4-Thu; 5-Fri; 6-Sat; 7-Sun.
    public class SIPPBXDialPlan
	{
		/// <summary>
		/// Numeric values are fixed explicitly, so they stay stable if stored as integers.
		/// </summary>
		public enum DIALPLAN_CALL_DIRECTION
		{
			CALL_DIR_INBOUND = 0,
			CALL_DIR_OUTBOUND = 1,
			CALL_DIR_BOTH = 2,
		};
		public enum DIALPLAN_CALL_PLAN
		{
			AUTO_ATTENDANT = 0,
			ACD_QUEUE = 1,
			VOICE_MAIL_BOX = 2,
			DIAL_EXTENSION = 3,
			DO_NOT_DISTURB = 4,
			MONITOR_GROUP = 5,
			RING_GROUP = 6,
			CONFERENCE_ROOM = 7,
			PLUGIN_ROUTINE = 8,
			CALL_FORWARDING = 9,
            MUSIC_SERVER = 10,
            ECHO_TEST = 11,
			OPENAI_NODE = 12
        };

		public string planName;
		public DIALPLAN_CALL_DIRECTION CallDirection;
		public string CalledID;
		public string CallerID;
		public bool TimeLimited;
		/// <summary>
		/// Seven entries, all zero after construction; TimeLimited is false by default, so the time
		/// fields apply only once it is set.
		/// </summary>
		public int[] TimeDays;
		public int TimeStartHour;
		public int TimeStartMinute;
		public int TimeEndHour;
		public int TimeEndMinute;
		public int OutboundSIPAcct;
		public int OutboundSIPAcct1;
		public int OutboundSIPAcct2;
		public string OutboundPreStrip;
		public string OutboundPrepend;
		public string DestAddress;
		public string OutboundCallerID;
		public UInt32 ExtenPriorityLevel;

		/// <summary>
		/// Null until assigned; code reading a plan must allow for a missing member list.
		/// </summary>
		public PBXMemberList MemberList;

		public DIALPLAN_CALL_PLAN CallPlan;

		public SIPPBXDialPlan()
		{
			CallDirection = DIALPLAN_CALL_DIRECTION.CALL_DIR_INBOUND;
			planName = "";
			CalledID = "";
			CallerID = "";
			CallPlan = DIALPLAN_CALL_PLAN.AUTO_ATTENDANT;
			OutboundPreStrip = "";
			OutboundPrepend = "";
			OutboundSIPAcct = 0;
			OutboundSIPAcct1 = 0;
			OutboundSIPAcct2 = 0;
			OutboundCallerID = "";
			ExtenPriorityLevel = 0;
			DestAddress = "";
			TimeLimited = false;
			TimeDays = new int[7];
			for (int i = 0; i < 7; i++)
			{
				TimeDays[i] = 0;
			}
			TimeStartHour = 0;
			TimeStartMinute = 0;
			TimeEndHour = 0;
			TimeEndMinute = 0;
			MemberList = null;
		}
	};

	/// <summary>
	/// Pairs a dial plan with a called id for a transfer; trans_type defaults to TRANS_PLAN_IVR.
	/// </summary>
	public class SIPPBXDialPlanWrap
	{
		public SIPPBXDialPlan dp;
		public string called_id;
		public int trans_type;

		public SIPPBXDialPlanWrap()
		{
			this.dp = null;
			this.called_id = "";
			trans_type = (int)TransferPlanTypes.TRANS_PLAN_IVR;
		}

	};

	/// <summary>
	/// Carries caller, callee, extension and SIP account for a virtual-extension transfer; the
	/// object references start null.
	/// </summary>
	public class SIPPBXVirExtenTransferWrap
	{
		public string callee;
		public string caller;
		public SIPPBXExten extn;
		public SIPAccount acct;

		public SIPPBXVirExtenTransferWrap()
		{
			this.callee = "";
			this.caller = "";
			this.extn = null;
			this.acct = null;
		}
	};

	/// <summary>
	/// A ring or paging destination, defaulting to an internal address with a 45-second ring
	/// timeout.
	/// </summary>
	public class SIPPBXDest
	{
		public int DestType;
		public string DestAddr;
		public int RingTimeout;

		public SIPPBXDest()
		{
			DestType = (int)SIPPBXDestType.SIPPBX_DEST_INTERNAL;
			DestAddr = "";
			RingTimeout = 45;
		}

	};

	/// <summary>
	/// Settings for an OpenAI dial-plan node, all empty strings after construction.
	/// </summary>
	public class SIPPBXOpenAINode
	{
		public string NodeName;
		public string APIKey;
		public string DefDesc;
		public string Args;
		public string Menus;

        public SIPPBXOpenAINode()
        {
			NodeName = "";
			APIKey = "";
			DefDesc = "";
			Args = "";
			Menus = "";
		}

    };

    /// <summary>
    /// Paging group; conf_handle stays zero until a conference handle is assigned.
    /// </summary>
    public class SIPPBXPagingGroup
	{
		public string gpName;
		public string did;
		public List<SIPPBXDest> destList;

		public bool bUseGroupName;

		public IntPtr conf_handle;

		public SIPPBXPagingGroup()
		{
			gpName = "";
			did = "";
			this.destList = new List<SIPPBXDest>();
			this.bUseGroupName = false;
			this.conf_handle = (IntPtr)0;
		}
	}

	/// <summary>
	/// Ring group; uiCurrentPos keeps the next position for circular ringing, and bAnswerCallFirst
	/// defaults to true.
	/// </summary>
	public class SIPPBXRingGroup
	{
		public int ringType;	// simultaneously, one by one, one by one circularly
		public int uiCurrentPos;	// for circular ring
		public string gpName;
		public List<SIPPBXDest> destList;
		public bool playMOH;
		public string mohDir;
		public bool bUseGroupName;
		public bool bAnswerCallFirst;

		// voice mail box
		public VoiceMailBox  vmb;

		public SIPPBXRingGroup()
		{
			ringType = (int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL;
			uiCurrentPos = 0;
			gpName = "";
			this.destList = new List<SIPPBXDest>();
			playMOH = false;
			mohDir = "";
			this.bUseGroupName = false;
			this.bAnswerCallFirst = true;
			vmb = null;
		}
	}

	/// <summary>
	/// A parking slot; pbxChan is null when constructed, and the DTMF, dial plan and timeout fields
	/// start empty or zero.
	/// </summary>
	public class SIPPBXParkingSlot
	{
		public string psName;
		public string psDTMF;
		public SIPPBXChan pbxChan;
		public bool playMOH;
		public string mohDir;
		public VoiceMailBox vmb;
		public string vmbDTMF;
		public string dpDTMF;
		public string dpName;
		public int waitTimeout;
		public string waitTimeoutTo;

		public SIPPBXParkingSlot()
		{
			this.psName = "";
			this.psDTMF = "";
			this.pbxChan = null;
			playMOH = false;
			mohDir = "";
			this.vmb = null;
			vmbDTMF = "";
			dpDTMF = "";
			dpName = "";
			waitTimeout = 0;
			waitTimeoutTo = "";
		}
	}

	/// <summary>
	/// Defaults give the keys the comment below names, with mgAllExtens true and an empty
	/// mgExtenList.
	/// </summary>
	public class SIPPBXMonitorGroup
	{
		// allow a supervisor extn to barge in(press *) a conversation of an agent, coach(1) ot monitor(#) him.
		public string mgName;
		public string mgNumber;
		public string mgPasswordPrompt;
		public string mgPassword;
		public string mgKeyBargeIn;
		public string mgKeyOut;
		public string mgKeyWhisper;
		public string mgExtenPrompt;
		public bool mgAllExtens;
		public List<string> mgExtenList;

		public SIPPBXMonitorGroup()
		{
			this.mgName = "";
			this.mgNumber = "";
			this.mgPasswordPrompt = "";
			this.mgPassword = "";
			this.mgKeyBargeIn = "*";
			this.mgKeyOut = "#";
			this.mgKeyWhisper = "1";
			this.mgExtenPrompt = "";
			this.mgAllExtens = true;
			this.mgExtenList = new List<string>();
		}
	}

	/// <summary>
	/// Per-channel call state, one object per channel index and reused across calls: ResetAll
	/// starts a call, Reset clears only the transient input state.
	/// </summary>
	public class SIPPBXChan
	{
		public int index;
		public SIPPBXDialPlan dp;
		public string DTMFBuf;
		public GTOpAsyncCompound async_op_compound;
		public bool call_connected;
		public bool call_reached_agent;
		public SIPPBXACDHuntGroup acd_queue;
		public bool acd_cdr_saved;
		public DateTime in_queue_time;
		public DateTime out_queue_time;
		public SIPPBXExten acd_to_extn;
		public SIPPBXChan link_chan;
		public SIPPBXExten link_exten;
		public string link_dtmf;
		public SIPPBXDest link_dest;
		public SIPPBXPluginHost plugin_host;
		/// <summary>
		/// Set only by the constructor; ResetAll leaves it alone, so it survives resets.
		/// </summary>
		public int reserved_cnt;
		public CallJob call_job;

		//audio record
		private bool recording;
		public string RecordFileName;
		public string target_did;                   // outbound dialing target
		
		// unique call id, every call leg has its own call id
		public string unique_call_id;
		public int call_dir;
		public string sCaller;
		public string sCallee;
		public string sDestAddr;
		public string sViaAddr; // sip server addr in FMG-v220 log file
		public string sFromIP;
		public UInt16 nFromPort;              // outbound dialing use me only
		public bool transferred;
		public string ivrKeys;
		public string discReason;
		public string hangupParty;
		public string confName;
		public bool doConfRecordConvert;
		public string sCallLimitID;
		public int conf_opt;
        public SIPAccount sip_acct;
        public bool byPassDialPlan;

		// openai
		public OpenAIRealtimeAccess openAI;

        /// <summary>
        /// Calls ResetAll with an empty call id and a null pbx, so a new channel gets a generated
        /// outbound call id and no record file name.
        /// </summary>
        public SIPPBXChan(int idx)
		{
			index = idx;
			reserved_cnt = 0;
			ResetAll("", 0, null, null);
			this.openAI = null;
		}

		/// <summary>
		/// Chooses the path by priority. If the linked extension has an agent, only the agent's
		/// RecordCall counts; otherwise the extension's RecordCall counts; with no linked
		/// extension, RecordAllCalls applies unless isReset is true. Example: agent A7 on channel 5
		/// gives record_dir + agent\A7\&lt;GetDirDateTime&gt;\&lt;yyyyMMdd-HHmmss&gt;-5 plus .mp3
		/// or .wav. Channel names carry no index suffix because the index is already a folder.
		/// </summary>
		public void GenerateRecordFileName(SIPPBX pbx, bool isReset)
		{
			DateTime dtNow = System.DateTime.Now;

			// A null pbx leaves RecordFileName as it is, which is why the constructor's ResetAll
			// produces no name.
			if (pbx == null)
				return;

			if (this.link_exten != null)
			{
				if (this.link_exten.Agent != null)
				{
					if (this.link_exten.Agent.RecordCall == true)
					{
						// Directories are created one level at a time, from the record root down
						// to the date folder.
						pbx.CreateDir(pbx.record_dir + "agent\\");
						pbx.CreateDir(pbx.record_dir + "agent\\" + this.link_exten.Agent.Code);
						pbx.CreateDir(pbx.record_dir + "agent\\" + this.link_exten.Agent.Code + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow));
						this.RecordFileName = pbx.record_dir + "agent\\" + this.link_exten.Agent.Code + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow) + "\\" + dtNow.ToString("yyyyMMdd-HHmmss") + "-" + this.index;
						if (pbx.AudioFormat == (int)RECORD_AUDIO_FORMAT.MP3_FORMAT)
							this.RecordFileName = this.RecordFileName + ".mp3";
						else
							this.RecordFileName = this.RecordFileName + ".wav";
					}
				}
				else if (this.link_exten.RecordCall == true)
				{
					pbx.CreateDir(pbx.record_dir + "exten\\");
					pbx.CreateDir(pbx.record_dir + "exten\\" + this.link_exten.UserName);
					pbx.CreateDir(pbx.record_dir + "exten\\" + this.link_exten.UserName + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow));
					this.RecordFileName = pbx.record_dir + "exten\\" + this.link_exten.UserName + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow) + "\\" + dtNow.ToString("yyyyMMdd-HHmmss") + "-" + this.index;
					if (pbx.AudioFormat == (int)RECORD_AUDIO_FORMAT.MP3_FORMAT)
						this.RecordFileName = this.RecordFileName + ".mp3";
					else
						this.RecordFileName = this.RecordFileName + ".wav";
				}
			}
			else
			{
				if (pbx.RecordAllCalls == true && isReset == false)
				{
					pbx.CreateDir(pbx.record_dir + "channel\\");
					pbx.CreateDir(pbx.record_dir + "channel\\" + this.index);
					pbx.CreateDir(pbx.record_dir + "channel\\" + this.index + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow));
					this.RecordFileName = pbx.record_dir + "channel\\" + this.index + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow) + "\\" + dtNow.ToString("yyyyMMdd-HHmmss");
					if (pbx.AudioFormat == (int)RECORD_AUDIO_FORMAT.MP3_FORMAT)
						this.RecordFileName = this.RecordFileName + ".mp3";
					else
						this.RecordFileName = this.RecordFileName + ".wav";
				}
			}
		}

		/// <summary>
		/// Clears every per-call link and flag, links the given extension, and sets the call
		/// identity. An empty callid marks the call outbound and builds an id from a 6-digit random
		/// number, 6 random characters, a yyyyMMddHHmmss timestamp and the index, e.g. index 3
		/// gives "482913" + "abcdef" + 14 digits + "3". A null callid throws on .Length.
		/// </summary>
		public void ResetAll(string callid, int calldir, SIPPBX pbx, SIPPBXExten extn)
		{
			this.dp = null;
			this.DTMFBuf = "";
			this.async_op_compound = null;
			this.link_chan = null;
			this.link_exten = extn;
			this.link_dtmf = "";
			this.link_dest = null;
			this.call_connected = false;
			this.call_reached_agent = false;
			this.acd_queue = null;
			this.acd_cdr_saved = false;
			this.acd_to_extn = null;
			this.call_job = null;
			this.plugin_host = null;

			this.target_did = "";
			this.byPassDialPlan = false;

			//audio record
			this.recording = false;

			this.RecordFileName = "";
			// Runs after the name is cleared, so no stale name survives when no recording rule
			// matches; with isReset true the whole-PBX channel rule is skipped.
			GenerateRecordFileName(pbx, true);

			if (callid.Length == 0)
			{
				this.call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
				this.unique_call_id = SIPPBXWinUtil.RandomNumber(100000, 999999).ToString() + SIPPBXWinUtil.RandomString(6, false) + System.DateTime.Now.ToString("yyyyMMddHHmmss") + index.ToString();
			}
			else
			{
				this.call_dir = calldir;
				this.unique_call_id = callid;
			}
			this.transferred = false;
			this.ivrKeys = "";
			this.discReason = "";
			this.hangupParty = "";
			this.confName = "";
			this.doConfRecordConvert = false;
			this.sCallLimitID = "";
			this.conf_opt = 0;
			this.sip_acct = null;
		}

		/// <summary>
		/// Lighter than ResetAll: keeps call identity, links and recording state, and drops only
		/// DTMF input and the pending operation and job.
		/// </summary>
		public void Reset()
		{
			this.DTMFBuf = "";
			this.link_dtmf = "";
			this.async_op_compound = null;
			this.call_job = null;
		}

		/// <summary>
		/// Only the first non-empty reason is kept. An empty s derives one with GetSIPAddressInfo
		/// (FROM_NAME_URL) from the callee number when the channel originated the call, otherwise
		/// from the caller number.
		/// </summary>
		public void SetDiscReason(GTSIPPBXEnv env, string s)
		{
			GTAPIASM.GTAPIChan apiChan;

			if (this.discReason.Length == 0)
			{
				if (s.Length > 0)
				{
					this.discReason = s;
				}
				else
				{
					apiChan = env.GetChannel(this.index);
					if (apiChan.originate == true)
					{
						this.discReason = GTAPIASM.GTAPIEnv.GetSIPAddressInfo((int)SIPInfoReqType.SIP_INFO_REQ_FROM_NAME_URL, apiChan.callee_num);
					}
					else
					{
						this.discReason = GTAPIASM.GTAPIEnv.GetSIPAddressInfo((int)SIPInfoReqType.SIP_INFO_REQ_FROM_NAME_URL, apiChan.caller_num);
					}
				}
			}
		}

        /// <summary>
        /// The first non-empty value is stored; later values that differ from the whole stored
        /// string are appended after a space. Example: "caller" then "callee" gives "caller
        /// callee", and a further "callee" is appended again because it differs from the full
        /// string.
        /// </summary>
        public void SetHangupParty(GTSIPPBXEnv env, string s)
        {
			if (this.hangupParty.Length == 0)
			{
				if (s.Length > 0)
				{
					this.hangupParty = s;
				}
			}
			else
			{
				if (this.hangupParty != s)
				{
					this.hangupParty = this.hangupParty + " " + s;
				}
			}
        }

		/// <summary>
		/// A non-empty auFile records to that file under no conditions. Otherwise it follows the
		/// same agent, extension, whole-PBX rules as GenerateRecordFileName and returns false when
		/// none applies. When chan1 is given, the duplex connect is sent on each call even if
		/// already recording; only the first call sends the record command.
		/// </summary>
		public bool Record(GTSIPPBXEnv env, SIPPBXChan chan1, string auFile)
		{
			DateTime dtNow = System.DateTime.Now;

			if (auFile.Length > 0)
			{
				if (chan1 != null)
					env.Send_DuplexConnect(this.index, chan1.index);

				if (recording == false)
				{
					env.Send_RecordAudio2(this.index, auFile, 0, "", 0, 0);
					recording = true;
				}

				return true;
			}
			else
			{
				if (this.link_exten != null)
				{
					if (this.link_exten.Agent != null)
					{
						if (this.link_exten.Agent.RecordCall == true)
						{
							if (chan1 != null)
								env.Send_DuplexConnect(this.index, chan1.index);

							if (recording == false)
							{
								// Rebuilds the agent path here when the name is still empty, e.g.
								// when ResetAll ran without a pbx or before the agent was linked.
								if (this.RecordFileName.Length == 0)
								{
									env.LOG_Trace(1, "chan " + this.index.ToString() + " chan 1 " + (chan1 != null ? chan1.index.ToString() : "") + " Step 7");
									env.LogoutText("Audio file name is null! Regenerate now.... " + "Chan:" + this.index.ToString());
									env.LOG_Trace(1, "Audio file name is null! Regenerate now.... " + "Chan:" + this.index.ToString());
									env.pbx.CreateDir(env.pbx.record_dir + "agent\\");
									env.pbx.CreateDir(env.pbx.record_dir + "agent\\" + this.link_exten.Agent.Code);
									env.pbx.CreateDir(env.pbx.record_dir + "agent\\" + this.link_exten.Agent.Code + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow));
									this.RecordFileName = env.pbx.record_dir + "agent\\" + this.link_exten.Agent.Code + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow) + "\\" + dtNow.ToString("yyyyMMdd-HHmmss") + "-" + this.index;
									if (env.pbx.AudioFormat == (int)RECORD_AUDIO_FORMAT.MP3_FORMAT)
										this.RecordFileName = this.RecordFileName + ".mp3";
									else
										this.RecordFileName = this.RecordFileName + ".wav";
								}
								
								env.Send_RecordAudio2(this.index, this.RecordFileName, 0, "", 0, 0);
								
								recording = true;
							}
							return true;
						}
					}
					else if (this.link_exten.RecordCall == true)
					{
						if (chan1 != null)
							env.Send_DuplexConnect(this.index, chan1.index);

						if (recording == false)
						{
							// Same fallback as the agent branch, using the extension's UserName
							// folder.
							if (this.RecordFileName.Length == 0)
							{
								env.LogoutText("Audio file name is null! Regenerate now.... " + "Chan:" + this.index.ToString());
								env.LOG_Trace(1, "Audio file name is null! Regenerate now.... " + "Chan:" + this.index.ToString());
								env.pbx.CreateDir(env.pbx.record_dir + "exten\\");
								env.pbx.CreateDir(env.pbx.record_dir + "exten\\" + this.link_exten.UserName);
								env.pbx.CreateDir(env.pbx.record_dir + "exten\\" + this.link_exten.UserName + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow));
								this.RecordFileName = env.pbx.record_dir + "exten\\" + this.link_exten.UserName + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow) + "\\" + dtNow.ToString("yyyyMMdd-HHmmss") + "-" + this.index;
								if (env.pbx.AudioFormat == (int)RECORD_AUDIO_FORMAT.MP3_FORMAT)
									this.RecordFileName = this.RecordFileName + ".mp3";
								else
									this.RecordFileName = this.RecordFileName + ".wav";
							}

							env.Send_RecordAudio2(this.index, this.RecordFileName, 0, "", 0, 0);

							recording = true;
						}
						return true;
					}
					else
						return false;
				}
				else
				{
					// Used only when the channel has no linked extension.
					if (env.pbx.RecordAllCalls == true)
					{
						if (chan1 != null)
							env.Send_DuplexConnect(this.index, chan1.index);

						if (recording == false)
						{
							// Same fallback, using the channel index folder and no index suffix.
							if (this.RecordFileName.Length == 0)
							{
								env.LogoutText("Audio file name is null! Regenerate now.... " + "Chan:" + this.index.ToString());
								env.LOG_Trace(1, "Audio file name is null! Regenerate now.... " + "Chan:" + this.index.ToString());
								env.pbx.CreateDir(env.pbx.record_dir + "channel\\");
								env.pbx.CreateDir(env.pbx.record_dir + "channel\\" + this.index);
								env.pbx.CreateDir(env.pbx.record_dir + "channel\\" + this.index + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow));
								this.RecordFileName = env.pbx.record_dir + "channel\\" + this.index + "\\" + SIPPBXWinUtil.GetDirDateTime(dtNow) + "\\" + dtNow.ToString("yyyyMMdd-HHmmss");
								if (env.pbx.AudioFormat == (int)RECORD_AUDIO_FORMAT.MP3_FORMAT)
									this.RecordFileName = this.RecordFileName + ".mp3";
								else
									this.RecordFileName = this.RecordFileName + ".wav";
							}

							env.Send_RecordAudio2(this.index, this.RecordFileName, 0, "", 0, 0);

							recording = true;
						}
						return true;
					}
					else
						return false;
				}
				return false;
			}
		}
	};

	/// <summary>
	/// A named call-pickup group whose member list is created empty.
	/// </summary>
	public class PickUpGroup
	{
		public string name;
		public PBXMemberList ml;

		public PickUpGroup()
		{
			name = "";
			ml = new PBXMemberList();
		}
	};

	/// <summary>
	/// A conference room; prompts and music-on-hold default to files under the application's
	/// startup folder, conf_handle stays zero until assigned, and disc_call defaults to true.
	/// </summary>
	public class SIPConferRoom
	{
		public string conf_name;
		public IntPtr conf_handle;
		public List<SIPPBXChan> conf_chans;
		public int conf_max_num;
		public string join_prompt;
		public string leave_prompt;
		public string moh_dir;
		public bool disc_call;
		public string host_pw;
		public string host_pw_prompt;
		public bool attendance_need_password;
		public bool conf_record;
		public string rec_file;

		public SIPConferRoom()
		{
			conf_name = "";
			conf_handle = (IntPtr)0;
			conf_chans = new List<SIPPBXChan>();
			conf_max_num = 0;
			join_prompt = Application.StartupPath + @"\audio\" + @"conf-join.wav";
			leave_prompt = Application.StartupPath + @"\audio\" + @"conf-leave.wav";
			moh_dir = Application.StartupPath + @"\moh";
			disc_call = true;
			host_pw = "";
			host_pw_prompt = Application.StartupPath + @"\audio\" + @"conf-host.wav";
			conf_record = false;
			rec_file = "";
			this.attendance_need_password = false;
		}
	}

	public class SIPPBXWavProcessWrap
	{
		/// <summary>
		/// Path of the file to process.
		/// </summary>
		public string fn;
		/// <summary>
		/// Output format for the file fn, as used by SIPPBXWavWorkProcess.
		/// </summary>
		public int type;        // 0 - keep WAV; 1 - MP3; 2 - GSM WAV; 3 - .wzp
		public int encode;      // 1 - also run GTEncode; other values - no encoding
	};

}
