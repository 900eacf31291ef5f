// WikiPayam stand-in: a small working replacement for the WikiPayam SMS API, which can't be reached
// here. It serves the two calls MiteVio makes, under /api/v1 on a loopback port, with a real token
// check, field checks and a balance that each accepted recipient spends; nothing is canned.
// "Sending" means recording the message (and printing it, when run as a program).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiteVio.Stubs.WikiPayam;

/// <summary>
/// One accepted message for one recipient.
/// </summary>
public sealed record SentSms(string MessageId, string Sender, string Receiver, string Message);

/// <summary>
/// GET /api/v1/user/balance answers {"balance": N}; POST /api/v1/sms/send takes
/// {"sender", "recipients": [...], "message"} and answers {"message_id", "message"}. Both need
/// "Authorization: Bearer TOKEN" (401 otherwise); errors answer {"message": "..."}.
/// </summary>
public sealed class WikiPayamServer : IDisposable
{
    private readonly string _token;
    private readonly HttpListener _listener = new();
    private readonly List<SentSms> _sent = new();
    private readonly object _sync = new();
    private Task? _loop;
    private volatile bool _closed;
    private int _balance;
    private int _nextId = 1;

    public WikiPayamServer(string token, int balance)
    {
        _token = token;
        _balance = balance;
    }

    /// <summary>
    /// Raised for each recipient of an accepted message.
    /// </summary>
    public event Action<SentSms>? Accepted;

    public int Port { get; private set; }

    public string BaseUrl => $"http://127.0.0.1:{Port}/api/v1";

    public int Balance
    {
        get { lock (_sync) return _balance; }
    }

    public IReadOnlyList<SentSms> Sent
    {
        get { lock (_sync) return _sent.ToList(); }
    }

    /// <summary>
    /// Listens on the given port, or on a free one when it is 0.
    /// </summary>
    public void Start(int port = 0)
    {
        Port = port != 0 ? port : FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Closes the port; a stopped server is not started again.
    /// </summary>
    public void Stop()
    {
        _closed = true;
        _listener.Close();
        _loop?.Wait(TimeSpan.FromSeconds(2));
    }

    public void Dispose() => Stop();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (_closed)
            {
                return;
            }

            try
            {
                var (status, reply) = await HandleAsync(context.Request);
                var body = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception)
            {
                // A client that went away must not stop the server.
                context.Response.Abort();
            }
        }
    }

    private async Task<(int, JsonObject)> HandleAsync(HttpListenerRequest request)
    {
        var path = request.Url?.AbsolutePath.TrimEnd('/') ?? "";
        var route = $"{request.HttpMethod} {path}";
        if (route is not ("GET /api/v1/user/balance" or "POST /api/v1/sms/send"))
            return (404, Error("Not found."));
        if (request.Headers["Authorization"] != "Bearer " + _token)
            return (401, Error("Invalid API token."));
        if (route == "GET /api/v1/user/balance")
            return (200, new JsonObject { ["balance"] = Balance });

        JsonObject? body;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject;
        }
        catch (JsonException)
        {
            body = null;
        }

        var sender = Text(body?["sender"]);
        var message = Text(body?["message"]);
        var recipients = (body?["recipients"] as JsonArray)?.Select(Text).ToList();
        if (sender is null)
            return (400, Error("sender is required."));
        if (message is null)
            return (400, Error("message is required."));
        if (recipients is null || recipients.Count == 0 || recipients.Any(r => r is null))
            return (400, Error("recipients must be a non-empty list of numbers."));

        List<SentSms> accepted;
        string id;
        lock (_sync)
        {
            if (_balance < recipients.Count)
                return (402, Error("Insufficient balance."));
            _balance -= recipients.Count;
            id = (_nextId++).ToString();
            accepted = recipients.Select(r => new SentSms(id, sender, r!, message)).ToList();
            _sent.AddRange(accepted);
        }

        foreach (var sms in accepted)
            Accepted?.Invoke(sms);
        return (200, new JsonObject { ["message_id"] = id, ["message"] = "Message queued for sending." });
    }

    /// <summary>
    /// A non-blank string, or null for anything else.
    /// </summary>
    private static string? Text(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    private static JsonObject Error(string message) => new() { ["message"] = message };
}
