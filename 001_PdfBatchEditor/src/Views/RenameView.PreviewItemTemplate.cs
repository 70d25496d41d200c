/*
 * Builds, in code, the row template for the rename preview list. Each item becomes a rounded frame
 * holding a three-column grid: the original name, a fixed arrow, and the proposed name. The labels
 * bind to OriginalName, NewName and IsChanged on each item, so the listed items must expose those
 * properties. Colors come from FindResource lookups, and a data trigger recolors the new name when
 * the item reports a change.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace PdfBatchEditor.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RenameView : ContentView
{
    private DataTemplate CreateRenameItemTemplate()
    {
        // The factory lambda runs each time a row is realized, so every row gets its own controls
        // and trigger instead of sharing instances.
        return new DataTemplate(() =>
        {
            var frame = new Frame
            {
                Padding = new Thickness(8, 4),
                Margin = new Thickness(0, 0, 0, 2),
                BorderColor = Colors.Transparent,
                HasShadow = false,
                CornerRadius = 4
            };
            frame.SetValue(VisualElement.BackgroundColorProperty, FindResource("PanelColor"));

            // Both name columns are star-sized and split the leftover width equally, while the
            // arrow column stays 30 units wide between them.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(30)),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 4
            };

            // Tail truncation keeps long file names on a single line.
            var originalLabel = new Label
            {
                FontSize = 11,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(originalLabel, 0);
            originalLabel.SetBinding(Label.TextProperty, new Binding("OriginalName"));
            originalLabel.SetValue(Label.TextColorProperty, FindResource("TextDimColor"));
            grid.Children.Add(originalLabel);

            var arrowLabel = new Label
            {
                Text = "→",
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(arrowLabel, 1);
            arrowLabel.SetValue(Label.TextColorProperty, FindResource("TextDimColor"));
            grid.Children.Add(arrowLabel);

            var newLabel = new Label
            {
                FontSize = 11,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(newLabel, 2);
            newLabel.SetBinding(Label.TextProperty, new Binding("NewName"));
            newLabel.SetValue(Label.TextColorProperty, FindResource("TextDimColor"));

            // While IsChanged matches the trigger value, the setter replaces the dim color with
            // SuccessColor. Otherwise the label keeps the dim color set above.
            var changedTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsChanged"),
                Value = "True"
            };
            changedTrigger.Setters.Add(new Setter
            {
                Property = Label.TextColorProperty,
                Value = FindResource("SuccessColor")
            });
            newLabel.Triggers.Add(changedTrigger);
            grid.Children.Add(newLabel);

            frame.Content = grid;
            return frame;
        });
    }
}
