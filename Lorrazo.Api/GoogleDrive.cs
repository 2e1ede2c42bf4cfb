using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorrazo.Api;

/// <summary>
/// The Google Drive folder link the backup goes to. The person signs in with Google once (OAuth 2.0 + PKCE,
/// loopback redirect, as <see cref="MailAccount"/> does); BidWise keeps only the refresh token and, for each
/// upload, trades it for a short-lived access token. The folder is the one the pasted link points at.
/// </summary>
public sealed class GoogleDrive
{
    /// <summary>This copy's Google OAuth client, from google-client.json.</summary>
    public sealed record Client(string Id, string Secret);

    /// <summary>What a sign-in gives: the lasting refresh token and the account's address, when Google tells it.</summary>
    public sealed record SignInResult(string RefreshToken, string? Email);

    private const string ClientFile = "google-client.json";
    private const string Auth = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string Token = "https://oauth2.googleapis.com/token";
    private const string Revoke = "https://oauth2.googleapis.com/revoke";
    /// <summary>
    /// openid email makes Google return an id_token, which is where the account address comes from.
    /// </summary>
    private const string Scope = "openid email https://www.googleapis.com/auth/drive";
    private const string Files = "https://www.googleapis.com/drive/v3/files/";
    /// <summary>
    /// supportsAllDrives lets the parent be a shared-drive folder. fields=id trims the final answer
    /// to the id read at the end of UploadAsync.
    /// </summary>
    private const string Upload = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&supportsAllDrives=true&fields=id";
    private const string FolderType = "application/vnd.google-apps.folder";

    private readonly Client client;
    private readonly HttpClient http;

