/*
 * Progress snapshot for a merge run: current file index, total file count and status text.
 */
namespace PdfBatchEditor.Models
{
    public class MergeProgress
    {
        public int CurrentFileIndex { get; set; }
        public int TotalFiles { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
    }
}
