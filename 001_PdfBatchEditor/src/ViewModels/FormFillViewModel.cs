/*
 * Holds the Form Fill screen's state as observable properties and relay commands, and leaves the
 * actual filling to FormFillService. LoadFieldsAsync reads the first selected PDF's fields into
 * Fields and builds TemplateFiles. LoadCsvColumns reads a data file's header into CsvColumns so
 * fields can be mapped to columns. ExecuteFillAsync validates the inputs, calls FillBatchAsync or
 * FillSingleAsync according to FormMode, forwards progress and writes an operation log. Change
 * hooks keep HasFields, IsBatchMode, the mapping counts and the fill command's enabled state in
 * step with the inputs, and switch Overwrite back to AddSuffix when the licence does not allow it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

/// <summary>
/// Form Fill tile. Single mode fills the same values into every target PDF; Batch mode fills the
/// template (the first target) once per data row of a CSV/XLSX file, each field taking the value of
/// its mapped column.
/// </summary>
public partial class FormFillViewModel : ObservableObject
{
    /// <summary>
    /// Picker entry meaning "name by row number". When it is chosen, batch fill receives an empty
    /// column name instead.
    /// </summary>
    private const string RowNumberColumn = "(row number)";

    /// <summary>
    /// Kept as a callback so each read sees the dashboard's current selection, not a snapshot.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly FormFillService _formFillService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    [ObservableProperty] private FormMode _formMode = FormMode.Single;
    [ObservableProperty] private FieldNameDisplay _fieldNameDisplay = FieldNameDisplay.SmartLabel;
    [ObservableProperty] private bool _flattenAfterFill;
    /// <summary>
    /// Used both when fields are read and when they are filled. Changing it affects the field list
    /// only after LoadFieldsAsync runs again.
    /// </summary>
    [ObservableProperty] private bool _splitDuplicateWidgets;
    [ObservableProperty] private PdfFormFieldAlignment _textAlignment = PdfFormFieldAlignment.Left;

    [ObservableProperty] private string _dataSourcePath = string.Empty;
    [ObservableProperty] private int _csvRowCount;
    [ObservableProperty] private bool _showRenameOptions;
    [ObservableProperty] private string _fileNamePattern = string.Empty;
    [ObservableProperty] private string _fileNameColumn = RowNumberColumn;
    [ObservableProperty] private int _mappedFieldCount;
    [ObservableProperty] private int _unmappedFieldCount;
    [ObservableProperty] private string _fieldsSourceFileName = string.Empty;

    /// <summary>
    /// These defaults are restored by OnDataSourcePathChanged whenever a data file is chosen.
    /// </summary>
    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_filled";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    [ObservableProperty] private bool _isLoadingFields;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;
    [ObservableProperty] private bool _hasLastLog;

    public ObservableCollection<FormField> Fields { get; } = new();
    public ObservableCollection<TemplateTargetFile> TemplateFiles { get; } = new();
    public ObservableCollection<string> CsvColumns { get; } = new();

    public bool HasFields => Fields.Count > 0;
    public bool IsBatchMode => FormMode == FormMode.Batch;
    public int ActiveFileCount => _getSelectedFiles().Count;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    public FormFillViewModel(Func<List<PdfFileItem>> getSelectedFiles, LicenseGuard licenseGuard, FormFillService formFillService, IMessageService messageService, OperationLogService logService, BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _formFillService = formFillService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
        // HasFields is derived from Fields, so any add, remove or clear raises its change.
        Fields.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasFields));
    }

    /// <summary>
    /// Reads the fields of the first selected PDF, and lists every selected PDF as a target with
    /// the number of its fields that the first one also has.
    /// </summary>
    [RelayCommand]
    private async Task LoadFieldsAsync(CancellationToken ct)
    {
        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        IsLoadingFields = true;
        try
        {
            // A reported error does not stop loading: whatever fields came back, possibly none,
            // are still shown.
            var (fields, error) = await _formFillService.GetFieldsAsync(files[0].FullPath, SplitDuplicateWidgets, ct);
            if (error != null)
                _messageService.AddError($"{files[0].Name}: {error}");

            Fields.Clear();
            foreach (var f in fields)
            {
                f.NameDisplay = FieldNameDisplay;
                // The mapping counts follow the column picked for each field.
                f.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FormField.MappedColumn)) NotifyMappingStatsChanged(); };
                Fields.Add(f);
            }
            FieldsSourceFileName = files[0].Name;

            TemplateFiles.Clear();
            // Each target is compared by field name with the first file. Template fields A, B, C
            // and target fields B, C, D give FieldCount 3 and SharedFieldCount 2.
            var names = fields.Select(f => f.Name).ToHashSet();
            foreach (var file in files)
            {
                // The first file is read again here, so it is also listed as a target.
                var (own, _) = await _formFillService.GetFieldsAsync(file.FullPath, SplitDuplicateWidgets, ct);
                TemplateFiles.Add(new TemplateTargetFile { File = file, FieldCount = own.Count, SharedFieldCount = own.Count(f => names.Contains(f.Name)) });
            }

            // Warns only when there was no error, so an unreadable file is not also reported as
            // having no fields.
            if (fields.Count == 0 && error == null)
                _messageService.AddWarning($"{files[0].Name} has no fillable form fields.");
            NotifyMappingStatsChanged();
        }
        finally
        {
            IsLoadingFields = false;
        }
    }

    /// <summary>
    /// Reads the header row (the first non-blank, non-comment row) of DataSourcePath into
    /// CsvColumns and counts the data rows below it.
    /// </summary>
    public void LoadCsvColumns()
    {
        CsvColumns.Clear();
        CsvRowCount = 0;
        try
        {
            // The async reader is waited on synchronously. Rows that are entirely blank, or whose
            // first cell starts with '#', are dropped. The Any check means every kept row has at
            // least one cell, so r[0] exists.
            var rows = Task.Run(() => TabularDataReader.ReadRowsAsync(DataSourcePath)).GetAwaiter().GetResult()
                .Where(r => r.Any(c => !string.IsNullOrWhiteSpace(c)) && !r[0].TrimStart().StartsWith('#'))
                .ToList();
            if (rows.Count == 0) return;
            // Blank header cells are skipped, so CsvColumns can be shorter than a row.
            foreach (var h in rows[0].Select(h => h.Trim()).Where(h => h.Length > 0))
                CsvColumns.Add(h);
            // Every kept row after the header counts as data. A header plus ten data rows plus one
            // comment row gives 10.
            CsvRowCount = rows.Count - 1;
        }
        catch (Exception ex)
        {
            _messageService.AddError("Data file: " + ExceptionFormatting.FormatShort(ex));
        }
        // Runs even after a read error, so the mapping counts match the now-empty column list.
        NotifyMappingStatsChanged();
    }

    [RelayCommand]
    private async Task BrowseDataSourceAsync()
    {
        var pick = await FilePicker.PickAsync(new PickOptions
        {
            PickerTitle = "Select Data File",
            FileTypes = TabularDataReader.CsvOrXlsxFileType
        });
        // Cancelling the picker keeps the previous data file and settings.
        if (pick == null)
            return;
        // Setting the path first triggers OnDataSourcePathChanged, which resets the output
        // settings before the columns are read.
        DataSourcePath = pick.FullPath;
        LoadCsvColumns();
    }

    /// <summary>
    /// A signature field's value is the path of the PNG/JPEG placed into its box.
    /// </summary>
    [RelayCommand]
    private async Task BrowseSignatureImageAsync(FormField? field)
    {
        if (field is null) return;
        var pick = await FilePicker.PickAsync(new PickOptions { PickerTitle = "Select Signature Image", FileTypes = FilePickerFileType.Images });
        // The chosen image path becomes the field's value.
        if (pick != null)
            field.Value = pick.FullPath;
    }

    /// <summary>
    /// Save-to-folder mode needs a folder. The other modes only need no run in progress.
    /// </summary>
    private bool CanExecuteFill() =>
        !IsProcessing && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteFill))]
    private async Task ExecuteFillAsync(CancellationToken ct)
    {
        // The targets are the ticked rows of the loaded list, or the selection before fields were loaded.
        var files = TemplateFiles.Count > 0
            ? TemplateFiles.Where(t => t.IsSelected).Select(t => t.File).ToList()
            : _getSelectedFiles();

        // Usage is tracked with the target count before CanProcess decides whether the run may go
        // ahead.
        _licenseGuard.TrackTrialUsage("FormFill", files.Count);
        if (!_licenseGuard.CanProcess()) return;

        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }
        if (!HasFields)
        {
            _messageService.AddWarning("No form fields loaded. Load the fields of a fillable PDF first.");
            return;
        }
        if (IsBatchMode && string.IsNullOrWhiteSpace(DataSourcePath))
        {
            _messageService.AddWarning("Choose a CSV or Excel data file for batch fill.");
            return;
        }

        string? backupDir = null;
        // Originals are backed up only when single mode overwrites them. Batch mode writes new
        // files from the template.
        if (!IsBatchMode && OutputMode == OutputMode.Overwrite)
            backupDir = _backupService.BackupFiles(files);

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting form fill...";

        try
        {
            var progress = new Progress<FormProgress>(p =>
            {
                // Converted to a 0–1 fraction. For example, index 2 of 5 gives 0.4.
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });
            // A null pattern turns renaming off whenever the rename options are hidden.
            var pattern = ShowRenameOptions ? FileNamePattern : null;
            const string trialText = "PDF Batch Editor trial mode: purchase at www.store.example";

            // Batch output goes to the chosen folder, else beside the template.
            var result = IsBatchMode
                ? await _formFillService.FillBatchAsync(
                    files[0], DataSourcePath, Fields.ToList(), FlattenAfterFill, SplitDuplicateWidgets, TextAlignment,
                    string.IsNullOrWhiteSpace(OutputFolder) ? Path.GetDirectoryName(files[0].FullPath) ?? "." : OutputFolder,
                    OutputSuffix, FileNameColumn == RowNumberColumn ? string.Empty : FileNameColumn, pattern,
                    _licenseGuard.RequiresWatermark, trialText, progress, ct)
                : await _formFillService.FillSingleAsync(
                    files, Fields.ToList(), FlattenAfterFill, SplitDuplicateWidgets, TextAlignment,
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                    _licenseGuard.RequiresWatermark, trialText, progress, ct, pattern);

            // The failure count appears only when at least one file failed.
            var errorSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Form fill complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.FieldsFilled} fields filled{errorSuffix}");
            LastResultSummary = $"{result.FilesProcessed} files filled{errorSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The log records the settings and the result. A backup folder, if one was made,
                // is added to it.
                var logPath = _logService.LogFormFill(files, FormMode, FlattenAfterFill, DataSourcePath, Fields.ToList(),
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders, _licenseGuard.RequiresWatermark, result, FileNameColumn);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
                // Set only after the log was written. A logging error is ignored and leaves the
                // run's messages as they are.
                HasLastLog = true;
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // On cancel no result counts are reported, only the notice.
            _messageService.AddWarning("Form fill cancelled");
            LastResultSummary = "Form fill cancelled";
        }
        finally
        {
            // Reset in finally, so the fill command is enabled again after success, failure or
            // cancel.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        // The picker opens at the folder remembered under this key, if one was stored.
        var initial = DialogMemory.GetDirectory("FormFillOutputFolder");
        var result = !string.IsNullOrEmpty(initial)
            ? await FolderPicker.Default.PickAsync(initial)
            : await FolderPicker.Default.PickAsync();
        if (result.IsSuccessful && result.Folder is not null)
        {
            DialogMemory.SetDirectory("FormFillOutputFolder", result.Folder.Path);
            OutputFolder = result.Folder.Path;
            // Choosing a folder switches the mode to SaveToFolder, which also re-evaluates the
            // fill command.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    public void NotifyFileCountChanged() => OnPropertyChanged(nameof(ActiveFileCount));

    public void NotifyFillStatsChanged() => OnPropertyChanged(nameof(HasFields));

    public void NotifyMappingStatsChanged()
    {
        // A field counts as mapped when MappedColumn is non-empty. The two counts always add up to
        // Fields.Count.
        MappedFieldCount = Fields.Count(f => !string.IsNullOrEmpty(f.MappedColumn));
        UnmappedFieldCount = Fields.Count - MappedFieldCount;
    }

    public void EnforceLicenseConstraints()
    {
        // Needed when the licence changes after Overwrite was already chosen.
        if (!CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }

    partial void OnFormModeChanged(FormMode value) => OnPropertyChanged(nameof(IsBatchMode));

    partial void OnFieldNameDisplayChanged(FieldNameDisplay value)
    {
        foreach (var f in Fields)
            f.NameDisplay = value;
    }

    /// <summary>
    /// A new data file starts from the default output settings.
    /// </summary>
    partial void OnDataSourcePathChanged(string value)
    {
        OutputMode = OutputMode.AddSuffix;
        OutputSuffix = "_filled";
        OutputFolder = string.Empty;
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Assigning inside this hook runs it again with AddSuffix, which passes through.
        if (value == OutputMode.Overwrite && !CanOverwrite)
            OutputMode = OutputMode.AddSuffix;
        // CanExecuteFill reads OutputMode, OutputFolder and IsProcessing, so each of their hooks
        // re-evaluates the command.
        ExecuteFillCommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputFolderChanged(string value) => ExecuteFillCommand.NotifyCanExecuteChanged();
    partial void OnIsProcessingChanged(bool value) => ExecuteFillCommand.NotifyCanExecuteChanged();
}
