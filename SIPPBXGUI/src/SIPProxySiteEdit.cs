using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The proxy site (the first of pbx.sip_proxy_sites): its domains and proxy options. OK copies
    /// the controls into it; the caller then writes it with UpdateSysProxySiteToDB.
    /// </summary>
    public class SIPProxySiteEdit : Form
    {
        public SIPPBX pbx;

        private GroupBox groupBox1;
        private Label label1;
        private TextBox tbDomainList;
        private CheckBox cbQop;
        private CheckBox cbOpaque;
        private CheckBox cbRecordRoute;
        private CheckBox cbUDPRelay;
        private CheckBox cbMapSIPAddr;
        private CheckBox cbOptionPingExten;
        private GroupBox groupBox2;
        private Button btnOK;
        private Button btnCancel;
        private IContainer components = null;

        public SIPProxySiteEdit()
        {
            InitializeComponent();
        }

        private void SIPProxySiteEdit_Load(object sender, EventArgs e)
        {
            // Load adds an empty site when the list is empty, so index 0 exists here and in
            // btnOK_Click. The added entry stays in the list even if the dialog is cancelled.
            if (pbx.sip_proxy_sites.Count == 0) pbx.sip_proxy_sites.Add(new SIPProxySite());
            SIPProxySite st = pbx.sip_proxy_sites[0];
            tbDomainList.Text = st.domainList;
            cbQop.Checked = st.qop;
            cbOpaque.Checked = st.opaque;
            cbRecordRoute.Checked = st.recordRoute;
            cbUDPRelay.Checked = st.udpRelay;
            cbMapSIPAddr.Checked = st.mapSIPAddr;
            cbOptionPingExten.Checked = st.optionPingExten;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // This writes straight into the shared site object and saves nothing itself. The
            // caller persists it after ShowDialog returns OK.
            SIPProxySite st = pbx.sip_proxy_sites[0];
            st.domainList = tbDomainList.Text;
            st.qop = cbQop.Checked;
            st.opaque = cbOpaque.Checked;
            st.recordRoute = cbRecordRoute.Checked;
            st.udpRelay = cbUDPRelay.Checked;
            st.mapSIPAddr = cbMapSIPAddr.Checked;
            st.optionPingExten = cbOptionPingExten.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Cancel leaves the site's fields as they were, so the caller should not write
            // anything back.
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
            this.tbDomainList = new TextBox();
            this.cbQop = new CheckBox();
            this.cbOpaque = new CheckBox();
            this.cbRecordRoute = new CheckBox();
            this.cbUDPRelay = new CheckBox();
            this.cbMapSIPAddr = new CheckBox();
            this.cbOptionPingExten = new CheckBox();
            this.groupBox2 = new GroupBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 23);
            this.label1.Text = "Domains:";
            this.tbDomainList.Location = new Point(112, 20);
            this.tbDomainList.Name = "tbDomainList";
            this.tbDomainList.Size = new Size(300, 20);
            this.tbDomainList.TabIndex = 0;
            this.cbQop.AutoSize = true;
            this.cbQop.Location = new Point(12, 46);
            this.cbQop.Name = "cbQop";
            this.cbQop.TabIndex = 1;
            this.cbQop.Text = "Digest authentication with qop";
            this.cbQop.UseVisualStyleBackColor = true;
            this.cbOpaque.AutoSize = true;
            this.cbOpaque.Location = new Point(12, 72);
            this.cbOpaque.Name = "cbOpaque";
            this.cbOpaque.TabIndex = 2;
            this.cbOpaque.Text = "Digest authentication with opaque";
            this.cbOpaque.UseVisualStyleBackColor = true;
            this.cbRecordRoute.AutoSize = true;
            this.cbRecordRoute.Location = new Point(12, 98);
            this.cbRecordRoute.Name = "cbRecordRoute";
            this.cbRecordRoute.TabIndex = 3;
            this.cbRecordRoute.Text = "Add Record-Route";
            this.cbRecordRoute.UseVisualStyleBackColor = true;
            this.cbUDPRelay.AutoSize = true;
            this.cbUDPRelay.Location = new Point(12, 124);
            this.cbUDPRelay.Name = "cbUDPRelay";
            this.cbUDPRelay.TabIndex = 4;
            this.cbUDPRelay.Text = "Relay UDP";
            this.cbUDPRelay.UseVisualStyleBackColor = true;
            this.cbMapSIPAddr.AutoSize = true;
            this.cbMapSIPAddr.Location = new Point(12, 150);
            this.cbMapSIPAddr.Name = "cbMapSIPAddr";
            this.cbMapSIPAddr.TabIndex = 5;
            this.cbMapSIPAddr.Text = "Map SIP addresses";
            this.cbMapSIPAddr.UseVisualStyleBackColor = true;
            this.cbOptionPingExten.AutoSize = true;
            this.cbOptionPingExten.Location = new Point(12, 176);
            this.cbOptionPingExten.Name = "cbOptionPingExten";
            this.cbOptionPingExten.TabIndex = 6;
            this.cbOptionPingExten.Text = "Ping extensions with OPTIONS";
            this.cbOptionPingExten.UseVisualStyleBackColor = true;
            this.groupBox1.Controls.AddRange(new Control[] { this.label1, this.tbDomainList, this.cbQop, this.cbOpaque, this.cbRecordRoute, this.cbUDPRelay, this.cbMapSIPAddr, this.cbOptionPingExten });
            this.groupBox1.Location = new Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(440, 206);
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Proxy Site";
            this.groupBox2.Location = new Point(12, 224);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(440, 8);
            this.groupBox2.TabStop = false;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(112, 238);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 7;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(260, 238);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(464, 283);
            this.Controls.AddRange(new Control[] { this.groupBox1, this.groupBox2, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "SIPProxySiteEdit";
            this.Text = "Proxy Site";
            this.Load += new EventHandler(this.SIPProxySiteEdit_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
