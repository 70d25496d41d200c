// Replaces CommunityToolkit.Maui's FolderPicker, FileSaver and their results and CommunityToolkit.Maui.Core's
// Folder, which no registry here serves. They are the platform's dialogs; this machine has none, so each
// answers as a dialog the user closed (IsSuccessful false) and FileSaver writes nothing.
namespace CommunityToolkit.Maui.Core.Primitives
{
    public record Folder(string Path, string Name);
}

namespace CommunityToolkit.Maui.Storage
{
    using CommunityToolkit.Maui.Core.Primitives;

    public record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public record FileSaverResult(string? FilePath, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public interface IFolderPicker
    {
        Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default);
        Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default);
    }

    public interface IFileSaver
    {
        Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
    }

    public static class FolderPicker
    {
        public static IFolderPicker Default { get; } = new ClosedDialog();

        sealed class ClosedDialog : IFolderPicker
        {
            /// <summary>
            /// Unlike the toolkit's platform dialog, this returns at once with no folder and an
            /// OperationCanceledException; initialPath and the token go unused.
            /// </summary>
            public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default) =>
                Task.FromResult(new FolderPickerResult(null, new OperationCanceledException("No folder dialog on this platform")));

            public Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default) =>
                PickAsync(cancellationToken);
        }
    }

    public static class FileSaver
    {
        public static IFileSaver Default { get; } = new ClosedDialog();

        sealed class ClosedDialog : IFileSaver
        {
            /// <summary>
            /// Unlike the toolkit, this shows no dialog and writes nothing from the stream; it
            /// always fails with OperationCanceledException.
            /// </summary>
            public Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default) =>
                Task.FromResult(new FileSaverResult(null, new OperationCanceledException("No save dialog on this platform")));
        }
    }
}
