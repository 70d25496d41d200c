using System;
using System.Threading.Tasks;

namespace DraviTra.Client
{
    /// <summary>
    /// نتيجة التحقق من الترخيص في وضع أوفلاين
    /// </summary>
    public class OfflineValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        public string ProductName { get; set; }
        public int ProductId { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string Email { get; set; }
        public string[] Features { get; set; }
        public string Version { get; set; }
        public bool IsExpired { get; set; }
        public bool HardwareMismatch { get; set; }
    }

    /// <summary>
    /// نتيجة التحقق الذكي (يدعم Online و Offline)
    /// </summary>
    public class SmartValidationResult
    {
        public bool IsValid { get; set; }
        /// <summary>
        /// Defaults to an empty string, so Status is not null unless a caller sets it. The other
        /// strings start as null.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// Features starts as null, not an empty array, so check it before enumerating.
        /// </summary>
        public string[] Features { get; set; }
        public bool WasOffline { get; set; }
        public string ErrorMessage { get; set; }
        public string ProductName { get; set; }
        public string ServerVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
    }

    /// <summary>
    /// نتيجة عملية إلغاء التفعيل
    /// </summary>
    public class DeactivationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Independent of Success; the two flags can differ in one result.
        /// </summary>
        public bool ServerNotified { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// عدد مقاعد الاستخدام المرتبطة بمفتاح التفعيل
    /// </summary>
    public class SeatUsage
    {
        public int CurrentSeats { get; set; }
        /// <summary>
        /// Null means no seat limit is set; Remaining then also returns null.
        /// </summary>
        public int? MaxSeats { get; set; }
        public bool HasCapacity { get; set; }
        public bool IsUnlimited { get; set; }
        /// <summary>
        /// Null when unlimited or when no maximum is set. Otherwise it is clamped at zero: MaxSeats
        /// 5 with CurrentSeats 7 gives 0, and with CurrentSeats 3 gives 2.
        /// </summary>
        public int? Remaining => IsUnlimited || MaxSeats == null
            ? null
            : Math.Max(0, MaxSeats.Value - CurrentSeats);
    }

    /// <summary>
    /// واجهة العميل الرئيسية للتعامل مع نظام التفعيل DraviTra.Client
    /// </summary>
    public interface IDraviTraClient
    {
        string GetVersion();
        string GenerateHardwareId();

        Task<ActivationResult> ActivateAsync(string activationKey, string email, string hardwareId, string productName, string version = null);
        Task<bool> ValidateAsync(string activationKey, string hardwareId);
        Task<bool> DeactivateAsync(string activationKey, string hardwareId, string productName);
        /// <summary>
        /// planId and validityDays pass null when omitted.
        /// </summary>
        Task<string> GenerateActivationKeyAsync(string productName, string email, int? planId = null, int? validityDays = null);
        Task SendSupportTicketAsync(string productName, string email, string subject, string message);
        /// <summary>
        /// يرجع نصاً (قد يكون فارغاً) بالميزات المفعَّلة/المقبولة لمفتاح الترخيص.
        /// </summary>
        Task<string> GetLicensedFeaturesCsvAsync(string activationKey);
        Task<SeatUsage> GetSeatUsageAsync(string activationKey);
        IDraviTraClient WithBaseUrl(string baseUrl);

        /// <summary>
        /// يتحقق من الترخيص محلياً باستخدام كود Offline و Hardware ID بدون اتصال بالإنترنت.
        /// </summary>
        OfflineValidationResult ValidateOffline(string offlineCode, string hardwareId);

        /// <summary>
        /// التحقق الذكي: يستخدم عبر الإنترنت مبدئياً، وإذا فشل يتحول إلى التحقق المحلي (Offline).
        /// </summary>
        Task<SmartValidationResult> ValidateSmartAsync(string activationKeyOrOfflineCode, string hardwareId, string productName = null);

        /// <summary>
        /// إلغاء تفعيل الترخيص.
        /// </summary>
        Task<DeactivationResult> DeactivateSmartAsync(string activationKeyOrOfflineCode, string hardwareId, string productName);
    }
}
