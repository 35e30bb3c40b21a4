using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SIPPBXv3
{
    /// <summary>
    /// The exchange's main object, which the service program starts and stops: it opens the
    /// database named by sippbxv3.xml, loads the configuration, starts the telephony layer with
    /// its channels, the manager port, the DB agent and the plugins, and runs the one thread that
    /// pumps the telephony events and does the periodic work (commands from the window, status
    /// tables, CDRs, auto dialer, log lines).
    /// </summary>
    public class SIPPBXMain
    {
        public DBServerSetting dbPBXSet;
        public SIPPBX pbx;
        public GTSIPPBXEnv env;
        public SIPPBXDBAgent dbAgent;

        private SIPPBXLog pbxLog;
        private Thread mainThread;
        private volatile bool isExiting;
        private static string logFileName = Application.StartupPath + "\\log\\sippbxv3.log";

        public SIPPBXMain()
        {
            pbxLog = new SIPPBXLog();
        }

        public SIPPBXLog GetPBXLog()
        {
            return pbxLog;
        }

        public void LogoutText(string s)
        {
            pbxLog.LogoutText(s);
        }

        public void DoLog(string s)
        {
            pbxLog.DoLog(s);
        }

        public static void LogMessageToFile(string s)
        {
            try
            {
                lock (logFileName)
                {
                    File.AppendAllText(logFileName, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + s + "\r\n");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false, with the reason in the log file, when the settings file or the database
        /// cannot be read.
        /// </summary>
        public bool StartPBX()
        {
            pbx = new SIPPBX();
            logFileName = pbx.log_dir + "sippbxv3.log";
            if (SIPPBXCFG.LoadConfigFromXML(pbx.pbx_dir + @"\sippbxv3.xml", pbx, pbxLog) != 1 || pbx.db_set == null)
            {
                DoLog("File(" + pbx.pbx_dir + @"\sippbxv3.xml) NOT found or names no database!");
                return false;
            }
            dbPBXSet = pbx.db_set;
            if (!dbPBXSet.ConnectDB())
            {
                DoLog("Cannot connect to the database!");
                return false;
            }
            dbPBXSet.TestTables();
            pbxLog.db_set = dbPBXSet;
            SIPPBXCFGDB.LoadAllCfgFromDB(this, pbx, null, pbxLog);

            env = new GTSIPPBXEnv();
            env.pbx = pbx;
            env.pbxMain = this;
            if (!env.Initialize(pbx.ChanNum, pbx.sip_set.sipPort, pbx.log_dir + "gtapi.log", pbx.log_level))
            {
                DoLog("Cannot open the SIP port " + pbx.sip_set.sipPort.ToString() + "!");
                return false;
            }
            pbx.chan_list = new SIPPBXChan[env.GetChannelCount()];
            for (int i = 0; i < pbx.chan_list.Length; i++)
            {
                pbx.chan_list[i] = new SIPPBXChan(i);
            }
            foreach (SIPConferRoom room in pbx.sip_conferooms)
                room.conf_handle = env.CreateConf();
            RegisterSIPAccounts();
            pbx.StartManager(env);
            pbx.LoadPlugins(env);

            SIPPBXDBUtil.InitAllStatusTables(pbx, env, dbPBXSet);
            dbAgent = new SIPPBXDBAgent();
            dbAgent.db_set.CopyFrom(dbPBXSet);
            dbAgent.pbx = pbx;
            dbAgent.env = env;
            dbAgent.Start();

            RunInitPlugins(true);

            LogoutText("PBX started with " + pbx.chan_list.Length.ToString() + " channels, SIP port " + pbx.sip_set.sipPort.ToString() + ", manager port " + pbx.sip_set.managerPort.ToString());
            isExiting = false;
            mainThread = new Thread(Run);
            mainThread.Start();
            return true;
        }

        public void StopPBX()
        {
            if (mainThread == null)
                return;
            isExiting = true;
            mainThread.Join();
            mainThread = null;
            RunInitPlugins(false);
            pbx.SaveCDRQueue(env, dbPBXSet);
            WriteLogQueue();
            LogoutText("PBX stopped");

            pbx.StopManager();
            dbAgent.Stop();
            dbAgent.db_set.DisconnectDB();
            env.Release();
            pbxLog.db_set = null;
            dbPBXSet.DisconnectDB();
        }

        /// <summary>
        /// Each account that is not disabled and registers with its proxy server is registered;
        /// the answer comes as On_RecvRegStatus with the account's index in sip_acct.
        /// </summary>
        public void RegisterSIPAccounts()
        {
            for (int i = 0; i < pbx.sip_acct.Count; i++)
            {
                SIPAccount acct = pbx.sip_acct[i];
                if (!acct.Disabled && acct.RegWithProxyServer)
                    acct.accHandle = env.Send_Register(i, acct.UserName, acct.DomainServer, acct.ProxyServer, acct.AuthName, acct.Password, acct.ExpireSec);
            }
        }

        /// <summary>
        /// Init plugins are started with the PBX and told Done when it stops.
        /// </summary>
        private void RunInitPlugins(bool start)
        {
            foreach (ISIPPBXPluginClient plugin in pbx.plugins)
            {
                if (plugin.Type != "Init")
                    continue;
                try
                {
                    if (start)
                    {
                        SIPPBXPluginHost host = new SIPPBXPluginHost();
                        host.env = env;
                        host.Client = plugin;
                        plugin.Host = host;
                        plugin.Start();
                    }
                    else
                    {
                        plugin.Done();
                    }
                }
                catch (Exception e)
                {
                    LogoutText(e.ToString());
                }
            }
        }

        private void WriteLogQueue()
        {
            while (true)
            {
                string s;
                lock (env.m_logQueue)
                {
                    if (env.m_logQueue.Count == 0)
                        return;
                    s = env.m_logQueue.Dequeue();
                }
                LogoutText(s);
            }
        }

        /// <summary>
        /// The one thread that hands the telephony events to GTSIPPBXEnv (under the env lock, which
        /// the plugin host takes too) and, once a second, runs the window's commands, writes the
        /// status tables and the CDRs and runs the auto dialer.
        /// </summary>
        private void Run()
        {
            DateTime lastTick = DateTime.MinValue;
            while (!isExiting)
            {
                bool busy;
                lock (env)
                {
                    busy = env.ProcessGTAPIEvent();
                }
                WriteLogQueue();
                if ((DateTime.Now - lastTick).TotalSeconds >= 1)
                {
                    lastTick = DateTime.Now;
                    try
                    {
                        lock (env)
                        {
                            SIPPBXDBUtil.RetrieveSrvOptCmd(pbx, env, dbAgent);
                            PBXOptCmdProcess.ProcessPBXOptCmdQueue(pbx, env);
                            RunAutoDialer();
                            pbx.SaveCDRQueue(env, dbPBXSet);
                            SIPPBXDBUtil.SaveAllStatusIntoDB(pbx, env, dbAgent);
                        }
                    }
                    catch (Exception e)
                    {
                        LogoutText(e.ToString());
                    }
                }
                if (!busy)
                    Thread.Sleep(10);
            }
        }

        private void RunAutoDialer()
        {
            foreach (AutoDialerTask task in pbx.auto_dialer_tasks)
            {
                if (!task.isOn)
                    continue;
                task.GetJobs(dbPBXSet, env);
                task.ProcessJobs(env);
                task.SaveJobs(dbPBXSet, env);
            }
            // Call-back tasks are dialed once; a task whose job found no free channel waits for
            // the next pass.
            for (int n = pbx.call_back_queue.Count; n > 0; n--)
            {
                AutoDialerTask task = pbx.call_back_queue.Dequeue();
                task.ProcessJobs(env);
                if (task.m_JobsQueue.Count > 0)
                    pbx.call_back_queue.Enqueue(task);
            }
        }
    }
}
