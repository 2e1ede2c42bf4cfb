using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Lorrazo.Calc;
using Lorrazo.Contracts;

namespace Lorrazo.Data;

public sealed class EstimateStore
{
    private readonly LorrazoDb db;
    public const string SalesAmountKey = "sales.amount";
    public const string SentKey = "bid.sent.date";
    public const string PayKey = "pay.list";
    public const string PayAtKey = "pay.at";
    public static readonly string[] Statuses = ["Draft", "Sent", "Follow-up", "Won", "Lost", "On Hold"];

    // outcome fields — saved with Won / Lost
    public static readonly string[] OutcomeKeys =
    [
        "bid.award.amount", "bid.award.date", "bid.award.po", "bid.award.note",
        "bid.lost.reason", "bid.lost.winner", "bid.lost.price", "bid.lost.note",
    ];
    public static readonly string[] PayMethods = ["Check", "Cash", "ACH / bank transfer", "Credit card", "Other"];
    private static readonly JsonSerializerOptions PayJson = new(JsonSerializerDefaults.Web);

    public EstimateStore(LorrazoDb db) => this.db = db;

    /// <summary>Total with COs included. Uses the stored sales amount when one is present.</summary>
    public static decimal TotalWithCo(EstimateDocument d)
    {
        // When sales.amount parses (invariant culture, thousands separators allowed, e.g.
        // "12,500.00"), it is returned as-is and no sheet is calculated.
        if (decimal.TryParse(d.Get(SalesAmountKey), NumberStyles.Number, CultureInfo.InvariantCulture, out var withCo))
            return withCo;
        var main = EstimateCalculator.Calculate(d.Main);
        var cos = d.ChangeOrders.Select(c => EstimateCalculator.Calculate(c));
        return RollUp.From(main, cos).TotalWithCo;
    }

    /// <summary>A change order counts if anything in it was touched — description, qty, any extension or amount.</summary>
    public static bool CoUsed(EstimateSheet c) =>
        c.Lines.Any(l => !string.IsNullOrWhiteSpace(l.Description) || (l.Qty ?? 0) != 0)
        || c.Subs.Any(x => (x.Amount ?? 0) != 0)
        || c.Misc.Any(x => (x.Amount ?? 0) != 0);

    /// <summary>Proposal-number suffix for CO n — "-CO-1", or "-ALT-2" for a CO named "Alternate #2".</summary>
    public static string CoSuffix(EstimateDocument d, int n)
    {
        // A stored id is returned exactly as stored, with no prefix added.
        var stored = d.Get($"co[{n}].id");                   // the CO's permanent number, once one exists
        if (!string.IsNullOrEmpty(stored)) return stored;

        // n is 1-based. A missing name becomes "", which falls through to "-CO-n".
        var name = d.ChangeOrderNames.ElementAtOrDefault(n - 1) ?? "";
        // "Alternate #2" → "-ALT-2", "alt3 roof" → "-ALT-3". The number comes from the name, not
        // from n.
        var m = Regex.Match(name, @"^\s*alt(?:ernate)?\s*#?\s*(\d+)", RegexOptions.IgnoreCase);
        if (m.Success) return $"-ALT-{m.Groups[1].Value}";
        // "Change Order #4" or "CO4" → "-CO-4", whatever n is. Any other name → "-CO-n".
        m = Regex.Match(name, @"^\s*(?:change\s*order|co)\s*#?\s*(\d+)", RegexOptions.IgnoreCase);
        return $"-CO-{(m.Success ? m.Groups[1].Value : n.ToString(CultureInfo.InvariantCulture))}";
    }

