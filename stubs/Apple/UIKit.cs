// Stands in for Apple's UIKit framework: UIImage over a decoded bitmap (SkiaSharp).
using SkiaSharp;

namespace UIKit
{
    /// <summary>Stands in for UIImage.</summary>
    public class UIImage : Foundation.NSObject
    {
        internal UIImage(CoreGraphics.CGImage image) => CGImage = image;

        public CoreGraphics.CGImage? CGImage { get; }

        public static UIImage? LoadFromData(Foundation.NSData data)
        {
            // SKBitmap.Decode throws on bytes no codec reads; UIImage gives null for them.
            using var codec = SKCodec.Create(new SKMemoryStream(data.Bytes));
            var bitmap = codec == null ? null : SKBitmap.Decode(codec);
            return bitmap == null ? null : new UIImage(new CoreGraphics.CGImage(bitmap));
        }

        public Foundation.NSData? AsPNG() => CGImage == null ? null : Foundation.NSData.FromArray(CGImage.EncodePng());

        protected override void Dispose(bool disposing) => CGImage?.Dispose();
    }
}
