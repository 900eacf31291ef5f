using System.Text.Json.Serialization;

namespace AsteriskCallerPopup.Services.Licensing;

/// <summary>
/// The outcome of a licence operation; Online is false when the server could not be reached.
/// </summary>
public sealed record LicenseCheckResult(
    bool Allowed,
    bool Online,
    string Message,
    DateTime? ExpiresAtUtc = null,
    int GraceDays = 0,
    string Customer = "");

/// <summary>
/// The licence server's reply; the server speaks snake_case.
/// </summary>
public sealed class LicenseApiResponse
{
    public bool Ok { get; set; }

    public string? Message { get; set; }

    public string? Token { get; set; }

    public LicenseApiData? Data { get; set; }
}

public class LicenseApiData
{
    [JsonPropertyName("installation_id")]
    public string? InstallationId { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("grace_days")]
    public int GraceDays { get; set; }

    public string? Customer { get; set; }
}

/// <summary>
/// The signed part of a licence token: the same fields as the reply's data, plus the mode.
/// </summary>
public sealed class LicenseTokenPayload : LicenseApiData
{
    public string? Mode { get; set; }
}
