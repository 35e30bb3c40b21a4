using System;
using System.Data.SQLite;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Commands from the window: written to opt_cmd by the window's own calls (or by another
    /// program), fetched by the DB agent and carried out by the service's main loop.
    /// </summary>
    public class OptCmdFlowTests : AnswerFlowHarness
    {
        private readonly SIPPBXDBAgent agent = new SIPPBXDBAgent();

        public OptCmdFlowTests()
        {
            agent.db_set = db;
            agent.pbx = pbx;
            agent.env = env;
        }

        private void Sql(string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, db.sqliteConn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// What the DB agent's thread and the main loop do with the table's commands.
        /// </summary>
        private void Serve()
        {
            // Fills agent.srv_opt_cmd from the opt_cmd rows; a false result fails the test.
            Assert.True(agent.GetSrvOptCmdFromDB());
            // Each round moves the agent's commands to the PBX queue and runs them. Rounds repeat
            // until the agent's list is empty.
            lock (env)
                while (agent.srv_opt_cmd.Count > 0)
                {
                    SIPPBXDBUtil.RetrieveSrvOptCmd(pbx, env, agent);
                    PBXOptCmdProcess.ProcessPBXOptCmdQueue(pbx, env);
                }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]      // all channels
        public void ResetChannelEndsTheCall(bool all)
        {
            Exten("101");
            Phone caller = Register("900");
            Phone p101 = Register("101");
            caller.Send("CALL 101");
            Expect(p101, "RING");
            // A null channel is the all-channels form of the command.
            PBXOptCmdProcess.AddSrvCmd_ResetChannel(all ? null : pbx.chan_list[0], db, null);
            Serve();
            Expect(caller, "BYE");
            Expect(p101, "BYE");
        }

        [Fact]
        public void MagicTransferParksTheCallInTheSlot()
        {
            Exten("101");
            SIPPBXParkingSlot ps = new SIPPBXParkingSlot { psName = "P", psDTMF = "701", playMOH = true };
            // The slot plays its music from this folder; the caller hearing hold-music.wav shows
            // it was parked.
            ps.mohDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "moh");
            pbx.sip_parkingslots.Add(ps);
            Phone caller = Register("900");
            Phone p101 = Register("101");
            caller.Send("CALL 101");
            Expect(p101, "RING");
            Answer(p101);
            // The argument is the channel index and the slot name, joined by '|'.
            Sql("INSERT INTO opt_cmd VALUES(0, 'magictransfer', '0|P')");     // the caller's call is on channel 0
            Serve();
            // 101 is released while the caller stays on in the slot.
            Expect(p101, "BYE");
            Expect(caller, "hold-music.wav");
            Assert.Same(pbx.chan_list[0], ps.pbxChan);
        }

        [Fact]
        public void ResetAcdDropsTheQueuedCalls()
        {
            SIPPBXACDHuntGroup acd = new SIPPBXACDHuntGroup { hgName = "Q" };
            pbx.sip_huntgroups.Add(acd);
            Plan("q", "500", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ACD_QUEUE, "Q");
            Phone caller = Register("900");
            caller.Send("CALL 500");
            Pump(() => acd.calls.Count == 1);
            PBXOptCmdProcess.AddSrvCmd_ResetACD(acd, db, null);
            Serve();
            Expect(caller, "BYE");
            Pump(() => acd.calls.Count == 0);
        }

        [Fact]
        public void AgentIsLoggedInAndOut()
        {
            SIPPBXExten e201 = Exten("201");
            SIPPBXAgent a = new SIPPBXAgent { Code = "7" };
            pbx.sip_agents.Add(a);
            // A null extension logs the agent out. Login and logout each queue one agent CDR,
            // hence the 2 below.
            PBXOptCmdProcess.AddSrvCmd_AgentLogin(a, e201, db, null, null);
            Serve();
            Assert.Same(e201, a.AtExten);
            PBXOptCmdProcess.AddSrvCmd_AgentLogin(a, null, db, null, null);
            Serve();
            Assert.Null(a.AtExten);
            Assert.Equal(2, pbx.agent_cdr_queue.Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DialPlanMovesInTheOrder(bool up)
        {
            foreach (string n in new[] { "a", "b" })
                Assert.True(SIPPBXCFGDB.AddDialPlanToDB(new SIPPBXDialPlan { planName = n, CalledID = "1" }, null, pbx, env, db, null));
            // Reloaded so the list holds both plans in the database's order before one is moved.
            Assert.True(SIPPBXCFGDB.RefreshDialplansConfig(null, pbx, env, db, null));
            SIPPBXDialPlan moved = pbx.sip_dialplan[up ? 1 : 0];
            if (up)
                PBXOptCmdProcess.AddSrvCmd_MoveUpDialplan(moved, db, null);
            else
                PBXOptCmdProcess.AddSrvCmd_MoveDownDialplan(moved, db, null);
            Serve();
            Assert.Same(moved, pbx.sip_dialplan[up ? 0 : 1]);
            // The second reload shows the new order was stored in the database, not only in
            // memory.
            Assert.True(SIPPBXCFGDB.RefreshDialplansConfig(null, pbx, env, db, null));
            Assert.Equal(moved.planName, pbx.sip_dialplan[up ? 0 : 1].planName);
        }

        [Fact]
        public void ExtensionCallOutRingsTheNumberAndJoinsTheExtension()
        {
            Exten("201");
            pbx.sip_acct.Add(new SIPAccount { UserName = "pbx", DomainServer = "127.0.0.1", RegWithProxyServer = false });
            // RunAutoDialer is called on pbxMain directly below, so it needs the pbx and env set
            // here.
            env.pbxMain.pbx = pbx;
            env.pbxMain.env = env;
            Phone p201 = Register("201");
            Phone p300 = Register("300");
            // 201 is the extension, 300 the number called and pbx the account's user name.
            Sql("INSERT INTO opt_cmd VALUES(0, 'extncallout', '201|300|pbx|30')");
            Serve();
            AutoDialerTask task = pbx.getAutoDialerTaskByName("ToExten201");
            Assert.NotNull(task);
            System.Threading.Thread.Sleep(1000);    // the job is due from the next second on
            lock (env)
                typeof(SIPPBXMain).GetMethod("RunAutoDialer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(env.pbxMain, null);
            Expect(p300, "RING");
            p300.Send("ANSWER");
            Expect(p201, "RING");
            Answer(p201);
            p300.Send("HANGUP");
            Expect(p201, "BYE");
        }
    }
}
