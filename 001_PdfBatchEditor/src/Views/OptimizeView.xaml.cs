/*
 * Code-behind for a content view whose tap handler sends "logs" to the main view model's
 * navigation command.
 */
namespace PdfBatchEditor.Views;

using PdfBatchEditor.ViewModels;
using System.Linq;

public partial class OptimizeView : ContentView
{
    public OptimizeView()
    {
        InitializeComponent();
    }

    private void OnViewLogTapped(object? sender, TappedEventArgs e)
    {
        // Only the first window's page is checked; if it or a MainViewModel binding context is
        // missing, the tap does nothing.
        if (Application.Current?.Windows.FirstOrDefault()?.Page?.BindingContext is MainViewModel vm)
            vm.NavigateToCommand.Execute("logs");
    }
}
