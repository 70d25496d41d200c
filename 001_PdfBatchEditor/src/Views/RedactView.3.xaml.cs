using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class RedactView : ContentView
{
    public RedactView()
    {
        // Never sets BindingContext; bindings resolve against the context the parent supplies.
        InitializeComponent();
    }
}
