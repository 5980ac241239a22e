using MeetingCopilot.Stubs;

namespace MeetingCopilot.Core.Tests;

[Collection("stand-ins")]
public class ManagedTests(StandInsFixture stubs)
{
    [Fact]
    public async Task A_speech_lease_is_granted_checked_and_its_report_counted()
    {
        using var api = await stubs.SignedIn();
        await api.Direct.Warm("deepgram", default);
        var lease = await api.SpeechTicket(default);
        Assert.Equal(3, lease.Token.Split('.').Length);
        await api.Direct.CheckSpeech(lease, default);
        api.Direct.FinishSpeech(lease, 64_000, "req-1");
        await StandInsFixture.Eventually(() => { lock (stubs.StandIns.State.Gate) return stubs.StandIns.State.Reports.ContainsKey(lease.Id); });
        var usage = UsageSnapshot.Parse(await api.Json("GET", "/api/usage", null, default))!;
        Assert.Equal(2, usage.Seconds.Used);
    }
}
