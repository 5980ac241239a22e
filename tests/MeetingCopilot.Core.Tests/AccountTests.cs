using MeetingCopilot.Stubs;

namespace MeetingCopilot.Core.Tests;

[Collection("stand-ins")]
public class AccountTests(StandInsFixture stubs)
{
    [Fact]
    public async Task Sign_in_checks_its_input_first_and_surfaces_a_wrong_password()
    {
        using var api = new ApiClient(new MemoryStore(), stubs.StandIns.Server.ToString());
        await api.SignIn("ada@example.com", "correct horse", default);
        Assert.Equal("ada@example.com", api.User!.Email);
        api.SignOut();
        Assert.Null(api.User);
        Assert.Equal(401, (await Assert.ThrowsAsync<ServiceException>(() => api.Json("GET", "/api/usage", null, default))).Status);

        using var other = new ApiClient(new MemoryStore(), stubs.StandIns.Server.ToString());
        foreach (var email in new[] { "", "ada at example.com" })
            Assert.Equal("Enter a valid email address.", (await Assert.ThrowsAsync<ArgumentException>(() => other.SignIn(email, "correct horse", default))).Message);
        lock (stubs.StandIns.State.Gate) Assert.DoesNotContain("ada at example.com", stubs.StandIns.State.Users.Keys);
        var refused = await Assert.ThrowsAsync<ServiceException>(() => other.SignIn("ada@example.com", "wrong horse", default));
        Assert.Equal(401, refused.Status);
        Assert.Null(other.User);
    }

    [Fact]
    public async Task Edits_made_offline_wait_in_the_store_and_sync_later()
    {
        var store = new MemoryStore();
        var email = $"{Guid.NewGuid():N}@example.com";
        var first = await StandIns.Start();
        using var offline = new ApiClient(store, first.Server.ToString());
        await offline.SignIn(email, "correct horse", default);
        await first.DisposeAsync();

        var workspace = new WorkspaceStore(offline, store);
        workspace.SwitchAccount(offline.User!.Id);
        var kept = new Profile { Name = "Kept" };
        var dropped = new Profile { Name = "Dropped" };
        workspace.SaveProfile(kept);
        workspace.SaveProfile(dropped);
        for (var i = 0; i < 102; i++)
            workspace.SaveNote(new Note($"n{i:000}", $"note {i}", "", "", $"2026-12-01T00:00:{i % 60:00}.{i:000}Z"));
        workspace.DeleteNote("n000");
        workspace.DeleteProfile(dropped.Id);
        await Assert.ThrowsAsync<HttpRequestException>(() => workspace.Sync());
        Assert.Equal("Offline — changes saved on this computer", workspace.Status);

        await using var back = await StandIns.Start(state: first.State);
        using var api = new ApiClient(store, back.Server.ToString());
        await api.SignIn(email, "correct horse", default);
        var remote = new Profile { Name = "From another computer" };
        await api.Json("PUT", "/api/interview-profiles/" + remote.Id, System.Text.Json.JsonSerializer.SerializeToNode(remote, Wire.Json), default);
        var synced = new WorkspaceStore(api, store);
        synced.SwitchAccount(api.User!.Id);
        Assert.Equal(104, synced.Current.Outbox.Count);
        await synced.Sync();

        Assert.Empty(synced.Current.Outbox);
        Assert.Equal("Synced", synced.Status);
        Assert.Equal(["From another computer", "Kept"], synced.Current.Profiles.Select(p => p.Name).Order());
        Assert.Equal(101, synced.Current.Notes.Count);
        Assert.DoesNotContain(synced.Current.Notes, n => n.Id == "n000");
        lock (back.State.Gate) Assert.Equal(101, back.State.Notes[api.User.Id].Count);
    }

    [Fact]
    public void A_later_write_to_the_same_path_replaces_the_pending_one()
    {
        using var api = new ApiClient(new MemoryStore());
        var workspace = new WorkspaceStore(api, new MemoryStore());
        workspace.SwitchAccount("account");
        var profile = new Profile();
        workspace.SaveProfile(profile);
        workspace.SaveProfile(profile);
        Assert.Single(workspace.Current.Outbox);
        workspace.DeleteProfile(profile.Id);
        // A note created and deleted before any sync leaves only its delete, so it never reaches the server.
        workspace.SaveNote(new Note("n1", "text", "", "", "2026-12-01T00:00:00Z"));
        workspace.DeleteNote("n1");
        Assert.Equal(["DELETE /api/interview-profiles/" + profile.Id, "DELETE /api/notes/n1"], workspace.Current.Outbox.Select(w => w.Method + " " + w.Path));
    }

    [Fact]
    public async Task A_write_made_while_a_sync_pulls_keeps_its_local_copy()
    {
        using var api = await stubs.SignedIn();
        var workspace = new WorkspaceStore(api, new MemoryStore());
        workspace.SwitchAccount(api.User!.Id);
        var profile = new Profile { Name = "Before" };
        workspace.SaveProfile(profile);
        await workspace.Sync();

        Task sync;
        // The server answers the pull only after the edit is queued.
        lock (stubs.StandIns.State.Gate)
        {
            sync = workspace.Sync();
            profile.Name = "After";
            workspace.SaveProfile(profile);
        }
        await sync;
        Assert.Equal("After", Assert.Single(workspace.Current.Profiles).Name);
        Assert.Equal("Changes waiting to sync", workspace.Status);
    }
}
