using System.Collections.Specialized;
using PdfBatchEditor.Models;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class QrCodeView : ContentView
{
    private QrCodeViewModel? _vm;

    public QrCodeView()
    {
        InitializeComponent();
        BindingContextChanged += (_, _) =>
        {
            if (_vm is not null)
                _vm.Results.CollectionChanged -= OnResultsChanged;
            _vm = BindingContext as QrCodeViewModel;
            if (_vm is not null)
                _vm.Results.CollectionChanged += OnResultsChanged;
        };
    }

    private void OnResultsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removals and resets carry no NewItems, so only newly added results get a PropertyChanged
        // handler.
        if (e.NewItems is null) return;
        foreach (QrCodeFileResult item in e.NewItems)
            item.PropertyChanged += (_, _) => GridPreview.ItemsSource = CloneItems();
    }

    /// <summary>
    /// Copies each of the view model's results into a new QrCodeFileResult so that GridPreview is
    /// given a fresh list of new objects whenever any result property changes.
    /// </summary>
    private List<QrCodeFileResult> CloneItems() =>
        [.. ((QrCodeViewModel)BindingContext).Results.Select(f => new QrCodeFileResult
        {
            FileName     = f.FileName,
            CodesDrawn   = f.CodesDrawn,
            FirstContent = f.FirstContent,
            Success      = f.Success,
        })];
}
