// Replacement of the PDF SDK Seltevan.PdfEditor: PDF/A-1b/2b/3b identification and a plain checker.
// Convert removes what it can that the level forbids (JavaScript and other actions that run code, embedded
// files below 3b, page transparency groups for 1b) and writes the PDF/A identification with PDFsharp (XMP
// pdfaid part and conformance, sRGB output intent). It does not embed missing fonts or remove transparent
// content, and an encrypted file fails (PDFsharp needs its owner password); Validate reports those.
// Validate checks: encryption, the XMP pdfaid part/conformance, the PDF/A output intent, JavaScript and
// additional actions, embedded files, fonts embedded in page resources, and (1b) transparency.
// It does NOT check the trailer /ID, colour spaces against the output intent, fonts inside form XObjects or
// annotations, font widths/encodings, XMP vs Info consistency, annotation flags/appearances, image and filter
// rules, or PDF syntax: a pass here is not a full ISO 19005 validation.
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Seltevan.PdfEditor;

public enum PdfALevel { PdfA1b, PdfA2b, PdfA3b }

public class PdfAValidationResult
{
    public bool IsCompliant { get; set; }
    public List<PdfAViolation>? Violations { get; set; }
}

public class PdfAViolation
{
    public string? Code { get; set; }
    public string? Message { get; set; }
    /// <summary>True when <see cref="PdfAConverter.Convert"/> removes the cause.</summary>
    public bool CanAutoFix { get; set; }
}

public static class PdfAConverter
{
    public static byte[] Convert(byte[] pdf, PdfALevel level)
    {
        using var doc = PdfFormFiller.Open(pdf);
        var catalog = doc.Internals.Catalog;
        var names = catalog.Elements.GetDictionary("/Names");
        names?.Elements.Remove("/JavaScript");
        if (level != PdfALevel.PdfA3b) names?.Elements.Remove("/EmbeddedFiles");
        if (IsJavaScript(catalog.Elements["/OpenAction"])) catalog.Elements.Remove("/OpenAction");
        catalog.Elements.Remove("/AA");
        foreach (var page in doc.Pages)
        {
            page.Elements.Remove("/AA");
            // A page group only sets how transparent content blends; PDF/A-1 forbids it (alpha itself is reported by Validate).
            if (level == PdfALevel.PdfA1b) page.Elements.Remove("/Group");
            foreach (var annot in Annotations(page))
            {
                annot.Elements.Remove("/AA");
                if (IsJavaScript(annot.Elements["/A"])) annot.Elements.Remove("/A");
            }
        }
        doc.Version = level == PdfALevel.PdfA1b ? 14 : 17;
        var ms = new MemoryStream();
        SaveAsPdfA(doc, ms, Part(level).ToString(), "B");
        return ms.ToArray();
    }

    /// <summary>The pdfaid part and conformance a document's XMP names, or null when it names none.</summary>
    internal static (string Part, string Conformance)? Identification(PdfDocument doc)
    {
        var id = Regex.Match(Xmp(doc) ?? "", @"pdfaid:part(?:>|="")\s*(\d).*?pdfaid:conformance(?:>|="")\s*([ABUabu])", RegexOptions.Singleline);
        return id.Success ? (id.Groups[1].Value, id.Groups[2].Value.ToUpperInvariant()) : null;
    }

