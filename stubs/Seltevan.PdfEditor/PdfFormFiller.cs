// Replacement of the PDF SDK Seltevan.PdfEditor: AcroForm fields over PDFsharp's object model — list,
// fill (with appearance streams), split shared-name widgets, flatten into page content, and place an
// image in a signature field.
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Seltevan.PdfEditor;

public enum PdfFormFieldType { Text, CheckBox, RadioButton, ComboBox, ListBox, Signature, PushButton }

public enum PdfFormFieldAlignment { Left, Center, Right }

public class PdfFormFieldInfo
{
    /// <summary>Fully qualified field name; a split widget is named "Name#n" (1-based).</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>The field's tooltip (/TU), if any.</summary>
    public string? DisplayName { get; set; }
    public PdfFormFieldType Type { get; set; }
    public string? Value { get; set; }
    /// <summary>Choice values, or a button's "on" names followed by "Off".</summary>
    public List<string>? Options { get; set; }
    public bool HasDuplicateWidgets { get; set; }
}

public class PdfFormFillOptions
{
    public PdfFormFieldAlignment TextAlignment { get; set; }
    /// <summary>Gives each widget of a shared-name field its own field ("Name#n") before filling.</summary>
    public bool SplitDuplicateWidgets { get; set; }
}

public class PdfSignatureImageOptions
{
    public string FieldName { get; set; } = string.Empty;
}

public static class PdfFormFiller
{
    private record Entry(string Name, PdfDictionary Field, List<PdfDictionary> Widgets);

    private static readonly string[] Inheritable = ["/FT", "/Ff", "/V", "/DA", "/Q", "/Opt", "/TU"];

    public static IReadOnlyList<PdfFormFieldInfo> GetFields(byte[] pdf, bool splitDuplicateWidgets)
    {
        using var doc = Open(pdf);
        var list = new List<PdfFormFieldInfo>();
        foreach (var e in Fields(doc))
        {
            bool split = splitDuplicateWidgets && e.Widgets.Count > 1;
            for (int k = 0; k < (split ? e.Widgets.Count : 1); k++)
                list.Add(new PdfFormFieldInfo
                {
                    Name = split ? $"{e.Name}#{k + 1}" : e.Name,
                    DisplayName = (Inherited(e.Field, "/TU") as PdfString)?.Value,
                    Type = TypeOf(e.Field),
                    Value = Inherited(e.Field, "/V") switch
                    {
                        PdfString s => s.Value,
                        PdfName n => n.Value.TrimStart('/'),
                        PdfArray a => (a.Elements.FirstOrDefault() as PdfString)?.Value,
                        _ => null,
                    },
                    Options = OptionsOf(e.Field, split ? [e.Widgets[k]] : e.Widgets),
                    HasDuplicateWidgets = e.Widgets.Count > 1,
                });
        }
        return list;
    }

    /// <summary>Sets the values (a button takes an "on" name or "Off") and draws each widget's appearance; signature and push-button fields are left out.</summary>
    public static byte[] Fill(byte[] pdf, IReadOnlyDictionary<string, string> values, PdfFormFillOptions o)
    {
        PdfFonts.Ensure();
        using var doc = Open(pdf);
        if (o.SplitDuplicateWidgets) SplitDuplicates(doc);
        foreach (var e in Fields(doc))
        {
            if (!values.TryGetValue(e.Name, out var v)) continue;
            switch (TypeOf(e.Field))
            {
                case PdfFormFieldType.CheckBox or PdfFormFieldType.RadioButton:
                    e.Field.Elements["/V"] = new PdfName("/" + v);
                    foreach (var w in e.Widgets)
                        w.Elements["/AS"] = new PdfName(States(w).Contains(v) ? "/" + v : "/Off");
                    break;
                case PdfFormFieldType.Text or PdfFormFieldType.ComboBox or PdfFormFieldType.ListBox:
                    e.Field.Elements.SetString("/V", v);
                    e.Field.Elements.SetInteger("/Q", (int)o.TextAlignment);
                    foreach (var w in e.Widgets) DrawAppearance(doc, e.Field, w, v, o.TextAlignment);
                    break;
            }
        }
        return PdfRewrite.SaveKeepingMetadata(doc, pdf);
    }

