namespace DraviTra.Client
{
    /// <summary>
    /// Result of an activation request; the strings stay null unless the server sends them.
    /// </summary>
    public class ActivationResult
    {
        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string MinimumRequiredVersion { get; set; }
    }
}
