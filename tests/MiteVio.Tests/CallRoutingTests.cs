/*
 * Checks that CallEventRouter turns a call's AMI frames into one ringing, one answered and one
 * ended event, and how PhoneNormalizer rewrites numbers. xUnit builds a new instance for each
 * test, so each test gets its own router, unloaded settings and empty _raised list. The Begin, End
 * and Hangup helpers send DialBegin, DialEnd and Hangup frames that share Linkedid 1700000000.1,
 * so the router treats them as one call. The caller's leg is Uniqueid .1 and the extension's leg
 * is .2.
 */
using AsteriskCallerPopup.Models;
using AsteriskCallerPopup.Services.Asterisk;
using AsteriskCallerPopup.Services.Logging;
using AsteriskCallerPopup.Services.Phone;
using AsteriskCallerPopup.Services.Settings;
using Xunit;

namespace MiteVio.Tests;

public sealed class CallRoutingTests
{
    private readonly SettingsService _settings = new(new LogService());
    /// <summary>
    /// Holds every raised event in the order it fired, so tests can compare the stage sequence and
    /// inspect the CallInfo each event carried.
    /// </summary>
    private readonly List<(string Stage, CallInfo Call)> _raised = [];
    private readonly CallEventRouter _router;

    public CallRoutingTests()
    {
        _router = new CallEventRouter(_settings, new PhoneNormalizer(), new LogService());
        _router.CallRinging += (_, call) => _raised.Add(("ringing", call));
        _router.CallAnswered += (_, call) => _raised.Add(("answered", call));
        _router.CallEnded += (_, call) => _raised.Add(("ended", call));
    }

    /// <summary>
    /// Splits each line at its first colon: the key is the text before it and the value is the
    /// trimmed rest. For example, "Channel: PJSIP/trunk-00000001" gives Channel =
    /// "PJSIP/trunk-00000001". Each line must contain a colon, because with IndexOf at -1 the range
    /// line[..-1] throws.
    /// </summary>
    private static AmiMessage Frame(params string[] lines)
    {
        var message = new AmiMessage();
        foreach (var line in lines)
        {
            var colon = line.IndexOf(':');
            message.Fields[line[..colon]] = line[(colon + 1)..].Trim();
        }
        return message;
    }

    /// <summary>
    /// Starts a call from the trunk to the extension in destChannel. The caller's number is spaced
    /// and international so that normalization can be checked.
    /// </summary>
    private void Begin(string destChannel = "PJSIP/101-00000002") =>
        _router.Handle(Frame("Event: DialBegin", "Channel: PJSIP/trunk-00000001", "CallerIDNum: +98 912 345 6789",
            "CallerIDName: Ali", "Uniqueid: 1700000000.1", "Linkedid: 1700000000.1", "DestChannel: " + destChannel,
            "DestCallerIDNum: 101", "DestUniqueid: 1700000000.2"));

    private void End(string dialStatus) =>
        _router.Handle(Frame("Event: DialEnd", "Channel: PJSIP/trunk-00000001", "Uniqueid: 1700000000.1",
            "Linkedid: 1700000000.1", "DestChannel: PJSIP/101-00000002", "DialStatus: " + dialStatus));

    /// <summary>
    /// Defaults to the caller's leg; passing the extension's channel and Uniqueid hangs up only
    /// that leg.
    /// </summary>
    private void Hangup(string channel = "PJSIP/trunk-00000001", string uniqueId = "1700000000.1") =>
        _router.Handle(Frame("Event: Hangup", "Channel: " + channel, "Uniqueid: " + uniqueId,
            "Linkedid: 1700000000.1", "Cause: 16"));

    /// <summary>
    /// Runs one complete call: ring, dial outcome, then the caller's hangup.
    /// </summary>
    private void Call(string dialStatus)
    {
        Begin();
        End(dialStatus);
        Hangup();
    }

