/*
 * A MAUI content view whose only code loads its XAML-defined layout when constructed.
 */
using Seltevan.PdfEditor;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;

using PdfBatchEditor.Services;
using System.Security.Cryptography;

namespace PdfBatchEditor.Views;

public partial class RedactView : ContentView
{
    public RedactView()
    {
        // Builds the XAML-declared controls, so named elements exist only after this call.
        InitializeComponent();
    }
}
