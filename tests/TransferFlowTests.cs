using System;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Transfers and hold on a bridged call, keyed by the extensions' phones.
    /// </summary>
    public class TransferFlowTests : AnswerFlowHarness
    {
        /// <summary>
        /// 900 (not an extension) calls 101, who answers; 102 and the number 600 are registered.
        /// </summary>
        private Phone[] Bridged()
        {
            // Indexes of the returned array: 0 the caller 900, 1 extension 101, 2 extension 102, 3
            // the number 600.
            foreach (string e in new[] { "101", "102" })
                Exten(e);
            pbx.sip_acct.Add(new SIPAccount { UserName = "pbx", DomainServer = "127.0.0.1", RegWithProxyServer = false });
            // 600 is not an extension; it is reached only through this outbound plan and the
            // account.
            Plan("out", "6??", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "").CallDirection = SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND;
            Phone trunk = Register("900");
            Phone p101 = Register("101");
            Phone[] p = { trunk, p101, Register("102"), Register("600") };
            trunk.Send("CALL 101");
            Expect(p101, "RING");
            Answer(p101);
            return p;
        }

        [Theory]
        [InlineData("*#102", 2)]    // blind to an extension
        [InlineData("*#600#", 3)]   // blind to the outbound dial plan 6??
        [InlineData("*4102#", 2)]   // the trunk party is referred to 102
        public void BlindTransferJoinsTheCallerToTheTarget(string keys, int target)
        {
            Phone[] p = Bridged();
            // 101 leaves the call after a blind transfer, so its BYE comes before the target
            // rings.
            p[1].Send("DTMF " + keys);
            Expect(p[1], "BYE");
            Expect(p[target], "RING");
            Answer(p[target]);
            p[0].Send("HANGUP");
            Expect(p[target], "BYE");
        }

        [Theory]
        [InlineData("**102", 2)]
        [InlineData("**600#", 3)]
        public void ConsultTransferJoinsTheCallerWhenTheTransferorHangsUp(string keys, int target)
        {
            Phone[] p = Bridged();
            // Set so the caller hears music while 101 consults; the check at the end needs that
            // music to stop.
            pbx.moh_dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "moh");
            p[1].Send("DTMF " + keys);
            Expect(p[0], "hold-music.wav");
            Expect(p[target], "RING");
            Answer(p[target]);
            p[1].Send("HANGUP");
            Expect(p[0], "CONNECTED " + (target == 2 ? "102" : "600"));
            // the caller's music on hold ends with the join
            DateTime end = DateTime.Now.AddSeconds(3);
            Pump(() => DateTime.Now > end);
            Assert.DoesNotContain(p[0].Lines, l => l.StartsWith("PLAY"));
            p[0].Send("HANGUP");
            Expect(p[target], "BYE");
        }

        [Fact]
        public void TrunkConsultTransferHandsTheCallerToTheNumber()
        {
            Phone[] p = Bridged();
            p[1].Send("DTMF *3600#");
            Expect(p[3], "RING");
            Answer(p[3]);
            // Old lines are dropped, so the CONNECTED expected next comes after the hang-up.
            while (p[0].Lines.TryTake(out string _)) { }
            p[1].Send("HANGUP");
            Expect(p[0], "CONNECTED 600");
            // Every channel goes idle while 900 and 600 still talk: the PBX keeps no channel in
            // the handed-over call, yet 900's hang-up still reaches 600.
            Pump(() => Array.TrueForAll(pbx.chan_list, c => env.GetChannel(c.index).ch_status == GTAPIASM.GTAPI_CHANNEL_STATE.CH_S_IDLE));
            p[0].Send("HANGUP");
            Expect(p[3], "BYE");
        }

        [Fact]
        public void HoldIsPassedToTheOtherParty()
        {
            Phone[] p = Bridged();
            p[1].Send("HOLD");
            Expect(p[0], "HELD");
            // A second HOLD resumes the call.
            p[1].Send("HOLD");
            Expect(p[0], "RESUMED");
        }

        [Fact]
        public void TransferredCallIsHeldAndTransferredAgain()
        {
            Phone[] p = Bridged();
            p[1].Send("DTMF **102");
            Expect(p[2], "RING");
            Answer(p[2]);
            p[1].Send("HANGUP");
            Expect(p[0], "CONNECTED 102");
            p[2].Send("HOLD");
            Expect(p[0], "HELD");
            p[2].Send("HOLD");
            Expect(p[0], "RESUMED");
            // After a consult transfer, the new party can blind-transfer again, here back to 101.
            p[2].Send("DTMF *#101");
            Expect(p[2], "BYE");
            Expect(p[1], "RING");
        }
    }
}
