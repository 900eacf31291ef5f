using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;

namespace AsteriskCallerPopup.Services.Asterisk;

/// <summary>
/// Keeps one AMI link up on a background loop: connects with the settings current at each attempt,
/// pings every HeartbeatSeconds, and after a lost link or an error tries again after
/// ReconnectDelaySeconds while AutoReconnect is on. A refused login stops the attempts until the next
/// Start or Restart, since the same credentials would be refused again. Events are raised on
/// background threads.
/// </summary>
public sealed class AmiConnectionManager
{
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly object _sync = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public AmiConnectionManager(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    public event EventHandler<ConnectionStatus>? StatusChanged;

    public event EventHandler<AmiMessage>? EventReceived;

    /// <summary>
    /// Starts the background loop unless it is already running and returns at once; the link comes up
    /// later (watch StatusChanged).
    /// </summary>
    public Task StartAsync()
    {
        lock (_sync)
        {
            if (_loop is { IsCompleted: false })
                return Task.CompletedTask;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _loop = Task.Run(() => RunAsync(token));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends the loop, logging off if connected, and completes once the link is down.
    /// </summary>
    public async Task StopAsync()
    {
        Task? loop;
        lock (_sync)
        {
            loop = _loop;
            _cts?.Cancel();
            _loop = null;
        }
        if (loop is not null)
            await loop;
        StatusChanged?.Invoke(this, ConnectionStatus.Disconnected);
    }

    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                var settings = _settings.Current.Asterisk;
                if (!await ConnectOnceAsync(settings, token) || !settings.AutoReconnect)
                    return;
                await Task.Delay(TimeSpan.FromSeconds(settings.ReconnectDelaySeconds), token);
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Stopped: the link was closed and logged off on the way out.
        }
    }

    /// <summary>
    /// One attempt and, once logged in, the life of that link. False after a refused login, when
    /// trying again is pointless.
    /// </summary>
    private async Task<bool> ConnectOnceAsync(AsteriskSettings settings, CancellationToken token)
    {
        SetStatus(ConnectionStatus.Connecting, token);
        await using AmiClient client = new(_log);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ConnectionClosed += (_, _) => closed.TrySetResult();
        client.EventReceived += (_, frame) => EventReceived?.Invoke(this, frame);
        try
        {
            await client.ConnectAsync(settings, token);
            SetStatus(ConnectionStatus.Connected, token);
            var period = TimeSpan.FromSeconds(settings.HeartbeatSeconds);
            while (!closed.Task.IsCompleted)
            {
                await client.SendActionAsync(new() { ["Action"] = "Ping" }, token);
                await Task.WhenAny(closed.Task, Task.Delay(period, token));
                token.ThrowIfCancellationRequested();
            }
            SetStatus(ConnectionStatus.Error, token);
        }
        catch (AmiAuthenticationException ex)
        {
            _log.Warn(ex.Message);
            SetStatus(ConnectionStatus.AuthenticationFailed, token);
            return false;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            _log.Error($"AMI connection to {settings.Host}:{settings.Port} failed.", ex);
            SetStatus(ConnectionStatus.Error, token);
        }
        return true;
    }

    /// <summary>
    /// A stopped loop no longer reports, so it cannot overwrite the status of the loop after it.
    /// </summary>
    private void SetStatus(ConnectionStatus status, CancellationToken token)
    {
        if (!token.IsCancellationRequested)
            StatusChanged?.Invoke(this, status);
    }
}
