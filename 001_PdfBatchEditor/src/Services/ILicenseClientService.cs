/*
 * Declares the licence contract that LicenseClientService implements: events for status changes
 * and available updates, an initialization flag and task, async activation, validation and
 * deactivation, and synchronous getters for status, hardware id, version and update URL.
 */
namespace PdfBatchEditor.Services;

/// <summary>
/// Licence activation, validation and trial state, implemented by <see cref="LicenseClientService"/>.
/// </summary>
public interface ILicenseClientService
{
    /// <summary>
    /// Carries no status, so handlers must query it again, for example through GetLicenseStatus.
    /// </summary>
    event EventHandler? LicenseStatusChanged;
    event EventHandler<string>? UpdateAvailable;
    bool IsInitialized { get; }

    Task InitializeAsync();
    Task<LicenseActivationResult> ActivateLicenseAsync(string activationKey, string email);
    Task<bool> IsLicenseValidAsync();
    Task<bool> DeactivateLicenseAsync();
    Task<LicenseDetails?> GetLicenseDetailsAsync();
    Task<string> GetLicenseEmailAsync();
    Task<DateTime?> GetTrialExpirationDateAsync();
    Task<bool> SendSupportTicketAsync(string email, string subject, string message);
    LicenseStatus GetLicenseStatus();
    string GetHardwareId();
    string GetAppVersion();
    string GetUpdateUrl();
}
