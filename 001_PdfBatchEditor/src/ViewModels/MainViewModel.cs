/*
 * Acts as the shell view model for the PDF batch editor. The constructor builds the dashboard
 * first, then every feature view model; each feature view model receives the same delegate that
 * reads the dashboard's currently selected files. It also registers all of them under string view
 * ids, which NavigateTo swaps into CurrentView. It tracks the license badge, the update banner and
 * the support dialog. It snapshots every tile's settings into one AppState written through
 * SettingsService; LoadState restores that snapshot during construction, while two flags stop the
 * change handlers from saving midway.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Services kept for use after construction; the many other services passed to the constructor
    /// are handed straight to the feature view models and not stored here.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly ILicenseClientService _licenseService;
    private readonly LicenseGuard _licenseGuard;
    private readonly BackupService _backupService;
    private readonly UpdateCheckService _updateCheck;

    /// <summary>
    /// Starts as "dashboard" but LoadState overwrites it with the last saved view before the
    /// constructor navigates. Its value is also the key looked up in _viewCache and is written back
    /// as LastActiveView on every save.
    /// </summary>
    [ObservableProperty] private string _activeViewId = "dashboard";
    [ObservableProperty] private bool _sidebarCollapsed;
    /// <summary>
    /// Holds whichever view model is on screen: one of the cached feature view models, or a
    /// StubViewModel created on demand for an id that has no real view model.
    /// </summary>
    [ObservableProperty] private ObservableObject? _currentView;
    /// <summary>
    /// True only for LicenseStatus.Licensed; trial, expired and not-yet-initialized states all
    /// leave it false, which is what CheckShowGettingStarted keys on.
    /// </summary>
    [ObservableProperty] private bool _isLicensed;
    /// <summary>
    /// Shown until the license service reports it is initialized; RefreshLicenseStatus replaces it
    /// with the status text.
    /// </summary>
    [ObservableProperty] private string _licenseBadgeText = "Checking...";
    [ObservableProperty] private string _licenseBadgeDetail = string.Empty;
    [ObservableProperty] private string _lockIcon = "🔒";
    /// <summary>
    /// Visibility of the getting-started panel, decided by CheckShowGettingStarted and cleared by
    /// DismissGettingStarted.
    /// </summary>
    [ObservableProperty] private bool _showGettingStarted;
    /// <summary>
    /// Bound to the "don't show again" choice; SaveState ORs it with the already saved flag, so
    /// once persisted as dismissed it stays dismissed.
    /// </summary>
    [ObservableProperty] private bool _gettingStartedDontShowAgain;

    // Update banner state. Auto-check happens silently; the banner only
    // appears when there IS an update.
    [ObservableProperty] private bool _updateBannerVisible;
    /// <summary>
    /// Text such as "PDF Batch Editor 3.1.0 is available." built in ShowUpdateBannerAsync.
    /// </summary>
    [ObservableProperty] private string _updateBannerMessage = string.Empty;
    /// <summary>
    /// Not observable because nothing binds to it; ShowUpdateBannerAsync writes it and
    /// DownloadUpdate reads it, and an empty value makes the download command do nothing.
    /// </summary>
    private string _updateDownloadUrl = string.Empty;

    // Support dialog state — mirrors LicensingPanel.OpenSupport in WPF.
    [ObservableProperty] private bool _showSupport;
    /// <summary>
    /// Pre-filled from the license email hint in OpenSupportAsync; it is not cleared between dialog
    /// openings, unlike subject and message.
    /// </summary>
    [ObservableProperty] private string _supportEmail = string.Empty;
    [ObservableProperty] private string _supportSubject = string.Empty;
    [ObservableProperty] private string _supportMessage = string.Empty;
    /// <summary>
    /// Validation or send result text; set together with SupportStatusColor so the two stay
    /// consistent.
    /// </summary>
    [ObservableProperty] private string _supportStatus = string.Empty;
    /// <summary>
    /// Transparent until a validation failure or send result assigns an error or success color.
    /// </summary>
    [ObservableProperty] private Microsoft.Maui.Graphics.Color _supportStatusColor = Microsoft.Maui.Graphics.Colors.Transparent;
    /// <summary>
    /// True only while SendSupportAsync awaits the ticket call; reset in its finally block whatever
    /// the outcome.
    /// </summary>
    [ObservableProperty] private bool _supportSending;

    // When set to true (during state loading), property changes don't
    // trigger a save — avoids O(n²) disk writes.
    private bool _isLoadingState;
    /// <summary>
    /// Set while Find &amp; Replace is scanning or processing, or between BeginBulkUpdate and
    /// EndBulkUpdate; while true, image collection and image item changes skip saving, and clearing
    /// it is always followed by a single SaveState.
    /// </summary>
    private bool _isBulkUpdating;

    /// <summary>
    /// Names of FindReplaceViewModel properties whose change triggers an immediate save. Other Find
    /// &amp; Replace values (pairs, vector graphics options and so on) are still written, but only
    /// when some other change causes a save.
    /// </summary>
    private static readonly HashSet<string> _persistedProperties = new()
    {
        "OutputMode", "OutputSuffix", "OutputFolder", "PreserveSubfolders",
        "DefaultTextFitting", "DefaultCaseSensitive", "DefaultWholeWord"
    };

    /// <summary>
    /// All feature view models are created once in the constructor and never replaced, so handlers
    /// and cache entries wired to these instances stay valid for the life of the shell.
    /// </summary>
    public DashboardViewModel Dashboard { get; }
    public FindReplaceViewModel FindReplace { get; }
    public RedactViewModel Redact { get; }
    public OptimizeViewModel Optimize { get; }
    public PdfAViewModel PdfA { get; }
    public MakeSearchableViewModel MakeSearchable { get; }
    public SignViewModel Sign { get; }
    public SecurityViewModel Security { get; }
    public MergeViewModel Merge { get; }
    public ImpositionViewModel Imposition { get; }
    public SplitViewModel Split { get; }
    public FormFillViewModel FormFill { get; }
    public RenameViewModel Rename { get; }
    public BatesViewModel Bates { get; }
    public WatermarkViewModel Watermark { get; }
    public QrCodeViewModel QrCodes { get; }
    public MetadataViewModel Metadata { get; }
    public PipelineViewModel Pipeline { get; }
    public LogCenterViewModel LogCenter { get; }
    public SettingsViewModel Settings { get; }
    public ActivationViewModel Activation { get; }

    /// <summary>
    /// Computed, so it does not notify on its own; OnFilesChanged raises the change. With files
    /// loaded it joins four dashboard figures with middle dots, for example "12 files · 2
    /// subfolders · 340 pages · " followed by the size text; with none it reads "No files loaded".
    /// </summary>
    public string StatusText => Dashboard.AllFiles.Count > 0
        ? $"{Dashboard.SelectedFileCount} files · {Dashboard.SubfolderCount} subfolders · {Dashboard.SelectedPageCount} pages · {Dashboard.TotalSizeDisplay}"
        : "No files loaded";

    /// <summary>
    /// A fresh collection seeded from NavItem.All; NavigateTo still looks up labels in NavItem.All
    /// itself, not in this collection.
    /// </summary>
    public ObservableCollection<NavItem> NavItems { get; } = new(NavItem.All);

    /// <summary>
    /// Short version number displayed in the sidebar footer, e.g. "1.0.0". Derived from the
    /// assembly's <see cref="System.Reflection.AssemblyName.Version"/> at startup.
    /// </summary>
    public string AppVersion { get; } =
        typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// v2.5.1: PDF.Editor lib version, displayed near the bottom of the left sidebar.
    /// Reads from the PDF.Editor lib's own assembly — the convert engine, signature machinery,
    /// form filling, OCR pipeline. Bumping the lib's csproj + publishing a fresh
    /// NuGet updates this display automatically.
    /// </summary>
    public string PdfEditorVersion { get; } =
        typeof(Seltevan.PdfEditor.PdfAConverter).Assembly.GetName().Version?.ToString(3) ?? "?";

    /// <summary>
    /// Maps view ids to view models. The constructor fills 21 entries; NavigateTo adds a
    /// StubViewModel for any other id on first use and reuses it afterwards.
    /// </summary>
    private readonly Dictionary<string, ObservableObject> _viewCache = new();

    /// <summary>
    /// Dependency-injected constructor. Order matters: view models are built, cached and wired to
    /// change handlers before LoadState runs, so restored values land on the final instances and
    /// the handlers see _isLoadingState. Only then does it navigate to the restored view, read the
    /// license status and start the background update check.
    /// </summary>
    public MainViewModel(SettingsService settingsService, FileService fileService, IMessageService messageService,
        ILicenseClientService licenseService, LicenseGuard licenseGuard, FindReplaceService findReplaceService,
        RedactService redactService, OptimizeService optimizeService, PdfAService pdfAService,
        SignService signService, SecurityService securityService, MergeService mergeService,
        ImpositionService impositionService, SplitService splitService, FormFillService formFillService,
        RenameService renameService, BatesService batesService, WatermarkService watermarkService,
        MetadataService metadataService, PipelineService pipelineService, MakeSearchableService makeSearchableService,
        BackupService backupService, OperationLogService logService,
        IFolderPickerService folderPicker, UpdateCheckService updateCheck)
    {
        _settingsService = settingsService;
        _licenseService = licenseService;
        _licenseGuard = licenseGuard;
        _backupService = backupService;
        _updateCheck = updateCheck;

        // Built first because getSelected and several later steps read Dashboard. It receives
        // three callbacks: OnFilesChanged for file-list edits, ResetAll for a full reset, and a
        // navigation delegate.
        Dashboard = new DashboardViewModel(fileService, settingsService, OnFilesChanged, ResetAll, viewId => NavigateTo(viewId));
        // Re-evaluated on each call, so every feature view model gets a new list of the files that
        // are selected at the moment it runs, not at construction time.
        Func<List<PdfFileItem>> getSelected = () => Dashboard.AllFiles.Where(f => f.IsSelected).ToList();

        // Each feature view model below receives the shared selection delegate and the shared
        // LicenseGuard, plus its own service and whichever of the message, log, backup and folder
        // picker services its constructor takes.
        FindReplace = new FindReplaceViewModel(getSelected, licenseGuard, findReplaceService,
            messageService, logService, backupService, folderPicker);
        Redact = new RedactViewModel(getSelected, licenseGuard, redactService, messageService, logService, backupService);
        Optimize = new OptimizeViewModel(getSelected, licenseGuard, optimizeService, messageService, logService, backupService);
        PdfA = new PdfAViewModel(getSelected, licenseGuard, pdfAService, messageService, logService, backupService);
        MakeSearchable = new MakeSearchableViewModel(getSelected, licenseGuard, makeSearchableService, messageService, logService, backupService);
        Sign = new SignViewModel(getSelected, licenseGuard, signService, messageService, logService, backupService);
        Security = new SecurityViewModel(getSelected, licenseGuard, securityService, messageService, logService, backupService);
        // Merge, Imposition, Split and Rename are constructed without the backup service.
        Merge = new MergeViewModel(getSelected, licenseGuard, mergeService, messageService, logService);
        Imposition = new ImpositionViewModel(getSelected, licenseGuard, impositionService, messageService, logService);
        Split = new SplitViewModel(getSelected, licenseGuard, splitService, messageService, logService);
        FormFill = new FormFillViewModel(getSelected, licenseGuard, formFillService, messageService, logService, backupService);
        Rename = new RenameViewModel(getSelected, licenseGuard, renameService, messageService, logService, folderPicker);
        Bates = new BatesViewModel(getSelected, licenseGuard, batesService, messageService, logService, backupService);
        Watermark = new WatermarkViewModel(getSelected, licenseGuard, watermarkService, messageService, logService, backupService);
        // v2.5.0: QR Codes feature. Constructed before Metadata so the
        // pipeline can reference this instance for its BakeIn step.
        QrCodes = new QrCodeViewModel(getSelected, licenseGuard, new QrCodeService(messageService), messageService, logService, backupService);
        // Metadata is built after QrCodes and before Pipeline, which takes it as a constructor
        // argument.
        Metadata = new MetadataViewModel(getSelected, licenseGuard, metadataService, messageService, logService, backupService);
        // v2.5.4: pass the other VMs so the Pipeline tile can read their current state.
        Pipeline = new PipelineViewModel(
            getSelected, licenseGuard, pipelineService, messageService, logService,
            FindReplace, Merge, Redact, Optimize, PdfA, Sign, backupService,
            Security, Rename, Bates, Watermark, Metadata, Imposition);
        // QrCodes reaches the pipeline through a property assignment rather than the constructor
        // argument list used for the other tiles.
        Pipeline.QrCodes = QrCodes;
        // The log center only needs the operation log service; NavigateTo refreshes it whenever
        // the "logs" view is opened.
        LogCenter = new LogCenterViewModel(logService);
        Settings = new SettingsViewModel(messageService, settingsService, licenseService, backupService, licenseGuard);
        // Activation gets only the license and message services; its close event is handled on the
        // next line.
        Activation = new ActivationViewModel(licenseService, messageService);
        // When activation closes, the shell returns to the dashboard and re-reads the license so
        // the badge reflects a new activation without waiting for a status-change event.
        Activation.CloseRequested += (_, _) => { NavigateTo("dashboard"); RefreshLicenseStatus(); };

        // Subscribe to license status changes
        _licenseService.LicenseStatusChanged += OnLicenseStatusChanged;
        // Subscribe to the license service's background update detector. When the server
        // announces a newer version, the service fires this event and we
        // surface the existing UpdateBanner in the UI.
        _licenseService.UpdateAvailable += OnLicenseUpdateAvailable;

        // These ids are the contract shared with NavItem ids, the per-view refresh checks in
        // NavigateTo and the persisted LastActiveView. Several differ from the property names:
        // "findrep", "ocr", "forms", "batch" and "logs".
        _viewCache["dashboard"] = Dashboard;
        _viewCache["findrep"] = FindReplace;
        _viewCache["redact"] = Redact;
        _viewCache["optimize"] = Optimize;
        _viewCache["pdfa"] = PdfA;
        _viewCache["ocr"] = MakeSearchable;
        _viewCache["sign"] = Sign;
        _viewCache["security"] = Security;
        _viewCache["merge"] = Merge;
        _viewCache["imposition"] = Imposition;
        _viewCache["split"] = Split;
        _viewCache["forms"] = FormFill;
        _viewCache["rename"] = Rename;
        _viewCache["bates"] = Bates;
        _viewCache["watermark"] = Watermark;
        _viewCache["qrcodes"] = QrCodes;
        _viewCache["metadata"] = Metadata;
        _viewCache["batch"] = Pipeline;
        _viewCache["logs"] = LogCenter;
        _viewCache["settings"] = Settings;
        _viewCache["activation"] = Activation;

        // Persist state whenever options change — with guards for bulk updates
        FindReplace.PropertyChanged += OnFindReplacePropertyChanged;
        // Hooks the image list so each added image item also gets a property handler; see
        // OnImagesCollectionChanged.
        FindReplace.Images.CollectionChanged += OnImagesCollectionChanged;

        // Runs with every handler already attached; the handlers consult _isLoadingState, so
        // restoring does not write the state back once per assignment.
        LoadState();
        // Uses the view id just restored by LoadState, and runs that view's refresh step (for
        // example the merge file list) if it has one.
        NavigateTo(ActiveViewId);
        // If the license service has not finished initializing, this shows the "Checking..."
        // badge; a later LicenseStatusChanged event fills in the real status.
        RefreshLicenseStatus();

        // Fire-and-forget update check — don't block window show.
        _ = CheckForUpdatesAsync();
    }

    /// <summary>
    /// Headless auto-check on app launch. Only shows a banner when an update is actually
    /// available. Silent on no-update / offline — manual checks (Settings → Check for Updates)
    /// wait and give the user feedback on every outcome.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        // The try covers the delay, the check and the banner; any failure in them is dropped.
        try
        {
            // Brief delay so the main window has a chance to render first,
            // and we don't compete with app startup for bandwidth.
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            // After ConfigureAwait(false) the code may continue on a thread-pool thread, which is
            // why the banner is set through ShowUpdateBannerAsync, which marshals to the main
            // thread.
            await _updateCheck.CheckAsync(manual: false).ConfigureAwait(false);
            // AvailableUpdate is read after the check completes; null means no newer version, in
            // which case no banner appears.
            var updateInfo = _updateCheck.AvailableUpdate;
            if (updateInfo is not null)
            {
                // Passes the version and download URL from the update info to the banner routine
                // shared with OnLicenseUpdateAvailable.
                await ShowUpdateBannerAsync(updateInfo.Version, updateInfo.DownloadUrl);
            }
        }
        catch
        {
            // Headless check must never crash startup.
        }
    }

    /// <summary>
    /// Fires when the license service's background update detector finds a newer version
    /// announced by the license server. Surfaces the banner via the same path the
    /// UpdateCheckService uses.
    /// </summary>
    private void OnLicenseUpdateAvailable(object? sender, string newVersion)
    {
        // A null, empty or whitespace version is ignored, so the banner never shows a blank
        // version.
        if (string.IsNullOrWhiteSpace(newVersion)) return;
        // The download link for this path comes from the license service rather than from
        // UpdateCheckService.
        var url = _licenseService.GetUpdateUrl();
        // The returned task is discarded because an event handler cannot await; the banner appears
        // once the main thread runs the update.
        _ = ShowUpdateBannerAsync(newVersion, url);
    }

    /// <summary>
    /// Sets the banner message and makes it visible. Safe to call from background threads
    /// (it bounces to the main thread).
    /// </summary>
    private Task ShowUpdateBannerAsync(string version, string downloadUrl)
    {
        // Stored on the calling thread before the UI update; if both update sources fire, the
        // later call's URL is the one DownloadUpdate opens.
        _updateDownloadUrl = downloadUrl;
        // For version "3.1.0" this yields "PDF Batch Editor 3.1.0 is available."
        var displayMessage = $"PDF Batch Editor {version} is available.";
        // Both observable properties are set inside the main-thread callback so bindings are
        // updated on the UI thread; the returned task completes when that callback has run.
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            UpdateBannerMessage = displayMessage;
            UpdateBannerVisible = true;
        });
    }

    /// <summary>
    /// Exposed by the toolkit as DownloadUpdateCommand; opens the stored URL with the platform
    /// launcher.
    /// </summary>
    [RelayCommand]
    private async Task DownloadUpdate()
    {
        // No URL stored yet means no banner source has fired, so there is nothing to open.
        if (string.IsNullOrWhiteSpace(_updateDownloadUrl)) return;
        try
        {
            // new Uri throws UriFormatException for a string that is not a valid absolute URI;
            // that exception, like a launcher failure, lands in the catch below.
            await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(_updateDownloadUrl));
        }
        catch
        {
            // Browser launch can fail if the OS is locked down — nothing sensible we can show here.
        }
    }

    /// <summary>
    /// Exposed as DismissUpdateCommand; hides the banner after passing the dismissal to the update
    /// check service. The stored download URL is left as it is.
    /// </summary>
    [RelayCommand]
    private void DismissUpdate()
    {
        _updateCheck.DismissCurrent();
        UpdateBannerVisible = false;
    }

    /// <summary>
    /// Exposed as NavigateToCommand with the view id as parameter, and also called directly by the
    /// constructor, the Dashboard callback, Activation's close handler, ShowActivation and
    /// ResetAll.
    /// </summary>
    [RelayCommand]
    private void NavigateTo(string viewId)
    {
        // Assigned before the lookup, so even an id with no real view model becomes the active id
        // and is saved as LastActiveView on the next save.
        ActiveViewId = viewId;
        // Cached ids reuse the same view model instance, so its state survives switching away and
        // back.
        if (_viewCache.TryGetValue(viewId, out var cached))
        {
            CurrentView = cached;
        }
        else
        {
            // Unknown ids take their label and icon from the matching NavItem; without one, the
            // raw id becomes the label and the icon is empty.
            var nav = NavItem.All.FirstOrDefault(n => n.Id == viewId);
            // The stub is cached on the next line, so repeated visits to the same unknown id show
            // one shared instance.
            var stub = new StubViewModel(nav?.Label ?? viewId, nav?.Icon ?? "");
            _viewCache[viewId] = stub;
            CurrentView = stub;
        }

        // Refresh file-dependent views on navigation
        if (viewId == "merge")
            Merge.RefreshFiles();
        // These refresh calls run on every entry into the view, including the initial navigation
        // from the constructor, so each tile reflects the current file selection when shown.
        if (viewId == "imposition")
            Imposition.RefreshCounts();
        if (viewId == "bates")
            Bates.RefreshFiles();
        if (viewId == "batch")
            Pipeline.RefreshDetectedSteps();
        // Executed through the command object rather than a direct method call; the refresh is
        // started, not awaited here.
        if (viewId == "logs")
            LogCenter.RefreshLogsCommand.Execute(null);
        // Auto-load fields when entering Forms view if files are loaded but
        // fields haven't been loaded yet
        if (viewId == "forms" && !FormFill.HasFields && !FormFill.IsLoadingFields && Dashboard.AllFiles.Count > 0)
            FormFill.LoadFieldsCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleSidebar()
    {
        // Only flips the flag; the new value reaches disk with the next SaveState, which writes
        // SidebarCollapsed.
        SidebarCollapsed = !SidebarCollapsed;
    }

    /// <summary>
    /// The license service can raise this from any thread; bound properties must be changed on the
    /// main thread, so off-thread calls are queued there.
    /// </summary>
    private void OnLicenseStatusChanged(object? sender, EventArgs e)
    {
        // Ensure UI updates happen on the main thread
        if (Microsoft.Maui.ApplicationModel.MainThread.IsMainThread)
        {
            OnLicenseStatusChangedCore();
        }
        else
        {
            // BeginInvokeOnMainThread queues the work and returns at once, so the badge updates
            // shortly after the event rather than during it.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => OnLicenseStatusChangedCore());
        }
    }

    private void OnLicenseStatusChangedCore()
    {
        // Must run before CheckShowGettingStarted, which reads the IsLicensed value this call
        // recomputes.
        RefreshLicenseStatus();
        // May show or hide the getting-started panel based on the fresh license state.
        CheckShowGettingStarted();

        // Push the new license state into the feature VMs that enforce
        // license-dependent modes.
        FindReplace.NotifyLicenseChanged();
        // Eight view models are notified here: FindReplace, Redact, Optimize, PdfA,
        // MakeSearchable, Sign, Security and Pipeline; the other tiles receive no call from this
        // method.
        Redact.NotifyLicenseChanged();
        Optimize.NotifyLicenseChanged();
        PdfA.NotifyLicenseChanged();
        MakeSearchable.NotifyLicenseChanged();
        Sign.NotifyLicenseChanged();
        Security.NotifyLicenseChanged();
        Pipeline.NotifyLicenseChanged();
    }

    /// <summary>
    /// Public so other code can force a re-read. It is called by the constructor, by Activation's
    /// close handler and after every license status change.
    /// </summary>
    public void RefreshLicenseStatus()
    {
        // Before initialization the status cannot be trusted, so the badge falls back to locked
        // and "Checking..." and the method stops early.
        if (!_licenseService.IsInitialized)
        {
            IsLicensed = false;
            LockIcon = "🔒";
            LicenseBadgeText = "Checking...";
            LicenseBadgeDetail = string.Empty;
            return;
        }

        var status = _licenseService.GetLicenseStatus();
        // Licensed is the only status that unlocks; trial counts as unlicensed here.
        IsLicensed = status == LicenseStatus.Licensed;

        // Each case sets the lock icon, badge text and detail together so no stale detail from a
        // previous status remains.
        switch (status)
        {
            case LicenseStatus.Licensed:
                LockIcon = "🔓";
                LicenseBadgeText = "Licensed";
                // v2.5.7: fetch the license email hint synchronously; show nothing when empty
                var hint = _licenseService.GetLicenseEmailAsync().Result;
                LicenseBadgeDetail = !string.IsNullOrEmpty(hint) ? " · " + hint : "";
                break;
            // Trial keeps the lock icon; the badge text adds the days left when an expiration date
            // is known.
            case LicenseStatus.Trial:
                LockIcon = "🔒";
                // v2.5.7: fetch trial expiration; compute days remaining dynamically
                var expiry = _licenseService.GetTrialExpirationDateAsync().Result;
                // Without an expiration date the badge reads plain "Trial".
                if (expiry.HasValue)
                {
                    // Only the date parts are subtracted, so the time of day does not matter:
                    // expiry on the 10th seen on the 7th gives 3 and "Trial (3d)", on the 10th
                    // itself "Trial (0d)", and after expiry a negative count such as "Trial
                    // (-2d)".
                    var daysRemaining = (expiry.Value.Date - DateTime.Today).Days;
                    LicenseBadgeText = $"Trial ({daysRemaining}d)";
                }
                else
                {
                    LicenseBadgeText = "Trial";
                }
                LicenseBadgeDetail = "";
                break;
            // Both expired states lock and clear the detail; they differ only in badge text.
            case LicenseStatus.TrialExpired:
                LockIcon = "🔒";
                LicenseBadgeText = "Trial Expired";
                LicenseBadgeDetail = "";
                break;
            case LicenseStatus.LicenseExpired:
                LockIcon = "🔒";
                LicenseBadgeText = "License Expired";
                LicenseBadgeDetail = "";
                break;
        }
    }

    /// <summary>
    /// Exposed as ShowActivationCommand; it simply routes to the cached "activation" view.
    /// </summary>
    [RelayCommand]
    private void ShowActivation()
    {
        NavigateTo("activation");
    }

    /// <summary>
    /// Exposed as DismissGettingStartedCommand. The panel hides for the session either way; the
    /// dismissal is persisted only when the user ticked "don't show again".
    /// </summary>
    [RelayCommand]
    private void DismissGettingStarted()
    {
        ShowGettingStarted = false;
        if (GettingStartedDontShowAgain)
        {
            SaveState(); // only call save when persisting dismissal, not on every navigation
        }
    }

    [RelayCommand]
    private async Task OpenTutorials()
    {
        // Opens the tutorials page in the system browser; invalid URI and launcher failures are
        // both swallowed.
        try { await Launcher.Default.OpenAsync(new Uri("https://docs.example/tutorials")); }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Public, not a command, so the view calls it directly. It clears the previous result, subject
    /// and message, tries to pre-fill the email, and only then shows the dialog.
    /// </summary>
    public async Task OpenSupportAsync()
    {
        // Reset so a status and sending flag left over from an earlier session do not show when
        // the dialog reopens.
        SupportStatus = string.Empty;
        SupportSending = false;
        SupportSubject = string.Empty;
        SupportMessage = string.Empty;
        // v2.5.7: async fetch with fallback
        try
        {
            // Awaited here, unlike the badge path; if the lookup fails or returns nothing,
            // SupportEmail keeps whatever it already held.
            var hint = await _licenseService.GetLicenseEmailAsync();
            if (!string.IsNullOrEmpty(hint)) SupportEmail = hint;
        }
        catch { }
        // Shown after the email lookup finishes, so a slow lookup delays the dialog instead of
        // changing the email after it is visible.
        ShowSupport = true;
    }

    /// <summary>
    /// Exposed as CancelSupportCommand; it only hides the dialog, and the next OpenSupportAsync
    /// clears the typed subject and message.
    /// </summary>
    [RelayCommand]
    private void CancelSupport() => ShowSupport = false;

    /// <summary>
    /// Exposed as SendSupportCommand (the toolkit drops the Async suffix). Validates three inputs,
    /// then sends through the license service and reports the result in SupportStatus.
    /// </summary>
    [RelayCommand]
    private async Task SendSupportAsync()
    {
        // Null fields become empty and all three are trimmed, so whitespace-only input fails
        // validation and only trimmed text is sent.
        var email = (SupportEmail ?? string.Empty).Trim();
        var subject = (SupportSubject ?? string.Empty).Trim();
        var message = (SupportMessage ?? string.Empty).Trim();
        // Checks run in the order email, subject, message, and only the first missing one is
        // reported; nothing is sent until all three are non-empty.
        if (string.IsNullOrEmpty(email))
        {
            SupportStatus = "Please enter your email address.";
            SupportStatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#e94560");
            return;
        }
        if (string.IsNullOrEmpty(subject))
        {
            SupportStatus = "Please enter a subject.";
            SupportStatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#e94560");
            return;
        }
        if (string.IsNullOrEmpty(message))
        {
            SupportStatus = "Please enter a message.";
            SupportStatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#e94560");
            return;
        }

        // Clears any earlier validation text before the send starts.
        SupportStatus = string.Empty;
        // True for the whole send; the finally block resets it on success, failure and exception
        // alike.
        SupportSending = true;
        try
        {
            // A false result means the service reported failure without throwing; exceptions are
            // handled separately below.
            var ok = await _licenseService.SendSupportTicketAsync(email, subject, message);
            if (ok)
            {
                SupportStatus = "Message sent successfully! We'll get back to you soon.";
                SupportStatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#4ade80");
                // On success subject and message are cleared for a fresh ticket, while the email
                // is kept for the next one.
                SupportSubject = string.Empty;
                SupportMessage = string.Empty;
            }
            else
            {
                // Same error color as validation failures, but with a message pointing to a retry.
                SupportStatus = "Failed to send message. Please try again or email us directly.";
                SupportStatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#e94560");
            }
        }
        catch (Exception ex)
        {
            // Exception text is shown directly in the status line.
            SupportStatus = $"Failed to send message: {ex.Message}";
            SupportStatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#e94560");
        }
        finally
        {
            // Runs on every exit path after the await, so the send state cannot stay stuck on.
            SupportSending = false;
        }
    }

    /// <summary>
    /// Public so it can be re-run after license changes; it reads IsLicensed, so
    /// RefreshLicenseStatus should run first.
    /// </summary>
    public void CheckShowGettingStarted()
    {
        // Before the license service initializes, the panel is left as it is.
        if (!_licenseService.IsInitialized)
            return;
        // A full license always hides the panel regardless of the dismissal setting.
        if (IsLicensed)
        {
            ShowGettingStarted = false;
            return;
        }
        // Reads the saved settings on each call, so a dismissal persisted by SaveState is seen
        // immediately.
        var saved = _settingsService.Load();
        // A persisted dismissal returns without setting ShowGettingStarted to true.
        if (saved.GettingStartedDismissed)
            return;
        ShowGettingStarted = true;
    }

    /// <summary>
    /// Decides when a FindReplace property change should be written to disk: busy transitions
    /// bracket a bulk update, and only names in _persistedProperties save directly.
    /// </summary>
    private void OnFindReplacePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // During LoadState every restored assignment raises this event; skipping it avoids a write
        // per property.
        if (_isLoadingState)
            return;

        // Handle bulk operation state changes
        if (e.PropertyName == nameof(FindReplaceViewModel.IsScanning) || e.PropertyName == nameof(FindReplaceViewModel.IsProcessing))
        {
            // Busy if either a scan or a processing run is active; both feed the same flag.
            var isBusy = FindReplace.IsScanning || FindReplace.IsProcessing;
            // Entering busy only sets the flag once, so a scan that also flips IsProcessing does
            // not start a second bracket.
            if (isBusy && !_isBulkUpdating)
            {
                _isBulkUpdating = true;
            }
            else if (!isBusy && _isBulkUpdating)
            {
                // Leaving busy clears the flag and saves once, capturing all image and setting
                // changes made during the run. For example, a scan that adds twenty images
                // produces one write here instead of twenty.
                _isBulkUpdating = false;
                SaveState();
            }
            // Busy-state changes never fall through to the persisted-property check below.
            return;
        }

        // Only save when properties that affect persistence change
        if (e.PropertyName != null && _persistedProperties.Contains(e.PropertyName))
        {
            // Saves immediately, even while _isBulkUpdating is set, because this path checks only
            // the loading flag.
            SaveState();
        }
    }

    /// <summary>
    /// Keeps each image item's property handler in step with the collection and saves when items
    /// are added or removed.
    /// </summary>
    private void OnImagesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Subscribe to ImageFindItem property changes
        if (e.NewItems != null)
        {
            // New items get a handler so later edits to their replacement path or fit mode can
            // save; this also happens for images added during LoadState, even though no save
            // happens then.
            foreach (ImageFindItem item in e.NewItems)
                item.PropertyChanged += OnImageItemPropertyChanged;
        }
        if (e.OldItems != null)
        {
            // Removed items are unhooked so their later changes no longer trigger saves.
            foreach (ImageFindItem item in e.OldItems)
                item.PropertyChanged -= OnImageItemPropertyChanged;
        }

        // Add and remove both save unless state is being restored or a bulk update is in progress.
        if (!_isLoadingState && !_isBulkUpdating)
            SaveState();
    }

    /// <summary>
    /// Only two item properties matter for persistence; other item changes are ignored.
    /// </summary>
    private void OnImageItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Same suppression rule as the collection handler: nothing is written while loading or
        // during a bulk update.
        if (_isLoadingState || _isBulkUpdating) return;
        // Save when replacement image or fit mode changes
        if (e.PropertyName == nameof(ImageFindItem.ReplacementImagePath) || e.PropertyName == nameof(ImageFindItem.FitMode))
            SaveState();
    }

    /// <summary>
    /// Passed to DashboardViewModel as its files-changed callback. It fans the change out to the
    /// status bar and every feature view model, then clears the image scan results and saves.
    /// </summary>
    private void OnFilesChanged()
    {
        // StatusText is computed, so the binding only updates when this change is raised
        // explicitly.
        OnPropertyChanged(nameof(StatusText));
        // Each tile is told the file count changed so its counts and run availability update;
        // Imposition uses RefreshCounts instead of NotifyFileCountChanged.
        FindReplace.NotifyFileCountChanged();
        Redact.NotifyFileCountChanged();
        Optimize.NotifyFileCountChanged();
        PdfA.NotifyFileCountChanged();
        MakeSearchable.NotifyFileCountChanged();
        Sign.NotifyFileCountChanged();
        Security.NotifyFileCountChanged();
        Merge.NotifyFileCountChanged();
        Imposition.RefreshCounts();
        Split.NotifyFileCountChanged();
        FormFill.NotifyFileCountChanged();
        Rename.NotifyFileCountChanged();
        Bates.NotifyFileCountChanged();
        Watermark.NotifyFileCountChanged();
        QrCodes.NotifyFileCountChanged();
        Metadata.NotifyFileCountChanged();
        Pipeline.NotifyFileCountChanged();

        // Clear the image list synchronously — avoids race with ScanImagesCommand.
        // During state restoration, _isLoadingState is true so we skip this
        // (the saved image scan results will be restored after files finish loading).
        if (!_isLoadingState)
            FindReplace.ClearImages();

        // This saves on every file-list change, so the stored file list matches the dashboard.
        // Changes made while restoring are skipped: a save then would write the state before the
        // deselections and image scan results are restored.
        if (!_isLoadingState)
            SaveState();
    }

    /// <summary>
    /// Passed to DashboardViewModel as its reset callback. It puts every tile back to fixed
    /// defaults, clears result lists and per-tile inputs, returns to the dashboard and saves.
    /// Assignments to FindReplace properties listed in _persistedProperties each save on their own
    /// before the final SaveState, because neither guard flag is set here.
    /// </summary>
    private void ResetAll()
    {
        // FindReplace's own reset runs first, then the image list and the default options below.
        FindReplace.ResetState();
        FindReplace.ClearImages(); // Clear images first — matches WPF behavior
        // Adaptive fitting, case-insensitive and partial-word matching are the defaults new pairs
        // start from.
        FindReplace.DefaultTextFitting = TextFitting.Adaptive;
        FindReplace.DefaultCaseSensitive = false;
        FindReplace.DefaultWholeWord = false;
        FindReplace.OutputMode = OutputMode.AddSuffix;
        // Output defaults follow one pattern across tiles: AddSuffix mode with a tile-specific
        // suffix, for example "_replaced", and an empty output folder.
        FindReplace.OutputSuffix = "_replaced";
        FindReplace.OutputFolder = string.Empty;
        FindReplace.PreserveSubfolders = true;
        FindReplace.LastResultSummary = string.Empty;
        // Called after the defaults are assigned so the license check works on the final values;
        // the same call ends most tile sections below.
        FindReplace.EnforceLicenseConstraints();

        // Redact
        Redact.RedactStyle = RedactStyle.BlackBox;
        // Text used by the replacement-text redaction style; the default style is a black box.
        Redact.ReplacementText = "[REDACTED]";
        Redact.OutputMode = OutputMode.AddSuffix;
        Redact.OutputSuffix = "_redacted";
        Redact.OutputFolder = string.Empty;
        Redact.LastResultSummary = string.Empty;

        // Optimize
        Optimize.SelectedProfile = OptimizeProfile.Balanced;
        Optimize.OutputMode = OutputMode.AddSuffix;
        Optimize.OutputSuffix = "_optimized";
        Optimize.OutputFolder = string.Empty;
        // Previous optimization results are cleared along with the settings.
        Optimize.Results.Clear();
        Optimize.LastResultSummary = string.Empty;

        // PDF/A
        PdfA.Mode = PdfAMode.Validate;
        // Defaults to validating rather than converting, at the PdfA2b level.
        PdfA.Level = PdfALevel.PdfA2b;
        PdfA.OutputMode = OutputMode.AddSuffix;
        PdfA.OutputSuffix = "_pdfa";
        PdfA.OutputFolder = string.Empty;
        PdfA.Results.Clear();
        PdfA.LastResultSummary = string.Empty;

        // Sign
        Sign.CertificatePath = string.Empty;
        // The loaded certificate is dropped together with its path so no certificate from before
        // the reset stays in memory.
        Sign.LoadedCertificate = null;
        Sign.SignatureType = SignatureType.Invisible;
        Sign.Reason = string.Empty;
        Sign.Location = string.Empty;
        Sign.OutputMode = OutputMode.AddSuffix;
        Sign.OutputSuffix = "_signed";
        Sign.OutputFolder = string.Empty;
        Sign.LastResultSummary = string.Empty;

        // Security
        Security.Mode = SecurityMode.Encrypt;
        // All three passwords are cleared, and the permission preset returns to PrintOnly.
        Security.UserPassword = string.Empty;
        Security.OwnerPassword = string.Empty;
        Security.SelectedPreset = SecurityPreset.PrintOnly;
        Security.DecryptPassword = string.Empty;
        Security.OutputMode = OutputMode.AddSuffix;
        Security.OutputSuffix = "_secured";
        Security.OutputFolder = string.Empty;
        Security.LastResultSummary = string.Empty;

        // Merge
        Merge.OutputFileName = "merged.pdf";
        Merge.OutputFolder = string.Empty;
        Merge.AddBookmarks = true;
        // Clears the merge file list; NavigateTo refreshes it from the selection the next time
        // "merge" is opened.
        Merge.Files.Clear();
        Merge.LastResultSummary = string.Empty;

        // Imposition (SIGNATURE tile) — reset to defaults + clear tile-local inputs
        Imposition.Rows = 2;
        // Layout defaults give a 2 by 1 grid on a portrait sheet, starting at sheet index 0.
        Imposition.Columns = 1;
        Imposition.SheetIndex = 0;
        Imposition.Landscape = false;
        Imposition.DrawCutLines = true;
        // Values are in points at 72 per inch: an 18 pt margin is 0.25 in and a 12 pt gutter is
        // about 0.17 in.
        Imposition.MarginPoints = 18f;
        Imposition.GutterPoints = 12f;
        Imposition.IncludeInPipeline = false;
        Imposition.OutputFileName = "imposed.pdf";
        Imposition.OutputFolder = string.Empty;
        Imposition.LastResultSummary = string.Empty;

        // Split
        Split.SplitMode = SplitMode.Ranges;
        // Split defaults to range mode; one page per part applies when the every-N mode is chosen.
        Split.EveryNPages = 1;
        // The naming pattern keeps its placeholders literally; the split view model substitutes
        // them.
        Split.NamingPattern = "{name}_part{n}";
        Split.SplitSaveTo = SplitSaveTo.SameFolder;
        Split.SaveToFolder = string.Empty;
        Split.LastResultSummary = string.Empty;

        // Form Fill
        FormFill.FormMode = FormMode.Single;
        FormFill.FlattenAfterFill = false;
        FormFill.TextAlignment = Seltevan.PdfEditor.PdfFormFieldAlignment.Left;
        FormFill.DataSourcePath = string.Empty;
        FormFill.OutputMode = OutputMode.AddSuffix;
        FormFill.OutputSuffix = "_filled";
        FormFill.OutputFolder = string.Empty;
        FormFill.PreserveSubfolders = true;
        // The loaded field list, template files and data columns are emptied, so NavigateTo will
        // auto-load fields again on the next visit to "forms" if files are loaded.
        FormFill.Fields.Clear();
        FormFill.TemplateFiles.Clear();
        FormFill.CsvColumns.Clear();
        FormFill.CsvRowCount = 0;
        FormFill.ShowRenameOptions = false;
        FormFill.FileNamePattern = string.Empty;
        // "(row number)" is the default file-name column; LoadState only overwrites it when a
        // non-empty column was saved.
        FormFill.FileNameColumn = "(row number)";
        FormFill.MappedFieldCount = 0;
        FormFill.UnmappedFieldCount = 0;
        FormFill.FieldsSourceFileName = string.Empty;
        FormFill.LastResultSummary = string.Empty;
        FormFill.HasLastLog = false;
        // Raised after the counts are zeroed so the summary bindings that depend on them refresh.
        FormFill.NotifyFillStatsChanged();
        FormFill.NotifyMappingStatsChanged();

        // Rename
        Rename.Patterns.Clear();
        // Clearing the patterns would leave an empty list; this re-adds a starting row.
        Rename.EnsureAtLeastOnePattern();
        // Unlike the other tiles, Rename defaults to SaveToFolder mode.
        Rename.OutputMode = OutputMode.SaveToFolder;
        Rename.OutputFolder = string.Empty;
        Rename.PreserveSubfolders = true;
        Rename.LastResultSummary = string.Empty;
        Rename.EnforceLicenseConstraints();

        // Bates Numbering
        Bates.Prefix = string.Empty;
        Bates.Suffix = string.Empty;
        // Numbering starts at 1 with 6 digits, placed bottom right at 10 pt with a 0.5 in margin.
        Bates.StartNumber = 1;
        Bates.Digits = 6;
        Bates.Position = BatesPosition.BottomRight;
        Bates.FontSize = 10;
        Bates.MarginInches = 0.5;
        Bates.ConfidentialityLabel = string.Empty;
        Bates.SkipFirstPage = false;
        // Skipping the first page is off, and so is advancing the counter on skipped pages.
        Bates.CounterAdvancesOnSkippedPages = false;
        Bates.AllowSignedInput = false;
        Bates.IncludeInPipeline = false;
        Bates.OutputMode = OutputMode.AddSuffix;
        Bates.OutputSuffix = "_bates";
        Bates.OutputFolder = string.Empty;
        Bates.PreserveSubfolders = true;
        Bates.Files.Clear();
        Bates.Results.Clear();
        Bates.LastResultSummary = string.Empty;
        Bates.EnforceLicenseConstraints();

        // Watermark
        Watermark.Text = "CONFIDENTIAL";
        Watermark.Placement = WatermarkPlacement.Across;
        Watermark.FontSize = 48;
        // 48 pt text at 0.3 opacity, placed across the page, with no page range, meaning the
        // tile's own default page handling.
        Watermark.Opacity = 0.3;
        Watermark.ColorHex = "#C0C0C0";
        Watermark.PageRange = string.Empty;
        Watermark.IncludeInPipeline = false;
        Watermark.OutputMode = OutputMode.AddSuffix;
        Watermark.OutputSuffix = "_watermarked";
        Watermark.OutputFolder = string.Empty;
        Watermark.PreserveSubfolders = true;
        Watermark.Results.Clear();
        Watermark.LastResultSummary = string.Empty;
        Watermark.EnforceLicenseConstraints();

        // QR Codes (v2.5.0)
        QrCodes.Content = "{FileNameNoExt}";
        QrCodes.BarcodeType = Seltevan.PdfEditor.BarcodeType.QRCode;
        QrCodes.Position = Seltevan.PdfEditor.QrPosition.BottomRight;
        // 72 points is one inch, placed 0.5 in from the bottom-right corner with medium error
        // correction on all pages.
        QrCodes.SizePoints = 72;
        QrCodes.MarginInches = 0.5;
        QrCodes.ErrorCorrection = Seltevan.PdfEditor.QrErrorCorrection.Medium;
        QrCodes.Pages = Seltevan.PdfEditor.QrPageSelection.AllPages;
        QrCodes.PageRange = string.Empty;
        QrCodes.Caption = string.Empty;
        QrCodes.IncludeInPipeline = false;
        QrCodes.OutputMode = OutputMode.AddSuffix;
        QrCodes.OutputSuffix = "_qr";
        QrCodes.OutputFolder = string.Empty;
        QrCodes.PreserveSubfolders = true;
        QrCodes.Results.Clear();
        QrCodes.LastResultSummary = string.Empty;
        QrCodes.EnforceLicenseConstraints();
        // Bates' QR option is reset here, with the QR group, matching where SaveState and
        // LoadState handle it.
        Bates.AddQrCode = false;

        // Metadata
        Metadata.StripAuthor = true;
        // Every strip option defaults to on, so a reset scrubs all metadata categories.
        Metadata.StripTitleSubjectKeywords = true;
        Metadata.StripCreatorProducer = true;
        Metadata.StripDates = true;
        Metadata.StripXmp = true;
        Metadata.IncludeInPipeline = false;
        Metadata.OutputMode = OutputMode.AddSuffix;
        Metadata.OutputSuffix = "_scrubbed";
        Metadata.OutputFolder = string.Empty;
        Metadata.PreserveSubfolders = true;
        // Both the inspection list and the results list are emptied.
        Metadata.Inspections.Clear();
        Metadata.Results.Clear();
        Metadata.LastResultSummary = string.Empty;
        Metadata.EnforceLicenseConstraints();

        // Pipeline
        foreach (var step in Pipeline.Steps)
            step.IsEnabled = true;
        // Every pipeline step is re-enabled by the loop above before the output defaults are
        // applied.
        Pipeline.OutputMode = OutputMode.AddSuffix;
        Pipeline.OutputSuffix = "_pipeline";
        Pipeline.OutputFolder = string.Empty;
        Pipeline.LastResultSummary = string.Empty;

        // Navigation happens before the final save, so LastActiveView is written as "dashboard".
        NavigateTo("dashboard");
        // Writes the full default state once all tiles are reset.
        SaveState();
    }

    /// <summary>
    /// Public bracket for callers that make many changes at once; while open, image collection and
    /// image item changes skip saving.
    /// </summary>
    public void BeginBulkUpdate() => _isBulkUpdating = true;
    public void EndBulkUpdate()
    {
        // Closing the bracket saves once, so changes skipped during the bracket are still written.
        _isBulkUpdating = false;
        SaveState();
    }

    /// <summary>
    /// Builds a complete AppState from the backup service, the shell, the dashboard and every tile,
    /// then writes the whole object each call; nothing is written as an incremental change. Every
    /// save path in this class ends here.
    /// </summary>
    public void SaveState()
    {
        // The getting-started flag ORs the current choice with the value already on disk, which
        // costs a Load on each save. Loaded folder roots are de-duplicated case-insensitively,
        // deselected files are listed by path, and the image scan results are stored with a hash
        // of the current file list.
        var state = new AppState
        {
            BackupOnOverwrite = _backupService.BackupEnabled,
            BackupRootFolder = _backupService.BackupRootFolder,
            GettingStartedDismissed = GettingStartedDontShowAgain || _settingsService.Load().GettingStartedDismissed,
            LastActiveView = ActiveViewId,
            SidebarCollapsed = SidebarCollapsed,
            IncludeSubfolders = Dashboard.IncludeSubfolders,

            // Persist the full loaded file list so reopening the app
            // restores it instead of starting empty.
            LoadedFilePaths = Dashboard.AllFiles.Select(f => f.FullPath).ToList(),
            LoadedFolderPaths = Dashboard.AllFiles
                .Select(f => f.SourceRoot)
                .Where(r => !string.IsNullOrEmpty(r))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            // Persist which files were explicitly deselected so restore doesn't
            // reselect everything (critical when tree filtering uses tri-state checkboxes).
            DeselectedFilePaths = Dashboard.AllFiles
                .Where(f => !f.IsSelected)
                .Select(f => f.FullPath)
                .ToList(),
            DefaultTextFitting = FindReplace.DefaultTextFitting,
            DefaultCaseSensitive = FindReplace.DefaultCaseSensitive,
            DefaultWholeWord = FindReplace.DefaultWholeWord,
            NoMatchesPopupLastShownDate = FindReplace.LastNoMatchesPopupDate,

            // Find & Replace output settings
            FindReplaceOutputMode = FindReplace.OutputMode,
            FindReplaceOutputSuffix = FindReplace.OutputSuffix,
            FindReplaceOutputFolder = FindReplace.OutputFolder,
            FindReplacePreserveSubfolders = FindReplace.PreserveSubfolders,
            ImageScanIncludeVectorGraphics = FindReplace.IncludeVectorGraphics,
            FindReplaceIncludeOutlinedText = FindReplace.IncludeOutlinedText,
            ImageScanLogosOnlyVectorGraphics = FindReplace.LogosOnlyVectorGraphics,

            // Pairs
            TextPairs = FindReplace.Pairs.Select(p => new FindReplacePairDto
            {
                FindText = p.FindText,
                ReplaceText = p.ReplaceText,
                IsRegex = p.IsRegex,
                IsReplaceRegex = p.IsReplaceRegex,
                IsCaseSensitive = p.IsCaseSensitive,
                IsWholeWord = p.IsWholeWord,
                TextFitting = p.TextFitting,
                PageRange = p.PageRange,
                HighlightColor = p.HighlightColor,
                FontColor = p.FontColor,
                IsBold = p.IsBold,
                IsUnderline = p.IsUnderline,
                IsStrikethrough = p.IsStrikethrough,
                IncrementalSave = p.IncrementalSave,
                SkipIfNoMatch = p.SkipIfNoMatch,
                UpdateLinks = p.UpdateLinks
            }).ToList(),

            // Mail Merge metadata (data file re-loaded on restore since it's cheap;
            // merge pairs persist like normal pairs so the merge state survives restart)
            FindReplaceMergeDataPath = FindReplace.MergeDataPath,
            FindReplaceMergeNameColumn = FindReplace.MergeNameColumn,
            FindReplaceMergeFileNamePattern = FindReplace.MergeFileNamePattern,
            FindReplaceMergePairs = FindReplace.MergePairs.Select(p => new FindReplacePairDto
            {
                FindText = p.FindText,
                ReplaceText = p.ReplaceText,
                IsRegex = p.IsRegex,
                IsReplaceRegex = p.IsReplaceRegex,
                IsCaseSensitive = p.IsCaseSensitive,
                IsWholeWord = p.IsWholeWord,
                TextFitting = p.TextFitting,
                PageRange = p.PageRange,
                HighlightColor = p.HighlightColor,
                FontColor = p.FontColor,
                IsBold = p.IsBold,
                IsUnderline = p.IsUnderline,
                IsStrikethrough = p.IsStrikethrough,
                IncrementalSave = p.IncrementalSave,
                SkipIfNoMatch = p.SkipIfNoMatch,
                UpdateLinks = p.UpdateLinks
            }).ToList(),

            RedactStyle = Redact.RedactStyle,
            RedactReplacementText = Redact.ReplacementText,
            RedactOutputMode = Redact.OutputMode,
            RedactOutputSuffix = Redact.OutputSuffix,
            RedactOutputFolder = Redact.OutputFolder,
            RedactPreserveSubfolders = Redact.PreserveSubfolders,
            RedactPatterns = Redact.Patterns.Select(p => new RedactPatternDto
            {
                Label = p.Label,
                Pattern = p.Pattern,
                IsEnabled = p.IsEnabled
            }).ToList(),

            OptimizeProfile = Optimize.SelectedProfile,
            OptimizeImageDpi = Optimize.ImageDpi,
            OptimizeJpegQuality = Optimize.JpegQuality,
            OptimizeCompressStreams = Optimize.CompressStreams,
            OptimizeRemoveMetadata = Optimize.RemoveMetadata,
            OptimizeOutputMode = Optimize.OutputMode,
            OptimizeOutputSuffix = Optimize.OutputSuffix,
            OptimizeOutputFolder = Optimize.OutputFolder,
            OptimizePreserveSubfolders = Optimize.PreserveSubfolders,

            PdfAMode = PdfA.Mode,
            PdfALevel = PdfA.Level,
            PdfAOutputMode = PdfA.OutputMode,
            PdfAOutputSuffix = PdfA.OutputSuffix,
            PdfAOutputFolder = PdfA.OutputFolder,
            PdfAPreserveSubfolders = PdfA.PreserveSubfolders,

            SignCertificatePath = Sign.CertificatePath,
            SignSignatureType = Sign.SignatureType,
            SignReason = Sign.Reason,
            SignLocation = Sign.Location,
            SignOutputMode = Sign.OutputMode,
            SignOutputSuffix = Sign.OutputSuffix,
            SignOutputFolder = Sign.OutputFolder,
            SignPreserveSubfolders = Sign.PreserveSubfolders,

            SecurityMode = Security.Mode,
            SecurityUserPassword = Security.UserPassword,
            SecurityOwnerPassword = Security.OwnerPassword,
            SecurityPreset = Security.SelectedPreset,
            SecurityPermissions = Security.BuildPermissionFlags(),
            SecurityDecryptPassword = Security.DecryptPassword,
            SecurityOutputMode = Security.OutputMode,
            SecurityOutputSuffix = Security.OutputSuffix,
            SecurityOutputFolder = Security.OutputFolder,
            SecurityPreserveSubfolders = Security.PreserveSubfolders,

            MergeAddBookmarks = Merge.AddBookmarks,
            MergeOutputFileName = Merge.OutputFileName,
            MergeOutputFolder = Merge.OutputFolder,

            ImpositionRows = Imposition.Rows,
            ImpositionColumns = Imposition.Columns,
            ImpositionSheetIndex = Imposition.SheetIndex,
            ImpositionLandscape = Imposition.Landscape,
            ImpositionDrawCutLines = Imposition.DrawCutLines,
            ImpositionMarginPoints = Imposition.MarginPoints,
            ImpositionGutterPoints = Imposition.GutterPoints,
            ImpositionIncludeInPipeline = Imposition.IncludeInPipeline,
            ImpositionOutputFileName = Imposition.OutputFileName,
            ImpositionOutputFolder = Imposition.OutputFolder,

            SplitMode = Split.SplitMode,
            SplitEveryNPages = Split.EveryNPages,
            SplitNamingPattern = Split.NamingPattern,
            SplitSaveTo = Split.SplitSaveTo,
            SplitSaveToFolder = Split.SaveToFolder,

            FormFillMode = FormFill.FormMode,
            FormFillFieldNameDisplay = FormFill.FieldNameDisplay,
            FormFillFlatten = FormFill.FlattenAfterFill,
            FormFillSplitDuplicateWidgets = FormFill.SplitDuplicateWidgets,
            FormFillTextAlignment = FormFill.TextAlignment,
            FormFillDataSourcePath = FormFill.DataSourcePath, // persist CSV/Excel/TXT/JSON path
            FormFillFileNameColumn = FormFill.FileNameColumn,
            FormFillFileNamePattern = FormFill.FileNamePattern,
            FormFillShowRenameOptions = FormFill.ShowRenameOptions,
            FormFillOutputMode = FormFill.OutputMode,
            FormFillOutputSuffix = FormFill.OutputSuffix,
            FormFillOutputFolder = FormFill.OutputFolder,
            FormFillPreserveSubfolders = FormFill.PreserveSubfolders,

            // Rename tile
            RenamePatterns = Rename.Patterns.Select(p => new RenamePatternDto
            {
                FindText = p.FindText,
                ReplaceText = p.ReplaceText,
                IsRegex = p.IsRegex,
                IsReplaceRegex = p.IsReplaceRegex,
                IsEnabled = p.IsEnabled
            }).ToList(),
            RenameOutputMode = Rename.OutputMode,
            RenameOutputFolder = Rename.OutputFolder,
            RenamePreserveSubfolders = Rename.PreserveSubfolders,

            // Bates tile
            BatesPrefix = Bates.Prefix,
            BatesSuffix = Bates.Suffix,
            BatesStartNumber = Bates.StartNumber,
            BatesDigits = Bates.Digits,
            BatesPosition = Bates.Position,
            BatesFontSize = Bates.FontSize,
            BatesMarginInches = Bates.MarginInches,
            BatesConfidentialityLabel = Bates.ConfidentialityLabel,
            BatesSkipFirstPage = Bates.SkipFirstPage,
            BatesCounterAdvancesOnSkippedPages = Bates.CounterAdvancesOnSkippedPages,
            BatesAllowSignedInput = Bates.AllowSignedInput,
            BatesIncludeInPipeline = Bates.IncludeInPipeline,
            BatesOutputMode = Bates.OutputMode,
            BatesOutputSuffix = Bates.OutputSuffix,
            BatesOutputFolder = Bates.OutputFolder,
            BatesPreserveSubfolders = Bates.PreserveSubfolders,

            // Watermark tile
            WatermarkText = Watermark.Text,
            WatermarkPlacement = Watermark.Placement,
            WatermarkFontSize = Watermark.FontSize,
            WatermarkOpacity = Watermark.Opacity,
            WatermarkColorHex = Watermark.ColorHex,
            WatermarkPageRange = Watermark.PageRange,
            WatermarkIncludeInPipeline = Watermark.IncludeInPipeline,
            WatermarkOutputMode = Watermark.OutputMode,
            WatermarkOutputSuffix = Watermark.OutputSuffix,
            WatermarkOutputFolder = Watermark.OutputFolder,
            WatermarkPreserveSubfolders = Watermark.PreserveSubfolders,

            // QR Codes tile (v2.5.0)
            QrCodesContent = QrCodes.Content,
            QrCodesBarcodeType = QrCodes.BarcodeType,
            QrCodesPosition = QrCodes.Position,
            QrCodesSizePoints = QrCodes.SizePoints,
            QrCodesMarginInches = QrCodes.MarginInches,
            QrCodesErrorCorrection = QrCodes.ErrorCorrection,
            QrCodesPages = QrCodes.Pages,
            QrCodesPageRange = QrCodes.PageRange,
            QrCodesCaption = QrCodes.Caption,
            QrCodesIncludeInPipeline = QrCodes.IncludeInPipeline,
            QrCodesOutputMode = QrCodes.OutputMode,
            QrCodesOutputSuffix = QrCodes.OutputSuffix,
            QrCodesOutputFolder = QrCodes.OutputFolder,
            QrCodesPreserveSubfolders = QrCodes.PreserveSubfolders,
            BatesAddQrCode = Bates.AddQrCode,

            // Metadata tile
            MetadataMode = Metadata.Mode,
            MetadataSyncXmp = Metadata.SyncXmp,
            MetadataStripAuthor = Metadata.StripAuthor,
            MetadataStripTitleSubjectKeywords = Metadata.StripTitleSubjectKeywords,
            MetadataStripCreatorProducer = Metadata.StripCreatorProducer,
            MetadataStripDates = Metadata.StripDates,
            MetadataStripXmp = Metadata.StripXmp,
            MetadataIncludeInPipeline = Metadata.IncludeInPipeline,
            MetadataOutputMode = Metadata.OutputMode,
            MetadataOutputSuffix = Metadata.OutputSuffix,
            MetadataOutputFolder = Metadata.OutputFolder,
            MetadataPreserveSubfolders = Metadata.PreserveSubfolders,

            // Pipeline tile
            PipelineSteps = Pipeline.GetStepState(),
            PipelineOutputMode = Pipeline.OutputMode,
            PipelineOutputSuffix = Pipeline.OutputSuffix,
            PipelineOutputFolder = Pipeline.OutputFolder,
            PipelinePreserveSubfolders = Pipeline.PreserveSubfolders,

            // Image scan results (persisted so restore doesn't need to re-scan)
            ImageScanFileHash = ComputeFileHash(Dashboard.AllFiles.Select(f => f.FullPath)),
            ImageScanResults = FindReplace.Images.Select(img => new ImageFindItemDto
            {
                Id = img.Id,
                Label = img.Label,
                Width = img.Width,
                Height = img.Height,
                Format = img.Format,
                ColorSpace = img.ColorSpace,
                BitsPerComponent = img.BitsPerComponent,
                SizeKb = img.SizeKb,
                FoundInFiles = img.FoundInFiles.ToList(),
                TotalOccurrences = img.TotalOccurrences,
                AccentColor = img.AccentColor,
                FileImageIndices = img.FileImageIndices,
                Kind = img.Kind,
                GraphicSignature = img.GraphicSignature,
                FileGraphicPages = img.FileGraphicPages,
                FilePages = img.FilePages,
                VectorKind = img.VectorKind,
                ThumbnailBase64 = ImageFindItem.BytesToBase64(img.ThumbnailData),
                ReplacementImagePath = img.ReplacementImagePath,
                FitMode = img.FitMode
            }).ToList(),

            // Last-browse directory per dialog category, so each dialog opens where
            // the user last picked a file of that type rather than the generic home.
            LastDialogDirectories = DialogMemory.GetAll()
        };
        // Persists the snapshot; restore happens only in LoadState at construction.
        _settingsService.Save(state);
    }

    /// <summary>
    /// Restores everything SaveState writes, tile by tile, then reloads files from disk, reapplies
    /// deselections and, if the file list is unchanged, reapplies cached image scan results. It
    /// assumes all view models and handlers already exist.
    /// </summary>
    private void LoadState()
    {
        // While this flag is true, the FindReplace property and image handlers skip saving, and
        // OnFilesChanged skips saving too and keeps the image list. Without it, every restored
        // setting would write the whole state back to disk, one write per assignment. It must be
        // cleared at the very end, or later edits would never be saved.
        _isLoadingState = true;
        // One read of the saved state; all restore steps below use this single snapshot.
        var state = _settingsService.Load();

        // Last-browse directory per dialog category, so Open / Save dialogs reopen
        // in the folder the user last picked a file from.
        DialogMemory.LoadFrom(state.LastDialogDirectories);

        // The backup service is configured first; the Settings view model then shows the enabled
        // flag and the effective root, which is read back from the service after the root is set.
        _backupService.BackupEnabled = state.BackupOnOverwrite;
        _backupService.BackupRootFolder = state.BackupRootFolder;
        Settings.BackupEnabled = state.BackupOnOverwrite;
        Settings.BackupFolder = _backupService.GetEffectiveBackupRoot();

        // Restored before the constructor's NavigateTo call, which uses it to choose the opening
        // view.
        ActiveViewId = state.LastActiveView;
        SidebarCollapsed = state.SidebarCollapsed;
        // Restored before the file list is reloaded further down.
        Dashboard.IncludeSubfolders = state.IncludeSubfolders;

        FindReplace.DefaultTextFitting = state.DefaultTextFitting;
        FindReplace.DefaultCaseSensitive = state.DefaultCaseSensitive;
        FindReplace.DefaultWholeWord = state.DefaultWholeWord;
        FindReplace.LastNoMatchesPopupDate = state.NoMatchesPopupLastShownDate;
        // Tiles restore output folder and suffix before output mode, the same order used
        // throughout this method.
        FindReplace.OutputFolder = state.FindReplaceOutputFolder;
        FindReplace.OutputSuffix = state.FindReplaceOutputSuffix;
        FindReplace.OutputMode = state.FindReplaceOutputMode;
        FindReplace.PreserveSubfolders = state.FindReplacePreserveSubfolders;
        FindReplace.IncludeVectorGraphics = state.ImageScanIncludeVectorGraphics;
        FindReplace.IncludeOutlinedText = state.FindReplaceIncludeOutlinedText;
        FindReplace.LogosOnlyVectorGraphics = state.ImageScanLogosOnlyVectorGraphics;

        // One counter serves both pair lists, so ids are unique across them: three saved text
        // pairs get ids 1 to 3 and the first merge pair gets 4.
        int nextId = 1;
        // Pairs are appended to whatever the Pairs collection already holds; a default pair is
        // added later only if none were restored.
        foreach (var dto in state.TextPairs)
        {
            // Every saved DTO field is copied back; the id is the only value assigned here rather
            // than read from the file.
            FindReplace.Pairs.Add(new FindReplacePair
            {
                Id = nextId++,
                FindText = dto.FindText,
                ReplaceText = dto.ReplaceText,
                IsRegex = dto.IsRegex,
                IsReplaceRegex = dto.IsReplaceRegex,
                IsCaseSensitive = dto.IsCaseSensitive,
                IsWholeWord = dto.IsWholeWord,
                TextFitting = dto.TextFitting,
                PageRange = dto.PageRange,
                HighlightColor = dto.HighlightColor,
                FontColor = dto.FontColor,
                IsBold = dto.IsBold,
                IsUnderline = dto.IsUnderline,
                IsStrikethrough = dto.IsStrikethrough,
                IncrementalSave = dto.IncrementalSave,
                SkipIfNoMatch = dto.SkipIfNoMatch,
                UpdateLinks = dto.UpdateLinks
            });
        }
        // Merge pairs continue numbering from where the text pairs stopped.
        foreach (var dto in state.FindReplaceMergePairs)
        {
            FindReplace.MergePairs.Add(new FindReplacePair
            {
                Id = nextId++,
                FindText = dto.FindText,
                ReplaceText = dto.ReplaceText,
                IsRegex = dto.IsRegex,
                IsReplaceRegex = dto.IsReplaceRegex,
                IsCaseSensitive = dto.IsCaseSensitive,
                IsWholeWord = dto.IsWholeWord,
                TextFitting = dto.TextFitting,
                PageRange = dto.PageRange,
                HighlightColor = dto.HighlightColor,
                FontColor = dto.FontColor,
                IsBold = dto.IsBold,
                IsUnderline = dto.IsUnderline,
                IsStrikethrough = dto.IsStrikethrough,
                IncrementalSave = dto.IncrementalSave,
                SkipIfNoMatch = dto.SkipIfNoMatch,
                UpdateLinks = dto.UpdateLinks
            });
        }

        // Restore the Mail Merge data source (re-parses from disk) + name column + filename pattern
        FindReplace.RestoreMergeStateAsync(state.FindReplaceMergeDataPath, state.FindReplaceMergeNameColumn, state.FindReplaceMergeFileNamePattern);

        // Applied after pairs and options are restored so the license check sees the restored
        // values.
        FindReplace.EnforceLicenseConstraints();

        Redact.RedactStyle = state.RedactStyle;
        Redact.ReplacementText = state.RedactReplacementText;
        Redact.OutputFolder = state.RedactOutputFolder;
        Redact.OutputSuffix = state.RedactOutputSuffix;
        Redact.OutputMode = state.RedactOutputMode;
        Redact.PreserveSubfolders = state.RedactPreserveSubfolders;
        // A null or empty saved list keeps the view model's existing patterns; only a non-empty
        // list replaces them.
        if (state.RedactPatterns is { Count: > 0 })
        {
            Redact.Patterns.Clear();
            // Restored patterns are renumbered from 1 in saved order.
            int nextPatternId = 1;
            foreach (var dto in state.RedactPatterns)
                Redact.Patterns.Add(new RedactPattern { Id = nextPatternId++, Label = dto.Label, Pattern = dto.Pattern, IsEnabled = dto.IsEnabled });
        }
        Redact.EnforceLicenseConstraints();

        Optimize.SelectedProfile = state.OptimizeProfile;
        Optimize.ImageDpi = state.OptimizeImageDpi;
        Optimize.JpegQuality = state.OptimizeJpegQuality;
        Optimize.CompressStreams = state.OptimizeCompressStreams;
        Optimize.RemoveMetadata = state.OptimizeRemoveMetadata;
        Optimize.OutputFolder = state.OptimizeOutputFolder;
        Optimize.OutputSuffix = state.OptimizeOutputSuffix;
        Optimize.OutputMode = state.OptimizeOutputMode;
        Optimize.PreserveSubfolders = state.OptimizePreserveSubfolders;
        Optimize.EnforceLicenseConstraints();

        PdfA.Mode = state.PdfAMode;
        PdfA.Level = state.PdfALevel;
        PdfA.OutputFolder = state.PdfAOutputFolder;
        PdfA.OutputSuffix = state.PdfAOutputSuffix;
        PdfA.OutputMode = state.PdfAOutputMode;
        PdfA.PreserveSubfolders = state.PdfAPreserveSubfolders;
        PdfA.EnforceLicenseConstraints();

        Sign.CertificatePath = state.SignCertificatePath;
        Sign.SignatureType = state.SignSignatureType;
        Sign.Reason = state.SignReason;
        Sign.Location = state.SignLocation;
        Sign.OutputFolder = state.SignOutputFolder;
        Sign.OutputSuffix = state.SignOutputSuffix;
        Sign.OutputMode = state.SignOutputMode;
        Sign.PreserveSubfolders = state.SignPreserveSubfolders;
        Sign.EnforceLicenseConstraints();

        Security.Mode = state.SecurityMode;
        Security.UserPassword = state.SecurityUserPassword;
        Security.OwnerPassword = state.SecurityOwnerPassword;
        // Permissions come back through ApplyPermissionFlags, the counterpart of
        // BuildPermissionFlags used in SaveState.
        Security.ApplyPermissionFlags(state.SecurityPermissions);
        Security.DecryptPassword = state.SecurityDecryptPassword;
        Security.OutputFolder = state.SecurityOutputFolder;
        Security.OutputSuffix = state.SecurityOutputSuffix;
        Security.OutputMode = state.SecurityOutputMode;
        Security.PreserveSubfolders = state.SecurityPreserveSubfolders;
        Security.EnforceLicenseConstraints();

        // Merge restores only its options; its file list is rebuilt from the selection when the
        // "merge" view is opened.
        Merge.AddBookmarks = state.MergeAddBookmarks;
        Merge.OutputFileName = state.MergeOutputFileName;
        Merge.OutputFolder = state.MergeOutputFolder;

        // Imposition settings are copied straight from the saved state.
        Imposition.Rows = state.ImpositionRows;
        Imposition.Columns = state.ImpositionColumns;
        Imposition.SheetIndex = state.ImpositionSheetIndex;
        Imposition.Landscape = state.ImpositionLandscape;
        Imposition.DrawCutLines = state.ImpositionDrawCutLines;
        Imposition.MarginPoints = state.ImpositionMarginPoints;
        Imposition.GutterPoints = state.ImpositionGutterPoints;
        Imposition.IncludeInPipeline = state.ImpositionIncludeInPipeline;
        Imposition.OutputFileName = state.ImpositionOutputFileName;
        Imposition.OutputFolder = state.ImpositionOutputFolder;

        Split.SplitMode = state.SplitMode;
        Split.EveryNPages = state.SplitEveryNPages;
        Split.NamingPattern = state.SplitNamingPattern;
        // The folder is restored before the save-to mode.
        Split.SaveToFolder = state.SplitSaveToFolder;
        Split.SplitSaveTo = state.SplitSaveTo;

        FormFill.FormMode = state.FormFillMode;
        FormFill.FieldNameDisplay = state.FormFillFieldNameDisplay;
        FormFill.FlattenAfterFill = state.FormFillFlatten;
        FormFill.SplitDuplicateWidgets = state.FormFillSplitDuplicateWidgets;
        // Plain options are restored before the data source, whose assignment resets other
        // settings (see below).
        FormFill.TextAlignment = state.FormFillTextAlignment;
        // Restore rename options — guard against null FileNameColumn from old sessions
        if (!string.IsNullOrEmpty(state.FormFillFileNameColumn))
            FormFill.FileNameColumn = state.FormFillFileNameColumn;
        // The file-name pattern and rename-panel visibility are restored as saved.
        FormFill.FileNamePattern = state.FormFillFileNamePattern;
        FormFill.ShowRenameOptions = state.FormFillShowRenameOptions;
        // Restore DataSourcePath BEFORE output folder/suffix/mode (setting DataSourcePath resets them to defaults)
        FormFill.DataSourcePath = state.FormFillDataSourcePath;
        // Load CSV columns if a data source path was saved (so raw edit fields populate on reopen)
        if (!string.IsNullOrEmpty(state.FormFillDataSourcePath) && File.Exists(state.FormFillDataSourcePath))
            FormFill.LoadCsvColumns();
        // These run after DataSourcePath so the reset its setter performs does not overwrite the
        // restored output settings.
        FormFill.OutputFolder = state.FormFillOutputFolder;
        FormFill.OutputSuffix = state.FormFillOutputSuffix;
        FormFill.OutputMode = state.FormFillOutputMode;
        FormFill.PreserveSubfolders = state.FormFillPreserveSubfolders;
        // Runs last in the form section so it sees the final restored values.
        FormFill.EnforceLicenseConstraints();

        // Restore Rename tile
        if (state.RenamePatterns is { Count: > 0 })
        {
            // Replaces the existing rows, then renumbers the saved rows from 1.
            Rename.Patterns.Clear();
            // After the loop this holds one past the last id, which is what RestoreNextId
            // receives; three patterns leave it at 4.
            int nextPatternId = 1;
            foreach (var dto in state.RenamePatterns)
                Rename.Patterns.Add(new RenamePattern
                {
                    Id = nextPatternId++,
                    FindText = dto.FindText,
                    ReplaceText = dto.ReplaceText,
                    IsRegex = dto.IsRegex,
                    IsReplaceRegex = dto.IsReplaceRegex,
                    IsEnabled = dto.IsEnabled
                });
            // After loading patterns with explicit IDs, bump the next-id counter
            // so the next Add row doesn't reuse an existing id.
            Rename.RestoreNextId(nextPatternId);
        }
        // Runs whether or not patterns were restored, so the tile always has at least one row.
        Rename.EnsureAtLeastOnePattern();
        // Output settings follow the patterns, then the license check runs.
        Rename.OutputFolder = state.RenameOutputFolder;
        Rename.OutputMode = state.RenameOutputMode;
        Rename.PreserveSubfolders = state.RenamePreserveSubfolders;
        Rename.EnforceLicenseConstraints();

        // Restore Bates tile
        Bates.Prefix = state.BatesPrefix;
        Bates.Suffix = state.BatesSuffix;
        Bates.StartNumber = state.BatesStartNumber;
        Bates.Digits = state.BatesDigits;
        Bates.Position = state.BatesPosition;
        Bates.FontSize = state.BatesFontSize;
        Bates.MarginInches = state.BatesMarginInches;
        Bates.ConfidentialityLabel = state.BatesConfidentialityLabel;
        Bates.SkipFirstPage = state.BatesSkipFirstPage;
        Bates.CounterAdvancesOnSkippedPages = state.BatesCounterAdvancesOnSkippedPages;
        Bates.AllowSignedInput = state.BatesAllowSignedInput;
        Bates.IncludeInPipeline = state.BatesIncludeInPipeline;
        Bates.OutputFolder = state.BatesOutputFolder;
        Bates.OutputSuffix = state.BatesOutputSuffix;
        Bates.OutputMode = state.BatesOutputMode;
        Bates.PreserveSubfolders = state.BatesPreserveSubfolders;
        // Bates settings are restored in the same field order SaveState writes them.
        Bates.EnforceLicenseConstraints();

        // Restore Watermark tile
        Watermark.Text = state.WatermarkText;
        Watermark.Placement = state.WatermarkPlacement;
        Watermark.FontSize = state.WatermarkFontSize;
        Watermark.Opacity = state.WatermarkOpacity;
        Watermark.ColorHex = state.WatermarkColorHex;
        Watermark.PageRange = state.WatermarkPageRange;
        Watermark.IncludeInPipeline = state.WatermarkIncludeInPipeline;
        Watermark.OutputFolder = state.WatermarkOutputFolder;
        Watermark.OutputSuffix = state.WatermarkOutputSuffix;
        Watermark.OutputMode = state.WatermarkOutputMode;
        Watermark.PreserveSubfolders = state.WatermarkPreserveSubfolders;
        // Watermark follows the same folder, suffix, mode, subfolders, license check sequence as
        // the other tiles.
        Watermark.EnforceLicenseConstraints();

        // Restore QR Codes tile (v2.5.0)
        QrCodes.Content = state.QrCodesContent;
        QrCodes.BarcodeType = state.QrCodesBarcodeType;
        QrCodes.Position = state.QrCodesPosition;
        QrCodes.SizePoints = state.QrCodesSizePoints;
        QrCodes.MarginInches = state.QrCodesMarginInches;
        QrCodes.ErrorCorrection = state.QrCodesErrorCorrection;
        QrCodes.Pages = state.QrCodesPages;
        QrCodes.PageRange = state.QrCodesPageRange;
        QrCodes.Caption = state.QrCodesCaption;
        QrCodes.IncludeInPipeline = state.QrCodesIncludeInPipeline;
        QrCodes.OutputFolder = state.QrCodesOutputFolder;
        QrCodes.OutputSuffix = state.QrCodesOutputSuffix;
        QrCodes.OutputMode = state.QrCodesOutputMode;
        QrCodes.PreserveSubfolders = state.QrCodesPreserveSubfolders;
        // The QR license check runs after all QR values are in place.
        QrCodes.EnforceLicenseConstraints();
        // Restored after the QR tile, mirroring ResetAll and SaveState, which handle Bates' QR
        // option alongside the QR settings.
        Bates.AddQrCode = state.BatesAddQrCode;

        // Restore Metadata tile
        Metadata.Mode = state.MetadataMode;
        Metadata.SyncXmp = state.MetadataSyncXmp;
        Metadata.StripAuthor = state.MetadataStripAuthor;
        Metadata.StripTitleSubjectKeywords = state.MetadataStripTitleSubjectKeywords;
        Metadata.StripCreatorProducer = state.MetadataStripCreatorProducer;
        Metadata.StripDates = state.MetadataStripDates;
        Metadata.StripXmp = state.MetadataStripXmp;
        Metadata.IncludeInPipeline = state.MetadataIncludeInPipeline;
        Metadata.OutputFolder = state.MetadataOutputFolder;
        Metadata.OutputSuffix = state.MetadataOutputSuffix;
        Metadata.OutputMode = state.MetadataOutputMode;
        Metadata.PreserveSubfolders = state.MetadataPreserveSubfolders;
        Metadata.EnforceLicenseConstraints();

        // Restore Pipeline tile
        Pipeline.ApplyStepState(state.PipelineSteps);
        // Step state is applied first, then the pipeline's output settings and license check.
        Pipeline.OutputFolder = state.PipelineOutputFolder;
        Pipeline.OutputSuffix = state.PipelineOutputSuffix;
        Pipeline.OutputMode = state.PipelineOutputMode;
        Pipeline.PreserveSubfolders = state.PipelinePreserveSubfolders;
        // Last of the tile restores; the file list is reloaded after this.
        Pipeline.EnforceLicenseConstraints();

        // If no pairs were loaded, add one default pair
        if (FindReplace.Pairs.Count == 0)
        {
            // Guarantees the Find & Replace tile opens with at least one pair row.
            FindReplace.AddPairCommand.Execute(null);
        }

        // Restore loaded files (re-reads each PDF off disk, so this is the slow part of startup).
        // Missing files just get dropped from the list silently.
        if (state.LoadedFilePaths.Count > 0)
        {
            // Paths that no longer exist are dropped silently before loading, so a moved file
            // simply disappears from the list.
            var existing = state.LoadedFilePaths
                .Where(File.Exists)
                .ToArray();
            if (existing.Length > 0)
            {
                // HandleFileDrop selects every loaded file; the source roots applied next restore
                // the folder grouping that the tree used before.
                Dashboard.HandleFileDrop(existing);
                // HandleFileDrop auto-selects ALL loaded files. Restore the
                // source roots so the tree groups files as before.
                Dashboard.ApplySourceRoots(state.LoadedFolderPaths);
            }
            // Restore explicitly-deselected files so they don't get
            // pulled back into the selection on restore.
            if (state.DeselectedFilePaths.Count > 0)
            {
                // Matched case-insensitively, the same comparer used for folder roots in
                // SaveState.
                var deselected = new HashSet<string>(state.DeselectedFilePaths, StringComparer.OrdinalIgnoreCase);
                // Only files that loaded are checked; deselected paths that no longer exist match
                // nothing.
                foreach (var f in Dashboard.AllFiles)
                {
                    if (deselected.Contains(f.FullPath))
                        f.IsSelected = false;
                }
                // Re-sync tree so checkbox visuals match deselected files
                Dashboard.SyncTreeFromFiles();
            }
        }

        // Restore image scan results if the file list hasn't changed since last scan
        if (state.ImageScanResults.Count > 0)
        {
            // Hashes the list that actually reloaded, so a file missing since the last save
            // changes the hash and the cached scan is skipped. For example, a scan saved with
            // a.pdf and b.pdf is dropped if b.pdf has been deleted.
            var currentHash = ComputeFileHash(Dashboard.AllFiles.Select(f => f.FullPath));
            // On a mismatch nothing is restored and the image list stays empty until a new scan.
            if (currentHash == state.ImageScanFileHash)
            {
                // Each DTO becomes an ImageFindItem with its saved id, so ids match those written
                // by SaveState.
                foreach (var dto in state.ImageScanResults)
                {
                    // Null page maps and vector kinds in the saved data become an empty dictionary
                    // and an empty string, and the thumbnail is turned back from Base64 into
                    // bytes.
                    var img = new ImageFindItem
                    {
                        Id = dto.Id,
                        Label = dto.Label,
                        Width = dto.Width,
                        Height = dto.Height,
                        Format = dto.Format,
                        ColorSpace = dto.ColorSpace,
                        BitsPerComponent = dto.BitsPerComponent,
                        SizeKb = dto.SizeKb,
                        TotalOccurrences = dto.TotalOccurrences,
                        AccentColor = dto.AccentColor,
                        FileImageIndices = dto.FileImageIndices,
                        Kind = dto.Kind,
                        GraphicSignature = dto.GraphicSignature,
                        FileGraphicPages = dto.FileGraphicPages,
                        FilePages = dto.FilePages ?? new Dictionary<string, int[]>(),
                        VectorKind = dto.VectorKind ?? string.Empty,
                        ThumbnailData = Models.ImageFindItem.Base64ToBytes(dto.ThumbnailBase64),
                        FitMode = dto.FitMode
                    };
                    // FoundInFiles is filled item by item into the new item's existing collection
                    // rather than assigned.
                    foreach (var f in dto.FoundInFiles)
                        img.FoundInFiles.Add(f);

                    // Restore replacement image path if the file still exists
                    if (!string.IsNullOrEmpty(dto.ReplacementImagePath) && File.Exists(dto.ReplacementImagePath))
                        img.ReplacementImagePath = dto.ReplacementImagePath;

                    // Added while _isLoadingState is true, so the collection handler attaches the
                    // item's property handler but does not save.
                    FindReplace.Images.Add(img);
                }
                // The next id continues after the largest restored id: saved ids 1, 4 and 7 give
                // 8. Max is safe because the list was checked to be non-empty.
                FindReplace.RestoreNextId(state.ImageScanResults.Max(d => d.Id) + 1);
                // Lets the tile update its derived state once all restored images are in place.
                FindReplace.RefreshAfterRestore();
            }
        }

        // Cleared only after every restore step, so later user edits resume normal saving.
        _isLoadingState = false;
    }

    /// <summary>
    /// Computes a hash from the sorted list of file paths, used to detect whether
    /// the file list has changed since the last image scan (skip re-scan on identical restore).
    /// </summary>
    private static string ComputeFileHash(IEnumerable<string> filePaths)
    {
        // Sorting first makes the hash independent of list order: "b.pdf" and "A.pdf" always join
        // as "A.pdf|b.pdf". The sort ignores case, but the hashed bytes keep it, so paths
        // differing only in case give a different hash.
        var combined = string.Join("|", filePaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        // SHA-256 over the UTF-8 bytes of the joined string gives a 32-byte digest.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(combined));
        // Base64 of 32 bytes is a 44-character string, stored as ImageScanFileHash and compared as
        // plain text in LoadState.
        return Convert.ToBase64String(bytes);
    }
}
