using System;
using System.Collections.Generic;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Plugins of the call-event types, run by the engine through SIPPBXPluginHost.
    /// </summary>
    public class PluginFlowTests : AnswerFlowHarness
    {
        private class TestPlugin : ISIPPBXPluginClient
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public ISIPPBXPluginHost Host { get; set; }
            public Action<ISIPPBXPluginHost> Run;
            public readonly List<string> Seen = new List<string>();

            /// <summary>
            /// A shallow copy shares Seen and Run, so whichever copy the engine runs, the test sees
            /// its calls.
            /// </summary>
            public object Clone() { return MemberwiseClone(); }

            public void Start()
            {
                // The list is shared by every copy, so adds from different copies are kept apart.
                lock (Seen)
                    Seen.Add(Host.Channel.caller_num);
                Run?.Invoke(Host);
            }

            public void Done() { }
        }

        private TestPlugin Add(string type, Action<ISIPPBXPluginHost> run = null)
        {
            TestPlugin p = new TestPlugin { Name = type, Type = type, Run = run };
            pbx.plugins.Add(p);
            return p;
        }

        [Fact]
        public void GatewayPluginRoutesTheOfferedCall()
        {
            Exten("101");
            bool? reached = null;
            // 777 matches no plan or extension; the plugin alone routes the call to 101.
            Add("Gateway", h => { reached = h.ToExtension("101"); h.HangUp(); });
            Phone caller = Register("900");
            Phone p101 = Register("101");
            caller.Send("CALL 777");
            Expect(p101, "RING 900");
            Answer(p101);
            p101.Send("HANGUP");
            Expect(caller, "BYE");
            // reached is set on the plugin's side, so the test waits for it instead of reading it
            // at once.
            Pump(() => reached != null);
            Assert.True(reached);
        }

        [Fact]
        public void CallConnectedPluginTakesTheAnsweredCall()
        {
            Add("CallConnected", h => { h.PlayAudio(pbx.please_enter_password_dir, 0, "", 0); h.HangUp(); });
            Plan("echo", "600", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ECHO_TEST, "");
            Phone caller = Register("900");
            caller.Send("CALL 600");
            Expect(caller, "Please-enter-password.wav");
            Expect(caller, "BYE");
        }

        [Fact]
        public void CallOfferedAndCallIdlePluginsSeeTheCall()
        {
            Exten("101");
            TestPlugin offered = Add("CallOffered");
            TestPlugin idle = Add("CallIdle");
            Phone caller = Register("900");
            Phone p101 = Register("101");
            caller.Send("CALL 101");
            Expect(p101, "RING");
            // Offered once, for the incoming call from 900.
            Assert.Contains("900", Assert.Single(offered.Seen));
            caller.Send("HANGUP");
            Expect(p101, "BYE");
            // CallIdle runs twice for this one call.
            Pump(() => idle.Seen.Count == 2);
        }
    }
}
