using System.Text.RegularExpressions;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

// Spots pairs that would edit their own output. The editor writes what it replaced
// with, and later pairs go on to search those pages, so a pair whose find text lands
// in an earlier pair's replacement replaces it a second time. That surprises people.
internal static class PairListCheck
{
    // One warning per pair that gets hit, naming the pair that wrote the text.
    internal static List<string> Conflicts(IReadOnlyList<FindReplacePair> pairs)
    {
        var warnings = new List<string>();
        for (int i = 0; i < pairs.Count; i++)
        {
            // Every pair is tested against the replacement of each pair before it in the list, as
            // later pairs run after it has searched, so the work grows with the square of the count.
            var hit = pairs[i];
            if (string.IsNullOrEmpty(hit.FindText))
                continue;

            var writers = new List<int>();
            for (int j = 0; j < i; j++)
            {
                // A pair with no find text never writes anything, so its replacement is ignored. A
                // pair is never checked against itself.
                if (string.IsNullOrEmpty(pairs[j].FindText))
                    continue;
                // The written text is normalized so escaped line breaks and whitespace runs do not
                // hide a match. Numbers are 1-based, as shown to the user.
                if (FindsIn(hit, Normalize(pairs[j].ReplaceText)))
                    writers.Add(j + 1);
            }

            if (writers.Count > 0)
            {
                // Name both ends: who writes the text, and which pair then replaces inside it.
                string w = Range(writers);
                warnings.Add(
                    $"Conflicting entries: pair #{i + 1} searches for \"{Shorten(hit.FindText)}\", " +
                    $"which is part of the text pair {w} writes. Where both apply to the same page, pair #{i + 1} " +
                    $"replaces inside that new text and the replacement can appear twice. " +
                    $"Remove pair #{i + 1} or change its find text if that is not intended.");
            }
        }
        return warnings;
    }

    // Each hit paired with the pairs that would find its text in their replacement.
    internal static List<(int hit, List<int> writers)> ConflictingPairs(IReadOnlyList<FindReplacePair> pairs)
    {
        // Same test as Conflicts, so the summary and the log agree; change both together.
        var result = new List<(int, List<int>)>();
        for (int i = 0; i < pairs.Count; i++)
        {
            if (string.IsNullOrEmpty(pairs[i].FindText))
                continue;

            var writers = new List<int>();
            for (int j = 0; j < i; j++)
            {
                if (string.IsNullOrEmpty(pairs[j].FindText))
                    continue;
                if (FindsIn(pairs[i], Normalize(pairs[j].ReplaceText)))
                    writers.Add(j + 1);
            }

            if (writers.Count > 0)
                result.Add((i + 1, writers));
        }
        return result;
    }

    // One line for the panel summary when any pair conflicts; empty when none do.
    internal static string SummaryNote(IReadOnlyList<FindReplacePair> pairs)
    {
        var conflicts = ConflictingPairs(pairs);
        if (conflicts.Count == 0)
            return string.Empty;

        var parts = new List<string>();
        // Only the first three are spelled out: five conflicts give three parts, then "; 2 more".
        foreach (var (hit, writers) in conflicts.Take(3))
            parts.Add($"#{hit} finds text that {Range(writers)} write{(writers.Count == 1 ? "s" : "")}");
        string list = string.Join("; ", parts);
        if (conflicts.Count > 3)
            list += $"; {conflicts.Count - 3} more";
        return $"⚠ Conflicting pairs: {list} — text may be replaced twice (View Log) • ";
    }

    // The lines of {line break} pairs that cannot make room. On Preserve Width and Fit to
    // Page there is nothing to make room with, so the lines are squeezed onto the original
    // line; on Adaptive the text below slides down and the lines fit.
    internal static List<int> LineBreaksWithoutRoom(IReadOnlyList<FindReplacePair> pairs)
    {
        var found = new List<int>();
        for (int i = 0; i < pairs.Count; i++)
        {
            var pair = pairs[i];
            if (string.IsNullOrEmpty(pair.FindText))
                continue;
            if (CannotMakeRoom(pair.TextFitting) && HasLineBreak(pair.ReplaceText))
                found.Add(i + 1);
        }
        return found;
    }

    // The summary line for it, same shape as the conflict note; empty when there is nothing to say.
    internal static string LineBreakNote(IReadOnlyList<FindReplacePair> pairs)
    {
        var found = LineBreaksWithoutRoom(pairs);
        if (found.Count == 0)
            return string.Empty;
        return $"⚠ Line breaks with {ModeNames(pairs, found)}: {Range(found)} — may be squeezed onto one line, use Adaptive (View Log) • ";
    }

    private static bool CannotMakeRoom(TextFitting fitting)
        => fitting == TextFitting.PreserveWidth || fitting == TextFitting.FitToPage;

