/*
 * Builds the pipeline screen in code: step list, output options, progress and run footer, all
 * bound by name to the BindingContext.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using PdfBatchEditor.Converters;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;


namespace PdfBatchEditor.Views;
public partial class PipelineView : ContentView
{
    private CollectionView StepsList;

    public PipelineView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        var inverseBool = new InverseBoolConverter();
        var equalityConverter = new EqualityConverter();
        var opacityConverter = new OpacityConverter();
        Resources.Add("InverseBool", inverseBool);
        Resources.Add("EqualityConverter", equalityConverter);
        Resources.Add("OpacityConverter", opacityConverter);

        var root = new Grid
        {
            Padding = new Thickness(24),
            RowSpacing = 20,
            BackgroundColor = (Color)GetResource("BackgroundColor"),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto))
        };

        // Header
        var header = new VerticalStackLayout { Spacing = 4 };
        header.Add(new Label
        {
            Text = "Batch Pipeline",
            Style = (Style)GetResource("HeaderLabel")
        });
        header.Add(new Label
        {
            Text = "Chain multiple operations together and run them in sequence on your selected files.",
            Style = (Style)GetResource("DimLabel")
        });
        root.Add(header, 0, 0);

        // Pipeline steps
        var stepsCard = new Frame { Style = (Style)GetResource("Card") };
        var stepsStack = new VerticalStackLayout { Spacing = 12 };

        var stepsHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            Margin = new Thickness(0, 0, 0, 8)
        };
        stepsHeader.Add(new Label
        {
            Text = "PIPELINE STEPS",
            Style = (Style)GetResource("SectionLabel"),
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);
        var refreshButton = new Button
        {
            Text = "Refresh",
            Style = (Style)GetResource("SecondaryButton"),
            Padding = new Thickness(12, 6),
            FontSize = 12
        };
        refreshButton.Clicked += (_, _) => (BindingContext as ViewModels.PipelineViewModel)?.RefreshDetectedSteps();
        stepsHeader.Add(refreshButton, 1, 0);
        stepsStack.Add(stepsHeader);

        stepsStack.Add(new Label
        {
            Text = "Configure operations in their respective tabs, then enable them here to run as a pipeline. Use the ▲▼ arrows to reorder steps (Rename always runs last).",
            Style = (Style)GetResource("DimLabel")
        });

        StepsList = new CollectionView
        {
            StyleId = "StepsList",
            ItemTemplate = new DataTemplate(CreateStepItem)
        };
        StepsList.SetBinding(ItemsView.ItemsSourceProperty, "Steps");
        stepsStack.Add(StepsList);

        var countsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star))
        };
        var detectedCountSpan = new Span();
        detectedCountSpan.SetBinding(Span.TextProperty, "DetectedStepCount");
        countsGrid.Add(new Label
        {
            FontSize = 12,
            TextColor = (Color)GetResource("TextDimColor"),
            FormattedText = new FormattedString
            {
                Spans = { detectedCountSpan, new Span { Text = " detected" } }
            }
        }, 0, 0);
        var enabledCountSpan = new Span();
        enabledCountSpan.SetBinding(Span.TextProperty, "EnabledStepCount");
        countsGrid.Add(new Label
        {
            FontSize = 12,
            TextColor = (Color)GetResource("TextDimColor"),
            HorizontalOptions = LayoutOptions.End,
            FormattedText = new FormattedString
            {
                Spans = { enabledCountSpan, new Span { Text = " enabled" } }
            }
        }, 1, 0);
        stepsStack.Add(countsGrid);

        stepsCard.Content = stepsStack;
        root.Add(stepsCard, 0, 1);

        // Output settings
        var outputCard = new Frame { Style = (Style)GetResource("Card") };
        var outputStack = new VerticalStackLayout { Spacing = 12 };
        outputStack.Add(new Label
        {
            Text = "OUTPUT SETTINGS",
            Style = (Style)GetResource("SectionLabel")
        });

        var modeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };
        var overwriteRadio = new RadioButton
        {
            Content = "Overwrite",
            GroupName = "PipelineOutput",
            TextColor = (Color)GetResource("TextColor")
        };
        overwriteRadio.SetBinding(RadioButton.IsCheckedProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "Overwrite"));
        overwriteRadio.SetBinding(VisualElement.OpacityProperty, new Binding("CanOverwrite", converter: opacityConverter));
        modeGrid.Add(overwriteRadio, 0, 0);
        var suffixRadio = new RadioButton
        {
            Content = "Add Suffix",
            GroupName = "PipelineOutput",
            TextColor = (Color)GetResource("TextColor")
        };
        suffixRadio.SetBinding(RadioButton.IsCheckedProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "AddSuffix"));
        modeGrid.Add(suffixRadio, 1, 0);
        var folderRadio = new RadioButton
        {
            Content = "Save to Folder",
            GroupName = "PipelineOutput",
            TextColor = (Color)GetResource("TextColor")
        };
        folderRadio.SetBinding(RadioButton.IsCheckedProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "SaveToFolder"));
        modeGrid.Add(folderRadio, 2, 0);
        outputStack.Add(modeGrid);

        var suffixGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };
        suffixGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "AddSuffix"));
        suffixGrid.Add(new Label
        {
            Text = "Suffix:",
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);
        var suffixEntry = new Entry();
        suffixEntry.SetBinding(Entry.TextProperty, "OutputSuffix");
        suffixGrid.Add(suffixEntry, 1, 0);
        outputStack.Add(suffixGrid);

        var folderStack = new VerticalStackLayout { Spacing = 8 };
        folderStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("OutputMode", converter: equalityConverter, converterParameter: "SaveToFolder"));
        var folderGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };
        var folderEntry = new Entry { Placeholder = "Select output folder..." };
        folderEntry.SetBinding(Entry.TextProperty, "OutputFolder");
        folderGrid.Add(folderEntry, 0, 0);
        var browseButton = new Button
        {
            Text = "Browse",
            Style = (Style)GetResource("SecondaryButton"),
            Padding = new Thickness(12, 6)
        };
        browseButton.SetBinding(Button.CommandProperty, "BrowseOutputFolderCommand");
        folderGrid.Add(browseButton, 1, 0);
        folderStack.Add(folderGrid);

        var subfolderRow = new HorizontalStackLayout { Spacing = 8 };
        var subfolderCheck = new CheckBox { Color = (Color)GetResource("AccentColor") };
        subfolderCheck.SetBinding(CheckBox.IsCheckedProperty, "PreserveSubfolders");
        subfolderRow.Add(subfolderCheck);
        subfolderRow.Add(new Label
        {
            Text = "Preserve subfolder structure",
            VerticalOptions = LayoutOptions.Center
        });
        folderStack.Add(subfolderRow);
        outputStack.Add(folderStack);

        outputCard.Content = outputStack;
        root.Add(outputCard, 0, 2);

        // Progress
        var progressCard = new Frame { Style = (Style)GetResource("Card") };
        progressCard.SetBinding(VisualElement.IsVisibleProperty, "IsProcessing");
        var progressStack = new VerticalStackLayout { Spacing = 8 };
        var progressRow = new HorizontalStackLayout { Spacing = 8 };
        var busyIndicator = new ActivityIndicator
        {
            WidthRequest = 16,
            HeightRequest = 16,
            Color = (Color)GetResource("AccentColor"),
            VerticalOptions = LayoutOptions.Center
        };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsProgressIndeterminate");
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsProgressIndeterminate");
        progressRow.Add(busyIndicator);
        var progressLabel = new Label
        {
            Style = (Style)GetResource("DimLabel"),
            VerticalOptions = LayoutOptions.Center
        };
        progressLabel.SetBinding(Label.TextProperty, "ProgressText");
        progressRow.Add(progressLabel);
        progressStack.Add(progressRow);
        var progressBar = new ProgressBar();
        progressBar.SetBinding(ProgressBar.ProgressProperty, "Progress");
        progressBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsProgressIndeterminate", converter: (IValueConverter)GetResource("InverseBool")));
        progressStack.Add(progressBar);
        progressCard.Content = progressStack;
        root.Add(progressCard, 0, 3);

        // Footer
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12
        };
        var summaryLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            Style = (Style)GetResource("DimLabel")
        };
        summaryLabel.SetBinding(Label.TextProperty, "LastResultSummary");
        footer.Add(summaryLabel, 0, 0);
        var runButton = new Button
        {
            Text = "Run Pipeline",
            Style = (Style)GetResource("ActionButton")
        };
        runButton.SetBinding(Button.CommandProperty, "ExecutePipelineCommand");
        runButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsProcessing", converter: inverseBool));
        footer.Add(runButton, 1, 0);
        root.Add(footer, 0, 4);

        Content = new ScrollView { Content = root };
    }

    /// <summary>
    /// Each step card receives this view as a back-reference.
    /// </summary>
    private object CreateStepItem() => new StepCardTemplate { pipelineView = this }.LoadDataTemplate();

    /// <summary>
    /// Checks local resources, then application resources, and throws if neither has the key; the
    /// converters are registered first so that "InverseBool" resolves here.
    /// </summary>
    private object GetResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        throw new KeyNotFoundException($"Resource '{key}' was not found.");
    }
}
