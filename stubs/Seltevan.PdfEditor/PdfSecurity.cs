// Replacement of the PDF SDK Seltevan.PdfEditor: password encryption and decryption, done by PDFsharp
// (AES-256 standard security handler); with only the user password the pages are copied out.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Seltevan.PdfEditor;

/// <summary>What a user who opens the file with the user password may do.</summary>
[Flags]
public enum PdfPermissions
{
    None = 0,
    Print = 1,
    ModifyContents = 2,
    CopyText = 4,
    AddAnnotations = 8,
    FillForms = 16,
    PrintHighQuality = 32
}

public class PdfEncryptOptions
{
    public string? UserPassword { get; set; }
    public string? OwnerPassword { get; set; }
    public PdfPermissions Permissions { get; set; }
}

public static class PdfSecurity
{
    /// <summary>Returns the PDF encrypted with the user/owner passwords and permissions.</summary>
    public static byte[] Encrypt(byte[] pdf, PdfEncryptOptions o)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        var s = doc.SecuritySettings;
        s.UserPassword = o.UserPassword ?? string.Empty;
        s.OwnerPassword = o.OwnerPassword ?? string.Empty;
        s.PermitPrint = o.Permissions.HasFlag(PdfPermissions.Print);
        s.PermitModifyDocument = o.Permissions.HasFlag(PdfPermissions.ModifyContents);
        s.PermitAssembleDocument = o.Permissions.HasFlag(PdfPermissions.ModifyContents);
        s.PermitExtractContent = o.Permissions.HasFlag(PdfPermissions.CopyText);
        s.PermitAnnotations = o.Permissions.HasFlag(PdfPermissions.AddAnnotations);
        s.PermitFormsFill = o.Permissions.HasFlag(PdfPermissions.FillForms);
        s.PermitFullQualityPrint = o.Permissions.HasFlag(PdfPermissions.PrintHighQuality);
        doc.SecurityHandler.SetEncryptionToV5();
        return Save(doc);
    }

    /// <summary>Opens the PDF with the user or owner password and returns it unencrypted; throws on a wrong password.</summary>
    public static byte[] Decrypt(byte[] pdf, string password)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf), password, PdfDocumentOpenMode.Modify);
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            return Save(doc);
        }
        catch (PdfReaderException)
        {
            // PDFsharp asks for the owner password to modify; with the user password the pages are copied.
            using var src = PdfReader.Open(new MemoryStream(pdf), password, PdfDocumentOpenMode.Import);
            using var output = new PdfDocument();
            foreach (var page in src.Pages)
                output.AddPage(page);
            return Save(output);
        }
    }

    /// <summary>Saves with every stream Flate-compressed by <see cref="PdfRewrite.ZipStreams"/>: PDFsharp's own Flate
    /// output lacks the final block (qpdf warns), so it compresses nothing, and the streams it adds while saving
    /// (embedded fonts), if any, are compressed in a second pass over the saved file (not needed for encryption, which draws nothing).</summary>
    internal static byte[] Save(PdfDocument doc, bool again = true)
    {
        // Without this PDFsharp adds a /Group to every page it writes.
        doc.Options.ColorMode = PdfColorMode.Undefined;
        doc.Options.NoCompression = true;
        doc.Options.CompressContentStreams = false;
        PdfRewrite.ZipStreams(doc);
        var ms = new MemoryStream();
        doc.Save(ms, false);
        if (!again || doc.SecuritySettings.IsEncrypted || !PdfRewrite.Unzipped(doc).Any())
            return ms.ToArray();
        using var saved = PdfReader.Open(ms, PdfDocumentOpenMode.Modify);
        return Save(saved, false);
    }
}
