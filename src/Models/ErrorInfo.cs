namespace Torritix.DCF.UA.Bradbury.API.Models
{
    public class ErrorInfo
    {
        /// <summary>
        /// The full type name of the exception behind the error.
        /// </summary>
        public string Code { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// True when the caller may fix the input, or simply retry.
        /// </summary>
        public bool IsRecoverable { get; set; }
    }
}
