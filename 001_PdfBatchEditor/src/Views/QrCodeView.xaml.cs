using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Storage;

namespace PdfBatchEditor.Views;

public partial class QrCodeView : ContentView
{
    /// <summary>
    /// Layout comes from the XAML markup, built once per instance here.
    /// </summary>
    public QrCodeView()
    {
        // Must run before any named child element is touched.
        InitializeComponent();
    }
}
