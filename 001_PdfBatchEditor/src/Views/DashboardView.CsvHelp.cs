/*
 * Dismisses the CSV help overlay, from a tap on the overlay or from the close button, by clearing
 * ShowCsvHelp on the bound DashboardViewModel.
 */
namespace PdfBatchEditor.Views;

/// <summary>
/// The main single-page dashboard with its drop zone.
/// </summary>
public partial class DashboardView : ContentView
{
    private void CsvHelpOverlay_Tapped(object sender, TappedEventArgs e)
    {
        // If the BindingContext is not a DashboardViewModel, the cast yields null and the tap does
        // nothing.
        var vm = BindingContext as ViewModels.DashboardViewModel;
        if (vm is not null) vm.ShowCsvHelp = false;
    }

    private void CsvHelpClose_Clicked(object sender, System.EventArgs e)
    {
        var vm = BindingContext as ViewModels.DashboardViewModel;
        if (vm is not null) vm.ShowCsvHelp = false;
    }
}
