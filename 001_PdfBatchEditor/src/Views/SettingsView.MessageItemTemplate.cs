using Microsoft.Maui.Controls.Internals;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

/// <summary>
/// Code-behind for SettingsView.
///
/// The class is `partial` because the XAML part of SettingsView (where
/// x:Name elements become declared fields) lives in SettingsView.xaml.
///
/// The view receives its ViewModel through the constructor and uses it
/// as the binding context.
/// </summary>
public partial class SettingsView : ContentView
{
    public SettingsView(SettingsViewModel viewModel)
    {
        // The XAML is built first, so its bindings resolve once against the view model.
        InitializeComponent();
        BindingContext = viewModel;
    }

    /// <summary>
    /// DataTemplate for one log row (an AppMessage). The SeverityLabel
    /// gets its default colour from a Setter and two triggers driven by
    /// the Severity binding for warnings and errors.
    /// </summary>
    private static object LoadDataTemplate()
    {
        // The factory runs once per row, so each row gets its own controls and its own name scope.
        // Colours are read from Application.Current resources when a row is built, so later
        // changes to those resources do not reach rows that already exist. A missing key throws
        // here.
        return new DataTemplate(() =>
        {
            // Timestamp: dim text.
            var timestampLabel = new Label
            {
                FontSize = 12,
                TextColor = (Color)Application.Current!.Resources["TextDimColor"],
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 60,
            };
            // The time of day is shown without the date, so 14:05:09 on any day looks the same.
            timestampLabel.SetBinding(Label.TextProperty,
                new Binding("Timestamp", stringFormat: "{0:HH:mm:ss}"));

            // Severity tag, wrapped in brackets to read like a code.
            var severityLabel = new Label
            {
                StyleId = "SeverityLabel",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                WidthRequest = 60,
                VerticalOptions = LayoutOptions.Center,
            };
            // Only Warning and Error have triggers. Every other severity keeps the success colour
            // set below.
            severityLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("Severity"),
                Value = MessageSeverity.Warning,
                Setters =
                {
                    new Setter
                    {
                        Property = Label.TextColorProperty,
                        Value = Application.Current!.Resources["WarningColor"],
                    },
                },
            });
            severityLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("Severity"),
                Value = MessageSeverity.Error,
                Setters =
                {
                    new Setter
                    {
                        Property = Label.TextColorProperty,
                        Value = Application.Current!.Resources["ErrorColor"],
                    },
                },
            });

            // Default colour: "success", gets overridden by triggers.
            severityLabel.TextColor = (Color)Application.Current!.Resources["SuccessColor"];
            // An enum value shows by name, so Warning reads "[Warning]".
            severityLabel.SetBinding(Label.TextProperty,
                new Binding("Severity", stringFormat: "[{0}]"));

            // Message body — allows wrapping for long lines.
            var messageLabel = new Label
            {
                FontSize = 12,
                TextColor = (Color)Application.Current!.Resources["TextColor"],
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.WordWrap,
            };
            messageLabel.SetBinding(Label.TextProperty, new Binding("Message"));

            var rowStack = new HorizontalStackLayout
            {
                Spacing = 12,
            };
            rowStack.Children.Add(timestampLabel);
            rowStack.Children.Add(severityLabel);
            rowStack.Children.Add(messageLabel);

            // Surrounding frame in the panel colours.
            var border = new Border
            {
                BackgroundColor = (Color)Application.Current!.Resources["PanelColor"],
                Stroke = (Color)Application.Current!.Resources["BorderColor"],
                StrokeThickness = 0,
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 0, 0, 1),
                Content = rowStack,
            };

            // Each row's border gets its own scope, so every row can register "SeverityLabel"
            // without clashing, and FindByName on that border reaches only that row's label.
            var nameScope = new NameScope();
            NameScope.SetNameScope(border, nameScope);
            ((INameScope)nameScope).RegisterName("SeverityLabel", severityLabel);

            return border;
        });
    }
}
