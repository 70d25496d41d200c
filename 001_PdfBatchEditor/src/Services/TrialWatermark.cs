using Seltevan.PdfEditor;

namespace PdfBatchEditor.Services;

/// <summary>
/// Style of the watermark the services stamp on trial output.
/// </summary>
public static class TrialWatermark
{
    public static PdfWatermarkOptions Options() => new()
    {
        Position = WatermarkPosition.Center,
        FontSize = 20,
        Opacity = 0.4,
        TextColor = new PdfColor(0.6, 0.6, 0.6)
    };
}
