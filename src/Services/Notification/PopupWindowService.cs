using System.Windows.Threading;
using AsteriskCallerPopup.Helpers;
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Browser;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;
using AsteriskCallerPopup.Views;

namespace AsteriskCallerPopup.Services.Notification;

/// <summary>
/// Shows one CallerPopupWindow per call. Calls arrive on the AMI reader's thread, so all work runs on
/// the WPF dispatcher, and the open windows are only touched there.
/// </summary>
public sealed class PopupWindowService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly BrowserService _browser;
    private readonly LogService _log;
    private readonly Dispatcher _dispatcher = global::System.Windows.Application.Current.Dispatcher;
    private readonly Dictionary<string, CallerPopupWindow> _windows = new();

    public PopupWindowService(SettingsService settings, BrowserService browser, LogService log)
    {
        _settings = settings;
        _browser = browser;
        _log = log;
    }

    public void ShowIncomingCall(CallInfo call) => _dispatcher.BeginInvoke(() =>
    {
        var s = _settings.Current;
        var isInternal = call.CallerNumber.Count(char.IsAsciiDigit) <= s.WikiPayam.InternalExtensionMaxLength;
        if (!s.Popup.Enabled || (isInternal && !s.Popup.ShowInternalCalls))
            return;

        var url = UrlTemplateHelper.Build(s.Popup.UrlTemplate, s.Popup.Domain, call.CallerNumber);
        var window = new CallerPopupWindow(call, s.Popup, s.Application.AppDisplayName);
        window.OpenCustomerRequested += (_, _) => _browser.Open(url);
        // A window that closes by itself (timeout, close button) leaves the set.
        window.Closed += (_, _) => _windows.Remove(call.Key);
        _windows[call.Key] = window;
        window.Show();

        if (s.Popup.OpenBrowserAutomatically)
            _browser.Open(url);
        if (s.Popup.AutoCopyCallerIdToClipboard && !string.IsNullOrWhiteSpace(call.CallerNumber))
        {
            try
            {
                global::System.Windows.Clipboard.SetText(call.CallerNumber);
            }
            catch (Exception ex)
            {
                _log.Error("Could not copy the caller number.", ex);
            }
        }
    });

    public void OnAnswered(CallInfo call) => _dispatcher.BeginInvoke(() =>
    {
        if (_settings.Current.Popup.CloseOnAnswer)
            CloseWindow(call.Key);
    });

    public void OnEnded(CallInfo call) => _dispatcher.BeginInvoke(() =>
    {
        if (_settings.Current.Popup.CloseOnHangup)
            CloseWindow(call.Key);
    });

    public void Dispose() => _dispatcher.Invoke(() =>
    {
        foreach (var window in _windows.Values.ToList())
            window.Close();
    });

    private void CloseWindow(string key)
    {
        if (_windows.TryGetValue(key, out var window))
            window.Close();
    }
}
