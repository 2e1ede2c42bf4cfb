/*
 * Builds the anonymous row objects for estimate reports, outcome and award lists, spreadsheet
 * exports and job file lists, plus the material-order and subcontractor lists of a job. Each small
 * nested class keeps the state a query needs in public fields and offers one or two methods that
 * take a single item, so they fit LINQ Select and Where calls; every field marked null! must be
 * set first, because the methods use it unchecked. TakeOff walks a sheet's lines and hand-added
 * rows and passes each kept item to AddOrder. AddOrder appends the row and folds ordered
 * base-estimate lines into running totals shared by ref. Bid numbers are formed as initials, a
 * dash and the bid number, with any change-order suffix appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    private sealed partial class ReportData
    {
        /// <summary>One estimate as a report row, with its payments, files, outcome and change orders.</summary>
        internal object ReportRow(EstimateRow r)
        {
            // date and due use month/day/year, where the slash is the current culture's date
            // separator, and created and dueIso use yyyy-MM-dd. A missing due date gives an empty
            // due but a null dueIso. Award, paid and balance are null unless the status is exactly
            // "Won". Paid is 0 when there are no payments, so an award of 10,000 with 2,500 paid
            // gives a balance of 7,500. A change-order date that will not parse gives an empty
            // string.
            return new
            {
                id = r.Id,
                date = r.CreatedAt.ToString("MM/dd/yyyy"),
                due = r.BidDueDate?.ToString("MM/dd/yyyy") ?? "",
                created = r.CreatedAt.ToString("yyyy-MM-dd"),
                dueIso = r.BidDueDate?.ToString("yyyy-MM-dd"),
                number = string.Concat(me.Initials, "-", r.BidNumber),
                project = r.ProjectName ?? "",
                gc = r.GcName ?? "",
                contact = r.GcContact ?? "",
                salesman = r.Salesman ?? "",
                gcEmail = Field(r.Id, "gc.email") ?? "",
                sentDate = Field(r.Id, "bid.sent.date"),
                lastStep = LastStep(r.Id),
                nextStep = NextStep(r.Id),
                amount = r.Amount,
                award = r.Status == "Won" ? Award(r) : (decimal?)null,
                paid = r.Status == "Won" ? paidOf.GetValueOrDefault(r.Id) : (decimal?)null,
                balance = r.Status == "Won" ? Award(r) - paidOf.GetValueOrDefault(r.Id) : (decimal?)null,
                payments = paysOf.GetValueOrDefault(r.Id)?.Count ?? 0,
                files = host.JfCount(r.Id),
                outcome = outcomes.GetValueOrDefault(r.Id),
                status = r.Status,
                ignored = r.Ignored,
                version = r.Version,
                cos = cos[r.Id].Select(c => new
                {
                    n = c.N,
                    name = c.Name,
                    number = string.Concat(me.Initials, "-", r.BidNumber, c.Suffix),
                    amount = c.Amount,
                    status = c.Status,
                    created = DateTime.TryParse(c.Created, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime x)
                        ? x.ToString("MM/dd/yyyy")
                        : "",
                }),
            };
        }
    }

    /// <summary>
    /// Reads one estimate's flags through the report's field lookup; set id and rows before calling
    /// IsSet.
    /// </summary>
    private sealed class FlagLookup
    {
        public Guid id;
        public ReportData rows = null!;

        internal bool IsSet(string key)
        {
            // A flag counts as set when the field has any value other than the exact string "0",
            // so "1", "yes" and "00" all count.
            return rows.Field(id, key) != null && rows.Field(id, key) != "0";
        }
    }

    /// <summary>
    /// Builds change-order entries shaped like the cos entries of ReportRow; r and rows must both
    /// be set.
    /// </summary>
    private sealed class ChangeOrderRow
    {
        public EstimateRow r = null!;
        public ReportData rows = null!;

        internal object Of(EstimateStore.CoInfo c)
        {
            return new
            {
                n = c.N,
                name = c.Name,
                number = rows.me.Initials + "-" + r.BidNumber + c.Suffix,
                amount = c.Amount,
                status = c.Status,
                created = DateTime.TryParse(c.Created, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime a)
                    ? a.ToString("MM/dd/yyyy")
                    : "",
            };
        }
    }

    /// <summary>
    /// Builds won or lost outcome rows from per-estimate field maps and payment totals.
    /// </summary>
    private sealed class OutcomeRows
    {
        public Dictionary<Guid, Dictionary<string, string>> fields = null!;
        public UserRow me = null!;
        public Dictionary<Guid, decimal> paidOf = null!;

        /// <summary>
        /// Returns null when the estimate has no fields, the key is absent or the value is blank;
        /// otherwise the value trimmed.
        /// </summary>
        internal string? Field(Guid id, string key)
        {
            if (!fields.TryGetValue(id, out var values) || !values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
                return null;
            return value.Trim();
        }

        internal decimal? Number(Guid id, string key)
        {
            // Uses invariant culture with thousands separators and a sign allowed, so "1,250.50"
            // gives 1250.50, while "$1,250" or a missing field gives null.
            if (!decimal.TryParse(Field(id, key), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
                return null;
            return value;
        }

        internal object Row(EstimateRow r)
        {
            // date falls back from the due date to the creation date.
            return new
            {
                id = r.Id,
                status = r.Status,
                number = me.Initials + "-" + r.BidNumber,
                project = r.ProjectName ?? "",
                gc = r.GcName ?? "",
                salesman = r.Salesman ?? "",
                date = (r.BidDueDate ?? r.CreatedAt).ToString("yyyy-MM-dd"),
                amount = r.Amount,
                award = r.Status == "Won" ? Number(r.Id, "bid.award.amount") ?? r.Amount : (decimal?)null,
                awardDate = Field(r.Id, "bid.award.date"),
                po = Field(r.Id, "bid.award.po"),
                lostReason = Field(r.Id, "bid.lost.reason"),
                winner = Field(r.Id, "bid.lost.winner"),
                lostPrice = Number(r.Id, "bid.lost.price"),
                note = Field(r.Id, r.Status == "Won" ? "bid.award.note" : "bid.lost.note"),
                paid = r.Status == "Won" ? paidOf.GetValueOrDefault(r.Id) : (decimal?)null,
                balance = r.Status == "Won"
                    ? (Number(r.Id, "bid.award.amount") ?? r.Amount) - paidOf.GetValueOrDefault(r.Id)
                    : (decimal?)null,
            };
        }
    }

    /// <summary>
    /// Runs the estimate calculator for one document with a shared labor-rate lookup and tax, and
    /// pairs results with per-line rates.
    /// </summary>
    private sealed class SheetCalc
    {
        public Func<string, decimal?> lookup = null!;
        public decimal? tax;
        public List<SheetResult> cos = null!;
        public CommissionSettings settings = null!;
        public EstimateDocument d = null!;

        internal SheetResult Calc(EstimateSheet c)
        {
            // The same lookup and tax go to every sheet, so all sheets of the document are priced
            // alike.
            return EstimateCalculator.Calculate(c, lookup, tax);
        }

        internal object WithRates(EstimateSheet s, SheetResult r)
        {
            // rates holds one entry per sheet line, in line order, whatever lookup returns for
            // that line's labor description.
            return new
            {
                result = r,
                rates = s.Lines.Select(l => lookup(l.LaborDescription)).ToList(),
            };
        }

        internal object CoResult(EstimateSheet c, int i)
        {
            // i indexes cos from zero; an index past its end throws.
            return WithRates(c, cos[i]);
        }

        internal object ChangeOrderResult(EstimateSheet c, int i)
        {
            // Returns the same result as CoResult for the same sheet and index.
            return WithRates(c, cos[i]);
        }

        internal bool IsSystemUsed(CommissionColumn c)
        {
            return c.System == settings.SystemUsed;
        }

        internal bool IsAccepted(EstimateSheet sheet, int i)
        {
            // Sample documents never count as accepted. i is zero-based, so CoAccepted receives i
            // + 1: index 0 asks about change order 1.
            return !d.IsSample && CoAccepted(d, i + 1);
        }
    }

    private sealed class DateWindow
    {
        public DateTime? from;
        public DateTime? to;

        internal bool Contains(EstimateRow e)
        {
            // Filters estimates by their due date, or by the creation date when there is none.
            return InRange(e.BidDueDate ?? e.CreatedAt, from, to);
        }
    }

    private sealed class ExportRows
    {
        public Dictionary<Guid, Dictionary<string, string>> awards = null!;
        public ApiHost owner = null!;

        /// <summary>
        /// Won estimates use the stored award amount when it parses in invariant culture, else the
        /// estimate amount; other statuses give null.
        /// </summary>
        internal decimal? AwardOf(EstimateRow e)
        {
            if (e.Status == "Won")
            {
                return awards.TryGetValue(e.Id, out var values)
                       && decimal.TryParse(values.GetValueOrDefault("bid.award.amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount)
                    ? amount
                    : e.Amount;
            }
            return null;
        }

        internal List<object?> Cells(EstimateRow e)
        {
            // Positions in this list are fixed, so adding or moving an entry shifts every later
            // cell. Initials come from owner.core here.
            return new List<object?>
            {
                owner.core.Initials + "-" + e.BidNumber,
                e.ProjectNumber,
                e.ProjectName,
                e.GcName,
                e.GcContact,
                e.Salesman,
                D(e.CreatedAt),
                D(e.BidDueDate),
                e.Amount,
                e.Status,
                AwardOf(e),
            };
        }
    }

    /// <summary>
    /// Reads a worksheet row by row as trimmed display text over the first cols columns.
    /// </summary>
    private sealed class SheetReader
    {
        public IXLWorksheet ws = null!;
        public int cols;
        public List<string> head = null!;

        internal List<string> RowValues(int r)
        {
            // ClosedXML columns start at 1, and GetFormattedString gives the text as displayed,
            // not the raw value.
            return Enumerable.Range(1, cols)
                             .Select(c => ws.Cell(r, c).GetFormattedString().Trim())
                             .ToList();
        }

        internal bool HasData(int r)
        {
            // A row counts as data only with at least three non-blank cells, so a row with just a
            // name and a date is skipped; each call reads the row again.
            return RowValues(r).Count(x => x.Length > 0) >= 3;
        }

        internal List<string> FitToHead(List<string> r)
        {
            // Cuts a row to the header's width; shorter rows are not padded.
            return r.Take(head.Count).ToList();
        }
    }

    private sealed class NameMatch
    {
        public string name = null!;

        internal bool Matches((string, string) x)
        {
            // Compares only the tuple's second item, ordinally and ignoring case.
            return string.Equals(x.Item2, name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class AwardRows
    {
        public UserRow me = null!;
        public Dictionary<Guid, Dictionary<string, string>> fields = null!;

        /// <summary>
        /// awardDate is null when the estimate has no fields or no award date, and is passed on
        /// untrimmed.
        /// </summary>
        internal object Row(EstimateRow r)
        {
            return new
            {
                id = r.Id,
                number = me.Initials + "-" + r.BidNumber,
                project = r.ProjectName ?? "",
                gc = r.GcName ?? "",
                salesman = r.Salesman ?? "",
                status = r.Status,
                amount = r.Amount,
                due = r.BidDueDate?.ToString("yyyy-MM-dd"),
                created = r.CreatedAt.ToString("yyyy-MM-dd"),
                awardDate = fields.GetValueOrDefault(r.Id)?.GetValueOrDefault("bid.award.date"),
            };
        }
    }

    private sealed class StoredFiles
    {
        public JobFolder jf = null!;

        internal bool IsStored(JfFile f)
        {
            // Link entries are never stored; other files count only if their path exists on disk
            // at this call.
            return f.Kind != "link" && File.Exists(jf.PathOf(f));
        }

        internal object Entry(JfFile f)
        {
            return new
            {
                id = f.Id,
                name = f.Name,
                path = jf.PathOf(f),
                size = f.Size,
            };
        }
    }

    private sealed class StoredFilter
    {
        public JobFolder jf = null!;

        internal bool IsStored(JfFile f)
        {
            // Applies the same test as StoredFiles.IsStored.
            return f.Kind != "link" && File.Exists(jf.PathOf(f));
        }
    }

    private sealed class AttachmentRows
    {
        public int lim;

        internal object Row(JfMail.Attachment x)
        {
            // lim is in megabytes and 0 or less turns the check off; a lim of 10 flags data over
            // 10,485,760 bytes. The long constant keeps the product from overflowing int. The
            // extension checked includes the leading dot.
            return new
            {
                name = x.Name,
                size = (long)x.Data.Length,
                folder = JobFolder.GuessFolder(x.Name),
                tooBig = lim > 0 && x.Data.Length > lim * 1048576L,
                blocked = JobFolder.Blocked.Contains(Path.GetExtension(x.Name)),
            };
        }
    }

    private sealed class CheckField
    {
        public int i;
        public EstimateDocument d = null!;

        internal string Key(string f)
        {
            // Field keys have the form wo.o.ck{i}.{f}; Value reads the same key and gives "" when
            // absent.
            return $"wo.o.ck{i}.{f}";
        }

        internal string Value(string f)
        {
            return d.Get($"wo.o.ck{i}.{f}") ?? "";
        }
    }

    /// <summary>
    /// One line of a job's material order: what the sheet says, with what was ordered and what it cost
    /// (<c>{fieldKey}…</c>) and where it is in the warehouse (<c>{workKey}…</c>). An ordered line of the
    /// estimate adds to the material actual and estimate of the job.
    /// </summary>
    private static void AddOrder(EstimateDocument d, List<object> order, ref decimal matAct, ref decimal matEst, ref int matDone,
                          string key, Guid? line, string part, string fieldKey, string workKey, string sheet, int co,
                          string desc, decimal? qty, string units, decimal? cost, decimal? freight, bool sub,
                          decimal? bid, bool extra = false, object? more = null)
    {
        // Both values come from the order fields under fieldKey and stay null when missing or not
        // numeric.
        decimal? ordered = EstimateSheet.Num(d.Get(fieldKey + "ordered_qty"));
        decimal? actual = EstimateSheet.Num(d.Get(fieldKey + "actual_cost"));
        // Only base-estimate rows (co 0) with both an ordered quantity and an actual cost add to
        // the totals; change orders are listed but never summed.
        if (co == 0 && ordered is decimal orderedQty && actual is decimal actualCost)
        {
            // Freight is added per unit before rounding to cents: 40 at 3.25 with 0.50 freight
            // adds 150.00.
            matAct += Math.Round(orderedQty * (actualCost + freight.GetValueOrDefault()), 2);
            // Extra rows add nothing to the estimate but still add to the actual. Without a bid
            // the estimate is the ordered quantity times the actual cost.
            matEst += extra ? 0m : bid ?? Math.Round(orderedQty * actualCost, 2);
            matDone++;
        }

        // Empty stored values become null so the row shows absence, not an empty string.
        string? Order(string f)
        {
            string? value = d.Get(fieldKey + f);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        string? Work(string f)
        {
            string? value = d.Get(workKey + f);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        // staged and loaded are true only when the stored value is exactly "1".
        order.Add(new
        {
            key,
            line,
            part,
            fieldKey,
            workKey,
            sheet,
            co,
            desc,
            qty,
            units,
            cost,
            freight,
            sub,
            bid,
            extra,
            more,
            vendor = Order("vendor"),
            po = Order("po"),
            dateOrdered = Order("date_ordered"),
            expected = Order("expected"),
            dateArrived = Order("date_arrived"),
            orderedQty = ordered,
            actualCost = actual,
            bin = Work("bin"),
            staged = Work("staged") == "1",
            loaded = Work("loaded") == "1",
            delivered = Work("delivered"),
        });
    }

    /// <summary>
    /// The material order lines of one sheet (the estimate, or change order <paramref name="co"/>): each line's
    /// main material, prep and adhesive, or, with <paramref name="combine"/>, prep and adhesive summed by product
    /// and units, plus the rows added by hand (<c>mlx.{idx}.…</c>).
    /// </summary>
    private static void TakeOff(EstimateDocument d, EstimateSheet sh, SheetResult res, string title, int co, string idx, bool combine,
                                List<object> order, ref decimal matAct, ref decimal matEst, ref int matDone)
    {
        // Combined sums by part, product and units, with distinct unit costs kept; keys records
        // first-seen order, since Dictionary enumeration order is not guaranteed.
        var combined = new Dictionary<string, (string Part, string Product, string Units, decimal Qty, decimal Total, HashSet<decimal> Costs)>();
        var keys = new List<string>();
        for (int c = 0; c < sh.Lines.Count; c++)
        {
            var e = sh.Lines[c];
            // Null when the calculated result has fewer lines than the sheet.
            var f = res.Lines.ElementAtOrDefault(c);
            if (e.IsEmpty)
                continue;
            // Each line can give three rows: main material (""), prep_ and adh_.
            foreach (string j in new[] { "", "prep_", "adh_" })
            {
                string product, units;
                decimal? qty, cost, freight = null;
                if (j == "")
                {
                    bool blank = !e.Qty.HasValue
                                 && e.MatCost.GetValueOrDefault() == 0m
                                 && e.LaborCost.GetValueOrDefault() == 0m
                                 && e.Freight.GetValueOrDefault() == 0m;
                    bool laborOnly = e.MatCost.GetValueOrDefault() == 0m
                                     && e.LaborCost.GetValueOrDefault() > 0m
                                     && e.Qty.GetValueOrDefault() > 0m;
                    // Blank and labor-only lines are skipped unless the order already has a
                    // vendor, PO, order date or description stored.
                    if ((blank || laborOnly)
                        && string.IsNullOrEmpty(d.Get($"ml.{e.Id}.vendor"))
                        && string.IsNullOrEmpty(d.Get($"ml.{e.Id}.po"))
                        && string.IsNullOrEmpty(d.Get($"ml.{e.Id}.date_ordered"))
                        && string.IsNullOrEmpty(d.Get($"ml.{e.Id}.desc")))
                        continue;
                    string? desc = d.Get($"ml.{e.Id}.desc");
                    // A stored order description replaces the sheet description.
                    product = desc is { Length: > 0 } ? desc : (e.Description ?? "").Trim();
                    // The calculated material quantity takes priority over the typed quantity.
                    qty = f?.MatQty ?? e.Qty;
                    cost = e.MatCost;
                    freight = e.Freight;
                    units = e.Units ?? "";
                }
                else
                {
                    product = (d.Get($"ml.{e.Id}.{j}product") ?? "").Trim();
                    units = (d.Get($"ml.{e.Id}.{j}units") ?? "").Trim();
                    // Stored order overrides come first, with the sheet's prep or adhesive values
                    // as fallback.
                    qty = EstimateSheet.Num(d.Get($"ml.{e.Id}.{j}qty")) ?? (j == "prep_" ? e.PrepQty : e.AdhQty);
                    cost = EstimateSheet.Num(d.Get($"ml.{e.Id}.{j}cost")) ?? (j == "prep_" ? e.PrepCost : e.AdhCost);
                    if (combine)
                    {
                        if (qty is not decimal amount)
                            continue;
                        // Parts whose product and units give the same slugs are merged; an empty
                        // product is named "unnamed" and empty units "u".
                        string sumKey = j + Slug(product.Length > 0 ? product : "unnamed") + "." + Slug(units.Length > 0 ? units : "u");
                        if (!combined.TryGetValue(sumKey, out var sum))
                        {
                            sum = (j, product, units, 0m, 0m, new HashSet<decimal>());
                            keys.Add(sumKey);
                        }
                        sum.Qty += amount;
                        // Each line is rounded to cents before it is added; a missing cost adds 0
                        // but still counts the quantity.
                        sum.Total += Math.Round(amount * cost.GetValueOrDefault(), 2);
                        if (cost is decimal each)
                            sum.Costs.Add(each);
                        combined[sumKey] = sum;
                        continue;
                    }
                }
                // Rows with no product and no or zero quantity are dropped.
                if (product.Length == 0 && (!qty.HasValue || qty.GetValueOrDefault() == 0m))
                    continue;
                if (j != "" && product.Length == 0)
                    product = j == "prep_" ? "Prep product not picked yet" : "Adhesive product not picked yet";
                // Freight is set only for the main part, so prep and adhesive bids are quantity
                // times cost.
                decimal? bid = qty is decimal lineQty && cost is decimal lineCost
                    ? Math.Round(lineQty * (lineCost + freight.GetValueOrDefault()), 2)
                    : null;
                // Order fields sit under ml.{id}.{part} and warehouse fields under wo.{id}.{part};
                // the main part's prefix is ml.{id}.
                AddOrder(d, order, ref matAct, ref matEst, ref matDone, $"{e.Id}|{j}", e.Id, j, $"ml.{e.Id}.{j}", $"wo.{e.Id}.{j}", title, co, product, qty, units,
                    cost, freight, e.IsSubLine, bid, false, null);
            }
        }
        if (!combine)
            return;
        foreach (string key in keys)
        {
            var sum = combined[key];
            string name = sum.Product.Length > 0
                ? sum.Product
                : sum.Part == "prep_" ? "Prep · product not named yet" : "Adhesive · product not named yet";
            // One distinct cost is used as-is; otherwise the weighted average to four places: 10
            // at 2.00 plus 30 at 3.00 gives 110 / 40 = 2.75. A zero total quantity gives null.
            decimal? each = sum.Costs.Count == 1
                ? sum.Costs.First()
                : sum.Qty != 0m ? Math.Round(sum.Total / sum.Qty, 4) : null;
            // Combined rows have no line id and use their summed total as the bid.
            AddOrder(d, order, ref matAct, ref matEst, ref matDone, "c|" + idx + "|" + key, null, sum.Part, $"mlc.{idx}.{key}.", $"wo.c.{idx}.{key}.", title, co, name,
                sum.Qty, sum.Units, each, null, false, Math.Round(sum.Total, 2), false, null);
        }
        // Hand-added row ids are comma-separated and trimmed, with empty entries dropped.
        foreach (string x in (d.Get("mlx." + idx + ".ids") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string pre = $"mlx.{idx}.{x}.";
            string product = (d.Get(pre + "product") ?? "").Trim();
            decimal? qty = EstimateSheet.Num(d.Get(pre + "qty"));
            decimal? cost = EstimateSheet.Num(d.Get(pre + "cost"));
            if (product.Length == 0 && !qty.HasValue)
                continue;
            // Only the exact kind "Prep" gives a prep row; any other kind is treated as adhesive.
            string part = d.Get(pre + "kind") == "Prep" ? "prep_" : "adh_";
            // With only one of quantity or cost present, the missing one counts as 0, so the bid
            // is 0.
            AddOrder(d, order, ref matAct, ref matEst, ref matDone, "a|" + idx + "|" + x, null, part, $"mlc.{idx}.x{x}.", $"wo.c.{idx}.x{x}.", title, co,
                product.Length > 0 ? product : "Added row · product not named yet", qty,
                (d.Get(pre + "units") ?? "").Trim(), cost, null, false,
                qty.HasValue || cost.HasValue ? Math.Round(qty.GetValueOrDefault() * cost.GetValueOrDefault(), 2) : null,
                false, null);
        }
    }

    /// <summary>The subcontractor quotes of one sheet that have an amount.</summary>
    private static void TakeSubs(EstimateDocument d, EstimateSheet sh, int co, string sheet, List<object> subs)
    {
        // Quotes with a blank name are skipped.
        foreach (SubQuote b in sh.Subs)
        {
            if (string.IsNullOrWhiteSpace(b.Name))
                continue;
            // Missing or zero amounts are skipped; kept amounts are rounded to cents.
            if (b.Amount is decimal amount && amount != 0m)
            {
                subs.Add(new
                {
                    name = b.Name.Trim(),
                    amount = Math.Round(amount, 2),
                    quote = b.QuoteNumber ?? "",
                    co,
                    sheet,
                });
            }
        }
    }

    /// <summary>The status of receiving check <paramref name="i"/>.</summary>
    private static string CheckStatus(EstimateDocument d, int i)
    {
        // Reads the same key that CheckField.Value("status") reads, and gives "" when it is
        // absent.
        return d.Get($"wo.o.ck{i}.status") ?? "";
    }
}
