/*
 * Exercises the ways the scan precheck can fail: bad input, a service that is missing or disabled,
 * blocking service states, and a service already busy with another operation. A failing precheck
 * returns false and also raises a final progress event that carries the ErrorInfo.
 * FailedScanPrecheck captures that event with an Events recorder that lives only for the call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Asimov.ServiceShell;
using Torritix.DCF.UA.Bradbury.API.Models;
using Xunit;
using ServiceStates = Torritix.Asimov.ServiceShell.Core.ServiceStateMonitor.ServiceStates;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Tests
{
    public class PrecheckTests
    {
        private static ErrorInfo FailedScanPrecheck(string clientRequestID, ApplicationInfo appInfo)
        {
            // The recorder unsubscribes when the method returns, so events from later calls are
            // not mixed in.
            using var events = new Events();
            Assert.False(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck(clientRequestID, appInfo));
            // Final also asserts that exactly one final event was raised for the precheck.
            Assert.True(events.Final.IsFinalResponse);
            return events.Final.ErrorInfo;
        }

        [Fact]
        public void BadInputGivesARecoverableArgumentError()
        {
            Machine.Reset();

            // A request id made only of whitespace counts as invalid input.
            ErrorInfo error = FailedScanPrecheck(" ", Machine.App);

            Assert.Equal("System.ArgumentException", error.Code);
            Assert.Equal(Constants.InvalidInputMessage, error.Message);
            Assert.True(error.IsRecoverable);
        }

        [Fact]
        public void ServiceThatIsNotInstalledOrDisabledIsReported()
        {
            // Leaving out the Start value reads as "not installed", while Start 4 reads as
            // disabled, which is not recoverable.
            Machine.Reset(start: null);
            Assert.EndsWith(".ServiceNotInstalledException", FailedScanPrecheck("check", Machine.App).Code);

            Machine.Reset(start: 4);
            ErrorInfo disabled = FailedScanPrecheck("check", Machine.App);
            Assert.EndsWith(".ServiceDisabledException", disabled.Code);
            Assert.False(disabled.IsRecoverable);
        }

        [Theory]
        [InlineData(ServiceStates.RebootPending, "RebootPendingException")]
        [InlineData(ServiceStates.SelfUpdate, "SelfUpdateException")]
        [InlineData(ServiceStates.ChainedUpdate, "ChainedUpdateException")]
        [InlineData(ServiceStates.Oobe, "ServiceBlockedException")]
        public void BlockingStatesGiveTheirOwnError(ServiceStates state, string exception)
        {
            Machine.Reset();
            // A first precheck is run and asserted to succeed before the state is forced, so the
            // later failure can only come from the state that was entered.
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("start", Machine.App));
            TorritixClientManagementService.Enter(state);

            ErrorInfo error = FailedScanPrecheck("check", Machine.App);

            // Code holds the full exception type name; Oobe is reported as ServiceBlockedException
            // rather than by a name of its own.
            Assert.Equal("Torritix.Asimov.FrameworkCore." + exception, error.Code);
            Assert.Contains("CurrentServiceState: " + state, error.Message);
        }

        [Fact]
        public async Task PrecheckDuringAnOperationReportsTheServiceBusyWithItsProgress()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("BIOS");
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan", Machine.App, null, catalog));
            using var events = new Events();
            bool? precheck = null;
            // The nested precheck runs inside the scan's first event; the null guard keeps it to
            // one call, and the "scan" filter ignores the event the nested call raises itself.
            events.OnEvent = e =>
            {
                if (e.ClientRequestID == "scan" && precheck == null)
                {
                    precheck = BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("check", new ApplicationInfo { Name = "Other App", Version = "2.0" });
                }
            };

            await BradburyOperations.GetApplicableUpdatesDataAsync("scan", Machine.App, null, catalog);

            Assert.False(precheck);
            ErrorInfo busy = events.Seen.Single(seen => seen.ClientRequestID == "check").Args.ErrorInfo;
            Assert.Equal("Torritix.Asimov.FrameworkCore.ServiceBusyException", busy.Code);
            // The busy message names the owner of the running operation and its progress, here the
            // Items stage with the single package from the catalog.
            Assert.Contains("Owner = Test App, Version = 1.0", busy.Message);
            Assert.Contains("Stage = Items", busy.Message);
            Assert.Contains("TotalItems = 1", busy.Message);
        }
    }
}
