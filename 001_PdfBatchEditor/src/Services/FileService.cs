/*
 * Turns paths into PdfFileItem records carrying running ids, page counts and sizes, and arranges
 * loaded items into a FileTreeNode hierarchy. LoadFolderAsync lists a folder's PDFs on a worker
 * thread and passes each one through LoadFiles, with the folder as the source root, reporting
 * progress per file. BuildTree then nests those items under folder nodes keyed by their path
 * relative to the root. Ids come from a single counter per FileService instance.
 */
using PdfBatchEditor.Models;
using UglyToad.PdfPig;

namespace PdfBatchEditor.Services;

/// <summary>
/// Reads PDFs off disk into PdfFileItem records and builds the dashboard's folder tree.
/// </summary>
public class FileService
{
    /// <summary>
    /// Next id to hand out; the first file gets 1.
    /// </summary>
    private int _nextId = 1;

    /// <summary>
    /// One item per path. sourceRoot is the folder the files were added from; without it each
    /// file's own folder is used.
    /// </summary>
    public List<PdfFileItem> LoadFiles(string[] paths, string? sourceRoot = null)
    {
        var items = new List<PdfFileItem>();
        foreach (var path in paths)
        {
            var info = new FileInfo(path);
            // Paths that no longer exist are skipped without a message, so the list can be shorter
            // than paths.
            if (!info.Exists)
                continue;
            var folder = info.DirectoryName ?? string.Empty;
            // Interlocked.Increment returns the new value, so subtracting 1 yields the value it
            // replaced; the increment is atomic, so two loads running at once never get the same
            // id.
            items.Add(new PdfFileItem
            {
                Id = Interlocked.Increment(ref _nextId) - 1,
                Name = info.Name,
                FullPath = info.FullName,
                Folder = folder,
                SourceRoot = sourceRoot ?? folder,
                Pages = CountPages(info.FullName),
                SizeBytes = info.Length
            });
        }
        return items;
    }

    public Task<List<PdfFileItem>> LoadFolderAsync(string path, bool includeSubfolders,
        IProgress<string> progress, CancellationToken ct = default) => Task.Run(() =>
    {
        var paths = Directory.GetFiles(path, "*.pdf",
            includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        // Directory.GetFiles gives no fixed order; sorting case-insensitively puts "a.pdf" before
        // "B.pdf" whatever the file system returns.
        Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
        var items = new List<PdfFileItem>();
        for (int i = 0; i < paths.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report($"Reading {i + 1} of {paths.Length}: {Path.GetFileName(paths[i])}");
            items.AddRange(LoadFiles([paths[i]], path));
        }
        return items;
    }, ct);

    /// <summary>
    /// Folder tree under rootFolder: one folder node per directory on the way to each file, files
    /// as leaves in path order. A file node starts ticked as its file is selected.
    /// </summary>
    public FileTreeNode BuildTree(string rootFolder, IEnumerable<PdfFileItem> files)
    {
        // The root is named after the last folder of rootFolder with trailing separators trimmed;
        // when that is empty, as for "/", the whole path is shown.
        var root = new FileTreeNode
        {
            DisplayName = Path.GetFileName(rootFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) is { Length: > 0 } n ? n : rootFolder,
            IsFolder = true
        };
        var folders = new Dictionary<string, FileTreeNode>(StringComparer.OrdinalIgnoreCase) { [""] = root };

        foreach (var file in files.OrderBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase))
        {
            var relDir = Path.GetRelativePath(rootFolder, file.Folder);
            // Files in rootFolder itself (".") and files outside it (starting with "..") are both
            // hung directly under the root.
            if (relDir == "." || relDir.StartsWith(".."))
                relDir = "";
            var parent = root;
            var key = "";
            foreach (var part in relDir.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                // Keys are the relative paths built so far, compared case-insensitively, so a "b"
                // under "a" and a "b" under "c" stay separate nodes while repeated files reuse the
                // same one.
                key = Path.Combine(key, part);
                if (!folders.TryGetValue(key, out var node))
                {
                    node = new FileTreeNode { DisplayName = part, IsFolder = true, Depth = parent.Depth + 1 };
                    folders[key] = node;
                    parent.Children.Add(node);
                }
                parent = node;
            }
            parent.Children.Add(new FileTreeNode
            {
                DisplayName = file.Name,
                File = file,
                Depth = parent.Depth + 1,
                IsChecked = file.IsSelected
            });
        }

        return root;
    }

    private static int CountPages(string path)
    {
        try
        {
            using var doc = PdfDocument.Open(path);
            return doc.NumberOfPages;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FileService] Cannot read {path}: {ex.Message}");
            // A file PdfPig cannot open is still listed, with 0 pages, instead of stopping the
            // load.
            return 0;
        }
    }
}
