/*
 * Renders an estimate sheet as a landscape letter PDF with QuestPDF. Save and Bytes both call
 * Build, which runs the sheet's calculation once and then lays out a header band with bid, project
 * and recap details, a line-item table with a totals row, panels for notes, profit, subs, misc and
 * proposal price, and a footer with version, print time and page count. The Sample flag and the
 * Names labels are static and shared by every call, and they are read each time a document is
 * built. The helpers M, N, U and P turn nullable decimals into text and print a blank for null.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Reflection;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static Lorrazo.Calc.EstimateCalculator;

namespace Lorrazo.Pdf;

/// <summary>Landscape letter recap.</summary>
public static class EstimatePdf
{
    // A writable switch — set true to stamp a diagonal SAMPLE watermark across every page.
    public static bool Sample;

    /// <summary>
    /// Takes the assembly's informational version and drops anything after '+', so "1.2.3+abc"
    /// prints as "1.2.3". The value is empty when the attribute is absent.
    /// </summary>
    static readonly string AppVer = (typeof(EstimatePdf).Assembly
        .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
        .FirstOrDefault() as AssemblyInformationalVersionAttribute)
        ?.InformationalVersion.Split('+')[0] ?? "";

    // labels for the bond, contingency and burden rows of the proposal price
    public static string[] Names { get; set; } = ["Performance Bond", "Contingency", "Burden"];

    /// <summary>
    /// Hex colours reused across the layout: the navy table header, the light band for the recap
    /// and totals, the thin rule lines and the muted label text.
    /// </summary>
    const string Navy = "#194F63", Sky = "#47A3C5", Deep = "#00354C", Line = "#D9DEE3", Muted = "#6B7780", Band = "#E6F3F8";

    /// <summary>
    /// Currency with negatives in parentheses, so -1234.5 prints "($1,234.50)" and null prints "".
    /// </summary>
    static string M(decimal? v) => v?.ToString("$#,##0.00;($#,##0.00)") ?? "";
    /// <summary>
    /// A sub-contractor counts as present once it has a non-blank name or any amount. The recap and
    /// the profit breakdown use this to skip unused sub slots.
    /// </summary>
    static bool SubOn(SubQuote s) => !string.IsNullOrWhiteSpace(s.Name) || s.Amount != null;
    /// <summary>
    /// Up to two decimals with trailing zeros dropped, so 12.50 prints "12.5".
    /// </summary>
    static string N(decimal? v) => v?.ToString("#,##0.##") ?? "";
    static string U(decimal? v) => v?.ToString("#,##0.00") ?? "";
    /// <summary>
    /// Multiplies the result of Pct by 100 and appends "%". Null prints blank rather than "0%".
    /// </summary>
    static string P(decimal? v) => v == null ? "" : (Pct(v) * 100m).ToString("0.##") + "%";

    /// <summary>
    /// Writes the same document that Bytes returns, but to a file path instead of memory.
    /// </summary>
    public static void Save(EstimateDocument doc, EstimateSheet sheet, string title, string company, string path,
        string bidPrefix = "")
        => Build(doc, sheet, title, company, bidPrefix).GeneratePdf(path);

    /// <param name="bidPrefix">Company bid-number prefix ("" none).</param>
    public static byte[] Bytes(EstimateDocument doc, EstimateSheet sheet, string title, string company,
        string bidPrefix = "")
        => Build(doc, sheet, title, company, bidPrefix).GeneratePdf();

    static Document Build(EstimateDocument doc, EstimateSheet sheet, string title, string company,
        string bidPrefix)
    {
        var h = doc.Header;
        // Calculation happens once, and every figure below reads from r. The tax-exempt test is an
        // exact, case-sensitive match on "Yes".
        var r = sheet.Calculate(null, h.TaxExempt == "Yes" ? 0m : null); // tax-exempt zeroes the rate; else the company rate
        // Keeps each non-empty line together with its original index, so r.Lines[i] and the
        // printed row number stay aligned with the sheet's own position.
        var used = sheet.Lines.Select((l, i) => (l, i)).Where(x => !x.l.IsEmpty).ToList();

        // A single page template. QuestPDF flows the content over as many pages as needed and
        // repeats the header and footer on each one.
        return QuestPDF.Fluent.Document.Create(c => c.Page(p =>
        {
            p.Size(PageSizes.Letter.Landscape());
            p.Margin(20);
            p.DefaultTextStyle(t => t.FontFamily("Segoe UI", "Arial").FontSize(6.8f));

            // Sample is read while the document is being described, so setting it affects only
            // documents built afterwards.
            if (Sample) // diagonal watermark — drawn over the content, flows across every page
                p.Foreground().AlignCenter().AlignMiddle()
                    .Rotate(-28).Text("SAMPLE · BidWise Demo")
                    .FontSize(46).Bold().FontColor("#30E8770F");

            // — header band —
            p.Header().Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(x =>
                    {
                        x.Item().Text(title.ToUpperInvariant()).Bold().FontSize(14).FontColor(Deep);
                        x.Item().Text(company).FontSize(8).FontColor(Muted);
                    });
                    row.ConstantItem(300).AlignRight().Text(t =>
                    {
                        t.Span("BID NUMBER: ").FontColor(Muted);
                        // The hyphen is added only when a prefix exists: prefix "AB" with bid 1042
                        // prints "AB-1042", and an empty prefix prints "1042".
                        t.Span((bidPrefix.Length > 0 ? bidPrefix + "-" : "") + h.BidNumber).Bold();
                        t.Span("    PROJECT #: ").FontColor(Muted);
                        t.Span(h.ProjectNumber ?? "").Bold();
                        t.Span("    DATE: ").FontColor(Muted);
                        t.Span(h.EstimateDate?.ToString("MM/dd/yyyy") ?? "").Bold();
                    });
                });

                col.Item().PaddingTop(4).Row(row =>
                {
                    // Each call adds one more relative-width column, so the four info columns
                    // share whatever width the fixed 170-point recap box leaves.
                    void Info((string, string)[] items)
                    {
                        row.RelativeItem().PaddingRight(10).Column(x =>
                        {
                            foreach (var (k, v) in items)
                                x.Item().Text(t =>
                                {
                                    t.Span(k + " ").FontColor(Muted);
                                    t.Span(v ?? "");
                                });
                        });
                    }
                    Info([("Project:", h.Project), ("Location:", h.Location), ("City:", h.City),
                          ("Salesman:", h.Salesman), ("Estimator:", h.Estimator)]);
                    Info([("Company:", h.Company), ("Contact:", h.Contact), ("Phone:", h.Phone),
                          ("Fax:", h.Fax), ("E-mail:", h.Email)]);
                    // cost-form printout — a change order's info block (with as-built dates)
                    // replaces the original main-project info below
                    int coIdx = doc.ChangeOrders.IndexOf(sheet);
                    // Keys are 1-based: the second change order (coIdx 1) reads "co[2].architect".
                    // An empty stored value also falls back to the main value.
                    string Co(string k, string main) =>
                        coIdx >= 0 && (doc.Get($"co[{coIdx + 1}].{k}") is { Length: > 0 } c) ? c : main;
                    // Passing null as the fallback means s is non-null only for a stored override.
                    // An override that fails invariant date parsing falls back to the header date.
                    string CoDate(string k, DateTime? main) =>
                        Co(k, null) is { } s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                            ? d.ToString("MM/dd/yyyy") : main?.ToString("MM/dd/yyyy");
                    Info([("Bid Due:", CoDate("bidDueDate", h.BidDueDate)), ("Sections:", Co("sections", h.Sections)),
                          ("Addendums:", Co("addendums", h.Addendums)), ("Architect:", Co("architect", h.Architect)),
                          ("Plan Date:", CoDate("planDate", h.PlanDate))]);
                    Info([("FOB to Jobsite:", h.FobToJobsite), ("Furnish & Installed:", h.FurnishInstalled),
                          ("Prevailing Wage:", h.PrevailingWage), ("Performance Bond:", h.PerformanceBond),
                          ("Tax Exempt:", h.TaxExempt)]);

                    row.ConstantItem(170).Background(Band).Padding(5).Column(x =>
                    {
                        x.Item().Text("Estimate Quote Recap").Bold().FontColor(Deep);
                        void Recap(string a, string b) => x.Item().Row(rr =>
                        {
                            rr.RelativeItem().Text(a).FontColor(Muted);
                            rr.AutoItem().Text(b);
                        });
                        Recap("Material Total:", M(r.MatTotal));
                        Recap("Labor Total:", M(r.LaborTotal));
                        Recap("Sub-contractor(s):", M(r.SubsTotal));
                        // A null rate is shown as 0.00% instead of blank.
                        Recap("Profit %:", (r.OwnProfitPct.GetValueOrDefault() * 100m).ToString("0.00") + "%"); // rate always shows
                        Recap("Total Profit:", M(r.OwnProfit));
                        // Indexes r.Subs by the sheet's sub position, so the calculation result
                        // must have an entry for every sheet sub.
                        for (int s = 0; s < sheet.Subs.Count; s++)
                            if (SubOn(sheet.Subs[s])) Recap($"Total Sub #{s + 1} Profit:", M(r.Subs[s].Profit));
                        x.Item().Row(rr =>
                        {
                            rr.RelativeItem().Text("Proposal Price:").Bold();
                            rr.AutoItem().Text(M(r.ProposalPrice)).Bold();
                        });
                    });
                });
            });

            // — body: line items + sidebar —
            p.Content().PaddingTop(6).Column(col =>
            {
                col.Item().Table(t =>
                {
                    string[] heads = ["#", "Material Description", "Qty", "Units", "Attic %",
                        "Mat'l Qty", "Labor $/u", "Prep $/u", "Labor Sub", "Labor GP", "Labor Total",
                        "Mat'l $/u", "Freight $/u", "Prep Qty", "Prep $/u", "Adh. Qty", "Adh. $/u",
                        "Mat'l Sub", "Mat'l GP", "Mat'l Total", "Line Total"];
                    // There is one width per heading, 21 in all. A zero width makes that column
                    // relative, so the description column absorbs the leftover width.
                    float[] w = [14, 0, 30, 18, 22, 32, 26, 24, 42, 22, 44, 28, 26, 22, 30, 22, 30, 44, 22, 46, 48];
                    // Column definitions must come before any cell, because cells fill the grid
                    // left to right in declared column order.
                    t.ColumnsDefinition(cd => { foreach (var cw in w) if (cw == 0) cd.RelativeColumn(); else cd.ConstantColumn(cw); });
                    t.Header(hd => { foreach (var h2 in heads)
                        hd.Cell().Background(Navy).Padding(2).AlignCenter().Text(h2).Bold().FontColor("#FFFFFF").FontSize(6f); });
                    foreach (var (l, i) in used)
                    {
                        var res = r.Lines[i];
                        // The row number is the original line index offset by 18, so skipped empty
                        // lines leave gaps in the numbering.
                        var cells = new[] { (18 + i).ToString(), l.Description ?? "", N(l.Qty), l.Units ?? "", P(l.AtticPct),
                            N(res.MatQty), U(l.LaborCost), U(l.PrepLabor), M(res.LaborSub), P(l.LaborGp), M(res.LaborTotal),
                            U(l.MatCost), U(l.Freight), N(l.PrepQty), U(l.PrepCost), N(l.AdhQty), U(l.AdhCost), M(res.MatSub),
                            P(l.MatGp), M(res.MatTotal), M(res.LineTotal) };
                        // Only the description cell (index 1) stays left-aligned, and all numeric
                        // cells are right-aligned.
                        for (int k = 0; k < cells.Length; k++)
                            if (k == 1)
                                t.Cell().BorderBottom(.5f).BorderColor(Line).PaddingVertical(1.5f).PaddingHorizontal(2).Text(cells[k]);
                            else
                                t.Cell().BorderBottom(.5f).BorderColor(Line).PaddingVertical(1.5f).PaddingHorizontal(2).AlignRight().Text(cells[k]);
                    }
                    // The label spans columns 0 to 7, and the 13 cells that follow fill columns 8
                    // to 20. Labor Sub lands under column 8, Labor Total under 10, Mat'l Sub under
                    // 17, Mat'l Total under 19 and Line Total under 20, with blanks in between.
                    t.Cell().ColumnSpan(8).Background(Band).Padding(2).Text("TOTALS").Bold();
                    foreach (var c in new[] { M(r.LaborSub), "", M(r.LaborTotal), "", "", "", "", "", "",
                                              M(r.MatSub), "", M(r.MatTotal), M(r.LineTotal) })
                        t.Cell().Background(Band).Padding(2).AlignRight().Text(c).Bold();
                });

                col.Item().PaddingTop(8).Row(row =>
                {
                    row.RelativeItem().PaddingRight(8).Column(x =>
                    {
                        x.Item().Text("Project Notes & Reminders").Bold().FontColor(Deep);
                        foreach (var n in sheet.ProjectNotes) x.Item().Text("• " + n);
                        x.Item().PaddingTop(6).Text("Profit Breakdown").Bold().FontColor(Deep);
                        void Brk(string a, string b) => x.Item().Row(rr =>
                        {
                            rr.RelativeItem().Text(a).FontColor(Muted);
                            rr.ConstantItem(90).AlignRight().Text(b);
                        });
                        Brk("Labor Profit", M(r.LaborProfit));
                        Brk("Material Profit", M(r.MatProfit));
                        Brk("Additional/Misc. Profit", M(r.MiscProfit));
                        // The filter matches the recap box, so subs without a name or amount get
                        // no profit line.
                        for (int s = 0; s < sheet.Subs.Count; s++)
                            if (SubOn(sheet.Subs[s])) Brk($"Sub #{s + 1} Profit", M(r.Subs[s].Profit));
                        Brk("Total Profit", M(r.TotalProfit));
                        Brk("Freight Amount", M(r.FreightAmount));
                    });
                    row.RelativeItem().PaddingRight(8).Column(x =>
                    {
                        x.Item().Text("Sub-contractors").Bold().FontColor(Deep);
                        // Unlike the profit lists, every sub slot is printed here, even an empty
                        // one. A null total shows as $0.00.
                        for (int i = 0; i < sheet.Subs.Count; i++)
                        {
                            var q = sheet.Subs[i];
                            x.Item().Row(rr =>
                            {
                                rr.RelativeItem().Text($"Sub #{i + 1}: {q.Name} {q.QuoteNumber}");
                                rr.ConstantItem(60).AlignRight().Text(M(q.Amount));
                                rr.ConstantItem(34).AlignRight().Text(P(q.ProfitPct));
                                rr.ConstantItem(70).AlignRight().Text(M(r.Subs[i].Total ?? 0));
                            });
                        }
                        x.Item().PaddingTop(6).Text("Additional/Misc").Bold().FontColor(Deep);
                        for (int i = 0; i < sheet.Misc.Count; i++)
                        {
                            var m = sheet.Misc[i];
                            // Misc rows whose computed total is null or zero are left out, but the
                            // misc total below is always printed.
                            if (r.Misc[i].Total is not (null or 0))
                                x.Item().Row(rr =>
                                {
                                    rr.RelativeItem().Text($"{m.Name}: {N(m.Value)} {m.Units} × {M(m.Amount)} @ {P(m.GpPct)}");
                                    rr.ConstantItem(70).AlignRight().Text(M(r.Misc[i].Total));
                                });
                        }
                        x.Item().Row(rr =>
                        {
                            rr.RelativeItem().Text("Additional/Misc Total").Bold();
                            rr.ConstantItem(70).AlignRight().Text(M(r.MiscTotal)).Bold();
                        });
                    });
                    row.ConstantItem(220).Border(.5f).BorderColor(Line).Padding(5).Column(x =>
                    {
                        x.Item().Text("Proposal Price").Bold().FontColor(Deep);
                        void Tot(string a, string b, bool bold = false) => x.Item().Row(rr =>
                        {
                            var t1 = rr.RelativeItem().Text(a);
                            var t2 = rr.ConstantItem(80).AlignRight().Text(b);
                            if (bold) { t1.Bold(); t2.Bold(); }
                        });
                        Tot("Total L&M (line items)", M(r.LineTotal));
                        Tot("Additional/Misc Total", M(r.MiscTotal));
                        // Loops over r.Subs rather than the filtered list, so each calculated sub
                        // gets a total line even when it is unused.
                        for (int i = 0; i < r.Subs.Count; i++) Tot($"Sub #{i + 1} Total", M(r.Subs[i].Total ?? 0));
                        Tot("Sub Total Job Cost", M(r.SubTotalJobCost), bold: true);
                        // The tax row always appears and prints TaxPctUsed as it stands, followed
                        // by "%".
                        Tot($"Tax {r.TaxPctUsed:0.##}%", M(r.Tax));
                        // The labor tax row appears only when the calculated amount is nonzero.
                        if (r.LaborTax != 0) Tot($"Labor tax {sheet.LaborTaxPct:0.##}%", M(r.LaborTax));
                        // Names must hold at least three entries, because indexes 0 to 2 label the
                        // bond, contingency and burden rows. A null percentage prints as 0.
                        Tot($"{Names[0]} {sheet.BondPct ?? 0m:0.##}%", M(r.Bond));
                        Tot($"{Names[1]} {sheet.ContingencyPct ?? 0m:0.##}%", M(r.Contingency));
                        Tot($"{Names[2]} {sheet.BurdenPct ?? 0m:0.##}%", M(r.Burden));
                        x.Item().PaddingTop(3).BorderTop(.5f).BorderColor(Line).Row(rr =>
                        {
                            rr.RelativeItem().Text("TOTAL PROPOSAL PRICE").Bold().FontSize(9).FontColor(Deep);
                            rr.AutoItem().Text(M(r.ProposalPrice)).Bold().FontSize(9).FontColor(Deep);
                        });
                    });
                });
            });

            p.Footer().Row(row =>
            {
                // The print time uses local DateTime.Now at generation. doc.Version is zero-padded
                // to two digits, so 3 prints "v03".
                row.RelativeItem().Text($"LORRAZO BidWise V{AppVer} · printed {DateTime.Now:MM/dd/yyyy h:mm tt} · v{doc.Version:00}")
                   .FontSize(6.5f).FontColor(Muted);
                row.AutoItem().Text(t =>
                {
                    t.Span("Page ").FontColor(Muted);
                    // QuestPDF fills in the current page and the total page count at render time.
                    t.CurrentPageNumber();
                    t.Span(" of ").FontColor(Muted);
                    t.TotalPages();
                });
            });
        }));
    }
}
