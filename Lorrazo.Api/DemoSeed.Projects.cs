/*
 * Seeds the demo database with sample flooring bids and, for won bids, their job records. Projects
 * drives the run: it builds rate lookups, assigns dates per status group, and builds each bid in
 * creation order through BuildBid. It then numbers the invoices, writes the shared settings blobs,
 * and writes files per estimate. BuildBid saves each estimate several times and afterwards
 * rewrites the stored timestamps so the version history reads chronologically.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    private void Projects()
    {
        // Keys are trimmed and compared case-insensitively; when descriptions collide, the first
        // rate's QtyPerManDay wins.
        rates = core.ManDayRates()
            .GroupBy(r => r.LaborDescription.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().QtyPerManDay, StringComparer.OrdinalIgnoreCase);
        lookup = core.RateLookup();

        // Dates first (chronological per status group), then build in creation order.
        var specs = Specs();
        // Won projects are grouped per phase ("W:" plus phase) and others per status, so the index
        // passed to Dates restarts at 0 in each group.
        foreach (var grp in specs.GroupBy(p => p.Status == "Won" ? "W:" + p.Phase : p.Status))
        {
            int i = 0;
            foreach (var p in grp) Dates(p, i++);
        }
        // Bid numbers run 100001, 100002 and so on in creation-date order, with ties broken by N.
        int bid = 100001;
        foreach (var p in specs.OrderBy(p => p.Created).ThenBy(p => p.N))
            BuildBid(p, (bid++).ToString(IC));

        int num = 1001;
        // Invoice numbers are handed out only after every bid is built, in order of each entry's
        // first item, so the first gets INV-1001.
        foreach (var (_, fin) in allInv.OrderBy(x => x.Item1))
            fin($"INV-{num++}");
        foreach (var b in built.Where(b => b.Item1.Status == "Won" && b.Item1.InvJson != null))
        {
            // First throws if a won estimate with InvJson has no inv.list field row; the refreshed
            // value is mirrored into Extra.
            var r = core.Db.EstimateFields.First(x => x.EstimateId == b.Item2.Id && x.Key == "inv.list");
            r.Value = b.Item1.InvJson!(); b.Item2.Extra["inv.list"] = r.Value!;
        }
        core.Db.SaveChanges();
        // num ends one past the last number issued; three invoices leave it at 1004.
        core.Settings.Set("inv.next", num.ToString(IC));

        Set("acct.bills", billsAll);
        Set("sch.book", new JsonObject { ["items"] = schItems }.ToJsonString());
        Set("wh.stock", stock);
        Set("wh.log", new { log = whLog, meta = new { } });
        Set("fld.log", new { log = fldLog });
        Set("ph.set", phSets);
        Set("ph.track", phTrack);
        // jn.list persisted per-estimate before save (ordering).

        foreach (var (_, est) in built) core.SaveLorrazo(est, core.LorrazoPath(est));
        foreach (var (p, est) in built) JobFolderFor(p, est);
        MakerFilesDemo();
    }

    private void BuildBid(Proj p, string bidNo)
    {
        // These are applied as BondPct and LaborTaxPct on every change-order sheet.
        int dir = 1, doc = 2;
        var gc = G(p.Gc);
        var d = EstimateDocument.NewBlank(me.Username);
        var h = d.Header;
        h.BidNumber = bidNo; h.ProjectNumber = $"DM-{p.N:000}";
        h.EstimateDate = p.Created;
        // The last ZIP digit comes from N % 10; N = 23 gives 95993.
        h.Project = p.Name; h.Location = p.Street; h.City = $"{p.Town}, CA 9599{p.N % 10}";
        h.Salesman = p.Sm; h.Initials = p.Init; h.Estimator = ME;
        h.Company = p.Gc; h.Contact = gc.Contact; h.Phone = gc.Phone;
        // Takes the first letter of the contact's first word plus the whole second word,
        // lowercased with apostrophes removed; a one-word contact throws.
        h.Email = $"{gc.Contact.Split(' ')[0].ToLowerInvariant()[0]}{gc.Contact.Split(' ')[1].ToLowerInvariant().Replace("'", "")}@{gc.Domain}";
        h.BidDueDate = p.Due;
        h.Sections = p.Sections;
        h.Architect = ARCH[p.Arch % ARCH.Length];
        // A designer is set only on detailed projects whose N is a multiple of 3.
        h.InteriorDesigner = p.Detailed && p.N % 3 == 0 ? DESIGNERS[p.N % DESIGNERS.Length] : null;
        // Addendum n is dated Due − 9 + 3n days, so No. 1 falls six days before due, passed
        // through Past.
        h.Addendums = p.Addenda == 0 ? null : string.Join(", ", Enumerable.Range(1, p.Addenda).Select(n => $"No. {n} ({Mdy(AddendumDay(p, n))})"));
        h.PlanDate = p.Created.AddDays(-10);
        h.JobStart = p.Status == "Won" ? Mdy(p.Start) : $"{p.Due.AddMonths(2):MMMM yyyy}";
        h.FobToJobsite = "Yes"; h.FurnishInstalled = "Both";
        h.PrevailingWage = p.Prevailing ? "Yes" : "No"; h.PerformanceBond = p.Prevailing ? "Yes" : "No"; h.TaxExempt = "No";
        h.InHouseOrSubs = p.Labor; h.Status = "Draft";

        // Callidus and RFMS takeoffs leave the main sheet empty, with no misc or sub lines.
        bool foreign = p.Takeoff is "callidus" or "rfms";
        d.Main = Sheet(foreign ? [] : Kit(p.Kit, p.Sf, p.Detailed, p.N));
        if (!foreign) {
            // One disposal per 6000 sf, at least one; 15000 sf gives 2.
            Misc(d.Main, "Disposal Costs", Math.Max(1, p.Sf / 6000), "each", 550m, 0.15m);
            if (p.Detailed) Misc(d.Main, "Moisture Tests", Math.Max(2, p.Sf / 2500), "each", 85m, 0.20m);
            // The quote reference is the sub name's capitals plus 1000 + 7N.
            if (p.SubName != null) SubQ(d.Main, 0, p.SubName, $"{new string(p.SubName.Where(char.IsUpper).ToArray())}-{1000 + p.N * 7}", p.SubAmt, 0.12m);
            d.Main.ProjectNotes = new[] { p.Note, p.Prevailing ? "Public works · prevailing wage. Certified payroll weekly." : null }.Where(x => x != null).Select(x => x!).ToList();
        } else d.Main.ProjectNotes = [p.Note ?? ""];
        foreach (var c in d.ChangeOrders) { c.TaxPct = TX; c.BondPct = dir; c.BurdenPct = 3.5m; c.ContingencyPct = 0; c.LaborTaxPct = doc; }
        // A change-order name outside these four throws KeyNotFoundException. Slot s is stored
        // under the key co[s+1].
        var slot = new Dictionary<string, int> { ["Alternate #1"] = 0, ["Alternate #2"] = 1, ["Change Order #1"] = 2, ["Change Order #2"] = 3 };
        foreach (var c in p.Cos)
        {
            var s = slot[c.Name]; var sh = d.ChangeOrders[s];
            sh.Lines = c.Lines.Select(x => L(x.Item1, x.Item2, x.Item3, x.Item4, x.Item5)).ToList();
            sh.ProjectNotes = new List<string> { c.What };
            // Draft is stored as a null status.
            d.Set($"co[{s + 1}].status", c.Status == "Draft" ? null : c.Status);
            // Change orders on won jobs are dated 20 + 9s days after award. Alternates, and all
            // items on other jobs, are dated 3 + s days after creation.
            d.Set($"co[{s + 1}].created", Iso(p.Status == "Won" && c.Name.StartsWith("Change") ? Past(p.Award.AddDays(20 + s * 9)) : p.Created.AddDays(3 + s)));
        }
        // Each takeoff is the takeoff report for that job.
        d.Main.Lines.ForEach(l => l.Source ??= l.Description == null ? null : "import:" + (TakeoffName(p) ?? LorrazoFile.FileName(d, Ini).Replace(".lorrazo", "") + " Takeoff Summary Report.pdf"));
        d.Extra["tax.own"] = "1"; AppCore.Pad(d);

        // Each Save adds a change-log version. sv collects one timestamp per save, in the same
        // order, for the rewrite below.
        var row = core.Estimates.Save(d, me.Id, me.Username, LorrazoFile.FileName(d, Ini), foreign ? "Created · takeoff to import" : "Created · takeoff imported");
        var sv = new List<DateTime> { At(p.Created, 9, 12) };
        if (p.Status != "Draft")
        {
            h.Status = "Sent";
            core.Estimates.Save(d, me.Id, me.Username, LorrazoFile.FileName(d, Ini), "Priced · proposal sent");
            sv.Add(At(p.Due.AddDays(-1), 15, 40));
        } else if (!foreign) sv.Add(At(Past(p.Created.AddDays(2)), 16, 5));

        var main = EstimateCalculator.Calculate(d.Main, lookup);
        var cos = d.ChangeOrders.Select(c => EstimateCalculator.Calculate(c, lookup)).ToList();
        var roll = RollUp.From(main, cos);
        decimal bidPrice = R2(roll.ProposalPrice);
        // Each accepted item becomes (coN key, name, rounded price, "alt" or "co"); contract is
        // the bid price plus these.
        var accCos = p.Cos.Where(c => c.Status == "Accepted").Select(c => ($"co{slot[c.Name] + 1}", c.Name, R2(roll.ChangeOrders[slot[c.Name]]), c.Name.StartsWith("Alt") ? "alt" : "co")).ToList();
        decimal contract = bidPrice + accCos.Sum(a => a.Item3);
        // Each change order's price and sent day go with it into the job's change-order records.
        p.Cos = p.Cos.Select(c => c with { Amount = R2(roll.ChangeOrders[slot[c.Name]]), DateSent = DateTime.Parse(d.Get($"co[{slot[c.Name] + 1}].created")!, IC) }).ToList();

        var jn = new List<object>(); var jnReread = new List<object>();
        switch (p.Status)
        {
            case "Lost":
                h.Status = "Lost"; d.Set("bid.lost.reason", p.Lost); d.Set("bid.lost.winner", p.Winner);
                d.Set("bid.lost.price", R2(bidPrice * p.LostFactor).ToString("0.00", IC));
                d.Set("bid.lost.note", p.LostNote);
                core.Estimates.Save(d, me.Id, me.Username, LorrazoFile.FileName(d, Ini), "Status: Lost");
                sv.Add(At(p.Due.AddDays(14), 10, 5));
                break;
            case "Follow-up": case "On Hold":
                h.Status = p.Status; core.Estimates.Save(d, me.Id, me.Username, LorrazoFile.FileName(d, Ini), "Status: " + p.Status);
                sv.Add(At(Past(p.Due.AddDays(10)), 11, 30));
                jn.Add(new { id = Uid(), at = Stamp(At(Past(p.Due.AddDays(10)), 11, 30)), kind = "call", text = p.Follow ?? p.Hold, author = ME });
                break;
            case "Won":
                h.Status = "Won";
                d.Set("bid.award.amount", contract.ToString("0.00", IC));
                d.Set("bid.award.date", Mdy(p.Award));
                d.Set("bid.award.po", $"{new string(p.Gc.Where(char.IsUpper).ToArray())}-{2600 + p.N * 13}");
                d.Set("bid.award.note", accCos.Count > 0 ? "Contract includes " + string.Join(", ", accCos.Select(a => a.Item2)) + "." : "Awarded at bid price.");
                BuildJob(p, d, main, cos, bidPrice, accCos, contract, row.Id);
                core.Estimates.Save(d, me.Id, me.Username, LorrazoFile.FileName(d, Ini), "Status: Won · job records");
                // Closed jobs end at their close date; others end at Past(T).
                sv.Add(p.Closed is { } closed ? At(closed, 16, 0) : At(Past(T), 16, 45));
                break;
        }
        // The notes save is another version, so the last timestamp is repeated to keep sv aligned
        // with the log.
        if (jn.Count > 0) { d.Extra["jn.list"] = JsonSerializer.Serialize(new { list = jn, seen = jnReread }, J); d.Extra["jn.at"] = Stamp(sv[^1]); core.Estimates.Save(d, me.Id, me.Username, LorrazoFile.FileName(d, Ini), "Notes"); sv.Add(sv[^1]); }

        var entity = core.Db.Estimates.Find(row.Id)!;
        entity.CreatedAt = sv[0]; entity.UpdatedAt = sv[^1];
        var logs = core.Db.ChangeLog.Where(c => c.EstimateId == row.Id).OrderBy(c => c.Version).ToList();
        // Logs are matched to sv by version order; any log beyond the end of sv reuses the last
        // timestamp.
        for (int i = 0; i < logs.Count; i++) logs[i].At = sv[Math.Min(i, sv.Count - 1)];
        core.Db.SaveChanges();
        var loaded = core.Estimates.Load(row.Id);
        // The reloaded copy is patched in memory the same way, because it goes into built and
        // later file writes.
        for (int i = 0; i < loaded.ChangeLog.Count; i++) loaded.ChangeLog[i].At = sv[Math.Min(i, sv.Count - 1)];
        built.Add((p, loaded));
    }

    private DateTime AddendumDay(Proj p, int n) => Past(p.Due.AddDays(-9 + n * 3));

    /// <summary>
    /// Returns only labor types whose standard rate exists with a positive QtyPerManDay, each
    /// paired with its factor and label.
    /// </summary>
    private List<(ManDayRate? Std, decimal Qty, string Desc)> RateCheckTypes()
    {
        var rates = core.ManDayRates();
        return new[] { (LVT, 0.84m, "Install LVT"), (RB4, 0.90m, "Rubber base"), (CT, 1.12m, "Install carpet tile"),
            (VCT, 1.07m, "Install VCT"), ("Install Sheet Vinyl/Lino - Flat laid", 0.99m, "Sheet vinyl, flat laid") }
            .Select(w => (Std: rates.FirstOrDefault(r => r.LaborDescription == w.Item1), w.Item2, w.Item3))
            .Where(x => x.Std != null && x.Std.QtyPerManDay > 0).Select(x => (x.Std, x.Item2, x.Item3)!).ToList();
    }

    /// <summary>
    /// The index gives phase order from 0 for contract; null maps to "hold", which is absent, so
    /// null and unknown phases give -1.
    /// </summary>
    private static int PhaseNo(string ph) => Array.IndexOf(new[] { "contract", "subm", "order", "coming", "ready", "sched", "install", "punch", "bill", "ret", "done" }, ph ?? "hold");
}
