namespace PdfBatchEditor.Services
{
    /// <summary>
    /// Result of a license activation.
    /// </summary>
    public class LicenseActivationResult
    {
        /// <summary>
        /// When false, ErrorMessage carries the reason.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
