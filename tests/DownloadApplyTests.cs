/*
 * Runs scans, downloads and applies through BradburyOperations against catalogs written by
 * Machine.WriteCatalog, passing each operation's precheck first. The update list a scan returns is
 * fed into download or apply, so results are checked in that list's order, and a rescan shows what
 * apply recorded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torritix.DCF.UA.Bradbury.API.Models;
using Xunit;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Tests
{
    public class DownloadApplyTests
    {
        /// <summary>
        /// Returns the packages the scan lists as updates, in the order it gives them; the tests
        /// pass this list on unchanged or with one entry added.
        /// </summary>
        private static async Task<List<TorritixUpdatePackageInfo>> Scan(System.Uri catalog)
        {
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan", Machine.App, null, catalog));
            return (await BradburyOperations.GetApplicableUpdatesDataAsync("scan", Machine.App, null, catalog)).PdkUpdates;
        }

        [Fact]
        public async Task DownloadCopiesThePackagesIntoDownloads()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("Network", "Camera");
            var updates = await Scan(catalog);
            using var events = new Events();

            Assert.True(BradburyOperations.DownloadUpdatesAsyncPrecheck("download", Machine.App, updates, null, catalog));
            var result = await BradburyOperations.DownloadUpdatesAsync("download", Machine.App, updates, null, catalog, null);

            Assert.All(result.UpdateComponentDownloadResultList, item => Assert.Equal(0, item.Code));
            // Results come back one per requested package, in the order they were requested.
            Assert.Equal(updates.Select(update => update.ReleaseId), result.UpdateComponentDownloadResultList.Select(item => item.UpdateComponent.ReleaseId));
            // The copy in Downloads under Machine.Home keeps the source file's name and its
            // content.
            Assert.Equal("package Camera", File.ReadAllText(Path.Combine(Machine.Home, "Downloads", "Camera.pkg")));
            // The final event carries the very object the call returned.
            Assert.Same(result, events.Final.UpdatesDownloadResult);
            // Each tick carries the bytes of the packages done so far, so the last one before the
            // final response matches the total; a package that is not found adds nothing to either
            // figure.
            var last = events.Seen.Last(seen => !seen.IsFinalResponse).Args.DriverInstallationInfo;
            Assert.Equal(last.TotalBytesToDownload, last.BytesDownloaded);
        }

        [Fact]
        public async Task AppliedPackagesAreUpToDateInTheNextScan()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("Chipset", "Dock");
            var updates = await Scan(catalog);

            Assert.True(BradburyOperations.ApplyUpdatesAsyncPrecheck("apply", Machine.App, updates, null, catalog));
            var result = await BradburyOperations.ApplyUpdatesAsync("apply", Machine.App, updates, null, catalog);
            Assert.All(result.UpdateComponentApplyResultList, item => Assert.Equal(0, item.Code));

            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("rescan", Machine.App, null, catalog));
            var rescan = await BradburyOperations.GetApplicableUpdatesDataAsync("rescan", Machine.App, null, catalog);
            Assert.Empty(rescan.PdkUpdates);
            // The rescan lists the applied ReleaseIds as up to date in catalog order, which is the
            // order the first scan gave; the cast throws if the entry is not a List<string>.
            Assert.Equal(updates.Select(update => update.ReleaseId), (List<string>)rescan.ExtendedResults["SCAN_UPTO_DATE_DELLUPDATEPACKAGEINFO"]);
        }

        [Fact]
        public async Task PackageMissingFromTheCatalogFailsAloneInTheResult()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("Touchpad");
            var updates = await Scan(catalog);
            // A front entry whose ReleaseId no catalog entry has; the precheck below still passes,
            // so only the download result reports it.
            updates.Insert(0, new TorritixUpdatePackageInfo { ReleaseId = "unknown", Name = "Unknown" });

            Assert.True(BradburyOperations.DownloadUpdatesAsyncPrecheck("download", Machine.App, updates, null, catalog));
            var result = await BradburyOperations.DownloadUpdatesAsync("download", Machine.App, updates, null, catalog, null);

            Assert.NotEqual(0, result.UpdateComponentDownloadResultList[0].Code);
            // The unknown package fails at its own index while the next one still downloads.
            Assert.Equal(0, result.UpdateComponentDownloadResultList[1].Code);
        }

        [Fact]
        public void DownloadAndApplyPrechecksNeedUpdatesButTakeAWhitespaceRequestID()
        {
            Machine.Reset();
            using var events = new Events();

            Assert.False(BradburyOperations.ApplyUpdatesAsyncPrecheck(" ", Machine.App, null));
            Assert.False(BradburyOperations.DownloadUpdatesAsyncPrecheck(" ", Machine.App, new List<TorritixUpdatePackageInfo>()));

            // Each failed precheck raises exactly one event, and both report missing updates
            // rather than a bad request ID.
            Assert.Equal(2, events.Seen.Count);
            Assert.All(events.Seen, seen =>
            {
                Assert.Equal(Constants.NoUpdatesMessage, seen.Args.ErrorInfo.Message);
                Assert.True(seen.Args.ErrorInfo.IsRecoverable);
            });
        }
    }
}
