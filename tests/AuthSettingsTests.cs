/*
 * Walks through sign-up, sign-in and sign-out, the wrong-password lock, recovery by key, the
 * admin-only Settings keys and a settings export and import between two data folders, all through
 * TestApp's Call and Reply. Fails and SignIn wrap the two most used calls, and Shared picks out
 * the company keys an export round trip is compared on. Each test starts from its own TestApp,
 * most from TestApp.SignedIn, where "pat" with password "secret12" is the signed-in admin.
 */
using System.Text.Json;
using Lorrazo.Api;
using Lorrazo.Data;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>Signing in, the users of a PC and the Settings page (auth.*, eula.accept, settings.*)
/// through ApiHost's public entry, as the desktop window calls it.</summary>
public sealed class AuthSettingsTests
{
    /// <summary>The error <paramref name="method"/> answers with: it must fail.</summary>
    private static async Task<string> Fails(TestApp app, string method, object? args = null)
    {
        // Reply is used instead of Call so a refusal comes back as data; a null error fails the
        // test, and the text is returned for callers that check its wording.
        var error = TestApp.Error(await app.Reply(method, args));
        Assert.NotNull(error);
        return error;
    }

    /// <summary>
    /// remember defaults to false; with true, auth.state reports the name back as "remembered".
    /// </summary>
    private static Task<JsonElement> SignIn(TestApp app, string username, string password, bool remember = false) =>
        app.Call("auth.signIn", new { username, password, remember });

    [Fact]
    public async Task FirstUser_SignOut_SignInAgain()
    {
        // A new TestApp has an empty data folder: no users and nobody signed in.
        using var app = new TestApp();
        var core = app.Core;
        var state = await app.Call("auth.state");
        Assert.False(state.GetProperty("anyUsers").GetBoolean());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("user").ValueKind);

        // The first user needs no admin: it is the Admin, and is signed in.
        var made = await app.Call("auth.create", new
        {
            firstName = "Ann", lastName = "Lee", initials = "", email = "ann@floors.example",
            username = "ann", password = "secret-123",
        });
        Assert.True(made.GetProperty("ok").GetBoolean());
        Assert.True(made.GetProperty("user").GetProperty("isAdmin").GetBoolean());
        // initials was sent empty, so it is made from the first letters of the first and last
        // names: Ann Lee gives "AL".
        Assert.Equal("AL", made.GetProperty("user").GetProperty("initials").GetString());
        // A new user has not accepted the EULA yet, and a password the user chose needs no change.
        Assert.True(made.GetProperty("needsEula").GetBoolean());
        Assert.False(made.GetProperty("mustChangePassword").GetBoolean());
        Assert.True(made.TryGetProperty("license", out _));
        Assert.Equal("ann", core.User?.Username);

        // The acceptance, sent with news = true, is stored for the user and leaves exactly one
        // eula.accept item in the outbox.
        Assert.True((await app.Call("eula.accept", new { news = true })).GetBoolean());
        Assert.True(core.Users.HasAcceptedEula(core.User!.Id));
        Assert.Single(core.Db.Outbox.Where(o => o.Kind == "eula.accept").ToList());   // queued for the licence server

        Assert.True((await app.Call("auth.signOut")).GetBoolean());
        Assert.Null(core.User);
        Assert.Equal(JsonValueKind.Null, (await app.Call("auth.state")).GetProperty("user").ValueKind);
        // Signed out, nobody may add users.
        await Fails(app, "auth.create", new { firstName = "Eve", lastName = "X", email = "", username = "eve", password = "secret-123" });

        // The username is typed in capitals and still matches "ann", and the reply shows the
        // stored spelling; needsEula is false because the acceptance above was kept.
        var back = await SignIn(app, "ANN", "secret-123", remember: true);
        Assert.True(back.GetProperty("ok").GetBoolean());
        Assert.Equal("ann", back.GetProperty("user").GetProperty("username").GetString());
        Assert.False(back.GetProperty("needsEula").GetBoolean());
        Assert.Equal("ann", core.User?.Username);

