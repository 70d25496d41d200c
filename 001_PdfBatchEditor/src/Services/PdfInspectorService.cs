using Seltevan.PdfEditor;

namespace PdfBatchEditor.Services;

/// <summary>
/// Wraps Seltevan.PdfEditor.PdfInspector.DumpStructure and returns the
/// structural diagnostic dump of a PDF as text.
/// </summary>
public class PdfInspectorService
{
    /// <summary>
    /// The token only stops the work before it starts. A DumpStructure call already running cannot
    /// be cancelled.
    /// </summary>
    public async Task<string> DumpStructureAsync(string pdfPath, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            var dump = Seltevan.PdfEditor.PdfInspector.DumpStructure(pdfPath);
            // A null dump becomes placeholder text, so callers always get a string.
            return dump?.ToString() ?? "(empty diagnostic)";
        }, ct);
    }
}
