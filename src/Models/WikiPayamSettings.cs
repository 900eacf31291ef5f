/*
 * SMS settings, disabled by default. ApiToken is JsonIgnore, so it is not written with the rest.
 * The default message template carries a {company} placeholder. SendMode picks which calls trigger
 * a message, and by default only missed calls do.
 */
using System.Text.Json.Serialization;

namespace AsteriskCallerPopup.Models;

public sealed class WikiPayamSettings
{
    public bool Enabled { get; set; }

    public string BaseUrl { get; set; } = "https://wikipayam.ir/api/v1";

    [JsonIgnore]
    public string ApiToken { get; set; } = "";

    public string Sender { get; set; } = "";

    public string MessageTemplate { get; set; } = "تماس شما با {company} دریافت شد. از تماس شما سپاسگزاریم.";

    public SmsSendMode SendMode { get; set; } = SmsSendMode.MissedCallsOnly;

    public bool ExcludeInternalCalls { get; set; } = true;

    public int InternalExtensionMaxLength { get; set; } = 6;
}

public enum SmsSendMode
{
    MissedCallsOnly,
    AfterEveryIncomingCallEnds,
    OnIncomingExternalCall
}
