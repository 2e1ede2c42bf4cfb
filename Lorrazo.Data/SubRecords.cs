namespace Lorrazo.Data;

/// <summary>
/// The state of one checklist requirement for a sub, identified by Key.
/// </summary>
public sealed class SubReqState
{
    public string Key { get; set; } = "";
    public bool Checked { get; set; }
    public string? Received { get; set; }
    public string? Number { get; set; }
    public string? Expires { get; set; }
    public string? File { get; set; }
}

public sealed class SubProfile
{
    /// <summary>
    /// A new id is made on every construction; a loaded record's id replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Company { get; set; } = "";
    public string? Code { get; set; }                 // QuickBooks vendor code
    public string? Contact { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Website { get; set; }
    public string? TaxId { get; set; }
    public string? License { get; set; }
    public string? Insurance { get; set; }            // kept for the bid board filters
    public string? Union { get; set; }
    public string? Trade { get; set; }                // "first listed" specialization for filters
    /// <summary>Approved / Conditional / Denied / blank.</summary>
    public string? Status { get; set; }
    /// <summary>What is missing, separated by | — drives the not-approved Excel and the counts sent to the sub.</summary>
    public string? Reasons { get; set; }
    /// <summary>
    /// Kept as text, like the other timestamps on this profile.
    /// </summary>
    public string? StatusBy { get; set; }
    public string? StatusAt { get; set; }
    /// <summary>What the last not-approved Excel said was missing — message if fewer are missing now.</summary>
    public int? ApprovedMissing { get; set; }
    /// <summary>When the last missing-items Excel was sent — repeats surface an upset sub.</summary>
    public string? LastReminderAt { get; set; }
    public string? LastReminderBy { get; set; }
    /// <summary>"yyyy-MM-dd HH:mm:ss".</summary>
    public string? UpdatedAt { get; set; }
    /// <summary>Trades and requirements added by request, saved with the profile.</summary>
    public List<SubRequirement>? ExtraReqs { get; set; }
    /// <summary>Standard tick-offs hidden by request, kept with the profile.</summary>
    public List<string>? HiddenReqs { get; set; }
    /// <summary>
    /// These three lists start empty, whereas ExtraReqs and HiddenReqs start null.
    /// </summary>
    public List<SubReqState> Reqs { get; set; } = new();
    public List<CompanyContact> Contacts { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

/// <summary>An uploaded bid for one project — "ProjectName + Date +
/// Proposal Number + Excel". Kept with the sub it came from so the new
/// bid number can be checked against the whole company's past quotes.</summary>
public sealed class SubQuoteFile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The sub this quote came from, so a new bid number can be checked against every quote from
    /// that company.
    /// </summary>
    public Guid SubId { get; set; }
    /// <summary>As the sub wrote it — usually the QuickBooks bill number.</summary>
    public string QuoteNumber { get; set; } = "";
    public string? Date { get; set; }
    public string? Project { get; set; }
    public string? Address { get; set; }
    public string? BidNumber { get; set; }
    public decimal? Amount { get; set; }
    public string? File { get; set; }
    public string? UploadedBy { get; set; }
    public string? UploadedAt { get; set; }
}

/// <summary>A document belonging to a company — bonding or insurance letter,
/// license, W-9, drug policy. Kept by the company, kept under its name, and
/// kept when the prequalification is closed or the company removed: a bond
/// runs a year and does not read "Denied". Owner is "sub" while the company
/// is still on the pre-qualification list, "company" once it is only ours.</summary>
public sealed class CompanyPaper
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OwnerId { get; set; }
    /// <summary>
    /// Starts as "sub"; becomes "company" once the company is off the pre-qualification list.
    /// </summary>
    public string Owner { get; set; } = "sub";
    public string Company { get; set; } = "";
    public string Name { get; set; } = "";
    public string? File { get; set; }
    public string? Type { get; set; }
    public string? Added { get; set; }
    public string? AddedBy { get; set; }
    public string? Expires { get; set; }
    /// <summary>
    /// Optional link to the checklist entry the paper satisfies.
    /// </summary>
    public string? ReqKey { get; set; }
}

/// <summary>One checklist row. `Kind` drives which widgets the sub sees.</summary>
public sealed record SubRequirement(string Key, string Label, string Kind = "", bool Expires = false, bool HasValue = false);

/// <summary>Sub-quote fields are stored as `sub[n].…`: this marks them among an estimate's fields.</summary>
public static class SubKeyMigrator
{
    /// <summary>
    /// The bracket is part of the tag, so a key like "sub.total" is not taken for a sub-quote
    /// field.
    /// </summary>
    public const string Tag = "sub[";
}
