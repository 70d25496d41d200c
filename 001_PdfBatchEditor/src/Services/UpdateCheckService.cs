using System.Net.Http.Json;

namespace PdfBatchEditor.Services;

/// <summary>
/// A newer version announced at the update address.
/// </summary>
public record UpdateInfo(string Version, string DownloadUrl);

/// <summary>
/// Asks the update address (ILicenseClientService.GetUpdateUrl) for the latest version as JSON
/// { "version": "x.y.z", "downloadUrl": "…" }. Anything else — offline, no such document, an
/// older or dismissed version — leaves AvailableUpdate null without a word.
/// </summary>
public class UpdateCheckService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly ILicenseClientService _licenseService;
    private string? _dismissedVersion;

    public UpdateCheckService(ILicenseClientService licenseService)
    {
        _licenseService = licenseService;
    }

    public UpdateInfo? AvailableUpdate { get; private set; }

    /// <summary>
    /// A manual check also offers a version the user dismissed before.
    /// </summary>
    public async Task CheckAsync(bool manual)
    {
        AvailableUpdate = null;
        try
        {
            var latest = await Http.GetFromJsonAsync<UpdateInfo>(_licenseService.GetUpdateUrl(),
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            if (latest is null || !Version.TryParse(latest.Version, out var available)
                || !Version.TryParse(_licenseService.GetAppVersion(), out var current)
                || available <= current
                || (!manual && latest.Version == _dismissedVersion))
                return;
            AvailableUpdate = latest;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UpdateCheck] {ex.Message}");
        }
    }

    public void DismissCurrent()
    {
        _dismissedVersion = AvailableUpdate?.Version;
        AvailableUpdate = null;
    }
}
