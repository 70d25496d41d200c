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
        var sources = new[] { TestPdfs.Create(Path.Combine(dir, "a.pdf"), "ACME one"), TestPdfs.Create(Path.Combine(dir, "b.pdf"), "ACME two") };
        app.Dashboard.HandleFileDrop(sources);
        app.FindReplace.Pairs[0].FindText = "ACME";
        app.FindReplace.Pairs[0].ReplaceText = "Acme";
        app.Watermark.Text = "DRAFT";
        app.Watermark.IncludeInPipeline = true;
        app.NavigateToCommand.Execute("batch");

        await app.Pipeline.ExecutePipelineCommand.ExecuteAsync(null);

        foreach (var name in new[] { "a", "b" })
        {
            var text = Assert.Single(TestPdfs.PageTexts(Path.Combine(dir, $"{name}_pipeline.pdf")));
            Assert.Contains("Acme", text);
            Assert.Contains("DRAFT", text);
            Assert.Contains("PDF Batch Editor trial mode", text);
        }
        Assert.All(sources, s => Assert.Contains("ACME", TestPdfs.PageTexts(s)[0]));
        Assert.StartsWith("2 files processed, 4 steps", app.Pipeline.LastResultSummary);

        // Watermark, then Security: the encrypted copies keep the watermark and the trial stamp.
        app.Security.UserPassword = "pw";
        var security = app.Pipeline.Steps.Single(s => s.StepType == PipelineStepType.Security);
        while (app.Pipeline.Steps.IndexOf(security) < app.Pipeline.Steps.IndexOf(app.Pipeline.Steps.Single(s => s.StepType == PipelineStepType.Watermark)))
            app.Pipeline.MoveStepDownCommand.Execute(security);
        app.Pipeline.RefreshDetectedSteps();

        await app.Pipeline.ExecutePipelineCommand.ExecuteAsync(null);

        var output = Path.Combine(dir, "a_pipeline.pdf");
        Assert.ThrowsAny<Exception>(() => TestPdfs.PageTexts(output));
        var locked = Assert.Single(TestPdfs.PageTexts(output, "pw"));
        Assert.Contains("DRAFT", locked);
        Assert.Contains("PDF Batch Editor trial mode", locked);
        Assert.StartsWith("2 files processed, 6 steps", app.Pipeline.LastResultSummary);
    }
}
