/*
 * Drives the PDF signing screen: the user picks a PKCS#12 certificate, sets the signature
 * appearance and the output mode, then runs a cancellable batch sign over the currently selected
 * files. Loading the certificate fills LoadedCertificate, and the sign command is enabled only
 * while a certificate is present, no run is active, and SaveToFolder has a folder. The license
 * guard limits the Overwrite output mode, and the host calls NotifyLicenseChanged and
 * NotifyFileCountChanged to refresh bound state. A run reports progress through a callback,
 * summarises the result, and writes a log entry on a best-effort basis.
 */
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using Application = Microsoft.Maui.Controls.Application;

namespace PdfBatchEditor.ViewModels;

public partial class SignViewModel : ObservableObject
{
    /// <summary>
    /// Invoked on every read instead of being stored, so each use sees the selection as it stands
    /// at that moment.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly SignService _signService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    // Certificate
    [ObservableProperty] private string _certificatePath = string.Empty;
    /// <summary>
    /// Changing this reloads the certificate only while none is loaded yet; after a successful
    /// load, a new password has no effect until LoadedCertificate is cleared.
    /// </summary>
    [ObservableProperty] private string _certificatePassword = string.Empty;
    [ObservableProperty] private CertificateInfo? _loadedCertificate;

    // Signature appearance
    [ObservableProperty] private SignatureType _signatureType = SignatureType.Invisible;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string _location = string.Empty;

    // Output
    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_signed";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    public SignViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        SignService signService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _signService = signService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;

    /// <summary>
    /// Not backed by a field, so bindings learn of changes only when NotifyFileCountChanged raises
    /// the notification.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;
    public bool HasCertificate => LoadedCertificate is not null;

    /// <summary>
    /// For example, SaveToFolder with a blank folder returns false even when a certificate is
    /// loaded, which keeps the sign button disabled.
    /// </summary>
    private bool CanExecuteSign()
        => !IsProcessing
           && HasCertificate
           && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    /// <summary>
    /// Triggers load when the certificate password changes.
    /// </summary>
    partial void OnCertificatePasswordChanged(string value)
    {
        // Only auto-load when a certificate file has already been selected.
        if (!string.IsNullOrEmpty(CertificatePath) && !HasCertificate)
        {
            LoadCertificateFromPath();
        }
    }

