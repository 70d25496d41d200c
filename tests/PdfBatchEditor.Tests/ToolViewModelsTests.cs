using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PdfBatchEditor.Tests;

/// <summary>
/// Each tool job run through its view model's command, as the screen runs it, in the trial state
/// the app has with no licence (watermarked output, no overwrite).
/// </summary>
public class ToolViewModelsTests
{
    const string TrialMark = "PDF Batch Editor trial mode";

    /// <summary>The app's services in the no-licence trial state, and the Dashboard selection.</summary>
    sealed class TrialApp
    {
        public readonly MessageService Messages = new();
        public readonly SettingsService Settings = new();
        public readonly LicenseGuard Guard;
        public readonly OperationLogService Log;
        public readonly BackupService Backup;
        public List<PdfFileItem> Selected = [];

        public TrialApp()
        {
            Guard = new LicenseGuard(new LicenseClientService(Settings, Messages), Messages);
            Log = new OperationLogService(Settings);
            Backup = new BackupService(Settings);
        }

        public List<PdfFileItem> GetSelected() => Selected.ToList();

        public void Select(params string[] paths) => Selected = TestPdfs.Items(paths);

        public bool Warned(string text) =>
            Messages.GetMessages().Any(m => m.Severity == MessageSeverity.Warning && m.Message.Contains(text));
    }

    [Fact]
    public async Task Security_encrypts_so_only_the_password_opens_and_decrypts_back()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        app.Select(TestPdfs.Create(Path.Combine(dir, "memo.pdf"), "secret plans"));
        var vm = new SecurityViewModel(app.GetSelected, app.Guard, new SecurityService(app.Messages), app.Messages, app.Log, app.Backup)
        {
            UserPassword = "u1",
            OwnerPassword = "o1",
        };

        await vm.ExecuteSecurityCommand.ExecuteAsync(null);

        var encrypted = Path.Combine(dir, "memo_secured.pdf");
        Assert.ThrowsAny<Exception>(() => TestPdfs.PageTexts(encrypted));
        var text = Assert.Single(TestPdfs.PageTexts(encrypted, "u1"));
        Assert.Contains("secret plans", text);
        Assert.Contains(TrialMark, text);

        app.Select(encrypted);
        vm.Mode = SecurityMode.Decrypt;
        vm.OutputSuffix = "_open";
        vm.DecryptPassword = "u1";
        await vm.ExecuteSecurityCommand.ExecuteAsync(null);

