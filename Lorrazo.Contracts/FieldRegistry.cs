/*
 * Describes each editable estimate field as a FieldDef keyed by a dotted string, with its
 * quote-sheet cell where it has one. Header and sheet-level fields are listed by hand. Line-item
 * fields are generated from LineColumns for 39 rows, and misc fields for 6 slots, every time All
 * is read. Find looks a key up in that generated list. In the shown tables every Formula entry is
 * Locked and no other entry is.
 */
namespace Lorrazo.Contracts;

/// <summary>
/// An editable field — one of 26 line-item columns × 39 rows, or a header, proposal,
/// subcontractor or totals field — with its Quote-sheet cell and type.
/// </summary>
public sealed record FieldDef(string Key, string? ExcelCell, string Label, FieldType Type, bool Locked, string Sheet);

/// <summary>A line-item column: its key suffix, Quote-sheet column, label and type.</summary>
public readonly record struct LineColumn(string Suffix, string Col, string Label, FieldType Type, bool Locked, bool Deprecated = false)
{
    /// <summary>
    /// Key and ExcelColumn are read-only aliases of Suffix and Col, so callers can use either name.
    /// </summary>
    public string Key => Suffix;
    public string ExcelColumn => Col;
    /// <summary>
    /// Mirrors Locked under the name of the fifth tuple element that the implicit conversion reads
    /// it from.
    /// </summary>
    public bool Item5 => Locked;
    /// <summary>
    /// Five-part overload that leaves out Deprecated, so a column unpacks the same way as the tuple
    /// it was written as.
    /// </summary>
    public void Deconstruct(out string suffix, out string col, out string label, out FieldType type, out bool locked)
        => (suffix, col, label, type, locked) = (Suffix, Col, Label, Type, Locked);
    /// <summary>
    /// This conversion is what lets LineColumns be written as plain five-element tuples; Deprecated
    /// is always false for columns made this way.
    /// </summary>
    public static implicit operator LineColumn((string, string, string, FieldType, bool) c) => new(c.Item1, c.Item2, c.Item3, c.Item4, c.Item5);
}

public static class FieldRegistry
{
    /// <summary>
    /// The Sheet value carried by every FieldDef built in this class.
    /// </summary>
    public const string EQ = "Estimate Quote";

    /// <summary>
    /// The 26 columns repeated on each of the 39 line rows; Suffix becomes the last part of a line
    /// key and Col the cell's column letter.
    /// </summary>
    public static readonly LineColumn[] LineColumns =
    [
        ("description", "A", "Material Description", FieldType.Text, false),
        ("qty", "E", "Qty", FieldType.Number, false),
        ("units", "F", "Units", FieldType.Enum, false),
        ("callidus_gross", "H", "Evdalio Gross", FieldType.Number, false),
        ("lf_measure", "I", "L/F Measure", FieldType.Number, false),
        ("seam_weld", "J", "Seam/Weld", FieldType.Number, false),
        ("net_qty", "K", "Net Qty", FieldType.Number, false),
        ("attic_pct", "L", "Attic %", FieldType.Percent, false),
        ("roll_overage_pct", "N", "Roll Overage %", FieldType.Percent, false),
        ("mat_qty", "P", "Mat'l Qty", FieldType.Formula, true),
        ("labor_cost", "Q", "Labor $/u", FieldType.Currency, false),
        ("prep_labor", "R", "Prep $/u", FieldType.Currency, false),
        ("labor_sub", "S", "Labor Sub", FieldType.Formula, true),
        ("labor_gp", "T", "Labor GP", FieldType.Percent, false),
        ("labor_total", "U", "Labor Total", FieldType.Formula, true),
        ("mat_cost", "V", "Mat'l $/u", FieldType.Currency, false),
        ("freight", "W", "Freight $/u", FieldType.Currency, false),
        ("prep_qty", "X", "Prep Qty", FieldType.Number, false),
        ("prep_cost", "Y", "Prep Cost $/u", FieldType.Currency, false),
        ("adh_qty", "Z", "Adh. Qty", FieldType.Number, false),
        ("adh_cost", "AA", "Adh. Cost $/u", FieldType.Currency, false),
        ("mat_sub", "AB", "Mat'l Sub", FieldType.Formula, true),
        ("mat_gp", "AC", "Mat'l GP", FieldType.Percent, false),
        ("mat_total", "AD", "Mat'l Total", FieldType.Formula, true),
        ("line_total", "AF", "Line Total", FieldType.Formula, true),
        ("labor_description", "AR", "Labor Description", FieldType.Enum, false),
    ];

