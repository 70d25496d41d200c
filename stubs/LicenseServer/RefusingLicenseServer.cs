// Stands in for the licence server behind DraviTra.Client: listens on 127.0.0.1 only and refuses
// every request (activation, validation, deactivation, keys, support tickets) with an error message.
using System.Net;
using System.Text.Json;

namespace LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Starts answering on http://127.0.0.1:<paramref name="port"/>/.</summary>
    public RefusingLicenseServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var message = $"Refused: {context.Request.HttpMethod} {context.Request.Url?.AbsolutePath}. This licence server stand-in activates, validates, deactivates and accepts nothing.";
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                success = false,
                isValid = false,
                status = "refused",
                errorCode = "refused",
                errorMessage = message
            });
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
