/*
 * Drives a batch rename screen: the user edits a list of find/replace patterns, previews their
 * effect on the selected PDF file names and then runs the rename through RenameService. The
 * selection is read through a delegate on every use, so counts and previews always reflect the
 * current list rather than a copy. Pattern edits, output mode, output folder and the processing
 * flag all feed the computed CanRename, which is re-announced through RefreshCanRename whenever
 * any of them change. LicenseGuard gates overwrite mode and each rename run.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class RenameViewModel : ObservableObject
{
    /// <summary>
    /// Called on every read, so ActiveFileCount, the preview and each run see the selection as it
    /// is at that moment.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly RenameService _renameService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly IFolderPickerService _folderPicker;

    public RenameViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        RenameService renameService,
        IMessageService messageService,
        OperationLogService logService,
        IFolderPickerService folderPicker)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _renameService = renameService;
        _messageService = messageService;
        _logService = logService;
        _folderPicker = folderPicker;

        // Subscribed before the first pattern is added so that pattern's PropertyChanged also gets
        // hooked through OnPatternsCollectionChanged.
        Patterns.CollectionChanged += OnPatternsCollectionChanged;
        // _nextId is a field initializer, so it is already 1 here and the first pattern gets Id 1.
        EnsureAtLeastOnePattern();
    }

    #region Observable properties

    public ObservableCollection<RenamePattern> Patterns { get; } = new();
    public ObservableCollection<RenamePreviewItem> Preview { get; } = new();

    [ObservableProperty]
    private OutputMode _outputMode = OutputMode.SaveToFolder;

    [ObservableProperty]
    private string _outputFolder = string.Empty;

    [ObservableProperty]
    private bool _preserveSubfolders = true;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _lastResultSummary = string.Empty;

    [ObservableProperty]
    private bool _hasLastLog;

    /// <summary>
    /// Not cached; the UI only learns of a new count when ActiveFileCount is raised explicitly, as
    /// NotifyFileCountChanged and RefreshPreview do.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    /// <summary>
    /// Example: Overwrite mode with one enabled pattern whose FindText is "draft" gives true, while
    /// SaveToFolder with a blank folder gives false whatever the patterns.
    /// </summary>
    public bool CanRename
    {
        get
        {
            if (IsProcessing) return false;
            if (OutputMode == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
                return false;
            return Patterns.Any(p => p.IsEnabled && !string.IsNullOrEmpty(p.FindText));
        }
    }

    #endregion

    private void RefreshCanRename() => OnPropertyChanged(nameof(CanRename));

    /// <summary>
    /// Keeps per-pattern subscriptions in step with membership, so edits inside any listed pattern
    /// still re-evaluate CanRename.
    /// </summary>
    private void OnPatternsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (RenamePattern p in e.OldItems)
                p.PropertyChanged -= OnPatternPropertyChanged;
        if (e.NewItems != null)
            foreach (RenamePattern p in e.NewItems)
                p.PropertyChanged += OnPatternPropertyChanged;
        RefreshCanRename();
    }

    private void OnPatternPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties take part in CanRename, so other pattern edits are ignored
        // here.
        if (e.PropertyName is nameof(RenamePattern.FindText) or nameof(RenamePattern.IsEnabled))
            RefreshCanRename();
    }

    #region Pattern management

    [RelayCommand]
    private void AddPattern()
    {
        // Post-increment gives each new pattern the next Id and advances the counter.
        Patterns.Add(new RenamePattern { Id = _nextId++ });
        RefreshPreview();
    }

    [RelayCommand]
    private void RemovePattern(RenamePattern? pattern)
    {
        if (pattern != null)
            Patterns.Remove(pattern);
        // Removing the last pattern leaves a fresh empty one, so the list is never empty.
        EnsureAtLeastOnePattern();
        RefreshPreview();
    }

    [RelayCommand]
    private void TogglePatternRegex(RenamePattern? pattern)
    {
        if (pattern != null)
            pattern.IsRegex = !pattern.IsRegex;
    }

    [RelayCommand]
    private void TogglePatternReplaceRegex(RenamePattern? pattern)
    {
        if (pattern != null)
            pattern.IsReplaceRegex = !pattern.IsReplaceRegex;
    }

    #endregion

    #region Output configuration

    [RelayCommand]
    private async Task TrySetOverwrite()
    {
        // Without the licence the mode stays as it was and the user only sees the alert.
        if (!_licenseGuard.CanOverwrite)
        {
            await Application.Current!.MainPage!.DisplayAlert("License Required",
                "Overwrite (rename in place) is only available with a paid license.\n\n" +
                "Please use \"Save to folder\" instead.", "OK");
            return;
        }
        OutputMode = OutputMode.Overwrite;
    }

    [RelayCommand]
    private void SetSaveToFolder() => OutputMode = OutputMode.SaveToFolder;

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        try
        {
            // The folder last chosen under this key is offered as the starting location.
            var folder = await _folderPicker.PickFolderAsync("Select Output Folder", DialogMemory.GetDirectory("RenameOutputFolder"));
            // A null or empty result, as on cancel, leaves folder and mode untouched.
            if (!string.IsNullOrEmpty(folder))
            {
                DialogMemory.SetDirectory("RenameOutputFolder", folder);
                OutputFolder = folder;
                // The folder is already set, so a change to SaveToFolder here does not reopen the
                // picker in OnOutputModeChanged.
                OutputMode = OutputMode.SaveToFolder;
                _messageService.AddInfo($"Output folder set: {folder}");
            }
        }
        catch (Exception ex)
        {
            _messageService.AddError($"Failed to select folder: {ex.Message}");
        }
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Switching to SaveToFolder with no folder opens the folder picker.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.SaveToFolder;
        }
        RefreshCanRename();
    }

    partial void OnOutputFolderChanged(string value) => RefreshCanRename();

    partial void OnIsProcessingChanged(bool value) => RefreshCanRename();

    [RelayCommand]
    private void OpenOutputFolder()
    {
        // Does nothing when no folder is set or it no longer exists.
        if (string.IsNullOrEmpty(OutputFolder) || !Directory.Exists(OutputFolder))
            return;

        // macOS open
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "open",
            ArgumentList = { OutputFolder },
            UseShellExecute = false
        });
    }

    #endregion

    #region Preview

    [RelayCommand]
    private void RefreshPreview()
    {
        // The preview is rebuilt from scratch on each call.
        Preview.Clear();
        var files = _getSelectedFiles();
        // Same filter as CanRename and ExecuteRenameAsync: only enabled patterns with non-empty
        // FindText apply.
        var activePatterns = Patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.FindText)).ToList();

        foreach (var file in files.Take(50)) // limit preview to 50
        {
            var oldName = Path.GetFileName(file.FullPath);
            var newName = RenameService.ApplyPatterns(oldName, activePatterns);
            // IsChanged is an ordinal string comparison, so a case-only change counts as changed.
            Preview.Add(new RenamePreviewItem
            {
                OriginalName = oldName,
                NewName = newName,
                IsChanged = oldName != newName
            });
        }
        // Keep live count in sync
        OnPropertyChanged(nameof(ActiveFileCount));
        RefreshCanRename();
    }

    #endregion

    #region Execute rename

    /// <summary>
    /// The generated cancel command trips ct, which ends the run in the OperationCanceledException
    /// branch.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteRenameAsync(CancellationToken ct)
    {
        // Usage is recorded with the selection count before the licence check, even when the run
        // stops right after.
        _licenseGuard.TrackTrialUsage("Rename", _getSelectedFiles().Count, null);
        if (!_licenseGuard.CanProcess())
            return;

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        var activePatterns = Patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.FindText)).ToList();
        if (activePatterns.Count == 0)
        {
            _messageService.AddWarning("No rename patterns configured.");
            return;
        }

        // Setting IsProcessing raises CanRename through OnIsProcessingChanged, turning it false
        // for the duration.
        IsProcessing = true;
        Progress = 0;
        ProgressText = "Renaming files...";

        try
        {
            var progressReporter = new Progress<RenameProgress>(p =>
            {
                // Progress is a 0 to 1 fraction; file 3 of 12 gives 0.25, and zero total files
                // gives 0 rather than a division by zero.
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            var result = await _renameService.ExecuteAsync(
                files, activePatterns, OutputMode, OutputFolder, PreserveSubfolders, progressReporter, ct);

            // Example: 5 renamed in 2.34 s, 1 skipped gives "Renamed 5 file(s) in 2.3s, 1 skipped
            // (no change)".
            var summary = $"Renamed {result.FilesRenamed} file(s) in {result.Elapsed.TotalSeconds:F1}s";
            if (result.FilesSkipped > 0) summary += $", {result.FilesSkipped} skipped (no change)";
            if (result.FilesFailed > 0) summary += $", {result.FilesFailed} failed";

            _messageService.AddInfo(summary);
            LastResultSummary = summary;
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Rename cancelled.");
            LastResultSummary = "Cancelled";
        }
        finally
        {
            // Runs on success, cancel or failure so the screen never stays in the processing
            // state.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    #endregion

    /// <summary>
    /// For callers that change the selection from outside, since the count is read through a
    /// delegate with no change event.
    /// </summary>
    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
        RefreshCanRename();
    }

    public void EnforceLicenseConstraints()
    {
        // The mode change runs OnOutputModeChanged, which opens the picker if no output folder is
        // set yet.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.SaveToFolder;
    }

    public void EnsureAtLeastOnePattern()
    {
        if (Patterns.Count == 0)
            Patterns.Add(new RenamePattern { Id = _nextId++ });
    }

    /// <summary>
    /// Next Id handed out to a new pattern, advanced on each add.
    /// </summary>
    private int _nextId = 1;

    /// <summary>
    /// Sets where Ids continue from; the value is taken as given, without a check against Ids
    /// already in Patterns.
    /// </summary>
    public void RestoreNextId(int nextId) => _nextId = nextId;
}
