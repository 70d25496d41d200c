namespace PdfBatchEditor.Services;

/// <summary>
/// Licence server address and access token, read from the environment variables
/// PDFBATCHEDITOR_LICENSE_URL and PDFBATCHEDITOR_LICENSE_TOKEN. Unset, the client finds no server.
/// </summary>
public static class DraviTraCredentials
{
    public static string? GetBaseUrl() => Environment.GetEnvironmentVariable("PDFBATCHEDITOR_LICENSE_URL");

    public static string? GetAccessToken() => Environment.GetEnvironmentVariable("PDFBATCHEDITOR_LICENSE_TOKEN");
}
