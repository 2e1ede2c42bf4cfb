/*
 * Computes commission under five systems from a job's cost, profit percentage and change orders.
 * Calculate blends a profit fraction at close with ProfitAtClose, rounds gross profit from it,
 * gets tier points from TierPoints and returns one CommissionColumn per system; Label names each
 * system.
 */
using Lorrazo.Contracts;
namespace Lorrazo.Calc;
public static class SalesCommission
{
    /// <summary>
    /// Amount-weighted blend of profit fractions; change-order percentages go through
    /// EstimateCalculator.Pct and all signs are dropped.
    /// </summary>
    public static decimal? ProfitAtClose(decimal jobCost, decimal? jobPct,
        IEnumerable<CoAdjust> cos, ProfitMode type)
    {
        var v = new List<(decimal A, decimal P)> { (jobCost, Math.Abs(jobPct ?? 0m)) };
        v.AddRange(cos.Select(x => (x.Amount, Math.Abs(EstimateCalculator.Pct(x.ProfitPct)))));
        // Non-positive amounts drop out; null results when no remaining leg has a positive
        // percentage.
        var legs = v.Where(x => x.A > 0m).ToList();
        if (!legs.Any(x => x.P > 0m)) return null;

        if (type == ProfitMode.Margin)
        {
            var den = legs.Sum(x => x.A);
            return den == 0 ? null : legs.Sum(x => x.A * x.P) / den;
        }
        // Markup: total profit A·P/(1+P) over total cost A/(1+P); 1000 at 0.25 gives 200 over 800,
        // so 0.25.
        var baseSum = legs.Sum(x => x.A / (1m + x.P));
        return baseSum == 0 ? null : legs.Sum(x => x.A * x.P / (1m + x.P)) / baseSum;
    }

    /// <summary>
    /// Multiple is a percentage; the highest one reached wins, else the first listed tier's points.
    /// With defaults 0.20 passes 15 and 18, not 21, giving 1.35.
    /// </summary>
    public static decimal TierPoints(decimal profitPct, CommissionSettings s)
    {
        var points = s.Tiers.Count > 0 ? s.Tiers[0].Points : 0m;
        foreach (var (multiple, pts) in s.Tiers.OrderBy(t => t.Multiple))
            if (profitPct >= multiple / 100m) points = pts;
        return points;
    }

    public static List<CommissionColumn> Calculate(decimal jobCost, decimal? jobProfitPct,
        IEnumerable<CoAdjust> changeOrders, CommissionSettings s)
    {
        var cos = changeOrders.ToList();
        decimal jobTotal = jobCost + cos.Sum(c => c.Amount);
        decimal? pct = ProfitAtClose(jobCost, jobProfitPct, cos, s.ProfitType);
        // Rounded away from zero to whole units; markup 0.25 on 1200 gives 240.
        decimal? gross = pct == null
            ? null
            : Math.Round(s.ProfitType == ProfitMode.Margin
                ? jobTotal * pct.Value
                : jobTotal * pct.Value / (1m + pct.Value), 0, MidpointRounding.AwayFromZero);
        // Tier and point-for-point scale by the job's own percentage, not the blended one.
        decimal jobPct = (jobProfitPct ?? 0m) * 100m;

        decimal? mul  = pct == null ? null : TierPoints(pct.Value, s);
        decimal? tier = gross == null || mul == null ? null : gross * (jobPct / 100m) * mul;
        decimal? pfp  = gross == null ? null : gross * (jobPct / 100m) * 1m;

        decimal perJob = s.PerJobTotalPct / 100m * jobTotal;
        decimal? pog   = gross == null ? null : gross * s.PerGrossProfitPct / 100m;

        // Computed even when profit is unknown, leaving a take with null net.
        decimal shopTake = jobCost * s.ShopCutPct / 100m + cos.Sum(c => c.Amount * s.ShopCutPct / 100m);
        decimal? net     = gross == null ? null : gross - shopTake;
        decimal? split   = net == null ? null : net * s.ShopSplitPct / 100m;

        return new()
        {
            new(CommissionSystem.TierIncentive, jobTotal, pct, gross, null, gross, null, mul, tier),
            new(CommissionSystem.PointForPoint,  jobTotal, pct, gross, null, gross, null, 1m, pfp),
            new(CommissionSystem.PerOverallJobTotal, jobTotal, pct, gross, null, gross, s.PerJobTotalPct, null, perJob),
            new(CommissionSystem.PerOverallGrossProfit, jobTotal, pct, gross, null, gross, s.PerGrossProfitPct, null, pog),
            new(CommissionSystem.ShopCut, jobTotal, pct, gross, shopTake, net, s.ShopSplitPct, null, split),
        };
    }

    public static string Label(CommissionSystem s) => s switch
    {
        CommissionSystem.TierIncentive     => "Tier Incentive System",
        CommissionSystem.PointForPoint     => "Point For Point System",
        CommissionSystem.PerOverallJobTotal => "Per Overall Job Sub Total",
        CommissionSystem.PerOverallGrossProfit    => "Per Overall Gross Profit",
        _                                  => "Shop Cut - w/ Split Remainder"
    };
}
