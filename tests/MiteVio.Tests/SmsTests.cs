/*
 * Checks that SmsAutomationService texts callers according to SendMode, and that
 * WikiPayamService's test and send calls report the right result. Each test starts a local
 * WikiPayamServer that accepts "good-token" with a balance of 10. The server records each message
 * in Sent and lowers Balance by one. The settings point the provider at that server. Dispose stops
 * the server after every test.
 */
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;
using AsteriskCallerPopup.Services.Sms;
using MiteVio.Stubs.WikiPayam;
using Xunit;

namespace MiteVio.Tests;

/// <summary>
/// SMS on calls and the settings window's checks, against the WikiPayam stand-in.
/// </summary>
public sealed class SmsTests : IDisposable
{
    /// <summary>
    /// The balance of 10 lets tests see one message cost one unit and lets TestAsync report a known
    /// figure.
    /// </summary>
    private readonly WikiPayamServer _server = new("good-token", 10);
    private readonly LogService _log = new();
    private readonly SettingsService _settings;
    private readonly WikiPayamService _provider;
    private readonly SmsAutomationService _automation;

    public SmsTests()
    {
        // Starts the server before BaseUrl is read into the settings below.
        _server.Start();
        _settings = new SettingsService(_log);
        var sms = _settings.Current.WikiPayam;
        sms.Enabled = true;
        sms.BaseUrl = _server.BaseUrl;
        sms.ApiToken = "good-token";
        sms.Sender = "3000123";
        sms.SendMode = SmsSendMode.MissedCallsOnly;
        // Pipes keep the placeholders apart so the test can split the filled message into fields.
        sms.MessageTemplate = "{CALLER_ID}|{ext}|{Company}|{date}|{time}";
        // Fills {Company} in the template.
        _settings.Current.Application.CustomerName = "شرکت نمونه";
        // As App.xaml.cs joins them.
        _provider = new WikiPayamService(_log);
        _automation = new SmsAutomationService(_settings, _provider, _log);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Builds a call to extension 101 that is unanswered by default, which counts as missed.
    /// </summary>
    private static CallInfo Call(string number, bool answered = false)
        => new() { CallerNumber = number, DestinationExtension = "101", WasAnswered = answered };

    [Fact]
    public async Task MissedCall_TextsCallerTheFilledTemplate()
    {
        // In MissedCallsOnly mode, ringing sends nothing; only the end of an unanswered call sends
        // a message.
        await _automation.OnRingingAsync(Call("09121234567"));
        await _automation.OnEndedAsync(Call("09121234567"));

        var sms = Assert.Single(_server.Sent);
        Assert.Equal("09121234567", sms.Receiver);
        Assert.Equal("3000123", sms.Sender);
        var parts = sms.Message.Split('|');
        // The fields are the caller, the extension, the customer name and the local date as
        // yyyy/MM/dd. The time is checked separately by pattern, since its exact seconds are not
        // known.
        Assert.Equal(["09121234567", "101", "شرکت نمونه", DateTime.Now.ToString("yyyy/MM/dd")], parts[..4]);
        Assert.Matches(@"^\d\d:\d\d:\d\d$", parts[4]);
        // One message brings the balance down from 10 to 9.
        Assert.Equal(9, _server.Balance);
    }

    [Fact]
    public async Task AnsweredCall_TextsNobody()
    {
        await _automation.OnEndedAsync(Call("09121234567", answered: true));

        Assert.Empty(_server.Sent);
    }

    [Fact]
    public async Task InternalNumber_IsSkipped()
    {
        // Six digits is still internal at the default limit of 6; the plus is not a digit.
        await _automation.OnEndedAsync(Call("+123456"));

        Assert.Empty(_server.Sent);
    }

    [Fact]
    public async Task OnIncomingExternalCall_TextsOnRinging()
    {
        _settings.Current.WikiPayam.SendMode = SmsSendMode.OnIncomingExternalCall;

        // Single means the message goes out on ringing and the end of the same call does not send
        // a second.
        await _automation.OnRingingAsync(Call("09121234567"));
        await _automation.OnEndedAsync(Call("09121234567"));

        Assert.Single(_server.Sent);
    }

    [Fact]
    public async Task Test_ShowsBalance()
    {
        // A correct token makes TestAsync succeed and report the server's balance of 10.
        var (ok, message) = await _provider.TestAsync(_settings.Current.WikiPayam);

        Assert.True(ok);
        Assert.Contains("10", message);
    }

    [Fact]
    public async Task Test_WithWrongToken_Fails()
    {
        _settings.Current.WikiPayam.ApiToken = "bad-token";

        var (ok, message) = await _provider.TestAsync(_settings.Current.WikiPayam);

        Assert.False(ok);
        Assert.Contains("توکن API وی‌کی‌پیام نادرست است", message);
    }

    [Fact]
    public async Task Test_WithServerDown_SaysUnreachable()
    {
        // With the server stopped, the request cannot connect, and the provider must say the
        // service is unreachable rather than fail.
        _server.Stop();

        var (ok, message) = await _provider.TestAsync(_settings.Current.WikiPayam);

        Assert.False(ok);
        Assert.Contains("در دسترس نیست", message);
    }

    [Fact]
    public async Task Send_WhenDisabled_SendsNothing()
    {
        // A disabled provider must refuse without contacting the server, so Sent stays empty.
        _settings.Current.WikiPayam.Enabled = false;

        var (ok, _) = await _provider.SendAsync(_settings.Current.WikiPayam, "09121234567", "سلام");

        Assert.False(ok);
        Assert.Empty(_server.Sent);
    }

    [Fact]
    public async Task Send_Refused_ShowsServerMessage()
    {
        // A second server with zero balance refuses the send, and its own error text must reach
        // the returned message.
        using var empty = new WikiPayamServer("good-token", 0);
        empty.Start();
        _settings.Current.WikiPayam.BaseUrl = empty.BaseUrl;

        var (ok, message) = await _provider.SendAsync(_settings.Current.WikiPayam, "09121234567", "سلام");

        Assert.False(ok);
        Assert.Contains("Insufficient balance.", message);
    }
}
