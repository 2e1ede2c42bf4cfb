using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lorrazo.Data;

namespace Lorrazo.Api;

/// <summary>Job Bid Board — the second shared board (bid jobs).</summary>
/// <summary>
/// The board lives in Settings too: each bid is its own small
/// row, so ten big bids never lock up one blob.
/// Same three rules a month of mornings taught us:
///   1. No two bids from our company to the same GC for the same job.
///   2. Same job by two of our people: a heads-up (allowed).
///   3. Each sales rep has their own quote number prefix (HH-…, CD-…).
/// </summary>
public sealed class BidBoard
{
    /// <summary>
    /// Bid rows are keyed as this prefix plus the bid Id in "N" form (32 hex digits, no dashes).
    /// "bb.set" and "bb.seen" do not start with "bb.b.", so the prefix scan in All never picks up
    /// the rules or seen rows.
    /// </summary>
    public const string Prefix = "bb.b.";
    public const string SettingsKey = "bb.set";
    public const string SeenKey = "bb.seen";
    /// <summary>Hard cap per bid row — a bid is text.</summary>
    public const int MaxBid = 60_000;
    /// <summary>How long a deleted bid sits in the bin before it's really gone.</summary>
    public const int KeepDeletedDays = 90;
    /// <summary>The name LORRAZO's own estimating service takes in the company list — fixed, and always first.</summary>
    public const string LorrazoService = "LORRAZO Estimating Service";

    readonly SettingsService settings;
    readonly LorrazoDb db;
    readonly Func<DateTime> now;

    public BidBoard(SettingsService settings, LorrazoDb db, Func<DateTime>? now = null)
    {
        this.settings = settings;
        this.db = db;
        this.now = now ?? (() => DateTime.Now);
    }

    /// <summary>A time stamp — sortable text, the same shape a date column is.</summary>
    string Stamp() => now().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    public string Today() => now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ---------- the objects ----------

    public sealed class LogLine
    {
        public string At { get; set; } = "";
        public string By { get; set; } = "";
        public string? ByKey { get; set; }
        public string Kind { get; set; } = "";
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// A file sent with the bid: the dropped .pdf (or a .dxf/photo).
    /// <see cref="Folder"/> names the folder that holds it, and <see cref="Pc"/>
    /// which computer holds the file (it may not be the one viewing this board).
    /// </summary>
    public sealed class FileRef
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string? Folder { get; set; }
        public string? Pc { get; set; }
    }

    public sealed class Bid
    {
        public Guid Id { get; set; }
        public string No { get; set; } = "";
        public string Initials { get; set; } = "";
        public string Sales { get; set; } = "";
        public string? SalesKey { get; set; }
        public string Project { get; set; } = "";
        public string? Location { get; set; }
        /// <summary>The bid's branch — kept so rows that carry one still load.</summary>
        public string? Branch { get; set; }
        public string Sale { get; set; } = "Bid";
        public string Gc { get; set; } = "";
        /// <summary>Building / project type (retail, high-rise…) — optional, not asked for.</summary>
        public string? BuildingType { get; set; }
        public string? Size { get; set; }
        public string? SaleOther { get; set; }
        public string? Contact { get; set; }
        /// <summary>The contact's number and email. Optional.</summary>
        public string? Phone { get; set; }
        public string? Email { get; set; }
        /// <summary>Optional 24-hour time with the bid-due date (e.g. "09:00").</summary>
        public string? DueTime { get; set; }
        public string Due { get; set; } = "";          // yyyy-MM-dd
        public string? Walk { get; set; }
        /// <summary>The job-walk time (e.g. "8:30 AM"). When the walk is over, <see cref="WalkDone"/> is stamped.</summary>
        public string? WalkTime { get; set; }
        /// <summary>When the job walk was attended (yyyy-MM-dd) — stamped when the salesperson marks it done.</summary>
        public string? WalkDone { get; set; }
        public string Scope { get; set; } = "";
        /// <summary>The takeoff elements this job needs (CSI 09 titles).</summary>
        public List<string> Sections { get; set; } = new();
        public string? Notes { get; set; }
        /// <summary>How the takeoff is done — "house" (one of us) or "company" (an estimating company).</summary>
        public string TakeoffBy { get; set; } = "house";
        public string? Company { get; set; }
        public string Status { get; set; } = "New";
        public string? Estimator { get; set; }
        public string? EstimatorKey { get; set; }
        public string? SentBy { get; set; }
        /// <summary>When the takeoff is expected back (yyyy-MM-dd).</summary>
        public string? Expected { get; set; }
        public string? Done { get; set; }
        public string? Before { get; set; }
        /// <summary>"High" / "Rush" / "Normal" — left blank for a normal bid.</summary>
        public string? Priority { get; set; }
        public string? Changed { get; set; }
        public string Created { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        /// <summary>From BidWise Sales / an import / the board — where the row came from.</summary>
        public string Source { get; set; } = "bidwise";
        public string? Deleted { get; set; }
        public string? DeletedBy { get; set; }
        /// <summary>The bid's attachments — the dropped file(s) (a .pdf, .dxf, photo).</summary>
        public List<FileRef> Files { get; set; } = new();
        /// <summary>The Estimate Quote started for this, once it has one — the board links it.</summary>
        public Guid? QuoteId { get; set; }
        /// <summary>Comma list of people who passed on it.</summary>
        public string? Pass { get; set; }
        /// <summary>Anything the board or the GC link needs (sent-in marks, closeout, addendums, the LORRAZO takeoff…) — sticky keys, no migration.</summary>
        public Dictionary<string, string?> More { get; set; } = new();
        /// <summary>The change orders and alternates built off this job's master quote, each with a status, so the board shows how many are out and how many accepted.</summary>
        public List<BidCo> Cos { get; set; } = new();
        public List<LogLine> Log { get; set; } = new();
    }

    /// <summary>One change order or alternate built off the job's master quote.</summary>
    public sealed class BidCo
    {
        public string Kind { get; set; } = "CO";          // CO or Alt
        public string No { get; set; } = "";
        public string Name { get; set; } = "";            // "Extra layer at lobby"
        public string Status { get; set; } = "Draft";     // Draft / Submitted / Accepted / Denied
    }

    public sealed class EstCompany
    {
        public string Name { get; set; } = "";
        public string Short { get; set; } = "";
        public string? Contact { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        /// <summary>More addresses for the company (comma list) — <see cref="Email"/> stays the takeoff run's address.</summary>
        public string? Emails { get; set; }
    }

    public sealed class Rules
    {
        public bool SameGcBlock { get; set; } = true;
        public bool SameJobAlert { get; set; } = true;
        public List<EstCompany> Companies { get; set; } = new();
        /// <summary>Flag a bid that's still open and hasn't been taken in a few days.</summary>
        public bool RemindNotTaken { get; set; } = true;
        /// <summary>How many business days an open bid sits before its Alerts line flags "not taken".</summary>
        public int NotTakenDays { get; set; } = 2;
        /// <summary>Show how long each bid has been on the board (needs bid times). Off to hide the clock column.</summary>
        public bool TimeOnSalesOnly { get; set; } = true;
        public bool Branches { get; set; }
        public List<string> BranchList { get; set; } = new();
        public bool AllowDelete { get; set; } = true;
        /// <summary>The flooring-scope list (the CSI 09 titles) — what a bid's elements are picked from.</summary>
        public List<string> Sections { get; set; } = new();
        /// <summary>"Margin" or "Markup" — what every estimating box uses. Outside Sales it follows the desk's own default (Margin unless set to Markup).</summary>
        public string? ProfitMode { get; set; }
    }

