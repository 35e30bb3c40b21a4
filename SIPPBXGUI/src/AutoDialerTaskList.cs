using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Jobs of auto_dialer_jobs are dialed by the task with their type code.
    /// </summary>
    public class AutoDialerTaskList : ItemListForm<AutoDialerTask>
    {
        /// <summary>
        /// Lists pbx.auto_dialer_tasks; each task's type_code selects its jobs in auto_dialer_jobs.
        /// </summary>
        public AutoDialerTaskList() : base("Outbound Tasks", "Name", "Type Code", "SIP Account", "Dial Plan", "Enabled")
        {
        }

        protected override List<AutoDialerTask> Items()
        {
            return pbx.auto_dialer_tasks;
        }

        protected override string[] Row(AutoDialerTask task)
        {
            return new string[] { task.task_name, task.type_code.ToString(), task.sip_acc, task.dial_plan, task.isOn ? "Yes" : "No" };
        }

        protected override AutoDialerTask NewItem()
        {
            return new AutoDialerTask();
        }

        protected override bool EditItem(AutoDialerTask task, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Outbound Task");
            TextBox tbName = f.AddText("Name", task.task_name, isNew);
            CheckBox cbOn = f.AddCheck("Enabled", task.isOn);
            NumericUpDown nudTypeCode = f.AddNumber("Type code", task.type_code);
            // The cap keeps the later cast to short in range at the top end.
            nudTypeCode.Maximum = short.MaxValue;
            // The list offers existing SIP account names, but any typed text is saved trimmed
            // without being checked against the list.
            ComboBox cbSIPAcc = f.AddCombo("SIP account", task.sip_acc, pbx.sip_acct.Select(a => a.UserName));
            ComboBox cbDialPlan = f.AddCombo("Dial plan", task.dial_plan, pbx.sip_dialplan.Select(dp => dp.planName));
            NumericUpDown nudRingTimeout = f.AddNumber("Ring timeout (s)", task.m_ringTimeout);
            NumericUpDown nudMaxSimCalls = f.AddNumber("Max calls at once", task.m_maxSimCalls);
            CheckBox cbDetect = f.AddCheck("Detect voice", task.m_bEnableDetect);
            CheckBox cbDiscAfterDetect = f.AddCheck("Hang up after detection", task.m_bDiscAfterDetect);
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            task.task_name = tbName.Text.Trim();
            task.isOn = cbOn.Checked;
            // The cast to short relies on the Maximum set above.
            task.type_code = (short)nudTypeCode.Value;
            task.sip_acc = cbSIPAcc.Text.Trim();
            task.dial_plan = cbDialPlan.Text.Trim();
            // Casting from decimal to int drops any fraction.
            task.m_ringTimeout = (int)nudRingTimeout.Value;
            task.m_maxSimCalls = (int)nudMaxSimCalls.Value;
            task.m_bEnableDetect = cbDetect.Checked;
            task.m_bDiscAfterDetect = cbDiscAfterDetect.Checked;
            return true;
        }

        protected override bool AddToDB(AutoDialerTask task)
        {
            return SIPPBXCFGDB.AddAutoDialerTasksToDB(task, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(AutoDialerTask task)
        {
            return SIPPBXCFGDB.UpdateAutoDialerTaskInDB(task, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(AutoDialerTask task)
        {
            return SIPPBXCFGDB.RemoveAutoDialerTaskFromDB(task, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
