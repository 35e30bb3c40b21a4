using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The IP filters of pbx.IPFilterList (table cfg_security). Add, Edit and Delete write the
    /// database first and change the in-memory list only when that succeeds.
    /// </summary>
    public class SecurityList : Form
    {
        public SIPPBX pbx;

        private ListView lvSecurity;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private ComboBox cbWhiteOrBlack;
        private ComboBox cbFilterType;
        private TextBox tbIPAddr;
        private TextBox tbCallID;
        private TextBox tbMACAddr;
        private Button btnAdd;
        private Button btnEdit;
        private Button btnDelete;
        private Button btnOK;
        private GroupBox groupBox1;
        private IContainer components = null;

        public SecurityList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The first column holds each filter's DBIdx, by which Edit and Delete find it.
        /// </summary>
        private void ShowSecurityList()
        {
            // The list is rebuilt in full after every change, in IPFilterList order.
            lvSecurity.Items.Clear();
            for (int i = 0; i < pbx.IPFilterList.Count; i++)
            {
                IPFilter ft = pbx.IPFilterList[i];
                ListViewItem value = new ListViewItem(ft.DBIdx.ToString());
                // WhiteOrBlack and FilterType are indexes into the combo items, so they must be
                // 0–1 and 0–2. Any other stored value makes this line throw and stops the list
                // partway.
                value.SubItems.Add(cbWhiteOrBlack.Items[ft.WhiteOrBlack].ToString());
                value.SubItems.Add(cbFilterType.Items[ft.FilterType].ToString());
                value.SubItems.Add(ft.IPAddr);
                value.SubItems.Add(ft.CallID);
                value.SubItems.Add(ft.MACAddr);
                lvSecurity.Items.Add(value);
            }
        }

        private void SecurityList_Load(object sender, EventArgs e)
        {
            lvSecurity.Columns.Clear();
            lvSecurity.Columns.Add("ID", 40, HorizontalAlignment.Left);
            lvSecurity.Columns.Add("List", 80, HorizontalAlignment.Left);
            lvSecurity.Columns.Add("Filter", 90, HorizontalAlignment.Left);
            lvSecurity.Columns.Add("IP Address", 120, HorizontalAlignment.Left);
            lvSecurity.Columns.Add("Call ID", 120, HorizontalAlignment.Left);
            lvSecurity.Columns.Add("MAC Address", 120, HorizontalAlignment.Left);
            // A DropDownList starts with SelectedIndex -1. Without these lines, Add would store
            // -1, which the list display cannot use as an index.
            cbWhiteOrBlack.SelectedIndex = 0;
            cbFilterType.SelectedIndex = 0;
            ShowSecurityList();
        }

        private IPFilter GetSelectedFilter()
        {
            if (lvSecurity.SelectedItems.Count < 1) return null;
            // The ID column text is parsed back to an int. Every caller treats a null result,
            // whether from no selection or from the lookup, as nothing selected.
            return pbx.getSecurityFilterByID(int.Parse(lvSecurity.SelectedItems[0].Text));
        }

        private void lvSecurity_SelectedIndexChanged(object sender, EventArgs e)
        {
            IPFilter ft = GetSelectedFilter();
            // With nothing selected, the fields keep their last values, and the next Add uses
            // them.
            if (ft == null) return;
            cbWhiteOrBlack.SelectedIndex = ft.WhiteOrBlack;
            cbFilterType.SelectedIndex = ft.FilterType;
            tbIPAddr.Text = ft.IPAddr;
            tbCallID.Text = ft.CallID;
            tbMACAddr.Text = ft.MACAddr;
        }

        private void SetFilterFromFields(IPFilter ft)
        {
            ft.WhiteOrBlack = cbWhiteOrBlack.SelectedIndex;
            ft.FilterType = cbFilterType.SelectedIndex;
            // The text is stored as typed, with no trimming or format check.
            ft.IPAddr = tbIPAddr.Text;
            ft.CallID = tbCallID.Text;
            ft.MACAddr = tbMACAddr.Text;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            IPFilter ft = new IPFilter();
            // The id is set before the database write, so the stored row and the list entry carry
            // the same DBIdx.
            ft.DBIdx = pbx.getSecurityFilterMaxID();
            SetFilterFromFields(ft);
            if (SIPPBXCFGDB.AddSecurityFilterToDB(ft, null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                pbx.IPFilterList.Add(ft);
                ShowSecurityList();
            }
            else
            {
                MessageBox.Show("Cannot add the filter into DB!", "Error");
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            IPFilter ft = GetSelectedFilter();
            if (ft == null)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            // Edit writes a fresh copy, so the filter in IPFilterList stays unchanged if the
            // database update fails. Only on success are the same field values copied into it.
            IPFilter newFt = new IPFilter();
            newFt.DBIdx = ft.DBIdx;
            SetFilterFromFields(newFt);
            if (SIPPBXCFGDB.UpdateSecurityFilterInDB(newFt, null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                SetFilterFromFields(ft);
                ShowSecurityList();
            }
            else
            {
                MessageBox.Show("Cannot update the filter in DB!", "Error");
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            IPFilter ft = GetSelectedFilter();
            if (ft == null)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            if (MessageBox.Show("Are you sure to delete the item?", "Confirmation", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }
            if (SIPPBXCFGDB.RemoveSecurityFilterFromDB(ft, null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                pbx.IPFilterList.Remove(ft);
                ShowSecurityList();
                return;
            }
            MessageBox.Show("Cannot remove the filter from DB!", "Error");
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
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
            this.lvSecurity = new ListView();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.label5 = new Label();
            this.cbWhiteOrBlack = new ComboBox();
            this.cbFilterType = new ComboBox();
            this.tbIPAddr = new TextBox();
            this.tbCallID = new TextBox();
            this.tbMACAddr = new TextBox();
            this.btnAdd = new Button();
            this.btnEdit = new Button();
            this.btnDelete = new Button();
            this.btnOK = new Button();
            this.groupBox1 = new GroupBox();
            this.SuspendLayout();
            this.lvSecurity.FullRowSelect = true;
            this.lvSecurity.GridLines = true;
            this.lvSecurity.HideSelection = false;
            this.lvSecurity.Location = new Point(16, 12);
            this.lvSecurity.MultiSelect = false;
            this.lvSecurity.Name = "lvSecurity";
            this.lvSecurity.Size = new Size(600, 200);
            this.lvSecurity.TabIndex = 0;
            this.lvSecurity.View = View.Details;
            this.lvSecurity.SelectedIndexChanged += new EventHandler(this.lvSecurity_SelectedIndexChanged);
            this.label1.AutoSize = true;
            this.label1.Location = new Point(16, 225);
            this.label1.Text = "List:";
            this.cbWhiteOrBlack.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbWhiteOrBlack.Items.AddRange(new object[] { "White list", "Black list" });
            this.cbWhiteOrBlack.Location = new Point(100, 222);
            this.cbWhiteOrBlack.Name = "cbWhiteOrBlack";
            this.cbWhiteOrBlack.Size = new Size(150, 21);
            this.cbWhiteOrBlack.TabIndex = 1;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(16, 252);
            this.label2.Text = "Filter by:";
            this.cbFilterType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbFilterType.Items.AddRange(new object[] { "IP address", "Call ID", "MAC address" });
            this.cbFilterType.Location = new Point(100, 249);
            this.cbFilterType.Name = "cbFilterType";
            this.cbFilterType.Size = new Size(150, 21);
            this.cbFilterType.TabIndex = 2;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(270, 225);
            this.label3.Text = "IP address:";
            this.tbIPAddr.Location = new Point(360, 222);
            this.tbIPAddr.Name = "tbIPAddr";
            this.tbIPAddr.Size = new Size(150, 20);
            this.tbIPAddr.TabIndex = 3;
            this.label4.AutoSize = true;
            this.label4.Location = new Point(270, 252);
            this.label4.Text = "Call ID:";
            this.tbCallID.Location = new Point(360, 249);
            this.tbCallID.Name = "tbCallID";
            this.tbCallID.Size = new Size(150, 20);
            this.tbCallID.TabIndex = 4;
            this.label5.AutoSize = true;
            this.label5.Location = new Point(270, 279);
            this.label5.Text = "MAC address:";
            this.tbMACAddr.Location = new Point(360, 276);
            this.tbMACAddr.Name = "tbMACAddr";
            this.tbMACAddr.Size = new Size(150, 20);
            this.tbMACAddr.TabIndex = 5;
            this.groupBox1.Location = new Point(16, 304);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(600, 8);
            this.groupBox1.TabStop = false;
            this.btnAdd.Image = SIPPBXGUI.Properties.Resources.Add;
            this.btnAdd.Location = new Point(16, 318);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new Size(90, 38);
            this.btnAdd.TabIndex = 6;
            this.btnAdd.Text = "Add";
            this.btnAdd.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnAdd.Click += new EventHandler(this.btnAdd_Click);
            this.btnEdit.Image = SIPPBXGUI.Properties.Resources.Write_Document;
            this.btnEdit.Location = new Point(112, 318);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new Size(90, 38);
            this.btnEdit.TabIndex = 7;
            this.btnEdit.Text = "Edit";
            this.btnEdit.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnEdit.Click += new EventHandler(this.btnEdit_Click);
            this.btnDelete.Image = SIPPBXGUI.Properties.Resources.Remove;
            this.btnDelete.Location = new Point(208, 318);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new Size(90, 38);
            this.btnDelete.TabIndex = 8;
            this.btnDelete.Text = "Delete";
            this.btnDelete.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnDelete.Click += new EventHandler(this.btnDelete_Click);
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(526, 318);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(90, 38);
            this.btnOK.TabIndex = 9;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(632, 368);
            this.Controls.AddRange(new Control[] { this.lvSecurity, this.label1, this.cbWhiteOrBlack, this.label2, this.cbFilterType, this.label3, this.tbIPAddr,
                this.label4, this.tbCallID, this.label5, this.tbMACAddr, this.groupBox1, this.btnAdd, this.btnEdit, this.btnDelete, this.btnOK });
            this.Name = "SecurityList";
            this.Text = "Security";
            this.Load += new EventHandler(this.SecurityList_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
