using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The dial plans of pbx.sip_dialplan in the order the exchange tries them, with the fields of
    /// the selected plan below. An auto attendant plan names an IVR menu, which the IVR Menu
    /// button edits in DialPlanAutoAttendForm. Up and Down queue the move for the service, which
    /// swaps the plans in the database; this list shows the new order at once.
    /// </summary>
    public class DialPlanList : Form
    {
        public DialPlanList()
        {
            InitializeComponent();
        }

        public SIPPBX pbx;

        public PBXMainForm main_form;

        private IContainer components = null;

        private ListView lvDialPlan;

        private TextBox tbPlanName, tbCallerID, tbCalledID, tbPreStrip, tbPrepend, tbOutCallerID, tbStartTime, tbEndTime, tbMembers;

        private ComboBox cbDirection, cbCallPlan, cbDest, cbSIPAcct;

        private CheckBox cbTimeLimited, cbMemberAgents;

        private CheckBox[] cbDays = new CheckBox[7];

        private CheckBox[] cbPriority = new CheckBox[3];

        private Button btnAdd, btnEdit, btnDelete, btnUp, btnDown, btnIVRMenu, btnOK;

        private void ShowDialPlanList()
        {
            lvDialPlan.Items.Clear();
            for (int i = 0; i < pbx.sip_dialplan.Count; i++)
            {
                SIPPBXDialPlan dp = pbx.sip_dialplan[i];
                ListViewItem value = new ListViewItem(dp.planName);
                // The enum value indexes the combo items, so the item order in InitializeComponent
                // must follow the enum.
                value.SubItems.Add(cbDirection.Items[(int)dp.CallDirection].ToString());
                value.SubItems.Add(dp.CallerID);
                value.SubItems.Add(dp.CalledID);
                value.SubItems.Add(cbCallPlan.Items[(int)dp.CallPlan].ToString());
                value.SubItems.Add(dp.DestAddress);
                lvDialPlan.Items.Add(value);
            }
        }

        private void DialPlanList_Load(object sender, EventArgs e)
        {
            lvDialPlan.Columns.Clear();
            lvDialPlan.Columns.Add("Name", 110, HorizontalAlignment.Left);
            lvDialPlan.Columns.Add("Direction", 70, HorizontalAlignment.Left);
            lvDialPlan.Columns.Add("Caller", 90, HorizontalAlignment.Left);
            lvDialPlan.Columns.Add("Called", 90, HorizontalAlignment.Left);
            lvDialPlan.Columns.Add("Plan", 120, HorizontalAlignment.Left);
            lvDialPlan.Columns.Add("Destination", 120, HorizontalAlignment.Left);
            cbSIPAcct.Items.Clear();
            for (int i = 0; i < pbx.sip_acct.Count; i++)
            {
                cbSIPAcct.Items.Add(pbx.sip_acct[i].DisplayName + " (" + pbx.sip_acct[i].UserName + ")");
            }
            ShowDialPlanList();
            // A new plan's defaults fill the fields until a row is selected.
            ShowDialPlanFields(new SIPPBXDialPlan());
        }

        /// <summary>
        /// Lists the destinations the chosen plan type can name; the box stays open for typing.
        /// </summary>
        private void FillDest()
        {
            cbDest.Items.Clear();
            // Plan types without a case here get an empty list, and the destination can still be
            // typed.
            switch ((SIPPBXDialPlan.DIALPLAN_CALL_PLAN)cbCallPlan.SelectedIndex)
            {
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.AUTO_ATTENDANT:
                    SIPPBXWinUtil.AddIVRMenusIntoComboBox(pbx, cbDest, "");
                    break;
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.ACD_QUEUE:
                    SIPPBXWinUtil.AddHuntgroupsIntoComboBox(pbx, cbDest, "");
                    break;
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.VOICE_MAIL_BOX:
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION:
                    SIPPBXWinUtil.AddExtensionsIntoComboBox(pbx, cbDest, "");
                    break;
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.MONITOR_GROUP:
                    SIPPBXWinUtil.AddMonitorgroupsIntoComboBox(pbx, cbDest, "");
                    break;
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.RING_GROUP:
                    SIPPBXWinUtil.AddRinggroupsIntoComboBox(pbx, cbDest, "");
                    break;
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.CONFERENCE_ROOM:
                    SIPPBXWinUtil.AddConferoomsIntoComboBox(pbx, cbDest, "");
                    break;
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.PLUGIN_ROUTINE:
                    SIPPBXDBUtil.AddPluginsIntoComboBox(pbx, cbDest, "", pbx.db_set, PBXMainForm.log);
                    break;
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.CALL_FORWARDING:
                    SIPPBXWinUtil.AddInboundDialplanIntoComboBox(pbx, cbDest, "");
                    break;
                case SIPPBXDialPlan.DIALPLAN_CALL_PLAN.OPENAI_NODE:
                    foreach (SIPPBXOpenAINode node in pbx.openai_nodes)
                        cbDest.Items.Add(node.NodeName);
                    break;
            }
            cbDest.Enabled = true;
            // Only auto attendant destinations name an IVR menu.
            btnIVRMenu.Enabled = cbCallPlan.SelectedIndex == (int)SIPPBXDialPlan.DIALPLAN_CALL_PLAN.AUTO_ATTENDANT;
        }

        private void cbCallPlan_SelectedIndexChanged(object sender, EventArgs e)
        {
            FillDest();
        }

        private void ShowDialPlanFields(SIPPBXDialPlan dp)
        {
            tbPlanName.Text = dp.planName;
            cbDirection.SelectedIndex = (int)dp.CallDirection;
            tbCallerID.Text = dp.CallerID;
            tbCalledID.Text = dp.CalledID;
            cbCallPlan.SelectedIndex = (int)dp.CallPlan;
            // FillDest clears the destination items, so it runs before the text is set. It is
            // called directly because setting the same plan index again raises no change event.
            FillDest();
            cbDest.Text = dp.DestAddress;
            // An account index beyond the loaded accounts shows no account, and a later save
            // writes -1.
            cbSIPAcct.SelectedIndex = (dp.OutboundSIPAcct < cbSIPAcct.Items.Count) ? dp.OutboundSIPAcct : -1;
            tbPreStrip.Text = dp.OutboundPreStrip;
            tbPrepend.Text = dp.OutboundPrepend;
            tbOutCallerID.Text = dp.OutboundCallerID;
            for (int i = 0; i < 3; i++)
                cbPriority[i].Checked = (dp.ExtenPriorityLevel & (1u << i)) != 0;
            cbTimeLimited.Checked = dp.TimeLimited;
            // Minutes are padded to two digits, so hour 9 and minute 5 show as 9:05.
            tbStartTime.Text = dp.TimeStartHour + ":" + dp.TimeStartMinute.ToString("00");
            tbEndTime.Text = dp.TimeEndHour + ":" + dp.TimeEndMinute.ToString("00");
            for (int i = 0; i < 7; i++)
                cbDays[i].Checked = dp.TimeDays[i] != 0;
            tbMembers.Text = (dp.MemberList == null) ? "" : String.Join(",", dp.MemberList.members);
            // A nonzero mb_type marks the members as agent codes.
            cbMemberAgents.Checked = dp.MemberList != null && dp.MemberList.mb_type != 0;
        }

        /// <summary>
        /// Writes the fields into the plan. Times are typed as hour:minute; an empty member list
        /// leaves the plan open to every caller.
        /// </summary>
        private void SaveDialPlanFields(SIPPBXDialPlan dp)
        {
            dp.planName = tbPlanName.Text;
            dp.CallDirection = (SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION)cbDirection.SelectedIndex;
            dp.CallerID = tbCallerID.Text;
            dp.CalledID = tbCalledID.Text;
            dp.CallPlan = (SIPPBXDialPlan.DIALPLAN_CALL_PLAN)cbCallPlan.SelectedIndex;
            dp.DestAddress = cbDest.Text;
            dp.OutboundSIPAcct = cbSIPAcct.SelectedIndex;
            dp.OutboundPreStrip = tbPreStrip.Text;
            dp.OutboundPrepend = tbPrepend.Text;
            dp.OutboundCallerID = tbOutCallerID.Text;
            // Cleared first so that unchecked boxes drop their bits.
            dp.ExtenPriorityLevel = 0;
            for (int i = 0; i < 3; i++)
                dp.ExtenPriorityLevel |= cbPriority[i].Checked ? (1u << i) : 0;
            dp.TimeLimited = cbTimeLimited.Checked;
            // Both times must be hour:minute numbers; "9:05" gives hour 9 and minute 5.
            string[] sStart = tbStartTime.Text.Split(':');
            string[] sEnd = tbEndTime.Text.Split(':');
            dp.TimeStartHour = Convert.ToInt32(sStart[0]);
            dp.TimeStartMinute = Convert.ToInt32(sStart[1]);
            dp.TimeEndHour = Convert.ToInt32(sEnd[0]);
            dp.TimeEndMinute = Convert.ToInt32(sEnd[1]);
            dp.TimeDays = new int[7];
            for (int i = 0; i < 7; i++)
                dp.TimeDays[i] = cbDays[i].Checked ? 1 : 0;
            // Cleared first so that an emptied box removes the list from the plan.
            dp.MemberList = null;
            // Commas, semicolons and spaces all separate members, and empty pieces are dropped;
            // "101, 102" gives two members.
            string[] members = tbMembers.Text.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (members.Length > 0)
            {
                dp.MemberList = new PBXMemberList();
                dp.MemberList.mb_type = cbMemberAgents.Checked ? 1 : 0;
                dp.MemberList.members.AddRange(members);
            }
        }

        private void lvDialPlan_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lvDialPlan.SelectedIndices.Count > 0)
            {
                // Rows are built in sip_dialplan order, so a row index is also a plan index.
                ShowDialPlanFields(pbx.sip_dialplan[lvDialPlan.SelectedIndices[0]]);
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            SIPPBXDialPlan dp = new SIPPBXDialPlan();
            SaveDialPlanFields(dp);
            if (SIPPBXCFGDB.AddDialPlanToDB(dp, null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                // The plan is listed only after the database accepts it, and it goes last.
                pbx.sip_dialplan.Add(dp);
                ShowDialPlanList();
            }
            else
            {
                MessageBox.Show("Cannot add the dial plan into DB!", "Error");
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lvDialPlan.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            int idx = lvDialPlan.SelectedIndices[0];
            SIPPBXDialPlan old = pbx.sip_dialplan[idx];
            // The form edits a clone, so a failed database write leaves the listed plan unchanged.
            SIPPBXDialPlan dp = ExtenEdit.CloneItem(old);
            SaveDialPlanFields(dp);
            // With an unchanged name, the row is updated in place and the plan keeps its position.
            if (dp.planName == old.planName)
            {
                if (SIPPBXCFGDB.UpdateDialPlanInDB(dp, null, pbx, null, pbx.db_set, PBXMainForm.log))
                {
                    pbx.sip_dialplan[idx] = dp;
                    ShowDialPlanList();
                    return;
                }
            }
            // A renamed plan is a new row, added at the end of the order before the old row goes.
            else if (SIPPBXCFGDB.AddDialPlanToDB(dp, null, pbx, null, pbx.db_set, PBXMainForm.log)
                && SIPPBXCFGDB.RemoveDialPlanFromDB(old, null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                // The old plan is removed before the new one is added, so the new one lands last,
                // as its database row does.
                pbx.sip_dialplan.RemoveAt(idx);
                pbx.sip_dialplan.Add(dp);
                ShowDialPlanList();
                return;
            }
            MessageBox.Show("Cannot update the dial plan in DB!", "Error");
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lvDialPlan.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            if (MessageBox.Show("Are you sure to delete the item?", "Confirmation", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }
            if (SIPPBXCFGDB.RemoveDialPlanFromDB(pbx.sip_dialplan[lvDialPlan.SelectedIndices[0]], null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                // The plan is removed before the row because SelectedIndices still reads the
                // selected row until the row itself is removed.
                pbx.sip_dialplan.RemoveAt(lvDialPlan.SelectedIndices[0]);
                lvDialPlan.Items.RemoveAt(lvDialPlan.SelectedIndices[0]);
                return;
            }
            MessageBox.Show("Cannot remove the dial plan from DB!", "Error");
        }

        /// <summary>
        /// Queues the move for the service and swaps the plan with its neighbour in this list, as
        /// the service does in its own.
        /// </summary>
        private void MoveDialPlan(int step)
        {
            if (lvDialPlan.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            int idx = lvDialPlan.SelectedIndices[0];
            // A move past either end does nothing, and no command is queued.
            if (idx + step < 0 || idx + step >= pbx.sip_dialplan.Count)
            {
                return;
            }
            SIPPBXDialPlan dp = pbx.sip_dialplan[idx];
            if (step < 0)
                PBXOptCmdProcess.AddSrvCmd_MoveUpDialplan(dp, pbx.db_set, PBXMainForm.log);
            else
                PBXOptCmdProcess.AddSrvCmd_MoveDownDialplan(dp, pbx.db_set, PBXMainForm.log);
            // The in-memory list is swapped here, after the command is queued, so it keeps the
            // same order the service will give the database rows.
            pbx.sip_dialplan[idx] = pbx.sip_dialplan[idx + step];
            pbx.sip_dialplan[idx + step] = dp;
            ShowDialPlanList();
            // ShowDialPlanList rebuilt every row and dropped the selection; reselecting the moved
            // plan keeps it selected for repeated Up or Down clicks and shows its fields again.
            lvDialPlan.Items[idx + step].Selected = true;
        }

        private void btnUp_Click(object sender, EventArgs e)
        {
            MoveDialPlan(-1);
        }

        private void btnDown_Click(object sender, EventArgs e)
        {
            MoveDialPlan(1);
        }

        /// <summary>
        /// Edits the IVR menu the destination names, or makes a new one under that name; the plan
        /// itself is saved by Add or Edit.
        /// </summary>
        private void btnIVRMenu_Click(object sender, EventArgs e)
        {
            SIPPBXIVR ivr = IVRMenuList.EditIVRMenu(pbx, pbx.getIVRMenuByName(cbDest.Text), cbDest.Text);
            if (ivr != null)
            {
                // The list is refilled so that a newly made menu appears before its name is
                // selected.
                FillDest();
                cbDest.Text = ivr.name;
            }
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
            lvDialPlan = ExtenEdit.AddField(this, new ListView(), "", 16, 12, 0, 608);
            lvDialPlan.Height = 170;
            lvDialPlan.FullRowSelect = true;
            lvDialPlan.GridLines = true;
            lvDialPlan.HideSelection = false;
            lvDialPlan.MultiSelect = false;
            lvDialPlan.View = View.Details;
            lvDialPlan.SelectedIndexChanged += new EventHandler(lvDialPlan_SelectedIndexChanged);
            tbPlanName = ExtenEdit.AddField(this, new TextBox(), "Name:", 16, 196, 80, 120);
            cbDirection = ExtenEdit.AddField(this, new ComboBox(), "Direction:", 226, 196, 70, 100);
            cbDirection.DropDownStyle = ComboBoxStyle.DropDownList;
            cbDirection.Items.AddRange(new object[] { "Inbound", "Outbound", "Both" });
            tbCallerID = ExtenEdit.AddField(this, new TextBox(), "Caller:", 16, 224, 80, 120);
            tbCalledID = ExtenEdit.AddField(this, new TextBox(), "Called:", 226, 224, 70, 100);
            cbCallPlan = ExtenEdit.AddField(this, new ComboBox(), "Plan:", 16, 252, 80, 120);
            cbCallPlan.DropDownStyle = ComboBoxStyle.DropDownList;
            cbCallPlan.Items.AddRange(new object[] { "Auto attendant", "ACD queue", "Voice mail box", "Dial extension",
                "Do not disturb", "Monitor group", "Ring group", "Conference room", "Plugin", "Call forwarding",
                "Music server", "Echo test", "AI agent" });
            cbCallPlan.SelectedIndexChanged += new EventHandler(cbCallPlan_SelectedIndexChanged);
            cbDest = ExtenEdit.AddField(this, new ComboBox(), "Destination:", 226, 252, 70, 100);
            btnIVRMenu = ExtenEdit.AddField(this, new Button(), "IVR Menu...", 402, 251, 0, 80);
            btnIVRMenu.Height = 22;
            btnIVRMenu.Click += new EventHandler(btnIVRMenu_Click);
            GroupBox gbOut = ExtenEdit.AddField(this, new GroupBox(), "Outbound", 16, 282, 0, 466);
            gbOut.Height = 80;
            cbSIPAcct = ExtenEdit.AddField(gbOut, new ComboBox(), "SIP account:", 8, 20, 70, 120);
            cbSIPAcct.DropDownStyle = ComboBoxStyle.DropDownList;
            tbOutCallerID = ExtenEdit.AddField(gbOut, new TextBox(), "Caller ID:", 208, 20, 70, 110);
            tbPreStrip = ExtenEdit.AddField(gbOut, new TextBox(), "Strip prefix:", 8, 48, 70, 120);
            tbPrepend = ExtenEdit.AddField(gbOut, new TextBox(), "Prepend:", 208, 48, 70, 110);
            GroupBox gbCallers = ExtenEdit.AddField(this, new GroupBox(), "Callers", 490, 196, 0, 134);
            gbCallers.Height = 166;
            string[] sTypes = { "Normal", "Supervisor", "Virtual" };
            for (int i = 0; i < 3; i++)
                cbPriority[i] = ExtenEdit.AddField(gbCallers, new CheckBox(), sTypes[i], 8, 16 + i * 20, 0, 110);
            ExtenEdit.AddField(gbCallers, new Label(), "Members (a,b):", 8, 80, 0, 110);
            tbMembers = ExtenEdit.AddField(gbCallers, new TextBox(), "", 8, 100, 0, 118);
            cbMemberAgents = ExtenEdit.AddField(gbCallers, new CheckBox(), "Agent codes", 8, 128, 0, 110);
            GroupBox gbTime = ExtenEdit.AddField(this, new GroupBox(), "Time", 16, 368, 0, 608);
            gbTime.Height = 52;
            cbTimeLimited = ExtenEdit.AddField(gbTime, new CheckBox(), "Limited", 8, 20, 0, 70);
            tbStartTime = ExtenEdit.AddField(gbTime, new TextBox(), "From:", 80, 20, 36, 44);
            tbEndTime = ExtenEdit.AddField(gbTime, new TextBox(), "To:", 164, 20, 26, 44);
            string[] sDays = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            for (int i = 0; i < 7; i++)
                cbDays[i] = ExtenEdit.AddField(gbTime, new CheckBox(), sDays[i], 248 + i * 50, 20, 0, 48);
            btnAdd = ExtenEdit.AddButton(this, "Add", global::SIPPBXGUI.Properties.Resources.Add, 16, 432, btnAdd_Click);
            btnEdit = ExtenEdit.AddButton(this, "Edit", global::SIPPBXGUI.Properties.Resources.Write_Document, 112, 432, btnEdit_Click);
            btnDelete = ExtenEdit.AddButton(this, "Delete", global::SIPPBXGUI.Properties.Resources.Remove, 208, 432, btnDelete_Click);
            btnUp = ExtenEdit.AddButton(this, "Up", null, 320, 432, btnUp_Click);
            btnDown = ExtenEdit.AddButton(this, "Down", null, 416, 432, btnDown_Click);
            btnOK = ExtenEdit.AddButton(this, "OK", global::SIPPBXGUI.Properties.Resources.green_small_check, 534, 432, btnOK_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(640, 482);
            Name = "DialPlanList";
            Text = "Dial Plans";
            Load += new EventHandler(DialPlanList_Load);
            ResumeLayout(false);
        }
    }
}
