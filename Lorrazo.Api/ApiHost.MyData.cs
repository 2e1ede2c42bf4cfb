using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>
    /// My data: every list going out in one file (Excel, CSV files in a zip, QuickBooks IIF or JSON),
    /// and the lists of a file read, then the ticked ones brought in.
    /// </summary>
    private object? DataCall(string method, JsonElement a) => method switch
    {
        "data.export" => DataExport(a),
        "data.importRead" => ImportRead(a),
        "data.import" => ImportApply(a),
        _ => throw new UserError("Unknown action: " + method),
    };

    /// <summary>Writes the lists in the format asked for (<see cref="ExportFormats"/>) where the person saves them,
    /// and logs it. The period (<see cref="Periods"/>) limits the estimates; any other value exports them all.</summary>
    private object? DataExport(JsonElement a)
    {
        // The format is lowercased before the check, so "XLSX" and "xlsx" both pass.
        var format = S(a, "format").ToLowerInvariant();
        if (!ExportFormats.Contains(format)) throw new UserError("Pick the kind of file: Excel, CSV, QuickBooks (IIF) or JSON.");
        var (from, to) = ExportWindow(S(a, "period"));
        var company = core.Settings.CompanyName;
        var (ext, filter) = format switch
        {
            "xlsx" => (".xlsx", "Excel workbook (*.xlsx)|*.xlsx"),
            "csv" => (".zip", "CSV files in a ZIP (*.zip)|*.zip"),
            "iif" => (".iif", "QuickBooks IIF (*.iif)|*.iif"),
            _ => (".json", "JSON (*.json)|*.json"),
        };
        // Splitting on invalid file-name characters and joining again drops them: "A/B Co" becomes
        // "AB Co - My data …".
        var name = string.Concat($"{company} - My data {DateTime.Now:yyyy-MM-dd}{ext}".Split(Path.GetInvalidFileNameChars()));
        var path = ui.SaveFile("Export my data", filter, name, core.UserDir("Exports"));
        // Null means the save dialog was cancelled; nothing is written or logged.
        if (path == null) return null;

        // IIF takes no sheets. Its content comes from the company lists and the request itself.
        var sheets = format == "iif" ? new List<XSheet>() : ExportSheets(from, to);
        var rows = 0;
        // The JSON writer gets the last day inclusive (to minus one day), while the window itself
        // stays half-open.
        WriteOut(path, () => rows = format switch
        {
            "xlsx" => WriteExportXlsx(path, sheets),
            "csv" => WriteExportZip(path, sheets, company),
            "iif" => WriteIif(path, a),
            _ => WriteExportJson(path, sheets, company, from, to?.AddDays(-1)),
        });
        // The log names the lists by sheet, except for IIF, which has none.
        ExportLog(format, format == "iif" ? "QuickBooks customers and vendors" : string.Join(", ", sheets.Select(s => s.Sheet)),
            Path.GetFileName(path), rows);
        return new { path, file = Path.GetFileName(path), format, rows };
    }

    /// <summary>The days one of <see cref="Periods"/> covers, as [from, to); open for any other value.</summary>
    private static (DateTime? from, DateTime? to) ExportWindow(string period)
    {
        var today = DateTime.Today;
        var month = new DateTime(today.Year, today.Month, 1);
        // This is the first month of the quarter: month 5 gives (4/3)*3+1 = 4, and month 12 gives
        // 10.
        var quarter = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        var year = new DateTime(today.Year, 1, 1);
        // The positions in Periods are: this month, last month, this quarter, this year, last
        // year. Each end date is exclusive.
        return Array.IndexOf(Periods, period) switch
        {
            0 => (month, month.AddMonths(1)),
            1 => (month.AddMonths(-1), month),
            2 => (quarter, quarter.AddMonths(3)),
            3 => (year, year.AddYears(1)),
            4 => (year.AddYears(-1), year),
            _ => (null, null),
        };
    }

    /// <summary>The lists of My data: the three company lists, one row per contact with the columns Client Info
    /// exports and imports, then the signed-in user's estimates in the period.</summary>
    private List<XSheet> ExportSheets(DateTime? from, DateTime? to)
    {
        // Every Client Info column is exported as text.
        var text = CiHead.Select(_ => "text").ToList();
        var window = new DateWindow { from = from, to = to };
        var bids = core.Estimates.AllFor(Me.Id).Where(window.Contains).OrderBy(e => e.BidDueDate ?? e.CreatedAt).ToList();
        // The label shows the inclusive last day, one day before the exclusive end.
        var period = from == null ? "all dates" : $"{D(from)} to {D(to?.AddDays(-1))}";

        return new List<XSheet>
        {
            new("gcs", "General Contractors", "General Contractors (Client Info)", CiHead, text, CiRows("gc")),
            new("subs", "Sub-contractors", "Sub-contractors (Sub Library)", CiHead, text, CiRows("sub")),
            new("others", "Other companies", "Other companies (Client Info)", CiHead, text, CiRows("other")),
            EstimatesSheet(bids, "My estimates, " + period),
        };
    }

    /// <summary>Bids as the Estimates list: one row each (<see cref="ExportRows"/>).</summary>
    private XSheet EstimatesSheet(List<EstimateRow> bids, string title)
    {
        // Award amounts for all bids are fetched in one call, not once per row.
        var cells = new ExportRows { owner = this, awards = core.Estimates.Fields(bids.Select(e => e.Id), "bid.award.amount") };
        return new("estimates", "Estimates", title,
            new List<string> { "Bid #", "Project #", "Project", "GC", "GC contact", "Salesman", "Created", "Bid due", "Amount", "Status", "Award amount" },
            new List<string> { "text", "text", "text", "text", "text", "text", "date", "date", "money", "text", "money" },
            bids.Select(e => cells.Cells(e).Cast<object>().ToList()).ToList());
    }

    /// <summary>One tab per list, the headings in the first row (so the workbook imports back), dates and
    /// money as Excel's own. Returns the rows written.</summary>
    private int WriteExportXlsx(string path, List<XSheet> sheets)
    {
        using var wb = new XLWorkbook();
        foreach (var s in sheets)
        {
            var ws = wb.Worksheets.Add(s.Sheet);
            // Headings go in row 1 and data starts at row 2. Cells beyond the headings are not
            // written.
            for (int c = 0; c < s.Head.Count; c++) ws.Cell(1, c + 1).Value = s.Head[c];
            for (int r = 0; r < s.Rows.Count; r++)
                for (int c = 0; c < s.Head.Count && c < s.Rows[r].Count; c++)
                {
                    var cell = ws.Cell(r + 2, c + 1);
                    var v = s.Rows[r][c];
                    // Only text in exactly MM/dd/yyyy becomes a real Excel date. Anything else in
                    // a date column is written as it is.
                    if (s.Fmt[c] == "date" && v is string t && DateTime.TryParseExact(t, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    {
                        cell.Value = day;
                        cell.Style.NumberFormat.Format = "MM/dd/yyyy";
                    }
                    else cell.Value = XLCellValue.FromObject(v, CultureInfo.InvariantCulture);
                    // The money format is applied after the value, whatever type the value has.
                    // Negatives show in red.
                    if (s.Fmt[c] == "money") cell.Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
                }
        }
        DemoMark(wb);
        wb.SaveAs(path);
        return sheets.Sum(s => s.Rows.Count);
    }
}
