// Replacement of the PDF SDK Seltevan.PdfEditor: PDF optimizing over PDFsharp (downsampling images shown
// above MaxImageDpi, Flate-compressing the streams and packing the other objects into object streams,
// merging identical streams, removing metadata); PdfPig measures where images are shown, SkiaSharp
// re-encodes JPEGs.
using System.IO.Compression;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Seltevan.PdfEditor;

public class PdfOptimizeOptions
{
    public int MaxImageDpi { get; set; } = 150;
    public bool DownsampleImages { get; set; }
    public bool CompressStreams { get; set; } = true;
    public bool RemoveMetadata { get; set; }
    public bool RemoveDuplicateObjects { get; set; } = true;
    public int JpegQuality { get; set; } = 85;
}

public static class PdfOptimizer
{
    /// <summary>Returns the optimized PDF; without RemoveMetadata a result larger than the input gives the input back.</summary>
    public static byte[] Optimize(byte[] pdf, PdfOptimizeOptions o)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        if (o.DownsampleImages && o.MaxImageDpi > 0)
            Downsample(doc, pdf, o.MaxImageDpi, o.JpegQuality);
        // Merging reads the page contents, which PDFsharp then holds unpacked, so it goes before compressing.
        if (o.RemoveDuplicateObjects)
            MergeIdenticalStreams(doc);
        if (o.CompressStreams)
            PdfRewrite.ZipStreams(doc);

