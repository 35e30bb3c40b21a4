// Stand-in for the GTAPIASM SIP/RTP telephony SDK: the environment (channels, event queue, timers,
// call commands, SIP address helpers). It speaks no SIP: phones are text lines on a loopback TCP
// port (GTAPIPhone.cs), media is simulated (GTAPIMedia.cs, GTAPIRtp.cs), and every event is queued
// by a command, a timer or a phone line and handed out by ProcessGTAPIEvent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using static GTAPIASM.GTAPI_CHANNEL_STATE;

namespace GTAPIASM
{
    public enum GTAPI_CHANNEL_STATE { CH_S_IDLE = 0, CH_S_RESERVED, CH_S_OFFERING, CH_S_DIALING, CH_S_CONNECTED, CH_S_HELD_LOCAL, CH_S_HELD_REMOTE, CH_S_DISCONNECTING }
    public enum GTAPI_LOG { GTAPI_LOG_ERROR = 1, GTAPI_LOG_STATE = 4 }
    public enum GTAPI_SIP_ADDR_TAG { GTAPI_SIP_ADDR_TAG_NAME = 0, GTAPI_SIP_ADDR_TAG_USER = 1, GTAPI_SIP_ADDR_TAG_HOST = 2, GTAPI_SIP_ADDR_TAG_PORT = 3 }
    public class GTAPI_STATUS
    {
        public enum GTAPI_AUDIO_STOP_CODE { GTAPI_AUDIO_STOP_CODE_USER_DEFINE = 1 }
        public enum GTAPI_TRACE_LEVEL { GTAPI_TRACE_LEVEL_ERROR = 1, GTAPI_TRACE_LEVEL_DETAIL = 4 }
        public enum GTAPI_AUDIO_INPUT_TYPE { GTAPI_AUDIO_INPUT_TYPE_NONE = 0, GTAPI_AUDIO_INPUT_TYPE_DTMF = 1 }
    }

    public partial class GTAPIEnv
    {
        public static GTAPIEnv g_Env;

        // State changes only under _lk; the handlers run outside it, one at a time
        internal readonly object _lk = new object();
        private GTAPIChan[] _chans = new GTAPIChan[0];
        private readonly Queue<Action> _events = new Queue<Action>();
        private readonly List<KeyValuePair<DateTime, Action>> _due = new List<KeyValuePair<DateTime, Action>>();
        private bool _running;
        private string _traceFile = "";
        private int _traceLevel;
        private readonly object _traceLk = new object();
        private readonly ConcurrentDictionary<int, object> _userObj = new ConcurrentDictionary<int, object>();
        private readonly ConcurrentDictionary<string, string> _proxyUsers = new ConcurrentDictionary<string, string>();

        // The loopback port the phones connect to (the SIP port)
        public int SIPPort { get; private set; }

