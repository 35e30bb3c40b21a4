/*
 * Mirrors the live state of the PBX into database status tables, and reads and writes voice mail,
 * system log and auto dialer rows. It works over either a SQL Server or a SQLite connection,
 * chosen by db_set.dbType: zero or above for SQL Server, -1 for SQLite. Each Init method deletes a
 * status table and at once inserts one row per PBX object through
 * DBServerSetting.ExcuteNonQuerySQL. The matching Save method only builds UPDATE statements keyed
 * on the same names or positions and hands them to SIPPBXDBAgent.AddSQL, so an object gets a row
 * only from an Init call. InitAllStatusTables and SaveAllStatusIntoDB run these pairs in a fixed
 * order, and the reading methods log exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.SQLite;
using GTAPIASM;

namespace     SIPPBXv3
{
    /// <summary>
    /// All members are static and receive the PBX, environment, database and log objects as
    /// arguments, so the class keeps no state between calls.
    /// </summary>
    public class SIPPBXDBUtil
    {
        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling every single quote, so it's
        /// becomes it''s and the statement stays well formed. A null value yields an empty string,
        /// so a missing value is stored as '' and never as NULL.
        /// </summary>
        static private string EscapeSQLStr(string s)
        {
            if (s == null)
                return "";
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Renders a span as DD.HH:MM:SS with each part padded to two digits. For example 1 day, 2
        /// h, 3 min and 4 s gives 01.02:03:04, and with showSign set it gives +01.02:03:04. The
        /// plus is added only for spans above zero. A negative span gets no leading sign, but each
        /// nonzero part carries its own minus from ToString, and more than 99 days widens the day
        /// field.
        /// </summary>
        static public string FormatTimeSpan(TimeSpan span, bool showSign)
        {
            string sVal = string.Empty;

            if (showSign && span > TimeSpan.Zero)
            {
                sVal = "+";
            }
            sVal = (sVal + span.Days.ToString("00") + ".")
               + span.Hours.ToString("00") + ":"
               + span.Minutes.ToString("00") + ":"
               + span.Seconds.ToString("00");

            return sVal;
        }

        /// <summary>
        /// Asks the database agent for one pending server operation command and queues it on the
        /// PBX's opt_cmd_queue. A null result means nothing is waiting, and the queue is left
        /// untouched.
        /// </summary>
        static public void RetrieveSrvOptCmd(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            PBXOptCmd mCmd = db_agent.GetSrvOptCmd();
            if (mCmd != null)
            {
                pbx.opt_cmd_queue.Enqueue(mCmd);
            }
        }

        /// <summary>
        /// Builds one UPDATE per conference room that rewrites its Chans column with the indexes of
        /// the channels now in the room, each followed by a semicolon. Channels 3 and 7 give 3;7;,
        /// and an empty room gives an empty string. Rows are matched by room name, so a room
        /// without a row from InitConferenceRoomStatusTable updates nothing. The result is true in
        /// every path.
        /// </summary>
        static public bool SaveConferenceRoomStatusIntoDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            string sSQL = "";
            bool bdone = true;
            // Rooms are visited in list order, and each one gets its own statement, so sSQL is
            // rebuilt from scratch on each pass.
            for (int i = 0; i < pbx.sip_conferooms.Count; i++)
            {
                SIPConferRoom room = pbx.sip_conferooms[i];
                sSQL = "UPDATE status_conferenceroom SET ";
                string sPaticipants = "";
                for (int j = 0; j < room.conf_chans.Count; j++)
                {
                    sPaticipants += room.conf_chans[j].index.ToString() + ";";
                }
                sSQL += "Chans = '" + sPaticipants + "' ";

                sSQL += "WHERE Name = '" + EscapeSQLStr(room.conf_name) + "'";

                // The statement is handed to the agent rather than run here, so nothing the
                // database reports about it reaches this method's result.
                db_agent.AddSQL(sSQL);
            }
            return bdone;
        }
        /// <summary>
        /// Rebuilds the table: every row is deleted, then one row per room is inserted with the
        /// same semicolon-terminated channel list that SaveConferenceRoomStatusIntoDB writes. Each
        /// statement runs immediately through db_set.
        /// </summary>
        static public void InitConferenceRoomStatusTable(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            db_set.ExcuteNonQuerySQL("DELETE FROM status_conferenceroom", env);

            for (int i = 0; i < pbx.sip_conferooms.Count; i++)
            {
                SIPConferRoom room = pbx.sip_conferooms[i];
                string sSQL = "INSERT INTO status_conferenceroom(Name, Chans) VALUES(";
                sSQL = sSQL + "'" + EscapeSQLStr(room.conf_name) + "', ";
                string sPaticipants = "";
                for (int j = 0; j < room.conf_chans.Count; j++)
                {
                    sPaticipants += room.conf_chans[j].index.ToString() + ";";
                }
                sSQL += "'" + sPaticipants + "')";

                db_set.ExcuteNonQuerySQL(sSQL, env);
            }
        }
        /// <summary>
        /// Clears status_plugin and inserts a Name and Type row per loaded plugin.
        /// AddPluginsIntoComboBox and LoadPluginStatusFromDB read these rows back. No Save method
        /// updates this table, so it lists the plugins present when this method last ran.
        /// </summary>
        static public void InitPluginStatusTable(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            string sSQL = "";

            db_set.ExcuteNonQuerySQL("DELETE FROM status_plugin", env);

            // One INSERT per plugin in pbx.plugins order; an empty plugin list leaves the table
            // empty after the DELETE.
            for (int i = 0; i < pbx.plugins.Count; i++)
            {
                sSQL = "INSERT INTO status_plugin(Name, Type) VALUES(";
                sSQL = sSQL + "'" + pbx.plugins[i].Name + "', ";
                sSQL = sSQL + "'" + pbx.plugins[i].Type + "')";

                db_set.ExcuteNonQuerySQL(sSQL, env);
            }
        }
        /// <summary>
        /// Fills the combo box with plugin names from status_plugin and preselects the one equal to
        /// defValue, falling back to the first row when nothing matches. defValue must not be null
        /// because its Length is read for each row; an empty defValue skips matching. With
        /// duplicate names the last matching row wins, because nPluginIdx is overwritten on each
        /// match.
        /// </summary>
        static public void AddPluginsIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue, DBServerSetting db_set, SIPPBXLog log)
        {
            int nRow = 0;
            int nPluginIdx = 0;

            // The box is enabled and cleared first so no stale items survive; it is disabled again
            // at the end only if no rows were added.
            cb.Enabled = true;
            cb.Items.Clear();
            try
            {
                // dbType zero or above selects the SQL Server connection and -1 selects SQLite.
                // Any other negative value runs no query and leaves the box empty and disabled.
                if (db_set.dbType >= 0)
                {
                    SqlCommand myCmdSql = db_set.myConn.CreateCommand();
                    // CommandTimeout is in seconds, so the caller waits at most about three
                    // seconds on a stalled query.
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = "SELECT Name,Type FROM status_plugin";

                    SqlDataReader data_reader = myCmdSql.ExecuteReader();
                    // Read errors are caught here so that finally still closes the reader; errors
                    // from creating or executing the command fall to the outer catch. Items added
                    // before a failure stay in the box.
                    try
                    {
                        while (data_reader.Read())
                        {
                            cb.Items.Add(data_reader.GetString(0));
                            if (defValue.Length > 0 && defValue == data_reader.GetString(0))
                                nPluginIdx = nRow;
                            nRow++;
                        }
                    }
                    catch (Exception x)
                    {
                        if (log != null)
                            log.LogoutText(x.ToString());
                    }
                    finally { data_reader.Close(); }
                }
                else if (db_set.dbType == -1)
                {
                    // The SQLite branch repeats the same query and row handling over sqliteConn so
                    // both backends fill the box identically.
                    SQLiteCommand myCmdSql = db_set.sqliteConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = "SELECT Name,Type FROM status_plugin";

                    SQLiteDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        while (data_reader.Read())
                        {
                            cb.Items.Add(data_reader.GetString(0));
                            if (defValue.Length > 0 && defValue == data_reader.GetString(0))
                                nPluginIdx = nRow;

                            nRow++;
                        }
                    }
                    catch (Exception x)
                    {
                        if (log != null)
                            log.LogoutText(x.ToString());
                    }
                    finally { data_reader.Close(); }
                }
            }
            catch (Exception x)
            {
                if (log != null)
                    log.LogoutText(x.ToString());
            }

            // nPluginIdx only ever holds a row number that was already added, so the index set
            // here is within the item list.
            if (cb.Items.Count > 0)
            {
                if (nPluginIdx == -1)
                    nPluginIdx = 0;
                cb.SelectedIndex = nPluginIdx;
            }
            else
            {
                // An empty list leaves the box disabled, so no selection can be made.
                cb.Enabled = false;
            }
        }

        /// <summary>
        /// Replaces the list view's items with one item per status_plugin row, with Name as the
        /// main text and Type as its first subitem. It uses the same backend switch, timeout and
        /// logging as AddPluginsIntoComboBox. On an error, the items read before it stay in the
        /// view.
        /// </summary>
        static public void LoadPluginStatusFromDB(ListView lv, SIPPBX pbx, DBServerSetting db_set, SIPPBXLog log)
        {
            lv.Items.Clear();
            try
            {
                // Same backend rule as elsewhere in this class: zero or above is SQL Server, -1 is
                // SQLite, any other value reads nothing.
                if (db_set.dbType >= 0)
                {
                    SqlCommand myCmdSql = db_set.myConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = "SELECT Name,Type FROM status_plugin";

                    SqlDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        while (data_reader.Read())
                        {
                            // GetString throws on a NULL Name or Type. The inner catch then ends
                            // the loop, and earlier items stay in the view.
                            ListViewItem item = new ListViewItem(data_reader.GetString(0));
                            item.SubItems.Add(data_reader.GetString(1));
                            lv.Items.Add(item);
                        }
                    }
                    catch (Exception x)
                    {
                        if (log != null)
                            log.LogoutText(x.ToString());
                    }
                    finally { data_reader.Close(); }
                }
                else if (db_set.dbType == -1)
                {
                    SQLiteCommand myCmdSql = db_set.sqliteConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = "SELECT Name,Type FROM status_plugin";

                    SQLiteDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        while (data_reader.Read())
                        {
                            ListViewItem item = new ListViewItem(data_reader.GetString(0));
                            item.SubItems.Add(data_reader.GetString(1));
                            lv.Items.Add(item);
                        }
                    }
                    catch (Exception x)
                    {
                        if (log != null)
                            log.LogoutText(x.ToString());
                    }
                    finally { data_reader.Close(); }
                }
            }
            catch (Exception x)
            {
                if (log != null)
                    log.LogoutText(x.ToString());
            }
        }

        /// <summary>
        /// Builds one UPDATE per parking slot, keyed by slot name, setting its dialled number and a
        /// ParkedCall text. A parked call is shown by its channel index, so channel 12 gives 'Call
        /// on channel 12', and an empty slot gets an empty string. The result is true in every
        /// path.
        /// </summary>
        static public bool SaveParkingSlotStatusIntoDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            string sSQL = "";
            bool bdone = true;
            for (int i = 0; i < pbx.sip_parkingslots.Count; i++)
            {
                SIPPBXParkingSlot p = pbx.sip_parkingslots[i];
                sSQL = "UPDATE status_parkingslot SET ";
                sSQL += "Number = '" + EscapeSQLStr(p.psDTMF) + "', ";

                if (p.pbxChan != null)
                {
                    sSQL += "ParkedCall = 'Call on channel " + p.pbxChan.index.ToString() + "' ";
                }
                else
                {
                    sSQL += "ParkedCall = '' ";
                }

                sSQL += "WHERE Name = '" + EscapeSQLStr(p.psName) + "'";

                db_agent.AddSQL(sSQL);
            }
            return bdone;
        }
        /// <summary>
        /// Deletes all parking slot rows and inserts one per slot with its name, number and the
        /// same ParkedCall text as the Save method, so later UPDATEs can find each row by name.
        /// </summary>
        static public void InitParkingSlotStatusTable(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            string sSQL = "";

            db_set.ExcuteNonQuerySQL("DELETE FROM status_parkingslot", env);

            for (int i = 0; i < pbx.sip_parkingslots.Count; i++)
            {
                SIPPBXParkingSlot p = pbx.sip_parkingslots[i];
                sSQL = "INSERT INTO status_parkingslot(Name, Number, ParkedCall) VALUES(";
                sSQL = sSQL + "'" + EscapeSQLStr(p.psName) + "', ";
                sSQL = sSQL + "'" + EscapeSQLStr(p.psDTMF) + "', ";
                if (p.pbxChan != null)
                {
                    sSQL = sSQL + "'Call on channel " + p.pbxChan.index.ToString() + "')";
                }
                else
                {
                    sSQL = sSQL + "'')";
                }

                db_set.ExcuteNonQuerySQL(sSQL, env);
            }
        }
        /// <summary>
        /// Recreates status_agent with one row per agent. An agent whose AtExten is set gets
        /// 'Logged in at &lt;extension&gt;' and its login time. Otherwise Status is 'Offline' and
        /// LoginTime is an unquoted SQL NULL. SaveAgentStatusIntoDB later overwrites Status with
        /// its own Idle or Incall format.
        /// </summary>
        static public void InitAgentStatusTable(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            string sSQL = "";

            db_set.ExcuteNonQuerySQL("DELETE FROM status_agent", env);

            for (int i = 0; i < pbx.sip_agents.Count; i++)
            {
                SIPPBXAgent a = pbx.sip_agents[i];
                sSQL = "INSERT INTO status_agent(AgentCode, AgentName, Status, LoginTime) VALUES(";
                // Code and name are written once here; the Save method matches on AgentCode and
                // never changes the name.
                sSQL = sSQL + "'" + EscapeSQLStr(a.Code) + "', ";
                sSQL = sSQL + "'" + EscapeSQLStr(a.Name) + "', ";
                if (a.AtExten != null)
                {
                    sSQL = sSQL + "'Logged in at " + EscapeSQLStr(a.AtExten.UserName) + "', ";
                    sSQL = sSQL + "'" + SIPPBXWinUtil.GetSQLDateTime(a.LogInTime) + "')";
                }
                else
                {
                    sSQL = sSQL + "'Offline', ";
                    sSQL = sSQL + "NULL)";
                }
                db_set.ExcuteNonQuerySQL(sSQL, env);
            }
        }
        /// <summary>
        /// Builds one UPDATE per agent, keyed by AgentCode. For a logged-in agent, Status is a
        /// state word and a location joined by a semicolon. An agent at extension 101 logged into
        /// two queues gives 'Incall;Ext:101;ACD:sales,support', and with no queues it gives
        /// 'Idle;Ext:101'. An agent with no extension is set to Offline with a NULL login time.
        /// </summary>
        static public bool SaveAgentStatusIntoDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            string sSQL = "";
            // sAtExten is declared outside the loop, but it is reassigned before each use for a
            // logged-in agent, so no value carries over from the previous agent.
            string sAtExten = "";
            bool bdone = true;
            for (int i = 0; i < pbx.sip_agents.Count; i++)
            {
                SIPPBXAgent a = pbx.sip_agents[i];
                sSQL = "UPDATE status_agent SET ";
                if (a.AtExten != null)
                {
                    sAtExten = "Ext:" + a.AtExten.UserName;
                    if (a.LoggedInACD.Count > 0)
                    {
                        sAtExten += ";ACD:";
                        // Queue names are comma separated with no trailing comma: every entry
                        // except the last is followed by one.
                        for (int j = 0; j < a.LoggedInACD.Count; j++)
                        {
                            if (j != a.LoggedInACD.Count - 1) //not last
                                sAtExten = sAtExten + a.LoggedInACD[j] + ",";
                            else  //last one
                                sAtExten = sAtExten + a.LoggedInACD[j];
                        }
                    }
                    // The comparison relies on SIPPBXState ordering. Any state above NotInCall,
                    // not only a connected call, counts as Incall.
                    if (a.AtExten.InCalling > SIPPBXState.NotInCall)
                        sSQL = sSQL + "Status = 'Incall;" + EscapeSQLStr(sAtExten) + "', ";
                    else
                        sSQL = sSQL + "Status = 'Idle;" + EscapeSQLStr(sAtExten) + "', ";

                    // The login time is written only while the agent is logged in; the offline
                    // branch resets it to NULL.
                    sSQL = sSQL + "LoginTime = '" + SIPPBXWinUtil.GetSQLDateTime(a.LogInTime) + "' ";
                }
                else
                {
                    sSQL += "Status = 'Offline', ";
                    sSQL += "LoginTime = NULL ";
                }
                sSQL = sSQL + "WHERE AgentCode = '" + EscapeSQLStr(a.Code) + "'";
                db_agent.AddSQL(sSQL);
            }
            return bdone;
        }

        /// <summary>
        /// Recreates status_sipaccount with AccID set to list position plus one, so the first
        /// account is 1. SaveSIPAccountStatusIntoDB finds rows by the same rule, which matches the
        /// right account only while pbx.sip_acct keeps its order between the two calls.
        /// </summary>
        static public void InitSIPAccountStatusTable(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            string sSQL = "";

            db_set.ExcuteNonQuerySQL("DELETE FROM status_sipaccount", env);

            for (int i = 0; i < pbx.sip_acct.Count; i++)
            {
                // AccID is written as an unquoted number because it is computed here and not taken
                // from account data.
                int id = i + 1;
                SIPAccount sip_acc = pbx.sip_acct[i];
                sSQL = "INSERT INTO status_sipaccount(AccID, DisplayName, UserName, Status, DomainServer, ProxyServer) VALUES(";
                sSQL = sSQL + id.ToString() + ", ";
                sSQL = sSQL + "'" + EscapeSQLStr(sip_acc.DisplayName) + "', ";

                sSQL = sSQL + "'" + EscapeSQLStr(sip_acc.UserName) + "', ";

                if (sip_acc.Registered)
                    sSQL = sSQL + "'Up', ";
                else
                    sSQL = sSQL + "'Offline', ";

                sSQL = sSQL + "'" + EscapeSQLStr(sip_acc.DomainServer) + "', ";
                sSQL = sSQL + "'" + EscapeSQLStr(sip_acc.ProxyServer) + "')";

                db_set.ExcuteNonQuerySQL(sSQL, env);
            }
        }
        /// <summary>
        /// Builds an UPDATE per account that changes only Status, to Up or Offline. Display name,
        /// user name and servers are written by the Init method and are not refreshed here. The
        /// result is true in every path.
        /// </summary>
        static public bool SaveSIPAccountStatusIntoDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            string sSQL = "";
            bool bdone = true;
            for (int i = 0; i < pbx.sip_acct.Count; i++)
            {
                int id = i + 1;
                SIPAccount sip_acc = pbx.sip_acct[i];

                sSQL = "UPDATE status_sipaccount SET ";

                if (sip_acc.Registered)
                {
                    sSQL += "Status = 'Up' ";
                }
                else
                {
                    sSQL += "Status = 'Offline' ";
                }

                // The key is the list position plus one, the same rule InitSIPAccountStatusTable
                // used for AccID.
                sSQL = sSQL + "WHERE AccID = " + id.ToString();

                db_agent.AddSQL(sSQL);
            }
            return bdone;
        }
        /// <summary>
        /// Builds one UPDATE per extension, keyed by ExtenID equal to the user name. It records
        /// idle start, agent code, call state, channel and registration details. The channel index
        /// defaults to -1 and is replaced by the linked channel's index when getChanByExten finds
        /// one. The result is true in every path.
        /// </summary>
        static public bool SaveExtenStatusIntoDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            string sSQL = "";
            bool bdone = true;
            for (int i = 0; i < pbx.sip_exten.Count; i++)
            {
                SIPPBXExten pUserInfo = pbx.sip_exten[i];
                string chanIdx = "-1";
                // The channel is looked up before the state switch because every state except
                // NotInCall writes its index.
                SIPPBXChan pUserChannel = pbx.getChanByExten(pUserInfo);
                if (pUserChannel != null)
                {
                    chanIdx = pUserChannel.index.ToString();
                }

                sSQL = "UPDATE status_exten SET ";
                sSQL = sSQL + "IdleStartTime = '" + SIPPBXWinUtil.GetSQLDateTime(pUserInfo.IdleStartTime) + "', ";
                if (pUserInfo.Agent != null)
                    sSQL = sSQL + "Agent = '" + EscapeSQLStr(pUserInfo.Agent.Code) + "', ";
                else
                    sSQL += "Agent = '', ";

                // Registration decides which columns are meaningful. A registered extension gets
                // its live state and contact details, and an unregistered one has every
                // registration column reset to a blank, zero or NULL.
                if (pUserInfo.IsRegistered())
                {
                    // NotInCall writes ChanIndex -1 even if a channel was found. Any state not
                    // listed falls to 'Up(In call)'.
                    switch (pbx.sip_exten[i].InCalling)
                    {
                        case SIPPBXState.NotInCall:
                            sSQL += "Status = 'Up(Idle)', ";
                            sSQL += "ChanIndex = -1, ";
                            break;

                        case SIPPBXState.OfferingCall:
                            sSQL += "Status = 'Up(Offered)', ";
                            sSQL = sSQL + "ChanIndex = " + chanIdx + ", ";
                            break;

                        case SIPPBXState.Dialing:
                            sSQL += "Status = 'Up(Dialing)', ";
                            sSQL = sSQL + "ChanIndex = " + chanIdx + ", ";
                            break;

                        case SIPPBXState.Ringing:
                            sSQL += "Status = 'Up(Ringing)', ";
                            sSQL = sSQL + "ChanIndex = " + chanIdx + ", ";
                            break;

                        default:
                            sSQL += "Status = 'Up(In call)', ";
                            sSQL = sSQL + "ChanIndex = " + chanIdx + ", ";
                            break;
                    }
                    
                    // The host of the mapped contact address is preferred when that address is
                    // non-empty; otherwise the host of the plain contact address is used. Only
                    // what GetSIPAddressInfo returns for the host tag is stored.
                    if(pUserInfo.MappedContactAddr.Length>0)
                        sSQL = sSQL + "Contact = '" + EscapeSQLStr(GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_HOST, pUserInfo.MappedContactAddr)) + "', ";
                    else
                        sSQL = sSQL + "Contact = '" + EscapeSQLStr(GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_HOST, pUserInfo.ContactAddr)) + "', ";
                    sSQL = sSQL + "RegTime = '" + SIPPBXWinUtil.GetSQLDateTime(pUserInfo.RegisterTime) + "', ";
                    sSQL = sSQL + "RegExpireSec= " + pUserInfo.RegisterExpire.ToString() + ", ";
                    sSQL = sSQL + "UAName = '" + EscapeSQLStr(pUserInfo.UAName) + "', ";
                    // NATType and RegExpireSec are numeric columns, so their values go in
                    // unquoted.
                    sSQL = sSQL + "NATType = " + pUserInfo.NATType.ToString() + " ";
                }
                else
                {
                    sSQL += "ChanIndex = -1, ";
                    sSQL += "Status = 'Offline', ";
                    sSQL += "Contact = '', ";
                    sSQL += "RegTime = NULL, ";
                    sSQL += "RegExpireSec = 0, ";
                    sSQL += "UAName = '', ";
                    sSQL += "NATType = 0 ";
                }

                sSQL = sSQL + "WHERE ExtenID = '" + EscapeSQLStr(pUserInfo.UserName) + "'";

                db_agent.AddSQL(sSQL);
            }
            return bdone;
        }
        /// <summary>
        /// Recreates status_exten with one row per extension. The VALUES list is positional, so
        /// each branch must append the eleven values in the column order named in the INSERT. The
        /// offline branch supplies the last six as literal defaults.
        /// </summary>
        static public void InitExtenStatusTable(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            string sSQL = "";

            db_set.ExcuteNonQuerySQL("DELETE FROM status_exten", env);

            for (int i = 0; i < pbx.sip_exten.Count; i++)
            {
                SIPPBXExten pUserInfo = pbx.sip_exten[i];
                string chanIdx = "-1";
                SIPPBXChan pUserChannel = pbx.getChanByExten(pUserInfo);
                if (pUserChannel != null)
                {
                    chanIdx = pUserChannel.index.ToString();
                }

                sSQL = "INSERT INTO status_exten(ExtenID, Name, IdleStartTime, ChanIndex, Agent, Status, Contact, RegTime, RegExpireSec, UAName, NATType) VALUES(";
                sSQL = sSQL + "'" + EscapeSQLStr(pUserInfo.UserName) + "', ";
                sSQL = sSQL + "'" + EscapeSQLStr(pUserInfo.RealName) + "', ";
                sSQL = sSQL + "'" + SIPPBXWinUtil.GetSQLDateTime(pUserInfo.IdleStartTime) + "', ";
                // Unlike the Save method, this writes the channel index found above for every
                // state, including NotInCall.
                sSQL = sSQL + chanIdx + ", ";
                if (pUserInfo.Agent != null)
                    sSQL = sSQL + "'" + EscapeSQLStr(pUserInfo.Agent.Code) + "', ";
                else
                    sSQL = sSQL + "'', ";
                
                // The state labels match those in SaveExtenStatusIntoDB, so a row reads the same
                // after Init as after the first Save.
                if (pUserInfo.IsRegistered())
                {
                    switch (pbx.sip_exten[i].InCalling)
                    {
                        case SIPPBXState.NotInCall:
                            sSQL += "'Up(Idle)', ";
                            break;

                        case SIPPBXState.OfferingCall:
                            sSQL += "'Up(Offered)', ";
                            break;

                        case SIPPBXState.Dialing:
                            sSQL += "'Up(Dialing)', ";
                            break;

                        case SIPPBXState.Ringing:
                            sSQL += "'Up(Ringing)', ";
                            break;

                        default:
                            sSQL += "'Up(In call)', ";
                            break;
                    }

                    // Contact follows the same rule as the Save method: the mapped contact
                    // address's host when the mapped address is set, otherwise the plain contact's
                    // host.
                    if (pUserInfo.MappedContactAddr.Length > 0)
                        sSQL = sSQL + "'" +
                        EscapeSQLStr(GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_HOST, pUserInfo.MappedContactAddr)) + "', ";
                    else                    
                        sSQL = sSQL + "'" +
                        EscapeSQLStr(GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_HOST, pUserInfo.ContactAddr)) + "', ";
                    
                    sSQL = sSQL + "'" + SIPPBXWinUtil.GetSQLDateTime(pUserInfo.RegisterTime) + "', ";
                    sSQL = sSQL + pUserInfo.RegisterExpire.ToString() + ", ";
                    sSQL = sSQL + "'" + EscapeSQLStr(pUserInfo.UAName) + "', ";
                    sSQL = sSQL + pUserInfo.NATType.ToString() + ")";
                }
                else
                {
                    sSQL += "'Offline', ";
                    sSQL += "'', ";
                    sSQL += "NULL, ";
                    sSQL += "0, ";
                    sSQL += "'', ";
                    sSQL += "0)";
                }

                db_set.ExcuteNonQuerySQL(sSQL, env);
            }
        }
        /// <summary>
        /// Recreates status_channel with one row per API channel, with ChanID equal to the loop
        /// position i. Each channel's API state comes from env.GetChannel using the index of the
        /// matching pbx.chan_list entry, so chan_list must hold at least GetChannelCount entries in
        /// the same order. The statement names seventeen columns, and each branch below closes it
        /// with exactly that many values, ending with 0 and '' for the two auto dialer columns.
        /// </summary>
        static public void InitChanStatusTable(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            string sSQL = "";

            db_set.ExcuteNonQuerySQL("DELETE FROM status_channel", env);

            for (int i = 0; i < env.GetChannelCount(); i++)
            {
                sSQL = "INSERT INTO status_channel(ChanID, CallStatus, Caller, Callee, CallStartTime, LinkedExten, DTMFBuf, Dialplan, OutboundCallTask, ACD_Name, ACD_In_Time, ACD_Out_Time, ACD_To_Exten, ACD_To_Agent, RecordFile, AutoDialerId, AutoDialerJobId) VALUES(";
                sSQL = sSQL + i.ToString() + ", ";
                // bIdle marks an idle channel, so its DTMF buffer, dial plan, task and queue
                // details are written as blanks.
                bool bIdle = false;

                // The API channel supplies call state, numbers and start time; the pbx.chan_list
                // entry supplies the PBX-side details written after them.
                GTAPIChan pChan = env.GetChannel(pbx.chan_list[i].index);

                /* call state */
                switch (pChan.ch_status)
                {
                    case GTAPI_CHANNEL_STATE.CH_S_IDLE:
                        sSQL += "'IDLE', ";
                        bIdle = true;
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_DIALING:
                        sSQL += "'DIALING', ";
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_OFFERING:
                        sSQL += "'OFFERED', ";
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_CONNECTED:
                        sSQL += "'CONNECTED', ";
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_DISCONNECTING:
                        sSQL += "'DISCONNECTING', ";
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE:
                        sSQL += "'HOLDING', ";
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL:
                        sSQL += "'BE HOLDED', ";
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_RESERVED:
                        sSQL += "'RESERVED', ";
                        break;
                }

                // Caller, callee and start time are filled only for the five live states. Idle,
                // disconnecting and reserved channels get two empty strings and a NULL time.
                if (pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_CONNECTED ||
                    pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_DIALING ||
                    pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_OFFERING ||
                    pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE ||
                    pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL)
                {
                    // The user part of each SIP address is stored, passed through
                    // RemoveOddCharForSQLStr rather than EscapeSQLStr.
                    sSQL = sSQL + "'" + SIPPBXWinUtil.RemoveOddCharForSQLStr(GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_USER, pChan.caller_num)) + "', ";
                    sSQL = sSQL + "'" + SIPPBXWinUtil.RemoveOddCharForSQLStr(GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_USER, pChan.callee_num)) + "', ";
                    sSQL = sSQL + "'" + SIPPBXWinUtil.GetSQLDateTime(pChan.call_start_time) + "', ";
                }
                else
                {
                    sSQL = sSQL + "'', ";
                    sSQL = sSQL + "'', ";
                    sSQL = sSQL + "NULL, ";
                }

                // LinkedExten is filled whenever an extension is linked, even on an idle channel.
                string userName = pbx.chan_list[i].link_exten != null ? pbx.chan_list[i].link_exten.UserName : "";
                sSQL = sSQL + "'" + EscapeSQLStr(userName) + "', ";

                if (bIdle)
                    sSQL = sSQL + "'', ";
                else
                    sSQL = sSQL + "'" + EscapeSQLStr(pbx.chan_list[i].DTMFBuf) + "', ";

                // Dial plan and outbound task names are written only for a non-idle channel that
                // has them; otherwise the columns are blank.
                if (pbx.chan_list[i].dp != null && !bIdle)
                    sSQL = sSQL + "'" + EscapeSQLStr(pbx.chan_list[i].dp.planName) + "', ";
                else
                    sSQL = sSQL + "'', ";

                if (pbx.chan_list[i].call_job != null && !bIdle)
                {
                    if (pbx.chan_list[i].call_job.Task != null)
                        sSQL = sSQL + "'" + EscapeSQLStr(pbx.chan_list[i].call_job.Task.task_name) + "', ";
                    else
                        sSQL = sSQL + "'', ";
                }
                else
                {
                    sSQL = sSQL + "'', ";
                }

                // Queue columns are filled only for a non-idle channel in an ACD queue. Here both
                // in and out times are written. SaveChanStatusIntoDB instead writes a NULL out
                // time while the two times are equal.
                if (pbx.chan_list[i].acd_queue != null && !bIdle)
                {
                    sSQL = sSQL + "'" + EscapeSQLStr(pbx.chan_list[i].acd_queue.hgName) + "', ";
                    sSQL = sSQL + "'" + SIPPBXWinUtil.GetSQLDateTime(pbx.chan_list[i].in_queue_time) + "', ";
                    sSQL = sSQL + "'" + SIPPBXWinUtil.GetSQLDateTime(pbx.chan_list[i].out_queue_time) + "', ";
                    // When the call was handed to an extension, recording follows that extension's
                    // agent if one is logged in, otherwise the extension's own RecordCall flag. A
                    // false flag stores an empty file name.
                    if (pbx.chan_list[i].acd_to_extn != null)
                    {
                        sSQL = sSQL + "'" + EscapeSQLStr(pbx.chan_list[i].acd_to_extn.UserName) + "', ";
                        if (pbx.chan_list[i].acd_to_extn.Agent != null)
                        {
                            sSQL = sSQL + "'" + EscapeSQLStr(pbx.chan_list[i].acd_to_extn.Agent.Code) + "', ";

                            if (pbx.chan_list[i].acd_to_extn.Agent.RecordCall)
                                sSQL = sSQL + "'" + EscapeSQLStr(pbx.chan_list[i].RecordFileName) + "', 0, '')";
                            else
                                sSQL = sSQL + "'', 0, '')";
                        }
                        else
                        {
                            sSQL = sSQL + "'', ";

                            // This branch closes the VALUES list after RecordFile with 0 and '' for
                            // the two auto dialer columns.
                            if (pbx.chan_list[i].acd_to_extn.RecordCall)
                                sSQL = sSQL + "'" + EscapeSQLStr(pbx.chan_list[i].RecordFileName) + "', 0, '')";
                            else
                                sSQL = sSQL + "'', 0, '')";
                        }
                    }
                    else
                    {
                        // With no target extension, the exten, agent and record file columns are
                        // blank.
                        sSQL = sSQL + "'', ";
                        sSQL = sSQL + "'', ";
                        sSQL = sSQL + "'', 0, '')";
                    }
                }
                else
                {
                    // Outside a queue, both queue times are NULL and the string columns are blank.
                    sSQL = sSQL + "'', ";
                    sSQL = sSQL + "NULL, ";
                    sSQL = sSQL + "NULL, ";
                    sSQL = sSQL + "'', ";
                    sSQL = sSQL + "'', ";
                    sSQL = sSQL + "'', 0, '')";
                }
                db_set.ExcuteNonQuerySQL(sSQL, env);
            }
        }
        /// <summary>
        /// Builds one UPDATE per API channel, keyed by ChanID equal to the loop position, with the
        /// same state labels and column rules as InitChanStatusTable plus CallID. It also counts in
        /// pbxChan.reserved_cnt how many consecutive calls have seen the channel reserved. Once
        /// that count passes 30 it frees the channel, so a channel stuck in RESERVED is released on
        /// the 31st consecutive observation. How long that takes depends on how often the caller
        /// runs this method.
        /// </summary>
        static public bool SaveChanStatusIntoDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            string sSQL = "";
            bool bdone = true;
            for (int i = 0; i < env.GetChannelCount(); i++)
            {
                bool bIdle = false;

                // CallStatus comes first, so each branch below appends its SET items with a
                // trailing comma until the auto dialer columns close the list.
                sSQL = "UPDATE status_channel SET CallStatus = ";

                // pChan is the API view used for state and numbers; pbxChan is the PBX entry whose
                // reserved counter this method keeps.
                GTAPIChan pChan = env.GetChannel(pbx.chan_list[i].index);
                SIPPBXChan pbxChan = pbx.chan_list[i];

                switch (pChan.ch_status)
                {
                    case GTAPI_CHANNEL_STATE.CH_S_IDLE:
                        sSQL += "'IDLE', ";
                        bIdle = true;
                        // Every state other than RESERVED resets the counter, so only an unbroken
                        // run of reserved observations can lead to a free.
                        pbxChan.reserved_cnt = 0;
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_DIALING:
                        sSQL += "'DIALING', ";
                        pbxChan.reserved_cnt = 0;
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_OFFERING:
                        sSQL += "'OFFERED', ";
                        pbxChan.reserved_cnt = 0;
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_CONNECTED:
                        sSQL += "'CONNECTED', ";
                        pbxChan.reserved_cnt = 0;
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_DISCONNECTING:
                        sSQL += "'DISCONNECTING', ";
                        pbxChan.reserved_cnt = 0;
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE:
                        sSQL += "'HOLDING', ";
                        pbxChan.reserved_cnt = 0;
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL:
                        sSQL += "'BE HOLDED', ";
                        pbxChan.reserved_cnt = 0;
                        break;
                    case GTAPI_CHANNEL_STATE.CH_S_RESERVED:
                        sSQL += "'RESERVED', ";
                        pbxChan.reserved_cnt++;
                        // At a count of 31 or more the channel is freed and an error trace logged.
                        // The CallStatus already appended for this pass stays 'RESERVED'.
                        if (pbxChan.reserved_cnt>30)
                        {
                            pChan.Free();
                            env.LOG_Trace(1, "ERROR: Chan " + i.ToString() + " has been reserved more than minute. Freeing...");
                        }
                        break;
                }

                // Caller, callee and start time follow the same five live states as in
                // InitChanStatusTable; the other states clear them.
                if (pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_CONNECTED ||
                    pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_DIALING ||
                    pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_OFFERING ||
                    pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_REMOTE ||
                    pChan.ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL)
                {
                    sSQL += "Caller = ";
                    sSQL = sSQL + "'" + SIPPBXWinUtil.RemoveOddCharForSQLStr(GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_USER, pChan.caller_num)) + "', ";

                    sSQL += "Callee = ";
                    sSQL = sSQL + "'" + SIPPBXWinUtil.RemoveOddCharForSQLStr(GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_USER, pChan.callee_num)) + "', ";

                    sSQL += "CallStartTime = ";
                    sSQL = sSQL + "'" + SIPPBXWinUtil.GetSQLDateTime(pChan.call_start_time) + "', ";
                }
                else
                {
                    sSQL += "Caller = '', ";
                    sSQL += "Callee = '', ";
                    sSQL += "CallStartTime = NULL, ";
                }

                string userName = pbx.chan_list[i].link_exten != null ? pbx.chan_list[i].link_exten.UserName : "";
                sSQL = sSQL + "LinkedExten = '" + EscapeSQLStr(userName) + "', ";

                if (bIdle)
                    sSQL = sSQL + "DTMFBuf = '" + EscapeSQLStr(pbx.chan_list[i].DTMFBuf) + "', ";
                else
                    sSQL += "DTMFBuf = '', ";

                if (pbx.chan_list[i].dp != null && !bIdle)
                    sSQL = sSQL + "Dialplan = '" + EscapeSQLStr(pbx.chan_list[i].dp.planName) + "', ";
                else
                    sSQL += "Dialplan = '', ";

                if (pbx.chan_list[i].call_job != null && !bIdle)
                {
                    if (pbx.chan_list[i].call_job.Task != null)
                        sSQL = sSQL + "OutboundCallTask = '" + EscapeSQLStr(pbx.chan_list[i].call_job.Task.task_name) + "', ";
                    else
                        sSQL += "OutboundCallTask = '', ";
                }
                else
                {
                    sSQL += "OutboundCallTask = '', ";
                }

                if (pbx.chan_list[i].acd_queue != null && !bIdle)
                {
                    sSQL = sSQL + "ACD_Name = '" + EscapeSQLStr(pbx.chan_list[i].acd_queue.hgName) + "', ";
                    sSQL = sSQL + "ACD_In_Time = '" + SIPPBXWinUtil.GetSQLDateTime(pbx.chan_list[i].in_queue_time) + "', ";
                    // While the channel is queued, ACD_Out_Time is NULL as long as out_queue_time
                    // still equals in_queue_time. Any other value is written as the exit time.
                    if (pbx.chan_list[i].out_queue_time != pbx.chan_list[i].in_queue_time)
                    {
                        sSQL = sSQL + "ACD_Out_Time = '" + SIPPBXWinUtil.GetSQLDateTime(pbx.chan_list[i].out_queue_time) + "', ";
                    }
                    else
                    {
                        sSQL += "ACD_Out_Time = NULL, ";
                    }
                    if (pbx.chan_list[i].acd_to_extn != null)
                    {
                        sSQL = sSQL + "ACD_To_Exten = '" + EscapeSQLStr(pbx.chan_list[i].acd_to_extn.UserName) + "', ";
                        if (pbx.chan_list[i].acd_to_extn.Agent != null)
                        {
                            sSQL = sSQL + "ACD_To_Agent = '" + EscapeSQLStr(pbx.chan_list[i].acd_to_extn.Agent.Code) + "', ";

                            if (pbx.chan_list[i].acd_to_extn.Agent.RecordCall)
                                sSQL = sSQL + "RecordFile = '" + EscapeSQLStr(pbx.chan_list[i].RecordFileName) + "', ";
                            else
                                sSQL += "RecordFile = '', ";
                        }
                        else
                        {
                            sSQL += "ACD_To_Agent = '', ";

                            if (pbx.chan_list[i].acd_to_extn.RecordCall)
                                sSQL = sSQL + "RecordFile = '" + EscapeSQLStr(pbx.chan_list[i].RecordFileName) + "', ";
                            else
                                sSQL += "RecordFile = '', ";
                        }
                    }
                    else
                    {
                        // With no target extension, the record file name is written regardless of
                        // any RecordCall flag, just as it is outside a queue.
                        sSQL += "ACD_To_Exten = '', ";
                        sSQL += "ACD_To_Agent = '', ";
                        sSQL = sSQL + "RecordFile = '" + EscapeSQLStr(pbx.chan_list[i].RecordFileName) + "', ";
                    }
                }
                else
                {
                    sSQL += "ACD_Name = '', ";
                    sSQL += "ACD_In_Time = NULL, ";
                    sSQL += "ACD_Out_Time = NULL, ";
                    sSQL += "ACD_To_Exten = '', ";
                    sSQL += "ACD_To_Agent = '', ";
                    sSQL = sSQL + "RecordFile = '" + EscapeSQLStr(pbx.chan_list[i].RecordFileName) + "', ";
                }

                // CallID is refreshed on every pass, including for idle channels.
                sSQL = sSQL + "CallID = '" + EscapeSQLStr(pbx.chan_list[i].unique_call_id) + "', ";

                // The auto dialer ID and job ID depend only on call_job, so they are written even
                // for an idle channel that still holds a job. OutboundCallTask, by contrast, is
                // blanked when idle.
                if (pbx.chan_list[i].call_job != null)
                {
                    sSQL = sSQL + "AutoDialerId = " + pbx.chan_list[i].call_job.ID.ToString() + ", ";
                    sSQL = sSQL + "AutoDialerJobId = '" + EscapeSQLStr(pbx.chan_list[i].call_job.JobID) + "' ";
                }
                else
                {
                    sSQL += "AutoDialerId = 0, ";
                    sSQL += "AutoDialerJobId = '' ";
                }

                // Rows are matched by loop position, the same ChanID that InitChanStatusTable
                // assigned.
                sSQL = sSQL + "WHERE ChanID = " + i.ToString();
                db_agent.AddSQL(sSQL);
            }
            return bdone;
        }
        /// <summary>
        /// Recreates status_acd with one row per hunt group. Each row holds the name, a type label,
        /// the configured agent list with each entry followed by a semicolon, the number of waiting
        /// calls as text, and an empty WaitTime. sAgents and iType are reused as scratch values for
        /// the later columns.
        /// </summary>
        static public void InitACDStatusTable(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            string sSQL = "";
            string sAgents = "";

            db_set.ExcuteNonQuerySQL("DELETE FROM status_acd", env);

            for (int i = 0; i < pbx.sip_huntgroups.Count; i++)
            {
                sSQL = "INSERT INTO status_acd(ACD_Name, ACD_Type, Agents, Calls, WaitTime) VALUES(";
                sSQL = sSQL + "'" + EscapeSQLStr(pbx.sip_huntgroups[i].hgName) + "', ";
                int iType = pbx.sip_huntgroups[i].hgType;
                // Hunt types other than the four listed store an empty type label.
                switch (iType)
                {
                    case (int)ACD_HUNT_TYPE.ACD_HG_HUNT_ALL:
                        sSQL += "'Linear', ";
                        break;
                    case (int)ACD_HUNT_TYPE.ACD_HG_CIRCULAR:
                        sSQL += "'Circle', ";
                        break;
                    case (int)ACD_HUNT_TYPE.ACD_HG_MOST_IDLE:
                        sSQL += "'Most Idle', ";
                        break;
                    case (int)ACD_HUNT_TYPE.ACD_HG_MOST_SKILL:
                        sSQL += "'Most Skill', ";
                        break;
                    default:
                        sSQL += "'', ";
                        break;
                }

                sAgents = "";
                for (int j = 0; j < pbx.sip_huntgroups[i].agents.Count; j++)
                {
                    sAgents = sAgents + pbx.sip_huntgroups[i].agents[j] + ";";
                }
                sSQL = sSQL + "'" + EscapeSQLStr(sAgents) + "', ";

                // Calls is stored as quoted text, for example '2' for two waiting calls.
                // SaveACDStatusIntoDB also writes text to this column, adding channel indexes.
                iType = pbx.sip_huntgroups[i].calls.Count;
                sAgents = iType.ToString();
                sSQL = sSQL + "'" + sAgents + "', ";

                sAgents = "";
                sSQL = sSQL + "'" + sAgents + "')";

                db_set.ExcuteNonQuerySQL(sSQL, env);
            }
        }
        /// <summary>
        /// Builds one UPDATE per hunt group, keyed by ACD_Name, rewriting the Calls, WaitTime and
        /// Agents text columns. Calls is the waiting count, followed when nonzero by the channel
        /// indexes in parentheses, so three calls on channels 4, 7 and 9 give 3(4,7,9). The result
        /// is true in every path.
        /// </summary>
        static public bool SaveACDStatusIntoDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            string sSQL = "";
            string sColValue = "";
            bool bdone = true;

            for (int i = 0; i < pbx.sip_huntgroups.Count; i++)
            {
                sSQL = "UPDATE status_acd SET Calls = '";
                SIPPBXACDHuntGroup h = pbx.sip_huntgroups[i];
                sColValue = h.calls.Count.ToString();
                if (h.calls.Count > 0)
                {
                    sColValue = sColValue + "(";
                    for (int j = 0; j < h.calls.Count; j++)
                    {
                        // A call with no operation or no channel leaves an empty slot between
                        // commas, as in 2(4,), so positions stay aligned with the WaitTime
                        // entries.
                        GTOpAsync asyn = h.calls[j].op;
                        if (asyn != null && asyn.getPBXChan() != null)
                            sColValue = sColValue + asyn.getPBXChan().index.ToString();

                        if (j != h.calls.Count - 1)
                        {
                            sColValue = sColValue + ",";
                        }
                    }
                    sColValue = sColValue + ")";
                }
                sSQL = sSQL + sColValue + "', WaitTime = '";

                sColValue = "";
                // WaitTime holds one entry per waiting call, in the same order: now minus the
                // queue entry time, formatted by FormatTimeSpan without a sign and comma
                // separated, for example 00.00:01:05,00.00:00:12. A call whose channel is missing
                // or not in a queue gets an empty entry.
                if (h.calls.Count > 0)
                {
                    for (int j = 0; j < h.calls.Count; j++)
                    {
                        GTOpAsync asyn = h.calls[j].op;
                        if (asyn != null && asyn.getPBXChan() != null && asyn.getPBXChan().acd_queue != null)
                        {
                            TimeSpan ts = DateTime.Now - asyn.getPBXChan().in_queue_time;
                            sColValue = sColValue + FormatTimeSpan(ts, false);
                        }
                        if (j != h.calls.Count - 1)
                        {
                            sColValue = sColValue + ",";
                        }
                    }
                }
                sSQL = sSQL + sColValue + "', Agents='";

                // The Agents list depends on agentType. For ACD_AGENT_ONCALL it lists every agent
                // whose LoggedInACD contains this group's name. For type 1 it lists the group's
                // configured codes that resolve to agents. For type 0 it treats the configured
                // entries as extension names and marks registered ones with (on). Other values
                // match no branch and leave the list empty.
                if (h.agentType == (int)ACD_AGENT_TYPE.ACD_AGENT_ONCALL)
                {
                    for (int j = 0; j < pbx.sip_agents.Count; j++)
                    {
                        if (pbx.sip_agents[j].LoggedInACD.Contains(h.hgName))
                        {
                            // An agent with an extension is written as code(extension); one
                            // without is written by code alone, so A01(101);A02 shows one seated
                            // agent and one not.
                            if (pbx.sip_agents[j].AtExten != null)
                                sSQL = sSQL + EscapeSQLStr(pbx.sip_agents[j].Code) + "(" + EscapeSQLStr(pbx.sip_agents[j].AtExten.UserName) + ");";
                            else
                                sSQL = sSQL + EscapeSQLStr(pbx.sip_agents[j].Code) + ";";
                        }
                    }
                }
                else if (h.agentType == 1)
                {
                    for (int j = 0; j < h.agents.Count; j++)
                    {
                        SIPPBXAgent agent = pbx.getAgentByCode(h.agents[j]);
                        if (agent != null)
                        {
                            if (agent.AtExten != null)
                                sSQL = sSQL + EscapeSQLStr(agent.Code) + "(" + EscapeSQLStr(agent.AtExten.UserName) + ");";
                            else
                                sSQL = sSQL + EscapeSQLStr(agent.Code) + ";";
                        }
                    }
                }
                else if (h.agentType == 0)
                {
                    for (int j = 0; j < h.agents.Count; j++)
                    {
                        // Entries that do not resolve to an extension are left out rather than
                        // written as plain text.
                        SIPPBXExten exten = pbx.getExtensionByName(h.agents[j]);
                        if (exten != null)
                        {
                            if (exten.IsRegistered())
                                sSQL = sSQL + EscapeSQLStr(exten.UserName) + "(on);";
                            else
                                sSQL = sSQL + EscapeSQLStr(exten.UserName) + ";";
                        }                    
                    }
                }
                // Each entry ends in a semicolon, so trailing ones are trimmed before the closing
                // quote. When no entries were added, the statement ends with Agents=' and there is
                // nothing to trim.
                sSQL = sSQL.TrimEnd(';');
                sSQL = sSQL + "' WHERE ACD_Name = '" + EscapeSQLStr(pbx.sip_huntgroups[i].hgName) + "'";

                db_agent.AddSQL(sSQL);
            }
            return bdone;
        }

        /// <summary>
        /// Reads every voice mail row for the extension, newest first by VMTime, and maps the eight
        /// selected columns by position onto SIPPBXExtenVoiceMail. CallID is not selected, so it
        /// stays unset on the returned items. Errors are logged and the rows read so far are
        /// returned, so an empty list can mean either no mail or a failed query. A NULL in any
        /// selected column makes its Get call throw and ends reading at that row.
        /// </summary>
        static public List<SIPPBXExtenVoiceMail> GetExtensionVoiceMailFromDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXExten extn, DBServerSetting db_set, SIPPBXLog log)
        {
            List<SIPPBXExtenVoiceMail> vmlist = new List<SIPPBXExtenVoiceMail>();
            // The user name goes through EscapeSQLStr because it is concatenated into the WHERE
            // clause.
            string sSQL = "SELECT Extension,ToEmail,Caller,Callee,VMTime,VMDuration,VMFile,VMStatus FROM voice_mailbox WHERE Extension ='" + EscapeSQLStr(extn.UserName) +
                                                "' ORDER BY VMTime DESC";
            try
            {
                if (db_set.dbType >= 0)
                {
                    SqlCommand myCmdSql = db_set.myConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = sSQL;

                    SqlDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        while (data_reader.Read())
                        {
                            SIPPBXExtenVoiceMail vm = new SIPPBXExtenVoiceMail();
                            vm.UserName = data_reader.GetString(0);
                            vm.ToEmail = data_reader.GetString(1);
                            vm.Caller = data_reader.GetString(2);
                            vm.Callee = data_reader.GetString(3);
                            vm.tBegin = data_reader.GetDateTime(4);
                            vm.nDurSec = data_reader.GetInt32(5);
                            vm.VMFile = data_reader.GetString(6);
                            vm.VMStatus = data_reader.GetInt32(7);

                            vmlist.Add(vm);
                        }
                    }
                    catch (Exception x)
                    {
                        if (log != null)
                            log.LogoutText(x.ToString());
                    }
                    finally { data_reader.Close(); }
                }
                else if (db_set.dbType == -1)
                {
                    SQLiteCommand myCmdSql = db_set.sqliteConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = sSQL;

                    SQLiteDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        while (data_reader.Read())
                        {
                            SIPPBXExtenVoiceMail vm = new SIPPBXExtenVoiceMail();
                            vm.UserName = data_reader.GetString(0);
                            vm.ToEmail = data_reader.GetString(1);
                            vm.Caller = data_reader.GetString(2);
                            vm.Callee = data_reader.GetString(3);
                            vm.tBegin = data_reader.GetDateTime(4);
                            vm.nDurSec = data_reader.GetInt32(5);
                            vm.VMFile = data_reader.GetString(6);
                            vm.VMStatus = data_reader.GetInt32(7);

                            vmlist.Add(vm);
                        }
                    }
                    catch (Exception x)
                    {
                        if (log != null)
                            log.LogoutText(x.ToString());
                    }
                    finally { data_reader.Close(); }
                }
            }
            catch (Exception x)
            {
                if (log != null)
                    log.LogoutText(x.ToString());
            }
            return vmlist;
        }

        /// <summary>
        /// Counts the extension's voice mails, with VMStatus 1 as new and any other status as old,
        /// then publishes the counts. For example, two unread and three read messages give new 2
        /// and old 3. The proxy is then told messages are waiting because new is above zero.
        /// </summary>
        static public void UpdateExtenVoiceMailFromDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXExten extn,DBServerSetting db_set, SIPPBXLog log)
        {
            List<SIPPBXExtenVoiceMail> vmList = GetExtensionVoiceMailFromDB(pbx, env, extn, db_set, log);

            int iNewCount = 0;
            int iOldCount = 0;

            int iTotCount = 0;

            for ( int i=0; i < vmList.Count; i++ )
            {
                iTotCount++;
                if (vmList[i].VMStatus == 1)
                    iNewCount++;
                else
                    iOldCount++;
            }

            // The mailbox URI is built from the PBX voice mail code and the host of the address
            // the extension registered to, giving sip:<code>@<host>.
            string svraddr = GTAPIEnv.GetSIPAddressInfo((int)GTAPI_SIP_ADDR_TAG.GTAPI_SIP_ADDR_TAG_HOST, extn.RegToID);
            string sVoiceMaiBox = "sip:" + pbx.vmb_code + "@" + svraddr;
            // The proxy is notified only for a registered extension; the counts and mailbox URI
            // are stored on the extension either way.
            if (extn.IsRegistered())
            {
                if (iNewCount > 0)
                    env.ProxySetUserMsg(0, extn.UserName, true, sVoiceMaiBox, iNewCount,iOldCount,0,0);
                else
                    env.ProxySetUserMsg(0, extn.UserName, false, sVoiceMaiBox, iNewCount, iOldCount, 0, 0);
            }

            extn.MsgNewCount = iNewCount;
            extn.MsgOldCount = iOldCount;

            extn.MsgAccount = sVoiceMaiBox;
        }

        /// <summary>
        /// Deletes voice mail rows by VMFile, so every row with that file name is removed. The
        /// result is true whatever the database reports.
        /// </summary>
        static public bool DeleteVoiceMailFromDB(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXExtenVoiceMail vm, SIPPBXLog log)
        {
            string sSQL = "";
            bool bdone = true;

            sSQL = "DELETE FROM voice_mailbox WHERE VMFile = '" + EscapeSQLStr(vm.VMFile) + "'";

            db_set.ExcuteNonQuerySQL(sSQL, env);

            return bdone;
        }
    
        /// <summary>
        /// Writes only VMStatus for the rows with this VMFile. UpdateExtenVoiceMailFromDB counts
        /// status 1 as new and any other value as old.
        /// </summary>
        static public bool UpdateVoiceMailIntoDB(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXExtenVoiceMail vm, SIPPBXLog log)
        {
            string sSQL = "";
            bool bdone = true;

            sSQL = "UPDATE voice_mailbox SET VMStatus = " + vm.VMStatus.ToString();
            sSQL = sSQL + " WHERE VMFile = '" + EscapeSQLStr(vm.VMFile) + "'";

            db_set.ExcuteNonQuerySQL(sSQL, env);

            return bdone;
        }

        /// <summary>
        /// Inserts one voice mail row, including CallID, which GetExtensionVoiceMailFromDB does not
        /// read back. VMDuration and VMStatus go in unquoted as numbers, and the time uses
        /// SIPPBXWinUtil.GetSQLDateTime like the other date columns. The result is true whatever
        /// the database reports.
        /// </summary>
        static public bool SaveVoiceMailIntoDB(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set, SIPPBXExtenVoiceMail vm, SIPPBXLog log)
        {
            string sSQL = "";
            bool bdone = true;

            sSQL =  "INSERT INTO voice_mailbox(Extension, ToEmail, Caller, Callee, VMTime, VMDuration, VMFile, VMStatus, CallID) VALUES('";
            sSQL = sSQL + EscapeSQLStr(vm.UserName) + "', '";
            sSQL = sSQL + EscapeSQLStr(vm.ToEmail) + "', '";
            sSQL = sSQL + EscapeSQLStr(vm.Caller) + "', '";
            sSQL = sSQL + EscapeSQLStr(vm.Callee) + "', '";
            sSQL = sSQL + SIPPBXWinUtil.GetSQLDateTime(vm.tBegin) + "', ";
            sSQL = sSQL + vm.nDurSec.ToString() + ", '";
            sSQL = sSQL + EscapeSQLStr(vm.VMFile) + "', ";
            sSQL = sSQL + vm.VMStatus.ToString() + ", '";
            sSQL = sSQL + EscapeSQLStr(vm.CallID) + "')";

            db_set.ExcuteNonQuerySQL(sSQL, env);

            return bdone;
        }

        /// <summary>
        /// Builds status updates for queues, channels, extensions, SIP accounts, agents, parking
        /// slots and conference rooms, in that order, stopping at the first one that returns false.
        /// Each of them returns true in every path, so all seven run. Plugin status has no Save
        /// step.
        /// </summary>
        static public bool SaveAllStatusIntoDB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXDBAgent db_agent)
        {
            if (SIPPBXDBUtil.SaveACDStatusIntoDB(pbx, env, db_agent) == false)
                return false;

            if (SIPPBXDBUtil.SaveChanStatusIntoDB(pbx, env, db_agent) == false)
                return false;

            if (SIPPBXDBUtil.SaveExtenStatusIntoDB(pbx, env, db_agent) == false)
                return false;

            if (SIPPBXDBUtil.SaveSIPAccountStatusIntoDB(pbx, env, db_agent) == false)
                return false;

            if (SIPPBXDBUtil.SaveAgentStatusIntoDB(pbx, env, db_agent) == false)
                return false;

            if (SIPPBXDBUtil.SaveParkingSlotStatusIntoDB(pbx, env, db_agent) == false)
                return false;

            if (SIPPBXDBUtil.SaveConferenceRoomStatusIntoDB(pbx, env, db_agent) == false)
                return false;

            return true;
        }
        /// <summary>
        /// Rebuilds all eight status tables in a fixed order. The Save steps only update existing
        /// rows, so any object added after this call has no row until this method runs again.
        /// </summary>
        static public void InitAllStatusTables(SIPPBX pbx, GTSIPPBXEnv env, DBServerSetting db_set)
        {
            SIPPBXDBUtil.InitACDStatusTable(pbx, env, db_set);
            SIPPBXDBUtil.InitChanStatusTable(pbx, env, db_set);
            SIPPBXDBUtil.InitExtenStatusTable(pbx, env, db_set);
            SIPPBXDBUtil.InitSIPAccountStatusTable(pbx, env, db_set);
            SIPPBXDBUtil.InitAgentStatusTable(pbx, env, db_set);
            SIPPBXDBUtil.InitParkingSlotStatusTable(pbx, env, db_set);
            SIPPBXDBUtil.InitConferenceRoomStatusTable(pbx, env, db_set);
            SIPPBXDBUtil.InitPluginStatusTable(pbx, env, db_set);
        }
        /// <summary>
        /// Deletes system log rows older than the given number of days before now. For example, 7
        /// removes everything logged over a week ago, and 0 removes everything up to this moment.
        /// It passes null for env and catches exceptions itself, logging them through log.DoLog.
        /// </summary>
        static public void ClearDBlog(int days, DBServerSetting db_set, SIPPBXLog log)
        {
            // The cutoff uses local time, the same clock SaveDBLog stamps rows with.
            DateTime oldtime = DateTime.Now.AddDays(-days);
            string sDelSql = "";

            sDelSql = sDelSql + "DELETE FROM log_sys WHERE LogTime < '" + SIPPBXWinUtil.GetSQLDateTime(oldtime) + "'";

            try
            {
                db_set.ExcuteNonQuerySQL(sDelSql, null);
            }
            catch (Exception x)
            {
                if (log != null)
                    log.DoLog(x.ToString());
            }
        }

        static public void SaveDBLog(string LogInfo, DBServerSetting db_set, SIPPBXLog log)
        {
            string sSQL = "";
            sSQL = "INSERT INTO log_sys VALUES('" + SIPPBXWinUtil.GetSQLDateTime(DateTime.Now) + "', @msg)";

            try
            {
                if (db_set.dbType>=0)
                {
                    // Both branches bind the same @msg name, which SqlClient and
                    // System.Data.SQLite each accept in command text.
                    SqlCommand cmd = new SqlCommand(sSQL, db_set.myConn);
                    cmd.CommandTimeout = 3;
                    cmd.Parameters.AddWithValue("@msg", LogInfo);
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        if (log != null)
                            log.DoLog("Save MS SQL Srv DB Log Failed for message[" + LogInfo + "]");
                    }
                }
                else if (db_set.dbType == -1)
                {
                    SQLiteCommand cmd = new SQLiteCommand(sSQL, db_set.sqliteConn);
                    cmd.CommandTimeout = 3;
                    cmd.Parameters.AddWithValue("@msg", LogInfo);
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        if (log != null)
                            log.DoLog("Save SQLite DB Log Failed for message[" + LogInfo + "]");
                    }
                }
            }
            catch (Exception x)
            {
                if (log != null)
                    log.DoLog(x.ToString());
            }
        }

        /// <summary>
        /// Appends lines formatted as [time] message to logStrList for rows at or after TimeSince
        /// and, when LogID is zero or above, with an ID greater than LogID. It returns the ID of
        /// the last row read, or -1 when none were read. Passing -1 back would drop the ID filter
        /// and read again from TimeSince.
        /// </summary>
        static public long LoadDBLog(List<string> logStrList, long LogID, DateTime TimeSince, DBServerSetting db_set, SIPPBXLog log)
        {
            long retLogID = -1;
            try
            {
                if (db_set.dbType >= 0)
                {
                    SqlCommand myCmdSql = db_set.myConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    // On SQL Server all columns are selected and read by position: ID first, time
                    // second, text third.
                    myCmdSql.CommandText = "SELECT * FROM log_sys";
                    myCmdSql.CommandText = myCmdSql.CommandText + " WHERE LogTime >= '" + SIPPBXWinUtil.GetSQLDateTime(TimeSince) + "'";
                    if (LogID >= 0)
                        myCmdSql.CommandText = myCmdSql.CommandText + " AND ID > " + LogID.ToString();
                    SqlDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        while (data_reader.Read())
                        {
                            logStrList.Add("[" + SIPPBXWinUtil.GetSQLiteDateTime(data_reader.GetDateTime(1)) + "] " + data_reader.GetString(2));
                            retLogID = data_reader.GetInt64(0);
                        }
                    }
                    catch (Exception x)
                    {
                        if (log != null)
                            log.DoLog(x.ToString());
                    }
                    finally { data_reader.Close(); }
                }
                else if (db_set.dbType == -1)
                {
                    SQLiteCommand myCmdSql = db_set.sqliteConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    // The SQLite branch names ROWID, LogTime and LogInfo so they land at the same
                    // positions as the SQL Server columns.
                    myCmdSql.CommandText = "SELECT ROWID, LogTime, LogInfo FROM log_sys";
                    myCmdSql.CommandText = myCmdSql.CommandText + " WHERE LogTime >= '" + SIPPBXWinUtil.GetSQLDateTime(TimeSince) + "'";
                    if (LogID >= 0)
                        myCmdSql.CommandText = myCmdSql.CommandText + " AND ROWID > " + LogID.ToString();
                    SQLiteDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        while (data_reader.Read())
                        {
                            logStrList.Add("[" + SIPPBXWinUtil.GetSQLiteDateTime(data_reader.GetDateTime(1)) + "] " + data_reader.GetString(2));
                            // retLogID is overwritten on each row, so it ends as the ID of the
                            // last row the reader returned.
                            retLogID = data_reader.GetInt64(0);
                        }
                    }
                    catch (Exception x)
                    {
                        if (log != null)
                            log.DoLog(x.ToString());
                    }
                    finally { data_reader.Close(); }
                }
            }
            catch(Exception x)
            {
                if (log != null)
                    log.DoLog(x.ToString());
            }
            return retLogID;
        }

        /// <summary>
        /// Returns one more than the largest ID in either auto_dialer_jobs or auto_dialer_done, so
        /// new IDs do not repeat one in either table. For example, maxima of 40 and 55 give 56. An
        /// empty table yields a NULL MAX, whose GetInt64 throws; the exception is swallowed and
        /// that table counts as 0, so two empty tables give 1.
        /// </summary>
        static public long GetAutoDialerJobsStartID(DBServerSetting db_set)
        {
            long jobRecordNum = 0;

            try
            {
                if (db_set.dbType >= 0)
                {
                    SqlCommand myCmdSql = db_set.myConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = "SELECT MAX(ID) FROM auto_dialer_jobs";
                    SqlDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        // MAX always returns one row, so Read succeeds on a working query and only
                        // a NULL value leads to the swallowed exception.
                        if (data_reader.Read())
                        {
                            jobRecordNum = data_reader.GetInt64(0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally { data_reader.Close(); }
                }
                else if (db_set.dbType == -1)
                {
                    SQLiteCommand myCmdSql = db_set.sqliteConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = "SELECT MAX(ID) FROM auto_dialer_jobs";
                    SQLiteDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        if (data_reader.Read())
                        {
                            jobRecordNum = data_reader.GetInt64(0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally { data_reader.Close(); }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (db_set.dbType >= 0)
                {
                    SqlCommand myCmdSql = db_set.myConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = "SELECT MAX(ID) FROM auto_dialer_done";
                    SqlDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        if (data_reader.Read())
                        {
                            // The done table's maximum replaces the running value only when it is
                            // larger.
                            if (jobRecordNum<data_reader.GetInt64(0))
                                jobRecordNum = data_reader.GetInt64(0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally { data_reader.Close(); }
                }
                else if (db_set.dbType == -1)
                {
                    SQLiteCommand myCmdSql = db_set.sqliteConn.CreateCommand();
                    myCmdSql.CommandTimeout = 3;
                    myCmdSql.CommandText = "SELECT MAX(ID) FROM auto_dialer_done";
                    SQLiteDataReader data_reader = myCmdSql.ExecuteReader();
                    try
                    {
                        if (data_reader.Read())
                        {
                            if (jobRecordNum < data_reader.GetInt64(0))
                                jobRecordNum = data_reader.GetInt64(0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally { data_reader.Close(); }
                }
            }
            catch (Exception)
            {

            }

            return jobRecordNum + 1;
        }

        /// <summary>
        /// Inserts ct copies of the same call job with consecutive IDs starting at
        /// GetAutoDialerJobsStartID, all scheduled at dt. It returns -1 without inserting when ct
        /// or nTypeCode is zero or sCallee is empty, and 0 otherwise, including when a row fails. A
        /// non-empty jobId is shared by every copy; an empty one gives each copy its own
        /// 12-character random string. jobId must not be null because its Length is read.
        /// </summary>
        static public int AddAutoDialerJob(DBServerSetting db_set, string sCaller, string sCallee, short nTypeCode, DateTime dt, int ct, string jobId)
        {
            // The start ID is read before the argument checks, so the two MAX queries run even
            // when the method then returns -1.
            long nextId = GetAutoDialerJobsStartID(db_set);
            string sDateTime = SIPPBXWinUtil.GetSQLDateTime(dt);

            if (ct == 0 || nTypeCode==0 || sCallee.Length==0)
                return -1;

            for(int i = 0; i < ct; i++)
            {
                try
                {
                    // Values are positional: ID, type code, caller, callee, time and job ID,
                    // matching the layout auto_dialer_jobs must have.
                    string csql = "INSERT INTO auto_dialer_jobs VALUES(" + nextId.ToString() + ", " + nTypeCode.ToString() + ", '";
                    csql = csql + EscapeSQLStr(sCaller) + "', '" + EscapeSQLStr(sCallee) + "', '";
                    if (jobId.Length > 0)
                        csql = csql + sDateTime + "', '" + EscapeSQLStr(jobId) + "')";
                    else
                        csql = csql + sDateTime + "', '" + SIPPBXWinUtil.RandomString(12, false) + "')";
                    // A result other than one affected row stops the loop, so later copies are not
                    // attempted. An exception skips only the current copy, and the ID still
                    // advances.
                    if (db_set.ExcuteNonQuerySQL(csql, null) != 1)
                        break;
                }
                catch(Exception)
                {

                }

                nextId = nextId + 1;
            }
            return 0;
        }
    }
}
