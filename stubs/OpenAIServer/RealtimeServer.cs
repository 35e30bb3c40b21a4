// STAND-IN for the hosted realtime speech service (a websocket "realtime" API) that
// SIPPBXv3.OpenAIRealtimeAccess connects to; the engine's setting pbx_sys_set.sOpenAIUrl points
// at it. It listens on 127.0.0.1:<port> (the first command-line argument) and speaks the
// websocket protocol (RFC 6455) itself, because Mono's HttpListener has no websockets.
// Each connection is one session: a request without "Authorization: Bearer <key>" is refused
// with 401; otherwise it sends session.created, answers session.update with session.updated and
// watches the appended caller audio (pcm16, 24 kHz) with a plain loudness test in place of the
// server's voice activity detection. When the caller has spoken and then kept silent for the
// session's silence_duration_ms, the turn is committed and answered with the caller's own audio
// as the reply's response.audio.delta events: an echo, with no speech model and no canned text.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace OpenAIServer
{
    public class RealtimeServer
    {
        // mean absolute sample value from which a 16-bit chunk counts as speech
        private const int SpeechLevel = 300;
        // pcm16 at 24 kHz: bytes per millisecond
        private const int BytesPerMs = 48;

        private TcpListener _listener;

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            RealtimeServer server = new RealtimeServer();
            server.Start(int.Parse(args[0]));
            Console.WriteLine("Realtime stand-in on ws://127.0.0.1:" + server.Port + "/v1/realtime (Ctrl+C ends it)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on loopback (port 0 picks a free one, see Port); each connection is served on
        /// its own thread.
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream ns = client.GetStream())
                {
                    string request = ReadHeaders(ns);
                    string auth = Header(request, "Authorization");
                    if (auth == null || !auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
                    {
                        WriteText(ns, "HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(
                        Header(request, "Sec-WebSocket-Key") + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    WriteText(ns, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                    new Session(ns).Run();
                }
            }
            catch (Exception)
            {
            }
        }

        private static string ReadHeaders(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        private static string Header(string request, string name)
        {
            foreach (string line in request.Split(new string[] { "\r\n" }, StringSplitOptions.None))
            {
                if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(name.Length + 1).Trim();
            }
            return null;
        }

        private static void WriteText(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        private static byte[] ReadN(Stream s, long n)
        {
            byte[] b = new byte[n];
            for (int got = 0, r; got < n; got += r)
            {
                r = s.Read(b, got, (int)n - got);
                if (r <= 0)
                    throw new EndOfStreamException();
            }
            return b;
        }

        /// <summary>
        /// Reads one message: continuation frames are joined, pings answered. Returns its opcode
        /// (1 text, 2 binary, 8 close).
        /// </summary>
        private static int ReadMessage(Stream s, out byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            int opcode = 0;
            while (true)
            {
                byte[] h = ReadN(s, 2);
                long len = h[1] & 0x7F;
                if (len >= 126)
                {
                    byte[] ext = ReadN(s, len == 126 ? 2 : 8);
                    len = 0;
                    foreach (byte b in ext)
                        len = (len << 8) | b;
                }
                byte[] mask = (h[1] & 0x80) != 0 ? ReadN(s, 4) : null;
                byte[] p = ReadN(s, len);
                for (int i = 0; mask != null && i < p.Length; i++)
                    p[i] ^= mask[i % 4];
                int op = h[0] & 0x0F;
                if (op == 9)
                {
                    WriteFrame(s, 10, p);
                    continue;
                }
                if (op == 10)
                    continue;
                if (op != 0)
                    opcode = op;
                ms.Write(p, 0, p.Length);
                if ((h[0] & 0x80) != 0)
                {
                    data = ms.ToArray();
                    return opcode;
                }
            }
        }

        private static void WriteFrame(Stream s, int opcode, byte[] p)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte((byte)(0x80 | opcode));
            if (p.Length < 126)
                ms.WriteByte((byte)p.Length);
            else if (p.Length < 65536)
            {
                ms.WriteByte(126);
                ms.WriteByte((byte)(p.Length >> 8));
                ms.WriteByte((byte)p.Length);
            }
            else
            {
                ms.WriteByte(127);
                for (int i = 7; i >= 0; i--)
                    ms.WriteByte((byte)((long)p.Length >> (8 * i)));
            }
            ms.Write(p, 0, p.Length);
            s.Write(ms.ToArray(), 0, (int)ms.Length);
        }

        /// <summary>
        /// One realtime session on one connection; events are read and answered in order.
        /// </summary>
        private class Session
        {
            private Stream _s;
            private int _ids;
            private JObject _session;
            // caller audio since the last commit, where the speech began (-1: none yet) and the
            // silence heard since
            private MemoryStream _input = new MemoryStream();
            private long _speechStart = -1;
            private int _silentMs;
            private byte[] _lastTurn = new byte[0];

            public Session(Stream s)
            {
                _s = s;
                _session = new JObject
                {
                    ["id"] = NewId("sess"),
                    ["object"] = "realtime.session",
                    ["modalities"] = new JArray("text", "audio"),
                    ["input_audio_format"] = "pcm16",
                    ["output_audio_format"] = "pcm16",
                    ["turn_detection"] = new JObject { ["type"] = "server_vad", ["prefix_padding_ms"] = 300, ["silence_duration_ms"] = 200 }
                };
            }

            private string NewId(string prefix)
            {
                return prefix + "_" + (++_ids).ToString();
            }

            private void Send(string type, JObject ev)
            {
                ev["type"] = type;
                ev["event_id"] = NewId("event");
                WriteFrame(_s, 1, Encoding.UTF8.GetBytes(ev.ToString(Newtonsoft.Json.Formatting.None)));
            }

            public void Run()
            {
                Send("session.created", new JObject { ["session"] = _session });
                while (true)
                {
                    byte[] data;
                    int opcode = ReadMessage(_s, out data);
                    if (opcode == 8)
                    {
                        WriteFrame(_s, 8, data);
                        return;
                    }
                    if (opcode != 1)
                        continue;
                    JObject ev;
                    try
                    {
                        ev = JObject.Parse(Encoding.UTF8.GetString(data));
                    }
                    catch (Newtonsoft.Json.JsonReaderException ex)
                    {
                        Send("error", new JObject { ["error"] = new JObject { ["type"] = "invalid_request_error", ["message"] = "Invalid JSON: " + ex.Message } });
                        continue;
                    }
                    Handle(ev);
                }
            }

            private void Handle(JObject ev)
            {
                string type = (string)ev["type"];
                switch (type)
                {
                    case "session.update":
                        _session.Merge(ev["session"], new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
                        Send("session.updated", new JObject { ["session"] = _session });
                        break;
                    case "input_audio_buffer.append":
                        Append(Convert.FromBase64String((string)ev["audio"]));
                        break;
                    case "input_audio_buffer.commit":
                        Commit(_input.Length);
                        break;
                    case "conversation.item.create":
                        JObject item = (JObject)ev["item"];
                        item["id"] = NewId("item");
                        Send("conversation.item.created", new JObject { ["item"] = item });
                        break;
                    case "response.create":
                        Respond();
                        break;
                    default:
                        Send("error", new JObject { ["error"] = new JObject { ["type"] = "invalid_request_error", ["message"] = "Unsupported event type: " + type } });
                        break;
                }
            }

            /// <summary>
            /// Server VAD: a loud chunk starts (or continues) speech; silence_duration_ms of quiet
            /// chunks after it ends the turn, which is committed and answered.
            /// </summary>
            private void Append(byte[] audio)
            {
                _input.Write(audio, 0, audio.Length);
                JObject vad = _session["turn_detection"] as JObject;
                if (vad == null)
                    return;
                long sum = 0;
                for (int i = 0; i + 1 < audio.Length; i += 2)
                    sum += Math.Abs((int)BitConverter.ToInt16(audio, i));
                bool loud = audio.Length >= 2 && sum / (audio.Length / 2) >= SpeechLevel;
                if (loud)
                {
                    if (_speechStart < 0)
                    {
                        _speechStart = Math.Max(0, _input.Length - audio.Length - (int)(vad["prefix_padding_ms"] ?? 300) * BytesPerMs);
                        Send("input_audio_buffer.speech_started", new JObject { ["audio_start_ms"] = _speechStart / BytesPerMs });
                    }
                    _silentMs = 0;
                }
                else if (_speechStart >= 0)
                {
                    _silentMs += audio.Length / BytesPerMs;
                    if (_silentMs >= (int)(vad["silence_duration_ms"] ?? 500))
                    {
                        long end = _input.Length - _silentMs * BytesPerMs;
                        Send("input_audio_buffer.speech_stopped", new JObject { ["audio_end_ms"] = end / BytesPerMs });
                        Commit(end);
                        Respond();
                    }
                }
            }

            /// <summary>
            /// The caller's speech (from its start, or the whole buffer) up to end becomes the
            /// last user turn; the input buffer is emptied.
            /// </summary>
            private void Commit(long end)
            {
                byte[] all = _input.ToArray();
                long start = Math.Max(0, _speechStart);
                _lastTurn = new byte[Math.Max(0, end - start)];
                Array.Copy(all, start, _lastTurn, 0, _lastTurn.Length);
                _input = new MemoryStream();
                _speechStart = -1;
                _silentMs = 0;
                string itemId = NewId("item");
                Send("input_audio_buffer.committed", new JObject { ["item_id"] = itemId });
                Send("conversation.item.created", new JObject { ["item"] = new JObject { ["id"] = itemId, ["type"] = "message", ["role"] = "user" } });
            }

            /// <summary>
            /// The reply speaks the last user turn back, in deltas of 100 ms.
            /// </summary>
            private void Respond()
            {
                string respId = NewId("resp");
                string itemId = NewId("item");
                Send("response.created", new JObject { ["response"] = new JObject { ["id"] = respId, ["status"] = "in_progress" } });
                for (int off = 0; off < _lastTurn.Length; off += 100 * BytesPerMs)
                {
                    string delta = Convert.ToBase64String(_lastTurn, off, Math.Min(100 * BytesPerMs, _lastTurn.Length - off));
                    Send("response.audio.delta", new JObject { ["response_id"] = respId, ["item_id"] = itemId, ["output_index"] = 0, ["content_index"] = 0, ["delta"] = delta });
                }
                Send("response.audio.done", new JObject { ["response_id"] = respId, ["item_id"] = itemId });
                Send("response.done", new JObject { ["response"] = new JObject { ["id"] = respId, ["status"] = "completed" } });
            }
        }
    }
}
