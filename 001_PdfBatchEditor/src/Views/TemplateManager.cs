using System.Text.Json;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Views;

/// <summary>
/// Rename templates: pattern lists kept as JSON files in the app's template folder.
/// </summary>
public class TemplateManager
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly string _folder;

    /// <summary>The template last opened or saved; the startup template until then.</summary>
    private string _currentPath;

    public TemplateManager(SettingsService settings)
    {
        _folder = Path.Combine(settings.GetAppDataDirectory(), TemplateStorage.FolderName);
        _currentPath = Path.Combine(_folder, "RenamePatterns.json");
    }

    public List<RenamePattern> LoadRenamePatterns(string path)
    {
        var loaded = JsonSerializer.Deserialize<List<RenamePattern>>(File.ReadAllText(path)) ?? [];
        _currentPath = path;
        return loaded;
    }

    /// <summary>The files in <paramref name="folder"/> (the template folder when null) whose name contains <paramref name="name"/>.</summary>
    public List<string> GetMatches(string? folder, string name)
    {
        folder ??= _folder;
        return Directory.Exists(folder) ? Directory.GetFiles(folder, $"*{name}*").ToList() : [];
    }

    /// <summary>Overwrites the current template with <paramref name="patterns"/>.</summary>
    public async Task SaveCurrentRenamePatternsAsync(IEnumerable<RenamePattern> patterns)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_currentPath)!);
        await File.WriteAllTextAsync(_currentPath, JsonSerializer.Serialize(patterns.ToList(), Indented));
    }

    /// <summary>Saves <paramref name="patterns"/> as "name.json" in the template folder, which becomes the current template.</summary>
    public string SaveRenamePatternsAs(string name, IEnumerable<RenamePattern> patterns)
    {
        Directory.CreateDirectory(_folder);
        _currentPath = Path.Combine(_folder, name + ".json");
        File.WriteAllText(_currentPath, JsonSerializer.Serialize(patterns.ToList(), Indented));
        return _currentPath;
    }
}

public static class TemplateStorage
{
    /// <summary>The template folder's name under the app data folder.</summary>
    public const string FolderName = "Templates";
}
