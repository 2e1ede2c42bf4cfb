using System.Reflection;
using System.Text.Json;
using Lorrazo.Data;

namespace Lorrazo.Api;

/// <summary>A QuickBooks Online customer, as the page sends it to become a GC client.</summary>
public sealed class QboCustomer
{
    public string? Name { get; set; }
    public string? Company { get; set; }
    public string? Contact { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Zip { get; set; }
}

/// <summary>The team's shared billing record of one job: its invoices and payments
/// (each the JSON list the job keeps), when each last changed, and who changed them.</summary>
public sealed class BillRec
{
    public string? By { get; set; }
    /// <summary>
    /// The invoice list as JSON text, kept as text rather than parsed here.
    /// </summary>
    public string? Inv { get; set; }
    /// <summary>
    /// When the invoice list last changed. PayAt below is the same for payments.
    /// </summary>
    public string? InvAt { get; set; }
    public string? Pay { get; set; }
    public string? PayAt { get; set; }
    /// <summary>The <see cref="ReadyToBill.At"/> of the Ready to bill this record's invoice answered.</summary>
    public string? ReadyDone { get; set; }
}

/// <summary>"Ready to bill": the sales rep's word to billing that a Won job (or part of it) can be invoiced.</summary>
public sealed class ReadyToBill
{
    /// <summary>done, deposit, progress or co.</summary>
    public string What { get; set; } = "";
    public string Label { get; set; } = "";
    public decimal? Pct { get; set; }
    public string? Co { get; set; }
    public decimal? Amount { get; set; }
    public string? Note { get; set; }
    public string? By { get; set; }
    public string? At { get; set; }
    public string? Done { get; set; }
    public string? DoneBy { get; set; }
}

/// <summary>One template in the list: a bundled one, or the user's own (who saved it, and when).</summary>
public sealed record TemplateInfo(string Id, string Name, bool BuiltIn, string? By, string? At);

/// <summary>The Rate Me page: the rules it runs by, and what the page shows.</summary>
public sealed record RateMeView(JsonElement Rules, object Body);

/// <summary>Client companies, as bids name them.</summary>
public static class CompanyBook
{
    /// <summary>The key two company names match on: trimmed, case ignored.</summary>
    public static string CleanKey(string? company) => (company ?? "").Trim().ToUpperInvariant();
}

/// <summary>The 11 receiving checks of a job's material (Office Checklist lines 0–10).</summary>
public static class MaterialCheck
{
    /// <summary>The key of check <paramref name="i"/>; its status, date, by and note are kept under it.</summary>
    public static string Key(int i) => $"wo.o.ck{i}";
}

/// <summary>The fields a bid's window is read from: where it stands, when it went out, when it was awarded.</summary>
public static class BidWindow
{
    public const string StatusField = "project.status";
    /// <summary>
    /// When the bid went out is read from the same key EstimateStore writes.
    /// </summary>
    public const string ContractField = EstimateStore.SentKey;
    public const string AwardedField = "bid.award.date";
}

/// <summary>The build that is installed.</summary>
public static class UpdateService
{
    /// <summary>This build's version, the one the update list is compared with.</summary>
    public static string InstalledVersion() => AppCore.Version;

    /// <summary>The source revision the build was made from (after the '+' of the informational version); empty when none was stamped.</summary>
    public static string CurrentSha { get; } =
        typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+').ElementAtOrDefault(1) ?? "";
}

/// <summary>What a stored estimate's text says of itself; a text sealed to a company says nothing until opened.</summary>
public static class Encryption
{
    /// <summary>The version and total of a .lorrazo text; nulls when there is no text, it is sealed, or it is not an estimate.</summary>
    public static (int? Version, decimal? Total) Total(string? text)
    {
        // Blank text and text HubSync reports as locked are not parsed at all.
        if (string.IsNullOrWhiteSpace(text) || HubSync.IsLocked(text)) return (null, null);
        try
        {
            // Only JSON and invalid-data errors become nulls; any other exception still reaches
            // the caller.
            var d = LorrazoFile.FromJson(text);
            return (d.Version, EstimateStore.TotalWithCo(d));
        }
        catch (Exception e) when (e is JsonException or InvalidDataException) { return (null, null); }
    }
}

/// <summary>Reading the page's arguments.</summary>
public static class JsonArgs
{
    /// <summary>Whether the option is there and ticked.</summary>
    public static bool Has(this JsonElement a, string name) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
