using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The IVR menus of pbx.sip_ivrs. Add and Edit open DialPlanAutoAttendForm, which edits one
    /// menu with its keys; the menu is saved to the database before it enters the list.
    /// </summary>
    public class IVRMenuList : Form
    {
        public IVRMenuList()
        {
            InitializeComponent();
        }

        public SIPPBX pbx;

        private IContainer components = null;

        private ListView lvIVRMenu;

        private Button btnAdd, btnEdit, btnDelete, btnOK;

        /// <summary>
        /// Opens DialPlanAutoAttendForm on a copy of the menu, or on a new menu named sName when
        /// old is null, and saves what it returns: database first, then pbx.sip_ivrs. A renamed
        /// menu is added under its new name before the old one is removed. Returns the saved menu,
        /// or null when the form was cancelled or the database refused it.
        /// </summary>
        internal static SIPPBXIVR EditIVRMenu(SIPPBX pbx, SIPPBXIVR old, string sName)
        {
            SIPPBXIVR ivr = new SIPPBXIVR();
            ivr.name = sName;
            if (old != null)
            {
                ivr = ExtenEdit.CloneItem(old);
                // The form clears and refills the key list, so the copy gets its own.
                ivr.dtmfs = new List<SIPPBXDTMF>(old.dtmfs);
            }
            DialPlanAutoAttendForm frm = new DialPlanAutoAttendForm();
            frm.pbx = pbx;
            frm.ivr = ivr;
            if (frm.ShowDialog() != DialogResult.OK)
            {
                return null;
            }
            bool bSaved;
            if (old != null && old.name == ivr.name)
            {
                bSaved = SIPPBXCFGDB.UpdateIVRMenuInDB(ivr, null, pbx, null, pbx.db_set, PBXMainForm.log);
            }
            else
            {
                bSaved = SIPPBXCFGDB.AddIVRMenuToDB(ivr, null, pbx, null, pbx.db_set, PBXMainForm.log)
                    && (old == null || SIPPBXCFGDB.RemoveIVRMenuFromDB(old, null, pbx, null, pbx.db_set, PBXMainForm.log));
            }
            if (!bSaved)
            {
                MessageBox.Show("Cannot save the IVR menu into DB!", "Error");
                return null;
            }
            if (old == null)
            {
                pbx.sip_ivrs.Add(ivr);
            }
            else
            {
                pbx.sip_ivrs[pbx.sip_ivrs.IndexOf(old)] = ivr;
            }
            return ivr;
        }

        private void ShowIVRMenuList()
        {
            lvIVRMenu.Items.Clear();
            for (int i = 0; i < pbx.sip_ivrs.Count; i++)
            {
                ListViewItem value = new ListViewItem(pbx.sip_ivrs[i].name);
                value.SubItems.Add(pbx.sip_ivrs[i].sound_file);
                List<string> keys = new List<string>();
                foreach (SIPPBXDTMF dtmf in pbx.sip_ivrs[i].dtmfs)
                {
                    keys.Add(dtmf.DTMFStr);
                }
                value.SubItems.Add(String.Join(",", keys));
                lvIVRMenu.Items.Add(value);
            }
        }

        private void IVRMenuList_Load(object sender, EventArgs e)
        {
            lvIVRMenu.Columns.Clear();
            lvIVRMenu.Columns.Add("Name", 140, HorizontalAlignment.Left);
            lvIVRMenu.Columns.Add("Sound File", 300, HorizontalAlignment.Left);
            lvIVRMenu.Columns.Add("Keys", 120, HorizontalAlignment.Left);
            ShowIVRMenuList();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            if (EditIVRMenu(pbx, null, "") != null)
            {
                ShowIVRMenuList();
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lvIVRMenu.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            if (EditIVRMenu(pbx, pbx.sip_ivrs[lvIVRMenu.SelectedIndices[0]], "") != null)
            {
                ShowIVRMenuList();
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lvIVRMenu.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            if (MessageBox.Show("Are you sure to delete the item?", "Confirmation", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }
            if (SIPPBXCFGDB.RemoveIVRMenuFromDB(pbx.sip_ivrs[lvIVRMenu.SelectedIndices[0]], null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                pbx.sip_ivrs.RemoveAt(lvIVRMenu.SelectedIndices[0]);
                lvIVRMenu.Items.RemoveAt(lvIVRMenu.SelectedIndices[0]);
                return;
            }
            MessageBox.Show("Cannot remove the IVR menu from DB!", "Error");
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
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

        private void InitializeComponent()
        {
            SuspendLayout();
            lvIVRMenu = ExtenEdit.AddField(this, new ListView(), "", 16, 12, 0, 571);
            lvIVRMenu.Height = 229;
            lvIVRMenu.FullRowSelect = true;
            lvIVRMenu.GridLines = true;
            lvIVRMenu.HideSelection = false;
            lvIVRMenu.MultiSelect = false;
            lvIVRMenu.View = View.Details;
            btnAdd = ExtenEdit.AddButton(this, "Add", global::SIPPBXGUI.Properties.Resources.Add, 16, 259, btnAdd_Click);
            btnEdit = ExtenEdit.AddButton(this, "Edit", global::SIPPBXGUI.Properties.Resources.Write_Document, 112, 259, btnEdit_Click);
            btnDelete = ExtenEdit.AddButton(this, "Delete", global::SIPPBXGUI.Properties.Resources.Remove, 208, 259, btnDelete_Click);
            btnOK = ExtenEdit.AddButton(this, "OK", global::SIPPBXGUI.Properties.Resources.green_small_check, 497, 259, btnOK_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(601, 306);
            Name = "IVRMenuList";
            Text = "IVR Menus";
            Load += new EventHandler(IVRMenuList_Load);
            ResumeLayout(false);
        }
    }
}
