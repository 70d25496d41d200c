/*
 * Holds one license's activation key, email, hardware id and dates, with two read-only properties
 * that shorten the key and hardware id for display.
 */
namespace PdfBatchEditor.Services
{
    /// <summary>
    /// License information.
    /// </summary>
    public class LicenseDetails
    {
        public string ActivationKey { get; set; } = string.Empty;
        /// <summary>
        /// Keys of 8 characters or fewer show whole; a 20-character key shows its first 4 and last
        /// 4 around "...".
        /// </summary>
        public string MaskedActivationKey { get => ActivationKey.Length <= 8 ? ActivationKey : $"{ActivationKey.Substring(0, 4)}...{ActivationKey.Substring(ActivationKey.Length - 4)}"; }
        public string Email { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
        /// <summary>
        /// Ids up to 16 characters show whole; longer ones keep 8 at each end.
        /// </summary>
        public string TruncatedHardwareId { get => HardwareId.Length <= 16 ? HardwareId : $"{HardwareId.Substring(0, 8)}...{HardwareId.Substring(HardwareId.Length - 8)}"; }
        public DateTime ActivationDate { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
