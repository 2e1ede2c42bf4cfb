/*
 * Builds the job view of a bid. JobDetail loads the estimate and recalculates the main sheet and
 * each accepted change order. It then gathers sell lines, proposal rows, material orders,
 * subcontracts, totals, commission and client details into one anonymous object for the page.
 * JobCommission and ExtraIds feed that object: extra materials come from keyed entries in the
 * document's Extra store, not from a sheet. LockCall dispatches lock, support and backup-test
 * actions by method name, handing support uploads to SupportSend and folder checks to
 * TestBackupFolders, which records its result in settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using ClosedXML.Excel;
using Serilog;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>The commission for the job sheet, or null if it could not be worked out.</summary>
    private object? JobCommission(EstimateDocument d, Func<string, decimal?> lookup, decimal? tax, SheetResult main)
    {
        // Any failure other than a UserError, from loading the settings through the calculation,
        // ends in a logged warning and a null commission, so the rest of the job detail still
        // returns. A UserError still reaches the caller.
        try
        {
            var settings = CommissionStore.Load(d);
            // The same change orders the rest of the app works out from, so the commission matches.
            var cos = d.ChangeOrders.Select(c => EstimateCalculator.Calculate(c, lookup, tax)).ToList();
            // SalesInputs receives the result of every change order, whatever its status; the
            // Accepted filter used in JobDetail does not apply here.
            var (our, sold, adjusts) = SalesInputs(d, main, cos);
            // Calculate yields one column per commission system and only the column for the
            // selected system is kept. If none matches, commission and salesmanPct come back null
            // while system and label are still filled in.
            var column = SalesCommission.Calculate(our, sold, adjusts, settings).FirstOrDefault(c => c.System == settings.SystemUsed);
            var sys = settings.SystemUsed;
            return new { system = sys.ToString(), label = SalesCommission.Label(settings.SystemUsed), commission = column?.Commission, salesmanPct = column?.SalesmanPct };
        }
        catch (Exception ex) when (ex is not UserError) // commission is a nicety; never break the job
        {
            Log.Warning(ex, "Commission could not be worked out");
            return null;
        }
    }

    /// <summary>
    /// Ids of the extra materials on a bid, each stored under <c>mle.{id}.desc</c>, ordered by when
    /// they were added (<c>mle.{id}.at</c>) and then by id.
    /// </summary>
    public static List<Guid> ExtraIds(EstimateDocument d)
        => d.Extra.Keys
            .Select(k => System.Text.RegularExpressions.Regex.Match(k, @"^mle\.([0-9a-fA-F-]{36})\.desc$"))
            .Where(m => m.Success && Guid.TryParse(m.Groups[1].Value, out _))
            .Select(m => Guid.Parse(m.Groups[1].Value))
            .Distinct()
            .OrderBy(id => d.Get($"mle.{id}.at") ?? "").ThenBy(id => id)
            .ToList();

    /// <summary>
    /// The sections below are independent except for matAct, matEst and matDone. These are passed
    /// by reference through the take-off, change-order and extra-material steps, so all three add
    /// into the same indicators.
    /// </summary>
    private object JobDetail(Guid id)
    {
        // A bid that can no longer be loaded is reported to the user as a UserError rather than
        // returned as null.
        var d = core.Estimates.Load(id) ?? throw new UserError("This bid is not on this PC any more.");
        AppCore.Pad(d);
        // The rate set named in the document picks the lookup used for every calculation below,
        // main sheet and change orders alike.
        var lookup = core.RateLookup(d.Get("mdr.set"));
        // A tax-exempt job forces a zero tax. Any other value, blank included, passes null and
        // leaves the tax to the calculator.
        decimal? tax = d.Header.TaxExempt == "Yes" ? 0m : null;
        var main = EstimateCalculator.Calculate(d.Main, lookup, tax);
        var header = d.Header;

        // Who the bid is for.
        var companyKey = CompanyBook.CleanKey(header.Company);
        // Client details come from the first entry in the "gc" company book whose cleaned name
        // equals the bid's. With no match, client is null and every company field in the reply is
        // null.
        var client = core.Companies.All("gc").FirstOrDefault(c => CompanyBook.CleanKey(c.Company) == companyKey);

        // Sell lines are dictionaries rather than anonymous objects, so a later sub-line can
        // change the sell price already stored in the entry above it.
        var lines = new List<object>();
        for (int i = 0; i < d.Main.Lines.Count; i++)
        {
            // Only lines with a total come through.
            var l = d.Main.Lines[i];
            // ElementAtOrDefault covers a calculated list shorter than the document's lines; a
            // missing result counts as no total and the line is skipped.
            var r = main.Lines.ElementAtOrDefault(i);
            // Empty lines and lines whose total is null or zero are dropped. A sub-line after a
            // dropped line therefore adds to whichever entry was added last.
            if (l.IsEmpty || r?.LineTotal is not { } q || q == 0) continue;
            // A sub-line with nothing in the list yet falls to the else branch and becomes an
            // entry of its own.
            if (l.IsSubLine && lines.Count > 0)
            {
                // A sub-line adds to the sell price of the line above it.
                var last = (Dictionary<string, object?>)lines[^1];
                // Example: a line selling 1,200 followed by sub-lines of 150 and 50 gives one
                // entry with sell 1,400.
                last["sell"] = (decimal)last["sell"]! + q;
            }
            else
            {
                // The key is the first 10 characters of the id in "N" format (32 hex digits, no
                // hyphens), the same key the proposal rows use for the same line.
                lines.Add(new Dictionary<string, object?> { ["key"] = l.Id.ToString("N")[..10],
                    ["desc"] = (l.Description ?? "").Trim(), ["sell"] = q });
            }
        }
        // Subcontract keys are sub1, sub2 and so on, numbered by position in the document, so a
        // skipped zero item leaves a gap in the numbering.
        for (int i = 0; i < d.Main.Subs.Count; i++)
        {
            var t = main.Subs.ElementAtOrDefault(i)?.Total;
            if (t is not { } v || v == 0) continue;
            lines.Add(new Dictionary<string, object?> { ["key"] = $"sub{i + 1}",
                ["desc"] = d.Main.Subs[i].Name is { Length: > 0 } n ? n : $"Sub #{i + 1}", ["sell"] = v });
        }
        // Misc items follow the same rule: zero or missing totals are skipped and a blank name
        // becomes "Additional #n".
        for (int i = 0; i < d.Main.Misc.Count; i++)
        {
            var t = main.Misc.ElementAtOrDefault(i)?.Total;
            if (t is not { } v || v == 0) continue;
            lines.Add(new Dictionary<string, object?> { ["key"] = $"misc{i + 1}",
                ["desc"] = d.Main.Misc[i].Name is { Length: > 0 } n ? n : $"Additional #{i + 1}", ["sell"] = v });
        }

        // Proposal rows keep every non-empty line that has a description, zero totals included,
        // and sub-lines stay separate with isSubLine set.
        var proposal = new List<object>();
        for (int i = 0; i < d.Main.Lines.Count; i++)
        {
            var l = d.Main.Lines[i];
            var r = main.Lines.ElementAtOrDefault(i);
            if (l.IsEmpty || string.IsNullOrWhiteSpace(l.Description)) continue;
            // The amount prefers the calculated material quantity over the entered one. unitPrice
            // is the line total over the entered quantity, and null when that quantity is missing
            // or zero; for example 300 over 100 sf gives 3.
            proposal.Add(new
            {
                key = l.Id.ToString("N")[..10],
                id = l.Id,
                desc = l.Description.Trim(),
                amount = r?.MatQty ?? l.Qty,
                units = l.Units ?? "",
                isSubLine = l.IsSubLine,
                costPerUnit = l.MatCost,
                total = r?.MatSub,
                labor = l.LaborDescription,
                atticTotal = r?.AtticTotal,
                atticPct = l.AtticPct,
                unitPrice = l.Qty is { } qn && qn != 0 ? r?.LineTotal / qn : null
            });
        }

        // Parses a stored document value with the estimate sheet's number reader; the
        // extra-material fields below use it.
        decimal? Num(string key) => EstimateSheet.Num(d.Get(key));

        decimal matAct = 0, matEst = 0;
        int matDone = 0;
        var order = new List<object>();
        // Combining is on only when the stored value is exactly "1"; a missing or other value
        // means separate orders.
        bool combine = d.Get("ml.combine") == "1";
        // The main sheet goes first with number 0 and prefix "m", and change orders follow in
        // document order, so the order list keeps that sequence.
        TakeOff(d, d.Main, main, "Estimate Quote", 0, "m", combine, order, ref matAct, ref matEst, ref matDone);
        decimal approvedAfter = 0;
        var changeOrders = new List<object>();
        var subs = new List<object>();
        TakeSubs(d, d.Main, 0, "Estimate Quote", subs);
        // Status keys are 1-based: the first change order's status is stored under co[1].status.
        for (int i = 0; i < d.ChangeOrders.Count; i++)
        {
            // Only accepted change orders count toward the job.
            if ((d.Get($"co[{i + 1}].status") ?? "") != "Accepted") continue;
            var co = EstimateCalculator.Calculate(d.ChangeOrders[i], lookup, tax);
            // Each accepted change order's cost (proposal price less profit) accumulates here and
            // is returned as coAddBack in the totals.
            approvedAfter += co.ProposalPrice - co.TotalProfit;
            // A missing or empty name falls back to "Change Order #n" with the same 1-based
            // number.
            string label = d.ChangeOrderNames.ElementAtOrDefault(i) is { Length: > 0 } name ? name : $"Change Order #{i + 1}";
            changeOrders.Add(new
            {
                no = i + 1, name = label,
                laborSub = Math.Round(co.LaborSub, 2), matSub = Math.Round(co.MatSub, 2),
                cost = Math.Round(co.ProposalPrice - co.TotalProfit, 2), proposalPrice = Math.Round(co.ProposalPrice, 2)
            });
            TakeSubs(d, d.ChangeOrders[i], i + 1, label, subs);
            // TakeOff receives the 1-based number and the 0-based index as its key text.
            TakeOff(d, d.ChangeOrders[i], co, label, i + 1, i.ToString(CultureInfo.InvariantCulture), combine, order, ref matAct, ref matEst, ref matDone);
        }
        // Extra materials come after all sheets, in the order ExtraIds gives: by stored added
        // time, then by id.
        foreach (var extraId in ExtraIds(d))
        {
            string p = $"mle.{extraId}.";
            // Each extra is read from its own mle.{id}. keys, with work-order keys under wo.{id}.;
            // the ordered quantity is used over the requested one when it exists.
            AddOrder(d, order, ref matAct, ref matEst, ref matDone,
                $"x|{extraId}", extraId, "", p, $"wo.{extraId}.", "Extra material", 0,
                (d.Get(p + "desc") ?? "").Trim(), Num(p + "ordered_qty") ?? Num(p + "qty"),
                (d.Get(p + "units") ?? "").Trim(), Num(p + "cost"), null, false, 0m, true,
                new { reason = d.Get(p + "reason"), note = d.Get(p + "note"), of = d.Get(p + "of"), at = d.Get(p + "at"),
                    by = d.Get(p + "by"), qty = Num(p + "qty"), rush = Num(p + "rush") });
            // A rush charge counts toward actual material only once the extra has both an ordered
            // quantity and an actual cost. It is rounded to cents first, so a rush of 12.348 adds
            // 12.35.
            if (Num(p + "ordered_qty") is not null && Num(p + "actual_cost") is not null && Num(p + "rush") is { } rush)
                matAct += Math.Round(rush, 2);
        }

        // Totals come from the main sheet alone, except coAddBack. Here proposal is the cost
        // (price less profit) and proposalPrice is the sell price. receive lists the MaterialCheck
        // keys for indices 0 to 10, eleven in all.
        return new { indicators = new { matAct, matEst, done = matDone }, order,
            qbo = QboLines(d, lookup).Select(x => new { key = x.Key, name = x.Name, amount = x.Amount, kind = x.Kind, status = x.Status }),
            lines, subs, changeOrders,
            totals = new { laborSub = main.LaborSub, matSub = main.MatSub, subs = main.SubsCost, mat = main.Misc.Sum(m => m.Cost ?? 0),
                tax = main.Tax, insurance = main.Bond + main.Contingency + main.Burden, subTotal = main.SubTotalJobCost,
                proposal = main.ProposalPrice - main.TotalProfit, proposalPrice = main.ProposalPrice, manDays = main.ManDays,
                profit = main.TotalProfit, profitPct = main.TotalProfitPct, ownProfit = main.OwnProfit, ownProfitPct = main.OwnProfitPct,
                checklistTotal = main.LaborTotal + main.MatTotal + main.MiscTotal,
                markup = d.Main.Mode == ProfitMode.Markup, coAddBack = approvedAfter },
            commission = JobCommission(d, lookup, tax, main),
            proposal,
            submitted = new { date = d.Get("wo.w.date"), truck = d.Get("wo.w.truck"), site = d.Get("wo.w.site"), pm = d.Get("wo.o.pm"), receive = Enumerable.Range(0, 11).Select(MaterialCheck.Key).ToArray() },
            ml = new { orderedBy = d.Get("ml.ordered_by"), combine = d.Get("ml.combine") == "1" },
            job = new { project = header.Project, location = header.Location, city = header.City,
                company = header.Company, contact = header.Contact, email = header.Email, phone = header.Phone,
                salesman = header.Salesman, projectNumber = header.ProjectNumber, jobStart = header.JobStart,
                inHouse = header.InHouseOrSubs, taxExempt = header.TaxExempt, prevailingWage = header.PrevailingWage, wage = d.Get("labor.wage"),
                companyAddress = client?.Address, companyCity = client?.City, companyPhone = client?.Phone, paymentTerms = client?.PaymentTerms,
                contacts = client?.Contacts.Where(c => !string.IsNullOrWhiteSpace(c.Email))
                    .Select(c => new { name = c.Name, title = c.Title, email = c.Email, main = c.Main }) } };
    }

    /// <summary>The lock, support and backup-test calls.</summary>
    private async Task<object> LockCall(string method, JsonElement a)
    {
        // Each case returns its own reply shape; a method with no case falls through to the
        // UserError after the switch.
        switch (method)
        {
            case "lock.status":
                // The demo answers with fixed data and never asks the server.
                if (Data.AppPaths.Demo) return DemoLockStatus();
                object? server = null; string? error = null;
                // The server is asked only when a lock is present, its key is ready and a license
                // client exists. Otherwise server and error both stay null and only the local
                // state goes back.
                if (Hub.HasLock && Hub.KeyReady && core.License != null)
                {
                    var r = await core.License.TeamAsync("lock/status", new Dictionary<string, object>());
                    // An "offline" error code becomes a plain message; any other failure passes
                    // the server's message through.
                    if (r.Ok) server = r.Data;
                    else error = r.ErrorCode == "offline" ? "Offline: the lock status shows when this PC is back online." : r.Message;
                }
                return new { server, error, local = Hub.LockLast, info = HubInfo() };
            case "lock.tickNow":
                // A null tick status reads as nothing more and zero handed.
                var st = await Hub.LockTick();
                return new { more = st?.More == true, handed = st?.Handed ?? 0, local = Hub.LockLast };
            case "lock.supportSend":
                return await SupportSend(a);
            case "lock.supportAccess":
                // Only the master account may turn support access on for the company.
                NeedMaster();
                // Only strings naming a known key area are kept, and null entries become empty
                // strings and are dropped. A missing or non-array "areas" gives an empty list.
                var areas = a.TryGetProperty("areas", out var l) && l.ValueKind == JsonValueKind.Array
                    ? l.EnumerateArray().Select(x => x.GetString() ?? "").Where(DataLock.KeyAreas.Contains).ToList()
                    : new List<string>();
                var r2 = await Gateway.TeamAsync("lock/support-access", new Dictionary<string, object>
                    { ["days"] = Arg<int>(a, "days"), ["areas"] = areas, ["why"] = S(a, "why") });
                return Reply(r2, false);
            case "lock.supportStop":
                NeedMaster();
                var r3 = await Gateway.TeamAsync("lock/support-stop", new Dictionary<string, object>());
                return Reply(r3, false);
            // Records the day the notice was seen, as MM/dd/yyyy in local time, then returns
            // refreshed hub info.
            case "lock.emNoticeSeen": core.Settings.Set("lock.emNotice", DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)); return HubInfo();
            // Snoozes the reprint reminder by storing a round-trip timestamp one day ahead.
            case "lock.reprintLater": core.Settings.Set("hub.reprintSnooze", DateTime.Now.AddDays(1).ToString("o", CultureInfo.InvariantCulture)); return HubInfo();
            case "backup.test": return await TestBackupFolders();
        }
        throw new UserError("Unknown action: " + method);
    }

    /// <summary>The lock status the demo shows: every engine ready.</summary>
    private static object DemoLockStatus() => new
    {
        demo = true,
        server = new
        {
            engines = new Dictionary<string, object>
            {
                ["qbo"] = new { ready = true, started = 412, failed = 0 },
                ["field"] = new { ready = true, started = 1286, failed = 0 },
                ["guest"] = new { ready = true, started = 6, failed = 0 },
                ["cal"] = new { ready = true, started = 4, failed = 0 },
                ["pay"] = new { ready = true, started = 9, failed = 0 },
                ["cover"] = new { ready = true, started = 2, failed = 0 }
            },
            updated = (object?)null,
            calls = Array.Empty<object>()
        },
        error = (string?)null,
        local = (object?)null
    };

    /// <summary>
    /// Sends the chosen QuickBooks or field-app reports to support through the licensing server.
    /// </summary>
    private async Task<object> SupportSend(JsonElement a)
    {
        if (Data.AppPaths.Demo) throw new UserError("The BidWise Demo doesn't send anything to BidWise support.");
        var kind = S(a, "kind");
        // Only the two kinds pass; a missing kind is refused with the same message.
        if (kind is not ("qbo" or "field")) throw new UserError("Pick what to send.");
        var items = new List<object>();

        if (kind == "qbo")
        {
            // Each ticked box adds one item, with a label, the route it is fetched from and that
            // route's arguments.
            if (a.Has("log")) await Attach(items, "QuickBooks sync log", "qbo/log", new Dictionary<string, object> { ["days"] = JfRecycleDays });
            string bidId = S(a, "bidId") ?? "";
            // The single-bid history needs both a bid id and the job box; without an id the box is
            // ignored.
            if (bidId.Length > 0 && a.Has("job")) await Attach(items, "QuickBooks link of bid " + S(a, "bidNo"), "qbo/history", new Dictionary<string, object> { ["bidId"] = bidId });
            if (a.Has("all")) await Attach(items, "All QuickBooks links", "qbo/rows", null);
        }
        else
        {
            if (a.Has("events")) await Attach(items, "Field app: what the phones sent", "field/events", null);
            if (a.Has("status")) await Attach(items, "Field app: crews, phones and jobs on the phones", "field/status", null);
        }
        // Nothing ticked, or only boxes of the other kind, leaves the list empty and is refused
        // before the send call.
        if (items.Count == 0) throw new UserError("Tick what to send to BidWise support first.");

        string title = S(a, "title") ?? "";
        // A blank title is sent as null.
        var r = await Gateway.TeamAsync("lock/support-send", new Dictionary<string, object>
            { ["kind"] = kind, ["title"] = title.Length > 0 ? title : null, ["items"] = items, ["note"] = S(a, "note") });
        return Reply(r, false);
    }

    /// <summary>
    /// Checks every folder the backup uses. The Drive link is tested by uploading a test file and
    /// moving it to the trash again.
    /// </summary>
    private async Task<object> TestBackupFolders()
    {
        var list = new List<FolderTest>();

        // The PC folder is created here only when it is missing and is the default Backups folder
        // under the app root; a custom path is tested as it stands. Creation errors are logged and
        // left for the test to report.
        string pc = Backup.PcFolder(core);
        if (!Directory.Exists(pc) && string.Equals(pc, Path.Combine(core.Paths.Root, "Backups"), StringComparison.OrdinalIgnoreCase))
            try { Directory.CreateDirectory(pc); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Debug(e, "PC backup folder"); }
        list.Add(TestFolder("PC folder", pc, null, 2));
        // In link mode the Drive link is tested; otherwise a configured cloud folder is. At most
        // one of the two is checked.
        if (Backup.LinkMode(core))
        {
            var t = Backup.Drive(core);
            // With no Drive token the link is reported as not working without trying an upload.
            if (t == null) list.Add(new("Google Drive folder link", core.Settings.Get("backup.driveLink") ?? "", false, "✕ Not working", "Paste the Drive folder link and press Sign in with Google, then Save settings."));
            else
            {
                // The test file name carries the machine name, so PCs testing the same folder
                // upload differently named files.
                string tmp = Path.Combine(Path.GetTempPath(), $"BidWise-test-{Environment.MachineName}.txt");
                try
                {
                    await File.WriteAllTextAsync(tmp, $"BidWise backup test {DateTime.Now.ToString("o", CultureInfo.InvariantCulture)}");
                    var drive = new GoogleDrive(t.Client);
                    string made = await drive.UploadAsync(t.RefreshToken, t.FolderId, tmp);
                    // The uploaded copy is trashed at once by the id the upload returned; success
                    // is recorded only after both steps pass.
                    await drive.TrashAsync(t.RefreshToken, made);
                    list.Add(new("Google Drive folder link", core.Settings.Get("backup.driveLink") ?? "", true, "✓ All Set", null));
                }
                catch (Exception e) when (e is not OutOfMemoryException) { list.Add(new("Google Drive folder link", core.Settings.Get("backup.driveLink") ?? "", false, "✕ Not working", "BidWise could not upload a test file (" + e.Message + "). Sign out and Sign in with Google again, and check the account can edit the folder.")); }
                finally { try { File.Delete(tmp); } catch (IOException) { } }
            }
        }
        else if (Backup.CloudFolder(core) is { } cloud)
            list.Add(TestFolder($"Cloud folder · {core.Settings.Get("backup.cloud")}", cloud, core.Settings.Get("backup.cloud"), 1));

        // The company copy folder is tested only for team use with a shared folder set.
        if (Hub.IsTeam && Hub.CompanyFolder is { } shared)
            list.Add(TestFolder("Company copy folder", shared, null, 1));

        // The time of the test and the names of the failed folders go into settings, and a clean
        // run stores null for the failures.
        int bad = list.Count(x => !x.Ok);
        core.Settings.Set("backup.testAt", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        core.Settings.Set("backup.testBad", bad == 0 ? null : string.Join(" · ", list.Where(x => !x.Ok).Select(x => x.Name)));
        return new { at = DateTime.Now.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture), ok = bad == 0,
            lines = list.Select(x => new { x.Name, x.Where, x.Ok, x.Text, x.Fix }) };
    }
}
