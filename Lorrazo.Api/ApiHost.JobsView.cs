/*
 * Builds calendar and job-board lists from the current user's bids and holds shared helpers. These
 * relay team requests to the license server, check JSON job records and issue invoice numbers.
 * JobWalks and CalBids filter the user's non-sample, non-ignored bids and read their extra fields
 * in one batch per call. JobAll reads the won bids the same way and shapes each one through
 * JobOne.
 */
using System.Text.Json;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Serilog;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    private async Task<object> JobNet(JsonElement a)
    {
        var route = S(a, "route");
        // The route list is checked before the Limited test, so an unknown route gets "Unknown
        // request." even when the license is limited.
        if (!NetRoutes.Contains(route)) {
            throw new UserError("Unknown request.");
        }
        if (core.Limited) {
            throw new UserError(LimitedMessage);
        }
        var args = new Dictionary<string, object?>();
        // Each argument is cloned so it stays usable apart from the request's JsonDocument while
        // the network call is awaited.
        if (a.TryGetProperty("args", out var raw) && raw.ValueKind == JsonValueKind.Object) {
            foreach (var p in raw.EnumerateObject()) {
                args[p.Name] = p.Value.Clone();
            }
        }
        var net = await Gateway.TeamAsync(route, args);
        if (!net.Ok) {
            throw new UserError(net.Message ?? "The license server did not accept the request.");
        }
        if (route == "field/phone-approve") {
            // Tick the hub right away so the approved phone gets its key without waiting.
            _ = Task.Run(async () =>
            {
                try {
                    await Hub.LockTick();
                } catch (Exception e) {
                    Log.Information(e, "Key for the approved phone: next tick");
                }
            }
            );
        }
        return net.Data;
    }

    private static string? JobJson(string s, int max)
    {
        // Blank text becomes null so nothing is stored. The text is parsed only to prove it is
        // JSON and is returned unchanged.
        if (string.IsNullOrWhiteSpace(s)) {
            return null;
        }
        if (s.Length > max) {
            throw new UserError("This record is too big to keep. Please remove some old entries first.");
        }
        try {
            using var j = JsonDocument.Parse(s);
        } catch (JsonException) {
            throw new UserError("This record could not be read.");
        }
        return s;
    }

    // --- Invoice numbers (shared company counter) ---
    object InvNumber(bool peek)
    {
        // This works like OrderNumberCall, but with inv.settings and inv.next. With no settings
        // and no stored counter the first call gives INV-1001 and leaves inv.next at 1002.
        var prefix = "INV-";
        var step = 1001;
        try {
            using var j = JsonDocument.Parse(core.Settings.Get("inv.settings") ?? "{}");
            if (j.RootElement.TryGetProperty("prefix", out var p) && p.ValueKind == JsonValueKind.String) {
                prefix = p.GetString() ?? prefix;
            }
            if (j.RootElement.TryGetProperty("next", out var q)
                && int.TryParse(q.ToString(), out var qv) && qv > 0) {
                step = qv;
            }
        } catch (JsonException) {
        }
        var have = (int)core.Settings.GetDecimal("inv.next");
        var n = Math.Max(step, have);
        if (!peek) {
            core.Settings.SetDecimal("inv.next", n + 1);
        }
        return new { number = $"{prefix}{n}", n };
    }

    // ---------- walk-throughs ----------
    // Every open bid (not Won, Lost or Canceled) whose walk-through falls between from and to,
    // flattened for the calendar.
    object JobWalks(string from, string to)
    {
        // Both spellings of Canceled are treated as closed.
        var bids = core.Estimates.AllFor(Me.Id)
            .Where(e => !e.IsSample && !e.Ignored
                && e.Status is not ("Won" or "Lost" or "Canceled" or "Cancelled")).ToList();
        var fields = core.Estimates.Fields(bids.Select(e => e.Id),
            "bid.walkthrough", "project.location", "project.city", "bid.due.time");
        var outv = new List<object>();
        foreach (var r in bids) {
            var f = fields.GetValueOrDefault(r.Id) ?? new Dictionary<string, string?>();
            // The first ten characters are compared ordinally with from and to, and both bounds
            // are inclusive. That matches date order only when all three are yyyy-MM-dd, and
            // shorter walk-through values are skipped.
            if ((f.GetValueOrDefault("bid.walkthrough") ?? "") is { Length: >= 10 } w &&
                string.CompareOrdinal(w[..10], from) >= 0 && string.CompareOrdinal(w[..10], to) <= 0) {
                outv.Add(new {
                    id = r.Id,
                    bid = Me.Initials + "-" + r.BidNumber,
                    project = r.ProjectName ?? "",
                    gc = r.GcName ?? "",
                    contact = r.GcContact ?? "",
                    status = r.Status,
                    walk = w,
                    due = r.BidDueDate?.ToString("yyyy-MM-dd") ?? "",
                    place = f.GetValueOrDefault("project.location") ?? "",
                    city = f.GetValueOrDefault("project.city") ?? "",
                });
            }
        }
        return outv;
    }
    object CalBids()
    {
        // No date window is applied here: every Draft, Sent or Follow-up bid is returned with its
        // dates for the month grid.
        var bids = core.Estimates.AllFor(Me.Id)
            .Where(e => !e.IsSample && !e.Ignored
                && e.Status is "Draft" or "Sent" or "Follow-up").ToList();
        // Project fields so the month grid can show where the job is, the bid-due time
        // and when an open question (RFI) is due.
        var fields = core.Estimates.Fields(bids.Select(e => e.Id),
            "bid.walkthrough", "bid.due.time", "bid.rfi.due", "project.location", "project.city");
        return bids.Select(r => {
            var f = fields.GetValueOrDefault(r.Id) ?? new Dictionary<string, string?>();
            return new {
                id = r.Id,
                bid = Me.Initials + "-" + r.BidNumber,
                project = r.ProjectName ?? "",
                gc = r.GcName ?? "",
                contact = r.GcContact ?? "",
                status = r.Status,
                salesman = r.Salesman ?? "",
                due = r.BidDueDate?.ToString("yyyy-MM-dd") ?? "",
                dueTime = f.GetValueOrDefault("bid.due.time") ?? "",
                walk = f.GetValueOrDefault("bid.walkthrough") ?? "",
                rfi = f.GetValueOrDefault("bid.rfi.due") ?? "",
                place = f.GetValueOrDefault("project.location") ?? "",
                city = f.GetValueOrDefault("project.city") ?? "",
            };
        }).ToList();
    }

    // ---------- job board (won bids) ----------
    object JobAll(List<string> keys, bool lines, bool team = false)
    {
        // Ignored bids are kept here, unlike in the calendar lists. The newest update comes first.
        var won = core.Estimates.AllFor(Me.Id)
            .Where(e => e.Status == "Won" && !e.IsSample)
            .OrderByDescending(e => e.UpdatedAt).ToList();
        // These are the same keys JobOne would fetch, so passing each bid's map lets JobOne skip
        // its own read.
        var pkeys = keys.Where(JobReadKeys.Contains)
            .Append("pay.list").Append("bid.award.amount").Append("bid.award.date")
            .Append("job.number").Distinct().ToArray();
        var fields = core.Estimates.Fields(won.Select(e => e.Id), pkeys);
        var outv = new List<object>();
        foreach (var r in won) {
            // A bid that fails to build is logged and left off the board. A UserError is not
            // caught and ends the whole call.
            try {
                outv.Add(TeamBilling ? OwnJob(r.Id, JobOne(r, keys, lines, fields.GetValueOrDefault(r.Id)))
                    : JobOne(r, keys, lines, fields.GetValueOrDefault(r.Id)));
            } catch (Exception e) when (e is not UserError) {
                Log.Warning(e, "Job {Bid} could not be read", r.BidNumber);
            }
        }
        if (team) {
            outv.AddRange(TeamJobs());
        }
        // billing is null when TeamBilling is off.
        return new {
            jobs = outv,
            // Whether my staff's Ready to Bill lands on this PC and whether these boxes
            // may be marked Paid (the billing team).
            billing = TeamBilling ? new { inbox = ReadyComesToMe(), canMark = CanOpen("inv") } : null,
            me = new { name = Me.FullName, initials = Me.Initials },
            today = DateTime.Today.ToString("yyyy-MM-dd"),
        };
    }
}
