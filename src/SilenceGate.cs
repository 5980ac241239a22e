/*
 * Decides, frame by frame, which 16 kHz signed 16-bit mono PCM frames to forward. It tracks the
 * lowest RMS level over the last three seconds as a noise floor, opens when a frame rises well
 * above that floor, and closes after a stretch of quiet. While closed it holds about half a second
 * of recent frames and releases them when speech reopens it. The frame that closes it carries a
 * finalize flag, and byte totals of received and forwarded frames give the audio skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeetingCopilot.Core;

/// <summary>Keeps short pauses as provider context while omitting extended silence at the source.</summary>
public sealed class SilenceGate
{
    public readonly record struct Decision(IReadOnlyList<byte[]> Send, bool Finalize);

    public const double MinSpeechLevel = 0.0025;
    public const double OpenRatio = 3.0;
    public const double CloseRatio = 2.0;
    public const double MaxNoiseFloor = 0.03;
    public const double PreRollSeconds = 0.5;
    public const double HangoverSeconds = 1.2;
    public const double NoiseWindowSeconds = 3.0;
    /// <summary>
    /// 32,000 bytes: 16,000 samples per second at two bytes each.
    /// </summary>
    public const int BytesPerSecond = 16_000 * sizeof(short);

    private readonly Queue<(double Level, double Seconds)> window = new();
    private readonly Queue<byte[]> preRoll = new();
    private double windowSeconds, preRollSeconds, quietSeconds;
    /// <summary>
    /// Starts open, so audio flows until a full hangover of quiet has passed.
    /// </summary>
    private bool open = true;
    private long received, sent;

    public bool IsOpen => open;
    /// <summary>
    /// Pre-roll still held is subtracted because it may yet be released; the result is clamped at
    /// zero.
    /// </summary>
    public double SkippedSeconds => Math.Max(0, received - sent - (long)(preRollSeconds * BytesPerSecond)) / (double)BytesPerSecond;
    public double NoiseFloor { get; private set; }

    public static double Rms(ReadOnlySpan<byte> pcm)
    {
        int samples = pcm.Length / sizeof(short);
        if (samples == 0) return 0;
        double sum = 0;
        for (int i = 0; i < samples; i++)
        {
            // Little-endian sample scaled to [-1, 1): bytes 0x00, 0x40 give 16384 / 32768 = 0.5.
            double sample = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8)) / 32768.0;
            sum += sample * sample;
        }
        return Math.Sqrt(sum / samples);
    }

    public Decision Process(byte[] frame)
    {
        double seconds = frame.Length / (double)BytesPerSecond;
        double level = Rms(frame);
        received += frame.Length;
        window.Enqueue((level, seconds));
        windowSeconds += seconds;
        // Drops the oldest entries while the rest still cover three seconds, so the current frame
        // always remains and Min has input.
        while (windowSeconds - window.Peek().Seconds >= NoiseWindowSeconds)
            windowSeconds -= window.Dequeue().Seconds;
        NoiseFloor = window.Min(static entry => entry.Level);

        // Avoid guessing during a loud room; everything is sent.
        if (NoiseFloor > MaxNoiseFloor)
        {
            // A loud floor forces the gate open and discards held pre-roll, since those frames
            // predate audio that is now sent anyway.
            open = true;
            quietSeconds = 0;
            preRoll.Clear();
            preRollSeconds = 0;
            return Send([frame]);
        }

        // Opening needs a higher level than staying open: with a floor of 0.001, opening needs
        // 0.003 and closing starts below 0.002.
        double openLevel = Math.Max(MinSpeechLevel, NoiseFloor * OpenRatio);
        double closeLevel = Math.Max(MinSpeechLevel * 0.7, NoiseFloor * CloseRatio);
        if (!open)
        {
            if (level < openLevel)
            {
                preRoll.Enqueue(frame);
                preRollSeconds += seconds;
                // Trims to the newest frames covering about half a second.
                while (preRollSeconds - preRoll.Peek().Length / (double)BytesPerSecond >= PreRollSeconds)
                    preRollSeconds -= preRoll.Dequeue().Length / (double)BytesPerSecond;
                return new([], false);
            }
            open = true;
            quietSeconds = 0;
            // Held pre-roll goes out ahead of the frame that opened the gate.
            var frames = preRoll.ToList();
            preRoll.Clear();
            preRollSeconds = 0;
            frames.Add(frame);
            return Send(frames);
        }

        if (level >= closeLevel)
        {
            quietSeconds = 0;
            return Send([frame]);
        }
        quietSeconds += seconds;
        // Quiet frames keep flowing for 1.2 seconds; the frame reaching that total is still sent,
        // with Finalize set.
        if (quietSeconds < HangoverSeconds)
            return Send([frame]);
        open = false;
        quietSeconds = 0;
        return Send([frame], finalize: true);
    }

    private Decision Send(IReadOnlyList<byte[]> frames, bool finalize = false)
    {
        // Every released frame is counted here, which keeps SkippedSeconds consistent.
        foreach (var frame in frames) sent += frame.Length;
        return new(frames, finalize);
    }
}
