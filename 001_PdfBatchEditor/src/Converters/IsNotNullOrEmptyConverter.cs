namespace PdfBatchEditor.Converters;

/// <summary>True when the value is a non-empty string: the toolkit's IsStringNotNullOrEmptyConverter under the name the app's views use.</summary>
public class IsNotNullOrEmptyConverter : CommunityToolkit.Maui.Converters.IsStringNotNullOrEmptyConverter;
