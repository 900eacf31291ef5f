/*
 * Controls the caller popup. The default URL template uses the {domain} and {tel} placeholders of
 * the kind UrlTemplateHelper.Build replaces. The popup timeout is 20 seconds by default.
 */
namespace AsteriskCallerPopup.Models;

public sealed class CallerPopupSettings
{
    public bool Enabled { get; set; } = true;

    public string Domain { get; set; } = "";

    public string UrlTemplate { get; set; } = "https://{domain}/main/call_controller.cfm?tel={tel}";

    public int PopupTimeoutSeconds { get; set; } = 20;

    public bool OpenBrowserAutomatically { get; set; }

    public bool CloseOnAnswer { get; set; } = true;

    public bool CloseOnHangup { get; set; } = true;

    public bool AlwaysOnTop { get; set; } = true;

    public bool ShowInternalCalls { get; set; } = true;

    public bool AutoCopyCallerIdToClipboard { get; set; }
}
