/*
 * Holds the AMI connection settings. Secret is marked JsonIgnore, so the serializer never writes
 * it with the rest. The port defaults to 5038, the usual AMI port. The reconnect, timeout and
 * heartbeat values are in seconds.
 */
using System.Text.Json.Serialization;

namespace AsteriskCallerPopup.Models;

public sealed class AsteriskSettings
{
    public PbxType PbxType { get; set; } = PbxType.Issabel;

    public string Host { get; set; } = "";

    public int Port { get; set; } = 5038;

    public string Username { get; set; } = "";

    [JsonIgnore]
    public string Secret { get; set; } = "";

    /// <summary>
    /// By default only extension "101" is listed.
    /// </summary>
    public List<string> MonitoredExtensions { get; set; } = ["101"];

    public bool MonitorAllExtensions { get; set; }

    public bool ConnectOnStartup { get; set; } = true;

    public bool AutoReconnect { get; set; } = true;

    public int ReconnectDelaySeconds { get; set; } = 5;

    public int ConnectionTimeoutSeconds { get; set; } = 8;

    public int HeartbeatSeconds { get; set; } = 30;
}
