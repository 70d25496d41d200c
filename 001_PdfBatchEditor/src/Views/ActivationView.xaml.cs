/*
 * Loads the activation view and initializes any ActivationViewModel assigned as its binding
 * context.
 */
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class ActivationView : ContentView
{
    public ActivationView()
    {
        InitializeComponent();
    }

    protected override async void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (BindingContext is ActivationViewModel vm)
        {
            // Runs on each binding-context change, so InitializeAsync can run more than once.
            await vm.InitializeAsync();
        }
    }
}
