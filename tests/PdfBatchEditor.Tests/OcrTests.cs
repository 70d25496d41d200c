using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfSharp.Drawing;
using Seltevan.PdfOcr;
using Seltevan.PdfOcr.Apple;
using SkiaSharp;

namespace PdfBatchEditor.Tests;

public class OcrTests
{
    /// <summary>A 150 dpi scan of a letter page (1275x1650 px) with one line of words, baseline at y=300 px from x=150.</summary>
    private static byte[] ScanPng(string words)
    {
        using var bitmap = new SKBitmap(1275, 1650);
        using var canvas = new SKCanvas(bitmap);
        using var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 60);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.Clear(SKColors.White);
        canvas.DrawText(words, 150, 300, SKTextAlign.Left, font, paint);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    private static string PdfToText(string path) => TestPdfs.Run("pdftotext", path, "-").Output;

    /// <summary>A letter page that is only the scan image.</summary>
    private static PdfFileItem ScannedPdf(string dir, string name, string words)
    {
        var path = Path.Combine(dir, name);
        using var doc = new PdfSharp.Pdf.PdfDocument { Options = { NoCompression = true } };
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(612);
        page.Height = XUnit.FromPoint(792);
        using (var gfx = XGraphics.FromPdfPage(page))
        using (var image = XImage.FromStream(new MemoryStream(ScanPng(words))))
            gfx.DrawImage(image, 0, 0, 612, 792);
        doc.Save(path);
        return new PdfFileItem { Name = name, FullPath = path, Folder = dir, SourceRoot = dir };
    }

    /// <summary>Runs the job as MakeSearchableViewModel does with its defaults (300 dpi, "eng", suffix).</summary>
    private static Task<MakeSearchableBatchResult> MakeSearchable(params PdfFileItem[] files)
        => new MakeSearchableService(new MessageService()).ExecuteAsync([.. files], OutputMode.AddSuffix, "_searchable",
            "", true, 300, ["eng"], 0.6, new Progress<MakeSearchableProgress>(), CancellationToken.None);

    [Fact]
    public async Task Make_searchable_puts_the_scanned_words_into_the_text()
    {
        var dir = TestPdfs.Dir();
        var scan = ScannedPdf(dir, "scan.pdf", "Invoice 2024 Total");
        Assert.Equal("", PdfToText(scan.FullPath).Trim());

        var result = await MakeSearchable(scan);

        Assert.Equal(1, result.FilesProcessed);
        Assert.Equal(1, result.TotalPagesOcrd);
        Assert.Contains("Invoice 2024 Total", PdfToText(Path.Combine(dir, "scan_searchable.pdf")));
        TestPdfs.AssertSound(Path.Combine(dir, "scan_searchable.pdf"));
    }

    [Fact]
    public async Task Digital_files_are_copied_and_a_scan_without_words_is_flagged()
    {
        var dir = TestPdfs.Dir();
        var digital = TestPdfs.Create(Path.Combine(dir, "digital.pdf"), "Already text");
        var blank = ScannedPdf(dir, "blank.pdf", "");

        var result = await MakeSearchable(new PdfFileItem { Name = "digital.pdf", FullPath = digital, Folder = dir, SourceRoot = dir }, blank);

        Assert.Equal(1, result.FilesSkippedAsDigital);
        Assert.True(result.FileResults[0].WasShortCircuited);
        Assert.Equal(["Already text"], TestPdfs.PageTexts(Path.Combine(dir, "digital_searchable.pdf")));
        Assert.True(result.FileResults[1].HasZeroWordWarning);
        Assert.Equal(File.ReadAllBytes(blank.FullPath), File.ReadAllBytes(Path.Combine(dir, "blank_searchable.pdf")));
    }

    [Fact]
    public async Task Vision_provider_gives_the_words_with_top_left_pixel_boxes()
    {
        var page = await new VisionOcrProvider().RecognizeAsync(new MemoryStream(ScanPng("Invoice 2024 Total")),
            new OcrOptions { Languages = ["eng"] }, CancellationToken.None);

        Assert.Equal(["Invoice", "2024", "Total"], page.Words.Select(w => w.Text));
        var invoice = page.Words[0];
        Assert.InRange(invoice.X, 140, 165);
        Assert.InRange(invoice.Y, 240, 270);
        Assert.InRange(invoice.Y + invoice.Height, 295, 310);
        Assert.True(page.Words[1].X > invoice.X + invoice.Width);
        Assert.InRange(page.AverageConfidence, 0.5, 1);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new VisionOcrProvider().RecognizeAsync(new MemoryStream([1, 2, 3]),
            new OcrOptions { Languages = ["eng"] }, CancellationToken.None));
        Assert.Equal("Could not decode the page image.", error.Message);
    }

    /// <summary>A provider that gives the same words for any page image.</summary>
    private sealed class FixedWords(params OcrWord[] words) : IOcrProvider
    {
        public Task<OcrPageOutput> RecognizeAsync(Stream pageImage, OcrOptions opts, CancellationToken ct)
            => Task.FromResult(new OcrPageOutput { Words = words });
    }

    [Fact]
    public void Recognized_line_reads_left_to_right_when_a_word_on_the_right_sits_a_little_higher()
    {
        var words = new OcrProviderTextRecognizer(new FixedWords(
            new OcrWord { Text = "Invoice", X = 150, Y = 250, Width = 200, Height = 50 },
            new OcrWord { Text = "Total", X = 400, Y = 246, Width = 150, Height = 50 })).Recognize([], 1275, 1650, "eng");

        Assert.Equal([("Invoice", 0), ("Total", 0)], words.Select(w => (w.Text, w.LineIndex)));
    }

    [Fact]
    public async Task Rasterizer_gives_the_page_count_and_a_png_of_the_page_size_at_the_asked_dpi()
    {
        var pdf = TestPdfs.Create(Path.Combine(TestPdfs.Dir(), "a4.pdf"), "one", "two");
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(pdf))
        {
            doc.Pages[1].Rotate = 90;
            doc.Save(pdf);
        }
        var rasterizer = new ApplePdfRasterizer();

        var page = await rasterizer.RasterizePageAsync(pdf, 1, 100, CancellationToken.None);
        var turned = await rasterizer.RasterizePageAsync(pdf, 2, 100, CancellationToken.None);

        Assert.Equal(2, rasterizer.GetPageCount(pdf));
        using var bitmap = SKBitmap.Decode(page.ImageData);
        // A4 is 595x842 pt: at 100 dpi 826x1169 px, and 1169x826 px turned a quarter.
        Assert.Equal((826, 1169), (bitmap.Width, bitmap.Height));
        Assert.Equal((826, 1169, 100, 100), (page.Width, page.Height, page.DpiX, page.DpiY));
        Assert.Equal((1169, 826, 100, 100), (turned.Width, turned.Height, turned.DpiX, turned.DpiY));
    }
}
