namespace MeetingCopilot.Core;

/// A server-verified Deepgram streaming authorisation: the lease identity under
/// which its audio is metered, its transport token, and the seconds granted
/// against that same lease.
public sealed record SpeechLease(
    string Id, string Token, int Seconds, string Account = "")
{
    /// Exactly 16 kHz: the lease is billed at that rate and the privacy estimate is
    /// sized from it, so any other sample rate is a bill/disclosure mismatch.
    public static readonly Uri Url = new(
        "wss://api.deepgram.com/v1/listen?model=nova-3&encoding=linear16&sample_rate=16000&channels=1"
        + "&interim_results=true&smart_format=true&punctuate=true"
        + "&endpointing=300&utterance_end_ms=1000&vad_events=true");
}
