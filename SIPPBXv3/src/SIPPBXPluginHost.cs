/*
 * Connects one plugin client to one PBX channel. The plugin runs on its own thread and drives the
 * call through blocking calls. Register clones the client, points it back at this host and starts
 * the thread. Run then waits on the auto-reset event_wait_handle, so the client starts only when
 * the creator signals it, after a GTOpPluginCompound has been installed as the channel's
 * async_op_compound. Each media call builds an operation inside that compound, calls perform under
 * a lock on env, then blocks on the same handle until it is signalled again. The routing calls
 * replace async_op_compound with another operation and start it, and most other members pass
 * straight through to env or env.pbx.
 */
namespace SIPPBXv3
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using GTAPIASM;

	/// <summary>
	/// Each instance serves exactly one channel and one cloned client. The creator assigns pbx_chan
	/// and env directly after construction, as ToPlugin and SetChanRunPlugin do.
	/// </summary>
	public class SIPPBXPluginHost : ISIPPBXPluginHost
	{
		/// <summary>
		/// The channel this host drives. Its index is the key used for every env call, and its
		/// async_op_compound is where the media operations are hung.
		/// </summary>
		public SIPPBXChan pbx_chan;
		/// <summary>
		/// Shared environment that owns the channels, logging and the PBX. Every media method locks
		/// it while setting up an operation.
		/// </summary>
		public GTSIPPBXEnv env;
		/// <summary>
		/// Created in the constructor and started by Register. Because a Thread can be started only
		/// once, one host can run only one client.
		/// </summary>
		public Thread client_thread;
		/// <summary>
		/// Auto-reset, so each Set releases exactly one WaitOne. The first signal releases Run, and
		/// each later signal releases one blocking media or transfer call.
		/// </summary>
		public EventWaitHandle event_wait_handle;
		public VoiceMailBox vmb;

		/// <summary>
		/// Resolved through env on every read, so it reflects the channel's current state. The
		/// setter ignores the assigned value.
		/// </summary>
		public GTAPIChan Channel
		{
			get
			{
				return env.GetChannel(pbx_chan.index);
			}
			set
			{
			}
		}

		/// <summary>
		/// Returns the pbx_chan field. The setter discards its value, so the field must be assigned
		/// directly.
		/// </summary>
		public SIPPBXChan PBX_Channel
		{
			get
			{
				return pbx_chan;
			}
			set
			{
			}
		}

		/// <summary>
		/// Reads env.pbx on each access. Assignments through the setter have no effect.
		/// </summary>
		public SIPPBXBase PBXBase
		{
			get
			{
				return env.pbx;
			}
			set
			{
			}
		}

		/// <summary>
		/// Exposes the vmb field, which the constructor leaves null. The setter does nothing.
		/// </summary>
		public VoiceMailBox VMB
		{
			get
			{
				return vmb;
			}
			set
			{
			}
		}

		/// <summary>
		/// Returned by the blocking media calls when the channel is idle once the wait ends.
		/// </summary>
		public const string RESULT_DISCONNECTED = "Disconnected";

		/// <summary>
		/// Returned by the media calls when the channel's async_op_compound is not a usable
		/// GTOpPluginCompound at setup time.
		/// </summary>
		public const string RESULT_ERROR = "Error";

		public ISIPPBXPluginClient m_Client;

		/// <summary>
		/// Unlike the other properties this setter stores its value. WriteLog reads Client.Name, so
		/// it must be set before anything is logged.
		/// </summary>
		public ISIPPBXPluginClient Client
		{
			get
			{
				return m_Client;
			}
			set
			{
				m_Client = value;
			}
		}

		/// <summary>
		/// Thread entry point. obj is the host passed by Register. If Start throws, Done is skipped
		/// and the exception text goes to the plugin log.
		/// </summary>
		private static void Run(object obj)
		{
			SIPPBXPluginHost sIPPBXPluginHost = (SIPPBXPluginHost)obj;
			// Blocks until the creator has installed the compound operation and signalled. Without
			// this wait, the client's first media call could cast an async_op_compound that is not
			// yet a GTOpPluginCompound.
			sIPPBXPluginHost.event_wait_handle.WaitOne();
			try
			{
				sIPPBXPluginHost.m_Client.Start();
				sIPPBXPluginHost.m_Client.Done();
			}
			catch (Exception ex)
			{
				sIPPBXPluginHost.WriteLog(ex.ToString());
			}
		}

		/// <summary>
		/// Leaves pbx_chan, env and vmb null, so a new host cannot touch the channel until a caller
		/// fills those fields in.
		/// </summary>
		public SIPPBXPluginHost()
		{
			pbx_chan = null;
			env = null;
			client_thread = new Thread(Run);
			event_wait_handle = new EventWaitHandle(initialState: false, EventResetMode.AutoReset);
			vmb = null;
		}

		/// <summary>
		/// Returns false, without starting the thread, when cloning the client throws. On success
		/// the clone's Host points back here and Run is already waiting on event_wait_handle.
		/// </summary>
		public bool Register(ISIPPBXPluginClient ipi)
		{
			try
			{
				// Cloning gives every channel its own client instance, so per-call state in the
				// client is not shared between channels.
				m_Client = (ISIPPBXPluginClient)ipi.Clone();
			}
			catch (Exception ex)
			{
				WriteLog(ex.ToString());
				return false;
			}
			// Host is set before the thread starts, so the client can call back into this host as
			// soon as it runs.
			m_Client.Host = this;
			client_thread.Start(this);
			return true;
		}

		/// <summary>
		/// Plays several prompts and collects digits, blocking the client thread until the play
		/// operation signals event_wait_handle. The result is "Disconnected" if the channel is idle
		/// (CH_S_IDLE) by then, otherwise the digit string, or "Error" when the channel has no compound
		/// operation.
		/// </summary>
		public string DisplayMenuEx(List<string> audio_files, int maxDigits, string termStr, int timeOut, bool stopPlayingForFirstKey)
		{
			// Stays null when the cast throws or async_op_compound is null. After the wait, this
			// decides between the digit string and "Error".
			GTOpPluginCompound gTOpPluginCompound = null;
			try
			{
				lock (env)
				{
					gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
					// Clears the shared digit buffer before the new operation captures it, so
					// digits from an earlier prompt are not returned.
					pbx_chan.DTMFBuf = "";
					if (gTOpPluginCompound != null)
					{
						// Hangs the operation on the compound so the result can be read from it
						// after the wait. Passing stopPlayingForFirstKey lets the first key press
						// cut the prompt short.
						gTOpPluginCompound._op_audio_play_ex = new GTOpAudioPlayEx(gTOpPluginCompound, env, pbx_chan, pbx_chan.DTMFBuf, audio_files, new List<string>(), maxDigits, termStr, timeOut, stopPlayingForFirstKey);
						gTOpPluginCompound._op_audio_play_ex.perform();
					}
					else
					{
						return RESULT_ERROR;
					}
				}
			}
			catch (Exception ex)
			{
				// A setup failure is only logged. The method still falls through to the wait
				// below.
				env.LOG_Trace(1, ex.ToString());
				env.LogoutText(ex.ToString());
			}
			// Released when the handle is signalled after perform. Until then the plugin thread is
			// parked here.
			event_wait_handle.WaitOne();
			// The idle state is checked before reading digits, so a hang-up during the prompt is
			// reported as "Disconnected" rather than as a partial digit string.
			if (env.GetChannel(pbx_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_IDLE)
			{
				return RESULT_DISCONNECTED;
			}
			if (gTOpPluginCompound != null)
			{
				return gTOpPluginCompound._op_audio_play_ex.getDTMFStr();
			}
			return RESULT_ERROR;
		}

		/// <summary>
		/// Single-file form of DisplayMenuEx. It wraps audio_fn in a one-element list and otherwise
		/// follows the same lock, perform, wait and idle check steps.
		/// </summary>
		public string DisplayMenu(string audio_fn, int maxDigits, string termStr, int timeOut, bool stopPlayingForFirstKey)
		{
			GTOpPluginCompound gTOpPluginCompound = null;
			try
			{
				lock (env)
				{
					gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
					pbx_chan.DTMFBuf = "";
					List<string> list = new List<string>();
					list.Add(audio_fn);
					if (gTOpPluginCompound != null)
					{
						// Uses the same _op_audio_play_ex slot as DisplayMenuEx, so it replaces
						// any earlier menu operation on the compound.
						gTOpPluginCompound._op_audio_play_ex = new GTOpAudioPlayEx(gTOpPluginCompound, env, pbx_chan, pbx_chan.DTMFBuf, list, new List<string>(), maxDigits, termStr, timeOut, stopPlayingForFirstKey);
						gTOpPluginCompound._op_audio_play_ex.perform();
					}
					else
					{
						return RESULT_ERROR;
					}
				}
			}
			catch (Exception ex)
			{
				env.LOG_Trace(1, ex.ToString());
				env.LogoutText(ex.ToString());
			}
			event_wait_handle.WaitOne();
			if (env.GetChannel(pbx_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_IDLE)
			{
				return RESULT_DISCONNECTED;
			}
			if (gTOpPluginCompound != null)
			{
				return gTOpPluginCompound._op_audio_play_ex.getDTMFStr();
			}
			return RESULT_ERROR;
		}

		/// <summary>
		/// Collects digits without playing audio. The result is "Disconnected", the digit string
		/// from _op_dtmf_detect, or "Error", chosen in that order after the wait.
		/// </summary>
		public string DetectDTMF(int maxDigits, string termStr, int timeOut)
		{
			GTOpPluginCompound gTOpPluginCompound = null;
			try
			{
				lock (env)
				{
					gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
					pbx_chan.DTMFBuf = "";
					if (gTOpPluginCompound != null)
					{
						// Empty list for the audio files, because only key detection is performed.
						gTOpPluginCompound._op_dtmf_detect = new GTOpDTMFDetect(gTOpPluginCompound, env, pbx_chan, pbx_chan.DTMFBuf, new List<string>(), maxDigits, termStr, timeOut);
						gTOpPluginCompound._op_dtmf_detect.perform();
					}
					else
					{
						return RESULT_ERROR;
					}
				}
			}
			catch (Exception ex)
			{
				env.LOG_Trace(1, ex.ToString());
				env.LogoutText(ex.ToString());
			}
			event_wait_handle.WaitOne();
			if (env.GetChannel(pbx_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_IDLE)
			{
				return RESULT_DISCONNECTED;
			}
			if (gTOpPluginCompound != null)
			{
				return gTOpPluginCompound._op_dtmf_detect.getDTMFStr();
			}
			return RESULT_ERROR;
		}

		/// <summary>
		/// Plays a list of files through GTOpAudioPlay. Unlike DisplayMenuEx, it takes no
		/// first-key-stops-playback flag.
		/// </summary>
		public string PlayAudioEx(List<string> audio_files, int maxDigits, string termStr, int timeOut)
		{
			GTOpPluginCompound gTOpPluginCompound = null;
			try
			{
				lock (env)
				{
					gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
					pbx_chan.DTMFBuf = "";
					if (gTOpPluginCompound != null)
					{
						// Stored in _op_audio_play, which is the slot read back after the wait.
						gTOpPluginCompound._op_audio_play = new GTOpAudioPlay(gTOpPluginCompound, env, pbx_chan, pbx_chan.DTMFBuf, audio_files, new List<string>(), maxDigits, termStr, timeOut);
						gTOpPluginCompound._op_audio_play.perform();
					}
					else
					{
						return RESULT_ERROR;
					}
				}
			}
			catch (Exception ex)
			{
				env.LOG_Trace(1, ex.ToString());
				env.LogoutText(ex.ToString());
			}
			event_wait_handle.WaitOne();
			if (env.GetChannel(pbx_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_IDLE)
			{
				return RESULT_DISCONNECTED;
			}
			if (gTOpPluginCompound != null)
			{
				return gTOpPluginCompound._op_audio_play.getDTMFStr();
			}
			return RESULT_ERROR;
		}

		/// <summary>
		/// Single-file form of PlayAudioEx. The file is wrapped in a new list and the same slot,
		/// wait and result rules apply.
		/// </summary>
		public string PlayAudio(string audio_fn, int maxDigits, string termStr, int timeOut)
		{
			GTOpPluginCompound gTOpPluginCompound = null;
			try
			{
				lock (env)
				{
					gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
					pbx_chan.DTMFBuf = "";
					List<string> list = new List<string>();
					list.Add(audio_fn);
					if (gTOpPluginCompound != null)
					{
						gTOpPluginCompound._op_audio_play = new GTOpAudioPlay(gTOpPluginCompound, env, pbx_chan, pbx_chan.DTMFBuf, list, new List<string>(), maxDigits, termStr, timeOut);
						gTOpPluginCompound._op_audio_play.perform();
					}
					else
					{
						return RESULT_ERROR;
					}
				}
			}
			catch (Exception ex)
			{
				env.LOG_Trace(1, ex.ToString());
				env.LogoutText(ex.ToString());
			}
			event_wait_handle.WaitOne();
			if (env.GetChannel(pbx_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_IDLE)
			{
				return RESULT_DISCONNECTED;
			}
			if (gTOpPluginCompound != null)
			{
				return gTOpPluginCompound._op_audio_play.getDTMFStr();
			}
			return RESULT_ERROR;
		}

		/// <summary>
		/// Fire-and-forget recording. It neither locks env, touches the compound nor waits on the
		/// handle, so it returns at once and reports no digits.
		/// </summary>
		public void RecordAudio2(string audio_fn, int maxDigits, string termStr, int timeOut)
		{
			// Stops any audio on the channel first, so the recording request does not overlap an
			// active playback.
			env.Send_StopAudio(pbx_chan.index);
			env.Send_RecordAudio2(pbx_chan.index, audio_fn, maxDigits, termStr, timeOut, 0u);
		}

		/// <summary>
		/// Records to audio_fn through GTOpAudioRecord, blocking until signalled. It returns
		/// "Disconnected", the digits that ended the recording, or "Error".
		/// </summary>
		public string RecordAudio(string audio_fn, int maxDigits, string termStr, int timeOut)
		{
			GTOpPluginCompound gTOpPluginCompound = null;
			try
			{
				lock (env)
				{
					gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
					pbx_chan.DTMFBuf = "";
					if (gTOpPluginCompound != null)
					{
						// Unlike the play operations, this one is not given pbx_chan.DTMFBuf. The
						// buffer is still cleared above.
						gTOpPluginCompound._op_audio_record = new GTOpAudioRecord(gTOpPluginCompound, env, pbx_chan, audio_fn, maxDigits, termStr, timeOut);
						gTOpPluginCompound._op_audio_record.perform();
					}
					else
					{
						return RESULT_ERROR;
					}
				}
			}
			catch (Exception ex)
			{
				env.LOG_Trace(1, ex.ToString());
				env.LogoutText(ex.ToString());
			}
			event_wait_handle.WaitOne();
			if (env.GetChannel(pbx_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_IDLE)
			{
				return RESULT_DISCONNECTED;
			}
			if (gTOpPluginCompound != null)
			{
				return gTOpPluginCompound._op_audio_record.getDTMFStr();
			}
			return RESULT_ERROR;
		}

		/// <summary>
		/// Disconnects with code 0 only while the channel is connected, and returns 0 either way.
		/// </summary>
		public int HangUp()
		{
			if (env.IsChanConnected(pbx_chan.index))
			{
				env.DisconnectCall(pbx_chan.index, 0, "", "PBX: plugin hangup");
			}
			return 0;
		}

		/// <summary>
		/// Same as HangUp, but passes the caller's code and reason through to DisconnectCall.
		/// </summary>
		public int HangUpEx(int code, string reason)
		{
			if (env.IsChanConnected(pbx_chan.index))
			{
				env.DisconnectCall(pbx_chan.index, code, reason, "PBX: plugin hangupEx");
			}
			return 0;
		}

		/// <summary>
		/// The next four methods delegate directly to env's global and per-channel user-object
		/// slots. idx and ch are passed through unchecked.
		/// </summary>
		public object GetUserObj(int idx)
		{
			return env.GetUserObj(idx);
		}

		public bool SetUserObj(int idx, object obj)
		{
			return env.SetUserObj(idx, obj);
		}

		public object GetChanUserObj(int ch, int idx)
		{
			return env.GetChanUserObj(ch, idx);
		}

		public bool SetChanUserObj(int ch, int idx, object obj)
		{
			return env.SetChanUserObj(ch, idx, obj);
		}

		/// <summary>
		/// Every line is tagged with the client's Name, so logging needs Client and env to be
		/// assigned.
		/// </summary>
		public void WriteLog(string logInfo)
		{
			env.LogoutText("Plugin(" + Client.Name + ") Trace: " + logInfo);
		}

		public void StartPBX()
		{
			env.pbxMain.StartPBX();
		}

		public void StopPBX()
		{
			env.pbxMain.StopPBX();
		}

		/// <summary>
		/// maxSec carries the call limit in and the connected duration out. For example, connected
		/// 10:00:00 and disconnected 10:01:30.6 give 90.6 s, which Convert.ToInt32 rounds to 91. On
		/// any failure maxSec is left unchanged.
		/// </summary>
		public bool transferCallEx(string callee, string caller, SIPPBXExten extn, SIPAccount acct, ref int maxSec)
		{
			SIPPBX sIPPBX = env.pbx;
			GTSIPPBXEnv gTSIPPBXEnv = env;
			SIPPBXChan sIPPBXChan = pbx_chan;
			GTOpPluginCompound gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
			// Requires a positive limit, so zero or negative seconds end the call attempt before
			// anything is seized.
			if (maxSec <= 0)
			{
				return false;
			}
			CallLimit callLimit = new CallLimit();
			callLimit.Seconds = maxSec;
			// The blacklist is checked on the address parts returned by GetSIPAddressInfo with
			// selector 1 for caller and callee.
			if (!sIPPBX.passCallBlackList(gTSIPPBXEnv, null, GTAPIEnv.GetSIPAddressInfo(1, caller), GTAPIEnv.GetSIPAddressInfo(1, callee)))
			{
				gTSIPPBXEnv.LOG_Trace(4, "SIPPBXPlugin:transferCall Call is rejected because it is in blacklist!");
				gTSIPPBXEnv.LogoutText("SIPPBXPlugin:transferCall Call is rejected bbecause it is in blacklist!");
				return false;
			}
			// Returns null when no outbound channel is free. In that case nothing on the inbound
			// call has been changed yet.
			SIPPBXChan outChan = env.pbx.SeizeChannelForOutbound(env);
			if (outChan == null)
			{
				gTSIPPBXEnv.LogoutText("SIPPBXPluginHost::transferCall SeizeChannelForOutbound return null. No enough outbound channel for calling!");
				return false;
			}
			// Drops the media operations so the compound only holds the transfer for the rest of
			// this call.
			gTOpPluginCompound._op_audio_play = null;
			gTOpPluginCompound._op_audio_play_ex = null;
			gTOpPluginCompound._op_audio_record = null;
			gTOpPluginCompound._op_dtmf_detect = null;
			// The outbound leg takes the inbound leg's unique_call_id and call_dir, which ties
			// both legs to one call.
			outChan.ResetAll(sIPPBXChan.unique_call_id, sIPPBXChan.call_dir, sIPPBX, extn);
			outChan.link_exten = extn;
			// A negative RingTimeoutSec skips the offering state, and a null extension gives a
			// ring timeout of 0 below.
			if (extn != null && extn.RingTimeoutSec >= 0)
			{
				sIPPBX.SetExtenCallingState(extn, gTSIPPBXEnv, SIPPBXState.OfferingCall);
			}
			gTOpPluginCompound._op_call_transfer = new GTOpCallTransfer(gTOpPluginCompound, gTSIPPBXEnv, sIPPBXChan, sIPPBXChan.DTMFBuf, outChan, callee, caller, (extn != null) ? extn.RingTimeoutSec : 0, acct);
			gTOpPluginCompound._op_call_transfer._cl = callLimit;
			gTOpPluginCompound._op_call_transfer.perform();
			// Blocks the plugin thread until the transfer ends and the handle is signalled.
			event_wait_handle.WaitOne();
			if (gTOpPluginCompound._result == GTOpAsync.OP_RESULT.OPSTAT_NORMAL)
			{
				TimeSpan timeSpan = gTOpPluginCompound._op_call_transfer.callDisconnectedTime - gTOpPluginCompound._op_call_transfer.callConnectedTime;
				maxSec = Convert.ToInt32(timeSpan.TotalSeconds);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sends the call straight to destSIPIP:destSIPPort, records it to auFile and disconnects
		/// the main channel afterwards. maxSec = 0 means no CallLimit, a negative value returns
		/// false, and on success maxSec becomes the connected duration.
		/// </summary>
		public bool ToSIPServer(string destSIPIP, ushort destSIPPort, string caller, string callee, string auFile, ref int maxSec)
		{
			SIPPBX sIPPBX = env.pbx;
			GTSIPPBXEnv gTSIPPBXEnv = env;
			SIPPBXChan sIPPBXChan = pbx_chan;
			GTOpPluginCompound gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
			if (maxSec < 0)
			{
				return false;
			}
			CallLimit callLimit = null;
			if (maxSec > 0)
			{
				callLimit = new CallLimit();
				callLimit.Seconds = maxSec;
			}
			if (!sIPPBX.passCallBlackList(gTSIPPBXEnv, null, GTAPIEnv.GetSIPAddressInfo(1, caller), GTAPIEnv.GetSIPAddressInfo(1, callee)))
			{
				gTSIPPBXEnv.LOG_Trace(4, "SIPPBXPlugin:transferCall Call is rejected because it is in blacklist!");
				gTSIPPBXEnv.LogoutText("SIPPBXPlugin:transferCall Call is rejected bbecause it is in blacklist!");
				return false;
			}
			SIPPBXChan outChan = env.pbx.SeizeChannelForOutbound(env);
			if (outChan == null)
			{
				gTSIPPBXEnv.LogoutText("SIPPBXPluginHost::ToSIPServer SeizeChannelForOutbound return null. No enough outbound channel for calling!");
				gTSIPPBXEnv.LOG_Trace(1, "SIPPBXPluginHost::ToSIPServer SeizeChannelForOutbound return null. No enough outbound channel for calling!");
				return false;
			}
			gTOpPluginCompound._op_audio_play = null;
			gTOpPluginCompound._op_audio_play_ex = null;
			gTOpPluginCompound._op_audio_record = null;
			gTOpPluginCompound._op_dtmf_detect = null;
			outChan.ResetAll(sIPPBXChan.unique_call_id, sIPPBXChan.call_dir, sIPPBX, null);
			outChan.link_exten = null;
			string calleeName = GTAPIEnv.GetSIPAddressInfo(0, callee);
			string calleeUser = GTAPIEnv.GetSIPAddressInfo(1, callee);
			string destAddr = calleeName + "<sip:" + calleeUser + "@" + destSIPIP + ":" + destSIPPort + ">";
			gTOpPluginCompound._op_call_transfer = new GTOpCallTransfer(gTOpPluginCompound, gTSIPPBXEnv, sIPPBXChan, sIPPBXChan.DTMFBuf, outChan, destAddr, caller, 0, null);
			gTOpPluginCompound._op_call_transfer._cl = callLimit;
			gTOpPluginCompound._op_call_transfer.audio_recording_fn = auFile;
			// Flags the transfer to disconnect the main channel as well, unlike the other transfer
			// methods.
			gTOpPluginCompound._op_call_transfer.disc_main_chan = true;
			gTOpPluginCompound._op_call_transfer.perform();
			event_wait_handle.WaitOne();
			if (gTOpPluginCompound._result == GTOpAsync.OP_RESULT.OPSTAT_NORMAL)
			{
				TimeSpan timeSpan = gTOpPluginCompound._op_call_transfer.callDisconnectedTime - gTOpPluginCompound._op_call_transfer.callConnectedTime;
				maxSec = Convert.ToInt32(timeSpan.TotalSeconds);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Same flow as transferCallEx, except that the limit comes from the PBX's own getCallLimit
		/// rather than the caller. Success is reported only as true or false.
		/// </summary>
		public bool transferCall(string callee, string caller, SIPPBXExten extn, SIPAccount acct)
		{
			SIPPBX sIPPBX = env.pbx;
			GTSIPPBXEnv gTSIPPBXEnv = env;
			SIPPBXChan sIPPBXChan = pbx_chan;
			GTOpPluginCompound gTOpPluginCompound = (GTOpPluginCompound)pbx_chan.async_op_compound;
			CallLimit callLimit = sIPPBX.getCallLimit(null, GTAPIEnv.GetSIPAddressInfo(1, caller), GTAPIEnv.GetSIPAddressInfo(1, callee), pbx_chan);
			// A null limit means no limit applies. A limit with zero or fewer seconds rejects the
			// call before the blacklist check.
			if (callLimit != null && callLimit.Seconds <= 0)
			{
				gTSIPPBXEnv.LOG_Trace(4, "SIPPBXPlugin:transferCall Call is rejected because there is no enough minute left!");
				gTSIPPBXEnv.LogoutText("SIPPBXPlugin:transferCall Call is rejected bbecause there is no enough minute left!");
				return false;
			}
			if (!sIPPBX.passCallBlackList(gTSIPPBXEnv, null, GTAPIEnv.GetSIPAddressInfo(1, caller), GTAPIEnv.GetSIPAddressInfo(1, callee)))
			{
				gTSIPPBXEnv.LOG_Trace(4, "SIPPBXPlugin:transferCall Call is rejected because it is in blacklist!");
				gTSIPPBXEnv.LogoutText("SIPPBXPlugin:transferCall Call is rejected bbecause it is in blacklist!");
				return false;
			}
			SIPPBXChan outChan = env.pbx.SeizeChannelForOutbound(env);
			if (outChan == null)
			{
				gTSIPPBXEnv.LogoutText("SIPPBXPluginHost::transferCall SeizeChannelForOutbound return null. No enough outbound channel for calling!");
				return false;
			}
			gTOpPluginCompound._op_audio_play = null;
			gTOpPluginCompound._op_audio_play_ex = null;
			gTOpPluginCompound._op_audio_record = null;
			gTOpPluginCompound._op_dtmf_detect = null;
			outChan.ResetAll(sIPPBXChan.unique_call_id, sIPPBXChan.call_dir, sIPPBX, extn);
			outChan.link_exten = extn;
			if (extn != null && extn.RingTimeoutSec >= 0)
			{
				sIPPBX.SetExtenCallingState(extn, gTSIPPBXEnv, SIPPBXState.OfferingCall);
			}
			gTOpPluginCompound._op_call_transfer = new GTOpCallTransfer(gTOpPluginCompound, gTSIPPBXEnv, sIPPBXChan, sIPPBXChan.DTMFBuf, outChan, callee, caller, (extn != null) ? extn.RingTimeoutSec : 0, acct);
			// May be null here, which leaves the transfer with no time limit.
			gTOpPluginCompound._op_call_transfer._cl = callLimit;
			gTOpPluginCompound._op_call_transfer.perform();
			event_wait_handle.WaitOne();
			if (gTOpPluginCompound._result == GTOpAsync.OP_RESULT.OPSTAT_NORMAL)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only works for an extension that has a voicemail box. It starts GTOpVMB on the channel
		/// and returns without waiting, so the plugin compound is no longer the channel's
		/// operation.
		/// </summary>
		public bool TryReachVoiceMailBox(string vmb_name)
		{
			SIPPBX sIPPBX = env.pbx;
			SIPPBXChan sIPPBXChan = pbx_chan;
			SIPPBXExten extensionByName = sIPPBX.getExtensionByName(vmb_name);
			if (extensionByName != null && extensionByName.vmb != null)
			{
				sIPPBXChan.async_op_compound = new GTOpVMB(sIPPBX, env, sIPPBXChan, extensionByName.vmb);
				sIPPBXChan.async_op_compound.start();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unconditional form that takes the box itself. It replaces async_op_compound and starts
		/// the voicemail operation at once.
		/// </summary>
		public void TryReachVoiceMailBox(VoiceMailBox vmb)
		{
			SIPPBXChan sIPPBXChan = pbx_chan;
			sIPPBXChan.async_op_compound = new GTOpVMB(env.pbx, env, sIPPBXChan, vmb);
			sIPPBXChan.async_op_compound.start();
		}

		/// <summary>
		/// Builds SIP caller and callee strings from the account and hands them to transferCallEx,
		/// with maxSec passed by ref. A number that is not already a full "&lt;sip:…@…&gt;" address
		/// needs an account; with a null account such a number returns false.
		/// </summary>
		public bool ToNumberEx(string number, SIPAccount sip_acct, ref int maxSec)
		{
			string callee;
			if (number.Contains("<sip:") && number.Contains("@"))
			{
				callee = number;
			}
			else
			{
				if (sip_acct == null)
				{
					return false;
				}
				callee = number;
				callee = callee + "@" + sip_acct.DomainServer;
				callee = "<sip:" + callee + ">";
			}
			string caller;
			if (sip_acct == null)
			{
				// A full SIP callee with no account goes out with an empty caller string.
				caller = "";
			}
			else
			{
				caller = sip_acct.UserName;
				// When the account accepts other IDs or is a two-way trunk, the first DID replaces
				// the user name, as long as any DIDs exist.
				if (sip_acct.OutboundAcceptOtherID || sip_acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)
				{
					if (sip_acct.DIDList.Count > 0)
					{
						caller = sip_acct.DIDList[0];
					}
				}
				if (caller == "")
				{
					caller = "unknown";
				}
				// The host part is the configured local SIP address, or the mapped public IP when
				// that setting is empty, or otherwise the account's domain.
				if (sip_acct.UseLocalIPInFrom)
				{
					if (env.pbx.sip_set.sipAddr.Length > 0)
					{
						caller = caller + "@" + env.pbx.sip_set.sipAddr;
					}
					else
					{
						caller = caller + "@" + env.GetMappedPublicSIPIPAddress();
					}
				}
				else
				{
					caller = caller + "@" + sip_acct.DomainServer;
				}
				caller = sip_acct.DisplayName + "<sip:" + caller + ">";
			}
			return transferCallEx(callee, caller, null, sip_acct, ref maxSec);
		}

		/// <summary>
		/// Same address building as ToNumberEx, but it routes through transferCall, so the PBX's
		/// call-limit lookup applies and no duration is returned.
		/// </summary>
		public bool ToNumber(string number, SIPAccount sip_acct)
		{
			string callee;
			if (number.Contains("<sip:") && number.Contains("@"))
			{
				callee = number;
			}
			else
			{
				if (sip_acct == null)
				{
					return false;
				}
				callee = number;
				callee = callee + "@" + sip_acct.DomainServer;
				callee = "<sip:" + callee + ">";
			}
			string caller;
			if (sip_acct == null)
			{
				caller = "";
			}
			else
			{
				caller = sip_acct.UserName;
				if (sip_acct.OutboundAcceptOtherID || sip_acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)
				{
					if (sip_acct.DIDList.Count > 0)
					{
						caller = sip_acct.DIDList[0];
					}
				}
				if (caller == "")
				{
					caller = "unknown";
				}
				if (sip_acct.UseLocalIPInFrom)
				{
					if (env.pbx.sip_set.sipAddr.Length > 0)
					{
						caller = caller + "@" + env.pbx.sip_set.sipAddr;
					}
					else
					{
						caller = caller + "@" + env.GetMappedPublicSIPIPAddress();
					}
				}
				else
				{
					caller = caller + "@" + sip_acct.DomainServer;
				}
				caller = sip_acct.DisplayName + "<sip:" + caller + ">";
			}
			return transferCall(callee, caller, null, sip_acct);
		}

		/// <summary>
		/// Returns false only when the extension is unknown or no route or voicemail is left. It
		/// returns true whenever voicemail is started and in the two disconnect branches below.
		/// </summary>
		public bool ToExtension(string exten_no)
		{
			SIPPBX sIPPBX = env.pbx;
			GTSIPPBXEnv gTSIPPBXEnv = env;
			SIPPBXChan sIPPBXChan = pbx_chan;
			SIPPBXExten extensionByName = sIPPBX.getExtensionByName(exten_no);
			if (extensionByName == null)
			{
				return false;
			}
			GTAPIChan channel = gTSIPPBXEnv.GetChannel(sIPPBXChan.index);
			string callerId = SIPPBXWinUtil.BuildCallerID(channel, "");
			GTAPIEnv.GetSIPAddressInfo(1, callerId);
			// The called number's address part, which replaces '*' in a virtual extension's
			// destination.
			string calledNumber = GTAPIEnv.GetSIPAddressInfo(1, channel.callee_num);
			if (extensionByName.IsVirtualExten())
			{
				if (extensionByName.VirtualExtenDestAddr.Contains(".") || extensionByName.VirtualExtenDestAddr.Contains("@"))
				{
					string destAddr = extensionByName.VirtualExtenDestAddr.Replace("*", calledNumber);
					if (destAddr.Contains("sip:"))
					{
						if (!transferCall(destAddr, callerId, extensionByName, null))
						{
							if (extensionByName.vmb != null)
							{
								TryReachVoiceMailBox(extensionByName.vmb);
							}
							else
							{
								// With no voicemail to fall back to, the caller's own channel is
								// disconnected, yet the method still returns true.
								gTSIPPBXEnv.DisconnectCall(sIPPBXChan.index, 0, "", "PBX: no enough idle channel for outbound in PBXPlugin");
							}
						}
					}
					else if (!transferCall("<sip:" + destAddr + ">", callerId, extensionByName, null))
					{
						if (extensionByName.vmb != null)
						{
							TryReachVoiceMailBox(extensionByName.vmb);
						}
						else
						{
							gTSIPPBXEnv.DisconnectCall(sIPPBXChan.index, 0, "", "PBX: no enough idle channel for outbound in PBXPlugin 1");
						}
					}
				}
				else
				{
					// Any other virtual destination is resolved by the PBX into callee, caller,
					// extension and account. A null result means there is no route.
					SIPPBXVirExtenTransferWrap sIPPBXVirExtenTransferWrap = gTSIPPBXEnv.pbx.transferCallToVirtualExtension(gTSIPPBXEnv, extensionByName, sIPPBXChan, callerId, calledNumber);
					if (sIPPBXVirExtenTransferWrap != null)
					{
						if (!transferCall(sIPPBXVirExtenTransferWrap.callee, sIPPBXVirExtenTransferWrap.caller, sIPPBXVirExtenTransferWrap.extn, sIPPBXVirExtenTransferWrap.acct))
						{
							if (extensionByName.vmb != null)
							{
								TryReachVoiceMailBox(extensionByName.vmb);
							}
							else
							{
								return false;
							}
						}
					}
					else if (extensionByName.vmb != null)
					{
						TryReachVoiceMailBox(extensionByName.vmb);
					}
					else
					{
						return false;
					}
				}
			}
			else if (extensionByName.IsRegistered())
			{
				// Registered extensions are called at the callee ID built from the channel, the
				// extension and the PBX channel.
				string callee = SIPPBXWinUtil.BuildCalleeID(channel, extensionByName, sIPPBXChan);
				if (!transferCall(callee, callerId, extensionByName, null))
				{
					if (extensionByName.vmb != null)
					{
						TryReachVoiceMailBox(extensionByName.vmb);
					}
					else
					{
						return false;
					}
				}
			}
			else if (extensionByName.vmb != null)
			{
				TryReachVoiceMailBox(extensionByName.vmb);
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Starts the named IVR menu on this channel in place of the plugin compound. An unknown
		/// name is logged and returns false.
		/// </summary>
		public bool ToIVRMenu(string menu_name)
		{
			SIPPBX sIPPBX = env.pbx;
			SIPPBXChan sIPPBXChan = pbx_chan;
			SIPPBXIVR iVRMenuByName = sIPPBX.getIVRMenuByName(menu_name);
			if (iVRMenuByName != null)
			{
				sIPPBXChan.async_op_compound = new GTOpIVRMenu(sIPPBX, env, sIPPBXChan, iVRMenuByName);
				sIPPBXChan.async_op_compound.start();
				return true;
			}
			WriteLog("Cannot find IVRMenu(" + menu_name + ") for the call on channel " + sIPPBXChan.index);
			return false;
		}

		/// <summary>
		/// Queues the call in the named ACD group. set_front is passed to GTOpACD. A group is full
		/// when its call count reaches maxNumOfCalls, and a max of 0 disables the check. For
		/// example, max 5 with 5 queued calls takes the forwarding path.
		/// </summary>
		public bool ToHuntGroup(string acd_name, bool set_front)
		{
			SIPPBX sIPPBX = env.pbx;
			GTSIPPBXEnv gTSIPPBXEnv = env;
			SIPPBXChan sIPPBXChan = pbx_chan;
			SIPPBXACDHuntGroup aCDByName = sIPPBX.getACDByName(acd_name);
			if (aCDByName != null)
			{
				if (aCDByName.calls.Count >= aCDByName.maxNumOfCalls && aCDByName.maxNumOfCalls > 0)
				{
					if (aCDByName.callForwardingType == (int)ACDcallForwardingType.Forwarding2ACD)
					{
						// The forward group is entered directly, without checking its own
						// capacity.
						SIPPBXACDHuntGroup forwardACD = sIPPBX.getACDByName(aCDByName.callForwardingPlan);
						if (forwardACD != null)
						{
							sIPPBXChan.async_op_compound = new GTOpACD(sIPPBX, gTSIPPBXEnv, sIPPBXChan, forwardACD, sIPPBX.moh_dir, set_front);
							sIPPBXChan.async_op_compound.start();
							return true;
						}
						WriteLog("Cannot find huntgroup(" + aCDByName.callForwardingPlan + ") for incoming calls.");
						return false;
					}
					if (aCDByName.callForwardingType == (int)ACDcallForwardingType.Forwarding2Dialplan)
					{
						SIPPBXDialPlan dialPlanByPlanName = sIPPBX.getDialPlanByPlanName(aCDByName.callForwardingPlan);
						if (dialPlanByPlanName != null)
						{
							// Sets the channel's dial plan before DoDialPlan runs, so the call
							// follows the forwarding plan.
							sIPPBXChan.dp = dialPlanByPlanName;
							gTSIPPBXEnv.DoDialPlan(sIPPBXChan.index, sIPPBXChan, null, null);
							return true;
						}
						WriteLog("Cannot find dialplan(" + aCDByName.callForwardingPlan + ") for incoming calls.");
						return false;
					}
					// A full queue with any other forwarding type leaves the call where it is and
					// returns false.
					WriteLog("ACD group " + aCDByName.hgName + " queue is full, but forwarding type is not correct!");
					return false;
				}
				sIPPBXChan.async_op_compound = new GTOpACD(sIPPBX, gTSIPPBXEnv, sIPPBXChan, aCDByName, sIPPBX.moh_dir, set_front);
				sIPPBXChan.async_op_compound.start();
				return true;
			}
			WriteLog("Cannot find huntgroup(" + acd_name + ") for the call on channel " + sIPPBXChan.index);
			return false;
		}

		public bool ToMonitorGroup(string mg_name)
		{
			SIPPBX sIPPBX = env.pbx;
			SIPPBXChan sIPPBXChan = pbx_chan;
			// The lookup is by number, even though the argument is the group's name string. The
			// channel's link_exten is passed to the monitor operation.
			SIPPBXMonitorGroup monitorGroupByNumber = sIPPBX.getMonitorGroupByNumber(mg_name);
			if (monitorGroupByNumber != null)
			{
				sIPPBXChan.async_op_compound = new GTOpMonitorGroup(sIPPBX, env, sIPPBXChan, monitorGroupByNumber, sIPPBXChan.link_exten);
				sIPPBXChan.async_op_compound.start();
				return true;
			}
			WriteLog("Cannot find monitor group(" + mg_name + ") for the call on channel " + sIPPBXChan.index);
			return false;
		}

		public bool ToRingGroup(string rg_name)
		{
			SIPPBX sIPPBX = env.pbx;
			SIPPBXChan sIPPBXChan = pbx_chan;
			SIPPBXRingGroup ringGroupByName = sIPPBX.getRingGroupByName(rg_name);
			if (ringGroupByName != null)
			{
				sIPPBXChan.async_op_compound = new GTOpRingGroup(sIPPBX, env, sIPPBXChan, ringGroupByName, sIPPBX.moh_dir);
				sIPPBXChan.async_op_compound.start();
				return true;
			}
			WriteLog("Cannot find ringgroup(" + rg_name + ") for the call on channel " + sIPPBXChan.index);
			return false;
		}

		/// <summary>
		/// Option 1 is passed as the join option, the same value that SetChanInConferenceRoom lets
		/// callers choose.
		/// </summary>
		public bool ToConferenceRoom(string conf_name)
		{
			return env.pbx.SetChanIntoConferenceRoom(env, pbx_chan, conf_name, 1);
		}

		/// <summary>
		/// Treats exten_no as an extension name and starts its voicemail box if it has one.
		/// </summary>
		public bool ToVoiceMailBox(string exten_no)
		{
			return TryReachVoiceMailBox(exten_no);
		}

		/// <summary>
		/// Hands this channel to another IVRMenu-type plugin with a fresh host. It returns true
		/// whenever the plugin exists and has that type, whatever Register returns.
		/// </summary>
		public bool ToPlugin(string plugin_name)
		{
			SIPPBX sIPPBX = env.pbx;
			GTSIPPBXEnv gTSIPPBXEnv = env;
			SIPPBXChan sIPPBXChan = pbx_chan;
			ISIPPBXPluginClient pluginClientInterfaceByName = sIPPBX.GetPluginClientInterfaceByName(plugin_name);
			if (pluginClientInterfaceByName == null)
			{
				gTSIPPBXEnv.LogoutText("Plugin(" + plugin_name + ") doesn't exist!");
				return false;
			}
			if (pluginClientInterfaceByName.Type != "IVRMenu")
			{
				gTSIPPBXEnv.LogoutText("Plugin(" + plugin_name + ") is not IVRMenu Type!");
				return false;
			}
			// The new host replaces this one as the channel's plugin_host. Its fields are set
			// before Register, because Register's failure path logs through env.
			SIPPBXPluginHost sIPPBXPluginHost = new SIPPBXPluginHost();
			sIPPBXChan.plugin_host = sIPPBXPluginHost;
			sIPPBXPluginHost.pbx_chan = sIPPBXChan;
			sIPPBXPluginHost.env = gTSIPPBXEnv;
			if (sIPPBXPluginHost.Register(pluginClientInterfaceByName))
			{
				// A fresh compound is installed before Set, so the new client's first media call
				// finds a GTOpPluginCompound. Set releases only the new host's Run.
				sIPPBXChan.async_op_compound = new GTOpPluginCompound(sIPPBX, gTSIPPBXEnv, sIPPBXChan);
				sIPPBXPluginHost.event_wait_handle.Set();
			}
			return true;
		}

		/// <summary>
		/// Scans every channel and disconnects each one linked to an extension with this UserName,
		/// together with its linked channel. It returns true even when nothing matched.
		/// </summary>
		public bool DisconnectExtension(string exten_no)
		{
			for (int i = 0; i < env.GetChannelCount(); i++)
			{
				// Uses the loop index as both the env channel number and the chan_list position,
				// so the two must be ordered the same way.
				SIPPBXChan sIPPBXChan = env.pbx.chan_list[i];
				if (sIPPBXChan.link_exten != null && sIPPBXChan.link_exten.UserName == exten_no)
				{
					env.DisconnectCall(i, 0, "", "PBX: DisconnectExtension in PBXPlugin");
					if (sIPPBXChan.link_chan != null)
					{
						env.DisconnectCall(sIPPBXChan.link_chan.index, 0, "", "PBX: DisconnectExtension disconnect link_chan in PBXPlugin");
					}
				}
			}
			return true;
		}

		/// <summary>
		/// ch indexes env.pbx.chan_list directly, and opt is forwarded as the join option.
		/// </summary>
		public bool SetChanInConferenceRoom(int ch, string conf_name, int opt)
		{
			return env.pbx.SetChanIntoConferenceRoom(env, env.pbx.chan_list[ch], conf_name, opt);
		}

		public void SetChanConferenceBitMask(int ch, uint bitMask)
		{
			env.SetChanConfMask(ch, bitMask);
		}

		public SIPConferRoom GetConferenceRoomByName(string conf_name)
		{
			return env.pbx.getConferenceRoomByName(conf_name);
		}

		/// <summary>
		/// Returns IntPtr.Zero when no room has this name.
		/// </summary>
		public IntPtr GetConferenceRoomHandle(string conf_name)
		{
			SIPConferRoom sIPConferRoom = env.pbx.getConferenceRoomByName(conf_name);
			if (sIPConferRoom != null)
			{
				return sIPConferRoom.conf_handle;
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// Returns -1 when the room is unknown. Otherwise env maps the room's handle to an index.
		/// </summary>
		public int GetConferenceRoomIndex(string conf_name)
		{
			SIPConferRoom sIPConferRoom = env.pbx.getConferenceRoomByName(conf_name);
			if (sIPConferRoom != null)
			{
				return env.GetConfIndex(sIPConferRoom.conf_handle);
			}
			return -1;
		}

		/// <summary>
		/// Returns an existing room unchanged. Otherwise it creates a native conference and
		/// registers a room with a limit of 30, no prompts or password, no recording and disc_call
		/// false.
		/// </summary>
		public SIPConferRoom CreateConferenceRoom(string conf_name)
		{
			SIPConferRoom sIPConferRoom = env.pbx.getConferenceRoomByName(conf_name);
			if (sIPConferRoom == null)
			{
				sIPConferRoom = new SIPConferRoom();
				sIPConferRoom.conf_handle = env.CreateConf();
				sIPConferRoom.conf_name = conf_name;
				sIPConferRoom.conf_max_num = 30;
				sIPConferRoom.join_prompt = "";
				sIPConferRoom.leave_prompt = "";
				sIPConferRoom.moh_dir = "";
				sIPConferRoom.disc_call = false;
				sIPConferRoom.host_pw = "";
				sIPConferRoom.host_pw_prompt = "";
				sIPConferRoom.conf_record = false;
				env.pbx.sip_conferooms.Add(sIPConferRoom);
			}
			return sIPConferRoom;
		}

		/// <summary>
		/// Releases the native conference before removing the room from the PBX list. An unknown
		/// name does nothing.
		/// </summary>
		public void DestroyConferenceRoom(string conf_name)
		{
			SIPConferRoom conferenceRoomByName = GetConferenceRoomByName(conf_name);
			if (conferenceRoomByName != null)
			{
				env.DestroyConf(conferenceRoomByName.conf_handle);
				env.pbx.sip_conferooms.Remove(conferenceRoomByName);
			}
		}

		/// <summary>
		/// Same as ToPlugin, but for any channel index ch. The new host drives chan_list[ch], not
		/// this host's channel.
		/// </summary>
		public bool SetChanRunPlugin(int ch, string plugin_name)
		{
			SIPPBX sIPPBX = env.pbx;
			GTSIPPBXEnv gTSIPPBXEnv = env;
			SIPPBXChan sIPPBXChan = sIPPBX.chan_list[ch];
			ISIPPBXPluginClient pluginClientInterfaceByName = sIPPBX.GetPluginClientInterfaceByName(plugin_name);
			if (pluginClientInterfaceByName == null)
			{
				gTSIPPBXEnv.LogoutText("Plugin(" + plugin_name + ") doesn't exist!");
				return false;
			}
			if (pluginClientInterfaceByName.Type != "IVRMenu")
			{
				gTSIPPBXEnv.LogoutText("Plugin(" + plugin_name + ") is not IVRMenu Type!");
				return false;
			}
			SIPPBXPluginHost sIPPBXPluginHost = new SIPPBXPluginHost();
			sIPPBXChan.plugin_host = sIPPBXPluginHost;
			sIPPBXPluginHost.pbx_chan = sIPPBXChan;
			sIPPBXPluginHost.env = gTSIPPBXEnv;
			if (sIPPBXPluginHost.Register(pluginClientInterfaceByName))
			{
				sIPPBXChan.async_op_compound = new GTOpPluginCompound(sIPPBX, gTSIPPBXEnv, sIPPBXChan);
				sIPPBXPluginHost.event_wait_handle.Set();
			}
			return true;
		}

		/// <summary>
		/// Disconnects channel ch with code 0 and always returns true.
		/// </summary>
		public bool ResetChannel(int ch)
		{
			env.DisconnectCall(ch, 0, "", "PBX: ResetChannel in PBXPlugin");
			return true;
		}

		/// <summary>
		/// Disconnects the channel of every queued call that has an operation with a PBX channel.
		/// It returns true for any existing group, including an empty one.
		/// </summary>
		public bool ResetACDGroup(string acd_group_name)
		{
			SIPPBXACDHuntGroup aCDByName = env.pbx.getACDByName(acd_group_name);
			if (aCDByName != null)
			{
				if (aCDByName.calls.Count > 0)
				{
					for (int i = 0; i < aCDByName.calls.Count; i++)
					{
						GTOpAsync op = aCDByName.calls[i].op;
						if (op != null && op.getPBXChan() != null)
						{
							env.DisconnectCall(op.getPBXChan().index, 0, "", "PBX: ResetACDGroup in PBXPlugin");
						}
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// pause == 1 pauses the agent, and any other value unpauses. The in-memory flag is set
		/// first. If the database update fails, the DB connection is reset and true is still
		/// returned.
		/// </summary>
		public bool AgentPaused(string agent_code, int pause)
		{
			SIPPBXAgent agentByCode = env.pbx.getAgentByCode(agent_code);
			if (agentByCode == null)
			{
				return false;
			}
			agentByCode.Paused = (pause == 1);
			if (!SIPPBXCFGDB.UpdateAgentPausedStatusIntoDB(agentByCode, env.pbxMain, env.pbx, env, env.pbxMain.dbPBXSet, env.pbxMain.GetPBXLog()))
			{
				env.pbxMain.dbPBXSet.ResetConnection();
			}
			return true;
		}

		/// <summary>
		/// The agent and extension must both exist, but the ACD group may be null and is passed on
		/// as is. The result is the PBX's AgentLogin result.
		/// </summary>
		public bool AgentLogin(string agent_code, string exten_no, string acd_name)
		{
			SIPPBX sIPPBX = env.pbx;
			SIPPBXExten extensionByName = sIPPBX.getExtensionByName(exten_no);
			SIPPBXACDHuntGroup aCDByName = sIPPBX.getACDByName(acd_name);
			SIPPBXAgent agentByCode = sIPPBX.getAgentByCode(agent_code);
			if (agentByCode == null || extensionByName == null)
			{
				return false;
			}
			return sIPPBX.AgentLogin(agentByCode, extensionByName, env, "", "", "", aCDByName);
		}

		/// <summary>
		/// Mirrors AgentLogin: it needs both agent and extension, passes the group even when null,
		/// and returns the PBX's AgentLogout result.
		/// </summary>
		public bool AgentLogout(string agent_code, string exten_no, string acd_name)
		{
			SIPPBX sIPPBX = env.pbx;
			SIPPBXExten extensionByName = sIPPBX.getExtensionByName(exten_no);
			SIPPBXACDHuntGroup aCDByName = sIPPBX.getACDByName(acd_name);
			SIPPBXAgent agentByCode = sIPPBX.getAgentByCode(agent_code);
			if (agentByCode == null || extensionByName == null)
			{
				return false;
			}
			return sIPPBX.AgentLogout(agentByCode, extensionByName, env, "", "", "", aCDByName);
		}
	}
}
