using System.Globalization;
using System.Text.Json;
using Lorrazo.Contracts;

namespace Lorrazo.Data;

/// <summary>
/// The company's sub-contractor book. Two kinds of rows live in it. A sub-contractor's record sits in
/// PriceBook as kind "sub" (its Id as the name, the whole record in Text as JSON), and the scanned
/// certificates for that sub sit right beside it as kind "subquote". The two are deliberately different
/// kinds, so a sub is never read back out of the quote rows and a sub named ‘Quote 3’ never becomes a
/// certificate.
/// </summary>
public sealed class SubStore(LorrazoDb db)
{
    public const string SubKind = "sub";
    public const string QuoteKind = "subquote";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The documents the Directory asks a company for.</summary>
    public static readonly SubRequirement[] DefaultRequirements =
    [
        new("package", "New Subcontractor Package, signed and dated"),
        new("agreement", "Signed subcontract agreement"),
        new("w9", "W-9 Taxpayer Information on file"),
        new("license", "Contractor license", "number", HasValue: true),
        new("liability", "Liability Insurance", "amount", HasValue: true),
        new("workers", "Workers' Comp insurance", HasValue: true),
        new("auto", "Auto Insurance", "amount", HasValue: true),
        new("additional", "Certificate names us as additional insured"),
    ];

    /// <summary>
    /// Rows whose Text fails to read come back null and are skipped, so one damaged row never
    /// breaks the list.
    /// </summary>
    public List<SubProfile> All() => db.PriceBook.Where(p => p.Kind == SubKind)
        .AsEnumerable().Select(r => Read<SubProfile>(r.Text)).Where(s => s is not null)!.Select(s => s!)
        .OrderBy(s => s.Company, StringComparer.OrdinalIgnoreCase).ToList();

    public SubProfile? Get(Guid id) => Read<SubProfile>(Row(SubKind, id)?.Text);

    /// <summary>The sub a company name belongs to, matching without regard to case or a stray space.</summary>
    public SubProfile? Find(string? company)
        => string.IsNullOrWhiteSpace(company)
            ? null
            : All().FirstOrDefault(s => string.Equals(s.Company.Trim(), company.Trim(), StringComparison.OrdinalIgnoreCase));

