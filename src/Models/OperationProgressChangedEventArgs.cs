using System;

namespace Torritix.DCF.UA.Bradbury.API.Models
{
    /// <summary>
    /// One progress, error or final notification of an operation.
    /// </summary>
    public class OperationProgressChangedEventArgs : EventArgs
    {
        public string ClientRequestID { get; set; }
        public string Stage { get; set; }
        public OperationInfo OperationInfo { get; set; }
        public DriverInstallationInfo DriverInstallationInfo { get; set; }
        public ErrorInfo ErrorInfo { get; set; }
        public bool IsCancellationRequested { get; set; }
        public bool IsCancelled { get; set; }
        /// <summary>
        /// Set on the one last event of an operation, which carries its result or its ErrorInfo.
        /// </summary>
        public bool IsFinalResponse { get; set; }
        public int StageCompletion { get; set; }
        public int ProgressCompletion { get; set; }
        public ExtendedApplicableUpdatesData ExtendedApplicableUpdatesData { get; set; }
        public ExtendedUpdatesApplyResult ExtendedUpdatesApplyResult { get; set; }
        public UpdatesDownloadResult UpdatesDownloadResult { get; set; }
    }
}
