using Microsoft.Maui.Controls;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

/// <summary>
/// Form Fill tab view — loads a template, lets the user fill text fields and
/// check checkboxes, then processes a batch of PDFs.
/// </summary>
public partial class FormFillView : ContentView
{
    /// <summary>
    /// The view model is injected rather than created here, so the caller decides its lifetime and
    /// dependencies.
    /// </summary>
    public FormFillView(FormFillViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent so the XAML bindings resolve against the injected view
        // model.
        BindingContext = viewModel;
    }
}