        Assert.Contains("secret plans", Assert.Single(TestPdfs.PageTexts(Path.Combine(dir, "memo_secured_open.pdf"))));
        Assert.Equal("1 files decrypted", vm.LastResultSummary.Split(" (")[0]);
    }

    [Fact]
    public async Task Security_decrypt_with_a_wrong_password_fails_that_file_and_writes_nothing()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        var service = new SecurityService(app.Messages);
        app.Select(TestPdfs.Create(Path.Combine(dir, "memo.pdf"), "secret plans"));
        await service.EncryptAsync(app.Selected, "u1", "", PdfPermissionFlags.Print, OutputMode.AddSuffix, "_enc", "", false, false, "", new Progress<SecurityProgress>(), default);
        app.Select(Path.Combine(dir, "memo_enc.pdf"));
        var vm = new SecurityViewModel(app.GetSelected, app.Guard, service, app.Messages, app.Log, app.Backup)
        {
            Mode = SecurityMode.Decrypt,
            DecryptPassword = "wrong",
        };

        await vm.ExecuteSecurityCommand.ExecuteAsync(null);

        Assert.StartsWith("0 decrypted, 1 failed", vm.LastResultSummary);
        Assert.False(File.Exists(Path.Combine(dir, "memo_enc_secured.pdf")));
        Assert.Contains(app.Messages.GetMessages(), m => m.Severity == MessageSeverity.Error && m.Message.StartsWith("memo_enc.pdf"));
    }

    [Fact]
    public async Task Rename_copies_files_under_the_pattern_name_and_leaves_the_sources()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        var outDir = Path.Combine(dir, "out");
        app.Select(TestPdfs.Create(Path.Combine(dir, "report_draft.pdf"), "r"), TestPdfs.Create(Path.Combine(dir, "notes.pdf"), "n"));
        var vm = new RenameViewModel(app.GetSelected, app.Guard, new RenameService(app.Messages), app.Messages, app.Log, new FolderPickerService())
        {
            OutputFolder = outDir,
        };
        vm.Patterns[0].FindText = "draft";
        vm.Patterns[0].ReplaceText = "final";

        vm.RefreshPreviewCommand.Execute(null);
        await vm.ExecuteRenameCommand.ExecuteAsync(null);

        Assert.Equal("report_final.pdf", vm.Preview[0].NewName);
        Assert.Equal("report_final.pdf", Path.GetFileName(Assert.Single(Directory.GetFiles(outDir))));
        Assert.True(File.Exists(Path.Combine(dir, "report_draft.pdf")));
        Assert.StartsWith("Renamed 1 file(s)", vm.LastResultSummary);
        Assert.Contains("1 skipped", vm.LastResultSummary);
    }

    [Fact]
    public async Task Bates_numbers_run_on_across_two_files_in_list_order()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        app.Select(TestPdfs.Create(Path.Combine(dir, "b.pdf"), "b1"), TestPdfs.Create(Path.Combine(dir, "a.pdf"), "a1", "a2"));
        var vm = new BatesViewModel(app.GetSelected, app.Guard, new BatesService(app.Messages), app.Messages, app.Log, app.Backup)
        {
            Prefix = "ABC",
            AddQrCode = true,
        };
        vm.RefreshFiles();
        vm.MoveUpCommand.Execute(vm.Files[1]);

        await vm.ExecuteBatesCommand.ExecuteAsync(null);

        var a = TestPdfs.PageTexts(Path.Combine(dir, "a_bates.pdf"));
        var b = TestPdfs.PageTexts(Path.Combine(dir, "b_bates.pdf"));
        Assert.Contains("ABC000001", a[0]);
        Assert.Contains("ABC000002", a[1]);
        Assert.Contains("ABC000003", b[0]);
        Assert.Equal("ABC000003", TestPdfs.DecodeQr(Path.Combine(dir, "b_bates.pdf")));
        Assert.Contains(TrialMark, b[0]);
        Assert.StartsWith("2 files, 3 pages stamped (1-3)", vm.LastResultSummary);
        Assert.Equal(new[] { (1, 2), (3, 3) }, vm.Results.Select(r => (r.FirstNumber, r.LastNumber)));
    }

    [Fact]
    public async Task Watermark_text_goes_on_the_pages_of_the_range()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        app.Select(TestPdfs.Create(Path.Combine(dir, "doc.pdf"), "one", "two", "three"));
        var vm = new WatermarkViewModel(app.GetSelected, app.Guard, new WatermarkService(app.Messages), app.Messages, app.Log, app.Backup)
        {
            Text = "CONFIDENTIAL",
            PageRange = "1,3",
        };

        await vm.ApplyWatermarkCommand.ExecuteAsync(null);

        var pages = TestPdfs.PageTexts(Path.Combine(dir, "doc_watermarked.pdf"));
        Assert.Contains("CONFIDENTIAL", pages[0]);
        Assert.DoesNotContain("CONFIDENTIAL", pages[1]);
        Assert.Contains("CONFIDENTIAL", pages[2]);
        Assert.All(pages, p => Assert.Contains(TrialMark, p));
        var row = Assert.Single(vm.Results);
        Assert.Equal((2, 3), (row.PagesWatermarked, row.TotalPages));
    }

    [Fact]
    public async Task Watermark_of_a_damaged_file_is_reported_as_failed()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        var bad = Path.Combine(dir, "bad.pdf");
        File.WriteAllText(bad, "not a pdf");
        app.Select(TestPdfs.Create(Path.Combine(dir, "good.pdf"), "one"));
        app.Selected.Add(new PdfFileItem { Name = "bad.pdf", FullPath = bad, SourceRoot = dir });
        var vm = new WatermarkViewModel(app.GetSelected, app.Guard, new WatermarkService(app.Messages), app.Messages, app.Log, app.Backup);

        await vm.ApplyWatermarkCommand.ExecuteAsync(null);

        Assert.Equal(new[] { true, false }, vm.Results.Select(r => r.Success));
        Assert.True(vm.LastResultHasErrors);
        Assert.False(File.Exists(Path.Combine(dir, "bad_watermarked.pdf")));
    }

    [Fact]
    public async Task Qr_code_on_the_page_decodes_to_the_filled_in_content()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        app.Select(TestPdfs.Create(Path.Combine(dir, "inv42.pdf"), "invoice"));
        var vm = new QrCodeViewModel(app.GetSelected, app.Guard, new QrCodeService(app.Messages), app.Messages, app.Log, app.Backup)
        {
            Content = "INV-{FileNameNoExt}",
            SizePoints = 144,
        };

        await vm.ApplyQrCodesCommand.ExecuteAsync(null);

        Assert.Equal("INV-inv42", TestPdfs.DecodeQr(Path.Combine(dir, "inv42_qr.pdf")));
        var row = Assert.Single(vm.Results);
        Assert.Equal((1, "INV-inv42"), (row.CodesDrawn, row.FirstContent));
    }

    [Fact]
    public async Task Metadata_scrub_keeps_the_fields_whose_option_is_unticked()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = "Plans";
        builder.DocumentInformation.Author = "Ann";
        builder.DocumentInformation.Producer = "Maker";
        builder.AddPage(PageSize.A4).AddText("text", 12, new PdfPoint(72, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(Path.Combine(dir, "doc.pdf"), builder.Build());
        app.Select(Path.Combine(dir, "doc.pdf"));
        var vm = new MetadataViewModel(app.GetSelected, app.Guard, new MetadataService(app.Messages), app.Messages, app.Log, app.Backup)
        {
            StripAuthor = false,
        };

        await vm.ScrubMetadataCommand.ExecuteAsync(null);

        using var scrubbed = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, "doc_scrubbed.pdf"));
        Assert.Equal(("Ann", null), (scrubbed.Information.Author, scrubbed.Information.Title));
        Assert.StartsWith("1 files scrubbed, 2 fields removed", vm.LastResultSummary);
    }

    [Fact]
    public async Task Merge_joins_the_page_ranges_in_list_order()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        app.Select(TestPdfs.Create(Path.Combine(dir, "a.pdf"), "A1", "A2", "A3"), TestPdfs.Create(Path.Combine(dir, "b.pdf"), "B1", "B2", "B3", "B4"));
        var vm = new MergeViewModel(app.GetSelected, app.Guard, new MergeService(app.Messages), app.Messages, app.Log);
        vm.RefreshFilesCommand.Execute(null);
        vm.Files[1].PageRange = "2-3";
        vm.MoveUpCommand.Execute(vm.Files[1]);

        await vm.ExecuteMergeCommand.ExecuteAsync(null);

        var pages = TestPdfs.PageTexts(Path.Combine(dir, "merged.pdf"));
        Assert.Equal(new[] { "B2", "B3", "A1", "A2", "A3" }, pages.Select(p => p[..2]));
        Assert.All(pages, p => Assert.Contains(TrialMark, p));
        Assert.StartsWith("2 files merged → merged.pdf", vm.LastResultSummary);
        using var merged = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, "merged.pdf"));
        Assert.True(merged.TryGetBookmarks(out var outline));
        Assert.Equal(new[] { ("b", 1), ("a", 3) }, outline.Roots.OfType<UglyToad.PdfPig.Outline.DocumentBookmarkNode>().Select(m => (m.Title, m.PageNumber)));
    }

    [Fact]
    public async Task Merge_of_a_single_file_only_warns()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        app.Select(TestPdfs.Create(Path.Combine(dir, "a.pdf"), "A1"));
        var vm = new MergeViewModel(app.GetSelected, app.Guard, new MergeService(app.Messages), app.Messages, app.Log);

        await vm.ExecuteMergeCommand.ExecuteAsync(null);

        Assert.True(app.Warned("at least 2 files"));
        Assert.False(File.Exists(Path.Combine(dir, "merged.pdf")));
    }

    [Fact]
    public async Task Optimize_web_profile_downsamples_images_and_drops_metadata_into_a_valid_smaller_file()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        var source = Path.Combine(dir, "doc.pdf");
        using var bitmap = new SKBitmap(1200, 1200);
        bitmap.Erase(SKColors.SteelBlue);
        var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = "Secret Title";
        var page = builder.AddPage(PageSize.A4);
        page.AddJpeg(bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray(), new PdfRectangle(72, 400, 272, 600));
        page.AddText("page", 12, new PdfPoint(72, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(source, builder.Build());
        app.Select(source);
        var vm = new OptimizeViewModel(app.GetSelected, app.Guard, new OptimizeService(app.Messages), app.Messages, app.Log, app.Backup)
        {
            SelectedProfile = OptimizeProfile.Web,
        };

        await vm.ExecuteOptimizeCommand.ExecuteAsync(null);

        var output = Path.Combine(dir, "doc_optimized.pdf");
        var row = Assert.Single(vm.Results);
        Assert.True(row.OptimizedSize < row.OriginalSize, $"{row.OptimizedSize} >= {row.OriginalSize}");
        TestPdfs.AssertSound(output);
        using var optimized = UglyToad.PdfPig.PdfDocument.Open(output);
        Assert.Null(optimized.Information.Title);
        Assert.Equal(200, optimized.GetPage(1).GetImages().Single().WidthInSamples);
        Assert.Contains("page", optimized.GetPage(1).Text);
        Assert.Contains(TrialMark, optimized.GetPage(1).Text);
    }

    [Fact]
    public async Task Optimize_custom_profile_re_encodes_downsampled_images_at_the_chosen_jpeg_quality()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        using var bitmap = new SKBitmap(600, 600);
        for (int y = 0; y < 600; y++)
            for (int x = 0; x < 600; x++)
                bitmap.SetPixel(x, y, new SKColor((byte)(x * y), (byte)(x ^ y), (byte)(x + y)));
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).AddJpeg(bitmap.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray(), new PdfRectangle(72, 400, 272, 600));
        File.WriteAllBytes(Path.Combine(dir, "photo.pdf"), builder.Build());
        app.Select(Path.Combine(dir, "photo.pdf"));
        var vm = new OptimizeViewModel(app.GetSelected, app.Guard, new OptimizeService(app.Messages), app.Messages, app.Log, app.Backup)
        {
            SelectedProfile = OptimizeProfile.Custom,
            ImageDpi = 144,
        };
        int ImageBytes(int quality)
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, $"photo_q{quality}.pdf"));
            return doc.GetPage(1).GetImages().Single().RawMemory.Length;
        }

        foreach (var quality in new[] { 10, 90 })
        {
            vm.JpegQuality = quality;
            vm.OutputSuffix = $"_q{quality}";
            await vm.ExecuteOptimizeCommand.ExecuteAsync(null);
        }

        Assert.True(ImageBytes(10) * 2 < ImageBytes(90), $"{ImageBytes(10)} vs {ImageBytes(90)}");
    }

    [Fact]
    public void Print_layout_run_is_re_queried_when_the_output_name_is_cleared()
    {
        var app = new TrialApp();
        var vm = new ImpositionViewModel(app.GetSelected, app.Guard, new ImpositionService(app.Messages), app.Messages, app.Log);
        int requeried = 0;
        vm.ExecuteImpositionCommand.CanExecuteChanged += (_, _) => requeried++;

        vm.OutputFileName = "";

        Assert.Equal(1, requeried);
        Assert.False(vm.ExecuteImpositionCommand.CanExecute(null));
    }

    [Fact]
    public async Task Tools_with_no_files_selected_only_warn()
    {
        var app = new TrialApp();
        var optimize = new OptimizeViewModel(app.GetSelected, app.Guard, new OptimizeService(app.Messages), app.Messages, app.Log, app.Backup);
        var rename = new RenameViewModel(app.GetSelected, app.Guard, new RenameService(app.Messages), app.Messages, app.Log, new FolderPickerService());
        rename.Patterns[0].FindText = "draft";
        var bates = new BatesViewModel(app.GetSelected, app.Guard, new BatesService(app.Messages), app.Messages, app.Log, app.Backup);
        var qr = new QrCodeViewModel(app.GetSelected, app.Guard, new QrCodeService(app.Messages), app.Messages, app.Log, app.Backup);

        await optimize.ExecuteOptimizeCommand.ExecuteAsync(null);
        await rename.ExecuteRenameCommand.ExecuteAsync(null);
        await bates.ExecuteBatesCommand.ExecuteAsync(null);
        await qr.ApplyQrCodesCommand.ExecuteAsync(null);

        Assert.Equal(4, app.Messages.GetMessages().Count(m => m.Severity == MessageSeverity.Warning && m.Message.Contains("No files selected")));
        Assert.Empty(optimize.Results);
        Assert.Equal(string.Empty, rename.LastResultSummary);
        Assert.False(bates.HasResults);
    }

    [Fact]
    public async Task Form_fill_from_a_data_file_makes_one_pdf_per_row()
    {
        var app = new TrialApp();
        var dir = TestPdfs.Dir();
        app.Select(TestPdfs.CreateForm(Path.Combine(dir, "form.pdf"), "Name"));
        var csv = Path.Combine(dir, "people.csv");
        File.WriteAllText(csv, "who\n# skip me\nAnn\nBob\n");
        var vm = new FormFillViewModel(app.GetSelected, app.Guard, new FormFillService(app.Messages), app.Messages, app.Log, app.Backup)
        {
            FormMode = FormMode.Batch,
        };
        await vm.LoadFieldsCommand.ExecuteAsync(null);

        await vm.ExecuteFillCommand.ExecuteAsync(null);
        Assert.True(app.Warned("Choose a CSV or Excel data file"));

        vm.DataSourcePath = csv;
        vm.LoadCsvColumns();
        vm.Fields[0].MappedColumn = "who";
        await vm.ExecuteFillCommand.ExecuteAsync(null);

        Assert.Equal("who", Assert.Single(vm.CsvColumns));
        Assert.Equal((2, 1), (vm.CsvRowCount, vm.MappedFieldCount));
        Assert.Equal("Ann", TestPdfs.FieldValues(Path.Combine(dir, "form_filled_1.pdf"))["Name"]);
        Assert.Equal("Bob", TestPdfs.FieldValues(Path.Combine(dir, "form_filled_2.pdf"))["Name"]);
    }
}
