/*
 * Only settable properties with defaults, no behaviour. AppState's lists hold these types, and
 * ImageFindItemDto carries a scan result with its thumbnail and a replacement image path.
 */
namespace PdfBatchEditor.Models;

// Plain copies of the observable list items, as AppState stores them.

public class FindReplacePairDto
{
    public string FindText { get; set; } = string.Empty;
    public string ReplaceText { get; set; } = string.Empty;
    public bool IsRegex { get; set; }
    public bool IsReplaceRegex { get; set; }
    /// <summary>
    /// Defaults to false, while AppState.DefaultCaseSensitive starts true.
    /// </summary>
    public bool IsCaseSensitive { get; set; }
    public bool IsWholeWord { get; set; }
    /// <summary>
    /// With no initializer this starts at TextFitting.Adaptive, the first member.
    /// </summary>
    public TextFitting TextFitting { get; set; }
    public string PageRange { get; set; } = string.Empty;
    public string HighlightColor { get; set; } = string.Empty;
    public string FontColor { get; set; } = string.Empty;
    public bool IsBold { get; set; }
    public bool IsUnderline { get; set; }
    public bool IsStrikethrough { get; set; }
    public bool IncrementalSave { get; set; }
    public bool SkipIfNoMatch { get; set; }
    public bool UpdateLinks { get; set; }
}

public class ImageFindItemDto
{
    public int Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public string Format { get; set; } = string.Empty;
    public string ColorSpace { get; set; } = string.Empty;
    public int BitsPerComponent { get; set; }
    public int SizeKb { get; set; }
    public List<string> FoundInFiles { get; set; } = [];
    public int TotalOccurrences { get; set; }
    public string AccentColor { get; set; } = string.Empty;
    /// <summary>
    /// This map and the two below each go from a text key to an array of ints; an ImageFindItemDto
    /// keeps all three whatever its Kind.
    /// </summary>
    public Dictionary<string, int[]> FileImageIndices { get; set; } = [];
    public ImageItemKind Kind { get; set; }
    public string GraphicSignature { get; set; } = string.Empty;
    public Dictionary<string, int[]> FileGraphicPages { get; set; } = [];
    public Dictionary<string, int[]> FilePages { get; set; } = [];
    public string VectorKind { get; set; } = string.Empty;
    /// <summary>
    /// Base64 text, so the image bytes fit in the saved JSON; null when there is no thumbnail.
    /// </summary>
    public string? ThumbnailBase64 { get; set; }
    public string? ReplacementImagePath { get; set; }
    /// <summary>
    /// FitMode defaults to ImageFitMode.ScaleToFit, the first member.
    /// </summary>
    public ImageFitMode FitMode { get; set; }
}

public class RedactPatternDto
{
    public string Label { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    /// <summary>
    /// New entries start enabled; RenamePatternDto and PipelineStepDto default IsEnabled to true
    /// the same way.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

public class RenamePatternDto
{
    public string? FindText { get; set; }
    public string ReplaceText { get; set; } = string.Empty;
    public bool IsRegex { get; set; }
    public bool IsReplaceRegex { get; set; }
    public bool IsEnabled { get; set; } = true;
}

public class PipelineStepDto
{
    public PipelineStepType StepType { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}
