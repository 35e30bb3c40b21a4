using System;
using System.Data.SQLite;
using System.Reflection;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// The auto dialer as the service's main loop runs it once a second: jobs are taken from
    /// auto_dialer_jobs, dialed over the task's SIP account, routed by the task's dial plan when
    /// answered, and written to auto_dialer_done; call-back tasks are dialed from their queue.
    /// </summary>
    public class AutoDialerFlowTests : AnswerFlowHarness
    {
        /// <summary>
        /// The jobs inserted below carry the same 5 in their second column.
        /// </summary>
        private readonly AutoDialerTask task = new AutoDialerTask { task_name = "t", isOn = true, type_code = 5, sip_acc = "pbx", dial_plan = "aa" };
        private readonly Phone p300;

        public AutoDialerFlowTests()
        {
            pbx.sip_acct.Add(new SIPAccount { UserName = "pbx", DomainServer = "127.0.0.1", RegWithProxyServer = false });
            pbx.auto_dialer_tasks.Add(task);
            // the task's plan plays a prompt to the answered number and hangs up
            pbx.sip_ivrs.Add(new SIPPBXIVR { name = "bye", action = (int)ACTION_FOR_IVR_MENU.IVR_END_OF_CALL, sound_file = pbx.acd_agent_prompt3 });
            Plan("aa", "", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.AUTO_ATTENDANT, "bye");
            env.pbxMain.pbx = pbx;
            env.pbxMain.env = env;
            p300 = Register("300");
        }

        private void RunAutoDialer()
        {
            // RunAutoDialer is private to SIPPBXMain, hence reflection. The env lock is taken as
            // it is around every event pump.
            lock (env)
                typeof(SIPPBXMain).GetMethod("RunAutoDialer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(env.pbxMain, null);
        }

        private long Sql(string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, db.sqliteConn))
                return Convert.ToInt64(cmd.ExecuteScalar());
        }

        [Theory]
        [InlineData(true, 1)]       // answered: the task's plan runs
        [InlineData(false, 180)]    // rang past the task's ring timeout
        public void JobIsDialedAndItsResultSaved(bool answer, int result)
        {
            // One second, so the unanswered case ends on the ring timeout quickly and is saved
            // with result 180.
            task.m_ringTimeout = 1;
            // The job was due a minute ago, so this run takes it at once.
            Sql("INSERT INTO auto_dialer_jobs VALUES(7, 5, '', '300', '" + SIPPBXWinUtil.GetSQLDateTime(DateTime.Now.AddMinutes(-1)) + "', 'j7')");
            RunAutoDialer();
            Expect(p300, "RING");
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM auto_dialer_jobs"));
            if (answer)
            {
                p300.Send("ANSWER");
                Expect(p300, "login-ok.wav");
            }
            Expect(p300, "BYE");
            // The result reaches auto_dialer_done only on a later run, after the finished job is
            // in m_JobsDone.
            Pump(() => task.m_JobsDone.Count == 1);
            RunAutoDialer();
            Assert.Equal(result, Sql("SELECT Result FROM auto_dialer_done WHERE ID = 7 AND Callee = '300' AND JobID = 'j7'"));
            Assert.Equal(0, task.m_curNumCalls);
        }

        [Fact]
        public void JobOfATaskWithoutItsPlanFailsUndialed()
        {
            task.dial_plan = "none";
            Sql("INSERT INTO auto_dialer_jobs VALUES(8, 5, '', '300', '" + SIPPBXWinUtil.GetSQLDateTime(DateTime.Now.AddMinutes(-1)) + "', '')");
            RunAutoDialer();
            // As above, the failed job is read only after a further run.
            RunAutoDialer();
            Assert.Equal(-100L, Sql("SELECT FinalCode FROM auto_dialer_done WHERE ID = 8 AND Result = -1"));
            Assert.DoesNotContain(p300.Lines, l => l.StartsWith("RING"));
        }

        [Fact]
        public void JobThatFailsUndialedLeavesTheRingingCallCounted()
        {
            Exten("201");       // not registered
            string due = SIPPBXWinUtil.GetSQLDateTime(DateTime.Now.AddMinutes(-1));
            Sql("INSERT INTO auto_dialer_jobs VALUES(10, 5, '', '300', '" + due + "', '')");
            Sql("INSERT INTO auto_dialer_jobs VALUES(11, 5, '', '201', '" + due + "', '')");
            RunAutoDialer();
            Expect(p300, "RING");
            RunAutoDialer();
            Assert.Equal(-104L, Sql("SELECT FinalCode FROM auto_dialer_done WHERE ID = 11"));
            // The job for 201 fails undialed, yet the count still holds the one call ringing at
            // 300.
            Assert.Equal(1, task.m_curNumCalls);
        }

        [Fact]
        public void CallerOfACallBackRuleIsRefusedAndCalledBack()
        {
            Exten("101");
            pbx.call_backlist.Add(new CallBack { ID = 3, Caller = "300", DialPlan = "aa", ExtraAttr = "pbx" });
            pbx.callback_enabled = true;
            p300.Send("CALL 101");
            // The caller is hung up on and queued; the call back goes out only when the auto
            // dialer next runs.
            Expect(p300, "BYE");
            Assert.Single(pbx.call_back_queue);
            RunAutoDialer();
            Expect(p300, "RING");
            Assert.Empty(pbx.call_back_queue);
            p300.Send("ANSWER");
            Expect(p300, "login-ok.wav");
        }

        [Fact]
        public void TwoWayPlanRingsTheExtensionThenTheNumber()
        {
            Exten("201");
            Phone p201 = Register("201");
            SIPPBXDialPlan dp = Plan("both", "", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "201");
            dp.CallDirection = SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_BOTH;
            task.dial_plan = "both";
            Sql("INSERT INTO auto_dialer_jobs VALUES(9, 5, '201', '300', '" + SIPPBXWinUtil.GetSQLDateTime(DateTime.Now.AddMinutes(-1)) + "', '')");
            RunAutoDialer();
            // The job's first column, 201, rings first and shows 300. The number 300 is rung only
            // after 201 answers.
            Expect(p201, "RING 300");
            p201.Send("ANSWER");
            Expect(p300, "RING");
            Answer(p300);
            p201.Send("HANGUP");
            Expect(p300, "BYE");
        }
    }
}
