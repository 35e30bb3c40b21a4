/*
 * A Windows Forms dialog that lists the PBX's parking slots by name and DTMF number and lets the
 * user add, edit and delete them. The caller must assign pbx before the form loads, because the
 * Load handler builds the columns and fills the rows from pbx.sip_parkingslots. Add and delete
 * write to the configuration database first and change the in-memory list only if that succeeds.
 * Rows stay in the same order as sip_parkingslots, so a selected row index is used directly as the
 * slot index.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    public class ParkingSlotList : Form
    {
        public ParkingSlotList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Supplies the slot list and the database settings passed to every SIPPBXCFGDB call, so it
        /// must be set before the form is shown.
        /// </summary>
        public SIPPBX pbx;

        public PBXMainForm main_form;

        private IContainer components = null;

        private ListView lvParkingSlot;

        private Button btnAdd;

        private Button btnEdit;

        private Button btnDelete;

        private Button btnOK;

        private GroupBox groupBox2;

        private void ShowParkingSlotList()
        {
            // Rows are rebuilt from scratch with one row per slot in list order, which keeps row i
            // matching sip_parkingslots[i].
            lvParkingSlot.Items.Clear();
            for (int i = 0; i < pbx.sip_parkingslots.Count; i++)
            {
                ListViewItem value = new ListViewItem(pbx.sip_parkingslots[i].psName);
                value.SubItems.Add(pbx.sip_parkingslots[i].psDTMF);
                lvParkingSlot.Items.Add(value);
            }
        }

        private void ParkingSlotList_Load(object sender, EventArgs e)
        {
            lvParkingSlot.Columns.Clear();
            lvParkingSlot.Columns.Add("Name", 120, HorizontalAlignment.Left);
            lvParkingSlot.Columns.Add("Number", 120, HorizontalAlignment.Left);
            ShowParkingSlotList();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            ParkingSlotEdit parkingSlotEdit = new ParkingSlotEdit();
            parkingSlotEdit.ps = new SIPPBXParkingSlot();
            parkingSlotEdit.pbx = pbx;
            if (parkingSlotEdit.ShowDialog() == DialogResult.OK)
            {
                // The new slot joins the in-memory list only if the database insert succeeds, and
                // is dropped otherwise.
                if (SIPPBXCFGDB.AddParkingSlotToDB(parkingSlotEdit.ps, null, pbx, null, pbx.db_set, PBXMainForm.log))
                {
                    pbx.sip_parkingslots.Add(parkingSlotEdit.ps);
                    ShowParkingSlotList();
                }
                else
                {
                    MessageBox.Show("Cannot add the parking slot into DB!", "Error");
                }
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lvParkingSlot.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            SIPPBXParkingSlot parkingSlot = pbx.sip_parkingslots[lvParkingSlot.SelectedIndices[0]];
            ParkingSlotEdit parkingSlotEdit = new ParkingSlotEdit();
            // The dialog receives the stored slot object itself rather than a copy, and after OK
            // the list is redrawn whether or not the database update succeeds.
            parkingSlotEdit.ps = parkingSlot;
            parkingSlotEdit.pbx = pbx;
            if (parkingSlotEdit.ShowDialog() == DialogResult.OK)
            {
                if (!SIPPBXCFGDB.UpdateParkingSlotInDB(parkingSlotEdit.ps, null, pbx, null, pbx.db_set, PBXMainForm.log))
                {
                    MessageBox.Show("Cannot update parking slot in DB!", "Error");
                }
                ShowParkingSlotList();
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lvParkingSlot.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            if (MessageBox.Show("Are you sure to delete the item?", "Confirmation", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }
            // Only the first selected row is acted on.
            if (SIPPBXCFGDB.RemoveParkingSlotFromDB(pbx.sip_parkingslots[lvParkingSlot.SelectedIndices[0]], null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                // SelectedIndices still holds the same index here because the view row is removed
                // after the slot, so both removals hit position i.
                pbx.sip_parkingslots.RemoveAt(lvParkingSlot.SelectedIndices[0]);
                lvParkingSlot.Items.RemoveAt(lvParkingSlot.SelectedIndices[0]);
                return;
            }
            MessageBox.Show("Cannot remove the parking slot from DB!", "Error");
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Closing saves nothing, since each add, edit or delete has already been written when
            // it was made.
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the list and buttons and connects each button's Click and the form's Load to
        /// the handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            lvParkingSlot = (new global::System.Windows.Forms.ListView());
            btnAdd = (new global::System.Windows.Forms.Button());
            btnEdit = (new global::System.Windows.Forms.Button());
            btnDelete = (new global::System.Windows.Forms.Button());
            btnOK = (new global::System.Windows.Forms.Button());
            groupBox2 = (new global::System.Windows.Forms.GroupBox());
            SuspendLayout();
            lvParkingSlot.FullRowSelect = true;
            lvParkingSlot.GridLines = true;
            lvParkingSlot.Location = new global::System.Drawing.Point(16, 12);
            lvParkingSlot.Name = "lvParkingSlot";
            lvParkingSlot.Size = new global::System.Drawing.Size(571, 229);
            lvParkingSlot.TabIndex = 0;
            lvParkingSlot.UseCompatibleStateImageBehavior = false;
            lvParkingSlot.View = global::System.Windows.Forms.View.Details;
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
            btnDelete.Location = new global::System.Drawing.Point(227, 259);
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
            groupBox2.Location = new global::System.Drawing.Point(16, 245);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new global::System.Drawing.Size(571, 8);
            groupBox2.TabIndex = 11;
            groupBox2.TabStop = false;
            AutoScaleDimensions = new global::System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new global::System.Drawing.Size(601, 306);
            Controls.Add(groupBox2);
            Controls.Add(btnOK);
            Controls.Add(btnDelete);
            Controls.Add(btnEdit);
            Controls.Add(btnAdd);
            Controls.Add(lvParkingSlot);
            Name = "ParkingSlotList";
            Text = "Parking Slots";
            Load += new global::System.EventHandler(ParkingSlotList_Load);
            ResumeLayout(false);
        }
    }
}
