using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// One PDF in the Merge step's reorderable file list. Mutable so the ViewModel can reorder,
/// toggle inclusion, and refine the page range from the per-file dialog without rebuilding
/// the whole ObservableCollection.
/// </summary>
public partial class MergeFileItem : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public int Pages { get; set; }
    public string SizeDisplay { get; set; } = string.Empty;

    /// <summary>
    /// New files start included. Only IsEnabled and PageRange raise change notifications; changes
    /// to the other fields are not seen by bound views.
    /// </summary>
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private string _pageRange = string.Empty;
}
