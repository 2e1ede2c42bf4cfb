using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrazo.Api;

/// <summary>
/// The demo build: the real program with a sample company, made for trying it before buying.
/// Demo-ness comes from a marker file, lorrazo-demo.json, next to the exe, or from a command-line switch
/// or the LORRAZO_DEMO environment variable for testing.
/// </summary>
public static class DemoMode
{
    /// <summary>The marker file's name, beside the exe.</summary>
    public const string MarkerName = "lorrazo-demo.json";

    /// <summary>30 days from when the demo was started.</summary>
    public const int DaysLimit = 30;

    public const string TrialUrl = "https://www.vendor.example/advancedestimating";
    public const string DownloadUrl = "https://app.vendor.example/download/BidWise-Demo.msi";

    /// <summary>The accounting password in the demo.</summary>
    public const string AccountingPassword = "admin123";

    /// <summary>The demo's sign-in.</summary>
    public const string Username = "demo";
    public const string Password = "demo1234";

    /// <summary>What the About line adds to the version in the demo and in BidWise Sales.</summary>
    public const string DemoMark = " · Demo";
    public const string SalesMark = " · Sales";

    /// <summary>The real program's exe name.</summary>
    public const string RealExe = "LORRAZO - Advanced Estimating Worksheet.exe";

    /// <summary>The locked-badge message when the 30 days are up.</summary>
    public const string ExpiredMessage = "Your 30 days with the LORRAZO BidWise demo are up. Time to decide! " +
        "The sample jobs stay open to look around and print, but changes need the real LORRAZO BidWise (30-day free trial, starts empty).";

    /// <summary>A test's clock: a DateTime in place of today.</summary>
    public static DateTime? TodayOverride { get; set; }

    /// <summary>Today, the demo's clock, tests replace it with their own.</summary>
    public static DateTime Today => TodayOverride?.Date ?? DateTime.Today;

    /// <summary>
    /// Is this a demo launch? The --demo switch, LORRAZO_DEMO=1, or a marker file next to the exe that
    /// isn't beside the real program or the companion. A marker there is logged and ignored, and the
    /// program opens as the real one.
    /// </summary>
    public static bool Detect(string[] args)
    {
        // Order: switch, then environment variable (exactly "1"), then marker file. Either of the
        // first two forces demo even beside the real program.
        if (args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase))) return true;
        if (Environment.GetEnvironmentVariable("LORRAZO_DEMO") == "1") return true;
        try
        {
            // No marker means the real program. Any file-system exception also falls back to
            // not-demo.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, MarkerName))) return false;
            var exe = Environment.ProcessPath ?? "";
            if (MarkerCounts(AppContext.BaseDirectory, exe)) return true;
            Serilog.Log.Warning("{Marker} found next to the real LORRAZO BidWise ({Exe}); ignored, the program opens as the real app",
                MarkerName, exe);
            return false;
        }
        catch { return false; }
    }

    /// <returns>true when the folder and exe are neither the real program's nor the companion's.</returns>
    public static bool MarkerCounts(string programDir, string exePath)
    {
        // Both separator styles are split, and folder names match as whole path pieces,
        // case-insensitively. The real program needs both its exe name and its folder; the
        // companion needs either one.
        var last = exePath.Split('\\', '/').Last();
        var pieces = programDir.Split('\\', '/');
        var isTheRealProgram = string.Equals(last, RealExe, StringComparison.OrdinalIgnoreCase) &&
            pieces.Any(p => p.Equals("LORRAZO Estimating", StringComparison.OrdinalIgnoreCase));
        var isACompanion = string.Equals(last, "BidWise Sales.exe", StringComparison.OrdinalIgnoreCase) ||
            pieces.Any(p => p.Equals("BidWise Sales", StringComparison.OrdinalIgnoreCase));
        return !isTheRealProgram && !isACompanion;
    }

    /// <summary>What a switched-off menu item and a blocked action say.</summary>
    public static string Off(string what) => what +
        " is turned off in the LORRAZO BidWise demo. The demo's company and jobs are made up, " +
        "so it never connects to outside services. It all works in the real LORRAZO BidWise" +
        ": get the 30-day free trial from vendor.example.";
}

