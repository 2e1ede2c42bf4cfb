using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using Serilog;
using Lorrazo.Data;

namespace Lorrazo.Api;

/// LORRAZO Sync Hub, the company's own sync. Instead of writing into a cloud
/// drive's folder (and fighting it over locked files), it posts each file to
/// LORRAZO's site, which keeps it and hands it to the other people.
///
/// Teams mode uses the company's own zero-knowledge server on the office
/// server. Every bid and Job Folder file a user changes is encrypted on THIS
/// PC with a company key that never leaves the company; the server holds
/// only sealed bytes. Email and phone changes still travel under the account
/// key, because staying signed in on another device depends on them.
public sealed partial class HubSync
{
    public async Task<int> Recover(UserRow me, string code)
    {
        if (!IsMaster)
            throw new UserError("Only your company's Master user can recover the company's bids.");

        var (pub, _) = PcKey();
        // This PC's public key is registered again when the hub has none or a different one, so
        // the new wrap below is made for a key the hub knows.
        var st = await Call("state");
        // It can forget THIS machine even though its account is still signed in.
        if (st.GetProperty("registered").GetBoolean() == false
            || st.GetProperty("pubOnServer").GetString() != pub)
            await Call("register", new Dictionary<string, object?> { ["pub"] = pub });

        var rec = await Call("recovery");
        string salt = rec.GetProperty("salt").GetString()!;
        int iter = rec.GetProperty("iter").GetInt32();
        // A null from UnlockWithCode means the code does not open it. The emergency wrap is tried
        // only when the main one fails.
        byte[]? k = HubCrypto.UnlockWithCode(code, salt, iter, rec.GetProperty("wrapped").GetString()!);
        // The emergency key opens what the code would have opened.
        if (k == null && rec.GetProperty("emergency") is var e && e.ValueKind == JsonValueKind.Object)
            k = HubCrypto.UnlockWithCode(code, e.GetProperty("salt").GetString()!,
                                         e.GetProperty("iter").GetInt32(),
                                         e.GetProperty("wrapped").GetString()!);
        if (k == null)
            throw new UserError("That key is not right. Check each group of 4 "
                + "(letters and numbers, no O or I).");

        // Rewrap it for THIS PC and stand it up again.
        var (wrapped, wrapperPub) = HubCrypto.WrapFor(pub, k);
        await Call("wrap", new Dictionary<string, object?>
        {
            ["items"] = new List<Dictionary<string, object?>>
            {
                new() { ["machineId"] = "self", ["wrapped"] = wrapped, ["wrapperPub"] = wrapperPub },
            },
        });
        // The key is kept here only after the wrap call has returned.
        KeepKey(k);
        core.Settings.Set("hub.keyVer", rec.GetProperty("keyVer").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture));

        // Fetch what was saved, so the bids are back before anything is signed.
        var pulled = new List<object>();
        // With the folder out of reach the count is 0 and the bids come on a later pull.
        if (FolderReachable)
            await Pull(me, k, pulled, new List<object>());

