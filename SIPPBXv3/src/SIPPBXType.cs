/*
 * Holds plain data records for call limits, callbacks, call blocks, shared conference handles and
 * IP filters, plus SIPPBXBase, which gathers the PBX's configuration lists, feature flags, prompt
 * file paths, dial codes and working directories in one object. The SIPPBXBase constructor gives
 * every list an empty collection, except the proxy site list, which gets one default entry. It
 * builds every path from the application's startup folder, creates the working directories if they
 * are absent and empties the temp folder. Nothing here takes a lock, so code that shares these
 * public lists across threads must coordinate access itself.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
namespace SIPPBXv3
{
    /// <summary>
    /// Pairs a name with an optional dial plan, extension and SIP account and two second counts;
    /// the constructor only sets defaults.
    /// </summary>
    public class CallLimit
    {
       public string Name;
        public SIPPBXDialPlan dp;
        public SIPPBXExten extn;
        public SIPAccount sipaccount;
        public int Seconds;
        public int roundupSeconds;

        public CallLimit()
        {
            Name = "";
            dp = null;
            extn = null;
            sipaccount = null;
            Seconds = 0;
            // roundupSeconds starts at 60 while Seconds starts at 0; the references start null, so
            // readers must check them before use.
            roundupSeconds = 60;
        }
    }

    /// <summary>
    /// Unlike CallLimit, which holds object references, this record names its dial plan and
    /// extension by string, and all strings start empty rather than null.
    /// </summary>
    public class CallBack
    {
        public int ID;
        public string Callee;
        public string Caller;
        public string DialPlan;
        public string Exten;
        public string ExtraAttr;
        public CallBack()
        {
            ID = 0;
            Callee = "";
            Caller = "";
            DialPlan = "";
            Exten = "";
            ExtraAttr = "";

        }
    }
    
    /// <summary>
    /// The empty constructor leaves ConfHandle as IntPtr.Zero and FreeTime as DateTime.MinValue
    /// until the caller assigns them.
    /// </summary>
    public class ConfItem
    {
        public IntPtr ConfHandle;
        public DateTime FreeTime;
        public ConfItem()
        { }
    }
    public class CallBlock
    {
        public int ID;
        public string Callee;
        public string Caller;
        public CallBlock()
        {
            ID = 0;
            Callee = "";
            Caller = "";
        }
    }
    /// <summary>
    /// Has no constructor, so its strings start null and its ints start 0, unlike the other records
    /// here, which start with empty strings.
    /// </summary>
    public class IPFilter
    {
        public int DBIdx;
        public int WhiteOrBlack;
        public int FilterType;
        public string IPAddr;
        public string CallID;
        public string MACAddr;
    }
    public class SIPPBXBase
    {
        public List<SIPAccount> sip_acct;
        public List<SIPPBXExten> sip_exten;
        public List<SIPProxySite> sip_proxy_sites;

        public SIPServerSetting sip_set;
        public EmailServerSetting email_set;
        public DBServerSetting db_set;

        public List<SIPPBXDialPlan> sip_dialplan;
        public List<SIPPBXACDHuntGroup> sip_huntgroups;
        public List<SIPPBXRingGroup> sip_ringgroups;
        public List<SIPPBXParkingSlot> sip_parkingslots;
        public List<SIPPBXPagingGroup> sip_paginggroups;
        public List<SIPPBXMonitorGroup> sip_monitorgroups;
        public List<SIPPBXAgent> sip_agents;
        public List<SIPPBXIVR> sip_ivrs;
        public List<AutoDialerTask> auto_dialer_tasks;
        /// <summary>
        /// A queue of AutoDialerTask kept separate from the auto_dialer_tasks list; the constructor
        /// fills neither.
        /// </summary>
        public Queue<AutoDialerTask> call_back_queue;
        public List<ISIPPBXPluginClient> plugins;
        public List<PickUpGroup> pickup_groups;
        public List<SIPConferRoom> sip_conferooms;
        public List<object> user_objects;
        public bool calllimit_enabled;
        public List<CallLimit> call_credits;
        public bool callblock_enabled;
        public List<CallBlock> call_blocks;
        public bool callback_enabled;
        public List<CallBack> call_backlist;
        public List<SIPPBXOpenAINode> openai_nodes;
        public Queue<PBXOptCmd> opt_cmd_queue;
        public SIPPBXWavWorkProcess wav_work;
        public Queue<ConfItem> share_confs;
        public string moh_dir;
        public string pbx_dir;
        public string please_enter_extension_number_dir;
        public string please_enter_password_dir;
        public string please_leave_your_message_after_beep_dir;
        public string please_record_your_greeting_dir;
        public string pickup_shortcode;
        public string acd_number;
        public string agent_login_number;
        public string agent_logout_number;
        public string vmb_code;
        public string blindtrans_code;
        public string consulttrans_code;
        public string trunk_blindtrans_code;
        public string trunk_consulttrans_code;
        public string trunk_hook_flash_code;
        public string magic_cancel_code;
        public string acd_agent_prompt1;
        public string acd_agent_prompt2;
        public string acd_agent_prompt3;
        public string acd_agent_prompt4;
        public string acd_agent_prompt5;
        public string acd_agent_prompt6;
        public string acd_agent_prompt7;
        public string acd_agent_prompt8;
        public string acd_agent_prompt9;
        public string call_limit_prompt;
        public string pbx_ringback_tone;
        public string pbx_dial_tone;
        public string log_dir;
        public int log_level;
        public string report_dir;
        public string record_dir;
        public string plugin_dir;
        public string vmb_dir;
        public PBXCDROption cdr_option;
        public SysOptionSet pbx_sys_set;
        public int no_audio_dur;
        public bool use_gpname_as_dispname;
        public bool get_remote_contact_from_ring;
        public string PBXVersion;
        public short web_port;
        public string web_path;
        public string web_vroot;
        /// <summary>
        /// Defaults to IPAddress.Any in the constructor.
        /// </summary>
        public System.Net.IPAddress web_addr_type;
        public int AudioFormat;
        public int AudioEncode;
        public List<IPFilter> IPFilterList;
        public bool RecordAllCalls;
        /// <summary>
        /// Creates the directory only if it does not exist. Any exception, such as a bad path or
        /// missing permission, is swallowed, so callers cannot tell whether the directory is there
        /// afterwards.
        /// </summary>
        public void CreateDir(string dir_name)
        {
            try
            {
                if (!Directory.Exists(dir_name))
                {
                    Directory.CreateDirectory(dir_name);
                }
            }
            catch (Exception e)
            { }
        }
        /// <summary>
        /// pbx_dir must be assigned before any path built from it, so the order of the assignments
        /// below matters.
        /// </summary>
        public SIPPBXBase()
        {
            sip_acct = new List<SIPAccount>();
            sip_exten = new List<SIPPBXExten>();
            sip_proxy_sites = new List<SIPProxySite>();
            // The proxy site list starts with one default SIPProxySite instead of being empty.
            sip_proxy_sites.Add(new SIPProxySite());
            sip_set = new SIPServerSetting();
            email_set = new EmailServerSetting();
            // db_set alone stays null while the other setting objects are created, so readers must
            // check it for null until it is assigned.
            db_set = null;
            sip_dialplan = new List<SIPPBXDialPlan>();
            sip_huntgroups = new List<SIPPBXACDHuntGroup>();
            sip_ringgroups = new List<SIPPBXRingGroup>();
            sip_parkingslots = new List<SIPPBXParkingSlot>();
            sip_paginggroups = new List<SIPPBXPagingGroup>();
            user_objects = new List<object>();
            opt_cmd_queue = new Queue<PBXOptCmd>();
            sip_monitorgroups = new List<SIPPBXMonitorGroup>();
            sip_agents = new List<SIPPBXAgent>();
            sip_ivrs = new List<SIPPBXIVR>();
            plugins = new List<ISIPPBXPluginClient>();
            pickup_groups = new List<PickUpGroup>();
            sip_conferooms = new List<SIPConferRoom>();
            auto_dialer_tasks = new List<AutoDialerTask>();
            call_back_queue = new Queue<AutoDialerTask>();
            // The converter is only constructed here; its worker thread runs only after
            // StartConvert is called.
            wav_work = new SIPPBXWavWorkProcess();
            calllimit_enabled = false;
            call_credits = new List<CallLimit>();
            callblock_enabled = false;
            call_blocks = new List<CallBlock>();
            callback_enabled = false;
            call_backlist = new List<CallBack>();
            openai_nodes = new List<SIPPBXOpenAINode>();
            IPFilterList = new List<IPFilter>();
            share_confs = new Queue<ConfItem>();
            // StartupPath has no trailing backslash, so each path adds its own; for example
            // "C:\PBX" plus "\moh\" gives "C:\PBX\moh\".
            pbx_dir = Application.StartupPath;
            moh_dir = pbx_dir + "\\moh\\";
            CreateDir(moh_dir);
            // Prompt and tone files are stored as paths only; nothing here checks that they exist.
            please_enter_extension_number_dir = pbx_dir + "\\audio\\Please-enter-extension-number.wav";
            please_enter_password_dir = pbx_dir + "\\audio\\Please-enter-password.wav"; 
            please_leave_your_message_after_beep_dir = pbx_dir + "\\audio\\Please-leave-your-message-after-beep.wav";
            please_record_your_greeting_dir = pbx_dir + "\\audio\\Please-record-your-greeting-after-beep.wav";
            pbx_ringback_tone = pbx_dir + "\\audio\\ringback-tone.wav";
            pbx_dial_tone = pbx_dir + "\\audio\\dial-tone.wav";
            call_limit_prompt = pbx_dir + "\\audio\\3m-call-limit.wav";
            log_dir = pbx_dir + "\\log\\";
            CreateDir(log_dir);
            report_dir = pbx_dir + "\\report\\";
            CreateDir(report_dir);
            record_dir = pbx_dir + "\\record\\";
            CreateDir(record_dir);
            plugin_dir = pbx_dir + "\\plugin\\";
            CreateDir(plugin_dir);
            vmb_dir = pbx_dir + "\\vmb\\";
            CreateDir(vmb_dir);
            // The temp folder is created first so the cleanup below has a folder to list.
            CreateDir(pbx_dir + "\\temp\\");
            web_port = 8012;
            web_path = pbx_dir + "\\web\\";
            web_vroot = "/";
            web_addr_type = System.Net.IPAddress.Any;
            // Deletes every file directly inside temp, but not subfolders. A file that cannot be
            // deleted ends the loop and leaves the remaining files, and the exception is ignored.
            try{
                string[] fileNames = Directory.GetFiles(pbx_dir + "\\temp\\");
                foreach (string fn in fileNames)
                {
                    File.Delete(fn);

                }
            }
            catch (Exception e) { }
            log_level = 4;
            pickup_shortcode = "#";
            
            // Default feature codes stored as plain strings; callers may overwrite any of them
            // after construction.
            acd_number = "*9000";
            agent_login_number = "*71";
            agent_logout_number = "*72";
            vmb_code = "*91";

            blindtrans_code = "*#"; 
            consulttrans_code = "**";
            trunk_hook_flash_code = "*5";
            trunk_blindtrans_code = "*4";
            trunk_consulttrans_code = "*3";
            magic_cancel_code = "##";
            acd_agent_prompt1 = pbx_dir + "\\audio\\Please-enter-agent-code.wav";
            acd_agent_prompt2 = pbx_dir + "\\audio\\Please-enter-agent-password.wav";
            acd_agent_prompt3 = pbx_dir + "\\audio\\login-ok.wav";
            acd_agent_prompt4 = pbx_dir + "\\audio\\login-failed.wav";
            acd_agent_prompt5 = pbx_dir + "\\audio\\logout-ok.wav";
            acd_agent_prompt6 = pbx_dir + "\\audio\\logout-failed.wav";
            acd_agent_prompt7 = pbx_dir + "\\audio\\Please-enter-acd-group-name.wav";
            acd_agent_prompt8 = pbx_dir + "\\audio\\Please-enter-acd-group-name-to-logout.wav";
            acd_agent_prompt9 = pbx_dir + "\\audio\\you-are-in-queue-position.wav";
            cdr_option = new PBXCDROption();
            pbx_sys_set = new SysOptionSet();
            no_audio_dur = 0;
            // The recording format is stored as the int value of the enum member rather than as
            // the enum type.
            AudioFormat = (int)RECORD_AUDIO_FORMAT.WAV_FORMAT;
            AudioEncode = 0;
            use_gpname_as_dispname = false;
            get_remote_contact_from_ring = false;
            RecordAllCalls = false;
            PBXVersion = "";
        }

    }



}
