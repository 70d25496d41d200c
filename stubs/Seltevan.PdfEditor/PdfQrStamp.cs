// Replacement of the PDF SDK Seltevan.PdfEditor: QR codes (QRCoder) and Code 128 barcodes (ZXing.Net)
// drawn as vector modules with PDFsharp, with per-file/per-page placeholders and a scan-size check.
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using QRCoder;

namespace Seltevan.PdfEditor;

public enum BarcodeType { QRCode, Code128 }

public enum QrPosition { TopLeft, TopRight, BottomLeft, BottomRight }

public enum QrErrorCorrection { Low, Medium, Quartile, High }

public enum QrPageSelection { AllPages, FirstPage, LastPage }

public class QrAppearance
{
    public BarcodeType BarcodeType { get; set; }
    public double SizePoints { get; set; } = 72;
    public QrErrorCorrection ErrorCorrection { get; set; } = QrErrorCorrection.Medium;
}

public class QrStampOptions : QrAppearance
{
    /// <summary>Text to encode; {FileNameNoExt}, {FileName}, {PageCount}, {Page}, {Date}, {InputSha256} are filled per page.</summary>
    public string Content { get; set; } = string.Empty;
    public QrPosition Position { get; set; } = QrPosition.BottomRight;
    public double MarginInches { get; set; } = 0.5;
    public QrPageSelection Pages { get; set; }
    /// <summary>1-based pages; when set it wins over <see cref="Pages"/>.</summary>
    public int[]? PageRange { get; set; }
    public string? Caption { get; set; }
    public string FileName { get; set; } = string.Empty;
    public bool AllowSignedInput { get; set; }
}

public class QrStampResult
{
    public int CodesDrawn { get; set; }
    public string FirstContent { get; set; } = string.Empty;
}

public class QrValidationResult
{
    public bool IsValid { get; set; }
    public int Version { get; set; }
    public double ModuleSizeMm { get; set; }
    public double MinimumSizePoints { get; set; }
    public string? Warning { get; set; }
    public string? Message { get; set; }
}

public static class PdfQrStamp
{
    // Smallest module (QR) or bar (Code 128) that common scanners read reliably in print.
    private const double MinQrModuleMm = 0.5, MinBarMm = 0.25;

    public static Task<QrStampResult> ApplyQrStampAsync(string inPath, string outPath, QrStampOptions o, CancellationToken ct) => Task.Run(() =>
    {
        PdfFonts.Ensure();
        var result = new QrStampResult();
        using var doc = PdfReader.Open(inPath, PdfDocumentOpenMode.Modify);
        RefuseSigned(doc, o.AllowSignedInput);
        var fileName = string.IsNullOrEmpty(o.FileName) ? Path.GetFileName(inPath) : o.FileName;
        var input = File.ReadAllBytes(inPath);
        var sha = Convert.ToHexStringLower(SHA256.HashData(input));
        var date = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        int n = doc.PageCount;
        for (int i = 0; i < n; i++)
        {
            ct.ThrowIfCancellationRequested();
            bool selected = o.PageRange != null ? o.PageRange.Contains(i + 1) : o.Pages switch
            {
                QrPageSelection.FirstPage => i == 0,
                QrPageSelection.LastPage => i == n - 1,
                _ => true,
            };
            if (!selected) continue;
            string Fill(string s) => s
                .Replace("{FileNameNoExt}", Path.GetFileNameWithoutExtension(fileName), StringComparison.OrdinalIgnoreCase)
                .Replace("{FileName}", fileName, StringComparison.OrdinalIgnoreCase)
                .Replace("{PageCount}", n.ToString(), StringComparison.OrdinalIgnoreCase)
                .Replace("{Page}", (i + 1).ToString(), StringComparison.OrdinalIgnoreCase)
                .Replace("{Date}", date, StringComparison.OrdinalIgnoreCase)
                .Replace("{InputSha256}", sha, StringComparison.OrdinalIgnoreCase);
            var content = Fill(o.Content);
            var page = doc.Pages[i];
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            double m = o.MarginInches * 72, w = o.SizePoints, h = o.BarcodeType == BarcodeType.Code128 ? w / 3 : w;
            double captionH = string.IsNullOrEmpty(o.Caption) ? 0 : 10;
            bool left = o.Position is QrPosition.TopLeft or QrPosition.BottomLeft;
            bool top = o.Position is QrPosition.TopLeft or QrPosition.TopRight;
            double x = left ? m : page.Width.Point - m - w;
            double y = top ? m : page.Height.Point - m - h - captionH;
            DrawCode(gfx, o.BarcodeType, content, o.ErrorCorrection, x, y, w);
            if (captionH > 0)
                gfx.DrawString(Fill(o.Caption!), new XFont("DejaVu Sans", 7), XBrushes.Black,
                    new XRect(x - w, y + h, 3 * w, captionH), XStringFormats.Center);
            if (result.CodesDrawn++ == 0) result.FirstContent = content;
        }
        File.WriteAllBytes(outPath, PdfRewrite.SaveKeepingMetadata(doc, input));
        return result;
    }, ct);

