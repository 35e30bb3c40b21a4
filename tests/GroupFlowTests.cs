using System;
using System.IO;
using System.Linq;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Ring, paging, monitor and pickup groups and conference rooms, on the telephony stand-in.
    /// </summary>
    public class GroupFlowTests : CallFlowHarness
    {
        private SIPPBXRingGroup Ring(int ringType, bool answerFirst, params string[] members)
        {
            SIPPBXRingGroup rg = new SIPPBXRingGroup { gpName = "rg", ringType = ringType, bAnswerCallFirst = answerFirst };
            foreach (string m in members)
            {
                Exten(m);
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
            Ring(0, answerFirst, "201", "202");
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
        public void RingGroupOneByOneGoesOnWhenAMemberDoesNotAnswer()
        {
            Ring(1, false, "201", "202");
            Phone p201 = Register("201");
            Phone p202 = Register("202");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(p201, "RING");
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
            SIPPBXRingGroup rg = Ring(0, answerFirst, "201");
            SIPPBXExten e101 = Exten("101");
            rg.vmb = e101.vmb = new VoiceMailBox { vmbExten = e101 };
            Phone p201 = Register("201");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(caller, "CONNECTED");
            Expect(caller, "blank1.wav");
            Expect(p201, "BYE");
        }
    }
}
