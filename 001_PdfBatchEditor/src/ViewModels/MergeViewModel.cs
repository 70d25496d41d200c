/*
 * Holds the state behind the merge screen. This state is an ordered, editable list of the selected
 * PDFs, the output name and folder options, and the progress of a running merge. RefreshFiles
 * rebuilds Files from the selection delegate while keeping the user's order and per-file settings,
 * and the move and toggle commands edit that list in place. ExecuteMergeAsync runs in this order:
 * it checks the trial licence, works out the output path, hands the list to MergeService with a
 * Progress callback, reports the outcome through the message service and LastResultSummary, and
 * then logs it. IsProcessing disables the merge command for the length of a run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class MergeViewModel : ObservableObject
{
    /// <summary>
    /// Called on each refresh to read the current selection; the order of the returned list is the
    /// order in which newly selected files are appended.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly MergeService _mergeService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;

    [ObservableProperty] private string _outputFileName = "merged.pdf";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _addBookmarks = true;
    [ObservableProperty] private bool _includeInPipeline;

    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;

    /// <summary>
    /// The files in merge order; each carries its own page range.
    /// </summary>
    public ObservableCollection<MergeFileItem> Files { get; } = new();

    /// <summary>
    /// Computed on each read, so bindings see a change only after
    /// OnPropertyChanged(nameof(EnabledFileCount)) is raised, as RefreshFiles, ToggleFile and
    /// NotifyFileCountChanged do.
    /// </summary>
    public int EnabledFileCount => Files.Count(f => f.IsEnabled);

    public MergeViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        MergeService mergeService,
        IMessageService messageService,
        OperationLogService logService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _mergeService = mergeService;
        _messageService = messageService;
        _logService = logService;
    }

    /// <summary>
    /// Keeps the order, switch and page range of files that are still selected, then appends
    /// newly selected files in selection order. Ids are renumbered from 1 on every call.
    /// </summary>
    [RelayCommand]
    public void RefreshFiles()
    {
        var previous = Files.ToList();
        var selected = _getSelectedFiles();
        // ToDictionary throws ArgumentException if the selection holds the same FullPath twice.
        // Entries are removed as they are matched below, so whatever remains afterwards is exactly
        // the newly selected files.
        var incomingByPath = selected.ToDictionary(f => f.FullPath, f => f);

        Files.Clear();
        int nextId = 1;
        foreach (var old in previous)
        {
            // Example: previous A, B, C and selection C, D, A give A (Id 1) and C (Id 2) with
            // their old switch and page range; B is dropped because it is no longer selected.
            // Name, pages and size come from the fresh selection item.
            if (incomingByPath.Remove(old.FullPath, out var pdf))
                Files.Add(new MergeFileItem { Id = nextId++, Name = pdf.Name, FullPath = pdf.FullPath, Pages = pdf.Pages, SizeDisplay = pdf.SizeDisplay, IsEnabled = old.IsEnabled, PageRange = old.PageRange });
        }
        // Walking selected rather than the dictionary keeps new files in selection order;
        // continuing the example, D is appended with Id 3 and default switch and range.
        foreach (var pdf in selected.Where(x => incomingByPath.ContainsKey(x.FullPath)))
            Files.Add(new MergeFileItem { Id = nextId++, Name = pdf.Name, FullPath = pdf.FullPath, Pages = pdf.Pages, SizeDisplay = pdf.SizeDisplay });

        OnPropertyChanged(nameof(EnabledFileCount));
    }

    [RelayCommand]
    private void MoveUp(MergeFileItem? item)
    {
        if (item is null) return;
        int idx = Files.IndexOf(item);
        // Index 0 (already first) and -1 (item not in the list) both leave the list unchanged.
        if (idx > 0) Files.Move(idx, idx - 1);
    }

    [RelayCommand]
    private void MoveDown(MergeFileItem? item)
    {
        if (item is null) return;
        int idx = Files.IndexOf(item);
        // Both the last index and -1 (item not found) fall through without moving.
        if (idx >= 0 && idx < Files.Count - 1) Files.Move(idx, idx + 1);
    }

    [RelayCommand]
    private void ToggleFile(MergeFileItem? item)
    {
        if (item is null) return;
        // Changing IsEnabled on the item does not notify EnabledFileCount by itself, so the count
        // is raised here.
        item.IsEnabled = !item.IsEnabled;
        OnPropertyChanged(nameof(EnabledFileCount));
    }

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteMerge))]
    private async Task ExecuteMergeAsync(CancellationToken ct)
    {
        // A run started before the list was ever shown still gets the current selection.
        if (Files.Count == 0) RefreshFiles();
        var enabled = Files.Where(f => f.IsEnabled).ToList();

        // Usage is recorded before the licence check and before the two-file minimum, so a
        // rejected run is still counted with the number of enabled files.
        _licenseGuard.TrackTrialUsage("Merge", enabled.Count);
        if (!_licenseGuard.CanProcess()) return;

        // Disabled files do not count toward the minimum of two.
        if (enabled.Count < 2)
        {
            _messageService.AddWarning("Select at least 2 files to merge. Load PDF files from the Dashboard first.");
            return;
        }

        // With no folder chosen, the merged file goes beside the first enabled file. A name
        // without a ".pdf" ending gets one appended.
        var folder = string.IsNullOrWhiteSpace(OutputFolder)
            ? Path.GetDirectoryName(enabled[0].FullPath) ?? "."
            : OutputFolder;
        // Example: a blank OutputFolder, a first enabled file at /docs/a.pdf and OutputFileName
        // "report" give /docs/report.pdf. If GetDirectoryName returns null, as for a root path,
        // the folder becomes ".".
        var outputPath = Path.Combine(folder, OutputFileName);
        if (!outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            outputPath += ".pdf";

        // Setting IsProcessing runs OnIsProcessingChanged, which disables the merge command until
        // the finally block clears it.
        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting merge...";

        try
        {
            // Progress<T> posts its callback through the synchronization context captured when it
            // is created. Example: file 3 of 4 gives 0.75, and a TotalFiles of 0 gives 0 instead
            // of dividing by zero.
            var progress = new Progress<MergeProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            // The whole list is passed, disabled entries included, with each item's IsEnabled and
            // PageRange as set on this screen.
            var result = await _mergeService.ExecuteAsync(
                Files.ToList(), outputPath, AddBookmarks,
                _licenseGuard.RequiresWatermark, "PDF Batch Editor trial mode: purchase at www.store.example",
                progress, ct);

            if (result.Success)
            {
                // The size is shown in units of 1024×1024 bytes, so 3,145,728 bytes reads as 3.0
                // MB.
                _messageService.AddInfo($"Merge complete in {result.Elapsed.TotalSeconds:F1}s: {enabled.Count} files → {Path.GetFileName(outputPath)} ({result.OutputSize / 1024.0 / 1024.0:F1} MB)");
                LastResultSummary = $"{enabled.Count} files merged → {Path.GetFileName(outputPath)} ({result.Elapsed.TotalSeconds:F1}s)";
            }
            else
            {
                // On failure, only LastResultSummary is updated; no message is added to the list.
                LastResultSummary = "Failed: " + result.Error;
            }

            try
            {
                // Logged after both success and failure. Any logging exception is swallowed so it
                // cannot replace the merge outcome. The log receives OutputFileName and folder as
                // entered, not the outputPath with an appended extension.
                _logService.LogMerge(Files.ToList(), OutputFileName, folder, AddBookmarks, _licenseGuard.RequiresWatermark, result);
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Reached when ExecuteMergeCancelCommand, generated through IncludeCancelCommand,
            // cancels the token passed to ExecuteAsync.
            _messageService.AddWarning("Merge cancelled");
            LastResultSummary = "Merge cancelled";
        }
        finally
        {
            // Runs after success, failure and cancellation, re-enabling the command and clearing
            // the bar; any other exception still propagates after this reset.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    private bool CanExecuteMerge() => !IsProcessing;

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The folder last chosen for merge output, when stored, is offered as the picker's
        // starting point.
        var initial = DialogMemory.GetDirectory("MergeOutputFolder");
        var result = !string.IsNullOrEmpty(initial)
            ? await FolderPicker.Default.PickAsync(initial)
            : await FolderPicker.Default.PickAsync();
        if (result.IsSuccessful && result.Folder is not null)
        {
            DialogMemory.SetDirectory("MergeOutputFolder", result.Folder.Path);
            // A non-blank folder here overrides the default of writing beside the first enabled
            // file.
            OutputFolder = result.Folder.Path;
        }
    }

    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(EnabledFileCount));
    }

    /// <summary>
    /// Re-evaluates CanExecuteMerge each time IsProcessing changes, so the button tracks the
    /// running state.
    /// </summary>
    partial void OnIsProcessingChanged(bool value) => ExecuteMergeCommand.NotifyCanExecuteChanged();
}
