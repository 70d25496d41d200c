// Replacement of the PDF SDK Seltevan.PdfEditor: password encryption and decryption, done by PDFsharp
// (AES-256 standard security handler); PdfPig copies the pages when only the user password is known.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Writer;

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
        catch (PdfReaderException) when (OpensWithUserPassword(pdf, password))
        {
            // PDFsharp asks for the owner password to modify; with the user password copy the pages.
            using var src = UglyToad.PdfPig.PdfDocument.Open(pdf, new UglyToad.PdfPig.ParsingOptions { Password = password });
            using var builder = new PdfDocumentBuilder();
            for (int p = 1; p <= src.NumberOfPages; p++)
                builder.AddPage(src, p);
            return builder.Build();
        }
    }

    private static bool OpensWithUserPassword(byte[] pdf, string password)
    {
        try
        {
            using var _ = UglyToad.PdfPig.PdfDocument.Open(pdf, new UglyToad.PdfPig.ParsingOptions { Password = password });
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static byte[] Save(PdfDocument doc)
    {
        var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
