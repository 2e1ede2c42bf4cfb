/*
 * Builds a won bid's billing. It spreads the estimate's priced lines into a schedule of values
 * that sums to the base price, then adds accepted or approved items and billable misc entries. The
 * stage number n picks a set of pay applications, and each becomes an invoice with retainage plus,
 * when marked paid, a matching payment. Closed jobs also get a paid retainage release; some later
 * jobs get an unsent draft release. Each numbered invoice is queued in allInv with a setter for
 * its number, and the invoice list, SOV, payments and stamps are written onto the estimate's
 * Extra.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    /// <summary>
    /// The value is 400 divided by the rate h, times mult, passed through R2; for example h = 50
    /// and mult 1 gives 400 / 50 = 8. A missing or non-positive rate yields .08 instead.
    /// </summary>
    private decimal LaborFor(string labor, decimal mult = 1m) =>
        rates.TryGetValue(labor, out var h) && h > 0 ? R2(400m / h * mult) : .08m;

    /// <summary>Billing for the finished bid: per-line work → pay applications (AIA G703-style) with retainage, some
    /// payments in, some still out.</summary>
    private void BuildBilling(Proj p, EstimateDocument d, SheetResult mainR, decimal basePrice, List<(string Key, string Desc, decimal Amt, string Kind)> accepted, List<object> entries, List<object> tickets, int n, DateTime end)
    {
        // b supplies the Terms, Address, City and Domain used on every invoice and payment below.
        var b = G(p.Gc);
        // SOV items: one per measured line/sub/misc, with sub-lines folded into their parent — then capped with the
        // accepted alternates and approved change orders, and the whole thing scaled to the promised price.
        var parts = new List<(string Key, string Desc, decimal Amt)>();
        // d.Main.Lines and mainR.Lines are read by the same index, so both must hold the same
        // number of rows.
        for (int i = 0; i < d.Main.Lines.Count; i++)
        {
            var row = d.Main.Lines[i]; var t = mainR.Lines[i].LineTotal ?? 0;
            // Empty rows and zero-total rows get no SOV item and use up no "s" key number.
            if (row.IsEmpty || t == 0) continue;
            // A sub-line adds its total to the item just before it. A sub-line with nothing before
            // it starts its own item.
            if (row.IsSubLine && parts.Count > 0) parts[^1] = (parts[^1].Key, parts[^1].Desc, parts[^1].Amt + t);
            else parts.Add(("s" + (parts.Count + 1), (row.Description ?? "").Trim(), t));
        }
        // Subs and misc items continue the same "s" key numbering, and null or zero totals are
        // skipped.
        for (int i = 0; i < d.Main.Subs.Count; i++) { if (mainR.Subs[i].Total is { } t && t != 0) parts.Add(("s" + (parts.Count + 1), d.Main.Subs[i].Name, t)); }
        for (int i = 0; i < d.Main.Misc.Count; i++) { if (mainR.Misc[i].Total is { } t && t != 0) parts.Add(("s" + (parts.Count + 1), d.Main.Misc[i].Name, t)); }
        var partsSum = parts.Sum(x => x.Amt);
        // Each item gets its share of basePrice; parts of 600 and 400 with basePrice 1500 become
        // 900 and 600. This needs at least one part and a non-zero partsSum.
        var sov = parts.Select(x => (x.Key, x.Desc, Amt: R2(x.Amt / partsSum * basePrice))).ToList();
        var gap = basePrice - sov.Sum(x => x.Amt); sov[0] = (sov[0].Key, sov[0].Desc, sov[0].Amt + gap);   // exact tie to the promised price
        var lines = sov.Select(x => (x.Key, Desc: "Base bid · " + x.Desc, x.Amt)).ToList();
        // Accepted items keep their own keys. A Kind of "alt" is labelled accepted, and any other
        // Kind is labelled approved.
        foreach (var a in accepted) lines.Add((a.Key, a.Desc + (a.Kind == "alt" ? " (accepted)" : " (approved)"), a.Amt));
        // Entries are serialized with options J so their fields can be read by name. Only entries
        // whose "pays" is "bill" become lines, keyed "jc:" plus their id.
        foreach (var e in entries.Select(e => JsonSerializer.SerializeToElement(e, J)).Where(e => e.TryGetProperty("pays", out var v) && v.GetString() == "bill"))
            lines.Add(("jc:" + e.GetProperty("id").GetString(), "Misc: " + e.GetProperty("what").GetString(), e.GetProperty("billAmt").GetDecimal()));

        var invoices = new List<JsonObject>();
        var payments = new List<Payment>();
        // Tracks how much of each line has been billed so far, across all applications.
        // ToDictionary throws on a duplicate key.
        var workDone = lines.ToDictionary(l => l.Key, _ => 0m);
        // Net 45 terms give a 45-day due date and a slower payment date; any other terms give 30
        // days.
        var netTerms = b.Terms.StartsWith("Net 45");
        List<(DateTime D, decimal Pct, string Type, bool Paid)> acts = new();
        // Pay applications by how far along the job is: billed date, % complete, invoice type, paid yet.
        var days = Math.Max(4d, (end - p.Start).TotalDays);
        // Stages other than 6 to 10 add no applications, so their jobs get no progress invoices or
        // payments.
        switch (n)
        {
            // Stage 6 has one unpaid application; even and odd p.N differ in date and percent.
            case 6:
                if (p.N % 2 == 0) acts.Add((Past(Work(T.AddDays(-9))), 25, "progress", false));
                else acts.Add((Past(Work(T.AddDays(-2))), 30, "progress", false));
                break;
            case 7:
                acts.Add((Past(Work(p.Start.AddDays(days * 0.45))), 40, "progress", false));
                acts.Add((Past(Work(T.AddDays(-2))), 85, "progress", false));
                break;
            case 8:
                acts.Add((Past(Work(p.Start.AddDays(days * 0.5))), 45, "progress", true));
                acts.Add((Past(Work(T.AddDays(-12))), 100, "progress", false));
                break;
            case 9:
                acts.Add((Past(Work(p.Start.AddDays(days * 0.35))), 40, "progress", true));
                acts.Add((Past(Work(p.Start.AddDays(days * 0.8))), 85, "progress", true));
                acts.Add((Past(Work(end.AddDays(5))), 100, "progress", true));
                break;
            case 10:
                // A full-pay job gets one "full" invoice at 100%, which carries no retainage.
                if (p.Full)
                    acts.Add((Past(Work(end.AddDays(1))), 100, "full", true));
                else
                {
                    acts.Add((Past(Work(p.Start.AddDays(days * 0.35))), 40, "progress", true));
                    acts.Add((Past(Work(p.Start.AddDays(days * 0.8))), 85, "progress", true));
                    acts.Add((Past(Work(end.AddDays(3))), 100, "progress", true));
                }
                break;
        }
        // gi is the 1-based sequence number of the application, used for "seq", the notes, the
        // payment timing and the references.
        int gi = 0;
        foreach (var (D, Pct, Type, Paid) in acts)
        {
            gi++;
            var jl = new JsonArray();
            var works = 0m;
            foreach (var (key, desc, amt) in lines)
            {
                // "s" and "co" lines follow the application's percent. Every other line bills
                // nothing until the last application, and bills in full there if that application
                // is at 85% or more.
                decimal k = key.StartsWith("s") || key.StartsWith("co") ? Pct
                    : (gi == acts.Count && Pct >= 85 ? 100 : 0);     // other lines bill all at once on the last application
                if (key.StartsWith("co") && gi == 1 && n < 9) k = 0;     // the first application predates the change orders
                // A 100% application brings every line to 100%, whatever the rules above chose.
                if (Pct >= 100) k = 100;
                // Bills the new cumulative target minus what was billed before. For a 1000 line,
                // 40% then 85% bills 400 and then 850 - 400 = 450.
                var now = R2(R2(amt * k / 100) - workDone[key]);
                // pct is the cumulative percent to one decimal: (400 + 450) / 1000 × 1000 rounded,
                // then / 10, gives 85.0.
                jl.Add(new JsonObject { ["key"] = key, ["desc"] = desc, ["contract"] = amt, ["before"] = workDone[key], ["pct"] = amt == 0 ? 0 : Math.Round((workDone[key] + now) / amt * 1000) / 10, ["amount"] = now });
                workDone[key] += now; works += now;
            }
            // Retainage is p.Ret percent of this invoice's work; 10000 of work at 10 holds 1000
            // and leaves a total of 9000.
            var rate = Type == "full" ? 0 : p.Ret;
            var retAmt = R2(works * rate / 100);
            var tot = works - retAmt;
            var invId = Uid();
            var inv = new JsonObject { ["id"] = invId, ["no"] = "", ["date"] = Iso(D), ["terms"] = b.Terms.Split(',')[0], ["due"] = Iso(D.AddDays(netTerms ? 45 : 30)),
                ["type"] = Type, ["seq"] = gi, ["depPct"] = 0, ["customAmt"] = "", ["label"] = "",
                ["billTo"] = new JsonObject { ["name"] = p.Gc, ["attn"] = "Accounts Payable", ["address"] = b.Address, ["city"] = b.City, ["email"] = "ap@" + b.Domain },
                ["gcJob"] = d.Get("bid.award.po"), ["period"] = $"{D.AddDays(-30):MM/dd} – {D:MM/dd/yyyy}",
                ["salesman"] = p.Sm, ["retPct"] = rate, ["taxPct"] = 0,
                ["release"] = 0,
                ["notes"] = gi == 1 ? "Thank you for the opportunity. Conditional progress lien waiver attached." : "Conditional progress lien waiver attached.", ["status"] = "sent",
                ["sentAt"] = Stamp(At(D, 16, 10)), ["sentTo"] = "ap@" + b.Domain,
                ["lines"] = jl, ["hist"] = new JsonArray { new JsonObject { ["at"] = Stamp(At(D, 16, 10)), ["what"] = "Emailed to ap@" + b.Domain, ["by"] = ME } },
                ["work"] = works, ["ret"] = retAmt, ["tax"] = 0, ["total"] = tot, ["by"] = ME, ["at"] = Stamp(At(D, 15, 55)) };
            invoices.Add(inv);
            // The invoice number starts empty and is filled in later through this setter, keyed by
            // the invoice date.
            allInv.Add((D, no => inv["no"] = no));
            if (Paid)
            {
                // By operator precedence the delay is 38 days on Net 45 terms, and otherwise 24 +
                // gi days.
                var paidOn = Past(Work(D.AddDays(netTerms ? 38 : 24 + gi)));
                // Check payers get a check number; other payers get a reference made from the GC
                // name's capital letters plus a number.
                payments.Add(new Payment { Id = Uid(), Date = Iso(paidOn), Amount = tot,
                    Method = p.Payer == "ACH" ? "ACH / bank transfer" : p.Payer, Ref = p.Payer == "Check" ? "Check " + (10400 + p.N * 41 + gi) : new string(p.Gc.Where(char.IsUpper).ToArray()) + " " + (77000 + p.N * 13 + gi),
                    Note = Type == "full" ? "Paid in full" : "Progress #" + gi, By = ME, At = At(paidOn, 10, 15), Inv = invId, Source = "lorrazo", Clear = "Deposited" });
            }
        }
        // Contract closed ⇒ the held retainage is released: a final retainage release billed and paid at closeout.
        if (n == 10 && p.Ret > 0)
        {
            // The release repays all retainage held on this job's invoices so far.
            var releaseAmt = invoices.Sum(i => (decimal)i["ret"]);
            // Stage 10 needs p.Closed set; the release is billed six days before closeout and paid
            // on the closeout date.
            var rd = Past(Work(p.Closed!.Value.AddDays(-6)));
            var rRel = Uid();
            var inv = new JsonObject { ["id"] = rRel, ["no"] = "", ["date"] = Iso(rd), ["terms"] = "Net 30", ["due"] = Iso(rd.AddDays(30)),
                ["type"] = "retainage", ["seq"] = 0, ["depPct"] = 0, ["customAmt"] = "", ["label"] = "",
                ["billTo"] = new JsonObject { ["name"] = p.Gc, ["attn"] = "Accounts Payable", ["address"] = b.Address, ["city"] = b.City, ["email"] = "ap@" + b.Domain },
                ["gcJob"] = d.Get("bid.award.po"), ["period"] = "Retainage release",
                ["salesman"] = p.Sm, ["retPct"] = 0, ["taxPct"] = 0, ["release"] = releaseAmt,
                ["notes"] = "Final retainage. Unconditional final lien waiver attached on payment.", ["status"] = "sent",
                ["sentAt"] = Stamp(At(rd, 16, 0)), ["sentTo"] = "ap@" + b.Domain,
                ["lines"] = new JsonArray(), ["hist"] = new JsonArray { new JsonObject { ["at"] = Stamp(At(rd, 16, 0)), ["what"] = "Emailed to ap@" + b.Domain, ["by"] = ME } },
                ["work"] = 0, ["ret"] = 0, ["tax"] = 0, ["total"] = releaseAmt, ["by"] = ME, ["at"] = Stamp(At(rd, 15, 0)) };
            invoices.Add(inv);
            allInv.Add((rd, no => inv["no"] = no));
            payments.Add(new Payment { Id = Uid(), Date = Iso(p.Closed!.Value), Amount = releaseAmt,
                Method = p.Payer == "ACH" ? "ACH / bank transfer" : "Check", Ref = "Check " + (20500 + p.N), Note = "Retainage released", By = ME, At = At(p.Closed!.Value, 10, 0), Inv = rRel, Source = "lorrazo", Clear = "Deposited" });
        }
        // Later finished jobs carry a RETAINAGE RELEASE still on the books (not yet sent).
        if ((n == 8 || n == 9) && retLeft++ > 0)
        {
            // The block runs only if retLeft was positive before its increment. Each stage 8 or 9
            // job increments retLeft, so a job that finds it at zero gets no draft.
            var releaseAmt = invoices.Sum(i => (decimal)i["ret"]);
            // No draft is added when nothing was held, for example when p.Ret is 0.
            if (releaseAmt > 0)
            {
                // This draft is never passed to allInv, so it keeps an empty number. It also has
                // no sentAt and an empty history.
                var pd = Past(WorkBack(T.AddDays(-2)));
                invoices.Add(new JsonObject { ["id"] = Uid(), ["no"] = "", ["date"] = Iso(pd), ["terms"] = "Net 30", ["due"] = Iso(pd.AddDays(30)),
                    ["type"] = "retainage", ["seq"] = 0, ["depPct"] = 0, ["customAmt"] = "", ["label"] = "", ["billTo"] = new JsonObject { ["name"] = p.Gc, ["attn"] = "Accounts Payable", ["address"] = b.Address, ["city"] = b.City, ["email"] = "ap@" + b.Domain },
                    ["gcJob"] = d.Get("bid.award.po"), ["period"] = "Retainage release", ["salesman"] = p.Sm, ["retPct"] = 0, ["taxPct"] = 0, ["release"] = releaseAmt,
                    ["notes"] = "Final retainage. Send when the GC's release date comes.", ["status"] = "draft",
                    ["lines"] = new JsonArray(), ["hist"] = new JsonArray(), ["work"] = 0, ["ret"] = 0, ["tax"] = 0, ["total"] = releaseAmt, ["by"] = ME, ["at"] = Stamp(At(pd, 15, 0)) });
            }
        }
        // The saved SOV holds only the base-bid items, without alternates, change orders or misc
        // lines.
        var sovJson = new JsonArray(sov.Select(x => (JsonNode)new JsonObject { ["key"] = x.Key, ["desc"] = x.Desc, ["amount"] = x.Amt }).ToArray());
        // p.Ret is copied now, so the closure reports this value even if p.Ret changes later.
        var retPct0 = p.Ret;
        // The closure reads the live invoices list on each call, so invoice numbers set later
        // through allInv appear in later calls.
        p.InvJson = () => new JsonObject { ["invoices"] = new JsonArray(invoices.Select(i => (JsonNode)JsonNode.Parse(i.ToJsonString())!).ToArray()),   // ← deep copy — the job's saved list must NEVER alias the live invoice dicts
            ["sov"] = JsonNode.Parse(sovJson.ToJsonString()), ["retPct"] = retPct0 }.ToJsonString();
        // Stamp the invoice list and payments onto the estimate, as of closeout (or today for live jobs).
        var payAt = p.Closed ?? Past(T);
        // Stores the invoices as they stand at this call; numbers assigned afterwards are not in
        // this stored string.
        d.Extra["inv.list"] = p.InvJson();
        d.Extra["inv.at"] = Stamp(At(payAt, 17, 0));
        EstimateStore.SetPayments(d, payments);
        d.Extra["pay.at"] = Stamp(At(payAt, 17, 0));
    }
}
