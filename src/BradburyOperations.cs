/*
 * Runs update scans, downloads and applies for a calling application through a per-call update
 * client, and reports them to subscribers through one static progress event. Each operation has a
 * precheck that validates the input. The precheck also rejects the call while the shared service
 * state monitor reports a pending reboot, a self update, a chained update, a blocked state or a
 * busy state. An operation converts the API models to update-layer types and runs the client call
 * on a pool thread. It then converts the result back and keeps it in static properties shared by
 * every caller. Monitor progress ticks are copied into one args object per call and raised under a
 * lock, and each operation's finally block raises that object once more as the final response,
 * carrying either the result or an ErrorInfo. A stopping or stopped service cancels the operation
 * in flight through the static token source.
 */
using Torritix.Asimov.Configuration;
using Torritix.Asimov.Configuration.Provider;
using Torritix.Asimov.Configuration.Storage;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.Logger;
using Torritix.Asimov.ServiceShell.Core;
using Torritix.Asimov.Update;
using Torritix.Asimov.UpdateClient;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Update = Torritix.Asimov.Update;
using UpdateClient = Torritix.Asimov.UpdateClient;
using CurrentProgressInfo = Torritix.DCF.UA.Bradbury.API.Models.CurrentProgressInfo;
using TorritixUpdatePackageInfo = Torritix.DCF.UA.Bradbury.API.Models.TorritixUpdatePackageInfo;
using DriverInstallationInfo = Torritix.DCF.UA.Bradbury.API.Models.DriverInstallationInfo;
using ErrorInfo = Torritix.DCF.UA.Bradbury.API.Models.ErrorInfo;
using ExtendedApplicableUpdatesData = Torritix.DCF.UA.Bradbury.API.Models.ExtendedApplicableUpdatesData;
using ExtendedUpdatesApplyResult = Torritix.DCF.UA.Bradbury.API.Models.ExtendedUpdatesApplyResult;
using ExtensibleUpdateComponentApplyResult = Torritix.DCF.UA.Bradbury.API.Models.ExtensibleUpdateComponentApplyResult;
using OperationInfo = Torritix.DCF.UA.Bradbury.API.Models.OperationInfo;
using OperationProgressChangedEventArgs = Torritix.DCF.UA.Bradbury.API.Models.OperationProgressChangedEventArgs;
using ProxyInfo = Torritix.DCF.UA.Bradbury.API.Models.ProxyInfo;
using UpdateComponentDownloadResult = Torritix.DCF.UA.Bradbury.API.Models.UpdateComponentDownloadResult;
using UpdatesDownloadResult = Torritix.DCF.UA.Bradbury.API.Models.UpdatesDownloadResult;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy
{
    /// <summary>
    /// Every member is static, so all callers in the process share one monitor, one token source
    /// and one set of stored results. Two operations running at the same time would overwrite each
    /// other's stored results and token source, and the prechecks' busy test is the check run
    /// before each operation.
    /// </summary>
    public class BradburyOperations
    {
        /// <summary>
        /// Backing delegate for RaiseProgressChangedEventProxy. It is changed only inside the event
        /// accessors and invoked only inside lock blocks on _ProgressEventLock, and every
        /// invocation in this class passes null as the sender.
        /// </summary>
        private static event EventHandler<OperationProgressChangedEventArgs> _RaiseProgressChangedEventProxy;
        /// <summary>
        /// One lock guards both subscription changes and every raise, so handlers run while the
        /// lock is held. A handler that blocks therefore delays every other raise and every add or
        /// remove until it returns.
        /// </summary>
        private static readonly object _ProgressEventLock = new object();

        /// <summary>
        /// Created by a field initializer, which runs before the static constructor body sets up
        /// the sub-agent logger.
        /// </summary>
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(BradburyOperations));


        /// <summary>
        /// Shared monitor read by every precheck, by GetProgress and by CheckServiceStateAsync.
        /// ApplyUpdatesAsync replaces it with a new client instance, after which every reader uses
        /// that instance. Like the logger, it is created by a field initializer before the static
        /// constructor body runs.
        /// </summary>
        private static ServiceStateMonitor _monitor = StateMonitorFactory.CreateClientInstance();
        /// <summary>
        /// Token source of the operation in flight, or null when idle. MonitorStateChangedEvent
        /// cancels it when the service stops. Each operation resets it to null before its using
        /// block disposes it.
        /// </summary>
        private static CancellationTokenSource CancellationTokenSource = null;
        /// <summary>
        /// Raw scan result from the update layer. It stays set after the cast so
        /// SetScanResultValues can read its up-to-date, diagnostic and failed-catalog lists.
        /// </summary>
        private static Update.ExtendedApplicableUpdatesData ApplicableUpdatesExtendendScanData { get; set; }

        /// <summary>
        /// Scan result in API model form and the return value of GetApplicableUpdatesDataAsync. It
        /// is null after a failed scan, because the method clears it before starting.
        /// </summary>
        private static ExtendedApplicableUpdatesData ApplicableUpdatesExtendendScanDataModel { get; set; }

        /// <summary>
        /// Raw apply result assigned inside the Task.Run lambda and cast to
        /// UpdatesApplyResultsModel once the await completes.
        /// </summary>
        private static Update.ExtendedUpdatesApplyResult UpdatesApplyResults { get; set; }

        /// <summary>
        /// Apply result returned to the caller and logged by LogApplyReturnCodes. It is cleared to
        /// null at the start of each apply.
        /// </summary>
        private static ExtendedUpdatesApplyResult UpdatesApplyResultsModel { get; set; }



        /// <summary>
        /// Raw download result assigned inside the Task.Run lambda and cast to the model right
        /// after the await.
        /// </summary>
        private static Update.UpdatesDownloadResult UpdatesDownloadResult { get; set; }

        /// <summary>
        /// Download result returned by DownloadUpdatesAsync. It is null after a failed download
        /// because it is cleared at the start.
        /// </summary>
        private static Models.UpdatesDownloadResult UpdatesDownloadResultModel { get; set; }

        /// <summary>
        /// Public side of the progress event. Subscribers receive intermediate ticks plus one final
        /// event per operation, always with a null sender. Within one operation the same args
        /// object is raised every time and mutated in between, so a handler that keeps a reference
        /// will see later changes.
        /// </summary>
        public static event EventHandler<OperationProgressChangedEventArgs> RaiseProgressChangedEventProxy
        {
            add
            {
                lock (_ProgressEventLock) { _RaiseProgressChangedEventProxy += value; }
            }
            remove
            {
                lock (_ProgressEventLock) { _RaiseProgressChangedEventProxy -= value; }
            }
        }

        /// <summary>
        /// Runs once before the first use of the class. The static field initializers above,
        /// including the monitor, run before this body.
        /// </summary>
        static BradburyOperations()
        {
            BradburySubAgentLogger.Default();
            // Binds ServiceProperties to values read through a cache provider layered over the
            // service registry storage.
            ConfigManager.Configure(typeof(ServiceProperties), new CacheProvider(new ConfigStorage[] { ServiceStorage.ServiceRegistryStorage }), true);
        }

        /// <summary>
        ///  GetApplicableUpdatesDataAsync prechecks service state before starting operations
        /// </summary>
        public static bool GetApplicableUpdatesDataAsyncPrecheck(
            String clientRequestID,
            Models.ApplicationInfo appInfo,
            ProxyInfo proxyCredentials = null,
            Uri catalogLocation = null,
            Dictionary<String, Object> extendedParameters = null)
        {
            // Uses null-conditional access because appInfo has not been validated yet; a null
            // appInfo logs an empty owner and version instead of throwing.
            _Logger.Info($"Started Operation Name = GetApplicableUpdatesDataAsyncPrecheck, Owner = {appInfo?.Name}, Version = {appInfo?.Version}");

            OperationProgressChangedEventArgs operationProgressChangedEventArgs = new OperationProgressChangedEventArgs();
            // The ID is set before validation, so a rejected request is still reported under
            // whatever ID the caller sent, including null.
            operationProgressChangedEventArgs.ClientRequestID = clientRequestID;

            // The owner is recorded up front. GetProgress keeps this name only when BusyStateInfo
            // names no owner of a running operation.
            operationProgressChangedEventArgs.OperationInfo = new OperationInfo()
            {
                Owner = appInfo?.Name
            };

            // Starts true. It becomes false only when a check throws or when the monitor reports
            // the service as not available.
            bool isPrecheckSuccessful = true;

            try
            {
                // Whitespace-only request IDs and names are rejected here, while the apply and
                // download prechecks reject only a null or empty ID. Input errors are reported as
                // recoverable in the catch below.
                if (string.IsNullOrWhiteSpace(clientRequestID) || appInfo == null || string.IsNullOrWhiteSpace(appInfo.Name))
                {
                    throw new ArgumentException(Constants.InvalidInputMessage);
                }

                // Any exception from this availability check falls into the catch below and is
                // reported with its own message as non-recoverable.
                ServiceManager.CheckServiceAvailability();

                // The checks run in a fixed order: pending reboot, self update, chained update,
                // blocked, busy, then availability. The first match decides the exception, so a
                // monitor that reports both blocked and busy produces a blocked error.
                if (ServiceStateMonitor.IsRebootNeeded(_monitor.CurrentServiceState))
                {
                    throw new RebootPendingException($"{Constants.RebootPendingMessage} CurrentServiceState: {_monitor.CurrentServiceState} Owner: {appInfo.Name} Version: {appInfo.Version}");
                }

                if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                {
                    // GetProgress writes the running operation's owner and progress into the args,
                    // which then travel with the error event, and the returned summary text
                    // becomes part of the exception message.
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new ChainedUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ChainedUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                if (_monitor.IsBlocked)
                {
                    throw new ServiceBlockedException(
                        string.Concat(Constants.ServiceBlockedMessage,
                                    $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                    $" Owner: {appInfo.Name}",
                                    $" Version: {appInfo.Version}"));
                }

                // The busy message embeds the progress summary of whatever operation currently
                // holds the service, not of this request.
                if (_monitor.IsBusy)
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new ServiceBusyException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                // A service that is only not available throws nothing. The method returns false
                // with no ErrorInfo set and no event raised, so the caller learns of it only from
                // the return value.
                if (!_monitor.IsAvailable)
                {
                    isPrecheckSuccessful = false;
                }

                _Logger.Info($"Operation Name = GetApplicableUpdatesDataAsyncPrecheck, Owner = {appInfo.Name}, Version = {appInfo.Version}, isPrecheckSuccessful = {isPrecheckSuccessful}");
            }
            catch (Exception ex)
            {
                // Only input errors are marked recoverable; every service-state exception is
                // reported with isRecoverable false.
                if (ex is ArgumentException)
                {
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsyncPrecheck, operationProgressChangedEventArgs, appInfo, ex, ex.Message, true);
                }
                else
                {
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsyncPrecheck, operationProgressChangedEventArgs, appInfo, ex, ex.Message);
                }

                isPrecheckSuccessful = false;

                // The event is raised only on this failure path; a precheck that passes raises
                // nothing and relies on its return value.
                lock (_ProgressEventLock)
                {
                    _RaiseProgressChangedEventProxy?.Invoke(null, operationProgressChangedEventArgs);
                }
            }

            return isPrecheckSuccessful;
        }

        /// <summary>
        /// Scans for applicable updates; callers run GetApplicableUpdatesDataAsyncPrecheck first.
        /// appInfo must not be null, because the first log line reads its Name outside any try
        /// block, so a null throws straight to the caller with no final event. It returns the scan
        /// model, or null when the client call fails or is cancelled, and reports the same outcome
        /// through the final event.
        /// </summary>
        public static async Task<ExtendedApplicableUpdatesData> GetApplicableUpdatesDataAsync(
            String clientRequestID,
            Models.ApplicationInfo appInfo,
            ProxyInfo proxyCredentials = null,
            Uri catalogLocation = null,
            Dictionary<String, Object> extendedParameters = null)
        {
            _Logger.Info($"Started operation Operation Name = GetApplicableUpdatesDataAsync, Owner = {appInfo.Name}, Version = {appInfo.Version}");

            // Passes null for the component list, so this log line ends with ", UpdateComponents =
            // null".
            LogParameters(clientRequestID, null, proxyCredentials, catalogLocation, extendedParameters);


            // Cleared first because the property is static: without this, a failed scan would
            // return the previous scan's result.
            ApplicableUpdatesExtendendScanDataModel = null;
            OperationProgressChangedEventArgs operationProgressChangedEventArgs = new OperationProgressChangedEventArgs();
            // Each monitor tick runs ProgressChangeDetails, which overwrites and raises this
            // call's single args object. The same object later carries the final result or error.
            EventHandler<Torritix.Asimov.Configuration.OperationProgressChangedEventArgs> progressChangedHandler = (sender, e) => { ProgressChangeDetails(clientRequestID, appInfo, e, operationProgressChangedEventArgs); };
            try
            {
                using (CancellationTokenSource tokenSource = new CancellationTokenSource())
                {
                    // Built before the inner try, so if the cast or the constructor throws, no
                    // handler has been subscribed yet and the static token source is still unset.
                    // The outer catches and finally still run and raise the final event.
                    var updateClient = new UpdateClient.UpdateClient(Extensions<Models.ApplicationInfo, Update.ApplicationInfo>.Cast(appInfo));
                    try
                    {
                        // Published before the handlers are attached, so MonitorStateChangedEvent
                        // can cancel this call from the moment the service begins stopping.
                        CancellationTokenSource = tokenSource;

                        // Subscribes on the monitor currently held in _monitor; unlike the apply
                        // operation, the scan does not replace it first.
                        _monitor.StateChangedEvent += MonitorStateChangedEvent;
                        _monitor.ProgressChangedEvent += progressChangedHandler;
                        // No handler is attached to this Progress, so reports made through it
                        // reach nobody here; the caller's progress comes from the monitor's
                        // ProgressChangedEvent instead.
                        Progress<Update.OperationProgress> progress = new Progress<Update.OperationProgress>();
                        Update.ProxyInfo proxyInfo = Extensions<ProxyInfo, Update.ProxyInfo>.Cast(proxyCredentials);
                        Encryption.EncryptPasswords(proxyInfo, proxyCredentials, extendedParameters);
                        // Blocking on .Result inside Task.Run frees the caller's thread while a
                        // pool thread waits. A failure of the client task arrives wrapped in an
                        // AggregateException, which is why the catch list inspects InnerException.
                        // ConfigureAwait(false) lets the rest of the method continue on any
                        // thread.
                        await Task.Run(() => ApplicableUpdatesExtendendScanData = updateClient.GetApplicableUpdatesDataAsync(tokenSource.Token, progress, null, proxyInfo, catalogLocation, extendedParameters).Result).ConfigureAwait(false);

                        // The top-level cast and the separate list cast for PdkUpdates both run
                        // before SetScanResultValues, which writes into the model this line
                        // creates.
                        ApplicableUpdatesExtendendScanDataModel = Extensions<Update.ExtendedApplicableUpdatesData, ExtendedApplicableUpdatesData>.Cast(ApplicableUpdatesExtendendScanData);
                        ApplicableUpdatesExtendendScanDataModel.PdkUpdates = Extensions<List<Update.TorritixUpdatePackageInfo>, List<TorritixUpdatePackageInfo>>.Cast(ApplicableUpdatesExtendendScanData.PdkUpdates);
                        // Adds the raw result's non-empty up-to-date, diagnostic and
                        // failed-catalog lists to the model's ExtendedResults.
                        SetScanResultValues(ApplicableUpdatesExtendendScanData);

                        operationProgressChangedEventArgs.ExtendedApplicableUpdatesData = ApplicableUpdatesExtendendScanDataModel;
                        // Set here only on success; on every failure path setErrorInfo sets it
                        // instead.
                        operationProgressChangedEventArgs.IsFinalResponse = true;

                        _Logger.Info($"Operation Completed Operation Name = GetApplicableUpdatesDataAsync, Owner = {appInfo.Name}, Version = {appInfo.Version}");


                    }
                    finally
                    {
                        if (updateClient != null)
                            updateClient.Dispose();

                        // Cleared before the using block disposes the source, so a later stop
                        // event finds null instead of a disposed source.
                        CancellationTokenSource = null;
                    }
                }

            }
            catch (UpdateOperationCancellationException ex)
            {
                // A cancellation is reported as recoverable with the cancel message. If a progress
                // tick had already flagged the cancel request, setErrorInfo attaches no ErrorInfo
                // at all.
                setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.CancelMessage, true);
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception is inspected, and its type picks the message the
                // same way the direct catches below do.
                if (ex.InnerException is UpdateOperationCancellationException)
                {
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, Constants.CancelMessage, true);
                }
                else if (ex.InnerException is ServiceBusyException)
                {
                    // When the update client reports busy, the error carries the owner and
                    // progress that GetProgress writes into the args.
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    string operationResult = string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails);
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, operationResult);
                }
                else if (ex.InnerException is ServiceBlockedException)
                {
                    // A blocked report is reclassified by the monitor's current state. A self
                    // update or chained update gets its own exception type and message, and any
                    // other blocked state gets a fresh blocked exception naming the caller's owner
                    // and version.
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                    {
                        SelfUpdateException e = new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                        setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, e, e.Message);
                    }
                    else if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                    {
                        ChainedUpdateException e = new ChainedUpdateException(string.Concat(Constants.ChainedUpdateMessage,
                                                        $" \r\nCurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" \r\nOperationProgressDetails -> {operationProgressDetails}",
                                                        $" \r\n"));
                        setErrorInfo(Constants.GetApplicableUpdatesDataAsync,
                                                        operationProgressChangedEventArgs,
                                                        appInfo, e, e.Message);
                    }
                    else
                    {
                        ServiceBlockedException e = new ServiceBlockedException(
                       string.Concat(Constants.ServiceBlockedMessage,
                                                        $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" Owner: {appInfo.Name}",
                                                        $" Version: {appInfo.Version}"));
                        setErrorInfo(Constants.GetApplicableUpdatesDataAsync,
                                                        operationProgressChangedEventArgs,
                                                        appInfo, e, e.Message);
                    }
                }
                else if (ex.InnerException is RebootPendingException)
                {
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, ex.InnerException.Message);
                }
                else if (ex.InnerException is ServiceDisabledException)
                {
                    // The disabled case uses the fixed disabled message rather than the
                    // exception's own text.
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, Constants.ServiceDisabledMessage);
                }
                else
                {
                    // Other inner failures keep their own message, unlike the outer Exception
                    // catch, which reports only the generic failure message.
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, ex.InnerException.Message);
                }

            }
            catch (ServiceBlockedException)
            {
                string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                {
                    SelfUpdateException e = new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, e, e.Message);
                }
                else if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                {
                    ChainedUpdateException e = new ChainedUpdateException(string.Concat(Constants.ChainedUpdateMessage,
                                                        $" \r\nCurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" \r\nOperationProgressDetails -> {operationProgressDetails}",
                                                        $" \r\n"));
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, e, e.Message);
                }
                else
                {
                    ServiceBlockedException e = new ServiceBlockedException(
                   string.Concat(Constants.ServiceBlockedMessage,
                                                    $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                                    $" Owner: {appInfo.Name}",
                                                    $" Version: {appInfo.Version}"));
                    setErrorInfo(Constants.GetApplicableUpdatesDataAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, e, e.Message);
                }
            }
            catch (ServiceBusyException ex)
            {
                string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                string operationResult = string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails);
                setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex, operationResult);
            }
            catch (RebootPendingException ex)
            {
                setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex, ex.Message);
            }
            catch (ServiceDisabledException ex)
            {
                setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.ServiceDisabledMessage);
            }
            catch (Exception ex)
            {
                // Anything else is reported with the generic failure message, while the exception
                // itself still goes to the error log through setErrorInfo.
                setErrorInfo(Constants.GetApplicableUpdatesDataAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.FailureMessage);
            }
            finally
            {
                // Raised in finally so the caller always gets one final event, carrying either the
                // result or an ErrorInfo. As in apply and download, the handlers are unsubscribed
                // first, so no late progress tick can follow the final response.
                _monitor.StateChangedEvent -= MonitorStateChangedEvent;
                _monitor.ProgressChangedEvent -= progressChangedHandler;
                lock (_ProgressEventLock)
                {
                    // Raised under the lock with a null sender; afterwards the method returns the
                    // model, which is null after a failure.
                    _RaiseProgressChangedEventProxy?.Invoke(null, operationProgressChangedEventArgs);
                }
            }

            return ApplicableUpdatesExtendendScanDataModel;
        }

        /// <summary>
        ///  ApplyUpdatesAsyncPrecheck should be called right before calling ApplyUpdatesAsync
        /// </summary>
        public static bool ApplyUpdatesAsyncPrecheck(String clientRequestID,
                                                Models.ApplicationInfo appInfo,
                                                List<TorritixUpdatePackageInfo> updateComponents,
                                                 ProxyInfo proxyCredentials = null,
                                                 Uri catalogLocation = null,
                                                Dictionary<String, Object> extendedParameters = null)
        {
            // Follows the same sequence as the scan precheck, with one extra input rule: the
            // component list must contain at least one package.
            _Logger.Info($"Started operation Operation Name = ApplyUpdatesAsyncPrecheck, Owner = {appInfo?.Name}, Version = {appInfo?.Version}");

            OperationProgressChangedEventArgs operationProgressChangedEventArgs = new OperationProgressChangedEventArgs();
            operationProgressChangedEventArgs.ClientRequestID = clientRequestID;


            operationProgressChangedEventArgs.OperationInfo = new OperationInfo()
            {
                Owner = appInfo?.Name
            };

            bool isPrecheckSuccessful = true;

            try
            {
                // Unlike the scan precheck, this test accepts a whitespace-only request ID; only a
                // null or empty ID is rejected.
                if (string.IsNullOrEmpty(clientRequestID) || appInfo == null || string.IsNullOrWhiteSpace(appInfo.Name))
                {
                    throw new ArgumentException(Constants.InvalidInputMessage);
                }

                // A null or empty package list is an input error, reported as recoverable with the
                // no-updates message before the service is contacted at all.
                if (updateComponents == null || updateComponents.Count <= 0)
                {
                    throw new ArgumentException(Constants.NoUpdatesMessage);
                }
                ServiceManager.CheckServiceAvailability();

                if (ServiceStateMonitor.IsRebootNeeded(_monitor.CurrentServiceState))
                {
                    throw new RebootPendingException($"{Constants.RebootPendingMessage} CurrentServiceState: {_monitor.CurrentServiceState} Owner: {appInfo.Name} Version: {appInfo.Version}");
                }

                if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new ChainedUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ChainedUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                if (_monitor.IsBlocked)
                {
                    throw new ServiceBlockedException(
                        string.Concat(Constants.ServiceBlockedMessage,
                                    $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                    $" Owner: {appInfo.Name}",
                                    $" Version: {appInfo.Version}"));
                }

                // Busy is tested after blocked, so this branch is reached only when the monitor
                // does not report blocked. Its message includes the running operation's progress
                // summary.
                if (_monitor.IsBusy)
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new ServiceBusyException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                // As in the scan precheck, a service that is only unavailable returns false
                // without an event or ErrorInfo.
                if (!_monitor.IsAvailable)
                {
                    isPrecheckSuccessful = false;
                }


                _Logger.Info($"Operation Name = ApplyUpdatesAsyncPrecheck, Owner = {appInfo.Name}, Version = {appInfo.Version}, isPrecheckSuccessful = {isPrecheckSuccessful}");
            }
            catch (Exception ex)
            {
                if (ex is ArgumentException)
                {
                    // The input-error branch passes true, so a missing ID, name or package list is
                    // the only recoverable precheck failure.
                    setErrorInfo(Constants.ApplyUpdatesAsyncPrecheck, operationProgressChangedEventArgs, appInfo, ex, ex.Message, true);
                }
                else
                {
                    setErrorInfo(Constants.ApplyUpdatesAsyncPrecheck, operationProgressChangedEventArgs, appInfo, ex, ex.Message);
                }

                isPrecheckSuccessful = false;

                lock (_ProgressEventLock)
                {
                    // Only failures raise the event here; a successful apply precheck just returns
                    // true.
                    _RaiseProgressChangedEventProxy?.Invoke(null, operationProgressChangedEventArgs);
                }
            }

            return isPrecheckSuccessful;
        }

        /// <summary>
        /// Applies the given packages; callers run ApplyUpdatesAsyncPrecheck right before this. As
        /// with the scan, appInfo must be non-null because the first log line reads it outside any
        /// try block. It returns the apply model, or null when the client call fails or is
        /// cancelled.
        /// </summary>
        public static async Task<ExtendedUpdatesApplyResult> ApplyUpdatesAsync(String clientRequestID,
                                                Models.ApplicationInfo appInfo,
                                                List<TorritixUpdatePackageInfo> updateComponents,
                                                ProxyInfo proxyCredentials = null,
                                                Uri catalogLocation = null,
                                                Dictionary<String, Object> extendedParameters = null)
        {
            _Logger.Info($"Started operation Operation Name = ApplyUpdatesAsync, Owner = {appInfo.Name}, Version = {appInfo.Version}");

            // Logs each package as {ReleaseId : Name}; an empty list produces "UpdateComponents =
            // {}".
            LogParameters(clientRequestID, updateComponents, proxyCredentials, catalogLocation, extendedParameters);


            // Cleared so a failed apply returns null instead of the last apply's stored result.
            UpdatesApplyResultsModel = null;
            OperationProgressChangedEventArgs operationProgressChangedEventArgs = new OperationProgressChangedEventArgs();
            EventHandler<Torritix.Asimov.Configuration.OperationProgressChangedEventArgs> progressChangedHandler = (sender, e) => { ProgressChangeDetails(clientRequestID, appInfo, e, operationProgressChangedEventArgs); };



            try
            {
                using (CancellationTokenSource tokenSource = new CancellationTokenSource())
                {
                    var updateClient = new UpdateClient.UpdateClient(Extensions<Models.ApplicationInfo, Update.ApplicationInfo>.Cast(appInfo));
                    try
                    {
                        CancellationTokenSource = tokenSource;

                        // StateMonitor 
                        _monitor = StateMonitorFactory.CreateClientInstance();
                        // The shared monitor has just been replaced with a new client instance.
                        // These subscriptions, the unsubscriptions in the outer finally, and every
                        // later precheck and GetProgress call therefore use the new instance.
                        _monitor.StateChangedEvent += MonitorStateChangedEvent;
                        _monitor.ProgressChangedEvent += progressChangedHandler;
                        Progress<Update.OperationProgress> progress = new Progress<Update.OperationProgress>();
                        // Converts the API package list to update-layer packages for the client
                        // call.
                        List<Update.TorritixUpdatePackageInfo> torritixPackageInfoList = Extensions<List<TorritixUpdatePackageInfo>, List<Update.TorritixUpdatePackageInfo>>.Cast(updateComponents);
                        Update.ProxyInfo proxyInfo = Extensions<ProxyInfo, Update.ProxyInfo>.Cast(proxyCredentials);
                        Encryption.EncryptPasswords(proxyInfo, proxyCredentials, extendedParameters);
                        // Blocks a pool thread on the client's apply task, storing the raw result
                        // in the static property. As with the scan, failures of that task surface
                        // wrapped in AggregateException.
                        await Task.Run(() => UpdatesApplyResults = updateClient.ApplyUpdatesAsync(torritixPackageInfoList, tokenSource.Token, false, progress, proxyInfo, catalogLocation, extendedParameters).Result).ConfigureAwait(false);

                        UpdatesApplyResultsModel = Extensions<Update.ExtendedUpdatesApplyResult, ExtendedUpdatesApplyResult>.Cast(UpdatesApplyResults);
                        // IsCancellationRequested is set only by ProgressChangeDetails from a
                        // monitor tick. When a cancel was requested but the apply still returned a
                        // result, the final event marks the apply as cancelled and still carries
                        // that result.
                        if (operationProgressChangedEventArgs.IsCancellationRequested)
                        {
                            operationProgressChangedEventArgs.IsCancelled = true;
                        }
                        operationProgressChangedEventArgs.ExtendedUpdatesApplyResult = UpdatesApplyResultsModel;

                        operationProgressChangedEventArgs.IsFinalResponse = true;

                        _Logger.Info($"Operation Completed Operation Name = ApplyUpdatesAsync, Owner = {appInfo.Name}, Version = {appInfo.Version}");
                        // Logs one return code per package from the converted model, after the
                        // completion line.
                        LogApplyReturnCodes(UpdatesApplyResultsModel);
                    }
                    finally
                    {
                        if (updateClient != null)
                            updateClient.Dispose();

                        // Cleared before the using block disposes the source, so a later stop
                        // event finds null instead of a disposed source.
                        CancellationTokenSource = null;
                    }
                }

            }
            catch (UpdateOperationCancellationException ex)
            {
                // Handled like the scan's cancellation: recoverable, with the cancel message, and
                // with no ErrorInfo if a tick had already flagged the cancel request.
                setErrorInfo(Constants.ApplyUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.CancelMessage, true);
            }
            catch (AggregateException ex)
            {
                // As in the scan, only the first inner exception decides which message and
                // exception type are reported.
                if (ex.InnerException is UpdateOperationCancellationException)
                {
                    setErrorInfo(Constants.ApplyUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, Constants.CancelMessage, true);
                }
                else if (ex.InnerException is ServiceBusyException)
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    string operationResult = string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails);
                    setErrorInfo(Constants.ApplyUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, ex.InnerException, operationResult);
                }
                else if (ex.InnerException is ServiceBlockedException)
                {
                    // Reclassifies a wrapped blocked report by the state the replaced monitor
                    // reports at this moment.
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                    {
                        SelfUpdateException e = new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                        setErrorInfo(Constants.ApplyUpdatesAsync,
                                                        operationProgressChangedEventArgs,
                                                        appInfo, e, e.Message);
                    }
                    else if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                    {
                        ChainedUpdateException e = new ChainedUpdateException(string.Concat(Constants.ChainedUpdateMessage,
                                                        $" \r\nCurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" \r\nOperationProgressDetails -> {operationProgressDetails}",
                                                        $" \r\n"));
                        setErrorInfo(Constants.ApplyUpdatesAsync,
                                                        operationProgressChangedEventArgs,
                                                        appInfo, e, e.Message);
                    }
                    else
                    {
                        ServiceBlockedException e = new ServiceBlockedException(
                       string.Concat(Constants.ServiceBlockedMessage,
                                                        $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" Owner: {appInfo.Name}",
                                                        $" Version: {appInfo.Version}"));
                        setErrorInfo(Constants.ApplyUpdatesAsync,
                                                        operationProgressChangedEventArgs,
                                                        appInfo, e, e.Message);
                    }
                }
                else if (ex.InnerException is RebootPendingException)
                {
                    setErrorInfo(Constants.ApplyUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, ex.InnerException, ex.InnerException.Message);
                }
                else if (ex.InnerException is ServiceDisabledException)
                {
                    setErrorInfo(Constants.ApplyUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, Constants.ServiceDisabledMessage);
                }
                else
                {
                    setErrorInfo(Constants.ApplyUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, ex.InnerException, ex.InnerException.Message);
                }
            }
            catch (ServiceBlockedException)
            {
                string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                {
                    SelfUpdateException e = new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                    setErrorInfo(Constants.ApplyUpdatesAsync, operationProgressChangedEventArgs, appInfo, e, e.Message);
                }
                else if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                {
                    ChainedUpdateException e = new ChainedUpdateException(string.Concat(Constants.ChainedUpdateMessage,
                                                        $" \r\nCurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" \r\nOperationProgressDetails -> {operationProgressDetails}",
                                                        $" \r\n"));
                    setErrorInfo(Constants.ApplyUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, e, e.Message);
                }
                else
                {
                    ServiceBlockedException e = new ServiceBlockedException(
                   string.Concat(Constants.ServiceBlockedMessage,
                                                    $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                                    $" Owner: {appInfo.Name}",
                                                    $" Version: {appInfo.Version}"));
                    setErrorInfo(Constants.ApplyUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, e, e.Message);
                }
            }
            catch (ServiceBusyException ex)
            {
                string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                string operationResult = string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails);
                setErrorInfo(Constants.ApplyUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, operationResult);
            }
            catch (RebootPendingException ex)
            {
                setErrorInfo(Constants.ApplyUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, ex.Message);
            }
            catch (ServiceDisabledException ex)
            {
                setErrorInfo(Constants.ApplyUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.ServiceDisabledMessage);
            }
            catch (Exception ex)
            {
                // Unexpected apply failures report only the generic failure message to the caller;
                // the full exception goes to the error log.
                setErrorInfo(Constants.ApplyUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.FailureMessage);
            }
            finally
            {
                _monitor.StateChangedEvent -= MonitorStateChangedEvent;
                _monitor.ProgressChangedEvent -= progressChangedHandler;
                lock (_ProgressEventLock)
                {
                    // The final event is the same args object that the progress ticks filled, now
                    // holding the apply result or an ErrorInfo.
                    _RaiseProgressChangedEventProxy?.Invoke(null, operationProgressChangedEventArgs);
                }
            }

            return UpdatesApplyResultsModel;
        }

        /// <summary>
        ///  DownloadUpdatesAsyncPrecheck should be called right before calling DownloadUpdatesAsync
        /// </summary>
        public static bool DownloadUpdatesAsyncPrecheck(String clientRequestID,
                                                Models.ApplicationInfo appInfo,
                                                List<TorritixUpdatePackageInfo> updateComponents,
                                                 ProxyInfo proxyCredentials = null,
                                                 Uri catalogLocation = null,
                                                Dictionary<String, Object> extendedParameters = null)
        {

            // Null-conditional access again, because appInfo is checked only inside the try below.
            _Logger.Info($"Started operation Operation Name = DownloadUpdatesAsyncPrecheck, Owner = {appInfo?.Name}, Version = {appInfo?.Version}");

            OperationProgressChangedEventArgs operationProgressChangedEventArgs = new OperationProgressChangedEventArgs();
            operationProgressChangedEventArgs.ClientRequestID = clientRequestID;


            operationProgressChangedEventArgs.OperationInfo = new OperationInfo()
            {
                Owner = appInfo?.Name
            };


            bool isPrecheckSuccessful = true;

            try
            {
                // Like the apply precheck, this rejects a null or empty request ID but accepts a
                // whitespace-only one.
                if (string.IsNullOrEmpty(clientRequestID) || appInfo == null || string.IsNullOrWhiteSpace(appInfo.Name))
                {
                    throw new ArgumentException(Constants.InvalidInputMessage);
                }

                // A download with nothing to download is an input error, reported as recoverable
                // before any service check.
                if (updateComponents == null || updateComponents.Count <= 0)
                {
                    throw new ArgumentException(Constants.NoUpdatesMessage);
                }

                ServiceManager.CheckServiceAvailability();

                // The state checks run in the same order as in the other two prechecks, so the
                // same state yields the same exception type here.
                if (ServiceStateMonitor.IsRebootNeeded(_monitor.CurrentServiceState))
                {
                    throw new RebootPendingException($"{Constants.RebootPendingMessage} CurrentServiceState: {_monitor.CurrentServiceState} Owner: {appInfo.Name} Version: {appInfo.Version}");
                }

                if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new ChainedUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ChainedUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                if (_monitor.IsBlocked)
                {
                    throw new ServiceBlockedException(
                        string.Concat(Constants.ServiceBlockedMessage,
                                    $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                    $" Owner: {appInfo.Name}",
                                    $" Version: {appInfo.Version}"));
                }

                if (_monitor.IsBusy)
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    throw new ServiceBusyException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails));
                }

                // An unavailable service without an exception returns false silently, as in the
                // other prechecks.
                if (!_monitor.IsAvailable)
                {
                    isPrecheckSuccessful = false;
                }

                _Logger.Info($"Operation Name = DownloadUpdatesAsyncPrecheck, Owner = {appInfo.Name}, Version = {appInfo.Version}, isPrecheckSuccessful = {isPrecheckSuccessful}");
            }
            catch (Exception ex)
            {
                if (ex is ArgumentException)
                {
                    setErrorInfo(Constants.DownloadUpdatesAsyncPrecheck, operationProgressChangedEventArgs, appInfo, ex, ex.Message, true);
                }
                else
                {
                    setErrorInfo(Constants.DownloadUpdatesAsyncPrecheck, operationProgressChangedEventArgs, appInfo, ex, ex.Message);
                }

                isPrecheckSuccessful = false;

                lock (_ProgressEventLock)
                {
                    // Raised only after a failure, with the args holding the ErrorInfo and, for
                    // state errors, the running operation's progress.
                    _RaiseProgressChangedEventProxy?.Invoke(null, operationProgressChangedEventArgs);
                }
            }

            return isPrecheckSuccessful;
        }

        /// <summary>
        /// Downloads the given packages; callers run DownloadUpdatesAsyncPrecheck first. Unlike the
        /// scan and apply, every parameter is required, although LogParameters and the casts still
        /// receive null proxy, catalog and extended values as passed. appInfo must be non-null for
        /// the first log line. It returns the download model, or null after a failure.
        /// </summary>
        public static async Task<Models.UpdatesDownloadResult> DownloadUpdatesAsync(String clientRequestID,
                                                Models.ApplicationInfo appInfo,
                                                List<TorritixUpdatePackageInfo> updateComponents,
                                                ProxyInfo proxyCredentials,
                                                Uri catalogLocation,
                                                Dictionary<String, Object> extendedParameters)
        {
            _Logger.Info($"Started operation Operation Name = DownloadUpdatesAsync, Owner = {appInfo.Name}, Version = {appInfo.Version}");

            LogParameters(clientRequestID, updateComponents, proxyCredentials, catalogLocation, extendedParameters);


            // Cleared so a failed download cannot return the previous download's stored result.
            UpdatesDownloadResultModel = null;
            OperationProgressChangedEventArgs operationProgressChangedEventArgs = new OperationProgressChangedEventArgs();
            EventHandler<Torritix.Asimov.Configuration.OperationProgressChangedEventArgs> progressChangedHandler = (sender, e) => { ProgressChangeDetails(clientRequestID, appInfo, e, operationProgressChangedEventArgs); };



            try
            {
                using (CancellationTokenSource tokenSource = new CancellationTokenSource())
                {
                    var updateClient = new UpdateClient.UpdateClient(Extensions<Models.ApplicationInfo, Update.ApplicationInfo>.Cast(appInfo));
                    try
                    {
                        CancellationTokenSource = tokenSource;

                        // StateMonitor 
                        StateMonitorFactory.GetInstance();
                        // Subscribes on the monitor currently held in _monitor, which is the one
                        // created by the static initializer or by the most recent apply.
                        _monitor.StateChangedEvent += MonitorStateChangedEvent;
                        _monitor.ProgressChangedEvent += progressChangedHandler;
                        Progress<Update.OperationProgress> progress = new Progress<Update.OperationProgress>();
                        List<Update.TorritixUpdatePackageInfo> updateComponentsMapped = Extensions<List<TorritixUpdatePackageInfo>, List<Update.TorritixUpdatePackageInfo>>.Cast(updateComponents);
                        Update.ProxyInfo proxyInfo = Extensions<ProxyInfo, Update.ProxyInfo>.Cast(proxyCredentials);
                        Encryption.EncryptPasswords(proxyInfo, proxyCredentials, extendedParameters);
                        // Blocks a pool thread on the client's download task with the mapped
                        // component list; the raw result lands in the static property.
                        await Task.Run(() => UpdatesDownloadResult = updateClient.DownloadUpdatesAsync(updateComponentsMapped, tokenSource.Token, progress, proxyInfo, catalogLocation, extendedParameters).Result).ConfigureAwait(false);

                        UpdatesDownloadResultModel = Extensions<Update.UpdatesDownloadResult, Models.UpdatesDownloadResult>.Cast(UpdatesDownloadResult);

                        operationProgressChangedEventArgs.UpdatesDownloadResult = UpdatesDownloadResultModel;
                        operationProgressChangedEventArgs.IsFinalResponse = true;

                        _Logger.Info($"Operation Completed Operation Name = DownloadUpdatesAsync, Owner = {appInfo.Name}, Version = {appInfo.Version}");

                        // Writes one return code per component; a result with an empty list logs
                        // "Download Result: {}".
                        LogDownloadReturnCodes(UpdatesDownloadResultModel);
                    }
                    finally
                    {
                        if (updateClient != null)
                            updateClient.Dispose();

                        // Cleared before the using block disposes the source, so a later stop
                        // event finds null instead of a disposed source.
                        CancellationTokenSource = null;
                    }
                }


            }
            catch (UpdateOperationCancellationException ex)
            {
                // Recoverable cancel, as in the scan and apply, using the download operation name
                // in the log line.
                setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.CancelMessage, true);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException is UpdateOperationCancellationException)
                {
                    setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, Constants.CancelMessage, true);
                }
                else if (ex.InnerException is ServiceBusyException)
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    string operationResult = string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails);
                    setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, operationResult);
                }
                else if (ex.InnerException is ServiceBlockedException)
                {
                    string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                    if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                    {
                        SelfUpdateException e = new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                        setErrorInfo(Constants.DownloadUpdatesAsync,
                                                        operationProgressChangedEventArgs,
                                                        appInfo, e, e.Message);
                    }
                    else if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                    {
                        ChainedUpdateException e = new ChainedUpdateException(string.Concat(Constants.ChainedUpdateMessage,
                                                        $" \r\nCurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" \r\nOperationProgressDetails -> {operationProgressDetails}",
                                                        $" \r\n"));
                        setErrorInfo(Constants.DownloadUpdatesAsync,
                                                        operationProgressChangedEventArgs,
                                                        appInfo, e, e.Message);
                    }
                    else
                    {
                        ServiceBlockedException e = new ServiceBlockedException(
                       string.Concat(Constants.ServiceBlockedMessage,
                                                        $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" Owner: {appInfo.Name}",
                                                        $" Version: {appInfo.Version}"));
                        setErrorInfo(Constants.DownloadUpdatesAsync,
                                                        operationProgressChangedEventArgs,
                                                        appInfo, e, e.Message);
                    }
                }
                else if (ex.InnerException is RebootPendingException)
                {
                    setErrorInfo(Constants.DownloadUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, ex.InnerException, ex.InnerException.Message);
                }
                else if (ex.InnerException is ServiceDisabledException)
                {
                    setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex.InnerException, Constants.ServiceDisabledMessage);
                }
                else
                {
                    setErrorInfo(Constants.DownloadUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, ex.InnerException, ex.InnerException.Message);
                }
            }
            catch (ServiceBusyException ex)
            {
                string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                string operationResult = string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.ServiceBusyMessage, _monitor.CurrentServiceState, operationProgressDetails);
                setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, operationResult);
            }
            catch (ServiceBlockedException)
            {
                string operationProgressDetails = GetProgress(clientRequestID, operationProgressChangedEventArgs);
                if (ServiceStateMonitor.IsSelfUpdate(_monitor.CurrentServiceState))
                {
                    SelfUpdateException e = new SelfUpdateException(string.Format("{0} \r\nCurrentServiceState: {1} \r\nOperationProgressDetails -> {2} \r\n", Constants.SelfUpdateMessage, _monitor.CurrentServiceState, operationProgressDetails));
                    setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, e, e.Message);
                }
                else if (ServiceStateMonitor.IsChainedUpdate(_monitor.CurrentServiceState))
                {
                    ChainedUpdateException e = new ChainedUpdateException(string.Concat(Constants.ChainedUpdateMessage,
                                                        $" \r\nCurrentServiceState: {_monitor.CurrentServiceState}",
                                                        $" \r\nOperationProgressDetails -> {operationProgressDetails}",
                                                        $" \r\n"));
                    setErrorInfo(Constants.DownloadUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, e, e.Message);
                }
                else
                {
                    ServiceBlockedException e = new ServiceBlockedException(
                   string.Concat(Constants.ServiceBlockedMessage,
                                                    $" CurrentServiceState: {_monitor.CurrentServiceState}",
                                                    $" Owner: {appInfo.Name}",
                                                    $" Version: {appInfo.Version}"));
                    setErrorInfo(Constants.DownloadUpdatesAsync,
                                                    operationProgressChangedEventArgs,
                                                    appInfo, e, e.Message);
                }
            }
            catch (RebootPendingException ex)
            {
                setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, ex.Message);
            }
            catch (ServiceDisabledException ex)
            {
                setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.ServiceDisabledMessage);
            }
            catch (Exception ex)
            {
                // Any other failure is reported with the generic failure message, and the final
                // event still follows from the finally block.
                setErrorInfo(Constants.DownloadUpdatesAsync, operationProgressChangedEventArgs, appInfo, ex, Constants.FailureMessage);
            }
            finally
            {
                _monitor.StateChangedEvent -= MonitorStateChangedEvent;
                _monitor.ProgressChangedEvent -= progressChangedHandler;
                lock (_ProgressEventLock)
                {
                    // Raises the final download event after both monitor handlers are removed.
                    _RaiseProgressChangedEventProxy?.Invoke(null, operationProgressChangedEventArgs);
                }
            }

            return UpdatesDownloadResultModel;
        }

        /// <summary>
        /// Contains no await, so it runs synchronously and returns a completed task. The token
        /// source is never used.
        /// </summary>
        public static async Task<DateTime> GetLastCheckForUpdate(string clientRequestID, Models.ApplicationInfo appinfo)
        {
            // appinfo must be non-null; it is read for this log line before the client is created.
            _Logger.Info($"Started operation Operation Name = GetLastCheckForUpdate, Owner = {appinfo.Name}, Version = {appinfo.Version}");

            using (CancellationTokenSource tokenSource = new CancellationTokenSource())
            {
                // The client is disposed as soon as GetLastCheck returns, and the unused token
                // source is disposed after it.
                using (var updateClient = new UpdateClient.UpdateClient(Extensions<Models.ApplicationInfo, Update.ApplicationInfo>.Cast(appinfo)))
                {
                    return updateClient.GetLastCheck();
                }
            }
        }

        /// <summary>
        /// Body of the per-operation monitor progress handler. It rebuilds DriverInstallationInfo
        /// and OperationInfo from each tick, so the owner becomes appinfo.Name, and then raises the
        /// shared args object. The cancellation flags it copies are what setErrorInfo and the apply
        /// success path read afterwards.
        /// </summary>
        private static void ProgressChangeDetails(String clientRequestID,
                 Models.ApplicationInfo appinfo,
                Torritix.Asimov.Configuration.OperationProgressChangedEventArgs e,
                OperationProgressChangedEventArgs operationProgressChangedEventArgs)
        {
            operationProgressChangedEventArgs.ClientRequestID = clientRequestID;
            operationProgressChangedEventArgs.DriverInstallationInfo = new DriverInstallationInfo()
            {
                BytesDownloaded = e.BytesDownloaded,
                CurrentItem = e.CurrentItem,
                TotalBytesToDownload = e.TotalBytesToDownload,
                TotalItems = e.TotalItems,
                ProgressItemId = e.ProgressItemId,
                ProgressItemName = e.ProgressItemName,
                ProgressSequence = e.ProgressSequence
            };

            operationProgressChangedEventArgs.OperationInfo = new OperationInfo()
            {
                Owner = appinfo.Name,
                OperationCategory = e.OperationCategory,
                OperationId = e.OperationId,
                OperationName = e.OperationName,
            };
            // Both flags come straight from the latest tick, so a later tick can clear a flag an
            // earlier tick set.
            operationProgressChangedEventArgs.IsCancellationRequested = e.CancelRequested;
            operationProgressChangedEventArgs.IsCancelled = e.Canceled;
            operationProgressChangedEventArgs.Stage = e.Stage;
            operationProgressChangedEventArgs.StageCompletion = e.StageCompletion;
            operationProgressChangedEventArgs.ProgressCompletion = e.Completion;

            // Raised on whatever thread the monitor fires ProgressChangedEvent on, under the same
            // lock that guards subscription changes.
            lock (_ProgressEventLock)
            {
                _RaiseProgressChangedEventProxy?.Invoke(null, operationProgressChangedEventArgs);
            }
        }

        /// <summary>
        /// Fills the args from the monitor's current busy and progress properties and returns a
        /// one-line summary for exception messages. It writes the args even when a caller only
        /// wants the text, so the error event carries the running operation's details.
        /// </summary>
        private static string GetProgress(String clientRequestID, OperationProgressChangedEventArgs operationProgressChangedEventArgs)
        {
            operationProgressChangedEventArgs.ClientRequestID = clientRequestID;

            // Captures the text between "Owner =" and the next comma. For example, "Owner = App
            // One, Version = 2" yields "App One". With no match the result is an empty string.
            Regex regex = new Regex(@"(?<=Owner\s*=\s*)[a-zA-Z0-9\s*]{0,}(?=,)", RegexOptions.IgnoreCase);
            // The owner of the running operation comes from BusyStateInfo. An owner set earlier by
            // a precheck or a progress tick is kept only when BusyStateInfo names none.
            var ownerName = regex.Match(_monitor.BusyStateInfo).ToString().Trim();
            // When neither BusyStateInfo nor an earlier OperationInfo names an owner, the owner
            // stays the empty string from the failed match.
            ownerName = ownerName.Length > 0 ? ownerName : operationProgressChangedEventArgs.OperationInfo?.Owner ?? ownerName;
            // Item and byte counts are copied from the monitor as they stand, whether or not an
            // operation is running.
            operationProgressChangedEventArgs.DriverInstallationInfo = new DriverInstallationInfo()
            {
                BytesDownloaded = _monitor.ProgressBytesDownlaoded,
                CurrentItem = _monitor.ProgressCurrentItem,
                TotalBytesToDownload = _monitor.ProgressTotalBytesToDownlaod,
                TotalItems = _monitor.ProgressTotalItems,
                ProgressItemId = _monitor.ProgressItemId,
                ProgressItemName = _monitor.ProgressItemName,
                ProgressSequence = _monitor.ProgressSequence

            };

            operationProgressChangedEventArgs.OperationInfo = new OperationInfo()
            {
                Owner = ownerName,
                OperationCategory = _monitor.BusyCategory,
                OperationId = _monitor.OperationId,
                OperationName = _monitor.OperationName
            };
            operationProgressChangedEventArgs.IsCancellationRequested = _monitor.ProgressCancelRequested;
            operationProgressChangedEventArgs.IsCancelled = _monitor.ProgressCanceled;
            operationProgressChangedEventArgs.Stage = _monitor.ProgressStage;
            operationProgressChangedEventArgs.StageCompletion = _monitor.ProgressStageCompletion;
            operationProgressChangedEventArgs.ProgressCompletion = _monitor.ProgressCompletion;


            // The summary starts with BusyStateInfo verbatim, followed by category, stage and both
            // completions. For example, a stage equal to the DriverInstallation name appends both
            // the item part and the byte part, the Items name appends only the item part, and any
            // other stage appends neither.
            StringBuilder sb = new StringBuilder(_monitor.BusyStateInfo + ", " +
                $"OperationCategory = {operationProgressChangedEventArgs.OperationInfo.OperationCategory}, Stage = {operationProgressChangedEventArgs.Stage}, StageCompletion = {operationProgressChangedEventArgs.StageCompletion}, ProgressCompletion = {operationProgressChangedEventArgs.ProgressCompletion}");
            // Stage is a string compared with the enum names using ordinal, case-sensitive string
            // equality, so a stage spelled in a different case matches neither branch.
            if (operationProgressChangedEventArgs.Stage == Update.ProgressStage.DriverInstallation.ToString() || operationProgressChangedEventArgs.Stage == Update.ProgressStage.Items.ToString())
            {
                sb.Append($", CurrentItem = {operationProgressChangedEventArgs.DriverInstallationInfo.CurrentItem}, TotalItems = {operationProgressChangedEventArgs.DriverInstallationInfo.TotalItems}, ItemId = { operationProgressChangedEventArgs.DriverInstallationInfo.ProgressItemId}, ItemName = {operationProgressChangedEventArgs.DriverInstallationInfo.ProgressItemName}");
            }
            if (operationProgressChangedEventArgs.Stage == Update.ProgressStage.DriverInstallation.ToString())
            {
                sb.Append($", BytesDownloaded = {operationProgressChangedEventArgs.DriverInstallationInfo.BytesDownloaded}, TotalBytesToDownload = {operationProgressChangedEventArgs.DriverInstallationInfo.TotalBytesToDownload}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reports the service state without starting any operation. It contains no await, so it
        /// completes synchronously. Progress is attached only when the state is not an available
        /// one, and IsSuccess becomes true only after the availability check and the state read
        /// both succeed.
        /// </summary>
        public static async Task<CurrentProgressInfo> CheckServiceStateAsync()
        {
            OperationProgressChangedEventArgs operationProgressChangedEventArgs = new OperationProgressChangedEventArgs();
            CurrentProgressInfo currentProgressInfo = new CurrentProgressInfo();
            currentProgressInfo.IsSuccess = false;
            try
            {
                // If this throws, the result keeps IsSuccess false and receives an ErrorInfo
                // instead of the exception reaching the caller.
                ServiceManager.CheckServiceAvailability();
                currentProgressInfo.ServiceState = _monitor.CurrentServiceState;
                if (!ServiceStateMonitor.IsAvailableState(_monitor.CurrentServiceState))
                {
                    // Passes an empty request ID, so the attached progress args carry an empty
                    // ClientRequestID; the returned summary text is not used.
                    GetProgress(String.Empty, operationProgressChangedEventArgs);
                    currentProgressInfo.OperationProgressInfo = operationProgressChangedEventArgs;
                }
                currentProgressInfo.IsSuccess = true;
            }
            catch (Exception ex)
            {
                // Failures here are always non-recoverable, and the code is the full type name of
                // the exception.
                currentProgressInfo.ErrorDetails = new ErrorInfo()
                {
                    Code = ex.GetType().ToString(),
                    IsRecoverable = false,
                    Message = ex.Message
                };
                _Logger.Error($"Operation Name = CheckServiceStateAsync,  Code = {ex.GetType()}, Message = {ex.Message}", ex);
            }


            return currentProgressInfo;
        }

        /// <summary>
        /// Records a failure on the args and logs it, but never raises the event; every caller
        /// raises it afterwards under the lock. IsFinalResponse is set on both branches.
        /// </summary>
        private static void setErrorInfo(string operationName,
                                            OperationProgressChangedEventArgs operationProgressChangedEventArgs,
                                            Models.ApplicationInfo appInfo, Exception ex, string message, bool isRecoverable = false)
        {
            // When a progress tick had flagged a cancel request, the failure is treated as the end
            // of that cancel. It is logged at info level and no ErrorInfo is attached, so the
            // final event arrives without an error.
            if (operationProgressChangedEventArgs.IsCancellationRequested)
            {
                operationProgressChangedEventArgs.IsFinalResponse = true;
                _Logger.Info($"Operation Name = {operationName}, Owner = {appInfo?.Name}, Version = {appInfo?.Version}, Code = {ex.GetType()}, Message = {message}");
            }
            else
            {
                operationProgressChangedEventArgs.ErrorInfo = new ErrorInfo();
                // Code is the full type name of the exception passed in. For a wrapped failure
                // that is the inner exception's type, and for a reclassified blocked state it is
                // the type of the newly built exception.
                operationProgressChangedEventArgs.ErrorInfo.Code = ex.GetType().ToString();
                operationProgressChangedEventArgs.ErrorInfo.Message = message;
                operationProgressChangedEventArgs.ErrorInfo.IsRecoverable = isRecoverable;

                operationProgressChangedEventArgs.IsFinalResponse = true;
                _Logger.Error($"Operation Name = {operationName}, Owner = {appInfo?.Name}, Version = {appInfo?.Version}, Code = {ex.GetType()}, Message = {message}", ex);
            }
        }
        /// <summary>
        /// CancelCurrentOperation cancels the ongoing operation.
        /// </summary>
        public static async Task CancelCurrentOperation(string clientRequestID, Models.ApplicationInfo appinfo)
        {
            // appinfo must be non-null. Like GetLastCheckForUpdate, this method has no await, runs
            // synchronously and never uses its token source.
            _Logger.Info($"Started operation Operation Name = CancelCurrentOperation, Owner = {appinfo.Name}, Version = {appinfo.Version}");

            using (CancellationTokenSource tokenSource = new CancellationTokenSource())
            {
                using (var updateClient = new UpdateClient.UpdateClient(Extensions<Models.ApplicationInfo, Update.ApplicationInfo>.Cast(appinfo)))
                {
                    // Cancelling goes through a new update client built from appinfo, not through
                    // the static CancellationTokenSource, which only MonitorStateChangedEvent
                    // cancels.
                    updateClient.CancelCurrentOperation();
                }
            }
        }

        /// <summary>
        /// Attached to the monitor only while an operation runs. Either a stopping or a stopped
        /// state cancels the current token source, and all other transitions are ignored.
        /// </summary>
        private static void MonitorStateChangedEvent(object sender, ServiceStateChangedEventArgs e)
        {
            if (ServiceStateMonitor.IsStopping(e.NewState) || ServiceStateMonitor.IsStopped(e.NewState))
            {
                CancellationTokenSource?.Cancel();
            }
        }
        /// <summary>
        /// Copies three lists from the stored raw scan result into the model's ExtendedResults,
        /// each under its own key, and only when the list is non-null and non-empty. It reads the
        /// static ApplicableUpdatesExtendendScanData and writes
        /// ApplicableUpdatesExtendendScanDataModel, so it must run after both are assigned.
        /// </summary>
        private static void SetScanResultValues(Update.ExtendedApplicableUpdatesData applicableUpdatesExtendendScanData)
        {
            List<string> upToDateTorritixUpdatePackageInfoList = ApplicableUpdatesExtendendScanData.GetUpToDateTorritixUpdatePackageInfoList();
            if (upToDateTorritixUpdatePackageInfoList != null && upToDateTorritixUpdatePackageInfoList.Count > 0)
            {
                // Removing and then assigning leaves exactly one entry under the key, holding the
                // fresh list.
                ApplicableUpdatesExtendendScanDataModel.ExtendedResults.Remove("SCAN_UPTO_DATE_DELLUPDATEPACKAGEINFO");
                ApplicableUpdatesExtendendScanDataModel.ExtendedResults["SCAN_UPTO_DATE_DELLUPDATEPACKAGEINFO"] = upToDateTorritixUpdatePackageInfoList;
            }

            List<string> diagnosticMessageList = ApplicableUpdatesExtendendScanData.GetDiagnosticMessageList();
            if (diagnosticMessageList != null && diagnosticMessageList.Count > 0)
            {
                // Diagnostic messages from the scan go under their own key, alongside the
                // up-to-date list.
                ApplicableUpdatesExtendendScanDataModel.ExtendedResults.Remove("SCAN_ERROR_MESSAGES");
                ApplicableUpdatesExtendendScanDataModel.ExtendedResults["SCAN_ERROR_MESSAGES"] = diagnosticMessageList;
            }

            List<string> failedCatalogList = ApplicableUpdatesExtendendScanData.GetFailedCatalogList();
            if (failedCatalogList != null && failedCatalogList.Count > 0)
            {
                // Catalogs the scan could not use are listed under a third key, with the same
                // replace rule.
                ApplicableUpdatesExtendendScanDataModel.ExtendedResults.Remove("SCAN_INVALID_CATALOG_LIST");
                ApplicableUpdatesExtendendScanDataModel.ExtendedResults["SCAN_INVALID_CATALOG_LIST"] = failedCatalogList;
            }
        }

        /// <summary>
        /// Writes one info line describing the request. Proxy credentials are logged only as "Proxy
        /// = true", never their contents. Extended parameters are logged through each value's
        /// ToString, except password entries, whose values are masked.
        /// </summary>
        private static void LogParameters(String clientRequestID,
                                List<TorritixUpdatePackageInfo> updateComponents = null,
                                ProxyInfo proxyCredentials = null,
                                Uri catalogLocation = null,
                                Dictionary<String, Object> extendedParameters = null)
        {
            // For request ID r1 with every other argument null, the line reads "Parameter received
            // : clientRequestID = r1, catalogLocation = , , ExtendedParameters = null,,
            // UpdateComponents = null".
            StringBuilder sbParam = new StringBuilder("Parameter received : clientRequestID = ");
            sbParam.Append(clientRequestID);
            sbParam.Append(", ");

            if (proxyCredentials != null)
            {
                // Only the presence of proxy credentials is recorded, never their fields.
                sbParam.Append(" Proxy = true,");
            }

            // A null catalogLocation appends nothing after the equals sign.
            sbParam.Append("catalogLocation = " + catalogLocation?.ToString() + ", ");

            if (extendedParameters != null)
            {
                sbParam.Append(", ExtendedParameters = {");
                foreach (var item in extendedParameters)
                {
                    // Masking uses a case-sensitive Contains on the uppercase text PASSWORD, so a
                    // key spelled in lower or mixed case is logged with its value. A null value
                    // logs as empty.
                    sbParam.Append("{" + item.Key + "," + (item.Key.Contains("PASSWORD") ? "****" : item.Value?.ToString()) + "}");
                }
                sbParam.Append("},");
            }
            else
            {
                sbParam.Append(", ExtendedParameters = null,");
            }
            if (updateComponents != null)
            {
                sbParam.Append("UpdateComponents = {");

                foreach (TorritixUpdatePackageInfo item in updateComponents)
                {
                    // Each package is logged by ReleaseId and Name only.
                    sbParam.Append("{" + item.ReleaseId + " : " + item.Name + "}");
                }
                sbParam.Append("}");
            }
            else
            {
                sbParam.Append(", UpdateComponents = null");
            }
            _Logger.Info(sbParam.ToString());
        }

        /// <summary>
        /// Writes one info line with a {ReleaseId: Name, ReturnCode: Code } entry per component
        /// inside outer braces; a null result logs nothing. For example, two components give
        /// "Download Result: {{A: x, ReturnCode: 0 }{B: y, ReturnCode: 1 }}".
        /// </summary>
        private static void LogDownloadReturnCodes(UpdatesDownloadResult updatesDownloadResult = null)
        {
            if (updatesDownloadResult == null)
                return;
            StringBuilder resultlog = new StringBuilder("{");
            foreach (UpdateComponentDownloadResult updateComponent in updatesDownloadResult.UpdateComponentDownloadResultList)
            {
                resultlog.Append($"{{{updateComponent.UpdateComponent.ReleaseId}: {updateComponent.UpdateComponent.Name}, ReturnCode: {updateComponent.Code} }}");
            }
            resultlog.Append("}");
            _Logger.Info($"Download Result: {resultlog}");
        }

        /// <summary>
        /// Same format as the download log, built from the apply result list; a null result, as
        /// after a failed cast, logs nothing.
        /// </summary>
        private static void LogApplyReturnCodes(ExtendedUpdatesApplyResult updatesApplyResult = null)
        {
            if (updatesApplyResult == null)
                return;
            StringBuilder resultlog = new StringBuilder("{");
            foreach (ExtensibleUpdateComponentApplyResult updateComponent in updatesApplyResult.UpdateComponentApplyResultList)
            {
                resultlog.Append($"{{{updateComponent.UpdateComponent.ReleaseId}: {updateComponent.UpdateComponent.Name}, ReturnCode: {updateComponent.Code} }}");
            }
            resultlog.Append("}");
            _Logger.Info($"Apply Result: {resultlog}");
        }
    }
}
