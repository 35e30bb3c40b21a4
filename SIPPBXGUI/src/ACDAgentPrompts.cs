/*
 * Lets the user view and edit six agent login and logout sound file paths held in the
 * acd_agent_prompt1 to acd_agent_prompt6 fields of a shared SIPPBX object. When the form loads,
 * each field is copied into its text box. Each Browse button opens a file picker and puts the
 * chosen path into its own box. OK writes all six boxes back to the object and closes with
 * DialogResult.OK. Cancel closes without writing anything, so the caller must set pbx before the
 * form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SIPPBXGUI
{
    public class ACDAgentPrompts : Form
    {
        /// <summary>
        /// The Load handler reads this object, so it must be assigned before the form is shown, or
        /// Load throws. Edits reach this object only through the OK handler.
        /// </summary>
        public SIPPBXv3.SIPPBX pbx;

        private TextBox tbSound1;
        private Label label1;
        private Button btnBrowse1;
        private Label label2;
        private TextBox tbSound2;
        private Button btnBrowse2;
        private Label label3;
        private TextBox tbSound3;
        private Button btnBrowse3;
        private Label label4;
        private TextBox tbSound4;
        private Button btnBrowse4;
        private Label label5;
        private Label label6;
        private TextBox tbSound5;
        private TextBox tbSound6;
        private Button btnBrowse5;
        private Button btnBrowse6;
        private Button btnOK;
        private Button btnCancel;
        private GroupBox groupBox1;
        private System.ComponentModel.IContainer components = null;

        public ACDAgentPrompts()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to the Load event in InitializeComponent. It fills the boxes with the current
        /// settings, so pressing OK without edits writes back the same values.
        /// </summary>
        private void ACDAgentPrompts_Load(object sender, EventArgs e)
        {
            tbSound1.Text = pbx.acd_agent_prompt1;
            tbSound2.Text = pbx.acd_agent_prompt2;
            tbSound3.Text = pbx.acd_agent_prompt3;
            tbSound4.Text = pbx.acd_agent_prompt4;
            tbSound5.Text = pbx.acd_agent_prompt5;
            tbSound6.Text = pbx.acd_agent_prompt6;
        }

        /// <summary>
        /// All six browse handlers are the same apart from the box they fill. FilterIndex is
        /// 1-based, so 1 makes the wav filter the default. RestoreDirectory puts the process's
        /// current directory back after the picker closes.
        /// </summary>
        private void btnBrowse1_Click(object sender, EventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog();
            // The picker starts in the audio folder next to the executable, for example
            // C:\App\audio\ when StartupPath is C:\App.
            d.InitialDirectory = Application.StartupPath + "\\audio\\";
            d.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            d.FilterIndex = 1;
            d.RestoreDirectory = true;
            // Only a confirmed choice replaces the text; cancelling the picker leaves the box
            // unchanged.
            if (d.ShowDialog() == DialogResult.OK)
            {
                tbSound1.Text = d.FileName;
            }
        }

        private void btnBrowse2_Click(object sender, EventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.InitialDirectory = Application.StartupPath + "\\audio\\";
            d.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            d.FilterIndex = 1;
            d.RestoreDirectory = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                tbSound2.Text = d.FileName;
            }
        }

        private void btnBrowse3_Click(object sender, EventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.InitialDirectory = Application.StartupPath + "\\audio\\";
            d.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            d.FilterIndex = 1;
            d.RestoreDirectory = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                tbSound3.Text = d.FileName;
            }
        }

        private void btnBrowse4_Click(object sender, EventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.InitialDirectory = Application.StartupPath + "\\audio\\";
            d.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            d.FilterIndex = 1;
            d.RestoreDirectory = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                tbSound4.Text = d.FileName;
            }
        }
        private void btnBrowse5_Click(object sender, EventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.InitialDirectory = Application.StartupPath + "\\audio\\";
            d.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            d.FilterIndex = 1;
            d.RestoreDirectory = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                tbSound5.Text = d.FileName;
            }
        }
        private void btnBrowse6_Click(object sender, EventArgs e)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.InitialDirectory = Application.StartupPath + "\\audio\\";
            d.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            d.FilterIndex = 1;
            d.RestoreDirectory = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                tbSound6.Text = d.FileName;
            }
        }

        /// <summary>
        /// All six values are copied as typed, including unchanged ones, so an empty box stores an
        /// empty string. MaxLength 250 limits typing only, not paths filled in by the picker.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            pbx.acd_agent_prompt1 = tbSound1.Text;
            pbx.acd_agent_prompt2 = tbSound2.Text;
            pbx.acd_agent_prompt3 = tbSound3.Text;
            pbx.acd_agent_prompt4 = tbSound4.Text;
            pbx.acd_agent_prompt5 = tbSound5.Text;
            pbx.acd_agent_prompt6 = tbSound6.Text;
            // Setting DialogResult lets a ShowDialog caller tell OK from Cancel; Close then ends
            // the form.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Nothing is written to pbx here, so the settings read at Load stay in effect.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is released only when disposing is true, that is, from
            // Dispose() and not from the finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the controls and wires the Click and Load handlers; without that
        /// wiring none of the handlers above would run.
        /// </summary>
        private void InitializeComponent()
        {
            this.tbSound1 = new TextBox();
            this.label1 = new Label();
            this.btnBrowse1 = new Button();
            this.label2 = new Label();
            this.tbSound2 = new TextBox();
            this.btnBrowse2 = new Button();
            this.label3 = new Label();
            this.tbSound3 = new TextBox();
            this.btnBrowse3 = new Button();
            this.label4 = new Label();
            this.tbSound4 = new TextBox();
            this.btnBrowse4 = new Button();
            this.label5 = new Label();
            this.label6 = new Label();
            this.tbSound5 = new TextBox();
            this.tbSound6 = new TextBox();
            this.btnBrowse5 = new Button();
            this.btnBrowse6 = new Button();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox1 = new GroupBox();
            this.SuspendLayout();
            // 
            // tbSound1
            // 
            this.tbSound1.Location = new Point(201, 25);
            this.tbSound1.MaxLength = 250;
            this.tbSound1.Name = "tbSound1";
            this.tbSound1.Size = new Size(223, 20);
            this.tbSound1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 28);
            this.label1.Name = "label1";
            this.label1.Size = new Size(151, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Sound that asks agent's code:";
            // 
            // btnBrowse1
            // 
            this.btnBrowse1.Location = new Point(430, 22);
            this.btnBrowse1.Name = "btnBrowse1";
            this.btnBrowse1.Size = new Size(108, 26);
            this.btnBrowse1.TabIndex = 2;
            this.btnBrowse1.Text = "Browse...";
            this.btnBrowse1.UseVisualStyleBackColor = true;
            this.btnBrowse1.Click += new EventHandler(this.btnBrowse1_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 61);
            this.label2.Name = "label2";
            this.label2.Size = new Size(172, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Sound that asks agent's password:";
            // 
            // tbSound2
            // 
            this.tbSound2.Location = new Point(201, 58);
            this.tbSound2.MaxLength = 250;
            this.tbSound2.Name = "tbSound2";
            this.tbSound2.Size = new Size(223, 20);
            this.tbSound2.TabIndex = 4;
            // 
            // btnBrowse2
            // 
            this.btnBrowse2.Location = new Point(430, 55);
            this.btnBrowse2.Name = "btnBrowse2";
            this.btnBrowse2.Size = new Size(108, 26);
            this.btnBrowse2.TabIndex = 5;
            this.btnBrowse2.Text = "Browse...";
            this.btnBrowse2.UseVisualStyleBackColor = true;
            this.btnBrowse2.Click += new EventHandler(this.btnBrowse2_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 94);
            this.label3.Name = "label3";
            this.label3.Size = new Size(181, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Sound that indicates login succeeds:";
            // 
            // tbSound3
            // 
            this.tbSound3.Location = new Point(201, 91);
            this.tbSound3.MaxLength = 250;
            this.tbSound3.Name = "tbSound3";
            this.tbSound3.Size = new Size(223, 20);
            this.tbSound3.TabIndex = 7;
            // 
            // btnBrowse3
            // 
            this.btnBrowse3.Location = new Point(430, 88);
            this.btnBrowse3.Name = "btnBrowse3";
            this.btnBrowse3.Size = new Size(108, 26);
            this.btnBrowse3.TabIndex = 8;
            this.btnBrowse3.Text = "Browse...";
            this.btnBrowse3.UseVisualStyleBackColor = true;
            this.btnBrowse3.Click += new EventHandler(this.btnBrowse3_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 127);
            this.label4.Name = "label4";
            this.label4.Size = new Size(160, 13);
            this.label4.TabIndex = 9;
            this.label4.Text = "Sound that indicates login failed:";
            // 
            // tbSound4
            // 
            this.tbSound4.Location = new Point(201, 124);
            this.tbSound4.MaxLength = 250;
            this.tbSound4.Name = "tbSound4";
            this.tbSound4.Size = new Size(223, 20);
            this.tbSound4.TabIndex = 10;
            // 
            // btnBrowse4
            // 
            this.btnBrowse4.Location = new Point(430, 121);
            this.btnBrowse4.Name = "btnBrowse4";
            this.btnBrowse4.Size = new Size(108, 26);
            this.btnBrowse4.TabIndex = 11;
            this.btnBrowse4.Text = "Browse...";
            this.btnBrowse4.UseVisualStyleBackColor = true;
            this.btnBrowse4.Click += new EventHandler(this.btnBrowse4_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(12, 160);
            this.label5.Name = "label5";
            this.label5.Size = new Size(185, 13);
            this.label5.TabIndex = 12;
            this.label5.Text = "Sound that indicates logout succeeds";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(12, 193);
            this.label6.Name = "label6";
            this.label6.Size = new Size(167, 13);
            this.label6.TabIndex = 13;
            this.label6.Text = "Sound that indicates logout failed:";
            // 
            // tbSound5
            // 
            this.tbSound5.Location = new Point(201, 157);
            this.tbSound5.MaxLength = 250;
            this.tbSound5.Name = "tbSound5";
            this.tbSound5.Size = new Size(223, 20);
            this.tbSound5.TabIndex = 14;
            // 
            // tbSound6
            // 
            this.tbSound6.Location = new Point(201, 190);
            this.tbSound6.MaxLength = 250;
            this.tbSound6.Name = "tbSound6";
            this.tbSound6.Size = new Size(223, 20);
            this.tbSound6.TabIndex = 15;
            // 
            // btnBrowse5
            // 
            this.btnBrowse5.Location = new Point(430, 154);
            this.btnBrowse5.Name = "btnBrowse5";
            this.btnBrowse5.Size = new Size(108, 26);
            this.btnBrowse5.TabIndex = 16;
            this.btnBrowse5.Text = "Browse...";
            this.btnBrowse5.UseVisualStyleBackColor = true;
            this.btnBrowse5.Click += new EventHandler(this.btnBrowse5_Click);
            // 
            // btnBrowse6
            // 
            this.btnBrowse6.Location = new Point(430, 187);
            this.btnBrowse6.Name = "btnBrowse6";
            this.btnBrowse6.Size = new Size(108, 26);
            this.btnBrowse6.TabIndex = 17;
            this.btnBrowse6.Text = "Browse...";
            this.btnBrowse6.UseVisualStyleBackColor = true;
            this.btnBrowse6.Click += new EventHandler(this.btnBrowse6_Click);
            // 
            // btnOK
            // 
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(134, 250);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 18;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(325, 250);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 19;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new Point(12, 228);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(526, 8);
            this.groupBox1.TabIndex = 20;
            this.groupBox1.TabStop = false;
            // 
            // ACDAgentPrompts
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(550, 292);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnBrowse6);
            this.Controls.Add(this.btnBrowse5);
            this.Controls.Add(this.tbSound6);
            this.Controls.Add(this.tbSound5);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.btnBrowse4);
            this.Controls.Add(this.tbSound4);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.btnBrowse3);
            this.Controls.Add(this.tbSound3);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnBrowse2);
            this.Controls.Add(this.tbSound2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnBrowse1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbSound1);
            this.Name = "ACDAgentPrompts";
            this.Text = "Prompts for agents to login and logout";
            this.Load += new EventHandler(this.ACDAgentPrompts_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
