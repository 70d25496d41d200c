/*
 * Sets up the app: the constructor loads the XAML and initializes the Seltevan license before any
 * window is created. CreateWindow then resolves MainPage from the service container, or falls back
 * to an empty ContentPage, and starts the license client's async initialization without awaiting
 * it.
 */
using Seltevan.PdfEditor.Licensing;
using Microsoft.Extensions.DependencyInjection;
using PdfBatchEditor.Services;
using PdfBatchEditor.Views;

namespace PdfBatchEditor;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        SeltevanLicense.Initialize();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var services = Handler?.MauiContext?.Services;
        var page = services?.GetService<MainPage>() ?? new ContentPage();

        // Set Width/Height on the Window itself; MinimumWidth/Height
        // keeps the user from shrinking it too far.
        var window = new Window(page)
        {
            Title = "PDF Batch Editor",
            Width = 1500,
            Height = 920,
            MinimumWidth = 1100,
            MinimumHeight = 650,
        };
        // Async-fire license init so the UI shows immediately.
        if (services is not null) _ = InitializeLicenseAsync(services);
        return window;
    }

    static async Task InitializeLicenseAsync(IServiceProvider services)
    {
        // Every exception from resolving or initializing the license client is swallowed, so a
        // failure leaves the window running with no error shown.
        try
        {
            var svc = services.GetService<PdfBatchEditor.Services.ILicenseClientService>();
            if (svc is not null) await svc.InitializeAsync();
        }
        catch { }
    }
}
