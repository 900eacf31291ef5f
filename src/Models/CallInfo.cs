/*
 * Describes one call. The identity and party fields are init-only and fixed when the record is
 * created. EndedAt, WasAnswered, Status and FinalDisposition stay settable so they can change as
 * the call progresses.
 */
namespace AsteriskCallerPopup.Models;

public sealed class CallInfo
{
    public string Key { get; init; } = "";

    public string LinkedId { get; init; } = "";

    public string UniqueId { get; init; } = "";

    public string CallerNumberRaw { get; init; } = "";

    public string CallerNumber { get; init; } = "";

    public string CallerName { get; init; } = "";

    public string DestinationExtension { get; init; } = "";

    public string SourceChannel { get; init; } = "";

    public string DestinationChannel { get; init; } = "";

    /// <summary>
    /// Defaults to local time at object creation, not UTC.
    /// </summary>
    public DateTime StartedAt { get; init; } = DateTime.Now;

    public DateTime? EndedAt { get; set; }

    public bool WasAnswered { get; set; }

    /// <summary>
    /// A new call starts as Ringing.
    /// </summary>
    public CallStatus Status { get; set; } = CallStatus.Ringing;

    public string FinalDisposition { get; set; } = "";
}
