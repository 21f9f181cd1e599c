// Stand-in for the Windows host: replaces the service control manager (System.ServiceProcess,
// from the System.ServiceProcess.ServiceController package) on platforms other than Windows. A
// service is installed when the registry stand-in has its key under
// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services; an installed service starts out running,
// and once asked to stop it stays stop-pending for the key's StopMilliseconds dword (default 0).
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        // When each service asked to stop in this process is, or was, stopped.
        private static readonly Dictionary<string, DateTime> StoppedAt = new();
        private readonly string _serviceName;

        public ServiceController(string name) { _serviceName = name; }

        private RegistryKey OpenKey() => Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + _serviceName);

        public ServiceControllerStatus Status
        {
            get
            {
                using var key = OpenKey();
                if (key == null) throw new InvalidOperationException($"Service {_serviceName} is not installed on this machine.");
                lock (StoppedAt)
                {
                    if (!StoppedAt.TryGetValue(_serviceName, out var stoppedAt)) return ServiceControllerStatus.Running;
                    return DateTime.UtcNow < stoppedAt ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Stop()
        {
            using var key = OpenKey();
            lock (StoppedAt) StoppedAt[_serviceName] = DateTime.UtcNow.AddMilliseconds((int)(key?.GetValue("StopMilliseconds") ?? 0));
        }

        public void Start()
        {
            var status = Status;
            if (status != ServiceControllerStatus.Stopped) throw new InvalidOperationException($"Cannot start service {_serviceName}: it is {status}.");
            lock (StoppedAt) StoppedAt.Remove(_serviceName);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }
    }
}
