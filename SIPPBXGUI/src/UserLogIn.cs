using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SIPPBXGUI
{
    /// <summary>
    /// The log-in prompt. It only takes the name and password; PBXMainForm_Load matches them
    /// against its user list.
    /// </summary>
    public class UserLogIn : Form
    {
        /// <summary>
        /// Both fields stay empty unless OK is pressed, so after Cancel, Escape or closing the
        /// window the caller reads empty strings.
        /// </summary>
        public string userName;
        public string passWord;

        private Label label1;
        private Label label2;
        private TextBox tbUserName;
        private TextBox tbPassword;
        private Button btnOK;
        private Button btnCancel;
        private IContainer components = null;

        public UserLogIn()
        {
            userName = "";
            passWord = "";
            InitializeComponent();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The text is copied before DialogResult is set, because setting it on a modal dialog
            // ends ShowDialog, and the values must be in place when it returns.
            userName = tbUserName.Text;
            passWord = tbPassword.Text;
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
            this.label1 = new Label();
            this.label2 = new Label();
            this.tbUserName = new TextBox();
            this.tbPassword = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(20, 22);
            this.label1.Text = "User name:";
            this.tbUserName.Location = new Point(100, 19);
            this.tbUserName.Name = "tbUserName";
            this.tbUserName.Size = new Size(170, 20);
            this.tbUserName.TabIndex = 0;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(20, 52);
            this.label2.Text = "Password:";
            this.tbPassword.Location = new Point(100, 49);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new Size(170, 20);
            this.tbPassword.TabIndex = 1;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(50, 88);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(160, 88);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(300, 135);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbUserName);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tbPassword);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "UserLogIn";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "User Log In";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
