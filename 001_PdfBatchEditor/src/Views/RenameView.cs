/*
 * Builds the rename screen in code as a two-column grid: pattern rows and a preview list on the
 * left, and file count, output mode, progress and run buttons in a fixed 320-unit column on the
 * right. Controls bind by path to the view's BindingContext, which the templates button casts to
 * RenameViewModel.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using PdfBatchEditor.Converters;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class RenameView : ContentView
{
    public RenameView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Converters go into Resources before any control is built, so FindResource and the
    /// pattern-row template find them locally.
    /// </summary>
    private void InitializeComponent()
    {
        var equalityConverter = new EqualityConverter();
        var boolToColorConverter = new BoolToColorConverter();

        var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("ThisView", this);
        StyleId ??= "ThisView";

        Resources.Add("EqConv", equalityConverter);
        Resources.Add("BoolToColorConverter", boolToColorConverter);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(320))
            },
            ColumnSpacing = 16
        };

        // Left column: patterns and preview
        var leftScroll = new ScrollView();
        Grid.SetColumn(leftScroll, 0);

        var leftStack = new VerticalStackLayout { Spacing = 8 };

        var patternsHeaderRow = new HorizontalStackLayout
        {
            Spacing = 12,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var patternsHeader = new Label
        {
            Text = "RENAME PATTERNS",
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.Center
        };
        SetResource(patternsHeader, Label.TextColorProperty, "TextDimColor");
        patternsHeaderRow.Children.Add(patternsHeader);
        leftStack.Children.Add(patternsHeaderRow);

        var patternsList = new CollectionView();
        patternsList.SetBinding(ItemsView.ItemsSourceProperty, "Patterns");
        patternsList.ItemTemplate = new DataTemplate(BuildPatternRow);
        leftStack.Children.Add(patternsList);

        var addPatternButton = new Button { Text = "+ Add Pattern" };
        SetResource(addPatternButton, VisualElement.StyleProperty, "SecondaryButton");
        addPatternButton.SetBinding(Button.CommandProperty, "AddPatternCommand");
        addPatternButton.HorizontalOptions = LayoutOptions.Fill;
        addPatternButton.Padding = new Thickness(12, 8);
        addPatternButton.Margin = new Thickness(0, 4, 0, 12);
        leftStack.Children.Add(addPatternButton);

        var templatesButton = new Button { Text = "Templates..." };
        SetResource(templatesButton, VisualElement.StyleProperty, "SecondaryButton");
        templatesButton.Clicked += async (_, _) => await Navigation.PushModalAsync(new RenameTemplatePage((RenameViewModel)BindingContext));
        leftStack.Children.Add(templatesButton);

        var previewHeaderRow = new HorizontalStackLayout
        {
            Spacing = 12,
            Margin = new Thickness(0, 8, 0, 4)
        };
        var previewHeader = new Label
        {
            Text = "PREVIEW",
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.Center
        };
        SetResource(previewHeader, Label.TextColorProperty, "TextDimColor");
        previewHeaderRow.Children.Add(previewHeader);

        var refreshPreviewButton = new Button { Text = "Refresh Preview" };
        SetResource(refreshPreviewButton, VisualElement.StyleProperty, "SecondaryButton");
        refreshPreviewButton.SetBinding(Button.CommandProperty, "RefreshPreviewCommand");
        refreshPreviewButton.Padding = new Thickness(8, 4);
        refreshPreviewButton.FontSize = 11;
        previewHeaderRow.Children.Add(refreshPreviewButton);
        leftStack.Children.Add(previewHeaderRow);

        var previewList = new CollectionView();
        previewList.SetBinding(ItemsView.ItemsSourceProperty, "Preview");
        previewList.ItemTemplate = CreateRenameItemTemplate();
        leftStack.Children.Add(previewList);

        leftScroll.Content = leftStack;
        grid.Children.Add(leftScroll);

        // Right column: summary, output options and actions
        var rightScroll = new ScrollView();
        Grid.SetColumn(rightScroll, 1);

        var rightStack = new VerticalStackLayout
        {
            Spacing = 12,
            Margin = new Thickness(0, 59, 0, 0)
        };

        var filesCard = new Frame();
        SetResource(filesCard, VisualElement.StyleProperty, "Card");
        filesCard.Padding = new Thickness(16);
        var filesStack = new VerticalStackLayout { Spacing = 2 };

        var filesTitle = new Label { Text = "Files", FontAttributes = FontAttributes.Bold };
        SetResource(filesTitle, Label.TextColorProperty, "TextColor");
        filesStack.Children.Add(filesTitle);

        var fileCountLabel = new Label();
        fileCountLabel.SetBinding(Label.TextProperty, "ActiveFileCount");
        SetResource(fileCountLabel, Label.TextColorProperty, "AccentColor");
        fileCountLabel.FontSize = 20;
        fileCountLabel.FontAttributes = FontAttributes.Bold;
        filesStack.Children.Add(fileCountLabel);

        var filesSelectedLabel = new Label { Text = "files selected" };
        SetResource(filesSelectedLabel, Label.TextColorProperty, "TextDimColor");
        filesSelectedLabel.FontSize = 12;
        filesStack.Children.Add(filesSelectedLabel);

        filesCard.Content = filesStack;
        rightStack.Children.Add(filesCard);

        var outputCard = new Frame();
        SetResource(outputCard, VisualElement.StyleProperty, "Card");
        outputCard.Padding = new Thickness(16);
        var outputStack = new VerticalStackLayout { Spacing = 4 };

        var outputTitle = new Label { Text = "Output", FontAttributes = FontAttributes.Bold };
        SetResource(outputTitle, Label.TextColorProperty, "TextColor");
        outputTitle.Margin = new Thickness(0, 0, 0, 4);
        outputStack.Children.Add(outputTitle);

        outputStack.Children.Add(CreateOutputOption("TrySetOverwriteCommand", "Overwrite", "Rename in place (overwrite)", equalityConverter));
        outputStack.Children.Add(CreateOutputOption("SetSaveToFolderCommand", "SaveToFolder", "Copy to folder", equalityConverter));

        var folderButtons = new HorizontalStackLayout
        {
            Spacing = 6,
            Margin = new Thickness(20, 0, 0, 0)
        };
        folderButtons.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "SaveToFolder"));

        var browseButton = new Button();
        SetResource(browseButton, VisualElement.StyleProperty, "SecondaryButton");
        browseButton.Text = "Browse...";
        browseButton.SetBinding(Button.CommandProperty, "BrowseOutputFolderCommand");
        folderButtons.Children.Add(browseButton);

        var openButton = new Button();
        SetResource(openButton, VisualElement.StyleProperty, "SecondaryButton");
        openButton.Text = "Open";
        openButton.SetBinding(Button.CommandProperty, "OpenOutputFolderCommand");
        folderButtons.Children.Add(openButton);
        outputStack.Children.Add(folderButtons);

        var outputFolderLabel = new Label();
        outputFolderLabel.SetBinding(Label.TextProperty, "OutputFolder");
        SetResource(outputFolderLabel, Label.TextColorProperty, "TextDimColor");
        outputFolderLabel.FontSize = 11;
        outputFolderLabel.LineBreakMode = LineBreakMode.TailTruncation;
        outputFolderLabel.Margin = new Thickness(20, 0, 0, 0);
        outputFolderLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "SaveToFolder"));
        outputStack.Children.Add(outputFolderLabel);

        var subfoldersRow = new HorizontalStackLayout
        {
            Spacing = 6,
            Margin = new Thickness(20, 6, 0, 0)
        };
        subfoldersRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "SaveToFolder"));

        var preserveSubfoldersCheckBox = new CheckBox();
        preserveSubfoldersCheckBox.SetBinding(CheckBox.IsCheckedProperty, "PreserveSubfolders");
        subfoldersRow.Children.Add(preserveSubfoldersCheckBox);

        var preserveSubfoldersLabel = new Label { Text = "Preserve subfolders" };
        SetResource(preserveSubfoldersLabel, Label.TextColorProperty, "TextColor");
        preserveSubfoldersLabel.VerticalTextAlignment = TextAlignment.Center;
        subfoldersRow.Children.Add(preserveSubfoldersLabel);
        outputStack.Children.Add(subfoldersRow);

        outputCard.Content = outputStack;
        rightStack.Children.Add(outputCard);

        var progressStack = new VerticalStackLayout();
        progressStack.SetBinding(VisualElement.IsVisibleProperty, "IsProcessing");
        progressStack.Spacing = 4;

        var progressBar = new ProgressBar();
        progressBar.SetBinding(ProgressBar.ProgressProperty, "Progress");
        progressBar.HeightRequest = 6;
        progressStack.Children.Add(progressBar);

        var progressLabel = new Label();
        progressLabel.SetBinding(Label.TextProperty, "ProgressText");
        progressLabel.FontSize = 11;
        SetResource(progressLabel, Label.TextColorProperty, "TextDimColor");
        progressStack.Children.Add(progressLabel);
        rightStack.Children.Add(progressStack);

        var renameButton = new Button { Text = "Rename Files" };
        SetResource(renameButton, VisualElement.StyleProperty, "ActionButton");
        renameButton.SetBinding(Button.CommandProperty, "ExecuteRenameCommand");
        renameButton.SetBinding(VisualElement.IsEnabledProperty, "CanRename");
        renameButton.HorizontalOptions = LayoutOptions.Fill;
        renameButton.Padding = new Thickness(12, 10);
        rightStack.Children.Add(renameButton);

        var cancelButton = new Button { Text = "Cancel" };
        SetResource(cancelButton, VisualElement.StyleProperty, "SecondaryButton");
        cancelButton.SetBinding(Button.CommandProperty, "ExecuteRenameCancelCommand");
        cancelButton.HorizontalOptions = LayoutOptions.Fill;
        cancelButton.Padding = new Thickness(12, 10);
        cancelButton.SetBinding(VisualElement.IsVisibleProperty, "IsProcessing");
        rightStack.Children.Add(cancelButton);

        var resultLabel = new Label();
        resultLabel.SetBinding(Label.TextProperty, "LastResultSummary");
        resultLabel.FontSize = 12;
        SetResource(resultLabel, Label.TextColorProperty, "SuccessColor");
        resultLabel.LineBreakMode = LineBreakMode.WordWrap;
        resultLabel.Margin = new Thickness(0, 4, 0, 0);
        rightStack.Children.Add(resultLabel);

        rightScroll.Content = rightStack;
        grid.Children.Add(rightScroll);

        Content = grid;
    }

    /// <summary>
    /// Tapping the row runs the command at commandPath; the inner dot shows only while OutputMode
    /// equals mode under the equality converter, such as "SaveToFolder" for the copy option.
    /// </summary>
    private HorizontalStackLayout CreateOutputOption(string commandPath, string mode, string text, EqualityConverter equalityConverter)
    {
        var option = new HorizontalStackLayout
        {
            Spacing = 8,
            Padding = new Thickness(0, 2)
        };

        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
        option.GestureRecognizers.Add(tap);

        var radio = new Border
        {
            WidthRequest = 18,
            HeightRequest = 18,
            StrokeShape = new Ellipse()
        };
        SetResource(radio, Border.StrokeProperty, "TextColor");
        radio.StrokeThickness = 2;
        radio.BackgroundColor = Colors.Transparent;
        radio.VerticalOptions = LayoutOptions.Center;
        radio.Padding = new Thickness(0);

        var dot = new Ellipse();
        SetResource(dot, Shape.FillProperty, "TextColor");
        dot.WidthRequest = 8;
        dot.HeightRequest = 8;
        dot.HorizontalOptions = LayoutOptions.Center;
        dot.VerticalOptions = LayoutOptions.Center;
        dot.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: mode));
        radio.Content = dot;
        option.Children.Add(radio);

        var label = new Label { Text = text };
        SetResource(label, Label.TextColorProperty, "TextColor");
        label.FontSize = 14;
        label.VerticalTextAlignment = TextAlignment.Center;
        option.Children.Add(label);

        return option;
    }

    private void SetResource(BindableObject target, BindableProperty property, string key)
    {
        target.SetValue(property, FindResource(key));
    }

    /// <summary>
    /// A key missing from both dictionaries throws KeyNotFoundException naming it, so a misspelled
    /// style key fails while the view is built.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
