using System;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Calls out over a SIP account (the trunk): 101 dials 9 and a number; the number's phone is
    /// reached at the account's server, which the stand-in gives to the phone registered as that
    /// number.
    /// </summary>
    public class OutboundFlowTests : AnswerFlowHarness
    {
        /// <summary>
        /// An account that does not register with a server can carry calls at once. The "account"
        /// case turns registration on without a registration taking place.
        /// </summary>
        private readonly SIPAccount acct = new SIPAccount { UserName = "pbx", DomainServer = "127.0.0.1", RegWithProxyServer = false };
        private readonly SIPPBXDialPlan dp;
        private readonly Phone p101, p300;

        public OutboundFlowTests()
        {
            Exten("101");
            pbx.sip_acct.Add(acct);
            // Four digits starting with 9. The pre-strip removes the 9, so 9300 is sent as 300.
            dp = Plan("out", "9???", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "");
            dp.CallDirection = SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND;
            dp.OutboundPreStrip = "9";
            p101 = Register("101");
            p300 = Register("300");
        }

        [Fact]
        public void ExtensionCallsANumberOverTheTrunk()
        {
            p101.Send("CALL 9300");
            // "RING pbx": the number sees the account's user name as the caller.
            Expect(p300, "RING pbx");
            Answer(p300);
            p101.Send("HANGUP");
            Expect(p300, "BYE");
        }

        [Fact]
        public void CallGoesOutOverTheAccountRegisteredAtStart()
        {
            acct.RegWithProxyServer = true;
            env.pbxMain.pbx = pbx;
            env.pbxMain.env = env;
            env.pbxMain.RegisterSIPAccounts();
            Pump(() => acct.Registered);
            p101.Send("CALL 9300");
            Expect(p300, "RING pbx");
        }

        [Fact]
        public void CallTimeIsTakenFromTheCallLimit()
        {
            CallLimit cl = new CallLimit { Name = "out", dp = dp, Seconds = 600 };
            pbx.call_credits.Add(cl);
            pbx.calllimit_enabled = true;
            // Stores the limit's row, which the call's charge later updates (see the SELECT
            // below).
            Assert.True(SIPPBXCFGDB.UpdateCallLimitInDB(cl, null, pbx, env, db, null, 1));
            p101.Send("CALL 9300");
            Expect(p300, "RING");
            Answer(p300);
            System.Threading.Thread.Sleep(700);     // a call of 1 s takes a whole minute
            p300.Send("HANGUP");
            Expect(p101, "BYE");
            Pump(() => cl.Seconds < 600);
            // 600 − 60 = 540: the 0.7 s call is charged one whole minute.
            Assert.Equal(540, cl.Seconds);
            using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT Seconds FROM cfg_calllimit", db.sqliteConn))
                Assert.Equal(540L, Convert.ToInt64(cmd.ExecuteScalar()));
        }

        [Fact]
        public void VirtualExtensionCallsOutOverTheOutboundPlanItNames()
        {
            SIPPBXExten vx = Exten("500");
            vx.PriorityLevel = (uint)PBXExtenType.EXTEN_TYPE_VIRTUAL;
            // A number and the name of the outbound plan to dial it by.
            vx.VirtualExtenDestAddr = "9300@out";
            Plan("in", "500", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "500");
            Phone caller = Register("900");
            caller.Send("CALL 500");
            Expect(p300, "RING pbx");
        }

        [Theory]
        [InlineData("limit")]       // no seconds left
        [InlineData("black")]       // the number is in the black list
        [InlineData("priority")]    // the plan wants a priority level 101 lacks
        [InlineData("account")]     // the account registers with its server and is not registered
        public void OutboundCallIsRefused(string rule)
        {
            if (rule == "limit")
            {
                pbx.call_credits.Add(new CallLimit { Name = "out", dp = dp, Seconds = 0 });
                pbx.calllimit_enabled = true;
            }
            else if (rule == "black")
            {
                // Matches 9300 as dialed; 300, as sent after the strip, would not match.
                pbx.call_blocks.Add(new CallBlock { Callee = "93*" });
                pbx.callblock_enabled = true;
            }
            else if (rule == "priority")
                dp.ExtenPriorityLevel = 0x100;
            else
                acct.RegWithProxyServer = true;
            p101.Send("CALL 9300");
            Expect(p101, "BYE");
            // The refusal comes before the trunk is tried.
            Assert.DoesNotContain(p300.Lines, l => l.StartsWith("RING"));
        }

        [Fact]
        public void LoadBalancerSendsCallsToItsAddressesInTurn()
        {
            pbx.lb_on = true;
            // Calls with no plan, like 555, go to the addresses in turn. The first call reaches
            // 101; the next goes to 9300, which the plan "out" sends to 300.
            pbx.lb_addrs.Add(new SIPPBXDest { DestType = (int)SIPPBXDestType.SIPPBX_DEST_INTERNAL, DestAddr = "101" });
            pbx.lb_addrs.Add(new SIPPBXDest { DestType = 1, DestAddr = "9300" });
            Phone caller = Register("900");
            caller.Send("CALL 555");
            Expect(p101, "RING 900");
            caller.Send("HANGUP");
            Expect(p101, "BYE");
            caller.Send("CALL 555");
            Expect(p300, "RING 900");
        }
    }
}
