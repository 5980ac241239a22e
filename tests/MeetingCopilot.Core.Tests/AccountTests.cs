using System.Text.Json.Nodes;
using MeetingCopilot.Stubs;

namespace MeetingCopilot.Core.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, so the fixture's shared ServerState and its
/// Gate are never used by two of these tests at once.
/// </summary>
[Collection("stand-ins")]
public class AccountTests(StandInsFixture stubs)
{
    [Fact]
    public async Task Sign_in_checks_its_input_first_and_surfaces_a_wrong_password()
    {
        using var api = await stubs.SignedIn();
        var email = api.User!.Email;
        Assert.Equal("Test", api.User.Name);
        api.SignOut();
        Assert.Null(api.User);
        // The usage route is wrapped in Signed, so once the client sends no bearer token the
        // server answers 401 UNAUTHORIZED.
        Assert.Equal(401, (await Assert.ThrowsAsync<ServiceException>(() => api.Json("GET", "/api/usage", null, default))).Status);

        using var other = new ApiClient(new MemoryStore(), stubs.StandIns.Server.ToString());
        foreach (var address in new[] { "", "ada at example.com" })
            Assert.Equal("Enter a valid email address.", (await Assert.ThrowsAsync<ArgumentException>(() => other.SignIn(address, "correct horse", default))).Message);
        // A wrong password fails the server's Password comparison, which answers 401
        // INVALID_EMAIL_OR_PASSWORD.
        var refused = await Assert.ThrowsAsync<ServiceException>(() => other.SignIn(email, "wrong horse", default));
        Assert.Equal(401, refused.Status);
        Assert.Null(other.User);
    }

