/*
 * Decodes the first frame of an image, redraws it into an 8-bit RGBA bitmap, paints each redaction
 * box as an opaque black or white rectangle with optional text in the opposite colour, and encodes
 * the result as PNG. Boxes arrive in top-left pixel coordinates, are clamped to the image by
 * Clamp, then flipped into CoreGraphics' bottom-left space before filling. DrawFittedText builds
 * lines through BuildLine at shrinking sizes and hands the first line that fits to DrawLine for
 * centring. A null or empty box list, or a zero-size image, returns the input array unchanged
 * without re-encoding.
 */
using System;
using System.Collections.Generic;
using ImageIO;

namespace Seltevan.PdfOcr.Apple
{
    /// <summary>
    /// Burns redaction boxes into an image using CoreGraphics/CoreText. Stripping is an <c>opaque-fill</c>:
    /// the box is filled with a solid rectangle and optional replacement text is drawn on top.
    /// </summary>
    public sealed class AppleImageRedactor : IImageRedactor
    {
        /// <summary>
        /// Output is always encoded as PNG, whatever format the input bytes were in.
        /// </summary>
        private const string PngUti = "public.png";

        public byte[] Burn(byte[] imageBytes, IReadOnlyList<RedactionBox> boxes)
        {
            if (imageBytes == null)
            {
                throw new ArgumentNullException(nameof(imageBytes));
            }
            // Returns the very same array, not a copy, and skips decoding entirely.
            if (boxes == null || boxes.Count == 0)
            {
                return imageBytes;
            }

            using var data = Foundation.NSData.FromArray(imageBytes);
            using var source = CGImageSource.FromData(data);
            if (source == null || source.ImageCount == 0)
            {
                throw new InvalidOperationException("Could not decode the source image.");
            }
            // Only frame 0 is read; any further frames in a multi-frame source are not drawn.
            using var original = source.CreateImage(0, (CGImageOptions?)null);
            if (original == null)
            {
                throw new InvalidOperationException("Could not decode the source image.");
            }

            var width = (int)original.Width;
            var height = (int)original.Height;
            if (width <= 0 || height <= 0)
            {
                return imageBytes;
            }

            using var colorSpace = CoreGraphics.CGColorSpace.CreateDeviceRGB();
            // A zero pointer lets CoreGraphics allocate the buffer itself; four bytes per pixel,
            // so a 100-pixel-wide image gets 400-byte rows.
            using var ctx = new CoreGraphics.CGBitmapContext(
                IntPtr.Zero,
                width, height,
                bitsPerComponent: 8,
                bytesPerRow: 4 * width,
                colorSpace,
                CoreGraphics.CGImageAlphaInfo.PremultipliedLast);

            // The original must be drawn before any box so the fills land on top of it.
            ctx.DrawImage(new CoreGraphics.CGRect(0, 0, width, height), original);
            ctx.SetShouldAntialias(true);
            ctx.SetAllowsAntialiasing(true);
            // Keep CTLineDraw args predictable: axis-aligned CG space, identity text matrix.
            ctx.TextMatrix = CoreGraphics.CGAffineTransform.MakeIdentity();

            foreach (var box in boxes)
            {
                // Boxes lying wholly outside the image collapse to zero width or height here and
                // are skipped.
                var c = Clamp(box, width, height);
                if (c.W <= 0 || c.H <= 0)
                {
                    continue;
                }

                // Convert Tesseract top-left pixel coordinate space to CG's bottom-left space.
                var cgY = (System.Runtime.InteropServices.NFloat)(height - (c.Y + c.H));
                // With image height 1000 and a box at Y=100, H=50, cgY is 850, so the rect covers
                // rows 850 to 900 from the bottom, which are rows 100 to 150 from the top.
                var rect = new CoreGraphics.CGRect(c.X, cgY, c.W, c.H);

                // Any fill value other than Black is painted white.
                using (var fillColor = box.Fill == RedactionFill.Black
                    ? CoreGraphics.CGColor.CreateSrgb(0f, 0f, 0f, 1f)
                    : CoreGraphics.CGColor.CreateSrgb(1f, 1f, 1f, 1f))
                {
                    ctx.SetFillColor(fillColor);
                    ctx.FillRect(rect);
                }

                if (!string.IsNullOrEmpty(box.Text))
                {
                    // Text takes the inverse of the fill colour so it stays readable on the box.
                    using (var textColor = box.Fill == RedactionFill.Black
                        ? CoreGraphics.CGColor.CreateSrgb(1f, 1f, 1f, 1f)
                        : CoreGraphics.CGColor.CreateSrgb(0f, 0f, 0f, 1f))
                    {
                        DrawFittedText(ctx, box.Text!, rect, textColor);
                    }
                }
            }

            // The snapshot is taken only after every box has been painted.
            using var cgOut = ctx.ToImage();
            if (cgOut == null)
            {
                throw new InvalidOperationException("Could not snapshot redacted bitmap.");
            }

            using var nsData = new Foundation.NSMutableData();
            using (var dest = CGImageDestination.Create(nsData, PngUti, 1, (CGImageDestinationOptions?)null))
            {
                if (dest == null)
                {
                    throw new InvalidOperationException("Could not create PNG encoder.");
                }
                dest.AddImage(cgOut, (CGImageDestinationOptions?)null);
                // Close finishes writing the PNG into nsData; a false result means the buffer
                // holds no usable image.
                if (!dest.Close())
                {
                    throw new InvalidOperationException("Could not encode redacted image as PNG.");
                }
            }

            return nsData.ToArray();
        }

