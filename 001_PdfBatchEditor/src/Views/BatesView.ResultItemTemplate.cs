/*
 * Builds one shared row template that lays out a result's name, first and last Bates numbers, page
 * count and success flag side by side.
 */
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Views;

public partial class BatesView : ContentView
{
    // Row layout for one stamped file in the results list
    internal static DataTemplate ResultItemTemplate { get; } = new(() =>
    {
        var name = new Label();
        // Bindings resolve against each row's BindingContext, and nameof keeps the paths matched
        // to BatesFileResult's properties.
        name.SetBinding(Label.TextProperty, nameof(BatesFileResult.Name));

        var firstNumber = new Label();
        // No string format is set, so numbers show as their default text.
        firstNumber.SetBinding(Label.TextProperty, nameof(BatesFileResult.FirstNumber));

        var lastNumber = new Label();
        lastNumber.SetBinding(Label.TextProperty, nameof(BatesFileResult.LastNumber));

        var pagesStamped = new Label();
        pagesStamped.SetBinding(Label.TextProperty, nameof(BatesFileResult.PagesStamped));

        // Disabled so the checkbox only reflects Success and cannot be toggled.
        var success = new CheckBox { IsEnabled = false };
        success.SetBinding(CheckBox.IsCheckedProperty, nameof(BatesFileResult.Success));

        return new HorizontalStackLayout
        {
            Spacing  = 12,
            Children = { name, firstNumber, lastNumber, pagesStamped, success }
        };
    });
}
