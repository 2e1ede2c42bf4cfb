using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    private object TemplateCall(string method, System.Text.Json.JsonElement a) => method switch
    {
        "tpl.list" => TemplateList(),
        "tpl.get" => Out(TemplateDoc(Arg<string>(a, "id"))),
        "tpl.copy" => Copy(a),
        "tpl.save" => Save(a),
        "tpl.delete" => DeleteTemplate(a),
        "tpl.export" => Export(a),
        "tpl.import" => Import(),
        "tpl.restore" => Restore(),
        _ => throw new UserError("Unknown command: " + method),
    };

    object Copy(JsonElement a)
    {
        NeedEdit();
        return Out(CopyAsNew(TemplateDoc(Arg<string>(a, "id"))));
    }

    object DeleteTemplate(JsonElement a)
    {
        NeedEdit();
        var id = S(a, "id");
        // Comprehensive can be neither deleted nor hidden.
        if (id == LockedTemplate) throw new UserError("Comprehensive comes with BidWise and cannot be deleted.");
        if (BuiltInTemplates.Any(t => t.Item1 == id))
        {
            // A built-in template is only hidden; restoring the templates brings it back.
            // Deleting one of your own templates removes it for good.
            var hidden = HiddenTemplates();
            hidden.Add(id);
            core.Settings.Set("tpl.hidden", JsonSerializer.Serialize(hidden, Json));
        }
        else
        {
            // The index entry goes first, then the stored body under "tpl." + id.
            core.Settings.Set("tpl.index", JsonSerializer.Serialize(UserTemplates().Where(t => t.Id != id).ToList(), Json));
            core.Settings.Set("tpl." + id, null);
        }
        return TemplateList();
    }

    /// <summary>Saves the form the user is looking at as a named template. The form itself is
    /// not touched.</summary>
    object Save(JsonElement a)
    {
        NeedEdit();
        var name = S(a, "name").Trim();
        if (name.Length == 0) throw new UserError("Type a name for the template.");
        // Names are unique without regard to case.
        if (TemplateList().Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new UserError("There is already a template called \"" + name + "\". Pick another name.");
        return new { id = AddTemplate(Doc(a), name), templates = TemplateList() };
    }

    /// <summary>The picked template as a small file another company can use.</summary>
    object Export(JsonElement a)
    {
        var id = S(a, "id");
        var info = TemplateList().FirstOrDefault(t => t.Id == id) ?? throw new UserError("That template was deleted.");
        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names are cut out, so on Windows "Roof/Deck: 2" becomes
        // "RoofDeck 2". A name made only of such characters falls back to "Template".
        var baseName = string.Concat(info.Name.Split(invalid)).Trim();
        var file = ui.SaveFile("Export Sample Template", "BidWise sample template (*.cfetemplate)|*.cfetemplate",
            (baseName.Length > 0 ? baseName : "Template") + ".cfetemplate", core.UserDir("Exports"));
        if (file is null) return null;
        File.WriteAllText(file, JsonSerializer.Serialize(new { lorrazoTemplate = 1, name = info.Name, fields = Lorrazo.Contracts.FieldMap.ToFields(TemplateDoc(id)) }, Json));
        return file;
    }

    /// <summary>Brings in a sample template file and stores it as one of your own. The name is taken from the
    /// file, and is given a number at the end rather than replacing one the company already has,
    /// so importing the same file twice never overwrites what is there.</summary>
    object Import()
    {
        NeedEdit();
        var file = ui.OpenFile("Import Sample Template", "BidWise sample template (*.cfetemplate)|*.cfetemplate|All files|*.*", core.UserDir("Imports"));
        if (file is null) return null;
        string name = null;
        Dictionary<string, string> fields = null;
        // Unreadable JSON is treated like a file without fields. Errors reading the disk are not
        // caught.
        try { (name, fields) = ReadTemplateFile(File.ReadAllText(file)); }
        catch (JsonException) { }
        if (fields is null) throw new UserError("\"" + Path.GetFileName(file) + "\" is not a BidWise sample template. Ask for the file made with Settings › Sample Templates › Export.");

        name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(file) : name.Trim();
        var taken = TemplateList().Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = name;
        // Names compare without regard to case: with "Roofing" and "Roofing (2)" taken, the import
        // becomes "Roofing (3)".
        for (var n = 2; taken.Contains(candidate); n++) candidate = $"{name} ({n})";

        // A new id as well, in case a shared file names one the company is already using.
        return new { id = AddTemplate(Lorrazo.Contracts.FieldMap.FromFields(fields, Guid.NewGuid()), candidate), name = candidate, templates = TemplateList() };
    }
    object Restore()
    {
        NeedEdit();
        // Brings back every hidden built-in template. Templates of your own that were deleted stay
        // gone.
        core.Settings.Set("tpl.hidden", null);
        return TemplateList();
    }

    // ---------- TV screen ----------
    // A PC set up in TV mode shows the office board. Every PC writes its own board, scrambled with the
    // company key, into one file in a folder the company already shares between its PCs
    // (<folder>\tv\<machine>-<user>.cfetv), so two people saving at the same moment never share a file.
    // The TV reads every file in that folder and shows the combined board.

    private bool TvOn => core.Settings.Get("tv.on") == "1";

    private string TvKey {
        get { var c = core.Settings.Get("tv.key"); return string.IsNullOrEmpty(c) ? null : core.Secrets.Unprotect(c); }
    }

    /// <summary>
    /// Everything the TV setup page can do, in one place.
    /// </summary>
    private async Task<object> TvCall(string method, System.Text.Json.JsonElement a)
    {
        switch (method)
        {
            case "tv.state":
                return TvState();
            case "tv.activate":
                {
                    // The typed code is trimmed. Any refusal shows the server's message.
                    var pinCheck = await Gateway.TvAsync("activate", new Dictionary<string, object> { ["code"] = S(a, "code").Trim() });
                    if (!pinCheck.Ok || pinCheck.Data is not { } pc) throw new UserError(pinCheck.Message ?? "That TV code did not work.");
                    // The server's details are stored before the PC is marked as a TV, and an
                    // earlier removal is cleared.
                    TvSave(pc);
                    core.Settings.Set("tv.on", "1");
                    core.Settings.Set("tv.removed", null);
                    Serilog.Log.Information("This PC is now the TV screen {Name}", core.Settings.Get("tv.name"));
                    return TvState();
                }
            case "tv.check":
                {
                    if (!TvOn) return TvState();
                    var bl = await Gateway.TvAsync("check", new Dictionary<string, object> { ["token"] = core.Settings.Get("tv.token") });
                    if (bl.Ok && bl.Data is { } blgood)
                    {
                        TvSave(blgood);
                        core.Settings.Set("tv.removed", null);
                    }
                    else
                    {
                        // The two codes that mean "stop running this as a TV screen". Everything
                        // else (offline) is worth trying again later.
                        var blTvCode = bl.ErrorCode;
                        // Any other failure leaves tv.removed as it was. tv.lastCheck is stamped
                        // either way.
                        var blRevoked = blTvCode is "tv_removed" or "business_only";
                        if (blRevoked) core.Settings.Set("tv.removed", bl.Message);
                    }
                    core.Settings.Set("tv.lastCheck", DateTime.UtcNow.ToString("o"));
                    return TvState();
                }
            case "tv.setup":
                if (!TvOn) throw new UserError("This PC is not a TV screen.");
                // Only these keys are taken. True and false are stored as "1" and "0", anything
                // else as its text. A non-object argument changes nothing.
                foreach (var k in new[] { "screens", "board", "board2", "wwa", "size", "page", "startWin", "awake" })
                    if (a.ValueKind == System.Text.Json.JsonValueKind.Object && a.TryGetProperty(k, out var v))
                        core.Settings.Set("tv." + k, v.ValueKind == System.Text.Json.JsonValueKind.True ? "1" : v.ValueKind == System.Text.Json.JsonValueKind.False ? "0" : v.ToString());
                // With no folder argument the setting is left alone. An empty one clears it, and
                // any other must exist on this PC.
                if (Arg<string>(a, "folder") is { } folder)
                {
                    if (folder.Length > 0 && !Directory.Exists(folder))
                        throw new UserError("That folder was not found on this PC. Pick the company's shared folder (OneDrive, Google Drive, Dropbox, Box or the office server).");
                    core.Settings.Set("tv.folder", folder.Length > 0 ? folder : null);
                }
                // An empty PIN leaves the stored PIN unchanged.
                if (Arg<string>(a, "pin") is { Length: > 0 } pin)
                {
                    if (!pin.All(char.IsDigit) || pin.Length < 4 || pin.Length > 8) throw new UserError("The PIN is 4 to 8 numbers.");
                    core.Settings.Set("tv.pin", PinHash(pin));
                }
                return TvState();
            case "tv.pickFolder":
                return ui.PickFolder("Pick the company's shared folder (the same one the office PCs use)", core.Settings.Get("tv.folder") ?? Backup.Detect("OneDrive"));
            case "tv.pinOk":
                return TvPinOk(S(a, "pin"));
            case "tv.leave":
                if (!TvPinOk(S(a, "pin"))) throw new UserError("That PIN is not right.");
                // The folder, wwa, size, page, startWin, awake and the PIN salt stay.
                foreach (var k in new[] { "on", "token", "id", "name", "screens", "board", "board2", "company", "key", "pin", "removed", "lastCheck" })
                    core.Settings.Set("tv." + k, null);
                Serilog.Log.Information("This PC left TV mode");
                return TvState();
            case "tv.board":
                return TvBoard();
            case "tv.publish":
                return TvPublish(a);
            case "tv.team":
                var action = S(a, "action");
                // Only these actions are passed on, with only the arguments that were given.
                if (action is not ("add" or "change" or "code" or "remove")) throw new UserError("Unknown TV action.");
                var b = new Dictionary<string, object>();
                foreach (var k in new[] { "tvId", "name", "board" })
                { var v = Arg<string>(a, k); if (v is not null) b[k] = v; }
                if (Arg<int?>(a, "screens") is { } n) b["screens"] = n;
                {
                    var bdTv = await Gateway.TvTeamAsync(action, b);
                    return Reply(bdTv, false);
                }
            default:
                throw new UserError("Unknown request: " + method);
        }
    }

    private void TvSave(System.Text.Json.JsonElement d)
    {
        // A missing or null value gives null and leaves that setting as it was. True and false
        // become "1" and "0".
        string Value(string k) =>
            d.TryGetProperty(k, out var v) && v.ValueKind is not (System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined)
                ? (v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : v.ValueKind is System.Text.Json.JsonValueKind.True ? "1" : v.ValueKind is System.Text.Json.JsonValueKind.False ? "0" : v.ToString())
                : null;
        foreach (var k in new[] { "token", "name", "screens", "board", "company" })
            if (Value(k) is { } value)
                core.Settings.Set("tv." + k, value);
        if (Value("tvId") is { } id) core.Settings.Set("tv.id", id);
        // The key is stored only when non-empty, and only in protected form. TvKey unprotects it.
        if (Value("tvKey") is { Length: > 0 } e) core.Settings.Set("tv.key", core.Secrets.Protect(e));
    }

    private object TvState()
    {
        // folderExists looks for the tv subfolder, which TvPublish creates on its first write.
        var f = core.Settings.Get("tv.folder");
        var page = core.Settings.Get("tv.page");
        // Unknown stored values fall back to one screen, jobs then deliveries, and size "l".
        // startWin and awake are on unless set to "0".
        return new
        {
            on = TvOn,
            name = core.Settings.Get("tv.name") ?? "",
            company = core.Settings.Get("tv.company") ?? "",
            screens = core.Settings.Get("tv.screens") == "2" ? 2 : 1,
            board = core.Settings.Get("tv.board") == "deliveries" ? "deliveries" : "jobs",
            board2 = core.Settings.Get("tv.board2") == "jobs" ? "jobs" : "deliveries",
            wwa = core.Settings.Get("tv.wwa") == "1",
            size = core.Settings.Get("tv.size") ?? "l",
            // The page is in MB; anything below 5 falls back to the default.
            page = int.TryParse(page, out var p) && p >= 5 ? p : ApiHost.JfDefaultLimitMb,
            startWin = core.Settings.Get("tv.startWin") != "0",
            awake = core.Settings.Get("tv.awake") != "0",
            hasPin = !string.IsNullOrEmpty(core.Settings.Get("tv.pin")),
            folder = f ?? "",
            folderExists = f is not null && Directory.Exists(Path.Combine(f, TvDir)),
            // Set while the licence is refused for good (company removed, or the plan is no longer Business).
            removed = core.Settings.Get("tv.removed"),
            lastCheck = core.Settings.Get("tv.lastCheck"),
        };
    }

    private string PinHash(string pin)
    {
        // The salt is made once and kept, and leaving TV mode does not clear it, so a PIN set
        // later reuses it. The hash is SHA-256 of "salt:pin".
        var salt = core.Settings.Get("tv.salt") ?? Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        core.Settings.Set("tv.salt", salt);
        return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt + ":" + pin)));
    }

    private bool TvPinOk(string pin)
    {
        var stored = core.Settings.Get("tv.pin");
        // With no PIN stored every entry passes, even an empty one. With a PIN, an empty entry
        // never does. The hashes are compared in fixed time.
        return string.IsNullOrEmpty(stored) || (pin.Length > 0 && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(stored), System.Text.Encoding.UTF8.GetBytes(PinHash(pin))));
    }

    /// <summary>
    /// Writes this PC's board, scrambled with the company key, into the company folder.
    /// </summary>
    object TvPublish(JsonElement a)
    {
        // Publishes to Hub.CompanyFolder, not the tv.folder setting that TvBoard reads.
        var folder = Hub.CompanyFolder;
        var tvKey = Arg<string>(a, "tvKey");
        // A missing folder or key comes back as published false with a reason, not as an error.
        if (folder is null || !Directory.Exists(folder) || string.IsNullOrEmpty(tvKey)) return new { published = false, reason = folder is null ? "no_folder" : "no_key" };
        if (!a.TryGetProperty("board", out var board) || board.ValueKind != System.Text.Json.JsonValueKind.Object) throw new UserError("Nothing to send to the TV.");
        var b = System.Text.Json.Nodes.JsonNode.Parse(board.GetRawText())!.AsObject();
        // Prices never go onto the shared board.
        StripPrices(b);

        // The machine and who is signed in at it, and a time to sort by.
        b["pc"] = System.Environment.MachineName;
        b["by"] = core.User?.FullName ?? "";
        b["at"] = DateTime.UtcNow.ToString("o");
        var toSend = System.Text.Encoding.UTF8.GetBytes(b.ToJsonString());
        // The limit applies to the UTF-8 size before encryption: 8,000,000 bytes.
        if (toSend.Length > 8_000_000) throw new UserError("The board is too large to send to the TV.");

        var dir = Path.Combine(folder, TvDir);
        Directory.CreateDirectory(dir);
        // One file per machine and user. Anything but letters, digits, '-' and '_' becomes '_',
        // e.g. "FRONT DESK" and "j.smith" give "FRONT_DESK-j_smith".
        var machine = new string((System.Environment.MachineName + "-" + (core.User?.Username ?? "pc")).Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        var file = Path.Combine(dir, machine + TvExt);
        // Written under a .tmp name and then moved over the old file, so a reader finds the old
        // board or the complete new one. The .tmp name does not end in TvExt, so the TV's scan
        // passes it over.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, TvLock(toSend, tvKey));
        File.Move(tmp, file, true);
        return new { published = true };
    }

    /// <summary>
    /// Brings in what the other PCs in the office have put in the shared folder, one row per job,
    /// the newest version of each job, and who sent it last and when.
    /// </summary>
    object TvBoard()
    {
        if (!TvOn) throw new UserError("This PC is not a TV screen.");
        var tvKey = TvKey ?? throw new UserError("This TV has no company key yet. Check the internet connection, then restart BidWise.");
        var folder = core.Settings.Get("tv.folder");
        if (folder is null) return new { jobs = System.Array.Empty<object>(), co = new { }, sender = System.Array.Empty<object>(), reason = "no_folder" };
        var dir = Path.Combine(folder, TvDir);
        if (!Directory.Exists(dir)) return new { jobs = System.Array.Empty<object>(), co = new { }, sender = System.Array.Empty<object>(), reason = "no_files" };

        var senders = new List<System.Text.Json.Nodes.JsonObject>();
        var badFiles = 0;
        foreach (var file in Directory.EnumerateFiles(dir, "*" + TvExt))
        {
            // Any failure on one file is logged, and only that file is skipped.
            try
            {
                // Files that have not been written for a long time belong to PCs that are gone.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TvFileMaxAge) continue;
                var plain = TvOpen(File.ReadAllText(file), tvKey);
                if (plain is null) { badFiles++; continue; } // written with a different company's key
                if (System.Text.Json.Nodes.JsonNode.Parse(plain) is System.Text.Json.Nodes.JsonObject o) senders.Add(o);
            }
            catch (Exception ex) { Serilog.Log.Information("TV board file {File} skipped: {Msg}", Path.GetFileName(file), ex.Message); }
        }
        // Newest first. "at" is UTC round-trip text of fixed width, so ordinal order is time
        // order. A sender without "at" sorts last.
        senders.Sort((x, y) => string.CompareOrdinal(y["at"]?.ToString(), x["at"]?.ToString()));
        var rows = new Dictionary<string, System.Text.Json.Nodes.JsonNode>();
        var co = new System.Text.Json.Nodes.JsonObject();
        foreach (var o in senders)
        {
            if (o["jobs"] is System.Text.Json.Nodes.JsonArray js) foreach (var j in js)
                {
                    var id = j?["id"]?.ToString();
                    // The newest sender's copy of a job wins, and later senders only add jobs not
                    // seen yet. Rows without an id are dropped.
                    if (id is not null && !rows.ContainsKey(id)) rows[id] = j!.DeepClone();
                }
            // For each company detail the newest PC's value wins.
            if (o["co"] is System.Text.Json.Nodes.JsonObject c) foreach (var kv in c) if (!co.ContainsKey(kv.Key) && kv.Value is not null) co[kv.Key] = kv.Value.DeepClone();
        }
        return new
        {
            jobs = new System.Text.Json.Nodes.JsonArray(rows.Values.ToArray()),
            co,
            // Newest PCs first.
            sender = senders.Select(p => new { pc = p["pc"]?.ToString(), @by = p["by"]?.ToString(), at = p["at"]?.ToString() }).ToArray(),
            bad = badFiles,
            reason = senders.Count == 0 ? "no_files" : null,
        };
    }

    /// <summary>
    /// Takes every price out of the board before it is shared: the money records, and number fields
    /// named as a cost, price, total or amount. Whatever else is in the board stays exactly as it was.
    /// </summary>
    static void StripPrices(System.Text.Json.Nodes.JsonNode n)
    {
        // The keys are copied to a list first, so entries can be removed while looping.
        if (n is System.Text.Json.Nodes.JsonObject o)
            foreach (var k in o.Select(kv => kv.Key).ToList())
            {
                var v = o[k];
                // Only numbers are removed by name, so a number held as a string stays. Names
                // match without regard to case: "laborCost": 450 and "subtotal": 900 go, while
                // "costCode": 12 stays unless MoneyNumbers lists it. An object or array under such
                // a name is searched, not removed. Money records go whatever they hold.
                var scalar = v is System.Text.Json.Nodes.JsonValue jv && (jv.TryGetValue<double>(out _) || jv.TryGetValue<decimal>(out _) || jv.TryGetValue<long>(out _));
                if (MoneyRecords.Contains(k)) o.Remove(k);
                else if (scalar && (MoneyNumbers.Contains(k) || k.EndsWith("Cost", StringComparison.OrdinalIgnoreCase) || k.EndsWith("Price", StringComparison.OrdinalIgnoreCase) || k.EndsWith("Total", StringComparison.OrdinalIgnoreCase) || k.EndsWith("Amount", StringComparison.OrdinalIgnoreCase))) o.Remove(k);
                else StripPrices(v!);
            }
        else if (n is System.Text.Json.Nodes.JsonArray arr)
            foreach (var v in arr) StripPrices(v!);
    }

    /// <summary>Scrambles the board with the company key (AES-GCM) under a small plain header.</summary>
    internal static string TvLock(byte[] plain, string keyB64)
    {
        // The key must decode to 16, 24 or 32 bytes, or AesGcm throws.
        var key = Convert.FromBase64String(keyB64);
        // A fresh random 12-byte nonce for every write under the same key.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length]; var tag = new byte[16];
        // The associated text "lorrazo-tv-1" is bound into the tag. TvOpen must pass the same text
        // or no file opens.
        using (var gcm = new System.Security.Cryptography.AesGcm(key, 16)) gcm.Encrypt(nonce, plain, cipher, tag, System.Text.Encoding.ASCII.GetBytes("lorrazo-tv-1"));
        return JsonSerializer.Serialize(new { type = "lorrazo-tv", v = 1, nonce = Convert.ToBase64String(nonce), tag = Convert.ToBase64String(tag), data = Convert.ToBase64String(cipher) });
    }

    /// <summary>Back to the board, or null if the file is not one of ours or the key does not match.</summary>
    internal static string TvOpen(string file, string keyB64)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(file);
            var r = doc.RootElement;
            // A file of another type, or one missing a field, reads as null rather than failing.
            if (r.GetProperty("type").GetString() != "lorrazo-tv") return null;
            var nonce = Convert.FromBase64String(r.GetProperty("nonce").GetString()!);
            var tag = Convert.FromBase64String(r.GetProperty("tag").GetString()!);
            var data = Convert.FromBase64String(r.GetProperty("data").GetString()!);
            var plain = new byte[data.Length];
            using var gcm = new System.Security.Cryptography.AesGcm(Convert.FromBase64String(keyB64), 16);
            // A wrong key or altered data fails the tag check and throws, which comes back as null
            // below.
            gcm.Decrypt(nonce, data, tag, plain, System.Text.Encoding.ASCII.GetBytes("lorrazo-tv-1"));
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    private async Task<object> UpdateCall(string method, System.Text.Json.JsonElement a)
    {
        switch (method)
        {
            case "upd.check":
                if (IsDemo)
                {
                    Release newer = null;
                    // In the demo a failed check is ignored and no update is shown.
                    try { newer = await Updates.CheckAsync(); } catch { }
                    return new { current = Updates.Current, lastCheck = (string)null, state = Updates.State, mode = "Manual Update", skipped = false,
                        latest = newer?.Version, update = newer == null ? null : new { newer.Version, newer.Date, newer.Headline, newer.Notes, newer.DemoSize } };
                }
                var auto = Arg<bool>(a, "auto");
                var mode = UpdateMode();
                // The daily look-up is recorded whether or not it succeeds: a computer that is off the network
                // must not go looking for the server on every start.
                if (auto) core.Settings.Set("updates.lastCheck", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                Release latestRelease;
                try { latestRelease = await Updates.CheckAsync(); }
                catch (UserError) when (auto) { return new { current = Updates.Current, mode, upToDate = true }; }
                // A skipped version is hidden only from automatic checks.
                var skipped = auto && latestRelease is not null && core.Settings.Get("updates.skip") == latestRelease.Version;
                return new { current = Updates.Current, latest = latestRelease, state = Updates.State, mode, skipped };
            case "upd.setMode":
                var m = S(a, "mode") == "Auto-Update" ? "Auto-Update" : "Manual Update";
                core.Settings.Set("defaults.update_mode", m);
                return m;
            case "upd.notes":
                // The newest release that is newer than this one and has a file to install.
                return new { current = Updates.Current, releases = Updates.Releases,
                    latest = Updates.Releases.FirstOrDefault(r => r.Url != null && Updater.Compare(r.Version, Updates.Current) > 0)?.Version };
            case "upd.skip":
                core.Settings.Set("updates.skip", S(a, "version"));
                return true;
            case "upd.download":
                {
                    var v = S(a, "version");
                    // Only a release listed by an earlier check can be downloaded.
                    var r = Updates.Releases.FirstOrDefault(r => r.Version == v) ?? throw new UserError("Check for updates first (Help › Check now).");
                    if (IsDemo) // The demo installs the demo file with its own hash.
                    {
                        var dem = r with { Url = r.DemoUrl ?? "https://downloads.example/download/BidWise-Demo.msi", Size = r.DemoSize, Sha256 = r.DemoSha256 };
                        // With no published hash the file has to be signed.
                        Updates.StartDownload(dem, ui.SignerOf, r.DemoSha256 == null);
                        return Progress();
                    }
                    Updates.StartDownload(r, ui.SignerOf, false);
                    return Progress();
                }
            case "upd.progress":
                return Progress();
            case "upd.cancel":
                Updates.Cancel();
                return Progress();
            case "upd.install":
                if (Updates.State != "ready" || Updates.File is null) throw new UserError("The update is not downloaded yet.");
                Serilog.Log.Information("Installing update {Version} from {File}", Updates.Pending?.Version, Updates.File);
                ui.RunInstaller(Updates.File);
                return true;
            default:
                throw new UserError("Unknown command: " + method);
        }
    }

    string UpdateMode() => core.Settings.Get("defaults.update_mode") == "Auto-Update" ? "Auto-Update" : "Manual Update";
    object Progress() => new { state = Updates.State, got = Updates.Got, total = Updates.Pending?.Size ?? 0L, version = Updates.Pending?.Version, error = Updates.Error };
}
