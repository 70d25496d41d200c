// Replacement of the PDF SDK Seltevan.PdfEditor: text find/replace in the page content streams (PDFsharp
// ContentReader). The text shown by Tj/TJ/'/" is decoded per font (simple fonts through WinAnsi or their
// ToUnicode map, Type0 fonts through ToUnicode), matched with a regex and rewritten in place, so text
// extraction of the output shows the new text; text the font's embedded subset cannot show is written in
// Helvetica. The form XObjects a page draws (nested ones too) are searched like its content, each form once
// however often it is drawn; inline images are written back byte for byte. A bold replacement is
// filled and stroked (render mode 2); an underline, strikethrough or highlight is drawn afterwards under,
// through or behind the replacement's letters, which are found (PdfPig) by a marked-content tag. The
// highlight goes in at a placeholder left before the text object, so it lies behind the text only (not
// drawn for text inside a form XObject).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace Seltevan.PdfEditor;

/// <summary>How replaced text is fitted into the space of the text it replaces.</summary>
public enum PdfTextFit { Adaptive, PreserveWidth, FitToPage, None }

/// <summary>One rule: every match of <see cref="Find"/> on the pages in <see cref="Pages"/> (1-based, null = all)
/// becomes <see cref="Replacement"/> (a regex substitution when <see cref="ReplacementIsPattern"/>).
/// <see cref="KeepGap"/> leaves the space of removed text empty instead of closing it up.</summary>
public sealed class PdfTextReplacement
{
    public required Regex Find { get; init; }
    public string Replacement { get; init; } = string.Empty;
    public bool ReplacementIsPattern { get; init; }
    public PdfTextFit Fit { get; init; }
    public int[]? Pages { get; init; }
    public bool KeepGap { get; init; }
    /// <summary>Fill colour (red, green, blue, 0..1) of the replacement text; null keeps the current one.</summary>
    public double[]? Color { get; init; }
    public bool Bold { get; init; }
    public bool Underline { get; init; }
    public bool Strikethrough { get; init; }
    /// <summary>Colour (red, green, blue, 0..1) of a box behind the replacement text; null for none.</summary>
    public double[]? Highlight { get; init; }
}

public sealed class PdfTextReplaceResult
{
    public byte[] Data { get; init; } = [];
    /// <summary>Matches per rule, in rule order.</summary>
    public int[] Counts { get; init; } = [];
    public int PagesModified { get; init; }
}

