using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Shows who the licence is for and takes a licence key. OK only puts the typed key into
    /// pbx.PBXLicKey; the caller stores it (UpdateSysRegLicKeyToDB) and the service checks it at
    /// its next start. Until then, and without a valid key, the free-version limits stay.
    /// </summary>
    public class RegLicForm : Form
    {
        /// <summary>
        /// Must be set before the form is shown, because Load reads its licence fields.
        /// </summary>
        public SIPPBX pbx;
        public PBXMainForm parent_form;

        private Label label1;
        private Label label2;
        private Label label3;
        private Label lbLicOwner;
        private Label lbLicExpDate;
        private TextBox tbLicKey;
        private Button btnOK;
        private Button btnCancel;
        private IContainer components = null;

        public RegLicForm()
        {
            InitializeComponent();
        }

        private void RegLicForm_Load(object sender, EventArgs e)
        {
            // The owner is shown only for a licensed build with a non-empty owner. Otherwise the
            // free-version text is shown.
            if (pbx.LicOwner.Length > 0 && !pbx.bFreeVersion)
                lbLicOwner.Text = pbx.LicOwner;
            else
                lbLicOwner.Text = "Free version (no licence)";
            lbLicExpDate.Text = pbx.LicExpDate;
            tbLicKey.Text = pbx.PBXLicKey;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The key is trimmed, and a blank box gives an empty key. Nothing is saved here; the
            // caller does that after OK.
            pbx.PBXLicKey = tbLicKey.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Esc also ends here, because this button is the form's CancelButton.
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
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.lbLicOwner = new Label();
            this.lbLicExpDate = new Label();
            this.tbLicKey = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(20, 20);
            this.label1.Text = "Licensed to:";
            this.lbLicOwner.AutoSize = true;
            this.lbLicOwner.Location = new Point(120, 20);
            this.lbLicOwner.Name = "lbLicOwner";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(20, 45);
            this.label2.Text = "Expires:";
            this.lbLicExpDate.AutoSize = true;
            this.lbLicExpDate.Location = new Point(120, 45);
            this.lbLicExpDate.Name = "lbLicExpDate";
            this.label3.AutoSize = true;
            this.label3.Location = new Point(20, 73);
            this.label3.Text = "Licence key:";
            this.tbLicKey.Location = new Point(120, 70);
            this.tbLicKey.Name = "tbLicKey";
            this.tbLicKey.Size = new Size(300, 20);
            this.tbLicKey.TabIndex = 0;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(110, 108);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(240, 108);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(440, 155);
            this.Controls.AddRange(new Control[] { this.label1, this.lbLicOwner, this.label2, this.lbLicExpDate, this.label3, this.tbLicKey, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "RegLicForm";
            this.Text = "Register Licence";
            this.Load += new EventHandler(this.RegLicForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
