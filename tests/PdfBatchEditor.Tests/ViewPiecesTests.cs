/*
 * Tests the work behind three view pieces: drag-reordering the Bates file list, saving and loading
 * rename templates through TemplateManager, and the Fix Subject Case button on the metadata page.
 * The constructor points XDG_CONFIG_HOME at a fresh temp folder and Dispose restores the old
 * value, so each test starts with no saved settings or templates. The last test builds the real
 * MAUI app and page, so a dispatcher must exist on the test thread before any view is created.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;
using PdfBatchEditor.Views;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PdfBatchEditor.Tests;

/// <summary>
/// The jobs of the view pieces joined to the Bates, Rename and Metadata screens: drag-reordering the
/// Bates files, rename templates, and the upper-case Subject fix.
/// </summary>
public class ViewPiecesTests : IDisposable
{
    // The app keeps its settings and templates under XDG_CONFIG_HOME; a temp folder keeps the user's own out of it.
    private readonly string? _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own config folder.
    /// </summary>
    public ViewPiecesTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestPdfs.Dir());

    /// <summary>
    /// Restores the earlier value; if the variable was unset, passing null removes it again.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);

    [Fact]
    public async Task Files_reordered_by_drag_are_Bates_numbered_in_their_new_order()
    {
        var messages = new MessageService();
        var settings = new SettingsService();
        var guard = new LicenseGuard(new LicenseClientService(settings, messages), messages);
        var dir = TestPdfs.Dir();
        var selected = new FileService().LoadFiles([
            TestPdfs.Create(Path.Combine(dir, "a.pdf"), "a1"), TestPdfs.Create(Path.Combine(dir, "b.pdf"), "b1", "b2")]);
        var vm = new BatesViewModel(() => selected.ToList(), guard, new BatesService(messages), messages,
            new OperationLogService(settings), new BackupService(settings)) { Prefix = "DOC" };
        vm.RefreshFiles();

        // Starting a drag records the row's id as the dragged item.
        vm.BeginReorderDrag(vm.Files[0].Id);
        vm.CompleteReorderDrag(null, -1); // dropped outside the list: nothing moves
        // Even a drop with no target clears the dragged id.
        Assert.Null(vm.DraggedReorderItemId);
        Assert.Equal(["a.pdf", "b.pdf"], vm.Files.Select(f => f.Name));
        // A second drag of a, this time dropped using the id the view model holds.
        vm.BeginReorderDrag(vm.Files[0].Id);
        vm.CompleteReorderDrag(vm.DraggedReorderItemId, 5); // dropped below the last row
        await vm.ExecuteBatesCommand.ExecuteAsync(null);

        // After the drop the order is b then a, so b's two pages take 1 and 2 and a's page takes
        // 3.
        Assert.Equal(["b.pdf", "a.pdf"], vm.Files.Select(f => f.Name));
        var b = TestPdfs.PageTexts(Path.Combine(dir, "b_bates.pdf"));
        Assert.Contains("DOC000001", b[0]);
        Assert.Contains("DOC000002", b[1]);
        Assert.Contains("DOC000003", TestPdfs.PageTexts(Path.Combine(dir, "a_bates.pdf"))[0]);
    }

    [Fact]
    public async Task A_rename_template_saved_as_a_name_loads_back_and_is_overwritten_as_the_current_one()
    {
        // Settings resolve under the temp XDG_CONFIG_HOME, so no earlier templates exist.
        var templates = new TemplateManager(new SettingsService());
        RenamePattern[] patterns =
        [
            new() { FindText = "draft", ReplaceText = "final" },
            new() { FindText = @"(\d+)", IsRegex = true, ReplaceText = "n$1", IsReplaceRegex = true, ToUpper = true, IsEnabled = false },
        ];

        // Saving under a name writes "name.json" and returns its full path.
        var path = templates.SaveRenamePatternsAs("t1", patterns);
        // Saving the current patterns overwrites the file just saved as t1, this time with only
        // the first pattern.
        await templates.SaveCurrentRenamePatternsAsync(patterns.Take(1));
        var loaded = templates.LoadRenamePatterns(path);

        Assert.Equal("t1.json", Path.GetFileName(path));
        var only = Assert.Single(loaded);
        Assert.Equal(("draft", "final", false), (only.FindText, only.ReplaceText, only.IsRegex));
        // Looking up the name t1 finds exactly that file.
        Assert.Equal([path], templates.GetMatches(null, "t1"));

        // Saving all the patterns again as the current ones rewrites t1 with both, and every flag
        // of the second pattern survives the round trip.
        await templates.SaveCurrentRenamePatternsAsync(patterns);
        var second = templates.LoadRenamePatterns(path)[1];
        Assert.Equal((@"(\d+)", "n$1", true, true, true, false),
            (second.FindText, second.ReplaceText, second.IsRegex, second.IsReplaceRegex, second.ToUpper, second.IsEnabled));
    }

    [Fact]
    public async Task Fix_Subject_Case_writes_the_selected_PDF_with_its_Subject_upper_cased_into_the_output_folder()
    {
        // Views need a dispatcher on this thread; the inline provider from ViewsTests is installed
        // only when none exists yet.
        if (DispatcherProvider.Current.GetForCurrentThread() is null)
            DispatcherProvider.SetCurrent(new ViewsTests.InlineDispatcherProvider());
        // Resolving IApplication from the built app's services creates the application before any
        // page is made.
        MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        var messages = new MessageService();
        var settings = new SettingsService();
        var dir = TestPdfs.Dir();
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).AddText("memo", 12, new PdfPoint(72, 720), builder.AddStandard14Font(Standard14Font.Helvetica));
        builder.DocumentInformation.Subject = "quarterly draft";
        var source = Path.Combine(dir, "memo.pdf");
        File.WriteAllBytes(source, builder.Build());
        // plain.pdf has no Subject, so the fix is expected to fail for it.
        var selected = new FileService().LoadFiles([source, TestPdfs.Create(Path.Combine(dir, "plain.pdf"), "no subject")]);
        var vm = new MetadataViewModel(() => selected.ToList(), new LicenseGuard(new LicenseClientService(settings, messages), messages),
            new MetadataService(messages), messages, new OperationLogService(settings), new BackupService(settings))
        {
            OutputFolder = Path.Combine(dir, "out"),
        };
        // The page is bound to the view model, so its button runs the view model's command.
        var page = new MetadataFixerPage { BindingContext = vm };

        // The button is found by its label among the direct children of the page's root layout.
        var fix = ((Layout)page.Content).Children.OfType<Button>().Single(b => b.Text == "Fix Subject Case");
        ((IButtonController)fix).SendClicked();
        // Polls until processing ends, at most 200 checks 50 ms apart, which is ten seconds.
        for (int i = 0; i < 200 && vm.IsProcessing; i++)
            await Task.Delay(50);

        // The fixed copy goes to the output folder under the same name, with its Subject in upper
        // case.
        using (var fixedPdf = PdfDocument.Open(Path.Combine(dir, "out", "memo.pdf")))
            Assert.Equal("QUARTERLY DRAFT", fixedPdf.Information.Subject);
        // The source file keeps its lower-case Subject.
        using (var original = PdfDocument.Open(source))
            Assert.Equal("quarterly draft", original.Information.Subject);
        // Results holds a single row, for the file that failed, with its reason.
        var failure = Assert.Single(vm.Results);
        Assert.Equal(("plain.pdf", "No Subject metadata found"), (failure.FileName, failure.Error));
        // No copy is written for the file that has no Subject.
        Assert.False(File.Exists(Path.Combine(dir, "out", "plain.pdf")));
    }
}
