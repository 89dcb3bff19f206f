/*
 * Reads the service state through CheckServiceStateAsync, both while idle and from inside a
 * running scan, and checks that the log masks the user name in an operation's owner.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torritix.DCF.UA.Bradbury.API.Models;
using Xunit;
using ServiceStates = Torritix.Asimov.ServiceShell.Core.ServiceStateMonitor.ServiceStates;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Tests
{
    public class ServiceStateTests
    {
        [Fact]
        public async Task StateIsReadIdleAndWhileBusy()
        {
            Machine.Reset();
            CurrentProgressInfo idle = await BradburyOperations.CheckServiceStateAsync();
            Assert.True(idle.IsSuccess);
            Assert.Equal(ServiceStates.Available, idle.ServiceState);
            Assert.Null(idle.OperationProgressInfo);

            var catalog = Machine.WriteCatalog("BIOS", "Audio");
            CurrentProgressInfo busy = null;
            using var events = new Events();
            // ??= limits the query to the first event; blocking on Result inside the handler reads
            // the state while the scan is still running.
            events.OnEvent = e => busy ??= BradburyOperations.CheckServiceStateAsync().Result;
            await BradburyOperations.GetApplicableUpdatesDataAsync("scan", Machine.App, null, catalog);

            Assert.True(busy.IsSuccess);
            Assert.Equal(ServiceStates.Busy, busy.ServiceState);
            Assert.Equal("Test App", busy.OperationProgressInfo.OperationInfo.Owner);
            Assert.Equal("Scan", busy.OperationProgressInfo.OperationInfo.OperationCategory);
            // TotalItems is 2 because the catalog holds two packages.
            Assert.Equal(2, busy.OperationProgressInfo.DriverInstallationInfo.TotalItems);
        }

        [Fact]
        public void LogHoldsTheCallsLineWithTheUserNameMasked()
        {
            Machine.Reset();
            string marker = Guid.NewGuid().ToString("N");

            // The owner name starts with the current user name, and the marker makes this log line
            // unique.
            BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("log", new ApplicationInfo { Name = Environment.UserName + " " + marker, Version = "1.0" });

            string line = File.ReadLines(BradburySubAgentLogger.DcfLogPathName).Single(l => l.Contains("Started Operation Name = GetApplicableUpdatesDataAsyncPrecheck") && l.Contains(marker));
            // The user name is replaced by four asterisks and the rest of the owner is kept; the
            // next check also rejects the name in any letter case.
            Assert.Contains("Owner = **** " + marker, line);
            Assert.DoesNotContain(Environment.UserName, line, StringComparison.OrdinalIgnoreCase);
        }
    }
}
