// Stand-in for the native update feed (an https host such as updates.example), which can't be had
// here: the signed release envelope for each platform and the installer it names.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeetingCopilot.Stubs;

/// <summary>The release the feed offers, from the stand-in's settings, and the installer it serves.</summary>
public sealed class FeedState(string version, TimeSpan lifetime, ECDsa signer)
{
    public readonly string Version = version;
    public readonly TimeSpan Lifetime = lifetime;
    public readonly ECDsa Signer = signer;
    /// <summary>The installer's bytes as served; replacing them makes the mirror differ from signed metadata.</summary>
    public byte[] Installer = Encoding.UTF8.GetBytes($"Stand-in installer {version}\n" + new string('.', 4096));

    public string PublicKey => Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo());
}

public static class FeedStandIn
{
    public static void Map(WebApplication app, FeedState feed)
    {
        app.MapGet("/native/{file}", (HttpContext context, string file) =>
        {
            if (!file.EndsWith(".json", StringComparison.Ordinal))
                return file.StartsWith("installer-" + feed.Version + ".", StringComparison.Ordinal)
                    ? Results.Bytes(feed.Installer, "application/octet-stream") : Results.NotFound();
            string platform = file[..^5];
            string name = "installer-" + feed.Version + (platform.StartsWith("windows", StringComparison.Ordinal) ? ".msi" : ".pkg");
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = feed.Version,
                platform,
                url = $"https://{context.Request.Host.Host}/native/{name}",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(feed.Installer)),
                size = feed.Installer.LongLength,
                expiresAt = DateTimeOffset.UtcNow.Add(feed.Lifetime).ToUnixTimeSeconds(),
            });
            return Results.Json(new
            {
                payload = Convert.ToBase64String(payload),
                signature = Convert.ToBase64String(feed.Signer.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
            });
        });
    }
}
