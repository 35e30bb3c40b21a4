using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Callee and caller are patterns of SIPPBX.PatternMatch; a call matching a rule is refused.
    /// </summary>
    public class CallBlockList : ItemListForm<CallBlock>
    {
        /// <summary>
        /// The rule list is shown and edited even while the switch is off.
        /// </summary>
        public CallBlockList() : base("Call Black List", "ID", "Callee", "Caller")
        {
            cbEnabled.Text = "Black list enabled";
        }

        protected override void ItemListForm_Load(object sender, EventArgs e)
        {
            // The switch reflects pbx before the base load fills the list.
            cbEnabled.Checked = pbx.callblock_enabled;
            base.ItemListForm_Load(sender, e);
        }

        protected override void SaveSwitch()
        {
            pbx.callblock_enabled = cbEnabled.Checked;
        }

        protected override List<CallBlock> Items()
        {
            return pbx.call_blocks;
        }

        protected override string[] Row(CallBlock cb)
        {
            return new string[] { cb.ID.ToString(), cb.Callee, cb.Caller };
        }

        protected override CallBlock NewItem()
        {
            CallBlock cb = new CallBlock();
            // New IDs are one above the current highest, and 1 for an empty list. For example, IDs
            // 2 and 5 give 6.
            cb.ID = pbx.call_blocks.Select(b => b.ID).DefaultIfEmpty(0).Max() + 1;
            return cb;
        }

        protected override bool EditItem(CallBlock cb, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Black List Rule");
            TextBox tbCallee = f.AddText("Callee pattern", cb.Callee);
            TextBox tbCaller = f.AddText("Caller pattern", cb.Caller);
            // Rules need no name, so both patterns may be saved empty.
            if (f.ShowDialog() != DialogResult.OK)
                return false;
            cb.Callee = tbCallee.Text.Trim();
            cb.Caller = tbCaller.Text.Trim();
            return true;
        }

        protected override bool AddToDB(CallBlock cb)
        {
            return SIPPBXCFGDB.AddCallBlockToDB(cb, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(CallBlock cb)
        {
            return SIPPBXCFGDB.UpdateCallBlockInDB(cb, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(CallBlock cb)
        {
            return SIPPBXCFGDB.RemoveCallBlockFromDB(cb, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
