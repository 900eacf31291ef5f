/*
 * Boots the tray application: it loads settings, checks the license, and passes Asterisk manager
 * events through the call router into popups and SMS automation. It also runs an hourly license
 * heartbeat. Every call and frame handler first checks License.IsActivated, so deactivation
 * silences popups, SMS and routing without unhooking events. The AMI connection manager is shared
 * by the tray, the settings window and the heartbeat, and each of them may start, restart or stop
 * it. Shutdown cancels the heartbeat and stops the connection, then disposes the tray and popup
 * service before the application exits.
 */
using System.Windows;
using AsteriskCallerPopup.Services.Asterisk;
using AsteriskCallerPopup.Services.Browser;
using AsteriskCallerPopup.Services.Licensing;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Notification;
using AsteriskCallerPopup.Services.Phone;
using AsteriskCallerPopup.Services.Settings;
using AsteriskCallerPopup.Services.Sms;
using AsteriskCallerPopup.Services.Startup;
using AsteriskCallerPopup.Services.Tray;
using AsteriskCallerPopup.Views;

namespace AsteriskCallerPopup;

public partial class App : global::System.Windows.Application
{
    private SettingsService? _settings;
    private LogService? _log;
    private LicenseService? _licenseService;
    private AmiConnectionManager? _connectionManager;
    private CallEventRouter? _callRouter;
    private PopupWindowService? _popupService;
    private SmsAutomationService? _smsAutomation;
    private TrayIconService? _tray;
    private CancellationTokenSource? _licenseHeartbeatCts;
    private Task? _licenseHeartbeatTask;

    /// <summary>
    /// Order matters here. Settings must be loaded before the license check and before any service
    /// reads _settings.Current. The startup license result then decides whether settings open first
    /// and whether the connection starts.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _log = new LogService();
        _settings = new SettingsService(_log);
        await _settings.LoadAsync();

        _licenseService = new LicenseService(_settings, _log);
        LicenseCheckResult startupLicense = await _licenseService.CheckStartupAsync();
        _log.Info($"License startup status: allowed={startupLicense.Allowed}, online={startupLicense.Online}, message={startupLicense.Message}");

        StartupService startup = new(_log);
        startup.Apply(_settings.Current.Application.StartWithWindows);

        PhoneNormalizer normalizer = new();
        BrowserService browser = new(_log);
        _popupService = new PopupWindowService(_settings, browser, _log);
        WikiPayamService smsProvider = new(_log);
        _smsAutomation = new SmsAutomationService(_settings, smsProvider, _log);

        _callRouter = new CallEventRouter(_settings, normalizer, _log);
        _callRouter.CallRinging += (_, call) =>
        {
            if (!_settings.Current.License.IsActivated) return;
            _popupService.ShowIncomingCall(call);
            // SMS sending starts without being awaited, so the event handler returns at once; its
            // failures are not observed here.
            _ = _smsAutomation.OnRingingAsync(call);
        };
        _callRouter.CallAnswered += (_, call) =>
        {
            if (!_settings.Current.License.IsActivated) return;
            _popupService.OnAnswered(call);
        };
        _callRouter.CallEnded += (_, call) =>
        {
            if (!_settings.Current.License.IsActivated) return;
            _popupService.OnEnded(call);
            _ = _smsAutomation.OnEndedAsync(call);
        };

        _connectionManager = new AmiConnectionManager(_settings, _log);
        _connectionManager.EventReceived += (_, frame) =>
        {
            // Frames that arrive while the license is inactive are dropped rather than routed.
            if (!_settings.Current.License.IsActivated) return;
            _callRouter.Handle(frame);
        };

        _tray = new TrayIconService(_settings, _connectionManager, _log);
        _tray.SettingsRequested += (_, _) => ShowSettings();
        _tray.ExitRequested += (_, _) => ShutdownApp();
        _tray.PopupEnabledChanged += (_, enabled) =>
        {
            // The tray toggle is written to settings and saved in the background without waiting
            // for the save.
            _settings.Current.Popup.Enabled = enabled;
            _ = _settings.SaveAsync();
        };
        _connectionManager.StatusChanged += (_, status) => _tray.SetConnectionStatus(status);

        // Settings open as a topmost modal dialog when setup is incomplete or the startup license
        // check refused. ShowDialog blocks here until the window closes, so the code below runs
        // after the user finishes.
        if (!_settings.Current.IsConfigured || !startupLicense.Allowed)
            ShowSettings(firstRun: true);

        // The connection starts only when the license is activated, connect-on-startup is set and
        // setup is configured; the returned task is not awaited.
        if (_settings.Current.License.IsActivated && _settings.Current.Asterisk.ConnectOnStartup && _settings.Current.IsConfigured)
            _connectionManager.StartAsync();

