/*
 * Drives the print-layout tool, which tiles the selected PDF files onto larger sheets. Grid,
 * sheet, margin, gutter and cut-line choices are held as bindable properties, and the preset
 * commands overwrite them. When the run command fires, BuildSettings turns them into an
 * ImpositionSettings snapshot. That snapshot goes to ImpositionService with a progress callback
 * and a cancellation token. The outcome is reported through IMessageService and recorded by
 * OperationLogService. IsProcessing and OutputFileName gate whether the run command can execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels
{
    /// <summary>
    /// Interactive ViewModel for the Print Layout tool. Supports arbitrary
    /// rows × columns grids, multiple sheet sizes, landscape / portrait, outer
    /// margins, gutters between cells, and optional cut lines.
    /// </summary>
    public partial class ImpositionViewModel : ObservableObject
    {
        /// <summary>
        /// Invoked afresh on every read, so the file count and the run always use the current
        /// selection rather than a copy taken at construction.
        /// </summary>
        private readonly Func<List<PdfFileItem>> _getSelectedFiles;
        private readonly LicenseGuard _licenseGuard;
        private readonly ImpositionService _impositionService;
        private readonly IMessageService _messageService;
        private readonly OperationLogService _logService;

        /// <summary>
        /// The binding only learns of a new value when RefreshCounts raises the change
        /// notification.
        /// </summary>
        public int SelectedFileCount => _getSelectedFiles().Count;

        /// <summary>
        /// Rows and Columns may hold values below 1 here; BuildSettings clamps them, but
        /// LayoutSummary shows them raw.
        /// </summary>
        [ObservableProperty] private int _rows = 2;
        [ObservableProperty] private int _columns = 1;

        // 0 = Letter (8.5x11), 1 = Legal (8.5x14), 2 = A4
        [ObservableProperty] private int _sheetIndex = 0;
        [ObservableProperty] private bool _landscape = false;
        [ObservableProperty] private bool _drawCutLines = true;
        /// <summary>
        /// Margin and gutter are in points and are passed to the settings unchanged, with no
        /// clamping.
        /// </summary>
        [ObservableProperty] private double _marginPoints = 18.0;
        [ObservableProperty] private double _gutterPoints = 12.0;
        [ObservableProperty] private string _outputFileName = "imposed.pdf";
        /// <summary>
        /// Empty means the output goes beside the first selected file.
        /// </summary>
        [ObservableProperty] private string _outputFolder = string.Empty;
        [ObservableProperty] private bool _includeInPipeline = false;

        [ObservableProperty] private bool _isProcessing;
        [ObservableProperty] private double _progress;
        [ObservableProperty] private string _progressText = string.Empty;
        [ObservableProperty] private string _lastResultSummary = string.Empty;

        /// <summary>
        /// For example, 2 rows and 2 columns gives "… = 4 per sheet".
        /// </summary>
        public string LayoutSummary =>
            $"{Rows} row(s) × {Columns} column(s) = {Rows * Columns} per sheet";

        public ImpositionViewModel(
            Func<List<PdfFileItem>> getSelectedFiles,
            LicenseGuard licenseGuard,
            ImpositionService impositionService,
            IMessageService messageService,
            OperationLogService logService)
        {
            _getSelectedFiles = getSelectedFiles;
            _licenseGuard = licenseGuard;
            _impositionService = impositionService;
            _messageService = messageService;
            _logService = logService;
        }

        /// <summary>
        /// Call after the selection changes elsewhere.
        /// </summary>
        public void RefreshCounts()
        {
            OnPropertyChanged(nameof(SelectedFileCount));
        }

        public ImpositionSettings BuildSettings()
        {
            // Any index other than 1 or 2, including negative ones, falls back to Letter.
            ImpositionSheet sheet = SheetIndex switch
            {
                1 => ImpositionSheet.Legal,
                2 => ImpositionSheet.A4,
                _ => ImpositionSheet.Letter,
            };

            // Math.Max turns 0 or negative counts into 1, so a Rows value of 0 yields a single-row
            // grid.
            return new ImpositionSettings
            {
                Rows = Math.Max(1, Rows),
                Columns = Math.Max(1, Columns),
                Sheet = sheet,
                Landscape = Landscape,
                MarginPoints = MarginPoints,
                GutterPoints = GutterPoints,
                DrawCutLines = DrawCutLines
            };
        }

        private bool CanExecuteImposition() =>
            !IsProcessing && !string.IsNullOrWhiteSpace(OutputFileName);

        /// <summary>
        /// The presets set grid, sheet, orientation and cut lines only; margin, gutter and output
        /// fields keep their current values.
        /// </summary>
        [RelayCommand]
        private void PresetTwoUpStacked()
        {
            Rows = 2; Columns = 1;
            SheetIndex = 0; Landscape = false; DrawCutLines = true;
        }

        [RelayCommand]
        private void PresetTwoUpSideBySide()
        {
            Rows = 1; Columns = 2;
            SheetIndex = 0; Landscape = true; DrawCutLines = true;
        }

        [RelayCommand]
        private void PresetFourUp()
        {
            Rows = 2; Columns = 2;
            SheetIndex = 0; Landscape = false; DrawCutLines = true;
        }

        [RelayCommand]
        private async Task BrowseOutputFolderAsync()
        {
            // The key is shared with DialogMemory, so the picker reopens in the last folder chosen
            // for this tool.
            var startDir = DialogMemory.GetDirectory("ImpositionOutputFolder");
            var result = !string.IsNullOrEmpty(startDir)
                ? await FolderPicker.Default.PickAsync(startDir)
                : await FolderPicker.Default.PickAsync();
            // A cancelled or failed pick leaves OutputFolder as it was.
            if (result.IsSuccessful && result.Folder != null)
            {
                DialogMemory.SetDirectory("ImpositionOutputFolder", result.Folder.Path);
                OutputFolder = result.Folder.Path;
            }
        }

        /// <summary>
        /// IncludeCancelCommand generates a companion cancel command whose token arrives here as
        /// ct.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteImposition), IncludeCancelCommand = true)]
        private async Task ExecuteImpositionAsync(CancellationToken ct)
        {
            var files = _getSelectedFiles();
            // An empty selection returns before any trial usage is tracked or state is changed.
            if (files.Count == 0)
            {
                _messageService.AddWarning("No files selected. Load and select PDF files on the Dashboard first.");
                return;
            }

            // Usage is recorded before the license check, so a run refused by CanProcess still
            // counts.
            _licenseGuard.TrackTrialUsage("Imposition", files.Count);
            if (!_licenseGuard.CanProcess()) return;

            // If the first file's path has no directory part, GetDirectoryName returns null and
            // the current directory "." is used.
            string folder = string.IsNullOrWhiteSpace(OutputFolder)
                ? Path.GetDirectoryName(files[0].FullPath) ?? "."
                : OutputFolder;
            string outputPath = Path.Combine(folder, OutputFileName);
            // The check ignores case: "imposed" becomes "imposed.pdf", while "out.PDF" is kept as
            // is.
            if (!outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                outputPath += ".pdf";
            }

            // The settings are taken before the run, so edits made while it runs do not affect it.
            var settings = BuildSettings();

            // Setting this disables the run command through OnIsProcessingChanged.
            IsProcessing = true;
            Progress = 0;
            ProgressText = "Starting imposition...";

            try
            {
                // Progress<T> posts callbacks to the context it was created on, so these property
                // updates happen there. For example, file 3 of 12 gives 0.25, and a total of zero
                // gives 0 instead of dividing by zero.
                var progress = new Progress<ImpositionProgress>(p =>
                {
                    Progress = p.TotalFiles > 0
                        ? (double)p.CurrentFileIndex / p.TotalFiles
                        : 0;
                    ProgressText = p.StatusMessage;
                });

                var result = await _impositionService.ExecuteAsync(
                    files, outputPath, settings,
                    _licenseGuard.RequiresWatermark,
                    "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                    progress, ct);

                if (result.Success)
                {
                    // Bytes are converted to mebibytes: 5,242,880 bytes shows as 5.0 MB.
                    double mb = result.OutputSize / 1024.0 / 1024.0;
                    _messageService.AddInfo($"Print Layout complete in {result.Elapsed.TotalSeconds:F1}s: {result.SheetsProduced} sheet(s) → {Path.GetFileName(outputPath)} ({mb:F1} MB)");
                    LastResultSummary = $"{result.SheetsProduced} sheet(s) produced ({result.Elapsed.TotalSeconds:F1}s)";
                }
                else
                {
                    _messageService.AddError($"Print Layout failed: {result.Error}");
                    LastResultSummary = string.IsNullOrWhiteSpace(result.Error) ? "Print Layout failed" : "Failed: " + result.Error;
                }

                // A logging failure is discarded, so the result message already shown stands.
                try
                {
                    _logService.LogImposition(files, settings, OutputFileName,
                        folder, _licenseGuard.RequiresWatermark, result);
                }
                catch { }
            }
            catch (OperationCanceledException)
            {
                _messageService.AddWarning("Print Layout cancelled");
                LastResultSummary = "Print Layout cancelled";
            }
            finally
            {
                IsProcessing = false;
                Progress = 0;
                ProgressText = string.Empty;
            }
        }

        /// <summary>
        /// LayoutSummary is computed, so it needs an explicit notification whenever Rows or Columns
        /// changes.
        /// </summary>
        partial void OnRowsChanged(int value) => OnPropertyChanged(nameof(LayoutSummary));
        partial void OnColumnsChanged(int value) => OnPropertyChanged(nameof(LayoutSummary));

        /// <summary>
        /// CanExecute reads IsProcessing and OutputFileName, so the command must re-query it to
        /// disable itself during a run or while the output name is empty.
        /// </summary>
        partial void OnIsProcessingChanged(bool value) => ExecuteImpositionCommand.NotifyCanExecuteChanged();
        partial void OnOutputFileNameChanged(string value) => ExecuteImpositionCommand.NotifyCanExecuteChanged();
    }
}
