// Stand-in for the vendor framework's user settings library (Torritix.Asimov.UserSettings.Configuration
// and its Constants and Security parts): the settings classes, their registry key and the
// protection of secrets.
using System;
using System.Security;
using Torritix.Asimov.Configuration.Storage;
using Torritix.Asimov.FrameworkCore.Utility;

namespace Torritix.Asimov.UserSettings.Configuration
{
    public static class Settings
    {
        /// <summary>
        /// Encrypts the secret with AES under a key drawn from this machine's name.
        /// </summary>
        public static string EncyptSecureString(SecureString secureString)
        {
            return BlobHelper.CreateBlob(SecureStringUtil.ConvertSecureStringToString(secureString), Environment.MachineName);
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
        /// <summary>
        /// Encrypts the secret with AES under a key drawn from this machine's name and local.
        /// </summary>
        public static string Protect(SecureString secureString, bool local)
        {
            return BlobHelper.CreateBlob(SecureStringUtil.ConvertSecureStringToString(secureString), $"{Environment.MachineName}|local={local}");
        }
    }
}
