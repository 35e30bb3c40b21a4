using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Ring, paging, monitor and pickup groups and conference rooms, on the telephony stand-in.
    /// </summary>
    public class GroupFlowTests : CallFlowHarness, IDisposable
    {
        /// <summary>
        /// Set once the manager is started, so Dispose stops it only then.
        /// </summary>
        private bool managerUp;

        private SIPPBXRingGroup Ring(int ringType, bool answerFirst, params string[] members)
        {
            SIPPBXRingGroup rg = new SIPPBXRingGroup { gpName = "rg", ringType = ringType, bAnswerCallFirst = answerFirst };
            foreach (string m in members)
            {
                Exten(m);
                // One second per member keeps the one-by-one and no-answer cases short.
                rg.destList.Add(new SIPPBXDest { DestAddr = m, RingTimeout = 1 });
            }
            pbx.sip_ringgroups.Add(rg);
            Plan("rg", "600", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.RING_GROUP, "rg");
            return rg;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RingGroupRingsAllAndBridgesTheOneWhoAnswers(bool answerFirst)
        {
            Ring((int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL, answerFirst, "201", "202");
            Phone p201 = Register("201");
            Phone p202 = Register("202");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(p201, "RING");
            Expect(p202, "RING");
            p202.Send("ANSWER");
            Expect(caller, "CONNECTED 202");
            Expect(p201, "BYE");
        }

        [Fact]
        public void CallerHangingUpStopsTheRingGroup()
        {
            Ring((int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL, false, "201", "202");
            Phone p201 = Register("201");
            Phone p202 = Register("202");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(p201, "RING");
            Expect(p202, "RING");
            caller.Send("HANGUP");
            Expect(p201, "BYE");
            Expect(p202, "BYE");
        }

        [Fact]
        public void RingGroupOneByOneGoesOnWhenAMemberDoesNotAnswer()
        {
            Ring(1, false, "201", "202");
            Phone p201 = Register("201");
            Phone p202 = Register("202");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(p201, "RING");
            // 202 must not ring until 201 has timed out and been hung up.
            Assert.DoesNotContain(p202.Lines, l => l.StartsWith("RING"));
            Expect(p201, "BYE");
            Expect(p202, "RING");
            p202.Send("ANSWER");
            Expect(caller, "CONNECTED 202");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RingGroupGoesToVoicemailWhenNobodyAnswers(bool answerFirst)
        {
            SIPPBXRingGroup rg = Ring((int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL, answerFirst, "201");
            SIPPBXExten e101 = Exten("101");
            // The group and 101 share one mailbox; the caller is answered first and then hears
            // blank1.wav.
            rg.vmb = e101.vmb = new VoiceMailBox { vmbExten = e101 };
            Phone p201 = Register("201");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(caller, "CONNECTED");
            Expect(caller, "blank1.wav");
            Expect(p201, "BYE");
        }

        [Fact]
        public void PagingGroupCallRingsEveryMemberAndEndsWithTheCaller()
        {
            Exten("101");
            SIPPBXPagingGroup pg = new SIPPBXPagingGroup { gpName = "pg", did = "700" };
            foreach (string m in new[] { "201", "202" })
            {
                Exten(m);
                pg.destList.Add(new SIPPBXDest { DestAddr = m });
            }
            pg.destList.Add(new SIPPBXDest { DestType = 1, DestAddr = "9300" });     // a number is not paged
            pbx.sip_paginggroups.Add(pg);
            Phone p201 = Register("201");
            Phone p202 = Register("202");
            Phone caller = Register("101");

            caller.Send("CALL 700");
            Expect(caller, "CONNECTED 700");
            Expect(p201, "RING 101");
            Expect(p202, "RING 101");
            p201.Send("ANSWER");
            // Wait until 201 is in the call, so the caller's hangup is checked against an answered
            // member too.
            Pump(() => pbx.getExtensionByName("201").InCalling == 30);
            caller.Send("HANGUP");
            Expect(p201, "BYE");
            Expect(p202, "BYE");
            // Every channel must return to idle, so no member leg stays open after the caller
            // leaves.
            Pump(() => Array.TrueForAll(pbx.chan_list, c => env.GetChannel(c.index).ch_status == GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_IDLE));
        }

        /// <summary>
        /// 101 talks to 202; the supervisor 301 is registered.
        /// </summary>
        private Phone[] AgentCallAndSupervisor()
        {
            Exten("101");
            Exten("202");
            // The supervisor level is what lets 301 monitor calls.
            Exten("301").PriorityLevel = (uint)PBXExtenType.EXTEN_TYPE_SUPERVISOR;
            Phone p101 = Register("101");
            Phone p202 = Register("202");
            p101.Send("CALL 202");
            Expect(p202, "RING");
            p202.Send("ANSWER");
            Expect(p101, "CONNECTED 202");
            // Let the call settle, then drain both phones so later Expect calls see only new
            // lines; the loop ends only when both are empty.
            PumpFor(300);
            while (p101.Lines.TryTake(out string _) || p202.Lines.TryTake(out string _)) { }
            return new[] { p101, p202, Register("301") };
        }

        /// <summary>
        /// A client of the manager port, started on a free port; stopped with the test.
        /// </summary>
        private Phone Manager()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            pbx.manager.Start(port, "", 2);
            managerUp = true;
            Phone manager = new Phone(port);
            phones.Add(manager);
            return manager;
        }

        public new void Dispose()
        {
            if (managerUp)
                pbx.manager.Stop();
            base.Dispose();
        }

        private void PumpFor(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // Waits through Pump rather than sleeping, so whatever Pump drives keeps running
            // during the wait.
            Pump(() => DateTime.Now > end);
        }

        [Fact]
        public void SupervisorMonitorsAnExtensionThroughTheMonitorGroup()
        {
            Phone[] p = AgentCallAndSupervisor();
            pbx.sip_monitorgroups.Add(new SIPPBXMonitorGroup { mgName = "mg", mgNumber = "800", mgExtenPrompt = pbx.please_enter_extension_number_dir });

            p[2].Send("CALL 800");
            Expect(p[2], "Please-enter-extension-number.wav");
            p[2].Send("DTMF 202");
            // # is pressed only once the monitor operation is running.
            Pump(() => pbx.chan_list.Any(c => c.async_op_compound != null && c.async_op_compound.op is GTOpCallMonitor));
            PumpFor(300);
            // # ends the monitoring: 101 and 202 are reported connected to each other again, and
            // the supervisor is back at the extension prompt.
            p[2].Send("DTMF #");
            Expect(p[0], "CONNECTED 202");
            Expect(p[1], "CONNECTED 101");
            Expect(p[2], "Please-enter-extension-number.wav");
        }

        [Fact]
        public void MonitorCallCommandSetsTheModeAndEndsTheMonitoring()
        {
            Phone[] p = AgentCallAndSupervisor();
            Plan("echo", "999", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ECHO_TEST, "");
            Phone manager = Manager();
            p[2].Send("CALL 999");
            // The commands are issued only after 301 is in a call, the echo test.
            Pump(() => pbx.getExtensionByName("301").InCalling == 30);

            foreach (string mode in new[] { "2", "-1" })
            {
                // The command is queued and processed in one step under env's lock.
                lock (env)
                {
                    // Arguments are supervisor|monitored extension|mode; the manager reports the
                    // same triple, and after -1, 101 is reported connected to 202 again.
                    pbx.opt_cmd_queue.Enqueue(new PBXOptCmd { CmdName = "monitorcall", CmdArgs = "301|202|" + mode });
                    PBXOptCmdProcess.ProcessPBXOptCmdQueue(pbx, env);
                }
                Expect(manager, "CallMonitoring:301|202|" + mode);
            }
            Expect(p[0], "CONNECTED 202");
        }

        [Theory]
        [InlineData("#")]       // a ringing member of the picker's pickup group
        [InlineData("#201")]    // the named ringing extension
        public void RingingCallIsPickedUpByAnotherExtension(string code)
        {
            Exten("201");
            Exten("202");
            PickUpGroup pug = new PickUpGroup { name = "pu" };
            pug.ml.members.AddRange(new[] { "201", "202" });
            pbx.pickup_groups.Add(pug);
            Phone p201 = Register("201");
            Phone p202 = Register("202");
            Phone caller = Register("900");

            caller.Send("CALL 201");
            Expect(p201, "RING");
            p202.Send("CALL " + code);
            // The pickup stops the ringing at 201 and bridges the caller to the picker.
            Expect(p201, "BYE");
            Expect(caller, "CONNECTED 202");
            caller.Send("HANGUP");
            Expect(p202, "BYE");
        }

        [Fact]
        public void AgentPickupGroupPicksUpTheCallRingingAtAMemberAgent()
        {
            SIPPBXExten e101 = Exten("101");
            SIPPBXExten e102 = Exten("102");
            SIPPBXAgent a1 = new SIPPBXAgent { Code = "1001" }, a2 = new SIPPBXAgent { Code = "1002" };
            pbx.sip_agents.AddRange(new[] { a1, a2 });
            PickUpGroup pug = new PickUpGroup { name = "pu" };
            // With mb_type 1 the members are agent codes, tied to extensions by the AgentLogin
            // calls below.
            pug.ml.mb_type = 1;
            pug.ml.members.AddRange(new[] { "1001", "1002" });
            pbx.pickup_groups.Add(pug);
            Phone p101 = Register("101");
            Phone p102 = Register("102");
            Assert.True(pbx.AgentLogin(a1, e101, env, "", "", "", null));
            Assert.True(pbx.AgentLogin(a2, e102, env, "", "", "", null));
            Phone caller = Register("900");

            caller.Send("CALL 102");
            Expect(p102, "RING");
            p101.Send("CALL #");
            Expect(p102, "BYE");
            Expect(caller, "CONNECTED 101");
            Expect(p101, "CONNECTED 900");
        }

        [Fact]
        public void PickupFromARingGroupDropsTheOtherMembers()
        {
            Ring((int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL, false, "201", "203");
            Exten("202");
            Phone p201 = Register("201");
            Phone p203 = Register("203");
            Phone p202 = Register("202");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(p201, "RING");
            Expect(p203, "RING");
            p202.Send("CALL #201");
            Expect(p201, "BYE");
            Expect(p203, "BYE");
            Expect(caller, "CONNECTED 202");
        }

        [Fact]
        public void ConferenceRoomJoinsCallersWithPromptsAndEndsWithTheLastButOne()
        {
            Exten("101");
            Exten("102");
            // Each room gets its own conference handle from env.
            SIPConferRoom room = new SIPConferRoom { conf_name = "cr", conf_handle = env.CreateConf() };
            room.moh_dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "moh");
            pbx.sip_conferooms.Add(room);
            Plan("conf", "555", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.CONFERENCE_ROOM, "cr");
            Phone manager = Manager();
            Phone p101 = Register("101");
            Phone p102 = Register("102");

            p101.Send("CALL 555");
            Expect(p101, "conf-join.wav");
            Expect(p101, "conf-onlyone.wav");
            Expect(p101, "hold-music.wav");
            // One entry per member in the room, each ended by ';'.
            Expect(manager, "ConferenceStatus:cr|0;");
            p102.Send("CALL 555");
            Expect(p102, "conf-join.wav");
            Expect(p101, "conf-join.wav");
            Expect(manager, "ConferenceStatus:cr|0;1;");
            // When 102 leaves, 101 is left alone and is dropped, as the test name says.
            p102.Send("HANGUP");
            Expect(manager, "ConferenceStatus:cr|0;");
            Expect(p101, "BYE");
            Pump(() => room.conf_chans.Count == 0);
        }

        [Theory]
        [InlineData("12#")]     // the host gets in; a caller after him joins at once and leaves with him
        [InlineData("9#")]      // a third wrong password ends the call
        public void ConferenceRoomAsksForTheHostPassword(string keys)
        {
            Exten("101");
            Exten("102");
            SIPConferRoom room = new SIPConferRoom { conf_name = "cr", conf_handle = env.CreateConf(), host_pw = "12", moh_dir = "" };
            pbx.sip_conferooms.Add(room);
            Plan("conf", "555", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.CONFERENCE_ROOM, "cr");
            Phone p101 = Register("101");

            p101.Send("CALL 555");
            // One try for the right password, three for the wrong one.
            for (int i = 0; i < (keys == "12#" ? 1 : 3); i++)
            {
                Expect(p101, "conf-host.wav");
                p101.Send("DTMF " + keys);
            }
            if (keys != "12#")
            {
                Expect(p101, "too-many-errors.wav");
                Expect(p101, "BYE");
                Assert.Empty(room.conf_chans);
                return;
            }
            Pump(() => room.conf_chans.Count == 1);
            Phone p102 = Register("102");
            p102.Send("CALL 555");
            Pump(() => room.conf_chans.Count == 2);
            p101.Send("HANGUP");
            // When the host leaves, the call ends for the caller who joined after him.
            Expect(p102, "BYE");
        }
    }
}
