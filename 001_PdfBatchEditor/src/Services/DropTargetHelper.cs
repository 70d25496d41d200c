namespace PdfBatchEditor.Services;

/// <summary>
/// Turns a drop on a view into the dropped file paths.
/// </summary>
public static class DropTargetHelper
{
    /// <summary>
    /// Calls <paramref name="onFiles"/> once with every dropped path: file URLs from the Mac drop
    /// session, else paths or file URLs given one per line as text. A drop without paths is ignored.
    /// </summary>
    public static async Task HandleDropAsync(object? sender, DropEventArgs e, Func<string[], Task> onFiles)
    {
        var paths = new List<string>();
#if MACCATALYST
        if (e.PlatformArgs?.DropSession is { } session)
            foreach (var item in session.Items)
                if (await item.ItemProvider.LoadObjectAsync<Foundation.NSUrl>() is { Path: { Length: > 0 } path })
                    paths.Add(path);
#endif
        if (paths.Count == 0 && await e.Data.GetTextAsync() is { Length: > 0 } text)
            paths.AddRange(text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => Uri.TryCreate(p, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : p));
        if (paths.Count > 0)
            await onFiles(paths.ToArray());
    }
}
