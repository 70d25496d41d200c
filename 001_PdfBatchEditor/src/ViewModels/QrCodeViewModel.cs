/*
 * Edits the settings for stamping a QR code or barcode onto the selected PDFs and runs that
 * stamping as a batch. Each edit to the encoded text or to the code's type, size or error
 * correction re-runs a preview check and shows the result as a status line. The apply command
 * reads the current file selection and records trial usage before the license check. When
 * overwriting, it backs up the files first. It then calls the QR code service with a snapshot of
 * the settings, shows per-file results and writes an operation log. The command's enabled state is
 * refreshed whenever processing state, content or output choices change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class QrCodeViewModel : ObservableObject
{
    /// <summary>
    /// Called every time the selection is needed, so validation, the file count and each run see
    /// the selection as it is at that moment, not as it was at construction.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly QrCodeService _qrCodeService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    // Add Barcode settings
    [ObservableProperty]
    private string _content = "{FileNameNoExt}";

    [ObservableProperty]
    private BarcodeType _barcodeType;

    [ObservableProperty]
    private QrPosition _position = QrPosition.TopRight;

    [ObservableProperty]
    private double _sizePoints = 72d;

    [ObservableProperty]
    private double _marginInches = 0.5;

    [ObservableProperty]
    private QrErrorCorrection _errorCorrection = QrErrorCorrection.Medium;

    [ObservableProperty]
    private QrPageSelection _pages;

    [ObservableProperty]
    private string _pageRange = string.Empty;

    [ObservableProperty]
    private string _caption = string.Empty;

    [ObservableProperty]
    private bool _includeInPipeline;

    [ObservableProperty]
    private bool _showHelp;

    [RelayCommand]
    private void ToggleHelp() => ShowHelp = !ShowHelp;

    [ObservableProperty]
    private string _validationText = string.Empty;

    [ObservableProperty]
    private bool _validationOk = true;

    // Options
    [ObservableProperty]
    private OutputMode _outputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _outputSuffix = "_qr";

    [ObservableProperty]
    private string _outputFolder = string.Empty;

    [ObservableProperty]
    private bool _preserveSubfolders = true;

    // Processing state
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

    /// <summary>
    /// Cleared and refilled on each run. HasResults is computed from this collection, so it has to
    /// be raised by hand after every change.
    /// </summary>
    public ObservableCollection<QrCodeFileResult> Results { get; } = new();

    public QrCodeViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        QrCodeService qrCodeService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _qrCodeService = qrCodeService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;

        // Runs once here so the status line is filled before the user edits anything. The default
        // content "{FileNameNoExt}" is checked against whatever the selection holds now.
        UpdateValidation();
    }

    /// <summary>
    /// Nothing raises this automatically when the selection changes. The owner must call
    /// NotifyFileCountChanged.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;

    /// <summary>
    /// Builds a new settings object on every read. ApplyQrCodesAsync reads it once, so the run and
    /// its log use the same values even if fields change while the batch is awaited.
    /// </summary>
    public QrCodeSettings Settings => new()
    {
        Content = Content,
        BarcodeType = BarcodeType,
        Position = Position,
        SizePoints = SizePoints,
        MarginInches = MarginInches,
        ErrorCorrection = ErrorCorrection,
        Pages = Pages,
        PageRange = PageRange,
        Caption = Caption
    };

    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    public List<BarcodeType> BarcodeTypeOptions { get; } = Enum.GetValues<BarcodeType>().ToList();
    public List<QrPosition> PositionOptions { get; } = Enum.GetValues<QrPosition>().ToList();
    public List<QrErrorCorrection> ErrorCorrectionOptions { get; } = Enum.GetValues<QrErrorCorrection>().ToList();
    public List<QrPageSelection> PageOptions { get; } = Enum.GetValues<QrPageSelection>().ToList();

    public bool HasResults => Results.Count > 0;

    /// <summary>
    /// Fills in placeholders with sample values so the check sees text of a realistic length. The
    /// first selected file stands in for every file; "document.pdf" and one page are used when
    /// nothing is selected. For example, content "{FileNameNoExt}-{Page}" with a first file named
    /// Report.pdf resolves to "Report-1".
    /// </summary>
    private void UpdateValidation()
    {
        if (string.IsNullOrWhiteSpace(Content))
        {
            ValidationText = "Enter the text or link to encode.";
            ValidationOk = false;
            return;
        }

        // Resolve placeholders roughly to check valid shape
        var selected = _getSelectedFiles();
        var inputName = selected.Count > 0 ? Path.GetFileName(selected[0].FullPath) : "document.pdf";
        // A file whose page count is zero or negative also falls back to 1.
        var pageCount = selected.Count > 0 && selected[0].Pages > 0 ? selected[0].Pages : 1;
        
        var resolved = Content
            .Replace("{FileNameNoExt}", Path.GetFileNameWithoutExtension(inputName), StringComparison.OrdinalIgnoreCase)
            .Replace("{FileName}", inputName, StringComparison.OrdinalIgnoreCase)
            .Replace("{PageCount}", pageCount.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{Page}", "1", StringComparison.OrdinalIgnoreCase)
            .Replace("{Date}", DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{InputSha256}", new string('0', 64), StringComparison.OrdinalIgnoreCase);

        try
        {
            // Only the resolved text, barcode type, size and error correction are passed. This is
            // why only those four properties re-run validation when they change.
            var result = PdfQrStamp.Validate(resolved, new QrAppearance
            {
                BarcodeType = BarcodeType,
                SizePoints = SizePoints,
                ErrorCorrection = ErrorCorrection
            });

            ValidationOk = result.IsValid;
            ValidationText = result.IsValid
                ? (BarcodeType == BarcodeType.QRCode
                    ? $"✓ Scan-ready: QR version {result.Version}, {result.ModuleSizeMm:0.##} mm modules (minimum size {result.MinimumSizePoints:0} pt)."
                    : $"✓ Scan-ready: {result.ModuleSizeMm:0.##} mm bars (minimum width {result.MinimumSizePoints:0} pt).")
                + (string.IsNullOrEmpty(result.Warning) ? "" : $" {result.Warning}")
                : $"⚠ {result.Message}";
        }
        catch (Exception ex)
        {
            // An exception from the check is shown the same way as an invalid result instead of
            // being thrown to the UI.
            ValidationOk = false;
            ValidationText = $"⚠ {ex.Message}";
        }
    }

    [RelayCommand]
    private void SetAddSuffix()
    {
        OutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private async Task TrySetOverwrite()
    {
        // If the license does not allow overwriting, a modal alert is shown and the current output
        // mode stays as it was.
        if (_licenseGuard.CanOverwrite)
        {
            OutputMode = OutputMode.Overwrite;
        }
        else
        {
            await Application.Current!.MainPage!.DisplayAlert(
                "Licensed Feature",
                "Overwrite originals is only available with a paid license.\n\nPlease use \"Add suffix\" or \"Save to folder\" instead.",
                "OK");
        }
    }

    /// <summary>
    /// Content must not be blank, and save-to-folder needs a chosen folder. For example,
    /// SaveToFolder with an empty OutputFolder disables the command, while AddSuffix with an empty
    /// folder does not.
    /// </summary>
    private bool CanApplyQrCodes()
    {
        return !IsProcessing
            && !string.IsNullOrWhiteSpace(Content)
            && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));
    }

    /// <summary>
    /// IncludeCancelCommand also generates a cancel command that signals ct. CanExecute is
    /// re-evaluated only when one of the change handlers below calls NotifyCanExecuteChanged.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanApplyQrCodes))]
    private async Task ApplyQrCodesAsync(CancellationToken ct)
    {
        var selected = _getSelectedFiles();
        if (selected.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // Usage is recorded before the license check, so a run that CanProcess then rejects is
        // still counted.
        _licenseGuard.TrackTrialUsage("QrCodes", selected.Count);

        if (!_licenseGuard.CanProcess())
        {
            return;
        }

        string? backupDir = null;
        if (OutputMode == OutputMode.Overwrite)
        {
            // The backup is made before processing begins. Its folder is added to the log later,
            // and only when the backup returned a path.
            backupDir = _backupService.BackupFiles(selected);
        }

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting...";
        Results.Clear();
        OnPropertyChanged(nameof(HasResults));

        try
        {
            // Progress<T> posts each report to the synchronization context captured here, so the
            // bound properties change on that context. For example, file 3 of 12 gives a progress
            // of 0.25.
            var progress = new Progress<QrCodeProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            var settings = Settings;
            // Any exception other than cancellation is not caught here and escapes the command.
            // The finally block still resets the processing state.
            var result = await _qrCodeService.ExecuteAsync(
                selected,
                settings,
                OutputMode,
                OutputSuffix,
                OutputFolder,
                PreserveSubfolders,
                applyWatermark: _licenseGuard.RequiresWatermark,
                watermarkText: "PDF Batch Editor trial mode: purchase at www.store.example",
                progress,
                ct);

            // Populate results
            foreach (var r in result.FileResults)
            {
                Results.Add(r);
            }
            OnPropertyChanged(nameof(HasResults));

            if (result.FilesFailed > 0)
            {
                _messageService.AddWarning($"{result.FilesFailed} file(s) failed while adding codes");
            }

            _messageService.AddInfo($"QR codes added in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.TotalCodes} codes");

            var summary = $"{result.FilesProcessed} files, {result.TotalCodes} codes ({result.Elapsed.TotalSeconds:F1}s)";
            if (result.FilesFailed > 0)
            {
                summary += $" • {result.FilesFailed} failed";
            }
            LastResultSummary = summary;
            LastResultHasErrors = result.FilesFailed > 0;
            // Set before logging, then set back to false if writing the log throws.
            HasLastLog = true;

            // Log operation
            try
            {
                var settingsDict = new Dictionary<string, string>
                {
                    ["Content"] = settings.Content,
                    ["Type"] = settings.BarcodeType.ToString(),
                    ["Position"] = settings.Position.ToString(),
                    ["Size (pt)"] = settings.SizePoints.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Error Correction"] = settings.ErrorCorrection.ToString(),
                    ["Pages"] = string.IsNullOrWhiteSpace(settings.PageRange) ? settings.Pages.ToString() : settings.PageRange,
                    ["Caption"] = settings.Caption,
                    ["Output Mode"] = OutputMode.ToString(),
                    ["Trial Watermarked"] = _licenseGuard.RequiresWatermark.ToString(),
                    ["Total Codes"] = result.TotalCodes.ToString(System.Globalization.CultureInfo.InvariantCulture)
                };

                var operationFiles = result.FileResults.Select(f => new OperationFileResult
                {
                    FileName = string.IsNullOrEmpty(f.SourcePath) ? f.FileName : f.SourcePath,
                    OutputPath = f.OutputPath,
                    Success = f.Success,
                    Details = $"{f.CodesDrawn} codes; page 1 encodes: {f.FirstContent}",
                    Error = f.Error
                }).ToList();

                var logPath = _logService.LogOperation("QR Codes", settingsDict, operationFiles, result.Elapsed);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch
            {
                // Logging should not break the UI, but no log is offered for this run.
                HasLastLog = false;
            }
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Adding QR codes cancelled");
            // The per-file results already cleared for this run stay empty, and
            // LastResultHasErrors keeps its earlier value.
            LastResultSummary = "Cancelled";
        }
        finally
        {
            // Turning IsProcessing off raises OnIsProcessingChanged, which enables the apply
            // command again.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // Reopens the picker at the last folder stored under this key. A folder is stored only
        // after a successful pick.
        var lastDir = DialogMemory.GetDirectory("QrCodesOutputFolder");
        var result = !string.IsNullOrEmpty(lastDir)
            ? await CommunityToolkit.Maui.Storage.FolderPicker.Default.PickAsync(lastDir)
            : await CommunityToolkit.Maui.Storage.FolderPicker.Default.PickAsync();

        if (result.IsSuccessful && result.Folder != null)
        {
            DialogMemory.SetDirectory("QrCodesOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            // Picking a folder also switches the output mode, which runs OnOutputModeChanged.
            // Because OutputFolder is already set by then, that handler does not open the picker
            // again.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    /// <summary>
    /// Call this whenever the selection changes: it raises ActiveFileCount and re-checks the
    /// content against the new first file.
    /// </summary>
    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
        UpdateValidation();
    }

    /// <summary>
    /// Moves the output mode from Overwrite to AddSuffix when the license no longer allows
    /// overwriting. Any other mode is left unchanged.
    /// </summary>
    public void EnforceLicenseConstraints()
    {
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
        {
            OutputMode = OutputMode.AddSuffix;
        }
    }

    /// <summary>
    /// Content affects both validation and the apply command's enabled state.
    /// </summary>
    partial void OnContentChanged(string value)
    {
        UpdateValidation();
        ApplyQrCodesCommand.NotifyCanExecuteChanged();
    }

    partial void OnBarcodeTypeChanged(BarcodeType value) => UpdateValidation();
    
    partial void OnSizePointsChanged(double value) => UpdateValidation();
    
    partial void OnErrorCorrectionChanged(QrErrorCorrection value) => UpdateValidation();

    /// <summary>
    /// Choosing save-to-folder with no folder starts the browse command. If OutputFolder is still
    /// blank right after that call, the mode falls back to AddSuffix, which runs this handler again
    /// and only refreshes the command.
    /// </summary>
    partial void OnOutputModeChanged(OutputMode value)
    {
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                OutputMode = OutputMode.AddSuffix; // Reset if cancelled
            }
        }
        ApplyQrCodesCommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputFolderChanged(string value)
    {
        ApplyQrCodesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This keeps the apply command disabled during a run, because CanApplyQrCodes checks
    /// IsProcessing.
    /// </summary>
    partial void OnIsProcessingChanged(bool value)
    {
        ApplyQrCodesCommand.NotifyCanExecuteChanged();
    }
}
