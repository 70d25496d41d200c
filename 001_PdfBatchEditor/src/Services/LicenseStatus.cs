namespace PdfBatchEditor.Services;

/// <summary>
/// Licence state returned by <see cref="ILicenseClientService.GetLicenseStatus"/>.
/// </summary>
public enum LicenseStatus
{
    Unlicensed,
    Trial,
    TrialExpired,
    Licensed,
    Expired,
    LicenseExpired = Expired
}
