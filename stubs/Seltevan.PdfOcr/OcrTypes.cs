// Replacement of the OCR core Seltevan.PdfOcr: the provider, rasterizer and redactor contracts and the
// data they exchange, with the members their callers (002 and the app) use.
namespace Seltevan.PdfOcr;

/// <summary>Recognizes the words on one page image (PNG).</summary>
public interface IOcrProvider
{
    Task<OcrPageOutput> RecognizeAsync(Stream pageImage, OcrOptions opts, CancellationToken ct);
}

/// <summary>Renders one page (1-based) of a PDF to a PNG.</summary>
public interface IPdfRasterizer
{
    int GetPageCount(string pdfPath);
    Task<RasterizedPage> RasterizePageAsync(string pdfPath, int pageNumber, int dpi, CancellationToken ct);
}

/// <summary>Fills boxes on a page image and returns a PNG.</summary>
public interface IImageRedactor
{
    byte[] Burn(byte[] imageBytes, IReadOnlyList<RedactionBox> boxes);
}

public class OcrOptions
{
    /// <summary>Tesseract-style codes ("eng"); null or empty means the provider default.</summary>
    public string[]? Languages { get; set; }
    public int DpiForRasterization { get; set; } = 300;
    /// <summary>Words below this confidence (0..1) are left out of the text layer.</summary>
    public double MinConfidenceToInclude { get; set; }
}

public class OcrPageOutput
{
    public IReadOnlyList<OcrWord> Words { get; set; } = [];
    public double AverageConfidence { get; set; }
}

/// <summary>One word; box in pixels with a top-left origin (0 when unknown).</summary>
public class OcrWord
{
    public string Text { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public class RasterizedPage
{
    public Stream ImageData { get; set; } = Stream.Null;
    public int Width { get; set; }
    public int Height { get; set; }
    public int DpiX { get; set; }
    public int DpiY { get; set; }
}

public enum RedactionFill
{
    Black,
    White,
}

/// <summary>One box in pixels with a top-left origin.</summary>
public class RedactionBox
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public RedactionFill Fill { get; set; }
    public string? Text { get; set; }
}

public class OcrProgress
{
    public int PageNumber { get; set; }
    public int TotalPages { get; set; }
    public string Phase { get; set; } = string.Empty;
}

public class OcrDocumentResult
{
    public int PagesProcessed { get; set; }
    public int PagesSkipped { get; set; }
    /// <summary>Word-weighted confidence of the included words, 0..1.</summary>
    public double AverageConfidence { get; set; }
    public List<OcrPageResult> Pages { get; } = [];
}

public class OcrPageResult
{
    public int PageNumber { get; set; }
    public bool WasOcrd { get; set; }
    public int WordCount { get; set; }
    public double Confidence { get; set; }
}
