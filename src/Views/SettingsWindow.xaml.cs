/*
 * Edits the application settings through a WPF form. LoadForm copies every section of
 * SettingsService.Current into the controls when the window is built, and TryApplyForm validates
 * the controls and writes them back into that same object before a save, connection test, SMS test
 * or export. Saving persists the settings, then validates the license, activates it or starts a
 * trial, depending on the stored entitlement mode and activation flag; SettingsSaved fires and the
 * window closes only when that step succeeds. The activate and release buttons work on the same
 * license section, and _loadedLicenseKey holds the key last known to be bound so that an active
 * paid key cannot be swapped without a release first. UpdateLicenseUi re-reads the license section
 * after each change to set the button states and the status text.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using AsteriskCallerPopup.Helpers;
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Asterisk;
using AsteriskCallerPopup.Services.Licensing;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Settings;
using AsteriskCallerPopup.Services.Sms;

namespace AsteriskCallerPopup.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Handlers edit the object returned by Current and call SaveAsync to persist it; TryApplyForm
    /// writes into it even when the caller never saves.
    /// </summary>
    private readonly SettingsService _settings;
    /// <summary>
    /// Used only to stop the AMI connection after a paid license has been released.
    /// </summary>
    private readonly AmiConnectionManager _connection;
    private readonly LogService _log;
    /// <summary>
    /// SMS client built with the shared log; used by the token check and by the test-send button.
    /// </summary>
    private readonly WikiPayamService _wikiPayam;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// The key as loaded, or as set by the last successful activation; compared with the entered
    /// key to block replacing an active paid key, and emptied after a release.
    /// </summary>
    private string _loadedLicenseKey = "";

    /// <summary>
    /// Pairs an SMS send mode with its label, so the combo shows Title through DisplayMemberPath
    /// while the code reads Value.
    /// </summary>
    private sealed record SmsModeItem(SmsSendMode Value, string Title);
    /// <summary>
    /// Raised only after a successful save and license step, just before the window closes with
    /// DialogResult true.
    /// </summary>
    public event EventHandler? SettingsSaved;

    public SettingsWindow(SettingsService settings, AmiConnectionManager connection, LogService log, LicenseService licenseService)
    {
        InitializeComponent();
        _settings = settings;
        _connection = connection;
        _log = log;
        _licenseService = licenseService;
        _wikiPayam = new WikiPayamService(log);
        // These combos hold the enum values themselves, so SelectedItem is the enum value and
        // TryApplyForm pattern-matches it back.
        PbxTypeCombo.ItemsSource = Enum.GetValues<PbxType>();
        PhoneModeCombo.ItemsSource = Enum.GetValues<PhoneNormalizationMode>();
        SmsModeCombo.ItemsSource = new[]
        {
            new SmsModeItem(SmsSendMode.MissedCallsOnly, "فقط تماس‌های بی‌پاسخ"),
            new SmsModeItem(SmsSendMode.AfterEveryIncomingCallEnds, "بعد از پایان هر تماس ورودی"),
            new SmsModeItem(SmsSendMode.OnIncomingExternalCall, "هنگام دریافت هر تماس ورودی بیرونی")
        };
        SmsModeCombo.DisplayMemberPath = nameof(SmsModeItem.Title);
        // LoadForm selects items out of the lists assigned above, so it has to run after them.
        LoadForm();
    }

    private void LoadForm()
    {
        // Numbers are put in text boxes here and are parsed back only in TryApplyForm.
        var s = _settings.Current;
        PbxTypeCombo.SelectedItem = s.Asterisk.PbxType;
        HostText.Text = s.Asterisk.Host;
        PortText.Text = s.Asterisk.Port.ToString();
        UsernameText.Text = s.Asterisk.Username;
        SecretBox.Password = s.Asterisk.Secret;
        // Extensions are joined with commas, the same separator TryApplyForm splits on.
        ExtensionsText.Text = string.Join(",", s.Asterisk.MonitoredExtensions);
        MonitorAllCheck.IsChecked = s.Asterisk.MonitorAllExtensions;
        ConnectOnStartupCheck.IsChecked = s.Asterisk.ConnectOnStartup;
        AutoReconnectCheck.IsChecked = s.Asterisk.AutoReconnect;
        ReconnectDelayText.Text = s.Asterisk.ReconnectDelaySeconds.ToString();

        PopupEnabledCheck.IsChecked = s.Popup.Enabled;
        DomainText.Text = s.Popup.Domain;
        UrlTemplateText.Text = s.Popup.UrlTemplate;
        AutoOpenBrowserCheck.IsChecked = s.Popup.OpenBrowserAutomatically;
        PopupTimeoutText.Text = s.Popup.PopupTimeoutSeconds.ToString();
        CloseOnAnswerCheck.IsChecked = s.Popup.CloseOnAnswer;
        CloseOnHangupCheck.IsChecked = s.Popup.CloseOnHangup;
        AlwaysOnTopCheck.IsChecked = s.Popup.AlwaysOnTop;
        AutoCopyCallerIdCheck.IsChecked = s.Popup.AutoCopyCallerIdToClipboard;

        SmsEnabledCheck.IsChecked = s.WikiPayam.Enabled;
        WikiTokenBox.Password = s.WikiPayam.ApiToken;
        WikiSenderText.Text = s.WikiPayam.Sender;
        SmsTemplateText.Text = s.WikiPayam.MessageTemplate;
        ExcludeInternalSmsCheck.IsChecked = s.WikiPayam.ExcludeInternalCalls;
        // Picks the wrapper whose Value matches the saved mode; if none matches, it falls back to
        // the first entry, the missed-calls-only mode.
        SmsModeCombo.SelectedItem = SmsModeCombo.Items.Cast<SmsModeItem>().FirstOrDefault(x => x.Value == s.WikiPayam.SendMode) ?? SmsModeCombo.Items[0];

        PhoneModeCombo.SelectedItem = s.Phone.Mode;
        RemoveFormattingCheck.IsChecked = s.Phone.RemoveFormattingCharacters;
        PrefixRulesText.Text = s.Phone.PrefixRules;
        CustomerNameText.Text = s.Application.CustomerName;
        StartWithWindowsCheck.IsChecked = s.Application.StartWithWindows;
        SettingsPathText.Text = _settings.SettingsFile;
        LicenseKeyBox.Password = s.License.LicenseKey;
        _loadedLicenseKey = s.License.LicenseKey;
        // Runs after both the password box and _loadedLicenseKey are set, because it compares them
        // to enable the activate button.
        UpdateLicenseUi();
    }

    /// <summary>
    /// Checks run in a fixed order (numeric ranges, required AMI fields, extensions, then SMS
    /// fields) and stop at the first failure with its message, writing nothing to settings. Only
    /// when every check passes are all controls copied in. For example, port "70000" returns the
    /// port error even when the host is also empty.
    /// </summary>
    private bool TryApplyForm(out string error)
    {
        error = "";
        // TryParse rejects empty or non-numeric text, and the range pattern rejects both "0" and
        // "65536".
        if (!int.TryParse(PortText.Text, out var port) || port is < 1 or > 65535)
        {
            error = "پورت AMI معتبر نیست.";
            return false;
        }
        if (!int.TryParse(ReconnectDelayText.Text, out var delay) || delay is < 1 or > 300)
        {
            error = "فاصله تلاش مجدد باید بین 1 تا 300 ثانیه باشد.";
            return false;
        }
        // The popup timeout accepts 0, while the reconnect delay above needs at least 1.
        if (!int.TryParse(PopupTimeoutText.Text, out var timeout) || timeout is < 0 or > 600)
        {
            error = "مدت نمایش پاپ‌آپ باید بین 0 تا 600 ثانیه باشد.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(HostText.Text))
        {
            error = "IP یا دامنه مرکز تلفن را وارد کنید.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(UsernameText.Text))
        {
            error = "نام کاربری AMI را وارد کنید.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(SecretBox.Password))
        {
            error = "رمز AMI را وارد کنید.";
            return false;
        }

        // Splits on commas, drops blank entries, trims, then removes case-insensitive duplicates
        // and keeps the first spelling: " 101, 102,,101 " gives ["101","102"].
        var extensions = ExtensionsText.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty list is accepted only when monitor-all is ticked; IsChecked is nullable, and !=
        // true treats null as unticked.
        if (MonitorAllCheck.IsChecked != true && extensions.Count == 0)
        {
            error = "حداقل یک داخلی وارد کنید یا مانیتور همه داخلی‌ها را فعال کنید.";
            return false;
        }

        // The token, sender and template are required only while SMS is enabled; otherwise blank
        // values are stored as they are.
        if (SmsEnabledCheck.IsChecked == true)
        {
            if (string.IsNullOrWhiteSpace(WikiTokenBox.Password))
            {
                error = "برای فعال کردن پیامک، توکن API وی‌کی‌پیام را وارد کنید.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(WikiSenderText.Text))
            {
                error = "برای فعال کردن پیامک، خط ارسال را وارد کنید.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(SmsTemplateText.Text))
            {
                error = "متن پیامک نمی‌تواند خالی باشد.";
                return false;
            }
        }

        var s = _settings.Current;
        // Falls back to a default value when the combo has no enum selection.
        s.Asterisk.PbxType = PbxTypeCombo.SelectedItem is PbxType pbx ? pbx : PbxType.Issabel;
        s.Asterisk.Host = HostText.Text.Trim();
        s.Asterisk.Port = port;
        s.Asterisk.Username = UsernameText.Text.Trim();
        // The secret and the API token are stored untrimmed, unlike the host and username.
        s.Asterisk.Secret = SecretBox.Password;
        s.Asterisk.MonitoredExtensions = extensions;
        s.Asterisk.MonitorAllExtensions = MonitorAllCheck.IsChecked == true;
        s.Asterisk.ConnectOnStartup = ConnectOnStartupCheck.IsChecked == true;
        s.Asterisk.AutoReconnect = AutoReconnectCheck.IsChecked == true;
        s.Asterisk.ReconnectDelaySeconds = delay;

        s.Popup.Enabled = PopupEnabledCheck.IsChecked == true;
        s.Popup.Domain = DomainText.Text.Trim();
        s.Popup.UrlTemplate = UrlTemplateText.Text.Trim();
        s.Popup.OpenBrowserAutomatically = AutoOpenBrowserCheck.IsChecked == true;
        s.Popup.PopupTimeoutSeconds = timeout;
        s.Popup.CloseOnAnswer = CloseOnAnswerCheck.IsChecked == true;
        s.Popup.CloseOnHangup = CloseOnHangupCheck.IsChecked == true;
        s.Popup.AlwaysOnTop = AlwaysOnTopCheck.IsChecked == true;
        s.Popup.AutoCopyCallerIdToClipboard = AutoCopyCallerIdCheck.IsChecked == true;

        s.WikiPayam.Enabled = SmsEnabledCheck.IsChecked == true;
        s.WikiPayam.ApiToken = WikiTokenBox.Password;
        s.WikiPayam.Sender = WikiSenderText.Text.Trim();
        s.WikiPayam.MessageTemplate = SmsTemplateText.Text.Trim();
        s.WikiPayam.ExcludeInternalCalls = ExcludeInternalSmsCheck.IsChecked == true;
        // If no wrapper is selected, the missed-calls-only mode is used.
        s.WikiPayam.SendMode = (SmsModeCombo.SelectedItem as SmsModeItem)?.Value ?? SmsSendMode.MissedCallsOnly;

        s.Phone.Mode = PhoneModeCombo.SelectedItem is PhoneNormalizationMode mode ? mode : PhoneNormalizationMode.IranLocal;
        s.Phone.RemoveFormattingCharacters = RemoveFormattingCheck.IsChecked == true;
        // Prefix rules are stored untrimmed, as typed.
        s.Phone.PrefixRules = PrefixRulesText.Text;

        // The display name is set to a fixed value on every apply, whatever was loaded.
        s.Application.AppDisplayName = "MiteVio";
        s.Application.CustomerName = CustomerNameText.Text.Trim();
        s.Application.StartWithWindows = StartWithWindowsCheck.IsChecked == true;

        // The new key enters settings here, before SaveButton_Click decides whether it may change.
        s.License.LicenseKey = LicenseKeyBox.Password.Trim();
        return true;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryApplyForm(out var error))
        {
            MessageBox.Show(error, "تنظیمات MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var licenseConfig = _settings.Current.License;
        // Compared case-insensitively, so "Paid" also counts as paid.
        var isPaid = string.Equals(licenseConfig.EntitlementMode, "paid", StringComparison.OrdinalIgnoreCase);
        // An active paid license whose key text was edited: both the box and settings get the
        // loaded key back, and nothing is saved. The other form values applied above stay in
        // Current unsaved.
        if (isPaid && licenseConfig.IsActivated && !string.Equals(_loadedLicenseKey, licenseConfig.LicenseKey, StringComparison.Ordinal))
        {
            MessageBox.Show("برای تغییر کلید خریداری‌شده، ابتدا از دکمه «آزادسازی این دستگاه» استفاده کنید.", "لایسنس MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            LicenseKeyBox.Password = _loadedLicenseKey;
            licenseConfig.LicenseKey = _loadedLicenseKey;
            return;
        }

        // Persists before any license call, so the form values stay stored even if activation then
        // fails.
        await _settings.SaveAsync();

        LicenseCheckResult access;
        // With a key present, an active paid license is revalidated (its key is unchanged, by the
        // check above); any other state activates the key.
        if (!string.IsNullOrWhiteSpace(licenseConfig.LicenseKey))
        {
            // Taken before the license call, so it reflects the state before this attempt.
            var wasTrial = licenseConfig.IsActivated && string.Equals(licenseConfig.EntitlementMode, "trial", StringComparison.OrdinalIgnoreCase);
            access = isPaid && licenseConfig.IsActivated
                ? await _licenseService.ValidateAsync()
                : await _licenseService.ActivateAsync();
            // A rejected key on a device that had an active trial: the key is cleared and saved, a
            // trial is started again with its result ignored, and the failure message below is
            // still shown.
            if (!access.Allowed && wasTrial)
            {
                licenseConfig.LicenseKey = "";
                await _settings.SaveAsync();
                await _licenseService.StartTrialAsync();
                LicenseKeyBox.Password = "";
            }
            if (!access.Allowed)
            {
                UpdateLicenseUi();
                MessageBox.Show(access.Message, "فعال‌سازی لایسنس", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // After success the saved key becomes the reference for later change checks.
            _loadedLicenseKey = licenseConfig.LicenseKey;
        }
        else if (!licenseConfig.IsActivated)
        {
            // A blank key with nothing activated starts a trial; if that is refused, the window
            // stays open.
            access = await _licenseService.StartTrialAsync();
            if (!access.Allowed)
            {
                UpdateLicenseUi();
                MessageBox.Show(access.Message, "نسخه آزمایشی MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Also reached with a blank key on an already activated device, where no license call is
        // made.
        SettingsSaved?.Invoke(this, EventArgs.Empty);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closes without saving; values that a test or export button applied through TryApplyForm
    /// remain in Current.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Works only on the license key; the other form fields are neither validated nor applied.
    /// </summary>
    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var inputKey = LicenseKeyBox.Password.Trim();
        if (string.IsNullOrWhiteSpace(inputKey))
        {
            MessageBox.Show("کلید لایسنس خریداری‌شده را وارد کنید.", "لایسنس MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var licenseConfig = _settings.Current.License;
        var paidActive = licenseConfig.IsActivated &&
                         string.Equals(licenseConfig.EntitlementMode, "paid", StringComparison.OrdinalIgnoreCase);
        // A different key while another paid license is active is refused before anything is
        // written.
        if (paidActive && !string.Equals(_loadedLicenseKey, inputKey, StringComparison.Ordinal))
        {
            MessageBox.Show("این دستگاه اکنون با یک لایسنس خریداری‌شده دیگر فعال است. ابتدا آن را آزاد کنید.", "لایسنس MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var wasTrial = licenseConfig.IsActivated &&
                       string.Equals(licenseConfig.EntitlementMode, "trial", StringComparison.OrdinalIgnoreCase);
        // Both buttons are disabled for the duration of the call; the finally block re-enables
        // activate, and UpdateLicenseUi then sets the real state of both.
        ActivateLicenseButton.IsEnabled = false;
        DeactivateLicenseButton.IsEnabled = false;
        LicenseStatusText.Text = "در حال بررسی لایسنس خریداری‌شده...";
        try
        {
            // The entered key is stored and saved before the call, so after a failure it stays
            // saved unless the device was on a trial.
            licenseConfig.LicenseKey = inputKey;
            await _settings.SaveAsync();
            // The same paid key is revalidated; any other case is an activation.
            var result = paidActive ? await _licenseService.ValidateAsync() : await _licenseService.ActivateAsync();
            if (result.Allowed)
            {
                _loadedLicenseKey = inputKey;
                UpdateLicenseUi();
                MessageBox.Show(result.Message, "لایسنس فعال شد", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Same trial fallback as in SaveButton_Click: clear and save the key, start a
                // trial again, and empty the box.
                if (wasTrial)
                {
                    licenseConfig.LicenseKey = "";
                    await _settings.SaveAsync();
                    await _licenseService.StartTrialAsync();
                    LicenseKeyBox.Password = "";
                }
                UpdateLicenseUi();
                MessageBox.Show(result.Message, "فعال‌سازی ناموفق", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // The release button is left disabled here; UpdateLicenseUi enables it only for an
            // active paid license.
            ActivateLicenseButton.IsEnabled = true;
            UpdateLicenseUi();
        }
    }

    /// <summary>
    /// Acts only on an active paid license, and only after the user answers Yes.
    /// </summary>
    private async void DeactivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var licenseConfig = _settings.Current.License;
        if (!licenseConfig.IsActivated || !string.Equals(licenseConfig.EntitlementMode, "paid", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var confirm = MessageBox.Show(
            "لایسنس خریداری‌شده از این دستگاه آزاد می‌شود و Device Slot آن در سرور قابل استفاده خواهد شد. ادامه می‌دهید؟",
            "آزادسازی لایسنس",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        ActivateLicenseButton.IsEnabled = false;
        DeactivateLicenseButton.IsEnabled = false;
        try
        {
            var result = await _licenseService.DeactivateAsync();
            // If the server could not be reached or refused the release, local state is left
            // untouched so the device slot is not dropped locally while still taken on the server.
            if (!result.Online || licenseConfig.IsActivated)
            {
                MessageBox.Show(result.Message, "آزادسازی لایسنس", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // After a successful release the AMI connection is stopped, the reference key and the
            // box are cleared, and a trial is started whose result is not checked.
            await _connection.StopAsync();
            _loadedLicenseKey = "";
            LicenseKeyBox.Password = "";
            await _licenseService.StartTrialAsync();
            UpdateLicenseUi();
            MessageBox.Show("لایسنس خریداری‌شده از این دستگاه آزاد شد.", "لایسنس MiteVio", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            ActivateLicenseButton.IsEnabled = true;
            UpdateLicenseUi();
        }
    }

    /// <summary>
    /// Recomputes the license controls from the stored license section; it is called after every
    /// load, save attempt, activation and release.
    /// </summary>
    private void UpdateLicenseUi()
    {
        var licenseConfig = _settings.Current.License;
        LicenseStatusText.Text = licenseConfig.LastStatus;
        var paidActive = licenseConfig.IsActivated &&
                         string.Equals(licenseConfig.EntitlementMode, "paid", StringComparison.OrdinalIgnoreCase);
        var trialActive = licenseConfig.IsActivated &&
                          string.Equals(licenseConfig.EntitlementMode, "trial", StringComparison.OrdinalIgnoreCase);
        DeactivateLicenseButton.IsEnabled = paidActive;
        // Activate is disabled only while a paid license is active and the trimmed box text
        // differs from the loaded key: with loaded "A", box "B" disables it, and box " A " enables
        // it.
        ActivateLicenseButton.IsEnabled = !paidActive || string.Equals(_loadedLicenseKey, LicenseKeyBox.Password.Trim(), StringComparison.Ordinal);
        if (licenseConfig.IsActivated)
        {
            // Missing dates show a placeholder; present ones are converted from UTC to local time.
            var expires = licenseConfig.ExpiresAtUtc?.ToLocalTime().ToString("yyyy/MM/dd") ?? "نامشخص";
            var lastChecked = licenseConfig.LastValidatedAtUtc?.ToLocalTime().ToString("yyyy/MM/dd HH:mm") ?? "نامشخص";
            var kind = trialActive ? "آزمایشی ۷ روزه" : "لایسنس خریداری‌شده";
            // The customer name is appended only for a paid license that has a non-empty name.
            var customer = trialActive || string.IsNullOrWhiteSpace(licenseConfig.LicensedCustomer) ? "" : $" | مشتری: {licenseConfig.LicensedCustomer}";
            LicenseDetailsText.Text = $"نوع دسترسی: {kind} | اعتبار تا: {expires} | آخرین بررسی آنلاین: {lastChecked}{customer} | شناسه نصب: {licenseConfig.InstallationId}";
        }
        else
        {
            // With no active access the details text still shows the installation id.
            LicenseDetailsText.Text = "دسترسی فعال نیست. برای خرید لایسنس به renlatro.ir مراجعه کنید. | شناسه نصب: " + licenseConfig.InstallationId;
        }
    }

    private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the purchase site through shell execute; any launch exception is shown as a
            // warning instead of propagating.
            Process.Start(new ProcessStartInfo("https://renlatro.ir/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Requires an activated license, then applies the whole form into settings without saving and
    /// tests only the Asterisk section; the success flag is discarded and just the message is
    /// shown.
    /// </summary>
    private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_settings.Current.License.IsActivated)
        {
            ConnectionTestText.Text = "ابتدا لایسنس این دستگاه را فعال کنید.";
            return;
        }
        if (!TryApplyForm(out var error))
        {
            ConnectionTestText.Text = error;
            return;
        }
        TestConnectionButton.IsEnabled = false;
        ConnectionTestText.Text = "در حال تست اتصال...";
        try
        {
            var (_, message) = await AmiClient.TestConnectionAsync(_settings.Current.Asterisk, _log);
            ConnectionTestText.Text = message;
        }
        finally
        {
            TestConnectionButton.IsEnabled = true;
        }
    }

    private async void WikiTestButton_Click(object sender, RoutedEventArgs e)
    {
        // SMS fields are checked by TryApplyForm only while SMS is enabled, so this check can run
        // with a blank token.
        if (!TryApplyForm(out var error))
        {
            WikiTestText.Text = error;
            return;
        }

        WikiTestButton.IsEnabled = false;
        WikiTestText.Text = "در حال بررسی...";
        try
        {
            // Tests the applied SMS section; only the returned message is shown.
            var (_, message) = await _wikiPayam.TestAsync(_settings.Current.WikiPayam);
            WikiTestText.Text = message;
        }
        finally
        {
            WikiTestButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Requires the token, sender, template and receiver whatever the enabled flag, because the
    /// test sends a real message.
    /// </summary>
    private async void SendTestSmsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryApplyForm(out var error))
        {
            WikiTestText.Text = error;
            return;
        }

        if (string.IsNullOrWhiteSpace(WikiTokenBox.Password) ||
            string.IsNullOrWhiteSpace(WikiSenderText.Text) ||
            string.IsNullOrWhiteSpace(SmsTemplateText.Text))
        {
            WikiTestText.Text = "برای تست ارسال، توکن API، خط ارسال و متن پیام را وارد کنید.";
            return;
        }
        if (string.IsNullOrWhiteSpace(SmsTestReceiverText.Text))
        {
            WikiTestText.Text = "شماره موبایل تست را وارد کنید.";
            return;
        }

        SendTestSmsButton.IsEnabled = false;
        // The enabled flag is forced on for this call only, and the finally block restores the
        // prior value even if the send throws.
        var wasEnabled = _settings.Current.WikiPayam.Enabled;
        _settings.Current.WikiPayam.Enabled = true;
        try
        {
            // Fills the untrimmed template with the receiver number, a fixed sample extension
            // "101" and the customer name.
            var message = SmsAutomationService.FillTemplate(
                SmsTemplateText.Text, SmsTestReceiverText.Text.Trim(), "101", CustomerNameText.Text.Trim());

            var (_, responseMessage) = await _wikiPayam.SendAsync(
                _settings.Current.WikiPayam,
                SmsTestReceiverText.Text.Trim(),
                message);
            WikiTestText.Text = responseMessage;
        }
        finally
        {
            _settings.Current.WikiPayam.Enabled = wasEnabled;
            SendTestSmsButton.IsEnabled = true;
        }
    }

    private void PreviewUrlButton_Click(object sender, RoutedEventArgs e)
    {
        // Builds from the current box text with a sample number, without applying or validating
        // the form.
        MessageBox.Show(
            UrlTemplateHelper.Build(UrlTemplateText.Text, DomainText.Text, "09120000000"),
            "پیش‌نمایش URL",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void OpenWikiTokenPageButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the SMS provider's API token page; failures are shown as a warning.
            Process.Start(new ProcessStartInfo("https://wikipayam.ir/my-profile#api-access") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenRenlatroWebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same shell-execute pattern as the buy button, with the same error handling.
            Process.Start(new ProcessStartInfo("https://renlatro.ir/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenRenlatroEmailButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A mailto target is handed to the default mail handler; failures are shown as a
            // warning.
            Process.Start(new ProcessStartInfo("mailto:info@renlatro.ir") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "MiteVio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The target file is chosen first; the form is validated and applied only after the user
    /// confirms, then exported through ExportNonSecretAsync. The main settings file is not saved
    /// here.
    /// </summary>
    private async void ExportSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "خروجی تنظیمات بدون اطلاعات محرمانه",
            Filter = "JSON (*.json)|*.json",
            FileName = "bootstrap.settings.json"
        };
        // ShowDialog returns a nullable bool; only true proceeds, so cancelling or closing the
        // dialog does nothing.
        if (dialog.ShowDialog(this) == true)
        {
            if (!TryApplyForm(out var error))
            {
                MessageBox.Show(error, "تنظیمات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await _settings.ExportNonSecretAsync(dialog.FileName);
            MessageBox.Show("فایل تنظیمات بدون AMI Secret، توکن وی‌کی‌پیام و License Key ایجاد شد.", "خروجی تنظیمات", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
