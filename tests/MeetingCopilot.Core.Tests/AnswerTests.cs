/*
 * Tests the provider helpers without a server. ProviderFailure maps a status, an optional JSON
 * error body and an optional retry hint to a rotate flag, a second flag and a wait in seconds.
 * SseReader turns a byte stream into event data strings, and ManagedEnvelope opens a payload
 * sealed to the client's P-256 public key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MeetingCopilot.Stubs;

namespace MeetingCopilot.Core.Tests;

public class AnswerTests
{
    [Fact]
    public void Failures_rotate_credentials_cool_down_or_reject()
    {
        Assert.Equal(new ProviderFailure(true, true, 0), ProviderFailure.Classify(400, JsonNode.Parse("""{"error":{"code":"API_KEY_INVALID"}}""")));
        Assert.True(ProviderFailure.Classify(429, JsonNode.Parse("""{"error":{"type":"insufficient_quota"}}""")).Rotate);
        Assert.True(ProviderFailure.Classify(404, JsonNode.Parse("""{"error":{"type":"not_found_error"}}""")).Rotate);
        // A fractional retry hint is rounded up, so 11.2 seconds gives 12.
        Assert.Equal(new ProviderFailure(false, true, 12), ProviderFailure.Classify(429, null, "11.2"));
        // An HTTP-date hint 90 s ahead becomes a delay; the 88 to 91 range absorbs time passing
        // during the test and whole-second rounding.
        Assert.InRange(ProviderFailure.Classify(429, null, DateTimeOffset.UtcNow.AddSeconds(90).ToString("R")).RetrySeconds, 88, 91);
        Assert.Equal(30, ProviderFailure.Classify(429, null).RetrySeconds);
        Assert.Equal(new ProviderFailure(false, true, 0), ProviderFailure.Classify(400, JsonNode.Parse("""{"error":{"type":"invalid_request_error"}}""")));
        Assert.Equal(new ProviderFailure(false, true, 0), ProviderFailure.Classify(404, null));
        Assert.Equal(new ProviderFailure(false, false, 0), ProviderFailure.Classify(500, null));
    }

    [Fact]
    public async Task An_html_error_page_keeps_the_status_classification()
    {
        using var response = new HttpResponseMessage(HttpStatusCode.Unauthorized) { Content = new StringContent("<html>denied</html>") };
        // The HTML body is not JSON, yet the 401 status alone still asks for rotation.
        Assert.True((await ProviderFailure.Read(response, default)).Rotate);
    }

    static async Task<List<string>> Events(string text)
    {
        var events = new List<string>();
        await foreach (var data in SseReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(text)))) events.Add(data);
        return events;
    }

    [Fact]
    public async Task The_event_stream_joins_data_lines_and_skips_other_fields()
    {
        // Trace: the event line, the id line and the comment are dropped. The first event's two
        // data lines join with a newline whether or not a space follows the colon. The extra blank
        // line yields no empty event, and the last data line is emitted at end of stream with no
        // closing blank line.
        Assert.Equal(["a\nb", "c", "last"], await Events("event: x\ndata: a\ndata:b\n\nid: 1\n: comment\ndata: c\n\n\ndata: last"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Events(string.Concat(Enumerable.Repeat("data: " + new string('x', 100_000) + "\n", 3))));
    }

    [Fact]
    public void A_managed_envelope_opens_only_for_its_key_version_curve_and_ciphertext()
    {
        using var client = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = client.ExportParameters(false).Q;
        JsonObject Sealed() => ServerStandIn.Seal(new JsonObject { ["apiKey"] = "secret" }, q.X!, q.Y!);
        Assert.Equal("secret", (string)ManagedEnvelope.Open(Sealed(), client)["apiKey"]!);

        // Each Sealed call makes a fresh envelope, so each tampered copy differs from a valid one
        // in one respect: the version, the server key's curve, or one flipped bit in the first
        // ciphertext byte.
        var version = Sealed();
        version["version"] = 2;
        var curve = Sealed();
        curve["serverPublicKey"]!["crv"] = "P-384";
        var altered = Sealed();
        var wire = Convert.FromBase64String((string)altered["ciphertext"]!);
        wire[0] ^= 1;
        altered["ciphertext"] = Convert.ToBase64String(wire);
        foreach (var envelope in new[] { version, curve, altered })
            Assert.ThrowsAny<CryptographicException>(() => ManagedEnvelope.Open(envelope, client));
    }
}