        /// <summary>
        /// Pixel rectangle in top-left space whose width and height are never negative.
        /// </summary>
        private readonly struct ClampedRect
        {
            public ClampedRect(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }
            public int X { get; }
            public int Y { get; }
            public int W { get; }
            public int H { get; }
        }

        /// <summary>
        /// Intersects the box with the image area. With imgW 200, a box at X=-10, Width 50 gives
        /// x=0, right=40, w=40; a box at X=250 gives right=200 and w=0, which Burn skips.
        /// </summary>
        private static ClampedRect Clamp(RedactionBox box, int imgW, int imgH)
        {
            var x = Math.Max(0, box.X);
            var y = Math.Max(0, box.Y);
            var right = Math.Min(imgW, box.X + box.Width);
            var bottom = Math.Min(imgH, box.Y + box.Height);
            var w = Math.Max(0, right - x);
            var h = Math.Max(0, bottom - y);
            return new ClampedRect(x, y, w, h);
        }

        private static void DrawFittedText(
            CoreGraphics.CGContext ctx,
            string text,
            CoreGraphics.CGRect rect,
            CoreGraphics.CGColor color)
        {
            // Font size starts at a safe fraction of box height and shrinks until the glyph bounds fit
            // the box. Empty text is a no-op at the caller.
            const float minPt = 4f;
            // A 20-pixel box tries 14.4pt, 13.4pt and so on down to 4.4pt; a box under about 5.6
            // pixels tall skips the loop, because 0.72 of its height is already below 4.
            for (var pt = rect.Height * 0.72f; pt >= minPt; pt -= 1f)
            {
                using var nextLine = BuildLine(text, pt, color);
                // Returns the line width, with ascent and descent as out values; their sum is the
                // glyph height checked against the box.
                var width = nextLine.GetTypographicBounds(out var asc, out var desc, out _);
                var glyphH = asc + desc;
                if (width <= rect.Width && glyphH <= rect.Height)
                {
                    DrawLine(ctx, nextLine, rect, width, asc, desc);
                    return;
                }
            }

            // Last resort: minimum size, clipped to the box.
            using var line = BuildLine(text, minPt, color);
            // At 4pt the line is centred on the box even when it is still wider or taller than it.
            var lastWidth = line.GetTypographicBounds(out var lastAsc, out var lastDesc, out _);
            DrawLine(ctx, line, rect, lastWidth, lastAsc, lastDesc);
        }

        private static CoreText.CTLine BuildLine(string text, System.Runtime.InteropServices.NFloat fontSize, CoreGraphics.CGColor color)
        {
            // A new Helvetica font and line are built for every size attempted.
            using var font = new CoreText.CTFont("Helvetica", fontSize);
            // ForegroundColorFromContext is false, so glyphs use the colour passed in rather than
            // the context's current fill colour.
            var attrs = new CoreText.CTStringAttributes
            {
                Font = font,
                ForegroundColor = color,
                ForegroundColorFromContext = false,
            };
            using var nsStr = new Foundation.NSAttributedString(text, attrs);
            return new CoreText.CTLine(nsStr);
        }

        private static void DrawLine(
            CoreGraphics.CGContext ctx,
            CoreText.CTLine line,
            CoreGraphics.CGRect rect,
            double width,
            System.Runtime.InteropServices.NFloat ascent,
            System.Runtime.InteropServices.NFloat descent)
        {
            var lineH = ascent + descent;
            // With rect X=10, W=100 and a line width of 60, x is 30; a line wider than the box
            // gets a negative offset and spills out equally on both sides.
            var x = rect.X + (rect.Width - width) / 2d;
            // CG baseline is above the glyph bottom (descent); center vertically then nudge up by descent.
            var y = rect.Y + (rect.Height - lineH) / 2d + descent;
            // This position relies on the identity text matrix that Burn sets before any box is
            // drawn.
            ctx.TextPosition = new CoreGraphics.CGPoint(x, y);
            line.Draw(ctx);
        }
    }
}
