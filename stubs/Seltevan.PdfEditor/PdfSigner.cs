// Replacement of the PDF SDK Seltevan.PdfEditor: PKCS#7 (CMS, SHA-256) digital signatures with a PFX
// certificate, through PDFsharp's DigitalSignatureHandler; visible on page 1 or invisible.
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace Seltevan.PdfEditor;

public class PdfSignOptions
{
    /// <summary>Certificate with its private key; the caller owns and disposes it.</summary>
    public X509Certificate2 Certificate { get; set; } = null!;
    public string Reason { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public bool Visible { get; set; }
}

public static class PdfSigner
{
    public static byte[] Sign(byte[] pdf, PdfSignOptions o)
    {
        PdfFonts.Ensure();
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        DigitalSignatureHandler.ForDocument(doc, new PdfSharpDefaultSigner(o.Certificate, PdfMessageDigestType.SHA256, null),
            new DigitalSignatureOptions
            {
                Reason = o.Reason,
                Location = o.Location,
                PageIndex = 0,
                // An empty rectangle gives an invisible signature.
                Rectangle = o.Visible ? new XRect(36, 36, 220, 60) : new XRect(0, 0, 0, 0),
            });
        var ms = new MemoryStream();
        // PDFsharp writes a new XMP packet on every save; a PDF/A input keeps its identification.
        if (PdfAConverter.Identification(doc) is { } id) PdfAConverter.SaveAsPdfA(doc, ms, id.Part, id.Conformance);
        else doc.Save(ms);
        return ms.ToArray();
    }
}
