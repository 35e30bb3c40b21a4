/*
 * Holds the PBX's configuration and record types, and runs the auto-dialer, which moves call jobs
 * from a database table through PBX channels and back into a results table. Most classes are plain
 * field holders whose constructors set defaults. AutoDialerTask is where the work happens. GetJobs
 * claims rows from auto_dialer_jobs into m_JobsQueue. ProcessJobs seizes a channel for each queued
 * job and places an extension, SIP-address or SIP-account call, and it sends failed jobs to
 * m_JobsDone. SaveJobs drains m_JobsDone into auto_dialer_done and releases the concurrent-call
 * count that ProcessJobs took through IncCallNum.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using Newtonsoft.Json;

namespace SIPPBXv3
{
    /// <summary>
    /// A named command with its argument string and a numeric ID. The constructor sets ID to zero
    /// and both strings to empty, so no field is null.
    /// </summary>
    public class PBXOptCmd
    {
        public long ID;

        public String CmdName;
        public String CmdArgs;

        public PBXOptCmd()
        {
            ID = 0;
            CmdName = "";
            CmdArgs = "";
        }

    }

    /// <summary>
    /// CDR output settings, one bit mask each for the PBX, ACD, extension and agent records. The
    /// accessors test only bit 0x1 (text) and bit 0x2 (database). For example, pbx_cdr = 3 makes
    /// both pbx_cdr_to_txt and pbx_cdr_to_db return true. No accessor here reads the 0x4 value that
    /// the field comment mentions.
    /// </summary>
    public class PBXCDROption
    {
        public int pbx_cdr;  //CDR method bit1: 0-turn off 1-to txt 2-to odbc 4-to API
        public int acd_cdr;
        public int exten_cdr;
        public int agent_cdr;
        public PBXCDROption()
        {
            pbx_cdr = 0;
            acd_cdr = 0;
            exten_cdr = 0;
            agent_cdr = 0;
        }

        /// <summary>
        /// Masks one bit and compares it with that bit, so other bits set in the field do not
        /// affect the result.
        /// </summary>
        public bool pbx_cdr_to_txt() { return ((pbx_cdr & 0x1) == 0x1); }
        public bool pbx_cdr_to_db() { return ((pbx_cdr & 0x2) == 0x2); }
        public bool acd_cdr_to_txt() { return ((acd_cdr & 0x1) == 0x1); }
        public bool acd_cdr_to_db() { return ((acd_cdr & 0x2) == 0x2); }
        public bool exten_cdr_to_txt() { return ((exten_cdr & 0x1) == 0x1); }
        public bool exten_cdr_to_db() { return ((exten_cdr & 0x2) == 0x2); }
        public bool agent_cdr_to_txt() { return ((agent_cdr & 0x1) == 0x1); }
        public bool agent_cdr_to_db() { return ((agent_cdr & 0x2) == 0x2); }
    }

    /// <summary>
    /// A list of member names, read according to the mb_type code listed below. The list starts
    /// empty rather than null, so callers can add to it straight away.
    /// </summary>
    public class PBXMemberList
    {
        //Member type mb_type: 0-PBXExten 1-ACDAgent
        //                     2-IVRDefinition 3-AutoAttend
        //                     4-ConferenceDefinition 5-HuntingGroup
        //                     6-SpeedCallList
        public int mb_type;
        public List<string> members;

        public PBXMemberList()
        {
            mb_type = 0;
            members = new List<string>();
        }
    }

    /// <summary>
    /// One SIP account's registration and outbound-call settings. ProcessJobs builds the request
    /// URI and the From identity from DomainServer, UserName, DisplayName, UseLocalIPInFrom,
    /// OutboundAcceptOtherID, SIPTrunk and DIDList.
    /// </summary>
    public class SIPAccount
    {
        public int AccID;
        public string DisplayName;
        public string UserName;
        public string DomainServer;
        public string ProxyServer;
        public string AuthName;
        public string Password;
        public int ExpireSec;
        public bool RegWithProxyServer;
        public bool Registered;
        public bool OutboundAcceptOtherID; //If true, then when there is a caller to dial the call out, the caller is accepted.
        public bool OutboundAppendExtenID; //If true, then calls from extension to sip account will append the extension number in the INVITE message.
        public bool UseLocalIPInFrom;      //If true, then when dialing out, asserted identity in the INVITE message's from: field will be replaced by "localipaddress" or mapped public address.
        public string MappedExten;         //mapped to a specific extension for notification for in-call inbound. mapped to "" then is for all PBX users
        /// <summary>
        /// In ProcessJobs, the first entry becomes the caller ID when the account accepts other IDs
        /// (or is a both-way trunk) and the job has no caller. If the list is empty, UserName is
        /// kept.
        /// </summary>
        public List<string> DIDList;

        public bool Disabled;

        /// <summary>
        /// Starts as IntPtr.Zero. The constructor gives it no other value.
        /// </summary>
        public IntPtr accHandle;
        //14.11.2017: adding support to mixed mode SIP or SIPS
        //Added SIPProtocol variable to decide what protocol and port to use
        public int SIPProtocol;
        public int SIPTrunk;
        public int UseSRTP;

        public SIPAccount()
        {
            AccID = 0;
            DisplayName = "";
            UserName = "";
            DomainServer = ""; //server or ip addr
            ProxyServer = "";
            AuthName = "";
            Password = "";
            // Registration expiry defaults to 3600 seconds, which is one hour.
            ExpireSec = 3600;
            RegWithProxyServer = true;
            Registered = false;
            Disabled = false;
            DIDList = new List<string>();
            accHandle = IntPtr.Zero;
            OutboundAcceptOtherID = false;
            OutboundAppendExtenID = false;
            UseLocalIPInFrom = false;
            MappedExten = "";
            SIPProtocol = 0;
            SIPTrunk = 0;
            UseSRTP = 0;
        }

    }

    /// <summary>
    /// Settings for the PBX's own SIP and RTP listener, codecs, NAT handling and manager port. The
    /// constructor fills in working defaults.
    /// </summary>
    public class SIPServerSetting
    {
        /// <summary>
        /// When empty, ProcessJobs uses env.GetMappedPublicSIPIPAddress() as the host in the From
        /// identity of accounts with UseLocalIPInFrom. When set, this address is used instead.
        /// </summary>
        public string sipAddr;

        public ushort sipPort;
        public ushort rtpPort;
        public ushort rtpPortSpace;
        public ushort internalPort;

        public string auCodecs; //use ; to separate multiple codec. codes can be: g729, gsm, g723, 0,8,3 for ulaw, alaw, gsm, pcmu
        public string videoCodecs; //Format is codec:bitrate where codec=h264 and bitrate=64,128,384
        public string sStunServer;
        public int dtmfMethod;  //bit0: 0-RFC2833 1-SIP 2-Inband  bit1: 0-No Detect 1-Detect

        public string sPublicIPAddr;
        public ushort managerPort;
        public string sUAName;

        public ushort dynMapRTP; //0: AUTO  1: One-to-One RTP port mapping
        public bool doRTPRelay;  //true - relay  false - no relay even in NAT situation
        public bool useDNSSRV;   //use DNS SRV 
        public bool doExtenProxy; 

        public bool bForwardPAssertedIdentity;

        //14.11.2017: adding support to mixed mode SIP or SIPS
        //Added SIPProtocol variable to decide what protocol we should wait on
        public int sipProtocol;
        //srtpMask 0 - No SRTP    1 - Optional    2 - Mandatory            default Optional
        public int srtpType;

        public SIPServerSetting()
        {
            sipAddr = "";

            sipPort = 5060;
            rtpPort = 19200;
            rtpPortSpace = 4;
            internalPort = 8922;

            auCodecs = "0,8,3";
            videoCodecs = "";
            sStunServer = "";
            // 0x03 sets the two low bits of the mask described on the field above.
            dtmfMethod = 0x03; //Default is RFC2833 detect both in-band and out-band

            sPublicIPAddr = "";       //127.0.0.1 means not overwrite
            managerPort = 9232;
            sUAName = "";

            dynMapRTP = 1;

            doRTPRelay = false;
            useDNSSRV = false;

            doExtenProxy = false;

            bForwardPAssertedIdentity = false;

            sipProtocol = 1;
            srtpType = 1;
        }
    }

    /// <summary>
    /// A voicemail box, with its prompt, owning extension, notification address and PIN. vmbExten
    /// starts null, so code that reads it must check for null.
    /// </summary>
    public class VoiceMailBox
    {
        public string vmbPrompt;
        public SIPPBXExten vmbExten;
        public string vmbEmailAddr;
        public int maxLengthInSecond;
        public string vmbUniqueFileName;
        public string vmbPassword;

        public VoiceMailBox()
        {
            vmbPrompt = "";
            vmbExten = null;
            vmbEmailAddr = "";
            // 60 * 10 gives a default limit of 600 seconds, which is ten minutes.
            maxLengthInSecond = 60 * 10;
            vmbUniqueFileName = "";
            vmbPassword = "";
        }
    }

    /// <summary>
    /// System-wide call options: codec preferences, inbound permission for extensions, ringback and
    /// music-on-hold playback, no-audio disconnection, DTMF handling and the realtime speech
    /// service settings.
    /// </summary>
    public class SysOptionSet
    {
        public string PreferOutlineCodec;
        public string PreferExtensionCodec;
        public int OutPercent;
        public bool bExtenCanInbound;
        public int MaxProxyUserRegSec;
        public string sRestartTime;
        public bool bRandomPlayMOH;
        public bool bPlayRingbackTone;

        //14.8.2018 added for no audio disconnection
        public bool bNoAudioDisconnect;
        /// <summary>
        /// Defaults to 10. It is paired with bNoAudioDisconnect, which starts false.
        /// </summary>
        public int NoAudioDisconnectDur;
        public int MaxCallDuration;

        //Added on 23.2.2020 for stop playing once DTMF is detected
        public bool bStopPlayingForFirstDTMFkey;

        //Added on 29.12.2024 for OpenAI integration
        public int useOpenAI;
        // address of the realtime speech service the AI nodes connect to
        public string sOpenAIUrl;


        public SysOptionSet()
        {
            PreferOutlineCodec = "";
            PreferExtensionCodec = "";
            // OutPercent defaults to 50.
            OutPercent = 50;

            bExtenCanInbound = true;
            MaxProxyUserRegSec = 3600;
            sRestartTime = "";

            bRandomPlayMOH = false;

            bPlayRingbackTone = false;
            bNoAudioDisconnect = false;
            NoAudioDisconnectDur = 10;
            MaxCallDuration = 0;
            bStopPlayingForFirstDTMFkey = false;

            // useOpenAI is an int flag and starts at 0. sOpenAIUrl gets a default address, so code
            // reading it never sees an empty string unless a caller sets one.
            useOpenAI = 0;
            sOpenAIUrl = "wss://api.openai.com/v1/realtime?model=gpt-4o-realtime-preview-2024-12-17";
        }
    }

    /// <summary>
    /// Outgoing mail server settings. The defaults are port 25 with SSL off, and empty server,
    /// address and password strings.
    /// </summary>
    public class EmailServerSetting
    {
        public string emailServer;
        public ushort emailPort;
        public string emailAddr;
        public string emailPassword;
        public bool emailSSL;

        public EmailServerSetting()
        {
            emailServer = "";
            emailAddr = "";
            emailPassword = "";
            emailPort = 25;
            emailSSL = false;
        }
    }
    //Added on 19.2.2018 for Auto Dialer Job class definition
    public class CallJob
    {
        /// <summary>
        /// Primary key of the auto_dialer_jobs row. GetJobs uses it to delete the row, and SaveJobs
        /// writes it back as the first value.
        /// </summary>
        public long ID;
        public short JobTypeCode;
        public string Caller;
        /// <summary>
        /// A value that matches an extension name is dialled as that extension. Any other value is
        /// sent as the user part of a SIP URI on the task's account.
        /// </summary>
        public string Callee; //A number could be extension, sip number, or OutboundDialPlan number
        public string JobID;
        //Time for the job to be start handling different from CallTime in the database when call is delayed to the next day
        public DateTime InitTime;
        public DateTime BeginTime;
        public DateTime EndTime;
        public string DTMFs;
        /// <summary>
        /// Back-reference to the owning task. GetJobs sets it to the task that fetched the job, and
        /// ProcessJobs reads the dial plan, SIP account and detection flag through it.
        /// </summary>
        public AutoDialerTask Task;
        /// <summary>
        /// ProcessJobs sets this to -1 on each failure before dialling. In SaveJobs, -1 together
        /// with a finalCode from -100 to -108 means no call slot was taken.
        /// </summary>
        public int CallResult;
        public int DetectResult;
        public int finalCode;
        public string finalCodeDesc;
        public string CallID;
        public string RecordFile;
        /// <summary>
        /// Callback jobs are never placed in m_JobsDone by ProcessJobs failures, and SaveJobs skips
        /// them without writing them to the database.
        /// </summary>
        public bool isCallBack;

        /// <summary>
        /// All three timestamps start at the construction time. ProcessJobs resets InitTime when
        /// the call is actually placed.
        /// </summary>
        public CallJob()
        {
            ID = 0;
            JobTypeCode = 0;
            Caller = "";
            Callee = "";
            JobID = "";
            InitTime = DateTime.Now;
            BeginTime = DateTime.Now; ;
            EndTime = DateTime.Now;
            DTMFs = "";
            Task = null;
            CallResult = 0;
            DetectResult = -3;//do not detect
            finalCode = 0;
            finalCodeDesc = "";
            CallID = "";
            RecordFile = "";
            isCallBack = false;
        }
    }
    //Added on 20.2.2018 for Auto Dialer task class definition
    public class AutoDialerTask
    {
        /// <summary>
        /// An auto-dialer task for one job type code. It owns a pending queue and a finished queue,
        /// and it limits concurrent calls with m_maxSimCalls and m_curNumCalls.
        /// </summary>
        public string task_name;
        public bool isOn;
        public short type_code;
        public string sip_acc;
        public string dial_plan;

        /// <summary>
        /// Non-generic queues that hold CallJob objects, so each Dequeue needs a cast. m_JobsQueue
        /// holds jobs waiting for a channel, and m_JobsDone holds jobs waiting for SaveJobs.
        /// </summary>
        public Queue m_JobsQueue;
        public Queue m_JobsDone;

        public int m_ringTimeout;
        /// <summary>
        /// A value of zero or below means no limit. CanCallOut and IncCallNum both check for this.
        /// </summary>
        public int m_maxSimCalls;
        /// <summary>
        /// Raised by IncCallNum for each call placed, and lowered by DecCallNum in SaveJobs. It
        /// never drops below zero.
        /// </summary>
        public int m_curNumCalls;

        public bool m_bEnableDetect;
        public bool m_bDiscAfterDetect;

        public AutoDialerTask()
        {
            isOn = false;
            task_name = "";
            type_code = 0;
            sip_acc = "";
            dial_plan = "";
            m_JobsQueue = new Queue();
            m_JobsDone = new Queue();
            m_ringTimeout = 0;
            m_maxSimCalls = 0;
            m_curNumCalls = 0;
            m_bEnableDetect = false;
            m_bDiscAfterDetect = false;
        }

        /// <summary>
        /// Returns true when calls are unlimited or below the limit. For example, with
        /// m_maxSimCalls = 2, counts 0 and 1 return true and count 2 returns false.
        /// </summary>
        public bool CanCallOut()
        {
            if (m_maxSimCalls <= 0)
                return true;
            else return (m_curNumCalls < m_maxSimCalls);
        }

        /// <summary>
        /// Takes one call slot. At the limit it returns false and leaves the count unchanged. With
        /// no limit (m_maxSimCalls &lt;= 0) it always increments and returns true.
        /// </summary>
        public bool IncCallNum()
        {
            if (m_maxSimCalls <= 0)
            {
                m_curNumCalls++;
                return true;
            }
            if (m_curNumCalls >= m_maxSimCalls)
            {
                return false;
            }
            m_curNumCalls++;
            return true;
        }

        public void DecCallNum()
        {
            // The guard keeps the count from going negative when more jobs are released than were
            // taken.
            if (m_curNumCalls > 0) m_curNumCalls--;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, and turns
        /// null into an empty string. For example, O'Neil becomes O''Neil.
        /// </summary>
        private static string SqlText(string s)
        {
            return s == null ? "" : s.Replace("'", "''");
        }

        /// <summary>
        /// Dials queued jobs until the queue is empty, the concurrency limit is reached, no channel
        /// can be seized, or a null job is dequeued. Every failure path frees the seized channel
        /// before it continues; otherwise that channel would stay seized. finalCode values -100 to
        /// -108 identify the failure paths, and SaveJobs relies on that range. Returns the number
        /// of calls placed in this pass; failed jobs are not counted.
        /// </summary>
        public int ProcessJobs(GTSIPPBXEnv env)
        {
            int nJobsCalled = 0;
            SIPPBXChan chan = null;
            CallJob job = null;
            while (m_JobsQueue.Count > 0 && CanCallOut())
            {
                chan = env.pbx.SeizeChannelForOutbound(env);
                if (chan == null) break;
                // The channel is reset and marked outbound before the job is attached. This keeps
                // state from a previous call off the new one.
                chan.ResetAll("", 0, env.pbx, null);
                chan.call_dir = (int)SIPCALLDIR.CALL_DIR_OUTBOUND;
                job = (CallJob)m_JobsQueue.Dequeue();
                // The loop ends here, and the channel seized for this pass is freed first.
                if (job == null)
                {
                    env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                    break;
                }
                string dest_AOR;
                string caller_ID;
                SIPPBXDialPlan plan;
                // Looks up the dial plan by the name on the job's task, not on this instance. For
                // jobs loaded by GetJobs the two are the same object.
                plan = env.pbx.getDialPlanByPlanName(job.Task.dial_plan);
                if (plan == null)
                {
                    env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                    job.CallResult = -1;
                    job.finalCode = -100;
                    job.finalCodeDesc = "Call job failed(-1) as dialplan is not found!";
                    if (!job.isCallBack)
                        m_JobsDone.Enqueue(job);
                    env.LOG_Trace(1, "Call job failed(-1) as dialplan is not found!");
                    env.LogoutText("Call job failed(-1) as dialplan is not found!");
                    continue;
                }
                SIPAccount acc = env.pbx.getSIPAccountByUserName(job.Task.sip_acc);
                SIPPBXExten dest_exten = env.pbx.getExtensionByName(job.Callee);
                env.LogoutText("Call task dialplan " + job.Task.dial_plan +
                    " sip account " + job.Task.sip_acc + " callee " + job.Callee);
                // A job needs either a SIP account for the task or a callee that names an
                // extension. If both lookups fail, the job fails with -101. This check also means
                // acc is non-null in the non-extension branch below.
                if (acc == null && dest_exten == null)
                {
                    env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                    job.CallResult = -1;
                    job.finalCode = -101;
                    job.finalCodeDesc = "Call job failed(-1) as SIP account is not found!";
                    if (!job.isCallBack)
                        m_JobsDone.Enqueue(job);
                    env.LOG_Trace(1, "Call job failed(-1) as SIP account is not found!");
                    env.LogoutText("Call job failed(-1) as SIP account is not found!");
                    continue;
                }
                //Cool, put the job into the channel to make phone calls
                chan.call_job = job;
                // Voice activity detection is switched on before the call is placed, so detection
                // covers the whole call.
                if (job.Task.m_bEnableDetect)
                    env.Send_EnableVAD(chan.index);
                // The callee is a local extension. A virtual extension is dialled at its
                // destination address. A registered extension that is free, or that accepts
                // multiple calls, is called directly. Anything else fails with -104.
                if (dest_exten != null)
                {
                    chan.link_exten = dest_exten;
                    chan.GenerateRecordFileName(env.pbx, false);
                    if (dest_exten.IsVirtualExten())
                    {
                        // A destination containing "." or "@" is treated as a SIP address and
                        // wrapped in <sip:...> unless it already contains "sip:". Anything else is
                        // treated as a number and routed through a dial plan.
                        if (dest_exten.VirtualExtenDestAddr.Contains(".") ||
                            dest_exten.VirtualExtenDestAddr.Contains("@"))
                        {
                            if (dest_exten.VirtualExtenDestAddr.Contains("sip:"))
                                env.pbx.MakeSIPAddrCall(env, chan.index, dest_exten.VirtualExtenDestAddr, "");
                            else
                                env.pbx.MakeSIPAddrCall(env, chan.index, "<sip:" + dest_exten.VirtualExtenDestAddr + ">", "");
                        }
                        else
                        {
                            // The plan variable is overwritten with the plan matched for the
                            // virtual destination number. The task's own plan is no longer used in
                            // this branch.
                            plan = env.pbx.getDialPlanByCalledNum(env, dest_exten.VirtualExtenDestAddr, "", "", "", null, 1);
                            if (plan != null)
                            {
                                acc = env.pbx.getDialPlanSIPAccount(plan);
                                if (acc != null)
                                {
                                    // Strips as many leading characters as OutboundPreStrip has,
                                    // then adds OutboundPrepend. The number must be at least as
                                    // long as the strip prefix. For example, number 90123456 with
                                    // strip "9" and prepend "00" gives 00123456, and then
                                    // <sip:00123456@D> for domain D.
                                    dest_AOR = plan.OutboundPrepend + dest_exten.VirtualExtenDestAddr.Substring(plan.OutboundPreStrip.Length);
                                    dest_AOR = dest_AOR + "@" + acc.DomainServer;
                                    dest_AOR = "<sip:" + dest_AOR + ">";
                                    caller_ID = acc.UserName;
                                    if (caller_ID == "") caller_ID = "unknown";
                                    if (acc.UseLocalIPInFrom)
                                    {
                                        if (env.pbx.sip_set.sipAddr.Length > 0)
                                            caller_ID = caller_ID + "@" + env.pbx.sip_set.sipAddr;
                                        else
                                            caller_ID = caller_ID + "@" + env.GetMappedPublicSIPIPAddress();
                                    }
                                    else
                                        caller_ID = caller_ID + "@" + acc.DomainServer;
                                    // The identity takes the form DisplayName<sip:user@host>. For
                                    // example, display name Front, user 1001 and host D give
                                    // Front<sip:1001@D>.
                                    caller_ID = acc.DisplayName + "<sip:" + caller_ID + ">";
                                    env.pbx.MakeOutboundCall(env, chan.index, dest_AOR, caller_ID, acc);
                                }
                                else
                                {
                                    env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                                    job.CallResult = -1;
                                    job.finalCode = -102;
                                    job.finalCodeDesc = "Call job failed(-1) as dialplan SIP account index is not in range!";
                                    if (!job.isCallBack)
                                        m_JobsDone.Enqueue(job);
                                    env.LOG_Trace(1, "Call job failed(-1) as dialplan SIP account index is not in range!");
                                    env.LogoutText("Call job failed(-1) as dialplan SIP account index is not in range!");
                                    continue;
                                }
                            }
                            else
                            {
                                env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                                job.CallResult = -1;
                                job.finalCode = -103;
                                job.finalCodeDesc = "Call job failed(-1) as dialplan is null!";
                                if (!job.isCallBack)
                                    m_JobsDone.Enqueue(job);
                                env.LOG_Trace(1, "Call job failed(-1) as dialplan is null!");
                                env.LogoutText("Call job failed(-1) as dialplan is null!");
                                continue;
                            }
                        }
                    }
                    else if (dest_exten.IsRegistered())
                    {
                        // A busy extension is still called when bMultipleCalls is set.
                        if (dest_exten.InCalling == SIPPBXState.NotInCall || dest_exten.bMultipleCalls)
                        {
                            // The request URI takes the callee as the user part. The host part is
                            // derived from the extension's RegFromID by GetSIPAddressInfo.
                            string local_AOR = "<sip:" + job.Callee + "@" +
                                GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, dest_exten.RegFromID) + ">";
                            env.pbx.MakeExtensionCall(env, chan.index, dest_exten.RegFromID, local_AOR, dest_exten);
                        }
                        else
                        {
                            env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                            job.CallResult = -1;
                            job.finalCode = -104;
                            job.finalCodeDesc = "Call job failed(-1) as extension is not online or extension is busy on the phone!";
                            if (!job.isCallBack)
                                m_JobsDone.Enqueue(job);
                            env.LOG_Trace(1, "Call job failed(-1) as extension is not online or extension is busy on the phone!");
                            env.LogoutText("Call job failed(-1) as extension is not online or extension is busy on the phone!");
                            continue;
                        }
                    }
                    else
                    {
                        env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                        job.CallResult = -1;
                        job.finalCode = -104;
                        job.finalCodeDesc = "Call job failed(-1) as extension is not online or extension is busy on the phone!";
                        if (!job.isCallBack)
                            m_JobsDone.Enqueue(job);
                        env.LOG_Trace(1, "Call job failed(-1) as extension is not online or extension is busy on the phone!");
                        env.LogoutText("Call job failed(-1) as extension is not online or extension is busy on the phone!");
                        continue;
                    }
                    // Bookkeeping on success only. IncCallNum's result is not checked, because
                    // CanCallOut at the top of the loop has already confirmed there is room.
                    job.InitTime = DateTime.Now;
                    IncCallNum();
                    nJobsCalled++;
                }
                else
                {
                    // The callee is not an extension, so acc is non-null here (see the check
                    // above). For example, callee 5551234 and domain D give <sip:5551234@D>.
                    dest_AOR = job.Callee;
                    dest_AOR = dest_AOR + "@" + acc.DomainServer;
                    dest_AOR = "<sip:" + dest_AOR + ">";
                    caller_ID = acc.UserName;
                    // The caller ID defaults to the account's UserName. If the account accepts
                    // other IDs or is a both-way trunk, it becomes the job's Caller, or the first
                    // DID when Caller is empty. An ID that is still empty becomes "unknown".
                    if (acc.OutboundAcceptOtherID || acc.SIPTrunk == (int)PBXConstants.SIPTRUNK_OPT.TRUNK_BOTH)
                    {
                        if (job.Caller.Length == 0)
                        {
                            if (acc.DIDList.Count > 0)
                                caller_ID = acc.DIDList[0];
                        }
                        else
                            caller_ID = job.Caller;
                    }
                    if (caller_ID == "") caller_ID = "unknown";
                    // The host part of the identity is the configured SIP address, or the mapped
                    // public address if that is empty. When UseLocalIPInFrom is off, the account's
                    // domain is used.
                    if (acc.UseLocalIPInFrom)
                    {
                        if (env.pbx.sip_set.sipAddr.Length > 0)
                            caller_ID = caller_ID + "@" + env.pbx.sip_set.sipAddr;
                        else
                            caller_ID = caller_ID + "@" + env.GetMappedPublicSIPIPAddress();
                    }
                    else
                        caller_ID = caller_ID + "@" + acc.DomainServer;
                    caller_ID = acc.DisplayName + "<sip:" + caller_ID + ">";

                    // plan is still the task's dial plan here. A both-direction plan that dials
                    // extensions turns the job into an extension-to-extension call: the extension
                    // rung is job.Caller, or else the plan's DestAddress. The caller-ID work above
                    // is then not used, and failures use codes -105 to -108.
                    if (plan.CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_BOTH &&
                        plan.CallPlan == SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION)
                    {
                        //dest_ext is calling extension and this part is for extension to extension auto dialer"
                        SIPPBXExten dest_ext = env.pbx.getExtensionByName(job.Caller);
                        if (dest_ext == null)
                            dest_ext = env.pbx.getExtensionByName(plan.DestAddress);
                        if (dest_ext == null)
                        {
                            env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                            job.CallResult = -1;
                            job.finalCode = -105;
                            job.finalCodeDesc = "Call job failed(-1) as the extension trying to reach is null!";
                            if (!job.isCallBack)
                                m_JobsDone.Enqueue(job);
                            env.LOG_Trace(1, "Call job failed(-1) as the extension trying to reach is null!");
                            env.LogoutText("Call job failed(-1) as the extension trying to reach is null!");
                            continue;
                        }
                        chan.link_exten = dest_ext;
                        chan.GenerateRecordFileName(env.pbx, false);
                        if (dest_ext.IsVirtualExten())
                        {
                            if (dest_ext.VirtualExtenDestAddr.Contains(".") ||
                                dest_ext.VirtualExtenDestAddr.Contains("@"))
                            {
                                if (dest_ext.VirtualExtenDestAddr.Contains("sip:"))
                                    env.pbx.MakeSIPAddrCall(env, chan.index, dest_ext.VirtualExtenDestAddr, "");
                                else
                                    env.pbx.MakeSIPAddrCall(env, chan.index, "<sip:" + dest_ext.VirtualExtenDestAddr + ">", "");
                            }
                            else
                            {
                                plan = env.pbx.getDialPlanByCalledNum(env, dest_ext.VirtualExtenDestAddr, "", "", "", null, 1);
                                if (plan != null)
                                {
                                    acc = env.pbx.getDialPlanSIPAccount(plan);
                                    if (acc != null)
                                    {
                                        dest_AOR = plan.OutboundPrepend + dest_ext.VirtualExtenDestAddr.Substring(plan.OutboundPreStrip.Length);
                                        dest_AOR = dest_AOR + "@" + acc.DomainServer;
                                        dest_AOR = "<sip:" + dest_AOR + ">";
                                        caller_ID = acc.UserName;
                                        if (caller_ID == "") caller_ID = "unknown";
                                        if (acc.UseLocalIPInFrom)
                                        {
                                            if (env.pbx.sip_set.sipAddr.Length > 0)
                                                caller_ID = caller_ID + "@" + env.pbx.sip_set.sipAddr;
                                            else
                                                caller_ID = caller_ID + "@" + env.GetMappedPublicSIPIPAddress();
                                        }
                                        else
                                            caller_ID = caller_ID + "@" + acc.DomainServer;
                                        caller_ID = acc.DisplayName + "<sip:" + caller_ID + ">";
                                        env.pbx.MakeOutboundCall(env, chan.index, dest_AOR, caller_ID, acc);
                                    }
                                    else
                                    {
                                        env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                                        job.CallResult = -1;
                                        job.finalCode = -106;
                                        job.finalCodeDesc = "Call job failed(-1) as dialplan SIP account index is not in range!";
                                        if (!job.isCallBack)
                                            m_JobsDone.Enqueue(job);
                                        env.LOG_Trace(1, "Call job failed(-1) as dialplan SIP account index is not in range!");
                                        env.LogoutText("Call job failed(-1) as dialplan SIP account index is not in range!");
                                        continue;
                                    }
                                }
                                else
                                {
                                    env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                                    job.CallResult = -1;
                                    job.finalCode = -107;
                                    job.finalCodeDesc = "Call job failed(-1) as dialplan is null!";
                                    if (!job.isCallBack)
                                        m_JobsDone.Enqueue(job);
                                    env.LOG_Trace(1, "Call job failed(-1) as dialplan is null!");
                                    env.LogoutText("Call job failed(-1) as dialplan is null!");
                                    continue;
                                }
                            }
                        }
                        else if (dest_ext.IsRegistered())
                        {
                            if (dest_ext.InCalling == SIPPBXState.NotInCall || dest_ext.bMultipleCalls)
                            {
                                // job.Callee still supplies the user part here, even though the
                                // extension reached was chosen from Caller or DestAddress.
                                string local_AOR = "<sip:" + job.Callee + "@" +
                                    GTAPIASM.GTAPIEnv.GetSIPAddressInfo(2, dest_ext.RegFromID) + ">";
                                env.pbx.MakeExtensionCall(env, chan.index, dest_ext.RegFromID, local_AOR, dest_ext);
                            }
                            else
                            {
                                env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                                job.CallResult = -1;
                                job.finalCode = -108;
                                job.finalCodeDesc = "Call job failed(-1) as extension is not online or extension is busy on the phone! *#";
                                if (!job.isCallBack)
                                    m_JobsDone.Enqueue(job);
                                env.LOG_Trace(1, "Call job failed(-1) as extension is not online or extension is busy on the phone! *#");
                                env.LogoutText("Call job failed(-1) as extension is not online or extension is busy on the phone! *#");
                                continue;
                            }
                        }
                        else
                        {
                            env.pbx.FreeSeizedOutboundChannel(env, chan.index);
                            job.CallResult = -1;
                            job.finalCode = -108;
                            job.finalCodeDesc = "Call job failed(-1) as extension is not online or extension is busy on the phone! *#";
                            if (!job.isCallBack)
                                m_JobsDone.Enqueue(job);
                            env.LOG_Trace(1, "Call job failed(-1) as extension is not online or extension is busy on the phone! *#");
                            env.LogoutText("Call job failed(-1) as extension is not online or extension is busy on the phone! *#");
                            continue;
                        }
                        job.InitTime = DateTime.Now;
                        IncCallNum();
                        nJobsCalled++;
                    }
                    else
                    {
                        // This is the ordinary path: a direct outbound call through the task's SIP
                        // account, using the URI and identity built above.
                        env.pbx.MakeOutboundCall(env, chan.index, dest_AOR, caller_ID, acc);
                        job.InitTime = DateTime.Now;
                        IncCallNum();
                        nJobsCalled++;
                    }
                }
            }
            // Jobs handed to channels are not in m_JobsDone at this point. Only the failures
            // enqueued above are.
            return nJobsCalled;
        }

        /// <summary>
        /// Writes each finished job to auto_dialer_done. The values are positional, so their order
        /// must match the table's column order. The active-call count drops once for every job
        /// dequeued that was dialed, including callbacks and nulls that are not saved.
        /// </summary>
        public void SaveJobs(DBServerSetting db_set, GTSIPPBXEnv env)
        {
            string report;
            CallJob job = null;
            while (m_JobsDone.Count > 0)
            {
                job = (CallJob)m_JobsDone.Dequeue();
                // Failures from ProcessJobs (CallResult -1 with finalCode -100 to -108) never
                // called IncCallNum, so they skip the decrement. Every other dequeued job,
                // including a null entry, releases one slot.
                if (job == null || !(job.CallResult == -1 && job.finalCode <= -100 && job.finalCode >= -108))
                    DecCallNum();
                // The slot is released before this check, so callback jobs still free their call
                // slot even though they are not stored.
                if (job == null || job.isCallBack) continue;
                string sInitTime = SIPPBXWinUtil.GetSQLDateTime(DateTime.Now);
                string strSQL;
                // 14 values in this order: ID, type, caller, callee, result, init, begin and end
                // times, DTMFs, JobID, detect result, final code, description, CallID. The numeric
                // fields are written unquoted, and the text fields pass through SqlText.
                strSQL = "INSERT INTO auto_dialer_done VALUES("
                        + job.ID.ToString() + ", " + job.JobTypeCode.ToString() + ", '";
                strSQL = strSQL + SqlText(job.Caller) + "', '" + SqlText(job.Callee) + "', " +
                    job.CallResult.ToString() + ", '";
                strSQL = strSQL + SIPPBXWinUtil.GetSQLDateTime(job.InitTime) + "', '";
                strSQL = strSQL + SIPPBXWinUtil.GetSQLDateTime(job.BeginTime) + "', '";
                strSQL = strSQL + SIPPBXWinUtil.GetSQLDateTime(job.EndTime) + "', '";
                strSQL = strSQL + SqlText(job.DTMFs) + "', '";
                strSQL = strSQL + SqlText(job.JobID) + "', ";
                strSQL = strSQL + job.DetectResult.ToString() + ", ";
                strSQL = strSQL + job.finalCode.ToString() + ", '";
                strSQL = strSQL + SqlText(job.finalCodeDesc) + "', '";
                strSQL = strSQL + SqlText(job.CallID) + "')";
                // Success means the call reported exactly one affected row. On any other result
                // the failure is logged at trace level 1 and the job is dropped; it is not
                // re-queued.
                if (db_set.ExcuteNonQuerySQL(strSQL, env) == 1)
                {
                    report = "Successfully save task(Job ID:" + job.ID.ToString() + ") back into auto_dialer_done table.";
                    env.LOG_Trace(4, report);
                    env.LogoutText(report);
                }
                else
                {
                    report = "***Cannot save task(Job ID:" + job.ID.ToString() + ") back into auto_dialer_done table.";
                    env.LOG_Trace(1, report);
                    env.LogoutText(report);
                }
            }
        }

        /// <summary>
        /// Loads up to one channel-count of due jobs of this task's type (CallTime before now).
        /// Each job is claimed by deleting its row, and only a job whose delete removed exactly one
        /// row enters m_JobsQueue. Fetched jobs that do not fit are discarded but their rows
        /// remain, so a later call fetches them again.
        /// </summary>
        public void GetJobs(DBServerSetting db_set, GTSIPPBXEnv env)
        {
            string report;
            Queue fetch_queue = new Queue();
            string now = SIPPBXWinUtil.GetSQLDateTime(DateTime.Now);
            string strSQL;
            // A dbType of 0 or above uses the TOP row-limit form and -1 uses the LIMIT form. Any
            // other value returns without fetching anything.
            if (db_set.dbType >= 0)
                strSQL = "SELECT TOP " + env.GetChannelCount().ToString()
                    + " ID, Type, Caller, Callee, CallTime, JobID"
                    + " FROM auto_dialer_jobs where CallTime < '"
                    + now + "' AND Type = "
                    + type_code.ToString();
            else if (db_set.dbType == -1)
                strSQL = "SELECT ID, Type, Caller, Callee, CallTime, JobID FROM auto_dialer_jobs where CallTime < '"
                    + now + "' AND Type = "
                    + type_code.ToString()
                    + " LIMIT " + env.GetChannelCount().ToString();
            else return;
            System.Data.Common.DbDataReader rd = db_set.ExcuteQuerySQL(strSQL, env);
            CallJob job;
            // CallTime is selected but not read. InitTime keeps the construction time set by new
            // CallJob().
            while (rd.Read())
            {
                job = new CallJob();
                try
                {
                    job.ID = rd.GetInt64(0);
                    job.JobTypeCode = rd.GetInt16(1);
                    job.Caller = rd.GetString(2);
                    job.Callee = rd.GetString(3);
                    // A JobID that cannot be read as a string is ignored and stays empty. A
                    // failure in any other column drops the row from this fetch.
                    try
                    { job.JobID = rd.GetString(5); }
                    catch (Exception) { }
                    job.Task = this;
                }
                catch (Exception)
                {
                    continue;
                }
                fetch_queue.Enqueue(job);
            }
            rd.Close();
            // Stops once the pending queue reaches the channel count. For example, with 8 channels
            // and 6 jobs already pending, at most 2 more are claimed.
            while (m_JobsQueue.Count < env.GetChannelCount() && fetch_queue.Count > 0)
            {
                job = (CallJob)fetch_queue.Dequeue();
                strSQL = "DELETE FROM auto_dialer_jobs where ID = " + job.ID.ToString();
                if (db_set.ExcuteNonQuerySQL(strSQL, env) == 1)
                {
                    m_JobsQueue.Enqueue(job);
                    report = "Successfully get task(" + job.ID.ToString() + ") from auto_dialer_jobs table.";
                    env.LOG_Trace(4, report);
                    env.LogoutText(report);
                }
                else
                {
                    report = "***Couldn't get task(" + job.ID.ToString() + ") from auto_dialer_jobs table.";
                    env.LOG_Trace(1, report);
                    env.LogoutText(report);
                }
            }
            // Rows left here were never deleted, so they stay in auto_dialer_jobs.
            while (fetch_queue.Count > 0)
            {
                job = (CallJob)fetch_queue.Dequeue();
            }
        }
    }

    /// <summary>
    /// One voicemail record: the extension user, the notification address, caller and callee, start
    /// time, duration in seconds, file, status and call ID. The constructor leaves every string
    /// empty and sets tBegin to the construction time.
    /// </summary>
    public class SIPPBXExtenVoiceMail
    {
        public string UserName;
        public string ToEmail;
        public string Caller;
        public string Callee;
        public DateTime tBegin;
        public int nDurSec;
        public string VMFile;
        public int VMStatus;
        public string CallID;
        public SIPPBXExtenVoiceMail()
        {
            UserName = "";
            ToEmail = "";
            Caller = "";
            Callee = "";
            tBegin = DateTime.Now;
            nDurSec = 0;
            VMFile = "";
            VMStatus = 0;
            CallID = "";
        }
    }
}
