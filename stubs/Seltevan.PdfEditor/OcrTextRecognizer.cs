// Replacement of the PDF SDK Seltevan.PdfEditor: the OCR hooks the editor core expects a host app to
// implement (the app's OcrProviderTextRecognizer does).
namespace Seltevan.PdfEditor;

/// <summary>Recognizes the words on one page image (PNG), in pixels with a top-left origin.</summary>
public interface IOcrTextRecognizer
{
    IReadOnlyList<OcrTextWord> Recognize(byte[] png, int widthPx, int heightPx, string languageTag);
}

/// <summary>An <see cref="IOcrTextRecognizer"/> that also takes a cancellation token.</summary>
public interface ICancellableOcrTextRecognizer : IOcrTextRecognizer
{
    CancellationToken CancellationToken { get; set; }

    IReadOnlyList<OcrTextWord> Recognize(byte[] png, int widthPx, int heightPx, string languageTag, CancellationToken cancellationToken);
}

/// <summary>One recognized word with its pixel box and line.</summary>
public class OcrTextWord
{
    public string Text { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int LineIndex { get; set; }
}
