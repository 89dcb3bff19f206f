// Stand-in for the vendor framework's configuration library (Torritix.Asimov.Configuration and its
// Provider, Storage and RemoteStorage parts). The Windows registry it reads is stood in for by the
// file registry.json in the machine folder, laid out as { "<key path>": { "<value name>": value } }.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torritix.Asimov.Configuration.Provider;
using Torritix.Asimov.FrameworkCore.Utility;

namespace Torritix.Asimov.Configuration
{
    /// <summary>
    /// Binds each config class to the provider that serves its values.
    /// </summary>
    public static class ConfigManager
    {
        private static readonly ConcurrentDictionary<Type, CacheProvider> _Bindings = new ConcurrentDictionary<Type, CacheProvider>();

        /// <summary>
        /// Binds configType to provider. A later call replaces the binding, and with it whatever
        /// the earlier provider had cached. The flag is taken for the framework's signature only.
        /// </summary>
        public static void Configure(Type configType, CacheProvider provider, bool flag)
        {
            _Bindings[configType] = provider;
        }

        /// <summary>
        /// The handler reads through whatever provider is bound to configType when it reads.
        /// </summary>
        public static ConfigHandler GetHandler(Type configType)
        {
            return new ConfigHandler(configType);
        }

        internal static CacheProvider GetProvider(Type configType)
        {
            _Bindings.TryGetValue(configType, out CacheProvider provider);
            return provider;
        }
    }

    public class ConfigHandler
    {
        private readonly Type _ConfigType;

        internal ConfigHandler(Type configType)
        {
            _ConfigType = configType;
        }

        /// <summary>
        /// Reads the value named after the calling property, converted to T, or defaultValue when
        /// nothing is bound or no storage holds the value.
        /// </summary>
        public ConfigValue<T> Get<T>(T defaultValue, [CallerMemberName] string name = null)
        {
            JToken value = ConfigManager.GetProvider(_ConfigType)?.Read(name);
            return new ConfigValue<T>(value == null ? defaultValue : value.ToObject<T>());
        }
    }

    public class ConfigValue<T>
    {
        private readonly T _Value;

        internal ConfigValue(T value)
        {
            _Value = value;
        }

        public static explicit operator T(ConfigValue<T> configValue)
        {
            return configValue._Value;
        }
    }

    /// <summary>
    /// One progress tick of the service's running operation.
    /// </summary>
    public class OperationProgressChangedEventArgs : EventArgs
    {
        public long BytesDownloaded { get; set; }
        public long TotalBytesToDownload { get; set; }
        public int CurrentItem { get; set; }
        public int TotalItems { get; set; }
        public int ProgressSequence { get; set; }
        public int StageCompletion { get; set; }
        public int Completion { get; set; }
        public string ProgressItemId { get; set; }
        public string ProgressItemName { get; set; }
        public string OperationCategory { get; set; }
        public string OperationId { get; set; }
        public string OperationName { get; set; }
        public string Stage { get; set; }
        public bool CancelRequested { get; set; }
        public bool Canceled { get; set; }
    }
}

namespace Torritix.Asimov.Configuration.Provider
{
    using Torritix.Asimov.Configuration.Storage;

    /// <summary>
    /// Answers from the first storage that holds a value, and keeps each value once it has read it.
    /// </summary>
    public class CacheProvider
    {
        private readonly ConfigStorage[] _Storages;
        private readonly ConcurrentDictionary<string, JToken> _Cache = new ConcurrentDictionary<string, JToken>();

        public CacheProvider(params ConfigStorage[] storages)
        {
            _Storages = storages;
        }

        internal JToken Read(string name)
        {
            if (_Cache.TryGetValue(name, out JToken cached))
            {
                return cached;
            }
            foreach (ConfigStorage storage in _Storages)
            {
                JToken value = storage.Read(name);
                if (value != null)
                {
                    return _Cache.GetOrAdd(name, value);
                }
            }
            return null;
        }
    }
}

namespace Torritix.Asimov.Configuration.Storage
{
    public abstract class ConfigStorage
    {
        /// <summary>
        /// The stored value, or null for no value.
        /// </summary>
        internal abstract JToken Read(string name);
    }

    /// <summary>
    /// The values of one registry key, read from registry.json. A missing file, key or value
    /// means no value; names are matched ignoring case, as the registry does.
    /// </summary>
    public class RegistryStorage : ConfigStorage
    {
        private readonly string _KeyPath;

        public RegistryStorage(string keyPath)
        {
            _KeyPath = keyPath;
        }

        internal override JToken Read(string name)
        {
            string registryFile = Path.Combine(FilePathUtility.Home, "registry.json");
            if (!File.Exists(registryFile))
            {
                return null;
            }
            JObject key = JObject.Parse(File.ReadAllText(registryFile)).GetValue(_KeyPath, StringComparison.OrdinalIgnoreCase) as JObject;
            JToken value = key?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return value == null || value.Type == JTokenType.Null ? null : value;
        }
    }
}

namespace Torritix.Asimov.Configuration.RemoteStorage
{
    using Torritix.Asimov.Configuration.Storage;

    /// <summary>
    /// A registry key of a remote machine; this machine stands in for it.
    /// </summary>
    public class RemoteRegistryStorage : RegistryStorage
    {
        public RemoteRegistryStorage(string keyPath) : base(keyPath)
        {
        }
    }
}
