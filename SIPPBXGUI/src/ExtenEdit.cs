using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The extensions: the list of pbx.sip_exten with the fields of the selected extension and its
    /// voice mail box below it. Add saves the fields as a new extension, Edit saves them over the
    /// selected one; the database is written first and the in-memory list only when that succeeds.
    /// </summary>
    public class ExtenEdit : Form
    {
        public ExtenEdit()
        {
            InitializeComponent();
        }

        public SIPPBX pbx;

        public PBXMainForm main_form;

        private IContainer components = null;

        private ListView lvExten;

        private TextBox tbUserName, tbRealName, tbPassword, tbEmail, tbAltPhone, tbPinCode, tbVirtualDest, tbRingTimeout;

        private TextBox tbVMBPassword, tbVMBEmail, tbVMBMaxLength, tbVMBPrompt;

        private ComboBox cbType, cbForwardPlan, cbUseSRTP;

        private CheckBox cbRecordCall, cbAcceptOtherID, cbMultipleCalls, cbOnlyAgentLogin, cbBlockCallerId, cbVMBOn;

        private Button btnAdd, btnEdit, btnDelete, btnOK;

        /// <summary>
        /// A field-by-field copy of a configuration item, so that an edit can be saved to the
        /// database before it replaces the item in the list.
        /// </summary>
        internal static T CloneItem<T>(T item)
        {
            return (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item, null);
        }

        /// <summary>
        /// Puts a control on the parent with its label lw pixels to the left of it (no label when lw is 0).
        /// </summary>
        internal static T AddField<T>(Control parent, T ctl, string label, int x, int y, int lw, int w) where T : Control
        {
            if (lw > 0)
            {
                Label lbl = new Label();
                lbl.AutoSize = true;
                lbl.Text = label;
                lbl.Location = new Point(x, y + 3);
                parent.Controls.Add(lbl);
            }
            else
            {
                ctl.Text = label;
            }
            ctl.Location = new Point(x + lw, y);
            ctl.Size = new Size(w, (ctl is Button) ? 38 : 20);
            parent.Controls.Add(ctl);
            return ctl;
        }

        internal static Button AddButton(Control parent, string text, Image image, int x, int y, EventHandler click)
        {
            Button btn = AddField(parent, new Button(), text, x, y, 0, 90);
            btn.Image = image;
            btn.TextImageRelation = TextImageRelation.ImageBeforeText;
            btn.UseVisualStyleBackColor = true;
            btn.Click += click;
            return btn;
        }

        private void ShowExtenList()
        {
            lvExten.Items.Clear();
            for (int i = 0; i < pbx.sip_exten.Count; i++)
            {
                ListViewItem value = new ListViewItem(pbx.sip_exten[i].UserName);
                value.SubItems.Add(pbx.sip_exten[i].RealName);
                value.SubItems.Add(cbType.Items[TypeIndex(pbx.sip_exten[i])].ToString());
                value.SubItems.Add(pbx.sip_exten[i].vmb != null ? "On" : "Off");
                lvExten.Items.Add(value);
            }
        }

        // PriorityLevel 1, 2 and 4 are the list items Normal, Supervisor and Virtual.
        private static int TypeIndex(SIPPBXExten extn)
        {
            return extn.IsSupervisorExten() ? 1 : (extn.IsVirtualExten() ? 2 : 0);
        }

        private void ExtenEdit_Load(object sender, EventArgs e)
        {
            lvExten.Columns.Clear();
            lvExten.Columns.Add("Number", 100, HorizontalAlignment.Left);
            lvExten.Columns.Add("Name", 160, HorizontalAlignment.Left);
            lvExten.Columns.Add("Type", 100, HorizontalAlignment.Left);
            lvExten.Columns.Add("Voice Mail", 80, HorizontalAlignment.Left);
            ShowExtenList();
            ShowExtenFields(new SIPPBXExten());
        }

        private void ShowExtenFields(SIPPBXExten extn)
        {
            tbUserName.Text = extn.UserName;
            tbRealName.Text = extn.RealName;
            tbPassword.Text = extn.Password;
            tbEmail.Text = extn.Email;
            tbAltPhone.Text = extn.AlternativePhoneNumber;
            tbPinCode.Text = extn.PinCode;
            cbType.SelectedIndex = TypeIndex(extn);
            tbVirtualDest.Text = extn.VirtualExtenDestAddr;
            tbRingTimeout.Text = extn.RingTimeoutSec.ToString();
            SIPPBXWinUtil.AddInboundDialplanIntoComboBox(pbx, cbForwardPlan, extn.CallForwardingPlan);
            cbUseSRTP.SelectedIndex = extn.UseSRTP;
            cbRecordCall.Checked = extn.RecordCall;
            cbAcceptOtherID.Checked = extn.bAcceptOtherID;
            cbMultipleCalls.Checked = extn.bMultipleCalls;
            cbOnlyAgentLogin.Checked = extn.bOnlyAgentLogin;
            cbBlockCallerId.Checked = extn.bBlockIncomingCallerId;
            VoiceMailBox vmb = extn.vmb ?? new VoiceMailBox();
            cbVMBOn.Checked = extn.vmb != null;
            tbVMBPassword.Text = vmb.vmbPassword;
            tbVMBEmail.Text = vmb.vmbEmailAddr;
            tbVMBMaxLength.Text = vmb.maxLengthInSecond.ToString();
            tbVMBPrompt.Text = vmb.vmbPrompt;
        }

        /// <summary>
        /// Writes the fields into the extension; the voice mail box is made anew when it is on and
        /// dropped when it is off.
        /// </summary>
        private void SaveExtenFields(SIPPBXExten extn)
        {
            extn.UserName = tbUserName.Text;
            extn.RealName = tbRealName.Text;
            extn.Password = tbPassword.Text;
            extn.Email = tbEmail.Text;
            extn.AlternativePhoneNumber = tbAltPhone.Text;
            extn.PinCode = tbPinCode.Text;
            extn.PriorityLevel = (uint)(1 << cbType.SelectedIndex);
            extn.VirtualExtenDestAddr = tbVirtualDest.Text;
            extn.RingTimeoutSec = Convert.ToInt32(tbRingTimeout.Text);
            extn.CallForwardingPlan = cbForwardPlan.Text;
            extn.UseSRTP = cbUseSRTP.SelectedIndex;
            extn.RecordCall = cbRecordCall.Checked;
            extn.bAcceptOtherID = cbAcceptOtherID.Checked;
            extn.bMultipleCalls = cbMultipleCalls.Checked;
            extn.bOnlyAgentLogin = cbOnlyAgentLogin.Checked;
            extn.bBlockIncomingCallerId = cbBlockCallerId.Checked;
            extn.vmb = null;
            if (cbVMBOn.Checked)
            {
                extn.vmb = new VoiceMailBox();
                extn.vmb.vmbExten = extn;
                extn.vmb.vmbPassword = tbVMBPassword.Text;
                extn.vmb.vmbEmailAddr = tbVMBEmail.Text;
                extn.vmb.maxLengthInSecond = Convert.ToInt32(tbVMBMaxLength.Text);
                extn.vmb.vmbPrompt = tbVMBPrompt.Text;
            }
        }

        private void lvExten_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lvExten.SelectedIndices.Count > 0)
            {
                ShowExtenFields(pbx.sip_exten[lvExten.SelectedIndices[0]]);
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            SIPPBXExten extn = new SIPPBXExten();
            SaveExtenFields(extn);
            // The number is the table's primary key, so the database refuses a number that is
            // already there.
            if (SIPPBXCFGDB.AddExtensionToDB(extn, null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                pbx.sip_exten.Add(extn);
                ShowExtenList();
            }
            else
            {
                MessageBox.Show("Cannot add the extension into DB!", "Error");
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lvExten.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            int idx = lvExten.SelectedIndices[0];
            SIPPBXExten old = pbx.sip_exten[idx];
            SIPPBXExten extn = CloneItem(old);
            SaveExtenFields(extn);
            bool bSaved;
            if (extn.UserName == old.UserName)
            {
                bSaved = SIPPBXCFGDB.UpdateExtensionInDB(extn, null, pbx, null, pbx.db_set, PBXMainForm.log);
            }
            else
            {
                // A new number is a new row: it is added first, so a number in use leaves the old
                // extension as it was.
                bSaved = SIPPBXCFGDB.AddExtensionToDB(extn, null, pbx, null, pbx.db_set, PBXMainForm.log)
                    && SIPPBXCFGDB.RemoveExtensionFromDB(old, null, pbx, null, pbx.db_set, PBXMainForm.log);
            }
            if (bSaved)
            {
                pbx.sip_exten[idx] = extn;
                ShowExtenList();
            }
            else
            {
                MessageBox.Show("Cannot update the extension in DB!", "Error");
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lvExten.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            if (MessageBox.Show("Are you sure to delete the item?", "Confirmation", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }
            if (SIPPBXCFGDB.RemoveExtensionFromDB(pbx.sip_exten[lvExten.SelectedIndices[0]], null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                pbx.sip_exten.RemoveAt(lvExten.SelectedIndices[0]);
                lvExten.Items.RemoveAt(lvExten.SelectedIndices[0]);
                return;
            }
            MessageBox.Show("Cannot remove the extension from DB!", "Error");
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            lvExten = AddField(this, new ListView(), "", 16, 12, 0, 608);
            lvExten.Height = 180;
            lvExten.FullRowSelect = true;
            lvExten.GridLines = true;
            lvExten.HideSelection = false;
            lvExten.MultiSelect = false;
            lvExten.View = View.Details;
            lvExten.SelectedIndexChanged += new EventHandler(lvExten_SelectedIndexChanged);
            tbUserName = AddField(this, new TextBox(), "Number:", 16, 206, 80, 110);
            tbRealName = AddField(this, new TextBox(), "Name:", 216, 206, 70, 110);
            tbPassword = AddField(this, new TextBox(), "Password:", 406, 206, 90, 110);
            tbEmail = AddField(this, new TextBox(), "E-mail:", 16, 234, 80, 110);
            tbAltPhone = AddField(this, new TextBox(), "Alt. phone:", 216, 234, 70, 110);
            tbPinCode = AddField(this, new TextBox(), "PIN code:", 406, 234, 90, 110);
            cbType = AddField(this, new ComboBox(), "Type:", 16, 262, 80, 110);
            cbType.DropDownStyle = ComboBoxStyle.DropDownList;
            cbType.Items.AddRange(new object[] { "Normal", "Supervisor", "Virtual" });
            tbVirtualDest = AddField(this, new TextBox(), "Virtual to:", 216, 262, 70, 110);
            tbRingTimeout = AddField(this, new TextBox(), "Ring timeout(s):", 406, 262, 90, 110);
            cbForwardPlan = AddField(this, new ComboBox(), "Forward plan:", 16, 290, 80, 110);
            cbUseSRTP = AddField(this, new ComboBox(), "SRTP:", 216, 290, 70, 110);
            cbUseSRTP.DropDownStyle = ComboBoxStyle.DropDownList;
            cbUseSRTP.Items.AddRange(new object[] { "No SRTP", "Optional", "Mandatory" });
            cbRecordCall = AddField(this, new CheckBox(), "Record calls", 16, 318, 0, 110);
            cbAcceptOtherID = AddField(this, new CheckBox(), "Accept other caller ID", 136, 318, 0, 150);
            cbMultipleCalls = AddField(this, new CheckBox(), "Multiple calls", 296, 318, 0, 110);
            cbOnlyAgentLogin = AddField(this, new CheckBox(), "Calls only with agent", 406, 318, 0, 150);
            cbBlockCallerId = AddField(this, new CheckBox(), "Block incoming caller ID", 16, 342, 0, 180);
            GroupBox gbVMB = AddField(this, new GroupBox(), "Voice Mail Box", 16, 370, 0, 608);
            gbVMB.Height = 82;
            cbVMBOn = AddField(gbVMB, new CheckBox(), "On", 10, 20, 0, 50);
            tbVMBPassword = AddField(gbVMB, new TextBox(), "Password:", 70, 20, 60, 90);
            tbVMBEmail = AddField(gbVMB, new TextBox(), "E-mail:", 230, 20, 50, 150);
            tbVMBMaxLength = AddField(gbVMB, new TextBox(), "Max sec.:", 440, 20, 60, 90);
            tbVMBPrompt = AddField(gbVMB, new TextBox(), "Greeting:", 10, 50, 60, 520);
            btnAdd = AddButton(this, "Add", global::SIPPBXGUI.Properties.Resources.Add, 16, 464, btnAdd_Click);
            btnEdit = AddButton(this, "Edit", global::SIPPBXGUI.Properties.Resources.Write_Document, 112, 464, btnEdit_Click);
            btnDelete = AddButton(this, "Delete", global::SIPPBXGUI.Properties.Resources.Remove, 208, 464, btnDelete_Click);
            btnOK = AddButton(this, "OK", global::SIPPBXGUI.Properties.Resources.green_small_check, 534, 464, btnOK_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(640, 514);
            Name = "ExtenEdit";
            Text = "Extensions";
            Load += new EventHandler(ExtenEdit_Load);
            ResumeLayout(false);
        }
    }
}
