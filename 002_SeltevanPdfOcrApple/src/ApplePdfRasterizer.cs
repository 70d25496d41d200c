/*
 * Rasterizes one PDF page to PNG. It opens the document with PDFKit, checks the 1-based page
 * number, and sizes the output from the media box at the requested DPI, swapping the axes for 90°
 * and 270° rotations. It then renders a thumbnail, encodes it as PNG, and reports the DPI actually
 * achieved. GetPageCount and each rasterization open the file independently and share no state,
 * and rendering runs on the thread pool.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfOcr.Apple
{
    /// <summary>Rasterizes PDF pages to PNG using PDFKit <c>PDFPage.GetThumbnail</c>.</summary>
    public sealed class ApplePdfRasterizer : IPdfRasterizer
    {
        public int GetPageCount(string pdfPath)
        {
            if (string.IsNullOrEmpty(pdfPath))
            {
                throw new ArgumentNullException(nameof(pdfPath));
            }

            using var url = Foundation.NSUrl.FromFilename(pdfPath);
            using var doc = new PdfKit.PdfDocument(url) ?? throw new InvalidOperationException("Could not open PDF: " + pdfPath);
            // PDFKit's page count is converted to int.
            return (int)doc.PageCount;
        }

        public Task<RasterizedPage> RasterizePageAsync(string pdfPath, int pageNumber, int dpi, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(pdfPath))
            {
                throw new ArgumentNullException(nameof(pdfPath));
            }

            // The path is checked on the caller's thread, so a bad path throws directly instead of
            // faulting the task; a token that is already cancelled yields a cancelled task.
            return Task.Run(() => Rasterize(pdfPath, pageNumber, dpi, ct), ct);
        }

        private static RasterizedPage Rasterize(string pdfPath, int pageNumber, int dpi, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // A zero or negative dpi falls back to 300.
            if (dpi <= 0)
            {
                dpi = 300;
            }

            using var url = Foundation.NSUrl.FromFilename(pdfPath);
            using var doc = new PdfKit.PdfDocument(url) ?? throw new InvalidOperationException("Could not open PDF: " + pdfPath);
            // pageNumber is 1-based, while GetPage below takes a 0-based index.
            if (pageNumber < 1 || pageNumber > (int)doc.PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber), $"Page {pageNumber} is out of range. Document has {doc.PageCount} pages.");
            }

            using var page = doc.GetPage(pageNumber - 1) ?? throw new InvalidOperationException($"Could not load page {pageNumber}.");
            var bounds = page.GetBoundsForBox(PdfKit.PdfDisplayBox.Media);
            // Normalises any rotation into 0 to 359, so -90 becomes 270; a quarter turn swaps
            // width and height.
            var rotated = ((int)page.Rotation % 360 + 360) % 360;
            var isQuarterTurn = rotated % 180 != 0;
            // GetBoundsForBox returns the MediaBox size in points (72 units per inch).
            var widthPt = (double)(isQuarterTurn ? bounds.Height : bounds.Width);
            var heightPt = (double)(isQuarterTurn ? bounds.Width : bounds.Height);
            if (widthPt <= 0 || heightPt <= 0)
            {
                throw new InvalidOperationException($"Page {pageNumber} has a degenerate media box.");
            }

            // US Letter, 612 by 792 points at 300 dpi, scales by about 4.167 to 2550 by 3300
            // pixels; the same page rotated 90° gives 3300 by 2550.
            var scale = dpi / 72d;
            var pxW = Math.Max(1, (int)Math.Round(widthPt * scale));
            var pxH = Math.Max(1, (int)Math.Round(heightPt * scale));

            ct.ThrowIfCancellationRequested();
            using var thumb = page.GetThumbnail(new CoreGraphics.CGSize(pxW, pxH), PdfKit.PdfDisplayBox.Media)
                ?? throw new InvalidOperationException($"PDFKit could not render page {pageNumber}.");

            var cg = thumb.CGImage;
            // If the thumbnail has no CGImage, the requested pixel size is reported instead.
            var imgW = cg != null ? (int)cg.Width : pxW;
            var imgH = cg != null ? (int)cg.Height : pxH;

            using var png = thumb.AsPNG() ?? throw new InvalidOperationException("Failed to encode rendered page as PNG.");
            var bytes = png.ToArray();

            // DPI is recomputed from the real pixel size, so a thumbnail sized differently from
            // the request is reported at its true resolution; 2550 pixels across 612 points gives
            // 300.
            var effDpiX = (int)Math.Round(imgW / widthPt * 72d);
            var effDpiY = (int)Math.Round(imgH / heightPt * 72d);

            // The stream is read-only and wraps the PNG bytes; the caller owns it.
            return new RasterizedPage
            {
                ImageData = new MemoryStream(bytes, writable: false),
                Width = imgW,
                Height = imgH,
                DpiX = effDpiX > 0 ? effDpiX : dpi,
                DpiY = effDpiY > 0 ? effDpiY : dpi,
            };
        }
    }
}
