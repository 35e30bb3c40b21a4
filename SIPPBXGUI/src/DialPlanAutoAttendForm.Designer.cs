namespace SIPPBXGUI
{
    partial class DialPlanAutoAttendForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DialPlanAutoAttendForm));
            this.label1 = new System.Windows.Forms.Label();
            this.tbSoundFile = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.tbDTMFWait = new System.Windows.Forms.TextBox();
            this.cbAccpetExten = new System.Windows.Forms.CheckBox();
            this.cbDest7 = new System.Windows.Forms.ComboBox();
            this.cbDest6 = new System.Windows.Forms.ComboBox();
            this.cbDest5 = new System.Windows.Forms.ComboBox();
            this.cbDest4 = new System.Windows.Forms.ComboBox();
            this.cbDest3 = new System.Windows.Forms.ComboBox();
            this.cbDest2 = new System.Windows.Forms.ComboBox();
            this.cbDest1 = new System.Windows.Forms.ComboBox();
            this.sbExten = new System.Windows.Forms.Label();
            this.cbActionOption7 = new System.Windows.Forms.ComboBox();
            this.cbActionOption6 = new System.Windows.Forms.ComboBox();
            this.cbActionOption5 = new System.Windows.Forms.ComboBox();
            this.cbActionOption4 = new System.Windows.Forms.ComboBox();
            this.cbActionOption3 = new System.Windows.Forms.ComboBox();
            this.cbActionOption2 = new System.Windows.Forms.ComboBox();
            this.btnBrowseOption7 = new System.Windows.Forms.Button();
            this.btnBrowseOption6 = new System.Windows.Forms.Button();
            this.btnBrowseOption5 = new System.Windows.Forms.Button();
            this.btnBrowseOption4 = new System.Windows.Forms.Button();
            this.btnBrowseOption3 = new System.Windows.Forms.Button();
            this.btnBrowseOption2 = new System.Windows.Forms.Button();
            this.tbSoundFileOption7 = new System.Windows.Forms.TextBox();
            this.tbSoundFileOption6 = new System.Windows.Forms.TextBox();
            this.tbSoundFileOption5 = new System.Windows.Forms.TextBox();
            this.tbSoundFileOption4 = new System.Windows.Forms.TextBox();
            this.tbSoundFileOption3 = new System.Windows.Forms.TextBox();
            this.tbSoundFileOption2 = new System.Windows.Forms.TextBox();
            this.cbOption7 = new System.Windows.Forms.ComboBox();
            this.cbOption6 = new System.Windows.Forms.ComboBox();
            this.cbOption5 = new System.Windows.Forms.ComboBox();
            this.cbOption4 = new System.Windows.Forms.ComboBox();
            this.cbOption3 = new System.Windows.Forms.ComboBox();
            this.cbOption2 = new System.Windows.Forms.ComboBox();
            this.cbActionOption1 = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.btnBrowseOption1 = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.tbSoundFileOption1 = new System.Windows.Forms.TextBox();
            this.cbOption1 = new System.Windows.Forms.ComboBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tbIVRName = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.tbMenuDTMFWaitMS = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(43, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Prompt:";
            // 
            // tbSoundFile
            // 
            this.tbSoundFile.Location = new System.Drawing.Point(64, 36);
            this.tbSoundFile.MaxLength = 512;
            this.tbSoundFile.Name = "tbSoundFile";
            this.tbSoundFile.Size = new System.Drawing.Size(413, 20);
            this.tbSoundFile.TabIndex = 1;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(483, 35);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(67, 22);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 60);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(586, 39);
            this.label2.TabIndex = 3;
            this.label2.Text = resources.GetString("label2.Text");
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.tbDTMFWait);
            this.groupBox1.Controls.Add(this.cbAccpetExten);
            this.groupBox1.Controls.Add(this.cbDest7);
            this.groupBox1.Controls.Add(this.cbDest6);
            this.groupBox1.Controls.Add(this.cbDest5);
            this.groupBox1.Controls.Add(this.cbDest4);
            this.groupBox1.Controls.Add(this.cbDest3);
            this.groupBox1.Controls.Add(this.cbDest2);
            this.groupBox1.Controls.Add(this.cbDest1);
            this.groupBox1.Controls.Add(this.sbExten);
            this.groupBox1.Controls.Add(this.cbActionOption7);
            this.groupBox1.Controls.Add(this.cbActionOption6);
            this.groupBox1.Controls.Add(this.cbActionOption5);
            this.groupBox1.Controls.Add(this.cbActionOption4);
            this.groupBox1.Controls.Add(this.cbActionOption3);
            this.groupBox1.Controls.Add(this.cbActionOption2);
            this.groupBox1.Controls.Add(this.btnBrowseOption7);
            this.groupBox1.Controls.Add(this.btnBrowseOption6);
            this.groupBox1.Controls.Add(this.btnBrowseOption5);
            this.groupBox1.Controls.Add(this.btnBrowseOption4);
            this.groupBox1.Controls.Add(this.btnBrowseOption3);
            this.groupBox1.Controls.Add(this.btnBrowseOption2);
            this.groupBox1.Controls.Add(this.tbSoundFileOption7);
            this.groupBox1.Controls.Add(this.tbSoundFileOption6);
            this.groupBox1.Controls.Add(this.tbSoundFileOption5);
            this.groupBox1.Controls.Add(this.tbSoundFileOption4);
            this.groupBox1.Controls.Add(this.tbSoundFileOption3);
            this.groupBox1.Controls.Add(this.tbSoundFileOption2);
            this.groupBox1.Controls.Add(this.cbOption7);
            this.groupBox1.Controls.Add(this.cbOption6);
            this.groupBox1.Controls.Add(this.cbOption5);
            this.groupBox1.Controls.Add(this.cbOption4);
            this.groupBox1.Controls.Add(this.cbOption3);
            this.groupBox1.Controls.Add(this.cbOption2);
            this.groupBox1.Controls.Add(this.cbActionOption1);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.btnBrowseOption1);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.tbSoundFileOption1);
            this.groupBox1.Controls.Add(this.cbOption1);
            this.groupBox1.Location = new System.Drawing.Point(13, 130);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(588, 352);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Menu Options";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(27, 273);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(542, 66);
            this.label7.TabIndex = 50;
            this.label7.Text = resources.GetString("label7.Text");
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(506, 254);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(64, 13);
            this.label6.TabIndex = 49;
            this.label6.Text = "Milliseconds";
            // 
            // tbDTMFWait
            // 
            this.tbDTMFWait.Location = new System.Drawing.Point(430, 250);
            this.tbDTMFWait.Name = "tbDTMFWait";
            this.tbDTMFWait.Size = new System.Drawing.Size(69, 20);
            this.tbDTMFWait.TabIndex = 48;
            // 
            // cbAccpetExten
            // 
            this.cbAccpetExten.AutoSize = true;
            this.cbAccpetExten.Location = new System.Drawing.Point(11, 253);
            this.cbAccpetExten.Name = "cbAccpetExten";
            this.cbAccpetExten.Size = new System.Drawing.Size(418, 17);
            this.cbAccpetExten.TabIndex = 47;
            this.cbAccpetExten.Text = "Accept Extensions. Note: if you enable this option, your customer may need to wai" +
    "t ";
            this.cbAccpetExten.UseVisualStyleBackColor = true;
            this.cbAccpetExten.CheckedChanged += new System.EventHandler(this.cbAccpetExten_CheckedChanged);
            // 
            // cbDest7
            // 
            this.cbDest7.FormattingEnabled = true;
            this.cbDest7.Location = new System.Drawing.Point(463, 223);
            this.cbDest7.Name = "cbDest7";
            this.cbDest7.Size = new System.Drawing.Size(112, 21);
            this.cbDest7.TabIndex = 46;
            // 
            // cbDest6
            // 
            this.cbDest6.FormattingEnabled = true;
            this.cbDest6.Location = new System.Drawing.Point(463, 193);
            this.cbDest6.Name = "cbDest6";
            this.cbDest6.Size = new System.Drawing.Size(112, 21);
            this.cbDest6.TabIndex = 45;
            // 
            // cbDest5
            // 
            this.cbDest5.FormattingEnabled = true;
            this.cbDest5.Location = new System.Drawing.Point(463, 163);
            this.cbDest5.Name = "cbDest5";
            this.cbDest5.Size = new System.Drawing.Size(112, 21);
            this.cbDest5.TabIndex = 44;
            // 
            // cbDest4
            // 
            this.cbDest4.FormattingEnabled = true;
            this.cbDest4.Location = new System.Drawing.Point(463, 133);
            this.cbDest4.Name = "cbDest4";
            this.cbDest4.Size = new System.Drawing.Size(112, 21);
            this.cbDest4.TabIndex = 43;
            // 
            // cbDest3
            // 
            this.cbDest3.FormattingEnabled = true;
            this.cbDest3.Location = new System.Drawing.Point(463, 103);
            this.cbDest3.Name = "cbDest3";
            this.cbDest3.Size = new System.Drawing.Size(112, 21);
            this.cbDest3.TabIndex = 42;
            // 
            // cbDest2
            // 
            this.cbDest2.FormattingEnabled = true;
            this.cbDest2.Location = new System.Drawing.Point(463, 73);
            this.cbDest2.Name = "cbDest2";
            this.cbDest2.Size = new System.Drawing.Size(112, 21);
            this.cbDest2.TabIndex = 41;
            // 
            // cbDest1
            // 
            this.cbDest1.FormattingEnabled = true;
            this.cbDest1.Location = new System.Drawing.Point(463, 43);
            this.cbDest1.Name = "cbDest1";
            this.cbDest1.Size = new System.Drawing.Size(112, 21);
            this.cbDest1.TabIndex = 40;
            // 
            // sbExten
            // 
            this.sbExten.AutoSize = true;
            this.sbExten.Location = new System.Drawing.Point(459, 22);
            this.sbExten.Name = "sbExten";
            this.sbExten.Size = new System.Drawing.Size(65, 13);
            this.sbExten.TabIndex = 39;
            this.sbExten.Text = "Destinations";
            // 
            // cbActionOption7
            // 
            this.cbActionOption7.FormattingEnabled = true;
            this.cbActionOption7.Location = new System.Drawing.Point(338, 223);
            this.cbActionOption7.Name = "cbActionOption7";
            this.cbActionOption7.Size = new System.Drawing.Size(116, 21);
            this.cbActionOption7.TabIndex = 31;
            this.cbActionOption7.SelectedIndexChanged += new System.EventHandler(this.cbActionOption7_SelectedIndexChanged);
            // 
            // cbActionOption6
            // 
            this.cbActionOption6.FormattingEnabled = true;
            this.cbActionOption6.Location = new System.Drawing.Point(338, 193);
            this.cbActionOption6.Name = "cbActionOption6";
            this.cbActionOption6.Size = new System.Drawing.Size(116, 21);
            this.cbActionOption6.TabIndex = 30;
            this.cbActionOption6.SelectedIndexChanged += new System.EventHandler(this.cbActionOption6_SelectedIndexChanged);
            // 
            // cbActionOption5
            // 
            this.cbActionOption5.FormattingEnabled = true;
            this.cbActionOption5.Location = new System.Drawing.Point(338, 163);
            this.cbActionOption5.Name = "cbActionOption5";
            this.cbActionOption5.Size = new System.Drawing.Size(116, 21);
            this.cbActionOption5.TabIndex = 29;
            this.cbActionOption5.SelectedIndexChanged += new System.EventHandler(this.cbActionOption5_SelectedIndexChanged);
            // 
            // cbActionOption4
            // 
            this.cbActionOption4.FormattingEnabled = true;
            this.cbActionOption4.Location = new System.Drawing.Point(338, 133);
            this.cbActionOption4.Name = "cbActionOption4";
            this.cbActionOption4.Size = new System.Drawing.Size(116, 21);
            this.cbActionOption4.TabIndex = 28;
            this.cbActionOption4.SelectedIndexChanged += new System.EventHandler(this.cbActionOption4_SelectedIndexChanged);
            // 
            // cbActionOption3
            // 
            this.cbActionOption3.FormattingEnabled = true;
            this.cbActionOption3.Location = new System.Drawing.Point(338, 103);
            this.cbActionOption3.Name = "cbActionOption3";
            this.cbActionOption3.Size = new System.Drawing.Size(116, 21);
            this.cbActionOption3.TabIndex = 27;
            this.cbActionOption3.SelectedIndexChanged += new System.EventHandler(this.cbActionOption3_SelectedIndexChanged);
            // 
            // cbActionOption2
            // 
            this.cbActionOption2.FormattingEnabled = true;
            this.cbActionOption2.Location = new System.Drawing.Point(338, 73);
            this.cbActionOption2.Name = "cbActionOption2";
            this.cbActionOption2.Size = new System.Drawing.Size(116, 21);
            this.cbActionOption2.TabIndex = 26;
            this.cbActionOption2.SelectedIndexChanged += new System.EventHandler(this.cbActionOption2_SelectedIndexChanged);
            // 
            // btnBrowseOption7
            // 
            this.btnBrowseOption7.Location = new System.Drawing.Point(265, 223);
            this.btnBrowseOption7.Name = "btnBrowseOption7";
            this.btnBrowseOption7.Size = new System.Drawing.Size(64, 22);
            this.btnBrowseOption7.TabIndex = 25;
            this.btnBrowseOption7.Text = "Browse...";
            this.btnBrowseOption7.UseVisualStyleBackColor = true;
            this.btnBrowseOption7.Click += new System.EventHandler(this.btnBrowseOption7_Click);
            // 
            // btnBrowseOption6
            // 
            this.btnBrowseOption6.Location = new System.Drawing.Point(265, 193);
            this.btnBrowseOption6.Name = "btnBrowseOption6";
            this.btnBrowseOption6.Size = new System.Drawing.Size(64, 22);
            this.btnBrowseOption6.TabIndex = 24;
            this.btnBrowseOption6.Text = "Browse...";
            this.btnBrowseOption6.UseVisualStyleBackColor = true;
            this.btnBrowseOption6.Click += new System.EventHandler(this.btnBrowseOption6_Click);
            // 
            // btnBrowseOption5
            // 
            this.btnBrowseOption5.Location = new System.Drawing.Point(265, 163);
            this.btnBrowseOption5.Name = "btnBrowseOption5";
            this.btnBrowseOption5.Size = new System.Drawing.Size(64, 22);
            this.btnBrowseOption5.TabIndex = 23;
            this.btnBrowseOption5.Text = "Browse...";
            this.btnBrowseOption5.UseVisualStyleBackColor = true;
            this.btnBrowseOption5.Click += new System.EventHandler(this.btnBrowseOption5_Click);
            // 
            // btnBrowseOption4
            // 
            this.btnBrowseOption4.Location = new System.Drawing.Point(265, 133);
            this.btnBrowseOption4.Name = "btnBrowseOption4";
            this.btnBrowseOption4.Size = new System.Drawing.Size(64, 22);
            this.btnBrowseOption4.TabIndex = 22;
            this.btnBrowseOption4.Text = "Browse...";
            this.btnBrowseOption4.UseVisualStyleBackColor = true;
            this.btnBrowseOption4.Click += new System.EventHandler(this.btnBrowseOption4_Click);
            // 
            // btnBrowseOption3
            // 
            this.btnBrowseOption3.Location = new System.Drawing.Point(265, 103);
            this.btnBrowseOption3.Name = "btnBrowseOption3";
            this.btnBrowseOption3.Size = new System.Drawing.Size(64, 22);
            this.btnBrowseOption3.TabIndex = 21;
            this.btnBrowseOption3.Text = "Browse...";
            this.btnBrowseOption3.UseVisualStyleBackColor = true;
            this.btnBrowseOption3.Click += new System.EventHandler(this.btnBrowseOption3_Click);
            // 
            // btnBrowseOption2
            // 
            this.btnBrowseOption2.Location = new System.Drawing.Point(265, 73);
            this.btnBrowseOption2.Name = "btnBrowseOption2";
            this.btnBrowseOption2.Size = new System.Drawing.Size(64, 22);
            this.btnBrowseOption2.TabIndex = 20;
            this.btnBrowseOption2.Text = "Browse...";
            this.btnBrowseOption2.UseVisualStyleBackColor = true;
            this.btnBrowseOption2.Click += new System.EventHandler(this.btnBrowseOption2_Click);
            // 
            // tbSoundFileOption7
            // 
            this.tbSoundFileOption7.Location = new System.Drawing.Point(106, 223);
            this.tbSoundFileOption7.MaxLength = 512;
            this.tbSoundFileOption7.Name = "tbSoundFileOption7";
            this.tbSoundFileOption7.Size = new System.Drawing.Size(157, 20);
            this.tbSoundFileOption7.TabIndex = 19;
            // 
            // tbSoundFileOption6
            // 
            this.tbSoundFileOption6.Location = new System.Drawing.Point(106, 193);
            this.tbSoundFileOption6.MaxLength = 512;
            this.tbSoundFileOption6.Name = "tbSoundFileOption6";
            this.tbSoundFileOption6.Size = new System.Drawing.Size(157, 20);
            this.tbSoundFileOption6.TabIndex = 18;
            // 
            // tbSoundFileOption5
            // 
            this.tbSoundFileOption5.Location = new System.Drawing.Point(106, 163);
            this.tbSoundFileOption5.MaxLength = 512;
            this.tbSoundFileOption5.Name = "tbSoundFileOption5";
            this.tbSoundFileOption5.Size = new System.Drawing.Size(157, 20);
            this.tbSoundFileOption5.TabIndex = 17;
            // 
            // tbSoundFileOption4
            // 
            this.tbSoundFileOption4.Location = new System.Drawing.Point(106, 133);
            this.tbSoundFileOption4.MaxLength = 512;
            this.tbSoundFileOption4.Name = "tbSoundFileOption4";
            this.tbSoundFileOption4.Size = new System.Drawing.Size(157, 20);
            this.tbSoundFileOption4.TabIndex = 16;
            // 
            // tbSoundFileOption3
            // 
            this.tbSoundFileOption3.Location = new System.Drawing.Point(106, 103);
            this.tbSoundFileOption3.MaxLength = 512;
            this.tbSoundFileOption3.Name = "tbSoundFileOption3";
            this.tbSoundFileOption3.Size = new System.Drawing.Size(157, 20);
            this.tbSoundFileOption3.TabIndex = 15;
            // 
            // tbSoundFileOption2
            // 
            this.tbSoundFileOption2.Location = new System.Drawing.Point(106, 73);
            this.tbSoundFileOption2.MaxLength = 512;
            this.tbSoundFileOption2.Name = "tbSoundFileOption2";
            this.tbSoundFileOption2.Size = new System.Drawing.Size(157, 20);
            this.tbSoundFileOption2.TabIndex = 14;
            // 
            // cbOption7
            // 
            this.cbOption7.FormattingEnabled = true;
            this.cbOption7.Location = new System.Drawing.Point(11, 223);
            this.cbOption7.Name = "cbOption7";
            this.cbOption7.Size = new System.Drawing.Size(81, 21);
            this.cbOption7.TabIndex = 13;
            // 
            // cbOption6
            // 
            this.cbOption6.FormattingEnabled = true;
            this.cbOption6.Location = new System.Drawing.Point(11, 193);
            this.cbOption6.Name = "cbOption6";
            this.cbOption6.Size = new System.Drawing.Size(81, 21);
            this.cbOption6.TabIndex = 12;
            // 
            // cbOption5
            // 
            this.cbOption5.FormattingEnabled = true;
            this.cbOption5.Location = new System.Drawing.Point(11, 163);
            this.cbOption5.Name = "cbOption5";
            this.cbOption5.Size = new System.Drawing.Size(81, 21);
            this.cbOption5.TabIndex = 11;
            // 
            // cbOption4
            // 
            this.cbOption4.FormattingEnabled = true;
            this.cbOption4.Location = new System.Drawing.Point(11, 133);
            this.cbOption4.Name = "cbOption4";
            this.cbOption4.Size = new System.Drawing.Size(81, 21);
            this.cbOption4.TabIndex = 10;
            // 
            // cbOption3
            // 
            this.cbOption3.FormattingEnabled = true;
            this.cbOption3.Location = new System.Drawing.Point(11, 103);
            this.cbOption3.Name = "cbOption3";
            this.cbOption3.Size = new System.Drawing.Size(81, 21);
            this.cbOption3.TabIndex = 9;
            // 
            // cbOption2
            // 
            this.cbOption2.FormattingEnabled = true;
            this.cbOption2.Location = new System.Drawing.Point(11, 73);
            this.cbOption2.Name = "cbOption2";
            this.cbOption2.Size = new System.Drawing.Size(81, 21);
            this.cbOption2.TabIndex = 8;
            // 
            // cbActionOption1
            // 
            this.cbActionOption1.FormattingEnabled = true;
            this.cbActionOption1.Location = new System.Drawing.Point(338, 43);
            this.cbActionOption1.Name = "cbActionOption1";
            this.cbActionOption1.Size = new System.Drawing.Size(116, 21);
            this.cbActionOption1.TabIndex = 6;
            this.cbActionOption1.SelectedIndexChanged += new System.EventHandler(this.cbActionOption1_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(335, 22);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(40, 13);
            this.label5.TabIndex = 5;
            this.label5.Text = "Action:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(11, 22);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(37, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "DTMF";
            // 
            // btnBrowseOption1
            // 
            this.btnBrowseOption1.Location = new System.Drawing.Point(265, 43);
            this.btnBrowseOption1.Name = "btnBrowseOption1";
            this.btnBrowseOption1.Size = new System.Drawing.Size(64, 22);
            this.btnBrowseOption1.TabIndex = 3;
            this.btnBrowseOption1.Text = "Browse...";
            this.btnBrowseOption1.UseVisualStyleBackColor = true;
            this.btnBrowseOption1.Click += new System.EventHandler(this.btnBrowseOption1_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(103, 22);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(205, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Then play:(if blank, jump to action directly)";
            // 
            // tbSoundFileOption1
            // 
            this.tbSoundFileOption1.Location = new System.Drawing.Point(106, 44);
            this.tbSoundFileOption1.MaxLength = 512;
            this.tbSoundFileOption1.Name = "tbSoundFileOption1";
            this.tbSoundFileOption1.Size = new System.Drawing.Size(157, 20);
            this.tbSoundFileOption1.TabIndex = 1;
            // 
            // cbOption1
            // 
            this.cbOption1.FormattingEnabled = true;
            this.cbOption1.Location = new System.Drawing.Point(11, 43);
            this.cbOption1.Name = "cbOption1";
            this.cbOption1.Size = new System.Drawing.Size(81, 21);
            this.cbOption1.TabIndex = 0;
            // 
            // btnOK
            // 
            this.btnOK.Image = global::SIPPBXGUI.Properties.Resources.green_small_check;
            this.btnOK.Location = new System.Drawing.Point(180, 502);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(92, 32);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "OK";
            this.btnOK.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Image = global::SIPPBXGUI.Properties.Resources.cancel2;
            this.btnCancel.Location = new System.Drawing.Point(340, 502);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(92, 32);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // tbIVRName
            // 
            this.tbIVRName.Location = new System.Drawing.Point(111, 10);
            this.tbIVRName.MaxLength = 60;
            this.tbIVRName.Name = "tbIVRName";
            this.tbIVRName.Size = new System.Drawing.Size(144, 20);
            this.tbIVRName.TabIndex = 7;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(16, 14);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(89, 13);
            this.label8.TabIndex = 8;
            this.label8.Text = "IVR Menu Name:";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(261, 13);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(269, 13);
            this.label9.TabIndex = 9;
            this.label9.Text = "Please give an unique name, like \"IVR1\", \"MainMenu\".";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(16, 108);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(174, 13);
            this.label10.TabIndex = 10;
            this.label10.Text = "Milliseconds to wait for DTMF keys:";
            // 
            // tbMenuDTMFWaitMS
            // 
            this.tbMenuDTMFWaitMS.Location = new System.Drawing.Point(196, 105);
            this.tbMenuDTMFWaitMS.MaxLength = 8;
            this.tbMenuDTMFWaitMS.Name = "tbMenuDTMFWaitMS";
            this.tbMenuDTMFWaitMS.Size = new System.Drawing.Size(86, 20);
            this.tbMenuDTMFWaitMS.TabIndex = 11;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(288, 108);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(67, 13);
            this.label11.TabIndex = 12;
            this.label11.Text = "Milliseconds.";
            // 
            // groupBox2
            // 
            this.groupBox2.Location = new System.Drawing.Point(13, 488);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(588, 8);
            this.groupBox2.TabIndex = 13;
            this.groupBox2.TabStop = false;
            // 
            // DialPlanAutoAttendForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(613, 543);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.tbMenuDTMFWaitMS);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.tbIVRName);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.tbSoundFile);
            this.Controls.Add(this.label1);
            this.Name = "DialPlanAutoAttendForm";
            this.Text = "Edit IVR Menu";
            this.Load += new System.EventHandler(this.DialPlanAutoAttendFrom_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbSoundFile;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnBrowseOption1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbSoundFileOption1;
        private System.Windows.Forms.ComboBox cbOption1;
        private System.Windows.Forms.ComboBox cbActionOption1;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox tbSoundFileOption6;
        private System.Windows.Forms.TextBox tbSoundFileOption5;
        private System.Windows.Forms.TextBox tbSoundFileOption4;
        private System.Windows.Forms.TextBox tbSoundFileOption3;
        private System.Windows.Forms.TextBox tbSoundFileOption2;
        private System.Windows.Forms.ComboBox cbOption7;
        private System.Windows.Forms.ComboBox cbOption6;
        private System.Windows.Forms.ComboBox cbOption5;
        private System.Windows.Forms.ComboBox cbOption4;
        private System.Windows.Forms.ComboBox cbOption3;
        private System.Windows.Forms.ComboBox cbOption2;
        private System.Windows.Forms.TextBox tbSoundFileOption7;
        private System.Windows.Forms.Button btnBrowseOption7;
        private System.Windows.Forms.Button btnBrowseOption6;
        private System.Windows.Forms.Button btnBrowseOption5;
        private System.Windows.Forms.Button btnBrowseOption4;
        private System.Windows.Forms.Button btnBrowseOption3;
        private System.Windows.Forms.Button btnBrowseOption2;
        private System.Windows.Forms.ComboBox cbActionOption7;
        private System.Windows.Forms.ComboBox cbActionOption6;
        private System.Windows.Forms.ComboBox cbActionOption5;
        private System.Windows.Forms.ComboBox cbActionOption4;
        private System.Windows.Forms.ComboBox cbActionOption3;
        private System.Windows.Forms.ComboBox cbActionOption2;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label sbExten;
        private System.Windows.Forms.ComboBox cbDest7;
        private System.Windows.Forms.ComboBox cbDest6;
        private System.Windows.Forms.ComboBox cbDest5;
        private System.Windows.Forms.ComboBox cbDest4;
        private System.Windows.Forms.ComboBox cbDest3;
        private System.Windows.Forms.ComboBox cbDest2;
        private System.Windows.Forms.ComboBox cbDest1;
        private System.Windows.Forms.CheckBox cbAccpetExten;
        private System.Windows.Forms.TextBox tbDTMFWait;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox tbIVRName;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox tbMenuDTMFWaitMS;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.GroupBox groupBox2;
    }
}
