/*
 * Writes one CSV log per batch run of each PDF operation into a logs folder under the app data
 * directory, and lists, opens, deletes and adds to those logs. Every Log method gets a path from
 * GenerateLogPath, built from an operation type and the current second. It then writes a
 * Parameters section of Section,Parameter,Value rows, followed by one or more numbered tables, and
 * returns the path after its writer has closed the file. Text cells pass through Escape and are
 * wrapped in quotes, while numbers, flags and enum names go in raw. GetAllLogs later reads the
 * operation type back from the file name prefix, and AppendBackupInfo adds to a log only after its
 * Log method has returned.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Holds only the log folder path. Each call opens and closes its own writer, so an instance keeps
/// no file open between calls.
/// </summary>
public class OperationLogService
{
    /// <summary>
    /// Absolute folder that every generated log path is combined with and that every listing reads;
    /// it is fixed for the life of the instance.
    /// </summary>
    private readonly string _logDir;

    /// <summary>
    /// Builds the folder as a logs subfolder of the settings service's app data directory and
    /// creates it at once. CreateDirectory does nothing when the folder already exists, so
    /// constructing the service again keeps existing logs.
    /// </summary>
    public OperationLogService(SettingsService settingsService)
    {
        _logDir = Path.Combine(settingsService.GetAppDataDirectory(), "logs");
        Directory.CreateDirectory(_logDir);
    }

    /// <summary>
    /// Exposes the same path used for writing, so callers can show where logs are written.
    /// </summary>
    public string LogDirectory => _logDir;

    /// <summary>
    /// Writes the text find-and-replace log in three sections: run parameters and totals, one Pairs
    /// row per pair in list order, and one Files row per entry in the result's FileResults. Returns
    /// the new file's path.
    /// </summary>
    public string LogFindReplace(
        List<FindReplacePair> pairs,
        List<PdfFileItem> sourceFiles,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        FindReplaceResult result)
    {
        // The FindReplace prefix is shared with LogFindReplaceCombined, so GetAllLogs reports both
        // kinds of log under the same operation type.
        var logPath = GenerateLogPath("FindReplace");

        // Append is false, so an existing file at the same path is truncated. Encoding.UTF8 makes
        // the writer put a byte order mark at the start of the new file. The using declaration
        // closes the file when the method exits.
        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        // The operation label is a literal with no comma or quote, so it is written without
        // quoting.
        writer.WriteLine("Parameters,Operation,Find & Replace (Text)");
        // The date is formatted through the current culture, unlike the duration rows, which pin
        // InvariantCulture.
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Enum values are written by name and unquoted.
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        // Only the setting that matters for the chosen mode is logged. AddSuffix adds the suffix
        // row, SaveToFolder adds the folder and subfolder rows, and any other mode adds neither.
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        // string.Create with InvariantCulture forces a period as the decimal separator. Under a
        // culture that uses a comma, F1 would write 1,5 and split the cell in two. Example: an
        // Elapsed of 83.46 seconds is written as Duration,83.5s.
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Skipped,{result.FilesSkipped}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Replacements,{result.TotalReplacements}");
        writer.WriteLine($"Parameters,Total Pages Modified,{result.TotalPagesModified}");
        // A blank line separates sections, and each table below starts with its own Section header
        // row, so the column meanings change from section to section.
        writer.WriteLine();

        // FIND/REPLACE PAIRS
        writer.WriteLine("Section,#,Find,Replace,CaseSensitive,WholeWord,Regex,TextFitting,PageRange,UpdateLinks");
        // Rows are numbered i + 1, so the # column starts at 1 and follows list order.
        for (int i = 0; i < pairs.Count; i++)
        {
            var p = pairs[i];
            // Every free-text cell is escaped and quoted, so commas and quotes inside find,
            // replace or page range text stay in one cell. Flags and TextFitting are written raw.
            writer.WriteLine($"Pairs,{i + 1},\"{Escape(p.FindText)}\",\"{Escape(p.ReplaceText)}\",{p.IsCaseSensitive},{p.IsWholeWord},{p.IsRegex},{p.TextFitting},\"{Escape(p.PageRange)}\",{p.UpdateLinks}");
        }
        writer.WriteLine();

        // FILES
        writer.WriteLine("Section,#,Source Path,Output Path,Success,Replacements,Pages Modified,Skipped,Error,Warnings");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var f = result.FileResults[i];
            // Uses InputPath when it has text; otherwise falls back to the bare FileName.
            var sourcePath = !string.IsNullOrEmpty(f.InputPath) ? f.InputPath : f.FileName;
            // Several warnings share one cell separated by " | ". For example, warnings A and B
            // give "A | B". With no warnings the cell is an empty quoted string.
            var warningsText = f.Warnings.Count > 0 ? string.Join(" | ", f.Warnings) : "";
            // Error may be null and is coalesced to empty before escaping. OutputPath goes to
            // Escape directly, which also turns null into an empty cell.
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",\"{Escape(f.OutputPath)}\",{f.Success},{f.Replacements},{f.PagesModified},{f.Skipped},\"{Escape(f.Error ?? "")}\",\"{Escape(warningsText)}\"");
        }

        // The writer is disposed after this return value is computed and before the caller gets
        // the path, so the file is complete and closed by the time the caller can use it.
        return logPath;
    }

    /// <summary>
    /// Writes the image replacement log: parameters and totals, then one Images row per item in the
    /// images list. Unlike the text log, it has no per-file table, and its totals leave out skipped
    /// files and pages modified.
    /// </summary>
    public string LogImageReplace(
        List<ImageFindItem> images,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        ImageReplaceResult result)
    {
        var logPath = GenerateLogPath("ImageReplace");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Find & Replace (Images)");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Replacements,{result.TotalReplacements}");
        writer.WriteLine();

        // IMAGES
        writer.WriteLine("Section,#,Image Label,Dimensions,Occurrences,Replacement Path");
        for (int i = 0; i < images.Count; i++)
        {
            var img = images[i];
            // Dimensions are written as width x height with no spaces; for example, 640 and 480
            // give 640x480. A null replacement path becomes an empty quoted cell.
            writer.WriteLine($"Images,{i + 1},\"{Escape(img.Label)}\",{img.Width}x{img.Height},{img.TotalOccurrences},\"{Escape(img.ReplacementImagePath ?? "")}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Writes the merge log. It records the parameters, the result's output path, success, and the
    /// error and size when present. Then it writes one Files row per input item, whether or not
    /// that item is enabled.
    /// </summary>
    public string LogMerge(
        List<MergeFileItem> files,
        string outputFileName,
        string outputFolder,
        bool addBookmarks,
        bool watermarked,
        MergeResult result)
    {
        var logPath = GenerateLogPath("Merge");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Merge");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Output File Name,\"{Escape(outputFileName)}\"");
        writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
        // The output path comes from the result rather than from the inputs, and Escape turns a
        // null path into an empty cell.
        writer.WriteLine($"Parameters,Output Path,\"{Escape(result.OutputPath)}\"");
        writer.WriteLine($"Parameters,Add Bookmarks,{addBookmarks}");
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Success,{result.Success}");
        // The error row is written only when the merge failed and the message is non-empty.
        if (!result.Success && !string.IsNullOrEmpty(result.Error))
            writer.WriteLine($"Parameters,Error,\"{Escape(result.Error)}\"");
        // Size is logged only when it is positive, so a run with zero output size gets no size
        // row.
        if (result.OutputSize > 0)
        {
            // Dividing bytes by 1048576 gives megabytes. For example, 5242880 bytes is written as
            // 5.00 MB, with a period as the separator because of InvariantCulture.
            var sizeMb = result.OutputSize / (1024.0 * 1024.0);
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Output Size,{sizeMb:F2} MB"));
        }
        writer.WriteLine($"Parameters,Total Input Files,{files.Count}");
        // Enabled Files counts items whose IsEnabled is true, while the table below lists every
        // item. The two counts therefore differ when some items are disabled.
        writer.WriteLine($"Parameters,Enabled Files,{files.Count(f => f.IsEnabled)}");
        writer.WriteLine();

        // FILES
        writer.WriteLine("Section,#,Source Path,Pages,Page Range,Enabled,Size");
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            // Page Range and SizeDisplay are text and are quoted; Pages and IsEnabled are written
            // raw.
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages},\"{Escape(f.PageRange)}\",{f.IsEnabled},\"{Escape(f.SizeDisplay)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Writes the print layout log under the PrintLayout prefix. It records grid, sheet and spacing
    /// settings, output details and result totals, then one Files row per source file with its page
    /// count.
    /// </summary>
    public string LogImposition(
        List<PdfFileItem> sourceFiles,
        ImpositionSettings settings,
        string outputFileName,
        string outputFolder,
        bool watermarked,
        ImpositionResult result)
    {
        var logPath = GenerateLogPath("PrintLayout");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Print Layout (Pages per Sheet)");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Writes the grid and its product. For example, 2 rows and 3 columns give "2 x 3 (6 per
        // sheet)". The cell is unquoted and contains no comma.
        writer.WriteLine($"Parameters,Layout,{settings.Rows} x {settings.Columns} ({settings.Rows * settings.Columns} per sheet)");
        writer.WriteLine($"Parameters,Sheet Size,{settings.Sheet}");
        // The bool is turned into the words Landscape or Portrait.
        writer.WriteLine($"Parameters,Orientation,{(settings.Landscape ? "Landscape" : "Portrait")}");
        // Margin and gutter are in points with one decimal, under InvariantCulture so the
        // separator is always a period.
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Margin (pt),{settings.MarginPoints:F1}"));
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Gutter (pt),{settings.GutterPoints:F1}"));
        writer.WriteLine($"Parameters,Cut Guides,{settings.DrawCutLines}");
        writer.WriteLine($"Parameters,Output File Name,\"{Escape(outputFileName)}\"");
        writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
        writer.WriteLine($"Parameters,Output Path,\"{Escape(result.OutputPath)}\"");
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Success,{result.Success}");
        // Uses the same failure-only error row and positive-only size row as the merge log.
        if (!result.Success && !string.IsNullOrEmpty(result.Error))
            writer.WriteLine($"Parameters,Error,\"{Escape(result.Error)}\"");
        if (result.OutputSize > 0)
        {
            var sizeMb = result.OutputSize / (1024.0 * 1024.0);
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Output Size,{sizeMb:F2} MB"));
        }
        // Input Pages and Sheets Produced come from the result, not from adding up the source
        // files' page counts.
        writer.WriteLine($"Parameters,Input Pages,{result.InputPages}");
        writer.WriteLine($"Parameters,Sheets Produced,{result.SheetsProduced}");
        writer.WriteLine($"Parameters,Total Input Files,{sourceFiles.Count}");
        writer.WriteLine();

        // FILES
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        return logPath;
    }

    /// <summary>
    /// Writes one log for a find-and-replace run that may have covered text, images or both. The
    /// pairs table needs a non-empty textPairs, and the text totals and TextFiles table need a
    /// textResult. The Images table needs a non-empty images list, and the image totals need an
    /// imageResult. Any part whose input is null is left out.
    /// </summary>
    public string LogFindReplaceCombined(
        List<FindReplacePair>? textPairs,
        List<ImageFindItem>? images,
        List<PdfFileItem> sourceFiles,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        FindReplaceResult? textResult,
        ImageReplaceResult? imageResult,
        TimeSpan totalElapsed)
    {
        var logPath = GenerateLogPath("FindReplace");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        // Picks the label from which results exist. Both results give "Text + Images", only
        // imageResult gives "Images", and every other case, including both null, gives "Text".
        var operation = textResult != null && imageResult != null ? "Find & Replace (Text + Images)" :
                       imageResult != null ? "Find & Replace (Images)" :
                       "Find & Replace (Text)";
        writer.WriteLine($"Parameters,Operation,{operation}");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        // Uses the caller's totalElapsed, labelled Total Duration, instead of either result's own
        // Elapsed. Each part's own duration is logged beside its totals.
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Total Duration,{totalElapsed.TotalSeconds:F1}s"));
        writer.WriteLine();

        // TEXT PAIRS (if applicable)
        if (textPairs != null && textPairs.Count > 0)
        {
            writer.WriteLine("Section,#,Find,Replace,CaseSensitive,WholeWord,Regex,TextFitting,PageRange,UpdateLinks");
            for (int i = 0; i < textPairs.Count; i++)
            {
                var p = textPairs[i];
                writer.WriteLine($"Pairs,{i + 1},\"{Escape(p.FindText)}\",\"{Escape(p.ReplaceText)}\",{p.IsCaseSensitive},{p.IsWholeWord},{p.IsRegex},{p.TextFitting},\"{Escape(p.PageRange)}\",{p.UpdateLinks}");
            }
            writer.WriteLine();
        }

        // TEXT RESULTS (if applicable)
        if (textResult != null)
        {
            // These totals reuse the Parameters label but follow the pairs table without a header
            // row of their own. A reader grouping rows by the first cell still finds them with the
            // other parameters. The Text prefix keeps them apart from the image totals.
            writer.WriteLine($"Parameters,Text Files Processed,{textResult.FilesProcessed}");
            writer.WriteLine($"Parameters,Text Files Skipped,{textResult.FilesSkipped}");
            writer.WriteLine($"Parameters,Text Files Failed,{textResult.FilesFailed}");
            writer.WriteLine($"Parameters,Text Total Replacements,{textResult.TotalReplacements}");
            writer.WriteLine($"Parameters,Text Pages Modified,{textResult.TotalPagesModified}");
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Text Duration,{textResult.Elapsed.TotalSeconds:F1}s"));
            writer.WriteLine();

            // TEXT FILES
            writer.WriteLine("Section,#,Source Path,Output Path,Success,Replacements,Pages Modified,Skipped,Error,Warnings");
            for (int i = 0; i < textResult.FileResults.Count; i++)
            {
                var f = textResult.FileResults[i];
                var sourcePath = !string.IsNullOrEmpty(f.InputPath) ? f.InputPath : f.FileName;
                var warningsText = f.Warnings.Count > 0 ? string.Join(" | ", f.Warnings) : "";
                // Rows are labelled TextFiles instead of Files; otherwise the columns match the
                // file table of LogFindReplace.
                writer.WriteLine($"TextFiles,{i + 1},\"{Escape(sourcePath)}\",\"{Escape(f.OutputPath)}\",{f.Success},{f.Replacements},{f.PagesModified},{f.Skipped},\"{Escape(f.Error ?? "")}\",\"{Escape(warningsText)}\"");
            }
            writer.WriteLine();
        }

        // IMAGES (if applicable)
        if (images != null && images.Count > 0)
        {
            writer.WriteLine("Section,#,Image Label,Dimensions,Occurrences,Replacement Path");
            for (int i = 0; i < images.Count; i++)
            {
                var img = images[i];
                writer.WriteLine($"Images,{i + 1},\"{Escape(img.Label)}\",{img.Width}x{img.Height},{img.TotalOccurrences},\"{Escape(img.ReplacementImagePath ?? "")}\"");
            }
            writer.WriteLine();
        }

        // IMAGE RESULTS (if applicable)
        if (imageResult != null)
        {
            // The image totals are the last rows. Like the text totals, they carry the Parameters
            // label, with no header row and no blank line after them.
            writer.WriteLine($"Parameters,Image Files Processed,{imageResult.FilesProcessed}");
            writer.WriteLine($"Parameters,Image Files Failed,{imageResult.FilesFailed}");
            writer.WriteLine($"Parameters,Image Total Replacements,{imageResult.TotalReplacements}");
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Image Duration,{imageResult.Elapsed.TotalSeconds:F1}s"));
        }

        return logPath;
    }

    /// <summary>
    /// Writes the split log: mode-dependent parameters, result totals, an optional ranges table,
    /// then one Files row per source file with its page count.
    /// </summary>
    public string LogSplit(
        List<PdfFileItem> sourceFiles,
        SplitMode splitMode,
        List<SplitRange> ranges,
        int everyNPages,
        string namingPattern,
        SplitSaveTo saveTo,
        string saveToFolder,
        bool watermarked,
        SplitResult result)
    {
        var logPath = GenerateLogPath("Split");
        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Split");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Split Mode,{splitMode}");
        // The page count is written only for EveryN mode. Ranges are listed only for Ranges mode
        // and only when there is at least one.
        if (splitMode == SplitMode.EveryN)
            writer.WriteLine($"Parameters,Every N Pages,{everyNPages}");
        writer.WriteLine($"Parameters,Naming Pattern,\"{Escape(namingPattern)}\"");
        writer.WriteLine($"Parameters,Save To,{saveTo}");
        // The folder row is written only when the destination is ChooseFolder.
        if (saveTo == SplitSaveTo.ChooseFolder)
            writer.WriteLine($"Parameters,Save To Folder,\"{Escape(saveToFolder)}\"");
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        // Output Files Created is taken from the result and logged beside the processed and failed
        // source counts.
        writer.WriteLine($"Parameters,Output Files Created,{result.OutputFilesCreated}");
        writer.WriteLine();

        // RANGES
        if (splitMode == SplitMode.Ranges && ranges.Count > 0)
        {
            writer.WriteLine("Section,#,From,To,Label");
            for (int i = 0; i < ranges.Count; i++)
            {
                var r = ranges[i];
                // From and To are written raw; only the label is quoted.
                writer.WriteLine($"Ranges,{i + 1},{r.From},{r.To},\"{Escape(r.Label)}\"");
            }
            writer.WriteLine();
        }

        // FILES
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        return logPath;
    }

    /// <summary>
    /// Writes the redaction log. It records style and output settings, totals, a Patterns table of
    /// every pattern with its enabled flag and match count, and the source files. An Errors table
    /// is added only when the result recorded file errors.
    /// </summary>
    public string LogRedact(
        List<PdfFileItem> sourceFiles,
        List<RedactPattern> patterns,
        RedactStyle redactStyle,
        string? replacementText,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        RedactResult result)
    {
        var logPath = GenerateLogPath("Redact");
        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Redact");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Redact Style,{redactStyle}");
        // The replacement text row appears only for the ReplaceText style, and a null text is
        // written as an empty quoted cell.
        if (redactStyle == RedactStyle.ReplaceText)
            writer.WriteLine($"Parameters,Replacement Text,\"{Escape(replacementText ?? "")}\"");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Redactions,{result.TotalRedactions}");
        writer.WriteLine();

        // PATTERNS
        writer.WriteLine("Section,#,Label,Pattern,Enabled,Match Count");
        for (int i = 0; i < patterns.Count; i++)
        {
            var p = patterns[i];
            // Disabled patterns are listed too, with IsEnabled written as False.
            writer.WriteLine($"Patterns,{i + 1},\"{Escape(p.Label)}\",\"{Escape(p.Pattern)}\",{p.IsEnabled},{p.MatchCount}");
        }
        writer.WriteLine();

        // FILES
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        // The errors table is left out entirely when there are no errors, so the file then ends
        // with the Files table.
        if (result.FileErrors.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Section,#,File,Error");
            for (int i = 0; i < result.FileErrors.Count; i++)
            {
                // Each error entry is deconstructed into file and message, and both are escaped
                // and quoted.
                var (file, error) = result.FileErrors[i];
                writer.WriteLine($"Errors,{i + 1},\"{Escape(file)}\",\"{Escape(error)}\"");
            }
        }

        return logPath;
    }

    /// <summary>
    /// Writes the optimize log: profile and image settings, output settings, totals with bytes
    /// saved in megabytes, and one row per file result. An Errors table follows when any errors
    /// were recorded.
    /// </summary>
    public string LogOptimize(
        List<PdfFileItem> sourceFiles,
        OptimizeProfile profile,
        int imageDpi,
        int jpegQuality,
        bool compressStreams,
        bool removeMetadata,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        OptimizeResult result)
    {
        var logPath = GenerateLogPath("Optimize");
        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Optimize");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Profile,{profile}");
        // DPI and JPEG quality are logged as given, next to the profile name.
        writer.WriteLine($"Parameters,Image DPI,{imageDpi}");
        writer.WriteLine($"Parameters,JPEG Quality,{jpegQuality}");
        writer.WriteLine($"Parameters,Compress Streams,{compressStreams}");
        writer.WriteLine($"Parameters,Remove Metadata,{removeMetadata}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        // Converts the saved byte total to megabytes; for example, 1572864 bytes becomes 1.50 MB.
        double savedMb = result.TotalBytesSaved / (1024.0 * 1024.0);
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Total Bytes Saved,{savedMb:F2} MB"));
        writer.WriteLine();

        // PER-FILE RESULTS
        writer.WriteLine("Section,#,Source Path,Original Size,Optimized Size,Saving %");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var f = result.FileResults[i];
            var sourcePath = !string.IsNullOrEmpty(f.SourcePath) ? f.SourcePath : f.Name;
            // Sizes are raw byte counts, while the saving is a one-decimal percentage with a
            // literal percent sign. The whole row is built under InvariantCulture, so 23.456 is
            // written as 23.5%.
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Files,{i + 1},\"{Escape(sourcePath)}\",{f.OriginalSize},{f.OptimizedSize},{f.SavingPercent:F1}%"));
        }

        if (result.FileErrors.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Section,#,File,Error");
            for (int i = 0; i < result.FileErrors.Count; i++)
            {
                var (file, error) = result.FileErrors[i];
                writer.WriteLine($"Errors,{i + 1},\"{Escape(file)}\",\"{Escape(error)}\"");
            }
        }

        return logPath;
    }

    /// <summary>
    /// Writes the PDF/A log for either mode. Output settings and the watermark flag are written
    /// only for Convert; other modes log only the level, totals and per-file status.
    /// </summary>
    public string LogPdfA(
        List<PdfFileItem> sourceFiles,
        PdfAMode mode,
        PdfALevel level,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        PdfAResult result)
    {
        var logPath = GenerateLogPath("PdfA");
        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        // The mode name is part of the operation label; for example, Convert gives "PDF/A
        // Convert".
        writer.WriteLine($"Parameters,Operation,PDF/A {mode}");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Mode,{mode}");
        writer.WriteLine($"Parameters,Target Level,{level}");
        if (mode == PdfAMode.Convert)
        {
            writer.WriteLine($"Parameters,Output Mode,{outputMode}");
            if (outputMode == OutputMode.AddSuffix)
                writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
            if (outputMode == OutputMode.SaveToFolder)
            {
                writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
                writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
            }
            writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        }
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Pass,{result.PassCount}");
        writer.WriteLine($"Parameters,Fail,{result.FailCount}");
        writer.WriteLine();

        // PER-FILE RESULTS
        writer.WriteLine("Section,#,Source Path,Status,Detected Level,Issues");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var f = result.FileResults[i];
            var sourcePath = !string.IsNullOrEmpty(f.SourcePath) ? f.SourcePath : f.Name;
            // All issues go into one cell as "Severity: Description" items joined by "; ". For
            // example, two issues give "S1: D1; S2: D2". A file with no issues gets an empty cell.
            var issuesText = f.Issues.Count > 0
                ? string.Join("; ", f.Issues.Select(iss => $"{iss.Severity}: {iss.Description}"))
                : "";
            // DetectedLevel is quoted as text; Status is written raw.
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",{f.Status},\"{Escape(f.DetectedLevel)}\",\"{Escape(issuesText)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Writes a CSV log for the Make Searchable run, with per-file
    /// results and per-page detail (detected kind, text char count,
    /// image coverage, OCR confidence).
    /// </summary>
    public string LogMakeSearchable(
        List<PdfFileItem> sourceFiles,
        OutputMode outputMode,
        string? outputSuffix,
        string? outputFolder,
        bool preserveSubfolders,
        int dpi,
        string[] languages,
        double lowConfidenceThreshold,
        bool watermarked,
        MakeSearchableBatchResult result)
    {
        // Uses the MakeSearchable prefix. The sections are parameters, a Files table, a Pages
        // table when page detail exists, and a DirectoryErrors table when errors exist.
        var logPath = GenerateLogPath("MakeSearchable");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Make Searchable");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Rasterization DPI,{dpi}");
        // Languages are joined with ", " into one quoted cell, so the commas between them stay
        // inside it.
        writer.WriteLine($"Parameters,Languages,\"{Escape(string.Join(", ", languages))}\"");
        // The threshold is written with two decimals, so 0.6 becomes 0.60.
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Low Confidence Threshold,{lowConfidenceThreshold:F2}"));
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix ?? "")}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder ?? "")}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed (OCR'd),{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Skipped (already digital),{result.FilesSkippedAsDigital}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Pages OCR'd,{result.TotalPagesOcrd}");
        writer.WriteLine($"Parameters,Total Pages Skipped (already had text),{result.TotalPagesSkipped}");
        writer.WriteLine();

        // FILES (one row per file, file-level verdict)
        writer.WriteLine("Section,#,Source Path,Kind,Success,Short-Circuited,Pages OCR'd,Pages Skipped,Avg Confidence,Low-Confidence Pages,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var f = result.FileResults[i];
            var sourcePath = !string.IsNullOrEmpty(f.SourcePath) ? f.SourcePath : f.FileName;
            // Low-confidence page numbers are joined with bare commas, so the cell must stay
            // quoted. For example, pages 3 and 7 give "3,7".
            var lcPages = f.LowConfidencePages.Count > 0 ? string.Join(",", f.LowConfidencePages) : "";
            // The average is a fraction shown as a whole percent, so 0.873 gives 87%. A zero or
            // negative average leaves the cell blank instead of writing 0%.
            var avgPct = f.AverageConfidence > 0 ? $"{f.AverageConfidence * 100:F0}%" : "";
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",{f.KindDisplay},{f.Success},{f.WasShortCircuited},{f.PagesProcessed},{f.PagesSkipped},{avgPct},\"{Escape(lcPages)}\",\"{Escape(f.ErrorMessage)}\"");
        }

        // PAGES (one row per page across all files with detail available)
        if (result.FileResults.Any(f => f.PageDetails.Count > 0))
        {
            // The Pages table is written only if at least one file has page details; files without
            // details add no rows.
            writer.WriteLine();
            writer.WriteLine("Section,#,File,Page,Detected Kind,Text Chars,Image Coverage,Has Invisible Layer,Was OCR'd,Word Count,Confidence");
            // rowNum runs across all files instead of restarting for each file. For example, a
            // first file with 3 pages fills rows 1 to 3, and the next file starts at 4.
            int rowNum = 1;
            for (int i = 0; i < result.FileResults.Count; i++)
            {
                var f = result.FileResults[i];
                // Page rows name the file by FileName, not by the SourcePath-or-FileName choice
                // used in the Files table.
                var fileName = f.FileName;
                foreach (var p in f.PageDetails)
                {
                    var conf = p.Confidence > 0 ? $"{p.Confidence * 100:F0}%" : "";
                    // ImageCoverageRatio uses the P0 percent format, so 0.42 is written as a whole
                    // percent, 42%, in the current culture's style. Confidence follows the same
                    // blank-when-zero rule as the file average.
                    writer.WriteLine($"Pages,{rowNum++},\"{Escape(fileName)}\",{p.PageNumber},{p.DetectedKind},{p.TextCharCount},{p.ImageCoverageRatio:P0},{p.HasInvisibleTextLayer},{p.WasOcrd},{p.WordCount},{conf}");
                }
            }
        }

        // ERRORS
        if (result.FileErrors.Count > 0)
        {
            // FileErrors are written under a DirectoryErrors label with Directory and Detail
            // headings, unlike the Errors tables of the other logs.
            writer.WriteLine();
            writer.WriteLine("Section,#,Directory,Detail");
            for (int i = 0; i < result.FileErrors.Count; i++)
            {
                var (file, error) = result.FileErrors[i];
                writer.WriteLine($"DirectoryErrors,{i + 1},\"{Escape(file)}\",\"{Escape(error)}\"");
            }
        }

        return logPath;
    }

    /// <summary>
    /// Writes the signing log. It records the certificate path and, when a certificate is given,
    /// its subject, serial, expiry and validity. Then come the signature options, output settings,
    /// totals and the source files.
    /// </summary>
    public string LogSign(
        List<PdfFileItem> sourceFiles,
        string certificatePath,
        CertificateInfo? certificate,
        SignatureType signatureType,
        string reason,
        string location,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        SignResult result)
    {
        var logPath = GenerateLogPath("Sign");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Sign");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Certificate,\"{Escape(certificatePath)}\"");
        // A null certificate skips all four detail rows, so only the path is logged.
        if (certificate != null)
        {
            writer.WriteLine($"Parameters,Certificate Subject,\"{Escape(certificate.Subject)}\"");
            writer.WriteLine($"Parameters,Certificate Serial,\"{Escape(certificate.Serial)}\"");
            // The expiry is formatted as a date only, with no time.
            writer.WriteLine($"Parameters,Certificate Expires,{certificate.Expires:yyyy-MM-dd}");
            writer.WriteLine($"Parameters,Certificate Valid,{certificate.IsValid}");
        }
        writer.WriteLine($"Parameters,Signature Type,{signatureType}");
        // Reason and location rows appear only when they are non-empty.
        if (!string.IsNullOrEmpty(reason))
            writer.WriteLine($"Parameters,Reason,\"{Escape(reason)}\"");
        if (!string.IsNullOrEmpty(location))
            writer.WriteLine($"Parameters,Location,\"{Escape(location)}\"");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine();

        // FILES
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        return logPath;
    }

    /// <summary>
    /// Writes the security log. It receives only whether each password was set, so no password
    /// value reaches the file.
    /// </summary>
    public string LogSecurity(
        List<PdfFileItem> sourceFiles,
        SecurityMode mode,
        bool hasUserPassword,
        bool hasOwnerPassword,
        SecurityPreset preset,
        PdfPermissionFlags permissions,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        SecurityResult result)
    {
        var logPath = GenerateLogPath("Security");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Security");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Mode,{mode}");
        // Password flags, preset, permissions and the encryption label are logged only in Encrypt
        // mode.
        if (mode == SecurityMode.Encrypt)
        {
            writer.WriteLine($"Parameters,User Password Set,{hasUserPassword}");
            writer.WriteLine($"Parameters,Owner Password Set,{hasOwnerPassword}");
            writer.WriteLine($"Parameters,Preset,{preset}");
            writer.WriteLine($"Parameters,Permissions,{permissions}");
            // The encryption row is a fixed text and is not read from any parameter.
            writer.WriteLine($"Parameters,Encryption,AES-256 (PDF 2.0)");
        }
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine();

        // FILES
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        // This errors table has no # column: its header is Section,File,Error, and each row is
        // Errors followed by the file and the message.
        if (result.FileErrors.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Section,File,Error");
            foreach (var (file, error) in result.FileErrors)
            {
                writer.WriteLine($"Errors,\"{Escape(file)}\",\"{Escape(error)}\"");
            }
        }

        return logPath;
    }

    /// <summary>
    /// Writes the form fill log. It records mode and options, totals, a Fields table and the source
    /// files. It adds a data audit block when the result has one, and an Errors table when errors
    /// exist. fileNameColumn is optional and is logged only in Batch mode.
    /// </summary>
    public string LogFormFill(
        List<PdfFileItem> sourceFiles,
        FormMode formMode,
        bool flattenAfterFill,
        string? dataSourcePath,
        List<FormField> fields,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        FormFillResult result,
        string? fileNameColumn = null)
    {
        var logPath = GenerateLogPath("FormFill");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Form Fill");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Form Mode,{formMode}");
        writer.WriteLine($"Parameters,Flatten After Fill,{flattenAfterFill}");
        // The data source and filename column rows each need Batch mode and a non-empty value, and
        // each is checked separately.
        if (formMode == FormMode.Batch && !string.IsNullOrEmpty(dataSourcePath))
            writer.WriteLine($"Parameters,Data Source,\"{Escape(dataSourcePath)}\"");
        if (formMode == FormMode.Batch && !string.IsNullOrEmpty(fileNameColumn))
            writer.WriteLine($"Parameters,Filename Column,\"{Escape(fileNameColumn)}\"");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Fields Filled,{result.FieldsFilled}");
        writer.WriteLine();

        // FIELDS
        writer.WriteLine("Section,#,Field Name,Field Type,Value,Mapped Column");
        for (int i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            // All four field cells go through Escape, so a null value or an unmapped column
            // becomes an empty quoted cell.
            writer.WriteLine($"Fields,{i + 1},\"{Escape(f.Name)}\",\"{Escape(f.FieldType)}\",\"{Escape(f.Value)}\",\"{Escape(f.MappedColumn)}\"");
        }
        writer.WriteLine();

        // FILES
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        // BATCH DATA AUDIT (only in batch mode)
        var audit = result.BatchAudit;
        // The audit block is written only when BatchAudit is non-null. Its rows carry a DataAudit
        // label under a fresh Section,Parameter,Value header.
        if (audit != null)
        {
            writer.WriteLine();
            writer.WriteLine("Section,Parameter,Value");
            writer.WriteLine($"DataAudit,Data Source,\"{Escape(audit.DataSourcePath)}\"");
            writer.WriteLine($"DataAudit,Total Raw Rows,{audit.TotalRawRows}");
            writer.WriteLine($"DataAudit,Header Line Number,{audit.HeaderLineNumber}");
            writer.WriteLine($"DataAudit,Comment Rows Skipped,{audit.CommentRowsSkipped}");
            writer.WriteLine($"DataAudit,Blank Rows Skipped,{audit.BlankRowsSkipped}");
            writer.WriteLine($"DataAudit,Data Rows Processed,{audit.DataRowsProcessed}");
            // These rows log only the size of each list; the lists themselves follow below when
            // they are non-empty.
            writer.WriteLine($"DataAudit,Rows With No Mapped Values,{audit.RowsWithNoMappedValues.Count}");
            writer.WriteLine($"DataAudit,Rows With Embedded Newlines,{audit.RowsWithEmbeddedNewlines.Count}");
            writer.WriteLine($"DataAudit,Mapped Fields,{audit.MappedFields.Count}");
            writer.WriteLine($"DataAudit,Unmapped Form Fields,{audit.UnmappedFormFields.Count}");
            writer.WriteLine($"DataAudit,Unused CSV Columns,{audit.UnusedCsvColumns.Count}");
            writer.WriteLine($"DataAudit,Missing CSV Columns,{audit.MissingCsvColumns.Count}");

            // Line-number lists are capped at 200 entries by JoinTrimmed, so the cell stays
            // bounded however many lines the data source has.
            if (audit.CommentLineNumbers.Count > 0)
                writer.WriteLine($"DataAudit,Comment CSV Lines,\"{Escape(JoinTrimmed(audit.CommentLineNumbers, 200))}\"");
            if (audit.BlankLineNumbers.Count > 0)
                writer.WriteLine($"DataAudit,Blank CSV Lines,\"{Escape(JoinTrimmed(audit.BlankLineNumbers, 200))}\"");
            if (audit.RowsWithNoMappedValues.Count > 0)
                writer.WriteLine($"DataAudit,Empty-Mapped CSV Lines,\"{Escape(JoinTrimmed(audit.RowsWithNoMappedValues, 200))}\"");
            if (audit.RowsWithEmbeddedNewlines.Count > 0)
                writer.WriteLine($"DataAudit,Embedded-Newline CSV Lines,\"{Escape(JoinTrimmed(audit.RowsWithEmbeddedNewlines, 200))}\"");
            // Name lists (headers, unmapped fields, unused columns and missing columns) are joined
            // in full with no cap.
            if (audit.Headers.Count > 0)
                writer.WriteLine($"DataAudit,Headers,\"{Escape(string.Join(", ", audit.Headers))}\"");
            if (audit.UnmappedFormFields.Count > 0)
                writer.WriteLine($"DataAudit,Unmapped Form Fields List,\"{Escape(string.Join(", ", audit.UnmappedFormFields))}\"");
            if (audit.UnusedCsvColumns.Count > 0)
                writer.WriteLine($"DataAudit,Unused CSV Columns List,\"{Escape(string.Join(", ", audit.UnusedCsvColumns))}\"");
            if (audit.MissingCsvColumns.Count > 0)
                writer.WriteLine($"DataAudit,Missing CSV Columns List,\"{Escape(string.Join(", ", audit.MissingCsvColumns))}\"");

            // The mapping table uses its own counter n, because MappedFields is walked with
            // foreach and deconstructed into field and column.
            if (audit.MappedFields.Count > 0)
            {
                writer.WriteLine();
                writer.WriteLine("Section,#,Form Field,CSV Column");
                int n = 1;
                foreach (var (field, column) in audit.MappedFields)
                {
                    writer.WriteLine($"DataAuditMap,{n++},\"{Escape(field)}\",\"{Escape(column)}\"");
                }
            }
        }

        // Uses the same numberless Section,File,Error layout as the security log.
        if (result.FileErrors.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Section,File,Error");
            foreach (var (file, error) in result.FileErrors)
            {
                writer.WriteLine($"Errors,\"{Escape(file)}\",\"{Escape(error)}\"");
            }
        }

        return logPath;
    }

    /// <summary>
    /// Joins line numbers with ", ". Past max, it keeps the first max entries and appends a count
    /// of the rest. For example, 250 numbers with max 200 give the first 200 followed by " (+50
    /// more)". Exactly 200 are all joined with no suffix, and an empty list gives an empty string.
    /// </summary>
    private static string JoinTrimmed(IReadOnlyList<int> lines, int max)
    {
        if (lines.Count <= max)
            return string.Join(", ", lines);
        return string.Join(", ", lines.Take(max)) + $" (+{lines.Count - max} more)";
    }

    /// <summary>
    /// Writes the pipeline log. It records each step's enabled flag, plus that step's summary only
    /// when it is enabled, then output settings, totals including steps executed and merge success,
    /// and the source files.
    /// </summary>
    public string LogPipeline(
        List<PdfFileItem> sourceFiles,
        bool textFrEnabled,
        bool imageFrEnabled,
        bool mergeEnabled,
        string textFrSummary,
        string imageFrSummary,
        string mergeSummary,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        PipelineResult result)
    {
        var logPath = GenerateLogPath("Pipeline");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        // PARAMETERS
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Batch Pipeline");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Summaries are text built by the caller and are quoted; a disabled step logs only its
        // flag.
        writer.WriteLine($"Parameters,Text Find/Replace Enabled,{textFrEnabled}");
        if (textFrEnabled)
            writer.WriteLine($"Parameters,Text Find/Replace,\"{Escape(textFrSummary)}\"");
        writer.WriteLine($"Parameters,Image Find/Replace Enabled,{imageFrEnabled}");
        if (imageFrEnabled)
            writer.WriteLine($"Parameters,Image Find/Replace,\"{Escape(imageFrSummary)}\"");
        writer.WriteLine($"Parameters,Merge Enabled,{mergeEnabled}");
        if (mergeEnabled)
            writer.WriteLine($"Parameters,Merge,\"{Escape(mergeSummary)}\"");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Steps Executed,{result.StepsExecuted}");
        writer.WriteLine($"Parameters,Merge Success,{result.MergeSuccess}");
        writer.WriteLine();

        // FILES
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        return logPath;
    }

    /// <summary>
    /// Writes the Bates numbering log. It records the number format, placement, skip and
    /// signed-input options, output settings, totals with the first and last number stamped, and
    /// one row per file result.
    /// </summary>
    public string LogBates(
        List<PdfFileItem> sourceFiles,
        string prefix,
        string suffix,
        int startNumber,
        int digits,
        BatesPosition position,
        int fontSize,
        double marginInches,
        string confidentialityLabel,
        bool skipFirstPage,
        bool counterAdvancesOnSkippedPages,
        bool allowSignedInput,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        BatesResult result)
    {
        var logPath = GenerateLogPath("Bates");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Bates Numbering");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Prefix,\"{Escape(prefix)}\"");
        writer.WriteLine($"Parameters,Suffix,\"{Escape(suffix)}\"");
        // Start number and digits are logged as given; the First and Last Number rows below come
        // from the result.
        writer.WriteLine($"Parameters,Start Number,{startNumber}");
        writer.WriteLine($"Parameters,Digits,{digits}");
        writer.WriteLine($"Parameters,Position,{position}");
        writer.WriteLine($"Parameters,Font Size,{fontSize}");
        // Margin in inches with two decimals under InvariantCulture, so 0.5 becomes 0.50.
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Margin (inches),{marginInches:F2}"));
        // The label row is skipped for a null, empty or whitespace-only label.
        if (!string.IsNullOrWhiteSpace(confidentialityLabel))
            writer.WriteLine($"Parameters,Confidentiality Label,\"{Escape(confidentialityLabel)}\"");
        writer.WriteLine($"Parameters,Skip First Page,{skipFirstPage}");
        writer.WriteLine($"Parameters,Counter Advances On Skipped Pages,{counterAdvancesOnSkippedPages}");
        writer.WriteLine($"Parameters,Allow Signed Input,{allowSignedInput}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Pages Stamped,{result.TotalPagesStamped}");
        writer.WriteLine($"Parameters,First Number,{result.FirstNumber}");
        writer.WriteLine($"Parameters,Last Number,{result.LastNumber}");
        writer.WriteLine();

        writer.WriteLine("Section,#,Source Path,Output Path,First,Last,Pages,Success,Warnings,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var f = result.FileResults[i];
            var src = !string.IsNullOrEmpty(f.SourcePath) ? f.SourcePath : f.Name;
            // Warnings are joined with "; " here, not with " | " as in the find-and-replace logs.
            var warnings = f.Warnings.Count > 0 ? string.Join("; ", f.Warnings) : "";
            // Error goes to Escape without coalescing, and Escape returns empty for null.
            writer.WriteLine($"Files,{i + 1},\"{Escape(src)}\",\"{Escape(f.OutputPath)}\",{f.FirstNumber},{f.LastNumber},{f.PagesStamped},{f.Success},\"{Escape(warnings)}\",\"{Escape(f.Error)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Writes the metadata scrub log: one flag per group of fields stripped, output settings,
    /// totals with fields removed, and one row per file result. It shares the Metadata prefix with
    /// LogMetadataApply, so both are listed under one operation type.
    /// </summary>
    public string LogMetadata(
        List<PdfFileItem> sourceFiles,
        bool stripAuthor,
        bool stripTitleSubjectKeywords,
        bool stripCreatorProducer,
        bool stripDates,
        bool stripXmp,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        MetadataResult result)
    {
        var logPath = GenerateLogPath("Metadata");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Metadata Scrub");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Strip Author,{stripAuthor}");
        writer.WriteLine($"Parameters,Strip Title/Subject/Keywords,{stripTitleSubjectKeywords}");
        writer.WriteLine($"Parameters,Strip Creator/Producer,{stripCreatorProducer}");
        writer.WriteLine($"Parameters,Strip Dates,{stripDates}");
        writer.WriteLine($"Parameters,Strip XMP,{stripXmp}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Fields Removed,{result.TotalFieldsRemoved}");
        writer.WriteLine();

        writer.WriteLine("Section,#,Source Path,Output Path,Fields Removed,Success,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var f = result.FileResults[i];
            var src = !string.IsNullOrEmpty(f.SourcePath) ? f.SourcePath : f.FileName;
            writer.WriteLine($"Files,{i + 1},\"{Escape(src)}\",\"{Escape(f.OutputPath)}\",{f.FieldsRemoved},{f.Success},\"{Escape(f.Error)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Writes a CSV log for the metadata editor's Apply action. It
    /// records skipped and XMP-only file counts plus per-file
    /// FieldsWritten.
    /// </summary>
    public string LogMetadataApply(
        List<PdfFileItem> sourceFiles,
        bool syncXmp,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        MetadataResult result)
    {
        // Uses the same Metadata prefix as the scrub log; only the Operation row tells the two
        // apart.
        var logPath = GenerateLogPath("Metadata");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Metadata Edit");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Sync XMP,{syncXmp}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Skipped,{result.FilesSkipped}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        // The XMP Only total comes from FilesXmpOnly, while the per-file XMP Only column below is
        // filled from InfoSkipped.
        writer.WriteLine($"Parameters,Files XMP Only (no /Info dict),{result.FilesXmpOnly}");
        writer.WriteLine($"Parameters,Total Fields Written,{result.TotalFieldsWritten}");
        writer.WriteLine();

        writer.WriteLine("Section,#,Source Path,Output Path,Fields Written,XMP Only,Success,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var f = result.FileResults[i];
            var src = !string.IsNullOrEmpty(f.SourcePath) ? f.SourcePath : f.FileName;
            writer.WriteLine($"Files,{i + 1},\"{Escape(src)}\",\"{Escape(f.OutputPath)}\",{f.FieldsWritten},{f.InfoSkipped},{f.Success},\"{Escape(f.Error)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Writes the watermark log. It records text, placement, size, opacity, color, an optional page
    /// range and output settings. Then come totals and per-file rows with watermarked and total
    /// page counts.
    /// </summary>
    public string LogWatermark(
        List<PdfFileItem> sourceFiles,
        string text,
        WatermarkPlacement placement,
        double fontSize,
        double opacity,
        string colorHex,
        string pageRange,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        WatermarkResult result)
    {
        var logPath = GenerateLogPath("Watermark");

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Watermark");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Text,\"{Escape(text)}\"");
        writer.WriteLine($"Parameters,Placement,{placement}");
        // Font size has no format specifier, but InvariantCulture still keeps a period: 36.5
        // prints as 36.5 and 36 prints as 36.
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Font Size,{fontSize}"));
        // Opacity is written with two decimals, so 0.3 becomes 0.30.
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Opacity,{opacity:F2}"));
        writer.WriteLine($"Parameters,Color,\"{Escape(colorHex)}\"");
        // The page range row is written only when the range has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(pageRange))
            writer.WriteLine($"Parameters,Page Range,\"{Escape(pageRange)}\"");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        // The watermarked flag is labelled Trial Watermarked here, unlike the plain Watermarked
        // label used by the other logs.
        writer.WriteLine($"Parameters,Trial Watermarked,{watermarked}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s"));
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Pages Watermarked,{result.TotalPagesWatermarked}");
        writer.WriteLine();

        writer.WriteLine("Section,#,Source Path,Output Path,Pages Watermarked,Total Pages,Success,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var f = result.FileResults[i];
            var src = !string.IsNullOrEmpty(f.SourcePath) ? f.SourcePath : f.FileName;
            writer.WriteLine($"Files,{i + 1},\"{Escape(src)}\",\"{Escape(f.OutputPath)}\",{f.PagesWatermarked},{f.TotalPages},{f.Success},\"{Escape(f.Error)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Generic log for operations without a dedicated method. It writes parameter pairs supplied by
    /// the caller and per-file results. The file prefix is the operation name with spaces and
    /// slashes removed.
    /// </summary>
    public string LogOperation(
        string operationName,
        Dictionary<string, string> parameters,
        List<OperationFileResult> fileResults,
        TimeSpan elapsed)
    {
        // Only spaces and forward slashes are removed; for example, "Page Numbers/Labels" gives
        // "PageNumbersLabels". An underscore in the name remains, and ExtractOperationType would
        // then read only the part before it.
        var safeName = operationName.Replace(" ", "").Replace("/", "");
        var logPath = GenerateLogPath(safeName);

        using var writer = new StreamWriter(logPath, false, Encoding.UTF8);

        writer.WriteLine("Section,Parameter,Value");
        // The name as given, with spaces, goes into the Operation cell unquoted.
        writer.WriteLine($"Parameters,Operation,{operationName}");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Parameters,Duration,{elapsed.TotalSeconds:F1}s"));
        // Each key is written raw as the Parameter cell, and each value is escaped and quoted.
        // Rows follow the dictionary's enumeration order.
        foreach (var kvp in parameters)
            writer.WriteLine($"Parameters,{kvp.Key},\"{Escape(kvp.Value)}\"");
        writer.WriteLine();

        writer.WriteLine("Section,#,File Name,Output Path,Success,Details,Error");
        for (int i = 0; i < fileResults.Count; i++)
        {
            var f = fileResults[i];
            // File name, output path, details and error all go through Escape, so nulls become
            // empty quoted cells.
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FileName)}\",\"{Escape(f.OutputPath)}\",{f.Success},\"{Escape(f.Details)}\",\"{Escape(f.Error)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Lists every .csv file directly in the log folder, newest creation time first, with its
    /// operation type read from the name prefix. Returns an empty list when the folder no longer
    /// exists, instead of letting GetFiles throw.
    /// </summary>
    public List<LogFileInfo> GetAllLogs()
    {
        if (!Directory.Exists(_logDir))
            return new List<LogFileInfo>();

        return Directory.GetFiles(_logDir, "*.csv")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.CreationTime)
            .Select(f => new LogFileInfo
            {
                FileName = f.Name,
                FullPath = f.FullName,
                CreatedAt = f.CreationTime,
                SizeBytes = f.Length,
                OperationType = ExtractOperationType(f.Name)
            })
            .ToList();
    }

    /// <summary>
    /// Returns true only when the file existed and File.Delete completed. A missing file, or any
    /// exception during the check or the delete, gives false, and the exception is discarded.
    /// </summary>
    public bool DeleteLog(string fullPath)
    {
        try
        {
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Starts the system open command as a separate process with the file path; a path that does
    /// not exist returns quietly. ArgumentList passes the path as one argument, so spaces in it
    /// need no quoting. The method does not wait for the process.
    /// </summary>
    public void OpenLog(string fullPath)
    {
        if (!File.Exists(fullPath)) return;
        var startInfo = new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(fullPath);
        Process.Start(startInfo);
    }

    public void OpenLogDirectory()
    {
        // Recreates the folder first, so open always has a directory to show even if it was
        // removed after construction.
        Directory.CreateDirectory(_logDir);
        var startInfo = new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(_logDir);
        Process.Start(startInfo);
    }

    /// <summary>
    /// Builds operationType_yyyyMMdd_HHmmss.csv in the log folder from the local clock, with
    /// InvariantCulture fixing the digits. The name changes only once per second. Two logs of the
    /// same type in one second therefore get the same path, and the second writer, opened with
    /// append false, replaces the first file.
    /// </summary>
    private string GenerateLogPath(string operationType)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var fileName = $"{operationType}_{timestamp}.csv";
        return Path.Combine(_logDir, fileName);
    }

    /// <summary>
    /// Returns the text before the first underscore, which is the prefix GenerateLogPath wrote. A
    /// name with no underscore, or one starting with an underscore, gives Unknown. For example, a
    /// MakeSearchable log name gives MakeSearchable.
    /// </summary>
    private static string ExtractOperationType(string fileName)
    {
        var underscoreIdx = fileName.IndexOf('_');
        if (underscoreIdx <= 0) return "Unknown";
        return fileName.Substring(0, underscoreIdx);
    }

    /// <summary>
    /// Appends backup information to an existing log file.
    /// </summary>
    public void AppendBackupInfo(string logPath, string backupDirectory)
    {
        // Call this after the Log method has returned, when its writer is already closed. Append
        // mode adds to the end without a second byte order mark, and a file that does not exist is
        // created holding only this block. Any failure, such as an unreachable folder, is
        // discarded, and the caller is not told.
        try
        {
            using var writer = new StreamWriter(logPath, append: true, Encoding.UTF8);
            writer.WriteLine();
            writer.WriteLine("Section,Parameter,Value");
            // The backup section repeats the Section,Parameter,Value header and uses Backup as its
            // first cell.
            writer.WriteLine($"Backup,Directory,\"{Escape(backupDirectory)}\"");
        }
        catch { }
    }

    /// <summary>
    /// Doubles every double quote, the CSV rule for quotes inside a quoted cell; callers add the
    /// surrounding quotes themselves. Null or empty input gives an empty string. For example, say
    /// "hi" becomes say ""hi"". Commas and line breaks are left as they are and stay inside the
    /// cell because of the caller's quotes.
    /// </summary>
    private static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        return value.Replace("\"", "\"\"");
    }
}
