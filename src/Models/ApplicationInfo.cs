/*
 * Names the calling application and its version for each call.
 */
namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class ApplicationInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
