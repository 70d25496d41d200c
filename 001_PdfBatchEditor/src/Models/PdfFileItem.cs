/*
 * One PDF listed for the batch, with path, folder, page and size data and an observable selection
 * flag that starts true.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

public partial class PdfFileItem : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string Folder { get; set; } = string.Empty;
    public string SourceRoot { get; set; } = string.Empty;
    public int Pages { get; set; }
    public long SizeBytes { get; set; }

    /// <summary>
    /// Derived, so it is left out of JSON; 1048576 bytes or more shows MB to one decimal (3,145,728
    /// → 3.0 MB), smaller sizes show whole KB (2048 → 2 KB).
    /// </summary>
    [JsonIgnore]
    public string SizeDisplay => SizeBytes >= 1048576
        ? $"{SizeBytes / 1048576.0:F1} MB"
        : $"{SizeBytes / 1024.0:F0} KB";

    [ObservableProperty]
    private bool _isSelected = true;
}
