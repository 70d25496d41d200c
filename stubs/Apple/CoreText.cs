// Stands in for Apple's CoreText framework: a font, string attributes and a line of text, measured and drawn
// with SkiaSharp (the font name resolves through fontconfig, e.g. Helvetica to a sans-serif such as DejaVu Sans).
using System.Runtime.InteropServices;
using SkiaSharp;

namespace CoreText
{
    /// <summary>Stands in for CTFont.</summary>
    public class CTFont : Foundation.NSObject
    {
        public CTFont(string name, NFloat size)
        {
            Font = new SKFont(SKTypeface.FromFamilyName(name) ?? SKTypeface.Default, (float)size);
        }

        internal SKFont Font { get; }

        protected override void Dispose(bool disposing) => Font.Dispose();
    }

    /// <summary>Stands in for CTStringAttributes.</summary>
    public class CTStringAttributes
    {
        public CTFont? Font { get; set; }
        public CoreGraphics.CGColor? ForegroundColor { get; set; }
        public bool ForegroundColorFromContext { get; set; }
    }

    /// <summary>Stands in for CTLine: one line of attributed text.</summary>
    public class CTLine : Foundation.NSObject
    {
        private readonly string _text;
        private readonly SKFont _font;
        private readonly SKColor _color;

        public CTLine(Foundation.NSAttributedString value)
        {
            _text = value.Value;
            var attributes = value.Attributes;
            // The attributes' font may be disposed before the line is drawn, so the line keeps its own copy.
            _font = attributes.Font is { } f ? new SKFont(f.Font.Typeface, f.Font.Size) : new SKFont();
            _color = attributes.ForegroundColor?.Color ?? SKColors.Black;
        }

        /// <summary>Returns the advance width; ascent and descent are positive distances from the baseline.</summary>
        public double GetTypographicBounds(out NFloat ascent, out NFloat descent, out NFloat leading)
        {
            var metrics = _font.Metrics;
            ascent = -metrics.Ascent;
            descent = metrics.Descent;
            leading = metrics.Leading;
            return _font.MeasureText(_text);
        }

        /// <summary>Draws at the context's text position, which is the baseline start in bottom-left coordinates.</summary>
        public void Draw(CoreGraphics.CGContext context)
        {
            using var paint = new SKPaint { Color = _color, IsAntialias = context.Antialias };
            var position = context.TextPosition;
            context.Canvas.DrawText(_text, (float)position.X, context.FlipY(position.Y), SKTextAlign.Left, _font, paint);
        }

        protected override void Dispose(bool disposing) => _font.Dispose();
    }
}
