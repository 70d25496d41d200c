/*
 * Code-behind that turns a button click into the bound view model's image-scan command and a tap
 * into main-page navigation to the logs view.
 */
namespace PdfBatchEditor.Views;

public partial class FindReplaceView : ContentView
{
    public FindReplaceView()
    {
        InitializeComponent();
    }

    private void OnLoadImagesClicked(object sender, EventArgs e)
    {
        if (BindingContext is ViewModels.FindReplaceViewModel vm)
        {
            // Clicks while the command reports it cannot run are ignored.
            if (vm.ScanImagesCommand.CanExecute(null))
                vm.ScanImagesCommand.Execute(null);
        }
    }

    private void OnViewLogTapped(object sender, TappedEventArgs e)
    {
        // Navigate to Logs view
        var mainPage = Application.Current?.Windows.FirstOrDefault()?.Page;
        // With no window, or a page not bound to MainViewModel, the tap does nothing.
        if (mainPage?.BindingContext is ViewModels.MainViewModel vm)
        {
            vm.NavigateToCommand.Execute("logs");
        }
    }
}
