/*
 * Builds commission settings from estimate data by starting from the CommissionSettings defaults
 * and overriding each tier and percentage only where the data holds a number under its key.
 */
using System.Globalization;
using System.Linq;
using Lorrazo.Calc;
using Lorrazo.Contracts;

namespace Lorrazo.Api;

/// <summary>
/// Loads the commission settings out of the estimator data.
/// </summary>
public static class CommissionStore
{
    public static CommissionSettings Load(EstimateDocument d)
    {
        var s = new CommissionSettings { ProfitType = d.Main.Mode, SystemUsed = d.Main.Commission };

        // Only the existing tiers are read, so tier keys past the default count are ignored.
        for (var i = 0; i < s.Tiers.Count; i++)
        {
            s.Tiers[i] = (
                from: Num(d, $"commission.tier{i}.from") ?? s.Tiers[i].Item1,
                points: Num(d, $"commission.tier{i}.points") ?? s.Tiers[i].Item2);
        }

        s.PerJobTotalPct = Num(d, "commission.perjob") ?? s.PerJobTotalPct;
        s.PerGrossProfitPct = Num(d, "commission.pergp") ?? s.PerGrossProfitPct;
        s.ShopCutPct = Num(d, "commission.shopcut") ?? s.ShopCutPct;
        s.ShopSplitPct = Num(d, "commission.split") ?? s.ShopSplitPct;
        return s;
    }

    /// <summary>
    /// Parses with the invariant culture, so "12.5" reads the same on every locale; missing or
    /// unparsable text gives null and keeps the default.
    /// </summary>
    private static decimal? Num(EstimateDocument d, string k) =>
        decimal.TryParse(d.Get(k), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
}
