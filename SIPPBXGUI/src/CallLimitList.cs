using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The name of a limit is a dial plan, an extension, a SIP account user name or a callee
    /// pattern, as SIPPBX.getCallLimit looks them up.
    /// </summary>
    public class CallLimitList : ItemListForm<CallLimit>
    {
        /// <summary>
        /// All three database actions go through UpdateCallLimitInDB, told apart by its last
        /// argument.
        /// </summary>
        public CallLimitList() : base("Call Time Limit Rules", "Name", "Seconds Left", "Round-up Seconds")
        {
            cbEnabled.Text = "Call time limits enabled";
        }

        protected override void ItemListForm_Load(object sender, EventArgs e)
        {
            cbEnabled.Checked = pbx.calllimit_enabled;
            base.ItemListForm_Load(sender, e);
        }

        protected override void SaveSwitch()
        {
            pbx.calllimit_enabled = cbEnabled.Checked;
        }

        protected override List<CallLimit> Items()
        {
            return pbx.call_credits;
        }

        protected override string[] Row(CallLimit cl)
        {
            return new string[] { cl.Name, cl.Seconds.ToString(), cl.roundupSeconds.ToString() };
        }

        protected override CallLimit NewItem()
        {
            return new CallLimit();
        }

        protected override bool EditItem(CallLimit cl, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Call Time Limit");
            // The name field is fixed for existing rules because it is what links the rule to its
            // plan, extension or account.
            TextBox tbName = f.AddText("Dial plan, extension or number", cl.Name, isNew);
            NumericUpDown nudSeconds = f.AddNumber("Seconds left", cl.Seconds);
            NumericUpDown nudRoundup = f.AddNumber("Round-up seconds", cl.roundupSeconds);
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            cl.Name = tbName.Text.Trim();
            // Seconds left and round-up seconds are whole seconds; the decimal's fraction is
            // dropped.
            cl.Seconds = (int)nudSeconds.Value;
            cl.roundupSeconds = (int)nudRoundup.Value;
            // The links are looked up again on every save, so each one follows the name as it
            // stands now.
            cl.dp = pbx.getDialPlanByPlanName(cl.Name);
            cl.extn = pbx.getExtensionByName(cl.Name);
            cl.sipaccount = pbx.getSIPAccountByUserName(cl.Name);
            return true;
        }

        protected override bool AddToDB(CallLimit cl)
        {
            // The mode is 1 for add, 0 for update and 2 for remove.
            return SIPPBXCFGDB.UpdateCallLimitInDB(cl, null, pbx, null, pbx.db_set, PBXMainForm.log, 1);
        }

        protected override bool UpdateInDB(CallLimit cl)
        {
            return SIPPBXCFGDB.UpdateCallLimitInDB(cl, null, pbx, null, pbx.db_set, PBXMainForm.log, 0);
        }

        protected override bool RemoveFromDB(CallLimit cl)
        {
            return SIPPBXCFGDB.UpdateCallLimitInDB(cl, null, pbx, null, pbx.db_set, PBXMainForm.log, 2);
        }
    }
}
