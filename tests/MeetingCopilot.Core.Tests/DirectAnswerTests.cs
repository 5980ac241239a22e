/*
 * Runs full answers through the shared server fixture for each provider. ApiClient.Direct streams
 * text pieces to a callback and returns token usage, and the server later records a usage report.
 * Tests change fields of the shared ServerState and put them back in finally blocks, since other
 * tests in the same collection read them.
 */
using System.Text.Json.Nodes;
using MeetingCopilot.Stubs;

namespace MeetingCopilot.Core.Tests;

[Collection("stand-ins")]
public class DirectAnswerTests(StandInsFixture stubs)
{
    const string Question = "How would you design a rate limiter for our API?";

    ServerState State => stubs.StandIns.State;

    /// <summary>
    /// The background goes into the bg field, so a distinct background gives distinct instructions;
    /// the cache test relies on this.
    /// </summary>
    static JsonNode Request(string background = "") => new JsonObject { ["prompt"] = Question, ["flag"] = "copilot", ["bg"] = background };

    [Theory]
    [InlineData("anthropic", "claude-sonnet-5")]
    [InlineData("openai", "gpt-6-luna")]
    [InlineData("gemini", "gemini-3.8-flash")]
    [InlineData("deepseek", "deepseek-chat")]
    [InlineData("celeris", "celeris-gemma-4")]
    public async Task Each_provider_streams_its_answer_and_the_tokens_are_counted(string provider, string model)
    {
        using var api = await stubs.SignedIn();
        var pieces = new List<string>();
        var usage = await api.Direct.Complete(provider, model, Request(), pieces.Add, default);
        // The server answers by echoing the question, and each streamed piece counts as one output
        // token.
        Assert.Equal("You asked: " + Question, string.Concat(pieces));
        Assert.Equal(pieces.Count, usage.Output);
        Assert.True(usage.Input + usage.CacheRead > 100);

        // The report arrives after Complete returns, so the test polls for it before reading
        // usage. Tokens used must equal the model's weight times the sum of input, cache-read and
        // output tokens.
        await StandInsFixture.Eventually(() => stubs.Reports(api.User!.Id).Any(r => r.Status == "complete"));
        var snapshot = UsageSnapshot.Parse(await api.Json("GET", "/api/usage", null, default))!;
        Assert.Equal(snapshot.ModelCosts![$"{provider}/{model}"].Weight * (usage.Input + usage.CacheRead + usage.Output), snapshot.Tokens.Used);
    }

    [Theory]
    [InlineData("anthropic", "claude-haiku-5-5")] // refused at the count, before any lease
    [InlineData("deepseek", "deepseek-reasoner")] // refused at the answer, whose lease is reported cancelled
    public async Task A_key_the_provider_refuses_is_excluded_and_another_one_answers(string provider, string model)
    {
        using var api = await stubs.SignedIn();
        var revoked = State.Pool.First(k => k.Provider == provider);
        revoked.Revoked = true;
        // The finally block restores the key even when the assertion fails, so later tests keep
        // the full pool.
        try
        {
            Assert.True((await api.Direct.Complete(provider, model, Request(), _ => { }, default)).Output > 0);
        }
        finally { revoked.Revoked = false; }
        await StandInsFixture.Eventually(() => stubs.Reports(api.User!.Id).Any(r => r.Status == "complete"));
        Assert.Equal(provider == "deepseek", stubs.Reports(api.User!.Id).Any(r => r is { Status: "cancelled", FailureStatus: 401 }));
    }

    [Fact]
    public async Task A_request_sent_alongside_a_refused_usage_check_is_dropped_and_the_next_waits_for_the_check()
    {
        using var api = await stubs.SignedIn();
        // Warm runs while the limit still allows use, so only the calls that follow meet the zero
        // limit.
        await api.Direct.Warm("openai", default);
        State.TokenLimit = 0;
        try
        {
            var pieces = new List<string>();
            var overlapped = await Assert.ThrowsAnyAsync<Exception>(() => api.Direct.Complete("openai", "gpt-6-luna", Request(), pieces.Add, default));
            Assert.Equal("OverlapRefused", overlapped.GetType().Name);
            Assert.Equal(402, Assert.IsType<ServiceException>(overlapped.InnerException).Status);
            Assert.Equal(402, (await Assert.ThrowsAsync<ServiceException>(() => api.Direct.Complete("openai", "gpt-6-luna", Request(), pieces.Add, default))).Status);
            // No text reached the callback from either refused call.
            Assert.Empty(pieces);
        }
        finally { State.TokenLimit = 100_000; }
    }

    [Fact]
    public async Task Instructions_sent_again_with_the_same_key_are_read_from_the_cache()
    {
        using var api = await stubs.SignedIn();
        // A fresh GUID background makes sure no other test has already cached these instructions.
        var request = Request(Guid.NewGuid().ToString());
        var first = await api.Direct.Complete("anthropic", "claude-sonnet-5", request, _ => { }, default);
        var second = await api.Direct.Complete("anthropic", "claude-sonnet-5", request, _ => { }, default);
        Assert.Equal((0, first.CacheWrite, 0), (first.CacheRead, second.CacheRead, second.CacheWrite));
        Assert.True(first.CacheWrite > 0);
        // Worked example: if the first call reports 500 input with 400 written to cache, the
        // second reports 100 input and 400 read from cache. Input therefore counts written tokens
        // but not read ones.
        Assert.Equal(first.Input - first.CacheWrite, second.Input);
    }
}
