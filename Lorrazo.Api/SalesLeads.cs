using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lorrazo.Data;

namespace Lorrazo.Api;

/// <summary>
/// The people who ask for a price and have not become a bid yet: where the lead came from, who to talk to,
/// when the next step is due, a log of what happened, and the mark that turns a lead into a real bid.
/// Everything is kept on the user's own settings, so there is nothing extra to run.
/// </summary>
public sealed class SalesLeads
{
    /// <summary>
    /// Every lead is in one JSON string per user. Each change reads and rewrites the whole list.
    /// </summary>
    public const string Key = "sl.leads";           // the whole list, on the user's own sheet
    /// <summary>
    /// Read and written with the user's id, like the lead list.
    /// </summary>
    public const string OptKey = "sl.leadopts";     // the office's say, which belongs to the business
    public const string SentKey = "sl.sent";      // the email that went, so someone asks why in a month
    private const int MaxLeads = 5000;
    private const int MaxText = 4000;
    private const int MaxSent = 500;

    /// <summary>
    /// Matched exactly, case included. Anything else falls back (see Save and Import).
    /// </summary>
    public static readonly string[] Statuses = ["New", "Contacted", "Meeting set", "Quote asked", "Converted", "Not a fit"];
    public static readonly string[] Temps = ["Hot", "Warm", "Cold"];

    /// <summary>
    /// Web defaults read and write camelCase names. Changing them would stop stored lists from
    /// reading back.
    /// </summary>
    private static readonly JsonSerializerOptions Js = new(JsonSerializerDefaults.Web);

    private readonly SettingsService settings;

    public SalesLeads(SettingsService settings) => this.settings = settings;

    public sealed class Lead
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Save sets this from the highest trailing number of any lead, plus one; input never sets
        /// it.
        /// </summary>
        public string No { get; set; } = "";              // L-0007, re-issued nowhere, kept forever
        public string Status { get; set; } = "New";
        public string Temp { get; set; } = "Warm";
        public string Company { get; set; } = "";
        public string? Source { get; set; }               // where it came from, the thing nobody writes down
        public string? Kind { get; set; }                 // what this is good for: asphalt resurfacing, epox, striping
        public string? Contact { get; set; }
        public string? Title { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Project { get; set; }              // the name we give it until the plans have one
        public string? Location { get; set; }
        public string? Flooring { get; set; }             // what it is for — epoxy, rolled vinyl, painted concrete
        public string? Size { get; set; }                 // square feet or lane miles, when there are no plans
        public decimal? Value { get; set; }               // what it is worth if it closes
        public string? NextStep { get; set; }
        /// <summary>
        /// Save keeps only a valid yyyy-MM-dd here and drops anything else.
        /// </summary>
        public string? NextDate { get; set; }             // YYYY-MM-DD
        public string? NextTime { get; set; }             // HH:mm, the time the call is supposed to happen
        public string? Notes { get; set; }
        public string? Why { get; set; }                  // if it is lost, why — so next year's open has the answer
        public Guid? BidId { get; set; }                  // filled the day it becomes a bid
        public string? BidNo { get; set; }
        public List<LogLine> Log { get; set; } = [];
        public string Created { get; set; } = "";
        public string? Changed { get; set; }
    }

    public sealed class LogLine
    {
        public string At { get; set; } = "";
        public string Kind { get; set; } = "note";        // note, call, email, meeting, status
        public string Text { get; set; } = "";
    }

    public sealed class Options
    {
        public List<string>? Sources { get; set; }        // the list the lead form asks its source from
        public List<string>? Kinds { get; set; }          // what the kind options offer
        public List<string>? Flooring { get; set; }       // what the flooring options offer
        /// <summary>
        /// SaveOptions keeps only the six names listed. Company is checked in Save whatever this
        /// says.
        /// </summary>
        public List<string>? Required { get; set; } = []; // which boxes the office will not take blank: company (always), contact, phone, email, project, source, next
        /// <summary>
        /// Clamped to 0–60. Zero means no date is set for the person.
        /// </summary>
        public int FirstFollowUpDays { get; set; }        // when a lead has no next date, put one this many days out
        public bool WarnDuplicates { get; set; }          // one Smith only — "already L-0006, open that instead?"
        public bool ThankYouEmail { get; set; }
        public string? Prefix { get; set; } = "L";        // the L in L-0007
    }

    public sealed record SaveResult(Lead Lead, List<Lead> Dupes, bool Added);

