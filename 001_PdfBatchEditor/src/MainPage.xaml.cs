using System.ComponentModel;
using PdfBatchEditor.ViewModels;
using PdfBatchEditor.Views;

namespace PdfBatchEditor;

/// <summary>
/// The window's page: the sidebar of tools and one content area that shows the view for
/// <see cref="MainViewModel.CurrentView"/>, with that view model as its BindingContext.
/// </summary>
public partial class MainPage : ContentPage
{
    private readonly MainViewModel _vm;
    // One view per view model, so each screen keeps its state between visits.
    private readonly Dictionary<object, View> _views = new();

    public MainPage(MainViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
        vm.PropertyChanged += OnViewModelPropertyChanged;
        ShowCurrentView();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.CurrentView))
            ShowCurrentView();
    }

    /// <summary>The session is saved as the window closes, so the next start restores it.</summary>
    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == nameof(Window) && Window is { } window)
            window.Destroying += (_, _) => _vm.SaveState();
    }

    /// <summary>The sidebar's Support button opens the support dialog.</summary>
    private async void OnSupportClicked(object? sender, EventArgs e) => await _vm.OpenSupportAsync();

    private void ShowCurrentView()
    {
        if (_vm.CurrentView is not { } current)
            return;
        if (!_views.TryGetValue(current, out var view))
        {
            view = current switch
            {
                DashboardViewModel => new DashboardView(),
                FindReplaceViewModel => new FindReplaceView(),
                RedactViewModel => new RedactView(),
                OptimizeViewModel => new OptimizeView(),
                PdfAViewModel => new PdfAView(),
                MakeSearchableViewModel => new MakeSearchableView(),
                SignViewModel => new SignView(),
                SecurityViewModel => new SecurityView(),
                MergeViewModel => new MergeView(),
                ImpositionViewModel => new ImpositionView(),
                SplitViewModel => new SplitView(),
                FormFillViewModel formFill => new FormFillView(formFill),
                RenameViewModel => new RenameView(),
                BatesViewModel => new BatesView(),
                WatermarkViewModel => new WatermarkView(),
                QrCodeViewModel => new QrCodeView(),
                MetadataViewModel => new MetadataView(),
                PipelineViewModel => new PipelineView(),
                LogCenterViewModel => new LogCenterView(),
                SettingsViewModel => new SettingsView(),
                ActivationViewModel => new ActivationView(),
                _ => new StubView(),
            };
            view.BindingContext = current;
            _views[current] = view;
        }
        ContentHost.Content = view;
    }
}
