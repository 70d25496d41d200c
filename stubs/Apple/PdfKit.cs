// Stands in for Apple's PDFKit framework: a PDF document and its pages, read with pdfinfo and rendered with
// pdftoppm (poppler-utils).
using System.Globalization;
using System.Text.RegularExpressions;

namespace PdfKit
{
    public enum PdfDisplayBox
    {
        Media = 0,
    }

    /// <summary>Stands in for PDFDocument.</summary>
    public class PdfDocument : Foundation.NSObject
    {
        private readonly string _path;

        public PdfDocument(Foundation.NSUrl url)
        {
            _path = url.Path!;
            var (code, output, _) = Foundation.Tools.Run("pdfinfo", _path);
            var pages = Regex.Match(output, @"^Pages:\s+(\d+)", RegexOptions.Multiline);
            if (code != 0 || !pages.Success)
                throw new InvalidOperationException("Could not open PDF: " + _path);
            PageCount = int.Parse(pages.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        public nint PageCount { get; }

        /// <summary>Returns the page at a 0-based index, or null when there is none.</summary>
        public PdfPage? GetPage(nint index)
        {
            if (index < 0 || index >= PageCount)
                return null;
            var n = ((int)index + 1).ToString(CultureInfo.InvariantCulture);
            var (_, output, _) = Foundation.Tools.Run("pdfinfo", "-f", n, "-l", n, "-box", _path);
            var box = Regex.Match(output, @"MediaBox:\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)");
            var rot = Regex.Match(output, @"rot:\s+(-?\d+)");
            // A page whose media box pdfinfo does not report gives null here even when the index
            // is in range, whereas PDFKit returns a page for every index below PageCount.
            if (!box.Success)
                return null;
            System.Runtime.InteropServices.NFloat V(int g) => (System.Runtime.InteropServices.NFloat)double.Parse(box.Groups[g].Value, CultureInfo.InvariantCulture);
            return new PdfPage(_path, (int)index + 1,
                new CoreGraphics.CGRect(V(1), V(2), V(3) - V(1), V(4) - V(2)),
                rot.Success ? int.Parse(rot.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
        }
    }

    /// <summary>Stands in for PDFPage.</summary>
    public class PdfPage : Foundation.NSObject
    {
        private readonly string _path;
        private readonly int _number;
        private readonly CoreGraphics.CGRect _mediaBox;

        internal PdfPage(string path, int number, CoreGraphics.CGRect mediaBox, int rotation)
        {
            _path = path;
            _number = number;
            _mediaBox = mediaBox;
            Rotation = rotation;
        }

        public nint Rotation { get; }

        public CoreGraphics.CGRect GetBoundsForBox(PdfDisplayBox box) => _mediaBox;

        /// <summary>Renders the page (rotation applied) to an image of the given pixel size.</summary>
        public UIKit.UIImage? GetThumbnail(CoreGraphics.CGSize size, PdfDisplayBox box)
        {
            var prefix = Path.Combine(Path.GetTempPath(), "pdfkit-" + Guid.NewGuid().ToString("N"));
            var n = _number.ToString(CultureInfo.InvariantCulture);
            // pdftoppm takes the scale in the page's unrotated orientation.
            var quarterTurn = Rotation % 180 != 0;
            var x = (int)(quarterTurn ? size.Height : size.Width);
            var y = (int)(quarterTurn ? size.Width : size.Height);
            try
            {
                var (code, _, _) = Foundation.Tools.Run("pdftoppm", "-png", "-f", n, "-l", n, "-singlefile",
                    "-scale-to-x", x.ToString(CultureInfo.InvariantCulture),
                    "-scale-to-y", y.ToString(CultureInfo.InvariantCulture), _path, prefix);
                return code == 0 ? UIKit.UIImage.LoadFromData(Foundation.NSData.FromArray(File.ReadAllBytes(prefix + ".png"))) : null;
            }
            finally
            {
                File.Delete(prefix + ".png");
            }
        }
    }
}
