using System.Reflection;
using SIPSorcery.Net;

namespace RemoteDesktop.Rtc;

/// <summary>
/// Speeds up the SCTP data channel by tuning SIPSorcery's data sender through reflection.
///
/// <para>Shortens the sender's burst period, raises the slow-start threshold and the
/// initial congestion window, and lowers the T3-rtx retransmission timeouts. A field
/// that is missing or has an unexpected type in the installed SIPSorcery build is
/// skipped.</para>
/// </summary>
public static class SctpThroughputTuner
{
    /// <summary>Burst period of the data sender, in milliseconds.</summary>
    public const int BurstPeriodMilliseconds = 5;

    /// <summary>Slow-start threshold: cwnd grows per round trip until it reaches
    /// this value, then enters congestion avoidance.</summary>
    public const uint SlowStartThresholdBytes = 256 * 1024;

    /// <summary>Initial congestion window, in bytes.</summary>
    public const uint InitialWindowBytes = 64 * 1024;

    /// <summary>Minimum T3-rtx retransmission timeout, in milliseconds.</summary>
    public const int RtoMinimumMilliseconds = 150;

    /// <summary>Initial T3-rtx retransmission timeout before any round trip has
    /// been measured, in milliseconds.</summary>
    public const int RtoInitialMilliseconds = 400;

    /// <summary>
    /// Set only once a full pass reached the end of TryApply; it is never cleared, so a later
    /// failed call leaves it true.
    /// </summary>
    public static bool Applied { get; private set; }

    private static void TrySetUInt(object target, string fieldName, uint value) =>
        TrySet(target, fieldName, typeof(uint), value);

    private static void TrySetInt(object target, string fieldName, int value) =>
        TrySet(target, fieldName, typeof(int), value);

    private static void TrySetDouble(object target, string fieldName, double value) =>
        TrySet(target, fieldName, typeof(double), value);

    private static void TrySet(object target, string fieldName, Type expected, object value)
    {
        // Public and non-public instance fields are both searched, so a field keeps working
        // whether it is exposed or not.
        var field = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // The exact type must match; a missing field or a changed type is skipped silently instead
        // of throwing from SetValue.
        if (field?.FieldType == expected) field.SetValue(target, value);
    }

    /// <summary>
    /// Applies the burst period to the peer connection's live data
    /// sender, plus the slow start / initial window / T3-rtx knobs.
    /// Safe to call any time after the data channel is established.
    /// </summary>
    public static bool TryApply(RTCPeerConnection peerConnection)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        try
        {
            var association = peerConnection.sctp?.RTCSctpAssociation;
            if (association is null) return false;

            const BindingFlags anyAccessFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // The data sender is a private field; if it is absent the tuner reports failure and
            // changes nothing.
            var dataSender = typeof(SctpAssociation).GetField("_dataSender", flags)?.GetValue(association);
            if (dataSender is null) return false;

            var burstField = dataSender.GetType().GetField("_burstPeriodMilliseconds", anyAccessFlags);
            // The burst period is the one required knob: if it is missing nothing else is written
            // and false is returned.
            if (burstField is null || burstField.FieldType != typeof(int)) return false;

            burstField.SetValue(dataSender, BurstPeriodMilliseconds);
            TrySetUInt(dataSender, "_slowStartThreshold", SlowStartThresholdBytes);
            TrySetUInt(dataSender, "_congestionWindow", InitialWindowBytes);
            TrySetInt(dataSender, "_rtoMinimumMilliseconds", RtoMinimumMilliseconds);
            TrySetInt(dataSender, "_rtoInitialMilliseconds", RtoInitialMilliseconds);
            // The live RTO is reset to the initial value, so the new timeouts take effect before
            // the first measured round trip.
            TrySetDouble(dataSender, "_rto", RtoInitialMilliseconds);

            Applied = true;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
