/*
 * Lists a download's results, one entry per package, each pairing the package with its code.
 */
using System.Collections.Generic;

namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class UpdatesDownloadResult
    {
        public List<UpdateComponentDownloadResult> UpdateComponentDownloadResultList { get; set; }
    }

    public class UpdateComponentDownloadResult
    {
        public TorritixUpdatePackageInfo UpdateComponent { get; set; }
        /// <summary>
        /// 0 when the package was downloaded.
        /// </summary>
        public int Code { get; set; }
    }
}
