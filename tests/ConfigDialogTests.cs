using System;
using System.Collections.Generic;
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
    /// The window's configuration dialogs, driven through their own handlers on a SQLite file;
    /// what they save is read back by the next LoadAllCfgFromDB.
    /// </summary>
    public class ConfigDialogTests : IDisposable
    {
        private readonly SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
        /// <summary>
        /// A WinForms Timer ticks on the UI thread's message loop. That loop keeps running inside a
        /// modal dialog, so the handler fires while a Click call is still blocked on the dialog.
        /// </summary>
        private readonly Timer answer = new Timer();
        private readonly List<string> shown = new List<string>();
        private Action<Form> onModal;

        public ConfigDialogTests()
        {
            pbx.db_set = new DBServerSetting { dbType = -1, sDBName = "dlg-test-" + Guid.NewGuid().ToString("N") };
            Assert.True(pbx.db_set.ConnectDB());
            // message boxes the dialogs raise are answered Yes (their captions noted); other
            // modal dialogs are handed to onModal
            answer.Interval = 50;
            answer.Tick += (s, e) =>
            {
                // Taken as an array first, because answering a form closes it and changes
                // OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    // Forms are told apart only by type name; a form whose name contains
                    // MessageBox is answered, and any other goes to onModal.
                    if (f.GetType().Name.Contains("MessageBox"))
                    {
                        shown.Add(f.Text);
                        // Yes also accepts confirmations such as a delete prompt, so those
                        // handlers go ahead.
                        f.DialogResult = DialogResult.Yes;
                    }
                    else if (onModal != null)
                        onModal(f);
                }
            };
            answer.Start();
        }

        public void Dispose()
        {
            // Stopped before teardown so no tick runs against closing forms or a database being
            // deleted.
            answer.Stop();
            pbx.db_set.DisconnectDB();
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(Application.StartupPath, pbx.db_set.sDBName + ".db"));
        }

        private static T Get<T>(object frm, string field)
        {
            return (T)frm.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(frm);
        }

        private static void Set(object frm, string field, string text)
        {
            Get<Control>(frm, field).Text = text;
        }

        /// <summary>
        /// Runs a private event handler directly, with a null sender.
        /// </summary>
        private static void Click(object frm, string handler)
        {
            frm.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(frm, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Handlers for Edit, Delete and Up act on the selected row, so a row is selected before
        /// each of them.
        /// </summary>
        private static void Select(object frm, string list, int row)
        {
            Get<ListView>(frm, list).Items[row].Selected = true;
        }

        /// <summary>
        /// Shares the test's database but builds a new SIPPBX, so only what the dialogs saved is
        /// seen.
        /// </summary>
        private SIPPBXv3.SIPPBX Reload()
        {
            SIPPBXv3.SIPPBX p = new SIPPBXv3.SIPPBX();
            p.db_set = pbx.db_set;
            Assert.True(SIPPBXCFGDB.LoadAllCfgFromDB(null, p, null, null));
            return p;
        }

        private ExtenEdit OpenExtenEdit()
        {
            ExtenEdit frm = new ExtenEdit();
            frm.pbx = pbx;
            frm.Show();
            return frm;
        }

        [Fact]
        public void ExtensionAddedEditedAndDeletedReachesTheNextLoad()
        {
            ExtenEdit frm = OpenExtenEdit();
            Set(frm, "tbUserName", "201");
            Set(frm, "tbRealName", "Ann");
            Set(frm, "tbPinCode", "1234");
            Get<CheckBox>(frm, "cbVMBOn").Checked = true;
            Set(frm, "tbVMBEmail", "ann@localhost");
            Click(frm, "btnAdd_Click");
            SIPPBXExten ext = Reload().getExtensionByName("201");
            Assert.Equal("Ann", ext.RealName);
            Assert.Equal("1234", ext.PinCode);
            Assert.Equal("ann@localhost", ext.vmb.vmbEmailAddr);

            Select(frm, "lvExten", 0);
            Set(frm, "tbRealName", "Bob");
            // Turning voicemail off removes the mailbox, which then loads as null.
            Get<CheckBox>(frm, "cbVMBOn").Checked = false;
            Click(frm, "btnEdit_Click");
            ext = Reload().getExtensionByName("201");
            Assert.Equal("Bob", ext.RealName);
            Assert.Null(ext.vmb);

            // a new number moves the extension and its attributes to the new row
            Select(frm, "lvExten", 0);
            Set(frm, "tbUserName", "202");
            Click(frm, "btnEdit_Click");
            SIPPBXv3.SIPPBX loaded = Reload();
            Assert.Null(loaded.getExtensionByName("201"));
            Assert.Equal("1234", loaded.getExtensionByName("202").PinCode);

            Select(frm, "lvExten", 0);
            Click(frm, "btnDelete_Click");
            Assert.Empty(Reload().sip_exten);
            // Delete empties both the stored rows and the in-memory list.
            Assert.Empty(pbx.sip_exten);
            Assert.DoesNotContain("Error", shown);
            frm.Close();
        }

        [Fact]
        public void ExtensionNumberInUseIsRefused()
        {
            ExtenEdit frm = OpenExtenEdit();
            Set(frm, "tbUserName", "201");
            Click(frm, "btnAdd_Click");
            Set(frm, "tbRealName", "Other");
            // Same number again with other details: one Error box, and the in-memory list keeps a
            // single entry.
            Click(frm, "btnAdd_Click");
            Assert.Equal(new[] { "Error" }, shown);
            Assert.Single(pbx.sip_exten);

            // renaming another extension to the number in use leaves it as it was
            Set(frm, "tbUserName", "202");
            Click(frm, "btnAdd_Click");
            // Row 1 is 202, added second.
            Select(frm, "lvExten", 1);
            Set(frm, "tbUserName", "201");
            Click(frm, "btnEdit_Click");
            // The refused rename raises the second box, and both the stored and in-memory numbers
            // stay as they were.
            Assert.Equal(2, shown.Count);
            Assert.Equal(new[] { "201", "202" }, Reload().sip_exten.Select(x => x.UserName).OrderBy(x => x));
            Assert.Equal("202", pbx.sip_exten[1].UserName);
            frm.Close();
        }

        [Fact]
        public void DialPlanAddedEditedMovedAndDeletedReachesTheNextLoad()
        {
            DialPlanList frm = new DialPlanList();
            frm.pbx = pbx;
            frm.Show();
            Set(frm, "tbPlanName", "in");
            // The combo's item index is taken to match the enum value.
            Get<ComboBox>(frm, "cbCallPlan").SelectedIndex = (int)SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION;
            Set(frm, "cbDest", "201");
            // A comma-separated member list; it loads as 201 and 202.
            Set(frm, "tbMembers", "201,202");
            Click(frm, "btnAdd_Click");
            Set(frm, "tbPlanName", "out");
            Get<ComboBox>(frm, "cbDirection").SelectedIndex = (int)SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND;
            Set(frm, "tbPrepend", "9");
            Click(frm, "btnAdd_Click");
            SIPPBXv3.SIPPBX loaded = Reload();
            Assert.Equal(new[] { "in", "out" }, loaded.sip_dialplan.Select(d => d.planName));
            Assert.Equal("201", loaded.sip_dialplan[0].DestAddress);
            Assert.Equal(new[] { "201", "202" }, loaded.sip_dialplan[0].MemberList.members);
            Assert.Equal("9", loaded.sip_dialplan[1].OutboundPrepend);

            Select(frm, "lvDialPlan", 0);
            Set(frm, "cbDest", "202");
            Get<CheckBox>(frm, "cbTimeLimited").Checked = true;
            // From "8:30" the minutes part, 30, is stored as TimeStartMinute.
            Set(frm, "tbStartTime", "8:30");
            Click(frm, "btnEdit_Click");
            loaded = Reload();
            Assert.Equal("in", loaded.sip_dialplan[0].planName);
            Assert.Equal("202", loaded.sip_dialplan[0].DestAddress);
            Assert.Equal(30, loaded.sip_dialplan[0].TimeStartMinute);

            // the move is queued for the service, which swaps the rows
            Select(frm, "lvDialPlan", 1);
            Click(frm, "btnUp_Click");
            // The in-memory list is reordered at once.
            Assert.Equal("out", pbx.sip_dialplan[0].planName);
            // Exactly one matching command row shows the move was queued once, with the plan's
            // name as its argument.
            Assert.Equal(1, pbx.db_set.ExcuteNonQuerySQL("DELETE FROM opt_cmd WHERE CmdName = 'moveupdialplan' AND CmdArgs = 'out'", null));

            // After the move row 0 is "out", so the delete leaves only "in".
            Select(frm, "lvDialPlan", 0);
            Click(frm, "btnDelete_Click");
            Assert.Equal(new[] { "in" }, Reload().sip_dialplan.Select(d => d.planName));
            Assert.DoesNotContain("Error", shown);
            frm.Close();
        }

        [Fact]
        public void IVRMenuSavedWithItsKeysReachesTheNextLoad()
        {
            // Key 1 transfers to 201, so the pbx is given an extension by that number.
            pbx.sip_exten.Add(new SIPPBXExten { UserName = "201" });
            // Set before btnAdd_Click, because that handler blocks on the menu editor until the
            // timer passes the editor to this callback.
            onModal = f =>
            {
                Set(f, "tbIVRName", "Main");
                Set(f, "cbOption1", "1");
                // Index 1 is the action that loads as IVR_TRANSFER_TO_EXTEN.
                Get<ComboBox>(f, "cbActionOption1").SelectedIndex = 1;
                Set(f, "cbDest1", "201");
                Click(f, "btnOK_Click");
            };
            IVRMenuList frm = new IVRMenuList();
            frm.pbx = pbx;
            frm.Show();
            Click(frm, "btnAdd_Click");
            SIPPBXIVR ivr = Reload().getIVRMenuByName("Main");
            Assert.Equal("1", ivr.dtmfs.Single().DTMFStr);
            Assert.Equal((int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_EXTEN, ivr.dtmfs[0].IVRMenu.action);
            Assert.Equal("201", ivr.dtmfs[0].IVRMenu.transfer_to);
            frm.Close();
        }
    }
}
