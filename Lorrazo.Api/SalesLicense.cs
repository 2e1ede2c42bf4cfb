using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lorrazo.Licensing;

namespace Lorrazo.Api;

/// <summary>
/// BidWise Sales: one link to the company. The company's Hub Master
/// generates a salesman's invite code on LORRAZO BidWise, the salesman
/// types the code and his email in Settings, and Sales talks to
/// LORRAZO BidWise (v1/sales/*) for the link. Not linked: Free.
/// </summary>
public sealed class SalesLicense : ILicenseGateway
{
    /// <summary>
    /// Test copy: with no core and no http, the settings-backed properties read null, LinkStatus
    /// reads "solo", Approved is false, and Post and ComLockAsync throw UserError.
    /// </summary>
    public SalesLicense(string? email = null)
    {
        this.email = email ?? "";
        machineId = "sales-pc";
        machineName = Environment.MachineName;
        // test copy, no core: the fields that handlers read stay null
    }

    /// <summary>The BidWise Sales program: linked to the company.</summary>
    public SalesLicense(AppCore core, HttpClient http, Uri server,
        string? machineId = null, string? machineName = null)
    {
        this.core = core;
        this.http = http;
        email = "";
        // A client that already has a base address keeps it. Relative paths such as
        // "v1/sales/link" resolve against whichever address is set.
        if (http.BaseAddress == null)
        {
            http.BaseAddress = server;
        }
        // machineId is added to every request that Post, TeamAsync and AiAsync send.
        this.machineId = machineId ?? MachineIdentity.GetMachineId();
        this.machineName = machineName ?? MachineIdentity.GetMachineName();
    }

    /// <summary>
    /// The subject starts the message, so No("A license key") reads "A license key is part of ..."
    /// with code "sales_free".
    /// </summary>
    private static LicenseResult No(string what)
        => new(false, "sales_free", what
            + " is part of LORRAZO BidWise. BidWise Sales is free and has no license to buy.");

    /// <summary>
    /// Same refusal shape for team calls, with no payload.
    /// </summary>
    private static TeamResult NoT(string what)
        => new(false, null, "sales_free", what
            + " is part of LORRAZO BidWise, not BidWise Sales.");

    // ---- the link
    public string LinkStatus => core?.Settings.Get("sl.link.status") is { Length: > 0 } status ? status : "solo";
    /// <summary>
    /// Needs both the stored status and a stored key that unprotects to a value. A status left at
    /// "approved" with no key is still not approved.
    /// </summary>
    public bool Approved => LinkStatus == "approved" && SalesKey != null;
    // the flat-rate seat: the company's Hub Master gave this PC a BidWise
    // seat, so Estimate Quote, takeoff and proposals open up
    public bool Seat => Approved && core?.Settings.Get("sl.link.seat") == "1";
    /// <summary>
    /// These read the raw settings, or null when there is no core or nothing was stored.
    /// </summary>
    public string? Company => core?.Settings.Get("sl.link.company");
    public string? LinkEmail => core?.Settings.Get("sl.link.email");
    public string? LinkMessage => core?.Settings.Get("sl.link.message");
    /// <summary>
    /// The key is stored wrapped by core.Secrets.Protect in Keep and unwrapped on every read.
    /// </summary>
    private string? SalesKey
    {
        get
        {
            string? wrapped = core?.Settings.Get("sl.link.key");
            // core! is only reached when the ?. chain returned a non-empty value, so core is set.
            return wrapped is { Length: > 0 } ? core!.Secrets.Unprotect(wrapped) : null;
        }
    }

    /// <summary>What Settings shows: the link status, the seat and plan
    /// flags, the signed disclaimer and the link log.</summary>
    public object LinkView() => new
    {
        status = LinkStatus,
        company = Company,
        email = LinkEmail,
        message = LinkMessage,
        approved = Approved,
        seat = Seat,
        limited = core?.Settings.Get("sl.link.limited") == "1", // company on the cheaper plan: 1 Sales app, no Team Bid Tracker or Job Check
        connected = http != null,
        disclaimer = Json("sl.link.disclaimer"),
        log = Json("sl.link.log"),
    };