    [Fact]
    public void AnsweredCallRaisesRingingAnsweredAndEndedOnce()
    {
        Begin();
        End("ANSWER");
        End("ANSWER"); // a queue's inner Local leg reports its own answer
        End("CANCEL"); // a ring group's other legs are cancelled once one answers
        Hangup("PJSIP/101-00000002", "1700000000.2"); // the extension's leg alone does not end the call
        // Ended must not fire yet: only the extension's leg has hung up, and the extra ANSWER and
        // CANCEL dial ends added no events.
        Assert.Equal(["ringing", "answered"], _raised.Select(r => r.Stage));
        Hangup();

        Assert.Equal(["ringing", "answered", "ended"], _raised.Select(r => r.Stage));
        // The ringing event's object is checked for end state, so the router must update and
        // re-raise the same CallInfo instance.
        var call = _raised[0].Call;
        Assert.Equal("09123456789", call.CallerNumber);
        Assert.Equal("+98 912 345 6789", call.CallerNumberRaw);
        Assert.Equal("101", call.DestinationExtension);
        // The key joins the Linkedid with the destination extension: "1700000000.1" and "101" give
        // "1700000000.1:101".
        Assert.Equal("1700000000.1:101", call.Key);
        Assert.Equal(CallStatus.Ended, call.Status);
        Assert.True(call.WasAnswered);
        Assert.NotNull(call.EndedAt);
        Assert.Equal("ANSWER", call.FinalDisposition);
    }

    [Fact]
    public void CallToExtensionNotMonitoredRaisesNothing()
    {
        // With only 102 monitored, the call to 101 must be dropped before any event is raised.
        _settings.Current.Asterisk.MonitoredExtensions = ["102"];

        Call("ANSWER");

        Assert.Empty(_raised);
    }

    [Theory]
    [InlineData("NOANSWER", CallStatus.NoAnswer)]
    [InlineData("BUSY", CallStatus.Busy)]
    [InlineData("CHANUNAVAIL", CallStatus.Failed)]
    public void UnansweredCallEndsWithItsDialOutcome(string dialStatus, CallStatus expected)
    {
        Call(dialStatus);

        Assert.Equal(["ringing", "ended"], _raised.Select(r => r.Stage));
        Assert.Equal(expected, _raised[1].Call.Status);
        Assert.False(_raised[1].Call.WasAnswered);
        Assert.Equal(dialStatus, _raised[1].Call.FinalDisposition);
    }

    [Theory]
    [InlineData("SIP/101-00000003")]
    [InlineData("Local/101@from-queue-00000004;1")]
    [InlineData("")]
    public void DestinationExtensionComesFromThePeerInDestChannel(string destChannel)
    {
        // With an empty DestChannel, DestCallerIDNum 101 is the only source of the extension that
        // remains.
        Begin(destChannel);

        Assert.Equal("101", _raised[0].Call.DestinationExtension);
    }

    [Theory]
    [InlineData("+98 912 345 6789", "09123456789")]
    [InlineData("0098-912-345-6789", "09123456789")]
    [InlineData("9123456789", "09123456789")]
    [InlineData("09123456789", "09123456789")]
    [InlineData("101", "101")]
    public void IranLocalWritesIranianNumbersInLocalForm(string raw, string expected)
    {
        // Default settings turn +98, 0098 and bare ten-digit mobile forms into a leading 0, and
        // leave the short extension 101 unchanged.
        Assert.Equal(expected, new PhoneNormalizer().Normalize(raw, new PhoneNormalizationSettings()));
    }

    [Fact]
    public void FirstMatchingPrefixRuleReplacesThePrefix()
    {
        // Separators go first, so "+98 21 1234" becomes "+98211234". "9=x" does not match the
        // start, and the blank line and "not a rule" are skipped. The trimmed "+98 = 0" matches
        // first, giving "0" + "211234". "+=00" is never reached.
        var settings = new PhoneNormalizationSettings
        {
            Mode = PhoneNormalizationMode.AsReceived,
            PrefixRules = "9=x\r\n\r\nnot a rule\r\n +98 = 0 \r\n+=00",
        };

        Assert.Equal("0211234", new PhoneNormalizer().Normalize("+98 21 1234", settings));
    }

    [Fact]
    public void FormattingRemovalDropsOnlySeparators()
    {
        var settings = new PhoneNormalizationSettings { Mode = PhoneNormalizationMode.AsReceived };

        // Spaces, parentheses, the dash and the dot are removed, while + and * stay: "+1 (555)
        // 123*45-6.7" becomes "+1555123*4567".
        Assert.Equal("+1555123*4567", new PhoneNormalizer().Normalize("+1 (555) 123*45-6.7", settings));
    }
}
