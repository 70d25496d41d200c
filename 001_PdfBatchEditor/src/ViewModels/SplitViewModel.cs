/*
 * Holds the settings for splitting the currently selected PDFs and runs the split for a bound
 * view. The mode and save-location enums are mirrored as boolean properties for option buttons,
 * and page ranges live in an observable list. The split command combines these settings with the
 * selection returned by the injected delegate and passes them to SplitService along with a
 * progress reporter. After a run it posts a message, sets an inline summary and then writes a log
 * entry. The change handlers for IsProcessing and SplitSaveTo refresh whether the split command
 * can run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class SplitViewModel : ObservableObject
{
    /// <summary>
    /// Called again on every read rather than cached, so the count and the file list always reflect
    /// the caller's current selection.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly SplitService _splitService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;

    // ─── Mode (observable + convenience booleans) ───
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRangesMode), nameof(IsIndividualMode), nameof(IsEveryNMode), nameof(IsBookmarksMode))]
    private SplitMode _splitMode = SplitMode.Ranges;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSameFolderMode), nameof(IsChooseFolderMode))]
    private SplitSaveTo _splitSaveTo = SplitSaveTo.SameFolder;

    /// <summary>
    /// Each setter ignores false, so clearing one option never changes the mode; only setting an
    /// option to true selects it, and the generated property then raises change notifications for
    /// all four booleans.
    /// </summary>
    public bool IsRangesMode
    {
        get => SplitMode == SplitMode.Ranges;
        set { if (value) SplitMode = SplitMode.Ranges; }
    }

    public bool IsIndividualMode
    {
        get => SplitMode == SplitMode.Individual;
        set { if (value) SplitMode = SplitMode.Individual; }
    }

    public bool IsEveryNMode
    {
        get => SplitMode == SplitMode.EveryN;
        set { if (value) SplitMode = SplitMode.EveryN; }
    }

    public bool IsBookmarksMode
    {
        get => SplitMode == SplitMode.Bookmarks;
        set { if (value) SplitMode = SplitMode.Bookmarks; }
    }

    public bool IsSameFolderMode
    {
        get => SplitSaveTo == SplitSaveTo.SameFolder;
        set { if (value) SplitSaveTo = SplitSaveTo.SameFolder; }
    }

    public bool IsChooseFolderMode
    {
        get => SplitSaveTo == SplitSaveTo.ChooseFolder;
        set { if (value) SplitSaveTo = SplitSaveTo.ChooseFolder; }
    }

    // ─── File count display ───
    public int ActiveFileCount => _getSelectedFiles().Count;

    // ─── Ranges ───
    public ObservableCollection<SplitRange> Ranges { get; } = new();
    /// <summary>
    /// Ids are never reused after a removal; the range added by the constructor gets Id 1 and the
    /// next one gets 2.
    /// </summary>
    private int _nextRangeId = 1;

    [ObservableProperty]
    private int _everyNPages = 1;

    [ObservableProperty]
    private int _bookmarkMaxDepth = 1;

    // ─── Naming ───
    [ObservableProperty]
    private string _namingPattern = "{name}_part{n}";

    /// <summary>
    /// An empty or whitespace value disables the split command while ChooseFolder is selected.
    /// </summary>
    [ObservableProperty]
    private string _saveToFolder = string.Empty;

    // ─── State ───
    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _lastResultSummary = string.Empty;

    /// <summary>
    /// Ends by adding one range, so the list starts with a single 1–1 range and the id counter at
    /// 2.
    /// </summary>
    public SplitViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        SplitService splitService,
        IMessageService messageService,
        OperationLogService logService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _splitService = splitService;
        _messageService = messageService;
        _logService = logService;

        // Start with one empty range
        AddRange();
    }

    // ─── Commands ───

    private bool CanExecuteSplit() => !IsProcessing &&
        (SplitSaveTo != SplitSaveTo.ChooseFolder || !string.IsNullOrWhiteSpace(SaveToFolder));

    [RelayCommand]
    private void SetSplitMode(string mode)
    {
        // This TryParse overload is case-sensitive, so "Ranges" parses but "ranges" leaves the
        // mode unchanged.
        if (Enum.TryParse<SplitMode>(mode, out var parsed))
        {
            SplitMode = parsed;
        }
    }

    [RelayCommand]
    private void AddRange()
    {
        // Every new range starts as pages 1 to 1 and is edited through the bound SplitRange.
        Ranges.Add(new SplitRange { Id = _nextRangeId++, From = 1, To = 1 });
    }

    [RelayCommand]
    private void RemoveRange(SplitRange? range)
    {
        if (range is not null)
        {
            Ranges.Remove(range);
        }
    }

    /// <summary>
    /// Also generates a cancel command that cancels ct, and can run only while CanExecuteSplit
    /// returns true.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteSplit))]
    private async Task ExecuteSplitAsync(CancellationToken ct)
    {
        // Track trial usage + check limit
        _licenseGuard.TrackTrialUsage("Split", _getSelectedFiles().Count, null);
        // Trial usage is recorded with the selection count before this limit check and before the
        // empty-selection check below.
        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting split...";

        try
        {
            // Progress<T> captures the synchronization context when it is created, so these
            // callbacks update the bound properties on that context.
            var progress = new Progress<SplitProgress>(p =>
            {
                // Gives the fraction of files handled, for example file index 2 of 5 gives 0.4; a
                // total of zero reports 0 instead of dividing by zero.
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            var result = await _splitService.ExecuteAsync(
                files,
                SplitMode,
                Ranges.ToList(),
                EveryNPages,
                BookmarkMaxDepth,
                NamingPattern,
                SaveToFolder,
                SplitSaveTo,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-site.example",
                progress,
                ct);

            // Show result in both message drop-down and inline summary
            _messageService.AddInfo($"Split complete in {result.Elapsed.TotalSeconds:F1}s: {result.OutputFilesCreated} output files from {result.FilesProcessed} inputs");
            LastResultSummary = $"{result.OutputFilesCreated} files created from {result.FilesProcessed} inputs ({result.Elapsed.TotalSeconds:F1}s)";

            // This inner catch swallows every exception from logging, while the outer handler
            // catches only cancellation, so any other failure from the service propagates after
            // the finally block runs.
            try
            {
                _logService.LogSplit(
                    files,
                    SplitMode,
                    Ranges.ToList(),
                    EveryNPages,
                    NamingPattern,
                    SplitSaveTo,
                    SaveToFolder,
                    _licenseGuard.RequiresWatermark,
                    result);
            }
            catch
            {
                // Logging must not affect PDF processing success.
            }
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Split cancelled");
            LastResultSummary = "Split cancelled";
        }
        finally
        {
            // Runs on success, cancellation or error, re-enabling the command through
            // OnIsProcessingChanged and clearing the progress display.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    // ─── Folder Picker ───

    [RelayCommand]
    private async Task BrowseSaveToFolderAsync()
    {
        // Reopens the picker at the last folder chosen under this key, or at the picker's default
        // location if none is stored.
        var initial = DialogMemory.GetDirectory("SplitSaveToFolder");
        var result = !string.IsNullOrEmpty(initial)
            ? await FolderPicker.Default.PickAsync(initial)
            : await FolderPicker.Default.PickAsync();
        if (result.IsSuccessful && result.Folder is not null)
        {
            DialogMemory.SetDirectory("SplitSaveToFolder", result.Folder.Path);
            // SaveToFolder is set before SplitSaveTo, so when OnSplitSaveToChanged runs the folder
            // is already present and the picker does not open again.
            SaveToFolder = result.Folder.Path;
            SplitSaveTo = SplitSaveTo.ChooseFolder;
        }
    }

    /// <summary>
    /// ActiveFileCount raises no notification of its own, so the owner must call this whenever the
    /// selection changes.
    /// </summary>
    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    // When the user picks "Choose folder…", pop the folder picker straight away
    // and fall back to "Same as original" if they cancel. Saves a click and keeps
    // the option disabled until it points somewhere real.
    partial void OnSplitSaveToChanged(SplitSaveTo value)
    {
        // The command is not awaited, so in practice SaveToFolder is usually still empty on the
        // next check and the choice reverts to SameFolder until the picker succeeds.
        if (value == SplitSaveTo.ChooseFolder && string.IsNullOrWhiteSpace(SaveToFolder))
        {
            // Fire and forget — the picker is async, but we don't need to await here.
            BrowseSaveToFolderCommand.Execute(null);
            // Revert while no folder is set; a successful pick selects "Choose folder" again
            if (string.IsNullOrWhiteSpace(SaveToFolder))
            {
                // Setting the property from inside its own change handler runs this handler again
                // with SameFolder, which skips the branch and only refreshes the command.
                SplitSaveTo = SplitSaveTo.SameFolder;
            }
        }
        // CanExecuteSplit depends on SplitSaveTo, so the button state must be recomputed after
        // every change.
        ExecuteSplitCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// While a split runs, CanExecuteSplit is false, so this keeps the command disabled until
    /// processing ends.
    /// </summary>
    partial void OnIsProcessingChanged(bool value)
    {
        ExecuteSplitCommand.NotifyCanExecuteChanged();
    }
}
