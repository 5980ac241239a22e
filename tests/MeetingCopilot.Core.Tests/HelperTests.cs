/*
 * Tests client helpers with no server. SilenceGate decides per audio frame what to send and when
 * to finalize, and StealthOffGesture detects a rise and fall after Arm. WindowFit places a window
 * back inside the remaining screen areas, and NativeDevice lists network adapters.
 */
namespace MeetingCopilot.Core.Tests;

public class HelperTests
{
    /// <summary>
    /// Each frame is 1600 samples alternating between +level and -level, 3200 bytes in all.
    /// </summary>
    static byte[] Frame(short level) => [.. Enumerable.Range(0, 1600).SelectMany(i => BitConverter.GetBytes((short)(i % 2 == 0 ? level : -level)))];

    [Fact]
    public void The_silence_gate_skips_long_silence_and_sends_the_pre_roll_on_reopening()
    {
        var gate = new SilenceGate();
        var decisions = Enumerable.Range(0, 5).Select(_ => gate.Process(Frame(3000)))
            .Concat(Enumerable.Range(0, 30).Select(_ => gate.Process(Frame(0)))).ToList();
        var closing = decisions.FindIndex(d => d.Finalize);
        // Frames 0 to 4 are loud, so index 16 is the twelfth silent frame.
        Assert.Equal(5 + 11, closing);
        Assert.All(decisions[(closing + 1)..], d => Assert.Empty(d.Send));
        Assert.False(gate.IsOpen);
        var reopened = gate.Process(Frame(3000));
        Assert.Equal(6, reopened.Send.Count);
        // The 18 silent frames after the closing one, less the 5 sent with the loud frame on
        // reopening, leave 13 frames, which is 1.3 s at a tenth of a second each.
        Assert.Equal(1.3, gate.SkippedSeconds, 6);

        var loud = new SilenceGate();
        // Dropping to half the level after ten frames still sends every frame, one per call.
        Assert.All(Enumerable.Range(0, 40).Select(i => loud.Process(Frame((short)(i < 10 ? 3000 : 1500)))), d => Assert.Single(d.Send));
    }

    [Fact]
    public void The_stealth_off_gesture_needs_a_quick_rise_and_fall_after_arming()
    {
        var gesture = new StealthOffGesture();
        Assert.False(gesture.Feed(0, 0));
        gesture.Arm(0);
        // A rise at 1.5 and a fall at 2.5 fire. In the next two runs, either the fall comes 2.5
        // after the rise or the rise comes 7 after arming, and neither fires.
        Assert.Equal([false, false, false, true], new[] { gesture.Feed(10, 1), gesture.Feed(120, 1.5), gesture.Feed(130, 1.7), gesture.Feed(20, 2.5) });

        gesture.Arm(10);
        Assert.Equal([false, false, false, false], new[] { gesture.Feed(0, 10), gesture.Feed(110, 11), gesture.Feed(100, 13), gesture.Feed(0, 13.5) });

        gesture.Arm(20);
        Assert.Equal([false, false, false], new[] { gesture.Feed(0, 21), gesture.Feed(110, 27), gesture.Feed(0, 28.5) });
    }

    [Fact]
    public void A_window_returns_to_the_nearest_remaining_area_and_fits_inside_it()
    {
        var left = new WindowFit.Box(0, 0, 1920, 1080);
        var right = new WindowFit.Box(1920, 0, 1280, 720);
        // Boxes are x, y, width and height. A window already inside the right area stays put; one
        // past its corner is pulled back to 3200-400 by 720-300; with only the left area it is
        // clamped to x 1920-400.
        Assert.Equal((2500, 100), WindowFit.Fit(new(2500, 100, 400, 300), new(2500, 100, 400, 300), [left, right]));
        Assert.Equal((2800, 420), WindowFit.Fit(new(3500, 900, 400, 300), new(3500, 900, 400, 300), [left, right]));
        Assert.Equal((1520, 100), WindowFit.Fit(new(3500, 100, 400, 300), new(3500, 100, 400, 300), [left]));
        Assert.Equal((1920, 0), WindowFit.Fit(new(2500, 50, 2000, 900), new(2500, 50, 2000, 900), [left, right]));
        Assert.Equal((7, 8), WindowFit.Fit(new(7, 8, 1, 1), left, []));
    }

    [Fact]
    public void Device_identity_keeps_only_unicast_six_byte_addresses()
    {
        foreach (var adapter in NativeDevice.Adapters())
        {
            Assert.Matches("^[0-9a-f]{2}(:[0-9a-f]{2}){5}$", adapter.Mac);
            Assert.Equal(0, Convert.ToInt32(adapter.Mac[..2], 16) & 1);
            Assert.NotEqual("00:00:00:00:00:00", adapter.Mac);
        }
    }
}
