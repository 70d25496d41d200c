/*
 * Code-behind for a MAUI content view whose constructor only builds its XAML-declared controls.
 */
using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views;

public partial class SecurityView : ContentView
{
    public SecurityView()
    {
        InitializeComponent();
    }
}
