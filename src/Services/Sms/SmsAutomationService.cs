using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;

namespace AsteriskCallerPopup.Services.Sms;

/// <summary>
/// Texts callers per the WikiPayam send mode. App discards these tasks, so nothing here may throw:
/// every failure is logged instead.
/// </summary>
public sealed class SmsAutomationService
{
    private readonly SettingsService _settings;
    private readonly WikiPayamService _provider;
    private readonly LogService _log;

    public SmsAutomationService(SettingsService settings, WikiPayamService provider, LogService log)
    {
        _settings = settings;
        _provider = provider;
        _log = log;
    }

    public Task OnRingingAsync(CallInfo call)
        => SendIfAsync(call, mode => mode == SmsSendMode.OnIncomingExternalCall);

    public Task OnEndedAsync(CallInfo call)
        => SendIfAsync(call, mode => mode == SmsSendMode.AfterEveryIncomingCallEnds ||
                                     (mode == SmsSendMode.MissedCallsOnly && !call.WasAnswered));

    /// <summary>
    /// Fills the placeholders without regard to case, with the current local date and time. The
    /// settings window's test send fills its text here too, so the test shows what callers get.
    /// </summary>
    public static string FillTemplate(string template, string callerId, string extension, string company)
    {
        var now = DateTime.Now;
        return template
            .Replace("{caller_id}", callerId, StringComparison.OrdinalIgnoreCase)
            .Replace("{ext}", extension, StringComparison.OrdinalIgnoreCase)
            .Replace("{company}", company, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", now.ToString("yyyy/MM/dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", now.ToString("HH:mm:ss"), StringComparison.OrdinalIgnoreCase);
    }

    private async Task SendIfAsync(CallInfo call, Func<SmsSendMode, bool> modeWants)
    {
        try
        {
            var sms = _settings.Current.WikiPayam;
            if (!sms.Enabled || !modeWants(sms.SendMode) || string.IsNullOrWhiteSpace(call.CallerNumber))
                return;
            // Extensions are short, so a number with few digits is taken for a colleague's phone.
            if (sms.ExcludeInternalCalls && call.CallerNumber.Count(char.IsAsciiDigit) <= sms.InternalExtensionMaxLength)
                return;

            var text = FillTemplate(sms.MessageTemplate, call.CallerNumber, call.DestinationExtension, _settings.Current.Application.CustomerName);
            var (sent, message) = await _provider.SendAsync(sms, call.CallerNumber, text);
            if (!sent)
                _log.Warn($"Call SMS to {call.CallerNumber} not sent: {message}");
        }
        catch (Exception ex)
        {
            _log.Error($"Call SMS to {call.CallerNumber} failed.", ex);
        }
    }
}
