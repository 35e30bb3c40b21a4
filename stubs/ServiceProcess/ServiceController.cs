// PLACEHOLDER (skeleton): surface of the ServiceController stand-in.
using System;
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }
    public class ServiceController : IDisposable
    {
        public ServiceController(string name) { }
        public ServiceControllerStatus Status => throw new NotImplementedException();
        public void Start() { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
