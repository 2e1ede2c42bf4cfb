using System.Text.Json;
using Lorrazo.Data;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    private Dictionary<Guid, List<Payment>> PaysOf(IEnumerable<Guid> ids) =>
        core.Estimates.Fields(ids, ["pay.list"])
            .ToDictionary(kv => kv.Key, kv => EstimateStore.ParsePayments(kv.Value.GetValueOrDefault("pay.list")));

    private object PayAll()
    {
        var me = Me;
        var won = core.Estimates.AllFor(me.Id).Where(e => e.Status == "Won").ToList();
        var award = core.Estimates.Fields(won.Select(e => e.Id), ["bid.award.amount", "bid.award.date", "pay.list"]);
        var rows = new List<object>();
        var log = new List<object>();
        foreach (var e in won)
        {
            var pays = EstimateStore.ParsePayments(award.GetValueOrDefault(e.Id)?.GetValueOrDefault("pay.list"));
            var due = AwardOf(e, award);
            var paid = pays.Sum(p => p.Amount);
            // Payments on the same date are ordered by when they were recorded.
            var last = pays.OrderBy(p => p.Date).ThenBy(p => p.At).LastOrDefault();
            var no = me.Initials + "-" + e.BidNumber;
            rows.Add(new
            {
                id = e.Id, no, project = e.ProjectName ?? "", gc = e.GcName ?? "", salesman = e.Salesman ?? "",
                due, paid, balance = due - paid,
                won = award.GetValueOrDefault(e.Id)?.GetValueOrDefault("bid.award.date") ?? e.UpdatedAt.ToString("yyyy-MM-dd"),
                last = last == null ? null : new { date = last.Date, method = last.Method, @ref = last.Ref, amount = last.Amount }
            });
            foreach (var p in pays)
                log.Add(new
                {
                    estimate = e.Id, no, project = e.ProjectName ?? "", gc = e.GcName ?? "", salesman = e.Salesman ?? "",
                    p.Id, p.Date, p.Amount, p.Method, p.Ref, p.Note, p.By, p.Inv, p.Fee, p.CardFee, p.Clear,
                    feed = p.Source == "stripe", source = "lorrazo"
                });
        }
        return new { rows, log, methods = EstimateStore.PayMethods };
    }

    // -- Payment validation --------------------------------------------------

    private static string PayDate(string s)
    {
        // M/d/yyyy also takes single-digit months and days.
        if (!DateTime.TryParseExact(s.Trim(), ["yyyy-MM-dd", "MM/dd/yyyy", "M/d/yyyy"],
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            throw new UserError("Please enter the date the payment was received.");
        // Slack for a deposit recorded from a phone at night across a time zone.
        if (d > DateTime.Today.AddDays(1)) throw new UserError("The date received can't be in the future.");
        if (d.Year < 2000) throw new UserError("Please check the date received.");
        // All three accepted forms are stored as yyyy-MM-dd.
        return d.ToString("yyyy-MM-dd");
    }

    private static decimal PayAmount(string s)
    {
        // Dollar signs and thousands commas are stripped first, so "$1,250.50" reads as 1250.50; a
        // negative or zero amount is refused.
        if (!decimal.TryParse(s.Replace("$", "").Replace(",", "").Trim(),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0)
            throw new UserError("Please enter the amount received (more than $0.00).");
        if (v > 1_000_000_000m) throw new UserError("Please check the amount.");
        // Math.Round defaults to banker's rounding: 10.005 becomes 10.00 and 10.015 becomes 10.02.
        return Math.Round(v, 2);
    }

    /// <summary>One of the fixed methods; a blank lands on Check and anything else on Other, so the log never holds free text.</summary>
    private static string PayMethod(string s) =>
        EstimateStore.PayMethods.FirstOrDefault(m => m.Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? (string.IsNullOrWhiteSpace(s) ? "Check" : "Other");

    private static string? Clean(string s, int max)
    {
        var t = s.Trim();
        // Blank input is stored as null; longer text is cut to `max` characters.
        return t.Length == 0 ? null : t[..Math.Min(t.Length, max)];
    }

    /// <summary>
    /// Text that isn't yyyy-MM-dd passes through unchanged.
    /// </summary>
    private static string Mdy(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("MM/dd/yyyy") : iso;

    // -- QuickBooks Online ---------------------------------------------------
    // The QuickBooks work runs on the server (qbo/*); the host builds the bids it sends, because the host
    // is what knows each bid's status and pricing.
    private async Task<object?> QboCall(string method, JsonElement a)
    {
        switch (method)
        {
            case "qbo.state":
            {
                // With no license the server is never asked.
                if (core.License == null) return new { open = false };
                var s = await core.License.TeamAsync("qbo/state", new());
                // A refused state is reported as closed with its reason, unlike QboReply, which
                // throws.
                return s.Ok ? (object?)s.Data : new { open = false, reason = s.Message };
            }
            case "qbo.jobs":
                return new { jobs = QboJobs() };
            case "qbo.connect":
            {
                var url = ((JsonElement)QboReply(await Gateway.TeamAsync("qbo/connect", new()))!).GetProperty("url").GetString() ?? "";
                // Only a link under the Intuit app centre is opened in the browser.
                if (!url.StartsWith("https://appcenter.intuit.com/", StringComparison.OrdinalIgnoreCase))
                    throw new UserError("QuickBooks sent back a link BidWise does not expect.");
                ui.Open(url);
                return true;
            }
            case "qbo.disconnect":
                return QboReply(await Gateway.TeamAsync("qbo/disconnect", new()));
            case "qbo.settings":
                return QboReply(await Gateway.TeamAsync("qbo/settings", new() { ["settings"] = Arg<JsonElement>(a, "settings") }));
            case "qbo.preview":
                return QboReply(await Gateway.TeamAsync("qbo/preview", new() { ["bid"] = QboBid(Arg<Guid>(a, "id")) }));
            case "qbo.send":
                return QboReply(await Gateway.TeamAsync("qbo/send", new() { ["bid"] = QboBid(Arg<Guid>(a, "id"), Arg<bool>(a, "useAward")) }));
            case "qbo.sendco":
                return QboReply(await Gateway.TeamAsync("qbo/sendco", new() { ["bid"] = QboBid(Arg<Guid>(a, "id")), ["key"] = S(a, "key") }));
            case "qbo.update":
                return QboReply(await Gateway.TeamAsync("qbo/update", new() { ["bid"] = QboBid(Arg<Guid>(a, "id"), Arg<bool>(a, "useAward")) }));
            case "qbo.mark":
                return QboReply(await Gateway.TeamAsync("qbo/mark", new() { ["bid"] = QboBid(Arg<Guid>(a, "id")), ["docNo"] = S(a, "docNo") }));
            case "qbo.delete":
                return QboReply(await Gateway.TeamAsync("qbo/delete", new() { ["bidId"] = QboId(Arg<Guid>(a, "id")) }));
            case "qbo.unlink":
                return QboReply(await Gateway.TeamAsync("qbo/unlink", new() { ["bidId"] = QboId(Arg<Guid>(a, "id")) }));
            case "qbo.history":
                return QboReply(await Gateway.TeamAsync("qbo/history", new() { ["bidId"] = QboId(Arg<Guid>(a, "id")) }));
            case "qbo.refresh":
                return QboReply(await Gateway.TeamAsync("qbo/refresh", new() { ["force"] = Arg<bool>(a, "force") }));
            case "qbo.rows":
                return QboReply(await Gateway.TeamAsync("qbo/rows", new()));
            case "qbo.customers":
                return QboReply(await Gateway.TeamAsync("qbo/customers", new()));
            case "qbo.items":
                return QboReply(await Gateway.TeamAsync("qbo/items", new()));
            case "qbo.log":
                return QboReply(await Gateway.TeamAsync("qbo/log", new()
                {
                    ["before"] = Arg<long>(a, "before"), ["limit"] = Arg<int>(a, "limit"),
                    ["dir"] = S(a, "dir"), ["alerts"] = Arg<bool>(a, "alerts")
                }));
            case "qbo.addGcs":
            {
                NeedEdit();
                // A missing list counts as empty and returns added 0, skipped 0.
                return QboAddGcs(Arg<List<QboCustomer>>(a, "customers") ?? []);
            }
            case "qbo.export":
            {
                var name = S(a, "name");
                return QboExport(Arg<List<List<string>>>(a, "rows") ?? [],
                    name.Length > 0 && name.Length < 60 && name.All(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-') ? name : "QuickBooks won jobs");
            }
            case "qbo.open":
            {
                // The host composes the address from a validated environment and a typed QuickBooks id, so
                // no request can aim the browser anywhere else.
                var env = S(a, "env") == "production" ? "https://app.qbo.intuit.com/app/" : "https://app.sandbox.qbo.intuit.com/app/";
                var type = S(a, "docType");
                var txn = S(a, "docId");
                // Estimate 1042 opens "estimate?txnId=1042"; any other type, or an id with a
                // non-digit or 20 or more digits, opens the homepage.
                var path = type is "Estimate" or "Invoice" && txn.All(char.IsDigit) && txn.Length is > 0 and < 20
                    ? type.ToLowerInvariant() + "?txnId=" + txn : "homepage";
                ui.Open(env + path);
                return true;
            }
        }
        // Unrecognised method names reach here and are refused.
        throw new UserError("Unknown request: " + method);
    }

    // A server that answered with a problem message throws that message here, so the caller sees the real
    // reason instead of whatever its reader makes of an error document.
    private static object? QboReply(TeamResult r)
    {
        // A refusal with no message still gives the user a readable reason.
        if (!r.Ok) throw new UserError(r.Message ?? "QuickBooks did not accept the request.");
        return r.Data;
    }

    /// <summary>
    /// "N" gives the 32 hex digits without hyphens, the form the server keys bids by.
    /// </summary>
    private static string QboId(Guid id) => id.ToString("N");

    /// <summary>One QBO Estimate line per priced scope: a Base bid line, then each change order or alternate on its own line, with its status.</summary>
    public record QboLine(string Key, string Name, decimal Amount, string Kind, string Status);

    // Which scope lines a QBO Estimate carries, in proposal order: the Base bid (always Accepted), then each
    // used change order with the status recorded on the bid (Draft when none is).
    //
    // `lookup` resolves a labor rate name the way the bid's own pricing does, and a tax-exempt bid is
    // priced without tax, so the amounts match what the bid shows.
    public static List<QboLine> QboLines(Lorrazo.Contracts.EstimateDocument d, Func<string, decimal?>? lookup = null)
    {
        // An exempt bid is priced with a 0 tax rate; null leaves the rate to the calculator.
        decimal? tax = d.Header.TaxExempt == "Yes" ? 0m : null;
        var r = Lorrazo.Calc.EstimateCalculator.Calculate(d.Main, lookup, tax);
        var changes = d.ChangeOrders.Select(c => Lorrazo.Calc.EstimateCalculator.Calculate(c, lookup, tax)).ToList();
        var roll = Lorrazo.Calc.RollUp.From(r, changes);

        // Base bid is always Accepted and rounded to cents.
        var lines = new List<QboLine> { new("base", "Base bid", Math.Round(roll.ProposalPrice, 2), "base", "Accepted") };
        for (var i = 0; i < d.ChangeOrders.Count; i++)
        {
            // Skipped sheets keep their index, so the key co{i+1}, its status field and its
            // rolled-up amount all follow the sheet's position. Sheets 1 and 3 used give co1 and
            // co3.
            if (!EstimateStore.CoUsed(d.ChangeOrders[i])) continue; // blank sheet
            var title = d.ChangeOrderNames.ElementAtOrDefault(i) ?? $"Change Order #{i + 1}";
            var status = d.Get($"co[{i + 1}].status");
            lines.Add(new QboLine(
                Key: $"co{i + 1}",
                Name: title,
                Amount: Math.Round(roll.ChangeOrders.ElementAtOrDefault(i), 2),
                Kind: title.StartsWith("Alternate", StringComparison.OrdinalIgnoreCase) ? "alt" : "co",
                Status: string.IsNullOrEmpty(status) ? "Draft" : status));
        }
        return lines;
    }

    /// <summary>The bid resolved with the rate lookup its pricing uses, so the QBO amounts match what the bid already shows.</summary>
    private (Lorrazo.Contracts.EstimateDocument Doc, List<QboLine> Lines) QboDoc(Guid id)
    {
        var doc = core.Estimates.Load(id) ?? throw new UserError("That bid is not on this PC.");
        AppCore.Pad(doc);
        return (doc, QboLines(doc, core.RateLookup(doc.Get("mdr.set"))));
    }

    private static decimal? Money(string v) =>
        decimal.TryParse(v, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

    // The body sent for one bid: its accepted, priced scopes. By default every scope uses the bid's own
    // price. With `useAward` the Base bid line takes the award amount less the accepted change orders,
    // which keep their own prices.
    private Dictionary<string, object?> QboBid(Guid id, bool useAward = false)
    {
        var (doc, lines) = QboDoc(id);
        var h = doc.Header;
        if (doc.IsSample) throw new UserError("The SAMPLE can't be sent to QuickBooks.");
        if (h.Status != "Won") throw new UserError("Only Won bids go to QuickBooks. Mark the bid Won in the Bid Tracker first.");
        // Only Accepted, non-zero scopes are sent; Draft and other statuses never reach
        // QuickBooks.
        var accepted = lines.Where(l => l.Status == "Accepted" && l.Amount != 0m).ToList();
        if (useAward)
        {
            var award = Money(doc.Get("bid.award.amount"));
            // An award amount that does not parse leaves every line at the bid's own price.
            if (award is { } amt)
            {
                // Base becomes the award less the accepted change orders. Award 100,000 with
                // accepted COs of 12,500 and 2,500 gives a base of 85,000, and the line total
                // still equals the award.
                var coTotal = accepted.Where(l => l.Key != "base").Sum(l => l.Amount);
                var i = accepted.FindIndex(l => l.Key == "base");
                var line = new QboLine("base", "Base bid (award amount)", Math.Round(amt - coTotal, 2), "base", "Accepted");
                // A zero base was dropped by the Amount filter above, so the award line is put
                // back at the front.
                if (i >= 0) accepted[i] = line; else accepted.Insert(0, line);
            }
        }
        return new()
        {
            ["id"] = QboId(doc.Id),
            ["no"] = Me.Initials + "-" + h.BidNumber,
            ["project"] = h.Project, ["gc"] = h.Company, ["gcEmail"] = h.Email, ["gcPhone"] = h.Phone,
            ["address"] = h.Location, ["city"] = h.City, ["salesman"] = h.Salesman,
            ["wonAt"] = doc.Get("bid.award.date"),
            ["lines"] = accepted.Select(l => new Dictionary<string, object?>
            {
                ["key"] = l.Key, ["name"] = l.Name, ["amount"] = l.Amount, ["kind"] = l.Kind
            }).ToList()
        };
    }

    // Every Won bid on this PC with the priced scopes it would put on its QBO Estimate, without a server
    // round trip.
    private object QboJobs()
    {
        var me = Me;
        var won = core.Estimates.AllFor(me.Id).Where(e => e.Status == "Won").ToList();
        var award = core.Estimates.Fields(won.Select(r => r.Id), EstimateStore.OutcomeKeys);
        string? Field(Guid id, string key) => award.GetValueOrDefault(id)?.GetValueOrDefault(key);
        var rows = new List<object>();
        foreach (var e in won)
        {
            List<QboLine> lines;
            // A bid that can't be loaded or priced is left out, so one bad file does not empty the
            // whole list.
            try { lines = QboDoc(e.Id).Lines; }
            catch { continue; }
            // Zero lines add nothing, so this matches the sum QboBid sends without the award.
            var total = lines.Where(l => l.Status == "Accepted").Sum(l => l.Amount);
            rows.Add(new
            {
                id = e.Id, qbo = QboId(e.Id), no = me.Initials + "-" + e.BidNumber,
                project = e.ProjectName ?? "", gc = e.GcName ?? "", salesman = e.Salesman ?? "",
                wonAt = Field(e.Id, "bid.award.date") ?? e.UpdatedAt.ToString("yyyy-MM-dd"),
                total, award = Money(Field(e.Id, "bid.award.amount")),
                lines = lines.Select(l => new { key = l.Key, name = l.Name, amount = l.Amount, kind = l.Kind, status = l.Status }).ToList()
            });
        }
        return rows;
    }

    // A GC client is recorded once and every bid against it follows. Idempotent, so a QBO customer already
    // in this list, or listed twice from QuickBooks, never doubles.
    private object QboAddGcs(List<QboCustomer> list)
    {
        var existing = core.Companies.All("gc");
        var added = 0; var skipped = 0;
        foreach (var q in list)
        {
            var name = (q.Company ?? q.Name ?? "").Trim();
            // An over-long name is skipped, not cut short.
            if (name.Length == 0 || name.Length > 120) { skipped++; continue; }
            // Both the cleaned name and the raw QuickBooks name are checked, and each saved
            // company joins `existing`, so a repeat later in the same list is skipped.
            if (existing.Any(c => Same(c.Company, name) || Same(c.Company, q.Name))) { skipped++; continue; }
            var cc = new ClientCompany
            {
                Kind = "gc", Company = name, Address = q.Address, Phone = q.Phone,
                City = string.Join(" ", new[] { string.Join(", ", new[] { q.City, q.State }.Where(x => !string.IsNullOrWhiteSpace(x))), q.Zip }
                                            .Where(x => !string.IsNullOrWhiteSpace(x)))
            };
            // A contact is made only from a name or email; a phone alone stays on the company.
            if (!string.IsNullOrWhiteSpace(q.Contact) || !string.IsNullOrWhiteSpace(q.Email))
                cc.Contacts.Add(new CompanyContact { Name = q.Contact, Email = q.Email, Office = q.Phone, Main = true });
            cc.Notes.Add($"From QuickBooks Online {DateTime.Today:MM/dd/yyyy}");
            core.Companies.Save(cc, Me.FullName);
            existing.Add(cc);
            added++;
        }
        return new { added, skipped };
    }

    // A spreadsheet of the won jobs, for an office that enters them in QuickBooks by hand.
    private object? QboExport(List<List<string>> rows, string name)
    {
        // This check runs before the save dialog, so an empty export never asks for a path.
        if (rows.Count == 0) throw new UserError("There is nothing to export.");
        var suggested = $"{name} {DateTime.Today:yyyy-MM-dd}.csv";
        var path = ui.SaveFile("Export Excel / CSV", "CSV for Excel (*.csv)|*.csv", suggested, core.UserDir("Exports"));
        // A cancelled dialog writes nothing and returns null.
        if (path == null) return null;
        // CRLF because the same file is meant to open in Excel, which wants it.
        var sb = new System.Text.StringBuilder();
        // Every cell goes through CsvIo.Q, so commas and quotes inside a value stay in one column.
        foreach (var r in rows) sb.Append(string.Join(",", r.Select(CsvIo.Q))).Append("\r\n");
        // The byte-order mark lets Excel read the file as UTF-8.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
        return path;
    }

    private async Task<object?> RestoreCall(string method, JsonElement a)
    {
        // Every restore action needs an admin before the backup is opened; restoring a bid also
        // needs edit rights.
        NeedAdmin();
        var path = S(a, "path");
        var stored = await Backup.OpenForRestoreAsync(core, path);
        switch (method)
        {
            case "restore.list":
                // Newest version first within each bid number.
                return WithBackupDb(stored, db => db.Estimates
                    .OrderBy(e => e.BidNumber).ThenByDescending(e => e.Version)
                    .Select(e => new
                    {
                        e.Id, e.BidNumber, project = e.ProjectName, gc = e.GcName, status = e.Status,
                        e.Version, e.UpdatedAt, by = e.UpdatedBy, created = e.CreatedAt.Date,
                        // The file this version was saved as: its entry in the bid's change log.
                        path = db.ChangeLog.Where(h => h.EstimateId == e.Id && h.Version == e.Version)
                            .Select(h => h.FileName).FirstOrDefault()
                    }).ToList());
            case "restore.estimate":
            {
                NeedEdit();
                var id = Arg<Guid>(a, "id");
                // Only "copy" makes a new bid; any other mode overwrites the bid on this PC.
                var asCopy = S(a, "mode") == "copy";
                var (doc, owner) = WithBackupDb(stored, db =>
                {
                    var r = db.Estimates.FirstOrDefault(e => e.Id == id) ?? throw new UserError("That bid is not in the backup.");
                    // The .lorrazo file its newest version was saved as (its change-log entry).
                    var filePath = db.ChangeLog.Where(h => h.EstimateId == id && h.Version == r.Version)
                        .Select(h => h.FileName).FirstOrDefault();
                    // The bid's bytes out of the backup: its newest version as the backup's database holds it
                    // (bid and history written together), else the stored copy. Files still on the backup disk
                    // heal in by version.
                    var old = db.EstimateFields.Any(f => f.EstimateId == id) ? LorrazoFile.ToJson(new EstimateStore(db).Load(id)!) : null;
                    // The file beside the backup is read only when the backup's database holds no
                    // fields for this bid; the database copy wins whenever it exists.
                    if (old == null && filePath != null && filePath.Length > 0
                        && File.Exists(Path.Combine(Path.GetDirectoryName(stored)!, filePath)))
                        old = EstimateStore.Internalize(old, Path.Combine(Path.GetDirectoryName(stored)!, filePath)!);
                    // The bid's bytes must carry the same version as the backup's row; a file
                    // whose total yields no version is compared as -2, so unreadable or mismatched
                    // bytes stop the restore here rather than bringing back the wrong version.
                    if (old == null
                        || Encryption.Total(EstimateStore.Internalize(old, Path.Combine(Path.GetDirectoryName(stored)!, filePath ?? "")))
                           .Item1.GetValueOrDefault(-2) != r.Version)
                        throw new UserError("That bid can't be read back out of the backup. Choose another backup.");
                    var d = core.Estimates.Load(EstimateStore.Internalize(old,
                        Path.Combine(Path.GetDirectoryName(stored)!, filePath ?? ""))!);
                    return (d ?? throw new UserError("That bid can't be read back out of the backup. Choose another backup."), r.OwnerId);
                });
                var file = Path.GetFileName(path);
                if (asCopy)
                {
                    // A NEW bid carrying the backup's scope: fresh number, fresh add number.
                    var copy = CopyAsNew(doc);
                    Log.Information("Estimate {Bid} copied from backup {File} as {New}", doc.Header.BidNumber, file, copy.Header.BidNumber);
                    return Out(copy);
                }
                var old1 = doc.Version;
                // An owner who is not a user on this PC would leave the bid with no owner, so the
                // current user takes it.
                if (core.Db.Users.Find(owner) == null) owner = Me.Id;
                // The restored bid is saved one past the newest version on this PC, so history
                // only moves forward. Backup v3 over a local v7 is saved as v8; a bid not on this
                // PC keeps v3 (max = 2).
                var max = core.Estimates.Row(doc.Id)?.Version ?? (old1 - 1);
                var nv = max + 1;
                // The file name is built from the new version before saving, so it matches the
                // version Save records.
                var name = Lorrazo.Data.LorrazoFile.FileName(new() { Header = doc.Header, Version = nv }, core.Initials);
                core.Estimates.Save(doc, owner, Me.Username, name, $"Restored v{old1:00} from backup {file}");
                core.SaveLorrazo(doc, core.LorrazoPath(doc));
                Log.Information("Estimate {Bid} v{Old} restored from backup {File} as v{New}", doc.Header.BidNumber, old1, file, doc.Version);
                return Out(doc);
            }
            default: throw new UserError("Unknown action: " + method);
        }
    }
}
