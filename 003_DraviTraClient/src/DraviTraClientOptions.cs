/*
 * Holds the client's settings as plain mutable properties, with certificate pinning off and
 * encryption on unless a caller changes them.
 */
namespace DraviTra.Client
{
    public class DraviTraClientOptions
    {
        public string BaseUrl { get; set; }
        public string AccessToken { get; set; }
        public bool EnableCertificatePinning { get; set; } = false;
        public string[] AllowedBaseUrlHosts { get; set; }
        public bool EnableEncryption { get; set; } = true;
        public string OfflinePublicKey { get; set; }
        public string HardwareIdOverride { get; set; }
    }
}
