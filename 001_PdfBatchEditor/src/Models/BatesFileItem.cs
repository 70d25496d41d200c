using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// One PDF in the Bates step's reorderable file list, like MergeFileItem without a page range.
/// </summary>
public partial class BatesFileItem : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public int Pages { get; set; }
    public string SizeDisplay { get; set; } = string.Empty;

    [ObservableProperty] private bool _isEnabled = true;
}
