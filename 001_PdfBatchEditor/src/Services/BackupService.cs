namespace PdfBatchEditor.Services;

/// <summary>
/// Copies the originals into a time-stamped folder before a run overwrites them.
/// </summary>
public class BackupService
{
    private readonly SettingsService _settingsService;

    public BackupService(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public bool BackupEnabled { get; set; } = true;

    /// <summary>
    /// Empty means the default folder under the app data.
    /// </summary>
    public string BackupRootFolder { get; set; } = string.Empty;

    public string GetEffectiveBackupRoot() =>
        string.IsNullOrWhiteSpace(BackupRootFolder)
            ? Path.Combine(_settingsService.GetAppDataDirectory(), "backups")
            : BackupRootFolder;

    /// <summary>
    /// Returns the folder holding the copies, or null when backups are off or the copy failed.
    /// Files with the same name from different folders are kept apart by a number.
    /// </summary>
    public string? BackupFiles(List<PdfBatchEditor.Models.PdfFileItem> files)
    {
        if (!BackupEnabled || files.Count == 0)
            return null;
        try
        {
            var dir = Path.Combine(GetEffectiveBackupRoot(), DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(dir);
            foreach (var file in files)
            {
                var target = Path.Combine(dir, file.Name);
                for (int n = 2; File.Exists(target); n++)
                    target = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(file.Name)} ({n}){Path.GetExtension(file.Name)}");
                File.Copy(file.FullPath, target);
            }
            return dir;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Backup] {ex.Message}");
            return null;
        }
    }
}
