// Replacement of the OCR core Seltevan.PdfOcr: the make-searchable pipeline. Every page without text is
// rasterized with the given rasterizer and recognized with the given provider; the words get an invisible
// text layer (text render mode 3) at their boxes, mapped from pixels to points, written with PDFsharp.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Seltevan.PdfOcr;

public static class PdfOcr
{
    private const string FontKey = "/FOcr";

    /// <summary>
    /// Writes <paramref name="outPath"/> with a text layer on the pages that had no text; with no words
    /// recognized it is a copy of <paramref name="inPath"/>.
    /// </summary>
    public static async Task<OcrDocumentResult> MakeSearchableAsync(string inPath, string outPath, OcrOptions o,
        IProgress<OcrProgress> p, IOcrProvider provider, IPdfRasterizer rasterizer, CancellationToken ct)
    {
        var result = new OcrDocumentResult();
        using var doc = PdfReader.Open(new MemoryStream(File.ReadAllBytes(inPath)), PdfDocumentOpenMode.Modify);
        var total = doc.PageCount;
        PdfDictionary? font = null;
        double confSum = 0;
        var wordCount = 0;

        for (var n = 1; n <= total; n++)
        {
            ct.ThrowIfCancellationRequested();
            var page = doc.Pages[n - 1];
            if (ContentReader.ReadContent(page).OfType<COperator>().Any(op => op.OpCode.OpCodeName
                    is OpCodeName.Tj or OpCodeName.TJ or OpCodeName.QuoteSingle or OpCodeName.QuoteDouble))
            {
                result.PagesSkipped++;
                result.Pages.Add(new OcrPageResult { PageNumber = n });
                continue;
            }

            p.Report(new OcrProgress { PageNumber = n, TotalPages = total, Phase = "Rasterizing" });
            var image = await rasterizer.RasterizePageAsync(inPath, n, o.DpiForRasterization, ct);
            p.Report(new OcrProgress { PageNumber = n, TotalPages = total, Phase = "Recognizing" });
            OcrPageOutput output;
            using (image.ImageData)
                output = await provider.RecognizeAsync(image.ImageData, o, ct);

            var words = output.Words
                .Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Confidence >= o.MinConfidenceToInclude)
                .ToList();
            if (words.Count > 0)
            {
                font ??= CreateFont(doc);
                AddTextLayer(page, font, words, image);
            }

            result.PagesProcessed++;
            result.Pages.Add(new OcrPageResult
            {
                PageNumber = n,
                WasOcrd = true,
                WordCount = words.Count,
                Confidence = words.Count > 0 ? words.Average(w => w.Confidence) : 0,
            });
            confSum += words.Sum(w => w.Confidence);
            wordCount += words.Count;
        }

        p.Report(new OcrProgress { PageNumber = total, TotalPages = total, Phase = "Writing" });
        // The text layer is already compressed (see Zipped); PDFsharp compresses nothing more.
        doc.Options.CompressContentStreams = false;
        if (wordCount > 0)
            doc.Save(outPath);
        else if (!string.Equals(Path.GetFullPath(inPath), Path.GetFullPath(outPath), StringComparison.Ordinal))
            File.Copy(inPath, outPath, overwrite: true);
        result.AverageConfidence = wordCount > 0 ? confSum / wordCount : 0;
        return result;
    }

    /// <summary>Standard Helvetica (not embedded) whose glyphs all advance 0.5 em, so Tz can fit any word to its box.</summary>
    private static PdfDictionary CreateFont(PdfDocument doc)
    {
        var font = new PdfDictionary(doc);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        font.Elements.SetInteger("/FirstChar", 32);
        font.Elements.SetInteger("/LastChar", 255);
        var widths = new PdfArray(doc);
        for (var c = 32; c <= 255; c++)
            widths.Elements.Add(new PdfInteger(500));
        font.Elements["/Widths"] = widths;
        doc.Internals.AddObject(font);
        return font;
    }

    private static void AddTextLayer(PdfPage page, PdfDictionary font, List<OcrWord> words, RasterizedPage image)
    {
        var fonts = page.Resources.Elements.GetDictionary("/Font");
        if (fonts == null)
        {
            fonts = new PdfDictionary(page.Owner);
            page.Resources.Elements["/Font"] = fonts;
        }
        fonts.Elements.SetReference(FontKey, font);

        // Page pixels (top-left origin, as displayed) -> displayed points -> user space of the media box.
        var mb = page.MediaBox;
        double w = mb.Width, h = mb.Height;
        var rotate = (page.Rotate % 360 + 360) % 360;
        var displayedHeight = rotate % 180 == 0 ? h : w;
        var rotation = rotate switch
        {
            90 => $"0 1 -1 0 {F(w)} 0",
            180 => $"-1 0 0 -1 {F(w)} {F(h)}",
            270 => $"0 -1 1 0 0 {F(h)}",
            _ => "1 0 0 1 0 0",
        };
        double sx = 72d / image.DpiX, sy = 72d / image.DpiY;

        var sb = new StringBuilder($"q 1 0 0 1 {F(mb.X1)} {F(mb.Y1)} cm {rotation} cm BT 3 Tr\n");
        foreach (var word in words.Where(x => x.Width > 0 && x.Height > 0))
        {
            var size = word.Height * sy;
            var scale = 100 * word.Width * sx / (0.5 * size * word.Text.Length);
            var baseline = displayedHeight - (word.Y + word.Height) * sy;
            var hex = Convert.ToHexString(Encoding.Latin1.GetBytes(word.Text));
            sb.Append($"{FontKey} {F(size)} Tf {F(scale)} Tz 1 0 0 1 {F(word.X * sx)} {F(baseline)} Tm <{hex}> Tj\n");
        }
        sb.Append("ET Q\n");

        Zipped(page.Contents.PrependContent(), "q\n");
        Zipped(page.Contents.AppendContent(), "Q\n" + sb);
    }

    /// <summary>Gives the content stream the text Flate-compressed by .NET's zlib writer (PDFsharp's own Flate output
    /// lacks the final block, and qpdf warns).</summary>
    private static void Zipped(PdfDictionary content, string text)
    {
        var zipped = new MemoryStream();
        using (var z = new ZLibStream(zipped, CompressionLevel.SmallestSize))
            z.Write(Encoding.ASCII.GetBytes(text));
        content.CreateStream(zipped.ToArray());
        content.Elements.SetName("/Filter", "/FlateDecode");
    }

    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
