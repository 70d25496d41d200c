/*
 * QR and barcode stamping settings plus the batch result type. ToOptions copies each setting into
 * a new QrStampOptions for one file name. On the way it turns the page-range text into page
 * numbers and a blank caption into null.
 */
using Seltevan.PdfEditor;

namespace PdfBatchEditor.Models;

/// <summary>
/// UI state for the QR/barcode panel; converted to <see cref="QrStampOptions"/>
/// per file by <see cref="ToOptions"/>.
/// </summary>
public class QrCodeSettings
{
    /// <summary>
    /// Passed through ToOptions unchanged; nothing in this class substitutes the braced text.
    /// </summary>
    public string Content { get; set; } = "{FileNameNoExt}";
    public BarcodeType BarcodeType { get; set; }
    public QrPosition Position { get; set; } = QrPosition.BottomRight;
    public double SizePoints { get; set; } = 72;
    public double MarginInches { get; set; } = 0.5;
    public QrErrorCorrection ErrorCorrection { get; set; } = QrErrorCorrection.Medium;
    public QrPageSelection Pages { get; set; }
    public string PageRange { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;

    public QrStampOptions ToOptions(string fileName) => new()
    {
        Content = Content,
        BarcodeType = BarcodeType,
        Position = Position,
        SizePoints = SizePoints,
        MarginInches = MarginInches,
        ErrorCorrection = ErrorCorrection,
        Pages = Pages,
        PageRange = ParsePageRange(PageRange),
        Caption = string.IsNullOrWhiteSpace(Caption) ? null : Caption,
        FileName = fileName,
    };

    /// <summary>
    /// Parses a "1,3,5-8" selection into 1-based page numbers. Returns
    /// null for a blank string (meaning "all pages").
    /// </summary>
    public static int[]? ParsePageRange(string? range)
    {
        if (string.IsNullOrWhiteSpace(range)) return null;

        // A SortedSet drops duplicates and keeps ascending order, so "5,1-3,2" yields [1,2,3,5].
        var pages = new SortedSet<int>();
        foreach (var part in range.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Limit 2 splits only on the first dash: "3-5-7" gives "3" and "5-7", fails both
            // branches and is skipped; "-2" gives an empty first part and is skipped because it is
            // not positive.
            var bounds = part.Split('-', 2);
            if (bounds.Length == 2 &&
                int.TryParse(bounds[0], out var start) &&
                int.TryParse(bounds[1], out var end))
            {
                // Reversed bounds are swapped, so "8-5" adds pages 5 through 8.
                if (start > end) (start, end) = (end, start);
                // Math.Max(1, start) drops zero and negative pages: "0-3" adds 1, 2 and 3, and a
                // range wholly below 1 adds nothing.
                for (var p = Math.Max(1, start); p <= end; p++)
                    pages.Add(p);
            }
            else if (int.TryParse(part, out var single) && single > 0)
            {
                pages.Add(single);
            }
        }

        // Input in which nothing parses also returns null, so it is treated like blank input.
        return pages.Count == 0 ? null : pages.ToArray();
    }
}

/// <summary>
/// Totals for a QR code run; FileResults has no setter and starts as an empty list.
/// </summary>
public class QrCodeResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int TotalCodes { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<QrCodeFileResult> FileResults { get; } = [];
}
