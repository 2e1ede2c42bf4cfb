/*
 * Builds the demo's sample PDFs and job-preparation records, and dates its projects. One generic
 * renderer, Doc, lays out every PDF with QuestPDF: a header row, paragraphs, an optional table and
 * drawing, and a footer. The typed builders only fill that layout from project, contractor and
 * change-order data. JobPrep reads the won entries of built and hands three dictionaries to Set.
 * Dates fills in a project's dates from its status, or from its phase for projects that get an
 * award and start date.
 */
using Lorrazo.Contracts;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    /* ------------------------------------------------------------------ Sample documents -- */
    /// <summary>
    /// Builds one letter-size sample PDF: a company header, paragraphs, an optional table,
    /// an optional drawing and a footer.
    /// </summary>
    private static byte[] Doc(string company, string companyLine, string title, string sub,
        IEnumerable<string> paras, IEnumerable<string[]>? table = null, string? footer = null, string? svg = null)
    {
        // The license is set on every call, before Document.Create, because QuestPDF refuses to
        // generate a document until a license type is chosen.
        QuestPDF.Settings.License = LicenseType.Community;
        // A single page definition is used. Content longer than one letter page flows onto more
        // pages, and QuestPDF repeats the header and footer on each one.
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.Letter);
            page.Margin(46, Unit.Point);
            page.DefaultTextStyle(t => t.FontSize(9.5f).FontFamily("Arial", "Liberation Sans", "Segoe UI").FontColor("#1a1a1a"));

            // The header is a row: the company name and line fill the flexible left item, and the
            // title and subtitle sit right-aligned in a fixed 220 pt column.
            page.Header().BorderBottom(1.5f, Unit.Point).BorderColor("#333").PaddingBottom(6, Unit.Point).Row(r =>
            {
                r.RelativeItem().Column(c => { c.Item().Text(company).FontSize(13).Bold(); c.Item().Text(companyLine).FontSize(8).FontColor("#555"); });
                r.ConstantItem(220, Unit.Point).AlignRight().Column(c => { c.Item().AlignRight().Text(title).FontSize(12).Bold(); c.Item().AlignRight().Text(sub).FontSize(8.5f).FontColor("#555"); });
            });

            page.Content().PaddingTop(14, Unit.Point).Column(c =>
            {
                c.Spacing(7, Unit.Point);
                // Each paragraph becomes its own column item, so the 7 pt spacing set above
                // separates them.
                foreach (var p in paras) c.Item().Text(p);

                if (table != null)
                {
                    // The rows are materialized so the first row can be read twice. That row is
                    // the header: it sets the column count and is shaded and bolded, so the table
                    // needs at least one row.
                    var rows = table.ToList();
                    c.Item().PaddingTop(4, Unit.Point).Table(tb =>
                    {
                        tb.ColumnsDefinition(cd =>
                        {
                            // With more than two columns the first gets weight 3 and the rest
                            // weight 1. Three columns split 3:1:1, giving the first 60% of the
                            // width; two columns split evenly.
                            for (int i = 0; i < rows[0].Length; i++) cd.RelativeColumn(i == 0 && rows[0].Length > 2 ? 3 : 1);
                        });
                        // Cells are added one after another and the table wraps them by column
                        // count. Every row must therefore have as many cells as the header, or
                        // later cells shift into the wrong columns. i is the row index, and row 0
                        // is the header.
                        foreach (var (cells, i) in rows.Select((x, i) => (x, i)))
                            foreach (var cell in cells)
                            {
                                var x = tb.Cell().BorderBottom(0.5f, Unit.Point).BorderColor("#bbb")
                                    .Background(i == 0 ? "#eceff1" : "#ffffff").Padding(4, Unit.Point).Text(cell).FontSize(8.5f);
                                if (i == 0) x.Bold();
                            }
                    });
                }

                // The drawing gets a fixed 380 pt height whatever its own size.
                if (svg != null) c.Item().PaddingTop(6, Unit.Point).Height(380, Unit.Point).Svg(svg);
            });

            page.Footer().Row(r =>
            {
                // A null footer falls back to the stock demo disclaimer.
                r.RelativeItem().Text(footer ?? "Sample document · LORRAZO BidWise Demo · names and products are made up").FontSize(7).FontColor("#888");
                // The page number is rendered per page, in the same small grey style as the footer
                // text.
                r.ConstantItem(60, Unit.Point).AlignRight().Text(x => { x.Span("Page ").FontSize(7).FontColor("#888"); x.CurrentPageNumber().FontSize(7).FontColor("#888"); });
            });
        })).GeneratePdf();
    }

    /// <summary>
    /// The phone suffix is 30 + p.Arch, padded to two digits, so an Arch of 2 ends the number in
    /// 0132. The finish table and the PlanSvg drawing are the same for every project.
    /// </summary>
    private byte[] Plan(Proj p, string arch, DateTime day) => Doc(arch, $"Architect · {p.Town}, CA · (916) 555-01{30 + p.Arch:00}",
        "A-601 FINISH PLAN", $"{p.Name} · Issued for bid {day:MM/dd/yyyy}",
        new[] { $"Floor finishes per legend. Approximately {p.Sf:#,0} sf. Verify all dimensions in the field. See spec sections {p.Sections}." },
        new[] { new[] { "Tag", "Finish", "Where" }, new[] { "CPT-1", "Carpet tile, 24\" x 24\", quarter turn", "Offices, classrooms" },
            new[] { "LVT-1", "Luxury vinyl plank, 7\" x 48\"", "Corridors, break rooms" }, new[] { "T-1", "Porcelain tile, 12\" x 24\"", "Restrooms" },
            new[] { "RB-1", "Rubber cove base, 4\"", "Throughout" }, new[] { "TS-1", "Transition strip / reducer", "Finish changes" } }, svg: PlanSvg());

    /// <summary>
    /// Only the header varies with the section and project; the spec paragraphs are fixed text.
    /// Table, footer and drawing are passed as null.
    /// </summary>
    private byte[] Spec(Proj p, string arch, string sec) => Doc(arch, "Project Manual · Division 09 Finishes", "SECTION " + sec, SpecTitle(sec) + " · " + p.Name,
        new[] {
            "PART 1 – GENERAL. 1.1 Submittals: product data, two samples of each color, maintenance data. 1.2 Delivery: store materials in the area of installation at 65–85 °F for 48 hours before, during and after installation.",
            "1.3 Extra stock: furnish 2% of each product and color installed, in unopened cartons, labeled.",
            "PART 2 – PRODUCTS. 2.1 Basis of design as scheduled on A-601. Substitutions by RFI before bid only. 2.2 Adhesives and patching: as the flooring manufacturer recommends; low-VOC.",
            "PART 3 – EXECUTION. 3.1 Moisture testing: calcium chloride (ASTM F1869) or RH (ASTM F2170) one test per 1,000 sf, minimum three. Report results before installing.",
            "3.2 Preparation: fill cracks and level to 1/8\" in 10'. 3.3 Installation: per manufacturer; tight seams; base scribed and tight to the floor. 3.4 Protection: protect finished floors until Substantial Completion." }, null, null, null);

    /// <summary>
    /// Addendum 1 has its own two items. Every later number gets generic items whose RFI range runs
    /// from a*3 to a*3+4, so addendum 2 cites RFIs 6–10.
    /// </summary>
    private byte[] Addendum(Proj p, string arch, int a) => Doc(arch, "Addendum to the bid documents", $"ADDENDUM NO. {a}", $"{p.Name} · {AddendumDay(p, a):MM/dd/yyyy}",
        new[] {
            "This addendum forms part of the bid documents. Acknowledge it on the bid form.",
            a == 1 ? "Item 1: Sheet A-601 revised. Corridor finish changed from carpet tile to LVT-1. Add 4\" rubber base at the new LVT areas." : $"Item 1: Bid date unchanged. Answers to RFIs {a * 3}–{a * 3 + 4} attached.",
            a == 1 ? "Item 2: Section 09 65 19: moisture mitigation is an alternate (Alternate #2), not base bid." : "Item 2: Restroom tile color changed to Mist. No change in quantity." }, null, null, null);

    /// <summary>
    /// The GC's name, address and phone head the page. The project's retainage percent is written
    /// into the work paragraph.
    /// </summary>
    private byte[] Contract(Proj p, Gc g, string po) => Doc(g.Name, $"{g.Address}, {g.City} · {g.Phone}",
        "SUBCONTRACT AGREEMENT", "No. " + po + " · " + p.Name, new[] {
            "Subcontractor: Demo Flooring Company, 100 Sample Way, Suite 5, Maple Grove, CA 95999.",
            $"Work: Division 09 flooring per the plans, specifications and addenda, and the subcontractor's proposal. Retainage: {p.Ret}%. Billing by the 25th of each month on the GC's pay application form.",
            "Insurance: certificate naming the GC and Owner as additional insured before mobilizing. Lien waivers with each payment request.",
            $"Signed for {g.Name}: {g.Contact}, {g.Title}          Signed for Demo Flooring Company: Mark Delgado, Estimator" }, null, null, null);

    /// <summary>
    /// The second paragraph depends on whether co.Status is exactly "Accepted". The table is a
    /// fixed header row followed by one row per change-order line, with Qty formatted by the "#,0"
    /// pattern.
    /// </summary>
    private byte[] ChangeOrder(Proj p, Gc g, CoSpec co, string po) => Doc(g.Name, g.Address + ", " + g.City,
        co.Name.ToUpperInvariant(), "Subcontract " + po + " · " + p.Name,
        new[] { co.What, co.Status == "Accepted" ? $"Approved and signed by {g.Contact}, {g.Title}." : "Pricing sent to the GC. Waiting for the signed change order." },
        new[] { new[] { "Item", "Qty", "Unit" } }.Concat(co.Lines.Select(l => new[] { l.Item, l.Qty.ToString("#,0", IC), l.Unit })), null, null);

    /// <summary>
    /// Weeks w = 0, 1, 2 pass offsets -5, 0 and 5 to AddWork from p.Start. Only the middle week
    /// lists CompanyName as the trade; the other two list "Others".
    /// </summary>
    private byte[] LookAhead(Proj p, Gc g) => Doc(g.Name, "Superintendent " + g.Super + " · " + g.SuperPhone,
        "3-WEEK LOOK-AHEAD", p.Name, new[] { "Trades confirm crew size the Friday before. Call the super with any conflicts." },
        new[] { new[] { "Week of", "Area", "Trade" } }
            .Concat(Enumerable.Range(0, 3).Select(w => new[] { AddWork(p.Start, w * 5 - 5).ToString("MM/dd"), w == 0 ? "Paint touch-up, ceiling grid" : w == 1 ? "Flooring: all areas" : "Punch, final clean", w == 1 ? CompanyName : "Others" })), null, null);

    /// <summary>
    /// The day is written with its weekday name; the report body is the same for every project.
    /// </summary>
    private byte[] Daily(Proj p, DateTime day) => Doc(CompanyName, "Field report", "DAILY REPORT", $"{p.Name} · {day:dddd MM/dd/yyyy}", new[] {
        "Crew on site 7:00 AM – 3:30 PM. Weather inside: 70 °F, slab dry to the touch.",
        "Work done: installed flooring in the next area per the finish plan; base in finished rooms. Material on site checked against the delivery ticket.",
        "Issues: none holding up the work. Photos are in the Job Folder." }, null, null, null);

    /// <summary>
    /// The punch table has a fixed header and three fixed items; only the GC's superintendent and
    /// project name vary.
    /// </summary>
    private byte[] Punch(Proj p, Gc g) => Doc(g.Name, "Superintendent " + g.Super, "PUNCH LIST · FLOORING", p.Name,
        new[] { "Walked with the super. Items for the flooring trade:" },
        new[] { new[] { "#", "Location", "Item" }, new[] { "1", "Room 104", "Base gap at the door frame" },
            new[] { "2", "Corridor B", "Transition strip loose at the restroom door" }, new[] { "3", "Break room", "Clean adhesive off the LVT at the sink" } }, null, null);

    /// <summary>
    /// Job preparation records for three won jobs: site rules, subcontractors with their
    /// status, and what each subcontractor is paid.
    /// </summary>
    private void JobPrep()
    {
        // Only entries whose project status is "Won" can be picked up by tag below.
        var won = built.Where(b => b.p.Status == "Won").ToList();
        (Proj P, EstimateDocument M)? Awarded(string tag)
        {
            // The first won entry with a matching tag wins. A null result makes the matching
            // section below be skipped.
            foreach (var b in won) if (b.p.Tag == tag) return b;
            return null;
        }
        // Material keys: the start of the id of each priced, described line.
        List<string> Keys(EstimateDocument m, int skip, int n) => m.Main.Lines
            .Where(l => !l.IsEmpty && !l.IsSubLine && l.Qty is > 0 && !string.IsNullOrWhiteSpace(l.Description))
            .Skip(skip).Take(n).Select(l => l.Id.ToString("N")[..10]).ToList();
        // All three maps are keyed so other records can join them. Jobs and pay use the estimate
        // id, rules use the lowercased GC name, and the inner maps use the same "s:" sub ids as
        // the subs arrays.
        var jobs = new Dictionary<string, object?>();
        var rules = new Dictionary<string, object?>();
        var pay = new Dictionary<string, object?>();

        // Scheduled job: site rules for its GC and one sub, confirmed and supplied.
        if (Awarded("sched") is { } sched)
        {
            var g = G(sched.P.Gc);
            // The rules are stored per GC rather than per job, so another job for the same GC
            // would find them. Submittals, inspection and closeout are left as empty strings.
            rules[sched.P.Gc.ToLowerInvariant()] = new
            {
                badge = "Sign in at the GC trailer, photo ID", ppe = "15 min orientation day one · hard hat, vest, glasses",
                hours = "7:00 AM – 3:30 PM, no weekends", parking = "Street parking only · deliveries at the side gate 7–9 AM",
                submittals = "", inspect = "", closeout = "", super = g.Super, superPhone = g.SuperPhone,
            };
            // subStatus and suppStatus reuse the sub id from subs. Their stamps fall three and
            // four days after the award, passed through Past and At.
            jobs[sched.M.Id.ToString()] = new
            {
                subs = new object[] { FullSub("s:pinecrest-carpet-installers", "Pinecrest Carpet Installers", "company", "Luis Navarro",
                    "carpet tile and rubber base", Keys(sched.M, 0, 2)) },
                subStatus = new Dictionary<string, object?> {
                    ["s:pinecrest-carpet-installers"] = new { stamp = Stamp(At(Past(sched.P.Award.AddDays(3)), 14, 40)), by = ME, email = "luis@pinecrestinstall.example", emailed = true, promisedOn = Iso(sched.P.Start) },
                },
                suppStatus = new Dictionary<string, object?> {
                    ["s:pinecrest-carpet-installers"] = new { stamp = Stamp(At(Past(sched.P.Award.AddDays(4)), 8, 15)), by = "Luis Navarro", how = "office" },
                },
            };
            // The pay entry for the same estimate carries the sub's amount and terms, plus a
            // written payment condition.
            pay[sched.M.Id.ToString()] = new Dictionary<string, object?> {
                ["s:pinecrest-carpet-installers"] = new { amount = 18450m, bill = new { }, terms = 10, condition = "Paid within 30 days after the GC pays us for the work" },
            };
        }

        // Contract job: two subs, each with its amount.
        if (Awarded("contract") is { } contract)
        {
            // Keys(m, 0, 3) and Keys(m, 3, 1) split the first four qualifying estimate lines:
            // lines one to three go to Pinecrest and line four to Oak Hollow.
            jobs[contract.M.Id.ToString()] = new
            {
                subs = new object[] {
                    FullSub("s:pinecrest-carpet-installers", "Pinecrest Carpet Installers", "company", "Luis Navarro", "carpet tile, LVT and rubber base", Keys(contract.M, 0, 3)),
                    FullSub("s:oak-hollow-hardwood", "Oak Hollow Hardwood", "sub", "Mike Sorensen", "wood stair treads and nosing", Keys(contract.M, 3, 1)),
                },
            };
            pay[contract.M.Id.ToString()] = new Dictionary<string, object?> {
                ["s:pinecrest-carpet-installers"] = new { amount = 21897m, bill = new { }, terms = 10, condition = "" },
                ["s:oak-hollow-hardwood"] = new { amount = 6480m, bill = new { }, terms = 10, condition = "" },
            };
        }

        // Job about to start: one sub, emailed and given the start date.
        if (Awarded("coming") is { } coming)
        {
            // The email stamp is taken from five days before T, not from the project's award date.
            jobs[coming.M.Id.ToString()] = new
            {
                subs = new object[] { FullSub("s:summit-sports-surfaces", "Summit Sports Surfaces", "sub", "Andrea Cole", "rubber flooring", Keys(coming.M, 0, 1)) },
                subStatus = new Dictionary<string, object?> {
                    ["s:summit-sports-surfaces"] = new { stamp = Stamp(At(WorkBack(T.AddDays(-5)), 10, 5)), by = ME, email = "andrea@summitsports.example", emailed = true, promisedOn = Iso(coming.P.Start) },
                },
            };
            pay[coming.M.Id.ToString()] = new Dictionary<string, object?> {
                ["s:summit-sports-surfaces"] = new { amount = 14500m, bill = new { }, terms = 10, condition = "" },
            };
        }
        // The three keys are written even when no tagged job was found, in which case the stored
        // dictionaries are empty.
        Set("jp.jobs", jobs);
        Set("jp.rules", rules);
        Set("acct.jpay", pay);
    }

    /* ------------------------------------------------------------------ Project mix and dates -- */
    private void Dates(Proj p, int k)
    {
        // aw and st are day offsets handed to D, and k is the project's index within its group.
        int aw, st; // days: award, start
        // The statuses listed here never reach an award, so they return early and leave Award and
        // Start untouched. Draft with k = 1 gets Created from D(-5) and Due from D(18).
        switch (p.Status)
        {
            case "Draft": p.Created = Work(D(-3 - k * 2)); p.Due = Work(D(14 + k * 4)); return;       // still estimating
            case "Sent": p.Created = Work(D(-24 - k * 3)); p.Due = WorkBack(D(-6 - k * 2)); return;   // bid submitted, waiting
            case "Follow-up": p.Created = Work(D(-44 - k * 5)); p.Due = WorkBack(D(-30 - k * 4)); return;
            case "Lost": p.Created = Work(D(-95 - k * 20)); p.Due = WorkBack(D(-80 - k * 20)); return;
            case "On Hold": p.Created = Work(D(-75)); p.Due = WorkBack(D(-60)); return;
        }
        (aw, st) = p.Phase switch
        {
            "contract" => (-4 - k * 2, 40 + k * 5),     // new award; contract and permit still needed
            "subm" => (-12 - k * 3, 34 + k * 4),        // waiting on a shop drawing
            "order" => (-20 - k * 3, 38 + k * 4),       // letters of intent issued, material on the way
            "coming" => (-35 - k * 4, 9 + k * 4),       // materials in, work about to START
            "ready" => (-45 - k * 3, 16 + k * 3),       // nothing left to buy, start day set
            "sched" => (-50 - k * 4, 4 + k * 3),        // work start scheduling
            "install" => (-60 - k * 10, k == 0 ? -12 : -3 - k), // installing now
            "punch" => (-80 - k * 5, -22 - k * 4),      // substantially complete, punch list done
            "bill" => (-100 - k * 8, -40 - k * 6),      // substantially complete, payment application out
            "ret" => (-170 - k * 20, -110 - k * 15),    // complete, retainage released
            "done" => (-230 - k * 60, -170 - k * 55),   // complete, paid in full
            _ => (-30, 45),                              // any other phase
        };
        // Phase "sched" with k = 1 gives aw = -54 and st = 7. A phase missing from the list falls
        // back to (-30, 45).
        p.Award = WorkBack(D(aw));                                       // GC award date
        p.Start = Work(D(st));                                           // work start
        // Only the first "sched" project overrides the computed start with three working days
        // after T.
        if (p.Phase == "sched" && k == 0) p.Start = AddWork(T, 3);       // the flagship job starts in 3 working days
        // For awarded projects, Due is derived backward from Award rather than from an offset: 15
        // + k days earlier, then passed through WorkBack. Created is 12 days before that Due.
        p.Due = WorkBack(p.Award.AddDays(-15 - k));                      // bid was due on this day
        p.Created = WorkBack(p.Due.AddDays(-12));
    }
}
