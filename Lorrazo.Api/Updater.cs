using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// One published installer, as listed in releases.json.
/// Notes is App → the user-facing highlights, in order.
/// </summary>
public sealed record Release(
    string Version, string Date, string Headline,
    Dictionary<string, List<string>> Notes,
    string? Url = null, long Size = 0,
    string? Sha256 = null,
    string? DemoUrl = null, long DemoSize = 0, string? DemoSha256 = null);

/// <summary>
/// Finds, downloads, verifies and hands over a newer BidWise (Settings → Check for updates).
///
/// The list comes from the server signed with the build's public key and is checked against
/// its signed date (<see cref="LicenseVerifier.VerifyUpdate"/>); a list that cannot be
/// verified is never used, and an unreachable server is reported to the user.
///
/// The installer itself is not trusted because it came over HTTPS: its SHA-256 must match the
/// signed list, and its signer must be the publisher, or it is deleted unused.
/// </summary>
public sealed class Updater
{
    /// <summary>
    /// The signer name of a downloaded installer must contain this text, ignoring case, or the
    /// installer is deleted unused.
    /// </summary>
    public const string Publisher = "Northwind Software";

    /// <summary>
    /// Starts as the list shipped inside the assembly, so there is something to show before any
    /// check. CheckAsync replaces it with the merged list.
    /// </summary>
    public List<Release> Releases { get; private set; } = Bundled();

    /// <summary>The folder the installer is downloaded to.</summary>
    public string Folder { get; }

    /// <summary>This build's version.</summary>
    public string Current { get; }

    /// <summary>idle, downloading, ready or failed.</summary>
    public string State { get; private set; } = "idle";

    private readonly Uri listUrl;
    private readonly object gate = new();
    private readonly LicenseVerifier verifier;
    private readonly TimeProvider clock;
    /// <summary>
    /// Belongs to the current download and is replaced on each new start. Cancelling it makes a
    /// running download drop its result.
    /// </summary>
    private CancellationTokenSource? cts;

    /// <summary>
    /// <paramref name="listUrl"/> is where the signed release list is served from.
    /// <paramref name="publicKeySpki"/> is the build's release public key
    /// (<see cref="LicenseOptions"/>), against which the signed list is checked.
    /// <paramref name="clock"/> decides what an expiry means; the live service uses the real
    /// time, a test a fixed instant.
    /// </summary>
    public Updater(Uri listUrl, string publicKeySpki, string folder, string current = AppCore.Version, TimeProvider? clock = null)
    {
        this.listUrl = listUrl;
        verifier = new LicenseVerifier(publicKeySpki);
        Folder = folder;
        Current = current;
        this.clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// An updater for this build and computer.
    /// </summary>
    public static Updater Production()
    {
        var o = LicenseOptions.Production();
        var uri = new Uri(o.ServerUrl, "v1/update");
        return new Updater(uri, LicenseOptions.Production().PublicKeySpki, Path.Combine(AppPaths.LocalDir, "Updates"));
    }

    /// <summary>
    /// Bytes written so far for the current download. It is reset to 0 on each start and on Cancel.
    /// </summary>
    public long Got { get; private set; }
    public string? Error { get; private set; }
    public Release? Pending { get; private set; }
    public string? File { get; private set; }

    // -- The bundled list ------------------------------------------------------------------

    public static List<Release> Bundled()
    {
        // A missing resource gives an empty list, not an error.
        using var stream = typeof(Updater).Assembly.GetManifestResourceStream("releases.json");
        return stream is null
            ? new()
            : Sorted(JsonSerializer.Deserialize<ReleaseList>(stream, Json)?.Releases ?? new());
    }

    /// <summary>
    /// Newest first by the numeric comparison below, so element 0 is always the highest version.
    /// </summary>
    private static List<Release> Sorted(IEnumerable<Release> list) =>
        list.OrderByDescending(r => r.Version, Comparer<string>.Create(Compare)).ToList();

    /// <summary>Dotted versions compare numerically: 4.4.10 > 4.4.9, 4.4.12.1 > 4.4.12.</summary>
    public static int Compare(string a, string b)
    {
        // A leading V or v is ignored and a part that is not a number counts as 0, so "v4.4"
        // equals "4.4" and "4.4.x" equals "4.4.0". Null becomes a single part 0.
        static int[] Parts(string v) => (v ?? "").TrimStart('V', 'v').Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var pa = Parts(a);
        var pb = Parts(b);
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var cmp = pa.ElementAtOrDefault(i).CompareTo(pb.ElementAtOrDefault(i));
            if (cmp != 0)
            {
                return cmp;
            }
        }
        return 0;
    }

