using Lorrazo.Contracts;

namespace Lorrazo.Calc;

/// <summary>Change-order roll-up: the estimate's job cost and proposal price, each plus the
/// change orders' proposal prices.</summary>
public sealed record RollUp(decimal ProposalPrice, IReadOnlyList<decimal> ChangeOrders,
    decimal JobCostWithCo, decimal TotalWithCo)
{
    public static RollUp From(SheetResult estimate, IEnumerable<SheetResult> changeOrders)
    {
        // Materialized once because the change orders are enumerated twice below.
        var cos = changeOrders.ToList();
        // With no change orders this is 0, so both totals equal the estimate's own figures.
        var cost = cos.Sum(c => c.ProposalPrice);
        return new RollUp(estimate.ProposalPrice,
            cos.Select(c => c.ProposalPrice).ToList(),
            estimate.SubTotalJobCost + cost,
            estimate.ProposalPrice + cost);
    }
}
