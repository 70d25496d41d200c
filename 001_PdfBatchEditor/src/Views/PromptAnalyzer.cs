using System.Text.RegularExpressions;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Views;

/// <summary>Where rename patterns match a sample text.</summary>
public class PromptAnalyzer
{
    /// <summary>Up to <paramref name="maxHits"/> matches of each enabled pattern's find text, by pattern.</summary>
    public PromptAnalysis Analyze(string input, IEnumerable<RenamePattern> patterns, int maxHits) =>
        new(patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.FindText)).ToDictionary(p => p,
            p => Regex.Matches(input, p.IsRegex ? p.FindText! : Regex.Escape(p.FindText!)).Take(maxHits).Select(m => m.Value).ToList()));
}

public sealed record PromptAnalysis(Dictionary<RenamePattern, List<string>> PatternHits);
