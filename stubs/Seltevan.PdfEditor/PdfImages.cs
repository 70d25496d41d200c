// Replacement of the PDF SDK Seltevan.PdfEditor: listing, extracting and replacing the image XObjects of
// the pages (PDFsharp). An occurrence is one image entry in a page's /XObject resources, numbered from 0
// in page order. JPEG images come out as they are stored, 8-bit Gray/RGB Flate images as PNG. Vector drawings
// are the form XObjects a page draws that hold only paths (no text, no images), and the outermost q..Q blocks
// of a page's content that only paint paths, each known by a hash of its content. A form is replaced by a form
// of the same box that shows the image instead; a block's operators are replaced by drawing the image in its box.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Seltevan.PdfEditor;

/// <summary>How a replacement image is placed in the box of the image it replaces.</summary>
public enum ImageScaleMode { AspectFill, AspectFit, Stretch }

public sealed class PdfImageInfo
{
    public int Index { get; init; }
    /// <summary>1-based page.</summary>
    public int Page { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int BitsPerComponent { get; init; }
    /// <summary>Filter name without the slash, e.g. "DCTDecode"; empty when unfiltered.</summary>
    public string Filter { get; init; } = string.Empty;
    public string ColorSpace { get; init; } = string.Empty;
    /// <summary>Stored stream length in bytes.</summary>
    public int Length { get; init; }
    /// <summary>SHA-256 of the stored stream, equal for equal images.</summary>
    public string Hash { get; init; } = string.Empty;
    /// <summary>The image as a file (JPEG or PNG), null when its encoding is not one of those.</summary>
    public byte[]? Data { get; init; }
    public string Extension { get; init; } = string.Empty;
}

public sealed class PdfVectorInfo
{
    /// <summary>1-based page.</summary>
    public int Page { get; init; }
    /// <summary>SHA-256 of the drawing's content, equal for equal drawings.</summary>
    public string Signature { get; init; } = string.Empty;
    /// <summary>Size on the page in points.</summary>
    public double Width { get; init; }
    public double Height { get; init; }
}

public static class PdfImages
{
    /// <summary>Every drawing of a vector form XObject and every path group of the pages, in page order.</summary>
    public static List<PdfVectorInfo> ListVector(byte[] pdf)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var list = new List<PdfVectorInfo>();
        for (int p = 0; p < doc.PageCount; p++)
        {
            var xobjects = doc.Pages[p].Resources.Elements.GetDictionary("/XObject");
            var ctm = XMatrix.Identity;
            var saved = new Stack<XMatrix>();
            foreach (var op in ContentReader.ReadContent(doc.Pages[p]).OfType<COperator>())
            {
                var o = op.Operands;
                switch (op.OpCode.Name)
                {
                    case "q": saved.Push(ctm); break;
                    case "Q" when saved.Count > 0: ctm = saved.Pop(); break;
                    case "cm": ctm = new XMatrix(Num(o[0]), Num(o[1]), Num(o[2]), Num(o[3]), Num(o[4]), Num(o[5])) * ctm; break;
                    case "Do" when xobjects?.Elements.GetDictionary(((CName)o[0]).Name) is { } form && IsVectorForm(form):
                        var box = form.Elements.GetArray("/BBox")!;
                        var m = form.Elements.GetArray("/Matrix") is { } fm
                            ? new XMatrix(fm.Elements.GetReal(0), fm.Elements.GetReal(1), fm.Elements.GetReal(2), fm.Elements.GetReal(3), fm.Elements.GetReal(4), fm.Elements.GetReal(5)) * ctm
                            : ctm;
                        var corners = new[] { (0, 1), (0, 3), (2, 1), (2, 3) }
                            .Select(c => m.Transform(new XPoint(box.Elements.GetReal(c.Item1), box.Elements.GetReal(c.Item2)))).ToList();
                        list.Add(new PdfVectorInfo
                        {
                            Page = p + 1,
                            Signature = Convert.ToHexString(SHA256.HashData(form.Stream.UnfilteredValue)),
                            Width = corners.Max(c => c.X) - corners.Min(c => c.X),
                            Height = corners.Max(c => c.Y) - corners.Min(c => c.Y),
                        });
                        break;
                }
            }
            foreach (var group in PathGroups([.. ContentReader.ReadContent(doc.Pages[p])]))
                list.Add(new PdfVectorInfo { Page = p + 1, Signature = group.Signature, Width = group.Box.Width, Height = group.Box.Height });
        }
        return list;
    }