    /// <summary>Draws every widget's current appearance into its page's content, then removes the widgets and the form.</summary>
    public static byte[] Flatten(byte[] pdf)
    {
        using var doc = Open(pdf);
        int n = 0;
        foreach (var page in doc.Pages)
        {
            var annots = page.Elements.GetArray("/Annots");
            if (annots == null) continue;
            var keep = new PdfArray(doc);
            var content = new StringBuilder();
            foreach (var item in annots.Elements)
            {
                if (Deref(item) is not PdfDictionary a || a.Elements.GetName("/Subtype") != "/Widget") { keep.Elements.Add(item); continue; }
                var normal = Deref(a.Elements.GetDictionary("/AP")?.Elements["/N"]) as PdfDictionary;
                if (normal != null && normal.Stream == null) // on/off states: take the current one
                    normal = Deref(normal.Elements[a.Elements.GetName("/AS")]) as PdfDictionary;
                if (normal?.Stream == null || normal.Reference == null || (a.Elements.GetInteger("/F") & 2) != 0) continue;
                normal.Elements.SetName("/Type", "/XObject");
                normal.Elements.SetName("/Subtype", "/Form");
                var xobjects = page.Resources.Elements.GetDictionary("/XObject");
                if (xobjects == null) page.Resources.Elements["/XObject"] = xobjects = new PdfDictionary(doc);
                var name = $"/SvFlat{++n}";
                xobjects.Elements[name] = normal.Reference;
                var r = a.Elements.GetRectangle("/Rect");
                var bbox = normal.Elements.GetRectangle("/BBox");
                double sx = bbox.Width > 0 ? r.Width / bbox.Width : 1, sy = bbox.Height > 0 ? r.Height / bbox.Height : 1;
                content.Append(FormattableString.Invariant(
                    $"q {sx:0.####} 0 0 {sy:0.####} {r.X1 - bbox.X1 * sx:0.####} {r.Y1 - bbox.Y1 * sy:0.####} cm {name} Do Q\n"));
            }
            page.Elements["/Annots"] = keep;
            if (content.Length > 0)
                page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
        }
        doc.Internals.Catalog.Elements.Remove("/AcroForm");
        return PdfRewrite.SaveKeepingMetadata(doc, pdf);
    }

    internal static PdfDocument Open(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);

    private static List<Entry> Fields(PdfDocument doc)
    {
        var list = new List<Entry>();
        void Walk(PdfDictionary d, string prefix)
        {
            var t = d.Elements.GetString("/T");
            var name = t.Length == 0 ? prefix : prefix.Length == 0 ? t : prefix + "." + t;
            var kids = Dicts(d.Elements.GetArray("/Kids"));
            var subFields = kids.Where(k => k.Elements.ContainsKey("/T")).ToList();
            foreach (var k in subFields) Walk(k, name);
            if (subFields.Count == 0) list.Add(new Entry(name, d, kids.Count > 0 ? kids : [d]));
        }
        var acro = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm");
        foreach (var f in Dicts(acro?.Elements.GetArray("/Fields"))) Walk(f, "");
        return list;
    }

    /// <summary>Makes every widget of a shared-name field a field of its own, named "Name#n", keeping the field's own settings.</summary>
    private static void SplitDuplicates(PdfDocument doc)
    {
        foreach (var e in Fields(doc).Where(e => e.Widgets.Count > 1))
        {
            var parent = e.Field.Elements.GetDictionary("/Parent");
            var siblings = parent?.Elements.GetArray("/Kids") ?? doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!;
            siblings.Elements.Remove(e.Field.Reference!);
            var t = e.Field.Elements.GetString("/T");
            for (int k = 0; k < e.Widgets.Count; k++)
            {
                var w = e.Widgets[k];
                foreach (var key in Inheritable.Where(key => e.Field.Elements.ContainsKey(key) && !w.Elements.ContainsKey(key)))
                    w.Elements[key] = e.Field.Elements[key];
                w.Elements.SetString("/T", $"{t}#{k + 1}");
                if (parent != null) w.Elements["/Parent"] = parent.Reference; else w.Elements.Remove("/Parent");
                siblings.Elements.Add(w.Reference!);
            }
        }
    }

    /// <summary>A one-line appearance in the widget's box, at the /DA font size (auto when 0) and the given alignment.</summary>
    private static void DrawAppearance(PdfDocument doc, PdfDictionary field, PdfDictionary widget, string text, PdfFormFieldAlignment align)
    {
        var r = widget.Elements.GetRectangle("/Rect");
        var m = Regex.Match((Inherited(widget, "/DA") as PdfString)?.Value ?? "", @"([\d.]+)\s+Tf");
        double size = m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out var s) && s > 0 ? s : Math.Min(12, r.Height * 0.7);
        var form = new XForm(doc, new XRect(0, 0, r.Width, r.Height));
        using (var gfx = XGraphics.FromForm(form))
            gfx.DrawString(text, new XFont("DejaVu Sans", size), XBrushes.Black, new XRect(2, 0, r.Width - 4, r.Height),
                align switch { PdfFormFieldAlignment.Center => XStringFormats.Center, PdfFormFieldAlignment.Right => XStringFormats.CenterRight, _ => XStringFormats.CenterLeft });
        // PDFsharp keeps the form XObject of an XForm internal; it is the stream the widget must point at.
        var xobject = (PdfFormXObject)typeof(XForm).GetProperty("PdfForm", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = xobject.Reference;
        widget.Elements["/AP"] = ap;
    }

