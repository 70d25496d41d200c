/*
 * A metadata inspector view takes PDFs or a single folder dropped onto it and fills its own
 * MetadataViewModel's file list with them. It then runs the review command and shows one editable
 * card per inspection. Save runs the apply command. The view keeps its controls in step with the
 * view model through three kinds of events: the file-collection events, view-model property
 * changes, and per-inspection property changes. Each per-inspection handler is kept in a
 * dictionary so it can be unsubscribed when the observers are rebuilt.
 */
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using PdfBatchEditor.Localization;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

/// <summary>View for inspecting and editing PDF document properties.</summary>
public partial class MetadataInspectorView : ContentView
{
    private readonly MetadataViewModel _vm;
    /// <summary>
    /// Keys are the inspection items being watched, and values are the exact delegates attached to
    /// them, because unsubscribing needs the same delegate instance.
    /// </summary>
    private readonly Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler> _metadataObservers = [];

    public MetadataInspectorView()
    {
        InitializeComponent();
        // The inspector's own view model works on the files dropped here instead of the Dashboard selection.
        _vm = new MetadataViewModel(() => _vm.SelectedFiles.ToList(), ServiceHelper.Get<LicenseGuard>(),
            ServiceHelper.Get<MetadataService>(), ServiceHelper.Get<IMessageService>(),
            ServiceHelper.Get<OperationLogService>(), ServiceHelper.Get<BackupService>());
        // The file-list lambda above reads _vm when it is invoked, not when it is created, so by
        // then it sees this fully assigned instance.
        BindingContext = _vm;
        InitializeMetadataList();

        // Any add, remove or clear on SelectedFiles refreshes the layout, including each single
        // add during a drop.
        _vm.SelectedFiles.CollectionChanged += (_, _) => UpdateFieldVisibility();
        // This handler is subscribed before the lambda below, so on a HasInspections change the
        // item observers are rebuilt before the visibility refresh runs.
        _vm.PropertyChanged += OnViewModelChanged;
        // Inspections, Results and IsInspecting changes can alter the header or the save button, so
        // each one triggers a visibility refresh.
        _vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(MetadataViewModel.HasInspections)
                or nameof(MetadataViewModel.HasResults) or nameof(MetadataViewModel.IsInspecting))
                UpdateFieldVisibility();
        };

        // This sets the starting layout from whatever SelectedFiles holds at construction.
        UpdateFieldVisibility();
    }

    // ── Visibility ───────────────────────────────────────────────

    private void UpdateFieldVisibility()
    {
        var hasFiles = _vm.SelectedFiles.Count > 0;
        // The drop grid and the results area are mutually exclusive. An empty file list shows only
        // the drop grid.
        FilesGrid.IsVisible = !hasFiles;
        ResultsArea.IsVisible = hasFiles;
        // With 3 inspections and 2 results, the format string receives 3 and 2 in that order.
        ResultsHeader.Text = LocalizedStrings.Format(
            LocalizedStrings.MetadataResultsFormat,
            _vm.Inspections.Count,
            _vm.Results.Count);
        // Save appears only when there are files and the view model reports at least one
        // inspection.
        SaveButton.IsVisible = hasFiles && _vm.HasInspections;
    }

    // ── Commands ─────────────────────────────────────────────────

    private async void OnSaveMetadataClicked(object? sender, EventArgs e)
    {
        await _vm.ApplyMetadataCommand.ExecuteAsync(null);
        // When the last apply reported errors, the layout is left as it was, so the current cards
        // and status stay on screen.
        if (_vm.LastResultHasErrors)
            return;
        UpdateFieldVisibility();
    }

    // ── Drag & drop ──────────────────────────────────────────────

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Every drag is offered a copy without inspecting its content. Filtering happens only once
        // the drop arrives.
        e.AcceptedOperation = DataPackageOperation.Copy;
    }

    private async void OnDrop(object? sender, DropEventArgs e)
    {
        // The drop is marked handled while the event is still being raised, before the helper
        // awaits the files.
        e.Handled = true;
        await DropTargetHelper.HandleDropAsync(sender, e, HandleDroppedFilesAsync);
    }

    private async Task HandleDroppedFilesAsync(string[] allFiles)
    {
        // A path is kept if it ends in .pdf in any letter case, or if it is the only dropped path
        // and is a directory. For example, dropping one folder keeps it, but dropping a folder
        // together with a.pdf keeps only a.pdf.
        var pdfs = allFiles
            .Where(f => Path.GetExtension(f).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                || allFiles.Length == 1 && Directory.Exists(f))
            .ToArray();

        // A drop with no .pdf paths and no single folder is ignored, so the current batch stays on
        // screen.
        if (pdfs.Length == 0) return;

        // A new drop replaces the previous batch rather than appending to it. The old files,
        // and results are cleared and the layout is refreshed before any new paths
        // are added.
        if (_vm.SelectedFiles.Count > 0)
        {
            _vm.SelectedFiles.Clear();
            _vm.Inspections.Clear();
            UpdateFieldVisibility();
        }

        string[] filesToProcess;
        // A single kept folder is expanded to the .pdf files directly inside it. An empty folder
        // yields no files, so nothing is added and no review runs.
        if (pdfs.Length == 1 && Directory.Exists(pdfs[0]))
            filesToProcess = Directory.GetFiles(pdfs[0], "*.pdf");
        else
            filesToProcess = pdfs;

        // Paths are compared with ordinal string equality. Because the list was just cleared, this
        // only drops repeats within the same drop.
        foreach (var pdfPath in filesToProcess)
            if (!_vm.SelectedFiles.Any(f => f.FullPath == pdfPath))
                _vm.SelectedFiles.Add(new PdfFileItem { FullPath = pdfPath, Name = Path.GetFileName(pdfPath) });

        // Review runs only when at least one file was actually added.
        if (_vm.SelectedFiles.Count > 0)
            await _vm.ReviewMetadataCommand.ExecuteAsync(null);
    }

    // ── Rendering ────────────────────────────────────────────────

    private void InitializeMetadataList()
    {
        // Each card is a three-column grid. Row 0 holds the file name, the load error and the
        // remove button, and each metadata field gets its own row below.
        MetadataList.ItemTemplate = new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnSpacing = 8,
                RowSpacing = 4,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                },
            };

            var fileNameEntry = new Entry
            {
                FontSize = 14,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Colors.Transparent,
            };
            fileNameEntry.SetBinding(Entry.TextProperty, nameof(MetadataInspection.FileName));
            Grid.SetColumn(fileNameEntry, 0);
            grid.Children.Add(fileNameEntry);

            // The error label is shown only when LoadError is a non-empty string.
            var loadErrorLabel = new Label
            {
                FontSize = 11,
                TextColor = (Color?)Application.Current!.Resources["ErrorColor"]
                    ?? Colors.Red,
                VerticalOptions = LayoutOptions.Center,
            };
            loadErrorLabel.SetBinding(Label.TextProperty, nameof(MetadataInspection.LoadError));
            loadErrorLabel.SetBinding(IsVisibleProperty, nameof(MetadataInspection.LoadError),
                converter: new IsStringNotNullOrEmptyConverter());
            Grid.SetColumn(loadErrorLabel, 1);
            grid.Children.Add(loadErrorLabel);

            var removeBtn = new Button
            {
                FontSize = 12,
                MinimumWidthRequest = 0,
                Padding = new Thickness(6, 2),
                Text = LocalizedStrings.RemoveLabel,
                Background = Colors.Transparent,
                TextColor = (Color?)Application.Current!.Resources["ErrorColor"]
                    ?? Colors.Red,
                BorderWidth = 1,
                BorderColor = (Color?)Application.Current!.Resources["ErrorColor"]
                    ?? Colors.Red,
                CornerRadius = 13,
            };
            // The row's BindingContext is the MetadataInspection it shows.
            removeBtn.Clicked += (_, _) =>
            {
                // Removing a card takes it out of Inspections only. The file stays in
                // SelectedFiles, so the results area stays visible.
                var item = removeBtn.BindingContext as MetadataInspection;
                if (item is not null)
                    _vm.Inspections.Remove(item);
            };
            Grid.SetColumn(removeBtn, 2);
            grid.Children.Add(removeBtn);

            // Captions pair with binding paths. The two dates bind to text properties rather than
            // to raw date values.
            var fields = new (string Caption, string Path)[]
            {
                ("Title", nameof(MetadataInspection.Title)),
                ("Author", nameof(MetadataInspection.Author)),
                ("Subject", nameof(MetadataInspection.Subject)),
                ("Keywords", nameof(MetadataInspection.Keywords)),
                ("Creator", nameof(MetadataInspection.Creator)),
                ("Producer", nameof(MetadataInspection.Producer)),
                ("Created", nameof(MetadataInspection.CreationDateText)),
                ("Modified", nameof(MetadataInspection.ModificationDateText)),
            };

            // Field i goes in grid row i + 1, below the header row. With eight fields the grid
            // ends up with nine rows.
            for (int i = 0; i < fields.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                var captionLabel = new Label
                {
                    FontSize = 12,
                    Text = fields[i].Caption,
                    VerticalOptions = LayoutOptions.Center,
                };
                Grid.SetRow(captionLabel, i + 1);
                Grid.SetColumn(captionLabel, 0);
                grid.Children.Add(captionLabel);

                var valueEntry = new Entry
                {
                    FontSize = 13,
                    VerticalOptions = LayoutOptions.Center,
                    BackgroundColor = Colors.Transparent,
                };
                valueEntry.SetBinding(Entry.TextProperty, fields[i].Path);
                Grid.SetRow(valueEntry, i + 1);
                Grid.SetColumn(valueEntry, 1);
                // Each value entry spans the middle and right columns, so it takes the space the
                // remove button uses in row 0.
                Grid.SetColumnSpan(valueEntry, 2);
                grid.Children.Add(valueEntry);
            }

            return grid;
        });

        // A single-span vertical grid layout is set each time the list raises Loaded.
        MetadataList.Loaded += (_, _) =>
        {
            MetadataList.ItemsLayout =
                new GridItemsLayout(ItemsLayoutOrientation.Vertical) { Span = 1 };
        };
    }

    // ── Observers ────────────────────────────────────────────────

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only these five property names update controls here. Other notifications are ignored by
        // this handler.
        switch (args.PropertyName)
        {
            case nameof(MetadataViewModel.IsInspecting):
                LoadingOverlay.IsVisible = _vm.IsInspecting;
                break;
            case nameof(MetadataViewModel.LastResultSummary):
                StatusLabel.Text = _vm.LastResultSummary;
                StatusLabel.IsVisible = !string.IsNullOrWhiteSpace(_vm.LastResultSummary);
                break;
            case nameof(MetadataViewModel.Progress):
                ProgressBar.Progress = _vm.Progress;
                break;
            case nameof(MetadataViewModel.HasResults):
                // This recomputes the same header text that UpdateFieldVisibility sets, without
                // touching the other controls.
                ResultsHeader.Text =
                    LocalizedStrings.Format(
                        LocalizedStrings.MetadataResultsFormat,
                        _vm.Inspections.Count,
                        _vm.Results.Count);
                break;
            case nameof(MetadataViewModel.HasInspections):
                // Item observers are rebuilt only when HasInspections is reported as changed, not
                // on each change to the collection.
                ReattachMetadataObservers();
                break;
        }
    }

    /// <summary>
    /// This unsubscribes every per-item handler before subscribing to the items of the current
    /// Inspections collection. Without it, items from a replaced collection would keep triggering
    /// visibility updates. The ItemsSource binding is then set again.
    /// </summary>
    private void ReattachMetadataObservers()
    {
        foreach (var (item, handler) in _metadataObservers)
        {
            item.PropertyChanged -= handler;
            MetadataList.RemoveBinding(ItemsView.ItemsSourceProperty);
        }
        // Clearing the dictionary after unsubscribing lets ObserveItem subscribe the same items
        // again.
        _metadataObservers.Clear();

        foreach (var item in _vm.Inspections)
            ObserveItem(item);

        // The binding path is resolved against the view's BindingContext, which is _vm.
        MetadataList.SetBinding(
            ItemsView.ItemsSourceProperty, nameof(MetadataViewModel.Inspections));
    }

    private void ObserveItem(INotifyPropertyChanged item)
    {
        // The ContainsKey check means an item already in the dictionary keeps its single handler,
        // so it raises one refresh per change instead of several.
        if (_metadataObservers.ContainsKey(item))
            return;

        // Any property change on an inspection refreshes the layout. This includes edits made
        // through the card's entries, whose Text bindings default to two-way.
        PropertyChangedEventHandler handler = (_, _) =>
        {
            UpdateFieldVisibility();
        };
        item.PropertyChanged += handler;
        _metadataObservers[item] = handler;
    }
}
