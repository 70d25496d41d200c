/*
 * Holds one file-name rule as observable properties that notify bindings on each change, plus a
 * plain row pairing an original name with its new one.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// One find/replace rule applied to file names.
/// </summary>
public partial class RenamePattern : ObservableObject
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable unlike ReplaceText; RenamePatternDto keeps FindText through IsEnabled but has no
    /// field for RemoveSeparators or the case options.
    /// </summary>
    [ObservableProperty] private string? _findText = string.Empty;
    [ObservableProperty] private string _replaceText = string.Empty;
    [ObservableProperty] private bool _isRegex;
    [ObservableProperty] private bool _isReplaceRegex;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _removeSeparators;
    [ObservableProperty] private bool _toUpper;
    [ObservableProperty] private bool _toLower;
    [ObservableProperty] private bool _capitalize;
}

public class RenamePreviewItem
{
    public string OriginalName { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
    public bool IsChanged { get; set; }
}