    public GoogleDrive(Client client)
    {
        this.client = client;
        // One PUT carries the whole backup. HttpClient's default 100-second timeout would cut a
        // large file off.
        http = new HttpClient(MailAccount.Handler()) { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>The OAuth client in google-client.json, next to the program first, else in the data folder.
    /// Reads the file as Google's console gives it ({"installed": {client_id, client_secret}}) or flat.</summary>
    public static Client? LoadClient(string dataRoot)
    {
        // The program folder is checked first, so its file wins over one in the data folder.
        foreach (var root in new[] { AppContext.BaseDirectory, dataRoot })
        {
            var f = Path.Combine(root, ClientFile);
            if (!File.Exists(f)) continue;
            try
            {
                using var j = JsonDocument.Parse(File.ReadAllText(f));
                var o = j.RootElement;
                // The first wrapper found is unwrapped; a file with neither wrapper is read flat.
                foreach (var wrap in new[] { "installed", "web" })
                    if (o.TryGetProperty(wrap, out var w) && w.ValueKind == JsonValueKind.Object) { o = w; break; }
                // client_id must be present and not blank, or the next folder is tried.
                // client_secret is optional and becomes "" when absent. A file that fails to parse
                // is logged and skipped.
                if (o.TryGetProperty("client_id", out var id) && id.GetString() is { } i && !string.IsNullOrWhiteSpace(i))
                    return new Client(i.Trim(), o.TryGetProperty("client_secret", out var s) ? s.GetString()?.Trim() ?? "" : "");
            }
            catch (Exception e) { Serilog.Log.Warning(e, "{File} could not be read", f); }
        }
        return null;
    }

    /// <summary>The folder id in a Drive folder link (…/folders/ID, …?id=ID), or null when the text is not one.</summary>
    public static string? FolderId(string link)
    {
        if (string.IsNullOrWhiteSpace(link)) return null;
        var m = Regex.Match(link.Trim(), @"^https?://drive\.google\.com/(?:drive/(?:u/\d+/)?(?:mobile/)?folders/([A-Za-z0-9_-]{10,})|(?:open|folderview)\?(?:[^#]*&)?id=([A-Za-z0-9_-]{10,}))",
            RegexOptions.IgnoreCase);
        return !m.Success ? null : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
    }

    /// <summary>Opens the browser and waits five minutes for the person to allow access, then trades the code for a
    /// lasting refresh token and the account's address.</summary>
    public async Task<SignInResult> SignInAsync(Action<string> openBrowser, CancellationToken ct)
    {
        // access_type=offline is what makes Google return a refresh token. prompt=consent makes it
        // return one again on a repeat sign-in, which Google otherwise skips.
        var (q, redirect, verifier, ok) = await MailAccount.LoopbackAsync("127.0.0.1",
            (redirect, challenge, state) => $"{Auth}?client_id={U(client.Id)}&redirect_uri={U(redirect)}&response_type=code&scope={U(Scope)}" +
                $"&code_challenge={challenge}&code_challenge_method=S256&state={state}&access_type=offline&prompt=consent",
            "Google", "LORRAZO BidWise can now back up to your Google Drive folder.", openBrowser, ct);

        if (!ok)
        {
            Serilog.Log.Warning("Google Drive sign-in failed: {Err} {Desc}", q["error"], q["error_description"]);
            // access_denied is the error Google sends when the person presses Cancel or Deny.
            throw new UserError(q["error"] == "access_denied"
                ? "The sign-in was cancelled. Press Allow so BidWise can put the backup in your Drive folder."
                : "Google sign-in did not finish. Try again.");
        }

        // code_verifier must match the challenge sent above, and redirect_uri must equal the one
        // in the authorize request.
        using var tok = await PostForm(Token, new()
        {
            ["code"] = q["code"]!, ["client_id"] = client.Id, ["client_secret"] = client.Secret,
            ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code", ["code_verifier"] = verifier,
        }, ct);
        var refresh = tok.RootElement.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;
        // Without a refresh token no later upload can get an access token, so the sign-in is
        // refused.
        if (string.IsNullOrEmpty(refresh))
            throw new UserError("Google did not give BidWise lasting access. Try Sign in with Google again.");
        // Email is null when Google sends no id_token.
        var email = tok.RootElement.TryGetProperty("id_token", out var idt) ? MailAccount.EmailFromIdToken(idt.GetString()!) : null;
        return new SignInResult(refresh, email);
    }

    /// <summary>Puts one file in the folder (a resumable upload, so a large backup goes in one stream). Returns its Drive id.</summary>
    public async Task<string> UploadAsync(string refreshToken, string folderId, string path)
    {
        // Each upload trades the refresh token for a fresh access token. The default token means
        // the upload cannot be cancelled.
        var access = await AccessAsync(refreshToken, default);
        var length = new FileInfo(path).Length;
        using var start = new HttpRequestMessage(HttpMethod.Post, Upload);
        start.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        // Type and size are declared up front; Drive answers with the session address in Location.
        start.Headers.Add("X-Upload-Content-Type", "application/octet-stream");
        start.Headers.Add("X-Upload-Content-Length", length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        start.Content = new StringContent(JsonSerializer.Serialize(new { name = Path.GetFileName(path), parents = new[] { folderId } }),
            Encoding.UTF8, "application/json");
        Uri session;
        // The start response is disposed before the PUT; only the session Uri is kept.
        using (var res = await http.SendAsync(start))
        {
            await Check(res, "upload the file", default);
            session = res.Headers.Location ?? throw new UserError("Google Drive did not start the upload. Try again in a minute.");
        }

        await using var file = File.OpenRead(path);
        using var put = new HttpRequestMessage(HttpMethod.Put, session) { Content = new StreamContent(file) };
        put.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length is set explicitly so the body goes out with a fixed length and not chunked.
        // It must equal the X-Upload-Content-Length declared above.
        put.Content.Headers.ContentLength = length;
        using var done = await http.SendAsync(put);
        await Check(done, "upload the file", default);
        using var j = JsonDocument.Parse(await done.Content.ReadAsStringAsync());
        return j.RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>Moves one file to the Drive trash.</summary>
    public async Task TrashAsync(string refreshToken, string fileId)
    {
        var access = await AccessAsync(refreshToken, default);
        // trashed=true moves the file to the trash; it does not delete it.
        using var req = new HttpRequestMessage(HttpMethod.Patch, Files + U(fileId) + "?supportsAllDrives=true")
        {
            Content = new StringContent("{\"trashed\":true}", Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        using var res = await http.SendAsync(req);
        await Check(res, "move an old backup to the trash", default);
    }

    /// <summary>The name of the folder the link points at; a refusal when it is a file, gone, or out of the account's reach.</summary>
    public async Task<string> FolderNameAsync(string refreshToken, string folderId, CancellationToken ct)
    {
        var access = await AccessAsync(refreshToken, ct);
        using var req = new HttpRequestMessage(HttpMethod.Get, Files + U(folderId) + "?fields=name,mimeType,trashed&supportsAllDrives=true");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        using var res = await http.SendAsync(req, ct);
        // 404 is caught before Check so the message can point at the link and at sharing.
        if (res.StatusCode == HttpStatusCode.NotFound)
            throw new UserError("That folder was not found, or the Google account you signed in with can't open it. Check the link, or share the folder with that account.");
        await Check(res, "open the folder", ct);
        using var j = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        // A reply with no mimeType passes this check.
        if (j.RootElement.TryGetProperty("mimeType", out var t) && t.GetString() != FolderType)
            throw new UserError("That link is to a file, not a folder. Open the folder on drive.google.com and copy the address bar.");
        if (j.RootElement.TryGetProperty("trashed", out var tr) && tr.ValueKind == JsonValueKind.True)
            throw new UserError("That folder is in the Drive trash. Restore it or pick another folder.");
        return j.RootElement.GetProperty("name").GetString() ?? "";
    }

    /// <summary>Takes BidWise's access back from the Google account. A token Google no longer knows is already gone.</summary>
    public async Task RevokeAsync(string refreshToken)
    {
        try
        {
            // Revoke sends only the token, with no client credentials. A refusal is only logged.
            // Network failures and timeouts are logged and swallowed; any other exception
            // propagates.
            using var res = await http.PostAsync(Revoke, new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = refreshToken }));
            if (!res.IsSuccessStatusCode)
                Serilog.Log.Information("Google Drive revoke {Status}: {Body}", (int)res.StatusCode, await res.Content.ReadAsStringAsync());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Serilog.Log.Warning(e, "Google Drive revoke: Google could not be reached");
        }
    }

    // ── internals ──

    /// <summary>A short-lived access token for the refresh token.</summary>
    private async Task<string> AccessAsync(string refreshToken, CancellationToken ct)
    {
        using var tok = await PostForm(Token, new()
        {
            ["refresh_token"] = refreshToken, ["client_id"] = client.Id, ["client_secret"] = client.Secret, ["grant_type"] = "refresh_token",
        }, ct);
        // A reply without access_token throws KeyNotFoundException.
        return tok.RootElement.GetProperty("access_token").GetString()!;
    }

    /// <summary>Posts a form to the token endpoint and demands success with a human reason.</summary>
    private async Task<JsonDocument> PostForm(string url, Dictionary<string, string> form, CancellationToken ct)
    {
        using var res = await http.PostAsync(url, new FormUrlEncodedContent(form), ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Google token {Status}: {Body}", (int)res.StatusCode, body);
            // invalid_grant is OAuth's error for a refresh token that was revoked or has expired,
            // so the only way out is a new sign-in.
            throw new UserError(body.Contains("invalid_grant")
                ? "Google has signed BidWise out (password changed or access removed). Press Sign out, then Sign in with Google again."
                : $"Google sign-in failed ({(int)res.StatusCode}). Try again.");
        }
        return JsonDocument.Parse(body);
    }

    /// <summary>A Drive answer that is not a success, as the reason a person can act on.</summary>
    private static async Task Check(HttpResponseMessage res, string what, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        var body = await res.Content.ReadAsStringAsync(ct);
        Serilog.Log.Warning("Google Drive {Status} trying to {What}: {Body}", (int)res.StatusCode, what, body);
        // 401 and 403 both mean the account lacks rights to the folder. 404 means the target is
        // gone. Anything else is treated as passing trouble.
        throw new UserError(res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? $"Google Drive did not let BidWise {what}. Check the account you signed in with can edit the folder."
            : res.StatusCode == HttpStatusCode.NotFound
                ? "The Drive folder was not found. Check the folder link in Settings › Backup / restore."
                : $"Google Drive could not {what} ({(int)res.StatusCode}). Try again in a minute.");
    }

    private static string U(string s) => Uri.EscapeDataString(s);
}