    /// <summary>PDFsharp writes a fresh XMP packet (from the Info dictionary) marked PDF/A-1a and an sRGB output intent;
    /// the output passes through <see cref="IdentifyingStream"/>, which names the wanted part and conformance instead.</summary>
    internal static void SaveAsPdfA(PdfDocument doc, Stream output, string part, string conformance)
    {
        var catalog = doc.Internals.Catalog;
        catalog.Elements.Remove("/OutputIntents");
        // PDFsharp adds its packet after dropping unreachable objects, so the old one goes now.
        if (catalog.Elements.GetObject("/Metadata") is { Reference: not null } old) doc.Internals.RemoveObject(old);
        catalog.Elements.Remove("/Metadata");
        // SetPdfA fails on viewer preferences read from a file: it gets fresh ones, then the old entries go back in.
        var preferences = PdfFormFiller.Deref(catalog.Elements["/ViewerPreferences"]) as PdfDictionary;
        catalog.Elements.Remove("/ViewerPreferences");
        doc.SetPdfA();
        foreach (var key in preferences?.Elements.Keys ?? [])
            catalog.Elements.GetDictionary("/ViewerPreferences")!.Elements[key] = preferences!.Elements[key];
        // PDFsharp writes the XMP dates from the Info dictionary, which a file read in may lack: both get the same ones.
        var now = DateTime.Now;
        if (doc.Info.CreationDate == default) doc.Info.CreationDate = now;
        doc.Info.ModificationDate = now;
        var identifying = new IdentifyingStream(output, part, conformance);
        doc.Save(identifying);
        if (identifying.Replaced != 2) throw new InvalidOperationException("PDF/A identification was not written.");
    }

    private static string? Xmp(PdfDocument doc) =>
        doc.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream?.UnfilteredValue is { } x ? Encoding.UTF8.GetString(x) : null;

