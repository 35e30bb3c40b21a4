using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The list of pickup groups, kept in pbx.pickup_groups and saved row by row through
    /// SIPPBXCFGDB.
    /// </summary>
    public class PickupGroupList : ItemListForm<PickUpGroup>
    {
        public PickupGroupList() : base("Pickup Groups", "Name", "Member Type", "Members")
        {
        }

        protected override List<PickUpGroup> Items()
        {
            return pbx.pickup_groups;
        }

        protected override string[] Row(PickUpGroup pug)
        {
            // Only mb_type 1 shows as "Agents". Any other value shows as "Extensions". Members are
            // joined with ';'.
            return new string[] { pug.name, pug.ml.mb_type == 1 ? "Agents" : "Extensions", string.Join(";", pug.ml.members) };
        }

        protected override PickUpGroup NewItem()
        {
            return new PickUpGroup();
        }

        /// <summary>
        /// The call pickup matches members as extension names (type 0) or agent codes (type 1).
        /// </summary>
        protected override bool EditItem(PickUpGroup pug, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Pickup Group");
            TextBox tbName = f.AddText("Name", pug.name, isNew);
            // The selected index is stored as mb_type, so "Extensions" and "Agents" must stay in
            // the order of types 0 and 1.
            ComboBox cbMemberType = f.AddChoice("Member type", pug.ml.mb_type, "Extensions", "Agents");
            TextBox tbMembers = f.AddMembers("Members", pug.ml.members);
            // A cancelled dialog returns before any field is written, so pug keeps its old values.
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            pug.name = tbName.Text.Trim();
            pug.ml.mb_type = cbMemberType.SelectedIndex;
            pug.ml.members = ItemEditForm.GetMembers(tbMembers);
            return true;
        }

        protected override bool AddToDB(PickUpGroup pug)
        {
            return SIPPBXCFGDB.AddPickupGroupToDB(pug, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(PickUpGroup pug)
        {
            return SIPPBXCFGDB.UpdatePickupGroupInDB(pug, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(PickUpGroup pug)
        {
            return SIPPBXCFGDB.RemovePickupGroupFromDB(pug, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
