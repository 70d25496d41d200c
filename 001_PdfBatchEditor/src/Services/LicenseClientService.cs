/*
 * Tracks the app's license state (licensed, expired, trial, trial expired) by combining online
 * validation through the licensing client SDK with an AES-encrypted local license file and a
 * per-hardware stored trial date. InitializeAsync creates the client, loads the saved license
 * (migrating plaintext, fallback-key or legacy-path files), then validates. Activation and
 * deactivation both end in a fresh validation. Status is recomputed in UpdateLicenseStatusInternal
 * or, on some offline paths, set directly. When the server can't be reached, the cached license
 * expiration, the stored trial date or a newly started offline grace window decides the state.
 * Update notices go through UpdateAvailable and are remembered for CheckForPendingUpdate.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using DraviTra.Client;

namespace PdfBatchEditor.Services;

/// <summary>
/// License management service — wraps DraviTra Client SDK for online validation.
/// </summary>
public class LicenseClientService : ILicenseClientService
{
    /// <summary>
    /// Sent as the product identifier on activate, validate, deactivate and support-ticket calls.
    /// </summary>
    private const string ProductName = "Pdf Batch Editor";
    private const string UpdateUrl = "https://www.vendor.example";
    /// <summary>
    /// Length in days of the offline trial window started when the server is unreachable, no key is
    /// saved and no trial date is stored.
    /// </summary>
    private const int OfflineGraceDays = 7;

    private readonly SettingsService _settingsService;
    private readonly IMessageService _messages;
    /// <summary>
    /// Null until InitializeAsync builds it; members that need it check for null and fall back to
    /// local data or a failure result.
    /// </summary>
    private DraviTraClient? _client;
    private string? _hardwareId;
    private bool _isInitialized;
    /// <summary>
    /// True only for an activated key, either confirmed by the server or kept offline from its
    /// cached expiration; trial users keep it false and rely on _trialExpiration.
    /// </summary>
    private bool _isLicenseValid;
    private DateTime? _licenseExpiration;
    private DateTime? _trialExpiration;
    private string? _licenseEmail;
    private string? _licenseKey;
    private DateTime? _activationDate;
    private string? _serverVersion;
    private string? _minimumRequiredVersion;
    private string[]? _features;
    /// <summary>
    /// Starts as Trial until the first status computation replaces it.
    /// </summary>
    private LicenseStatus _licenseStatus = LicenseStatus.Trial;

    // MUST match the key PdfBulkEditor v1.0.2 used — existing licensed users have
    // their license encrypted with it. Changing this orphans those licenses.
    private const string LicenseKeySecret = "LICENSE_KEY_SECRET_PLACEHOLDER";

    public event EventHandler<string>? UpdateAvailable;
    /// <summary>
    /// The version is stored before the event fires, so a subscriber attached later can still
    /// receive it through CheckForPendingUpdate.
    /// </summary>
    protected virtual void OnUpdateAvailable(string newVersion) { _pendingUpdateVersion = newVersion; UpdateAvailable?.Invoke(this, newVersion); }

    public void CheckForPendingUpdate()
    {
        // Re-raises the last stored version; nothing is cleared, so every call raises it again.
        if (!string.IsNullOrEmpty(_pendingUpdateVersion))
        {
            UpdateAvailable?.Invoke(this, _pendingUpdateVersion);
        }
    }

    public event EventHandler? LicenseStatusChanged;

    public bool IsInitialized => _isInitialized;

    public LicenseClientService(SettingsService settingsService, IMessageService messages)
    {
        _settingsService = settingsService;
        _messages = messages;
    }

    #region ILicenseClientService Implementation

    public async Task InitializeAsync()
    {
        // Makes repeat calls no-ops; the flag is also set when initialization fails, so a failed
        // start is not retried.
        if (_isInitialized) return;

        try
        {
            var options = new DraviTraClientOptions
            {
                BaseUrl = DraviTraCredentials.GetBaseUrl(),
                AccessToken = DraviTraCredentials.GetAccessToken()
            };

            _client = new DraviTraClient(options);
            // Cached here, so GetHardwareId returns this value from now on.
            _hardwareId = _client.GenerateHardwareId();

            // Loading comes first so validation sends the saved key; with no key, validation runs
            // on the trial path.
            await LoadLicenseDataAsync();
            await ValidateLicenseAsync();

            _isInitialized = true;
            LicenseStatusChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _messages.AddWarning($"License initialization failed: {ex.Message}");
            // Set even on failure, so later status updates raise LicenseStatusChanged and
            // InitializeAsync is not re-entered.
            _isInitialized = true;

            // If nothing valid was loaded and no trial date is known, the status is forced to
            // TrialExpired; otherwise it is derived from whatever was loaded.
            if (!_isLicenseValid && _trialExpiration == null)
            {
                _licenseStatus = LicenseStatus.TrialExpired;
                LicenseStatusChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                UpdateLicenseStatusInternal();
            }

            // Fire-and-forget support ticket — report the init failure.
            _ = Task.Run(async () =>
            {
                // Runs on the thread pool and is not awaited. The body carries the hardware id,
                // app version, status flags, exception type, message and stack trace. The ticket
                // returns false without sending when no client exists.
                try
                {
                    string hwId = "(unknown)";
                    // Keeps "(unknown)" if hardware-id generation throws.
                    try { hwId = GetHardwareId(); } catch { }

                    string appVer = GetAppVersion();
                    string subject = $"[InitError] License initialization failed — v{appVer}";
                    string body =
                        $"HardwareId: {hwId}\n" +
                        $"Version: {appVer}\n" +
                        $"Status: {_licenseStatus}\n" +
                        $"HasLicenseKey: {!string.IsNullOrEmpty(_licenseKey)}\n" +
                        $"HasTrialExpiration: {_trialExpiration != null}\n" +
                        $"Error: {ex.GetType().Name}: {ex.Message}\n" +
                        $"StackTrace: {ex.StackTrace}";

                    await SendSupportTicketAsync("init-error@vendor.example", subject, body);
                }
                catch
                {
                    // Must never throw — app is already in degraded mode.
                }
            });
        }
    }

    public async Task<LicenseActivationResult> ActivateLicenseAsync(string activationKey, string email)
    {
        try
        {
            // Blank inputs are rejected with a message before any network call.
            if (string.IsNullOrWhiteSpace(activationKey))
                return new LicenseActivationResult { IsSuccess = false, ErrorMessage = "Activation key is required." };
            if (string.IsNullOrWhiteSpace(email))
                return new LicenseActivationResult { IsSuccess = false, ErrorMessage = "Email address is required." };

            if (_client == null)
                return new LicenseActivationResult { IsSuccess = false, ErrorMessage = "License service not initialized." };

            // Binds the key and email to this machine's hardware id and the running app version.
            var result = await _client.ActivateAsync(activationKey, email, GetHardwareId(), ProductName, GetAppVersion());

            if (!result.Success)
            {
                // An outdated app gets an upgrade message naming the server's minimum version
                // instead of the server's error text.
                if (result.ErrorCode == "version_outdated")
                {
                    return new LicenseActivationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = $"Please upgrade to version {result.MinimumRequiredVersion} before activating."
                    };
                }
                return new LicenseActivationResult
                {
                    IsSuccess = false,
                    ErrorMessage = result.ErrorMessage ?? "Activation failed. Please check your key and try again."
                };
            }

            // Local state changes only after server success. It is saved, then revalidated with
            // notices suppressed, and that validation supplies the returned ExpirationDate.
            _licenseKey = activationKey;
            _licenseEmail = email;
            _activationDate = DateTime.Now;
            await SaveLicenseDataAsync();
            await ValidateLicenseAsync(true);

            return new LicenseActivationResult
            {
                IsSuccess = true,
                ExpirationDate = _licenseExpiration
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown while saving or revalidating, becomes a failed
            // result instead of propagating.
            return new LicenseActivationResult
            {
                IsSuccess = false,
                ErrorMessage = $"Activation failed: {ex.Message}"
            };
        }
    }

    public async Task<bool> ValidateLicenseAsync(bool suppressUpdateNotification = false)
    {
        try
        {
            // Without a client only the stored trial decides; the return is true only for an
            // active trial.
            if (_client == null)
            {
                _isLicenseValid = false;
                LoadTrialFromSecureStorage();
                UpdateLicenseStatusInternal();
                return _licenseStatus == LicenseStatus.Trial;
            }

            var hardwareId = GetHardwareId();
            // The key is sent as null when none is saved, so the server treats this machine as a
            // trial install.
            var (isValid, status, expirationDate, features, serverVersion, minimumRequiredVersion) = await _client.ValidateAsync(
                hardwareId,
                ProductName,
                string.IsNullOrEmpty(_licenseKey) ? null : _licenseKey,
                GetAppVersion());

            _serverVersion = serverVersion;
            _minimumRequiredVersion = minimumRequiredVersion;
            _features = features;

            // An outdated status raises the update with the minimum version; the later check
            // excludes this status, so one validation raises at most one notice.
            if (status == "version_outdated" && !suppressUpdateNotification
                && !string.IsNullOrEmpty(minimumRequiredVersion))
            {
                OnUpdateAvailable(minimumRequiredVersion);
            }

            // For an activated key the server result is used as is, and it is saved so the offline
            // fallback sees the new expiration.
            if (!string.IsNullOrEmpty(_licenseKey))
            {
                // ── Activated user ──
                _isLicenseValid = isValid;
                _licenseExpiration = expirationDate;
                _trialExpiration = null; // No trial for licensed users
                await SaveLicenseDataAsync();
            }
            else
            {
                // ── Trial/Demo user ──
                _isLicenseValid = false;
                _licenseExpiration = null;

                if (expirationDate != null)
                {
                    // The server-issued trial expiration is the trusted source; persist
                    // the remaining days so the trial can be restored offline.
                    _trialExpiration = expirationDate;

                    // Whole days from UTC today, truncated; an expiration 3.5 days away stores 3.
                    // An expiration that is zero days away or past stores nothing and leaves the
                    // earlier stored value.
                    var days = (int)(expirationDate.Value - DateTime.UtcNow.Date).TotalDays;
                    if (days > 0)
                    {
                        TrialStorageService.SetTrialExpiration(hardwareId, days);
                    }
                }
                else
                {
                    // Server sent no expiration — read back the stored trial date.
                    _trialExpiration = TrialStorageService.GetTrialExpiration(hardwareId, clearStaleIfNoCurrent: false);
                }
            }

            // Compared numerically part by part, so server "1.4.0" against running "1.3.9" raises
            // a notice.
            if (!suppressUpdateNotification
                && !string.IsNullOrEmpty(serverVersion)
                && IsVersionGreaterThan(serverVersion, GetAppVersion())
                && status != "version_outdated")
            {
                OnUpdateAvailable(serverVersion);
            }

            UpdateLicenseStatusInternal();
            // An expired license or expired trial returns false.
            return _isLicenseValid || _licenseStatus == LicenseStatus.Trial;
        }
        catch (Exception ex)
        {
            // This classification picks the warning wording and gates the offline grace window
            // below.
            var networkDown = IsNetworkError(ex);

            // Offline/DNS/refused is expected when there's no connection — don't scare the user.
            // Other SDK failures (auth, server error) are real and worth the warning.
            _messages.AddWarning(networkDown
                ? "Couldn't reach the license server (" + ex.Message + "). Check your internet connection or firewall."
                : "License validation failed: " + ex.Message);

            // An offline activated user stays Licensed while the cached expiration is today or
            // later. This path sets status directly and raises no LicenseStatusChanged. A saved
            // key without a cached expiration falls through to the trial checks.
            if (!string.IsNullOrEmpty(_licenseKey) && _licenseExpiration.HasValue &&
                _licenseExpiration.Value >= DateTime.Today)
            {
                _isLicenseValid = true;
                _licenseStatus = LicenseStatus.Licensed;
                return true;
            }

            // Fall back to whatever the last successful server validation left on disk.
            LoadTrialFromSecureStorage();

            // No connection and no stored trial date: start a short offline grace window;
            // the next online launch replaces it with the server-issued date.
            if (networkDown && string.IsNullOrEmpty(_licenseKey) && _trialExpiration == null)
            {
                try
                {
                    // Returns the grace end date, which is shown in short date format.
                    var grace = TrialStorageService.StartOfflineGrace(GetHardwareId(), OfflineGraceDays);
                    _trialExpiration = grace;
                    _messages.AddWarning(
                        $"Running in offline trial mode until {grace:d}. "
                        + "Connect to the internet and restart the app to verify your trial.");
                }
                catch
                {
                    // Never block startup over this; fall through to the normal expired check.
                }
            }

            // Any current trial date, whether stored, from grace or already in memory, keeps the
            // app in Trial and returns true without the status event.
            if (_trialExpiration.HasValue && _trialExpiration.Value >= DateTime.Today)
            {
                _isLicenseValid = false;
                _licenseStatus = LicenseStatus.Trial;
                return true;
            }

            // Reached only when neither a cached license nor a current trial could be kept; status
            // comes from the fields as they now stand.
            UpdateLicenseStatusInternal();

            // Fire-and-forget support ticket — report the exception so we can diagnose
            // the failure.
            _ = Task.Run(async () =>
            {
                // A support ticket is sent only on this path, where validation ends by returning
                // false.
                try
                {
                    string hwId = "(unknown)";
                    try { hwId = GetHardwareId(); } catch { }

                    string appVer = GetAppVersion();
                    string subject = $"[ValidateError] License validation failed — v{appVer}";
                    string body =
                        $"HardwareId: {hwId}\n" +
                        $"Version: {appVer}\n" +
                        $"Status: {_licenseStatus}\n" +
                        $"HasLicenseKey: {!string.IsNullOrEmpty(_licenseKey)}\n" +
                        $"HasTrialExpiration: {_trialExpiration != null}\n" +
                        $"Error: {ex.GetType().Name}: {ex.Message}\n" +
                        $"StackTrace: {ex.StackTrace}";

                    await SendSupportTicketAsync("init-error@vendor.example", subject, body);
                }
                catch
                {
                    // Must never throw — app is already in degraded mode.
                }
            });

            return false;
        }
    }

    // Pull the stored trial expiration back from secure storage. Used when the
    // server is unreachable.
    private void LoadTrialFromSecureStorage()
    {
        try
        {
            var hwId = GetHardwareId();
            // Any failure keeps the in-memory trial date unchanged.
            _trialExpiration = TrialStorageService.GetTrialExpiration(hwId, clearStaleIfNoCurrent: true);
        }
        catch
        {
            // Keep whatever is already in memory rather than erroring the UI.
        }
    }

    // True when the failure is an inability to reach the license server (offline,
    // DNS failure, connection refused, timeout) — as opposed to real SDK/auth errors.
    // Walks the exception chain because the SDK wraps transport errors.
    private static bool IsNetworkError(Exception ex)
    {
        // Walks the whole InnerException chain, so an SDK exception wrapping a SocketException
        // counts as a network error. Any TaskCanceledException counts too, not only timeouts.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is System.Net.Http.HttpRequestException
                || e is System.Net.Sockets.SocketException
                || e is System.Threading.Tasks.TaskCanceledException
                || e is System.TimeoutException)
                return true;
        }
        return false;
    }

    public Task<bool> IsLicenseValidAsync()
    {
        // Returns the cached flag; no validation is performed.
        return Task.FromResult(_isLicenseValid);
    }

    public string GetHardwareId()
    {
        // The cached id wins, then the client's id; the hash fallback below is not cached and is
        // recomputed on every call.
        if (!string.IsNullOrEmpty(_hardwareId))
            return _hardwareId;

        if (_client != null)
        {
            _hardwareId = _client.GenerateHardwareId();
            return _hardwareId;
        }

        // Manual fallback when the client is unavailable
        var machineInfo = $"{Environment.MachineName}-{Environment.ProcessorCount}-{Environment.OSVersion}";
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(machineInfo));
        // A 32-byte hash encodes to 44 Base64 characters ending in '='; keeping the first 32 drops
        // the padding, and '+' and '/' are replaced by letters.
        return Convert.ToBase64String(bytes)[..32].Replace("+", "X").Replace("/", "Y");
    }

    public Task<DateTime?> GetLicenseExpirationDateAsync()
    {
        return Task.FromResult(_licenseExpiration);
    }

    public Task<string> GetLicenseEmailAsync()
    {
        return Task.FromResult(_licenseEmail ?? string.Empty);
    }

    public async Task<bool> DeactivateLicenseAsync()
    {
        try
        {
            // If the server call throws, the catch returns false and local state and files stay
            // untouched.
            if (_client != null && !string.IsNullOrEmpty(_licenseKey))
            {
                // Use smart deactivation: deactivates on server, purges locker only on last instance
                await _client.DeactivateSmartAsync(_licenseKey, GetHardwareId(), ProductName);
            }

            _licenseKey = null;
            _licenseEmail = null;
            _isLicenseValid = false;
            _licenseExpiration = null;
            _activationDate = null;

            // Remove the encrypted license file at BOTH the current and legacy paths,
            // so a deactivated/expired key can't resurface from a leftover legacy file.
            var path = GetLicenseFilePath();
            if (File.Exists(path))
                File.Delete(path);
            var legacyPath = GetLegacyLicenseFilePath();
            // When the license directory falls back to the app data directory, both paths are the
            // same file and only the first delete runs.
            if (File.Exists(legacyPath) && !string.Equals(legacyPath, path, StringComparison.OrdinalIgnoreCase))
                File.Delete(legacyPath);

            // With the key cleared, this runs the trial path and recomputes the status.
            await ValidateLicenseAsync(true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public Task<LicenseDetails?> GetLicenseDetailsAsync()
    {
        // Null unless an activated key is currently valid.
        if (!_isLicenseValid || string.IsNullOrEmpty(_licenseKey))
            return Task.FromResult<LicenseDetails?>(null);

        return Task.FromResult<LicenseDetails?>(new LicenseDetails
        {
            ActivationKey = _licenseKey ?? string.Empty,
            Email = _licenseEmail ?? string.Empty,
            HardwareId = GetHardwareId(),
            ActivationDate = _activationDate ?? DateTime.Now,
            ExpirationDate = _licenseExpiration ?? DateTime.Today.AddYears(1)
        });
    }

    public async Task<bool> SendSupportTicketAsync(string email, string subject, string message)
    {
        try
        {
            // False covers both a missing client and any send failure, so callers cannot tell them
            // apart.
            if (_client == null) return false;
            await _client.SendSupportTicketAsync(ProductName, email, subject, message);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a fixed string when no client exists.
    /// </summary>
    public string GetSdkVersion() => _client?.GetVersion() ?? "0.7.0";
    public string GetAppVersion()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
        }
        catch
        {
            return "1.0.0";
        }
    }

    public string GetUpdateUrl() => UpdateUrl;

    public Task<DateTime?> GetTrialExpirationDateAsync()
    {
        return Task.FromResult(_trialExpiration);
    }

    public LicenseStatus GetLicenseStatus()
    {
        return _licenseStatus;
    }

    public bool IsTrialMode()
    {
        return _licenseStatus == LicenseStatus.Trial;
    }

    public bool IsTrialExpired()
    {
        return _licenseStatus == LicenseStatus.TrialExpired;
    }

    #endregion

    #region Private Helper Methods

    private string? _pendingUpdateVersion;

    /// <summary>
    /// Missing or non-numeric parts count as 0, so "1.2" against "1.2.0" is not greater, while
    /// "1.10" against "1.9" is greater because 10 &gt; 9.
    /// </summary>
    private static bool IsVersionGreaterThan(string version1, string version2)
    {
        if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2))
            return false;

        var v1 = version1.Split('.');
        var v2 = version2.Split('.');

        int maxParts = Math.Max(v1.Length, v2.Length);

        for (int i = 0; i < maxParts; i++)
        {
            int v1Part = (i < v1.Length && int.TryParse(v1[i], out var p1)) ? p1 : 0;
            int v2Part = (i < v2.Length && int.TryParse(v2[i], out var p2)) ? p2 : 0;

            if (v1Part > v2Part) return true;
            if (v1Part < v2Part) return false;
        }

        return false;
    }

    private void UpdateLicenseStatusInternal()
    {
        var previousStatus = _licenseStatus;

        if (_isLicenseValid)
        {
            // A valid license with a past expiration is Expired; with no expiration it is
            // Licensed.
            _licenseStatus = _licenseExpiration.HasValue && _licenseExpiration.Value < DateTime.Today
                ? LicenseStatus.Expired
                : LicenseStatus.Licensed;
        }
        else if (_trialExpiration.HasValue)
        {
            _licenseStatus = _trialExpiration.Value >= DateTime.Today
                ? LicenseStatus.Trial
                : LicenseStatus.TrialExpired;
        }
        else
        {
            // With no valid license and no trial date, the status is TrialExpired.
            _licenseStatus = LicenseStatus.TrialExpired;
        }

        // Before initialization completes only a change raises the event; afterwards every
        // recomputation raises it, even when unchanged.
        if (previousStatus != _licenseStatus || _isInitialized)
        {
            LicenseStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Encrypted license directory under ~/Library/Application Support, falling
    /// back to the app data directory.
    /// </summary>
    private string GetLicenseDirectory()
    {
        try
        {
            // Uses the platform's per-user Application Support folder with a fixed subfolder, and
            // falls back to the app data directory when the lookup throws or yields no path.
            var baseDirs = Foundation.NSFileManager.DefaultManager.GetUrls(
                Foundation.NSSearchPathDirectory.ApplicationSupportDirectory,
                Foundation.NSSearchPathDomain.User);
            var baseDir = baseDirs.Length > 0 ? baseDirs[0].Path : null;
            if (!string.IsNullOrEmpty(baseDir))
                return Path.Combine(baseDir, "Seltevan,LLC", "PdfBulkEditor");
        }
        catch
        {
            // NSFileManager unavailable — fall through.
        }
        return _settingsService.GetAppDataDirectory();
    }

    // MUST stay at the PdfBulkEditor v1.0.2 location — existing licensed users'
    // .dat lives at that path; moving it would orphan licenses.
    private string GetLicenseFilePath()
    {
        return Path.Combine(GetLicenseDirectory(), "license.dat");
    }

    // Legacy file-based path, kept so an existing license written before this
    // folder moved is still migrated on first launch.
    private string GetLegacyLicenseFilePath()
    {
        // It can equal the current path when the license directory fell back to the app data
        // directory, hence the case-insensitive equality checks wherever both are touched.
        return Path.Combine(_settingsService.GetAppDataDirectory(), "license.dat");
    }

    private async Task LoadLicenseDataAsync()
    {
        try
        {
            var licenseFile = GetLicenseFilePath();
            var legacyFile = GetLegacyLicenseFilePath();
            string? decryptedContent = null;
            // Set when the data is plaintext, read with the fallback key, or found only at the
            // legacy path, so it gets rewritten under the primary key.
            bool needsMigration = false;

            if (File.Exists(licenseFile))
            {
                var encrypted = await File.ReadAllTextAsync(licenseFile);
                // Yields null for text that is not Base64 or that no key decrypts into
                // '|'-separated fields.
                decryptedContent = TryDecryptLicense(encrypted, out var usedLegacyKey);
                if (decryptedContent == null)
                {
                    // Old licenses stored plaintext "key|email|..." — auto-migrate by re-encrypting.
                    if (encrypted.Contains('|'))
                    {
                        // Plaintext content is accepted as long as it contains the separator.
                        decryptedContent = encrypted;
                        needsMigration = true;
                    }
                }
                else if (usedLegacyKey)
                    needsMigration = true;
            }
            else if (File.Exists(legacyFile) && !string.Equals(legacyFile, licenseFile, StringComparison.OrdinalIgnoreCase))
            {
                // One-time migration: license was written to the old ApplicationData
                // path. Read it here; it gets re-encrypted to the license dir
                // immediately and the old file removed once that re-encryption verifies.
                decryptedContent = await File.ReadAllTextAsync(legacyFile);
                // Legacy content is taken as plaintext; if it doesn't split into at least four
                // fields, no key is set and nothing is migrated.
                needsMigration = true;
            }

            // With no usable file the in-memory fields are left as they were.
            if (string.IsNullOrEmpty(decryptedContent))
                return;

            var parts = decryptedContent.Split('|');
            // The layout is key|email|expiration|activation; fewer than four fields are ignored,
            // and a date that won't parse becomes null.
            if (parts.Length >= 4)
            {
                _licenseKey = parts[0];
                _licenseEmail = parts[1];
                _licenseExpiration = DateTime.TryParse(parts[2], out var expDate) ? expDate : null;
                _activationDate = DateTime.TryParse(parts[3], out var actDate) ? actDate : null;
            }

            // Migrate to the license dir (or upgrade the cipher); the legacy
            // file is removed only once the re-encryption verifies.
            if (needsMigration && !string.IsNullOrEmpty(_licenseKey))
            {
                // Rewrites the file under the primary key. The legacy file is deleted only if a
                // read-back with that key returns the same license key.
                await SaveLicenseDataAsync();
                if (await VerifyEncryptedLicenseAsync(licenseFile)
                    && File.Exists(legacyFile)
                    && !string.Equals(legacyFile, licenseFile, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete leaves the legacy file, and the next load still prefers the
                    // current file.
                    try { File.Delete(legacyFile); } catch { /* non-fatal */ }
                }
            }
        }
        catch
        {
            // Ignore read errors
        }
    }

    private async Task SaveLicenseDataAsync()
    {
        try
        {
            var licenseFile = GetLicenseFilePath();

            // An empty key deletes the file instead, so a cleared license leaves nothing to
            // reload.
            if (!string.IsNullOrEmpty(_licenseKey))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(licenseFile)!);

                // Dates use round-trip "O" format so LoadLicenseDataAsync can parse them back; a
                // null date becomes an empty field and reloads as null.
                var content = $"{_licenseKey}|{_licenseEmail}|{_licenseExpiration:O}|{_activationDate:O}";
                var encrypted = EncryptLicense(content);
                await File.WriteAllTextAsync(licenseFile, encrypted);
            }
            else
            {
                // Removing the activation key — delete the encrypted license file.
                if (File.Exists(licenseFile))
                    File.Delete(licenseFile);
            }
        }
        catch
        {
            // Ignore write errors
        }
    }

    private async Task<bool> VerifyEncryptedLicenseAsync(string licenseFile)
    {
        try
        {
            if (!File.Exists(licenseFile))
                return false;

            var encryptedContent = await File.ReadAllTextAsync(licenseFile);
            var decryptedContent = TryDecryptLicense(encryptedContent, out var usedLegacyKey);
            // A file readable only with the fallback key counts as not verified, so the legacy
            // copy is kept.
            if (usedLegacyKey || string.IsNullOrEmpty(decryptedContent))
                return false;

            var parts = decryptedContent.Split('|');
            // Only the key field is compared; email and dates are not checked.
            return parts.Length >= 1 && parts[0] == _licenseKey;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// AES key candidates — the same two keys PdfBulkEditor v1.0.2
    /// shipped (secret-derived first, machine-derived fallback). Existing
    /// licensed users have license.dat encrypted with key[0].
    /// </summary>
    private static byte[][] LicenseKeys() => new[]
    {
        Sha256(LicenseKeySecret),
        Sha256("PdfBatchEditor.License.v1.0." + Environment.MachineName + "." + Environment.UserName),
    };

    /// <summary>
    /// SHA-256 output is 32 bytes, exactly an AES-256 key.
    /// </summary>
    private static byte[] Sha256(string s)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
    }

    // AES-256-CBC, zero IV, SHA-256-derived keys — identical to v1.0.2 so old
    // license files decrypt and new ones remain readable by the old build.
    private static string EncryptLicense(string plainText)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        using var aes = Aes.Create();
        // Writing always uses the first candidate; the second is only ever tried when reading. The
        // IV is 16 zero bytes, one AES block.
        aes.Key = LicenseKeys()[0];
        aes.IV = new byte[16];

        using var ms = new MemoryStream();
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            cs.Write(plainBytes, 0, plainBytes.Length);
            // Writes the final padded block before the stream's bytes are read out.
            cs.FlushFinalBlock();
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    // Tries every key candidate; a successful decrypt must contain the '|'
    // field separator — padding validation alone can pass with a wrong key.
    private static string? TryDecryptLicense(string encryptedBase64, out bool usedLegacyKey)
    {
        usedLegacyKey = false;
        byte[] encryptedBytes;
        // Text that is not Base64, such as a plaintext license, returns null here.
        try { encryptedBytes = Convert.FromBase64String(encryptedBase64); }
        catch { return null; }

        var keys = LicenseKeys();
        for (int i = 0; i < keys.Length; i++)
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = keys[i];
                aes.IV = new byte[16];
                using var ms = new MemoryStream(encryptedBytes);
                using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
                using var sr = new StreamReader(cs);
                var text = sr.ReadToEnd();
                // A wrong key can occasionally pass padding and yield garbage; requiring the
                // separator rejects that and moves on to the next key.
                if (!text.Contains('|'))
                    continue;
                // Index 1 is the fallback key, which makes the caller re-encrypt the file.
                usedLegacyKey = (i != 0);
                return text;
            }
            catch
            {
                // Wrong key (padding/corruption) — try the next candidate.
            }
        }
        return null;
    }

    #endregion
}
