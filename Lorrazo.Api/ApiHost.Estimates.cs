using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Pdf;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// The estimate the estimator has open (est.*), the dashboard of his bids (dash.*) and the man-day
/// rate files (rates.*). An estimate travels to and from the page in the .lorrazo form (args.doc);
/// every write goes through <see cref="Save(EstimateDocument, string)"/>.
/// </summary>
public sealed partial class ApiHost
{
    private object? EstimateCall(string method, JsonElement a)
    {
        switch (method)
        {
            case "est.new":
                NeedEstimateEdit();
                return Out(core.NewEstimate());

            case "est.open":
            {
                var doc = core.Estimates.Load(Arg<Guid>(a, "id")) ?? throw new UserError("This bid is not on this PC any more.");
                AppCore.Pad(doc);
                return Out(doc);
            }

            case "est.list":
                return ListEstimates(core.Db);

            case "est.calc":
                // Works out the page's estimate without saving it, so no edit right is needed.
                return Out(Doc(a));

            case "est.save":
            {
                NeedEstimateEdit();
                // Limited Mode keeps Save As only: the bids made in the trial are not written over.
                if (core.Limited)
                    throw new UserError("Save is locked in Limited Mode. Save As keeps this estimate as a new bid; everything else unlocks when you register LORRAZO BidWise (About › License info).");
                var doc = Doc(a);
                NotReadOnly(doc.Id, "saved");
                // The page's summary wins. Without one it is "Created" for a bid not stored yet,
                // else "Saved".
                Save(doc, S(a, "summary") is { Length: > 0 } s ? s : core.Estimates.Row(doc.Id) is null ? "Created" : "Saved");
                return Out(doc);
            }

            case "est.saveAs":
            {
                NeedEstimateEdit();
                var doc = Doc(a);
                // The old bid number is read before CopyAsNew replaces it, for the change-log
                // line.
                var from = doc.Header.BidNumber;
                CopyAsNew(doc);
                Save(doc, string.IsNullOrWhiteSpace(from) ? "Created" : $"Saved as a new bid from {core.Initials}-{from}");
                return Out(doc);
            }

            // Saves the open estimate when it differs from its last save. A bid never saved yet,
            // and Limited Mode (where Save is locked), are left to the person.
            case "est.autosave":
            {
                // Every case autosave skips returns null rather than an error, because the person
                // did not ask for this write.
                if (!core.CanEditEstimate || core.Limited) return null;
                var doc = Doc(a);
                // A bid with no stored row, or one read-only on this PC, is skipped.
                if (core.Estimates.Load(doc.Id) is not { } stored || Hub.ReadOnlyWhy(doc.Id) != null) return null;
                // Nothing is written when the fields match the stored copy, so a new version is
                // made only for a real change.
                if (SameFields(stored, doc)) return null;
                Save(doc, "Autosaved");
                return Out(doc);
            }

            case "est.newSheet":
            {
                NeedEstimateEdit();
                var doc = Doc(a);
                // A kind of "alt" makes an alternate and any other value a change order. A name
                // that is blank after trimming takes the next number.
                NewSheet(doc, S(a, "kind") == "alt" ? "Alternate" : "Change Order", S(a, "name").Trim());
                return Out(doc);
            }

            case "est.duplicate":
                // DuplicateBid checks edit rights itself.
                return Out(DuplicateBid(Arg<Guid>(a, "id")));

            case "est.copySample":
            {
                NeedEstimateEdit();
                // The sample comes in as a new bid of this user, with a new id and number.
                var doc = CopyAsNew(EstimateDocument.Sample());
                AppCore.Pad(doc);
                return Out(doc);
            }

            case "est.import":
            {
                NeedEstimateEdit();
                var path = ui.OpenFile("Open an estimate",
                    "LORRAZO estimate, Excel or CSV (*.lorrazo;*.xlsx;*.csv)|*.lorrazo;*.xlsx;*.xlsm;*.csv|All files|*.*",
                    core.UserDir("Imports"));
                // A cancelled dialog answers null.
                return path is null ? null : ImportEstimate(path, S(a, "sheet"));
            }

            case "est.importPath":
            {
                NeedEstimateEdit();
                var path = S(a, "path");
                // A dropped path is checked again, since the file may have gone since the drop.
                if (path.Length == 0 || !File.Exists(path)) throw new UserError("That file is not there any more. Drop it again.");
                return ImportEstimate(path, S(a, "sheet"));
            }

            case "est.exportCsv":
            {
                var doc = Doc(a);
                var path = ui.SaveFile("Export CSV", "CSV (*.csv)|*.csv", $"{core.Initials}-{doc.Header.BidNumber}.csv", core.UserDir("Exports"));
                if (path is null) return null;
                // The CSV is written as UTF-8 with a byte-order mark.
                WriteOut(path, () => File.WriteAllText(path, CsvIo.Export(doc), new UTF8Encoding(true)));
                return path;
            }

            case "est.pdf":
                return QuotePdf(Doc(a), Arg<int>(a, "co"));

            case "est.lorrazoOut":
            {
                var doc = Doc(a);
                var path = ui.SaveFile("Save a copy of the estimate", "LORRAZO estimate (*.lorrazo)|*.lorrazo",
                    LorrazoFile.FileName(doc, core.Initials), core.UserDir("Exports"));
                if (path is null) return null;
                WriteOut(path, () => core.SaveLorrazoOut(doc, path));
                return path;
            }

            case "est.version":
                return Out(StoredVersion(Arg<Guid>(a, "id"), Arg<int>(a, "version")));
        }
        throw new UserError("Unknown request: " + method);
    }

