using System.Diagnostics;
using AsteriskCallerPopup.Services.Logging;

namespace AsteriskCallerPopup.Services.Browser;

public sealed class BrowserService
{
    private readonly LogService _log;

    public BrowserService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Opens the URL with the shell's default handler; a failure is logged, not thrown.
    /// </summary>
    public void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Error("Could not open " + url, ex);
        }
    }
}
