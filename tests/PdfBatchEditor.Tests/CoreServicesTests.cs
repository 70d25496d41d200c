using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Tests;

/// <summary>
/// Settings, the file list, backups and run logs. The app-data folder follows XDG_CONFIG_HOME, so
/// each test points it at a fresh temp folder; that is process-wide, hence the shared serial
/// collection with the licence tests.
/// </summary>
[Collection(nameof(LicenseTests))]
public class CoreServicesTests : IDisposable
{
    private readonly string? _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _config = TestPdfs.Dir();

    public CoreServicesTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);

    /// <summary>
    /// Every test of this assembly keeps the app's data (settings, logs, trial dates, backups) in
    /// a temp folder instead of the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepAppDataInTemp() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestPdfs.Dir());

    private static MainViewModel StartApp() =>
        MauiProgram.CreateMauiApp().Services.GetRequiredService<MainViewModel>();

    [Fact]
    public void Settings_and_the_file_list_survive_a_restart()
    {
        var dir = TestPdfs.Dir();
        var a = TestPdfs.Create(Path.Combine(dir, "a.pdf"), "one");
        var b = TestPdfs.Create(Path.Combine(dir, "b.pdf"), "two");

        var first = StartApp();
        Assert.Equal("_bates", first.Bates.OutputSuffix); // a first start has the tools' defaults
        first.Dashboard.HandleFileDrop([dir]);
        first.Dashboard.AllFiles.Single(f => f.FullPath == b).IsSelected = false;
        first.Bates.Prefix = "ACME-";
        first.Bates.Position = BatesPosition.TopLeft;
        first.Watermark.Opacity = 0.55;
        first.Split.SplitMode = SplitMode.EveryN;
        first.Security.PermCopyText = true;
        first.Settings.ToggleBackupCommand.Execute(null);
        first.FindReplace.Images.Add(new ImageFindItem { Id = 1, Label = "logo" });
        first.SaveState();

        Assert.True(File.Exists(Path.Combine(_config, "PdfBatchEditor", "settings.json")));
        var second = StartApp();
        Assert.Equal("ACME-", second.Bates.Prefix);
        Assert.Equal(BatesPosition.TopLeft, second.Bates.Position);
        Assert.Equal(0.55, second.Watermark.Opacity);
        Assert.Equal(SplitMode.EveryN, second.Split.SplitMode);
        Assert.Equal(SecurityPreset.Custom, second.Security.SelectedPreset);
        Assert.False(second.Settings.BackupEnabled);
        Assert.Equal([a, b], second.Dashboard.AllFiles.Select(f => f.FullPath).Order());
        Assert.Equal([a], second.Dashboard.AllFiles.Where(f => f.IsSelected).Select(f => f.FullPath));
        // The restore itself leaves the saved state whole for the start after.
        Assert.Equal("logo", Assert.Single(StartApp().FindReplace.Images).Label);
    }

    [Fact]
    public async Task Dashboard_lists_a_folders_pdfs_with_page_counts_and_subfolders()
    {
        var dir = TestPdfs.Dir();
        TestPdfs.Create(Path.Combine(dir, "a.pdf"), "1", "2", "3");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        TestPdfs.Create(Path.Combine(dir, "sub", "b.pdf"), "1", "2");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a pdf");

        var app = StartApp();
        app.Dashboard.HandleFileDrop([dir]);

        Assert.StartsWith("2 files · 1 subfolders · 5 pages", app.StatusText);
        var root = Assert.Single(app.Dashboard.TreeRoots);
        Assert.Equal(["a.pdf", "sub"], root.Children.Select(n => n.DisplayName));
        Assert.Equal("b.pdf", Assert.Single(root.Children[1].Children).File!.Name);

        // Unticking the subfolder's box deselects the file in it.
        root.Children[1].IsChecked = false;
        Assert.StartsWith("1 files · 1 subfolders · 3 pages", app.StatusText);

        var topOnly = await new FileService().LoadFolderAsync(dir, false, new Progress<string>());
        Assert.Equal(3, Assert.Single(topOnly).Pages);
    }

    [Fact]
    public async Task An_overwrite_run_backs_up_the_originals_and_logs_under_app_data()
    {
        var dir = TestPdfs.Dir();
        var memo = TestPdfs.Create(Path.Combine(dir, "memo.pdf"), "quarterly figures");
        var original = File.ReadAllBytes(memo);
        var messages = new MessageService();
        var settings = new SettingsService();
        var log = new OperationLogService(settings);
        var backup = new BackupService(settings);
        var files = new FileService().LoadFiles([memo]);
        var vm = new WatermarkViewModel(() => files, new LicenseGuard(new LicenseClientService(settings, messages), messages),
            new WatermarkService(messages), messages, log, backup)
        {
            Text = "DRAFT",
            OutputMode = OutputMode.Overwrite,
        };

        await vm.ApplyWatermarkCommand.ExecuteAsync(null);

        Assert.Contains("DRAFT", TestPdfs.PageTexts(memo)[0]);
        var logFile = Assert.Single(Directory.GetFiles(Path.Combine(_config, "PdfBatchEditor", "logs"), "*.csv"));
        var backupDir = File.ReadLines(logFile).Last().Split(',', 3)[2].Trim('"');
        Assert.StartsWith(Path.Combine(_config, "PdfBatchEditor", "backups"), backupDir);
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(backupDir, "memo.pdf")));
    }

    [Fact]
    public void Backups_off_or_unreadable_settings_fall_back_safely()
    {
        var settings = new SettingsService();
        var backup = new BackupService(settings) { BackupEnabled = false };
        var files = new FileService().LoadFiles([TestPdfs.Create(Path.Combine(TestPdfs.Dir(), "x.pdf"), "x")]);
        Assert.Null(backup.BackupFiles(files));
        Assert.False(Directory.Exists(backup.GetEffectiveBackupRoot()));

        File.WriteAllText(Path.Combine(settings.GetAppDataDirectory(), "settings.json"), "{ not json");
        Assert.Equal("_bates", settings.Load().BatesOutputSuffix);
    }
}
