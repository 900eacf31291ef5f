/*
 * General application options; starting with Windows and diagnostic logging are both on by
 * default.
 */
namespace AsteriskCallerPopup.Models;

public sealed class ClientApplicationSettings
{
    public string AppDisplayName { get; set; } = "MiteVio";

    public string CustomerName { get; set; } = "";

    public bool StartWithWindows { get; set; } = true;

    public bool EnableDiagnosticLog { get; set; } = true;
}
