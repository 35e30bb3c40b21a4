using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SIPPBXGUI;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Items added through the window's list dialogs (Add, the edit form filled in and OK, as a
    /// user does it), then read back by the next configuration load.
    /// </summary>
    public class GroupDialogTests : IDisposable
    {
        readonly DBServerSetting db = new DBServerSetting();
        readonly SIPPBXv3.SIPPBX pbx;

        public GroupDialogTests()
        {
            db.dbType = -1;
            // A unique name per test; Dispose deletes the matching .db file from the startup
            // folder.
            db.sDBName = "dlg-test-" + Guid.NewGuid().ToString("N");
            Assert.True(db.ConnectDB());
            pbx = Load();
        }

        public void Dispose()
        {
            db.DisconnectDB();
            // Pooled SQLite connections keep the file open; clearing the pools lets File.Delete
            // succeed.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(Application.StartupPath, db.sDBName + ".db"));
        }

        SIPPBXv3.SIPPBX Load()
        {
            SIPPBXv3.SIPPBX p = new SIPPBXv3.SIPPBX();
            p.db_set = db;
            Assert.True(SIPPBXCFGDB.LoadAllCfgFromDB(null, p, null, null));
            return p;
        }

        static void Set(ItemEditForm f, string field, object value)
        {
            // Controls are found by name, which is the label string the tests pass.
            Control c = f.Controls[field];
            // The value's type depends on the control: a number for NumericUpDown, bool for
            // CheckBox, an int index for ComboBox (a string falls through to Text), and an
            // object[] holding one grid row.
            if (c is NumericUpDown) ((NumericUpDown)c).Value = Convert.ToDecimal(value);
            else if (c is CheckBox) ((CheckBox)c).Checked = (bool)value;
            else if (c is ComboBox && value is int) ((ComboBox)c).SelectedIndex = (int)value;
            else if (c is DataGridView) ((DataGridView)c).Rows.Add((object[])value);
            else c.Text = (string)value;
        }

        // Opens the list, presses Add, fills the edit form when it shows and presses its OK.
        static ItemListForm<T> Add<T>(ItemListForm<T> list, SIPPBXv3.SIPPBX pbx, params object[] fields) where T : class
        {
            list.pbx = pbx;
            list.Show();
            // The edit form only appears after btnAdd_Click starts it, so filling runs on
            // Application.Idle; the handler removes itself once it finds a visible form, so OK is
            // never pressed twice.
            EventHandler fill = null;
            fill = (s, e) =>
            {
                ItemEditForm f = Application.OpenForms.OfType<ItemEditForm>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                Application.Idle -= fill;
                for (int i = 0; i < fields.Length; i += 2)
                    Set(f, (string)fields[i], fields[i + 1]);
                ((Button)f.AcceptButton).PerformClick();
            };
            Application.Idle += fill;
            Invoke(list, "btnAdd_Click");
            return list;
        }

        static void Invoke<T>(ItemListForm<T> list, string handler) where T : class
        {
            // The handlers are private, so they are called by reflection with a null sender and
            // empty event args.
            typeof(ItemListForm<T>).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void GroupsAddedThroughTheirDialogsLoadBackWithTheirMembers()
        {
            // "A1; A2" loads back as A1 and A2, so the spaces around the separator are dropped.
            Add(new ACDHuntGroupList(), pbx, "Name", "Sales", "Members are", 1, "Members (a;b;c)", "A1; A2").Close();
            Add(new ACDAgentList(), pbx, "Code", "A1", "Name", "Ann", "Skill level", 3).Close();
            Add(new RingGroupList(), pbx, "Name", "Ring1", "Ring type", 1, "Destinations", new object[] { "Extension", "101", "20" }).Close();
            Add(new PagingGroupList(), pbx, "Name", "Page1", "Number", "700", "Destinations", new object[] { "Phone number", "5550100", "45" }).Close();
            Add(new MonitorGroupList(), pbx, "Name", "Mon1", "All extensions", false, "Extensions (a;b;c)", "101;102").Close();
            Add(new PickupGroupList(), pbx, "Name", "Pick1", "Member type", 1, "Members (a;b;c)", "A1;A2").Close();
            Add(new ConferoomList(), pbx, "Name", "Room1", "Max callers", 5, "Everyone needs password", true).Close();
            Add(new OpenAIAgentList(), pbx, "Name", "Bot1", "Session update (JSON)", "{}").Close();
            // The list edits the live pbx model right away, before anything is reloaded.
            Assert.Equal("Sales", pbx.sip_huntgroups.Single().hgName);

            // A fresh load shows what reached the database, not the in-memory objects.
            SIPPBXv3.SIPPBX p = Load();
            SIPPBXACDHuntGroup hg = p.getACDByName("Sales");
            Assert.Equal(new[] { "A1", "A2" }, hg.agents);
            Assert.Equal(1, hg.agentType);
            Assert.Equal(3, p.getAgentByCode("A1").SkillLevel);
            SIPPBXDest rd = p.getRingGroupByName("Ring1").destList.Single();
            Assert.Equal(new object[] { 0, "101", 20, 1 }, new object[] { rd.DestType, rd.DestAddr, rd.RingTimeout, p.getRingGroupByName("Ring1").ringType });
            SIPPBXPagingGroup pg = p.getPagingGroupByName("Page1");
            Assert.Equal(new object[] { "700", 1, "5550100" }, new object[] { pg.did, pg.destList.Single().DestType, pg.destList.Single().DestAddr });
            Assert.Equal(new[] { "101", "102" }, p.getMonitorGroupByName("Mon1").mgExtenList);
            Assert.False(p.getMonitorGroupByName("Mon1").mgAllExtens);
            Assert.Equal(new[] { "A1", "A2" }, p.getPickupGroupByName("Pick1").ml.members);
            Assert.Equal(1, p.getPickupGroupByName("Pick1").ml.mb_type);
            Assert.Equal(5, p.getConferenceRoomByName("Room1").conf_max_num);
            Assert.True(p.getConferenceRoomByName("Room1").attendance_need_password);
            Assert.Equal("{}", p.getOpenAIAgentByName("Bot1").DefDesc);
        }

        [Fact]
        public void CallLimitAndBlackListSavedHereAreTheOnesTheEngineApplies()
        {
            ItemListForm<CallLimit> limits = Add(new CallLimitList(), pbx, "Dial plan, extension or number", "900*", "Seconds left", 120);
            // Ticks the list's only check box; then its OK handler saves.
            limits.Controls.OfType<CheckBox>().Single().Checked = true;
            Invoke(limits, "btnOK_Click");
            ItemListForm<CallBlock> blocks = Add(new CallBlockList(), pbx, "Callee pattern", "900*", "Caller pattern", "1?1");
            blocks.Controls.OfType<CheckBox>().Single().Checked = true;
            Invoke(blocks, "btnOK_Click");

            SIPPBXv3.SIPPBX p = Load();
            SIPPBXDialPlan dp = new SIPPBXDialPlan();
            // "900*" matches 9001234 but not 8001234.
            Assert.Equal(120, p.getCallLimit(dp, "101", "9001234", null).Seconds);
            Assert.Null(p.getCallLimit(dp, "101", "8001234", null));
            // The caller pattern "1?1" matches 101 but not 102; false means the call is blocked.
            Assert.False(p.passCallBlackList(null, dp, "101", "9001234"));
            Assert.True(p.passCallBlackList(null, dp, "102", "9001234"));
        }
    }
}
