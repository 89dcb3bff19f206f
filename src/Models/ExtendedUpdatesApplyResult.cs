/*
 * Lists an apply's results, one entry per package, each pairing the package with its result code.
 */
using System.Collections.Generic;

namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class ExtendedUpdatesApplyResult
    {
        public List<ExtensibleUpdateComponentApplyResult> UpdateComponentApplyResultList { get; set; }
    }

    public class ExtensibleUpdateComponentApplyResult
    {
        public TorritixUpdatePackageInfo UpdateComponent { get; set; }
        /// <summary>
        /// 0 when the package was applied.
        /// </summary>
        public int Code { get; set; }
    }
}
