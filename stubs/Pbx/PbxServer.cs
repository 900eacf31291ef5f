using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MiteVio.Stubs.Pbx;

/// <summary>
/// Stand-in for the PBX, which can't be had here: a small working AMI server on a loopback port. It
/// sends the banner, checks Login (closing the link on a wrong username or secret),
/// answers Ping and Logoff, refuses other actions before login, and pushes event blocks to every
/// logged-in client.
/// </summary>
public sealed class PbxServer : IAsyncDisposable
{
    private readonly string _username;
    private readonly string _secret;
    private readonly ConcurrentDictionary<TcpClient, Session> _sessions = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private int _logins;
    private int _pings;
    private int _logoffs;

    public PbxServer(string username, string secret)
    {
        _username = username;
        _secret = secret;
    }

    public int Port { get; private set; }

    /// <summary>
    /// Successful logins since start, counting each reconnect.
    /// </summary>
    public int Logins => Volatile.Read(ref _logins);

    public int Pings => Volatile.Read(ref _pings);

    public int Logoffs => Volatile.Read(ref _logoffs);

    public int LoggedInClients => _sessions.Values.Count(s => s.LoggedIn);

    /// <summary>
    /// Listens on 127.0.0.1 at the given port, or at a free one for 0; Port tells which.
    /// </summary>
    public void Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public async Task StopAsync()
    {
        _stop.Cancel();
        _listener?.Stop();
        DropClients();
        if (_acceptLoop is not null)
            await _acceptLoop;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>
    /// Sends one event to every logged-in client. The block is "Key: Value" lines (any line endings,
    /// "Event: ..." first); it goes out with CRLF endings and the blank line that ends an AMI frame.
    /// </summary>
    public async Task SendEventAsync(string block)
    {
        var lines = block.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);
        var frame = string.Join("\r\n", lines) + "\r\n\r\n";
        foreach (var session in _sessions.Values.Where(s => s.LoggedIn))
            await session.WriteAsync(frame);
    }

    /// <summary>
    /// Closes every client link at once, as a PBX restart or a network cut would.
    /// </summary>
    public void DropClients()
    {
        foreach (var tcp in _sessions.Keys)
            tcp.Dispose();
        _sessions.Clear();
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var tcp = await _listener!.AcceptTcpClientAsync(_stop.Token);
                _ = Task.Run(() => ServeAsync(tcp));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        Session session = new(tcp.GetStream());
        _sessions[tcp] = session;
        try
        {
            await session.WriteAsync("PBX stand-in ready\r\n");
            using StreamReader reader = new(tcp.GetStream(), new UTF8Encoding(false));
            Dictionary<string, string> action = new(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                if (line.Length > 0)
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0)
                        action[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                    continue;
                }
                if (action.Count == 0)
                    continue;
                if (!await AnswerAsync(session, action))
                    break;
                action.Clear();
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
        finally
        {
            _sessions.TryRemove(tcp, out _);
            tcp.Dispose();
        }
    }

    /// <summary>
    /// Answers one action; false when the link is to be closed.
    /// </summary>
    private async Task<bool> AnswerAsync(Session session, Dictionary<string, string> action)
    {
        var name = action.GetValueOrDefault("Action", "");
        if (name.Equals("Login", StringComparison.OrdinalIgnoreCase))
        {
            if (action.GetValueOrDefault("Username") != _username || action.GetValueOrDefault("Secret") != _secret)
            {
                await session.WriteAsync("Response: Error\r\nMessage: Wrong username or secret\r\n\r\n");
                return false;
            }
            await session.WriteAsync("Response: Success\r\nMessage: Logged in\r\n\r\n");
            session.LoggedIn = true;
            Interlocked.Increment(ref _logins);
            return true;
        }
        if (!session.LoggedIn)
        {
            await session.WriteAsync("Response: Error\r\nMessage: Log in first\r\n\r\n");
            return true;
        }
        if (name.Equals("Ping", StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref _pings);
            await session.WriteAsync("Response: Success\r\n\r\n");
            return true;
        }
        if (name.Equals("Logoff", StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref _logoffs);
            await session.WriteAsync("Response: Success\r\nMessage: Logged off\r\n\r\n");
            return false;
        }
        await session.WriteAsync("Response: Error\r\nMessage: Unknown action\r\n\r\n");
        return true;
    }

    private sealed class Session(NetworkStream stream)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public volatile bool LoggedIn;

        public async Task WriteAsync(string text)
        {
            await _writeLock.WaitAsync();
            try
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // The client is gone; its reader ends the session.
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}
