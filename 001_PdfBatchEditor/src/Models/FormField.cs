using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// Represents a form field read from a PDF for batch editing. The displayed
/// name can be toggled between the short field name, a smart label (display
/// name, falling back to the short name), or both.
/// </summary>
public partial class FormField : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    private string? _shortName;
    private string? _pageHint;

    /// <summary>
    /// Used by the IsChecked setter as the value written when a box is ticked.
    /// </summary>
    public string CheckedValue
    {
        get
        {
            // The first option other than "Off" is the "on" state.
            foreach (string opt in Options)
            {
                if (!opt.Equals("Off", StringComparison.OrdinalIgnoreCase))
                    return opt;
            }
            // Fallback when no options exist or every option is "Off".
            return "Yes";
        }
    }

    /// <summary>True when this field has multiple widget appearances on the same page.</summary>
    public bool HasDuplicateWidgets { get; set; }

    public string FieldType { get; set; } = string.Empty;
    public string CurrentValue { get; set; } = string.Empty;
    public List<string> Options { get; set; } = [];
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// False when DisplayName is empty, so SmartLabel mode falls back to the short name instead of
    /// an empty label.
    /// </summary>
    public bool HasSmartLabel => !string.IsNullOrEmpty(DisplayName) && DisplayName != Name;

    /// <summary>
    /// Cached on first read; a later change to Name does not refresh ShortName or PageHint.
    /// </summary>
    public string ShortName => _shortName ??= ParseFieldName(Name).shortName;

    /// <summary>
    /// Page segment embedded in the field name (e.g. ".Page014[0]" → "p.014");
    /// empty if absent.
    /// </summary>
    public string PageHint => _pageHint ??= ParseFieldName(Name).page;
    public bool HasPageHint => !string.IsNullOrEmpty(PageHint);

    /// <summary>The name currently shown in the grid, driven by <see cref="NameDisplay"/>.</summary>
    public string ShownName
    {
        get
        {
            return NameDisplay switch
            {
                FieldNameDisplay.SmartLabel => HasSmartLabel ? DisplayName : ShortName,
                FieldNameDisplay.Combined => HasSmartLabel ? $"{DisplayName} ({ShortName})" : ShortName,
                _ => ShortName,
            };
        }
    }

    /// <summary>
    /// Split a PDF field name into (readable short name, page segment).
    /// </summary>
    private static (string shortName, string page) ParseFieldName(string? name)
    {
        // A null name passes through as null; the null-forgiving operator only silences the
        // compiler.
        if (string.IsNullOrEmpty(name))
            return (name!, string.Empty);

        // Only the first ".PageN[" segment is used, with its digits kept as written, so leading
        // zeros survive.
        Match pageMatch = Regex.Match(name, @"\.Page(\d+)\[");
        string page = pageMatch.Success ? "p." + pageMatch.Groups[1].Value : string.Empty;
        int lastDot = name.LastIndexOf('.');
        // Example: "form1[0].Page014[0].Amount[2]" gives "Amount[2]", then "Amount" once index
        // brackets are stripped.
        string shortName = lastDot >= 0 ? name[(lastDot + 1)..] : name;
        shortName = Regex.Replace(shortName, @"\[\d+\]", "");
        // A name ending in a dot, or made only of indices, falls back to the full name so nothing
        // shows blank.
        return (string.IsNullOrEmpty(shortName) ? name : shortName, page);
    }

    /// <summary>True when this field should be rendered as a bool toggle.</summary>
    public bool IsCheckBox =>
        FieldType.Equals("CheckBox", StringComparison.OrdinalIgnoreCase)
        || FieldType.Equals("Check", StringComparison.OrdinalIgnoreCase)
        || FieldType.Equals("Boolean", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when this field has a list of choices displayed as a combobox.</summary>
    public bool IsDropDown =>
        !IsCheckBox
        && Options.Count > 0
        && (FieldType.IndexOf("Combo", StringComparison.OrdinalIgnoreCase) >= 0
            || FieldType.IndexOf("List", StringComparison.OrdinalIgnoreCase) >= 0
            || FieldType.IndexOf("Choice", StringComparison.OrdinalIgnoreCase) >= 0
            || FieldType.IndexOf("Dropdown", StringComparison.OrdinalIgnoreCase) >= 0);

    public bool IsSignature => FieldType.Equals("Signature", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Everything not recognised as a checkbox, dropdown or signature becomes a text box, including
    /// choice types with no options.
    /// </summary>
    public bool IsTextInput => !IsCheckBox && !IsDropDown && !IsSignature;

    [ObservableProperty]
    private FieldNameDisplay _nameDisplay = FieldNameDisplay.SmartLabel;

    [ObservableProperty]
    private string _value = string.Empty;

    public bool IsChecked
    {
        // Empty, "Off", "No", "False" and "0" read as unchecked; any other value, however spelled,
        // reads as checked.
        get =>
            !string.IsNullOrEmpty(Value)
            && !Value.Equals("Off", StringComparison.OrdinalIgnoreCase)
            && !Value.Equals("No", StringComparison.OrdinalIgnoreCase)
            && !Value.Equals("False", StringComparison.OrdinalIgnoreCase)
            && Value != "0";
        set
        {
            // Writes the field's own "on" export value rather than a fixed "Yes", which the PDF
            // may not accept.
            Value = value ? CheckedValue : "Off";
            // The generated Value setter already notifies IsChecked through OnValueChanged; this
            // covers the case where Value does not change.
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    [ObservableProperty]
    private string _mappedColumn = string.Empty;

    public string SourceFileNames { get; set; } = string.Empty;

    partial void OnNameDisplayChanged(FieldNameDisplay value)
    {
        // ShownName is computed, so grid cells only refresh through this notification.
        OnPropertyChanged(nameof(ShownName));
    }

    partial void OnValueChanged(string value)
    {
        OnPropertyChanged(nameof(IsChecked));
    }
}
