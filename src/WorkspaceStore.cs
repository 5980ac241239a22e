/*
 * Keeps a per-account local copy of interview profiles and notes, saves it through the secret
 * store, and reconciles it with the server. SwitchAccount must run first to load the cache for an
 * account; every edit method throws until an account is set. Each edit changes the cache at once
 * and queues the matching HTTP write in an outbox that is saved with it. Sync sends the outbox in
 * order, then pulls profiles and paged notes, keeping local copies of items that still have
 * pending writes. Status holds a short text for whichever of these states the workspace is in.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

public sealed class WorkspaceStore(ApiClient api, ISecretStore storage) {
  private string? _account;
  private readonly ApiClient _api = api;
  private readonly ISecretStore _storage = storage;
  /// <summary>
  /// Allows one Sync at a time; edits don't take it, so the outbox can grow while a sync is waiting
  /// on the server.
  /// </summary>
  private readonly SemaphoreSlim _sync = new(1, 1);

  public Workspace Current { get; private set; } = new();

  public string Status { get; private set; } = "Local";

  /// <summary>
  /// The storage name is the hex SHA-256 of the account id, so it has a fixed length and holds no
  /// raw id; it throws when no account is set.
  /// </summary>
  private string Key
    => "workspace-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_account ?? throw new InvalidOperationException("Sign in first."))));

  public void SwitchAccount(string? id) {
    _account = id;
    var data = id is null ? null : _storage.Read(Key);
    // A null id, a missing blob or a blob that deserializes to null each give an empty workspace.
    Current = data is null ? new() : JsonSerializer.Deserialize<Workspace>(data, Wire.Json) ?? new();
    Status = Current.Outbox.Count > 0 ? "Changes waiting to sync" : "Local cache";
  }

  /// <summary>
  /// Does nothing when signed out, so edits can't be written under another account's key.
  /// </summary>
  public void Persist() {
    if (_account is not null)
      _storage.Write(Key, JsonSerializer.SerializeToUtf8Bytes(Current, Wire.Json));
  }

  public void SaveProfile(Profile profile) {
    if (_account is null) throw new InvalidOperationException("Sign in before editing profiles.");
    profile.UpdatedAt = DateTimeOffset.UtcNow.ToString("O");
    Current.Profiles.RemoveAll(p => p.Id == profile.Id);
    Current.Profiles.Add(profile.Copy());
    Current.ActiveProfileId = profile.Id;
    Queue("PUT", "/api/interview-profiles/" + profile.Id, JsonSerializer.SerializeToNode(profile, Wire.Json));
  }

  public void DeleteProfile(string id) {
    RequireAccount();
    Current.Profiles.RemoveAll(p => p.Id == id);
    Queue("DELETE", "/api/interview-profiles/" + id, null);
    // If the deleted profile was active, the first remaining one becomes active, or none when no
    // profiles are left.
    if (Current.ActiveProfileId == id) Current.ActiveProfileId = Current.Profiles.FirstOrDefault()?.Id;
    Persist();
  }

  public void SaveNote(Note note) {
    RequireAccount();
    Current.Notes.RemoveAll(n => n.Id == note.Id);
    Current.Notes.Insert(0, note);
    Queue("POST", "/api/notes", JsonSerializer.SerializeToNode(note, Wire.Json));
  }

  public void DeleteNote(string id) {
    RequireAccount();
    Current.Notes.RemoveAll(n => n.Id == id);
    // Drops queued POSTs for this note so a note that was never sent isn't created and then
    // deleted; the DELETE is still queued.
    var unsent = Current.Outbox.FindAll(w => w.Path == "/api/notes" && Wire.Text(w.Body, "id", "") == id);
    if (unsent.Count > 0) Current.Outbox.RemoveAll(unsent.Contains);
    Queue("DELETE", "/api/notes/" + id, null);
  }

  private void Queue(string method, string path, JsonNode? body) {
    if (_account is null) throw new InvalidOperationException("Sign in before saving changes.");
    // PUT and DELETE replace earlier writes to the same path, so a PUT then a DELETE on
    // /api/interview-profiles/a leaves only the DELETE; note POSTs all share /api/notes and are
    // never collapsed here.
    if (method is "PUT" or "DELETE") Current.Outbox.RemoveAll(w => w.Path == path);
    Current.Outbox.Add(new(Guid.NewGuid().ToString(), method, path, body));
    Status = "Changes waiting to sync";
    Persist();
  }

  private void RequireAccount() {
    if (_account is null) throw new InvalidOperationException("Sign in before saving changes.");
  }

  public async Task Sync(CancellationToken ct = default, bool pull = true) {
    await _sync.WaitAsync(ct); // one syncer at a time
    var owner = _account;
    try {
      // Nothing is synced unless the signed-in API user is the same account the cache belongs to.
      if (owner is null || _api.User?.Id != owner) return;
      while (Current.Outbox.Count > 0) {
        ct.ThrowIfCancellationRequested();
        var write = Current.Outbox[0];
        await _api.Json(write.Method, write.Path, write.Body, ct);
        if (owner != _account) return; // signed out mid-flight
        Current.Outbox.RemoveAll(w => w.Id == write.Id); // by id: the list may have grown
        Persist();
      }
      // With pull false, only the outbox is sent and no server data is read.
      if (!pull) { Status = Current.Outbox.Count == 0 ? "Synced" : "Changes waiting to sync"; Persist(); return; }
      var profilesResult = await _api.Json("GET", "/api/interview-profiles", null, ct);
      if (owner != _account) return; // signed out mid-flight
      // The last segment of each pending path, such as "a" from /api/interview-profiles/a, marks
      // profiles whose local copy wins over the server's; a profile with a pending DELETE is in
      // neither list and stays hidden.
      var pendingProfileIds = Current.Outbox.Select(w => w.Path.Split('/')[^1]).ToHashSet();
      var server = profilesResult["profiles"]?.Deserialize<List<Profile>>(Wire.Json) ?? [];
      Current.Profiles = [.. server.Where(p => !pendingProfileIds.Contains(p.Id)), .. Current.Profiles.Where(p => pendingProfileIds.Contains(p.Id))];

      var notes = new List<Note>();
      // Reads 100 notes per page until the page number reaches totalPages; with no pagination
      // field it stops after page 1.
      for (var page = 1;; page++) {
        var chunk = await _api.Json("GET", $"/api/notes?limit=100&page={page}", null, ct);
        if (owner != _account) return;
        notes.AddRange(chunk["notes"]?.Deserialize<List<Note>>(Wire.Json) ?? []);
        if (page >= (chunk["pagination"]?["totalPages"]?.GetValue<int>() ?? 1)) break;
      }
      // DELETE writes have no body, so the last segment of /api/notes/{id} is passed as the
      // fallback id.
      var pendingNoteIds = Current.Outbox.Where(w => w.Path.StartsWith("/api/notes", StringComparison.Ordinal)).Select(w => Wire.Text(w.Body, "id", w.Path.Split('/')[^1])).ToHashSet();
      // Server notes without pending writes plus local pending notes, sorted newest CreatedAt
      // first.
      Current.Notes = notes.Where(n => !pendingNoteIds.Contains(n.Id)).Concat(Current.Notes.Where(n => pendingNoteIds.Contains(n.Id)))
        .OrderByDescending(n => n.CreatedAt).ToList();
      Status = Current.Outbox.Count == 0 ? "Synced" : "Changes waiting to sync";
      Persist();
    }
    catch {
      // Cancellation lands here as well; the offline status is set only if the account hasn't
      // changed, and the exception is always rethrown.
      if (owner == _account) { Status = "Offline — changes saved on this computer"; Persist(); }
      throw;
    }
    finally {
      // Runs on every path, including the early returns, so the next Sync isn't blocked.
      _sync.Release();
    }
  }

}
