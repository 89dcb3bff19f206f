// Stand-in for the Windows service control manager's client (System.ServiceProcess). It controls the
// one in-process service stand-in, TorritixClientManagementService.
using Service = Torritix.Asimov.ServiceShell.TorritixClientManagementService;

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
        Paused = 7
    }

    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        private readonly string _ServiceName;

        public ServiceController(string serviceName)
        {
            _ServiceName = serviceName;
        }

        public ServiceControllerStatus Status
        {
            // Reads the one in-process service live, whatever the name; the real class serves the
            // named service and caches Status until Refresh.
            get { return Service.Status; }
        }

        public void Start()
        {
            Service.Start();
        }

        public void Stop()
        {
            Service.Stop();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (!Service.WaitForStatus(desiredStatus, timeout))
            {
                throw new TimeoutException($"Time out has expired and the operation has not been completed. Service {_ServiceName} did not reach {desiredStatus}.");
            }
        }

        public void Dispose()
        {
        }
    }
}
