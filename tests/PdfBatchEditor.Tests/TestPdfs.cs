using System.Diagnostics;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PdfBatchEditor.Tests;

/// <summary>Makes small PDFs for the tests (one text line per page) and reads their text back.</summary>
internal static class TestPdfs
{
    public static string Dir() => Directory.CreateTempSubdirectory("pbe-").FullName;

    /// <summary>The app's file items for the paths, as the Dashboard loads them.</summary>
    public static List<PdfFileItem> Items(params string[] paths) => new FileService().LoadFiles(paths);

    /// <summary>Runs a command-line tool; its exit code and output (stdout, then stderr).</summary>
    public static (int Exit, string Output) Run(string tool, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public static string Create(string path, params string[] pageTexts)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pageTexts)
            builder.AddPage(PageSize.A4).AddText(text, 14, new PdfPoint(72, 720), font);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    public static string[] PageTexts(string path, string? password = null)
    {
        using var doc = password is null ? PdfDocument.Open(path) : PdfDocument.Open(path, new ParsingOptions { Password = password });
        return doc.GetPages().Select(p => p.Text).ToArray();
    }

    /// <summary>A one-page PDF with an AcroForm text field per name (hand-written objects, real xref).</summary>
    public static string CreateForm(string path, params string[] fieldNames)
    {
        var widgets = Enumerable.Range(0, fieldNames.Length).Select(i => $"{5 + i} 0 R").ToArray();
        var objects = new List<string>
        {
            $"<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [{string.Join(" ", widgets)}] /DA (/Helv 0 Tf 0 g) /DR << /Font << /Helv 4 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [{string.Join(" ", widgets)}] /Resources << /Font << /Helv 4 0 R >> >> >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        objects.AddRange(fieldNames.Select((name, i) =>
            $"<< /Type /Annot /Subtype /Widget /FT /Tx /T ({name}) /Rect [72 {700 - 40 * i} 320 {720 - 40 * i}] /P 3 0 R /F 4 /DA (/Helv 12 Tf 0 g) >>"));
        return WriteObjects(path, objects);
    }

    /// <summary>A one-page PDF showing <paramref name="text"/> twice: first inside a form XObject drawn by another
    /// one (each moved by its /Matrix), then in the page's content after a 2×2 inline image whose data holds
    /// bytes above 127 and "EI".</summary>
    public static string CreateDrawn(string path, string text)
    {
        static string Stream(string dict, string data) => $"<< {dict} /Length {data.Length} >>\nstream\n{data}\nendstream";
        return WriteObjects(path,
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 5 0 R /Resources << /Font << /F1 4 0 R >> /XObject << /Outer 6 0 R >> >> >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            Stream("", $"q 1 0 0 1 0 -100 cm /Outer Do Q q 40 0 0 40 300 600 cm BI /W 2 /H 2 /CS /G /BPC 8 ID \u00ff\u0080EI EI Q BT /F1 14 Tf 72 720 Td ({text}) Tj ET"),
            Stream("/Type /XObject /Subtype /Form /BBox [0 0 612 792] /Matrix [1 0 0 1 0 -50] /Resources << /XObject << /Inner 7 0 R >> >>", "/Inner Do"),
            Stream("/Type /XObject /Subtype /Form /BBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >>", $"BT /F1 14 Tf 72 720 Td ({text}) Tj ET"),
        ]);
    }

    /// <summary>Writes the objects (numbered from 1, the first the catalog) as a PDF with a real xref.</summary>
    static string WriteObjects(string path, List<string> objects)
    {
        var pdf = new System.Text.StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), System.Text.Encoding.Latin1);
        return path;
    }

    /// <summary>Asserts that qpdf finds no error or warning and that poppler renders every page without one.</summary>
    public static void AssertSound(string path)
    {
        var check = Run("qpdf", "--check", path);
        Assert.True(check.Exit == 0 && !check.Output.Contains("WARNING"), check.Output);
        Assert.Equal("", Run("pdftoppm", "-r", "20", path, Path.Combine(Dir(), "page")).Output);
    }

    /// <summary>The text values of a PDF's form fields, by field name.</summary>
    public static Dictionary<string, string?> FieldValues(string path)
    {
        using var doc = PdfDocument.Open(path);
        return doc.TryGetForm(out var form)
            ? form.Fields.OfType<UglyToad.PdfPig.AcroForms.Fields.AcroTextField>()
                .ToDictionary(f => f.Information.PartialName ?? string.Empty, f => f.Value)
            : new();
    }

    /// <summary>Renders one page with pdftoppm (grey PGM) and decodes the QR code on it, or null.</summary>
    public static string? DecodeQr(string path, int page = 1)
    {
        var prefix = Path.Combine(Dir(), "page");
        using (var p = System.Diagnostics.Process.Start("pdftoppm", ["-gray", "-r", "150", "-f", $"{page}", "-l", $"{page}", "-singlefile", path, prefix]))
            p.WaitForExit();
        var pgm = File.ReadAllBytes(prefix + ".pgm");
        // Binary PGM: "P5", width, height, max value, then one byte per pixel.
        int pos = 0;
        string Next()
        {
            while (char.IsWhiteSpace((char)pgm[pos])) pos++;
            int start = pos;
            while (!char.IsWhiteSpace((char)pgm[pos])) pos++;
            return System.Text.Encoding.ASCII.GetString(pgm, start, pos - start);
        }
        Next();
        int w = int.Parse(Next()), h = int.Parse(Next());
        Next();
        var pixels = pgm.AsSpan(pos + 1, w * h).ToArray();
        var reader = new ZXing.BarcodeReaderGeneric { Options = { TryHarder = true, PossibleFormats = [ZXing.BarcodeFormat.QR_CODE] } };
        return reader.Decode(new ZXing.RGBLuminanceSource(pixels, w, h, ZXing.RGBLuminanceSource.BitmapFormat.Gray8))?.Text;
    }
}
