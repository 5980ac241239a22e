/*
 * Turns a text/event-stream body into one string per event. Lines starting with "data:" are joined
 * with newlines until a blank line ends the event, other lines are skipped, and a last event with
 * no closing blank line is still yielded. A line or an event over 256 K characters throws.
 */
using System.Text;

namespace MeetingCopilot.Core;

/// Reads a text/event-stream body and yields the data of each event in order.
public static class SseReader
{
    public static async IAsyncEnumerable<string> Read(
        Stream stream, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation = default)
    {
        // The caller keeps the stream open, and bytes that are not valid UTF-8 throw.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), false, 4096, leaveOpen: true);
        var data = new StringBuilder();
        while (await reader.ReadLineAsync(cancellation) is { } rawLine)
        {
            if (rawLine.Length > 256 * 1024)
                throw new InvalidDataException("The answer stream exceeded its event limit.");
            if (rawLine.Length == 0)
            {
                if (data.Length > 0)
                    yield return data.ToString();
                data.Clear();
                continue;
            }
            if (!rawLine.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = rawLine[5..];
            // Only one space is dropped, so "data:  x" gives " x".
            if (payload.StartsWith(' ')) payload = payload[1..];
            if (data.Length > 0) data.Append('\n');
            data.Append(payload);
            if (data.Length > 256 * 1024)
                throw new InvalidDataException("The answer stream exceeded its event limit.");
        }
        if (data.Length > 0) yield return data.ToString();
    }
}
