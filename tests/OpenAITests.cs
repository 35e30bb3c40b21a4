using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using OpenAIServer;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    // A call on channel 0 reaches the AI node "bot" (dial plan "ai"); the realtime stand-in server
    // answers at the address of pbx_sys_set.sOpenAIUrl. The test plays the telephony layer's part
    // in the media: it hands GTSIPPBXEnv 20 ms RTP frames (16-bit, 8 kHz) as On_RecvRTPPacket
    // and On_SentRTPPacket.
    public class OpenAITests : IDisposable
    {
        private readonly RealtimeServer server = new RealtimeServer();
        private readonly GTSIPPBXEnv env = new GTSIPPBXEnv();
        private readonly SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
        private readonly SIPPBXChan chan = new SIPPBXChan(0);
        private const string Bye = "HangupParty:<sip:101@127.0.0.1:5000>";
        private readonly SIPPBXDialPlan aiPlan = new SIPPBXDialPlan { planName = "ai", CallPlan = SIPPBXDialPlan.DIALPLAN_CALL_PLAN.OPENAI_NODE, DestAddress = "bot" };

        public OpenAITests()
        {
            server.Start(0);
            env.Initialize(1, 0, "", 0);
            env.pbx = pbx;
            env.pbxMain = new SIPPBXMain();
            pbx.chan_list = new SIPPBXChan[] { chan };
            pbx.pbx_sys_set.useOpenAI = 1;
            pbx.pbx_sys_set.sOpenAIUrl = "ws://127.0.0.1:" + server.Port + "/v1/realtime";
            pbx.openai_nodes.Add(new SIPPBXOpenAINode { NodeName = "bot", APIKey = "key" });
            pbx.sip_dialplan.Add(aiPlan);
            chan.dp = aiPlan;
        }

        public void Dispose()
        {
            if (chan.openAI != null)
                env.On_RecvIdle(0, 0, Bye);
            server.Stop();
            env.Release();
        }

        private delegate void RtpHandler(int ch, int fmt, IntPtr buf, int buflen, ushort seq, uint timestamp, IntPtr pSysTime);

        private static void Rtp(RtpHandler handler, byte[] frame)
        {
            GCHandle h = GCHandle.Alloc(frame, GCHandleType.Pinned);
            handler(0, 0, h.AddrOfPinnedObject(), frame.Length, 0, 0, IntPtr.Zero);
            h.Free();
        }

        [Fact]
        public void CallToAINodeHearsTheServiceReply()
        {
            byte[] tone = new byte[320];
            for (int i = 0; i < 160; i++)
                BitConverter.GetBytes((short)(8000 * Math.Sin(i * Math.PI / 10))).CopyTo(tone, i * 2);

            env.DoDialPlan(0, chan, null, null);
            OpenAIRealtimeAccess ai = chan.openAI;
            Assert.NotNull(ai);
            // session.updated comes only as the answer to the session.update sent
            Stopwatch sw = Stopwatch.StartNew();
            while (!ai.isSessionUpdated && sw.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            Assert.True(ai.isSessionUpdated);

            // half a second of speech, then the silence that ends the caller's turn
            for (int i = 0; i < 65; i++)
                Rtp(env.On_RecvRTPPacket, i < 25 ? tone : new byte[320]);
            // the reply (the caller's own audio) goes out in the channel's outgoing packets
            List<byte[]> played = new List<byte[]>();
            while (played.Count < 25 && sw.ElapsedMilliseconds < 15000)
            {
                byte[] frame = new byte[320];
                Rtp(env.On_SentRTPPacket, frame);
                if (Array.Exists(frame, b => b != 0))
                    played.Add(frame);
                else
                    Thread.Sleep(20);
            }
            Assert.Equal(25, played.Count);
            Assert.All(played, f => Assert.Equal(tone, f));

            // the hang-up frees the session and ends its connection
            env.On_RecvIdle(0, 0, Bye);
            Assert.Null(chan.openAI);
            Assert.True(ai.client?.State != WebSocketState.Open);
        }

        [Fact]
        public void IVRMenuRoutesToAINode()
        {
            pbx.sip_ivrs.Add(new SIPPBXIVR { name = "menu", action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_DIALPLAN, transfer_to = "ai" });
            chan.dp = new SIPPBXDialPlan { planName = "attendant", DestAddress = "menu" };

            env.DoDialPlan(0, chan, null, null);
            Assert.Same(aiPlan, chan.dp);
            Assert.NotNull(chan.openAI);
        }

        // No session (the service refuses a missing key, or is down): the call goes on without
        // the AI and nothing is queued for it.
        [Theory]
        [InlineData("", true)]
        [InlineData("key", false)]
        public void NoSessionWithoutKeyOrService(string key, bool serverUp)
        {
            pbx.openai_nodes[0].APIKey = key;
            if (!serverUp)
                server.Stop();
            env.DoDialPlan(0, chan, null, null);
            Assert.Null(chan.openAI);
        }
    }
}
