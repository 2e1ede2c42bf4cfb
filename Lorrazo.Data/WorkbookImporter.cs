using System.Globalization;
using System.IO.Compression;
using System.Linq;
using ClosedXML.Excel;
using Lorrazo.Contracts;

namespace Lorrazo.Data;

/// <summary>
/// Reads an estimate out of a saved LORRAZO Excel takeoff, to bring in a job started there.
/// Each value field is read from the cell the field registry names for it, each line row
/// is a sheet row, and the estimate sheet is found by its name rather than by position.
/// </summary>
public static class WorkbookImporter
{
    /// <summary>v6 Excel: a "LORRAZO data" sheet. Its first cell holds the mark, and the .lorrazo
    /// text follows in column A from the second row down. When this is present the import
    /// is a faithful decode; the field walk below is the fallback for a workbook that has
    /// no such sheet.</summary>
    public const string DataSheet = "LORRAZO data";
    /// <summary>
    /// Compared exactly and case-sensitively against cell A1 of the data sheet.
    /// </summary>
    public const string DataMark = "LORRAZO Estimating data v1";

    public static EstimateDocument Import(string path, string sheetName = "Estimate Quote")
    {
        using var xl = new XLWorkbook(path);
        var data = xl.Worksheets.FirstOrDefault(w => w.Name == DataSheet);
        if (data is not null && data.Cell(1, 1).GetString() == DataMark)
        {
            // A LORRAZO v6 Excel: the estimate is in column A of the data sheet, from the
            // second row down, as its own .lorrazo text, so the model, the cost split and
            // the mode all come back exactly as they were made. This is the faithful route.
            var rows = data.LastRowUsed()?.RowNumber() - 1 ?? 0;
            // Cells are joined with nothing between them, so the text may be split at any
            // character. A sheet holding only the mark gives an empty string.
            return LorrazoFile.FromJson(string.Concat(Enumerable.Range(2, Math.Max(0, rows)).Select(r => data.Cell(r, 1).GetString())));
        }
        // The exact sheet name is preferred; otherwise the first sheet whose name contains
        // "Estimate" is used.
        if (!xl.Worksheets.Any(w => w.Name == sheetName || w.Name.Contains("Estimate")))
            throw new InvalidDataException("This workbook has no estimate in it. A LORRAZO Excel export can be imported when it was made with this version or later.");
        var ws = xl.Worksheets.FirstOrDefault(w => w.Name == sheetName)
                 ?? xl.Worksheets.First(w => w.Name.Contains("Estimate"));

        string? Val(string addr)
        {
            var c = ws.Cell(addr);
            if (c.IsEmpty()) return null;
            // Dates come back as yyyy-MM-dd, whatever the cell's display format.
            if (c.DataType == XLDataType.DateTime) return c.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // "R" round-trips the double, so 0.0835132634 keeps every digit.
            if (c.DataType == XLDataType.Number) return c.GetDouble().ToString("R", CultureInfo.InvariantCulture);
            var s = c.GetFormattedString(null);
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        // Every value the map has a cell for, that is editable (not a computed outcome,
        // not a "line[i].x" per-row name): the model, headers, sheet, and line 1.
        var dict = new Dictionary<string, string>();
        // Locked fields and per-row line names are excluded; lines are read by column below.
        foreach (var d in FieldRegistry.All.Where(d => d.ExcelCell is not null && !d.Locked && !d.Key.StartsWith("line[")))
        {
            var v = Val(d.ExcelCell!);
            if (v is not null) dict[d.Key] = v;
        }

        // Lines: from the cost block on down, one per sheet row, each field taken from
        // the column the registry gives it; trailing empty rows are dropped and the rest
        // folded in as line[1..].
        var rowC = 18;
        var cols = FieldRegistry.LineColumns.Where(c => !c.Deprecated).ToArray();
        var count = 0;
        var li = new List<Dictionary<string, string>>();
        for (int r = rowC; r <= rowC + 38; r++)
        {
            var one = new Dictionary<string, string>();
            foreach (var c in cols)
            {
                var v = Val(c.ExcelColumn + r);
                // In a v3 or later sheet the bill column's cell holds a formula that
                // adds the add-ons to the base, a view computed fresh from the base
                // column. Reading that cell back would store the marked-up amount as a field,
                // and the next recalculation would add the markup onto itself.
                if (v is not null && !v.StartsWith("=") && !ws.Cell(c.ExcelColumn + r).HasFormula) one[c.Key] = v;
            }
            li.Add(one);
        }
        while (li.Count > 0 && li[^1].Count == 0) li.RemoveAt(li.Count - 1);
        foreach (var one in li)
        {
            count++;
            // Two-digit numbering: line[01], line[02]…
            foreach (var kv in one) dict[$"line[{count:00}].{kv.Key}"] = kv.Value;
        }
        dict["line.count"] = count.ToString(CultureInfo.InvariantCulture);

        // The tax, bond, contingency and burden cells on the sheet hold a fraction
        // (0.0835132634), but the profile text box and every other per-cent value in
        // the document are a number of per cent, so 8.35132634 is the same field. Read
        // back as stored this came out near 0%.
        foreach (var k in new[] { "proposal.tax_pct", "proposal.bond_pct", "proposal.contingency_pct", "proposal.burden_pct" })
        {
            // Anything at or below 1 is taken as a fraction: 0.0835 becomes 8.35, and 1 becomes
            // 100.
            if (dict.TryGetValue(k, out var v) && decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) && n <= 1m)
                dict[k] = (n * 100m).ToString(CultureInfo.InvariantCulture);
        }

        // Margin vs markup is a model choice, not a typed field: the sheet names it.
        var modeDef = xl.DefinedNames.TryGetValue("LORRAZO_Mode_MM", out var dn) ? dn.RefersTo.Trim('"', '=') : "MARGIN";
        // Any value other than MARKUP, in any case, reads as Margin.
        dict["sheet.mode"] = modeDef.Equals("MARKUP", StringComparison.OrdinalIgnoreCase) ? "Markup" : "Margin";

        return FieldMap.FromFields(dict);
    }
}
