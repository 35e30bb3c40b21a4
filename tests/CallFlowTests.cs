using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// The call flows of the engine's steps and compounds, on the telephony stand-in.
    /// </summary>
    public class CallFlowTests : CallFlowHarness
    {
        /// <summary>
        /// A hunt group reached by calling 500.
        /// </summary>
        private SIPPBXACDHuntGroup Acd(string name, int agentType, params string[] agents)
        {
            SIPPBXACDHuntGroup acd = new SIPPBXACDHuntGroup { hgName = name, agentType = agentType };
            acd.agents.AddRange(agents);
            pbx.sip_huntgroups.Add(acd);
            // Every group answers 500, so one test holds one group.
            Plan(name, "500", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ACD_QUEUE, name);
            return acd;
        }

        [Fact]
        public void AcdCallReachesLoggedInAgentAndIsBridged()
        {
            SIPPBXExten e201 = Exten("201");
            SIPPBXAgent agent = new SIPPBXAgent { Code = "7" };
            pbx.sip_agents.Add(agent);
            SIPPBXACDHuntGroup acd = Acd("Sales1", 1, "7");
            Phone a = Register("201");
            // Logged in directly, not by phone; AgentLoginsAndOutByPhone covers the key sequence.
            Assert.True(pbx.AgentLogin(agent, e201, env, "", "", "", null));
            Phone caller = Register("900");

            caller.Send("CALL 500");
            Expect(a, "RING");
            a.Send("ANSWER");
            Expect(caller, "CONNECTED 201");
            caller.Send("HANGUP");
            Expect(a, "BYE");
            Pump(() => pbx.acd_cdr_queue.Count > 0);
            ACD_CDR cdr = (ACD_CDR)pbx.acd_cdr_queue.Dequeue();
            Assert.Equal(new[] { "Sales1", "201", "7" }, new[] { cdr.acd_name, cdr.acd_to_exten, cdr.acd_to_agent });
            // 2 for a call bridged to an agent, while CallerHangingUpLeavesTheQueue sees 1 for a
            // call that never reached one.
            Assert.Equal(2, cdr.connected);
            Assert.Empty(acd.calls);
        }

        [Theory]
        [InlineData((int)ACD_HUNT_TYPE.ACD_HG_HUNT_ALL, false, "201")]   // linear: the first free one in the list
        [InlineData((int)ACD_HUNT_TYPE.ACD_HG_HUNT_ALL, true, "202")]    // a paused agent is passed over
        [InlineData((int)ACD_HUNT_TYPE.ACD_HG_CIRCULAR, false, "202")]   // circle: the next one after circularCursor
        [InlineData((int)ACD_HUNT_TYPE.ACD_HG_MOST_IDLE, false, "202")]   // most idle
        [InlineData((int)ACD_HUNT_TYPE.ACD_HG_MOST_SKILL, false, "202")]   // most skill
        public void AcdPicksAgentByDistributionMethod(int hgType, bool pause201, string rung)
        {
            SIPPBXExten e201 = Exten("201");
            SIPPBXExten e202 = Exten("202");
            e201.Agent = new SIPPBXAgent { Code = "1", SkillLevel = 1, Paused = pause201 };
            // Skill 5 against 1 makes the most-skill hunt ring 202.
            e202.Agent = new SIPPBXAgent { Code = "2", SkillLevel = 5 };
            SIPPBXACDHuntGroup acd = Acd("Q", 0, "201", "202");
            acd.hgType = hgType;
            // With the cursor at 1, the circular hunt is expected to ring 202.
            acd.circularCursor = 1;
            Phone p201 = Register("201");
            Phone p202 = Register("202");
            // 202 has been idle for five minutes and 201 has not, so the most-idle hunt rings 202.
            e202.IdleStartTime = DateTime.Now.AddMinutes(-5);

            Register("900").Send("CALL 500");
            Expect(rung == "201" ? p201 : p202, "RING");
            Assert.DoesNotContain(rung == "201" ? p202.Lines : p201.Lines, l => l.StartsWith("RING"));
        }

        [Fact]
        public void UnansweredAgentPassesTheCallToTheNext()
        {
            // A one-second ring, so 201's unanswered ring ends quickly and the call moves to 202.
            Exten("201").RingTimeoutSec = 1;
            Exten("202");
            Acd("Q", 0, "201", "202");
            Phone p201 = Register("201");
            Phone p202 = Register("202");

            Register("900").Send("CALL 500");
            Expect(p201, "RING");
            Expect(p201, "BYE");
            Expect(p202, "RING");
        }

        [Theory]
        [InlineData(false)]   // after waitTimeout seconds the call goes to the waitTimeoutTo plan
        [InlineData(true)]    // vmbDTMF takes it to the group's mailbox
        public void QueuedCallLeavesForTheMailbox(bool pressKey)
        {
            SIPPBXExten e101 = Exten("101");
            e101.vmb = new VoiceMailBox { vmbExten = e101 };
            SIPPBXACDHuntGroup acd = Acd("Q", 0, "201");
            if (pressKey)
            {
                acd.vmbDTMF = "0";
                acd.vmb = e101.vmb;
            }
            else
            {
                acd.waitTimeout = 1;
                acd.waitTimeoutTo = "vm";
                Plan("vm", "", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.VOICE_MAIL_BOX, "101");
            }
            Phone caller = Register("900");

            caller.Send("CALL 500");
            // Waits until the call is queued, so the key is pressed while the group holds it.
            Pump(() => acd.calls.Count == 1);
            if (pressKey)
                caller.Send("DTMF 0");
            // Both ways end in 101's mailbox, shown by blank1.wav, and leave the queue empty.
            Expect(caller, "blank1.wav");
            Assert.Empty(acd.calls);
        }

        [Fact]
        public void CallerHangingUpLeavesTheQueue()
        {
            SIPPBXACDHuntGroup acd = Acd("Q", 0, "201");
            Phone caller = Register("900");

            caller.Send("CALL 500");
            Pump(() => acd.calls.Count == 1);
            caller.Send("HANGUP");
            Pump(() => pbx.acd_cdr_queue.Count > 0);
            Assert.Empty(acd.calls);
            ACD_CDR cdr = (ACD_CDR)pbx.acd_cdr_queue.Dequeue();
            Assert.Equal(1, cdr.connected);
            // The caller left before any agent took the call, so no extension is recorded.
            Assert.Equal("", cdr.acd_to_exten);
        }

        [Fact]
        public void AgentLogsInAndOutByPhone()
        {
            SIPPBXExten e201 = Exten("201");
            SIPPBXAgent agent = new SIPPBXAgent { Code = "7", Password = "12" };
            pbx.sip_agents.Add(agent);
            Acd("Sales1", (int)ACD_AGENT_TYPE.ACD_AGENT_ONCALL);
            Phone p = Register("201");

            p.Send("CALL *71");
            Expect(p, "Please-enter-agent-code.wav");
            p.Send("DTMF 7");
            Expect(p, "Please-enter-agent-password.wav");
            p.Send("DTMF 12");
            Expect(p, "Please-enter-acd-group-name.wav");
            p.Send("DTMF 1");
            Expect(p, "login-ok.wav");
            Expect(p, "BYE");
            Assert.Same(e201, agent.AtExten);
            Assert.Equal(new[] { "Sales1" }, agent.LoggedInACD);

            p.Send("CALL *72");
            Expect(p, "Please-enter-agent-code.wav");
            p.Send("DTMF 7");
            Expect(p, "Please-enter-agent-password.wav");
            p.Send("DTMF 12");
            Expect(p, "Please-enter-acd-group-name-to-logout.wav");
            p.Send("DTMF #");
            Expect(p, "logout-ok.wav");
            Assert.Null(agent.AtExten);
            Assert.Null(e201.Agent);
            // One record for the login and one for the logout.
            Assert.Equal(2, pbx.agent_cdr_queue.Count);
        }

        [Fact]
        public void WrongAgentPasswordFailsTheLogin()
        {
            Exten("201");
            SIPPBXAgent agent = new SIPPBXAgent { Code = "7", Password = "12" };
            pbx.sip_agents.Add(agent);
            Phone p = Register("201");

            p.Send("CALL *71");
            Expect(p, "Please-enter-agent-code.wav");
            p.Send("DTMF 7");
            Expect(p, "Please-enter-agent-password.wav");
            p.Send("DTMF 13");
            Expect(p, "login-failed.wav");
            Expect(p, "BYE");
            Assert.Null(agent.AtExten);
        }

        [Theory]
        [InlineData("1", "logout-ok.wav")]    // "1" also starts "12": taken after the wait
        [InlineData("12", "login-ok.wav")]
        public void MenuPromptCollectsDigitsAndRoutes(string keys, string nextPrompt)
        {
            SIPPBXIVR main = new SIPPBXIVR { name = "main", action = (int)ACTION_FOR_IVR_MENU.IVR_INPUT_DTMFS, sound_file = pbx.please_enter_extension_number_dir };
            foreach (string k in new[] { "1", "12" })
            {
                SIPPBXIVR next = new SIPPBXIVR { name = k, action = (int)ACTION_FOR_IVR_MENU.IVR_END_OF_CALL };
                // Each key plays a different prompt, so the prompt heard tells which entry was
                // taken: "1" leads to logout-ok.wav and "12" to login-ok.wav.
                next.sound_file = k == "1" ? pbx.acd_agent_prompt5 : pbx.acd_agent_prompt3;
                main.dtmfs.Add(new SIPPBXDTMF { DTMFStr = k, IVRMenu = next });
            }
            pbx.sip_ivrs.Add(main);
            Plan("aa", "600", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.AUTO_ATTENDANT, "main");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(caller, "Please-enter-extension-number.wav");
            caller.Send("DTMF " + keys);
            Expect(caller, nextPrompt);
            Expect(caller, "BYE");
        }

        [Fact]
        public void ParkedCallIsPickedUpFromTheSlot()
        {
            Exten("101");
            Exten("102");
            Exten("103");
            SIPPBXParkingSlot ps = new SIPPBXParkingSlot { psName = "P", psDTMF = "701", playMOH = true };
            // Hold music comes from the moh folder beside the test binaries; the parked caller is
            // expected to hear hold-music.wav.
            ps.mohDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "moh");
            pbx.sip_parkingslots.Add(ps);
            Phone p101 = Register("101");
            Phone p102 = Register("102");
            Phone p103 = Register("103");

            p101.Send("CALL 102");
            Expect(p102, "RING");
            p102.Send("ANSWER");
            Expect(p101, "CONNECTED 102");
            // 102 keys the slot's code, which parks 101 and ends 102's leg.
            p102.Send("DTMF 701");
            Expect(p102, "BYE");
            Expect(p101, "hold-music.wav");
            Assert.NotNull(ps.pbxChan);

            p103.Send("CALL 701");
            // Dialing the slot's code joins 103 to the parked call and empties the slot.
            Expect(p101, "CONNECTED 103");
            Assert.Null(ps.pbxChan);
            p103.Send("HANGUP");
            Expect(p101, "BYE");
        }

        [Fact]
        public void MessageLeftByHangingUpIsSaved()
        {
            // A random mailbox name, so a folder left from another run cannot satisfy the file
            // count; the finally block removes it.
            string name = "4" + new Random().Next(1000, 9999).ToString();
            SIPPBXExten e = Exten(name);
            e.vmb = new VoiceMailBox { vmbExten = e };
            Phone caller = Register("900");
            string dir = Path.Combine(Application.StartupPath, "vmb", name);
            try
            {
                caller.Send("CALL " + name);
                Expect(caller, "ShortBeep.wav");
                caller.Send("HANGUP");
                Pump(() => Directory.Exists(dir) && Directory.GetFiles(dir, "*.wav", SearchOption.AllDirectories).Length == 1);
            }
            finally
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PinCodeCallDialsTheKeyedNumberOut()
        {
            // The pin code is dialed as the number and gives a dial tone for keying the outside
            // number.
            Exten("101").PinCode = "88";
            pbx.sip_acct.Add(new SIPAccount { UserName = "pbx", DomainServer = "127.0.0.1", RegWithProxyServer = false });
            SIPPBXDialPlan dp = Plan("out", "3??", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "");
            dp.CallDirection = SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND;
            Phone p101 = Register("101");
            Phone p300 = Register("300");

            p101.Send("CALL 88");
            Expect(p101, "dial-tone.wav");
            p101.Send("DTMF 300#");
            Expect(p300, "RING");
        }

        [Fact]
        public void TrunkConsultTransferReturnsWhenTheNumberHangsUp()
        {
            Exten("101");
            Phone trunk = Register("900");
            Phone p101 = Register("101");
            Phone p300 = Register("300");

            trunk.Send("CALL 101");
            Expect(p101, "RING");
            p101.Send("ANSWER");
            Expect(trunk, "CONNECTED 101");
            // The transfer keys, then 300 and # to end the number.
            p101.Send("DTMF *3300#");
            Expect(p300, "RING");
            p300.Send("ANSWER");
            Expect(p101, "CONNECTED 300");
            // The lines so far, including the first CONNECTED 101, are drained, so the next Expect
            // must see the trunk reconnected after 300 hangs up.
            while (trunk.Lines.TryTake(out string _)) { }
            p300.Send("HANGUP");
            Expect(trunk, "CONNECTED 101");
        }

        private class TestPlugin : ISIPPBXPluginClient
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public ISIPPBXPluginHost Host { get; set; }
            public string Digits;
            public string RecordFile;

            /// <summary>
            /// Returns this instance, so the values set during the call are read off plugin in the
            /// test.
            /// </summary>
            public object Clone() { return this; }

            public void Start()
            {
                Digits = Host.PlayAudio(((SIPPBXv3.SIPPBX)Host.PBXBase).please_enter_password_dir, 2, "#", 5000);
                // The recording must leave a file, which the test checks and then deletes.
                Host.RecordAudio(RecordFile, 0, "", 500);
                Host.HangUp();
            }

            public void Done() { }
        }

        [Fact]
        public void PluginPlaysCollectsRecordsAndHangsUp()
        {
            TestPlugin plugin = new TestPlugin { Name = "tp", Type = "IVRMenu", RecordFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav") };
            pbx.plugins.Add(plugin);
            Plan("plug", "800", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.PLUGIN_ROUTINE, "tp");
            Phone caller = Register("900");

            caller.Send("CALL 800");
            Expect(caller, "Please-enter-password.wav");
            caller.Send("DTMF 42");
            Expect(caller, "BYE");
            Assert.Equal("42", plugin.Digits);
            Assert.True(File.Exists(plugin.RecordFile));
            File.Delete(plugin.RecordFile);
        }
    }
}
