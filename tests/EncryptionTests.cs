/*
 * Checks that passwords given as SecureString values are turned into protected strings before they
 * leave the plugin, and that scan logs leave them out. Proxy passwords are covered, along with
 * BIOS password entries in the extended parameters, both directly through
 * Encryption.EncryptPasswords and through a full scan. The scan tests call Machine.Reset and
 * Machine.WriteCatalog first, then run the precheck before the scan, as every test of this kind
 * does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using Torritix.DCF.UA.Bradbury.API.Models;
using Xunit;
using UpdateProxyInfo = Torritix.Asimov.Update.ProxyInfo;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Tests
{
    public class EncryptionTests
    {
        private static SecureString Secure(string text)
        {
            // NetworkCredential with an empty user name is used only as a quick way to build a
            // SecureString from plain text through its SecurePassword property.
            return new NetworkCredential(string.Empty, text).SecurePassword;
        }

        private static ProxyInfo Proxy(string password)
        {
            // Only SecuredCredential is set, so any encrypted value found later must have come
            // from this password.
            return new ProxyInfo { Credential = new ProxyCredential { SecuredCredential = Secure(password) } };
        }

        [Fact]
        public void ProxyPasswordIsEncrypted()
        {
            ProxyInfo proxyCredentials = Proxy("proxy-secret");
            // The test model is cast to the update library's ProxyInfo; EncryptPasswords reads the
            // secure password from the second argument and fills in the first.
            UpdateProxyInfo proxyInfo = Extensions<ProxyInfo, UpdateProxyInfo>.Cast(proxyCredentials);

            // The null third argument means there are no extended parameters to process here.
            Encryption.EncryptPasswords(proxyInfo, proxyCredentials, null);

            Assert.False(string.IsNullOrEmpty(proxyInfo.Credential.EncryptedCredential));
            // The plain password must not appear anywhere in the result, not just be absent as a
            // whole value.
            Assert.DoesNotContain("proxy-secret", proxyInfo.Credential.EncryptedCredential);
        }

        [Fact]
        public void BiosPasswordsAreSwappedForProtectedValues()
        {
            // Both BIOS entries end in _SECURESTRING and come with an encryption key, so both
            // should be replaced.
            var withKey = new Dictionary<string, object>
            {
                ["SYSTEM_BIOSPASSWORD_SECURESTRING"] = Secure("bios-secret"),
                ["BIOS_PASSWORD_BLOB_SECURESTRING"] = Secure("blob-secret"),
                ["BIOS_PASSWORD_ENCRYPTION_KEY"] = "blob-key"
            };
            SecureString withoutKeyBlob = Secure("blob-secret");
            var withoutKey = new Dictionary<string, object> { ["BIOS_PASSWORD_BLOB_SECURESTRING"] = withoutKeyBlob };

            Encryption.EncryptPasswords(null, null, withKey);
            Encryption.EncryptPasswords(null, null, withoutKey);

            // Each _SECURESTRING key is replaced by its name without the suffix, for example
            // SYSTEM_BIOSPASSWORD_SECURESTRING becomes SYSTEM_BIOSPASSWORD; the key entry stays as
            // it was.
            Assert.Equal(new[] { "BIOS_PASSWORD_BLOB", "BIOS_PASSWORD_ENCRYPTION_KEY", "SYSTEM_BIOSPASSWORD" }, withKey.Keys.Order());
            Assert.DoesNotContain("bios-secret", (string)withKey["SYSTEM_BIOSPASSWORD"]);
            Assert.DoesNotContain("blob-secret", (string)withKey["BIOS_PASSWORD_BLOB"]);
            // Without BIOS_PASSWORD_ENCRYPTION_KEY the blob entry is left alone: still one entry,
            // holding the very same SecureString instance.
            Assert.Same(withoutKeyBlob, Assert.Single(withoutKey).Value);
        }

        [Fact]
        public async Task ScanWithCredentialsSucceedsAndPassesOnlyTheProtectedPassword()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("BIOS");
            var extendedParameters = new Dictionary<string, object> { ["SYSTEM_BIOSPASSWORD_SECURESTRING"] = Secure("bios-secret") };
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck("scan", Machine.App, Proxy("proxy-secret"), catalog, extendedParameters));

            var result = await BradburyOperations.GetApplicableUpdatesDataAsync("scan", Machine.App, Proxy("proxy-secret"), catalog, extendedParameters);

            Assert.Single(result.PdkUpdates);
            // The scan rewrites the caller's dictionary in place, so after it returns only the
            // renamed, protected entry is left.
            Assert.Equal("SYSTEM_BIOSPASSWORD", Assert.Single(extendedParameters).Key);
        }

        [Fact]
        public async Task ScanLogsItsParametersWithoutThePasswordValues()
        {
            Machine.Reset();
            var catalog = Machine.WriteCatalog("BIOS");
            string requestId = Guid.NewGuid().ToString("N");
            // A fresh random key can be searched for in the log without matching text from other
            // tests.
            string key = Guid.NewGuid().ToString("N");
            var extendedParameters = new Dictionary<string, object> { ["BIOS_PASSWORD_BLOB_SECURESTRING"] = Secure("blob-secret"), ["BIOS_PASSWORD_ENCRYPTION_KEY"] = key };
            Assert.True(BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck(requestId, Machine.App, null, catalog, extendedParameters));

            await BradburyOperations.GetApplicableUpdatesDataAsync(requestId, Machine.App, null, catalog, extendedParameters);

            // Single fails if the request id appears on no log line or on more than one.
            string line = File.ReadLines(BradburySubAgentLogger.DcfLogPathName).Single(l => l.Contains("clientRequestID = " + requestId));
            // The key's name still appears as the start of a dictionary pair, while its value must
            // not.
            Assert.Contains("{BIOS_PASSWORD_ENCRYPTION_KEY,", line);
            Assert.DoesNotContain(key, line);
        }
    }
}
