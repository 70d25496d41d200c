/*
 * Builds the row template for a list of watermark results: each row is a four-column grid showing
 * a WatermarkFileResult's file name, watermarked page count, total page count and a read-only
 * success check box. Label text color comes from a "TextColor" resource, looked up first in the
 * view's own resources and then in the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Views;

public partial class WatermarkView : ContentView
{
    private DataTemplate CreateResultItemTemplate()
    {
        // The factory runs for each row the list creates, so every item gets its own controls, and
        // the bindings resolve against that item as its BindingContext.
        return new DataTemplate(() =>
        {
            // Only the file name column stretches, while the fixed 100, 80 and 40 widths keep the
            // counts and check boxes lined up across rows.
            var root = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(100)),
                    new ColumnDefinition(new GridLength(80)),
                    new ColumnDefinition(new GridLength(40))
                },
                ColumnSpacing = 6,
                Padding = new Thickness(0, 2)
            };

            var fileNameLabel = new Label { FontSize = 12 };
            Grid.SetColumn(fileNameLabel, 0);
            fileNameLabel.SetBinding(Label.TextProperty, static (WatermarkFileResult result) => result.FileName);
            ApplyTextColor(fileNameLabel);
            // Long file names are cut at the end so each row stays on one line.
            fileNameLabel.LineBreakMode = LineBreakMode.TailTruncation;
            root.Children.Add(fileNameLabel);

            var pagesWatermarkedLabel = new Label { FontSize = 12 };
            Grid.SetColumn(pagesWatermarkedLabel, 1);
            pagesWatermarkedLabel.SetBinding(Label.TextProperty, static (WatermarkFileResult result) => result.PagesWatermarked);
            ApplyTextColor(pagesWatermarkedLabel);
            root.Children.Add(pagesWatermarkedLabel);

            var totalPagesLabel = new Label { FontSize = 12 };
            Grid.SetColumn(totalPagesLabel, 2);
            totalPagesLabel.SetBinding(Label.TextProperty, static (WatermarkFileResult result) => result.TotalPages);
            ApplyTextColor(totalPagesLabel);
            root.Children.Add(totalPagesLabel);

            var successCheckBox = new CheckBox();
            Grid.SetColumn(successCheckBox, 3);
            successCheckBox.SetBinding(CheckBox.IsCheckedProperty, static (WatermarkFileResult result) => result.Success);
            // Disabled so the check box only shows Success and the user cannot toggle it.
            successCheckBox.IsEnabled = false;
            root.Children.Add(successCheckBox);

            return root;
        });
    }

    private void ApplyTextColor(Label label)
    {
        object? value = null;
        // The application lookup runs only when the view has no such key; if neither has it, or
        // the value is not a Color, the label keeps its default color.
        if (!Resources.TryGetValue("TextColor", out value) && Application.Current != null)
        {
            Application.Current.Resources.TryGetValue("TextColor", out value);
        }

        if (value is Color color)
        {
            label.TextColor = color;
        }
    }
}
