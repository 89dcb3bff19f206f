/*
 * Shared user-facing status and error messages, two timeouts in seconds (ServiceTriggerTimeout and
 * SSMAvailableTimeout, both converted with TimeSpan.FromSeconds in ServiceManager), and
 * operation-name strings. The messages cover cancellation, failure, busy or unavailable service,
 * bad input, pending reboot and blocked or disabled states.
 */
namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy
{
    public static class Constants
    {
        public const string CancelMessage = "The request was cancelled.";
        public const string FailureMessage = "The request failed to complete.";
        public const string ServiceUnavailableMessage = "Service currently not available.";
        public const string ServiceBusyMessage = "Service currently busy.";
        public const string InvalidInputMessage = "Incorrect input for app info or client request ID.";
        public const string NoUpdatesMessage = "There are no updates to be processed.";
        public const string RebootPendingMessage = "A reboot is pending to apply the previous update.";
        public const string ServiceStartFailedMessage = "Attempt to start service failed.";
        public const string ServiceBlockedMessage = "Service is blocked for OOBE or Starting or Stopping or ShuttingDown.";
        public const string SelfUpdateMessage = "Service is blocked for applying self update.";
        public const string ChainedUpdateMessage = "Service is blocked for applying chained update.";
        public const string ServiceDisabledMessage = "Service is disabled";
        /// <summary>
        /// The 30-second limit for bringing the service to Running; SSMAvailableTimeout is the
        /// 5-second wait for the state monitor's availability event.
        /// </summary>
        public const int ServiceTriggerTimeout = 30;
        public const int SSMAvailableTimeout = 5;

        /// <summary>
        /// Each operation-name constant holds its own identifier as its value, and most operations
        /// also have a matching Precheck name.
        /// </summary>
        public const string GetApplicableUpdatesDataAsync = "GetApplicableUpdatesDataAsync";
        public const string GetApplicableUpdatesDataAsyncPrecheck = "GetApplicableUpdatesDataAsyncPrecheck";
        public const string ApplyUpdatesAsync = "ApplyUpdatesAsync";
        public const string ApplyUpdatesAsyncPrecheck = "ApplyUpdatesAsyncPrecheck";
        public const string DownloadUpdatesAsync = "DownloadUpdatesAsync";
        public const string DownloadUpdatesAsyncPrecheck = "DownloadUpdatesAsyncPrecheck";
        public const string CheckServiceStateAsync = "CheckServiceStateAsync";
    }
}
