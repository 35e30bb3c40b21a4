using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Load balance: whether it is on (pbx.lb_on) and the destinations calls are spread over in
    /// turn (pbx.lb_addrs). The list is edited on a copy; OK puts it into pbx and the caller
    /// writes it with UpdateLoadBalanceConfig.
    /// </summary>
    public class LoadBalanceConfig : Form
    {
        public SIPPBX pbx;

        /// <summary>
        /// Working copy of pbx.lb_addrs. Cancel drops it, and OK hands this same list to pbx.
        /// </summary>
        private List<SIPPBXDest> addrs;

        private CheckBox cbLBOn;
        private ListView lvLBAddrs;
        private Label label1;
        private Label label2;
        private ComboBox cbDestType;
        private TextBox tbDestAddr;
        private Button btnAdd;
        private Button btnDelete;
        private Button btnOK;
        private Button btnCancel;
        private GroupBox groupBox1;
        private IContainer components = null;

        public LoadBalanceConfig()
        {
            addrs = new List<SIPPBXDest>();
            InitializeComponent();
        }

        private void ShowLBAddrs()
        {
            lvLBAddrs.Items.Clear();
            for (int i = 0; i < addrs.Count; i++)
            {
                // DestType indexes the type list, so it must be 0, 1 or 2. Any other value throws
                // and stops the redraw.
                ListViewItem value = new ListViewItem(cbDestType.Items[addrs[i].DestType].ToString());
                value.SubItems.Add(addrs[i].DestAddr);
                lvLBAddrs.Items.Add(value);
            }
        }

        private void LoadBalanceConfig_Load(object sender, EventArgs e)
        {
            lvLBAddrs.Columns.Clear();
            lvLBAddrs.Columns.Add("Type", 120, HorizontalAlignment.Left);
            lvLBAddrs.Columns.Add("Address", 260, HorizontalAlignment.Left);
            cbLBOn.Checked = pbx.lb_on;
            // Entries are copied field by field, so edits here never touch pbx before OK.
            // RingTimeout is carried over even though this form does not show it.
            for (int i = 0; i < pbx.lb_addrs.Count; i++)
            {
                SIPPBXDest dest = new SIPPBXDest();
                dest.DestType = pbx.lb_addrs[i].DestType;
                dest.DestAddr = pbx.lb_addrs[i].DestAddr;
                dest.RingTimeout = pbx.lb_addrs[i].RingTimeout;
                addrs.Add(dest);
            }
            // The user cannot clear the type list, so from here on SelectedIndex is never -1 when
            // Add runs.
            cbDestType.SelectedIndex = 0;
            ShowLBAddrs();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            // Only an empty box is refused. Spaces and duplicate addresses are accepted.
            if (tbDestAddr.Text.Length == 0)
            {
                MessageBox.Show("Please enter an address!", "Error");
                return;
            }
            // For added entries, RingTimeout stays at its SIPPBXDest default.
            SIPPBXDest dest = new SIPPBXDest();
            dest.DestType = cbDestType.SelectedIndex;
            dest.DestAddr = tbDestAddr.Text;
            addrs.Add(dest);
            ShowLBAddrs();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lvLBAddrs.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            // The row index equals the list index because ShowLBAddrs draws addrs in order.
            addrs.RemoveAt(lvLBAddrs.SelectedIndices[0]);
            ShowLBAddrs();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            pbx.lb_on = cbLBOn.Checked;
            // From here on, pbx and this form share one list. The caller writes it to the database
            // only on DialogResult.OK.
            pbx.lb_addrs = addrs;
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
            this.cbLBOn = new CheckBox();
            this.lvLBAddrs = new ListView();
            this.label1 = new Label();
            this.label2 = new Label();
            this.cbDestType = new ComboBox();
            this.tbDestAddr = new TextBox();
            this.btnAdd = new Button();
            this.btnDelete = new Button();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox1 = new GroupBox();
            this.SuspendLayout();
            this.cbLBOn.AutoSize = true;
            this.cbLBOn.Location = new Point(16, 12);
            this.cbLBOn.Name = "cbLBOn";
            this.cbLBOn.TabIndex = 0;
            this.cbLBOn.Text = "Spread calls over these destinations in turn (load balance on)";
            this.lvLBAddrs.FullRowSelect = true;
            this.lvLBAddrs.GridLines = true;
            this.lvLBAddrs.HideSelection = false;
            this.lvLBAddrs.Location = new Point(16, 38);
            this.lvLBAddrs.MultiSelect = false;
            this.lvLBAddrs.Name = "lvLBAddrs";
            this.lvLBAddrs.Size = new Size(420, 160);
            this.lvLBAddrs.TabIndex = 1;
            this.lvLBAddrs.View = View.Details;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(16, 213);
            this.label1.Text = "Type:";
            this.cbDestType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbDestType.Items.AddRange(new object[] { "Extension", "SIP URI", "IP address" });
            this.cbDestType.Location = new Point(80, 210);
            this.cbDestType.Name = "cbDestType";
            this.cbDestType.Size = new Size(120, 21);
            this.cbDestType.TabIndex = 2;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(16, 240);
            this.label2.Text = "Address:";
            this.tbDestAddr.Location = new Point(80, 237);
            this.tbDestAddr.Name = "tbDestAddr";
            this.tbDestAddr.Size = new Size(180, 20);
            this.tbDestAddr.TabIndex = 3;
            this.btnAdd.Image = SIPPBXGUI.Properties.Resources.Add;
            this.btnAdd.Location = new Point(270, 222);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new Size(80, 32);
            this.btnAdd.TabIndex = 4;
            this.btnAdd.Text = "Add";
            this.btnAdd.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnAdd.Click += new EventHandler(this.btnAdd_Click);
            this.btnDelete.Image = SIPPBXGUI.Properties.Resources.Remove;
            this.btnDelete.Location = new Point(356, 222);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new Size(80, 32);
            this.btnDelete.TabIndex = 5;
            this.btnDelete.Text = "Delete";
            this.btnDelete.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnDelete.Click += new EventHandler(this.btnDelete_Click);
            this.groupBox1.Location = new Point(16, 266);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(420, 8);
            this.groupBox1.TabStop = false;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(120, 282);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 6;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(240, 282);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(452, 326);
            this.Controls.AddRange(new Control[] { this.cbLBOn, this.lvLBAddrs, this.label1, this.cbDestType, this.label2, this.tbDestAddr,
                this.btnAdd, this.btnDelete, this.groupBox1, this.btnOK, this.btnCancel });
            this.Name = "LoadBalanceConfig";
            this.Text = "Load Balance";
            this.Load += new EventHandler(this.LoadBalanceConfig_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