    /// <summary>Stamp the date a change order was first touched. Once stamped the date is sticky — it stays put even
    /// if the CO is cleared again.</summary>
    private static void StampCoCreated(EstimateDocument doc, Dictionary<string, string>? old)
    {
        // Rebuilt from the stored fields so that each CO's previous CoUsed can be compared with
        // its current one.
        var oldDoc = old is null ? null : FieldMap.FromFields(old, doc.Id);
        for (var i = 0; i < doc.ChangeOrders.Count; i++)
        {
            var key = $"co[{i + 1}].created";
            if (!string.IsNullOrEmpty(doc.Get(key))) continue;                          // already stamped — sticky
            // A stamp held only in the database is carried into the document, so saving a document
            // that lacks it does not drop it.
            if (old is not null && old.TryGetValue(key, out var kept) && !string.IsNullOrEmpty(kept)) { doc.Set(key, kept); continue; }
            // Only an unused → used change stamps, with the local date. A CO that was already used
            // but never stamped stays unstamped. On a first save (old null), every used CO is
            // stamped.
            var wasUsed = oldDoc is not null && i < oldDoc.ChangeOrders.Count && CoUsed(oldDoc.ChangeOrders[i]);
            if (CoUsed(doc.ChangeOrders[i]) && !wasUsed)
                doc.Set(key, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Every change order that has anything in it, with its suffix — "-CO-1", or "-ALT-2" for an alternate.</summary>
    public static List<CoInfo> Cos(EstimateDocument d)
    {
        // Amounts are looked up by the CO's original position, so they stay aligned after unused
        // COs are filtered out. A missing amount gives 0.
        var main = EstimateCalculator.Calculate(d.Main);
        var roll = RollUp.From(main, d.ChangeOrders.Select(c => EstimateCalculator.Calculate(c)));
        return d.ChangeOrders.Select((c, i) => (c, i)).Where(x => CoUsed(x.c))
            .Select(x => new CoInfo(
                x.i + 1,
                d.ChangeOrderNames.ElementAtOrDefault(x.i) ?? $"Change Order #{x.i + 1}",
                CoSuffix(d, x.i + 1),
                roll.ChangeOrders.ElementAtOrDefault(x.i),
                d.Get($"co[{x.i + 1}].status") is { Length: > 0 } st ? st : "Draft",
                d.Get($"co[{x.i + 1}].created")))
            .ToList();
    }

    /// <summary>A change order's number, name, suffix, amount, status and the date it was first touched.</summary>
    public sealed record CoInfo(int N, string Name, string Suffix, decimal Amount, string Status, string? Created = null);

    /// <summary>Each change order's status, kept against the bid under a co[n].status field. Draft is the default and
    /// is not stored.</summary>
    public void SetCoStatus(Guid id, int n, string status)
    {
        // ExecuteDelete runs against the database at once, ahead of the SaveChanges that adds the
        // new row. This leaves at most one status row, and none for Draft.
        var key = $"co[{n}].status";
        db.EstimateFields.Where(f => f.EstimateId == id && f.Key == key).ExecuteDelete();
        if (status != "Draft") db.EstimateFields.Add(new EstimateFieldRow { EstimateId = id, Key = key, Value = status });
        db.SaveChanges();
    }

    /// <summary>Called just before a brand-new estimate is saved.</summary>
    public Action<EstimateDocument>? BeforeNew { get; set; }

    /// <summary>The main save path — new estimates, Save, Save As. Each save becomes a new version, and lands as a
    /// change-log entry.</summary>
    public EstimateRow Save(EstimateDocument doc, Guid ownerId, string username, string? fileName = null, string? summary = null)
    {
        var row = db.Estimates.Find(doc.Id);
        var isNew = row is null;
        // Runs before the header is copied into the row, so whatever it sets on the document, such
        // as the bid number, reaches the row.
        if (isNew && !doc.IsSample) BeforeNew?.Invoke(doc);

        if (row is null)
        {
            row = new EstimateRow { Id = doc.Id, OwnerId = ownerId, CreatedBy = username, CreatedAt = DateTime.Now };
            db.Estimates.Add(row);
        }
        else
        {
            // Only existing estimates bump the version. A new one keeps the version the document
            // carries.
            doc.Version = row.Version + 1;
        }

        var h = doc.Header;
        row.BidNumber = h.BidNumber ?? "";
        row.ProjectNumber = h.ProjectNumber;
        row.ProjectName = h.Project;
        row.GcName = h.Company;
        // Blank parts are skipped: "Jo · 555-0100", or just "Jo".
        row.GcContact = string.Join(" · ", new[] { h.Contact, h.Phone }.Where(x => !string.IsNullOrWhiteSpace(x)));
        row.Salesman = h.Salesman;
        row.BidDueDate = h.BidDueDate;
        row.Status = h.Status;
        row.IsSample = doc.IsSample;
        row.Amount = TotalWithCo(doc);
        row.Version = doc.Version;
        row.UpdatedBy = username;
        row.UpdatedAt = DateTime.Now;

        // Must run before ToFields below, so the stamps are written. It reads the old fields
        // before they are deleted.
        StampCoCreated(doc, isNew ? null
            : db.EstimateFields.Where(f => f.EstimateId == doc.Id).ToDictionary(f => f.Key, f => f.Value));

        // back-office state lives in the same store as typed cells, but a save rewrites the typed cells and must not
        // erase it. Keep the stored copy of any back-office field whose change time is not older than the document's;
        // the document's copy wins only when it is newer.
        var keys = Kept.SelectMany(k => new[] { k.list, k.at }).ToList();
        // Read before the delete below wipes every field of this estimate.
        var dbKept = isNew ? new Dictionary<string, string>()
            : db.EstimateFields.Where(f => f.EstimateId == doc.Id && keys.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value);
        // Both halves of a pair are kept from the database when the stored change time is not
        // older than the document's. The "o" UTC stamps compare in time order as ordinal strings.
        // Ties go to the database. A pair with no stored time loses to any document time.
        var mw = (from k in Kept
                  where dbKept.ContainsKey(k.list) || dbKept.ContainsKey(k.at)
                  let dTime = dbKept.GetValueOrDefault(k.at) ?? ""
                  where string.CompareOrdinal(dTime, doc.Extra.GetValueOrDefault(k.at) ?? "") >= 0
                  from f in new[] { k.list, k.at }
                  select f).ToHashSet();

        // Every field is rewritten from the document, so this must follow both reads above.
        db.EstimateFields.Where(f => f.EstimateId == doc.Id).ExecuteDelete();
        foreach (var kv in FieldMap.ToFields(doc))
            if (!mw.Contains(kv.Key)) db.EstimateFields.Add(new EstimateFieldRow { EstimateId = doc.Id, Key = kv.Key, Value = kv.Value });

        // the kept value goes into both the database and the open document, so the screen sees the same figures as
        // the database does.
        foreach (var key in mw)
        {
            // Removed even when the database has no value for the key, so the open document ends
            // up matching the database.
            doc.Extra.Remove(key);
            if (dbKept.TryGetValue(key, out var v) && v is not null)
            {
                db.EstimateFields.Add(new EstimateFieldRow { EstimateId = doc.Id, Key = key, Value = v });
                doc.Extra[key] = v;
            }
        }

        // The change log records the version after any bump above.
        var entry = new ChangeLogEntry { FileName = fileName, Version = doc.Version, Username = username,
                                         Summary = summary ?? (isNew ? "Created" : "Saved") };
        doc.ChangeLog.Add(entry);
        db.ChangeLog.Add(new ChangeLogRow { Id = entry.Id, EstimateId = doc.Id, At = entry.At, FileName = fileName,
                                            Version = doc.Version, Username = username, Summary = entry.Summary });
        db.SaveChanges();
        return row;
    }

    /// <summary>Named key/value pairs stored against a set of estimates, grouped by estimate — a way to see a few
    /// values without loading every full document.</summary>
    public Dictionary<Guid, Dictionary<string, string>> Fields(IEnumerable<Guid> ids, params string[] keys)
    {
        var idList = ids.ToList();
        var keyList = keys.ToList();
        // Filtered in the database, grouped in memory. Estimates with none of the keys get no
        // entry. A duplicate key within one estimate makes ToDictionary throw.
        return db.EstimateFields
                 .Where(f => idList.Contains(f.EstimateId) && keyList.Contains(f.Key))
                 .AsEnumerable()
                 .GroupBy(f => f.EstimateId)
                 .ToDictionary(g => g.Key, g => g.ToDictionary(f => f.Key, f => f.Value));
    }

    public EstimateDocument? Load(Guid id)
    {
        var row = db.Estimates.Find(id);
        if (row is null) return null;
        // Expects at most one row per key; a duplicate makes ToDictionary throw.
        var fields = db.EstimateFields.Where(f => f.EstimateId == id)
                       .ToDictionary(f => f.Key, f => f.Value);
        var doc = FieldMap.FromFields(fields, id);
        doc.Version = row.Version;
        doc.CreatedBy = row.CreatedBy;
        doc.ChangeLog = db.ChangeLog.Where(c => c.EstimateId == id).OrderBy(c => c.At)
                          .Select(c => new ChangeLogEntry { Id = c.Id, At = c.At, FileName = c.FileName,
                                                            Version = c.Version, Username = c.Username, Summary = c.Summary })
                          .ToList();
        return doc;
    }

    /// <summary>The estimate in a stored .lorrazo text; null when the text is not one (a file sealed to a
    /// company has to be opened first).</summary>
    public EstimateDocument? Load(string text)
    {
        // Only malformed JSON or invalid data gives null; other exceptions propagate.
        try { return LorrazoFile.FromJson(text); }
        catch (Exception e) when (e is JsonException or InvalidDataException) { return null; }
    }

    /// <summary>The text of a stored estimate: the data already at hand, else the .lorrazo file at
    /// <paramref name="path"/> read in; null when there is neither.</summary>
    public static string? Internalize(string? data, string path) =>
        data ?? (File.Exists(path) ? File.ReadAllText(path, System.Text.Encoding.UTF8) : null);

    public EstimateRow? Row(Guid id) => db.Estimates.Find(id);
    public void Delete(Guid id)
    {
        // Children go first, then the estimate row itself.
        db.EstimateFields.Where(f => f.EstimateId == id).ExecuteDelete();
        db.ChangeLog.Where(f => f.EstimateId == id).ExecuteDelete();
        db.Estimates.Where(f => f.Id == id).ExecuteDelete();

        // ExecuteDelete bypasses the change tracker, so detach any tracked entries of the deleted bid; a later save
        // would otherwise trip over them.
        foreach (var e in db.ChangeTracker.Entries().Where(e =>
                     (e.Entity is EstimateRow r && r.Id == id)
                     || (e.Entity is EstimateFieldRow f && f.EstimateId == id)
                     || (e.Entity is ChangeLogRow c && c.EstimateId == id)).ToList())
            e.State = EntityState.Detached;
    }

    public void SetOwner(Guid id, Guid ownerId)
    {
        var row = db.Estimates.Find(id);
        // Saves nothing when the owner is unchanged.
        if (row is null || row.OwnerId == ownerId) return;
        row.OwnerId = ownerId;
        db.SaveChanges();
    }

    public void SetIgnored(Guid id, bool ignored)
    {
        var row = db.Estimates.Find(id);
        if (row is null) return;
        row.Ignored = ignored;
        db.SaveChanges();
    }

    public void SetStatus(Guid id, string status, IReadOnlyDictionary<string, string>? outcome = null)
    {
        var doc = Load(id);
        if (doc is null) return;
        // Load returned a document, so the row exists.
        var row = db.Estimates.Find(id)!;
        doc.Header.Status = status;
        row.Status = status;
        db.EstimateFields.Where(f => f.EstimateId == id && f.Key == "project.status").ExecuteDelete();
        db.EstimateFields.Add(new EstimateFieldRow { EstimateId = id, Key = "project.status", Value = status });
        // Stamped only the first time the status becomes Sent or Follow-up; later changes keep the
        // date.
        if (status is "Sent" or "Follow-up")
            if (!db.EstimateFields.Any(f => f.EstimateId == id && f.Key == SentKey))
                db.EstimateFields.Add(new EstimateFieldRow { EstimateId = id, Key = SentKey, Value = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });

        // save the outcome only when the status is one that has one.
        if (outcome is not null && status is "Won" or "Lost")
        {
            var keys = OutcomeKeys.ToList();
            db.EstimateFields.Where(f => f.EstimateId == id && keys.Contains(f.Key)).ExecuteDelete();
            foreach (var k in keys)
                if (outcome.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
                    db.EstimateFields.Add(new EstimateFieldRow { EstimateId = id, Key = k, Value = v.Trim() });
        }
        db.SaveChanges();
    }

    // ---------- invoicing ----------

    public static List<Payment> ParsePayments(string? json)
    {
        // Null, blank or unreadable JSON all give an empty list. Web defaults mean camelCase
        // names, read case-insensitively.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<Payment>>(json, PayJson) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public List<Payment> Payments(Guid id) =>
        ParsePayments(db.EstimateFields.Where(f => f.EstimateId == id && f.Key == PayKey).Select(f => f.Value).FirstOrDefault());

    /// <summary>Store a bid's payments back in its back-office data, plus the time it was changed. The change time
    /// decides which copy wins when a bid is saved over.</summary>
    public static void SetPayments(EstimateDocument doc, List<Payment> list)
    {
        // Stored sorted by Date, then At.
        doc.Extra[PayKey] = System.Text.Json.JsonSerializer.Serialize(
            list.OrderBy(p => p.Date).ThenBy(p => p.At).ToList(), PayJson);
        // Must be UTC in "o" format: Save compares these stamps as ordinal strings.
        doc.Extra[PayAtKey] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    }

    // The other back-office fields share the safeguard that keeps payments from vanishing — keep a back-office field
    // that holds a newer value. One generic pair of accessors serves them all; only the stored JSON differs.
    public string? JobField(Guid id, string key) =>
        db.EstimateFields.Where(f => f.EstimateId == id && f.Key == key).Select(f => f.Value).FirstOrDefault();

    public static void SetJobField(EstimateDocument doc, string key, string? json)
    {
        // The key must be the list half of a pair in Kept, or First throws. Blank json removes the
        // list but still stamps the time, so the removal beats an older stored copy on the next
        // save.
        var (list, at) = Kept.First(x => x.list == key);
        if (string.IsNullOrWhiteSpace(json)) doc.Extra.Remove(list);
        else doc.Extra[list] = json;
        doc.Extra[at] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>Back-office fields that must not be wiped when a workbook is saved back over the top of them, paired
    /// with the time each one was last changed.</summary>
    public static readonly (string list, string at)[] Kept =
    [
        (PayKey, PayAtKey),
        ("inv.list", "inv.at"),
        ("jc.list", "jc.at"),
        ("ord.job", "ord.at"),
        ("wh.job", "wh.at"),
        ("jn.list", "jn.at"),
    ];

    // ---------- list / search / filter / sort / paginate ----------

    /// <summary>
    /// A new bid number, above every number on the estimator's own bids. Starts at 100001.
    /// </summary>
    /// <remarks>
    /// Stored numbers are free text, so the digits are pulled out of each one; a number with no digits counts as zero.
    /// </remarks>
    public string NextBidNumber(Guid ownerId)
    {
        // The digits are joined across groups: "Q-1234A" → 1234, "12-34" → 1234. A digitless or
        // unparseable number counts as 0. Samples and ignored bids count.
        var nums = db.Estimates.Where(e => e.OwnerId == ownerId).Select(e => e.BidNumber).ToList()
            .Select(b => int.TryParse(new string(b.Where(char.IsDigit).ToArray()), out var n) ? n : 0);
        // No bids → 100001. Highest 100050 → 100051. Highest 42 → 100001.
        return Math.Max(nums.DefaultIfEmpty(100_000).Max() + 1, 100_001).ToString();
    }

    /// <summary>
    /// A copy of a bid as a new draft — same project, gets a new bid number, labelled "Duplicated
    /// from ...". Payments are not copied.
    /// </summary>
    public EstimateDocument Duplicate(Guid id, Guid ownerId, string username)
    {
        var doc = Load(id) ?? throw new InvalidOperationException("Estimate not found.");
        var oldVersion = doc.Version;
        // Re-read from its field map under a fresh estimate id.
        var copy = FieldMap.FromFields(FieldMap.ToFields(doc), Guid.NewGuid());

        // Every line gets its own identity, and the fields that point at a line by that identity are
        // pointed at the copy's identity, not the original's — otherwise there would be two lines
        // claiming one id and any lookup by id would silently take the wrong one.
        var lineMap = new Dictionary<Guid, Guid>();
        // Lines in the main sheet and in every change order are renumbered.
        foreach (var line in copy.Main.Lines.Concat(copy.ChangeOrders.SelectMany(c => c.Lines)))
        {
            var fresh = Guid.NewGuid();
            lineMap[line.Id] = fresh;
            line.Id = fresh;
        }
        var extra = new Dictionary<string, string>();
        foreach (var kv in copy.Extra)
        {
            var key = kv.Key;
            // Matches the default hyphenated form of the old id. Only the first matching id in a
            // key is replaced.
            foreach (var (from, to) in lineMap)
                if (key.Contains(from.ToString())) { key = key.Replace(from.ToString(), to.ToString()); break; }
            extra[key] = kv.Value;
        }
        // Only payments are dropped; the other back-office pairs in Kept carry over.
        extra.Remove(PayKey);
        extra.Remove(PayAtKey);
        copy.Extra = extra;
        copy.IsSample = false;
        // Numbered before Save, while the copy is not yet one of the owner's bids.
        copy.Header.BidNumber = NextBidNumber(ownerId);
        copy.Header.EstimateDate = DateTime.Today;
        copy.Header.Status = "Draft";
        copy.ChangeLog = [];
        // Save keeps this version because the row is new. The summary shows the source version as,
        // for example, "v03".
        copy.Version = 1;
        var saved = Save(copy, ownerId, username, summary: $"Duplicated from {doc.Header.BidNumber} v{oldVersion:00}");
        // Reloaded so the caller sees what was stored, including CO stamps and the change log.
        return Load(saved.Id)!;
    }

    public BidPage Query(Guid ownerId, BidQuery q)
    {
        IQueryable<EstimateRow> src = db.Estimates.Where(e => e.OwnerId == ownerId && !e.IsSample);
        if (!q.IncludeIgnored) src = src.Where(e => !e.Ignored);
        if (!string.IsNullOrWhiteSpace(q.Status)) src = src.Where(e => e.Status == q.Status);
        if (!string.IsNullOrWhiteSpace(q.Salesman)) src = src.Where(e => e.Salesman == q.Salesman);
        // Filters on creation time, not bid date. From is inclusive, To exclusive.
        if (q.From is { } f) src = src.Where(e => e.CreatedAt >= f);
        if (q.To is { } t) src = src.Where(e => e.CreatedAt < t);
        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            // Case is folded on both sides, so the match ignores case.
            var s = q.Search.Trim().ToLower();
            src = src.Where(e => e.BidNumber.ToLower().Contains(s) || (e.ProjectName ?? "").ToLower().Contains(s)
                || (e.GcName ?? "").ToLower().Contains(s) || (e.GcContact ?? "").ToLower().Contains(s)
                || (e.Salesman ?? "").ToLower().Contains(s));
        }

        // Sort and paginate client-side.
        var rows = src.ToList();
        // An unknown sort key sorts by creation time. Strings sort as text, so "99" comes after
        // "100001". Ascending order puts nulls first.
        IEnumerable<EstimateRow> ordered = q.Sort switch
        {
            "biddate"  => q.Desc ? rows.OrderByDescending(e => e.BidDueDate) : rows.OrderBy(e => e.BidDueDate),
            "bid"      => q.Desc ? rows.OrderByDescending(e => e.BidNumber) : rows.OrderBy(e => e.BidNumber),
            "project"  => q.Desc ? rows.OrderByDescending(e => e.ProjectName) : rows.OrderBy(e => e.ProjectName),
            "gc"       => q.Desc ? rows.OrderByDescending(e => e.GcName) : rows.OrderBy(e => e.GcName),
            "salesman" => q.Desc ? rows.OrderByDescending(e => e.Salesman) : rows.OrderBy(e => e.Salesman),
            "amount"   => q.Desc ? rows.OrderByDescending(e => e.Amount) : rows.OrderBy(e => e.Amount),
            "status"   => q.Desc ? rows.OrderByDescending(e => e.Status) : rows.OrderBy(e => e.Status),
            _          => q.Desc ? rows.OrderByDescending(e => e.CreatedAt) : rows.OrderBy(e => e.CreatedAt),
        };
        var sorted = ordered.ToList();
        // A page below 1 is treated as 1. The count returned is the total before paging.
        var page = sorted.Skip((Math.Max(1, q.Page) - 1) * q.PageSize).Take(q.PageSize).ToList();
        return new BidPage(page, sorted.Count);
    }

    /// <summary>Every bid for an estimator, samples and ignored bids excluded.</summary>
    public List<EstimateRow> AllFor(Guid ownerId) =>
        db.Estimates.Where(e => e.OwnerId == ownerId && e.IsSample == false && e.Ignored == false).ToList();

    /// <summary>
    /// Nulls are excluded but empty names are not, so "" can appear.
    /// </summary>
    public List<string> Salesmen(Guid ownerId) =>
        db.Estimates.Where(e => e.OwnerId == ownerId && e.Salesman != null)
          .Select(e => e.Salesman!).Distinct().OrderBy(s => s).ToList();
}
