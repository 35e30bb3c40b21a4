// PLACEHOLDER (skeleton): shells of SIPPBXLog, SIPPBXMain, SIPPBXManager.
using System;
namespace SIPPBXv3
{
    public class SIPPBXLog
    {
        public virtual void LogoutText(string s) { }
        public virtual void DoLog(string s) { }
    }
    public class SIPPBXMain
    {
        public DBServerSetting dbPBXSet;
        public SIPPBXLog GetPBXLog() { return null; }
        public void LogoutText(string s) { }
        public void DoLog(string s) { }
        public static void LogMessageToFile(string s) { }
        public void StartPBX() { }
        public void StopPBX() { }
    }
    public class SIPPBXManager
    {
        public SIPPBX pbx; public GTSIPPBXEnv env;
        public void Start(int port, string addr, int maxClients) { }
        public void Stop() { }
        public void SendEvent(string name, string data) { }
        public void SendConferenceStatus(SIPConferRoom room, IntPtr conf) { }
        public void SendConferenceStatus(IntPtr conf) { }
    }
}
