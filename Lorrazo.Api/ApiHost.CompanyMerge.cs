using System.Globalization;
using System.Text;
using System.Text.Json;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>
    /// What a report row of the dashboard reads besides the estimate row itself: the signed-in user, the
    /// bids' fields, payments, outcomes and change orders, each gathered once for the whole list.
    /// </summary>
    private sealed partial class ReportData
    {
        /// <summary>The signed-in user; his initials go before each bid number.</summary>
        public UserRow me = null!;

        /// <summary>The host, for the Job Folder counts.</summary>
        public ApiHost host = null!;

        /// <summary>The bids' fields: at least <c>gc.email</c>, <c>bid.sent.date</c>, <c>bid.award.amount</c> and <c>jn.list</c>.</summary>
        public Dictionary<Guid, Dictionary<string, string>> fields = null!;

        /// <summary>What has been paid on each bid (<see cref="PaidOf"/>).</summary>
        public Dictionary<Guid, decimal> paidOf = null!;

        /// <summary>The payments of each bid (<see cref="PaysOf"/>).</summary>
        public Dictionary<Guid, List<Payment>> paysOf = null!;

        /// <summary>The outcome fields of each bid (<see cref="EstimateStore.OutcomeKeys"/>).</summary>
        public Dictionary<Guid, Dictionary<string, string>> outcomes = null!;

        /// <summary>The change orders of each bid (<see cref="EstimateStore.Cos"/>).</summary>
        public ILookup<Guid, EstimateStore.CoInfo> cos = null!;

        /// <summary>One field of a bid, trimmed; null when blank.</summary>
        internal string? Field(Guid id, string key) => FieldOf(fields, id, key);

        /// <summary>The award amount: the one typed with the award, else the bid's amount.</summary>
        internal decimal Award(EstimateRow r) => host.AwardOf(r, fields);

        /// <summary>The last step taken on a bid: the newest of its notes.</summary>
        internal string? LastStep(Guid id)
            => JobNotes(id, "notes", "list")
                .OrderByDescending(n => UserText(n, "at"), StringComparer.Ordinal)
                .Select(n => UserText(n, "text"))
                .FirstOrDefault(t => t.Length > 0);

        /// <summary>The next step: the open to-do due first, with its date.</summary>
        internal string? NextStep(Guid id)
            => JobNotes(id, "todos")
                .Where(t => UserText(t, "text").Length > 0 && !(t.TryGetProperty("done", out var d)
                    && (d.ValueKind == JsonValueKind.True || d.ValueKind == JsonValueKind.String && d.GetString() is { Length: > 0 })))
                .OrderBy(t => UserText(t, "due") is { Length: > 0 } due ? due : "9999", StringComparer.Ordinal)
                .Select(t => UserText(t, "due") is { Length: > 0 } due ? $"{UserText(t, "text")} (due {Mdy(due)})" : UserText(t, "text"))
                .FirstOrDefault();

        /// <summary>The entries of the named lists in the bid's notes (<c>jn.list</c>).</summary>
        List<JsonElement> JobNotes(Guid id, params string[] lists)
        {
            var json = Field(id, "jn.list");
            if (json == null) return new List<JsonElement>();
            try
            {
                // Entries are cloned because the document is disposed when this method returns.
                using var doc = JsonDocument.Parse(json);
                // A blank, non-object or unparsable jn.list gives no entries.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return new List<JsonElement>();
                // Lists that are missing or are not arrays are skipped, and only object entries
                // are kept.
                return lists
                    .Where(k => doc.RootElement.TryGetProperty(k, out var l) && l.ValueKind == JsonValueKind.Array)
                    .SelectMany(k => doc.RootElement.GetProperty(k).EnumerateArray())
                    .Where(x => x.ValueKind == JsonValueKind.Object)
                    .Select(x => x.Clone())
                    .ToList();
            }
            catch (JsonException) { return new List<JsonElement>(); }
        }
    }

    /// <summary>The settings of this data folder.</summary>
    SettingsService Settings => core.Settings;

    /// <summary>A date for a list: MM/dd/yyyy, "" when there is none.</summary>
    static string D(DateTime? d) => d?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "";

    /// <summary>The award amount among a bid's fields (<c>bid.award.amount</c>); null when none was typed.</summary>
    static decimal? ParseAmount(Dictionary<string, string>? f)
        => decimal.TryParse(f?.GetValueOrDefault("bid.award.amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    /// <summary>
    /// One server report for the support pack: what the license server answers on <paramref name="route"/>,
    /// under <paramref name="title"/>.
    /// </summary>
    async Task Attach(List<object> items, string title, string route, Dictionary<string, object>? args)
    {
        var r = await Gateway.TeamAsync(route, args);
        // A failed answer stops the whole support pack. It shows the server's message, or a retry
        // hint when the server sent none.
        if (!r.Ok) throw new UserError(title + ": " + (r.Message ?? "the license server did not send it. Try again in a minute."));
        items.Add(new { title, route, data = r.Data });
    }

    /// <summary>A list as CSV: the headings, then one line per row; numbers and dates written the invariant way.</summary>
    static string CsvText(XSheet s)
    {
        var sb = new StringBuilder();
        CsvLine(sb, s.Head.ToArray());
        foreach (var r in s.Rows)
            CsvLine(sb, s.Head.Select((_, i) => (i < r.Count ? r[i] : null) switch
            {
                null => "",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                var x => x.ToString() ?? "",
            }).ToArray());
        return sb.ToString();
    }

    /// <summary>What the import page says under a list: how many of its companies are known already.</summary>
    string ImportHint(ImportList l)
    {
        int n = KnownCompanies(l);
        // No hint at all when none of the list's companies is known.
        if (n == 0) return "";
        return $"{n} {(n == 1 ? "company is" : "companies are")} already in {(l.Kind == "sub" ? "the Sub Library" : "Client Info")}: "
            + "what the file adds is merged into them.";
    }

    /// <summary>
    /// Merges imported company rows into Client Info (<paramref name="kind"/> gc or other) or the Sub Library (sub).
    /// Row 0 holds the headings; the rows are one per contact, as Client Info exports them. A company not there yet is
    /// added; one already there gets the contacts and notes it lacks and the details it has blank.
    /// </summary>
    (int added, int updated) CiMerge(string kind, List<List<string>> rows)
    {
        if (rows.Count == 0) return (0, 0);
        // Headings are trimmed and lowercased, so the names passed to Col must be lowercase.
        var head = rows[0].Select(h => (h ?? "").Trim().ToLowerInvariant()).ToList();
        int Col(params string[] names)
        {
            // An exact heading match wins over a prefix match, and earlier names win over later
            // ones. Example: a heading "company name" is found by the "company" prefix only when
            // no heading is exactly one of the names.
            foreach (var n in names)
                if (head.IndexOf(n) is var i and >= 0) return i;
            foreach (var n in names)
                if (head.FindIndex(h => h.StartsWith(n, StringComparison.Ordinal)) is var i and >= 0) return i;
            return -1;
        }
        int co = Col("company", "vendor", "customer", "name"), ty = Col("type / trade", "trade", "type"), ad = Col("address"),
            ci = Col("city / state / zip", "city"), ph = Col("phone"), we = Col("website"), cn = Col("contact"),
            ti = Col("title"), of = Col("office"), mo = Col("mobile"), em = Col("email"), mn = Col("main contact"), no = Col("notes");
        // Without a company column there is no key to merge on.
        if (co < 0) throw new UserError("The list has no Company column, so there is nothing to match the companies by.");

        static bool Blank(string? now, string? v, Action<string> set)
        {
            // Fills a detail only when it is blank and only from a value the file has. Returns
            // true when it set one.
            if (!string.IsNullOrWhiteSpace(now) || v == null) return false;
            set(v);
            return true;
        }
        static bool AddNew(List<CompanyContact> have, List<CompanyContact> add)
        {
            bool any = false;
            foreach (var c in add)
                if (!have.Any(h => Same(h.Email ?? "", c.Email ?? "") || Same(h.Name ?? "", c.Name ?? "")))
                {
                    // An added contact keeps Main only while no contact in the list is main, so a
                    // merge adds at most one main contact.
                    c.Main &= !have.Any(h => h.Main);
                    have.Add(c);
                    any = true;
                }
            return any;
        }

        int added = 0, updated = 0;
        var by = Me.FullName;
        // Rows with no company cell are dropped. Rows of one company in any letter case merge
        // under the first spelling.
        foreach (var g in rows.Skip(1).Where(r => Cell(r, co) != null).GroupBy(r => Cell(r, co)!, StringComparer.OrdinalIgnoreCase))
        {
            // The first value any of this company's rows gives for the column.
            string? First(int i) => g.Select(r => Cell(r, i)).FirstOrDefault(v => v != null);
            var contacts = g.Where(r => Cell(r, cn) != null || Cell(r, em) != null || Cell(r, of) != null || Cell(r, mo) != null)
                .Select(r => new CompanyContact
                {
                    Name = Cell(r, cn), Title = Cell(r, ti), Office = Cell(r, of), Mobile = Cell(r, mo), Email = Cell(r, em),
                    Main = Cell(r, mn) is { } m && (m.Equals("yes", StringComparison.OrdinalIgnoreCase) || m.Equals("x", StringComparison.OrdinalIgnoreCase)
                        || m.Equals("true", StringComparison.OrdinalIgnoreCase) || m == "1"),
                }).ToList();
            // A notes cell holds several notes split by " | ". Repeats in any letter case are kept
            // once.
            var notes = g.SelectMany(r => (Cell(r, no) ?? "").Split(" | ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            bool isNew, changed;
            try
            {
                if (kind == "sub")
                {
                    var s = core.Subs.Find(g.Key);
                    isNew = s == null;
                    s ??= new SubProfile { Company = g.Key };
                    // A sub whose contact is only in the flat Contact and Email fields gets it as
                    // a main contact first, so imported copies of that contact match it.
                    if (s.Contacts.Count == 0 && (s.Contact is { Length: > 0 } || s.Email is { Length: > 0 }))
                        s.Contacts.Add(new CompanyContact { Name = s.Contact, Email = s.Email, Office = s.Phone, Main = true });
                    // These use a single | rather than ||, so every Blank and AddNew runs even
                    // after an earlier one has already reported a change.
                    changed = Blank(s.Trade, First(ty), v => s.Trade = v) | Blank(s.Address, First(ad), v => s.Address = v)
                        | Blank(s.City, First(ci), v => s.City = v) | Blank(s.Phone, First(ph), v => s.Phone = v)
                        | Blank(s.Website, First(we), v => s.Website = v) | AddNew(s.Contacts, contacts);
                    foreach (var n in notes.Where(n => !s.Notes.Contains(n, StringComparer.OrdinalIgnoreCase))) { s.Notes.Add(n); changed = true; }
                    // A known company the file adds nothing to is not saved.
                    if (isNew || changed)
                    {
                        // A saved sub that has contacts always has a main one, and its flat
                        // Contact and Email mirror that main contact.
                        if (s.Contacts.Count > 0 && !s.Contacts.Any(c => c.Main)) s.Contacts[0].Main = true;
                        if (s.Contacts.FirstOrDefault(c => c.Main) is { } main) { s.Contact = main.Name; s.Email = main.Email; }
                        core.Subs.Save(s);
                    }
                }
                else
                {
                    var c = core.Companies.Find(kind, g.Key);
                    isNew = c == null;
                    c ??= new ClientCompany { Kind = kind, Company = g.Key };
                    changed = Blank(c.Type, First(ty), v => c.Type = v) | Blank(c.Address, First(ad), v => c.Address = v)
                        | Blank(c.City, First(ci), v => c.City = v) | Blank(c.Phone, First(ph), v => c.Phone = v)
                        | Blank(c.Website, First(we), v => c.Website = v) | AddNew(c.Contacts, contacts);
                    foreach (var n in notes.Where(n => !c.Notes.Contains(n, StringComparer.OrdinalIgnoreCase))) { c.Notes.Add(n); changed = true; }
                    if (isNew || changed) core.Companies.Save(c, by);
                }
            }
            catch (ArgumentException ex) { throw new UserError(ex.Message); }
            // A new company counts as added even when the file gave it nothing beyond its name.
            if (isNew) added++;
            else if (changed) updated++;
        }
        return (added, updated);
    }

    /// <summary>
    /// Client Info from the bids: each GC named on a live estimate that is not in the list yet is added, with the
    /// contacts, phone and email its bids give (the newest bid first).
    /// </summary>
    object CiFromEstimates()
    {
        var est = LiveEstimates().Where(e => !string.IsNullOrWhiteSpace(e.GcName)).ToList();
        var f = core.Estimates.Fields(est.Select(e => e.Id), "gc.contact", "gc.phone", "gc.email");
        // Names are compared trimmed and in any letter case, so a name with a trailing space
        // matches the same name in other capitals.
        var known = core.Companies.All("gc").Select(c => c.Company.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int added = 0, skipped = 0;
        foreach (var g in est.GroupBy(e => e.GcName!.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            if (known.Contains(g.Key)) { skipped++; continue; }
            // The company is named as the group's first estimate spells it, trimmed.
            var c = new ClientCompany { Kind = "gc", Company = g.First().GcName!.Trim() };
            // Newest bid first, so the phone comes from the newest bid that has one.
            foreach (var e in g.OrderByDescending(e => e.UpdatedAt))
            {
                var name = FieldOf(f, e.Id, "gc.contact");
                var email = FieldOf(f, e.Id, "gc.email");
                var phone = FieldOf(f, e.Id, "gc.phone");
                // The phone is taken even from a bid whose contact is then skipped.
                c.Phone ??= phone;
                if (name == null && email == null) continue;
                // A contact whose email or name is already there is not added twice.
                if (c.Contacts.Any(x => Same(x.Email ?? "", email ?? "") || Same(x.Name ?? "", name ?? ""))) continue;
                c.Contacts.Add(new CompanyContact { Name = name, Email = email, Office = phone });
            }
            core.Companies.Save(c, Me.FullName);
            added++;
        }
        return new { added, skipped };
    }

    /// <summary>
    /// The Sub Library from the bids: each sub named on a live estimate's Subcontractor Quotes (estimate or
    /// change order) that is not in the library yet is added.
    /// </summary>
    object SubsFromEstimates()
    {
        var live = LiveEstimates().Select(e => e.Id).ToHashSet();
        // The key filter runs in the database query. The live and blank checks run in memory after
        // AsEnumerable.
        var names = core.Db.EstimateFields.Where(f => f.Key.Contains("sub[") && f.Key.EndsWith("].name"))
            .AsEnumerable()
            .Where(f => live.Contains(f.EstimateId) && !string.IsNullOrWhiteSpace(f.Value))
            .Select(f => f.Value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var known = core.Subs.All().Select(s => s.Company.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int added = 0, skipped = 0;
        foreach (var n in names)
        {
            // Library names are compared trimmed and in any letter case. A new sub is saved with
            // only its name.
            if (known.Contains(n)) { skipped++; continue; }
            core.Subs.Save(new SubProfile { Company = n });
            added++;
        }
        return new { added, skipped };
    }
}
