using System;
using System.Linq;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Adds calls to auto_dialer_jobs for an outbound task: each callee line gets the given
    /// number of jobs with the task's type code, to be dialed from the given time.
    /// </summary>
    public class AutoDialerCallAdd : ItemEditForm
    {
        public AutoDialerCallAdd() : base("Add Test Calls")
        {
        }

        public SIPPBX pbx;

        private ComboBox cbTask;

        private TextBox tbCaller;

        private TextBox tbCallees;

        private DateTimePicker dtpCallTime;

        private NumericUpDown nudCount;

        private TextBox tbJobID;

        /// <summary>
        /// Fields are added before base.OnLoad so they exist when the base form lays them out; pbx
        /// must be set before the form is shown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            cbTask = AddChoice("Task", 0, pbx.auto_dialer_tasks.Select(t => t.task_name).ToArray());
            tbCaller = AddText("Caller", "");
            tbCallees = AddLines("Callees (one a line)", "");
            dtpCallTime = AddDateTime("Call time", DateTime.Now);
            nudCount = AddNumber("Calls per callee", 1);
            tbJobID = AddText("Job ID (empty: new)", "");
            base.OnLoad(e);
        }

        protected override void btnOK_Click(object sender, EventArgs e)
        {
            // With no outbound tasks the choice list is empty and SelectedIndex is -1.
            if (cbTask.SelectedIndex < 0)
            {
                MessageBox.Show("Please add an outbound task first!", "Error");
                return;
            }
            short typeCode = pbx.auto_dialer_tasks[cbTask.SelectedIndex].type_code;
            // Lines are trimmed and blank lines are skipped, so stray empty lines add no jobs.
            foreach (string callee in tbCallees.Lines.Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                // A nonzero result is a failure. Jobs already added for earlier callees stay in
                // the database, and the form stays open.
                if (SIPPBXDBUtil.AddAutoDialerJob(pbx.db_set, tbCaller.Text.Trim(), callee, typeCode, dtpCallTime.Value, (int)nudCount.Value, tbJobID.Text.Trim()) != 0)
                {
                    MessageBox.Show("Cannot add the calls to " + callee + " into DB!", "Error");
                    return;
                }
            }
            // The base handler runs only when every callee was added.
            base.btnOK_Click(sender, e);
        }
    }
}
