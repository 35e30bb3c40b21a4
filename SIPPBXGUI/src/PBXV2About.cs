using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// About box: the window's title and version, and who the licence is for.
    /// </summary>
    public class PBXV2About : Form
    {
        /// <summary>
        /// Both pbx and parent_form must be set before the form loads, because the load handler
        /// reads them.
        /// </summary>
        public SIPPBX pbx;
        public PBXMainForm parent_form;

        private Label lbProduct;
        private Label lbVersion;
        private Label lbLicense;
        private Button btnOK;
        private IContainer components = null;

        public PBXV2About()
        {
            InitializeComponent();
        }

        private void PBXV2About_Load(object sender, EventArgs e)
        {
            lbProduct.Text = parent_form.Text;
            lbVersion.Text = "Version " + parent_form.PBXVersion;
            // The owner is shown only when LicOwner is not empty and this is not the free version.
            // Otherwise the label reads "Free version". LicOwner must not be null.
            if (pbx.LicOwner.Length > 0 && !pbx.bFreeVersion)
                lbLicense.Text = "Licensed to: " + pbx.LicOwner;
            else
                lbLicense.Text = "Free version";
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
            this.lbProduct = new Label();
            this.lbVersion = new Label();
            this.lbLicense = new Label();
            this.btnOK = new Button();
            this.SuspendLayout();
            this.lbProduct.AutoSize = true;
            this.lbProduct.Location = new Point(20, 20);
            this.lbProduct.Name = "lbProduct";
            this.lbVersion.AutoSize = true;
            this.lbVersion.Location = new Point(20, 45);
            this.lbVersion.Name = "lbVersion";
            this.lbLicense.AutoSize = true;
            this.lbLicense.Location = new Point(20, 70);
            this.lbLicense.Name = "lbLicense";
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(144, 100);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(380, 145);
            this.Controls.AddRange(new Control[] { this.lbProduct, this.lbVersion, this.lbLicense, this.btnOK });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "PBXV2About";
            this.Text = "About";
            this.Load += new EventHandler(this.PBXV2About_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
