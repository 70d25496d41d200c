// Stands in for Apple's CoreGraphics framework: images, geometry, colours and a bitmap context, drawn with
// SkiaSharp. CoreGraphics has a bottom-left origin; Skia a top-left one, so the context flips y.
using System.Runtime.InteropServices;
using SkiaSharp;

namespace CoreGraphics
{
    /// <summary>Stands in for CGImage: a decoded RGBA bitmap.</summary>
    public class CGImage : Foundation.NSObject
    {
        internal CGImage(SKBitmap bitmap) => Bitmap = bitmap;

        internal SKBitmap Bitmap { get; }
        public nint Width => Bitmap.Width;
        public nint Height => Bitmap.Height;

        internal byte[] EncodePng()
        {
            using var data = Bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }

        protected override void Dispose(bool disposing) => Bitmap.Dispose();
    }

    public struct CGSize
    {
        public CGSize(NFloat width, NFloat height)
        {
            Width = width;
            Height = height;
        }

        public NFloat Width;
        public NFloat Height;
    }

    public struct CGPoint
    {
        public CGPoint(double x, double y)
        {
            X = (NFloat)x;
            Y = (NFloat)y;
        }

        public NFloat X;
        public NFloat Y;
    }

    public struct CGRect
    {
        public CGRect(NFloat x, NFloat y, NFloat width, NFloat height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public NFloat X;
        public NFloat Y;
        public NFloat Width;
        public NFloat Height;
    }

    public struct CGAffineTransform
    {
        public NFloat A, B, C, D, Tx, Ty;

        public static CGAffineTransform MakeIdentity() => new() { A = 1, D = 1 };
    }

    public enum CGImageAlphaInfo
    {
        PremultipliedLast = 1,
    }

    /// <summary>Stands in for CGColorSpace; only device RGB is used.</summary>
    public class CGColorSpace : Foundation.NSObject
    {
        public static CGColorSpace CreateDeviceRGB() => new();
    }

    /// <summary>Stands in for CGColor: an sRGB colour.</summary>
    public class CGColor : Foundation.NSObject
    {
        internal SKColor Color { get; private init; }

        public static CGColor CreateSrgb(NFloat red, NFloat green, NFloat blue, NFloat alpha)
            => new() { Color = (SKColor)new SKColorF((float)red, (float)green, (float)blue, (float)alpha) };
    }

    /// <summary>Stands in for CGContext: a Skia canvas with CoreGraphics' bottom-left coordinates.</summary>
    public class CGContext : Foundation.NSObject
    {
        private readonly int _height;
        private SKColor _fill = SKColors.Black;
        private bool _antialias = true;

        internal CGContext(SKCanvas canvas, int height)
        {
            Canvas = canvas;
            _height = height;
        }

        internal SKCanvas Canvas { get; }
        public CGAffineTransform TextMatrix { get; set; }
        public CGPoint TextPosition { get; set; }

        /// <summary>Converts a bottom-left rectangle to Skia's top-left one.</summary>
        internal SKRect ToSkia(CGRect r) => SKRect.Create((float)r.X, _height - (float)(r.Y + r.Height), (float)r.Width, (float)r.Height);

        internal float FlipY(NFloat y) => _height - (float)y;

        internal bool Antialias => _antialias;

        public void DrawImage(CGRect rect, CGImage image)
        {
            using var skImage = SKImage.FromBitmap(image.Bitmap);
            Canvas.DrawImage(skImage, ToSkia(rect), new SKSamplingOptions(SKFilterMode.Linear));
        }

        public void SetShouldAntialias(bool shouldAntialias) => _antialias = shouldAntialias;

        /// <summary>
        /// This stub ignores the setting; in CoreGraphics it decides whether SetShouldAntialias can
        /// turn antialiasing on.
        /// </summary>
        public void SetAllowsAntialiasing(bool allowsAntialiasing)
        {
        }

        public void SetFillColor(CGColor color) => _fill = color.Color;

        public void FillRect(CGRect rect)
        {
            using var paint = new SKPaint { Color = _fill, IsAntialias = _antialias, Style = SKPaintStyle.Fill };
            Canvas.DrawRect(ToSkia(rect), paint);
        }

        protected override void Dispose(bool disposing) => Canvas.Dispose();
    }

    /// <summary>Stands in for CGBitmapContext: a context drawing into an RGBA8 premultiplied bitmap.</summary>
    public class CGBitmapContext : CGContext
    {
        private readonly SKBitmap _bitmap;

        /// <summary>
        /// This stub ignores data, bitsPerComponent, bytesPerRow, colorSpace and bitmapInfo and
        /// always draws into its own RGBA8 premultiplied bitmap. CoreGraphics draws into the given
        /// buffer when data is not null.
        /// </summary>
        public CGBitmapContext(IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow,
            CGColorSpace colorSpace, CGImageAlphaInfo bitmapInfo)
            : this(new SKBitmap((int)width, (int)height, SKColorType.Rgba8888, SKAlphaType.Premul))
        {
        }

        private CGBitmapContext(SKBitmap bitmap) : base(new SKCanvas(bitmap), bitmap.Height)
        {
            _bitmap = bitmap;
            bitmap.Erase(SKColors.Transparent);
        }

        public CGImage? ToImage()
        {
            Canvas.Flush();
            return new CGImage(_bitmap.Copy());
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _bitmap.Dispose();
        }
    }
}
