using System.Globalization;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Tests;

/// <summary>The rules the Security, Rename and Bates jobs and the run logs rest on, through their services.</summary>
public class ToolServicesTests
{

    static RenamePattern Pattern(string find, string replace, bool regex = false, bool replaceRegex = false, bool enabled = true) =>
        new() { FindText = find, ReplaceText = replace, IsRegex = regex, IsReplaceRegex = replaceRegex, IsEnabled = enabled };

    [Fact]
    public void Rename_patterns_apply_in_order_literally_unless_marked_regex_then_their_flags()
    {
        Assert.Equal("a_b$1.pdf", RenameService.ApplyPatterns("a.b.pdf", [Pattern("a.b", "a_b$1")]));
        Assert.Equal("2024-report.pdf", RenameService.ApplyPatterns("report-2024.pdf", [Pattern(@"(\w+)-(\d+)", "$2-$1", regex: true, replaceRegex: true)]));
        Assert.Equal("c.pdf", RenameService.ApplyPatterns("a.pdf", [Pattern("a", "b"), Pattern("b", "c"), Pattern("c", "z", enabled: false)]));

        string Flagged(string name, bool sep = false, bool upper = false, bool lower = false, bool cap = false) => RenameService.ApplyPatterns(name,
            [new RenamePattern { FindText = "draft", ReplaceText = "final", RemoveSeparators = sep, ToUpper = upper, ToLower = lower, Capitalize = cap }]);
        Assert.Equal("REPORT_FINAL.pdf", Flagged("report_draft.pdf", upper: true));
        Assert.Equal("my report_final.PDF", Flagged("My Report_draft.PDF", lower: true));
        Assert.Equal("Q1 Report-Final.pdf", Flagged("q1 report-draft.pdf", cap: true));
        Assert.Equal("ReportFinalV2.pdf", Flagged("report_draft.v2.pdf", sep: true, cap: true));
    }

    [Fact]
    public void Common_root_is_the_deepest_folder_holding_every_file()
    {
        var dir = TestPdfs.Dir();
        PdfFileItem At(string rel) => new() { FullPath = Path.Combine(dir, rel) };

        Assert.Equal(dir, RenameService.ComputeCommonRoot([At("x/a/1.pdf"), At("x2/2.pdf")]));
        Assert.Equal(Path.Combine(dir, "x"), RenameService.ComputeCommonRoot([At("x/a/1.pdf"), At("x/b/c/2.pdf")]));
        Assert.Equal(string.Empty, RenameService.ComputeCommonRoot([]));
    }

    [Fact]
    public async Task Rename_in_place_moves_the_file_and_never_replaces_an_existing_one()
    {
        var dir = TestPdfs.Dir();
        var files = TestPdfs.Items(TestPdfs.Create(Path.Combine(dir, "v1_a.pdf"), "a"), TestPdfs.Create(Path.Combine(dir, "v1_b.pdf"), "b"));
        TestPdfs.Create(Path.Combine(dir, "v2_b.pdf"), "taken");
        var messages = new MessageService();

        var result = await new RenameService(messages).ExecuteAsync(files, [Pattern("v1", "v2")], OutputMode.Overwrite, "", false, new Progress<RenameProgress>(), default);

        Assert.Equal((1, 1), (result.FilesRenamed, result.FilesFailed));
        Assert.False(File.Exists(Path.Combine(dir, "v1_a.pdf")));
        Assert.Contains("a", TestPdfs.PageTexts(Path.Combine(dir, "v2_a.pdf"))[0]);
        Assert.Contains("taken", TestPdfs.PageTexts(Path.Combine(dir, "v2_b.pdf"))[0]);
    }

    [Fact]
    public async Task Encryption_grants_only_the_chosen_permissions()
    {
        var dir = TestPdfs.Dir();
        var files = TestPdfs.Items(TestPdfs.Create(Path.Combine(dir, "doc.pdf"), "text"));

        await new SecurityService(new MessageService()).EncryptAsync(files, "u1", "o1", PdfPermissionFlags.Print,
            OutputMode.SaveToFolder, "", Path.Combine(dir, "out"), false, false, "", new Progress<SecurityProgress>(), default);

        var report = TestPdfs.Run("qpdf", "--show-encryption", "--password=u1", Path.Combine(dir, "out", "doc.pdf")).Output;
        Assert.Contains("print low resolution: allowed", report);
        Assert.Contains("extract for any purpose: not allowed", report);
        Assert.Contains("modify other: not allowed", report);
    }

    [Fact]
    public async Task Bates_counter_skips_past_a_failing_file_without_using_numbers()
    {
        var dir = TestPdfs.Dir();
        var bad = Path.Combine(dir, "bad.pdf");
        File.WriteAllText(bad, "not a pdf");
        var files = TestPdfs.Items(TestPdfs.Create(Path.Combine(dir, "a.pdf"), "a1", "a2"));
        files.Add(new PdfFileItem { Name = "bad.pdf", FullPath = bad, SourceRoot = dir });
        files.AddRange(TestPdfs.Items(TestPdfs.Create(Path.Combine(dir, "c.pdf"), "c1")));

        var result = await new BatesService(new MessageService()).ExecuteAsync(files, "X", "", 7, 3, BatesPosition.TopLeft, 10, 0.5, "",
            false, false, false, OutputMode.AddSuffix, "_n", "", false, false, "", new Progress<BatesProgress>(), default, false);

        Assert.Equal((2, 1, 7, 9), (result.FilesProcessed, result.FilesFailed, result.FirstNumber, result.LastNumber));
        Assert.Contains("X009", TestPdfs.PageTexts(Path.Combine(dir, "c_n.pdf"))[0]);
    }

    [Fact]
    public void Run_log_numbers_keep_a_decimal_point_under_a_comma_locale()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var path = new OperationLogService(new SettingsService()).LogWatermark([], "DRAFT", WatermarkPlacement.Center, 40.5, 0.3, "#808080", "",
                OutputMode.AddSuffix, "_wm", "", false, false, new WatermarkResult { Elapsed = TimeSpan.FromSeconds(2.5) });

            var lines = File.ReadAllLines(path);
            Assert.Contains("Parameters,Font Size,40.5", lines);
            Assert.Contains("Parameters,Opacity,0.30", lines);
            Assert.Contains("Parameters,Duration,2.5s", lines);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
