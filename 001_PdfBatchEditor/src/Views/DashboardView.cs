using PdfBatchEditor.ViewModels;
using System.Runtime.CompilerServices;

namespace PdfBatchEditor.Views;

public partial class DashboardView : ContentView
{
    /// <summary>
    /// Builds the whole tree in code; every binding resolves against a DashboardViewModel that must
    /// arrive as BindingContext, which this constructor never sets.
    /// </summary>
    public DashboardView()
    {
        Content = BuildLayout();
#if MACCATALYST
        Platforms.MacCatalyst.NativeDropExtensions.AttachNativeDropHandler(this, paths => _ = (BindingContext as DashboardViewModel)?.HandleFileDropAsync(paths));
#endif
    }

    private View BuildLayout()
    {
        // Source selection
        var addFilesButton = new Button { Text = "Add Files" };
        // Commands bind by name: the generated IRelayCommand properties don't fit the typed
        // binding's ICommand. Typed static lambdas below check the other paths at build time.
        addFilesButton.SetBinding(Button.CommandProperty, "AddFilesCommand");

        var addFolderButton = new Button { Text = "Add Folder" };
        addFolderButton.SetBinding(Button.CommandProperty, "AddFolderCommand");

        var includeSubfoldersCheckBox = new CheckBox();
        // TwoWay so the checkbox writes IncludeSubfolders back to the view model, which the Add
        // Folder flow can read.
        includeSubfoldersCheckBox.SetBinding(CheckBox.IsCheckedProperty, static (DashboardViewModel vm) => vm.IncludeSubfolders, BindingMode.TwoWay);

        var sourceRow = new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                addFilesButton,
                addFolderButton,
                includeSubfoldersCheckBox,
                new Label { Text = "Include subfolders", VerticalOptions = LayoutOptions.Center }
            }
        };

        // Inline loading panel
        var loadingPanel = new HorizontalStackLayout { Spacing = 8 };
        // The inline panel and the overlay both follow IsLoading, so they always show and hide
        // together.
        loadingPanel.SetBinding(VisualElement.IsVisibleProperty, static (DashboardViewModel vm) => vm.IsLoading);

        var loadStatusLabel = new Label { VerticalOptions = LayoutOptions.Center };
        loadStatusLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.LoadStatusText);

        var cancelLoadButton = new Button { Text = "Cancel" };
        cancelLoadButton.SetBinding(Button.CommandProperty, "AddFolderCancelCommand");

        var loadingIndicator = new ActivityIndicator();
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (DashboardViewModel vm) => vm.IsLoading);

        loadingPanel.Children.Add(loadStatusLabel);
        loadingPanel.Children.Add(cancelLoadButton);
        loadingPanel.Children.Add(loadingIndicator);

        // Statistics
        var selectedFilesLabel = new Label();
        selectedFilesLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.SelectedFileCount);

        var totalFilesLabel = new Label();
        totalFilesLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.TotalFileCount);

        var subfoldersLabel = new Label();
        subfoldersLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.SubfolderCount);

        var selectedPagesLabel = new Label();
        selectedPagesLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.SelectedPageCount);

        var totalSizeLabel = new Label();
        totalSizeLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.TotalSizeDisplay);

        var statsRow = new HorizontalStackLayout
        {
            Spacing = 16,
            Children =
            {
                CreateStat("Selected files", selectedFilesLabel),
                CreateStat("Total files", totalFilesLabel),
                CreateStat("Subfolders", subfoldersLabel),
                CreateStat("Selected pages", selectedPagesLabel),
                CreateStat("Total size", totalSizeLabel)
            }
        };

        // File list toolbar
        var toolbarSelectedLabel = new Label { VerticalOptions = LayoutOptions.Center };
        // The same count is also bound in the statistics row, so the toolbar and stats always show
        // one value.
        toolbarSelectedLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.SelectedFileCount);

        var toolbarTotalLabel = new Label { VerticalOptions = LayoutOptions.Center };
        toolbarTotalLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.TotalFileCount);

        var selectAllButton = new Button { Text = "Select All" };
        selectAllButton.SetBinding(Button.CommandProperty, "SelectAllCommand");

        var selectNoneButton = new Button { Text = "Select None" };
        selectNoneButton.SetBinding(Button.CommandProperty, "SelectNoneCommand");

        var exportCsvButton = new Button { Text = "Export CSV" };
        exportCsvButton.SetBinding(Button.CommandProperty, "ExportCsvCommand");

        var importCsvButton = new Button { Text = "Import CSV" };
        importCsvButton.SetBinding(Button.CommandProperty, "ImportCsvCommand");

        var expandAllButton = new Button { Text = "Expand All" };
        expandAllButton.SetBinding(Button.CommandProperty, "ExpandAllCommand");

        var collapseAllButton = new Button { Text = "Collapse All" };
        collapseAllButton.SetBinding(Button.CommandProperty, "CollapseAllCommand");

        var clearAllButton = new Button { Text = "Clear All" };
        clearAllButton.SetBinding(Button.CommandProperty, "ClearAllCommand");

        var toolbarRow = new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                toolbarSelectedLabel,
                new Label { Text = "of", VerticalOptions = LayoutOptions.Center },
                toolbarTotalLabel,
                new Label { Text = "selected", VerticalOptions = LayoutOptions.Center },
                selectAllButton,
                selectNoneButton,
                exportCsvButton,
                importCsvButton,
                expandAllButton,
                collapseAllButton,
                clearAllButton
            }
        };

        // File tree
        var fileList = new CollectionView { SelectionMode = SelectionMode.None, HeightRequest = 400 };
        // The tree is shown as a flat list, so expanding or collapsing works by changing
        // FlattenedNodes, not through nested views.
        fileList.SetBinding(ItemsView.ItemsSourceProperty, static (DashboardViewModel vm) => vm.FlattenedNodes);
        fileList.ItemTemplate = CreateFileTreeItemTemplate();

        // Tools
        var toolsRow = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            Children =
            {
                CreateNavigationButton("Metadata", "metadata"),
                CreateNavigationButton("Bookmarks", "Bookmarks"),
                CreateNavigationButton("Pages", "Pages"),
                CreateNavigationButton("Merge", "merge"),
                CreateNavigationButton("Split", "split"),
                CreateNavigationButton("Watermark", "watermark"),
                CreateNavigationButton("Redact", "redact"),
                CreateNavigationButton("OCR", "ocr"),
                CreateNavigationButton("Compress", "optimize"),
                CreateNavigationButton("Security", "security"),
                CreateNavigationButton("Export", "Export")
            }
        };

        // Reset All sits outside the toolbar row, at the end of the scrolling content.
        var resetAllButton = new Button { Text = "Reset All" };
        resetAllButton.SetBinding(Button.CommandProperty, "ResetAllCommand");

        var mainContent = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 12,
                Children =
                {
                    sourceRow,
                    loadingPanel,
                    statsRow,
                    toolbarRow,
                    fileList,
                    toolsRow,
                    resetAllButton
                }
            }
        };

        // Loading overlay
        var overlay = new Grid { BackgroundColor = Color.FromRgba(0, 0, 0, 0.4) };
        overlay.SetBinding(VisualElement.IsVisibleProperty, static (DashboardViewModel vm) => vm.IsLoading);

        var overlayIndicator = new ActivityIndicator();
        overlayIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (DashboardViewModel vm) => vm.IsLoading);

        var overlayStatusLabel = new Label { HorizontalOptions = LayoutOptions.Center };
        overlayStatusLabel.SetBinding(Label.TextProperty, static (DashboardViewModel vm) => vm.LoadStatusText);

        var overlayCancelButton = new Button { Text = "Cancel" };
        // Both Cancel buttons share AddFolderCancelCommand, so cancelling from the overlay or the
        // inline panel has the same effect.
        overlayCancelButton.SetBinding(Button.CommandProperty, "AddFolderCancelCommand");

        overlay.Children.Add(new VerticalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { overlayIndicator, overlayStatusLabel, overlayCancelButton }
        });

        // CSV help panel
        var csvClose = new Button { Text = "Close" };
        csvClose.Clicked += CsvHelpClose_Clicked;
        var csvHelpPanel = new Border
        {
            Padding = 16,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = new VerticalStackLayout { Children = { new Label { Text = "CSV Help" }, csvClose } }
        };
        // TwoWay means a change to IsVisible made on the view side is written back to ShowCsvHelp,
        // keeping the flag and the panel in step.
        csvHelpPanel.SetBinding(VisualElement.IsVisibleProperty, static (DashboardViewModel vm) => vm.ShowCsvHelp, BindingMode.TwoWay);

        // A single-cell Grid stacks its children in the order they are added, so later children
        // draw over earlier ones.
        var root = new Grid();
        root.Children.Add(mainContent);
        // Added after mainContent so it sits on top in the same Grid cell; while IsLoading is true
        // it covers and blocks the whole screen, not just the inline panel.
        root.Children.Add(overlay);
        // Added last so the help panel draws above both the content and the overlay.
        root.Children.Add(csvHelpPanel);
        return root;
    }

    /// <summary>
    /// The value label sits above its caption, so the number reads first. The caller owns the label
    /// and its binding.
    /// </summary>
    private static View CreateStat(string caption, Label valueLabel)
    {
        return new VerticalStackLayout
        {
            Children =
            {
                valueLabel,
                new Label { Text = caption }
            }
        };
    }

    /// <summary>
    /// The route, not the text, is passed to NavigateToCommand. For example, "OCR" sends "ocr", so
    /// a route must match its NavItem id exactly, case included.
    /// </summary>
    private static Button CreateNavigationButton(string text, string route)
    {
        var button = new Button { Text = text, CommandParameter = route };
        // Every tool button shares one command and differs only in CommandParameter.
        button.SetBinding(Button.CommandProperty, "NavigateToCommand");
        return button;
    }
}
