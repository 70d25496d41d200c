/*
 * Layout options for imposition; defaults give a two-row, one-column grid, 18 pt margin, 12 pt
 * gutter and cut lines drawn.
 */
namespace PdfBatchEditor.Models
{
    public class ImpositionSettings
    {
        public ImpositionSheet Sheet { get; set; }
        public bool Landscape { get; set; }
        public int Rows { get; set; } = 2;
        public int Columns { get; set; } = 1;
        public double MarginPoints { get; set; } = 18;
        public double GutterPoints { get; set; } = 12;
        public bool DrawCutLines { get; set; } = true;
    }
}
