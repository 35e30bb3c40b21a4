using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// The SIP accounts (trunks): the list of pbx.sip_acct with the fields of the selected account
    /// below it. Accounts are keyed in the database by AccID, so an edit may change every field.
    /// </summary>
    public class SIPAccEdit : Form
    {
        public SIPAccEdit()
        {
            InitializeComponent();
        }

        public SIPPBX pbx;

        public PBXMainForm main_form;

        private IContainer components = null;

        private ListView lvSIPAcct;

        private TextBox tbDisplayName, tbUserName, tbDomain, tbProxy, tbAuthName, tbPassword, tbExpireSec, tbDIDs;

        private ComboBox cbMappedExten, cbSIPProtocol, cbUseSRTP;

        private CheckBox cbRegWithProxy, cbDisabled, cbAcceptOtherID, cbUseLocalIP, cbAppendExtenID, cbSIPTrunk;

        private Button btnAdd, btnEdit, btnDelete, btnOK;

        /// <summary>
        /// Row i is always pbx.sip_acct[i]. The selection, edit and delete handlers use the row
        /// index as the list index.
        /// </summary>
        private void ShowSIPAcctList()
        {
            lvSIPAcct.Items.Clear();
            for (int i = 0; i < pbx.sip_acct.Count; i++)
            {
                ListViewItem value = new ListViewItem(pbx.sip_acct[i].DisplayName);
                value.SubItems.Add(pbx.sip_acct[i].UserName);
                value.SubItems.Add(pbx.sip_acct[i].DomainServer);
                value.SubItems.Add(pbx.sip_acct[i].Disabled ? "Disabled" : "Enabled");
                lvSIPAcct.Items.Add(value);
            }
        }

        private void SIPAccEdit_Load(object sender, EventArgs e)
        {
            lvSIPAcct.Columns.Clear();
            lvSIPAcct.Columns.Add("Display Name", 140, HorizontalAlignment.Left);
            lvSIPAcct.Columns.Add("User Name", 140, HorizontalAlignment.Left);
            lvSIPAcct.Columns.Add("Domain", 180, HorizontalAlignment.Left);
            lvSIPAcct.Columns.Add("Status", 80, HorizontalAlignment.Left);
            ShowSIPAcctList();
            // Shows a blank account, so Add starts from the defaults of a new SIPAccount.
            ShowSIPAcctFields(new SIPAccount());
        }

        private void ShowSIPAcctFields(SIPAccount acct)
        {
            tbDisplayName.Text = acct.DisplayName;
            tbUserName.Text = acct.UserName;
            tbDomain.Text = acct.DomainServer;
            tbProxy.Text = acct.ProxyServer;
            tbAuthName.Text = acct.AuthName;
            tbPassword.Text = acct.Password;
            tbExpireSec.Text = acct.ExpireSec.ToString();
            // Joined with ';'. SaveSIPAcctFields splits on ';', ',' or space, so the text reads
            // back to the same list.
            tbDIDs.Text = String.Join(";", acct.DIDList);
            SIPPBXWinUtil.AddExtensionsIntoComboBox(pbx, cbMappedExten, acct.MappedExten);
            // An empty text maps inbound calls to all users, as MappedExten "" does.
            cbMappedExten.Enabled = true;
            // The text is set after the list is filled, and it may hold a name that is not in the
            // list.
            cbMappedExten.Text = acct.MappedExten;
            // Setting an index outside the items (SIP/SIPS, or the three SRTP modes) throws
            // ArgumentOutOfRangeException.
            cbSIPProtocol.SelectedIndex = acct.SIPProtocol;
            cbUseSRTP.SelectedIndex = acct.UseSRTP;
            cbRegWithProxy.Checked = acct.RegWithProxyServer;
            cbDisabled.Checked = acct.Disabled;
            cbAcceptOtherID.Checked = acct.OutboundAcceptOtherID;
            cbUseLocalIP.Checked = acct.UseLocalIPInFrom;
            cbAppendExtenID.Checked = acct.OutboundAppendExtenID;
            // Only TRUNK_BOTH checks the box. Any other value shows unchecked and is saved back as
            // 0.
            cbSIPTrunk.Checked = acct.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH;
        }

        private void SaveSIPAcctFields(SIPAccount acct)
        {
            acct.DisplayName = tbDisplayName.Text;
            acct.UserName = tbUserName.Text;
            acct.DomainServer = tbDomain.Text;
            acct.ProxyServer = tbProxy.Text;
            acct.AuthName = tbAuthName.Text;
            acct.Password = tbPassword.Text;
            // Throws FormatException for empty or non-numeric text, and OverflowException past
            // Int32. The click handler then stops before any database call.
            acct.ExpireSec = Convert.ToInt32(tbExpireSec.Text);
            // Empty entries are dropped. "a;;b" and "a, b" each give two DIDs, and a blank box
            // gives an empty list.
            acct.DIDList = new List<string>(tbDIDs.Text.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            acct.MappedExten = cbMappedExten.Text;
            acct.SIPProtocol = cbSIPProtocol.SelectedIndex;
            acct.UseSRTP = cbUseSRTP.SelectedIndex;
            acct.RegWithProxyServer = cbRegWithProxy.Checked;
            acct.Disabled = cbDisabled.Checked;
            acct.OutboundAcceptOtherID = cbAcceptOtherID.Checked;
            acct.UseLocalIPInFrom = cbUseLocalIP.Checked;
            acct.OutboundAppendExtenID = cbAppendExtenID.Checked;
            acct.SIPTrunk = cbSIPTrunk.Checked ? (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH : 0;
        }

        /// <summary>
        /// Clearing the selection leaves the last shown fields in place.
        /// </summary>
        private void lvSIPAcct_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lvSIPAcct.SelectedIndices.Count > 0)
            {
                ShowSIPAcctFields(pbx.sip_acct[lvSIPAcct.SelectedIndices[0]]);
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            SIPAccount acct = new SIPAccount();
            // Reads the fields on screen, whatever row is selected. Reading them first means a bad
            // Expire value throws before an ID is taken.
            SaveSIPAcctFields(acct);
            acct.AccID = pbx.getNextSIPAccountID();
            if (SIPPBXCFGDB.AddSIPAccountToDB(acct, null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                // The account is added to memory only after the database insert succeeds.
                pbx.sip_acct.Add(acct);
                ShowSIPAcctList();
            }
            else
            {
                MessageBox.Show("Cannot add the SIP account into DB!", "Error");
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lvSIPAcct.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            int idx = lvSIPAcct.SelectedIndices[0];
            // Changes go to a clone, so pbx.sip_acct[idx] is replaced only after the update
            // succeeds. A failure leaves it as it was.
            SIPAccount acct = ExtenEdit.CloneItem(pbx.sip_acct[idx]);
            SaveSIPAcctFields(acct);
            if (SIPPBXCFGDB.UpdateSIPAccountInDB(acct, null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                pbx.sip_acct[idx] = acct;
                // Rebuilding the list clears the selection.
                ShowSIPAcctList();
            }
            else
            {
                MessageBox.Show("Cannot update the SIP account in DB!", "Error");
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lvSIPAcct.SelectedIndices.Count < 1)
            {
                MessageBox.Show("Please select an item first!", "Error");
                return;
            }
            if (MessageBox.Show("Are you sure to delete the item?", "Confirmation", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }
            if (SIPPBXCFGDB.RemoveSIPAccountFromDB(pbx.sip_acct[lvSIPAcct.SelectedIndices[0]], null, pbx, null, pbx.db_set, PBXMainForm.log))
            {
                // The account and its row are removed at the same index, which keeps the list and
                // pbx.sip_acct aligned without a rebuild.
                pbx.sip_acct.RemoveAt(lvSIPAcct.SelectedIndices[0]);
                lvSIPAcct.Items.RemoveAt(lvSIPAcct.SelectedIndices[0]);
                return;
            }
            MessageBox.Show("Cannot remove the SIP account from DB!", "Error");
        }

        /// <summary>
        /// Only closes the form. Add, Edit and Delete have already written to the database.
        /// </summary>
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
            lvSIPAcct = ExtenEdit.AddField(this, new ListView(), "", 16, 12, 0, 608);
            lvSIPAcct.Height = 170;
            lvSIPAcct.FullRowSelect = true;
            lvSIPAcct.GridLines = true;
            lvSIPAcct.HideSelection = false;
            lvSIPAcct.MultiSelect = false;
            lvSIPAcct.View = View.Details;
            lvSIPAcct.SelectedIndexChanged += new EventHandler(lvSIPAcct_SelectedIndexChanged);
            tbDisplayName = ExtenEdit.AddField(this, new TextBox(), "Display name:", 16, 196, 90, 200);
            tbUserName = ExtenEdit.AddField(this, new TextBox(), "User name:", 330, 196, 90, 204);
            tbDomain = ExtenEdit.AddField(this, new TextBox(), "Domain server:", 16, 224, 90, 200);
            tbProxy = ExtenEdit.AddField(this, new TextBox(), "Proxy server:", 330, 224, 90, 204);
            tbAuthName = ExtenEdit.AddField(this, new TextBox(), "Auth name:", 16, 252, 90, 200);
            tbPassword = ExtenEdit.AddField(this, new TextBox(), "Password:", 330, 252, 90, 204);
            tbExpireSec = ExtenEdit.AddField(this, new TextBox(), "Expire(s):", 16, 280, 90, 80);
            cbMappedExten = ExtenEdit.AddField(this, new ComboBox(), "Mapped to:", 196, 280, 64, 120);
            cbSIPProtocol = ExtenEdit.AddField(this, new ComboBox(), "Protocol:", 390, 280, 56, 70);
            cbSIPProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
            cbSIPProtocol.Items.AddRange(new object[] { "SIP", "SIPS" });
            cbUseSRTP = ExtenEdit.AddField(this, new ComboBox(), "", 524, 280, 0, 100);
            cbUseSRTP.DropDownStyle = ComboBoxStyle.DropDownList;
            cbUseSRTP.Items.AddRange(new object[] { "No SRTP", "Optional", "Mandatory" });
            tbDIDs = ExtenEdit.AddField(this, new TextBox(), "DIDs (a;b;c):", 16, 308, 90, 518);
            cbRegWithProxy = ExtenEdit.AddField(this, new CheckBox(), "Register with proxy", 16, 336, 0, 150);
            cbSIPTrunk = ExtenEdit.AddField(this, new CheckBox(), "SIP trunk", 176, 336, 0, 100);
            cbAcceptOtherID = ExtenEdit.AddField(this, new CheckBox(), "Accept other caller ID", 286, 336, 0, 160);
            cbDisabled = ExtenEdit.AddField(this, new CheckBox(), "Disabled", 456, 336, 0, 100);
            cbUseLocalIP = ExtenEdit.AddField(this, new CheckBox(), "Local IP in From", 16, 360, 0, 150);
            cbAppendExtenID = ExtenEdit.AddField(this, new CheckBox(), "Append extension ID", 176, 360, 0, 160);
            btnAdd = ExtenEdit.AddButton(this, "Add", global::SIPPBXGUI.Properties.Resources.Add, 16, 394, btnAdd_Click);
            btnEdit = ExtenEdit.AddButton(this, "Edit", global::SIPPBXGUI.Properties.Resources.Write_Document, 112, 394, btnEdit_Click);
            btnDelete = ExtenEdit.AddButton(this, "Delete", global::SIPPBXGUI.Properties.Resources.Remove, 208, 394, btnDelete_Click);
            btnOK = ExtenEdit.AddButton(this, "OK", global::SIPPBXGUI.Properties.Resources.green_small_check, 534, 394, btnOK_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(640, 444);
            Name = "SIPAccEdit";
            Text = "SIP Accounts";
            Load += new EventHandler(SIPAccEdit_Load);
            ResumeLayout(false);
        }
    }
}
