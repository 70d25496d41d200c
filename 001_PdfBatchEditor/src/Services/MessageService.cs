/*
 * Keeps an in-memory log of timestamped messages in three severities. All three Add methods go
 * through one private method, which appends under a lock and then raises MessageAdded on the
 * caller's thread after the lock is released. Reads return a copied snapshot, or counts taken
 * under the same lock. The constructor posts one startup info message, so a new log holds an entry
 * until it is cleared.
 */
namespace PdfBatchEditor.Services;

public enum MessageSeverity { Info, Warning, Error }

/// <summary>
/// The app's message log: jobs post info, warnings and errors; Settings → Messages lists them.
/// </summary>
public interface IMessageService
{
    event EventHandler<AppMessage>? MessageAdded;
    void AddInfo(string message);
    void AddWarning(string message);
    void AddError(string message);
    IReadOnlyList<AppMessage> GetMessages();
    void ClearMessages();
    (int InfoCount, int WarningCount, int ErrorCount) GetMessageCounts();
}

public class AppMessage
{
    /// <summary>
    /// This default is overwritten when messages are added through AddMessage.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public MessageSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class MessageService : IMessageService
{
    /// <summary>
    /// Only touched while holding _lock.
    /// </summary>
    private readonly List<AppMessage> _messages = [];
    private readonly object _lock = new();

    public event EventHandler<AppMessage>? MessageAdded;

    public MessageService()
    {
        AddInfo("PDF Batch Editor started - Messages service initialized");
    }

    public void AddInfo(string message)
    {
        AddMessage(MessageSeverity.Info, message);
    }

    public void AddWarning(string message)
    {
        AddMessage(MessageSeverity.Warning, message);
    }

    public void AddError(string message)
    {
        AddMessage(MessageSeverity.Error, message);
    }

    private void AddMessage(MessageSeverity severity, string message)
    {
        var msg = new AppMessage
        {
            Timestamp = DateTime.Now,
            Severity = severity,
            Message = message
        };

        lock (_lock)
        {
            _messages.Add(msg);
        }

        // Raised after the lock is released, so the new message is already visible to GetMessages
        // when a handler runs.
        MessageAdded?.Invoke(this, msg);
    }

    public IReadOnlyList<AppMessage> GetMessages()
    {
        lock (_lock)
        {
            // Copies the list, so later adds or a clear don't change the returned snapshot.
            return _messages.ToList().AsReadOnly();
        }
    }

    public void ClearMessages()
    {
        lock (_lock)
        {
            // Raises no event, so listeners aren't told the log was emptied.
            _messages.Clear();
        }
    }

    public (int InfoCount, int WarningCount, int ErrorCount) GetMessageCounts()
    {
        lock (_lock)
        {
            // All three counts are taken under one lock, so they describe the same moment even
            // while other threads add messages.
            var infoCount = _messages.Count(m => m.Severity == MessageSeverity.Info);
            var warningCount = _messages.Count(m => m.Severity == MessageSeverity.Warning);
            var errorCount = _messages.Count(m => m.Severity == MessageSeverity.Error);
            return (infoCount, warningCount, errorCount);
        }
    }
}
