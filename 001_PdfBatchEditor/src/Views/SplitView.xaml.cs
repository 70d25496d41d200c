/*
 * Builds in code the row template that the split view's range list uses to show each page range.
 * Each row is a card with numeric From and To entries and an optional label entry, bound to the
 * item's From, To and Label properties. A remove button passes the item itself to a command found
 * on the enclosing SplitView's binding context. Styles and colours come from application resources
 * looked up by key.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class SplitView : ContentView
{
    public SplitView()
    {
        InitializeComponent();
        // The template is assigned after InitializeComponent because RangesList is created by the
        // XAML loader and is null before that call.
        RangesList.ItemTemplate = CreateRangeItemTemplate();
    }

    private static DataTemplate CreateRangeItemTemplate()
    {
        // The factory runs once for each realised item, so each row gets its own set of controls
        // and bindings.
        return new DataTemplate(() =>
        {
            var layout = new HorizontalStackLayout { Spacing = 8 };

            // FindResource returns null for a missing key, and the as Color cast also gives null
            // for a value of another type, so a missing resource leaves the colour null instead of
            // throwing.
            var fromLabel = new Label
            {
                Text = "From:",
                TextColor = FindResource("TextDimColor") as Color,
                VerticalTextAlignment = TextAlignment.Center
            };
            layout.Children.Add(fromLabel);

            var fromEntry = new Entry { WidthRequest = 60, Keyboard = Keyboard.Numeric };
            fromEntry.SetBinding(Entry.TextProperty, new Binding("From"));
            layout.Children.Add(fromEntry);

            var toLabel = new Label
            {
                Text = "To:",
                TextColor = FindResource("TextDimColor") as Color,
                VerticalTextAlignment = TextAlignment.Center
            };
            layout.Children.Add(toLabel);

            var toEntry = new Entry { WidthRequest = 60, Keyboard = Keyboard.Numeric };
            toEntry.SetBinding(Entry.TextProperty, new Binding("To"));
            layout.Children.Add(toEntry);

            var nameLabel = new Label
            {
                Text = "Label:",
                TextColor = FindResource("TextDimColor") as Color,
                VerticalTextAlignment = TextAlignment.Center
            };
            layout.Children.Add(nameLabel);

            var nameEntry = new Entry { WidthRequest = 120, Placeholder = "Optional label" };
            nameEntry.SetBinding(Entry.TextProperty, new Binding("Label"));
            layout.Children.Add(nameEntry);

            var removeButton = new Button
            {
                Text = "X",
                Style = FindResource("SecondaryButton") as Style,
                Padding = new Thickness(6, 2),
                FontSize = 11
            };
            // The card's own BindingContext is the range item, so the command is read from the
            // SplitView's BindingContext instead (the card Frame is itself a ContentView).
            removeButton.SetBinding(Button.CommandProperty, new Binding(
                "BindingContext.RemoveRangeCommand",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(SplitView))));
            // The "." path binds the whole range item, so the command receives the exact row to
            // remove.
            removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            layout.Children.Add(removeButton);

            return new Frame
            {
                Style = FindResource("Card") as Style,
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(10),
                Content = layout
            };
        });
    }

    private static object? FindResource(string key)
    {
        // Null is returned both when no Application exists yet and when the key is absent, so
        // every caller must accept null.
        return Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value)
            ? value
            : null;
    }
}
