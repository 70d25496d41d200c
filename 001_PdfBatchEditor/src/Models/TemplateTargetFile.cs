namespace PdfBatchEditor.Models
{
    /// <summary>
    /// A target PDF that gets mapped to the form template — one row in the Apply Template
    /// step's "Target Files" list.
    /// </summary>
    public partial class TemplateTargetFile : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public PdfFileItem File { get; set; } = null!;
        public int FieldCount { get; set; }
        public int SharedFieldCount { get; set; }

        /// <summary>
        /// Starts selected, so every target file is included in the fill until the user unticks it.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isSelected = true;
    }
}
