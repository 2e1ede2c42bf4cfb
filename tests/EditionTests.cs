using System.Text.Json;
using Lorrazo.Api;
using Lorrazo.Data;
using Lorrazo.Stubs;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>
/// The tests that switch the program's edition (<see cref="AppPaths.Demo"/>, <see cref="AppPaths.Sales"/>,
/// both static): they run one at a time, apart from every other test.
/// </summary>
[CollectionDefinition(nameof(EditionCollection), DisableParallelization = true)]
public sealed class EditionCollection { }

/// <summary>
/// The demo (its sample company, what it switches off) and the BidWise Sales edition (leads, calendar
/// invites, the commission lock), each through the public entry.
/// </summary>
[Collection(nameof(EditionCollection))]
public sealed class EditionTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so these hold the static values as they were
    /// before this test.
    /// </summary>
    private readonly bool demoWas = AppPaths.Demo;
    private readonly string? wingWas = AppPaths.Wing;
    private readonly List<TestApp> apps = [];

    public void Dispose()
    {
        // The apps are disposed first, then the static edition flags are put back for the tests
        // that follow.
        foreach (var app in apps) app.Dispose();
        AppPaths.Demo = demoWas;
        AppPaths.Wing = wingWas;
    }

    /// <summary>A new app in the demo, its demo.json in its own folder and no tracker to reach.</summary>
    private TestApp Demo()
    {
        AppPaths.Demo = true;
        AppPaths.Wing = null;
        var app = new TestApp();
        apps.Add(app);
        // The demo licence reads its state from this app's own folder, so tests do not share a
        // demo.json.
        app.Core.License = new DemoLicense(DemoState.Load(app.Dir));
        return app;
    }

    /// <summary>A new app in BidWise Sales, its first user signed in.</summary>
    private async Task<TestApp> Sales()
    {
        // The demo flag is cleared along with setting Sales, because a demo left on would change
        // what the entry allows.
        AppPaths.Demo = false;
        AppPaths.Sales = true;
        var app = await TestApp.SignedIn();
        apps.Add(app);
        return app;
    }

    [Fact]
    public async Task Demo_reset_seeds_the_sample_company_and_the_dashboard_lists_its_estimates()
    {
        var app = Demo();
        var started = await app.Call("demo.start", new { name = "Sam Ortiz", company = "Ortiz Floors", email = "sam@example.com", code = "123456" });
        // After the demo starts, the signed-in user is "demo" whatever name was typed.
        Assert.Equal("demo", started.GetProperty("user").GetProperty("username").GetString());
        var seeded = await app.Call("dash.list");
        var count = seeded.GetProperty("total").GetInt32();
        // Only a lower bound is checked, so the sample set can grow without breaking this test.
        Assert.True(count > 5, $"{count} sample estimates");

        // Someone works in the demo: a sample estimate goes, the company is renamed.
        var first = seeded.GetProperty("rows")[0];
        await app.Call("dash.delete", new { id = first.GetProperty("id").GetGuid() });
        Assert.Equal(count - 1, (await app.Call("dash.list")).GetProperty("total").GetInt32());
        // The rename goes straight to settings, so the reset has to undo a change that never
        // passed through the entry.
        app.Core.Settings.Set("company.name", "Renamed");

        var reset = await app.Call("demo.reset");
        // The reset puts back the seed's company name and its full set of estimates.
        Assert.Equal(DemoSeed.CompanyName, reset.GetProperty("companyName").GetString());
        var list = await app.Call("dash.list");
        Assert.Equal(count, list.GetProperty("total").GetInt32());
        // The deleted sample estimate is back, found by its project name.
        Assert.Contains(list.GetProperty("rows").EnumerateArray(), r => r.GetProperty("project").GetString() == first.GetProperty("project").GetString());
        // The reset leaves the demo user signed in.
        Assert.Equal("demo", app.Core.User?.Username);
    }

    [Fact]
    public async Task Demo_refuses_a_switched_off_method_with_its_demo_wording()
    {
        var app = Demo();
        var reply = await app.Reply("backup.now");
        // The refusal text is built by DemoMode.Off from the feature's name.
        Assert.Equal(DemoMode.Off("Backups"), TestApp.Error(reply));
        Assert.Contains("turned off in the LORRAZO BidWise demo", TestApp.Error(reply));

        // The Sales half of the list and the demo's screen name what they switched off, for the page's demo box.
        var ics = await app.Reply("sl.icsSave", new { events = new[] { new { title = "Walk", date = "2031-05-02" } } });
        Assert.Equal(DemoMode.Off("Adding dates to your calendar"), TestApp.Error(ics));
        // Besides the error, the reply carries the feature's name in "demoOff" for the page to
        // show.
        Assert.Equal("Adding dates to your calendar", ics.GetProperty("demoOff").GetString());
        var export = await app.Reply("settings.export");
        Assert.Equal(DemoMode.Off("Exporting files"), TestApp.Error(export));
        Assert.Equal("Exporting files", export.GetProperty("demoOff").GetString());
    }

    [Fact]
    public async Task Demo_key_and_uninstall_mark_go_to_the_licence_server_and_run_to_its_refusal()
    {
        // This server refuses every request and keeps a list of the ones it received.
        using var server = new RefusingLicenseServer();
        var app = Demo();
        var state = ((DemoLicense)app.Core.License!).State;
        // Built on the same state object, so the test can see that Registered stays false.
        var license = new DemoLicense(state, new HttpClient(), server.Url);
        app.Core.License = license;

        var key = await app.Reply("demo.sendKey", new { name = "Sam Ortiz", company = "Ortiz Floors", email = "sam@example.com" });
        // A refusal from the server is shown with the same no-connection wording as having no
        // internet.
        Assert.Equal("BidWise Demo could not reach the internet to email your key. Check the connection and try again.", TestApp.Error(key));
        // The developer key still goes to the server to be confirmed, and it fails there the same
        // way.
        var start = await app.Reply("demo.start", new { name = "Sam Ortiz", company = "Ortiz Floors", email = "sam@example.com", code = DemoLicense.DevKey });
        Assert.Equal(TestApp.Error(key), TestApp.Error(start));
        Assert.False(state.Registered);

        // Program's --uninstalled path: the mark goes to the same server.
        Assert.Equal("HTTP 403", await license.UninstalledAsync(state));
        // Exactly these three requests are made, in this order.
        Assert.Equal(["POST /v1/demo/code", "POST /v1/demo/confirm", "POST /v1/demo/uninstalled"], server.Requests.ToArray());
    }

    [Fact]
    public async Task Demo_runs_30_days_and_the_trackers_extra_days_then_turns_read_only()
    {
        var app = Demo();
        var state = ((DemoLicense)app.Core.License!).State;
        // Starting exactly DaysLimit days ago leaves 0 days, and that already counts as expired.
        state.Started = DemoMode.Today.AddDays(-DemoMode.DaysLimit).ToString("yyyy-MM-dd");
        var info = await app.Call("demo.state");
        Assert.True(info.GetProperty("expired").GetBoolean());
        Assert.Equal(0, info.GetProperty("daysLeft").GetInt32());
        // Once expired, the heartbeat refuses edits, which makes the demo read-only.
        Assert.False((await app.Call("license.heartbeat")).GetProperty("canEdit").GetBoolean());

        // Extra days extend the limit: 30 + 5 = 35 days, with 5 left.
        state.ExtraDays = 5;
        info = await app.Call("demo.state");
        Assert.False(info.GetProperty("expired").GetBoolean());
        Assert.Equal(5, info.GetProperty("daysLeft").GetInt32());
        Assert.Equal(35, info.GetProperty("days").GetInt32());
        Assert.True((await app.Call("license.heartbeat")).GetProperty("canEdit").GetBoolean());
    }

    [Fact]
    public async Task Sales_lead_is_saved_noted_and_converted_to_an_estimate()
    {
        var app = await Sales();
        var saved = await app.Call("sl.leadSave", new { lead = new { company = "Acme Dental", contact = "Rita Moss", email = "rita@acme.example", project = "Acme Dental remodel", flooring = "LVT" } });
        var lead = saved.GetProperty("lead");
        var id = lead.GetProperty("id").GetGuid();
        // Lead numbers are "L-" and four digits, and the first lead in a new data folder is 0001.
        Assert.Equal("L-0001", lead.GetProperty("no").GetString());

        var noted = await app.Call("sl.leadNote", new { id, kind = "call", text = "Wants a price by Friday", nextStep = "Send quote", nextDate = "2031-05-02" });
        // A logged call moves the lead to Contacted and takes the note's next date.
        Assert.Equal("Contacted", noted.GetProperty("status").GetString());
        Assert.Equal("2031-05-02", noted.GetProperty("nextDate").GetString());
        Assert.Contains(noted.GetProperty("log").EnumerateArray(), l => l.GetProperty("text").GetString() == "Wants a price by Friday");

        var converted = await app.Call("sl.leadConvert", new { id, due = "2031-05-09" });
        var bid = converted.GetProperty("bid");
        var bidId = bid.GetProperty("id").GetGuid();
        Assert.Equal("Converted", converted.GetProperty("lead").GetProperty("status").GetString());
        // After conversion the lead points at the bid it became.
        Assert.Equal(bidId, converted.GetProperty("lead").GetProperty("bidId").GetGuid());

        // The salesman prices the bid: it becomes an estimate of the job on the dashboard.
        var priced = await app.Call("sl.bid", new { id = bidId, amount = "52,900" });
        // The amount is typed text with a thousands separator, read as 52,900.
        Assert.Equal(52900m, priced.GetProperty("total").GetDecimal());
        var opened = await app.Call("est.open", new { id = bidId });
        var header = TestApp.DocOf(opened).Header;
        // The estimate header takes its project and company from the lead.
        Assert.Equal("Acme Dental remodel", header.Project);
        Assert.Equal("Acme Dental", header.Company);
        var list = await app.Call("dash.list");
        Assert.Contains(list.GetProperty("rows").EnumerateArray(), r => r.GetProperty("id").GetGuid() == bidId);
    }

    [Fact]
    public async Task Sales_sheet_commission_comes_from_the_figures_typed_for_the_bid_and_its_accepted_change_orders()
    {
        var app = await Sales();
        var lead = (await app.Call("sl.leadSave", new { lead = new { company = "Acme Dental", project = "Acme Dental remodel" } })).GetProperty("lead");
        var bidId = (await app.Call("sl.leadConvert", new { id = lead.GetProperty("id").GetGuid(), due = "2031-05-09" })).GetProperty("bid").GetProperty("id").GetGuid();

        await app.Call("sl.bid", new
        {
            id = bidId, sub = "$40,000", profit = "25%", mode = "Margin",
            cos = new object[]
            {
                new { kind = "CO", amount = 10000, pct = 20 },                       // a change order counts unless turned down
                new { kind = "CO", amount = 3000, pct = 20, accepted = false },
                new { kind = "Alt", amount = 5000, pct = 20 },                       // an alternate only once accepted
            },
            com = new { system = "PerOverallJobTotal", perJob = 5, perGp = "10" },
        });
        var commission = (await app.Call("est.open", new { id = bidId })).GetProperty("commission");
        Assert.Equal("PerOverallJobTotal", commission.GetProperty("system").GetString());
        var used = commission.GetProperty("used");
        // 40,000 plus the 10,000 change order makes 50,000. The turned-down change order and the
        // unaccepted alternate are left out, and 5% of 50,000 is 2,500.
        Assert.Equal(50000m, used.GetProperty("jobTotal").GetDecimal());
        Assert.Equal(2500m, used.GetProperty("commission").GetDecimal());
        // Every commission system gets a column, not only the one in use. perGp was typed as text
        // and is read as 10.
        var perGp = commission.GetProperty("columns").EnumerateArray().Single(c => c.GetProperty("system").GetString() == "PerOverallGrossProfit");
        Assert.Equal(10m, perGp.GetProperty("salesmanPct").GetDecimal());

        // Gross profit is the legs' own profit (48,500 at 22%, 6,200 at 18%, 9,000 at 25%, 1,800 at 22% margin),
        // and the Shop Cut nets it less the shop's 10% of the whole job; one sheet at 25% markup on 11,000 makes 2,750.
        await app.Call("sl.bid", new
        {
            id = bidId, sub = "$48,500", profit = "22%", mode = "Margin", com = new { shopCut = 10 },
            cos = new[] { new { kind = "CO", amount = 6200, pct = 18 }, new { kind = "CO", amount = 9000, pct = 25 }, new { kind = "CO", amount = 1800, pct = 22 } },
        });
        var shop = (await app.Call("est.open", new { id = bidId })).GetProperty("commission").GetProperty("columns")
            .EnumerateArray().Single(c => c.GetProperty("system").GetString() == "ShopCut");
        // 48,500 × 22% = 10,670, plus 1,116, 2,250 and 396, gives 14,432.
        Assert.Equal(14432m, shop.GetProperty("grossProfit").GetDecimal());
        // The shop's 10% is of the whole 65,500 job: 6,550.
        Assert.Equal(14432m - 6550m, shop.GetProperty("netProfit").GetDecimal());
        await app.Call("sl.bid", new { id = bidId, sub = "$13,750", profit = "25%", mode = "Markup", cos = Array.Empty<object>() });
        // 13,750 at 25% markup leaves 11,000 cost, so the gross profit is 2,750.
        Assert.Equal(2750m, (await app.Call("est.open", new { id = bidId })).GetProperty("commission").GetProperty("used").GetProperty("grossProfit").GetDecimal());
        // A change order at no profit adds to the job, not to its gross profit: 48,500 at 22%.
        await app.Call("sl.bid", new { id = bidId, sub = "$48,500", profit = "22%", mode = "Margin", cos = new[] { new { kind = "CO", amount = 2000, pct = 0 } } });
        Assert.Equal(10670m, (await app.Call("est.open", new { id = bidId })).GetProperty("commission").GetProperty("used").GetProperty("grossProfit").GetDecimal());

        // Profit text that is not a number is refused.
        Assert.Equal("Type the profit % as a number, for example 22.",
            TestApp.Error(await app.Reply("sl.bid", new { id = bidId, profit = "lots" })));
    }

    [Fact]
    public async Task Sales_link_and_the_offices_salesmen_go_to_the_licence_server_and_show_its_refusal()
    {
        using var server = new RefusingLicenseServer();
        var app = await Sales();
        app.Core.License = new SalesLicense(app.Core, new HttpClient(), server.Url, "sales-test", "Test PC");
        var link = await app.Reply("sl.link", new { code = "ABCD-1234", email = "sam@ortizfloors.example", disclaimer = new { accepted = true, initials = "SO", ver = "1", name = "Sam Ortiz" } });
        Assert.Equal(RefusingLicenseServer.Message, TestApp.Error(link));
        // A failed link leaves the edition working alone.
        Assert.Equal("solo", (await app.Call("sl.linkStatus")).GetProperty("status").GetString());

        // The office's side: LORRAZO BidWise invites the salesman through its licence.
        AppPaths.Sales = false;
        var office = await TestApp.SignedIn();
        apps.Add(office);
        // The office licence is pointed at the same refusing server.
        office.UseLicence(server.Url);
        var invite = await office.Reply("team.sales", new { action = "invite", name = "Sam Ortiz", email = "sam@ortizfloors.example" });
        Assert.Equal(RefusingLicenseServer.Message, TestApp.Error(invite));
        // Only these two requests reach the server, so the status check makes none.
        Assert.Equal(["POST /v1/sales/link", "POST /v1/team/sales/invite"], server.Requests.ToArray());
    }

    [Fact]
    public async Task Sales_ics_invite_for_a_lead_holds_its_date_and_title()
    {
        var app = await Sales();
        // The "smtp.from" address becomes the invite's organizer.
        await app.Call("settings.save", new { values = new Dictionary<string, string> { ["smtp.from"] = "sam@ortizfloors.example" } });
        var saved = await app.Call("sl.leadSave", new { lead = new { company = "Acme Dental", contact = "Rita Moss", email = "rita@acme.example", nextDate = "2031-05-02", nextTime = "14:30" } });
        var lead = saved.GetProperty("lead");

        var path = (await app.Call("sl.icsTemp", new
        {
            events = new[] { new { title = "Walk-through: Acme Dental", date = lead.GetProperty("nextDate").GetString(), time = lead.GetProperty("nextTime").GetString(), minutes = 45 } },
            attendees = new[] { lead.GetProperty("email").GetString() },
        })).GetString()!;

        var ics = File.ReadAllText(path).Replace("\r\n ", "");   // long lines come folded
        Assert.Contains("METHOD:REQUEST", ics);
        Assert.Contains("SUMMARY:Walk-through: Acme Dental", ics);
        // The local start time is written in UTC with a Z suffix, and the end is the start plus
        // the minutes given.
        var start = new DateTime(2031, 5, 2, 14, 30, 0, DateTimeKind.Local).ToUniversalTime();
        Assert.Contains("DTSTART:" + start.ToString("yyyyMMdd'T'HHmmss'Z'"), ics);
        Assert.Contains("DTEND:" + start.AddMinutes(45).ToString("yyyyMMdd'T'HHmmss'Z'"), ics);
        Assert.Contains("ORGANIZER;CN=sam@ortizfloors.example:mailto:sam@ortizfloors.example", ics);
        Assert.Contains("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE:mailto:rita@acme.example", ics);
    }

    [Fact]
    public async Task Sales_commission_lock_opens_with_its_password_waits_after_five_wrong_and_forgot_goes_to_the_server()
    {
        using var server = new RefusingLicenseServer();
        var app = await Sales();
        app.Core.License = new SalesLicense(app.Core, new HttpClient(), server.Url, "sales-test", "Test PC");

        var set = await app.Call("sl.comlock", new { action = "set", password = "4321", confirm = "4321", minutes = 5 });
        Assert.True(set.GetProperty("on").GetBoolean());
        // Setting the password turns the lock on but leaves it shut.
        Assert.False(set.GetProperty("open").GetBoolean());

        var open = await app.Call("sl.comlock", new { action = "open", password = "4321" });
        Assert.True(open.GetProperty("open").GetBoolean());
        var until = DateTime.Parse(open.GetProperty("openUntil").GetString()!);
        // The lock opens for the minutes given when it was set.
        Assert.InRange(until, DateTime.Now.AddMinutes(4), DateTime.Now.AddMinutes(5));
        Assert.False((await app.Call("sl.comlock", new { action = "close" })).GetProperty("open").GetBoolean());

        // Wrong tries count down from 4 to 1, and the word is singular at 1.
        for (var i = 1; i < 5; i++)
            Assert.Equal($"The commission password is not right. {5 - i} {(i == 4 ? "try" : "tries")} left.",
                TestApp.Error(await app.Reply("sl.comlock", new { action = "open", password = "0000" })));
        // The fifth wrong try starts a wait.
        Assert.StartsWith("5 wrong passwords.", TestApp.Error(await app.Reply("sl.comlock", new { action = "open", password = "0000" })));
        // During the wait even the right password is refused.
        Assert.StartsWith("Too many wrong passwords.", TestApp.Error(await app.Reply("sl.comlock", new { action = "open", password = "4321" })));
        Assert.False((await app.Call("sl.comlock")).GetProperty("open").GetBoolean());

        // Forgot password asks the BidWise server for a code: the stand-in refuses, and that is what he sees.
        Assert.Equal(RefusingLicenseServer.Message, TestApp.Error(await app.Reply("sl.comlock", new { action = "forgot" })));
        Assert.Contains("POST /v1/comlock/forgot", server.Requests);
        // The refused "forgot" issued no code, so there is nothing to reset with.
        Assert.Equal("Ask for a reset code first (Forgot password).", TestApp.Error(await app.Reply("sl.comlock", new { action = "reset", code = "123456" })));
    }
}
