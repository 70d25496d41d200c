// Replacement of the PDF SDK Seltevan.PdfEditor: Bates numbering drawn with PDFsharp, with an optional
// confidentiality label and a QR code of the number; numbering continues across files through the result.
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace Seltevan.PdfEditor;

public enum BatesStampPosition { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }

/// <summary>A QR code of the page's Bates number, drawn next to it.</summary>
public class BatesQrCodeOptions
{
    public double SizePoints { get; set; } = 36;
}

public class BatesStampOptions
{
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public int StartNumber { get; set; } = 1;
    public int Digits { get; set; } = 6;
    public BatesStampPosition Position { get; set; } = BatesStampPosition.BottomRight;
    public float FontSize { get; set; } = 10;
    public float MarginInches { get; set; } = 0.5f;
    public string? ConfidentialityLabel { get; set; }
    public bool SkipFirstPage { get; set; }
    /// <summary>When the first page is skipped, it still uses up a number.</summary>
    public bool CounterAdvancesOnSkippedPages { get; set; }
    public bool AllowSignedInput { get; set; }
    public BatesQrCodeOptions? QrCode { get; set; }
}

public class BatesStampResult
{
    public int FirstNumber { get; set; }
    /// <summary>The last number used; the next file starts at LastNumber + 1.</summary>
    public int LastNumber { get; set; }
    public int PagesStamped { get; set; }
}

public static class PdfBatesStamp
{
    public static Task<BatesStampResult> ApplyBatesStampAsync(string inPath, string outPath, BatesStampOptions o, CancellationToken ct) => Task.Run(() =>
    {
        PdfFonts.Ensure();
        using var doc = PdfReader.Open(inPath, PdfDocumentOpenMode.Modify);
        PdfQrStamp.RefuseSigned(doc, o.AllowSignedInput);
        var result = new BatesStampResult { FirstNumber = o.StartNumber };
        var font = new XFont("DejaVu Sans", o.FontSize);
        double m = o.MarginInches * 72, lineH = o.FontSize * 1.3;
        int next = o.StartNumber;
        for (int i = 0; i < doc.PageCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (i == 0 && o.SkipFirstPage)
            {
                if (o.CounterAdvancesOnSkippedPages) next++;
                continue;
            }
            if (result.PagesStamped == 0) result.FirstNumber = next;
            var text = o.Prefix + next.ToString().PadLeft(o.Digits, '0') + o.Suffix;
            var page = doc.Pages[i];
            double w = page.Width.Point, h = page.Height.Point;
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            bool top = o.Position <= BatesStampPosition.TopRight;
            var column = (int)o.Position % 3; // 0 left, 1 centre, 2 right
            var format = column switch { 0 => XStringFormats.TopLeft, 1 => XStringFormats.TopCenter, _ => XStringFormats.TopRight };
            double x = column switch { 0 => m, 1 => w / 2, _ => w - m };
            // Lines stack away from the page edge: number nearest the edge, then the label, then the QR code.
            var lines = new List<string> { text };
            if (!string.IsNullOrEmpty(o.ConfidentialityLabel)) lines.Add(o.ConfidentialityLabel);
            for (int l = 0; l < lines.Count; l++)
                gfx.DrawString(lines[l], font, XBrushes.Black, x, top ? m + l * lineH : h - m - (l + 1) * lineH, format);
            if (o.QrCode != null)
            {
                double s = o.QrCode.SizePoints, qx = column switch { 0 => m, 1 => (w - s) / 2, _ => w - m - s };
                double qy = top ? m + lines.Count * lineH : h - m - lines.Count * lineH - s;
                PdfQrStamp.DrawCode(gfx, BarcodeType.QRCode, text, QrErrorCorrection.Medium, qx, qy, s);
            }
            next++;
            result.PagesStamped++;
        }
        result.LastNumber = next - 1;
        File.WriteAllBytes(outPath, PdfRewrite.SaveKeepingMetadata(doc, File.ReadAllBytes(inPath)));
        return result;
    }, ct);
}
