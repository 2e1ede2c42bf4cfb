/*
 * Builds the plain-text emails for Master-user handovers, team codes and Sales invites, and keeps
 * team billing data in company-wide settings. Most of that shared state is JSON strings in
 * core.Settings, read through CoJson and written through SetCoJson. BillPublish writes each of
 * this user's awarded jobs as a trimmed copy under a job key. It also keeps a change token per key
 * under "tb.pub", so unchanged jobs are skipped on the next run. BillMirror reads the shared bill
 * records and copies newer invoice and payment lists into the estimates this user owns. TeamSnap,
 * ReadyNode and the Invoicers and WhoInvoices pair read the shared entries back.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>Handing the Master user role over: both people get a note by email, if email is set up.</summary>
    private string MailHandover(string fromName, string fromEmail, string toName, string toEmail, bool leaving)
    {
        // Without a tested mail setup, nothing is sent and the returned text tells the user where
        // to test it.
        if (!core.MailTested)
        {
            return "Email is not set up yet (Settings › Email › Send test).";
        }
        var fromCompany = core.Settings.Get("company.name") ?? "your company";
        // The "/" in this custom format is replaced by the current culture's date separator, and
        // the date is local time.
        var date = DateTime.Now.ToString("MM/dd/yyyy");
        var toNote = $"Hello {toName},\r\n\r\n{fromName} made you the Master user of the {fromCompany} team in LORRAZO BidWise on {date}.\r\n\r\n"
            + "As the Master user you add and remove people, manage seats and billing, and look after the company copy of bids (Integrate › Team).\r\n\r\n"
            + "Please do these next time you open LORRAZO BidWise:\r\n"
            + "1. Print a new company recovery key (Settings › Backup / restore). The old printout stops working.\r\n"
            + "2. Check the billing email in Integrate › Team › Manage billing. Receipts still go to the old address until it is changed.\r\n";
        // The leaving flag picks which second paragraph the outgoing Master user reads.
        var fromNote = $"Hello {fromName},\r\n\r\nYou handed the Master user role of the {fromCompany} team to {toName} on {date}.\r\n\r\n"
            + (leaving ? "You were removed from the team at the same time. Your bids stay with the company in the company copy.\r\n"
                       : "You stay on the team as an estimator, with your seat, your computers and your bids.\r\n")
            + $"Only {toName} (or LORRAZO BidWise support) can give the Master user role back to you.\r\n";
        try
        {
            // A blank address skips that person with a null error. err1 ?? err2 reports the new
            // Master's error ahead of the old one, and null means no error came back. If the first
            // send throws, the second is never tried and the exception text is returned.
            string? err1 = string.IsNullOrWhiteSpace(toEmail) ? null : core.SendMail(toEmail, "You are now the Master user of your BidWise team", toNote);
            string? err2 = string.IsNullOrWhiteSpace(fromEmail) ? null : core.SendMail(fromEmail, "You handed the BidWise Master user role to " + toName, fromNote);
            return err1 ?? err2;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Adding someone: the team code, by email if email is set up.</summary>
    private string MailCode(string name, string email, string code)
    {
        // The capitalised fallback is used here because the company name starts the sentence.
        string company = core.Settings.Get("company.name") ?? "Your company";
        var mail = $"Hello {name},\r\n\r\n{company} added you to its LORRAZO BidWise team.\r\n\r\n"
            + "1. Install LORRAZO BidWise from https://www.vendor.example\r\n"
            + "2. Open it and create your own username and password\r\n"
            + "3. Open About › License info\r\n"
            + "4. Under \"Join your company's team\", enter this code: " + code + "\r\n\r\n"
            + "The code works for 14 days. Your seat works on 2 computers (for example your desktop and a laptop), one at a time. Use the same username on both.\r\n";
        // The body is built before this check, but nothing is sent when mail is untested.
        if (!core.MailTested) return "Email is not set up yet (Settings › Email › Send test).";
        try { return core.SendMail(email, "Your LORRAZO BidWise team code: " + code, mail); }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>(name, email) of the salesman with this id in the list, empty strings when there is none.</summary>
    private static (string Name, string Email) SalesmanOf(JsonElement d, string id)
    {
        // GetProperty throws when "salesmen", "id", "name" or "email" is missing. The id match is
        // ordinal and case-sensitive, and the first matching entry wins.
        foreach (var e in d.GetProperty("salesmen").EnumerateArray())
        {
            if (e.GetProperty("id").GetString() == id)
                return (e.GetProperty("name").GetString() ?? "", e.GetProperty("email").GetString() ?? "");
        }
        return ("", "");
    }

    /// <summary>
    /// Hands back the invite subject (know) and body as an object without sending anything.
    /// </summary>
    private object SalesMailOut(string name, string code)
    {
        var (know, mail) = SalesCodeMail(name, code);
        return new { know, mail };
    }

    /// <summary>The invitation to link BidWise Sales: the subject line and the mail body with its invite code.</summary>
    private (string know, string mail) SalesCodeMail(string name, string code)
    {
        string shop = core.Settings.Get("company.name") ?? "Your company";
        var mail = $"Hello {name},\r\n\r\n{shop} invites you to link BidWise Sales (free) to our LORRAZO BidWise, so your bids land on our Job Bid Board.\r\n\r\n"
            + $"1. Install BidWise Sales (free): {SalesDownload}\r\n"
            + "2. Open it and create your own username and password\r\n"
            + "3. Open Settings › BidWise link, pick Connected\r\n"
            + "4. Type this invite code: " + code + " and this email address\r\n"
            + "5. I approve it, then pick our company's shared folder in the same place\r\n\r\n"
            + "The code works once, for 7 days, with this email only. Your prices, margin and commission stay on your PC.\r\n";
        // The first tuple item is the subject line, so MailSalesCode and SalesMailOut use the same
        // wording.
        return ("Your BidWise Sales invite code: " + code, mail);
    }
    private string MailSalesCode(string name, string email, string code)
    {
        // The check comes first here, so no body is built when mail is untested.
        if (!core.MailTested) return "Email is not set up yet (Settings › Email › Send test).";
        var (know, mail) = SalesCodeMail(name, code);
        try { return core.SendMail(email, know, mail); }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>The sync settings, plus the user's own folder when syncing is on.</summary>
    private object SyncInfo() => new
    {
        on = Sync.On,
        folder = Sync.Folder,
        lastSync = Sync.LastSync,
        lastError = Sync.LastError,
        myFolder = Sync.On && core.User != null ? Sync.UserFolder(core.User.Username) : null,
        computer = Environment.MachineName,
    };

    /// <summary>
    /// A failed sync push is only logged, so the license save note below is still recorded. The id
    /// goes out as 32 hex digits without hyphens, and the time is local in round-trip form.
    /// </summary>
    private void AfterSave(Lorrazo.Contracts.EstimateDocument d)
    {
        try { Sync.Push(Me, d); } catch (Exception ex) { Serilog.Log.Warning(ex, "Sync push failed"); }
        core.License?.NoteSave(new Lorrazo.Licensing.LastSave(d.Id.ToString("N"), d.Version, d.Header.BidNumber,
            DateTime.Now.ToString("o")));
    }

    /// <summary>
    /// Null-conditionals let a view without status still produce a result: isTeam false, team and
    /// handoff null, and an empty computer list. masterAt keeps the round-trip stamp, while
    /// masterDate and the other times are local display strings.
    /// </summary>
    private object TeamLic(Lorrazo.Licensing.LicenseView v)
    {
        var s = v.Status;
        var t = s?.Team;
        return new
        {
            isTeam = s?.IsTeam ?? false, isMaster = v.IsMaster, cancelled = v.Cancelled,
            inUseElsewhere = v.InUseElsewhere,
            otherName = s?.Lease?.OtherName,
            otherSince = s?.Lease?.OtherLastSeen?.ToLocalTime().ToString("h:mm tt"),
            removedFromTeam = v.RemovedFromTeam,
            team = t == null ? null : new { t.Company, t.Seats, t.Used, t.Role, t.IsMaster, t.MemberId, memberName = t.MemberName, t.SeatNo, ownerName = t.OwnerName, removeAt = t.RemoveAt?.ToLocalTime().ToString("MM/dd/yyyy"), masterFrom = t.MasterFrom, masterAt = t.MasterAt?.ToString("o"), masterDate = t.MasterAt?.ToLocalTime().ToString("MM/dd/yyyy"), t.Access, covers = Hub.OpenCovers(t.Covers), standIn = t.StandIn, @out = t.Out, backupMaster = t.BackupMaster, takeover = t.Takeover },
            computers = (s?.Computers ?? Array.Empty<Lorrazo.Licensing.ComputerInfo>()).Select(c =>
                new { name = c.Name, thisPc = c.ThisPc, inUse = c.InUse, lastSeen = c.LastSeen?.ToLocalTime().ToString("MM/dd/yyyy h:mm tt") }).ToList(),
            handoff = s?.Handoff == null ? null : new { id = s.Handoff.Id, version = s.Handoff.Version, bid = s.Handoff.Bid, from = s.Handoff.From },
        };
    }

    /// <summary>The months argument when it is above zero, null otherwise.</summary>
    private static object? PickedMonths(JsonElement a) =>
        Arg<int?>(a, "months") is > 0 and var m ? m : (int?)null;

    // -- team billing primitives -------------------------------------------------------------------
    private bool TeamBilling => (core.License?.Current.IsTeam ?? false) && !core.ShownPersonal && core.User != null;

    /// <summary>
    /// The same hyphen-free form is used in every job, record and ready key, so lookups and
    /// BillMirror's Guid.TryParseExact with "N" agree.
    /// </summary>
    private static string IdKey(Guid id) => id.ToString("N");

    /// <summary>
    /// Culture-invariant ISO 8601 round-trip text in UTC, for stamps that are compared later.
    /// </summary>
    private static string UtcNow() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Positive when a's stamp is later than b's, as ordered by StampOf. BillMirror passes a local
    /// value that may be missing.
    /// </summary>
    private static int Later(string a, string b) => StampOf(a).CompareTo(StampOf(b));

    /// <summary>
    /// A blank value and malformed JSON both give null, so callers treat a corrupt entry like a
    /// missing one.
    /// </summary>
    private T? CoJson<T>(string key) where T : class
    {
        var raw = core.Settings.Get(key);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonSerializer.Deserialize<T>(raw, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A null value stores null under the key. Serializing as object writes the runtime type's
    /// properties, not just object's.
    /// </summary>
    private void SetCoJson(string key, object? v) =>
        core.Settings.Set(key, v == null ? null : JsonSerializer.Serialize<object>(v, Json));

    private BillRec? RecOf(Guid id) => CoJson<BillRec>(BRec + IdKey(id));

    private ReadyToBill? ReadyOf(Guid id) => CoJson<ReadyToBill>(BReady + IdKey(id));

    /// <summary>
    /// The notice is open only when it exists, has no Done mark, and the bill record has not closed
    /// this same notice. For example, a notice stamped T2 against a record whose ReadyDone is T1
    /// stays open, because a newer notice reopens the board.
    /// </summary>
    private static bool ReadyOpen(ReadyToBill? r, BillRec? rec) =>
        r != null && r.Done == null && rec?.ReadyDone != r.At;

    /// <summary>(close, def): the Ready-to-Bill board's default notify-who, and the roster scope ("all"|"sent").</summary>
    private (string close, string def) WhoInvoices()
    {
        try
        {
            // Missing settings parse as an empty object, and a parse error falls through to the
            // defaults.
            using var doc = JsonDocument.Parse(core.Settings.Get("inv.settings") ?? "{}");
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("team", out var tm)
                && tm.ValueKind == JsonValueKind.Object)
            {
                // A missing or non-string property gives "", so readyTo "" means nobody is picked.
                string P(string k) => tm.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                // Any scope other than "sent", including empty, becomes "all".
                return (P("readyTo"), P("see") == "sent" ? "sent" : "all");
            }
        }
        catch (JsonException) { }
        return ("", "all");
    }

    /// <summary>Every team member who published a name under the billing key, with whether they are a
    /// Master user. Master users come first, then by name.</summary>
    private List<(string Member, string Name, bool Master)> Invoicers()
    {
        var me = new List<(string Member, string Name, bool Master)>();
        // Rows without a UserId are company-wide. AsEnumerable moves the JSON parsing into memory,
        // and the key suffix after BWho is the member id.
        var rows = core.Db.Settings.Where(x => x.UserId == null && x.Key.StartsWith(BWho))
            .Select(x => new { x.Key, x.Value }).AsEnumerable();
        foreach (var c in rows)
        {
            // A blank value is skipped, so a seat whose name was cleared drops out of the list.
            if (string.IsNullOrWhiteSpace(c.Value)) continue;
            try
            {
                using var who = JsonDocument.Parse(c.Value);
                string name = who.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                // Only a JSON true counts as Master. A string "true" or a missing property does
                // not.
                bool master = who.RootElement.TryGetProperty("master", out var m) && m.ValueKind == JsonValueKind.True;
                // An entry without a name is skipped, as is malformed JSON in the catch below.
                if (name.Length > 0) me.Add((c.Key[BWho.Length..], name, master));
            }
            catch (JsonException) { }
        }
        // OrderBy is stable, so Master users come first and each group is sorted by name ignoring
        // case.
        return me.OrderBy(x => x.Master ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Whether the Ready-to-Bill notice is meant for this seat: nobody is picked, this seat is picked,
    // or this is a Master user and the picked person is no longer one of the invoicers.
    private bool ReadyComesToMe()
    {
        // A seat that cannot open Invoicing never gets the notice, whoever is picked.
        if (!CanOpen("inv")) return false;
        var to = WhoInvoices().close;
        if (to.Length == 0) return true;
        if (to == MyMemberId) return true;
        // If the picked member no longer publishes a name, every Master user gets the notice so it
        // still reaches someone.
        return Hub.IsMaster && !Invoicers().Any(x => x.Member == to);
    }

    /// <summary>Publishes this user's awarded jobs, with their billing dates, as team copies under the
    /// job key, drops copies of jobs that are no longer awarded, and publishes this seat's name under the
    /// billing key while the Invoicing module can be opened.</summary>
    internal void BillPublish()
    {
        // Does nothing outside a team license, in the personal view, or with nobody signed in.
        if (!TeamBilling) return;
        var my = Me;
        // Maps each job key to the token of the copy this seat last wrote.
        var pub = CoJson<Dictionary<string, string>>("tb.pub") ?? new();
        // Only won, non-sample estimates of this user are published.
        var jobs = core.Estimates.AllFor(my.Id).Where(e => e.Status == "Won" && !e.IsSample).ToList();
        var keep = new HashSet<string>();
        // The award fields for all jobs are fetched in one call rather than per job.
        var extra = core.Estimates.Fields(jobs.Select(e => e.Id), ["bid.award.amount", "bid.award.date", "job.number"]);
        foreach (var e in jobs)
        {
            string id = BJob + IdKey(e.Id);
            keep.Add(id);
            var f = extra.GetValueOrDefault(e.Id);
            // The token joins version, update ticks, award amount, award date and job number. For
            // example, version 3 becoming 4 changes it and forces a rewrite.
            string token = $"{e.Version}|{e.UpdatedAt.Ticks}|{f?.GetValueOrDefault("bid.award.amount")}|{f?.GetValueOrDefault("bid.award.date")}|{f?.GetValueOrDefault("job.number")}";
            // the copy may be gone even when the token still matches: a missing copy is rewritten
            // whatever the token says.
            if (pub.TryGetValue(id, out var t) && t == token && core.Settings.Get(id) != null) continue;
            try
            {
                // Invoice and payment stamps are read only for jobs that are actually being
                // rewritten.
                var extraF = core.Estimates.Fields([e.Id], ["inv.at", "pay.at"]).GetValueOrDefault(e.Id)
                    ?? new Dictionary<string, string>();
                var snap = JsonSerializer.SerializeToNode(JobOne(e, new List<string> { "inv.list", "jc.list" }, true, null), Json)!.AsObject();
                // the heavy estimate parts stay out of the team copy.
                if (snap["detail"] is JsonObject dJ) { dJ.Remove("order"); dJ.Remove("material"); dJ.Remove("subs"); dJ.Remove("bidCost"); dJ.Remove("matActual"); }
                // The owner falls back to the username when the full name is empty.
                var wrap = new JsonObject
                {
                    ["owner"] = my.FullName is { Length: > 0 } fn ? fn : my.Username,
                    ["ownerInit"] = my.Initials,
                    ["member"] = MyMemberId,
                    ["invAt"] = extraF.GetValueOrDefault("inv.at"),
                    ["payAt"] = extraF.GetValueOrDefault("pay.at"),
                    ["job"] = snap,
                };
                // The token is recorded only after the write succeeds, so a failed job keeps its
                // old token and is tried again next run.
                core.Settings.Set(id, wrap.ToJsonString(Json));
                pub[id] = token;
            }
            catch (Exception ex) when (ex is not UserError)
            {
                // UserError is not caught here, so it leaves BillPublish before "tb.pub" is saved.
                Serilog.Log.Warning(ex, "Team billing: job {Bid} not published", e.BidNumber);
            }
        }
        // Keys not seen this run belong to jobs no longer won or published. ToList allows removing
        // from pub inside the loop.
        foreach (var gone in pub.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            // drop this publisher's own copy too, so a stale key does not come back.
            var own = core.Settings.Get(gone);
            // The copy is cleared only if its JSON names this seat as member, so a copy now
            // written by someone else is left alone.
            if (own != null && own.Contains($"\"member\":\"{MyMemberId}\"", StringComparison.Ordinal))
                core.Settings.Set(gone, null);
            pub.Remove(gone);
        }
        SetCoJson("tb.pub", pub);
        if (MyMemberId is { } mid)
        {
            // Without Invoicing access the name is cleared, which takes this seat out of
            // Invoicers.
            string? who = CanOpen("inv")
                ? JsonSerializer.Serialize(new { name = my.FullName is { Length: > 0 } fn2 ? fn2 : my.Username, master = Hub.IsMaster }, Json)
                : null;
            // Writes only when the value changed.
            if (core.Settings.Get(BWho + mid) != who) core.Settings.Set(BWho + mid, who);
        }
    }

    /// <summary>Brings teammates' newer invoice and payment marks (from the shared bill records) into
    /// this user's own awarded estimates. Returns how many estimates were saved.</summary>
    internal int BillMirror()
    {
        // Returns 0 without reading anything when not in team billing, unable to edit, or limited.
        if (!TeamBilling || !core.CanEditEstimate || core.Limited) return 0;
        int n = 0;
        var ids = core.Db.Settings.Where(x => x.UserId == null && x.Key.StartsWith(BRec))
            .Select(x => x.Key).ToList();
        foreach (var k in ids)
        {
            // Keys whose suffix is not a hyphen-free GUID are skipped.
            if (!Guid.TryParseExact(k[BRec.Length..], "N", out var id)) continue;
            var my = core.Estimates.Row(id);
            // Only this user's own won estimates that are not read-only take marks.
            if (my == null || my.OwnerId != Me.Id || my.Status != "Won" || Hub.ReadOnlyWhy(id) != null) continue;
            var rec = RecOf(id); if (rec == null) continue;
            var mine = core.Estimates.Fields([id], ["inv.at", "pay.at"]).GetValueOrDefault(id) ?? new();
            // The invoice and payment sides are judged separately. A record stamped T2 over a
            // local T1 brings in only that side.
            bool newInv = rec.InvAt != null && Later(rec.InvAt, mine.GetValueOrDefault("inv.at")) > 0;
            bool newPay = rec.PayAt != null && Later(rec.PayAt, mine.GetValueOrDefault("pay.at")) > 0;
            if (!newInv && !newPay) continue;
            try
            {
                var doc = core.Estimates.Load(id); if (doc == null) continue;
                if (newInv)
                {
                    // A null list in the record removes the local list instead of storing null.
                    if (rec.Inv == null) doc.Extra.Remove("inv.list"); else doc.Extra["inv.list"] = rec.Inv;
                    doc.Extra["inv.at"] = rec.InvAt;
                }
                if (newPay)
                {
                    if (rec.Pay == null) doc.Extra.Remove("pay.list"); else doc.Extra["pay.list"] = rec.Pay;
                    doc.Extra["pay.at"] = rec.PayAt;
                }
                // The save note names who made the marks, and n counts only estimates actually
                // saved.
                Save(doc, "Invoices and payments from " + (rec.By ?? "a teammate") + " (Invoicing)");
                n++;
            }
            catch (UserError ex) { Serilog.Log.Information("Team billing: {Bid} not brought in yet: {Msg}", my.BidNumber, ex.Message); }
        }
        return n;
    }

    /// <summary>A teammate&apos;s mirrored copy of a job this machine doesn&apos;t own (null otherwise).</summary>
    private JsonObject? TeamSnap(Guid id)
    {
        if (!TeamBilling) return null;
        var est = core.Estimates.Row(id);
        // A copy of the user's own estimate is ignored in favour of the local one.
        if (est != null && est.OwnerId == Me.Id) return null;      // my own estimate wins
        var raw = core.Settings.Get(BJob + IdKey(id)); if (string.IsNullOrWhiteSpace(raw)) return null;
        // Malformed JSON, or JSON that is not an object, gives null.
        try { return JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns null when there is no notice. The open flag comes from ReadyOpen against the given
    /// record.
    /// </summary>
    private JsonObject? ReadyNode(Guid id, BillRec? rec)
    {
        var r = ReadyOf(id); if (r == null) return null;
        return new JsonObject
        {
            ["what"] = r.What, ["label"] = r.Label, ["pct"] = r.Pct, ["co"] = r.Co, ["amount"] = r.Amount,
            ["note"] = r.Note, ["by"] = r.By, ["at"] = r.At, ["open"] = ReadyOpen(r, rec),
            ["doneBy"] = r.DoneBy ?? (rec?.ReadyDone == r.At ? rec?.By : null),
        };
    }
}