    [Fact]
    public async Task An_account_is_created_verified_and_its_password_reset_with_emailed_codes()
    {
        // A server of its own with default settings, so EmailVerification and PasswordReset are
        // both on, as the AuthConfig check below expects.
        await using var server = await StandIns.Start();
        using var api = new ApiClient(new MemoryStore(), server.Server.ToString());
        var email = $"{Guid.NewGuid():N}@example.com";
        // Reads the code the server kept under "type email" while holding Gate, and wraps it in
        // mail-like text that NormalizeCode is then given.
        string Mail(string type) { lock (server.State.Gate) return $"Your code is {server.State.Codes[$"{type} {email}"]}. It expires in 10 minutes."; }
        // Every body gets the test's email added after the given fields.
        JsonObject Body(params (string Key, string Value)[] fields) => new([.. fields.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value)), new("email", email)]);

        Assert.Equal(new AuthConfig(true, true), AuthConfig.Parse(await api.Json("GET", AuthRoutes.Config, null, default)));
        var created = await api.Json("POST", AuthRoutes.SignUp, Body(("name", "Ada"), ("password", "correct horse")), default);
        // With verification on, the user is stored unverified and the answer's token is null.
        Assert.Null(created["token"]);
        // The email is already a key in Users, so a second sign-up is refused with 422 whatever
        // its password.
        Assert.Equal(422, (await Assert.ThrowsAsync<ServiceException>(() => api.Json("POST", AuthRoutes.SignUp, Body(("name", "Ada"), ("password", "other horse")), default))).Status);
        // Sign-in with the right password still fails with 403 EMAIL_NOT_VERIFIED, which
        // IsUnverified is expected to recognize.
        Assert.True(AuthRules.IsUnverified(await Assert.ThrowsAsync<ServiceException>(() => api.SignIn(email, "correct horse", default))));

        // Sending again overwrites the code stored at sign-up under the same key, so only this
        // newest code can be redeemed.
        await api.Json("POST", AuthRoutes.SendVerification, Body(("type", "email-verification")), default);
        var code = AuthRules.NormalizeCode(Mail("email-verification"));
        // Adding one and wrapping modulo 1,000,000 always gives a different six-digit code; 999999
        // becomes 000000.
        var wrong = $"{(int.Parse(code) + 1) % 1_000_000:D6}";
        // Redeem removes the stored code only when it matches, so the failed attempt leaves the
        // right code usable.
        Assert.Equal("INVALID_OTP", (await Assert.ThrowsAsync<ServiceException>(() => api.Json("POST", AuthRoutes.VerifyEmail, Body(("otp", wrong)), default))).Code);
        await api.Json("POST", AuthRoutes.VerifyEmail, Body(("otp", code)), default);
        await api.SignIn(email, "correct horse", default);
        Assert.Equal("Ada", api.User!.Name);

        // A body with only the email is enough, because PasswordReset is on and the user exists.
        await api.Json("POST", AuthRoutes.ForgotPassword, Body(), default);
        await api.Json("POST", AuthRoutes.ResetPassword, Body(("otp", AuthRules.NormalizeCode(Mail("forget-password"))), ("password", "battery staple")), default);
        // The reset replaced the password, so the old one now gets 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<ServiceException>(() => api.SignIn(email, "correct horse", default))).Status);
        await api.SignIn(email, "battery staple", default);
    }

    [Fact]
    public async Task Edits_made_offline_wait_in_the_store_and_sync_later()
    {
        var store = new MemoryStore();
        var email = $"{Guid.NewGuid():N}@example.com";
        // Verification is off, so sign-up returns a session token straight away.
        var first = await StandIns.Start(["--EmailVerification", "false"]);
        using var offline = new ApiClient(store, first.Server.ToString());
        await StandInsFixture.SignUp(offline, email);
        // Stopping this server makes the later sync fail, while its ServerState object lives on
        // for the restart.
        await first.DisposeAsync();

        var workspace = new WorkspaceStore(offline, store);
        workspace.SwitchAccount(offline.User!.Id);
        var kept = new Profile { Name = "Kept" };
        var dropped = new Profile { Name = "Dropped" };
        workspace.SaveProfile(kept);
        workspace.SaveProfile(dropped);
        // Each createdAt string is unique, since its millisecond part is the index. The 102 notes
        // exceed the server's default page of 100.
        for (var i = 0; i < 102; i++)
            workspace.SaveNote(new Note($"n{i:000}", $"note {i}", "", "", $"2026-12-01T00:00:{i % 60:00}.{i:000}Z"));
        workspace.DeleteNote("n000");
        workspace.DeleteProfile(dropped.Id);
        // No server is listening any more, so the sync throws and the edits stay queued in the
        // store.
        await Assert.ThrowsAsync<HttpRequestException>(() => workspace.Sync());
        Assert.Equal("Offline — changes saved on this computer", workspace.Status);

        // The restarted server reuses the same state, so the account from the first run still
        // exists.
        await using var back = await StandIns.Start(state: first.State);
        using var api = new ApiClient(store, back.Server.ToString());
        await api.SignIn(email, "correct horse", default);
        var remote = new Profile { Name = "From another computer" };
        // A profile written straight to the server, which the sync has to pull in beside the local
        // ones.
        await api.Json("PUT", "/api/interview-profiles/" + remote.Id, System.Text.Json.JsonSerializer.SerializeToNode(remote, Wire.Json), default);
        var synced = new WorkspaceStore(api, store);
        synced.SwitchAccount(api.User!.Id);
        // 104 entries are 102 note saves and 2 profile saves. The deletes of n000 and the dropped
        // profile replaced those items' saves instead of adding entries.
        Assert.Equal(104, synced.Current.Outbox.Count);
        await synced.Sync();

        Assert.Empty(synced.Current.Outbox);
        Assert.Equal("Synced", synced.Status);
        Assert.Equal(["From another computer", "Kept"], synced.Current.Profiles.Select(p => p.Name).Order());
        // The 102 saved notes minus n000 leave 101.
        Assert.Equal(101, synced.Current.Notes.Count);
        Assert.DoesNotContain(synced.Current.Notes, n => n.Id == "n000");
        // The server holds the same 101 notes for the account.
        lock (back.State.Gate) Assert.Equal(101, back.State.Notes[api.User.Id].Count);
    }

    [Fact]
    public void A_later_write_to_the_same_path_replaces_the_pending_one()
    {
        // No server address is given; this test only inspects the outbox and never syncs.
        using var api = new ApiClient(new MemoryStore());
        var workspace = new WorkspaceStore(api, new MemoryStore());
        workspace.SwitchAccount("account");
        var profile = new Profile();
        workspace.SaveProfile(profile);
        workspace.SaveProfile(profile);
        // Saving the same profile twice leaves a single pending write for its path.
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
        // The edit queued during the pull is still pending afterwards, as the status reports.
        Assert.Equal("Changes waiting to sync", workspace.Status);
    }
}
