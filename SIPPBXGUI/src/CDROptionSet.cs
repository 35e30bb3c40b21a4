/*
 * Edits how four kinds of call record are written: PBX, ACD, extension, and agent login/logout.
 * Each kind is stored on the PBX object as a bit flag value, where 1 means text file and 2 means
 * database. On Load the form reads pbx.cdr_option into an Enable box and two output boxes per
 * kind. Each Enable box's CheckedChanged handler keeps its two output boxes enabled only while it
 * is checked. OK rebuilds the four values, rejects any enabled kind with no output chosen, and
 * only then replaces pbx.cdr_option and closes with DialogResult.OK; Cancel closes without
 * touching the PBX object.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SIPPBXv3;

namespace SIPPBXGUI
{
    public class CDROptionSet : Form
    {
        /// <summary>
        /// The caller must set this before the form loads, because the Load handler dereferences
        /// pbx.cdr_option; OK writes the new options back through this same reference.
        /// </summary>
        public SIPPBX pbx;

        private CheckBox cbPBXCDREnable;
        private CheckBox cbPBXCDRTxt;
        private CheckBox cbPBXCDRDB;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private CheckBox cbACDCDRDB;
        private CheckBox cbACDCDRTxt;
        private CheckBox cbACDCDREnable;
        private GroupBox groupBox3;
        private CheckBox cbExtenCDRDB;
        private CheckBox cbExtenCDRTxt;
        private CheckBox cbExtenCDREnable;
        private GroupBox groupBox4;
        private CheckBox cbAgentCDRDB;
        private CheckBox cbAgentCDRTxt;
        private CheckBox cbAgentCDREnable;
        private Button btnOK;
        private Button btnCancel;
        private GroupBox groupBox5;
        private IContainer components = null;

        public CDROptionSet()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every kind maps the same way. Any value above zero checks Enable and enables both output
        /// boxes, then bit 1 checks the text box and bit 2 the database box. For example, 3 checks
        /// both, 2 checks only the database box, and 0 or a negative value clears Enable and
        /// disables both. A value such as 4 passes the test but matches neither bit, so Enable is
        /// checked with both outputs clear.
        /// </summary>
        private void CDROptionSet_Load(object sender, EventArgs e)
        {
            if (pbx.cdr_option.pbx_cdr > 0)
            {
                // Checking Enable here can also raise its CheckedChanged handler, which sets the
                // same Enabled states as the next lines.
                cbPBXCDREnable.Checked = true;
                cbPBXCDRTxt.Enabled = true;
                cbPBXCDRDB.Enabled = true;

                if ((pbx.cdr_option.pbx_cdr & 1) == 1)
                {
                    cbPBXCDRTxt.Checked = true;
                }
                if ((pbx.cdr_option.pbx_cdr & 2) == 2)
                {
                    cbPBXCDRDB.Checked = true;
                }
            }
            else
            {
                cbPBXCDREnable.Checked = false;
                cbPBXCDRTxt.Enabled = false;
                cbPBXCDRDB.Enabled = false;
            }

            if (pbx.cdr_option.acd_cdr > 0)
            {
                cbACDCDREnable.Checked = true;
                cbACDCDRTxt.Enabled = true;
                cbACDCDRDB.Enabled = true;

                if ((pbx.cdr_option.acd_cdr & 1) == 1)
                {
                    cbACDCDRTxt.Checked = true;
                }
                if ((pbx.cdr_option.acd_cdr & 2) == 2)
                {
                    cbACDCDRDB.Checked = true;
                }
            }
            else
            {
                cbACDCDREnable.Checked = false;
                cbACDCDRTxt.Enabled = false;
                cbACDCDRDB.Enabled = false;
            }

            if (pbx.cdr_option.exten_cdr > 0)
            {
                cbExtenCDREnable.Checked = true;
                cbExtenCDRTxt.Enabled = true;
                cbExtenCDRDB.Enabled = true;

                if ((pbx.cdr_option.exten_cdr & 1) == 1)
                {
                    cbExtenCDRTxt.Checked = true;
                }
                if ((pbx.cdr_option.exten_cdr & 2) == 2)
                {
                    cbExtenCDRDB.Checked = true;
                }
            }
            else
            {
                cbExtenCDREnable.Checked = false;
                cbExtenCDRTxt.Enabled = false;
                cbExtenCDRDB.Enabled = false;
            }

            if (pbx.cdr_option.agent_cdr > 0)
            {
                cbAgentCDREnable.Checked = true;
                cbAgentCDRTxt.Enabled = true;
                cbAgentCDRDB.Enabled = true;

                if ((pbx.cdr_option.agent_cdr & 1) == 1)
                {
                    cbAgentCDRTxt.Checked = true;
                }
                if ((pbx.cdr_option.agent_cdr & 2) == 2)
                {
                    cbAgentCDRDB.Checked = true;
                }
            }
            else
            {
                cbAgentCDREnable.Checked = false;
                cbAgentCDRTxt.Enabled = false;
                cbAgentCDRDB.Enabled = false;
            }
        }

        /// <summary>
        /// Only the Enabled state changes here. The output boxes keep their Checked values while
        /// disabled, and btnOK_Click ignores them unless Enable is checked. The other three
        /// handlers follow this pattern for their own kind.
        /// </summary>
        private void cbPBXCDREnable_CheckedChanged(object sender, EventArgs e)
        {
            if (cbPBXCDREnable.Checked == true)
            {
                cbPBXCDRTxt.Enabled = true;
                cbPBXCDRDB.Enabled = true;
            }
            else
            {
                cbPBXCDRTxt.Enabled = false;
                cbPBXCDRDB.Enabled = false;
            }
        }

        private void cbACDCDREnable_CheckedChanged(object sender, EventArgs e)
        {
            if (cbACDCDREnable.Checked == true)
            {
                cbACDCDRTxt.Enabled = true;
                cbACDCDRDB.Enabled = true;
            }
            else
            {
                cbACDCDRTxt.Enabled = false;
                cbACDCDRDB.Enabled = false;
            }
        }

        private void cbExtenCDREnable_CheckedChanged(object sender, EventArgs e)
        {
            if (cbExtenCDREnable.Checked == true)
            {
                cbExtenCDRTxt.Enabled = true;
                cbExtenCDRDB.Enabled = true;
            }
            else
            {
                cbExtenCDRTxt.Enabled = false;
                cbExtenCDRDB.Enabled = false;
            }
        }

        private void cbAgentCDREnable_CheckedChanged(object sender, EventArgs e)
        {
            if (cbAgentCDREnable.Checked == true)
            {
                cbAgentCDRTxt.Enabled = true;
                cbAgentCDRDB.Enabled = true;
            }
            else
            {
                cbAgentCDRTxt.Enabled = false;
                cbAgentCDRDB.Enabled = false;
            }
        }

        /// <summary>
        /// Validation runs in a fixed order: PBX, ACD, extension, then agent. It stops at the first
        /// enabled kind with neither output checked, shows one message, and leaves the form open
        /// with pbx.cdr_option unchanged.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // A fresh object is filled in, and the live options are replaced only at the end, so a
            // rejected OK changes nothing. A kind whose Enable box is clear keeps whatever value a
            // new PBXCDROption starts with.
            PBXCDROption cdro = new PBXCDROption();

            if (cbPBXCDREnable.Checked == true)
            {
                // Flags are ORed, so choosing both outputs gives 3, which matches the bit tests in
                // the Load handler.
                if (cbPBXCDRTxt.Checked == true)
                    cdro.pbx_cdr |= 1;
                if (cbPBXCDRDB.Checked == true)
                    cdro.pbx_cdr |= 2;

                // This test treats zero as "Enable checked but no output chosen".
                if (cdro.pbx_cdr == 0)
                {
                    MessageBox.Show("Please choose a way to write PBX CDR", "Error");
                    return;
                }
            }

            if (cbACDCDREnable.Checked == true)
            {
                if (cbACDCDRTxt.Checked == true)
                    cdro.acd_cdr |= 1;
                if (cbACDCDRDB.Checked == true)
                    cdro.acd_cdr |= 2;

                if (cdro.acd_cdr == 0)
                {
                    MessageBox.Show("Please choose a way to write ACD CDR", "Error");
                    return;
                }
            }

            if (cbExtenCDREnable.Checked == true)
            {
                if (cbExtenCDRTxt.Checked == true)
                    cdro.exten_cdr |= 1;
                if (cbExtenCDRDB.Checked == true)
                    cdro.exten_cdr |= 2;

                if (cdro.exten_cdr == 0)
                {
                    MessageBox.Show("Please choose a way to write Exten CDR", "Error");
                    return;
                }
            }

            if (cbAgentCDREnable.Checked == true)
            {
                if (cbAgentCDRTxt.Checked == true)
                    cdro.agent_cdr |= 1;
                if (cbAgentCDRDB.Checked == true)
                    cdro.agent_cdr |= 2;

                if (cdro.agent_cdr == 0)
                {
                    MessageBox.Show("Please choose a way to write Agent CDR", "Error");
                    return;
                }
            }

            // This line is reached only when all four kinds pass, so the PBX object receives one
            // complete option set at once.
            pbx.cdr_option = cdro;

            // Setting DialogResult lets a caller using ShowDialog tell OK from Cancel; Close then
            // ends the form.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The PBX options are not touched on this path, so any box changes are discarded.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only during an explicit dispose and only if it
            // was created; the base Form then disposes its own controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Besides placing controls, this wires the four Enable boxes to their CheckedChanged
        /// handlers, both buttons to their Click handlers, and the form's Load event to
        /// CDROptionSet_Load. Renaming a handler needs the matching line here changed too.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbPBXCDREnable = new CheckBox();
            this.cbPBXCDRTxt = new CheckBox();
            this.cbPBXCDRDB = new CheckBox();
            this.groupBox1 = new GroupBox();
            this.groupBox2 = new GroupBox();
            this.cbACDCDRDB = new CheckBox();
            this.cbACDCDRTxt = new CheckBox();
            this.cbACDCDREnable = new CheckBox();
            this.groupBox3 = new GroupBox();
            this.cbExtenCDRDB = new CheckBox();
            this.cbExtenCDRTxt = new CheckBox();
            this.cbExtenCDREnable = new CheckBox();
            this.groupBox4 = new GroupBox();
            this.cbAgentCDRDB = new CheckBox();
            this.cbAgentCDRTxt = new CheckBox();
            this.cbAgentCDREnable = new CheckBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.groupBox5 = new GroupBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbPBXCDREnable
            // 
            this.cbPBXCDREnable.AutoSize = true;
            this.cbPBXCDREnable.Location = new Point(26, 22);
            this.cbPBXCDREnable.Name = "cbPBXCDREnable";
            this.cbPBXCDREnable.Size = new Size(59, 17);
            this.cbPBXCDREnable.TabIndex = 0;
            this.cbPBXCDREnable.Text = "Enable";
            this.cbPBXCDREnable.UseVisualStyleBackColor = true;
            this.cbPBXCDREnable.CheckedChanged += new EventHandler(this.cbPBXCDREnable_CheckedChanged);
            // 
            // cbPBXCDRTxt
            // 
            this.cbPBXCDRTxt.AutoSize = true;
            this.cbPBXCDRTxt.Location = new Point(168, 22);
            this.cbPBXCDRTxt.Name = "cbPBXCDRTxt";
            this.cbPBXCDRTxt.Size = new Size(99, 17);
            this.cbPBXCDRTxt.TabIndex = 1;
            this.cbPBXCDRTxt.Text = "Write to text file";
            this.cbPBXCDRTxt.UseVisualStyleBackColor = true;
            // 
            // cbPBXCDRDB
            // 
            this.cbPBXCDRDB.AutoSize = true;
            this.cbPBXCDRDB.Location = new Point(350, 22);
            this.cbPBXCDRDB.Name = "cbPBXCDRDB";
            this.cbPBXCDRDB.Size = new Size(110, 17);
            this.cbPBXCDRDB.TabIndex = 2;
            this.cbPBXCDRDB.Text = "Write to database";
            this.cbPBXCDRDB.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbPBXCDRDB);
            this.groupBox1.Controls.Add(this.cbPBXCDRTxt);
            this.groupBox1.Controls.Add(this.cbPBXCDREnable);
            this.groupBox1.Location = new Point(15, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(500, 47);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "PBX CDR";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.cbACDCDRDB);
            this.groupBox2.Controls.Add(this.cbACDCDRTxt);
            this.groupBox2.Controls.Add(this.cbACDCDREnable);
            this.groupBox2.Location = new Point(16, 72);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(498, 49);
            this.groupBox2.TabIndex = 4;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "ACD CDR";
            // 
            // cbACDCDRDB
            // 
            this.cbACDCDRDB.AutoSize = true;
            this.cbACDCDRDB.Location = new Point(349, 21);
            this.cbACDCDRDB.Name = "cbACDCDRDB";
            this.cbACDCDRDB.Size = new Size(110, 17);
            this.cbACDCDRDB.TabIndex = 2;
            this.cbACDCDRDB.Text = "Write to database";
            this.cbACDCDRDB.UseVisualStyleBackColor = true;
            // 
            // cbACDCDRTxt
            // 
            this.cbACDCDRTxt.AutoSize = true;
            this.cbACDCDRTxt.Location = new Point(167, 21);
            this.cbACDCDRTxt.Name = "cbACDCDRTxt";
            this.cbACDCDRTxt.Size = new Size(99, 17);
            this.cbACDCDRTxt.TabIndex = 1;
            this.cbACDCDRTxt.Text = "Write to text file";
            this.cbACDCDRTxt.UseVisualStyleBackColor = true;
            // 
            // cbACDCDREnable
            // 
            this.cbACDCDREnable.AutoSize = true;
            this.cbACDCDREnable.Location = new Point(25, 21);
            this.cbACDCDREnable.Name = "cbACDCDREnable";
            this.cbACDCDREnable.Size = new Size(59, 17);
            this.cbACDCDREnable.TabIndex = 0;
            this.cbACDCDREnable.Text = "Enable";
            this.cbACDCDREnable.UseVisualStyleBackColor = true;
            this.cbACDCDREnable.CheckedChanged += new EventHandler(this.cbACDCDREnable_CheckedChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.cbExtenCDRDB);
            this.groupBox3.Controls.Add(this.cbExtenCDRTxt);
            this.groupBox3.Controls.Add(this.cbExtenCDREnable);
            this.groupBox3.Location = new Point(18, 132);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(495, 48);
            this.groupBox3.TabIndex = 5;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Extension CDR";
            // 
            // cbExtenCDRDB
            // 
            this.cbExtenCDRDB.AutoSize = true;
            this.cbExtenCDRDB.Location = new Point(347, 19);
            this.cbExtenCDRDB.Name = "cbExtenCDRDB";
            this.cbExtenCDRDB.Size = new Size(110, 17);
            this.cbExtenCDRDB.TabIndex = 2;
            this.cbExtenCDRDB.Text = "Write to database";
            this.cbExtenCDRDB.UseVisualStyleBackColor = true;
            // 
            // cbExtenCDRTxt
            // 
            this.cbExtenCDRTxt.AutoSize = true;
            this.cbExtenCDRTxt.Location = new Point(165, 19);
            this.cbExtenCDRTxt.Name = "cbExtenCDRTxt";
            this.cbExtenCDRTxt.Size = new Size(99, 17);
            this.cbExtenCDRTxt.TabIndex = 1;
            this.cbExtenCDRTxt.Text = "Write to text file";
            this.cbExtenCDRTxt.UseVisualStyleBackColor = true;
            // 
            // cbExtenCDREnable
            // 
            this.cbExtenCDREnable.AutoSize = true;
            this.cbExtenCDREnable.Location = new Point(23, 21);
            this.cbExtenCDREnable.Name = "cbExtenCDREnable";
            this.cbExtenCDREnable.Size = new Size(59, 17);
            this.cbExtenCDREnable.TabIndex = 0;
            this.cbExtenCDREnable.Text = "Enable";
            this.cbExtenCDREnable.UseVisualStyleBackColor = true;
            this.cbExtenCDREnable.CheckedChanged += new EventHandler(this.cbExtenCDREnable_CheckedChanged);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.cbAgentCDRDB);
            this.groupBox4.Controls.Add(this.cbAgentCDRTxt);
            this.groupBox4.Controls.Add(this.cbAgentCDREnable);
            this.groupBox4.Location = new Point(21, 195);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new Size(491, 48);
            this.groupBox4.TabIndex = 6;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Agent Login and Logout Record";
            // 
            // cbAgentCDRDB
            // 
            this.cbAgentCDRDB.AutoSize = true;
            this.cbAgentCDRDB.Location = new Point(344, 22);
            this.cbAgentCDRDB.Name = "cbAgentCDRDB";
            this.cbAgentCDRDB.Size = new Size(110, 17);
            this.cbAgentCDRDB.TabIndex = 2;
            this.cbAgentCDRDB.Text = "Write to database";
            this.cbAgentCDRDB.UseVisualStyleBackColor = true;
            // 
            // cbAgentCDRTxt
            // 
            this.cbAgentCDRTxt.AutoSize = true;
            this.cbAgentCDRTxt.Location = new Point(162, 22);
            this.cbAgentCDRTxt.Name = "cbAgentCDRTxt";
            this.cbAgentCDRTxt.Size = new Size(99, 17);
            this.cbAgentCDRTxt.TabIndex = 1;
            this.cbAgentCDRTxt.Text = "Write to text file";
            this.cbAgentCDRTxt.UseVisualStyleBackColor = true;
            // 
            // cbAgentCDREnable
            // 
            this.cbAgentCDREnable.AutoSize = true;
            this.cbAgentCDREnable.Location = new Point(20, 22);
            this.cbAgentCDREnable.Name = "cbAgentCDREnable";
            this.cbAgentCDREnable.Size = new Size(59, 17);
            this.cbAgentCDREnable.TabIndex = 0;
            this.cbAgentCDREnable.Text = "Enable";
            this.cbAgentCDREnable.UseVisualStyleBackColor = true;
            this.cbAgentCDREnable.CheckedChanged += new EventHandler(this.cbAgentCDREnable_CheckedChanged);
            // 
            // btnOK
            // 
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(141, 264);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 7;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Image = SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new Point(294, 264);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(92, 32);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // groupBox5
            // 
            this.groupBox5.Location = new Point(16, 250);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new Size(505, 8);
            this.groupBox5.TabIndex = 9;
            this.groupBox5.TabStop = false;
            // 
            // CDROptionSet
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(530, 304);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "CDROptionSet";
            this.Text = "Call Detail Record(CDR)";
            this.Load += new EventHandler(this.CDROptionSet_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
