/*
 * Runs the administration window for a PBX that runs as a Windows service. It loads the PBX
 * configuration file and database into one shared SIPPBX object, and it can ask for a login
 * checked against accounts stored under a registry key in HKEY_LOCAL_MACHINE. It then shows a tree
 * of configured items beside a grid of their live status. A two-second WinForms timer drives all
 * refreshing: each tick redraws the grid for the current tree selection from the status_* database
 * tables, watches the service state to switch menus on or off, and appends new database log lines
 * to the log pane. Menu handlers open modal editor dialogs that share the same pbx object and then
 * rebuild the tree or write settings back through SIPPBXCFGDB. Each place that sets menus from the
 * service state calls SetUserPermit afterwards, so role limits sit on top of the service-based
 * state.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.ServiceProcess;
using System.Reflection;
using System.Security.Principal;
using System.Diagnostics;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Globalization;


using Microsoft.Win32;
using SIPPBXv3;

namespace SIPPBXGUI
{
    /// <summary>
    /// Main window and sole owner of the pbx object. The editor dialogs it opens are handed this
    /// same instance, so whatever they change in memory is what RebuildMainTreeView and the
    /// in-memory grid views read next.
    /// </summary>
    public class PBXMainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Left-hand tree. RebuildMainTreeView gives it one root node, "PBX", with eleven category
        /// children, and under each category one child per configured item.
        /// </summary>
        private System.Windows.Forms.TreeView tvMainForm;
        /// <summary>
        /// Branding text. Empty means the default title and help behaviour. A nonempty value
        /// changes the window title, the About box and the Setup Guide action, and one specific
        /// value also swaps the form icon.
        /// </summary>
        public string SelfBrand;
        /// <summary>
        /// Version shown in the title. The constructor sets it, and GetPBXVersionFromDB replaces it
        /// whenever the database returns a nonempty value.
        /// </summary>
        public string PBXVersion;
        public string SelfBrandWebLink;
        /// <summary>
        /// Single in-memory model of the PBX configuration and channels. Filled by LoadConfig, read
        /// by the tree and grid code, and passed to every editor dialog that takes a pbx.
        /// </summary>
        private SIPPBXv3.SIPPBX pbx;
        /// <summary>
        /// Static, so code outside this instance can reach it as PBXMainForm.log. The handlers here
        /// test it for null before writing exceptions to it.
        /// </summary>
        public static SIPPBXGUILog log;
        /// <summary>
        /// Category node references. They are replaced on every RebuildMainTreeView. RefreshGrid,
        /// CellClick and the Edit handler compare node references against them, so a node captured
        /// before a rebuild no longer matches any of them.
        /// </summary>
        public System.Windows.Forms.TreeNode tn_pbx;
        public System.Windows.Forms.TreeNode tn_extens;
        public System.Windows.Forms.TreeNode tn_sip_accounts;
        public System.Windows.Forms.TreeNode tn_dial_plans;
        public System.Windows.Forms.TreeNode tn_hunt_groups;
        public System.Windows.Forms.TreeNode tn_chans;
        public System.Windows.Forms.TreeNode tn_parking_slot;
        public System.Windows.Forms.TreeNode tn_ring_groups;
        public System.Windows.Forms.TreeNode tn_monitor_groups;
        public System.Windows.Forms.TreeNode tn_acd_agents;
        public System.Windows.Forms.TreeNode tn_ivrs;
        public System.Windows.Forms.TreeNode tn_conferooms;
        /// <summary>
        /// Node that RefreshGrid last saw selected. A change tells the Show*InGrid methods to
        /// rebuild their columns, and CellClick reads it to find which item a button row belongs
        /// to.
        /// </summary>
        public System.Windows.Forms.TreeNode tn_curSel;
        /// <summary>
        /// Status icons loaded from embedded resources in PBXMainForm_Load. A field stays null if
        /// its resource is missing, and the grid then shows an empty image cell.
        /// </summary>
        public Bitmap bmpUserOffline;
        public Bitmap bmpUserIdle;
        public Bitmap bmpUserInCall;
        public Bitmap bmpChanIdle;
        public Bitmap bmpChanFlashing;
        public Bitmap bmpChanInCall;
        private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// What the menus currently reflect about the service, not the live status. timer1_Tick
        /// compares it with the real status so it only reacts when the state changes.
        /// </summary>
        public bool serviceRunning;
        private System.Windows.Forms.RichTextBox LogRichEdit;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem serverToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sIPAccountToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem extensionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem dialPlanToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem operationsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startPBXToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopPBXToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem restartPBXToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ToolStripMenuItem aCDHuntGroupsToolStripMenuItem;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.SplitContainer splitContainer2;
        private System.Windows.Forms.ToolStripMenuItem registerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem parkingSlotToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ringGroupsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem serverToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem networksToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem foldersToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem proxySitesToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem specialNumberToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem loadBalanceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem manageToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem monitorGroupsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setupGuideToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem iVRMenusToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem databaseConnectionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem autoDialerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tasksToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem addTasksToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem callDetailRecordCDRToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pluginsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pickupGroupsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem conferenceRoomsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearLogsToolStripMenuItem;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.ToolStripContainer toolStripContainer1;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton toolStripBtnPlay;
        private System.Windows.Forms.ToolStripButton toolStripBtnStop;
        private System.Windows.Forms.ToolStripMenuItem systemOptionsToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem searchToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pBXCallsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem extensionCallsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aCDCallsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem agentLoginAndLogoutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem callTimeLimitRulesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem callBlackListToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pagingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem callBackRulesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem userPermissionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem securityToolStripMenuItem;

        /// <summary>
        /// Registry path, under HKEY_LOCAL_MACHINE, that holds the admin-tool login accounts read
        /// and written by LoadConfigFromRegistry and SaveConfigToRegistry.
        /// </summary>
        public const string SIPPBXV3_REG_KEY_ROOT = @"SOFTWARE\IPPBXv3\";
        /// <summary>
        /// Login accounts in registry order. Entry i is stored under the suffix i+1.
        /// </summary>
        public List<UserAcct> Users;
        /// <summary>
        /// A value of 1 turns on the login prompt in PBXMainForm_Load, provided at least one
        /// account exists. Any other value skips the prompt.
        /// </summary>
        public int UserPermitEnabled;
        /// <summary>
        /// Account that logged in. It stays null when no login took place, and SetUserPermit and
        /// the Edit context menu then apply no restrictions.
        /// </summary>
        public UserAcct CurrentUser;
        /// <summary>
        /// Position in the database log reached so far. It starts at -1 and advances only when
        /// LoadDBLog returns at least one new line.
        /// </summary>
        public long logID;
        /// <summary>
        /// Start time handed to LoadDBLog with every poll. It is fixed at construction and never
        /// changed afterwards.
        /// </summary>
        public DateTime logTimeSince;
        private System.Windows.Forms.ToolStripMenuItem openAIAgentToolStripMenuItem;

        /// <summary>
        /// Builds the controls and the empty model, then reads the login accounts. The
        /// configuration file and database are not touched until PBXMainForm_Load calls LoadConfig.
        /// </summary>
        public PBXMainForm()
        {
            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            InitializeComponent();
            // -1 means no log line has been fetched yet, so the first LoadDBLog poll starts from
            // the beginning of its window.
            logID = -1;
            logTimeSince = DateTime.Now;
            // The log object gets a back-reference to this form so it can reach the window.
            log = new SIPPBXGUILog();
            log.mMainForm = this;
            pbx = new SIPPBX();
            SelfBrand = "";
            SelfBrandWebLink = "";
            // The chained assignment gives the model and the form the same version string before
            // the database can supply a newer one.
            pbx.PBXVersion = PBXVersion = "3.81";
            tn_curSel = null;

            serviceRunning = false;
            UserPermitEnabled = 0;
            Users = new List<UserAcct>();
            CurrentUser = null;

            // Runs last because it appends to Users, which must already be a new, empty list.
            LoadConfigFromRegistry();
        }

        /// <summary>
        /// Reads the login switch and a count N from the key, then reads UserName1..UserNameN,
        /// Password1..PasswordN and Permit1..PermitN into new UserAcct objects. For example, Users
        /// = 2 reads the suffixes 1 and 2 and adds two accounts.
        /// </summary>
        public void LoadConfigFromRegistry()
        {
            RegistryKey reg;
            // Opens the key for writing and creates it if it does not exist, so a first run reads
            // nothing and leaves the defaults set by the constructor.
            reg = Registry.LocalMachine.CreateSubKey(SIPPBXV3_REG_KEY_ROOT);
            if (reg == null) return;

            object regValue;
            regValue = reg.GetValue("UserPermitEnabled");
            // The cast requires a DWORD value. A value of another registry type throws
            // InvalidCastException, which nothing here catches, so it leaves the constructor.
            if (regValue != null) UserPermitEnabled = (int)regValue;

            int num;
            num = 0;
            regValue = reg.GetValue("Users");
            if (regValue != null) num = (int)regValue;
            // A count of zero or a negative count leaves Users empty, which also keeps the login
            // prompt from appearing.
            for (int i = 0; i < num; i++)
            {
                string str;
                UserAcct acct;

                acct = new UserAcct();

                str = "UserName" + (i + 1).ToString();
                regValue = reg.GetValue(str);
                // A missing value leaves the UserAcct field at whatever its constructor gave it.
                // The account is still added.
                if (regValue != null) acct.userName = (string)regValue;
                
                str = "Password" + (i + 1).ToString();
                regValue = reg.GetValue(str);
                if (regValue != null) acct.passWord = (string)regValue;

                str = "Permit" + (i + 1).ToString();
                regValue = reg.GetValue(str);
                if (regValue != null) acct.permit = (int)regValue;

                // Accounts are added in suffix order. Duplicate user names are kept, and the login
                // loop takes the first match.
                Users.Add(acct);
            }
            reg.Close();
        }

        /// <summary>
        /// Writes the login switch, the account count and every account under 1-based numbered
        /// names, in the same layout that LoadConfigFromRegistry reads.
        /// </summary>
        public void SaveConfigToRegistry()
        {
            RegistryKey reg;
            reg = Registry.LocalMachine.CreateSubKey(SIPPBXV3_REG_KEY_ROOT);
            if (reg == null) return;

            reg.SetValue("UserPermitEnabled", UserPermitEnabled);
            // Writing the count first bounds the next load. Entries left from an earlier, longer
            // list are not deleted, but because the count is lower they are never read back.
            reg.SetValue("Users", Users.Count);
            for (int i = 0; i < Users.Count; i++)
            {
                string str;
                UserAcct acct;

                acct = Users[i];
                str = "UserName" + (i + 1).ToString();
                reg.SetValue(str, acct.userName);

                str = "Password" + (i + 1).ToString();
                reg.SetValue(str, acct.passWord);

                str = "Permit" + (i + 1).ToString();
                reg.SetValue(str, acct.permit);
            }
            reg.Close();
        }

        /// <summary>
        /// Appends a line to the log pane exactly as given. timer1_Tick uses it for lines fetched
        /// from the database.
        /// </summary>
        public void LogoutTextNoTimeStamp(string sLogInfo)
        {
            // Locks on the form instance, the same lock LogoutText takes, so the two appenders
            // never interleave their read-modify-write of Text.
            lock (this)
            {
                // Once the pane holds more than 524288 characters (1024 * 512) it is emptied
                // completely before the new line is added, not trimmed.
                if (LogRichEdit.Text.Length > 1024 * 512) LogRichEdit.Text = "";
                // Each append assigns the whole Text again, so a call costs more the longer the
                // pane is, up to the cap above.
                LogRichEdit.Text = LogRichEdit.Text + sLogInfo + "\r\n";
                // Selecting a character near the end moves the caret there, so ScrollToCaret
                // brings the newest line into view.
                LogRichEdit.Select(LogRichEdit.Text.Length - 2, 1);
                LogRichEdit.ScrollToCaret();
            }
        }

        /// <summary>
        /// Same as LogoutTextNoTimeStamp, except that the line is first prefixed with the current
        /// local time in brackets, formatted by SIPPBXWinUtil.GetSQLiteDateTime.
        /// </summary>
        public void LogoutText(string sLogInfo)
        {
            lock (this)
            {
                sLogInfo = "[" + SIPPBXWinUtil.GetSQLiteDateTime(DateTime.Now) + "] " + sLogInfo;

                if (LogRichEdit.Text.Length > 1024 * 512) LogRichEdit.Text = "";
                LogRichEdit.Text = LogRichEdit.Text + sLogInfo + "\r\n";
                LogRichEdit.Select(LogRichEdit.Text.Length - 2, 1);
                LogRichEdit.ScrollToCaret();
            }
        }

        /// <summary>
        /// Reads the version stored in the database settings table and refreshes the window title
        /// from it. It needs pbx.db_set already connected, so callers use it only after a database
        /// load or after the service has come up.
        /// </summary>
        public void GetPBXVersionFromDB()
        {
            // get version from db setting table
            // Load Version number
            string str;
            
            str = SIPPBXCFGDB.GetSysPBXVersionSettingsFromDB(null, pbx, null, pbx.db_set, log);
            // An empty result keeps the version already held, which at first is the constructor's
            // value.
            if (str.Length > 0) PBXVersion = str;
            // A nonempty SelfBrand replaces the default product name in the title. Either way the
            // title ends with the version and "(Admin Tool)".
            if (SelfBrand.Length > 0) this.Text = SelfBrand + " v" + PBXVersion + " (Admin Tool)";
            else this.Text = "PC Best Networks SIP PBX v" + PBXVersion + " (Admin Tool)";
        }

        /// <summary>
        /// Reads an XML flag. Returns true only for inner text that, once trimmed, is "TRUE" in any
        /// letter case or exactly "1". So " true " gives true, while "yes", "2" or a missing node
        /// (null) give false.
        /// </summary>
        public static bool GetBooleanFromXMLNode(XmlNode tmpNode)
        {
            if (tmpNode != null)
            {
                if (tmpNode.InnerText.Trim().ToUpper() == "TRUE") return true;
                else
                {
                    if (tmpNode.InnerText.Trim() == "1") return true;
                    else return false;
                }
            }
            else return false;
        }

        /// <summary>
        /// Reads the configuration file in pbx.pbx_dir and, when it points at a database, connects
        /// and loads everything from there. It returns the load type, and PBXMainForm_Load
        /// continues only when the result is 1.
        /// </summary>
        public int LoadConfig()
        {
            int loadType;

            // Return codes as handled below: 0 means the file was not found, 1 means database
            // configuration, and 2 and 3 are types this tool rejects. Any failure further down
            // also turns the result into 0.
            loadType = SIPPBXCFG.LoadConfigFromXML(pbx.pbx_dir + @"\sippbxv3.xml", pbx, null);

            // Missing file: the message is both logged and shown, and the 0 returned makes
            // PBXMainForm_Load close the form.
            if (loadType == 0)
            {
                LogoutText("File(" + pbx.pbx_dir + @"\sippbxv3.xml) NOT found!");
                MessageBox.Show("File(" + pbx.pbx_dir + @"\sippbxv3.xml) NOT found!", "Error");
            }
            else if (loadType == 1)
            {
                // sql server
                if (pbx.db_set == null)
                {
                    MessageBox.Show("pbx.db_set == null");
                    // Closes from inside Load and returns 0, so the caller's own test on the
                    // result also takes the close path.
                    Close();
                    return 0;
                }

                // Fast path: the database exists and accepts connections. Tables are checked, the
                // full configuration is loaded into pbx, and then the version is read.
                if (pbx.db_set.ConnectDB())
                {
                    pbx.db_set.TestTables();
                    // Load the whole subscriber config
                    SIPPBXCFGDB.LoadAllCfgFromDB(null, pbx, null, log);

                    // Load Version number
                    GetPBXVersionFromDB();
                }
                else
                {
                    // Connecting failed. If the server's master database is reachable, the PBX
                    // database is created when it is missing, and then reconnects are retried.
                    if (pbx.db_set.CanConnectMaster())
                    {
                        if (!pbx.db_set.CheckDatabaseExists(""))
                        {
                            // After creating the database the UI thread sleeps 5 seconds before
                            // the first reconnect attempt.
                            pbx.db_set.CreateDB(pbx);
                            System.Threading.Thread.Sleep(5000);
                        }

                        int numTry;
                        numTry = 0;
                        // Retries with 5-second pauses. numTry++ < 6 allows six pauses, so
                        // ConnectDB is tried seven times in all and the loop can block the UI for
                        // about 30 seconds, or 35 after a CreateDB.
                        while (!(pbx.db_set.ConnectDB()) && (numTry++ < 6))
                        {
                            System.Threading.Thread.Sleep(5000);
                        }

                        // IsDBConnected decides the outcome, not the loop, because the loop also
                        // ends when the tries run out.
                        if (pbx.db_set.IsDBConnected())
                        {
                            pbx.db_set.TestTables();
                            // Load the whole subscriber config
                            SIPPBXCFGDB.LoadAllCfgFromDB(null, pbx, null, log);

                            // Load Version number
                            GetPBXVersionFromDB();
                        }
                        else
                        {
                            LogoutText("Cannot connect to DB! Please check the database settings in file: " + pbx.pbx_dir + @"\sippbxv3.xml");
                            MessageBox.Show("Cannot connect to DB! Please check the database settings in file: " + pbx.pbx_dir + @"\sippbxv3.xml", "Error");
                            // Turning the result into 0 makes PBXMainForm_Load close the form just
                            // as for a missing file.
                            loadType = 0;
                        }
                    }
                    else
                    {
                        LogoutText("Cannot connect to DB! Please check the database settings in file: " + pbx.pbx_dir + @"\sippbxv3.xml");
                        MessageBox.Show("Cannot connect to DB! Please check the database settings in file: " + pbx.pbx_dir + @"\sippbxv3.xml", "Error");
                        loadType = 0;
                    }

                }
            }
            else if (loadType == 2)
            {
                // Type 2 is logged and shown, then returned unchanged. Since it is not 1, the form
                // closes.
                LogoutText("Regsitry configuration is NOT supported!");
                MessageBox.Show("Regsitry configuration is NOT supported!", "Error");
            }
            else if (loadType == 3)
            {
                // Type 3 is handled the same way as type 2 and also ends in a close.
                LogoutText("XML configuration is NOT supported!");
                MessageBox.Show("XML configuration is NOT supported!", "Error");
            }

            return loadType;
        }

        /// <summary>
        /// Withdraws menu items according to CurrentUser.permit. It only ever disables items, never
        /// enables them, so it must run after the service-state code has set its own Enabled
        /// values. Otherwise that code would switch restricted items back on.
        /// </summary>
        public void SetUserPermit()
        {
            // No login (null CurrentUser) or permit 0 leaves every item exactly as the caller set
            // it.
            if (CurrentUser != null)
            {
                if (CurrentUser.permit == 0)
                {
                    // no permission
                }
                else if (CurrentUser.permit == 1)//(Sys)
                {
                    // Operator
                    startPBXToolStripMenuItem.Enabled = false;
                    // Role 1 loses service control, all configuration editors, server settings,
                    // CDR options, user permissions, registration and log clearing, but keeps the
                    // four Search entries. Items not listed here, such as Plugins, keep their
                    // current state.
                    stopPBXToolStripMenuItem.Enabled = false;
                    restartPBXToolStripMenuItem.Enabled = false;
                    toolStripBtnPlay.Enabled = false;
                    toolStripBtnStop.Enabled = false;
                    sIPAccountToolStripMenuItem.Enabled = false;
                    extensionsToolStripMenuItem.Enabled = false;
                    aCDHuntGroupsToolStripMenuItem.Enabled = false;
                    parkingSlotToolStripMenuItem.Enabled = false;
                    ringGroupsToolStripMenuItem.Enabled = false;
                    iVRMenusToolStripMenuItem.Enabled = false;
                    conferenceRoomsToolStripMenuItem.Enabled = false;
                    dialPlanToolStripMenuItem.Enabled = false;
                    monitorGroupsToolStripMenuItem.Enabled = false;
                    pickupGroupsToolStripMenuItem.Enabled = false;
                    securityToolStripMenuItem.Enabled = false;
                    tasksToolStripMenuItem.Enabled = false;
                    addTasksToolStripMenuItem.Enabled = false;
                    callTimeLimitRulesToolStripMenuItem.Enabled = false;
                    callBlackListToolStripMenuItem.Enabled = false;
                    pagingToolStripMenuItem.Enabled = false;
                    callBackRulesToolStripMenuItem.Enabled = false;
                    callDetailRecordCDRToolStripMenuItem.Enabled = false;
                    userPermissionToolStripMenuItem.Enabled = false;
                    specialNumberToolStripMenuItem.Enabled = false;
                    networksToolStripMenuItem.Enabled = false;
                    systemOptionsToolStripMenuItem.Enabled = false;
                    foldersToolStripMenuItem1.Enabled = false;
                    proxySitesToolStripMenuItem1.Enabled = false;
                    loadBalanceToolStripMenuItem.Enabled = false;
                    databaseConnectionToolStripMenuItem.Enabled = false;
                    registerToolStripMenuItem.Enabled = false;
                    clearLogsToolStripMenuItem.Enabled = false;
                }
                else if (CurrentUser.permit == 2) //(Report)
                {
                    // Report viever
                    startPBXToolStripMenuItem.Enabled = false;
                    // Role 2 loses the same items as role 1, plus the four Search entries below.
                    stopPBXToolStripMenuItem.Enabled = false;
                    restartPBXToolStripMenuItem.Enabled = false;
                    toolStripBtnPlay.Enabled = false;
                    toolStripBtnStop.Enabled = false;
                    sIPAccountToolStripMenuItem.Enabled = false;
                    extensionsToolStripMenuItem.Enabled = false;
                    aCDHuntGroupsToolStripMenuItem.Enabled = false;
                    parkingSlotToolStripMenuItem.Enabled = false;
                    ringGroupsToolStripMenuItem.Enabled = false;
                    iVRMenusToolStripMenuItem.Enabled = false;
                    conferenceRoomsToolStripMenuItem.Enabled = false;
                    dialPlanToolStripMenuItem.Enabled = false;
                    monitorGroupsToolStripMenuItem.Enabled = false;
                    pickupGroupsToolStripMenuItem.Enabled = false;
                    securityToolStripMenuItem.Enabled = false;
                    tasksToolStripMenuItem.Enabled = false;
                    addTasksToolStripMenuItem.Enabled = false;
                    callTimeLimitRulesToolStripMenuItem.Enabled = false;
                    callBlackListToolStripMenuItem.Enabled = false;
                    pagingToolStripMenuItem.Enabled = false;
                    callBackRulesToolStripMenuItem.Enabled = false;
                    callDetailRecordCDRToolStripMenuItem.Enabled = false;
                    userPermissionToolStripMenuItem.Enabled = false;
                    specialNumberToolStripMenuItem.Enabled = false;
                    networksToolStripMenuItem.Enabled = false;
                    systemOptionsToolStripMenuItem.Enabled = false;
                    foldersToolStripMenuItem1.Enabled = false;
                    proxySitesToolStripMenuItem1.Enabled = false;
                    loadBalanceToolStripMenuItem.Enabled = false;
                    databaseConnectionToolStripMenuItem.Enabled = false;
                    registerToolStripMenuItem.Enabled = false;
                    clearLogsToolStripMenuItem.Enabled = false;

                    pBXCallsToolStripMenuItem.Enabled = false;
                    extensionCallsToolStripMenuItem.Enabled = false;
                    aCDCallsToolStripMenuItem.Enabled = false;
                    agentLoginAndLogoutToolStripMenuItem.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Runs once when the form loads: configuration and database, then the optional login loop,
        /// then channel objects, timer, icons, menu state from the service status, and finally the
        /// first tree build.
        /// </summary>
        private void PBXMainForm_Load(object sender, System.EventArgs e)
        {
            // return if config loading is not successful
            if (LoadConfig() != 1)
            {
                // Any load result other than 1 ends here, before the login prompt, channel list or
                // timer are set up.
                Close();
                return;
            }

            // The prompt appears only when login is switched on and at least one account exists.
            // Otherwise CurrentUser stays null and everything is allowed.
            if (UserPermitEnabled == 1 && Users.Count > 0)
            {
                // Keeps asking until a name and password match. Cancelling the dialog closes the
                // form instead.
                do
                {
                    CurrentUser = null;
                    UserLogIn fUserLogIn;
                    fUserLogIn = new UserLogIn();
                    if (fUserLogIn.ShowDialog() == DialogResult.OK)
                    {
                        for (int i = 0; i < Users.Count; i++)
                        {
                            // Both strings must match exactly, with case. With duplicate names the
                            // first account in registry order wins.
                            if (Users[i].userName == fUserLogIn.userName &&
                                Users[i].passWord == fUserLogIn.passWord)
                            {
                                CurrentUser = Users[i];
                                break;
                            }
                        }
                    }
                    else
                    {
                        Close();
                        return;
                    }

                    if (CurrentUser == null)
                    {
                        MessageBox.Show("Wrong username or password", "Error");
                    }
                }
                while (CurrentUser == null);
            }

            // One SIPPBXChan per configured channel, indexed 0..ChanNum-1. The Channels tree
            // nodes, RefreshGrid and the Reset buttons all use these positions as indexes.
            pbx.chan_list = new SIPPBXChan[pbx.ChanNum];
            for (int i = 0; i < pbx.ChanNum; i++)
            {
                pbx.chan_list[i] = new SIPPBXChan(i);
            }

            // A WinForms timer raises Tick on the UI thread, so the first tick cannot run until
            // this handler returns and the icons below are loaded. After that it fires about every
            // 2000 ms, as set in InitializeComponent.
            timer1.Enabled = true;
            // Columns size to fit all their cells, and rows size to the cells currently shown,
            // each time the grid is filled.
            dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;

            Stream mstr;
            Assembly asm;
            // Icons come from resources embedded in this assembly, found by their full manifest
            // names.
            asm = Assembly.GetExecutingAssembly();
            mstr = null;

            // A null stream means the resource is missing. The bitmap then stays null and is not
            // an error.
            mstr = asm.GetManifestResourceStream("SIPPBXGUI.Resources.user offline.png");
            if (mstr != null)
            {
                bmpUserOffline = new Bitmap(mstr);
                mstr.Close();
            }

            mstr = null;
            mstr = asm.GetManifestResourceStream("SIPPBXGUI.Resources.user reg.png");
            if (mstr != null)
            {
                bmpUserIdle = new Bitmap(mstr);
                mstr.Close();
            }

            mstr = null;
            mstr = asm.GetManifestResourceStream("SIPPBXGUI.Resources.user chat.png");
            if (mstr != null)
            {
                bmpUserInCall = new Bitmap(mstr);
                mstr.Close();
            }

            mstr = null;
            mstr = asm.GetManifestResourceStream("SIPPBXGUI.Resources.channel gray.png");
            if (mstr != null)
            {
                bmpChanIdle = new Bitmap(mstr);
                mstr.Close();
            }

            mstr = null;
            mstr = asm.GetManifestResourceStream("SIPPBXGUI.Resources.channel orange.png");
            if (mstr != null)
            {
                bmpChanFlashing = new Bitmap(mstr);
                mstr.Close();
            }

            mstr = null;
            mstr = asm.GetManifestResourceStream("SIPPBXGUI.Resources.channel green.png");
            if (mstr != null)
            {
                bmpChanInCall = new Bitmap(mstr);
                mstr.Close();
            }

            mstr = null;

            try
            {
                // Only Stopped counts as stopped. Any other status, including pending states,
                // takes the running branch. An exception here, such as the service not being
                // installed, leads to the catch below.
                if (SIPPBXWinUtil.GetWinServiceStatus("SIP PBX v3") == System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    // Stopped: the tree and all configuration editors are disabled, and only the
                    // start actions are enabled.
                    tvMainForm.Enabled = false;
                    serviceRunning = false;
                    startPBXToolStripMenuItem.Enabled = true;
                    stopPBXToolStripMenuItem.Enabled = false;
                    restartPBXToolStripMenuItem.Enabled = false;
                    sIPAccountToolStripMenuItem.Enabled = false;
                    extensionsToolStripMenuItem.Enabled = false;
                    aCDHuntGroupsToolStripMenuItem.Enabled = false;
                    parkingSlotToolStripMenuItem.Enabled = false;
                    ringGroupsToolStripMenuItem.Enabled = false;
                    iVRMenusToolStripMenuItem.Enabled = false;
                    conferenceRoomsToolStripMenuItem.Enabled = false;
                    dialPlanToolStripMenuItem.Enabled = false;
                    monitorGroupsToolStripMenuItem.Enabled = false;
                    pickupGroupsToolStripMenuItem.Enabled = false;
                    securityToolStripMenuItem.Enabled = false;
                    tasksToolStripMenuItem.Enabled = false;
                    addTasksToolStripMenuItem.Enabled = false;
                    callTimeLimitRulesToolStripMenuItem.Enabled = false;
                    callBlackListToolStripMenuItem.Enabled = false;
                    pagingToolStripMenuItem.Enabled = false;
                    callBackRulesToolStripMenuItem.Enabled = false;
                    toolStripBtnPlay.Enabled = true;
                    toolStripBtnStop.Enabled = false;

                    // Role limits are applied after the service-based settings so they take
                    // priority.
                    SetUserPermit();

                    LogoutText("SIP PBX v3 Service is NOT running! Please click Start PBX menu.");
                }
                else
                {
                    // Running: the reverse of the stopped branch. Editors and the stop actions are
                    // enabled, and start is disabled.
                    tvMainForm.Enabled = true;
                    serviceRunning = true;
                    startPBXToolStripMenuItem.Enabled = false;
                    stopPBXToolStripMenuItem.Enabled = true;
                    restartPBXToolStripMenuItem.Enabled = true;
                    sIPAccountToolStripMenuItem.Enabled = true;
                    extensionsToolStripMenuItem.Enabled = true;
                    aCDHuntGroupsToolStripMenuItem.Enabled = true;
                    parkingSlotToolStripMenuItem.Enabled = true;
                    ringGroupsToolStripMenuItem.Enabled = true;
                    iVRMenusToolStripMenuItem.Enabled = true;
                    conferenceRoomsToolStripMenuItem.Enabled = true;
                    dialPlanToolStripMenuItem.Enabled = true;
                    monitorGroupsToolStripMenuItem.Enabled = true;
                    pickupGroupsToolStripMenuItem.Enabled = true;
                    securityToolStripMenuItem.Enabled = true;
                    tasksToolStripMenuItem.Enabled = true;
                    addTasksToolStripMenuItem.Enabled = true;
                    callTimeLimitRulesToolStripMenuItem.Enabled = true;
                    callBlackListToolStripMenuItem.Enabled = true;
                    pagingToolStripMenuItem.Enabled = true;
                    callBackRulesToolStripMenuItem.Enabled = true;
                    toolStripBtnPlay.Enabled = false;
                    toolStripBtnStop.Enabled = true;

                    SetUserPermit();
                }
            }
            catch (Exception ex)
            {
                // The full exception text is appended to the message so the cause is visible
                // before the form closes.
                MessageBox.Show("'SIP PBX v3' is not installed in Windows services. Please make sure the installation process was successful! Closing now.\n" + ex.ToString(), "Error!");
                Close();
            }

            // First build of the tree. Nothing is selected yet, so no category is expanded and the
            // grid stays empty.
            RebuildMainTreeView();
        }

        /// <summary>
        /// Discards and rebuilds every tree node from the current pbx lists. It then re-selects the
        /// category that held the previous selection, so the grid comes back on the same kind of
        /// view.
        /// </summary>
        public void RebuildMainTreeView()
        {
            TreeNode selTn;
            int selType;

            // The selection must be captured before Nodes.Clear, because clearing removes it.
            selTn = tvMainForm.SelectedNode;
            selType = -1;

            if (pbx == null) return;
            //  parent == tn_pbx
            if (selTn != null)
            {
                // An item node maps to its category's position under the root: 0 Extensions, 1 SIP
                // Accounts, 2 Dial Plans, 3 ACD Agents, 4 Hunt Groups, 5 Parking Slots, 6 Ring
                // Groups, 7 IVR Menus, 8 Monitor Groups, 9 Conference Rooms, 10 Channels.
                if (selTn.Parent == tn_extens)
                {
                    selType = 0;
                }
                else if (selTn.Parent == tn_sip_accounts)
                {
                    selType = 1;
                }
                else if (selTn.Parent == tn_dial_plans)
                {
                    selType = 2;
                }
                else if (selTn.Parent == tn_acd_agents)
                {
                    selType = 3;
                }
                else if (selTn.Parent == tn_hunt_groups)
                {
                    selType = 4;
                }
                else if (selTn.Parent == tn_parking_slot)
                {
                    selType = 5;
                }
                else if (selTn.Parent == tn_ring_groups)
                {
                    selType = 6;
                }
                else if (selTn.Parent == tn_ivrs)
                {
                    selType = 7;
                }
                else if (selTn.Parent == tn_monitor_groups)
                {
                    selType = 8;
                }
                else if (selTn.Parent == tn_conferooms)
                {
                    selType = 9;
                }
                else if (selTn.Parent == tn_chans)
                {
                    selType = 10;
                }
                else if (selTn.Parent == tn_pbx)
                {
                    // A selected category node maps directly to its own index. The root node has
                    // no parent, so selecting it leaves selType at -1 and nothing is re-selected.
                    selType = selTn.Index;
                }
            }

            // Keep the order in which the category nodes are added below. RefreshGrid maps
            // tn_pbx child index 0 to 10 onto the grid views, and dataGridView1_CellClick tests
            // Index 3, 4 and 10, so moving or inserting a category shifts all of those.
            tvMainForm.Nodes.Clear();

            // Every tn_* field is replaced here with a new node. References held from before now
            // point at detached nodes.
            tn_pbx = tvMainForm.Nodes.Add("PBX");
            tn_extens = tn_pbx.Nodes.Add("Extensions");
            // The Edit context menu is attached to the category nodes only, not to item nodes, so
            // editToolStripMenuItem_Click only needs to test for categories.
            tn_extens.ContextMenuStrip = contextMenuStrip1;
            // Extension nodes carry the UserName text, and RefreshGrid finds the extension by that
            // text rather than by position.
            for (int i = 0; i < (pbx.sip_exten.Count); i++)
                tn_extens.Nodes.Add(pbx.sip_exten[i].UserName);

            tn_sip_accounts = tn_pbx.Nodes.Add("SIP Accounts");
            tn_sip_accounts.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_acct.Count); i++)
            {
                // An account with an empty UserName is labelled by its DisplayName. RefreshGrid
                // looks accounts up by node position, so the list order here must match
                // pbx.sip_acct.
                if (pbx.sip_acct[i].UserName.Length == 0)
                    tn_sip_accounts.Nodes.Add(pbx.sip_acct[i].DisplayName);
                else
                    tn_sip_accounts.Nodes.Add(pbx.sip_acct[i].UserName);
            }

            tn_dial_plans = tn_pbx.Nodes.Add("Dial Plans");
            tn_dial_plans.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_dialplan.Count); i++)
                tn_dial_plans.Nodes.Add(pbx.sip_dialplan[i].planName);

            tn_acd_agents = tn_pbx.Nodes.Add("ACD Agents");
            tn_acd_agents.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_agents.Count); i++)
            {
                tn_acd_agents.Nodes.Add(pbx.sip_agents[i].Code);
            }

            tn_hunt_groups = tn_pbx.Nodes.Add("Hunt Groups(ACD)");
            tn_hunt_groups.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_huntgroups.Count); i++)
                tn_hunt_groups.Nodes.Add(pbx.sip_huntgroups[i].hgName);

            tn_parking_slot = tn_pbx.Nodes.Add("Parking Slots");
            tn_parking_slot.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_parkingslots.Count); i++)
                tn_parking_slot.Nodes.Add(pbx.sip_parkingslots[i].psName);

            tn_ring_groups = tn_pbx.Nodes.Add("Ring Groups");
            tn_ring_groups.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_ringgroups.Count); i++)
                tn_ring_groups.Nodes.Add(pbx.sip_ringgroups[i].gpName);

            tn_ivrs = tn_pbx.Nodes.Add("IVR Menus");
            tn_ivrs.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_ivrs.Count); i++)
                tn_ivrs.Nodes.Add(pbx.sip_ivrs[i].name);

            tn_monitor_groups = tn_pbx.Nodes.Add("Monitor Groups");
            tn_monitor_groups.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_monitorgroups.Count); i++)
                tn_monitor_groups.Nodes.Add(pbx.sip_monitorgroups[i].mgName);

            tn_conferooms = tn_pbx.Nodes.Add("Conference Rooms");
            tn_conferooms.ContextMenuStrip = contextMenuStrip1;
            for (int i = 0; i < (pbx.sip_conferooms.Count); i++)
                tn_conferooms.Nodes.Add(pbx.sip_conferooms[i].conf_name);

            // Channel nodes are labelled 0..ChanNum-1. This category gets no context menu, so Edit
            // is not offered for it.
            tn_chans = tn_pbx.Nodes.Add("Channels");
            for (int i = 0; i < pbx.ChanNum; i++)
            {
                tn_chans.Nodes.Add(i.ToString());
            }

            // Clearing the grid forces the next fill to start from no rows and no columns.
            dataGridView1.Rows.Clear();
            dataGridView1.Columns.Clear();

            // set expansion
            if (selType != -1)
            {
                // Setting SelectedNode raises AfterSelect. Because the new node differs from
                // tn_curSel, RefreshGrid rebuilds the grid's columns for that category.
                tn_pbx.Expand();
                if (!(tn_pbx.Nodes[selType].IsExpanded))
                {
                    tn_pbx.Nodes[selType].Expand();
                }

                tvMainForm.SelectedNode = tn_pbx.Nodes[selType];
            }


            // For one specific SelfBrand value the form icon is replaced by a branded icon from
            // the project resources.
            if (SelfBrand == "lanvaBex IP PBX")
            {
                this.Icon = SIPPBXGUI.Properties.Resources.lanvaBexPBX1;
            }
        }

        /// <summary>
        /// Disables the tree as the form starts to close.
        /// </summary>
        void PBXMainForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            tvMainForm.Enabled = false;
            try
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }


        /// <summary>
        /// Runs every timer interval on the UI thread: refreshes the grid, reacts to service start
        /// or stop by resetting menus, then appends new database log lines. An exception from the
        /// service check skips the log fetch for that tick.
        /// </summary>
        void timer1_Tick(object sender, System.EventArgs e)
        {
            try
            {
                // Refreshes the current selection on every tick, including while a modal editor is
                // open, because ShowDialog keeps pumping messages.
                RefreshGrid();

                if (SIPPBXWinUtil.GetWinServiceStatus("SIP PBX v3") == System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    // Acts only on the change from running to stopped. The serviceRunning flag
                    // keeps later ticks from resetting the menus again.
                    if (serviceRunning)
                    {
                        tvMainForm.Enabled = false;
                        serviceRunning = false;
                        startPBXToolStripMenuItem.Enabled = true;
                        stopPBXToolStripMenuItem.Enabled = false;
                        restartPBXToolStripMenuItem.Enabled = false;
                        sIPAccountToolStripMenuItem.Enabled = false;
                        extensionsToolStripMenuItem.Enabled = false;
                        aCDHuntGroupsToolStripMenuItem.Enabled = false;
                        parkingSlotToolStripMenuItem.Enabled = false;
                        ringGroupsToolStripMenuItem.Enabled = false;
                        iVRMenusToolStripMenuItem.Enabled = false;
                        conferenceRoomsToolStripMenuItem.Enabled = false;
                        dialPlanToolStripMenuItem.Enabled = false;
                        monitorGroupsToolStripMenuItem.Enabled = false;
                        pickupGroupsToolStripMenuItem.Enabled = false;
                        securityToolStripMenuItem.Enabled = false;
                        tasksToolStripMenuItem.Enabled = false;
                        addTasksToolStripMenuItem.Enabled = false;
                        callTimeLimitRulesToolStripMenuItem.Enabled = false;
                        callBlackListToolStripMenuItem.Enabled = false;
                        pagingToolStripMenuItem.Enabled = false;
                        callBackRulesToolStripMenuItem.Enabled = false;
                        toolStripBtnPlay.Enabled = true;
                        toolStripBtnStop.Enabled = false;

                        // Role limits are reapplied after the stopped-state menu settings, as in
                        // PBXMainForm_Load.
                        SetUserPermit();
                    }
                }
                else if (SIPPBXWinUtil.GetWinServiceStatus("SIP PBX v3") == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    if (!serviceRunning)
                    {
                        tvMainForm.Enabled = true;
                        serviceRunning = true;
                        startPBXToolStripMenuItem.Enabled = false;
                        stopPBXToolStripMenuItem.Enabled = true;
                        restartPBXToolStripMenuItem.Enabled = true;
                        sIPAccountToolStripMenuItem.Enabled = true;
                        extensionsToolStripMenuItem.Enabled = true;
                        aCDHuntGroupsToolStripMenuItem.Enabled = true;
                        parkingSlotToolStripMenuItem.Enabled = true;
                        ringGroupsToolStripMenuItem.Enabled = true;
                        iVRMenusToolStripMenuItem.Enabled = true;
                        conferenceRoomsToolStripMenuItem.Enabled = true;
                        dialPlanToolStripMenuItem.Enabled = true;
                        monitorGroupsToolStripMenuItem.Enabled = true;
                        pickupGroupsToolStripMenuItem.Enabled = true;
                        securityToolStripMenuItem.Enabled = true;
                        tasksToolStripMenuItem.Enabled = true;
                        addTasksToolStripMenuItem.Enabled = true;
                        callTimeLimitRulesToolStripMenuItem.Enabled = true;
                        callBlackListToolStripMenuItem.Enabled = true;
                        pagingToolStripMenuItem.Enabled = true;
                        callBackRulesToolStripMenuItem.Enabled = true;
                        toolStripBtnPlay.Enabled = false;
                        toolStripBtnStop.Enabled = true;

                        SetUserPermit();

                        // When the service comes up the tree is rebuilt from pbx and the version
                        // is re-read from the database.
                        RebuildMainTreeView();

                        GetPBXVersionFromDB();
                    }
                }

                // get log
                try
                {
                    List<string> newLogs;

                    newLogs = new List<string>();
                    long resLogID;
                    
                    // Asks for log entries after logID within the window starting at logTimeSince.
                    // It fills newLogs and returns the position to continue from.
                    resLogID = SIPPBXDBUtil.LoadDBLog(newLogs, logID, logTimeSince, pbx.db_set, log);
                    if (newLogs.Count > 0)
                    {
                        for (int i = 0; i < newLogs.Count; i++)
                        {
                            LogoutTextNoTimeStamp(newLogs[i]);
                        }
                        // logID moves only when lines were returned, so an empty poll asks again
                        // from the same point next tick.
                        logID = resLogID;
                    }
                }
                catch (Exception logEx)
                {
                    if (log != null)
                    {
                        log.LogoutText(logEx.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Closing the form raises FormClosing and ends the application's main window.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the extension editor modally on the shared pbx, then rebuilds the tree so added,
        /// renamed or removed extensions appear.
        /// </summary>
        private void extensionsToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            ExtenEdit eEdit;
            eEdit = new ExtenEdit();
            eEdit.pbx = pbx;
            eEdit.main_form = this;
            eEdit.ShowDialog();
            RebuildMainTreeView();
        }

        /// <summary>
        /// Same pattern for SIP accounts. The rebuild also keeps node positions in line with
        /// pbx.sip_acct for RefreshGrid's index lookups.
        /// </summary>
        private void sIPAccountToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            SIPAccEdit sEdit;

            sEdit = new SIPAccEdit();
            sEdit.pbx = pbx;
            sEdit.main_form = this;
            sEdit.ShowDialog();
            RebuildMainTreeView();
        }
        /// <summary>
        /// Every selection change redraws the grid at once instead of waiting for the next timer
        /// tick.
        /// </summary>
        void tvMainForm_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            RefreshGrid();
        }

        /// <summary>
        /// Chooses the grid view for the selected node. An item node gives a single-row view of
        /// that item, and a category node gives a view of all its items. Column layouts are rebuilt
        /// only when the selection differs from the previous call.
        /// </summary>
        public void RefreshGrid()
        {
            bool bRedef;
            TreeNode selectedNode;

            bRedef = false;
            
            selectedNode = tvMainForm.SelectedNode;
            // Compares node references. After RebuildMainTreeView the nodes are new objects, so
            // even the same category counts as a change.
            if (tn_curSel != selectedNode) bRedef = true;
            // Stored before the null checks, so a later return to a real node is also seen as a
            // change.
            tn_curSel = selectedNode;

            if (selectedNode == null) return;
            if (pbx == null) return;
            try
            {
                if (selectedNode.Parent == tn_extens)
                {
                    // Extensions are matched by the node text (UserName). The other categories are
                    // matched by node position in the list.
                    ShowExtensionInGrid(pbx.getExtensionByName(selectedNode.Text), bRedef);
                }
                else if (selectedNode.Parent == tn_sip_accounts)
                {
                    // Relies on tree children having been added in list order. A tree built before
                    // an edit that reordered pbx.sip_acct would pick the wrong account or throw,
                    // and the catch below would log it.
                    ShowSIPAcctInGrid(pbx.sip_acct[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_dial_plans)
                {
                    ShowDialPlanInGrid(pbx.sip_dialplan[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_hunt_groups)
                {
                    ShowHuntGroupInGrid(pbx.sip_huntgroups[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_chans)
                {
                    // Channel node index i selects pbx.chan_list[i], created in PBXMainForm_Load.
                    ShowChansInGrid(pbx.chan_list[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_parking_slot)
                {
                    ShowParkingSlotInGrid(pbx.sip_parkingslots[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_ring_groups)
                {
                    ShowRingGroupInGrid(pbx.sip_ringgroups[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_ivrs)
                {
                    ShowIVRMenusInGrid(pbx.sip_ivrs[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_monitor_groups)
                {
                    ShowMonitorGroupInGrid(pbx.sip_monitorgroups[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_acd_agents)
                {
                    ShowACDAgentInGrid(pbx.sip_agents[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_conferooms)
                {
                    ShowConferoomInGrid(pbx.sip_conferooms[selectedNode.Index], bRedef);
                }
                else if (selectedNode.Parent == tn_pbx)
                {
                    // Passing null asks each Show method for all items of that category. The case
                    // numbers are the category positions built in RebuildMainTreeView.
                    switch (selectedNode.Index)
                    {
                        case 0://tn_extens
                            ShowExtensionInGrid(null, bRedef);
                            break;
                        case 1://tn_sip_accounts
                            ShowSIPAcctInGrid(null, bRedef);
                            break;
                        case 2://tn_dial_plans
                            ShowDialPlanInGrid(null, bRedef);
                            break;
                        case 3://tn_acd_agents
                            ShowACDAgentInGrid(null, bRedef);
                            break;
                        case 4://tn_hunt_groups
                            ShowHuntGroupInGrid(null, bRedef);
                            break;
                        case 5://tn_parking_slot
                            ShowParkingSlotInGrid(null, bRedef);
                            break;
                        case 6://tn_ring_groups
                            ShowRingGroupInGrid(null, bRedef);
                            break;
                        case 7://tn_ivrs
                            ShowIVRMenusInGrid(null, bRedef);
                            break;
                        case 8://tn_monitor_groups
                            ShowMonitorGroupInGrid(null, bRedef);
                            break;
                        case 9://tn_conferooms
                            ShowConferoomInGrid(null, bRedef);
                            break;
                        case 10://tn_chans
                            ShowChansInGrid(null, bRedef);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Fills the grid from status_conferenceroom: one row for rm, or every row (up to the
        /// number of configured rooms) when rm is null. Columns are rebuilt only when
        /// bRefreshColumn is true.
        /// </summary>
        private void ShowConferoomInGrid(SIPConferRoom rm, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.ColumnCount = 2;
                dataGridView1.Columns[0].HeaderText = "Name";
                dataGridView1.Columns[1].HeaderText = "Channels in";
            }

            // Row budget: 1 for a single room, the configured count for all rooms, and 0 when no
            // rooms are configured, in which case the grid is emptied and no query runs.
            if (pbx.sip_conferooms.Count > 0)
            {
                if (rm != null)
                    numRows = 1;
                else
                    numRows = pbx.sip_conferooms.Count;
            }
            else
            {
                numRows = 0;
            }

            // RowCount changes only when needed, so existing rows, and the user's place in them,
            // survive an unchanged refresh.
            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;

            if (numRows == 0) return;

            string sql;

            sql = "SELECT * FROM status_conferenceroom";
            if (rm != null)
            {
                // The room name goes into a quoted SQL literal after SqlEscape doubles any single
                // quotes.
                sql += " WHERE Name = '" + SqlEscape(rm.conf_name) + "'";
            }

            try
            {
                DbDataReader sqldr;

                // Query rows are written to grid rows in the order returned, starting at row 0.
                sqldr = pbx.db_set.ExcuteQuerySQL(sql, null);

                try
                {
                    while (sqldr.Read())
                    {
                        // Stops reading once the row budget is used, so extra status rows never
                        // index past RowCount.
                        if (i < numRows)
                        {
                            dataGridView1.Rows[i].Cells[0].Value = sqldr.GetString(0);
                            dataGridView1.Rows[i].Cells[1].Value = sqldr.GetString(1);

                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogoutText(ex.ToString());
                    }
                }
                // Runs whether or not reading threw, because the inner catch handles read errors
                // before this line.
                sqldr.Close();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }

            // Shrinks the grid to the rows actually filled. For example, with 4 rooms configured
            // but 2 status rows, RowCount goes from 4 to 2. A single room with no status row
            // leaves 0 rows.
            if (i != numRows)
            {// adjust rows
                dataGridView1.RowCount = i;
            }
        }

        /// <summary>
        /// Updates agents in pbx.sip_agents from status_agent: which extension each agent sits at
        /// and its login time. Pass null to process every status row, or an agent to process only
        /// that code.
        /// </summary>
        public void RefreshACDAgentStatus(SIPPBXAgent agent)
        {
            string sql;
            sql = "SELECT * FROM status_agent";
            if (agent != null)
            {
                sql = sql + " WHERE AgentCode = '" + SqlEscape(agent.Code) + "'";
            }

            try
            {
                DbDataReader sqldr;

                sqldr = pbx.db_set.ExcuteQuerySQL(sql, null);
                try
                {
                    while (sqldr.Read())
                    {
                        // The agent parameter is reused as the loop variable. The WHERE filter has
                        // already been built, so this does not change the query.
                        agent = pbx.getAgentByCode(sqldr.GetString(0));
                        if (agent != null)
                        {
                            string status;
                            status = sqldr.GetString(2);

                            // Exact, case-sensitive match. An offline agent is detached from its
                            // extension, and its login time is left untouched.
                            if (status.Equals("Offline"))
                            {/* Offline */
                                agent.AtExten = null;
                            }
                            else if (status.StartsWith("Incall;"))
                            {
                                string[] ss;
                                // Drops the 7-character "Incall;" prefix and takes the first
                                // ';'-separated field without its first four characters. For a
                                // rest of "abcd101;x" the extension looked up is "101". A first
                                // field shorter than four characters throws, and the catch below
                                // then ends the whole read.
                                ss = status.Substring(7).Split(';');
                                if (ss.Length > 0)
                                    agent.AtExten = pbx.getExtensionByName(ss[0].Substring(4).Trim());

                                // Reader column 3 must hold a datetime. A non-date value throws
                                // and stops processing of the remaining rows.
                                agent.LogInTime = sqldr.GetDateTime(3);
                            }
                            else if (status.StartsWith("Idle;"))
                            {
                                string[] ss;
                                // Same parsing after the 5-character "Idle;" prefix. Statuses
                                // matching none of the three forms leave the agent unchanged.
                                ss = status.Substring(5).Split(';');
                                if (ss.Length > 0)
                                    agent.AtExten = pbx.getExtensionByName(ss[0].Substring(4).Trim());

                                agent.LogInTime = sqldr.GetDateTime(3);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogoutText(ex.ToString());
                    }
                }
                sqldr.Close();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Shows agents from status_agent with name, code, status icon, status text, login time and
        /// a Login/Logout button. Rows are filled in query order, up to the number of configured
        /// agents.
        /// </summary>
        private void ShowACDAgentInGrid(SIPPBXAgent agent, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                // Column 2 is an image column for the status icon, and column 5 is a button
                // column. Because it is last, CellClick treats it as the action column.
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewImageColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewButtonColumn());

                dataGridView1.Columns[0].HeaderText = "Name";
                dataGridView1.Columns[1].HeaderText = "Code";
                dataGridView1.Columns[2].HeaderText = "";
                dataGridView1.Columns[3].HeaderText = "Status";

                dataGridView1.Columns[4].HeaderText = "LoginTime";
                dataGridView1.Columns[5].HeaderText = "Action";
            }

            if (pbx.sip_agents.Count > 0)
            {
                if (agent != null)
                    numRows = 1;
                else
                    numRows = pbx.sip_agents.Count;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;
           
            if (numRows == 0) return;

            string sql;
            
            sql = "SELECT * FROM status_agent";
            if (agent != null)
            {
                sql = sql + " WHERE AgentCode = '" + SqlEscape(agent.Code) + "'";
            }

            try
            {
                DbDataReader sqldr;

                sqldr = pbx.db_set.ExcuteQuerySQL(sql, null);

                try
                {
                    while (sqldr.Read())
                    {
                        if (i < numRows)
                        {
                            // Reader column 1 (name) goes to cell 0 and reader column 0 (code) to
                            // cell 1, the reverse of their order in the table.
                            dataGridView1.Rows[i].Cells[0].Value = sqldr.GetString(1);
                            dataGridView1.Rows[i].Cells[1].Value = sqldr.GetString(0);

                            string status;
                            status = sqldr.GetString(2);
                            // An ordinal, case-sensitive comparison: only "Offline" exactly gives
                            // the offline layout with "N/A" and a Login button.
                            if (string.Compare(status, "Offline") == 0)
                            {
                                dataGridView1.Rows[i].Cells[3].Value = status;
                                dataGridView1.Rows[i].Cells[2].Value = bmpUserOffline;
                                dataGridView1.Rows[i].Cells[4].Value = "N/A";
                                // The button text is what CellClick tests: "Login" opens the
                                // extension picker, and anything else sends a logout.
                                dataGridView1.Rows[i].Cells[5].Value = "Login";
                            }
                            else
                            {
                                if (status.StartsWith("Incall;"))
                                {
                                    // Shows the text after the 7-character "Incall;" prefix, with
                                    // the in-call icon.
                                    dataGridView1.Rows[i].Cells[3].Value = status.Substring(7);
                                    dataGridView1.Rows[i].Cells[2].Value = bmpUserInCall;
                                    dataGridView1.Rows[i].Cells[4].Value = sqldr.GetDateTime(3).ToString("yyyy-MM-dd HH:mm:ss");
                                    dataGridView1.Rows[i].Cells[5].Value = "Logout";
                                }
                                else
                                {
                                    // Any other status is treated as an "Idle;" status, and its
                                    // first 5 characters are removed. A status shorter than 5
                                    // characters throws, and the catch stops filling.
                                    dataGridView1.Rows[i].Cells[3].Value = status.Substring(5);
                                    dataGridView1.Rows[i].Cells[2].Value = bmpUserIdle;
                                    dataGridView1.Rows[i].Cells[4].Value = sqldr.GetDateTime(3).ToString("yyyy-MM-dd HH:mm:ss");
                                    dataGridView1.Rows[i].Cells[5].Value = "Logout";
                                }
                            }
                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogoutText(ex.ToString());
                    }
                }

                sqldr.Close();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }

            if (i != numRows)
            {// adjust rows
                dataGridView1.RowCount = i;
            }
        }

        /// <summary>
        /// Shows monitor groups from the in-memory pbx list rather than the database: name, number,
        /// and the member extensions or "All".
        /// </summary>
        private void ShowMonitorGroupInGrid(SIPPBXMonitorGroup mg, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.ColumnCount = 3;
                dataGridView1.Columns[0].HeaderText = "Name";
                dataGridView1.Columns[1].HeaderText = "Number";
                dataGridView1.Columns[2].HeaderText = "Extensions";
            }

            if (pbx.sip_monitorgroups.Count > 0)
            {
                // Contains(null) is false, so a null mg gives every group. A non-null mg that is
                // in the list gives one row.
                if (pbx.sip_monitorgroups.Contains(mg))
                    numRows = 1;
                else
                    numRows = pbx.sip_monitorgroups.Count;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;
            // Walks the list and skips non-matching groups when one group is asked for. i counts
            // only the rows written.
            for (int j = 0; j < (pbx.sip_monitorgroups.Count); j++)
            {
                if (mg != null)
                {
                    if (pbx.sip_monitorgroups[j] != mg)
                        continue;
                }

                dataGridView1.Rows[i].Cells[0].Value = pbx.sip_monitorgroups[j].mgName;
                dataGridView1.Rows[i].Cells[1].Value = pbx.sip_monitorgroups[j].mgNumber;

                // ex list
                if (pbx.sip_monitorgroups[j].mgAllExtens)
                {
                    dataGridView1.Rows[i].Cells[2].Value = "All";
                }
                else
                {
                    string exList;
                    exList = "";
                    for (int k = 0; k < pbx.sip_monitorgroups[j].mgExtenList.Count; k++)
                    {
                        // Each extension is followed by ';', so "101", "102" are shown as
                        // "101;102;" with a trailing separator.
                        exList = exList + pbx.sip_monitorgroups[j].mgExtenList[k] + ";";
                    }
                    dataGridView1.Rows[i].Cells[2].Value = exList;
                }

                i++;
            }                       
        }

        /// <summary>
        /// Shows IVR menus from the in-memory list: name, sound file, and the accepted DTMF
        /// entries.
        /// </summary>
        private void ShowIVRMenusInGrid(SIPPBXIVR ivr, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.ColumnCount = 3;
                dataGridView1.Columns[0].HeaderText = "Name";
                dataGridView1.Columns[1].HeaderText = "Sound File";
                dataGridView1.Columns[2].HeaderText = "DTMF Accept";
            }

            // As with the other in-memory views, a null ivr (not contained in the list) selects
            // all menus.
            if (pbx.sip_ivrs.Count > 0)
            {
                if (pbx.sip_ivrs.Contains(ivr))
                    numRows = 1;
                else
                    numRows = pbx.sip_ivrs.Count;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;
            for (int j = 0; j < (pbx.sip_ivrs.Count); j++)
            {
                if (ivr != null)
                {
                    if (pbx.sip_ivrs[j] != ivr)
                        continue;
                }

                dataGridView1.Rows[i].Cells[0].Value = pbx.sip_ivrs[j].name;
                dataGridView1.Rows[i].Cells[1].Value = pbx.sip_ivrs[j].sound_file;

                string dtmfStr;
                dtmfStr = "";
                // A null dtmfs list shows an empty DTMF cell instead of throwing.
                if (pbx.sip_ivrs[j].dtmfs != null)
                {
                    for (int k = 0; k < pbx.sip_ivrs[j].dtmfs.Count; k++)
                    {
                        // Joined with commas and no trailing separator: entries "1", "2", "#" give
                        // "1,2,#".
                        dtmfStr += pbx.sip_ivrs[j].dtmfs[k].DTMFStr;
                        if (k != pbx.sip_ivrs[j].dtmfs.Count - 1)
                            dtmfStr += ",";
                    }
                }

                dataGridView1.Rows[i].Cells[2].Value = dtmfStr;

                i++;
            }
        }


        /// <summary>
        /// Shows ring groups from the in-memory list: name, ring type and the destination
        /// addresses.
        /// </summary>
        private void ShowRingGroupInGrid(SIPPBXRingGroup rg, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.ColumnCount = 3;
                dataGridView1.Columns[0].HeaderText = "Name";
                dataGridView1.Columns[1].HeaderText = "Type";
                dataGridView1.Columns[2].HeaderText = "Destinations";             
            }

            if (pbx.sip_ringgroups.Count > 0)
            {
                if (pbx.sip_ringgroups.Contains(rg))
                    numRows = 1;
                else
                    numRows = pbx.sip_ringgroups.Count;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;
            for (int j = 0; j < (pbx.sip_ringgroups.Count); j++)
            {
                if (rg != null)
                {
                    if (pbx.sip_ringgroups[j] != rg)
                        continue;
                }

                dataGridView1.Rows[i].Cells[0].Value = pbx.sip_ringgroups[j].gpName;
                // Only RING_GROUP_HUNT_ALL is shown as "Ring All". Every other ringType value is
                // shown as "Ring by order".
                if(pbx.sip_ringgroups[j].ringType == (int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL)
                    dataGridView1.Rows[i].Cells[1].Value = "Ring All";
                else
                    dataGridView1.Rows[i].Cells[1].Value = "Ring by order";

                // Destinations
                string dests;
                dests = "";
                for (int k = 0; k < pbx.sip_ringgroups[j].destList.Count; k++)
                {
                    // Destinations are joined with a trailing ';' after each one, like the
                    // monitor-group extension list.
                    dests = dests + pbx.sip_ringgroups[j].destList[k].DestAddr + ";";
                }
                dataGridView1.Rows[i].Cells[2].Value = dests;

                i++;
            }
        }

        /// <summary>
        /// Shows parking slots from status_parkingslot: name, number and parked call, with the same
        /// row-budget and trimming rules as the conference-room view.
        /// </summary>
        private void ShowParkingSlotInGrid(SIPPBXParkingSlot ps, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.ColumnCount = 3;
                dataGridView1.Columns[0].HeaderText = "Name";
                dataGridView1.Columns[1].HeaderText = "Number";
                dataGridView1.Columns[2].HeaderText = "Parked Call";
            }

            if (pbx.sip_parkingslots.Count > 0)
            {
                if (ps != null)
                    numRows = 1;
                else
                    numRows = pbx.sip_parkingslots.Count;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;

            if (numRows == 0) return;

            string sql;

            sql = "SELECT * FROM status_parkingslot";
            if (ps != null)
            {
                // The slot name is matched through an escaped quoted literal, as in the other
                // status queries.
                sql = sql + " WHERE Name = '" + SqlEscape(ps.psName) + "'";
            }

            try
            {
                DbDataReader sqldr;

                sqldr = pbx.db_set.ExcuteQuerySQL(sql, null);

                try
                {
                    while (sqldr.Read())
                    {
                        if (i < numRows)
                        {
                            dataGridView1.Rows[i].Cells[0].Value = sqldr.GetString(0);
                            dataGridView1.Rows[i].Cells[1].Value = sqldr.GetString(1);
                            dataGridView1.Rows[i].Cells[2].Value = sqldr.GetString(2);
                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogoutText(ex.ToString());
                    }
                }
                sqldr.Close();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }

            if (i != numRows)
            {// adjust rows
                dataGridView1.RowCount = i;
            }
        }

        /// <summary>
        /// Shows channels from status_channel with an icon, status, caller and callee fields, start
        /// time, extension and a Reset button. Rows are written in query order.
        /// </summary>
        private void ShowChansInGrid(SIPPBXChan chan, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());                
                dataGridView1.Columns.Add(new DataGridViewImageColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewButtonColumn());

                dataGridView1.Columns[0].HeaderText = "Channel";
                dataGridView1.Columns[1].HeaderText = "";
                dataGridView1.Columns[2].HeaderText = "Status";
                dataGridView1.Columns[3].HeaderText = "Caller";
                dataGridView1.Columns[4].HeaderText = "Callee";
                dataGridView1.Columns[5].HeaderText = "Start Time";
                dataGridView1.Columns[6].HeaderText = "Extension";
                dataGridView1.Columns[7].HeaderText = "Action";
            }

            // One row for a single channel, ChanNum rows for all of them, or none if no channels
            // are configured.
            if (pbx.ChanNum > 0)
            {
                if (chan != null)
                    numRows = 1;
                else
                    numRows = pbx.ChanNum;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;

            if (numRows == 0) return;

            string sql;
            
            sql = "SELECT * FROM status_channel";
            if (chan != null)
            {
                // Filtering is by the channel's numeric index, so no quoting is needed.
                sql = sql + " WHERE ChanID = " + chan.index.ToString();
            }
            else
            {
                // Sorting by ChanID makes grid row i match chan_list[i] when every channel has a
                // status row. CellClick's Reset relies on that order.
                sql += " ORDER BY ChanID ASC";
            }

            try
            {
                DbDataReader sqldr;

                sqldr = pbx.db_set.ExcuteQuerySQL(sql, null);

                try
                {
                    while (sqldr.Read())
                    {//ChanID int, Status char(15), CallerName char(64), CallerNum char(64), TimeLastChange DateTime, Extension char(64)
                        if (i < numRows)
                        {
                            int chanID;
                            string status;

                            chanID = sqldr.GetInt32(0);

                            dataGridView1.Rows[i].Cells[0].Value = chanID.ToString();
                            status = sqldr.GetString(1);
                            dataGridView1.Rows[i].Cells[2].Value = status;

                            // Case-insensitive status mapping. IDLE gives the gray icon, DIALING,
                            // OFFERED, DISCONNECTING and RESERVED give the orange icon, and
                            // CONNECTED, HOLDING and BE HOLDED give the green icon. IDLE and
                            // RESERVED blank the start time. An unknown status leaves the icon and
                            // start-time cells holding whatever the row had before.
                            if (string.Compare(status, "IDLE", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[1].Value = bmpChanIdle;
                                dataGridView1.Rows[i].Cells[5].Value = "";
                            }
                            else if (string.Compare(status, "DIALING", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[1].Value = bmpChanFlashing;
                                dataGridView1.Rows[i].Cells[5].Value = sqldr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (string.Compare(status, "OFFERED", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[1].Value = bmpChanFlashing;
                                dataGridView1.Rows[i].Cells[5].Value = sqldr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (string.Compare(status, "CONNECTED", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[1].Value = bmpChanInCall;
                                dataGridView1.Rows[i].Cells[5].Value = sqldr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (string.Compare(status, "DISCONNECTING", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[1].Value = bmpChanFlashing;
                                dataGridView1.Rows[i].Cells[5].Value = sqldr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (string.Compare(status, "HOLDING", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[1].Value = bmpChanInCall;
                                dataGridView1.Rows[i].Cells[5].Value = sqldr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (string.Compare(status, "BE HOLDED", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[1].Value = bmpChanInCall;
                                dataGridView1.Rows[i].Cells[5].Value = sqldr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            else if (string.Compare(status, "RESERVED", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[1].Value = bmpChanFlashing;
                                dataGridView1.Rows[i].Cells[5].Value = "";
                            }

                            // Reader columns 2, 3 and 5 go to cells 3, 4 and 6. Cell 5 was set
                            // above from reader column 4.
                            dataGridView1.Rows[i].Cells[3].Value = sqldr.GetString(2);
                            dataGridView1.Rows[i].Cells[4].Value = sqldr.GetString(3);
                            dataGridView1.Rows[i].Cells[6].Value = sqldr.GetString(5);
                            // The button text is fixed. CellClick does not read it for channels.
                            dataGridView1.Rows[i].Cells[7].Value = "Reset";

                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogoutText(ex.ToString());
                    }
                }
                sqldr.Close();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }

            if (i != numRows)
            {// adjust rows
                dataGridView1.RowCount = i;
            }
        }

        /// <summary>
        /// Handles clicks on the action column. For agent views it logs in or out, for channel
        /// views it resets a channel, and for hunt-group views it resets the group. In a
        /// single-item view the item is found from tn_curSel. In an all-items view the clicked row
        /// index is used as the list index.
        /// </summary>
        private void dataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (pbx == null) return;
            if (tn_curSel != null)
            {
                // Only the last column acts. For the agent, channel and hunt-group views that is
                // the button column added by their Show methods.
                if (e.ColumnIndex == dataGridView1.Columns.Count - 1)
                {
                    // Single-agent view: the only data row is row 0, and the agent is the selected
                    // node's position in pbx.sip_agents. Header clicks (row -1) do not match.
                    if (tn_curSel.Parent == tn_acd_agents && e.RowIndex == 0)
                    {
                        // Convert.ToString turns a null cell into an empty string, so an empty
                        // cell takes the logout path.
                        if (string.Compare(Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value), "Login", true) == 0)
                        {
                            SelectExtenForm frm;
                            frm = new SelectExtenForm();
                            frm.pbx = pbx;
                            if (frm.ShowDialog() == DialogResult.OK)
                            {
                                // Login is queued only when the picker returned OK with an
                                // extension. The selected ACD from the picker is passed along.
                                if (frm.sel_ext != null)
                                {
                                    SIPPBXv3.PBXOptCmdProcess.AddSrvCmd_AgentLogin(pbx.sip_agents[tn_curSel.Index], frm.sel_ext, pbx.db_set, log, frm.sel_acd);
                                }
                            }
                        }
                        else
                        {
                            // A null extension and ACD are passed for a logout.
                            SIPPBXv3.PBXOptCmdProcess.AddSrvCmd_AgentLogin(pbx.sip_agents[tn_curSel.Index], null, pbx.db_set, log, null);
                        }
                    }
                    else if (tn_curSel.Parent == tn_pbx && tn_curSel.Index == 3 && e.RowIndex >= 0)
                    {
                        if (string.Compare(Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value), "Login", true) == 0)
                        {
                            SelectExtenForm frm;
                            frm = new SelectExtenForm();
                            frm.pbx = pbx;
                            if (frm.ShowDialog() == DialogResult.OK)
                            {
                                if (frm.sel_ext != null)
                                {
                                    // In the all-agents view, row i is taken to be
                                    // pbx.sip_agents[i]. This holds only while status_agent
                                    // returns its rows in the same order as the list.
                                    SIPPBXv3.PBXOptCmdProcess.AddSrvCmd_AgentLogin(pbx.sip_agents[e.RowIndex], frm.sel_ext, pbx.db_set, log, frm.sel_acd);
                                }
                            }
                        }
                        else
                        {
                            SIPPBXv3.PBXOptCmdProcess.AddSrvCmd_AgentLogin(pbx.sip_agents[e.RowIndex], null, pbx.db_set, log, null);
                        }
                    }
                    else if (tn_curSel.Parent == tn_chans && e.RowIndex == 0)
                    {
                        // Single-channel view: the channel comes from the selected node's index,
                        // not from the grid row.
                        SIPPBXv3.PBXOptCmdProcess.AddSrvCmd_ResetChannel(pbx.chan_list[tn_curSel.Index], pbx.db_set, log);
                    }
                    else if (tn_curSel.Parent == tn_pbx && tn_curSel.Index == 10 && e.RowIndex >=0)
                    {
                        // All-channels view: row i resets chan_list[i], which matches because
                        // ShowChansInGrid orders rows by ChanID.
                        SIPPBXv3.PBXOptCmdProcess.AddSrvCmd_ResetChannel(pbx.chan_list[e.RowIndex], pbx.db_set, log);
                    }
                    else if (tn_curSel.Parent == tn_hunt_groups && e.RowIndex == 0)
                    {
                        // Single hunt-group view: the group is the selected node's position in
                        // pbx.sip_huntgroups.
                        SIPPBXv3.PBXOptCmdProcess.AddSrvCmd_ResetACD(pbx.sip_huntgroups[tn_curSel.Index], pbx.db_set, log);
                    }
                    else if (tn_curSel.Parent == tn_pbx && tn_curSel.Index == 4 && e.RowIndex >= 0)
                    {
                        // All-groups view: row i is taken as pbx.sip_huntgroups[i], so the
                        // status_acd row order must match the list.
                        SIPPBXv3.PBXOptCmdProcess.AddSrvCmd_ResetACD(pbx.sip_huntgroups[e.RowIndex], pbx.db_set, log);
                    }
                }
            }
        }

        /// <summary>
        /// Shows hunt groups from status_acd: name, type, agents, calls and wait time, plus a Reset
        /// button in the last column for CellClick.
        /// </summary>
        private void ShowHuntGroupInGrid(SIPPBXACDHuntGroup hg, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewButtonColumn());
                dataGridView1.Columns[0].HeaderText = "Name";
                dataGridView1.Columns[1].HeaderText = "Type";
                dataGridView1.Columns[2].HeaderText = "Agents";
                dataGridView1.Columns[3].HeaderText = "Calls";
                dataGridView1.Columns[4].HeaderText = "WaitTime";
                dataGridView1.Columns[5].HeaderText = "Action";

            }

            if (pbx.sip_huntgroups.Count > 0)
            {
                if (hg != null)
                    numRows = 1;
                else
                    numRows = pbx.sip_huntgroups.Count;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;

            if (numRows == 0) return;

            string sql;
            // Columns are named in the SELECT, so reader indexes 0..4 follow this list and not the
            // table's layout.
            sql = "SELECT ACD_Name, ACD_Type, Agents, Calls, WaitTime FROM status_acd";
            if (hg != null)
            {
                sql += " WHERE ACD_Name = '" + SqlEscape(hg.hgName) + "'";
            }

            try
            {
                DbDataReader sqldr;

                sqldr = pbx.db_set.ExcuteQuerySQL(sql, null);

                try
                {
                    while (sqldr.Read())
                    {//ACD_Name char(32), ACD_Type char(16), Agents char(16), Calls int, WaitTime char(16)
                        if (i < numRows)
                        {
                            dataGridView1.Rows[i].Cells[0].Value = sqldr.GetString(0);
                            dataGridView1.Rows[i].Cells[1].Value = sqldr.GetString(1);
                            dataGridView1.Rows[i].Cells[2].Value = sqldr.GetString(2);
                            dataGridView1.Rows[i].Cells[3].Value = sqldr.GetString(3);
                            dataGridView1.Rows[i].Cells[4].Value = sqldr.GetString(4);
                            
                            // for action
                            dataGridView1.Rows[i].Cells[5].Value = "Reset";

                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogoutText(ex.ToString());
                    }
                }
                sqldr.Close();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }

            if (i != numRows)
            {// adjust rows
                dataGridView1.RowCount = i;
            }
        }

        /// <summary>
        /// Shows dial plans from the in-memory list: plan name, call direction and called number.
        /// </summary>
        private void ShowDialPlanInGrid(SIPPBXDialPlan dp, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.ColumnCount = 3;
                dataGridView1.Columns[0].HeaderText = "Plan Name";
                dataGridView1.Columns[1].HeaderText = "Call Direction";
                dataGridView1.Columns[2].HeaderText = "Called Number";
            }

            if (pbx.sip_dialplan.Count > 0)
            {
                if (pbx.sip_dialplan.Contains(dp))
                    numRows = 1;
                else
                    numRows = pbx.sip_dialplan.Count;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;
            for (int j = 0; j < (pbx.sip_dialplan.Count); j++)
            {
                if (dp != null)
                {
                    if (pbx.sip_dialplan[j] != dp)
                        continue;
                }

                dataGridView1.Rows[i].Cells[0].Value = pbx.sip_dialplan[j].planName;
                // Only CALL_DIR_INBOUND is shown as "Inbound". Every other direction is shown as
                // "Outbound".
                if(pbx.sip_dialplan[j].CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_INBOUND)
                    dataGridView1.Rows[i].Cells[1].Value = "Inbound";
                else 
                    dataGridView1.Rows[i].Cells[1].Value = "Outbound";

                dataGridView1.Rows[i].Cells[2].Value = pbx.sip_dialplan[j].CalledID;

                i++;
            }
        }
        /// <summary>
        /// Shows SIP accounts from status_sipaccount: display name, user name, status icon, status
        /// and domain.
        /// </summary>
        private void ShowSIPAcctInGrid(SIPAccount acct, bool bRefreshColumn)
        {
            int numRows;

            if (pbx == null) return;
            if (bRefreshColumn)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Columns.Clear();

                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewImageColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                dataGridView1.Columns[0].HeaderText = "Display Name";
                dataGridView1.Columns[1].HeaderText = "User Name";
                dataGridView1.Columns[2].HeaderText = "";
                dataGridView1.Columns[3].HeaderText = "Status";
                dataGridView1.Columns[4].HeaderText = "Domain";
            }

            if (pbx.sip_acct.Count > 0)
            {
                if (acct != null)
                    numRows = 1;
                else
                    numRows = pbx.sip_acct.Count;
            }
            else
            {
                numRows = 0;
            }

            if (numRows != dataGridView1.RowCount)
                dataGridView1.RowCount = numRows;

            int i;
            i = 0;

            if (numRows == 0) return;

            string sql;
            
            sql = "SELECT * FROM status_sipaccount";
            if (acct != null)
            {
                // Looks up one account by UserName. An account listed in the tree by DisplayName
                // (empty UserName) is searched with an empty name.
                sql = sql + " WHERE UserName = '" + SqlEscape(acct.UserName) + "'";
            }

            try
            {
                DbDataReader sqldr;

                sqldr = pbx.db_set.ExcuteQuerySQL(sql, null);

                try
                {
                    while (sqldr.Read())
                    {
                        if (i < numRows)
                        {
                            dataGridView1.Rows[i].Cells[0].Value = sqldr.GetString(1);
                            dataGridView1.Rows[i].Cells[1].Value = sqldr.GetString(2);
                            
                            string status;
                            status = sqldr.GetString(3);
                            dataGridView1.Rows[i].Cells[3].Value = status;

                            // "Up" in any letter case gives the green channel icon, and any other
                            // status gives the gray one.
                            if (string.Compare(status, "Up", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[2].Value = bmpChanInCall;
                            }
                            else
                            {
                                dataGridView1.Rows[i].Cells[2].Value = bmpChanIdle;
                            }

                            // insert domain
                            dataGridView1.Rows[i].Cells[4].Value = sqldr.GetString(4);
                            
                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogoutText(ex.ToString());
                    }
                }
                sqldr.Close();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }

            if (i != numRows)
            {// adjust rows
                dataGridView1.RowCount = i;
            }
        }

        /// <summary>
        /// Shows extensions from status_exten: number, name, icon, status, contact, idle-since
        /// time, channel and agent. Unlike the other views, the column and row setup has its own
        /// try, so a failure there is logged with the row budget.
        /// </summary>
        private void ShowExtensionInGrid(SIPPBXExten extn, bool bRefreshColumn)
        {
            int numRows = 0;
            int i = 0;

            if (pbx == null) return;

            string sql;            

            // A failure while building columns or sizing rows is logged, and filling still
            // continues with the row budget computed so far.
            try
            {
                if (bRefreshColumn)
                {
                    dataGridView1.Rows.Clear();
                    dataGridView1.Columns.Clear();

                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                    dataGridView1.Columns.Add(new DataGridViewImageColumn());
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                    dataGridView1.Columns.Add(new DataGridViewTextBoxColumn());
                    dataGridView1.Columns[0].HeaderText = "Exten";
                    dataGridView1.Columns[1].HeaderText = "Name";
                    dataGridView1.Columns[2].HeaderText = "";
                    dataGridView1.Columns[3].HeaderText = "Status";
                    dataGridView1.Columns[4].HeaderText = "Contact";
                    dataGridView1.Columns[5].HeaderText = "IdleFrom";
                    dataGridView1.Columns[6].HeaderText = "Channel";
                    dataGridView1.Columns[7].HeaderText = "Agent";
                }

                if (pbx.sip_exten.Count > 0)
                {
                    if (extn != null)
                        numRows = 1;
                    else
                        numRows = pbx.sip_exten.Count;
                }
                else
                {
                    numRows = 0;
                }

                if (numRows != dataGridView1.RowCount)
                    dataGridView1.RowCount = numRows;
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString() + "\r\n numRows:" + numRows.ToString());
                }
            }

            if (numRows == 0) return;
            
            sql = "SELECT * FROM status_exten";
            if (extn != null)
            {
                // Matches ExtenID against the extension's UserName, the same text used for its
                // tree node.
                sql += " WHERE ExtenID = '" + SqlEscape(extn.UserName) + "'";
            }
            else
            {
                // Sorts by ExtenID when all extensions are shown, so the order is stable from tick
                // to tick.
                sql += " ORDER BY ExtenID ASC";
            }

            try
            {
                DbDataReader sqldr;

                sqldr = pbx.db_set.ExcuteQuerySQL(sql, null);

                try
                {
                    while (sqldr.Read())
                    {
                        if (i < numRows)
                        {
                            dataGridView1.Rows[i].Cells[0].Value = sqldr.GetString(0);
                            dataGridView1.Rows[i].Cells[1].Value = sqldr.GetString(1);
                            // Reader columns: 0 number, 1 name, 2 idle-since time, 3 channel, 4
                            // agent, 5 status, 6 contact.
                            dataGridView1.Rows[i].Cells[5].Value = sqldr.GetDateTime(2).ToString("yyyy-MM-dd HH:mm:ss");

                            // A channel of -1 is shown as an empty cell rather than "-1".
                            if (sqldr.GetInt32(3) == -1)
                                dataGridView1.Rows[i].Cells[6].Value = "";
                            else
                                dataGridView1.Rows[i].Cells[6].Value = sqldr.GetInt32(3).ToString();

                            dataGridView1.Rows[i].Cells[7].Value = sqldr.GetString(4);

                            string in_status;

                            in_status = sqldr.GetString(5);
                            dataGridView1.Rows[i].Cells[3].Value = in_status;
                            
                            // Case-insensitive icon mapping. "Up(Idle)" gives the idle icon,
                            // "Up(Offered)", "Up(Dialing)", "Up(Ringing)" and "Up(In Call)" give
                            // the in-call icon, and "Offline" gives the offline icon. Any other
                            // status keeps the row's previous icon.
                            if (string.Compare(in_status, "Up(Idle)", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[2].Value = bmpUserIdle;
                            }
                            else if (string.Compare(in_status, "Up(Offered)", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[2].Value = bmpUserInCall;
                            }
                            else if (string.Compare(in_status, "Up(Dialing)", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[2].Value = bmpUserInCall;
                            }
                            else if (string.Compare(in_status, "Up(Ringing)", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[2].Value = bmpUserInCall;
                            }
                            else if (string.Compare(in_status, "Up(In Call)", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[2].Value = bmpUserInCall;
                            }
                            else if (string.Compare(in_status, "Offline", true) == 0)
                            {
                                dataGridView1.Rows[i].Cells[2].Value = bmpUserOffline;
                            }

                            // insert contact
                            dataGridView1.Rows[i].Cells[4].Value = sqldr.GetString(6);

                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogoutText(ex.ToString());
                    }
                }
                sqldr.Close();
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogoutText(ex.ToString());
                }
            }

            if (i != numRows)
            {// adjust rows
                dataGridView1.RowCount = i;
            }
        }

        /// <summary>
        /// Opens the dial-plan list modally on the shared pbx, then rebuilds the tree.
        /// </summary>
        private void dialPlanToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DialPlanList dpLists;

            dpLists = new DialPlanList();
            dpLists.pbx = pbx;
            dpLists.main_form = this;
            dpLists.ShowDialog();
            RebuildMainTreeView();
        }

        /// <summary>
        /// Shows a modeless About window. For one specific SelfBrand value a branded window is
        /// used, and otherwise the default window receives pbx and this form.
        /// </summary>
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (SelfBrand == "lanvaBex IP PBX")
            {
                LanvabexAbout fLanvabexAbout;

                fLanvabexAbout = new LanvabexAbout();
                fLanvabexAbout.Show();
            }
            else
            {
                PBXV2About fAbout;

                fAbout = new PBXV2About();
                fAbout.pbx = pbx;
                fAbout.parent_form = this;
                fAbout.Show();
            }
        }

        /// <summary>
        /// The toolbar start button does nothing except show a message when the form already
        /// believes the service is running.
        /// </summary>
        private void toolStripBtnPlay_Click(object sender, EventArgs e)
        {
            if (!serviceRunning)
                StartPBX();
            else
                MessageBox.Show("PBX is already running!");
        }

        /// <summary>
        /// The toolbar stop button is guarded the same way by serviceRunning.
        /// </summary>
        private void toolStripBtnStop_Click(object sender, EventArgs e)
        {
            if (serviceRunning)
                StopPBX();
            else
                MessageBox.Show("PBX is already stopped!");
        }

        /// <summary>
        /// The menu item calls StartPBX without checking serviceRunning. It is disabled while the
        /// service is running.
        /// </summary>
        private void startPBXToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StartPBX();
        }

        /// <summary>
        /// Stop, a 4-second pause on the UI thread, then start. StopPBX reports its own failure and
        /// returns normally, so StartPBX still runs after the pause.
        /// </summary>
        private void restartPBXToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StopPBX();
            System.Threading.Thread.Sleep(4000);
            StartPBX();
        }

        /// <summary>
        /// The 4-second pause blocks the UI after a stop request.
        /// </summary>
        private void stopPBXToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StopPBX();
            System.Threading.Thread.Sleep(4000);
        }

        /// <summary>
        /// Asks Windows to start the PBX service. On failure the exception is logged, a message is
        /// shown and the UI is left unchanged. On success the form switches to the running state.
        /// </summary>
        public void StartPBX()
        {
            try
            {
                SIPPBXWinUtil.StartWinService("SIP PBX v3");
            }
            catch (Exception ex)
            {
                if (log != null) log.LogoutText(ex.ToString());
                MessageBox.Show("Failed to start service(SIP PBX v3)! If you are using Vista or Windows 7, please restart PBX Admin Tool by 'Run as administrator'.", "Error");
                return;
            }

            tvMainForm.Enabled = true;
            // Setting the flag here means timer1_Tick sees no change once the service reports
            // Running, so the rebuild below is not repeated.
            serviceRunning = true;
            startPBXToolStripMenuItem.Enabled = false;
            stopPBXToolStripMenuItem.Enabled = true;
            restartPBXToolStripMenuItem.Enabled = true;
            sIPAccountToolStripMenuItem.Enabled = true;
            extensionsToolStripMenuItem.Enabled = true;
            aCDHuntGroupsToolStripMenuItem.Enabled = true;
            parkingSlotToolStripMenuItem.Enabled = true;
            ringGroupsToolStripMenuItem.Enabled = true;
            iVRMenusToolStripMenuItem.Enabled = true;
            conferenceRoomsToolStripMenuItem.Enabled = true;
            dialPlanToolStripMenuItem.Enabled = true;
            monitorGroupsToolStripMenuItem.Enabled = true;
            pickupGroupsToolStripMenuItem.Enabled = true;
            securityToolStripMenuItem.Enabled = true;
            tasksToolStripMenuItem.Enabled = true;
            addTasksToolStripMenuItem.Enabled = true;
            callTimeLimitRulesToolStripMenuItem.Enabled = true;
            callBlackListToolStripMenuItem.Enabled = true;
            pagingToolStripMenuItem.Enabled = true;
            callBackRulesToolStripMenuItem.Enabled = true;
            toolStripBtnPlay.Enabled = false;
            toolStripBtnStop.Enabled = true;

            SetUserPermit();

            // Reloads the tree and then the version from the database once the service has been
            // started.
            RebuildMainTreeView();

            GetPBXVersionFromDB();
        }

        /// <summary>
        /// Asks Windows to stop the PBX service. On failure it logs and shows a message and returns
        /// early. On success it switches menus and the tree to the stopped state.
        /// </summary>
        public void StopPBX()
        {
            try
            {
                SIPPBXWinUtil.StopWinService("SIP PBX v3");
            }
            catch (Exception ex)
            {
                if (log != null) log.LogoutText(ex.ToString());
                MessageBox.Show("Failed to start service(SIP PBX v3)! If you are using Vista or Windows 7, please restart PBX Admin Tool by 'Run as administrator'.", "Error");
                return;
            }
            tvMainForm.Enabled = false;
            // Clearing the flag here means timer1_Tick does nothing more once the service reports
            // Stopped.
            serviceRunning = false;
            startPBXToolStripMenuItem.Enabled = true;
            stopPBXToolStripMenuItem.Enabled = false;
            restartPBXToolStripMenuItem.Enabled = false;
            sIPAccountToolStripMenuItem.Enabled = false;
            extensionsToolStripMenuItem.Enabled = false;
            aCDHuntGroupsToolStripMenuItem.Enabled = false;
            parkingSlotToolStripMenuItem.Enabled = false;
            ringGroupsToolStripMenuItem.Enabled = false;
            iVRMenusToolStripMenuItem.Enabled = false;
            conferenceRoomsToolStripMenuItem.Enabled = false;
            dialPlanToolStripMenuItem.Enabled = false;
            monitorGroupsToolStripMenuItem.Enabled = false;
            pickupGroupsToolStripMenuItem.Enabled = false;
            securityToolStripMenuItem.Enabled = false;
            tasksToolStripMenuItem.Enabled = false;
            addTasksToolStripMenuItem.Enabled = false;
            callTimeLimitRulesToolStripMenuItem.Enabled = false;
            callBlackListToolStripMenuItem.Enabled = false;
            pagingToolStripMenuItem.Enabled = false;
            callBackRulesToolStripMenuItem.Enabled = false;
            toolStripBtnPlay.Enabled = true;
            toolStripBtnStop.Enabled = false;

            SetUserPermit();
        }
        /// <summary>
        /// Opens the hunt-group list modally on the shared pbx, then rebuilds the tree.
        /// </summary>
        private void aCDHuntGroupsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ACDHuntGroupList tmpForm;

            tmpForm = new ACDHuntGroupList();
            tmpForm.pbx = pbx;
            tmpForm.main_form = this;
            tmpForm.ShowDialog();
            RebuildMainTreeView();
        }

        /// <summary>
        /// Registration needs the running service. It loads the license owner into pbx, shows the
        /// license form, and writes the key to the database only when the form returns OK.
        /// </summary>
        private void registerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!serviceRunning)
            {
                MessageBox.Show("You can only get the license information when SIP PBX v3 service is running.", "Error");
                return;
            }

            // Fills pbx from the database so the form opens with the current license data.
            SIPPBXCFGDB.GetPBXLicOwner(null, pbx, null, pbx.db_set, log);

            RegLicForm fReg;
            fReg = new RegLicForm();
            fReg.parent_form = this;
            fReg.pbx = pbx;
            if (fReg.ShowDialog() == DialogResult.OK)
            {
                // Saving does not apply the key. The message that follows asks for a PBX restart.
                SIPPBXCFGDB.UpdateSysRegLicKeyToDB(null, pbx, null, pbx.db_set, log);
                MessageBox.Show("You must restart the pbx to make your new license key affective!", "Info");
            }
        }

        /// <summary>
        /// Parking slots: modal list, then tree rebuild, the same as the other list editors.
        /// </summary>
        private void parkingSlotToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ParkingSlotList tmp_list;

            tmp_list = new ParkingSlotList();
            tmp_list.pbx = pbx;
            tmp_list.main_form = this;
            tmp_list.ShowDialog();
            RebuildMainTreeView();
        }

        /// <summary>
        /// Ring groups: modal list, then tree rebuild.
        /// </summary>
        private void ringGroupsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RingGroupList tmp_list;

            tmp_list = new RingGroupList();
            tmp_list.pbx = pbx;
            tmp_list.main_form = this;
            tmp_list.ShowDialog();
            RebuildMainTreeView();
        }

        /// <summary>
        /// The network dialog edits pbx in memory. Only an OK result writes the settings to the
        /// database.
        /// </summary>
        private void networksToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SIPNetSet fNetSet;

            fNetSet = new SIPNetSet();
            fNetSet.pbx = pbx;
            fNetSet.main_form = this;

            if (fNetSet.ShowDialog() == DialogResult.OK)
            {
                SIPPBXCFGDB.UpdateSysNetworkSettingsToDB(null, pbx, null, pbx.db_set, log);
            }
        }

        /// <summary>
        /// Proxy sites are re-read from the database before the dialog opens and written back only
        /// on OK.
        /// </summary>
        private void proxySitesToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            SIPPBXCFGDB.GetSysProxySiteSettingsFromDB(null, pbx, null, pbx.db_set, log);
            SIPProxySiteEdit pEdit;
            pEdit = new SIPProxySiteEdit();
            pEdit.pbx = pbx;
            if (pEdit.ShowDialog() == DialogResult.OK)
            {
                SIPPBXCFGDB.UpdateSysProxySiteToDB(null, pbx, null, pbx.db_set, log);
            }
        }

        /// <summary>
        /// Folder settings are edited in pbx and saved to the database only on OK.
        /// </summary>
        private void foldersToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            ServerFoldersForm fFolder;
            fFolder = new ServerFoldersForm();
            fFolder.pbx = pbx;

            if (fFolder.ShowDialog() == DialogResult.OK)
            {
                SIPPBXCFGDB.UpdateSysServerFoldersToDB(null, pbx, null, pbx.db_set, log);
            }
        }

        /// <summary>
        /// Load-balance settings follow the same OK-then-save rule.
        /// </summary>
        private void loadBalanceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoadBalanceConfig fLBConf;
            fLBConf = new LoadBalanceConfig();
            fLBConf.pbx = pbx;

            if (fLBConf.ShowDialog() == DialogResult.OK)
            {
                SIPPBXCFGDB.UpdateLoadBalanceConfig(null, pbx, null, pbx.db_set, log);
            }
        }

        /// <summary>
        /// Monitor groups: modal list, then tree rebuild.
        /// </summary>
        private void monitorGroupsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MonitorGroupList tmp_list;

            tmp_list = new MonitorGroupList();
            tmp_list.pbx = pbx;
            tmp_list.main_form = this;
            tmp_list.ShowDialog();
            RebuildMainTreeView();
        }
        /// <summary>
        /// Special numbers are saved to the database only when the dialog returns OK.
        /// </summary>
        private void specialNumberToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SpecialNumForm fSpecNum;
            fSpecNum = new SpecialNumForm();
            fSpecNum.pbx = pbx;

            if (fSpecNum.ShowDialog() == DialogResult.OK)
            {
                SIPPBXCFGDB.UpdateSysSpecialNumberToDB(null, pbx, null, pbx.db_set, log);
            }
        }

        /// <summary>
        /// Help for setup. With an empty SelfBrand it opens the reference document through the
        /// shell with Process.Start. One specific brand gets a support dialog, and any other brand
        /// gets a message pointing to the reseller.
        /// </summary>
        private void setupGuideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (SelfBrand.Length > 0)
                {
                    if(SelfBrand == "lanvaBex IP PBX")
                    {
                        lanvaBexSupport fIser;
                        fIser = new lanvaBexSupport();
                        fIser.ShowDialog();
                    }
                    else
                    {
                        MessageBox.Show("Please ask your reseller for setup help.", "Help");
                    }
                }
                else System.Diagnostics.Process.Start(@"http://www.peltaren.example/pbx/SIP-PBX-Reference.pdf");
            }
            catch (Exception ex)
            {
                // Failures, such as no program registered to open the document, go to the log pane
                // as the exception message only.
                LogoutText(ex.Message);
            }
        }

        /// <summary>
        /// IVR menus: modal list, then tree rebuild. This dialog is given pbx but not this form.
        /// </summary>
        private void iVRMenusToolStripMenuItem_Click(object sender, EventArgs e)
        {
            IVRMenuList ivrForm;
            ivrForm = new IVRMenuList();
            ivrForm.pbx = pbx;
            ivrForm.ShowDialog();
            RebuildMainTreeView();
        }

        /// <summary>
        /// Database settings cannot be changed here. The message points to the configuration file.
        /// </summary>
        private void databaseConnectionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Please change <Database> section of sippbxv3.xml for DB connection settings");
        }

        /// <summary>
        /// Opens the auto-dialer task list on the shared pbx. The tree is not rebuilt, since it has
        /// no task nodes.
        /// </summary>
        private void tasksToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AutoDialerTaskList tskList;
            tskList = new AutoDialerTaskList();
            tskList.pbx = pbx;
            tskList.ShowDialog();
        }

        /// <summary>
        /// Test calls need a database object, so a null db_set stops here with a message.
        /// </summary>
        private void addTasksToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (pbx.db_set == null)
            {
                MessageBox.Show("Please set database connection first in menu Server/Database Connection", "Error");
                return;
            }
            AutoDialerCallAdd tskCall;
            tskCall = new AutoDialerCallAdd();
            tskCall.pbx = pbx;
            tskCall.ShowDialog();
        }

        /// <summary>
        /// CDR options are written to the database only when the dialog returns OK.
        /// </summary>
        private void callDetailRecordCDRToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CDROptionSet cdrOptSet;
            cdrOptSet = new CDROptionSet();
            cdrOptSet.pbx = pbx;
            if (cdrOptSet.ShowDialog() == DialogResult.OK)
            {
                SIPPBXCFGDB.UpdateSysCDROptionToDB(null, pbx, null, pbx.db_set, log);
            }
        }

        /// <summary>
        /// Plugins dialog. SetUserPermit never disables this item, so every role can open it.
        /// </summary>
        private void pluginsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PluginListForm plgsForm;
            plgsForm = new PluginListForm();
            plgsForm.pbx = pbx;
            plgsForm.ShowDialog();

        }

        /// <summary>
        /// Pickup groups: modal list, then a tree rebuild, although the tree has no pickup-group
        /// category.
        /// </summary>
        private void pickupGroupsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PickupGroupList tmp_list;

            tmp_list = new PickupGroupList();
            tmp_list.pbx = pbx;
            tmp_list.main_form = this;
            tmp_list.ShowDialog();
            RebuildMainTreeView();

        }

        /// <summary>
        /// Conference rooms: modal list. The tree is rebuilt whatever the dialog result.
        /// </summary>
        private void conferenceRoomsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ConferoomList theForm;
            theForm = new ConferoomList();
            theForm.pbx = pbx;
            if (theForm.ShowDialog() == DialogResult.OK)
            {
            }
            RebuildMainTreeView();
        }

        /// <summary>
        /// Empties the pane directly. The next appended line starts a fresh buffer that counts
        /// toward the size cap again from zero.
        /// </summary>
        private void clearLogsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LogRichEdit.Text = "";
        }

        private void lvMainForm_Click(object sender, EventArgs e)
        {


        }

        /// <summary>
        /// System options are saved to the database only on OK.
        /// </summary>
        private void systemOptionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PBXSystemSetForm tmpForm;
            tmpForm = new PBXSystemSetForm();
            tmpForm.pbx = pbx;
            if (tmpForm.ShowDialog() == DialogResult.OK)
            {
                SIPPBXCFGDB.UpdateSysOptionsToDB(null, pbx, null, pbx.db_set, log);
            }
        }

        /// <summary>
        /// A right-click normally does not change the selection. Selecting the clicked node here
        /// makes the Edit context menu act on the node under the mouse.
        /// </summary>
        private void tvMainForm_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right && e.Node != null)
            {
                tvMainForm.SelectedNode = e.Node;
            }
        }

        /// <summary>
        /// Edit from the context menu. It opens the list editor for the selected category. Roles 1
        /// and 2 are refused silently, and no login (null CurrentUser) means full access.
        /// </summary>
        private void editToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (CurrentUser != null)
            {
                if (CurrentUser.permit == 1 || CurrentUser.permit == 2)
                    return;
            }

            // Compares by reference against the category fields. Item nodes never match, and they
            // have no context menu anyway.
            if (tvMainForm.SelectedNode == tn_extens)
            {
                ExtenEdit eEdit;
                eEdit = new ExtenEdit();
                eEdit.pbx = pbx;
                eEdit.main_form = this;
                eEdit.ShowDialog();
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_sip_accounts)
            {
                SIPAccEdit sEdit;

                sEdit = new SIPAccEdit();
                sEdit.pbx = pbx;
                sEdit.main_form = this;
                sEdit.ShowDialog();
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_dial_plans)
            {
                DialPlanList dpLists;

                dpLists = new DialPlanList();
                dpLists.pbx = pbx;
                dpLists.main_form = this;
                dpLists.ShowDialog();
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_acd_agents)
            {
                ACDAgentList agnLists;

                agnLists = new ACDAgentList();
                agnLists.pbx = pbx;
                agnLists.ShowDialog();
                // After agents are edited the agent status table is initialised again from pbx,
                // before the tree is rebuilt.
                SIPPBXDBUtil.InitAgentStatusTable(pbx, null, pbx.db_set);
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_hunt_groups)
            {
                ACDHuntGroupList tmp_list;

                tmp_list = new ACDHuntGroupList();
                tmp_list.pbx = pbx;
                tmp_list.main_form = this;
                tmp_list.ShowDialog();
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_parking_slot)
            {
                ParkingSlotList tmp_list;

                tmp_list = new ParkingSlotList();
                tmp_list.pbx = pbx;
                tmp_list.main_form = this;
                tmp_list.ShowDialog();
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_ring_groups)
            {
                RingGroupList tmp_list;

                tmp_list = new RingGroupList();
                tmp_list.pbx = pbx;
                tmp_list.main_form = this;
                tmp_list.ShowDialog();
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_ivrs)
            {
                IVRMenuList ivrForm;

                ivrForm = new IVRMenuList();
                ivrForm.pbx = pbx;
                ivrForm.ShowDialog();
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_monitor_groups)
            {
                MonitorGroupList tmp_list;

                tmp_list = new MonitorGroupList();
                tmp_list.pbx = pbx;
                tmp_list.main_form = this;
                tmp_list.ShowDialog();
                RebuildMainTreeView();
            }
            else if (tvMainForm.SelectedNode == tn_conferooms)
            {
                ConferoomList theForm;
                theForm = new ConferoomList();
                theForm.pbx = pbx;
                if (theForm.ShowDialog() == DialogResult.OK)
                {
                }
                RebuildMainTreeView();
            }

        }

        /// <summary>
        /// Opens the PBX call search on the shared pbx. Role 2 has this item disabled by
        /// SetUserPermit.
        /// </summary>
        private void pBXCallsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SearchCalls schForm;
            schForm = new SearchCalls();
            schForm.pbx = pbx;
            schForm.ShowDialog();
        }

        /// <summary>
        /// Extension call search, opened the same way.
        /// </summary>
        private void extensionCallsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SearchExtenCalls schForm;
            schForm = new SearchExtenCalls();
            schForm.pbx = pbx;
            schForm.ShowDialog();
        }

        /// <summary>
        /// ACD call search, opened the same way.
        /// </summary>
        private void aCDCallsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SearchACDCalls schForm;
            schForm = new SearchACDCalls();
            schForm.pbx = pbx;
            schForm.ShowDialog();
        }

        /// <summary>
        /// Agent login/logout history search, opened the same way.
        /// </summary>
        private void agentLoginAndLogoutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SearchACDAgentLog schForm;
            schForm = new SearchACDAgentLog();
            schForm.pbx = pbx;
            schForm.ShowDialog();
        }

        /// <summary>
        /// Call-limit rules are re-read from the database into pbx before the list opens.
        /// </summary>
        private void callTimeLimitRulesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SIPPBXCFGDB.LoadCallLimitConfigFromDB(null, pbx, null, pbx.db_set, log);
            CallLimitList fList;
            fList = new CallLimitList();
            fList.pbx = pbx;
            fList.ShowDialog();
        }

        /// <summary>
        /// Opens the block list on the shared pbx. Any saving is left to the dialog.
        /// </summary>
        private void callBlackListToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CallBlockList fList;
            fList = new CallBlockList();
            fList.pbx = pbx;
            fList.ShowDialog();
        }

        /// <summary>
        /// Paging groups dialog. It gets pbx and this form, and the tree is not rebuilt.
        /// </summary>
        private void pagingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PagingGroupList tmp_list;

            tmp_list = new PagingGroupList();
            tmp_list.pbx = pbx;
            tmp_list.main_form = this;
            tmp_list.ShowDialog();
        }

        /// <summary>
        /// Call-back rules dialog on the shared pbx.
        /// </summary>
        private void callBackRulesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CallBackList tmp_list;

            tmp_list = new CallBackList();
            tmp_list.pbx = pbx;
            tmp_list.ShowDialog();
        }

        /// <summary>
        /// The user list gets this form rather than pbx, since the accounts live in this form's
        /// Users list and registry settings.
        /// </summary>
        private void userPermissionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UserList tmp_list;

            tmp_list = new UserList();
            tmp_list.mainForm = this;
            tmp_list.ShowDialog();
        }

        /// <summary>
        /// Security list dialog on the shared pbx.
        /// </summary>
        private void securityToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SecurityList tmp_list;
            tmp_list = new SecurityList();
            tmp_list.pbx = pbx;
            tmp_list.ShowDialog();
        }

        /// <summary>
        /// Runs a query into a culture-neutral DataTable wrapped in a BindingSource for search
        /// grids. dbType 0 or above uses SqlClient on db_set.myConn, -1 uses SQLite on
        /// db_set.sqliteConn, and any other value returns an empty table.
        /// </summary>
        public static BindingSource GetSearchDataBinder(DBServerSetting db_set, string sqlstr, Dictionary<string, object> sqlParams = null)
        {
            BindingSource bsr;
            bsr = new BindingSource();
            DataTable dtb;
            dtb = new DataTable();
            // The invariant culture keeps the table's sorting and filtering independent of the
            // machine's regional settings.
            dtb.Locale = System.Globalization.CultureInfo.InvariantCulture;

            if (db_set.dbType >= 0)
            {
                string connStr;
                connStr = db_set.GetConnStr();
                SqlDataAdapter adpt = new SqlDataAdapter(sqlstr, db_set.myConn);
                SqlCommandBuilder bld = new SqlCommandBuilder(adpt);
                // A null dictionary is treated as no parameters. Each key must be written as it
                // appears in sqlstr, including its prefix.
                foreach (KeyValuePair<string, object> p in sqlParams ?? new Dictionary<string, object>())
                {
                    adpt.SelectCommand.Parameters.AddWithValue(p.Key, p.Value);
                }
                // Fill opens the connection if it is closed and closes it again afterwards. A
                // connection that was already open is left open.
                adpt.Fill(dtb);
            }
            else if (db_set.dbType == -1)
            {
                // The SQLite path mirrors the SQL Server path, with the SQLite adapter and
                // connection.
                SQLiteDataAdapter adpt = new SQLiteDataAdapter(sqlstr, db_set.sqliteConn);
                SQLiteCommandBuilder bld = new SQLiteCommandBuilder(adpt);
                foreach (KeyValuePair<string, object> p in sqlParams ?? new Dictionary<string, object>())
                {
                    adpt.SelectCommand.Parameters.AddWithValue(p.Key, p.Value);
                }
                adpt.Fill(dtb);
            }
            
            // Callers bind the returned source to a grid. Its DataSource is the filled DataTable.
            bsr.DataSource = dtb;
            return bsr;
        }

        /// <summary>
        /// Formats a time as "yyyy-MM-dd HH:mm:ss", with a space between date and time and a
        /// 24-hour clock.
        /// </summary>
        public static string GetSQLiteDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Formats a time as "yyyy-MM-ddTHH:mm:ss", with the ISO 8601 'T' separator, for SQL Server
        /// queries.
        /// </summary>
        public static string GetSQLDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// Gives the text a search compares with stored times: SQLite holds them as
        /// "yyyy-MM-dd HH:mm:ss" text, so the ISO 8601 'T' form would not compare right there.
        /// </summary>
        public static string GetSearchDateTime(DBServerSetting db_set, DateTime dt)
        {
            return db_set.dbType == -1 ? GetSQLiteDateTime(dt) : GetSQLDateTime(dt);
        }

        /// <summary>
        /// Prepares text for a single-quoted SQL literal by doubling each single quote, so "it's"
        /// becomes "it''s". A null value becomes an empty string.
        /// </summary>
        private static string SqlEscape(string value)
        {
            if (value == null) return "";
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Opens the agent list dialog for the entry under the Options menu on the shared pbx.
        /// SetUserPermit never disables this item, and the tree is not rebuilt.
        /// </summary>
        private void openAIAgentToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenAIAgentList tmp_list;

            tmp_list = new OpenAIAgentList();
            tmp_list.pbx = pbx;
            tmp_list.main_form = this;
            tmp_list.ShowDialog();
        }

        #region Windows Forms Designer generated code

        /// <summary>
        /// Disposes the designer's component container, which holds timer1 and contextMenuStrip1,
        /// and then lets the base form release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout. The menu strip and toolbar sit above a horizontal split with the
        /// tree and grid on top and the log pane below. It wires AfterSelect, NodeMouseClick,
        /// CellClick, Load, FormClosing and a 2000 ms timer Tick to the handlers in this class.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PBXMainForm));
            this.tvMainForm = new System.Windows.Forms.TreeView();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.LogRichEdit = new System.Windows.Forms.RichTextBox();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearLogsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sIPAccountToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.extensionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aCDHuntGroupsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.parkingSlotToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ringGroupsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.iVRMenusToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.conferenceRoomsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dialPlanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.callTimeLimitRulesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.callBlackListToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pagingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.callBackRulesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.manageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.monitorGroupsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.callDetailRecordCDRToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pluginsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pickupGroupsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.userPermissionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.securityToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.specialNumberToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.networksToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.systemOptionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.foldersToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.proxySitesToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.loadBalanceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.databaseConnectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.operationsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startPBXToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopPBXToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.restartPBXToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoDialerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tasksToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addTasksToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.searchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pBXCallsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.extensionCallsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aCDCallsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.agentLoginAndLogoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.registerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setupGuideToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.toolStripContainer1 = new System.Windows.Forms.ToolStripContainer();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripBtnPlay = new System.Windows.Forms.ToolStripButton();
            this.toolStripBtnStop = new System.Windows.Forms.ToolStripButton();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openAIAgentToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.toolStripContainer1.ContentPanel.SuspendLayout();
            this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
            this.toolStripContainer1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tvMainForm
            // 
            this.tvMainForm.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvMainForm.Location = new System.Drawing.Point(0, 0);
            this.tvMainForm.Name = "tvMainForm";
            this.tvMainForm.Size = new System.Drawing.Size(210, 284);
            this.tvMainForm.TabIndex = 0;
            this.tvMainForm.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvMainForm_AfterSelect);
            this.tvMainForm.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.tvMainForm_NodeMouseClick);
            // 
            // timer1
            // 
            this.timer1.Interval = 2000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // LogRichEdit
            // 
            this.LogRichEdit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LogRichEdit.Location = new System.Drawing.Point(0, 0);
            this.LogRichEdit.Name = "LogRichEdit";
            this.LogRichEdit.Size = new System.Drawing.Size(632, 116);
            this.LogRichEdit.TabIndex = 2;
            this.LogRichEdit.Text = "";
            // 
            // menuStrip1
            // 
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.serverToolStripMenuItem,
            this.manageToolStripMenuItem,
            this.serverToolStripMenuItem1,
            this.operationsToolStripMenuItem,
            this.autoDialerToolStripMenuItem,
            this.searchToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(632, 24);
            this.menuStrip1.TabIndex = 3;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.clearLogsToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // clearLogsToolStripMenuItem
            // 
            this.clearLogsToolStripMenuItem.Name = "clearLogsToolStripMenuItem";
            this.clearLogsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.clearLogsToolStripMenuItem.Text = "Clear Logs";
            this.clearLogsToolStripMenuItem.Click += new System.EventHandler(this.clearLogsToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // serverToolStripMenuItem
            // 
            this.serverToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sIPAccountToolStripMenuItem,
            this.extensionsToolStripMenuItem,
            this.aCDHuntGroupsToolStripMenuItem,
            this.parkingSlotToolStripMenuItem,
            this.ringGroupsToolStripMenuItem,
            this.iVRMenusToolStripMenuItem,
            this.conferenceRoomsToolStripMenuItem,
            this.dialPlanToolStripMenuItem,
            this.callTimeLimitRulesToolStripMenuItem,
            this.callBlackListToolStripMenuItem,
            this.pagingToolStripMenuItem,
            this.callBackRulesToolStripMenuItem,
            this.openAIAgentToolStripMenuItem});
            this.serverToolStripMenuItem.Name = "serverToolStripMenuItem";
            this.serverToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this.serverToolStripMenuItem.Text = "Options";
            // 
            // sIPAccountToolStripMenuItem
            // 
            this.sIPAccountToolStripMenuItem.Name = "sIPAccountToolStripMenuItem";
            this.sIPAccountToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.sIPAccountToolStripMenuItem.Text = "SIP Accounts(External Lines, SIP Trunk)";
            this.sIPAccountToolStripMenuItem.Click += new System.EventHandler(this.sIPAccountToolStripMenuItem_Click);
            // 
            // extensionsToolStripMenuItem
            // 
            this.extensionsToolStripMenuItem.Name = "extensionsToolStripMenuItem";
            this.extensionsToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.extensionsToolStripMenuItem.Text = "Extensions";
            this.extensionsToolStripMenuItem.Click += new System.EventHandler(this.extensionsToolStripMenuItem_Click);
            // 
            // aCDHuntGroupsToolStripMenuItem
            // 
            this.aCDHuntGroupsToolStripMenuItem.Name = "aCDHuntGroupsToolStripMenuItem";
            this.aCDHuntGroupsToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.aCDHuntGroupsToolStripMenuItem.Text = "Hunt Groups(ACD)";
            this.aCDHuntGroupsToolStripMenuItem.Click += new System.EventHandler(this.aCDHuntGroupsToolStripMenuItem_Click);
            // 
            // parkingSlotToolStripMenuItem
            // 
            this.parkingSlotToolStripMenuItem.Name = "parkingSlotToolStripMenuItem";
            this.parkingSlotToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.parkingSlotToolStripMenuItem.Text = "Parking Slots";
            this.parkingSlotToolStripMenuItem.Click += new System.EventHandler(this.parkingSlotToolStripMenuItem_Click);
            // 
            // ringGroupsToolStripMenuItem
            // 
            this.ringGroupsToolStripMenuItem.Name = "ringGroupsToolStripMenuItem";
            this.ringGroupsToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.ringGroupsToolStripMenuItem.Text = "Ring Groups";
            this.ringGroupsToolStripMenuItem.Click += new System.EventHandler(this.ringGroupsToolStripMenuItem_Click);
            // 
            // iVRMenusToolStripMenuItem
            // 
            this.iVRMenusToolStripMenuItem.Name = "iVRMenusToolStripMenuItem";
            this.iVRMenusToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.iVRMenusToolStripMenuItem.Text = "IVR Menus";
            this.iVRMenusToolStripMenuItem.Click += new System.EventHandler(this.iVRMenusToolStripMenuItem_Click);
            // 
            // conferenceRoomsToolStripMenuItem
            // 
            this.conferenceRoomsToolStripMenuItem.Name = "conferenceRoomsToolStripMenuItem";
            this.conferenceRoomsToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.conferenceRoomsToolStripMenuItem.Text = "Conference Rooms";
            this.conferenceRoomsToolStripMenuItem.Click += new System.EventHandler(this.conferenceRoomsToolStripMenuItem_Click);
            // 
            // dialPlanToolStripMenuItem
            // 
            this.dialPlanToolStripMenuItem.Name = "dialPlanToolStripMenuItem";
            this.dialPlanToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.dialPlanToolStripMenuItem.Text = "Dial Plans";
            this.dialPlanToolStripMenuItem.Click += new System.EventHandler(this.dialPlanToolStripMenuItem_Click);
            // 
            // callTimeLimitRulesToolStripMenuItem
            // 
            this.callTimeLimitRulesToolStripMenuItem.Name = "callTimeLimitRulesToolStripMenuItem";
            this.callTimeLimitRulesToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.callTimeLimitRulesToolStripMenuItem.Text = "Call Time Limit Rules";
            this.callTimeLimitRulesToolStripMenuItem.Click += new System.EventHandler(this.callTimeLimitRulesToolStripMenuItem_Click);
            // 
            // callBlackListToolStripMenuItem
            // 
            this.callBlackListToolStripMenuItem.Name = "callBlackListToolStripMenuItem";
            this.callBlackListToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.callBlackListToolStripMenuItem.Text = "Call Black List";
            this.callBlackListToolStripMenuItem.Click += new System.EventHandler(this.callBlackListToolStripMenuItem_Click);
            // 
            // pagingToolStripMenuItem
            // 
            this.pagingToolStripMenuItem.Name = "pagingToolStripMenuItem";
            this.pagingToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.pagingToolStripMenuItem.Text = "Paging/Intercom Groups";
            this.pagingToolStripMenuItem.Click += new System.EventHandler(this.pagingToolStripMenuItem_Click);
            // 
            // callBackRulesToolStripMenuItem
            // 
            this.callBackRulesToolStripMenuItem.Name = "callBackRulesToolStripMenuItem";
            this.callBackRulesToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.callBackRulesToolStripMenuItem.Text = "Call Back Rules";
            this.callBackRulesToolStripMenuItem.Click += new System.EventHandler(this.callBackRulesToolStripMenuItem_Click);
            // 
            // manageToolStripMenuItem
            // 
            this.manageToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.monitorGroupsToolStripMenuItem,
            this.callDetailRecordCDRToolStripMenuItem,
            this.pluginsToolStripMenuItem,
            this.pickupGroupsToolStripMenuItem,
            this.userPermissionToolStripMenuItem,
            this.securityToolStripMenuItem});
            this.manageToolStripMenuItem.Name = "manageToolStripMenuItem";
            this.manageToolStripMenuItem.Size = new System.Drawing.Size(62, 20);
            this.manageToolStripMenuItem.Text = "Manage";
            // 
            // monitorGroupsToolStripMenuItem
            // 
            this.monitorGroupsToolStripMenuItem.Name = "monitorGroupsToolStripMenuItem";
            this.monitorGroupsToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
            this.monitorGroupsToolStripMenuItem.Text = "Monitor Groups";
            this.monitorGroupsToolStripMenuItem.Click += new System.EventHandler(this.monitorGroupsToolStripMenuItem_Click);
            // 
            // callDetailRecordCDRToolStripMenuItem
            // 
            this.callDetailRecordCDRToolStripMenuItem.Name = "callDetailRecordCDRToolStripMenuItem";
            this.callDetailRecordCDRToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
            this.callDetailRecordCDRToolStripMenuItem.Text = "Call Detail Record (CDR)";
            this.callDetailRecordCDRToolStripMenuItem.Click += new System.EventHandler(this.callDetailRecordCDRToolStripMenuItem_Click);
            // 
            // pluginsToolStripMenuItem
            // 
            this.pluginsToolStripMenuItem.Name = "pluginsToolStripMenuItem";
            this.pluginsToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
            this.pluginsToolStripMenuItem.Text = "Plugins";
            this.pluginsToolStripMenuItem.Click += new System.EventHandler(this.pluginsToolStripMenuItem_Click);
            // 
            // pickupGroupsToolStripMenuItem
            // 
            this.pickupGroupsToolStripMenuItem.Name = "pickupGroupsToolStripMenuItem";
            this.pickupGroupsToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
            this.pickupGroupsToolStripMenuItem.Text = "Pickup Groups";
            this.pickupGroupsToolStripMenuItem.Click += new System.EventHandler(this.pickupGroupsToolStripMenuItem_Click);
            // 
            // userPermissionToolStripMenuItem
            // 
            this.userPermissionToolStripMenuItem.Name = "userPermissionToolStripMenuItem";
            this.userPermissionToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
            this.userPermissionToolStripMenuItem.Text = "User Permission";
            this.userPermissionToolStripMenuItem.Click += new System.EventHandler(this.userPermissionToolStripMenuItem_Click);
            // 
            // securityToolStripMenuItem
            // 
            this.securityToolStripMenuItem.Name = "securityToolStripMenuItem";
            this.securityToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
            this.securityToolStripMenuItem.Text = "Security";
            this.securityToolStripMenuItem.Click += new System.EventHandler(this.securityToolStripMenuItem_Click);
            // 
            // serverToolStripMenuItem1
            // 
            this.serverToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.specialNumberToolStripMenuItem,
            this.networksToolStripMenuItem,
            this.systemOptionsToolStripMenuItem,
            this.foldersToolStripMenuItem1,
            this.proxySitesToolStripMenuItem1,
            this.loadBalanceToolStripMenuItem,
            this.databaseConnectionToolStripMenuItem});
            this.serverToolStripMenuItem1.Name = "serverToolStripMenuItem1";
            this.serverToolStripMenuItem1.Size = new System.Drawing.Size(51, 20);
            this.serverToolStripMenuItem1.Text = "Server";
            // 
            // specialNumberToolStripMenuItem
            // 
            this.specialNumberToolStripMenuItem.Name = "specialNumberToolStripMenuItem";
            this.specialNumberToolStripMenuItem.Size = new System.Drawing.Size(187, 22);
            this.specialNumberToolStripMenuItem.Text = "Special Numbers";
            this.specialNumberToolStripMenuItem.Click += new System.EventHandler(this.specialNumberToolStripMenuItem_Click);
            // 
            // networksToolStripMenuItem
            // 
            this.networksToolStripMenuItem.Name = "networksToolStripMenuItem";
            this.networksToolStripMenuItem.Size = new System.Drawing.Size(187, 22);
            this.networksToolStripMenuItem.Text = "Networks";
            this.networksToolStripMenuItem.Click += new System.EventHandler(this.networksToolStripMenuItem_Click);
            // 
            // systemOptionsToolStripMenuItem
            // 
            this.systemOptionsToolStripMenuItem.Name = "systemOptionsToolStripMenuItem";
            this.systemOptionsToolStripMenuItem.Size = new System.Drawing.Size(187, 22);
            this.systemOptionsToolStripMenuItem.Text = "System Options";
            this.systemOptionsToolStripMenuItem.Click += new System.EventHandler(this.systemOptionsToolStripMenuItem_Click);
            // 
            // foldersToolStripMenuItem1
            // 
            this.foldersToolStripMenuItem1.Name = "foldersToolStripMenuItem1";
            this.foldersToolStripMenuItem1.Size = new System.Drawing.Size(187, 22);
            this.foldersToolStripMenuItem1.Text = "Folders";
            this.foldersToolStripMenuItem1.Click += new System.EventHandler(this.foldersToolStripMenuItem1_Click);
            // 
            // proxySitesToolStripMenuItem1
            // 
            this.proxySitesToolStripMenuItem1.Name = "proxySitesToolStripMenuItem1";
            this.proxySitesToolStripMenuItem1.Size = new System.Drawing.Size(187, 22);
            this.proxySitesToolStripMenuItem1.Text = "Proxy Sites";
            this.proxySitesToolStripMenuItem1.Click += new System.EventHandler(this.proxySitesToolStripMenuItem1_Click);
            // 
            // loadBalanceToolStripMenuItem
            // 
            this.loadBalanceToolStripMenuItem.Name = "loadBalanceToolStripMenuItem";
            this.loadBalanceToolStripMenuItem.Size = new System.Drawing.Size(187, 22);
            this.loadBalanceToolStripMenuItem.Text = "Load Balance";
            this.loadBalanceToolStripMenuItem.Click += new System.EventHandler(this.loadBalanceToolStripMenuItem_Click);
            // 
            // databaseConnectionToolStripMenuItem
            // 
            this.databaseConnectionToolStripMenuItem.Name = "databaseConnectionToolStripMenuItem";
            this.databaseConnectionToolStripMenuItem.Size = new System.Drawing.Size(187, 22);
            this.databaseConnectionToolStripMenuItem.Text = "Database Connection";
            this.databaseConnectionToolStripMenuItem.Click += new System.EventHandler(this.databaseConnectionToolStripMenuItem_Click);
            // 
            // operationsToolStripMenuItem
            // 
            this.operationsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startPBXToolStripMenuItem,
            this.stopPBXToolStripMenuItem,
            this.restartPBXToolStripMenuItem});
            this.operationsToolStripMenuItem.Name = "operationsToolStripMenuItem";
            this.operationsToolStripMenuItem.Size = new System.Drawing.Size(77, 20);
            this.operationsToolStripMenuItem.Text = "Operations";
            // 
            // startPBXToolStripMenuItem
            // 
            this.startPBXToolStripMenuItem.Name = "startPBXToolStripMenuItem";
            this.startPBXToolStripMenuItem.Size = new System.Drawing.Size(134, 22);
            this.startPBXToolStripMenuItem.Text = "Start PBX";
            this.startPBXToolStripMenuItem.Click += new System.EventHandler(this.startPBXToolStripMenuItem_Click);
            // 
            // stopPBXToolStripMenuItem
            // 
            this.stopPBXToolStripMenuItem.Name = "stopPBXToolStripMenuItem";
            this.stopPBXToolStripMenuItem.Size = new System.Drawing.Size(134, 22);
            this.stopPBXToolStripMenuItem.Text = "Stop PBX";
            this.stopPBXToolStripMenuItem.Click += new System.EventHandler(this.stopPBXToolStripMenuItem_Click);
            // 
            // restartPBXToolStripMenuItem
            // 
            this.restartPBXToolStripMenuItem.Name = "restartPBXToolStripMenuItem";
            this.restartPBXToolStripMenuItem.Size = new System.Drawing.Size(134, 22);
            this.restartPBXToolStripMenuItem.Text = "Restart PBX";
            this.restartPBXToolStripMenuItem.Visible = false;
            this.restartPBXToolStripMenuItem.Click += new System.EventHandler(this.restartPBXToolStripMenuItem_Click);
            // 
            // autoDialerToolStripMenuItem
            // 
            this.autoDialerToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tasksToolStripMenuItem,
            this.addTasksToolStripMenuItem});
            this.autoDialerToolStripMenuItem.Name = "autoDialerToolStripMenuItem";
            this.autoDialerToolStripMenuItem.Size = new System.Drawing.Size(78, 20);
            this.autoDialerToolStripMenuItem.Text = "Auto Dialer";
            // 
            // tasksToolStripMenuItem
            // 
            this.tasksToolStripMenuItem.Name = "tasksToolStripMenuItem";
            this.tasksToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.tasksToolStripMenuItem.Text = "Outbound Tasks";
            this.tasksToolStripMenuItem.Click += new System.EventHandler(this.tasksToolStripMenuItem_Click);
            // 
            // addTasksToolStripMenuItem
            // 
            this.addTasksToolStripMenuItem.Name = "addTasksToolStripMenuItem";
            this.addTasksToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.addTasksToolStripMenuItem.Text = "Add Test Calls";
            this.addTasksToolStripMenuItem.Click += new System.EventHandler(this.addTasksToolStripMenuItem_Click);
            // 
            // searchToolStripMenuItem
            // 
            this.searchToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.pBXCallsToolStripMenuItem,
            this.extensionCallsToolStripMenuItem,
            this.aCDCallsToolStripMenuItem,
            this.agentLoginAndLogoutToolStripMenuItem});
            this.searchToolStripMenuItem.Name = "searchToolStripMenuItem";
            this.searchToolStripMenuItem.Size = new System.Drawing.Size(54, 20);
            this.searchToolStripMenuItem.Text = "Search";
            // 
            // pBXCallsToolStripMenuItem
            // 
            this.pBXCallsToolStripMenuItem.Name = "pBXCallsToolStripMenuItem";
            this.pBXCallsToolStripMenuItem.Size = new System.Drawing.Size(230, 22);
            this.pBXCallsToolStripMenuItem.Text = "PBX Calls";
            this.pBXCallsToolStripMenuItem.Click += new System.EventHandler(this.pBXCallsToolStripMenuItem_Click);
            // 
            // extensionCallsToolStripMenuItem
            // 
            this.extensionCallsToolStripMenuItem.Name = "extensionCallsToolStripMenuItem";
            this.extensionCallsToolStripMenuItem.Size = new System.Drawing.Size(230, 22);
            this.extensionCallsToolStripMenuItem.Text = "Extension Calls";
            this.extensionCallsToolStripMenuItem.Click += new System.EventHandler(this.extensionCallsToolStripMenuItem_Click);
            // 
            // aCDCallsToolStripMenuItem
            // 
            this.aCDCallsToolStripMenuItem.Name = "aCDCallsToolStripMenuItem";
            this.aCDCallsToolStripMenuItem.Size = new System.Drawing.Size(230, 22);
            this.aCDCallsToolStripMenuItem.Text = "ACD Calls";
            this.aCDCallsToolStripMenuItem.Click += new System.EventHandler(this.aCDCallsToolStripMenuItem_Click);
            // 
            // agentLoginAndLogoutToolStripMenuItem
            // 
            this.agentLoginAndLogoutToolStripMenuItem.Name = "agentLoginAndLogoutToolStripMenuItem";
            this.agentLoginAndLogoutToolStripMenuItem.Size = new System.Drawing.Size(230, 22);
            this.agentLoginAndLogoutToolStripMenuItem.Text = "ACD Agent Login and Logout";
            this.agentLoginAndLogoutToolStripMenuItem.Click += new System.EventHandler(this.agentLoginAndLogoutToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem,
            this.registerToolStripMenuItem,
            this.setupGuideToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.aboutToolStripMenuItem.Text = "About ...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // registerToolStripMenuItem
            // 
            this.registerToolStripMenuItem.Name = "registerToolStripMenuItem";
            this.registerToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.registerToolStripMenuItem.Text = "Register";
            this.registerToolStripMenuItem.Click += new System.EventHandler(this.registerToolStripMenuItem_Click);
            // 
            // setupGuideToolStripMenuItem
            // 
            this.setupGuideToolStripMenuItem.Name = "setupGuideToolStripMenuItem";
            this.setupGuideToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.setupGuideToolStripMenuItem.Text = "Setup Guide";
            this.setupGuideToolStripMenuItem.Click += new System.EventHandler(this.setupGuideToolStripMenuItem_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.LogRichEdit);
            this.splitContainer1.Size = new System.Drawing.Size(632, 404);
            this.splitContainer1.SplitterDistance = 284;
            this.splitContainer1.TabIndex = 4;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.tvMainForm);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.dataGridView1);
            this.splitContainer2.Size = new System.Drawing.Size(632, 284);
            this.splitContainer2.SplitterDistance = 210;
            this.splitContainer2.TabIndex = 0;
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.Size = new System.Drawing.Size(418, 284);
            this.dataGridView1.TabIndex = 0;
            this.dataGridView1.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridView1_CellClick);
            // 
            // toolStripContainer1
            // 
            // 
            // toolStripContainer1.ContentPanel
            // 
            this.toolStripContainer1.ContentPanel.AutoScroll = true;
            this.toolStripContainer1.ContentPanel.Controls.Add(this.splitContainer1);
            this.toolStripContainer1.ContentPanel.Size = new System.Drawing.Size(632, 404);
            this.toolStripContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.toolStripContainer1.Location = new System.Drawing.Point(0, 0);
            this.toolStripContainer1.Name = "toolStripContainer1";
            this.toolStripContainer1.Size = new System.Drawing.Size(632, 453);
            this.toolStripContainer1.TabIndex = 5;
            this.toolStripContainer1.Text = "toolStripContainer1";
            // 
            // toolStripContainer1.TopToolStripPanel
            // 
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.menuStrip1);
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolStrip1);
            // 
            // toolStrip1
            // 
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripBtnPlay,
            this.toolStripBtnStop});
            this.toolStrip1.Location = new System.Drawing.Point(3, 24);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(58, 25);
            this.toolStrip1.TabIndex = 4;
            // 
            // toolStripBtnPlay
            // 
            this.toolStripBtnPlay.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripBtnPlay.Image = global::SIPPBXGUI.Properties.Resources.Play;
            this.toolStripBtnPlay.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripBtnPlay.Name = "toolStripBtnPlay";
            this.toolStripBtnPlay.Size = new System.Drawing.Size(23, 22);
            this.toolStripBtnPlay.Text = "Start PBX";
            this.toolStripBtnPlay.Click += new System.EventHandler(this.toolStripBtnPlay_Click);
            // 
            // toolStripBtnStop
            // 
            this.toolStripBtnStop.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripBtnStop.Image = global::SIPPBXGUI.Properties.Resources.Stop;
            this.toolStripBtnStop.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripBtnStop.Name = "toolStripBtnStop";
            this.toolStripBtnStop.Size = new System.Drawing.Size(23, 22);
            this.toolStripBtnStop.Text = "Stop PBX";
            this.toolStripBtnStop.Click += new System.EventHandler(this.toolStripBtnStop_Click);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.editToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(95, 26);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(94, 22);
            this.editToolStripMenuItem.Text = "Edit";
            this.editToolStripMenuItem.Click += new System.EventHandler(this.editToolStripMenuItem_Click);
            // 
            // openAIAgentToolStripMenuItem
            // 
            this.openAIAgentToolStripMenuItem.Name = "openAIAgentToolStripMenuItem";
            this.openAIAgentToolStripMenuItem.Size = new System.Drawing.Size(277, 22);
            this.openAIAgentToolStripMenuItem.Text = "OpenAI Agent";
            this.openAIAgentToolStripMenuItem.Click += new System.EventHandler(this.openAIAgentToolStripMenuItem_Click);
            // 
            // PBXMainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(632, 453);
            this.Controls.Add(this.toolStripContainer1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "PBXMainForm";
            this.Text = "PC Best Networks SIP PBX v3";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PBXMainForm_FormClosing);
            this.Load += new System.EventHandler(this.PBXMainForm_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.toolStripContainer1.ContentPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.PerformLayout();
            this.toolStripContainer1.ResumeLayout(false);
            this.toolStripContainer1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
