/*
 * Runs estimates through the page's public calls: create, save, save as, open, calc, PDF quote,
 * templates, rate sets, dashboard status, and .lorrazo and CSV round trips. IAsyncLifetime gives
 * each test a fresh signed-in TestApp and disposes it afterward. Most tests start from
 * NewWithTwoLines, whose hand-set percentages fix the proposal price at 736.00, and every path is
 * checked against that. Documents go out through Sent and come back through DocOf, both imported
 * from TestApp.
 */
using System.Text.Json;
using Lorrazo.Api;
using Lorrazo.Contracts;
using Lorrazo.Data;
using UglyToad.PdfPig;
using Xunit;
using static Lorrazo.Tests.TestApp;

namespace Lorrazo.Tests;

/// <summary>Estimates, their PDF quote, templates and the dashboard, each through the public entry.</summary>
public sealed class EstimateTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync. xUnit builds a new class instance per test, so no app is shared
    /// between tests.
    /// </summary>
    private TestApp app = null!;

    public async Task InitializeAsync() => app = await TestApp.SignedIn();

    public Task DisposeAsync()
    {
        app.Dispose();
        return Task.CompletedTask;
    }

    private Task<JsonElement> Call(string method, object? args = null) => app.Call(method, args);

    /// <summary>
    /// Reads the proposal price from the main sheet's result, the reply shape returned by est.save,
    /// est.calc and est.importPath.
    /// </summary>
    private static decimal Proposal(JsonElement reply) => reply.GetProperty("main").GetProperty("result").GetProperty("proposalPrice").GetDecimal();

    /// <summary>
    /// A new estimate with two lines and the percentages set by hand: carpet 100 sf at $2 material and $1 labor,
    /// and LVT 50 sf at $4 material (20% margin) and $3 labor. Lines 300 + 400, tax 8% of $450 material = 36.
    /// </summary>
    private async Task<EstimateDocument> NewWithTwoLines(string project)
    {
        // The main sheet from est.new must already have at least two line rows, which are
        // overwritten in place below.
        var d = DocOf(await Call("est.new"));
        d.Header.Project = project;
        d.Header.Company = "Harbor Builders";
        var s = d.Main;
        (s.TaxPct, s.BondPct, s.ContingencyPct, s.BurdenPct, s.IncludeLaborTax) = (8m, 0m, 0m, 0m, false);
        // Carpet's MatGp and LaborGp keep their defaults, which the summary's 300 for this line
        // shows are priced at cost.
        s.Lines[0] = new LineItem { Description = "CPT-1 Carpet tile", Qty = 100, Units = "sf", MatCost = 2, LaborCost = 1 };
        s.Lines[1] = new LineItem { Description = "LVT-1 Vinyl plank", Qty = 50, Units = "sf", MatCost = 4, MatGp = 20, LaborCost = 3 };
        return d;
    }

    /// <summary>
    /// Traced: carpet is 200 material plus 100 labor. LVT material is 200 / 0.80 = 250, plus 150
    /// labor. That gives 700 in lines, plus 36 tax on 450 material, for 736.00.
    /// </summary>
    private const decimal Expected = 736.00m;

    [Fact]
    public async Task Two_line_estimate_saved_opens_with_its_total_and_its_pdf_quote_holds_it()
    {
        var d = await NewWithTwoLines("Maple Court Clinic");
        // The save reply carries both the stored document and its calculated result.
        var saved = await Call("est.save", new { doc = Sent(d) });
        Assert.Equal(Expected, Proposal(saved));
        // The page sends the estimate back as it came: that is version 2, kept in its .lorrazo file.
        var again = await Call("est.save", new { doc = saved.GetProperty("doc") });
        Assert.Equal(2, again.GetProperty("doc").GetProperty("version").GetInt32());
        // Saving twice keeps one database row, at version 2, rather than adding a second estimate.
        Assert.Equal(2, Assert.Single(app.Core.Db.Estimates.ToList()).Version);
        // The .lorrazo file is found through the path the core derives from the stored record.
        Assert.True(File.Exists(app.Core.LorrazoPath(app.Core.Estimates.Load(d.Id)!)));

        var opened = await Call("est.open", new { id = d.Id });
        var doc = DocOf(opened);
        // The bid number assigned at est.new is unchanged by the two saves.
        Assert.Equal(d.Header.BidNumber, doc.Header.BidNumber);
        // Empty rows are skipped, leaving only the two described lines, in order.
        Assert.Equal(["CPT-1 Carpet tile", "LVT-1 Vinyl plank"], doc.Main.Lines.Where(l => !l.IsEmpty).Select(l => l.Description));
        // Recalculating the reopened document gives the same total, so nothing the total depends
        // on is lost in storage.
        Assert.Equal(Expected, Proposal(await Call("est.calc", new { doc = Sent(doc) })));

        var path = (await Call("est.pdf", new { doc = Sent(doc) })).GetString()!;
        using var pdf = PdfDocument.Open(path);
        // Page text is joined with all whitespace removed because PdfPig may space the extracted
        // words differently; that is why the project name is matched without spaces.
        var text = string.Concat(pdf.GetPages().Select(p => p.Text).SelectMany(t => t.Where(c => !char.IsWhiteSpace(c))));
        Assert.Contains("$736.00", text);
        Assert.Contains("MapleCourtClinic", text);
        // The quote shows the bid number with a PL- prefix.
        Assert.Contains("PL-" + doc.Header.BidNumber, text);
    }

    [Fact]
    public async Task Save_as_makes_a_second_bid_and_the_dashboard_lists_both_and_their_status()
    {
        var d = await NewWithTwoLines("Harbor Office");
        var first = DocOf(await Call("est.save", new { doc = Sent(d) }));
        // saveAs returns a new document with its own id and bid number, and the first stays
        // stored.
        var second = DocOf(await Call("est.saveAs", new { doc = Sent(first) }));
        Assert.NotEqual(first.Id, second.Id);
        Assert.NotEqual(first.Header.BidNumber, second.Header.BidNumber);

        // An empty query lists every estimate.
        var list = await Call("dash.list", new { query = new { } });
        Assert.Equal(2, list.GetProperty("total").GetInt32());
        var numbers = list.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("number").GetString()).ToList();
        Assert.Contains("PL-" + first.Header.BidNumber, numbers);
        Assert.Contains("PL-" + second.Header.BidNumber, numbers);
        // Both bids carry the same lines, so both show the same amount.
        Assert.All(list.GetProperty("rows").EnumerateArray(), r => Assert.Equal(Expected, r.GetProperty("amount").GetDecimal()));

        // Outcome fields are keyed by dotted names; the award text 700 comes back as the row's
        // numeric award.
        var after = await Call("dash.setStatus", new { id = second.Id, status = "Won", outcome = new Dictionary<string, string> { ["bid.award.amount"] = "700" } });
        var row = after.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("id").GetGuid() == second.Id);
        Assert.Equal("Won", row.GetProperty("status").GetString());
        Assert.Equal(700m, row.GetProperty("award").GetDecimal());
        // The status change touches only the named bid, and the other stays Draft.
        Assert.Equal("Draft", after.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("id").GetGuid() == first.Id).GetProperty("status").GetString());
        // outcomes holds only bids with a recorded outcome, here the won one.
        Assert.Equal(second.Id, after.GetProperty("outcomes").EnumerateArray().Single().GetProperty("id").GetGuid());

        // The open bid, not the won one, stays on the bid calendar and the follow-up list.
        Assert.Equal(first.Id, (await Call("job.calBids")).EnumerateArray().Single().GetProperty("id").GetGuid());
        Assert.Equal(first.Id, (await Call("bb.followUps")).GetProperty("bids").EnumerateArray().Single().GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Templates_built_in_open_with_their_results_and_one_saved_then_used_carries_its_lines()
    {
        // The built-in standard template comes with its field map, a calculated main result, and
        // four rows each of cos and accepted.
        var standard = await Call("tpl.get", new { id = "standard" });
        Assert.True(standard.GetProperty("doc").TryGetProperty("fields", out _));
        Assert.Equal(JsonValueKind.Object, standard.GetProperty("main").GetProperty("result").ValueKind);
        Assert.Equal(4, standard.GetProperty("cos").GetArrayLength());
        Assert.Equal(4, standard.GetProperty("accepted").GetArrayLength());

        var d = await NewWithTwoLines("Template source");
        // tpl.save stores the estimate's contents under a name and returns the template's string
        // id.
        var id = (await Call("tpl.save", new { doc = Sent(d), name = "Two floors" })).GetProperty("id").GetString();
        // Its exported file imports again, beside it under a new name.
        var file = Path.Combine(app.Dir, "Two floors.cfetemplate");
        // The export writes to the queued save path, and the import reads the queued picked file,
        // both supplied by the fake UI.
        app.Ui.SavePaths.Enqueue(file);
        await Call("tpl.export", new { id });
        app.Ui.PickedFiles.Enqueue(file);
        // Importing beside a template of the same name adds (2) to the name instead of replacing
        // it.
        Assert.Equal("Two floors (2)", (await Call("tpl.import")).GetProperty("name").GetString());

        // tpl.copy starts a new estimate from the template, with an id of its own.
        var fresh = DocOf(await Call("tpl.copy", new { id }));
        Assert.NotEqual(d.Id, fresh.Id);
        var saved = await Call("est.save", new { doc = Sent(fresh) });

        // The lines stored in the template come back on the estimate made from it.
        var opened = DocOf(await Call("est.open", new { id = fresh.Id }));
        Assert.Equal(["CPT-1 Carpet tile", "LVT-1 Vinyl plank"], opened.Main.Lines.Where(l => !l.IsEmpty).Select(l => l.Description));
        Assert.Equal(Expected, Proposal(saved));
    }

    [Fact]
    public async Task Man_day_rate_sets_list_and_delete_and_the_company_labor_rates_are_saved()
    {
        var file = Path.Combine(app.Dir, "spec.csv");
        // The one-rate CSV is written by the exporter itself, so the import reads exactly the
        // layout the exporter produces.
        File.WriteAllText(file, ManDayRatesCsv.Export("Spec Supply", [new ManDayRate("Install LVT", 500m, "SF")], false));
        await Call("rates.import", new { path = file });

        var list = await Call("rates.list", new { set = "Spec Supply" });
        Assert.Equal("Install LVT", Assert.Single(list.GetProperty("rates").EnumerateArray()).GetProperty("laborDescription").GetString());
        // Standard Rates is listed first, then the imported set under the name written into the
        // file.
        Assert.Equal([AppCore.StandardRates, "Spec Supply"], list.GetProperty("sets").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        // Deleting the imported set leaves only Standard Rates.
        Assert.Single((await Call("rates.delete", new { set = "Spec Supply" })).GetProperty("sets").EnumerateArray());
        Assert.Equal("Standard Rates cannot be deleted.", Error(await app.Reply("rates.delete", new { set = AppCore.StandardRates })));

        // Labor rates are saved as a LaborRates object and read back with camel-case property
        // names.
        await Call("rates.laborSave", new { rates = new Lorrazo.Calc.LaborRates { SubStandard = 72, HoursPerDay = 10 } });
        var labor = await Call("rates.labor");
        Assert.Equal(72m, labor.GetProperty("subStandard").GetDecimal());
        Assert.Equal(10m, labor.GetProperty("hoursPerDay").GetDecimal());
    }

    [Fact]
    public async Task Estimate_out_to_a_lorrazo_file_and_imported_again_comes_back_the_same()
    {
        var sent = await NewWithTwoLines("Round Trip Dental");
        // The empty middle note checks that the round trip keeps blanks and their order.
        sent.Main.ProjectNotes = ["Night work only", "", "Floor prep by others"];
        var d = DocOf(await Call("est.save", new { doc = Sent(sent) }));
        var file = Path.Combine(app.Dir, "round-trip.lorrazo");
        app.Ui.SavePaths.Enqueue(file);
        // est.lorrazoOut writes to the queued path and returns that path.
        Assert.Equal(file, (await Call("est.lorrazoOut", new { doc = Sent(d) })).GetString());

        // Deleting the estimate first means the import below must recreate it rather than match a
        // stored copy.
        await Call("dash.delete", new { id = d.Id });
        Assert.Equal(0, (await Call("dash.list", new { query = new { } })).GetProperty("total").GetInt32());

        var back = await Call("est.importPath", new { path = file });
        var doc = DocOf(back);
        // A .lorrazo import restores the same id and bid number rather than making a new bid.
        Assert.Equal(d.Id, doc.Id);
        Assert.Equal(d.Header.BidNumber, doc.Header.BidNumber);
        Assert.Equal(d.Header.Project, doc.Header.Project);
        // Line fields are compared by key in ordinal order, so the documents match only if every
        // line[ field and value is the same.
        static List<KeyValuePair<string, string>> Lines(EstimateDocument x) =>
            FieldMap.ToFields(x).Where(f => f.Key.StartsWith("line[")).OrderBy(f => f.Key, StringComparer.Ordinal).ToList();
        Assert.Equal(Lines(d), Lines(doc));
        Assert.Equal(["Night work only", "", "Floor prep by others"], doc.Main.ProjectNotes);
        Assert.Equal(Expected, Proposal(back));
        // The import stores the estimate again, so the dashboard counts one.
        Assert.Equal(1, (await Call("dash.list", new { query = new { } })).GetProperty("total").GetInt32());

        // Its CSV brought in again is a new bid: the first keeps its number and its saved file.
        var csv = Path.Combine(app.Dir, "round-trip.csv");
        app.Ui.SavePaths.Enqueue(csv);
        await Call("est.exportCsv", new { doc = Sent(doc) });
        Assert.NotEqual(d.Header.BidNumber, DocOf(await Call("est.importPath", new { path = csv })).Header.BidNumber);
        // The stored record's .lorrazo file still holds the first id, so the CSV import wrote
        // elsewhere.
        Assert.Equal(d.Id, app.Core.LoadLorrazo(app.Core.LorrazoPath(app.Core.Estimates.Load(d.Id)!)).Id);
    }
}
