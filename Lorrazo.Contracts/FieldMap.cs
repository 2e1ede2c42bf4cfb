/*
 * Converts an estimate document to a flat map of string keys to string values and back again, for
 * storage under dotted, indexed key names. ToFields writes the header keys, then the main sheet
 * with no prefix, then each change order under a "co[n]." prefix, and copies Extra entries last.
 * FromFields runs the same steps in reverse. While it does, ReadSheet records every sheet key it
 * asks for in a shared "used" set, and together with the header prefixes that set decides which
 * leftover keys go into Extra. Numbers and dates are written and parsed with the invariant
 * culture, so a map reads back the same on any machine locale.
 */
namespace Lorrazo.Contracts;

using System.Globalization;

/// <summary>
/// Field-for-field representation of an estimate as a flat name → value map.
///
/// Key names match the legacy ones ("line[03].qty",
/// "sheet.commission.system", "proposal.tax_pct", "project.bid_number", …).
/// </summary>
public static class FieldMap
{
    /// <summary>
    /// Shared by every number and date conversion here, so "1234.5" never becomes "1234,5" or gets
    /// thousands separators on a machine with another locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------------------------------------------------------------------
    // EstimateDocument → flat map
    // ---------------------------------------------------------------------

    private static string? N(decimal? v) => v.HasValue
        ? v.Value.ToString(Inv)   // invariant, no thousands separators
        : null;

    /// <summary>
    /// Keeps only the date part. A time of day is lost on the way out, and PD reads
    /// "2020-01-31"-style text back as midnight.
    /// </summary>
    private static string? D(DateTime? v) => v.HasValue ? v.Value.ToString("yyyy-MM-dd", Inv) : null;

    public static Dictionary<string, string> ToFields(EstimateDocument doc)
    {
        // Later writes replace earlier ones with the same key. That is why Extra, copied last,
        // wins over any generated key with the same name.
        var f = new Dictionary<string, string>();

        // Null and empty values are left out of the map altogether. On read, a missing key gives
        // null, so an empty header string comes back as null.
        void Maybe(string k, string? v)
        {
            if (!string.IsNullOrEmpty(v)) f[k] = v!;
        }

        var h = doc.Header;
        Maybe("project.bid_number", h.BidNumber);
        Maybe("project.project_number", h.ProjectNumber);
        Maybe("project.date", D(h.EstimateDate));
        Maybe("project.name", h.Project);
        Maybe("project.location", h.Location);
        Maybe("project.city", h.City);
        Maybe("project.salesman", h.Salesman);
        Maybe("project.initials", h.Initials);
        Maybe("project.estimator", h.Estimator);
        Maybe("project.callidus_estimator", h.CallidusEstimator);
        Maybe("gc.company", h.Company);
        Maybe("gc.contact", h.Contact);
        Maybe("gc.phone", h.Phone);
        Maybe("gc.fax", h.Fax);
        Maybe("gc.email", h.Email);
        Maybe("project.bid_due_date", D(h.BidDueDate));
        Maybe("project.sections", h.Sections);
        Maybe("project.addendums", h.Addendums);
        Maybe("project.architect", h.Architect);
        Maybe("project.interior_designer", h.InteriorDesigner);
        Maybe("project.plan_date", D(h.PlanDate));
        Maybe("project.job_start", h.JobStart);
        Maybe("project.fob_to_jobsite", h.FobToJobsite);
        Maybe("project.furnish_installed", h.FurnishInstalled);
        Maybe("project.prevailing_wage", h.PrevailingWage);
        Maybe("project.performance_bond", h.PerformanceBond);
        Maybe("project.tax_exempt", h.TaxExempt);
        Maybe("project.in_house_subs", h.InHouseOrSubs);
        Maybe("project.status", h.Status);

        // The flag is written only when true. FromFields treats any value other than "1",
        // including absence, as false.
        Maybe("doc.is_sample", doc.IsSample ? "1" : null);

        // The main sheet's keys have no prefix, so they sit at the top level, for example
        // "line[01].qty". Change order n uses the same key names under "co[n].".
        WriteSheet(f, "", doc.Main);
        for (var i = 0; i < doc.ChangeOrders.Count; i++)
        {
            // Change orders are numbered from 1. If ChangeOrderNames is shorter than ChangeOrders,
            // ElementAtOrDefault gives null and no name key is written.
            WriteSheet(f, $"co[{i + 1}].", doc.ChangeOrders[i]);
            // A labeled change order carries its name under the legacy key
            Maybe($"co[{i + 1}].name", doc.ChangeOrderNames.ElementAtOrDefault(i));
        }
        // Always written, even when it is 0. This lets FromFields tell "no change orders" apart
        // from a missing count, which it reads as 2.
        f["co.count"] = doc.ChangeOrders.Count.ToString(Inv);

        foreach (var (k, v) in doc.Extra)
            f[k] = v;

        return f;
    }

