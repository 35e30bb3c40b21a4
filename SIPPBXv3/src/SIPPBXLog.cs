using System;

namespace SIPPBXv3
{
    /// <summary>
    /// The log the engine writes to: LogoutText goes to the log file and, when a database is set,
    /// to log_sys, which the window shows; DoLog goes to the file only (used when the database
    /// write itself failed). The window's SIPPBXGUILog shows the lines in its log box instead.
    /// </summary>
    public class SIPPBXLog
    {
        public DBServerSetting db_set = null;

        public virtual void LogoutText(string s)
        {
            DoLog(s);
            if (db_set != null && db_set.IsDBConnected())
            {
                lock (db_set)
                {
                    SIPPBXDBUtil.SaveDBLog(s, db_set, this);
                }
            }
        }

        public virtual void DoLog(string s)
        {
            SIPPBXMain.LogMessageToFile(s);
        }
    }
}
