// Replacement of the PDF SDK Seltevan.PdfEditor: text watermarks, drawn with PDFsharp over the
// chosen pages (position, diagonal rotation, font size, colour, opacity).
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace Seltevan.PdfEditor;

public enum WatermarkPosition { Top, Bottom, Center, Diagonal }

/// <summary>An RGB colour, each part 0..1.</summary>
public readonly record struct PdfColor(double R, double G, double B);

public class PdfWatermarkOptions
{
    public WatermarkPosition Position { get; set; } = WatermarkPosition.Diagonal;
    public double FontSize { get; set; } = 48;
    /// <summary>0 (invisible) .. 1 (opaque).</summary>
    public double Opacity { get; set; } = 0.3;
    public PdfColor TextColor { get; set; } = new(0.5, 0.5, 0.5);
    /// <summary>1-based pages to stamp; null stamps every page.</summary>
    public int[]? PageRange { get; set; }
}

public static class PdfWatermark
{
    public static Task AddTextAsync(string inPath, string outPath, string text, PdfWatermarkOptions o, CancellationToken ct) => Task.Run(() =>
    {
        PdfFonts.Ensure();
        using var doc = PdfReader.Open(inPath, PdfDocumentOpenMode.Modify);
        var font = new XFont("DejaVu Sans", o.FontSize);
        var brush = new XSolidBrush(XColor.FromArgb((int)Math.Round(Math.Clamp(o.Opacity, 0, 1) * 255),
            (int)Math.Round(o.TextColor.R * 255), (int)Math.Round(o.TextColor.G * 255), (int)Math.Round(o.TextColor.B * 255)));
        for (int i = 0; i < doc.PageCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (o.PageRange != null && !o.PageRange.Contains(i + 1)) continue;
            var page = doc.Pages[i];
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            double w = page.Width.Point, h = page.Height.Point, margin = 36;
            var size = gfx.MeasureString(text, font);
            // Text wider than the page (or its diagonal) is scaled down to fit inside the margins.
            double room = (o.Position == WatermarkPosition.Diagonal ? Math.Sqrt(w * w + h * h) : w) - 2 * margin;
            var pageFont = size.Width > room ? new XFont("DejaVu Sans", o.FontSize * room / size.Width) : font;
            // The text is drawn centred on its anchor point; Top/Bottom keep it a margin from the edge.
            var (x, y) = o.Position switch
            {
                WatermarkPosition.Top => (w / 2, margin + size.Height / 2),
                WatermarkPosition.Bottom => (w / 2, h - margin - size.Height / 2),
                _ => (w / 2, h / 2),
            };
            gfx.TranslateTransform(x, y);
            if (o.Position == WatermarkPosition.Diagonal)
                gfx.RotateTransform(-Math.Atan2(h, w) * 180 / Math.PI);
            gfx.DrawString(text, pageFont, brush, new XPoint(0, 0), XStringFormats.Center);
        }
        File.WriteAllBytes(outPath, PdfRewrite.SaveKeepingMetadata(doc, File.ReadAllBytes(inPath)));
    }, ct);
}
