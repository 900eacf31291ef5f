/*
 * Runs AmiConnectionManager and AmiClient against a real loopback PbxServer. xUnit builds a new
 * instance for each test, so every test gets its own server on a free port, started in
 * InitializeAsync and stopped in DisposeAsync. Status changes and events reach the queues from the
 * manager's threads, so the tests poll for them with Until instead of asserting at once.
 */
using System.Collections.Concurrent;
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Asterisk;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;
using MiteVio.Stubs.Pbx;
using Xunit;

namespace MiteVio.Tests;

public sealed class AmiTests : IAsyncLifetime
{
    private readonly PbxServer _pbx = new("admin", "s3cret");
    private readonly LogService _log = new();

    public Task InitializeAsync()
    {
        _pbx.Start();
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => _pbx.StopAsync();

    /// <summary>
    /// A one-second heartbeat and reconnect delay keep each expected step well inside Until's ten
    /// seconds; for example, two pings come in after about two seconds.
    /// </summary>
    private AsteriskSettings Settings(string secret = "s3cret") => new()
    {
        Host = "127.0.0.1", Port = _pbx.Port, Username = "admin", Secret = secret,
        HeartbeatSeconds = 1, ReconnectDelaySeconds = 1, ConnectionTimeoutSeconds = 3
    };

    /// <summary>
    /// Checks every 20 ms for up to 10 s and returns false on timeout, so Assert.True names the
    /// failing wait.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            await Task.Delay(20);
        }
        return true;
    }

    /// <summary>
    /// The queues are concurrent because the handlers run on the manager's threads, not on the
    /// test's thread.
    /// </summary>
    private (AmiConnectionManager, ConcurrentQueue<ConnectionStatus>, ConcurrentQueue<AmiMessage>) Manager(AsteriskSettings asterisk)
    {
        SettingsService settings = new(_log);
        settings.Current.Asterisk = asterisk;
        AmiConnectionManager manager = new(settings, _log);
        ConcurrentQueue<ConnectionStatus> statuses = new();
        ConcurrentQueue<AmiMessage> events = new();
        manager.StatusChanged += (_, s) => statuses.Enqueue(s);
        manager.EventReceived += (_, e) => events.Enqueue(e);
        return (manager, statuses, events);
    }

    [Fact]
    public async Task ManagerLogsInPingsHandsOnEventsReconnectsAndStops()
    {
        var (manager, statuses, events) = Manager(Settings());
        await manager.StartAsync();
        await manager.StartAsync(); // already running: no second link
        // Two pings show the heartbeat repeats, and exactly one login shows the second StartAsync
        // added no link.
        Assert.True(await Until(() => statuses.Contains(ConnectionStatus.Connected) && _pbx.Pings >= 2));
        Assert.Equal(1, _pbx.Logins);

        await _pbx.SendEventAsync("Event: DialBegin\nLinkedid: 42\nCallerIDNum: 09121234567");
        Assert.True(await Until(() => !events.IsEmpty));
        // The key is looked up as "linkedid" against "Linkedid", and the absent DestChannel is
        // expected to read as an empty string.
        Assert.Equal("42", events.Single()["linkedid"]);
        Assert.Equal("", events.Single()["DestChannel"]);

        _pbx.DropClients();
        // Waiting for five statuses covers the Error from the cut and the whole second Connecting
        // to Connected round.
        Assert.True(await Until(() => _pbx.Logins == 2 && statuses.Count == 5));
        Assert.Equal(
            [ConnectionStatus.Connecting, ConnectionStatus.Connected, ConnectionStatus.Error, ConnectionStatus.Connecting, ConnectionStatus.Connected],
            statuses.ToArray());

        await manager.StopAsync();
        Assert.Equal(ConnectionStatus.Disconnected, statuses.Last());
        // A clean stop is expected to send Logoff, which the server counts before closing that
        // link.
        Assert.True(await Until(() => _pbx.Logoffs == 1 && _pbx.LoggedInClients == 0));
    }

    [Fact]
    public async Task WrongSecretIsAnAuthenticationFailureAndIsNotRetried()
    {
        var (manager, statuses, _) = Manager(Settings("wrong"));
        await manager.StartAsync();
        Assert.True(await Until(() => statuses.Contains(ConnectionStatus.AuthenticationFailed)));
        await Task.Delay(1500); // longer than ReconnectDelaySeconds: no second attempt
        Assert.Equal([ConnectionStatus.Connecting, ConnectionStatus.AuthenticationFailed], statuses.ToArray());
        await manager.StopAsync();
        Assert.Equal(0, _pbx.Logins);
    }

    [Fact]
    public async Task TestConnectionTellsSuccessWrongSecretAndNoServerApart()
    {
        var (ok, _) = await AmiClient.TestConnectionAsync(Settings(), _log);
        Assert.True(ok);
        // A successful test connection is expected to log off again.
        Assert.True(await Until(() => _pbx.Logoffs == 1));

        var (authOk, authMessage) = await AmiClient.TestConnectionAsync(Settings("wrong"), _log);
        Assert.False(authOk);
        Assert.Equal("نام کاربری یا رمز AMI اشتباه است.", authMessage);

        var settings = Settings();
        // The settings still name the port the server just closed, so the attempt cannot connect
        // at all.
        await _pbx.StopAsync();
        var (downOk, downMessage) = await AmiClient.TestConnectionAsync(settings, _log);
        Assert.False(downOk);
        Assert.StartsWith("اتصال به مرکز تلفن برقرار نشد: ", downMessage);
    }
}
