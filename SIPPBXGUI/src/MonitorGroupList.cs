using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    public class MonitorGroupList : ItemListForm<SIPPBXMonitorGroup>
    {
        /// <summary>
        /// The headers match the three entries Row returns, in the same order.
        /// </summary>
        public MonitorGroupList() : base("Monitor Groups", "Name", "Number", "Extensions")
        {
        }

        protected override List<SIPPBXMonitorGroup> Items()
        {
            return pbx.sip_monitorgroups;
        }

        protected override string[] Row(SIPPBXMonitorGroup mg)
        {
            // Extensions are joined with ';' and no trailing separator, as in "101;102". The main
            // grid writes the same list with a trailing ';'.
            return new string[] { mg.mgName, mg.mgNumber, mg.mgAllExtens ? "All" : string.Join(";", mg.mgExtenList) };
        }

        protected override SIPPBXMonitorGroup NewItem()
        {
            return new SIPPBXMonitorGroup();
        }

        protected override bool EditItem(SIPPBXMonitorGroup mg, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Monitor Group");
            TextBox tbName = f.AddText("Name", mg.mgName, isNew);
            TextBox tbNumber = f.AddText("Number", mg.mgNumber);
            TextBox tbPasswordPrompt = f.AddText("Password prompt", mg.mgPasswordPrompt);
            TextBox tbPassword = f.AddText("Password", mg.mgPassword);
            TextBox tbKeyBargeIn = f.AddText("Barge-in key", mg.mgKeyBargeIn);
            TextBox tbKeyOut = f.AddText("Monitor key", mg.mgKeyOut);
            TextBox tbKeyWhisper = f.AddText("Whisper key", mg.mgKeyWhisper);
            TextBox tbExtenPrompt = f.AddText("Extension prompt", mg.mgExtenPrompt);
            CheckBox cbAllExtens = f.AddCheck("All extensions", mg.mgAllExtens);
            TextBox tbExtens = f.AddMembers("Extensions", mg.mgExtenList);
            // HasName runs only after OK, so Cancel shows no message. A blank name returns false,
            // and the group keeps its old values.
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            // Name, number and the three keys are trimmed. The prompts and the password are stored
            // exactly as typed.
            mg.mgName = tbName.Text.Trim();
            mg.mgNumber = tbNumber.Text.Trim();
            mg.mgPasswordPrompt = tbPasswordPrompt.Text;
            mg.mgPassword = tbPassword.Text;
            mg.mgKeyBargeIn = tbKeyBargeIn.Text.Trim();
            mg.mgKeyOut = tbKeyOut.Text.Trim();
            mg.mgKeyWhisper = tbKeyWhisper.Text.Trim();
            mg.mgExtenPrompt = tbExtenPrompt.Text;
            mg.mgAllExtens = cbAllExtens.Checked;
            // The member list is replaced as a whole, not merged.
            mg.mgExtenList = ItemEditForm.GetMembers(tbExtens);
            return true;
        }

        protected override bool AddToDB(SIPPBXMonitorGroup mg)
        {
            return SIPPBXCFGDB.AddMonitorGroupToDB(mg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(SIPPBXMonitorGroup mg)
        {
            return SIPPBXCFGDB.UpdateMonitorGroupInDB(mg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(SIPPBXMonitorGroup mg)
        {
            return SIPPBXCFGDB.RemoveMonitorGroupFromDB(mg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