/// <summary>
/// demo.json, kept in the machine's local data folder: when the demo started, counters, and who
/// registered.
/// </summary>
public sealed class DemoState
{
    /// <summary>
    /// Fresh on every new state, so a missing or unreadable demo.json yields a new Id. "N" writes
    /// 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? Name { get; set; }
    public string? Company { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? EmailConfirmed { get; set; }
    /// <summary>
    /// PingAsync compares the first 10 characters ordinally, so it holds a yyyy-MM-dd prefix for
    /// "earlier wins" to be right.
    /// </summary>
    public string? Started { get; set; }
    public int Made { get; set; }
    public int Opens { get; set; }
    /// <summary>Days added by the tracker.</summary>
    public int ExtraDays { get; set; }
    public bool Stopped { get; set; }
    public int Resets { get; set; }
    public string? View { get; set; }
    public string? SalesView { get; set; }

    /// <summary>
    /// Derived from SalesView, so it is not written to demo.json.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SalesConnected => SalesView == "connected";

    /// <summary>The local date the demo was started, null while the demo hasn't been run.</summary>
    public DateTime? StartDate =>
        DateTime.TryParse(Started, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.None, out var d) ? d.Date : null;

    /// <summary>
    /// Never negative, and negative ExtraDays count as 0. Started 10 days ago with 5 extra days
    /// gives 30 + 5 − 10 = 25. Not started gives the full 30.
    /// </summary>
    public int DaysLeft(DateTime today) => StartDate is { } s
        ? Math.Max(0, (s.AddDays(DemoMode.DaysLimit + Math.Max(0, ExtraDays)) - today.Date).Days)
        : DemoMode.DaysLimit;
    /// <summary>30 days are up, or the tracker switched the demo off.</summary>
    public bool Expired => Stopped || (StartDate is not null && DaysLeft(DemoMode.Today) <= 0);
    /// <summary>Registered means an email and a name on file.</summary>
    public bool Registered => !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Name);

    /// <summary>The folder the demo's files live in this run, not stored anywhere.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Dir { get; set; }

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions J =
        new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };
    private static string FileOf(string? dir) => System.IO.Path.Combine(dir ?? Lorrazo.Data.AppPaths.LocalDir, "demo.json");
    /// <summary>Reads demo.json from the local folder; a missing or broken file makes a fresh demo.</summary>
    public static DemoState Load(string? dir = null)
    {
        var s = new DemoState();
        try
        {
            var p = FileOf(dir);
            if (System.IO.File.Exists(p))
                s = System.Text.Json.JsonSerializer.Deserialize<DemoState>(System.IO.File.ReadAllText(p), J) ?? new DemoState();
        }
        catch (Exception e) { Serilog.Log.Warning(e, "demo.json could not be read"); }
        // Save() with no argument writes back to the folder this was read from. A null Dir means
        // the local data folder.
        s.Dir = dir;
        return s;
    }

    /// <summary>Writes demo.json; a failure is logged and the launch carries on.</summary>
    public void Save(string? dir = null)
    {
        try
        {
            var p = FileOf(dir ?? Dir);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
            System.IO.File.WriteAllText(p, System.Text.Json.JsonSerializer.Serialize(this, J));
        }
        catch (Exception e) { Serilog.Log.Warning(e, "demo.json could not be saved"); }
    }
}

/// <summary>
/// The "license" the demo hands the plan page: each route answers from the demo's point of view, and
/// whatever the demo turns off answers with why.
/// </summary>
public sealed class DemoLicense(DemoState state, System.Net.Http.HttpClient? http = null, Uri? server = null) : ILicenseGateway
{
    public DemoState State { get; } = state;

