// Stand-in for the speech provider (api.deepgram.com), which can't be had here: the temporary-token
// grant and the live listen socket. It can't recognize words, so each transcript describes the voice
// it heard in the 16 kHz mono PCM16 audio, from the frames' levels ("voice 1.2 s").
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Stubs;

public static class SpeechStandIn
{
    const int GrantSeconds = 30;

    public static void Map(WebApplication app, ServerState state)
    {
        var grants = new Dictionary<string, DateTimeOffset>();

        app.MapPost("/v1/auth/grant", (HttpContext context) =>
        {
            string header = context.Request.Headers.Authorization.ToString();
            lock (state.Gate)
            {
                if (!header.StartsWith("Token ") || !state.Credentials.Values.Any(c => c.Key is { Provider: "deepgram", Revoked: false } && c.Key.ApiKey == header[6..]))
                    return Results.Json(new { err_code = "INVALID_AUTH", err_msg = "Invalid credentials." }, statusCode: 401);
                string token = string.Join('.', new[] { "{\"alg\":\"HS256\"}", $"{{\"exp\":{DateTimeOffset.UtcNow.AddSeconds(GrantSeconds).ToUnixTimeSeconds()}}}" }
                    .Select(part => ServerStandIn.B64Url(Encoding.UTF8.GetBytes(part))).Append(ServerStandIn.B64Url(RandomNumberGenerator.GetBytes(32))));
                grants[token] = DateTimeOffset.UtcNow.AddSeconds(GrantSeconds);
                return Results.Json(new { access_token = token, expires_in = GrantSeconds });
            }
        });

        app.Map("/v1/listen", async (HttpContext context) =>
        {
            string header = context.Request.Headers.Authorization.ToString();
            bool granted;
            // Only a granted temporary token sent as Bearer opens the socket here. Deepgram also
            // accepts an API key sent as Token on this route, which this stub answers with 401.
            lock (state.Gate) granted = header.StartsWith("Bearer ") && grants.TryGetValue(header[7..], out var until) && until > DateTimeOffset.UtcNow;
            if (!granted || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = granted ? 400 : 401;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            try { await Serve(socket, new Listener(Guid.NewGuid().ToString()), context.RequestAborted); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { } // the client dropped it
        });
    }

    static async Task Serve(WebSocket socket, Listener listener, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var received = await socket.ReceiveAsync(buffer, ct);
            if (received.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;
            byte[] data = message.ToArray();
            message.SetLength(0);
            string type = received.MessageType == WebSocketMessageType.Text ? JsonNode.Parse(data)?["type"]?.GetValue<string>() ?? "" : "";
            // KeepAlive and any other control message are taken quietly.
            var events = received.MessageType == WebSocketMessageType.Binary ? listener.Audio(data)
                : type is "Finalize" or "CloseStream" ? listener.Finalize() : [];
            foreach (var item in events)
                await socket.SendAsync(Encoding.UTF8.GetBytes(item.ToJsonString()), WebSocketMessageType.Text, true, ct);
            if (type == "CloseStream") break;
        }
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }

    /// <summary>Tracks voice and pauses in the audio clock: interim results while voice goes on, a final
    /// one after an endpointing pause, and the end of the utterance after a longer one.</summary>
    sealed class Listener(string requestId)
    {
        const double VoiceLevel = 0.01, Endpoint = 0.3, UtteranceGap = 1.0;
        double clock, start, voice, quiet;
        bool heard;

        public List<JsonObject> Audio(byte[] pcm)
        {
            var events = new List<JsonObject>();
            for (int offset = 0; offset + 1 < pcm.Length; offset += 320)
            {
                var block = pcm.AsSpan(offset, Math.Min(320, pcm.Length - offset) & ~1);
                double sum = 0;
                for (int i = 0; i + 1 < block.Length; i += 2)
                {
                    double sample = (short)(block[i] | block[i + 1] << 8) / 32768.0;
                    sum += sample * sample;
                }
                // Query parameters such as encoding, sample_rate and channels are ignored, and
                // every block is timed as 16 kHz mono PCM16 (32,000 bytes a second). Deepgram
                // takes the audio format from those parameters.
                double seconds = block.Length / 32_000.0;
                if (Math.Sqrt(sum / (block.Length / 2)) >= VoiceLevel)
                {
                    if (voice == 0) start = clock;
                    voice += seconds;
                    quiet = 0;
                    heard = true;
                }
                else quiet += seconds;
                clock += seconds;
                if (voice > 0 && quiet >= Endpoint) events.Add(Result(true, true));
                if (heard && voice == 0 && quiet >= UtteranceGap)
                {
                    heard = false;
                    events.Add(new JsonObject { ["type"] = "UtteranceEnd", ["last_word_end"] = clock - quiet });
                }
            }
            if (voice > 0) events.Add(Result(false, false));
            return events;
        }

        public List<JsonObject> Finalize() => voice > 0 ? [Result(true, false)] : [];

        JsonObject Result(bool final, bool speechFinal)
        {
            var result = new JsonObject
            {
                ["type"] = "Results",
                ["channel"] = new JsonObject { ["alternatives"] = new JsonArray(new JsonObject { ["transcript"] = "voice " + voice.ToString("0.0", CultureInfo.InvariantCulture) + " s" }) },
                ["is_final"] = final,
                ["speech_final"] = speechFinal,
                ["start"] = start,
                ["duration"] = clock - start,
                ["metadata"] = new JsonObject { ["request_id"] = requestId },
            };
            if (final) voice = 0;
            return result;
        }
    }
}
