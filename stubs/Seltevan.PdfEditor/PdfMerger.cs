// Replacement of the PDF SDK Seltevan.PdfEditor: merging, N-up imposition, page extraction and splitting
// by bookmarks, done by PDFsharp (page import, XPdfForm drawing) and PdfPig (outline reading).
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Outline;

namespace Seltevan.PdfEditor;

/// <summary>One input file and the 1-based pages taken from it (null means all, in order).</summary>
public class PdfMergeInput
{
    public string Path { get; private init; } = string.Empty;
    public IReadOnlyList<int>? Pages { get; private init; }

    public static PdfMergeInput FromFile(string path, IEnumerable<int>? pages = null)
        => new() { Path = path, Pages = pages?.ToArray() };

    /// <summary>The chosen pages; numbers past the end of the file are skipped.</summary>
    internal IEnumerable<int> PagesOf(int pageCount)
        => Pages?.Where(p => p <= pageCount) ?? Enumerable.Range(1, pageCount);
}

public static class PdfMerger
{
    /// <summary>
    /// Joins the selected pages of every input, in order, into one PDF; with addBookmarks each input
    /// gets one outline entry, named after its file, at its first page.
    /// </summary>
    public static Task<byte[]> MergeAsync(IEnumerable<PdfMergeInput> inputs, CancellationToken ct, bool addBookmarks = false) => Task.Run(() =>
    {
        using var output = new PdfDocument();
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            using var src = PdfReader.Open(input.Path, PdfDocumentOpenMode.Import);
            int start = output.PageCount;
            foreach (var p in input.PagesOf(src.PageCount))
                output.AddPage(src.Pages[p - 1]);
            if (addBookmarks && output.PageCount > start)
                output.Outlines.Add(Path.GetFileNameWithoutExtension(input.Path), output.Pages[start]);
        }
        return PdfSecurity.Save(output);
    }, ct);
}

public enum PdfPageSize
{
    Letter,
    Legal,
    A4
}

public class ImpositionOptions
{
    public int Rows { get; set; } = 1;
    public int Columns { get; set; } = 2;
    public PdfPageSize SheetSize { get; set; }
    public bool Landscape { get; set; }
    public double MarginPoints { get; set; }
    public double GutterPoints { get; set; }
    public bool DrawCutLines { get; set; }
}

public static class PdfImposer
{
    /// <summary>Lays the input pages out Rows x Columns on each sheet, in order.</summary>
    public static Task<byte[]> NUpAsync(IEnumerable<PdfMergeInput> inputs, ImpositionOptions o, CancellationToken ct) => Task.Run(() =>
    {
        var (w, h) = o.SheetSize switch
        {
            PdfPageSize.Legal => (612.0, 1008.0),
            PdfPageSize.A4 => (595.0, 842.0),
            _ => (612.0, 792.0)
        };
        if (o.Landscape)
            (w, h) = (h, w);
        int rows = Math.Max(1, o.Rows), cols = Math.Max(1, o.Columns);
        double cellW = (w - 2 * o.MarginPoints - (cols - 1) * o.GutterPoints) / cols;
        double cellH = (h - 2 * o.MarginPoints - (rows - 1) * o.GutterPoints) / rows;

        // PDFsharp's own Flate output lacks the final block (qpdf warns), so the sheets stay unpacked.
        using var output = new PdfDocument { Options = { CompressContentStreams = false } };
        XGraphics? gfx = null;
        int slot = 0;
        foreach (var input in inputs)
        {
            using var form = XPdfForm.FromFile(input.Path);
            foreach (var p in input.PagesOf(form.PageCount))
            {
                ct.ThrowIfCancellationRequested();
                if (slot % (rows * cols) == 0)
                {
                    gfx?.Dispose();
                    var sheet = output.AddPage();
                    sheet.Width = XUnit.FromPoint(w);
                    sheet.Height = XUnit.FromPoint(h);
                    gfx = XGraphics.FromPdfPage(sheet);
                    if (o.DrawCutLines)
                        DrawCutLines(gfx, o, rows, cols, cellW, cellH, w, h);
                }
                form.PageNumber = p;
                int cell = slot % (rows * cols);
                double x = o.MarginPoints + cell % cols * (cellW + o.GutterPoints);
                double y = o.MarginPoints + cell / cols * (cellH + o.GutterPoints);
                // Fit the page into its cell keeping its proportions, centred.
                double scale = Math.Min(cellW / form.PointWidth, cellH / form.PointHeight);
                double fw = form.PointWidth * scale, fh = form.PointHeight * scale;
                gfx!.DrawImage(form, x + (cellW - fw) / 2, y + (cellH - fh) / 2, fw, fh);
                slot++;
            }
        }
        gfx?.Dispose();
        return PdfSecurity.Save(output);
    }, ct);

    private static void DrawCutLines(XGraphics gfx, ImpositionOptions o, int rows, int cols, double cellW, double cellH, double w, double h)
    {
        var pen = new XPen(XColors.Gray, 0.5) { DashStyle = XDashStyle.Dash };
        for (int c = 1; c < cols; c++)
        {
            double x = o.MarginPoints + c * cellW + (c - 0.5) * o.GutterPoints;
            gfx.DrawLine(pen, x, 0, x, h);
        }
        for (int r = 1; r < rows; r++)
        {
            double y = o.MarginPoints + r * cellH + (r - 0.5) * o.GutterPoints;
            gfx.DrawLine(pen, 0, y, w, y);
        }
    }
}

public class PdfSplitByBookmarksOptions
{
    public int MaxDepth { get; set; } = 1;
}

/// <summary>The pages from one bookmark up to the next, as a PDF of their own.</summary>
public class PdfBookmarkSegment
{
    public int StartPage { get; set; }
    public string? FileName { get; set; }
    public byte[] Data { get; set; } = [];
}

public static class PdfSplitter
{
    /// <summary>A new PDF with the given 1-based pages, in order.</summary>
    public static byte[] ExtractPages(byte[] pdf, int[] pages)
    {
        using var src = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        foreach (var p in pages)
            output.AddPage(src.Pages[p - 1]);
        return PdfSecurity.Save(output);
    }

    /// <summary>One segment per outline entry down to MaxDepth; throws InvalidOperationException when there are none.</summary>
    public static List<PdfBookmarkSegment> SplitByBookmarks(byte[] pdf, PdfSplitByBookmarksOptions o)
    {
        List<DocumentBookmarkNode> marks;
        int pageCount;
        using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
        {
            pageCount = doc.NumberOfPages;
            marks = doc.TryGetBookmarks(out var bookmarks)
                ? bookmarks.GetNodes().OfType<DocumentBookmarkNode>()
                    .Where(b => b.Level < o.MaxDepth && b.PageNumber >= 1 && b.PageNumber <= pageCount)
                    .OrderBy(b => b.PageNumber).ToList()
                : [];
        }
        if (marks.Count == 0)
            throw new InvalidOperationException("The PDF has no bookmarks to split by.");

        var segments = new List<PdfBookmarkSegment>();
        for (int i = 0; i < marks.Count; i++)
        {
            int start = marks[i].PageNumber;
            int end = i + 1 < marks.Count ? Math.Max(start, marks[i + 1].PageNumber - 1) : pageCount;
            segments.Add(new PdfBookmarkSegment
            {
                StartPage = start,
                FileName = marks[i].Title,
                Data = ExtractPages(pdf, Enumerable.Range(start, end - start + 1).ToArray())
            });
        }
        return segments;
    }
}
