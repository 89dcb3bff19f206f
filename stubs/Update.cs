// Stand-in for the vendor framework's update library and its client (Torritix.Asimov.Update and
// Torritix.Asimov.UpdateClient). The client asks the in-process service stand-in,
// TorritixClientManagementService, to do each operation.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Asimov.Update;
using Service = Torritix.Asimov.ServiceShell.TorritixClientManagementService;

namespace Torritix.Asimov.Update
{
    public class ApplicationInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class ProxyInfo
    {
        public ProxyCredential Credential { get; set; }
    }

    public class ProxyCredential
    {
        public string EncryptedCredential { get; set; }
    }

    /// <summary>
    /// One package; File, relative to its catalog, is where the service finds it.
    /// </summary>
    public class TorritixUpdatePackageInfo
    {
        public string ReleaseId { get; set; }
        public string Name { get; set; }
        public string File { get; set; }
    }

    public class ExtendedApplicableUpdatesData
    {
        public const string UpToDateKey = "SCAN_UPTO_DATE_DELLUPDATEPACKAGEINFO";
        public const string DiagnosticMessagesKey = "SCAN_ERROR_MESSAGES";
        public const string FailedCatalogsKey = "SCAN_INVALID_CATALOG_LIST";

        public List<TorritixUpdatePackageInfo> PdkUpdates { get; set; } = new List<TorritixUpdatePackageInfo>();
        public Dictionary<string, object> ExtendedResults { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// The ReleaseIds of the catalog's packages that are already applied.
        /// </summary>
        public List<string> GetUpToDateTorritixUpdatePackageInfoList()
        {
            return GetList(UpToDateKey);
        }

        public List<string> GetDiagnosticMessageList()
        {
            return GetList(DiagnosticMessagesKey);
        }

        public List<string> GetFailedCatalogList()
        {
            return GetList(FailedCatalogsKey);
        }

        private List<string> GetList(string key)
        {
            return ExtendedResults.TryGetValue(key, out object list) ? list as List<string> : null;
        }
    }

    public class ExtendedUpdatesApplyResult
    {
        public List<ExtensibleUpdateComponentApplyResult> UpdateComponentApplyResultList { get; set; } = new List<ExtensibleUpdateComponentApplyResult>();
    }

    public class ExtensibleUpdateComponentApplyResult
    {
        public TorritixUpdatePackageInfo UpdateComponent { get; set; }
        public int Code { get; set; }
    }

    public class UpdatesDownloadResult
    {
        public List<UpdateComponentDownloadResult> UpdateComponentDownloadResultList { get; set; } = new List<UpdateComponentDownloadResult>();
    }

    public class UpdateComponentDownloadResult
    {
        public TorritixUpdatePackageInfo UpdateComponent { get; set; }
        public int Code { get; set; }
    }

    public class OperationProgress
    {
    }

    public enum ProgressStage
    {
        Items,
        DriverInstallation
    }

    public class UpdateOperationCancellationException : Exception
    {
        public UpdateOperationCancellationException(string message) : base(message)
        {
        }
    }

    public static class ExtendedParameters
    {
        /// <summary>
        /// The value under key, or null (also for a null dictionary).
        /// </summary>
        public static object GetValidExtendedParameter(string key, Dictionary<string, object> extendedParameters)
        {
            object value = null;
            extendedParameters?.TryGetValue(key, out value);
            return value;
        }
    }
}

namespace Torritix.Asimov.UpdateClient
{
    /// <summary>
    /// A client of the service. The progress, proxy and extended parameters and apply's flag are
    /// taken for the framework's signature only: progress reaches clients through the state monitor.
    /// </summary>
    public class UpdateClient : IDisposable
    {
        private readonly ApplicationInfo _ApplicationInfo;

        public UpdateClient(ApplicationInfo applicationInfo)
        {
            _ApplicationInfo = applicationInfo;
        }

        public Task<ExtendedApplicableUpdatesData> GetApplicableUpdatesDataAsync(CancellationToken cancellationToken, IProgress<OperationProgress> progress, object scanOptions, ProxyInfo proxyInfo, Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            return Service.Run(_ApplicationInfo, "Scan", "GetApplicableUpdatesDataAsync", cancellationToken, operation => Service.Scan(operation, catalogLocation));
        }

        public Task<UpdatesDownloadResult> DownloadUpdatesAsync(List<TorritixUpdatePackageInfo> updateComponents, CancellationToken cancellationToken, IProgress<OperationProgress> progress, ProxyInfo proxyInfo, Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            return Service.Run(_ApplicationInfo, "Download", "DownloadUpdatesAsync", cancellationToken, operation => Service.Download(operation, updateComponents, catalogLocation));
        }

        public Task<ExtendedUpdatesApplyResult> ApplyUpdatesAsync(List<TorritixUpdatePackageInfo> updateComponents, CancellationToken cancellationToken, bool forceApply, IProgress<OperationProgress> progress, ProxyInfo proxyInfo, Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            return Service.Run(_ApplicationInfo, "Apply", "ApplyUpdatesAsync", cancellationToken, operation => Service.Apply(operation, updateComponents, catalogLocation));
        }

        /// <summary>
        /// When the last scan completed; DateTime.MinValue before any scan.
        /// </summary>
        public DateTime GetLastCheck()
        {
            return Service.LastCheck;
        }

        /// <summary>
        /// Asks the service to cancel its running operation, whichever client started it.
        /// </summary>
        public void CancelCurrentOperation()
        {
            Service.Cancel();
        }

        public void Dispose()
        {
        }
    }
}
