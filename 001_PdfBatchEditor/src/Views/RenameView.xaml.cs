using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views;

public partial class RenameView : ContentView
{
    /// <summary>
    /// InitializeComponent loads the XAML layout; controls stay unset until it runs.
    /// </summary>
    public RenameView()  => InitializeComponent();
}
