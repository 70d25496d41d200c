namespace PdfBatchEditor.Utils;

/// <summary>Tells a reorder list that a row drag has ended.</summary>
public class DragCompletedEventArgs : EventArgs
{
}
#if MACCATALYST

public static class VisualElementExtensions
{
    /// <summary>The element's top-left corner in window coordinates (the sum of its and its ancestors' positions).</summary>
    public static Point? TranslationToWindow(this VisualElement element)
    {
        double x = 0, y = 0;
        for (Element? e = element; e is VisualElement v; e = e.Parent)
        {
            x += v.X + v.TranslationX;
            y += v.Y + v.TranslationY;
        }
        return new Point(x, y);
    }
}
#endif
