// One short run of MeetingCopilot.Core as its host app uses it, against the stand-ins in stubs/.
// Arguments: the server's address and the update feed's public key; example/run starts it.
using System.Text.Json.Nodes;
using MeetingCopilot.Core;

// Secrets go to a fresh temporary folder, so each run starts with an empty store rather than
// reading a previous run's files.
var store = new FileStore(Directory.CreateTempSubdirectory("meeting-copilot-example").FullName);
using var api = new ApiClient(store, args[0]);
// No token is held yet, so the sign-up request goes out without an Authorization header. A refusal
// from the server surfaces as a ServiceException.
await api.Json("POST", AuthRoutes.SignUp, new JsonObject { ["name"] = "Example", ["email"] = "example@example.com", ["password"] = "example password" }, default);
// SignIn checks the email and password rules before any request, clears any earlier session, then
// keeps the returned token and user and points Direct at that user's id.
await api.SignIn("example@example.com", "example password", default);
// User is set by the SignIn call above, which is why the null-forgiving access holds here.
Console.WriteLine($"signed in as {api.User!.Email}");

var workspace = new WorkspaceStore(api, store);
// The workspace is tied to the signed-in user's id before anything is saved or synced.
workspace.SwitchAccount(api.User.Id);
var profile = new Profile { Name = "Backend interview", Role = "Senior engineer", Company = "Acme", ResumeText = "Built the billing queue." };
workspace.SaveProfile(profile);
workspace.SaveNote(new Note(Guid.NewGuid().ToString(), "Ask about the on-call rota.", "prep", "", DateTimeOffset.UtcNow.ToString("O")));
await workspace.Sync();
Console.WriteLine($"workspace: {workspace.Status}, {workspace.Current.Profiles.Count} profile(s), {workspace.Current.Notes.Count} note(s)");

await using (var speech = new SpeechClient(api))
{
    // Completed by the first Utterance event. TrySetResult lets later utterances fire without
    // throwing.
    var utterance = new TaskCompletionSource();
    speech.Transcript += (text, final) => Console.WriteLine($"transcript{(final ? " (final)" : "")}: {text}");
    speech.Utterance += text => { Console.WriteLine($"utterance: {text}"); utterance.TrySetResult(); };
    speech.Start(default);
    // A second of a 440 Hz tone, then three of silence, in 200 ms frames of 16 kHz mono PCM16.
    for (var frame = 0; frame < 20; frame++)
    {
        // 6400 bytes is 3200 PCM16 samples, which is 200 ms at 16 kHz.
        var pcm = new byte[6400];
        // The frame < 5 test leaves frames 5 to 19 all zero: 5 × 200 ms gives 1 s of tone and 15 ×
        // 200 ms gives 3 s of silence. The index frame * 3200 + i keeps the sine's phase
        // continuous across frames, and the amplitude of 8000 stays well under the short range.
        for (var i = 0; frame < 5 && i < 3200; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * (frame * 3200 + i) / 16_000)));
        speech.Push(pcm);
    }
    // Throws TimeoutException if no utterance arrives within 15 s, so Finish is never reached in
    // that case.
    await utterance.Task.WaitAsync(TimeSpan.FromSeconds(15));
    await speech.Finish();
    Console.WriteLine($"silence skipped: {speech.SkippedSeconds:0.0} s");
}

var line = "So, how would you design a rate limiter for our API";
Console.WriteLine($"\"{line}\" looks like a question: {Wire.LooksLikeQuestion(line)}");
var request = (JsonNode)AnswerDepth.Apply(new { prompt = line, flag = "copilot", bg = Wire.Background(profile) }, "copilot", AnswerDepth.Brief);
// Built only to print the URLs and estimate with an output cap of 1024. Complete builds its own
// call from the leased key's limits.
var call = ProviderProtocol.Build("anthropic", "claude-sonnet-5", request, 1024);
Console.WriteLine($"answer request: POST {call.Url} (count at {call.CountUrl}), about {call.Estimate} tokens");
Console.Write("answer: ");
// Console.Write is the piece callback, so the answer prints as it streams.
var answer = await api.Direct.Complete("anthropic", "claude-sonnet-5", request, Console.Write, default);
Console.WriteLine($"\nanswer tokens: {answer.Input} input ({answer.CacheWrite} written to the cache), {answer.Output} output");

var update = await NativeUpdates.CheckSigned(new NativeUpdateChannel("https://updates.example/native/windows-x64.json", args[1], "stable"), "windows-x64", default);
Console.WriteLine(update is null ? "no update" : $"update {update.Release.Version} available: {update.Release.Url}");

// Usage reports reach the server in the background: give the answer's a moment to land.
var usage = UsageSnapshot.Parse(await api.Json("GET", "/api/usage", null, default))!;
// Polls at most 50 times at 100 ms intervals, about 5 s, and keeps the last snapshot even if usage
// is still zero.
for (var wait = 0; usage.Tokens.Used == 0 && wait < 50; wait++)
{
    await Task.Delay(100);
    usage = UsageSnapshot.Parse(await api.Json("GET", "/api/usage", null, default))!;
}
Console.WriteLine($"AI usage: {UsageText.AiSummary(usage.Tokens)}; speech: {UsageText.SpeechSummary(usage.Seconds)}; {UsageText.Reset(usage.ResetAt, DateTimeOffset.UtcNow)}");

/// <summary>The host's secret store: one file per name in a folder.</summary>
sealed class FileStore(string folder) : ISecretStore
{
    string PathOf(string name) => Path.Combine(folder, name);
    /// <summary>
    /// A missing name reads as null rather than throwing.
    /// </summary>
    public byte[]? Read(string name) => File.Exists(PathOf(name)) ? File.ReadAllBytes(PathOf(name)) : null;
    public void Write(string name, byte[] data) => File.WriteAllBytes(PathOf(name), data);
    /// <summary>
    /// File.Delete does not throw when the file is already gone.
    /// </summary>
    public void Delete(string name) => File.Delete(PathOf(name));
}
