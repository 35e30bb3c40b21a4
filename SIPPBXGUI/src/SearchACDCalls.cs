/*
 * Searches ACD hunt group call records in the cdr_acd table and plays back their recordings. On
 * load the form copies the PBX's database settings and presets the date range. The Search button
 * passes the trimmed name and both picker values to SearchData, which builds a query from the
 * active filters, connects, binds the rows to the grid and disconnects. The pbx field must be set
 * before the form loads, because Load and playback both read it.
 */
namespace SIPPBXGUI
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows.Forms;
    using SIPPBXv3;

    public class SearchACDCalls : Form
    {
        /// <summary>
        /// Read on load for database settings and on playback to resolve recording paths.
        /// </summary>
        public SIPPBX pbx;
        public DBServerSetting db_set;
        private IContainer components = null;
        private DataGridView dataGridView1;
        private DateTimePicker dtPicker1;
        private DateTimePicker dtPicker2;
        private GroupBox groupBox1;
        private Label label1;
        private Label label2;
        private Label label4;
        private Label label5;
        private Label label6;
        private SplitContainer splitContainer1;
        private TextBox tbACDName;
        private Button btnSearch;

        public SearchACDCalls()
        {
            this.InitializeComponent();
            this.db_set = new DBServerSetting();
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            this.SearchData(this.tbACDName.Text.Trim(), this.dtPicker1.Value, this.dtPicker2.Value);
        }

        /// <summary>
        /// A double-click on any cell plays that row's RecordFile, which is column 4 in the SELECT
        /// order. Header clicks have RowIndex -1 and are ignored.
        /// </summary>
        private void dataGridView1_CellContentDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            string str = "";
            if (e.ColumnIndex == 4)
            {
                str = this.dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
            }
            else
            {
                str = this.dataGridView1.Rows[e.RowIndex].Cells[4].Value.ToString();
            }
            // An empty RecordFile does nothing. A failed launch is reported in a message box
            // rather than thrown.
            if (str.Length != 0)
            {
                str = this.pbx.handleAudioFileName(str);
                Process process = new Process();
                process.StartInfo.FileName = str;
                try
                {
                    process.Start();
                }
                catch (Exception exception)
                {
                    MessageBox.Show("Error when playing file:(" + str + ")\r\n" + exception.ToString());
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.splitContainer1 = new SplitContainer();
            this.label2 = new Label();
            this.groupBox1 = new GroupBox();
            this.label4 = new Label();
            this.btnSearch = new Button();
            this.label6 = new Label();
            this.dtPicker2 = new DateTimePicker();
            this.dtPicker1 = new DateTimePicker();
            this.label5 = new Label();
            this.tbACDName = new TextBox();
            this.label1 = new Label();
            this.dataGridView1 = new DataGridView();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize)this.dataGridView1).BeginInit();
            base.SuspendLayout();
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = Orientation.Horizontal;
            this.splitContainer1.Panel1.Controls.Add(this.label2);
            this.splitContainer1.Panel1.Controls.Add(this.groupBox1);
            this.splitContainer1.Panel2.Controls.Add(this.dataGridView1);
            this.splitContainer1.Size = new Size(0x36d, 0x26a);
            this.splitContainer1.SplitterDistance = 0x74;
            this.splitContainer1.TabIndex = 0;
            this.label2.Location = new Point(13, 10);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x34d, 14);
            this.label2.TabIndex = 0x1b;
            this.label2.Text = "In order to search calls in DB, you need to enable CDR reccords writing to DB first. Under menu Manage/CDR, you can set this option. This search performs on cdr_acd table.";
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.btnSearch);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.dtPicker2);
            this.groupBox1.Controls.Add(this.dtPicker1);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.tbACDName);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(7, 0x24);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(0x35c, 0x4b);
            this.groupBox1.TabIndex = 0x1a;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Search Condition";
            this.label4.BorderStyle = BorderStyle.Fixed3D;
            this.label4.Location = new Point(0x2a1, 0x18);
            this.label4.Name = "label4";
            this.label4.Size = new Size(0xaf, 0x2b);
            this.label4.TabIndex = 0x17;
            this.label4.Text = "Double click the \"RecordFile\" to playback recording.";
            this.btnSearch.Location = new Point(0x22c, 0x2f);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new Size(0x52, 0x16);
            this.btnSearch.TabIndex = 0x16;
            this.btnSearch.Text = "Search";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new EventHandler(this.btnSearch_Click);
            this.label6.AutoSize = true;
            this.label6.Location = new Point(0x119, 50);
            this.label6.Name = "label6";
            this.label6.Size = new Size(0x37, 13);
            this.label6.TabIndex = 0x15;
            this.label6.Text = "End Time:";
            this.dtPicker2.Format = DateTimePickerFormat.Custom;
            this.dtPicker2.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            this.dtPicker2.Location = new Point(0x153, 0x2f);
            this.dtPicker2.Name = "dtPicker2";
            this.dtPicker2.Size = new Size(0xc5, 20);
            this.dtPicker2.TabIndex = 20;
            this.dtPicker2.ShowCheckBox = true;
            this.dtPicker1.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtPicker1.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            this.dtPicker1.Location = new Point(0x43, 0x2f);
            this.dtPicker1.Name = "dtPicker1";
            this.dtPicker1.Size = new Size(0xc5, 20);
            this.dtPicker1.TabIndex = 0x13;
            this.dtPicker1.ShowCheckBox = true;
            this.label5.AutoSize = true;
            this.label5.Location = new Point(8, 50);
            this.label5.Name = "label5";
            this.label5.Size = new Size(0x3a, 13);
            this.label5.TabIndex = 0x12;
            this.label5.Text = "Start Time:";
            this.tbACDName.Location = new Point(0x87, 20);
            this.tbACDName.Name = "tbACDName";
            this.tbACDName.Size = new Size(0x81, 20);
            this.tbACDName.TabIndex = 12;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(8, 0x17);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x79, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "ACD Hunt Group Name:";
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = DockStyle.Fill;
            this.dataGridView1.Location = new Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new Size(0x36d, 0x1f2);
            this.dataGridView1.TabIndex = 0;
            this.dataGridView1.CellContentDoubleClick += new DataGridViewCellEventHandler(this.dataGridView1_CellContentDoubleClick);
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x36d, 0x26a);
            base.Controls.Add(this.splitContainer1);
            base.Name = "SearchACDCalls";
            this.Text = "SearchACDCalls";
            base.Load += new EventHandler(this.SearchACDCalls_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((ISupportInitialize)this.dataGridView1).EndInit();
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Presets the range from midnight five days ago to 23:59:59 today. For example, opening
        /// the form on the 10th gives the 5th 00:00:00 to the 10th 23:59:59. Both pickers start
        /// unchecked, so no date filter applies until one is ticked.
        /// </summary>
        private void SearchACDCalls_Load(object sender, EventArgs e)
        {
            DateTime fiveDaysAgo = DateTime.Now.AddDays(-5.0);
            this.dtPicker1.Value = new DateTime(fiveDaysAgo.Year, fiveDaysAgo.Month, fiveDaysAgo.Day, 0, 0, 0);
            this.dtPicker1.Checked = false;
            DateTime now = DateTime.Now;
            this.dtPicker2.Value = new DateTime(now.Year, now.Month, now.Day, 0x17, 0x3b, 0x3b);
            this.dtPicker2.Checked = false;
            this.db_set.CopyFrom(this.pbx.db_set);
        }

        /// <summary>
        /// dt1 and dt2 count only when their picker is checked. Both bounds compare StartTime, so
        /// calls are matched by when they began.
        /// </summary>
        public void SearchData(string acdName, DateTime dt1, DateTime dt2)
        {
            string searchSql = "SELECT Caller, Callee, StartTime, EndTime, RecordFile, ACD_Name, Transferred FROM cdr_acd WHERE ";
            bool isWherePass = false;
            if (this.dtPicker1.Checked)
            {
                if (isWherePass)
                {
                    searchSql = searchSql + "AND ";
                }
                searchSql = searchSql + "StartTime >= '" + PBXMainForm.GetSearchDateTime(this.db_set, dt1) + "' ";
                isWherePass = true;
            }
            if (this.dtPicker2.Checked)
            {
                if (isWherePass)
                {
                    searchSql = searchSql + "AND ";
                }
                searchSql = searchSql + "StartTime <= '" + PBXMainForm.GetSearchDateTime(this.db_set, dt2) + "' ";
                isWherePass = true;
            }
            if (acdName.Length > 0)
            {
                if (isWherePass)
                {
                    searchSql = searchSql + "AND ";
                }
                // Quotes are doubled to keep the name inside the SQL literal, and the % wildcards
                // make this a substring match.
                searchSql = searchSql + "ACD_Name LIKE '%" + acdName.Replace("'", "''") + "%' ";
                isWherePass = true;
            }
            // With no filter, the query ends in "WHERE " (six characters). Cutting those off
            // returns every row.
            if (!isWherePass)
            {
                searchSql = searchSql.Substring(0, searchSql.Length - 6);
            }
            try
            {
                if (this.db_set.ConnectDB())
                {
                    this.dataGridView1.ReadOnly = true;
                    this.dataGridView1.DataSource = PBXMainForm.GetSearchDataBinder(this.db_set, searchSql);
                    // Columns 2 and 3 are StartTime and EndTime, following the SELECT column
                    // order.
                    this.dataGridView1.Columns[2].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
                    this.dataGridView1.Columns[3].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
                    this.db_set.DisconnectDB();
                }
                else
                {
                    MessageBox.Show("Cannot connect to database!");
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.ToString());
            }
        }
    }
}
