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
}
