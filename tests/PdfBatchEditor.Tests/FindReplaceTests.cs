using System.Diagnostics;
using System.Text.RegularExpressions;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfSharp.Drawing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using PageSize = UglyToad.PdfPig.Content.PageSize;

namespace PdfBatchEditor.Tests;

/// <summary>
/// Find &amp; Replace jobs through FindReplaceService, called as FindReplaceViewModel calls it once
/// LicenseGuard.CanProcess() lets the trial through.
/// </summary>
public class FindReplaceTests
{
    readonly MessageService _messages = new();
    readonly LicenseGuard _guard;
    readonly FindReplaceService _service;

    public FindReplaceTests()
    {
        _guard = new LicenseGuard(new LicenseClientService(new SettingsService(), _messages), _messages);
        Assert.True(_guard.CanProcess());
        _service = new FindReplaceService(_messages);
    }

    static List<PdfFileItem> Items(params string[] paths) => new FileService().LoadFiles(paths);

    static FindReplacePair Pair(string find, string replace, TextFitting fit = TextFitting.Adaptive, string pages = "") =>
        new() { FindText = find, ReplaceText = replace, IsCaseSensitive = true, IsWholeWord = true, TextFitting = fit, PageRange = pages };

    Task<FindReplaceResult?> Execute(List<PdfFileItem> files, params FindReplacePair[] pairs) =>
        _service.ExecuteAsync(files, [.. pairs], OutputMode.AddSuffix, "_replaced", "", false,
            _guard.RequiresWatermark, LicenseGuard.WatermarkText, new Progress<FindReplaceProgress>(), default);

