/*
 * Identifies an update package by its release id and name.
 */
namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class TorritixUpdatePackageInfo
    {
        public string ReleaseId { get; set; }
        public string Name { get; set; }
    }
}
