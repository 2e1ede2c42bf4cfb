using System.Text.Json;
using Lorrazo.Api;
using Lorrazo.Data;
using Lorrazo.Stubs;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>Signing in, the users of a PC and the Settings page (auth.*, eula.accept, settings.*)
/// through ApiHost's public entry, as the desktop window calls it.</summary>
public sealed class AuthSettingsTests : IDisposable
{
    private readonly List<string> roots = new();

    public void Dispose()
    {
        foreach (var root in roots)
            try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>A program over a new, empty data folder, with no licence gateway (full editing).</summary>
    private (ApiHost host, TestHostUi ui, AppCore core) NewPc()
    {
        var root = Directory.CreateTempSubdirectory("auth-").FullName;
        roots.Add(root);
        var ui = new TestHostUi();
        var core = new AppCore(new AppPaths(root), new PlainSecretBox());
        return (new ApiHost(core, ui), ui, core);
    }

    private static JsonElement Call(ApiHost host, string method, object? args = null)
    {
        var reply = host.CallAsync(method, args == null ? null : JsonSerializer.Serialize(args, ApiHost.Json)).GetAwaiter().GetResult();
        return JsonDocument.Parse(reply).RootElement.Clone();
    }

    private static JsonElement Ok(ApiHost host, string method, object? args = null)
    {
        var r = Call(host, method, args);
        Assert.False(r.ValueKind == JsonValueKind.Object && r.TryGetProperty("error", out _), method + ": " + r);
        return r;
    }

    private static string Error(ApiHost host, string method, object? args = null)
    {
        var r = Call(host, method, args);
        Assert.True(r.ValueKind == JsonValueKind.Object && r.TryGetProperty("error", out var e), method + " should fail: " + r);
        return r.GetProperty("error").GetString()!;
    }

    private static JsonElement MakeAdmin(ApiHost host) => Ok(host, "auth.create", new
    {
        firstName = "Ann", lastName = "Lee", initials = "", email = "ann@floors.example",
        username = "ann", password = "secret-123",
    });

    private static JsonElement SignIn(ApiHost host, string username, string password, bool remember = false) =>
        Ok(host, "auth.signIn", new { username, password, remember });

    [Fact]
    public void FirstUser_SignOut_SignInAgain()
    {
        var (host, _, core) = NewPc();
        var state = Ok(host, "auth.state");
        Assert.False(state.GetProperty("anyUsers").GetBoolean());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("user").ValueKind);

        // The first user needs no admin: it is the Admin, and is signed in.
        var made = MakeAdmin(host);
        Assert.True(made.GetProperty("ok").GetBoolean());
        Assert.True(made.GetProperty("user").GetProperty("isAdmin").GetBoolean());
        Assert.Equal("AL", made.GetProperty("user").GetProperty("initials").GetString());
        Assert.True(made.GetProperty("needsEula").GetBoolean());
        Assert.False(made.GetProperty("mustChangePassword").GetBoolean());
        Assert.True(made.TryGetProperty("license", out _));
        Assert.Equal("ann", core.User?.Username);

        Assert.True(Ok(host, "eula.accept", new { news = true }).GetBoolean());
        Assert.True(core.Users.HasAcceptedEula(core.User!.Id));
        Assert.Single(core.Db.Outbox.Where(o => o.Kind == "eula.accept").ToList());   // queued for the licence server

        Assert.True(Ok(host, "auth.signOut").GetBoolean());
        Assert.Null(core.User);
        Assert.Equal(JsonValueKind.Null, Ok(host, "auth.state").GetProperty("user").ValueKind);
        // Signed out, nobody may add users.
        Error(host, "auth.create", new { firstName = "Eve", lastName = "X", email = "", username = "eve", password = "secret-123" });

        var back = SignIn(host, "ANN", "secret-123", remember: true);
        Assert.True(back.GetProperty("ok").GetBoolean());
        Assert.Equal("ann", back.GetProperty("user").GetProperty("username").GetString());
        Assert.False(back.GetProperty("needsEula").GetBoolean());
        Assert.Equal("ann", core.User?.Username);

        state = Ok(host, "auth.state");
        Assert.True(state.GetProperty("anyUsers").GetBoolean());
        Assert.Equal("ann", state.GetProperty("remembered").GetString());
        Assert.Equal("ann", state.GetProperty("user").GetProperty("username").GetString());
    }

