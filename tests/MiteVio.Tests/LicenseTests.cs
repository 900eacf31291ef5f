/*
 * Checks that licence tokens which are malformed or fail verification are refused, and that
 * LicenseService refuses to start, activate or run offline with no key or a bad token. Each
 * LicenseService test starts from settings loaded from the shared temporary folder with a blank
 * License section. It then checks the returned result and the licence fields the service writes
 * back into settings.
 */
using AsteriskCallerPopup.Services.Licensing;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;
using Xunit;

namespace MiteVio.Tests;

/// <summary>
/// The licence server's address does not resolve here, so every call to it is refused, as on a
/// machine with no way to reach it.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// Resets License after loading, because another test saves activated licence state into the
    /// same settings folder and it would otherwise carry over.
    /// </summary>
    private static async Task<SettingsService> FreshSettingsAsync()
    {
        var settings = new SettingsService(new LogService());
        await settings.LoadAsync();
        settings.Current.License = new();
        return settings;
    }

    [Theory]
    [InlineData("")]
    [InlineData("no-dot-here")]
    [InlineData("a.b.c")]
    [InlineData("eyJpbnN0YWxsYXRpb25faWQiOiJ4IiwibW9kZSI6InBhaWQifQ.c2lnbmF0dXJl")]
    public void TokenVerifierRefusesMalformedAndUnsignedTokens(string token)
    {
        // Every case must fail with a null payload and a non-empty error. The last token has the
        // two-part dotted shape, but its signature does not verify.
        var verifier = new LicenseTokenVerifier(new LogService());
        Assert.False(verifier.TryVerify(token, out var payload, out var error));
        Assert.Null(payload);
        Assert.NotEmpty(error);
    }

    [Fact]
    public async Task StartupWithoutKeyStartsATrialThatNeedsTheServer()
    {
        var settings = await FreshSettingsAsync();
        using var license = new LicenseService(settings, new LogService());

        // Without a key, startup needs the server to begin a trial. Because the server cannot be
        // reached, Online is false and the Persian status asks for an internet connection once.
        var result = await license.CheckStartupAsync();

        Assert.False(result.Allowed);
        Assert.False(result.Online);
        Assert.False(settings.Current.License.IsActivated);
        Assert.Equal("برای شروع نسخه آزمایشی، یک‌بار اتصال اینترنت لازم است.", settings.Current.License.LastStatus);
    }

    [Fact]
    public async Task ActivationWithoutKeyIsRefusedBeforeAnyNetworkCall()
    {
        var settings = await FreshSettingsAsync();
        using var license = new LicenseService(settings, new LogService());

        // Online stays true because the missing key is refused before any request is made, unlike
        // the unreachable-server case above.
        var result = await license.ActivateAsync();

        Assert.False(result.Allowed);
        Assert.True(result.Online);
        Assert.Equal("کلید لایسنس وارد نشده است.", result.Message);
    }

    [Fact]
    public async Task AStoredTokenThatDoesNotVerifyGrantsNoOfflineUse()
    {
        var settings = await FreshSettingsAsync();
        var cfg = settings.Current.License;
        cfg.IsActivated = true;
        cfg.EntitlementMode = LicenseService.ModeTrial;
        cfg.LicenseToken = "eyJtb2RlIjoidHJpYWwifQ.c2lnbmF0dXJl";
        // A fresh validation time and an expiry five days away rule out any time-based refusal, so
        // the token's failed verification is the only reason left.
        cfg.LastValidatedAtUtc = DateTime.UtcNow;
        cfg.ExpiresAtUtc = DateTime.UtcNow.AddDays(5);
        using var license = new LicenseService(settings, new LogService());

        // Besides refusing, the service must clear the stored activation, token and mode rather
        // than keep them.
        var result = await license.CheckStartupAsync();

        Assert.False(result.Allowed);
        Assert.False(result.Online);
        Assert.False(cfg.IsActivated);
        Assert.Equal("", cfg.LicenseToken);
        Assert.Equal(LicenseService.ModeNone, cfg.EntitlementMode);
    }
}
