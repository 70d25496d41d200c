/*
 * Holds the redaction screen: a list of regex patterns with labels and switches, the redaction
 * style, output options, and preview and run commands over the selected files. PreviewRedactAsync
 * and ExecuteRedactAsync both filter to enabled, non-blank patterns and stop with a warning from
 * HasWork when there is nothing to do. Preview only counts matches. Execute also enforces the
 * licence and output rules, backs up the originals for Overwrite, and hands everything to
 * RedactService with shared progress reporting. Patterns can be imported from CSV or XLSX, which
 * replaces the list, and exported as CSV in a form the import reads back. The constructor seeds
 * three presets.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class RedactViewModel : ObservableObject
{
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly RedactService _redactService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    /// <summary>
    /// Pattern ids start at 1 and only grow.
    /// </summary>
    private int _nextPatternId = 1;

    /// <summary>
    /// Preset patterns start disabled, so nothing is redacted (and the pipeline adds no Redact step)
    /// until the user turns one on.
    /// </summary>
    public ObservableCollection<RedactPattern> Patterns { get; } = new();

    /// <summary>
    /// NotifyPropertyChangedFor raises IsBlackBoxStyle and IsReplaceTextStyle along with
    /// RedactStyle, so both radio bindings refresh whichever one is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBlackBoxStyle), nameof(IsReplaceTextStyle))]
    private RedactStyle _redactStyle = RedactStyle.BlackBox;

    [ObservableProperty] private string _replacementText = "[REDACTED]";

    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_redacted";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private bool _isPreviewing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;

    public bool IsBlackBoxStyle
    {
        get => RedactStyle == RedactStyle.BlackBox;
        // Setting false is ignored: the radio being cleared is not a choice.
        set { if (value) RedactStyle = RedactStyle.BlackBox; }
    }

    public bool IsReplaceTextStyle
    {
        get => RedactStyle == RedactStyle.ReplaceText;
        // Follows the same rule as IsBlackBoxStyle; setting true changes RedactStyle, which
        // refreshes the other radio.
        set { if (value) RedactStyle = RedactStyle.ReplaceText; }
    }

    /// <summary>
    /// Calls the delegate on every read; bindings update only after NotifyFileCountChanged.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    public RedactViewModel(Func<List<PdfFileItem>> getSelectedFiles, LicenseGuard licenseGuard, RedactService redactService, IMessageService messageService, OperationLogService logService, BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _redactService = redactService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;

        // The presets go through AddPattern, so they take ids 1 to 3 and the first custom pattern
        // gets 4.
        AddPattern("Social Security number", @"\b\d{3}-\d{2}-\d{4}\b", false);
        AddPattern("Email address", @"[\w.+-]+@[\w-]+\.[\w.-]+", false);
        AddPattern("Phone number", @"\(?\b\d{3}\)?[-. ]\d{3}[-.]\d{4}\b", false);
    }

    private RedactPattern AddPattern(string label, string pattern, bool enabled)
    {
        // Ids come from the counter, which Patterns.Clear during import does not reset, so ids
        // stay unique across imports.
        var p = new RedactPattern { Id = _nextPatternId++, Label = label, Pattern = pattern, IsEnabled = enabled };
        Patterns.Add(p);
        return p;
    }

    [RelayCommand]
    private void AddCustomPattern() => AddPattern("Custom", string.Empty, true);

    [RelayCommand]
    private void RemovePattern(RedactPattern? pattern)
    {
        // Removing a pattern leaves a gap in the ids; nothing renumbers.
        if (pattern is not null)
            Patterns.Remove(pattern);
    }

    // The enabled patterns that have a pattern to match.
    private List<RedactPattern> ActivePatterns() =>
        Patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.Pattern)).ToList();

    // Warns and returns false when there are no files or no enabled patterns.
    private bool HasWork(List<PdfFileItem> files, List<RedactPattern> patterns)
    {
        // Only the first missing input is reported: with no files, an empty pattern list is not
        // mentioned.
        if (files.Count == 0)
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
        else if (patterns.Count == 0)
            _messageService.AddWarning("No redaction patterns enabled. Turn on a pattern or add a custom one.");
        return files.Count > 0 && patterns.Count > 0;
    }

    /// <summary>
    /// Each call creates a fresh Progress, which captures the current synchronization context.
    /// Example: file 2 of 8 gives 0.25.
    /// </summary>
    private Progress<FindReplaceProgress> NewProgress() => new(p =>
    {
        Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
        ProgressText = p.StatusMessage;
    });

    [RelayCommand]
    private async Task PreviewRedactAsync()
    {
        // Preview checks the licence but records no trial usage. It cannot be cancelled because it
        // passes CancellationToken.None, and it sets IsPreviewing rather than IsProcessing.
        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        var patterns = ActivePatterns();
        if (!HasWork(files, patterns)) return;

        IsPreviewing = true;
        Progress = 0;
        ProgressText = "Scanning files...";
        try
        {
            var total = await _redactService.PreviewAsync(files, patterns, NewProgress(), CancellationToken.None);
            // Each pattern's MatchCount is read after the scan and posted as its own message,
            // before the total.
            foreach (var p in patterns)
                _messageService.AddInfo($"  {p.Label}: {p.MatchCount} matches");
            LastResultSummary = $"Preview: {total} matches in {files.Count} files";
            _messageService.AddInfo(LastResultSummary);
        }
        finally
        {
            // There is no catch block, so an exception from PreviewAsync propagates after this
            // reset.
            IsPreviewing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    /// <summary>
    /// There is no CanExecute here, so the licence and output checks run inside the body.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteRedactAsync(CancellationToken ct)
    {
        // Usage is recorded before the licence check and before HasWork, so a run that stops for
        // lack of files or patterns is still counted.
        _licenseGuard.TrackTrialUsage("Redact", _getSelectedFiles().Count);
        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        var patterns = ActivePatterns();
        if (!HasWork(files, patterns)) return;
        // Overwrite without a paid licence is reset to AddSuffix and the run stops; the user must
        // start it again with the new mode.
        if (OutputMode == OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            _messageService.AddWarning("Overwrite originals is only available with a paid license.");
            OutputMode = OutputMode.AddSuffix;
            return;
        }
        // Reaching SaveToFolder with a blank folder is possible when the picker was dismissed;
        // this check stops the run before any backup.
        if (OutputMode == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            _messageService.AddWarning("No output folder selected. Click \"Browse...\" to choose a folder.");
            return;
        }

        // The backup is made only for Overwrite and before any file is processed.
        string? backupDir = null;
        if (OutputMode == OutputMode.Overwrite)
            backupDir = _backupService.BackupFiles(files);

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting redaction...";
        try
        {
            // The watermark text comes from the static LicenseGuard.WatermarkText.
            var result = await _redactService.ExecuteAsync(
                files, patterns, RedactStyle, ReplacementText,
                OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                _licenseGuard.RequiresWatermark, LicenseGuard.WatermarkText,
                NewProgress(), ct);

            // Example: 12 redactions over 4 processed files with 1 failure give "12 redactions in
            // 4 files, 1 failed".
            var errorSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Redaction complete in {result.Elapsed.TotalSeconds:F1}s: {result.TotalRedactions} redactions in {result.FilesProcessed} files{errorSuffix}");
            LastResultSummary = $"{result.TotalRedactions} redactions in {result.FilesProcessed} files{errorSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            // A logging failure must not turn a finished run into an error.
            try
            {
                var logPath = _logService.LogRedact(files, patterns, RedactStyle, ReplacementText,
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                // The backup folder is recorded only when this run overwrote the originals.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Reached when the generated cancel command cancels the token passed to ExecuteAsync.
            _messageService.AddWarning("Redaction cancelled");
            LastResultSummary = "Redaction cancelled";
        }
        finally
        {
            // Runs on every exit and clears the progress display.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    /// <summary>
    /// Replaces the pattern list with the rows of a CSV/XLSX that has a "Pattern" column (and
    /// optionally "Label" and "IsEnabled").
    /// </summary>
    [RelayCommand]
    private async Task ImportPatternsAsync()
    {
        // FilePicker returns null when the dialog is dismissed, which ends the import with no
        // change.
        var picked = await FilePicker.PickAsync(new PickOptions
        {
            FileTypes = TabularDataReader.CsvOrXlsxFileType,
            PickerTitle = "Import Redaction Patterns"
        });
        if (picked is null) return;

        try
        {
            List<string[]> rows;
            // The stream is disposed right after reading, before the rows are examined.
            await using (var stream = await picked.OpenReadAsync())
                rows = await TabularDataReader.ReadRowsAsync(stream, picked.FileName);
            // The first row is the header, so at least one data row is needed.
            if (rows.Count < 2)
            {
                _messageService.AddWarning("File is empty or has no data rows.");
                return;
            }

            // Header names are trimmed and matched case-insensitively. A missing Label or
            // IsEnabled column gives -1, which Cell reads as empty.
            var header = rows[0].Select(h => h.Trim()).ToList();
            int patternCol = header.FindIndex(h => h.Equals("Pattern", StringComparison.OrdinalIgnoreCase));
            int labelCol = header.FindIndex(h => h.Equals("Label", StringComparison.OrdinalIgnoreCase));
            int enabledCol = header.FindIndex(h => h.Equals("IsEnabled", StringComparison.OrdinalIgnoreCase));
            if (patternCol < 0)
            {
                _messageService.AddWarning("File must have a \"Pattern\" column header.");
                return;
            }

            // The list is cleared only after the header is validated, so a rejected file keeps the
            // current patterns.
            Patterns.Clear();
            foreach (var row in rows.Skip(1))
            {
                // A column of -1 or past the end of a short row reads as an empty string.
                string Cell(int col) => col >= 0 && col < row.Length ? row[col].Trim() : string.Empty;
                if (string.IsNullOrEmpty(Cell(patternCol))) continue;
                // The IsEnabled cell decides the switch: "false" disables the pattern, while
                // "true", blank, absent and unparseable cells all enable it. Example: "no" fails
                // TryParse, so the pattern is enabled.
                AddPattern(Cell(labelCol), Cell(patternCol), !bool.TryParse(Cell(enabledCol), out var on) || on);
            }
            // The count covers only the rows kept; rows with a blank pattern are excluded.
            _messageService.AddInfo($"Imported {Patterns.Count} pattern(s) from {picked.FileName}.");
        }
        catch (Exception ex)
        {
            // Any exception from opening, reading or parsing the file is reported here instead of
            // propagating.
            _messageService.AddError($"Failed to import: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ExportPatternsAsync()
    {
        // Disabled patterns are exported along with their switch; only blank patterns are dropped.
        var patterns = Patterns.Where(p => !string.IsNullOrEmpty(p.Pattern)).ToList();
        if (patterns.Count == 0)
        {
            _messageService.AddWarning("No patterns to export.");
            return;
        }

        using var stream = new MemoryStream();
        // UTF8Encoding(true) writes a byte order mark, and a bufferSize of -1 selects the default
        // buffer. leaveOpen keeps the MemoryStream usable after the writer is flushed and
        // disposed.
        await using (var writer = new StreamWriter(stream, new UTF8Encoding(true), -1, leaveOpen: true))
        {
            await writer.WriteLineAsync("Label,Pattern,IsEnabled");
            foreach (var p in patterns)
                await writer.WriteLineAsync($"{CsvEscape(p.Label)},{CsvEscape(p.Pattern)},{p.IsEnabled}");
        }
        // Rewound so the saver reads from the first byte.
        stream.Position = 0;

        try
        {
            var result = await FileSaver.Default.SaveAsync("redact_patterns.csv", stream);
            // A save the user cancels produces no message.
            if (result.IsSuccessful)
                _messageService.AddInfo($"Exported {patterns.Count} pattern(s).");
        }
        catch (Exception ex)
        {
            _messageService.AddError($"Failed to export: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: a,b"c becomes "a,b""c". Values containing no comma, quote or newline are written
    /// unchanged.
    /// </summary>
    private static string CsvEscape(string value) =>
        value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The last folder chosen for redact output, when stored, is offered as the picker's
        // starting point.
        var dlgDir = DialogMemory.GetDirectory("RedactOutputFolder");
        var result = string.IsNullOrEmpty(dlgDir)
            ? await FolderPicker.Default.PickAsync()
            : await FolderPicker.Default.PickAsync(dlgDir);
        if (result.IsSuccessful && result.Folder is not null)
        {
            // OutputFolder is set before OutputMode so that OnOutputModeChanged already sees a
            // folder and does not open the picker a second time.
            DialogMemory.SetDirectory("RedactOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    public void NotifyFileCountChanged()
    {
        // Lets callers refresh the bound count after the selection changes.
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    public void EnforceLicenseConstraints()
    {
        // Reverting to AddSuffix runs OnOutputModeChanged, which does nothing for that mode.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }

    public void NotifyLicenseChanged()
    {
        EnforceLicenseConstraints();
        OnPropertyChanged(nameof(CanOverwrite));
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Choosing SaveToFolder with no folder opens the picker; without a folder the mode falls
        // back to AddSuffix.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            // Execute starts the async picker command and returns; if OutputFolder is still blank
            // then, the mode reverts to AddSuffix, and a folder chosen later sets SaveToFolder
            // through BrowseOutputFolderAsync. Choosing Overwrite is not checked here;
            // ExecuteRedactAsync and EnforceLicenseConstraints handle the licence instead.
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }
    }
}
