/*
 * Fills a URL template by replacing {domain}, {tel} and {phone} in any letter case. The domain is
 * trimmed of spaces and trailing slashes, and the phone is percent-encoded. For example, the phone
 * "+98 21" becomes "%2B98%2021", and the domain " host/ " becomes "host".
 */
namespace AsteriskCallerPopup.Helpers;

public static class UrlTemplateHelper
{
    public static string Build(string? template, string? domain, string? phone)
    {
        var safeDomain = (domain ?? "").Trim().TrimEnd('/');
        var safeTemplate = (template ?? "").Trim();
        var url = ReplaceIgnoreCase(safeTemplate, "{domain}", safeDomain);
        url = ReplaceIgnoreCase(url, "{tel}", Uri.EscapeDataString(phone ?? ""));
        return ReplaceIgnoreCase(url, "{phone}", Uri.EscapeDataString(phone ?? ""));
    }

    private static string ReplaceIgnoreCase(string source, string token, string value)
    {
        var index = source.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            source = source[..index] + value + source[(index + token.Length)..];
            // The search resumes after the inserted value, so a value that contains the token is
            // not replaced again and the loop ends.
            index = source.IndexOf(token, index + value.Length, StringComparison.OrdinalIgnoreCase);
        }

        return source;
    }
}
