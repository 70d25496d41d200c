/*
 * Row model that pairs source columns with located and matched flags, and derives an unmatched
 * state and a joined source label.
 */
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Views;
public partial class FormFillView : ContentView
{
    private sealed class FillRow
    {
        public string Column { get; set; } = "";

        public IReadOnlyList<string> Columns { get; set; } = Array.Empty<string>();

        public bool IsLocated { get; set; }

        public bool Matched { get; set; }

        /// <summary>
        /// Rows that were never located are not counted as unmatched.
        /// </summary>
        public bool IsUnmatched => IsLocated && !Matched;

        /// <summary>
        /// Columns A and B give "A+B"; no columns give an empty string.
        /// </summary>
        public string Source => Columns.Count == 0
            ? ""
            : string.Join("+", Columns);
    }
}
