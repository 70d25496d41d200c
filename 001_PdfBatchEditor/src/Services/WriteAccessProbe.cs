using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Checks before a run that every output folder can be written, so a refused folder fails the
/// run once up front instead of once per file.
/// </summary>
public static class WriteAccessProbe
{
    public static (bool Ok, string Folder, string Message) ProbeOutputDirs(
        List<PdfFileItem> files, OutputMode mode, string suffix, string folder, bool preserveSubfolders,
        IMessageService messages, string operationName)
    {
        var dirs = files
            .Select(f => Path.GetDirectoryName(FindReplaceService.ResolveOutputPath(
                f.FullPath, mode, suffix, folder, preserveSubfolders, f.SourceRoot)) ?? string.Empty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return ProbeOutputDirs(dirs, messages, operationName);
    }

    /// <summary>
    /// A folder that does not exist yet is tested through the nearest folder above it that does.
    /// </summary>
    public static (bool Ok, string Folder, string Message) ProbeOutputDirs(
        string[] dirs, IMessageService messages, string operationName)
    {
        foreach (var dir in dirs)
        {
            var existing = dir;
            while (!string.IsNullOrEmpty(existing) && !Directory.Exists(existing))
                existing = Path.GetDirectoryName(existing);
            try
            {
                var probe = Path.Combine(existing ?? dir, $".write-probe-{Guid.NewGuid():N}");
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                var message = $"{operationName}: cannot write to {dir}: {ExceptionFormatting.FormatShort(ex)}";
                messages.AddError(message);
                return (false, dir, message);
            }
        }
        return (true, string.Empty, string.Empty);
    }
}
