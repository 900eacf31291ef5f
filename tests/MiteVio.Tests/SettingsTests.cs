/*
 * Checks that SettingsService keeps secrets and licence state across a restart without writing
 * them into the JSON file. It also checks that export leaves secrets out and that an unreadable
 * file loads defaults. A restart is modelled by a second SettingsService reading the folder the
 * first one saved to. A final test covers how UrlTemplateHelper fills the domain and phone
 * placeholders.
 */
using AsteriskCallerPopup.Helpers;
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;
using Xunit;

namespace MiteVio.Tests;

public class SettingsTests
{
    [Fact]
    public async Task SecretsAndLicenceStateSurviveARestartButStayOutOfTheJson()
    {
        // The first instance loads before editing, so SaveAsync writes over whatever an earlier
        // test left in the shared folder.
        var first = new SettingsService(new LogService());
        await first.LoadAsync();
        first.Current.Asterisk.Host = "127.0.0.1";
        first.Current.Asterisk.Secret = "ami-secret-1";
        first.Current.WikiPayam.ApiToken = "wiki-token-1";
        var license = first.Current.License;
        license.LicenseKey = "KEY-0001";
        license.LicenseToken = "token-part.signature-part";
        license.LastValidatedAtUtc = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        license.ExpiresAtUtc = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        license.GraceDays = 5;
        license.IsActivated = true;
        license.LicensedCustomer = "customer-1";
        license.EntitlementMode = "paid";
        await first.SaveAsync();

        // A new instance with nothing in memory can only get these values from what SaveAsync
        // stored.
        var second = new SettingsService(new LogService());
        await second.LoadAsync();
        var loaded = second.Current;
        Assert.Equal("127.0.0.1", loaded.Asterisk.Host);
        Assert.Equal("ami-secret-1", loaded.Asterisk.Secret);
        Assert.Equal("wiki-token-1", loaded.WikiPayam.ApiToken);
        Assert.Equal("KEY-0001", loaded.License.LicenseKey);
        Assert.Equal("token-part.signature-part", loaded.License.LicenseToken);
        Assert.Equal(license.LastValidatedAtUtc, loaded.License.LastValidatedAtUtc);
        Assert.Equal(license.ExpiresAtUtc, loaded.License.ExpiresAtUtc);
        Assert.Equal(5, loaded.License.GraceDays);
        Assert.True(loaded.License.IsActivated);
        Assert.Equal("customer-1", loaded.License.LicensedCustomer);
        Assert.Equal("paid", loaded.License.EntitlementMode);

        // The second instance read these values back, yet none appear in its JSON file, so they
        // must be stored somewhere else.
        var json = await File.ReadAllTextAsync(second.SettingsFile);
        // Checking "token-part" is enough to show the token is absent, since any copy of the whole
        // token would contain it.
        foreach (var secret in new[] { "ami-secret-1", "wiki-token-1", "KEY-0001", "token-part", "customer-1" })
            Assert.DoesNotContain(secret, json);
    }

    [Fact]
    public async Task ExportLeavesSecretsOutAndABrokenFileLoadsTheDefaults()
    {
        var settings = new SettingsService(new LogService());
        settings.Current.Asterisk.Username = "admin";
        settings.Current.Asterisk.Secret = "ami-secret-2";
        settings.Current.WikiPayam.ApiToken = "wiki-token-2";
        settings.Current.License.LicenseKey = "KEY-0002";
        // A GUID file name keeps the export out of the settings folder and apart from other runs.
        var export = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        await settings.ExportNonSecretAsync(export);
        var exported = await File.ReadAllTextAsync(export);
        Assert.Contains("admin", exported);
        Assert.DoesNotContain("ami-secret-2", exported);
        Assert.DoesNotContain("wiki-token-2", exported);
        Assert.DoesNotContain("KEY-0002", exported);

        // This instance never saved, so the folder may not exist yet and is created before the
        // broken file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(settings.SettingsFile)!);
        await File.WriteAllTextAsync(settings.SettingsFile, "this is { not json");
        await settings.LoadAsync();
        // Username was "admin" in memory before the load, so "" shows that LoadAsync replaced
        // Current with defaults rather than keeping it. 5038 is the default AMI port.
        Assert.Equal("", settings.Current.Asterisk.Username);
        Assert.Equal(5038, settings.Current.Asterisk.Port);
    }

    [Fact]
    public void UrlPreviewFillsTheDomainOnceSlashedAndTheEscapedNumberWithoutRegardToCase()
    {
        // The domain's trailing slash is dropped, so no double slash appears. "+98 21" is escaped
        // as "%2B98%2021".
        Assert.Equal("https://crm.example/main/call_controller.cfm?tel=%2B98%2021",
            UrlTemplateHelper.Build(new CallerPopupSettings().UrlTemplate, "crm.example/", "+98 21"));
        // The lower-case {phone} is still filled, and an unescaped number passes through as is.
        Assert.Equal("https://crm.example/c?n=0912", UrlTemplateHelper.Build("https://{DOMAIN}/c?n={phone}", "crm.example", "0912"));
    }
}
