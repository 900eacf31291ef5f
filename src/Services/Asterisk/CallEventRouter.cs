using System.Collections.Concurrent;
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Phone;
using AsteriskCallerPopup.Services.Settings;

namespace AsteriskCallerPopup.Services.Asterisk;

/// <summary>
/// Follows incoming calls through AMI DialBegin, DialEnd and Hangup frames and raises one event per
/// stage, so the popup and SMS automation see calls rather than raw channels. A call is keyed by its
/// Linkedid, which every channel of the call shares.
/// </summary>
public sealed class CallEventRouter
{
    private readonly SettingsService _settings;
    private readonly PhoneNormalizer _normalizer;
    private readonly LogService _log;
    private readonly ConcurrentDictionary<string, CallInfo> _calls = new();

    public CallEventRouter(SettingsService settings, PhoneNormalizer normalizer, LogService log)
    {
        _settings = settings;
        _normalizer = normalizer;
        _log = log;
    }

    public event EventHandler<CallInfo>? CallRinging;

    public event EventHandler<CallInfo>? CallAnswered;

    public event EventHandler<CallInfo>? CallEnded;

    public void Handle(AmiMessage message)
    {
        switch (message["Event"])
        {
            case "DialBegin":
                OnDialBegin(message);
                break;
            case "DialEnd":
                OnDialEnd(message);
                break;
            case "Hangup":
                OnHangup(message);
                break;
        }
    }

    private void OnDialBegin(AmiMessage message)
    {
        var linkedId = message["Linkedid"];
        var extension = DestinationExtension(message);
        var asterisk = _settings.Current.Asterisk;
        if (!asterisk.MonitorAllExtensions && !asterisk.MonitoredExtensions.Contains(extension))
            return;
        // A ring group dials several extensions for one call; only the first becomes the tracked call.
        if (_calls.ContainsKey(linkedId))
            return;

        var call = new CallInfo
        {
            Key = linkedId + ":" + extension,
            LinkedId = linkedId,
            UniqueId = message["Uniqueid"],
            CallerNumberRaw = message["CallerIDNum"],
            CallerNumber = _normalizer.Normalize(message["CallerIDNum"], _settings.Current.Phone),
            CallerName = message["CallerIDName"],
            DestinationExtension = extension,
            SourceChannel = message["Channel"],
            DestinationChannel = message["DestChannel"]
        };
        _calls[linkedId] = call;
        _log.Info($"Call {call.Key} ringing from {call.CallerNumber}.");
        CallRinging?.Invoke(this, call);
    }

    private void OnDialEnd(AmiMessage message)
    {
        if (!_calls.TryGetValue(message["Linkedid"], out var call))
            return;

        var dialStatus = message["DialStatus"];
        // Once answered, the CANCEL the other ring-group legs report must not change the outcome.
        if (call.WasAnswered)
            return;

        call.FinalDisposition = dialStatus;

        if (dialStatus == "ANSWER")
        {
            call.WasAnswered = true;
            call.Status = CallStatus.Answered;
            _log.Info($"Call {call.Key} answered.");
            CallAnswered?.Invoke(this, call);
            return;
        }

        call.Status = dialStatus switch
        {
            "BUSY" => CallStatus.Busy,
            "NOANSWER" or "CANCEL" => CallStatus.NoAnswer,
            "CONGESTION" or "CHANUNAVAIL" => CallStatus.Failed,
            _ => call.Status
        };
    }

    private void OnHangup(AmiMessage message)
    {
        var linkedId = message["Linkedid"];
        // Only the caller's own channel ends the call; the extension leg hangs up on its own too.
        if (!_calls.TryGetValue(linkedId, out var call) || call.UniqueId != message["Uniqueid"])
            return;

        _calls.TryRemove(linkedId, out _);
        call.EndedAt = DateTime.Now;
        if (call.WasAnswered)
            call.Status = CallStatus.Ended;
        else if (call.Status == CallStatus.Ringing)
            call.Status = CallStatus.NoAnswer;
        _log.Info($"Call {call.Key} ended: {call.Status} ({call.FinalDisposition}).");
        CallEnded?.Invoke(this, call);
    }

    /// <summary>
    /// The peer name in DestChannel: "PJSIP/101-0000001a" and "Local/101@from-queue-00000004;1" both
    /// give 101. Falls back to DestCallerIDNum when the channel has no peer part.
    /// </summary>
    private static string DestinationExtension(AmiMessage message)
    {
        var channel = message["DestChannel"];
        var slash = channel.IndexOf('/');
        if (slash >= 0)
        {
            var peer = channel[(slash + 1)..];
            var end = peer.IndexOf('@');
            if (end < 0)
                end = peer.LastIndexOf('-');
            if (end > 0)
                return peer[..end];
        }

        return message["DestCallerIDNum"];
    }
}
