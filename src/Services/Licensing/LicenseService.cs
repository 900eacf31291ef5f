/*
 * Manages whether this installation may run, in either trial or paid mode, by posting JSON
 * requests to a license server and keeping the returned signed token and its result in the shared
 * license settings. Each request-making operation runs under one semaphore, so only one request
 * and one settings update happen at a time. The online path accepts a response only if it
 * succeeded, carries a token that passes the verifier, names this installation and the requested
 * mode, and has not expired. When the server is unreachable or overloaded, validate and heartbeat
 * calls fall back to re-checking the stored token within a grace window counted from the last
 * online validation. Every outcome sets LastStatus, saves settings and raises AccessChanged.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;

namespace AsteriskCallerPopup.Services.Licensing;

/// <summary>
/// Owns an HttpClient and a semaphore, and Dispose releases both, so an instance should live as
/// long as the app needs licensing calls.
/// </summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>
    /// These mode strings are stored in EntitlementMode and compared case-insensitively. ModeNone
    /// is the value ClearActivationState resets to.
    /// </summary>
    public const string ModeNone = "none";
    public const string ModeTrial = "trial";
    public const string ModePaid = "paid";

    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json;
    private readonly LicenseTokenVerifier _tokenVerifier;
    /// <summary>
    /// With a count of one this serializes operations. The private helpers run while a caller
    /// already holds it, and SemaphoreSlim is not reentrant, so starting one public operation from
    /// inside another would wait forever.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    /// <summary>
    /// Raised from inside the locked section, so handlers run before the lock is released and
    /// before the awaiting caller resumes.
    /// </summary>
    public event EventHandler<LicenseCheckResult>? AccessChanged;

    public LicenseService(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
        // Trimming and re-adding one slash makes the relative endpoints append to the configured
        // path instead of replacing its last segment. For example, a server path "/lic" becomes
        // "/lic/" and then "/lic/api/v1/trial/start". Requests that exceed the 12-second timeout
        // end in SendAsync's timeout branch.
        _http = new HttpClient
        {
            BaseAddress = new Uri(settings.Current.License.ServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(12)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MiteVio/1.0.6");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        _tokenVerifier = new LicenseTokenVerifier(log);
        // Makes sure an InstallationId exists before any request. It is not saved here, only by
        // the next operation that calls SaveAsync.
        EnsureInstallationIdentity();
    }

    /// <summary>
    /// Picks one operation from the stored state. If a key is present, an activated paid state with
    /// a token is validated, and anything else is activated. For example, a key entered while the
    /// stored mode is still trial leads to activation. With no key, an activated trial with a token
    /// is validated, and otherwise a trial is started.
    /// </summary>
    public async Task<LicenseCheckResult> CheckStartupAsync(CancellationToken cancellationToken = default)
    {
        var cfg = _settings.Current.License;
        if (!string.IsNullOrWhiteSpace(cfg.LicenseKey))
        {
            if (cfg.IsActivated && string.Equals(cfg.EntitlementMode, ModePaid, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(cfg.LicenseToken))
            {
                return await ValidateAsync(cancellationToken);
            }

            return await ActivateAsync(cancellationToken);
        }

        if (cfg.IsActivated && string.Equals(cfg.EntitlementMode, ModeTrial, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(cfg.LicenseToken))
        {
            return await ValidateTrialAsync(cancellationToken);
        }

        return await StartTrialAsync(cancellationToken);
    }

    /// <summary>
    /// The endpoint wrappers differ only in their flags. The first-time calls (start and activate)
    /// send device details and need the server. Validate and heartbeat may fall back offline. Only
    /// the paid calls send the license key.
    /// </summary>
    public Task<LicenseCheckResult> StartTrialAsync(CancellationToken cancellationToken = default)
        => ExecuteOnlineOperationAsync("api/v1/trial/start", includeDeviceDetails: true, allowOfflineFallback: false, requestedMode: ModeTrial, includeLicenseKey: false, cancellationToken);

    public Task<LicenseCheckResult> ValidateTrialAsync(CancellationToken cancellationToken = default)
        => ExecuteOnlineOperationAsync("api/v1/trial/validate", includeDeviceDetails: false, allowOfflineFallback: true, requestedMode: ModeTrial, includeLicenseKey: false, cancellationToken);

    public Task<LicenseCheckResult> TrialHeartbeatAsync(CancellationToken cancellationToken = default)
        => ExecuteOnlineOperationAsync("api/v1/trial/heartbeat", includeDeviceDetails: false, allowOfflineFallback: true, requestedMode: ModeTrial, includeLicenseKey: false, cancellationToken);

    public Task<LicenseCheckResult> ActivateAsync(CancellationToken cancellationToken = default)
        => ExecuteOnlineOperationAsync("api/v1/license/activate", includeDeviceDetails: true, allowOfflineFallback: false, requestedMode: ModePaid, includeLicenseKey: true, cancellationToken);

    public Task<LicenseCheckResult> ValidateAsync(CancellationToken cancellationToken = default)
        => ExecuteOnlineOperationAsync("api/v1/license/validate", includeDeviceDetails: false, allowOfflineFallback: true, requestedMode: ModePaid, includeLicenseKey: true, cancellationToken);

    public Task<LicenseCheckResult> HeartbeatAsync(CancellationToken cancellationToken = default)
        => ExecuteOnlineOperationAsync("api/v1/license/heartbeat", includeDeviceDetails: false, allowOfflineFallback: true, requestedMode: ModePaid, includeLicenseKey: true, cancellationToken);

    /// <summary>
    /// Only a paid mode with a key can be released. Otherwise the method returns a denial without
    /// contacting the server, saving settings or raising the event.
    /// </summary>
    public async Task<LicenseCheckResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken);
        try
        {
            var cfg = _settings.Current.License;
            if (!string.Equals(cfg.EntitlementMode, ModePaid, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(cfg.LicenseKey))
            {
                return new LicenseCheckResult(false, true, "لایسنس خریداری‌شده‌ای روی این دستگاه فعال نیست.");
            }

            var request = new
            {
                license_key = cfg.LicenseKey,
                installation_id = cfg.InstallationId,
                device_fingerprint = GetDeviceFingerprint()
            };

            var result = await SendAsync("api/v1/license/deactivate", request, cancellationToken);
            // When the server can't be reached, the local activation stays as it is. Only the
            // status message is updated and saved.
            if (result.TransportFailure)
            {
                var offline = new LicenseCheckResult(false, false, "برای آزادسازی دستگاه باید به سرور لایسنس متصل باشید.");
                cfg.LastStatus = offline.Message;
                await _settings.SaveAsync();
                Raise(offline);
                return offline;
            }

            // A refusal from the server, including a 5xx status, also leaves the activation in
            // place and reports the mapped error.
            if (!result.Success)
            {
                var message = MapServerError(result.ErrorMessage ?? result.Api?.Message, result.StatusCode);
                var denied = new LicenseCheckResult(false, true, message);
                cfg.LastStatus = message;
                await _settings.SaveAsync();
                Raise(denied);
                return denied;
            }

            // Clearing the signed state and the key makes the next CheckStartupAsync take the
            // trial branch.
            ClearActivationState();
            cfg.LicenseKey = "";
            cfg.LastStatus = "این دستگاه از لایسنس خریداری‌شده آزاد شد. در صورت باقی‌ماندن زمان آزمایشی، با اجرای بعدی همان دوره ادامه پیدا می‌کند.";
            await _settings.SaveAsync();
            var removed = new LicenseCheckResult(false, true, cfg.LastStatus);
            Raise(removed);
            return removed;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Shared path for every online check. Each failure either keeps the signed token (offline
    /// fallback, or the server being unavailable) or wipes it with ClearActivationState (an
    /// explicit or invalid response). Settings are saved and the event is raised before returning.
    /// </summary>
    private async Task<LicenseCheckResult> ExecuteOnlineOperationAsync(
        string endpoint,
        bool includeDeviceDetails,
        bool allowOfflineFallback,
        string requestedMode,
        bool includeLicenseKey,
        CancellationToken cancellationToken)
    {
        await _operationLock.WaitAsync(cancellationToken);
        try
        {
            // Repairs a missing or invalid id before it is sent, so the request and the later id
            // comparisons use the same value.
            EnsureInstallationIdentity();
            var cfg = _settings.Current.License;

            // A missing key is denied without clearing the token, so an earlier activation is not
            // lost because of this.
            if (includeLicenseKey && string.IsNullOrWhiteSpace(cfg.LicenseKey))
            {
                return await SetDeniedAsync("کلید لایسنس وارد نشده است.", clearSignedState: false);
            }

            // A dictionary is used so that license_key and the device fields appear in the JSON
            // only when their flags are set. "extension" can be serialized as null.
            var request = new Dictionary<string, object?>
            {
                ["installation_id"] = cfg.InstallationId,
                ["device_fingerprint"] = GetDeviceFingerprint(),
                ["app_version"] = GetAppVersion()
            };

            if (includeLicenseKey)
            {
                request["license_key"] = cfg.LicenseKey;
            }

            if (includeDeviceDetails)
            {
                request["computer_name"] = Environment.MachineName;
                request["windows_version"] = Environment.OSVersion.VersionString;
                request["extension"] = GetPrimaryExtension();
            }

            var result = await SendAsync(endpoint, request, cancellationToken);
            // Counted as temporary unavailability: no response at all, 408 (which also covers the
            // client timeout that SendAsync maps to 408), any 5xx, and 429. Every other status is
            // treated as a definite answer below.
            if (result.TransportFailure || result.StatusCode == System.Net.HttpStatusCode.RequestTimeout || (int)result.StatusCode >= 500 || result.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                // Offline fallback applies only to existing/valid signed authorization.
                // A first-time trial or licence activation must always be online.
                if (allowOfflineFallback)
                {
                    return await EvaluateOfflineAsync(requestedMode);
                }

                // Without a fallback, IsActivated is turned off but the stored token and expiry
                // stay, so a later validate can still use them offline.
                var unavailable = new LicenseCheckResult(
                    false,
                    false,
                    requestedMode == ModeTrial
                        ? "برای شروع نسخه آزمایشی، یک‌بار اتصال اینترنت لازم است."
                        : "ارتباط با سرور لایسنس برقرار نشد. اتصال اینترنت را بررسی کنید.");
                cfg.LastStatus = unavailable.Message;
                cfg.IsActivated = false;
                await _settings.SaveAsync();
                Raise(unavailable);
                return unavailable;
            }

            // Any other non-success, an explicit failure flag, or missing data or token counts as
            // a real refusal, so the whole signed state is wiped.
            if (!result.Success || result.Api?.Ok != true || result.Api.Data is null || string.IsNullOrWhiteSpace(result.Api.Token))
            {
                var message = MapServerError(result.ErrorMessage ?? result.Api?.Message, result.StatusCode);
                ClearActivationState();
                cfg.LastStatus = message;
                await _settings.SaveAsync();
                var denied = new LicenseCheckResult(false, true, message);
                Raise(denied);
                return denied;
            }

            var data = result.Api.Data;
            // The id echoed in the response data must match this installation's id, ignoring case,
            // before the token is even checked.
            if (!string.Equals(data.InstallationId, cfg.InstallationId, StringComparison.OrdinalIgnoreCase))
            {
                ClearActivationState();
                cfg.LastStatus = "شناسه دستگاه در پاسخ سرور معتبر نیست.";
                await _settings.SaveAsync();
                var denied = new LicenseCheckResult(false, true, cfg.LastStatus);
                Raise(denied);
                return denied;
            }

            // The token has to pass LicenseTokenVerifier. Its error text becomes the stored
            // status.
            if (!_tokenVerifier.TryVerify(result.Api.Token, out var payload, out var tokenError) || payload is null)
            {
                ClearActivationState();
                cfg.LastStatus = tokenError;
                await _settings.SaveAsync();
                var denied = new LicenseCheckResult(false, true, tokenError);
                Raise(denied);
                return denied;
            }

            if (!string.Equals(payload.InstallationId, cfg.InstallationId, StringComparison.OrdinalIgnoreCase))
            {
                ClearActivationState();
                cfg.LastStatus = "توکن دسترسی متعلق به این دستگاه نیست.";
                await _settings.SaveAsync();
                var denied = new LicenseCheckResult(false, true, cfg.LastStatus);
                Raise(denied);
                return denied;
            }

            // A token without a mode is taken to be for the requested mode. Otherwise its mode is
            // trimmed and lower-cased before the comparison.
            var tokenMode = string.IsNullOrWhiteSpace(payload.Mode)
                ? requestedMode
                : payload.Mode.Trim().ToLowerInvariant();

            if (!string.Equals(tokenMode, requestedMode, StringComparison.OrdinalIgnoreCase))
            {
                ClearActivationState();
                cfg.LastStatus = "نوع مجوز دریافتی از سرور معتبر نیست.";
                await _settings.SaveAsync();
                var denied = new LicenseCheckResult(false, true, cfg.LastStatus);
                Raise(denied);
                return denied;
            }

            // Expiry comes from the response data first and from the token payload second. If
            // neither parses, the result is denied, the same as an expiry that has already passed.
            var expires = ParseUtc(data.ExpiresAt) ?? ParseUtc(payload.ExpiresAt);
            if (expires is null || DateTime.UtcNow >= expires.Value)
            {
                ClearActivationState();
                cfg.LastStatus = requestedMode == ModeTrial
                    ? "دوره آزمایشی ۷ روزه این دستگاه به پایان رسیده است. برای ادامه، لایسنس تهیه کنید."
                    : "اعتبار لایسنس به پایان رسیده است.";
                await _settings.SaveAsync();
                var denied = new LicenseCheckResult(false, true, cfg.LastStatus);
                Raise(denied);
                return denied;
            }

            // The token, validation time and expiry stored here are exactly what
            // EvaluateOfflineAsync later reads when the server is down.
            cfg.LicenseToken = result.Api.Token;
            cfg.LastValidatedAtUtc = DateTime.UtcNow;
            cfg.ExpiresAtUtc = expires;
            // A non-positive value from the server becomes 7, and the result is then kept within 1
            // to 30. For example, 0 gives 7, 45 gives 30, and 3 stays 3.
            cfg.GraceDays = Math.Clamp(data.GraceDays <= 0 ? 7 : data.GraceDays, 1, 30);
            cfg.LicensedCustomer = data.Customer ?? payload.Customer ?? "";
            cfg.IsActivated = true;
            cfg.EntitlementMode = requestedMode;
            cfg.LastStatus = BuildActiveMessage(requestedMode, cfg.LicensedCustomer, expires.Value, online: true);
            await _settings.SaveAsync();

            var accepted = new LicenseCheckResult(
                true,
                true,
                cfg.LastStatus,
                expires,
                cfg.GraceDays,
                cfg.LicensedCustomer);
            Raise(accepted);
            return accepted;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Called only from ExecuteOnlineOperationAsync while it holds the lock. It re-verifies the
    /// stored token instead of trusting the saved flags.
    /// </summary>
    private async Task<LicenseCheckResult> EvaluateOfflineAsync(string expectedMode)
    {
        var cfg = _settings.Current.License;
        // If there has never been a successful online validation, the request is denied without
        // clearing anything, so a later online call can still succeed.
        if (string.IsNullOrWhiteSpace(cfg.LicenseToken) || cfg.LastValidatedAtUtc is null)
        {
            return await SetDeniedAsync("سرور لایسنس در دسترس نیست و مجوز آفلاین قبلی وجود ندارد.", clearSignedState: false, online: false);
        }

        if (!string.Equals(cfg.EntitlementMode, expectedMode, StringComparison.OrdinalIgnoreCase))
        {
            return await SetDeniedAsync("نوع مجوز ذخیره‌شده با درخواست فعلی مطابقت ندارد.", clearSignedState: true, online: false);
        }

        if (!_tokenVerifier.TryVerify(cfg.LicenseToken, out var payload, out var tokenError) || payload is null)
        {
            return await SetDeniedAsync(tokenError, clearSignedState: true, online: false);
        }

        if (!string.Equals(payload.InstallationId, cfg.InstallationId, StringComparison.OrdinalIgnoreCase))
        {
            return await SetDeniedAsync("توکن آفلاین متعلق به این دستگاه نیست.", clearSignedState: true, online: false);
        }

        var tokenMode = string.IsNullOrWhiteSpace(payload.Mode) ? expectedMode : payload.Mode;
        if (!string.Equals(tokenMode, expectedMode, StringComparison.OrdinalIgnoreCase))
        {
            return await SetDeniedAsync("نوع توکن آفلاین معتبر نیست.", clearSignedState: true, online: false);
        }

        // The token's own expiry takes precedence. The saved ExpiresAtUtc is used only when the
        // payload has no parseable value.
        var expires = ParseUtc(payload.ExpiresAt) ?? cfg.ExpiresAtUtc;
        if (expires is null || DateTime.UtcNow >= expires.Value)
        {
            var message = expectedMode == ModeTrial
                ? "دوره آزمایشی ۷ روزه این دستگاه به پایان رسیده است. برای ادامه، لایسنس تهیه کنید."
                : "اعتبار لایسنس به پایان رسیده است.";
            return await SetDeniedAsync(message, clearSignedState: true, online: false);
        }

        // The grace period comes from the token, or from the saved value when the token's value is
        // not positive, and is kept within 1 to 30 days. The offline window ends that many days
        // after the last online validation and never later than expiry. For example, validated 3
        // days ago with 7 grace days gives 4 days left, but an expiry 2 days away cuts this to 2.
        var graceDays = Math.Clamp(payload.GraceDays <= 0 ? cfg.GraceDays : payload.GraceDays, 1, 30);
        var offlineUntil = cfg.LastValidatedAtUtc.Value.AddDays(graceDays);
        if (offlineUntil > expires.Value)
        {
            offlineUntil = expires.Value;
        }

        // The token is kept when the grace window runs out, so reconnecting can restore access
        // without a new activation.
        if (DateTime.UtcNow > offlineUntil)
        {
            return await SetDeniedAsync("مهلت استفاده آفلاین تمام شده است. اتصال اینترنت لازم است.", clearSignedState: false, online: false);
        }

        cfg.ExpiresAtUtc = expires;
        cfg.GraceDays = graceDays;
        cfg.LicensedCustomer = payload.Customer ?? cfg.LicensedCustomer;
        cfg.IsActivated = true;
        cfg.EntitlementMode = expectedMode;
        // Partial days round up: 1.2 days left is shown as 2.
        var offlineDaysRemaining = Math.Max(0, (int)Math.Ceiling((offlineUntil - DateTime.UtcNow).TotalDays));
        cfg.LastStatus = BuildActiveMessage(expectedMode, cfg.LicensedCustomer, expires.Value, online: false, offlineDaysRemaining);
        await _settings.SaveAsync();

        var accepted = new LicenseCheckResult(
            true,
            false,
            cfg.LastStatus,
            expires,
            graceDays,
            cfg.LicensedCustomer);
        Raise(accepted);
        return accepted;
    }

    /// <summary>
    /// The online flag becomes the result's second value. clearSignedState wipes the token and all
    /// expiry data. Without it, only IsActivated is turned off so the token stays usable later.
    /// </summary>
    private async Task<LicenseCheckResult> SetDeniedAsync(string message, bool clearSignedState, bool online = true)
    {
        if (clearSignedState)
        {
            ClearActivationState();
        }
        else
        {
            _settings.Current.License.IsActivated = false;
        }

        _settings.Current.License.LastStatus = message;
        await _settings.SaveAsync();
        var denied = new LicenseCheckResult(false, online, message);
        Raise(denied);
        return denied;
    }

    /// <summary>
    /// Leaves LicenseKey and InstallationId untouched and does not save. Every caller saves
    /// afterwards.
    /// </summary>
    private void ClearActivationState()
    {
        var cfg = _settings.Current.License;
        cfg.LicenseToken = "";
        cfg.LastValidatedAtUtc = null;
        cfg.ExpiresAtUtc = null;
        cfg.GraceDays = 7;
        cfg.LicensedCustomer = "";
        cfg.IsActivated = false;
        cfg.EntitlementMode = ModeNone;
    }

    /// <summary>
    /// Never throws for request failures. Non-2xx responses are still parsed, and ErrorMessage
    /// holds the server's message or, when the body is not valid JSON, its first 300 characters.
    /// </summary>
    private async Task<ApiCallResult> SendAsync(string endpoint, object payload, CancellationToken cancellationToken)
    {
        try
        {
            var json = JsonSerializer.Serialize(payload, _json);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(endpoint, content, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            LicenseApiResponse? api = null;
            string? parseError = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    api = JsonSerializer.Deserialize<LicenseApiResponse>(body, _json);
                    parseError = api?.Message;
                }
                catch
                {
                    parseError = body.Length > 300 ? body[..300] : body;
                }
            }

            return new ApiCallResult(response.IsSuccessStatusCode, false, response.StatusCode, api, parseError);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _log.Warn("License request timed out.");
            return new ApiCallResult(false, true, System.Net.HttpStatusCode.RequestTimeout, null, "TIMEOUT");
        }
        catch (HttpRequestException ex)
        {
            _log.Warn("License server connection failed: " + ex.Message);
            // Status 0 marks a connection failure with no HTTP response.
            return new ApiCallResult(false, true, 0, null, ex.Message);
        }
        catch (Exception ex)
        {
            _log.Error("Unexpected license request failure.", ex);
            return new ApiCallResult(false, true, 0, null, ex.Message);
        }
    }

    /// <summary>
    /// A missing or non-GUID value, such as an empty or hand-edited one, is replaced by a new GUID.
    /// A new id no longer matches the installation id inside the stored token, so offline checks
    /// then fail.
    /// </summary>
    private void EnsureInstallationIdentity()
    {
        var cfg = _settings.Current.License;
        if (!Guid.TryParse(cfg.InstallationId, out _))
        {
            cfg.InstallationId = Guid.NewGuid().ToString("D");
        }
    }

    /// <summary>
    /// Builds "MachineGuid|MachineName|OSArchitecture|Is64Bit" and returns its SHA-256 as 64
    /// lowercase hex characters. If the registry read fails, the first segment is empty and the
    /// hash is built from the other fields.
    /// </summary>
    private string GetDeviceFingerprint()
    {
        var machineGuid = "";
        try
        {
            // The 64-bit registry view lets a 32-bit process read the same MachineGuid as a 64-bit
            // one.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            machineGuid = cryptoKey?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch (Exception ex)
        {
            _log.Warn("MachineGuid unavailable: " + ex.Message);
        }

        var raw = string.Join("|",
            machineGuid,
            Environment.MachineName,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture,
            Environment.Is64BitOperatingSystem.ToString());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns null when all extensions are monitored. Otherwise it returns the first configured
    /// extension, or null if none are configured.
    /// </summary>
    private string? GetPrimaryExtension()
    {
        if (_settings.Current.Asterisk.MonitorAllExtensions)
        {
            return null;
        }

        return _settings.Current.Asterisk.MonitoredExtensions.FirstOrDefault();
    }


    private static string GetAppVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "1.0.6" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Strings without an offset are read as local time by DateTimeOffset.TryParse before
    /// conversion to UTC. Blank or unparseable input gives null, which callers treat as having no
    /// expiry.
    /// </summary>
    private static DateTime? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed.UtcDateTime
            : null;
    }

    /// <summary>
    /// The expiry date is shown in local time. Online trials show whole days until expiry, rounded
    /// up, so 2.1 days shows as 3. Offline messages show the offline days passed in instead. Paid
    /// messages add the customer when there is one.
    /// </summary>
    private static string BuildActiveMessage(string mode, string customer, DateTime expiresAtUtc, bool online, int? offlineDaysRemaining = null)
    {
        var expiry = expiresAtUtc.ToLocalTime().ToString("yyyy/MM/dd");
        if (string.Equals(mode, ModeTrial, StringComparison.OrdinalIgnoreCase))
        {
            var daysRemaining = Math.Max(0, (int)Math.Ceiling((expiresAtUtc - DateTime.UtcNow).TotalDays));
            if (!online)
            {
                return $"نسخه آزمایشی - حالت آفلاین | {offlineDaysRemaining ?? 0} روز آفلاین باقی مانده | پایان: {expiry}";
            }

            return $"نسخه آزمایشی فعال ✓ | {daysRemaining} روز باقی مانده | پایان: {expiry}";
        }

        var customerPart = string.IsNullOrWhiteSpace(customer) ? "" : " | مشتری: " + customer;
        if (!online)
        {
            return $"لایسنس فعال - حالت آفلاین | {offlineDaysRemaining ?? 0} روز از مهلت آفلاین باقی مانده | اعتبار تا {expiry}{customerPart}";
        }

        return $"لایسنس فعال ✓ | اعتبار تا {expiry}{customerPart}";
    }

    /// <summary>
    /// Server codes are matched as case-insensitive substrings in this order, so the first match
    /// wins. Status codes are checked only afterwards. The final message includes the numeric
    /// status, for example 500 from a failed deactivation.
    /// </summary>
    private static string MapServerError(string? message, System.Net.HttpStatusCode status)
    {
        var normalized = (message ?? "").Trim();

        if (normalized.Contains("TRIAL_EXPIRED", StringComparison.OrdinalIgnoreCase))
            return "دوره آزمایشی ۷ روزه این دستگاه به پایان رسیده است. برای ادامه، لایسنس تهیه کنید.";

        if (normalized.Contains("TRIAL_BLOCKED", StringComparison.OrdinalIgnoreCase))
            return "دسترسی آزمایشی این دستگاه توسط مدیر مسدود شده است.";

        if (normalized.Contains("INSTALLATION_ID_CONFLICT", StringComparison.OrdinalIgnoreCase))
            return "شناسه نصب با یک دستگاه دیگر تداخل دارد. با پشتیبانی شرکت نمونه تماس بگیرید.";

        if (normalized.Contains("DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase))
            return "ظرفیت دستگاه‌های این لایسنس تکمیل شده است.";

        if (normalized.Contains("LICENSE_NOT_ACTIVE", StringComparison.OrdinalIgnoreCase))
            return "این لایسنس فعال نیست یا توسط مدیر تعلیق/لغو شده است.";

        if (normalized.Contains("LICENSE_NOT_STARTED", StringComparison.OrdinalIgnoreCase))
            return "زمان شروع اعتبار این لایسنس هنوز نرسیده است.";

        if (normalized.Contains("LICENSE_EXPIRED", StringComparison.OrdinalIgnoreCase))
            return "اعتبار این لایسنس به پایان رسیده است.";

        if (normalized.Contains("DEVICE_MISMATCH", StringComparison.OrdinalIgnoreCase))
            return "مشخصات این دستگاه با فعال‌سازی ثبت‌شده مطابقت ندارد.";

        if (status == System.Net.HttpStatusCode.NotFound)
            return "مجوز یا فعال‌سازی این دستگاه پیدا نشد.";

        if (status == System.Net.HttpStatusCode.UnprocessableEntity)
            return "اطلاعات ارسالی برای فعال‌سازی معتبر نیست.";

        if (status == System.Net.HttpStatusCode.Conflict)
            return "ظرفیت یا شناسه فعال‌سازی با وضعیت فعلی سازگار نیست.";

        if (status == System.Net.HttpStatusCode.Forbidden)
            return "سرور اجازه استفاده از این مجوز را نداد.";

        return $"بررسی مجوز ناموفق بود (HTTP {(int)status}).";
    }

    private void Raise(LicenseCheckResult result)
        => AccessChanged?.Invoke(this, result);

    public void Dispose()
    {
        _http.Dispose();
        _operationLock.Dispose();
    }

    /// <summary>
    /// TransportFailure means no usable HTTP response arrived. StatusCode is then 0, or 408 for a
    /// timeout, and Api is null.
    /// </summary>
    private sealed record ApiCallResult(
        bool Success,
        bool TransportFailure,
        System.Net.HttpStatusCode StatusCode,
        LicenseApiResponse? Api,
        string? ErrorMessage);
}
