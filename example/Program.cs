/*
 * Runs one full update cycle against the catalog file named on the command line. It prints the
 * service state, scans for applicable updates, downloads and applies the packages found, then
 * scans again and prints what is up to date. Each library call comes after its precheck, and a
 * false precheck or a null scan ends the run with exit code 1. A handler subscribed before the
 * first call prints each progress event the library raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Plugin.Proxy;

namespace Example
{
    /// <summary>
    /// Does the host's part: it prints the library's events and runs its calls on one catalog.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The same application identity goes with every call, next to the label each call takes as
        /// its first argument.
        /// </summary>
        private static readonly ApplicationInfo App = new ApplicationInfo { Name = "Example", Version = "1.0" };

        public static async Task<int> Main(string[] args)
        {
            // Exactly one argument is accepted; anything else exits with 2, which keeps a usage
            // error apart from the 1 of a failed step.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <catalog.json>");
                return 2;
            }
            // GetFullPath turns a relative path into an absolute one, which the Uri constructor
            // needs; a bare "catalog.json" would throw UriFormatException there.
            Uri catalog = new Uri(Path.GetFullPath(args[0]));

            // Subscribed before any call, so events raised during the state check and the first
            // scan are printed too.
            BradburyOperations.RaiseProgressChangedEventProxy += (sender, e) =>
            {
                // An event without ErrorInfo gets an empty suffix, so only error events show a
                // code and message.
                string error = e.ErrorInfo == null ? "" : $", error {e.ErrorInfo.Code}: {e.ErrorInfo.Message}";
                Console.WriteLine($"  event {e.ClientRequestID}: stage {e.Stage}, {e.ProgressCompletion}%, final {e.IsFinalResponse}{error}");
            };

            CurrentProgressInfo state = await BradburyOperations.CheckServiceStateAsync();
            Console.WriteLine($"Service state: {state.ServiceState}");

            // A false precheck stops the run before the call itself is made.
            if (!BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan", App, null, catalog))
            {
                return 1;
            }
            ExtendedApplicableUpdatesData scan = await BradburyOperations.GetApplicableUpdatesDataAsync("scan", App, null, catalog);
            if (scan == null)
            {
                return 1;
            }
            foreach (TorritixUpdatePackageInfo update in scan.PdkUpdates)
            {
                Console.WriteLine($"Update found: {update.ReleaseId} {update.Name}");
            }
            Console.WriteLine($"Last check for updates: {await BradburyOperations.GetLastCheckForUpdate("last-check", App)}");

            if (!BradburyOperations.DownloadUpdatesAsyncPrecheck("download", App, scan.PdkUpdates, null, catalog))
            {
                return 1;
            }
            UpdatesDownloadResult download = await BradburyOperations.DownloadUpdatesAsync("download", App, scan.PdkUpdates, null, catalog, null);
            // The null-conditional and ?? make a null result or a null list print nothing instead
            // of throwing.
            foreach (UpdateComponentDownloadResult item in download?.UpdateComponentDownloadResultList ?? new List<UpdateComponentDownloadResult>())
            {
                Console.WriteLine($"Downloaded: {item.UpdateComponent.ReleaseId} {item.UpdateComponent.Name}, code {item.Code}");
            }

            // Apply gets the same package list that was handed to download.
            if (!BradburyOperations.ApplyUpdatesAsyncPrecheck("apply", App, scan.PdkUpdates, null, catalog))
            {
                return 1;
            }
            ExtendedUpdatesApplyResult apply = await BradburyOperations.ApplyUpdatesAsync("apply", App, scan.PdkUpdates, null, catalog);
            foreach (ExtensibleUpdateComponentApplyResult item in apply?.UpdateComponentApplyResultList ?? new List<ExtensibleUpdateComponentApplyResult>())
            {
                Console.WriteLine($"Applied: {item.UpdateComponent.ReleaseId} {item.UpdateComponent.Name}, code {item.Code}");
            }

            // The second scan reports on the machine as it stands after the apply.
            if (!BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("rescan", App, null, catalog))
            {
                return 1;
            }
            ExtendedApplicableUpdatesData rescan = await BradburyOperations.GetApplicableUpdatesDataAsync("rescan", App, null, catalog);
            if (rescan == null)
            {
                return 1;
            }
            // The cast lets string.Join print each item of the stored list through ToString; the
            // key must be present in ExtendedResults.
            Console.WriteLine($"Up to date: {string.Join(", ", (IEnumerable<object>)rescan.ExtendedResults["SCAN_UPTO_DATE_DELLUPDATEPACKAGEINFO"])}");
            return 0;
        }
    }
}
