/*
 * Enumerates the state of the AMI connection, the stages and outcomes of a call, and the kind of
 * PBX being used.
 */
namespace AsteriskCallerPopup.Models;

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    AuthenticationFailed,
    Error
}

public enum CallStatus
{
    Ringing,
    Answered,
    Ended,
    Busy,
    NoAnswer,
    Failed
}

public enum PbxType
{
    Issabel,
    FreePBX,
    VitalPBX,
    Asterisk,
    Other
}
