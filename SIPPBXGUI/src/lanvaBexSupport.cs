using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SIPPBXGUI
{
    /// <summary>
    /// Setup help of the "lanvaBex IP PBX" brand (PBXMainForm.SelfBrand).
    /// </summary>
    public class lanvaBexSupport : Form
    {
        private Label label1;
        private Button btnOK;
        private IContainer components = null;

        public lanvaBexSupport()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // No DialogResult is set here. A caller using ShowDialog therefore gets Cancel, the
            // same as when the window is closed.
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
            this.label1 = new Label();
            this.btnOK = new Button();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(20, 25);
            this.label1.Text = "Please ask your lanvaBex IP PBX reseller for setup help.";
            this.btnOK.Image = SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new Point(144, 65);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(92, 32);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(380, 110);
            this.Controls.AddRange(new Control[] { this.label1, this.btnOK });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = SIPPBXGUI.Properties.Resources.lanvaBexPBX1;
            this.Name = "lanvaBexSupport";
            this.Text = "lanvaBex IP PBX Support";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
