/*
 * Prices an estimate sheet. CalcLine turns one line's quantity, material, freight, prep, adhesive
 * and labor inputs into cost and sell figures. Calculate first asks LockedLabor which lines lose
 * their LaborCost, so labor stays on either a header row or its first-level children but not both.
 * It then runs CalcLine over every line and adds subcontractor and misc items, tax, bond,
 * contingency and burden to reach a proposal price and profit figures. Pct and Sell turn profit
 * rates into markup on cost or margin on sell.
 */
using Lorrazo.Contracts;

namespace Lorrazo.Calc;

public static class EstimateCalculator
{
    /// <summary>
    /// Rounds half away from zero to two places, so 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    public static decimal Cents(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Accepts either 30 or 0.30.</summary>
    public static decimal Pct(decimal? v) => v is > 1 ? v.Value / 100 : v ?? 0;

    /// <summary>
    /// Pct, above, divides values over 1 by 100, so 30 and 0.30 both give 0.30, while exactly 1
    /// stays 1 (100%) and null gives 0. At 20%, cost 100 sells for 120 as markup and 125 as margin.
    /// A margin of 100% or more yields null.
    /// </summary>
    public static decimal? Sell(decimal? cost, decimal? gp, ProfitMode mode) => cost is null
        ? null
        : mode == ProfitMode.Markup ? cost * (1 + Pct(gp)) : (Pct(gp) < 1 ? cost / (1 - Pct(gp)) : null);

    /// <summary>
    /// Null when either factor is null, so a missing quantity or price drops the whole product.
    /// </summary>
    private static decimal? Mul(decimal? a, decimal? b) => a is not null && b is not null ? a * b : null;
    /// <summary>
    /// Null only when every input is null or none are given; otherwise nulls count as zero, so
    /// Add(5, null) is 5.
    /// </summary>
    private static decimal? Add(params decimal?[] xs) => xs.All(x => x is null) ? null : xs.Sum(x => x ?? 0);

    public static LineResult CalcLine(LineItem l, ProfitMode mode, bool netArea = false)
    {
        // Lines with no Qty, such as header rows, get no attic or material quantity and no freight
        // amount.
        if (l.Qty is null)
        {
            // Line without a quantity: materials come from the prep and adhesive inputs.
            var mat  = Add(Mul(l.PrepQty, l.PrepCost), Mul(l.AdhQty, l.AdhCost));
            var sell = Sell(mat, l.MatGp, mode);
            // Labor only when the net area is selected and both the net quantity and the labor cost are present.
            var qty = netArea ? l.NetQty : null;
            var lb = l.LaborCost is { } lc && qty is { } nq ? lc * nq : (decimal?)null;
            var labSell = Sell(lb, l.LaborGp, mode);
            return new LineResult(null, null, null, lb, labSell, mat, sell, Add(sell, labSell), 0m);
        }
        var qBill = l.Qty.Value;
        // The attic allowance is a share of the billed quantity added for materials: Qty 100 with
        // AtticPct 10 gives atticQ 10 and matQty 110.
        var atticQ = l.AtticPct is null ? (decimal?)null : qBill * Pct(l.AtticPct);
        var coQty = default(decimal?);
        var matQty = qBill + (atticQ ?? 0m);

        // Labor quantity uses the net area when selected; materials always use the billed quantity.
        var lQty = netArea ? (l.NetQty ?? qBill) : qBill;
        // Null only when both LaborCost and PrepLabor are missing. LaborCost scales with the labor
        // quantity, while PrepLabor always scales with the billed quantity. With LaborCost 2,
        // PrepLabor 0.5, Qty 100 and NetQty 80 under net area: 2*80 + 0.5*100 = 210.
        var labor = l.LaborCost is not null || l.PrepLabor is not null ? (l.LaborCost ?? 0) * lQty + (l.PrepLabor ?? 0) * qBill : (decimal?)null;
        var laborSell = Sell(labor, l.LaborGp, mode);

        // Freight joins the unit material cost and is scaled by matQty, so it includes the attic
        // allowance. Prep and adhesive products are added once, not per unit.
        var matCost = l.MatCost is not null || l.Freight is not null || Mul(l.PrepQty, l.PrepCost) is not null || Mul(l.AdhQty, l.AdhCost) is not null
            ? ((l.MatCost ?? 0) + (l.Freight ?? 0)) * matQty + (l.PrepQty * l.PrepCost ?? 0) + (l.AdhQty * l.AdhCost ?? 0)
            : (decimal?)null;
        var sellMat = Sell(matCost, l.MatGp, mode);
        var total = Add(sellMat, laborSell);
        // This freight amount is already inside matCost and is returned separately for the sheet's
        // FreightAmount total.
        return new LineResult(atticQ, coQty, matQty, labor, laborSell, matCost, sellMat, total, (l.Freight ?? 0) * matQty);
    }

