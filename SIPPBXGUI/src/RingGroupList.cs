using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    public class RingGroupList : ItemListForm<SIPPBXRingGroup>
    {
        public RingGroupList() : base("Ring Groups", "Name", "Type", "Destinations")
        {
        }

        protected override List<SIPPBXRingGroup> Items()
        {
            return pbx.sip_ringgroups;
        }

        protected override string[] Row(SIPPBXRingGroup rg)
        {
            // Only RING_GROUP_HUNT_ALL shows as "Ring All". Both ordered types, the circular one
            // included, show as "Ring by order".
            return new string[] { rg.gpName, rg.ringType == (int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL ? "Ring All" : "Ring by order", string.Join(";", rg.destList.Select(d => d.DestAddr)) };
        }

        protected override SIPPBXRingGroup NewItem()
        {
            return new SIPPBXRingGroup();
        }

        protected override bool EditItem(SIPPBXRingGroup rg, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Ring Group");
            TextBox tbName = f.AddText("Name", rg.gpName, isNew);
            // ringType is stored as the selected index, so these three choices must stay in the
            // order of the ringType values. Row compares against RING_GROUP_HUNT_ALL.
            ComboBox cbType = f.AddChoice("Ring type", rg.ringType, "Ring all", "Ring by order", "Ring by order circularly");
            DataGridView dgDests = f.AddDests("Destinations", rg.destList);
            CheckBox cbAnswerFirst = f.AddCheck("Answer call first", rg.bAnswerCallFirst);
            CheckBox cbPlayMOH = f.AddCheck("Play music on hold", rg.playMOH);
            TextBox tbMOHDir = f.AddText("Music on hold folder", rg.mohDir);
            f.AddVMB(rg.vmb);
            // A cancel returns before any field is copied back, so rg keeps its old values.
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            rg.gpName = tbName.Text.Trim();
            rg.ringType = cbType.SelectedIndex;
            rg.destList = ItemEditForm.GetDests(dgDests);
            rg.bAnswerCallFirst = cbAnswerFirst.Checked;
            rg.playMOH = cbPlayMOH.Checked;
            // The folder is stored as typed and is not trimmed, unlike the name.
            rg.mohDir = tbMOHDir.Text;
            rg.vmb = f.GetVMB(rg.vmb);
            return true;
        }

        protected override bool AddToDB(SIPPBXRingGroup rg)
        {
            return SIPPBXCFGDB.AddRingGroupToDB(rg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(SIPPBXRingGroup rg)
        {
            return SIPPBXCFGDB.UpdateRingGroupInDB(rg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(SIPPBXRingGroup rg)
        {
            return SIPPBXCFGDB.RemoveRingGroupFromDB(rg, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
