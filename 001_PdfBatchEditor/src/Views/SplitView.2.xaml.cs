using PdfBatchEditor.Models;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class SplitView : ContentView
{
    /// <summary>
    /// View has no code-behind logic; all behaviour comes from bindings to the data context.
    /// </summary>
    public SplitView()
    {
        // Must run first so XAML-named elements and bindings exist.
        InitializeComponent();
    }
}
