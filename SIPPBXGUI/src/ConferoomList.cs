using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Lists pbx.sip_conferooms; rooms are keyed by conf_name, which can be set only when the room
    /// is new.
    /// </summary>
    public class ConferoomList : ItemListForm<SIPConferRoom>
    {
        public ConferoomList() : base("Conference Rooms", "Name", "Max Callers", "Record")
        {
        }

        protected override List<SIPConferRoom> Items()
        {
            return pbx.sip_conferooms;
        }

        protected override string[] Row(SIPConferRoom room)
        {
            return new string[] { room.conf_name, room.conf_max_num.ToString(), room.conf_record ? "Yes" : "No" };
        }

        protected override SIPConferRoom NewItem()
        {
            return new SIPConferRoom();
        }

        protected override bool EditItem(SIPConferRoom room, bool isNew)
        {
            ItemEditForm f = new ItemEditForm("Conference Room");
            TextBox tbName = f.AddText("Name", room.conf_name, isNew);
            NumericUpDown nudMaxNum = f.AddNumber("Max callers", room.conf_max_num);
            TextBox tbJoinPrompt = f.AddText("Join prompt", room.join_prompt);
            TextBox tbLeavePrompt = f.AddText("Leave prompt", room.leave_prompt);
            TextBox tbMOHDir = f.AddText("Music on hold folder", room.moh_dir);
            // This setting decides whether the last remaining caller is disconnected.
            CheckBox cbDiscCall = f.AddCheck("Disconnect the last caller", room.disc_call);
            TextBox tbHostPW = f.AddText("Host password", room.host_pw);
            TextBox tbHostPrompt = f.AddText("Host password prompt", room.host_pw_prompt);
            CheckBox cbNeedPW = f.AddCheck("Everyone needs password", room.attendance_need_password);
            CheckBox cbRecord = f.AddCheck("Record", room.conf_record);
            if (f.ShowDialog() != DialogResult.OK || !HasName(tbName))
                return false;
            room.conf_name = tbName.Text.Trim();
            // The count is cast from decimal to int, which drops any fraction.
            room.conf_max_num = (int)nudMaxNum.Value;
            // Prompts, folder and passwords are kept as typed, so leading or trailing spaces stay
            // part of the value.
            room.join_prompt = tbJoinPrompt.Text;
            room.leave_prompt = tbLeavePrompt.Text;
            room.moh_dir = tbMOHDir.Text;
            room.disc_call = cbDiscCall.Checked;
            room.host_pw = tbHostPW.Text;
            room.host_pw_prompt = tbHostPrompt.Text;
            room.attendance_need_password = cbNeedPW.Checked;
            room.conf_record = cbRecord.Checked;
            return true;
        }

        protected override bool AddToDB(SIPConferRoom room)
        {
            // The return value tells the base list whether the room was stored.
            return SIPPBXCFGDB.AddConferenceRoomToDB(room, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool UpdateInDB(SIPConferRoom room)
        {
            return SIPPBXCFGDB.UpdateConferenceRoomInDB(room, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }

        protected override bool RemoveFromDB(SIPConferRoom room)
        {
            return SIPPBXCFGDB.RemoveConferenceRoomFromDB(room, null, pbx, null, pbx.db_set, PBXMainForm.log);
        }
    }
}
