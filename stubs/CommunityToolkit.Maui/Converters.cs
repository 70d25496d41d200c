// Replaces CommunityToolkit.Maui's InvertedBoolConverter, IsStringNotNullOrEmptyConverter and
// MathExpressionConverter, which no registry here serves.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

public class InvertedBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

public class IsStringNotNullOrEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Evaluates the parameter (numbers, x, + - * /, parentheses) with x the bound value.</summary>
public class MathExpressionConverter : IValueConverter
{
    /// <summary>
    /// Only numbers, x, the four operators and parentheses are understood here, so a parameter
    /// using the toolkit's functions, constants or powers throws FormatException in this stub.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var x = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        var text = (parameter as string ?? "x").Replace(" ", "");
        var pos = 0;
        var result = Sum(text, ref pos, x);
        if (pos != text.Length)
            throw new FormatException($"Unexpected '{text[pos]}' in '{text}'");
        return result;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    static double Sum(string s, ref int i, double x)
    {
        var v = Product(s, ref i, x);
        while (i < s.Length && s[i] is '+' or '-')
            v = s[i++] == '+' ? v + Product(s, ref i, x) : v - Product(s, ref i, x);
        return v;
    }

    static double Product(string s, ref int i, double x)
    {
        var v = Factor(s, ref i, x);
        while (i < s.Length && s[i] is '*' or '/')
            v = s[i++] == '*' ? v * Factor(s, ref i, x) : v / Factor(s, ref i, x);
        return v;
    }

    static double Factor(string s, ref int i, double x)
    {
        if (i >= s.Length)
            throw new FormatException($"Incomplete expression '{s}'");
        if (s[i] == '-') { i++; return -Factor(s, ref i, x); }
        if (s[i] == 'x') { i++; return x; }
        if (s[i] == '(')
        {
            i++;
            var v = Sum(s, ref i, x);
            if (i >= s.Length || s[i++] != ')')
                throw new FormatException($"Missing ')' in '{s}'");
            return v;
        }
        var start = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        if (start == i)
            throw new FormatException($"Unexpected '{s[i]}' in '{s}'");
        return double.Parse(s[start..i], CultureInfo.InvariantCulture);
    }
}
