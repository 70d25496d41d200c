/*
 * Totals from an image replacement run: file outcomes, replacements and elapsed time.
 */
namespace PdfBatchEditor.Models;

public class ImageReplaceResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int TotalReplacements { get; set; }
    public TimeSpan Elapsed { get; set; }
}
