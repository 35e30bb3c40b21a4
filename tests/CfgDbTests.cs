using System;
using System.IO;
using System.Windows.Forms;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    public class CfgDbTests : IDisposable
    {
        private readonly DBServerSetting db = new DBServerSetting();

        public CfgDbTests()
        {
            db.dbType = -1;
            db.sDBName = "cfg-test-" + Guid.NewGuid().ToString("N");
            Assert.True(db.ConnectDB());
        }

        public void Dispose()
        {
            db.DisconnectDB();
            // SQLite pooling can keep the file open after DisconnectDB; clearing the pools lets
            // File.Delete succeed.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(Application.StartupPath, db.sDBName + ".db"));
        }

        /// <summary>
        /// A fresh SIPPBX each time, so what it holds comes only from the database and not from
        /// earlier in-memory state.
        /// </summary>
        private SIPPBXv3.SIPPBX Load()
        {
            SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
            pbx.db_set = db;
            Assert.True(SIPPBXCFGDB.LoadAllCfgFromDB(null, pbx, null, null));
            return pbx;
        }

        private void Sql(string sql)
        {
            // Each statement must touch exactly one row.
            Assert.Equal(1, db.ExcuteNonQuerySQL(sql, null));
        }

        [Fact]
        public void LoadGivesBackWhatWasWritten()
        {
            SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
            pbx.db_set = db;
            pbx.PBXVersion = "3.81";
            Assert.True(SIPPBXCFGDB.LoadAllCfgFromDB(null, pbx, null, null));
            // a new database gets its settings rows, the version among them
            Assert.Equal("3.81", SIPPBXCFGDB.GetSysPBXVersionSettingsFromDB(null, pbx, null, db, null));

            // Each Update call below writes one settings group. A group not written here comes
            // back at its default on Load.
            pbx.sip_set.sipPort = 5070;
            pbx.email_set.emailSSL = true;
            pbx.cdr_option.pbx_cdr = 3;
            pbx.vmb_code = "*95";
            pbx.use_gpname_as_dispname = true;
            pbx.lb_on = true;
            pbx.lb_addrs.Add(new SIPPBXDest { DestType = 2, DestAddr = "sip:lb@localhost" });
            Assert.True(SIPPBXCFGDB.UpdateSysNetworkSettingsToDB(null, pbx, null, db, null));
            Assert.True(SIPPBXCFGDB.UpdateSysCDROptionToDB(null, pbx, null, db, null));
            Assert.True(SIPPBXCFGDB.UpdateSysSpecialNumberToDB(null, pbx, null, db, null));
            Assert.True(SIPPBXCFGDB.UpdateSysOptionsToDB(null, pbx, null, db, null));
            Assert.True(SIPPBXCFGDB.UpdateLoadBalanceConfig(null, pbx, null, db, null));

            // The extension and agent rows are inserted first; SaveAttrs and the Update calls
            // write onto these existing rows.
            Sql("INSERT INTO cfg_extensions(UserName, Password, PriorityLevel, ModTag) VALUES('101', 'pw', 1, 0)");
            SIPPBXExten ext = new SIPPBXExten { UserName = "101", PinCode = "4321", vmb = new VoiceMailBox { vmbEmailAddr = "vm@localhost" } };
            ext.SaveAttrs(null, pbx, null, db, null);
            Assert.True(SIPPBXCFGDB.UpdateExtensionVMBInDB(ext, null, pbx, null, db, null));
            Sql("INSERT INTO cfg_agents(Name, Code, ModTag) VALUES('Ann', '7', 0)");
            // AtExten ties the agent to extension 101, which the load reports as e.Agent.
            Assert.True(SIPPBXCFGDB.UpdateAgentStatusInDB(new SIPPBXAgent { Code = "7", AtExten = ext }, null, pbx, null, db, null));

            SIPPBXDialPlan dpIn = new SIPPBXDialPlan { planName = "in", CallPlan = SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, DestAddress = "101" };
            // OutboundSIPAcct is left unset and loads as 0, beside -1 and 2.
            SIPPBXDialPlan dpOut = new SIPPBXDialPlan { planName = "out", OutboundSIPAcct1 = -1, OutboundSIPAcct2 = 2, TimeLimited = true };
            // Only index 4 of the seven days is set; the load must give back the same array.
            dpOut.TimeDays[4] = 1;
            dpOut.MemberList = new PBXMemberList { mb_type = 1 };
            dpOut.MemberList.members.Add("7");
            Assert.True(SIPPBXCFGDB.AddDialPlanToDB(dpIn, null, pbx, null, db, null));
            Assert.True(SIPPBXCFGDB.AddDialPlanToDB(dpOut, null, pbx, null, db, null));
            // After the exchange the load order is out, then in.
            Assert.True(SIPPBXCFGDB.ExchangeDialPlanInDB(dpIn, dpOut, null, pbx, null, db, null));

            Sql("INSERT INTO cfg_ringgroups(Name, Type, AnswerCallFirst, ModTag) VALUES('sales', 1, 0, 0)");
            Sql("INSERT INTO cfg_dests(TYPE, Addr, RingTimeout, BelongTo) VALUES(0, '101', 30, 'sales')");
            // Agents is a semicolon list with a trailing semicolon; it loads as 7 and 8 with no
            // empty entry.
            Sql("INSERT INTO cfg_huntgroups(Name, Type, AgentType, Agents, ModTag) VALUES('acd', 0, 2, '7;8;', 0)");
            Sql("INSERT INTO cfg_ivrs(MenuName, Action, MenuSound, ModTag) VALUES('main', 1, 'menu.wav', 0)");
            // BelongTo names the menu the key sits in; IVRMenuTransferTo names the ring group.
            Sql("INSERT INTO cfg_ivrsubitems(DTMFStr, IVRMenuAction, IVRMenuTransferTo, BelongTo) VALUES('1', 7, 'sales', 'main')");

            // Replaced by a fresh load, so every check below reads only what was stored.
            pbx = Load();
            Assert.Equal(5070, pbx.sip_set.sipPort);
            Assert.True(pbx.email_set.emailSSL);
            Assert.Equal(3, pbx.cdr_option.pbx_cdr);
            Assert.Equal("*95", pbx.vmb_code);
            Assert.True(pbx.lb_on);
            Assert.Equal("sip:lb@localhost", Assert.Single(pbx.lb_addrs).DestAddr);

            SIPPBXExten e = Assert.Single(pbx.sip_exten);
            Assert.Equal("4321", e.PinCode);
            Assert.Equal("vm@localhost", e.vmb.vmbEmailAddr);
            // The load links the mailbox back to its extension object.
            Assert.Same(e, e.vmb.vmbExten);
            Assert.Equal("7", e.Agent.Code);

            Assert.Equal(new[] { "out", "in" }, pbx.sip_dialplan.ConvertAll(d => d.planName));
            SIPPBXDialPlan dp = pbx.sip_dialplan[0];
            Assert.Equal(new[] { 0, -1, 2 }, new[] { dp.OutboundSIPAcct, dp.OutboundSIPAcct1, dp.OutboundSIPAcct2 });
            Assert.Equal(new[] { 0, 0, 0, 0, 1, 0, 0 }, dp.TimeDays);
            Assert.Equal(1, dp.MemberList.mb_type);
            Assert.Equal("7", Assert.Single(dp.MemberList.members));
            Assert.Equal(SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, pbx.sip_dialplan[1].CallPlan);

            SIPPBXRingGroup rg = Assert.Single(pbx.sip_ringgroups);
            Assert.Equal(30, Assert.Single(rg.destList).RingTimeout);
            Assert.True(rg.bUseGroupName);
            Assert.Equal(new[] { "7", "8" }, Assert.Single(pbx.sip_huntgroups).agents);
            SIPPBXDTMF key = Assert.Single(Assert.Single(pbx.sip_ivrs).dtmfs);
            Assert.Equal("sales", key.IVRMenu.transfer_to);
        }

        [Fact]
        public void UpdateAndRemovalShowOnNextLoad()
        {
            SIPPBXv3.SIPPBX pbx = Load();
            SIPPBXParkingSlot ps = new SIPPBXParkingSlot { psName = "p1", psDTMF = "701" };
            Assert.True(SIPPBXCFGDB.AddParkingSlotToDB(ps, null, pbx, null, db, null));
            ps.psDTMF = "702";
            ps.vmb = new VoiceMailBox { maxLengthInSecond = 90 };
            Assert.True(SIPPBXCFGDB.UpdateParkingSlotInDB(ps, null, pbx, null, db, null));
            CallLimit cl = new CallLimit { Name = "out", Seconds = 300 };
            // The last argument selects the change: after 1 and then 0 the load holds one limit of
            // 120 seconds, and after 2 none.
            Assert.True(SIPPBXCFGDB.UpdateCallLimitInDB(cl, null, pbx, null, db, null, 1));
            cl.Seconds = 120;
            Assert.True(SIPPBXCFGDB.UpdateCallLimitInDB(cl, null, pbx, null, db, null, 0));
            AutoDialerTask task = new AutoDialerTask { task_name = "t1", m_maxSimCalls = 1 };
            Assert.True(SIPPBXCFGDB.AddAutoDialerTasksToDB(task, null, pbx, null, db, null));

            SIPPBXv3.SIPPBX pbx2 = Load();
            SIPPBXParkingSlot ps2 = Assert.Single(pbx2.sip_parkingslots);
            Assert.Equal("702", ps2.psDTMF);
            Assert.Equal(90, ps2.vmb.maxLengthInSecond);
            Assert.Equal(120, Assert.Single(pbx2.call_credits).Seconds);

            // a refresh keeps the task object the dialer works with and gives it the stored values
            AutoDialerTask inMemory = Assert.Single(pbx2.auto_dialer_tasks);
            // The change is written through the first pbx, and pbx2 picks it up only by
            // refreshing.
            task.m_maxSimCalls = 3;
            Assert.True(SIPPBXCFGDB.UpdateAutoDialerTaskInDB(task, null, pbx, null, db, null));
            Assert.True(SIPPBXCFGDB.RefreshAutoDialerTasks(null, pbx2, null, db, null));
            Assert.Same(inMemory, Assert.Single(pbx2.auto_dialer_tasks));
            Assert.Equal(3, inMemory.m_maxSimCalls);

            Assert.True(SIPPBXCFGDB.RemoveParkingSlotFromDB(ps, null, pbx, null, db, null));
            Assert.True(SIPPBXCFGDB.UpdateCallLimitInDB(cl, null, pbx, null, db, null, 2));
            pbx2 = Load();
            Assert.Empty(pbx2.sip_parkingslots);
            Assert.Empty(pbx2.call_credits);
        }

        [Fact]
        public void ConfigFileNamesTheDatabaseAndABadPathFails()
        {
            SIPPBXv3.SIPPBX pbx = new SIPPBXv3.SIPPBX();
            // A missing file gives 0 and a readable one gives 1.
            Assert.Equal(0, SIPPBXCFG.LoadConfigFromXML(pbx.pbx_dir + @"\no-such.xml", pbx, null));
            // the shipped file, copied beside the programs (here beside the tests)
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sippbxv3.xml");
            Assert.Equal(1, SIPPBXCFG.LoadConfigFromXML(shipped, pbx, null));
            Assert.Equal(-1, pbx.db_set.dbType);
            Assert.Equal("sippbxv3", pbx.db_set.sDBName);

            // A path into a directory that does not exist makes the connect fail, and the full
            // load then reports failure too.
            pbx.db_set.sDBName = @"no-such-dir\pbx";
            Assert.False(pbx.db_set.ConnectDB());
            Assert.False(SIPPBXCFGDB.LoadAllCfgFromDB(null, pbx, null, null));
        }
    }
}
