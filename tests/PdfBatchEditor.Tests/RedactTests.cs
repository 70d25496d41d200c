using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Tests;

/// <summary>
/// Redaction run through RedactViewModel's commands in the no-licence trial state.
/// </summary>
public class RedactTests
{
    readonly MessageService _messages = new();
    readonly List<PdfFileItem> _selected = [];
    readonly RedactViewModel _vm;

    public RedactTests()
    {
        var settings = new SettingsService();
        _vm = new RedactViewModel(() => _selected.ToList(), new LicenseGuard(new LicenseClientService(settings, _messages), _messages),
            new RedactService(_messages), _messages, new OperationLogService(settings), new BackupService(settings));
    }

    [Fact]
    public async Task Matches_are_taken_out_of_the_text_black_boxed_or_replaced()
    {
        var dir = TestPdfs.Dir();
        // drawn.pdf: the SSN in a nested form XObject and on the page beside an inline image.
        _selected.AddRange(new FileService().LoadFiles([TestPdfs.Create(Path.Combine(dir, "hr.pdf"), "SSN 123-45-6789 on file", "Call 555-123-4567"),
            TestPdfs.CreateDrawn(Path.Combine(dir, "drawn.pdf"), "SSN 555-66-7777")]));
        var ssn = _vm.Patterns.Single(p => p.Label == "Social Security number");
        ssn.IsEnabled = true;

        await _vm.ExecuteRedactCommand.ExecuteAsync(null);

        var pages = TestPdfs.PageTexts(Path.Combine(dir, "hr_redacted.pdf"));
        Assert.DoesNotContain("123-45-6789", pages[0]);
        Assert.Contains("SSN", pages[0]);
        Assert.Contains("on file", pages[0]);
        Assert.Contains("555-123-4567", pages[1]);
        Assert.Equal(3, ssn.MatchCount);
        Assert.StartsWith("3 redactions in 2 files", _vm.LastResultSummary);
        var drawn = Path.Combine(dir, "drawn_redacted.pdf");
        Assert.StartsWith("SSN\n\nSSN\n", TestPdfs.Run("pdftotext", drawn, "-").Output);
        Assert.Matches(@"\n\s+1\s+0\s+image\s+2\s+2\s+gray", TestPdfs.Run("pdfimages", "-list", drawn).Output);
        using (var doc = UglyToad.PdfPig.PdfDocument.Open(drawn))
            Assert.Equal(2, doc.GetPage(1).ExperimentalAccess.Paths.Count(p => p.IsFilled && p.FillColor!.ToRGBValues() == (0, 0, 0)));

        _vm.IsReplaceTextStyle = true;
        await _vm.ExecuteRedactCommand.ExecuteAsync(null);

        Assert.Contains("SSN [REDACTED] on file", TestPdfs.PageTexts(Path.Combine(dir, "hr_redacted.pdf"))[0]);
        Assert.StartsWith("SSN [REDACTED]\n\nSSN [REDACTED]\n", TestPdfs.Run("pdftotext", drawn, "-").Output);
    }

    [Fact]
    public async Task Without_an_enabled_pattern_nothing_is_written_and_a_warning_says_why()
    {
        var dir = TestPdfs.Dir();
        _selected.AddRange(new FileService().LoadFiles([TestPdfs.Create(Path.Combine(dir, "hr.pdf"), "SSN 123-45-6789")]));

        await _vm.ExecuteRedactCommand.ExecuteAsync(null);

        Assert.False(File.Exists(Path.Combine(dir, "hr_redacted.pdf")));
        Assert.Contains(_messages.GetMessages(), m => m.Severity == MessageSeverity.Warning && m.Message.Contains("No redaction patterns enabled"));
    }
}