    [Fact]
    public void FiveWrongPasswords_LockTheAccount()
    {
        var (host, _, core) = NewPc();
        MakeAdmin(host);
        Ok(host, "auth.signOut");

        for (var i = 1; i < UserService.MaxAttempts; i++)
        {
            var wrong = SignIn(host, "ann", "not-it");
            Assert.False(wrong.GetProperty("ok").GetBoolean());
            Assert.False(wrong.GetProperty("locked").GetBoolean());
            Assert.Equal(UserService.MaxAttempts - i, wrong.GetProperty("left").GetInt32());
        }
        var fifth = SignIn(host, "ann", "not-it");
        Assert.False(fifth.GetProperty("ok").GetBoolean());
        Assert.True(fifth.GetProperty("locked").GetBoolean());

        // The right password does not open it while the lock lasts.
        var right = SignIn(host, "ann", "secret-123");
        Assert.False(right.GetProperty("ok").GetBoolean());
        Assert.True(right.GetProperty("locked").GetBoolean());
        Assert.Null(core.User);
        var until = core.Users.Find("ann")!.LockedUntil!.Value;
        Assert.InRange(until, DateTime.Now.AddMinutes(4), DateTime.Now.AddMinutes(5).AddSeconds(1));

        // Once the five minutes are over, it opens again.
        core.Users.Find("ann")!.LockedUntil = DateTime.Now.AddSeconds(-1);
        core.Users.Save();
        Assert.True(SignIn(host, "ann", "secret-123").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void RecoveryKey_SignsIn_ToSetANewPassword()
    {
        var (host, _, core) = NewPc();
        MakeAdmin(host);
        var key = Ok(host, "auth.recoveryKey").GetProperty("key").GetString()!;
        Assert.True(Ok(host, "auth.state").GetProperty("recoveryKey").GetBoolean());
        Error(host, "auth.setPassword", new { old = "wrong", password = "new-pass-9", confirm = "new-pass-9" });
        Ok(host, "auth.signOut");

        // No email set up: a code can't be sent, so the recovery key is the way back in.
        Assert.Contains("recovery key", Error(host, "auth.sendCode", new { username = "ann" }));
        Error(host, "auth.recover", new { username = "ann", key = "AAAA-BBBB-CCCC" });
        var back = Ok(host, "auth.recover", new { username = "ann", key = " " + key.ToLowerInvariant().Replace("-", " ") });
        Assert.True(back.GetProperty("mustChangePassword").GetBoolean());
        Assert.Equal("ann", core.User?.Username);
        Ok(host, "auth.setPassword", new { password = "new-pass-9", confirm = "new-pass-9" });

        Ok(host, "auth.signOut");
        Assert.False(SignIn(host, "ann", "secret-123").GetProperty("ok").GetBoolean());
        Assert.True(SignIn(host, "ann", "new-pass-9").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void UserWhoIsNotAdmin_CannotSaveAnAdminKey()
    {
        var (host, _, core) = NewPc();
        MakeAdmin(host);
        Ok(host, "settings.save", new { values = new Dictionary<string, string> { ["company.name"] = "Lee Floors" }, summary = "Company name" });

        var bob = Ok(host, "auth.create", new
        {
            firstName = "Bob", lastName = "Ray", initials = "BR", email = "bob@floors.example",
            username = "bob", password = "bob-pass-1", role = "User",
        });
        Assert.False(bob.GetProperty("user").GetProperty("isAdmin").GetBoolean());
        Assert.Equal("ann", core.User?.Username);   // adding a user keeps the admin signed in

        Ok(host, "auth.signOut");
        Assert.True(SignIn(host, "bob", "bob-pass-1").GetProperty("ok").GetBoolean());

        var why = Error(host, "settings.save", new { values = new Dictionary<string, string> { ["company.name"] = "Bob's Floors" } });
        Assert.Contains("admin", why, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("Lee Floors", core.Settings.Get("company.name"));
        Error(host, "auth.create", new { firstName = "Eve", lastName = "X", email = "", username = "eve", password = "secret-123" });

        // Their own settings are theirs to save.
        var saved = Ok(host, "settings.save", new { values = new Dictionary<string, string> { ["user.theme"] = "dark" } });
        Assert.Equal("dark", saved.GetProperty("personal").GetProperty("user.theme").GetString());
        Assert.False(saved.GetProperty("isAdmin").GetBoolean());
    }

    [Fact]
    public void SettingsExported_ThenImportedIntoANewDataFolder_ComeBackTheSame()
    {
        var (a, uiA, _) = NewPc();
        MakeAdmin(a);
        var values = new Dictionary<string, string>
        {
            ["company.name"] = "Lee Floors LLC",
            ["company.phone"] = "(555) 010-2233",
            ["company.address"] = "12 Oak St\nSpringfield",
            ["tax.sales"] = "8.25",
            ["defaults.next_bid"] = "2400",
            ["proposal.terms"] = "Net 30. Prices good for 30 days.",
            ["names.bond"] = "Performance bond",
            ["subs.remindDays"] = "14",
        };
        Ok(a, "settings.save", new { values, summary = "Company setup" });
        var before = Shared(Ok(a, "settings.get"));
        foreach (var kv in values) Assert.Equal(kv.Value, before[kv.Key]);

        var file = Path.Combine(roots[0], "out", "Lee settings.cfesettings");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        uiA.SavePaths.Enqueue(file);
        Assert.Equal(file, Ok(a, "settings.export").GetString());
        Assert.True(File.Exists(file));

        var (b, uiB, coreB) = NewPc();
        MakeAdmin(b);
        Assert.Null(coreB.Settings.Get("company.name"));
        uiB.PickedFiles.Enqueue(file);
        var read = Ok(b, "settings.import");
        Assert.Equal("Lee settings.cfesettings", read.GetProperty("file").GetString());
        var imported = read.GetProperty("values").Deserialize<Dictionary<string, string>>(ApiHost.Json)!;
        Ok(b, "settings.save", new { values = imported, summary = "Imported settings" });

        var after = Shared(Ok(b, "settings.get"));
        Assert.Equal(before, after);
    }

    /// <summary>The company's settings that an export carries: the admin keys, less mail and Google.</summary>
    private static Dictionary<string, string> Shared(JsonElement get)
    {
        string[] admin = { "company.", "tax.", "defaults.", "smtp.", "proposal.", "names.", "backup.", "subs." };
        return get.GetProperty("settings").EnumerateObject()
            .Where(p => admin.Any(p.Name.StartsWith) && !p.Name.StartsWith("smtp.") && !p.Name.StartsWith("backup.g"))
            .ToDictionary(p => p.Name, p => p.Value.GetString()!);
    }
}
