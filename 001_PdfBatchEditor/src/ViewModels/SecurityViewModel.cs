/*
 * Backs the screen that password-protects or unlocks a batch of PDF files. The user picks a mode,
 * passwords, a permission preset or individual permission switches, and an output mode. Generated
 * property-change hooks keep the derived flags, the preset's switches and the run command's
 * enabled state in step. Running the command reads the current file list from the injected
 * delegate, backs files up when they will be overwritten, and hands everything to the security
 * service with a progress reporter. It then posts a summary and writes an operation log, while
 * license state limits overwriting in place and decides whether output is watermarked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Storage;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class SecurityViewModel : ObservableObject
{
    /// <summary>
    /// Called on every use rather than cached, so counts and each run see the file list as it
    /// stands at that moment.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly SecurityService _securityService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    /// <summary>
    /// Raises no change notification of its own; the owner must call NotifyFileCountChanged after
    /// the selection changes for bindings to refresh.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;

    [ObservableProperty] private SecurityMode _mode = SecurityMode.Encrypt;
    [ObservableProperty] private string _userPassword = string.Empty;
    [ObservableProperty] private string _ownerPassword = string.Empty;
    /// <summary>
    /// Changing this re-applies the preset to the six permission switches below through
    /// OnSelectedPresetChanged; Custom leaves them as they are.
    /// </summary>
    [ObservableProperty] private SecurityPreset _selectedPreset = SecurityPreset.PrintOnly;
    [ObservableProperty] private bool _permPrint = true;
    [ObservableProperty] private bool _permModifyContents;
    [ObservableProperty] private bool _permCopyText;
    [ObservableProperty] private bool _permAddAnnotations;
    [ObservableProperty] private bool _permFillForms;
    [ObservableProperty] private bool _permPrintHighQuality;
    [ObservableProperty] private bool _showHelp;

    [ObservableProperty] private string _decryptPassword = string.Empty;

    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_secured";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;
    [ObservableProperty] private bool _hasLastLog;

    public bool IsEncryptMode => Mode == SecurityMode.Encrypt;
    public bool IsDecryptMode => Mode == SecurityMode.Decrypt;
    public bool IsCustomPreset => SelectedPreset == SecurityPreset.Custom;
    /// <summary>
    /// True when at least one of the two passwords is set, so encryption is allowed with only a
    /// user password or only an owner password.
    /// </summary>
    public bool HasPasswords => !string.IsNullOrEmpty(UserPassword) || !string.IsNullOrEmpty(OwnerPassword);
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    public SecurityViewModel(Func<List<PdfFileItem>> getSelectedFiles, LicenseGuard licenseGuard, SecurityService securityService, IMessageService messageService, OperationLogService logService, BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _securityService = securityService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    [RelayCommand]
    private void ToggleHelp()
    {
        ShowHelp = !ShowHelp;
    }

    [RelayCommand]
    private void SelectPreset(string presetName)
    {
        // Unrecognised names are ignored, leaving the current preset and switches untouched.
        if (Enum.TryParse<SecurityPreset>(presetName, out var preset))
            SelectedPreset = preset;
    }

    /// <summary>
    /// Sets all six permission switches for a named preset; Custom has no case and changes nothing.
    /// Each assignment raises its own property change.
    /// </summary>
    private void ApplyPreset(SecurityPreset preset)
    {
        switch (preset)
        {
            case SecurityPreset.ViewOnly:
                PermPrint = false;
                PermModifyContents = false;
                PermCopyText = false;
                PermAddAnnotations = false;
                PermFillForms = false;
                PermPrintHighQuality = false;
                break;
            case SecurityPreset.PrintOnly:
                PermPrint = true;
                PermModifyContents = false;
                PermCopyText = false;
                PermAddAnnotations = false;
                PermFillForms = false;
                PermPrintHighQuality = false;
                break;
            case SecurityPreset.NoEditing:
                PermPrint = true;
                PermModifyContents = false;
                PermCopyText = true;
                PermAddAnnotations = true;
                PermFillForms = true;
                PermPrintHighQuality = false;
                break;
            case SecurityPreset.FullAccess:
                PermPrint = true;
                PermModifyContents = true;
                PermCopyText = true;
                PermAddAnnotations = true;
                PermFillForms = true;
                PermPrintHighQuality = true;
                break;
        }
    }

    /// <summary>
    /// Decrypt needs only a decrypt password, so the folder check below applies to encryption
    /// alone. Every property read here has a change hook that tells the command to re-query this
    /// method.
    /// </summary>
    private bool CanExecuteSecurity()
    {
        if (IsProcessing) return false;
        if (Mode == SecurityMode.Decrypt)
            return !string.IsNullOrEmpty(DecryptPassword);
        if (!HasPasswords) return false;
        if (OutputMode == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder)) return false;
        return true;
    }

    /// <summary>
    /// IncludeCancelCommand generates a companion cancel command that cancels ct; the service
    /// receives ct and the catch below handles the resulting cancellation.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteSecurity))]
    private async Task ExecuteSecurityAsync(CancellationToken ct)
    {
        // Trial usage is recorded with the current count before the license gate and before the
        // empty-list check, so a run with zero files is still tracked.
        _licenseGuard.TrackTrialUsage("Security", _getSelectedFiles().Count);
        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        string? backupDir = null;
        // Originals are backed up only when they are about to be overwritten. This runs before the
        // try block, so an exception here propagates without touching IsProcessing.
        if (OutputMode == OutputMode.Overwrite)
            backupDir = _backupService.BackupFiles(files);

        IsProcessing = true;
        Progress = 0;
        ProgressText = Mode == SecurityMode.Encrypt ? "Starting encryption..." : "Starting decryption...";

        try
        {
            // Progress<T> posts callbacks to the context that created it, so these property sets
            // reach the UI thread. Example: file index 3 of 10 gives 0.3, and a total of zero
            // gives 0 instead of dividing by zero.
            var progress = new Progress<SecurityProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            SecurityResult result;
            if (Mode == SecurityMode.Encrypt)
            {
                // Permission flags are built from the switches at call time; whether a watermark
                // is added comes from the license guard's current state.
                result = await _securityService.EncryptAsync(
                    files,
                    UserPassword,
                    OwnerPassword,
                    BuildPermissionFlags(),
                    OutputMode,
                    OutputSuffix,
                    OutputFolder,
                    PreserveSubfolders,
                    _licenseGuard.RequiresWatermark,
                    "PDF Batch Editor trial mode: purchase at www.store.example",
                    progress,
                    ct);
            }
            else
            {
                result = await _securityService.DecryptAsync(
                    files,
                    DecryptPassword,
                    OutputMode,
                    OutputSuffix,
                    OutputFolder,
                    PreserveSubfolders,
                    _licenseGuard.RequiresWatermark,
                    "PDF Batch Editor trial mode: purchase at www.store.example",
                    progress,
                    ct);
            }

            // Example: 8 processed, 2 failed, 4.2 seconds gives "Security complete in 4.2s: 8
            // files encrypted, 2 failed" and the summary "8 encrypted, 2 failed (4.2s)".
            var opType = Mode == SecurityMode.Encrypt ? "encrypted" : "decrypted";
            var errorSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Security complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files {opType}{errorSuffix}");
            LastResultSummary = result.FilesFailed > 0
                ? $"{result.FilesProcessed} {opType}, {result.FilesFailed} failed ({result.Elapsed.TotalSeconds:F1}s)"
                : $"{result.FilesProcessed} files {opType} ({result.Elapsed.TotalSeconds:F1}s)";

            // Any exception from logging is swallowed; the summary has already been shown, and
            // HasLastLog stays unchanged when logging fails.
            try
            {
                // Logs only whether each password was present, not its value, along with the
                // preset, flags, output settings and result.
                var logPath = _logService.LogSecurity(
                    files, Mode, !string.IsNullOrEmpty(UserPassword), !string.IsNullOrEmpty(OwnerPassword),
                    SelectedPreset, BuildPermissionFlags(),
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                // The backup location is attached to the log just written, tying the overwrite to
                // its backup.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
                HasLastLog = true;
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught here; other exceptions from the service propagate after
            // the finally block resets the progress state.
            _messageService.AddWarning("Security operation cancelled");
            LastResultSummary = "Security operation cancelled";
        }
        finally
        {
            // Clearing IsProcessing re-enables the command through OnIsProcessingChanged.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private void OpenOutputFolder()
    {
        // Does nothing for an empty or missing folder. ArgumentList passes the path as one
        // argument, so spaces need no quoting, and the open command is started directly rather
        // than through the shell.
        if (!string.IsNullOrEmpty(OutputFolder) && Directory.Exists(OutputFolder))
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(OutputFolder);
            System.Diagnostics.Process.Start(startInfo);
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The last chosen folder is remembered under this key and used as the picker's starting
        // place when present.
        var dir = DialogMemory.GetDirectory("SecurityOutputFolder");
        FolderPickerResult result;
        if (!string.IsNullOrEmpty(dir))
            result = await FolderPicker.Default.PickAsync(dir);
        else
            result = await FolderPicker.Default.PickAsync();

        if (result.IsSuccessful && result.Folder != null)
        {
            DialogMemory.SetDirectory("SecurityOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            // The folder is set first, so the OutputMode hook sees a non-blank folder and does not
            // start another pick.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    /// <summary>
    /// Adds one flag per enabled switch; with every switch off the result is None.
    /// </summary>
    public PdfPermissionFlags BuildPermissionFlags()
    {
        var flags = PdfPermissionFlags.None;
        if (PermPrint) flags |= PdfPermissionFlags.Print;
        if (PermModifyContents) flags |= PdfPermissionFlags.ModifyContents;
        if (PermCopyText) flags |= PdfPermissionFlags.CopyText;
        if (PermAddAnnotations) flags |= PdfPermissionFlags.AddAnnotations;
        if (PermFillForms) flags |= PdfPermissionFlags.FillForms;
        if (PermPrintHighQuality) flags |= PdfPermissionFlags.PrintHighQuality;
        return flags;
    }

    /// <summary>
    /// Sets the switches from a flag set, then selects the preset whose switches match exactly.
    /// Example: Print plus CopyText matches no preset and selects Custom. Choosing a named preset
    /// re-runs ApplyPreset, which writes the same values back.
    /// </summary>
    public void ApplyPermissionFlags(PdfPermissionFlags flags)
    {
        PermPrint = flags.HasFlag(PdfPermissionFlags.Print);
        PermModifyContents = flags.HasFlag(PdfPermissionFlags.ModifyContents);
        PermCopyText = flags.HasFlag(PdfPermissionFlags.CopyText);
        PermAddAnnotations = flags.HasFlag(PdfPermissionFlags.AddAnnotations);
        PermFillForms = flags.HasFlag(PdfPermissionFlags.FillForms);
        PermPrintHighQuality = flags.HasFlag(PdfPermissionFlags.PrintHighQuality);

        if (!PermPrint && !PermModifyContents && !PermCopyText && !PermAddAnnotations && !PermFillForms && !PermPrintHighQuality)
            SelectedPreset = SecurityPreset.ViewOnly;
        else if (PermPrint && !PermModifyContents && !PermCopyText && !PermAddAnnotations && !PermFillForms && !PermPrintHighQuality)
            SelectedPreset = SecurityPreset.PrintOnly;
        else if (PermPrint && !PermModifyContents && PermCopyText && PermAddAnnotations && PermFillForms && !PermPrintHighQuality)
            SelectedPreset = SecurityPreset.NoEditing;
        else if (PermPrint && PermModifyContents && PermCopyText && PermAddAnnotations && PermFillForms && PermPrintHighQuality)
            SelectedPreset = SecurityPreset.FullAccess;
        else
            SelectedPreset = SecurityPreset.Custom;
    }

    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    /// <summary>
    /// Falls back to adding a suffix when overwrite is selected but not permitted; unlike the
    /// OutputMode hook, no dialog is shown here.
    /// </summary>
    public void EnforceLicenseConstraints()
    {
        if (!CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }

    public void NotifyLicenseChanged()
    {
        // The constraint is applied first, so OutputMode is already valid when bindings re-read
        // CanOverwrite.
        EnforceLicenseConstraints();
        OnPropertyChanged(nameof(CanOverwrite));
    }

    partial void OnModeChanged(SecurityMode value)
    {
        OnPropertyChanged(nameof(IsEncryptMode));
        OnPropertyChanged(nameof(IsDecryptMode));
        // Mode decides which passwords CanExecuteSecurity checks, so the command must re-query.
        ExecuteSecurityCommand.NotifyCanExecuteChanged();
    }

    partial void OnUserPasswordChanged(string value) => ExecuteSecurityCommand.NotifyCanExecuteChanged();
    partial void OnOwnerPasswordChanged(string value) => ExecuteSecurityCommand.NotifyCanExecuteChanged();

    partial void OnSelectedPresetChanged(SecurityPreset value)
    {
        // Custom keeps the current switches, which lets the user set them individually.
        OnPropertyChanged(nameof(IsCustomPreset));
        if (value != SecurityPreset.Custom)
            ApplyPreset(value);
    }

    partial void OnDecryptPasswordChanged(string value) => ExecuteSecurityCommand.NotifyCanExecuteChanged();

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Overwrite without a license is undone, and the run command is not notified here; the
        // deferred reset triggers that notification when it runs.
        if (value == OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            // Captured before dispatch. The dialog appears only once the license guard is
            // initialized, while the reset to AddSuffix happens either way.
            var showDialog = _licenseGuard.IsInitialized;
            // The reset is deferred to the dispatcher instead of being assigned inside this change
            // hook; its assignment re-enters this method with AddSuffix.
            Application.Current?.Dispatcher.Dispatch(async () =>
            {
                OutputMode = OutputMode.AddSuffix;
                if (showDialog)
                    await Application.Current!.MainPage!.DisplayAlert("Licensed Feature", "Overwrite originals is a paid feature.\n\nPlease activate your license to use this option, or use \"Add suffix\" or \"Save to folder\" instead.", "OK");
            });
            return;
        }

        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            // The async command runs until its first await, so if the picker has not finished, the
            // check below sees a blank folder and falls back to AddSuffix. A successful pick then
            // sets SaveToFolder itself.
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                OutputMode = OutputMode.AddSuffix;
            }
        }
        ExecuteSecurityCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Folder and processing state both feed CanExecuteSecurity, so each change makes the command
    /// re-query.
    /// </summary>
    partial void OnOutputFolderChanged(string value) => ExecuteSecurityCommand.NotifyCanExecuteChanged();
    partial void OnIsProcessingChanged(bool value) => ExecuteSecurityCommand.NotifyCanExecuteChanged();
}