    // "Preserve Width", "Fit to Page" or, when the found pairs use both modes, both.
    private static string ModeNames(IReadOnlyList<FindReplacePair> pairs, List<int> found)
    {
        // found holds 1-based numbers, hence n - 1.
        bool preserve = found.Any(n => pairs[n - 1].TextFitting == TextFitting.PreserveWidth);
        bool fit      = found.Any(n => pairs[n - 1].TextFitting == TextFitting.FitToPage);
        // found only holds Preserve Width or Fit to Page pairs, so (false, false) cannot come from
        // a non-empty list.
        return (preserve, fit) switch
        {
            (true, false) => "Preserve Width",
            (false, _)    => "Fit to Page",
            _             => "Preserve Width or Fit to Page"
        };
    }

    /// <summary>
    /// Both real CR or LF characters and the typed two-character escapes count.
    /// </summary>
    private static bool HasLineBreak(string text) => !string.IsNullOrEmpty(text)
        && (text.Contains('\n') || text.Contains('\r') || text.Contains("\\n") || text.Contains("\\r"));

    /// <summary>
    /// Expects ascending numbers. [2, 3, 4, 6] gives "#2-#4, #6", while two neighbours stay apart:
    /// [2, 3] gives "#2, #3". Six parts show four and "and 2 more".
    /// </summary>
    private static string Range(List<int> numbers)
    {
        // Runs of three or more collapse to "#2-#4"; past four parts the rest is counted.
        var parts = new List<string>();
        for (int i = 0; i < numbers.Count;)
        {
            int j = i;
            while (j + 1 < numbers.Count && numbers[j + 1] == numbers[j] + 1)
                j++;
            // j - i >= 2 means a run of three or more.
            if (j - i >= 2)
                parts.Add($"#{numbers[i]}-#{numbers[j]}");
            else
                for (int k = i; k <= j; k++)
                    parts.Add($"#{numbers[k]}");
            i = j + 1;
        }
        if (parts.Count > 4)
            return string.Join(", ", parts.Take(4)) + $" and {parts.Count - 4} more";
        return string.Join(", ", parts);
    }

    // Logs each conflict and the line-break note as warnings; returns the conflict count.
    internal static int Warn(IReadOnlyList<FindReplacePair> pairs, IMessageService messages)
    {
        var warnings = Conflicts(pairs);
        foreach (string warning in warnings)
            messages.AddWarning(warning);

        // Line breaks with no room left: say what to change, not just what was done.
        var lineBreaks = LineBreaksWithoutRoom(pairs);
        if (lineBreaks.Count > 0)
        {
            bool one = lineBreaks.Count == 1;
            string modes = ModeNames(pairs, lineBreaks);
            messages.AddWarning(
                $"Line breaks with {modes}: pair{(one ? "" : "s")} {Range(lineBreaks)} {(one ? "has" : "have")} line breaks in the replacement " +
                $"but use{(one ? "s" : "")} {modes} fitting. Only Adaptive moves " +
                "the text below to make room, so where there is no free space under the " +
                "match all the lines are squeezed onto the original line. Set Text Fitting " +
                $"to Adaptive to make room for them.");
        }

        // Only conflicts are counted, not the line-break warning.
        return warnings.Count;
    }

    // Turns escaped line breaks into spaces, collapses whitespace runs to one space
    // and trims the edges.
    internal static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Only typed escapes are replaced here; real line breaks fall to the whitespace collapse
        // below. Typed "a\nb   c" gives "a b c".
        text = text.Replace("\\r\\n", " ").Replace("\\n", " ").Replace("\\r", " ");
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    // A regex pair matches by its expression, a plain pair substring-matches
    // under its case setting.
    private static bool FindsIn(FindReplacePair pair, string written)
    {
        // Empty replacement text never conflicts.
        if (written.Length == 0)
            return false;

        // A regex pair runs its raw pattern, not a normalized one, against the normalized text. An
        // invalid pattern or a timeout counts as no conflict.
        if (pair.IsRegex)
        {
            try
            {
                // 1 second cap: a user-written pattern can backtrack badly
                // and must not freeze the warning pass.
                var options = pair.IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                return Regex.IsMatch(written, pair.FindText, options, TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException) { return false; }
            catch (RegexMatchTimeoutException) { return false; }
        }

        // Normalized like the written text, so a typed find of "a\nb" matches "a b".
        string find = Normalize(pair.FindText);
        return find.Length > 0 && written.Contains(find,
            pair.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// At most 60 characters are shown: 57 kept plus "...".
    /// </summary>
    private static string Shorten(string text) => text.Length <= 60 ? text : text[..57] + "...";
}
