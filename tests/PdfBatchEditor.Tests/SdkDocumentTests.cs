/*
 * Runs split, N-up imposition, metadata and structure-dump jobs straight through their services.
 * The files they write are checked with PdfPig, pdfinfo and qpdf. The Trial constant is passed as
 * the watermark text the trial state stamps.
 */
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Writer;

namespace PdfBatchEditor.Tests;

/// <summary>
/// Split, N-up, metadata and inspection jobs through their services, in the trial
/// state (trial watermark on), reading the real output.
/// </summary>
public class SdkDocumentTests
{
    const string Trial = LicenseGuard.WatermarkText;

    [Fact]
    public async Task Split_every_n_pages_and_by_bookmarks_and_a_file_without_bookmarks_fails()
    {
        var dir = TestPdfs.Dir();
        // Each of the five pages carries its own short text, so page counts and page order can be
        // checked by text.
        var plain = TestPdfs.Create(Path.Combine(dir, "plain.pdf"), "P1", "P2", "P3", "P4", "P5");
        var marked = Path.Combine(dir, "marked.pdf");
        var builder = new PdfDocumentBuilder();
        // marked.pdf copies the first three pages of plain.pdf and adds two bookmarks: Intro at
        // page 1 and Body at page 2.
        using (var source = UglyToad.PdfPig.PdfDocument.Open(plain))
            for (int p = 1; p <= 3; p++)
                builder.AddPage(source, p);
        builder.Bookmarks = new Bookmarks([Mark("Intro", 1), Mark("Body", 2)]);
        File.WriteAllBytes(marked, builder.Build());
        var service = new SplitService(new MessageService());
        var outDir = Path.Combine(dir, "out");

        // Splitting 5 pages every 2 gives parts of 2, 2 and 1 pages. The {name}_part{n} template
        // names them plain_part1 to plain_part3.
        var everyTwo = await service.ExecuteAsync(TestPdfs.Items(plain), SplitMode.EveryN, null, 2, 1, "{name}_part{n}", outDir,
            SplitSaveTo.ChooseFolder, true, Trial, new Progress<SplitProgress>(), default);
        // plain.pdf is passed again in bookmark mode. Having no bookmarks, it is the one file that
        // fails, while marked.pdf splits into one file per bookmark.
        var byMarks = await service.ExecuteAsync(TestPdfs.Items(marked, plain), SplitMode.Bookmarks, null, 0, 1, "", outDir,
            SplitSaveTo.ChooseFolder, true, Trial, new Progress<SplitProgress>(), default);

        Assert.Equal((1, 3), (everyTwo.FilesProcessed, everyTwo.OutputFilesCreated));
        Assert.Equal([2, 2, 1], Enumerable.Range(1, 3).Select(n => TestPdfs.PageTexts(Path.Combine(outDir, $"plain_part{n}.pdf")).Length));
        Assert.Contains("P5", TestPdfs.PageTexts(Path.Combine(outDir, "plain_part3.pdf"))[0]);
        Assert.Equal((1, 1, 2), (byMarks.FilesProcessed, byMarks.FilesFailed, byMarks.OutputFilesCreated));
        Assert.Single(TestPdfs.PageTexts(Path.Combine(outDir, "marked_Intro.pdf")));
        // Body starts at page 2 and runs to the end, so its file holds pages 2 and 3.
        Assert.Equal(2, TestPdfs.PageTexts(Path.Combine(outDir, "marked_Body.pdf")).Length);

        // Builds a top-level bookmark with no children that opens its page fitted to the window.
        static DocumentBookmarkNode Mark(string title, int page) => new(title, 0,
            new ExplicitDestination(page, ExplicitDestinationType.FitPage, ExplicitDestinationCoordinates.Empty), []);
    }

    [Fact]
    public async Task Imposition_puts_rows_times_columns_pages_on_each_sheet()
    {
        var dir = TestPdfs.Dir();
        var files = TestPdfs.Items(TestPdfs.Create(Path.Combine(dir, "a.pdf"), "A1", "A2", "A3"), TestPdfs.Create(Path.Combine(dir, "b.pdf"), "B1", "B2"));
        var output = Path.Combine(dir, "nup.pdf");

        // Two rows by one column puts 2 pages on a sheet, and pages flow on across files. Sheet 1
        // holds A1 and A2, sheet 2 holds A3 and B1, and sheet 3 holds B2, so 5 pages fill 3
        // sheets.
        var result = await new ImpositionService(new MessageService()).ExecuteAsync(files, output,
            new ImpositionSettings { Sheet = ImpositionSheet.Letter, Rows = 2, Columns = 1 }, true, Trial, new Progress<ImpositionProgress>(), default);

        Assert.True(result.Success, result.Error);
        Assert.Equal(3, result.SheetsProduced);
        var sheets = TestPdfs.PageTexts(output);
        Assert.Equal(3, sheets.Length);
        Assert.Contains("A1", sheets[0]);
        Assert.Contains("A2", sheets[0]);
        Assert.Contains("B2", sheets[2]);
        // pdfinfo must report the Letter sheet size, and qpdf --check must exit 0 on the written
        // file.
        Assert.Contains("612 x 792 pts", TestPdfs.Run("pdfinfo", output).Output);
        Assert.Equal(0, TestPdfs.Run("qpdf", "--check", output).Exit);
    }

    [Fact]
    public async Task Metadata_edits_are_written_and_read_back_and_scrub_removes_them()
    {
        var dir = TestPdfs.Dir();
        var files = TestPdfs.Items(TestPdfs.Create(Path.Combine(dir, "doc.pdf"), "text"));
        var service = new MetadataService(new MessageService());
        // InspectAsync returns one editable row per file. The edited rows are then handed to
        // ApplyAsync.
        var rows = await service.InspectAsync(files, default);
        rows[0].Title = "New Title";
        rows[0].Author = "Ann Author";
        rows[0].Producer = "My Producer";

        var applied = await service.ApplyAsync(files, rows, OutputMode.AddSuffix, "_md", "", false, true, true, Trial, new Progress<MetadataProgress>(), default);
        var written = TestPdfs.Items(Path.Combine(dir, "doc_md.pdf"));
        var readBack = (await service.InspectAsync(written, default))[0];
        // Scrub runs on the written doc_md.pdf, so its output name carries both suffixes.
        var scrubbed = await service.ScrubAsync(written, OutputMode.AddSuffix, "_clean", "", false, true, Trial, new Progress<MetadataProgress>(), default);

        Assert.Equal(1, applied.FilesProcessed);
        Assert.Equal(("New Title", "Ann Author", "My Producer"), (readBack.Title, readBack.Author, readBack.Producer));
        // The new title must also appear in the XMP that is read back.
        Assert.Contains("New Title", readBack.XmpXml);
        Assert.Equal(1, scrubbed.FilesProcessed);
        var info = TestPdfs.Run("pdfinfo", Path.Combine(dir, "doc_md_clean.pdf")).Output;
        Assert.DoesNotContain("New Title", info);
        Assert.DoesNotContain("Ann Author", info);
    }

    [Fact]
    public async Task Inspector_dump_describes_the_document_structure()
    {
        var dir = TestPdfs.Dir();
        var path = TestPdfs.Create(Path.Combine(dir, "doc.pdf"), "one", "two");

        var dump = await new PdfInspectorService().DumpStructureAsync(path);

        // Checks three lines of the text dump: the page count, the catalog line and the absence of
        // a form.
        Assert.Contains("Pages: 2", dump);
        Assert.Contains("Catalog: /Type /Pages", dump);
        Assert.Contains("AcroForm: no", dump);
    }
}
