/*
 * Talks to a licence server and checks licences without one. Every online call goes through
 * SendAsync, which joins BaseUrl and a path, adds the bearer token, sends the anonymous object as
 * JSON and reads the reply into a private response class. ValidateSmartAsync and
 * DeactivateSmartAsync catch HttpRequestException and fall back: the first to ValidateOffline, the
 * second to a local-only success. SendAsync throws that exception itself when no address is set,
 * and HttpClient throws it when the server cannot be reached. ValidateOffline uses no network; it
 * verifies an RSA signature against the configured PEM key. WithBaseUrl returns a new client and
 * leaves this one unchanged.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DraviTra.Client
{
    /// <summary>
    /// Licence-server client: JSON over HTTP against <see cref="DraviTraClientOptions.BaseUrl"/>, the
    /// access token as a bearer header. No server reachable (or no address set) surfaces as
    /// <see cref="HttpRequestException"/>; a server that answers with an error is reported in the
    /// result where the result can carry it, otherwise as <see cref="InvalidOperationException"/>.
    /// </summary>
    public class DraviTraClient : IDraviTraClient
    {
        /// <summary>
        /// Web defaults write camelCase names and read case-insensitively, so "errorMessage" fills
        /// ErrorMessage; the same options serve request bodies, replies and the offline payload.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly DraviTraClientOptions _options;
        /// <summary>
        /// A request slower than 30 seconds ends in TaskCanceledException, not
        /// HttpRequestException, so the smart methods do not fall back offline for it.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public DraviTraClient(DraviTraClientOptions options)
        {
            _options = options;
        }

        public string GetVersion()
        {
            var v = typeof(DraviTraClient).Assembly.GetName().Version!;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }

        /// <summary>
        /// The override when set; otherwise a hash of machine and user name, the same on every run.
        /// </summary>
        public string GenerateHardwareId()
        {
            // An empty override counts as unset.
            if (!string.IsNullOrEmpty(_options.HardwareIdOverride))
                return _options.HardwareIdOverride;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}"));
            // Keeps the first 16 of 32 hash bytes as 32 uppercase hex characters; another user
            // account on the same machine gets a different id.
            return Convert.ToHexString(hash, 0, 16);
        }

        /// <summary>
        /// With requireSuccess false, an error reply with a JSON body becomes the result, so
        /// ErrorCode and ErrorMessage reach the caller instead of an exception.
        /// </summary>
        public Task<ActivationResult> ActivateAsync(string activationKey, string email, string hardwareId, string productName, string version = null)
            => SendAsync<ActivationResult>(HttpMethod.Post, "activate", new { activationKey, email, hardwareId, productName, version }, false);

        /// <summary>
        /// An error reply in JSON that has no isValid field reads as false.
        /// </summary>
        public async Task<bool> ValidateAsync(string activationKey, string hardwareId)
            => (await SendAsync<ValidateResponse>(HttpMethod.Post, "validate", new { activationKey, hardwareId }, false)).IsValid;

        /// <summary>
        /// With a null key the server validates the trial of this hardware id; expirationDate is then the trial end.
        /// </summary>
        public async Task<(bool isValid, string status, DateTime? expirationDate, string[] features, string serverVersion, string minimumRequiredVersion)> ValidateAsync(
            string hardwareId, string productName, string activationKey, string version)
        {
            // A null key is still sent, as a JSON null, because the Web defaults do not skip null
            // properties.
            var r = await SendAsync<ValidateResponse>(HttpMethod.Post, "validate", new { hardwareId, productName, activationKey, version }, false);
            return (r.IsValid, r.Status, r.ExpirationDate, r.Features, r.ServerVersion, r.MinimumRequiredVersion);
        }

        public async Task<bool> DeactivateAsync(string activationKey, string hardwareId, string productName)
            => (await SendAsync<DeactivationResult>(HttpMethod.Post, "deactivate", new { activationKey, hardwareId, productName }, false)).Success;

        /// <summary>
        /// requireSuccess is true, so any error status throws InvalidOperationException; a reply
        /// without activationKey returns null.
        /// </summary>
        public async Task<string> GenerateActivationKeyAsync(string productName, string email, int? planId = null, int? validityDays = null)
            => (await SendAsync<KeyResponse>(HttpMethod.Post, "keys", new { productName, email, planId, validityDays }, true)).ActivationKey;

        /// <summary>
        /// The reply is parsed as a JsonElement and then dropped; this call only fails or succeeds.
        /// </summary>
        public Task SendSupportTicketAsync(string productName, string email, string subject, string message)
            => SendAsync<JsonElement>(HttpMethod.Post, "support/tickets", new { productName, email, subject, message }, true);

        /// <summary>
        /// Escaping keeps a key containing '/' or '?' inside one path segment; a reply without
        /// features gives an empty string.
        /// </summary>
        public async Task<string> GetLicensedFeaturesCsvAsync(string activationKey)
            => (await SendAsync<FeaturesResponse>(HttpMethod.Get, $"licenses/{Uri.EscapeDataString(activationKey)}/features", null, true)).Features ?? string.Empty;

        public Task<SeatUsage> GetSeatUsageAsync(string activationKey)
            => SendAsync<SeatUsage>(HttpMethod.Get, $"licenses/{Uri.EscapeDataString(activationKey)}/seats", null, true);

        public IDraviTraClient WithBaseUrl(string baseUrl)
        {
            // A relative or malformed address throws UriFormatException here. Only the host is
            // checked, not the scheme, port or path, and a null allow-list accepts any host.
            var host = new Uri(baseUrl).Host;
            if (_options.AllowedBaseUrlHosts != null && !_options.AllowedBaseUrlHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"Host '{host}' is not an allowed licence server host.", nameof(baseUrl));
            // Every option except BaseUrl is carried over.
            return new DraviTraClient(new DraviTraClientOptions
            {
                BaseUrl = baseUrl,
                AccessToken = _options.AccessToken,
                EnableCertificatePinning = _options.EnableCertificatePinning,
                AllowedBaseUrlHosts = _options.AllowedBaseUrlHosts,
                EnableEncryption = _options.EnableEncryption,
                OfflinePublicKey = _options.OfflinePublicKey,
                HardwareIdOverride = _options.HardwareIdOverride
            });
        }

        /// <summary>
        /// An offline code is base64(JSON payload) + "." + base64(RSA SHA-256 signature of the payload),
        /// checked against the PEM key in <see cref="DraviTraClientOptions.OfflinePublicKey"/>.
        /// </summary>
        public OfflineValidationResult ValidateOffline(string offlineCode, string hardwareId)
        {
            try
            {
                // Checked before any parsing, so a missing key gets its own message.
                if (string.IsNullOrEmpty(_options.OfflinePublicKey))
                    return new OfflineValidationResult { ErrorMessage = "No offline public key is set." };
                // Base64 has no '.', so a well-formed code splits into exactly two parts; Split
                // always returns at least one.
                var parts = offlineCode.Split('.');
                var payload = Convert.FromBase64String(parts[0]);
                using var rsa = RSA.Create();
                rsa.ImportFromPem(_options.OfflinePublicKey);
                // The length test runs before parts[1] is read, so a code without a dot is
                // rejected rather than throwing; three or more parts are rejected as well. Padding
                // and hash must match the signer: PKCS#1 v1.5 with SHA-256.
                if (parts.Length != 2 || !rsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return new OfflineValidationResult { ErrorMessage = "The offline code's signature is not valid." };
                // The payload is parsed only after its signature checks out.
                var code = JsonSerializer.Deserialize<OfflineCode>(payload, Json)!;
                // A null ExpirationDate makes the lifted '<' false, so such a code never counts as
                // expired. HardwareMismatch compares ordinally, so ids that differ only in letter
                // case do not match.
                var result = new OfflineValidationResult
                {
                    ProductName = code.ProductName,
                    ProductId = code.ProductId,
                    ExpirationDate = code.ExpirationDate,
                    Email = code.Email,
                    Features = code.Features,
                    Version = code.Version,
                    IsExpired = code.ExpirationDate < DateTime.UtcNow,
                    HardwareMismatch = !string.Equals(code.HardwareId, hardwareId, StringComparison.Ordinal)
                };
                result.IsValid = !result.IsExpired && !result.HardwareMismatch;
                // When both checks fail, the expiry message wins.
                result.ErrorMessage = result.IsExpired ? "The offline licence has expired." : result.HardwareMismatch ? "The offline code belongs to another machine." : null;
                return result;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is CryptographicException || ex is JsonException)
            {
                // Only the listed exception types are turned into a result; FormatException comes
                // from bad base64, ArgumentException from a bad PEM. Anything else propagates.
                return new OfflineValidationResult { ErrorMessage = $"The offline code cannot be read: {ex.Message}" };
            }
        }

        public async Task<SmartValidationResult> ValidateSmartAsync(string activationKeyOrOfflineCode, string hardwareId, string productName = null)
        {
            try
            {
                // The string goes to the server as activationKey even when it is an offline code.
                // Only a transport failure falls back, so a server answer of invalid is final.
                var r = await SendAsync<ValidateResponse>(HttpMethod.Post, "validate", new { hardwareId, productName, activationKey = activationKeyOrOfflineCode }, false);
                return new SmartValidationResult
                {
                    IsValid = r.IsValid, Status = r.Status ?? string.Empty, ExpirationDate = r.ExpirationDate, Features = r.Features,
                    ErrorMessage = r.ErrorMessage, ProductName = productName, ServerVersion = r.ServerVersion, MinimumRequiredVersion = r.MinimumRequiredVersion
                };
            }
            catch (HttpRequestException)
            {
                // An InvalidOperationException from an error status without a JSON body is not
                // caught here and reaches the caller.
                var o = ValidateOffline(activationKeyOrOfflineCode, hardwareId);
                // Status is "offline" only for a valid code; ServerVersion and
                // MinimumRequiredVersion stay null on this path.
                return new SmartValidationResult
                {
                    IsValid = o.IsValid, Status = o.IsValid ? "offline" : string.Empty, ExpirationDate = o.ExpirationDate, Features = o.Features,
                    WasOffline = true, ErrorMessage = o.ErrorMessage, ProductName = o.ProductName ?? productName
                };
            }
        }

        /// <summary>
        /// Without a server the local deactivation still succeeds; ServerNotified then stays false.
        /// </summary>
        public async Task<DeactivationResult> DeactivateSmartAsync(string activationKeyOrOfflineCode, string hardwareId, string productName)
        {
            try
            {
                var r = await SendAsync<DeactivationResult>(HttpMethod.Post, "deactivate", new { activationKey = activationKeyOrOfflineCode, hardwareId, productName }, false);
                // ServerNotified is true whenever the server answered, even when it reports
                // Success false.
                return new DeactivationResult { Success = r.Success, ServerNotified = true, ErrorMessage = r.ErrorMessage };
            }
            catch (HttpRequestException ex)
            {
                // The transport error's message is kept so the caller can show why the server was
                // not told.
                return new DeactivationResult { Success = true, ServerNotified = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Sends one request. An error response is read as T when the body is JSON and
        /// <paramref name="requireSuccess"/> is false; otherwise it throws with the server's message.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, bool requireSuccess)
        {
            // HttpRequestException, not another type, so the smart methods treat a missing address
            // like an unreachable server.
            if (string.IsNullOrWhiteSpace(_options.BaseUrl))
                throw new HttpRequestException("No licence server address is set.");
            // Trimming the trailing slashes first gives exactly one slash: a base ending in
            // "/api/" plus "activate" becomes ".../api/activate".
            using var request = new HttpRequestMessage(method, _options.BaseUrl.TrimEnd('/') + "/" + path);
            if (!string.IsNullOrEmpty(_options.AccessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.AccessToken);
            if (body != null)
                request.Content = JsonContent.Create(body, options: Json);

            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // Only a leading '{' counts as JSON, so an array or a plain-text body is treated as
            // not JSON.
            var isJson = text.TrimStart().StartsWith("{");
            // A success reply is always deserialized. An error reply is deserialized only if its
            // body is JSON and requireSuccess is false; every other error reply throws.
            if (!response.IsSuccessStatusCode && (requireSuccess || !isJson))
            {
                var message = isJson ? JsonSerializer.Deserialize<ErrorResponse>(text, Json)?.ErrorMessage : null;
                // Without a JSON errorMessage the text falls back to the status, for example
                // "Licence server answered 503 Service Unavailable.".
                throw new InvalidOperationException(message ?? $"Licence server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
            // A success reply that is not JSON parses as "{}", which gives a T with default
            // properties.
            return JsonSerializer.Deserialize<T>(isJson ? text : "{}", Json)!;
        }

        private class ErrorResponse
        {
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Inherits ErrorMessage so ValidateSmartAsync can pass on the server's message.
        /// </summary>
        private class ValidateResponse : ErrorResponse
        {
            public bool IsValid { get; set; }
            public string Status { get; set; }
            public DateTime? ExpirationDate { get; set; }
            public string[] Features { get; set; }
            public string ServerVersion { get; set; }
            public string MinimumRequiredVersion { get; set; }
        }

        private class KeyResponse
        {
            public string ActivationKey { get; set; }
        }

        private class FeaturesResponse
        {
            public string Features { get; set; }
        }

        private class OfflineCode
        {
            public string ProductName { get; set; }
            public int ProductId { get; set; }
            public DateTime? ExpirationDate { get; set; }
            public string Email { get; set; }
            public string[] Features { get; set; }
            public string Version { get; set; }
            public string HardwareId { get; set; }
        }
    }
}
