/*
 * Decides what a team member who is not the Master may open, turns API method names into those
 * areas, serves personal and shared team preferences, and keeps the Accounting password record and
 * log. MyLimits supplies the limits, CanOpen checks one area against them, and NeedArea throws a
 * UserError when CanOpen refuses. CheckArea maps a method name to an area before a call runs.
 * AccessCall answers a few methods and returns null for the rest. The Accounting helpers keep
 * their data as JSON text in core.Settings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Serilog;
using Dir = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;
using static System.DateTime;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>
    /// Upper bound, in characters, on the JSON text accepted by me.setPrefs.
    /// </summary>
    private const int PrefsMax = 20000;
    private const string AcctPwKey = "acct.pw";
    /// <summary>
    /// AcctState reports the attempts left as this minus the stored Tries, so 2 tries leaves 3.
    /// </summary>
    private const int AcctTries = 5;
    private BidBoard? board;
    private const int ClMaxParts = 80;
    private const string SlkKey = "sl.comlock";
    private const int SlkTries = 5;
    public const string SlkDemoPassword = "1234";
    private const string SignedFolder = "Signed statements";
    private readonly AppCore core;
    private readonly IHostUi ui;

    /// <summary>Message: returned to them when they reach for something beyond what Limited Mode opens.</summary>
    public const string LimitedMessage = "This is locked in Limited Mode. Your 30-day free trial has ended: the Estimate Quote still works, and everything else unlocks when you register LORRAZO BidWise (About › License info).";

    private bool statusesChecked;
    private bool autoBackupRunning;
    private const string EulaKind = "eula.accept";
    private bool eulaFlushing;
    public const string ReadyExt = ".cfetakeoff";
    private const string TeamFormatsCache = "user.teamFormatsCache";
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes.
    /// </summary>
    private const int MaxFileBytes = 25 * 1024 * 1024;
    public const int JfDefaultLimitMb = 15;
    public const int JfDefaultWarnMb = 500;
    public const int JfRecycleDays = 30;
    private const string OrdF = "(vendor|po|date_ordered|expected|date_arrived|ordered_qty|actual_cost)";
    private const string WoF = "(bin|staged|loaded|delivered)";
    /// <summary>
    /// Thirty-six hex digits or hyphens, the length of a hyphenated GUID.
    /// </summary>
    private const string Gid    = @"[0-9a-fA-F-]{36}";
    private const string Grp    = @"(m|[0-9]{1,3})\.((prep_|adh_)[a-z0-9-]{1,80}\.[a-z0-9-]{1,40}|x[0-9]{1,4})";
    private const int MdPersonMax = 400_000;
    private const int MdLogMax = 2_000_000;
    private const int MdLogEntries = 5000;
    private const string SlKey = "sl.prefs";
    private SalesLeads? leads;
    private const string SalesSubKey = "sales.sub";
    private const string SalesProfitKey = "sales.profit";
    private const string SalesCosKey = "sales.cos";
    private const string SdLockedQuote = "BidWise Connected: Estimate Quote";
    private bool salesHelloBusy;
    private EstimateSync? sync;
    public const string SalesDownload = "https://downloads.vendor.example/BidWise-Sales.msi";
    private const string BJob = "bill.job.";
    private const string BRec = "bill.rec.";
    private const string BReady = "bill.ready.";
    private const string BWho = "bill.who.";
    public const string LockedTemplate = "advanced";
    private const string TvDir = "tv";
    private const string TvExt = ".cfetv";

    /// <summary>The limits of a team member who is not the Master, or null when nothing is limited.</summary>
    private TeamAccess? MyLimits()
    {
        // A non-team licence, or core.ShownPersonal, means no limits at all.
        var status = core.License?.Current.Status;
        if (status?.IsTeam != true || core.ShownPersonal) return null;
        var team = status.Team;
        if (team is null || team.IsMaster || team.Access is null || team.Access.Role == "master") return null;
        // Unset access is given estimator defaults: every AreaNames key except "inv", with prices,
        // keeping any Extra grant and its end date.
        if (team.Access.Unset)
            return new TeamAccess {
                Role = "estimator", Areas = AreaNames.Keys.Where(k => k != "inv").ToArray(), Prices = true, Unset = true,
                Extra = team.Access.Extra, ExtraUntil = team.Access.ExtraUntil,
            };
        return team.Access;
    }

    /// <summary>
    /// Areas listed in Areas pass. An unlisted area can still pass through Extra, but never for
    /// acct or qbo.
    /// </summary>
    private bool CanOpen(string area)
    {
        var limits = MyLimits();
        if (limits is null) return true;
        if (!limits.Areas.Contains(area)) {
            if (area != "acct" && area != "qbo" && limits.Extra.Contains(area))
                return limits.ExtraUntil.Length == 0 || string.CompareOrdinal(limits.ExtraUntil, Now.ToString("yyyy-MM-dd")) >= 0;
            return false;
        }
        // Even a granted acct area can expire through AcctUntil.
        if (area == "acct" && limits.AcctUntil.Length != 0)
            return string.CompareOrdinal(limits.AcctUntil, Now.ToString("yyyy-MM-dd")) >= 0;
        return true;
    }

    private void NeedArea(string area)
    {
        // The message names the Master when the licence knows the owner's name, otherwise it says
        // "your Master user".
        if (CanOpen(area)) return;
        var owner = core.License?.Current.Status?.Team?.OwnerName;
        throw new UserError($"You don't have {AreaNames[area]} in LORRAZO BidWise. Ask {(string.IsNullOrEmpty(owner) ? "your Master user" : owner + " (Master user)")} to add it in Integrate › Team › What they can open.");
    }

    /// <summary>
    /// Uses the text before the first dot, or the whole key when it has no dot. For example
    /// "fld.crew" gives "sch" and "wip.x" gives "rpt". Null means the key belongs to no area.
    /// </summary>
    private static string? AreaOfKey(string key) => key.Split('.')[0] switch {
        "acct" => "acct",
        "inv" => "inv",
        "ord" => "ord",
        "wh" => "wh",
        "sch" or "fld" => "sch",
        "wip" => "rpt",
        _ => null,
    };

    private void CheckArea(string method, JsonElement a)
    {
        // Nothing is checked for users without limits. Below, the first matching rule wins.
        if (MyLimits() is null) return;
        // acct.pwState is left open so the state can still be read without the area.
        if (method.StartsWith("acct.") && method != "acct.pwState") { NeedArea("acct"); return; }
        if (method.StartsWith("qbo.")) { NeedArea("qbo"); return; }
        // pay.list and pay.all stay open. Other pay.* methods need inv.
        if (method.StartsWith("pay.") && method != "pay.list" && method != "pay.all") { NeedArea("inv"); return; }
        if (EstimateWrites.Contains(method) || method.StartsWith("xin.") || method.StartsWith("rules.") || method.StartsWith("tpl.")) { NeedArea("est"); return; }
        // For co.set, the area comes from the prefix of the setting key.
        if (method == "co.set" && AreaOfKey(S(a, "key")) is { } area) { NeedArea(area); return; }
        if (method == "inv.number") { NeedArea("inv"); return; }
        if (method == "ord.number") NeedArea("ord");
    }

    /// <summary>
    /// Only keys in the acct area are hidden, and only when acct cannot be opened.
    /// </summary>
    private bool MayRead(string key) => AreaOfKey(key) != "acct" || CanOpen("acct");

    private string? MyMemberId {
        get {
            var team = core.License?.Current.Status?.Team;
            // A member id counts only when it is non-empty and the licence is a team licence.
            return team?.MemberId is { Length: > 0 } && core.License!.Current.Status.IsTeam ? team.MemberId : null;
        }
    }

    private object? AccessCall(string method, JsonElement a)
    {
        switch (method) {
            case "me.prefs":
                var memberId = MyMemberId;
                if (memberId is null) return core.Settings.Get("my.prefs", Me.Id);
                // A team member's shared team.p copy wins, falling back to the personal one.
                return core.Settings.Get("team.p." + memberId, null) ?? core.Settings.Get("my.prefs", Me.Id);

            case "me.setPrefs":
                var value = S(a, "value");
                if (value.Length > PrefsMax) throw new UserError("Too much to keep.");
                // Parsed only to reject text that is not JSON. The document is thrown away.
                try { using (JsonDocument.Parse(value)) { } }
                catch (JsonException) { throw new UserError("Those settings could not be read."); }
                core.Settings.Set("my.prefs", value, Me.Id);
                // A team member's prefs are also written to the shared row so team.people can read
                // them.
                if (MyMemberId is { } member) core.Settings.Set("team.p." + member, value, null);
                return true;

            case "team.people":
                var people = new Dictionary<string, object>();
                // Shared rows only (UserId null). The member id is the key after "team.p.".
                var rows = core.Db.Settings.Where(x => x.UserId == null && x.Key.StartsWith("team.p.")).Select(x => new { x.Key, x.Value });
                foreach (var row in rows.AsEnumerable()) {
                    try {
                        using var doc = JsonDocument.Parse(row.Value ?? "{}");
                        // Missing or non-string properties become "".
                        string G(string name) => doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                        people[row.Key.Substring("team.p.".Length)] = new { cell = G("cell"), office = G("office"), title = G("title") };
                    } catch (JsonException) { }
                }
                return people;

            case "team.whoFor":
                var e = core.Estimates.Row(Arg<Guid>(a, "id")) ?? throw new UserError("This bid is not on this PC any more.");
                // Estimates without these fields fall back to an empty dictionary, so every lookup
                // below yields null.
                var f = core.Estimates.Fields(new[] { e.Id }, new[] { "project.estimator", "project.salesman", "job.number", "bid.award.date" }).GetValueOrDefault(e.Id)
                    ?? new Dictionary<string, string>();
                return new {
                    e.Id, e.BidNumber, ProjectName = e.ProjectName ?? "", GcName = e.GcName ?? "", e.Status, e.BidDueDate,
                    JobNumber = f.GetValueOrDefault("job.number") ?? e.ProjectNumber ?? "",
                    BidAwardDate = f.GetValueOrDefault("bid.award.date"),
                    Estimator = f.GetValueOrDefault("project.estimator") ?? "",
                    Salesman = f.GetValueOrDefault("project.salesman") ?? e.Salesman ?? "",
                    e.CreatedBy, MailConfigured = core.MailConfigured,
                };

            default:
                return null;
        }
    }

    private AcctPw? AcctLoad()
    {
        var json = core.Settings.Get(AcctPwKey, Me.Id);
        if (string.IsNullOrEmpty(json)) return null;
        // Unreadable JSON is treated the same as no password having been set.
        try { return JsonSerializer.Deserialize<AcctPw>(json); }
        catch { return null; }
    }

    /// <summary>
    /// A null record is written as a null value under the same key.
    /// </summary>
    private void AcctSave(AcctPw? p) => core.Settings.Set(AcctPwKey, p is null ? null : JsonSerializer.Serialize(p), Me.Id);

    /// <summary>Five groups of four letters and digits, with none that are easy to misread.</summary>
    private static string AcctNewRecovery()
    {
        // Thirty-two characters, without I, O, 0 or 1.
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // 256 is a multiple of 32, so byte % 32 picks each character equally often. For example
        // byte 200 gives index 8, 'J'.
        var chars = RandomNumberGenerator.GetBytes(20).Select(x => letters[x % letters.Length]).ToArray();
        // Characters 0–3, 4–7 and so on, joined by hyphens: 24 characters in all.
        return string.Join("-", Enumerable.Range(0, 5).Select(i => new string(chars, i * 4, 4)));
    }

    /// <summary>
    /// Upper-cases the key and drops hyphens, spaces and punctuation, so "abcd-efgh" becomes
    /// "ABCDEFGH".
    /// </summary>
    private static string AcctNorm(string key) => new string(key.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Adds a line to the Accounting log, newest first, keeping the last 2000. Never throws.</summary>
    private void AcctLog(string what)
    {
        try {
            // Stored JSON that is not an array starts a fresh log. Text that can't be parsed
            // throws and is caught below.
            var log = JsonNode.Parse(core.Settings.Get("acct.log", null) ?? "[]") as JsonArray ?? new JsonArray();
            log.Insert(0, new JsonObject {
                ["at"] = Now.ToString("s"),
                ["by"] = core.User?.FullName ?? core.User?.Username ?? "",
                ["what"] = what,
            });
            while (log.Count > 2000) log.RemoveAt(log.Count - 1);
            // Saved with a null user, so one log is shared by all users.
            core.Settings.Set("acct.log", log.ToJsonString(), null);
        }
        catch (Exception x) { Log.Warning(x, "Accounting log"); }
    }

    private string? AcctPwProblem(string pw)
    {
        // For example "password" fails because it has no digit.
        if (pw.Length < 8 || !pw.Any(char.IsLetter) || !pw.Any(char.IsDigit))
            return "Use at least 8 characters, with letters and numbers.";
        // Rejects the same text as the BidWise sign-in password by checking it against its hash.
        if (!string.IsNullOrEmpty(Me.PasswordHash) && Passwords.Verify(pw, Me.PasswordHash))
            return "This is your BidWise sign-in password. The Accounting password must be different, to protect the financial records.";
        return null;
    }

    private object AcctState(AcctPw? p)
    {
        // Only a parseable time still in the future counts as locked. A past or unreadable value
        // gives null.
        DateTime? lockedUntil = p?.LockedUntil is { } s && TryParse(s, out var t) && t > Now ? t : null;
        return new {
            set = p is not null && p.Hash.Length > 0,
            setAt = p?.SetAt,
            tries = p?.Tries ?? 0,
            left = AcctTries - (p?.Tries ?? 0),
            lockedUntil = lockedUntil?.ToString("s"),
            email = Me.Email,
            mailTested = core.MailTested,
        };
    }

    /// <summary>The Monday of the week of <paramref name="d"/>, as yyyy-MM-dd.</summary>
    public static string AcctWeek(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd");
}
