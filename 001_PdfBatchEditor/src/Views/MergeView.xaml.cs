using Microsoft.Maui.Controls;
using PdfBatchEditor.Models;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

// MergeView.xaml.cs      — code-behind
//
// Layout:
//   Left column   — full MergeViewModel.Files list
//                   One compact row per file: switch, filename, page range, sort buttons
//   Right column  — output options, folder picker, merge actions

public partial class MergeView : ContentView
{
    /// <summary>
    /// No BindingContext is set here, so the host must supply a MergeViewModel; row commands reach
    /// it through ThisView.
    /// </summary>
    public MergeView()
    {
        InitializeComponent();
    }
}
