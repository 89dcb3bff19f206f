/*
 * Runs whole scans against catalogs written to the temporary home folder, and checks the updates
 * returned along with the progress events raised.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Tests
{
    public class ScanTests
    {
        [Fact]
        public async Task ScanReturnsTheCatalogsUpdatesWithOneFinalEvent()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("BIOS", "Audio");
            using var events = new Events();

            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan-1", Machine.App, null, catalog));
            var result = await BradburyOperations.GetApplicableUpdatesDataAsync("scan-1", Machine.App, null, catalog);

            Assert.Equal(new[] { "BIOS", "Audio" }, result.PdkUpdates.Select(update => update.Name));
            var progress = events.Seen.Where(seen => !seen.IsFinalResponse).ToList();
            // With two packages the scan raises three non-final events, all tagged with the
            // request id, and then one final event that carries the very same result object.
            Assert.Equal(3, progress.Count);
            Assert.All(progress, seen => Assert.Equal("scan-1", seen.ClientRequestID));
            Assert.Same(result, events.Final.ExtendedApplicableUpdatesData);
            Assert.Null(events.Final.ErrorInfo);
        }

        [Fact]
        public async Task MissingCatalogLandsInTheFailedCatalogList()
        {
            Machine.Reset();
            // This path is never created, yet the precheck still passes, so the catalog is first
            // read during the scan itself.
            var missing = new System.Uri(System.IO.Path.Combine(Machine.Home, "no-such", "catalog.json"));

            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan-2", Machine.App, null, missing));
            var result = await BradburyOperations.GetApplicableUpdatesDataAsync("scan-2", Machine.App, null, missing);

            Assert.Empty(result.PdkUpdates);
            // An unreadable catalog does not fail the scan: its original string goes into
            // SCAN_INVALID_CATALOG_LIST and one message into SCAN_ERROR_MESSAGES.
            Assert.Equal(new List<string> { missing.OriginalString }, result.ExtendedResults["SCAN_INVALID_CATALOG_LIST"]);
            Assert.Contains("could not be read", Assert.Single((List<string>)result.ExtendedResults["SCAN_ERROR_MESSAGES"]));
        }
    }
}