    private object? DashCall(string method, JsonElement a)
    {
        switch (method)
        {
            case "dash.list":
                return DashList(a);

            case "dash.setStatus":
            {
                NeedEstimateEdit();
                var status = S(a, "status");
                var r = DashBid(Arg<Guid>(a, "id"));
                core.Estimates.SetStatus(r.Id, status, Arg<Dictionary<string, string>>(a, "outcome"));
                // The bid is read back after the change, so AfterSave gets the stored copy.
                AfterSave(core.Estimates.Load(r.Id)!);
                Log.Information("Estimate {Bid} status {Status}", r.BidNumber, status);
                return DashList(a);
            }

            case "dash.setCoStatus":
            {
                NeedEstimateEdit();
                var r = DashBid(Arg<Guid>(a, "id"));
                core.Estimates.SetCoStatus(r.Id, Arg<int>(a, "n"), S(a, "status"));
                AfterSave(core.Estimates.Load(r.Id)!);
                return DashList(a);
            }

            case "dash.ignore":
            {
                NeedEstimateEdit();
                var r = DashBid(Arg<Guid>(a, "id"));
                core.Estimates.SetIgnored(r.Id, Arg<bool>(a, "ignored"));
                // The bid number goes along when hiding a bid, and null when showing it again.
                Hub.QueueHide(r.Id, Arg<bool>(a, "ignored") ? r.BidNumber : null);
                return DashList(a);
            }

            case "dash.delete":
            {
                NeedEstimateEdit();
                var r = DashBid(Arg<Guid>(a, "id"));
                core.Estimates.Delete(r.Id);
                Log.Information("Estimate {Bid} deleted", r.BidNumber);
                return DashList(a);
            }

            case "dash.duplicate":
                // This answers with the list, not the copy.
                DuplicateBid(Arg<Guid>(a, "id"));
                return DashList(a);

            case "dash.exportCsv":
                return DashCsv(Arg<BidQuery>(a, "query") ?? new BidQuery());
        }
        throw new UserError("Unknown request: " + method);
    }

