namespace PdfBatchEditor.Views;

/// <summary>Keys of the messages views send one another through WeakReferenceMessenger.</summary>
public static class Messages
{
    public const string ResetRename = nameof(ResetRename);
    public const string RequestRenameReset = nameof(RequestRenameReset);
    public const string RenameTemplateOpenedBy = nameof(RenameTemplateOpenedBy);
    public const string StatusChanged = nameof(StatusChanged);
    public const string PreviewDataChanged = nameof(PreviewDataChanged);
}

/// <summary>A message whose Value is its key (see <see cref="Messages"/>) with a text detail.</summary>
public sealed record AppMessage<T>(T Value, string Detail);
