/*
 * Code-behind for a MAUI view whose layout is declared in XAML.
 */
using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views;

public partial class LogCenterView : ContentView
{
    public LogCenterView()
    {
        // Named XAML elements stay unset until this call runs.
        InitializeComponent();
    }
}
