/*
 * Names an operation by owner, category, id and name.
 */
namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class OperationInfo
    {
        public string Owner { get; set; }
        public string OperationCategory { get; set; }
        public string OperationId { get; set; }
        public string OperationName { get; set; }
    }
}
