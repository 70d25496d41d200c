// Replacement of the PDF SDK Seltevan.PdfEditor: document inspection, structure dump and page content
// analysis, read with PdfPig.
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;

namespace Seltevan.PdfEditor;

public class PdfDocumentInfo
{
    public int PageCount { get; set; }
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Producer { get; set; }
    public string? Creator { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? ModificationDate { get; set; }
    public bool HasFormFields { get; set; }
    public bool HasDigitalSignatures { get; set; }
}

/// <summary>Findings of the structure walk; <see cref="ToString"/> gives the readable dump.</summary>
public class PdfStructureReport
{
    public bool HasEmbeddedFiles { get; set; }
    public bool HasDigitalSignature { get; set; }
    public bool HasAcroForm { get; set; }
    public string Text { get; set; } = string.Empty;

    public override string ToString() => Text;
}

public enum PageContentKind
{
    Empty,
    Text,
    ImageOnly,
    Mixed
}

public enum DocumentContentKind
{
    Digital,
    Scanned,
    Mixed
}

public class PdfPageAnalysis
{
    public int PageNumber { get; set; }
    public PageContentKind Kind { get; set; }
    public int TextCharCount { get; set; }
    public double ImageCoverageRatio { get; set; }
    public bool HasInvisibleTextLayer { get; set; }
}

public static class PdfInspector
{
    /// <summary>Page count, Info fields and the form/signature flags.</summary>
    public static PdfDocumentInfo Inspect(string path)
    {
        using var doc = PdfDocument.Open(path);
        var i = doc.Information;
        var fields = Fields(doc);
        return new PdfDocumentInfo
        {
            PageCount = doc.NumberOfPages,
            Title = i.Title,
            Author = i.Author,
            Producer = i.Producer,
            Creator = i.Creator,
            CreationDate = i.GetCreatedDateTimeOffset()?.LocalDateTime,
            ModificationDate = i.GetModifiedDateTimeOffset()?.LocalDateTime,
            HasFormFields = fields.Count > 0,
            HasDigitalSignatures = fields.Any(IsSigned)
        };
    }

    public static Task<PdfDocumentInfo> InspectAsync(string path, CancellationToken ct) => Task.Run(() => Inspect(path), ct);

    /// <summary>Readable walk of the trailer, catalog, form, signatures, embedded files and pages.</summary>
    public static PdfStructureReport DumpStructure(string path)
    {
        using var doc = PdfDocument.Open(path);
        var fields = Fields(doc);
        var catalog = doc.Structure.Catalog.CatalogDictionary;
        var embedded = doc.Advanced.TryGetEmbeddedFiles(out var files) ? files.Select(f => f.Name).ToList() : [];
        var report = new PdfStructureReport
        {
            HasAcroForm = catalog.Data.ContainsKey("AcroForm"),
            HasDigitalSignature = fields.Any(IsSigned) || catalog.Data.ContainsKey("Perms"),
            HasEmbeddedFiles = embedded.Count > 0
        };

        var t = doc.Structure.Trailer;
        var sb = new StringBuilder()
            .AppendLine($"File: {Path.GetFileName(path)} ({new FileInfo(path).Length:N0} bytes)")
            .AppendLine($"PDF version: {doc.Version:0.0}")
            .AppendLine($"Encrypted: {(doc.IsEncrypted ? "yes" : "no")}")
            .AppendLine($"Trailer: Size {t.Size}, Root {t.Root}, Info {t.Info?.ToString() ?? "none"}, ID {(t.Identifier.Count > 0 ? Convert.ToHexString(Encoding.Latin1.GetBytes(t.Identifier[0].Data)) : "none")}")
            .AppendLine($"Cross-reference: {doc.Structure.CrossReferenceTable.ObjectOffsets.Count} objects, at offset {doc.Structure.XrefOffset}")
            .AppendLine($"Catalog: {string.Join(" ", catalog.Data.Keys.Select(k => "/" + k))}")
            .AppendLine($"AcroForm: {(report.HasAcroForm ? $"yes, {fields.Count} fields" : "no")}")
            .AppendLine($"Digital signatures: {fields.Count(IsSigned)}{(catalog.Data.ContainsKey("Perms") ? " (+ /Perms)" : "")}")
            .AppendLine($"Embedded files: {(embedded.Count > 0 ? string.Join(", ", embedded) : "none")}")
            .AppendLine($"XMP metadata: {(doc.TryGetXmpMetadata(out _) ? "yes" : "no")}")
            .AppendLine("Info:");
        foreach (var (key, value) in doc.Information.DocumentInformationDictionary?.Data ?? new Dictionary<string, IToken>())
            sb.AppendLine($"  /{key} {(value is IDataToken<string> text ? text.Data : value.ToString())}");
        sb.AppendLine($"Pages: {doc.NumberOfPages}");
        foreach (var page in doc.GetPages())
            sb.AppendLine($"  {page.Number}: {page.Width:0.##} x {page.Height:0.##} pt, rotation {page.Rotation.Value}, {page.Letters.Count} letters, {page.GetImages().Count()} images");
        report.Text = sb.ToString();
        return report;
    }

