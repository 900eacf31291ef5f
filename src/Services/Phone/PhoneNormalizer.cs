using AsteriskCallerPopup.Models;

namespace AsteriskCallerPopup.Services.Phone;

/// <summary>
/// Turns the caller ID Asterisk sends into the form used for display, CRM lookup and SMS, so the same
/// caller reads the same whatever trunk or format the number arrived in.
/// </summary>
public sealed class PhoneNormalizer
{
    public string Normalize(string? raw, PhoneNormalizationSettings settings)
    {
        var number = raw ?? "";
        if (settings.RemoveFormattingCharacters)
            number = string.Concat(number.Where(c => c is not (' ' or '-' or '(' or ')' or '.')));

        number = ApplyPrefixRules(number, settings.PrefixRules);

        return settings.Mode switch
        {
            PhoneNormalizationMode.DigitsOnly => DigitsOf(number),
            PhoneNormalizationMode.IranLocal => ToIranLocal(DigitsOf(number)),
            _ => number
        };
    }

    /// <summary>
    /// Rules are "FROM=TO" lines; only the first matching rule applies, so their order sets priority.
    /// </summary>
    private static string ApplyPrefixRules(string number, string rules)
    {
        foreach (var line in rules.Split('\n'))
        {
            var separator = line.IndexOf('=');
            if (separator < 0)
                continue;

            var from = line[..separator].Trim();
            if (number.StartsWith(from, StringComparison.Ordinal))
                return line[(separator + 1)..].Trim() + number[from.Length..];
        }

        return number;
    }

    private static string DigitsOf(string number) => string.Concat(number.Where(char.IsAsciiDigit));

    /// <summary>
    /// International and prefix-less forms of an Iranian number become 0XXXXXXXXXX; shorter numbers
    /// are internal extensions and are left untouched.
    /// </summary>
    private static string ToIranLocal(string digits)
    {
        if (digits.StartsWith("0098", StringComparison.Ordinal))
            return "0" + digits[4..];
        if (digits.Length == 12 && digits.StartsWith("98", StringComparison.Ordinal))
            return "0" + digits[2..];
        if (digits.Length == 10 && digits[0] != '0')
            return "0" + digits;
        return digits;
    }
}
