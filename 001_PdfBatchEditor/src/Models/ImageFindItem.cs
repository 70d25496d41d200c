using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Models;

/// <summary>
/// One row in the Image → Image dictionary: a unique embedded image or vector graphic found across
/// the target files, plus the replacement image path.
/// </summary>
public partial class ImageFindItem : ObservableObject
{
    public int Id { get; set; } // 1-based position.
    public int Width { get; set; }
    public int Height { get; set; }
    public int BitsPerComponent { get; set; }
    /// <summary>
    /// Size in KB.
    /// </summary>
    public int SizeKb { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public string ColorSpace { get; set; } = string.Empty;
    public int TotalOccurrences { get; set; }
    public ObservableCollection<string> FoundInFiles { get; set; } = new();
    public string AccentColor { get; set; } = "#e94560";

    public ImageItemKind Kind { get; set; }

    [ObservableProperty] string? _replacementImagePath;
    [ObservableProperty] ImageFitMode _fitMode;
    [ObservableProperty] double _previewRotation;

    public bool IsVector => Kind == ImageItemKind.Vector;

    /// <summary>
    /// The 1-based pages an occurrence appears on, across the whole batch — XObject hits for a content
    /// image, vector-drawing hits for a graphic. Empty when the scan didn't produce per-page data.
    /// </summary>
    public int[] AllPages
    {
        get
        {
            // Vector items read pages from FileGraphicPages and content images from FilePages. The
            // SortedSet drops pages repeated across files and keeps them ascending, so FirstPage
            // can take index 0 as the lowest.
            var byFile = IsVector ? FileGraphicPages : FilePages;
            var all = new SortedSet<int>();
            foreach (var pages in byFile.Values)
                foreach (var p in pages) all.Add(p);
            return all.ToArray();
        }
    }

    /// <summary>
    /// The lowest 1-based page this image appears on, or null if unknown.
    /// </summary>
    public int? FirstPage
    {
        get
        {
            var pages = AllPages;
            return pages.Length == 0 ? null : pages[0];
        }
    }

    /// <summary>
    /// Compact page summary for the row, e.g. "p. 1, 3, 7" or "p. 1, 3, 7 +4". Empty if the scan
    /// didn't produce per-page data.
    /// </summary>
    public string PagesDisplay
    {
        get
        {
            var pages = AllPages;
            if (pages.Length == 0) return string.Empty;
            var list = string.Join(", ", pages.Take(3));
            // Shows at most three pages plus a count of the rest, e.g. pages 1, 3, 7, 9, 12 give
            // "p. 1, 3, 7 +2".
            return pages.Length > 3 ? $"p. {list} +{pages.Length - 3}" : $"p. {list}";
        }
    }

    /// <summary>
    /// Readable vector sub-type; empty for content images.
    /// </summary>
    public string KindDisplay => IsVector ? VectorKind switch
    {
        "Logo" => "likely logo",
        "Drawing" => "drawing",
        "TextLike" => "outlined text",
        "Rule" => "rule",
        _ => "artwork",
    } : string.Empty;

    /// <summary>
    /// Page range + the vector sub-type as one line for the dictionary's second row, skipping whichever isn't
    /// known — e.g. "p. 1, 3 · drawing".
    /// </summary>
    public string DetailLine
    {
        get
        {
            var pages = PagesDisplay;
            var kind = KindDisplay;
            // With no page data the line is just the kind, which is empty for content images, so
            // the line can be blank.
            if (pages.Length == 0) return kind;
            return kind.Length == 0 ? pages : pages + " · " + kind;
        }
    }

    /// <summary>
    /// Keys come from FileGraphicPages for vectors and FileImageIndices for images; FilePages keys
    /// are not consulted here.
    /// </summary>
    public IEnumerable<string> TargetFilePaths =>
        IsVector ? FileGraphicPages.Keys : FileImageIndices.Keys;

    /// <summary>
    /// Per-file XObject occurrence indices, filled by FindImagesUseCase — the same shape
    /// ReplaceImagesUseCase takes.
    /// </summary>
    public Dictionary<string, int[]> FileImageIndices { get; set; } = new();

    /// <summary>
    /// Per-file 1-based pages each XObject occurrence appears on.
    /// </summary>
    public Dictionary<string, int[]> FilePages { get; set; } = new();

    /// <summary>
    /// The overlay's vector-drawing signature; FileGraphicPages holds the per-file pages each
    /// occurrence recurred at.
    /// </summary>
    public string GraphicSignature { get; set; } = string.Empty;

    public Dictionary<string, int[]> FileGraphicPages { get; set; } = new();

    public string VectorKind { get; set; } = string.Empty;

    partial void OnReplacementImagePathChanged(string? value)
    {
        // HasReplacementSet is computed from the path, so its change must be raised here by hand.
        OnPropertyChanged(nameof(HasReplacementSet));
    }

    /// <summary>
    /// Thumbnail bytes populated after a successful find, so this dictionary row and its preview
    /// can show an actual image, not just metadata.
    /// </summary>
    public byte[]? ThumbnailData { get; set; }

    /// <summary>
    /// Accepts PDF filter names with or without the "Decode" suffix; an unknown filter is shown
    /// unchanged.
    /// </summary>
    public string DisplayFormat => IsVector ? "Vector" : Format switch
    {
        "Flate" or "FlateDecode" => "PNG",
        "JPEG" or "DCTDecode" => "JPEG",
        "JBIG2" or "JBIG2Decode" => "JBIG2",
        "JPXDecode" or "JPX" => "JPEG2000",
        "CCITTFax" or "CCITTFaxDecode" => "TIFF",
        _ => Format,
    };

    public string AutoLabel => $"{DisplayFormat} {DimensionsDisplay}";

    /// <summary>
    /// Vector sizes are in points; image sizes carry no unit.
    /// </summary>
    public string DimensionsDisplay => IsVector ? $"{Width}×{Height} pt" : $"{Width}×{Height}";

    /// <summary>
    /// Falls back to dimensions when the size is zero.
    /// </summary>
    public string SizeDisplay => SizeKb > 0 ? $"{SizeKb} KB" : DimensionsDisplay;

    public ImageSource? ThumbnailSource
    {
        get
        {
            if (ThumbnailData is null) return null;
            // The factory opens a new stream over the same bytes on each call, so the source can
            // be read more than once.
            return ImageSource.FromStream(() => new MemoryStream(ThumbnailData));
        }
    }

    public bool HasThumbnail => ThumbnailData is not null;

    public bool HasReplacementSet => !string.IsNullOrEmpty(ReplacementImagePath);

    /// <summary>
    /// Encodes thumbnail bytes for the session save file.
    /// </summary>
    public static string? BytesToBase64(byte[]? data)
        => data is { Length: > 0 } ? Convert.ToBase64String(data) : null;

    /// <summary>
    /// Null or empty text gives null, matching BytesToBase64, which writes null for empty bytes;
    /// malformed text throws FormatException.
    /// </summary>
    public static byte[]? Base64ToBytes(string? base64)
        => string.IsNullOrEmpty(base64) ? null : Convert.FromBase64String(base64);
}
