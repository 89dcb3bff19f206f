/*
 * Exposes the service's configured Start value (-1 when unset, which ServiceManager treats as not
 * installed) and DisplayName (empty when unset).
 */
using Torritix.Asimov.Configuration;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Service
{
    public static class ServiceProperties
    {
        private static readonly ConfigHandler _ConfigHandler = ConfigManager.GetHandler(typeof(ServiceProperties));

        public static ConfigValue<int> Start
        {
            get { return _ConfigHandler.Get(-1); }
        }

        public static ConfigValue<string> DisplayName
        {
            get { return _ConfigHandler.Get(string.Empty); }
        }
    }
}
