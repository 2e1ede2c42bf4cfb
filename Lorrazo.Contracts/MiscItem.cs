namespace Lorrazo.Contracts;

/// <summary>
/// Miscellaneous / cost-adjustment line item (fees, pay, disposal, tests).
/// </summary>
public sealed class MiscItem
{
    /// <summary>
    /// Defaults builds fresh instances on each call, so one estimate's edits never touch another's
    /// list. Each item starts with only a Name and "each" units.
    /// </summary>
    public string Name { get; set; } = "";      // description/label
    public string Units { get; set; } = "each"; // units
    public decimal? Value { get; set; }          // numeric value (fee, cost, percentage)
    public decimal? Amount { get; set; }         // total
    public decimal? GpPct { get; set; }          // GP markup % (optional)

    /// <summary>Default set of misc items.</summary>
    public static List<MiscItem> Defaults() =>
    [
        new() { Name = "Carpet Assessment Fee" },
        new() { Name = "Subsistence Pay" },
        new() { Name = "Travel / Zone Pay" },
        new() { Name = "Disposal Costs" },
        new() { Name = "Moisture Tests" },
        new() { Name = "Other" },
    ];
}
