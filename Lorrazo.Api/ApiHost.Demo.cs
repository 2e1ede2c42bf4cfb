/*
 * Reads, saves, exports and imports the app's settings, handles email and Google Drive sign-in,
 * runs the automatic backup, and gates and drives the sample demo. Each method works through the
 * shared core object: its settings store, signed-in user and license. Settings are split into
 * machine-wide keys, which only admins may change, and per-user keys starting with "user.".
 * Secrets are stored through core.Secrets and only their presence is reported back. Demo methods
 * act only when the app runs as the demo, and they keep a DemoState counter that is saved after
 * each change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    // ---------------------- settings ----------------------

    private object SettingsGet()
    {
        // Shared values (company profile, the form, eSignature) stay machine-wide; personal ones are per user.
        var shared = core.Db.Settings.Where(s => s.UserId == null).ToList()
            .Where(s => s.Key != "smtp.password" && s.Key != "backup.gToken"
                        && s.Key != "mail.oauthToken" && !s.Key.StartsWith("tpl."))
            .ToDictionary(s => s.Key, s => s.Value);
        // The shared map above leaves out the SMTP password, both stored tokens and every "tpl."
        // key, so none reach the caller. Personal values come back unfiltered, and with nobody
        // signed in the map is empty rather than null.
        var mine = core.User is { } me
            ? core.Db.Settings.Where(s => s.UserId == me.Id).ToDictionary(s => s.Key, s => s.Value)
            : new Dictionary<string, string>();
        // Mark the sample demo into the About line, so a screenshot says what it is on its own. The installed app's name is untouched.
        var version = UpdateService.InstalledVersion();
        // The sales mark wins over the demo mark, so at most one is appended.
        if (AppPaths.Sales) version += DemoMode.SalesMark;
        else if (IsDemo) version += DemoMode.DemoMark;
        // Secrets appear only as flags. mailHasPassword tells whether a password is stored, and
        // gDrive is the stored account email (or a generic label) when a Drive token exists,
        // otherwise null. nextBid is computed only for a signed-in user.
        return new
        {
            settings = shared,
            personal = mine,
            mailHasPassword = !string.IsNullOrEmpty(core.Settings.Get("smtp.password")),
            mail = MailInfo(),
            gDrive = core.Settings.Get("backup.gToken") is { Length: > 0 } t ? core.Settings.Get("backup.gEmail") ?? "your Google account" : null,
            gClient = GoogleDrive.LoadClient(core.Paths.Root) != null,
            effectiveDefaults = new
            {
                salesTaxPct = core.Settings.SalesTaxPct,
                laborTaxPct = core.Settings.LaborTaxPct,
                includeLaborTax = core.Settings.IncludeLaborTax,
                bondPct = core.Settings.BondPct,
                contingencyPct = core.Settings.ContingencyPct,
                burdenPct = core.Settings.BurdenPct,
                bondName = core.Settings.BondName,
                contingencyName = core.Settings.ContingencyName,
                burdenName = core.Settings.BurdenName,
                laborGp = core.Settings.LaborGp,
                materialGp = core.Settings.MaterialGp,
                varianceFlagPct = core.Settings.VarianceFlagPct,
                companyName = core.Settings.CompanyName,
            },
            isAdmin = core.User?.Role == Role.Admin,
            nextBid = core.User == null ? null : core.NextBid(),
            paths = new { root = core.Paths.Root, db = core.Paths.DbFile, logs = core.Paths.Logs },
            backupPlan = Backup.Sizes(core),
            version, build = UpdateService.CurrentSha,
            demo = (object?)null, salesDemo = (object?)null,
            backupsAreSnapshots = core.License?.ProjectLabel != "per job folder" && !AppPaths.Personal,
        };
    }

    private object PickLogo()
    {
        // The admin check comes before the file dialog, so a non-admin gets an error without
        // seeing a picker.
        NeedAdmin();
        var path = ui.OpenFile("Company logo", "Images (*.jpg;*.jpeg;*.bmp;*.png)|*.jpg;*.jpeg;*.bmp;*.png",
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        // A cancelled dialog returns null to the caller.
        if (path == null) return null!;
        var bytes = File.ReadAllBytes(path);
        // 512,000 bytes is exactly the 500 KB in the message. The size uses integer division, so a
        // 600,000-byte file reports 585 KB.
        if (bytes.Length > 512_000)
            throw new UserError($"The logo is {bytes.Length / 1024} KB. Pick a JPG or BMP of 500 KB or less.");
        // Any extension other than .png or .bmp, including .jpg and .jpeg, is labelled as JPEG.
        var mime = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            _ => "image/jpeg",
        };
        // The image comes back as a base64 data URL plus its name and size. Nothing is stored
        // here.
        return new { dataUrl = $"data:{mime};base64,{Convert.ToBase64String(bytes)}", file = Path.GetFileName(path), bytes = bytes.Length };
    }

    private object SettingsExport()
    {
        // The suggested file name carries today's date as yyyy-MM-dd. Cancelling returns null.
        var path = ui.SaveFile("Export settings", "BidWise settings (*.cfesettings)|*.cfesettings",
            $"BidWise settings {DateTime.Today:yyyy-MM-dd}.cfesettings", core.Paths.Root);
        if (path == null) return null!;
        // Only machine-wide keys matching an admin prefix are written, minus every "smtp." and
        // "backup.g" key, so no mail server settings or Drive token end up in the file.
        var values = core.Db.Settings.Where(s => s.UserId == null).ToList()
            .Where(s => AdminPrefixes.Any(s.Key.StartsWith) && !s.Key.StartsWith("smtp.") && !s.Key.StartsWith("backup.g"))
            .ToDictionary(s => s.Key, s => s.Value);
        // The options copy the shared Json options and add indentation. The keys sit under
        // "values", which is the property import reads.
        File.WriteAllText(path, JsonSerializer.Serialize(
            new { app = "LORRAZO Estimating", version = AppCore.VersionLabel, exported = DateTime.Now, values },
            new JsonSerializerOptions(Json) { WriteIndented = true }));
        return path;
    }

    private object SettingsImport()
    {
        // Import is admin-only, unlike export above.
        NeedAdmin();
        var path = ui.OpenFile("Import settings", "BidWise settings (*.cfesettings)|*.cfesettings|All files|*.*", core.Paths.Root);
        if (path == null) return null!;
        try
        {
            // A missing "values" property makes GetProperty throw KeyNotFoundException. A
            // non-object or non-string value makes EnumerateObject or GetString throw
            // InvalidOperationException. Both are turned into the friendly error below.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var values = new Dictionary<string, string?>();
            foreach (var p in doc.RootElement.GetProperty("values").EnumerateObject())
            {
                // The same filter as export is applied, so a hand-edited file cannot bring in
                // other keys. JSON nulls are kept as null.
                if (AdminPrefixes.Any(p.Name.StartsWith) && !p.Name.StartsWith("smtp.") && !p.Name.StartsWith("backup.g"))
                    values[p.Name] = p.Value.ValueKind != JsonValueKind.Null ? p.Value.GetString() : null;
            }
            // The filtered values are only returned, not saved. Storing them is left to a later
            // SettingsSave call.
            return new { values, file = Path.GetFileName(path) };
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Other failures, such as an unreadable file, pass through unchanged.
            throw new UserError("That file is not a BidWise settings export.");
        }
    }

    /// <summary>
    /// Throws a user-facing error when no Google client configuration loads from the app root.
    /// Drive sign-in and the folder check depend on it.
    /// </summary>
    private GoogleDrive.Client DriveClient() =>
        GoogleDrive.LoadClient(core.Paths.Root)
        ?? throw new UserError("Google sign-in is not set up in this copy of LORRAZO BidWise yet. Put google-client.json next to LORRAZO - Advanced Estimating Worksheet.exe (see README), or use Synced folder on this PC.");

    // ---------------------- email ----------------------

    private object TestMail()
    {
        // The test goes to the signed-in user's own address. A null result means the send worked;
        // otherwise the result carries a Reason and Tips.
        var problem = core.SendMailWhy(Me.Email, "LORRAZO BidWise test email",
            "Email from LORRAZO BidWise works.\r\nEmail PDF, sub reminders and team invites will be sent from this address.",
            null, null, null, null);
        // The invariant culture gives month/day/year with 12-hour time and AM/PM whatever the PC's
        // locale.
        var at = DateTime.Now.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture);
        if (problem == null)
        {
            // On success, the current mail signature is recorded as the tested one, along with the
            // time. On failure only the tested marker is cleared, so testedAt keeps the last
            // successful time.
            core.Settings.Set("smtp.tested", core.MailSignature());
            core.Settings.Set("mail.testedAt", at);
        }
        else
        {
            core.Settings.Set("smtp.tested", (string?)null);
        }
        // The current signature is returned with the outcome, and tips default to an empty array
        // so the caller never gets null.
        return new
        {
            ok = problem == null,
            to = Me.Email,
            at,
            reason = problem?.Reason,
            tips = problem?.Tips ?? Array.Empty<string>(),
            signature = core.MailSignature(),
        };
    }

    /// <summary>
    /// The account email is shown only in a signed-in provider mode, never in "smtp" mode. The
    /// microsoft and google flags tell whether each provider's client configuration is present.
    /// </summary>
    private object MailInfo() => new
    {
        mode = core.MailMode,
        email = core.MailMode == "smtp" ? null : core.Settings.Get("mail.oauthEmail"),
        tested = core.MailTested,
        testedAt = core.Settings.Get("mail.testedAt"),
        microsoft = MailAccount.LoadClient("microsoft", core.Paths.Root) != null,
        google = MailAccount.LoadClient("google", core.Paths.Root) != null,
    };

    private async Task<object> MailSignIn(string provider)
    {
        // Only the two provider names are accepted.
        if (provider is not ("microsoft" or "google"))
            throw new UserError("Choose Microsoft or Google.");
        var client = MailAccount.LoadClient(provider, core.Paths.Root)
            ?? throw new UserError("Sign in with " + (provider == "google" ? "Google" : "Microsoft") + " is not switched on in this copy of LORRAZO BidWise yet. Use Other email for now, or Email PDF › Open in my email program.");
        // Sign-in opens the provider's page through ui.Open. If it throws, none of the settings
        // below change, so the previous mail mode stays.
        var result = await new MailAccount(provider, client).SignInAsync(ui.Open, default);
        core.Settings.Set("mail.mode", provider);
        // Only the refresh token is kept, protected by core.Secrets, next to the account email.
        core.Settings.Set("mail.oauthToken", core.Secrets.Protect(result.RefreshToken));
        core.Settings.Set("mail.oauthEmail", result.Email);
        Log.Information("Email signed in with {Provider} as {Email}", provider, result.Email);
        // A test email is sent at once, so the reply also says whether sending works with the new
        // account.
        return new { mail = MailInfo(), test = TestMail() };
    }

    /// <summary>
    /// Clears the mode, token, account email and tested marker. mail.testedAt is left as it was.
    /// </summary>
    private object MailSignOut()
    {
        core.Settings.Set("mail.mode", (string?)null);
        core.Settings.Set("mail.oauthToken", (string?)null);
        core.Settings.Set("mail.oauthEmail", (string?)null);
        core.Settings.Set("smtp.tested", (string?)null);
        return MailInfo();
    }

    // ---------------------- Google Drive backup ----------------------

    private async Task<object> DriveSignIn()
    {
        // The refresh token is protected before storing. A failed sign-in throws before anything
        // is saved.
        var result = await new GoogleDrive(DriveClient()).SignInAsync(ui.Open, default);
        core.Settings.Set("backup.gToken", core.Secrets.Protect(result.RefreshToken));
        core.Settings.Set("backup.gEmail", result.Email);
        Log.Information("Google Drive backup signed in as {Email}", result.Email);
        // When the provider returns no email, a generic label is shown instead.
        return new { email = result.Email ?? "your Google account" };
    }

    private async Task<bool> DriveSignOut()
    {
        // The remote revoke is tried only when a token is stored, it unprotects to a non-empty
        // value, and a client config loads. Otherwise the local sign-out still happens.
        if (core.Settings.Get("backup.gToken") is { Length: > 0 } stored
            && core.Secrets.Unprotect(stored) is { Length: > 0 } token
            && GoogleDrive.LoadClient(core.Paths.Root) is { } client)
        {
            // An exception from the revoke propagates before the two settings below are cleared.
            await new GoogleDrive(client).RevokeAsync(token);
        }
        core.Settings.Set("backup.gToken", (string?)null);
        core.Settings.Set("backup.gEmail", (string?)null);
        return true;
    }

    private async Task<object> DriveCheck(string link)
    {
        // The link must yield a folder id, or the user is told to copy the folder address.
        var folderId = GoogleDrive.FolderId(link)
            ?? throw new UserError("That does not look like a Google Drive folder link. Open the folder on drive.google.com and copy the address bar.");
        var stored = core.Settings.Get("backup.gToken");
        var token = stored is { Length: > 0 } ? core.Secrets.Unprotect(stored) : null;
        // A missing token and one that unprotects to nothing both get the same "sign in first"
        // error.
        if (string.IsNullOrEmpty(token))
            throw new UserError("Press Sign in with Google first.");
        // The folder's name comes back so the user can confirm the link points where they meant.
        return new { name = await new GoogleDrive(DriveClient()).FolderNameAsync(token, folderId, default) };
    }

    private async Task<bool> AutoBackupAsync(bool force = false)
    {
        // Re-entry guard. The check and the set run before any await, so a second call made while
        // a backup runs returns false at once.
        if (autoBackupRunning) return false;
        autoBackupRunning = true;
        try
        {
            var who = core.User?.Username;
            // Preparing runs on the calling thread; only Execute is moved to the thread pool.
            var plan = Backup.Prepare(core, force);
            Backup.Result? result = null;
            string? error = null;
            try
            {
                result = await Task.Run(() => Backup.Execute(plan, who));
            }
            catch (Exception e)
            {
                // An execution failure is logged and handed to Finish as a message instead of
                // being thrown.
                Log.Warning(e, "Automatic backup failed");
                error = e.Message;
            }
            // Finish runs with either the result or the error, so the outcome is always recorded.
            Backup.Finish(core, result, error);
            // Returns true only when at least one file was written. A failed run or one that wrote
            // nothing gives false.
            return result?.Written is { Count: > 0 };
        }
        finally
        {
            // The guard is cleared even if Prepare or Finish throws, so later backups are not
            // blocked.
            autoBackupRunning = false;
        }
    }

    private object SettingsSave(Dictionary<string, string> values, string? summary = null)
    {
        // A personal license may not point either backup folder key at a company folder. The whole
        // save is refused before anything is written.
        if (Backup.Personal(core)
            && values.Where(kv => kv.Key is "backup.cloudFolder" or "backup.pcFolder")
                     .Any(kv => Backup.IsCompanyFolder(kv.Value)))
            throw new UserError("Company folders come with LORRAZO BidWise Business. Your license is LORRAZO BidWise Personal, so pick your own OneDrive, Google Drive, Dropbox, a USB drive or a folder on this PC.");

        // The previous values are captured for the history entry. Per-user keys, the SMTP password
        // and Google backup keys are left out, so the history never holds them.
        var before = new Dictionary<string, string?>();
        foreach (var key in values.Keys.Where(k => !k.StartsWith("user.") && k != "smtp.password" && !k.StartsWith("backup.g")))
            before[key] = core.Settings.Get(key);

        foreach (var kv in values)
        {
            var key = kv.Key.Trim();
            // Per-user keys are saved against the signed-in user and need no admin rights.
            if (key.StartsWith("user."))
            {
                core.Settings.Set(key, kv.Value, Me.Id);
                continue;
            }
            // An unknown key stops the loop. Keys handled earlier in this loop stay saved.
            if (!AdminPrefixes.Any(key.StartsWith))
                throw new UserError("Unknown setting: " + key);
            // Google backup keys are skipped quietly; only the Drive sign-in and sign-out methods
            // set them.
            if (key.StartsWith("backup.g")) continue;
            // The admin check is per key, so a non-admin sending any machine-wide key fails at
            // that key.
            NeedAdmin();
            if (key == "smtp.password")
            {
                // A blank password leaves the stored one in place, so posting the form with an
                // empty field does not wipe it.
                if (!string.IsNullOrEmpty(kv.Value))
                    core.Settings.Set(key, core.Secrets.Protect(kv.Value));
            }
            else
            {
                core.Settings.Set(key, kv.Value);
            }
        }

        // Changing defaults.mode reloads the board rules, except in the sales build.
        if (values.ContainsKey("defaults.mode") && !AppPaths.Sales)
            Board.GetRules();

        // A history entry is written only when at least one machine-wide key was sent.
        if (before.Count > 0)
        {
            List<SettingsHistory> history;
            try
            {
                // Missing history starts as "[]", and unreadable history is replaced by an empty
                // list instead of failing the save.
                history = JsonSerializer.Deserialize<List<SettingsHistory>>(core.Settings.Get("meta.history") ?? "[]", Json)
                          ?? new List<SettingsHistory>();
            }
            catch
            {
                history = new List<SettingsHistory>();
            }
            // The newest entry goes first. Without a summary, three changed keys read "3
            // setting(s) changed".
            history.Insert(0, new SettingsHistory(
                DateTime.Now.ToString("MM/dd/yyyy h:mm tt"),
                Me.FullName + (Me.Role == Role.Admin ? " (Admin)" : ""),
                string.IsNullOrWhiteSpace(summary) ? $"{before.Count} setting(s) changed" : summary,
                before));
            // The history is capped at 500 entries, so the oldest fall off.
            core.Settings.Set("meta.history", JsonSerializer.Serialize(history.Take(500).ToList(), Json));
            Log.Information("Settings saved: {Summary}", summary);
        }
        // The fresh settings are returned so the caller sees the saved state.
        return SettingsGet();
    }

    // ---------------------- demo ----------------------

    private static bool IsDemo => AppPaths.Demo;

    /// <summary>
    /// Null unless the current license is a DemoLicense.
    /// </summary>
    private DemoState? Demo => (core.License as DemoLicense)?.State;

    private void DemoGate(string method)
    {
        // Outside the demo every method is allowed.
        if (!IsDemo) return;
        if (DemoOff.TryGetValue(method, out var off))
            throw new UserError(DemoMode.Off(off));
        if (SalesDemoOff.TryGetValue(method, out var salesOff))
        {
            UserError error;
            // Importing files gets its error from DemoUi. Other disabled features get a plain
            // error tagged with the feature name.
            if (salesOff != "Importing files")
            {
                error = new UserError(DemoMode.Off(salesOff));
                error.DemoOff = salesOff;
            }
            else
            {
                error = DemoUi.Off(salesOff);
            }
            throw error;
        }
        // QuickBooks Online calls are blocked unless listed in DemoQboOk.
        if (method.StartsWith("qbo.") && !DemoQboOk.Contains(method))
            throw new UserError(DemoMode.Off("QuickBooks Online"));
    }

    private static Dictionary<string, string> DemoSettings(Dictionary<string, string> values)
    {
        // In the demo, every "company." key except company.installWith is dropped, so the sample
        // company's profile cannot be changed.
        if (!IsDemo) return values;
        return values
            .Where(kv => !kv.Key.StartsWith("company.", StringComparison.Ordinal) || kv.Key == "company.installWith")
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    private void DemoBeforeNew(EstimateDocument d)
    {
        var state = Demo;
        if (state == null) return;
        // After expiry, new estimates are refused, while opening and printing stay possible.
        if (state.Expired)
            throw new UserError("Your 30 days with the LORRAZO BidWise demo are up. Time to decide! The sample jobs stay open to look around and print, but changes need the real LORRAZO BidWise (30-day free trial, starts empty).");
        // The counter is saved before the ping, so the count survives even if the ping never
        // completes.
        state.Made++;
        state.Save(null);
        // Pings go out for estimates 1, 2, 3, then 5, 10, 15 and so on. The task is not awaited,
        // so it never delays the new estimate.
        if (core.License is DemoLicense license && (state.Made <= 3 || state.Made % 5 == 0))
            _ = license.PingAsync(state, "estimate");
    }

    private static void DemoMark(XLWorkbook wb)
    {
        if (!IsDemo) return;
        foreach (var sheet in wb.Worksheets)
        {
            // Inserting above row 1 shifts every existing row down by one to make room for the
            // notice.
            sheet.Row(1).InsertRowsAbove(1);
            var cell = sheet.Cell(1, 1);
            cell.Value = "SAMPLE · made with LORRAZO BidWise Demo (a made-up company). Get the real LORRAZO BidWise at vendor.example";
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.FromHtml("#C2410C");
            sheet.PageSetup.Header.Center.AddText("SAMPLE · LORRAZO BidWise Demo");
            sheet.PageSetup.Footer.Center.AddText("SAMPLE · made-up company");
        }
    }

    private object DemoInfo()
    {
        // Without a DemoState, a fresh one supplies defaults. The total length in days is 30 plus
        // any extra days.
        var state = Demo ?? new DemoState();
        return new
        {
            demo = true,
            registered = state.Registered,
            name = state.Name,
            company = state.Company,
            email = state.Email,
            phone = state.Phone,
            made = state.Made,
            expired = state.Expired,
            stopped = state.Stopped,
            daysLeft = state.DaysLeft(DemoMode.Today),
            days = 30 + state.ExtraDays,
            started = state.Started,
            trialUrl = "https://www.vendor.example/trial",
            samplePassword = "admin123",
            companyName = core.Settings.Get("company.name"),
            seeded = core.Settings.Get("demo.seeded"),
            salesDemo = AppPaths.SalesDemo,
            salesView = state.SalesConnected ? "connected" : "free",
        };
    }

    private async Task<object> DemoCall(string method, JsonElement a)
    {
        if (!IsDemo)
            throw new UserError("This is only in the LORRAZO BidWise demo.");
        // Every case below needs a demo state.
        var s = Demo ?? throw new UserError("The demo could not start.");
        switch (method)
        {
            case "demo.state":
                return DemoInfo();

            case "demo.start":
            {
                var name = S(a, "name").Trim();
                var company = S(a, "company").Trim();
                var email = S(a, "email").Trim();
                var phone = S(a, "phone").Trim();
                // Any view other than "personal" becomes "business".
                var view = S(a, "view") == "personal" ? "personal" : "business";
                if (!s.Registered)
                {
                    // Identity and key checks run only until the demo is registered.
                    DemoCheckWho(name, company, email);
                    // Only digits are kept, so "12 34 56" becomes "123456" and passes the length
                    // check.
                    var code = new string(S(a, "code").Where(char.IsDigit).ToArray());
                    if (code.Length != 6)
                        throw new UserError("Type the 6-digit key from the email we sent you.");
                    // Key confirmation happens only with a DemoLicense. A non-null problem string
                    // is shown to the user as the error.
                    if (core.License is DemoLicense license
                        && await license.ConfirmKeyAsync(s, email.ToLowerInvariant(), code) is { } problem)
                        throw new UserError(problem);
                    s.Name = name;
                    s.Company = company;
                    s.Email = email;
                    s.Phone = phone;
                    // The confirmed email is stored lowercased, matching what was sent for
                    // confirmation.
                    s.EmailConfirmed = email.ToLowerInvariant();
                }
                // The start date is set only once.
                s.Started ??= DemoMode.Today.ToString("yyyy-MM-dd");
                s.Opens++;
                if (AppPaths.SalesDemo)
                {
                    if (S(a, "salesView") is "connected" or "free")
                        s.SalesView = S(a, "salesView");
                }
                else
                {
                    s.View = view;
                }
                s.Save(null);
                // Computed before the rebuild: true only when sample jobs were seeded before and
                // are now stale, so the very first build is not reported as renewed.
                var renewed = !string.IsNullOrEmpty(core.Settings.Get("demo.seeded")) && DemoSeed.Stale(core);
                if (DemoSeed.Stale(core))
                {
                    DemoSeed.Build(core, DemoMode.Today, s.Name);
                    if (renewed)
                        Log.Information("Demo: sample jobs built fresh for {V}", AppCore.Version);
                }
                // A stored view wins over the one just sent.
                core.Settings.Set("test.viewAs", s.View ?? view);
                if (core.License is DemoLicense pinger)
                    _ = pinger.PingAsync(s, s.Opens == 1 ? "first" : "open");
                return DemoSignIn(renewed);
            }

            case "demo.sendKey":
            {
                var name = S(a, "name").Trim();
                var company = S(a, "company").Trim();
                var email = S(a, "email").Trim().ToLowerInvariant();
                // An already registered demo sends no key.
                if (s.Registered)
                    return new { sent = false, registered = true };
                DemoCheckWho(name, company, email);
                if (core.License is DemoLicense license
                    && await license.SendKeyAsync(s, email, name, company) is { } problem)
                    throw new UserError(problem);
                Log.Information("Demo: key emailed");
                return new
                {
                    sent = true,
                    email,
                    days = 30,
                    offline = core.License is DemoLicense { IsOffline: true },
                };
            }

            // A reset needs a signed-in user. It rebuilds the sample jobs, then switches back to
            // the demo user.
            case "demo.reset":
                NeedSignedIn();
                s.Resets++;
                s.Save(null);
                DemoSeed.Build(core, DemoMode.Today, s.Name);
                core.Settings.Set("test.viewAs", s.View ?? "business");
                core.User = core.Users.Find("demo");
                Log.Information("Demo: sample jobs reset");
                return DemoInfo();

            case "demo.trial":
                ui.Open("https://www.vendor.example/trial");
                return true;

            case "demo.download":
                ui.Open("https://app.vendor.example/download/BidWise-Demo.msi");
                return true;

            case "demo.salesView":
                NeedSignedIn();
                return SdView(a);

            case "demo.salesGet":
                ui.Open("https://vendor.example");
                return true;

            case "demo.switchApp":
                return SdSwitchApp();

            // Unlike the other pings, this one is awaited so the returned info reflects it.
            case "demo.ping":
                if (core.License is DemoLicense demoLicense)
                    await demoLicense.PingAsync(s, "ping");
                return DemoInfo();

            default:
                throw new UserError("Unknown demo call.");
        }
    }

    private static void DemoCheckWho(string name, string company, string email)
    {
        // Name and company need at least two characters each.
        if (name.Length < 2)
            throw new UserError("Type your name.");
        if (company.Length < 2)
            throw new UserError("Type your company's name.");
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$"))
            throw new UserError("Type a valid email address.");
    }

    private void NeedSignedIn()
    {
        // Reads Me and discards the value, so whatever Me's getter does is the only effect.
        _ = Me;
    }

    private object DemoSignIn(bool renewed = false)
    {
        // The demo user must already exist from seeding, or the user is asked to reopen the demo.
        var user = core.Users.Find("demo")
            ?? throw new UserError("The sample jobs are not ready. Close the demo and open it again.");
        core.User = user;
        core.Paths.UserDir(user.Username);
        // The licence agreement is accepted on the demo user's behalf, which is why needsEula is
        // false below.
        if (!core.Users.HasAcceptedEula(user.Id))
            core.Users.AcceptEula(user.Id);
        Log.Information("Demo: signed in");
        return new
        {
            ok = true,
            user = UserDto(user),
            mustChangePassword = false,
            license = Lic(),
            needsEula = false,
            warning = (object?)null,
            notice = (object?)null,
            demo = DemoInfo(),
            renewed,
        };
    }

    private object AcceptEula(bool? news = null)
    {
        var user = Me;
        // Safe to call repeatedly: acceptance is recorded once, though the report is queued on
        // every call.
        if (!core.Users.HasAcceptedEula(user.Id))
            core.Users.AcceptEula(user.Id);
        QueueEulaReport(user, news);
        return true;
    }
}