    public SubProfile Save(SubProfile s)
    {
        // Trimming before the duplicate check means " Acme " and "acme" count as the same company.
        s.Company = (s.Company ?? "").Trim();
        if (s.Company.Length == 0)
            throw new ArgumentException("Type the sub-contractor's company name first.");

        // Two files under one company name would show the same certificates twice. Fail with a message.
        if (All().Any(x => x.Id != s.Id && string.Equals(x.Company, s.Company, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"{s.Company} is already in your sub list. Pick it from the Company ▾ list.");

        // Local time, stored as text in a fixed invariant format.
        s.UpdatedAt = DateTime.Now.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture);
        var row = Row(SubKind, s.Id);
        if (row is null) { row = new PriceBookRow { Kind = SubKind }; db.PriceBook.Add(row); }
        var before = row.Text;                   // the stamp attaches to the Text we are about to replace
        row.Name = s.Id.ToString();
        row.Text = JsonSerializer.Serialize(s, Json);
        PermanentIds.Stamp(db, row, before);
        db.SaveChanges();
        // Returns the copy read back from the stored JSON, or the input if that read fails.
        return Read<SubProfile>(row.Text) ?? s;
    }

    public void Delete(Guid id)
    {
        // Each DeleteQuote saves on its own. If one fails partway, some certificates are gone and
        // the sub row remains.
        foreach (var q in Quotes(id)) DeleteQuote(q.Id);     // a sub's certificates go with the sub
        var row = Row(SubKind, id);
        if (row is not null) { db.PriceBook.Remove(row); db.SaveChanges(); }
    }

    /// <summary>
    /// The Contains test is only a rough filter run in the database. The SubId check after reading
    /// drops rows whose text holds this id somewhere else. Quotes sort newest Date first, and a
    /// Date that won't parse sorts last as DateTime.MinValue. Ties go to the latest UploadedAt.
    /// </summary>
    public List<SubQuoteFile> Quotes(Guid subId) => db.PriceBook.Where(p => p.Kind == QuoteKind && p.Text.Contains(subId.ToString()))
        .AsEnumerable().Select(r => Read<SubQuoteFile>(r.Text)).Where(q => q is not null && q!.SubId == subId)!.Select(q => q!)
        .OrderByDescending(q => DateTime.TryParse(q.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue).ThenByDescending(q => q.UploadedAt).ToList();

    public SubQuoteFile? Quote(Guid id) => Read<SubQuoteFile>(Row(QuoteKind, id)?.Text);

    public SubQuoteFile SaveQuote(SubQuoteFile q)
    {
        var row = Row(QuoteKind, q.Id);
        if (row is null) { row = new PriceBookRow { Kind = QuoteKind }; db.PriceBook.Add(row); }
        row.Name = q.Id.ToString();
        row.Text = JsonSerializer.Serialize(q, Json);
        db.SaveChanges();
        return q;
    }

    public void DeleteQuote(Guid id)
    {
        var row = Row(QuoteKind, id);
        if (row is not null) { db.PriceBook.Remove(row); db.SaveChanges(); }
    }

    /// <summary>
    /// Every estimate that names this sub, mapped to the bid number and to the certificate numbers saved
    /// there. Sample estimates are left out. Only the field rows that name a sub are queried.
    /// </summary>
    public Dictionary<Guid, (string Bid, HashSet<string> Certs)> UsedOn(string company)
    {
        var name = company.Trim();
        var byEstimate = new Dictionary<Guid, (string Bid, HashSet<string> Certs)>();
        // A blank company name never matches anything and returns an empty map.
        if (name.Length == 0) return byEstimate;

        // The key tests run in the database. The trimmed, case-insensitive value match needs
        // memory, so it runs after AsEnumerable.
        var rows = db.EstimateFields
            .Where(f => f.Key.Contains(SubKeyMigrator.Tag) && f.Key.EndsWith(".name"))
            .AsEnumerable()
            .Where(f => string.Equals(f.Value?.Trim(), name, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Sample estimates are left out here. That makes the TryGetValue below skip them, along
        // with any estimate that has no row.
        var bids = db.Estimates.Where(e => !e.IsSample).AsEnumerable()
            .ToDictionary(e => e.Id, e => e.BidNumber);

        foreach (var group in rows.GroupBy(f => f.EstimateId))
        {
            if (!bids.TryGetValue(group.Key, out var bid)) continue;
            // the ".name" row plus the quote_number beside it under the same key
            var qkeys = group.Select(f => f.Key[..^"name".Length] + "quote_number").ToList();
            // One query per estimate. Blank numbers are dropped, and the rest are trimmed into a
            // case-insensitive set, so "Q-1" and "q-1 " count once.
            var certs = db.EstimateFields
                .Where(f => f.EstimateId == group.Key && qkeys.Contains(f.Key))
                .Select(f => f.Value)
                .AsEnumerable()
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            byEstimate[group.Key] = (bid, certs);
        }
        return byEstimate;
    }

    /// <summary>
    /// A null owner or ownerId means no filter on that field. When both are given, both must match.
    /// </summary>
    public List<CompanyPaper> Papers(string? owner = null, Guid? ownerId = null)
        => db.PriceBook.Where(p => p.Kind == PaperKind)
            .AsEnumerable().Select(r => Read<CompanyPaper>(r.Text))
            .Where(x => x is not null && (owner is null || x!.Owner == owner) && (ownerId is null || x!.OwnerId == ownerId))
            .Select(x => x!).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public CompanyPaper? Paper(Guid id) => Read<CompanyPaper>(Row(PaperKind, id)?.Text);

    public const string PaperKind = "paper";

    public CompanyPaper SavePaper(CompanyPaper x)
    {
        var row = Row(PaperKind, x.Id);
        if (row is null) { row = new PriceBookRow { Kind = PaperKind }; db.PriceBook.Add(row); }
        row.Name = x.Id.ToString();
        row.Text = JsonSerializer.Serialize(x, Json);
        db.SaveChanges();
        return x;
    }

    public void DeletePaper(Guid id)
    {
        var row = Row(PaperKind, id);
        if (row is not null) { db.PriceBook.Remove(row); db.SaveChanges(); }
    }

    /// <summary>
    /// Name is written with the same id.ToString() in every Save method, so this lookup finds those
    /// rows.
    /// </summary>
    private PriceBookRow? Row(string kind, Guid id) { var n = id.ToString(); return db.PriceBook.FirstOrDefault(p => p.Kind == kind && p.Name == n); }

    private static T? Read<T>(string? json) where T : class
    {
        if (string.IsNullOrEmpty(json)) return null;
        // Bad JSON reads as null instead of throwing. Callers treat it like a missing row.
        try { return JsonSerializer.Deserialize<T>(json, Json); } catch { return null; }
    }
}
