using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using PdfBatchEditor.Models;
using PdfBatchEditor.ViewModels;
using PdfBatchEditor.Views;

namespace PdfBatchEditor.Tests;

public class ViewsTests : IDisposable
{
    // The app keeps its settings and state under XDG_CONFIG_HOME; a temp folder keeps the user's own out of it.
    private readonly string? _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ViewsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestPdfs.Dir());

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);

    static readonly Dictionary<string, Type> ViewFor = new()
    {
        ["dashboard"] = typeof(DashboardView), ["findrep"] = typeof(FindReplaceView), ["merge"] = typeof(MergeView),
        ["imposition"] = typeof(ImpositionView), ["split"] = typeof(SplitView), ["redact"] = typeof(RedactView),
        ["forms"] = typeof(FormFillView), ["sign"] = typeof(SignView), ["security"] = typeof(SecurityView),
        ["optimize"] = typeof(OptimizeView), ["pdfa"] = typeof(PdfAView), ["ocr"] = typeof(MakeSearchableView),
        ["rename"] = typeof(RenameView), ["bates"] = typeof(BatesView), ["watermark"] = typeof(WatermarkView),
        ["qrcodes"] = typeof(QrCodeView), ["metadata"] = typeof(MetadataView), ["batch"] = typeof(PipelineView),
        ["logs"] = typeof(LogCenterView), ["settings"] = typeof(SettingsView), ["activation"] = typeof(ActivationView),
    };

    /// <summary>MainPage as the window gets it: from the app's own container, with the app's theme loaded.</summary>
    static (MainPage Page, MainViewModel Vm, ContentView Host) CreateMainPage()
    {
        if (DispatcherProvider.Current.GetForCurrentThread() is null)
            DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
        var services = MauiProgram.CreateMauiApp().Services;
        // As on the host, the application's handler carries a MauiContext over the app's services.
        services.GetRequiredService<IApplication>().Handler = new ApplicationHandler(new MauiContext(services));
        var page = services.GetRequiredService<MainPage>();
        return (page, (MainViewModel)page.BindingContext, page.FindByName<ContentView>("ContentHost"));
    }

    [Fact]
    public void Every_sidebar_entry_shows_its_tool_view_bound_to_its_view_model()
    {
        var (page, vm, host) = CreateMainPage();
        // The sidebar's buttons: the page's own, not those of the tool on show.
        var buttons = Descendants(page).Except(Descendants(host)).OfType<Button>().ToList();
        var entries = NavItem.All.Select(n => (n.Id, buttons.Single(b => b.Text == n.Label)))
            .Append(("logs", buttons.Single(b => b.Text == "📋 Log Center")))
            .Append(("settings", buttons.Single(b => b.Text == "⚙️ Settings")))
            .Append(("activation", buttons.Single(b => b.Command == vm.ShowActivationCommand)));

        foreach (var (id, button) in entries)
        {
            ((IButtonController)button).SendClicked();
            Assert.Equal(id, vm.ActiveViewId);
            Assert.IsType(ViewFor[id], host.Content);
            Assert.IsNotType<StubViewModel>(vm.CurrentView);
            Assert.Same(vm.CurrentView, host.Content.BindingContext);
        }
    }

    [Fact]
    public void A_dashboard_tile_opens_its_tool()
    {
        var (_, vm, host) = CreateMainPage();
        vm.NavigateToCommand.Execute("dashboard");

        var tile = Descendants((Element)host.Content).OfType<Button>().Single(b => b.Text == "Compress");
        ((IButtonController)tile).SendClicked();

        Assert.IsType<OptimizeView>(host.Content);
        Assert.Same(vm.Optimize, host.Content.BindingContext);
    }

    [Fact]
    public async Task The_sidebar_support_button_opens_the_support_form_bound_to_the_main_view_model()
    {
        var (page, vm, _) = CreateMainPage();
        var elements = Descendants(page).ToList();

        ((IButtonController)elements.OfType<Button>().Single(b => b.Text == "✉️ Support")).SendClicked();
        for (int i = 0; i < 100 && !vm.ShowSupport; i++)
            await Task.Delay(20);
        Assert.True(vm.ShowSupport);
        elements.OfType<Entry>().Single(e => e.Placeholder == "Subject").Text = "Help";
        ((IButtonController)elements.OfType<Button>().Single(b => b.Text == "Send")).SendClicked();

        Assert.Equal("Help", vm.SupportSubject);
        Assert.Contains(elements.OfType<Label>(), l => l.Text == "Please enter your email address.");
    }

    [Fact]
    public void Closing_the_window_saves_the_session_for_the_next_start()
    {
        var (page, vm, _) = CreateMainPage();
        var window = new Window(page);
        vm.Bates.Prefix = "ACME-";

        ((IWindow)window).Destroying();

        Assert.Equal("ACME-", MauiProgram.CreateMauiApp().Services.GetRequiredService<MainViewModel>().Bates.Prefix);
    }

    [Fact]
    public async Task A_folder_dropped_on_the_metadata_inspector_lists_the_PDFs_inside_it()
    {
        var (_, vm, host) = CreateMainPage();
        vm.NavigateToCommand.Execute("metadata");
        var inspector = Descendants((Element)host.Content).OfType<MetadataInspectorView>().Single();
        var folder = TestPdfs.Dir();
        TestPdfs.Create(Path.Combine(folder, "a.pdf"), "a");
        TestPdfs.Create(Path.Combine(folder, "b.pdf"), "b");

        // As the platform does: the recognizer raises Drop with the dropped path as text.
        var drop = (DropGestureRecognizer)((View)inspector.Content).GestureRecognizers.Single();
        await (Task)typeof(DropGestureRecognizer).GetMethod("SendDrop", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(drop, [new DropEventArgs(new DataPackage { Text = folder }.View)])!;
        var list = (MetadataViewModel)inspector.BindingContext;
        for (int i = 0; i < 100 && list.Inspections.Count < 2; i++)
            await Task.Delay(50);

        Assert.Equal(["a.pdf", "b.pdf"], list.Inspections.Select(m => m.FileName).Order());
        Assert.Same(list.Inspections, inspector.FindByName<CollectionView>("MetadataList").ItemsSource);
    }

    [Fact]
    public void A_form_field_without_a_display_name_shows_its_short_name()
    {
        var field = new FormField { Name = "form1[0].Page1[0].Amount[0]" };

        Assert.Equal("Amount", field.ShownName);
        field.NameDisplay = FieldNameDisplay.Combined;
        Assert.Equal("Amount", field.ShownName);
    }

    static IEnumerable<Element> Descendants(Element e) =>
        new[] { e }.Concat(((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().SelectMany(Descendants));

    sealed class ApplicationHandler : ElementHandler<IApplication, object>
    {
        public ApplicationHandler(IMauiContext context) : base(new PropertyMapper<IApplication, ApplicationHandler>()) => SetMauiContext(context);

        protected override object CreatePlatformElement() => new();
    }

    /// <summary>Runs dispatched work at once on the calling thread (no UI thread here).</summary>
    internal sealed class InlineDispatcherProvider : IDispatcherProvider, IDispatcher
    {
        public IDispatcher? GetForCurrentThread() => this;
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
