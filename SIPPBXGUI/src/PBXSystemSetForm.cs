using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The system options: pbx.pbx_sys_set, the log level and the other system-wide switches, and
    /// the recording options. OK copies the controls into pbx; the caller then writes them with
    /// UpdateSysOptionsToDB.
    /// </summary>
    public class PBXSystemSetForm : Form
    {
        /// <summary>
        /// The caller must set pbx before the form loads, because the load handler reads
        /// pbx_sys_set and the other pbx fields.
        /// </summary>
        public SIPPBX pbx;

        private GroupBox groupBox1;
        private Label label1;
        private TextBox tbPreferOutlineCodec;
        private Label label2;
        private TextBox tbPreferExtenCodec;
        private Label label3;
        private NumericUpDown nudOutPercent;
        private Label label4;
        private NumericUpDown nudMaxProxyUserRegSec;
        private Label label5;
        private TextBox tbRestartTime;
        private Label label6;
        private NumericUpDown nudNoAudioDisconnectDur;
        private Label label7;
        private NumericUpDown nudMaxCallDuration;
        private CheckBox cbExtenCanInbound;
        private CheckBox cbRandomPlayMOH;
        private CheckBox cbPlayRingbackTone;
        private CheckBox cbNoAudioDisconnect;
        private CheckBox cbStopPlayingForFirstDTMFkey;
        private CheckBox cbUseOpenAI;
        private GroupBox groupBox2;
        private Label label8;
        private NumericUpDown nudLogLevel;
        private Label label9;
        private NumericUpDown nudNoAudioDur;
        private CheckBox cbUseGpNameAsDispName;
        private CheckBox cbGetRemoteContactFromRing;
        private GroupBox groupBox3;
        private CheckBox cbRecordAllCalls;
        private Label label10;
        private ComboBox cbAudioFormat;
        private CheckBox cbAudioEncode;
        private GroupBox groupBox4;
        private Button btnOK;
        private Button btnCancel;
        private IContainer components = null;

        public PBXSystemSetForm()
        {
            InitializeComponent();
        }

        private void PBXSystemSetForm_Load(object sender, EventArgs e)
        {
            SysOptionSet ss = pbx.pbx_sys_set;
            tbPreferOutlineCodec.Text = ss.PreferOutlineCodec;
            tbPreferExtenCodec.Text = ss.PreferExtensionCodec;
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so
            // a stored value outside 0..100 here, or outside the other boxes' ranges, stops the
            // load.
            nudOutPercent.Value = ss.OutPercent;
            nudMaxProxyUserRegSec.Value = ss.MaxProxyUserRegSec;
            tbRestartTime.Text = ss.sRestartTime;
            nudNoAudioDisconnectDur.Value = ss.NoAudioDisconnectDur;
            nudMaxCallDuration.Value = ss.MaxCallDuration;
            cbExtenCanInbound.Checked = ss.bExtenCanInbound;
            cbRandomPlayMOH.Checked = ss.bRandomPlayMOH;
            cbPlayRingbackTone.Checked = ss.bPlayRingbackTone;
            cbNoAudioDisconnect.Checked = ss.bNoAudioDisconnect;
            cbStopPlayingForFirstDTMFkey.Checked = ss.bStopPlayingForFirstDTMFkey;
            // useOpenAI is kept as an int, and only 1 ticks the box. OK writes back 1 or 0, so any
            // other stored value becomes 0.
            cbUseOpenAI.Checked = (ss.useOpenAI == 1);

            nudLogLevel.Value = pbx.log_level;
            nudNoAudioDur.Value = pbx.no_audio_dur;
            cbUseGpNameAsDispName.Checked = pbx.use_gpname_as_dispname;
            cbGetRemoteContactFromRing.Checked = pbx.get_remote_contact_from_ring;

            cbRecordAllCalls.Checked = pbx.RecordAllCalls;
            // The stored number is the item index: 0 WAV, 1 MP3, 2 GSM WAV. Reordering the items
            // changes what saved values mean, and a value outside -1..2 throws.
            cbAudioFormat.SelectedIndex = pbx.AudioFormat;
            cbAudioEncode.Checked = (pbx.AudioEncode == 1);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            SysOptionSet ss = pbx.pbx_sys_set;
            ss.PreferOutlineCodec = tbPreferOutlineCodec.Text;
            ss.PreferExtensionCodec = tbPreferExtenCodec.Text;
            ss.OutPercent = (int)nudOutPercent.Value;
            ss.MaxProxyUserRegSec = (int)nudMaxProxyUserRegSec.Value;
            ss.sRestartTime = tbRestartTime.Text;
            ss.NoAudioDisconnectDur = (int)nudNoAudioDisconnectDur.Value;
            ss.MaxCallDuration = (int)nudMaxCallDuration.Value;
            ss.bExtenCanInbound = cbExtenCanInbound.Checked;
            ss.bRandomPlayMOH = cbRandomPlayMOH.Checked;
            ss.bPlayRingbackTone = cbPlayRingbackTone.Checked;
            ss.bNoAudioDisconnect = cbNoAudioDisconnect.Checked;
            ss.bStopPlayingForFirstDTMFkey = cbStopPlayingForFirstDTMFkey.Checked;
            ss.useOpenAI = cbUseOpenAI.Checked ? 1 : 0;

            pbx.log_level = (int)nudLogLevel.Value;
            pbx.no_audio_dur = (int)nudNoAudioDur.Value;
            pbx.use_gpname_as_dispname = cbUseGpNameAsDispName.Checked;
            pbx.get_remote_contact_from_ring = cbGetRemoteContactFromRing.Checked;

            pbx.RecordAllCalls = cbRecordAllCalls.Checked;
            // SelectedIndex is -1 when no item is selected, and -1 is then stored.
            pbx.AudioFormat = cbAudioFormat.SelectedIndex;
            pbx.AudioEncode = cbAudioEncode.Checked ? 1 : 0;
            // Setting DialogResult on a modal form ends ShowDialog with OK, which tells the caller
            // to write the options.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Cancel copies nothing, so pbx keeps the values it had before the form opened.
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
            this.tbPreferOutlineCodec = new TextBox();
            this.label2 = new Label();
            this.tbPreferExtenCodec = new TextBox();
            this.label3 = new Label();
            this.nudOutPercent = new NumericUpDown();
            this.label4 = new Label();
            this.nudMaxProxyUserRegSec = new NumericUpDown();
            this.label5 = new Label();
            this.tbRestartTime = new TextBox();
            this.label6 = new Label();
            this.nudNoAudioDisconnectDur = new NumericUpDown();
            this.label7 = new Label();
            this.nudMaxCallDuration = new NumericUpDown();
            this.cbExtenCanInbound = new CheckBox();
            this.cbRandomPlayMOH = new CheckBox();
            this.cbPlayRingbackTone = new CheckBox();
            this.cbNoAudioDisconnect = new CheckBox();
            this.cbStopPlayingForFirstDTMFkey = new CheckBox();
            this.cbUseOpenAI = new CheckBox();
            this.groupBox2 = new GroupBox();
            this.label8 = new Label();
            this.nudLogLevel = new NumericUpDown();
            this.label9 = new Label();
            this.nudNoAudioDur = new NumericUpDown();
            this.cbUseGpNameAsDispName = new CheckBox();
            this.cbGetRemoteContactFromRing = new CheckBox();
            this.groupBox3 = new GroupBox();
            this.cbRecordAllCalls = new CheckBox();
            this.label10 = new Label();
            this.cbAudioFormat = new ComboBox();
            this.cbAudioEncode = new CheckBox();
            this.groupBox4 = new GroupBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 23);
            this.label1.Text = "Preferred codec of SIP accounts:";
            this.tbPreferOutlineCodec.Location = new Point(222, 20);
            this.tbPreferOutlineCodec.Name = "tbPreferOutlineCodec";
            this.tbPreferOutlineCodec.Size = new Size(180, 20);
            this.tbPreferOutlineCodec.TabIndex = 0;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 49);
            this.label2.Text = "Preferred codec of extensions:";
            this.tbPreferExtenCodec.Location = new Point(222, 46);
            this.tbPreferExtenCodec.Name = "tbPreferExtenCodec";
            this.tbPreferExtenCodec.Size = new Size(180, 20);
            this.tbPreferExtenCodec.TabIndex = 1;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 75);
            this.label3.Text = "Channels for outbound calls (%):";
            this.nudOutPercent.Location = new Point(222, 72);
            this.nudOutPercent.Name = "nudOutPercent";
            this.nudOutPercent.Size = new Size(180, 20);
            this.nudOutPercent.TabIndex = 2;
            this.nudOutPercent.Maximum = new decimal(100);
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 101);
            this.label4.Text = "Max. registration period (s):";
            this.nudMaxProxyUserRegSec.Location = new Point(222, 98);
            this.nudMaxProxyUserRegSec.Name = "nudMaxProxyUserRegSec";
            this.nudMaxProxyUserRegSec.Size = new Size(180, 20);
            this.nudMaxProxyUserRegSec.TabIndex = 3;
            this.nudMaxProxyUserRegSec.Maximum = new decimal(1000000);
            this.label5.AutoSize = true;
            this.label5.Location = new Point(12, 127);
            this.label5.Text = "Restart time:";
            this.tbRestartTime.Location = new Point(222, 124);
            this.tbRestartTime.Name = "tbRestartTime";
            this.tbRestartTime.Size = new Size(180, 20);
            this.tbRestartTime.TabIndex = 4;
            this.label6.AutoSize = true;
            this.label6.Location = new Point(12, 153);
            this.label6.Text = "No-audio time-out (s):";
            this.nudNoAudioDisconnectDur.Location = new Point(222, 150);
            this.nudNoAudioDisconnectDur.Name = "nudNoAudioDisconnectDur";
            this.nudNoAudioDisconnectDur.Size = new Size(180, 20);
            this.nudNoAudioDisconnectDur.TabIndex = 5;
            this.nudNoAudioDisconnectDur.Maximum = new decimal(1000000);
            this.label7.AutoSize = true;
            this.label7.Location = new Point(12, 179);
            this.label7.Text = "Max. call duration (s, 0: no limit):";
            this.nudMaxCallDuration.Location = new Point(222, 176);
            this.nudMaxCallDuration.Name = "nudMaxCallDuration";
            this.nudMaxCallDuration.Size = new Size(180, 20);
            this.nudMaxCallDuration.TabIndex = 6;
            this.nudMaxCallDuration.Maximum = new decimal(1000000);
            this.cbExtenCanInbound.AutoSize = true;
            this.cbExtenCanInbound.Location = new Point(12, 202);
            this.cbExtenCanInbound.Name = "cbExtenCanInbound";
            this.cbExtenCanInbound.TabIndex = 7;
            this.cbExtenCanInbound.Text = "Extensions can take inbound calls";
            this.cbExtenCanInbound.UseVisualStyleBackColor = true;
            this.cbRandomPlayMOH.AutoSize = true;
            this.cbRandomPlayMOH.Location = new Point(12, 228);
            this.cbRandomPlayMOH.Name = "cbRandomPlayMOH";
            this.cbRandomPlayMOH.TabIndex = 8;
            this.cbRandomPlayMOH.Text = "Play music on hold in random order";
            this.cbRandomPlayMOH.UseVisualStyleBackColor = true;
            this.cbPlayRingbackTone.AutoSize = true;
            this.cbPlayRingbackTone.Location = new Point(12, 254);
            this.cbPlayRingbackTone.Name = "cbPlayRingbackTone";
            this.cbPlayRingbackTone.TabIndex = 9;
            this.cbPlayRingbackTone.Text = "Play ring-back tone";
            this.cbPlayRingbackTone.UseVisualStyleBackColor = true;
            this.cbNoAudioDisconnect.AutoSize = true;
            this.cbNoAudioDisconnect.Location = new Point(12, 280);
            this.cbNoAudioDisconnect.Name = "cbNoAudioDisconnect";
            this.cbNoAudioDisconnect.TabIndex = 10;
            this.cbNoAudioDisconnect.Text = "Disconnect calls that have no audio";
            this.cbNoAudioDisconnect.UseVisualStyleBackColor = true;
            this.cbStopPlayingForFirstDTMFkey.AutoSize = true;
            this.cbStopPlayingForFirstDTMFkey.Location = new Point(12, 306);
            this.cbStopPlayingForFirstDTMFkey.Name = "cbStopPlayingForFirstDTMFkey";
            this.cbStopPlayingForFirstDTMFkey.TabIndex = 11;
            this.cbStopPlayingForFirstDTMFkey.Text = "Stop playing at the first DTMF key";
            this.cbStopPlayingForFirstDTMFkey.UseVisualStyleBackColor = true;
            this.cbUseOpenAI.AutoSize = true;
            this.cbUseOpenAI.Location = new Point(12, 332);
            this.cbUseOpenAI.Name = "cbUseOpenAI";
            this.cbUseOpenAI.TabIndex = 12;
            this.cbUseOpenAI.Text = "Use AI voice agents";
            this.cbUseOpenAI.UseVisualStyleBackColor = true;
            this.groupBox1.Controls.AddRange(new Control[] { this.label1, this.tbPreferOutlineCodec, this.label2, this.tbPreferExtenCodec, this.label3, this.nudOutPercent, this.label4, this.nudMaxProxyUserRegSec, this.label5, this.tbRestartTime, this.label6, this.nudNoAudioDisconnectDur, this.label7, this.nudMaxCallDuration, this.cbExtenCanInbound, this.cbRandomPlayMOH, this.cbPlayRingbackTone, this.cbNoAudioDisconnect, this.cbStopPlayingForFirstDTMFkey, this.cbUseOpenAI });
            this.groupBox1.Location = new Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(420, 362);
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Calls";
            this.label8.AutoSize = true;
            this.label8.Location = new Point(12, 23);
            this.label8.Text = "Log level:";
            this.nudLogLevel.Location = new Point(162, 20);
            this.nudLogLevel.Name = "nudLogLevel";
            this.nudLogLevel.Size = new Size(150, 20);
            this.nudLogLevel.TabIndex = 13;
            this.nudLogLevel.Maximum = new decimal(10);
            this.label9.AutoSize = true;
            this.label9.Location = new Point(12, 49);
            this.label9.Text = "No-audio duration (s):";
            this.nudNoAudioDur.Location = new Point(162, 46);
            this.nudNoAudioDur.Name = "nudNoAudioDur";
            this.nudNoAudioDur.Size = new Size(150, 20);
            this.nudNoAudioDur.TabIndex = 14;
            this.nudNoAudioDur.Maximum = new decimal(1000000);
            this.cbUseGpNameAsDispName.AutoSize = true;
            this.cbUseGpNameAsDispName.Location = new Point(12, 72);
            this.cbUseGpNameAsDispName.Name = "cbUseGpNameAsDispName";
            this.cbUseGpNameAsDispName.TabIndex = 15;
            this.cbUseGpNameAsDispName.Text = "Show the group name as caller name";
            this.cbUseGpNameAsDispName.UseVisualStyleBackColor = true;
            this.cbGetRemoteContactFromRing.AutoSize = true;
            this.cbGetRemoteContactFromRing.Location = new Point(12, 98);
            this.cbGetRemoteContactFromRing.Name = "cbGetRemoteContactFromRing";
            this.cbGetRemoteContactFromRing.TabIndex = 16;
            this.cbGetRemoteContactFromRing.Text = "Take the remote contact from ringing";
            this.cbGetRemoteContactFromRing.UseVisualStyleBackColor = true;
            this.groupBox2.Controls.AddRange(new Control[] { this.label8, this.nudLogLevel, this.label9, this.nudNoAudioDur, this.cbUseGpNameAsDispName, this.cbGetRemoteContactFromRing });
            this.groupBox2.Location = new Point(444, 12);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(330, 128);
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Other";
            this.cbRecordAllCalls.AutoSize = true;
            this.cbRecordAllCalls.Location = new Point(12, 20);
            this.cbRecordAllCalls.Name = "cbRecordAllCalls";
            this.cbRecordAllCalls.TabIndex = 17;
            this.cbRecordAllCalls.Text = "Record all calls";
            this.cbRecordAllCalls.UseVisualStyleBackColor = true;
            this.label10.AutoSize = true;
            this.label10.Location = new Point(12, 49);
            this.label10.Text = "File format:";
            this.cbAudioFormat.Location = new Point(132, 46);
            this.cbAudioFormat.Name = "cbAudioFormat";
            this.cbAudioFormat.Size = new Size(180, 21);
            this.cbAudioFormat.TabIndex = 18;
            this.cbAudioFormat.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbAudioFormat.Items.AddRange(new object[] { "WAV", "MP3", "GSM WAV" });
            this.cbAudioEncode.AutoSize = true;
            this.cbAudioEncode.Location = new Point(12, 72);
            this.cbAudioEncode.Name = "cbAudioEncode";
            this.cbAudioEncode.TabIndex = 19;
            this.cbAudioEncode.Text = "Encode recording files";
            this.cbAudioEncode.UseVisualStyleBackColor = true;
            this.groupBox3.Controls.AddRange(new Control[] { this.cbRecordAllCalls, this.label10, this.cbAudioFormat, this.cbAudioEncode });
            this.groupBox3.Location = new Point(444, 140);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(330, 102);
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Recordings";
            this.groupBox4.Location = new Point(12, 380);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new Size(762, 8);
            this.groupBox4.TabStop = false;
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(273, 394);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 20;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(421, 394);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 21;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(786, 439);
            this.Controls.AddRange(new Control[] { this.groupBox1, this.groupBox2, this.groupBox3, this.groupBox4, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "PBXSystemSetForm";
            this.Text = "System Options";
            this.Load += new EventHandler(this.PBXSystemSetForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
