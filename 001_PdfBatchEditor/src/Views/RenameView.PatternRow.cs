/*
 * Builds the card shown for one rename pattern in the patterns list. It lays out a checkbox, find
 * and replace entries each with a regex toggle, and a remove button in a two-row grid under small
 * FIND and REPLACE headers. Each call creates a fresh set of controls, so the method can serve as
 * a DataTemplate factory. Value bindings have no source and resolve against the row's pattern
 * item, while the three command bindings read the view's own BindingContext and pass the item as
 * parameter. Colours and styles come from the view's resources first, then the application's.
 */
using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views;

public partial class RenameView
{
    /// <summary>
    /// Called once for each item the list realises; everything it sets up is local, and the
    /// returned Frame is the template root whose BindingContext becomes that pattern item.
    /// </summary>
    private global::Microsoft.Maui.Controls.Frame BuildPatternRow()
    {
        // Looks in the view's Resources first, where InitializeComponent has already added
        // BoolToColorConverter, then in the application's; with no current application it yields
        // null, and the application indexer throws for a key it lacks.
        object Resource(string key) =>
            Resources.TryGetValue(key, out var value) ? value : Application.Current?.Resources[key];

        var grid = new global::Microsoft.Maui.Controls.Grid();
        Microsoft.Maui.Controls.Label findHeader, replaceHeader;
        Microsoft.Maui.Controls.Frame card;
        Microsoft.Maui.Controls.CheckBox enabledCheckBox;
        Microsoft.Maui.Controls.Entry findEntry, replaceEntry;
        Microsoft.Maui.Controls.Button regexButton, replaceRegexButton, removeButton;
        findHeader = new Microsoft.Maui.Controls.Label();
        replaceHeader = new Microsoft.Maui.Controls.Label();
        card = new Microsoft.Maui.Controls.Frame();
        enabledCheckBox = new Microsoft.Maui.Controls.CheckBox();
        findEntry = new Microsoft.Maui.Controls.Entry();
        replaceEntry = new Microsoft.Maui.Controls.Entry();
        regexButton = new Microsoft.Maui.Controls.Button();
        replaceRegexButton = new Microsoft.Maui.Controls.Button();
        removeButton = new Microsoft.Maui.Controls.Button();
        // The 4-unit bottom margin is what separates consecutive pattern cards in the list.
        card.SetValue(Microsoft.Maui.Controls.VisualElement.StyleProperty, Resource("Card"));
        card.SetValue(Microsoft.Maui.Controls.View.MarginProperty, new Microsoft.Maui.Thickness(0d, 0d, 0d, 4d));
        card.SetValue(Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, new Microsoft.Maui.Thickness(10d));
        // Columns in order: checkbox, find entry, regex toggle, replace entry, replace-regex
        // toggle, remove button. The two Star columns split the leftover width equally, so with
        // 400 units left each entry gets 200, while the Auto columns size to their contents.
        grid.SetValue(Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, new Microsoft.Maui.Controls.ColumnDefinitionCollection(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto)));
        // Row 0 holds only the headers, placed in columns 1 and 3 so each sits above its entry;
        // row 1 holds all the interactive controls.
        grid.SetValue(Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, new Microsoft.Maui.Controls.RowDefinitionCollection(new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto), new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto)));
        grid.SetValue(Microsoft.Maui.Controls.Grid.ColumnSpacingProperty, 6d);
        grid.SetValue(Microsoft.Maui.Controls.Grid.RowSpacingProperty, 2d);
        findHeader.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 0);
        findHeader.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 1);
        findHeader.SetValue(Microsoft.Maui.Controls.Label.TextProperty, "FIND");
        findHeader.SetValue(Microsoft.Maui.Controls.Label.TextColorProperty, Resource("TextDimColor"));
        findHeader.SetValue(Microsoft.Maui.Controls.Label.FontSizeProperty, 9d);
        grid.Children.Add(findHeader);
        replaceHeader.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 0);
        replaceHeader.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 3);
        replaceHeader.SetValue(Microsoft.Maui.Controls.Label.TextProperty, "REPLACE");
        replaceHeader.SetValue(Microsoft.Maui.Controls.Label.TextColorProperty, Resource("TextDimColor"));
        replaceHeader.SetValue(Microsoft.Maui.Controls.Label.FontSizeProperty, 9d);
        grid.Children.Add(replaceHeader);
        enabledCheckBox.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        enabledCheckBox.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 0);
        // IsEnabled here is a property of the pattern item, not the checkbox's own enabled state;
        // IsChecked binds two-way by default, so ticking the box writes back to the item.
        enabledCheckBox.SetBinding(Microsoft.Maui.Controls.CheckBox.IsCheckedProperty, new Binding("IsEnabled"));
        enabledCheckBox.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        grid.Children.Add(enabledCheckBox);
        findEntry.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        findEntry.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 1);
        // Entry.Text also defaults to two-way, so typing updates FindText on the item as the user
        // edits.
        findEntry.SetBinding(Microsoft.Maui.Controls.Entry.TextProperty, new Binding("FindText"));
        findEntry.SetValue(Microsoft.Maui.Controls.Entry.FontSizeProperty, 12d);
        // The parameter carries two colours separated by "|". Which one is shown depends on
        // IsRegex and is decided inside the converter. replaceEntry uses the same pair, so both entries
        // colour alike.
        findEntry.SetBinding(Microsoft.Maui.Controls.Entry.TextColorProperty, new Binding("IsRegex", converter: (IValueConverter)Resource("BoolToColorConverter"), converterParameter: "#fbbf24|#e5e7eb"));
        findEntry.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        grid.Children.Add(findEntry);
        regexButton.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        regexButton.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 2);
        regexButton.SetValue(Microsoft.Maui.Controls.Button.TextProperty, ".*");
        regexButton.SetValue(Microsoft.Maui.Controls.Button.PaddingProperty, new Microsoft.Maui.Thickness(4d, 2d));
        regexButton.SetValue(Microsoft.Maui.Controls.Button.FontSizeProperty, 12d);
        // The background pair differs from the entry text pair. A change to one toggle's pair
        // should be repeated on the $1 button (replaceRegexButton) to keep the two toggles consistent.
        regexButton.SetBinding(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, new Binding("IsRegex", converter: (IValueConverter)Resource("BoolToColorConverter"), converterParameter: "#3b82f6|#374151"));
        regexButton.SetValue(Microsoft.Maui.Controls.Button.TextColorProperty, Resource("TextColor"));
        regexButton.SetValue(Microsoft.Maui.Controls.Button.CornerRadiusProperty, 4);
        // A fixed 30-by-26 size keeps this Auto column narrow and the same width as the $1
        // toggle's column.
        regexButton.SetValue(Microsoft.Maui.Controls.VisualElement.WidthRequestProperty, 30d);
        regexButton.SetValue(Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 26d);
        regexButton.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        // source: this makes the path start at the view, so it reaches the view model's command
        // instead of looking for one on the pattern item.
        regexButton.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, new Binding("BindingContext.TogglePatternRegexCommand", source: this));
        // The "." path binds the row's own BindingContext, handing the pattern item to the command
        // so it knows which row to toggle.
        regexButton.SetBinding(Microsoft.Maui.Controls.Button.CommandParameterProperty, new Binding("."));
        grid.Children.Add(regexButton);
        replaceEntry.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        replaceEntry.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 3);
        replaceEntry.SetBinding(Microsoft.Maui.Controls.Entry.TextProperty, new Binding("ReplaceText"));
        replaceEntry.SetValue(Microsoft.Maui.Controls.Entry.FontSizeProperty, 12d);
        // Follows IsReplaceRegex, not IsRegex, so each side's colour tracks its own toggle.
        replaceEntry.SetBinding(Microsoft.Maui.Controls.Entry.TextColorProperty, new Binding("IsReplaceRegex", converter: (IValueConverter)Resource("BoolToColorConverter"), converterParameter: "#fbbf24|#e5e7eb"));
        replaceEntry.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        grid.Children.Add(replaceEntry);
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 4);
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.Button.TextProperty, "$1");
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.Button.PaddingProperty, new Microsoft.Maui.Thickness(4d, 2d));
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.Button.FontSizeProperty, 12d);
        replaceRegexButton.SetBinding(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, new Binding("IsReplaceRegex", converter: (IValueConverter)Resource("BoolToColorConverter"), converterParameter: "#3b82f6|#374151"));
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.Button.TextColorProperty, Resource("TextColor"));
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.Button.CornerRadiusProperty, 4);
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.VisualElement.WidthRequestProperty, 30d);
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 26d);
        replaceRegexButton.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        // Same source and parameter scheme as the find toggle, aimed at the replace-side command.
        replaceRegexButton.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, new Binding("BindingContext.TogglePatternReplaceRegexCommand", source: this));
        replaceRegexButton.SetBinding(Microsoft.Maui.Controls.Button.CommandParameterProperty, new Binding("."));
        grid.Children.Add(replaceRegexButton);
        removeButton.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
        removeButton.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 5);
        removeButton.SetValue(Microsoft.Maui.Controls.Button.TextProperty, "✕");
        removeButton.SetValue(Microsoft.Maui.Controls.Button.TextColorProperty, Resource("TextDimColor"));
        removeButton.SetValue(Microsoft.Maui.Controls.Button.FontSizeProperty, 14d);
        removeButton.SetValue(Microsoft.Maui.Controls.Button.PaddingProperty, new Microsoft.Maui.Thickness(4d, 0d));
        removeButton.SetValue(Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 26d);
        // A transparent background leaves only the glyph visible, unlike the filled regex toggles.
        removeButton.SetValue(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent);
        removeButton.SetValue(Microsoft.Maui.Controls.View.VerticalOptionsProperty, Microsoft.Maui.Controls.LayoutOptions.Center);
        // The pattern item goes to RemovePatternCommand on the view model; the card itself holds
        // no removal logic.
        removeButton.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, new Binding("BindingContext.RemovePatternCommand", source: this));
        removeButton.SetBinding(Microsoft.Maui.Controls.Button.CommandParameterProperty, new Binding("."));
        grid.Children.Add(removeButton);
        // The grid becomes the card's content, and the card is returned as the row's root element.
        card.SetValue(Microsoft.Maui.Controls.ContentView.ContentProperty, grid);
        return card;
    }
}
