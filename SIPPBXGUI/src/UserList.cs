using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SIPPBXGUI
{
    /// <summary>
    /// Edits the window's users and their permits on a copy of mainForm.Users. OK puts the copy
    /// into mainForm and saves it with SaveConfigToRegistry, which the next start reads back.
    /// </summary>
    public class UserList : Form
    {
        public PBXMainForm mainForm;

        /// <summary>
        /// This is a working copy. mainForm.Users is replaced only on OK, so Cancel discards every
        /// add, edit and delete.
        /// </summary>
        private List<UserAcct> users;

        private ListView lvUsers;
        private Label label1;
        private Label label2;
        private Label label3;
        private TextBox tbUserName;
        private TextBox tbPassword;
        private ComboBox cbPermit;
        private CheckBox cbUserPermitEnabled;
        private Button btnAdd;
        private Button btnEdit;
        private Button btnDelete;
        private Button btnOK;
        private Button btnCancel;
        private GroupBox groupBox1;
        private IContainer components = null;

        public UserList()
        {
            users = new List<UserAcct>();
            InitializeComponent();
        }

        private void ShowUserList()
        {
            lvUsers.Items.Clear();
            for (int i = 0; i < users.Count; i++)
            {
                ListViewItem value = new ListViewItem(users[i].userName);
                // permit indexes cbPermit.Items directly, so a value outside 0..2 throws here.
                value.SubItems.Add(cbPermit.Items[users[i].permit].ToString());
                lvUsers.Items.Add(value);
            }
        }

        private void UserList_Load(object sender, EventArgs e)
        {
            lvUsers.Columns.Clear();
            lvUsers.Columns.Add("User Name", 160, HorizontalAlignment.Left);
            lvUsers.Columns.Add("Permit", 160, HorizontalAlignment.Left);
            for (int i = 0; i < mainForm.Users.Count; i++)
            {
                // Fresh objects are made so that btnEdit, which changes accounts in place, cannot
                // reach mainForm.Users before OK.
                UserAcct acct = new UserAcct();
                acct.userName = mainForm.Users[i].userName;
                acct.passWord = mainForm.Users[i].passWord;
                acct.permit = mainForm.Users[i].permit;
                users.Add(acct);
            }
            cbUserPermitEnabled.Checked = (mainForm.UserPermitEnabled == 1);
            // Starting at "All menus" means an added user always gets a permit of 0..2, never -1.
            cbPermit.SelectedIndex = 0;
            ShowUserList();
        }

        private void lvUsers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The event also fires when the selection is cleared, as happens on Items.Clear, so
            // the boxes keep what was typed.
            if (lvUsers.SelectedIndices.Count < 1) return;
            // Rows are built in the same order as users, so a row index is also a list index.
            UserAcct acct = users[lvUsers.SelectedIndices[0]];
            tbUserName.Text = acct.userName;
            tbPassword.Text = acct.passWord;
            cbPermit.SelectedIndex = acct.permit;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            if (tbUserName.Text.Length == 0)
            {
                MessageBox.Show("Please enter a user name!", "Error");
                return;
            }
            UserAcct acct = new UserAcct();
            acct.userName = tbUserName.Text;
            acct.passWord = tbPassword.Text;
            acct.permit = cbPermit.SelectedIndex;
            users.Add(acct);
            ShowUserList();
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lvUsers.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            UserAcct acct = users[lvUsers.SelectedIndices[0]];
            acct.userName = tbUserName.Text;
            acct.passWord = tbPassword.Text;
            acct.permit = cbPermit.SelectedIndex;
            ShowUserList();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lvUsers.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            users.RemoveAt(lvUsers.SelectedIndices[0]);
            ShowUserList();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The working objects themselves move into mainForm.Users, which ends up holding
            // exactly the dialog's list.
            mainForm.Users.Clear();
            mainForm.Users.AddRange(users);
            mainForm.UserPermitEnabled = cbUserPermitEnabled.Checked ? 1 : 0;
            // Saving at once lets the next start read these users and the login flag back.
            mainForm.SaveConfigToRegistry();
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
            this.lvUsers = new ListView();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.tbUserName = new TextBox();
            this.tbPassword = new TextBox();
            this.cbPermit = new ComboBox();
            this.cbUserPermitEnabled = new CheckBox();
            this.btnAdd = new Button();
            this.btnEdit = new Button();
            this.btnDelete = new Button();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox1 = new GroupBox();
            this.SuspendLayout();
            this.lvUsers.FullRowSelect = true;
            this.lvUsers.GridLines = true;
            this.lvUsers.HideSelection = false;
            this.lvUsers.Location = new Point(16, 12);
            this.lvUsers.MultiSelect = false;
            this.lvUsers.Name = "lvUsers";
            this.lvUsers.Size = new Size(420, 170);
            this.lvUsers.TabIndex = 0;
            this.lvUsers.View = View.Details;
            this.lvUsers.SelectedIndexChanged += new EventHandler(this.lvUsers_SelectedIndexChanged);
            this.label1.AutoSize = true;
            this.label1.Location = new Point(16, 195);
            this.label1.Text = "User name:";
            this.tbUserName.Location = new Point(100, 192);
            this.tbUserName.Name = "tbUserName";
            this.tbUserName.Size = new Size(150, 20);
            this.tbUserName.TabIndex = 1;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(16, 221);
            this.label2.Text = "Password:";
            this.tbPassword.Location = new Point(100, 218);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new Size(150, 20);
            this.tbPassword.TabIndex = 2;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(16, 247);
            this.label3.Text = "Permit:";
            this.cbPermit.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbPermit.Items.AddRange(new object[] { "All menus", "Operator", "Report viewer" });
            this.cbPermit.Location = new Point(100, 244);
            this.cbPermit.Name = "cbPermit";
            this.cbPermit.Size = new Size(150, 21);
            this.cbPermit.TabIndex = 3;
            this.btnAdd.Image = SIPPBXGUI.Properties.Resources.Add;
            this.btnAdd.Location = new Point(290, 190);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new Size(90, 32);
            this.btnAdd.TabIndex = 4;
            this.btnAdd.Text = "Add";
            this.btnAdd.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnAdd.Click += new EventHandler(this.btnAdd_Click);
            this.btnEdit.Image = SIPPBXGUI.Properties.Resources.Write_Document;
            this.btnEdit.Location = new Point(290, 226);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new Size(90, 32);
            this.btnEdit.TabIndex = 5;
            this.btnEdit.Text = "Edit";
            this.btnEdit.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnEdit.Click += new EventHandler(this.btnEdit_Click);
            this.btnDelete.Image = SIPPBXGUI.Properties.Resources.Remove;
            this.btnDelete.Location = new Point(290, 262);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new Size(90, 32);
            this.btnDelete.TabIndex = 6;
            this.btnDelete.Text = "Delete";
            this.btnDelete.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnDelete.Click += new EventHandler(this.btnDelete_Click);
            this.cbUserPermitEnabled.AutoSize = true;
            this.cbUserPermitEnabled.Location = new Point(16, 300);
            this.cbUserPermitEnabled.Name = "cbUserPermitEnabled";
            this.cbUserPermitEnabled.TabIndex = 7;
            this.cbUserPermitEnabled.Text = "Users must log in at start (user permissions on)";
            this.groupBox1.Location = new Point(16, 322);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(420, 8);
            this.groupBox1.TabStop = false;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(120, 338);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 8;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(240, 338);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(452, 382);
            this.Controls.AddRange(new Control[] { this.lvUsers, this.label1, this.tbUserName, this.label2, this.tbPassword, this.label3, this.cbPermit,
                this.btnAdd, this.btnEdit, this.btnDelete, this.cbUserPermitEnabled, this.groupBox1, this.btnOK, this.btnCancel });
            this.Name = "UserList";
            this.Text = "User Permissions";
            this.Load += new EventHandler(this.UserList_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
