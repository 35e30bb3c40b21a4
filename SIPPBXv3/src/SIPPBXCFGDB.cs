using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SIPPBXv3
{
    /// <summary>
    /// Reads the configuration tables (cfg_*) into the objects of SIPPBX and writes them back.
    /// Settings live in cfg_sys as one row per setting, named after the field that holds it:
    /// "sip_set.sipPort", "cdr_option.pbx_cdr", "proxy_site.qop" (the first proxy site) or a field
    /// of SIPPBX itself such as "moh_dir". New SQL takes its values as parameters @p0, @p1 ...
    /// </summary>
    public static partial class SIPPBXCFGDB
    {
        private static string[] Keys(string prefix, string names)
        {
            return names.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(n => prefix + n).ToArray();
        }

        // cfg_sys rows grouped by the dialog that saves them
        private static readonly string[] NetworkKeys = Keys("sip_set.", "sipAddr sipPort rtpPort rtpPortSpace internalPort auCodecs videoCodecs " +
            "sStunServer dtmfMethod sPublicIPAddr managerPort sUAName dynMapRTP doRTPRelay useDNSSRV doExtenProxy bForwardPAssertedIdentity " +
            "sipProtocol srtpType").Concat(Keys("email_set.", "emailServer emailPort emailAddr emailPassword emailSSL")).ToArray();
        private static readonly string[] ProxySiteKeys = Keys("proxy_site.", "domainList qop opaque recordRoute udpRelay mapSIPAddr optionPingExten");
        private static readonly string[] FolderKeys = Keys("", "moh_dir log_dir report_dir record_dir plugin_dir vmb_dir");
        private static readonly string[] SpecialNumberKeys = Keys("", "pickup_shortcode acd_number agent_login_number agent_logout_number vmb_code " +
            "blindtrans_code consulttrans_code trunk_blindtrans_code trunk_consulttrans_code trunk_hook_flash_code magic_cancel_code");
        private static readonly string[] CDROptionKeys = Keys("cdr_option.", "pbx_cdr acd_cdr exten_cdr agent_cdr");
        private static readonly string[] OptionKeys = Keys("pbx_sys_set.", "PreferOutlineCodec PreferExtensionCodec OutPercent bExtenCanInbound " +
            "MaxProxyUserRegSec sRestartTime bRandomPlayMOH bPlayRingbackTone bNoAudioDisconnect NoAudioDisconnectDur MaxCallDuration " +
            "bStopPlayingForFirstDTMFkey useOpenAI sOpenAIUrl").Concat(Keys("", "log_level no_audio_dur use_gpname_as_dispname get_remote_contact_from_ring " +
            "RecordAllCalls AudioFormat AudioEncode")).ToArray();
        private static readonly string[] LicenceKeys = Keys("", "PBXLicKey LicOwner LicExpDate");
        // prompts and switches saved by the dialogs that edit them (agent prompts, call limits, black list, call back)
        private static readonly string[] OtherKeys = Keys("", "lb_on please_enter_extension_number_dir please_enter_password_dir " +
            "please_leave_your_message_after_beep_dir please_record_your_greeting_dir pbx_ringback_tone pbx_dial_tone call_limit_prompt " +
            "acd_agent_prompt1 acd_agent_prompt2 acd_agent_prompt3 acd_agent_prompt4 acd_agent_prompt5 acd_agent_prompt6 acd_agent_prompt7 " +
            "acd_agent_prompt8 acd_agent_prompt9 calllimit_enabled callblock_enabled callback_enabled");
        private static readonly string[] AllKeys = NetworkKeys.Concat(ProxySiteKeys).Concat(FolderKeys).Concat(SpecialNumberKeys)
            .Concat(CDROptionKeys).Concat(OptionKeys).Concat(LicenceKeys).Concat(OtherKeys).ToArray();

        // cfg_dests rows of the load balance addresses; ring and paging groups use their names
        private const string LoadBalanceDests = "#loadbalance";

        /// <summary>
        /// Makes a command on the open connection of either database, with args bound as @p0, @p1
        /// ... A null string is bound as "", flags as 1/0 and unsigned numbers as long.
        /// </summary>
        private static DbCommand NewCmd(DBServerSetting db_set, string sql, object[] args)
        {
            DbCommand cmd;
            // A dbType of 0 or above uses myConn; a negative dbType uses sqliteConn.
            if (db_set.dbType >= 0)
                cmd = db_set.myConn.CreateCommand();
            else
                cmd = db_set.sqliteConn.CreateCommand();
            // The timeout is in seconds, so a statement that takes longer than 3 seconds fails and
            // is logged.
            cmd.CommandTimeout = 3;
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                // No parameter is ever bound as NULL: a null string is stored as "". A bool
                // becomes 1/0, which B reads back.
                object v = args[i] ?? "";
                if (v is bool)
                    v = (bool)v ? 1 : 0;
                else if (v is uint || v is ulong || v is ushort)
                    v = Convert.ToInt64(v);
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "@p" + i.ToString();
                p.Value = v;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>
        /// Runs a statement and returns the number of rows it changed, or -1 on an error (logged).
        /// </summary>
        private static int Exec(DBServerSetting db_set, SIPPBXLog log, string sql, params object[] args)
        {
            try
            {
                using (DbCommand cmd = NewCmd(db_set, sql, args))
                    return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.LogoutText(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// First column of the first row, or null when there is none, it is NULL or the query fails.
        /// </summary>
        private static object Scalar(DBServerSetting db_set, SIPPBXLog log, string sql, params object[] args)
        {
            try
            {
                using (DbCommand cmd = NewCmd(db_set, sql, args))
                {
                    object o = cmd.ExecuteScalar();
                    // An aggregate over no rows, such as MAX, gives DBNull, which is returned as
                    // null.
                    return (o == DBNull.Value) ? null : o;
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.LogoutText(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Calls row for each row of the query; false when the table cannot be read.
        /// </summary>
        private static bool ReadRows(DBServerSetting db_set, GTSIPPBXEnv env, SIPPBXLog log, string sql, Action<DbDataReader> row)
        {
            if (db_set == null)
                return false;
            DbDataReader rd = db_set.ExcuteQuerySQL(sql, env);
            if (rd == null)
            {
                if (log != null)
                    log.LogoutText("Cannot read the configuration: " + sql);
                return false;
            }
            try
            {
                // An exception from row stops the read, and the result is false. Rows already
                // collected stay in the caller's list, which callers discard when the result is
                // false.
                while (rd.Read())
                    row(rd);
                return true;
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.LogoutText(ex.ToString());
                return false;
            }
            finally
            {
                // The reader is closed in every case, so the next query can use the connection.
                rd.Close();
            }
        }

        // column readers that take NULL as the default
        private static string S(DbDataReader rd, int i, string def = "")
        {
            return rd.IsDBNull(i) ? def : Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static int I(DbDataReader rd, int i, int def = 0)
        {
            return rd.IsDBNull(i) ? def : Convert.ToInt32(rd.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static bool B(DbDataReader rd, int i, bool def = false)
        {
            // Any nonzero value is true. NULL gives def, as 1 or 0.
            return I(rd, i, def ? 1 : 0) != 0;
        }

        private static DateTime D(DbDataReader rd, int i)
        {
            // A NULL date reads as the current local time.
            return rd.IsDBNull(i) ? DateTime.Now : Convert.ToDateTime(rd.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static List<string> SplitList(string s)
        {
            // Empty entries are dropped: "a;;b" gives [a, b], and "" gives an empty list.
            return s.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// The voice mail box of the five columns VMBOn, VMBPrompt, VMBEmail, VMBMaxLength,
        /// VMBPassword starting at column i; null when VMBOn is off.
        /// </summary>
        private static VoiceMailBox ReadVMB(DbDataReader rd, int i, SIPPBXExten extn)
        {
            // A NULL VMBOn counts as off, so the box is null and the next four columns are not
            // read.
            if (!B(rd, i))
                return null;
            VoiceMailBox vmb = new VoiceMailBox();
            vmb.vmbPrompt = S(rd, i + 1);
            vmb.vmbEmailAddr = S(rd, i + 2);
            // A NULL length keeps the default of a new VoiceMailBox.
            vmb.maxLengthInSecond = I(rd, i + 3, vmb.maxLengthInSecond);
            vmb.vmbPassword = S(rd, i + 4);
            vmb.vmbExten = extn;
            return vmb;
        }

        /// <summary>
        /// Writes one cfg_ row from args given in the order of cols, a comma list whose first
        /// column is the key. insert adds the row with ModTag 0; otherwise the row with that key
        /// is updated. True when one row was written.
        /// </summary>
        private static bool SaveRow(DBServerSetting db_set, SIPPBXLog log, string table, string cols, bool insert, params object[] args)
        {
            // The args follow the order of cols, and the first column is the key bound as @p0. For
            // example, cols "Code, Paused" gives "UPDATE cfg_agents SET Paused = @p1 WHERE Code =
            // @p0", or on insert "INSERT INTO cfg_agents(Code, Paused, ModTag) VALUES(@p0, @p1,
            // 0)".
            string[] c = cols.Split(',');
            string sql;
            if (insert)
            {
                sql = "INSERT INTO " + table + "(" + cols + ", ModTag) VALUES(";
                for (int i = 0; i < c.Length; i++)
                    sql += "@p" + i.ToString() + ", ";
                sql += "0)";
            }
            else
            {
                sql = "UPDATE " + table + " SET ";
                for (int i = 1; i < c.Length; i++)
                    sql += (i > 1 ? ", " : "") + c[i].Trim() + " = @p" + i.ToString();
                sql += " WHERE " + c[0].Trim() + " = @p0";
            }
            // An update whose key matches no row writes 0 rows and returns false, the same result
            // as a failed statement.
            return Exec(db_set, log, sql, args) == 1;
        }

        /// <summary>
        /// Replaces the cfg_dests rows that belong to a group (or to the load balance list).
        /// </summary>
        private static bool SaveDests(DBServerSetting db_set, SIPPBXLog log, string belongTo, List<SIPPBXDest> dests)
        {
            // Deleting zero rows still counts as success. After a failed delete, the inserts still
            // run, but the result stays false.
            bool bret = Exec(db_set, log, "DELETE FROM cfg_dests WHERE BelongTo = @p0", belongTo) >= 0;
            foreach (SIPPBXDest d in dests)
                bret = Exec(db_set, log, "INSERT INTO cfg_dests(TYPE, Addr, RingTimeout, BelongTo) VALUES(@p0, @p1, @p2, @p3)",
                    d.DestType, d.DestAddr, d.RingTimeout, belongTo) == 1 && bret;
            return bret;
        }

        // ---------------------------------------------------------------- cfg_sys

        /// <summary>
        /// The object and field a cfg_sys name stands for; the field is null for unknown names.
        /// </summary>
        private static object SysField(SIPPBX pbx, string key, out FieldInfo fi)
        {
            int dot = key.IndexOf('.');
            object owner = pbx;
            if (dot > 0)
            {
                string sOwner = key.Substring(0, dot);
                if (sOwner == "proxy_site")
                {
                    // A proxy_site key, whether read or written, creates the first site when the
                    // list is empty. From then on the list always has at least one site.
                    if (pbx.sip_proxy_sites.Count == 0)
                        pbx.sip_proxy_sites.Add(new SIPProxySite());
                    owner = pbx.sip_proxy_sites[0];
                }
                else
                    owner = pbx.GetType().GetField(sOwner).GetValue(pbx);
            }
            // With no dot, dot is -1, so Substring(0) is the whole key and the field is looked up
            // on SIPPBX itself.
            fi = owner.GetType().GetField(key.Substring(dot + 1));
            return owner;
        }

        private static bool SetSysValue(DBServerSetting db_set, SIPPBXLog log, string name, string value)
        {
            // The update runs first. The insert happens only when no row matched (0). A failed
            // update (-1) skips the insert and gives false.
            int n = Exec(db_set, log, "UPDATE cfg_sys SET CfgValue = @p1 WHERE CfgName = @p0", name, value);
            if (n == 0)
                n = Exec(db_set, log, "INSERT INTO cfg_sys(CfgName, CfgValue, ModTag) VALUES(@p0, @p1, 0)", name, value);
            return n > 0;
        }

        /// <summary>
        /// Stores the named settings of pbx into cfg_sys, one row each.
        /// </summary>
        private static bool SaveSysKeys(SIPPBX pbx, DBServerSetting db_set, SIPPBXLog log, string[] keys)
        {
            bool bret = true;
            foreach (string key in keys)
            {
                FieldInfo fi;
                object owner = SysField(pbx, key, out fi);
                // Every key must name an existing field, since fi is used without a check. The
                // value is written with the invariant culture so LoadSysKeys can parse it back.
                bret = SetSysValue(db_set, log, key, Convert.ToString(fi.GetValue(owner), CultureInfo.InvariantCulture)) && bret;
            }
            return bret;
        }

        /// <summary>
        /// Reads the cfg_sys rows among keys into pbx; returns the number of rows in cfg_sys, or
        /// -1 when the table cannot be read. A value that does not fit its field is logged and
        /// skipped.
        /// </summary>
        private static int LoadSysKeys(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log, string[] keys)
        {
            int nRows = 0;
            bool bret = ReadRows(db_set, env, log, "SELECT CfgName, CfgValue FROM cfg_sys", rd =>
            {
                // Every row is counted, not only the rows among keys. A result of 0 therefore
                // means cfg_sys is empty, which LoadAllCfgFromDB takes as a new database.
                nRows++;
                string key = S(rd, 0);
                if (!keys.Contains(key))
                    return;
                try
                {
                    FieldInfo fi;
                    object owner = SysField(pbx, key, out fi);
                    // A cfg_sys value is text. It is converted back to the field type with the
                    // invariant culture, so it must be in the form SaveSysKeys writes:
                    // Convert.ToString, giving "True"/"False" for flags. A row that fails to
                    // convert leaves the field as it was.
                    fi.SetValue(owner, Convert.ChangeType(S(rd, 1), fi.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log.LogoutText("cfg_sys " + key + ": " + ex.Message);
                }
            });
            return bret ? nRows : -1;
        }

        /// <summary>
        /// A new database gets every setting row with the values pbx starts with, the version row
        /// and the definitions of the extension attributes that SIPPBXExten.SaveAttrs writes.
        /// </summary>
        private static bool SaveDefaultRows(SIPPBX pbx, DBServerSetting db_set, SIPPBXLog log)
        {
            bool bret = SaveSysKeys(pbx, db_set, log, AllKeys);
            bret = SetSysValue(db_set, log, "PBXVersion", pbx.PBXVersion) && bret;
            // The two attribute definitions are added only when cfg_attrdef is empty. A failed
            // count (-1) skips them.
            if (Convert.ToInt32(Scalar(db_set, log, "SELECT COUNT(*) FROM cfg_attrdef") ?? -1) == 0)
            {
                Exec(db_set, log, "INSERT INTO cfg_attrdef(AttrType, AttrName, AttrDesc) VALUES(@p0, @p1, @p2)", 1001, "BlockIncomingCallerId", "Extension hides the caller id of incoming calls (0/1)");
                Exec(db_set, log, "INSERT INTO cfg_attrdef(AttrType, AttrName, AttrDesc) VALUES(@p0, @p1, @p2)", 1002, "PinCode", "PIN code of the extension");
            }
            return bret;
        }

        /// <summary>
        /// Loads the whole configuration from pbx.db_set into pbx. False when the database is not
        /// connected or a table cannot be read; the tables that can be read are loaded all the same.
        /// </summary>
        public static bool LoadAllCfgFromDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, SIPPBXLog log)
        {
            DBServerSetting db_set = pbx.db_set;
            if (db_set == null || !db_set.IsDBConnected())
            {
                if (log != null)
                    log.LogoutText("Cannot load the configuration: the database is not connected!");
                return false;
            }

            // cfg_sys is read first because later steps depend on it: LoadGroups copies
            // use_gpname_as_dispname into the groups. If cfg_sys cannot be read, nothing else is
            // loaded.
            int nSysRows = LoadSysKeys(pbx, env, db_set, log, AllKeys);
            if (nSysRows < 0)
                return false;
            bool bret = true;
            // On an empty cfg_sys, the values pbx holds before loading become the stored defaults.
            if (nSysRows == 0)
                bret = SaveDefaultRows(pbx, db_set, log);

            // Each step runs even after an earlier one fails; bret only collects the result.
            bret = LoadSIPAccounts(pbx, env, db_set, log) && bret;
            // Extensions are loaded before agents, which look up their AtExten by name. Dial
            // plans, extensions and SIP accounts are loaded before the call limits, which
            // LinkCallLimits points at them.
            bret = LoadExtensions(pbxMain, pbx, env, db_set, log) && bret;
            bret = LoadAgents(pbx, env, db_set, log) && bret;
            bret = LoadDialPlans(pbx, env, db_set, log) && bret;
            bret = LoadCallLimitConfigFromDB(pbxMain, pbx, env, db_set, log) && bret;
            bret = LoadGroups(pbx, env, db_set, log) && bret;
            bret = LoadIVRs(pbx, env, db_set, log) && bret;
            bret = RefreshAutoDialerTasks(pbxMain, pbx, env, db_set, log) && bret;
            bret = LoadLists(pbx, env, db_set, log) && bret;
            return bret;
        }

        // ---------------------------------------------------------------- loading

        private static bool LoadSIPAccounts(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            List<SIPAccount> list = new List<SIPAccount>();
            bool bret = ReadRows(db_set, env, log, "SELECT ID, DisplayName, UserName, DomainServer, ProxyServer, AuthName, Password, ExpireSec, " +
                "RegWithProxyServer, DIDS, Disabled, AcceptOtherID, UseLocalIPInFrom, MappedExten, AppendExtenID, SIPProtocol, SIPTrunk, UseSRTP " +
                "FROM cfg_sipaccounts ORDER BY ID", rd =>
            {
                SIPAccount acct = new SIPAccount();
                acct.AccID = I(rd, 0);
                acct.DisplayName = S(rd, 1);
                acct.UserName = S(rd, 2);
                acct.DomainServer = S(rd, 3);
                acct.ProxyServer = S(rd, 4);
                acct.AuthName = S(rd, 5);
                acct.Password = S(rd, 6);
                acct.ExpireSec = I(rd, 7);
                acct.RegWithProxyServer = B(rd, 8);
                acct.DIDList = SplitList(S(rd, 9));
                acct.Disabled = B(rd, 10);
                acct.OutboundAcceptOtherID = B(rd, 11);
                acct.UseLocalIPInFrom = B(rd, 12);
                acct.MappedExten = S(rd, 13);
                acct.OutboundAppendExtenID = B(rd, 14);
                acct.SIPProtocol = I(rd, 15);
                acct.SIPTrunk = I(rd, 16);
                acct.UseSRTP = I(rd, 17);
                list.Add(acct);
            });
            if (bret)
            {
                pbx.sip_acct.Clear();
                pbx.sip_acct.AddRange(list);
            }
            return bret;
        }

        private static bool LoadExtensions(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            List<SIPPBXExten> list = new List<SIPPBXExten>();
            bool bret = ReadRows(db_set, env, log, "SELECT UserName, RealName, Password, Email, AltPhoneNumber, RegSDKTime, RegisterTime, " +
                "RegisterExpire, ContactAddr, RegFromID, RegToID, UAName, NATType, MsgWaitingCount, MsgTotalCount, MsgAccount, VoiceMsg, " +
                "PriorityLevel, VirtualExtenDestAddr, ACDCallMethod, RingTimeoutSec, CallForwardingPlan, RecordCall, AcceptOtherID, RestSeconds, " +
                "VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, VMBPassword, AuthType, OnlyAgentLogin, MappedContactAddr, RegSrcIP, RegSrcPort, " +
                "MultipleCall, MaxRegExpSec, UseSRTP FROM cfg_extensions", rd =>
            {
                SIPPBXExten extn = new SIPPBXExten();
                extn.UserName = S(rd, 0);
                extn.RealName = S(rd, 1);
                extn.Password = S(rd, 2);
                extn.Email = S(rd, 3);
                extn.AlternativePhoneNumber = S(rd, 4);
                // RegSDKTime is a ulong and is read without going through I, so values above int
                // range are kept.
                extn.RegSDKTime = rd.IsDBNull(5) ? 0 : Convert.ToUInt64(rd.GetValue(5));
                extn.RegisterTime = D(rd, 6);
                extn.RegisterExpire = (uint)I(rd, 7);
                extn.ContactAddr = S(rd, 8);
                extn.RegFromID = S(rd, 9);
                extn.RegToID = S(rd, 10);
                extn.UAName = S(rd, 11);
                extn.NATType = I(rd, 12);
                extn.MsgNewCount = I(rd, 13);
                // Only the total is stored (MsgTotalCount); the old count is that total minus the
                // new count. SaveExtensionStatusConfigToDB writes new + old back, so the pair
                // round-trips.
                extn.MsgOldCount = I(rd, 14) - extn.MsgNewCount;
                extn.MsgAccount = S(rd, 15);
                extn.VoiceMsg = S(rd, 16);
                // A NULL PriorityLevel reads as a normal extension.
                extn.PriorityLevel = (uint)I(rd, 17, (int)PBXExtenType.EXTEN_TYPE_NORMAL);
                extn.VirtualExtenDestAddr = S(rd, 18);
                extn.ACDCallMethod = I(rd, 19);
                extn.RingTimeoutSec = I(rd, 20, extn.RingTimeoutSec);
                extn.CallForwardingPlan = S(rd, 21);
                extn.RecordCall = B(rd, 22);
                extn.bAcceptOtherID = B(rd, 23);
                extn.RestSeconds = I(rd, 24);
                // The voice mail box spans columns 25-29, so AuthType follows at 30.
                extn.vmb = ReadVMB(rd, 25, extn);
                extn.AuthType = I(rd, 30);
                extn.bOnlyAgentLogin = B(rd, 31);
                extn.MappedContactAddr = S(rd, 32);
                extn.RegSrcIP = S(rd, 33);
                extn.RegSrcPort = (UInt16)I(rd, 34);
                extn.bMultipleCalls = B(rd, 35);
                extn.RegMaxExp = (uint)I(rd, 36);
                extn.UseSRTP = I(rd, 37);
                list.Add(extn);
            });
            if (!bret)
                return false;
            // the attributes are read after the reader above is closed
            foreach (SIPPBXExten extn in list)
                extn.ReadAttrs(pbxMain, pbx, env, db_set, log);
            pbx.sip_exten.Clear();
            pbx.sip_exten.AddRange(list);
            return true;
        }

        /// <summary>
        /// Agents stored at an extension are logged in there again.
        /// </summary>
        private static bool LoadAgents(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            List<SIPPBXAgent> list = new List<SIPPBXAgent>();
            bool bret = ReadRows(db_set, env, log, "SELECT Name, Code, Password, RecordCall, AtExten, LogInTime, LogOutTime, SkillLevel, Paused " +
                "FROM cfg_agents", rd =>
            {
                SIPPBXAgent agent = new SIPPBXAgent();
                agent.Name = S(rd, 0);
                agent.Code = S(rd, 1);
                agent.Password = S(rd, 2);
                agent.RecordCall = B(rd, 3);
                agent.AtExten = pbx.getExtensionByName(S(rd, 4));
                if (agent.AtExten != null)
                    agent.AtExten.Agent = agent;
                agent.LogInTime = D(rd, 5);
                agent.LogOutTime = D(rd, 6);
                agent.SkillLevel = (short)I(rd, 7);
                agent.Paused = B(rd, 8);
                list.Add(agent);
            });
            if (bret)
            {
                pbx.sip_agents.Clear();
                pbx.sip_agents.AddRange(list);
            }
            return bret;
        }

        private static bool LoadDialPlans(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            List<SIPPBXDialPlan> list = new List<SIPPBXDialPlan>();
            bool bret = ReadRows(db_set, env, log, "SELECT DialPlanName, CallDirection, Caller, Called, CallPlan, DestAddress, OutboundPreStrip, " +
                "OutboundPrepend, OutboundSIPAcct, OutboundCallerID, ExtenPriorityLevel, TimeLimited, TimeStartHour, TimeStartMinute, TimeEndHour, " +
                "TimeEndMinute, TimeDay, ExtenMembers FROM cfg_dialplans ORDER BY DialPlanIndex", rd =>
            {
                SIPPBXDialPlan dp = new SIPPBXDialPlan();
                dp.planName = S(rd, 0);
                dp.CallDirection = (SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION)I(rd, 1);
                dp.CallerID = S(rd, 2);
                dp.CalledID = S(rd, 3);
                // CallPlan is stored as the enum's number in text, which Enum.Parse accepts. A
                // NULL value reads as "0".
                dp.CallPlan = (SIPPBXDialPlan.DIALPLAN_CALL_PLAN)Enum.Parse(typeof(SIPPBXDialPlan.DIALPLAN_CALL_PLAN), S(rd, 4, "0"));
                dp.DestAddress = S(rd, 5);
                dp.OutboundPreStrip = S(rd, 6);
                dp.OutboundPrepend = S(rd, 7);
                int acct = I(rd, 8);
                dp.OutboundSIPAcct = AcctIndex(acct);
                // The second and third accounts sit in bits 10-19 and 20-29; AcctIndex masks off
                // the higher bits after each shift.
                dp.OutboundSIPAcct1 = AcctIndex(acct >> 10);
                dp.OutboundSIPAcct2 = AcctIndex(acct >> 20);
                dp.OutboundCallerID = S(rd, 9);
                dp.ExtenPriorityLevel = (uint)I(rd, 10);
                dp.TimeLimited = B(rd, 11);
                dp.TimeStartHour = I(rd, 12);
                dp.TimeStartMinute = I(rd, 13);
                dp.TimeEndHour = I(rd, 14);
                dp.TimeEndMinute = I(rd, 15);
                int days = I(rd, 16);
                for (int i = 0; i < 7; i++)
                    dp.TimeDays[i] = (days >> i) & 1;
                // ExtenMembers is "type:member;member;..." (type as PBXMemberList.mb_type); empty for no list
                string members = S(rd, 17);
                if (members.Length > 0)
                {
                    // For example, "2:100;101" gives mb_type 2 and members 100 and 101. With no
                    // colon, colon is -1, so the whole string is the member list and mb_type keeps
                    // its default. A type that is not a number throws, which ends the read of the
                    // table and fails it.
                    int colon = members.IndexOf(':');
                    dp.MemberList = new PBXMemberList();
                    if (colon > 0)
                        dp.MemberList.mb_type = Convert.ToInt32(members.Substring(0, colon));
                    dp.MemberList.members = SplitList(members.Substring(colon + 1));
                }
                list.Add(dp);
            });
            if (bret)
            {
                pbx.sip_dialplan.Clear();
                pbx.sip_dialplan.AddRange(list);
            }
            return bret;
        }

        // OutboundSIPAcct holds the three account indexes of a plan in 10 bits each; 1023 is -1 (none)
        private static int AcctIndex(int bits)
        {
            bits &= 0x3FF;
            return bits == 0x3FF ? -1 : bits;
        }

        private static int PackAcctIndexes(SIPPBXDialPlan dp)
        {
            // Each index keeps only its low 10 bits, and -1 becomes 1023. For example, indexes 0,
            // 1 and -1 pack to 0 | 1 << 10 | 1023 << 20 = 1072694272, and AcctIndex reads that
            // back as 0, 1 and -1. An index of 1023 or more cannot be stored: 1023 reads back as
            // -1.
            return (dp.OutboundSIPAcct & 0x3FF) | ((dp.OutboundSIPAcct1 & 0x3FF) << 10) | ((dp.OutboundSIPAcct2 & 0x3FF) << 20);
        }

        /// <summary>
        /// Hunt groups, parking slots, ring, paging, monitor and pickup groups and conference
        /// rooms. Ring and paging groups take their destinations from the cfg_dests rows that
        /// belong to their names; hunt and ring groups show their name when the system option
        /// use_gpname_as_dispname is on.
        /// </summary>
        private static bool LoadGroups(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            Dictionary<string, List<SIPPBXDest>> dests = new Dictionary<string, List<SIPPBXDest>>();
            // cfg_dests is read once and grouped by BelongTo. The load balance list is stored
            // under LoadBalanceDests, and each ring or paging group under its own name.
            bool bret = ReadRows(db_set, env, log, "SELECT TYPE, Addr, RingTimeout, BelongTo FROM cfg_dests", rd =>
            {
                SIPPBXDest d = new SIPPBXDest();
                d.DestType = I(rd, 0);
                d.DestAddr = S(rd, 1);
                d.RingTimeout = I(rd, 2, d.RingTimeout);
                if (!dests.ContainsKey(S(rd, 3)))
                    dests[S(rd, 3)] = new List<SIPPBXDest>();
                dests[S(rd, 3)].Add(d);
            });
            // The lookup returns a new empty list for a name with no rows. Otherwise a group gets
            // the dictionary's own list, not a copy.
            Func<string, List<SIPPBXDest>> destsOf = name => dests.ContainsKey(name) ? dests[name] : new List<SIPPBXDest>();
            if (bret)
                pbx.lb_addrs = destsOf(LoadBalanceDests);

            List<SIPPBXACDHuntGroup> hgs = new List<SIPPBXACDHuntGroup>();
            bret = ReadRows(db_set, env, log, "SELECT Name, Type, PlayMOH, MOHDir, DialplanDTMF, DialplanName, WaitTimeout, WaitTimeoutTo, VMBDTMF, " +
                "VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, VMBPassword, AgentType, Agents, MaxNumOfCalls, CallForwardingType, CallForwardingPlan, " +
                "PromptQueuePosition FROM cfg_huntgroups", rd =>
            {
                SIPPBXACDHuntGroup hg = new SIPPBXACDHuntGroup();
                hg.hgName = S(rd, 0);
                hg.hgType = I(rd, 1);
                hg.playMOH = B(rd, 2);
                hg.mohDir = S(rd, 3);
                hg.dpDTMF = S(rd, 4);
                hg.dpName = S(rd, 5);
                hg.waitTimeout = I(rd, 6);
                hg.waitTimeoutTo = S(rd, 7);
                hg.vmbDTMF = S(rd, 8);
                hg.vmb = ReadVMB(rd, 9, null);
                hg.agentType = I(rd, 14);
                hg.agents = SplitList(S(rd, 15));
                hg.maxNumOfCalls = I(rd, 16);
                hg.callForwardingType = (short)I(rd, 17);
                hg.callForwardingPlan = S(rd, 18);
                hg.promptQueuePosition = B(rd, 19);
                hg.bUseGroupName = pbx.use_gpname_as_dispname;
                hgs.Add(hg);
            }) && bret;

            List<SIPPBXParkingSlot> pss = new List<SIPPBXParkingSlot>();
            bret = ReadRows(db_set, env, log, "SELECT Name, DTMFStr, PlayMOH, MOHDir, DialplanDTMF, DialplanName, WaitTimeout, WaitTimeoutTo, VMBDTMF, " +
                "VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, VMBPassword FROM cfg_parkingslots", rd =>
            {
                SIPPBXParkingSlot ps = new SIPPBXParkingSlot();
                ps.psName = S(rd, 0);
                ps.psDTMF = S(rd, 1);
                ps.playMOH = B(rd, 2);
                ps.mohDir = S(rd, 3);
                ps.dpDTMF = S(rd, 4);
                ps.dpName = S(rd, 5);
                ps.waitTimeout = I(rd, 6);
                ps.waitTimeoutTo = S(rd, 7);
                ps.vmbDTMF = S(rd, 8);
                ps.vmb = ReadVMB(rd, 9, null);
                pss.Add(ps);
            }) && bret;

            List<SIPPBXRingGroup> rgs = new List<SIPPBXRingGroup>();
            bret = ReadRows(db_set, env, log, "SELECT Name, Type, PlayMOH, MOHDir, VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, VMBPassword, " +
                "AnswerCallFirst FROM cfg_ringgroups", rd =>
            {
                SIPPBXRingGroup rg = new SIPPBXRingGroup();
                rg.gpName = S(rd, 0);
                rg.ringType = I(rd, 1);
                rg.playMOH = B(rd, 2);
                rg.mohDir = S(rd, 3);
                rg.vmb = ReadVMB(rd, 4, null);
                // A NULL AnswerCallFirst reads as true, as do NULL ExtenAll and DiscCall below.
                rg.bAnswerCallFirst = B(rd, 9, true);
                // Each ring or paging group gets the destinations whose BelongTo equals its name.
                rg.destList = destsOf(rg.gpName);
                rg.bUseGroupName = pbx.use_gpname_as_dispname;
                rgs.Add(rg);
            }) && bret;

            List<SIPPBXPagingGroup> pgs = new List<SIPPBXPagingGroup>();
            bret = ReadRows(db_set, env, log, "SELECT Name, DID, UseGroupName FROM cfg_paginggroups", rd =>
            {
                SIPPBXPagingGroup pg = new SIPPBXPagingGroup();
                pg.gpName = S(rd, 0);
                pg.did = S(rd, 1);
                pg.bUseGroupName = B(rd, 2);
                pg.destList = destsOf(pg.gpName);
                pgs.Add(pg);
            }) && bret;

            List<SIPPBXMonitorGroup> mgs = new List<SIPPBXMonitorGroup>();
            bret = ReadRows(db_set, env, log, "SELECT Name, Number, PasswordPrompt, Password, KeyBargeIn, KeyBargeOut, KeyWhisper, ExtenPrompt, " +
                "ExtenAll, Extensions FROM cfg_monitorgroups", rd =>
            {
                SIPPBXMonitorGroup mg = new SIPPBXMonitorGroup();
                mg.mgName = S(rd, 0);
                mg.mgNumber = S(rd, 1);
                mg.mgPasswordPrompt = S(rd, 2);
                mg.mgPassword = S(rd, 3);
                mg.mgKeyBargeIn = S(rd, 4, mg.mgKeyBargeIn);
                mg.mgKeyOut = S(rd, 5, mg.mgKeyOut);
                mg.mgKeyWhisper = S(rd, 6, mg.mgKeyWhisper);
                mg.mgExtenPrompt = S(rd, 7);
                mg.mgAllExtens = B(rd, 8, true);
                mg.mgExtenList = SplitList(S(rd, 9));
                mgs.Add(mg);
            }) && bret;

            List<PickUpGroup> pugs = new List<PickUpGroup>();
            bret = ReadRows(db_set, env, log, "SELECT Name, MemberType, Members FROM cfg_pickupgroups", rd =>
            {
                PickUpGroup pug = new PickUpGroup();
                pug.name = S(rd, 0);
                pug.ml.mb_type = I(rd, 1);
                pug.ml.members = SplitList(S(rd, 2));
                pugs.Add(pug);
            }) && bret;

            List<SIPConferRoom> rooms = new List<SIPConferRoom>();
            bret = ReadRows(db_set, env, log, "SELECT Name, MaxCallNum, JoinPrompt, LeavePrompt, MOHDir, DiscCall, HostPW, HostPrompt, RecordCall, " +
                "EveryonePW FROM cfg_conferencerooms", rd =>
            {
                SIPConferRoom room = new SIPConferRoom();
                room.conf_name = S(rd, 0);
                room.conf_max_num = I(rd, 1);
                room.join_prompt = S(rd, 2, room.join_prompt);
                room.leave_prompt = S(rd, 3, room.leave_prompt);
                room.moh_dir = S(rd, 4, room.moh_dir);
                room.disc_call = B(rd, 5, true);
                room.host_pw = S(rd, 6);
                room.host_pw_prompt = S(rd, 7, room.host_pw_prompt);
                room.conf_record = B(rd, 8);
                room.attendance_need_password = B(rd, 9);
                rooms.Add(room);
            }) && bret;

            // All seven lists are replaced together, and only when every table was read. A single
            // failed table leaves all of them unchanged in memory.
            if (bret)
            {
                pbx.sip_huntgroups.Clear();
                pbx.sip_huntgroups.AddRange(hgs);
                pbx.sip_parkingslots.Clear();
                pbx.sip_parkingslots.AddRange(pss);
                pbx.sip_ringgroups.Clear();
                pbx.sip_ringgroups.AddRange(rgs);
                pbx.sip_paginggroups.Clear();
                pbx.sip_paginggroups.AddRange(pgs);
                pbx.sip_monitorgroups.Clear();
                pbx.sip_monitorgroups.AddRange(mgs);
                pbx.pickup_groups.Clear();
                pbx.pickup_groups.AddRange(pugs);
                pbx.sip_conferooms.Clear();
                pbx.sip_conferooms.AddRange(rooms);
            }
            return bret;
        }

        /// <summary>
        /// Each cfg_ivrs row is a menu; its cfg_ivrsubitems rows (BelongTo = menu name) are the
        /// keys of the menu, each with the one-step menu that the key leads to, as
        /// DialPlanAutoAttendForm builds them.
        /// </summary>
        private static bool LoadIVRs(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            List<SIPPBXIVR> list = new List<SIPPBXIVR>();
            bool bret = ReadRows(db_set, env, log, "SELECT MenuName, Action, MenuSound, TransferTo, MenuDTMFWaitMS, DTMFAcceptExtenWaitMS, " +
                "DTMFAcceptExten FROM cfg_ivrs", rd =>
            {
                SIPPBXIVR ivr = new SIPPBXIVR();
                ivr.name = S(rd, 0);
                ivr.action = I(rd, 1);
                ivr.sound_file = S(rd, 2);
                ivr.transfer_to = S(rd, 3);
                ivr.menu_dtmf_wait_ms = I(rd, 4, ivr.menu_dtmf_wait_ms);
                ivr.dtmf_accept_exten_wait_ms = I(rd, 5, ivr.dtmf_accept_exten_wait_ms);
                ivr.dtmf_accept_exten = B(rd, 6);
                list.Add(ivr);
            });
            // Here bret comes first: when the menus could not be read, the keys are not read at
            // all.
            bret = bret && ReadRows(db_set, env, log, "SELECT DTMFStr, IVRMenuAction, IVRMenuSoundFile, IVRMenuTransferTo, BelongTo " +
                "FROM cfg_ivrsubitems", rd =>
            {
                // A key is attached to the first menu whose name matches BelongTo exactly. A key
                // with no such menu is dropped.
                SIPPBXIVR parent = list.Find(ivr => ivr.name == S(rd, 4));
                if (parent == null)
                    return;
                SIPPBXDTMF dtmf = new SIPPBXDTMF();
                dtmf.DTMFStr = S(rd, 0);
                // The menu a key leads to holds only action, sound file and transfer target. Its
                // wait times keep the SIPPBXIVR defaults, and it has no keys of its own.
                dtmf.IVRMenu = new SIPPBXIVR();
                dtmf.IVRMenu.action = I(rd, 1);
                dtmf.IVRMenu.sound_file = S(rd, 2);
                dtmf.IVRMenu.transfer_to = S(rd, 3);
                parent.dtmfs.Add(dtmf);
            });
            if (bret)
            {
                pbx.sip_ivrs.Clear();
                pbx.sip_ivrs.AddRange(list);
            }
            return bret;
        }

        /// <summary>
        /// Black list, call back rules, AI nodes and IP filters.
        /// </summary>
        private static bool LoadLists(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            List<CallBlock> blocks = new List<CallBlock>();
            bool bret = ReadRows(db_set, env, log, "SELECT ID, Callee, Caller FROM cfg_blacklist ORDER BY ID", rd =>
            {
                CallBlock cb = new CallBlock();
                cb.ID = I(rd, 0);
                cb.Callee = S(rd, 1);
                cb.Caller = S(rd, 2);
                blocks.Add(cb);
            });

            List<CallBack> backs = new List<CallBack>();
            bret = ReadRows(db_set, env, log, "SELECT ID, Callee, Caller, DialPlan, Exten, ExtraAttr FROM cfg_callback ORDER BY ID", rd =>
            {
                CallBack cb = new CallBack();
                cb.ID = I(rd, 0);
                cb.Callee = S(rd, 1);
                cb.Caller = S(rd, 2);
                cb.DialPlan = S(rd, 3);
                cb.Exten = S(rd, 4);
                cb.ExtraAttr = S(rd, 5);
                backs.Add(cb);
            }) && bret;

            List<SIPPBXOpenAINode> nodes = new List<SIPPBXOpenAINode>();
            bret = ReadRows(db_set, env, log, "SELECT NodeName, APIKey, DefDesc, Args, Menus FROM cfg_openainodes", rd =>
            {
                SIPPBXOpenAINode node = new SIPPBXOpenAINode();
                node.NodeName = S(rd, 0);
                node.APIKey = S(rd, 1);
                node.DefDesc = S(rd, 2);
                node.Args = S(rd, 3);
                node.Menus = S(rd, 4);
                nodes.Add(node);
            }) && bret;

            List<IPFilter> filters = new List<IPFilter>();
            bret = ReadRows(db_set, env, log, "SELECT ID, WhiteOrBlack, FilterType, IPAddr, CallID, MacAddr FROM cfg_security ORDER BY ID", rd =>
            {
                IPFilter f = new IPFilter();
                f.DBIdx = I(rd, 0);
                f.WhiteOrBlack = I(rd, 1);
                f.FilterType = I(rd, 2);
                f.IPAddr = S(rd, 3);
                f.CallID = S(rd, 4);
                f.MACAddr = S(rd, 5);
                filters.Add(f);
            }) && bret;

            // As in LoadGroups, the four lists are replaced only when all four tables were read.
            if (bret)
            {
                pbx.call_blocks.Clear();
                pbx.call_blocks.AddRange(blocks);
                pbx.call_backlist.Clear();
                pbx.call_backlist.AddRange(backs);
                pbx.openai_nodes.Clear();
                pbx.openai_nodes.AddRange(nodes);
                pbx.IPFilterList.Clear();
                pbx.IPFilterList.AddRange(filters);
            }
            return bret;
        }

        /// <summary>
        /// Reloads the call time limits. The DialPlan column names the dial plan, extension or SIP
        /// account (user name) that a limit applies to, or a callee pattern.
        /// </summary>
        public static bool LoadCallLimitConfigFromDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            List<CallLimit> list = new List<CallLimit>();
            bool bret = ReadRows(db_set, env, log, "SELECT DialPlan, Seconds, RoundupSeconds FROM cfg_calllimit", rd =>
            {
                CallLimit cl = new CallLimit();
                cl.Name = S(rd, 0);
                cl.Seconds = I(rd, 1);
                cl.roundupSeconds = I(rd, 2);
                list.Add(cl);
            });
            if (bret)
            {
                pbx.call_credits.Clear();
                pbx.call_credits.AddRange(list);
                LinkCallLimits(pbx);
            }
            return bret;
        }

        private static void LinkCallLimits(SIPPBX pbx)
        {
            foreach (CallLimit cl in pbx.call_credits)
            {
                // Any of the three lookups may find nothing, and one name can match a plan, an
                // extension and an account at once.
                cl.dp = pbx.getDialPlanByPlanName(cl.Name);
                cl.extn = pbx.getExtensionByName(cl.Name);
                cl.sipaccount = pbx.getSIPAccountByUserName(cl.Name);
            }
        }

        // ---------------------------------------------------------------- settings

        public static string GetSysPBXVersionSettingsFromDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            object o = Scalar(db_set, log, "SELECT CfgValue FROM cfg_sys WHERE CfgName = @p0", "PBXVersion");
            // When there is no PBXVersion row or the query fails, the result is "".
            return o == null ? "" : Convert.ToString(o);
        }

        public static bool GetSysProxySiteSettingsFromDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return LoadSysKeys(pbx, env, db_set, log, ProxySiteKeys) >= 0;
        }

        /// <summary>
        /// Reads the stored licence owner, key and expiry date into pbx.
        /// </summary>
        public static bool GetPBXLicOwner(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return LoadSysKeys(pbx, env, db_set, log, LicenceKeys) >= 0;
        }

        public static bool UpdateSysRegLicKeyToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSysKeys(pbx, db_set, log, new string[] { "PBXLicKey" });
        }

        /// <summary>
        /// SIP and RTP settings of sip_set and the mail server of email_set.
        /// </summary>
        public static bool UpdateSysNetworkSettingsToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSysKeys(pbx, db_set, log, NetworkKeys);
        }

        public static bool UpdateSysProxySiteToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSysKeys(pbx, db_set, log, ProxySiteKeys);
        }

        public static bool UpdateSysServerFoldersToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSysKeys(pbx, db_set, log, FolderKeys);
        }

        public static bool UpdateSysSpecialNumberToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSysKeys(pbx, db_set, log, SpecialNumberKeys);
        }

        public static bool UpdateSysCDROptionToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSysKeys(pbx, db_set, log, CDROptionKeys);
        }

        /// <summary>
        /// pbx_sys_set and the system-wide options of pbx (log level, recording format ...).
        /// </summary>
        public static bool UpdateSysOptionsToDB(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveSysKeys(pbx, db_set, log, OptionKeys);
        }

        /// <summary>
        /// lb_on in cfg_sys and the lb_addrs destinations in cfg_dests.
        /// </summary>
        public static bool UpdateLoadBalanceConfig(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            bool bret = SaveSysKeys(pbx, db_set, log, new string[] { "lb_on" });
            // The destinations are saved even when lb_on could not be written.
            return SaveDests(db_set, log, LoadBalanceDests, pbx.lb_addrs) && bret;
        }

        // ---------------------------------------------------------------- dial plans

        public static bool RefreshDialplansConfig(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            if (!LoadDialPlans(pbx, env, db_set, log))
                return false;
            // the call limits point at the dial plan objects just replaced
            LinkCallLimits(pbx);
            return true;
        }

        /// <summary>
        /// Adds the plan as the last one in the dial plan order.
        /// </summary>
        public static bool AddDialPlanToDB(SIPPBXDialPlan dp, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // MAX of an empty table is NULL, which Scalar returns as null, so the first plan gets
            // index 0. Every later plan gets the largest index plus 1.
            object max = Scalar(db_set, log, "SELECT MAX(DialPlanIndex) FROM cfg_dialplans");
            int days = 0;
            for (int i = 0; i < 7; i++)
                days |= (dp.TimeDays[i] != 0 ? 1 : 0) << i;
            string members = "";
            if (dp.MemberList != null)
                members = dp.MemberList.mb_type.ToString() + ":" + string.Join(";", dp.MemberList.members);
            return SaveRow(db_set, log, "cfg_dialplans", "DialPlanName, CallDirection, Caller, Called, CallPlan, DestAddress, OutboundPreStrip, " +
                "OutboundPrepend, OutboundSIPAcct, OutboundCallerID, ExtenPriorityLevel, TimeLimited, TimeStartHour, TimeStartMinute, TimeEndHour, " +
                "TimeEndMinute, TimeDay, ExtenMembers, DialPlanIndex", true,
                dp.planName, (int)dp.CallDirection, dp.CallerID, dp.CalledID, ((int)dp.CallPlan).ToString(), dp.DestAddress, dp.OutboundPreStrip,
                dp.OutboundPrepend, PackAcctIndexes(dp), dp.OutboundCallerID, dp.ExtenPriorityLevel, dp.TimeLimited, dp.TimeStartHour,
                dp.TimeStartMinute, dp.TimeEndHour, dp.TimeEndMinute, days, members, (max == null) ? 0 : Convert.ToInt32(max) + 1);
        }

        /// <summary>
        /// Swaps the places of two plans in the dial plan order.
        /// </summary>
        public static bool ExchangeDialPlanInDB(SIPPBXDialPlan dp1, SIPPBXDialPlan dp2, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            string sql = "SELECT DialPlanIndex FROM cfg_dialplans WHERE DialPlanName = @p0";
            // Both indexes are read before either row is changed. A plan missing from the table
            // gives false with nothing written.
            object idx1 = Scalar(db_set, log, sql, dp1.planName);
            object idx2 = Scalar(db_set, log, sql, dp2.planName);
            if (idx1 == null || idx2 == null)
                return false;
            sql = "UPDATE cfg_dialplans SET DialPlanIndex = @p1 WHERE DialPlanName = @p0";
            bool bret = Exec(db_set, log, sql, dp1.planName, idx2) == 1;
            // The second update runs even when the first fails; the result is false in that case.
            return Exec(db_set, log, sql, dp2.planName, idx1) == 1 && bret;
        }

        // ---------------------------------------------------------------- auto dialer

        /// <summary>
        /// Reloads the tasks; a task already in memory keeps its object, jobs and call count and
        /// takes the stored settings.
        /// </summary>
        public static bool RefreshAutoDialerTasks(SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            List<AutoDialerTask> list = new List<AutoDialerTask>();
            bool bret = ReadRows(db_set, env, log, "SELECT Name, Enabled, TypeCode, SIPAcct, DialPlan, RingTimeout, MaxSimCalls, EnableDetect, " +
                "DiscAfterDetect FROM cfg_autodialertasks", rd =>
            {
                // The task is matched by name, so a task already in memory is updated in place. A
                // task whose row is gone is left out of the new list.
                AutoDialerTask task = pbx.getAutoDialerTaskByName(S(rd, 0)) ?? new AutoDialerTask();
                task.task_name = S(rd, 0);
                task.isOn = B(rd, 1);
                task.type_code = (short)I(rd, 2);
                task.sip_acc = S(rd, 3);
                task.dial_plan = S(rd, 4);
                task.m_ringTimeout = I(rd, 5);
                task.m_maxSimCalls = I(rd, 6);
                task.m_bEnableDetect = B(rd, 7);
                task.m_bDiscAfterDetect = B(rd, 8);
                list.Add(task);
            });
            if (bret)
            {
                // When the read fails, the list is not replaced, but tasks found by name may
                // already hold settings from the rows read so far.
                pbx.auto_dialer_tasks.Clear();
                pbx.auto_dialer_tasks.AddRange(list);
            }
            return bret;
        }

        private static bool SaveAutoDialerTask(AutoDialerTask task, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            return SaveRow(db_set, log, "cfg_autodialertasks", "Name, Enabled, TypeCode, SIPAcct, DialPlan, RingTimeout, MaxSimCalls, EnableDetect, " +
                "DiscAfterDetect", insert, task.task_name, task.isOn, task.type_code, task.sip_acc, task.dial_plan, task.m_ringTimeout,
                task.m_maxSimCalls, task.m_bEnableDetect, task.m_bDiscAfterDetect);
        }

        public static bool AddAutoDialerTasksToDB(AutoDialerTask task, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveAutoDialerTask(task, db_set, log, true);
        }

        public static bool UpdateAutoDialerTaskInDB(AutoDialerTask task, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveAutoDialerTask(task, db_set, log, false);
        }

        // ---------------------------------------------------------------- parking slots

        private static bool SaveParkingSlot(SIPPBXParkingSlot ps, DBServerSetting db_set, SIPPBXLog log, bool insert)
        {
            // The fallback box only supplies column values. VMBOn is written from whether ps.vmb
            // exists, which matches ReadVMB returning null when VMBOn is off.
            VoiceMailBox vmb = ps.vmb ?? new VoiceMailBox();
            // Name is the key, so an update finds the row by the current psName.
            return SaveRow(db_set, log, "cfg_parkingslots", "Name, DTMFStr, PlayMOH, MOHDir, DialplanDTMF, DialplanName, WaitTimeout, WaitTimeoutTo, " +
                "VMBDTMF, VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, VMBPassword", insert, ps.psName, ps.psDTMF, ps.playMOH, ps.mohDir, ps.dpDTMF,
                ps.dpName, ps.waitTimeout, ps.waitTimeoutTo, ps.vmbDTMF, ps.vmb != null, vmb.vmbPrompt, vmb.vmbEmailAddr, vmb.maxLengthInSecond,
                vmb.vmbPassword);
        }

        public static bool AddParkingSlotToDB(SIPPBXParkingSlot ps, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveParkingSlot(ps, db_set, log, true);
        }

        public static bool UpdateParkingSlotInDB(SIPPBXParkingSlot ps, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return SaveParkingSlot(ps, db_set, log, false);
        }

        public static bool RemoveParkingSlotFromDB(SIPPBXParkingSlot ps, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            return Exec(db_set, log, "DELETE FROM cfg_parkingslots WHERE Name = @p0", ps.psName) == 1;
        }

        // ---------------------------------------------------------------- call limits, extensions, agents

        /// <summary>
        /// opt 0 stores the seconds left of the limit, 1 adds it and 2 removes it.
        /// </summary>
        public static bool UpdateCallLimitInDB(CallLimit cl, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log, int opt)
        {
            // A delete is true when one or more rows named cl.Name were removed.
            if (opt == 2)
                return Exec(db_set, log, "DELETE FROM cfg_calllimit WHERE DialPlan = @p0", cl.Name) >= 1;
            // opt 1 inserts. Any value other than 1 or 2 updates the row whose DialPlan is
            // cl.Name.
            return SaveRow(db_set, log, "cfg_calllimit", "DialPlan, Seconds, RoundupSeconds", opt == 1, cl.Name, cl.Seconds, cl.roundupSeconds);
        }

        /// <summary>
        /// Stores the voice mail box of the extension (greeting, e-mail, length, password).
        /// </summary>
        public static bool UpdateExtensionVMBInDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // As for parking slots, VMBOn records whether the extension has a box, and the other
            // columns come from a default box when it has none.
            VoiceMailBox vmb = extn.vmb ?? new VoiceMailBox();
            return SaveRow(db_set, log, "cfg_extensions", "UserName, VMBOn, VMBPrompt, VMBEmail, VMBMaxLength, VMBPassword", false,
                extn.UserName, extn.vmb != null, vmb.vmbPrompt, vmb.vmbEmailAddr, vmb.maxLengthInSecond, vmb.vmbPassword);
        }

        /// <summary>
        /// Stores the registration and message counts of the extension.
        /// </summary>
        public static bool SaveExtensionStatusConfigToDB(SIPPBXExten extn, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // RegSDKTime is a ulong and is bound as long (see NewCmd).
            return SaveRow(db_set, log, "cfg_extensions", "UserName, RegSDKTime, RegisterTime, RegisterExpire, ContactAddr, MappedContactAddr, RegFromID, " +
                "RegToID, UAName, NATType, RegSrcIP, RegSrcPort, MsgWaitingCount, MsgTotalCount, MsgAccount", false, extn.UserName, extn.RegSDKTime,
                extn.RegisterTime, extn.RegisterExpire, extn.ContactAddr, extn.MappedContactAddr, extn.RegFromID, extn.RegToID, extn.UAName,
                extn.NATType, extn.RegSrcIP, extn.RegSrcPort, extn.MsgNewCount, extn.MsgNewCount + extn.MsgOldCount, extn.MsgAccount);
        }

        /// <summary>
        /// Stores where the agent is logged in (AtExten, empty when logged out), the log-in and
        /// log-out times and the pause.
        /// </summary>
        public static bool UpdateAgentStatusInDB(SIPPBXAgent agent, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // The row is found by Code. AtExten is stored as the extension's user name, the name
            // LoadAgents looks up.
            return SaveRow(db_set, log, "cfg_agents", "Code, AtExten, LogInTime, LogOutTime, Paused", false, agent.Code,
                agent.AtExten != null ? agent.AtExten.UserName : "", agent.LogInTime, agent.LogOutTime, agent.Paused);
        }

        public static bool UpdateAgentPausedStatusIntoDB(SIPPBXAgent agent, SIPPBXMain pbxMain, SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXLog log)
        {
            // Only Paused changes; the row is found by Code.
            return SaveRow(db_set, log, "cfg_agents", "Code, Paused", false, agent.Code, agent.Paused);
        }
    }
}
