using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Build output file names from a pattern. "{row}" turns into the record's row number,
/// any other "{token}" into the value of the column with that header. Text outside
/// the braces is copied as is: Report_{Name}_Final gives Report_Smith_Final.
/// </summary>
internal static class OutputNaming
{
    // One piece of a name plan.
    // IsToken: false copies Literal, true takes column text or the row number.
    // ColIdx: >= 0 for a column token, -1 for the row number or an unknown column.
    internal readonly record struct NameSegment(bool IsToken, string Literal, int ColIdx, bool IsRow);

    // Pull {tokens} out of the pattern. Text outside the braces is taken as is; braces are
    // the only way to name something from the record. {row} is the row number, the rest
    // must match a column header (case-insensitive). Anything else goes in unknownTokens.
    internal static List<NameSegment> BuildNamePlan(string pattern, string[] headers, out List<string> unknownTokens)
    {
        var plan = new List<NameSegment>();
        unknownTokens = new List<string>();
        var literal = new System.Text.StringBuilder();

        int i = 0;
        while (i < pattern.Length)
        {
            char c = pattern[i];
            if (c == '{')
            {
                // The first closing brace ends the token, so "{a{b}" gives the token "a{b".
                int close = pattern.IndexOf('}', i + 1);
                if (close < 0)
                {
                    // For example, "Report_{Name" stays "Report_{Name" in the name.
                    literal.Append(pattern, i, pattern.Length - i); // unclosed brace, keep the rest
                    break;
                }
                // Trimmed, so "{ Name }" matches the header "Name".
                string token = pattern.Substring(i + 1, close - i - 1).Trim();
                // Pending literal text is flushed first so segments stay in pattern order.
                if (literal.Length > 0) { plan.Add(new NameSegment(false, literal.ToString(), -1, false)); literal.Clear(); }
                if (token.Equals("row", StringComparison.OrdinalIgnoreCase))
                {
                    plan.Add(new NameSegment(true, string.Empty, -1, true));
                }
                else
                {
                    // With duplicate headers the first one wins. "{}" matches nothing and is not
                    // reported as unknown.
                    int idx = Array.FindIndex(headers, h => h.Equals(token, StringComparison.OrdinalIgnoreCase));
                    // An unknown token is listed once, whatever its case or count, and still gets
                    // a segment that yields nothing.
                    if (idx < 0 && token.Length > 0 && !unknownTokens.Contains(token, StringComparer.OrdinalIgnoreCase))
                        unknownTokens.Add(token);
                    plan.Add(new NameSegment(true, string.Empty, idx, false));
                }
                i = close + 1;
            }
            else
            {
                literal.Append(c);
                i++;
            }
        }
        if (literal.Length > 0) plan.Add(new NameSegment(false, literal.ToString(), -1, false));
        return plan;
    }

    // Assemble the file name for one record. resolved is true when the row number or a
    // non-empty column value went into the name.
    internal static (string name, bool resolved) BuildNameFromPlan(List<NameSegment> plan, string[] cols, int rowNumber)
    {
        var sb = new System.Text.StringBuilder();
        bool resolved = false;
        foreach (var seg in plan)
        {
            if (!seg.IsToken)
            {
                sb.Append(seg.Literal);
            }
            else if (seg.IsRow)
            {
                sb.Append(rowNumber);
                resolved = true;
            }
            else if (seg.ColIdx >= 0 && seg.ColIdx < cols.Length)
            {
                // A row shorter than the header list leaves this token empty.
                string v = cols[seg.ColIdx].Trim();
                sb.Append(v);
                // A blank or whitespace-only value adds nothing and does not count as resolved.
                if (!string.IsNullOrEmpty(v)) resolved = true;
            }
        }
        return (sb.ToString(), resolved);
    }

    internal static string SanitizeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '_' and trailing dots are dropped: "a/b." gives "a_b".
        string safe = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (safe.Length > 150) safe = safe.Substring(0, 150);
        // When nothing is left, as with "..." or "  ", the name is "record".
        return string.IsNullOrWhiteSpace(safe) ? "record" : safe;
    }
}
