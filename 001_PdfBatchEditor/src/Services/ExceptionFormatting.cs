namespace PdfBatchEditor.Services;

/// <summary>
/// Turns exceptions into the short texts shown in messages, results and logs.
/// </summary>
public static class ExceptionFormatting
{
    /// <summary>
    /// The innermost meaningful message on one line.
    /// </summary>
    public static string FormatShort(Exception ex)
    {
        while (ex is AggregateException { InnerException: not null } or System.Reflection.TargetInvocationException { InnerException: not null })
            ex = ex.InnerException!;
        return string.Join(" ", ex.Message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    public static string FormatFileError(string fileName, Exception ex) => $"{fileName}: {FormatShort(ex)}";

    /// <summary>
    /// A hint for the case where the system refused access to the output location (a folder
    /// outside what the app may write, or a cloud folder); null for every other error.
    /// </summary>
    public static string? FormatSandboxError(Exception ex, string attemptedPath)
    {
        if (ex is not UnauthorizedAccessException)
            return null;
        var folder = Path.GetDirectoryName(attemptedPath) ?? attemptedPath;
        return $"the app may not write to \"{folder}\". Pick an output folder with Save to Folder, " +
               "or allow the app access in System Settings → Privacy & Security → Files and Folders.";
    }
}
