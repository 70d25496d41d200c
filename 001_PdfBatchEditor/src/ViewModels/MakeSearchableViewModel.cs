/*
 * Drives a batch OCR run that adds a text layer to the selected PDFs, and exposes its settings,
 * progress and per-file results to the UI. The selection is pulled through a delegate on each
 * access, and the host must call NotifyFileCountChanged and NotifyLicenseChanged when the
 * selection or license changes. ExecuteAsync tracks usage, checks the license, backs up originals
 * when overwriting, runs the service, and then reports and logs a summary. The output-mode
 * handlers block a disallowed Overwrite choice and keep SaveToFolder from running without a
 * folder, re-evaluating whether Execute is enabled.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class MakeSearchableViewModel : ObservableObject
{
    /// <summary>
    /// Invoked on every read, so ActiveFileCount and InputFiles always reflect the current
    /// selection rather than a snapshot.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly MakeSearchableService _service;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    public int ActiveFileCount => _getSelectedFiles().Count;

    public List<PdfFileItem> InputFiles => _getSelectedFiles();

    public ObservableCollection<MakeSearchableFileResult> Results { get; } = [];
    public bool HasResults => Results.Count > 0;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    // DPI is hardcoded at 300 — the only safe value for OCR accuracy on scans.
    // Lower DPI silently produces empty/garbled text.
    [ObservableProperty] private int _dpi = 300;
    [ObservableProperty] private string _languages = "eng";
    [ObservableProperty] private double _lowConfidenceThreshold = 0.6;
    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_searchable";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;

    public MakeSearchableViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        MakeSearchableService service,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _service = service;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    /// <summary>
    /// Execute is disabled while a run is in progress, or when SaveToFolder is chosen with a blank
    /// folder; the change handlers at the end of the class re-raise this check.
    /// </summary>
    private bool CanExecute() =>
        !IsProcessing && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    [RelayCommand(CanExecute = nameof(CanExecute), IncludeCancelCommand = true)]
    private async Task ExecuteAsync(CancellationToken ct)
    {
        // Usage is recorded before the license and empty-selection checks, so it is counted even
        // when the method returns early.
        _licenseGuard.TrackTrialUsage("MakeSearchable", _getSelectedFiles().Count);

        if (!_licenseGuard.CanProcess())
            return;

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // Make Searchable always modifies bytes (text layer added on every run),
        // so Overwrite MUST trigger a backup.
        string? backupDir = null;
        // The backup is taken before any progress state is set, so all originals are copied before
        // the service touches them.
        if (OutputMode == OutputMode.Overwrite)
            backupDir = _backupService.BackupFiles(files);

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting...";
        Results.Clear();
        // HasResults is computed from Results, so it needs an explicit notification after the
        // collection changes.
        OnPropertyChanged(nameof(HasResults));

        try
        {
            var progressReporter = new Progress<MakeSearchableProgress>(p =>
            {
                // Example: file index 3 of 12 gives 0.25; a total of 0 yields 0 instead of
                // dividing by zero.
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            // Entries are trimmed and blank ones dropped, so " eng, deu ," becomes ["eng", "deu"];
            // null or all-blank input falls back to "eng".
            var langs = (Languages ?? "eng").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (langs.Length == 0) langs = ["eng"];

            var batchResult = await _service.ExecuteAsync(
                files, OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                Dpi, langs, LowConfidenceThreshold, progressReporter, ct);

            foreach (var r in batchResult.FileResults)
                Results.Add(r);
            OnPropertyChanged(nameof(HasResults));

            var summary =
                $"{batchResult.FilesProcessed} OCR'd · {batchResult.FilesSkippedAsDigital} digital (passed through) · " +
                $"{batchResult.FilesFailed} failed · {batchResult.TotalPagesOcrd} pages OCR'd " +
                $"({batchResult.Elapsed.TotalSeconds:F1}s)";
            LastResultSummary = summary;
            _messageService.AddInfo($"Make Searchable complete: {summary}");

            // Counts files rather than pages; a file with several flagged pages counts once.
            int flaggedFiles = batchResult.FileResults.Count(r => r.HasLowConfidence);
            if (flaggedFiles > 0)
            {
                _messageService.AddWarning(
                    $"{flaggedFiles} file(s) have pages with confidence < {LowConfidenceThreshold * 100:F0}%. " +
                    $"Review the flagged pages.");
            }

            // Logging errors are swallowed so a completed run still shows its results. The
            // failed-files warning sits inside this block, so it is shown only when logging
            // succeeds.
            try
            {
                var logPath = _logService.LogMakeSearchable(
                    files, OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                    Dpi, langs, LowConfidenceThreshold,
                    _licenseGuard.RequiresWatermark, batchResult);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);

                if (batchResult.FilesFailed > 0)
                    _messageService.AddWarning($"{batchResult.FilesFailed} file(s) failed. See Log Center for details.");
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Make Searchable cancelled");
            LastResultSummary = "Cancelled";
        }
        finally
        {
            // Runs on success, cancellation and error alike, so Execute is re-enabled through
            // OnIsProcessingChanged.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The last chosen folder is stored under this key, so the picker reopens where the user
        // left off.
        var initialDir = DialogMemory.GetDirectory("MakeSearchableOutputFolder");
        var result = !string.IsNullOrEmpty(initialDir)
            ? await FolderPicker.Default.PickAsync(initialDir)
            : await FolderPicker.Default.PickAsync();

        if (result.IsSuccessful && result.Folder != null)
        {
            DialogMemory.SetDirectory("MakeSearchableOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            // Switching to SaveToFolder triggers OnOutputModeChanged. Because OutputFolder is
            // already set, that handler does not open the picker again.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
        OnPropertyChanged(nameof(InputFiles));
    }

    /// <summary>
    /// Keeps a stored Overwrite choice from outliving a license that no longer allows it.
    /// </summary>
    public void EnforceLicenseConstraints()
    {
        // Only Overwrite is demoted. A Suffix or Folder choice is left as is.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }

    public void NotifyLicenseChanged()
    {
        EnforceLicenseConstraints();
        OnPropertyChanged(nameof(CanOverwrite));
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        // An Overwrite selection without a license is reverted through the dispatcher instead of
        // inside this change notification.
        if (value == OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            // Captured before dispatching. An uninitialized guard reverts silently, without the
            // dialog.
            var showDialog = _licenseGuard.IsInitialized;
            Application.Current?.Dispatcher.Dispatch(async () =>
            {
                OutputMode = OutputMode.AddSuffix;
                if (showDialog)
                    await Application.Current!.MainPage!.DisplayAlert(
                        "Licensed Feature",
                        "Overwrite originals is a paid feature.\n\nPlease activate your license to use this option, or use \"Add suffix\" or \"Save to folder\" instead.",
                        "OK");
            });
            // Skips the CanExecute refresh here. The dispatched reset to AddSuffix re-enters this
            // handler, and that pass refreshes it.
            return;
        }

        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);
            // If the folder is still blank right after the browse call, the mode falls back to
            // AddSuffix, which re-enters this handler.
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }

        ExecuteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A folder change can satisfy or break the SaveToFolder condition in CanExecute.
    /// </summary>
    partial void OnOutputFolderChanged(string value) => ExecuteCommand.NotifyCanExecuteChanged();
    partial void OnIsProcessingChanged(bool value) => ExecuteCommand.NotifyCanExecuteChanged();
}
