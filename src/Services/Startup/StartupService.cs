using AsteriskCallerPopup.Services.Logging;
using Microsoft.Win32;

namespace AsteriskCallerPopup.Services.Startup;

public sealed class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MiteVio";
    private readonly LogService _log;

    public StartupService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Writes or removes the current user's Run entry holding the quoted path of this program; a
    /// failure is logged, not thrown.
    /// </summary>
    public void Apply(bool startWithWindows)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (startWithWindows)
            {
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            _log.Error("Could not update the start-with-Windows entry.", ex);
        }
    }
}
