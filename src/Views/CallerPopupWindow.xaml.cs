/*
 * Shows one incoming call in a small window at the bottom right of the work area, optionally
 * closing it after a configured timeout. Its buttons raise OpenCustomerRequested with the call,
 * copy the caller number, or close the window.
 */
using System.Windows;
using System.Windows.Controls;
using AsteriskCallerPopup.Models;

namespace AsteriskCallerPopup.Views;

public partial class CallerPopupWindow : global::System.Windows.Window
{
    /// <summary>
    /// Null when the timeout is zero or negative, which is why Closed stops it with ?.
    /// </summary>
    private readonly global::System.Windows.Threading.DispatcherTimer _timer;

    public CallInfo Call { get; }

    public event EventHandler<CallInfo>? OpenCustomerRequested;

    public CallerPopupWindow(CallInfo call, CallerPopupSettings settings, string appName)
    {
        InitializeComponent();
        Call = call;
        Topmost = settings.AlwaysOnTop;
        TitleText.Text = $"{appName} - تماس ورودی";
        CallerNumberText.Text = string.IsNullOrWhiteSpace(call.CallerNumber) ? "شماره نامشخص" : call.CallerNumber;
        DestinationText.Text = $"داخلی مقصد: {call.DestinationExtension}";
        TimeText.Text = $"زمان تماس: {call.StartedAt:yyyy/MM/dd HH:mm:ss}";

        if (settings.PopupTimeoutSeconds > 0)
        {
            // For example, a timeout of 20 gives one tick after 20 seconds. The tick stops the
            // timer before closing, so it cannot fire again.
            _timer = new global::System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(settings.PopupTimeoutSeconds) };
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                Close();
            };
            _timer.Start();
        }

        // Positioning waits for Loaded because ActualWidth and ActualHeight are zero until layout
        // has run.
        Loaded += (_, _) => PositionBottomRight();
        Closed += (_, _) => _timer?.Stop();
    }

    private void PositionBottomRight()
    {
        var workArea = System.Windows.SystemParameters.WorkArea;
        // Keeps a 16-pixel margin; with a work-area right edge of 1920 and a width of 300, Left
        // becomes 1604.
        Left = workArea.Right - ActualWidth - 16;
        Top = workArea.Bottom - ActualHeight - 16;
    }

    private void OpenCustomerButton_Click(object sender, RoutedEventArgs e)
    {
        OpenCustomerRequested?.Invoke(this, Call);
    }

    private void CopyCallerIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Call.CallerNumber))
            return;
        // Clipboard access can throw when another process holds the clipboard; the button caption
        // then reports the failure instead.
        try
        {
            System.Windows.Clipboard.SetText(Call.CallerNumber);
            CopyCallerIdButton.Content = "کپی شد";
        }
        catch
        {
            CopyCallerIdButton.Content = "خطای کپی";
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
