/*
 * Routes job-related API calls by method name to handlers that read and write per-bid job records,
 * the Office Checklist, the Material List and company settings, send job email, and hand out
 * purchase order numbers. The writing handlers for own bids follow one order: refuse when
 * core.Limited, check the key or index, load the bid's document, change it, Save it with a
 * summary, and return the refreshed job view. A job shared by a teammate (TeamSnap returns
 * non-null) is answered through the team path before any local bid is looked up.
 */
using System.Globalization;
using System.Text.Json;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>
    /// co.get with no keys lists every company key the caller may read. An unmatched method name
    /// throws a UserError naming it.
    /// </summary>
    private object JobCall(string method, JsonElement a) => method switch
    {
        "job.all" => JobAll(Arg<List<string>>(a, "keys") ?? new List<string>(), Arg<bool>(a, "lines"),
            Arg<bool>(a, "team")),
        "job.one" => JobGetCall(a),
        "job.set" => JobSetCall(a),
        "job.ck" => JobCheckCall(a),
        "job.ml" => JobMaterialCall(a),

        "ord.number" => OrderNumberCall(a),

        "co.get" => (Arg<List<string>>(a, "keys") ?? CompanyKeys.Keys.ToList())
            .Where(CompanyKeys.ContainsKey).Where(MayRead).Distinct()
            .ToDictionary(k => k, k => core.Settings.Get(k)),
        "co.set" => ((Func<bool>)(() =>
        {
            if (core.Limited) {
                throw new UserError(ApiHost.LimitedMessage);
            }
            NeedEstimateEdit();
            var key = S(a, "key");
            // A company key's map value is its size limit, which is later passed to JobJson as
            // max.
            if (!CompanyKeys.TryGetValue(key, out var max)) {
                throw new UserError("Unknown company record.");
            }
            if (AdminCompanyKeys.Contains(key)) {
                NeedAdmin();
            }
            // The My day and Job Prep settings need MdBoss on top of the edit right already
            // checked.
            if (key == "md.settings" && !MdBoss) {
                throw new UserError("Only the Master user can change the company's My day settings.");
            }
            if (key == "jp.settings" && !MdBoss) {
                throw new UserError("Only the Master user can change the company's Job Prep settings.");
            }
            // JobJson stores null for a blank value and throws on text that is too long or is not
            // JSON.
            core.Settings.Set(key, JobJson(S(a, "value"), max));
            return true;
        }))(),

        "inv.number" => InvNumber(Arg<bool>(a, "peek")),
        "job.mail" => ((Func<object>)(() =>
        {
            if (core.Limited) {
                throw new UserError(ApiHost.LimitedMessage);
            }
            var to = S(a, "to").Trim();
            // Only a loose check is made: the address must be non-empty and contain an '@'.
            if (to.Length == 0 || !to.Contains('@')) {
                throw new UserError("Type who the email goes to (To).");
            }
            var paths = Arg<List<string>>(a, "paths") ?? new List<string>();
            // Blank paths are dropped. Any missing file aborts before SendMail, so no mail goes
            // out with attachments left off.
            var files = paths.Where(f => f.Length > 0).ToList();
            if (files.Any(f => !File.Exists(f))) {
                throw new UserError("A file to attach is missing. Try again.");
            }
            var html = S(a, "html");
            if (html.Length > MdLogMax) {
                throw new UserError("The email is too big to send.");
            }
            // The logo image is built only for an HTML mail. SendMail returns an error message, or
            // null when the mail was sent.
            var error = core.SendMail(to, S(a, "subject"),
                WithAway(WithCoverLine(S(a, "subject"), S(a, "body"))), S(a, "cc"),
                files, html.Length > 0 ? html : null,
                html.Length > 0
                    ? MailAccount.InlineImage.FromDataUrl(S(a, "logo"), "lorrazo-logo")
                    : null);
            if (error != null) {
                throw new UserError(error);
            }
            Log.Information("Job email sent to {To}: {Subject}", to, S(a, "subject"));
            return true;
        }))(),
        "job.mailReady" => core.MailConfigured,
        "job.walks" => JobWalks(S(a, "from"), S(a, "to")),
        "job.calBids" => CalBids(),
        _ => throw new UserError("Unknown action: " + method),
    };

    private object JobGetCall(JsonElement a)
    {
        var id = Arg<Guid>(a, "id");
        // A teammate's job is answered by TeamJob, and MyEstimate is never called for it.
        var shared = TeamSnap(id);
        if (shared != null) {
            return TeamJob(id, shared);
        }
        var row = MyEstimate(id);
        // The Job screen asks for detail lines. Without keys it gets every JobKeys record.
        return OwnJob(id, JobOne(row, Arg<List<string>>(a, "keys") ?? JobKeys.ToList(), true));
    }

    private object JobSetCall(JsonElement a)
    {
        if (core.Limited) {
            throw new UserError(ApiHost.LimitedMessage);
        }
        var key = S(a, "key");
        if (!JobKeys.Contains(key)) {
            throw new UserError("Unknown job record.");
        }
        // Team jobs go straight to TeamSet with the raw value, so the inv area check and the size
        // check below apply only to own bids.
        var shared = TeamSnap(Arg<Guid>(a, "id"));
        if (shared != null) {
            return TeamSet(Arg<Guid>(a, "id"), shared, key, S(a, "value"));
        }
        if (key == "inv.list") {
            NeedArea("inv");
        }
        var row = PayEditable(Arg<Guid>(a, "id"));
        // Own job records are capped at 4,000,000 characters and must parse as JSON.
        var value = JobJson(S(a, "value"), 4000000);
        var doc = core.Estimates.Load(row.Id)
            ?? throw new UserError("This bid is not on this PC any more.");
        EstimateStore.SetJobField(doc, key, value);
        Save(doc, Clean(S(a, "summary"), 200) ?? "Job records changed");
        // Saving the invoice list closes an open Ready to Bill request - the row stays as
        // the record of who billed and when.
        if (key == "inv.list" && TeamBilling) {
            // A Ready to Bill request is closed only while ReadyOpen still holds. DoneBy takes the
            // full name, or the username when that is empty.
            var ready = ReadyOf(row.Id);
            if (ready != null && ReadyOpen(ready, RecOf(row.Id))) {
                ready.Done = UtcNow();
                ready.DoneBy = Me.FullName is { Length: > 0 } n ? n : Me.Username;
                SetCoJson(BReady + IdKey(row.Id), ready);
            }
        }
        // The reply carries only the changed key and no detail lines.
        return OwnJob(row.Id, JobOne(core.Estimates.Row(row.Id),
            new List<string> { key }, false));
    }

    private object JobCheckCall(JsonElement a)
    {
        if (core.Limited) {
            throw new UserError(ApiHost.LimitedMessage);
        }
        var id = Arg<Guid>(a, "id");
        var shared = TeamSnap(id);
        if (shared != null) {
            throw new UserError("Only " + ((string?)shared["owner"] ?? "the job's estimator") +
                " can change this job's Office Checklist.");
        }
        var iCk = Arg<int>(a, "i");
        if (iCk < 0 || iCk > 10 || iCk is 7 or 8) {
            throw new UserError("That checklist line can't be set from here.");
        }
        // Open (empty) clears the status.
        var status = S(a, "status") ?? "";
        if (status is not ("" or "In progress" or "Done")) {
            throw new UserError("Pick Open, In progress or Done.");
        }
        var row = PayEditable(id);
        var doc = core.Estimates.Load(row.Id)
            ?? throw new UserError("This bid is not on this PC any more.");
        // An empty status is stored as null, which clears the line.
        doc.Set($"wo.o.ck{iCk}.status", status is "" ? null : status);
        var note = Clean(S(a, "note"), ClMaxParts);
        if (note != null) {
            doc.Set($"wo.o.ck{iCk}.note", note);
        }
        var date = S(a, "date");
        // A sent date that parses is rewritten as MM/dd/yyyy, so a yyyy-MM-dd value comes back
        // with month first. An unreadable date is ignored and today's date is filled in below.
        if (status is "Done" && date is { Length: > 0 } &&
            DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) {
            doc.Set($"wo.o.ck{iCk}.date", parsed.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        }
        // A Done phase always has a date: fill today's whenever there is none.
        if (status is "Done" &&
            string.IsNullOrWhiteSpace(doc.Get($"wo.o.ck{iCk}.date"))) {
            doc.Set($"wo.o.ck{iCk}.date", DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        }
        if (status is not "") {
            // The initials are written once and kept on later changes. They are the first letters
            // of up to three words, so a four-word name gives three letters.
            if (string.IsNullOrWhiteSpace(doc.Get($"wo.o.ck{iCk}.by"))) {
                var name = Me.FullName is { Length: > 0 } f ? f : Me.Username ?? "";
                var inits = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Take(3).Select(w => char.ToUpperInvariant(w[0])));
                if (inits.Length > 0) {
                    doc.Set($"wo.o.ck{iCk}.by", inits);
                }
            }
        }
        Save(doc, Clean(S(a, "summary"), 200) ?? "Office Checklist changed (Project phases)");
        // The reply returns the line's four fields, with a missing one sent as an empty string.
        return new {
            phase = new[] { "status", "date", "by", "note" }
                .ToDictionary(k => k, k => doc.Get($"wo.o.ck{iCk}.{k}") ?? ""),
        };
    }

    private object JobMaterialCall(JsonElement a)
    {
        if (core.Limited) {
            throw new UserError(ApiHost.LimitedMessage);
        }
        // The job card's Material List: a short list of field names and values, written
        // into the bid's own file.
        var row = PayEditable(Arg<Guid>(a, "id"));
        var doc = core.Estimates.Load(row.Id)
            ?? throw new UserError("This bid is not on this PC any more.");
        var values = Arg<Dictionary<string, string>>(a, "values") ?? new Dictionary<string, string>();
        // Between 1 and 400 fields are accepted per call. An empty list and an oversized one both
        // get the same message.
        if (values.Count == 0 || values.Count > 400) {
            throw new UserError("Nothing to change.");
        }
        // Field by field: only the fields sent are changed, an empty value removes the field.
        foreach (var (k, v) in values) {
            // A bad key throws before Save, so any fields already changed in this loop are not
            // written.
            if (!MlKey.IsMatch(k)) {
                throw new UserError("Unknown Material List field.");
            }
            var c = Clean(v, 200);
            if (string.IsNullOrWhiteSpace(c)) {
                doc.Extra.Remove(k);
            } else {
                doc.Extra[k] = c;
            }
        }
        Save(doc, Clean(S(a, "summary"), 200) ?? "Material List changed");
        // The reply is the full job with detail lines, as job.one returns it.
        return JobOne(core.Estimates.Row(row.Id), Arg<List<string>>(a, "keys") ?? JobKeys.ToList(), true);
    }

    private object OrderNumberCall(JsonElement a)
    {
        // A purchase order's own number: its own prefix and next number, kept in its own
        // settings apart from the invoice counter.
        var poPref = "PO-";
        // These are the defaults. ord.settings can replace the prefix and give a positive starting
        // number, and malformed JSON keeps the defaults.
        var poStep = 2001;
        try {
            using var j = JsonDocument.Parse(core.Settings.Get("ord.settings") ?? "{}");
            if (j.RootElement.TryGetProperty("poPrefix", out var p) && p.ValueKind == JsonValueKind.String) {
                poPref = p.GetString() ?? poPref;
            }
            if (j.RootElement.TryGetProperty("poNext", out var q)
                && int.TryParse(q.ToString(), out var qv) && qv > 0) {
                poStep = qv;
            }
        } catch (JsonException) {
        }
        var poHave = (int)core.Settings.GetDecimal("ord.next");
        // The number is the larger of the starting number and the stored counter. With poNext 2001
        // and ord.next at 2050 the result is PO-2050 and the counter becomes 2051. A peek leaves
        // the counter alone.
        var poN = Math.Max(poStep, poHave);
        if (!Arg<bool>(a, "peek")) {
            core.Settings.SetDecimal("ord.next", poN + 1);
        }
        return new { number = $"{poPref}{poN}", n = poN };
    }
}
