using System.Text.Json;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Owns the app-data folder (settings, logs, working files) and keeps AppState there as JSON.
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string GetAppDataDirectory()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PdfBatchEditor");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private string SettingsPath => Path.Combine(GetAppDataDirectory(), "settings.json");

    /// <summary>
    /// The saved state, or a fresh one when nothing is saved yet or the file cannot be read.
    /// </summary>
    public AppState Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppState>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppState();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Settings] Could not read {SettingsPath}: {ex.Message}");
        }
        return new AppState();
    }

    public void Save(AppState state)
    {
        try
        {
            // Written beside the target first, so a failed write never leaves half a file.
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions));
            File.Move(tmp, SettingsPath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Settings] Could not save {SettingsPath}: {ex.Message}");
        }
    }
}
