/*
 * Progress snapshot for an imposition run: current file, total files and status text.
 */
namespace PdfBatchEditor.Models
{
    public class ImpositionProgress
    {
        public int CurrentFileIndex { get; set; }
        public int TotalFiles { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
    }
}
