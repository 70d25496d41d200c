using System.Globalization;

namespace PdfBatchEditor.Localization;

/// <summary>
/// User-facing strings of the metadata view and the culture-aware formatting they go through.
/// </summary>
public static class LocalizedStrings
{
    public static string MetadataResultsFormat => "{0} entries · {1} results";
    public static string RemoveLabel => "Remove";

    public static string Format(string format, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, format, args);
}
