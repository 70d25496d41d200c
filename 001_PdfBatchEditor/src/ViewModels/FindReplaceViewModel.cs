/*
 * Backs a three-tab PDF find-and-replace panel: text find/replace pairs, replacement of scanned
 * images, and a batch merge that fills one template PDF from csv/xlsx rows. The view model holds
 * the pair lists, the scanned image list and the parsed merge header, and hands them to
 * FindReplaceService for preview, scan, extract and execute. IsProcessing, IsPreviewing and
 * IsScanning gate the commands through CanExecute methods, and RefreshExecuteState re-queries
 * those methods whenever an input changes. Each long operation calls BeginProgress, feeds service
 * reports through ApplyProgress, and resets the bar in a finally block. Execute and merge runs
 * also write the operation log and record trial usage through LicenseGuard. The host calls the
 * public hooks (NotifyFileCountChanged, ClearImages, RestoreNextId, RestoreMergeStateAsync,
 * RefreshAfterRestore, NotifyLicenseChanged) when the selection, session or license changes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class FindReplaceViewModel : ObservableObject
{
    // ── Repeated UI literals ───────────────────────────────────────
    /// Canonical label for the merge-data "use the row number" sentinel.
    public const string MergeRowNumberOption = "(row number)";

    /// <summary>
    /// Queried on every use rather than cached, so counts, button text and every run reflect the
    /// host's current file selection at that moment.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly FindReplaceService _findReplaceService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;
    private readonly IFolderPickerService _folderPicker;
    /// <summary>
    /// Source of the Id for every new pair on both tabs. It only ever increases, because
    /// RestoreNextId can raise it but never lower it, so ids stay unique across text and merge
    /// pairs within one view model.
    /// </summary>
    private int _nextId = 1;
    /// <summary>
    /// While true, emptying Pairs does not queue the blank-row refill in OnPairsCollectionChanged.
    /// ResetState and ImportCsvAsync set it around their Clear() and then add a row themselves.
    /// </summary>
    private bool _suppressAutoAdd;

    /// <summary>
    /// The three strings are compared literally by the Is…TabActive properties. Any other value
    /// leaves all three false, and ActivePairs then falls back to Pairs.
    /// </summary>
    [ObservableProperty] private string _activeTab = "text"; // "text", "images", or "merge"
    public bool IsTextTabActive => ActiveTab == "text";
    public bool IsImageTabActive => ActiveTab == "images";
    public bool IsMergeTabActive => ActiveTab == "merge";

    // ── Default case sensitivity / whole word for new pairs ────────
    [ObservableProperty] private TextFitting _defaultTextFitting = TextFitting.Adaptive;
    /// <summary>
    /// These defaults, together with DefaultTextFitting, are copied into each pair when it is
    /// created (add, column seeding, import, paste). Changing them later leaves existing pairs as
    /// they are.
    /// </summary>
    [ObservableProperty] private bool _defaultCaseSensitive = true;
    [ObservableProperty] private bool _defaultWholeWord;

    /// <summary>
    /// String bridge for a picker bound to TextFittingOptions. The getter and setter map the same
    /// four labels both ways, and any unrecognised label, such as an empty selection, becomes
    /// Adaptive; renaming a label in TextFittingOptions requires changing both switches.
    /// </summary>
    public string DefaultTextFittingString
    {
        get => DefaultTextFitting switch
        {
            TextFitting.Adaptive => "Adaptive",
            TextFitting.PreserveWidth => "Preserve Width",
            TextFitting.FitToPage => "Fit to Page",
            TextFitting.None => "None",
            _ => "Adaptive"
        };
        set
        {
            DefaultTextFitting = value switch
            {
                "Preserve Width" => TextFitting.PreserveWidth,
                "Fit to Page" => TextFitting.FitToPage,
                "None" => TextFitting.None,
                _ => TextFitting.Adaptive
            };
            // Raised here as well as in OnDefaultTextFittingChanged. This way the picker is
            // notified even when the mapped enum value does not change, e.g. an unknown label
            // while the value is already Adaptive.
            OnPropertyChanged(nameof(DefaultTextFittingString));
        }
    }

    // ── Output options ──────────────────────────────────────────────
    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_replaced";
    /// <summary>
    /// Empty means no folder is chosen. CanExecuteAll, CanPreviewMatches and ExecuteMergeAsync
    /// treat a whitespace-only value the same way, and OnOutputFolderChanged re-evaluates the
    /// buttons on every change.
    /// </summary>
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;

    // ── Batch-merge mode (one PDF per data row) ──────────────────────
    public ObservableCollection<FindReplacePair> MergePairs { get; } = new();
    /// <summary>
    /// Holds the non-blank, trimmed header names of the loaded merge file, in file order.
    /// CreatePairsFromColumns builds its tokens from them, and HasMergeData needs at least one.
    /// </summary>
    public ObservableCollection<string> MergeColumns { get; } = new();
    /// <summary>
    /// Starts with MergeRowNumberOption, followed by MergeColumns once a file loads, so a picker
    /// bound to it offers row-number naming or naming by any column.
    /// </summary>
    public ObservableCollection<string> MergeNameColumnOptions { get; } = new();
    [ObservableProperty] private string _mergeDataPath = string.Empty;
    /// <summary>
    /// Holds either a column name or the row-number sentinel; ExecuteMergeAsync turns the sentinel
    /// into a null name column for the service.
    /// </summary>
    [ObservableProperty] private string _mergeNameColumn = MergeRowNumberOption;
    [ObservableProperty] private string _mergeFileNamePattern = string.Empty;
    /// <summary>
    /// Number of rows after the header that are neither comments nor blank. It is shown in the
    /// Generate button text and sent to trial telemetry.
    /// </summary>
    [ObservableProperty] private int _mergeRowCount;
    /// <summary>
    /// Becomes true only after LoadMergeDataFileAsync succeeds, since ClearMergeDataInfo empties
    /// both the path and the columns.
    /// </summary>
    public bool HasMergeData => !string.IsNullOrEmpty(MergeDataPath) && MergeColumns.Count > 0;
    /// <summary>
    /// Empty while no file is loaded, since Path.GetFileName of an empty string returns an empty
    /// string.
    /// </summary>
    public string MergeDataFileName => Path.GetFileName(MergeDataPath);

    // ── Image mode state ────────────────────────────────────────────
    [ObservableProperty] private ImageFindItem? _selectedImage;
    /// <summary>
    /// RefreshFilteredImages matches this value literally against the ImageSortOptions labels; any
    /// other value falls back to sorting by most occurrences.
    /// </summary>
    [ObservableProperty] private string _imageSortMode = "Most occurrences";
    /// <summary>
    /// Matched literally against the ImageFilterOptions labels in RefreshFilteredImages; an
    /// unrecognised value applies no type filter.
    /// </summary>
    [ObservableProperty] private string _imageFilterMode = "All types";
    /// <summary>
    /// Free text read as a single positive page number. Changes reach the list only after the 250
    /// ms debounce in RefreshFilteredImagesDebouncedAsync.
    /// </summary>
    [ObservableProperty] private string _imagePageFilter = string.Empty;
    /// <summary>
    /// Set by both image scanning and image extraction. While true it disables Execute and Extract
    /// and keeps the progress overlay eligible for the spinner.
    /// </summary>
    [ObservableProperty] private bool _isScanning;
    /// <summary>
    /// Read once per scan and passed to the service together with LogosOnlyVectorGraphics; changing
    /// either one alters only the next scan, not the images already listed.
    /// </summary>
    [ObservableProperty] private bool _includeVectorGraphics = true;
    [ObservableProperty] private bool _logosOnlyVectorGraphics;
    /// <summary>
    /// Passed as includeOutlined to both preview and execute. It also switches the status line to
    /// the longer Force OCR message.
    /// </summary>
    [ObservableProperty] private bool _includeOutlinedText;
    [ObservableProperty] private bool _showTextHelp;
    [ObservableProperty] private bool _showImageHelp;

    // One option list per settings group in the Find & Replace panels.
    // Named lists (not inline collections) so every page markup iterates the
    // same list.
    public List<string> ImageSortOptions { get; } =
    [
        "Most occurrences", "Largest first", "By page", "By format", "By file count"
    ];
    /// <summary>
    /// Each label here is a case in the filter switch of RefreshFilteredImages, so renaming one
    /// without changing the switch makes it behave like All types. The sort labels above work the
    /// same way.
    /// </summary>
    public List<string> ImageFilterOptions { get; } =
    [
        "All types", "Bitmaps only", "Vector only", "PNG only", "JPEG only", "TIFF only", "JBIG2 only", "> 10 KB"
    ];
    /// <summary>
    /// The same four labels that both DefaultTextFittingString switches map; their order here only
    /// affects the picker.
    /// </summary>
    public List<string> TextFittingOptions { get; } =
    [
        "Adaptive", "Preserve Width", "Fit to Page", "None"
    ];

    // ── Operation state ─────────────────────────────────────────────
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private bool _isPreviewing;
    /// <summary>
    /// Reflects only the active tab's list (see RefreshHasValidPairs). It drives Preview and the
    /// merge-tab Execute, while the text-tab Execute uses HasAnyWork.
    /// </summary>
    [ObservableProperty] private bool _hasValidPairs;
    /// <summary>
    /// Composed by ApplyProgress from each stage's Completion plus that stage's offset and weight,
    /// and set back to 0 whenever an operation ends.
    /// </summary>
    [ObservableProperty] private double _progress;
    /// <summary>
    /// False from BeginProgress until the first report that carries a Completion value; while it is
    /// false, IsProgressIndeterminate shows a spinner instead of the bar.
    /// </summary>
    private bool _progressMeasured;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;
    /// <summary>
    /// Set after a completed execute or merge run; nothing in this view model sets it back to
    /// false.
    /// </summary>
    [ObservableProperty] private bool _hasLastLog;
    /// Date the "we can help" popup last showed — it shows at most once per calendar day.
    [ObservableProperty] private string _lastNoMatchesPopupDate = string.Empty;
    [ObservableProperty] private bool _isImageListBusy;
    [ObservableProperty] private string _imageListBusyText = string.Empty;
    /// <summary>
    /// Counts RunImageListWorkAsync calls that are in flight. IsImageListBusy clears only when the
    /// last one finishes, so an overlapping sort and filter don't hide the indicator early.
    /// </summary>
    private int _imageListBusyDepth;

    /// Shows the modal progress spinner only until the first percentage
    /// arrives — once a real percentage flows, the bar keeps updating.
    public bool IsProgressIndeterminate =>
        (IsProcessing || IsPreviewing || IsScanning) && !_progressMeasured;

    /// <summary>
    /// Each long operation calls this once before it awaits the service, so the overlay opens as a
    /// spinner with the given status. The explicit notification is needed because
    /// IsProgressIndeterminate reads a plain field.
    /// </summary>
    private void BeginProgress(string status)
    {
        _progressMeasured = false;
        Progress = 0;              // 0% is not a measurement — don't trip the flag
        ProgressText = status;
        OnPropertyChanged(nameof(IsProgressIndeterminate));
    }

    /// Maps one per-stage progress report onto the bar: this stage's own
    /// Completion (when known) is scaled into its slot's weight.
    private void ApplyProgress(FindReplaceProgress p, double offset = 0, double weight = 1)
    {
        // Reports without a Completion only update the status text. With both stages of
        // ExecuteAllAsync, a text report at 0.4 with weight 0.5 gives 0.2, and an image report at
        // 0.4 with offset 0.5 and weight 0.5 gives 0.7, so the bar keeps moving forward from one
        // stage to the next.
        if (p.Completion is { } c)
        {
            Progress = offset + c * weight;
            // The flag flips once per operation, so this notification fires only on the first
            // measured report.
            if (!_progressMeasured)
            {
                _progressMeasured = true;          // first real percentage
                OnPropertyChanged(nameof(IsProgressIndeterminate));
            }
        }
        // An empty status keeps the previous text, so reports that carry only a percentage don't
        // blank the label.
        if (!string.IsNullOrEmpty(p.StatusMessage))
            ProgressText = p.StatusMessage;
    }

    // ── Collections ─────────────────────────────────────────────────
    public ObservableCollection<FindReplacePair> Pairs { get; } = new();
    public ObservableCollection<ImageFindItem> Images { get; } = new();
    /// <summary>
    /// Calls the selection delegate on each read; bindings refresh only when the host calls
    /// NotifyFileCountChanged.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;
    /// <summary>
    /// Read straight from LicenseGuard; NotifyLicenseChanged raises its change notification.
    /// </summary>
    public bool CanOverwrite => _licenseGuard.CanOverwrite;

    /// <summary>
    /// Looks at Pairs only, whatever tab is active; the merge tab's readiness comes from
    /// HasValidPairs instead.
    /// </summary>
    public bool HasTextWork => Pairs.Any(p => !string.IsNullOrEmpty(p.FindText));
    /// <summary>
    /// An image counts as queued once its ReplacementImagePath is non-empty, and setting the path
    /// back to null removes it from the queue.
    /// </summary>
    public bool HasImageWork => Images.Any(i => !string.IsNullOrEmpty(i.ReplacementImagePath));
    public bool HasAnyWork => HasTextWork || HasImageWork;

    /// <summary>
    /// The label depends on the tab and the queued work. For example, on the text tab with 3
    /// selected files, one text pair and one replacement image, it reads Replace Text &amp; Images
    /// in 3 Files. With no work at all it still says Replace Text, while CanExecuteAll keeps the
    /// button disabled.
    /// </summary>
    public string ExecuteButtonText
    {
        get
        {
            if (IsMergeTabActive)
                return $"▶ Generate {MergeRowCount} Documents";
            var fileCount = _getSelectedFiles().Count;
            if (HasTextWork && HasImageWork)
                return $"▶ Replace Text & Images in {fileCount} Files";
            if (HasImageWork)
                return $"▶ Replace Images in {fileCount} Files";
            return $"▶ Replace Text in {fileCount} Files";
        }
    }

    // ── Constructor ─────────────────────────────────────────────────
    public FindReplaceViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        FindReplaceService findReplaceService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService,
        IFolderPickerService folderPicker)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _findReplaceService = findReplaceService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
        _folderPicker = folderPicker;

        // These two subscriptions are what later attach OnPairPropertyChanged to each added pair,
        // so FindText edits on either tab update HasValidPairs.
        Pairs.CollectionChanged += OnPairsCollectionChanged;
        MergePairs.CollectionChanged += OnMergePairsCollectionChanged;
    }

    /// <summary>
    /// Same wiring as OnPairsCollectionChanged, but without the blank-row refill, so the merge list
    /// may be empty. Clear() raises a Reset with no OldItems, which is why ClearMergePairs detaches
    /// each pair itself before clearing.
    /// </summary>
    private void OnMergePairsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
            foreach (FindReplacePair item in e.NewItems)
                item.PropertyChanged += OnPairPropertyChanged;
        if (e.OldItems is not null)
            foreach (FindReplacePair item in e.OldItems)
                item.PropertyChanged -= OnPairPropertyChanged;
        RefreshHasValidPairs();
    }

    /// <summary>
    /// Seeds the pair list with a single blank row so the panel is never empty.
    /// </summary>
    public void EnsureAtLeastOnePair()
    {
        // This method is also the callback queued by OnPairsCollectionChanged. Re-checking Count
        // when it runs means a list that was refilled in the meantime gets no extra row.
        if (Pairs.Count == 0)
            AddPair();
    }

    /// <summary>Clear for a new session: drop all pairs (except one blank row) and the merge data.</summary>
    public void ResetState()
    {
        _suppressAutoAdd = true;                 // don't let the Clear() re-add a stray row
        try
        {
            // Clear() raises a Reset without OldItems, so the collection handler cannot detach
            // these pairs; it has to happen here, or each old pair would keep triggering
            // RefreshHasValidPairs.
            foreach (var p in Pairs)
                p.PropertyChanged -= OnPairPropertyChanged;
            Pairs.Clear();
        }
        finally
        {
            _suppressAutoAdd = false;
        }
        // Added directly once the flag is down, so exactly one blank row exists without waiting
        // for a main-thread callback.
        EnsureAtLeastOnePair();                  // a fresh blank search row

        // Besides the data file, this also removes every merge pair.
        ClearMergeData();
        // The merge filename pattern deliberately survives ClearMergeDataInfo (see its
        // note) so it can be restored from the persisted session — but a NEW session
        // must reset it.
        MergeFileNamePattern = string.Empty;
    }

    /// <summary>
    /// Keeps every pair in Pairs subscribed for FindText changes and recomputes validity on each
    /// add, remove, move or reset.
    /// </summary>
    private void OnPairsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
            foreach (FindReplacePair item in e.NewItems)
                item.PropertyChanged += OnPairPropertyChanged;

        if (e.OldItems is not null)
            foreach (FindReplacePair item in e.OldItems)
                item.PropertyChanged -= OnPairPropertyChanged;

        RefreshHasValidPairs();

        // Always keep at least one blank row (deferred so paste/CSV replace
        // flows don't see a transient empty state). _suppressAutoAdd guards
        // restore / reset paths that Clear() legitimately.
        if (!_suppressAutoAdd && Pairs.Count == 0)
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(EnsureAtLeastOnePair);
    }

    /// <summary>
    /// Only FindText affects validity; edits to the replace text, fitting or styling trigger
    /// nothing here. Pairs from both tabs share this handler.
    /// </summary>
    private void OnPairPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FindReplacePair.FindText))
            RefreshHasValidPairs();
    }

    private void RefreshHasValidPairs()
    {
        // Pairs are per-tab now — use the active tab's list (a merge pair shouldn't
        // enable replace-all, and a replace pair shouldn't enable generate).
        HasValidPairs = ActivePairs.Any(p => !string.IsNullOrEmpty(p.FindText));
        // When HasValidPairs changes, OnHasValidPairsChanged refreshes as well. This direct call
        // covers cases where the flag keeps its value but the work properties or button text may
        // still differ, such as a tab switch.
        RefreshExecuteState();
    }

    /// <summary>The pair list currently shown in the panel (merge vs find/replace tab).</summary>
    private ObservableCollection<FindReplacePair> ActivePairs => IsMergeTabActive ? MergePairs : Pairs;

    /// <summary>
    /// Recompute all properties the Execute/Preview buttons depend on, and re-query
    /// the CanExecute of the commands underneath those buttons.
    /// </summary>
    private void RefreshExecuteState()
    {
        // The four work properties are computed rather than stored, so they have to be announced
        // by hand. The two NotifyCanExecuteChanged calls make the generated commands re-run
        // CanExecuteAll and CanPreviewMatches.
        OnPropertyChanged(nameof(HasTextWork));
        OnPropertyChanged(nameof(HasImageWork));
        OnPropertyChanged(nameof(HasAnyWork));
        OnPropertyChanged(nameof(ExecuteButtonText));
        ExecuteAllCommand.NotifyCanExecuteChanged();
        PreviewMatchesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Refreshes every bulk-action command's enablement.</summary>
    private void NotifyBulkCommandsChanged()
    {
        // Called from the IsProcessing and IsPreviewing change handlers, the two inputs that
        // CanBulkEdit reads.
        BulkSetFittingCommand.NotifyCanExecuteChanged();
        BulkSetCaseOnCommand.NotifyCanExecuteChanged();
        BulkSetWholeWordOnCommand.NotifyCanExecuteChanged();
        BulkClearPagesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Unlike CanExecuteAll, this check lets bulk edits run while an image scan is in progress.
    /// </summary>
    private bool CanBulkEdit() => !IsProcessing && !IsPreviewing;

    /// <summary>"Run replacements" is enabled only while the app is idle AND something is queued
    /// for it: on the merge tab, loaded merge data, at least one merge pair and an output folder;
    /// otherwise a text pair or an image replacement, plus a folder when saving to a folder.</summary>
    private bool CanExecuteAll()
    {
        // Example on the text tab in SaveToFolder mode with no folder chosen: HasAnyWork may be
        // true, yet this returns false until OutputFolder is set, and OnOutputFolderChanged then
        // re-queries it.
        if (IsProcessing || IsPreviewing || IsScanning) return false;
        if (IsMergeTabActive)
            return HasMergeData && HasValidPairs && !string.IsNullOrWhiteSpace(OutputFolder);
        return HasAnyWork &&
               (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));
    }

    /// <summary>
    /// Preview is enabled while idle once there's at least one valid find pair
    /// (and a destination, when saving to a folder).
    /// </summary>
    private bool CanPreviewMatches() =>
        !IsProcessing && !IsPreviewing && HasValidPairs &&
        (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    // ── Pair management ─────────────────────────────────────────────
    [RelayCommand]
    private void AddPair()
    {
        // Used both by the generated AddPairCommand and by EnsureAtLeastOnePair. The Add call
        // below subscribes the pair and refreshes validity through OnPairsCollectionChanged.
        var item = new FindReplacePair
        {
            Id = _nextId++,
            IsCaseSensitive = DefaultCaseSensitive,
            IsWholeWord = DefaultWholeWord,
            TextFitting = DefaultTextFitting
        };
        Pairs.Add(item);
    }

    [RelayCommand]
    private void RemovePair(FindReplacePair? pair)
    {
        if (pair is null) return;
        // Tries Pairs first and falls back to MergePairs, so one command serves the rows of both
        // tabs.
        if (!Pairs.Remove(pair))
            MergePairs.Remove(pair);
    }

    [RelayCommand]
    private void MovePairUp(FindReplacePair? pair)
    {
        if (pair is null) return;
        // IndexOf returns -1 for a pair that is not in Pairs, such as a merge pair, and the idx >
        // 0 check then moves nothing; the first row also stays where it is.
        var idx = Pairs.IndexOf(pair);
        if (idx > 0)
            Pairs.Move(idx, idx - 1);
    }

    [RelayCommand]
    private void MovePairDown(FindReplacePair? pair)
    {
        if (pair is null) return;
        var idx = Pairs.IndexOf(pair);
        // The idx >= 0 check excludes pairs that are not in Pairs, and the upper bound keeps the
        // last row in place; in a 3-row list only indexes 0 and 1 can move down.
        if (idx >= 0 && idx < Pairs.Count - 1)
            Pairs.Move(idx, idx + 1);
    }

    [RelayCommand]
    private void ExpandAll()
    {
        // Expanding and collapsing both act on the text tab's Pairs only.
        foreach (var pair in Pairs)
            pair.IsExpanded = true;
    }

    [RelayCommand]
    private void CollapseAll()
    {
        foreach (var pair in Pairs)
            pair.IsExpanded = false;
    }

    /// <summary>Sets text fitting on every pair at once — editing N pairs individually is tedious.</summary>
    [RelayCommand(CanExecute = nameof(CanBulkEdit))]
    private void BulkSetFitting(TextFitting mode)
    {
        // The count in the summary includes blank rows, since every pair in Pairs is updated.
        foreach (var pair in Pairs)
            pair.TextFitting = mode;
        LastResultSummary = $"Text fitting set to {DescribeFitting(mode)} on {Pairs.Count} pair(s)";
    }

    /// <summary>
    /// Uses the same labels as DefaultTextFittingString, except that any value outside the first
    /// three reads None rather than Adaptive.
    /// </summary>
    private static string DescribeFitting(TextFitting mode) => mode switch
    {
        TextFitting.Adaptive => "Adaptive",
        TextFitting.PreserveWidth => "Preserve Width",
        TextFitting.FitToPage => "Fit to Page",
        _ => "None",
    };

    [RelayCommand(CanExecute = nameof(CanBulkEdit))]
    private void BulkSetCaseOn()
    {
        // Only switches case sensitivity on; CanBulkEdit disables this command during a run or
        // preview.
        foreach (var pair in Pairs) pair.IsCaseSensitive = true;
        LastResultSummary = $"Case sensitivity enabled on {Pairs.Count} pair(s)";
    }

    [RelayCommand(CanExecute = nameof(CanBulkEdit))]
    private void BulkSetWholeWordOn()
    {
        // Like the case command, this only turns the option on; TogglePairWholeWord handles
        // switching it off for a single row.
        foreach (var pair in Pairs) pair.IsWholeWord = true;
        LastResultSummary = $"Whole word matching enabled on {Pairs.Count} pair(s)";
    }

    /// <summary>Clears the page range on every pair — back to "all pages" for each of them.</summary>
    [RelayCommand(CanExecute = nameof(CanBulkEdit))]
    private void BulkClearPages()
    {
        // An empty PageRange is the all-pages state; an imported PageRange or Pages column fills
        // the same field.
        foreach (var pair in Pairs) pair.PageRange = string.Empty;
        LastResultSummary = $"Page ranges cleared on {Pairs.Count} pair(s)";
    }

    [RelayCommand]
    private void TogglePairExpanded(FindReplacePair? pair)
    {
        // The toggle commands take the row's pair as their parameter and do nothing when it is
        // null.
        if (pair != null) pair.IsExpanded = !pair.IsExpanded;
    }

    [RelayCommand]
    private void TogglePairRegex(FindReplacePair? pair)
    {
        if (pair != null) pair.IsRegex = !pair.IsRegex;
    }

    [RelayCommand]
    private void TogglePairReplaceRegex(FindReplacePair? pair)
    {
        if (pair != null) pair.IsReplaceRegex = !pair.IsReplaceRegex;
    }

    [RelayCommand]
    private void TogglePairCase(FindReplacePair? pair)
    {
        if (pair != null) pair.IsCaseSensitive = !pair.IsCaseSensitive;
    }

    [RelayCommand]
    private void TogglePairWholeWord(FindReplacePair? pair)
    {
        if (pair != null) pair.IsWholeWord = !pair.IsWholeWord;
    }

    [RelayCommand]
    private void TogglePairBold(FindReplacePair? pair)
    {
        if (pair != null) pair.IsBold = !pair.IsBold;
    }

    [RelayCommand]
    private void TogglePairUnderline(FindReplacePair? pair)
    {
        if (pair != null) pair.IsUnderline = !pair.IsUnderline;
    }

    [RelayCommand]
    private void TogglePairStrikethrough(FindReplacePair? pair)
    {
        if (pair != null) pair.IsStrikethrough = !pair.IsStrikethrough;
    }

    [RelayCommand]
    private void SetHighlightColor(object? param)
    {
        // Expects a (pair, color) value tuple as the parameter; any other parameter shape is
        // ignored. An empty or null color is stored as null, so (pair, "") clears the highlight
        // while a non-empty string is stored as given.
        if (param is ValueTuple<object?, string?> tuple)
        {
            var pair = tuple.Item1 as FindReplacePair;
            if (pair != null)
                pair.HighlightColor = string.IsNullOrEmpty(tuple.Item2) ? null : tuple.Item2;
        }
    }

    [RelayCommand]
    private void SetFontColor(object? param)
    {
        // Same tuple convention as SetHighlightColor, applied to the font color.
        if (param is ValueTuple<object?, string?> tuple)
        {
            var pair = tuple.Item1 as FindReplacePair;
            if (pair != null)
                pair.FontColor = string.IsNullOrEmpty(tuple.Item2) ? null : tuple.Item2;
        }
    }

    /// <summary>
    /// Each tab switch runs OnActiveTabChanged, which re-evaluates HasValidPairs against the newly
    /// active list.
    /// </summary>
    [RelayCommand]
    private void SwitchToTextTab() => ActiveTab = "text";

    [RelayCommand]
    private void SwitchToImageTab() => ActiveTab = "images";

    [RelayCommand]
    private void SwitchToMergeTab() => ActiveTab = "merge";

    /// <summary>
    /// HasMergeData and MergeDataFileName are computed from MergeDataPath and MergeColumns, so
    /// every load or clear must announce them and re-query CanExecuteAll.
    /// </summary>
    private void NotifyMergeDataChanged()
    {
        OnPropertyChanged(nameof(HasMergeData));
        OnPropertyChanged(nameof(MergeDataFileName));
        RefreshExecuteState();
    }

    /// <summary>A new blank merge pair — same defaults as a find/replace pair.</summary>
    [RelayCommand]
    private void AddMergePair()
    {
        // Unlike Pairs, the merge list is never refilled with a blank row when it empties.
        MergePairs.Add(new FindReplacePair
        {
            Id = _nextId++,
            IsCaseSensitive = DefaultCaseSensitive,
            IsWholeWord = DefaultWholeWord,
            TextFitting = DefaultTextFitting
        });
    }

    [RelayCommand]
    private async Task BrowseMergeDataAsync()
    {
        // The allowed file types come from TabularDataReader, the same reader that
        // LoadMergeDataFileAsync parses with.
        var result = await FilePicker.PickAsync(new PickOptions
        {
            FileTypes = TabularDataReader.CsvOrXlsxFileType,
            PickerTitle = "Select Merge Data File",
        });
        // A cancelled picker returns null and leaves the current merge data untouched.
        if (result is null) return;

        DialogMemory.SetDirectory("FindReplaceMergeData", result.FullPath);
        // Only a successful load changes the output mode or seeds pairs, since a failed load has
        // already cleared the merge data and reported why. Switching to SaveToFolder runs
        // OnOutputModeChanged, which opens the folder picker when no folder is set yet. Seeding
        // also happens when the merge list is empty, since All returns true for an empty list.
        if (await LoadMergeDataFileAsync(result.FullPath, announce: true))
        {
            // Batch merge saves one PDF per row into a folder — overwriting the
            // source document (many times over) is never what you want here.
            if (OutputMode != OutputMode.SaveToFolder)
                OutputMode = OutputMode.SaveToFolder;
            // Seed one pair per column on first load.
            if (MergePairs.All(p => string.IsNullOrEmpty(p.FindText)))
                CreatePairsFromColumns();
        }
    }

    [RelayCommand]
    private void ClearMergeData()
    {
        // Drops both the file and the merge pairs. ClearMergeDataInfo alone is used where the
        // pairs must survive, as after a failed load.
        ClearMergeDataInfo();
        ClearMergePairs();
    }

    /// <summary>
    /// Forgets the loaded merge data file (and its parsed columns) without touching the
    /// merge pairs.
    ///
    /// The merge <em>filename pattern</em> is deliberately NOT cleared here, so a pattern
    /// restored from the persisted session survives.
    /// </summary>
    private void ClearMergeDataInfo()
    {
        // MergeNameColumn is reset to the sentinel below because its options list is emptied along
        // with the columns.
        MergeDataPath = string.Empty;
        MergeRowCount = 0;
        MergeColumns.Clear();
        MergeNameColumnOptions.Clear();
        MergeNameColumn = MergeRowNumberOption;
        NotifyMergeDataChanged();
    }

    /// <summary>
    /// Removes all merge pairs — plain function, so the persisted session can wipe a
    /// previously saved set before re-adding the restored ones.
    /// </summary>
    public void ClearMergePairs()
    {
        // The pairs are detached first because Clear() gives the collection handler no OldItems to
        // detach.
        foreach (var pair in MergePairs)
            pair.PropertyChanged -= OnPairPropertyChanged;
        MergePairs.Clear();
        RefreshHasValidPairs();
    }

    /// <summary>
    /// Every merge-data column gets a "Find [Column] → Replace {Column}" pair of its
    /// own, without creating duplicates for columns that already have a pair.
    /// An empty leftover pair is filled rather than left alongside a new one.
    /// </summary>
    [RelayCommand]
    private void CreatePairsFromColumns()
    {
        // Example with columns Name and City and merge pairs holding "[Name]" plus one blank row:
        // Name is skipped as already paired, City fills the blank row with find [City] and replace
        // {City}, and created ends at 1. Blank column names are skipped, and the check against
        // existing FindText is exact and case-sensitive.
        if (MergeColumns.Count == 0) return;
        int created = 0;
        foreach (var col in MergeColumns)
        {
            if (string.IsNullOrWhiteSpace(col)) continue;
            var findText = "[" + col + "]";
            if (MergePairs.Any(p => p.FindText == findText)) continue; // already has a pair for this column
            var firstEmpty = MergePairs.FirstOrDefault(p => string.IsNullOrEmpty(p.FindText));
            if (firstEmpty is not null)
            {
                firstEmpty.FindText = findText;
                // Find [Col] → replace with the column's value ({Col}).
                firstEmpty.ReplaceText = "{" + col + "}";
            }
            else
            {
                MergePairs.Add(new FindReplacePair
                {
                    Id = _nextId++,
                    FindText = findText,
                    ReplaceText = "{" + col + "}",
                    IsCaseSensitive = DefaultCaseSensitive,
                    IsWholeWord = DefaultWholeWord,
                    TextFitting = DefaultTextFitting
                });
            }
            created++;
        }

        // The doubled braces in the interpolation produce literal braces, so a first column called
        // Name shows as find "[Name]", replace "{Name}".
        _messageService.AddInfo(created > 0
            ? $"Created {created} pair(s) from data columns — e.g. find \"[{MergeColumns[0]}]\", replace \"{{{MergeColumns[0]}}}\"."
            : "All data columns already have matching pairs.");
    }

    private async Task<bool> LoadMergeDataFileAsync(string path, bool announce)
    {
        try
        {
            // All rows are read into memory at once; later, only MergeDataPath is handed on to the
            // batch-merge service.
            var rows = await TabularDataReader.ReadRowsAsync(path);
            string[]? headers = null;
            int dataRows = 0;
            foreach (var r in rows)
            {
                // A row counts as a comment only when its first cell, after leading whitespace,
                // starts with #; a # in any later cell is ordinary data.
                if (r.Length > 0 && r[0].TrimStart().StartsWith('#')) continue;   // comment row
                if (r.Length == 0 || r.All(string.IsNullOrWhiteSpace)) continue;   // blank row
                // The first row that is neither a comment nor blank becomes the header, and every
                // later such row is counted. Example: rows "# note", "Name,City", an empty row,
                // "x,y" and "z,w" give headers Name and City with 2 data rows.
                if (headers is null)
                    headers = r.Select(h => h.Trim()).ToArray();
                else
                    dataRows++;
            }

            // A file holding only a header, or only comments and blank rows, ends up here. The
            // previous merge data is cleared so stale columns do not outlive a failed reload.
            if (headers is null || dataRows == 0)
            {
                _messageService.AddWarning("Merge data file is empty or has no data rows.");
                ClearMergeDataInfo();
                return false;
            }

            // Blank header cells are dropped, so MergeColumns can be shorter than the header row;
            // the data-row count is unaffected.
            MergeColumns.Clear();
            foreach (var h in headers)
                if (!string.IsNullOrWhiteSpace(h)) MergeColumns.Add(h);

            MergeNameColumnOptions.Clear();
            MergeNameColumnOptions.Add(MergeRowNumberOption);
            foreach (var h in MergeColumns) MergeNameColumnOptions.Add(h);
            // A name column that is missing from the new header falls back to the row number. A
            // column that is still present is kept, including one that RestoreMergeStateAsync set
            // before loading.
            if (!MergeNameColumnOptions.Contains(MergeNameColumn))
                MergeNameColumn = MergeRowNumberOption;

            // The path and count are set before NotifyMergeDataChanged so that HasMergeData and
            // the button text are recomputed from the new values.
            MergeDataPath = path;
            MergeRowCount = dataRows;
            NotifyMergeDataChanged();

            // Restoring passes announce: false, so reloading a saved session adds no info message.
            if (announce)
                _messageService.AddInfo($"Merge data loaded: {MergeColumns.Count} columns, {dataRows} data rows from {Path.GetFileName(path)}");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from reading or parsing ends here: the merge data is cleared and false
            // tells the caller not to switch modes or seed pairs.
            _messageService.AddWarning($"Could not read merge data file: {ExceptionFormatting.FormatShort(ex)}");
            ClearMergeDataInfo();
            return false;
        }
    }

    /// <summary>
    /// Restores the batch-merge settings that don't live in the merge pairs themselves —
    /// the loaded data file's path (its rows/columns are re-parsed, not stored), the
    /// file-name column and the filename pattern — from the persisted session.
    ///
    /// The name column is re-validated against whatever columns the re-loaded file actually has.
    /// </summary>
    public async Task RestoreMergeStateAsync(string dataPath, string nameColumn, string fileNamePattern)
    {
        // The pattern and name column are set before the load so that LoadMergeDataFileAsync can
        // check the column against the real header. An empty nameColumn keeps the current one, and
        // a missing file skips loading, leaving the column as set.
        MergeFileNamePattern = fileNamePattern;
        if (!string.IsNullOrEmpty(nameColumn))
            MergeNameColumn = nameColumn;
        if (!string.IsNullOrEmpty(dataPath) && File.Exists(dataPath))
            await LoadMergeDataFileAsync(dataPath, announce: false);
    }

    private async Task ExecuteMergeAsync(
        List<PdfFileItem> files,
        List<FindReplacePair> validPairs,
        CancellationToken ct)
    {
        // Repeats the folder check that CanExecuteAll also makes, so the service is never called
        // without a destination.
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            _messageService.AddWarning("Batch merge saves one PDF per data row — choose an output folder first.");
            return;
        }

        // Batch merge runs against ONE template — the first selected file. The
        // Execute button counts active files, which reads as if every file gets
        // the run; say so instead of silently ignoring the rest.
        var template = files[0];
        // files is non-empty here because ExecuteAllAsync returns earlier when nothing is
        // selected, so files[0] always exists.
        if (files.Count > 1)
            _messageService.AddWarning($"Batch merge uses one template — using the first selected file ({template.Name}). Deselect the others to silence this warning.");
        // Queued image replacements are only reported on this path; they are neither applied nor
        // removed from the queue.
        if (ImagesWithReplacements.Count > 0)
            _messageService.AddWarning("Image replacements are not applied in batch merge mode.");

        IsProcessing = true;
        BeginProgress("Starting batch merge...");
        LastResultSummary = string.Empty;
        var sw = Stopwatch.StartNew();
        FindReplaceResult? result = null;

        try
        {
            // A single-stage run, so each report maps straight onto the bar with no offset or
            // weight.
            var progress = new Progress<FindReplaceProgress>(p => ApplyProgress(p));

            // The row-number sentinel becomes a null name column for the service.
            var nameColumn = MergeNameColumn == MergeRowNumberOption ? null : MergeNameColumn;
            result = await _findReplaceService.ExecuteBatchMergeAsync(
                template,
                MergeDataPath,
                validPairs,
                OutputFolder,
                nameColumn,
                MergeFileNamePattern,
                _licenseGuard.RequiresWatermark,
                LicenseGuard.WatermarkText,
                progress,
                ct);

            sw.Stop();

            // Example: 20 documents, 60 replacements, 2 failed and 1 skipped give Generated 20
            // documents, 60 replacements (3.4s), 2 failed, 1 skipped (no matches).
            var summary = $"Generated {result.FilesProcessed} documents, {result.TotalReplacements} replacements ({sw.Elapsed.TotalSeconds:F1}s)";
            if (result.FilesFailed > 0)
                summary += $", {result.FilesFailed} failed";
            if (result.FilesSkipped > 0)
                summary += $", {result.FilesSkipped} skipped (no matches)";

            _messageService.AddInfo($"Batch merge complete: {summary}");
            LastResultSummary = summary;
            HasLastLog = true;

            foreach (var fileResult in result.FileResults.Where(f => !f.Success))
                _messageService.AddError($"  Failed: {fileResult.FileName} - {fileResult.Error}");

            try
            {
                // The log records the run as SaveToFolder with no suffix and no subfolder
                // mirroring, whatever the panel's own output settings are.
                _logService.LogFindReplaceCombined(
                    validPairs, null, files, OutputMode.SaveToFolder, string.Empty, OutputFolder,
                    preserveSubfolders: false, _licenseGuard.RequiresWatermark, result, null, sw.Elapsed);
            }
            catch
            {
                // Logging failure must not crash the main batch workflow.
            }
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught here; any other exception propagates after the finally
            // block has reset the state.
            _messageService.AddWarning("Batch merge cancelled");
            LastResultSummary = "Batch merge cancelled";
        }
        finally
        {
            // Runs after success, cancellation or any other exception. Trial usage is recorded
            // even when result is null, with zero files and zero replacements.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
            _licenseGuard.TrackTrialUsage("FindReplace", result?.FilesProcessed ?? 0,
                TrialTelemetryFormatter.BuildBatchMergeDetail(validPairs, result?.TotalReplacements ?? 0, MergeRowCount, result?.FilesProcessed ?? 0));
        }
    }

    // ── Toggle commands ─────────────────────────────────────────────
    [RelayCommand]
    private void ToggleTextHelp() => ShowTextHelp = !ShowTextHelp;

    [RelayCommand]
    private void ToggleImageHelp() => ShowImageHelp = !ShowImageHelp;

    [RelayCommand]
    private async Task SelectImageAsync(ImageFindItem? img)
    {
        // Selecting the image that is already selected clears the selection, so a second click
        // toggles it off. The change goes through RunImageListWorkAsync so the busy text shows
        // while the bindings update.
        var next = ReferenceEquals(SelectedImage, img) ? null : img;
        await RunImageListWorkAsync(next is null ? "Clearing selection..." : $"Loading {next.Label}...", () =>
        {
            SelectedImage = next;
        });
    }

    // ── Image stats ─────────────────────────────────────────────────
    public int UniqueImageCount => Images.Count;
    /// <summary>
    /// Every image statistic enumerates Images on each read; RefreshImageStats announces them after
    /// Images changes.
    /// </summary>
    public int TotalImageOccurrences => Images.Sum(i => i.TotalOccurrences);
    /// <summary>
    /// Distinct over the file entries, so a file that holds several unique images counts once.
    /// </summary>
    public int FilesWithImagesCount => Images.SelectMany(i => i.FoundInFiles).Distinct().Count();
    public int PngCount => Images.Count(i => i.DisplayFormat == "PNG");
    public int JpegCount => Images.Count(i => i.DisplayFormat == "JPEG");
    public bool HasImages => Images.Count > 0;

    public int SelectedImageFileCount => SelectedImage?.TargetFilePaths.Count() ?? 0;
    public int SelectedImageOccurrences => SelectedImage?.TotalOccurrences ?? 0;

    /// <summary>
    /// Builds a new list on every access; ExecuteAllAsync takes a single snapshot into imageQueue
    /// so the run, the log and the telemetry all see the same set.
    /// </summary>
    public List<ImageFindItem> ImagesWithReplacements => Images.Where(i => !string.IsNullOrEmpty(i.ReplacementImagePath)).ToList();
    public int ReplaceQueueImageCount => ImagesWithReplacements.Count;
    /// <summary>
    /// Distinct over target paths, so a file with two queued images counts once here while
    /// ReplaceQueueOccurrences adds up both.
    /// </summary>
    public int ReplaceQueueFileCount => ImagesWithReplacements.SelectMany(i => i.TargetFilePaths).Distinct().Count();
    public int ReplaceQueueOccurrences => ImagesWithReplacements.Sum(i => i.TotalOccurrences);
    public bool HasReplacements => ReplaceQueueImageCount > 0;

    /// <summary>
    /// Call this after any ReplacementImagePath change. Changes on the selected image also arrive
    /// here through OnSelectedImagePropertyChanged.
    /// </summary>
    private void RefreshReplaceQueueStats()
    {
        OnPropertyChanged(nameof(ImagesWithReplacements));
        OnPropertyChanged(nameof(ReplaceQueueImageCount));
        OnPropertyChanged(nameof(ReplaceQueueFileCount));
        OnPropertyChanged(nameof(ReplaceQueueOccurrences));
        OnPropertyChanged(nameof(HasReplacements));
        // A picked replacement flips Execute's enablement now that queued image
        // replacements count as work (CanExecuteAll).
        RefreshExecuteState();
    }

    /// <summary>
    /// work runs synchronously between two 16 ms awaits; each await yields to the UI thread, which
    /// can then show the busy text before the work starts and lay out the result after it ends.
    /// </summary>
    private async Task RunImageListWorkAsync(string status, Action work)
    {
        ImageListBusyText = status;
        _imageListBusyDepth++;
        IsImageListBusy = true;
        try
        {
            await Task.Delay(16);
            work();
            await Task.Delay(16);
        }
        finally
        {
            // The flag clears only when the outermost call finishes, even if the work throws.
            if (--_imageListBusyDepth == 0)
                IsImageListBusy = false;
        }
    }

    /// <summary>
    /// Holds the debounce token of the most recent page-filter edit; each new edit cancels the
    /// previous one.
    /// </summary>
    private CancellationTokenSource? _pageFilterDebounce;

    private async Task RefreshFilteredImagesDebouncedAsync()
    {
        // Typing 1 and then 2 within 250 ms cancels the first call's delay, so it returns early.
        // The second call waits out its full 250 ms and filters once, for page 12.
        _pageFilterDebounce?.Cancel();
        var cts = _pageFilterDebounce = new CancellationTokenSource();
        try
        {
            await Task.Delay(250, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A call that finished its delay but has since been replaced by a newer edit also returns,
        // so only the latest edit filters.
        if (cts != _pageFilterDebounce) return;
        await RunImageListWorkAsync("Filtering images by page...", RefreshFilteredImages);
    }

    /// <summary>The filtered, sorted image list the view binds to — a BulkObservableCollection
    /// that is replaced in one go on each refresh.</summary>
    public BulkObservableCollection<ImageFindItem> FilteredImages { get; } = new();

    /// <summary>
    /// Builds a lazy query over Images (type filter, optional page filter, then sort) and
    /// enumerates it once in ReplaceAll; Images itself keeps its scan order.
    /// </summary>
    private void RefreshFilteredImages()
    {
        IEnumerable<ImageFindItem> filtered = Images;

        // The > 10 KB filter keeps every vector item regardless of size, while bitmaps need SizeKb
        // above 10. In the page filter that follows, an item whose AllPages is empty passes any
        // page number, and text that is not a positive whole number applies no page filter.
        filtered = ImageFilterMode switch
        {
            "Vector only" => filtered.Where(i => i.IsVector),
            "Bitmaps only" => filtered.Where(i => !i.IsVector),
            "PNG only" => filtered.Where(i => i.DisplayFormat == "PNG"),
            "JPEG only" => filtered.Where(i => i.DisplayFormat == "JPEG"),
            "TIFF only" => filtered.Where(i => i.DisplayFormat == "TIFF"),
            "JBIG2 only" => filtered.Where(i => i.DisplayFormat == "JBIG2"),
            "> 10 KB" => filtered.Where(i => i.IsVector || i.SizeKb > 10),
            _ => filtered
        };

        // Page filter — treat the value as a single page number. Any image that
        // appears on that page (by any occurrence) is kept. No range support here.
        if (int.TryParse(ImagePageFilter?.Trim(), out var wantedPage) && wantedPage > 0)
            filtered = filtered.Where(i => i.AllPages.Length == 0 || i.AllPages.Contains(wantedPage));

        // Largest first puts bitmaps before vectors (false sorts before true) and then orders by
        // pixel area. By page sends items without a FirstPage to the end through int.MaxValue. An
        // unknown mode sorts by occurrences, the same as Most occurrences.
        filtered = ImageSortMode switch
        {
            "Largest first" => filtered.OrderBy(i => i.IsVector).ThenByDescending(i => i.Width * i.Height),
            "By page" => filtered.OrderBy(i => i.FirstPage ?? int.MaxValue).ThenByDescending(i => i.TotalOccurrences),
            "By format" => filtered.OrderBy(i => i.DisplayFormat).ThenByDescending(i => i.TotalOccurrences),
            "By file count" => filtered.OrderByDescending(i => i.FoundInFiles.Count),
            _ => filtered.OrderByDescending(i => i.TotalOccurrences)
        };

        FilteredImages.ReplaceAll(filtered);
    }

    /// <summary>Stats derived from the main Images collection — call after mutating
    /// Images (scan results replacing the list, or session restore) so the
    /// stat line reflects the new contents.</summary>
    private void RefreshImageStats()
    {
        // ExtractAllImagesCommand is re-queried as well because CanExtractImages depends on
        // HasImages.
        OnPropertyChanged(nameof(UniqueImageCount));
        OnPropertyChanged(nameof(TotalImageOccurrences));
        OnPropertyChanged(nameof(FilesWithImagesCount));
        OnPropertyChanged(nameof(PngCount));
        OnPropertyChanged(nameof(JpegCount));
        OnPropertyChanged(nameof(HasImages));
        ExtractAllImagesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Attached only to the currently selected image (see OnSelectedImageChanged). Path changes on
    /// other items do not reach this handler, which is why ClearReplacementFor refreshes the queue
    /// itself.
    /// </summary>
    private void OnSelectedImagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImageFindItem.ReplacementImagePath))
            RefreshReplaceQueueStats();
    }

    // ── Scan for images ─────────────────────────────────────────────
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ScanImagesAsync(CancellationToken ct)
    {
        // The scan options are read once at the start. The old results are replaced only after the
        // service returns, so a cancelled or failed scan leaves the previous list intact.
        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        _messageService.AddInfo($"Starting image scan on {files.Count} files...");
        IsScanning = true;
        BeginProgress("Scanning for images...");

        try
        {
            var progress = new Progress<FindReplaceProgress>(p => ApplyProgress(p));

            var foundImages = await _findReplaceService.ScanImagesAsync(
                files, progress, ct,
                IncludeVectorGraphics,
                LogosOnlyVectorGraphics);

            _messageService.AddInfo($"Scan returned {foundImages.Count} unique images");

            // Detaches from the old selection before Images is cleared, so no handler stays
            // attached to an item that is no longer listed.
            if (SelectedImage != null)
                SelectedImage.PropertyChanged -= OnSelectedImagePropertyChanged;
            SelectedImage = null;
            Images.Clear();
            foreach (var img in foundImages)
                Images.Add(img);

            // The filtered view, stats and replace queue are refreshed only after Images has been
            // fully refilled, so each refresh sees the complete new list.
            RefreshFilteredImages();
            RefreshImageStats();
            RefreshReplaceQueueStats();

            var vectorCount = Images.Count(i => i.IsVector);
            var vectorNote = vectorCount > 0 ? $" ({vectorCount} vector)" : string.Empty;
            _messageService.AddInfo($"Scan complete: {Images.Count} unique images{vectorNote}, {TotalImageOccurrences} total occurrences across {FilesWithImagesCount} files");
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Image scan cancelled");
        }
        catch (Exception ex)
        {
            // Unlike execute and preview, a scan reports any other exception as an error message
            // instead of letting it propagate.
            _messageService.AddError($"Image scan failed: {ex.Message}");
        }
        finally
        {
            IsScanning = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    // ── Execute operations ──────────────────────────────────────────
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteAll))]
    private async Task ExecuteAllAsync(CancellationToken ct)
    {
        // The file list and the pair list are captured once, so adding or removing rows during the
        // run does not change which pairs are processed, logged or reported.
        var files = _getSelectedFiles();
        var validPairs = GetValidPairs();

        // Trial gate: the blocked attempt still reaches telemetry. Checked AFTER
        // the pairs resolve so the breadcrumb can say WHICH list was attempted.
        if (!_licenseGuard.CanProcess())
        {
            // merge shares the "FindReplace" feature with find/replace, so name the build it is
            var trialDetail = IsMergeTabActive
                ? TrialTelemetryFormatter.BuildBatchMergeDetail(validPairs, rowCount: MergeRowCount)
                : TrialTelemetryFormatter.BuildFindReplaceDetail(validPairs, imageQueueCount: ImagesWithReplacements.Count);
            // A blocked attempt records usage and returns without touching IsProcessing or
            // progress.
            _licenseGuard.TrackTrialUsage("FindReplace", files.Count, trialDetail);
            return;
        }

        // Checked after the license gate, so a blocked attempt with no files still reaches
        // telemetry.
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // The Merge tab pairs are its own find/replace tokens merged into each file —
        // report those and always write one PDF per row; images don't apply here.
        if (IsMergeTabActive)
        {
            // The merge branch repeats the CanExecuteAll checks with explicit messages and then
            // hands over completely to ExecuteMergeAsync.
            if (!HasMergeData)
            {
                _messageService.AddWarning("Load a merge data file (csv/xlsx) first.");
                return;
            }
            if (validPairs.Count == 0)
            {
                _messageService.AddWarning("No merge pairs with search text. Use \"Create pairs from columns\" or add a pair.");
                return;
            }
            await ExecuteMergeAsync(files, validPairs, ct);
            return;
        }

        // Reverting to AddSuffix also returns without running, so the user has to press Execute
        // again in the new mode.
        if (OutputMode == OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            _messageService.AddWarning("Overwrite originals is only available with a paid license.");
            OutputMode = OutputMode.AddSuffix;
            return;
        }
        // The same condition that CanExecuteAll already uses, checked again here so a run with no
        // destination never starts.
        if (OutputMode == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            _messageService.AddWarning("No output folder selected. Click \"Browse...\" to choose a folder.");
            return;
        }

        // One snapshot of the queue serves the run, the log and the telemetry in the finally
        // block.
        var imageQueue = ImagesWithReplacements;
        bool doText = validPairs.Count > 0;
        bool doImages = imageQueue.Count > 0;

        // Reached, for example, on the text tab with only blank pairs and no replacement images.
        if (!doText && !doImages)
        {
            _messageService.AddWarning("Nothing to do. Add text pairs or set image replacements first.");
            return;
        }

        IsProcessing = true;
        BeginProgress("Starting processing...");
        LastResultSummary = string.Empty;
        var sw = Stopwatch.StartNew();

        var summaryParts = new List<string>();
        FindReplaceResult? textResult = null;
        ImageReplaceResult? imageResult = null;
        string? backupDir = null;

        try
        {
            // The backup runs on a worker thread before any replacement, and only when originals
            // are overwritten; its folder is appended to the log afterwards.
            if (OutputMode == OutputMode.Overwrite)
            {
                ProgressText = "Backing up originals...";
                backupDir = await Task.Run(() => _backupService.BackupFiles(files), ct);
            }

            if (doText)
            {
                ProgressText = IncludeOutlinedText
                    ? "Replacing text (Force OCR is on — a large file can take several minutes)..."
                    : "Replacing text...";
                // When both stages run, the bar spans them: text replacement is the
                // first half, the image pass the second.
                var textProgress = new Progress<FindReplaceProgress>(p =>
                    ApplyProgress(p, weight: doImages ? 0.5 : 1.0));
                // includeOutlined passes the Force OCR choice to the service; the text stage
                // writes its outputs according to the chosen output mode.
                textResult = await _findReplaceService.ExecuteAsync(
                    files, validPairs, OutputMode, OutputSuffix, OutputFolder,
                    PreserveSubfolders, _licenseGuard.RequiresWatermark, LicenseGuard.WatermarkText,
                    textProgress, ct, includeOutlined: IncludeOutlinedText);

                // Outlined matches are drawn as vector shapes rather than swapped as
                // text, so they are split out of the total in the summary.
                var outlined = textResult.FileResults.Sum(f => f.OutlinedReplacements);
                // Example: 10 replacements in total, 3 of them outlined, read 10 text replacements
                // (7 digital, 3 drawn as shapes).
                var standardCount = textResult.TotalReplacements - outlined;
                summaryParts.Add(outlined > 0
                    ? $"{textResult.TotalReplacements} text replacements ({standardCount} digital, {outlined} drawn as shapes) in {textResult.FilesProcessed} files"
                    : $"{textResult.TotalReplacements} text replacements in {textResult.FilesProcessed} files");

                if (textResult.FilesFailed > 0)
                    _messageService.AddWarning($"{textResult.FilesFailed} file(s) failed during text replacement");

                foreach (var fileResult in textResult.FileResults.Where(f => !f.Success))
                    _messageService.AddError($"  Failed: {fileResult.FileName} - {fileResult.Error}");
            }

            if (doImages)
            {
                // Checked between the stages, so a cancel that arrives after text replacement
                // finishes still stops the image stage from starting.
                ct.ThrowIfCancellationRequested();
                ProgressText = "Replacing images...";
                var imageProgress = new Progress<FindReplaceProgress>(p =>
                    ApplyProgress(p,
                        offset: doText ? 0.5 : 0.0,
                        weight: doText ? 0.5 : 1.0));

                // INPUT → OUTPUT map of the text stage, so the image stage works on
                // the text stage's output. Case-insensitive like the other
                // path-keyed maps.
                Dictionary<string, string>? textOutputMap = doText && textResult != null
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : null;
                // Only successful text results that have an output path are mapped, keyed
                // case-insensitively by input path.
                if (textOutputMap != null)
                    foreach (var r in textResult!.FileResults.Where(r => r.Success && !string.IsNullOrEmpty(r.OutputPath)))
                        textOutputMap[r.InputPath] = r.OutputPath!;

                // Subfolder-preserved output mirrors the selected files' common root.
                var manifestRoot = PreserveSubfolders ? RenameService.ComputeCommonRoot(files) : null;
                // manifestRoot is null unless subfolders are preserved, in which case
                // ComputeCommonRoot derives it from the selected files.
                imageResult = await _findReplaceService.ReplaceImagesAsync(
                    imageQueue, OutputMode, OutputSuffix, OutputFolder,
                    PreserveSubfolders, _licenseGuard.RequiresWatermark, LicenseGuard.WatermarkText,
                    imageProgress, ct, textOutputMap, manifestRoot: manifestRoot);

                // Image failures get a count warning here but, unlike text failures, no per-file
                // error lines.
                summaryParts.Add($"{imageResult.TotalReplacements} image replacements in {imageResult.FilesProcessed} files");
                if (imageResult.FilesFailed > 0)
                    _messageService.AddWarning($"{imageResult.FilesFailed} file(s) failed during image replacement");
            }

            sw.Stop();
            // Succeeded and failed add up both stages, so a file handled by text and image stages
            // counts once per stage; skipped comes from the text stage only.
            var totalSucceeded = (textResult?.FilesProcessed ?? 0) + (imageResult?.FilesProcessed ?? 0);
            var totalFailed = (textResult?.FilesFailed ?? 0) + (imageResult?.FilesFailed ?? 0);
            var totalSkipped = textResult?.FilesSkipped ?? 0;

            // Example: "12 text replacements in 3 files, 2 image replacements in 1 files (4.2s) •
            // 4 succeeded", with failed and skipped appended only when they are non-zero.
            var summary = string.Join(", ", summaryParts) + $" ({sw.Elapsed.TotalSeconds:F1}s)";
            summary += $" • {totalSucceeded} succeeded";
            if (totalFailed > 0) summary += $", {totalFailed} failed";
            if (totalSkipped > 0) summary += $", {totalSkipped} skipped";

            _messageService.AddInfo($"Replace complete in {sw.Elapsed.TotalSeconds:F1}s: {string.Join(", ", summaryParts)}");
            // The PairListCheck notes are prepended only when text replacement ran, since they
            // describe the pair list.
            LastResultSummary = (doText ? PairListCheck.SummaryNote(validPairs) + PairListCheck.LineBreakNote(validPairs) : string.Empty) + summary;
            HasLastLog = true;

            // A zero-match text run for a trial user usually means the PDF stores
            // the text differently from how it looks (smart quotes, hyphens, hidden
            // spacing) — offer help, at most once per day.
            var totalReplacements = (textResult?.TotalReplacements ?? 0) + (imageResult?.TotalReplacements ?? 0);
            // The yyyy-MM-dd format gives a culture-independent key, so comparing it with
            // LastNoMatchesPopupDate limits the alert to one per calendar day.
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            // All five conditions must hold: no replacements, no failures, text ran, a watermarked
            // license, and no alert yet today. An image-only run never shows it.
            if (totalReplacements == 0 && totalFailed == 0 && doText && _licenseGuard.RequiresWatermark
                && LastNoMatchesPopupDate != today)
            {
                LastNoMatchesPopupDate = today;
                // Posted to the main thread and not awaited, so logging and the finally block go
                // ahead without waiting for the alert to close.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    var page = Application.Current?.MainPage;
                    if (page is not null)
                        await page.DisplayAlert("No matches found — we can help!",
                            "We noticed your search didn't find the text you were looking for. " +
                            "PDFs often store text differently from how it looks on the page " +
                            "(smart quotes, hyphens, hidden spacing) — and that's usually easy to sort out.\n\n" +
                            "Tap the Support button in the upper-right corner and tell us what you " +
                            "searched for — we'll help you get it matching.",
                            "Got it");
                });
            }

            // Combined log
            try
            {
                // A stage that did not run passes null for its pairs or queue.
                var logPath = _logService.LogFindReplaceCombined(
                    doText ? validPairs : null,
                    doImages ? imageQueue : null,
                    files, OutputMode, OutputSuffix, OutputFolder,
                    PreserveSubfolders, _licenseGuard.RequiresWatermark,
                    textResult, imageResult, sw.Elapsed);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { /* Logging failure should not crash main workflow */ }
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled; other exceptions propagate once the finally block has
            // cleared IsProcessing and the bar.
            _messageService.AddWarning("Replacement cancelled");
            LastResultSummary = "Replacement cancelled";
        }
        finally
        {
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
            // Runs for every run that got past the early returns, including cancelled ones, using
            // zero text replacements when textResult is null.
            _licenseGuard.TrackTrialUsage("FindReplace", files.Count,
                TrialTelemetryFormatter.BuildFindReplaceDetail(validPairs, textResult?.TotalReplacements ?? 0, imageQueue.Count, imageResult?.TotalReplacements));
        }
    }

    [RelayCommand]
    private async Task BrowseReplacementImageAsync()
    {
        // A selection is required because the picked file is attached only to SelectedImage.
        if (SelectedImage is null)
        {
            _messageService.AddWarning("Please select an image from the grid first.");
            return;
        }

        try
        {
            // Restrict the system file picker to image types so users can't accidentally
            // pick a non-image file and try to embed it as a replacement.
            var pickerType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".png", ".jpg", ".jpeg", ".bmp" } },
                { DevicePlatform.MacCatalyst, new[] { "public.image" } },
                { DevicePlatform.macOS, new[] { "public.image" } },
                { DevicePlatform.iOS, new[] { "public.image" } },
                { DevicePlatform.Android, new[] { "image/png", "image/jpeg", "image/bmp" } },
            });

            var result = await FilePicker.PickAsync(new PickOptions
            {
                FileTypes = pickerType,
                PickerTitle = "Select Replacement Image"
            });

            if (result != null)
            {
                DialogMemory.SetDirectory("FindReplaceBrowseImage", result.FullPath);
                // Setting the path also raises OnSelectedImagePropertyChanged, which refreshes the
                // queue too.
                SelectedImage.ReplacementImagePath = result.FullPath;
                _messageService.AddInfo($"Replacement image set: {Path.GetFileName(result.FullPath)}");
                RefreshReplaceQueueStats();
            }
        }
        catch (Exception ex)
        {
            _messageService.AddError($"Failed to select image: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ClearReplacementImage()
    {
        if (SelectedImage != null)
        {
            // Clears only the selected image's replacement; ClearReplacementFor handles any other
            // entry.
            SelectedImage.ReplacementImagePath = null;
            RefreshReplaceQueueStats();
        }
    }

    /// <summary>Removes one entry's own replacement, whichever image is selected.</summary>
    [RelayCommand]
    private void ClearReplacementFor(ImageFindItem? item)
    {
        // Refreshes the queue explicitly because item need not be the selected image, and only the
        // selected image's changes are listened to.
        if (item is null) return;
        item.ReplacementImagePath = null;
        RefreshReplaceQueueStats();
    }

    /// <summary>Rotates the entry's own preview 180° and back; the replacement
    /// file itself is never touched.</summary>
    [RelayCommand]
    private void TogglePreviewRotation(ImageFindItem? item)
    {
        if (item is null) return;
        // Any value other than 0 resets to 0, so the toggle always settles on 0 or 180.
        item.PreviewRotation = item.PreviewRotation == 0 ? 180 : 0;
    }

    public void SetReplacementImageFromDrop(string filePath)
    {
        if (SelectedImage is null)
        {
            _messageService.AddWarning("Please select an image from the grid first.");
            return;
        }

        // Lower-casing makes the check case-insensitive: Logo.PNG gives .png and passes, while a
        // file without an extension gives an empty string and is rejected.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif"))
        {
            _messageService.AddWarning($"Unsupported image format: {ext}");
            return;
        }

        SelectedImage.ReplacementImagePath = filePath;
        _messageService.AddInfo($"Replacement image set: {Path.GetFileName(filePath)}");
        RefreshReplaceQueueStats();
    }

    [RelayCommand]
    private async Task BrowseOutputFolderAsync()
    {
        try
        {
            // The start folder comes from the last successful pick under this key, if any.
            var startPath = DialogMemory.GetDirectory("FindReplaceOutputFolder");
            var folderPath = await _folderPicker.PickFolderAsync("Select Output Folder", startPath);
            if (!string.IsNullOrEmpty(folderPath))
            {
                DialogMemory.SetDirectory("FindReplaceOutputFolder", folderPath);
                // OutputFolder is set before OutputMode so that OnOutputModeChanged sees a folder
                // and does not open the picker again.
                OutputFolder = folderPath;
                OutputMode = OutputMode.SaveToFolder;
                _messageService.AddInfo($"Output folder set: {folderPath}");
            }
        }
        catch (Exception ex)
        {
            _messageService.AddError($"Failed to select folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the chosen output folder in the system file manager; does nothing when
    /// no folder is set or it no longer exists.
    /// </summary>
    [RelayCommand]
    private void OpenOutputFolder()
    {
        // Starts the open command with the folder as a separate argument and without the shell, so
        // spaces in the path need no quoting.
        if (string.IsNullOrEmpty(OutputFolder) || !Directory.Exists(OutputFolder))
            return;
        Process.Start(new ProcessStartInfo { FileName = "open", ArgumentList = { OutputFolder }, UseShellExecute = false });
    }

    [RelayCommand(CanExecute = nameof(CanExtractImages))]
    private async Task ExtractAllImagesAsync()
    {
        // Extraction works from the selected PDFs rather than the scanned Images list, even though
        // HasImages is what enables the command.
        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        var start = DialogMemory.GetDirectory("FindReplaceExtractImages");
        // Opens at the remembered folder when one exists, and otherwise at the picker's default
        // location.
        FolderPickerResult folderResult = string.IsNullOrEmpty(start)
            ? await FolderPicker.Default.PickAsync(CancellationToken.None)
            : await FolderPicker.Default.PickAsync(start, CancellationToken.None);
        // A cancelled or failed pick returns without a message.
        if (!folderResult.IsSuccessful || folderResult.Folder is null)
            return;
        DialogMemory.SetDirectory("FindReplaceExtractImages", folderResult.Folder.Path);

        // Reuses IsScanning, so Extract and Execute stay disabled while extraction runs.
        IsScanning = true;
        BeginProgress("Extracting images...");

        try
        {
            var progress = new Progress<FindReplaceProgress>(p => ApplyProgress(p));
            // CancellationToken.None is passed, so extraction cannot be cancelled from this view
            // model.
            var extracted = await _findReplaceService.ExtractImagesAsync(files, folderResult.Folder.Path, progress, CancellationToken.None);
            _messageService.AddInfo($"Extracted {extracted} image(s) to {folderResult.Folder.Path}");
            LastResultSummary = $"{extracted} images extracted";
        }
        catch (Exception ex)
        {
            _messageService.AddError($"Extraction failed: {ex.Message}");
        }
        finally
        {
            IsScanning = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    /// <summary>
    /// Also false during processing, so extraction cannot start while a replacement run is writing
    /// files.
    /// </summary>
    private bool CanExtractImages() => !IsScanning && !IsProcessing && HasImages;

    // IncludeCancelCommand: previewing scans every selected file, so a large
    // selection can take a while just to count matches.
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanPreviewMatches))]
    private async Task PreviewMatchesAsync(CancellationToken ct)
    {
        // A blocked license returns silently here and, unlike ExecuteAllAsync, records no trial
        // usage.
        if (!_licenseGuard.CanProcess()) return;

        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // GetValidPairs follows the active tab, so on the merge tab the preview counts matches for
        // the merge pairs' tokens.
        var validPairs = GetValidPairs();
        if (validPairs.Count == 0)
        {
            _messageService.AddWarning("No valid find/replace pairs. Add at least one pair with search text.");
            return;
        }

        IsPreviewing = true;
        BeginProgress(IncludeOutlinedText
            ? "Scanning files (Force OCR is on — a large file can take several minutes)..."
            : "Scanning files...");

        try
        {
            var progress = new Progress<FindReplaceProgress>(p => ApplyProgress(p));

            var preview = await _findReplaceService.PreviewAsync(files, validPairs, progress, ct, includeOutlined: IncludeOutlinedText);

            _messageService.AddInfo($"Preview complete: {preview.TotalMatches} total matches across {preview.FileResults.Count} files");

            // Example: a file with 5 matches from two pairs logs its name with 5 matches ("old"=3,
            // "foo"=2); pairs and files with zero matches are left out.
            foreach (var fp in preview.FileResults.Where(f => f.TotalMatches > 0))
            {
                var pairDetails = string.Join(", ",
                    fp.PairMatches.Where(p => p.MatchCount > 0).Select(p => $"\"{p.FindText}\"={p.MatchCount}"));
                _messageService.AddInfo($"  {fp.FileName}: {fp.TotalMatches} matches ({pairDetails})");
            }

            LastResultSummary = PairListCheck.SummaryNote(validPairs) + PairListCheck.LineBreakNote(validPairs)
                + $"Preview: {preview.TotalMatches} matches in {preview.FileResults.Count(f => f.TotalMatches > 0)} files";
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Preview cancelled");
            LastResultSummary = "Preview cancelled";
        }
        finally
        {
            // Only cancellation is caught, so other exceptions propagate after this block resets
            // the state.
            IsPreviewing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    // The active tab's pairs that have search text; blank rows are skipped.
    private List<FindReplacePair> GetValidPairs()
        => [.. ActivePairs.Where(p => !string.IsNullOrEmpty(p.FindText))];

    // ── Import / Export / Paste ─────────────────────────────────────
    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        // xlsx import support — TabularDataReader reads both csv and xlsx files.
        var result = await FilePicker.PickAsync(new PickOptions
        {
            FileTypes = TabularDataReader.CsvOrXlsxFileType,
            PickerTitle = "Import Find/Replace Pairs"
        });
        // A cancelled picker returns null and leaves the current pairs untouched.
        if (result is null) return;

        try
        {
            DialogMemory.SetDirectory("FindReplaceImportCsv", result.FullPath);
            List<string[]> rows;
            // The file is read through the picker's stream, with the file name passed alongside
            // it.
            await using (var stream = await result.OpenReadAsync())
                rows = await TabularDataReader.ReadRowsAsync(stream, result.FileName);

            // A header plus at least one row is needed. Unlike the merge loader, comment and blank
            // rows are not skipped here, so row 0 is always the header.
            if (rows.Count < 2)
            {
                _messageService.AddWarning("File is empty or has no data rows.");
                return;
            }

            var header = rows[0];
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Header lookup ignores case and surrounding spaces; if a name appears twice, the
            // later column wins.
            for (int i = 0; i < header.Length; i++)
                colMap[header[i].Trim()] = i;

            if (!colMap.ContainsKey("FindText") && !colMap.ContainsKey("Find"))
            {
                _messageService.AddWarning("File must have a \"FindText\" or \"Find\" column header.");
                return;
            }

            // Suppress the generic Clear() auto-add so the first imported row
            // becomes the user's first visible pair instead of a stray blank row.
            foreach (var p in Pairs)
                p.PropertyChanged -= OnPairPropertyChanged;
            // Pairs are detached before the flag goes up and Clear() runs; if anything later
            // throws, the catch lowers the flag and refills a blank row.
            _suppressAutoAdd = true;
            Pairs.Clear();
            int imported = 0;

            // Row 0 is the header, so data starts at index 1. Rows that are entirely blank are
            // skipped.
            for (int r = 1; r < rows.Count; r++)
            {
                var cols = rows[r];
                if (cols.Length == 0 || cols.All(c => string.IsNullOrWhiteSpace(c))) continue;

                var pair = new FindReplacePair
                {
                    Id = _nextId++,
                    IsCaseSensitive = DefaultCaseSensitive,
                    IsWholeWord = DefaultWholeWord,
                    TextFitting = DefaultTextFitting,
                    FindText = GetCsvCell(cols, colMap, "FindText", "Find"),
                };
                // Rows without find text are skipped. The cell keeps its spaces, so a cell holding
                // only spaces is still imported.
                if (string.IsNullOrEmpty(pair.FindText)) continue;

                pair.ReplaceText = GetCsvCell(cols, colMap, "ReplaceText", "Replace");
                // Each optional boolean is applied only when its cell parses as true or false in
                // any letter case. A missing column, an empty cell or a value like 1 keeps the
                // default.
                if (TryGetCsvBool(cols, colMap, out bool b, "IsRegex", "Regex")) pair.IsRegex = b;
                if (TryGetCsvBool(cols, colMap, out b, "IsReplaceRegex", "ReplaceRegex")) pair.IsReplaceRegex = b;
                if (TryGetCsvBool(cols, colMap, out b, "IsCaseSensitive", "CaseSensitive")) pair.IsCaseSensitive = b;
                if (TryGetCsvBool(cols, colMap, out b, "IsWholeWord", "WholeWord")) pair.IsWholeWord = b;
                var fittingStr = GetTrimmedCsvCell(cols, colMap, "TextFitting");
                // TextFitting is parsed by enum name ignoring case, so the names ExportPairsAsync
                // writes, such as PreserveWidth, round-trip.
                if (!string.IsNullOrEmpty(fittingStr) && Enum.TryParse<TextFitting>(fittingStr, true, out var fitting)) pair.TextFitting = fitting;
                // Page range and colors are trimmed, unlike find and replace text; an absent
                // column sets an empty string, not null.
                pair.PageRange = GetTrimmedCsvCell(cols, colMap, "PageRange", "Pages");
                pair.HighlightColor = GetTrimmedCsvCell(cols, colMap, "HighlightColor", "Highlight");
                pair.FontColor = GetTrimmedCsvCell(cols, colMap, "FontColor");
                if (TryGetCsvBool(cols, colMap, out b, "IsBold", "Bold")) pair.IsBold = b;
                if (TryGetCsvBool(cols, colMap, out b, "IsUnderline", "Underline")) pair.IsUnderline = b;
                if (TryGetCsvBool(cols, colMap, out b, "IsStrikethrough", "Strikethrough")) pair.IsStrikethrough = b;
                if (TryGetCsvBool(cols, colMap, out b, "IncrementalSave")) pair.IncrementalSave = b;
                if (TryGetCsvBool(cols, colMap, out b, "SkipIfNoMatch")) pair.SkipIfNoMatch = b;
                if (TryGetCsvBool(cols, colMap, out b, "UpdateLinks")) pair.UpdateLinks = b;

                Pairs.Add(pair);
                imported++;
            }

            _suppressAutoAdd = false;
            // The import replaces the whole list, and a file whose rows all lack find text still
            // ends with one blank row.
            EnsureAtLeastOnePair();

            _messageService.AddInfo($"Imported {imported} pair(s) from CSV.");
            // Checks the imported list and reports any findings through the message service.
            PairListCheck.Warn(Pairs, _messageService);
        }
        catch (Exception ex)
        {
            _suppressAutoAdd = false;
            EnsureAtLeastOnePair();
            _messageService.AddError($"Failed to import CSV: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ExportPairsAsync()
    {
        // Only the text tab's pairs that have find text are exported; merge pairs are never
        // written.
        var validPairs = Pairs.Where(p => !string.IsNullOrEmpty(p.FindText)).ToList();
        if (validPairs.Count == 0)
        {
            _messageService.AddWarning("No pairs with search text to export.");
            return;
        }

        using var stream = new MemoryStream();
        // UTF8Encoding(true) writes a byte-order mark, and -1 selects the default buffer size.
        // leaveOpen keeps the MemoryStream usable after the writer is disposed, which flushes it.
        await using (var writer = new StreamWriter(stream, new UTF8Encoding(true), -1, leaveOpen: true))
        {
            // These header names match the first names ImportCsvAsync looks up, so an exported
            // file imports again with the same settings.
            await writer.WriteLineAsync("FindText,ReplaceText,IsRegex,IsReplaceRegex,IsCaseSensitive,IsWholeWord,TextFitting,PageRange,HighlightColor,FontColor,IsBold,IsUnderline,IsStrikethrough,IncrementalSave,SkipIfNoMatch,UpdateLinks");
            foreach (var p in validPairs)
            {
                // string.Join writes booleans as True or False and the enum by name, both of which
                // the import parses back; text fields go through CsvEscape.
                await writer.WriteLineAsync(string.Join(",",
                    CsvEscape(p.FindText),
                    CsvEscape(p.ReplaceText),
                    p.IsRegex,
                    p.IsReplaceRegex,
                    p.IsCaseSensitive,
                    p.IsWholeWord,
                    p.TextFitting,
                    CsvEscape(p.PageRange),
                    CsvEscape(p.HighlightColor),
                    CsvEscape(p.FontColor),
                    p.IsBold,
                    p.IsUnderline,
                    p.IsStrikethrough,
                    p.IncrementalSave,
                    p.SkipIfNoMatch,
                    p.UpdateLinks));
            }
        }
        // Rewound so the saver reads the CSV from its first byte.
        stream.Position = 0;

        try
        {
            // The save dialog offers the suggested name. A cancelled save gives an unsuccessful
            // result, so nothing is reported.
            var result = await FileSaver.Default.SaveAsync("find_replace_pairs.csv", stream);
            if (result.IsSuccessful && !string.IsNullOrEmpty(result.FilePath))
                DialogMemory.SetDirectory("FindReplaceExportCsv", result.FilePath);
            if (result.IsSuccessful)
                _messageService.AddInfo($"Exported {validPairs.Count} pair(s).");
        }
        catch (Exception ex)
        {
            _messageService.AddError($"Failed to export: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task PastePairsAsync()
    {
        // Pasted pairs are appended to Pairs rather than replacing them, so an existing blank row
        // stays alongside them.
        var text = await Clipboard.GetTextAsync();
        if (string.IsNullOrEmpty(text))
        {
            _messageService.AddWarning("Clipboard is empty or does not contain text.");
            return;
        }

        // Splitting on both CR and LF with RemoveEmptyEntries handles Windows and Unix line
        // endings alike and drops the empty pieces between a CR and its LF.
        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
        {
            _messageService.AddWarning("No data found on clipboard.");
            return;
        }

        int pasted = 0;
        foreach (var line in lines)
        {
            // A tab anywhere in the line selects tab splitting, so cells copied from a spreadsheet
            // keep their commas; otherwise ParseCsvLine respects quoted commas. Example: old, a
            // tab, then new gives find old and replace new, with both values trimmed.
            var cols = line.Contains('\t') ? line.Split('\t') : ParseCsvLine(line);

            // Lines with an empty first cell are skipped; columns after the second are ignored.
            if (cols.Length == 0 || string.IsNullOrWhiteSpace(cols[0])) continue;

            Pairs.Add(new FindReplacePair
            {
                Id = _nextId++,
                FindText = cols[0].Trim(),
                ReplaceText = cols.Length > 1 ? cols[1].Trim() : string.Empty,
                IsCaseSensitive = DefaultCaseSensitive,
                IsWholeWord = DefaultWholeWord,
                TextFitting = DefaultTextFitting
            });
            pasted++;
        }

        if (pasted > 0)
            _messageService.AddInfo($"Pasted {pasted} pair(s) from clipboard.");
        else
            _messageService.AddWarning("No valid pairs found on clipboard. Expected one find/replace per line, separated by tab or comma.");
    }

    // ── Private helpers ─────────────────────────────────────────────
    private static string[] ParseCsvLine(string line)
    {
        // Quoted fields may contain commas and doubled quotes. Example: "x, y",z yields x, y and
        // z; a,,b yields a, an empty field and b.
        var fields = new List<string>();
        int i = 0;
        // The loop also runs when i equals the length, which gives a line ending in a comma its
        // empty last field; an empty line returns a single empty field.
        while (i <= line.Length)
        {
            if (i == line.Length) { fields.Add(string.Empty); break; }
            if (line[i] == '"')
            {
                var sb = new StringBuilder();
                i++; // skip opening quote
                while (i < line.Length)
                {
                    if (line[i] == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            sb.Append('"');
                            i += 2;
                        }
                        else
                        {
                            i++; // skip closing quote
                            break;
                        }
                    }
                    else sb.Append(line[i++]);
                }
                fields.Add(sb.ToString());
                // Steps past the comma after a closing quote so the next field starts on its first
                // character.
                if (i < line.Length && line[i] == ',') i++;
            }
            else
            {
                int end = line.IndexOf(',', i);
                if (end < 0)
                {
                    fields.Add(line[i..]);
                    break;
                }
                fields.Add(line[i..end]);
                i = end + 1;
            }
        }
        return fields.ToArray();
    }

    /// <summary>
    /// Null and empty both become an empty cell. A value containing a comma, a quote or a newline
    /// is wrapped in quotes with inner quotes doubled, so say "hi" becomes "say ""hi""" in the
    /// file.
    /// </summary>
    private static string CsvEscape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    private static string GetTrimmedCsvCell(string[] cols, Dictionary<string, int> colMap, params string[] names)
        => GetCsvCell(cols, colMap, names).Trim();

    /// <summary>
    /// The cell as written, so find and replace text keep their leading and trailing spaces.
    /// </summary>
    private static string GetCsvCell(string[] cols, Dictionary<string, int> colMap, params string[] names)
    {
        // Aliases are tried in order, and the first one present whose index fits the row wins. For
        // example, a file with only a Find column answers the FindText, Find lookup from that
        // column, while a row shorter than the header yields an empty string.
        foreach (var name in names)
            if (colMap.TryGetValue(name, out var idx) && idx < cols.Length)
                return cols[idx];
        return string.Empty;
    }

    private static bool TryGetCsvBool(string[] cols, Dictionary<string, int> colMap, out bool value, params string[] names)
    {
        // value is false whenever this returns false, and callers use it only when the result is
        // true.
        value = false;
        var str = GetTrimmedCsvCell(cols, colMap, names);
        if (string.IsNullOrEmpty(str)) return false;
        return bool.TryParse(str, out value);
    }

    /// <summary>Called externally when SelectedFiles changes to update execute button state.</summary>
    public void NotifyFileCountChanged()
    {
        // Only these two depend on the selection count; the Execute command's enablement does not
        // read it.
        OnPropertyChanged(nameof(ActiveFileCount));
        OnPropertyChanged(nameof(ExecuteButtonText));
    }

    /// <summary>Clears the image list (when files change).</summary>
    public void ClearImages()
    {
        // Empties FilteredImages directly instead of running a filter pass; replacements queued on
        // the removed items disappear with them.
        if (SelectedImage != null)
            SelectedImage.PropertyChanged -= OnSelectedImagePropertyChanged;
        SelectedImage = null;
        Images.Clear();
        FilteredImages.Clear();
        RefreshImageStats();
        RefreshReplaceQueueStats();
    }

    /// <summary>Called after session restore to sync _nextId to the loaded pairs.</summary>
    public void RestoreNextId(int nextId)
    {
        // Only ever raises the counter: with _nextId at 5, a call with 3 keeps 5, so restored and
        // new pairs never share an id.
        if (nextId > _nextId)
            _nextId = nextId;
    }

    /// <summary>Called after session restore to bring the image-filter view + stats in line.</summary>
    public void RefreshAfterRestore()
    {
        // Restored Images changes raise none of these notifications, so the filtered view, stats
        // and queue are rebuilt here in one pass.
        RefreshFilteredImages();
        RefreshImageStats();
        RefreshReplaceQueueStats();
    }

    /// <summary>
    /// If the license doesn't allow overwriting, coerces OutputMode from Overwrite to AddSuffix.
    /// </summary>
    public void EnforceLicenseConstraints()
    {
        // Setting OutputMode here re-enters OnOutputModeChanged with AddSuffix, which only
        // refreshes the button state.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }

    public void NotifyLicenseChanged()
    {
        // Enforced before CanOverwrite is announced, so a view bound to it never sees Overwrite
        // selected while the option is unavailable.
        EnforceLicenseConstraints();
        OnPropertyChanged(nameof(CanOverwrite));
    }

    /// <summary>
    /// The tab flags are computed, so all three are announced; validity is then recomputed against
    /// the newly active pair list.
    /// </summary>
    partial void OnActiveTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsTextTabActive));
        OnPropertyChanged(nameof(IsImageTabActive));
        OnPropertyChanged(nameof(IsMergeTabActive));
        RefreshHasValidPairs();
    }

    /// <summary>
    /// Keeps the picker's string in step when DefaultTextFitting is set directly rather than
    /// through the string property.
    /// </summary>
    partial void OnDefaultTextFittingChanged(TextFitting value) => OnPropertyChanged(nameof(DefaultTextFittingString));

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Overwrite without an overwrite license is reverted instead of refused, and the return
        // skips the refresh for now; the dispatched revert re-enters this method with AddSuffix,
        // which then refreshes the buttons.
        if (value == OutputMode.Overwrite && !_licenseGuard.CanOverwrite)
        {
            // Captured before dispatching, so before LicenseGuard is initialized the mode is
            // reverted without showing the dialog.
            var showDialog = _licenseGuard.IsInitialized;
            Application.Current?.Dispatcher.Dispatch(async () =>
            {
                OutputMode = OutputMode.AddSuffix;
                if (showDialog)
                    await Application.Current!.MainPage!.DisplayAlert("Licensed Feature",
                        "Overwrite originals is a paid feature.\n\nPlease activate your license to use this option, or use \"Add suffix\" or \"Save to folder\" instead.", "OK");
            });
            return;
        }

        // Saving to a folder without one set opens the folder picker; with no folder
        // chosen yet, the mode falls back to adding a suffix.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            // Execute starts the async picker and returns at its first await. If no folder is set
            // by then, the mode drops to AddSuffix; once a folder is picked,
            // BrowseOutputFolderAsync sets SaveToFolder again.
            BrowseOutputFolderCommand.Execute(null);
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }

        // Enablement is a live state now; flipping the mode must refresh it.
        RefreshExecuteState();
    }

    /// <summary>
    /// A newly chosen folder can satisfy the folder check in CanExecuteAll and CanPreviewMatches.
    /// </summary>
    partial void OnOutputFolderChanged(string value) =>
        // A newly set folder can re-arm a disarmed Execute button.
        RefreshExecuteState();

    partial void OnMergeNameColumnChanged(string value) => RefreshExecuteState();
    partial void OnMergeFileNamePatternChanged(string value) => RefreshExecuteState();

    /// <summary>
    /// Moves the replacement-path subscription to the new selection, so at most one image item is
    /// listened to at a time.
    /// </summary>
    partial void OnSelectedImageChanged(ImageFindItem? oldValue, ImageFindItem? newValue)
    {
        if (oldValue != null)
            oldValue.PropertyChanged -= OnSelectedImagePropertyChanged;
        if (newValue != null)
            newValue.PropertyChanged += OnSelectedImagePropertyChanged;
        OnPropertyChanged(nameof(SelectedImageFileCount));
        OnPropertyChanged(nameof(SelectedImageOccurrences));
    }

    /// <summary>
    /// The returned task is discarded. Sort and filter changes run through RunImageListWorkAsync,
    /// so overlapping changes share one busy indicator.
    /// </summary>
    partial void OnImageSortModeChanged(string value) => RunImageListWorkAsync("Sorting images...", RefreshFilteredImages);
    partial void OnImageFilterModeChanged(string value) => RunImageListWorkAsync("Filtering images...", RefreshFilteredImages);
    /// <summary>
    /// Unlike sort and type filter, page-filter edits are debounced, since they arrive on every
    /// keystroke.
    /// </summary>
    partial void OnImagePageFilterChanged(string value) => RefreshFilteredImagesDebouncedAsync();

    /// <summary>
    /// Scanning also gates extraction and Execute and feeds the spinner, so all of them are
    /// re-queried.
    /// </summary>
    partial void OnIsScanningChanged(bool value)
    {
        ScanImagesCommand.NotifyCanExecuteChanged();
        ExtractAllImagesCommand.NotifyCanExecuteChanged();
        RefreshExecuteState(); // CanExecuteAll gates on IsScanning
        OnPropertyChanged(nameof(IsProgressIndeterminate));
    }

    /// <summary>
    /// IsProcessing feeds CanExecuteAll, CanPreviewMatches, CanBulkEdit and the spinner, so each
    /// change re-queries all of them.
    /// </summary>
    partial void OnIsProcessingChanged(bool value)
    {
        RefreshExecuteState();
        NotifyBulkCommandsChanged();
        OnPropertyChanged(nameof(IsProgressIndeterminate));
    }

    /// <summary>
    /// Same set of dependants as IsProcessing, since every gate checks both flags.
    /// </summary>
    partial void OnIsPreviewingChanged(bool value)
    {
        RefreshExecuteState();
        NotifyBulkCommandsChanged();
        OnPropertyChanged(nameof(IsProgressIndeterminate));
    }

    /// <summary>
    /// Only fires when the value flips; RefreshHasValidPairs refreshes on its own for updates that
    /// leave it unchanged.
    /// </summary>
    partial void OnHasValidPairsChanged(bool value)
    {
        RefreshExecuteState();
    }
}
