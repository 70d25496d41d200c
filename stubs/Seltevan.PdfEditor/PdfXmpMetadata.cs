// Replacement of the PDF SDK Seltevan.PdfEditor: Info dictionary and XMP packet reading (PdfPig) and
// writing (PDFsharp save, then the exact Info/XMP objects put in by PdfRewrite).
using System.Text;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Tokens;

namespace Seltevan.PdfEditor;

/// <summary>The document Information dictionary; Custom holds the non-standard keys.</summary>
public class PdfInfoDict
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? ModificationDate { get; set; }
    public Dictionary<string, string>? Custom { get; set; }
}

/// <summary>The raw metadata of one file: XMP packet text and Info dictionary.</summary>
public class PdfMetadataSnapshot
{
    public string? XmpXml { get; set; }
    public bool HasInfo { get; set; }
    public PdfInfoDict? Info { get; set; }
}

public static class PdfXmpMetadata
{
    private static readonly HashSet<string> StandardKeys =
        ["Title", "Author", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate", "Trapped"];

    /// <summary>Reads the XMP packet and the Info dictionary.</summary>
    public static Task<PdfMetadataSnapshot> ExtractAsync(string path, CancellationToken ct)
        => Task.Run(() => Read(File.ReadAllBytes(path)), ct);

    /// <summary>Writes the Info fields (null or blank clears one) and the Custom keys; the XMP packet is kept.</summary>
    public static Task SetInfoAsync(string inPath, string outPath, PdfInfoDict info, CancellationToken ct) => Task.Run(() =>
    {
        var pdf = File.ReadAllBytes(inPath);
        var source = Read(pdf);
        if (!source.HasInfo)
            throw new InvalidOperationException("The PDF has no /Info dictionary.");
        File.WriteAllBytes(outPath, Rewrite(pdf, info, Utf8(source.XmpXml)));
    }, ct);

    /// <summary>Replaces (or creates) the catalog's /Metadata XML stream with the packet given; the Info dictionary is kept.</summary>
    public static Task SetXmpAsync(string inPath, string outPath, string xmp, CancellationToken ct) => Task.Run(() =>
    {
        var pdf = File.ReadAllBytes(inPath);
        File.WriteAllBytes(outPath, Rewrite(pdf, Read(pdf).Info, Utf8(xmp)));
    }, ct);

    /// <summary>Saves the file through PDFsharp with exactly this Info dictionary and XMP packet.</summary>
    internal static byte[] Rewrite(byte[] pdf, PdfInfoDict? info, byte[]? xmp)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        return PdfRewrite.Save(doc, info, xmp);
    }

    internal static byte[]? Utf8(string? s) => s is null ? null : Encoding.UTF8.GetBytes(s);

    internal static PdfMetadataSnapshot Read(byte[] pdf)
    {
        using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
        var snapshot = new PdfMetadataSnapshot { HasInfo = doc.Structure.Trailer.Info is not null };
        if (doc.TryGetXmpMetadata(out var xmp))
            snapshot.XmpXml = Encoding.UTF8.GetString(xmp.GetXmlBytes().ToArray());
        if (!snapshot.HasInfo)
            return snapshot;

        var i = doc.Information;
        snapshot.Info = new PdfInfoDict
        {
            Title = i.Title,
            Author = i.Author,
            Subject = i.Subject,
            Keywords = i.Keywords,
            Creator = i.Creator,
            Producer = i.Producer,
            CreationDate = i.GetCreatedDateTimeOffset()?.LocalDateTime,
            ModificationDate = i.GetModifiedDateTimeOffset()?.LocalDateTime
        };
        var custom = i.DocumentInformationDictionary!.Data
            .Where(kv => !StandardKeys.Contains(kv.Key))
            .Select(kv => (kv.Key, Value: TextOf(kv.Value)))
            .Where(kv => kv.Value is not null)
            .ToDictionary(kv => kv.Key, kv => kv.Value!);
        if (custom.Count > 0)
            snapshot.Info.Custom = custom;
        return snapshot;
    }

    private static string? TextOf(IToken token) => token switch
    {
        StringToken s => s.Data,
        HexToken h => h.Data,
        NameToken n => n.Data,
        _ => null
    };
}

/// <summary>Result of one file in <see cref="PdfMetadataFixer.FixSubjectUpperCaseWithFailures"/>.</summary>
public class PdfMetadataFixResult
{
    public string FileName { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public static class PdfMetadataFixer
{
    /// <summary>
    /// Writes each file with its Subject in upper case into <paramref name="outputFolder"/>. Status is
    /// "Fixed", or "No Subject", "Already Uppercase" or "Failed" for the files left alone.
    /// </summary>
    public static (IReadOnlyCollection<PdfMetadataFixResult> Fixed, IReadOnlyCollection<PdfMetadataFixResult> Failed)
        FixSubjectUpperCaseWithFailures(IEnumerable<string> files, string outputFolder, float fontSize)
    {
        var done = new List<PdfMetadataFixResult>();
        var failed = new List<PdfMetadataFixResult>();
        foreach (var path in files)
        {
            var result = new PdfMetadataFixResult { FileName = System.IO.Path.GetFileName(path), Path = path };
            try
            {
                var pdf = File.ReadAllBytes(path);
                var meta = PdfXmpMetadata.Read(pdf);
                var subject = meta.Info?.Subject;
                result.Status = string.IsNullOrWhiteSpace(subject) ? "No Subject"
                    : subject == subject.ToUpperInvariant() ? "Already Uppercase" : "Fixed";
                if (result.Status == "Fixed")
                {
                    meta.Info!.Subject = subject!.ToUpperInvariant();
                    Directory.CreateDirectory(outputFolder);
                    File.WriteAllBytes(System.IO.Path.Combine(outputFolder, result.FileName), PdfXmpMetadata.Rewrite(pdf, meta.Info, PdfXmpMetadata.Utf8(meta.XmpXml)));
                }
            }
            catch (Exception)
            {
                result.Status = "Failed";
            }
            (result.Status == "Fixed" ? done : failed).Add(result);
        }
        return (done, failed);
    }
}