    /// <summary>
    /// A missing or empty value and malformed stored JSON all give null instead of throwing. Clone
    /// gives an element that no longer depends on the parsed document.
    /// </summary>
    public JsonElement? Json(string key)
    {
        try
        {
            string? raw = core?.Settings.Get(key);
            return raw is { Length: > 0 } ? JsonDocument.Parse(raw).RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Own log of who touched the PC's BidWise link.</summary>
    private void Log(string what)
    {
        // The test copy keeps no log.
        if (core == null) { return; }
        var log = new List<Dictionary<string, string>>();
        try
        {
            string? raw = core.Settings.Get("sl.link.log");
            if (raw is { Length: > 0 })
            {
                // A log that fails to parse is dropped, and logging restarts from an empty list.
                log = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(raw) ?? new();
            }
        }
        catch (JsonException) { }
        // The timestamp is UTC in the round-trip "o" format.
        log.Add(new Dictionary<string, string>
        {
            ["at"] = DateTimeOffset.UtcNow.ToString("o"),
            ["what"] = what,
            ["pc"] = machineName,
        });
        // Only the newest 200 entries are kept: 200 stored plus this one makes 201, so the oldest
        // is dropped.
        core.Settings.Set("sl.link.log", JsonSerializer.Serialize(log.TakeLast(200)));
    }

    /// <summary>
    /// Returns "" for a missing or non-string property, so log text never shows null.
    /// </summary>
    private static string S(JsonElement e, string n)
        => e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";

    /// <summary>Remember what LORRAZO BidWise sent back (and remove the link
    /// when it is gone). Every change of status is logged.</summary>
    private void Keep(JsonElement r)
    {
        // The key is only replaced when the reply carries a string salesKey. Otherwise the earlier
        // key stays until a removed or solo status clears it below.
        if (r.TryGetProperty("salesKey", out var k) && k.ValueKind == JsonValueKind.String)
        {
            core!.Settings.Set("sl.link.key", core.Secrets.Protect(k.GetString()!));
        }
        // A reply with no string status counts as "removed", which clears the key at the end.
        string status = JVal(r, "status") ?? "removed";
        string? was = core!.Settings.Get("sl.link.status");
        // Only a real change from a non-empty earlier status is logged. LinkAsync clears the
        // status first, so the first reply after linking adds no entry here.
        if (was != status && was is { Length: > 0 })
        {
            switch (status)
            {
                case "approved":
                    Log("Approved by " + (JVal(r, "company") ?? "the company") + "'s Hub Master");
                    break;
                case "declined":
                    Log("Declined by the Hub Master");
                    break;
                case "removed":
                    Log("Link ended (removed by the Hub Master or unlinked)");
                    break;
                case "paused":
                    Log("Paused: " + (JVal(r, "message") ?? "the company is on LORRAZO BidWise Personal"));
                    break;
                case "solo":
                    Log("Unlinked: on its own again");
                    break;
                default:
                    Log("Link status: " + status);
                    break;
            }
        }
        // the flat-rate seat (logged when it changes while approved)
        bool seat = status == "approved" && r.TryGetProperty("seat", out var se)
            && se.ValueKind == JsonValueKind.True;
        bool hadSeat = core.Settings.Get("sl.link.seat") == "1";
        // Seat changes are logged only while approved. Going from approved with a seat to declined
        // stores no seat, and only the "Declined" entry is written.
        if (seat != hadSeat && status == "approved")
        {
            Log(seat
                ? "Given a BidWise seat by the Hub Master: Estimate Quote, takeoff and proposals open"
                : "BidWise seat taken back by the Hub Master");
        }
        // Storing null makes the == "1" checks in Seat and LinkView read false.
        core.Settings.Set("sl.link.seat", seat ? "1" : null);
        // the cheaper plan: a Personal company links one Sales app (this
        // one) with no seat and without the Team Bid Tracker or Job Check
        bool limited = status == "approved" && r.TryGetProperty("limited", out var li)
            && li.ValueKind == JsonValueKind.True;
        bool hadLimited = core.Settings.Get("sl.link.limited") == "1";
        // Logged under the same rule as the seat: only while approved.
        if (limited != hadLimited && status == "approved")
        {
            Log(limited
                ? "Company on LORRAZO BidWise Personal: linked with 1 Sales app (no seat, no Team Bid Tracker or Job Check)"
                : "Company on LORRAZO BidWise Business: the full link opens");
        }
        core.Settings.Set("sl.link.limited", limited ? "1" : null);
        core.Settings.Set("sl.link.status", status);
        core.Settings.Set("sl.link.message", JVal(r, "message"));
        // The company name is overwritten only when the reply names one, so the last known name
        // stays otherwise.
        if (JVal(r, "company") is { } c)
        {
            core.Settings.Set("sl.link.company", c);
        }
        // Removing the key makes Approved false at once, and hub.key goes with it. The message and
        // company stay for LinkView.
        if (status is "removed" or "solo")
        {
            core.Settings.Set("sl.link.key", null);
            core.Settings.Set("hub.key", null);
        }
    }

    /// <summary>
    /// Wraps every link call so failures reach the caller as UserError with a readable message. The
    /// caller's dictionary is changed, because machineId is written into it.
    /// </summary>
    private async Task<JsonElement> Post(string path, Dictionary<string, object?> body)
    {
        // Test copy: no server and no settings to write to.
        if (http == null || core == null)
        {
            throw new UserError("Connected mode needs the BidWise Sales program (not this test copy).");
        }
        body["machineId"] = machineId;
        HttpResponseMessage resp;
        try
        {
            resp = await http.PostAsJsonAsync(path, body);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts both show the same connection message.
            throw new UserError("Can't reach BidWise right now. Check your internet connection and try again.");
        }
        using (resp)
        {
            JsonElement r;
            // A body that is not JSON becomes the default element, so the checks below fall back
            // to fixed text.
            try { r = await resp.Content.ReadFromJsonAsync<JsonElement>(); }
            catch (JsonException) { r = default; }
            // The server's own "message" is shown when it sent one.
            if (!resp.IsSuccessStatusCode)
            {
                throw new UserError(r.ValueKind == JsonValueKind.Object && r.TryGetProperty("message", out var m)
                    ? m.GetString() ?? "BidWise did not accept that."
                    : "BidWise did not accept that. Try again in a minute.");
            }
            return r;
        }
    }

    /// <summary>
    /// Validation runs in order (email, then disclaimer) before any network call, so bad input
    /// leaves the settings untouched.
    /// </summary>
    public async Task<object> LinkAsync(string code, string mail, JsonElement disclaimer)
    {
        mail = mail.Trim();
        if (!Regex.IsMatch(mail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            throw new UserError("Type the email address your Hub Master invited.");
        }
        // The disclaimer must be an object with accepted set to true and initials of 2 to 4 ASCII
        // letters: "JD" passes, while "J" and "J.D" fail.
        if (disclaimer.ValueKind != JsonValueKind.Object
            || !disclaimer.TryGetProperty("accepted", out var acc)
            || acc.ValueKind != JsonValueKind.True
            || !disclaimer.TryGetProperty("initials", out var ini)
            || !Regex.IsMatch(ini.GetString() ?? "", @"^[A-Za-z]{2,4}$"))
        {
            throw new UserError("Read the linking disclaimer, check \"I have read and accept\" and type your initials first.");
        }
        var r = await Post("v1/sales/link", new()
        {
            ["code"] = code,
            ["email"] = mail,
            ["machineName"] = machineName,
            ["disclaimer"] = disclaimer,
        });
        // Reached only after the server accepted, because Post throws otherwise. The email is
        // stored lowercased.
        core!.Settings.Set("sl.link.email", mail.ToLowerInvariant());
        // the signed disclaimer, locally too (timestamps all the way)
        var sd = JsonSerializer.Deserialize<Dictionary<string, object?>>(disclaimer.GetRawText()) ?? new();
        sd["acceptedAt"] = DateTimeOffset.UtcNow.ToString("o");
        sd["machineName"] = machineName;
        sd["email"] = mail.ToLowerInvariant();
        core.Settings.Set("sl.link.disclaimer", JsonSerializer.Serialize(sd));
        Log($"Accepted the linking disclaimer {S(disclaimer, "ver")}, initials {(ini.GetString() ?? "").ToUpperInvariant()}, signed \"{S(disclaimer, "name")}\"; linked with the invite code");
        // Clearing the status lets Keep skip its status-change entry, since the entry above
        // already records the link.
        core.Settings.Set("sl.link.status", null);
        Keep(r);
        return LinkView();
    }

    /// <summary>
    /// The action is appended to v1/comlock/, and Post adds machineId.
    /// </summary>
    public async Task<JsonElement> ComLockAsync(string action, Dictionary<string, object?> body)
    {
        if (http == null || core == null)
        {
            throw new UserError("Forgot password needs the BidWise Sales program on this PC (not this test copy).");
        }
        return await Post("v1/comlock/" + action, body);
    }

    /// <summary>The salesman's own version and Windows, so his Hub Master
    /// sees it.</summary>
    public async Task HelloAsync(Dictionary<string, object?> info)
    {
        // Writes into the caller's dictionary. Without a key, the hello is sent without salesKey,
        // and failures still surface as UserError from Post.
        info["machineName"] = machineName;
        if (SalesKey is { } k)
        {
            // the salesKey identifies the link
            info["salesKey"] = k;
        }
        await Post("v1/sales/hello", info);
    }

    public async Task<object> StatusAsync()
    {
        string? key = SalesKey;
        // With no key there is no network call, and the current view is returned as is.
        if (key == null)
        {
            return LinkView();
        }
        var r = await Post("v1/sales/status", new() { ["salesKey"] = key });
        // The status reply goes through Keep, so a removed link clears the key here.
        Keep(r);
        return LinkView();
    }

    /// <summary>The salesman removes his own link (LORRAZO BidWise told, errors
    /// ignored). This PC forgets the link.</summary>
    public async Task<object> UnlinkAsync()
    {
        string? key = SalesKey;
        if (key != null)
        {
            // Only UserError is caught, and Post turns connection, timeout and server errors into
            // UserError. The local unlink goes ahead either way.
            try { await Post("v1/sales/unlink", new() { ["salesKey"] = key }); }
            catch (UserError) { /* the salesman still unlinks here, the Hub Master finds out next time he looks */ }
            Log("Unlinked from this PC");
        }
        // After this, LinkStatus reads "solo" and Approved is false. The log, email and signed
        // disclaimer stay for Settings.
        foreach (string k in new[] { "sl.link.key", "sl.link.seat", "sl.link.status",
            "sl.link.message", "sl.link.company", "hub.key", "hub.keyVer" })
        {
            // In the test copy core is null, so nothing is cleared and the view is returned.
            core?.Settings.Set(k, null);
        }
        return LinkView();
    }

    // ---- ILicenseGateway: BidWise Sales is always Free
    public LicenseView Current => new()
    {
        State = LicenseState.Free,
        Mode = AccessMode.Full,
        Headline = "BidWise Sales · FREE",
        PlanLabel = "Free",
        Detail = Approved
            ? "Free for salesmen. Linked to " + Company + "."
            : "Free for salesmen. Link it to your company's LORRAZO BidWise with the invite code from your Hub Master.",
        Status = new LicenseStatus
        {
            State = LicenseState.Free,
            Email = email,
            IssuedAt = DateTimeOffset.Now,
            Plan = "sales",
            PlanLabel = "Free",
            Edition = "business",
            Plans = Array.Empty<PlanOption>(),
        },
    };

    /// <summary>
    /// Set only by the test constructor; the connected constructor stores "".
    /// </summary>
    private readonly string email;
    private readonly AppCore? core;                 // the BidWise Sales program
    /// <summary>
    /// LinkView's connected flag is true only when this is set.
    /// </summary>
    private readonly HttpClient? http;              // public LORRAZO BidWise
    private readonly string machineId;
    private readonly string machineName;

    public Task InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// Trial, refresh, deactivate and check-in report success without doing anything, because
    /// Current is Free whatever happens. Key activation and plan changes get the sales_free
    /// refusal.
    /// </summary>
    public Task<LicenseResult> StartTrialAsync(string email) => Task.FromResult(LicenseResult.Success);
    public Task<LicenseResult> ActivateAsync(string key) => Task.FromResult(No("A license key"));
    public Task<LicenseResult> RefreshAsync() => Task.FromResult(LicenseResult.Success);
    public Task<LicenseResult> DeactivateAsync() => Task.FromResult(LicenseResult.Success);
    public Task<LicenseResult> CheckInAsync(bool take) => Task.FromResult(LicenseResult.Success);
    public Task<LicenseResult> CancelAsync(string reason) => Task.FromResult(No("Cancelling a plan"));
    public Task<LicenseResult> ResumeAsync() => Task.FromResult(No("Resuming a plan"));
    public Task<LicenseResult> JoinTeamAsync(string code) => Task.FromResult(No("Joining a BidWise team with a license code"));
    public Task<LicenseResult> FinishMoveAsync() => Task.FromResult(No("Moving to another company"));

    /// <summary>Hub actions (hub/*) with the linked company; every other
    /// team action is not part of BidWise Sales.</summary>
    public async Task<TeamResult> TeamAsync(string action, Dictionary<string, object?>? args)
    {
        // Only hub/ actions go out, and only while approved and connected. Everything else is
        // refused with a subject picked by prefix: qbo/, pay, or a general team one.
        if (!action.StartsWith("hub/") || !Approved || http == null)
        {
            return NoT(action.StartsWith("qbo/") ? "QuickBooks Online"
                : action.StartsWith("pay") ? "Online payments" : "Team management");
        }
        // Copies args, so the caller's dictionary is left unchanged. licenseKey and machineId
        // overwrite any entries the caller gave under those names.
        var full = new Dictionary<string, object?>(args ?? new())
        {
            ["licenseKey"] = SalesKey,
            ["machineId"] = machineId,
        };
        try
        {
            // Posts directly instead of through Post, so errors come back as a TeamResult rather
            // than a thrown UserError.
            using var resp = await http.PostAsJsonAsync("v1/team/" + action, full);
            JsonElement r;
            try { r = await resp.Content.ReadFromJsonAsync<JsonElement>(); }
            catch (JsonException) { r = default; }
            if (resp.IsSuccessStatusCode)
            {
                return new TeamResult(true, r);
            }
            string code = Prop(r, "error") ?? "error";
            // Marking the link removed makes Approved false, so later hub and AI calls are refused
            // locally until the status is refreshed or the PC is linked again.
            if (code == "not_on_team")
            {
                // linked no more: straight back to Free
                core!.Settings.Set("sl.link.status", "removed");
                core.Settings.Set("sl.link.message",
                    "This PC is not linked any more. Ask your Hub Master for a new invite code.");
            }
            return new TeamResult(false, null, code,
                Prop(r, "message") ?? "BidWise did not accept that.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // The "offline" code lets callers tell a lost connection from a server refusal.
            return new TeamResult(false, null, "offline", "Can't reach BidWise right now.");
        }
    }

    /// <summary>
    /// Sales copies never buy plans.
    /// </summary>
    public Task<TeamResult> CheckoutAsync(string planId, int seats, string email, bool selfEmployed = false)
        => Task.FromResult(NoT("Buying a plan"));

    /// <summary>Ask BidWise AI: only once linked, through the company's
    /// LORRAZO BidWise.</summary>
    public async Task<TeamResult> AiAsync(string action, Dictionary<string, object?> args)
    {
        // Refused locally with "not_linked" before any network call.
        if (!Approved || http == null || SalesKey == null)
        {
            return new TeamResult(false, null, "not_linked",
                "Ask BidWise AI works once BidWise Sales is linked to your company's LORRAZO BidWise (Settings › BidWise link).");
        }
        // Copies args and adds the link key as licenseKey, as TeamAsync does.
        var full = new Dictionary<string, object?>(args)
        {
            ["licenseKey"] = SalesKey,
            ["machineId"] = machineId,
        };
        try
        {
            using var resp = await http.PostAsJsonAsync("v1/ai/" + action, full);
            JsonElement r;
            try { r = await resp.Content.ReadFromJsonAsync<JsonElement>(); }
            catch (JsonException) { r = default; }
            if (resp.IsSuccessStatusCode)
            {
                return new TeamResult(true, r);
            }
            // Unlike TeamAsync, an error here never changes the stored link status.
            return new TeamResult(false, null, Prop(r, "error") ?? "error",
                Prop(r, "message") ?? "Ask BidWise AI could not answer just now.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new TeamResult(false, null, "offline", "Can't reach BidWise right now.");
        }
    }

    /// <summary>
    /// Feedback, EULA, backup and refusal reports are dropped and reported as success.
    /// </summary>
    public Task<TeamResult> FeedbackAsync(string action, Dictionary<string, object?> args)
        => Task.FromResult(new TeamResult(true, null));

    public Task<TeamResult> EulaAcceptedAsync(Dictionary<string, object?> args)
        => Task.FromResult(new TeamResult(true, null));

    public Task<TeamResult> BackupStateAsync(Dictionary<string, object?> args)
        => Task.FromResult(new TeamResult(true, null));

    public Task<TeamResult> HubRefusedAsync(Dictionary<string, object?> args)
        => Task.FromResult(new TeamResult(true, null));

    /// <summary>
    /// Both TV calls give the same refusal.
    /// </summary>
    public Task<TeamResult> TvAsync(string action, Dictionary<string, object?>? args)
        => Task.FromResult(NoT("Warehouse TV screens"));
    public Task<TeamResult> TvTeamAsync(string action, Dictionary<string, object?>? args)
        => Task.FromResult(NoT("Warehouse TV screens"));

    /// <summary>
    /// Support codes get the sales_free refusal; release has nothing to free.
    /// </summary>
    public Task<LicenseResult> RedeemSupportCodeAsync(string code) => Task.FromResult(No("Support codes"));
    public Task ReleaseAsync() => Task.CompletedTask;

    /// <summary>
    /// A missing property, JSON null or a number all read as absent.
    /// </summary>
    private static string? JVal(JsonElement r, string n)
        => r.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Checks for an object first, so the default element from an unparseable body gives null.
    /// </summary>
    private static string? Prop(JsonElement t, string n)
        => t.ValueKind == JsonValueKind.Object && t.TryGetProperty(n, out var p) ? p.GetString() : null;
}