    /// <summary>Checks that the content encodes and that the modules or bars are large enough at this size.</summary>
    public static QrValidationResult Validate(string content, QrAppearance a)
    {
        bool qr = a.BarcodeType != BarcodeType.Code128;
        int version = 0, modules;
        if (qr)
        {
            using var data = new QRCodeGenerator().CreateQrCode(content, Ecc(a.ErrorCorrection));
            version = data.Version;
            modules = data.ModuleMatrix.Count; // includes the 4-module quiet zone on each side
        }
        else modules = new ZXing.OneD.Code128Writer().encode(content).Length + 20; // plus 10-module quiet zones
        double moduleMm = a.SizePoints / modules * 25.4 / 72;
        double minPt = modules * (qr ? MinQrModuleMm : MinBarMm) * 72 / 25.4;
        bool ok = a.SizePoints >= minPt;
        return new QrValidationResult
        {
            IsValid = ok,
            Version = version,
            ModuleSizeMm = moduleMm,
            MinimumSizePoints = minPt,
            Warning = ok && version >= 10 ? $"Dense code (version {version}): shorter content scans more easily." : null,
            Message = ok ? null : $"Too small to scan: {moduleMm:0.##} mm {(qr ? "modules" : "bars")}; use at least {Math.Ceiling(minPt)} pt.",
        };
    }

    /// <summary>Draws a QR code (size × size) or a Code 128 barcode (size × size/3) with its top-left corner at (x, y).</summary>
    internal static void DrawCode(XGraphics gfx, BarcodeType type, string content, QrErrorCorrection ecc, double x, double y, double size)
    {
        if (type == BarcodeType.Code128)
        {
            var bars = new ZXing.OneD.Code128Writer().encode(content);
            double bw = size / (bars.Length + 20);
            for (int i = 0; i < bars.Length; i++)
                if (bars[i]) gfx.DrawRectangle(XBrushes.Black, x + (i + 10) * bw, y, bw, size / 3);
            return;
        }
        using var data = new QRCodeGenerator().CreateQrCode(content, Ecc(ecc));
        var matrix = data.ModuleMatrix;
        double mod = size / matrix.Count;
        gfx.DrawRectangle(XBrushes.White, x, y, size, size);
        for (int r = 0; r < matrix.Count; r++)
            for (int c = 0; c < matrix.Count; c++)
                if (matrix[r][c]) gfx.DrawRectangle(XBrushes.Black, x + c * mod, y + r * mod, mod, mod);
    }

    /// <summary>Stamping rewrites the file, which breaks any existing signature: refuse unless allowed.</summary>
    internal static void RefuseSigned(PdfDocument doc, bool allowSigned)
    {
        if (!allowSigned && HasSignature(doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields")))
            throw new InvalidOperationException("The PDF is digitally signed; stamping it would invalidate the signature.");
    }

    private static bool HasSignature(PdfArray? fields) => fields != null && fields.Elements.Any(e =>
        (e is PdfReference r ? r.Value : e) is PdfDictionary d
        && ((d.Elements.GetName("/FT") == "/Sig" && d.Elements.ContainsKey("/V")) || HasSignature(d.Elements.GetArray("/Kids"))));

    private static QRCodeGenerator.ECCLevel Ecc(QrErrorCorrection e) => e switch
    {
        QrErrorCorrection.Low => QRCodeGenerator.ECCLevel.L,
        QrErrorCorrection.Quartile => QRCodeGenerator.ECCLevel.Q,
        QrErrorCorrection.High => QRCodeGenerator.ECCLevel.H,
        _ => QRCodeGenerator.ECCLevel.M,
    };
}
