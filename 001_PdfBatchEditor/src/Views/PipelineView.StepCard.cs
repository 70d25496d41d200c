/*
 * Builds the visual card for one pipeline step in code: a framed five-column grid holding reorder
 * arrows, an enable checkbox, a color bar, name and summary text, and a detection badge. Most
 * controls bind to properties of the step item that becomes the card's binding context. The move
 * buttons instead bind to commands on the binding context of the owning view's step list, and pass
 * the step itself as the parameter. Styles, colors and the opacity converter come from
 * FindResource, so pipelineView should be assigned before LoadDataTemplate runs.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PdfBatchEditor.Converters;

namespace PdfBatchEditor.Views;

public partial class PipelineView : ContentView
{
	private sealed partial class StepCardTemplate
	{
		/// <summary>
		/// Typed as object and cast where it is used, so a value that is not a PipelineView leaves
		/// the step list null and skips the view's own resources.
		/// </summary>
		internal object pipelineView = null!;

		internal object LoadDataTemplate()
		{
			// This is null when pipelineView is not a PipelineView, and the move-button bindings
			// below then get no explicit source.
			var stepsList = (pipelineView as PipelineView)?.StepsList;

			var frame = new Frame
			{
				Style = (Style)FindResource("PanelFrame"),
				Padding = new Thickness(12),
				Margin = new Thickness(0, 0, 0, 6)
			};

			// The columns hold, in order, the reorder arrows, the checkbox, the color bar, the
			// text (the star column takes the remaining width) and the badge.
			var grid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				},
				ColumnSpacing = 12
			};

			var reorderButtons = new VerticalStackLayout
			{
				Spacing = 2,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(reorderButtons, 0);
			// Hiding the stack hides both arrows together when the step cannot be reordered.
			reorderButtons.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanReorder"));

			var moveUpButton = new Button
			{
				Text = "▲",
				Style = (Style)FindResource("SecondaryButton"),
				Padding = new Thickness(6, 2),
				FontSize = 10
			};
			// The path goes through the list's BindingContext to reach the command owner rather
			// than the step item, and the "." parameter sends the step being moved.
			moveUpButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.MoveStepUpCommand", source: stepsList));
			moveUpButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
			reorderButtons.Children.Add(moveUpButton);

			var moveDownButton = new Button
			{
				Text = "▼",
				Style = (Style)FindResource("SecondaryButton"),
				Padding = new Thickness(6, 2),
				FontSize = 10
			};
			moveDownButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.MoveStepDownCommand", source: stepsList));
			moveDownButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
			reorderButtons.Children.Add(moveDownButton);
			grid.Children.Add(reorderButtons);

			var enabledCheckBox = new CheckBox();
			Grid.SetColumn(enabledCheckBox, 1);
			enabledCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsEnabled"));
			// Only detected steps can be toggled, while undetected steps keep their IsEnabled
			// value unchanged.
			enabledCheckBox.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsDetected"));
			enabledCheckBox.Color = (Color)FindResource("AccentColor");
			enabledCheckBox.VerticalOptions = LayoutOptions.Center;
			grid.Children.Add(enabledCheckBox);

			var colorBar = new BoxView
			{
				WidthRequest = 4,
				HeightRequest = 36,
				CornerRadius = new CornerRadius(2),
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(colorBar, 2);
			// StepColor is bound as a string and turned into a color by the converter.
			colorBar.SetBinding(BoxView.ColorProperty, new Binding("StepColor", converter: new StringToColorConverter()));
			grid.Children.Add(colorBar);

			var textStack = new VerticalStackLayout
			{
				Spacing = 2,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(textStack, 3);
			// Opacity follows IsDetected through OpacityConverter, so the text of undetected steps
			// can be dimmed.
			textStack.SetBinding(VisualElement.OpacityProperty, new Binding("IsDetected", converter: (IValueConverter)FindResource("OpacityConverter")));

			var nameLabel = new Label();
			nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
			nameLabel.FontSize = 14;
			nameLabel.TextColor = (Color)FindResource("TextColor");
			textStack.Children.Add(nameLabel);

			var summaryLabel = new Label();
			summaryLabel.SetBinding(Label.TextProperty, new Binding("ConfigSummary"));
			summaryLabel.FontSize = 11;
			summaryLabel.TextColor = (Color)FindResource("TextDimColor");
			// Visibility follows ConfigSummary through IsNotNullOrEmptyConverter, so the second
			// line can drop out when there is no summary.
			summaryLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ConfigSummary", converter: new IsNotNullOrEmptyConverter()));
			textStack.Children.Add(summaryLabel);
			grid.Children.Add(textStack);

			var detectedBadge = new Frame
			{
				BackgroundColor = new Color(0.101960786f, 0.22745098f, 0.16470589f, 1f),
				BorderColor = new Color(0.1764706f, 0.3529412f, 0.23921569f, 1f),
				CornerRadius = 4,
				Padding = new Thickness(8, 2),
				HasShadow = false,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(detectedBadge, 4);
			// The badge appears only for detected steps and keeps the same column otherwise.
			detectedBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDetected"));

			var detectedLabel = new Label
			{
				Text = "Detected",
				FontSize = 10,
				TextColor = (Color)FindResource("SuccessColor")
			};
			detectedBadge.Content = detectedLabel;
			grid.Children.Add(detectedBadge);

			frame.Content = grid;
			return frame;
		}

		/// <summary>
		/// Looks in the pipeline view's resources first, then the application's, and returns null when
		/// neither has the key. A missing key casts to null at the call sites, but a resource of
		/// another type throws InvalidCastException there.
		/// </summary>
		private object FindResource(string key)
		{
			object value;
			if (pipelineView is VisualElement view && view.Resources.TryGetValue(key, out value))
				return value;
			if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			return null;
		}
	}
}
