using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class RenameView : ContentView
{
    public RenameView()
    {
        // Builds the layout from markup; named elements stay null until this runs.
        InitializeComponent();
    }
}
