using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using Newtonsoft.Json;
using ConfigManager = Torritix.Asimov.Configuration.ConfigManager;
using Torritix.Asimov.Configuration.Provider;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Plugin.Proxy;
using Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Tests
{
    /// <summary>
    /// The machine the tests run on: its folder, its registry and the service's state.
    /// </summary>
    internal static class Machine
    {
        internal static readonly string Home = Path.Combine(Path.GetTempPath(), "torritix-tests-" + Guid.NewGuid().ToString("N"));

        internal static readonly ApplicationInfo App = new ApplicationInfo { Name = "Test App", Version = "1.0" };

        [ModuleInitializer]
        internal static void SetHome()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("TORRITIX_HOME", Home);
        }

        /// <summary>
        /// Installs the service with the given Start value (none when null), as the program binds
        /// it, and stops the service if it runs.
        /// </summary>
        internal static void Reset(int? start = 3)
        {
            var values = new Dictionary<string, object> { ["DisplayName"] = "Torritix Client Management Service" };
            if (start != null)
            {
                values["Start"] = start;
            }
            File.WriteAllText(Path.Combine(Home, "registry.json"), JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                [@"HKLM\SYSTEM\CurrentControlSet\Services\TorritixClientManagementService"] = values
            }));
            ConfigManager.Configure(typeof(ServiceProperties), new CacheProvider(ServiceStorage.ServiceRegistryStorage), true);
            using (var controller = new ServiceController("TorritixClientManagementService"))
            {
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                }
            }
        }

        /// <summary>
        /// Writes a catalog of packages with new ids, each with a small file beside it.
        /// </summary>
        internal static Uri WriteCatalog(params string[] names)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Home, "catalogs", Guid.NewGuid().ToString("N"))).FullName;
            var packages = names.Select(name => new { ReleaseId = Guid.NewGuid().ToString("N"), Name = name, File = name + ".pkg" }).ToList();
            packages.ForEach(package => File.WriteAllText(Path.Combine(folder, package.File), "package " + package.Name));
            string catalog = Path.Combine(folder, "catalog.json");
            File.WriteAllText(catalog, JsonConvert.SerializeObject(packages));
            return new Uri(catalog);
        }
    }

    /// <summary>
    /// Records the events of BradburyOperations.RaiseProgressChangedEventProxy while it lives. The
    /// library reuses one args object for an operation, so what each event said is kept as it came.
    /// </summary>
    internal sealed class Events : IDisposable
    {
        internal readonly List<(string ClientRequestID, bool IsFinalResponse, OperationProgressChangedEventArgs Args)> Seen = new();

        internal Action<OperationProgressChangedEventArgs> OnEvent;

        internal Events()
        {
            BradburyOperations.RaiseProgressChangedEventProxy += Handle;
        }

        internal OperationProgressChangedEventArgs Final
        {
            get { return Seen.Single(seen => seen.IsFinalResponse).Args; }
        }

        private void Handle(object sender, OperationProgressChangedEventArgs e)
        {
            Seen.Add((e.ClientRequestID, e.IsFinalResponse, e));
            OnEvent?.Invoke(e);
        }

        public void Dispose()
        {
            BradburyOperations.RaiseProgressChangedEventProxy -= Handle;
        }
    }
}
