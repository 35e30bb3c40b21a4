using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    public class OpenAIAgentList : ItemListForm<SIPPBXOpenAINode>
    {
        /// <summary>
        /// Three headers match the three entries Row returns. The API key and the session text can
        /// be edited but are not listed.
        /// </summary>
        public OpenAIAgentList() : base("OpenAI Agents", "Name", "Arguments", "Menus")
        {
        }

        protected override List<SIPPBXOpenAINode> Items()
        {
            return pbx.openai_nodes;
        }

        protected override string[] Row(SIPPBXOpenAINode node)
        {
            return new string[] { node.NodeName, node.Args, node.Menus };
        }

        protected override SIPPBXOpenAINode NewItem()
        {
            return new SIPPBXOpenAINode();
        }

        protected override bool EditItem(SIPPBXOpenAINode node, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("OpenAI Agent");
            TextBox tbName = f.AddText("Name", node.NodeName, isNew);
            TextBox tbAPIKey = f.AddText("API key", node.APIKey);
            TextBox tbDefDesc = f.AddLines("Session update (JSON)", node.DefDesc);
            TextBox tbArgs = f.AddText("Arguments", node.Args);
            TextBox tbMenus = f.AddText("Menus", node.Menus);
            // As in the other list forms, a cancelled dialog or a blank name leaves the agent
            // unchanged.
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            node.NodeName = tbName.Text.Trim();
            // The key and the two short fields are trimmed. The session JSON is kept verbatim,
            // line breaks included.
            node.APIKey = tbAPIKey.Text.Trim();
            node.DefDesc = tbDefDesc.Text;
            node.Args = tbArgs.Text.Trim();
            node.Menus = tbMenus.Text.Trim();
            return true;
        }

        protected override bool AddToDB(SIPPBXOpenAINode node)
        {
            return SIPPBXCFGDB.AddOpenAINodeToDB(node, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(SIPPBXOpenAINode node)
        {
            return SIPPBXCFGDB.UpdateOpenAINodeInDB(node, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(SIPPBXOpenAINode node)
        {
            return SIPPBXCFGDB.RemoveOpenAINodeFromDB(node, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
