using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views;

public partial class RenameView
{
    private global::Microsoft.Maui.Controls.Frame __BuildContent()
    {
        // Looks in this view's resources first, then in the application's. If Application.Current
        // is null, the result is null. If the key is missing from both, the application
        // dictionary's indexer throws KeyNotFoundException.
        object Resource(string key) =>
            Resources.TryGetValue(key, out var value) ? value : Application.Current?.Resources[key];

        var __root = new global::Microsoft.Maui.Controls.Grid();
        Microsoft.Maui.Controls.Label __Label, __Label2;
        Microsoft.Maui.Controls.Frame __Frame;
        Microsoft.Maui.Controls.CheckBox __CheckBox;
        Microsoft.Maui.Controls.Entry __Entry, __Entry2;
        Microsoft.Maui.Controls.Button __Button, __Button2, __Button3;
        __Label = new Microsoft.Maui.Controls.Label();
        __Label2 = new Microsoft.Maui.Controls.Label();
        __Frame = new Microsoft.Maui.Controls.Frame();
        __CheckBox = new Microsoft.Maui.Controls.CheckBox();
        __Entry = new Microsoft.Maui.Controls.Entry();
        __Entry2 = new Microsoft.Maui.Controls.Entry();
        __Button = new Microsoft.Maui.Controls.Button();
        __Button2 = new Microsoft.Maui.Controls.Button();
        __Button3 = new Microsoft.Maui.Controls.Button();
        // The shared "Card" style is applied first. The margin and padding set after it then
        // override any values the style supplies for those properties.
        __Frame.SetValue(Microsoft.Maui.Controls.VisualElement.StyleProperty, Resource("Card"));
        // A bottom-only margin of 4 separates stacked rule rows without adding space above the
        // first one.
        __Frame.SetValue(Microsoft.Maui.Controls.View.MarginProperty, new Microsoft.Maui.Thickness(0d, 0d, 0d, 4d));
        __Frame.SetValue(Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, new Microsoft.Maui.Thickness(10d));
        // Column layout is 0 checkbox, 1 find entry, 2 ".*" toggle, 3 replace entry, 4 "$1"
        // toggle, 5 remove button. The two Star columns split the leftover width evenly, so the
        // find and replace fields stay equal in size.
        __root.SetValue(Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, new Microsoft.Maui.Controls.ColumnDefinitionCollection(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto)));
        // Row 0 holds only the small captions, and row 1 holds every control.
        __root.SetValue(Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, new Microsoft.Maui.Controls.RowDefinitionCollection(new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto), new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto)));
        __root.SetValue(Microsoft.Maui.Controls.Grid.ColumnSpacingProperty, 6d);
        __root.SetValue(Microsoft.Maui.Controls.Grid.RowSpacingProperty, 2d);
        // Row 0, column 1 places the caption directly above the find entry, matching its column.
        __Label.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 0);
        __Label.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 1);
        __Label.SetValue(Microsoft.Maui.Controls.Label.TextProperty, "FIND");
        __Label.SetValue(Microsoft.Maui.Controls.Label.TextColorProperty, Resource("TextDimColor"));
        __Label.SetValue(Microsoft.Maui.Controls.Label.FontSizeProperty, 9d);
        __root.Children.Add(__Label);
        __Label2.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 0);
        // Column 3 lines this caption up with the replace entry.
        __Label2.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 3);
        __Label2.SetValue(Microsoft.Maui.Controls.Label.TextProperty, "REPLACE");
        __Label2.SetValue(Microsoft.Maui.Controls.Label.TextColorProperty, Resource("TextDimColor"));
        __Label2.SetValue(Microsoft.Maui.Controls.Label.FontSizeProperty, 9d);
        __root.Children.Add(__Label2);
        __CheckBox.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        __CheckBox.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 0);
        // "IsEnabled" here is a property of the rule item, not the checkbox's own
        // VisualElement.IsEnabled. The binding path resolves against the item.
        __CheckBox.SetBinding(Microsoft.Maui.Controls.CheckBox.IsCheckedProperty, new Binding("IsEnabled"));
        __CheckBox.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        __root.Children.Add(__CheckBox);
        __Entry.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        __Entry.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 1);
        __Entry.SetBinding(Microsoft.Maui.Controls.Entry.TextProperty, new Binding("FindText"));
        __Entry.SetValue(Microsoft.Maui.Controls.Entry.FontSizeProperty, 12d);
        // The parameter carries two colours separated by "|". Which one is shown depends on
        // IsRegex and is decided inside the converter. Line 80 uses the same pair, so both entries
        // colour alike.
        __Entry.SetBinding(Microsoft.Maui.Controls.Entry.TextColorProperty, new Binding("IsRegex", converter: (IValueConverter)Resource("BoolToColorConverter"), converterParameter: "#fbbf24|#e5e7eb"));
        __Entry.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        __root.Children.Add(__Entry);
        __Button.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        __Button.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 2);
        __Button.SetValue(Microsoft.Maui.Controls.Button.TextProperty, ".*");
        __Button.SetValue(Microsoft.Maui.Controls.Button.PaddingProperty, new Microsoft.Maui.Thickness(4d, 2d));
        __Button.SetValue(Microsoft.Maui.Controls.Button.FontSizeProperty, 12d);
        // The background pair differs from the entry text pair. A change to one toggle's pair
        // should be repeated on the $1 button at line 88 to keep the two toggles consistent.
        __Button.SetBinding(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, new Binding("IsRegex", converter: (IValueConverter)Resource("BoolToColorConverter"), converterParameter: "#3b82f6|#374151"));
        __Button.SetValue(Microsoft.Maui.Controls.Button.TextColorProperty, Resource("TextColor"));
        __Button.SetValue(Microsoft.Maui.Controls.Button.CornerRadiusProperty, 4);
        // A fixed 30 wide keeps the Auto column no wider than the button, so both toggles take the
        // same space.
        __Button.SetValue(Microsoft.Maui.Controls.VisualElement.WidthRequestProperty, 30d);
        __Button.SetValue(Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 26d);
        __Button.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        // The source is this view, so the path reads the command from the view's own
        // BindingContext rather than from the rule item this row is bound to. Without source:
        // this, the path would resolve against the rule item.
        __Button.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, new Binding("BindingContext.TogglePatternRegexCommand", source: this));
        // The "." path passes the rule item itself as the parameter, so the command knows which
        // rule to toggle.
        __Button.SetBinding(Microsoft.Maui.Controls.Button.CommandParameterProperty, new Binding("."));
        __root.Children.Add(__Button);
        __Entry2.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        __Entry2.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 3);
        __Entry2.SetBinding(Microsoft.Maui.Controls.Entry.TextProperty, new Binding("ReplaceText"));
        __Entry2.SetValue(Microsoft.Maui.Controls.Entry.FontSizeProperty, 12d);
        __Entry2.SetBinding(Microsoft.Maui.Controls.Entry.TextColorProperty, new Binding("IsReplaceRegex", converter: (IValueConverter)Resource("BoolToColorConverter"), converterParameter: "#fbbf24|#e5e7eb"));
        __Entry2.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        __root.Children.Add(__Entry2);
        __Button2.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        __Button2.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 4);
        __Button2.SetValue(Microsoft.Maui.Controls.Button.TextProperty, "$1");
        __Button2.SetValue(Microsoft.Maui.Controls.Button.PaddingProperty, new Microsoft.Maui.Thickness(4d, 2d));
        __Button2.SetValue(Microsoft.Maui.Controls.Button.FontSizeProperty, 12d);
        __Button2.SetBinding(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, new Binding("IsReplaceRegex", converter: (IValueConverter)Resource("BoolToColorConverter"), converterParameter: "#3b82f6|#374151"));
        __Button2.SetValue(Microsoft.Maui.Controls.Button.TextColorProperty, Resource("TextColor"));
        __Button2.SetValue(Microsoft.Maui.Controls.Button.CornerRadiusProperty, 4);
        __Button2.SetValue(Microsoft.Maui.Controls.VisualElement.WidthRequestProperty, 30d);
        __Button2.SetValue(Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 26d);
        __Button2.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        __Button2.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, new Binding("BindingContext.TogglePatternReplaceRegexCommand", source: this));
        __Button2.SetBinding(Microsoft.Maui.Controls.Button.CommandParameterProperty, new Binding("."));
        __root.Children.Add(__Button2);
        __Button3.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        __Button3.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 5);
        __Button3.SetValue(Microsoft.Maui.Controls.Button.TextProperty, "✕");
        __Button3.SetValue(Microsoft.Maui.Controls.Button.TextColorProperty, Resource("TextDimColor"));
        __Button3.SetValue(Microsoft.Maui.Controls.Button.FontSizeProperty, 14d);
        __Button3.SetValue(Microsoft.Maui.Controls.Button.PaddingProperty, new Microsoft.Maui.Thickness(4d, 0d));
        __Button3.SetValue(Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 26d);
        // A transparent background leaves only the glyph visible, so it reads as an icon rather
        // than a filled button.
        __Button3.SetValue(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent);
        __Button3.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        // This follows the same pattern as the regex toggles. The command comes from the view's
        // context and receives the rule item to remove.
        __Button3.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, new Binding("BindingContext.RemovePatternCommand", source: this));
        __Button3.SetBinding(Microsoft.Maui.Controls.Button.CommandParameterProperty, new Binding("."));
        __root.Children.Add(__Button3);
        // The grid becomes the frame's content only after all children are added. The frame, not
        // the grid, is the root element that gets returned.
        __Frame.SetValue(Microsoft.Maui.Controls.ContentView.ContentProperty, __root);
        return __Frame;
    }
}
