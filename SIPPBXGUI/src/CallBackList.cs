using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// A call matching the callee and caller patterns of a rule is refused and called back
    /// through the rule's dial plan and SIP account (ExtraAttr), as GTSIPPBXEnv does it.
    /// </summary>
    public class CallBackList : ItemListForm<CallBack>
    {
        /// <summary>
        /// The enable switch and the rule list are saved separately: the switch through SaveSwitch,
        /// the rules through the database calls.
        /// </summary>
        public CallBackList() : base("Call Back Rules", "ID", "Callee", "Caller", "Dial Plan", "Extension")
        {
            cbEnabled.Text = "Call back enabled";
        }

        /// <summary>
        /// The switch is set from pbx before the base load fills the list.
        /// </summary>
        protected override void ItemListForm_Load(object sender, EventArgs e)
        {
            cbEnabled.Checked = pbx.callback_enabled;
            base.ItemListForm_Load(sender, e);
        }

        /// <summary>
        /// Only the in-memory flag on pbx is written here.
        /// </summary>
        protected override void SaveSwitch()
        {
            pbx.callback_enabled = cbEnabled.Checked;
        }

        protected override List<CallBack> Items()
        {
            return pbx.call_backlist;
        }

        protected override string[] Row(CallBack cb)
        {
            return new string[] { cb.ID.ToString(), cb.Callee, cb.Caller, cb.DialPlan, cb.Exten };
        }

        protected override CallBack NewItem()
        {
            CallBack cb = new CallBack();
            // New IDs are one above the current highest, and 1 for an empty list. For example, IDs
            // 3 and 7 give 8, and after 7 is removed the next new rule gets 7 again.
            cb.ID = pbx.call_backlist.Select(b => b.ID).DefaultIfEmpty(0).Max() + 1;
            return cb;
        }

        protected override bool EditItem(CallBack cb, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Call Back Rule");
            TextBox tbCallee = f.AddText("Callee pattern", cb.Callee);
            TextBox tbCaller = f.AddText("Caller pattern", cb.Caller);
            ComboBox cbDialPlan = f.AddCombo("Dial plan", cb.DialPlan, pbx.sip_dialplan.Select(dp => dp.planName));
            ComboBox cbExten = f.AddCombo("Extension", cb.Exten, pbx.sip_exten.Select(x => x.UserName));
            ComboBox cbExtraAttr = f.AddCombo("SIP account", cb.ExtraAttr, pbx.sip_acct.Select(a => a.UserName));
            // There is no name check, so empty patterns are saved as they are.
            if (f.ShowDialog() != DialogResult.OK)
                return false;
            cb.Callee = tbCallee.Text.Trim();
            cb.Caller = tbCaller.Text.Trim();
            cb.DialPlan = cbDialPlan.Text.Trim();
            cb.Exten = cbExten.Text.Trim();
            // ExtraAttr holds the SIP account user name chosen for the call back.
            cb.ExtraAttr = cbExtraAttr.Text.Trim();
            return true;
        }

        protected override bool AddToDB(CallBack cb)
        {
            return SIPPBXCFGDB.AddCallBackToDB(cb, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(CallBack cb)
        {
            return SIPPBXCFGDB.UpdateCallBackInDB(cb, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(CallBack cb)
        {
            return SIPPBXCFGDB.RemoveCallBackFromDB(cb, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
