// Replacement of the PDF SDK Seltevan.PdfEditor: redaction. The matched text is taken out of the page
// content (PdfTextReplacer); with an empty ReplaceWith its place stays empty and a black box is drawn over
// where it was (boxes from PdfPig's letters, drawn with PDFsharp), otherwise ReplaceWith is written there.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace Seltevan.PdfEditor;

public sealed class PdfRedaction
{
    public string Text { get; set; } = string.Empty;
    public bool IsRegex { get; set; }
    public string ReplaceWith { get; set; } = string.Empty;
    /// <summary>Matches found by the last <see cref="PdfRedactor.Redact"/> call.</summary>
    public int Matches { get; internal set; }
}

public static class PdfRedactor
{
    /// <summary>Redacts every match; with <paramref name="countOnly"/> it only counts (and returns the input).</summary>
    public static byte[] Redact(byte[] pdf, IEnumerable<PdfRedaction> redactions, bool countOnly = false)
    {
        var list = redactions.ToList();
        var rules = list.Select(r => new PdfTextReplacement
        {
            Find = new Regex(r.IsRegex ? r.Text : Regex.Escape(r.Text)),
            Replacement = r.ReplaceWith,
            Fit = PdfTextFit.Adaptive,
            KeepGap = true,
        }).ToList();

        // Where the black boxes go: the letters of each match, read before the text is removed.
        var boxes = new List<(int Page, UglyToad.PdfPig.Core.PdfRectangle Box)>();
        if (!countOnly)
            using (var pig = UglyToad.PdfPig.PdfDocument.Open(pdf))
                foreach (var page in pig.GetPages())
                {
                    var letters = page.Letters;
                    // A line break where a letter does not start near where the one before ended (a new line, or text
                    // drawn elsewhere such as a form XObject's), so that text drawn apart does not run together.
                    var sb = new System.Text.StringBuilder();
                    var offsets = new List<int>();
                    for (int i = 0; i < letters.Count; sb.Append(letters[i].Value), i++)
                    {
                        if (i > 0 && Math.Abs(letters[i].StartBaseLine.X - letters[i - 1].EndBaseLine.X)
                            + Math.Abs(letters[i].StartBaseLine.Y - letters[i - 1].EndBaseLine.Y) > letters[i - 1].PointSize)
                            sb.Append('\n');
                        offsets.Add(sb.Length);
                    }
                    string text = sb.ToString();
                    foreach (var rule in rules.Where(r => r.Replacement.Length == 0))
                        foreach (Match m in rule.Find.Matches(text))
                        {
                            var hit = letters.Where((_, i) => offsets[i] >= m.Index && offsets[i] < m.Index + m.Length && !string.IsNullOrWhiteSpace(letters[i].Value)).ToList();
                            if (hit.Count == 0) continue;
                            boxes.Add((page.Number, new UglyToad.PdfPig.Core.PdfRectangle(
                                hit.Min(l => l.BoundingBox.Left), hit.Min(l => l.BoundingBox.Bottom),
                                hit.Max(l => l.BoundingBox.Right), hit.Max(l => l.BoundingBox.Top))));
                        }
                }

        var result = PdfTextReplacer.Replace(pdf, rules, countOnly);
        for (int i = 0; i < list.Count; i++)
            list[i].Matches = result.Counts[i];
        if (countOnly || boxes.Count == 0)
            return result.Data;

        using var doc = PdfReader.Open(new MemoryStream(result.Data), PdfDocumentOpenMode.Modify);
        foreach (var group in boxes.GroupBy(b => b.Page))
        {
            var page = doc.Pages[group.Key - 1];
            double height = page.MediaBox.Y2;
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            foreach (var (_, box) in group)
                gfx.DrawRectangle(XBrushes.Black, box.Left - 1, height - box.Top - 1, box.Width + 2, box.Height + 2);
        }
        return PdfSecurity.Save(doc);
    }
}
