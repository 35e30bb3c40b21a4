using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Each row shows name, number and the destination addresses joined with ';'. For example,
    /// destinations 101 and 102 show as "101;102".
    /// </summary>
    public class PagingGroupList : ItemListForm<SIPPBXPagingGroup>
    {
        public PagingGroupList() : base("Paging/Intercom Groups", "Name", "Number", "Destinations")
        {
        }

        /// <summary>
        /// The pbx list itself is returned, not a copy.
        /// </summary>
        protected override List<SIPPBXPagingGroup> Items()
        {
            return pbx.sip_paginggroups;
        }

        protected override string[] Row(SIPPBXPagingGroup pg)
        {
            return new string[] { pg.gpName, pg.did, string.Join(";", pg.destList.Select(d => d.DestAddr)) };
        }

        protected override SIPPBXPagingGroup NewItem()
        {
            return new SIPPBXPagingGroup();
        }

        protected override bool EditItem(SIPPBXPagingGroup pg, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Paging Group");
            TextBox tbName = f.AddText("Name", pg.gpName, isNew);
            TextBox tbDID = f.AddText("Number", pg.did);
            CheckBox cbUseGroupName = f.AddCheck("Show group name", pg.bUseGroupName);
            DataGridView dgDests = f.AddDests("Destinations", pg.destList);
            // On Cancel or a name HasName rejects, pg is left as it was. The fields are copied
            // only after the dialog is accepted.
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            // Name and number are trimmed before they are stored.
            pg.gpName = tbName.Text.Trim();
            pg.did = tbDID.Text.Trim();
            pg.bUseGroupName = cbUseGroupName.Checked;
            pg.destList = ItemEditForm.GetDests(dgDests);
            return true;
        }

        protected override bool AddToDB(SIPPBXPagingGroup pg)
        {
            // Each database call gets the same pbx, db_set and log as the other list forms.
            return SIPPBXCFGDB.AddPagingGroupToDB(pg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(SIPPBXPagingGroup pg)
        {
            return SIPPBXCFGDB.UpdatePagingGroupInDB(pg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(SIPPBXPagingGroup pg)
        {
            return SIPPBXCFGDB.RemovePagingGroupFromDB(pg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
