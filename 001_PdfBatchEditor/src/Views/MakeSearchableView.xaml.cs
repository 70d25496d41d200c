/*
 * MAUI content view whose constructor only loads its XAML-declared layout through
 * InitializeComponent.
 */
using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views;

public partial class MakeSearchableView : ContentView
{
    public MakeSearchableView()
    {
        InitializeComponent();
    }
}
