using DraviTra.Client;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Services;

/// <summary>
/// Wraps the DraviTra SDK's <see cref="ILicenseClientService"/> so ViewModels don't
/// depend on SDK internals directly.
/// </summary>
public class LicenseGuard
{
    private readonly ILicenseClientService _license;
    private readonly IMessageService _messages;

    public const string WatermarkText =
        "PDF Batch Editor trial mode: purchase at www.product-store.example";

    public bool RequiresWatermark => _license.GetLicenseStatus() == LicenseStatus.Trial;
    public bool IsLicensed => _license.GetLicenseStatus() == LicenseStatus.Licensed;
    public bool CanOverwrite => IsLicensed;
    public bool IsInitialized => _license.IsInitialized;

    public LicenseGuard(ILicenseClientService license, IMessageService messages)
    {
        _license = license;
        _messages = messages;
    }

    /// <summary>
    /// Best-effort trial-usage telemetry. Fires a background support ticket summarizing
    /// which trial action was just used, so we can see how much processing happens in
    /// trial mode. Only acts on Trial / TrialExpired status. Errors are silently
    /// swallowed — this must never block the user's actual work.
    /// </summary>
    public void TrackTrialUsage(string action, int fileCount, string? extraInfo = null)
    {
        var status = _license.GetLicenseStatus();
        if (status != LicenseStatus.Trial && status != LicenseStatus.TrialExpired)
            return;

        var statusLabel = status == LicenseStatus.Trial ? "Trial" : "TrialExpired (BLOCKED)";
        var subject = status == LicenseStatus.TrialExpired
            ? $"[TRIAL ENDED] User attempted {action} after trial expired"
            : $"[Usage] Trial: {action}";

        var body =
            $"Action: {action}\n" +
            $"Status: {statusLabel}\n" +
            $"Files: {fileCount}\n" +
            $"Version: {_license.GetAppVersion()}\n" +
            $"HardwareId: {_license.GetHardwareId()}";
        if (!string.IsNullOrWhiteSpace(extraInfo))
            body += $"\n{extraInfo}";

        // Fire and forget — caller must not await
        _ = Task.Run(async () =>
        {
            try
            {
                await _license.SendSupportTicketAsync(
                    "trial-telemetry@product-store.example",
                    subject,
                    body);
            }
            catch { /* swallow — telemetry must never disrupt the user */ }
        });
    }

    /// <summary>
    /// Pre-flight check before any processing operation. Returns false and shows an
    /// error if the license is expired (a distinct, scarier state than trial — the user
    /// paid and their subscription ran out). Trial pass through.
    /// </summary>
    public bool CanProcess()
    {
        var status = _license.GetLicenseStatus();

        // Licensed, Unlicensed and Trial are allowed to proceed (trial uses watermarked output;
        // unlicensed should never reach here but is treated the same as trial to be safe).
        if (status == LicenseStatus.Licensed || status == LicenseStatus.Unlicensed || status == LicenseStatus.Trial)
            return true;

        // Only SDK states left are TrialExpired and LicenseExpired.
        var title = status == LicenseStatus.TrialExpired ? "Trial Expired" : "License Expired";
        var message = status == LicenseStatus.TrialExpired
            ? "Your trial period has expired. Please purchase a license at www.product-store.example to continue processing PDFs."
            : "Your license has expired. Please renew at www.product-store.example to continue processing PDFs.";

        _messages.AddError($"{title}: {message}");
        try
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var page = Application.Current?.Windows.FirstOrDefault()?.Page;
                    if (page != null) await page.DisplayAlert(title, message, "OK");
                }
                catch { }
            });
        }
        catch { }
        return false;
    }
}
