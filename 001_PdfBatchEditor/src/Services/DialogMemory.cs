namespace PdfBatchEditor.Services;

/// <summary>
/// The folder each dialog last opened in, by dialog key (e.g. "BatesOutputFolder"). Saved with
/// AppState.LastDialogDirectories.
/// </summary>
public static class DialogMemory
{
    private static readonly Dictionary<string, string> Directories = [];
    private static readonly object Lock = new();

    public static string? GetDirectory(string key)
    {
        lock (Lock)
            return Directories.TryGetValue(key, out var dir) && Directory.Exists(dir) ? dir : null;
    }

    /// <summary>
    /// Takes a folder or a file; for a file its folder is kept.
    /// </summary>
    public static void SetDirectory(string key, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        var dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir))
            return;
        lock (Lock)
            Directories[key] = dir;
    }

    public static Dictionary<string, string> GetAll()
    {
        lock (Lock)
            return new Dictionary<string, string>(Directories);
    }

    public static void LoadFrom(Dictionary<string, string>? map)
    {
        lock (Lock)
        {
            Directories.Clear();
            if (map is null)
                return;
            foreach (var (key, dir) in map)
                Directories[key] = dir;
        }
    }
}
