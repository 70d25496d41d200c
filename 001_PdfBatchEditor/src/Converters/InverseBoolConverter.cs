namespace PdfBatchEditor.Converters;

/// <summary>Negates a bool both ways: the toolkit's InvertedBoolConverter under the name the app's views use.</summary>
public class InverseBoolConverter : CommunityToolkit.Maui.Converters.InvertedBoolConverter;
