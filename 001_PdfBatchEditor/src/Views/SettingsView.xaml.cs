/*
 * Builds the view from its XAML, then sets the item template for the messages list.
 */
using PdfBatchEditor.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace PdfBatchEditor.Views;

public partial class SettingsView : ContentView
{
    public SettingsView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, which creates the XAML-named MessagesList element.
        MessagesList.ItemTemplate = (DataTemplate)LoadDataTemplate();
    }
}
