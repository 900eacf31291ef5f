using System.IO;

namespace AsteriskCallerPopup.Services.Logging;

/// <summary>
/// Appends diagnostic lines to a daily file under %LOCALAPPDATA%\MiteVio\logs; safe to call from any
/// thread and never throws to its caller.
/// </summary>
public sealed class LogService
{
    private readonly object _sync = new();
    private readonly string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteVio", "logs");

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        try
        {
            var now = DateTime.Now;
            lock (_sync)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(
                    Path.Combine(_folder, $"{now:yyyy-MM-dd}.log"),
                    $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log that cannot be written must not break the call that logged.
        }
    }
}
