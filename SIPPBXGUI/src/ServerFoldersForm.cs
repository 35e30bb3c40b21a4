using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The folders the service works in. OK copies the controls into pbx; the caller then writes
    /// them with UpdateSysServerFoldersToDB.
    /// </summary>
    public class ServerFoldersForm : Form
    {
        /// <summary>
        /// Must be set before the form is shown, because both Load and OK dereference it.
        /// </summary>
        public SIPPBX pbx;

        private GroupBox groupBox1;
        private Label label1;
        private TextBox tbRecordDir;
        private Label label2;
        private TextBox tbVMBDir;
        private Label label3;
        private TextBox tbPluginDir;
        private Label label4;
        private TextBox tbMOHDir;
        private Label label5;
        private TextBox tbLogDir;
        private Label label6;
        private TextBox tbReportDir;
        private GroupBox groupBox2;
        private Button btnOK;
        private Button btnCancel;
        private IContainer components = null;

        public ServerFoldersForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only OK writes back, so Cancel or closing the window leaves pbx as it was.
        /// </summary>
        private void ServerFoldersForm_Load(object sender, EventArgs e)
        {
            tbRecordDir.Text = pbx.record_dir;
            tbVMBDir.Text = pbx.vmb_dir;
            tbPluginDir.Text = pbx.plugin_dir;
            tbMOHDir.Text = pbx.moh_dir;
            tbLogDir.Text = pbx.log_dir;
            tbReportDir.Text = pbx.report_dir;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Text is stored exactly as typed, and an empty box stores an empty string.
            pbx.record_dir = tbRecordDir.Text;
            pbx.vmb_dir = tbVMBDir.Text;
            pbx.plugin_dir = tbPluginDir.Text;
            pbx.moh_dir = tbMOHDir.Text;
            pbx.log_dir = tbLogDir.Text;
            pbx.report_dir = tbReportDir.Text;
            // An OK result from ShowDialog is the caller's signal to write the folders with
            // UpdateSysServerFoldersToDB.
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
            this.tbRecordDir = new TextBox();
            this.label2 = new Label();
            this.tbVMBDir = new TextBox();
            this.label3 = new Label();
            this.tbPluginDir = new TextBox();
            this.label4 = new Label();
            this.tbMOHDir = new TextBox();
            this.label5 = new Label();
            this.tbLogDir = new TextBox();
            this.label6 = new Label();
            this.tbReportDir = new TextBox();
            this.groupBox2 = new GroupBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 23);
            this.label1.Text = "Recordings:";
            this.tbRecordDir.Location = new Point(162, 20);
            this.tbRecordDir.Name = "tbRecordDir";
            this.tbRecordDir.Size = new Size(320, 20);
            this.tbRecordDir.TabIndex = 0;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 49);
            this.label2.Text = "Voicemail:";
            this.tbVMBDir.Location = new Point(162, 46);
            this.tbVMBDir.Name = "tbVMBDir";
            this.tbVMBDir.Size = new Size(320, 20);
            this.tbVMBDir.TabIndex = 1;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 75);
            this.label3.Text = "Plugins:";
            this.tbPluginDir.Location = new Point(162, 72);
            this.tbPluginDir.Name = "tbPluginDir";
            this.tbPluginDir.Size = new Size(320, 20);
            this.tbPluginDir.TabIndex = 2;
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 101);
            this.label4.Text = "Music on hold:";
            this.tbMOHDir.Location = new Point(162, 98);
            this.tbMOHDir.Name = "tbMOHDir";
            this.tbMOHDir.Size = new Size(320, 20);
            this.tbMOHDir.TabIndex = 3;
            this.label5.AutoSize = true;
            this.label5.Location = new Point(12, 127);
            this.label5.Text = "Logs:";
            this.tbLogDir.Location = new Point(162, 124);
            this.tbLogDir.Name = "tbLogDir";
            this.tbLogDir.Size = new Size(320, 20);
            this.tbLogDir.TabIndex = 4;
            this.label6.AutoSize = true;
            this.label6.Location = new Point(12, 153);
            this.label6.Text = "Reports (CDR text files):";
            this.tbReportDir.Location = new Point(162, 150);
            this.tbReportDir.Name = "tbReportDir";
            this.tbReportDir.Size = new Size(320, 20);
            this.tbReportDir.TabIndex = 5;
            this.groupBox1.Controls.AddRange(new Control[] { this.label1, this.tbRecordDir, this.label2, this.tbVMBDir, this.label3, this.tbPluginDir, this.label4, this.tbMOHDir, this.label5, this.tbLogDir, this.label6, this.tbReportDir });
            this.groupBox1.Location = new Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(500, 180);
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Folders";
            this.groupBox2.Location = new Point(12, 198);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(500, 8);
            this.groupBox2.TabStop = false;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(142, 212);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 6;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(290, 212);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(524, 257);
            this.Controls.AddRange(new Control[] { this.groupBox1, this.groupBox2, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "ServerFoldersForm";
            this.Text = "Server Folders";
            this.Load += new EventHandler(this.ServerFoldersForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