    private object? RatesCall(string method, JsonElement a)
    {
        switch (method)
        {
            // The set as the file the man-day rates page imports; "blank" leaves the quantities for someone to fill in.
            case "rates.export":
            {
                var set = S(a, "set") is { Length: > 0 } s ? s : AppCore.StandardRates;
                // Characters not allowed in file names are dropped from the set name, e.g. set
                // "A/B" suggests "Man Day Rates - AB.csv".
                var path = ui.SaveFile("Export Man Day Rates", "CSV (*.csv)|*.csv",
                    string.Concat(("Man Day Rates - " + set).Split(Path.GetInvalidFileNameChars())) + ".csv", core.UserDir("Exports"));
                if (path is null) return null;
                WriteOut(path, () => File.WriteAllText(path, ManDayRatesCsv.Export(set, core.ManDayRates(set), Arg<bool>(a, "blank")), new UTF8Encoding(true)));
                return path;
            }

            // Replaces a set with the rates of the file: the set asked for, else the one the file says it is from.
            case "rates.import":
            {
                NeedEdit();
                // A path arg that is not an existing file is ignored, and the dialog is shown
                // instead.
                var path = S(a, "path") is { Length: > 0 } p && File.Exists(p) ? p
                    : ui.OpenFile("Import Man Day Rates", "CSV (*.csv)|*.csv|All files|*.*", core.UserDir("Imports"));
                if (path is null) return null;
                string? from;
                List<ManDayRate> rates;
                // A parse refusal and a locked file both come back as the person's message.
                try { (from, rates) = ManDayRatesCsv.Import(CsvIo.Parse(File.ReadAllText(path))); }
                catch (InvalidOperationException e) { throw new UserError(e.Message); }
                catch (IOException) { throw new UserError(Path.GetFileName(path) + " is open in another program (Excel?). Close it and try again."); }
                // An empty file is refused, so a set is never replaced by no rates.
                if (rates.Count == 0) throw new UserError(Path.GetFileName(path) + " has no rates in it (a description and a QTY per Man Day above 0).");
                // The set asked for wins, then the set the file names, then the standard set.
                var set = S(a, "set") is { Length: > 0 } s ? s : from ?? AppCore.StandardRates;
                core.SaveManDayRates(rates, set);
                Log.Information("Man-day rates {Set}: {Count} imported from {File}", set, rates.Count, Path.GetFileName(path));
                return new { set, count = rates.Count, sets = core.ManDayRateSets() };
            }

            // The sets an estimate picks from (mdr.set), with the rates of the set asked for.
            case "rates.list":
            {
                var set = S(a, "set") is { Length: > 0 } s ? s : AppCore.StandardRates;
                return new { set, rates = core.ManDayRates(set), sets = core.ManDayRateSets() };
            }

            case "rates.delete":
            {
                NeedEdit();
                // Edit rights are checked first, so a read-only PC gives its reason before the
                // admin message.
                NeedAdmin();
                // A refusal from the store comes back as the person's message.
                try { core.DeleteManDayRateSet(S(a, "set")); }
                catch (InvalidOperationException e) { throw new UserError(e.Message); }
                return new { sets = core.ManDayRateSets() };
            }

            // The company's labour rates (Company Setup).
            case "rates.labor":
                return core.CompanyLaborRates();

            case "rates.laborSave":
                NeedEdit();
                NeedAdmin();
                // Missing rates write back the current ones, leaving them as they were.
                core.SaveCompanyLaborRates(Arg<Lorrazo.Calc.LaborRates>(a, "rates") ?? core.CompanyLaborRates());
                return core.CompanyLaborRates();
        }
        throw new UserError("Unknown request: " + method);
    }

    // ---------------------------------------------------------- estimates

    /// <summary>Refuses a change to a bid that is read-only on this PC (handed over, or another account's).</summary>
    private void NotReadOnly(Guid id, string what)
    {
        // The reason's trailing full stop is dropped before the rest is joined on, e.g. "Locked."
        // becomes "Locked, so it can't be saved on this PC."
        if (Hub.ReadOnlyWhy(id) is { } why) throw new UserError(why.TrimEnd('.') + ", so it can't be " + what + " on this PC.");
    }

