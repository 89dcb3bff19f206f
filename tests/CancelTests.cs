/*
 * Checks how a scan run through BradburyOperations ends when it is cancelled from an event handler
 * or stopped with the service, and what last-check time a finished scan leaves. Each test resets
 * Machine, writes its own catalog and passes the precheck first.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Xunit;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Tests
{
    public class CancelTests
    {
        [Fact]
        public async Task ScanCancelledFromAProgressHandlerEndsWithoutAnError()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("BIOS", "Audio");
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan", Machine.App, null, catalog));
            using var events = new Events();
            // The handler runs on every event the scan raises, so the first progress event already
            // asks for the cancel; Wait blocks until that cancel call's task completes.
            events.OnEvent = e => BradburyOperations.CancelCurrentOperation("cancel", Machine.App).Wait();

            var result = await BradburyOperations.GetApplicableUpdatesDataAsync("scan", Machine.App, null, catalog);

            // A cancel asked for by a client gives a null result and a final event marked as
            // cancelled with no error, unlike the service stop below, which reports one.
            Assert.Null(result);
            Assert.True(events.Final.IsCancellationRequested);
            Assert.Null(events.Final.ErrorInfo);
        }

        [Fact]
        public async Task ServiceStoppedDuringAScanCancelsItRecoverably()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("BIOS", "Audio");
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan", Machine.App, null, catalog));
            using var events = new Events();
            using var controller = new ServiceController("TorritixClientManagementService");
            events.OnEvent = e =>
            {
                // Only the first event stops the service; after it the status is no longer
                // Running, so later events don't call Stop again.
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                }
            };

            Assert.Null(await BradburyOperations.GetApplicableUpdatesDataAsync("scan", Machine.App, null, catalog));

            Assert.EndsWith(".UpdateOperationCancellationException", events.Final.ErrorInfo.Code);
            Assert.Equal(Constants.CancelMessage, events.Final.ErrorInfo.Message);
            Assert.True(events.Final.ErrorInfo.IsRecoverable);
            Assert.Equal(ServiceControllerStatus.Stopped, controller.Status);
            // Cleared so that nothing the next precheck raises can stop the service again.
            events.OnEvent = null;
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("next", Machine.App));
        }

        [Fact]
        public async Task LastCheckIsTheTimeOfTheLastScan()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("BIOS");
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan", Machine.App, null, catalog));
            DateTime before = DateTime.Now;
            await BradburyOperations.GetApplicableUpdatesDataAsync("scan", Machine.App, null, catalog);
            DateTime after = DateTime.Now;

            DateTime lastCheck = await BradburyOperations.GetLastCheckForUpdate("last", Machine.App);

            // InRange compares ticks without regard to DateTime.Kind, so the last check must be a
            // local time taken during the scan.
            Assert.InRange(lastCheck, before, after);
        }
    }
}
