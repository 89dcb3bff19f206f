/*
 * Holds a progress notification's byte and item counts, its sequence number, and the current
 * item's id and name.
 */
namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class DriverInstallationInfo
    {
        public long BytesDownloaded { get; set; }
        public long TotalBytesToDownload { get; set; }
        public int CurrentItem { get; set; }
        public int TotalItems { get; set; }
        public int ProgressSequence { get; set; }
        public string ProgressItemId { get; set; }
        public string ProgressItemName { get; set; }
    }
}