    /// <summary>
    /// Every key goes under prefix p, which is "" for the main sheet or "co[n]." for a change
    /// order. Counts and notes are written directly, so they appear even when they are zero or
    /// empty.
    /// </summary>
    private static void WriteSheet(Dictionary<string, string> f, string p, EstimateSheet s)
    {
        void Maybe(string k, string? v)
        {
            if (!string.IsNullOrEmpty(v)) f[p + k] = v!;
        }

        // The enum's name is written, and ReadSheet parses it back with Enum.TryParse.
        Maybe("sheet.mode", s.Mode.ToString());
        Maybe("sheet.net_area", s.NetArea ? "1" : null);
        // Always present, so ReadSheet knows how many line slots to read. A count of 0 reads back
        // as no lines.
        f[p + "line.count"] = s.Lines.Count.ToString(Inv);
        for (var i = 0; i < s.Lines.Count; i++)
        {
            var l = s.Lines[i];
            // The format "00" pads to at least two digits: index 0 gives "line[01].", index 9
            // gives "line[10].", and index 99 gives "line[100].". ReadSheet uses the same format,
            // so the keys match.
            var lp = $"line[{i + 1:00}].";
            Maybe(lp + "id", l.Id.ToString());
            Maybe(lp + "description", l.Description);
            Maybe(lp + "qty", N(l.Qty));
            Maybe(lp + "units", l.Units);
            Maybe(lp + "callidus_gross", N(l.CallidusGross));
            Maybe(lp + "lf_measure", N(l.LfMeasure));
            Maybe(lp + "seam_weld", N(l.SeamWeld));
            Maybe(lp + "net_qty", N(l.NetQty));
            Maybe(lp + "attic_pct", N(l.AtticPct));
            Maybe(lp + "roll_overage_pct", N(l.RollOveragePct));
            Maybe(lp + "labor_cost", N(l.LaborCost));
            Maybe(lp + "prep_labor", N(l.PrepLabor));
            Maybe(lp + "labor_gp", N(l.LaborGp));
            Maybe(lp + "mat_cost", N(l.MatCost));
            Maybe(lp + "freight", N(l.Freight));
            Maybe(lp + "prep_qty", N(l.PrepQty));
            Maybe(lp + "prep_cost", N(l.PrepCost));
            Maybe(lp + "adh_qty", N(l.AdhQty));
            Maybe(lp + "adh_cost", N(l.AdhCost));
            Maybe(lp + "mat_gp", N(l.MatGp));
            Maybe(lp + "labor_description", l.LaborDescription);
            Maybe(lp + "is_sub_line", l.IsSubLine ? "1" : null);
            Maybe(lp + "source", l.Source);
            // Written only for a sub line whose level is above 1. When the key is absent,
            // ReadSheet sets SubLevel to 0.
            Maybe(lp + "sub_level", l.IsSubLine && l.SubLevel > 1 ? l.SubLevel.ToString(Inv) : null);
            Maybe(lp + "bold", l.Bold ? "1" : null);
        }

        f[p + "sub.count"] = s.Subs.Count.ToString(Inv);
        for (var i = 0; i < s.Subs.Count; i++)
        {
            var x = s.Subs[i];
            var xp = $"sub[{i + 1}].";
            Maybe(xp + "name", x.Name);
            Maybe(xp + "quote_number", x.QuoteNumber);
            Maybe(xp + "amount", N(x.Amount));
            Maybe(xp + "profit_pct", N(x.ProfitPct));
        }

        for (var i = 0; i < s.Misc.Count; i++)
        {
            var m = s.Misc[i];
            var mp = $"misc[{i + 1}].";
            Maybe(mp + "name", m.Name);
            Maybe(mp + "value", N(m.Value));
            Maybe(mp + "units", m.Units);
            Maybe(mp + "amount", N(m.Amount));
            Maybe(mp + "gp_pct", N(m.GpPct));
        }

        Maybe("proposal.tax_pct", N(s.TaxPct));
        Maybe("proposal.labor_tax_include", s.IncludeLaborTax ? "1" : null);
        Maybe("proposal.labor_tax_pct", N(s.LaborTaxPct));
        Maybe("proposal.bond_pct", N(s.BondPct));
        Maybe("proposal.contingency_pct", N(s.ContingencyPct));
        Maybe("proposal.burden_pct", N(s.BurdenPct));
        // The commission system is written by enum name, and ReadSheet parses it back with
        // Enum.TryParse.
        Maybe("commission.system", s.Commission.ToString());

        // Project notes — each note is written under its own notes[nn] key
        for (var i = 0; i < s.ProjectNotes.Count; i++)
            f[p + $"notes[{i + 1:00}]"] = s.ProjectNotes[i] ?? "";
    }

