/*
 * Holds three helpers: log-file setup for this sub-agent, conversion of secure-string credentials
 * into encrypted entries, and model conversion through JSON. Default configures the framework
 * defaults and then the rolling log file. EncryptPasswords edits its inputs in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.ServiceProcess;
using Torritix.Asimov.Configuration;
using Torritix.Asimov.Configuration.Provider;
using Torritix.Asimov.Configuration.RemoteStorage;
using Torritix.Asimov.Configuration.Storage;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.Utility;
using Torritix.Asimov.Logger;
using Torritix.Asimov.Logger.Appender;
using Torritix.Asimov.Logger.Filter;
using Torritix.Asimov.Logger.Layout;
using Torritix.Asimov.ServiceShell.Configuration;
using Torritix.Asimov.ServiceShell.Core;
using Torritix.Asimov.Update;
using Torritix.Asimov.UserSettings.Configuration;
using Torritix.Asimov.UserSettings.Configuration.Constants;
using Torritix.Asimov.UserSettings.Configuration.Security;
using Newtonsoft.Json;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy
{
    public static class BradburySubAgentLogger
    {

        public static readonly string DcfLogPathName = Path.Combine(FilePathUtility.LogPath, "BradburySubAgent.log");

        private static readonly Func<LoggingEvent, string> SERVICE_PATTERN = (loggingEvent) =>
        {
            string exceptionMessage = (loggingEvent.ExceptionObject?.ToString()).InsertNewlineIfStringNotNullOrEmpty();
            return $"[{loggingEvent.Timestamp:yy-MM-dd HH:mm:ss}] " +
            $"{{{loggingEvent.LoggerName.SanitizeString()}->{loggingEvent.Level}}} " +
            $"{loggingEvent.Message.SanitizeString().ObfuscateUserName(ServiceCfg.UserNameTracking.UserNames)}{exceptionMessage ?? ""}{(loggingEvent.ExceptionObject?.ToString()).SanitizeString()}";
        };

        public static void Default()
        {
            ConfigureConfiguration.Default();

            ConfigManager.Configure(typeof(Settings), new CacheProvider(SettingsStorage.SettingsRegistryStorage), true);
            DcfLogFileSetup();
        }
        public static void DcfLogFileSetup()
        {

            // DcfLogFileSetup binds Settings itself, so calling it alone still works. Through
            // Default, Settings is configured twice.
            ConfigManager.Configure(typeof(Settings), new CacheProvider(SettingsStorage.SettingsRegistryStorage), true);
            ConfigManager.Configure(typeof(Client), new CacheProvider(SettingsStorage.SettingsRegistryStorage), true);

            // The log rolls at 1024 × 990 = 1,013,760 bytes and keeps up to 10 files. It records
            // Debug through Fatal.
            LogManager.Configure(typeof(BradburySubAgentLogger).Assembly,
            new RollingFileAppender
            {
                File = DcfLogPathName,
                MaxFileSize = 1024 * 990, // 990KB
                MaxFileCount = 10,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = new PatternLayout(SERVICE_PATTERN) { IgnoresException = false },
                FilterList = { new LevelRangeFilter { LogLevelMax = LogLevel.Fatal, LogLevelMin = LogLevel.Debug } }
            });

        }

    }


    public class Encryption
    {
        /// <summary>
        /// It runs three independent steps, and each is skipped when its secure string is absent. A
        /// null proxyCredentials skips the proxy step. When a proxy password exists,
        /// proxyInfo.Credential must be non-null.
        /// </summary>
        public static void EncryptPasswords(ProxyInfo proxyInfo, Models.ProxyInfo proxyCredentials, Dictionary<string, object> extendedParameters, bool local = false)
        {
            SecureString proxyPassword = proxyCredentials?.Credential?.SecuredCredential;
            if (proxyPassword != null)
            {
                proxyInfo.Credential.EncryptedCredential = Settings.EncyptSecureString(proxyPassword);
            }

            SecureString biosPasswordSecureString = ExtendedParameters.GetValidExtendedParameter("SYSTEM_BIOSPASSWORD_SECURESTRING", extendedParameters) as SecureString;
            if (biosPasswordSecureString != null)
            {
                // The protected BIOS password replaces the secure-string entry. The local flag is
                // passed to RemoteSafeguard.Protect.
                extendedParameters["SYSTEM_BIOSPASSWORD"] = RemoteSafeguard.Protect(biosPasswordSecureString, local);
                extendedParameters.Remove("SYSTEM_BIOSPASSWORD_SECURESTRING");
            }

            SecureString biosPasswordBlobSecureString = ExtendedParameters.GetValidExtendedParameter("BIOS_PASSWORD_BLOB_SECURESTRING", extendedParameters) as SecureString;
            if (biosPasswordBlobSecureString != null)
            {
                string encryptionKey = ExtendedParameters.GetValidExtendedParameter("BIOS_PASSWORD_ENCRYPTION_KEY", extendedParameters) as string;
                // Without an encryption key string, no blob is made and the secure-string entry
                // stays in the dictionary.
                if (encryptionKey != null)
                {
                    extendedParameters["BIOS_PASSWORD_BLOB"] = BlobHelper.CreateBlob(SecureStringUtil.ConvertSecureStringToString(biosPasswordBlobSecureString), encryptionKey);
                    extendedParameters.Remove("BIOS_PASSWORD_BLOB_SECURESTRING");
                }
            }
        }
    }

    public static class Extensions<T, U>
    {
        /// <summary>
        /// Duplicates attributes between classes whose className and property names match. 
        /// Gets and then sets the deep copy of source.  Preferable to reflection because in needed
        /// class may go away.  Therefore better to make properties match and serialize to be ambivalent
        /// of class.
        /// </summary>
        public static U Cast(T sourceModel)
        {
            // Properties are matched by JSON name. Source properties with no match in U are
            // dropped, and U's unmatched properties keep their defaults. A null source serializes
            // to "null" and returns default(U).
            return JsonConvert.DeserializeObject<U>(JsonConvert.SerializeObject(sourceModel));
        }

    }
}
