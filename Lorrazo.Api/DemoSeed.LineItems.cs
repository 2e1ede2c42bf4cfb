/*
 * Builds LineItem rows for seed data through short factory helpers, taking labor cost from
 * LaborFor.
 */
using System;

using Lorrazo.Contracts;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    /// <summary>
    /// A zero mat or fr is stored as null rather than 0, and lm is passed to LaborFor together with
    /// the labor text.
    /// </summary>
    private LineItem L(string desc, decimal qty, string u, string labor, decimal mat,
        decimal fr = 0, decimal? attic = null, decimal? pq = null, decimal? pc = null,
        decimal? aq = null, decimal? ac = null, decimal lgp = 0.22m, decimal mgp = 0.25m,
        decimal lm = 1m) => new()
    {
        Description = desc, Qty = qty, Units = u,
        LaborDescription = labor, LaborCost = LaborFor(labor, lm), MatCost = mat != 0 ? mat : null,
        Freight = fr != 0 ? fr : null,
        AtticPct = attic, PrepQty = pq, PrepCost = pc, AdhQty = aq, AdhCost = ac,
        LaborGp = lgp, MatGp = mgp,
    };
    /// <summary>
    /// Changes and returns the same item, and any lvl other than 2 leaves SubLevel unchanged.
    /// </summary>
    private static LineItem SubL(LineItem l, int lvl = 1) { l.IsSubLine = true; if (lvl == 2) l.SubLevel = 2; return l; }
    private static LineItem Head(string d) => new() { Description = d, Bold = true };
    private LineItem Labor(string desc, decimal qty, string u, string labor, decimal lgp = 0.22m) =>
        new() { Description = desc, Qty = qty, Units = u, LaborDescription = labor, LaborCost = LaborFor(labor, 1m), LaborGp = lgp };
    /// <summary>
    /// Rounds to the nearest multiple of to but never below to, so Rd(4) gives 10 and Rd(237) gives
    /// 240.
    /// </summary>
    private static decimal Rd(decimal v, decimal to = 10m) => Math.Max(to, Math.Round(v / to) * to);
}