public static class PdfTextReplacer
{
    /// <summary>Applies the rules in order to every page; with <paramref name="countOnly"/> it only counts
    /// (Data is then the input).</summary>
    public static PdfTextReplaceResult Replace(byte[] pdf, IReadOnlyList<PdfTextReplacement> rules, bool countOnly = false)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        var counts = new int[rules.Count];
        int pagesModified = 0;
        var marks = new List<PdfTextReplacement>();
        // A form XObject is read once and each rule applied to it once, on the first page the rule covers that draws it
        // (the change shows on every page that draws it).
        var forms = new Dictionary<PdfDictionary, ContentText>();
        var applied = new HashSet<(ContentText, int)>();
        for (int p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            ContentText? text = null;
            for (int r = 0; r < rules.Count; r++)
            {
                if (rules[r].Pages is { } pages && !pages.Contains(p + 1)) continue;
                text ??= new ContentText(page.Contents.CreateSingleContent().Stream.UnfilteredValue, page.Resources, null, page.MediaBox.X2, marks);
                foreach (var t in text.WithForms(forms))
                    if (applied.Add((t, r))) counts[r] += t.Apply(rules[r], countOnly);
            }
            if (text is { Changed: true })
            {
                if (text.UsesFallback) text.AddFallback(doc);
                page.Contents.ReplaceContent(new CSequence()).Stream.Value = text.Build();
            }
            if (text?.WithForms(forms).Any(t => t.Changed) == true) pagesModified++;
        }
        foreach (var (form, text) in forms.Where(f => f.Value.Changed))
        {
            if (text.UsesFallback) text.AddFallback(doc);
            form.Stream.Value = text.Build();
            form.Elements.Remove("/Filter");
            form.Elements.Remove("/DecodeParms");
        }
        if (countOnly || pagesModified == 0)
            return new PdfTextReplaceResult { Data = pdf, Counts = counts };
        var saved = PdfSecurity.Save(doc);
        var data = marks.Count > 0 ? DrawMarks(saved, marks) : saved;
        return new PdfTextReplaceResult { Data = data, Counts = counts, PagesModified = pagesModified };
    }

    /// <summary>The document with its text made invisible (render mode 3 set before each page's content), so a
    /// rendering shows only what is drawn as shapes or images. Content that sets its own render mode shows that text.</summary>
    public static byte[] HideText(byte[] pdf)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        foreach (var page in doc.Pages)
            page.Contents.PrependContent().CreateStream("3 Tr\n"u8.ToArray());
        return PdfSecurity.Save(doc);
    }

    /// <summary>Covers each box (page 1-based; points from the media box's lower-left corner) with white and writes
    /// the text over it in Helvetica, as high as the box and narrowed to fit its width.</summary>
    public static byte[] DrawOver(byte[] pdf, IEnumerable<(int Page, double X, double Y, double Width, double Height, string Text)> boxes)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        foreach (var group in boxes.GroupBy(b => b.Page))
        {
            var page = doc.Pages[group.Key - 1];
            if (page.Resources.Elements.GetDictionary("/Font") is not { } fonts)
                page.Resources.Elements["/Font"] = fonts = new PdfDictionary(doc);
            fonts.Elements[FallbackName] = FallbackDict(doc);
            var sb = new StringBuilder("Q\n");
            foreach (var (_, bx, by, w, h, text) in group)
            {
                double x = bx + page.MediaBox.X1, y = by + page.MediaBox.Y1;
                var raw = Fallback.Encode(text)!;
                double width = Fallback.Width(raw) / 1000 * h;
                sb.Append(string.Create(CultureInfo.InvariantCulture,
                    $"q 1 g {x:0.##} {y:0.##} {w:0.##} {h:0.##} re f 0 g BT {FallbackName} {h:0.##} Tf {(width > w ? 100 * w / width : 100):0.##} Tz {x:0.##} {y + 0.2 * h:0.##} Td <{Convert.ToHexString(Encoding.Latin1.GetBytes(raw))}> Tj ET Q\n"));
            }
            // The page's own content is put between q and Q so what it leaves set does not move the boxes.
            page.Contents.PrependContent().CreateStream("q\n"u8.ToArray());
            page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(sb.ToString()));
        }
        return PdfSecurity.Save(doc);
    }

    private const string MarkTag = "SeltevanMark", HighlightTag = "SeltevanHighlight";

    /// <summary>Draws the highlight behind, and the underline and strikethrough over, the letters of each
    /// marked replacement, in the letters' colour, at their baseline and size.</summary>
    private static byte[] DrawMarks(byte[] pdf, List<PdfTextReplacement> rules)
    {
        var runs = new List<(int Page, int Index, PdfTextReplacement Rule, double X0, double X1, double Y, double Size, XColor Color)>();
        using (var pig = UglyToad.PdfPig.PdfDocument.Open(pdf))
            for (int p = 0; p < pig.NumberOfPages; p++)
                foreach (var mc in pig.GetPage(p + 1).GetMarkedContents())
                {
                    if (!mc.Tag.TrimStart('/').StartsWith(MarkTag) || mc.Letters.Count == 0) continue;
                    var letters = mc.Letters;
                    var (r, g, b) = letters[0].Color.ToRGBValues();
                    int index = int.Parse(mc.Tag.TrimStart('/')[MarkTag.Length..]);
                    runs.Add((p, index, rules[index], letters.Min(l => l.StartBaseLine.X),
                        letters.Max(l => l.EndBaseLine.X), letters.Min(l => l.StartBaseLine.Y), letters.Max(l => l.PointSize),
                        XColor.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255))));
                }
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        foreach (var group in runs.GroupBy(r => r.Page))
        {
            var page = doc.Pages[group.Key];
            double top = page.MediaBox.Y2;
            var content = Encoding.Latin1.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);
            foreach (var run in group.Where(r => r.Rule.Highlight is not null))
            {
                var h = run.Rule.Highlight!;
                content = content.Replace($"/{HighlightTag}{run.Index} BMC\nEMC", string.Create(CultureInfo.InvariantCulture,
                    $"{h[0]:0.###} {h[1]:0.###} {h[2]:0.###} rg {run.X0:0.##} {run.Y - 0.25 * run.Size:0.##} {run.X1 - run.X0:0.##} {1.15 * run.Size:0.##} re f"));
            }
            page.Contents.ReplaceContent(new CSequence()).Stream.Value = Encoding.Latin1.GetBytes(content);
            using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                foreach (var run in group)
                {
                    var pen = new XPen(run.Color, 0.06 * run.Size);
                    if (run.Rule.Underline)
                        gfx.DrawLine(pen, run.X0, top - run.Y + 0.12 * run.Size, run.X1, top - run.Y + 0.12 * run.Size);
                    if (run.Rule.Strikethrough)
                        gfx.DrawLine(pen, run.X0, top - run.Y - 0.3 * run.Size, run.X1, top - run.Y - 0.3 * run.Size);
                }
        }
        return PdfSecurity.Save(doc);
    }

    // Text a font cannot show (its embedded subset lacks the glyphs) is written in Helvetica instead.
    private const string FallbackName = "/SeltevanHelv";
    private static readonly FontCodec Fallback = new(FallbackDict(null));

    private static PdfDictionary FallbackDict(PdfDocument? doc)
    {
        var dict = doc is null ? new PdfDictionary() : new PdfDictionary(doc);
        dict.Elements["/Type"] = new PdfName("/Font");
        dict.Elements["/Subtype"] = new PdfName("/Type1");
        dict.Elements["/BaseFont"] = new PdfName("/Helvetica");
        dict.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        return dict;
    }

    /// <summary>The text-showing operators of one page or form XObject as editable parts, and its text over them.</summary>
    private sealed class ContentText
    {
        private readonly List<CObject> _seq;
        private readonly List<Show> _shows = [];
        private readonly double _pageRight;
        private readonly PdfDictionary? _resources;
        private readonly ContentText? _outer;
        private readonly List<PdfDictionary> _forms = [];
        private Dictionary<string, FontCodec>? _fonts;
        public bool Changed { get; private set; }
        public bool UsesFallback { get; private set; }
        /// <summary>The rules of the replacements marked for an underline, strikethrough or highlight, by tag number
        /// (shared by all contents of the document).</summary>
        public List<PdfTextReplacement> Marks { get; }

        /// <summary>Reads a content stream; names its resources do not hold are looked up in the <paramref name="outer"/>
        /// content's (a form's in those of the page or form that draws it).</summary>
        public ContentText(byte[] content, PdfDictionary? resources, ContentText? outer, double pageRight, List<PdfTextReplacement> marks)
        {
            // PDFsharp keeps only the BI of an inline image: it is written back as the bytes from BI to EI.
            using var images = InlineImages(content).GetEnumerator();
            _seq = [.. ContentReader.ReadContent(content).Select(o => o is COperator { OpCode.Name: "BI" } && images.MoveNext() ? new InlineImage { Text = images.Current } : o)];
            (_resources, _outer, _pageRight, Marks) = (resources, outer, pageRight, marks);
            FontCodec? font = null;
            double size = 12, tz = 100, lineX = 0, x = 0, y = 0, leading = 0, tr = 0, lineWidth = 1;
            string fontName = string.Empty;
            COperator? fillSpace = null, fillColor = null, strokeSpace = null, strokeColor = null;
            var ctm = XMatrix.Identity;
            var saved = new Stack<(double, COperator?, COperator?, XMatrix)>();
            for (int i = 0; i < _seq.Count; i++)
            {
                if (_seq[i] is not COperator op) continue;
                var o = op.Operands;
                switch (op.OpCode.Name)
                {
                    case "Tf":
                        size = Num(o[1]);
                        fontName = ((CName)o[0]).Name;
                        font = Font(fontName);
                        break;
                    case "Do" when Resource("/XObject", ((CName)o[0]).Name) is { Stream: not null } form && form.Elements.GetName("/Subtype") == "/Form":
                        _forms.Add(form);
                        break;
                    case "Tz": tz = Num(o[0]); break;
                    case "cs": (fillSpace, fillColor) = (op, null); break;
                    case "g" or "rg" or "k": (fillSpace, fillColor) = (null, op); break;
                    case "sc" or "scn": fillColor = op; break;
                    case "CS": (strokeSpace, strokeColor) = (op, null); break;
                    case "G" or "RG" or "K": (strokeSpace, strokeColor) = (null, op); break;
                    case "SC" or "SCN": strokeColor = op; break;
                    case "w": lineWidth = Num(o[0]); break;
                    case "q": saved.Push((lineWidth, strokeSpace, strokeColor, ctm)); break;
                    case "Q" when saved.Count > 0: (lineWidth, strokeSpace, strokeColor, ctm) = saved.Pop(); break;
                    case "cm": ctm = new XMatrix(Num(o[0]), Num(o[1]), Num(o[2]), Num(o[3]), Num(o[4]), Num(o[5])) * ctm; break;
                    case "Tr": tr = Num(o[0]); break;
                    case "TL": leading = Num(o[0]); break;
                    case "BT": lineX = x = y = 0; break;
                    case "Td" or "TD":
                        lineX = x = lineX + Num(o[0]);
                        y += Num(o[1]);
                        if (op.OpCode.Name == "TD") leading = -Num(o[1]);
                        break;
                    case "Tm": (lineX, x, y) = (Num(o[4]), Num(o[4]), Num(o[5])); break;
                    case "T*": (x, y) = (lineX, y - leading); break;
                    case "Tj" or "'" or "\"" or "TJ":
                        if (op.OpCode.Name is "'" or "\"") (x, y) = (lineX, y - leading);
                        if (font is null) break;
                        var show = new Show(i, op, font, fontName, size, tz, x, y) 
                        {
                            Fill = [.. new[] { fillSpace, fillColor }.OfType<COperator>()],
                            Stroke = [.. new[] { strokeSpace, strokeColor }.OfType<COperator>()],
                            Tr = tr,
                            LineWidth = lineWidth,
                            Ctm = ctm,
                        };
                        foreach (var item in op.OpCode.Name == "TJ" ? ((CArray)o[0]).Cast<CObject>() : [o[^1]])
                            show.Parts.Add(item is CString s ? new Part(s.Value) : new Part(null, Num(item)));
                        _shows.Add(show);
                        x += show.Parts.Sum(pt => pt.Raw is null ? -pt.Num / 1000 * size * tz / 100 : font.Width(pt.Raw) / 1000 * size * tz / 100);
                        break;
                }
            }
        }

        private FontCodec? Font(string name)
        {
            _fonts ??= [];
            if (!_fonts.TryGetValue(name, out var codec) && Resource("/Font", name) is { } dict)
                _fonts[name] = codec = new FontCodec(dict);
            return codec;
        }

        private PdfDictionary? Resource(string kind, string name) =>
            _resources?.Elements.GetDictionary(kind)?.Elements.GetDictionary(name) ?? _outer?.Resource(kind, name);

        /// <summary>Adds the fallback font to the fonts of this content's resources (the outer content's when it has none).</summary>
        public void AddFallback(PdfDocument doc)
        {
            if (_resources is null)
            {
                _outer?.AddFallback(doc);
                return;
            }
            if (_resources.Elements.GetDictionary("/Font") is not { } fonts)
                _resources.Elements["/Font"] = fonts = new PdfDictionary(doc);
            fonts.Elements[FallbackName] = FallbackDict(doc);
        }

        /// <summary>This content and the form XObjects it draws, nested ones too, each read once into <paramref name="forms"/>.</summary>
        public IEnumerable<ContentText> WithForms(Dictionary<PdfDictionary, ContentText> forms)
        {
            var seen = new HashSet<ContentText>();
            var todo = new Stack<ContentText>([this]);
            while (todo.TryPop(out var text))
            {
                if (!seen.Add(text)) continue;
                yield return text;
                foreach (var form in text._forms)
                {
                    if (!forms.TryGetValue(form, out var inner))
                        forms[form] = inner = new ContentText(form.Stream.UnfilteredValue, form.Elements.GetDictionary("/Resources"), text, _pageRight, Marks);
                    todo.Push(inner);
                }
            }
        }

        /// <summary>The text (a char per byte) from each BI to its EI, in content order, found as PDFsharp's lexer finds them.</summary>
        private static IEnumerable<string> InlineImages(byte[] content)
        {
            var text = Encoding.Latin1.GetString(content);
            var lexer = new CLexer(content);
            while (lexer.ScanNextToken() != CSymbol.Eof)
            {
                if (lexer.Symbol != CSymbol.Operator || lexer.Token != "BI") continue;
                int start = text.LastIndexOf("BI", lexer.Position - 1);
                lexer.ScanInlineImage();
                yield return text[start..(text.LastIndexOf("EI", lexer.Position - 1) + 2)];
            }
        }

        /// <summary>Replaces every match of the rule in the current page text; returns the number of matches.</summary>
        public int Apply(PdfTextReplacement rule, bool countOnly)
        {
            // Page text: the decoded code units in content order, a line break between text lines.
            var units = new List<Unit>();
            var sb = new StringBuilder();
            Show? previous = null;
            foreach (var show in _shows)
            {
                // A new line: the text moved up or down, or back to the left.
                if (previous is not null && (show.StartY != previous.StartY || show.StartX <= previous.StartX)) sb.Append('\n');
                previous = show;
                for (int pi = 0; pi < show.Parts.Count; pi++)
                {
                    var raw = show.Parts[pi].Raw;
                    if (raw is null) continue;
                    var font = show.Parts[pi].Font ?? show.Font;
                    int step = font.TwoByte ? 2 : 1;
                    for (int k = 0; k + step <= raw.Length; k += step)
                    {
                        string t = font.Decode(raw.Substring(k, step));
                        font.Used.Add(raw[k]);
                        units.Add(new Unit(show, pi, k, step, sb.Length, t.Length));
                        sb.Append(t);
                    }
                }
            }
            int count = 0;
            var edits = new List<(int First, int Last, string Raw, FontCodec? Font)>();
            foreach (Match m in rule.Find.Matches(sb.ToString()))
            {
                if (m.Length == 0) continue;
                int first = units.FindIndex(u => u.TextStart + u.TextLength > m.Index);
                int last = units.FindLastIndex(u => u.TextStart < m.Index + m.Length);
                if (first < 0 || last < first) continue;
                string replacement = rule.ReplacementIsPattern ? m.Result(rule.Replacement) : rule.Replacement;
                var font = units[first].Show.Font;
                if (font.Encode(replacement) is { } raw && font.CanShow(raw, replacement))
                    edits.Add((first, last, raw, null));
                else
                    edits.Add((first, last, Fallback.Encode(replacement)!, Fallback));
                count++;
            }
            if (countOnly || edits.Count == 0) return count;

            // Each matched unit is dropped; the first one carries the replacement (or the gap).
            var drop = new HashSet<Unit>();
            var dropNumbers = new HashSet<(Show, int)>();
            var insert = new Dictionary<Unit, Part>();
            foreach (var (first, last, raw, newFont) in edits)
            {
                var u0 = units[first];
                double oldWidth = 0;
                for (int k = first; k <= last; k++)
                {
                    drop.Add(units[k]);
                    var u = units[k];
                    oldWidth += (u.Show.Parts[u.Part].Font ?? u.Show.Font).Width(u.Show.Parts[u.Part].Raw!.Substring(u.Offset, u.Length));
                    // Kerning numbers between two matched units go with them (their shift counts in the old width).
                    if (k == last) continue;
                    var next = units[k + 1];
                    for (int pi = u.Part + 1; pi < (next.Show == u.Show ? next.Part : u.Show.Parts.Count); pi++)
                        if (u.Show.Parts[pi].Raw is null && dropNumbers.Add((u.Show, pi))) oldWidth -= u.Show.Parts[pi].Num;
                    for (int pi = 0; next.Show != u.Show && pi < next.Part; pi++)
                        if (next.Show.Parts[pi].Raw is null && dropNumbers.Add((next.Show, pi))) oldWidth -= next.Show.Parts[pi].Num;
                }
                if (raw.Length == 0)
                {
                    if (rule.KeepGap) insert[u0] = new Part(null, -oldWidth);
                    continue;
                }
                double newWidth = (newFont ?? u0.Show.Font).Width(raw);
                double scale = rule.Fit switch
                {
                    PdfTextFit.PreserveWidth => oldWidth / newWidth,
                    PdfTextFit.Adaptive => Math.Min(1, oldWidth / newWidth),
                    PdfTextFit.FitToPage => Math.Min(1, (_pageRight - 36 - u0.Show.StartX) / (newWidth / 1000 * u0.Show.Size * u0.Show.Tz / 100)),
                    _ => 1,
                };
                insert[u0] = new Part(raw)
                {
                    Scale = scale > 0 && double.IsFinite(scale) ? scale : 1, Font = newFont, Color = rule.Color,
                    Format = rule.Bold || rule.Underline || rule.Strikethrough || rule.Highlight is not null ? rule : null,
                };
                UsesFallback |= newFont is not null;
            }
            foreach (var show in units.Where(u => drop.Contains(u)).Select(u => u.Show).Distinct())
            {
                var parts = new List<Part>();
                for (int pi = 0; pi < show.Parts.Count; pi++)
                {
                    var part = show.Parts[pi];
                    if (part.Raw is null)
                    {
                        if (!dropNumbers.Contains((show, pi))) parts.Add(part);
                        continue;
                    }
                    var kept = new StringBuilder();
                    foreach (var u in units.Where(u => u.Show == show && u.Part == pi))
                    {
                        if (insert.TryGetValue(u, out var ins))
                        {
                            if (kept.Length > 0) parts.Add(part with { Raw = kept.ToString() });
                            kept.Clear();
                            parts.Add(ins);
                        }
                        if (!drop.Contains(u)) kept.Append(part.Raw, u.Offset, u.Length);
                    }
                    if (kept.Length > 0) parts.Add(part with { Raw = kept.ToString() });
                }
                show.Parts.Clear();
                show.Parts.AddRange(parts);
                show.Changed = true;
            }
            Changed = true;
            return count;
        }

        /// <summary>The content with every changed text operator written again: plain parts as one TJ, a
        /// replacement that is fitted, coloured or in the fallback font between the operators that set and reset that.</summary>
        public byte[] Build()
        {
            var byIndex = _shows.Where(s => s.Changed).ToDictionary(s => s.Index);
            var result = new List<CObject>();
            int textStart = 0;
            for (int i = 0; i < _seq.Count; i++)
            {
                if (!byIndex.TryGetValue(i, out var show))
                {
                    if (_seq[i] is COperator { OpCode.Name: "BT" }) textStart = result.Count;
                    result.Add(_seq[i]);
                    continue;
                }
                var o = show.Op.Operands;
                if (show.Op.OpCode.Name == "\"")
                {
                    result.Add(Op("Tw", new CReal { Value = Num(o[0]) }));
                    result.Add(Op("Tc", new CReal { Value = Num(o[1]) }));
                }
                if (show.Op.OpCode.Name is "'" or "\"") result.Add(Op("T*"));
                var run = new CArray();
                foreach (var part in show.Parts)
                {
                    if (part.Scale == 1 && part.Font is null && part.Color is null && part.Format is null)
                    {
                        run.Add(part.Raw is null ? new CReal { Value = part.Num } : Str(part.Raw));
                        continue;
                    }
                    if (run.Count > 0) result.Add(Op("TJ", run));
                    run = new CArray();
                    if (part.Font is not null) result.Add(Op("Tf", new CName(FallbackName), new CReal { Value = show.Size }));
                    if (part.Color is not null) result.Add(Op("rg", [.. part.Color.Select(c => new CReal { Value = c })]));
                    if (part.Scale != 1) result.Add(Op("Tz", new CReal { Value = show.Tz * part.Scale }));
                    bool bold = part.Format?.Bold == true, marked = part.Format is { Underline: true } or { Strikethrough: true } or { Highlight: not null };
                    if (bold)
                    {
                        // The outline is stroked in the fill colour, as wide as a bold weight adds.
                        result.AddRange(part.Color is not null ? [Op("RG", [.. part.Color.Select(c => new CReal { Value = c })])]
                            : show.Fill.Count > 0 ? show.Fill.Select(f => Op(f.OpCode.Name.ToUpperInvariant(), [.. f.Operands])) : [Op("G", new CInteger { Value = 0 })]);
                        result.Add(Op("Tr", new CInteger { Value = 2 }));
                        result.Add(Op("w", new CReal { Value = 0.03 * show.Size }));
                    }
                    if (part.Format?.Highlight is not null)
                    {
                        // The placeholder sits before the text object, in page space (the inverse of the transformation there).
                        var inverse = show.Ctm;
                        inverse.Invert();
                        result.InsertRange(textStart, [Op("q"), Op("cm", [.. new[] { inverse.M11, inverse.M12, inverse.M21, inverse.M22, inverse.OffsetX, inverse.OffsetY }
                            .Select(v => new CReal { Value = v })]), Op("BMC", new CName($"/{HighlightTag}{Marks.Count}")), Op("EMC"), Op("Q")]);
                    }
                    if (marked)
                    {
                        result.Add(Op("BMC", new CName($"/{MarkTag}{Marks.Count}")));
                        Marks.Add(part.Format!);
                    }
                    result.Add(Op("Tj", Str(part.Raw!)));
                    if (marked) result.Add(Op("EMC"));
                    if (bold)
                    {
                        result.Add(Op("Tr", new CReal { Value = show.Tr }));
                        result.Add(Op("w", new CReal { Value = show.LineWidth }));
                        result.AddRange(show.Stroke.Count > 0 ? show.Stroke : [Op("G", new CInteger { Value = 0 })]);
                    }
                    if (part.Scale != 1) result.Add(Op("Tz", new CReal { Value = show.Tz }));
                    if (part.Font is not null) result.Add(Op("Tf", new CName(show.FontName), new CReal { Value = show.Size }));
                    if (part.Color is not null) result.AddRange(show.Fill.Count > 0 ? show.Fill : [Op("g", new CInteger { Value = 0 })]);
                }
                if (run.Count > 0) result.Add(Op("TJ", run));
            }
            var sb = new StringBuilder();
            foreach (var o in result)
                sb.Append(Write(o)).Append('\n');
            return Encoding.Latin1.GetBytes(sb.ToString());
        }

        private static COperator Op(string name, params CObject[] operands)
        {
            var op = OpCodes.OperatorFromName(name);
            foreach (var x in operands) op.Operands.Add(x);
            return op;
        }

        private static CString Str(string raw) => new() { Value = raw, CStringType = CStringType.HexString };
    }

    // PDFsharp's own content writer cannot write arrays (CArray.ToString throws), so the content is written here.
    internal static string Write(CObject o) => o switch
    {
        // PDFsharp reads an inline dictionary ("<<...>> BDC") as an operator "Dictionary" holding it as a string.
        COperator { Name: "Dictionary" } op => string.Join(" ", op.Operands.Select(Write)),
        COperator op => string.Concat(op.Operands.Select(x => Write(x) + " ")) + op.OpCode.Name,
        CString { CStringType: CStringType.Dictionary } d => d.ToString(),
        CInteger i => i.Value.ToString(CultureInfo.InvariantCulture),
        CReal r => r.Value.ToString("0.####", CultureInfo.InvariantCulture),
        CName n => n.Name,
        CString s => "<" + Convert.ToHexString(Encoding.Latin1.GetBytes(s.Value)) + ">",
        CArray a => "[" + string.Join(" ", a.Select(Write)) + "]",
        _ => o.ToString()!,
    };

    private static double Num(CObject o) => o switch
    {
        CInteger i => i.Value,
        CReal r => r.Value,
        _ => 0,
    };

    /// <summary>An inline image as the content held it, from BI to EI: written as it stands.</summary>
    private sealed class InlineImage : CComment
    {
        public override string ToString() => Text;
    }

    private sealed record Part(string? Raw, double Num = 0)
    {
        public double Scale { get; init; } = 1;
        /// <summary>The font of a replacement written in the fallback font; null for the operator's font.</summary>
        public FontCodec? Font { get; init; }
        public double[]? Color { get; init; }
        /// <summary>The rule of a replacement that is bold, underlined, struck through or highlighted.</summary>
        public PdfTextReplacement? Format { get; init; }
    }

    private sealed class Show(int index, COperator op, FontCodec font, string fontName, double size, double tz, double startX, double startY)
    {
        public int Index { get; } = index;
        public COperator Op { get; } = op;
        public FontCodec Font { get; } = font;
        public string FontName { get; } = fontName;
        /// <summary>The operators that set the fill colour in force at this operator (none: black).</summary>
        public List<COperator> Fill { get; init; } = [];
        /// <summary>The operators that set the stroke colour in force (none: black), the text render mode and line width.</summary>
        public List<COperator> Stroke { get; init; } = [];
        public double Tr { get; init; }
        public double LineWidth { get; init; }
        /// <summary>The transformation in force at this operator.</summary>
        public XMatrix Ctm { get; init; }
        public double Size { get; } = size;
        public double Tz { get; } = tz;
        public double StartX { get; } = startX;
        public double StartY { get; } = startY;
        public List<Part> Parts { get; } = [];
        public bool Changed { get; set; }
    }

    private sealed record Unit(Show Show, int Part, int Offset, int Length, int TextStart, int TextLength);

    /// <summary>Maps string bytes (one char per byte, as PDFsharp reads them) to text and back, and gives
    /// glyph widths in thousandths of the font size.</summary>
    internal sealed class FontCodec
    {
        private static readonly Encoding WinAnsi;
        private readonly Dictionary<int, string>? _toUnicode;
        private readonly Dictionary<string, int>? _fromUnicode;
        private readonly Func<int, double> _width;
        private readonly bool _hasWidths, _subset;
        public bool TwoByte { get; }
        /// <summary>The codes of this font that the page's text shows.</summary>
        public HashSet<int> Used { get; } = [];

        static FontCodec()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            WinAnsi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
        }

        public FontCodec(PdfDictionary font)
        {
            TwoByte = font.Elements.GetName("/Subtype") == "/Type0";
            if (font.Elements.GetDictionary("/ToUnicode") is { Stream: { } cmap })
            {
                _toUnicode = ParseCMap(Encoding.Latin1.GetString(cmap.UnfilteredValue));
                _fromUnicode = [];
                foreach (var (code, text) in _toUnicode)
                    _fromUnicode.TryAdd(text, code);
            }
            _width = TwoByte ? CidWidths(font) : SimpleWidths(font);
            _hasWidths = !TwoByte && font.Elements.GetArray("/Widths") is not null;
            _subset = font.Elements.GetName("/BaseFont").Contains('+');
        }

        /// <summary>False when the font (an embedded subset) has no glyph for some of the codes: they do not
        /// read back as the text, or have no width.</summary>
        public bool CanShow(string raw, string text)
        {
            int step = TwoByte ? 2 : 1;
            var back = new StringBuilder();
            for (int k = 0; k + step <= raw.Length; k += step)
            {
                back.Append(Decode(raw.Substring(k, step)));
                if (_hasWidths && Width(raw.Substring(k, step)) <= 0) return false;
            }
            return back.ToString() == text;
        }

        public string Decode(string raw)
        {
            int code = TwoByte ? raw[0] << 8 | raw[1] : raw[0];
            if (_toUnicode is not null && _toUnicode.TryGetValue(code, out var t)) return t;
            return TwoByte ? "\uFFFD" : WinAnsi.GetString([(byte)code]);
        }

        /// <summary>The string bytes for <paramref name="text"/>, or null when the font cannot show it.</summary>
        public string? Encode(string text)
        {
            var sb = new StringBuilder();
            foreach (var ch in text.EnumerateRunes())
            {
                string s = ch.ToString();
                if (_fromUnicode is not null && _fromUnicode.TryGetValue(s, out int code))
                    sb.Append(TwoByte ? $"{(char)(code >> 8)}{(char)(code & 0xFF)}" : ((char)code).ToString());
                else if (TwoByte)
                    return null;
                // An embedded subset (its name has a "ABCDEF+" prefix) is only known to hold the glyphs the page uses.
                else if (_subset && !Used.Contains(WinAnsi.GetBytes(s)[0]))
                    return null;
                else
                    sb.Append((char)WinAnsi.GetBytes(s)[0]);
            }
            return sb.ToString();
        }

        public double Width(string raw)
        {
            double w = 0;
            int step = TwoByte ? 2 : 1;
            for (int k = 0; k + step <= raw.Length; k += step)
                w += _width(TwoByte ? raw[k] << 8 | raw[k + 1] : raw[k]);
            return w;
        }

        private static Func<int, double> SimpleWidths(PdfDictionary font)
        {
            var widths = font.Elements.GetArray("/Widths");
            int firstChar = font.Elements.GetInteger("/FirstChar");
            double missing = font.Elements.GetDictionary("/FontDescriptor")?.Elements.GetReal("/MissingWidth") ?? 0;
            if (widths is not null)
                return c => c >= firstChar && c - firstChar < widths.Elements.Count ? widths.Elements.GetReal(c - firstChar) : missing;
            string baseFont = font.Elements.GetName("/BaseFont").TrimStart('/');
            if (!Standard14.IsFontInStandard14(baseFont)) return _ => 500;
            var metrics = Standard14.GetAdobeFontMetrics(baseFont).CharacterMetrics.Values
                .Where(m => m.CharacterCode >= 0).GroupBy(m => m.CharacterCode).ToDictionary(g => g.Key, g => g.First().Width.X);
            return c => metrics.TryGetValue(c, out var w) ? w : 500;
        }

        private static Func<int, double> CidWidths(PdfDictionary font)
        {
            var cid = font.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0);
            double dw = cid?.Elements.ContainsKey("/DW") == true ? cid.Elements.GetReal("/DW") : 1000;
            var map = new Dictionary<int, double>();
            var w = cid?.Elements.GetArray("/W");
            for (int i = 0; w is not null && i < w.Elements.Count;)
            {
                int c = w.Elements.GetInteger(i);
                if (w.Elements.GetArray(i + 1) is { } list)
                {
                    for (int k = 0; k < list.Elements.Count; k++) map[c + k] = list.Elements.GetReal(k);
                    i += 2;
                }
                else
                {
                    for (int k = c; k <= w.Elements.GetInteger(i + 1); k++) map[k] = w.Elements.GetReal(i + 2);
                    i += 3;
                }
            }
            return c => map.TryGetValue(c, out var v) ? v : dw;
        }

        /// <summary>The bfchar and bfrange entries of a ToUnicode CMap.</summary>
        private static Dictionary<int, string> ParseCMap(string cmap)
        {
            var map = new Dictionary<int, string>();
            foreach (Match block in Regex.Matches(cmap, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
                foreach (Match m in Regex.Matches(block.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]*)>"))
                    map[Hex(m.Groups[1].Value)] = Utf16(m.Groups[2].Value);
            foreach (Match block in Regex.Matches(cmap, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
                foreach (Match m in Regex.Matches(block.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*(<[0-9A-Fa-f]*>|\[[^\]]*\])"))
                {
                    int lo = Hex(m.Groups[1].Value), hi = Hex(m.Groups[2].Value);
                    string dst = m.Groups[3].Value;
                    if (dst.StartsWith('['))
                    {
                        var items = Regex.Matches(dst, @"<([0-9A-Fa-f]*)>");
                        for (int k = 0; k < items.Count && lo + k <= hi; k++) map[lo + k] = Utf16(items[k].Groups[1].Value);
                    }
                    else
                    {
                        string start = Utf16(dst.Trim('<', '>'));
                        for (int c = lo; c <= hi && start.Length > 0; c++)
                            map[c] = start[..^1] + (char)(start[^1] + (c - lo));
                    }
                }
            return map;
        }

        private static int Hex(string s) => int.Parse(s, NumberStyles.HexNumber);

        private static string Utf16(string hex)
        {
            var sb = new StringBuilder();
            for (int i = 0; i + 4 <= hex.Length; i += 4) sb.Append((char)Hex(hex.Substring(i, 4)));
            return sb.ToString();
        }
    }
}