        var result = o.RemoveMetadata ? PdfRewrite.Save(doc, null, null) : PdfRewrite.SaveKeepingMetadata(doc, pdf);
        if (o.CompressStreams)
            result = PdfRewrite.PackObjects(result);
        return !o.RemoveMetadata && result.Length > pdf.Length ? pdf : result;
    }

    /// <summary>Same as <see cref="Optimize"/>, file to file.</summary>
    public static Task OptimizeAsync(string inPath, string outPath, PdfOptimizeOptions o, CancellationToken ct) => Task.Run(() =>
    {
        var result = Optimize(File.ReadAllBytes(inPath), o);
        File.WriteAllBytes(outPath, result);
    }, ct);

    /// <summary>
    /// Scales down the 8-bit RGB/Gray JPEG and Flate images that are shown (at their largest) above
    /// <paramref name="maxDpi"/>; images with masks, decode arrays or predictors are left as they are.
    /// </summary>
    private static void Downsample(PdfDocument doc, byte[] pdf, int maxDpi, int jpegQuality)
    {
        var shownDpi = new Dictionary<string, double>();
        using (var pig = UglyToad.PdfPig.PdfDocument.Open(pdf))
        {
            foreach (var image in pig.GetPages().SelectMany(p => p.GetImages()))
            {
                var box = image.BoundingBox;
                if (image.IsInlineImage || box.Width <= 0 || box.Height <= 0)
                    continue;
                var key = Hash(image.RawMemory.Span);
                double dpi = Math.Max(image.WidthInSamples / box.Width, image.HeightInSamples / box.Height) * 72;
                shownDpi[key] = Math.Min(shownDpi.GetValueOrDefault(key, double.MaxValue), dpi);
            }
        }
        foreach (var dict in doc.Internals.GetAllObjects().OfType<PdfDictionary>())
        {
            var e = dict.Elements;
            if (dict.Stream is not { } s || e.GetName("/Subtype") != "/Image" || !shownDpi.TryGetValue(Hash(s.Value), out var dpi) || dpi <= maxDpi
                || e.GetInteger("/BitsPerComponent") != 8 || e["/SMask"] is not null || e["/Mask"] is not null || e["/Decode"] is not null || e["/DecodeParms"] is not null)
                continue;
            int channels = e.GetName("/ColorSpace") switch { "/DeviceRGB" => 3, "/DeviceGray" => 1, _ => 0 };
            int w = e.GetInteger("/Width"), h = e.GetInteger("/Height");
            int nw = Math.Max(1, (int)(w * maxDpi / dpi)), nh = Math.Max(1, (int)(h * maxDpi / dpi));
            if (channels == 0)
                continue;
            if (e.GetName("/Filter") == "/DCTDecode")
            {
                using var bitmap = SKBitmap.Decode(s.Value);
                using var small = bitmap.Resize(new SKSizeI(nw, nh), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                s.Value = small.Encode(SKEncodedImageFormat.Jpeg, jpegQuality).ToArray();
            }
            else if (e.GetName("/Filter") == "/FlateDecode")
            {
                using var unzip = new ZLibStream(new MemoryStream(s.Value), CompressionMode.Decompress);
                var samples = new MemoryStream();
                unzip.CopyTo(samples);
                s.Value = PdfRewrite.Zip(BoxScale(samples.ToArray(), w, h, channels, nw, nh));
            }
            else
                continue;
            e.SetInteger("/Width", nw);
            e.SetInteger("/Height", nh);
        }
    }

    /// <summary>Each new sample is the average of the source samples its area covers.</summary>
    private static byte[] BoxScale(byte[] src, int w, int h, int channels, int nw, int nh)
    {
        var dst = new byte[nw * nh * channels];
        for (int y = 0; y < nh; y++)
        for (int x = 0; x < nw; x++)
        {
            int x0 = x * w / nw, x1 = Math.Max(x0 + 1, (x + 1) * w / nw), y0 = y * h / nh, y1 = Math.Max(y0 + 1, (y + 1) * h / nh);
            for (int c = 0; c < channels; c++)
            {
                int sum = 0;
                for (int sy = y0; sy < y1; sy++)
                for (int sx = x0; sx < x1; sx++)
                    sum += src[(sy * w + sx) * channels + c];
                dst[(y * nw + x) * channels + c] = (byte)(sum / ((x1 - x0) * (y1 - y0)));
            }
        }
        return dst;
    }

    private static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>Points every reference to a stream at the first stream with the same dictionary and bytes;
    /// the copies are then unreachable and PDFsharp leaves them out on save. Page content streams stay each
    /// page's own, as a later stamp appends to them page by page.</summary>
    private static void MergeIdenticalStreams(PdfDocument doc)
    {
        var first = new Dictionary<string, PdfReference>();
        var map = new Dictionary<PdfReference, PdfReference>();
        var contents = doc.Pages.Cast<PdfPage>().SelectMany(p => p.Contents.Elements.OfType<PdfReference>()).ToHashSet();
        foreach (var dict in doc.Internals.GetAllObjects().OfType<PdfDictionary>())
        {
            if (dict.Stream is null || dict.Reference is null || contents.Contains(dict.Reference))
                continue;
            var key = Hash(dict.Stream.Value) + string.Join(" ",
                dict.Elements.Where(e => e.Key != "/Length").Select(e => e.Key + "=" + e.Value));
            if (!first.TryAdd(key, dict.Reference))
                map[dict.Reference] = first[key];
        }
        if (map.Count == 0)
            return;
        foreach (var obj in doc.Internals.GetAllObjects())
            Repoint(obj, map);
    }

    private static void Repoint(PdfItem item, Dictionary<PdfReference, PdfReference> map)
    {
        if (item is PdfDictionary dict)
        {
            foreach (var key in dict.Elements.Keys.ToList())
            {
                if (dict.Elements[key] is PdfReference r && map.TryGetValue(r, out var to))
                    dict.Elements[key] = to;
                else if (dict.Elements[key] is PdfDictionary or PdfArray && dict.Elements[key] is PdfObject { IsIndirect: false } inner)
                    Repoint(inner, map);
            }
        }
        else if (item is PdfArray array)
        {
            for (int i = 0; i < array.Elements.Count; i++)
            {
                if (array.Elements[i] is PdfReference r && map.TryGetValue(r, out var to))
                    array.Elements[i] = to;
                else if (array.Elements[i] is PdfObject { IsIndirect: false } inner and (PdfDictionary or PdfArray))
                    Repoint(inner, map);
            }
        }
    }
}
