using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Call flows through GTSIPPBXEnv on the telephony stand-in, as the service joins them: the
    /// configuration is filled in code, phones speak the stand-in's text lines, and the test pumps
    /// the events under the env lock as the service's main thread does.
    /// </summary>
    public abstract class CallFlowHarness : IDisposable
    {
        protected readonly SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
        protected readonly GTSIPPBXEnv env = new GTSIPPBXEnv();
        protected readonly DBServerSetting db = new DBServerSetting();
        protected readonly List<Phone> phones = new List<Phone>();

        protected CallFlowHarness()
        {
            db.dbType = -1;
            // A fresh database per test, so no rows are shared; Dispose deletes its file.
            db.sDBName = "flow-test-" + Guid.NewGuid().ToString("N");
            Assert.True(db.ConnectDB());
            pbx.manager = new SIPPBXManager();
            env.pbx = pbx;
            env.pbxMain = new SIPPBXMain { dbPBXSet = db };
            Assert.True(env.Initialize(8, 0, Path.Combine(Path.GetTempPath(), "flow-test-gtapi.log"), 0));
            pbx.chan_list = new SIPPBXChan[env.GetChannelCount()];
            for (int i = 0; i < pbx.chan_list.Length; i++)
                pbx.chan_list[i] = new SIPPBXChan(i);
        }

        public void Dispose()
        {
            foreach (Phone p in phones)
                p.Dispose();
            env.Release();
            db.DisconnectDB();
            // Pooled connections can keep the database file open, so the pools are cleared before
            // the file is deleted.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(Application.StartupPath, db.sDBName + ".db"));
        }

        protected class Phone : IDisposable
        {
            private readonly TcpClient tcp;
            private readonly StreamWriter writer;
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public Phone(int port)
            {
                tcp = new TcpClient("127.0.0.1", port);
                writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
                StreamReader reader = new StreamReader(tcp.GetStream());
                new Thread(() =>
                {
                    try
                    {
                        for (string l = reader.ReadLine(); l != null; l = reader.ReadLine())
                            Lines.Add(l);
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            public void Send(string line) { writer.WriteLine(line); }

            public void Dispose() { tcp.Close(); }
        }

        protected void Pump(Func<bool> done)
        {
            // Fifteen seconds for any single wait; the assertion fails the test instead of letting
            // it hang.
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                bool busy;
                lock (env)
                    busy = env.ProcessGTAPIEvent();
                if (!busy)
                    Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Pumps until the phone gets a line holding text; earlier lines are passed over.
        /// </summary>
        protected void Expect(Phone p, string text)
        {
            bool seen = false;
            Pump(() =>
            {
                string l;
                // Lines taken are consumed, so a later Expect sees only lines after this match.
                // Once the text is seen, no further lines are taken.
                while (!seen && p.Lines.TryTake(out l))
                    seen = l.Contains(text);
                return seen;
            });
        }

        protected Phone Register(string user)
        {
            Phone p = new Phone(env.SIPPort);
            phones.Add(p);
            p.Send("REGISTER " + user);
            Expect(p, "OK");
            SIPPBXExten e = pbx.getExtensionByName(user);
            // e is null for a user with no configured extension, such as 900, and then nothing
            // needs waiting for.
            Pump(() => e == null || e.IsRegistered());
            return p;
        }

        protected SIPPBXExten Exten(string name)
        {
            SIPPBXExten e = new SIPPBXExten { UserName = name };
            pbx.sip_exten.Add(e);
            return e;
        }

        protected SIPPBXDialPlan Plan(string name, string called, SIPPBXDialPlan.DIALPLAN_CALL_PLAN plan, string dest)
        {
            SIPPBXDialPlan dp = new SIPPBXDialPlan { planName = name, CalledID = called, CallPlan = plan, DestAddress = dest };
            pbx.sip_dialplan.Add(dp);
            return dp;
        }
    }
}
