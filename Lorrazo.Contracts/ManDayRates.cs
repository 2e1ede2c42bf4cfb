namespace Lorrazo.Contracts;

using System.Globalization;
using System.Text;

/// <summary>One man-day rate row: a labor description, the quantity
/// produced per man day, and its units.</summary>
public sealed record ManDayRate(string LaborDescription, decimal QtyPerManDay, string Units);

/// <summary>A named set of rates, its row count, and whether it is a
/// standard set.</summary>
public sealed record ManDayRateSet(string Name, int Count, bool Standard);

/// <summary>
/// Man-day rates CSV file — export and import.
///
/// Export writes:
///   LORRAZO BidWise - Man Day Rates
///   Rates from,&lt;set name&gt;
///   Labor Description,QTY per Man Day,Units
///   &lt;rows — a blank export leaves QTY empty&gt;
///
/// Import locates the "Labor Description" header, reads "Rates from" before
/// it, and skips rows without a description or a positive rate.
/// </summary>
public static class ManDayRatesCsv
{
    public static string Export(string from, IEnumerable<ManDayRate> rates, bool blank)
    {
        // Fields holding a comma, quote or line break are quoted with inner quotes doubled. QTY
        // needs no quoting because the invariant culture writes no group separators.
        static string Q(string s) => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";
        var b = new StringBuilder();
        b.AppendLine("LORRAZO BidWise - Man Day Rates");
        b.AppendLine("Rates from," + Q(from));
        b.AppendLine("Labor Description,QTY per Man Day,Units");
        // A blank export writes an empty QTY, which fails the parse on import, so those rows come
        // back skipped rather than as zero.
        foreach (var r in rates)
            b.AppendLine($"{Q(r.LaborDescription)},{(blank ? "" : r.QtyPerManDay.ToString(CultureInfo.InvariantCulture))},{Q(r.Units)}");
        return b.ToString();
    }

    public static (string? From, List<ManDayRate> Rates) Import(List<List<string>> rows)
    {
        string? from = null;
        var rates = new List<ManDayRate>();
        var headerAt = -1;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Short rows read missing cells as empty.
            string C(int j) => j < row.Count ? row[j].Trim() : "";
            if (headerAt < 0)
            {
                // Only rows before the header are read here, and a later non-empty "Rates from"
                // replaces an earlier one.
                if (C(0).Equals("Rates from", StringComparison.OrdinalIgnoreCase) && C(1).Length > 0)
                    from = C(1);
                if (C(0).Equals("Labor Description", StringComparison.OrdinalIgnoreCase))
                    headerAt = i;
                continue;
            }
            // Thousands separators and dollar signs are stripped before parsing, so a quoted cell
            // "$1,250.5" reads as 1250.5.
            var raw = C(1).Replace(",", "").Replace("$", "");
            if (C(0).Length == 0 || !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var q))
                continue;
            if (q <= 0m) continue; // non-positive rates are skipped
            rates.Add(new ManDayRate(C(0), q, C(2).ToUpperInvariant()));
        }
        if (headerAt < 0)
            throw new InvalidOperationException("This file has no \"Labor Description\" column. Use a file made with Export Man Day Rates.");
        return (from, rates);
    }
}
