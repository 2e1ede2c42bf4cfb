using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// Handing a user's jobs and bids to whoever covers for them while they're away, and bringing
/// every bid of the company's shared copy onto this PC so the company can be moved.
/// </summary>
public sealed partial class HubSync
{
    public sealed partial record LockState { }

    private sealed record TeamFile(string From, string At, List<string> Bids);

    /// <summary>
    /// Tells the hub which of the absent user's jobs and bids go to which cover: jobs to the
    /// jobs cover, bids to the bids cover, each falling back on the other when only one is set.
    /// Nothing is sent when there is nothing to hand on.
    /// </summary>
    public async Task<JsonElement?> PlanCover(string coverId, string? jobsTo, string? bidsTo, string? outId, UserRow me)
    {
        // Nothing is planned without a cover id, at least one target, and a known team.
        if (string.IsNullOrEmpty(coverId) || (jobsTo == null && bidsTo == null) || TeamRef == null) return null;
        var items = new List<object>();
        // When the absent user is this machine's own member, the local estimates are read; anyone
        // else's copies come from the hub list.
        if (Guid.TryParse(outId, out var outGuid) && outGuid == core.Settings.Get<Guid?>("hub.memberId", null))
        {
            foreach (var row in core.Estimates.AllFor(me.Id))
            {
                var job = IsJobStatus(row.Status);
                // Jobs prefer jobsTo and bids prefer bidsTo, each falling back on the other.
                var to = job ? jobsTo ?? bidsTo : bidsTo ?? jobsTo;
                if (to != null) items.Add(new { id = N(row.Id), to, kind = job ? "jobs" : "bids" });
            }
        }
        else
        {
            try
            {
                var list = JsonSerializer.SerializeToElement(await List(outId));
                foreach (var c in list.EnumerateArray())
                {
                    // A copy is a job only when meta.Status is a string IsJobStatus accepts;
                    // anything else counts as a bid.
                    var job = c.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object
                        && meta.TryGetProperty("Status", out var status) && status.ValueKind == JsonValueKind.String
                        && IsJobStatus(status.GetString());
                    var to = job ? jobsTo ?? bidsTo : bidsTo ?? jobsTo;
                    if (to != null && c.GetProperty("id").GetString() is { } id)
                        items.Add(new { id, to, kind = job ? "jobs" : "bids" });
                }
            }
            catch (Exception e) when (e is UserError or HubOffline)
            {
                Log.Information(e, "Out of office plan: the company copy list is not readable here; the main cover gets them all");
            }
        }
        // An empty list means no hub call at all.
        if (items.Count == 0) return null;
        return await Call("coverPlan", new Dictionary<string, object?> { ["coverId"] = coverId, ["items"] = items });
    }

    /// <summary>
    /// Brings every bid of the company copy onto this PC as the Master's, before the company
    /// moves: what's already here at the same version or newer only changes owner, the rest
    /// is opened from the shared folder. Counts what was brought in, what the folder lacked,
    /// and how many the company copy lists.
    /// </summary>
    public async Task<(int Brought, int Missing, int Total)> PrepareMove(UserRow me)
    {
        if (!IsTeam || !IsMaster)
            throw new UserError("Only your company's Master user can move the company's bids.");
        var key = CompanyKey()
            ?? throw new UserError("This PC doesn't have the company key yet. Open LORRAZO BidWise on another team PC, or use About › License info › Recover company bids, then try again.");
        if (!FolderReachable)
            throw new UserError("Your company's shared folder can't be reached on this PC. Every bid moves from there: pick it in Settings › Backup / restore, then try again.");

        var list = await Call("list", new Dictionary<string, object?> { ["hidden"] = false });
        int brought = 0, missing = 0, total = 0;
        var ids = new List<string>();
        foreach (var bid in list.GetProperty("bids").EnumerateArray())
        {
            total++;
            var id = bid.GetProperty("bidId").GetString()!;
            // A bid the folder lacks is counted missing and left out of ids.
            var file = ReadFile(id);
            if (file == null)
            {
                missing++;
                continue;
            }
            var row = core.Estimates.Row(Guid.ParseExact(id, "N"));
            ids.Add(id);
            // A copy here at the same version or newer is not re-read; only its owner changes.
            if (row is not null && row.Version >= file.Version)
            {
                if (row.OwnerId != me.Id) core.Estimates.SetOwner(row.Id, me.Id);
            }
            else
            {
                Import(me, Open(key, file), file.Version, "Brought in to move to another company");
                brought++;
            }
        }
        // ids holds every bid found in the folder, whether imported or only re-owned.
        SetReadOnly(ids, null);
        Log.Information("Company move: {Brought} bids brought in, {Missing} not in the folder, {Total} in the company copy",
            brought, missing, total);
        return (brought, missing, total);
    }
}
