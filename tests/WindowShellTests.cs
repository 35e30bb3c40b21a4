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
    /// The window started as Program.Main starts it, on a fresh database of its own, with its
    /// dialogs answered from a timer while the window's code waits on them.
    /// </summary>
    public class WindowShellTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "gui-test-" + Guid.NewGuid().ToString("N"));
        private PBXMainForm main;

        public WindowShellTests()
        {
            Directory.CreateDirectory(dir);
            // Dispose deletes a database file named after this directory under the startup path,
            // so each test gets its own database file.
            File.WriteAllText(Path.Combine(dir, "sippbxv3.xml"),
                "<SIPPBXv3><Database><Type>-1</Type><Name>" + Path.GetFileName(dir) + "</Name></Database></SIPPBXv3>");
            // No saved users and login off, so a plain start opens no login dialog.
            SaveUsers(0);
        }

        public void Dispose()
        {
            if (main != null)
            {
                // The connection is closed before the window goes, and only for a window that was
                // shown.
                Pbx.db_set.DisconnectDB();
                main.Dispose();
            }
            // Leaves the registry without users, so the next start does not ask for a login.
            SaveUsers(0);
            // Pooled SQLite connections can keep the file open, and the delete below would then
            // fail.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(Application.StartupPath, Path.GetFileName(dir) + ".db"));
            Directory.Delete(dir, true);
        }

        private SIPPBXv3.SIPPBX Pbx => (SIPPBXv3.SIPPBX)Get(main, "pbx");

        private static object Get(object o, string field)
        {
            return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void Call(object o, string handler)
        {
            o.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, EventArgs.Empty });
        }

        // Users and whether they must log in, as the registry holds them for the next start.
        private static void SaveUsers(int permitEnabled, params UserAcct[] users)
        {
            PBXMainForm f = new PBXMainForm();
            f.Users.Clear();
            f.Users.AddRange(users);
            f.UserPermitEnabled = permitEnabled;
            f.SaveConfigToRegistry();
            f.Dispose();
        }

        /// <summary>
        /// Runs action; each modal dialog it opens is handed once to onDialog.
        /// </summary>
        private static void Drive(Action action, Action<Form> onDialog)
        {
            // The timer keeps ticking while a dialog stays open, so each dialog is handed on once
            // only.
            HashSet<Form> seen = new HashSet<Form>();
            // A Forms timer ticks through the message loop that a modal dialog runs, so it fires
            // while action is still blocked.
            Timer t = new Timer();
            t.Interval = 50;
            t.Tick += (s, e) =>
            {
                // only this test's dialogs: other test classes run on other threads
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Modal && f.Visible && !f.InvokeRequired && seen.Add(f))
                        onDialog(f);
            };
            t.Start();
            // The timer is disposed even if action throws, so it cannot tick into a later test.
            try { action(); }
            finally { t.Dispose(); }
        }

        private void Start(Action<Form> onDialog = null)
        {
            main = new PBXMainForm();
            // Set before Show, so start-up reads this test's sippbxv3.xml.
            Pbx.pbx_dir = dir;
            // By default any dialog fails the test, since a fresh start should open none.
            Drive(() => main.Show(), onDialog ?? (f => Assert.True(false, "unexpected dialog " + f.Text)));
        }

        private SIPPBXv3.SIPPBX Reload()
        {
            SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
            // A new object on the same connection, so the asserts see what was stored and not what
            // is held in memory.
            pbx.db_set = Pbx.db_set;
            Assert.True(SIPPBXCFGDB.LoadAllCfgFromDB(null, pbx, null, null));
            return pbx;
        }

        [Fact]
        public void StartsOnFreshDatabaseAndShowsServiceState()
        {
            Start();
            Assert.True(Pbx.db_set.IsDBConnected());
            Assert.False(main.serviceRunning);
            Assert.NotNull(main.tn_chans);
            Assert.Equal(Pbx.ChanNum, main.tn_chans.Nodes.Count);
            PBXMainForm.log.LogoutText("engine line");
            string text = ((RichTextBox)Get(main, "LogRichEdit")).Text;
            Assert.Contains("Service is NOT running", text);
            Assert.Contains("engine line", text);
        }

        [Fact]
        public void SavedUsersMustLogInAndGetTheirPermit()
        {
            // the user list saves through the registry ...
            main = new PBXMainForm();
            Drive(() => Call(main, "userPermissionToolStripMenuItem_Click"), f =>
            {
                f.Controls.Find("tbUserName", true)[0].Text = "op";
                f.Controls.Find("tbPassword", true)[0].Text = "pw";
                ((ComboBox)f.Controls.Find("cbPermit", true)[0]).SelectedIndex = 2;
                ((CheckBox)f.Controls.Find("cbUserPermitEnabled", true)[0]).Checked = true;
                Call(f, "btnAdd_Click");
                Call(f, "btnOK_Click");
            });
            // Never shown, so Dispose must not disconnect it.
            main.Dispose();
            main = null;

            // ... and the next start asks for them: a wrong password is refused
            int prompts = 0, refusals = 0;
            Start(f =>
            {
                if (f is UserLogIn)
                {
                    prompts++;
                    f.Controls.Find("tbUserName", true)[0].Text = "op";
                    // "PW" differs from the saved "pw" only in case, so the first try is refused
                    // and the second passes.
                    f.Controls.Find("tbPassword", true)[0].Text = (prompts == 1) ? "PW" : "pw";
                    Call(f, "btnOK_Click");
                }
                else
                {
                    refusals++;
                    // Closes the refusal message so the login prompt can open again.
                    f.DialogResult = DialogResult.OK;
                }
            });
            Assert.Equal(2, prompts);
            Assert.Equal(1, refusals);
            // Permit 2 is the index chosen in cbPermit.
            Assert.Equal(2, main.CurrentUser.permit);
            Assert.False(((ToolStripMenuItem)Get(main, "pBXCallsToolStripMenuItem")).Enabled);
        }

        [Fact]
        public void NetworkDialogOkWritesWhatTheNextLoadReads()
        {
            Start();
            Drive(() => Call(main, "networksToolStripMenuItem_Click"), f =>
            {
                ((NumericUpDown)f.Controls.Find("nudSIPPort", true)[0]).Value = 5070;
                f.Controls.Find("tbEmailServer", true)[0].Text = "127.0.0.1";
                Call(f, "btnOK_Click");
            });
            SIPPBXv3.SIPPBX pbx = Reload();
            Assert.Equal(5070, pbx.sip_set.sipPort);
            Assert.Equal("127.0.0.1", pbx.email_set.emailServer);
        }

        [Fact]
        public void LicenceFormStoresTheTypedKeyAndMakesNone()
        {
            Start();
            main.serviceRunning = true;
            Drive(() => Call(main, "registerToolStripMenuItem_Click"), f =>
            {
                if (f is RegLicForm)
                {
                    f.Controls.Find("tbLicKey", true)[0].Text = "typed-key";
                    Call(f, "btnOK_Click");
                }
                else
                    f.DialogResult = DialogResult.OK;
            });
            SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
            Assert.True(SIPPBXCFGDB.GetPBXLicOwner(null, pbx, null, Pbx.db_set, null));
            Assert.Equal("typed-key", pbx.PBXLicKey);
            Assert.Equal("", pbx.LicOwner);
            Assert.True(Pbx.bFreeVersion);
        }

        [Fact]
        public void SecurityListAddAndEditReachTheDatabase()
        {
            Start();
            Drive(() => Call(main, "securityToolStripMenuItem_Click"), f =>
            {
                ((ComboBox)f.Controls.Find("cbWhiteOrBlack", true)[0]).SelectedIndex = 1;
                f.Controls.Find("tbIPAddr", true)[0].Text = "192.0.2.7";
                Call(f, "btnAdd_Click");
                ((ListView)f.Controls.Find("lvSecurity", true)[0]).Items[0].Selected = true;
                f.Controls.Find("tbIPAddr", true)[0].Text = "192.0.2.8";
                Call(f, "btnEdit_Click");
                Call(f, "btnOK_Click");
            });
            IPFilter ft = Assert.Single(Reload().IPFilterList);
            // Row 1 is the only row in a fresh database, so the edit changed that row and added
            // none.
            Assert.Equal(new object[] { 1, 1, "192.0.2.8" }, new object[] { ft.DBIdx, ft.WhiteOrBlack, ft.IPAddr });
            Assert.Same(Pbx.getSecurityFilterByID(1), Assert.Single(Pbx.IPFilterList));
        }
    }
}
