// Stand-in for System.ServiceProcess.ServiceController, whose Mono version throws
// NotImplementedException on Linux. Here the service is the program SIPPBXService.exe in this
// assembly's folder, run by mono-service (a copy of Mono's mono-service.exe in the same folder, so
// that the program's startup path is that folder). Its state is read from mono-service's lock file,
// /tmp/SIPPBXService.exe.lock, which holds the process id while it runs.
using System;
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class ServiceController : IDisposable
    {
        private const string ServiceProgram = "SIPPBXService.exe";
        private static readonly string LockFile = Path.Combine(Path.GetTempPath(), ServiceProgram + ".lock");
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get { return ProcessId() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        // The id in the lock file, when that process is alive; else 0.
        private static int ProcessId()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                return Directory.Exists("/proc/" + pid) ? pid : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException("Service " + serviceName + " is running already.");
            string dir = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(dir, "mono-service.exe") + "\" -l:\"" + LockFile + "\" -d:\"" + dir + "\" -n:\"" + serviceName + "\" \"" + Path.Combine(dir, ServiceProgram) + "\"");
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(psi);
        }

        public void Stop()
        {
            int pid = ProcessId();
            if (pid == 0)
                throw new InvalidOperationException("Service " + serviceName + " is not running.");
            Process.Start("kill", pid.ToString()).WaitForExit();
        }

        public void Dispose()
        {
        }
    }
}
