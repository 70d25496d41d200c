/*
 * Observable redaction pattern entry whose label, pattern, enable flag and match count raise
 * change notifications, plus batch totals for a redact run with (file, error) pairs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

public partial class RedactPattern : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private string _label = string.Empty;
    [ObservableProperty] private string _pattern = string.Empty;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private int _matchCount;
}

public class RedactResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int TotalRedactions { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<(string File, string Error)> FileErrors { get; } = [];
}
