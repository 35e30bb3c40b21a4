using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Edits pbx.sip_huntgroups; hgType and agentType are stored as the list index chosen in the
    /// dialog.
    /// </summary>
    public class ACDHuntGroupList : ItemListForm<SIPPBXACDHuntGroup>
    {
        public ACDHuntGroupList() : base("Hunt Groups (ACD)", "Name", "Type", "Agents")
        {
            // The extra button edits the system-wide agent prompts rather than the selected group.
            AddButton("Agent Prompts", btnPrompts_Click);
        }

        // hgType codes as status_acd names them
        private static readonly string[] HuntTypes = { "Linear", "Circle", "Most Idle", "Most Skill" };

        protected override List<SIPPBXACDHuntGroup> Items()
        {
            return pbx.sip_huntgroups;
        }

        protected override string[] Row(SIPPBXACDHuntGroup hg)
        {
            // A type code outside HuntTypes shows as blank instead of throwing; members are shown
            // joined by semicolons.
            return new string[] { hg.hgName, (hg.hgType >= 0 && hg.hgType < HuntTypes.Length) ? HuntTypes[hg.hgType] : "", string.Join(";", hg.agents) };
        }

        protected override SIPPBXACDHuntGroup NewItem()
        {
            return new SIPPBXACDHuntGroup();
        }

        /// <summary>
        /// agentType 0 lists extension names, 1 agent codes; on-call agents (2) join by phone.
        /// </summary>
        protected override bool EditItem(SIPPBXACDHuntGroup hg, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Hunt Group");
            TextBox tbName = f.AddText("Name", hg.hgName, isNew);
            // The index in HuntTypes is the stored hgType, so the order of that array must not
            // change.
            ComboBox cbType = f.AddChoice("Distribution", hg.hgType, HuntTypes);
            ComboBox cbAgentType = f.AddChoice("Members are", hg.agentType, "Extensions", "Agents", "On-call agents");
            TextBox tbAgents = f.AddMembers("Members", hg.agents);
            NumericUpDown nudMaxCalls = f.AddNumber("Max calls in queue", hg.maxNumOfCalls);
            // Index 0 forwards to a hunt group and 1 to a dial plan; callForwardingPlan holds the
            // name of either.
            ComboBox cbFwdType = f.AddChoice("When full, forward to", hg.callForwardingType, "Hunt group", "Dial plan");
            TextBox tbFwdPlan = f.AddText("Forward to (name)", hg.callForwardingPlan);
            CheckBox cbQueuePos = f.AddCheck("Tell queue position", hg.promptQueuePosition);
            CheckBox cbPlayMOH = f.AddCheck("Play music on hold", hg.playMOH);
            TextBox tbMOHDir = f.AddText("Music on hold folder", hg.mohDir);
            NumericUpDown nudWaitTimeout = f.AddNumber("Wait timeout (s)", hg.waitTimeout);
            TextBox tbWaitTimeoutTo = f.AddText("On timeout go to", hg.waitTimeoutTo);
            TextBox tbDPDTMF = f.AddText("Dial plan key", hg.dpDTMF);
            TextBox tbDPName = f.AddText("Dial plan", hg.dpName);
            TextBox tbVMBDTMF = f.AddText("Voice mail key", hg.vmbDTMF);
            f.AddVMB(hg.vmb);
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            hg.hgName = tbName.Text.Trim();
            // SelectedIndex is stored as is; with nothing selected it is -1, which Row shows as
            // blank.
            hg.hgType = cbType.SelectedIndex;
            hg.agentType = cbAgentType.SelectedIndex;
            hg.agents = ItemEditForm.GetMembers(tbAgents);
            hg.maxNumOfCalls = (int)nudMaxCalls.Value;
            hg.callForwardingType = (short)cbFwdType.SelectedIndex;
            hg.callForwardingPlan = tbFwdPlan.Text.Trim();
            hg.promptQueuePosition = cbQueuePos.Checked;
            hg.playMOH = cbPlayMOH.Checked;
            // Folder paths are kept as typed, while names and keys are trimmed.
            hg.mohDir = tbMOHDir.Text;
            hg.waitTimeout = (int)nudWaitTimeout.Value;
            hg.waitTimeoutTo = tbWaitTimeoutTo.Text.Trim();
            hg.dpDTMF = tbDPDTMF.Text.Trim();
            hg.dpName = tbDPName.Text.Trim();
            hg.vmbDTMF = tbVMBDTMF.Text.Trim();
            // GetVMB receives the current value, which it can use as the base for the result.
            hg.vmb = f.GetVMB(hg.vmb);
            return true;
        }

        protected override bool AddToDB(SIPPBXACDHuntGroup hg)
        {
            return SIPPBXCFGDB.AddACDHuntGroupToDB(hg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(SIPPBXACDHuntGroup hg)
        {
            return SIPPBXCFGDB.UpdateACDHuntGroupInDB(hg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(SIPPBXACDHuntGroup hg)
        {
            return SIPPBXCFGDB.RemoveACDHuntGroupFromDB(hg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        /// <summary>
        /// ACDAgentPrompts sets the prompts of pbx on OK; they are stored here.
        /// </summary>
        private void btnPrompts_Click(object sender, EventArgs e)
        {
            ACDAgentPrompts prompts = new ACDAgentPrompts();
            // pbx must be set before ShowDialog, because the prompts form writes into it.
            prompts.pbx = pbx;
            if (prompts.ShowDialog() == DialogResult.OK)
            {
                // Saved only after OK. If the save fails, pbx already holds the edited prompts and
                // only the database differs.
                if (!SIPPBXCFGDB.UpdateSysACDAgentPromptsToDB(null, pbx, null, pbx.db_set, PBXMainForm.log))
                {
                    MessageBox.Show("Cannot save the agent prompts into DB!", "Error");
                }
            }
        }
    }
}
