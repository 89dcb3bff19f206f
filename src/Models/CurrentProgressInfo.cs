using Torritix.Asimov.ServiceShell.Core;

namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class CurrentProgressInfo
    {
        public bool IsSuccess { get; set; }
        public ServiceStateMonitor.ServiceStates ServiceState { get; set; }
        /// <summary>
        /// The running operation's progress; set only when the service is not available.
        /// </summary>
        public OperationProgressChangedEventArgs OperationProgressInfo { get; set; }
        public ErrorInfo ErrorDetails { get; set; }
    }
}
