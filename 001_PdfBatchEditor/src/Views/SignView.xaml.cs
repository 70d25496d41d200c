/*
 * Code-behind for a content view whose layout is declared in XAML.
 */
namespace PdfBatchEditor.Views;

public partial class SignView : ContentView
{
    public SignView()
    {
        // Loads the XAML-declared controls; named elements are null before this call.
        InitializeComponent();
    }
}
