/*
 * Seeds a demo user's sales data by walking the built projects oldest first and saving one
 * bid-board record per project into settings. Along the way it runs the estimate calculator on
 * each project's change orders, and also on the main estimate for won jobs, to fill per-quote
 * sales, profit and change-order maps. Those maps, a revenue target and a commission setup are
 * saved as one prefs object, followed by a fixed list of leads, one of which links to the earliest
 * draft. The helpers below draw cell grids onto Letter-size PDF pages, format amounts and
 * feet-inches, and pick a takeoff file name and report builder from a project's takeoff source.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    void SalesData()
    {
        // Used as EstimatorKey on every bid the user takes in house.
        var id = "u" + me.Id.ToString("N");
        // Every bid gets this same value as its Changed time.
        stamp = At(T, 8, 0).ToString("yyyy-MM-ddTHH:mm:ss", IC);
        var qs = new System.Text.Json.Nodes.JsonObject();
        var profit = new System.Text.Json.Nodes.JsonObject();
        var cosOut = new System.Text.Json.Nodes.JsonObject();
        decimal wonOurs = 0; int boardN = 0, j0 = 0;
        // Order matters here: j0 counts drafts in creation order, so the board column, the High
        // priority and the one sent-out bid all depend on it.
        foreach (var (r, doc) in built.OrderBy(b => b.p.Created))
        {
            var head = doc.Header;
            var qid = doc.Id;
            var boardDue = head.BidDueDate ?? r.Due;
            var draft = r.Status == "Draft";
            // Drafts cycle through DraftBoard by j0, which is incremented after use; non-drafts
            // always land in "Completed".
            var board = draft ? DraftBoard[j0++ % DraftBoard.Length] : "Completed";
            // j0 is already incremented, so this is the second draft in creation order, while
            // Priority's j0 == 1 test marks the first one.
            var sent = draft && j0 == 2;                                     // one out to bid
            // A walk date is set only for drafts whose due date minus six days still falls after
            // T.
            var walk = draft && boardDue.AddDays(-6) > T ? (DateTime?)Work(boardDue.AddDays(-6)) : null;
            var bid = new BidBoard.Bid
            {
                Id = qid,
                No = r.Init + "-" + head.BidNumber,
                Initials = r.Init,
                Sales = r.Sm,
                Project = head.Project ?? r.Name,
                Location = head.Location + ", " + head.City,
                BuildingType = r.Kit switch
                {
                    "school" => "School", "medical" => "Medical", "retail" => "Retail",
                    "multifamily" => "Multifamily", "fitness" => "Fitness", "church" => "Church",
                    _ => "Office",
                },
                Size = $"{r.Sf:N0} sf",
                Gc = r.Gc,
                Contact = head.Contact,
                Phone = head.Phone,
                Email = head.Email,
                Due = Iso(boardDue), DueTime = "14:00",
                Walk = walk is null ? null : Iso(walk.Value), WalkTime = walk is null ? null : "09:00",
                Scope = "Flooring per plans and finish schedule: " + r.Sections,
                Sections = [.. r.Sections.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)],
                TakeoffBy = sent ? "company" : "house",
                Company = sent ? "LORRAZO Estimating Service" : null,
                Estimator = sent ? null : ME,
                EstimatorKey = sent ? null : id,
                SentBy = sent ? ME : null,
                Expected = draft ? Iso(Work(boardDue.AddDays(-3))) : null,
                Done = draft ? null : Iso(Past(r.Created.AddDays(4))),
                Status = sent ? "Sent" : board,
                Priority = draft && j0 == 1 ? "High" : null,
                Source = "bidwise", QuoteId = qid,
                Created = At(r.Created, 9, 0).ToString("yyyy-MM-ddTHH:mm:ss", IC),
                CreatedBy = r.Sm, Changed = stamp,
                Cos = [.. EstimateStore.Cos(doc).Select(c => new BidBoard.BidCo
                {
                    Kind = c.Suffix.Contains("ALT", StringComparison.OrdinalIgnoreCase) ? "Alt" : "CO",
                    No = ApiHost.CoNo(c.Suffix, c.N),
                    Name = Regex.Replace(c.Name, @"^\s*(?:Alternate|Change Order)\s*#\s*\d+\s*:\s*", ""),
                    Status = c.Status,
                })],
                Log =
                [
                    new BidBoard.LogLine { At = At(r.Created, 9, 0).ToString("yyyy-MM-ddTHH:mm:ss", IC), By = r.Sm, Kind = "add", Text = "Bid added" },
                    new BidBoard.LogLine { At = At(Past(r.Created.AddDays(1)), 10, 0).ToString("yyyy-MM-ddTHH:mm:ss", IC),
                        By = ME, Kind = sent ? "send" : "take",
                        Text = sent ? "Sent out to LORRAZO Estimating Service" : "Taken by " + ME },
                ],
            };
            // Only non-draft bids get a third log line, matching the Done date four days after
            // creation.
            if (!draft) bid.Log.Add(new BidBoard.LogLine { At = At(Past(r.Created.AddDays(4)), 15, 0).ToString("yyyy-MM-ddTHH:mm:ss", IC), By = ME, Kind = "status", Text = "Takeoff complete" });
            // Each bid is stored under its own key, "bb.b." plus the quote id in "N" form,
            // serialized with ApiHost.Json.
            core.Settings.Set("bb.b." + qid.ToString("N"), JsonSerializer.Serialize(bid, ApiHost.Json));
            // Counts completed bids due in T's year; the count drives bidGoal below.
            if (boardDue.Year == T.Year && !draft) boardN++;
            var qidS = qid.ToString();
            var lkSd = core.RateLookup(doc.Get("mdr.set"));
            // A "Yes" tax-exempt header forces a zero tax rate; null passes no override to the
            // calculator.
            var taxSd = head.TaxExempt == "Yes" ? (decimal?)0 : null;
            // One result per change order, in doc.ChangeOrders order, which the N - 1 lookup below
            // relies on.
            var coResults = doc.ChangeOrders.Select(c => Lorrazo.Calc.EstimateCalculator.Calculate(c, lkSd, taxSd)).ToList();
            var cos = new System.Text.Json.Nodes.JsonArray();
            // Each entry is paired by its N with coResults[N - 1]; ElementAtOrDefault yields null
            // instead of throwing when N falls outside the list.
            foreach (var cInfo in EstimateStore.Cos(doc)) cos.Add(ApiHost.SdCoEntry(cInfo, coResults.ElementAtOrDefault(cInfo.N - 1)));
            // Quotes without change orders get no key in the cos map.
            if (cos.Count > 0) cosOut[qidS] = cos;
            if (r.Status == "Won")
            {
                var sub = Lorrazo.Calc.EstimateCalculator.Calculate(doc.Main, lkSd, taxSd);
                var inp = ApiHost.SalesInputs(doc, sub, coResults);
                qs[qidS] = inp.Item1;
                // A fraction becomes a percent, e.g. 0.2345 gives 23.45; no profit entry is
                // written when Item2 is null.
                if (inp.Item2 is { } p) profit[qidS] = Math.Round(p * 100, 10);
                // Only wins awarded in T's year, including their change orders, count toward the
                // target.
                if (r.Award.Year == T.Year) wonOurs += EstimateStore.TotalWithCo(doc);
            }
        }

        // The target is 120% of this year's won total, rounded up to the next 100,000, with a
        // floor of 500,000: 1,234,567 × 1.2 = 1,481,480.4, which rounds up to 1,500,000.
        var target = Math.Max(500000, Math.Ceiling(wonOurs * 1.2m / 100000) * 100000);
        var com = new System.Text.Json.Nodes.JsonObject
        {
            ["system"] = "TierIncentive", ["type"] = "Margin",
            ["tiers"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonNode[] { new System.Text.Json.Nodes.JsonArray(1, 0), new System.Text.Json.Nodes.JsonArray(15, 1), new System.Text.Json.Nodes.JsonArray(18, 1.35), new System.Text.Json.Nodes.JsonArray(21, 1.45), new System.Text.Json.Nodes.JsonArray(25, 1.55) }),
            ["perJob"] = 5, ["perGp"] = 25, ["shopCut"] = 10, ["split"] = 50,
            ["draw"] = true, ["drawAmt"] = 2500, ["drawStart"] = $"{T.Year}-01",
        };
        // bidGoal is 125% of boardN rounded up to a multiple of 5, never below 40: boardN 37 gives
        // 46.25, which becomes 50, while boardN 10 gives 12.5, which becomes 15 and is then raised
        // to 40.
        var prefs = new System.Text.Json.Nodes.JsonObject
        {
            ["target"] = target,
            ["bidGoal"] = Math.Max(40, (int)(Math.Ceiling(boardN * 1.25 / 5.0) * 5)),
            ["sub"] = qs, ["profit"] = profit, ["cos"] = cosOut, ["com"] = com,
        };
        // Saved with me.Id, as the leads are below.
        core.Settings.Set("sl.prefs", prefs.ToJsonString(), me.Id);

        // The earliest-created draft becomes the converted lead's bid; it is null when no project
        // is a draft.
        var converts = built.Where(b => b.p.Status == "Draft").OrderBy(b => b.p.Created).Select(b => b.d).FirstOrDefault();
        // Cleared before the Lead calls below; this list is what gets serialized at the end.
        leads = [];
        no = 0;
        Lead("Meeting set", "Hot", "Referral", "Owner", "Lakeview Medical Partners",
            "Renee Calloway", "Facilities Director", "(916) 555-0161",
            "Lakeview Urgent Care – flooring refresh", "Lakemont", "Sheet vinyl, Resilient base", "6,500 sf",
            85000, "Site walk with Renee", 2, "10:00",
            "Wants the urgent care floors done over two weekends. Asked for sheet vinyl with welded seams.", 9);
        Lead("Contacted", "Warm", "BuildingConnected / PlanHub", "GC", "Sunridge Builders",
            "Owen Pratt", "Estimator", "(209) 555-0148",
            "Sunridge Self Storage – office and restrooms", "Stonegate", "LVT, Ceramic / porcelain tile", "2,200 sf",
            28000, "Call back about the bid date", 0, "14:30",
            "Bid list is open. Owen will send the plans once the architect issues addendum 1.", 6);
        Lead("Quote asked", "Hot", "Repeat customer", "GC", "Northwind Builders",
            "Dana Whitfield", "Senior Project Manager", "(916) 555-0142",
            "Northwind Corporate Campus – Building D", "Maple Grove", "Carpet tile, LVT, Rubber", "18,000 sf",
            240000, "Send the bid invite to the estimator", 1, "09:00",
            "Same team as Building C. Dana wants our number before the GMP meeting.", 4);
        // The lead's project name follows the linked draft's header when there is one.
        var converted = Lead("Converted", "Warm", "Website", "Property manager", "Harbor Point Property Management",
            "Jasmine Holt", "Property Manager", "(510) 555-0177",
            converts?.Header.Project ?? "Harbor Point Lofts – common areas", "Riverbend", "Carpet tile", "4,800 sf",
            52000, null, null, null, "Converted to a bid on the Job Bid Board.", 20);
        // Without a draft the lead keeps its "Converted" status but carries no bid link or convert
        // log line.
        if (converts is not null)
        {
            converted.BidId = converts.Id;
            converted.BidNo = converts.Header.BidNumber;
            converted.Log.Add(new SalesLeads.LogLine { At = At(T.AddDays(-12), 9, 0).ToString("yyyy-MM-ddTHH:mm:ss", IC),
                Kind = "convert", Text = "Converted to bid " + converts.Header.BidNumber });
        }
        Lead("New", "Warm", "Trade show", "Architect", "Studio Meadowlark",
            "Ian Brooks", "Project Architect", "(916) 555-0193",
            "Meadowlark spec meeting – resilient options", "Maple Grove", "LVT, Rubber", "",
            null, "Email the product data sheets", 3, null,
            "Met at the CSI table top show. Wants rubber and LVT samples for a library job next spring.", 2);
        Lead("Contacted", "Cold", "Cold call", "Facility manager", "Pinecrest Unified School District",
            "Carla Mendes", "Maintenance Supervisor", "(209) 555-0110",
            "Summer work – gym and cafeteria", "Pinecrest", "Athletic flooring, VCT", "12,000 sf",
            120000, "Follow up after the board meeting", 21, null,
            "Budget is set in March. Carla asked us to check back after the board meeting.", 30);
        Lead("Meeting set", "Warm", "LinkedIn", "Interior designer", "Willowtree Interiors",
            "Tessa Lin", "Principal Designer", "(510) 555-0136",
            "Willowtree – boutique hotel lobby", "Oak Hollow", "Wood, Carpet tile", "3,000 sf",
            65000, "Lunch and sample review", 5, "12:00",
            "Picking between engineered oak and LVT for the lobby. Bring both sample boards.", 11);
        // Why is set on the returned lead after the call.
        Lead("Not a fit", "Cold", "Walk-in / call-in", "Other", "Fairview Ridge HOA",
            "Doug Nash", "Board President", "(916) 555-0129",
            "Clubhouse carpet – 900 sf", "Fairview Ridge", "Carpet tile", "900 sf",
            6000, null, null, null, "Too small for our crews this season.", 40).Why = "Too small";
        // Serialized with J, not with the ApiHost.Json options used for bids.
        core.Settings.Set("sl.leads", JsonSerializer.Serialize(leads, J), me.Id);
    }

    /// <summary>
    /// pages holds rows of cells; each cell is placed at an absolute spot on the page rather than
    /// through flowing layout.
    /// </summary>
    static byte[] Report(List<List<List<Cell>>> pages, string title, string? creator = null, string? planSvg = null)
    {
        // The license has to be set before Document.Create is used.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        return QuestPDF.Fluent.Document.Create(doc =>
        {
            foreach (var (rows, pi) in pages.Select((r, i) => (r, i)))
            {
            // A row's height comes from its largest font size; an empty row counts as size 6 so it
            // still adds a gap.
            var spans = rows.Select(r => r.Count == 0 ? 6 : r.Max(c => c.Fs)).ToList();
            doc.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.Letter);
                page.Margin(0);
                page.DefaultTextStyle(t => t.FontFamily("Arial", "Liberation Sans", "Segoe UI").FontColor("#111111"));
                page.Content().Layers(L =>
                {
                    // The primary layer gives the page a fixed 780-point height, and all other
                    // layers sit on top of it.
                    L.PrimaryLayer().Height(780);
                    // Rows start 26 points down from the top edge, since the page has no margin.
                    var y = 26.0;
                    foreach (var (r, i) in rows.Select((r, i) => (r, i)))
                    {
                        foreach (var c in r)
                        {
                            // X is a fraction of the 612-point Letter width, so X 0.5 starts at
                            // 306; Unconstrained lets the text run past the layer's bounds.
                            var l = L.Layer().TranslateX((float)(c.X * 612)).TranslateY((float)y).Unconstrained()
                                     .Text(c.T).FontSize(c.Fs);
                            if (c.B) l.Bold();
                        }
                        // The next row starts 1.55 times this row's span lower, e.g. 15.5 points
                        // for size-10 text.
                        y += spans[i] * 1.55;
                    }
                    // The plan is drawn only on the last page, below its last row.
                    if (planSvg is not null && pi == pages.Count - 1)
                    {
                        // The plan gets the space left above 760 minus a 20-point gap, but at
                        // least 200: y 400 leaves 340, while y 600 would leave 140 and is raised
                        // to 200.
                        L.Layer().TranslateX(40).TranslateY((float)(y + 10)).Width(532).Height((float)Math.Max(200, 760 - y - 20)).Svg(planSvg);
                    }
                });
            });
            }
        }).WithMetadata(new() { Title = title, Creator = creator ?? "", Producer = creator ?? "" }).GeneratePdf();
    }
    /// <summary>
    /// Invariant grouping with two decimals, e.g. 1234.5 becomes "1,234.50".
    /// </summary>
    static string N2(decimal v) => v.ToString("#,0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Inches are rounded, so a value near a whole foot carries up: 10.96 feet gives 11.52, which
    /// rounds to 12 inches and becomes "11'". 10.5 feet gives "10'6\"".
    /// </summary>
    static string Ft(decimal feet) { int f = (int)Math.Floor(feet); int i = (int)Math.Round((feet - f) * 12); if (i == 12) { f++; i = 0; } return i == 0 ? f + "'" : f + "'" + i + "\""; }

    // A seeded takeoff as the system has it: the file it would have come in as.
    // Null for the ones that are never supposed to be here.
    (string name, byte[] data)? TakeoffFor(Proj p)
    {
        // The report date is set one day before the project was created, passed through WorkBack
        // and Past.
        var dt = Past(WorkBack(p.Created.AddDays(-1)));
        var name = TakeoffName(p);
        // A null name means no file, so the switch's default branch is reached only for
        // "floorright".
        return name is null ? null : (name, p.Takeoff switch
        {
            "callidus" => CallidusReport(p, dt),
            "rfms" => RfmsReport(p, dt),
            "msq" => MsqReport(p, dt),
            _ => FloorRightReport(p, dt),
        });
    }
    /// <summary>
    /// Returns null for any takeoff value other than the four known ones.
    /// </summary>
    static string? TakeoffName(Proj p)
    {
        // The site is the part of the name before the first en dash, e.g. "Harbor Point Lofts –
        // common areas" gives "Harbor Point Lofts"; a name without a dash is used whole.
        var site = p.Name.Split('–')[0].Trim();
        return p.Takeoff switch
        {
            "callidus" => site + " - Callidus Summary Report.pdf",
            "rfms" => site + " - RFMS Measure Proposal.pdf",
            "msq" => site + " - Measure Square Summary.pdf",
            "floorright" => site + " - FloorRight Takeoff.pdf",
            _ => null,
        };
    }
}
