using System.Diagnostics;

namespace PdfBatchEditor.Tests;

public class StartTests
{
    /// <summary>Starts the program as the README does (Program.Main on the host stand-in) and reads what its window shows.</summary>
    [Fact]
    public async Task Program_opens_the_main_page_bound_to_the_main_view_model_and_shows_the_trial()
    {
        // Nothing listens on this port: the licence check finds no server.
        var port = LicenseTests.FreePort();
        var home = TestPdfs.Dir();
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "PdfBatchEditor.dll")])
        {
            RedirectStandardOutput = true,
            Environment =
            {
                ["HOME"] = home,
                ["XDG_CONFIG_HOME"] = null,
                ["XDG_DATA_HOME"] = null,
                ["PDFBATCHEDITOR_LICENSE_URL"] = $"http://127.0.0.1:{port}",
            },
        };
        using var app = Process.Start(info)!;
        var lines = new List<string>();
        try
        {
            // Until the licence badge changes from "Checking..." to the state the check ends in.
            while (await app.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)) is { } line)
            {
                lines.Add(line);
                if (line.StartsWith("  Button now: "))
                    break;
            }
        }
        finally
        {
            app.Kill();
        }

        Assert.Equal("  Button now: Trial (7d)", lines[^1]);
        Assert.Contains("Window \"PDF Batch Editor\" 1500x920", lines);
        Assert.Contains("Page PdfBatchEditor.MainPage bound to PdfBatchEditor.ViewModels.MainViewModel", lines);
        Assert.Contains("  Button: Make Searchable", lines);
    }
}
