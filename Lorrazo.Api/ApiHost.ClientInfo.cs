/*
 * Handles GC records on the Don't work with list and builds the Client Info views for GCs, subs
 * and other companies: list, detail, CSV export and import. Each block change loads the GC, edits
 * its Block, saves through core.Companies.Save and returns CiGet("gc", id), so the caller gets the
 * refreshed detail. The GC list and detail, and the sub quote rows, count and match against
 * LiveEstimates. Export writes CiHead and then CiRows, so both must keep the same column order.
 */
using System.Text;
using System.Text.Json;
using Lorrazo.Calc;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    // =========================== don't work with list ===========================

    private object GcBlockSet(Guid id, JsonElement a)
    {
        var gc = GcOrThrow(id);
        // Reasons are cleaned before use: a missing list counts as empty, null entries become "",
        // every entry is trimmed, blanks are dropped, and case-insensitive duplicates keep the
        // first spelling. For example [" Late pay", "late pay", ""] becomes ["Late pay"].
        var reasons = (Arg<List<string>>(a, "reasons") ?? [])
            .Select(r => (r ?? "").Trim()).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (reasons.Count == 0) throw new UserError("Pick at least one reason, or type your own.");
        // An existing block is reused so its Since, By and Notes survive an edit. Only a
        // first-time block is stamped with today and the current user.
        var block = gc.Block ?? new GcBlock { Since = Today(), By = Me!.FullName };
        // Only the Master user of the listing company may change a listing that is locked to Master only.
        if (gc.Block?.MasterOnly == true && Hub.IsTeam && !Hub.IsMaster)
            throw new UserError("Only your company's Master user can change this GC on the Don't work with list.");
        block.Reasons = reasons;
        // Warn is on unless the request sends a JSON false. A missing property, or the string
        // "false", still warns.
        block.Warn = !a.TryGetProperty("warn", out var w) || w.ValueKind != JsonValueKind.False;
        // MasterOnly is the reverse: it is set only by a literal JSON true.
        block.MasterOnly = a.TryGetProperty("masterOnly", out var m) && m.ValueKind == JsonValueKind.True;
        var note = S(a, "note")?.Trim();
        // Notes are inserted at index 0, so the newest note is always first. CiList relies on this
        // for lastNote.
        if (!string.IsNullOrEmpty(note))
            block.Notes.Insert(0, new GcBlockNote { At = Today(), By = Me!.FullName, Text = note });
        // Assigning the block is needed when it was just created; for an existing block this is
        // the same object.
        gc.Block = block;
        core.Companies.Save(gc, Me!.FullName);
        return CiGet("gc", id);
    }

    private object GcBlockNoteAdd(Guid id, string note)
    {
        var gc = GcOrThrow(id);
        if (gc.Block == null) throw new UserError(gc.Company + " is not on the Don't work with list.");
        if (string.IsNullOrWhiteSpace(note)) throw new UserError("Type the note first.");
        gc.Block.Notes.Insert(0, new GcBlockNote { At = Today(), By = Me!.FullName, Text = note.Trim() });
        core.Companies.Save(gc, Me!.FullName);
        return CiGet("gc", id);
    }

    private object GcUnblock(Guid id)
    {
        var gc = GcOrThrow(id);
        // Unblocking a GC that is not on the list changes nothing and saves nothing; it just
        // returns the detail.
        if (gc.Block == null) return CiGet("gc", id);
        if (gc.Block.MasterOnly && Hub.IsTeam && !Hub.IsMaster)
            throw new UserError("Only your company's Master user can take this GC off the Don't work with list.");
        // Clearing the block drops its reasons and every note with it.
        gc.Block = null;
        core.Companies.Save(gc, Me!.FullName);
        return CiGet("gc", id);
    }

    /// <summary>What the estimate screen asks before a GC that is on the list can be used.</summary>
    private object GcBlockCheck(string name)
    {
        var gc = core.Companies.Find("gc", name);
        // Returns null when no GC matches the name, when it has no block, or when Warn is off. A
        // block with Warn off stays on the list but never prompts the estimate screen.
        if (gc?.Block == null || gc.Block.Warn == false) return null!;
        return new { id = gc.Id, company = gc.Company, reasons = gc.Block.Reasons,
                     since = gc.Block.Since, by = gc.Block.By,
                     notes = gc.Block.Notes };
    }

    // ---- client info: one list per kind, merged from Data, with open-estimate counts.

    private object CiList(string kind)
    {
        // Subs show the contact flagged Main, or else the older single Contact field. The quotes
        // figure is the count of core.Subs.UsedOn for the sub's company name.
        if (kind == "sub")
            return core.Subs.All().Select(s => new
            {
                id = s.Id, company = s.Company, trade = s.Trade,
                contact = s.Contacts.FirstOrDefault(c => c.Main)?.Name ?? s.Contact, phone = s.Phone,
                status = s.Status, quotes = core.Subs.UsedOn(s.Company).Count,
            }).ToList();
        // Other companies carry no estimate figures, so the estimate list is not loaded for them.
        if (kind == "other")
            return core.Companies.All(kind).Select(c => new
            {
                id = c.Id, company = c.Company, type = c.Type, city = c.City,
                contact = c.MainContact?.Name, phone = c.Phone,
            }).ToList();
        // Live estimates are loaded once and scanned again for each company, so the work grows
        // with companies times estimates.
        var est = LiveEstimates();
        return core.Companies.All(kind).Select(c =>
        {
            var matched = est.Where(e => Same(e.GcName, c.Company)).ToList();
            // Salesman is free text but everyone types the same name. Group case-insensitively
            // and keep the most common spelling (first-seen could surface a typo).
            var salesmen = matched.Where(e => !string.IsNullOrWhiteSpace(e.Salesman))
                .GroupBy(e => e.Salesman.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).Select(g => g.First().Salesman.Trim()).ToList();
            // Won counts only a Status exactly equal to "Won". In the block summary, lastNote is
            // the newest note because notes are kept newest-first.
            return new
            {
                id = c.Id, company = c.Company, city = c.City,
                contact = c.MainContact?.Name, phone = c.Phone,
                estimates = matched.Count, won = matched.Count(e => e.Status == "Won"),
                // Who we have worked with on this GC's bids -- built from the estimates
                // themselves, so it is always current and never needs anyone to maintain it.
                salesmen,
                block = c.Block == null ? null : new
                {
                    reasons = c.Block.Reasons, since = c.Block.Since, by = c.Block.By,
                    lastNote = c.Block.Notes.FirstOrDefault()?.Text, notes = c.Block.Notes.Count,
                },
            };
        }).ToList();
    }

    private object? CiGet(string kind, Guid id)
    {
        if (kind == "sub")
        {
            var s = core.Subs.Get(id);
            if (s == null) return null;
            // A sub with only the older single-contact fields gets a synthetic Main contact, using
            // its Phone as Office. It is added to the returned profile only; nothing here saves
            // it.
            if (s.Contacts.Count == 0 && !string.IsNullOrWhiteSpace(s.Contact))
                s.Contacts.Add(new CompanyContact { Name = s.Contact, Email = s.Email, Office = s.Phone, Main = true });
            var uses = core.Subs.UsedOn(s.Company);
            // Quotes are entered on the estimate itself (Subcontractor Quotes tab). Built on the
            // fly so editing an estimate is all it ever takes -- nobody has to remember to
            // re-save the sub card. Anything keyed by hand for the same sub + number wins.
            var quotes = QuoteRows(s, uses);
            // Hand-entered quote rows come first, and rows read from estimates are appended after
            // them.
            quotes.AddRange(EstimateQuoteRows(s, quotes));
            return new { sub = s, quotes, usedOn = uses.Count };
        }
        var c = core.Companies.Get(kind, id);
        if (c == null) return null;
        var est = LiveEstimates();
        // A GC's estimates are matched by GC name and sorted newest-updated first, with dates as
        // MM/dd/yyyy.
        if (kind == "gc")
            return new
            {
                company = c,
                estimates = est.Where(e => Same(e.GcName, c.Company)).OrderByDescending(e => e.UpdatedAt)
                    .Select(e => new { e.Id, e.BidNumber, bidDue = e.BidDueDate?.ToString("MM/dd/yyyy"),
                                       e.ProjectName, bid = e.Amount, e.Status }).ToList()
            };
        // Any other kind is matched as an architect: the key filter runs in the database query,
        // and the Same name comparison runs in memory after AsEnumerable. Matches are labelled
        // with the role Architect.
        var ids = core.Db.EstimateFields.Where(f => f.Key == "project.architect")
            .AsEnumerable().Where(f => Same(f.Value, c.Company)).Select(f => f.EstimateId).ToHashSet();
        return new
        {
            company = c,
            estimates = est.Where(e => ids.Contains(e.Id)).OrderByDescending(e => e.UpdatedAt)
                .Select(e => new { e.Id, e.BidNumber, bidDue = e.BidDueDate?.ToString("MM/dd/yyyy"),
                                   e.ProjectName, role = "Architect" }).ToList()
        };
    }

    /// <summary>
    /// Quote rows read from the subcontractor-quotes tabs of every live estimate that lists this
    /// sub by name, with the quote number and amount entered there. Change order tabs are labelled
    /// with their number.
    /// </summary>
    private List<object> EstimateQuoteRows(SubProfile s, List<object> uploaded)
    {
        var name = s.Company.Trim();
        var rows = new List<object>();
        // A blank company name would match empty name fields, so no rows are returned for it.
        if (name.Length == 0) return rows;

        // A number already uploaded never appears twice.
        var taken = core.Subs.Quotes(s.Id).Select(q => q.QuoteNumber.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var live = LiveEstimates().ToDictionary(e => e.Id);
        // Sub name fields are found by a key containing "sub[" and ending in "].name", kept only
        // for live estimates whose value matches the sub's name.
        var subFields = core.Db.EstimateFields.Where(f => f.Key.Contains("sub[") && f.Key.EndsWith("].name"))
            .AsEnumerable().Where(f => Same(f.Value, name) && live.ContainsKey(f.EstimateId)).ToList();
        foreach (var f in subFields)
        {
            var est = live[f.EstimateId];
            // The prefix is the key minus "name". For "co12.sub[0].name" it is "co12.sub[0].", so
            // the sibling fields are "co12.sub[0].quote_number" and "co12.sub[0].amount".
            var pre = f.Key[..^"name".Length];
            var fields = core.Db.EstimateFields.Where(x => x.EstimateId == f.EstimateId && x.Key.StartsWith(pre))
                .ToDictionary(x => x.Key, x => x.Value);
            var number = fields.GetValueOrDefault(pre + "quote_number")?.Trim() ?? "";
            // A number already uploaded for this sub is skipped, compared trimmed and
            // case-insensitively. Blank numbers are never deduplicated.
            if (number.Length > 0 && taken.Contains(number)) continue;
            // NumberStyles.Any with the invariant culture accepts currency signs and thousands
            // separators, so "$1,250.50" parses to 1250.50. Anything unparsable gives null.
            var amount = decimal.TryParse(fields.GetValueOrDefault(pre + "amount"), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : (decimal?)null;
            // A tab entry with neither a number nor an amount is left out.
            if (number.Length == 0 && amount == null) continue;
            // Keys starting with "co" get a change order label built from the digits that follow.
            // For "co12.sub[0]." the label is " · Change Order #12".
            var tab = pre.StartsWith("co") ? " · Change Order #" + new string(pre.Skip(2).TakeWhile(char.IsDigit).ToArray()) : "";
            rows.Add(new { number, date = est.BidDueDate?.ToString("MM/dd/yyyy"),
                           description = est.ProjectName + tab, amount, onEstimate = true, estimateId = est.Id, bidNumber = est.BidNumber });
        }
        return rows;
    }

    private object CiExport(string kind)
    {
        // Any kind other than sub or other is titled as General Contractors.
        var title = kind == "sub" ? "Sub-contractors" : kind == "other" ? "Other companies" : "General Contractors";
        var file = ui.SaveFile("Export " + title, "CSV (*.csv)|*.csv", "Client Info - " + title + ".csv", core.UserDir("Exports"));
        // A cancelled save dialog returns null without writing anything.
        if (file == null) return null!;
        var sb = new StringBuilder();
        // Each value is quoted by CsvIo.Q, embedded line breaks are turned into spaces, and each
        // line is made to end in CRLF.
        void row(params object?[] c) => sb.AppendLine(
            string.Join(',', c.Select(v => CsvIo.Q(v?.ToString() ?? "").Replace("\n", " ").Replace("\r", "")))
            .Replace("\r\n", "\n").Replace("\n", "\r\n"));
        row(CiHead.ToArray());
        foreach (var r in CiRows(kind)) row(r.ToArray());
        // The UTF-8 encoding is written with a byte-order mark.
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
        return file;
    }

    /// <summary>
    /// These 13 headers set the column order that every CiRows row must follow.
    /// </summary>
    private static readonly List<string> CiHead = ["Company", "Type / Trade", "Address", "City / State / Zip", "Phone", "Website",
            "Contact", "Title", "Office", "Mobile", "Email", "Main contact", "Notes"];

    /// <summary>A Client Info list (gc, sub, other) as rows under <see cref="CiHead"/>: one row per contact.</summary>
    private List<List<object>> CiRows(string kind)
    {
        var rows = new List<List<object>>();
        // Null values become "" so every cell has a value.
        void row(params object?[] c) => rows.Add(c.Select(v => v ?? "").ToList());
        if (kind == "sub")
            foreach (var s in core.Subs.All())
                foreach (var c in s.Contacts.Count > 0 ? s.Contacts : [new CompanyContact { Name = s.Contact, Email = s.Email, Main = true }])
                    row(s.Company, s.Trade, s.Address, s.City, s.Phone, s.Website,
                        c.Name, c.Title, c.Office, c.Mobile, c.Email, c.Main ? "Yes" : "", string.Join(" | ", s.Notes));
        else
            foreach (var c in core.Companies.All(kind))
                foreach (var ct in c.Contacts.Count > 0 ? c.Contacts : [new CompanyContact()])
                    row(c.Company, c.Type, c.Address, c.City, c.Phone, c.Website,
                        ct.Name, ct.Title, ct.Office, ct.Mobile, ct.Email, ct.Main ? "Yes" : "", string.Join(" | ", c.Notes));
        return rows;
    }

    private object? CiImport(string kind)
    {
        var file = ui.OpenFile("Import Client Info", "CSV (*.csv)|*.csv|All files|*.*", core.UserDir("Imports"));
        // A cancelled open dialog returns null before anything is read.
        if (file == null) return null;
        var rows = CsvIo.Parse(File.ReadAllText(file));
        // The parsed rows, header row included, are passed unchanged to CiMerge, which returns the
        // added and updated counts reported back with the file name.
        var (added, updated) = CiMerge(kind, rows);
        return new { added, updated, file = Path.GetFileName(file) };
    }
}
