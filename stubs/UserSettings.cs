// Stand-in for the vendor framework's user settings library (Torritix.Asimov.UserSettings.Configuration
// and its Constants and Security parts): the settings classes, their registry key and the
// protection of secrets.
using System;
using System.Security;
using Torritix.Asimov.Configuration.Storage;

namespace Torritix.Asimov.UserSettings.Configuration
{
    public static class Settings
    {
        public static string EncyptSecureString(SecureString secureString)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The client's settings; bound to the settings key like Settings.
    /// </summary>
    public static class Client
    {
    }
}

namespace Torritix.Asimov.UserSettings.Configuration.Constants
{
    public static class SettingsStorage
    {
        public static RegistryStorage SettingsRegistryStorage
        {
            get { return new RegistryStorage(@"HKLM\SOFTWARE\Torritix\UserSettings"); }
        }
    }
}

namespace Torritix.Asimov.UserSettings.Configuration.Security
{
    public static class RemoteSafeguard
    {
        public static string Protect(SecureString secureString, bool local)
        {
            throw new NotImplementedException();
        }
    }
}