    /// <summary>
    /// Rebuilt on every read so Expired and DaysLeft track the clock and tracker replies. State is
    /// always Licensed; expiry shows only as Offline mode and the message.
    /// </summary>
    private Lorrazo.Licensing.LicenseView View => new()
    {
        State = Lorrazo.Licensing.LicenseState.Licensed,
        Mode = State.Expired ? Lorrazo.Licensing.AccessMode.Offline : Lorrazo.Licensing.AccessMode.Active,
        DaysLeft = State.DaysLeft(DemoMode.Today),
        Headline = "LORRAZO BidWise Demo",
        Detail = State.Expired ? DemoMode.ExpiredMessage
            : "A fictitious sample company and jobs for trying LORRAZO BidWise. Nothing connects to outside services.",
        Status = new Lorrazo.Licensing.LicenseStatus{ State = Lorrazo.Licensing.LicenseState.Licensed,
            Email = State.Email ?? "", IssuedAt = DateTimeOffset.Now,
            Plans = Array.Empty<Lorrazo.Licensing.PlanOption>() }
    };
    /// <summary>
    /// Every switched-off route fails with code "demo_off" and the shared wording.
    /// </summary>
    private static Lorrazo.Licensing.LicenseResult No(string what) => new(false, "demo_off", DemoMode.Off(what));
    private static Lorrazo.Licensing.TeamResult NoT(string what) => new(false, null, "demo_off", DemoMode.Off(what));

    public Lorrazo.Licensing.LicenseView Current => View;
    public Task InitializeAsync() => Task.CompletedTask;
    public Task<Lorrazo.Licensing.LicenseResult> StartTrialAsync(string email) => Task.FromResult(No("Starting a trial"));
    public Task<Lorrazo.Licensing.LicenseResult> ActivateAsync(string key) => Task.FromResult(No("Registering a license key"));
    /// <summary>
    /// Refresh and check-in report success without any network call.
    /// </summary>
    public Task<Lorrazo.Licensing.LicenseResult> RefreshAsync() => Task.FromResult(Lorrazo.Licensing.LicenseResult.Success);
    public Task<Lorrazo.Licensing.LicenseResult> DeactivateAsync() => Task.FromResult(No("Moving the license"));
    public Task<Lorrazo.Licensing.LicenseResult> CheckInAsync(bool take) => Task.FromResult(Lorrazo.Licensing.LicenseResult.Success);
    public Task<Lorrazo.Licensing.LicenseResult> CancelAsync(string reason) => Task.FromResult(No("Cancelling a plan"));
    public Task<Lorrazo.Licensing.LicenseResult> ResumeAsync() => Task.FromResult(No("Resuming a plan"));
    public Task<Lorrazo.Licensing.LicenseResult> JoinTeamAsync(string code) => Task.FromResult(No("Joining a team"));
    public Task<Lorrazo.Licensing.LicenseResult> FinishMoveAsync() => Task.FromResult(No("Moving to another company"));
    /// <summary>
    /// The action prefix picks the wording: "qbo/..." for QuickBooks Online, "pay..." for payments,
    /// anything else for team features.
    /// </summary>
    public Task<Lorrazo.Licensing.TeamResult> TeamAsync(string action, Dictionary<string, object?>? args = null) =>
        Task.FromResult(NoT(action.StartsWith("qbo/") ? "QuickBooks Online" :
            action.StartsWith("pay") ? "Online card and ACH payments" : "Team and company features"));
    public Task<Lorrazo.Licensing.TeamResult> CheckoutAsync(string planId, int seats, string email, bool selfEmployed = false) =>
        Task.FromResult(NoT("Buying a plan"));
    public Task<Lorrazo.Licensing.TeamResult> FeedbackAsync(string action, Dictionary<string, object?> args) =>
        Task.FromResult(NoT("Rate Me and Recommend Us"));
    /// <summary>
    /// These three record nothing and report success.
    /// </summary>
    public Task<Lorrazo.Licensing.TeamResult> EulaAcceptedAsync(Dictionary<string, object?> args) =>
        Task.FromResult(new Lorrazo.Licensing.TeamResult(true, null, null, null));
    public Task<Lorrazo.Licensing.TeamResult> BackupStateAsync(Dictionary<string, object?> args) =>
        Task.FromResult(new Lorrazo.Licensing.TeamResult(true, null, null, null));
    public Task<Lorrazo.Licensing.TeamResult> HubRefusedAsync(Dictionary<string, object?> args) =>
        Task.FromResult(new Lorrazo.Licensing.TeamResult(true, null, null, null));
    public Task<Lorrazo.Licensing.TeamResult> TvAsync(string action, Dictionary<string, object?>? args) =>
        Task.FromResult(NoT("Warehouse TV screens"));
    public Task<Lorrazo.Licensing.TeamResult> TvTeamAsync(string action, Dictionary<string, object?>? args) =>
        Task.FromResult(NoT("Warehouse TV screens"));
    public Task<Lorrazo.Licensing.LicenseResult> RedeemSupportCodeAsync(string code) => Task.FromResult(No("Support codes"));

