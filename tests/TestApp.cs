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
/// The program as HostWindow joins it, over a new data folder: AppCore with no licence gateway (it edits
/// freely) and ApiHost with the desktop stand-ins. <see cref="Call"/> goes through the public entry.
/// </summary>
public sealed class TestApp : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("lorrazo-").FullName;
    public TestHostUi Ui { get; } = new();
    public AppCore Core { get; }
    public ApiHost Api { get; }

    public TestApp(string? dataDir = null)
    {
        // A data folder passed in lies outside Dir and is not deleted on Dispose.
        Core = new AppCore(new AppPaths(dataDir ?? Path.Combine(Dir, "data")), new PlainSecretBox());
        Api = new ApiHost(Core, Ui);
    }

    /// <summary>A new app whose first user, the admin, is made on the sign-in screen and signed in.</summary>
    public static async Task<TestApp> SignedIn(string? dataDir = null)
    {
        var app = new TestApp(dataDir);
        await app.Call("auth.create", new { firstName = "Pat", lastName = "Lee", initials = "PL", email = "pat@example.com", username = "pat", password = "secret12" });
        return app;
    }

    /// <summary>The raw reply of one request through the entry.</summary>
    public async Task<JsonElement> Reply(string method, object? args = null) =>
        JsonDocument.Parse(await Api.CallAsync(method, args is null ? null : JsonSerializer.Serialize(args, ApiHost.Json))).RootElement.Clone();

    /// <summary>One request through the entry; an error reply fails the test with its message.</summary>
    public async Task<JsonElement> Call(string method, object? args = null)
    {
        var reply = await Reply(method, args);
        if (Error(reply) is { } error) Assert.Fail($"{method}: {error}");
        return reply;
    }

    /// <summary>The error an error reply carries, else null.</summary>
    public static string? Error(JsonElement reply) =>
        reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>The estimate a reply carries (its doc), in the .lorrazo form.</summary>
    public static EstimateDocument DocOf(JsonElement reply) => LorrazoFile.FromJson(reply.GetProperty("doc").GetRawText());

    /// <summary>An estimate as the page sends it (args.doc).</summary>
    public static object Sent(EstimateDocument d) => JsonDocument.Parse(LorrazoFile.ToJson(d)).RootElement;

    /// <summary>A new estimate for <paramref name="project"/> with one line, carpet 100 sf at $2 material and $1 labor,
    /// nothing added on top, changed further by <paramref name="more"/>, saved: as the page has it after saving.</summary>
    public async Task<EstimateDocument> SavedEstimate(string project, Action<EstimateDocument>? more = null)
    {
        var d = DocOf(await Call("est.new"));
        d.Header.Project = project;
        // Every section, change orders included, has its percentages and labor tax cleared, so the
        // total is just the line: 100 × $2 + 100 × $1 = $300.
        foreach (var s in new[] { d.Main }.Concat(d.ChangeOrders))
            (s.TaxPct, s.BondPct, s.ContingencyPct, s.BurdenPct, s.IncludeLaborTax) = (0m, 0m, 0m, 0m, false);
        // This assumes est.new returns a main section with at least one line.
        d.Main.Lines[0] = new LineItem { Description = "CPT-1 Carpet tile", Qty = 100, Units = "sf", MatCost = 2, LaborCost = 1 };
        more?.Invoke(d);
        // The doc from the save reply is returned, not d, so callers see what the program stored.
        return DocOf(await Call("est.save", new { doc = Sent(d) }));
    }

    /// <summary>
    /// Puts the program's licence over the licence server at <paramref name="server"/> (the refusing stand-in),
    /// kept in this app's folder. With <paramref name="status"/>, that status is stored signed the way the
    /// server signs it, with a key of the test's own that the licence is checked against; without, nothing
    /// is stored and it is checked against the production key.
    /// </summary>
    public void UseLicence(Uri server, LicenseStatus? status = null)
    {
        var store = Path.Combine(Dir, "license.dat");
        var spki = LicenseOptions.Production().PublicKeySpki;
        if (status is not null)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The signature is made over these exact bytes, and they are stored base64-encoded as
            // the payload.
            var json = JsonSerializer.SerializeToUtf8Bytes(status, LicenseVerifier.Json);
            File.WriteAllText(store, JsonSerializer.Serialize(new
                { payload = Convert.ToBase64String(json), sig = Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256)) }));
            // The check uses the test key that signed the stored status; without a status the
            // production key stays, so nothing the test could sign would verify.
            spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        }
        var o = new LicenseOptions { ServerUrl = server, PublicKeySpki = spki, StorePath = store };
        Core.License = new LicenseGateway(new LicenseService(o, ServerFallbackHandler.Client(TimeSpan.FromSeconds(5), o)));
    }

    public void Dispose()
    {
        Core.Db.Dispose();
        // Pooled SQLite connections keep the database files open, so the folder could not be
        // deleted until the pools are cleared.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that still cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