    // ---------------------------------------------------------------------
    // flat map → EstimateDocument  (inverse; unrecognized keys are kept
    // as Extra so they round-trip unchanged)
    // ---------------------------------------------------------------------

    private static readonly HashSet<string> KnownPrefixes = new()
    {
        "project.", "gc.", "doc.", "co.count", "calc.",
    };

    /// <summary>
    /// A null result means the text was empty or could not be parsed. NumberStyles.Any also accepts
    /// signs, separators, parentheses and exponents.
    /// </summary>
    private static decimal? PN(string s) =>
        decimal.TryParse(s, NumberStyles.Any, Inv, out var n) ? n : null;

    /// <summary>
    /// Empty or unparsable text gives null rather than an exception.
    /// </summary>
    private static DateTime? PD(string s) =>
        DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d) ? d : null;

    public static EstimateDocument FromFields(
        IReadOnlyDictionary<string, string> f, Guid? id = null)
    {
        // The caller's id is used when given. Otherwise every call makes a new Guid, so two reads
        // of one map give different ids.
        var doc = new EstimateDocument { Id = id ?? Guid.NewGuid() };
        var h = doc.Header;
        // Unlike ReadSheet's Get, this one does not mark keys as used. Header keys stay out of
        // Extra only because they start with one of the KnownPrefixes.
        string? Get(string k) => f.TryGetValue(k, out var v) ? v : null;

        h.BidNumber = Get("project.bid_number");
        h.ProjectNumber = Get("project.project_number");
        h.EstimateDate = PD(Get("project.date") ?? "");
        h.Project = Get("project.name");
        h.Location = Get("project.location");
        h.City = Get("project.city");
        h.Salesman = Get("project.salesman");
        h.Initials = Get("project.initials");
        h.Estimator = Get("project.estimator");
        h.CallidusEstimator = Get("project.callidus_estimator");
        h.Company = Get("gc.company");
        h.Contact = Get("gc.contact");
        h.Phone = Get("gc.phone");
        h.Fax = Get("gc.fax");
        h.Email = Get("gc.email");
        h.BidDueDate = PD(Get("project.bid_due_date") ?? "");
        h.Sections = Get("project.sections");
        h.Addendums = Get("project.addendums");
        h.Architect = Get("project.architect");
        h.InteriorDesigner = Get("project.interior_designer");
        h.PlanDate = PD(Get("project.plan_date") ?? "");
        h.JobStart = Get("project.job_start");
        // For these fields a missing key keeps whatever value the new document's header already
        // holds, instead of overwriting it with null.
        h.FobToJobsite = Get("project.fob_to_jobsite") ?? h.FobToJobsite;
        h.FurnishInstalled = Get("project.furnish_installed") ?? h.FurnishInstalled;
        h.PrevailingWage = Get("project.prevailing_wage") ?? h.PrevailingWage;
        h.PerformanceBond = Get("project.performance_bond") ?? h.PerformanceBond;
        h.TaxExempt = Get("project.tax_exempt") ?? h.TaxExempt;
        h.InHouseOrSubs = Get("project.in_house_subs") ?? h.InHouseOrSubs;
        // A stored "Open" is read as "Sent". Any other value is kept as is, and a missing key
        // keeps the header's existing Status.
        h.Status = Get("project.status") switch { "Open" => "Sent", var s => s ?? h.Status };

        doc.IsSample = Get("doc.is_sample") == "1";

        // Collects every key ReadSheet looked up, found or not, with its prefix. Any key not in
        // this set and not starting with a known prefix is copied to Extra. Keys starting with
        // "calc." are neither read nor kept.
        var used = new HashSet<string>();
        doc.Main = ReadSheet(f, "", used);

        // A missing or unparsable count gives two change orders. Keys for change orders past the
        // count, such as "co[3]." keys when the count is 2, are never looked up and so land in
        // Extra.
        var coCount = int.TryParse(Get("co.count"), out var n) ? n : 2;
        doc.ChangeOrders = new List<EstimateSheet>();
        doc.ChangeOrderNames = new List<string>();
        for (var i = 1; i <= coCount; i++)
        {
            doc.ChangeOrders.Add(ReadSheet(f, $"co[{i}].", used));
            // Unlabeled change order #n is named "Change Order #n";
            // labeled ones keep their own name
            doc.ChangeOrderNames.Add(Get($"co[{i}].name") ?? $"Change Order #{i}");
            // Marked by hand because this Get does not record keys the way ReadSheet's does.
            used.Add($"co[{i}].name");
        }

        // Everything unrecognized rides along untouched.
        foreach (var kv in f)
            if (!used.Contains(kv.Key) && !KnownPrefixes.Any(p => kv.Key.StartsWith(p)))
                doc.Extra[kv.Key] = kv.Value;

        return doc;
    }

    private static EstimateSheet ReadSheet(
        IReadOnlyDictionary<string, string> f, string p, HashSet<string> used)
    {
        // The key is recorded before the lookup, so absent keys count as used too.
        string? Get(string k)
        {
            used.Add(p + k);
            return f.TryGetValue(p + k, out var v) ? v : null;
        }

        var s = new EstimateSheet();
        // Missing or unrecognized text falls back to Margin.
        s.Mode = Enum.TryParse<ProfitMode>(Get("sheet.mode"), out var pm) ? pm : ProfitMode.Margin;
        s.NetArea = Get("sheet.net_area") == "1";

        // Without a valid "line.count" no line keys are read at all, so any line keys present go
        // to Extra.
        var lineCount = int.TryParse(Get("line.count"), out var lc) ? lc : 0;
        for (var i = 1; i <= lineCount; i++)
        {
            var lp = $"line[{i:00}].";
            // A missing or unparsable id gets a new Guid. SubLevel defaults to 0 and is parsed
            // with the invariant culture.
            var l = new LineItem
            {
                Id = Guid.TryParse(Get(lp + "id"), out var g) ? g : Guid.NewGuid(),
                Description = Get(lp + "description"),
                Qty = PN(Get(lp + "qty") ?? ""),
                Units = Get(lp + "units"),
                CallidusGross = PN(Get(lp + "callidus_gross") ?? ""),
                LfMeasure = PN(Get(lp + "lf_measure") ?? ""),
                SeamWeld = PN(Get(lp + "seam_weld") ?? ""),
                NetQty = PN(Get(lp + "net_qty") ?? ""),
                AtticPct = PN(Get(lp + "attic_pct") ?? ""),
                RollOveragePct = PN(Get(lp + "roll_overage_pct") ?? ""),
                LaborCost = PN(Get(lp + "labor_cost") ?? ""),
                PrepLabor = PN(Get(lp + "prep_labor") ?? ""),
                LaborGp = PN(Get(lp + "labor_gp") ?? ""),
                MatCost = PN(Get(lp + "mat_cost") ?? ""),
                Freight = PN(Get(lp + "freight") ?? ""),
                PrepQty = PN(Get(lp + "prep_qty") ?? ""),
                PrepCost = PN(Get(lp + "prep_cost") ?? ""),
                AdhQty = PN(Get(lp + "adh_qty") ?? ""),
                AdhCost = PN(Get(lp + "adh_cost") ?? ""),
                MatGp = PN(Get(lp + "mat_gp") ?? ""),
                LaborDescription = Get(lp + "labor_description"),
                IsSubLine = Get(lp + "is_sub_line") == "1",
                Source = Get(lp + "source"),
                SubLevel = int.TryParse(Get(lp + "sub_level"), NumberStyles.Integer, Inv, out var sl)
                    ? sl : 0,
                Bold = Get(lp + "bold") == "1",
            };
            // For each line, every column in FieldRegistry.LineColumns whose fifth tuple element
            // is true is marked as used under this sheet's prefix. Those keys are then left out of
            // Extra even when this method does not read them.
            foreach (var (k, _, _, _, _) in FieldRegistry.LineColumns.Where(x => x.Item5))
                used.Add(p + lp + k); // mark flagged line columns used, even when empty
            s.Lines.Add(l);
        }

        // Subs: at least the two visible (Sub#1/Sub#2) slots, as in a fresh sheet.
        var subCount = int.TryParse(Get("sub.count"), out var sc) ? sc : 2;
        // Always at least two slots. A "sub.count" of 0 gives two empty subs, and 5 gives five.
        s.Subs = new List<SubQuote>();
        for (var i = 1; i <= Math.Max(2, subCount); i++)
        {
            var xp = $"sub[{i}].";
            s.Subs.Add(new SubQuote
            {
                Name = Get(xp + "name"),
                QuoteNumber = Get(xp + "quote_number"),
                Amount = PN(Get(xp + "amount") ?? ""),
                ProfitPct = PN(Get(xp + "profit_pct") ?? ""),
            });
        }

        // Supplies the name for any misc slot whose name key is absent, indexed from zero (misc[1]
        // uses defaults[0]).
        var defaults = MiscItem.Defaults();
        s.Misc = new List<MiscItem>();
        // Exactly six misc slots are read, with units defaulting to "each". Keys such as
        // "misc[7].name" are never looked up, so they end up in Extra.
        for (var i = 1; i <= 6; i++)
        {
            var mp = $"misc[{i}].";
            s.Misc.Add(new MiscItem
            {
                Name = Get(mp + "name") ?? defaults[i - 1].Name,
                Value = PN(Get(mp + "value") ?? ""),
                Units = Get(mp + "units") ?? "each",
                Amount = PN(Get(mp + "amount") ?? ""),
                GpPct = PN(Get(mp + "gp_pct") ?? ""),
            });
        }

        // Each missing or unparsable percentage comes back as null, matching ToFields, which
        // leaves null values out.
        s.TaxPct = PN(Get("proposal.tax_pct") ?? "");
        s.IncludeLaborTax = Get("proposal.labor_tax_include") == "1";
        s.LaborTaxPct = PN(Get("proposal.labor_tax_pct") ?? "");
        s.BondPct = PN(Get("proposal.bond_pct") ?? "");
        s.ContingencyPct = PN(Get("proposal.contingency_pct") ?? "");
        s.BurdenPct = PN(Get("proposal.burden_pct") ?? "");
        // Missing or unrecognized text falls back to TierIncentive.
        s.Commission = Enum.TryParse<CommissionSystem>(Get("commission.system"), out var cm)
            ? cm : CommissionSystem.TierIncentive;

        // Project notes — notes[01].. in the map, read until the first gap
        // (a missing first slot is skipped)
        for (var i = 1; i <= 200; i++)
        {
            // Reads at most 200 notes. An empty-string note is not null, so it is kept, matching
            // ToFields, which writes null notes as "".
            var note = Get($"notes[{i:00}]");
            if (note is null)
            {
                // Only slot 01 may be missing. With notes[02] and notes[03] present, both are
                // read. With notes[01] and notes[03] present, reading stops at 02, and notes[03]
                // goes to Extra.
                if (i <= 1) continue;
                break;
            }
            s.ProjectNotes.Add(note);
        }

        return s;
    }
}
