/*
 * Backs a three-tab settings screen. It mirrors the message service's log into an observable list
 * with per-severity counts, and shows the backup on/off flag and folder taken from the backup
 * service. It also gathers version, OS, runtime, a shortened hardware ID and the data directory
 * for the about tab. The constructor subscribes to new messages before loading the existing log,
 * then fills the backup and about values. Backup edits go to the backup service first and are then
 * persisted through a load-modify-save of the settings state.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly IMessageService _messageService;
    private readonly SettingsService _settingsService;
    private readonly ILicenseClientService _licenseService;
    private readonly BackupService _backupService;
    private readonly LicenseGuard _licenseGuard;

    public ObservableCollection<AppMessage> Messages { get; } = new();

    // Tab state
    public bool IsSettingsTabActive => ActiveTab == "settings";
    public bool IsMessagesTabActive => ActiveTab == "messages";
    public bool IsAboutTabActive => ActiveTab == "about";
    /// <summary>
    /// Read from the license guard on every access; no change notification is raised for it here.
    /// </summary>
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    /// <summary>
    /// Expected values are "settings", "messages" and "about"; any other string leaves all three
    /// tab flags false.
    /// </summary>
    [ObservableProperty] private string _activeTab = "settings";
    [ObservableProperty] private bool _includeSubfoldersDefault = true;
    /// <summary>
    /// Changed only through SetOutputMode, which refuses "overwrite" unless the license guard
    /// allows it.
    /// </summary>
    [ObservableProperty] private string _defaultOutputMode = "suffix";
    [ObservableProperty] private bool _backupEnabled = true;
    /// <summary>
    /// Holds the effective root reported by the backup service, not the raw configured value, so a
    /// reset shows its fallback folder.
    /// </summary>
    [ObservableProperty] private string _backupFolder = string.Empty;

    // Message counts
    [ObservableProperty] private int _infoCount;
    [ObservableProperty] private int _warningCount;
    [ObservableProperty] private int _errorCount;

    // About info
    [ObservableProperty] private string _appVersion = "1.0.0";
    [ObservableProperty] private string _platform = string.Empty;
    [ObservableProperty] private string _runtime = string.Empty;
    [ObservableProperty] private string _hardwareId = string.Empty;
    [ObservableProperty] private string _dataDirectory = string.Empty;

    public SettingsViewModel(
        IMessageService messageService,
        SettingsService settingsService,
        ILicenseClientService licenseService,
        BackupService backupService,
        LicenseGuard licenseGuard)
    {
        _messageService = messageService;
        _settingsService = settingsService;
        _licenseService = licenseService;
        _backupService = backupService;
        _licenseGuard = licenseGuard;

        // The handler is never detached in this class, so the message service keeps this view
        // model referenced.
        _messageService.MessageAdded += OnMessageAdded;

        LoadMessages();
        LoadBackupSettings();
        LoadAboutInfo();
    }

    /// <summary>
    /// The three tab flags are computed with no backing fields, so their change notifications must
    /// be raised here by hand whenever ActiveTab changes.
    /// </summary>
    partial void OnActiveTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsSettingsTabActive));
        OnPropertyChanged(nameof(IsMessagesTabActive));
        OnPropertyChanged(nameof(IsAboutTabActive));
    }

    private void OnMessageAdded(object? sender, AppMessage message)
    {
        // The bound collection must be changed on the UI thread, and the counts are refreshed in
        // the same callback so they match the list.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Messages.Add(message);
            UpdateMessageCounts();
        });
    }

    private void LoadMessages()
    {
        // Clearing first lets a refresh rebuild the list without duplicating entries.
        Messages.Clear();
        foreach (var msg in _messageService.GetMessages())
            Messages.Add(msg);
        UpdateMessageCounts();
    }

    private void UpdateMessageCounts()
    {
        // Counts come from the service's own tally, not from counting the Messages collection.
        var (info, warning, error) = _messageService.GetMessageCounts();
        InfoCount = info;
        WarningCount = warning;
        ErrorCount = error;
    }

    private void LoadBackupSettings()
    {
        BackupEnabled = _backupService.BackupEnabled;
        BackupFolder = _backupService.GetEffectiveBackupRoot();
    }

    private void LoadAboutInfo()
    {
        // Version from assembly
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var informationalVersion = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();

            if (informationalVersion != null && !string.IsNullOrEmpty(informationalVersion.InformationalVersion))
            {
                // Extract just the version part (before any build metadata like +hash)
                var fullVersion = informationalVersion.InformationalVersion;
                // For "1.4.2+meta", plusIndex is 5, giving "Version 1.4.2"; a '+' at index 0 keeps
                // the whole string.
                var plusIndex = fullVersion.IndexOf('+');
                if (plusIndex > 0)
                {
                    fullVersion = fullVersion.Substring(0, plusIndex);
                }
                AppVersion = $"Version {fullVersion}";
            }
            else
            {
                var version = assembly.GetName().Version;
                AppVersion = version != null ? $"Version {version.Major}.{version.Minor}.{version.Build}" : "Version 1.0.0";
            }
        }
        catch
        {
            // Any reflection failure falls back to the fixed version text.
            AppVersion = "Version 1.0.0";
        }

        // Platform info
        Platform = $"{Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})";

        // Runtime info
        Runtime = RuntimeInformation.FrameworkDescription;

        // Hardware ID (truncated)
        HardwareId = GetTruncatedHardwareId();

        // Data directory
        DataDirectory = _settingsService.GetAppDataDirectory();
    }

    private string GetTruncatedHardwareId()
    {
        var fullId = _licenseService.GetHardwareId();
        // IDs of 20 characters or fewer are shown whole; longer ones become the first 10, "..."
        // and the last 10, so a 64-character ID shows as 23 characters.
        if (fullId.Length <= 20)
            return fullId;

        return fullId.Substring(0, 10) + "..." + fullId.Substring(fullId.Length - 10);
    }

    // Tab commands
    [RelayCommand]
    private void SwitchTab(string tab)
    {
        ActiveTab = tab;
    }

    // Message commands
    [RelayCommand]
    private void ClearMessages()
    {
        // Clears the service's store too, so a later refresh does not bring the messages back.
        _messageService.ClearMessages();
        Messages.Clear();
        UpdateMessageCounts();
    }

    [RelayCommand]
    private void RefreshMessages()
    {
        LoadMessages();
    }

    [RelayCommand]
    private async Task CopyMessages()
    {
        // The notice goes through the service, whose MessageAdded event then puts it into this
        // same list.
        if (Messages.Count == 0)
        {
            _messageService.AddInfo("No messages to copy.");
            return;
        }

        var sb = new System.Text.StringBuilder();
        foreach (var msg in Messages)
        {
            // Each line reads like "14:05:09 [severity] text", with the severity written through
            // its string form.
            sb.Append(msg.Timestamp.ToString("HH:mm:ss"))
              .Append(" [")
              .Append(msg.Severity)
              .Append("] ")
              .AppendLine(msg.Message);
        }

        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(sb.ToString());
            // This notice is logged after the text is built, so it is not part of what was copied.
            _messageService.AddInfo($"Copied {Messages.Count} message(s) to clipboard.");
        }
        catch (Exception ex)
        {
            _messageService.AddError($"Failed to copy messages: {ex.Message}");
        }
    }

    // Backup commands
    [RelayCommand]
    private void ToggleBackup()
    {
        BackupEnabled = !BackupEnabled;
        // SaveBackupSettings reads the flag from the backup service, so the service must be
        // updated before saving.
        _backupService.BackupEnabled = BackupEnabled;
        SaveBackupSettings();
    }

    [RelayCommand]
    private async Task BrowseBackupFolder()
    {
        try
        {
            // Use FilePicker to get a file in the target folder, then extract folder
            var result = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "Select Backup Folder"
            });

            // A cancelled pick gives null and leaves every setting unchanged.
            if (result != null)
            {
                // The full path of the picked file, not its folder, is recorded under this key.
                DialogMemory.SetDirectory("SettingsBackupFolder", result.FullPath);
                // No folder picker is used: the user picks any file, and its containing directory
                // becomes the backup root.
                var folder = Path.GetDirectoryName(result.FullPath);
                if (!string.IsNullOrEmpty(folder))
                {
                    _backupService.BackupRootFolder = folder;
                    BackupFolder = _backupService.GetEffectiveBackupRoot();
                    SaveBackupSettings();
                }
            }
        }
        catch (Exception ex)
        {
            _messageService.AddError($"Failed to select folder: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ResetBackupFolder()
    {
        // An empty root clears the custom folder; the effective root is read back so the display
        // shows whatever the service falls back to.
        _backupService.BackupRootFolder = string.Empty;
        BackupFolder = _backupService.GetEffectiveBackupRoot();
        SaveBackupSettings();
    }

    [RelayCommand]
    private void SetOutputMode(string mode)
    {
        // Only "overwrite" is gated; any other mode string is accepted without checks.
        if (mode == "overwrite" && !CanOverwrite)
        {
            _messageService.AddWarning("Overwrite mode is only available with a paid license.");
            return;
        }
        DefaultOutputMode = mode;
    }

    private void SaveBackupSettings()
    {
        // Loading the saved state first keeps every other setting; only the two backup fields are
        // replaced before saving.
        var state = _settingsService.Load();
        state.BackupOnOverwrite = _backupService.BackupEnabled;
        state.BackupRootFolder = _backupService.BackupRootFolder;
        _settingsService.Save(state);
    }
}
