/*
 * Models a client company with its contacts, notes and optional block record, and stores each one
 * as a row in the price-book table. CompanyStore keeps no table of its own. Each company is
 * serialized to JSON in PriceBookRow.Text, with Kind set to "ci.gc" or "ci.other" and Name set to
 * the company's Id. Reads go through Read, which turns any missing or malformed JSON into null, so
 * bad rows drop out of lists instead of throwing. Save tidies the record, rejects blank or
 * duplicate names, writes the JSON, and passes the row with its previous text to
 * PermanentIds.Stamp before committing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Lorrazo.Data;

/// <summary>A contact at a company.</summary>
public sealed class CompanyContact
{
    public string? Name { get; set; }
    public string? Title { get; set; }
    public string? Office { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Save sets this on the first kept contact when none has it, but never clears extra flags, so
    /// MainContact returns the first flagged contact.
    /// </summary>
    public bool Main { get; set; }
    public string? Code { get; set; }
}

/// <summary>A general contractor or other client-side company: the people at
/// it, where it is, how it pays, and whether it is blocked.</summary>
public sealed class ClientCompany
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Save turns anything other than "other" into "gc". This value also picks which price-book row
    /// kind the company is stored under.
    /// </summary>
    public string Kind { get; set; } = "gc";
    public string Company { get; set; } = "";
    public string? Type { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Phone { get; set; }
    public string? Website { get; set; }
    public string? BidInvites { get; set; }
    public string? PaymentTerms { get; set; }
    public string? Prequalified { get; set; }
    public string? BillingAp { get; set; }
    public string? Bonding { get; set; }
    public string? PayApp { get; set; }
    public List<CompanyContact> Contacts { get; set; } = new();
    public List<string> Notes { get; set; } = new();
    public string? Code { get; set; }
    /// <summary>
    /// Save stores this as text in month/day/year, 12-hour form with the invariant culture, not as
    /// a DateTime.
    /// </summary>
    public string? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    public GcBlock? Block { get; set; }

    /// <summary>
    /// Returns the first contact flagged Main, or else the first contact, or null when the list is
    /// empty.
    /// </summary>
    public CompanyContact? MainContact
        => Contacts.FirstOrDefault(c => c.Main) ?? Contacts.FirstOrDefault();
}

/// <summary>What a blocked GC record holds: the reasons ticked off, and any
/// notes, dated and signed.</summary>
public sealed class GcBlock
{
    /// <summary>Every reason given for the block.</summary>
    public List<string> Reasons { get; set; } = new();

    /// <summary>When the block was put on.</summary>
    public string? Since { get; set; }

    /// <summary>Who put it on.</summary>
    public string? By { get; set; }

    public bool MasterOnly { get; set; }

    public List<GcBlockNote> Notes { get; set; } = new();

    /// <summary>Whether choosing this company stops to ask first.</summary>
    public bool Warn { get; set; } = true;
}

public sealed class GcBlockNote
{
    public string? At { get; set; }
    public string? By { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>Keeps companies as their own rows in the price book, serialized as
/// JSON in the row's text column. <see cref="PriceBookRow.Name" /> is the
/// company's <see cref="ClientCompany.Id" />.</summary>
public sealed class CompanyStore
{
    private readonly LorrazoDb db;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public CompanyStore(LorrazoDb db) => this.db = db;
    /// <summary>
    /// Only "other" maps to "ci.other". Every other value, including null or a typo, maps to the GC
    /// list.
    /// </summary>
    private static string RowKind(string kind) => kind == "other" ? "ci.other" : "ci.gc";

    /// <summary>
    /// The kind filter runs in the database, and parsing and sorting run in memory. Every call
    /// reads and deserializes all rows of that kind, skips unreadable ones, and sorts by name
    /// ignoring case.
    /// </summary>
    public List<ClientCompany> All(string kind)
        => db.PriceBook.Where(p => p.Kind == RowKind(kind)).AsEnumerable()
            .Select(r => Read(r.Text)).Where(c => c is not null).Cast<ClientCompany>()
            .OrderBy(c => c.Company, StringComparer.OrdinalIgnoreCase).ToList();

    public ClientCompany? Get(string kind, Guid id)
    {
        // Name holds the Id in Guid's default hyphenated form, so the lookup has to use that same
        // form. A missing or unreadable row gives null.
        var code = id.ToString();
        return Read(db.PriceBook.FirstOrDefault(p => p.Kind == RowKind(kind) && p.Name == code)?.Text);
    }

    /// <summary>The company already in the list under that name, if there
    /// is one.</summary>
    public ClientCompany? Find(string kind, string? company)
        => string.IsNullOrWhiteSpace(company) ? null
            : All(kind).FirstOrDefault(c => string.Equals(c.Company.Trim(), company.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The order of steps matters. The name is trimmed before the duplicate check, so "Acme " is
    /// saved as "Acme" and then rejected if another Id already holds "ACME".
    /// </summary>
    public ClientCompany Save(ClientCompany c, string by)
    {
        c.Kind = c.Kind == "other" ? "other" : "gc";
        c.Company = (c.Company ?? "").Trim();
        if (c.Company.Length == 0) throw new ArgumentException("Type the company name first.");
        // The record's own Id is excluded, so re-saving an existing company does not collide with
        // itself.
        if (All(c.Kind).Any(x => x.Id != c.Id
            && string.Equals(x.Company, c.Company, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException(c.Company + " is already in the list. Open it from the list on the left.");
        // A contact survives only with a name, email, office or mobile. One holding only a title
        // or code is dropped.
        c.Contacts = c.Contacts.Where(x => !string.IsNullOrWhiteSpace(x.Name) ||
            !string.IsNullOrWhiteSpace(x.Email) || !string.IsNullOrWhiteSpace(x.Office)
            || !string.IsNullOrWhiteSpace(x.Mobile)).ToList();
        // The Main fix runs after the filter, so it always lands on a contact that was kept.
        if (c.Contacts.Count > 0 && c.Contacts.All(x => !x.Main)) c.Contacts[0].Main = true;
        // Blank notes are removed and the rest are trimmed.
        c.Notes = c.Notes.Where(n => !string.IsNullOrWhiteSpace(n)).Select(i => i.Trim()).ToList();
        c.UpdatedAt = DateTime.Now.ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        c.UpdatedBy = by;

        var code = c.Id.ToString();
        var row = db.PriceBook.FirstOrDefault(p => p.Kind == RowKind(c.Kind) && p.Name == code);
        if (row is null)
        {
            row = new PriceBookRow { Kind = RowKind(c.Kind), Name = code };
            db.PriceBook.Add(row);
        }
        // The previous text is kept so Stamp sees both old and new JSON before the commit.
        var old = row.Text;
        row.Text = JsonSerializer.Serialize(c, Json);
        PermanentIds.Stamp(db, row, old);
        db.SaveChanges();
        // Returns the stored JSON read back rather than the caller's object, and falls back to c
        // only if that parse fails.
        return Read(row.Text) ?? c;
    }

    public void Delete(string kind, Guid id)
    {
        var code = id.ToString();
        var row = db.PriceBook.FirstOrDefault(p => p.Kind == RowKind(kind) && p.Name == code);
        // Deleting an id with no row does nothing and does not throw.
        if (row is null) return;
        db.PriceBook.Remove(row);
        db.SaveChanges();
    }

    private static ClientCompany? Read(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        // Malformed JSON is swallowed as null. That is how All and Get skip broken rows.
        try { return JsonSerializer.Deserialize<ClientCompany>(json, Json); }
        catch { return null; }
    }
}
