using System.Text.Json.Serialization;

namespace AsteriskCallerPopup.Models;

/// <summary>
/// Root of the per-user settings; IsConfigured is derived from the AMI fields and not written to JSON.
/// </summary>
public sealed class ApplicationSettings
{
    public AsteriskSettings Asterisk { get; set; } = new();

    public CallerPopupSettings Popup { get; set; } = new();

    public WikiPayamSettings WikiPayam { get; set; } = new();

    public PhoneNormalizationSettings Phone { get; set; } = new();

    public ClientApplicationSettings Application { get; set; } = new();

    public LicenseClientSettings License { get; set; } = new();

    /// <summary>
    /// True once the AMI host, username and secret are filled, the fields the settings form requires.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Asterisk.Host) &&
        !string.IsNullOrWhiteSpace(Asterisk.Username) &&
        !string.IsNullOrWhiteSpace(Asterisk.Secret);
}