    /// <summary>Runs the checks listed at the top of this file; what they don't cover is not reported.</summary>
    public static PdfAValidationResult Validate(byte[] pdf, PdfALevel level)
    {
        var v = new List<PdfAViolation>();
        void Add(string code, string message, bool fix) => v.Add(new PdfAViolation { Code = code, Message = message, CanAutoFix = fix });
        PdfDocument doc;
        try { doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import); }
        catch (PdfReaderException) when (Encoding.Latin1.GetString(pdf).Contains("/Encrypt"))
        {
            Add("ENCRYPT", "The file is password protected; PDF/A forbids encryption.", false);
            return new PdfAValidationResult { Violations = v };
        }
        using (doc)
        {
            var catalog = doc.Internals.Catalog;
            // PDFsharp reports a file opened without a password as not encrypted; PdfPig tells.
            using (var pig = UglyToad.PdfPig.PdfDocument.Open(pdf))
                if (pig.IsEncrypted) Add("ENCRYPT", "The file is encrypted; PDF/A forbids encryption.", false);
            var xmp = Xmp(doc);
            var part = xmp == null ? null : Regex.Match(xmp, @"pdfaid:part(?:>|="")\s*(\d)").Groups[1].Value;
            var conformance = xmp == null ? null : Regex.Match(xmp, @"pdfaid:conformance(?:>|="")\s*([ABUabu])").Groups[1].Value.ToUpperInvariant();
            if (xmp == null) Add("XMP", "No XMP metadata stream in the catalog.", true);
            else if (part != Part(level).ToString() || conformance is not ("A" or "B" or "U") || (conformance == "U" && level == PdfALevel.PdfA1b))
                Add("PDFAID", $"XMP identifies the file as PDF/A part '{part}' conformance '{conformance}', not {level}.", true);
            var intents = catalog.Elements.GetArray("/OutputIntents")?.Elements.Select(PdfFormFiller.Deref).OfType<PdfDictionary>();
            if (intents?.Any(i => i.Elements.GetName("/S") == "/GTS_PDFA1" && i.Elements.ContainsKey("/DestOutputProfile")) != true)
                Add("OUTPUTINTENT", "No GTS_PDFA1 output intent with an ICC profile.", true);
            var names = catalog.Elements.GetDictionary("/Names");
            bool js = names?.Elements.ContainsKey("/JavaScript") == true || IsJavaScript(catalog.Elements["/OpenAction"]) || catalog.Elements.ContainsKey("/AA");
            var missingFonts = new SortedSet<string>();
            bool transparency = false;
            foreach (var page in doc.Pages)
            {
                js |= page.Elements.ContainsKey("/AA") || Annotations(page).Any(a => a.Elements.ContainsKey("/AA") || IsJavaScript(a.Elements["/A"]));
                var resources = page.Elements.GetDictionary("/Resources");
                foreach (var font in Values(resources?.Elements.GetDictionary("/Font")))
                {
                    var f = font.Elements.GetName("/Subtype") == "/Type0" ? PdfFormFiller.Deref(font.Elements.GetArray("/DescendantFonts")?.Elements[0]) as PdfDictionary : font;
                    var descriptor = f?.Elements.GetDictionary("/FontDescriptor");
                    if (font.Elements.GetName("/Subtype") != "/Type3" && !new[] { "/FontFile", "/FontFile2", "/FontFile3" }.Any(k => descriptor?.Elements.ContainsKey(k) == true))
                        missingFonts.Add(font.Elements.GetName("/BaseFont").TrimStart('/'));
                }
                transparency |= page.Elements.GetDictionary("/Group")?.Elements.GetName("/S") == "/Transparency"
                    || Values(resources?.Elements.GetDictionary("/ExtGState")).Any(g =>
                        (g.Elements.ContainsKey("/SMask") && g.Elements.GetName("/SMask") != "/None")
                        || (g.Elements.ContainsKey("/CA") && g.Elements.GetReal("/CA") < 1) || (g.Elements.ContainsKey("/ca") && g.Elements.GetReal("/ca") < 1))
                    || Values(resources?.Elements.GetDictionary("/XObject")).Any(x => x.Elements.ContainsKey("/SMask"));
            }
            if (js) Add("JAVASCRIPT", "The file contains JavaScript or additional actions.", true);
            if (names?.Elements.ContainsKey("/EmbeddedFiles") == true && level != PdfALevel.PdfA3b)
                Add("EMBEDDED", level == PdfALevel.PdfA1b ? "PDF/A-1 forbids embedded files."
                    : "Embedded files must themselves be PDF/A in PDF/A-2; they are not checked here.", true);
            if (missingFonts.Count > 0) Add("FONTS", "Fonts not embedded: " + string.Join(", ", missingFonts), false);
            if (transparency && level == PdfALevel.PdfA1b) Add("TRANSPARENCY", "PDF/A-1 forbids transparency (soft masks, constant alpha, transparency groups).", false);
        }
        return new PdfAValidationResult { IsCompliant = v.Count == 0, Violations = v };
    }

    private static int Part(PdfALevel level) => level switch { PdfALevel.PdfA1b => 1, PdfALevel.PdfA2b => 2, _ => 3 };

    private static bool IsJavaScript(PdfItem? action) =>
        PdfFormFiller.Deref(action) is PdfDictionary d && d.Elements.GetName("/S") == "/JavaScript";

    private static IEnumerable<PdfDictionary> Annotations(PdfPage page) =>
        page.Elements.GetArray("/Annots")?.Elements.Select(PdfFormFiller.Deref).OfType<PdfDictionary>() ?? [];

    private static IEnumerable<PdfDictionary> Values(PdfDictionary? d) =>
        d?.Elements.Values.Select(PdfFormFiller.Deref).OfType<PdfDictionary>() ?? [];

    /// <summary>Writes through to <paramref name="inner"/>, replacing PDFsharp's PDF/A-1a identification by the same-length
    /// wanted one as it is written, so xref offsets and a signature's byte ranges stay right.</summary>
    private sealed class IdentifyingStream(Stream inner, string part, string conformance) : Stream
    {
        private readonly (byte[] From, byte[] To)[] _edits =
        [
            (Encoding.ASCII.GetBytes("<pdfaid:part>1</pdfaid:part>"), Encoding.ASCII.GetBytes($"<pdfaid:part>{part}</pdfaid:part>")),
            (Encoding.ASCII.GetBytes("<pdfaid:conformance>A</pdfaid:conformance>"), Encoding.ASCII.GetBytes($"<pdfaid:conformance>{conformance}</pdfaid:conformance>")),
        ];

        public int Replaced { get; private set; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var chunk = buffer.AsSpan(offset, count).ToArray();
            foreach (var (from, to) in _edits)
                if (chunk.AsSpan().IndexOf(from) is var at and >= 0)
                {
                    to.CopyTo(chunk, at);
                    Replaced++;
                }
            inner.Write(chunk);
        }

        public override void Write(ReadOnlySpan<byte> buffer) => Write(buffer.ToArray(), 0, buffer.Length);
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);
        public override void Flush() => inner.Flush();
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
    }
}
