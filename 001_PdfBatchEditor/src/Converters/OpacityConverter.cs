using System.Globalization;

namespace PdfBatchEditor.Converters;

/// <summary>Full opacity when true, dimmed when false (an option that is not available).</summary>
public class OpacityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? 1.0 : 0.4;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
