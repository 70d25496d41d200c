/*
 * Builds in code the row template for one node of a file tree on the dashboard. Each row binds to
 * the node's Depth, IsFolder, IsExpanded, IsChecked, DisplayName and File members. Folders and
 * files share one layout, and visibility bindings on IsFolder show either the folder parts
 * (expander, folder icon, bold name) or the file parts (spacer, file icon, page count, size).
 * Expanding and collapsing goes to a command on the enclosing DashboardView's binding context,
 * with the node as its parameter.
 */
using System.ComponentModel;
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using PdfBatchEditor.Models;
using PdfBatchEditor.ViewModels;
namespace PdfBatchEditor.Views;
public partial class DashboardView : ContentView
{
    /// <summary>
    /// The lambda runs once for each row created, so every row gets its own controls and converter
    /// instances.
    /// </summary>
    static DataTemplate CreateFileTreeItemTemplate()
    {
        return new DataTemplate(() =>
        {
            // One converter instance is shared by every inverted binding within this row.
            var invert = new InvertedBoolConverter();

            var indent = new BoxView { Color = Colors.Transparent, HeightRequest = 1 };
            // Indentation is 16 units per level: Depth 2 makes x*16 equal 32, so the row shifts 32
            // wide before the expander.
            indent.SetBinding(VisualElement.WidthRequestProperty,
                new Binding("Depth", converter: new MathExpressionConverter(), converterParameter: "x*16"));

            var expander = new Grid { WidthRequest = 16 };
            expander.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFolder"));
            // Tapping the expander opens or closes this one folder.
            var toggle = new TapGestureRecognizer();
            // The row's binding context is the node, so the command is looked up on the binding
            // context of the nearest DashboardView ancestor, and "." passes the node itself.
            toggle.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ToggleNodeExpandedCommand",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(DashboardView))));
            toggle.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            expander.GestureRecognizers.Add(toggle);

            // Both glyphs share the grid cell, and because one binding is inverted, only one of
            // them shows at a time.
            var expandedGlyph = new Label { Text = "▼", VerticalOptions = LayoutOptions.Center };
            expandedGlyph.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsExpanded"));
            var collapsedGlyph = new Label { Text = "▶", VerticalOptions = LayoutOptions.Center };
            collapsedGlyph.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsExpanded", converter: invert));
            expander.Children.Add(expandedGlyph);
            expander.Children.Add(collapsedGlyph);

            // Files have no expander, so this spacer, 16 wide like the expander, keeps file
            // checkboxes aligned with folder checkboxes at the same depth.
            var fileSpacer = new BoxView { Color = Colors.Transparent, WidthRequest = 16, HeightRequest = 1 };
            fileSpacer.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFolder", converter: invert));

            var check = new CheckBox { VerticalOptions = LayoutOptions.Center };
            check.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsChecked"));

            var folderIcon = new Label { Text = "📁", VerticalOptions = LayoutOptions.Center };
            folderIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFolder"));
            var fileIcon = new Label { Text = "📄", VerticalOptions = LayoutOptions.Center };
            fileIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFolder", converter: invert));

            var name = new Label { VerticalOptions = LayoutOptions.Center };
            name.SetBinding(Label.TextProperty, new Binding("DisplayName"));
            // While IsFolder is true the name turns bold, and when it is false the default font
            // attributes return.
            var boldWhenFolder = new DataTrigger(typeof(Label)) { Binding = new Binding("IsFolder"), Value = true };
            boldWhenFolder.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            name.Triggers.Add(boldWhenFolder);

            var pages = new Label { VerticalOptions = LayoutOptions.Center, TextColor = Colors.Gray };
            pages.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFolder", converter: invert));
            // The path reaches through the node's File, and for folders the label stays hidden
            // whatever this yields.
            pages.SetBinding(Label.TextProperty, new Binding("File.Pages", stringFormat: "{0}"));

            var size = new Label { VerticalOptions = LayoutOptions.Center, TextColor = Colors.Gray };
            size.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFolder", converter: invert));
            size.SetBinding(Label.TextProperty, new Binding("File.SizeDisplay"));

            // Child order sets left-to-right order: indent, then expander or spacer, then
            // checkbox, icon, name and file details.
            var row = new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(4, 2) };
            row.Children.Add(indent);
            row.Children.Add(expander);
            row.Children.Add(fileSpacer);
            row.Children.Add(check);
            row.Children.Add(folderIcon);
            row.Children.Add(fileIcon);
            row.Children.Add(name);
            row.Children.Add(pages);
            row.Children.Add(size);
            return row;
        });
    }
}
