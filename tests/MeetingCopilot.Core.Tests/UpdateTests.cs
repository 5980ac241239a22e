using System.Security.Cryptography;
using System.Text.Json;

namespace MeetingCopilot.Core.Tests;

[Collection("stand-ins")]
public class UpdateTests(StandInsFixture stubs)
{
    NativeUpdateChannel Channel(string? key = null) =>
        new("https://updates.example/native/windows-x64.json", key ?? stubs.StandIns.Feed.PublicKey, "stable");

    [Fact]
    public async Task A_newer_signed_release_is_found_downloaded_and_verified()
    {
        var signed = await NativeUpdates.CheckSigned(Channel(), "windows-x64", default);
        Assert.Equal("1.1.0", signed!.Release.Version);
        var directory = Directory.CreateTempSubdirectory().FullName;
        var path = await NativeUpdates.Download(signed.Release, directory, default);
        NativeUpdates.VerifyDownloaded(path, signed.Release);
        Assert.Equal(signed.Release.Sha256, (await NativeUpdates.Check(Channel(), "windows-x64", default))!.Sha256);
    }

    [Fact]
    public async Task A_feed_signed_by_another_key_or_a_changed_installer_is_refused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await Assert.ThrowsAsync<CryptographicException>(() => NativeUpdates.CheckSigned(Channel(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())), "windows-x64", default));

        var release = (await NativeUpdates.Check(Channel(), "windows-x64", default))!;
        var feed = stubs.StandIns.Feed;
        var original = feed.Installer;
        // Flipping the low bit of every byte keeps the length but changes the content, and
        // Download is expected to reject the result.
        feed.Installer = original.Select(b => (byte)(b ^ 1)).ToArray();
        // The shared fixture's installer is put back in finally, so other tests in the collection
        // see the original bytes.
        try
        {
            await Assert.ThrowsAsync<CryptographicException>(() => NativeUpdates.Download(release, Directory.CreateTempSubdirectory().FullName, default));
        }
        finally { feed.Installer = original; }
    }

    static byte[] Envelope(ECDsa key, NativeRelease release)
    {
        // The payload is serialized with the app's own options and signed as raw bytes. The outer
        // object uses the default options, which write both byte arrays as base64 strings.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, Wire.Json);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload, signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence) });
    }

    [Fact]
    public void Verify_accepts_only_a_signed_current_installer_for_this_platform_and_feed()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var channel = new NativeUpdateChannel("https://updates.example/native/windows-x64.json", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), "stable");
        var now = DateTimeOffset.UtcNow;
        // The hash is 64 characters and the release expires an hour after now, so this release
        // meets every rule.
        var good = new NativeRelease("1.2.0", "windows-x64", "https://updates.example/native/app-1.2.0.msi", new string('a', 64), 1000, now.AddHours(1).ToUnixTimeSeconds());
        Assert.Equal(good, NativeUpdates.Verify(Envelope(key, good), channel, "windows-x64", now));

        // Both fields are base64 strings, so the envelope reads back as a string dictionary. That
        // lets the payload be swapped while the old signature stays.
        var tampered = JsonSerializer.Deserialize<Dictionary<string, string>>(Envelope(key, good))!;
        tampered["payload"] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(good with { Size = 1 }, Wire.Json));
        Assert.Throws<CryptographicException>(() => NativeUpdates.Verify(JsonSerializer.SerializeToUtf8Bytes(tampered), channel, "windows-x64", now));

        // Each bad release is properly signed, so the InvalidDataException comes from its content:
        // a wrong platform, an expiry equal to now, another host, plain http, or a non-.msi file.
        foreach (var bad in new[] { good with { Platform = "windows-arm64" }, good with { ExpiresAt = now.ToUnixTimeSeconds() },
                     good with { Url = "https://elsewhere.example/native/app-1.2.0.msi" }, good with { Url = "http://updates.example/native/app-1.2.0.msi" },
                     good with { Url = "https://updates.example/native/app-1.2.0.exe" } })
            Assert.Throws<InvalidDataException>(() => NativeUpdates.Verify(Envelope(key, bad), channel, "windows-x64", now));
    }

    [Fact]
    public void IsNewer_orders_pre_releases_below_their_release()
    {
        Assert.True(NativeUpdates.IsNewer("1.0.1", "1.0.0"));
        // A pre-release ranks below its release. Numeric parts compare as numbers, so beta.10
        // beats beta.9, and a longer pre-release with the same prefix is newer.
        Assert.True(NativeUpdates.IsNewer("1.0.0", "1.0.0-beta.2"));
        Assert.False(NativeUpdates.IsNewer("1.0.0-beta.2", "1.0.0"));
        Assert.True(NativeUpdates.IsNewer("1.0.0-beta.10", "1.0.0-beta.9"));
        Assert.True(NativeUpdates.IsNewer("1.0.0-beta", "1.0.0-alpha.1"));
        Assert.True(NativeUpdates.IsNewer("1.0.0-rc.1.1", "1.0.0-rc.1"));
        // A two-part version is not reported newer, even though 1.0 is numerically above 0.9.0.
        Assert.False(NativeUpdates.IsNewer("1.0", "0.9.0"));
    }
}
