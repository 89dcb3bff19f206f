// Stand-in for the Windows service TorritixClientManagementService, run inside this process. The
// service control manager stand-in (ServiceController), every ServiceStateMonitor and every
// UpdateClient reach this one service. It runs one operation at a time on local JSON catalogs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Torritix.Asimov.Configuration;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.Utility;
using Torritix.Asimov.ServiceShell.Core;
using Torritix.Asimov.Update;
using ServiceStates = Torritix.Asimov.ServiceShell.Core.ServiceStateMonitor.ServiceStates;

namespace Torritix.Asimov.ServiceShell
{
    public static class TorritixClientManagementService
    {
        private const string CancelMessage = "The operation was cancelled.";
        /// <summary>
        /// The code of a package that is not in the catalog, or whose file is missing.
        /// </summary>
        private const int PackageNotFoundCode = 1;

        private static readonly object _Gate = new object();
        private static ServiceStates _State = ServiceStates.Stopped;
        private static ServiceControllerStatus _Status = ServiceControllerStatus.Stopped;
        private static Operation _Running;
        private static readonly HashSet<string> _Applied = new HashSet<string>();

        internal static event EventHandler<ServiceStateChangedEventArgs> StateChanged;
        internal static event EventHandler<ServiceStateChangedEventArgs> Available;
        internal static event EventHandler<OperationProgressChangedEventArgs> ProgressChanged;

        internal static ServiceStates State
        {
            get { return _State; }
        }

        internal static ServiceControllerStatus Status
        {
            get { return _Status; }
        }

        /// <summary>
        /// Owner, version and name of the running operation; empty when none runs.
        /// </summary>
        internal static string BusyStateInfo { get; private set; } = string.Empty;

        /// <summary>
        /// The running operation's last tick.
        /// </summary>
        internal static OperationProgressChangedEventArgs Progress { get; private set; } = new OperationProgressChangedEventArgs();

