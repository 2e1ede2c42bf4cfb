/*
 * Holds profit mode, system choice, tier table and rates, all percentages in whole numbers such as
 * 25 for 25%.
 */
using Lorrazo.Contracts;
namespace Lorrazo.Calc;
public sealed class CommissionSettings
{
    public ProfitMode ProfitType { get; set; }
    public CommissionSystem SystemUsed { get; set; }
    /// <summary>
    /// Tiers pair a profit percentage with commission points.
    /// </summary>
    public List<(decimal Multiple, decimal Points)> Tiers { get; set; } =
        new() { (1m, 0m), (15m, 1m), (18m, 1.35m), (21m, 1.45m), (25m, 1.55m) };
    public decimal PerJobTotalPct    { get; set; } = 5m;
    public decimal PerGrossProfitPct { get; set; } = 25m;
    public decimal ShopCutPct        { get; set; } = 10m;
    public decimal ShopSplitPct      { get; set; } = 50m;
}
