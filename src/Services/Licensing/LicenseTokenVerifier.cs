using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AsteriskCallerPopup.Services.Logging;

namespace AsteriskCallerPopup.Services.Licensing;

/// <summary>
/// Checks a licence token: base64url(payload JSON) + "." + base64url(RSA SHA-256 PKCS#1 v1.5
/// signature of the first part), against the vendor's public key.
/// </summary>
public sealed class LicenseTokenVerifier
{
    /// <summary>
    /// PLACEHOLDER: the vendor's public key is not in the source. This key's private half was
    /// discarded when it was made and is kept nowhere, so no token verifies until the real key is
    /// put here.
    /// </summary>
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA3F5yx0SIbmZQunIdPIrl
        4ZhQ3BFQxQLWRzg8dWejM0Flyz9+YHC+Jz1Q5v57tn2k2K34qQ8Fduy6ONfKMnhU
        GVLRlO2YgAXrbeVQ9eLjY42KvX76sfdeFum/Ahf3HvvUXje3OSI/N9FWLoqTaz70
        HywP9LOVMtwAAGKbGhLTVCD/vVDq5WQMiJ0ZiXPD1aymQA57fVTKWnb9IBzu/zda
        4MPqurOe8HVvV+ZF7p8ujoBmWNfrTTypa0Kds41C04j6EMcjmb9BTWZgBCXcRID6
        NQQVi5xZJEvjTbf9BzaapCLi8je7HNwP4x6rheeYEk1hnS9D1x6TlfAMAtIrzwVm
        rQIDAQAB
        -----END PUBLIC KEY-----
        """;

    private readonly LogService _log;

    public LicenseTokenVerifier(LogService log)
    {
        _log = log;
    }

    public bool TryVerify(string token, out LicenseTokenPayload? payload, out string error)
    {
        payload = null;
        error = "";
        var parts = (token ?? "").Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            return Refuse("ساختار توکن دسترسی معتبر نیست.", "malformed token", out error);
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), FromBase64Url(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return Refuse("امضای توکن دسترسی معتبر نیست.", "bad signature", out error);
            }

            payload = JsonSerializer.Deserialize<LicenseTokenPayload>(FromBase64Url(parts[0]));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return Refuse("ساختار توکن دسترسی معتبر نیست.", ex.Message, out error);
        }

        return payload is not null || Refuse("محتوای توکن دسترسی خوانا نیست.", "empty payload", out error);
    }

    private bool Refuse(string message, string reason, out string error)
    {
        _log.Warn("License token rejected: " + reason);
        error = message;
        return false;
    }

    private static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
