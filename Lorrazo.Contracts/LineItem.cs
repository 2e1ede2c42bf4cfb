namespace Lorrazo.Contracts;

/// <summary>
/// One flooring line item of the Estimate Sheet.
/// </summary>
public sealed class LineItem
{
    /// <summary>
    /// A new Guid is made on construction only. Copy and Clone keep the same Id, so a copy shares
    /// it with its source until one is reassigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    // ---- Description ----
    public string? Description { get; set; }
    public decimal? Qty { get; set; }
    public string? Units { get; set; }

    // ---- Flooring Line Calcs ----
    public decimal? CallidusGross { get; set; }      // Gross area
    public decimal? LfMeasure { get; set; }          // Linear feet measure
    public decimal? SeamWeld { get; set; }           // Seam weld LF
    public decimal? NetQty { get; set; }             // Net qty

    // ---- Attic & Overage ----
    public decimal? AtticPct { get; set; }
    public decimal? RollOveragePct { get; set; }

    // ---- Labor Calcs ----
    public decimal? LaborCost { get; set; }
    public decimal? PrepLabor { get; set; }
    public decimal? LaborGp { get; set; }        // Total labor with GP

    // ---- Materials ----
    public decimal? MatCost { get; set; }        // raw mat cost per unit
    public decimal? Freight { get; set; }

    // ---- Prep ----
    public decimal? PrepQty { get; set; }
    public decimal? PrepCost { get; set; }       // $/unit

    // ---- Adhesive ----
    public decimal? AdhQty { get; set; }
    public decimal? AdhCost { get; set; }        // $/unit

    // ---- Materials with GP ----
    public decimal? MatGp { get; set; }          // Adjusted mat cost with GP

    // ---- Labor description ----
    public string? LaborDescription { get; set; }

    // ---- Sub-line support ----
    /// <summary>True for sub-lines (positioned under a parent line).</summary>
    public bool IsSubLine { get; set; }

    /// <summary>Shallow copy of this LineItem.</summary>
    public LineItem Copy() => (LineItem)MemberwiseClone();

    /// <summary>Indentation level: 0 = main line, 1 = sub-line.</summary>
    public int SubLevel { get; set; }

    /// <summary>Display source label for assemblies.</summary>
    public string? Source { get; set; }

    /// <summary>Bold text for assembly parent lines.</summary>
    public bool Bold { get; set; }

    /// <summary>
    /// Same shallow copy as Copy. All fields are strings or value types, so later edits to the copy
    /// don't reach the source.
    /// </summary>
    public LineItem Clone() => (LineItem)MemberwiseClone();

    /// <summary>
    /// Only input fields count here. Computed values such as NetQty or MatGp, Units and the
    /// sub-line flags are ignored. A whitespace Description counts as blank, while a Qty of 0 makes
    /// the line non-empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Description) &&
        !Qty.HasValue &&
        !LaborCost.HasValue &&
        !PrepLabor.HasValue &&
        !MatCost.HasValue &&
        !Freight.HasValue &&
        !PrepQty.HasValue &&
        !PrepCost.HasValue &&
        !AdhQty.HasValue &&
        !AdhCost.HasValue;
}
