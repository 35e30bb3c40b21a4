using System;
using System.ServiceProcess;

namespace SIPPBXv3
{
    /// <summary>
    /// The Windows service "SIP PBX v3" that runs the exchange; mono-service runs it on Linux.
    /// </summary>
    public class SIPPBXService : ServiceBase
    {
        private SIPPBXMain pbxMain;

        public SIPPBXService()
        {
            ServiceName = "SIP PBX v3";
        }

        protected override void OnStart(string[] args)
        {
            pbxMain = new SIPPBXMain();
            if (!pbxMain.StartPBX())
            {
                pbxMain = null;
                throw new InvalidOperationException("The PBX did not start, see log\\sippbxv3.log.");
            }
        }

        protected override void OnStop()
        {
            if (pbxMain != null)
                pbxMain.StopPBX();
            pbxMain = null;
        }

        public static void Main()
        {
            ServiceBase.Run(new SIPPBXService());
        }
    }
}
