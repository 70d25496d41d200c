/*
 * Holds the settings of one find-replace pair, plus the plain progress, result and preview types
 * that report a run. The pair's generated observable properties raise change notifications.
 * Changing the find text recomputes HasTrailingSpace. Changing TextFitting re-notifies its string
 * form, which is what UI binding reads and writes. FindReplaceProgress turns its counts into a
 * completion fraction, and the result classes gather per-file outcomes alongside run totals.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// A single find-replace pair with per-pair regex modes, text fitting,
/// formatting options and an optional link update.
/// </summary>
public partial class FindReplacePair : ObservableObject
{
    public int Id { get; set; }

    [ObservableProperty]
    private string _findText = string.Empty;

    [ObservableProperty]
    private string _replaceText = string.Empty;

    [ObservableProperty]
    private bool _hasTrailingSpace;

    [ObservableProperty]
    private bool _isRegex;

    [ObservableProperty]
    private bool _isReplaceRegex;

    [ObservableProperty]
    private bool _isCaseSensitive;

    [ObservableProperty]
    private bool _isWholeWord;

    public void TrimFindText()
    {
        // Assigning through the property runs OnFindTextChanged, which clears HasTrailingSpace
        // once the trailing spaces are gone.
        FindText = FindText.TrimEnd();
    }

    [ObservableProperty]
    private TextFitting _textFitting;

    public string TextFittingString
    {
        // Maps the enum to its display label; Adaptive and any value not listed show as
        // "Adaptive".
        get => TextFitting switch
        {
            TextFitting.PreserveWidth => "Preserve Width",
            TextFitting.FitToPage => "Fit to Page",
            TextFitting.None => "None",
            _ => "Adaptive",
        };
        set
        {
            // String matching here is exact and case-sensitive, so any other text, such as "fit to
            // page", falls back to Adaptive.
            TextFitting = value switch
            {
                "Preserve Width" => TextFitting.PreserveWidth,
                "Fit to Page" => TextFitting.FitToPage,
                "None" => TextFitting.None,
                _ => TextFitting.Adaptive,
            };
            // OnTextFittingChanged already raises this when the enum changes; this call also
            // notifies when the string maps to the value already held.
            OnPropertyChanged(nameof(TextFittingString));
        }
    }

    [ObservableProperty]
    private string _pageRange = string.Empty;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private string _highlightColor = string.Empty;

    [ObservableProperty]
    private string _fontColor = string.Empty;

    [ObservableProperty]
    private bool _isBold;

    [ObservableProperty]
    private bool _isUnderline;

    [ObservableProperty]
    private bool _isStrikethrough;

    [ObservableProperty]
    private bool _incrementalSave = true;

    [ObservableProperty]
    private bool _skipIfNoMatch;

    [ObservableProperty]
    private bool _updateLinks = true;

    partial void OnFindTextChanged(string value)
    {
        // Only a literal space counts, so "Total " gives true while "Total" or a trailing tab
        // gives false.
        HasTrailingSpace = !string.IsNullOrEmpty(value) && value.EndsWith(' ');
    }

    partial void OnTextFittingChanged(TextFitting value)
    {
        OnPropertyChanged(nameof(TextFittingString));
    }
}

public class FindReplaceProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public int PageNumber { get; set; }
    public int PageCount { get; set; }

    // A single file reports its page progress so it isn't pinned at 0
    // until its worker finishes; several files report file progress.
    public double? Completion
    {
        get
        {
            // Null means no meaningful fraction exists yet, as opposed to 0.
            if (TotalFiles <= 0)
                return null;
            // Example: one file on PageNumber 3 of PageCount 12 gives 0.25; once CurrentFileIndex
            // reaches 1 the file is done and this returns 1.0.
            if (TotalFiles == 1)
            {
                if (CurrentFileIndex >= 1)
                    return 1.0;
                if (PageCount <= 0)
                    return null;
                return Math.Clamp((double)PageNumber / PageCount, 0.0, 1.0);
            }
            // Example: CurrentFileIndex 2 of TotalFiles 8 gives 0.25; an index above the total
            // clamps to 1.0.
            if (CurrentFileIndex <= 0)
                return null;
            return Math.Clamp((double)CurrentFileIndex / TotalFiles, 0.0, 1.0);
        }
    }

    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class FindReplaceResult
{
    public int FilesProcessed { get; set; }
    public int FilesSkipped { get; set; }
    public int FilesFailed { get; set; }
    public int TotalReplacements { get; set; }
    public int TotalPagesModified { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<FileReplaceResult> FileResults { get; set; } = [];
}

public class FileReplaceResult
{
    public string FileName { get; set; } = string.Empty;
    public string InputPath { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int Replacements { get; set; }
    public int PagesModified { get; set; }
    public int OutlinedReplacements { get; set; }
    public bool Skipped { get; set; }
    public List<string> Warnings { get; set; } = [];
}

public class PreviewResult
{
    public int TotalMatches { get; set; }
    public List<FilePreview> FileResults { get; set; } = [];
}

public class FilePreview
{
    public string FileName { get; set; } = string.Empty;
    public int TotalMatches { get; set; }
    public List<PairMatchCount> PairMatches { get; set; } = [];
}

public class PairMatchCount
{
    public string FindText { get; set; } = string.Empty;
    public int MatchCount { get; set; }
    public int OutlinedMatchCount { get; set; }
    public List<int> OutlinedPages { get; set; } = [];
}
