/*
 * Drives ApiHost's public entry through TestApp, where Reply answers a raw reply that
 * TestApp.Error turns into its error text (or null) and Call answers the JSON result. The tests
 * check that each routed family answers its simplest read, that unknown methods, a missing user
 * and unmet preconditions come back as error replies with fixed wording, that a role check stops a
 * plain user, and that Limited Mode blocks locked methods while others still answer. Each test
 * builds its own TestApp, so none depends on another's data.
 */
using Lorrazo.Api;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Lorrazo.Stubs;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>ApiHost's public entry itself: its routing, its error replies and its gates.</summary>
public sealed class ApiEntryTests
{
    /// <summary>The simplest read of each routed family, with its args.</summary>
    private static readonly (string Method, object? Args)[] Reads =
    [
        ("license.heartbeat", null), ("sync.get", null), ("team.people", null), ("me.prefs", null), ("me.away", null),
        ("hub.info", null), ("rateme.state", null), ("jf.list", new { id = Guid.NewGuid(), bid = "100001" }),
        ("xin.teamGet", null), ("lock.status", null), ("md.get", null), ("papers.list", null), ("qbo.state", null),
        ("sl.get", null), ("bill.count", null), ("tpl.list", null), ("tv.state", null), ("upd.progress", null),
        ("sheet.mailReady", null), ("job.all", null), ("co.get", null), ("inv.number", new { peek = true }),
        ("bb.list", null), ("ci.list", null), ("acct.pwState", null), ("subs.list", null), ("est.list", null), ("dash.list", null),
    ];

    [Fact]
    public async Task Each_family_answers_its_simplest_read()
    {
        using var app = await TestApp.SignedIn();
        // Failures are collected as "method: error" instead of asserting inside the loop, so one
        // run lists every family that fails and Assert.Empty prints them all.
        var failed = new List<string>();
        foreach (var (method, args) in Reads)
            if (TestApp.Error(await app.Reply(method, args)) is { } error) failed.Add($"{method}: {error}");
        Assert.Empty(failed);
    }

    [Fact]
    public async Task An_unknown_method_no_user_or_a_refusing_handler_gives_an_error_reply()
    {
        using var app = new TestApp();
        // md.get is a routed read (it is in Reads), yet with nobody signed in the reply is the
        // sign-in error.
        Assert.Equal("Sign in first.", TestApp.Error(await app.Reply("md.get")));

        // On a data folder with no users, auth.create makes the first user and signs them in, so
        // the errors below come from routing and handlers rather than from the sign-in check.
        await app.Call("auth.create", new { firstName = "Pat", lastName = "Lee", email = "pat@example.com", username = "pat", password = "secret12" });
        // Covers an unknown family, a name with no family part, and unknown actions in the jf and
        // tpl families; jf answers with its own Job Folder wording, the other three only need to
        // contain "Unknown".
        foreach (var method in new[] { "nope.nothing", "nothing", "jf.nothing", "tpl.nothing" })
            Assert.Contains(method == "jf.nothing" ? "Unknown Job Folder action" : "Unknown", TestApp.Error(await app.Reply(method, new { })));

        Assert.Equal("This is only in the LORRAZO BidWise demo.", TestApp.Error(await app.Reply("demo.state")));
        // Without an id there is no estimate for the Job Folder list, unlike the Reads entry that
        // passes one.
        Assert.Equal("Open an estimate first.", TestApp.Error(await app.Reply("jf.list")));
        // Only the start of this message is fixed: the licence service cannot start in this setup,
        // and ai.state answers with that as its error.
        Assert.StartsWith("The license service could not start", TestApp.Error(await app.Reply("ai.state")));
        // A fresh Guid names no saved bid, so the payments list answers the not-on-this-PC error.
        Assert.Equal("This bid is not on this PC any more.", TestApp.Error(await app.Reply("pay.list", new { id = Guid.NewGuid() })));
    }

    [Fact]
    public async Task Only_an_admin_imports_rates()
    {
        using var app = await TestApp.SignedIn();
        // Swaps the signed-in admin for a newly created plain user with Role.User, so rates.import
        // is judged for a non-admin.
        app.Core.User = app.Core.Users.Create("Sam", "Lee", "SL", "sam@example.com", "sam", "secret123", Role.User, true);
        Assert.Contains("admin", TestApp.Error(await app.Reply("rates.import")));
    }

    [Fact]
    public async Task In_Limited_Mode_a_locked_method_answers_with_the_Limited_message()
    {
        using var server = new RefusingLicenseServer();
        using var app = await TestApp.SignedIn();
        var now = DateTimeOffset.UtcNow;
        // A trial for this machine whose PeriodEnd was a day ago; with the app pointed at a server
        // that refuses, it must then be in Limited Mode.
        app.UseLicence(server.Url, new LicenseStatus   // a trial that ended
        {
            V = 1, MachineId = MachineIdentity.GetMachineId(), IssuedAt = now, State = LicenseState.Trial,
            Plan = "trial", PlanLabel = "Trial", PeriodEnd = now.AddDays(-1),
        });

        Assert.True(app.Core.Limited);
        // A PDF export and a settings save are both locked, and each answers exactly
        // ApiHost.LimitedMessage even with empty args.
        Assert.Equal(ApiHost.LimitedMessage, TestApp.Error(await app.Reply("est.pdf", new { })));
        Assert.Equal(ApiHost.LimitedMessage, TestApp.Error(await app.Reply("settings.save", new { })));
        // tpl.list is expected to go through in Limited Mode.
        await app.Call("tpl.list");
        // The heartbeat itself still answers, and reports the limited flag and the "Limited Mode"
        // headline.
        var lic = await app.Call("license.heartbeat");
        Assert.True(lic.GetProperty("limited").GetBoolean());
        Assert.Equal("Limited Mode", lic.GetProperty("headline").GetString());
    }
}