    /// <summary>
    /// Ask BidWise AI: each question goes to the AI endpoint with the demo flag and the machine id.
    /// Offline still says so.
    /// </summary>
    public async Task<Lorrazo.Licensing.TeamResult> AiAsync(string action, Dictionary<string, object?> args)
    {
        if (http is null || server is null) return new Lorrazo.Licensing.TeamResult(false, null, "offline",
            "Ask BidWise AI needs the internet.");
        // A copy of the caller's args. The demo flag and machine id replace any keys of the same
        // name.
        var body = new Dictionary<string, object?>(args) { ["demo"] = true, ["machineId"] = SafeMachine() };
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var r = await http.PostAsJsonAsync(new Uri(server, "v1/ai/" + action), body, cts.Token);
            System.Text.Json.JsonElement j;
            // A body that isn't JSON leaves j undefined. On failure the plain error code and
            // wording are used; on success the undefined element is returned as the answer.
            try { j = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cts.Token); }
            catch (System.Text.Json.JsonException) { j = default; }
            return r.IsSuccessStatusCode
                ? new Lorrazo.Licensing.TeamResult(true, j, null, null)
                : new Lorrazo.Licensing.TeamResult(false, null, j.ValueKind == System.Text.Json.JsonValueKind.Object && j.TryGetProperty("error", out var ce) ? ce.GetString() : "error",
                    j.ValueKind == System.Text.Json.JsonValueKind.Object && j.TryGetProperty("message", out var cm) ? cm.GetString() : "Ask BidWise AI could not answer just now.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new Lorrazo.Licensing.TeamResult(false, null, "offline", "Can't reach BidWise right now. Check the internet connection.");
        }
    }

    /// <summary>
    /// One demo check-in.
    /// Fire and forget: an update to the ping endpoint, and its reply is how the tracker moves the end
    /// date or stops the demo. A failure is a silent no-op, the demo keeps its local dates.
    /// </summary>
    public async Task PingAsync(DemoState s, string kind)
    {
        if (http is null || server is null) return;
        try
        {
            var body = new { id = s.Id, machine = SafeMachine(), kind,
                name = s.Name, company = s.Company, email = s.Email, phone = s.Phone,
                started = s.Started, made = s.Made, extra = s.ExtraDays, opens = s.Opens, resets = s.Resets,
                view = s.View, version = "4.4.30",
                windows = Environment.OSVersion.VersionString, protocol = "v2.5" };
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var r = await http.PostAsJsonAsync(new Uri(server, "v1/demo/ping"), body, cts.Token);
            if (!r.IsSuccessStatusCode) { Serilog.Log.Information("Demo check-in: HTTP {Code}", (int)r.StatusCode); return; }
            var j = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cts.Token);
            // A negative extension from the tracker counts as none.
            if (j.TryGetProperty("extraDays", out var extra) && extra.TryGetInt32(out var e)) s.ExtraDays = Math.Max(0, e);
            // The start date can only move earlier. The ordinal compare works for yyyy-MM-dd, and
            // a missing local date compares against "9999", so any reply date is taken.
            if (j.TryGetProperty("started", out var st) && st.GetString() is { Length: >= 10 } sv &&
                string.CompareOrdinal(sv[..10], s.Started ?? "9999") < 0) s.Started = sv[..10];
            // Only a JSON boolean changes Stopped, so false can lift a stop and a missing field
            // leaves it as it is.
            if (j.TryGetProperty("stop", out var stop) && stop.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                s.Stopped = stop.GetBoolean();
            // The count only grows.
            if (j.TryGetProperty("made", out var made) && made.TryGetInt32(out var m) && m > s.Made) s.Made = m;
            // Written to the folder s was loaded from, after any successful reply. An HTTP error
            // returns before saving.
            s.Save();
        }
        catch (Exception e) { Serilog.Log.Information("Demo check-in skipped: {Msg}", e.Message); }
    }

    /// <summary>
    /// The one uninstall mark: the demo is taken off this machine, so the tracker finds its row by this
    /// demo's id. Short timeout, an uninstaller can't sit waiting on the tracker.
    /// </summary>
    public async Task<string> UninstalledAsync(DemoState s, int seconds = 6)
    {
        // Returns status text instead of throwing so the uninstaller can log it and carry on.
        if (http is null || server is null) return "no server";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            using var r = await http.PostAsJsonAsync(new Uri(server, "v1/demo/uninstalled"),
                new { id = s.Id, machine = SafeMachine(), version = "4.4.30" }, cts.Token);
            if (!r.IsSuccessStatusCode) return $"HTTP {(int)r.StatusCode}";
            var j = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cts.Token);
            return j.TryGetProperty("found", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.True ? "sent" : "sent (demo not known to the server)";
        }
        catch (Exception e) { return "not sent: " + e.GetBaseException().Message; }
    }
    /// <summary>True when there is no back end to reach.</summary>
    public bool IsOffline => http is null || server is null;
    /// <summary>Sends the email to the tracker; the tracker answers with a 6-digit key and emails it.
    /// Returns null on success, or the words to show when it didn't go through.</summary>
    public async Task<string?> SendKeyAsync(DemoState s, string email, string name, string company)
    {
        if (http is null || server is null) return null;
        // With no back end this reports success without sending; ConfirmKeyAsync then accepts
        // DevKey.
        var j = await PostAsync("v1/demo/code", new { demoId = s.Id, machine = SafeMachine(), email, name, company });
        // PostAsync null (HTTP error or exception) means the Offline wording. A reply without ok
        // true shows the tracker's message.
        return j is { } x ? (Ok(x) ? null : Msg(x)) : Offline;
    }
    /// <summary>Confirms the key the person typed against the one the tracker emailed; same contract
    /// as SendKeyAsync. With no back end to ask, 123456 is this demo's fixed key, so someone waiting
    /// there for the email still gets in.</summary>
    public async Task<string?> ConfirmKeyAsync(DemoState s, string email, string code)
    {
        if (http is null || server is null)
            return code.Replace(" ", "") == DevKey ? null :
                "That key is not right. Check the email and type the 6 numbers.";
        var j = await PostAsync("v1/demo/confirm", new { demoId = s.Id, email, code });
        return j is { } x ? (Ok(x) ? null : Msg(x)) : Offline;
    }
    /// <summary>The fixed key when there is no back end to ask.</summary>
    public const string DevKey = "123456";
    /// <summary>The words when the email can't go out right now: no internet to the tracker.</summary>
    private const string Offline = "BidWise Demo could not reach the internet to email your key. Check the connection and try again.";

    /// <summary>
    /// ok must be JSON true; the string "true" does not count.
    /// </summary>
    private static bool Ok(System.Text.Json.JsonElement j) => j.TryGetProperty("ok", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.True;
    /// <summary>The box's own line when the tracker explains itself, else plain wording.</summary>
    private static string Msg(System.Text.Json.JsonElement j) =>
        j.TryGetProperty("message", out var m) && m.GetString() is { Length: >0 } t ? t :
            "That did not work. Try again in a minute.";

    /// <summary>One POST to the tracker; the reply's JSON, or null for "couldn't".</summary>
    private async Task<System.Text.Json.JsonElement?> PostAsync(string path, object body)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Both callers return before this when http or server is null.
            using var r = await http!.PostAsJsonAsync(new Uri(server!, path), body, cts.Token);
            if (!r.IsSuccessStatusCode) { Serilog.Log.Information("Demo {Path}: HTTP {Code}", path, (int)r.StatusCode); return null; }
            return await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cts.Token);
        }
        catch (Exception e) { Serilog.Log.Information("Demo {Path} failed: {Msg}", path, e.Message); return null; }
    }

    /// <summary>The machine id for the tracker's record, empty if it can't be read (never fatal).</summary>
    private static string SafeMachine()
    {
        // Any failure reading the id sends an empty string and the request goes ahead.
        try { return Lorrazo.Licensing.MachineIdentity.GetMachineId(); } catch { return ""; }
    }
}
