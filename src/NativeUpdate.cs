/*
 * Describes an update feed with its key and channel, and a release entry that can be paired with
 * the raw envelope bytes it arrived in.
 */
namespace MeetingCopilot.Core;

public sealed record NativeUpdateChannel(
    string FeedUrl,
    string PublicKey,
    string Channel,
    string? FallbackFeedUrl = null)
{
    /// <summary>
    /// Yields the primary feed first and then the fallback, skipping null or blank URLs. If both
    /// are blank, the result is empty.
    /// </summary>
    public IEnumerable<string> Feeds() =>
        new[] { FeedUrl, FallbackFeedUrl }
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url!);
}

public sealed record NativeRelease(
    string Version,
    string Platform,
    string Url,
    string Sha256,
    long Size,
    long ExpiresAt);

public sealed record SignedNativeRelease(NativeRelease Release, byte[] Envelope);
