/*
 * Routes LogEntry events reported by views into the app's message service. LogEntryAsync formats
 * each entry as its source and message, appends a short form of any exception, and chooses the
 * message level from the entry's Level. Debug goes only to the debug output.
 */
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Views;

public enum LogLevel { Debug, Info, Warning, Error }

public enum Category { FileIo, Ui, Validation }

/// <summary>One event a view reports.</summary>
public class LogEntry
{
    public DateTime Timestamp { get; set; }
    public LogLevel Level { get; set; }
    public string Source { get; set; } = string.Empty;
    public Category Category { get; set; }
    public string Message { get; set; } = string.Empty;
    public Exception? Exception { get; set; }
}

/// <summary>
/// Puts the events views report into the app's message list; Debug entries go to the debug output only.
/// </summary>
public class AppRuntimeManager
{
    private readonly IMessageService _messages;

    public AppRuntimeManager(IMessageService messages)
    {
        _messages = messages;
    }

    public Task LogEntryAsync(LogEntry entry)
    {
        // Example: Source "Import" and Message "read failed" with an exception give "Import: read
        // failed: " followed by FormatShort's text.
        var text = entry.Exception is null
            ? $"{entry.Source}: {entry.Message}"
            : $"{entry.Source}: {entry.Message}: {ExceptionFormatting.FormatShort(entry.Exception)}";
        switch (entry.Level)
        {
            case LogLevel.Error: _messages.AddError(text); break;
            case LogLevel.Warning: _messages.AddWarning(text); break;
            case LogLevel.Info: _messages.AddInfo(text); break;
            default: System.Diagnostics.Debug.WriteLine(text); break;
        }
        // All work is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }
}
