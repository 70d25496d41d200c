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
    }

    private View BuildLayout()
    {
        // Source selection
        var addFilesButton = new Button { Text = "Add Files" };
        // Typed static lambdas let the compiler check the path against DashboardViewModel. A
        // renamed member breaks the build instead of failing silently at runtime.
        addFilesButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.AddFilesCommand);

        var addFolderButton = new Button { Text = "Add Folder" };
        addFolderButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.AddFolderCommand);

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
        cancelLoadButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.AddFolderCancelCommand);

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
        selectAllButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.SelectAllCommand);

        var selectNoneButton = new Button { Text = "Select None" };
        selectNoneButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.SelectNoneCommand);

        var exportCsvButton = new Button { Text = "Export CSV" };
        exportCsvButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.ExportCsvCommand);

        var importCsvButton = new Button { Text = "Import CSV" };
        importCsvButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.ImportCsvCommand);

        var expandAllButton = new Button { Text = "Expand All" };
        expandAllButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.ExpandAllCommand);

        var collapseAllButton = new Button { Text = "Collapse All" };
        collapseAllButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.CollapseAllCommand);

        var clearAllButton = new Button { Text = "Clear All" };
        clearAllButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.ClearAllCommand);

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

        // Tools
        var toolsRow = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            Children =
            {
                CreateNavigationButton("Metadata", "Metadata"),
                CreateNavigationButton("Bookmarks", "Bookmarks"),
                CreateNavigationButton("Pages", "Pages"),
                CreateNavigationButton("Merge", "Merge"),
                CreateNavigationButton("Split", "Split"),
                CreateNavigationButton("Watermark", "Watermark"),
                CreateNavigationButton("Redact", "Redact"),
                CreateNavigationButton("OCR", "Ocr"),
                CreateNavigationButton("Compress", "Compress"),
                CreateNavigationButton("Security", "Security"),
                CreateNavigationButton("Export", "Export")
            }
        };

        // Reset All sits outside the toolbar row, at the end of the scrolling content.
        var resetAllButton = new Button { Text = "Reset All" };
        resetAllButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.ResetAllCommand);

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
        overlayCancelButton.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.AddFolderCancelCommand);

        overlay.Children.Add(new VerticalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { overlayIndicator, overlayStatusLabel, overlayCancelButton }
        });

        // CSV help panel
        var csvHelpPanel = new Border
        {
            Padding = 16,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = "CSV Help" }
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
    /// The route, not the text, is passed to NavigateToCommand. For example, "OCR" sends "Ocr", so
    /// a route must match its registration exactly, case included.
    /// </summary>
    private static Button CreateNavigationButton(string text, string route)
    {
        var button = new Button { Text = text, CommandParameter = route };
        // Every tool button shares one command and differs only in CommandParameter.
        button.SetBinding(Button.CommandProperty, static (DashboardViewModel vm) => vm.NavigateToCommand);
        return button;
    }
}
