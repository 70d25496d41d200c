/*
 * Backs the metadata screen, which has two modes. In Edit mode, the selected PDFs' document info
 * is inspected into an editable grid (Inspections), can be round-tripped through a CSV or
 * spreadsheet, and is then written back through MetadataService.ApplyAsync. In Scrub mode, the
 * chosen field groups are stripped through ScrubAsync. The file list is never stored; it is
 * fetched through the injected delegate at each use, so it always reflects the current selection.
 * Both write paths share the output settings, license checks, the backup taken when overwriting,
 * progress reporting and a log write, and both publish per-file rows into Results.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class MetadataViewModel : ObservableObject
{
    /// <summary>
    /// Passed to both service calls together with RequiresWatermark, so the service receives the
    /// text whatever the license state.
    /// </summary>
    private const string TrialWatermarkText = "PDF Batch Editor trial mode: purchase at www.vendor-shop.example";

    /// <summary>
    /// Invoked on every use rather than cached, so counts and runs see the selection as it is at
    /// that moment.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly MetadataService _metadataService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    public MetadataViewModel(Func<List<PdfFileItem>> getSelectedFiles, LicenseGuard licenseGuard,
        MetadataService metadataService, IMessageService messageService, OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _metadataService = metadataService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    /// <summary>
    /// Filled by ReviewMetadataAsync and edited in place by the grid or by import;
    /// ApplyMetadataAsync writes only from these rows.
    /// </summary>
    public ObservableCollection<MetadataInspection> Inspections { get; } = new();
    /// <summary>
    /// Cleared when each apply or scrub run starts, then refilled from the service result's
    /// FileResults.
    /// </summary>
    public ObservableCollection<MetadataFileResult> Results { get; } = new();

    /// <summary>
    /// The generated setter calls OnModeChanged, which raises the derived mode flags.
    /// </summary>
    [ObservableProperty] private MetadataMode _mode = MetadataMode.Edit;

    [ObservableProperty] private bool _includeInPipeline;

    // ----- Scrub options -----
    [ObservableProperty] private bool _stripAuthor = true;
    [ObservableProperty] private bool _stripTitleSubjectKeywords = true;
    [ObservableProperty] private bool _stripCreatorProducer = true;
    [ObservableProperty] private bool _stripDates = true;
    /// <summary>
    /// The five strip flags are passed positionally to ScrubAsync and LogMetadata, so their order
    /// in those calls must match.
    /// </summary>
    [ObservableProperty] private bool _stripXmp = true;

    // ----- Edit options -----
    [ObservableProperty] private bool _syncXmp = true;

    // ----- Output -----
    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    /// <summary>
    /// Used under AddSuffix and handed unchanged to the service and the log.
    /// </summary>
    [ObservableProperty] private string _outputSuffix = "_scrubbed";
    /// <summary>
    /// Blank means no folder has been chosen; CanApplyMetadata and CanScrubMetadata refuse
    /// SaveToFolder runs while it stays blank.
    /// </summary>
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    // ----- State -----
    [ObservableProperty] private bool _isProcessing;
    /// <summary>
    /// A fraction from 0 to 1, set by the progress callback and reset to 0 when a run ends.
    /// </summary>
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    /// <summary>
    /// Set true after a completed run, and set back to false if writing the log throws.
    /// </summary>
    [ObservableProperty] private bool _hasLastLog;
    [ObservableProperty] private string _lastResultSummary = string.Empty;
    [ObservableProperty] private bool _lastResultHasErrors;
    /// <summary>
    /// True only while ReviewMetadataAsync is awaiting the service.
    /// </summary>
    [ObservableProperty] private bool _isInspecting;

    // ----- Computed -----
    public int ActiveFileCount => _getSelectedFiles().Count;
    /// <summary>
    /// Read from the license guard on each access, so it is not cached.
    /// </summary>
    public bool CanOverwrite => _licenseGuard.CanOverwrite;
    /// <summary>
    /// Not raised automatically when the collection changes; code that changes Inspections must
    /// raise HasInspections itself, as ReviewMetadataAsync does.
    /// </summary>
    public bool HasInspections => Inspections.Count > 0;
    public bool HasResults => Results.Count > 0;
    public bool IsEditMode => Mode == MetadataMode.Edit;
    public bool IsScrubMode => Mode == MetadataMode.Scrub;
    /// <summary>
    /// Depends on both processing state and mode, so both OnModeChanged and OnIsProcessingChanged
    /// raise it.
    /// </summary>
    public bool ShowEditCancel => IsProcessing && IsEditMode;
    public bool ShowScrubCancel => IsProcessing && IsScrubMode;

    // ----- Commands -----
    [RelayCommand] private void SetEditMode() => Mode = MetadataMode.Edit;
    [RelayCommand] private void SetScrubMode() => Mode = MetadataMode.Scrub;
    [RelayCommand] private void SetAddSuffix() => OutputMode = OutputMode.AddSuffix;

    /// <summary>
    /// Switches to Overwrite only when the license allows it; otherwise OutputMode is left
    /// unchanged and an alert explains why.
    /// </summary>
    [RelayCommand]
    private async Task TrySetOverwrite()
    {
        if (_licenseGuard.CanOverwrite)
        {
            OutputMode = OutputMode.Overwrite;
        }
        else
        {
            await Application.Current!.MainPage!.DisplayAlert(
                "Licensed Feature",
                "Overwrite originals is only available with a paid license.\n\nPlease use \"Add suffix\" or \"Save to folder\" instead.",
                "OK");
        }
    }

    /// <summary>Loads the selected PDFs' document info into the editable grid.</summary>
    [RelayCommand]
    private async Task ReviewMetadataAsync(CancellationToken ct)
    {
        // Fetched once, so the empty check and the inspection work on the same list.
        List<PdfFileItem> files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // Old rows are dropped before the await, so the grid empties while the service runs; if
        // the scan is cancelled, the grid stays empty.
        Inspections.Clear();
        OnPropertyChanged(nameof(HasInspections));
        IsInspecting = true;
        try
        {
            // Rows are added only after the service returns the whole list, so nothing appears
            // partway through.
            var inspected = await _metadataService.InspectAsync(files, ct);
            foreach (var i in inspected)
                Inspections.Add(i);
            OnPropertyChanged(nameof(HasInspections));
            _messageService.AddInfo($"Inspected metadata for {inspected.Count} file(s)");
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Inspection cancelled");
        }
        finally
        {
            // Resetting in finally clears the busy flag on cancellation and also when another
            // exception escapes.
            IsInspecting = false;
        }
    }

    /// <summary>
    /// Export and Import operate on the loaded <see cref="Inspections"/>, so make sure they
    /// exist first — otherwise they would silently do nothing on a fresh session.
    /// </summary>
    private async Task<bool> EnsureScannedAsync()
    {
        // Existing rows, including unsaved grid edits, are kept, so export or import never rescans
        // over them.
        if (Inspections.Count > 0)
            return true;

        // Runs with no cancellation token, so this implicit scan can't be cancelled from the
        // export or import command; with no selection it adds nothing and the method returns
        // false.
        await ReviewMetadataAsync(CancellationToken.None);
        return Inspections.Count > 0;
    }

    /// <summary>
    /// The header order matches the value order written for each row; import maps columns by header
    /// name, so a reordered file still imports.
    /// </summary>
    private static readonly string[] CsvColumns =
    {
        "File Name", "Full Path", "Title", "Author", "Subject", "Keywords",
        "Creator", "Producer", "Created", "Modified"
    };

    // ISO, so Excel treats the dates as real dates and the Import path can turn them straight back
    // into DateTimes.
    private const string CsvDateFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Writes the loaded metadata to a .csv the user can open, edit in Excel and bring back through
    /// <see cref="ImportMetadataCsvAsync"/>. Matched on Full Path at import, since Title is editable
    /// and not a stable key.
    /// </summary>
    [RelayCommand]
    private async Task ExportMetadataCsvAsync()
    {
        if (!await EnsureScannedAsync())
            return;

        try
        {
            // The CSV is built in memory first and then handed to FileSaver, which asks the user
            // where to put it.
            using var stream = new MemoryStream();
            // UTF8Encoding(true) emits a byte order mark; -1 selects the default buffer size; the
            // final true leaves the stream open after the writer is disposed, so it can be rewound
            // and saved.
            using (var writer = new StreamWriter(stream, new UTF8Encoding(true), -1, true))
            {
                writer.WriteLine(string.Join(",", CsvColumns));
                foreach (var e in Inspections)
                {
                    // Every cell goes through CsvEscape; a null date becomes an empty cell, which
                    // import reads back as clearing that date.
                    writer.WriteLine(string.Join(",",
                        CsvEscape(e.FileName),
                        CsvEscape(e.FullPath),
                        CsvEscape(e.Title),
                        CsvEscape(e.Author),
                        CsvEscape(e.Subject),
                        CsvEscape(e.Keywords),
                        CsvEscape(e.Creator),
                        CsvEscape(e.Producer),
                        CsvEscape(e.CreationDate?.ToString(CsvDateFormat)),
                        CsvEscape(e.ModificationDate?.ToString(CsvDateFormat))));
                }
            }

            // Rewinds the stream; after writing, its position is at the end and the saver would
            // read no bytes.
            stream.Position = 0;
            var result = await FileSaver.Default.SaveAsync("pdf_metadata.csv", stream);
            // If the save dialog is cancelled or returns no path, nothing is logged.
            if (result.IsSuccessful && !string.IsNullOrEmpty(result.FilePath))
            {
                DialogMemory.SetDirectory("MetadataExportCsv", result.FilePath);
                _messageService.AddInfo($"Exported metadata for {Inspections.Count} file(s)");
            }
        }
        catch (Exception ex)
        {
            _messageService.AddError("Failed to export metadata: " + ExceptionFormatting.FormatShort(ex));
            await Application.Current!.MainPage!.DisplayAlert("Export Metadata", "Failed to export metadata:\n\n" + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Reads an exported .csv back and applies it to the rows already in the grid, matched on Full
    /// Path (falling back to File Name). Columns absent from the file are left untouched,
    /// so a sparse export (Title, Author only) can't wipe the rest of the fields.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ImportMetadataCsvAsync(CancellationToken ct)
    {
        // Import only updates existing Inspections and never adds rows, so a scan runs first if
        // the grid is empty.
        if (!await EnsureScannedAsync())
            return;

        var pick = await FilePicker.PickAsync(new PickOptions
        {
            PickerTitle = "Import Metadata",
            FileTypes = TabularDataReader.CsvOrXlsxFileType
        });
        // Null when the user closes the picker without choosing a file.
        if (pick == null)
            return;

        // Stored before parsing, so the directory is remembered even if the import then fails.
        DialogMemory.SetDirectory("MetadataImportCsv", pick.FullPath);

        try
        {
            List<string[]> rows;
            // The stream is disposed as soon as reading ends; every cell is then held in rows.
            await using (var stream = await pick.OpenReadAsync())
                rows = await TabularDataReader.ReadRowsAsync(stream, pick.FileName, ct);

            // Row 0 is the header, so fewer than two rows means the file has only a header or is
            // empty.
            if (rows.Count < 2)
            {
                _messageService.AddWarning("File has no data rows.");
                return;
            }

            // Headers are trimmed and matched without regard to case; if a header repeats, the
            // later column wins because the assignment overwrites the earlier one.
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < rows[0].Length; c++)
                colMap[rows[0][c].Trim()] = c;

            // Without either key column, ResolveEntry could never match a row.
            if (!colMap.ContainsKey("Full Path") && !colMap.ContainsKey("File Name"))
            {
                _messageService.AddError("Import needs a \"Full Path\" or \"File Name\" column to match rows to files.");
                await Application.Current!.MainPage!.DisplayAlert("Import Metadata",
                    "The file needs a \"Full Path\" or \"File Name\" column so each row can be matched to a loaded PDF.\n\n" +
                    "Export the metadata first to get a template with the right columns.", "OK");
                return;
            }

            // Match on Full Path (unique, and editing Title can't break it), then on File Name as a
            // fallback.
            var byPath = Inspections.ToDictionary(e => e.FullPath, StringComparer.OrdinalIgnoreCase);
            // Full paths go into a one-to-one map, and ToDictionary throws if two rows share a
            // path ignoring case; file names are grouped into lists so duplicate names stay
            // visible for the ambiguity check.
            var byName = Inspections.GroupBy(e => e.FileName, StringComparer.OrdinalIgnoreCase)
                                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // applied counts matched rows even when a date in them fails; badDates counts cells,
            // so one row can add two.
            int applied = 0, unmatched = 0, badDates = 0;
            for (int r = 1; r < rows.Count; r++)
            {
                string[] cols = rows[r];
                // A first cell starting with '#' after leading spaces marks a comment row, which
                // is skipped.
                if (cols.Length == 0 || cols[0].TrimStart().StartsWith('#'))
                    continue;
                // Rows of only blank cells, such as a trailing empty line, are skipped and not
                // counted as unmatched.
                if (cols.All(string.IsNullOrWhiteSpace))
                    continue;

                var entry = ResolveEntry(cols, colMap, byPath, byName);
                if (entry == null)
                {
                    unmatched++;
                    continue;
                }

                // Only columns present in the header are touched; an empty cell sets the field to
                // an empty string, and a row shorter than the header sets it to null through Cell.
                if (colMap.ContainsKey("Title")) entry.Title = Cell(cols, colMap, "Title");
                if (colMap.ContainsKey("Author")) entry.Author = Cell(cols, colMap, "Author");
                if (colMap.ContainsKey("Subject")) entry.Subject = Cell(cols, colMap, "Subject");
                if (colMap.ContainsKey("Keywords")) entry.Keywords = Cell(cols, colMap, "Keywords");
                if (colMap.ContainsKey("Creator")) entry.Creator = Cell(cols, colMap, "Creator");
                if (colMap.ContainsKey("Producer")) entry.Producer = Cell(cols, colMap, "Producer");

                // A blank date cell clears the date, because TryParseDate returns true with null;
                // unparsable text keeps the old date and is counted in badDates.
                if (colMap.ContainsKey("Created"))
                {
                    if (TryParseDate(Cell(cols, colMap, "Created"), out DateTime? d))
                        entry.CreationDate = d;
                    else
                        badDates++;
                }
                if (colMap.ContainsKey("Modified"))
                {
                    if (TryParseDate(Cell(cols, colMap, "Modified"), out DateTime? d))
                        entry.ModificationDate = d;
                    else
                        badDates++;
                }

                // Changes land only on the in-memory Inspections rows; nothing reaches the PDFs
                // until ApplyMetadataAsync runs.
                applied++;
            }

            // For example, 10 applied, 2 unmatched and 1 bad date give "Imported metadata: 10
            // row(s) applied, 2 unmatched, 1 unreadable date(s) left unchanged".
            var parts = new List<string> { $"{applied} row(s) applied" };
            if (unmatched > 0) parts.Add($"{unmatched} unmatched");
            if (badDates > 0) parts.Add($"{badDates} unreadable date(s) left unchanged");
            _messageService.AddInfo("Imported metadata: " + string.Join(", ", parts));

            // Only unmatched rows raise an alert; bad dates are reported only in the message log.
            if (unmatched > 0)
            {
                await Application.Current!.MainPage!.DisplayAlert("Import Metadata",
                    $"{unmatched} row(s) didn't match any loaded file and were ignored.\n\n" +
                    "Rows are matched on \"Full Path\" first, then \"File Name\". If you moved or renamed the PDFs after exporting, re-scan and export again.", "OK");
            }
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Import cancelled");
        }
        catch (Exception ex)
        {
            _messageService.AddError("Failed to import metadata: " + ExceptionFormatting.FormatShort(ex));
            await Application.Current!.MainPage!.DisplayAlert("Import Metadata", "Failed to import metadata:\n\n" + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Full Path takes precedence; File Name is tried only when the path is blank or not loaded,
    /// and null means neither resolved.
    /// </summary>
    private static MetadataInspection? ResolveEntry(string[] cols, Dictionary<string, int> colMap,
        Dictionary<string, MetadataInspection> byPath, Dictionary<string, List<MetadataInspection>> byName)
    {
        string? path = Cell(cols, colMap, "Full Path");
        // The path is trimmed before lookup, and the lookup ignores case.
        if (!string.IsNullOrWhiteSpace(path) && byPath.TryGetValue(path.Trim(), out var byPathHit))
            return byPathHit;

        // File Name alone is ambiguous when several loaded files share a name, so only accept it when
        // there's exactly one match.
        string? name = Cell(cols, colMap, "File Name");
        // For example, two loaded files named report.pdf in different folders give hits.Count 2,
        // so a name-only row for them is counted as unmatched.
        if (!string.IsNullOrWhiteSpace(name) && byName.TryGetValue(name.Trim(), out var hits) && hits.Count == 1)
            return hits[0];

        return null;
    }

    /// <summary>
    /// Returns null when the header lacks the column or the row is shorter than that column's
    /// index, so ragged rows don't throw.
    /// </summary>
    private static string? Cell(string[] cols, Dictionary<string, int> colMap, string name)
        => colMap.TryGetValue(name, out int i) && i < cols.Length ? cols[i] : null;

    /// <summary>
    /// Blank is allowed (the user may be clearing a date) and is not a failure, so this is separate
    /// from "couldn't parse" — the caller counts the latter but not the former.
    /// </summary>
    private static bool TryParseDate(string? value, out DateTime? result)
    {
        // Set to null first so every return path leaves a defined value; a blank cell returns true
        // with null.
        result = null;
        if (string.IsNullOrWhiteSpace(value))
            return true;
        // DateTime.TryParse uses the current culture; the exported yyyy-MM-dd HH:mm:ss form is
        // accepted along with that culture's own formats.
        if (DateTime.TryParse(value, out DateTime d))
        {
            result = d;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Quotes a value only if it contains a comma, quote, CR or LF, and doubles any inner quotes:
    /// a,"b" becomes "a,""b""". Null becomes an empty cell.
    /// </summary>
    private static string CsvEscape(string? value)
    {
        value ??= string.Empty;
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Blocks a run while another is processing, or in SaveToFolder mode with no folder; the
    /// property-change hooks re-evaluate it.
    /// </summary>
    private bool CanApplyMetadata()
        => !IsProcessing && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    /// <summary>
    /// Applies the inspected metadata to every selected file. Requires an inspection first, since
    /// <see cref="MetadataService.ApplyAsync"/> writes strictly from the inspected rows.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanApplyMetadata))]
    private async Task ApplyMetadataAsync(CancellationToken ct)
    {
        List<PdfFileItem> files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // ApplyAsync writes strictly from inspected rows, so with none there is nothing to write.
        if (Inspections.Count == 0)
        {
            _messageService.AddWarning("Nothing to write. Inspect the files first, then edit the values or import a CSV.");
            return;
        }

        // Usage is recorded with the file count before CanProcess decides whether the run may go
        // ahead.
        _licenseGuard.TrackTrialUsage("Metadata", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        // Resets Overwrite to AddSuffix and ends this run; the user has to start it again.
        if (OutputMode == OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            _messageService.AddWarning("Overwrite originals is only available with a paid license.");
            OutputMode = OutputMode.AddSuffix;
            return;
        }

        string? backupDir = null;
        // Backups are taken only for Overwrite and before any file is touched; the returned folder
        // is appended to the log later.
        if (OutputMode == OutputMode.Overwrite)
            backupDir = _backupService.BackupFiles(files);

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Writing metadata...";
        // Cleared before the run, so a cancelled run shows no rows from an earlier one.
        Results.Clear();
        OnPropertyChanged(nameof(HasResults));

        try
        {
            // Progress<T> posts callbacks to the context it was created on. For example, file
            // index 3 of 12 gives 0.25, and a total of zero gives 0 instead of dividing by zero.
            var progress = new Progress<MetadataProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            // Inspections.ToList() hands the service its own list of the current rows, separate
            // from the grid's collection.
            var result = await _metadataService.ApplyAsync(files, Inspections.ToList(), OutputMode, OutputSuffix,
                OutputFolder, PreserveSubfolders, SyncXmp,
                _licenseGuard.RequiresWatermark, TrialWatermarkText, progress, ct);

            foreach (var r in result.FileResults)
                Results.Add(r);
            OnPropertyChanged(nameof(HasResults));

            if (result.FilesFailed > 0)
                _messageService.AddWarning($"{result.FilesFailed} file(s) failed while writing metadata");
            // A skipped file is a selected file that has no matching inspected row.
            if (result.FilesSkipped > 0)
                _messageService.AddWarning($"{result.FilesSkipped} selected file(s) had no metadata row and were skipped");
            if (result.FilesXmpOnly > 0)
                _messageService.AddInfo($"{result.FilesXmpOnly} file(s) carry no /Info dictionary — their metadata was written as XMP only. " +
                    "Readers that only look at /Info won't show it.");
            _messageService.AddInfo($"Metadata write complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.TotalFieldsWritten} fields written");

            // For example, 8 files, 40 fields, 1 failure and 2.34 s give "8 files updated, 40
            // fields written (2.3s) • 1 failed".
            LastResultSummary = $"{result.FilesProcessed} files updated, {result.TotalFieldsWritten} fields written ({result.Elapsed.TotalSeconds:F1}s)";
            if (result.FilesSkipped > 0)
                LastResultSummary += $" • {result.FilesSkipped} skipped";
            if (result.FilesFailed > 0)
                LastResultSummary += $" • {result.FilesFailed} failed";
            LastResultHasErrors = result.FilesFailed > 0;
            HasLastLog = true;

            // A logging failure is swallowed and only hides the log link through HasLastLog, so it
            // can't turn a finished write into an error.
            try
            {
                string logPath = _logService.LogMetadataApply(files, SyncXmp, OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders, _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { HasLastLog = false; }
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught; any other exception runs the finally block and then
            // propagates out of the command.
            _messageService.AddWarning("Metadata write cancelled");
            LastResultSummary = "Metadata write cancelled";
        }
        finally
        {
            // Clearing IsProcessing triggers OnIsProcessingChanged, which re-enables both run
            // commands.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    /// <summary>
    /// Uses the same rule as CanApplyMetadata, but each command has its own method.
    /// </summary>
    private bool CanScrubMetadata()
        => !IsProcessing && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanScrubMetadata))]
    private async Task ScrubMetadataAsync(CancellationToken ct)
    {
        // Here usage is tracked and the license checked before the selection is tested, so the
        // delegate is called twice per run.
        _licenseGuard.TrackTrialUsage("Metadata", _getSelectedFiles().Count);
        if (!_licenseGuard.CanProcess())
            return;

        List<PdfFileItem> files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        string? backupDir = null;
        if (OutputMode == OutputMode.Overwrite)
            backupDir = _backupService.BackupFiles(files);

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting metadata scrub...";
        Results.Clear();
        OnPropertyChanged(nameof(HasResults));

        try
        {
            var progress = new Progress<MetadataProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            // The strip flags come after the token, in the same order LogMetadata receives them
            // below.
            var result = await _metadataService.ScrubAsync(files, OutputMode, OutputSuffix,
                OutputFolder, PreserveSubfolders,
                _licenseGuard.RequiresWatermark, TrialWatermarkText, progress, ct,
                StripAuthor, StripTitleSubjectKeywords, StripCreatorProducer, StripDates, StripXmp);

            foreach (var r in result.FileResults)
                Results.Add(r);
            OnPropertyChanged(nameof(HasResults));

            if (result.FilesFailed > 0)
                _messageService.AddWarning($"{result.FilesFailed} file(s) failed during metadata scrub");
            _messageService.AddInfo($"Metadata scrub complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.TotalFieldsRemoved} metadata fields stripped");

            // For example, 5 files, 30 fields and 1.0 s with no failures give "5 files scrubbed,
            // 30 fields removed (1.0s)".
            LastResultSummary = $"{result.FilesProcessed} files scrubbed, {result.TotalFieldsRemoved} fields removed ({result.Elapsed.TotalSeconds:F1}s)";
            if (result.FilesFailed > 0)
                LastResultSummary += $" • {result.FilesFailed} failed";
            LastResultHasErrors = result.FilesFailed > 0;
            HasLastLog = true;

            try
            {
                string logPath = _logService.LogMetadata(files,
                    StripAuthor, StripTitleSubjectKeywords, StripCreatorProducer, StripDates, StripXmp,
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders, _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { HasLastLog = false; }
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Metadata scrub cancelled");
            LastResultSummary = "Metadata scrub cancelled";
        }
        finally
        {
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // Empty on first use, so the picker then opens without a start folder.
        string? lastDir = DialogMemory.GetDirectory("MetadataOutputFolder");

        FolderPickerResult pickerResult = string.IsNullOrEmpty(lastDir)
            ? await FolderPicker.Default.PickAsync(CancellationToken.None)
            : await FolderPicker.Default.PickAsync(lastDir, CancellationToken.None);

        // If the picker is cancelled, OutputFolder and OutputMode stay unchanged.
        if (pickerResult.IsSuccessful && pickerResult.Folder != null)
        {
            DialogMemory.SetDirectory("MetadataOutputFolder", pickerResult.Folder.Path);
            OutputFolder = pickerResult.Folder.Path;
            // Set after OutputFolder, so OnOutputModeChanged sees a non-blank folder and does not
            // open the picker again.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    /// <summary>
    /// The generated Mode setter notifies only Mode, so each flag derived from it has to be raised
    /// here by hand.
    /// </summary>
    partial void OnModeChanged(MetadataMode value)
    {
        OnPropertyChanged(nameof(IsEditMode));
        OnPropertyChanged(nameof(IsScrubMode));
        OnPropertyChanged(nameof(ShowEditCancel));
        OnPropertyChanged(nameof(ShowScrubCancel));
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Choosing SaveToFolder with no folder starts the picker; if OutputFolder is still blank,
        // the mode is set back to AddSuffix, which re-enters this handler with that value.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }
        // Both run commands' CanExecute depend on OutputMode, so they must be re-queried.
        ScrubMetadataCommand.NotifyCanExecuteChanged();
        ApplyMetadataCommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputFolderChanged(string value)
    {
        // A blank folder disables both runs in SaveToFolder mode, so any change to it re-queries
        // them.
        ScrubMetadataCommand.NotifyCanExecuteChanged();
        ApplyMetadataCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsProcessingChanged(bool value)
    {
        ScrubMetadataCommand.NotifyCanExecuteChanged();
        ApplyMetadataCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowEditCancel));
        OnPropertyChanged(nameof(ShowScrubCancel));
    }

    /// <summary>
    /// ActiveFileCount reads through the delegate and has no other change signal, so callers must
    /// invoke this whenever the selection changes.
    /// </summary>
    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    /// <summary>The files the metadata inspector's own view model works on (dropped on it).</summary>
    public ObservableCollection<PdfFileItem> SelectedFiles { get; } = new();

    /// <summary>The files a run works on, as the commands see them.</summary>
    public List<PdfFileItem> Files => _getSelectedFiles();

    /// <summary>Call after Results was filled from outside the commands.</summary>
    public void UpdateCounts() => OnPropertyChanged(nameof(HasResults));

    /// <summary>
    /// Goes through the OutputMode setter, so OnOutputModeChanged also refreshes both commands'
    /// CanExecute.
    /// </summary>
    public void EnforceLicenseConstraints()
    {
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }
}