    // A line whose labor is locked drops its own labor cost.
    private static LineItem WithoutLabor(LineItem l)
    {
        // LaborCost is cleared on the copy, not on l. PrepLabor is left in place, so a locked line
        // with a Qty still carries prep labor.
        var c = l.Copy();
        c.LaborCost = null;
        return c;
    }

    /// <summary>Indices of lines whose labor is locked. A header row has a description and no Qty
    /// and is followed by sub lines with a quantity.</summary>
    public static HashSet<int> LockedLabor(IList<LineItem> lines, bool netArea)
    {
        var locked = new HashSet<int>();
        // Stops one short of the end because a header needs a following row; fewer than two lines
        // gives an empty set.
        for (var j = 0; j + 1 < lines.Count; j++)
        {
            var header = lines[j];
            if (header.IsSubLine || string.IsNullOrEmpty(header.Description) || header.Qty is not null
                || !lines[j + 1].IsSubLine || lines[j + 1].Qty is null)
                continue;

            // With the net area selected and a NetQty on the header, the child rows are locked
            // instead of the header.
            var idx = new List<int>();
            // Walks the contiguous run of sub lines. Deeper levels and rows without a quantity are
            // skipped but do not end the run.
            for (var i = j + 1; i < lines.Count && lines[i].IsSubLine; i++)
                if (lines[i].SubLevel <= 1 && lines[i].Qty is not null)
                    idx.Add(i); // only first-level child rows with a quantity

            if (netArea && header.NetQty is not null) idx.ForEach(i => locked.Add(i));
            else locked.Add(j);
        }
        return locked;
    }

