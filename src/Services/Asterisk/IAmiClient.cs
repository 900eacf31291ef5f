/*
 * Abstracts an AMI connection. ConnectAsync opens it with the given settings, and SendActionAsync
 * sends an action as key/value fields. Incoming messages arrive through EventReceived and loss of
 * the link through ConnectionClosed.
 */
using AsteriskCallerPopup.Models;

namespace AsteriskCallerPopup.Services.Asterisk;

public interface IAmiClient : IAsyncDisposable
{
    bool IsConnected { get; }

    event EventHandler<AmiMessage>? EventReceived;

    event EventHandler? ConnectionClosed;

    Task ConnectAsync(AsteriskSettings settings, CancellationToken cancellationToken);

    Task SendActionAsync(Dictionary<string, string> fields, CancellationToken cancellationToken);

    Task DisconnectAsync();
}
