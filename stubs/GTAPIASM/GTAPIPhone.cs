// Stand-in for the GTAPIASM SIP/RTP telephony SDK: the phones. Instead of SIP user agents, a
// phone is a TCP connection to 127.0.0.1:<SIP port> speaking text lines, one command a line:
//   in:  REGISTER <user>, CALL <number>, DTMF <digits>, ANSWER, HOLD (puts on hold or takes off), HANGUP
//   out: OK, RING <caller>, CONNECTED <peer>, PLAY <file>, AUDIO <frames>, MESSAGE <from> <text>, HELD,
//        RESUMED, BYE
// A phone registered as 101 from local port P has the contact <sip:101@127.0.0.1:P>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static GTAPIASM.GTAPI_CHANNEL_STATE;

namespace GTAPIASM
{
    internal class GTAPIPhone
    {
        internal TcpClient _tcp;
        internal int _id, _port, _ch = -1, _seq;    // _ch: the channel of its call, -1 none
        internal string _user = "";
        internal GTAPIPhone _peer;                  // the other phone of a call proxied to it
        internal bool _ringing, _calling;

        internal GTAPIPhone(TcpClient tcp)
        {
            _tcp = tcp;
            _port = ((IPEndPoint)tcp.Client.RemoteEndPoint).Port;
        }

        internal string Contact => "<sip:" + _user + "@127.0.0.1:" + _port + ">";
        internal bool Busy => _ch >= 0 || _peer != null || _calling;
        internal void Close() => _tcp.Close();

        internal void Write(string line)
        {
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            try
            {
                _tcp.GetStream().Write(b, 0, b.Length);
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
        }
    }

    public partial class GTAPIEnv
    {
        private TcpListener _listener;
        private readonly List<GTAPIPhone> _phones = new List<GTAPIPhone>();
        private int _phoneSeq;
        private uint _sessionSeq;

        private void AcceptLoop()
        {
            while (true)
            {
                GTAPIPhone p;
                try
                {
                    p = new GTAPIPhone(_listener.AcceptTcpClient());
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;     // Release stopped the listener
                }
                lock (_lk)
                {
                    p._id = ++_phoneSeq;
                    _phones.Add(p);
                }
                new Thread(() => ReadLoop(p)) { IsBackground = true, Name = "GTAPI phone " + p._port }.Start();
            }
        }

        private void ReadLoop(GTAPIPhone p)
        {
            try
            {
                StreamReader r = new StreamReader(p._tcp.GetStream(), Encoding.UTF8);
                for (string line = r.ReadLine(); line != null; line = r.ReadLine())
                    OnPhoneLine(p, line.Trim());
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            lock (_lk)
            {
                // The connection is gone: its call ends and its registration expires
                _phones.Remove(p);
                if (_running)
                    PhoneHangup(p);
                if (_running && p._user.Length > 0)
                    Register(p, 0);
            }
            p.Close();
        }

        private void OnPhoneLine(GTAPIPhone p, string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant(), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_STATE, "GTAPI phone " + p._port + ": " + line);
            lock (_lk)
            {
                if (cmd == "REGISTER" && arg.Length > 0)
                {
                    if (p._user.Length > 0 && p._user != arg)
                        Register(p, 0);
                    p._user = arg;
                    p.Write("OK");
                    Register(p, 3600);
                }
                else if (cmd == "CALL" && (p._user.Length == 0 || arg.Length == 0))
                    p.Write("BYE");         // only a registered phone calls
                else if (cmd == "CALL" && !p.Busy)
                    PhoneCall(p, arg);
                else if (cmd == "DTMF")
                    PhoneDigits(p, arg);
                else if (cmd == "ANSWER")
                    PhoneAnswer(p);
                else if (cmd == "HANGUP")
                    PhoneHangup(p);
                else if (cmd == "HOLD" && p._ch >= 0 && IsUp(_chans[p._ch]))
                {
                    // A re-INVITE from the phone: the call is held by the far end, or taken off hold
                    GTAPIChan c = _chans[p._ch];
                    c.ch_status = c.ch_status == CH_S_HELD_REMOTE ? CH_S_CONNECTED : CH_S_HELD_REMOTE;
                    int held = c.ch_status == CH_S_HELD_REMOTE ? 1 : 0;
                    QueueEvent(() => On_RecvHolding(c.index, held));
                }
            }
        }