    // ---------- reading the board ----------

    static readonly JsonSerializerOptions J = ApiHost.Json;

    /// <summary>The statuses, in order.</summary>
    public static readonly string[] Statuses =
        { "New", "Prep", "Taking Off", "Sent", "Costing", "Revision", "Re-Bid", "Standby", "Completed", "No Bid", "On Hold", "Cancelled" };
    /// <summary>
    /// Only these two statuses stop a bid from blocking or alerting.
    /// </summary>
    static readonly HashSet<string> Closed = new(StringComparer.Ordinal) { "Cancelled", "No Bid" };
    /// <summary>
    /// One to four capital letters, a dash, then four to nine digits, e.g. "HH-100042". Nine digits
    /// always fit an int, so TryParse on group 2 does not fail for overflow.
    /// </summary>
    static readonly Regex NoRx = new(@"^([A-Z]{1,4})-(\d{4,9})$", RegexOptions.Compiled);

    /// <summary>Everything on the board, in quote-due order. Deleted ones only come back on ask.</summary>
    /// <summary>
    /// Everything on the board, oldest due first. Reads the settings table
    /// straight (one row per bid); rows that no longer fit the model are
    /// skipped, and deleted rows past the retention window are dropped as they're seen.
    /// </summary>
    public List<Bid> All(bool deleted = false)
    {
        var list = new List<Bid>();
        foreach (var json in db.Settings
            .Where(x => x.UserId == null && x.Key.StartsWith(Prefix))
            .Select(x => x.Value).AsEnumerable())
        {
            if (json is null) continue;
            try
            {
                var b = JsonSerializer.Deserialize<Bid>(json, J);
                if (b is null) continue;
                if (deleted || b.Deleted is null) list.Add(b);
            }
            catch (JsonException) { /* one bad row never hides the board */ }
        }
        // Deleted is written by Stamp in this same sortable shape, so an ordinal string compare
        // against this cut-off is a time compare. Anything deleted more than KeepDeletedDays ago
        // falls below it.
        var cut = now().AddDays(-KeepDeletedDays).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        // Old deleted bids are really gone now.
        foreach (var dead in list.Where(b => b.Deleted is not null && string.CompareOrdinal(b.Deleted, cut) < 0).ToList())
        {
            // This writes null for the row. A null value is skipped at the top of the loop, so a
            // purged bid never shows again even if the row itself stays.
            settings.Set(Prefix + dead.Id.ToString("N"), null);
            list.Remove(dead);
        }
        // Due is yyyy-MM-dd, so ordinal order is date order. Ties go by quote number.
        return list.OrderBy(b => b.Due, StringComparer.Ordinal).ThenBy(b => b.No, StringComparer.Ordinal).ToList();
    }

    /// <summary>Remove for good every bid (the bin included) that isn't <paramref name="me"/>'s — a fresh start — and report how many it took.</summary>
    public int DropOthers(Person me)
    {
        int n = 0;
        // Keeps bids keyed to me, plus unkeyed ones whose salesperson name matches mine ignoring
        // case. The bin is included.
        foreach (var b in All(deleted: true).Where(b => b.SalesKey != me.Key
            && (b.SalesKey is not null || !string.Equals(b.Sales, me.Name, StringComparison.OrdinalIgnoreCase))))
        {
            settings.Set(Prefix + b.Id.ToString("N"), null);
            n++;
        }
        return n;
    }
    public Bid? One(Guid id)
    {
        var json = settings.Get(Prefix + id.ToString("N"));
        // Unlike All, a row that doesn't parse throws here.
        return json is { Length: > 0 } ? JsonSerializer.Deserialize<Bid>(json, J) : null;
    }

    void Put(Bid b)
    {
        b.Changed = Stamp();
        // Only the newest 80 lines are kept. Once a bid passes 80 lines, the first remaining line
        // is no longer its "added" line.
        if (b.Log.Count > 80) b.Log = b.Log.Skip(b.Log.Count - 80).ToList(); // a bid that gets re-risked forever
        var json = JsonSerializer.Serialize(b, J);
        // The cap counts characters of the whole serialized row, after Changed is stamped and the
        // log is trimmed. Nothing is written when it is over.
        if (json.Length > MaxBid)
            throw new UserError("This bid has too much text to keep. Shorten the notes.");
        settings.Set(Prefix + b.Id.ToString("N"), json);
    }

    // ---------- the company rules ----------

    /// <summary>Load the company list and the flooring-scope list (both off LORRAZO's settings table).</summary>
    public Rules GetRules()
    {
        Rules rules;
        try
        {
            var json = settings.Get(SettingsKey);
            // A missing or unreadable rules row gives the defaults rather than an error.
            rules = json is { Length: > 0 } ? JsonSerializer.Deserialize<Rules>(json, J) ?? new() : new();
        }
        catch (JsonException) { rules = new(); }

        // LORRAZO's own estimating service is always on the list, and always first.
        if (!rules.Companies.Any(c => c.Name == LorrazoService))
            rules.Companies.Insert(0, new EstCompany { Name = LorrazoService, Short = "LORRAZO Est.", Contact = "Estimating desk" });
        else
        {
            var own = rules.Companies.First(c => c.Name == LorrazoService);
            rules.Companies.Remove(own);
            rules.Companies.Insert(0, own);
        }
        // An empty saved list reads back as DefaultSections, so the scope list can't be left
        // empty.
        if (rules.Sections.Count == 0) rules.Sections = DefaultSections.ToList();

        // Between one and thirty days.
        rules.NotTakenDays = Math.Clamp(rules.NotTakenDays, 1, 30);
        if (!AppPaths.Sales)
        {
            // Outside Sales the profit mode always follows "defaults.mode". A stored value that
            // differs is rewritten, and a failed write is ignored while the corrected value is
            // still returned.
            var lorrazoMode = settings.Get("defaults.mode") == "Markup" ? "Markup" : "Margin";
            if (rules.ProfitMode != lorrazoMode) { rules.ProfitMode = lorrazoMode; try { settings.Set(SettingsKey, JsonSerializer.Serialize(rules, J)); } catch { } }
        }
        return rules;
    }

    // ---------- rules ----------

    public void SaveRules(Rules r)
    {
        // Companies are deduped by trimmed name, ignoring case, and the first one wins. A blank
        // Short is derived from the name.
        r.Companies = r.Companies.Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        foreach (var c in r.Companies)
        {
            c.Name = c.Name.Trim();
            c.Short = string.IsNullOrWhiteSpace(c.Short) ? ShortName(c.Name) : c.Short.Trim();
        }
        // Sections are capped at 200 and branches at 50, both deduped ignoring case.
        r.Sections = r.Sections.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();
        r.BranchList = r.BranchList.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();
        settings.Set(SettingsKey, JsonSerializer.Serialize(r, J));
    }

    /// <summary>
    /// The button letters for check boxes, tabs and the board. LORRAZO's own estimating service is always "LORRAZO Est.".
    /// </summary>
    public static string ShortName(string name)
    {
        // Checked first because the service's name is longer than 10 characters and would
        // otherwise be cut.
        if (name == LorrazoService) return "LORRAZO Est.";            // LORRAZO's own estimating service — always LORRAZO Est.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Up to 10 characters the name is used whole. "Acme Floor Takeoffs" becomes "Acme Fl."
        // (8). "Northgate Builders" would be "Northgate Bu." (13, over 11), so it becomes
        // "Northgate.".
        if (name.Length <= 10) return name;
        if (words.Length >= 2)
        {
            var two = words[0] + " " + words[1][..Math.Min(2, words[1].Length)] + ".";
            return two.Length <= 11 ? two : words[0][..Math.Min(9, words[0].Length)] + ".";
        }
        // Reached only when there is one word (or none) and the name is over 10 characters, so
        // [..9] is always in range.
        return name[..9] + ".";
    }

