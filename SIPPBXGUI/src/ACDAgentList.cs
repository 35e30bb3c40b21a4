using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Lists ACD agents from pbx.sip_agents and, after a successful save, asks the service to log
    /// the agent in or out when the login extension was changed.
    /// </summary>
    public class ACDAgentList : ItemListForm<SIPPBXAgent>
    {
        /// <summary>
        /// Row returns one string per column named here, in this order.
        /// </summary>
        public ACDAgentList() : base("ACD Agents", "Name", "Code", "Logged in at")
        {
        }

        // the extension the agent is to be logged in at, asked of the service after the save
        private SIPPBXExten _loginExten;

        /// <summary>
        /// Set by EditItem and read by Login after the save, so only a login choice changed in this
        /// dialog sends a command.
        /// </summary>
        private bool _loginChanged;

        protected override List<SIPPBXAgent> Items()
        {
            return pbx.sip_agents;
        }

        protected override string[] Row(SIPPBXAgent agent)
        {
            return new string[] { agent.Name, agent.Code, agent.AtExten != null ? agent.AtExten.UserName : "" };
        }

        protected override SIPPBXAgent NewItem()
        {
            return new SIPPBXAgent();
        }

        protected override bool EditItem(SIPPBXAgent agent, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("ACD Agent");
            TextBox tbCode = f.AddText("Code", agent.Code, isNew);
            TextBox tbName = f.AddText("Name", agent.Name);
            TextBox tbPassword = f.AddText("Password", agent.Password);
            CheckBox cbRecordCall = f.AddCheck("Record calls", agent.RecordCall);
            NumericUpDown nudSkillLevel = f.AddNumber("Skill level", agent.SkillLevel);
            string atExten = agent.AtExten != null ? agent.AtExten.UserName : "";
            // The empty first entry means not logged in, so a cleared choice logs the agent out.
            string[] extens = new string[] { "" }.Concat(pbx.sip_exten.Select(x => x.UserName)).ToArray();
            ComboBox cbLogin = f.AddChoice("Logged in at", Array.IndexOf(extens, atExten), extens);
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbCode))
                return false;
            agent.Code = tbCode.Text.Trim();
            agent.Name = tbName.Text.Trim();
            agent.Password = tbPassword.Text;
            agent.RecordCall = cbRecordCall.Checked;
            // An explicit decimal-to-short conversion throws when the value is out of range, so
            // the value is capped at short.MaxValue first; for example, 40000 becomes 32767.
            agent.SkillLevel = (short)Math.Min(nudSkillLevel.Value, short.MaxValue);
            _loginExten = pbx.getExtensionByName(cbLogin.Text);
            // Compared with the extension shown when the dialog opened; reselecting the same
            // extension sends no command.
            _loginChanged = cbLogin.Text != atExten;
            return true;
        }

        /// <summary>
        /// The service logs the agent in or out (opt_cmd), as the main window's Login button does.
        /// </summary>
        private bool Login(SIPPBXAgent agent, bool saved)
        {
            // The command is queued only when the save succeeded. Its result is not checked, so
            // the return value is the save's result alone.
            if (saved && _loginChanged)
                PBXOptCmdProcess.AddSrvCmd_AgentLogin(agent, _loginExten, pbx.db_set, PBXMainForm.log, null);
            return saved;
        }

        protected override bool AddToDB(SIPPBXAgent agent)
        {
            return Login(agent, SIPPBXCFGDB.AddAgentToDB(agent, null, pbx, null, pbx.db_set, PBXMainForm.log));
        }

        protected override bool UpdateInDB(SIPPBXAgent agent)
        {
            return Login(agent, SIPPBXCFGDB.UpdateAgentInDB(agent, null, pbx, null, pbx.db_set, PBXMainForm.log));
        }

        protected override bool RemoveFromDB(SIPPBXAgent agent)
        {
            return SIPPBXCFGDB.RemoveAgentFromDB(agent, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
