// Replacement of the PDF SDK Seltevan.PdfEditor: PDFsharp font resolver over the DejaVu fonts (fonts-dejavu-core),
// so text can be drawn on Linux. Any family name maps to DejaVu Sans (regular or bold).
using PdfSharp.Fonts;

namespace Seltevan.PdfEditor;

internal static class PdfFonts
{
    private const string Dir = "/usr/share/fonts/truetype/dejavu/";
    private static readonly object Gate = new();

    /// <summary>Sets PDFsharp's font resolver once; call before drawing text.</summary>
    public static void Ensure()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is not Resolver)
                GlobalFontSettings.FontResolver = new Resolver();
        }
    }

    private sealed class Resolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new(bold ? "DejaVuSans-Bold" : "DejaVuSans", false, italic);

        public byte[] GetFont(string faceName) => File.ReadAllBytes(Dir + faceName + ".ttf");
    }
}
