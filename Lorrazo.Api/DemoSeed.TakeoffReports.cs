/*
 * Builds demo takeoff report files for a seeded project, one method per report layout, and holds
 * the fixed lookup tables the seed data draws from. Each report method builds rows of positioned
 * Cell values in a local list. Local helper functions append item rows to that list in order. The
 * finished pages go to Report along with a title, a producer label and an optional drawing. Item
 * quantities are literals; only the project's name, address and contractor and the given day
 * change per call.
 */
using System.Globalization;
using System.Text.Json;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shared serializer options built from the web defaults, which use camel-case property names
    /// and match property names case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Pool of architect names, kept in a fixed order so the seed output is the same on every run.
    /// </summary>
    private static readonly string[] ARCH = { "Arbor & Lane Architects", "Studio Meadowlark", "Kestrel Design Group", "Bramble & Cole Architecture", "Northlight Partners" };
    private static readonly string[] DESIGNERS = { "Lauren Fisk Interiors (sample)", "Melanie Ortiz Design Studio", "Willowtree Interiors" };

    /// <summary>
    /// Vendor records give a category, name, account code, product line, payment terms, an integer,
    /// a contact, a status and an address. The statuses are mostly "Approved", with one "Pending
    /// approval" and one "On hold", so the data covers each state.
    /// </summary>
    private static readonly List<Vend> VENDORS = new()
    {
        new("Carpet & Underlayment", "Kestrel Mills Direct", "KMD-204417", "Carpet tile, planks, entry systems (Kestrel Mills)", "Net 30", 21, "Brian Kessler", "Approved", "Maple Grove, CA 95999"),
        new("Carpet & Underlayment", "Brightloom Carpet Supply", "BCS-88120", "Broadloom, pad, carpet sundries (Brightloom)", "2% 10, Net 30", 14, "Tina Morales", "Approved", "Oak Hollow, CA 95998"),
        new("Hard Surfaces", "Ridgeline Surfaces Distribution", "RSD-55031", "LVT, rigid core, VCT (Ridgeline, Tilecraft)", "Net 30", 10, "Sam Patel", "Approved", "Riverbend, CA 95997"),
        new("Hard Surfaces", "Corvane Commercial Sales", "CCS-30776", "Sheet vinyl, linoleum, weld rod (Corvane)", "Net 30", 14, "Erin Walsh", "Approved", "Pinecrest, CA 95996"),
        new("Hard Surfaces", "Tessera Rubber Co.", "TRC-11904", "Rubber sheet, tile, stair treads (Tessera)", "Net 30", 21, "Diego Ramos", "Approved", "Lakemont, CA 95995"),
        new("Hard Surfaces", "Timberway Wood Supply", "TWS-70215", "Engineered and solid wood flooring (Timberway)", "Net 30", 18, "Carla Jensen", "Pending approval", "Fairview Ridge, CA 95994"),
        new("Tile", "Halvard Tile Supply", "HTS-42288", "Porcelain, ceramic, setting materials (Halvard)", "Net 30", 12, "Victor Lin", "Approved", "Stonegate, CA 95993"),
        new("Misc", "Valley Base & Sundries", "VBS-19003", "Rubber base, transitions, adhesives, patch (Northbay, EdgeLine, GripLine, SmoothSet)", "Net 30", 5, "Ana Fuentes", "Approved", "Maple Grove, CA 95999"),
        new("Misc", "QuickShip Flooring Outlet", "QFO-0042", "Odd lots and close-outs", "COD", 3, "Ray Benson", "On hold", "Oak Hollow, CA 95998"),
    };

    /// <summary>
    /// Eight lowercase requirement keys, listed in a fixed order.
    /// </summary>
    private static readonly string[] ReqAll = { "package", "agreement", "w9", "license", "liability", "workers", "auto", "additional" };
    private static readonly string[] Bays = { "Bay 1 · A", "Bay 1 · B", "Bay 2 · A", "Bay 2 · C", "Bay 3 · A", "Bay 1 · D" };
    /// <summary>
    /// Board stage names used for draft items.
    /// </summary>
    private static readonly string[] DraftBoard = { "Taking Off", "Costing", "Prep", "New", "Revision" };
    private const decimal TX = 8.25m;

    /// <summary>
    /// Builds a crew member from a (name, flag, decimal) tuple and sets prev to that decimal plus
    /// 22. The level is "Foreman" when the flag is set, "Apprentice" when the decimal is under 30,
    /// and otherwise "Journeyman". appPct is null for a foreman or a value of 30 or more, 60 below
    /// 28, and 70 from 28 up to 30. For example, (…, false, 29m) gives Apprentice, appPct 70 and
    /// prev 51.
    /// </summary>
    Person CrewMember((string, bool, decimal) p) { var d = new Person(Uid(), p.Item1, p.Item2, p.Item3, 34) { prev = p.Item3 + 22m }; d.level = p.Item2 ? "Foreman" : p.Item3 < 30 ? "Apprentice" : "Journeyman"; d.appPct = p.Item2 || p.Item3 >= 30 ? null : (p.Item3 < 28 ? 60 : 70); return d; }
    /// <summary>
    /// Passes the fixed arguments 8 and 0 to PersonCost for every person.
    /// </summary>
    decimal DayCost(Person p) => PersonCost(p, 8, 0);

    // CALLIDUS style ("… - Summary Report.pdf"): company header, job header,
    // tile / roll / linear-foot items with area counts, plan total, footer;
    // page 2 = company header + scale note.
    private byte[] CallidusReport(Proj p, DateTime day)
    {
        // Turns a list of cells into one row; calling it with no cells gives an empty spacer row.
        static List<Cell> R(params Cell[] f) => f.ToList();

        // Keeps the part of the project name before the first en dash, so "Oak Library – Phase 2"
        // becomes "Oak Library". A name without an en dash is kept whole, trimmed.
        var b = p.Name.Split('–')[0].Trim();
        // Four header rows that start both pages, with the company block at the left and the job
        // name, date line and report label to the right. The date is formatted with the current
        // culture.
        var header = new List<List<Cell>>
        {
            R(new Cell(0.018, CompanyName, 9f, true), new Cell(0.74, b, 9f, true)),
            R(new Cell(0.018, "100 Sample Way, Suite 5", 8f, false), new Cell(0.7, $"{day:dd MMMM yyyy} : {b}", 8f, false)),
            R(new Cell(0.018, "Maple Grove, CA 95999", 8f, false)),
            R(new Cell(0.018, "(916) 555-0100", 8f, false), new Cell(0.856, "Summary Report", 8f, true)),
        };

        // Copies the header list so page 1 can grow without changing the header. The legend page
        // copies it too, so both pages share the same four row objects, which are not changed
        // afterwards.
        var rows = new List<List<Cell>>(header)
        {
            R(),
            R(new Cell(0.072, "area", 8f, false), new Cell(0.168, "net", 8f, false), new Cell(0.25, "gross", 8f, false), new Cell(0.344, "base", 8f, false)),
        };
        // Running net area in square yards across the area items. It feeds the Plan Total row.
        decimal netSy = 0;

        // Adds three rows: the item description, the piece-count line, and the area count with net
        // and gross figures in unit u. A net value in "sf" is divided by 9 before it is added to
        // netSy; any other unit is added as is.
        void Tile(string line, string qtyLine, int count, decimal net, decimal gross, string u)
        {
            rows.Add(R(new Cell(0.091, line, 7.2f, false)));
            rows.Add(R(new Cell(0.376, qtyLine, 7.2f, false)));
            rows.Add(R(new Cell(0.036, $"area count={count}", 8f, false), new Cell(0.15, $"{net:0.00}{u}", 8f, false), new Cell(0.24, $"{gross:0.00}{u}", 8f, false)));
            netSy += u == "sf" ? net / 9 : net;
        }

        // Roll goods are always given in square yards, so net is added to netSy without
        // conversion.
        void Roll(string line, string grossLine, int count, decimal net, decimal gross)
        {
            rows.Add(R(new Cell(0.091, line, 7.2f, false)));
            rows.Add(R(new Cell(0.37, grossLine, 7.2f, false)));
            rows.Add(R(new Cell(0.036, $"area count={count}", 8f, false), new Cell(0.15, $"{net:0.00}sy", 8f, false), new Cell(0.24, $"{gross:0.00}sy", 8f, false)));
            netSy += net;
        }

        // Linear items show fixed "0.00sf" net and gross and put their length, formatted by Ft, in
        // the base column. They add nothing to netSy, so the plan total covers area items only.
        void Lf(string line, int count, decimal lf)
        {
            rows.Add(R(new Cell(0.091, line, 7.2f, false)));
            rows.Add(R(new Cell(0.036, $"area count={count}", 8f, false), new Cell(0.156, "0.00sf", 8f, false), new Cell(0.247, "0.00sf", 8f, false), new Cell(0.336, Ft(lf), 8f, false)));
        }

        Tile("LVT-1 RIDGELINE SURFACES, TIMBER RIGID, SAPWOOD (7\"x48\" plank - dining room and corridors) : 4'x7.00\" [split 0:full 1290] [tileEdge= 4210'4\"]", "1240 7.00\"x4' [2893.33sf]", 12, 2701.48m, 2893.33m, "sf");
        Tile("CPT-1 KESTREL MILLS, CHALKBOARD TILE, SLATE 4410 (24\"x24\" - activity rooms - quarter turn) : 2'x 2' [split 31:full 214] [tileEdge= 410'2\"]", "245 2' [108.89sy]", 4, 98.20m, 108.89m, "sy");
        Roll("SV-1 CORVANE, SAFEGUARD SHEET, PEBBLE 22 (6'6\" roll - kitchen and servery - heat welded seams) : width 6'6\": cutTol3.00\": seam 96'4\"", "[ 6'6\"] x [ 311'8\"] gross", 3, 186.40m, 225.10m);
        Tile("T-1 TILECRAFT, HARBOR STONE PORCELAIN, MIST (12\"x24\" - floor tile - restrooms @ 1/8\" grout) : 2'x 1' [split 58:full 204] [tileEdge= 640'3\"]", "262 1'x2' [524.00sf]", 4, 486.30m, 524.00m, "sf");
        Lf("RB-1 4\" NORTHBAY RUBBER COVE BASE, BLACK #100 (lf)", 22, 1386.5m);
        Lf("TS-1 EDGELINE TRANSITION STRIP, VINYL REDUCER, GREY (lf)", 6, 42.25m);

        // With the items above, netSy = 2701.48/9 + 98.20 + 186.40 + 486.30/9 ≈ 638.7978, which
        // prints as "638.80sy".
        rows.Add(R(new Cell(0.05, "Plan Total", 8f, true), new Cell(0.139, $"{Math.Round(netSy, 2):0.00}sy", 8f, true)));
        rows.Add(R());
        rows.Add(R(new Cell(0.482, "page 1", 8f, false)));

        // Second page: the same header, a blank row and the scale note.
        var legend = new List<List<Cell>>(header)
        {
            R(),
            R(new Cell(0.018, "Scale 1:250 (original drawing scale 1:96)", 8f, false)),
        };

        // Two pages go in order, page 1 then the legend. This is the only layout that passes a
        // drawing to Report.
        return Report(new List<List<List<Cell>>> { rows, legend }, b + " - Summary Report", "Callidus", PlanSvg());
    }

    /// <summary>
    /// Fixed floor-plan drawing on a 532×420 view box. It has an outer border, eight filled room
    /// rectangles, thin pattern lines inside several rooms and two door-swing arcs. It does not
    /// depend on the project.
    /// </summary>
    private static string PlanSvg() =>
        "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 532 420\">\r\n" +
        "  <rect x=\"6\" y=\"6\" width=\"520\" height=\"408\" fill=\"none\" stroke=\"#222\" stroke-width=\"3\"/>\r\n" +
        "  <rect x=\"6\" y=\"6\" width=\"300\" height=\"200\" fill=\"#e9d7b8\" stroke=\"#222\" stroke-width=\"1.5\"/>\r\n" +
        "  <rect x=\"306\" y=\"6\" width=\"220\" height=\"120\" fill=\"#b9c7d8\" stroke=\"#222\" stroke-width=\"1.5\"/>\r\n" +
        "  <rect x=\"306\" y=\"126\" width=\"220\" height=\"80\" fill=\"#lorrazo3c8\" stroke=\"#222\" stroke-width=\"1.5\"/>\r\n" +
        "  <rect x=\"6\" y=\"206\" width=\"520\" height=\"60\" fill=\"#e9d7b8\" stroke=\"#222\" stroke-width=\"1.5\"/>\r\n" +
        "  <rect x=\"6\" y=\"266\" width=\"170\" height=\"148\" fill=\"#b9c7d8\" stroke=\"#222\" stroke-width=\"1.5\"/>\r\n" +
        "  <rect x=\"176\" y=\"266\" width=\"180\" height=\"148\" fill=\"#b9c7d8\" stroke=\"#222\" stroke-width=\"1.5\"/>\r\n" +
        "  <rect x=\"356\" y=\"266\" width=\"85\" height=\"148\" fill=\"#f2f2f2\" stroke=\"#222\" stroke-width=\"1.5\"/>\r\n" +
        "  <rect x=\"441\" y=\"266\" width=\"85\" height=\"148\" fill=\"#f2f2f2\" stroke=\"#222\" stroke-width=\"1.5\"/>\r\n" +
        "  <g stroke=\"#9a7b4f\" stroke-width=\".6\">\r\n" +
        "    <path d=\"M10 30H302M10 60H302M10 90H302M10 120H302M10 150H302M10 180H302M10 230H522M10 250H522\"/>\r\n" +
        "  </g>\r\n" +
        "  <g stroke=\"#7a8fa8\" stroke-width=\".5\" fill=\"none\">\r\n" +
        "    <path d=\"M330 6V126M354 6V126M378 6V126M402 6V126M426 6V126M450 6V126M474 6V126M498 6V126\"/>\r\n" +
        "    <path d=\"M30 266V414M54 266V414M78 266V414M102 266V414M126 266V414M150 266V414M200 266V414M224 266V414M248 266V414M272 266V414M296 266V414M320 266V414\"/>\r\n" +
        "  </g>\r\n" +
        "  <g stroke=\"#999\" stroke-width=\".4\"><path d=\"M356 290H526M356 314H526M356 338H526M356 362H526M356 386H526M380 266V414M404 266V414M465 266V414M490 266V414\"/></g>\r\n" +
        "  <path d=\"M150 206a26 26 0 0 1 26 -26\" fill=\"none\" stroke=\"#222\"/>\r\n" +
        "  <path d=\"M400 206a22 22 0 0 0 -22 -22\" fill=\"none\" stroke=\"#222\"/>\r\n" +
        "</svg>";

    /// <summary>
    /// Single-page proposal layout with date and job number, customer and site, one row per item
    /// with net area and gross quantity, terms, an acceptance block and a footer.
    /// </summary>
    private byte[] RfmsReport(Proj p, DateTime day)
    {
        static List<Cell> R(params Cell[] f) => f.ToList();

        // First throws if no contractor in GCS has exactly the project's Gc name.
        var gc = GCS.First(g => g.Name == p.Gc);
        var rows = new List<List<Cell>>
        {
            R(new Cell(0.128, "Date", 9.9f, true), new Cell(0.511, "Job #", 9.9f, true)),
            R(new Cell(0.128, day.ToString("M/d/yyyy", IC), 9.9f, false), new Cell(0.511, $"{day:yy}-{400 + p.N:0000}", 9.9f, false)),
            R(new Cell(0.128, "Customer", 9.9f, true), new Cell(0.511, "Job Site / Project Name", 9.9f, true)),
            R(new Cell(0.128, gc.Name, 9.9f, false), new Cell(0.511, p.Name.ToUpperInvariant(), 9.9f, false)),
            R(new Cell(0.511, p.Street, 9.9f, false)),
            R(new Cell(0.511, p.Town + ", CA 95999", 9.9f, false)),
            R(),
            R(new Cell(0.179, "Style: Color", 9.9f, true), new Cell(0.648, "Net Area", 9.9f, true), new Cell(0.797, "Gross Qty", 9.9f, true)),
        };

        // Builds the item row with style and gross, then inserts net at index 1 only when it is
        // given, so the cells stay in left-to-right order. Base, corner and transition items pass
        // null and leave the net column empty. Each extra string becomes its own row under the
        // style column and carries on a wrapped description, such as "48 inch" after "7 by".
        void Line(string style, string? net, string gross, params string[] more)
        {
            var row = R(new Cell(0.179, style, 9.9f, false), new Cell(0.797, gross, 9.9f, false));
            if (net != null) row.Insert(1, new Cell(0.648, net, 9.9f, false));
            rows.Add(row);
            foreach (var m in more) rows.Add(R(new Cell(0.179, m, 9.9f, false)));
        }

        Line("LVT-01: Ridgeline Surfaces, Harbor Oak, Driftwood, 7 by", "1,012.40", "1,080.00 SF", "48 inch");
        Line("CPT-01: Kestrel Mills, Chalkboard Tile, Slate 4410, 24 by", "41.80", "46.00 SY", "24 inch");
        Line("PT-01(Tile): Tilecraft, Harbor Stone, Mist, Matte, 12 by", "186.25", "205.00 SF", "24 inch");
        Line("PT-01 Grout: GripLine Sanded Grout, #09 Natural Grey", "186.25", "186.25 SF");
        Line("RB-01: (RESILIENT BASE): Northbay, Rubber, 4”H, Black #100", null, "486.50 LF");
        Line("RB-01: Preformed Outside Corner", null, "18.00 EA");
        Line("WOM-01: Walk Off Mat, Tessera Lockstep, Black", "52.00", "56.00 SF");
        Line("SLC: Sealed Concrete, stock room", "220.00", "220.00 SF");
        Line("TS - LVT To CPT: EdgeLine Reducer, Grey", null, "14.25 LF");

        rows.Add(R());
        rows.Add(R());
        // Terms, acceptance heading, signature labels and spacer rows, in the order they print.
        rows.Add(R(new Cell(0.424, "Terms and Conditions", 9.9f, true)));
        rows.Add(R(new Cell(0.128, "1. Quantities from the Finish Plan A-601 and Addendum 1. Gross Qty includes waste.", 9.9f, false)));
        rows.Add(R(new Cell(0.128, "2. Sealed concrete in the stock room by others; shown for reference.", 9.9f, false)));
        rows.Add(R());
        rows.Add(R(new Cell(0.371, "Customer Acceptance and Approval", 9.9f, true)));
        rows.Add(R());
        rows.Add(R(new Cell(0.128, "Name and Title", 9.9f, false), new Cell(0.383, "Signature", 9.9f, false), new Cell(0.638, "Date", 9.9f, false)));
        rows.Add(R());
        rows.Add(R());
        // Footer row with the date, the document label and the page number "1".
        rows.Add(R(new Cell(0.118, day.ToString("M/d/yyyy", IC), 9.9f, false), new Cell(0.468, "Proposal", 9.9f, false), new Cell(0.873, "1", 9.9f, false)));

        // One page and no drawing.
        return Report(new List<List<List<Cell>>> { rows }, p.Name + " - Proposal", "RFMS Measure", null);
    }

    /// <summary>
    /// Single-page summary layout: a project summary table with two rows of literal totals, then
    /// per-item rows whose descriptions wrap over several lines.
    /// </summary>
    private byte[] MsqReport(Proj p, DateTime day)
    {
        static List<Cell> R(params Cell[] f) => f.ToList();
        // Builds a row from (position, text) pairs at the 6.8 setting and drops pairs whose text
        // is null. Missing columns are left out of the row rather than written as blank cells.
        static List<Cell> Row(params (double X, string? Text)[] cells) =>
            cells.Where(c => c.Text != null).Select(c => new Cell(c.X, c.Text!, 6.8f, false)).ToList();

        var gc = GCS.First(g => g.Name == p.Gc);
        var rows = new List<List<Cell>>
        {
            R(new Cell(0.863, "Summary 1/1", 10.6f, true)),
            R(new Cell(0.025, "Customer", 9f, true), new Cell(0.502, "Job Site", 9f, true)),
            R(new Cell(0.025, gc.Name, 6.8f, false), new Cell(0.502, p.Name, 6.8f, false)),
            R(new Cell(0.502, p.Street + ", " + p.Town + ", CA 95999", 6.8f, false)),
            R(),
            R(new Cell(0.025, "Project Summary", 9f, true)),
            R(new Cell(0.025, "Tab", 9f, true), new Cell(0.237, "#Rooms", 9f, true), new Cell(0.343, "#Stairs", 9f, true), new Cell(0.449, "Floor Area", 9f, true), new Cell(0.555, "Wall Area", 9f, true), new Cell(0.661, "Base Peri", 7f, true), new Cell(0.767, "#Doors", 9f, true), new Cell(0.872, "#Windows", 9f, true)),
            R(new Cell(0.025, "Library Finish Plan", 6.8f, false), new Cell(0.237, "14", 6.8f, false), new Cell(0.343, "0", 6.8f, false), new Cell(0.449, "905.1667 SY", 6.8f, false), new Cell(0.555, "0.0000 SY", 6.8f, false), new Cell(0.661, "1486'6\"", 6.8f, false), new Cell(0.767, "11(36'8\")", 6.8f, false), new Cell(0.872, "0", 6.8f, false)),
            R(new Cell(0.025, "Total 1 Tabs", 9f, true), new Cell(0.237, "14", 9f, false), new Cell(0.343, "0", 9f, false), new Cell(0.449, "905.1667 SY", 9f, false), new Cell(0.555, "0.0000 SY", 9f, false), new Cell(0.661, "1486'6\"", 9f, false), new Cell(0.767, "11(36'8\")", 9f, false), new Cell(0.872, "0", 9f, false)),
            R(),
            R(new Cell(0.008, "Item Description", 7f, true), new Cell(0.184, "Usage", 7f, true), new Cell(0.342, "Linear Length", 7f, true), new Cell(0.448, "Net Area", 7f, true), new Cell(0.606, "Base Peri", 7f, true), new Cell(0.712, "Seam Length", 7f, true), new Cell(0.817, "Full; Split; Edge", 7f, true), new Cell(0.93, "Waste*", 7f, true)),
        };

        // The first description fragment shares a row with all of the item's figures. Each later
        // fragment gets a row of its own, and the piece count appears only beside the second
        // fragment (i == 1). An item with one fragment never shows its count, and an empty desc
        // array throws on desc[0].
        void Item(string[] desc, string usage, string? linear, string net, string? peri, string? seam, string? pieces, string waste, string? count)
        {
            rows.Add(Row((0.008, desc[0]), (0.184, usage), (0.342, linear), (0.448, net), (0.606, peri), (0.712, seam), (0.817, pieces), (0.93, waste)));
            for (var i = 1; i < desc.Length; i++)
                rows.Add(Row((0.008, desc[i]), (0.817, i == 1 ? count : null)));
        }

        // CPT-1 prints "(1153PCs)" next to "Tile): Kestrel"; SV-1, RB-1 and TS-1 pass a null
        // count, so their continuation rows hold only text.
        Item(new[] { "CPT-1 (Carpet", "Tile): Kestrel", "Mills, Chalkboard", "Tile, #4410 Slate,", "24\" x 24\" SY" }, "512.4444 SY (4,612.00 SF)", null, "478.2222 SY (4,304.00 SF)", "604'6\"", null, "1098; 61; 402'3\"", "7.2%", "(1153PCs)");
        Item(new[] { "LVT-1 (Luxury", "Vinyl Tile):", "Ridgeline, Timber", "Rigid, Sapwood,", "7\" x 48\" SF" }, "2,520.00 SF (280.0000 SY)", null, "2,316.80 SF (257.4222 SY)", "512'0\"", null, "1012; 74; 610'2\"", "8.8%", "(1080PCs)");
        Item(new[] { "SV-1 (Sheet", "Vinyl): Corvane,", "Safeguard Sheet,", "Pebble 22, 6'6\" SY" }, "92.6481 SY (833.83 SF)", "6'6\"x128'3\"", "76.4444 SY (688.00 SF)", "118'4\"", "61'9\"", null, "21.2%", null);
        Item(new[] { "RB-1 (Rubber", "Base): Northbay,", "4\" Cove, Black", "#100 0\" LF" }, "1,486.5 LF", null, "1,486.5 LF", null, null, null, "0.0%", null);
        Item(new[] { "TS-1 (Transition", "Strip): EdgeLine", "reducer, Grey 0\" LF" }, "38.0 LF", null, "38.0 LF", null, null, null, "0.0%", null);

        rows.Add(R());
        rows.Add(R(new Cell(0.025, "* For roll products, the waste is waste ratio; for others, the waste is waste addon.", 6.8f, false)));
        rows.Add(R());
        // Replaces en dashes with hyphens in the footer only; the title passed to Report keeps the
        // original name.
        rows.Add(R(new Cell(0.4, p.Name.Replace('–', '-') + " - Powered by Measure Square.", 7.6f, false)));

        return Report(new List<List<List<Cell>>> { rows }, p.Name + " - Summary", "MeasureSquare (www.measuresquare.com)", null);
    }

    /// <summary>
    /// Single-page plan layout listing items with quantities and price, subtotal, tax and total
    /// columns, every money value "$0.00", and a TOTAL row.
    /// </summary>
    private byte[] FloorRightReport(Proj p, DateTime day)
    {
        static List<Cell> R(params Cell[] f) => f.ToList();

        var rows = new List<List<Cell>>
        {
            R(new Cell(0.007, p.Name.Replace('–', '-'), 11f, true)),
            R(new Cell(0.006, "CONSTRUCTION PLANDate: " + At(day, 15, 42).AddSeconds(17).ToString("ddd MMM d HH:mm:ss yyyy", IC), 9f, false)),
            R(new Cell(0.024, "Item name", 9.5f, true), new Cell(0.171, "Description", 9.5f, true), new Cell(0.381, "Material qty.", 9.5f, true), new Cell(0.485, "Multiplied qty.", 9.5f, true), new Cell(0.614, "Unit price", 9.5f, true), new Cell(0.73, "Subtotal", 9.5f, true), new Cell(0.859, "Tax", 9.5f, true), new Cell(0.964, "Total", 9.5f, true)),
        };

        // The unit price is "$0.00/unit", or just "$0.00" when unit is empty, as for the corner
        // count "18". The same qty fills both the material and multiplied columns. Each sub-entry
        // adds an indented row with only its label and quantity.
        void Item(string name, string qty, string unit, params (string Label, string Qty, string Unit)[] subs)
        {
            var price = unit.Length > 0 ? "$0.00/" + unit : "$0.00";
            rows.Add(R(new Cell(0.024, name, 9f, false), new Cell(0.381, qty, 9f, false), new Cell(0.485, qty, 9f, false), new Cell(0.614, price, 9f, false), new Cell(0.741, "$0.00", 9f, false), new Cell(0.852, "$0.00", 9f, false), new Cell(0.962, "$0.00", 9f, false)));
            foreach (var s in subs)
                rows.Add(R(new Cell(0.04, s.Label, 9f, false), new Cell(0.381, s.Qty, 9f, false)));
        }

        Item("LVT-1 (LUXURY VINYL TILE): RIDGEL", "1,840 sf", "sf", ("Net Material Area", "1,752.38 sf", "sf"));
        Item("CPT-1 (CARPET TILE): KESTREL MI", "62 sy", "sy", ("Net Material Area", "57.60 sy", "sy"));
        Item("PT-1 (FLOOR TILE): TILECRAFT, H", "212 sf", "sf", ("Net Material Area", "194.75 sf", "sf"), ("GROUT (FLOOR TILE): GRIPLINE", "194.75 sf", "sf"));
        Item("RB-1 (VINYL COVE BASE): NORTHB", "486' 6\"", "ft");
        Item("RB-1 (COVE BASE): OUTSIDE CORNER", "18", "");
        Item("WOM-1 (WALK OFF MAT): TESSERA", "56 sf", "sf", ("Net Material Area", "52.00 sf", "sf"));
        Item("TS-1 THRESHOLD: EDGELINE, GREY", "14' 3\"", "ft");

        // The totals row repeats "$0.00" to match the zero item amounts.
        rows.Add(R(new Cell(0.024, "TOTAL", 9f, true), new Cell(0.741, "$0.00", 9f, false), new Cell(0.852, "$0.00", 9f, false), new Cell(0.962, "$0.00", 9f, false)));
        rows.Add(R());
        rows.Add(R(new Cell(0.498, "1", 9f, false)));

        // The title is fixed rather than built from the project name.
        return Report(new List<List<List<Cell>>> { rows }, "FloorRight", "FloorRight", null);
    }
}
