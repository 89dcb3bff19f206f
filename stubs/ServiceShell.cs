// Stand-in for the vendor framework's service shell (Torritix.Asimov.ServiceShell.Configuration and
// .Core): the shell's settings, and the state monitor through which clients watch the service
// TorritixClientManagementService. Every monitor shows that one in-process service.
using System;
using Torritix.Asimov.Configuration;
using Torritix.Asimov.Configuration.Provider;
using Torritix.Asimov.Configuration.Storage;
using Service = Torritix.Asimov.ServiceShell.TorritixClientManagementService;

namespace Torritix.Asimov.ServiceShell.Configuration
{
    public static class ConfigureConfiguration
    {
        /// <summary>
        /// Binds ServiceCfg to its registry key.
        /// </summary>
        public static void Default()
        {
            ConfigManager.Configure(typeof(ServiceCfg), new CacheProvider(new RegistryStorage(ServiceCfg.RegistryKey)), true);
        }
    }

    public static class ServiceCfg
    {
        internal const string RegistryKey = @"HKLM\SOFTWARE\Torritix\ServiceShell";

        public static class UserNameTracking
        {
            private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(ServiceCfg));

            /// <summary>
            /// The user names to mask in logs; this machine's current user when none are set.
            /// </summary>
            public static string[] UserNames
            {
                get { return (string[])_ConfigHandler.Get(new[] { Environment.UserName }); }
            }
        }
    }
}

namespace Torritix.Asimov.ServiceShell.Core
{
    public class ServiceStateChangedEventArgs : EventArgs
    {
        public ServiceStateChangedEventArgs(ServiceStateMonitor.ServiceStates newState)
        {
            NewState = newState;
        }

        public ServiceStateMonitor.ServiceStates NewState { get; }
    }

    public static class StateMonitorFactory
    {
        private static readonly ServiceStateMonitor _Instance = new ServiceStateMonitor();

        public static ServiceStateMonitor CreateClientInstance()
        {
            return new ServiceStateMonitor();
        }

        public static ServiceStateMonitor GetInstance()
        {
            return _Instance;
        }
    }

    /// <summary>
    /// Shows the service's state and the progress of its running operation, and carries its events.
    /// </summary>
    public class ServiceStateMonitor
    {
        public enum ServiceStates
        {
            Stopped,
            Starting,
            Available,
            Busy,
            Stopping,
            ShuttingDown,
            Oobe,
            SelfUpdate,
            ChainedUpdate,
            RebootPending
        }

        public static bool IsRebootNeeded(ServiceStates state)
        {
            return state == ServiceStates.RebootPending;
        }

        public static bool IsSelfUpdate(ServiceStates state)
        {
            return state == ServiceStates.SelfUpdate;
        }

        public static bool IsChainedUpdate(ServiceStates state)
        {
            return state == ServiceStates.ChainedUpdate;
        }

        public static bool IsAvailableState(ServiceStates state)
        {
            return state == ServiceStates.Available;
        }

        public static bool IsStopping(ServiceStates state)
        {
            return state == ServiceStates.Stopping || state == ServiceStates.ShuttingDown;
        }

        public static bool IsStopped(ServiceStates state)
        {
            return state == ServiceStates.Stopped;
        }

        public ServiceStates CurrentServiceState
        {
            get { return Service.State; }
        }

        /// <summary>
        /// Starting, Stopping, ShuttingDown, Oobe, SelfUpdate or ChainedUpdate.
        /// </summary>
        public bool IsBlocked
        {
            get
            {
                ServiceStates state = Service.State;
                return state == ServiceStates.Starting || IsStopping(state) || state == ServiceStates.Oobe || IsSelfUpdate(state) || IsChainedUpdate(state);
            }
        }

        public bool IsBusy
        {
            get { return Service.State == ServiceStates.Busy; }
        }

        public bool IsAvailable
        {
            get { return IsAvailableState(Service.State); }
        }

        public string BusyStateInfo
        {
            get { return Service.BusyStateInfo; }
        }

        public string BusyCategory
        {
            get { return Service.Progress.OperationCategory; }
        }

        public string OperationId
        {
            get { return Service.Progress.OperationId; }
        }

        public string OperationName
        {
            get { return Service.Progress.OperationName; }
        }

        public long ProgressBytesDownlaoded
        {
            get { return Service.Progress.BytesDownloaded; }
        }

        public long ProgressTotalBytesToDownlaod
        {
            get { return Service.Progress.TotalBytesToDownload; }
        }

        public int ProgressCurrentItem
        {
            get { return Service.Progress.CurrentItem; }
        }

        public int ProgressTotalItems
        {
            get { return Service.Progress.TotalItems; }
        }

        public int ProgressSequence
        {
            get { return Service.Progress.ProgressSequence; }
        }

        public int ProgressStageCompletion
        {
            get { return Service.Progress.StageCompletion; }
        }

        public int ProgressCompletion
        {
            get { return Service.Progress.Completion; }
        }

        public string ProgressItemId
        {
            get { return Service.Progress.ProgressItemId; }
        }

        public string ProgressItemName
        {
            get { return Service.Progress.ProgressItemName; }
        }

        public string ProgressStage
        {
            get { return Service.Progress.Stage; }
        }

        public bool ProgressCancelRequested
        {
            get { return Service.Progress.CancelRequested; }
        }

        public bool ProgressCanceled
        {
            get { return Service.Progress.Canceled; }
        }

        public event EventHandler<ServiceStateChangedEventArgs> StateChangedEvent
        {
            add { Service.StateChanged += value; }
            remove { Service.StateChanged -= value; }
        }

        public event EventHandler<ServiceStateChangedEventArgs> ServiceAvailableEvent
        {
            add { Service.Available += value; }
            remove { Service.Available -= value; }
        }

        public event EventHandler<OperationProgressChangedEventArgs> ProgressChangedEvent
        {
            add { Service.ProgressChanged += value; }
            remove { Service.ProgressChanged -= value; }
        }
    }
}