    partial void OnLoadedCertificateChanged(CertificateInfo? value)
    {
        // HasCertificate is derived from LoadedCertificate, so it must be re-announced here;
        // otherwise bindings and the CanExecute check would keep the old value.
        OnPropertyChanged(nameof(HasCertificate));
        ExecuteSignCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task BrowseCertificateAsync()
    {
        // Each platform filters in its own format: file extensions on Windows, a type identifier
        // on the Apple platforms and a MIME type on Android.
        var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.WinUI, new[] { ".pfx", ".p12" } },
            { DevicePlatform.MacCatalyst, new[] { "com.rsa.pkcs-12" } },
            { DevicePlatform.macOS, new[] { "com.rsa.pkcs-12" } },
            { DevicePlatform.iOS, new[] { "com.rsa.pkcs-12" } },
            { DevicePlatform.Android, new[] { "application/x-pkcs12" } },
        });

        var result = await FilePicker.PickAsync(new PickOptions
        {
            FileTypes = fileTypes,
            PickerTitle = "Select Certificate File",
        });

        if (result is not null)
        {
            // Records the chosen path under this key before loading, whether or not the load
            // succeeds.
            DialogMemory.SetDirectory("SignBrowseCertificate", result.FullPath);
            CertificatePath = result.FullPath;
            LoadCertificateFromPath();
        }
    }

    [RelayCommand]
    private void LoadCertificateFromPath()
    {
        // An empty or missing path stops the method before the service is called, so the
        // previously loaded certificate stays in place.
        if (string.IsNullOrEmpty(CertificatePath) || !System.IO.File.Exists(CertificatePath))
        {
            _messageService.AddWarning("Certificate file not found.");
            return;
        }

        // Assigned even when the service returns null, which clears HasCertificate and disables
        // signing through OnLoadedCertificateChanged.
        LoadedCertificate = _signService.LoadCertificate(CertificatePath, CertificatePassword);
        if (LoadedCertificate is not null)
        {
            if (!LoadedCertificate.IsValid)
            {
                var reason = LoadedCertificate.Expires < DateTime.Now
                    ? $"expired on {LoadedCertificate.Expires:d}"
                    : $"not yet valid (starts {LoadedCertificate.Expires:d})";
                _messageService.AddWarning($"Certificate loaded but {reason}: {LoadedCertificate.Subject}");
            }
            else
            {
                _messageService.AddInfo($"Certificate loaded: {LoadedCertificate.Subject} (expires {LoadedCertificate.Expires:d})");
            }
        }
    }

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteSign))]
    private async Task ExecuteSignAsync(System.Threading.CancellationToken ct)
    {
        // Usage is recorded with the current selection count before the license and
        // empty-selection checks, so it is tracked even when the run stops early.
        _licenseGuard.TrackTrialUsage("Sign", _getSelectedFiles().Count, null);
        if (!_licenseGuard.CanProcess())
        {
            return;
        }

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // Backup before overwrite
        string? backupDir = null;
        if (OutputMode == OutputMode.Overwrite)
        {
            // Backups are made only when originals will be replaced; the returned folder is
            // appended to the log entry after signing.
            backupDir = _backupService.BackupFiles(files);
        }

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting signing...";

        try
        {
            // Progress<T> runs this callback on the context that was captured at construction,
            // here the caller's, so the bound properties are updated from there. For example, file
            // index 3 of 12 gives 0.25, and a total of 0 gives 0 instead of dividing by zero.
            var progress = new Progress<SignProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });
            var watermarkText = "PDF Batch Editor trial mode: purchase at www.store.example";

            // The certificate is passed as its path and password, not as LoadedCertificate, so the
            // service opens the file again. Whether a watermark is applied depends on the license.
            var result = await _signService.SignAsync(
                files,
                CertificatePath,
                CertificatePassword,
                SignatureType,
                Reason,
                Location,
                OutputMode,
                OutputSuffix,
                OutputFolder,
                PreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                watermarkText,
                progress, ct);

            // For example, 8 processed and 2 failed in 4.25s gives the summary "8 signed, 2 failed
            // (4.3s)".
            var failedSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Signing complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files signed{failedSuffix}");
            LastResultSummary = result.FilesFailed > 0
                ? $"{result.FilesProcessed} signed, {result.FilesFailed} failed ({result.Elapsed.TotalSeconds:F1}s)"
                : $"{result.FilesProcessed} files signed ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                var logPath = _logService.LogSign(
                    files,
                    CertificatePath,
                    LoadedCertificate,
                    SignatureType,
                    Reason,
                    Location,
                    OutputMode,
                    OutputSuffix,
                    OutputFolder,
                    PreserveSubfolders,
                    _licenseGuard.RequiresWatermark,
                    result);
                if (!string.IsNullOrEmpty(backupDir))
                {
                    _logService.AppendBackupInfo(logPath, backupDir);
                }
            }
            catch { /* logging is best-effort */ }
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Signing cancelled");
            LastResultSummary = "Signing cancelled";
        }
        finally
        {
            // Clearing IsProcessing re-enables the sign command through OnIsProcessingChanged.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        var remembered = DialogMemory.GetDirectory("SignOutputFolder");
        // Opens the picker at the last folder chosen for output when one is remembered.
        var result = !string.IsNullOrEmpty(remembered)
            ? await FolderPicker.Default.PickAsync(remembered)
            : await FolderPicker.Default.PickAsync();
        if (result.IsSuccessful && result.Folder is not null)
        {
            DialogMemory.SetDirectory("SignOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            // Choosing a folder also switches the mode, which runs OnOutputModeChanged with the
            // folder already set.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    public void EnforceLicenseConstraints()
    {
        // Setting the mode here runs OnOutputModeChanged with AddSuffix, which only refreshes the
        // sign command's state.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
        {
            OutputMode = OutputMode.AddSuffix;
        }
    }

    public void NotifyLicenseChanged()
    {
        // Constraints are enforced before CanOverwrite is announced, so bindings do not briefly
        // show Overwrite under a license that forbids it.
        EnforceLicenseConstraints();
        OnPropertyChanged(nameof(CanOverwrite));
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        if (value == OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            // Read before dispatching, so the dialog is shown only if the guard was initialized
            // when the change happened.
            var showDialog = _licenseGuard.IsInitialized;
            // The revert is queued on the dispatcher rather than done inside this change handler,
            // so Overwrite stays set until the queued action runs and sets AddSuffix again.
            Application.Current?.Dispatcher.Dispatch(async () =>
            {
                OutputMode = OutputMode.AddSuffix;
                if (showDialog)
                {
                    await Application.Current.MainPage.DisplayAlert(
                        "Licensed Feature",
                        "Overwrite originals is a paid feature.\n\nPlease activate your license to use this option, or use \"Add suffix\" or \"Save to folder\" instead.",
                        "OK");
                }
            });
            return;
        }

        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);

            // If user cancelled the folder picker and no folder was chosen,
            // revert to AddSuffix to avoid a state where SaveToFolder has
            // no destination.
            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                OutputMode = OutputMode.AddSuffix;
            }
        }
        // Reached for every mode except a blocked Overwrite, because the folder requirement in
        // CanExecuteSign depends on the mode.
        ExecuteSignCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A folder entered or cleared can change whether SaveToFolder mode may sign.
    /// </summary>
    partial void OnOutputFolderChanged(string value) => ExecuteSignCommand.NotifyCanExecuteChanged();

    partial void OnIsProcessingChanged(bool value) => ExecuteSignCommand.NotifyCanExecuteChanged();
}
