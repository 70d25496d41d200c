/*
 * Drives a watermarking screen: bindable settings feed one cancellable apply command, which reads
 * the current file selection through a supplied delegate, checks the license, backs up originals
 * when overwriting, and passes everything to the watermark service. Progress reports update the
 * bound progress fields, and per-file results fill the Results collection. A summary and an
 * operation log are written after each completed run. Change handlers for text, output mode,
 * folder and processing state re-evaluate whether the apply command may run. Output mode falls
 * back to suffix mode when the license forbids overwriting or when entering folder mode leaves no
 * folder chosen.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using CommunityToolkit.Maui.Storage;

namespace PdfBatchEditor.ViewModels;

public partial class WatermarkViewModel : ObservableObject
{
    /// <summary>
    /// The delegate is invoked on every use, so counts and runs see the selection as it is at that
    /// moment rather than as it was at construction.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly WatermarkService _watermarkService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    [ObservableProperty]
    private string _text = "CONFIDENTIAL";

    [ObservableProperty]
    private WatermarkPlacement _placement = WatermarkPlacement.Across;

    [ObservableProperty]
    private double _fontSize = 48;

    [ObservableProperty]
    private double _opacity = 0.3;

    [ObservableProperty]
    private string _colorHex = "#C0C0C0";

    [ObservableProperty]
    private string _pageRange = string.Empty;

    [ObservableProperty]
    private bool _includeInPipeline;

    [ObservableProperty]
    private OutputMode _outputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _outputSuffix = "_watermarked";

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

    [ObservableProperty]
    private bool _lastResultHasErrors;

    public ObservableCollection<WatermarkFileResult> Results { get; } = new();

    public List<WatermarkPlacement> PlacementOptions { get; } =
    [
        WatermarkPlacement.Top,
        WatermarkPlacement.Bottom,
        WatermarkPlacement.Center,
        WatermarkPlacement.Across
    ];

    /// <summary>
    /// No change notification is raised automatically when the selection changes, so owners call
    /// NotifyFileCountChanged.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;
    /// <summary>
    /// This value is computed from Results, so ApplyWatermarkAsync raises its change notification
    /// by hand after filling the collection.
    /// </summary>
    public bool HasResults => Results.Count > 0;

    public WatermarkViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        WatermarkService watermarkService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _watermarkService = watermarkService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    [RelayCommand]
    private void SetAddSuffix()
    {
        OutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private async Task TrySetOverwrite()
    {
        if (_licenseGuard.CanOverwrite)
        {
            OutputMode = OutputMode.Overwrite;
        }
        else
        {
            await Application.Current!.MainPage!.DisplayAlert(
                "Licensed Feature",
                "Overwrite originals is only available with a paid license.\n\n" +
                "Please use \"Add suffix\" or \"Save to folder\" instead.",
                "OK");
        }
    }

    /// <summary>
    /// Enables the apply command, and the partial change handlers below re-evaluate it. For
    /// example, SaveToFolder with a blank folder disables it.
    /// </summary>
    private bool CanApplyWatermark()
    {
        if (IsProcessing) return false;
        if (string.IsNullOrWhiteSpace(Text)) return false;
        if (OutputMode == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder)) return false;
        return true;
    }

    /// <summary>
    /// IncludeCancelCommand generates a companion cancel command that cancels ct, and the resulting
    /// OperationCanceledException is handled below.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyWatermark), IncludeCancelCommand = true)]
    private async Task ApplyWatermarkAsync(CancellationToken ct)
    {
        _licenseGuard.TrackTrialUsage("Watermark", _getSelectedFiles().Count, null);
        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        string? backupDir = null;
        // Backs up only in overwrite mode, before any file is touched, and keeps the backup
        // directory so it can be added to the log afterwards.
        if (OutputMode == OutputMode.Overwrite)
        {
            backupDir = _backupService.BackupFiles(files);
        }

        // Setting IsProcessing disables the apply command through OnIsProcessingChanged, and the
        // finally block resets it.
        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting watermarking...";
        Results.Clear();

        try
        {
            // Progress<T> is created on the calling context, so its callback runs there. Being on
            // file 3 of 12 gives 0.25, and a zero total gives 0 instead of dividing by zero.
            var progress = new Progress<WatermarkProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            // The trial flag from the license guard controls whether the service also stamps the
            // fixed trial notice.
            var result = await _watermarkService.ExecuteAsync(
                files,
                Text,
                Placement,
                FontSize,
                Opacity,
                ColorHex,
                PageRange,
                OutputMode,
                OutputSuffix,
                OutputFolder,
                PreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.trial-purchase.example",
                progress,
                ct);

            foreach (var r in result.FileResults)
                Results.Add(r);
            OnPropertyChanged(nameof(HasResults));

            if (result.FilesFailed > 0)
                _messageService.AddWarning($"{result.FilesFailed} file(s) failed during watermarking");

            _messageService.AddInfo($"Watermarking complete in {result.Elapsed.TotalSeconds:F1}s: " +
                                    $"{result.FilesProcessed} files, {result.TotalPagesWatermarked} pages watermarked");

            // Produces a summary such as "10 files, 42 pages watermarked (3.2s) • 2 failed", with
            // the failure part added only when FilesFailed is above zero.
            var summary = $"{result.FilesProcessed} files, {result.TotalPagesWatermarked} pages watermarked ({result.Elapsed.TotalSeconds:F1}s)";
            if (result.FilesFailed > 0)
                summary += $" • {result.FilesFailed} failed";
            LastResultSummary = summary;
            LastResultHasErrors = result.FilesFailed > 0;
            HasLastLog = true;

            // Logging has its own empty catch, so a failure while writing the log never turns a
            // finished run into an error or skips the finally reset.
            try
            {
                var logFilePath = _logService.LogWatermark(files, Text, Placement, FontSize, Opacity,
                    ColorHex, PageRange, OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                {
                    _logService.AppendBackupInfo(logFilePath, backupDir);
                }
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // On cancellation, Results stays empty because it was cleared before the service call,
            // and HasLastLog and LastResultHasErrors keep their previous values.
            _messageService.AddWarning("Watermarking cancelled");
            LastResultSummary = "Watermarking cancelled";
        }
        finally
        {
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The last picked folder is remembered under this key, and an empty value lets the picker
        // open at its default location.
        var dlgDir = DialogMemory.GetDirectory("WatermarkOutputFolder");
        var result = string.IsNullOrEmpty(dlgDir)
            ? await FolderPicker.Default.PickAsync()
            : await FolderPicker.Default.PickAsync(dlgDir);
        if (result.IsSuccessful && result.Folder is not null)
        {
            DialogMemory.SetDirectory("WatermarkOutputFolder", result.Folder.Path);
            // OutputFolder is assigned before OutputMode, so OnOutputModeChanged sees a non-blank
            // folder and does not start another browse.
            OutputFolder = result.Folder.Path;
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    public void EnforceLicenseConstraints()
    {
        // Call this after the license state changes, so an overwrite mode that is no longer
        // allowed is dropped to suffix mode.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
        {
            OutputMode = OutputMode.AddSuffix;
        }
    }

    partial void OnTextChanged(string value)
    {
        ApplyWatermarkCommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Entering SaveToFolder without a folder starts the browse command. If OutputFolder is
        // still blank when checked right afterwards, the mode reverts to AddSuffix, which
        // re-enters this handler with that value.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }
        ApplyWatermarkCommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputFolderChanged(string value)
    {
        ApplyWatermarkCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsProcessingChanged(bool value)
    {
        // Processing state changes, both at the start of a run and in its finally block, re-enable
        // or disable the apply command through CanApplyWatermark.
        ApplyWatermarkCommand.NotifyCanExecuteChanged();
    }
}
