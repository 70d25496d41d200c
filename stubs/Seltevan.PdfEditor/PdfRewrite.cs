// Replacement of the PDF SDK Seltevan.PdfEditor: exact Info dictionary and XMP packet on a file PDFsharp
// has just saved. PDFsharp stamps its own Producer/Creator/ModDate and XMP on every save; this puts the
// wanted ones in their place by rewriting those objects and shifting the (classic) xref table it writes.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;

namespace Seltevan.PdfEditor;

internal static class PdfRewrite
{
    private static readonly Encoding Raw = Encoding.Latin1;
    private static readonly string[] Standard = ["Title", "Author", "Subject", "Keywords", "Creator", "Producer"];

    /// <summary>Saves the document with exactly this Info dictionary and XMP packet (see <see cref="Finish"/>).</summary>
    public static byte[] Save(PdfDocument doc, PdfInfoDict? info, byte[]? xmp)
    {
        // The old packet goes, so that only the one PDFsharp writes (and Finish replaces) is left.
        if (doc.Internals.Catalog.Elements.GetObject("/Metadata") is { Reference: not null } old)
            doc.Internals.RemoveObject(old);
        doc.Internals.Catalog.Elements.Remove("/Metadata");
        // PDFsharp's own Flate output lacks the final block (qpdf warns), so drawn content stays unpacked.
        doc.Options.CompressContentStreams = false;
        return Finish(PdfSecurity.Save(doc), info, xmp);
    }

    /// <summary>Saves a document opened from <paramref name="source"/> with its Info dictionary and XMP packet as they were.</summary>
    public static byte[] SaveKeepingMetadata(PdfDocument doc, byte[] source)
    {
        var meta = PdfXmpMetadata.Read(source);
        return Save(doc, meta.Info, PdfXmpMetadata.Utf8(meta.XmpXml));
    }

    /// <summary>Sets the Info dictionary of a PDFsharp-saved file to <paramref name="info"/> (empty when null)
    /// and its XMP packet to <paramref name="xmp"/> (no /Metadata at all when null).</summary>
    private static byte[] Finish(byte[] saved, PdfInfoDict? info, byte[]? xmp)
    {
        string trailer = Raw.GetString(saved, LastIndexOf(saved, "trailer"), saved.Length - LastIndexOf(saved, "trailer"));
        int infoNum = int.Parse(Regex.Match(trailer, @"/Info\s*(\d+)\s+\d+\s+R").Groups[1].Value);
        int rootNum = int.Parse(Regex.Match(trailer, @"/Root\s*(\d+)\s+\d+\s+R").Groups[1].Value);
        saved = Replace(saved, infoNum, Raw.GetBytes(InfoDictionary(info)));

        string catalog = Raw.GetString(ObjectBody(saved, rootNum));
        var meta = Regex.Match(catalog, @"/Metadata\s*(\d+)\s+\d+\s+R");
        if (!meta.Success)
            return saved;
        int metaNum = int.Parse(meta.Groups[1].Value);
        if (xmp is null)
        {
            saved = Replace(saved, rootNum, Raw.GetBytes(catalog.Remove(meta.Index, meta.Length)));
            return Replace(saved, metaNum, Raw.GetBytes("null"));
        }
        var stream = Raw.GetBytes($"<</Type/Metadata/Subtype/XML/Length {xmp.Length}>>\nstream\n")
            .Concat(xmp).Concat(Raw.GetBytes("\nendstream")).ToArray();
        return Replace(saved, metaNum, stream);
    }

    private static string InfoDictionary(PdfInfoDict? info)
    {
        var sb = new StringBuilder("<<");
        if (info is not null)
        {
            string?[] values = [info.Title, info.Author, info.Subject, info.Keywords, info.Creator, info.Producer];
            for (int i = 0; i < Standard.Length; i++)
                if (!string.IsNullOrWhiteSpace(values[i]))
                    sb.Append('/').Append(Standard[i]).Append(Text(values[i]!));
            if (info.CreationDate is { } created)
                sb.Append("/CreationDate").Append(Text(Date(created)));
            if (info.ModificationDate is { } modified)
                sb.Append("/ModDate").Append(Text(Date(modified)));
            foreach (var (key, value) in info.Custom ?? [])
                sb.Append('/').Append(Name(key)).Append(Text(value));
        }
        return sb.Append(">>").ToString();
    }

    private static string Text(string s) => s.All(c => c >= ' ' && c < 127)
        ? "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")"
        : "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";

    private static string Name(string key) => string.Concat(key.Select(c =>
        c > ' ' && c < 127 && "()<>[]{}/%#".IndexOf(c) < 0 ? c.ToString() : $"#{(byte)c:X2}"));

    private static string Date(DateTime d)
    {
        var offset = d.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(d);
        string zone = offset == TimeSpan.Zero ? "Z" : $"{(offset < TimeSpan.Zero ? '-' : '+')}{offset:hh}'{offset:mm}'";
        return "D:" + d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + zone;
    }

    private static (int xref, int first, int count, int[] offsets) Xref(byte[] pdf)
    {
        string tail = Raw.GetString(pdf, LastIndexOf(pdf, "startxref"), pdf.Length - LastIndexOf(pdf, "startxref"));
        int xref = int.Parse(Regex.Match(tail, @"startxref\s+(\d+)").Groups[1].Value);
        var head = Regex.Match(Raw.GetString(pdf, xref, Math.Min(64, pdf.Length - xref)), @"^xref\s+0\s+(\d+)\s*?\n");
        int count = int.Parse(head.Groups[1].Value), first = xref + head.Length;
        var offsets = new int[count];
        for (int i = 0; i < count; i++)
            offsets[i] = int.Parse(Raw.GetString(pdf, first + 20 * i, 10));
        return (xref, first, count, offsets);
    }

    private static (int start, int end) Extent(byte[] pdf, int num)
    {
        int start = Xref(pdf).offsets[num];
        return (start, IndexOf(pdf, "endobj", start) + "endobj".Length);
    }

    private static byte[] ObjectBody(byte[] pdf, int num)
    {
        var (start, end) = Extent(pdf, num);
        int body = IndexOf(pdf, "obj", start) + 3;
        return pdf[body..(end - "endobj".Length)];
    }

    /// <summary>Puts a new body in place of object <paramref name="num"/> and shifts the xref entries after it.</summary>
    private static byte[] Replace(byte[] pdf, int num, byte[] body)
    {
        var (start, end) = Extent(pdf, num);
        var obj = Raw.GetBytes($"{num} 0 obj\n").Concat(body).Concat(Raw.GetBytes("\nendobj")).ToArray();
        int delta = obj.Length - (end - start);
        var (xref, first, count, offsets) = Xref(pdf);
        var result = new List<byte>(pdf.Length + delta);
        result.AddRange(pdf[..start]);
        result.AddRange(obj);
        result.AddRange(pdf[end..LastIndexOf(pdf, "startxref")]);
        var bytes = result.ToArray();
        for (int i = 1; i < count; i++)
            if (offsets[i] > start)
                Raw.GetBytes((offsets[i] + delta).ToString("D10")).CopyTo(bytes, first + delta + 20 * i);
        return [.. bytes, .. Raw.GetBytes($"startxref\n{xref + delta}\n%%EOF\n")];
    }

    private static int IndexOf(byte[] pdf, string s, int from) => pdf.AsSpan(from).IndexOf(Raw.GetBytes(s)) + from;

    private static int LastIndexOf(byte[] pdf, string s) => pdf.AsSpan().LastIndexOf(Raw.GetBytes(s));
}