    // -- Check -------------------------------------------------------------------------------

    /// <summary>The newest release, or null when this build is current.</summary>
    public async Task<Release?> CheckAsync(CancellationToken ct = default)
    {
        // A new client per check, built on the replaceable handler. The 20 seconds cover the whole
        // list request.
        using var http = new HttpClient(Handler());
        http.Timeout = TimeSpan.FromSeconds(20);
        string signed;
        try
        {
            using var res = await http.GetAsync(listUrl, ct);
            // The signed-update service: envelope { payload, sig }.
            // A reachable server with a wrong answer is reported instead of swallowed.
            if (!res.IsSuccessStatusCode)
            {
                throw new UserError("The BidWise update server is not available right now. Please try again later.");
            }
            signed = await res.Content.ReadAsStringAsync(ct);
        }
        // The server is not reachable at all.
        catch (HttpRequestException)
        {
            throw new UserError("BidWise could not reach the update server. Check the internet connection and try again.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new UserError("The update server did not answer. Check the internet connection and try again.");
        }

        // Both stay null when the answer is not JSON, lacks a field, or a field is not a string.
        // VerifyUpdate then gets nulls, and a null result ends in the same "could not be verified"
        // error as a bad signature.
        string? payload = null, sig = null;
        try
        {
            using var doc = JsonDocument.Parse(signed);
            payload = doc.RootElement.GetProperty("payload").GetString();
            sig = doc.RootElement.GetProperty("sig").GetString();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        // The signed date is judged against the injected clock, so a fixed test instant makes
        // expiry repeatable.
        var fresh = verifier.VerifyUpdate(payload, sig, clock.GetUtcNow());
        if (fresh is null)
        {
            Log.Warning("Update list refused: the signature or date is wrong");
            throw new UserError("The update information could not be verified, so nothing was installed. Please try again later.");
        }
        // Releases are read only from the verified payload, never from the raw envelope.
        var list = JsonSerializer.Deserialize<List<Release>>(fresh.Value.GetProperty("releases"), Json) ?? new();
        // Server entries win over bundled ones of the same version, and bundled versions the
        // server leaves out are kept. Server 4.5 with bundled 4.4 and 4.5 gives 4.5 (server copy),
        // then 4.4.
        Releases = Sorted(list.Concat(Bundled().Where(b => list.All(r => r.Version != b.Version))));

        // Only an entry with both a URL and a SHA-256 can be offered. That is the newest such
        // entry, which may be older than the newest listed.
        var offered = Releases.FirstOrDefault(r => r.Url is not null && r.Sha256 is not null);
        Log.Information("Update check: this is {Current}, the newest is {Newest}", Current, offered?.Version);
        // A release equal to or older than this build gives null, so a downgrade is never offered.
        return offered is not null && Compare(offered.Version, Current) > 0 ? offered : null;
    }

    // -- Download ----------------------------------------------------------------------------

    /// <summary>Download in the background, verify the published SHA-256, and refuse the installer outright unless its signer is the publisher.</summary>
    public void StartDownload(Release r, Func<string, string?> signerOf, bool signatureOnly = false)
    {
        // With signatureOnly the hash may be absent. DownloadAsync then skips the hash comparison,
        // and only the signer check decides.
        if (r.Url is null || (!signatureOnly && r.Sha256 is null))
        {
            throw new UserError("This version has no installer to download.");
        }

        lock (gate)
        {
            // Pressing it again must not start a second download in the same folder, or
            // the verifying one deletes the installer the other has open.
            if (State == "downloading" && Pending?.Version == r.Version)
            {
                return;
            }
            // Any earlier download, of another version or already finished, is cancelled, so its
            // late result is dropped.
            cts?.Cancel();
            cts = new CancellationTokenSource();
            Pending = r;
            State = "downloading";
            // Progress and the previous result are reset inside the lock, so no reader sees the
            // new Pending next to an old File.
            Got = 0;
            Error = null;
            File = null;
        }
        var token = cts.Token;
        // Not awaited: the outcome is seen only through State, Error and File.
        _ = Task.Run(async () =>
        {
            try
            {
                var path = await DownloadAsync(r, token);
                // The bytes are verified against the signed list; what remains is who signed them.
                var signer = signerOf(path);
                // Checked only after the hash passed. A null signer counts as wrong.
                if (signer is null || !signer.Contains(Publisher, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(path);
                    throw new UserError("The downloaded installer is not signed by Northwind Software LLC, so it was deleted and not installed.");
                }
                lock (gate)
                {
                    // A download cancelled or replaced while the signer was read must not become
                    // ready.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    File = path;
                    State = "ready";
                }
                Log.Information("Update {Version} downloaded and verified ({Signer})", r.Version, signer);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                Log.Warning(ex, "Update download failed");
                // The user may have pressed Cancel while this was running; a failure is
                // then not written over the state they chose.
                lock (gate)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    State = "failed";
                    // UserError text is shown as it is. Transport failures get one connection
                    // message instead of their technical text.
                    Error = ex is UserError ? ex.Message
                        : ex is HttpRequestException or IOException or TaskCanceledException
                            ? "The download stopped. Check the internet connection and try again."
                            : "The download failed: " + ex.Message;
                }
            }
        });
    }

    /// <summary>Into the updates folder, SHA-256 before it is used, deleted on a mismatch.</summary>
    private async Task<string> DownloadAsync(Release r, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        // Older downloads are cleared first.
        foreach (var old in Directory.EnumerateFiles(Folder))
        {
            // Deletion failures are ignored, so a locked old file stays and does not stop the new
            // download.
            TryDelete(old);
        }
        // The name comes from the URL path only, so a query does not reach it:
        // ".../Setup-4.5.exe?x=1" gives "Setup-4.5.exe".
        var name = Path.GetFileName(new Uri(r.Url!).AbsolutePath);
        // An empty name, as from a URL ending in "/", or one with invalid characters falls back to
        // a name built from the version.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            name = $"LORRAZO-BidWise-Setup-{r.Version}.exe";
        }
        var path = Path.Combine(Folder, name);
        // Written under a .part name, so an unverified file never sits at the final path.
        var part = path + ".part";

        // There is no overall timeout, because a large installer can take any length of time; the
        // token is the only way to stop it.
        using var http = new HttpClient(Handler()) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        // ResponseHeadersRead streams the body instead of buffering the whole installer in memory.
        using var res = await http.GetAsync(r.Url!, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new UserError("The BidWise update server did not send the installer. Please try again later.");
        }
        // Hashing while writing avoids reading the file a second time.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var from = await res.Content.ReadAsStreamAsync(ct))
        await using (var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buf = new byte[81920];
            int n;
            while ((n = await from.ReadAsync(buf, ct)) > 0)
            {
                sha.AppendData(buf, 0, n);
                await to.WriteAsync(buf.AsMemory(0, n), ct);
                Got += n;
            }
        }
        // ToHexString gives uppercase hex. The comparison ignores case, so a lowercase published
        // hash still matches.
        var hash = Convert.ToHexString(sha.GetHashAndReset());
        if (r.Sha256 is not null && !hash.Equals(r.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(part);
            throw new UserError("The downloaded installer does not match the signed update information, so it was deleted and not installed.");
        }
        // Only a file that passed the hash reaches the final name.
        System.IO.File.Move(part, path, overwrite: true);
        return path;
    }

    /// <summary>The user backed out: drop the download and forget the release, so the next check offers it afresh.</summary>
    public void Cancel()
    {
        lock (gate)
        {
            cts?.Cancel();
            // Only a download in progress is reset. A ready or failed result stays visible.
            if (State == "downloading")
            {
                State = "idle";
                Pending = null;
                Got = 0;
            }
        }
    }

    /// <summary>
    /// Failures are swallowed so that a missing or locked file cannot replace the error being
    /// reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { System.IO.File.Delete(path); } catch (Exception) { }
    }

    // Settable, so the transport can be replaced.
    public static Func<HttpMessageHandler> Handler { get; set; } = () =>
        new ServerFallbackHandler(new HttpClientHandler());

    // Lenient: if the server adds a field or two, an older build must still read the list.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The bundled file is an object holding Releases, while the server payload keeps its list
    /// under "releases".
    /// </summary>
    private sealed record ReleaseList(string? Latest, List<Release> Releases);
}