    /// <summary>
    /// Fixed header fields in list order, not cell order; project.status has no cell and exists
    /// only as a document field.
    /// </summary>
    private static readonly List<FieldDef> header =
    [
        new("project.bid_number", "X3", "Bid Number", FieldType.Text, false, EQ),
        new("project.project_number", "X4", "Project Number", FieldType.Text, false, EQ),
        new("project.date", "Y5", "Today's Date", FieldType.Date, false, EQ),
        new("project.name", "B8", "Project", FieldType.Text, false, EQ),
        new("project.location", "B9", "Location", FieldType.Text, false, EQ),
        new("project.city", "B10", "City / State / Zip", FieldType.Text, false, EQ),
        new("project.salesman", "B12", "Salesman", FieldType.Text, false, EQ),
        new("project.initials", "B13", "Initials", FieldType.Text, false, EQ),
        new("project.estimator", "B14", "Estimator", FieldType.Text, false, EQ),
        new("project.callidus_estimator", "B15", "Evdalio Estimator", FieldType.Text, false, EQ),
        new("gc.company", "E8", "Company", FieldType.Text, false, EQ),
        new("gc.contact", "E9", "Contact", FieldType.Text, false, EQ),
        new("gc.phone", "E11", "Phone No", FieldType.Text, false, EQ),
        new("gc.fax", "E12", "Fax No", FieldType.Text, false, EQ),
        new("gc.email", "E13", "E-mail", FieldType.Text, false, EQ),
        new("project.bid_due_date", "R8", "Bid Due Date", FieldType.Date, false, EQ),
        new("project.sections", "R9", "Sections", FieldType.Text, false, EQ),
        new("project.addendums", "R11", "Addendums", FieldType.Text, false, EQ),
        new("project.architect", "R12", "Architect", FieldType.Text, false, EQ),
        new("project.interior_designer", "R14", "Interior Designer", FieldType.Text, false, EQ),
        new("project.plan_date", "R13", "Plan Date", FieldType.Date, false, EQ),
        new("project.job_start", "R10", "Job Start", FieldType.Text, false, EQ),
        new("project.fob_to_jobsite", "X8", "FOB to Jobsite", FieldType.Enum, false, EQ),
        new("project.furnish_installed", "X9", "Furnish & Installed", FieldType.Enum, false, EQ),
        new("project.prevailing_wage", "X10", "Prevailing Wage", FieldType.Enum, false, EQ),
        new("project.performance_bond", "X11", "Performance Bond", FieldType.Enum, false, EQ),
        new("project.tax_exempt", "X12", "Tax Exempt", FieldType.Enum, false, EQ),
        new("project.in_house_subs", "X13", "In-House / Subs", FieldType.Enum, false, EQ),
        new("project.status", null, "Status", FieldType.Enum, false, EQ),
    ];

