using System.Collections.Generic;

namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class ExtendedApplicableUpdatesData
    {
        public List<TorritixUpdatePackageInfo> PdkUpdates { get; set; }
        /// <summary>
        /// The scan's lists of up-to-date packages, diagnostic messages and failed catalogs.
        /// </summary>
        public Dictionary<string, object> ExtendedResults { get; set; } = new Dictionary<string, object>();
    }
}
