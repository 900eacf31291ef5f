/*
 * Of the license fields, the serializer writes only InstallationId, EnforceLicense and LastStatus;
 * the rest are JsonIgnore. ServerUrl has no setter and always returns the FixedServerUrl constant.
 * The validation and expiry timestamps are kept in UTC.
 */
using System.Text.Json.Serialization;

namespace AsteriskCallerPopup.Models;

public sealed class LicenseClientSettings
{
    public const string FixedServerUrl = "https://license.renlatro.example";

    [JsonIgnore]
    public string ServerUrl => FixedServerUrl;

    public string InstallationId { get; set; } = "";

    [JsonIgnore]
    public string LicenseKey { get; set; } = "";

    [JsonIgnore]
    public string LicenseToken { get; set; } = "";

    [JsonIgnore]
    public DateTime? LastValidatedAtUtc { get; set; }

    [JsonIgnore]
    public DateTime? ExpiresAtUtc { get; set; }

    [JsonIgnore]
    public int GraceDays { get; set; } = 7;

    [JsonIgnore]
    public bool IsActivated { get; set; }

    [JsonIgnore]
    public string LicensedCustomer { get; set; } = "";

    [JsonIgnore]
    public string EntitlementMode { get; set; } = "none";

    public bool EnforceLicense { get; set; } = true;

    /// <summary>
    /// The default is a Persian status message.
    /// </summary>
    public string LastStatus { get; set; } = "نسخه آزمایشی هنوز فعال نشده است";
}
