// Stands in for Apple's ImageIO framework: image decoding and PNG encoding with SkiaSharp.
using SkiaSharp;

namespace ImageIO
{
    public class CGImageOptions
    {
    }

    public class CGImageDestinationOptions
    {
    }

    /// <summary>Stands in for CGImageSource: an encoded image (PNG, JPEG, …) and its frames.</summary>
    public class CGImageSource : Foundation.NSObject
    {
        private readonly byte[] _data;

        private CGImageSource(byte[] data, int count)
        {
            _data = data;
            ImageCount = count;
        }

        public nint ImageCount { get; }

        public static CGImageSource? FromData(Foundation.NSData data)
        {
            using var codec = SKCodec.Create(new MemoryStream(data.Bytes));
            return codec == null ? null : new CGImageSource(data.Bytes, Math.Max(1, codec.FrameCount));
        }

        public CoreGraphics.CGImage? CreateImage(int index, CGImageOptions? options)
        {
            using var codec = SKCodec.Create(new MemoryStream(_data));
            if (codec == null)
                return null;
            var bitmap = new SKBitmap(codec.Info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Premul));
            var result = codec.GetPixels(bitmap.Info, bitmap.GetPixels(), new SKCodecOptions(index));
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            {
                bitmap.Dispose();
                return null;
            }
            return new CoreGraphics.CGImage(bitmap);
        }
    }

    /// <summary>Stands in for CGImageDestination: encodes the added image as PNG into the data on Close.</summary>
    public class CGImageDestination : Foundation.NSObject
    {
        private readonly Foundation.NSMutableData _data;
        private CoreGraphics.CGImage? _image;

        private CGImageDestination(Foundation.NSMutableData data) => _data = data;

        /// <summary>
        /// Any type identifier but "public.png" gives null in this stub, and the image count and
        /// options are ignored; ImageIO itself also encodes other types such as JPEG.
        /// </summary>
        public static CGImageDestination? Create(Foundation.NSMutableData data, string typeIdentifier, int imageCount,
            CGImageDestinationOptions? options)
            => typeIdentifier == "public.png" ? new CGImageDestination(data) : null;

        public void AddImage(CoreGraphics.CGImage image, CGImageDestinationOptions? properties) => _image = image;

        public bool Close()
        {
            if (_image == null)
                return false;
            _data.Bytes = _image.EncodePng();
            return true;
        }
    }
}
