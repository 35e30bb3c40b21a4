/*
 * Runs database work for the PBX on its own thread. Other threads queue SQL statements with
 * AddSQL, and the thread started by Start drains that queue and runs each statement. About every
 * two seconds it also polls the opt_cmd table for pending commands. Each command read is deleted
 * from the table, and it is queued on srv_opt_cmd only when that delete removes exactly one row;
 * GetSrvOptCmd hands the queued commands out. Both queues are shared across threads and locked
 * through Monitor on the queue object itself, and any database failure disconnects so the next
 * call reconnects first.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Net.Sockets;
using System.Data;
using System.Data.SqlClient;

using System.Data.SQLite;
namespace SIPPBXv3
{
    public class SIPPBXDBAgent
    {
        public Thread dbAgentThread;
        public bool isExiting;
        public DBServerSetting db_set;
        /// <summary>
        /// Written by callers through AddSQL and emptied only by the Run thread.
        /// </summary>
        public Queue<string> sql_query;
        /// <summary>
        /// Filled by GetSrvOptCmdFromDB and emptied by GetSrvOptCmd.
        /// </summary>
        public Queue<PBXOptCmd> srv_opt_cmd;

        public SIPPBX pbx;
        public GTSIPPBXEnv env;

        public SIPPBXDBAgent()
        {
            isExiting = false;
            db_set = new DBServerSetting();
            // Run is static, so Start passes this agent as the thread argument.
            dbAgentThread = new Thread(SIPPBXDBAgent.Run);
            sql_query = new Queue<string>();
            srv_opt_cmd = new Queue<PBXOptCmd>();
            pbx = null;
            env = null;
        }
        ~SIPPBXDBAgent()
        {

        }

        public void Start()
        {
            dbAgentThread.Start(this);
        }
        public void Stop()
        {
            isExiting = true;
            // Blocks until the loop sees isExiting, which can take a sleep, a lock wait and any
            // SQL already running.
            dbAgentThread.Join();
        }

        public PBXOptCmd GetSrvOptCmd()
        {
            PBXOptCmd cmd = null;
            // Null comes back both when the lock is not taken within 100 ms and when the queue is
            // empty, because Dequeue on an empty queue throws and the catch turns that into null.
            if (Monitor.TryEnter(srv_opt_cmd, 100))
            {
                try
                {
                    cmd = srv_opt_cmd.Dequeue();
                }
                catch (Exception)
                {
                    cmd = null;
                }
                finally
                {
                    Monitor.Exit(srv_opt_cmd);
                }
            }
            return cmd;
        }

        public bool AddSQL(string sql) {
            bool ret = false;
            // False means the lock was busy for 100 ms and the statement was not queued, so the
            // caller must retry or the statement is lost.
            if (Monitor.TryEnter(sql_query, 100))
            {
                try
                {
                    sql_query.Enqueue(sql);
                    ret = true;
                }
                catch (Exception)
                {
                    ret = false;
                }
                finally
                {
                    Monitor.Exit(sql_query);
                }
            }
            return ret;
        }
        static void Run(object obj)
        {
            SIPPBXDBAgent agent = (SIPPBXDBAgent)obj;
            // Statements are moved to this local queue so they run without holding the lock, and
            // AddSQL callers are not blocked by slow SQL.
            Queue<string> pending = new Queue<string>();
            DateTime lastOptCmdtime = DateTime.Now;
            while (!agent.isExiting)
            {
                pending.Clear();
                // If the lock is not free within 500 ms, this pass runs no SQL and the statements
                // wait for a later pass.
                if (Monitor.TryEnter(agent.sql_query, 500))
                {
                    try
                    {
                        while (agent.sql_query.Count > 0)
                        {
                            pending.Enqueue(agent.sql_query.Dequeue());
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        Monitor.Exit(agent.sql_query);
                    }    
                }
                if (pending.Count > 0)
                {
                    while (pending.Count > 0)
                    {
                        string sql = pending.Dequeue();
                        // A failed statement is logged and dropped, not put back on the queue.
                        if(!agent.RunSQLNonQuery(sql)) {
                                agent.env.LOG_Trace(1, "SIPPBXDBAgent::Run Failed to run SQL: " + sql);
                        }
                    }
                }

                DateTime now = DateTime.Now;
                TimeSpan ts = now - lastOptCmdtime;
                // Each pass sleeps 100 ms plus its work time, so the table is polled on roughly
                // every twentieth pass or less often.
                if (ts.TotalSeconds >= 2.0)
                {
                    lastOptCmdtime = now;
                    agent.GetSrvOptCmdFromDB();
                }

                Thread.Sleep(100);
            }
        }
        
        public bool GetSrvOptCmdFromDB()
        {
            if (!db_set.IsDBConnected())
            {
                if (!db_set.ConnectDB())
                {
                    return false;
                }
            }
            bool ret = true;
            String msg = "";
            try
            {
                String sql;
                // A dbType of 0 or more uses TOP syntax, and -1 uses the SQLite ROWID with LIMIT.
                // Any other value returns false without disconnecting. In both queries column 0 is
                // the row id and columns 2 and 3 are the name and arguments.
                if (db_set.dbType >= 0) {
                    sql = "SELECT TOP 100 * FROM opt_cmd WHERE CmdType = 0";
                } else if (db_set.dbType == -1) {
                    sql = "SELECT ROWID, CmdType, CmdName, CmdArgs FROM opt_cmd WHERE CmdType = 0 LIMIT 100";
                } else
                {
                    return false;
                }
                Queue readCmds = new Queue();
                DbDataReader rdr = db_set.ExcuteQuerySQL(sql, env);
                try
                {
                    while (rdr.Read())
                    {
                        PBXOptCmd t = new PBXOptCmd();
                        t.ID = rdr.GetInt64(0);
                        t.CmdName = rdr.GetString(2);
                        t.CmdArgs = rdr.GetString(3);
                        readCmds.Enqueue(t);
                    }
                }
                catch (Exception e)
                {
                    env.LOG_Trace(1, e.ToString());
                    env.LogoutText(e.ToString());
                    ret = false;
                }
                // All rows are buffered first, so the reader is closed before any DELETE runs.
                rdr.Close();
                while (readCmds.Count > 0) { 
                    PBXOptCmd t = (PBXOptCmd)readCmds.Dequeue();
                    if (db_set.dbType >= 0)
                    {
                        sql = "DELETE FROM opt_cmd where ID = " + t.ID.ToString();
                    }
                    else if (db_set.dbType == -1) {
                        sql = "DELETE FROM opt_cmd where ROWID = " + t.ID.ToString();
                    }
                    try
                    {
                        // The affected-row count of 1 acts as a claim: the command is delivered
                        // only when this delete removed the row, and 0 means the row was already
                        // gone.
                        if(db_set.ExcuteNonQuerySQL(sql, env) == 1) {
                            // lock uses the same Monitor as GetSrvOptCmd, so the hand-off is
                            // synchronized.
                            lock (srv_opt_cmd)
                            {
                                srv_opt_cmd.Enqueue(t);
                            }
                            msg = "Successfully get command(" + t.ID.ToString() + " " + t.CmdName + " " + t.CmdArgs + ") from opt_cmd table.";
                            env.LOG_Trace(4, msg);
                            env.LogoutText(msg);
                        }
                        else {
                            msg = "***Couldn't get command(" + t.ID.ToString() + " " + t.CmdName + " " + t.CmdArgs + ") from opt_cmd table.";
                            env.LOG_Trace(1, msg);
                            env.LogoutText(msg);
                            ret = false;
                        }
                    }
                    catch (Exception e)
                    {
                        env.LOG_Trace(1, e.ToString());
                        env.LogoutText(e.ToString());
                        ret = false;
                    }
                } // while (readCmds.Count > 0)
            }
            catch (Exception e)
            {
                env.LOG_Trace(1, e.ToString());
                env.LogoutText(e.ToString());
                ret = false;
            }
            if (!ret)
            {
                // Dropping the connection makes the next IsDBConnected check reconnect.
                db_set.DisconnectDB();
            }
            return ret;
        }

        public bool RunSQLNonQuery(string sql)
        {
            if (!db_set.IsDBConnected())
            {
                if (!db_set.ConnectDB())
                {
                    return false;
                }
            }
            try
            {
                // The affected-row count is ignored, so a statement that changes no rows still
                // counts as success.
                db_set.ExcuteNonQuerySQL(sql, null);
            }
            catch (Exception e)
            {
                env.LogoutText(e.Message);
                env.LOG_Trace(1, e.Message);
                db_set.DisconnectDB();
                return false;
            }
            return true;
        }


    }
}
