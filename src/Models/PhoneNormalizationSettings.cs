/*
 * Selects how phone numbers are normalized. The default is IranLocal with formatting characters
 * removed, and PrefixRules is an empty string by default.
 */
namespace AsteriskCallerPopup.Models;

public enum PhoneNormalizationMode
{
    AsReceived,
    DigitsOnly,
    IranLocal
}

public sealed class PhoneNormalizationSettings
{
    public PhoneNormalizationMode Mode { get; set; } = PhoneNormalizationMode.IranLocal;

    public bool RemoveFormattingCharacters { get; set; } = true;

    public string PrefixRules { get; set; } = "";
}
