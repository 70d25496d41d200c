/*
 * Outcome of one merge: success flag, error text, output path, total pages, output size and
 * elapsed time.
 */
namespace PdfBatchEditor.Models
{
    public class MergeResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string OutputPath { get; set; } = string.Empty;
        public int TotalPages { get; set; }
        public long OutputSize { get; set; }
        public TimeSpan Elapsed { get; set; }
    }
}
