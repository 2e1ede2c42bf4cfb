/*
 * Sheet-level result object whose init-only properties are fixed when it is built. It holds the
 * per-line, sub and misc result records in three lists, next to sheet-wide decimal figures.
 */
using System.Collections.Generic;

namespace Lorrazo.Calc;

public sealed class SheetResult
{
    /// <summary>
    /// The lists start empty, so they are not null unless an initializer sets them to null; their
    /// contents can still change after construction.
    /// </summary>
    public List<LineResult> Lines { get; init; } = new();
    public List<SubResult> Subs { get; init; } = new();
    public List<MiscResult> Misc { get; init; } = new();
    /// <summary>
    /// These sheet-wide figures are non-nullable and are zero when not set, unlike the nullable
    /// amounts in LineResult.
    /// </summary>
    public decimal LaborSub { get; init; }
    public decimal LaborTotal { get; init; }
    public decimal MatSub { get; init; }
    public decimal MatTotal { get; init; }
    public decimal LineTotal { get; init; }
    /// <summary>
    /// This and the other nullable percentage figures can stay null, which is kept distinct from
    /// zero.
    /// </summary>
    public decimal? LaborProfitPct { get; init; }
    public decimal? MatProfitPct { get; init; }
    public decimal SubsTotal { get; init; }
    public decimal SubsCost { get; init; }
    public decimal MiscTotal { get; init; }
    public decimal SubTotalJobCost { get; init; }
    public decimal TaxPctUsed { get; init; }
    public decimal Tax { get; init; }
    public decimal LaborTax { get; init; }
    public decimal Bond { get; init; }
    public decimal Contingency { get; init; }
    public decimal Burden { get; init; }
    public decimal ProposalPrice { get; init; }
    public decimal LaborProfit { get; init; }
    public decimal MatProfit { get; init; }
    public decimal SubProfit { get; init; }
    public decimal MiscProfit { get; init; }
    public decimal TotalProfit { get; init; }
    public decimal? TotalProfitPct { get; init; }
    public decimal OwnProfit { get; init; }
    public decimal? OwnProfitPct { get; init; }
    public decimal FreightAmount { get; init; }
    public decimal ManDays { get; init; }
}