    // ---------- matching (also enforced on save) ----------

    public static string Norm(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = s.ToLowerInvariant().Replace("&", " and ");
        t = Regex.Replace(t, @"[^a-z0-9]+", " ");
        // Run after the punctuation pass, so "\b" falls on plain spaces. "The Smith & Sons
        // Construction, Inc." comes out as "smith and sons"; "and" itself is kept.
        t = Regex.Replace(t, @"\b(the|a|an|inc|llc|co|corp|company|construction|constructors|contractors|builders|general|group)\b", " ");
        return Regex.Replace(t, @"\s+", " ").Trim();
    }
    /// <summary>Project names match looser than GCs — only "the" is dropped.</summary>
    static string NormProject(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = s.ToLowerInvariant().Replace("&", " and ");
        t = Regex.Replace(t, @"[^a-z0-9]+", " ");
        t = Regex.Replace(t, @"\b(the)\b", " ");
        return Regex.Replace(t, @"\s+", " ").Trim();
    }

    public static bool SameProject(Bid a, Bid b)
    {
        var pa = NormProject(a.Project);
        var pb = NormProject(b.Project);
        if (pa.Length > 0 && pa == pb) return true;
        var la = NormProject(a.Location);
        var lb = NormProject(b.Location);
        // A shared location counts only at eight or more normalized characters. "main st" (7)
        // never ties two jobs together.
        return la.Length >= 8 && la == lb;
    }

    public static bool SameGc(Bid a, Bid b)
    {
        var ga = Norm(a.Gc);
        // A GC that normalizes to nothing, e.g. "The Builders Inc", never matches anything.
        return ga.Length > 0 && ga == Norm(b.Gc);
    }

    static bool Live(Bid b) => b.Deleted is null && !Closed.Contains(b.Status);

    public sealed record Check(Bid? Block, List<Bid> SameJob);

    /// <summary>Both rules at once: the same GC-and-job block, and the heads-up matches.</summary>
    public Check Find(Bid b, IEnumerable<Bid>? all = null)
    {
        // Cancelled, No Bid and deleted bids never block or alert. Completed and On Hold ones
        // still do.
        var jobs = (all ?? All()).Where(o => o.Id != b.Id && Live(o) && SameProject(o, b)).ToList();
        var rules = GetRules();
        // Only the first same-GC match is reported. Same-GC matches are left out of SameJob too,
        // so with the block turned off they show up in neither list.
        var block = rules.SameGcBlock ? jobs.FirstOrDefault(o => SameGc(o, b)) : null;
        return new Check(block, jobs.Where(o => o != block && !SameGc(o, b)).ToList());
    }

    // ---------- quote numbers ----------

    /// <summary>The next HH-100042 style number — at least 100001, and above anything already used.</summary>
    /// <param name="ownHighest">The highest number on the salesperson's own signed quotes (a customer could still have an old one we no longer have a record of).</param>
    public string NextNo(string initials, int ownHighest = 0)
    {
        initials = CleanInitials(initials);
        // Only the serial form counts, and the quote-no. More key is searched too.
        int high = Math.Max(Math.Max(100_000, ownHighest), HighestFor(initials));
        return $"{initials}-{high + 1}";
    }

    public int HighestFor(string initials)
    {
        initials = CleanInitials(initials);
        int high = 0;
        // Deleted bids count, so a number still in the bin is not reissued. Bids purged by All
        // after KeepDeletedDays no longer count; only ownHighest can still hold their numbers
        // back.
        foreach (var b in All(deleted: true))
            foreach (var s in new[] { b.No, b.More.TryGetValue("quote.no", out var q) ? q : null })
                if (s is not null && NoRx.Match(s) is { Success: true } m
                    && m.Groups[1].Value == initials
                    && int.TryParse(m.Groups[2].Value, out var n)) high = Math.Max(high, n);
        return high;
    }

    /// <summary>
    /// Heal what two computers (or a board that came out of a backup) left behind: no quote number on this board is used twice. It changes the board only, and says what it did.
    /// </summary>
    /// <remarks>
    /// A clash on a bid that has already opened an Estimate Quote only gets a note on the board (a number change here wouldn't rename a quote the estimate already holds).
    /// </remarks>
    public List<string> FixSameNos(Person me)
    {
        var fixes = new List<string>();
        foreach (var grp in All(deleted: true).Where(b => b.No.Length > 0).GroupBy(b => b.No).Where(g => g.Count() > 1))
        {
            // The survivor is the earliest Created stamp, with ties broken by Id text. Every
            // computer therefore picks the same keeper.
            var keep = grp.OrderBy(b => b.Created ?? "", StringComparer.Ordinal).ThenBy(b => b.Id.ToString("N"), StringComparer.Ordinal).First();
            foreach (var b in grp.Where(b => b != keep))
            {
                // Only the person who added the later bid fixes it.
                if (b.Log.FirstOrDefault()?.ByKey != me.Key) continue;

                if (b.QuoteId is not null)
                {
                    // The "sameno" note is written once per bid. Later runs find it and skip, so
                    // the log doesn't fill up.
                    if (!b.Log.Any(l => l.Kind == "sameno"))
                    {
                        b.Log.Add(Line(me, "sameno", $"Same quote no. as {keep.Project} ({keep.Sales}). Its Estimate Quote was already started, so the Hub Master picks which one keeps {b.No}."));
                        Put(b);
                        fixes.Add($"{b.No}: {b.Project} and {keep.Project} share it (Hub Master decides)");
                    }
                    continue; // never rename a number a quote is holding
                }

                var was = b.No;
                // NextNo rereads the whole board, bin included. The clashing number is already
                // counted, so the new one lands above it.
                b.No = NextNo(b.Initials);
                b.Log.Add(Line(me, "renumber", $"Quote no. changed from {was} to {b.No}: {was} was already used by {keep.Project} ({keep.Sales}), added on another PC at the same time"));
                Put(b);
                fixes.Add($"{was} → {b.No}: {b.Project}");
            }
        }
        return fixes;
    }
    public static string CleanInitials(string? s)
    {
        var letters = new string((s ?? "").ToUpperInvariant().Where(char.IsLetter).ToArray());
        // Letters only, uppercased, at most four; "XX" when none are left.
        return letters.Length == 0 ? "XX" : letters[..Math.Min(4, letters.Length)];
    }

    // ---------- save ----------

    LogLine Line(Person me, string kind, string text) =>
        new() { At = Stamp(), By = me.Name, ByKey = me.Key, Kind = kind, Text = text };

    /// <summary>Who is acting on the board.</summary>
    public sealed record Person(string? Key, string Name, string Initials, bool Boss);

