using System.Text.Json;

namespace PdfBatchEditor.Services;

/// <summary>
/// Keeps the trial end date per hardware id in trial.json under the app-data folder, so the
/// trial survives restarts and offline launches.
/// </summary>
public static class TrialStorageService
{
    private static readonly object Lock = new();

    private static string FilePath => Path.Combine(new SettingsService().GetAppDataDirectory(), "trial.json");

    /// <summary>
    /// Stores today plus <paramref name="daysFromToday"/> as the trial end for this hardware id.
    /// </summary>
    public static void SetTrialExpiration(string hardwareId, int daysFromToday)
        => Store(hardwareId, DateTime.Today.AddDays(daysFromToday));

    /// <summary>
    /// The stored trial end, or null. When none is stored for this hardware id and
    /// <paramref name="clearStaleIfNoCurrent"/> is set, entries of other hardware ids are removed.
    /// </summary>
    public static DateTime? GetTrialExpiration(string hardwareId, bool clearStaleIfNoCurrent)
    {
        lock (Lock)
        {
            var all = Load();
            if (all.TryGetValue(hardwareId, out var date))
                return date;
            if (clearStaleIfNoCurrent && all.Count > 0)
                Save([]);
            return null;
        }
    }

    /// <summary>
    /// Starts an offline grace period of <paramref name="days"/> days and returns its end.
    /// </summary>
    public static DateTime StartOfflineGrace(string hardwareId, int days)
    {
        var end = DateTime.Today.AddDays(days);
        Store(hardwareId, end);
        return end;
    }

    private static void Store(string hardwareId, DateTime end)
    {
        lock (Lock)
        {
            var all = Load();
            all[hardwareId] = end;
            Save(all);
        }
    }

    private static Dictionary<string, DateTime> Load()
        => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(FilePath)) ?? []
            : [];

    private static void Save(Dictionary<string, DateTime> all)
    {
        File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
    }
}
