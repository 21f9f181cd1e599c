// Stand-in for the Windows host: replaces the service control manager (System.ServiceProcess,
// from the System.ServiceProcess.ServiceController package) on platforms other than Windows. A
// service is installed when the registry stand-in has its key under
// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services; an installed service starts out running.
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string _serviceName;
        private ServiceControllerStatus _status = ServiceControllerStatus.Running;

        public ServiceController(string name) { _serviceName = name; }

        public ServiceControllerStatus Status
        {
            get
            {
                using var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + _serviceName);
                if (key == null) throw new InvalidOperationException($"Service {_serviceName} is not installed on this machine.");
                return _status;
            }
        }

        public void Stop() { _status = ServiceControllerStatus.Stopped; }

        public void Start() { _status = ServiceControllerStatus.Running; }

        public void Dispose() { }
    }
}