        private void Register(GTAPIPhone p, uint exp)
        {
            string user = p._user, contact = p.Contact, aor = "<sip:" + p._user + "@127.0.0.1:" + SIPPort + ">";
            uint pid = (uint)p._id;
            ushort port = (ushort)p._port;
            ulong now = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            QueueEvent(() => On_ProxyUserRegistered(pid, user, now, exp, contact, "", "phone", 0, "\"" + user + "\" " + aor, aor, "127.0.0.1", port));
        }

        // The registered phone at addr: same user, host and port first, else the same user
        private GTAPIPhone FindPhone(string addr)
        {
            string[] a = SplitAddr(addr);
            GTAPIPhone exact = _phones.Find(p => p._user == a[1] && a[2] == "127.0.0.1" && a[3] == p._port.ToString());
            return a[1].Length == 0 ? null : exact ?? _phones.Find(p => p._user == a[1]);
        }

        // CALL: the proxy is asked first (on the pump thread); then the call takes a free channel
        // or goes straight to the phone the proxy named
        private void PhoneCall(GTAPIPhone p, string num)
        {
            int seq = ++p._seq;
            uint pid = (uint)p._id, sid = ++_sessionSeq;
            ushort port = (ushort)p._port;
            string user = p._user, caller = "\"" + p._user + "\" " + p.Contact;
            string uri = "sip:" + num + "@127.0.0.1:" + SIPPort, callee = "<" + uri + ">", via = "127.0.0.1:" + p._port;
            p._calling = true;
            QueueEvent(() =>
            {
                string r = On_ProxyNewCallSession(pid, sid, IntPtr.Zero, user, caller, callee, uri, via, "127.0.0.1", port, true);
                lock (_lk)
                {
                    if (p._seq != seq || !_phones.Contains(p))
                        return;             // hung up meanwhile
                    p._calling = false;
                    GTAPIChan c = r == "channel" ? Array.Find(_chans, x => x.ch_status == CH_S_IDLE) : null;
                    GTAPIPhone t = r == "channel" || r == "unauthorized" || r == "rejected" ? null : FindPhone(r);
                    if (c != null)
                    {
                        int i = c.index;
                        NewCall(c, CH_S_OFFERING, false, caller, callee, 1);
                        c._phone = p;
                        p._ch = i;
                        QueueEvent(() => On_RecvOffered(i, caller, callee, uri, via, "127.0.0.1", port));
                    }
                    else if (t != null && t != p && !t.Busy)
                    {
                        p._peer = t;
                        t._peer = p;
                        t._ringing = true;
                        t.Write("RING " + p._user);
                    }
                    else
                        p.Write("BYE");     // refused, no free channel, or nobody to proxy to
                }
            });
        }

        private void PhoneAnswer(GTAPIPhone p)
        {
            if (p._ch >= 0 && _chans[p._ch].ch_status == CH_S_DIALING)
                Connect(_chans[p._ch], Num(_chans[p._ch].caller_num));
            else if (p._peer != null && p._ringing)
            {
                p._ringing = false;
                p.Write("CONNECTED " + p._peer._user);
                p._peer.Write("CONNECTED " + p._user);
            }
        }

        private void PhoneHangup(GTAPIPhone p)
        {
            p._seq++;
            p._calling = false;
            if (p._ch >= 0)
            {
                GTAPI_CHANNEL_STATE s = _chans[p._ch].ch_status;
                GoIdle(_chans[p._ch], s == CH_S_DIALING ? 486 : s == CH_S_OFFERING ? 487 : 0, "HangupParty:" + p.Contact);
            }
            else if (p._peer != null)
            {
                p._peer.Write("BYE");
                p._peer._peer = null;
                p._peer._ringing = p._ringing = false;
                p._peer = null;
            }
        }

        // Digits on a connected call: each is a key-up and feeds the collections that wait
        private void PhoneDigits(GTAPIPhone p, string digits)
        {
            GTAPIChan c = p._ch >= 0 ? _chans[p._ch] : null;
            if (c == null || !IsUp(c))
                return;
            foreach (char d in digits)
            {
                uint ticks = (uint)Environment.TickCount;
                QueueEvent(() => On_RecvDTMFKeyUp(c.index, (byte)d, ticks));
                c._tones.Enqueue(d);
                Digit(c._dtmf, d);
                if (c._playDigits != null)
                    c._audioGen++;          // a digit stops the prompt
                Digit(c._playDigits, d);
                if (c._rec != null)
                    Digit(c._rec.digits, d);
            }
        }
    }
}
