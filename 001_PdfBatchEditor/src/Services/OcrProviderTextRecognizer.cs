using Seltevan.PdfEditor;
using Seltevan.PdfOcr;

namespace PdfBatchEditor.Services;

/// <summary>
/// Adapts a core <see cref="IOcrProvider"/> into the
/// <see cref="IOcrTextRecognizer"/>/
/// <see cref="ICancellableOcrTextRecognizer"/> the editor core expects from a host application.
/// </summary>
internal sealed class OcrProviderTextRecognizer : ICancellableOcrTextRecognizer
{
    private readonly IOcrProvider _provider;

    public OcrProviderTextRecognizer(IOcrProvider provider)
    {
        _provider = provider;
    }

    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// This overload uses the CancellationToken property, which the caller must set before calling.
    /// The default token never cancels.
    /// </summary>
    public IReadOnlyList<OcrTextWord> Recognize(byte[] png, int widthPx, int heightPx, string languageTag)
        => Recognize(png, widthPx, heightPx, languageTag, CancellationToken);

    public IReadOnlyList<OcrTextWord> Recognize(
        byte[] png, int widthPx, int heightPx, string languageTag, CancellationToken cancellationToken)
    {
        var options = new OcrOptions
        {
            Languages = string.IsNullOrEmpty(languageTag)
                ? [] // empty = provider default
                : [languageTag],
            MinConfidenceToInclude = 0d,
        };

        // The PNG bytes are handed to the provider as a stream.
        using var stream = new MemoryStream(png, writable: false);
        // Blocks on the async provider because the interface is synchronous. Cancellation goes
        // through the token that is passed in.
        OcrPageOutput page = _provider.RecognizeAsync(stream, options, cancellationToken).GetAwaiter().GetResult();

        return ToTextWords(page.Words);
    }

    private static List<OcrTextWord> ToTextWords(IReadOnlyList<OcrWord> words)
    {
        // Top-to-bottom by each word's vertical center, then left-to-right, which keeps LineIndex
        // monotonically increasing; each line is put back into left-to-right order at the end.
        var ordered = words
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.Y + w.Height / 2.0)
            .ThenBy(w => w.X)
            .ToList();

        var result = new List<OcrTextWord>(ordered.Count);
        int lineIndex = -1;

        // The current line's vertical span grows to cover every word accepted onto it,
        // so words whose centers differ slightly still land on the same line.
        int lineSpanTop = 0, lineSpanBottom = 0;

        foreach (OcrWord word in ordered)
        {
            double centerY = word.Y + word.Height / 2.0;

            // Words are sorted by center, so a center outside the current span always starts a new
            // line. For example, a span of 100–120 takes a word centered at 118 and grows to
            // 100–130 if that word reaches down to 130.
            bool sameLine = lineIndex >= 0 && centerY >= lineSpanTop && centerY <= lineSpanBottom;
            if (!sameLine)
            {
                lineIndex++;
                // A new line starts with just this word's own box.
                lineSpanTop = word.Y;
                lineSpanBottom = word.Y + word.Height;
            }
            else
            {
                lineSpanTop = Math.Min(lineSpanTop, word.Y);
                lineSpanBottom = Math.Max(lineSpanBottom, word.Y + word.Height);
            }

            result.Add(new OcrTextWord
            {
                Text = word.Text,
                Confidence = word.Confidence,
                X = word.X,
                Y = word.Y,
                Width = word.Width,
                Height = word.Height,
                LineIndex = lineIndex,
            });
        }

        // A word a little higher than the words to its left sorts before them; the stable sort
        // restores left-to-right order within each line.
        return result.OrderBy(w => w.LineIndex).ThenBy(w => w.X).ToList();
    }
}
