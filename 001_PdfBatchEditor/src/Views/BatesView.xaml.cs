/*
 * Bates view code-behind: it sets the results list's item template and passes refresh clicks to
 * its view model.
 */
using System;
using Microsoft.Maui.Controls;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class BatesView : ContentView
{
    public BatesView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates both named elements from the XAML.
        ResultsList.ItemTemplate = ResultItemTemplate;
    }

    private void RefreshFiles_Clicked(object sender, EventArgs e)
    {
        // The click does nothing unless the binding context is a BatesViewModel.
        if (BindingContext is BatesViewModel vm)
        {
            vm.RefreshFiles();
        }
    }
}
