using System.Text.Json;
using Lorrazo.Api;
using Lorrazo.Data;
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

    public void Dispose()
    {
        Core.Db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
