using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// One page range of a split by ranges; the optional label goes into the output file name.
/// </summary>
public partial class SplitRange : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private int _from;
    [ObservableProperty] private int _to;
    [ObservableProperty] private string _label = string.Empty;
}