    public static Task<PdfStructureReport> DumpStructureAsync(string path, CancellationToken ct) => Task.Run(() => DumpStructure(path), ct);

    /// <summary>Text, image coverage and invisible text layer of each page.</summary>
    public static IReadOnlyList<PdfPageAnalysis> AnalyzePages(string path)
    {
        using var doc = PdfDocument.Open(path);
        var result = new List<PdfPageAnalysis>();
        foreach (var page in doc.GetPages())
        {
            var letters = page.Letters.Where(l => !string.IsNullOrWhiteSpace(l.Value)).ToList();
            bool invisible = letters.Any(l => l.RenderingMode == TextRenderingMode.Neither);
            bool visible = letters.Any(l => l.RenderingMode != TextRenderingMode.Neither);
            double area = page.Width * page.Height;
            double coverage = area > 0 ? Math.Min(1, page.GetImages().Sum(im => im.BoundingBox.Area) / area) : 0;
            result.Add(new PdfPageAnalysis
            {
                PageNumber = page.Number,
                TextCharCount = letters.Count,
                ImageCoverageRatio = coverage,
                HasInvisibleTextLayer = invisible,
                Kind = letters.Count == 0
                    ? coverage > 0 ? PageContentKind.ImageOnly : PageContentKind.Empty
                    : coverage > 0 && (invisible || visible) && coverage >= 0.5 ? PageContentKind.Mixed : PageContentKind.Text
            });
        }
        return result;
    }

    /// <summary>Scanned when every page with content is image-only, Digital when none is, else Mixed.</summary>
    public static DocumentContentKind ClassifyDocument(string path)
    {
        var kinds = AnalyzePages(path).Where(p => p.Kind != PageContentKind.Empty).Select(p => p.Kind).ToList();
        int scanned = kinds.Count(k => k == PageContentKind.ImageOnly);
        return scanned == 0 ? DocumentContentKind.Digital
            : scanned == kinds.Count ? DocumentContentKind.Scanned
            : DocumentContentKind.Mixed;
    }

    private static List<AcroFieldBase> Fields(PdfDocument doc)
    {
        var all = new List<AcroFieldBase>();
        if (doc.TryGetForm(out var form))
            Collect(form.Fields, all);
        return all;
    }

    private static void Collect(IEnumerable<AcroFieldBase> fields, List<AcroFieldBase> all)
    {
        foreach (var f in fields)
        {
            all.Add(f);
            if (f is AcroNonTerminalField parent)
                Collect(parent.Children, all);
        }
    }

    private static bool IsSigned(AcroFieldBase f) => f.FieldType == AcroFieldType.Signature && f.Dictionary.Data.ContainsKey("V");
}
