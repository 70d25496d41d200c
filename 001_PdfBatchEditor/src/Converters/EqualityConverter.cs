using System.Globalization;

namespace PdfBatchEditor.Converters;

/// <summary>
/// True when the value's text equals the parameter; converting true back parses the parameter as the
/// target enum, so a RadioButton can select an enum value two-way.
/// </summary>
public class EqualityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value?.ToString() ?? "") == (parameter?.ToString() ?? "");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true && parameter is string name ? Enum.Parse(Nullable.GetUnderlyingType(targetType) ?? targetType, name) : Binding.DoNothing;
}
