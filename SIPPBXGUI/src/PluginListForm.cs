using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The plugins the running service has loaded, with their types, as it lists them in
    /// status_plugin.
    /// </summary>
    public class PluginListForm : Form
    {
        /// <summary>
        /// Must be set before the form is shown, because Load reads pbx.db_set.
        /// </summary>
        public SIPPBX pbx;

        private ListView lvPlugins;
        private Button btnOK;
        private IContainer components = null;

        public PluginListForm()
        {
            InitializeComponent();
        }

        private void PluginListForm_Load(object sender, EventArgs e)
        {
            // The columns are built here, not in InitializeComponent, and they must exist before
            // rows are loaded.
            lvPlugins.Columns.Clear();
            lvPlugins.Columns.Add("Name", 240, HorizontalAlignment.Left);
            lvPlugins.Columns.Add("Type", 160, HorizontalAlignment.Left);
            // Rows come from the stored plugin status, not from the running service directly.
            SIPPBXDBUtil.LoadPluginStatusFromDB(lvPlugins, pbx, pbx.db_set, PBXMainForm.log);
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
            this.lvPlugins = new ListView();
            this.btnOK = new Button();
            this.SuspendLayout();
            this.lvPlugins.FullRowSelect = true;
            this.lvPlugins.GridLines = true;
            this.lvPlugins.Location = new Point(16, 12);
            this.lvPlugins.Name = "lvPlugins";
            this.lvPlugins.Size = new Size(420, 200);
            this.lvPlugins.TabIndex = 0;
            this.lvPlugins.View = View.Details;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(346, 222);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(90, 32);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(452, 266);
            this.Controls.AddRange(new Control[] { this.lvPlugins, this.btnOK });
            this.Name = "PluginListForm";
            this.Text = "Plugins";
            this.Load += new EventHandler(this.PluginListForm_Load);
            this.ResumeLayout(false);
        }
    }
}
