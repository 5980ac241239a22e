/*
 * Streams queued PCM frames over a WebSocket and raises events for transcript text, utterances,
 * status and failures. Push validates frames into a bounded channel. Start runs a reconnect loop
 * on a background task: each pass obtains a lease, connects with its bearer token, and runs
 * sender, receiver and keep-alive tasks until the first one ends. All socket writes share one
 * semaphore. Usage for each lease is reported when its connection ends. Finish asks the service to
 * close the stream, waits briefly, then disposes, after which Start may be called again.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MeetingCopilot.Core;

/// <summary>Streams short PCM chunks to the Speech API and reports interim and final transcript.</summary>
public sealed class SpeechClient : IAsyncDisposable
{
    /// <summary>
    /// Capacity counts frames, not seconds; when it is full, a write succeeds by discarding the
    /// oldest queued frame.
    /// </summary>
    public const int BufferedFrames = 100;

    private readonly Channel<byte[]> frames;
    private readonly ApiClient api;
    private CancellationTokenSource? lifetime;
    private Task? pump;
    private ClientWebSocket? activeSocket;
    /// <summary>
    /// Serialises writes from the sender, keep-alive and Finish, since a ClientWebSocket allows
    /// only one send at a time.
    /// </summary>
    private readonly SemaphoreSlim sends;
    /// <summary>
    /// Set by Finish on the caller's thread and read by the pump, so it stops both new frames and
    /// reconnects.
    /// </summary>
    private volatile bool finishing;
    /// <summary>
    /// Holds skipped time from gates of earlier connections, because each connection builds a fresh
    /// gate.
    /// </summary>
    private double skippedBefore;
    private SilenceGate? gate;

    public SpeechClient(ApiClient api)
    {
        this.api = api;
        sends = new(1, 1);
        SkipSilence = true;
        frames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(BufferedFrames)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    }

    public bool SkipSilence { get; set; }
    public double SkippedSeconds => skippedBefore + (gate?.SkippedSeconds ?? 0);
    public event Action<string, bool>? Transcript;
    public event Action<string>? Utterance, Status;
    public event Action? Ended;
    public event Action<string>? Failure;

    public string FailureCode { get; private set; } = "";

    public void Push(byte[] pcm)
    {
        // Frames must hold 2 to 32,000 bytes in whole samples: 3,200 bytes (0.1 s) passes, while
        // an odd length or 32,002 bytes throws.
        if (pcm.Length is <= 0 or > SilenceGate.BytesPerSecond || pcm.Length % 2 != 0)
            throw new ArgumentException("Audio must be mono, 16 kHz, signed 16-bit PCM in frames of at most one second.");
        // Before Start, after DisposeAsync or once finishing, frames are dropped without error.
        if (!finishing && lifetime is { IsCancellationRequested: false })
            frames.Writer.TryWrite(pcm);
    }

    public void Start(CancellationToken account)
    {
        // lifetime is reset only by DisposeAsync, so a second Start first needs a dispose.
        if (lifetime is not null) throw new InvalidOperationException("Transcription is already running.");
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(account);
        finishing = false;
        var ct = lifetime.Token;
        pump = Task.Run(async () =>
        {
            // Cancellation is silent, other errors become a Failure unless finishing, and Ended is
            // raised whatever the outcome.
            try { await Run(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { if (!finishing) Failure?.Invoke($"Transcription stopped: {ex.Message}"); }
            finally { Ended?.Invoke(); }
        }, ct);
    }

    private async Task Run(CancellationToken ct)
    {
        // Counts consecutive failed connections; it drives the back-off and the five-attempt
        // limit.
        int failures = 0;
        while (!ct.IsCancellationRequested && !finishing)
        {
            using var socket = new ClientWebSocket();
            // A new socket and handler per attempt, with redirects and cookies turned off.
            using var transport = new HttpMessageInvoker(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            });
            // Published so Finish can send CloseStream on the live connection.
            activeSocket = socket;
            // Cancelled when the lease expires or when the connection is torn down, without
            // cancelling the whole run.
            using var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Usage? usage = null;
            try
            {
                Status?.Invoke(failures == 0 ? "Listening · connecting…" : "Listening · reconnecting…");
                var lease = await api.SpeechTicket(ct).ConfigureAwait(false);
                usage = new(lease);
                // A connection never outlives its lease; expiry cancels all three tasks.
                connection.CancelAfter(TimeSpan.FromSeconds(lease.Seconds));
                socket.Options.SetRequestHeader("Authorization", $"Bearer {lease.Token}");
                await socket.ConnectAsync(SpeechLease.Url, transport, connection.Token).ConfigureAwait(false);
                Status?.Invoke("Listening");
                var send = Send(socket, usage, connection.Token);
                var receive = Receive(socket, usage, connection.Token);
                var monitor = Monitor(socket, usage, connection.Token);
                // Whichever task ends first, by return or by exception, ends the connection.
                var first = await Task.WhenAny(send, receive, monitor).ConfigureAwait(false);
                // Awaiting it rethrows its exception so the catch clauses below can classify it.
                try { await first.ConfigureAwait(false); }
                finally
                {
                    // Cancelling and aborting stop the other two tasks; their own errors are then
                    // ignored.
                    connection.Cancel();
                    socket.Abort();
                    try { await Task.WhenAll(send, receive, monitor).ConfigureAwait(false); } catch { }
                }
                // A connection that ended without error resets the failure count.
                failures = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (ServiceException ex) when (ex.Status is 401 or 402 or 403)
            {
                // These statuses end the run without retry, keeping the code for callers; Receive
                // raises 402 for a non-retryable managed status.
                FailureCode = ex.Code;
                Failure?.Invoke(ex.Message);
                break;
            }
            catch (OperationCanceledException) when (usage is not null)
            {
                // Placed before the general clause so a cancellation after a lease is not counted;
                // one before any lease falls through and counts as a failure.
                failures = 0; // the lease's time ran out: a normal end, not a failed connection
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or HttpRequestException or OperationCanceledException)
            {
                if (finishing) break;
                failures++;
                // A fifth consecutive failure ends the run.
                if (failures >= 5) { Failure?.Invoke("Transcription stopped after repeated connection failures. Start it again to retry."); break; }
                Status?.Invoke("Connection interrupted; reconnecting…");
            }
            finally
            {
                // Reports byte count and reference for every connection that obtained a lease,
                // whatever its outcome.
                if (usage is not null) api.Direct.FinishSpeech(usage.Lease, usage.Bytes, usage.Reference);
            }
            if (finishing) break;
            // Waits 2^failures seconds capped at 8: 1 s after a clean end, then 2, 4, 8, 8.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(8, Math.Pow(2, failures))), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        Status?.Invoke("Stopped");
        activeSocket = null;
    }

    private async Task Send(ClientWebSocket socket, Usage usage, CancellationToken ct)
    {
        // A fresh gate per connection restarts its noise floor and counters; publishing it lets
        // SkippedSeconds include the live gate.
        var silence = SkipSilence ? new SilenceGate() : null;
        gate = silence;
        try
        {
            await foreach (var frame in frames.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                var decision = silence is null ? new SilenceGate.Decision([frame], false) : silence.Process(frame);
                foreach (var part in decision.Send)
                {
                    // Byte budget of the lease: a 60-second lease allows 1,920,000 bytes.
                    // Returning when it is spent ends the connection, and Run then fetches a new
                    // lease.
                    long remaining = usage.Lease.Seconds * (long)SilenceGate.BytesPerSecond - usage.Bytes;
                    if (remaining <= 0) return;
                    // The last part may be cut short to fit the budget.
                    int count = (int)Math.Min(part.Length, remaining);
                    await sends.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // Counted before the send, inside the semaphore; Monitor reads LastSend to
                        // decide on keep-alives.
                        Interlocked.Add(ref usage.Bytes, count);
                        usage.LastSend = Environment.TickCount64;
                        await socket.SendAsync(part.AsMemory(0, count), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
                    }
                    finally { sends.Release(); }
                }
                // Sent after the gate's hangover closes it, following that frame's audio.
                if (decision.Finalize)
                {
                    await sends.WaitAsync(ct).ConfigureAwait(false);
                    try { await socket.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"Finalize\"}"),
                        WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
                    finally { sends.Release(); }
                }
            }
        }
        finally
        {
            if (silence is not null)
            {
                // Folds this gate's total into the running sum before clearing it, so
                // SkippedSeconds loses nothing across reconnects.
                skippedBefore += silence.SkippedSeconds;
                gate = null;
            }
        }
    }

    private async Task Receive(ClientWebSocket socket, Usage usage, CancellationToken ct)
    {
        byte[] chunk = new byte[8192];
        // Collects fragments until EndOfMessage, then parses the whole message.
        using var message = new MemoryStream();
        var utterance = new StringBuilder();
        while (!ct.IsCancellationRequested)
        {
            var received = await socket.ReceiveAsync(chunk.AsMemory(), ct).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close) break;
            message.Write(chunk, 0, received.Count);
            // Above 256 KiB the IOException counts as a connection failure.
            if (message.Length > 256 * 1024) throw new IOException("Transcription event exceeds the size limit.");
            if (!received.EndOfMessage) continue;
            var json = JsonNode.Parse(message.ToArray());
            message.SetLength(0);
            if (Wire.Text(json, "type") == "ManagedStatus")
            {
                // CLIENT_CLOSED ends the receiver normally; other statuses are shown, and
                // retryable false becomes a 402 that stops the run.
                if (Wire.Text(json, "code") == "CLIENT_CLOSED") break;
                Status?.Invoke(Wire.Text(json, "message"));
                if (json?["retryable"]?.GetValue<bool>() == false)
                    throw new ServiceException(402, Wire.Text(json, "code"), Wire.Text(json, "message"));
                continue;
            }
            // Takes the top-level request_id, then metadata.request_id, then keeps the previous
            // reference.
            usage.Reference = ProviderProtocol.Reference(Wire.Text(json, "request_id"))
                ?? ProviderProtocol.Reference(json is null ? null : Wire.Text(json["metadata"], "request_id"))
                ?? usage.Reference;
            // Error events become IOException, so the connection is retried.
            if (Wire.Text(json, "type") == "Error") throw new IOException("Deepgram interrupted transcription.");
            // UtteranceEnd flushes the accumulated final text, if any.
            if (Wire.Text(json, "type") == "UtteranceEnd" && utterance.Length > 0)
            {
                Utterance?.Invoke(utterance.ToString());
                utterance.Clear();
            }
            if (Wire.Text(json, "type") != "Results") continue;
            // Uses the first alternative's transcript; it becomes empty when missing.
            string text = (json?["channel"]?["alternatives"] is { } alternatives ? Wire.Text(alternatives[0], "transcript") : null) ?? "";
            bool final = json?["is_final"]?.GetValue<bool>() == true;
            if (text.Length > 0)
            {
                Transcript?.Invoke(text, final);
                // Interim text is only reported; final text also joins the utterance with a
                // trailing space.
                if (final) utterance.Append(text).Append(' ');
            }
            // speech_final closes the utterance and emits it trimmed.
            if (json?["speech_final"]?.GetValue<bool>() == true && utterance.Length > 0)
            {
                Utterance?.Invoke(utterance.ToString().Trim());
                utterance.Clear();
            }
        }
    }

    /// <summary>
    /// Every five seconds, if nothing was sent in the last four, sends KeepAlive: audio last sent
    /// at 0 s gives a keep-alive at 5 s. KeepAlive does not update LastSend, so during silence one
    /// goes out at each check.
    /// </summary>
    private async Task Monitor(ClientWebSocket socket, Usage usage, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            if (Environment.TickCount64 - Interlocked.Read(ref usage.LastSend) < 4_000) continue;
            await sends.WaitAsync(ct).ConfigureAwait(false);
            try { await socket.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"KeepAlive\"}"), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
            finally { sends.Release(); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Does nothing when not started.
        if (lifetime is null) return;
        lifetime.Cancel();
        // The pump handles its own errors; this only absorbs its cancellation.
        if (pump is not null) { try { await pump.ConfigureAwait(false); } catch (OperationCanceledException) { } }
        lifetime.Dispose();
        // Clearing lifetime allows Start again.
        lifetime = null;
    }

    /// <summary>Finalizes pending speech before closing a voluntary pause.</summary>
    public async Task Finish()
    {
        // Setting this first makes Push drop frames and Run stop instead of reconnecting.
        finishing = true;
        try
        {
            var socket = activeSocket;
            if (socket is { State: WebSocketState.Open })
            {
                // One two-second deadline covers the semaphore wait, the send and the pump wait.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await sends.WaitAsync(deadline.Token).ConfigureAwait(false);
                try { await socket.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"CloseStream\"}"),
                    WebSocketMessageType.Text, true, deadline.Token).ConfigureAwait(false); }
                finally { sends.Release(); }
                // Lets the connection wind down on its own, so events arriving before it ends are
                // still raised; after the deadline, DisposeAsync cancels.
                if (pump is not null) await pump.WaitAsync(deadline.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException) { }
        finally { await DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Per-connection state shared by Run, Send and Monitor; Bytes and LastSend change while other
    /// tasks read them.
    /// </summary>
    private sealed class Usage(SpeechLease lease)
    {
        public readonly SpeechLease Lease = lease;
        public long Bytes;
        public string? Reference;
        public long LastSend = Environment.TickCount64;
    }
}
