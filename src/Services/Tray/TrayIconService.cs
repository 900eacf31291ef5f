using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Asterisk;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;

namespace AsteriskCallerPopup.Services.Tray;

/// <summary>
/// The tray icon and its menu, the program's only always-present window.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly Dispatcher _dispatcher = global::System.Windows.Application.Current.Dispatcher;
    private readonly ContextMenuStrip _menu = new() { RightToLeft = RightToLeft.Yes };
    private readonly NotifyIcon _icon;

    public event EventHandler? SettingsRequested;

    public event EventHandler? ExitRequested;

    public event EventHandler<bool>? PopupEnabledChanged;

    public TrayIconService(SettingsService settings, AmiConnectionManager connection, LogService log)
    {
        _settings = settings;
        var popupItem = new ToolStripMenuItem("نمایش پاپ‌آپ تماس") { CheckOnClick = true, Checked = settings.Current.Popup.Enabled };
        popupItem.CheckedChanged += (_, _) => PopupEnabledChanged?.Invoke(this, popupItem.Checked);
        _menu.Items.Add("تنظیمات", null, (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(popupItem);
        _menu.Items.Add("اتصال مجدد", null, (_, _) =>
        {
            log.Info("Reconnect requested from the tray.");
            _ = connection.RestartAsync();
        });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("خروج", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        // No icon file ships with the program, so a system icon stands in.
        _icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = _menu, Visible = true };
        _icon.DoubleClick += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        SetConnectionStatus(ConnectionStatus.Disconnected);
    }

    /// <summary>
    /// Called from the connection's background thread, so the text is set on the UI thread.
    /// </summary>
    public void SetConnectionStatus(ConnectionStatus status)
    {
        var text = status switch
        {
            ConnectionStatus.Connecting => "در حال اتصال",
            ConnectionStatus.Connected => "متصل",
            ConnectionStatus.AuthenticationFailed => "نام کاربری یا رمز AMI اشتباه است",
            ConnectionStatus.Error => "خطا در اتصال",
            _ => "قطع"
        };
        _dispatcher.BeginInvoke(() => _icon.Text = $"{_settings.Current.Application.AppDisplayName} - {text}");
    }

    public void Dispose()
    {
        // NotifyIcon.Dispose removes the icon from the tray; both calls are safe to repeat.
        _icon.Dispose();
        _menu.Dispose();
    }
}
