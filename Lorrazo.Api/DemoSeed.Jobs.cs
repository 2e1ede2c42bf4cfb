/*
 * Builds the seeded demo records for one job from its estimate, its calculated sheet results and
 * the project's phase. It first settles the install start, length and finish relative to today
 * (T). It then writes the checklist register, schedule rows, job-cost entries, subcontractor and
 * vendor payables, order-sheet and warehouse lines, notes, diary entries and phase tracking.
 * Results go into the document through d.Set keys and JSON strings in d.Extra, or are appended to
 * collections shared across jobs such as schItems, billsAll, stock, whLog and fldLog. The phase
 * number gates nearly every section, so a later phase carries the records of the earlier ones. The
 * billsAll count and the lateLines and priceLines counters are not reset here, so the order in
 * which jobs are built changes some invoice numbers and which jobs get the one-off callouts.
 */
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    /// <summary>
    /// The accepted list holds change orders whose Id must be one of co1 to co4, and cosR must hold
    /// their results at the matching index (co1 at 0 up to co4 at 3). The id becomes the job id
    /// used to link every record written below.
    /// </summary>
    private void BuildJob(Proj p, EstimateDocument d, SheetResult mainR, List<SheetResult> cosR,
        decimal basePrice, List<(string Id, string Reason, decimal Amt, string Status)> accepted,
        decimal contract, Guid id)
    {
        var jobId = id.ToString();
        var bidTag = "CV-" + d.Header.BidNumber;
        var g = G(p.Gc);
        // A held job is built as if it were in the order phase, so phaseNo gates the same sections
        // as for an order-phase job. The tracking step below still reads the raw "hold" phase.
        var phase = p.Phase == "hold" ? "order" : p.Phase; // hold projects are built up to order, then put on hold
        int phaseNo = PhaseNo(phase);

        // Any crew code other than "C" or "B" falls back to crew A. Item1 is the crew id put on
        // labor entries, Item2 the display name, and Item3 the roster of installer names.
        var team = p.Crew == "C" ? crewC : p.Crew == "B" ? crewB : crewA;
        var crewRoster = team.Item3;
        var crewName = team.Item2;
        var schCol = p.Crew == "C" ? schC : p.Crew == "B" ? schB : schA;

        // duration from the schedule (about four man-days per working day)
        decimal perDay = Math.Round(mainR.ManDays / 4m, 2);
        // Example: 30 man-days gives 7.5, which rounds up to 8 install days. 5 man-days gives
        // 1.25, which the clamp lifts to 2. 150 man-days gives 37.5, which the clamp caps at 25.
        p.InstallDays = Math.Clamp((int)Math.Ceiling(perDay), 2, 25);
        var finishDate = AddWork(p.Start, p.InstallDays - 1);

        // jobs still installing run past today; finished jobs end a few days back
        if (phase == "install" && finishDate <= T)
        {
            // The calendar gap between finish and today, plus 3, is added as work days, so the
            // recomputed finish lands after today. Example: a finish 4 days ago adds 7 days.
            p.InstallDays += (int)(T - finishDate).TotalDays + 3;
            finishDate = AddWork(p.Start, p.InstallDays - 1);
        }
        if ((phase == "punch" || phase == "bill" || phase == "ret" || phase == "done") && finishDate >= T.AddDays(-2))
        {
            // The start moves back by the calendar gap plus 4 work days. Example: a finish due 3
            // days from now shifts the start back 7 work days, so the job ended before today. The
            // finish is then recomputed from the new start.
            p.Start = AddWork(p.Start, -((int)(finishDate - T).TotalDays + 4));
            finishDate = AddWork(p.Start, p.InstallDays - 1);
        }
        if (phase == "done") p.Closed = Past(AddWork(finishDate, 12));
        var closed = p.Closed ?? Past(T);

        // document header fields
        d.Set("wo.o.pm", p.Sm);

        // ---- bid: the order sheet register --------------------------------------------
        if (p.Phase == "contract")
        {
            // A job still at contract gets only the first checklist row, and only when N is even.
            if (p.N % 2 == 0) Reg(0, "In progress", p.Award.AddDays(1));
        }
        else
        {
            Reg(0, "Done", p.Award.AddDays(3));
            Reg(1, "Done", p.Award.AddDays(4));
            if (p.Prevailing) Reg(2, "Done", p.Award.AddDays(5));
            if (phaseNo >= 1) Reg(3, "Done", p.Award.AddDays(6));
            if (phaseNo >= 2) { Reg(4, "Done", p.Award.AddDays(14)); Reg(5, "Done", p.Award.AddDays(8)); Reg(6, "Done", p.Award.AddDays(9)); }
            if (phaseNo >= 3) Reg(7, phaseNo >= 4 ? "Done" : "In progress", p.Award.AddDays(16));
            if (phaseNo >= 9) { Reg(8, "Done", finishDate); Reg(9, "In progress", finishDate.AddDays(10)); }
            if (phaseNo >= 10) { Reg(9, "Done", closed); Reg(10, "Done", closed); }
        }

        // schedule rows (the job calendar)
        if (phaseNo >= 5)
        {
            // One calendar row spans the install. It is marked done from phase 8, and its stamp is
            // 12 days after award.
            schItems.Add(JsonSerializer.SerializeToNode(new
            {
                id = Uid(), job = jobId, date = Iso(p.Start), days = p.InstallDays,
                who = schCol, what = phaseNo >= 8 ? "Done" : "", done = phaseNo >= 8,
                at = Stamp(At(Past(p.Award.AddDays(12)), 9)), by = ME
            }, J));
            // Only this named subcontractor gets a second, 10-day calendar row starting about a
            // week into the install, and only in phases 6 and 7.
            if (p.SubName == "Brightwater Tile & Stone" && phaseNo is >= 6 and <= 7)
                schItems.Add(JsonSerializer.SerializeToNode(new
                {
                    id = Uid(), job = jobId, date = Iso(Work(p.Start.AddDays(7))), days = 10, who = schSub,
                    what = "Tile: restrooms and showers", done = false,
                    at = Stamp(At(Past(p.Award.AddDays(12)), 9)), by = ME
                }, J));
        }

        // ---- jobbook & warehouse payload ----------------------------------------------
        var entries = new List<object>();

        // Labor and cost entries start at phase 6. A job in phase 6 is treated as installing up to
        // today, and later phases run to the finish date.
        if (phaseNo >= 6)
        {
            var installWork = Work(p.Start);
            var untilDay = phaseNo == 6 ? Past(T) : finishDate;
            decimal dayShare = mainR.ManDays / 4m;
            // Share of the estimated man-days booked as spent. Phase 7 books 93%, and phase 6
            // books 52.2% or 43.8% by the parity of N. Later phases book 90%, or 97% when N is a
            // multiple of 4.
            decimal doneShare = phaseNo == 7 ? 0.93m : phaseNo == 6 ? (p.N % 2 == 0 ? 0.5220m : 0.4380m) : p.N % 4 != 0 ? 0.9m : 0.97m;
            decimal manDays = Math.Max(0.5m, dayShare * doneShare);
            // The material cost split across labor entries is taken from the sheet's LaborSub,
            // scaled by the same share and then by 0.97.
            decimal matCost = mainR.LaborSub * doneShare * 0.97m;
            var chunksList = new List<(DateTime dt, int days)>();
            // Splits the install's work days into runs of at most five, stepping with AddWork.
            // Example: 12 work days give chunks of 5, 5 and 2 days, each dated at its first day.
            for (var dt = installWork; dt <= untilDay; )
            {
                var run = 0; var st = dt;
                while (dt <= untilDay && run < 5) { run++; dt = AddWork(dt, 1); }
                chunksList.Add((st, run));
            }
            // When the start is already after untilDay, the loop adds nothing. This single one-day
            // chunk makes sure at least one labor entry is written.
            if (chunksList.Count == 0) chunksList.Add((installWork, 1));
            int totalDays = chunksList.Sum(w => w.days);
            // Picks the labor line with the largest quantity times labor cost. It is null when no
            // line has a labor description and a positive quantity, and then the generic entries
            // carry no entry type and a zero quantity.
            var mainline = d.Main.Lines.Where(l => l.LaborDescription != null && l.Qty > 0).OrderByDescending(l => (l.Qty ?? 0) * (l.LaborCost ?? 0)).FirstOrDefault();
            int weekIndex = 0;
            decimal remainMan = manDays, remainMat = matCost;
            // Closed jobs (phase 10 and above) split each chunk across the rate-check types. An
            // empty list falls through to the single generic entry per chunk.
            List<(ManDayRate r, decimal rate, string role)> checkTypes = phaseNo >= 10 ? RateCheckTypes() : new();
            foreach (var (dt, daysThisWeek) in chunksList)
            {
                var last = weekIndex == chunksList.Count - 1;
                // Non-final chunks get their day-proportional share rounded to the nearest half
                // man-day, and the last chunk takes the remainder so the chunks sum to manDays.
                // Example: 9 man-days over 12 days gives 3.75 for a 5-day chunk, which rounds to
                // 4. The next 5-day chunk also gets 4, and the last gets 1.
                decimal chunk = last ? remainMan : Math.Round(manDays * daysThisWeek / totalDays * 2, MidpointRounding.AwayFromZero) / 2;
                chunk = Math.Max(0, Math.Min(chunk, remainMan));
                // After the clamp to what remains, rounding can leave a chunk at zero. That chunk
                // writes nothing but still advances weekIndex, so the week labels stay aligned
                // with the chunks.
                if (chunk == 0) { weekIndex++; continue; }
                // Material follows the man-day share of the chunk. The last chunk takes what is
                // left, so the parts sum to matCost except for cent rounding.
                decimal matPart = last ? R2(remainMat) : R2(matCost * chunk / manDays);
                remainMan -= chunk; remainMat -= matPart;
                if (phaseNo >= 10 && checkTypes.Count > 0)
                {
                    int nTypes = checkTypes.Count;
                    // Each type gets the chunk divided evenly and rounded. The last type takes the
                    // remainder. Example: 4 man-days over 3 types gives 1.33, 1.33 and 1.34.
                    decimal part = Math.Round(chunk / nTypes, 2), matPartEach = R2(matPart / nTypes);
                    for (int i = 0; i < nTypes; i++)
                    {
                        var (r, rate, role) = checkTypes[i];
                        decimal cEach = i == nTypes - 1 ? chunk - part * (nTypes - 1) : part;
                        decimal mEach = i == nTypes - 1 ? matPart - matPartEach * (nTypes - 1) : matPartEach;
                        if (cEach <= 0) continue;
                        // Every roster member gets the same value in hrs. PersonOf uses First, so
                        // a roster name missing from people throws. The photos text indexes
                        // crew[0], so the roster must not be empty.
                        var crew = crewRoster.Select(x => PersonOf(x)).Select(x => new { id = x.id, name = x.name, hrs = cEach, shift = 8, ot = 0, hr = x.rate, burden = x.burden }).ToList();
                        // The quantity varies by -2% to +2% through ((N*7 + i*3 + weekIndex) % 5 -
                        // 2) / 100 for non-negative N. Example: N=1, i=0, week 0 gives 7 % 5 = 2,
                        // so no change. The result is rounded to a whole number.
                        decimal qty = Math.Round(cEach * crew.Count * r.QtyPerManDay * rate * (1 + (decimal)((p.N * 7 + i * 3 + weekIndex) % 5 - 2) / 100));
                        entries.Add(new
                        {
                            id = Uid(), kind = "labor", at = Iso(dt),
                            what = $"{role} ({(weekIndex == 0 ? "start" : $"week {weekIndex + 1}")})",
                            crew = team.Item1,
                            roster = crew, soleRate = "our", matCost = mEach,
                            photos = $"{crewName} · {crew[0].name} +{crew.Count - 1}",
                            entryType = r.LaborDescription, hoursQty = qty,
                            at2 = Stamp(At(Past(dt.AddDays(4)), 17)), by = ME
                        });
                    }
                    // weekIndex advances and the loop continues here, so a chunk that was split by
                    // type does not also get the generic entry below.
                    weekIndex++;
                    continue;
                }
                // The generic weekly entry. Its label depends on weekIndex: the first week is
                // prep, odd weeks install main flooring, and later even weeks add base and
                // transitions.
                var roster = crewRoster.Select(x => PersonOf(x)).Select(x => new { id = x.id, name = x.name, hrs = chunk, shift = 8, ot = 0, hr = x.rate, burden = x.burden }).ToList();
                // hoursQty is the main line's quantity, scaled by this chunk's share of the days
                // and by doneShare. Math.Max(1, ...) guards the division.
                entries.Add(new
                {
                    id = Uid(), kind = "labor", at = Iso(dt), what = weekIndex == 0 ? "Mobilize, moisture tests, floor prep" : weekIndex % 2 == 1 ? "Install main flooring" : "Install flooring, base and transitions",
                    crew = team.Item1, roster = roster, soleRate = "our",
                    matCost = matPart, photos = $"{crewName} · {roster[0].name} +{roster.Count - 1}",
                    entryType = mainline?.LaborDescription,
                    hoursQty = mainline != null ? Math.Round((mainline.Qty ?? 0) * daysThisWeek / Math.Max(1, totalDays) * doneShare) : 0m,
                    at2 = Stamp(At(Past(dt.AddDays(4)), 17)), by = ME
                });
                weekIndex++;
            }
            // a small per-job oddity so the Material Use report has something to flag
            Out("mat", p.Start.AddDays(1), "Extra adhesive and seam sealer (Valley Base & Sundries)", R2(180 + p.N * 23), "our", null, null, null, $"VBS inv {40100 + p.N * 7}");
            // Fixed-amount equipment and office costs are booked at install start for every job
            // from phase 6. The material cost on the line above varies with N (180 + 23N) and
            // carries its own invoice reference.
            Out("equip", p.Start, "Ride-on scraper rental, 2 days (sample rental yard)", R2((decimal)486.50), "our", null, "Office · Ana P.", null, "RENT-" + (77120 + p.N));
            Out("office", p.Start, "Plan copies, submittal binders, attic stock labels", R2((decimal)142.80), "our", null, "Office · Ana P.", null, null);
            if (phaseNo >= 8) Out("misc", p.Start.AddDays(2), "Dumpster swap (40 yd)", R2((decimal)595.00), "our", null, null, null, null);
            if (phaseNo >= 8 && p.Detailed)
            {
                // A time-and-materials extra costs 35% of crewDay and is billed to the GC at 15%
                // above that cost, marked "bill" rather than "our".
                decimal tmAmt = R2(crewDay * (decimal)0.35);
                Out("extra", p.Start.AddDays(6), $"Extra floor prep at doorways (GC directed, T&M ticket 0{p.N})", tmAmt, "bill", "Signed by GC super", null, R2(crewDay * (decimal)0.35 * (decimal)1.15), null);
            }
            // Punch materials are booked 5 days after finish, only for detailed jobs from phase 9.
            if (phaseNo >= 9 && p.Detailed)
                Out("misc", finishDate.AddDays(5), "Punch list touch-up materials", R2((decimal)96.40), "our", "GC punch walk items 1–9", null, null, null);
        }

        // subcontractor lines and payables
        if (p.SubName != null && phaseNo >= 6)
        {
            // The number of sub invoices grows with phase: 1 before phase 8 (20% of the sub
            // amount), 2 from phase 8 (50/50), and 3 from phase 10 (40/45/15, totalling 100%).
            int progressive = phaseNo >= 10 ? 3 : phaseNo >= 8 ? 2 : 1;
            for (int k = 0; k < progressive; k++)
            {
                decimal pct = phaseNo >= 10 ? (new[] { .40m, .45m, .15m })[k]
                    : phaseNo >= 8 ? (new[] { .5m, .5m })[k] : .20m;
                // Invoices are dated 20 days apart, starting 10 days after install start and moved
                // to a work day.
                var date = Past(Work(p.Start.AddDays(10 + k * 20)));
                decimal bill = R2(p.SubAmt * pct);
                var bid2 = Uid();
                // 10% retention is held on each bill.
                decimal ret = R2(bill * (decimal)0.10);
                // A bill gets a payment once the job reaches phase 9 or its 30-day due date has
                // passed. Before phase 10 the payment is net of retention. At phase 10 the full
                // bill is paid, retenPaid is set, and the last invoice's lien waiver is final.
                var pays = phaseNo >= 9 || date.AddDays(30) < T
                    ? new object[] { new
                    {
                        // The check number is derived from the current size of billsAll, so it
                        // depends on how many bills were added before this one, across jobs.
                        id = Uid(), date = Iso(Past(Work(date.AddDays(28)))), amount = phaseNo >= 10 ? bill : bill - ret,
                        method = "Check", refCheck = (5100 + billsAll.Count * 3).ToString(IC), cleared = "lorrazo", by = ME,
                        at = Stamp(At(Past(date.AddDays(28)), 11)),
                        lien = new { status = (phaseNo >= 10 && k == progressive - 1 ? "Unconditional final" : "Unconditional progress"),
                            signed = Iso(Past(date.AddDays(28))), by = ME, at = Stamp(At(Past(date.AddDays(28)), 11)) }
                    } }
                    : Array.Empty<object>();
                // The vendor invoice number joins the uppercase letters of the sub's name with
                // 2200 plus the bill count. The memo keeps the part of the job name before the en
                // dash.
                billsAll.Add(new
                {
                    id = bid2, kind = "sub", vendor = p.SubName, vendorInvoice = $"{new string(p.SubName.Where(char.IsUpper).ToArray())}-{2200 + billsAll.Count}",
                    jobId, date = Iso(date), due = Iso(date.AddDays(30)), amount = bill,
                    memo = $"{p.Name.Split('–')[0].Trim()} · progress {k + 1}", pays, reten = ret,
                    retenPaid = phaseNo >= 10,
                    log = new[] { new { at = Stamp(At(date, 9)), by = ME, what = $"Bill entered · {bill:C}" } }
                });
                // A matching job-cost entry points back to the bill through invoiceId, which
                // reuses the same generated id.
                entries.Add(new { id = Uid(), kind = "sub", date = Iso(date), what = $"{p.SubName} · invoice progress {k + 1}", soleRate = "our",
                    amount = bill, ourCost = bill, invoiceId = bid2, at = Stamp(At(date, 16)), by = ME });
            }
        }

        // order sheet (material line rows), vendor POs, and the unit-level log for the receipt task
        var ordLines = new JsonObject();
        // ord becomes the warehouse record (wh.job) and os the order-sheet lines (ord.job). Both
        // are keyed by line id and bay.
        var ord = new JsonObject { ["lines"] = ordLines };
        var os = new JsonObject();
        // Each row's PO number is po0 + k. Prep and adhesive rows share k with their parent line,
        // so they share its PO number.
        int po0 = 2400 + p.N * 10;
        var vendTotals = new Dictionary<string, decimal>();
        var entriesToWalk = new List<(EstimateSheet Sh, SheetResult R)> { (d.Main, mainR) };
        var coIndex = new Dictionary<string, int> { ["co1"] = 0, ["co2"] = 1, ["co3"] = 2, ["co4"] = 3 };
        foreach (var coAccept in accepted)
            entriesToWalk.Add((d.ChangeOrders[coIndex[coAccept.Id]], cosR[coIndex[coAccept.Id]]));
        var rows = new List<(LineItem L, string Bay, decimal Qty, string Unit, string Product, decimal Cost, decimal Freight, int K)>();
        int materialCallout = 0;
        // The main sheet is walked first, then each accepted change order, so change-order
        // materials are ordered too.
        foreach (var (sh, r) in entriesToWalk)
        {
            for (int li = 0; li < sh.Lines.Count; li++)
            {
                var l = sh.Lines[li];
                // Empty, description-less and bold lines are skipped before counting.
                if (l.IsEmpty || string.IsNullOrWhiteSpace(l.Description) || l.Bold) continue;
                if (!l.IsSubLine) materialCallout++;
                if ((l.MatCost ?? 0) == 0 && (l.PrepQty ?? 0) == 0 && (l.AdhQty ?? 0) == 0) continue;
                // The quantity comes from the sheet result at the same index, so r.Lines must
                // align with sh.Lines. It falls back to the line's own Qty, then to 0.
                decimal ourSheet = r.Lines[li].MatQty ?? l.Qty ?? 0;
                var add = Math.Max(0m, Math.Ceiling(ourSheet));
                // Rounding up and clamping turns negative quantities into 0. This restores a
                // credit line's negative Qty, for example -12 stays -12.
                if (add == 0m && (l.Qty ?? 0) < 0) add = l.Qty!.Value;
                if ((l.MatCost ?? 0) > 0 || add < 0)
                    rows.Add((l, "", add, l.Units ?? "", l.Description, l.MatCost ?? 0, l.Freight ?? 0, materialCallout));
                var age = l.LaborDescription ?? "";
                if ((l.PrepQty ?? 0) > 0)
                {
                    // A prep quantity over 40 is divided by 400 and rounded up, while smaller
                    // values are taken as bags directly. The per-bag cost spreads the prep total
                    // over the bags. Example: 1000 gives 3 bags, each at PrepCost times 1000
                    // divided by 3.
                    decimal bags = l.PrepQty!.Value > 40 ? Math.Ceiling(l.PrepQty.Value / 400m) : l.PrepQty.Value;
                    rows.Add((l, "prep_", bags, "bag",
                        "SmoothSet feather finish patch (10 lb bag)", R2((l.PrepCost ?? 0) * l.PrepQty.Value / bags), 0m, materialCallout));
                }
                // The unit and adhesive product come from the first keyword found in the labor
                // description, checked in the order shown. No match falls back to a multipurpose
                // pail.
                if ((l.AdhQty ?? 0) > 0)
                    rows.Add((l, "adh_", l.AdhQty!.Value, age.Contains("Carpet Tile") ? "pail" : age.Contains("LVT") ? "pail" : age.Contains("VCT") ? "pail" : age.Contains("Sheet Vinyl") ? "pail" : age.Contains("Base") ? "tube" : age.Contains("Rubber") ? "kit" : age.Contains("Wood") ? "pail" : "pail",
                        age.Contains("Carpet Tile") ? "GripLine 150 pressure sensitive adhesive (4 gal)" : age.Contains("LVT") ? "GripLine 373 LVT adhesive (4 gal)" : age.Contains("VCT") ? "GripLine 700 clear thin spread (4 gal)" : age.Contains("Sheet Vinyl") ? "GripLine 360 sheet vinyl adhesive (4 gal)" : age.Contains("Base") ? "GripLine cove base adhesive (11 oz)" : age.Contains("Rubber") ? "GripLine 2-part urethane (2 gal)" : age.Contains("Wood") ? "GripLine wood urethane (4 gal)" : "GripLine multipurpose (4 gal)",
                        l.AdhCost ?? 0, 0m, materialCallout));
            }
        }
        foreach (var (l, bay, bqty, bunit, cat, cost, freight, k) in rows)
        {
            // The "id|bay" key ties the order-sheet entry and the warehouse line for one row
            // together.
            var cats = $"{l.Id}|{bay}";
            var vendor = VendorFor(cat, bay);
            // First throws when the chosen vendor is not listed in VENDORS.
            int lead = VENDORS.First(v => v.Name == vendor).Lead;
            // The order date is the vendor lead time plus 6 days before the start, and the
            // expected date about 4 days before the start. Both shift by k % 3 so lines do not
            // share a day.
            var cut = Past(Work(p.Start.AddDays(-lead - 6 + k % 3)));
            var day = Work(p.Start.AddDays(-4 + k % 3));
            // From phase 3 a row is priced, and from phase 4 it has arrived. Credit rows (negative
            // quantity) count as both in any phase.
            bool pricedOnly = phaseNo >= 3 || bqty < 0;
            bool arrived = phaseNo >= 4 || bqty < 0;
            bool duplicated = false;
            // In phase 3, dates sit around today and only odd-k main rows have arrived. lateLines
            // is not reset here, so across the whole seed one k=2 row gets an expected date
            // already past, and the next unarrived row becomes the back-order.
            if (phaseNo == 3 && bqty > 0)
            {
                cut = Past(Work(T.AddDays(-12 + k % 4)));
                day = Work(T.AddDays(2 + k % 6));
                arrived = k % 2 == 1 && bay == "";
                if (!arrived && bay == "" && lateLines == 0 && k == 2) { lateLines++; day = WorkBack(T.AddDays(-2)); }
                else if (!arrived && bay == "" && lateLines == 1 && k >= 2) { duplicated = true; lateLines++; }
                // Prep and adhesive rows are always treated as received 5 work days ago in phase
                // 3.
                if (bay != "") { arrived = true; day = Past(Work(T.AddDays(-5))); }
            }
            // An arrived row cannot carry a future arrival date.
            if (arrived && day >= T) day = Past(day);
            var prefix = $"ml.{l.Id}.{bay}";
            // Prep and adhesive rows have no estimate line of their own, so their product, units,
            // quantity and cost are written under the bay-prefixed keys.
            if (bay != "")
            {
                d.Set(prefix + "product", cat); d.Set(prefix + "units", bunit);
                d.Set(prefix + "qty", bqty.ToString(IC)); d.Set(prefix + "cost", cost.ToString("0.00", IC));
            }
            var orderEntry = new JsonObject();
            if (bay == "" && bqty > 0)
            {
                if (p.Detailed || phaseNo == 1)
                {
                    // Submittal numbers pair up rows: k=0 gives SUB-01, k=1 and k=2 give SUB-02,
                    // k=3 and k=4 give SUB-03.
                    var poNum = $"SUB-{(k + 1) / 2 + 1:00}";
                    orderEntry["sub"] = poNum; orderEntry["subSent"] = Iso(Past(phaseNo == 1 ? T.AddDays(-6 - k % 3) : p.Award.AddDays(6)));
                    // In phase 1 submittals are waiting, except that even-N jobs have their k=1
                    // row rejected. Later phases are approved, with an approval date from phase 2.
                    orderEntry["subStatus"] = phaseNo == 1 ? (p.N % 2 == 0 && k == 1 ? "Rejected" : "Waiting") : "Approved";
                    if (phaseNo >= 2) orderEntry["subAt"] = Iso(Past(p.Award.AddDays(14)));
                }
            }
            if (pricedOnly)
            {
                // one line per job gets a noticeable price difference
                bool pvcCallout = phaseNo >= 4 && phaseNo <= 6 && priceLines == 0 && bay == "" && k == 1 && cost > 0;
                // priceLines is not reset here, so only the first qualifying row across the seed
                // (phases 4 to 6, k=1, main row with a cost) gets the 6% jump.
                if (pvcCallout) priceLines++;
                // Other rows vary by (N % 3 - 1)%, plus 0.5% for even k or minus 1% for odd k.
                // Example: N=5 and k even give cost times 1.015.
                decimal ourCost = R2(cost * (pvcCallout ? 1.06m : 1 + (p.N % 3 - 1) * .01m + (k % 2 == 0 ? .005m : -.01m)));
                d.Set(prefix + "vendor", vendor);
                d.Set(prefix + "po", "PO-" + (po0 + k));
                d.Set(prefix + "date_ordered", Mdy(cut));
                d.Set(prefix + "expected", Mdy(day));
                d.Set(prefix + "ordered_qty", bqty.ToString(IC));
                if (cost > 0) d.Set(prefix + "actual_cost", ourCost.ToString("0.00", IC));
                if (arrived) d.Set(prefix + "date_arrived", Mdy(day));
                orderEntry["conf"] = true;
                if (duplicated) { orderEntry["bo"] = Iso(Work(T.AddDays(9))); orderEntry["note"] = "Back-ordered at the mill: new ship date"; }
                // The vendor total sums quantity times (actual cost plus freight) over positive
                // lines. It feeds the vendor payables below.
                decimal estLine = R2(bqty * (ourCost + freight));
                if (estLine > 0) vendTotals[vendor] = vendTotals.GetValueOrDefault(vendor) + estLine;
            }
            // An order-sheet entry is stored only when something was set on it.
            if (orderEntry.Count > 0) os[cats] = orderEntry;
            // warehouse lines
            var docs = $"wo.{l.Id}.{bay}";
            // Warehouse data is written only for received positive quantities.
            if (arrived && bqty > 0)
            {
                // The bin cycles through six Bays by k + N.
                d.Set(docs + "bin", Bays[(k + p.N) % 6]);
                // From phase 8 everything is staged, loaded and delivered on the start date. From
                // phase 5 odd-k rows are staged, as is every row of a scheduled job starting 3
                // work days from today.
                if (phaseNo >= 8) { d.Set(docs + "staged", "1"); d.Set(docs + "loaded", "1"); d.Set(docs + "delivered", Mdy(p.Start)); }
                else if (phaseNo >= 5 && (k % 2 == 1 || (p.Phase == "sched" && p.Start == AddWork(T, 3))))
                    d.Set(docs + "staged", "1");
                var shipped = $"{(char)('A' + k % 20)}{4100 + p.N * 13 + k}";
                // A shipment is listed only for main rows with a cost. Other rows get an empty
                // shipments array of the same shape.
                ordLines[cats] = JsonSerializer.SerializeToNode(new
                {
                    receipts = new[] { new { entered = Iso(day), enteredQty = bqty, status = "good", by = "Warehouse · Sal", slip = $"PO-{po0 + k}" } },
                    shipments = bay == "" && cost > 0 ? new[] { new { shipped, bqty = bqty.ToString(IC), notes = "" } } : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Array.Empty<object>(), _ => new { shipped = "", bqty = "", notes = "" })),
                    bolParse = (phaseNo >= 6), bolFile = ""
                }, J);
                // Only receipts within the last 45 days go into the warehouse activity log.
                if (bay == "" && cost > 0 && day > T.AddDays(-45))
                    whLog.Add(new { at = Stamp(At(day, 8, 30)), by = "Warehouse · Sal", a = "recv",
                        what = $"Received {bqty} {bunit} · {cat.Split(',')[0]} · {vendor} PO-{po0 + k}",
                        job = new { id = jobId, bidTag, name = p.Name } });
            }
        }
        // a payable to each material vendor for the order (Bills to pay)
        foreach (var tv in vendTotals)
        {
            var vendor = tv.Key;
            // The invoice adds 8.25% to the vendor total. Example: 1000.00 becomes 1082.50.
            decimal invAmt = R2(tv.Value * (decimal)1.0825);
            var invDate = Past(Work(p.Start.AddDays(-5)));
            if (phaseNo == 3) invDate = Past(Work(T.AddDays(-8)));
            // The bill counts as paid from phase 7, or once 23 days have passed since the invoice.
            bool paid = phaseNo >= 7 || invDate.AddDays(23) < T;
            // The invoice number joins the vendor's uppercase letters with 61000 plus 17 times the
            // current bill count.
            billsAll.Add(new
            {
                id = Uid(), kind = "vendor", vendor, vendorInvoice = $"{new string(vendor.Where(char.IsUpper).ToArray())}-{61000 + billsAll.Count * 17}",
                jobId, date = Iso(invDate), due = Iso(invDate.AddDays(30)), amount = invAmt, memo = "Material · " + p.Name.Split('–')[0].Trim(),
                pays = paid
                    ? new object[] { new { id = Uid(), date = Iso(Past(Work(invDate.AddDays(27)))), amount = invAmt, method = "ACH", refCheck = "ACH " + Iso(Past(invDate.AddDays(27))).Replace("-", ""), cleared = "lorrazo", by = ME, at = Stamp(At(Past(invDate.AddDays(27)), 10)) } }
                    : Array.Empty<object>(),
                reten = 0,
                log = new[] { new { at = Stamp(At(invDate, 9)), by = ME, what = $"Bill entered · {invAmt:C}" } }
            });
        }
        // closed jobs: one leftover line goes back into stock
        if (phaseNo >= 10)
        {
            // This takes the first main row with a positive quantity. When none exists, the
            // default tuple has a null line and nothing is added to stock.
            var leftover = rows.FirstOrDefault(r => r.Bay == "" && r.Qty > 0);
            if (leftover.L != null)
            {
                // The width depends on the unit: 14 for sy, 120 for lf, 96 otherwise. Only sf
                // stock gets a carton note.
                stock.Add(new
                {
                    id = Uid(), product = leftover.Product.Split('–')[0].Trim(), brand = "", width = leftover.Unit == "sy" ? 14 : leftover.Unit == "lf" ? 120 : 96,
                    unit = leftover.Unit.ToUpperInvariant(), carton = leftover.Unit == "sf" ? "4 cartons" : "",
                    bin = $"A{4100 + p.N * 13 + 1}", bay = "Bay 4", shrinkage = "", lastJob = new { id = jobId, bidTag, name = p.Name },
                    lastUsed = Iso(closed), rebuyCost = leftover.Cost,
                    status = "avail",
                    log = new[] { new { at = Iso(closed), by = "Warehouse · Sal", what = "Back from " + p.Name + " (crew)" } }
                });
            }
        }

        ord["install"] = Iso(p.Start);
        ord["crew"] = crewName;
        ord["truck"] = p.Crew == "A" ? "Truck 1" : "Truck 2";
        if (phaseNo >= 8) { ord["loadedAt"] = Iso(AddWork(p.Start, -1)); ord["delivered"] = Iso(p.Start); }
        d.Extra["wh.job"] = ord.ToJsonString();
        d.Extra["wh.at"] = Stamp(At(closed, 15));
        // The order-sheet JSON carries an empty pos array alongside the per-line entries.
        d.Extra["ord.job"] = new JsonObject { ["pos"] = new JsonArray(), ["lines"] = os }.ToJsonString();
        d.Extra["ord.at"] = Stamp(At(closed, 15));

        // ---- jc.list ------------------------------------------------------------------
        d.Set("ml.ordered_by", p.Sm);
        d.Set("wo.w.date", Mdy(p.Start));
        d.Set("wo.w.truck", p.Crew == "A" ? "Truck 1" : "Truck 2");
        // The site contact uses the GC contact's first word, followed by the super's name and
        // phone.
        d.Set("wo.w.site", $"{g.Contact.Split(' ')[0]} / super {g.Super} {g.SuperPhone}");
        var lost = new List<object>();
        // Lost-time units exist only mid-install (two entries, the second twice the first) or at
        // punch (one of 95).
        if (phaseNo == 6) { int u = p.N % 2 == 0 ? 45 : 30; lost.Add(new { date = Iso(Past(T.AddDays(-8))), units = u / 2, by = ME });
            lost.Add(new { date = Iso(Past(T.AddDays(-1))), units = u, by = ME }); }
        if (phaseNo == 7) lost.Add(new { date = Iso(Past(finishDate)), units = 95, by = ME });
        var extra = new List<object>();
        // Crew name must contain a "·" separator, because entryCrew reads the part after it.
        if (phaseNo == 6 && p.Detailed)
            extra.Add(new
            {
                id = Uid(), itemNo = "EW-001", date = Iso(Past(T.AddDays(-3))), what = "Grind high spots at the elevator lobby (super's direction)",
                crewSize = 6, by2 = crewName, hours = 85, amount = R2((decimal)667.75),
                who = new { name = g.Super, gc = p.Gc, role = "Superintendent", at = Stamp(At(Past(T.AddDays(-3)), 15)) },
                entered = "inv", entryCrew = crewName.Split('·')[1].Trim(), at = Stamp(At(Past(T.AddDays(-3)), 15))
            });
        // Accepted and submitted change orders are keyed co1 to co4 by their exact name. Any other
        // name throws a KeyNotFoundException, and two with the same name make ToDictionary throw.
        var coRecord = p.Cos.Where(c => c.Status is "Accepted" or "Submitted")
            .ToDictionary(c => $"co{new Dictionary<string, int> { ["Alternate #1"] = 1, ["Alternate #2"] = 2, ["Change Order #1"] = 3, ["Change Order #2"] = 4 }[c.Name]}",
                c => (object)new
                {
                    name = c.Name, reason = c.Reason, status = c.Status, amount = R2(c.Amount), entered = Iso(c.DateSent),
                    rejectNote = c.RejectNote, worktype = c.Worktype, yourmarkup = c.Yourmarkup,
                    markups = c.Markups.Select(x => new { name = x.Name, type = x.Type, value = x.Value, amt = x.Amount }).ToList(),
                    sub = c.Subs.Select(x => new { name = x.Name, own = x.Own, cost = x.Cost, markup = x.Markup, amt = x.Amount }).ToArray()
                });
        // The closed block is written only when the project has a close date, even though the
        // stamps use the fallback date.
        d.Extra["jc.list"] = JsonSerializer.Serialize(new
        {
            entries, extra, tickets = Array.Empty<object>(), lost,
            closed = p.Closed.HasValue ? new { date = Iso(closed), by = ME } : null,
            cos = coRecord
        }, J);
        d.Extra["jc.at"] = Stamp(At(closed, 17));

        // ---- jn.list (notes) ----------------------------------------------------------
        var notes = new List<object> { new { id = Uid(), at = Stamp(At(p.Award, 14)), kind = "call", text = $"{g.Contact} called: we got the job. Contract on the way.", by = ME } };
        // Notes build up with phase: the award call always, a site walk from phase 4, the install
        // booking from phase 5, and the close and hold notes when those apply.
        if (phaseNo >= 4) notes.Add(new { id = Uid(), at = Stamp(At(Past(p.Start.AddDays(-10)), 10)), kind = "visit", text = "Site walk with the super. Slab is clean; moisture tests scheduled.", by = ME });
        if (phaseNo >= 5) notes.Add(new { id = Uid(), at = Stamp(At(Past(p.Award.AddDays(12)), 9)), kind = "auto", text = $"Install booked: {Mdy(p.Start)} ({p.InstallDays} work days) · {crewName}", by = ME });
        if (p.Closed != null) notes.Add(new { id = Uid(), at = Stamp(At(closed, 16)), kind = "auto", text = "Job closed in Job costs", by = ME });
        if (p.Phase == "hold") notes.Add(new { id = Uid(), at = Stamp(At(Past(T.AddDays(-6)), 10)), kind = "call", text = p.Hold, by = ME });
        var todos = new List<object>();
        if (phaseNo == 6 && p.Detailed && p.N % 2 == 0)
            todos.Add(new { id = Uid(), text = "Confirm the next floor release with the super", due = Iso(Work(T.AddDays(2))), owner = ME, at = Stamp(At(Past(T.AddDays(-2)), 9)), by = ME });
        // The notes are anonymous objects, so the sort reads at through dynamic access and puts
        // the newest first.
        d.Extra["jn.list"] = JsonSerializer.Serialize(new { notes = notes.OrderByDescending(x => ((dynamic)x).at).ToList(), todos }, J);
        d.Extra["jn.at"] = Stamp(At(closed, 17));

        // ---- daily reports, punch list, completion -------------------------------------
        if (phaseNo == 6)
        {
            // Diary entries depend on phase: phase 6 logs a daily report and photos, phase 7 an
            // open punch walk, and phase 8 and above the closed punch list and job-done sign-off.
            Diary(At(Past(T.AddDays(-1)), 16, 40), "daily", "Daily report: " + crewName.Split('·')[1].Trim() + " +3, 8 hrs · installed main flooring, rooms 101–108", "done");
            Diary(At(Past(T.AddDays(-1)), 15, 10), "photo", "📷 3 photos · progress, corridor A", "done");
        }
        if (phaseNo == 7)
        {
            Diary(At(Past(finishDate.AddDays(1)), 14, 5), "punch", $"Punch list walk with {g.Super}: {3 + p.N % 3} open · base touch-ups, 2 tiles to replace, clean adhesive at door 112", "open");
            Diary(At(Past(finishDate), 16, 30), "daily", "Daily report: install complete, punch walk tomorrow", "done");
        }
        if (phaseNo >= 8)
        {
            Diary(At(Past(finishDate.AddDays(2)), 15, 20), "punch", "Punch list: 0 open · all items fixed", "done");
            Diary(At(Past(finishDate.AddDays(3)), 11), "jobdone", "Job done · signed by " + g.Super + " (Superintendent)", "done");
        }

        // ---- billing (progress drafts) --------------------------------------------------
        BuildBilling(p, d, mainR, basePrice, accepted, entries, extra, phaseNo, finishDate);

        // ---- tracking ------------------------------------------------------------------
        string[] order = { "contract", "subm", "order", "coming", "ready", "sched", "install", "punch", "bill", "ret", "done" };
        // Phase tracking uses the raw phase, so a held job is tracked as "hold", not as "order".
        string get = p.Phase == "hold" ? "hold" : p.Phase;
        // The date the job reached its current phase: the close date when done, install start when
        // installing, a few work days back for punch, and otherwise 1 to 3 work days before today.
        DateTime got = get == "done" ? closed : get == "install" ? Work(p.Start) : get == "punch" ? Past(WorkBack(T.AddDays(-(2 + p.N % 3)))) : AddWork(T, -(1 + p.N % 3));
        if (got < p.Award) got = p.Award;
        // A held job's history stops at index 2 ("order") before the hold entry is added. An
        // unknown phase gives IndexOf -1, which becomes 0.
        var grp = p.Phase == "hold" ? 2 : Math.Max(0, Array.IndexOf(order, get));
        var hist = new List<object>();
        for (int g2 = 0; g2 <= grp; g2++)
        {
            // Earlier steps are spaced evenly between award and got at fractions of grp + 1.
            // Example: grp 3 over a 40-day span puts steps at days 0, 10 and 20, and the last at
            // got.
            var gd = g2 == grp ? got : p.Award.AddDays((got - p.Award).TotalDays * g2 / Math.Max(1, grp + 1));
            hist.Add(new { at = Stamp(At(gd, 9, 30)), group = order[g2], by = "App", note = g2 == grp ? "" : "Moved on" });
        }
        if (p.Phase == "hold") hist.Add(new { at = Stamp(At(Past(T.AddDays(-6)), 10)), group = "hold", by = ME, note = p.Hold });
        phTrack[jobId] = new { group = get, since = Iso(get == "hold" ? Past(T.AddDays(-6)) : got), history = hist };
        if (p.Phase == "hold")
            phSets[jobId] = new { status = "hold", group = "hold", reason = p.Hold, expected = "School board budget vote", expectedDate = Iso(Work(T.AddDays(21))), by = ME, at = Stamp(At(Past(T.AddDays(-6)), 10)) };

        // A line of the job's Office Checklist (the order sheet register): its status, day and who set it.
        void Reg(int row, string status, DateTime when)
        {
            // Each call writes status, date and initials for one row. Calling again with the same
            // row overwrites all three.
            d.Set($"wo.o.ck{row}.status", status);
            d.Set($"wo.o.ck{row}.date", Mdy(Past(when)));
            d.Set($"wo.o.ck{row}.by", Ini);
        }

        // An entry of the job diary (the field log): daily reports, photos, punch walks, job done.
        void Diary(DateTime at, string kind, string text, string status) =>
            fldLog.Add(new { id = Uid(), at = Stamp(at), kind, text, status, by = crewName,
                job = new { id = jobId, bidTag, name = p.Name } });

        // A cost in the job costs: what it cost us, who pays it ("our", or "bill" to the GC at the billed amount).
        void Out(string kind, DateTime when, string what, decimal amount, string pays, string? note, string? by, decimal? bill, string? reference) =>
            entries.Add(new { id = Uid(), kind, date = Iso(Past(when)), what, amount, ourCost = amount, pays, note,
                billAmt = bill, @ref = reference, at = Stamp(At(Past(when), 16)), by = by ?? ME });

        // The installer of that name.
        Person PersonOf(string name) => people.First(x => x.name == name);
    }
}
