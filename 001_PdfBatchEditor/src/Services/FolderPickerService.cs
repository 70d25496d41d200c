using CommunityToolkit.Maui.Storage;

namespace PdfBatchEditor.Services;

public interface IFolderPickerService
{
    /// <summary>
    /// The chosen folder, or null when the user cancels.
    /// </summary>
    Task<string?> PickFolderAsync(string title, string? initialFolder);
}

/// <summary>
/// The toolkit's folder dialog. The dialog has no title of its own, so the title is not shown.
/// </summary>
public class FolderPickerService : IFolderPickerService
{
    public async Task<string?> PickFolderAsync(string title, string? initialFolder)
    {
        var result = string.IsNullOrEmpty(initialFolder)
            ? await FolderPicker.Default.PickAsync(CancellationToken.None)
            : await FolderPicker.Default.PickAsync(initialFolder, CancellationToken.None);
        return result.IsSuccessful ? result.Folder?.Path : null;
    }
}
