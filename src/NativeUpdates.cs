/*
 * Checks for, downloads and re-checks signed native installer updates. CheckSigned tries the
 * channel's feeds in order. CheckFeed fetches a size-capped envelope over HTTPS, Verify checks its
 * ECDSA signature and the signed release fields, and IsNewer decides whether that release beats
 * Wire.Version. Download streams the installer to a temporary file while enforcing the signed size
 * and SHA-256, then moves it into place. VerifyDownloaded repeats the expiry, size and hash checks
 * on the staged file before installation.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MeetingCopilot.Core;

public static partial class NativeUpdates {
    /// <summary>
    /// Returns the release only after the signature and every field check pass, and throws on any
    /// failure. The 64 KiB cap here matches the one CheckFeed enforces while reading.
    /// </summary>
    public static NativeRelease Verify(byte[] envelope, NativeUpdateChannel channel, string platform, DateTimeOffset now) {
        if (envelope.Length > 64 * 1024) throw new InvalidDataException("Update metadata exceeds its size limit.");
        var document = JsonNode.Parse(envelope)
            ?? throw new InvalidDataException("Invalid update metadata.");
        // The signature covers exactly these decoded payload bytes, and the same bytes are
        // deserialized, so nothing outside the payload shapes the release.
        var payloadBytes = Convert.FromBase64String(Wire.Text(document, "payload"));
        using var key = ECDsa.Create();
        // The channel key is base64 SubjectPublicKeyInfo. The signature must be DER-encoded ECDSA
        // over the SHA-256 of the payload.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(channel.PublicKey), out _);
        if (!key.VerifyData(payloadBytes, Convert.FromBase64String(Wire.Text(document, "signature")), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) {
            throw new CryptographicException("The update signature could not be verified.");
        }
        var native = JsonSerializer.Deserialize<NativeRelease>(payloadBytes, Wire.Json)
            ?? throw new InvalidDataException("Invalid native update.");
        var artifact = new Uri(native.Url);
        // The artifact host must equal one feed's host, ignoring case. Port and path play no part
        // in this match.
        bool knownMirror = channel.Feeds().Any(feed => string.Equals(new Uri(feed).Host, artifact.Host, StringComparison.OrdinalIgnoreCase));
        // Expiry is in Unix seconds and must lie strictly after now. Size must be 1 byte to 250
        // MiB. The URL must be https under /native/, with no user info, query or fragment.
        if (native.Platform != platform || !VersionPattern().IsMatch(native.Version)
            || native.ExpiresAt <= now.ToUnixTimeSeconds()
            || native.Size is <= 0 or > 250L * 1024 * 1024
            || !HashPattern().IsMatch(native.Sha256)
            || artifact.Scheme != "https" || !knownMirror
            || !artifact.AbsolutePath.StartsWith("/native/", StringComparison.Ordinal)
            || artifact.UserInfo != "" || artifact.Fragment != "" || artifact.Query != "") {
            throw new InvalidDataException("The update is expired or does not match this native app.");
        }
        // A platform starting with "windows" needs an .msi path, and every other platform needs
        // .pkg, ignoring case.
        if (platform.StartsWith("windows", StringComparison.Ordinal)
            ? !artifact.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            : !artifact.AbsolutePath.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("The update must be a native OS installer.");
        }
        return native;
    }

    /// <summary>
    /// Compares the numeric core first. A release then outranks any prerelease of the same core,
    /// and after that prerelease identifiers are compared left to right. A malformed version on
    /// either side gives false. For example, 1.2.0-beta.2 against 1.2.0-beta.10 ties on beta, then
    /// 2 &lt; 10, so false. 1.2.0 against 1.2.0-rc.1 returns true at the length check.
    /// </summary>
    public static bool IsNewer(string candidate, string current) {
        if (!VersionPattern().IsMatch(candidate) || !VersionPattern().IsMatch(current)) return false;
        var left = candidate.Split('-', 2);
        var right = current.Split('-', 2);
        var stable = Version.Parse(left[0]).CompareTo(Version.Parse(right[0]));
        if (stable != 0) return stable > 0;
        if (left.Length != right.Length) return left.Length == 1;
        if (left.Length == 1) return false;
        var a = left[1].Split('.');
        var b = right[1].Split('.');
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++) {
            var numericA = long.TryParse(a[i], out var na);
            var numericB = long.TryParse(b[i], out var nb);
            // Two numbers compare numerically and two text identifiers ordinally, and a number
            // ranks below text. Digit runs too long for a long count as text.
            var order = numericA && numericB ? na.CompareTo(nb) : numericA == numericB ? string.CompareOrdinal(a[i], b[i]) : numericA ? -1 : 1;
            if (order != 0) return order > 0;
        }
        // If every shared identifier ties, the longer list is newer, so beta.1 beats beta.
        return a.Length > b.Length;
    }

    public static async Task<NativeRelease?> Check(NativeUpdateChannel channel, string platform, CancellationToken ct)
        => (await CheckSigned(channel, platform, ct))?.Release;

    /// <summary>
    /// Returns null without a request when the feed URL or key is blank. The first feed that
    /// answers, with a newer release or with null, wins. Only the listed exception types move on to
    /// the next feed; any other exception, such as a failed signature, propagates at once.
    /// </summary>
    public static async Task<SignedNativeRelease?> CheckSigned(NativeUpdateChannel channel, string platform, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(channel.FeedUrl) || string.IsNullOrWhiteSpace(channel.PublicKey)) return null;
        Exception? unavailable = null;
        foreach (var feed in channel.Feeds()) {
            try { return await CheckFeed(new Uri(feed), channel, platform, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or TaskCanceledException) {
                // A client timeout throws TaskCanceledException without ct being cancelled, so it
                // lands here and the next feed is tried.
                unavailable = error;
            }
        }
        // With no feeds at all, the generic IOException is thrown.
        throw unavailable ?? new IOException("Native updates are temporarily unavailable.");
    }

    static async Task<SignedNativeRelease?> CheckFeed(Uri url, NativeUpdateChannel channel, string platform, CancellationToken ct) {
        if (url.Scheme != "https" || !url.AbsolutePath.StartsWith("/native/", StringComparison.Ordinal)) {
            throw new InvalidDataException("Invalid native update channel.");
        }
        // Redirects are off, so a 3xx reply fails the 200 check below. Each feed gets a new client
        // with a 20-second timeout.
        using var http = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false
        }) { Timeout = TimeSpan.FromSeconds(20) };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode != HttpStatusCode.OK) {
            throw new IOException("Native updates are temporarily unavailable.");
        }
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var body = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        // The body is read in 4 KiB chunks and rejected as soon as it passes 64 KiB.
        while ((read = await stream.ReadAsync(buffer, ct)) > 0) {
            body.Write(buffer, 0, read);
            if (body.Length > 64 * 1024) throw new InvalidDataException("Update metadata exceeds its size limit.");
        }
        var envelope = body.ToArray();
        var release = Verify(envelope, channel, platform, DateTimeOffset.UtcNow);
        // An equal or older version gives null rather than an error.
        return IsNewer(release.Version, Wire.Version) ? new SignedNativeRelease(release, envelope) : null;
    }

    /// <summary>
    /// Fetches release.Url as given, since the URL checks live in Verify. The final name joins the
    /// version and the URL's extension.
    /// </summary>
    public static async Task<string> Download(NativeRelease release, string directory, CancellationToken ct) {
        Directory.CreateDirectory(directory);
        var extension = Path.GetExtension(new Uri(release.Url).AbsolutePath);
        var path = Path.Combine(directory, "HintGhost-" + release.Version + extension);
        // A unique temp name plus CreateNew keeps concurrent downloads from sharing a file.
        var temp = path + "." + Guid.NewGuid() + ".tmp";
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(10) };
        try {
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0) {
                    total += read;
                    // Stopping as soon as the signed size is exceeded bounds disk use and time.
                    if (total > release.Size) throw new InvalidDataException("Update size did not match its signed metadata.");
                    sha.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                // A short body fails the exact-size check. ToHexString yields uppercase, so the
                // comparison ignores case to accept a lowercase signed hash.
                if (total != release.Size || !Convert.ToHexString(sha.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new CryptographicException("The downloaded update did not match its signed metadata.");
                }
            }
            // Only a fully checked file reaches the final name, replacing any earlier copy. The
            // finally block then deletes only leftovers from failure or cancellation.
            File.Move(temp, path, true);
            return path;
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Expiry and file size are rechecked before hashing, so an expired or resized file fails
    /// without being read.
    /// </summary>
    public static void VerifyDownloaded(string path, NativeRelease release) {
        if (release.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            || new FileInfo(path).Length != release.Size) {
            throw new InvalidDataException("Refresh this update before installing it.");
        }
        using var stream = File.OpenRead(path);
        var sha = Convert.ToHexString(SHA256.HashData(stream));
        if (!sha.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) {
            throw new CryptographicException("The staged update changed after download.");
        }
    }

    /// <summary>
    /// Three numeric parts of up to 8 digits each, which Version.Parse accepts, plus an optional
    /// dot-separated prerelease. A + build suffix is rejected.
    /// </summary>
    [GeneratedRegex(@"^\d{1,8}\.\d{1,8}\.\d{1,8}(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$")]
    private static partial Regex VersionPattern();
    /// <summary>
    /// Exactly 64 hex digits, the length of a SHA-256 digest.
    /// </summary>
    [GeneratedRegex("^[a-fA-F0-9]{64}$")] private static partial Regex HashPattern();
}
