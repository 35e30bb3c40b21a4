using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Edits one parking slot: its name and number and the other fields cfg_parkingslots stores.
    /// OK writes them into ps; ParkingSlotList then saves ps to the database.
    /// </summary>
    public class ParkingSlotEdit : Form
    {
        public ParkingSlotEdit()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both must be set before the form loads.
        /// </summary>
        public SIPPBX pbx;

        /// <summary>
        /// ps is edited in place. When editing, it is the same object that sits in
        /// pbx.sip_parkingslots.
        /// </summary>
        public SIPPBXParkingSlot ps;

        private IContainer components = null;

        private TextBox tbName, tbDTMF, tbMOHDir, tbDPDTMF, tbWaitTimeout, tbWaitTimeoutTo, tbVMBDTMF;

        private TextBox tbVMBPassword, tbVMBEmail, tbVMBMaxLength, tbVMBPrompt;

        private ComboBox cbDPName;

        private CheckBox cbPlayMOH, cbVMBOn;

        private Button btnOK, btnCancel;

        private void ParkingSlotEdit_Load(object sender, EventArgs e)
        {
            tbName.Text = ps.psName;
            tbDTMF.Text = ps.psDTMF;
            cbPlayMOH.Checked = ps.playMOH;
            tbMOHDir.Text = ps.mohDir;
            tbDPDTMF.Text = ps.dpDTMF;
            SIPPBXWinUtil.AddInboundDialplanIntoComboBox(pbx, cbDPName, ps.dpName);
            tbWaitTimeout.Text = ps.waitTimeout.ToString();
            tbWaitTimeoutTo.Text = ps.waitTimeoutTo;
            tbVMBDTMF.Text = ps.vmbDTMF;
            // A null vmb means the slot has no voice mailbox. The placeholder only fills the
            // fields, and On shows whether a mailbox exists.
            VoiceMailBox vmb = ps.vmb ?? new VoiceMailBox();
            cbVMBOn.Checked = ps.vmb != null;
            tbVMBPassword.Text = vmb.vmbPassword;
            tbVMBEmail.Text = vmb.vmbEmailAddr;
            tbVMBMaxLength.Text = vmb.maxLengthInSecond.ToString();
            tbVMBPrompt.Text = vmb.vmbPrompt;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            ps.psName = tbName.Text;
            ps.psDTMF = tbDTMF.Text;
            ps.playMOH = cbPlayMOH.Checked;
            ps.mohDir = tbMOHDir.Text;
            ps.dpDTMF = tbDPDTMF.Text;
            // The combo's text is stored, so an empty box stores an empty dial plan name.
            ps.dpName = cbDPName.Text;
            // Convert.ToInt32 throws FormatException for empty or non-numeric text and
            // OverflowException beyond the int range. A throw here leaves the fields above already
            // written into ps.
            ps.waitTimeout = Convert.ToInt32(tbWaitTimeout.Text);
            ps.waitTimeoutTo = tbWaitTimeoutTo.Text;
            ps.vmbDTMF = tbVMBDTMF.Text;
            // The mailbox is rebuilt from the fields on each OK. With On unticked, vmb stays null.
            ps.vmb = null;
            if (cbVMBOn.Checked)
            {
                ps.vmb = new VoiceMailBox();
                ps.vmb.vmbPassword = tbVMBPassword.Text;
                ps.vmb.vmbEmailAddr = tbVMBEmail.Text;
                // The same conversion rules apply here as for the wait timeout.
                ps.vmb.maxLengthInSecond = Convert.ToInt32(tbVMBMaxLength.Text);
                ps.vmb.vmbPrompt = tbVMBPrompt.Text;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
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
            tbName = ExtenEdit.AddField(this, new TextBox(), "Name:", 16, 16, 100, 140);
            tbDTMF = ExtenEdit.AddField(this, new TextBox(), "Number:", 270, 16, 100, 140);
            cbPlayMOH = ExtenEdit.AddField(this, new CheckBox(), "Play music on hold", 16, 44, 0, 140);
            tbMOHDir = ExtenEdit.AddField(this, new TextBox(), "Music folder:", 170, 44, 80, 260);
            tbDPDTMF = ExtenEdit.AddField(this, new TextBox(), "Dial plan key:", 16, 72, 100, 140);
            cbDPName = ExtenEdit.AddField(this, new ComboBox(), "Dial plan:", 270, 72, 100, 140);
            tbWaitTimeout = ExtenEdit.AddField(this, new TextBox(), "Wait timeout(s):", 16, 100, 100, 140);
            tbWaitTimeoutTo = ExtenEdit.AddField(this, new TextBox(), "Timeout to:", 270, 100, 100, 140);
            GroupBox gbVMB = ExtenEdit.AddField(this, new GroupBox(), "Voice Mail Box", 16, 130, 0, 494);
            gbVMB.Height = 108;
            cbVMBOn = ExtenEdit.AddField(gbVMB, new CheckBox(), "On", 10, 20, 0, 50);
            tbVMBDTMF = ExtenEdit.AddField(gbVMB, new TextBox(), "Key:", 70, 20, 40, 80);
            tbVMBPassword = ExtenEdit.AddField(gbVMB, new TextBox(), "Password:", 200, 20, 60, 90);
            tbVMBEmail = ExtenEdit.AddField(gbVMB, new TextBox(), "E-mail:", 10, 48, 60, 200);
            tbVMBMaxLength = ExtenEdit.AddField(gbVMB, new TextBox(), "Max sec.:", 280, 48, 60, 90);
            tbVMBPrompt = ExtenEdit.AddField(gbVMB, new TextBox(), "Greeting:", 10, 76, 60, 410);
            btnOK = ExtenEdit.AddButton(this, "OK", global::SIPPBXGUI.Properties.Resources.green_small_check, 150, 250, btnOK_Click);
            btnCancel = ExtenEdit.AddButton(this, "Cancel", global::SIPPBXGUI.Properties.Resources.cancel2, 280, 250, btnCancel_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(526, 300);
            Name = "ParkingSlotEdit";
            Text = "Parking Slot";
            Load += new EventHandler(ParkingSlotEdit_Load);
            ResumeLayout(false);
        }
    }
}
