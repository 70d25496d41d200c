namespace PdfBatchEditor.Controls;

/// <summary>
/// A Picker whose items can be listed in XAML; on Mac Catalyst it is drawn as a native menu button
/// (Platforms/MacCatalyst/MenuPickerHandler).
/// </summary>
[ContentProperty(nameof(Items))]
public class MenuPicker : Picker
{
}
