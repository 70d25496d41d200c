namespace PdfBatchEditor.Models
{
    /// <summary>
    /// Per-file-error envelope returned by the form-fill use case. Mirrors the merge / PDF-to-Image result
    /// pattern: a count, an error list, an elapsed time, and the batch audit.
    /// </summary>
    public class FormFillResult
    {
        public int FilesProcessed { get; set; }
        public int FilesFailed { get; set; }
        public int FieldsFilled { get; set; }
        public TimeSpan Elapsed { get; set; }
        /// <summary>
        /// Getter-only, so callers add to this list rather than replace it; each entry pairs a
        /// failed file's path with its error.
        /// </summary>
        public List<(string FilePath, string Error)> FileErrors { get; } = new();

        /// <summary>
        /// Record of what was written into each file, for the "View filled data" audit step.
        /// </summary>
        public BatchDataAudit? BatchAudit { get; set; }
    }
}
