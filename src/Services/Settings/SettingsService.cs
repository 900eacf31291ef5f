using System.ComponentModel;
using System.IO;
using System.Text.Json;
using AsteriskCallerPopup.Helpers;
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Logging;

namespace AsteriskCallerPopup.Services.Settings;

/// <summary>
/// Keeps settings.json in %APPDATA%\MiteVio. What the models leave out of JSON (the AMI secret, the
/// WikiPayam token and the licence state) goes into protected.dat beside it, protected with DPAPI.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly LogService _log;
    private readonly string _folder;
    /// <summary>
    /// Saves are fired without waiting from several places, so they are written one at a time.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public SettingsService(LogService log)
    {
        _log = log;
        _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiteVio");
    }

    public ApplicationSettings Current { get; private set; } = new();

    public string SettingsFile => Path.Combine(_folder, "settings.json");

    private string ProtectedFile => Path.Combine(_folder, "protected.dat");

    public async Task LoadAsync()
    {
        var settings = new ApplicationSettings();
        if (File.Exists(SettingsFile))
        {
            try
            {
                settings = JsonSerializer.Deserialize<ApplicationSettings>(await File.ReadAllTextAsync(SettingsFile), JsonOptions) ?? new();
            }
            catch (JsonException ex)
            {
                _log.Error("Settings file is not valid JSON; defaults are used.", ex);
            }
        }

        if (File.Exists(ProtectedFile))
        {
            try
            {
                var json = DpapiProtector.Unprotect(await File.ReadAllTextAsync(ProtectedFile));
                JsonSerializer.Deserialize<ProtectedValues>(json)?.ApplyTo(settings);
            }
            catch (Exception ex) when (ex is FormatException or Win32Exception or JsonException)
            {
                _log.Error("Protected settings could not be read; secrets and licence state are left at their defaults.", ex);
            }
        }

        Current = settings;
    }

    public async Task SaveAsync()
    {
        await _saveLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(_folder);
            await File.WriteAllTextAsync(SettingsFile, JsonSerializer.Serialize(Current, JsonOptions));
            var values = JsonSerializer.Serialize(ProtectedValues.From(Current));
            await File.WriteAllTextAsync(ProtectedFile, DpapiProtector.Protect(values));
        }
        finally
        {
            _saveLock.Release();
        }
    }

    public Task ExportNonSecretAsync(string fileName)
        => File.WriteAllTextAsync(fileName, JsonSerializer.Serialize(Current, JsonOptions));

    /// <summary>
    /// The values the models mark [JsonIgnore], stored together in the protected file.
    /// </summary>
    private sealed record ProtectedValues(
        string AmiSecret,
        string WikiPayamApiToken,
        string LicenseKey,
        string LicenseToken,
        DateTime? LastValidatedAtUtc,
        DateTime? ExpiresAtUtc,
        int GraceDays,
        bool IsActivated,
        string LicensedCustomer,
        string EntitlementMode)
    {
        public static ProtectedValues From(ApplicationSettings s) => new(
            s.Asterisk.Secret,
            s.WikiPayam.ApiToken,
            s.License.LicenseKey,
            s.License.LicenseToken,
            s.License.LastValidatedAtUtc,
            s.License.ExpiresAtUtc,
            s.License.GraceDays,
            s.License.IsActivated,
            s.License.LicensedCustomer,
            s.License.EntitlementMode);

        public void ApplyTo(ApplicationSettings s)
        {
            s.Asterisk.Secret = AmiSecret ?? "";
            s.WikiPayam.ApiToken = WikiPayamApiToken ?? "";
            s.License.LicenseKey = LicenseKey ?? "";
            s.License.LicenseToken = LicenseToken ?? "";
            s.License.LastValidatedAtUtc = LastValidatedAtUtc;
            s.License.ExpiresAtUtc = ExpiresAtUtc;
            s.License.GraceDays = GraceDays;
            s.License.IsActivated = IsActivated;
            s.License.LicensedCustomer = LicensedCustomer ?? "";
            s.License.EntitlementMode = EntitlementMode ?? "none";
        }
    }
}