    /// <param name="manDayRate">Quantity one man-day installs, looked up by each line's labor
    /// description; null where unknown.</param>
    public static SheetResult Calculate(this EstimateSheet sheet, Func<string?, decimal?>? manDayRate = null,
        decimal? taxOverride = null)
    {
        var mode = sheet.Mode;
        // Without formulas every line is the plain CalcLine.
        var own = sheet.Formulas is { Count: > 0 } f ? f : null;
        var locked = LockedLabor(sheet.Lines, sheet.NetArea);
        var lines = sheet.Lines.Select((l0, i) =>
        {
            // Locked lines without a LaborCost pass through unchanged, since clearing would change
            // nothing.
            var l = locked.Contains(i) && l0.LaborCost is not null ? WithoutLabor(l0) : l0;
            return own is null ? CalcLine(l, mode, sheet.NetArea) : LineFormulas.Apply(l, CalcLine(l, mode, sheet.NetArea), own, mode);
        }).ToList();

        decimal Sum(Func<LineResult, decimal?> f) => lines.Sum(x => f(x) ?? 0);
        var laborSub = Sum(x => x.LaborSub);
        var laborTotal = Sum(x => x.LaborTotal);
        var matSub = Sum(x => x.MatSub);
        var matTotal = Sum(x => x.MatTotal);
        var lineTotal = matTotal + laborTotal;

        var subs = sheet.Subs.Select(q => { var t = Sell(q.Amount, q.ProfitPct, mode); return new SubResult(t, (t ?? 0) - (q.Amount ?? 0)); }).ToList();
        var misc = sheet.Misc.Select(i => { var cost = Mul(i.Value, i.Amount); var t = Sell(cost, i.GpPct, mode); return new MiscResult(cost, t, (t ?? 0) - (cost ?? 0)); }).ToList();

        var subsTotal = subs.Sum(x => x.Total ?? 0);
        var subsCost = sheet.Subs.Sum(x => x.Amount ?? 0);
        var miscTotal = misc.Sum(x => x.Total ?? 0);
        var miscCost = misc.Sum(x => x.Cost ?? 0);

        // Unlike Pct, sheet-level percentages are always divided by 100, so 8.25 means 8.25% and
        // 0.5 means 0.5%.
        decimal Pc(decimal? v) => (v ?? 0) / 100m;
        var subTotalJobCost = Cents(lineTotal + subsTotal + miscTotal);
        // An explicit taxOverride wins over the sheet's TaxPct; with neither, tax is zero.
        var taxPctUsed = taxOverride ?? sheet.TaxPct ?? 0m;
        // Tax applies only to material sell.
        var tax = Cents(matTotal * taxPctUsed / 100m);
        var laborTax = sheet.IncludeLaborTax ? Cents(laborTotal * Pc(sheet.LaborTaxPct)) : 0m;
        // Bond, contingency and burden each come from the same rounded subtotal and are not
        // compounded: a subtotal of 10000 with 1% bond and 5% contingency gives 100 and 500.
        var bond = Cents(subTotalJobCost * Pc(sheet.BondPct));
        var contingency = Cents(subTotalJobCost * Pc(sheet.ContingencyPct));
        var burden = Cents(subTotalJobCost * Pc(sheet.BurdenPct));
        var proposal = subTotalJobCost + tax + laborTax + bond + contingency + burden;

        var laborProfit = laborTotal - laborSub;
        var matProfit = matTotal - matSub;
        var subProfit = subs.Sum(x => x.Profit);
        var miscProfit = misc.Sum(x => x.Profit);
        var totalProfit = laborProfit + matProfit + subProfit + miscProfit;
        // Despite its name this is total cost: labor and material cost plus sub amounts and misc
        // cost.
        var subsSell = laborSub + matSub + subsCost + miscCost;        // total cost
        // Markup divides profit by total cost, margin by the job subtotal; a zero divisor yields
        // null.
        var totalProfitPct = mode == ProfitMode.Markup
            ? (subsSell == 0 ? (decimal?)null : totalProfit / subsSell)
            : (subTotalJobCost == 0 ? null : totalProfit / subTotalJobCost);
        // These figures leave out subcontractors.
        var ownProfit = laborProfit + matProfit + miscProfit;
        var ownSell = laborTotal + matTotal + miscTotal;
        var ownCost = laborSub + matSub + miscCost;
        var ownProfitPct = mode == ProfitMode.Markup
            ? (ownCost == 0 ? (decimal?)null : ownProfit / ownCost)
            : (ownSell == 0 ? null : ownProfit / ownSell);
        // Markup divides by cost, margin by sell.
        var laborProfitPct = mode == ProfitMode.Markup
            ? (laborSub == 0 ? (decimal?)null : (laborTotal - laborSub) / laborSub)
            : (laborTotal == 0 ? null : (laborTotal - laborSub) / laborTotal);
        var matProfitPct = mode == ProfitMode.Markup
            ? (matSub == 0 ? (decimal?)null : (matTotal - matSub) / matSub)
            : (matTotal == 0 ? null : (matTotal - matSub) / matTotal);

        var manDays = 0m;
        // Without a rate function ManDays stays 0. Lines with no MatQty, or with an unknown or
        // zero rate, add nothing. The rate is looked up by the sheet line's LaborDescription and
        // paired with the computed line at the same index.
        if (manDayRate is not null)
            for (var i = 0; i < sheet.Lines.Count; i++)
                manDays += ProjectManDays.ManDays(lines[i].MatQty, manDayRate(sheet.Lines[i].LaborDescription)) ?? 0;
        return new SheetResult
        {
            Lines = lines, Subs = subs, Misc = misc,
            LaborSub = laborSub, LaborTotal = laborTotal, MatSub = matSub, MatTotal = matTotal, LineTotal = lineTotal,
            LaborProfitPct = laborProfitPct, MatProfitPct = matProfitPct,
            SubsTotal = subsTotal, SubsCost = subsCost, MiscTotal = miscTotal,
            SubTotalJobCost = subTotalJobCost, TaxPctUsed = taxPctUsed,
            Tax = tax, LaborTax = laborTax, Bond = bond, Contingency = contingency, Burden = burden,
            ProposalPrice = proposal,
            LaborProfit = laborProfit, MatProfit = matProfit, SubProfit = subProfit,
            MiscProfit = miscProfit, TotalProfit = totalProfit, TotalProfitPct = totalProfitPct,
            OwnProfit = ownProfit, OwnProfitPct = ownProfitPct,
            FreightAmount = lines.Sum(x => x.FreightAmount),
            ManDays = manDays,
        };
    }
}
