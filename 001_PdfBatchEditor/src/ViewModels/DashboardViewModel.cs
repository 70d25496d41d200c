/*
 * Holds the dashboard's list of PDF files and mirrors it as a folder tree. Files can come from the
 * file picker, a folder picker, drag and drop, or an imported CSV/XLSX list. Every add path runs
 * the same steps: AddFilesToCollection drops paths already present, a tree rebuild first realigns
 * each file's SourceRoot with the chosen tree root, and NotifyStatsChanged refreshes the derived
 * counts and calls the owner's callback. TreeRoots holds the full tree, and FlattenedNodes is a
 * pre-order list of only the visible nodes, rebuilt after every tree or expansion change. Long
 * loads set IsLoading and LoadStatusText and reset them in a finally block.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using System.Threading;

namespace PdfBatchEditor.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly FileService _fileService;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Called at the end of every NotifyStatsChanged, so it runs after each add, clear, selection
    /// change or tree sync. It is not null-checked, so the constructor must receive a real
    /// delegate.
    /// </summary>
    private readonly Action _onFilesChanged;
    /// <summary>
    /// Invoked by ResetAll only after the local lists and the subfolder option have been reset.
    /// </summary>
    private readonly Action? _onResetAll;
    private readonly Action<string>? _onNavigate;

    /// <summary>
    /// These statistics are computed on each read and never stored, so the UI only sees new values
    /// when NotifyStatsChanged raises their change events.
    /// </summary>
    public int SelectedFileCount => AllFiles.Count(f => f.IsSelected);
    public int TotalFileCount => AllFiles.Count;
    /// <summary>
    /// Counts folder nodes across every tree, minus one per root, because each root is itself a
    /// folder node. Example: a root holding two subfolders has 3 folder nodes, 3 − 1 = 2.
    /// </summary>
    public int SubfolderCount => TreeRoots.SelectMany(Flatten).Count(n => n.IsFolder) - TreeRoots.Count;
    public int SelectedPageCount => AllFiles.Where(f => f.IsSelected).Sum(f => f.Pages);
    /// <summary>
    /// Only selected files count toward the size; the byte total is turned into text by FormatSize.
    /// </summary>
    public string TotalSizeDisplay => FormatSize(AllFiles.Where(f => f.IsSelected).Sum(f => f.SizeBytes));

    /// <summary>
    /// Starts true, and ResetAll restores it to true. It decides whether folder scans and folder
    /// drops recurse.
    /// </summary>
    [ObservableProperty]
    private bool _includeSubfolders = true;

    [ObservableProperty]
    private bool _showCsvHelp;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private double _loadProgress;

    [ObservableProperty]
    private string _loadStatusText = string.Empty;

    /// <summary>
    /// The master list of loaded files. Duplicates by full path, ignoring case, are filtered out
    /// before items are added.
    /// </summary>
    public BulkObservableCollection<PdfFileItem> AllFiles { get; } = [];
    public ObservableCollection<FileTreeNode> TreeRoots { get; } = [];
    /// <summary>
    /// A flat snapshot of the nodes shown in the tree view. It is not updated on its own, so it
    /// must be rebuilt after TreeRoots or any IsExpanded value changes.
    /// </summary>
    public ObservableCollection<FileTreeNode> FlattenedNodes { get; } = [];

    public DashboardViewModel(FileService fileService, SettingsService settingsService,
        Action onFilesChanged, Action? onResetAll = null, Action<string>? onNavigate = null)
    {
        _fileService = fileService;
        _settingsService = settingsService;
        _onFilesChanged = onFilesChanged;
        _onResetAll = onResetAll;
        _onNavigate = onNavigate;
    }

    /// <summary>
    /// Blank or whitespace view ids are ignored rather than passed to the navigation callback.
    /// </summary>
    [RelayCommand]
    private void NavigateTo(string viewId)
    {
        if (!string.IsNullOrWhiteSpace(viewId))
            _onNavigate?.Invoke(viewId);
    }

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        Console.WriteLine("[DEBUG] AddFilesAsync called");
        try
        {
            // Each platform's picker filters by a different kind of key: a file extension on
            // Windows, a uniform type identifier on Apple platforms, and a MIME type on Android.
            var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".pdf" } },
                { DevicePlatform.MacCatalyst, new[] { "com.adobe.pdf" } },
                { DevicePlatform.macOS, new[] { "com.adobe.pdf" } },
                { DevicePlatform.iOS, new[] { "com.adobe.pdf" } },
                { DevicePlatform.Android, new[] { "application/pdf" } }
            });

            Console.WriteLine("[DEBUG] Calling FilePicker.PickMultipleAsync");
            var files = await FilePicker.PickMultipleAsync(new PickOptions
            {
                FileTypes = fileTypes,
                PickerTitle = "Select PDF Files"
            });
            Console.WriteLine($"[DEBUG] FilePicker returned: {files?.Count() ?? 0} files");

            // A cancelled picker returns null or an empty set, so the method ends without touching
            // the lists or the stats.
            if (files is null || !files.Any()) return;

            var paths = files.Select(f => f.FullPath).ToArray();
            if (paths.Length > 0)
                DialogMemory.SetDirectory("DashboardAddFiles", paths[0]);
            Console.WriteLine($"[DEBUG] File paths: {string.Join(", ", paths)}");
            // LoadFiles is given no folder argument here, unlike the drop handlers, which pass the
            // parent folder. The tree is then rebuilt synchronously on the calling thread.
            var newFiles = _fileService.LoadFiles(paths);
            AddFilesToCollection(newFiles);
            RebuildTree();
            NotifyStatsChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] AddFilesAsync error: {ex}");
        }
    }

    /// <summary>
    /// The generated Cancel command trips the token passed to this method. That token reaches only
    /// the folder scan; the picker itself uses CancellationToken.None.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task AddFolderAsync(CancellationToken cancellationToken)
    {
        Console.WriteLine("[DEBUG] AddFolderAsync called");
        try
        {
            // Use CommunityToolkit FolderPicker which has CancellationToken support
            string? lastFolder = DialogMemory.GetDirectory("DashboardAddFolder");
            // Reopens the picker in the last folder remembered under this key when one exists;
            // otherwise the picker uses its default start location.
            var result = !string.IsNullOrEmpty(lastFolder)
                ? await FolderPicker.Default.PickAsync(lastFolder, CancellationToken.None)
                : await FolderPicker.Default.PickAsync(CancellationToken.None);
            Console.WriteLine($"[DEBUG] FolderPicker returned: IsSuccessful={result.IsSuccessful}, Path={result.Folder?.Path}");

            if (!result.IsSuccessful)
                return;

            var path = result.Folder?.Path;
            if (string.IsNullOrEmpty(path))
                return;

            DialogMemory.SetDirectory("DashboardAddFolder", path);
            IsLoading = true;
            LoadProgress = 0;
            LoadStatusText = "Scanning for PDF files...";
            // Progress<T> posts each report to the synchronization context captured when it is
            // created. Built here on the command's thread, it lets scan updates set LoadStatusText
            // safely.
            var progress = new Progress<string>(status => LoadStatusText = status);

            // Use the token provided by AsyncRelayCommand to support cancellation via the Cancel command
            var newFiles = await _fileService.LoadFolderAsync(path, IncludeSubfolders, progress, cancellationToken);
            LoadStatusText = "Updating file list...";
            AddFilesToCollection(newFiles);
            await RebuildTreeAsync();
            NotifyStatsChanged();
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan adds nothing. Files loaded before cancellation are not added,
            // because the load call never returned.
            LoadStatusText = "Cancelled.";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] AddFolderAsync error: {ex}");
        }
        finally
        {
            // This runs after success, cancellation or error, so the loading overlay never stays
            // visible.
            IsLoading = false;
            LoadStatusText = string.Empty;
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        // File selection and tree check state are separate, so both are set. Each IsSelected
        // change also fires the handler added in AddFilesToCollection, which calls
        // NotifyStatsChanged once per changed file before the final call here.
        foreach (var f in AllFiles) f.IsSelected = true;
        foreach (var n in TreeRoots) n.SetAllChecked(true);
        NotifyStatsChanged();
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var f in AllFiles) f.IsSelected = false;
        foreach (var n in TreeRoots) n.SetAllChecked(false);
        NotifyStatsChanged();
    }

    [RelayCommand]
    private void ExpandAll()
    {
        // Every folder node in every tree is expanded, and the flat list is then rebuilt so the
        // change shows.
        foreach (var n in TreeRoots.SelectMany(Flatten).Where(n => n.IsFolder))
            n.IsExpanded = true;
        RebuildFlattenedNodes();
    }

    [RelayCommand]
    private void CollapseAll()
    {
        foreach (var n in TreeRoots.SelectMany(Flatten).Where(n => n.IsFolder))
            n.IsExpanded = false;
        // Keep roots visible as top-level entries
        foreach (var n in TreeRoots)
            n.IsExpanded = true;
        // With only the roots expanded, FlattenVisible lists each root and its direct children.
        // Example: a root with two collapsed subfolders and one file gives four visible rows.
        RebuildFlattenedNodes();
    }

    [RelayCommand]
    private void ClearAll()
    {
        // Unlike ResetAll, this keeps IncludeSubfolders and does not call the reset callback.
        AllFiles.Clear();
        TreeRoots.Clear();
        FlattenedNodes.Clear();
        NotifyStatsChanged();
    }

    [RelayCommand]
    private void ResetAll()
    {
        AllFiles.Clear();
        TreeRoots.Clear();
        FlattenedNodes.Clear();
        IncludeSubfolders = true;
        NotifyStatsChanged();
        _onResetAll?.Invoke();
    }

    /// <summary>
    /// Writes one row per loaded file, selected or not, with an empty password column. The result
    /// can be filled in and read back by ImportCsvAsync.
    /// </summary>
    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        if (AllFiles.Count == 0)
            return;

        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed. Disposing the
        // writer flushes its buffer, so the stream holds every line before it is rewound and
        // saved.
        using (var writer = new StreamWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.WriteLine("Path,Password");
            // Paths are always quoted, and inner quotes are doubled. Example: a path ending in a
            // "b".pdf is written with ""b"" in its place, followed by a trailing comma for the
            // empty password.
            foreach (var f in AllFiles)
                writer.WriteLine($"\"{f.FullPath.Replace("\"", "\"\"")}\",");
        }
        // The stream must be rewound, or the saver would read from the end and write an empty
        // file.
        stream.Position = 0;

        var result = await FileSaver.Default.SaveAsync("file_list.csv", stream, CancellationToken.None);
        if (result.IsSuccessful && !string.IsNullOrEmpty(result.FilePath))
            DialogMemory.SetDirectory("DashboardExportCsv", result.FilePath);
    }

    /// <summary>
    /// Expects a header row, then rows with the path in the first column and an optional password
    /// in the second. Rows with password-protected files load a decrypted copy instead of the
    /// original file.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ImportCsvAsync(CancellationToken ct)
    {
        var picked = await FilePicker.PickAsync(new PickOptions
        {
            FileTypes = TabularDataReader.CsvOrXlsxFileType,
            PickerTitle = "Import File List"
        });
        if (picked is null)
            return;

        DialogMemory.SetDirectory("DashboardImportCsv", picked.FullPath);

        IsLoading = true;
        LoadStatusText = "Reading file...";

        try
        {
            List<string[]> rows;
            using (var stream = await picked.OpenReadAsync())
            {
                // The stream is disposed as soon as the rows are read, before any per-row file
                // work begins.
                rows = await TabularDataReader.ReadRowsAsync(stream, picked.FileName, ct);
            }
            var paths = new List<string>();

            // Decryption setup
            string? decryptDir = null;
            
            // Starts at 1 to skip the header row. Cancellation is checked once per row, so a long
            // list can be stopped between rows.
            for (int i = 1; i < rows.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var columns = rows[i];
                if (columns.Length == 0) continue;
                if (columns.All(string.IsNullOrWhiteSpace)) continue;

                // Both cells are trimmed. A row with a single cell is treated as having no
                // password.
                var csvPath = columns[0].Trim();
                var password = columns.Length > 1 ? columns[1].Trim() : string.Empty;

                if (string.IsNullOrWhiteSpace(csvPath)) continue;
                // Paths that do not exist on disk are skipped silently, with no message to the
                // user.
                if (!File.Exists(csvPath)) continue;

                if (!string.IsNullOrEmpty(password))
                {
                    // The counter counts data rows only. Example: a header plus 10 data rows makes
                    // rows.Count 11, so the status reads "(3/10)" for the third data row.
                    LoadStatusText = $"Decrypting {Path.GetFileName(csvPath)} ({i}/{rows.Count - 1})...";
                    try
                    {
                        // The output folder is created only once, on the first row with a
                        // password, and is shared by every later row in this import.
                        if (decryptDir == null)
                        {
                            var baseDir = Path.Combine(_settingsService.GetAppDataDirectory(), "working");
                            // The folder name carries a timestamp to the second. If a folder with
                            // that name already exists, the current tick count is appended to make
                            // a new one.
                            decryptDir = Path.Combine(baseDir, $"decrypted_{DateTime.Now:yyyyMMdd_HHmmss}");
                            if (Directory.Exists(decryptDir))
                                decryptDir = Path.Combine(baseDir, $"decrypted_{DateTime.Now:yyyyMMdd_HHmmss}_{DateTime.Now.Ticks}");
                            Directory.CreateDirectory(decryptDir);
                        }

                        // Only the file name is kept; a name already taken by an earlier row goes
                        // into a subfolder named after this row, so no copy overwrites another.
                        var destPath = Path.Combine(decryptDir, Path.GetFileName(csvPath));
                        if (File.Exists(destPath))
                            destPath = Path.Combine(Directory.CreateDirectory(Path.Combine(decryptDir, i.ToString())).FullName, Path.GetFileName(csvPath));

                        var bytes = await File.ReadAllBytesAsync(csvPath, ct);
                        // The decrypted bytes are written to the working folder, and that copy's
                        // path is loaded in place of the encrypted original.
                        var decryptedBytes = PdfSecurity.Decrypt(bytes, password);
                        await File.WriteAllBytesAsync(destPath, decryptedBytes, ct);
                        paths.Add(destPath);
                    }
                    catch (Exception)
                    {
                        // Files that cannot be decrypted are skipped
                    }
                }
                else
                {
                    paths.Add(csvPath);
                }
            }

            // Files are added and the tree is rebuilt only when at least one row produced a path.
            if (paths.Count > 0)
            {
                LoadStatusText = "Loading files...";
                var newFiles = _fileService.LoadFiles(paths.ToArray());
                
                AddFilesToCollection(newFiles);
                await RebuildTreeAsync();
                NotifyStatsChanged();
            }
        }
        catch (OperationCanceledException)
        {
            LoadStatusText = "Import cancelled.";
        }
        catch (Exception ex)
        {
            // Errors other than cancellation, such as a file that cannot be read, are shown in an
            // alert on the main page.
            await Application.Current!.MainPage!.DisplayAlert("Import File List", "Failed to import the file list:\n\n" + ex.Message, "OK");
        }
        finally
        {
            IsLoading = false;
            LoadStatusText = string.Empty;
        }
    }

    /// <summary>
    /// Loads each dropped item one after another. Folders are scanned through the async loader, and
    /// single PDF files are loaded directly. Everything is added in one batch at the end, so the
    /// tree is rebuilt only once.
    /// </summary>
    public async Task HandleFileDropAsync(string[] paths)
    {
        Console.WriteLine($"[DEBUG] HandleFileDropAsync called with {paths.Length} paths");
        IsLoading = true;
        LoadProgress = 0;
        LoadStatusText = "Processing dropped items...";
        try
        {
            var allNewFiles = new List<PdfFileItem>();
            for (int i = 0; i < paths.Length; i++)
            {
                var path = paths[i];
                Console.WriteLine($"[DEBUG] Processing path: {path}");
                Console.WriteLine($"[DEBUG] Directory.Exists: {Directory.Exists(path)}, File.Exists: {File.Exists(path)}");
                
                // The counter is 1-based for display. Example: the second of three items shows
                // "Processing 2 of 3".
                LoadStatusText = $"Processing {i + 1} of {paths.Length}: {Path.GetFileName(path)}";

                if (Directory.Exists(path))
                {
                    var progress = new Progress<string>(status => LoadStatusText = status);
                    List<PdfFileItem> files;
                    try
                    {
                        // No cancellation token is passed, so a drop cannot be cancelled once it
                        // starts.
                        files = await _fileService.LoadFolderAsync(path, IncludeSubfolders, progress);
                    }
                    catch (Exception ex)
                    {
                        // A folder that cannot be scanned is skipped; the other dropped items still load.
                        Console.WriteLine($"[DEBUG] HandleFileDropAsync error in {path}: {ex}");
                        continue;
                    }
                    Console.WriteLine($"[DEBUG] LoadFolderAsync returned {files.Count} files");
                    allNewFiles.AddRange(files);
                }
                else if (File.Exists(path) && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // A dropped file is loaded with its parent folder. Dropped items that are
                    // neither folders nor .pdf files, by a case-insensitive extension check, are
                    // ignored.
                    var folder = Path.GetDirectoryName(path) ?? path;
                    var files = _fileService.LoadFiles([path], folder);
                    Console.WriteLine($"[DEBUG] LoadFiles returned {files.Count} files");
                    allNewFiles.AddRange(files);
                }
            }

            Console.WriteLine($"[DEBUG] Total new files: {allNewFiles.Count}");
            
            // Files collected from every dropped item are added at once, after the loop finishes.
            LoadStatusText = "Updating file list...";
            AddFilesToCollection(allNewFiles);
            await RebuildTreeAsync();
            NotifyStatsChanged();
            
            Console.WriteLine($"[DEBUG] AllFiles count: {AllFiles.Count}, TreeRoots count: {TreeRoots.Count}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] HandleFileDropAsync error: {ex}");
        }
        finally
        {
            IsLoading = false;
            LoadStatusText = string.Empty;
        }
    }

    /// <summary>
    /// A synchronous version of HandleFileDropAsync. Folders are listed with Directory.GetFiles,
    /// recursing only when IncludeSubfolders is set, and no progress is reported.
    /// </summary>
    public void HandleFileDrop(string[] paths)
    {
        var newFiles = new List<PdfFileItem>();

        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                var allPdfs = Directory.GetFiles(
                    path, "*.pdf",
                    IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                // Every PDF found under the dropped folder is loaded with that folder as its root
                // argument.
                newFiles.AddRange(_fileService.LoadFiles(allPdfs, path));
            }
            else if (File.Exists(path) && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var folder = Path.GetDirectoryName(path) ?? path;
                newFiles.AddRange(_fileService.LoadFiles([path], folder));
            }
        }

        AddFilesToCollection(newFiles);
        RebuildTree();
        NotifyStatsChanged();
    }

    /// <summary>
    /// Assigns each file the deepest given root that contains it, then realigns all roots through
    /// NormalizeSourceRoots. Empty entries are dropped first.
    /// </summary>
    public void ApplySourceRoots(IReadOnlyList<string> roots)
    {
        var orderedRoots = roots
            .Where(r => !string.IsNullOrEmpty(r))
            .OrderByDescending(r => r.Length)
            .ToList();

        foreach (var file in AllFiles)
        {
            // Roots are sorted longest first, so the first match is the deepest one. Example: with
            // roots C:\A and C:\A\B, a file in C:\A\B\x gets C:\A\B. Files under no root keep
            // their current value.
            var match = orderedRoots.FirstOrDefault(r => IsUnderRoot(file.FullPath, r));
            if (match is not null)
                file.SourceRoot = match;
        }

        NormalizeSourceRoots();
    }

    /// <summary>
    /// Ensures every file's SourceRoot is the top-level tree root
    /// so the path tree is always relative to actual selections.
    /// An existing SourceRoot that contains the file and is not deeper
    /// than the tree root is kept.
    /// </summary>
    public void NormalizeSourceRoots()
    {
        var roots = ComputeTreeRoots();
        if (roots.Count == 0) return;

        foreach (var file in AllFiles)
        {
            var match = roots.FirstOrDefault(r => IsUnderRoot(file.FullPath, r));
            if (match is not null)
            {
                // Example: with tree root C:\Docs and a file in C:\Docs\A, a SourceRoot of C:\
                // trims to C:, still contains the file and is shorter, so it is kept. A SourceRoot
                // of C:\Docs\A is deeper, so it is replaced with C:\Docs.
                var trimmedCurrent = TrimRoot(file.SourceRoot);
                if (trimmedCurrent.Length > 0 &&
                    IsUnderRoot(file.FullPath, trimmedCurrent) &&
                    trimmedCurrent.Length <= TrimRoot(match).Length)
                    continue;
                file.SourceRoot = match;
            }
        }
    }

    /// <summary>
    /// Uses the same branch rules as BuildTreeRoots: one folder, then the common ancestor, then
    /// per-drive roots. This keeps SourceRoot values in line with the roots the tree is actually
    /// built from.
    /// </summary>
    private List<string> ComputeTreeRoots()
    {
        var folders = AllFiles.Select(f => f.Folder).Distinct().ToList();
        if (folders.Count == 0) return [];
        if (folders.Count == 1) return [folders[0]];
        var ancestor = FindCommonAncestor(folders);
        if (!string.IsNullOrEmpty(ancestor)) return [ancestor];
        // Reached only when the folders share no first path segment. Each distinct drive or volume
        // root then becomes its own root.
        return AllFiles.Select(f => Path.GetPathRoot(f.Folder) ?? f.Folder)
            .Distinct().ToList();
    }

    private static string TrimRoot(string root) =>
        root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// True when the file's directory equals the root or lies below it, ignoring case. The
    /// separator check stops C:\Doc from matching C:\Docs\x.pdf. A root made only of separators
    /// trims to empty and returns false.
    /// </summary>
    private static bool IsUnderRoot(string filePath, string root)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(dir)) return false;
        var trimmedRoot = root.TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (trimmedRoot.Length == 0) return false;
        return string.Equals(dir, trimmedRoot, StringComparison.OrdinalIgnoreCase) ||
               dir.StartsWith(trimmedRoot + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase);
    }

    private void AddFilesToCollection(List<PdfFileItem> files)
    {
        // Duplicates are detected by full path, ignoring case, against files already loaded.
        // Existing items keep their handlers and do not get new ones.
        var existingPaths = new HashSet<string>(AllFiles.Select(f => f.FullPath), StringComparer.OrdinalIgnoreCase);
        var newFiles = files.Where(f => !existingPaths.Contains(f.FullPath)).ToList();
        // Subscribing here means ticking a file's checkbox updates the counts right away, without
        // a call from the view.
        foreach (var file in newFiles)
            file.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PdfFileItem.IsSelected))
                    NotifyStatsChanged();
            };
        AllFiles.AddRange(newFiles);
    }

    /// <summary>
    /// Synchronous version of RebuildTreeAsync. It clears the roots first and returns early with an
    /// empty flat list when no files remain.
    /// </summary>
    private void RebuildTree()
    {
        TreeRoots.Clear();
        if (AllFiles.Count == 0)
        {
            FlattenedNodes.Clear();
            return;
        }

        // SourceRoot values must be realigned before the tree is built from the files.
        NormalizeSourceRoots();

        var roots = BuildTreeRoots(AllFiles.ToList());
        foreach (var root in roots)
            TreeRoots.Add(root);
        RebuildFlattenedNodes();
    }

    /// <summary>
    /// Sync tree checkbox state from current file selection state.
    /// </summary>
    public void SyncTreeFromFiles()
    {
        // Only file leaves are compared with their file's IsSelected value. Folder nodes change
        // only through SetAllChecked on a leaf.
        foreach (var node in TreeRoots.SelectMany(Flatten))
        {
            if (!node.IsFolder && node.File is not null)
            {
                if (node.IsChecked != node.File.IsSelected)
                    node.SetAllChecked(node.File.IsSelected);
            }
        }
        NotifyStatsChanged();
    }

    /// <summary>
    /// Takes a snapshot of AllFiles and builds the tree on a thread-pool thread. The bound
    /// collections are changed only after the await returns on the caller's context.
    /// </summary>
    private async Task RebuildTreeAsync()
    {
        NormalizeSourceRoots();
        var allFiles = AllFiles.ToList();
        var roots = await Task.Run(() => BuildTreeRoots(allFiles));
        TreeRoots.Clear();
        foreach (var r in roots) TreeRoots.Add(r);
        RebuildFlattenedNodes();
    }

    /// <summary>
    /// Example: files in C:\Docs\A and C:\Docs\B give two distinct folders, so one tree is built at
    /// their common ancestor C:\Docs. Files spread across C: and D: share no ancestor, so one tree
    /// is built per drive.
    /// </summary>
    private List<FileTreeNode> BuildTreeRoots(List<PdfFileItem> files)
    {
        if (files.Count == 0)
            return [];

        var distinctFolders = files.Select(f => f.Folder).Distinct().ToList();
        if (distinctFolders.Count == 1)
            return [_fileService.BuildTree(distinctFolders[0], files)];

        var commonAncestor = FindCommonAncestor(distinctFolders);
        if (!string.IsNullOrEmpty(commonAncestor))
            return [_fileService.BuildTree(commonAncestor, files)];

        // Fall back to grouping by drive root
        return files
            .GroupBy(f => Path.GetPathRoot(f.Folder) ?? f.Folder)
            .Select(g => _fileService.BuildTree(g.Key, g))
            .ToList();
    }

    /// <summary>
    /// Compares paths segment by segment, ignoring case. Example: C:\Docs\A and C:\Docs\B split
    /// into [C:, Docs, A] and [C:, Docs, B], sharing [C:, Docs], which becomes C:\Docs. On Unix,
    /// /home/u/a and /home/u/b give home/u, and the leading separator is added back to make
    /// /home/u.
    /// </summary>
    private static string FindCommonAncestor(List<string> paths)
    {
        // With zero paths this returns an empty string, and with one path it returns that path
        // unchanged.
        if (paths.Count <= 1) return paths.FirstOrDefault() ?? string.Empty;

        var sep = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        var split = paths.Select(p => p.Split(sep, StringSplitOptions.RemoveEmptyEntries)).ToList();
        var minLen = split.Min(p => p.Length);

        var common = new List<string>();
        for (int i = 0; i < minLen; i++)
        {
            var segment = split[0][i];
            // The scan stops at the first segment that differs, so matching segments after it are
            // not counted.
            if (split.All(p => string.Equals(p[i], segment, StringComparison.OrdinalIgnoreCase)))
                common.Add(segment);
            else
                break;
        }

        if (common.Count == 0) return string.Empty;

        var sepChar = Path.DirectorySeparatorChar;
        var ancestor = string.Join(sepChar, common);
        // On Windows the drive letter ends without a separator (e.g. "C:");
        // rejoin as "C:\" so the result is an absolute path.
        if (common[0].EndsWith(':'))
            ancestor = common[0] + sepChar + string.Join(sepChar, common.Skip(1));
        else if (paths[0].StartsWith(sepChar) || paths[0].StartsWith(Path.AltDirectorySeparatorChar))
            ancestor = sepChar + ancestor;
        // If only the drive segment matches, as in C:\A and C:\B, the result is C: plus a
        // separator, which is the drive root.
        return ancestor;
    }

    public void NotifyStatsChanged()
    {
        OnPropertyChanged(nameof(SelectedFileCount));
        OnPropertyChanged(nameof(TotalFileCount));
        OnPropertyChanged(nameof(SubfolderCount));
        OnPropertyChanged(nameof(SelectedPageCount));
        OnPropertyChanged(nameof(TotalSizeDisplay));
        // Runs after the property change events, so the owner sees the updated counts when its
        // callback fires.
        _onFilesChanged();
    }

    /// <summary>
    /// GB and MB are shown with one decimal place, KB rounded to a whole number. Example: 1,500,000
    /// bytes is at least 1,048,576, so it shows as 1.4 MB; 2,048 bytes shows as 2 KB; 512 bytes
    /// shows as 512 B.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1_024) return $"{bytes / 1_024.0:F0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Rebuilds the whole list from scratch in pre-order, so row order always matches the tree
    /// order.
    /// </summary>
    public void RebuildFlattenedNodes()
    {
        FlattenedNodes.Clear();
        foreach (var root in TreeRoots)
            FlattenVisible(root, FlattenedNodes);
    }

    /// <summary>
    /// A node is always added, but its children are visited only when it is an expanded folder.
    /// Children of a collapsed folder stay out of the list whatever their own IsExpanded value.
    /// </summary>
    private static void FlattenVisible(FileTreeNode node, ObservableCollection<FileTreeNode> list)
    {
        list.Add(node);
        if (node.IsFolder && node.IsExpanded)
        {
            foreach (var child in node.Children)
                FlattenVisible(child, list);
        }
    }

    /// <summary>
    /// A null parameter from the view is ignored. Any toggle requires the flat list to be rebuilt
    /// before the change is visible.
    /// </summary>
    [RelayCommand]
    private void ToggleNodeExpanded(FileTreeNode? node)
    {
        if (node == null) return;
        node.IsExpanded = !node.IsExpanded;
        RebuildFlattenedNodes();
    }

    /// <summary>
    /// A lazy pre-order walk that yields the node itself and then every descendant, whether
    /// expanded or not. It is used for counts, bulk expansion and selection sync.
    /// </summary>
    private static IEnumerable<FileTreeNode> Flatten(FileTreeNode node)
    {
        yield return node;
        foreach (var child in node.Children)
            foreach (var desc in Flatten(child))
                yield return desc;
    }
}
