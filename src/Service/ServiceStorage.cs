/*
 * Gives local and remote registry storage for the service's key under HKLM Services. Each getter
 * builds a new storage object on every access, so callers share no instance.
 */
using Torritix.Asimov.Configuration.RemoteStorage;
using Torritix.Asimov.Configuration.Storage;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Service
{
    public static class ServiceStorage
    {
        public static RegistryStorage ServiceRegistryStorage
        {
            get
            {
                return new RegistryStorage(REGISTRY_STORAGE_SERVICE_LOCATION);
            }
        }
        public static RemoteRegistryStorage RemoteServiceRegistryStorage
        {
            get
            {
                return new RemoteRegistryStorage(REGISTRY_STORAGE_SERVICE_LOCATION);
            }
        }
        private static readonly string REGISTRY_STORAGE_SERVICE_LOCATION = @"HKLM\SYSTEM\CurrentControlSet\Services\TorritixClientManagementService";
    }
}