    public sealed class Sent
    {
        public string At { get; set; } = "";
        public string To { get; set; } = "";
        public string? Cc { get; set; }
        public string Subject { get; set; } = "";
        public string? Body { get; set; }                 // what it said, so nobody has to scroll a mailbox
        public string? Ref { get; set; }                  // the lead number or bid it was about
        public string? RefId { get; set; }
        public string? RefKind { get; set; }              // lead or bid
        public bool Invite { get; set; }
    }

    public List<Lead> All(Guid user)
    {
        // Stored text that does not parse reads as no leads.
        try { return JsonSerializer.Deserialize<List<Lead>>(settings.Get(Key, user) ?? "[]", Js) ?? []; }
        catch (JsonException) { return []; }
    }
    private void Keep(Guid user, List<Lead> all) => settings.Set(Key, JsonSerializer.Serialize(all, Js), user);

    public Options GetOptions(Guid user)
    {
        try
        {
            var s = settings.Get(OptKey, user);
            // With nothing stored: no required boxes, prefix "L", no follow-up date, no duplicate
            // warning.
            return string.IsNullOrEmpty(s) ? new() : JsonSerializer.Deserialize<Options>(s, Js) ?? new();
        }
        catch (JsonException) { return new(); }
    }

    public Options SaveOptions(Guid user, Options o)
    {
        o.Sources = Clean(o.Sources); o.Kinds = Clean(o.Kinds); o.Flooring = Clean(o.Flooring);
        o.Required = Clean(o.Required).Where(x => x is "contact" or "phone" or "email" or "project" or "source" or "next").ToList();
        o.FirstFollowUpDays = Math.Clamp(o.FirstFollowUpDays, 0, 60);
        // Letters and digits only, the first four, upper-cased: "l-x 12345" becomes "LX12";
        // nothing left gives "L". Changing it does not renumber old leads.
        o.Prefix = new string((o.Prefix ?? "L").Where(char.IsLetterOrDigit).Take(4).ToArray()).ToUpperInvariant() is { Length: > 0 } p ? p : "L";
        settings.Set(OptKey, JsonSerializer.Serialize(o, Js), user);
        return o;
    }

    // ------- importing what they already had, as a list of rows -------
    // A row without a company, or one that matches a lead already there, is skipped and reported, never a second Lead.

    public (int added, int updated, List<string> bad) Import(Guid user, List<Dictionary<string, string>> rows)
    {
        // "same" counts every row not added, for any reason. It is the second value returned.
        int added = 0, same = 0; var bad = new List<string>();
        // Rows past 5000 are never read.
        foreach (var r in rows.Take(MaxLeads))
        {
            // A blank cell counts as missing. Keys match the way the dictionary compares them.
            string? Cell(string k) => r.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

            var l = new Lead
            {
                Company = Cell("company") ?? "", Contact = Cell("contact"), Title = Cell("title"),
                Phone = Cell("phone"), Email = Cell("email"), Project = Cell("project"),
                Location = Cell("location"), Source = Cell("source") ?? "Import", Kind = Cell("kind"),
                Flooring = Cell("flooring"), Size = Cell("size"), Notes = Cell("notes"), NextStep = Cell("nextStep"),
                NextDate = DateTime.TryParse(Cell("nextDate"), CultureInfo.GetCultureInfo("en-US"), out var nd)
                    ? nd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                Value = decimal.TryParse((Cell("value") ?? "").Replace("$", "").Replace(",", ""),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : (decimal?)null,
                Status = Statuses.Contains(Cell("status")) ? Cell("status")! : "New",
            };
            // At most 20 messages are kept; the count goes on past that.
            if (string.IsNullOrWhiteSpace(l.Company)) { same++; if (bad.Count < 20) bad.Add("A row has no company"); continue; }
            // Dupes reads the stored list fresh, so rows saved earlier in this same import count
            // too. Import checks always, whatever WarnDuplicates says.
            var match = Dupes(user, l).FirstOrDefault();
            if (match is not null) { same++; if (bad.Count < 20) bad.Add($"{l.Company}: already {match.No}"); continue; }
            // Save's own rules apply, required boxes included; a refusal is reported, not thrown.
            try { Save(user, l); added++; }
            catch (UserError e) { same++; if (bad.Count < 20) bad.Add($"{l.Company}: {e.Message}"); }
        }
        return (added, same, bad);
    }

    // Trimmed, no blanks, nothing over 80 characters, no repeats regardless of case, at most 60.
    internal static List<string> Clean(IEnumerable<string>? l) => (l ?? [])
        .Select(x => (x ?? "").Trim()).Where(x => x.Length > 0 && x.Length <= 80).Distinct(StringComparer.OrdinalIgnoreCase).Take(60).ToList();

    public List<Sent> SentList(Guid user)
    {
        try { return JsonSerializer.Deserialize<List<Sent>>(settings.Get(SentKey, user) ?? "[]", Js) ?? []; }
        catch (JsonException) { return []; }
    }
    public void AddSent(Guid user, Sent s)
    {
        var all = SentList(user);
        // The stored body is cut to 2000 characters plus "…".
        if (s.Body is { Length: > 2000 }) s.Body = s.Body[..2000] + "…";
        // Newest first; past 500 the oldest are dropped.
        all.Insert(0, s);
        if (all.Count > MaxSent) all.RemoveRange(MaxSent, all.Count - MaxSent);
        settings.Set(SentKey, JsonSerializer.Serialize(all, Js), user);
    }

    /// <summary>
    /// Local time with no offset; it sorts as text in time order.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    private static bool IsDate(string? d) => DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    /// <summary>
    /// Trimmed, blank becomes null, then cut: T("  abcd ", 2) gives "ab".
    /// </summary>
    private static string? T(string? s, int max = 200) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= max ? s.Trim() : s.Trim()[..max];

    /// <summary>"Acme Sheet Metal, Inc." and "acme sheet metal" are the same Acme.</summary>
    private static string Norm(string? s) =>
        new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()).Replace("inc", "").Replace("llc", "").Replace("corp", "");
    private static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Leads this one looks like: the same email, the same phone, or the company again.</summary>
    public List<Lead> Dupes(Guid user, Lead l) => All(user).Where(o => o.Id != l.Id &&
        (l.Email is { Length: > 3 } e && string.Equals(o.Email, e.Trim(), StringComparison.OrdinalIgnoreCase) ||
         Digits(l.Phone) is { Length: >= 7 } dg && Digits(o.Phone) == dg ||
         (Norm(l.Company).Length >= 3 && Norm(o.Company) == Norm(l.Company) && (string.IsNullOrWhiteSpace(l.Project) || string.Equals(o.Project?.Trim(), l.Project?.Trim(), StringComparison.OrdinalIgnoreCase))))).ToList();