        // Makes the channels, listens for phones on 127.0.0.1:sipPort (0: a free port) and starts
        // the timers; false when the port cannot be opened
        public bool Initialize(int channelCount, int sipPort, string traceFile, int traceLevel)
        {
            _traceFile = traceFile ?? "";
            _traceLevel = traceLevel;
            try
            {
                _listener = new TcpListener(IPAddress.Loopback, sipPort);
                _listener.Start();
            }
            catch (SocketException e)
            {
                LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_ERROR, "GTAPI: cannot listen for phones on port " + sipPort + ": " + e.Message);
                return false;
            }
            SIPPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _chans = new GTAPIChan[channelCount];
            for (int i = 0; i < channelCount; i++)
                _chans[i] = new GTAPIChan { index = i, pEnv = this };
            g_Env = this;
            _running = true;
            new Thread(TimerLoop) { IsBackground = true, Name = "GTAPI timers" }.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "GTAPI phones" }.Start();
            new Thread(MediaLoop) { IsBackground = true, Name = "GTAPI media" }.Start();
            LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_STATE, "GTAPI: " + channelCount + " channels, phones on 127.0.0.1:" + SIPPort);
            return true;
        }

        public void Release()
        {
            List<GTAPIPhone> phones;
            lock (_lk)
            {
                _running = false;
                _due.Clear();
                _events.Clear();
                phones = new List<GTAPIPhone>(_phones);
                Monitor.PulseAll(_lk);
            }
            _listener?.Stop();
            foreach (GTAPIPhone p in phones)
                p.Close();
            if (g_Env == this)
                g_Env = null;
        }

        // Hands the oldest queued event to its handler; false when there was none
        public bool ProcessGTAPIEvent()
        {
            Action ev;
            lock (_lk)
            {
                if (_events.Count == 0)
                    return false;
                ev = _events.Dequeue();
            }
            ev();
            return true;
        }

        private void Locked(Action act)
        {
            lock (_lk)
                act();
        }

        private void QueueEvent(Action ev) => Locked(() => _events.Enqueue(ev));

        // Runs act on the timer thread (under _lk) after ms milliseconds; called under _lk
        private void After(double ms, Action act)
        {
            _due.Add(new KeyValuePair<DateTime, Action>(DateTime.UtcNow.AddMilliseconds(Math.Max(0, ms)), act));
            Monitor.PulseAll(_lk);
        }

        private void TimerLoop()
        {
            lock (_lk)
                while (_running)
                {
                    DateTime now = DateTime.UtcNow;
                    double wait = 1000;
                    for (int i = 0; i < _due.Count; i++)
                    {
                        if (_due[i].Key > now)
                        {
                            wait = Math.Min(wait, (_due[i].Key - now).TotalMilliseconds + 1);
                            continue;
                        }
                        Action act = _due[i].Value;
                        _due.RemoveAt(i--);
                        act();
                    }
                    Monitor.Wait(_lk, (int)wait);
                }
        }

        public void LOG_Trace(int level, string text)
        {
            if (_traceFile.Length == 0 || level > _traceLevel)
                return;
            lock (_traceLk)
            {
                try
                {
                    File.AppendAllText(_traceFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // "Name" <sip:user@host:port;params>, also without quotes, <> or sip: -> name, user, host, port
        private static string[] SplitAddr(string addr)
        {
            string s = (addr ?? "").Trim(), name = "", uri = s;
            int lt = s.IndexOf('<'), q = s.StartsWith("\"") ? s.IndexOf('"', 1) : -1;
            if (lt >= 0)
            {
                name = s.Substring(0, lt).Trim().Trim('"');
                uri = s.Substring(lt + 1);
            }
            else if (q > 0)
            {
                name = s.Substring(1, q - 1);
                uri = s.Substring(q + 1).Trim();
            }
            if (uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
                uri = uri.Substring(uri.IndexOf(':') + 1);
            int cut = uri.IndexOfAny(new[] { ';', '?', '>' });
            if (cut >= 0)
                uri = uri.Substring(0, cut);
            int at = uri.LastIndexOf('@');
            bool bare = at < 0 && uri.IndexOf('.') < 0 && uri.IndexOf(':') < 0;     // a bare number
            string user = at >= 0 ? uri.Substring(0, at) : bare ? uri : "";
            string hostport = at >= 0 ? uri.Substring(at + 1) : bare ? "" : uri;
            int colon = hostport.LastIndexOf(':');
            return new[] { name, user, colon >= 0 ? hostport.Substring(0, colon) : hostport, colon >= 0 ? hostport.Substring(colon + 1) : "" };
        }

        // 0 display name, 1 user, 2 host, 3 port ("" when none), 4 name <sip:user@host>
        public static string GetSIPAddressInfo(int type, string addr)
        {
            string[] a = SplitAddr(addr);
            if (type == 4)
                return (a[0] + " <sip:" + a[1] + (a[1].Length > 0 && a[2].Length > 0 ? "@" : "") + a[2] + ">").Trim();
            return type >= 0 && type <= 3 ? a[type] : "";
        }

        public static string MakeSIPAddrByContactInfo(string contact)
        {
            string s = (contact ?? "").Trim().TrimStart('<').TrimEnd('>');
            bool sip = s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase);
            return "<" + (sip ? "" : "sip:") + s + ">";
        }

        // RFC 1918 ranges and loopback
        public static bool IsInPrivateIPAddressRange(string ip)
        {
            IPAddress a;
            if (!IPAddress.TryParse(ip ?? "", out a))
                return false;
            byte[] b = a.GetAddressBytes();
            return IPAddress.IsLoopback(a) || (a.AddressFamily == AddressFamily.InterNetwork
                && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)));
        }

        public static int GTAPI_AMULAW2PCM(string src, string dst) => GTWav.ToPCM(src, dst);
        public GTAPIChan GetChannel(int ch) => _chans[ch];
        public int GetChannelCount() => _chans.Length;
        public string GetLicTo() => "";
        public int GetChanAudioCodec(int ch) => _chans[ch]._codec;
        public void SetChanAudioCodec(int ch, int codec) => _chans[ch]._codec = codec;
        public object GetUserObj(int idx) => _userObj.TryGetValue(idx, out object o) ? o : null;
        public object GetChanUserObj(int ch, int idx) => ch >= 0 && ch < _chans.Length && _chans[ch]._userObj.TryGetValue(idx, out object o) ? o : null;

        public bool SetUserObj(int idx, object obj)
        {
            _userObj[idx] = obj;
            return true;
        }

        public bool SetChanUserObj(int ch, int idx, object obj)
        {
            if (ch < 0 || ch >= _chans.Length)
                return false;
            _chans[ch]._userObj[idx] = obj;
            return true;
        }

        public int GetChanLastMsgCode(int ch) => _chans[ch]._lastCode;
        public int GetChanCallCredit(int ch) => _chans[ch]._credit;
        public string GetChanCallID(int ch) => _chans[ch]._callID;
        public string GetMappedPublicSIPIPAddress() => "127.0.0.1";
        public int GetMappedPublicSIPIPPort() => SIPPort;
        public string GetPAssertedIdentity(int ch) => _chans[ch]._pai;
        public void SetPAssertedIdentity(int ch, string pai) => _chans[ch]._pai = pai ?? "";

        // Presence and message waiting: kept here, there is no SIP NOTIFY to send them with
        public void ProxyUpdateUserState(int pid, string user, string direction, string state) => _proxyUsers[user + "|state"] = direction + " " + state;
        public void ProxySetUserMsg(int pid, string user, bool waiting, string account, int newCount, int oldCount, int newUrgent, int oldUrgent)
            => _proxyUsers[user + "|msg"] = (waiting ? "yes " : "no ") + account + " " + newCount + "/" + oldCount + " (" + newUrgent + "/" + oldUrgent + ")";

        private static string Num(string addr) => GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_USER, addr);
        private static bool IsUp(GTAPIChan c) => c.ch_status == CH_S_CONNECTED || c.ch_status == CH_S_HELD_LOCAL || c.ch_status == CH_S_HELD_REMOTE;

        // The number of the party on a channel: its phone, else the far end of the call
        private static string RemoteNum(GTAPIChan c) => c._phone != null ? c._phone._user : Num(c.originate ? c.callee_num : c.caller_num);

        private void NewCall(GTAPIChan c, GTAPI_CHANNEL_STATE state, bool originate, string caller, string callee, int credit)
        {
            c.ch_status = state;
            c.originate = originate;
            c.caller_num = caller ?? "";
            c.callee_num = callee ?? "";
            c.call_start_time = DateTime.Now;
            c._lastCode = 0;
            c._credit = credit;
            c._callID = Guid.NewGuid().ToString("N") + "@127.0.0.1";
        }

        private void Connect(GTAPIChan c, string peerNum)
        {
            c.ch_status = CH_S_CONNECTED;
            c._lastCode = 200;
            c._phone?.Write("CONNECTED " + peerNum);
            QueueEvent(() => On_RecvConnected(c.index));
            if (c._vad)
                QueueEvent(() => On_DetectHumanVoiceDone(c.index, 1));
            c._vad = false;
        }

        // The call on c ends: its media stops, a recording is finished, bridges to it are undone;
        // the channel is disconnecting (not free to take) until its idle event is handed out
        private void GoIdle(GTAPIChan c, int code, string desc)
        {
            int i = c.index;
            c.ch_status = CH_S_DISCONNECTING;
            if (c._phone != null && c._phone._ch == i)
                c._phone._ch = -1;
            c._phone = null;
            if (code >= 300)
                c._lastCode = code;
            c._playGen++;
            c._audioGen++;
            c._mohGen++;
            c._vad = false;
            Off(c._playDigits);
            Off(c._dtmf);
            c._playDigits = null;
            if (c._rec != null)
                EndRecord(c, 5);
            foreach (int j in c._links)
                if (j != i)
                    _chans[j]._links.Remove(i);
            c._links.Clear();
            c._halfTo = -1;
            QueueEvent(() =>
            {
                Locked(() => c.ch_status = c.ch_status == CH_S_DISCONNECTING ? CH_S_IDLE : c.ch_status);
                On_RecvIdle(i, code, desc);
            });
        }

        // Calls `to` on the channel (low 16 bits of ch; the flags above are ignored). The
        // registered phone at reqUri (or `to`) rings; any other address never answers.
        public void Send_Make(int ch, string to, string from, string reqUri = "", string proxy = "", string authName = "", string authPass = "", string destIP = "", ushort destPort = 0)
        {
            lock (_lk)
            {
                GTAPIChan c = _chans[ch & 0xFFFF];
                int i = c.index;
                if (c.ch_status != CH_S_IDLE && c.ch_status != CH_S_RESERVED)
                    return;
                NewCall(c, CH_S_DIALING, true, from, to, 0);
                QueueEvent(() => On_RecvDialing(i, from, to));
                GTAPIPhone p = FindPhone(string.IsNullOrEmpty(reqUri) ? to : reqUri);
                if (p != null && p.Busy)
                    GoIdle(c, 486, "Busy Here");
                else if (p != null)
                {
                    c._phone = p;
                    p._ch = i;
                    p.Write("RING " + Num(from));
                    QueueEvent(() => On_RecvRinging(i));
                }
            }
        }

        public void Send_Answer(int ch)
        {
            lock (_lk)
                if (_chans[ch].ch_status == CH_S_OFFERING)
                    Connect(_chans[ch], Num(_chans[ch].callee_num));
        }

        public void Send_HangUp(int ch, int code, string desc)
        {
            lock (_lk)
            {
                if (_chans[ch].ch_status == CH_S_IDLE || _chans[ch].ch_status == CH_S_DISCONNECTING)
                    return;
                _chans[ch]._phone?.Write("BYE");
                GoIdle(_chans[ch], code, desc ?? "");
            }
        }

        // Ringing is heard by the caller only: no line, no state change
        public void Send_Ring(int ch) { }
        public void Send_SessionProgress(int ch, string file) => Locked(() => _chans[ch]._phone?.Write("PLAY " + file));

        public void Send_Hold(int ch)
        {
            lock (_lk)
            {
                GTAPIChan c = _chans[ch];
                if (c.ch_status == CH_S_CONNECTED || c.ch_status == CH_S_HELD_LOCAL)
                {
                    c.ch_status = c.ch_status == CH_S_CONNECTED ? CH_S_HELD_LOCAL : CH_S_CONNECTED;
                    int held = c.ch_status == CH_S_HELD_LOCAL ? 1 : 0;
                    c._phone?.Write(held == 1 ? "HELD" : "RESUMED");
                    QueueEvent(() => On_RecvHolding(ch, held));    // the hold is confirmed as a SIP stack does
                }
            }
        }

        // Refers the remote phone to `to`: it leaves this channel and calls `to` itself
        public void Send_Transfer(int ch, string to)
        {
            lock (_lk)
            {
                GTAPIChan c = _chans[ch];
                GTAPIPhone p = c._phone;
                if (c.ch_status == CH_S_IDLE || c.ch_status == CH_S_DISCONNECTING)
                    return;
                p?.Write("BYE");
                GoIdle(c, 0, "Transferred to " + to);
                if (p != null)
                    PhoneCall(p, Num(to));
            }
        }

        // An attended transfer (REFER with Replaces): the remote phone of ch takes the place of
        // the PBX in the call on ch2, so both channels end and the two phones talk directly
        public void Send_TransferEx(int ch, string to, int ch2)
        {
            lock (_lk)
            {
                GTAPIPhone p = _chans[ch]._phone, t = _chans[ch2]._phone;
                if (p == null || t == null || !IsUp(_chans[ch]) || !IsUp(_chans[ch2]))
                {
                    Send_Transfer(ch, to);
                    return;
                }
                GoIdle(_chans[ch], 0, "Transferred to " + to);
                GoIdle(_chans[ch2], 0, "Replaced");
                p._peer = t;
                t._peer = p;
                p.Write("CONNECTED " + t._user);
                t.Write("CONNECTED " + p._user);
            }
        }
        public void Send_RTPDuplexConnect(int ch1, int ch2) => Send_DuplexConnect(ch1, ch2);
        public void Send_ProxyConnect(int ch1, int ch2) => Send_DuplexConnect(ch1, ch2);

        // A media bridge: each phone is told who it now talks to; the bridged media takes the
        // place of a music on hold that played on either channel
        public void Send_DuplexConnect(int ch1, int ch2)
        {
            lock (_lk)
            {
                GTAPIChan a = _chans[ch1], b = _chans[ch2];
                a._mohGen++;
                b._mohGen++;
                if (!a._links.Contains(ch2))
                    a._links.Add(ch2);
                if (!b._links.Contains(ch1))
                    b._links.Add(ch1);
                // a phone still ringing or calling hears no connection until its call is answered
                if (IsUp(a))
                    a._phone?.Write("CONNECTED " + RemoteNum(b));
                if (IsUp(b))
                    b._phone?.Write("CONNECTED " + RemoteNum(a));
            }
        }

        public void Send_DuplexDisconnect(int ch1, int ch2)
        {
            lock (_lk)
            {
                _chans[ch1]._links.Remove(ch2);
                _chans[ch2]._links.Remove(ch1);
            }
        }

        // One-way media from ch1 to ch2 (an echo when they are the same channel)
        public void Send_HalfConnect(int ch1, int ch2) => Locked(() => _chans[ch1]._halfTo = ch2);

        // Phones send no audio: no tone is ever heard or detected
        public void Send_AddTone(int ch, int freq, int ms) { }
        public void Send_StartToneDetection(int ch) { }

        // Every phone is a person: a voice is detected as soon as the call is connected
        public void Send_EnableVAD(int ch)
        {
            lock (_lk)
            {
                if (IsUp(_chans[ch]))
                    QueueEvent(() => On_DetectHumanVoiceDone(ch, 1));
                else
                    _chans[ch]._vad = true;
            }
        }

        public void Send_DisableVAD(int ch) => Locked(() => _chans[ch]._vad = false);
        public void Send_MessageText(int ch, string from, string to, string text) => Locked(() => FindPhone(to)?.Write("MESSAGE " + Num(from) + " " + text));

        private int _accSeq;

        // Registers a SIP account with its registrar, which is this stand-in: an account that
        // names a user and a domain server is taken (status 1), any other is refused (0). The
        // answer comes as On_RecvRegStatus(user_id, status, regtime); returns the account's handle.
        public IntPtr Send_Register(int user_id, string user, string domain, string proxy, string authName, string authPass, int expSec)
        {
            int status = string.IsNullOrEmpty(user) || string.IsNullOrEmpty(domain) ? 0 : 1;
            QueueEvent(() => On_RecvRegStatus(user_id, status, status == 1 ? expSec : 0));
            return new IntPtr(Interlocked.Increment(ref _accSeq));
        }

        public void StartTimer(int ch, uint ms)
        {
            lock (_lk)
            {
                int g = ++_chans[ch]._timerGen;
                After(ms, () => QueueEvent(() => { if (_chans[ch]._timerGen == g) On_Timer(ch); }));
            }
        }

        public void StopTimer(int ch) => Locked(() => _chans[ch]._timerGen++);
        public virtual void On_DetectHumanVoiceDone(int ch, int result) { }
        public virtual string On_ProxyNewCallSession(uint pid, uint sid, IntPtr msg, string authid, string fromid, string toid, string suri, string via, string saddr, ushort nport, bool bCredit) { return "channel"; }
        public virtual void On_ProxyUserRegistered(uint pid, string username, ulong tnow, uint exp_sec, string org_contact, string mapped_contact, string szUAName, int UANatType, string from_id, string to_id, string src_ip, ushort src_port) { }
        public virtual void On_RecvAudioPlayDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvAudioRecordDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConfAudioPlayDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConfAudioRecordDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConnected(int ch) { }
        public virtual void On_RecvDTMFDone(int ch, int doneReason, string dtmfBuf) { }
        public virtual void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks) { }
        public virtual void On_RecvDialing(int ch, string sCaller, string sCallee) { }
        public virtual void On_RecvError(int ch, int errCode) { }
        public virtual void On_RecvHolding(int ch, int hold_on) { }
        public virtual void On_RecvIdle(int ch, int code, string desc) { }
        public virtual void On_RecvMessageTextDelivered(int ch, int msg_code, string msg_txt) { }
        public virtual void On_RecvMessageText(int ch, string sFrom, string sTo, string sDestAddr, string sViaAddr, string sContent) { }
        public virtual void On_RecvNoAudio(int ch, int reserved) { }
        public virtual void On_RecvOffered(int ch, string sCaller, string sCallee, string sDestAddr, string sViaAddr, string sFromIP, ushort nFromPort) { }
        public virtual void On_RecvRTPPacket(int ch, int fmt, IntPtr buf, int buflen, ushort seq, uint timestamp, IntPtr pSysTime) { }
        public virtual void On_RecvRegStatus(int user_id, int status, int regtime) { }
        public virtual void On_RecvRinging(int ch) { }
        public virtual void On_RecvSessionProgress(int ch) { }
        public virtual void On_RecvToneDetected(int ch, int freq) { }
        public virtual void On_RecvTransfering(int ch, string sAddr, string sReplaceCallID, string sReplaceFromTag, string sReplaceToTag) { }
        public virtual void On_SentRTPPacket(int ch, int fmt, IntPtr buf, int buflen, ushort seq, uint timestamp, IntPtr pSysTime) { }
        public virtual void On_Timer(int ch) { }
    }
}
