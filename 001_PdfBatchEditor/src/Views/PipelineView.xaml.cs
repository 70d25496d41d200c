using CommunityToolkit.Maui.Storage;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class PipelineView : ContentView
{
    /// <summary>
    /// Code-behind only builds the XAML; the step list is declared in PipelineView.xaml.
    /// </summary>
    public PipelineView()
    {
        InitializeComponent();
    }
}