        Stamp();
        return pulled.Count;
    }

    public List<(string id, string label)> Missing()
    {
        var list = new List<(string id, string label)>();
        // These ids go to the site and into the report signature, so renaming one triggers a fresh
        // report.
        if (IsTeam && CompanyFolder == null)
            list.Add(("company_folder", "Pick your company's shared folder"));
        if (!ModeChosen)
            list.Add(("sync_choice", "Pick a sync option"));
        // The first print comes before any reprint; both need a Master with the lock and key here.
        if (HasLock && IsMaster && KeyReady && !RecoveryPrinted)
            list.Add(("recovery_key", IsTeam ? "Print the company recovery key" : "Print your recovery key"));
        else if (HasLock && IsMaster && KeyReady && TeamChange != null)
            // Only when a Member actually signed a change: one with nothing
            // pending does not need to be nagged about a new key they never had.
            list.Add(("recovery_reprint", "Print a new recovery key (the team changed)"));
        // A backup folder that stopped being writable used to fail in the log
        // and nowhere else, so a company could lose its files without hearing.
        var bad = core.Settings.Get("backup.testBad");
        if (!string.IsNullOrEmpty(bad))
            list.Add(("backup_test", "Fix the backup folder: " + bad));
        // Everyone has to pick a backup next place: the team's shared folder,
        // or their own PC. A cloud account no longer fills this in.
        if (!IsTeam && Backup.CloudFolder(core) == null && !Backup.LinkMode(core))
            list.Add(("backup_place", "Pick where the daily backup goes"));
        return list;
    }


    /// How is this computer doing?
    /// cloud = everything is being copied somewhere  \
    /// pc    = one place only                          >- a shield, not a fight
    /// error = it has stopped working / needs attention
    private static bool Older(string? when, TimeSpan age)
    {
        // A missing or unparsable time counts as older, so an absent stamp reads as overdue.
        return when == null || !DateTime.TryParse(when, System.Globalization.CultureInfo.InvariantCulture,
                  System.Globalization.DateTimeStyles.None, out var t) || DateTime.Now - t > age;
    }

    public string Level()
    {
        // Backups are "error" only when auto backup is on and both the last backup and the install
        // are over three days old. A missing install time counts as now, so a fresh PC is never
        // flagged. In teams mode, queued changes with Last older than three days are also "error".
        var stale = TimeSpan.FromDays(3);

        // The daily backup has not run, and has not run LONG enough that a
        // timer or a display change cannot be the explanation — so say so.
        // The nightly catch-up and the startup decision now make overdue
        // backups repair themselves quickly; three days is grace, not delay.
        if (core.Settings.Get("backup.auto") != "0" && Older(core.Settings.Get("backup.last"), stale)
            && Older(core.Settings.Get("hub.installedAt") ?? DateTime.Now.ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture), stale))
            return "error";

        // In teams mode every change now goes to the company's server first;
        // a change that has been waiting too long means it could not get out.
        if (IsTeam && KeyReady && Queued > 0 && Older(Last, stale))
            return "error";

        // "pc" means nothing is copied beyond this machine: no team folder with its key, no cloud
        // folder, no link mode.
        if (!(IsTeam && KeyReady && CompanyFolder != null) && Backup.CloudFolder(core) == null && !Backup.LinkMode(core))
            return "pc";             // only in one place right now

        return "cloud";              // in the cloud
    }

    /// Tell the website whether this computer is properly backed up, so a
    /// user who never logs into LORRAZO still finds out before anything is lost.
    public async Task ReportBackupState()
    {
        if (core.License is null) return;
        // Written once, on the first report; Level reads it.
        if (core.Settings.Get("hub.installedAt") == null)
            core.Settings.Set("hub.installedAt", DateTime.Now.ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture));
        var missing = Missing();
        var level = Level();
        // Only tell the site when something changed since the last report.
        var sig = level + ":" + string.Join(",", missing.Select(x => x.id));
        // The signature joins level and ids, e.g. "pc:sync_choice,backup_place"; the same one as
        // last time skips the call.
        if (core.Settings.Get("hub.reported") == sig) return;
        var r = await core.License.BackupStateAsync(new Dictionary<string, object?>
        {
            ["ok"] = missing.Count == 0,
            ["missing"] = missing.Select(x => x.id).ToList(),
            ["level"] = level,
        });
        // Only an accepted report is remembered, so a failed one is sent again next time.
        if (r.Ok)
            core.Settings.Set("hub.reported", sig);
    }

    /// This Member's member id, once Master has approved them.
    public string? MemberId => core.Settings.Get("hub.memberId");

    /// True when Job Folders can be shared through the company's folder.
    public bool JfShareReady => IsTeam && FolderReachable && CanLock;

    private string JfShareDir(Guid id) =>
        Path.Combine(CompanyFolder!, "Job Folders", N(id));

    /// Why Job Folders cannot be shared right now, or null when they can.
    public string? JfShareWhy()
    {
        if (!IsTeam) return null;
        if (CompanyFolder == null)
            return "Pick your company's shared folder (Settings › Backup / restore) to share Job Folders with your team.";
        if (!FolderReachable)
            return "Your company's shared folder can't be reached right now. The files are kept on this PC and go up when it is back.";
        if (!CanLock)
            return "The company key is not on this PC yet. Connect to the internet and wait a minute.";
        return null;
    }

    /// Seals every changed file of a Job Folder into the company folder, drops
    /// the ones that were removed, and writes the sealed list last.
    public int JfPush(Guid id, JobFolder jf)
    {
        if (!JfShareReady) return 0;
        var dir = JfShareDir(id);
        var files = Path.Combine(dir, "files");
        Directory.CreateDirectory(files);
        int pushed = 0;
        // Links are never sealed; only files whose shared hash lags their current one go up.
        foreach (var f in jf.Index.Files.Where(f => f.Kind != "link" && f.SharedSha != f.Sha))
        {
            var path = jf.PathOf(f);
            // A missing file keeps its old SharedSha and is tried again next push.
            if (!File.Exists(path)) continue;
            // The label binds each sealed file to its folder and file id.
            var sealedText = Seal("jf", N(id) + ":" + f.Id, File.ReadAllBytes(path));
            var tmp = Path.Combine(files, f.Id + ".cfelock.tmp");
            File.WriteAllText(tmp, sealedText);
            File.Move(tmp, Path.Combine(files, f.Id + FileExt), true);
            f.SharedSha = f.Sha;
            pushed++;
        }
        // Only sealed files no longer in the index are deleted; a delete that fails is tried again
        // next push.
        var keep = jf.Index.Files.Select(f => f.Id + FileExt).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var old in Directory.EnumerateFiles(files, "*.cfelock").Where(x => !keep.Contains(Path.GetFileName(x))))
        {
            try { File.Delete(old); }
            catch (IOException) { }
        }
        // The index is saved with the new SharedSha values before the sealed list goes up.
        jf.Save();
        // The list is written last, so a reader never finds it naming files not yet sealed.
        var index = Seal("jfi", N(id), Encoding.UTF8.GetBytes(JsonSerializer.Serialize(jf.Index, ApiHost.Json)));
        var tmpIndex = Path.Combine(dir, "index.cfelock.tmp");
        File.WriteAllText(tmpIndex, index);
        File.Move(tmpIndex, Path.Combine(dir, "index.cfelock"), true);
        return pushed;
    }

    /// Takes the team's newer copy of a Job Folder: files that only moved are
    /// moved, changed ones are opened from the company folder, and files the
    /// team removed are removed here too.
    public bool JfPull(Guid id, JobFolder jf)
    {
        if (!JfShareReady) return false;
        var dir = JfShareDir(id);
        var indexPath = Path.Combine(dir, "index.cfelock");
        // No sealed list yet means nothing has been shared.
        if (!File.Exists(indexPath)) return false;
        JfIndex? remote;
        try
        {
            remote = JsonSerializer.Deserialize<JfIndex>(Unseal(File.ReadAllText(indexPath), "Job Folder list").Item2, ApiHost.Json);
        }
        catch (Exception ex) when (ex is UserError or JsonException)
        {
            Log.Warning(ex, "Job Folder team list of {Id}", id);
            return false;
        }
        // Only a strictly newer stamp is taken.
        if (remote == null || remote.Stamp <= jf.Index.Stamp) return false;

        bool failed = false;
        foreach (var f in remote.Files.Where(f => f.Kind != "link"))
        {
            var target = jf.PathOf(f);
            var mine = jf.Index.Files.FirstOrDefault(x => x.Id == f.Id);
            // A file with the same hash is only moved, never re-read. The path check ignores case,
            // so a rename in case alone moves nothing.
            if (mine != null && mine.Sha == f.Sha && File.Exists(jf.PathOf(mine)))
            {
                if (!jf.PathOf(mine).Equals(target, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(jf.PathOf(mine), target, true);
                }
            }
            else
            {
                var source = Path.Combine(dir, "files", f.Id + FileExt);
                if (!File.Exists(source)) continue;
                try
                {
                    var bytes = Unseal(File.ReadAllText(source), f.Name).Item2;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.WriteAllBytes(target, bytes);
                    // Mtime comes from the written file so the index matches this disk.
                    f.Mtime = File.GetLastWriteTimeUtc(target).Ticks;
                }
                catch (UserError ex)
                {
                    Log.Warning("Job Folder file {Name}: {Why}", f.Name, ex.Message);
                    failed = true;
                }
            }
        }
        // After any failure nothing is deleted and the list is not replaced, so the local stamp
        // stays older and the whole pull runs again.
        if (failed) return false;
        // Only files that were shared before are removed; files added here and never pushed stay.
        foreach (var gone in jf.Index.Files.Where(x => remote.Files.All(r => r.Id != x.Id) && x.SharedSha != null).ToList())
        {
            var path = jf.PathOf(gone);
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException) { }
        }
        // Marking every file shared keeps a pulled file from being pushed straight back.
        foreach (var f in remote.Files)
            f.SharedSha = f.Sha;
        jf.Replace(remote);
        return true;
    }

    private string JfTeamFile =>
        Path.Combine(CompanyFolder!, "Job Folders", "team-settings.cfelock");

    /// The size limit for the team's Job Folders, kept here and, when sharing
    /// works, sealed into the company folder for everyone.
    public void JfSetTeamLimit(int mb)
    {
        // The limit is always kept locally; the sealed copy is only written when sharing works.
        core.Settings.Set("jf.teamLimitMb", mb.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!JfShareReady) return;
        Directory.CreateDirectory(Path.GetDirectoryName(JfTeamFile)!);
        File.WriteAllText(JfTeamFile, Seal("jfs", "team", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { limitMb = mb }))));
    }

    public int? JfTeamLimit()
    {
        // The folder's value wins and refreshes the local setting. Any failure falls back to that
        // setting, or null when it does not parse.
        if (JfShareReady && File.Exists(JfTeamFile))
        {
            try
            {
                using var doc = JsonDocument.Parse(Unseal(File.ReadAllText(JfTeamFile), "Job Folder settings").Item2);
                var mb = doc.RootElement.GetProperty("limitMb").GetInt32();
                core.Settings.Set("jf.teamLimitMb", mb.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return mb;
            }
            catch (Exception ex) when (ex is UserError or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                Log.Debug(ex, "Job Folder team settings");
            }
        }
        return int.TryParse(core.Settings.Get("jf.teamLimitMb"), out var limit) ? limit : null;
    }

    public Dictionary<string, string>? LockKeysFor(string route)
    {
        if (AppPaths.Sales || AppPaths.Demo) return null;
        var k = CompanyKey();
        return k is null ? null : DataLock.KeysFor(route, k);
    }

    /// What the last lock tick saw.
    public JsonElement? LockLast =>
        core.Settings.Get("lock.last") is { Length: > 0 } j ? JsonSerializer.Deserialize<JsonElement>(j) : null;

    /// On every tick, and only with the company key on this PC: hand the crew
    /// phones and guest browsers that asked for it their area key, and note
    /// which areas are locked.
    public async Task<LockState?> LockTick()
    {
        if (AppPaths.Sales || AppPaths.Demo || core.License is null) return null;
        var key = CompanyKey(); if (key is null) return null;
        JsonElement b = default; bool more = true;
        // At most five ticks while the server answers "more"; only the last answer is used.
        for (int guard = 0; guard < 5 && more; guard++)
        {
            var r = await core.License.TeamAsync("lock/tick", new Dictionary<string, object?>());
            if (!r.Ok)
            {
                // Offline returns quietly and leaves lock.error as it was; any other failure
                // records its message.
                if (r.ErrorCode == "offline") return null;
                Log.Warning("Company data lock tick: {Code} {Msg}", r.ErrorCode, r.Message);
                core.Settings.Set("lock.error", r.Message); return null;
            }
            b = r.Data!.Value;
            more = b.TryGetProperty("more", out var more_) && more_.ValueKind == JsonValueKind.True;
        }
        core.Settings.Set("lock.error", null);
        var phones = new List<Dictionary<string, object?>>();
        var guests = new List<Dictionary<string, object?>>();
        // Phones get the "field" area key and guests the "guest" key.
        var field = DataLock.AreaKey(key, "field");
        var guest = DataLock.AreaKey(key, "guest");
        foreach (var ph in Arr(b, "phones"))
        {
            var pub = Str(ph, "pub"); if (pub == null) continue;
            var pid = Str(ph, "pid"); if (pid == null) continue;
            // A key that cannot be wrapped skips only that entry.
            try { var (w, wp) = HubCrypto.WrapFor(pub, field);
                  phones.Add(new() { ["pid"] = pid, ["pub"] = pub, ["wrapped"] = w, ["wrapperPub"] = wp }); }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
            { Log.Information("A crew phone's key could not be read: {Msg}", ex.Message); } // a phone that would not open its own box is skipped
        }
        foreach (var ga in Arr(b, "guests"))
        {
            var pub = Str(ga, "pub"); if (pub == null) continue;
            var gid = Str(ga, "gid"); if (gid == null) continue;
            try { var (w, wp) = HubCrypto.WrapFor(pub, guest);
                  guests.Add(new() { ["gid"] = gid, ["pub"] = pub, ["wrapped"] = w, ["wrapperPub"] = wp }); }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
            { Log.Information("A guest browser's key could not be read: {Msg}", ex.Message); }
        }
        int handed = 0;
        // A quiet tick with nothing new to hand over is the common case, and it
        // should not pay for a round trip to the company server it learns
        // nothing from.
        if (phones.Count + guests.Count > 0)
        {
            var h = await core.License.TeamAsync("lock/hand", new Dictionary<string, object?>
            { ["phones"] = phones, ["guests"] = guests });
            if (h.Ok) handed = (h.Data!.Value.TryGetProperty("phones", out var hp) ? hp.GetInt32() : 0)
                            + (h.Data!.Value.TryGetProperty("guests", out var hg) ? hg.GetInt32() : 0);
        }
        var areas = new Dictionary<string, (bool locked, bool done)>();
        // A missing "locked" or "done" flag reads as false.
        if (b.TryGetProperty("areas", out var a) && a.ValueKind == JsonValueKind.Object)
            foreach (var p in a.EnumerateObject())
                areas[p.Name] = (p.Value.TryGetProperty("locked", out var L) && L.ValueKind == JsonValueKind.True,
                                 p.Value.TryGetProperty("done", out var D) && D.ValueKind == JsonValueKind.True);
        // Why someone cannot sign in. Till now this was indistinguishable from
        // a network fault, so a lost seat looked exactly like being offline and
        // a bad password arrived as a client error. Now explainable in Status.
        JsonElement? access = b.TryGetProperty("access", out var acc) && acc.ValueKind == JsonValueKind.Object
            ? acc.Clone() : null;
        core.Settings.Set("lock.last", System.Text.Json.JsonSerializer.Serialize(new
        {
            at = DateTime.Now.ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture),
            areas = b.TryGetProperty("areas", out var la) ? la : default, more,
            // Kept so it is there to read.
            access,
        }));
        return new LockState(areas, more, handed, access);
    }

    private static IEnumerable<JsonElement> Arr(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();
    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// The cover the portal sees: the why and the note kept locked for the
    /// office, everything else left in the clear.
    public object? SealCover(object? cover)
    {
        if (AppPaths.Demo) return cover;
        var key = CompanyKey();
        // Without the key, or when the cover is not a JSON object, it is returned unchanged.
        if (key is null || cover is not JsonElement c || c.ValueKind != JsonValueKind.Object) return cover;
        var o = System.Text.Json.Nodes.JsonNode.Parse(c.GetRawText())!.AsObject();
        var k = DataLock.AreaKey(key, "cover");
        // Only non-empty strings not already locked are sealed, so sealing twice never wraps
        // twice.
        foreach (var f in new[] { "why", "note" })
            if (o[f] is System.Text.Json.Nodes.JsonValue v
                && v.TryGetValue<string>(out var t) && t.Length > 0 && !DataLock.IsLocked(t))
                o[f] = DataLock.Seal(k, "cover", t);
        return System.Text.Json.JsonSerializer.SerializeToElement(o);
    }

    /// Open the locked words in a cover the OFFICE can read, and leave
    /// anything else untouched.
    public JsonElement? OpenCovers(JsonElement? data)
    {
        // One check does a little cheap work when there is nothing sealed.
        if (data is not { } d
            || !d.GetRawText().Contains("\"L1:", StringComparison.Ordinal))
            return data;
        var node = System.Text.Json.Nodes.JsonNode.Parse(d.GetRawText())!;
        var companyKey = CompanyKey();
        byte[]? coverKey = companyKey is null ? null : DataLock.AreaKey(companyKey, "cover");
        Walk(node);
        return System.Text.Json.JsonSerializer.SerializeToElement(node);

        /// Finds every string that really is a locked envelope and puts the words
        /// back. Everything else is left untouched, wherever it sits in the tree.
        void Walk(System.Text.Json.Nodes.JsonNode? n)
        {
            // ToArray is needed because values are replaced while walking the object.
            if (n is System.Text.Json.Nodes.JsonObject o)
                foreach (var p in o.ToArray())
                    if (p.Value is System.Text.Json.Nodes.JsonValue v
                        && v.TryGetValue<string>(out var s) && DataLock.IsLocked(s))
                        o[p.Key] = JsonSerializer.SerializeToNode(DataLock.Open(coverKey, "cover", s));
                    else Walk(p.Value);
            else if (n is System.Text.Json.Nodes.JsonArray a)
                foreach (var e in a) Walk(e);
        }
    }

    /// The change a Master chose for the company, not yet acted on here.
    public JsonElement? TeamChange
    {
        get => core.Settings.Get("hub.teamChange") is { Length: > 0 } j ? System.Text.Json.JsonSerializer.Deserialize<JsonElement>(j) : null;
    }

    /// True once this Master has said "not now" about printing a new key, until
    /// the snooze time has passed.
    public bool ReprintSnoozed
    {
        // An unparsable time means no snooze.
        get => core.Settings.Get("hub.reprintSnooze") is { } j
            && DateTime.TryParse(j, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var u)
            && u > DateTime.Now;
    }

    /// The team that answered the last team call.
    public string? TeamRef { get => core.Settings.Get("hub.teamRef") is { Length: >0 } t ? t : null; }

    /// The company's name, for screens that have no office view to ask.
    public string CompanyName =>
        core.Settings.Get("hub.company") is { Length: >0 } t ? t
        : core.Settings.Get("company.name") is { } n ? n
        : "your company";

    /// The company's leave policy: "readonly" or "remove".
    public string LeavePolicy =>
        core.Settings.Get("hub.leavePolicy") == "readonly" ? "readonly" : "remove";

    /// Keeps the company knowledge a team call answered with.
    private void KeepState(JsonElement st)
    {
        if (st.TryGetProperty("teamRef", out var tr) && tr.ValueKind == JsonValueKind.String)
            core.Settings.Set("hub.teamRef", tr.GetString());
        if (st.TryGetProperty("company", out var c) && c.ValueKind == JsonValueKind.String)
            core.Settings.Set("hub.company", c.GetString());
        if (st.TryGetProperty("leavePolicy", out var lp) && lp.ValueKind == JsonValueKind.String)
            core.Settings.Set("hub.leavePolicy", lp.GetString());
        if (st.TryGetProperty("memberId", out var mi) && mi.ValueKind == JsonValueKind.String)
            core.Settings.Set("hub.memberId", mi.GetString());

        // The earlier teams whose bids are still waiting to be taken on.
        if (st.TryGetProperty("mergedFrom", out var mf) && mf.ValueKind == JsonValueKind.Array)
            core.Settings.Set("hub.mergedFrom", mf.GetArrayLength() == 0 ? null
                : System.Text.Json.JsonSerializer.Serialize(mf.EnumerateArray()
                    .Select(m => m.GetString()).Where(x => x != null)!.ToList()));
    }

    /// True when this PC holds the company lock, its key and knows its team.
    public bool CanLock => HasLock && CompanyKey() != null && TeamRef != null;
}