        StartLicenseHeartbeatLoop();
    }

    private void ShowSettings(bool firstRun = false)
    {
        if (_settings is null || _connectionManager is null || _log is null || _licenseService is null)
            return;
        // Dispatcher.Invoke runs the window on the UI thread, whatever thread raised the tray
        // event.
        Dispatcher.Invoke(() =>
        {
            SettingsWindow window = new(_settings, _connectionManager, _log, _licenseService) { Topmost = firstRun };
            // After a save, the Windows startup setting is reapplied. The AMI connection is
            // restarted if the license is active and setup is complete, or stopped otherwise.
            window.SettingsSaved += async (_, _) =>
            {
                StartupService startupService = new(_log);
                startupService.Apply(_settings.Current.Application.StartWithWindows);
                if (_settings.Current.License.IsActivated && _settings.Current.IsConfigured)
                    await _connectionManager.RestartAsync();
                else
                    await _connectionManager.StopAsync();
            };
            window.ShowDialog();
        });
    }

    /// <summary>
    /// Each pass sleeps one hour first, so no check runs at launch. The loop ends only on
    /// cancellation; any other exception is logged and the loop goes on.
    /// </summary>
    private void StartLicenseHeartbeatLoop()
    {
        if (_licenseService is null || _settings is null || _connectionManager is null || _log is null)
            return;

        _licenseHeartbeatCts = new CancellationTokenSource();
        CancellationToken token = _licenseHeartbeatCts.Token;
        _licenseHeartbeatTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromHours(1), token);
                    var license = _settings.Current.License;
                    if (!license.IsActivated)
                        continue;

                    // The local expiry check needs no network. An expired license is deactivated
                    // and given a status message chosen by whether the mode is trial. It is then
                    // saved and the connection is stopped.
                    if (license.ExpiresAtUtc.HasValue && DateTime.UtcNow >= license.ExpiresAtUtc.Value)
                    {
                        license.IsActivated = false;
                        license.LastStatus = string.Equals(license.EntitlementMode, "trial", StringComparison.OrdinalIgnoreCase)
                            ? "دوره آزمایشی ۷ روزه به پایان رسیده است. برای ادامه، لایسنس تهیه کنید."
                            : "اعتبار لایسنس به پایان رسیده است.";
                        await _settings.SaveAsync();
                        await _connectionManager.StopAsync();
                        continue;
                    }

                    // Online validation is throttled to once per 24 hours. For example, a license
                    // validated 5 hours ago is skipped on about the next 19 hourly passes.
                    if (license.LastValidatedAtUtc.HasValue && (DateTime.UtcNow - license.LastValidatedAtUtc.Value) < TimeSpan.FromHours(24))
                        continue;

                    // Trial entitlements use a separate heartbeat call; the mode is compared
                    // case-insensitively, so "Trial" also counts.
                    LicenseCheckResult health = string.Equals(license.EntitlementMode, "trial", StringComparison.OrdinalIgnoreCase)
                        ? await _licenseService.TrialHeartbeatAsync(token)
                        : await _licenseService.HeartbeatAsync(token);
                    _log.Info($"Entitlement heartbeat: mode={license.EntitlementMode}, allowed={health.Allowed}, online={health.Online}, message={health.Message}");
                    if (!health.Allowed)
                    {
                        await _connectionManager.StopAsync();
                        continue;
                    }

                    // A passing heartbeat starts the connection again when connect-on-startup is
                    // set, which reconnects after an earlier refusal stopped it.
                    if (_settings.Current.Asterisk.ConnectOnStartup && _settings.Current.IsConfigured)
                        await _connectionManager.StartAsync();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _log.Error("License heartbeat loop failed.", ex);
                }
            }
        }, token);
    }

    private async void ShutdownApp()
    {
        // Cancelling first wakes the loop's Task.Delay, so the loop can exit while the connection
        // is stopping.
        _licenseHeartbeatCts?.Cancel();
        if (_connectionManager is not null)
            await _connectionManager.StopAsync();
        if (_licenseHeartbeatTask is not null)
        {
            // Waits at most two seconds for the loop; a timeout or any loop exception is ignored
            // so that shutdown always proceeds.
            try { await _licenseHeartbeatTask.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch { }
        }
        _tray?.Dispose();
        _popupService?.Dispose();
        // Shutdown raises OnExit, which disposes the token source and the license service.
        Shutdown();
    }

    /// <summary>
    /// Also runs when the application exits without going through ShutdownApp, which is why it
    /// repeats the cancel and disposal.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _licenseHeartbeatCts?.Cancel();
        _licenseHeartbeatCts?.Dispose();
        _tray?.Dispose();
        _popupService?.Dispose();
        _licenseService?.Dispose();
        base.OnExit(e);
    }
}
