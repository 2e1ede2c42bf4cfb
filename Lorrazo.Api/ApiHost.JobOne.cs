/*
 * Builds the object one won bid is sent to the client as. It reads the requested job fields,
 * always adding the payment list, award amount, award date and job number, unless the caller
 * passes them already fetched. It then totals the payments and works out whether this user may
 * write to the job.
 */
using System.Globalization;
using System.Text.Json;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    // One job as the Job screen and the card index read it: the bid plus the requested job records.
    object JobOne(EstimateRow r, List<string> keys,
        bool lines, Dictionary<string, string?>? f = null)
    {
        // When f is passed in (JobAll's batched read), no fetch is made here. A bid with no stored
        // fields gets an empty map, so every lookup below just yields null.
        f ??= core.Estimates.Fields([r.Id], keys.Where(JobReadKeys.Contains).Append("pay.list")
            .Append("bid.award.amount").Append("bid.award.date").Append("job.number").Distinct().ToArray())
            .GetValueOrDefault(r.Id) ?? new Dictionary<string, string?>();
        // Keys outside JobReadKeys are dropped, and Distinct runs before ToDictionary, which would
        // throw on a repeated key.
        var vals = keys.Where(JobReadKeys.Contains).Distinct().ToDictionary(k => k, k => f.GetValueOrDefault(k));
        var list = EstimateStore.ParsePayments(f.GetValueOrDefault("pay.list"));
        // The award is parsed with the invariant culture and NumberStyles.Number, so "12,500.00"
        // gives 12500. A missing or unreadable award falls back to the bid row's Amount, and
        // amountSet then reports false.
        var award = decimal.TryParse(f.GetValueOrDefault("bid.award.amount"), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var av) ? av : r.Amount;
        var awardSet = decimal.TryParse(f.GetValueOrDefault("bid.award.amount"), NumberStyles.Number,
            CultureInfo.InvariantCulture, out _);
        object? detail = null;
        if (lines) {
            detail = JobDetail(r.Id);
        }
        return new {
            id = r.Id, bid = Me.Initials + "-" + r.BidNumber, bidNumber = r.BidNumber,
            projectNumber = r.ProjectNumber ?? "",
            jobNumber = f.GetValueOrDefault("job.number") ?? "", project = r.ProjectName ?? "",
            gc = r.GcName ?? "", salesman = r.Salesman ?? "", status = r.Status,
            amount = award, amountSet = awardSet,
            won = f.GetValueOrDefault("bid.award.date") ?? r.UpdatedAt.ToString("yyyy-MM-dd"), version = r.Version,
            payments = list.OrderBy(p => p.Date).ThenBy(p => p.At),
            paid = list.Sum(p => p.Amount),
            @values = vals, detail,
            // A view-only guest or a locked license can never write here.
            canSet = r.Status == "Won" && core.CanEditEstimate && Hub.ReadOnlyWhy(r.Id) == null && !core.Limited,
        };
    }
}
