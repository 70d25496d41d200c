/*
 * A .NET MAUI content view that only loads its XAML layout.
 */
using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views;

public partial class StubView : ContentView
{
    public StubView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
