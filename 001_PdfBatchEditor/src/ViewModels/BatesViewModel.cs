/*
 * Backs a page that stamps sequential Bates numbers onto a batch of PDFs. Stamp and output
 * settings are bound properties, and a reorderable, toggleable Files list mirrors the externally
 * selected PDFs through RefreshFiles and fixes the numbering order. ExecuteBatesAsync maps enabled
 * entries back to the selected file items, applies the license checks, backs up originals when
 * overwriting and passes every setting to BatesService. It then publishes per-file results, a
 * summary and an operation log. Property-change hooks keep the sample stamp preview and the run
 * command's enabled state in step with the inputs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class BatesViewModel : ObservableObject
{
    /// <summary>
    /// Called each time the current selection is needed, including during a run, so it reflects the
    /// selection at that moment rather than a cached copy.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly BatesService _batesService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    [ObservableProperty] private string _prefix = string.Empty;
    [ObservableProperty] private string _suffix = string.Empty;
    [ObservableProperty] private int _startNumber = 1;
    /// <summary>
    /// Only the SampleStamp preview clamps Digits and StartNumber; the raw values go to the service
    /// unchanged.
    /// </summary>
    [ObservableProperty] private int _digits = 6;
    [ObservableProperty] private BatesPosition _position = BatesPosition.BottomRight;
    [ObservableProperty] private int _fontSize = 10;
    [ObservableProperty] private double _marginInches = 0.5;
    [ObservableProperty] private string _confidentialityLabel = string.Empty;
    [ObservableProperty] private bool _skipFirstPage;
    [ObservableProperty] private bool _counterAdvancesOnSkippedPages;
    [ObservableProperty] private bool _allowSignedInput;
    [ObservableProperty] private bool _addQrCode;
    [ObservableProperty] private bool _includeInPipeline;

    /// <summary>
    /// Overwrite is set only through TrySetOverwrite, and EnforceLicenseConstraints resets it when
    /// the license does not allow it.
    /// </summary>
    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_bates";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;
    [ObservableProperty] private bool _hasLastLog;
    [ObservableProperty] private bool _lastResultHasErrors;
    [ObservableProperty] private string _activeTab = "configure";

    [RelayCommand]
    private void SelectTab(string tab) => ActiveTab = tab;

    public ObservableCollection<BatesFileResult> Results { get; } = new();
    public ObservableCollection<BatesFileItem> Files { get; } = new();

    public List<BatesPosition> PositionOptions { get; } =
    [
        BatesPosition.TopLeft, BatesPosition.TopCenter, BatesPosition.TopRight,
        BatesPosition.BottomLeft, BatesPosition.BottomCenter, BatesPosition.BottomRight
    ];

    /// <summary>
    /// These counts are computed, so every change to Files or to an IsEnabled flag must raise their
    /// notices by hand, as RefreshFiles, ToggleFile and NotifyFileCountChanged do.
    /// </summary>
    public int ActiveFileCount => Files.Count;
    public int EnabledFileCount => Files.Count(f => f.IsEnabled);
    public bool CanOverwrite => _licenseGuard.CanOverwrite;
    public bool HasResults => Results.Count > 0;

    public string SampleStamp
    {
        get
        {
            // Example: Prefix "ABC", StartNumber 42 and Digits 3 give "ABC042". Digits 20 pads to
            // 12 places, Digits 0 pads to 1, and a negative start shows as 0. PadLeft never
            // truncates, so 1234567 with Digits 3 stays whole.
            int pad = Math.Max(1, Math.Min(12, Digits));
            string num = Math.Max(0, StartNumber).ToString().PadLeft(pad, '0');
            return Prefix + num + Suffix;
        }
    }

    public BatesViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        BatesService batesService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _batesService = batesService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    /// <summary>
    /// SampleStamp has no backing field, so each of its four inputs raises its change notice here.
    /// </summary>
    partial void OnPrefixChanged(string value) => OnPropertyChanged(nameof(SampleStamp));
    partial void OnSuffixChanged(string value) => OnPropertyChanged(nameof(SampleStamp));
    partial void OnStartNumberChanged(int value) => OnPropertyChanged(nameof(SampleStamp));
    partial void OnDigitsChanged(int value) => OnPropertyChanged(nameof(SampleStamp));
    /// <summary>
    /// Choosing SaveToFolder with a blank folder starts the folder browser. If OutputFolder is
    /// still blank when the check below runs, the mode falls back to AddSuffix. That nested
    /// assignment re-enters this hook with AddSuffix, which skips the branch.
    /// </summary>
    partial void OnOutputModeChanged(OutputMode value)
    {
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                OutputMode = OutputMode.AddSuffix;
            }
        }
        // CanExecuteBates reads OutputMode, so the run command is re-evaluated after every mode
        // change.
        ExecuteBatesCommand.NotifyCanExecuteChanged();
    }
    partial void OnOutputFolderChanged(string value) => ExecuteBatesCommand.NotifyCanExecuteChanged();
    partial void OnIsProcessingChanged(bool value) => ExecuteBatesCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    private void SetAddSuffix() => OutputMode = OutputMode.AddSuffix;

    [RelayCommand]
    private async Task TrySetOverwrite()
    {
        if (_licenseGuard.CanOverwrite)
        {
            OutputMode = OutputMode.Overwrite;
        }
        else
        {
            // When the license denies overwriting, the mode is left unchanged and only this alert
            // is shown.
            await Application.Current!.MainPage!.DisplayAlert(
                "Licensed Feature",
                "Overwrite originals is only available with a paid license.\n\nPlease use \"Add suffix\" or \"Save to folder\" instead.",
                "OK");
        }
    }

    /// <summary>
    /// Rebuilds Files from the current selection while keeping the user's order and enabled flags.
    /// Paths already listed keep their place and flag, new paths are appended in selection order
    /// with the item's default flag, and deselected paths drop out. Ids are renumbered from 1.
    /// Example: list [B off, A on] with selection [A, C, B] becomes [B off (1), A on (2), C (3)].
    /// </summary>
    public void RefreshFiles()
    {
        var previous = Files.Select(f => (f.FullPath, f.IsEnabled)).ToList();
        var selected = _getSelectedFiles();
        // ToDictionary throws if two selected items share a FullPath. The dictionary also tracks
        // which selected paths have not yet been placed.
        var incomingByPath = selected.ToDictionary(f => f.FullPath, f => f);

        Files.Clear();
        int nextId = 1;

        foreach (var (fullPath, wasEnabled) in previous)
        {
            if (incomingByPath.TryGetValue(fullPath, out var pdf))
            {
                Files.Add(new BatesFileItem
                {
                    Id = nextId++,
                    Name = pdf.Name,
                    FullPath = pdf.FullPath,
                    Pages = pdf.Pages,
                    SizeDisplay = pdf.SizeDisplay,
                    IsEnabled = wasEnabled
                });
                // Removing the path leaves only unplaced new paths for the second loop.
                incomingByPath.Remove(fullPath);
            }
        }
        // Iterating selected rather than the dictionary makes new files follow selection order.
        foreach (var pdf in selected.Where(x => incomingByPath.ContainsKey(x.FullPath)))
        {
            Files.Add(new BatesFileItem
            {
                Id = nextId++,
                Name = pdf.Name,
                FullPath = pdf.FullPath,
                Pages = pdf.Pages,
                SizeDisplay = pdf.SizeDisplay
            });
        }

        OnPropertyChanged(nameof(ActiveFileCount));
        OnPropertyChanged(nameof(EnabledFileCount));
    }

    [RelayCommand]
    private void MoveUp(BatesFileItem? item)
    {
        if (item is null) return;
        int idx = Files.IndexOf(item);
        // Index 0 (already first) or -1 (not in the list) leaves the order unchanged.
        if (idx > 0) Files.Move(idx, idx - 1);
    }

    [RelayCommand]
    private void MoveDown(BatesFileItem? item)
    {
        if (item is null) return;
        int idx = Files.IndexOf(item);
        // The last item, or an item not in the list, stays where it is.
        if (idx >= 0 && idx < Files.Count - 1) Files.Move(idx, idx + 1);
    }

    /// <summary>Id of the file being dragged in the reorder list, or null when no drag is under way.</summary>
    public string? DraggedReorderItemId { get; private set; }

    /// <summary>
    /// Stored as text to match the string sourceId that CompleteReorderDrag compares against each
    /// item's Id.
    /// </summary>
    public void BeginReorderDrag(int id) => DraggedReorderItemId = id.ToString();

    public void CancelReorderDrag() => DraggedReorderItemId = null;

    /// <summary>
    /// Ends a drag: the dragged file moves to dropIndex (at most the last place), so it is numbered
    /// there. An unknown id or a negative index leaves the order as it is.
    /// </summary>
    public void CompleteReorderDrag(string? sourceId, int dropIndex)
    {
        DraggedReorderItemId = null;
        // Ids are assigned by RefreshFiles and not changed by moves, so a drag keeps matching its
        // item until the list is rebuilt.
        var item = Files.FirstOrDefault(f => f.Id.ToString() == sourceId);
        if (item is null || dropIndex < 0) return;
        // Move's target index counts after removal. Example: in [A,B,C,D], dragging A with
        // dropIndex 2 gives [B,C,A,D].
        Files.Move(Files.IndexOf(item), Math.Min(dropIndex, Files.Count - 1));
    }

    [RelayCommand]
    private void ToggleFile(BatesFileItem? item)
    {
        if (item is null) return;
        // Neither EnabledFileCount nor the run command observes the items, so both are notified
        // here.
        item.IsEnabled = !item.IsEnabled;
        OnPropertyChanged(nameof(EnabledFileCount));
        ExecuteBatesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Blocks runs while one is active, and in SaveToFolder mode until a non-blank folder is set.
    /// An empty file list is handled inside the command instead.
    /// </summary>
    private bool CanExecuteBates() => !IsProcessing && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    /// <summary>
    /// IncludeCancelCommand makes the toolkit also generate a cancel command that signals ct.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteBates))]
    private async Task ExecuteBatesAsync(CancellationToken ct)
    {
        // Builds the list from the selection if it has never been populated.
        if (Files.Count == 0) RefreshFiles();

        var enabledPaths = Files.Where(f => f.IsEnabled).Select(f => f.FullPath).ToList();
        // Maps enabled paths back to the current PdfFileItems in list order, which is the stamping
        // order. Paths no longer selected are dropped, and the selection is fetched once per path.
        var files = enabledPaths
            .Select(path => _getSelectedFiles().FirstOrDefault(s => s.FullPath == path))
            .Where(f => f is not null)
            .Cast<PdfFileItem>()
            .ToList();

        // Usage is tracked with the resolved count before CanProcess gates the run. A denied run
        // returns here without a message.
        _licenseGuard.TrackTrialUsage("Bates", files.Count);
        if (!_licenseGuard.CanProcess()) return;

        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        string? backupDir = null;
        // Backups are taken only for Overwrite, before any stamping. The folder is appended to the
        // log afterwards.
        if (OutputMode == OutputMode.Overwrite)
        {
            backupDir = _backupService.BackupFiles(files);
        }

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting Bates stamping...";
        // Results are cleared before the run, so a cancelled run shows no stale rows.
        Results.Clear();
        OnPropertyChanged(nameof(HasResults));

        try
        {
            var progress = new Progress<BatesProgress>(p =>
            {
                // Fraction from 0 to 1: file index 3 of 12 gives 0.25. A zero total gives 0
                // instead of dividing by zero.
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            // All settings are read once at this call, so edits made during the run do not change
            // it. The watermark flag and text are passed together.
            var result = await _batesService.ExecuteAsync(
                files, Prefix, Suffix, StartNumber, Digits,
                Position, FontSize, MarginInches, ConfidentialityLabel,
                SkipFirstPage, CounterAdvancesOnSkippedPages, AllowSignedInput,
                OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                _licenseGuard.RequiresWatermark, "PDF Batch Editor trial mode: purchase at www.pdf-tools-shop.example",
                progress, ct,
                AddQrCode);

            foreach (var fr in result.FileResults)
                Results.Add(fr);

            OnPropertyChanged(nameof(HasResults));

            if (result.FilesFailed > 0)
                _messageService.AddWarning($"{result.FilesFailed} file(s) failed during Bates stamping");

            _messageService.AddInfo($"Bates complete in {result.Elapsed.TotalSeconds:F1}s: " +
                $"{result.FilesProcessed} files, {result.TotalPagesStamped} pages stamped " +
                $"({result.FirstNumber}-{result.LastNumber})");

            // Example: "3 files, 40 pages stamped (1-40) (2.3s) • 1 failed".
            string summary = $"{result.FilesProcessed} files, {result.TotalPagesStamped} pages stamped " +
                $"({result.FirstNumber}-{result.LastNumber}) " +
                $"({result.Elapsed.TotalSeconds:F1}s)";
            if (result.FilesFailed > 0)
                summary += $" • {result.FilesFailed} failed";
            LastResultSummary = summary;
            LastResultHasErrors = result.FilesFailed > 0;
            HasLastLog = true;

            // A logging error does not fail the run. It only clears HasLastLog.
            try
            {
                var logPath = _logService.LogBates(files, Prefix, Suffix, 
                    StartNumber, Digits, Position, FontSize, MarginInches, 
                    ConfidentialityLabel, SkipFirstPage, CounterAdvancesOnSkippedPages, AllowSignedInput, 
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders, 
                    _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { HasLastLog = false; }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves Results cleared and keeps HasLastLog and LastResultHasErrors
            // from the previous run. Other exceptions pass through after the finally block.
            _messageService.AddWarning("Bates stamping cancelled");
            LastResultSummary = "Bates stamping cancelled";
        }
        finally
        {
            // Runs on every exit path. Clearing IsProcessing re-enables the run command through
            // OnIsProcessingChanged.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // Opens at the folder last remembered under the BatesOutputFolder key, if there is one.
        var initial = DialogMemory.GetDirectory("BatesOutputFolder");
        var result = !string.IsNullOrEmpty(initial)
            ? await CommunityToolkit.Maui.Storage.FolderPicker.Default.PickAsync(initial)
            : await CommunityToolkit.Maui.Storage.FolderPicker.Default.PickAsync();
        // A cancelled pick changes nothing. On success the folder is set before the mode, so
        // OnOutputModeChanged sees a non-blank folder and does not reopen the browser.
        if (result.IsSuccessful && result.Folder is not null)
        {
            DialogMemory.SetDirectory("BatesOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    /// <summary>
    /// Raises the count notices without rebuilding Files.
    /// </summary>
    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
        OnPropertyChanged(nameof(EnabledFileCount));
    }

    public void EnforceLicenseConstraints()
    {
        // Downgrades an existing Overwrite choice to AddSuffix when the license no longer allows
        // overwriting.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }
}
