using System.Security.Cryptography;
using System.Text.Json;
using Lorrazo.Api;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Lorrazo.Stubs;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>
/// ApiHost's public entry, called the way HostWindow calls it: AppCore and ApiHost made as Program
/// and HostWindow make them, over a new data folder, with the desktop stand-ins.
/// </summary>
public sealed class ApiEntryTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("api-").FullName;
    private readonly AppCore core;
    private readonly TestHostUi ui = new();
    private readonly ApiHost api;

    public ApiEntryTests()
    {
        core = new AppCore(new AppPaths(Path.Combine(dir, "data")), new PlainSecretBox());
        api = new ApiHost(core, ui);
    }

    public void Dispose()
    {
        core.Db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private void SignIn() =>
        core.User = core.Users.Create("Dana", "Reyes", "DR", "dana@example.com", "dana", "secret123", Role.Admin, true);

    private async Task<JsonElement> Call(string method, string? args = null) =>
        JsonSerializer.Deserialize<JsonElement>(await api.CallAsync(method, args));

    private static string? Error(JsonElement reply) =>
        reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("error", out var e) ? e.GetString() : null;

    /// <summary>The simplest read of each routed family answers without an error.</summary>
    [Theory]
    [InlineData("license.heartbeat", null)]
    [InlineData("sync.get", null)]
    [InlineData("team.people", null)]
    [InlineData("me.prefs", null)]
    [InlineData("me.away", null)]
    [InlineData("hub.info", null)]
    [InlineData("rateme.state", null)]
    [InlineData("jf.list", """{"id":"6f1c2a4e-0d7b-4f4e-9a57-1b0c2f3d4e5a","bid":"100001"}""")]
    [InlineData("xin.teamGet", null)]
    [InlineData("lock.status", null)]
    [InlineData("md.get", null)]
    [InlineData("papers.list", null)]
    [InlineData("qbo.state", null)]
    [InlineData("sl.get", null)]
    [InlineData("bill.count", null)]
    [InlineData("tpl.list", null)]
    [InlineData("tv.state", null)]
    [InlineData("upd.progress", null)]
    [InlineData("sheet.mailReady", null)]
    [InlineData("job.all", null)]
    [InlineData("co.get", null)]
    [InlineData("inv.number", """{"peek":true}""")]
    [InlineData("bb.list", null)]
    [InlineData("ci.list", null)]
    [InlineData("acct.pwState", null)]
    [InlineData("subs.list", null)]
    [InlineData("est.list", null)]
    [InlineData("dash.list", null)]
    public async Task Each_family_answers_its_simplest_read(string method, string? args)
    {
        SignIn();
        var reply = await Call(method, args);
        Assert.Null(Error(reply));
    }

    [Fact]
    public async Task A_template_comes_back_as_an_estimate_with_its_results()
    {
        SignIn();
        var reply = await Call("tpl.get", """{"id":"standard"}""");
        Assert.Null(Error(reply));
        Assert.True(reply.GetProperty("doc").TryGetProperty("fields", out _));
        Assert.Equal(JsonValueKind.Object, reply.GetProperty("main").GetProperty("result").ValueKind);
        Assert.Equal(4, reply.GetProperty("cos").GetArrayLength());
        Assert.Equal(4, reply.GetProperty("accepted").GetArrayLength());
    }

    [Fact]
    public async Task An_estimate_sent_back_as_it_came_saves_a_version_and_its_file()
    {
        SignIn();
        var made = await Call("est.new");
        Assert.Null(Error(made));
        var doc = made.GetProperty("doc").GetRawText();
        var saved = await Call("est.save", $$"""{"doc":{{doc}}}""");
        Assert.Null(Error(saved));
        var again = await Call("est.save", $$"""{"doc":{{saved.GetProperty("doc").GetRawText()}}}""");
        Assert.Equal(2, again.GetProperty("doc").GetProperty("version").GetInt32());
        var row = Assert.Single(core.Db.Estimates.ToList());
        Assert.Equal(2, row.Version);
        Assert.True(File.Exists(core.LorrazoPath(core.Estimates.Load(row.Id)!)));
    }

    [Fact]
    public async Task A_handler_that_refuses_answers_with_its_own_error()
    {
        SignIn();
        Assert.Equal("This is only in the LORRAZO BidWise demo.", Error(await Call("demo.state")));
        Assert.Equal("Open an estimate first.", Error(await Call("jf.list")));
        Assert.Equal("That backup file was not found. Pick it again.", Error(await Call("restore.list", """{"path":"none.zip"}""")));
        Assert.StartsWith("The license service could not start", Error(await Call("ai.state")));
        Assert.Equal("This bid is not on this PC any more.", Error(await Call("pay.list", """{"id":"6f1c2a4e-0d7b-4f4e-9a57-1b0c2f3d4e5a"}""")));
    }

    [Fact]
    public async Task Without_a_user_a_read_asks_to_sign_in()
    {
        Assert.Equal("Sign in first.", Error(await Call("md.get")));
    }

    [Theory]
    [InlineData("nope.nothing")]
    [InlineData("nothing")]
    [InlineData("jf.nothing")]
    [InlineData("tpl.nothing")]
    public async Task An_unknown_method_gives_an_error_reply(string method)
    {
        SignIn();
        var error = Error(await Call(method, "{}"));
        Assert.NotNull(error);
        Assert.Contains(method == "jf.nothing" ? "Unknown Job Folder action" : "Unknown", error);
    }

    [Fact]
    public async Task Only_an_admin_imports_rates()
    {
        SignIn();
        core.User = core.Users.Create("Sam", "Lee", "SL", "sam@example.com", "sam", "secret123", Role.User, true);
        Assert.Contains("admin", Error(await Call("rates.import")));
    }

    [Fact]
    public async Task In_Limited_Mode_a_locked_method_answers_with_the_Limited_message()
    {
        using var server = new RefusingLicenseServer();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var options = new LicenseOptions
        {
            ServerUrl = server.Url,
            PublicKeySpki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            StorePath = Path.Combine(dir, "license.dat"),
        };
        // A trial that ended, signed the way the server signs (with the test's key).
        var now = DateTimeOffset.UtcNow;
        var status = new LicenseStatus
        {
            V = 1, MachineId = MachineIdentity.GetMachineId(), IssuedAt = now, State = LicenseState.Trial,
            Plan = "trial", PlanLabel = "Trial", PeriodEnd = now.AddDays(-1),
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(status, LicenseVerifier.Json);
        File.WriteAllText(options.StorePath, JsonSerializer.Serialize(new
        {
            payload = Convert.ToBase64String(json),
            sig = Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256)),
        }));
        core.License = new LicenseGateway(new LicenseService(options, ServerFallbackHandler.Client(TimeSpan.FromSeconds(5), options)));
        SignIn();

        Assert.True(core.Limited);
        Assert.Equal(ApiHost.LimitedMessage, Error(await Call("est.pdf", "{}")));
        Assert.Equal(ApiHost.LimitedMessage, Error(await Call("settings.save", "{}")));
        Assert.Null(Error(await Call("tpl.list")));
        var lic = await Call("license.heartbeat");
        Assert.True(lic.GetProperty("limited").GetBoolean());
        Assert.Equal("Limited Mode", lic.GetProperty("headline").GetString());
    }
}