    private static PdfFormFieldType TypeOf(PdfDictionary f)
    {
        int flags = (Inherited(f, "/Ff") as PdfInteger)?.Value ?? 0;
        return (Inherited(f, "/FT") as PdfName)?.Value switch
        {
            "/Btn" => (flags & 1 << 16) != 0 ? PdfFormFieldType.PushButton : (flags & 1 << 15) != 0 ? PdfFormFieldType.RadioButton : PdfFormFieldType.CheckBox,
            "/Ch" => (flags & 1 << 17) != 0 ? PdfFormFieldType.ComboBox : PdfFormFieldType.ListBox,
            "/Sig" => PdfFormFieldType.Signature,
            _ => PdfFormFieldType.Text,
        };
    }

    private static List<string>? OptionsOf(PdfDictionary field, List<PdfDictionary> widgets) => TypeOf(field) switch
    {
        PdfFormFieldType.CheckBox or PdfFormFieldType.RadioButton => widgets.SelectMany(States).Where(s => s != "Off").Distinct().Append("Off").ToList(),
        PdfFormFieldType.ComboBox or PdfFormFieldType.ListBox => (Inherited(field, "/Opt") as PdfArray)?.Elements.Select(o => Deref(o) switch
        {
            PdfArray pair => (Deref(pair.Elements[0]) as PdfString)?.Value ?? "",
            PdfString s => s.Value,
            _ => "",
        }).ToList() ?? [],
        _ => null,
    };

    /// <summary>The appearance state names of a button widget (e.g. "Yes", "Off").</summary>
    private static IEnumerable<string> States(PdfDictionary widget) =>
        (Deref(widget.Elements.GetDictionary("/AP")?.Elements["/N"]) as PdfDictionary)?.Elements.Keys.Select(k => k.TrimStart('/')) ?? [];

    internal static PdfItem? Inherited(PdfDictionary d, string key)
    {
        for (var x = d; x != null; x = x.Elements.GetDictionary("/Parent"))
            if (x.Elements.ContainsKey(key)) return Deref(x.Elements[key]);
        return null;
    }

    internal static PdfItem? Deref(PdfItem? item) => item is PdfReference r ? r.Value : item;

    private static List<PdfDictionary> Dicts(PdfArray? a) => a?.Elements.Select(Deref).OfType<PdfDictionary>().ToList() ?? [];

    internal static PdfDictionary? FindSignatureWidget(PdfDocument doc, string name) =>
        Fields(doc).FirstOrDefault(e => e.Name == name && TypeOf(e.Field) == PdfFormFieldType.Signature)?.Widgets[0];
}

public static class PdfSignatureImage
{
    /// <summary>Draws the PNG or JPEG, fitted and centred, in the widget box of signature field FieldName.</summary>
    public static byte[] Fill(byte[] pdf, byte[] pngOrJpeg, PdfSignatureImageOptions o)
    {
        using var doc = PdfFormFiller.Open(pdf);
        var widget = PdfFormFiller.FindSignatureWidget(doc, o.FieldName)
            ?? throw new InvalidOperationException($"Signature field \"{o.FieldName}\" not found.");
        var page = doc.Pages.Cast<PdfPage>().FirstOrDefault(p =>
                p.Elements.GetArray("/Annots")?.Elements.Any(a => PdfFormFiller.Deref(a) == widget) == true)
            ?? throw new InvalidOperationException($"Signature field \"{o.FieldName}\" is not on a page.");
        var r = widget.Elements.GetRectangle("/Rect");
        using var image = XImage.FromStream(new MemoryStream(pngOrJpeg));
        double scale = Math.Min(r.Width / image.PointWidth, r.Height / image.PointHeight);
        double w = image.PointWidth * scale, h = image.PointHeight * scale;
        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
            gfx.DrawImage(image, r.X1 + (r.Width - w) / 2, page.Height.Point - r.Y2 + (r.Height - h) / 2, w, h);
        return PdfRewrite.SaveKeepingMetadata(doc, pdf);
    }
}
