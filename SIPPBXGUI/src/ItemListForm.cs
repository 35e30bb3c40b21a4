using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The list + Add/Edit/Delete + OK form of ParkingSlotList for one list of pbx. Each row
    /// stands for the item at the same index in Items(). A subclass names the columns, the row
    /// text, the edit form and the database calls.
    /// </summary>
    public abstract class ItemListForm<T> : Form where T : class
    {
        /// <summary>
        /// Headers are only stored here. Load applies them, after the caller has set pbx.
        /// </summary>
        public ItemListForm(string title, params string[] columns)
        {
            InitializeComponent();
            Text = title;
            _columns = columns;
        }

        /// <summary>
        /// The caller must set this before the form loads, because the load handler reads its list.
        /// </summary>
        public SIPPBX pbx;

        public PBXMainForm main_form;

        private string[] _columns;

        /// <summary>
        /// A switch of pbx shown beside the buttons when a subclass sets its Text and Checked in
        /// its Load; OK stores a change of it through SaveSwitch.
        /// </summary>
        protected CheckBox cbEnabled;

        /// <summary>
        /// Checkbox state recorded at Load. OK saves only when the current state differs, so
        /// ticking and unticking again writes nothing.
        /// </summary>
        private bool _switchAtLoad;

        private IContainer components = null;

        protected ListView lvItems;

        private Button btnAdd;

        private Button btnEdit;

        private Button btnDelete;

        private Button btnOK;

        private GroupBox groupBox2;

        /// <summary>
        /// Must return the live list of pbx, the same instance on every call. Add and Delete change
        /// the list through this method, and row i is always item i.
        /// </summary>
        protected abstract List<T> Items();

        /// <summary>
        /// Entry 0 becomes the row text and the rest become its sub-items, one per header. An empty
        /// array throws in ShowItemList.
        /// </summary>
        protected abstract string[] Row(T item);

        /// <summary>
        /// A fresh item for Add. It is dropped when the edit is cancelled or the database insert
        /// fails, so it never reaches the list.
        /// </summary>
        protected abstract T NewItem();

        /// <summary>
        /// Shows the edit form of the item and copies it into the item on OK; false on Cancel.
        /// </summary>
        protected abstract bool EditItem(T item, bool isNew);

        /// <summary>
        /// Each database call returns true on success. A false result from AddToDB or RemoveFromDB
        /// leaves the list and its rows as they were.
        /// </summary>
        protected abstract bool AddToDB(T item);

        protected abstract bool UpdateInDB(T item);

        protected abstract bool RemoveFromDB(T item);

        /// <summary>
        /// OK calls this only when the switch is visible and changed. A subclass copies
        /// cbEnabled.Checked into pbx here, before OK writes the call rules.
        /// </summary>
        protected virtual void SaveSwitch()
        {
        }

        /// <summary>
        /// An item is kept under its name, so an empty one is refused.
        /// </summary>
        protected static bool HasName(Control ctl)
        {
            // Trim makes a name made only of spaces count as empty.
            if (ctl.Text.Trim().Length > 0)
                return true;
            MessageBox.Show("Please enter a name!", "Error");
            return false;
        }

        private void ShowItemList()
        {
            // Rows are rebuilt from scratch in list order, which keeps each row index equal to its
            // list index.
            lvItems.Items.Clear();
            foreach (T item in Items())
            {
                string[] row = Row(item);
                ListViewItem value = new ListViewItem(row[0]);
                for (int i = 1; i < row.Length; i++)
                    value.SubItems.Add(row[i]);
                lvItems.Items.Add(value);
            }
        }

        protected virtual void ItemListForm_Load(object sender, EventArgs e)
        {
            lvItems.Columns.Clear();
            // Each column gets an equal share of 560 pixels, rounded down. Three headers give 186
            // each, and seven give 80.
            foreach (string column in _columns)
                lvItems.Columns.Add(column, 560 / _columns.Length, HorizontalAlignment.Left);
            ShowItemList();
            // An override must set cbEnabled's Text and Checked before calling this method. Both
            // are read here, and an empty Text hides the box.
            _switchAtLoad = cbEnabled.Checked;
            // OK also skips a hidden switch.
            cbEnabled.Visible = cbEnabled.Text.Length > 0;
            // The extra button is 1.5 times as wide as OK and ends 6 pixels to its left. With OK
            // at 497 and 90 wide, the button is 135 wide and starts at 356.
            if (btnMore != null)
                btnMore.SetBounds(btnOK.Left - btnOK.Width * 3 / 2 - 6, btnOK.Top, btnOK.Width * 3 / 2, btnOK.Height);
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            T item = NewItem();
            // The blank item goes in with isNew true, so the edit form starts from NewItem's
            // defaults.
            if (EditItem(item, true))
            {
                // The item joins the in-memory list only after the database insert succeeds.
                if (AddToDB(item))
                {
                    Items().Add(item);
                    ShowItemList();
                }
                else
                {
                    MessageBox.Show("Cannot add the item into DB!", "Error");
                }
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lvItems.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            // MultiSelect is off, so index 0 is the only selection, and it equals the list index.
            T item = Items()[lvItems.SelectedIndices[0]];
            if (EditItem(item, false))
            {
                // EditItem has already changed the item in memory. A failed update keeps that
                // change in memory and only reports the error.
                if (!UpdateInDB(item))
                {
                    MessageBox.Show("Cannot update the item in DB!", "Error");
                }
                // The list is redrawn either way and shows the in-memory values.
                ShowItemList();
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lvItems.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            if (MessageBox.Show("Are you sure to delete the item?", "Confirmation", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }
            // The database goes first. If it refuses, both the item and its row stay.
            if (RemoveFromDB(Items()[lvItems.SelectedIndices[0]]))
            {
                // The item is removed before the row, whose removal changes SelectedIndices.
                Items().RemoveAt(lvItems.SelectedIndices[0]);
                lvItems.Items.RemoveAt(lvItems.SelectedIndices[0]);
                return;
            }
            MessageBox.Show("Cannot remove the item from DB!", "Error");
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (cbEnabled.Visible && cbEnabled.Checked != _switchAtLoad)
            {
                SaveSwitch();
                // Every subclass saves its switch through this one call-rules write.
                if (!SIPPBXCFGDB.UpdateSysCallRulesToDB(null, pbx, null, pbx.db_set, PBXMainForm.log))
                {
                    MessageBox.Show("Cannot save the setting into DB!", "Error");
                }
            }
            // Items were saved as they were added, edited and deleted, so OK only handles the
            // switch before closing. Closing the window another way skips the switch save.
            Close();
        }

        private Button btnMore;

        /// <summary>
        /// An extra button of a subclass, put left of OK when the form loads.
        /// </summary>
        protected void AddButton(string text, EventHandler click)
        {
            // Call this before the form loads, because only then is the button placed. A second
            // call replaces the field, and Load places only the newest button.
            btnMore = new Button();
            btnMore.Text = text;
            btnMore.UseVisualStyleBackColor = true;
            btnMore.Click += click;
            Controls.Add(btnMore);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lvItems = (new global::System.Windows.Forms.ListView());
            btnAdd = (new global::System.Windows.Forms.Button());
            btnEdit = (new global::System.Windows.Forms.Button());
            btnDelete = (new global::System.Windows.Forms.Button());
            btnOK = (new global::System.Windows.Forms.Button());
            cbEnabled = (new global::System.Windows.Forms.CheckBox());
            groupBox2 = (new global::System.Windows.Forms.GroupBox());
            SuspendLayout();
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.Location = new global::System.Drawing.Point(16, 12);
            lvItems.MultiSelect = false;
            lvItems.Name = "lvItems";
            lvItems.Size = new global::System.Drawing.Size(571, 229);
            lvItems.TabIndex = 0;
            lvItems.UseCompatibleStateImageBehavior = false;
            lvItems.View = global::System.Windows.Forms.View.Details;
            btnAdd.Image = global::SIPPBXGUI.Properties.Resources.Add;
            btnAdd.Location = new global::System.Drawing.Point(16, 259);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new global::System.Drawing.Size(90, 38);
            btnAdd.TabIndex = 1;
            btnAdd.Text = "Add";
            btnAdd.TextImageRelation = global::System.Windows.Forms.TextImageRelation.ImageBeforeText;
            btnAdd.UseVisualStyleBackColor = true;
            btnAdd.Click += new global::System.EventHandler(btnAdd_Click);
            btnEdit.Image = global::SIPPBXGUI.Properties.Resources.Write_Document;
            btnEdit.Location = new global::System.Drawing.Point(112, 259);
            btnEdit.Name = "btnEdit";
            btnEdit.Size = new global::System.Drawing.Size(90, 38);
            btnEdit.TabIndex = 2;
            btnEdit.Text = "Edit";
            btnEdit.TextImageRelation = global::System.Windows.Forms.TextImageRelation.ImageBeforeText;
            btnEdit.UseVisualStyleBackColor = true;
            btnEdit.Click += new global::System.EventHandler(btnEdit_Click);
            btnDelete.Image = global::SIPPBXGUI.Properties.Resources.Remove;
            btnDelete.Location = new global::System.Drawing.Point(208, 259);
            btnDelete.Name = "btnDelete";
            btnDelete.Size = new global::System.Drawing.Size(90, 38);
            btnDelete.TabIndex = 3;
            btnDelete.Text = "Delete";
            btnDelete.TextImageRelation = global::System.Windows.Forms.TextImageRelation.ImageBeforeText;
            btnDelete.UseVisualStyleBackColor = true;
            btnDelete.Click += new global::System.EventHandler(btnDelete_Click);
            btnOK.Image = global::SIPPBXGUI.Properties.Resources.green_small_check;
            btnOK.Location = new global::System.Drawing.Point(497, 259);
            btnOK.Name = "btnOK";
            btnOK.Size = new global::System.Drawing.Size(90, 38);
            btnOK.TabIndex = 4;
            btnOK.Text = "OK";
            btnOK.TextImageRelation = global::System.Windows.Forms.TextImageRelation.ImageBeforeText;
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += new global::System.EventHandler(btnOK_Click);
            cbEnabled.Location = new global::System.Drawing.Point(310, 264);
            cbEnabled.Name = "cbEnabled";
            cbEnabled.Size = new global::System.Drawing.Size(180, 28);
            cbEnabled.TabIndex = 5;
            cbEnabled.Text = "";
            groupBox2.Location = new global::System.Drawing.Point(16, 245);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new global::System.Drawing.Size(571, 8);
            groupBox2.TabIndex = 11;
            groupBox2.TabStop = false;
            AutoScaleDimensions = new global::System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new global::System.Drawing.Size(601, 306);
            Controls.Add(groupBox2);
            Controls.Add(cbEnabled);
            Controls.Add(btnOK);
            Controls.Add(btnDelete);
            Controls.Add(btnEdit);
            Controls.Add(btnAdd);
            Controls.Add(lvItems);
            Name = "ItemListForm";
            Load += new global::System.EventHandler(ItemListForm_Load);
            ResumeLayout(false);
        }
    }
}
