// Replacement of the PDF SDK Seltevan.PdfEditor: exact Info dictionary and XMP packet on a file PDFsharp
// has just saved. PDFsharp stamps its own Producer/Creator/ModDate and XMP on every save; this puts the
// wanted ones in their place by rewriting those objects and shifting the (classic) xref table it writes.
// For the optimizer it also packs the objects into object streams, which PDFsharp does not write.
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

    /// <summary>
    /// Packs the objects that are not streams of a PDFsharp-saved file into compressed object streams and
    /// writes a cross-reference stream in place of the table (PDFsharp writes neither).
    /// </summary>
    public static byte[] PackObjects(byte[] pdf)
    {
        var (xref, _, count, offsets) = Xref(pdf);
        string trailer = Raw.GetString(pdf, xref, pdf.Length - xref);
        var order = Enumerable.Range(1, count - 1).Where(n => offsets[n] > 0).OrderBy(n => offsets[n]).ToList();
        var output = new MemoryStream();
        output.Write(Raw.GetBytes("%PDF-1.5\n%\u00e2\u00e3\u00cf\u00d3\n"));
        var entries = new (int Type, int Field2, int Field3)[count + order.Count / 100 + 2];
        var packed = new List<(int Num, byte[] Body)>();
        for (int i = 0; i < order.Count; i++)
        {
            int num = order[i], start = offsets[num], next = i + 1 < order.Count ? offsets[order[i + 1]] : xref;
            var segment = pdf[start..next];
            var header = Regex.Match(Raw.GetString(segment, 0, Math.Min(40, segment.Length)), @"^\d+\s+(\d+)\s+obj");
            int end = segment.AsSpan().LastIndexOf(Raw.GetBytes("endobj"));
            var body = Raw.GetString(segment, header.Length, end - header.Length).Trim();
            if (header.Groups[1].Value == "0" && !body.EndsWith("endstream"))
            {
                packed.Add((num, Raw.GetBytes(body)));
                continue;
            }
            entries[num] = (1, (int)output.Position, int.Parse(header.Groups[1].Value));
            output.Write(segment, 0, end + "endobj".Length);
            output.WriteByte((byte)'\n');
        }
        int nextNum = count;
        foreach (var chunk in packed.Chunk(100))
        {
            var index = new StringBuilder();
            var bodies = new MemoryStream();
            for (int k = 0; k < chunk.Length; k++)
            {
                index.Append(chunk[k].Num).Append(' ').Append(bodies.Position).Append(' ');
                entries[chunk[k].Num] = (2, nextNum, k);
                bodies.Write(chunk[k].Body);
                bodies.WriteByte((byte)'\n');
            }
            var data = Zip([.. Raw.GetBytes(index.ToString()), .. bodies.ToArray()]);
            entries[nextNum] = (1, (int)output.Position, 0);
            output.Write(Raw.GetBytes($"{nextNum++} 0 obj\n<</Type/ObjStm/N {chunk.Length}/First {index.Length}/Filter/FlateDecode/Length {data.Length}>>\nstream\n"));
            output.Write(data);
            output.Write(Raw.GetBytes("\nendstream\nendobj\n"));
        }
        int xrefNum = nextNum, size = xrefNum + 1, xrefAt = (int)output.Position;
        entries[xrefNum] = (1, xrefAt, 0);
        var table = new byte[size * 7];
        for (int n = 0; n < size; n++)
        {
            table[n * 7] = (byte)entries[n].Type;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(table.AsSpan(n * 7 + 1), entries[n].Field2);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(table.AsSpan(n * 7 + 5), (short)entries[n].Field3);
        }
        var zipped = Zip(table);
        string keys = string.Concat(new[] { @"/Root\s*\d+\s+\d+\s+R", @"/Info\s*\d+\s+\d+\s+R", @"/ID\s*\[[^\]]*\]" }
            .Select(k => Regex.Match(trailer, k).Value));
        output.Write(Raw.GetBytes($"{xrefNum} 0 obj\n<</Type/XRef/Size {size}/W[1 4 2]{keys}/Filter/FlateDecode/Length {zipped.Length}>>\nstream\n"));
        output.Write(zipped);
        output.Write(Raw.GetBytes($"\nendstream\nendobj\nstartxref\n{xrefAt}\n%%EOF\n"));
        return output.ToArray();
    }

    /// <summary>The streams of the document that have no filter yet, but the XMP packet (PDF/A keeps it plain).</summary>
    internal static IEnumerable<PdfDictionary> Unzipped(PdfDocument doc) => doc.Internals.GetAllObjects().OfType<PdfDictionary>()
        .Where(d => d.Stream is { } s && !s.IsFiltered() && d.Elements.GetName("/Type") != "/Metadata");

    /// <summary>Flate-compresses the <see cref="Unzipped"/> streams.</summary>
    internal static void ZipStreams(PdfDocument doc)
    {
        foreach (var dict in Unzipped(doc).ToList())
        {
            dict.Stream.Value = Zip(dict.Stream.Value);
            dict.Elements.SetName("/Filter", "/FlateDecode");
        }
    }

    internal static byte[] Zip(byte[] data)
    {
        var zipped = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(zipped, System.IO.Compression.CompressionLevel.SmallestSize))
            z.Write(data);
        return zipped.ToArray();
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
