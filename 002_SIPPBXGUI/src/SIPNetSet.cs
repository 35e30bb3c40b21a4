using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The network settings of pbx.sip_set: SIP and manager ports, addresses, RTP and codecs. OK
    /// copies the controls into pbx.sip_set; the caller then writes them with
    /// UpdateSysNetworkSettingsToDB, and the service uses them from its next start.
    /// </summary>
    public class SIPNetSet : Form
    {
        public SIPPBX pbx;
        public PBXMainForm main_form;

        private GroupBox groupBox1;
        private Label label1;
        private TextBox tbSIPAddr;
        private Label label2;
        private NumericUpDown nudSIPPort;
        private Label label3;
        private NumericUpDown nudSIPProtocol;
        private Label label4;
        private ComboBox cbSRTPType;
        private Label label5;
        private TextBox tbPublicIPAddr;
        private Label label6;
        private TextBox tbStunServer;
        private Label label7;
        private TextBox tbUAName;
        private Label label8;
        private NumericUpDown nudManagerPort;
        private Label label9;
        private NumericUpDown nudInternalPort;
        private CheckBox cbDoExtenProxy;
        private CheckBox cbUseDNSSRV;
        private CheckBox cbForwardPAssertedIdentity;
        private GroupBox groupBox2;
        private Label label10;
        private NumericUpDown nudRTPPort;
        private Label label11;
        private NumericUpDown nudRTPPortSpace;
        private Label label12;
        private ComboBox cbDynMapRTP;
        private CheckBox cbDoRTPRelay;
        private Label label13;
        private TextBox tbAuCodecs;
        private Label label14;
        private TextBox tbVideoCodecs;
        private Label label15;
        private NumericUpDown nudDTMFMethod;
        private GroupBox groupBox3;
        private Button btnOK;
        private Button btnCancel;
        private IContainer components = null;

        public SIPNetSet()
        {
            InitializeComponent();
        }

        private void SIPNetSet_Load(object sender, EventArgs e)
        {
            SIPServerSetting ss = pbx.sip_set;
            tbSIPAddr.Text = ss.sipAddr;
            nudSIPPort.Value = ss.sipPort;
            nudSIPProtocol.Value = ss.sipProtocol;
            cbSRTPType.SelectedIndex = ss.srtpType;
            tbPublicIPAddr.Text = ss.sPublicIPAddr;
            tbStunServer.Text = ss.sStunServer;
            tbUAName.Text = ss.sUAName;
            nudManagerPort.Value = ss.managerPort;
            nudInternalPort.Value = ss.internalPort;
            cbDoExtenProxy.Checked = ss.doExtenProxy;
            cbUseDNSSRV.Checked = ss.useDNSSRV;
            cbForwardPAssertedIdentity.Checked = ss.bForwardPAssertedIdentity;
            nudRTPPort.Value = ss.rtpPort;
            nudRTPPortSpace.Value = ss.rtpPortSpace;
            cbDynMapRTP.SelectedIndex = ss.dynMapRTP;
            cbDoRTPRelay.Checked = ss.doRTPRelay;
            tbAuCodecs.Text = ss.auCodecs;
            tbVideoCodecs.Text = ss.videoCodecs;
            nudDTMFMethod.Value = ss.dtmfMethod;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            SIPServerSetting ss = pbx.sip_set;
            ss.sipAddr = tbSIPAddr.Text;
            ss.sipPort = (ushort)nudSIPPort.Value;
            ss.sipProtocol = (int)nudSIPProtocol.Value;
            ss.srtpType = cbSRTPType.SelectedIndex;
            ss.sPublicIPAddr = tbPublicIPAddr.Text;
            ss.sStunServer = tbStunServer.Text;
            ss.sUAName = tbUAName.Text;
            ss.managerPort = (ushort)nudManagerPort.Value;
            ss.internalPort = (ushort)nudInternalPort.Value;
            ss.doExtenProxy = cbDoExtenProxy.Checked;
            ss.useDNSSRV = cbUseDNSSRV.Checked;
            ss.bForwardPAssertedIdentity = cbForwardPAssertedIdentity.Checked;
            ss.rtpPort = (ushort)nudRTPPort.Value;
            ss.rtpPortSpace = (ushort)nudRTPPortSpace.Value;
            ss.dynMapRTP = (ushort)cbDynMapRTP.SelectedIndex;
            ss.doRTPRelay = cbDoRTPRelay.Checked;
            ss.auCodecs = tbAuCodecs.Text;
            ss.videoCodecs = tbVideoCodecs.Text;
            ss.dtmfMethod = (int)nudDTMFMethod.Value;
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
            this.tbSIPAddr = new TextBox();
            this.label2 = new Label();
            this.nudSIPPort = new NumericUpDown();
            this.label3 = new Label();
            this.nudSIPProtocol = new NumericUpDown();
            this.label4 = new Label();
            this.cbSRTPType = new ComboBox();
            this.label5 = new Label();
            this.tbPublicIPAddr = new TextBox();
            this.label6 = new Label();
            this.tbStunServer = new TextBox();
            this.label7 = new Label();
            this.tbUAName = new TextBox();
            this.label8 = new Label();
            this.nudManagerPort = new NumericUpDown();
            this.label9 = new Label();
            this.nudInternalPort = new NumericUpDown();
            this.cbDoExtenProxy = new CheckBox();
            this.cbUseDNSSRV = new CheckBox();
            this.cbForwardPAssertedIdentity = new CheckBox();
            this.groupBox2 = new GroupBox();
            this.label10 = new Label();
            this.nudRTPPort = new NumericUpDown();
            this.label11 = new Label();
            this.nudRTPPortSpace = new NumericUpDown();
            this.label12 = new Label();
            this.cbDynMapRTP = new ComboBox();
            this.cbDoRTPRelay = new CheckBox();
            this.label13 = new Label();
            this.tbAuCodecs = new TextBox();
            this.label14 = new Label();
            this.tbVideoCodecs = new TextBox();
            this.label15 = new Label();
            this.nudDTMFMethod = new NumericUpDown();
            this.groupBox3 = new GroupBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 23);
            this.label1.Text = "SIP address:";
            this.tbSIPAddr.Location = new Point(162, 20);
            this.tbSIPAddr.Name = "tbSIPAddr";
            this.tbSIPAddr.Size = new Size(200, 20);
            this.tbSIPAddr.TabIndex = 0;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 49);
            this.label2.Text = "SIP port:";
            this.nudSIPPort.Location = new Point(162, 46);
            this.nudSIPPort.Name = "nudSIPPort";
            this.nudSIPPort.Size = new Size(200, 20);
            this.nudSIPPort.TabIndex = 1;
            this.nudSIPPort.Maximum = new decimal(65535);
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 75);
            this.label3.Text = "SIP protocol:";
            this.nudSIPProtocol.Location = new Point(162, 72);
            this.nudSIPProtocol.Name = "nudSIPProtocol";
            this.nudSIPProtocol.Size = new Size(200, 20);
            this.nudSIPProtocol.TabIndex = 2;
            this.nudSIPProtocol.Maximum = new decimal(255);
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 101);
            this.label4.Text = "SRTP:";
            this.cbSRTPType.Location = new Point(162, 98);
            this.cbSRTPType.Name = "cbSRTPType";
            this.cbSRTPType.Size = new Size(200, 21);
            this.cbSRTPType.TabIndex = 3;
            this.cbSRTPType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbSRTPType.Items.AddRange(new object[] { "No SRTP", "Optional", "Mandatory" });
            this.label5.AutoSize = true;
            this.label5.Location = new Point(12, 127);
            this.label5.Text = "Public IP address:";
            this.tbPublicIPAddr.Location = new Point(162, 124);
            this.tbPublicIPAddr.Name = "tbPublicIPAddr";
            this.tbPublicIPAddr.Size = new Size(200, 20);
            this.tbPublicIPAddr.TabIndex = 4;
            this.label6.AutoSize = true;
            this.label6.Location = new Point(12, 153);
            this.label6.Text = "STUN server:";
            this.tbStunServer.Location = new Point(162, 150);
            this.tbStunServer.Name = "tbStunServer";
            this.tbStunServer.Size = new Size(200, 20);
            this.tbStunServer.TabIndex = 5;
            this.label7.AutoSize = true;
            this.label7.Location = new Point(12, 179);
            this.label7.Text = "User agent name:";
            this.tbUAName.Location = new Point(162, 176);
            this.tbUAName.Name = "tbUAName";
            this.tbUAName.Size = new Size(200, 20);
            this.tbUAName.TabIndex = 6;
            this.label8.AutoSize = true;
            this.label8.Location = new Point(12, 205);
            this.label8.Text = "Manager port:";
            this.nudManagerPort.Location = new Point(162, 202);
            this.nudManagerPort.Name = "nudManagerPort";
            this.nudManagerPort.Size = new Size(200, 20);
            this.nudManagerPort.TabIndex = 7;
            this.nudManagerPort.Maximum = new decimal(65535);
            this.label9.AutoSize = true;
            this.label9.Location = new Point(12, 231);
            this.label9.Text = "Internal port:";
            this.nudInternalPort.Location = new Point(162, 228);
            this.nudInternalPort.Name = "nudInternalPort";
            this.nudInternalPort.Size = new Size(200, 20);
            this.nudInternalPort.TabIndex = 8;
            this.nudInternalPort.Maximum = new decimal(65535);
            this.cbDoExtenProxy.AutoSize = true;
            this.cbDoExtenProxy.Location = new Point(12, 254);
            this.cbDoExtenProxy.Name = "cbDoExtenProxy";
            this.cbDoExtenProxy.TabIndex = 9;
            this.cbDoExtenProxy.Text = "Proxy calls between extensions";
            this.cbDoExtenProxy.UseVisualStyleBackColor = true;
            this.cbUseDNSSRV.AutoSize = true;
            this.cbUseDNSSRV.Location = new Point(12, 280);
            this.cbUseDNSSRV.Name = "cbUseDNSSRV";
            this.cbUseDNSSRV.TabIndex = 10;
            this.cbUseDNSSRV.Text = "Use DNS SRV";
            this.cbUseDNSSRV.UseVisualStyleBackColor = true;
            this.cbForwardPAssertedIdentity.AutoSize = true;
            this.cbForwardPAssertedIdentity.Location = new Point(12, 306);
            this.cbForwardPAssertedIdentity.Name = "cbForwardPAssertedIdentity";
            this.cbForwardPAssertedIdentity.TabIndex = 11;
            this.cbForwardPAssertedIdentity.Text = "Forward P-Asserted-Identity";
            this.cbForwardPAssertedIdentity.UseVisualStyleBackColor = true;
            this.groupBox1.Controls.AddRange(new Control[] { this.label1, this.tbSIPAddr, this.label2, this.nudSIPPort, this.label3, this.nudSIPProtocol, this.label4, this.cbSRTPType, this.label5, this.tbPublicIPAddr, this.label6, this.tbStunServer, this.label7, this.tbUAName, this.label8, this.nudManagerPort, this.label9, this.nudInternalPort, this.cbDoExtenProxy, this.cbUseDNSSRV, this.cbForwardPAssertedIdentity });
            this.groupBox1.Location = new Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(380, 336);
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "SIP Server";
            this.label10.AutoSize = true;
            this.label10.Location = new Point(12, 23);
            this.label10.Text = "RTP base port:";
            this.nudRTPPort.Location = new Point(162, 20);
            this.nudRTPPort.Name = "nudRTPPort";
            this.nudRTPPort.Size = new Size(200, 20);
            this.nudRTPPort.TabIndex = 12;
            this.nudRTPPort.Maximum = new decimal(65535);
            this.label11.AutoSize = true;
            this.label11.Location = new Point(12, 49);
            this.label11.Text = "RTP port space:";
            this.nudRTPPortSpace.Location = new Point(162, 46);
            this.nudRTPPortSpace.Name = "nudRTPPortSpace";
            this.nudRTPPortSpace.Size = new Size(200, 20);
            this.nudRTPPortSpace.TabIndex = 13;
            this.nudRTPPortSpace.Maximum = new decimal(65535);
            this.label12.AutoSize = true;
            this.label12.Location = new Point(12, 75);
            this.label12.Text = "RTP port mapping:";
            this.cbDynMapRTP.Location = new Point(162, 72);
            this.cbDynMapRTP.Name = "cbDynMapRTP";
            this.cbDynMapRTP.Size = new Size(200, 21);
            this.cbDynMapRTP.TabIndex = 14;
            this.cbDynMapRTP.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbDynMapRTP.Items.AddRange(new object[] { "Auto", "One-to-one" });
            this.cbDoRTPRelay.AutoSize = true;
            this.cbDoRTPRelay.Location = new Point(12, 98);
            this.cbDoRTPRelay.Name = "cbDoRTPRelay";
            this.cbDoRTPRelay.TabIndex = 15;
            this.cbDoRTPRelay.Text = "Relay RTP";
            this.cbDoRTPRelay.UseVisualStyleBackColor = true;
            this.label13.AutoSize = true;
            this.label13.Location = new Point(12, 127);
            this.label13.Text = "Audio codecs:";
            this.tbAuCodecs.Location = new Point(162, 124);
            this.tbAuCodecs.Name = "tbAuCodecs";
            this.tbAuCodecs.Size = new Size(200, 20);
            this.tbAuCodecs.TabIndex = 16;
            this.label14.AutoSize = true;
            this.label14.Location = new Point(12, 153);
            this.label14.Text = "Video codecs:";
            this.tbVideoCodecs.Location = new Point(162, 150);
            this.tbVideoCodecs.Name = "tbVideoCodecs";
            this.tbVideoCodecs.Size = new Size(200, 20);
            this.tbVideoCodecs.TabIndex = 17;
            this.label15.AutoSize = true;
            this.label15.Location = new Point(12, 179);
            this.label15.Text = "DTMF method:";
            this.nudDTMFMethod.Location = new Point(162, 176);
            this.nudDTMFMethod.Name = "nudDTMFMethod";
            this.nudDTMFMethod.Size = new Size(200, 20);
            this.nudDTMFMethod.TabIndex = 18;
            this.nudDTMFMethod.Maximum = new decimal(255);
            this.groupBox2.Controls.AddRange(new Control[] { this.label10, this.nudRTPPort, this.label11, this.nudRTPPortSpace, this.label12, this.cbDynMapRTP, this.cbDoRTPRelay, this.label13, this.tbAuCodecs, this.label14, this.tbVideoCodecs, this.label15, this.nudDTMFMethod });
            this.groupBox2.Location = new Point(404, 12);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(380, 206);
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Media";
            this.groupBox3.Location = new Point(12, 354);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(772, 8);
            this.groupBox3.TabStop = false;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(278, 368);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 19;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(426, 368);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 20;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(796, 413);
            this.Controls.AddRange(new Control[] { this.groupBox1, this.groupBox2, this.groupBox3, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "SIPNetSet";
            this.Text = "Network";
            this.Load += new EventHandler(this.SIPNetSet_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
