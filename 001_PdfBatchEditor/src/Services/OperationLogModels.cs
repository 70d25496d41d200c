/*
 * Holds the outcome of one operation on one file and describes a log file for a checkable list.
 * LogFileInfo notifies listeners only when its check state changes and derives readable size and
 * date text from its stored values.
 */
using System.ComponentModel;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class OperationFileResult
{
    public bool   Success    { get; set; }
    public string FileName   { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public string Details    { get; set; } = string.Empty;
    public string Error      { get; set; } = string.Empty;
}

// A log file entry that can be checked in a list.
public class LogFileInfo : INotifyPropertyChanged
{
    public string FileName      { get; set; } = string.Empty;
    public string FullPath      { get; set; } = string.Empty;
    public DateTime CreatedAt   { get; set; }
    public long SizeBytes       { get; set; }
    public string OperationType { get; set; } = string.Empty;

    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        // Only IsChecked raises PropertyChanged, so a bound list sees check changes but not later
        // changes to the other properties.
        set { _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Divides by 1024.0 to keep one decimal, for example 1536 bytes gives "1.5 KB", while 1048576
    /// bytes and above switch to MB.
    /// </summary>
    public string SizeDisplay => SizeBytes < 1024 ? $"{SizeBytes} B"
        : SizeBytes < 1024 * 1024 ? $"{SizeBytes / 1024.0:F1} KB"
        : $"{SizeBytes / (1024.0 * 1024.0):F1} MB";

    public string DateDisplay => CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
}
