namespace AsteriskCallerPopup.Services.Asterisk;

/// <summary>
/// One AMI frame: its "Key: Value" fields, looked up without regard to case; a missing field reads as "".
/// </summary>
public sealed class AmiMessage
{
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string this[string key] => Fields.TryGetValue(key, out var value) ? value : "";
}
