/*
 * Drives the app's public entry through TestApp against a RefusingLicenseServer and checks three
 * things for each server-backed request: the reply carries that server's refusal message,
 * server.Requests shows the route that was hit, and the local state left behind is as expected.
 * Some tests use two or three TestApp instances over separate data folders to show that data
 * written by one, such as a team file or a TV board in a shared folder, is read or rejected by
 * another depending on the key it holds. Where server.Requests.Count is compared before and after
 * a call, the point is that input rejected locally never reaches the server.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Lorrazo.Api;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Lorrazo.Stubs;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>
/// The jobs that go through the licence server (team hub, licence and team, QuickBooks Online, Ask BidWise AI,
/// updates, TV screens, Rate Me), each through the public entry against the refusing stand-in, and the parts
/// of them that work on this PC alone.
/// </summary>
public sealed class ServerJobsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own server and its own
    /// request log, released in Dispose.
    /// </summary>
    private readonly RefusingLicenseServer server = new();

    public void Dispose() => server.Dispose();

    /// <summary>A Business team licence for this PC, as the server signs it; its requests still go to the stand-in.</summary>
    private void TeamLicence(TestApp app)
    {
        // IssuedAt is now and PeriodEnd is 30 days later, so the status is current when checked;
        // UseLicence signs it with a key made for the test, while requests still go to server.Url.
        var now = DateTimeOffset.UtcNow;
        app.UseLicence(server.Url, new LicenseStatus
        {
            V = 1, MachineId = MachineIdentity.GetMachineId(), IssuedAt = now, State = LicenseState.Active,
            Plan = "annual", PlanLabel = "Annual", PeriodEnd = now.AddDays(30), InstanceId = "i-1", IsTeam = true,
            Team = new TeamInfo { Company = "Harbor Tile", Seats = 3, Used = 2, Role = "master", IsMaster = true, MemberId = "m-1", Access = new TeamAccess() },
        });
    }

    /// <summary>What the team hub hands each team PC once it answers: the company key, the team and its name.</summary>
    private static void HubHanded(TestApp app, byte[] companyKey, string teamRef)
    {
        // The key is kept as base64 text wrapped by Secrets.Protect; the team-file test gives two
        // apps the same key and team reference and a third app different ones.
        app.Core.Settings.Set("hub.key", app.Core.Secrets.Protect(Convert.ToBase64String(companyKey)));
        app.Core.Settings.Set("hub.teamRef", teamRef);
        app.Core.Settings.Set("hub.company", "Harbor Tile");
    }

    /// <summary>
    /// A success reply has no error string, so it fails this check too.
    /// </summary>
    private static void Refused(JsonElement reply) => Assert.Equal(RefusingLicenseServer.Message, TestApp.Error(reply));

    // ---------------------------------------------------------- data lock and support (job 17)

    [Fact]
    public async Task Support_reports_and_a_message_to_LORRAZO_are_refused_and_Quick_Assist_opens()
    {
        using var app = await TestApp.SignedIn();
        app.UseLicence(server.Url);

        // These first two replies are messages the app produces itself; only contact.send is
        // expected to carry the server's refusal.
        Assert.Contains("QuickBooks sync log", TestApp.Error(await app.Reply("lock.supportSend", new { kind = "qbo", log = true })));
        Assert.Equal("Pick what to send.", TestApp.Error(await app.Reply("lock.supportSend", new { kind = "other" })));
        Refused(await app.Reply("contact.send", new { message = "Please call me", phone = "555-0100" }));
        // Quick Assist needs no server: the call opens an ms-quick-assist: address through the UI,
        // which TestHostUi records in Opened.
        await app.Call("support.quickAssist");
        Assert.Contains("ms-quick-assist:", app.Ui.Opened);
    }

    // ---------------------------------------------------------- licence and team (job 18)

    [Fact]
    public async Task Trial_key_and_team_requests_are_refused_and_the_licence_stays_not_registered()
    {
        using var app = await TestApp.SignedIn();
        // With no status given, no licence file is written and the production key is used, so the
        // app starts unregistered.
        app.UseLicence(server.Url);

        Refused(await app.Reply("license.trial", new { email = "pat@example.com" }));
        Refused(await app.Reply("license.activate", new { key = "ABCD-EFGH-IJKL-MNOP" }));
        Refused(await app.Reply("license.deactivate"));
        Refused(await app.Reply("license.refresh"));
        Refused(await app.Reply("license.supportCode", new { code = "123456" }));
        Refused(await app.Reply("team.get"));
        Refused(await app.Reply("team.invite", new { name = "Sam Ortiz", email = "sam@example.com" }));
        Refused(await app.Reply("team.cover", new { op = "add", @for = "m-2", cover = new { why = "Surgery", note = "Back May 4" } }));

        // After every refusal the heartbeat still reports an unregistered, read-only licence with
        // the register screen, and no license.dat has been written.
        var lic = await app.Call("license.heartbeat");
        Assert.Equal("Not registered", lic.GetProperty("headline").GetString());
        Assert.False(lic.GetProperty("canEdit").GetBoolean());
        Assert.True(lic.GetProperty("showRegisterScreen").GetBoolean());
        Assert.False(File.Exists(Path.Combine(app.Dir, "license.dat")));
        // Each listed route must have been posted, which shows that the refusals came from the
        // server and not from local checks.
        foreach (var route in new[] { "trial", "activate", "deactivate", "support-code", "team/get", "team/invite", "team/cover", "checkin" })
            Assert.Contains("POST /v1/" + route, server.Requests);
    }

    // ---------------------------------------------------------- team hub and company data (job 16)

    [Fact]
    public async Task Company_folder_set_is_read_back_by_hub_info_and_a_missing_one_is_refused()
    {
        using var app = await TestApp.SignedIn();
        // Made inside app.Dir, so TestApp.Dispose deletes it with the rest.
        var folder = Directory.CreateDirectory(Path.Combine(app.Dir, "Company Copy")).FullName;

        await app.Call("hub.folder", new { folder });
        var info = await app.Call("hub.info");
        Assert.Equal(folder, info.GetProperty("folder").GetString());
        Assert.True(info.GetProperty("folderOk").GetBoolean());

        // A missing folder is refused, and hub.info still returns the folder set before.
        var gone = await app.Reply("hub.folder", new { folder = Path.Combine(app.Dir, "not there") });
        Assert.StartsWith("That folder was not found.", TestApp.Error(gone));
        Assert.Equal(folder, (await app.Call("hub.info")).GetProperty("folder").GetString());
    }

    [Fact]
    public async Task Company_copy_sync_runs_to_the_hubs_refusal_and_shows_it()
    {
        using var app = await TestApp.SignedIn();
        await app.SavedEstimate("Maple Court Clinic");
        // The team licence is put in place after the estimate is saved, so the sync has one saved
        // bid to queue.
        TeamLicence(app);
        await app.Call("hub.folder", new { folder = Directory.CreateDirectory(Path.Combine(app.Dir, "Company Copy")).FullName });

        // hub is true but key is false because no company key has been handed over; the sync still
        // posts to team/hub/state, gets the refusal, and reports 1 bid queued.
        var hub = (await app.Call("hub.syncNow")).GetProperty("hub");
        Assert.True(hub.GetProperty("hub").GetBoolean());
        Assert.Equal(RefusingLicenseServer.Message, hub.GetProperty("error").GetString());
        Assert.False(hub.GetProperty("key").GetBoolean());
        Assert.Equal(1, hub.GetProperty("queued").GetInt32());
        Assert.Contains("POST /v1/team/hub/state", server.Requests);

        // Without the company key nothing can be locked for a teammate.
        Assert.StartsWith("The company key is not on this PC yet.", TestApp.Error(await app.Reply("hub.saveTeamFile", new { ids = new[] { Guid.NewGuid() } })));
    }

    [Fact]
    public async Task Team_file_saved_and_imported_into_a_second_data_folder_brings_the_bid_and_another_team_cannot_open_it()
    {
        // A fresh 32-byte company key each run; the owner and the teammate share it, while the
        // third app gets its own random key.
        var companyKey = RandomNumberGenerator.GetBytes(32);
        using var mine = await TestApp.SignedIn();
        var d = await mine.SavedEstimate("Maple Court Clinic");
        TeamLicence(mine);
        HubHanded(mine, companyKey, "team-1");
        var file = Path.Combine(mine.Dir, "for Sam.cfeteam");
        // The queued path answers the save dialog that hub.saveTeamFile opens.
        mine.Ui.SavePaths.Enqueue(file);
        Assert.Equal(1, (await mine.Call("hub.saveTeamFile", new { ids = new[] { d.Id } })).GetProperty("count").GetInt32());
        // The project name does not appear in the file's text, so the bid is not stored readably.
        Assert.DoesNotContain("Maple Court Clinic", File.ReadAllText(file));

        using var teammate = await TestApp.SignedIn();
        TeamLicence(teammate);
        HubHanded(teammate, companyKey, "team-1");
        // The import yields exactly one copy, under a new id and not the sender's.
        var copy = (await teammate.Call("hub.importTeamFile", new { path = file })).GetProperty("copies").EnumerateArray().Single();
        Assert.NotEqual(d.Id, copy.GetProperty("id").GetGuid());
        var opened = TestApp.DocOf(await teammate.Call("est.open", new { id = copy.GetProperty("id").GetGuid() }));
        Assert.Equal("Maple Court Clinic", opened.Header.Project);
        Assert.Equal("CPT-1 Carpet tile", opened.Main.Lines[0].Description);

        using var other = await TestApp.SignedIn();
        TeamLicence(other);
        // A different key and team reference: the import is refused with a message naming the
        // locking company, and dash.list shows nothing was added.
        HubHanded(other, RandomNumberGenerator.GetBytes(32), "team-2");
        Assert.Equal("This file is locked to Harbor Tile. It opens only on Harbor Tile's own team computers.",
            TestApp.Error(await other.Reply("hub.importTeamFile", new { path = file })));
        Assert.Equal(0, (await other.Call("dash.list", new { query = new { } })).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Days_away_are_kept_for_the_user_and_a_last_day_before_the_first_is_refused()
    {
        using var app = await TestApp.SignedIn();
        await app.Call("me.awaySet", new { on = true, from = "2025-07-01", to = "2025-07-04", line = true, text = "Out until the 5th." });
        var away = await app.Call("me.away");
        Assert.Equal("2025-07-04", away.GetProperty("to").GetString());
        Assert.Equal("Out until the 5th.", away.GetProperty("text").GetString());

        // A last day before the first is refused, and the range stored earlier stays as it was.
        Assert.Equal("The last day away is before the first day.",
            TestApp.Error(await app.Reply("me.awaySet", new { on = true, from = "2025-07-04", to = "2025-07-01" })));
        Assert.Equal("2025-07-04", (await app.Call("me.away")).GetProperty("to").GetString());
    }

    // ---------------------------------------------------------- QuickBooks Online (job 19)

    [Fact]
    public async Task QuickBooks_lines_of_a_won_estimate_and_its_preview_refused_by_the_server()
    {
        using var app = await TestApp.SignedIn();
        // SavedEstimate zeroes tax, bond, contingency and burden, so the main bid is 100 sf × ($2
        // + $1) = $300 and the change order line is 10 × $3 = $30.
        var won = await app.SavedEstimate("Maple Court Clinic", d =>
            d.ChangeOrders[0].Lines[0] = new LineItem { Description = "Extra carpet", Qty = 10, Units = "sf", MatCost = 2, LaborCost = 1 });
        var draft = await app.SavedEstimate("Harbor Office");
        await app.Call("dash.setStatus", new { id = won.Id, status = "Won" });
        await app.Call("dash.setCoStatus", new { id = won.Id, n = 1, status = "Accepted" });
        // The licence is pointed at the server only after the local setup, which did not need it.
        app.UseLicence(server.Url);

        var job = (await app.Call("qbo.jobs")).GetProperty("jobs").EnumerateArray().Single();
        Assert.Equal(won.Id, job.GetProperty("id").GetGuid());
        var lines = job.GetProperty("lines").EnumerateArray().Select(l =>
            (l.GetProperty("name").GetString(), l.GetProperty("kind").GetString(), l.GetProperty("amount").GetDecimal(), l.GetProperty("status").GetString())).ToList();
        // Only the Won bid is listed; the accepted change order appears as Alternate #1, so the
        // job total is 300 + 30 = 330.
        Assert.Equal([("Base bid", "base", 300m, "Accepted"), ("Alternate #1", "alt", 30m, "Accepted")], lines);
        Assert.Equal(330m, job.GetProperty("total").GetDecimal());

        Refused(await app.Reply("qbo.preview", new { id = won.Id }));
        Assert.Contains("POST /v1/team/qbo/preview", server.Requests);

        // The draft is refused before any request is sent, so the request count stays the same.
        var sentBefore = server.Requests.Count;
        Assert.Equal("Only Won bids go to QuickBooks. Mark the bid Won in the Bid Tracker first.",
            TestApp.Error(await app.Reply("qbo.preview", new { id = draft.Id })));
        Assert.Equal(sentBefore, server.Requests.Count);
    }

    // ---------------------------------------------------------- Ask BidWise AI (job 20)

    [Fact]
    public async Task Ask_BidWise_AI_shows_the_servers_refusal_not_offline()
    {
        using var app = await TestApp.SignedIn();
        app.UseLicence(server.Url);

        // ai.state turns the server's refusal into ok false plus its message.
        var state = await app.Reply("ai.state");
        Assert.False(state.GetProperty("ok").GetBoolean());
        Assert.Equal(RefusingLicenseServer.Message, state.GetProperty("error").GetString());

        // The first question carries no topics or history yet.
        var ask = await app.Call("ai.ask", new { question = "How do I add a change order?", screen = "Estimate" });
        // offline false shows the server answered, with a refusal and not a failed connection.
        Assert.False(ask.GetProperty("offline").GetBoolean());
        Assert.Equal(RefusingLicenseServer.Message, ask.GetProperty("message").GetString());
        Assert.Contains("POST /v1/ai/ask", server.Requests);
    }

    // ---------------------------------------------------------- updates (job 21)

    [Fact]
    public async Task Update_check_reports_that_the_update_list_could_not_be_had()
    {
        using var app = await TestApp.SignedIn();
        // A separate ApiHost is built with an Updater pointed at the server's v1/update and the
        // production key, so upd.* calls reach it through the local Call helper.
        var updates = new Updater(new Uri(server.Url, "v1/update"), LicenseOptions.Production().PublicKeySpki, Path.Combine(app.Dir, "Updates"));
        var host = new ApiHost(app.Core, app.Ui, updates);
        async Task<JsonElement> Call(string method, object? args = null) =>
            JsonDocument.Parse(await host.CallAsync(method, args is null ? null : JsonSerializer.Serialize(args, ApiHost.Json))).RootElement.Clone();

        Assert.Equal("The BidWise update server is not available right now. Please try again later.", TestApp.Error(await Call("upd.check")));
        Assert.Contains("GET /v1/update", server.Requests);

        // The daily look-up says nothing, but is noted so it is not tried again today.
        var auto = await Call("upd.check", new { auto = true });
        Assert.True(auto.GetProperty("upToDate").GetBoolean());
        // Even with the failed check, the automatic run stores today's date under
        // updates.lastCheck.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), app.Core.Settings.Get("updates.lastCheck"));
        // No check has succeeded, so a download has no update list to work from and is refused.
        Assert.Equal("Check for updates first (Help › Check now).", TestApp.Error(await Call("upd.download", new { version = "4.4.31" })));
    }

    // ---------------------------------------------------------- TV screens (job 22)

    [Fact]
    public async Task Board_published_by_an_office_PC_shows_on_the_TV_without_its_prices_and_a_TV_code_is_refused()
    {
        // A random 32-byte TV key, shared by the publishing office PC and the TV.
        var tvKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        using var office = await TestApp.SignedIn();
        var folder = Directory.CreateDirectory(Path.Combine(office.Dir, "Company Copy")).FullName;
        await office.Call("hub.folder", new { folder });
        var board = new
        {
            jobs = new object[] { new { id = "j1", project = "Maple Court Clinic", crew = "Ana", total = 12500.5, pays = new[] { new { amount = 500 } }, laborCost = 900 } },
            co = new { name = "Harbor Tile" },
        };
        // The board, prices included, is published with the TV key into the shared folder.
        Assert.True((await office.Call("tv.publish", new { tvKey, board })).GetProperty("published").GetBoolean());

        // The TV as its activation left it: on, with the company's TV key and the shared folder.
        using var tv = await TestApp.SignedIn();
        // These settings are set directly, in place of an activation.
        tv.Core.Settings.Set("tv.on", "1");
        tv.Core.Settings.Set("tv.key", tv.Core.Secrets.Protect(tvKey));
        tv.Core.Settings.Set("tv.folder", folder);
        var shown = await tv.Call("tv.board");
        var job = shown.GetProperty("jobs").EnumerateArray().Single();
        Assert.Equal("Maple Court Clinic", job.GetProperty("project").GetString());
        Assert.Equal("Ana", job.GetProperty("crew").GetString());
        // Each price field, total, pays and laborCost, must be missing from what the TV shows.
        foreach (var price in new[] { "total", "pays", "laborCost" }) Assert.False(job.TryGetProperty(price, out _), price);
        Assert.Equal("Harbor Tile", shown.GetProperty("co").GetProperty("name").GetString());

        // Another company's key opens nothing.
        tv.Core.Settings.Set("tv.key", tv.Core.Secrets.Protect(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
        var wrongKey = await tv.Call("tv.board");
        Assert.Empty(wrongKey.GetProperty("jobs").EnumerateArray());
        // With the wrong key the board shows no jobs and bad is 1.
        Assert.Equal(1, wrongKey.GetProperty("bad").GetInt32());

        // A TV code goes to the licence server: refused, and the office PC stays an office PC.
        office.UseLicence(server.Url);
        Refused(await office.Reply("tv.activate", new { code = "482913" }));
        // The refused activation leaves tv.state off, so tv.board is refused on this PC.
        Assert.False((await office.Call("tv.state")).GetProperty("on").GetBoolean());
        Assert.Equal("This PC is not a TV screen.", TestApp.Error(await office.Reply("tv.board")));
        Assert.Contains("POST /v1/tv/activate", server.Requests);
    }

    // ---------------------------------------------------------- Rate Me and Recommend Us (job 26)

    [Fact]
    public async Task Rating_and_a_friends_invite_are_refused_by_the_server_and_a_bad_rating_never_leaves()
    {
        using var app = await TestApp.SignedIn();
        app.UseLicence(server.Url);

        Refused(await app.Reply("rateme.rate", new { stars = 5, comment = "Saves me hours." }));
        Refused(await app.Reply("refer.send", new { friendName = "Jo", friendEmail = "jo@example.com", subject = "Try BidWise", body = "Hi" }));
        Assert.Contains("POST /v1/feedback/rate", server.Requests);
        Assert.Contains("POST /v1/feedback/invite", server.Requests);

        var sentBefore = server.Requests.Count;
        // Six stars is out of the 1 to 5 range and is refused before anything is sent.
        Assert.Equal("Pick 1 to 5 stars.", TestApp.Error(await app.Reply("rateme.rate", new { stars = 6 })));
        Assert.Equal(sentBefore, server.Requests.Count);

        // Offline from the server, Rate Me still shows with its own rules: locked after one sign-in.
        var state = await app.Call("rateme.state");
        Assert.False(state.GetProperty("unlocked").GetBoolean());
        // One sign-in is below the rule of 10 sign-ins, so Rate Me stays locked.
        Assert.Equal(10, state.GetProperty("rules").GetProperty("signIns").GetInt32());
    }
}
