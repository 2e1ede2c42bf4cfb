/*
 * Signs a user in to a Microsoft 365 or Google mail account through OAuth 2.0 with PKCE and a
 * one-shot loopback listener, then sends messages with file attachments through that account.
 * SignInAsync runs LoopbackAsync to get an authorization code, then trades it at the token
 * endpoint for a refresh token and for the address read from the id_token. SendAsync trades the
 * stored refresh token for an access token on every call, builds either Graph JSON (GraphJson) or
 * a raw MIME message (Mime), and posts it. It returns the refresh token the caller should keep.
 * Both paths share one HttpClient per instance, and PostForm turns token failures into UserError
 * messages.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace Lorrazo.Api;

/// <summary>
/// Sign in with the user's own Microsoft 365 or Gmail account and BidWise sends the email itself, with the PDFs
/// attached. No email program to "paste into", no one in the loop to press Send.
///
/// Sign-in is OAuth 2.0 + PKCE with a loopback redirect: BidWise starts a one-shot listener on a free
/// local port, opens the provider's consent page in the default browser, and takes the code back when
/// the user allows it. No password is ever seen or stored — only a refresh token, which the caller keeps.
/// </summary>
public sealed class MailAccount
{
    /// <summary>
    /// Provider keys; LoadClient accepts only these two and returns null for any other.
    /// </summary>
    public const string Microsoft = "microsoft";
    public const string Google = "google";

    /// <summary>
    /// Secret is empty for Microsoft clients read by LoadClient and is only sent on the Google
    /// token requests.
    /// </summary>
    public sealed record Client(string Id, string Secret);

    /// <summary>
    /// Email is "your account" when none could be read from the id_token.
    /// </summary>
    public sealed record SignInResult(string RefreshToken, string Email);

    /// <summary>
    /// To, Cc and ReplyTo may each hold several addresses separated by commas or semicolons. Attach
    /// holds file paths that are read when the message is built. Html and Logo are optional, and
    /// Logo is only used when Html is set.
    /// </summary>
    public sealed record Message(string From, string FromName, string ReplyTo, string To, string Cc, string Subject, string Body,
        IReadOnlyList<string> Attach, string Html = null, InlineImage Logo = null);

    /// <summary>
    /// Id serves both as the Content-ID the HTML refers to and as the base of the logo's file name.
    /// </summary>
    public sealed record InlineImage(string Id, string ContentType, byte[] Bytes)
    {
        /// <summary>Reads a base64 image data URL of at most 1 MB; anything else gives null.</summary>
        public static InlineImage FromDataUrl(string url, string id = "lorrazo-logo")
        {
            // Group 1 captures the image MIME type and group 2 the base64 payload. Singleline lets
            // the payload span line breaks, and a null url is treated as empty and fails the
            // match.
            var m = Regex.Match(url ?? "", "^data:(image/(?:png|jpe?g|gif|webp));base64,(.+)$", RegexOptions.Singleline);
            if (!m.Success) return null;
            try
            {
                var bytes = Convert.FromBase64String(m.Groups[2].Value.Trim());
                // The 1,000,000-byte cap is decimal, so a 1,048,576-byte image is rejected; an
                // empty payload is rejected too.
                return bytes.Length > 0 && bytes.Length <= 1000000 ? new InlineImage(id, m.Groups[1].Value, bytes) : null;
            }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>
    /// Each MailAccount calls this factory once in its constructor, so replacing it changes the
    /// handler only for instances created afterwards.
    /// </summary>
    public static Func<HttpMessageHandler> Handler { get; set; } = () => new HttpClientHandler();

    public const string MicrosoftClientFile = "microsoft-client.json";

    public static Client LoadClient(string provider, string dataRoot)
    {
        // Google reuses the client that GoogleDrive.LoadClient returns, copying its id and secret.
        if (provider == Google) { var g = GoogleDrive.LoadClient(dataRoot); return g is null ? null : new Client(g.Id, g.Secret); }
        if (provider != Microsoft) return null;
        // Next to the program first, else the data folder.
        foreach (var root in new[] { AppContext.BaseDirectory, dataRoot })
        {
            var f = Path.Combine(root, MicrosoftClientFile);
            // The first root with a readable file and a non-blank client_id wins. A missing
            // client_id property or bad JSON throws, is logged, and the next root is tried. The
            // secret stays empty because the Microsoft token requests here never send one.
            if (File.Exists(f)) try { using var j = JsonDocument.Parse(File.ReadAllText(f)); if (j.RootElement.GetProperty("client_id").GetString() is { } i && !string.IsNullOrWhiteSpace(i)) return new Client(i.Trim(), ""); }
            catch (Exception e) { Serilog.Log.Warning(e, "{File} could not be read", f); }
        }
        return null;
    }

    private const string MsAuth = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
    private const string MsToken = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
    /// <summary>
    /// offline_access is what lets the Microsoft token endpoint return a refresh token, and
    /// Mail.Send is the permission the sendMail call needs.
    /// </summary>
    private const string MsScope = "openid email offline_access https://graph.microsoft.com/User.Read https://graph.microsoft.com/Mail.Send";
    private const string MsSend = "https://graph.microsoft.com/v1.0/me/sendMail";

    private const string GAuth = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string GToken = "https://oauth2.googleapis.com/token";
    /// <summary>
    /// gmail.send grants sending only; for Google the refresh token depends on access_type=offline
    /// in the consent URL rather than on a scope.
    /// </summary>
    private const string GScope = "openid email https://www.googleapis.com/auth/gmail.send";
    private const string GSend = "https://gmail.googleapis.com/gmail/v1/users/me/messages/send";

    public static string Name(string provider) => provider == Google ? "Gmail / Google" : "Outlook / Microsoft 365";
    /// <summary>
    /// 3 * 1024 * 1024 = 3,145,728 bytes per file, checked by GraphJson only; the Gmail MIME path
    /// has no such check.
    /// </summary>
    public const long MsMaxAttach = 3 * 1024 * 1024;

    private readonly string provider;
    private readonly Client client;
    /// <summary>
    /// One HttpClient per instance is shared by PostForm and SendAsync, with a two-minute timeout
    /// per request.
    /// </summary>
    private readonly HttpClient http;

    public MailAccount(string provider, Client client)
    {
        this.provider = provider;
        this.client = client;
        http = new HttpClient(Handler()) { Timeout = TimeSpan.FromMinutes(2) };
    }

    /// <summary>Opens the browser and waits <b>five minutes</b> for the user to consent, then trades the code for a
    /// lasting refresh token and the account's email address.</summary>
    public async Task<SignInResult> SignInAsync(Action<string> openBrowser, CancellationToken ct = default)
    {
        // Takes the part after " / ", giving "Microsoft 365" or "Google" for user-facing messages.
        var who = Name(provider).Split(" / ")[1];
        // Microsoft redirects to localhost and Google to 127.0.0.1. The same redirect string must
        // be sent again with the code below, because the token endpoint compares it with the one
        // in the consent URL. Challenge and state are base64url and need no escaping, while client
        // id, redirect and scope go through U.
        var (q, redirect, verifier, ok) = await LoopbackAsync(provider == Microsoft ? "localhost" : "127.0.0.1",
            (redirect, challenge, state) => provider == Microsoft
                ? $"{MsAuth}?client_id={U(client.Id)}&redirect_uri={U(redirect)}&response_type=code&response_mode=query&scope={U(MsScope)}&code_challenge={challenge}&code_challenge_method=S256&state={state}&prompt=select_account"
                : $"{GAuth}?client_id={U(client.Id)}&redirect_uri={U(redirect)}&response_type=code&scope={U(GScope)}&code_challenge={challenge}&code_challenge_method=S256&state={state}&access_type=offline&prompt=consent",
            who, "LORRAZO BidWise can now send email from your account.", openBrowser, ct);

        // When not ok, the query still carries the provider's error and error_description, which
        // pick the message below.
        if (!ok)
        {
            var err = q["error"] ?? "";
            var desc = q["error_description"] ?? "";
            Serilog.Log.Warning("{Provider} mail sign-in failed: {Err} {Desc}", provider, err, desc);
            // A description that mentions admin means the organisation must approve the app first;
            // otherwise the user refused.
            if (err is "access_denied" or "consent_required")
                throw new UserError(desc.Contains("admin", StringComparison.OrdinalIgnoreCase)
                    ? "Your company's Microsoft 365 needs an IT admin to allow LORRAZO BidWise first. Ask your IT person to approve it, or use Other email."
                    : "The sign-in was cancelled. Press Accept (Allow) so BidWise can send email for you.");
            throw new UserError($"{who} sign-in did not finish. Try again.");
        }

        // The PKCE verifier ties this request to the sign-in that sent its SHA-256 challenge.
        var form = new Dictionary<string, string>
        {
            ["code"] = q["code"], ["client_id"] = client.Id, ["redirect_uri"] = redirect,
            ["grant_type"] = "authorization_code", ["code_verifier"] = verifier,
        };
        if (provider == Microsoft) form["scope"] = MsScope;        // the v2.0 token endpoint takes it here, not on the URL
        else form["client_secret"] = client.Secret;

        using var tok = await PostForm(provider == Microsoft ? MsToken : GToken, form, ct);
        // Without a refresh token SendAsync could never get access later, so sign-in fails rather
        // than returning nothing to store.
        var refresh = tok.RootElement.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;
        if (string.IsNullOrEmpty(refresh))
            throw new UserError($"{who} did not give BidWise lasting access. Try Sign in again.");

        // A missing id_token or a claim without an address leaves email null, and the result falls
        // back to "your account".
        var email = tok.RootElement.TryGetProperty("id_token", out var idt)
            ? EmailFromIdToken(idt.GetString()) : null;

        return new SignInResult(refresh, email ?? "your account");
    }

    /// <summary>Sends one message. Returns the refresh token to store: the same one usually, or a rotated replacement.</summary>
    public async Task<string> SendAsync(string refreshToken, Message m, CancellationToken ct = default)
    {
        // Every send starts with a fresh refresh-token exchange, so no access token is kept
        // between calls.
        var form = new Dictionary<string, string>
        {
            ["refresh_token"] = refreshToken, ["client_id"] = client.Id, ["grant_type"] = "refresh_token",
        };
        if (provider == Microsoft) form["scope"] = MsScope;
        else form["client_secret"] = client.Secret;

        var keep = refreshToken;
        string access;
        using (var tok = await PostForm(provider == Microsoft ? MsToken : GToken, form, ct))
        {
            access = tok.RootElement.GetProperty("access_token").GetString();
            // Providers may rotate the refresh token. An absent or empty one keeps the old token;
            // otherwise the new one replaces it and is what the caller must store.
            if (tok.RootElement.TryGetProperty("refresh_token", out var r) && r.GetString() is { Length: > 0 } rr) keep = rr;
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, provider == Microsoft ? MsSend : GSend);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        // Graph takes a JSON message object, while Gmail takes the whole MIME text, UTF-8 encoded
        // and then base64url-encoded by B64, in a raw field.
        req.Content = new StringContent(provider == Microsoft ? GraphJson(m) : JsonSerializer.Serialize(new { raw = B64(Encoding.UTF8.GetBytes(Mime(m))) }),
            Encoding.UTF8, "application/json");

        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            var body = await res.Content.ReadAsStringAsync(ct);
            Serilog.Log.Warning("{Provider} send failed {Status}: {Body}", provider, (int)res.StatusCode, body);
            // 401 and 403 ask the user to reconnect; any other failing status gets a retry message
            // that shows the code.
            throw new UserError(res.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                ? $"{Name(provider)} did not allow BidWise to send from this account. Press Disconnect, then Sign in again."
                : $"{Name(provider)} could not send the email ({(int)res.StatusCode}). Try again in a minute.");
        }
        return keep;
    }

    static string[] Addresses(string list) => (list ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static string GraphJson(Message m)
    {
        // Wraps one address in Graph's recipient shape.
        object Rcp(string e) => new { emailAddress = new { address = e } };
        // The size check runs before the file is read, and ToList forces every file to be checked
        // and read now, so one oversized file throws before any JSON is built.
        var atts = m.Attach.Select(f =>
        {
            var n = new FileInfo(f).Length;
            if (n > MsMaxAttach)
                throw new UserError($"{Path.GetFileName(f)} is {n / 1048576.0:0.0} MB. Outlook / Microsoft 365 sends attachments up to 3 MB from BidWise. " +
                                    "Use Open in my email program for this one.");
            return new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = Path.GetFileName(f), ["contentType"] = ContentType(f), ["contentBytes"] = Convert.ToBase64String(File.ReadAllBytes(f)),
            };
        }).ToList<object?>();

        // The logo is only attached when there is HTML to reference it. It is not size-checked
        // here, since FromDataUrl already caps it at 1,000,000 bytes.
        if (!string.IsNullOrEmpty(m.Html) && m.Logo is { } logo)
        {
            // A contentId-referenced image that is NOT flagged isInline still arrives as a paperclip attachment,
            // so flag it, which inlines it for every client.
            atts.Add(new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = logo.Id + Ext(logo.ContentType), ["contentType"] = logo.ContentType,
                ["contentBytes"] = Convert.ToBase64String(logo.Bytes), ["isInline"] = true, ["contentId"] = logo.Id,
            });
        }

        // On this path, HTML replaces the plain body entirely, whereas Mime sends both.
        object body = string.IsNullOrEmpty(m.Html) ? new { contentType = "Text", content = m.Body } : new { contentType = "HTML", content = m.Html };
        var msg = new Dictionary<string, object?>
        {
            ["subject"] = m.Subject, ["body"] = body,
            ["toRecipients"] = Addresses(m.To).Select(Rcp).ToList(), ["ccRecipients"] = Addresses(m.Cc).Select(Rcp).ToList(),
            ["attachments"] = atts,
        };
        // Empty To or Cc lists serialize as empty arrays, while replyTo is left out entirely when
        // blank.
        if (!string.IsNullOrWhiteSpace(m.ReplyTo)) msg["replyTo"] = Addresses(m.ReplyTo).Select(Rcp).ToList();
        // saveToSentItems keeps a copy in the sender's Sent Items.
        return JsonSerializer.Serialize(new { message = msg, saveToSentItems = true });
    }

    public static string Mime(Message m)
    {
        // Non-ASCII header text becomes an RFC 2047 encoded word. For example, "Café" becomes
        // =?UTF-8?B? followed by the base64 of its five UTF-8 bytes and then ?=. Pure ASCII passes
        // unchanged.
        string Hdr(string k) => k.All(c => c < 128) ? k : "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(k)) + "?=";

        // Boundaries use a GUID, and base64 bodies never contain '-', so a line starting with "--"
        // plus the boundary cannot occur inside a part.
        var b = "lorrazo-" + Guid.NewGuid().ToString("N");
        // From is always sent; Reply-To only when one is set.
        var sb = new StringBuilder()
            .Append($"From: {(string.IsNullOrWhiteSpace(m.FromName) ? "" : Hdr(m.FromName) + " ")}<{m.From}>\r\n")
            .Append($"To: {string.Join(", ", Addresses(m.To))}\r\n");
        if (Addresses(m.Cc).Length > 0) sb.Append($"Cc: {string.Join(", ", Addresses(m.Cc))}\r\n");
        // ReplyTo is written as given, not split or encoded the way To and Cc are.
        if (!string.IsNullOrWhiteSpace(m.ReplyTo)) sb.Append($"Reply-To: {m.ReplyTo}\r\n");
        // The blank line after the top-level headers ends the header block; everything after it is
        // the multipart body.
        sb.Append($"Subject: {Hdr(m.Subject)}\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"{b}\"\r\n\r\n");

        // The plain-text part is always built and sent, either alone or as the first alternative.
        var textPart = "Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Wrap(Convert.ToBase64String(Encoding.UTF8.GetBytes(m.Body))) + "\r\n";
        if (string.IsNullOrEmpty(m.Html))
            sb.Append($"--{b}\r\n{textPart}");
        else
        {
            // multipart/alternative lists text first and HTML last, since mail clients show the
            // last alternative they can render.
            var a = "alt-" + Guid.NewGuid().ToString("N");
            var htmlPart = "Content-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Wrap(Convert.ToBase64String(Encoding.UTF8.GetBytes(m.Html))) + "\r\n";
            if (m.Logo is { } logo)
            {
                // multipart/related groups the HTML with the logo, so an HTML reference to the
                // Content-ID written below resolves to this image.
                var rel = "rel-" + Guid.NewGuid().ToString("N");
                htmlPart = $"Content-Type: multipart/related; boundary=\"{rel}\"\r\n\r\n--{rel}\r\n{htmlPart}" +
                           $"--{rel}\r\nContent-Type: {logo.ContentType}\r\nContent-ID: <{logo.Id}>\r\nContent-Disposition: inline; filename=\"{logo.Id}{Ext(logo.ContentType)}\"\r\nContent-Transfer-Encoding: base64\r\n\r\n{Wrap(Convert.ToBase64String(logo.Bytes))}\r\n" +
                           $"--{rel}--\r\n";
            }
            sb.Append($"--{b}\r\nContent-Type: multipart/alternative; boundary=\"{a}\"\r\n\r\n" +
                      $"--{a}\r\n{textPart}" +
                      $"--{a}\r\n{htmlPart}--{a}--\r\n");
        }
        // Each attachment file is read whole and base64-encoded into its own part, and its name
        // appears in both Content-Type and Content-Disposition.
        foreach (var f in m.Attach)
            sb.Append($"--{b}\r\nContent-Type: {ContentType(f)}; name=\"{Path.GetFileName(f)}\"\r\nContent-Disposition: attachment; filename=\"{Path.GetFileName(f)}\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                      Wrap(Convert.ToBase64String(File.ReadAllBytes(f))) + "\r\n");
        // The closing boundary with a trailing "--" ends the message.
        sb.Append($"--{b}--\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// image/jpeg and any unlisted type both fall back to .jpg.
    /// </summary>
    private static string Ext(string contentType) => contentType switch { "image/png" => ".png", "image/gif" => ".gif", "image/webp" => ".webp", _ => ".jpg" };

    /// <summary>
    /// Splits base64 into 76-character lines for MIME. For example, 200 characters give (200 + 75)
    /// / 76 = 3 lines of 76, 76 and 48, and an empty string gives no lines.
    /// </summary>
    private static string Wrap(string s) => string.Join("\r\n", Enumerable.Range(0, (s.Length + 75) / 76).Select(i => s.Substring(i * 76, Math.Min(76, s.Length - i * 76))));

    /// <summary>
    /// Chosen by file extension only, ignoring case; unknown extensions, and files without one, map
    /// to application/octet-stream.
    /// </summary>
    private static string ContentType(string f) => Path.GetExtension(f).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf", ".lorrazo" => "application/octet-stream", ".csv" => "text/csv",
        ".ics" => "text/calendar", ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// The loopback half of a sign-in: listens once on a free local port, opens the consent page that
    /// <paramref name="authUrl"/> builds from (redirect, PKCE challenge, state), waits five minutes for the
    /// browser to come back, and thanks the person. Ok when a code came back with the state sent.
    /// </summary>
    internal static async Task<(System.Collections.Specialized.NameValueCollection Query, string Redirect, string Verifier, bool Ok)> LoopbackAsync(
        string host, Func<string, string, string, string> authUrl, string who, string okText, Action<string> openBrowser, CancellationToken ct)
    {
        // Binding to port 0 lets the OS pick a free loopback port, and the listener is stopped at
        // once so HttpListener can take that port.
        int port;
        using (var l = new TcpListener(IPAddress.Loopback, 0))
        {
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
        }
        var redirect = $"http://{host}:{port}/";
        // 32 random bytes give a 43-character base64url verifier. The challenge is the base64url
        // SHA-256 of its ASCII text, as the S256 method requires.
        var verifier = B64(RandomNumberGenerator.GetBytes(32));
        var challenge = B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 16 random bytes give a 22-character state that the redirect must echo back.
        var state = B64(RandomNumberGenerator.GetBytes(16));

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        // The listener starts before the browser opens, so an immediate redirect is not missed.
        openBrowser(authUrl(redirect, challenge, state));

        // Only one request is accepted, and the listener is disposed on return. If ct is
        // cancelled, the delay finishes first and the timeout UserError is thrown instead of a
        // cancellation exception.
        var ctxTask = listener.GetContextAsync();
        // 5 minutes of LISTENING: Microsoft/Google sign-in + MFA routinely runs past a short fuse.
        if (await Task.WhenAny(ctxTask, Task.Delay(TimeSpan.FromMinutes(5), ct)) != ctxTask)
            throw new UserError($"{who} sign-in timed out. Press Sign in again and finish in the browser within 5 minutes.");
        // ctxTask has already finished here, so this await returns at once.
        var ctx = await ctxTask;
        // The code, state or error arrive in the redirect's query string.
        var q = HttpUtility.ParseQueryString(ctx.Request.Url?.Query ?? "");
        // A state that does not match counts as failure even when a code is present.
        var ok = q["code"] != null && q["state"] == state;
        var page = Encoding.UTF8.GetBytes("<html><body style=\"font-family:Segoe UI,Arial;padding:40px;color:#00354C\"><h2>" +
                    (ok ? okText : "The sign-in was cancelled.") +
                    "</h2><p>You can close this tab and go back to LORRAZO BidWise.</p></body></html>");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(page, ct);
        ctx.Response.Close();
        // The whole query is returned so the caller can read either the code or the error.
        return (q, redirect, verifier, ok);
    }

    // ── internals ──

    /// <summary>Posts a form to a token endpoint and demands success with a human reason.</summary>
    private async Task<JsonDocument> PostForm(string url, Dictionary<string, string> form, CancellationToken ct)
    {
        // FormUrlEncodedContent sends the dictionary as application/x-www-form-urlencoded.
        using var res = await http.PostAsync(url, new FormUrlEncodedContent(form), ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("{Provider} token {Status}: {Body}", provider, (int)res.StatusCode, body);
            // invalid_grant means the token endpoint no longer accepts the refresh token or code,
            // so the user is told to reconnect.
            throw new UserError(body.Contains("invalid_grant")
                ? $"{Name(provider)} has signed BidWise out (password changed or access removed). Press Disconnect, then Sign in again."
                : $"{Name(provider)} sign-in failed ({(int)res.StatusCode}). Try again.");
        }
        // The caller owns and disposes the returned document.
        return JsonDocument.Parse(body);
    }

    /// <summary>The account's address from the id_token's claims, or null when none is readable.</summary>
    internal static string EmailFromIdToken(string jwt)
    {
        // Any failure, such as a null token, too few segments or bad base64, is logged at debug
        // level and gives null.
        try
        {
            // The second dot-separated segment is the claims payload in base64url, so '-' and '_'
            // are mapped back to standard base64.
            var p = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Padding brings the length to a multiple of four; for example, length 10 gets two '='
            // and length 8 gets none.
            using var j = JsonDocument.Parse(Convert.FromBase64String(p.PadRight(p.Length + (4 - p.Length % 4) % 4, '=')));
            // The first of these claims whose value holds an '@' wins.
            foreach (var k in new[] { "email", "preferred_username", "upn" })
                if (j.RootElement.TryGetProperty(k, out var v) && v.GetString() is { } s && s.Contains('@')) return s;
        }
        catch (Exception e) { Serilog.Log.Debug(e, "id_token"); }
        return null;
    }

    /// <summary>
    /// Base64url without padding, the form used for PKCE, state and the Gmail raw field; for
    /// example, bytes 0xFB 0xFF give "-_8".
    /// </summary>
    internal static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Percent-encodes every reserved character, so the spaces in the scopes become %20.
    /// </summary>
    private static string U(string s) => Uri.EscapeDataString(s);
}
