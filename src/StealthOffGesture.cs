namespace MeetingCopilot.Core;

/// <summary>
/// Once armed, raising the chin by <see cref="Rise"/> and lowering it again by <see cref="Fall"/>
/// within <see cref="FallWithin"/> seconds of the peak disables stealth. The gesture has to complete
/// within <see cref="ArmSeconds"/> of arming.
/// </summary>
public sealed class StealthOffGesture
{
    public const double ArmSeconds = 8;
    public const double Rise = 100;
    public const double Fall = 100;
    public const double FallWithin = 1.5;

    private double? armedAt;
    private Phase phase;
    private double low, peak, peakAt;

    /// <summary>
    /// Re-arming restarts from Baseline and the ArmSeconds window.
    /// </summary>
    public void Arm(double now)
    {
        armedAt = now;
        phase = Phase.Baseline;
    }

    public void Disarm()
    {
        armedAt = null;
        phase = Phase.Baseline;
    }

    /// <summary>Reports whether the gesture completed on this sample.</summary>
    public bool Feed(double up, double now)
    {
        // Samples are ignored until the gesture is armed.
        if (armedAt is not { } armed) return false;

        if (now - armed > ArmSeconds)
        {
            Disarm();
            return false;
        }

        switch (phase)
        {
            // The first sample after arming seeds the low point.
            case Phase.Baseline:
                low = up;
                phase = Phase.Rising;
                break;

            case Phase.Rising:
                // The rise is measured from the lowest sample seen so far. For example, low 40 and
                // up 140 is enough to move to Falling.
                low = Math.Min(low, up);
                if (up - low >= Rise)
                {
                    phase = Phase.Falling;
                    peak = up;
                    peakAt = now;
                }
                break;

            case Phase.Falling:
                if (up > peak)
                {
                    peak = up;
                    peakAt = now;
                }

                // This is checked before the timeout, so a late sample that completes the fall
                // still counts. For example, peak 300 and up 195 completes.
                if (peak - up >= Fall)
                {
                    Disarm();
                    return true;
                }

                // After a timeout the rise is measured again from the current sample, not from the
                // earlier low.
                if (now - peakAt > FallWithin)
                {
                    phase = Phase.Rising;
                    low = up;
                }
                break;
        }

        return false;
    }

    private enum Phase { Baseline, Rising, Falling }
}
