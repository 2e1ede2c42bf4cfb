namespace Lorrazo.Contracts;

/// <summary>
/// Root aggregate containing all data for one Estimate Sheet.
/// </summary>
public sealed class EstimateSheet
{
    /// <summary>
    /// Sets whether profit percents on the sheet are markup on cost or margin on sell.
    /// </summary>
    public ProfitMode Mode { get; set; }

    /// <summary>
    /// A percent figure, so 8.25 means 8.25%. The labor tax, bond, contingency and burden percents
    /// are read the same way.
    /// </summary>
    public decimal? TaxPct { get; set; }
    public bool IncludeLaborTax { get; set; }
    public decimal? LaborTaxPct { get; set; }
    public decimal? BondPct { get; set; }

    /// <summary>Contingency percentage applied to labor.</summary>
    public decimal? ContingencyPct { get; set; }

    /// <summary>Labor burden percentage applied to labor.</summary>
    public decimal? BurdenPct { get; set; }

    /// <summary>Commission percentage.</summary>
    public CommissionSystem Commission { get; set; }

    /// <summary>Whether carpet/flooring materials use net area.</summary>
    public bool NetArea { get; set; }

    /// <summary>Flooring line items.</summary>
    public List<LineItem> Lines { get; set; } = [];

    /// <summary>Vendor/sub-quote slots.</summary>
    public List<SubQuote> Subs { get; set; } = [new(), new()];

    /// <summary>Miscellaneous cost items.</summary>
    public List<MiscItem> Misc { get; set; } = MiscItem.Defaults();

    /// <summary>Project notes / scope of work text.</summary>
    public List<string> ProjectNotes { get; set; } = [];

    /// <summary>Production mode formulas.</summary>
    public Dictionary<string, string>? Formulas { get; set; }

    /// <summary>A number as typed into a field ("$1,250.50" reads 1250.50); null when blank or not a number.</summary>
    public static decimal? Num(string? s) =>
        decimal.TryParse((s ?? "").Replace("$", "").Replace(",", "").Trim(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
}
