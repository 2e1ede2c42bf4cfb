/*
 * Builds the team side of billing and manages estimate templates. Job payloads for other people's
 * estimates come from company-wide snapshot rows under BJob keys, while shared invoice and payment
 * records sit under BRec keys and are laid over the payload when they are newer. Invoices,
 * payments and Ready-to-bill requests are written back through SetCoJson, and every write returns
 * a payload rebuilt through TeamJob or ReadyNode. Templates come either from bundled files or from
 * user settings, with the index in "tpl.index", each body in "tpl."+id, and removed built-ins in
 * "tpl.hidden".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorrazo.Contracts;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    // ------------------------------------------------------------------
    //  Teams — Ready to bill + Job Finances
    // ------------------------------------------------------------------

    /// <summary>Lays the team record's invoices and payments over a job payload,
    /// each only when the record's change is newer than the job's own.</summary>
    private static void Overlay(JsonObject job, BillRec? rec, string invAt, string payAt)
    {
        // With no shared record the payload keeps the snapshot's own invoices and payments.
        if (rec is null) return;
        // The record's invoice list replaces the job's only when Later returns a positive value
        // for the record's stamp against the job's own stamp.
        if (rec.InvAt is not null && Later(rec.InvAt, invAt) > 0)
        {
            // Creates an empty values object when the job has none, so the invoice list always has
            // somewhere to land.
            var data = job["values"] as JsonObject ?? (JsonObject)(job["values"] = new JsonObject());
            data["inv.list"] = rec.Inv;
        }
        if (rec.PayAt is not null && Later(rec.PayAt, payAt) > 0)
        {
            // The payment rows and the paid total come from the same parsed list, so the total
            // always matches the rows shown.
            var list = EstimateStore.ParsePayments(rec.Pay);
            job["payments"] = JsonSerializer.SerializeToNode(list.OrderBy(p => p.Date).ThenBy(p => p.At), Json);
            job["paid"] = list.Sum(p => p.Amount);
        }
    }

    private JsonObject TeamJob(Guid id, JsonObject snap)
    {
        // Works on a detached copy so the snapshot passed in stays unchanged; TeamPay builds from
        // the same snap twice.
        var job = (JsonObject)snap["job"]!.DeepClone();
        var rec = RecOf(id);
        // The snapshot's invAt and payAt stamps are the baseline that the shared record has to
        // beat.
        Overlay(job, rec, (string)snap["invAt"]!, (string)snap["payAt"]!);
        job["team"] = true;
        job["owner"] = (string?)snap["owner"];
        // Editing needs all three: access to the "inv" area, estimate-edit permission, and a
        // session that is not limited.
        job["canEdit"] = CanOpen("inv") && core.CanEditEstimate && !core.Limited;
        job["ready"] = ReadyNode(id, rec);
        return job;
    }

    /// <summary>Every team estimate with billing activity that the signed-in user
    /// does not own.</summary>
    private List<JsonObject> TeamJobs()
    {
        var list = new List<JsonObject>();
        // Without team billing or access to the "inv" area the list stays empty.
        if (!TeamBilling || !CanOpen("inv")) return list;
        var mine = core.Estimates.AllFor(Me.Id).Select(e => e.Id).ToHashSet();
        // A user counts as office when the second value from WhoInvoices is anything other than
        // "sent", or when this hub is the master.
        var office = WhoInvoices().Item2 != "sent" || Hub.IsMaster;
        // Rows with a null UserId are the company-wide settings; AsEnumerable moves key slicing
        // and GUID parsing into memory.
        var keys = core.Db.Settings
            .Where(x => x.UserId == null && x.Key.StartsWith(BJob))
            .Select(x => new { x.Key, x.Value })
            .AsEnumerable();
        foreach (var row in keys)
        {
            if (string.IsNullOrWhiteSpace(row.Value)) continue;
            // The part of the key after BJob must be a 32-digit GUID in "N" form; any other row is
            // skipped.
            if (!Guid.TryParseExact(row.Key[BJob.Length..], "N", out var id)) continue;
            // Estimates the user owns are left out of this list.
            if (mine.Contains(id)) continue;
            try
            {
                // Rows whose value is not an object holding a "job" object are skipped; malformed
                // JSON throws JsonException, which is caught below, and the row is dropped.
                if (JsonNode.Parse(row.Value) is not JsonObject snap || snap["job"] is not JsonObject) continue;
                // Non-office users only see a job once it has a Ready to bill or a shared billing
                // record.
                if (!office && ReadyOf(id) is null && RecOf(id) is null) continue;
                list.Add(TeamJob(id, snap));
            }
            catch (JsonException) { }
        }
        return list;
    }

    /// <summary>The estimator's own job payload, with the team's entries layered in.</summary>
    private JsonObject OwnJob(Guid id, object job)
    {
        var node = JsonSerializer.SerializeToNode(job, Json)!.AsObject();
        if (!TeamBilling) return node;
        var rec = RecOf(id);
        if (rec is not null)
        {
            // The estimate's own inv.at and pay.at fields are the baseline; when the estimate has
            // no fields an empty dictionary is used, so both stamps become null.
            var ts = core.Estimates.Fields([id], ["inv.at", "pay.at"]).GetValueOrDefault(id) ?? [];
            Overlay(node, rec, ts.GetValueOrDefault("inv.at"), ts.GetValueOrDefault("pay.at"));
        }
        // The ready node is added even when no shared record exists.
        node["ready"] = ReadyNode(id, rec);
        // canBill is only ever forced to false here; otherwise the serialized value stands.
        if (!CanOpen("inv")) node["canBill"] = false;
        return node;
    }

    /// <summary>An invoice written on the salesman's PC goes to the job's shared
    /// billing record.</summary>
    private object TeamSet(Guid id, JsonObject snap, string key, string value)
    {
        // Checks run in this order: area access, then the limited session, then the key. A
        // non-owner can write only the invoice list.
        NeedArea("inv");
        if (core.Limited) throw new UserError(LimitedMessage);
        if (key != "inv.list")
            throw new UserError($"Only {(string?)snap["owner"] ?? "the job's estimator"} can change this part of the job.");
        // A new invoice is a Billing action. If it answers the Ready, finish the Ready.
        var rec = RecOf(id) ?? new BillRec();
        rec.Inv    = JobJson(value, 4_000_000);
        // Stamping InvAt with the current time makes this record newer than the snapshot, so
        // Overlay picks it up.
        rec.InvAt  = UtcNow();
        rec.By     = Me.FullName is { Length: > 0 } n ? n : Me.Username;
        var ready = ReadyOf(id);
        // When an open Ready exists, its At is copied into ReadyDone, which marks that request as
        // answered by this invoice.
        if (ready is not null && ReadyOpen(ready, rec)) rec.ReadyDone = ready.At;
        SetCoJson(BRec + IdKey(id), rec);
        return TeamJob(id, snap);
    }

    /// <summary>A payment without a trip to the estimator: added on this PC, edited
    /// or deleted on any PC — the id is what makes a delete safe across devices.</summary>
    private object TeamPay(string method, JsonElement a, Guid id, JsonObject snap)
    {
        // Edits start from the merged view, so they also see record payments that are newer than
        // the snapshot.
        var cur = TeamJob(id, snap);
        var list = JsonSerializer.Deserialize<List<Payment>>(cur["payments"]?.ToJsonString() ?? "[]", Json) ?? [];
        // "pay.list" only reads; every other method needs edit permission and a session that is
        // not limited.
        if (method != "pay.list")
        {
            NeedEstimateEdit();
            if (core.Limited) throw new UserError(LimitedMessage);
            if (method == "pay.delete")
            {
                // The delete matches on the "pid" argument; if another device already removed that
                // payment, the user gets an error instead.
                var pay = list.FirstOrDefault(x => x.Id == S(a, "pid"))
                    ?? throw new UserError("That payment is no longer there.");
                list.Remove(pay);
            }
            else FillPayment(method, a, list);
            var rec = RecOf(id) ?? new BillRec();
            // Serialized with the Web defaults, which use camelCase names, sorted by date and then
            // by At.
            rec.Pay  = JsonSerializer.Serialize(list.OrderBy(p => p.Date).ThenBy(p => p.At).ToList(),
                                                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            rec.PayAt = UtcNow(); rec.By = Me.FullName is { Length: > 0 } n ? n : Me.Username;
            SetCoJson(BRec + IdKey(id), rec);
            cur = TeamJob(id, snap);      // re-read so the echo is the whole, merged book
            list = JsonSerializer.Deserialize<List<Payment>>(cur["payments"]?.ToJsonString() ?? "[]", Json) ?? [];
        }
        // A missing amount counts as 0. For example, an award of 10000 with payments of 2500 and
        // 1500 gives paid 4000 and balance 6000.
        var award = (decimal?)cur["amount"] ?? 0m;
        var paid  = list.Sum(p => p.Amount);
        return new { id, bid = (string?)cur["bid"], project = (string?)cur["project"], gc = (string?)cur["gc"],
                     salesman = (string?)cur["salesman"], status = "Won",
                     award, paid, balance = award - paid,
                     rows = list.OrderBy(p => p.Date).ThenBy(p => p.At),
                     methods = EstimateStore.PayMethods, canEdit = (bool?)cur["canEdit"] == true,
                     team = true, owner = (string?)cur["owner"] };
    }

    private Payment FillPayment(string method, JsonElement a, List<Payment> list)
    {
        // "pay.add" creates a new payment stamped with the user's name; any other method edits the
        // payment whose id matches "pid".
        var p = method == "pay.add"
            ? new Payment { By = Me.FullName is { Length: > 0 } n ? n : Me.Username }
            : list.FirstOrDefault(x => x.Id == S(a, "pid"))
              ?? throw new UserError("That payment is no longer there. Close this window and open it again.");
        p.Date = PayDate(S(a, "date")); p.Amount = PayAmount(S(a, "amount"));
        p.Method = PayMethod(S(a, "method")); p.Ref = Clean(S(a, "ref"), 60); p.Note = Clean(S(a, "note"), 300);
        // An edit overwrites Inv only when the request carries "inv", so leaving it out keeps the
        // existing invoice number.
        if (method == "pay.add" || a.TryGetProperty("inv", out _)) p.Inv = Clean(S(a, "inv"), 40);
        // Only new payments get a Source and are appended; edits change the object already in the
        // list.
        if (method == "pay.add") { p.Source = "lorrazo"; list.Add(p); }
        return p;
    }

    // ---------- Ready to bill ---------------------------------------

    private object BillCall(string method, JsonElement a)
    {
        switch (method)
        {
            case "bill.mine":                     // estimator: every own Won job with a Ready to bill
                var readyJobs = new Dictionary<string, JsonObject>();
                // Without team billing the result is an empty dictionary.
                if (!TeamBilling) return readyJobs;
                {
                // Only the user's own estimates with status "Won" qualify.
                var mine = core.Estimates.AllFor(Me.Id).Where(e => e.Status == "Won").Select(e => e.Id).ToHashSet();
                foreach (var key in core.Db.Settings.Where(x => x.UserId == null && x.Key.StartsWith(BReady))
                                           .Select(x => x.Key).ToList())
                    if (Guid.TryParseExact(key[BReady.Length..], "N", out var id) && mine.Contains(id))
                    {
                        // ReadyNode can return null, and such jobs are left out; the rest are
                        // keyed by the estimate id as a string.
                        var n = ReadyNode(id, RecOf(id));
                        if (n is not null) readyJobs[id.ToString()] = n;
                    }
                }
                return readyJobs;
            case "bill.ready":                    // the sales rep's deliberate ask
            {
                // Checks run in this order: limited session, edit permission, then MyEstimate on
                // the id, then the Won status.
                if (core.Limited) throw new UserError(LimitedMessage);
                NeedEstimateEdit();
                var est = MyEstimate(Arg<Guid>(a, "id"));
                if (est.Status != "Won") throw new UserError("Only a Won job can go to billing. Mark it Won in the Bid Tracker first.");
                // "what" must be one of done, deposit, progress or co.
                if (S(a, "what") is not ("done" or "deposit" or "progress" or "co"))
                    throw new UserError("Pick what is ready.");
                decimal? pct = null;
                if (S(a, "what") == "progress")
                {
                    // A "%" is stripped and the number is read with invariant culture, and it must
                    // be above 0 and at most 100. For example, "45 %" gives 45, while "0" and
                    // "100.5" are rejected.
                    if (!decimal.TryParse(S(a, "pct").Replace("%", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var p) || p is <= 0 or > 100)
                        throw new UserError("Type about how far along the job is, from 1 to 100 %.");
                    pct = p;
                }
                // The amount is optional; text that will not parse becomes null.
                decimal? amtIn = decimal.TryParse(S(a, "amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? m : null;
                var rec = new ReadyToBill { What = S(a, "what") };
                rec.Label   = Clean(S(a, "label"), 200) ?? "";
                rec.Pct     = pct;
                rec.Co      = Clean(S(a, "co"), 100);
                rec.Amount  = amtIn;
                rec.Note    = Clean(S(a, "note"), 500);
                rec.By      = Me.FullName is { Length: > 0 } n ? n : Me.Username;
                rec.At      = UtcNow();
                // Written under the same key as any earlier Ready for this estimate.
                SetCoJson(BReady + IdKey(est.Id), rec);
                return ReadyNode(est.Id, RecOf(est.Id))!;
            }
            case "bill.readyCancel":
            {
                var id = Arg<Guid>(a, "id");
                MyEstimate(id);
                // Cancelling writes null under the estimate's Ready key.
                SetCoJson(BReady + IdKey(id), null);
                return true;
            }
            case "bill.readyDone":
            {
                // Completing keeps the Ready record and adds Done and DoneBy to it.
                NeedArea("inv");
                var id = Arg<Guid>(a, "id");
                var rec = ReadyOf(id) ?? throw new UserError("That Ready to bill is no longer there.");
                rec.Done   = UtcNow();
                rec.DoneBy = Me.FullName is { Length: > 0 } n ? n : Me.Username;
                SetCoJson(BReady + IdKey(id), rec);
                return true;
            }
            case "bill.info":              // everything billing needs in one read
            {
                var (invoicer, source) = WhoInvoices();
                var list = Invoicers();
                // When a named invoicer is found with a non-empty name, only that name is listed;
                // otherwise every invoicer's name is listed.
                var named = invoicer.Length > 0 && list.FirstOrDefault(x => x.Item1 == invoicer).Item2 is { Length: > 0 } one
                    ? new[] { one }
                    : list.Select(x => x.Item2).ToArray();
                return new
                {
                    team = TeamBilling, canRead = CanOpen("inv"), master = Hub.IsMaster, mine = MyMemberId,
                    invoicer, source,
                    who = list.Select(x => new { id = x.Item1, name = x.Item2, mine = x.Item3 })
                              .ToArray(),
                    my  = named.Length > 0 ? named : new[] { core.License?.Current.Status?.Team?.OwnerName ?? "the Master user" },
                    readyToMe = ReadyComesToMe(),
                };
            }
            case "bill.count":
            {
                // The count is 0 unless team billing is on and Ready requests come to this user;
                // otherwise it counts keys whose Ready is still open against its record.
                if (!TeamBilling || !ReadyComesToMe()) return 0;
                var n = 0;
                foreach (var key in core.Db.Settings.Where(x => x.UserId == null && x.Key.StartsWith(BReady))
                                           .Select(x => x.Key).ToList())
                    if (Guid.TryParseExact(key[BReady.Length..], "N", out var id) && ReadyOpen(ReadyOf(id), RecOf(id))) n++;
                return n;
            }
            default: throw new UserError($"Unknown action: {method}");
        }
    }

    // ---------- templates -------------------------------------------

    /// <summary>A bundled template's name and fields, or nothing when its file is
    /// missing or cannot be read.</summary>
    private static (string? Name, Dictionary<string, string>? Fields) Bundled(string id)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Templates", BundledFile(id));
        if (!File.Exists(path)) return (null, null);
        // IO and JSON errors return (null, null), so TemplateDoc can fall back; any other
        // exception propagates.
        try { return ReadTemplateFile(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or JsonException) { return (null, null); }
    }

    /// <summary>The file a bundled template ships in; the locked one reads the
    /// comprehensive file.</summary>
    public static string BundledFile(string id) =>
        (id == LockedTemplate ? "comprehensive" : id) + ".cfetemplate";

    /// <summary>Reads a template file: its name, when it has one, and its fields.</summary>
    public static (string? Name, Dictionary<string, string>? Fields) ReadTemplateFile(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // The file needs a "lorrazoTemplate" property of any value and an object "fields"; without
        // both the result is (null, null). A non-string field value makes the deserializer throw
        // JsonException.
        if (!root.TryGetProperty("lorrazoTemplate", out _)
            || !root.TryGetProperty("fields", out var fields) || fields.ValueKind != JsonValueKind.Object)
            return (null, null);
        var name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        return (name, JsonSerializer.Deserialize<Dictionary<string, string>>(fields, Json));
    }

    /// <summary>
    /// Uses the file's own name, trimmed, when it is non-empty, and otherwise the built-in name.
    /// </summary>
    private static string BuiltInName((string Key, string Name) b) =>
        Bundled(b.Key).Name is { Length: > 0 } n ? n.Trim() : b.Name;

    private List<TemplateInfo> UserTemplates()
    {
        // A missing or corrupt index reads as an empty list.
        try { return JsonSerializer.Deserialize<List<TemplateInfo>>(core.Settings.Get("tpl.index") ?? "[]", Json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>The bundled templates the user has removed.</summary>
    private HashSet<string> HiddenTemplates()
    {
        try { return JsonSerializer.Deserialize<HashSet<string>>(core.Settings.Get("tpl.hidden") ?? "[]", Json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>Built-ins that are still installed, in their fixed order and under
    /// the name their own file carries, then the user's own, in the order they
    /// saved them.</summary>
    private List<TemplateInfo> TemplateList()
    {
        var hidden = HiddenTemplates();
        // The locked template is listed even when it appears in the hidden set.
        return BuiltInTemplates.Where(b => b.Item1 == LockedTemplate || !hidden.Contains(b.Item1))
            .Select(b => new TemplateInfo(b.Item1, BuiltInName(b), true, null, null))
                   .Concat(UserTemplates()).ToList();
    }

    private EstimateDocument TemplateDoc(string id)
    {
        // An empty id opens the locked template.
        id = string.IsNullOrEmpty(id) ? LockedTemplate : id;
        if (BuiltInTemplates.Any(b => b.Item1 == id))
        {
            var raw = Bundled(id).Fields;
            if (raw is not null)
            {
                // Each opening gets a new Guid; the estimate date is set to today only when the
                // template has none.
                var doc1 = FieldMap.FromFields(raw, Guid.NewGuid()); doc1.IsSample = true;
                doc1.Header.EstimateDate ??= DateTime.Today; return doc1;
            }
            // A bundled file that is missing or will not read falls back to the
            // build's own documents.
            return id switch
            {
                LockedTemplate => EstimateDocument.Sample(),
                "essential"    => SampleTemplates.Essential(),
                _              => SampleTemplates.Standard(),
            };
        }

        // A missing settings entry for a user template raises a UserError; a JSON null body gives
        // an empty field map.
        var raw2 = JsonSerializer.Deserialize<Dictionary<string, string>>(
                     core.Settings.Get("tpl." + id) ?? throw new UserError("That template was deleted."), Json)
                   ?? [];
        var doc = FieldMap.FromFields(raw2, Guid.NewGuid());
        doc.IsSample = true;     // a starting point, not a job
        return doc;
    }

    private string AddTemplate(EstimateDocument src, string name)
    {
        // User template keys are "u" followed by the first 10 hex digits of a new GUID, which
        // keeps them apart from the built-in ids.
        var k = "u" + Guid.NewGuid().ToString("N")[..10];
        var copy = FieldMap.FromFields(FieldMap.ToFields(src), Guid.NewGuid());     // a copy — the source keeps its own identity and history
        // Clearing ChangeLog means the template carries none of the source job's history.
        copy.IsSample = true; copy.ChangeLog = [];
        core.Settings.Set("tpl." + k, JsonSerializer.Serialize(FieldMap.ToFields(copy), Json));
        var all = UserTemplates();
        all.Add(new TemplateInfo(k, name.Trim(), false, Me.FullName ?? Me.Username,
                                 DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)));
        // The whole index is rewritten with the new entry at the end, so templates keep the order
        // they were saved in.
        core.Settings.Set("tpl.index", JsonSerializer.Serialize(all, Json));
        return k;
    }
}