    /// <summary>True when the two estimates hold the same fields.</summary>
    private static bool SameFields(EstimateDocument x, EstimateDocument y)
    {
        var a = FieldMap.ToFields(x);
        var b = FieldMap.ToFields(y);
        // Equal counts and every key holding the same value mean the same fields, whatever their
        // order.
        return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);
    }

    /// <summary>Adds a blank change order or alternate with the company's defaults, named the next of its kind
    /// unless a name is given.</summary>
    private void NewSheet(EstimateDocument d, string kind, string name)
    {
        if (name.Length == 0)
        {
            // Only names of the same kind count, e.g. "Change Order #2" and "change order # 5"
            // make the next one "Change Order #6". With none the new sheet is #1. Change orders
            // and alternates are numbered apart.
            var taken = d.ChangeOrderNames
                .Select(n => Regex.Match(n, "^\\s*" + kind + "\\s*#\\s*(\\d+)", RegexOptions.IgnoreCase))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            name = $"{kind} #{taken.DefaultIfEmpty(0).Max() + 1}";
        }
        // A new sheet takes the main sheet's mode.
        var sheet = new EstimateSheet { Mode = d.Main.Mode };
        core.ApplyDefaults(sheet);
        // The sheet and its name are added together, so index n of ChangeOrders keeps its name at
        // index n of ChangeOrderNames.
        d.ChangeOrders.Add(sheet);
        d.ChangeOrderNames.Add(name);
        AppCore.Pad(d);
    }

    /// <summary>A stored bid copied as a new draft of the signed-in user (new number, no payments), with its file.</summary>
    private EstimateDocument DuplicateBid(Guid id)
    {
        NeedEstimateEdit();
        // The row is checked first, so a missing bid gets the person's message.
        if (core.Estimates.Row(id) is null) throw new UserError("This bid is not on this PC any more.");
        var copy = core.Estimates.Duplicate(id, Me.Id, Me.Username);
        core.SaveLorrazo(copy, core.LorrazoPath(copy));
        AfterSave(copy);
        AppCore.Pad(copy);
        return copy;
    }

    /// <summary>
    /// Brings in an estimate file: a .lorrazo, a LORRAZO Excel workbook (<paramref name="sheet"/> names its
    /// estimate tab when it has no data tab) or an estimate CSV. A bid already on this PC comes in as a copy
    /// with a new number.
    /// </summary>
    private object ImportEstimate(string path, string sheet)
    {
        var file = Path.GetFileName(path);
        EstimateDocument doc;
        try
        {
            // Extensions compare without case. The UserError for any other extension passes
            // through the catches below, which take only IOException and read errors.
            doc = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".lorrazo" => core.LoadLorrazo(path),
                ".xlsx" or ".xlsm" => WorkbookImporter.Import(path, sheet.Length > 0 ? sheet : "Estimate Quote"),
                ".csv" => CsvIo.Import(File.ReadAllText(path, Encoding.UTF8)),
                _ => throw new UserError("Pick a LORRAZO estimate (.lorrazo), a LORRAZO Excel workbook (.xlsx) or an estimate CSV."),
            };
        }
        catch (IOException) { throw new UserError(file + " is open in another program (Excel?). Close it and try again."); }
        catch (Exception e) when (e is JsonException or InvalidDataException or FormatException)
        {
            Log.Warning(e, "Estimate import of {File}", file);
            throw new UserError(file + " could not be read: " + e.Message);
        }
        doc.IsSample = false;
        // The file becomes a new bid when its id is already stored here, when it has no bid
        // number, or when this user already has a bid with that number. That way an import never
        // writes over a stored bid.
        if (core.Estimates.Row(doc.Id) is not null || string.IsNullOrWhiteSpace(doc.Header.BidNumber)
            || core.Db.Estimates.Any(e => e.OwnerId == Me.Id && e.BidNumber == doc.Header.BidNumber)) CopyAsNew(doc);
        AppCore.Pad(doc);
        Save(doc, "Imported from " + file);
        return Out(doc);
    }

    /// <summary>
    /// The PDF quote of the main sheet (<paramref name="co"/> 0) or of change order <paramref name="co"/>, written to the
    /// user's PDF folder for the preview and Email PDF. Returns its path.
    /// </summary>
    private string QuotePdf(EstimateDocument d, int co)
    {
        // co counts change orders from 1. A co past the last change order throws and comes back as
        // a plain error.
        var sheet = co == 0 ? d.Main : d.ChangeOrders[co - 1];
        // A change order with no name at that index is titled "Change Order #n".
        var title = co == 0 ? "Estimate Quote" : d.ChangeOrderNames.ElementAtOrDefault(co - 1) ?? $"Change Order #{co}";
        var name = $"{core.Initials}-{d.Header.BidNumber}{(co == 0 ? "" : EstimateStore.CoSuffix(d, co))}.pdf";
        // Characters not allowed in a file name are dropped, not replaced.
        var path = Path.Combine(core.UserDir("PDF"), string.Concat(name.Split(Path.GetInvalidFileNameChars())));
        // EstimatePdf is set up through static members, so these are set again before every quote.
        EstimatePdf.Sample = IsDemo;
        EstimatePdf.Names = [core.Settings.BondName, core.Settings.ContingencyName, core.Settings.BurdenName];
        WriteOut(path, () => EstimatePdf.Save(d, sheet, title, core.Settings.CompanyName, path, core.Initials));
        return path;
    }

    /// <summary>An earlier saved version of a bid, read from the .lorrazo file that save wrote.</summary>
    private EstimateDocument StoredVersion(Guid id, int version)
    {
        var doc = core.Estimates.Load(id) ?? throw new UserError("This bid is not on this PC any more.");
        // The current version comes straight from the store.
        if (version == doc.Version) return doc;
        // The last change-log entry of that version that has a file name wins.
        var entry = doc.ChangeLog.LastOrDefault(c => c.Version == version && !string.IsNullOrEmpty(c.FileName))
            ?? throw new UserError($"Version v{version:00} of this bid was not saved on this PC.");
        // The file is looked for in the folder of the user who saved that version, or the
        // signed-in user's when the entry names none.
        var path = Path.Combine(core.Paths.UserSub(entry.Username ?? Me.Username, "Estimates"), entry.FileName!);
        if (!File.Exists(path)) throw new UserError($"The file of version v{version:00} ({entry.FileName}) is not on this PC any more.");
        var old = core.LoadLorrazo(path);
        AppCore.Pad(old);
        return old;
    }

    /// <summary>Writes a file the person asked for; a file held open by another program is their error.</summary>
    private static void WriteOut(string path, Action write)
    {
        // Only IOException becomes the person's message. Other failures, such as denied access,
        // reach the general handler.
        try { write(); }
        catch (IOException) { throw new UserError(Path.GetFileName(path) + " is open in another program. Close it and try again."); }
    }

    // ---------------------------------------------------------- dashboard

    /// <summary>One of the signed-in user's bids, for a change from the dashboard.</summary>
    private EstimateRow DashBid(Guid id)
    {
        var r = MyEstimate(id);
        NotReadOnly(id, "changed");
        return r;
    }

    /// <summary>
    /// The dashboard: a page of the user's bids (args.query: search, status, salesman, from, to, includeIgnored,
    /// sort, desc, page, pageSize) as report rows, and the outcome and award reports of all his bids.
    /// </summary>
    private object DashList(JsonElement a)
    {
        var me = Me;
        var page = core.Estimates.Query(me.Id, Arg<BidQuery>(a, "query") ?? new BidQuery());
        // The outcome and award reports use all of the user's bids, not the filtered page.
        var all = core.Estimates.AllFor(me.Id);
        var rows = ReportRows(page.Rows);
        var outcomes = new OutcomeRows
        {
            me = me,
            fields = core.Estimates.Fields(all.Select(e => e.Id), EstimateStore.OutcomeKeys),
            paidOf = PaidOf(all.Select(e => e.Id)),
        };
        // The award rows reuse the outcome fields read above.
        var awards = new AwardRows { me = me, fields = outcomes.fields };
        return new
        {
            rows = page.Rows.Select(rows.ReportRow).ToList(),
            total = page.Total,
            outcomes = all.Where(e => e.Status is "Won" or "Lost").Select(outcomes.Row).ToList(),
            awards = all.Where(e => e.Status == "Won").Select(awards.Row).ToList(),
            statuses = EstimateStore.Statuses,
            salesmen = core.Estimates.Salesmen(me.Id),
        };
    }

    /// <summary>What the report rows of these bids read, gathered once for the list.</summary>
    private ReportData ReportRows(List<EstimateRow> list)
    {
        var ids = list.Select(e => e.Id).ToList();
        return new ReportData
        {
            me = Me,
            host = this,
            fields = core.Estimates.Fields(ids, "gc.email", EstimateStore.SentKey, "bid.award.amount", "jn.list"),
            paidOf = PaidOf(ids),
            paysOf = PaysOf(ids),
            outcomes = core.Estimates.Fields(ids, EstimateStore.OutcomeKeys),
            cos = list
                .SelectMany(e => core.Estimates.Load(e.Id) is { } d ? EstimateStore.Cos(d).Select(c => (e.Id, c)) : [])
                .ToLookup(x => x.Id, x => x.c),
        };
    }

    /// <summary>The dashboard's bids (the whole list the query finds, not one page) as a CSV the person saves.</summary>
    private object? DashCsv(BidQuery q)
    {
        // Page 1 with int.MaxValue rows takes the whole filtered list. This changes q itself.
        q.Page = 1;
        q.PageSize = int.MaxValue;
        var list = core.Estimates.Query(Me.Id, q).Rows;
        var path = ui.SaveFile("Export Excel / CSV", "CSV for Excel (*.csv)|*.csv", $"Estimates {DateTime.Today:yyyy-MM-dd}.csv", core.UserDir("Exports"));
        if (path is null) return null;
        WriteOut(path, () => File.WriteAllText(path, CsvText(EstimatesSheet(list, "Estimates")), new UTF8Encoding(true)));
        return path;
    }
}
