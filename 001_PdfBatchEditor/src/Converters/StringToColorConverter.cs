using System.Globalization;

namespace PdfBatchEditor.Converters;

/// <summary>Turns a hex colour string such as "#4da8da" into a Color.</summary>
public class StringToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string hex && hex.Length > 0 ? Color.FromArgb(hex) : Colors.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