        state = await app.Call("auth.state");
        Assert.True(state.GetProperty("anyUsers").GetBoolean());
        // remember: true on the last sign-in is why the name comes back as remembered.
        Assert.Equal("ann", state.GetProperty("remembered").GetString());
        Assert.Equal("ann", state.GetProperty("user").GetProperty("username").GetString());
    }

    [Fact]
    public async Task FiveWrongPasswords_LockTheAccount()
    {
        using var app = await TestApp.SignedIn();
        var core = app.Core;
        // Signs out first so every attempt below goes through auth.signIn with nobody signed in.
        await app.Call("auth.signOut");

        // Runs MaxAttempts - 1 wrong tries, each counting left down by one: with 5 attempts, try 1
        // leaves 4 and try 4 leaves 1, and none of them locks yet.
        for (var i = 1; i < UserService.MaxAttempts; i++)
        {
            var wrong = await SignIn(app, "pat", "not-it");
            Assert.False(wrong.GetProperty("ok").GetBoolean());
            Assert.False(wrong.GetProperty("locked").GetBoolean());
            Assert.Equal(UserService.MaxAttempts - i, wrong.GetProperty("left").GetInt32());
        }
        // The MaxAttempts-th wrong try is the one that locks the account.
        var fifth = await SignIn(app, "pat", "not-it");
        Assert.False(fifth.GetProperty("ok").GetBoolean());
        Assert.True(fifth.GetProperty("locked").GetBoolean());

        // The right password does not open it while the lock lasts.
        var right = await SignIn(app, "pat", "secret12");
        Assert.False(right.GetProperty("ok").GetBoolean());
        Assert.True(right.GetProperty("locked").GetBoolean());
        Assert.Null(core.User);
        // LockedUntil must lie about five minutes ahead: no earlier than four minutes from now and
        // no later than five minutes and a second, slack for the time the test has taken.
        var until = core.Users.Find("pat")!.LockedUntil!.Value;
        Assert.InRange(until, DateTime.Now.AddMinutes(4), DateTime.Now.AddMinutes(5).AddSeconds(1));

        // Once the five minutes are over, it opens again.
        core.Users.Find("pat")!.LockedUntil = DateTime.Now.AddSeconds(-1);
        // Moves the lock a second into the past and saves it, so the next sign-in sees it expired
        // without the test waiting.
        core.Users.Save();
        Assert.True((await SignIn(app, "pat", "secret12")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task RecoveryKey_SignsIn_ToSetANewPassword()
    {
        using var app = await TestApp.SignedIn();
        // auth.recoveryKey answers the key text; auth.state then reports that the user has one.
        var key = (await app.Call("auth.recoveryKey")).GetProperty("key").GetString()!;
        Assert.True((await app.Call("auth.state")).GetProperty("recoveryKey").GetBoolean());
        // Changing the password while signed in normally needs the old one, and "wrong" is
        // refused.
        await Fails(app, "auth.setPassword", new { old = "wrong", password = "new-pass-9", confirm = "new-pass-9" });
        await app.Call("auth.signOut");

        // No email set up: a code can't be sent, so the recovery key is the way back in.
        Assert.Contains("recovery key", await Fails(app, "auth.sendCode", new { username = "pat" }));
        // A made-up key is refused.
        await Fails(app, "auth.recover", new { username = "pat", key = "AAAA-BBBB-CCCC" });
        // The real key is sent in lower case, with spaces in place of its dashes and a leading
        // space, and still works, so the match ignores case, spacing and dashes; it signs pat in
        // with mustChangePassword set.
        var back = await app.Call("auth.recover", new { username = "pat", key = " " + key.ToLowerInvariant().Replace("-", " ") });
        Assert.True(back.GetProperty("mustChangePassword").GetBoolean());
        Assert.Equal("pat", app.Core.User?.Username);
        // After a recovery sign-in the new password is set without the old one, unlike the refused
        // call above.
        await app.Call("auth.setPassword", new { password = "new-pass-9", confirm = "new-pass-9" });

        await app.Call("auth.signOut");
        // The old password no longer opens the account; the new one does.
        Assert.False((await SignIn(app, "pat", "secret12")).GetProperty("ok").GetBoolean());
        Assert.True((await SignIn(app, "pat", "new-pass-9")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task UserWhoIsNotAdmin_CannotSaveAnAdminKey()
    {
        using var app = await TestApp.SignedIn();
        var core = app.Core;
        // The admin sets company.name first so the refused save by a plain user below can be
        // checked against it.
        await app.Call("settings.save", new { values = new Dictionary<string, string> { ["company.name"] = "Lee Floors" }, summary = "Company name" });

        // role = "User" makes a plain user, and the reply shows isAdmin false.
        var bob = await app.Call("auth.create", new
        {
            firstName = "Bob", lastName = "Ray", initials = "BR", email = "bob@floors.example",
            username = "bob", password = "bob-pass-1", role = "User",
        });
        Assert.False(bob.GetProperty("user").GetProperty("isAdmin").GetBoolean());
        Assert.Equal("pat", core.User?.Username);   // adding a user keeps the admin signed in

        await app.Call("auth.signOut");
        Assert.True((await SignIn(app, "bob", "bob-pass-1")).GetProperty("ok").GetBoolean());

        // company.name is an admin key: the save is refused with a message naming admins, and the
        // stored value stays "Lee Floors".
        var why = await Fails(app, "settings.save", new { values = new Dictionary<string, string> { ["company.name"] = "Bob's Floors" } });
        Assert.Contains("admin", why, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("Lee Floors", core.Settings.Get("company.name"));
        await Fails(app, "auth.create", new { firstName = "Eve", lastName = "X", email = "", username = "eve", password = "secret-123" });

        // Their own settings are theirs to save.
        var saved = await app.Call("settings.save", new { values = new Dictionary<string, string> { ["user.theme"] = "dark" } });
        // user.theme comes back under personal, the user's own settings, and isAdmin reports the
        // plain user.
        Assert.Equal("dark", saved.GetProperty("personal").GetProperty("user.theme").GetString());
        Assert.False(saved.GetProperty("isAdmin").GetBoolean());
    }

    [Fact]
    public async Task SettingsExported_ThenImportedIntoANewDataFolder_ComeBackTheSame()
    {
        using var a = await TestApp.SignedIn();
        // One or more values per kept admin prefix, including a two-line address and
        // number-looking strings, so line breaks and text such as "8.25" must come back unchanged.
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
        await a.Call("settings.save", new { values, summary = "Company setup" });
        var before = Shared(await a.Call("settings.get"));
        // Each saved value must read back as sent before the export is tried.
        foreach (var kv in values) Assert.Equal(kv.Value, before[kv.Key]);

        var file = Path.Combine(a.Dir, "out", "Lee settings.cfesettings");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The save dialog answers with the queued path, and settings.export replies with the path
        // it wrote.
        a.Ui.SavePaths.Enqueue(file);
        Assert.Equal(file, (await a.Call("settings.export")).GetString());
        Assert.True(File.Exists(file));

        // A second signed-in TestApp with its own data folder; its company.name is unset, so the
        // values can only arrive through the import.
        using var b = await TestApp.SignedIn();
        Assert.Null(b.Core.Settings.Get("company.name"));
        b.Ui.PickedFiles.Enqueue(file);
        // Import answers the file's name and its values; the test then saves those values itself.
        var read = await b.Call("settings.import");
        Assert.Equal("Lee settings.cfesettings", read.GetProperty("file").GetString());
        // The values are read with ApiHost.Json, the serializer options of the API itself.
        var imported = read.GetProperty("values").Deserialize<Dictionary<string, string>>(ApiHost.Json)!;
        await b.Call("settings.save", new { values = imported, summary = "Imported settings" });

        // Only the Shared keys are compared, so settings that differ between the two folders for
        // other reasons don't count.
        Assert.Equal(before, Shared(await b.Call("settings.get")));
    }

    /// <summary>The company's settings that an export carries: the admin keys, less mail and Google.</summary>
    private static Dictionary<string, string> Shared(JsonElement get)
    {
        // smtp. and backup. are in the admin list too, but the filter then drops every smtp. key
        // and every key starting backup.g, keeping other backup. keys such as backup.pcFolder.
        string[] admin = { "company.", "tax.", "defaults.", "smtp.", "proposal.", "names.", "backup.", "subs." };
        return get.GetProperty("settings").EnumerateObject()
            .Where(p => admin.Any(p.Name.StartsWith) && !p.Name.StartsWith("smtp.") && !p.Name.StartsWith("backup.g"))
            .ToDictionary(p => p.Name, p => p.Value.GetString()!);
    }
}
