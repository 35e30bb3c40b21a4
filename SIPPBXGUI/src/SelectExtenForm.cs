using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Picks the extension an agent logs in at, and the hunt group to log in to. After OK,
    /// sel_ext is the chosen extension and sel_acd the chosen group, or null for no group.
    /// </summary>
    public class SelectExtenForm : Form
    {
        public SelectExtenForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be set before the form is shown, because Load reads the extensions and hunt groups
        /// from it.
        /// </summary>
        public SIPPBX pbx;

        public SIPPBXExten sel_ext;

        public SIPPBXACDHuntGroup sel_acd;

        private IContainer components = null;

        private ComboBox cbExten, cbACD;

        private Button btnOK, btnCancel;

        private void SelectExtenForm_Load(object sender, EventArgs e)
        {
            SIPPBXWinUtil.AddExtensionsIntoComboBox(pbx, cbExten, "");
            cbACD.Items.Clear();
            // The blank first entry stands for "no group", so hunt group i sits at combo index i +
            // 1.
            cbACD.Items.Add("");
            for (int i = 0; i < pbx.sip_huntgroups.Count; i++)
            {
                cbACD.Items.Add(pbx.sip_huntgroups[i].hgName);
            }
            cbACD.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            sel_ext = pbx.getExtensionByName(cbExten.Text);
            // Subtracting one undoes the blank entry. For example, SelectedIndex 3 picks
            // sip_huntgroups[2] and index 0 gives null. This relies on the list being unchanged
            // since Load.
            sel_acd = (cbACD.SelectedIndex > 0) ? pbx.sip_huntgroups[cbACD.SelectedIndex - 1] : null;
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
            cbExten = ExtenEdit.AddField(this, new ComboBox(), "Extension:", 16, 16, 80, 180);
            cbExten.DropDownStyle = ComboBoxStyle.DropDownList;
            cbACD = ExtenEdit.AddField(this, new ComboBox(), "Hunt group:", 16, 46, 80, 180);
            cbACD.DropDownStyle = ComboBoxStyle.DropDownList;
            btnOK = ExtenEdit.AddButton(this, "OK", global::SIPPBXGUI.Properties.Resources.green_small_check, 40, 84, btnOK_Click);
            btnCancel = ExtenEdit.AddButton(this, "Cancel", global::SIPPBXGUI.Properties.Resources.cancel2, 160, 84, btnCancel_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(296, 134);
            Name = "SelectExtenForm";
            Text = "Select Extension";
            Load += new EventHandler(SelectExtenForm_Load);
            ResumeLayout(false);
        }
    }
}
