/*
 * Edits one IVR menu in place: the caller sets pbx and ivr, the Load handler copies the menu and
 * up to seven DTMF entries into seven parallel rows of controls, and OK writes them back. Each row
 * has a key combo, a sound-file box, an action combo and a destination combo. The action list
 * order, the switch in Load, GetDTMFItem and OnActionOptionChanged all share the same
 * index-to-action mapping, so changing one means changing all four. Changing an action refills
 * that row's destination list through the SIPPBXWinUtil and SIPPBXDBUtil helpers.
 */
using System;
using System.Windows.Forms;
using SIPPBXv3;

namespace SIPPBXGUI
{
    public partial class DialPlanAutoAttendForm : Form
    {
        /// <summary>
        /// Source for the destination lists. It must be assigned before the form loads, because
        /// Load and OnActionOptionChanged pass it straight to the combo-filling helpers.
        /// </summary>
        public SIPPBX pbx;
        /// <summary>
        /// Menu being edited. It is read in Load and overwritten field by field in btnOK_Click.
        /// Cancel leaves it untouched, so the caller can tell the two apart through DialogResult.
        /// </summary>
        public SIPPBXIVR ivr;
        public DialPlanAutoAttendForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once when the form is shown. It fills the option lists first, then copies the
        /// stored menu into the controls, so every row already has its items before a stored value
        /// is selected.
        /// </summary>
        private void DialPlanAutoAttendFrom_Load(object sender, EventArgs e)
        {
            // These arrays let the loops address row i through four controls at once. Index 0 is
            // row 1 and index 6 is row 7.
            ComboBox[] dtmfs = new ComboBox[7];
            ComboBox[] actions = new ComboBox[7];
            ComboBox[] destinations = new ComboBox[7];
            TextBox[] soundfiles = new TextBox[7];

            dtmfs[0] = cbOption1;
            dtmfs[1] = cbOption2;
            dtmfs[2] = cbOption3;
            dtmfs[3] = cbOption4;
            dtmfs[4] = cbOption5;
            dtmfs[5] = cbOption6;
            dtmfs[6] = cbOption7;

            actions[0] = cbActionOption1;
            actions[1] = cbActionOption2;
            actions[2] = cbActionOption3;
            actions[3] = cbActionOption4;
            actions[4] = cbActionOption5;
            actions[5] = cbActionOption6;
            actions[6] = cbActionOption7;

            soundfiles[0] = tbSoundFileOption1;
            soundfiles[1] = tbSoundFileOption2;
            soundfiles[2] = tbSoundFileOption3;
            soundfiles[3] = tbSoundFileOption4;
            soundfiles[4] = tbSoundFileOption5;
            soundfiles[5] = tbSoundFileOption6;
            soundfiles[6] = tbSoundFileOption7;

            destinations[0] = cbDest1;
            destinations[1] = cbDest2;
            destinations[2] = cbDest3;
            destinations[3] = cbDest4;
            destinations[4] = cbDest5;
            destinations[5] = cbDest6;
            destinations[6] = cbDest7;

            //Init DTMF options
            for (int i = 0; i < 7; i++)
            {
                //Number 0 - 9
                dtmfs[i].Items.Add("N/A");
                dtmfs[i].Items.Add("0");
                dtmfs[i].Items.Add("1");
                dtmfs[i].Items.Add("2");
                dtmfs[i].Items.Add("3");
                dtmfs[i].Items.Add("4");
                dtmfs[i].Items.Add("5");
                dtmfs[i].Items.Add("6");
                dtmfs[i].Items.Add("7");
                dtmfs[i].Items.Add("8");
                dtmfs[i].Items.Add("9");
                dtmfs[i].Items.Add("No Input");

                // Key list indices: 0 is "N/A" (row unused), 1 to 10 are the digits 0 to 9, and 11
                // is "No Input". Every row starts at "N/A", so a row the stored menu does not fill
                // is skipped on save.
                dtmfs[i].SelectedIndex = 0;
            }

            //Init Actions
            for (int i = 0; i < 7; i++) { 
                // The position of each entry is the action index used throughout the form. For
                // example, index 1 is a transfer to an extension and index 7 is hang up.
                actions[i].Items.Add("To another menu");
                actions[i].Items.Add("Dial extension");
                actions[i].Items.Add("To hunt group(ACD)");
                actions[i].Items.Add("To monitor group");
                actions[i].Items.Add("To ring group");
                actions[i].Items.Add("Conference room");
                actions[i].Items.Add("Voice mail box");
                actions[i].Items.Add("Hung up");
                actions[i].Items.Add("Run Plugin");
                actions[i].Items.Add("To inbound dialplan");

                // Moving from the initial -1 to 0 raises SelectedIndexChanged. That runs
                // OnActionOptionChanged for this row and fills its destination combo with IVR
                // menus before any stored data is applied.
                actions[i].SelectedIndex = 0;
            }

            // The wait time is shown as plain digits, for example 5000, and btnOK_Click parses the
            // same text back.
            tbIVRName.Text = ivr.name;   
            tbSoundFile.Text = ivr.sound_file;
            tbMenuDTMFWaitMS.Text = ivr.menu_dtmf_wait_ms.ToString();

            //Init data
            for (int i = 0; i < ivr.dtmfs.Count; i++)
            {
                //Type of DTMF and set IVR-Menu for the DTMF
                SIPPBXDTMF dtmf = ivr.dtmfs[i];
                // Stored entry i goes into row i. Setting Text picks the key by its string, for
                // example "3" or "No Input", rather than by index.
                dtmfs[i].Text = dtmf.DTMFStr;

                // An entry without a submenu keeps only its key. The row's sound file stays empty
                // and its action stays at index 0.
                if (dtmf.IVRMenu != null) {
                    soundfiles[i].Text = dtmf.IVRMenu.sound_file;
                    switch (dtmf.IVRMenu.action)
                    {
                        // Neither of these values has an action entry in the list, so the row
                        // stays at index 0 and its destination list stays as the handler filled
                        // it.
                        case (int)ACTION_FOR_IVR_MENU.IVR_INVALID:
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_INPUT_DTMFS:
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_EXTEN:
                            // Changing the index raises SelectedIndexChanged, which refills the
                            // destination list with an empty selection. The helper call comes
                            // second so that its call, with transfer_to, is the last one to act on
                            // the combo.
                            actions[i].SelectedIndex = 1;
                            SIPPBXWinUtil.AddExtensionsIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to);
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_IVR:
                            // Index 0 is already selected, so no change event is raised here. Only
                            // the helper call below sets up the destination list.
                            actions[i].SelectedIndex = 0;
                            SIPPBXWinUtil.AddIVRMenusIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to);
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_ACD:
                            actions[i].SelectedIndex = 2;
                            SIPPBXWinUtil.AddHuntgroupsIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to);
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_MONITOR_GROUP:
                            actions[i].SelectedIndex = 3;
                            SIPPBXWinUtil.AddMonitorgroupsIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to);
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_RING_GROUP:
                            actions[i].SelectedIndex = 4;
                            SIPPBXWinUtil.AddRinggroupsIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to);
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_CONF_ROOM:
                            actions[i].SelectedIndex = 5;
                            SIPPBXWinUtil.AddConferoomsIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to);
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_VMB:
                            // Voice mail boxes are listed as extensions, the same as in
                            // OnActionOptionChanged for index 6.
                            actions[i].SelectedIndex = 6;
                            SIPPBXWinUtil.AddExtensionsIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to);
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_END_OF_CALL:
                            // Hang up has no destination. The change event disables the row's
                            // destination combo, as OnActionOptionChanged does for index 7.
                            actions[i].SelectedIndex = 7;
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_RUN_PLUGIN:
                            actions[i].SelectedIndex = 8;
                            // Plugins are loaded through the database helper, using the PBX's
                            // db_set and the main form's log.
                            SIPPBXDBUtil.AddPluginsIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to, pbx.db_set, PBXMainForm.log);
                            break;
                        case (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_DIALPLAN:
                            actions[i].SelectedIndex = 9;
                            SIPPBXWinUtil.AddDialplanIntoComboBox(pbx, destinations[i], dtmf.IVRMenu.transfer_to);
                            break;
                    }
                }
            }

            // If this changes Checked from false to true, cbAccpetExten_CheckedChanged also runs
            // and does the same enable-and-fill work. The explicit branch below covers the case
            // where no change event fires.
            cbAccpetExten.Checked = ivr.dtmf_accept_exten;
            if (cbAccpetExten.Checked)
            {
                tbDTMFWait.Enabled = true;
                tbDTMFWait.Text = ivr.dtmf_accept_exten_wait_ms.ToString();
            }
            else
            {
                tbDTMFWait.Enabled = false;
            }
        }

        /// <summary>
        /// Picks the menu's main prompt. The dialog opens in the audio folder under the application
        /// start path and lists .wav files first. The full chosen path goes into the box, and a
        /// cancelled dialog leaves the box unchanged.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = Application.StartupPath + "\\audio\\";
            of.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            of.FilterIndex = 1;
            of.RestoreDirectory = true;

            if (of.ShowDialog() == DialogResult.OK)
            {
                tbSoundFile.Text = of.FileName;
            }
        }

        /// <summary>
        /// Same dialog as btnBrowse_Click. The seven per-row handlers differ only in which text box
        /// receives the path.
        /// </summary>
        private void btnBrowseOption1_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = Application.StartupPath + "\\audio\\";
            of.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            of.FilterIndex = 1;
            of.RestoreDirectory = true;

            if (of.ShowDialog() == DialogResult.OK)
            {
                tbSoundFileOption1.Text = of.FileName;
            }
        }

        private void btnBrowseOption2_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = Application.StartupPath + "\\audio\\";
            of.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            of.FilterIndex = 1;
            of.RestoreDirectory = true;

            if (of.ShowDialog() == DialogResult.OK)
            {
                tbSoundFileOption2.Text = of.FileName;
            }
        }

        private void btnBrowseOption3_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = Application.StartupPath + "\\audio\\";
            of.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            of.FilterIndex = 1;
            of.RestoreDirectory = true;

            if (of.ShowDialog() == DialogResult.OK)
            {
                tbSoundFileOption3.Text = of.FileName;
            }
        }

        private void btnBrowseOption4_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = Application.StartupPath + "\\audio\\";
            of.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            of.FilterIndex = 1;
            of.RestoreDirectory = true;

            if (of.ShowDialog() == DialogResult.OK)
            {
                tbSoundFileOption4.Text = of.FileName;
            }
        }

        private void btnBrowseOption5_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = Application.StartupPath + "\\audio\\";
            of.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            of.FilterIndex = 1;
            of.RestoreDirectory = true;

            if (of.ShowDialog() == DialogResult.OK)
            {
                tbSoundFileOption5.Text = of.FileName;
            }
        }

        private void btnBrowseOption6_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = Application.StartupPath + "\\audio\\";
            of.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            of.FilterIndex = 1;
            of.RestoreDirectory = true;

            if (of.ShowDialog() == DialogResult.OK)
            {
                tbSoundFileOption6.Text = of.FileName;
            }
        }

        private void btnBrowseOption7_Click(object sender, EventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = Application.StartupPath + "\\audio\\";
            of.Filter = "wav files (*.wav)|*.wav|mp3 files (*.mp3)|*.mp3|All files (*.*)|*.*";
            of.FilterIndex = 1;
            of.RestoreDirectory = true;

            if (of.ShowDialog() == DialogResult.OK)
            {
                tbSoundFileOption7.Text = of.FileName;
            }
        }

        /// <summary>
        /// Builds one DTMF entry from a row of controls, or returns null when the row's key is
        /// "N/A". The new submenu gets the row's sound file and the action chosen by index, for
        /// example index 2 becomes IVR_TRANSFER_TO_ACD with the destination text as transfer_to.
        /// </summary>
        public SIPPBXDTMF GetDTMFItem(ComboBox dtmf_choice, TextBox snd_file, ComboBox act, ComboBox dest, SIPPBXIVR parent_ivr)
        { 
            SIPPBXDTMF dtmf = null;

            // Comparing the text rather than the index means any key text other than exactly
            // "N/A", including "No Input", produces an entry.
            if (dtmf_choice.Text != "N/A")
            {
                dtmf = new SIPPBXDTMF();
                dtmf.DTMFStr = dtmf_choice.Text;
                dtmf.IVRMenu = new SIPPBXIVR();
                dtmf.IVRMenu.sound_file = snd_file.Text;

                // This mapping is the inverse of the switch in the Load handler. Each action index
                // here must match the case that sets the same index there.
                switch (act.SelectedIndex)
                {
                    case 0:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_IVR;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                    case 1:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_EXTEN;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                    case 2:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_ACD;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                    case 3:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_MONITOR_GROUP;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                    case 4:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_RING_GROUP;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                    case 5:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_CONF_ROOM;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                    case 6:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_VMB;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                    // Hang up takes no destination, so transfer_to is never assigned for this
                    // case.
                    case 7:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_END_OF_CALL;
                        break;
                    case 8:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_RUN_PLUGIN;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                    case 9:
                        dtmf.IVRMenu.action = (int)ACTION_FOR_IVR_MENU.IVR_TRANSFER_TO_DIALPLAN;
                        dtmf.IVRMenu.transfer_to = dest.Text;
                        break;
                }
            }
            return dtmf;
        }

        /// <summary>
        /// Validates both wait times before changing anything. It then marks the result OK, writes
        /// the header fields, and rebuilds the DTMF list from the seven rows in order.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            int menuWait;
            int extenWait = 0;
            // The second TryParse only runs when the checkbox is ticked, because || and &&
            // short-circuit. An unticked box never blocks saving, and extenWait keeps 0 but is not
            // used. For example, "1500" passes, while an empty box or "abc" shows the message and
            // returns.
            if (!int.TryParse(tbMenuDTMFWaitMS.Text, out menuWait) ||
                (cbAccpetExten.Checked && !int.TryParse(tbDTMFWait.Text, out extenWait)))
            {
                MessageBox.Show("Please enter a valid number for the wait time!", "Error");
                return;
            }

            // Setting DialogResult here does not stop the handler. The remaining lines still run
            // and write to ivr before Close.
            DialogResult = DialogResult.OK;

            ivr.name = tbIVRName.Text;
            ivr.sound_file = tbSoundFile.Text;
            // The wait values were parsed above; empty or non-numeric text keeps the form open.
            ivr.menu_dtmf_wait_ms = menuWait;
            // The edited menu itself is saved as the action that waits for key input. The per-key
            // entries below carry the transfer actions.
            ivr.action = (int)ACTION_FOR_IVR_MENU.IVR_INPUT_DTMFS;

            if (cbAccpetExten.Checked)
            {
                ivr.dtmf_accept_exten = true;
                // tbDTMFWait has no MaxLength; values outside the int range are refused above.
                ivr.dtmf_accept_exten_wait_ms = extenWait;
            }
            else
            {
                ivr.dtmf_accept_exten = false;
            }

            // The list is rebuilt from scratch, so entries are compacted in row order. For
            // example, if rows 1 and 3 are filled and row 2 is "N/A", the list gets two entries,
            // and the next load shows them in rows 1 and 2.
            ivr.dtmfs.Clear();

            {
                // Each block uses its own scope so the same local name can be reused. Rows are
                // appended from 1 to 7.
                SIPPBXDTMF dtmf = GetDTMFItem(cbOption1, tbSoundFileOption1, cbActionOption1, cbDest1, ivr);
                if (dtmf != null)
                    ivr.dtmfs.Add(dtmf);
            }

            {
                SIPPBXDTMF dtmf = GetDTMFItem(cbOption2, tbSoundFileOption2, cbActionOption2, cbDest2, ivr);
                if (dtmf != null)
                    ivr.dtmfs.Add(dtmf);
            }

            {
                SIPPBXDTMF dtmf = GetDTMFItem(cbOption3, tbSoundFileOption3, cbActionOption3, cbDest3, ivr);
                if (dtmf != null)
                    ivr.dtmfs.Add(dtmf);
            }

            {
                SIPPBXDTMF dtmf = GetDTMFItem(cbOption4, tbSoundFileOption4, cbActionOption4, cbDest4, ivr);
                if (dtmf != null)
                    ivr.dtmfs.Add(dtmf);
            }

            {
                SIPPBXDTMF dtmf = GetDTMFItem(cbOption5, tbSoundFileOption5, cbActionOption5, cbDest5, ivr);
                if (dtmf != null)
                    ivr.dtmfs.Add(dtmf);
            }

            {
                SIPPBXDTMF dtmf = GetDTMFItem(cbOption6, tbSoundFileOption6, cbActionOption6, cbDest6, ivr);
                if (dtmf != null)
                    ivr.dtmfs.Add(dtmf);
            }
            {
                SIPPBXDTMF dtmf = GetDTMFItem(cbOption7, tbSoundFileOption7, cbActionOption7, cbDest7, ivr);
                if (dtmf != null)
                    ivr.dtmfs.Add(dtmf);
            }

            Close();
        }

        /// <summary>
        /// Closes without writing anything back to ivr.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Refills the destination combo to match the chosen action and passes an empty string as
        /// the value to select. The combo is re-enabled first, so leaving hang up restores it, and
        /// index 7 is the only case that disables it.
        /// </summary>
        private void OnActionOptionChanged(ComboBox actOption, ComboBox cb)
        {
            cb.Enabled = true;
            if (actOption.SelectedIndex == 0)
            {
                SIPPBXWinUtil.AddIVRMenusIntoComboBox(pbx, cb, "");
            }
            else if (actOption.SelectedIndex == 1)
            {
                SIPPBXWinUtil.AddExtensionsIntoComboBox(pbx, cb, "");
            }
            else if (actOption.SelectedIndex == 2)
            {
                SIPPBXWinUtil.AddHuntgroupsIntoComboBox(pbx, cb, "");
            }
            else if (actOption.SelectedIndex == 3)
            {
                SIPPBXWinUtil.AddMonitorgroupsIntoComboBox(pbx, cb, "");
            }
            else if (actOption.SelectedIndex == 4)
            {
                SIPPBXWinUtil.AddRinggroupsIntoComboBox(pbx, cb, "");
            }
            else if (actOption.SelectedIndex == 5)
            {
                SIPPBXWinUtil.AddConferoomsIntoComboBox(pbx, cb, "");
            }
            else if (actOption.SelectedIndex == 6)
            {
                SIPPBXWinUtil.AddExtensionsIntoComboBox(pbx, cb, "");
            }
            else if (actOption.SelectedIndex == 7)
            {
                // Hang up has no destination, which matches GetDTMFItem leaving transfer_to unset
                // for index 7.
                cb.Enabled = false;
            }
            else if (actOption.SelectedIndex == 8)
            {
                SIPPBXDBUtil.AddPluginsIntoComboBox(pbx, cb, "", pbx.db_set, PBXMainForm.log);
            }
            else if (actOption.SelectedIndex == 9)
            {
                SIPPBXWinUtil.AddDialplanIntoComboBox(pbx, cb, "");
            }
        }

        /// <summary>
        /// The seven row handlers only pair each action combo with the destination combo in the
        /// same row.
        /// </summary>
        private void cbActionOption1_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnActionOptionChanged(cbActionOption1, cbDest1);
        }

        private void cbActionOption2_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnActionOptionChanged(cbActionOption2, cbDest2);
        }

        private void cbActionOption3_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnActionOptionChanged(cbActionOption3, cbDest3);
        }

        private void cbActionOption4_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnActionOptionChanged(cbActionOption4, cbDest4);
        }

        private void cbActionOption5_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnActionOptionChanged(cbActionOption5, cbDest5);
        }

        private void cbActionOption6_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnActionOptionChanged(cbActionOption6, cbDest6);
        }

        private void cbActionOption7_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnActionOptionChanged(cbActionOption7, cbDest7);
        }

        /// <summary>
        /// Ticking the box reloads the wait time stored in ivr, which replaces any text typed
        /// earlier. Unticking only disables the box, and btnOK_Click then ignores its text.
        /// </summary>
        private void cbAccpetExten_CheckedChanged(object sender, EventArgs e)
        {
            if (cbAccpetExten.Checked)
            {
                tbDTMFWait.Enabled = true;
                tbDTMFWait.Text = ivr.dtmf_accept_exten_wait_ms.ToString();
            }
            else
            {
                tbDTMFWait.Enabled = false;
            }
        }
    }
}