    /// <summary>The outermost q..Q blocks of a content that paint paths and show no text, image or shading (nor
    /// mark content), with a hash of their operators, their box on the page and the transformation in force before
    /// them. A content with inline images has none.</summary>
    private static List<(int Start, int End, string Signature, XRect Box, XMatrix Outer)> PathGroups(List<CObject> seq)
    {
        var groups = new List<(int Start, int End, string Signature, XRect Box, XMatrix Outer)>();
        if (seq.OfType<COperator>().Any(op => op.OpCode.Name == "BI")) return groups;
        var ctm = XMatrix.Identity;
        var open = new Stack<Frame>();
        for (int i = 0; i < seq.Count; i++)
        {
            if (seq[i] is not COperator op) continue;
            var o = op.Operands;
            open.TryPeek(out var top);
            switch (op.OpCode.Name)
            {
                case "q": open.Push(new Frame { Start = i, Outer = ctm }); break;
                case "Q" when top is not null:
                    open.Pop();
                    ctm = top.Outer;
                    if (top.Pure && top.Paints)
                        groups.Add((top.Start, i, Convert.ToHexString(SHA256.HashData(Encoding.Latin1.GetBytes(
                            string.Join("\n", seq.Skip(top.Start).Take(i - top.Start + 1).Select(PdfTextReplacer.Write))))),
                            new XRect(new XPoint(top.X0, top.Y0), new XPoint(top.X1, top.Y1)), top.Outer));
                    if (open.TryPeek(out var parent))
                    {
                        (parent.Pure, parent.Paints) = (parent.Pure && top.Pure, parent.Paints || top.Paints);
                        (parent.X0, parent.Y0, parent.X1, parent.Y1) = (Math.Min(parent.X0, top.X0), Math.Min(parent.Y0, top.Y0), Math.Max(parent.X1, top.X1), Math.Max(parent.Y1, top.Y1));
                    }
                    break;
                case "cm": ctm = new XMatrix(Num(o[0]), Num(o[1]), Num(o[2]), Num(o[3]), Num(o[4]), Num(o[5])) * ctm; break;
                case "m" or "l" or "c" or "v" or "y" when top is not null:
                    for (int k = 0; k + 1 < o.Count; k += 2) top.Add(ctm.Transform(new XPoint(Num(o[k]), Num(o[k + 1]))));
                    break;
                case "re" when top is not null:
                    foreach (var (dx, dy) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
                        top.Add(ctm.Transform(new XPoint(Num(o[0]) + dx * Num(o[2]), Num(o[1]) + dy * Num(o[3]))));
                    break;
                case "f" or "F" or "f*" or "S" or "s" or "B" or "B*" or "b" or "b*" when top is not null: top.Paints = true; break;
                case "BT" or "Do" or "sh" or "BMC" or "BDC" or "EMC" or "Dictionary" or "d0" or "d1" when top is not null: top.Pure = false; break;
            }
        }
        return groups.Where(g => !groups.Any(h => h.Start < g.Start && h.End > g.End)).ToList();
    }

    private sealed class Frame
    {
        public int Start;
        public XMatrix Outer;
        public bool Pure = true, Paints;
        public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue;

        public void Add(XPoint p) => (X0, Y0, X1, Y1) = (Math.Min(X0, p.X), Math.Min(Y0, p.Y), Math.Max(X1, p.X), Math.Max(Y1, p.Y));
    }

    // A form that paints paths and shows no text or image.
    private static bool IsVectorForm(PdfDictionary x)
    {
        if (x.Elements.GetName("/Subtype") != "/Form" || x.Stream is null || x.Elements.GetArray("/BBox") is null) return false;
        var ops = ContentReader.ReadContent(x.Stream.UnfilteredValue).OfType<COperator>().Select(op => op.OpCode.Name).ToList();
        return !ops.Any(n => n is "BT" or "Do" or "BI") && ops.Any(n => n is "f" or "F" or "f*" or "S" or "s" or "B" or "B*" or "b" or "b*");
    }

    private static double Num(CObject o) => o switch { CInteger i => i.Value, CReal r => r.Value, _ => 0 };

    public static List<PdfImageInfo> List(byte[] pdf)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var list = new List<PdfImageInfo>();
        foreach (var (page, _, _, image) in Occurrences(doc))
        {
            var raw = image.Stream.Value;
            string filter = image.Elements["/Filter"] is PdfArray fa ? fa.Elements.GetName(0) : image.Elements.GetName("/Filter");
            var cs = image.Elements["/ColorSpace"] switch
            {
                PdfName n => n.Value,
                PdfArray a => a.Elements.GetName(0),
                PdfReference { Value: PdfArray a } => a.Elements.GetName(0),
                _ => string.Empty,
            };
            int w = image.Elements.GetInteger("/Width"), h = image.Elements.GetInteger("/Height");
            int bpc = image.Elements.GetInteger("/BitsPerComponent");
            byte[]? data = null;
            string ext = string.Empty;
            if (filter == "/DCTDecode")
                (data, ext) = (raw, ".jpg");
            else if (bpc == 8 && filter is "" or "/FlateDecode" && Channels(image, cs) is int ch and (1 or 3)
                     && image.Stream.UnfilteredValue is { } pixels && pixels.Length == w * h * ch)
                (data, ext) = (Png(pixels, w, h, ch), ".png");
            list.Add(new PdfImageInfo
            {
                Index = list.Count, Page = page, Width = w, Height = h, BitsPerComponent = bpc,
                Filter = filter.TrimStart('/'), ColorSpace = cs.TrimStart('/'), Length = raw.Length,
                Hash = Convert.ToHexString(SHA256.HashData(raw)), Data = data, Extension = ext,
            });
        }
        return list;
    }