    /// <summary>Save the bid. Throws <see cref="UserError"/> if the block matrix would be violated.</summary>
    public SaveResult Save(Bid input, Person me, int ownHighest = 0)
    {
        var cur = input.Id == Guid.Empty ? null : One(input.Id);
        if (cur?.Deleted is not null)
            throw new UserError("This bid was deleted. The Hub Master can bring it back from the Job Bid Board.");

        var b = input;
        b.Project = (b.Project ?? "").Trim();
        b.Gc = (b.Gc ?? "").Trim();
        if (b.Project.Length == 0) throw new UserError("Type the project name.");
        if (b.Gc.Length == 0) throw new UserError(b.Sale == "Bid" ? "Type the GC the bid goes to." : "Type the customer (GC, owner or who the quote goes to).");
        if (!DateTime.TryParseExact(b.Due, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new UserError("Pick the bid due date.");
        b.Sale = b.Sale is "Bid" or "Direct" or "Other" ? b.Sale : "Bid";
        if (b.Sale == "Other" && string.IsNullOrWhiteSpace(b.SaleOther))
            throw new UserError("Type what kind of sale it is (Other).");
        if (b.Sale != "Other") b.SaleOther = null;
        b.TakeoffBy = b.TakeoffBy == "company" ? "company" : "house";
        // A company takeoff with no company picked goes to LORRAZO's own service.
        if (b.TakeoffBy == "company" && string.IsNullOrWhiteSpace(b.Company)) b.Company = LorrazoService; // LORRAZO is always on the list — and it's the fallback
        if (b.TakeoffBy == "house") b.Company = null;
        // Exact-case dedupe, capped at 40 per bid, unlike the rules list, which ignores case.
        b.Sections = (b.Sections ?? new List<string>()).Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().Take(40).ToList();
        // Keep the extra keys small no matter what arrives.
        foreach (var k in b.More.Keys.ToList()) if (b.More[k] is { Length: > 2000 } v) b.More[k] = v[..2000];
        b.Notes = b.Notes?.Length > 4000 ? b.Notes[..4000] : b.Notes;

        if (cur is null)
        {
            if (b.Id == Guid.Empty) b.Id = Guid.NewGuid();
            if (string.IsNullOrWhiteSpace(b.Sales)) { b.Sales = me.Name; b.SalesKey = me.Key; b.Initials = me.Initials; }
            b.Initials = CleanInitials(string.IsNullOrWhiteSpace(b.Initials) ? Initials(b.Sales) : b.Initials);
            if (b.SalesKey is null && string.Equals(b.Sales, me.Name, StringComparison.OrdinalIgnoreCase)) b.SalesKey = me.Key;
            // A typed number stays only when it has this salesperson's own
            // prefix and isn't used yet; anything else gets the next one.
            var typed = NoRx.Match((b.No ?? "").Trim().ToUpperInvariant());
            // A typed number is uppercased before matching, so "hh-100050" is kept as "HH-100050".
            // It must carry this bid's cleaned initials and be unused on any bid, bin included.
            // ownHighest only counts when the bid is the actor's own.
            b.No = typed.Success && typed.Groups[1].Value == b.Initials && !All(deleted: true).Any(o => o.No == typed.Value)
                ? typed.Value : NextNo(b.Initials, b.SalesKey == me.Key ? ownHighest : 0);
            // On a new bid, workflow fields sent by the client are reset whatever they held.
            b.Status = "New"; b.Estimator = null; b.EstimatorKey = null; b.Expected = null; b.Done = null; b.Before = null; b.Deleted = null;
            // A company takeoff starts at Sent, with the company name standing in as estimator.
            if (b.TakeoffBy == "company") { b.Status = "Sent"; b.Estimator = b.Company; b.SentBy = me.Name; }
            b.Created = Stamp(); b.CreatedBy = me.Name; b.Cos = new();
            b.Log = new() { Line(me, "added", "Added to the Job Bid Board" + (b.Source == "import" ? " (import)" : b.Source == "sales" ? " from BidWise Sales" : "")) };
            if (b.TakeoffBy == "company") b.Log.Add(Line(me, "sent", "Takeoff by " + b.Company));
        }
        else
        {
            // A bid with no SalesKey can be edited by anyone; otherwise only its salesperson, its
            // estimator or the Hub Master can.
            if (!me.Boss && cur.SalesKey is not null && cur.SalesKey != me.Key && cur.EstimatorKey != me.Key)
                throw new UserError($"{cur.No} is {cur.Sales}'s bid. Only {cur.Sales}, its estimator or the Hub Master can change it.");
            // Number, workflow, log, quote link, change orders, pass list and source always come
            // from the stored row. An edit through Save cannot move them; only Act and the guest
            // and LORRAZO calls do.
            b.No = cur.No; b.Initials = cur.Initials;           // revisions keep their number and the quote on the other GC's bid won't move
            b.Status = cur.Status; b.Estimator = cur.Estimator; b.EstimatorKey = cur.EstimatorKey;
            b.SentBy = cur.SentBy; b.Expected = cur.Expected; b.Done = cur.Done; b.Before = cur.Before; b.Created = cur.Created; b.CreatedBy = cur.CreatedBy;
            b.Log = cur.Log; b.QuoteId = cur.QuoteId; b.Cos = cur.Cos; b.Pass = cur.Pass; b.Source = cur.Source;
            // An empty incoming file list keeps the stored files, so Save never clears
            // attachments.
            b.Files = b.Files.Count > 0 ? b.Files : cur.Files;
            if (!me.Boss) { b.Sales = cur.Sales; b.SalesKey = cur.SalesKey; } // only the Hub Master reassigns an open bid
            else b.SalesKey = b.Sales == cur.Sales ? cur.SalesKey : null;
            if (b.TakeoffBy != cur.TakeoffBy || b.Company != cur.Company)
            {
                // Sending out moves the status only from New or Prep. At later stages only the
                // takeoff fields change.
                if (b.TakeoffBy == "company" && cur.Status is "New" or "Prep")
                {
                    b.Status = "Sent"; b.Estimator = b.Company; b.SentBy = me.Name;
                    b.Log.Add(Line(me, "sent", "Takeoff by " + b.Company));
                }
                else if (b.TakeoffBy == "house" && cur.Status == "Sent")
                {
                    b.Status = "New"; b.Estimator = null; b.EstimatorKey = null; b.SentBy = null;
                    b.Log.Add(Line(me, "back", "Takeoff back in house"));
                }
            }
            b.Log.Add(Line(me, "edit", "Bid details changed"));
        }

        // Deleted bids are left out of the check. The stored copy of this same bid is in the list,
        // but Find skips it by Id.
        var matches = All();
        var check = Find(b, matches);
        if (check.Block is { } block)
            throw new UserError($"BLOCKED · Same GC, same job. {block.Sales} already has {block.No} for {block.Project} to {block.Gc}. Two quotes from our company can't go to one GC for the same project. {(me.Boss ? "As Hub Master, cancel one of them or hand the GC's quote to one salesman first." : "The Hub Master was told and decides which salesman keeps it.")}");

        // The heads-up is written only when a bid is added. Each matching bid gets its own line
        // and is written before this bid is.
        if (cur is null && check.SameJob.Count > 0 && GetRules().SameJobAlert)
            foreach (var other in check.SameJob)
            {
                b.Log.Add(Line(me, "same", $"Same job: {other.Sales} bids it to {other.Gc} ({other.No})"));
                other.Log.Add(Line(me, "same", $"Same job: {b.Sales} bids it to {b.Gc} ({b.No})"));
                Put(other);
            }

        Put(b);
        return new SaveResult(b, check.SameJob, cur is null);
    }

    /// <summary>Initials from a person's name — the first letters of the first and last name.</summary>
    static string Initials(string? name)
    {
        // Splits on space, middle dot and hyphen. "Jordan Pike" gives "JP", a single word gives
        // its first two letters, and nothing at all gives "XX".
        var p = (name ?? "").Split(new[] { ' ', '·', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return "XX";
        if (p.Length == 1) return p[0][..Math.Min(2, p[0].Length)];
        return $"{p[0][0]}{p[^1][0]}";
    }

    public sealed record SaveResult(Bid Bid, List<Bid> SameJob, bool Added);

    /// <summary>Just the check — for the screen to show the block the moment numbers are bid.</summary>
    public Check Preview(Bid b) => Find(b);

    // ---------- the desk's actions ----------

    /// <summary>Everything the desk does to a bid row — sending the takeoff out, taking it back, completing it, holding it, cancelling it, the job walk, sent-in marks and the closeout steps.</summary>
    public Bid Act(Guid id, string act, Person me, JsonElement a)
    {
        var b = One(id) ?? throw new UserError("That bid is not on the Job Bid Board any more.");
        if (b.Deleted is not null && act != "restore") throw new UserError("This bid was deleted. The Hub Master can bring it back.");
        // A cancelled bid takes only undo cancel, delete, review and restore. A second cancel is
        // refused here.
        if (b.Status == "Cancelled" && act is not ("uncancel" or "delete" or "review" or "restore")) throw new UserError(b.No + " is cancelled. Press Undo cancel first.");
        switch (act)
        {
            // the salesperson opened the job-link page — records only that it was looked at
            case "review":
                b.Log.Add(Line(me, "review", "Reviewed the bid invite"));
                break;

            case "take":
                if (b.Status == "On Hold") throw new UserError(b.No + " is on hold. Resume it first.");
                if (b.TakeoffBy == "company") throw new UserError(b.No + " was sent to " + b.Company + ". Take it back in house first (Send out › In house).");
                if (b.EstimatorKey is not null && b.EstimatorKey != me.Key && !me.Boss) throw new UserError(b.Estimator + " already took " + b.No + ".");
                // A new takeoff is taken on Prep (the start of the pipeline); a
                // live re-estimate keeps the stage that was picked.
                var exp = J1(a, "expected");
                if (exp is not null && !IsDate(exp)) throw new UserError("Pick the date the takeoff should be done.");
                // Any stage outside the four working ones, or none, becomes Prep.
                var taken = J1(a, "status") is { } ts && ts is "Prep" or "Taking Off" or "Costing" or "Re-Bid" ? ts : "Prep";
                b.Estimator = me.Name; b.EstimatorKey = me.Key; b.Status = taken;
                b.Expected = exp ?? b.Expected; b.Done = null;
                {   // only the Hub Master sets a priority, and a bogus value never blanks a normal bid
                    var pr = J1(a, "priority");
                    // Only the Hub Master sets priority, and only to one of these three values.
                    // Anything else leaves it unchanged.
                    if (pr is "Normal" or "High" or "Rush" && me.Boss) b.Priority = J1(a, "priority");
                }
                var taknote = (J1(a, "note") ?? "").Trim();
                b.Log.Add(Line(me, "taken", "Taken by " + me.Name + (b.Expected is not null ? " · expected " + Md(b.Expected) : "") + (taknote.Length > 0 ? " · " + taknote : "")));
                break;

            // Send the job out: creates the estimating company when new and
            // marks the bid sent (what / which plans / scope notes).
            case "sendout":
            {
                var co = (J1(a, "company") ?? "").Trim();
                if (co.Length == 0) throw new UserError("Pick the estimating company.");
                var sentExp = J1(a, "expected");
                if (sentExp is not null && !IsDate(sentExp)) throw new UserError("Pick the date it should come back.");
                var rules = GetRules();
                if (!rules.Companies.Any(c => string.Equals(c.Name, co, StringComparison.OrdinalIgnoreCase)))
                {
                    rules.Companies.Add(new EstCompany { Name = co, Short = ShortName(co) });
                    // An unknown company is added to the rules the first time work is sent to it.
                    SaveRules(rules);
                }
                // The bid is sent in the name of the estimator who held it, if anyone did;
                // otherwise in the actor's name.
                var sender = b.EstimatorKey is not null ? b.Estimator! : me.Name;
                b.TakeoffBy = "company"; b.Company = co; b.SentBy = sender;
                // EstimatorKey is cleared so no person holds the takeoff. Estimator holds the
                // company name, which is enough for the "complete" check.
                b.Estimator = co; b.EstimatorKey = null; b.Status = "Sent"; b.Expected = sentExp ?? b.Expected; b.Done = null;
                b.More["send.what"] = J1(a, "what");
                b.Log.Add(Line(me, "sent", $"Sent to {co} by {sender}{(b.Expected is not null ? " · expected " + Md(b.Expected) : "")}"));
                break;
            }
            case "inhouse":
                // Does nothing unless the takeoff was with a company, but the row is still written
                // and Changed moves.
                if (b.TakeoffBy == "company")
                {
                    b.TakeoffBy = "house"; b.Company = null; b.Estimator = null; b.EstimatorKey = null; b.SentBy = null;
                    b.Status = "New";
                    b.Log.Add(Line(me, "back", "Takeoff brought back in house"));
                }
                break;

            case "complete":
                if (b.Status is "On Hold" or "No Bid") throw new UserError(b.No + " is " + b.Status + ".");
                if (b.Estimator is null) throw new UserError("Nobody took " + b.No + " yet. Take it first (or Send out).");
                b.Status = "Completed"; b.Done = J1(a, "date") is { } done1 && IsDate(done1) ? done1 : Today();
                b.Log.Add(Line(me, "complete", "Takeoff complete" + (b.TakeoffBy == "company" ? " (" + b.Company + ")" : "") + " · ready to build the quote"));
                break;

            case "pass":
            {
                var note = (J1(a, "note") ?? "").Trim();
                if (note.Length == 0) throw new UserError("Write a short note for the salesman (why it is passed back).");
                // Only the current estimator's pass frees the bid. Anyone else is only added to
                // the pass list.
                if (b.EstimatorKey == me.Key) { b.Estimator = null; b.EstimatorKey = null; b.Status = "New"; b.Expected = null; }
                b.Pass = string.Join(",", (b.Pass ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Append(me.Key).Distinct());
                b.Log.Add(Line(me, "pass", "Passed with note: " + (note.Length > 400 ? note[..400] : note)));
                break;
            }
            case "status":
            {
                var to = J1(a, "status") ?? "";
                // Hold and cancel have their own actions because those keep Before for undo.
                if (!Statuses.Contains(to) || to is "Cancelled" or "On Hold")
                    throw new UserError("Pick a status from the list (use the Hold and Cancel icons for those).");
                if (to == "Sent" && b.TakeoffBy != "company")
                    throw new UserError("\"Sent\" is for takeoffs sent to an estimating company. Use Send out.");
                // A working stage with nobody on it puts the actor on as estimator.
                if (to is "Prep" or "Taking Off" or "Costing" or "Revision" or "Re-Bid" or "Standby" && b.Estimator is null)
                { b.Estimator = me.Name; b.EstimatorKey = me.Key; }
                // Completed keeps an existing done date and No Bid keeps whatever is there. Every
                // other stage clears it.
                if (to == "Completed") b.Done ??= Today();
                else if (to != "No Bid") b.Done = null;
                if (to == "New") { b.Estimator = null; b.EstimatorKey = null; b.Expected = null; }
                b.Status = to;
                b.Log.Add(Line(me, "status", "Status: " + to));
                break;
            }
            case "expected":
            {
                var d = J1(a, "expected");
                if (!IsDate(d)) throw new UserError("Pick the expected date.");
                b.Expected = d;
                b.Log.Add(Line(me, "expected", "Expected " + Md(d!)));
                break;
            }
            case "sentin":
                b.More["sent.in"] = J1(a, "date") is { } si && IsDate(si) ? si : Today();
                b.More["sent.by"] = me.Name;
                b.Log.Add(Line(me, "sentin", "Bid sent to " + (b.Gc.Length > 0 ? b.Gc : "the GC") + " " + Md(b.More["sent.in"]!)));
                break;
            case "unsentin":
                // sent.by is dropped and logged only when a sent mark was there.
                if (b.More.Remove("sent.in")) { b.More.Remove("sent.by"); b.Log.Add(Line(me, "sentin", "Sent mark taken off")); }
                break;
            // A salesperson reviewed the GC's addendum — the board stops calling
            // it a new addendum.
            case "addendumok":
                if (b.More.Remove("addendum.new"))
                    b.Log.Add(Line(me, "addendumok", "Addendum reviewed"));
                break;
            // The salesperson attended the job walk.
            case "walkdone":
                b.WalkDone = J1(a, "date") is { } wd && IsDate(wd) ? wd : Today();
                b.Log.Add(Line(me, "walk", "Job walk attended " + Md(b.WalkDone)));
                break;

            case "hold":
                if (b.Status == "On Hold") break;
                b.Before = b.Status; b.Status = "On Hold"; b.Log.Add(Line(me, "hold", "Put on hold"));
                break;
            case "resume":
                if (b.Status != "On Hold") break;
                // Returns to the pre-hold stage; a blank, held or cancelled one falls back to New.
                b.Status = b.Before is { Length: > 0 } bh && bh != "On Hold" && bh != "Cancelled" ? bh : "New";
                b.Before = null; b.Log.Add(Line(me, "resume", "Resumed"));
                break;
            case "cancel":
                // Cancelling a held bid stores the pre-hold stage, so undo cancel skips the hold.
                b.Before = b.Status is "On Hold" ? b.Before ?? "New" : b.Status;
                b.Status = "Cancelled";
                b.Log.Add(Line(me, "cancel", "Cancelled"));
                break;
            case "uncancel":
            {
                if (b.Status != "Cancelled") break;
                b.Status = b.Before is { Length: > 0 } bb && bb != "Cancelled" ? bb : "New"; b.Before = null;
                var clash = Find(b).Block;
                // The status is put back before throwing. Nothing is written, because Put is never
                // reached.
                if (clash is not null) { b.Status = "Cancelled"; throw new UserError($"BLOCKED · {clash.Sales} has {clash.No} for this project to {clash.Gc}. Cancel that one first."); }
                b.Log.Add(Line(me, "uncancel", "Undo cancel"));
                break;
            }
            case "delete":
                if (!me.Boss) throw new UserError("Only the Hub Master can delete a bid. Cancel it instead (it stays on the board, crossed out).");
                if (!GetRules().AllowDelete) throw new UserError("Deleting bids is turned off in Bid Board settings.");
                // A soft delete: the row stays in the bin until All purges it after
                // KeepDeletedDays.
                b.Deleted = Stamp(); b.DeletedBy = me.Name;
                b.Log.Add(Line(me, "delete", $"Deleted (kept {KeepDeletedDays} days)"));
                break;
            case "restore":
                if (!me.Boss) throw new UserError("Only the Hub Master can bring back a deleted bid.");
                b.Deleted = null; b.DeletedBy = null;
                // A bid that would now collide comes back as Cancelled until
                // the Hub Master decides.
                if (Find(b).Block is not null && b.Status != "Cancelled") { b.Before = b.Status; b.Status = "Cancelled"; }
                b.Log.Add(Line(me, "restore", "Brought back"));
                break;

            // The change orders / alternates the estimator made for this job, so
            // the board shows how many are out and how many were accepted.
            case "cos":
            {
                if (!me.Boss && b.SalesKey is not null && b.SalesKey != me.Key && b.EstimatorKey != me.Key) throw new UserError(b.No + " is " + b.Sales + "'s bid.");
                var next = new List<BidCo>();
                if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("cos", out var items) && items.ValueKind == JsonValueKind.Array)
                    foreach (var it in items.EnumerateArray().Take(40))
                    {
                        string T(string o, int max)
                        {
                            var s = it.ValueKind == JsonValueKind.Object && it.TryGetProperty(o, out var x) && x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "").Trim() : "";
                            return s.Length <= max ? s : s[..max];
                        }
                        var sk = T("status", 12);
                        // Kind is "CO" only on an exact match, otherwise "Alt". An unknown status
                        // becomes Draft.
                        next.Add(new BidCo { Kind = T("kind", 3) == "CO" ? "CO" : "Alt", No = T("no", 12), Name = T("name", 120), Status = sk is "Draft" or "Submitted" or "Accepted" or "Denied" ? sk : "Draft" });
                    }
                // Returns before Put, so an unchanged list doesn't move Changed either.
                if (JsonSerializer.Serialize(next, J) == JsonSerializer.Serialize(b.Cos, J)) return b;   // nothing changed — no log noise
                b.Cos = next;
                b.Log.Add(Line(me, "cos", next.Count > 0 ? $"Change orders / alternates: {next.Count} ({next.Count(c => c.Status == "Accepted")} accepted)" : "Change orders / alternates removed"));
                break;
            }

            // Closeout, one step at a time: papers sent, the GC's OK, undoing
            // that OK, or starting over.
            case "closeout":
            {
                // The closeout record is its own JSON object kept as text in More. An unreadable
                // stored value throws JsonException.
                var co = b.More.TryGetValue("closeout", out var raw) && raw is { Length: > 0 }
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(raw, J) ?? new() : new();
                var when = IsDate(J1(a, "date")) ? J1(a, "date")! : Today();
                switch (J1(a, "what"))
                {
                    case "sent":
                        co["sent"] = when;
                        co["papers"] = (J1(a, "papers") is { Length: > 300 } cp ? cp[..300] : J1(a, "papers"))!;
                        co["by"] = me.Name;
                        b.Log.Add(Line(me, "closeout", "Closeout papers sent to " + (b.Gc.Length > 0 ? b.Gc : "the GC") + " " + Md(when)));
                        break;
                    case "gcok":
                        co["gcOk"] = when;
                        b.Log.Add(Line(me, "closeout", "The GC OK'd the closeout " + Md(when)));
                        break;
                    case "ungcok":
                        co.Remove("gcOk");
                        break;
                    case "reset":
                        co.Clear();
                        break;
                    default:
                        throw new UserError("Unknown closeout step.");
                }
                // An empty record removes the key instead of storing "{}".
                if (co.Count == 0) b.More.Remove("closeout");
                else b.More["closeout"] = JsonSerializer.Serialize(co, J);
                break;
            }

            case "quote":
                // A quoteId that doesn't parse leaves any existing link in place.
                if (Guid.TryParse(J1(a, "quoteId"), out var qid)) b.QuoteId = qid;
                var qno = J1(a, "quoteNo");
                // The quote's number is kept only when it differs from the board's. HighestFor
                // searches it too.
                if (qno is { Length: > 0 } && qno != b.No) b.More["quote.no"] = qno;
                b.Log.Add(Line(me, "quote", "Estimate Quote started"));
                break;

            default: throw new UserError("Unknown Job Bid Board action.");
        }
        Put(b);
        return b;
    }

    // ---------- strings off the action's JSON ----------

    static string? J1(JsonElement a, string k) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only strict yyyy-MM-dd passes; null is false.
    /// </summary>
    internal static bool IsDate(string? s) => s is not null && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    // ---------- the company's own page ----------

    /// <summary>
    /// Ingest from the guest page: the company the takeoff went to, what it
    /// did, and a note.
    /// </summary>
    public bool ApplyGuest(Guid id, string guest, string? status, string? note, string? who = null)
    {
        var b = One(id);
        if (b is null || b.Deleted is not null) return false;
        who = (who ?? "").Trim();
        if (who.Length > 80) who = who[..80];
        // Guest moves are logged under "guest:" plus the company, so Notices never treats them as
        // a staff member's own.
        var me = new Person("guest:" + guest, who.Length > 0 ? who + " (" + guest + ")" : guest, ShortName(guest), false);
        note = (note ?? "").Trim();
        if (note.Length > 400) note = note[..400];
        var saying = note.Length > 0 ? " · " + note : "";
        // Only the company the takeoff was sent to moves the row — and never a closed or held one.
        if (b.TakeoffBy != "company" || !string.Equals(b.Company, guest, StringComparison.OrdinalIgnoreCase) || b.Status is "Cancelled" or "On Hold" or "No Bid")
        {
            b.Log.Add(Line(me, "guest", status + " (guest page)" + saying)); Put(b);
            return true;
        }
        // Stored only when the row actually moves.
        if (who.Length > 0) b.More["guest.who"] = who;   // which person on the team did it
        switch (status)
        {
            case "Taking off":
                b.Status = "Taking Off"; b.Done = null;
                b.Log.Add(Line(me, "guest", "Taking off (guest page)" + saying));
                break;
            case "Takeoff complete":
                b.Status = "Completed"; b.Done = Today();
                b.Log.Add(Line(me, "complete", "Takeoff complete (guest page) · ready to build the quote" + saying));
                break;
            case "Can't do it":
                b.TakeoffBy = "house"; b.Company = null; b.Estimator = null; b.EstimatorKey = null; b.SentBy = null;
                b.Status = "New"; b.Done = null; b.More.Remove("guest.who");
                b.Log.Add(Line(me, "back", "Can't do it (guest page) · takeoff back in house" + saying));
                break;
            // Any unrecognised status, including none, counts as the company receiving the bid.
            default:
                b.Log.Add(Line(me, "guest", "Received the bid (guest page)" + saying));
                break;
        }
        Put(b);
        return true;
    }

    /// <summary>
    /// A BidWise-Ready takeoff came back from LORRAZO: the file sits in
    /// the Job Folder (the caller already wrote it), so the board records
    /// the link — it is set up when the Estimate Quote opens.
    /// </summary>
    public bool MarkReady(Guid id, string file, int lines, int subs, string checkedBy, string jfName)
    {
        var b = One(id);
        if (b is null || b.Deleted is not null) return false;
        b.More["lorrazo.ready"] = JsonSerializer.Serialize(new
        {
            file, lines, subs, checkedBy, at = Stamp(), jfName
        }, J);
        // A re-delivery clears the applied mark, so the new file shows as not yet set up.
        b.More.Remove("lorrazo.applied");   // a re-delivery replaces what was set up
        var who = new Person("guest:LORRAZO Estimating", "LORRAZO Estimating", "LORRAZO", false);
        b.Log.Add(Line(who, "complete", $"BidWise-Ready takeoff from LORRAZO · {lines} lines, {subs} sub-lines, checked by {checkedBy} · in the Job Folder, set up when the Estimate Quote opens"));
        Put(b);
        return true;
    }

    /// <summary>
    /// The person opened the Estimate Quote (or undid setup): record it on
    /// the board so LORRAZO can stop calling it unopened.
    /// </summary>
    public void MarkApplied(Guid id, bool applied, Person me)
    {
        // Unlike MarkReady, a deleted bid is still marked.
        var b = One(id);
        if (b is null) return;
        if (applied)
        {
            b.More["lorrazo.applied"] = Stamp();
            b.Log.Add(Line(me, "quote", "LORRAZO takeoff set up in the Estimate Quote"));
        }
        else
        {
            // Undo drops both marks; the file in the Job Folder is untouched.
            b.More.Remove("lorrazo.applied");
            b.More.Remove("lorrazo.ready");
            b.Log.Add(Line(me, "quote", "LORRAZO takeoff taken back out of the Estimate Quote (Undo); the file stays in the Job Folder"));
        }
        Put(b);
    }

    public Bid AddFiles(Guid id, List<FileRef> files, Person me)
    {
        var b = One(id) ?? throw new UserError("That bid is not on the Job Bid Board any more.");
        // At most 100 per call, deduped on exact name and kind.
        foreach (var f in files.Where(f => !string.IsNullOrWhiteSpace(f.Name)).Take(100))
            if (!b.Files.Any(x => x.Name == f.Name && x.Kind == f.Kind)) b.Files.Add(f);
        // The oldest files are dropped beyond 200.
        if (b.Files.Count > 200) b.Files = b.Files.Skip(b.Files.Count - 200).ToList();   // plans never accumulate forever
        b.Log.Add(Line(me, "files", $"{files.Count} file{(files.Count == 1 ? "" : "s")} added to the Job Folder"));
        Put(b);
        return b;
    }

    /// <summary>
    /// Turns yyyy-MM-dd into MM/dd. Anything shorter than 10 characters comes back unchanged.
    /// </summary>
    static string Md(string iso) => iso.Length >= 10 ? iso[5..7] + "/" + iso[8..10] : iso;

    // ---------- GC addendums ----------

    public Bid AddAddendum(Guid id, List<string> files, Person me)
    {
        var b = One(id) ?? throw new UserError("That bid is not on the Job Bid Board any more.");
        var names = files.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()).Take(20).ToList();
        if (names.Count == 0) throw new UserError("Drop the addendum file first.");
        // Appends the new file names to any not yet reviewed, deduped
        // (case-insensitive) and capped.
        var prev = b.More.TryGetValue("addendum.new", out var vprev) && vprev is { Length: > 0 }
            ? JsonSerializer.Deserialize<List<string>>(AddendumFiles(vprev), (JsonSerializerOptions?)null) ?? new() : new();
        // Earlier unreviewed names come first, so the 30 cap drops new names, not old ones.
        var all2 = prev.Concat(names).Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToList();
        b.More["addendum.new"] = JsonSerializer.Serialize(new { at = Stamp(), by = me.Name, files = all2 }, (JsonSerializerOptions?)null);
        b.Log.Add(Line(me, "addendum", "Addendum in: " + string.Join(", ", names) + " · review it"));
        Put(b);
        return b;
    }
    /// <summary>
    /// Anything unreadable yields an empty list, so a damaged mark doesn't block a new addendum.
    /// </summary>
    static string AddendumFiles(string raw) { try { using var d = JsonDocument.Parse(raw); return d.RootElement.TryGetProperty("files", out var f) ? f.GetRawText() : "[]"; } catch { return "[]"; } }
    /// <summary>The latest bid/estimate activity for a person (feeds on Alerts).</summary>
    public List<object> Notices(Person me, string? seen, IEnumerable<Bid>? all = null)
    {
        var hits = new List<(string At, object Item)>();
        var since = seen ?? "";
        foreach (var b in all ?? All())
            foreach (var line in b.Log)
            {
                // Lines written by the reader are never listed.
                if (line.ByKey == me.Key) continue; // your own moves don't count
                // A bid with no SalesKey is matched to the reader by name, ignoring case.
                var mine = b.SalesKey == me.Key || (b.SalesKey is null && string.Equals(b.Sales, me.Name, StringComparison.OrdinalIgnoreCase));
                var est = b.EstimatorKey == me.Key;
                var relevant = line.Kind switch
                {
                    "taken" or "complete" or "expected" or "uncancel" or "pass" or "sent" or "back" or "hold" or "resume" or "cancel" or "status" => mine,
                    "renumber" or "same" or "sameno" => mine || est || me.Boss,
                    "addendum" => mine || est || me.Boss,
                    "added" => est || me.Boss,
                    "edit" => est,
                    _ => false
                };
                if (!relevant) continue;
                hits.Add((line.At, new
                {
                    bidId = b.Id, no = b.No, project = b.Project, kind = line.Kind, text = line.Text, who = line.By, at = line.At, unread = string.CompareOrdinal(line.At, since) > 0
                }));
            }
        // Only the 60 newest, newest first.
        return hits.OrderByDescending(x => x.At, StringComparer.Ordinal).Take(60).Select<(string At, object Item), object>(x => x.Item).ToList();
    }

    // ---------- import ----------

    /// <summary>Letters only, lower case — so "Re-Bid", "rebid" and "Re Bid" match.</summary>
    static string Letters(string? s) => new(((s ?? "").Where(char.IsLetter)).Select(char.ToLowerInvariant).ToArray());

    public static readonly string[] ImportFields =
        { "project", "gc", "contact", "due", "walk", "sales", "initials", "no", "estimator", "size", "status", "location", "scope", "sale", "expected", "notes", "phone", "email" };

    public sealed record ImportResult(int Added, int Skipped, int Blocked, List<string> Why);

    /// <summary>
    /// The statuses an open-only import takes in: cancelled and no-bid rows stay out.
    /// </summary>
    static readonly HashSet<string> OpenImport = new(StringComparer.OrdinalIgnoreCase)
        { "New", "Prep", "Taking Off", "Sent", "Costing", "Revision", "Re-Bid", "Rebid", "Re Bid", "Standby", "Completed", "On Hold", "", "Open", "Pending", "Bidding", "In Progress" };

    /// <summary>
    /// Bring in rows out of a tracker, skipping (when asked) any that match ours
    /// on project AND GC, so a re-run never doubles up, and (when asked) any
    /// that aren't open.
    /// </summary>
    public ImportResult Import(List<Dictionary<string, string>> rows, Person me, bool openOnly, bool skipDupes)
    {
        int added = 0, skipped = 0, blocked = 0;
        var why = new List<string>();
        // At most 2000 rows per run.
        foreach (var row in rows.Take(2000))
        {
            string V(string k) => row.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
            var status = V("status");
            // A blank status counts as open.
            if (openOnly && !OpenImport.Contains(status)) { skipped++; continue; }

            var due = ParseDate(V("due"));
            var b = new Bid
            {
                Project = V("project"), Gc = V("gc"), Contact = Null(V("contact")),
                Due = due ?? "",   // a blank due date stays blank — never dated today
                Walk = ParseDate(V("walk")), Size = Null(V("size")), Location = Null(V("location")),
                Scope = V("scope"), Sales = V("sales"), Initials = V("initials"), No = V("no"),
                Notes = Null(V("notes")), Phone = Null(V("phone")), Email = Null(V("email")),
                Source = "import"
            };
            var sale = V("sale");
            // "dir…" becomes Direct, blank or "bid…" becomes Bid, and anything else becomes Other,
            // with the raw text kept.
            b.Sale = sale.StartsWith("dir", StringComparison.OrdinalIgnoreCase) ? "Direct" : sale.Length > 0 && !sale.StartsWith("bid", StringComparison.OrdinalIgnoreCase) ? "Other" : "Bid";
            if (b.Sale == "Other") b.SaleOther = V("sale");
            if (b.Project.Length == 0 || b.Gc.Length == 0 || due is null)
            { skipped++; if (why.Count < 30) why.Add((b.Project.Length > 0 ? b.Project : "A row") + ": needs a project, GC and bid due date"); continue; }
            // Needs both the same project and the same GC. The board is reread for each row, so
            // rows added earlier in this run count as duplicates too.
            if (skipDupes && All().Any(o => SameProject(o, b) && SameGc(o, b))) { skipped++; continue; }
            if (b.Sales.Length == 0) { b.Sales = me.Name; b.SalesKey = me.Key; b.Initials = me.Initials; }
            try
            {
                var r = Save(b, me);
                // Keep the tracker's estimator and stage — but never Sent or Cancelled.
                var est = V("estimator");
                // Letters-only compare, so "Re Bid" finds "Re-Bid" and "taking off" finds "Taking
                // Off".
                var st = Statuses.FirstOrDefault(x => Letters(x) == Letters(status));
                if (est.Length > 0 || (st is { } && st != "New"))
                {
                    r.Bid.Estimator = est.Length > 0 ? est : r.Bid.Estimator;
                    if (st is { } && st is not ("Sent" or "Cancelled")) r.Bid.Status = st;
                    // The tracker's expected date replaces the saved one even when blank.
                    r.Bid.Expected = ParseDate(V("expected"));
                    // A completed row is dated by its expected date, or today.
                    if (r.Bid.Status == "Completed") r.Bid.Done = r.Bid.Expected ?? Today();
                    Put(r.Bid);
                }
                added++;
            }
            catch (UserError e) { blocked++; if (why.Count < 30) why.Add(b.Project + ": " + e.Message); }
        }
        return new ImportResult(added, skipped, blocked, why);
    }

    static string? Null(string s) => s.Length == 0 ? null : s;

    /// <summary>Dates as the old tracker wrote them: 12/04/2026, 12-Apr-26, 2026-04-12, an Excel serial.</summary>
    public static string? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Numbers between 20000 and 80000 are read as OLE Automation day serials. A bare year such
        // as 2026 falls below the range.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial is > 20000 and < 80000)
            return DateTime.FromOADate(serial).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string[] exact = { "yyyy-MM-dd", "M/d/yyyy", "MM/dd/yyyy", "M/d/yy", "MM/dd/yy", "M-d-yyyy", "yyyy-MM-ddTHH:mm:ss",
            "M/d/yyyy h:mm tt", "M/d/yyyy H:mm", "MMM d, yyyy", "MMMM d, yyyy", "d-MMM-yy", "d-MMM-yyyy" };
        // When the first space-separated token is eight or more characters and the text has a
        // slash, only that token is tried against the exact formats, dropping any time after it.
        // US culture is the fallback for the whole text.
        if (DateTime.TryParseExact(s.Split(' ')[0].Length >= 8 && s.Contains('/') ? s.Split(' ')[0] : s, exact, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)
            || DateTime.TryParse(s, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>A starter spreadsheet for the estimator's own bid log.</summary>
    public static string Template()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Bid due,Expected,Quote no.,Sales,Project,Sale,GC,Contact,Job walk,Scope,Approx. size,Estimator,Status,Location,Notes");
        sb.AppendLine("12/04/2026,,JP-100041,Jordan Pike,Lakeview Clinic · Wing B,Bid,Northgate Builders,Sam Keller,11/24/2026,\"Sheet vinyl, LVT, rubber\",38500 SF,,New,100 Sample St,");
        return sb.ToString();
    }

    public static readonly string[] DefaultSections =
        { "03 35 50 Polished concrete", "09 30 00 Tiling", "09 60 10 Concrete sealers", "09 61 19 Concrete staining",
          "09 62 00 Specialty flooring", "09 64 00 Wood", "09 65 00 Resilient", "09 68 00 Carpeting", "09 96 56 Epoxy coatings",
          "Moisture mitigation", "Floor prep / leveling", "Misc. flooring" };
}