        internal static DateTime LastCheck { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Puts the running service into a state that the real service enters on its own: Oobe,
        /// ShuttingDown, SelfUpdate, ChainedUpdate or RebootPending.
        /// </summary>
        public static void Enter(ServiceStates state)
        {
            SetState(state, ServiceControllerStatus.Running);
        }

        internal static void Start()
        {
            lock (_Gate)
            {
                if (_Status != ServiceControllerStatus.Stopped)
                {
                    throw new InvalidOperationException("An instance of the service is already running.");
                }
                Change(ServiceStates.Starting, ServiceControllerStatus.StartPending);
            }
            Raise(ServiceStates.Starting);
            SetState(ServiceStates.Available, ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Moves the service to Stopping, and to Stopped at once when no operation runs; a running
        /// operation finishes the stop when it ends.
        /// </summary>
        internal static void Stop()
        {
            bool idle;
            lock (_Gate)
            {
                if (_Status == ServiceControllerStatus.Stopped)
                {
                    throw new InvalidOperationException("The service has not been started.");
                }
                idle = _Running == null;
                Change(ServiceStates.Stopping, ServiceControllerStatus.StopPending);
            }
            Raise(ServiceStates.Stopping);
            if (idle)
            {
                SetState(ServiceStates.Stopped, ServiceControllerStatus.Stopped);
            }
        }

        internal static bool WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            lock (_Gate)
            {
                while (_Status != status)
                {
                    TimeSpan left = timeout - elapsed.Elapsed;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_Gate, left))
                    {
                        return _Status == status;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Starts an operation for the client, or throws at once when the service is not
        /// Available. The service is Busy until the work ends.
        /// </summary>
        internal static Task<T> Run<T>(ApplicationInfo owner, string category, string name, CancellationToken cancellationToken, Func<Operation, T> work)
        {
            Operation operation = new Operation(category, name, cancellationToken);
            lock (_Gate)
            {
                switch (_State)
                {
                    case ServiceStates.Available:
                        break;
                    case ServiceStates.Busy:
                        throw new ServiceBusyException($"The service is running another operation. {BusyStateInfo}");
                    case ServiceStates.RebootPending:
                        throw new RebootPendingException("A reboot is pending to apply the previous update.");
                    case ServiceStates.Stopped:
                        throw new InvalidOperationException("The service is not running.");
                    default:
                        throw new ServiceBlockedException($"The service is blocked. CurrentServiceState: {_State}");
                }
                _Running = operation;
                Change(ServiceStates.Busy, ServiceControllerStatus.Running);
                BusyStateInfo = $"Owner = {owner?.Name}, Version = {owner?.Version}, Operation = {name}";
                Progress = new OperationProgressChangedEventArgs { OperationCategory = category, OperationId = operation.Id, OperationName = name };
            }
            Raise(ServiceStates.Busy);
            return Task.Run(() =>
            {
                try
                {
                    return work(operation);
                }
                finally
                {
                    End();
                }
            });
        }

        /// <summary>
        /// Asks the running operation, whichever client started it, to cancel.
        /// </summary>
        internal static void Cancel()
        {
            lock (_Gate)
            {
                if (_Running != null)
                {
                    _Running.CancelRequested = true;
                }
            }
        }

        /// <summary>
        /// Lists the catalog's packages: applied ones as up to date, the rest as updates. A catalog
        /// that can't be read goes into the failed-catalog list, with the reason.
        /// </summary>
        internal static ExtendedApplicableUpdatesData Scan(Operation operation, Uri catalogLocation)
        {
            ExtendedApplicableUpdatesData data = new ExtendedApplicableUpdatesData();
            List<string> upToDate = new List<string>();
            List<string> diagnosticMessages = new List<string>();
            List<string> failedCatalogs = new List<string>();
            List<TorritixUpdatePackageInfo> catalog = ReadCatalog(catalogLocation, out string error);
            if (error != null)
            {
                failedCatalogs.Add(catalogLocation?.OriginalString ?? string.Empty);
                diagnosticMessages.Add(error);
            }

            operation.Tick(ProgressStage.Items, 0, catalog.Count, null);
            for (int i = 0; i < catalog.Count; i++)
            {
                operation.ThrowIfCancelled();
                TorritixUpdatePackageInfo package = catalog[i];
                if (IsApplied(package.ReleaseId))
                {
                    upToDate.Add(package.ReleaseId);
                }
                else
                {
                    data.PdkUpdates.Add(package);
                }
                operation.Tick(ProgressStage.Items, i + 1, catalog.Count, package);
            }
            operation.ThrowIfCancelled();

            data.ExtendedResults[ExtendedApplicableUpdatesData.UpToDateKey] = upToDate;
            data.ExtendedResults[ExtendedApplicableUpdatesData.DiagnosticMessagesKey] = diagnosticMessages;
            data.ExtendedResults[ExtendedApplicableUpdatesData.FailedCatalogsKey] = failedCatalogs;
            LastCheck = DateTime.Now;
            return data;
        }

        internal static UpdatesDownloadResult Download(Operation operation, List<TorritixUpdatePackageInfo> packages, Uri catalogLocation)
        {
            List<int> codes = Fetch(operation, packages, catalogLocation, false);
            return new UpdatesDownloadResult
            {
                UpdateComponentDownloadResultList = packages.Select((package, i) => new UpdateComponentDownloadResult { UpdateComponent = package, Code = codes[i] }).ToList()
            };
        }

        /// <summary>
        /// Downloads each package unless it is already in Downloads, then records it as applied.
        /// </summary>
        internal static ExtendedUpdatesApplyResult Apply(Operation operation, List<TorritixUpdatePackageInfo> packages, Uri catalogLocation)
        {
            List<int> codes = Fetch(operation, packages, catalogLocation, true);
            lock (_Applied)
            {
                _Applied.UnionWith(packages.Where((package, i) => codes[i] == 0).Select(package => package.ReleaseId));
            }
            return new ExtendedUpdatesApplyResult
            {
                UpdateComponentApplyResultList = packages.Select((package, i) => new ExtensibleUpdateComponentApplyResult { UpdateComponent = package, Code = codes[i] }).ToList()
            };
        }

        /// <summary>
        /// Copies each package's file from its catalog into Downloads, keeping a file already there
        /// when keepDownloaded is set. Gives each package's code: 0 when its file is in Downloads.
        /// </summary>
        private static List<int> Fetch(Operation operation, List<TorritixUpdatePackageInfo> packages, Uri catalogLocation, bool keepDownloaded)
        {
            List<TorritixUpdatePackageInfo> catalog = ReadCatalog(catalogLocation, out _);
            List<string> sources = packages
                .Select(package => catalog.FirstOrDefault(entry => entry.ReleaseId == package.ReleaseId)?.File)
                .Select(file => file == null ? null : Path.Combine(Path.GetDirectoryName(catalogLocation.LocalPath), file))
                .Select(source => source != null && File.Exists(source) ? source : null)
                .ToList();
            long[] sizes = sources.Select(source => source == null ? 0 : new FileInfo(source).Length).ToArray();
            long totalBytes = sizes.Sum();
            string downloads = Directory.CreateDirectory(Path.Combine(FilePathUtility.Home, "Downloads")).FullName;
            List<int> codes = new List<int>();
            long bytesDownloaded = 0;

            operation.Tick(ProgressStage.DriverInstallation, 0, packages.Count, null, 0, totalBytes);
            for (int i = 0; i < packages.Count; i++)
            {
                operation.ThrowIfCancelled();
                int code = PackageNotFoundCode;
                if (sources[i] != null)
                {
                    string target = Path.Combine(downloads, Path.GetFileName(sources[i]));
                    if (!keepDownloaded || !File.Exists(target))
                    {
                        File.Copy(sources[i], target, true);
                    }
                    bytesDownloaded += sizes[i];
                    code = 0;
                }
                codes.Add(code);
                operation.Tick(ProgressStage.DriverInstallation, i + 1, packages.Count, packages[i], bytesDownloaded, totalBytes);
            }
            operation.ThrowIfCancelled();
            return codes;
        }

        private static bool IsApplied(string releaseId)
        {
            lock (_Applied)
            {
                return _Applied.Contains(releaseId);
            }
        }

        /// <summary>
        /// The packages of a local JSON catalog; an empty list, with the reason, when it can't be read.
        /// </summary>
        private static List<TorritixUpdatePackageInfo> ReadCatalog(Uri catalogLocation, out string error)
        {
            error = null;
            try
            {
                if (catalogLocation == null)
                {
                    throw new ArgumentNullException(nameof(catalogLocation), "No catalog location was given.");
                }
                return JsonConvert.DeserializeObject<List<TorritixUpdatePackageInfo>>(File.ReadAllText(catalogLocation.LocalPath)) ?? new List<TorritixUpdatePackageInfo>();
            }
            catch (Exception ex)
            {
                error = $"The catalog {catalogLocation} could not be read: {ex.Message}";
                return new List<TorritixUpdatePackageInfo>();
            }
        }

        /// <summary>
        /// Back to Available, or to Stopped when a stop was asked for while the operation ran.
        /// </summary>
        private static void End()
        {
            ServiceStates state;
            lock (_Gate)
            {
                _Running = null;
                BusyStateInfo = string.Empty;
                Progress = new OperationProgressChangedEventArgs();
                bool stopping = _Status == ServiceControllerStatus.StopPending;
                state = stopping ? ServiceStates.Stopped : ServiceStates.Available;
                Change(state, stopping ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running);
            }
            Raise(state);
        }

        private static void SetState(ServiceStates state, ServiceControllerStatus status)
        {
            lock (_Gate)
            {
                Change(state, status);
            }
            Raise(state);
        }

        /// <summary>
        /// Called under the lock; the caller raises the state's events once it has let go.
        /// </summary>
        private static void Change(ServiceStates state, ServiceControllerStatus status)
        {
            _State = state;
            _Status = status;
            Monitor.PulseAll(_Gate);
        }

        private static void Raise(ServiceStates state)
        {
            ServiceStateChangedEventArgs args = new ServiceStateChangedEventArgs(state);
            StateChanged?.Invoke(null, args);
            if (state == ServiceStates.Available)
            {
                Available?.Invoke(null, args);
            }
        }

        private static void Publish(OperationProgressChangedEventArgs tick)
        {
            lock (_Gate)
            {
                Progress = tick;
            }
            ProgressChanged?.Invoke(null, tick);
        }

        /// <summary>
        /// One running operation: it sends the ticks and ends on a cancelled token or a cancel
        /// request.
        /// </summary>
        internal class Operation
        {
            private readonly CancellationToken _CancellationToken;
            private ProgressStage _Stage;
            private int _Current;
            private int _Total;
            private TorritixUpdatePackageInfo _Item;
            private long _BytesDownloaded;
            private long _TotalBytesToDownload;
            private int _Sequence;

            internal Operation(string category, string name, CancellationToken cancellationToken)
            {
                Category = category;
                Name = name;
                _CancellationToken = cancellationToken;
            }

            internal string Id { get; } = Guid.NewGuid().ToString();
            internal string Category { get; }
            internal string Name { get; }
            internal volatile bool CancelRequested;

            internal void Tick(ProgressStage stage, int current, int total, TorritixUpdatePackageInfo item, long bytesDownloaded = 0, long totalBytesToDownload = 0)
            {
                _Stage = stage;
                _Current = current;
                _Total = total;
                _Item = item;
                _BytesDownloaded = bytesDownloaded;
                _TotalBytesToDownload = totalBytesToDownload;
                Send(false);
            }

            /// <summary>
            /// Ends the operation on a cancelled token; on a cancel request, after one more tick
            /// that carries it.
            /// </summary>
            internal void ThrowIfCancelled()
            {
                if (_CancellationToken.IsCancellationRequested)
                {
                    throw new UpdateOperationCancellationException(CancelMessage);
                }
                if (CancelRequested)
                {
                    Send(true);
                    throw new UpdateOperationCancellationException(CancelMessage);
                }
            }

            private void Send(bool cancelRequested)
            {
                int completion = _Total == 0 ? 0 : _Current * 100 / _Total;
                Publish(new OperationProgressChangedEventArgs
                {
                    OperationCategory = Category,
                    OperationId = Id,
                    OperationName = Name,
                    Stage = _Stage.ToString(),
                    CurrentItem = _Current,
                    TotalItems = _Total,
                    ProgressItemId = _Item?.ReleaseId,
                    ProgressItemName = _Item?.Name,
                    BytesDownloaded = _BytesDownloaded,
                    TotalBytesToDownload = _TotalBytesToDownload,
                    StageCompletion = completion,
                    Completion = completion,
                    ProgressSequence = ++_Sequence,
                    CancelRequested = cancelRequested
                });
            }
        }
    }
}
