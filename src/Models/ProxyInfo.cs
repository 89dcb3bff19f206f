using System.Security;

namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class ProxyInfo
    {
        public ProxyCredential Credential { get; set; }
    }

    public class ProxyCredential
    {
        /// <summary>
        /// The proxy password; it is passed on to the service only in protected form.
        /// </summary>
        public SecureString SecuredCredential { get; set; }
    }
}