    /// <summary>Puts each image (PNG, JPEG or BMP bytes) in place of the occurrences given by their indices,
    /// and in place of the vector drawings with the given signatures.</summary>
    public static byte[] Replace(byte[] pdf, IEnumerable<(byte[] image, int[] indices, ImageScaleMode mode)> items,
        IEnumerable<(byte[] image, string signature, ImageScaleMode mode)>? vectors = null)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        var occurrences = Occurrences(doc).ToList();
        (PdfItem, XImage) MakeImage(byte[] bytes)
        {
            // PDFsharp makes the image XObject when the image is drawn; a scratch page is drawn on and dropped.
            var scratch = doc.AddPage();
            var ximage = XImage.FromStream(new MemoryStream(bytes));
            using (var gfx = XGraphics.FromPdfPage(scratch))
                gfx.DrawImage(ximage, 0, 0, 1, 1);
            var xobjects = scratch.Resources.Elements.GetDictionary("/XObject")!;
            var image = xobjects.Elements[xobjects.Elements.Keys.First()]!;
            doc.Pages.Remove(scratch);
            return (image, ximage);
        }
        foreach (var (bytes, indices, mode) in items)
        {
            var (newImage, ximage) = MakeImage(bytes);
            foreach (var index in indices)
            {
                if (index < 0 || index >= occurrences.Count) continue;
                var (_, resources, name, old) = occurrences[index];
                resources.Elements[name] = mode == ImageScaleMode.Stretch ? newImage
                    : FitForm(doc, newImage, (double)old.Elements.GetInteger("/Width") / old.Elements.GetInteger("/Height"),
                        (double)ximage.PixelWidth / ximage.PixelHeight, mode);
            }
        }
        foreach (var (bytes, signature, mode) in vectors ?? [])
        {
            var (newImage, ximage) = MakeImage(bytes);
            var done = new Dictionary<PdfDictionary, PdfReference>();
            foreach (var page in doc.Pages)
            {
                if (page.Resources.Elements.GetDictionary("/XObject") is not { } xobjects) continue;
                foreach (var name in xobjects.Elements.Keys.ToList())
                {
                    if (xobjects.Elements.GetDictionary(name) is not { } form || !IsVectorForm(form)
                        || Convert.ToHexString(SHA256.HashData(form.Stream.UnfilteredValue)) != signature) continue;
                    if (!done.TryGetValue(form, out var replacement))
                    {
                        // A form of the same box and matrix that draws the image over the box instead of the paths.
                        var box = form.Elements.GetArray("/BBox")!;
                        double x0 = box.Elements.GetReal(0), y0 = box.Elements.GetReal(1);
                        double w = box.Elements.GetReal(2) - x0, h = box.Elements.GetReal(3) - y0;
                        var inner = new PdfDictionary(doc);
                        inner.Elements["/Type"] = new PdfName("/XObject");
                        inner.Elements["/Subtype"] = new PdfName("/Form");
                        inner.Elements["/BBox"] = box.Clone();
                        if (form.Elements.GetArray("/Matrix") is { } matrix) inner.Elements["/Matrix"] = matrix.Clone();
                        var res = new PdfDictionary(doc);
                        res.Elements["/XObject"] = new PdfDictionary(doc);
                        res.Elements.GetDictionary("/XObject")!.Elements["/I0"] = mode == ImageScaleMode.Stretch ? newImage
                            : FitForm(doc, newImage, w / h, (double)ximage.PixelWidth / ximage.PixelHeight, mode);
                        inner.Elements["/Resources"] = res;
                        inner.CreateStream(Encoding.ASCII.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "q {0:0.####} 0 0 {1:0.####} {2:0.####} {3:0.####} cm /I0 Do Q", w, h, x0, y0)));
                        doc.Internals.AddObject(inner);
                        done[form] = replacement = inner.Reference!;
                    }
                    xobjects.Elements[name] = replacement;
                }
            }
            foreach (var page in doc.Pages)
            {
                var seq = ContentReader.ReadContent(page).ToList();
                var groups = PathGroups(seq).Where(g => g.Signature == signature).ToList();
                if (groups.Count == 0) continue;
                // The image goes on the page's resources and is drawn over each group's box in place of its operators.
                if (page.Resources.Elements.GetDictionary("/XObject") is not { } xobjects)
                    page.Resources.Elements["/XObject"] = xobjects = new PdfDictionary(doc);
                var content = new StringBuilder();
                for (int i = 0, g = 0; i < seq.Count; i++)
                {
                    if (g == groups.Count || i != groups[g].Start)
                    {
                        content.Append(PdfTextReplacer.Write(seq[i])).Append('\n');
                        continue;
                    }
                    var (_, end, _, box, outer) = groups[g++];
                    string name = $"/SeltevanVector{xobjects.Elements.Count}";
                    xobjects.Elements[name] = mode == ImageScaleMode.Stretch ? newImage
                        : FitForm(doc, newImage, box.Width / box.Height, (double)ximage.PixelWidth / ximage.PixelHeight, mode);
                    var inverse = outer;
                    inverse.Invert();
                    var m = new XMatrix(box.Width, 0, 0, box.Height, box.X, box.Y) * inverse;
                    content.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "q {0:0.#####} {1:0.#####} {2:0.#####} {3:0.#####} {4:0.#####} {5:0.#####} cm {6} Do Q\n", m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY, name));
                    i = end;
                }
                page.Contents.ReplaceContent(new CSequence()).Stream.Value = Encoding.Latin1.GetBytes(content.ToString());
            }
        }
        return PdfSecurity.Save(doc);
    }

    /// <summary>A form XObject over the unit square (where the old image was drawn) that shows the image
    /// with its own aspect ratio, inside the box (fit) or covering it, clipped (fill).</summary>
    private static PdfReference FitForm(PdfDocument doc, PdfItem image, double boxAspect, double imageAspect, ImageScaleMode mode)
    {
        double ratio = imageAspect / boxAspect;
        bool wider = mode == ImageScaleMode.AspectFit ? ratio > 1 : ratio < 1;
        double sx = wider ? 1 : ratio, sy = wider ? 1 / ratio : 1;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string content = string.Format(inv, "q 0 0 1 1 re W n {0:0.#####} 0 0 {1:0.#####} {2:0.#####} {3:0.#####} cm /I0 Do Q",
            sx, sy, (1 - sx) / 2, (1 - sy) / 2);
        var form = new PdfDictionary(doc);
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/BBox"] = new PdfArray(doc, new PdfInteger(0), new PdfInteger(0), new PdfInteger(1), new PdfInteger(1));
        var xobjects = new PdfDictionary(doc);
        xobjects.Elements["/I0"] = image;
        var resources = new PdfDictionary(doc);
        resources.Elements["/XObject"] = xobjects;
        form.Elements["/Resources"] = resources;
        form.CreateStream(Encoding.ASCII.GetBytes(content));
        doc.Internals.AddObject(form);
        return form.Reference!;
    }

    private static IEnumerable<(int Page, PdfDictionary Resources, string Name, PdfDictionary Image)> Occurrences(PdfDocument doc)
    {
        for (int p = 0; p < doc.PageCount; p++)
            foreach (var occurrence in Occurrences(p + 1, doc.Pages[p].Resources, []))
                yield return occurrence;
    }

    // Images of a resource dictionary, and of the form XObjects it holds (each form once).
    private static IEnumerable<(int Page, PdfDictionary Resources, string Name, PdfDictionary Image)> Occurrences(int page, PdfDictionary? resources, HashSet<PdfDictionary> seen)
    {
        if (resources?.Elements.GetDictionary("/XObject") is not { } xobjects) yield break;
        foreach (var name in xobjects.Elements.Keys.ToList())
        {
            if (xobjects.Elements.GetDictionary(name) is not { } x) continue;
            if (x.Elements.GetName("/Subtype") == "/Image")
                yield return (page, xobjects, name, x);
            else if (seen.Add(x))
                foreach (var inner in Occurrences(page, x.Elements.GetDictionary("/Resources"), seen))
                    yield return inner;
        }
    }

    private static int Channels(PdfDictionary image, string colorSpace) => colorSpace switch
    {
        "/DeviceGray" => 1,
        "/DeviceRGB" => 3,
        "/ICCBased" => (image.Elements["/ColorSpace"] as PdfArray ?? (image.Elements["/ColorSpace"] as PdfReference)?.Value as PdfArray)
            ?.Elements.GetDictionary(1)?.Elements.GetInteger("/N") ?? 0,
        _ => 0,
    };

    private static byte[] Png(byte[] pixels, int width, int height, int channels)
    {
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = (byte)(channels == 3 ? 2 : 0);
        Chunk(png, "IHDR", header);
        var zlib = new MemoryStream();
        using (var z = new ZLibStream(zlib, CompressionLevel.Optimal, leaveOpen: true))
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0);
                z.Write(pixels, y * width * channels, width * channels);
            }
        Chunk(png, "IDAT", zlib.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
        s.Write(buf);
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf, ~crc);
        s.Write(buf);
    }
}
