/*
 * Exercises speech leases and live transcription against the shared server fixture. SpeechTicket
 * grants a lease, Direct.CheckSpeech checks it, and Direct.FinishSpeech reports the audio used in
 * the background. SpeechClient streams pushed frames and raises transcript, utterance, status and
 * failure events. A report that cannot reach the server stays in the client's store until the next
 * sign-in.
 */
using MeetingCopilot.Stubs;

namespace MeetingCopilot.Core.Tests;

[Collection("stand-ins")]
public class ManagedTests(StandInsFixture stubs)
{
    ServerState State => stubs.StandIns.State;

    /// <summary>16 kHz mono PCM16 frames of a tenth of a second: a tone, then silence.</summary>
    public static byte[][] Audio(double toneSeconds, double silenceSeconds) =>
        [.. Enumerable.Range(0, (int)Math.Round((toneSeconds + silenceSeconds) * 10)).Select(frame =>
        {
            var pcm = new byte[3200];
            // 3200 bytes hold 1600 PCM16 samples; frames past the tone skip the loop and stay
            // zero. The sample index counts across frames, so the 440 Hz sine keeps its phase from
            // one frame to the next.
            for (var i = 0; frame < toneSeconds * 10 && i < 1600; i++)
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(10_000 * Math.Sin(2 * Math.PI * 440 * (frame * 1600 + i) / 16_000)));
            return pcm;
        })];

    [Fact]
    public async Task A_speech_lease_is_granted_checked_and_its_report_counted()
    {
        using var api = await stubs.SignedIn();
        await api.Direct.Warm("deepgram", default);
        // The server changes Credentials on its own threads, so the read takes State.Gate; warming
        // must leave exactly one credential for this account.
        lock (State.Gate) Assert.Single(State.Credentials.Values, c => c.Account == api.User!.Id);
        var lease = await api.SpeechTicket(default);
        Assert.Equal(3, lease.Token.Split('.').Length);
        await api.Direct.CheckSpeech(lease, default);
        // 64,000 bytes at 16 kHz and two bytes per sample is 2 s, the seconds used that are
        // checked below. The report is sent in the background, hence the polling.
        api.Direct.FinishSpeech(lease, 64_000, "req-1");
        await StandInsFixture.Eventually(() => stubs.Reports(api.User!.Id).Length == 1);
        var usage = UsageSnapshot.Parse(await api.Json("GET", "/api/usage", null, default))!;
        Assert.Equal(2, usage.Seconds.Used);
    }

    [Fact]
    public async Task A_key_the_grant_refuses_is_excluded_and_another_one_leased()
    {
        using var api = await stubs.SignedIn();
        var revoked = State.Pool.First(k => k.Provider == "deepgram");
        revoked.Revoked = true;
        try
        {
            var lease = await api.SpeechTicket(default);
            await api.Direct.CheckSpeech(lease, default);
            // The refused attempt's lease is reported cancelled with the provider's status.
            await StandInsFixture.Eventually(() => stubs.Reports(api.User!.Id).Any(r => r is { Status: "cancelled", FailureStatus: 401 }));
        }
        finally { revoked.Revoked = false; }
    }

    [Fact]
    public async Task A_report_the_server_missed_stays_in_the_store_until_the_next_sign_in()
    {
        var store = new MemoryStore();
        // A server of its own to stop, over the state whose keys the speech stand-in knows.
        var first = await StandIns.Start(state: State);
        using var api = new ApiClient(store, first.Server.ToString());
        // Before sign-up there is no session, so the ticket is refused with 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<ServiceException>(() => api.SpeechTicket(default))).Status);
        await StandInsFixture.SignUp(api, "flush@example.com");
        var lease = await api.SpeechTicket(default);
        // With the server stopped before FinishSpeech, the report can only go to the store, and
        // the poll finds it by the lease id in a stored item.
        await first.DisposeAsync();
        api.Direct.FinishSpeech(lease, 32_000, "req-2");
        await StandInsFixture.Eventually(() => store.Items.Values.Any(data => System.Text.Encoding.UTF8.GetString(data).Contains(lease.Id)));

        await using var back = await StandIns.Start(state: State);
        // A new client over the same store signs in to the restarted server, and the held report
        // then reaches it.
        using var again = new ApiClient(store, back.Server.ToString());
        await again.SignIn("flush@example.com", "correct horse", default);
        await StandInsFixture.Eventually(() => stubs.Reports(again.User!.Id).Any(r => r.Id == lease.Id));
    }

    [Fact]
    public async Task Live_audio_is_transcribed_with_silence_skipped_and_reported()
    {
        using var api = await stubs.SignedIn();
        var speech = new SpeechClient(api);
        var transcripts = new List<(string Text, bool Final)>();
        var utterance = new TaskCompletionSource<string>();
        var ended = new TaskCompletionSource();
        // Handlers may run on other threads, so the list is locked both on write and on read.
        speech.Transcript += (text, final) => { lock (transcripts) transcripts.Add((text, final)); };
        speech.Utterance += text => utterance.TrySetResult(text);
        speech.Ended += () => ended.TrySetResult();
        // A three-byte buffer is refused before any streaming starts.
        Assert.Throws<ArgumentException>(() => speech.Push(new byte[3]));

        speech.Start(default);
        // One second of tone then three of silence gives 40 frames.
        foreach (var frame in Audio(1, 3)) speech.Push(frame);
        Assert.Equal("voice 1.0 s", await utterance.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await StandInsFixture.Eventually(() => speech.SkippedSeconds > 1);
        await speech.Finish();
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));

        lock (transcripts) Assert.Contains(transcripts, t => !t.Final);
        // The complete report counts 3 seconds for the 4 s of audio pushed.
        await StandInsFixture.Eventually(() => stubs.Reports(api.User!.Id).Any(r => r is { Status: "complete", Consumed: 3 }));
    }

    [Fact]
    public async Task Transcription_renews_an_expired_lease_and_stops_with_the_code_when_no_seconds_are_left()
    {
        using var api = await stubs.SignedIn();
        var failure = new TaskCompletionSource<string>();
        var connects = new List<string>();
        await using var speech = new SpeechClient(api);
        speech.Failure += message => failure.TrySetResult(message);
        speech.Status += status => { if (status.StartsWith("Listening · ")) lock (connects) connects.Add(status); };
        State.SecondsLimit = 1;
        try
        {
            speech.Start(default);
            // A one-second lease runs out: the next one is a fresh connection, not a retry after a failure.
            await StandInsFixture.Eventually(() => { lock (connects) return connects.Count >= 2; });
            lock (connects) Assert.Equal("Listening · connecting…", connects[1]);
            // With the limit at zero the next renewal fails, which raises Failure.
            State.SecondsLimit = 0;
            await failure.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { State.SecondsLimit = 3_600; }
        // The failure code stays readable on the client after the event.
        Assert.Equal("WEEKLY_LIMIT", speech.FailureCode);
    }
}
