using System.Text.RegularExpressions;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Renames PDFs by find/replace patterns: in place (Overwrite) or as renamed copies in the output
/// folder. A file whose name the patterns leave unchanged is skipped.
/// </summary>
public class RenameService
{
    private readonly IMessageService _messages;

    public RenameService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Applies the enabled patterns with a find text in order to the whole file name. The find
    /// text is a regular expression only when IsRegex is set, and the replacement may use $1-style
    /// groups only when IsReplaceRegex is set. Example: "draft" -> "final" turns
    /// "report_draft.pdf" into "report_final.pdf". After its replacement a pattern's flags change the
    /// name without its extension, in this order: upper case, lower case, capitalise each word,
    /// remove separators (space, _, -, .); with Upper on the example gives "REPORT_FINAL.pdf".
    /// </summary>
    public static string ApplyPatterns(string fileName, IReadOnlyList<RenamePattern> patterns)
    {
        var name = fileName;
        foreach (var p in patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.FindText)))
        {
            var find = p.IsRegex ? p.FindText! : Regex.Escape(p.FindText!);
            var replace = p.ReplaceText ?? string.Empty;
            name = Regex.Replace(name, find, p.IsReplaceRegex ? replace : replace.Replace("$", "$$"));
            var ext = Path.GetExtension(name);
            var stem = name[..^ext.Length];
            if (p.ToUpper) stem = stem.ToUpperInvariant();
            if (p.ToLower) stem = stem.ToLowerInvariant();
            if (p.Capitalize) stem = Regex.Replace(stem, @"(?<=^|[ _.\-])\p{Ll}", m => m.Value.ToUpperInvariant());
            if (p.RemoveSeparators) stem = Regex.Replace(stem, @"[ _.\-]", string.Empty);
            name = stem + ext;
        }
        return name;
    }

    /// <summary>One "find → replace" line per pattern, in pattern order.</summary>
    public List<string> PreviewList(IEnumerable<RenamePattern> patterns) =>
        patterns.Select(p => $"{p.FindText} → {p.ReplaceText}").ToList();

    public async Task<RenameResult> ExecuteAsync(
        List<PdfFileItem> files,
        IReadOnlyList<RenamePattern> patterns,
        OutputMode mode,
        string outputFolder,
        bool preserveSubfolders,
        IProgress<RenameProgress> progress,
        CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new RenameResult();
        var root = ComputeCommonRoot(files);

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new RenameProgress { CurrentFileIndex = i, TotalFiles = files.Count, StatusMessage = $"Renaming {file.Name} ({i + 1}/{files.Count})" });

            try
            {
                var oldName = Path.GetFileName(file.FullPath);
                var newName = ApplyPatterns(oldName, patterns);
                if (newName == oldName)
                {
                    result.FilesSkipped++;
                    continue;
                }

                // Overwrite renames the file where it is; any other mode copies it under its new
                // name into the output folder, keeping the subfolders below the common root.
                var target = FindReplaceService.ResolveOutputPath(
                    file.FullPath, mode == OutputMode.Overwrite ? OutputMode.Overwrite : OutputMode.SaveToFolder,
                    string.Empty, outputFolder, preserveSubfolders, root);
                var newPath = Path.Combine(Path.GetDirectoryName(target) ?? ".", newName);
                Directory.CreateDirectory(Path.GetDirectoryName(newPath) ?? ".");

                // An existing file of the new name is never replaced: that file counts as failed.
                if (mode == OutputMode.Overwrite)
                    File.Move(file.FullPath, newPath);
                else
                    File.Copy(file.FullPath, newPath);

                result.FilesRenamed++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        progress.Report(new RenameProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// The deepest folder that holds every file, or an empty string when there is none (no files,
    /// or files on different drives). Files in /a/b and /a/c give /a.
    /// </summary>
    public static string ComputeCommonRoot(List<PdfFileItem> files)
    {
        string? root = null;
        foreach (var dir in files.Select(f => Path.GetDirectoryName(Path.GetFullPath(f.FullPath)) ?? string.Empty))
        {
            root ??= dir;
            // Walk up until this folder is the root itself or lies below it.
            while (root.Length > 0 && dir != root && !dir.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                root = Path.GetDirectoryName(root) ?? string.Empty;
        }
        return root ?? string.Empty;
    }
}
