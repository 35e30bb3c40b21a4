using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GTAPIASM;
using SIPPBXGUI;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// CDRs queued as the engine queues them (WriteCDR on hang-up, WriteAgentCDR on log-in), drained
    /// by SaveCDRQueue into a fresh SQLite database, then looked up with the window's search forms.
    /// </summary>
    public class CdrTests : IDisposable
    {
        /// <summary>
        /// A fixed start time; every search below brackets it by minutes or hours, so only the
        /// offsets from it matter.
        /// </summary>
        static readonly DateTime T = new DateTime(2030, 5, 10, 10, 0, 0);
        readonly SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
        readonly GTSIPPBXEnv env = new GTSIPPBXEnv();
        readonly DBServerSetting db = new DBServerSetting();

        public CdrTests()
        {
            db.dbType = -1;
            // A new name per test instance, so each test starts from an empty database and no rows
            // carry over between tests.
            db.sDBName = "cdr-test-" + Guid.NewGuid().ToString("N");
            Assert.True(db.ConnectDB());
            pbx.db_set = db;
            env.pbx = pbx;
            // 2 = to the database (PBXCDROption bit 2).
            pbx.cdr_option.pbx_cdr = pbx.cdr_option.acd_cdr = pbx.cdr_option.exten_cdr = pbx.cdr_option.agent_cdr = 2;
        }

        public void Dispose()
        {
            // Disconnect first so the file is no longer held open when it is deleted.
            db.DisconnectDB();
            File.Delete(Application.StartupPath + "\\" + db.sDBName + ".db");
        }

        // What On_RecvIdle does for a finished call, then the periodic drain.
        void HangUp(SIPPBXExten extn, SIPPBXACDHuntGroup acd)
        {
            GTAPIChan api = new GTAPIChan();
            // Given in display-name and URI form; the stored Caller is only the user part, so this
            // is searched and asserted as 5550100.
            api.caller_num = "\"Ann\" <sip:5550100@127.0.0.1:5070>";
            api.callee_num = "<sip:" + extn.UserName + "@127.0.0.1>";
            api.call_start_time = T;
            SIPPBXChan chan = new SIPPBXChan(0);
            chan.link_exten = extn;
            chan.call_connected = true;
            // Only an ACD call gets the queue fields; its queue wait runs 5 seconds, from T to
            // T+5s.
            if (acd != null)
            {
                chan.acd_queue = acd;
                chan.acd_to_extn = extn;
                chan.in_queue_time = T;
                chan.out_queue_time = T.AddSeconds(5);
            }
            // WriteCDR only queues the record; nothing is searchable until SaveCDRQueue drains the
            // queue into db.
            pbx.WriteCDR(env, api, chan);
            pbx.SaveCDRQueue(env, db);
        }

        /// <summary>
        /// The boxes are name/value pairs: even entries name a TextBox field, odd entries give its
        /// text. A null bound leaves that picker unchecked, so no date limit applies on that side.
        /// </summary>
        DataTable Search(Form form, DateTime? from, DateTime? to, params string[] boxes)
        {
            form.GetType().GetField("pbx").SetValue(form, pbx);
            // Shown before the fields are filled, so anything the form sets up on Load comes
            // before the test's values.
            form.Show();
            SetPicker(form, "dtPicker1", from);
            SetPicker(form, "dtPicker2", to);
            for (int i = 0; i < boxes.Length; i += 2)
            {
                ((TextBox)Field(form, boxes[i])).Text = boxes[i + 1];
            }
            form.GetType().GetMethod("btnSearch_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
            // The grid is bound through a BindingSource, so the DataTable is one level down.
            DataTable table = (DataTable)((BindingSource)((DataGridView)Field(form, "dataGridView1")).DataSource).DataSource;
            form.Close();
            return table;
        }

        static void SetPicker(Form form, string name, DateTime? value)
        {
            DateTimePicker picker = (DateTimePicker)Field(form, name);
            picker.Checked = value.HasValue;
            if (value.HasValue)
            {
                picker.Value = value.Value;
            }
        }

        static object Field(Form form, string name)
        {
            return form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void FinishedExtensionCallIsFoundByPbxAndExtensionSearches()
        {
            SIPPBXExten extn = new SIPPBXExten();
            extn.UserName = "201";
            HangUp(extn, null);

            // A range of T minus one minute to T plus one minute.
            DataTable rows = Search(new SearchExtenCalls(), T.AddMinutes(-1), T.AddMinutes(1), "tbExten", "201");
            Assert.Single(rows.Rows);
            Assert.Equal("5550100", rows.Rows[0]["Caller"]);
            Assert.Equal("201", rows.Rows[0]["Callee"]);
            // No date bounds, so only the extension number keeps the row out.
            Assert.Empty(Search(new SearchExtenCalls(), null, null, "tbExten", "209").Rows);
            // Bounds on the call's own day: the call started before the range, or after it.
            Assert.Empty(Search(new SearchExtenCalls(), T.AddMinutes(1), T.AddHours(2)).Rows);
            Assert.Empty(Search(new SearchExtenCalls(), T.AddHours(-2), T.AddMinutes(-1)).Rows);

            Assert.Single(Search(new SearchCalls(), T.AddMinutes(-1), T.AddMinutes(1), "tbCaller", "5550100", "tbCallee", "201").Rows);
            Assert.Empty(Search(new SearchCalls(), T.AddHours(-2), T.AddMinutes(-1)).Rows);
            Assert.Empty(Search(new SearchCalls(), null, null, "tbCallee", "209").Rows);
        }

        [Fact]
        public void FinishedAcdCallIsFoundByAcdSearch()
        {
            SIPPBXExten extn = new SIPPBXExten();
            extn.UserName = "301";
            SIPPBXACDHuntGroup acd = new SIPPBXACDHuntGroup();
            acd.hgName = "sales";
            HangUp(extn, acd);

            DataTable rows = Search(new SearchACDCalls(), T.AddMinutes(-1), T.AddMinutes(1), "tbACDName", "sales");
            Assert.Single(rows.Rows);
            Assert.Equal("sales", rows.Rows[0]["ACD_Name"]);
            Assert.Empty(Search(new SearchACDCalls(), null, null, "tbACDName", "support").Rows);
            Assert.Empty(Search(new SearchACDCalls(), T.AddMinutes(1), T.AddHours(2)).Rows);
            Assert.Empty(Search(new SearchACDCalls(), T.AddHours(-2), T.AddMinutes(-1)).Rows);
        }

        [Fact]
        public void AgentLoginIsFoundByAgentLogSearch()
        {
            SIPPBXExten extn = new SIPPBXExten();
            extn.UserName = "401";
            SIPPBXAgent agent = new SIPPBXAgent();
            agent.Code = "A100";
            // As SIPPBX.AgentLogin does, then the periodic drain.
            Assert.True(agent.Login(extn, null));
            // true records a log-in, stored with Action 1.
            pbx.WriteAgentCDR(extn, agent, true, "", "", "");
            pbx.SaveCDRQueue(env, db);
            DateTime t = agent.LogInTime;

            DataTable rows = Search(new SearchACDAgentLog(), t.AddMinutes(-1), t.AddMinutes(1), "tbAgentCode", "A100", "tbExten", "401");
            Assert.Single(rows.Rows);
            // SQLite hands integers back as Int64, so the value is converted before comparing.
            Assert.Equal(1L, Convert.ToInt64(rows.Rows[0]["Action"]));
            Assert.Empty(Search(new SearchACDAgentLog(), null, null, "tbAgentCode", "A999").Rows);
            Assert.Empty(Search(new SearchACDAgentLog(), null, null, "tbExten", "409").Rows);
            // These bounds sit one second either side of LogInTime, so the stored time must match
            // it to within a second.
            Assert.Empty(Search(new SearchACDAgentLog(), t.AddSeconds(1), t.AddHours(2)).Rows);
            Assert.Empty(Search(new SearchACDAgentLog(), t.AddHours(-2), t.AddSeconds(-1)).Rows);
        }
    }
}
