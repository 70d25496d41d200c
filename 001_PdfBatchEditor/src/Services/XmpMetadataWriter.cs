/*
 * Builds an XMP packet string from a PdfInfoDict, merging it into an existing XMP packet when that
 * packet parses. Build loads or creates an x:xmpmeta with an rdf:RDF child and picks the first
 * rdf:Description. For each field, it removes every earlier occurrence anywhere in the RDF and
 * then writes the new value as a simple, Alt or Seq property. A blank value only deletes. The
 * result is wrapped in xpacket processing instructions.
 */
using Seltevan.PdfEditor;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace PdfBatchEditor.Services;

public static class XmpMetadataWriter
{
    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace Pdf = "http://ns.adobe.com/pdf/1.3/";

    /// <summary>
    /// The header and trailer wrap the serialised xmpmeta; only their surrounding role matters
    /// here.
    /// </summary>
    private const string PacketHeader = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>";
    private const string PacketTrailer = "<?xpacket end=\"w\"?>";

    public static string Build(string? existingXmp, PdfInfoDict info)
    {
        var xmpmeta = LoadOrCreate(existingXmp);
        // Every branch of LoadOrCreate returns an xmpmeta with a direct rdf:RDF child, so this
        // lookup finds it.
        var rdf = xmpmeta.Element(Rdf + "RDF")!;
        var desc = GetOrCreateDescription(rdf);

        // Subject maps to dc:description, Author to a dc:creator sequence and Creator to
        // xmp:CreatorTool.
        SetAlt(rdf, desc, Dc + "title", info.Title);
        SetAlt(rdf, desc, Dc + "description", info.Subject);
        SetSeq(rdf, desc, Dc + "creator", info.Author);
        SetSimple(rdf, desc, Pdf + "Keywords", info.Keywords);
        SetSimple(rdf, desc, Pdf + "Producer", info.Producer);
        SetSimple(rdf, desc, Xmp + "CreatorTool", info.Creator);
        SetSimple(rdf, desc, Xmp + "CreateDate", FormatDate(info.CreationDate));
        SetSimple(rdf, desc, Xmp + "ModifyDate", FormatDate(info.ModificationDate));

        // Remove the description element entirely if nothing was written into it and it
        // carries no attributes other than namespace declarations and rdf:about.
        if (!desc.HasElements && desc.Attributes().All(a => a.IsNamespaceDeclaration || a.Name == Rdf + "about"))
            desc.Remove();

        // XElement.ToString indents the XML, which sits on its own lines between header and
        // trailer.
        return $"{PacketHeader}\n{xmpmeta}\n{PacketTrailer}";
    }

    /// <summary>
    /// Gives seconds precision plus a numeric offset; a null date gives null, which makes SetSimple
    /// drop the property.
    /// </summary>
    private static string? FormatDate(DateTime? value)
        => value?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    private static XElement LoadOrCreate(string? existingXmp)
    {
        if (!string.IsNullOrWhiteSpace(existingXmp))
        {
            try
            {
                // xpacket instructions around the root parse as processing instructions, so Root
                // is the first element.
                var parsed = XDocument.Parse(existingXmp).Root;
                if (parsed is not null)
                {
                    var existingMeta = parsed.Name == X + "xmpmeta"
                        ? parsed
                        : parsed.Descendants(X + "xmpmeta").FirstOrDefault();

                    if (existingMeta is not null && existingMeta.Element(Rdf + "RDF") is not null)
                        return new XElement(existingMeta);

                    var existingRdf = parsed.Name == Rdf + "RDF"
                        ? parsed
                        : parsed.Descendants(Rdf + "RDF").FirstOrDefault();

                    // An RDF without an xmpmeta wrapper is copied into a new wrapper that declares
                    // the x prefix.
                    if (existingRdf is not null)
                        return new XElement(X + "xmpmeta",
                            new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
                            new XElement(existingRdf));
                }
            }
            catch (XmlException)
            {
                // Fall through to a fresh document; any garbage in the original packet is discarded.
            }
        }

        // Fresh skeleton used for empty, unparseable or unrecognised input.
        return new XElement(X + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
            new XElement(Rdf + "RDF",
                new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName)));
    }

    private static XElement GetOrCreateDescription(XElement rdf)
    {
        // Only the first Description receives new values; the others are only cleared.
        var existing = rdf.Elements(Rdf + "Description").FirstOrDefault();
        if (existing is not null)
            return existing;

        // An empty rdf:about marks the description as applying to the containing document.
        var desc = new XElement(Rdf + "Description", new XAttribute(Rdf + "about", string.Empty));
        rdf.Add(desc);
        return desc;
    }

    // Existing entries for these fields may sit in any Description; strip both a
    // descendant element (`<dc:title>`) and a same-named attribute
    // (`<rdf:Description dc:title="...">`) before re-adding a clean value.
    private static void ClearExisting(XElement rdf, XName name)
    {
        // ToList takes a snapshot, so removing elements does not disturb the enumeration.
        foreach (var el in rdf.Descendants(name).ToList())
            el.Remove();

        // Attribute-form properties are checked only on Descriptions that are direct children of
        // the RDF.
        foreach (var desc in rdf.Elements(Rdf + "Description"))
            desc.Attribute(name)?.Remove();
    }

    private static void SetSimple(XElement rdf, XElement description, XName name, string? value)
    {
        ClearExisting(rdf, name);
        // A null or whitespace value leaves the property absent after clearing.
        if (string.IsNullOrWhiteSpace(value))
            return;

        EnsurePrefix(description, name);
        description.Add(new XElement(name, value));
    }

    private static void SetAlt(XElement rdf, XElement description, XName name, string? value)
    {
        ClearExisting(rdf, name);
        if (string.IsNullOrWhiteSpace(value))
            return;

        EnsurePrefix(description, name);
        // Writes a single x-default entry in a language alternative.
        description.Add(new XElement(name,
            new XElement(Rdf + "Alt",
                new XElement(Rdf + "li",
                    new XAttribute(XNamespace.Xml + "lang", "x-default"),
                    value))));
    }

    private static void SetSeq(XElement rdf, XElement description, XName name, string? value)
    {
        ClearExisting(rdf, name);
        if (string.IsNullOrWhiteSpace(value))
            return;

        EnsurePrefix(description, name);
        // The whole author string becomes one list entry; it is not split into several names.
        description.Add(new XElement(name,
            new XElement(Rdf + "Seq",
                new XElement(Rdf + "li", value))));
    }

    // Declares the dc/xmp/pdf prefix on the Description when that prefix is not yet
    // declared there, so the prefixed element names we serialise are bound.
    private static void EnsurePrefix(XElement description, XName name)
    {
        var ns = name.Namespace;
        if (ns == XNamespace.None)
            return;

        // Names outside these three namespaces rely on whatever declaration already applies.
        string? prefix = ns == Dc ? "dc" : ns == Xmp ? "xmp" : ns == Pdf ? "pdf" : null;
        if (prefix is null)
            return;
        if (description.Attribute(XNamespace.Xmlns + prefix) is null)
            description.SetAttributeValue(XNamespace.Xmlns + prefix, ns.NamespaceName);
    }
}
