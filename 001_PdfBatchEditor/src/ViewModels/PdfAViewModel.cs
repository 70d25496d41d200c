/*
 * Runs PDF/A validation or conversion over the files that a caller-supplied delegate returns, with
 * the run options bound to the UI as observable properties. The execute command tracks trial usage
 * and checks the license, makes a backup when converting in place, and passes the options to
 * PdfAService with a progress callback. It then copies the per-file results into Results and
 * writes an operation log. Partial change handlers keep the command's enabled state current and
 * switch Overwrite back to AddSuffix when the license does not allow it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class PdfAViewModel : ObservableObject
{
    /// <summary>
    /// The delegate is called each time it is needed and never cached, so the counts and the file
    /// list follow the caller's current selection.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly PdfAService _pdfAService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    [ObservableProperty] private PdfAMode _mode = PdfAMode.Validate;
    [ObservableProperty] private PdfALevel _level = PdfALevel.PdfA2b;
    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_pdfa";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;

    public ObservableCollection<PdfAFileResult> Results { get; } = new();

    [ObservableProperty] private PdfAFileResult? _selectedResult;

    public int ActiveFileCount => _getSelectedFiles().Count;
    public List<PdfFileItem> InputFiles => _getSelectedFiles();
    public bool CanOverwrite => _licenseGuard.CanOverwrite;
    public bool HasResults => Results.Count > 0;
    /// <summary>
    /// A file counts as a pass if its status is "Pass" or "Converted". For example, statuses Pass,
    /// Converted and Fail give PassCount 2 and FailCount 1. Any other status string is counted in
    /// none of the three totals.
    /// </summary>
    public int PassCount => Results.Count(r => r.Status == "Pass" || r.Status == "Converted");
    public int FailCount => Results.Count(r => r.Status == "Fail");
    public int ErrorCount => Results.Count(r => r.Status == "Error");

    public PdfAViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        PdfAService pdfAService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _pdfAService = pdfAService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    /// <summary>
    /// Validation can always start when nothing is running. Conversion that saves to a folder also
    /// needs a folder that is not blank, so Convert with SaveToFolder and a folder of only spaces
    /// is disabled.
    /// </summary>
    private bool CanExecutePdfA() =>
        !IsProcessing
        && (Mode == PdfAMode.Validate || OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecutePdfA))]
    private async Task ExecutePdfAAsync(CancellationToken ct)
    {
        // Trial usage is recorded before the license check and the empty check, so a run that is
        // then refused or has no files is still recorded.
        _licenseGuard.TrackTrialUsage($"PdfA_{Mode}", _getSelectedFiles().Count);

        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        string? backupDir = null;
        // Only an in-place conversion backs up the originals, and it does so before the service
        // can replace them. The returned directory is later added to the run's log.
        if (Mode == PdfAMode.Convert && OutputMode == OutputMode.Overwrite)
        {
            backupDir = _backupService.BackupFiles(files);
        }

        IsProcessing = true;
        Progress = 0;
        ProgressText = Mode == PdfAMode.Validate ? "Validating..." : "Converting...";
        // The counts are computed properties that do not update on their own when the collection
        // changes, so each one is raised by hand after clearing.
        Results.Clear();
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(PassCount));
        OnPropertyChanged(nameof(FailCount));
        OnPropertyChanged(nameof(ErrorCount));

        try
        {
            var progress = new Progress<PdfAProgress>(p =>
            {
                // Turns the reported position into a fraction from 0 to 1, so file 3 of 12 gives
                // 0.25. A total of zero gives 0 instead of dividing by zero.
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            PdfAResult result;
            if (Mode == PdfAMode.Validate)
            {
                result = await _pdfAService.ValidateAsync(files, Level, progress, ct);
            }
            else
            {
                result = await _pdfAService.ConvertAsync(
                    files, Level, OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                    progress, ct);
            }

            // The results are added only after the whole service call returns, so the list fills
            // all at once rather than file by file.
            foreach (var fileResult in result.FileResults)
                Results.Add(fileResult);

            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(PassCount));
            OnPropertyChanged(nameof(FailCount));
            OnPropertyChanged(nameof(ErrorCount));

            var verb = Mode == PdfAMode.Validate ? "Validation" : "Conversion";
            _messageService.AddInfo($"PDF/A {verb} complete in {result.Elapsed.TotalSeconds:F1}s: {result.PassCount} pass, {result.FailCount} fail");
            LastResultSummary = $"{verb}: {result.PassCount} pass, {result.FailCount} fail ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // Log failures are swallowed so that a finished run is never reported as failed
                // only because the log could not be written.
                var logPath = _logService.LogPdfA(files, Mode, Level,
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders, false, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the token that the generated cancel command signals.
            _messageService.AddWarning($"PDF/A {(Mode == PdfAMode.Validate ? "validation" : "conversion")} cancelled");
            LastResultSummary = "Cancelled";
        }
        catch (Exception ex)
        {
            _messageService.AddError($"PDF/A {(Mode == PdfAMode.Validate ? "validation" : "conversion")} failed: {ExceptionFormatting.FormatShort(ex)}");
            LastResultSummary = "Failed: " + ExceptionFormatting.FormatShort(ex);
        }
        finally
        {
            // Runs on success, cancel or error. Setting IsProcessing back to false makes the
            // command available again through OnIsProcessingChanged.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private void SwitchToValidate()
    {
        Mode = PdfAMode.Validate;
    }

    [RelayCommand]
    private void SwitchToConvert()
    {
        Mode = PdfAMode.Convert;
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The last folder chosen is saved under this key, and the picker opens there when one was
        // saved.
        var lastDir = DialogMemory.GetDirectory("PdfAOutputFolder");
        var result = !string.IsNullOrEmpty(lastDir)
            ? await CommunityToolkit.Maui.Storage.FolderPicker.Default.PickAsync(lastDir)
            : await CommunityToolkit.Maui.Storage.FolderPicker.Default.PickAsync();
        if (result.IsSuccessful && result.Folder is not null)
        {
            DialogMemory.SetDirectory("PdfAOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            // Choosing a folder switches the output mode to SaveToFolder. OutputFolder is set
            // first, so the change handler sees a folder that is not blank.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    /// <summary>
    /// The owner calls this when the file selection changes, because these properties come from the
    /// delegate and raise no change events of their own.
    /// </summary>
    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
        OnPropertyChanged(nameof(InputFiles));
    }

    /// <summary>
    /// Quietly changes Overwrite to AddSuffix when the license does not allow overwriting.
    /// </summary>
    public void EnforceLicenseConstraints()
    {
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }

    public void NotifyLicenseChanged()
    {
        EnforceLicenseConstraints();
        OnPropertyChanged(nameof(CanOverwrite));
    }

    partial void OnModeChanged(PdfAMode value)
    {
        ExecutePdfACommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        if (value == OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            // IsInitialized is read before the switch back is queued. The mode returns to
            // AddSuffix either way, but the dialog appears only if the guard was already
            // initialized.
            var showDialog = _licenseGuard.IsInitialized;
            Application.Current?.Dispatcher.Dispatch(async () =>
            {
                OutputMode = OutputMode.AddSuffix;
                if (showDialog)
                    await Application.Current!.MainPage!.DisplayAlert("Licensed Feature",
                        "Overwrite originals is a paid feature.\n\n" +
                        "Please activate your license to use this option, or use \"Add suffix\" or \"Save to folder\" instead.", "OK");
            });
            return;
        }
        // Choosing SaveToFolder with no folder set opens the folder picker. The mode falls back to
        // AddSuffix if the folder is still blank afterwards.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }
        // The output mode is part of CanExecutePdfA, so the command's enabled state is checked
        // again.
        ExecutePdfACommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputFolderChanged(string value)
    {
        ExecutePdfACommand.NotifyCanExecuteChanged();
    }

    partial void OnIsProcessingChanged(bool value)
    {
        ExecutePdfACommand.NotifyCanExecuteChanged();
    }
}