    /// <summary>
    /// Sheet settings, two subcontractor slots, markup percentages and computed totals; entries
    /// with a null cell have no place on the quote sheet.
    /// </summary>
    private static readonly List<FieldDef> sheetFields =
    [
        new("sheet.mode", null, "Mark-up / Margin", FieldType.Enum, false, EQ),
        new("sheet.net_area", null, "Net Area (labor on Net)", FieldType.Enum, false, EQ),

        new("sub[1].name", "Y63", "Sub #1", FieldType.Text, false, EQ),
        new("sub[1].quote_number", null, "Sub #1 Quote #", FieldType.Text, false, EQ),
        new("sub[1].amount", "AB63", "Sub #1 Quote Amount", FieldType.Currency, false, EQ),
        new("sub[1].profit_pct", "AD63", "Sub #1 Profit %", FieldType.Percent, false, EQ),
        new("sub[2].name", "Y64", "Sub #2", FieldType.Text, false, EQ),
        new("sub[2].quote_number", null, "Sub #2 Quote #", FieldType.Text, false, EQ),
        new("sub[2].amount", "AB64", "Sub #2 Quote Amount", FieldType.Currency, false, EQ),
        new("sub[2].profit_pct", "AD64", "Sub #2 Profit %", FieldType.Percent, false, EQ),

        new("proposal.tax_pct", "AD68", "Tax %", FieldType.Percent, false, EQ),
        new("proposal.labor_tax_include", null, "Include labor tax", FieldType.Enum, false, EQ),
        new("proposal.labor_tax_pct", null, "Tax % - Labor", FieldType.Percent, false, EQ),
        new("proposal.bond_pct", "AD69", "Performance Bond %", FieldType.Percent, false, EQ),
        new("proposal.contingency_pct", "AD70", "Contingency %", FieldType.Percent, false, EQ),
        new("proposal.burden_pct", "AD71", "Burden %", FieldType.Percent, false, EQ),
        new("commission.system", "V73", "Commission Type", FieldType.Enum, false, EQ),

        new("totals.labor_sub", "S60", "Labor Sub-Total", FieldType.Formula, true, EQ),
        new("totals.labor_total", "U60", "Labor Total", FieldType.Formula, true, EQ),
        new("totals.mat_sub", "AB60", "Material Sub-Total", FieldType.Formula, true, EQ),
        new("totals.mat_total", "AD60", "Material Total", FieldType.Formula, true, EQ),
        new("totals.line_total", "AF60", "Total L&M", FieldType.Formula, true, EQ),
        new("totals.sub_total_job_cost", "AF66", "Sub Total Job Cost", FieldType.Formula, true, EQ),
        new("totals.tax", "AF68", "Tax", FieldType.Formula, true, EQ),
        new("totals.bond", "AF69", "Performance Bond", FieldType.Formula, true, EQ),
        new("totals.contingency", "AF70", "Contingency", FieldType.Formula, true, EQ),
        new("totals.burden", "AF71", "Burden", FieldType.Formula, true, EQ),
        new("totals.proposal_price", "AF72", "Total Proposal Price", FieldType.Formula, true, EQ),
        new("totals.proposal_price_with_co", "AF77", "Total Proposal Price (with CO)", FieldType.Formula, true, EQ),
        new("totals.profit_pct", "V66", "Profit %", FieldType.Formula, true, EQ),
    ];

    public static IReadOnlyList<FieldDef> All
    {
        get
        {
            // A new list is built on every read: 29 header entries, 30 sheet entries, 1,014 line
            // entries (39 × 26) and 30 misc entries, 1,103 in all, so callers should keep the
            // result rather than read All in a loop.
            var list = new List<FieldDef>(header);
            list.AddRange(sheetFields);
            // Row numbers are zero-padded to two digits, and line r lands on sheet row 17 + r; for
            // example r = 1, description gives key line[01].description and cell A18, and r = 39,
            // line_total gives line[39].line_total and AF56.
            for (int r = 1; r <= 39; r++)
                foreach (var c in LineColumns)
                    list.Add(new FieldDef($"line[{r:00}].{c.Suffix}", $"{c.Col}{17 + r}", c.Label, c.Type, c.Locked, EQ));
            // Misc slots have no cell; name and units are Text, and value, amount and gp_pct are
            // Number, giving keys such as misc[3].amount labelled "Additional/Misc 3 amount".
            for (int m = 1; m <= 6; m++)
                foreach (var s in new[] { "name", "value", "units", "amount", "gp_pct" })
                    list.Add(new FieldDef($"misc[{m}].{s}", null, $"Additional/Misc {m} {s}", s is "name" or "units" ? FieldType.Text : FieldType.Number, false, EQ));
            return list;
        }
    }

    /// <summary>
    /// Linear search over a freshly built All, so each call costs a full rebuild; it returns the
    /// first match, or null for an unknown key or a key with unpadded line numbers such as
    /// line[1].qty.
    /// </summary>
    public static FieldDef? Find(string key) => All.FirstOrDefault(f => f.Key == key);
}
