/*
 * Backs a log-management view: it loads log file entries from OperationLogService into an
 * observable collection and offers commands to open, delete and check or uncheck them. Each delete
 * asks the service to remove the file first, then drops the entry from the collection. The
 * checked-state properties are computed on every read, so NotifyCheckedChanged must run after any
 * change to IsChecked or to Logs. That method is public, so code outside this class can also raise
 * it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class LogCenterViewModel : ObservableObject
{
    private readonly OperationLogService _logService;

    public ObservableCollection<LogFileInfo> Logs { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedLog))]
    private LogFileInfo? _selectedLog;

    public bool HasSelectedLog => SelectedLog != null;

    [ObservableProperty]
    private bool _hasNoLogs = true;

    public int CheckedCount => Logs.Count(l => l.IsChecked);
    public bool HasCheckedLogs => CheckedCount > 0;
    /// <summary>
    /// An empty list counts as not all checked.
    /// </summary>
    public bool IsAllChecked => Logs.Count > 0 && Logs.All(l => l.IsChecked);

    public LogCenterViewModel(OperationLogService logService)
    {
        _logService = logService;
        // The returned task is not awaited, so Logs fills in after construction finishes.
        RefreshLogsCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task RefreshLogs()
    {
        // GetAllLogs runs on a thread-pool thread, and the collection is changed only after the
        // await resumes.
        var logs = await Task.Run(_logService.GetAllLogs);
        Logs.Clear();
        foreach (var log in logs)
            Logs.Add(log);

        HasNoLogs = Logs.Count == 0;
        NotifyCheckedChanged();
    }

    [RelayCommand]
    private void OpenLog()
    {
        if (SelectedLog != null)
            _logService.OpenLog(SelectedLog.FullPath);
    }

    [RelayCommand]
    private void ViewLog(LogFileInfo log)
    {
        if (log != null)
            _logService.OpenLog(log.FullPath);
    }

    [RelayCommand]
    private void DeleteLog(LogFileInfo log)
    {
        if (log == null) return;
        _logService.DeleteLog(log.FullPath);
        Logs.Remove(log);
        // Clears the selection so it never points at a removed entry.
        if (SelectedLog == log) SelectedLog = null;
        HasNoLogs = Logs.Count == 0;
        NotifyCheckedChanged();
    }

    [RelayCommand]
    private void DeleteAllLogs()
    {
        if (Logs.Count == 0) return;
        foreach (var log in Logs.ToList())
            _logService.DeleteLog(log.FullPath);
        Logs.Clear();
        SelectedLog = null;
        HasNoLogs = true;
        NotifyCheckedChanged();
    }

    [RelayCommand]
    private void DeleteCheckedLogs()
    {
        // Copies the matches into a list first, because the loop below removes items from Logs.
        var checkedLogs = Logs.Where(l => l.IsChecked).ToList();
        if (checkedLogs.Count == 0) return;
        foreach (var log in checkedLogs)
        {
            _logService.DeleteLog(log.FullPath);
            Logs.Remove(log);
        }
        // The selection is cleared even if the selected log was not checked.
        SelectedLog = null;
        HasNoLogs = Logs.Count == 0;
        NotifyCheckedChanged();
    }

    [RelayCommand]
    private void CheckAll()
    {
        foreach (var l in Logs) l.IsChecked = true;
        NotifyCheckedChanged();
    }

    [RelayCommand]
    private void CheckNone()
    {
        foreach (var l in Logs) l.IsChecked = false;
        NotifyCheckedChanged();
    }

    public void NotifyCheckedChanged()
    {
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(HasCheckedLogs));
        OnPropertyChanged(nameof(IsAllChecked));
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        _logService.OpenLogDirectory();
    }
}
