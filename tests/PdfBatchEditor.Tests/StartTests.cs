using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PdfBatchEditor.Tests;

public class StartTests
{
    /// <summary>Starts the program as the README does (Program.Main on the host stand-in) and reads what its window shows.</summary>
    [Fact]
    public void Program_opens_the_main_page_bound_to_the_main_view_model_and_shows_the_trial()
    {
        // Nothing listens on this port: the licence check finds no server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "PdfBatchEditor.dll")])
        {
            RedirectStandardOutput = true,
            Environment =
            {
                ["HOME"] = TestPdfs.Dir(),
                ["XDG_CONFIG_HOME"] = null,
                ["XDG_DATA_HOME"] = null,
                ["PDFBATCHEDITOR_LICENSE_URL"] = $"http://127.0.0.1:{port}",
            },
        };
        using var app = Process.Start(info)!;
        var lines = new List<string>();
        try
        {
            var reading = Task.Run(() =>
            {
                while (app.StandardOutput.ReadLine() is { } line && !line.Contains("Button now: Trial"))
                    lines.Add(line);
            });
            Assert.True(reading.Wait(TimeSpan.FromSeconds(60)), string.Join('\n', lines));
        }
        finally
        {
            app.Kill();
        }

        Assert.Contains("Window \"PDF Batch Editor\" 1500x920", lines);
        Assert.Contains("Page PdfBatchEditor.MainPage bound to PdfBatchEditor.ViewModels.MainViewModel", lines);
        Assert.Contains("  Button: Make Searchable", lines);
    }
}
