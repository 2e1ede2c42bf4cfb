/*
 * Turns a JSON accountant pack into an Excel workbook in two passes: ClosedXML builds the tabs,
 * then the saved file is reopened with the OpenXML SDK to inject bar charts. Write reads the
 * period strings into a Ctx and creates the Dashboard and Contents tabs first. It then writes one
 * report tab per entry in "sheets" and finally fills the dashboard and the contents from what
 * those tabs produced. BuildDashboard only queues ChartSpec records holding zero-based anchors and
 * finished chart XML; AddCharts places them after SaveAs. The small JSON accessors at the end read
 * a missing or mistyped key as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Lorrazo.Api;

/// <summary>
/// The Accountant pack as a workbook. It opens on a dashboard with the picked period's figures
/// and charts for quarters, job costs by type and aging. A contents tab follows, then one tab
/// per statement or table.
///
/// Charts are raw OpenXML, because ClosedXML has no chart API. Totals are SUBTOTAL formulas
/// with a ratio column. The period dropdowns are INDIRECT validations on named lists.
/// </summary>
public static class AccountantPackWriter
{
    /// <summary>Logo, name, contact line, and the company details listed on the contents tab.</summary>
    public sealed record Company(string Name, string? Contact, byte[]? Logo,
        IReadOnlyList<(string What, string? Was)>? Details = null);

    /// <summary>
    /// The period strings that each tab repeats in its title block and page headers. Each is ""
    /// when the pack's "period" object or its key is missing, and Banner is null unless the caller
    /// passes a sample banner.
    /// </summary>
    private sealed record Ctx(Company Co, string Period, string Range, string Made, string By,
        string Basis, string? Banner);

    /// <summary>
    /// One chart series: Ref is the sheet range the chart reads, Color is an RGB hex without '#',
    /// and Vals holds the numbers copied into the chart's cache so it shows values before Excel
    /// recalculates.
    /// </summary>
    private sealed record Ser(string Name, string Ref, string Color, double[] Vals);
    /// <summary>
    /// A chart queued for AddCharts. Col, Row, Col2 and Row2 are zero-based drawing anchor cells,
    /// so Col 1 is column B and Row q0 is the 1-based row q0 + 1. The chart ends at the top-left
    /// corner of (Col2, Row2).
    /// </summary>
    private sealed record ChartSpec(string Sheet, int Col, int Row, int Col2, int Row2, string Xml);

    /// <summary>
    /// Colours are hex with '#' for XLColor.FromHtml; the chart XML strips the '#' with TrimStart
    /// because DrawingML srgbClr takes bare hex. Input and InputLine mark the yellow dropdown
    /// cells.
    /// </summary>
    private const string Ink = "#1B1F23", Grey = "#6A737D", Faint = "#E4E7EA", Rule = "#1B1F23",
        Accent = "#1F4E79", Signal = "#B42318", Good = "#1A7F37", Input = "#FFF8D6",
        InputLine = "#C9A227";
    private const string Text = "Calibri", Title = "Cambria";
    /// <summary>
    /// The number formats use positive;negative;zero sections. "_)" pads positives by a parenthesis
    /// width so they line up with bracketed negatives, and zero shows as a dash. MoneyFmt has no
    /// sign, Money2 adds $, and Money0 drops cents.
    /// </summary>
    private const string MoneyFmt = "#,##0.00_);(#,##0.00);\"–\"_)";
    private const string Money2 = "$#,##0.00_);($#,##0.00);\"–\"_)";
    private const string Money0 = "$#,##0_);($#,##0);\"–\"_)";
    private const string PctFmt = "0.0%_);(0.0%);\"–\"_)";
    /// <summary>
    /// The trailing comma scales by a thousand for chart axes, so 12,400 shows as $12K.
    /// </summary>
    private const string MoneyK = "$#,##0,\"K\"";

    /// <summary>
    /// Namespaces for the hand-built chart XML: chart, main drawing and relationships.
    /// </summary>
    private const string NsC = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    private const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// path is written by SaveAs and then reopened for editing by AddCharts, so the chart pass
    /// works on exactly the file just saved.
    /// </summary>
    public static void Write(string path, JsonElement pack, Company co, string? sampleBanner = null)
    {
        // A pack with no "period" leaves pa as a default JsonElement; Str treats that as a
        // non-object, so each period field becomes "".
        var pa = pack.TryGetProperty("period", out var p) ? p : default;
        var c = new Ctx(co, Str(pa, "label"), Str(pa, "range"), Str(pa, "made"), Str(pa, "by"), Str(pa, "basis"), sampleBanner);
        var charts = new List<ChartSpec>();

        using (var wb = new XLWorkbook())
        {
            wb.Style.Font.FontName = Text;
            wb.Style.Font.FontSize = 10;
            wb.Style.Font.FontColor = XLColor.FromHtml(Ink);
            // The author falls back to the company name when no preparer is given.
            wb.Properties.Author = c.By.Length > 0 ? c.By : c.Co.Name;
            wb.Properties.Company = c.Co.Name;
            wb.Properties.Title = "Accountant pack · " + c.Period;
            wb.Properties.Subject = c.Range;
            wb.Properties.Comments = "Made with LORRAZO BidWise";

            // A missing or non-array "sheets" gives an empty list, which leaves only the optional
            // dashboard and the contents.
            var items = pack.TryGetProperty("sheets", out var s) && s.ValueKind == JsonValueKind.Array ? s.EnumerateArray().ToList() : new List<JsonElement>();

            // dashboard and contents first, so they lead the tabs
            IXLWorksheet? dash = pack.TryGetProperty("dash", out var d) && d.ValueKind == JsonValueKind.Object ? wb.Worksheets.Add("Dashboard") : null;
            var contents = wb.Worksheets.Add("Contents");

            // secs collects each report's final tab name, which SheetName may have cleaned or
            // suffixed, so the contents links point at real tabs. Rows is the table row count
            // shown on the contents tab.
            var secs = new List<(string Sheet, string Title, string Intro, int Rows)>();
            foreach (var se in items)
            {
                var ws = AddReport(wb, se, c);
                secs.Add((ws.Name, Str(se, "title"), Str(se, "intro"), CountRows(se)));
            }

            // The dashboard is filled after the report tabs exist, so its hidden "Dashboard data"
            // tab is added behind them. d is reused because it was bound when dash was created.
            if (dash is not null) BuildDashboard(wb, dash, d, c, charts);
            // Contents is filled last because it needs each report's final name and row count.
            BuildContents(contents, secs, pack, c, dash is not null);

            (dash ?? contents).SetTabActive();
            (dash ?? contents).Select();
            // Excel is asked to recalculate at open, so the SUBTOTAL, INDEX, MATCH and INDIRECT
            // formulas written here show values on first view.
            wb.CalculateMode = XLCalculateMode.Auto;
            wb.FullCalculationOnLoad = true;
            wb.SaveAs(path);
        }

        // Charts go in last, on the saved file, through the OpenXML SDK.
        if (charts.Count > 0) AddCharts(path, charts);
    }

    /// <summary>Basis and date line, logo, company name, title, period, optional contact line.</summary>
    private static int TitleBlock(IXLWorksheet ws, Ctx c, int lastCol, string title, string period, bool contact = false)
    {
        // r starts at row 1. The local Line writes a centred merged row across columns 1..lastCol
        // and advances r, so each call stacks below the last. The method returns the first free
        // row after a 10-high spacer.
        int r = 1;
        void Line(string text, string font, double size, bool bold, string color, double height)
        {
            var m = ws.Range(r, 1, r, lastCol);
            m.Merge();
            m.Value = text;
            m.Style.Font.SetFontName(font).Font.SetFontSize(size).Font.SetBold(bold).Font.SetFontColor(XLColor.FromHtml(color))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            ws.Row(r).Height = height;
            r++;
        }
        // The sample banner, when set, pushes the rest of the block down one row.
        if (!string.IsNullOrEmpty(c.Banner))
        {
            var b = ws.Range(r, 1, r, lastCol);
            b.Merge();
            b.Value = c.Banner!;
            b.Style.Font.SetBold().Font.SetFontColor(XLColor.FromHtml(Signal)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            r++;
        }
        var li = ws.Cell(r, 1);
        li.Value = c.Basis;
        li.Style.Font.SetFontSize(8).Font.SetFontColor(XLColor.FromHtml(Grey));
        // The prepared date is right-aligned in the last column on the same row as the basis; with
        // no date the cell gets "".
        var ri = ws.Cell(r, lastCol);
        ri.Value = c.Made.Length > 0 ? "Prepared " + c.Made : "";
        ri.Style.Font.SetFontSize(8).Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        r++;

        // The logo under the basis line, at most 44 high and 140 wide.
        if (c.Co.Logo is { Length: > 0 } logo)
        {
            try
            {
                using var ms = new MemoryStream(logo);
                // The picture is anchored on the row the company name is about to use, 2 px down
                // from column A's corner, so it sits beside the centred name rather than on a row
                // of its own.
                var pic = ws.AddPicture(ms).MoveTo(ws.Cell(r, 1), 0, 2);
                // The scale is fitted to 44 high, cut back if that would be wider than 140, and
                // never enlarged. A 200×100 logo scales by 0.44 to 88×44. A 600×100 logo would
                // reach 264 wide, so z becomes 140/600 ≈ 0.233, giving 140×23.
                double z = 44.0 / pic.OriginalHeight;
                if (pic.OriginalWidth * z > 140) z = 140.0 / pic.OriginalWidth;
                pic.Scale(Math.Min(1, z), false);
            }
            catch { /* a logo we cannot read is not worth failing the pack over */ }
        }

        Line(c.Co.Name, Title, 12, true, Ink, 18);
        Line(title, Title, 15, true, Ink, 22);
        Line(period, Text, 10, false, Grey, 15);
        if (contact && !string.IsNullOrEmpty(c.Co.Contact)) Line(c.Co.Contact!, Text, 8, false, Grey, 12);
        // A spacer row of height 10 separates the block from what follows.
        ws.Row(r).Height = 10;
        r++;
        return r;
    }

    private static void PageSetup(IXLWorksheet ws, Ctx c, string title, bool landscape,
        int headRow, int lastRow, int lastCol)
    {
        // In Excel header and footer text, & starts a code, so literal ampersands are doubled.
        string E(string s) => s.Replace("&", "&&");
        // Cut keeps a value at n characters at most: the first n−1 plus an ellipsis. A
        // 60-character company name with n = 48 keeps 47 characters and "…".
        string Cut(string v, int n) => v.Length > n ? v[..(n - 1)].TrimEnd() + "…" : v;

        ws.ShowGridLines = false;
        var ps = ws.PageSetup;
        ps.PaperSize = XLPaperSize.LetterPaper;
        ps.PageOrientation = landscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
        // The page is one page wide and as many pages tall as needed, so wide tables shrink
        // instead of splitting across columns.
        ps.FitToPages(1, 0);
        ps.Margins.Top = 0.75; ps.Margins.Bottom = 0.8; ps.Margins.Left = 0.5; ps.Margins.Right = 0.5;
        ps.Margins.Header = 0.3; ps.Margins.Footer = 0.3;
        ps.CenterHorizontally = true;
        ps.ShowGridlines = false;
        ps.PrintAreas.Clear();
        // The print area starts at row 1 so the title block prints; Math.Max keeps the area valid
        // when lastRow is 0.
        ps.PrintAreas.Add(1, 1, Math.Max(lastRow, 1), lastCol);
        // Repeating the header row is asked for only when headRow is positive; callers pass 0 when
        // a tab holds several blocks with different headers.
        if (headRow > 0) ps.SetRowsToRepeatAtTop(headRow, headRow);

        // Pages after the first carry company, report and period up top; every page carries
        // them in the footer with the preparer, the basis and the page number.
        ps.DifferentFirstPageOnHF = true;
        // The first page's header is a single space, so it shows nothing above the title block
        // that already names company, report and period.
        ps.Header.Center.AddText(" ", XLHFOccurrence.FirstPage);
        var name = E(Cut(c.Co.Name, 48));
        var rep = E(Cut(title, 44));
        var per = E(Cut(c.Period, 24));
        foreach (var occ in new[] { XLHFOccurrence.OddPages, XLHFOccurrence.EvenPages })
        {
            // &8 sets 8-point text and &K followed by six hex digits sets the colour. The same
            // text is added for odd and even pages because each occurrence is filled separately.
            ps.Header.Left.AddText("&8&K6A737D" + name, occ);
            ps.Header.Right.AddText($"&8&K6A737D{rep} · {per} · Continued…", occ);
        }
        var made = E(Cut(c.Made.Length > 0 ? "Prepared " + c.Made + (c.By.Length > 0 ? " by " + c.By : "") : "Prepared", 48));
        var basis = E(Cut(c.Basis, 24));
        foreach (var occ in new[] { XLHFOccurrence.FirstPage, XLHFOccurrence.OddPages, XLHFOccurrence.EvenPages })
        {
            // &B toggles bold and \n starts a second footer line. Footers are set for the first
            // page as well, so they appear on the first, odd and even pages.
            ps.Footer.Left.AddText("&8&K1B1F23&B" + name + "&B\n" + "&K6A737D" + rep + " · " + per, occ);
            ps.Footer.Center.AddText("&8&K6A737D" + made + "\n&7From LORRAZO BidWise · " + basis + " · Confidential", occ);
            // &P is the page number and &N the page count.
            ps.Footer.Right.AddText("&8&K1B1F23Page &B&P&B of &B&N&B", occ);
        }
    }

    /// <summary>
    /// A statements tab: a title block with the range under it, the statements and tables down
    /// the page, a frozen header when there is a single block, and a link back to the contents.
    /// Widths are measured from the text written.
    /// </summary>
    private static IXLWorksheet AddReport(XLWorkbook wb, JsonElement s, Ctx c)
    {
        // The requested tab name goes through SheetName, so the returned worksheet's Name may
        // differ from the JSON "sheet" value.
        var ws = wb.Worksheets.Add(SheetName(wb, Str(s, "sheet")));
        var bs = Blocks(s);
        // The tab width n is the widest "head" among its blocks, with a minimum of 4; a block with
        // no head counts as one column.
        int n = Math.Max(4, bs.Max(b => b.TryGetProperty("head", out var h) ? h.GetArrayLength() : 1));
        var title = Str(s, "title");

        // The range string, not the period label, goes under the report title.
        int r = TitleBlock(ws, c, n, title, c.Range);
        var intro = Str(s, "intro");
        if (intro.Length > 0)
        {
            var m = ws.Range(r, 1, r, n);
            m.Merge();
            m.Value = intro;
            m.Style.Font.SetFontSize(9).Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetWrapText(true).Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            // The intro height assumes about 12 characters per column per line. A 200-character
            // intro across 5 columns gives 200/60 = 3.33, rounded up to 4 lines of 12.5, so 50
            // high; short intros get at least 14.
            ws.Row(r).Height = Math.Max(14, 12.5 * Math.Ceiling(intro.Length / (n * 12.0)));
            // Skipping two rows leaves a blank row under the intro.
            r += 2;
        }

        int frozen = 0;
        // widths is 1-based per column, with index 0 unused. Entries only grow through Fit, so
        // each column ends up as wide as its widest estimated text.
        var widths = new double[n + 1];
        foreach (var b in bs)
        {
            (r, int hr) = Str(b, "kind") == "stmt" ? Statement(ws, b, r, widths) : Table(ws, b, r, n, widths);
            // Only the first block's header row is kept. It is used for freezing and print titles
            // only when the tab has a single block.
            if (frozen == 0) frozen = hr;
            // Two rows of gap follow each block; PageSetup later gets r − 2 as the last used row.
            r += 2;
        }

        // Columns never go below 8 wide, and Fit already caps them at 46.
        for (int i = 1; i <= n; i++) ws.Column(i).Width = Math.Max(widths[i], 8);
        ws.Column(n + 1).Width = 3;
        // The back link sits in row 2 beyond a 3-wide gap column, outside the print area, which
        // ends at column n.
        var back = ws.Cell(2, n + 2);
        back.Value = "Back to contents";
        back.SetHyperlink(new XLHyperlink("'Contents'!A1"));
        back.Style.Font.SetFontSize(9).Font.SetFontColor(XLColor.FromHtml(Accent)).Font.SetUnderline();
        ws.Column(n + 2).Width = 16;

        // The tab prints landscape unless the block sets "port", once the measured widths add up
        // past 100 or there are more than 7 columns.
        bool land = !Bool(s, "port") && (widths.Skip(1).Sum() > 100 || n > 7);
        PageSetup(ws, c, title, land, bs.Count == 1 ? frozen : 0, r - 2, n);
        // FreezeRows(frozen) freezes everything down to the header row, title block included. That
        // only fits when a single block sits under that header.
        if (frozen > 0 && bs.Count == 1) ws.SheetView.FreezeRows(frozen);
        return ws;
    }

    /// <summary>
    /// Draws a thin top rule over the given 1-based columns; grand totals also get a double
    /// underline.
    /// </summary>
    private static void TotalRules(IXLWorksheet ws, int r, IEnumerable<int> cols, bool grand)
    {
        foreach (int c in cols)
        {
            var cc = ws.Cell(r, c);
            cc.Style.Border.SetTopBorder(XLBorderStyleValues.Thin).Border.SetTopBorderColor(XLColor.FromHtml(Rule));
            if (grand) cc.Style.Border.SetBottomBorder(XLBorderStyleValues.Double).Border.SetBottomBorderColor(XLColor.FromHtml(Rule));
        }
    }

    /// <summary>
    /// Writes one tabular block from "head", "fmt" and "rows" starting at row r, and returns the
    /// next free row and the header row. Missing trailing formats default to "text". Rows are
    /// arrays read by position, so a row shorter than head leaves its last cells empty.
    /// </summary>
    private static (int R, int HeadRow) Table(IXLWorksheet ws, JsonElement b, int r, int lastCol, double[] widths)
    {
        var head = Arr(b, "head").Select(x => x.GetString() ?? "").ToList();
        var fmt = Arr(b, "fmt").Select(x => x.GetString() ?? "text").ToList();
        while (fmt.Count < head.Count) fmt.Add("text");
        var rows = Arr(b, "rows").Select(x => x.EnumerateArray().ToList()).ToList();
        int n = head.Count;

        var titleText = Str(b, "title");
        if (titleText.Length > 0)
        {
            var t = ws.Cell(r, 1);
            t.Value = titleText;
            t.Style.Font.SetFontName(Title).Font.SetBold().Font.SetFontSize(11);
            ws.Row(r).Height = 18;
            r++;
        }

        int headRow = r;
        for (int i = 0; i < n; i++)
        {
            var cc = ws.Cell(r, i + 1);
            cc.Value = head[i];
            cc.Style.Alignment.SetHorizontal(IsNum(fmt[i]) ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left);
            // Header text counts at most 15 characters toward the width, because longer headers
            // wrap into the 28-high header row.
            Fit(widths, i + 1, Math.Min(head[i].Length, 15) + 2);
        }
        ws.Range(r, 1, r, n).Style.Font.SetBold().Font.SetFontSize(9).Alignment.SetWrapText(true).Alignment.SetVertical(XLAlignmentVerticalValues.Bottom)
            .Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Rule));
        ws.Row(r).Height = head.Any(h => h.Length > 14) ? 28 : 17;
        r++;

        int firstDataRow = r;
        // With no rows, the block is a single merged message, with no totals and no filter.
        if (rows.Count == 0)
        {
            var m = ws.Range(r, 1, r, n);
            m.Merge();
            var empty = Str(b, "empty");
            m.Value = empty is { Length: > 0 } ? empty : "Nothing in this period.";
            m.Style.Font.SetFontColor(XLColor.FromHtml(Grey));
            ws.Row(r).Height = 20;
            return (r + 1, headRow);
        }

        // group is the zero-based column whose values split rows into sections; -1 means no
        // grouping.
        int group = b.TryGetProperty("group", out var gg) && gg.ValueKind == JsonValueKind.Number ? gg.GetInt32() : -1;
        // Money columns are always totalled; "num" and "int" columns are totalled only when the
        // block sets "sumNum".
        var sumCols = Enumerable.Range(0, n)
            .Where(i => fmt[i] == "money" || ((fmt[i] is "num" or "int") && Bool(b, "sumNum"))).ToList();
        // Each ratio is [target, numerator, denominator] as zero-based columns, and entries of any
        // other length are dropped. On each total row, the target cell becomes numerator ÷
        // denominator.
        var ratios = Arr(b, "ratio").Select(x => x.EnumerateArray().Select(v => v.GetInt32()).ToArray()).Where(x => x.Length == 3).ToList();

        // The first text column other than the group one carries names and total labels.
        int nameCol = Enumerable.Range(0, n).FirstOrDefault(i => !IsNum(fmt[i]) && i != group);

        // GroupBy keeps groups in the order of each key's first row, so sections follow the input
        // rather than being sorted; non-string keys use their raw JSON text. Without a usable
        // group column, all rows form one group keyed "". First cannot fail there because rows is
        // not empty at this point.
        var groups = group >= 0 && group < n
            ? rows.GroupBy(x => x[group].ValueKind == JsonValueKind.String ? x[group].GetString() ?? "" : x[group].ToString()).ToList()
            : new[] { rows.GroupBy(_ => "").First() }.ToList();

        // money0 marks the first data row of the table, or of each group, which gets the $ format;
        // later rows omit it.
        bool money0 = true;
        foreach (var grp in groups)
        {
            int gTop = r;
            if (group >= 0)
            {
                // The group's key as a bold heading over its rows.
                var k = ws.Cell(r, 1);
                k.Value = grp.Key.Length > 0 ? grp.Key : "(none)";
                k.Style.Font.SetBold();
                ws.Row(r).Height = 18;
                ws.Row(r).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Bottom);
                r++;
                gTop = r;
                money0 = true;
            }
            foreach (var row in grp)
            {
                int maxLines = 1;
                for (int i = 0; i < n && i < row.Count; i++)
                {
                    // On data rows the group column is left blank, since its value is the section
                    // heading; it still gets a width of at least 3.
                    if (i == group) { Fit(widths, i + 1, 3); continue;
                    }
                    var cell = ws.Cell(r, i + 1);
                    // Put returns the number of wrapped lines the cell needs.
                    int lines = Put(cell, row[i], fmt[i], widths, i + 1, money0);
                    // Long free text wraps rather than running past the cell to the right.
                    maxLines = Math.Max(maxLines, lines);
                }
                // In grouped tables, names are indented one step under the group heading.
                if (group >= 0) ws.Cell(r, nameCol + 1).Style.Alignment.SetIndent(1);
                ws.Range(r, 1, r, n).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
                // Wrapped rows get 12.5 per line plus 2, so three lines make 39.5; single-line
                // rows are 15.
                ws.Row(r).Height = maxLines > 1 ? 12.5 * maxLines + 2 : 15;
                money0 = false;
                r++;
            }

            if (group >= 0)
            {
                // a live subtotal under every group
                var tl = ws.Cell(r, nameCol + 1);
                tl.Value = "Total " + grp.Key;
                tl.Style.Font.SetBold();
                foreach (int ci in sumCols)
                {
                    var tc = ws.Cell(r, ci + 1);
                    // SUBTOTAL with 109 sums the group's rows while skipping rows hidden by a
                    // filter or by hand, and ignores other SUBTOTAL cells in its range. A group in
                    // rows 10 to 13 of column D totals with SUBTOTAL(109,D10:D13) on row 14.
                    tc.FormulaA1 = $"SUBTOTAL(109,{Col(ci + 1)}{gTop}:{Col(ci + 1)}{r - 1})";
                    tc.Style.NumberFormat.Format = fmt[ci] == "money" ? Money2 : "#,##0";
                    tc.Style.Font.SetBold();
                }
                foreach (var q in ratios) Ratio(ws, r, q);
                TotalRules(ws, r, sumCols.Select(i => i + 1), false);
                ws.Row(r).Height = 16;
                r++;
                // An 8-high spacer row follows each group total.
                ws.Row(r).Height = 8;
                r++;
            }
        }

        // The grand total is written unless "total" is false. It also needs at least one summed
        // column, and either more than one row or a grouped table.
        if (!(b.TryGetProperty("total", out var tot) && tot.ValueKind == JsonValueKind.False) && sumCols.Count > 0 && (rows.Count > 1 || group >= 0))
        {
            // In grouped tables the label goes in column A, left of the indented names; otherwise
            // it goes in the name column.
            var tl = ws.Cell(r, (group >= 0 ? 0 : nameCol) + 1);
            tl.Value = Str(b, "totalLabel") is { Length: > 0 } tt ? tt : "Total";
            foreach (int ci in sumCols)
            {
                var tc = ws.Cell(r, ci + 1);
                // The grand total spans from the first data row to just above itself, group
                // headings, subtotals and spacers included. Because SUBTOTAL ignores nested
                // SUBTOTAL cells, each group's amounts are counted once.
                tc.FormulaA1 = $"SUBTOTAL(109,{Col(ci + 1)}{firstDataRow}:{Col(ci + 1)}{r - 1})";
                tc.Style.NumberFormat.Format = fmt[ci] == "money" ? Money2 : "#,##0";
            }
            foreach (var q in ratios) Ratio(ws, r, q);
            ws.Range(r, 1, r, n).Style.Font.SetBold();
            // The double rule covers the summed columns and each ratio's target column.
            TotalRules(ws, r, sumCols.Select(i => i + 1).Concat(ratios.Select(q => q[0] + 1)), true);
            ws.Row(r).Height = 18;
            r++;
        }
        // The filter covers the header and data rows and stops before the total row, so sorting or
        // filtering leaves the total in place; grouped tables get none.
        if (group < 0 && rows.Count > 1) ws.Range(headRow, 1, firstDataRow + rows.Count - 1, n).SetAutoFilter();
        return (r, headRow);
    }

    /// <summary>
    /// Writes IFERROR(numerator/denominator,0) on row r as a percent. For q = [4, 2, 3] on row 20,
    /// E20 gets IFERROR(C20/D20,0), and a zero denominator shows 0 instead of an error.
    /// </summary>
    private static void Ratio(IXLWorksheet ws, int r, int[] q)
    {
        var cell = ws.Cell(r, q[0] + 1);
        cell.FormulaA1 = $"IFERROR({Col(q[1] + 1)}{r}/{Col(q[2] + 1)}{r},0)";
        cell.Style.NumberFormat.Format = PctFmt;
    }

    /// <summary>
    /// Writes a statement block: column 1 holds labels and each other head is a figure column. Each
    /// row object has "s" for its kind (h heading, l line, memo, pct, t total, gt grand total) and
    /// "l" for its label. It also has either "v" values by column or "f" with "refs" to build a
    /// live formula.
    /// </summary>
    private static (int R, int HeadRow) Statement(IXLWorksheet ws, JsonElement b, int r, double[] widths)
    {
        var head = Arr(b, "head").Select(x => x.GetString() ?? "").ToList();
        int n = head.Count;
        int headRow = r;
        for (int i = 0; i < n; i++)
        {
            var cc = ws.Cell(r, i + 1);
            cc.Value = head[i];
            cc.Style.Alignment.SetHorizontal(i == 0 ? XLAlignmentHorizontalValues.Left : XLAlignmentHorizontalValues.Right);
            // The label column aims at 34 wide and the figure columns at 14, before Fit's 5%
            // margin.
            Fit(widths, i + 1, i == 0 ? 34 : 14);
        }
        ws.Range(r, 1, r, n).Style.Font.SetBold().Font.SetFontSize(9).Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Rule));
        ws.Row(r).Height = 17;
        r++;

        var rows = Arr(b, "rows").ToList();
        // at maps each row's position in the JSON to its sheet row, so refs can name rows by
        // index. Entries for rows not yet written are still 0, so refs need to point back at
        // earlier rows.
        var at = new int[rows.Count];
        bool money0 = true;
        for (int i = 0; i < rows.Count; i++)
        {
            var x = rows[i];
            at[i] = r;
            var kind = Str(x, "s");
            var label = Str(x, "l");
            var lc = ws.Cell(r, 1);
            lc.Value = label;
            Fit(widths, 1, label.Length + 5);
            // A heading row writes no figures and resets money0, so the first row under it gets
            // the $ format.
            if (kind == "h")
            {
                lc.Style.Font.SetBold();
                ws.Row(r).Height = 20;
                lc.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Bottom);
                r++;
                money0 = true;
                continue;
            }
            // line items and memos sit one indent deeper than the rest
            lc.Style.Alignment.SetIndent(kind == "l" || kind == "memo" ? 2 : kind == "pct" ? 1 : 1);

            var frm = Str(x, "f");
            var refs = Arr(x, "refs").Select(v => v.GetInt32()).ToList();
            var vals = Arr(x, "v").ToList();
            // col runs over the figure columns: zero-based col is sheet column col + 1 and value
            // index col − 1.
            for (int col = 1; col < n; col++)
            {
                var cc = ws.Cell(r, col + 1);
                string S = Col(col + 1);
                // With refs [1, 3], at[1] = 8 and at[3] = 10, column B gets SUM(B8,B10). "diff"
                // gives B8-B10 and "pct" gives IFERROR(B8/B10,0). "diff" and "pct" need exactly
                // two refs; otherwise the row falls through to its "v" values.
                if (frm == "sum" && refs.Count > 0) cc.FormulaA1 = "SUM(" + string.Join(",", refs.Select(j => $"{S}{at[j]}")) + ")";
                else if (frm == "diff" && refs.Count == 2) cc.FormulaA1 = $"{S}{at[refs[0]]}-{S}{at[refs[1]]}";
                else if (frm == "pct" && refs.Count == 2) cc.FormulaA1 = $"IFERROR({S}{at[refs[0]]}/{S}{at[refs[1]]},0)";
                else if (col - 1 < vals.Count)
                {
                    var v = vals[col - 1];
                    // A non-number value such as null leaves the cell empty, but the cell still
                    // gets its number format below.
                    if (v.ValueKind == JsonValueKind.Number) cc.Value = v.GetDouble();
                }
                // currency sign on totals and on the first row under a heading
                var money = kind != "pct" && frm != "pct" && (kind is "t" or "gt" || money0);
                // Percent rows and percent formulas use the percent format. Totals and the first
                // row under a heading carry $, and other rows use the plain money format.
                cc.Style.NumberFormat.Format = frm == "pct" || kind == "pct" ? PctFmt : money ? Money2 : MoneyFmt;
            }
            if (kind == "t")
            {
                ws.Range(r, 1, r, n).Style.Font.SetBold();
                TotalRules(ws, r, Enumerable.Range(2, n - 1), false);
            }
            else if (kind == "gt")
            {
                ws.Range(r, 1, r, n).Style.Font.SetBold().Font.SetFontSize(11);
                TotalRules(ws, r, Enumerable.Range(2, n - 1), true);
                ws.Row(r).Height = 20;
            }
            else if (kind == "pct") ws.Range(r, 1, r, n).Style.Font.SetFontColor(XLColor.FromHtml(Grey));
            else if (kind == "memo") ws.Range(r, 1, r, n).Style.Font.SetFontColor(XLColor.FromHtml(Grey));
            // Grand totals keep the 20 height set above; totals get 17 and other rows 15.
            if (kind != "gt") ws.Row(r).Height = kind == "t" ? 17 : 15;
            money0 = false;
            r++;
        }
        return (r, headRow);
    }

    /// <summary>
    /// Words that turn a "status" cell red when found anywhere in its text, ignoring case.
    /// </summary>
    private static readonly string[] Alarm = ["overdue", "missing", "needs a 1099", "needs a t5018", "late"];

    /// <summary>
    /// Writes one cell's value with the right number format and reports how many lines the text
    /// needs, so the row can grow rather than running long text onto the next column.
    /// </summary>
    private static int Put(IXLCell cell, JsonElement v, string fmt, double[] widths, int col, bool firstRow)
    {
        // shown estimates the displayed text and is used only to size the column and count lines.
        string shown = "";
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                var d = v.GetDouble();
                cell.Value = d;
                // Money uses $ only on a first row, "num" shows up to two decimals, and unknown
                // formats fall back to General.
                cell.Style.NumberFormat.Format = fmt switch { "money" when !firstRow => MoneyFmt, "money" => Money2, "pct" => PctFmt, "int" => "#,##0", "num" => "#,##0.##", _ => "General" };
                shown = fmt == "money" ? d.ToString("$#,##0.00 ", System.Globalization.CultureInfo.InvariantCulture) : d.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);
                break;
            case JsonValueKind.String:
                var s = v.GetString() ?? "";
                // An empty string writes nothing and leaves the cell as it was. JSON null, true,
                // false, arrays and objects also reach the end with shown empty and write nothing.
                if (s.Length == 0) break;
                // An ISO date in a date column becomes a real date.
                if (fmt == "date" && DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                {
                    cell.Value = dt;
                    cell.Style.NumberFormat.Format = "mm/dd/yyyy";
                    cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                    // A fixed 10-character placeholder sizes the column for the mm/dd/yyyy
                    // display.
                    shown = "00/00/0000";
                    break;
                }
                cell.Value = s;
                shown = s;
                if (fmt == "status" && Alarm.Any(a => s.Contains(a, StringComparison.OrdinalIgnoreCase))) cell.Style.Font.SetFontColor(XLColor.FromHtml(Signal));
                break;
        }
        // Only text and status cells wrap. Past 34 characters they wrap at width 34 and count
        // about 33 characters per line, so a 100-character note needs ceil(100/33) = 4 lines.
        bool wide = shown.Length > 34 && (fmt == "text" || fmt == "status");
        if (wide)
        {
            cell.Style.Alignment.SetWrapText(true);
            Fit(widths, col, 34);
            return (int)Math.Ceiling(shown.Length / 33.0);
        }
        // Unwrapped values get two characters of padding.
        Fit(widths, col, shown.Length + 2);
        return 1;
    }

    /// <summary>
    /// Fills the contents tab over four columns. It writes a title block with the contact line,
    /// optional scope rows from the pack's "contents" object, optional company details, one linked
    /// row per tab, then optional notes and key dates.
    /// </summary>
    private static void BuildContents(IXLWorksheet ws, List<(string Sheet, string Title, string Intro, int Rows)> names,
        JsonElement pack, Ctx c, bool hasDash)
    {
        int r = TitleBlock(ws, c, 4, "Accountant pack", c.Period + " · " + c.Range, true);

        // Scope rows from the caller, only when they gave them.
        var pc = pack.TryGetProperty("contents", out var ci) && ci.ValueKind == JsonValueKind.Object ? ci : default;
        // Each scope row is written only when its key holds a non-empty string; a missing
        // "contents" object leaves pc default, so none are written.
        foreach (var (k, lab) in new[] { ("for", "Prepared for"), ("by", "Prepared by"), ("basis", "Basis") })
        {
            var v = Str(pc, k);
            if (v.Length == 0) continue;
            var c1 = ws.Cell(r, 1);
            c1.Value = lab;
            c1.Style.Font.SetFontColor(XLColor.FromHtml(Grey));
            var m = ws.Range(r, 2, r, 4);
            m.Merge();
            m.Value = v;
            ws.Row(r).Height = 15;
            r++;
        }
        r++;

        // Company details, when the caller has them, one named line each.
        var det = c.Co.Details;
        if (det is { Count: > 0 })
        {
            var h = ws.Range(r, 1, r, 4);
            h.Merge();
            h.Value = "Company details";
            h.Style.Font.SetBold().Font.SetFontSize(9).Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Rule));
            ws.Row(r).Height = 17;
            r++;
            foreach (var (what, was) in det)
            {
                var lab = ws.Cell(r, 1);
                lab.Value = what;
                lab.Style.Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetVertical(XLAlignmentVerticalValues.Top);
                var m = ws.Range(r, 2, r, 4);
                m.Merge();
                m.Value = was ?? "";
                m.Style.Alignment.SetWrapText(true).Alignment.SetVertical(XLAlignmentVerticalValues.Top);
                // About 80 characters fit per line across the merged B:D. A 170-character value
                // takes 3 lines, 45 high; null or short values take one line.
                ws.Row(r).Height = 15 * Math.Max(1, (int)Math.Ceiling((was?.Length ?? 0) / 80.0));
                r++;
            }
            r++;
        }

        foreach (var (h, col) in new[] { ("Report", 1), ("What it shows", 2), ("Lines", 4) })
        {
            var cc = ws.Cell(r, col);
            cc.Value = h;
            if (col == 4) cc.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        }
        ws.Range(r, 2, r, 3).Merge();
        ws.Range(r, 1, r, 4).Style.Font.SetBold().Font.SetFontSize(9).Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Rule));
        ws.Row(r).Height = 17;
        int headRow = r;
        r++;

        var rows = new List<(string Sheet, string Title, string Intro, int Rows)>();
        // The dashboard row is added here with Rows 0, so its Lines cell stays blank.
        if (hasDash) rows.Add(("Dashboard", "Dashboard", "The period at a glance. In the yellow dropdowns pick Show (the year, a quarter or a month), then Which one; the figures and charts follow. Pick a job to see its own figures.", 0));
        rows.AddRange(names);
        foreach (var (sheet, title, intro, n) in rows)
        {
            var link = ws.Cell(r, 1);
            // A tab with no title shows its sheet name instead.
            link.Value = title.Length > 0 ? title : sheet;
            // quoted name, so a space or apostrophe in the tab name cannot split the target
            link.SetHyperlink(new XLHyperlink("'" + sheet.Replace("'", "''") + "'!A1"));
            link.Style.Font.SetFontColor(XLColor.FromHtml(Accent)).Font.SetUnderline(XLFontUnderlineValues.None).Alignment.SetWrapText(true);
            var d = ws.Range(r, 2, r, 3);
            d.Merge();
            d.Value = intro;
            d.Style.Font.SetFontSize(9).Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetWrapText(true);
            var cn = ws.Cell(r, 4);
            // Line counts of 0 are left blank, including statement-only tabs, which CountRows does
            // not count.
            if (n > 0) cn.Value = n;
            cn.Style.Font.SetFontColor(XLColor.FromHtml(Grey));
            // The row height set next allows about 82 characters per intro line and 30 per link
            // line, and takes the larger line count. A 170-character intro needs 3 lines and a
            // 20-character link 1, giving 3 × 12.5 + 7 = 44.5.
            ws.Range(r, 1, r, 4).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            // big enough for the longer of the link and the intro
            ws.Row(r).Height = (Math.Ceiling(Math.Max(1, intro.Length) / 82.0) > Math.Ceiling(link.GetString().Length / 30.0)
                ? Math.Ceiling(Math.Max(1, intro.Length) / 82.0) : Math.Ceiling(link.GetString().Length / 30.0)) * 12.5 + 7;
            r++;
        }
        r++;
        foreach (var (heading, key) in new[] { ("Notes", "notes"), ("Key dates", "dates") })
        {
            // Blank entries are dropped, and a section with no lines writes no heading.
            var lines = Arr(pc, key).Select(v => v.GetString() ?? "").Where(v => v.Length > 0).ToList();
            if (lines.Count == 0) continue;
            var h = ws.Cell(r, 1);
            h.Value = heading;
            h.Style.Font.SetFontName(Title).Font.SetBold().Font.SetFontSize(11);
            ws.Row(r).Height = 20;
            r++;
            foreach (var line in lines)
            {
                var m = ws.Range(r, 1, r, 4);
                m.Merge();
                m.Value = line;
                m.Style.Font.SetFontSize(9.5).Alignment.SetWrapText(true).Alignment.SetVertical(XLAlignmentVerticalValues.Top);
                // About 112 characters fit per line across the merged A:D.
                ws.Row(r).Height = Math.Ceiling(line.Length / 112.0) * 13 + 3;
                r++;
            }
            r++;
        }
        // The contents tab uses fixed widths rather than measuring its text.
        ws.Column(1).Width = 30;
        ws.Column(2).Width = 46;
        ws.Column(3).Width = 26;
        ws.Column(4).Width = 8;
        // The tab prints portrait, with the report list header repeating on each printed page.
        PageSetup(ws, c, "Contents", false, headRow, r, 4);
    }

    /// <summary>
    /// Writes the dashboard's figures to a hidden "Dashboard data" tab, then lays out the visible
    /// dashboard as formulas over it. The period chosen in the dropdowns is turned into one hidden
    /// column index that each card reads through INDEX. Charts are queued into charts, not drawn
    /// here. The data tab also holds the dropdown lists, which are exposed as workbook names.
    /// </summary>
    private static void BuildDashboard(XLWorkbook wb, IXLWorksheet ws, JsonElement d, Ctx c, List<ChartSpec> charts)
    {
        var data = wb.Worksheets.Add("Dashboard data");
        data.Visibility = XLWorksheetVisibility.Hidden;

        // data layout: a header row of periods, then three rows per KPI (value, change, comparison
        // note), then one row per cost kind, the quarters, the jobs and the aging buckets.
        var periods = Arr(d, "periods").Select(x => x.GetString() ?? "").ToList();
        // The np periods occupy data columns B onward. last is the column letter of the final one,
        // and names is the header range that MATCH searches.
        int np = periods.Count;
        string last = Col(np + 1);
        data.Cell(1, 1).Value = "Period";
        for (int i = 0; i < np; i++) data.Cell(1, i + 2).Value = periods[i];
        string names = $"'Dashboard data'!$B$1:${last}$1";

        int row = 2;
        var kpis = Arr(d, "kpis").ToList();
        // krow keeps each KPI's label, its three data rows (value, change, comparison) and whether
        // a fall counts as good.
        var krow = new List<(string Label, int V, int Dv, int Cmp, bool Bad)>();
        foreach (var k in kpis)
        {
            data.Cell(row, 1).Value = Str(k, "label");
            // Take drops values beyond the np period columns, so each KPI row lines up with the
            // period header.
            foreach (var (x, i) in Arr(k, "v").Select((x, i) => (x, i)).Take(np)) data.Cell(row, i + 2).Value = x.GetDouble();
            // A non-numeric change is written as "", so the card can show nothing for it.
            foreach (var (x, i) in Arr(k, "d").Take(np).Select((x, i) => (x, i)))
                if (x.ValueKind == JsonValueKind.Number) data.Cell(row + 1, i + 2).Value = x.GetDouble(); else data.Cell(row + 1, i + 2).Value = "";
            foreach (var (x, i) in Arr(k, "cmp").Take(np).Select((x, i) => (x, i)))
                data.Cell(row + 2, i + 2).Value = x.GetString() ?? "";
            // lowerIsBetter swaps the green and red on the card's change cell.
            krow.Add((Str(k, "label"), row, row + 1, row + 2, Bool(k, "lowerIsBetter")));
            row += 3;
        }
        row++;
        // costFirst is the first cost-kind row; the job cost table reads row costFirst + i for the
        // i-th kind.
        int costFirst = row;
        var costs = Arr(d, "costs").ToList();
        foreach (var k in costs)
        {
            data.Cell(row, 1).Value = Str(k, "k");
            foreach (var (x, i) in Arr(k, "v").Select((x, i) => (x, i)).Take(np)) data.Cell(row, i + 2).Value = x.GetDouble();
            row++;
        }
        int nc = costs.Count;
        row++;

        // quarterly series for the quarter chart
        var q = d.TryGetProperty("quarters", out var qd) ? qd : default;
        var qCats = Arr(q, "cats").Select(x => x.GetString() ?? "").ToList();
        // The quarter chart's category labels come from this row, column B onward; column A stays
        // empty.
        int qHeadRow = row;
        for (int i = 0; i < qCats.Count; i++) data.Cell(row, i + 2).Value = qCats[i];
        row++;
        var qSer = new List<(string Name, int Row, double[] V)>();
        foreach (var s in Arr(q, "series"))
        {
            data.Cell(row, 1).Value = Str(s, "name");
            var v = Arr(s, "v").Select(x => x.GetDouble()).ToArray();
            for (int i = 0; i < v.Length; i++) data.Cell(row, i + 2).Value = v[i];
            qSer.Add((Str(s, "name"), row, v));
            row++;
        }
        row++;

        // per-job figures, one row per job; the job dropdown picks a row with INDEX and MATCH
        var jb = d.TryGetProperty("jobs", out var jd) && jd.ValueKind == JsonValueKind.Object ? jd : default;
        // The jobs data is a header row at jTop, filled from column A, then one row per job with
        // its name in column A, which the job dropdown matches on.
        var jHeads = Arr(jb, "head").Select(x => x.GetString() ?? "").ToList();
        var jFmts = Arr(jb, "fmt").Select(x => x.GetString() ?? "money").ToList();
        var jRows = Arr(jb, "rows").Select(x => x.EnumerateArray().ToList()).ToList();

        // Stores a year as a number when the text parses as an integer, with format "0" so no
        // thousands separator shows. Text that does not parse is stored as it is.
        void SetYear(IXLCell x, string text)
        {
            if (int.TryParse(text, out var year)) { x.Value = year; x.Style.NumberFormat.Format = "0"; return; }
            x.Value = text;
        }
        // Builds an absolute range of rows 2 to 1 + n in one data column. An n below 1 still
        // covers row 2, so an empty list names one blank cell rather than a broken range.
        string LR(int col, int n) => $"'Dashboard data'!${Col(col)}$2:${Col(col)}${1 + Math.Max(1, n)}";

        int jTop = row;
        for (int i = 0; i < jHeads.Count; i++) data.Cell(row, i + 1).Value = jHeads[i];
        row++;
        foreach (var block in jRows)
        {
            for (int i = 0; i < block.Count; i++)
            {
                var v = block[i];
                if (v.ValueKind == JsonValueKind.Number) data.Cell(row, i + 1).Value = v.GetDouble();
                else data.Cell(row, i + 1).Value = v.GetString() ?? "";
            }
            row++;
        }
        // jEnd is the last job row; with no jobs it equals jTop.
        int jEnd = row - 1;
        row++;

        var ag = new List<(string Title, int Top, int N, string Shade, List<string> Cats, double[] Vals)>();
        // Receivables and payables aging are each optional. Their cats go in column A and amounts
        // in B, with missing amounts written as 0 and a blank row after each set.
        foreach (var (key, shade) in new[] { ("arAging", Accent), ("apAging", "#57606A") })
        {
            if (!d.TryGetProperty(key, out var g) || g.ValueKind != JsonValueKind.Object) continue;
            var cats = Arr(g, "cats").Select(x => x.GetString() ?? "").ToList();
            var vals = Arr(g, "v").Select(x => x.GetDouble()).ToArray();
            for (int i = 0; i < cats.Count; i++)
            {
                data.Cell(row + i, 1).Value = cats[i];
                data.Cell(row + i, 2).Value = i < vals.Length ? vals[i] : 0;
            }
            // ag keeps each set's data rows and values for its chart and for the all-zero check.
            ag.Add((Str(g, "title"), row, cats.Count, shade, cats, vals));
            row += cats.Count + 1;
        }

        // Columns A and N are 2-wide margins, and B through M give twelve equal content columns
        // that the cards, tables and chart anchors divide between them.
        ws.Column(1).Width = 2;
        for (int i = 2; i <= 13; i++) ws.Column(i).Width = 11.3;
        ws.Column(14).Width = 2;
        ws.ShowGridLines = false;
        int r = 1;
        if (!string.IsNullOrEmpty(c.Banner))
        {
            var b = ws.Range(r, 2, r, 13);
            b.Merge();
            b.Value = c.Banner!;
            b.Style.Font.SetBold().Font.SetFontColor(XLColor.FromHtml(Signal));
            r++;
        }

        // masthead, logo floated to the far right edge
        var t1 = ws.Range(r, 2, r, 9);
        t1.Merge();
        t1.Value = c.Co.Name;
        t1.Style.Font.SetFontName(Title).Font.SetBold().Font.SetFontSize(18);
        if (c.Co.Logo is { Length: > 0 } logo)
        {
            try
            {
                using var ms = new MemoryStream(logo);
                var pic = ws.AddPicture(ms);
                double z = 34.0 / pic.OriginalHeight;
                if (pic.OriginalWidth * z > 130) z = 130.0 / pic.OriginalWidth;
                z = Math.Min(1, z);
                // The logo is fitted to 34 high and 130 wide and never enlarged. It is anchored in
                // column L and shifted right by 2 × 84 − w pixels: at 130 wide it starts 38 px in,
                // at 60 wide 108 px in, and at 168 or wider at L's left edge.
                int w = (int)(pic.OriginalWidth * z), hh = 84;
                int offset = Math.Max(0, hh * 2 - w);
                pic.MoveTo(ws.Cell(r, 12), offset, 2).Scale(z, false);
            }
            catch { /* a logo we cannot read is not worth failing the pack over */ }
        }
        ws.Row(r).Height = 30;
        r++;
        var t2 = ws.Range(r, 2, r, 9);
        t2.Merge();
        t2.Value = "Dashboard · invoices, payments, bills and job costs from LORRAZO BidWise";
        t2.Style.Font.SetFontColor(XLColor.FromHtml(Grey));
        var t3 = ws.Range(r, 10, r, 13);
        t3.Merge();
        t3.Value = c.Made.Length > 0 ? "Prepared " + c.Made + (c.By.Length > 0 ? " by " + c.By : "") : "";
        t3.Style.Font.SetFontSize(8).Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        ws.Row(r).Height = 16;
        r++;
        // A thin rule under B:M closes the masthead.
        ws.Range(r, 2, r, 13).Style.Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Rule));
        ws.Row(r).Height = 6;
        r++;
        ws.Row(r).Height = 10;
        r++;

        // dropdown rows
        void DropLabel(int col, string text)
        {
            var h = ws.Cell(r, col);
            h.Value = text;
            h.Style.Font.SetFontSize(9).Font.SetFontColor(XLColor.FromHtml(Grey));
        }
        // Merges two cells into a yellow input box; the validation is attached to the box's first
        // cell.
        IXLRange DropBox(int col, string value)
        {
            var m = ws.Range(r, col, r, col + 1);
            m.Merge();
            m.Value = value;
            m.Style.Font.SetBold().Font.SetFontSize(11).Fill.SetBackgroundColor(XLColor.FromHtml(Input))
              .Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(XLColor.FromHtml(InputLine))
              .Alignment.SetIndent(1).Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            return m;
        }

        // --- the period the dashboard is about: the year, a quarter or a month --------------
        // periods[0] is the year, the next four the quarters, the rest the months.
        var pIdx = d.TryGetProperty("pick", out var pk) && pk.ValueKind == JsonValueKind.Number ? Math.Clamp(pk.GetInt32(), 0, Math.Max(0, np - 1)) : 0;
        var preset = np > 0 ? periods[0] : "";
        // A first label beginning "Year " keeps only what follows it, so the year dropdown holds
        // the bare year.
        string show = preset.StartsWith("Year ") ? preset[5..] : preset;
        const int nq = 4;
        // The lists the dropdowns read, as named ranges beside the data.
        int s1 = np + 8;
        data.Cell(1, s1).Value = "Show";
        string[] shows = ["Year", "Quarter", "Month"];
        for (int i = 0; i < 3; i++) data.Cell(2 + i, s1).Value = shows[i];
        data.Cell(1, s1 + 1).Value = "Year";
        SetYear(data.Cell(2, s1 + 1), show);
        data.Cell(1, s1 + 2).Value = "Quarter";
        data.Cell(1, s1 + 3).Value = "Month";
        // The quarter list takes at most four periods after the first, fewer when the list is
        // short; the periods after those are the months.
        var qVals = periods.Skip(1).Take(Math.Min(nq, Math.Max(0, np - 1))).ToList();
        var mVals = periods.Skip(nq + 1).ToList();
        for (int i = 0; i < qVals.Count; i++) data.Cell(2 + i, s1 + 2).Value = qVals[i];
        for (int i = 0; i < mVals.Count; i++) data.Cell(2 + i, s1 + 3).Value = mVals[i];
        // The names are "Pack" plus the exact Show choices, because the Which list is found by
        // joining "Pack" to the Show cell's text.
        wb.DefinedNames.Add("PackShow", LR(s1, 3));
        wb.DefinedNames.Add("PackYear", LR(s1 + 1, 1));
        wb.DefinedNames.Add("PackQuarter", LR(s1 + 2, qVals.Count));
        wb.DefinedNames.Add("PackMonth", LR(s1 + 3, mVals.Count));

        // Index 0 preselects Year, 1 to 4 Quarter, and later indexes Month.
        string showDef = pIdx == 0 ? "Year" : pIdx <= nq ? "Quarter" : "Month";
        string whichDef = pIdx == 0 ? show : periods[pIdx];
        DropLabel(2, "Year"); DropLabel(5, "Show"); DropLabel(8, "Which");
        ws.Row(r).Height = 15;
        r++;

        var ddYear = DropBox(2, "");
        SetYear(ddYear.FirstCell(), show);
        var vYear = ddYear.FirstCell().CreateDataValidation();
        vYear.List("PackYear", true);
        vYear.ShowInputMessage = false;
        vYear.ErrorTitle = "Year";
        vYear.ErrorMessage = "This pack holds " + show + " only. For another year, make its Accountant pack in LORRAZO BidWise.";
        vYear.ShowErrorMessage = true;
        var ddShow = DropBox(5, showDef);
        var ddWhich = DropBox(8, whichDef);
        // For Year, Which is written as a number so it matches the year list entry, which SetYear
        // also stored as a number.
        if (pIdx == 0) SetYear(ddWhich.FirstCell(), show);   // a number, as in the year list
        // Absolute references to the Show and Which boxes, read by the hidden helper formulas.
        string vShow = $"Dashboard!${Col(5)}${r}", vWhich = $"Dashboard!${Col(8)}${r}";
        var show1 = ddShow.FirstCell().CreateDataValidation();
        show1.List("PackShow", true);
        show1.ShowInputMessage = false;
        show1.ErrorTitle = "Show";
        show1.ErrorMessage = "Pick Year, Quarter or Month.";
        show1.ShowErrorMessage = true;
        var which = ddWhich.FirstCell().CreateDataValidation();
        // INDIRECT turns "Pack" plus the Show value into a name, so Show = Quarter offers
        // PackQuarter and Show = Month offers PackMonth. The Dashboard! prefix is dropped because
        // the validation sits on the same sheet.
        which.List("INDIRECT(\"Pack\"&" + vShow.Replace("Dashboard!", "") + ")", true);
        which.ShowInputMessage = false;
        which.ErrorTitle = "Which";
        which.ErrorMessage = "Pick one from the list.";
        which.ShowErrorMessage = true;
        var changes = ws.Range(r, 11, r, 13);
        changes.Merge();
        changes.Value = "Every figure and chart on this page follows these picks.";
        changes.Style.Font.SetFontSize(8).Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetVertical(XLAlignmentVerticalValues.Center).Alignment.SetWrapText(true);
        ws.Row(r).Height = 22;

        // Hidden cells that turn the picks into the period's name, its column and its label.
        string inQ = $"ISNUMBER(MATCH({vWhich},PackQuarter,0))", inM = $"ISNUMBER(MATCH({vWhich},PackMonth,0))";
        data.Cell(1, np + 3).Value = "Picked";
        // Works out the picked period's name. It is the Which value when that belongs to the list
        // Show names, otherwise that list's first entry, and the preset year label when Show is
        // Year. A stale Which left after changing Show therefore falls back to a valid period.
        data.Cell(1, np + 5).FormulaA1 =
            $"IF({vShow}=\"Quarter\",IF({inQ},{vWhich},INDEX(PackQuarter,1)),IF({vShow}=\"Month\",IF({inM},{vWhich},INDEX(PackMonth,1)),\"{preset}\"))";
        // Finds the name's position among the period headers, where 1 means column B, the year.
        // With four quarters after the year, picking the third quarter gives 4, so the cards read
        // column E. An unknown name falls back to 1.
        data.Cell(1, np + 4).FormulaA1 =
            $"IFERROR(MATCH({Col(np + 5)}1,{names},0),1)";
        // The label used in headings: a name starting with Q gets the year appended, and other
        // names are used as they are.
        data.Cell(1, np + 6).FormulaA1 =
            $"IF(LEFT({Col(np + 5)}1,1)=\"Q\",{Col(np + 5)}1&\" {show}\",{Col(np + 5)}1)";

        // Which is blanked while Show is Year, and red when it is not in the list Show names.
        ddWhich.AddConditionalFormat().WhenIsTrue($"{Col(5)}{r}=\"Year\"")
            .Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(XLColor.White).Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(XLColor.FromHtml(Faint));
        ddWhich.AddConditionalFormat().WhenIsTrue($"AND({Col(5)}{r}<>\"Year\",NOT(ISNUMBER(MATCH({Col(8)}{r},INDIRECT(\"Pack\"&{Col(5)}{r}),0))))")
            .Font.SetFontColor(XLColor.FromHtml(Signal));

        // pickedLabel and pickedCol are sheet-qualified, so formulas on the dashboard can read the
        // helper cells.
        string pickedLabel = "'Dashboard data'!$" + Col(np + 6) + "$1";
        string pickedCol = "'Dashboard data'!$" + Col(np + 4) + "$1";

        // --- KPIs ----------------------------------------------------------------------
        r += 2;
        int kTop = r;
        // Up to four KPI cards share the twelve columns: four cards take 3 columns each, three
        // take 4, two take 6, and one takes all 12. KPIs past the fourth are not shown.
        int kCols = Math.Max(1, Math.Min(4, krow.Count));
        int kSpan = 12 / kCols;
        for (int ci = 0; ci < krow.Count && ci < 4; ci++)
        {
            int c0 = 2 + ci * kSpan, c1 = c0 + kSpan - 1;
            var k = krow[ci];
            var lh = ws.Range(kTop, c0, kTop, c1);
            lh.Merge();
            lh.Value = k.Label;
            lh.Style.Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetIndent(1);

            var val = ws.Range(kTop + 1, c0, kTop + 1, c1);
            val.Merge();
            // INDEX reads the KPI's value row at the picked column index; an error shows 0.
            val.FirstCell().FormulaA1 = $"IFERROR(INDEX('Dashboard data'!$B${k.V}:${last}${k.V},{pickedCol}),0)";
            val.Style.Font.SetFontSize(20).NumberFormat.SetFormat(Money0);
            val.Style.Alignment.SetIndent(1).Alignment.SetVertical(XLAlignmentVerticalValues.Center);

            // change cell: green or red by whether up is good for this figure
            var ch = ws.Range(kTop + 2, c0, kTop + 2, c0 + 1);
            ch.Merge();
            string diff = $"INDEX('Dashboard data'!$B${k.Dv}:${last}${k.Dv},{pickedCol})";
            // A blank change stays blank instead of being read as 0.
            ch.FirstCell().FormulaA1 = $"IFERROR(IF({diff}=\"\",\"\",{diff}),\"\")";
            ch.Style.NumberFormat.SetFormat("+0.0%;-0.0%;0.0%");
            var chc = ws.Cell(kTop + 2, c0);
            // The colour rules go on the merged area's first cell, which holds the value. A rise
            // shows green unless lowerIsBetter is set.
            chc.AsRange().AddConditionalFormat().WhenGreaterThan(0).Font.SetFontColor(XLColor.FromHtml(k.Bad ? Signal : Good));
            chc.AsRange().AddConditionalFormat().WhenLessThan(0).Font.SetFontColor(XLColor.FromHtml(k.Bad ? Good : Signal));
            ch.Style.Font.SetFontColor(XLColor.FromHtml(Grey)).Font.SetFontSize(9).Alignment.SetIndent(1).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);

            // The comparison note fills the card's columns after the two change columns; on
            // 3-column cards that leaves one column.
            var note = ws.Range(kTop + 2, c0 + 2, kTop + 2, c1);
            note.Merge();
            note.FirstCell().FormulaA1 = $"IFERROR(INDEX('Dashboard data'!$B${k.Cmp}:${last}${k.Cmp},{pickedCol}),\"\")";
            note.Style.Font.SetFontSize(9).Font.SetFontColor(XLColor.FromHtml(Grey));

            if (ci > 0) ws.Range(kTop, c0, kTop + 2, c0).Style.Border.SetLeftBorder(XLBorderStyleValues.Thin).Border.SetLeftBorderColor(XLColor.FromHtml(Faint));
        }
        ws.Row(kTop).Height = 16;
        ws.Row(kTop + 1).Height = 30;
        ws.Row(kTop + 2).Height = 15;
        ws.Range(kTop + 2, 2, kTop + 2, 13).Style.Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Faint));

        // --- charts --------------------------------------------------------------------
        r = kTop + 4;

        // the quarters on the left, job costs by type for the picked period on the right
        int q0 = r;
        // The heading goes on row q0, and a chart anchored at zero-based row q0 starts just below
        // it.
        Heading(r, 2, 7, Str(q, "title") is { Length: > 0 } qt ? qt : "By quarter");
        if (qSer.Count > 0 && qCats.Count > 0)
        {
            var shades = new[] { Accent.TrimStart('#'), "8C959F", "D0D7DE" };
            // Series colours cycle through three shades, and each series reads its own data row
            // across the quarter columns.
            var all = qSer.Select((x, i) => new Ser(x.Name, $"'Dashboard data'!$B${x.Row}:${Col(qCats.Count + 1)}${x.Row}", shades[i % shades.Length], x.V)).ToList();
            string age = $"'Dashboard data'!$B${qHeadRow}:${Col(qCats.Count + 1)}${qHeadRow}";
            // The chart is anchored from zero-based column 1 to 7 and 15 rows down, so it fills B
            // through G and leaves H through M for the cost table.
            charts.Add(new ChartSpec("Dashboard", 1, q0, 7, q0 + 15, BarXml(age, qCats, all, false, MoneyK, true)));
        }

        void Heading(int top, int c0, int c1, string text, string? formula = null)
        {
            var t = ws.Range(top, c0, top, c1);
            t.Merge();
            if (formula != null) t.FirstCell().FormulaA1 = formula; else t.Value = text;
            t.Style.Font.SetFontName(Title).Font.SetBold().Font.SetFontSize(11).Alignment.SetVertical(XLAlignmentVerticalValues.Bottom);
            ws.Row(top).Height = 20;
        }

        // job costs by type for the picked period, with the total and the largest
        if (nc > 0)
        {
            // Columns H:J hold the cost name, K:L the amount and M the share.
            int j0 = 8, v0 = 11, sh0 = 13;
            Heading(q0, j0, 13, "", "\"Job costs by type, \"&" + pickedLabel);
            int hdr = q0 + 1;
            ws.Cell(hdr, v0).Value = "Amount";
            ws.Range(hdr, v0, hdr, v0 + 1).Merge();
            ws.Cell(hdr, sh0).Value = "Share";
            ws.Range(hdr, v0, hdr, sh0).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            ws.Range(hdr, j0, hdr, 13).Style.Font.SetBold().Font.SetFontSize(9).Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Rule));
            ws.Row(hdr).Height = 17;
            for (int i = 0; i < nc; i++)
            {
                int rr = hdr + 1 + i;
                int dc = costFirst + i;
                var name = ws.Range(rr, j0, rr, v0 - 1);
                name.Merge();
                // The name is a live reference to the data tab's column A rather than a copy.
                name.FirstCell().FormulaA1 = $"'Dashboard data'!$A${dc}";
                var val = ws.Range(rr, v0, rr, v0 + 1);
                val.Merge();
                val.FirstCell().FormulaA1 = $"IFERROR(INDEX('Dashboard data'!$B${dc}:${last}${dc},{pickedCol}),0)";
                // As in the report tables, only the first cost row shows $.
                val.Style.NumberFormat.SetFormat(i == 0 ? Money0 : "#,##0_);(#,##0);\"–\"_)");
                var share = ws.Cell(rr, sh0);
                // The share divides by the total row, hdr + nc + 1; with three kinds the total
                // sits on hdr + 4.
                share.FormulaA1 = $"IFERROR({Col(v0)}{rr}/{Col(v0)}{hdr + nc + 1},0)";
                share.Style.NumberFormat.SetFormat("0%");
                ws.Row(rr).Height = 19;
            }
            int totR = hdr + nc + 1;
            ws.Cell(totR, j0).Value = "Total job costs";
            ws.Range(totR, j0, totR, v0 - 1).Merge();
            ws.Range(totR, v0, totR, v0 + 1).Merge();
            ws.Cell(totR, v0).FormulaA1 = $"SUM({Col(v0)}{hdr + 1}:{Col(v0)}{totR - 1})";
            ws.Cell(totR, v0).Style.NumberFormat.SetFormat(Money0);
            ws.Range(totR, j0, totR, 13).Style.Font.SetBold();
            TotalRules(ws, totR, [v0, v0 + 1], true);
            ws.Row(totR).Height = 19;
            var call = ws.Range(totR + 2, j0, totR + 3, 13);
            call.Merge();
            // When every amount is zero, the callout says so. Otherwise it names the kind with the
            // largest amount via MATCH on MAX and quotes the largest share, which belongs to that
            // same row.
            call.FirstCell().FormulaA1 = $"IF(SUM({Col(v0)}{hdr + 1}:{Col(v0)}{hdr + nc})=0,\"No job costs in \"&{pickedLabel}&\".\",IFERROR(INDEX({Col(j0)}{hdr + 1}:{Col(j0)}{hdr + nc},MATCH(MAX({Col(v0)}{hdr + 1}:{Col(v0)}{hdr + nc}),{Col(v0)}{hdr + 1}:{Col(v0)}{hdr + nc},0))&\" is the largest cost: \"&TEXT(MAX({Col(sh0)}{hdr + 1}:{Col(sh0)}{hdr + nc}),\"0%\")&\" of all job costs in \"&{pickedLabel}&\".\",\"\"))";
            call.Style.Font.SetFontSize(9).Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetWrapText(true).Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        }

        // one job, picked from a dropdown
        int specTop = q0 + 16;
        // The job block starts on the row at whose top edge the quarter chart's anchor ends.
        r = specTop;
        // The job block needs at least one job and three heads: a name, the headline figure and at
        // least one more.
        if (jRows.Count > 0 && jHeads.Count > 2)
        {
            Heading(specTop, 2, 13, "One job at a glance");
            var jl = ws.Cell(specTop + 1, 2);
            jl.Value = "Job";
            jl.Style.Font.SetBold().Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            var pick = ws.Range(specTop + 1, 3, specTop + 1, 8);
            pick.Merge();
            // The first job is preselected, with its name taken as text from the first cell of the
            // first row.
            pick.Value = jRows[0][0].GetString() ?? "";
            pick.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml(Input)).Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(XLColor.FromHtml(InputLine))
                .Alignment.SetVertical(XLAlignmentVerticalValues.Center).Alignment.SetIndent(1).Alignment.SetShrinkToFit(true);
            var jdd = ws.Cell(specTop + 1, 3).CreateDataValidation();
            // The job list is the data tab's column A, from the first job row to jEnd.
            jdd.List($"'Dashboard data'!$A${jTop + 1}:$A${jEnd}", true);
            jdd.ShowInputMessage = false;
            ws.Row(specTop + 1).Height = 22;
            string jref = $"${Col(3)}${specTop + 1}";
            // column i of the picked job's row
            string JobCell(int i) => $"IFERROR(INDEX('Dashboard data'!${Col(i + 1)}${jTop + 1}:${Col(i + 1)}${jEnd},MATCH({jref},'Dashboard data'!$A${jTop + 1}:$A${jEnd},0)),\"\")";
            var tot = ws.Range(specTop + 1, 10, specTop + 1, 11);
            tot.Merge();
            // the first figure's heading, with that figure for the picked job beside it
            tot.Value = jHeads[1];
            tot.Style.Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right).Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            var skew = ws.Range(specTop + 1, 12, specTop + 1, 13);
            skew.Merge();
            skew.FirstCell().FormulaA1 = JobCell(1);
            skew.Style.NumberFormat.SetFormat(Money0);
            skew.Style.Font.SetFontSize(12).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right).Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            // The nm figures after the headline share the twelve columns by integer division. With
            // nm = 5 the slots are B:C, D:E, F:H, I:J and K:M, ending exactly at M.
            int nm = jHeads.Count - 2;
            int cRow = specTop + 3;
            for (int i = 2; i < jHeads.Count; i++)
            {
                int slot = i - 2;
                int c0 = 2 + slot * 12 / nm, c1 = Math.Max(c0, 2 + (slot + 1) * 12 / nm - 1);
                var h = ws.Range(cRow, c0, cRow, c1);
                h.Merge();
                h.Value = jHeads[i];
                h.Style.Font.SetFontColor(XLColor.FromHtml(Grey)).Font.SetFontSize(9).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                var m = ws.Range(cRow + 1, c0, cRow + 1, c1);
                m.Merge();
                m.FirstCell().FormulaA1 = JobCell(i);
                // jFmts is read one place behind jHeads, so its first entry formats head 1; a
                // missing entry falls back to money.
                var fmt = i - 1 < jFmts.Count ? jFmts[i - 1] : "money";
                m.Style.NumberFormat.SetFormat(fmt == "pct" ? PctFmt : Money0);
                m.Style.Font.SetFontSize(12).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            }
            ws.Range(cRow, 2, cRow, 13).Style.Border.SetTopBorder(XLBorderStyleValues.Thin).Border.SetTopBorderColor(XLColor.FromHtml(Faint));
            ws.Range(cRow + 1, 2, cRow + 1, 13).Style.Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Faint));
            ws.Row(cRow).Height = 18;
            ws.Row(cRow + 1).Height = 22;
            r = cRow + 3;
        }

        if (ag.Count > 0)
        {
            int r1 = r;
            // A page break before the aging band keeps it off the page above.
            ws.PageSetup.AddHorizontalPageBreak(r1 - 1);
            int dEnd = r1;
            for (int ai = 0; ai < ag.Count && ai < 2; ai++)
            {
                var dg = ag[ai];
                // The first aging set uses B:G and the second H:M; at most two are drawn.
                int c0 = ai == 0 ? 2 : 8, c1 = ai == 0 ? 7 : 13;
                Heading(r1, c0, c1, dg.Title);
                if (dg.Vals.Sum(v => Math.Abs(v)) < 0.005)     // an all-zero chart is an empty card, so say what it means
                {
                    var zm = ws.Range(r1 + 2, c0, r1 + 2, c1);
                    zm.Merge();
                    zm.Value = ai == 0 ? "Nothing was owed to us on the last day of the period." : "We owed nothing on the last day of the period.";
                    zm.Style.Font.SetFontColor(XLColor.FromHtml(Grey));
                    continue;
                }
                // Zero-based start column c0 − 1 is 1-based column c0, and ending at zero-based c1
                // stops at the left edge of column c1 + 1. The chart therefore covers c0..c1, for
                // ten rows below the heading.
                charts.Add(new ChartSpec("Dashboard", c0 - 1, r1, c1, r1 + 10, BarXml(
                    $"'Dashboard data'!$A${dg.Top}:$A${dg.Top + dg.N - 1}",
                    dg.Cats, new[] { new Ser(dg.Title, $"'Dashboard data'!$B${dg.Top}:$B${dg.Top + dg.N - 1}", dg.Shade.TrimStart('#'), dg.Vals) }, true, MoneyK, false)));
                // The detail table reads "arTop" for the first set and "apTop" for the second.
                var det = d.TryGetProperty(ai == 0 ? "arTop" : "apTop", out var tpd) && tpd.ValueKind == JsonValueKind.Object ? tpd : default;
                var head = Arr(det, "head").Select(x => x.GetString() ?? "").ToList();
                var rows = Arr(det, "rows").Select(x => x.EnumerateArray().ToList()).ToList();
                if (head.Count >= 3)
                {
                    int hy = r1 + 12;                            // header row
                    // The left table puts the name in B:D, the amount in E and the third value in
                    // F. The right table puts the name in H:J, the amount in K:L and the third
                    // value in M. c1 is then reset to the last used column for the header styling.
                    int e1 = c0 + 3, e2 = ai == 0 ? c0 + 4 : c1, e3 = ai == 0 ? e1 : e1 + 1;
                    var h1 = ws.Range(hy, c0, hy, c0 + 2);
                    h1.Merge();
                    h1.Value = head[0];
                    var h2 = ws.Range(hy, e1, hy, e3);
                    h2.Merge();
                    h2.Value = head[1];
                    ws.Cell(hy, e2).Value = head[2];
                    c1 = e2;
                    ws.Range(hy, c0 + 3, hy, c1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                    ws.Range(hy, c0, hy, c1).Style.Font.SetBold().Font.SetFontSize(9).Border.SetBottomBorder(XLBorderStyleValues.Thin).Border.SetBottomBorderColor(XLColor.FromHtml(Rule));
                    ws.Row(hy).Height = 17;
                    for (int ri = 0; ri < rows.Count; ri++)
                    {
                        int yy = hy + 1 + ri;
                        var nm = ws.Range(yy, c0, yy, c0 + 2);
                        nm.Merge();
                        nm.Value = rows[ri][0].GetString() ?? "";
                        nm.Style.Alignment.SetShrinkToFit(true);
                        var amt = ws.Range(yy, e1, yy, e3);
                        amt.Merge();
                        amt.Value = rows[ri][1].GetDouble();
                        amt.Style.NumberFormat.SetFormat(ri == 0 ? Money0 : "#,##0_);(#,##0);\"–\"_)");
                        var dd = ws.Cell(yy, e2);
                        dd.Value = rows[ri][2].GetDouble();
                        dd.Style.NumberFormat.SetFormat(ri == 0 ? Money0 : "#,##0_);(#,##0);\"–\"_)");
                        // A third value above 0.004 turns red.
                        if (rows[ri][2].GetDouble() > 0.004) dd.Style.Font.SetFontColor(XLColor.FromHtml(Signal));
                        ws.Row(yy).Height = 17;
                    }
                    // dEnd tracks the lower end of either detail table, so the next section starts
                    // below the taller one.
                    dEnd = Math.Max(dEnd, hy + rows.Count + 1);
                }
            }
            // At least 12 rows below r1 are kept for the charts, then two rows of gap.
            r = Math.Max(dEnd, r1 + 12) + 2;
        }

        // invoiced and collected by month, the first two KPIs over the twelve months
        double[] MonthRow(int dr) => Enumerable.Range(0, 12).Select(i => data.Cell(dr, i + 7).GetDouble()).ToArray();
        // The month chart needs at least 17 periods, the year, four quarters and twelve months,
        // and at least two KPIs. It charts the first two KPIs.
        if (np >= 17 && krow.Count >= 2)
        {
            Heading(r, 2, 13, "Invoiced and collected by month");
            // The first word of each month label becomes a category and is written into the next
            // free data row, B:M, for the chart's category range.
            var yrM = periods.Skip(nq + 1).Take(12).Select(x => x.Split(' ')[0]).ToList();
            for (int ci = 0; ci < 12; ci++) data.Cell(row, ci + 2).Value = yrM[ci];
            string cats = $"'Dashboard data'!$B${row}:$M${row}";
            var ser = new List<Ser>
            {
                new(krow[0].Label, $"'Dashboard data'!$G${krow[0].V}:$R${krow[0].V}", Accent.TrimStart('#'), MonthRow(krow[0].V)),
                new(krow[1].Label, $"'Dashboard data'!$G${krow[1].V}:$R${krow[1].V}", "8C959F", MonthRow(krow[1].V)),
            };
            // The chart spans zero-based columns 1 to 13, so B through M, and is twelve rows tall.
            charts.Add(new ChartSpec("Dashboard", 1, r, 13, r + 12, BarXml(cats, yrM, ser, false, MoneyK, true)));
            r += 14;
        }

        var foot = ws.Range(r, 2, r, 13);
        foot.Merge();
        foot.Value = "Yellow cells are dropdowns. Figures come from LORRAZO BidWise: invoices, payments, bills and job costs. Company overhead, payroll and bank accounts are in your books, not here. Changes are against the period before: Q3 for Q4, October for November.";
        foot.Style.Font.SetFontSize(8.5).Font.SetFontColor(XLColor.FromHtml(Grey)).Alignment.SetWrapText(true).Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        ws.Row(r).Height = 26;

        // The dashboard prints landscape with column N in the print area; the margins are narrowed
        // after PageSetup has set them.
        PageSetup(ws, c, "Dashboard", true, 0, r + 1, 14);
        ws.PageSetup.Margins.Left = 0.4; ws.PageSetup.Margins.Right = 0.4;
    }

    /// <summary>
    /// Escapes &amp;, &lt;, &gt;, quotes and apostrophes, so names and format codes can go into the
    /// chart XML as text or attribute values.
    /// </summary>
    private static string X(string s) => System.Security.SecurityElement.Escape(s) ?? "";

    /// <summary>
    /// Builds text properties: sz is in hundredths of a point, so 850 is 8.5 pt, and the colour is
    /// bare hex.
    /// </summary>
    private static string Txt(int sz, string color, bool bold = false) =>
        $"<c:txPr><a:bodyPr/><a:lstStyle/><a:p><a:pPr><a:defRPr sz=\"{sz}\" b=\"{(bold ? 1 : 0)}\"><a:solidFill><a:srgbClr val=\"{color}\"/></a:solidFill><a:latin typeface=\"{Text}\"/></a:defRPr></a:pPr><a:endParaRPr lang=\"en-US\"/></a:p></c:txPr>";

    /// <summary>
    /// A category reference with its cached labels and a matching ptCount, so the chart can draw
    /// labels before Excel recalculates.
    /// </summary>
    private static string StrRef(string f, IList<string> vals) =>
        $"<c:strRef><c:f>{X(f)}</c:f><c:strCache><c:ptCount val=\"{vals.Count}\"/>{string.Concat(vals.Select((v, i) => $"<c:pt idx=\"{i}\"><c:v>{X(v)}</c:v></c:pt>"))}</c:strCache></c:strRef>";

    /// <summary>
    /// Numbers are cached with the invariant culture, so the decimal separator is always a point.
    /// </summary>
    private static string NumRef(string f, IList<double> vals) =>
        $"<c:numRef><c:f>{X(f)}</c:f><c:numCache><c:formatCode>General</c:formatCode><c:ptCount val=\"{vals.Count}\"/>{string.Concat(vals.Select((v, i) => $"<c:pt idx=\"{i}\"><c:v>{v.ToString(System.Globalization.CultureInfo.InvariantCulture)}</c:v></c:pt>"))}</c:numCache></c:numRef>";

    /// <summary>
    /// Wraps a plot area in the chartSpace root with the three namespaces. It removes the automatic
    /// title and sets a transparent background and 9-point default text.
    /// </summary>
    private static string Space(string inner) =>
        $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><c:chartSpace xmlns:c=\"{NsC}\" xmlns:a=\"{NsA}\" xmlns:r=\"{NsR}\"><c:roundedCorners val=\"0\"/><c:chart><c:autoTitleDeleted val=\"1\"/>{inner}<c:plotVisOnly val=\"1\"/><c:dispBlanksAs val=\"gap\"/></c:chart><c:spPr><a:noFill/><a:ln><a:noFill/></a:ln></c:spPr><c:txPr><a:bodyPr/><a:lstStyle/><a:p><a:pPr><a:defRPr sz=\"900\"><a:latin typeface=\"{Text}\"/></a:defRPr></a:pPr><a:endParaRPr lang=\"en-US\"/></a:p></c:txPr></c:chartSpace>";

    /// <summary>
    /// A clustered bar or column chart as a chartSpace part. Horizontal bars carry value labels,
    /// drop the value axis and read top to bottom.
    /// </summary>
    private static string BarXml(string catRef, IList<string> cats, IList<Ser> series,
        bool horizontal, string numFmt, bool legend)
    {
        var s = new StringBuilder();
        s.Append("<c:plotArea><c:layout/><c:barChart>");
        s.Append($"<c:barDir val=\"{(horizontal ? "bar" : "col")}\"/><c:grouping val=\"clustered\"/><c:varyColors val=\"0\"/>");
        for (int i = 0; i < series.Count; i++)
        {
            var x = series[i];
            s.Append($"<c:ser><c:idx val=\"{i}\"/><c:order val=\"{i}\"/><c:tx><c:v>{X(x.Name)}</c:v></c:tx><c:spPr><a:solidFill><a:srgbClr val=\"{x.Color}\"/></a:solidFill></c:spPr><c:invertIfNegative val=\"0\"/>");
            // format codes hold quotes, so they go through X like any other attribute value
            if (horizontal)
            {
                // The zero section of the label format is empty, so zero bars carry no label.
                s.Append($"<c:dLbls><c:numFmt formatCode=\"{X("$#,##0;($#,##0);\"\"")}\" sourceLinked=\"0\"/><c:spPr><a:noFill/><a:ln><a:noFill/></a:ln></c:spPr>{Txt(850, Ink.TrimStart('#'))}<c:dLblPos val=\"outEnd\"/><c:showLegendKey val=\"0\"/><c:showVal val=\"1\"/><c:showCatName val=\"0\"/><c:showSerName val=\"0\"/><c:showPercent val=\"0\"/><c:showBubbleSize val=\"0\"/></c:dLbls>");
            }
            s.Append($"<c:cat>{StrRef(catRef, cats)}</c:cat><c:val>{NumRef(x.Ref, x.Vals)}</c:val></c:ser>");
        }
        // Axis ids 101 and 102 bind the bar chart to the category and value axes defined below.
        s.Append($"<c:gapWidth val=\"{(horizontal ? 60 : 80)}\"/><c:overlap val=\"0\"/><c:axId val=\"101\"/><c:axId val=\"102\"/></c:barChart>");
        // Horizontal charts run categories maxMin, so the first category sits at the top, and draw
        // the category axis line in white.
        s.Append($"<c:catAx><c:axId val=\"101\"/><c:scaling><c:orientation val=\"{(horizontal ? "maxMin" : "minMax")}\"/></c:scaling><c:delete val=\"0\"/><c:axPos val=\"{(horizontal ? "l" : "b")}\"/><c:numFmt formatCode=\"General\" sourceLinked=\"0\"/><c:majorTickMark val=\"none\"/><c:minorTickMark val=\"none\"/><c:tickLblPos val=\"nextTo\"/><c:spPr><a:ln w=\"9525\"><a:solidFill><a:srgbClr val=\"{(horizontal ? "FFFFFF" : Rule.TrimStart('#'))}\"/></a:solidFill></a:ln></c:spPr>{Txt(900, "57606A")}<c:crossAx val=\"102\"/><c:crosses val=\"autoZero\"/><c:auto val=\"1\"/><c:lblAlgn val=\"ctr\"/><c:lblOffset val=\"100\"/><c:noMultiLvlLbl val=\"0\"/></c:catAx>");
        // On horizontal charts the value axis is deleted because the bars carry labels, and
        // crossing at max pairs with the reversed category axis. Column charts keep the value axis
        // and faint gridlines.
        s.Append($"<c:valAx><c:axId val=\"102\"/><c:scaling><c:orientation val=\"minMax\"/></c:scaling><c:delete val=\"{(horizontal ? 1 : 0)}\"/><c:axPos val=\"{(horizontal ? "t" : "l")}\"/>{(horizontal ? "" : $"<c:majorGridlines><c:spPr><a:ln w=\"6350\"><a:solidFill><a:srgbClr val=\"{Faint.TrimStart('#')}\"/></a:solidFill></a:ln></c:spPr></c:majorGridlines>")}<c:numFmt formatCode=\"{X(numFmt)}\" sourceLinked=\"0\"/><c:majorTickMark val=\"none\"/><c:minorTickMark val=\"none\"/><c:tickLblPos val=\"nextTo\"/><c:spPr><a:ln><a:noFill/></a:ln></c:spPr>{Txt(850, "6A737D")}<c:crossAx val=\"101\"/><c:crosses val=\"{(horizontal ? "max" : "autoZero")}\"/><c:crossBetween val=\"between\"/></c:valAx>");
        s.Append("</c:plotArea>");
        if (legend) s.Append($"<c:legend><c:legendPos val=\"t\"/><c:overlay val=\"0\"/>{Txt(900, "57606A")}</c:legend>");
        return Space(s.ToString());
    }

    private static void AddCharts(string path, List<ChartSpec> charts)
    {
        // Reopens the saved file for editing; disposing the package at the end of the method
        // writes the changes back to path.
        using var doc = SpreadsheetDocument.Open(path, true);
        var wbPart = doc.WorkbookPart!;
        // cid gives each chart frame a distinct drawing object id across the whole run, starting
        // at 1001.
        uint cid = 1000;
        foreach (var grp in charts.GroupBy(c => c.Sheet))
        {
            // Charts for a sheet name that is not found are skipped.
            var sheet = wbPart.Workbook.Sheets!.Elements<Sheet>().FirstOrDefault(s => s.Name == grp.Key);
            if (sheet is null) continue;
            var wsPart = (WorksheetPart)wbPart.GetPartById(sheet.Id!.Value!);
            // An existing drawings part, such as one holding the logo, is reused, so the charts
            // join the same drawing.
            DrawingsPart? dp = wsPart.DrawingsPart;
            if (dp is null)
            {
                dp = wsPart.AddNewPart<DrawingsPart>();
                dp.WorksheetDrawing = new WorksheetDrawing();
                dp.WorksheetDrawing.AddNamespaceDeclaration("xdr", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing");
                dp.WorksheetDrawing.AddNamespaceDeclaration("a", NsA);
                var dr = new Drawing { Id = wsPart.GetIdOfPart(dp) };
                var wsx = wsPart.Worksheet;
                // The drawing element must come before these worksheet children in the schema
                // order. It is inserted ahead of the first one present, or appended when none is.
                var pos = wsx.ChildElements.FirstOrDefault(e => e is LegacyDrawing or LegacyDrawingHeaderFooter or DocumentFormat.OpenXml.Spreadsheet.Picture or OleObjects or Controls or WebPublishItems or TableParts or WorksheetExtensionList);
                if (pos is not null) wsx.InsertBefore(dr, pos); else wsx.Append(dr);
            }
            foreach (var ch in grp)
            {
                var cp = dp.AddNewPart<ChartPart>();
                // The chart XML is written as UTF-8 bytes, matching the encoding named in its
                // declaration.
                using (var s = cp.GetStream(FileMode.Create)) { var b = Encoding.UTF8.GetBytes(ch.Xml); s.Write(b, 0, b.Length); }
                var rid = dp.GetIdOfPart(cp);
                cid++;
                // A colOff of 76200 EMU, 8 pixels at 9525 EMU per pixel, insets each chart from
                // its left cell edge. The zero-size xfrm is fine because the two anchor cells set
                // the size.
                string anchor = $"<xdr:twoCellAnchor editAs=\"oneCell\" xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"{NsA}\"><xdr:from><xdr:col>{ch.Col}</xdr:col><xdr:colOff>76200</xdr:colOff><xdr:row>{ch.Row}</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:to><xdr:col>{ch.Col2}</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>{ch.Row2}</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to><xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr><xdr:cNvPr id=\"{cid}\" name=\"Chart {cid}\"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr><xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr:xfrm><a:graphic><a:graphicData uri=\"{NsC}\"><c:chart xmlns:c=\"{NsC}\" xmlns:r=\"{NsR}\" r:id=\"{rid}\"/></a:graphicData></a:graphic></xdr:graphicFrame><xdr:clientData/></xdr:twoCellAnchor>";
                // The TwoCellAnchor is built by parsing the outer XML string.
                dp.WorksheetDrawing.Append(new TwoCellAnchor(anchor));
            }
            dp.WorksheetDrawing.Save();
        }
        wbPart.Workbook.Save();
    }

    /// <summary>
    /// A sheet with a "blocks" array returns those items; otherwise the sheet object itself is the
    /// only block.
    /// </summary>
    private static List<JsonElement> Blocks(JsonElement s)
    {
        if (s.TryGetProperty("blocks", out var b) && b.ValueKind == JsonValueKind.Array) return b.EnumerateArray().ToList();
        return [s];
    }

    /// <summary>
    /// Counts "rows" entries in table blocks only; statement rows are not counted.
    /// </summary>
    private static int CountRows(JsonElement s) => Blocks(s).Where(b => Str(b, "kind") != "stmt").Sum(b => Arr(b, "rows").Count());

    /// <summary>Sheet names are unique, at most 31 characters, and free of [ ] : * ? / \.</summary>
    private static string SheetName(XLWorkbook wb, string sn)
    {
        // Removes the characters Excel forbids in tab names and trims the result. An all-forbidden
        // name becomes "Sheet", and names over 31 characters are cut to 31.
        sn = new string(sn.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        if (sn.Length == 0) sn = "Sheet";
        else if (sn.Length > 31) sn = sn[..31];
        var taken = wb.Worksheets.Select(w => w.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var baseName = sn;
        // A name already taken, ignoring case, gets " (2)", " (3)" and so on after its first 26
        // characters, which keeps it within 31 characters for suffixes up to 99.
        for (int i = 2; taken.Contains(sn); i++)
        {
            sn = baseName[..Math.Min(baseName.Length, 26)] + " (" + i + ")";
        }
        return sn;
    }

    /// <summary>
    /// Formats that right-align and count as figures.
    /// </summary>
    private static bool IsNum(string f) => f is "money" or "num" or "int" or "pct";

    /// <summary>
    /// Grows a column's width to want plus 5%, capped at 46, and never shrinks it; columns beyond
    /// the array are ignored. For want 34 the width becomes 35.7.
    /// </summary>
    private static void Fit(double[] w, int col, double want)
    {
        if (col < w.Length) w[col] = Math.Max(w[col], Math.Min(want * 1.05, 46));
    }

    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26: 1 is A, 26 is Z, 27 is AA.
    /// For 28, 27 % 26 gives B and then 0 gives A, so the result is AB. Zero or less gives "".
    /// </summary>
    private static string Col(int n)
    {
        string s = "";
        for (; n > 0; n /= 26) { n--; char ch = (char)('A' + n % 26); s = ch + s; }
        return s;
    }

    /// <summary>
    /// The three accessors return "", false or an empty sequence when e is not an object, the key
    /// is missing or the value has another kind, so callers need no guards.
    /// </summary>
    private static string Str(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static bool Bool(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    private static IEnumerable<JsonElement> Arr(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
