/*
 * Converts an estimate to a two-column CSV and back through FieldMap's flat field dictionary,
 * using a small quoter and parser shared by both directions.
 */
using System.Text;
using Lorrazo.Contracts;

namespace Lorrazo.Data;

/// <summary>An estimate as CSV: a key,value header, then one row per field,
/// sorted by key.</summary>
public static class CsvIo
{
    public static string Export(EstimateDocument d)
    {
        var sb = new StringBuilder("key,value\r\n");
        // Ordinal sorting keeps the row order the same across cultures and runs.
        foreach (var kv in new SortedDictionary<string, string?>(FieldMap.ToFields(d), StringComparer.Ordinal))
            sb.Append(Q(kv.Key)).Append(',').Append(Q(kv.Value ?? "")).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>Only the keys the file has; an empty value comes back as null.</summary>
    public static EstimateDocument Import(string csv)
    {
        var f = new Dictionary<string, string?>();
        foreach (var row in Parse(csv).Skip(1))
        {
            // Rows with fewer than two cells or an empty key are skipped. If a key repeats, the
            // later row wins.
            if (row.Count < 2 || row[0].Length == 0) continue;
            f[row[0]] = row[1].Length == 0 ? null : row[1];
        }
        return FieldMap.FromFields(f);
    }

    /// <summary>
    /// Quotes only when needed and doubles inner quotes, so a,"b" becomes "a,""b""".
    /// </summary>
    public static string Q(string s) => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    public static List<List<string>> Parse(string csv)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var sb = new StringBuilder();
        var q = false;
        for (int i = 0; i < csv.Length; i++)
        {
            var c = csv[i];
            if (q)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is one literal quote. A single quote closes
                    // the field.
                    if (i + 1 < csv.Length && csv[i + 1] == '"') { sb.Append('"'); i++; }
                    else q = false;
                }
                else sb.Append(c);
                continue;
            }
            if (c == '"') { q = true; continue; }
            if (c == ',') { row.Add(sb.ToString()); sb.Clear(); continue; }
            if (c == '\n') { row.Add(sb.ToString()); sb.Clear(); rows.Add(row); row = new(); continue; }
            // A carriage return outside quotes is dropped, so both CRLF and LF line ends parse.
            if (c != '\r') sb.Append(c);
        }
        // Keeps a last line that has no trailing newline.
        if (sb.Length > 0 || row.Count > 0) { row.Add(sb.ToString()); rows.Add(row); }
        return rows;
    }
}