    public SaveResult Save(Guid user, Lead input)
    {
        var o = GetOptions(user); var all = All(user);
        // An empty id, or one not in the list, makes a new lead with a new id.
        var old = input.Id == Guid.Empty ? null : all.FirstOrDefault(x => x.Id == input.Id);
        // Number, bid link, creation time and log come only from the stored lead, never from
        // input. An unknown status keeps the old one, but an unknown temperature becomes Warm. A
        // value of zero or less, or a billion or more, becomes null.
        var l = new Lead
        {
            Id = old?.Id ?? Guid.NewGuid(), No = old?.No ?? "",
            Status = Statuses.Contains(input.Status) ? input.Status : old?.Status ?? "New",
            Temp = Temps.Contains(input.Temp) ? input.Temp : "Warm",
            Source = T(input.Source, 80), Kind = T(input.Kind, 80),
            Company = T(input.Company, 160) ?? "", Contact = T(input.Contact, 120), Title = T(input.Title, 80),
            Phone = T(input.Phone, 40), Email = T(input.Email, 160), Project = T(input.Project, 200), Location = T(input.Location, 200),
            Flooring = T(input.Flooring, 300), Size = T(input.Size, 60),
            Value = input.Value is > 0 and < 1_000_000_000 ? Math.Round(input.Value.Value, 2) : null,
            NextStep = T(input.NextStep, 200),
            NextDate = IsDate(input.NextDate) ? input.NextDate : null,
            NextTime = T(input.NextTime, 5) is { } nt && TimeSpan.TryParse(nt, CultureInfo.InvariantCulture, out _) ? nt : null,
            Notes = T(input.Notes, MaxText), Why = T(input.Why, 200),
            BidId = old?.BidId, BidNo = old?.BidNo,
            Created = old?.Created ?? Now(), Changed = Now(),
            Log = old?.Log ?? [],
        };
        // Checked after trimming, so spaces alone do not count.
        if (l.Company.Length == 0) throw new UserError("Type the company (or the person's name if it is not a company).");
        var req = o.Required.ToArray();
        if (req.Contains("contact") && l.Contact is null) throw new UserError("Type the contact person (Lead options make this box required).");
        // The phone rule is met by either a phone or an email.
        if (req.Contains("phone") && l.Phone is null && l.Email is null) throw new UserError("Type a phone or an email (Lead options make this required).");
        if (req.Contains("email") && l.Email is null) throw new UserError("Type the email (Lead options make this box required).");
        if (req.Contains("project") && l.Project is null) throw new UserError("Type the project (Lead options make this box required).");
        if (req.Contains("source") && l.Source is null) throw new UserError("Pick where the lead came from (Lead options make this box required).");
        if (req.Contains("next") && l.NextDate is null) throw new UserError("Pick the date of the next step (Lead options make this box required).");
        // Only the shape is checked: one "@" and a dot after it, no spaces.
        if (l.Email is not null && !Regex.IsMatch(l.Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new UserError("That email does not look right. Check it.");
        // New leads only. The next step defaults to Call when there is a phone, else Email.
        if (old is null && l.NextDate is null && o.FirstFollowUpDays > 0)
        {
            l.NextDate = DateTime.Today.AddDays(o.FirstFollowUpDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            l.NextStep ??= l.Phone is null ? "Email" : "Call";
        }
        if (old is null)
        {
            // Only adding is limited; edits to a full list still save.
            if (all.Count >= MaxLeads) throw new UserError($"BidWise Sales keeps up to {MaxLeads:N0} leads. Delete old Not a fit leads first.");
            // The highest run of trailing digits across all numbers, whatever their prefix: L-0007
            // and Q-0012 make the new one L-0013. Four digits at least; 10000 prints all five.
            var n = all.Select(x => int.TryParse(new string(x.No.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()), out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1;
            l.No = $"{o.Prefix}-{n:0000}";
            l.Log.Add(new() { At = Now(), Kind = "status", Text = "Lead added" + (l.Source is null ? "" : " · from " + l.Source) });
        }
        else if (old.Status != l.Status)
            l.Log.Add(new() { At = Now(), Kind = "status", Text = old.Status + " → " + l.Status + (l.Status == "Not a fit" && l.Why is {} w && w.Length>0 ? " · " + w : "") });
        // Other leads only, since Dupes skips this id. It is a warning; the lead is saved anyway.
        var dupes = o.WarnDuplicates ? Dupes(user, l) : [];
        // New leads go to the front of the list.
        if (old is not null) all[all.IndexOf(old)] = l; else all.Insert(0, l);
        Keep(user, all);
        return new(l, dupes, old is null);
    }

    public Lead? One(Guid user, Guid id) => All(user).FirstOrDefault(x => x.Id == id);

    public Lead Note(Guid user, Guid id, string kind, string text, string? nextStep = null, string? nextDate = null, string? nextTime = null)
    {
        var all = All(user);
        var l = all.FirstOrDefault(x => x.Id == id) ?? throw new UserError("That lead is not in BidWise Sales any more.");
        // An unknown kind is stored as a note.
        kind = kind is "call" or "email" or "meeting" or "note" or "convert" ? kind : "note";
        text = (text ?? "").Trim();
        // Only a note needs words; other kinds get a default line.
        if (text.Length == 0 && kind == "note") throw new UserError("Type the note.");
        if (text.Length > MaxText) text = text[..MaxText];
        l.Log.Add(new() { At = Now(), Kind = kind, Text = text.Length > 0 ? text : kind switch { "call" => "Called", "email" => "Emailed", "meeting" => "Met", _ => "Note" } });
        if (kind is "call" or "email" or "meeting" && l.Status == "New") { l.Status = "Contacted"; l.Log.Add(new() { At = Now(), Kind = "status", Text = "New → Contacted" }); }
        // A meeting on a New lead passes through Contacted to Meeting set in this one call.
        if (kind == "meeting" && l.Status == "Contacted") l.Status = "Meeting set";
        // Only when a date is passed. A bad date clears it, and the time is replaced even by null.
        if (nextDate is not null) { l.NextDate = IsDate(nextDate) ? nextDate : null; l.NextStep = T(nextStep, 200) ?? l.NextStep; l.NextTime = T(nextTime, 5); }
        // The log keeps its last 400 lines.
        if (l.Log.Count > 400) l.Log.RemoveRange(0, l.Log.Count - 400);
        l.Changed = Now();
        Keep(user, all);
        return l;
    }

    public Lead MarkConverted(Guid user, Guid id, Guid bidId, string bidNo)
    {
        var all = All(user);
        var l = all.FirstOrDefault(x => x.Id == id) ?? throw new UserError("That lead is not in BidWise Sales any more.");
        // Converting clears the next step and its date.
        l.BidId = bidId; l.BidNo = bidNo; l.Status = "Converted"; l.NextDate = null; l.NextStep = null; l.Changed = Now();
        l.Log.Add(new() { At = Now(), Kind = "convert", Text = "Turned into bid " + bidNo });
        Keep(user, all);
        return l;
    }

    public void Delete(Guid user, Guid id)
    {
        var all = All(user);
        if (all.RemoveAll(x => x.Id == id) == 0) throw new UserError("That lead is not in BidWise Sales any more.");
        Keep(user, all);
    }
}
