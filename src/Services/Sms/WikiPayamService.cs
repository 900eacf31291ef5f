using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Logging;

namespace AsteriskCallerPopup.Services.Sms;

/// <summary>
/// Client for the WikiPayam SMS API. Both calls answer with (ok, text to show) and never throw, since
/// the settings window shows the text as it is and the call automation discards its tasks.
/// </summary>
public sealed class WikiPayamService
{
    private readonly LogService _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public WikiPayamService(LogService log)
    {
        _log = log;
    }

    public async Task<(bool, string)> TestAsync(WikiPayamSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.ApiToken))
            return (false, "توکن API وی‌کی‌پیام وارد نشده است.");

        try
        {
            using var request = NewRequest(HttpMethod.Get, settings, "user/balance");
            using var response = await _http.SendAsync(request);
            var reply = await ReadJsonAsync(response);
            if (response.IsSuccessStatusCode)
            {
                var balance = Find(reply, "balance");
                return (true, balance is null ? "اتصال به وی‌کی‌پیام برقرار است." : $"اتصال به وی‌کی‌پیام برقرار است. اعتبار: {balance}");
            }

            _log.Warn($"WikiPayam balance check refused: {(int)response.StatusCode} {Find(reply, "message")}");
            return (false, "بررسی وی‌کی‌پیام ناموفق بود: " + Refusal(response, reply));
        }
        catch (Exception ex)
        {
            _log.Error("WikiPayam balance check failed.", ex);
            return (false, $"سرور وی‌کی‌پیام در دسترس نیست: {ex.Message}");
        }
    }

    public async Task<(bool, string)> SendAsync(WikiPayamSettings settings, string receiver, string message)
    {
        if (!settings.Enabled)
            return (false, "ارسال پیامک غیرفعال است.");
        if (string.IsNullOrWhiteSpace(settings.ApiToken) || string.IsNullOrWhiteSpace(settings.Sender) ||
            string.IsNullOrWhiteSpace(receiver) || string.IsNullOrWhiteSpace(message))
            return (false, "توکن، خط ارسال، گیرنده یا متن پیامک خالی است.");

        try
        {
            using var request = NewRequest(HttpMethod.Post, settings, "sms/send");
            request.Content = JsonContent.Create(new { sender = settings.Sender, recipients = new[] { receiver }, message });
            using var response = await _http.SendAsync(request);
            var reply = await ReadJsonAsync(response);
            if (response.IsSuccessStatusCode)
            {
                _log.Info($"SMS sent to {receiver}, id {Find(reply, "message_id")}.");
                return (true, "پیامک ارسال شد.");
            }

            _log.Warn($"SMS to {receiver} refused: {(int)response.StatusCode} {Find(reply, "message")}");
            return (false, "پیامک ارسال نشد: " + Refusal(response, reply));
        }
        catch (Exception ex)
        {
            _log.Error($"SMS to {receiver} failed.", ex);
            return (false, $"پیامک ارسال نشد؛ سرور وی‌کی‌پیام در دسترس نیست: {ex.Message}");
        }
    }

    private static HttpRequestMessage NewRequest(HttpMethod method, WikiPayamSettings settings, string path)
    {
        var request = new HttpRequestMessage(method, settings.BaseUrl.Trim().TrimEnd('/') + "/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiToken.Trim());
        request.Headers.Accept.ParseAdd("application/json");
        return request;
    }

    /// <summary>
    /// A rejected token gets its own text, since it is the usual cause; otherwise the server's own
    /// message is shown, or the status code when it gave none.
    /// </summary>
    private static string Refusal(HttpResponseMessage response, JsonElement? reply)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return "توکن API وی‌کی‌پیام نادرست است.";
        var message = Find(reply, "message");
        return string.IsNullOrWhiteSpace(message) ? $"کد پاسخ {(int)response.StatusCode}" : message;
    }

    /// <summary>
    /// The reply's exact shape is not documented, so a body that is not JSON is read as empty
    /// rather than failing the call.
    /// </summary>
    private static async Task<JsonElement?> ReadJsonAsync(HttpResponseMessage response)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A top-level property of the reply, found without regard to case.
    /// </summary>
    private static string? Find(JsonElement? reply, string name)
    {
        if (reply is not { ValueKind: JsonValueKind.Object } root)
            return null;
        foreach (var p in root.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        }

        return null;
    }
}
