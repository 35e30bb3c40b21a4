using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The special numbers and feature codes callers dial. OK copies the controls into pbx; the
    /// caller then writes them with UpdateSysSpecialNumberToDB.
    /// </summary>
    public class SpecialNumForm : Form
    {
        /// <summary>
        /// Must be set before the form is shown, because both Load and OK dereference it.
        /// </summary>
        public SIPPBX pbx;

        private GroupBox groupBox1;
        private Label label1;
        private TextBox tbVMBCode;
        private Label label2;
        private TextBox tbACDNumber;
        private Label label3;
        private TextBox tbAgentLoginNumber;
        private Label label4;
        private TextBox tbAgentLogoutNumber;
        private Label label5;
        private TextBox tbPickupShortcode;
        private Label label6;
        private TextBox tbBlindTransCode;
        private Label label7;
        private TextBox tbConsultTransCode;
        private Label label8;
        private TextBox tbTrunkBlindTransCode;
        private Label label9;
        private TextBox tbTrunkConsultTransCode;
        private Label label10;
        private TextBox tbTrunkHookFlashCode;
        private Label label11;
        private TextBox tbMagicCancelCode;
        private GroupBox groupBox2;
        private Button btnOK;
        private Button btnCancel;
        private IContainer components = null;

        public SpecialNumForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each box shows the current pbx value. Only OK writes back, so Cancel or closing the
        /// window leaves every code unchanged.
        /// </summary>
        private void SpecialNumForm_Load(object sender, EventArgs e)
        {
            tbVMBCode.Text = pbx.vmb_code;
            tbACDNumber.Text = pbx.acd_number;
            tbAgentLoginNumber.Text = pbx.agent_login_number;
            tbAgentLogoutNumber.Text = pbx.agent_logout_number;
            tbPickupShortcode.Text = pbx.pickup_shortcode;
            tbBlindTransCode.Text = pbx.blindtrans_code;
            tbConsultTransCode.Text = pbx.consulttrans_code;
            tbTrunkBlindTransCode.Text = pbx.trunk_blindtrans_code;
            tbTrunkConsultTransCode.Text = pbx.trunk_consulttrans_code;
            tbTrunkHookFlashCode.Text = pbx.trunk_hook_flash_code;
            tbMagicCancelCode.Text = pbx.magic_cancel_code;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Each box maps to the pbx field of the same meaning, and codes are stored exactly as
            // typed, so empty text stores an empty string. None of these assignments reads
            // another, so their order does not matter.
            pbx.vmb_code = tbVMBCode.Text;
            pbx.acd_number = tbACDNumber.Text;
            pbx.agent_login_number = tbAgentLoginNumber.Text;
            pbx.agent_logout_number = tbAgentLogoutNumber.Text;
            pbx.pickup_shortcode = tbPickupShortcode.Text;
            pbx.blindtrans_code = tbBlindTransCode.Text;
            pbx.consulttrans_code = tbConsultTransCode.Text;
            pbx.trunk_blindtrans_code = tbTrunkBlindTransCode.Text;
            pbx.trunk_consulttrans_code = tbTrunkConsultTransCode.Text;
            pbx.trunk_hook_flash_code = tbTrunkHookFlashCode.Text;
            pbx.magic_cancel_code = tbMagicCancelCode.Text;
            // An OK result from ShowDialog tells the caller to persist the codes with
            // UpdateSysSpecialNumberToDB. A Cancel result returns without that.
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
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox();
            this.label1 = new Label();
            this.tbVMBCode = new TextBox();
            this.label2 = new Label();
            this.tbACDNumber = new TextBox();
            this.label3 = new Label();
            this.tbAgentLoginNumber = new TextBox();
            this.label4 = new Label();
            this.tbAgentLogoutNumber = new TextBox();
            this.label5 = new Label();
            this.tbPickupShortcode = new TextBox();
            this.label6 = new Label();
            this.tbBlindTransCode = new TextBox();
            this.label7 = new Label();
            this.tbConsultTransCode = new TextBox();
            this.label8 = new Label();
            this.tbTrunkBlindTransCode = new TextBox();
            this.label9 = new Label();
            this.tbTrunkConsultTransCode = new TextBox();
            this.label10 = new Label();
            this.tbTrunkHookFlashCode = new TextBox();
            this.label11 = new Label();
            this.tbMagicCancelCode = new TextBox();
            this.groupBox2 = new GroupBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 23);
            this.label1.Text = "Voicemail:";
            this.tbVMBCode.Location = new Point(192, 20);
            this.tbVMBCode.Name = "tbVMBCode";
            this.tbVMBCode.Size = new Size(190, 20);
            this.tbVMBCode.TabIndex = 0;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 49);
            this.label2.Text = "ACD:";
            this.tbACDNumber.Location = new Point(192, 46);
            this.tbACDNumber.Name = "tbACDNumber";
            this.tbACDNumber.Size = new Size(190, 20);
            this.tbACDNumber.TabIndex = 1;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 75);
            this.label3.Text = "Agent log-in:";
            this.tbAgentLoginNumber.Location = new Point(192, 72);
            this.tbAgentLoginNumber.Name = "tbAgentLoginNumber";
            this.tbAgentLoginNumber.Size = new Size(190, 20);
            this.tbAgentLoginNumber.TabIndex = 2;
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 101);
            this.label4.Text = "Agent log-out:";
            this.tbAgentLogoutNumber.Location = new Point(192, 98);
            this.tbAgentLogoutNumber.Name = "tbAgentLogoutNumber";
            this.tbAgentLogoutNumber.Size = new Size(190, 20);
            this.tbAgentLogoutNumber.TabIndex = 3;
            this.label5.AutoSize = true;
            this.label5.Location = new Point(12, 127);
            this.label5.Text = "Call pickup:";
            this.tbPickupShortcode.Location = new Point(192, 124);
            this.tbPickupShortcode.Name = "tbPickupShortcode";
            this.tbPickupShortcode.Size = new Size(190, 20);
            this.tbPickupShortcode.TabIndex = 4;
            this.label6.AutoSize = true;
            this.label6.Location = new Point(12, 153);
            this.label6.Text = "Blind transfer:";
            this.tbBlindTransCode.Location = new Point(192, 150);
            this.tbBlindTransCode.Name = "tbBlindTransCode";
            this.tbBlindTransCode.Size = new Size(190, 20);
            this.tbBlindTransCode.TabIndex = 5;
            this.label7.AutoSize = true;
            this.label7.Location = new Point(12, 179);
            this.label7.Text = "Consultative transfer:";
            this.tbConsultTransCode.Location = new Point(192, 176);
            this.tbConsultTransCode.Name = "tbConsultTransCode";
            this.tbConsultTransCode.Size = new Size(190, 20);
            this.tbConsultTransCode.TabIndex = 6;
            this.label8.AutoSize = true;
            this.label8.Location = new Point(12, 205);
            this.label8.Text = "Trunk blind transfer:";
            this.tbTrunkBlindTransCode.Location = new Point(192, 202);
            this.tbTrunkBlindTransCode.Name = "tbTrunkBlindTransCode";
            this.tbTrunkBlindTransCode.Size = new Size(190, 20);
            this.tbTrunkBlindTransCode.TabIndex = 7;
            this.label9.AutoSize = true;
            this.label9.Location = new Point(12, 231);
            this.label9.Text = "Trunk consultative transfer:";
            this.tbTrunkConsultTransCode.Location = new Point(192, 228);
            this.tbTrunkConsultTransCode.Name = "tbTrunkConsultTransCode";
            this.tbTrunkConsultTransCode.Size = new Size(190, 20);
            this.tbTrunkConsultTransCode.TabIndex = 8;
            this.label10.AutoSize = true;
            this.label10.Location = new Point(12, 257);
            this.label10.Text = "Trunk hook flash:";
            this.tbTrunkHookFlashCode.Location = new Point(192, 254);
            this.tbTrunkHookFlashCode.Name = "tbTrunkHookFlashCode";
            this.tbTrunkHookFlashCode.Size = new Size(190, 20);
            this.tbTrunkHookFlashCode.TabIndex = 9;
            this.label11.AutoSize = true;
            this.label11.Location = new Point(12, 283);
            this.label11.Text = "Cancel:";
            this.tbMagicCancelCode.Location = new Point(192, 280);
            this.tbMagicCancelCode.Name = "tbMagicCancelCode";
            this.tbMagicCancelCode.Size = new Size(190, 20);
            this.tbMagicCancelCode.TabIndex = 10;
            this.groupBox1.Controls.AddRange(new Control[] { this.label1, this.tbVMBCode, this.label2, this.tbACDNumber, this.label3, this.tbAgentLoginNumber, this.label4, this.tbAgentLogoutNumber, this.label5, this.tbPickupShortcode, this.label6, this.tbBlindTransCode, this.label7, this.tbConsultTransCode, this.label8, this.tbTrunkBlindTransCode, this.label9, this.tbTrunkConsultTransCode, this.label10, this.tbTrunkHookFlashCode, this.label11, this.tbMagicCancelCode });
            this.groupBox1.Location = new Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(400, 310);
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Special Numbers";
            this.groupBox2.Location = new Point(12, 328);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(400, 8);
            this.groupBox2.TabStop = false;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(92, 342);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 11;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(240, 342);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(424, 387);
            this.Controls.AddRange(new Control[] { this.groupBox1, this.groupBox2, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "SpecialNumForm";
            this.Text = "Special Numbers";
            this.Load += new EventHandler(this.SpecialNumForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