    static string Run(string tool, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public async Task Text_is_replaced_in_the_page_content_case_and_whole_word_aware_within_the_page_range()
    {
        var dir = TestPdfs.Dir();
        var src = TestPdfs.Create(Path.Combine(dir, "deal.pdf"), "ACME sells to acme and ACMEx, ACME Corp", "ACME page two");
        // In a nested form XObject and on the page beside an inline image.
        var drawn = TestPdfs.CreateDrawn(Path.Combine(dir, "drawn.pdf"), "Sold by ACME");

        var preview = await _service.PreviewAsync(Items(src, drawn), [Pair("ACME", "Globex", pages: "1")], new Progress<FindReplaceProgress>(), default);
        var result = await Execute(Items(src, drawn), Pair("ACME", "Globex", pages: "1"));

        Assert.Equal((4, 4, 2), (preview.TotalMatches, result!.TotalReplacements, result.FilesProcessed));
        var pages = TestPdfs.PageTexts(Path.Combine(dir, "deal_replaced.pdf"));
        Assert.Contains("Globex sells to acme and ACMEx, Globex Corp", pages[0]);
        Assert.Contains("ACME page two", pages[1]);
        Assert.Contains("PDF Batch Editor trial mode", pages[0]);
        Assert.DoesNotContain("ACME", Run("pdftotext", "-l", "1", Path.Combine(dir, "deal_replaced.pdf"), "-").Replace("ACMEx", ""));
        Assert.StartsWith("Sold by Globex\n\nSold by Globex\n", Run("pdftotext", Path.Combine(dir, "drawn_replaced.pdf"), "-"));
        Assert.Matches(@"\n\s+1\s+0\s+image\s+2\s+2\s+gray", Run("pdfimages", "-list", Path.Combine(dir, "drawn_replaced.pdf")));
    }

    [Fact]
    public async Task Preserve_width_keeps_the_following_text_in_place_and_none_lets_it_move()
    {
        var dir = TestPdfs.Dir();
        var src = TestPdfs.Create(Path.Combine(dir, "fit.pdf"), "Hello ACME world");
        double WorldX(string path)
        {
            using var doc = PdfDocument.Open(path);
            return doc.GetPage(1).GetWords().First(w => w.Text == "world").BoundingBox.Left;
        }

        await Execute(Items(src), Pair("ACME", "Globex Corporation", TextFitting.PreserveWidth));
        var preserved = WorldX(Path.Combine(dir, "fit_replaced.pdf"));
        await Execute(Items(src), Pair("ACME", "Globex Corporation", TextFitting.None));
        var free = WorldX(Path.Combine(dir, "fit_replaced.pdf"));

        Assert.Equal(WorldX(src), preserved, 0.5);
        Assert.True(free > preserved + 20);
    }

    [Fact]
    public async Task Letters_an_embedded_subset_font_does_not_use_are_written_in_helvetica()
    {
        // The trial watermark's text is in an embedded DejaVu subset that has no Q, Z or X.
        var dir = TestPdfs.Dir();
        var src = TestPdfs.Create(Path.Combine(dir, "plain.pdf"), "nothing to find");
        await Execute(Items(src), Pair("ACME", "Globex"));
        await Execute(Items(Path.Combine(dir, "plain_replaced.pdf")), Pair("mode", "QZX"));

        using var doc = PdfDocument.Open(Path.Combine(dir, "plain_replaced_replaced.pdf"));
        var letters = doc.GetPage(1).Letters.Where(l => "QZX".Contains(l.Value)).ToList();
        Assert.Equal(3, letters.Count);
        Assert.All(letters, l => Assert.Contains("Helvetica", l.FontName));
    }

    [Fact]
    public async Task Bold_underline_strikethrough_and_highlight_are_drawn_on_the_replacement()
    {
        var dir = TestPdfs.Dir();
        var src = TestPdfs.Create(Path.Combine(dir, "fmt.pdf"), "Hello ACME world");
        var pair = Pair("ACME", "Globex");
        (pair.IsBold, pair.IsUnderline, pair.IsStrikethrough, pair.HighlightColor) = (true, true, true, "#FFFF00");
        await Execute(Items(src), pair);

        using var doc = PdfDocument.Open(Path.Combine(dir, "fmt_replaced.pdf"));
        var page = doc.GetPage(1);
        var word = page.GetWords().First(w => w.Text == "Globex");
        Assert.All(word.Letters, l => Assert.Equal(TextRenderingMode.FillThenStroke, l.RenderingMode));
        Assert.All(page.GetWords().First(w => w.Text == "world").Letters, l => Assert.Equal(TextRenderingMode.Fill, l.RenderingMode));
        var box = word.BoundingBox;
        var paths = page.ExperimentalAccess.Paths.Select(p => (p, Box: p.GetBoundingRectangle()!.Value)).ToList();
        Assert.Contains(paths, x => x.p.IsFilled && x.p.FillColor!.ToRGBValues() == (1, 1, 0)
            && x.Box.Left <= box.Left + 1 && x.Box.Right >= box.Right - 1 && x.Box.Bottom < box.Bottom && x.Box.Top > box.Top);
        var lines = paths.Where(x => x.p.IsStroked && Math.Abs(x.Box.Left - box.Left) < 1 && x.Box.Width >= box.Width - 1).Select(x => x.Box.Bottom).ToList();
        Assert.Contains(lines, y => y < word.Letters[0].StartBaseLine.Y);
        Assert.Contains(lines, y => y > box.Bottom + 2 && y < box.Top);
    }

    [Fact]
    public async Task Force_ocr_counts_and_covers_matches_that_are_not_digital_text()
    {
        var dir = TestPdfs.Dir();
        var art = TestPdfs.Create(Path.Combine(dir, "art.pdf"), "INVOICE FROM ACME");
        Run("pdftoppm", "-r", "150", "-png", "-singlefile", art, Path.Combine(dir, "page"));
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        page.AddPng(File.ReadAllBytes(Path.Combine(dir, "page.png")), new PdfRectangle(0, 0, 595, 842));
        page.AddText("Paid to ACME", 14, new PdfPoint(72, 600), font);
        var src = Path.Combine(dir, "scan.pdf");
        File.WriteAllBytes(src, builder.Build());

        var preview = await _service.PreviewAsync(Items(src), [Pair("ACME", "Globex")], new Progress<FindReplaceProgress>(), default, includeOutlined: true);
        var result = await _service.ExecuteAsync(Items(src), [Pair("ACME", "Globex")], OutputMode.AddSuffix, "_replaced", "", false,
            _guard.RequiresWatermark, LicenseGuard.WatermarkText, new Progress<FindReplaceProgress>(), default, includeOutlined: true);

        Assert.Equal((2, 1, 2, 1), (preview.TotalMatches, preview.FileResults[0].PairMatches[0].OutlinedMatchCount,
            result!.TotalReplacements, result.FileResults[0].OutlinedReplacements));
        var output = Path.Combine(dir, "scan_replaced.pdf");
        Run("pdftoppm", "-r", "150", "-png", "-singlefile", output, Path.Combine(dir, "out"));
        var seen = Run("tesseract", Path.Combine(dir, "out.png"), "stdout");
        Assert.Contains("INVOICE FROM Globex", seen);
        Assert.Contains("Paid to Globex", seen);
        Assert.DoesNotContain("ACME", seen);
    }

    [Fact]
    public async Task An_image_is_scanned_replaced_and_extracted()
    {
        var dir = TestPdfs.Dir();
        var pagePdf = TestPdfs.Create(Path.Combine(dir, "art.pdf"), "logo");
        Run("pdftoppm", "-r", "10", "-png", "-singlefile", pagePdf, Path.Combine(dir, "logo"));
        Run("pdftoppm", "-r", "5", "-jpeg", "-singlefile", pagePdf, Path.Combine(dir, "new"));
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).AddPng(File.ReadAllBytes(Path.Combine(dir, "logo.png")), new PdfRectangle(72, 500, 272, 700));
        var src = Path.Combine(dir, "brochure.pdf");
        File.WriteAllBytes(src, builder.Build());

        var images = await _service.ScanImagesAsync(Items(src), new Progress<FindReplaceProgress>(), default, false, false);
        var logo = Assert.Single(images);
        Assert.Equal(("PNG", 83, 117), (logo.DisplayFormat, logo.Width, logo.Height));
        logo.ReplacementImagePath = Path.Combine(dir, "new.jpg");
        logo.FitMode = ImageFitMode.ScaleToFit;
        var result = await _service.ReplaceImagesAsync(images, OutputMode.SaveToFolder, "", Path.Combine(dir, "out"), false,
            _guard.RequiresWatermark, LicenseGuard.WatermarkText, new Progress<FindReplaceProgress>(), default, null, manifestRoot: null);

        Assert.Equal((1, 1), (result!.FilesProcessed, result.TotalReplacements));
        var list = Run("pdfimages", "-list", Path.Combine(dir, "out", "brochure.pdf"));
        Assert.Matches(@"\n\s+1\s+0\s+image\s+42\s+59\s+rgb\s+3\s+8\s+jpeg", list);

        Directory.CreateDirectory(Path.Combine(dir, "x"));
        var extracted = await _service.ExtractImagesAsync(Items(src, Path.Combine(dir, "out", "brochure.pdf")), Path.Combine(dir, "x"), new Progress<FindReplaceProgress>(), default);
        Assert.Equal(2, extracted);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(dir, "x")).Length);
    }

    [Fact]
    public async Task Vector_logos_are_scanned_and_replaced_by_an_image_in_their_box()
    {
        var dir = TestPdfs.Dir();
        var pagePdf = TestPdfs.Create(Path.Combine(dir, "art.pdf"), "logo");
        Run("pdftoppm", "-r", "10", "-png", "-singlefile", pagePdf, Path.Combine(dir, "new"));
        var src = Path.Combine(dir, "letterhead.pdf");
        using (var pdf = new PdfSharp.Pdf.PdfDocument())
        {
            var page = pdf.AddPage();
            var logo = new XForm(pdf, XUnit.FromPoint(80), XUnit.FromPoint(60));
            using (var g = XGraphics.FromForm(logo))
                g.DrawEllipse(XBrushes.Blue, 0, 0, 80, 60);
            var band = new XForm(pdf, XUnit.FromPoint(500), XUnit.FromPoint(40));
            using (var g = XGraphics.FromForm(band))
                g.DrawRectangle(XBrushes.Green, 0, 0, 500, 40);
            using (var g = XGraphics.FromPdfPage(page))
            {
                g.DrawImage(logo, 50, 50);
                g.DrawImage(band, 50, 700);
                var state = g.Save();
                g.DrawEllipse(XBrushes.Red, 400, 50, 60, 60);
                g.Restore(state);
            }
            pdf.Save(src);
        }

        var all = await _service.ScanImagesAsync(Items(src), new Progress<FindReplaceProgress>(), default, true, false);
        var images = await _service.ScanImagesAsync(Items(src), new Progress<FindReplaceProgress>(), default, true, true);
        Assert.Equal(3, all.Count);
        Assert.Equal(["Vector 60×60 pt likely logo p. 1", "Vector 80×60 pt likely logo p. 1"], images.Select(i => $"{i.Label} {i.KindDisplay} {i.PagesDisplay}").Order());
        foreach (var item in images)
            item.ReplacementImagePath = Path.Combine(dir, "new.png");
        var result = await _service.ReplaceImagesAsync(images, OutputMode.AddSuffix, "_logo", "", false,
            _guard.RequiresWatermark, LicenseGuard.WatermarkText, new Progress<FindReplaceProgress>(), default, null, manifestRoot: null);

        Assert.Equal((1, 2), (result!.FilesProcessed, result.TotalReplacements));
        var output = Path.Combine(dir, "letterhead_logo.pdf");
        Assert.Equal(2, Regex.Matches(Run("pdfimages", "-list", output), @"\n\s+1\s+\d\s+image\s+83\s+117\s+rgb").Count);
        using var doc = PdfDocument.Open(output);
        var fills = doc.GetPage(1).ExperimentalAccess.Paths.Where(p => p.IsFilled).Select(p => p.FillColor!.ToRGBValues()).ToList();
        Assert.DoesNotContain((0, 0, 1), fills);
        Assert.DoesNotContain((1, 0, 0), fills);
        Assert.Contains((0, 0.502, 0), fills);
    }

    [Fact]
    public async Task Mail_merge_writes_one_pdf_per_data_row_with_its_values()
    {
        var dir = TestPdfs.Dir();
        var template = TestPdfs.Create(Path.Combine(dir, "letter.pdf"), "Dear [Name], welcome");
        var csv = Path.Combine(dir, "rows.csv");
        await File.WriteAllTextAsync(csv, "Name,City\n# comment row\nAnn,Oslo\nBob,Rome\n\nCy,Lima\n");
        var outDir = Path.Combine(dir, "out");

        var result = await _service.ExecuteBatchMergeAsync(Items(template)[0], csv, [Pair("[Name]", "{Name} of {City}")], outDir,
            "Name", "", _guard.RequiresWatermark, LicenseGuard.WatermarkText, new Progress<FindReplaceProgress>(), default);

        Assert.Equal((3, 3), (result!.FilesProcessed, result.TotalReplacements));
        Assert.Equal(["Ann.pdf", "Bob.pdf", "Cy.pdf"], Directory.GetFiles(outDir).Select(Path.GetFileName).Order());
        Assert.Contains("Dear Bob of Rome, welcome", TestPdfs.PageTexts(Path.Combine(outDir, "Bob.pdf"))[0]);
    }

    [Fact]
    public void Output_paths_follow_the_output_mode()
    {
        var input = Path.Combine("/data", "in", "sub", "a.pdf");
        Assert.Equal(Path.Combine("/data", "in", "sub", "a_x.pdf"), FindReplaceService.ResolveOutputPath(input, OutputMode.AddSuffix, "_x", "/out", true, "/data/in"));
        Assert.Equal(Path.Combine("/out", "sub", "a.pdf"), FindReplaceService.ResolveOutputPath(input, OutputMode.SaveToFolder, "_x", "/out", true, "/data/in"));
        Assert.Equal(Path.Combine("/out", "a.pdf"), FindReplaceService.ResolveOutputPath(input, OutputMode.SaveToFolder, "_x", "/out", false, "/data/in"));
        Assert.Equal(input, FindReplaceService.ResolveOutputPath(input, OutputMode.Overwrite, "_x", "/out", true, "/data/in"));
    }
}
