/*
 * Chooses between two colours in a pipe-separated parameter by the bound bool; only Convert is
 * supported.
 */
using System.Globalization;

namespace PdfBatchEditor.Converters;

/// <summary>Picks one of two colours given as the parameter "#trueColor|#falseColor".</summary>
public class BoolToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var colors = (parameter as string ?? "").Split('|');
        // Anything but a boxed true, null included, picks the last part, and a parameter without
        // '|' gives one colour for both.
        return Color.FromArgb(value is true ? colors[0] : colors[^1]);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
