using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using PdfBatchEditor.Models;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Tests;

/// <summary>The batch pipeline, run from its tile as the screen runs it, in the no-licence trial.</summary>
[Collection(nameof(LicenseTests))]
public class PipelineTests : IDisposable
{
    private readonly string? _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public PipelineTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestPdfs.Dir());

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);

    [Fact]
    public async Task Pipeline_chains_the_tiles_steps_into_one_suffixed_copy_per_file_and_keeps_the_sources()
    {
        if (DispatcherProvider.Current.GetForCurrentThread() is null)
            DispatcherProvider.SetCurrent(new ViewsTests.InlineDispatcherProvider());
        var app = MauiProgram.CreateMauiApp().Services.GetRequiredService<MainViewModel>();
        var dir = TestPdfs.Dir();
        var sources = new[] { TestPdfs.Create(Path.Combine(dir, "a.pdf"), "ACME one", "ACME 1"), TestPdfs.Create(Path.Combine(dir, "b.pdf"), "ACME two", "ACME 2") };
        app.Dashboard.HandleFileDrop(sources);
        app.FindReplace.Pairs[0].FindText = "ACME";
        app.FindReplace.Pairs[0].ReplaceText = "Acme";
        app.Watermark.Text = "DRAFT";
        app.Watermark.IncludeInPipeline = true;
        app.Bates.IncludeInPipeline = true;
        app.Optimize.IncludeInPipeline = true;
        void MoveBelow(PipelineStepType step, PipelineStepType above)
        {
            var moving = app.Pipeline.Steps.Single(s => s.StepType == step);
            while (app.Pipeline.Steps.IndexOf(moving) < app.Pipeline.Steps.IndexOf(app.Pipeline.Steps.Single(s => s.StepType == above)))
                app.Pipeline.MoveStepDownCommand.Execute(moving);
            app.Pipeline.RefreshDetectedSteps();
        }
        // Bates, Watermark, then Optimize: the stamps' equal streams must stay each page's own.
        MoveBelow(PipelineStepType.Optimize, PipelineStepType.Watermark);
        app.NavigateToCommand.Execute("batch");

        await app.Pipeline.ExecutePipelineCommand.ExecuteAsync(null);

        foreach (var name in new[] { "a", "b" })
        {
            var output = Path.Combine(dir, $"{name}_pipeline.pdf");
            Assert.All(TestPdfs.PageTexts(output), text =>
            {
                Assert.Contains("Acme", text);
                Assert.Contains("DRAFT", text);
                Assert.Contains("PDF Batch Editor trial mode", text);
            });
            TestPdfs.AssertSound(output);
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(output, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            var contents = doc.Pages.Cast<PdfSharp.Pdf.PdfPage>().SelectMany(p => p.Elements.GetArray("/Contents")!.Elements.Select(e => ((PdfSharp.Pdf.Advanced.PdfReference)e).Value));
            Assert.All(contents, c => Assert.Equal("/FlateDecode", ((PdfSharp.Pdf.PdfDictionary)c).Elements.GetName("/Filter")));
        }
        Assert.All(sources, s => Assert.Contains("ACME", TestPdfs.PageTexts(s)[0]));
        Assert.StartsWith("2 files processed, 8 steps", app.Pipeline.LastResultSummary);

        // Then Security: the encrypted copies keep the watermark and the trial stamp.
        app.Security.UserPassword = "pw";
        MoveBelow(PipelineStepType.Security, PipelineStepType.Optimize);

        await app.Pipeline.ExecutePipelineCommand.ExecuteAsync(null);

        var encrypted = Path.Combine(dir, "a_pipeline.pdf");
        Assert.ThrowsAny<Exception>(() => TestPdfs.PageTexts(encrypted));
        Assert.All(TestPdfs.PageTexts(encrypted, "pw"), text =>
        {
            Assert.Contains("DRAFT", text);
            Assert.Contains("PDF Batch Editor trial mode", text);
        });
        Assert.StartsWith("2 files processed, 10 steps", app.Pipeline.LastResultSummary);
    }
}
