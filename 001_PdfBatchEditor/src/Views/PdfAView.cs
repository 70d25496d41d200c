/*
 * Builds the PDF/A screen in code: a Validate/Convert tab row over a list area and an options
 * column, all bound by property name to the inherited binding context. Mode picks the highlighted
 * tab, shows the Output card only in Convert mode and sets the action button text. HasResults
 * swaps the input-file list for the results list. Converters are added to Resources before any
 * lookup, since GetStaticResource reads them there.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PdfBatchEditor.Converters;

namespace PdfBatchEditor.Views;

public partial class PdfAView : ContentView
{
    public PdfAView() => InitializeComponent();

    private void InitializeComponent()
    {
        var equalityConverter = new EqualityConverter();
        var inverseBoolConverter = new InverseBoolConverter();
        var opacityConverter = new OpacityConverter();
        var isNotNullOrEmptyConverter = new IsNotNullOrEmptyConverter();
        Resources.Add("EqConv", equalityConverter);
        Resources.Add("InvBool", inverseBoolConverter);
        Resources.Add("OpacityConverter", opacityConverter);
        Resources.Add("IsNotNullOrEmptyConverter", isNotNullOrEmptyConverter);

        var rootGrid = new Grid();
        rootGrid.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("BackgroundColor"));
        rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        // Mode selector
        var modeGrid = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 0, 0, 16) };
        Grid.SetRow(modeGrid, 0);
        modeGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        modeGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        var validateTab = new Frame { Padding = new Thickness(10), CornerRadius = 6, HasShadow = false };
        Grid.SetColumn(validateTab, 0);
        validateTab.SetValue(Microsoft.Maui.Controls.Frame.BorderColorProperty, GetStaticResource("BorderColor"));
        validateTab.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("CardColor"));
        var validateTap = new TapGestureRecognizer();
        validateTap.SetBinding(TapGestureRecognizer.CommandProperty, "SwitchToValidateCommand");
        validateTab.GestureRecognizers.Add(validateTap);
        validateTab.Triggers.Add(new DataTrigger(typeof(Frame))
        {
            Binding = new Binding("Mode", converter: equalityConverter, converterParameter: "Validate"),
            Value = "True",
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#1a3a5c") },
                new Setter { Property = Microsoft.Maui.Controls.Frame.BorderColorProperty, Value = GetStaticResource("AccentColor") }
            }
        });
        var validateLabel = new Label { Text = "Validate", HorizontalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold };
        validateLabel.SetValue(Label.TextColorProperty, GetStaticResource("TextColor"));
        validateTab.Content = validateLabel;
        modeGrid.Children.Add(validateTab);

        var convertTab = new Frame { Padding = new Thickness(10), CornerRadius = 6, HasShadow = false };
        Grid.SetColumn(convertTab, 1);
        convertTab.SetValue(Microsoft.Maui.Controls.Frame.BorderColorProperty, GetStaticResource("BorderColor"));
        convertTab.SetValue(VisualElement.BackgroundColorProperty, GetStaticResource("CardColor"));
        var convertTap = new TapGestureRecognizer();
        convertTap.SetBinding(TapGestureRecognizer.CommandProperty, "SwitchToConvertCommand");
        convertTab.GestureRecognizers.Add(convertTap);
        convertTab.Triggers.Add(new DataTrigger(typeof(Frame))
        {
            Binding = new Binding("Mode", converter: equalityConverter, converterParameter: "Convert"),
            Value = "True",
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#1a3a5c") },
                new Setter { Property = Microsoft.Maui.Controls.Frame.BorderColorProperty, Value = GetStaticResource("AccentColor") }
            }
        });
        var convertLabel = new Label { Text = "Convert", HorizontalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold };
        convertLabel.SetValue(Label.TextColorProperty, GetStaticResource("TextColor"));
        convertTab.Content = convertLabel;
        modeGrid.Children.Add(convertTab);

        rootGrid.Children.Add(modeGrid);

        // Main area
        var mainGrid = new Grid { ColumnSpacing = 16 };
        Grid.SetRow(mainGrid, 1);
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(320)));

        // Left: results and files
        var listCard = new Frame();
        Grid.SetColumn(listCard, 0);
        listCard.SetValue(VisualElement.StyleProperty, GetStaticResource("Card"));
        var listStack = new VerticalStackLayout { Spacing = 8 };

        var resultsTitle = new Label { Text = "Results", FontAttributes = FontAttributes.Bold };
        resultsTitle.SetValue(Label.TextColorProperty, GetStaticResource("TextColor"));
        resultsTitle.SetBinding(VisualElement.IsVisibleProperty, "HasResults");
        listStack.Children.Add(resultsTitle);

        var resultsView = new CollectionView { SelectionMode = SelectionMode.Single };
        resultsView.SetBinding(ItemsView.ItemsSourceProperty, "Results");
        resultsView.SetBinding(SelectableItemsView.SelectedItemProperty, "SelectedResult");
        resultsView.SetBinding(VisualElement.IsVisibleProperty, "HasResults");

        var resultsHeader = new Grid { Padding = new Thickness(8, 4) };
        resultsHeader.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        resultsHeader.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(100)));
        resultsHeader.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(100)));
        var fileHeader = new Label { Text = "File", FontAttributes = FontAttributes.Bold, FontSize = 11 };
        Grid.SetColumn(fileHeader, 0);
        fileHeader.SetValue(Label.TextColorProperty, GetStaticResource("TextDimColor"));
        resultsHeader.Children.Add(fileHeader);
        var statusHeader = new Label { Text = "Status", FontAttributes = FontAttributes.Bold, FontSize = 11 };
        Grid.SetColumn(statusHeader, 1);
        statusHeader.SetValue(Label.TextColorProperty, GetStaticResource("TextDimColor"));
        resultsHeader.Children.Add(statusHeader);
        var levelHeader = new Label { Text = "Level", FontAttributes = FontAttributes.Bold, FontSize = 11 };
        Grid.SetColumn(levelHeader, 2);
        levelHeader.SetValue(Label.TextColorProperty, GetStaticResource("TextDimColor"));
        resultsHeader.Children.Add(levelHeader);
        resultsView.Header = resultsHeader;
        resultsView.ItemTemplate = new DataTemplate(LoadResultItemTemplate);
        listStack.Children.Add(resultsView);

        var filesTitle = new Label { Text = "Files to Process", FontAttributes = FontAttributes.Bold };
        filesTitle.SetValue(Label.TextColorProperty, GetStaticResource("TextColor"));
        filesTitle.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasResults", converter: inverseBoolConverter));
        listStack.Children.Add(filesTitle);

        var filesView = new CollectionView();
        filesView.SetBinding(ItemsView.ItemsSourceProperty, "InputFiles");
        filesView.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasResults", converter: inverseBoolConverter));
        filesView.ItemTemplate = new DataTemplate(LoadInputFileItemTemplate);
        listStack.Children.Add(filesView);

        listCard.Content = listStack;
        mainGrid.Children.Add(listCard);

        // Right: options and actions
        var optionsScroll = new ScrollView();
        Grid.SetColumn(optionsScroll, 1);
        var optionsStack = new VerticalStackLayout { Spacing = 12 };

        // PDF/A level
        var levelCard = new Frame();
        levelCard.SetValue(VisualElement.StyleProperty, GetStaticResource("Card"));
        var levelStack = new VerticalStackLayout { Spacing = 4 };
        var levelTitle = new Label { Text = "PDF/A Level", FontAttributes = FontAttributes.Bold };
        levelTitle.SetValue(Label.TextColorProperty, GetStaticResource("TextColor"));
        levelStack.Children.Add(levelTitle);

        var level1Row = new HorizontalStackLayout { Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        var level1Radio = new RadioButton { Content = "PDF/A-1b", GroupName = "Level", Value = "PdfA1b" };
        level1Radio.SetBinding(RadioButton.IsCheckedProperty, new Binding("Level", converter: equalityConverter, converterParameter: "PdfA1b"));
        level1Radio.SetValue(RadioButton.TextColorProperty, GetStaticResource("TextColor"));
        level1Row.Children.Add(level1Radio);
        levelStack.Children.Add(level1Row);

        var level2Row = new HorizontalStackLayout { Spacing = 8 };
        var level2Radio = new RadioButton { Content = "PDF/A-2b", GroupName = "Level", Value = "PdfA2b" };
        level2Radio.SetBinding(RadioButton.IsCheckedProperty, new Binding("Level", converter: equalityConverter, converterParameter: "PdfA2b"));
        level2Radio.SetValue(RadioButton.TextColorProperty, GetStaticResource("TextColor"));
        level2Row.Children.Add(level2Radio);
        levelStack.Children.Add(level2Row);

        var level3Row = new HorizontalStackLayout { Spacing = 8 };
        var level3Radio = new RadioButton { Content = "PDF/A-3b", GroupName = "Level", Value = "PdfA3b" };
        level3Radio.SetBinding(RadioButton.IsCheckedProperty, new Binding("Level", converter: equalityConverter, converterParameter: "PdfA3b"));
        level3Radio.SetValue(RadioButton.TextColorProperty, GetStaticResource("TextColor"));
        level3Row.Children.Add(level3Radio);
        levelStack.Children.Add(level3Row);

        levelCard.Content = levelStack;
        optionsStack.Children.Add(levelCard);

        // Summary
        var summaryCard = new Frame();
        summaryCard.SetValue(VisualElement.StyleProperty, GetStaticResource("Card"));
        var summaryStack = new VerticalStackLayout { Spacing = 4 };
        var summaryTitle = new Label { Text = "Summary", FontAttributes = FontAttributes.Bold };
        summaryTitle.SetValue(Label.TextColorProperty, GetStaticResource("TextColor"));
        summaryStack.Children.Add(summaryTitle);

        var passLabel = new Label { FontSize = 12 };
        passLabel.SetValue(Label.TextColorProperty, GetStaticResource("SuccessColor"));
        var passCountSpan = new Span();
        passCountSpan.SetBinding(Span.TextProperty, "PassCount");
        var passText = new FormattedString();
        passText.Spans.Add(passCountSpan);
        passText.Spans.Add(new Span { Text = " pass" });
        passLabel.FormattedText = passText;
        summaryStack.Children.Add(passLabel);

        var failLabel = new Label { FontSize = 12 };
        failLabel.SetValue(Label.TextColorProperty, GetStaticResource("AccentColor"));
        var failCountSpan = new Span();
        failCountSpan.SetBinding(Span.TextProperty, "FailCount");
        var failText = new FormattedString();
        failText.Spans.Add(failCountSpan);
        failText.Spans.Add(new Span { Text = " fail" });
        failLabel.FormattedText = failText;
        summaryStack.Children.Add(failLabel);

        var filesLabel = new Label { FontSize = 12 };
        filesLabel.SetValue(Label.TextColorProperty, GetStaticResource("TextDimColor"));
        var fileCountSpan = new Span();
        fileCountSpan.SetBinding(Span.TextProperty, "ActiveFileCount");
        var filesText = new FormattedString();
        filesText.Spans.Add(fileCountSpan);
        filesText.Spans.Add(new Span { Text = " files selected" });
        filesLabel.FormattedText = filesText;
        summaryStack.Children.Add(filesLabel);

        summaryCard.Content = summaryStack;
        optionsStack.Children.Add(summaryCard);

        // Output (convert mode only)
        var outputCard = new Frame();
        outputCard.SetValue(VisualElement.StyleProperty, GetStaticResource("Card"));
        outputCard.SetBinding(VisualElement.IsVisibleProperty, new Binding("Mode", converter: equalityConverter, converterParameter: "Convert"));
        var outputStack = new VerticalStackLayout { Spacing = 4 };

        var outputTitle = new Label { Text = "Output", FontAttributes = FontAttributes.Bold };
        outputTitle.SetValue(Label.TextColorProperty, GetStaticResource("TextColor"));
        outputTitle.Margin = new Thickness(0, 0, 0, 4);
        outputStack.Children.Add(outputTitle);

        var overwriteRadio = new RadioButton { Content = "Overwrite originals", GroupName = "PdfAOutput" };
        overwriteRadio.SetBinding(RadioButton.IsCheckedProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "Overwrite"));
        overwriteRadio.SetBinding(VisualElement.OpacityProperty, new Binding("CanOverwrite", converter: opacityConverter));
        overwriteRadio.SetValue(RadioButton.TextColorProperty, GetStaticResource("TextColor"));
        outputStack.Children.Add(overwriteRadio);

        var suffixRadio = new RadioButton { Content = "Add suffix", GroupName = "PdfAOutput" };
        suffixRadio.SetBinding(RadioButton.IsCheckedProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "AddSuffix"));
        suffixRadio.SetValue(RadioButton.TextColorProperty, GetStaticResource("TextColor"));
        outputStack.Children.Add(suffixRadio);

        var suffixEntry = new Entry { Placeholder = "_pdfa" };
        suffixEntry.SetBinding(Entry.TextProperty, "OutputSuffix");
        suffixEntry.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "AddSuffix"));
        suffixEntry.Margin = new Thickness(20, 0, 0, 0);
        outputStack.Children.Add(suffixEntry);

        var folderRadio = new RadioButton { Content = "Save to folder", GroupName = "PdfAOutput" };
        folderRadio.SetBinding(RadioButton.IsCheckedProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "SaveToFolder"));
        folderRadio.SetValue(RadioButton.TextColorProperty, GetStaticResource("TextColor"));
        outputStack.Children.Add(folderRadio);

        var browseButton = new Button();
        browseButton.SetValue(VisualElement.StyleProperty, GetStaticResource("SecondaryButton"));
        browseButton.Text = "Browse...";
        browseButton.SetBinding(Button.CommandProperty, "BrowseOutputFolderCommand");
        browseButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "SaveToFolder"));
        browseButton.Margin = new Thickness(20, 0, 0, 0);
        browseButton.HorizontalOptions = LayoutOptions.Start;
        outputStack.Children.Add(browseButton);

        var folderLabel = new Label();
        folderLabel.SetBinding(Label.TextProperty, "OutputFolder");
        folderLabel.FontSize = 11;
        folderLabel.SetValue(Label.TextColorProperty, GetStaticResource("TextColor"));
        folderLabel.LineBreakMode = LineBreakMode.WordWrap;
        folderLabel.MaxLines = 3;
        folderLabel.SetBinding(ToolTipProperties.TextProperty, "OutputFolder");
        folderLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputFolder", converter: isNotNullOrEmptyConverter));
        folderLabel.Margin = new Thickness(20, 3, 0, 0);
        outputStack.Children.Add(folderLabel);

        outputCard.Content = outputStack;
        optionsStack.Children.Add(outputCard);

        // Progress
        var progressStack = new VerticalStackLayout { Spacing = 4 };
        progressStack.SetBinding(VisualElement.IsVisibleProperty, "IsProcessing");
        var progressBar = new ProgressBar();
        progressBar.SetBinding(ProgressBar.ProgressProperty, "Progress");
        progressBar.HeightRequest = 6;
        progressStack.Children.Add(progressBar);
        var progressLabel = new Label();
        progressLabel.SetBinding(Label.TextProperty, "ProgressText");
        progressLabel.SetValue(Label.TextColorProperty, GetStaticResource("TextDimColor"));
        progressLabel.FontSize = 11;
        progressStack.Children.Add(progressLabel);
        optionsStack.Children.Add(progressStack);

        // Actions
        var executeButton = new Button();
        executeButton.SetValue(VisualElement.StyleProperty, GetStaticResource("ActionButton"));
        executeButton.Text = "Validate";
        executeButton.SetBinding(Button.CommandProperty, "ExecutePdfACommand");
        executeButton.Padding = new Thickness(12, 10);
        executeButton.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding("Mode", converter: equalityConverter, converterParameter: "Convert"),
            Value = "True",
            Setters =
            {
                new Setter { Property = Button.TextProperty, Value = "Convert to PDF/A" }
            }
        });
        optionsStack.Children.Add(executeButton);

        var cancelButton = new Button();
        cancelButton.SetValue(VisualElement.StyleProperty, GetStaticResource("SecondaryButton"));
        cancelButton.Text = "Cancel";
        cancelButton.SetBinding(Button.CommandProperty, "ExecutePdfACancelCommand");
        cancelButton.SetBinding(VisualElement.IsVisibleProperty, "IsProcessing");
        cancelButton.Padding = new Thickness(12, 10);
        optionsStack.Children.Add(cancelButton);

        var summaryLabel = new Label();
        summaryLabel.SetBinding(Label.TextProperty, "LastResultSummary");
        summaryLabel.SetValue(Label.TextColorProperty, GetStaticResource("SuccessColor"));
        summaryLabel.FontSize = 12;
        summaryLabel.LineBreakMode = LineBreakMode.WordWrap;
        optionsStack.Children.Add(summaryLabel);

        optionsScroll.Content = optionsStack;
        mainGrid.Children.Add(optionsScroll);

        rootGrid.Children.Add(mainGrid);

        Content = rootGrid;
    }

    /// <summary>One result row: file name, Pass/Fail/Error status and the detected level, under the list header.</summary>
    private static object LoadResultItemTemplate()
    {
        var grid = new Grid { Padding = new Thickness(8, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(100)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(100)));
        // Array order sets column index i, matching the File, Status and Level header widths
        // (Star, 100, 100).
        string[] paths = ["Name", "Status", "DetectedLevel"];
        for (var i = 0; i < paths.Length; i++)
        {
            var label = new Label { FontSize = 12 };
            Grid.SetColumn(label, i);
            label.SetBinding(Label.TextProperty, paths[i]);
            grid.Children.Add(label);
        }
        return grid;
    }

    /// <summary>One input row: the file name.</summary>
    private static object LoadInputFileItemTemplate()
    {
        var label = new Label { FontSize = 12, Padding = new Thickness(8, 2) };
        label.SetBinding(Label.TextProperty, "Name");
        return label;
    }

    private object GetStaticResource(string key)
    {
        // A key in this view's Resources wins over the application's. A key found in neither
        // throws while the view is being built.
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
