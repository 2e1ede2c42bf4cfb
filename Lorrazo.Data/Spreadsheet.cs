using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace Lorrazo.Data;

public static class SpreadsheetReader
{
    public const int MaxRows = 5000;
    public const int MaxCols = 60;
    static readonly char[] Seps = { ',', ';', '\t', '|' };

    public sealed record Sheet(string Name, List<string[]> Rows, bool Cut);

    public sealed record Book(string Kind, string? Separator, List<Sheet> Sheets);

    public static Book Read(byte[] data, string fileName, string? sep = null)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        switch (ext)
        {
            case ".xlsx":
            case ".xlsm":
            case ".xltx":
            case ".xltm":
                return ReadExcel(data);
            case ".csv":
            case ".txt":
            case ".tsv":
                // A caller's separator wins even for .tsv; tab is only the fallback before
                // detection runs.
                return ReadCsv(data, Path.GetFileNameWithoutExtension(fileName), sep ?? (ext == ".tsv" ? "\t" : null));
            case ".xls":
                throw new InvalidDataException(
                    "This is an old Excel 97-2003 file (.xls). Open it in Excel, press File › Save As and pick " +
                    "Excel Workbook (.xlsx) or CSV, then import that file.");
            default:
                throw new InvalidDataException(
                    "Pick an Excel file (.xlsx or .xlsm) or a CSV file (.csv, or .txt with tabs).");
        }
    }

    // ---------------------------------------------------------------------
    // Excel via ClosedXML. We take the file as Excel has it *on disk* — the
    // formula results Excel last saved. Recalculating the values ourselves
    // sounds safer but it is not: ClosedXML's calculation engine is not the
    // whole of Excel's, and it changed WHICH number was counted as a cost
    // code (a sheet Excel reported at $2,202,029.12 came out $307,941.12).
    // A number someone's workbook did not produce is worse than no number.
    // Only when a formula has no saved result do we recalculate.
    // ---------------------------------------------------------------------
    static Book ReadExcel(byte[] data)
    {
        XLWorkbook wb;
        try { wb = new XLWorkbook(new MemoryStream(data)); }
        catch (Exception ex)
        {
            throw new InvalidDataException(
                "This Excel file could not be opened (" + ex.Message.TrimEnd('.') + "). If it has a password, " +
                "open it in Excel, remove the password and save it again.", ex);
        }

        // Disposes the workbook even when no visible sheet is found.
        using (wb)
        {
            var sheets = new List<Sheet>();
            // A formula with no cached result means Excel never saved one;
            // only then is it worth recalculating, and failures stay as shown.
            var never = wb.Worksheets.Any(w => w.Visibility == XLWorksheetVisibility.Visible
                && w.CellsUsed(XLCellsUsedOptions.Contents).Any(c => c.HasFormula && c.DataType == XLDataType.Blank));
            // If recalculation fails, the saved values are read unchanged.
            if (never) try { wb.RecalculateAllFormulas(); } catch { }
            foreach (var ws in wb.Worksheets)
            {
                if (ws.Visibility != XLWorksheetVisibility.Visible) continue;
                var used = ws.RangeUsed(XLCellsUsedOptions.Contents);      // "Contents" = cells with values or formulas
                // A visible sheet with no contents is still listed, with no rows.
                if (used is null) { sheets.Add(new Sheet(ws.Name, new(), false)); continue; }

                // Reading starts at row 1 and column 1, not at the used range's corner. Leading
                // blank rows and columns stay, so cell positions match the sheet.
                int nr = used.LastRow().RowNumber(), nc = Math.Min(used.LastColumn().ColumnNumber(), MaxCols);
                int take = Math.Min(nr, MaxRows);
                var rows = new List<string[]>(take);
                for (int r = 1; r <= take; r++)
                {
                    var row = new string[nc];
                    for (int c = 1; c <= nc; c++) row[c - 1] = Text(ws.Cell(r, c));
                    rows.Add(row);
                }
                // Cut compares the uncapped extents, so it is set when either limit hid data.
                sheets.Add(new Sheet(ws.Name, Trim(rows), nr > MaxRows || used.LastColumn().ColumnNumber() > MaxCols));
            }
            if (sheets.Count == 0) throw new InvalidDataException("This workbook has no visible sheets.");
            return new Book("Excel", null, sheets);
        }
    }

    // What a spreadsheet *shows*, not what it stores. Without this an invoice
    // total comes back as 55,876.94, fund percentages as 0.2, and a 20% item
    // as 0.2 — and signs the claim on a figure nobody can see.
    static string Text(IXLCell c)
    {
        try
        {
            if (c.IsEmpty()) return "";
            var v = c.GetFormattedString();

            // Some spreadsheets store every date as a plain number and tell
            // Excel to show it as a date by formatting only (mm-dd-yy, say,
            // with the format code missing or not recognised). Excel still
            // shows a date; reporting the raw serial number is what lost
            // every QuickBooks transaction's date. A dated cell that would
            // otherwise come back numeric is a real date.
            if (c.DataType == XLDataType.DateTime
                && (string.IsNullOrWhiteSpace(v) || double.TryParse(v, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out _)))
                v = c.GetDateTime().ToString("M/d/yyyy", CultureInfo.InvariantCulture);

            // GetFormattedString() still cannot reconstruct some number
            // formats — a scientific format comes back unchanged as the
            // underlying 15-figure double (an Oct Bill & Pay amount read
            // 1.00112E+12), and a format it does not recognise returns the
            // general "G15" rendering with floating-point noise
            // (30.000000000000004). Redo any number-typed cell that would
            // otherwise come out wrong, to the precision a number of that
            // size actually carries. This matters for money.
            if (c.DataType == XLDataType.Number
                && (c.Style.NumberFormat is { NumberFormatId: 0, Format: null or "" } || v.Contains('E')))
            {
                var num = c.GetDouble();
                // G10 keeps 10 significant figures, so 30.000000000000004 becomes 30. If that
                // still comes out scientific, fixed notation is used instead, so 1.00112E+12
                // becomes 1001120000000.
                var sci = num.ToString("G10", CultureInfo.InvariantCulture);
                v = sci.Contains('E') ? num.ToString("0.##########", CultureInfo.InvariantCulture) : sci;
            }

            // Excel's cell indent is part of what the cell reads AS, not how
            // it is saved — "   Audit of previous year" (an indent of 1) is
            // an account name — so carry it on. A blank cell with an indent
            // set reads as a nameless account that nothing in QuickBooks will
            // match.
            int indent = c.Style.Alignment.Indent;
            // Two spaces per indent level. A blank cell gets none.
            return (indent > 0 && v.Trim().Length > 0 ? new string(' ', 2 * indent) : "") + Clean(v);
        }
        catch
        {
            // A formula Excel never recalculated shows its error (#N/A, #VALUE!)
            // in ClosedXML. Report it as what it shows.
            try
            {
                return Clean(c.CachedValue.ToString(CultureInfo.InvariantCulture));
            }
            catch { return ""; }   // overlapping array spill members etc.
        }
    }

    static string Clean(string s) => s.Replace('\u00A0', ' ').Replace("\r", "").Replace('\n', ' ').TrimEnd();

    static List<string[]> Trim(List<string[]> rows)
    {
        // Trailing all-blank rows are dropped. Blank rows in the middle are kept.
        int last = rows.Count - 1;
        while (last >= 0 && rows[last].All(string.IsNullOrWhiteSpace)) last--;
        rows = rows.Take(last + 1).ToList();
        // Width is the furthest non-blank cell in any row. For example, ["a","",""] and
        // ["b","c",""] give 2, and every row is cut or padded to that width.
        int cols = rows.Count == 0 ? 0 : rows.Max(r => { int i = r.Length - 1; while (i >= 0 && string.IsNullOrWhiteSpace(r[i])) i--; return i + 1; });
        return rows.Select(r => r.Length == cols ? r : r.Take(cols).Concat(Enumerable.Repeat("", Math.Max(0, cols - r.Length))).ToArray()).ToList();
    }

    // ---------------------------------------------------------------------
    // CSV. Real CSV has quoted fields that may contain the separator —
    // "Tacoma, WA" must stay one field. We also handle the stray =" quirk and
    // BOMs / Windows-1252 exports.
    // ---------------------------------------------------------------------
    static Book ReadCsv(byte[] data, string name, string? sep)
    {
        var text = Decode(data);
        // Only the first character of a caller's separator is used; null or empty falls back to
        // detection.
        char s = sep is { Length: >0 } ? sep[0] : Detect(text);
        var grid = Parse(text, s);
        // Computed before truncating, so it records that rows or columns were dropped.
        bool cut = grid.Count > MaxRows || grid.Any(r => r.Length > MaxCols);
        grid = grid.Take(MaxRows).Select(r => r.Length > MaxCols ? r.Take(MaxCols).ToArray() : r).ToList();
        int cols = grid.Count == 0 ? 0 : grid.Max(r => r.Length);
        // Pads short rows with empty strings so every row has the same length.
        grid = grid.Select(r => r.Length == cols ? r : r.Concat(Enumerable.Repeat("", cols - r.Length)).ToArray()).ToList();
        return new Book("CSV", s.ToString(), new() { new Sheet(name, Trim(grid), cut) });
    }

    public static string Decode(byte[] b)
    {
        // A byte-order mark is removed before decoding.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        // Strict UTF-8 throws on invalid bytes. That is the signal to decode as Windows-1252
        // instead.
        try { return new UTF8Encoding(false, true).GetString(b); }
        catch (DecoderFallbackException) { return Latin1252(b); }
    }

    // Byte-for-byte Windows-1252 (latin-1 plus the 0x80-0x9F block that
    // "smart" quotes and em dashes come from).
    static string Latin1252(byte[] b)
    {
        var sb = new StringBuilder(b.Length);
        // Bytes outside 0x80–0x9F map to the same code point. The table is indexed by byte minus
        // 0x80.
        foreach (var by in b) sb.Append(by < 0x80 || by > 0x9F ? (char)by : "€\x81‚ƒ„…†‡ˆ‰Š‹Œ\x8DŽ\x8F\x90‘’“”•–—˜™š›œ\x9DžŸ"[by - 0x80]);
        return sb.ToString();
    }

    public static char Detect(string text)
    {
        // Only the first 30 non-blank lines are sampled. No such lines gives a comma.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).Take(30).ToList();
        if (lines.Count == 0) return ',';
        char best = ','; double bestScore = -1;
        foreach (var c in Seps)
        {
            var counts = lines.Select(l => Count(l, c)).ToList();
            // A separator that never appears outside quotes is skipped. If none appears, the comma
            // stands.
            if (counts.All(x => x == 0)) continue;
            // Scores a separator by how many lines share its most common per-line count (×10),
            // plus that count. For example, 3 commas on 28 of 30 lines scores 283, and 1 semicolon
            // on 5 lines scores 51. Ties on frequency go to the larger count.
            var mode = counts.Where(x => x > 0).GroupBy(x => x).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First();
            double score = mode.Count() * 10.0 + mode.Key;
            // Strictly greater, so on equal scores the earlier entry in Seps keeps the win.
            if (score > bestScore) { bestScore = score; best = c; }
        }
        return best;
    }

    static int Count(string line, char s)
    {
        int n = 0; bool q = false;
        // Separators inside quotes are not counted. A doubled quote flips the state twice and
        // leaves it unchanged.
        foreach (char c in line) { if (c == '"') q = !q; else if (c == s && !q) n++; }
        return n;
    }

    public static List<string[]> Parse(string text, char sep)
    {
        var grid = new List<string[]>();
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool q = false, hadQuote = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (q)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                    else q = false;
                }
                else sb.Append(c is '\n' or '\r' ? ' ' : c);
                continue;
            }
            // A quote at the start of a field opens a quoted field. Anywhere
            // else it is literal (dimension strings like 8'0" stay intact).
            if (c == '"' && sb.ToString().Trim().Length == 0) { sb.Clear(); q = true; hadQuote = true; continue; }
            if (c == sep) { cells.Add(End(sb, hadQuote)); hadQuote = false; continue; }
            if (c == '\n' || c == '\r')
            {
                // CRLF is one row break. A lone CR or LF also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                cells.Add(End(sb, hadQuote)); hadQuote = false;
                grid.Add(cells.ToArray()); cells = new();
                continue;
            }
            sb.Append(c);
        }
        // Flushes a last row that has no trailing newline. Empty text gives no rows, and a
        // trailing newline adds no empty row.
        if (sb.Length > 0 || cells.Count > 0) { cells.Add(End(sb, hadQuote)); grid.Add(cells.ToArray()); }
        return grid;
    }

    static string End(StringBuilder sb, bool quoted)
    {
        var v = quoted ? sb.ToString() : sb.ToString().Trim();
        sb.Clear();
        // Strips the ="…" wrapper used to force text, so ="00123" becomes 00123. A bare ="" is
        // left as is.
        if (v.Length > 3 && v.StartsWith("=\"") && v.EndsWith("\"")) v = v[2..^1];
        return v.Replace('\u00A0', ' ').Trim();
    }
}
