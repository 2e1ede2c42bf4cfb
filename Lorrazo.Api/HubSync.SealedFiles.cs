using System.Globalization;
using System.Text;
using System.Text.Json;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// The hub, as this PC sees it: files locked to the company key, hand-overs between
/// teammates and the leaver rule.
/// </summary>
public sealed partial class HubSync
{
    #region The file format
    private record Locked(string Type, int V, string TeamRef, string Company, string Kind,
                          string Id, string Data, string? Edition = null);

    /// <summary>Whether the text is a file locked to a company.</summary>
    public static bool IsLocked(string text)
    {
        // Text that does not start with '{' is rejected without a parse. Empty or blank text is
        // never locked.
        var start = text.AsSpan().TrimStart();
        if (start.Length == 0 || start[0] != '{') return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("type", out var t) && t.GetString() == LockedType;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>A bid bound to one company key must never open under another.</summary>
    private static string Bound(string kind, string id, string teamRef) => $"{kind}:{id}:{teamRef}";

    /// <summary>Seals bytes in the shared format — also used for the backup file.</summary>
    public string Seal(string kind, string id, byte[] plain)
    {
        var key = CompanyKey() ?? throw new UserError(
            "The company key is not on this PC yet. Connect to the internet, wait a minute and try again.");
        var teamRef = TeamRef ?? throw new UserError(
            "Your team is not known on this PC yet. Connect to the internet, wait a minute and try again.");
        // Edition is "personal" for a non-team seat, so a refusal can name the personal license.
        return JsonSerializer.Serialize(new Locked(LockedType, 1, teamRef, CompanyName, kind, id,
                                                   HubCrypto.Lock(key, plain, Bound(kind, id, teamRef)),
                                                   IsTeam ? null : "personal"), ApiHost.Json);
    }

    /// <summary>Reads the shared format — bytes, or a refusal for someone else's team.</summary>
    public (string Kind, byte[] Data) Unseal(string text, string fileName)
    {
        Locked locked;
        try
        {
            locked = JsonSerializer.Deserialize<Locked>(text, ApiHost.Json)
                     ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new UserError("That file is damaged and can't be opened.");
        }

        var name = string.IsNullOrWhiteSpace(locked.Company) ? "another company" : locked.Company;

        // Refusal comes before the key lookup, so a foreign file is refused and reported even on a
        // PC with no key.
        if (!HasLock || TeamRef != locked.TeamRef)
        {
            ReportRefused(locked.TeamRef, fileName);
            Log.Warning("Refused a file locked to {Company}: {File}", name, fileName);
            if (locked.Edition == "personal")
                throw new UserError("This file is locked to "
                    + (string.IsNullOrWhiteSpace(locked.Company) ? "another person" : locked.Company)
                    + "'s LORRAZO BidWise Personal license. It opens only on their own computers.");
            throw new UserError($"This file is locked to {name}. It opens only on {name}'s own team computers.");
        }

        var key = CompanyKey() ?? throw new UserError(
            "The company key is not on this PC yet, so this file can't be opened. "
            + "Connect to the internet, wait a minute and try again.");

        try
        {
            // Kind, Id and TeamRef are bound into the lock as in Seal, so editing any of them in
            // the file makes Unlock throw and the file reads as damaged.
            return (locked.Kind, HubCrypto.Unlock(key, locked.Data, Bound(locked.Kind, locked.Id, locked.TeamRef)));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
        {
            throw new UserError("That file is damaged, or it was locked with a company key that was replaced. It can't be opened.");
        }
    }

    /// <summary>"This PC tried to open a file from the wrong company" — told to the hub.</summary>
    private void ReportRefused(string teamRef, string fileName)
    {
        // Nothing is reported without a license or a team ref to name.
        if (core.License is not { } lic || string.IsNullOrEmpty(teamRef)) return;
        var args = new Dictionary<string, object?>
        {
            ["teamRef"] = teamRef, ["file"] = fileName, ["machineName"] = Environment.MachineName,
        };
        // Fire and forget: opening never waits on the hub, and a failed report is only logged.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await lic.HubRefusedAsync(args); }
            catch (Exception ex) { Log.Debug(ex, "Refused-file report"); }
        });
    }
    #endregion

    #region Read-only bids

    /// <summary>
    /// Each read returns a fresh copy, so changes count only once assigned back, as SetReadOnly
    /// does. A corrupt setting reads as empty.
    /// </summary>
    private Dictionary<string, string> ReadOnlyMap
    {
        get
        {
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(core.Settings.Get("hub.readonly") ?? "{}")
                       ?? new();
            }
            catch { return new(); }
        }
        // An empty map removes the setting rather than storing "{}".
        set => core.Settings.Set("hub.readonly", value.Count == 0 ? null : JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// Why `id` is read-only on this PC, falling back to the reason it belongs to
    /// another account.
    /// </summary>
    public string? ReadOnlyWhy(Guid id)
        => ReadOnlyMap.TryGetValue(N(id), out var why) ? why : OtherAccountWhy(id);

    private void SetReadOnly(IEnumerable<string> ids, string? why)
    {
        var map = ReadOnlyMap;
        foreach (var id in ids)
        {
            // A null reason clears the ids instead of marking them.
            if (why == null) map.Remove(id);
            else map[id] = why;
        }
        ReadOnlyMap = map;
    }

    /// <summary>
    /// Sends `ids` to the hub, hands them to the teammate `toMemberId`, and marks the
    /// bids this account no longer holds read-only. Returns how many moved and to whom.
    /// </summary>
    public async Task<(int Moved, string To)> HandOver(UserRow me, List<string> ids, string toMemberId)
    {
        var key = CompanyKey() ?? throw new UserError(
            "The company key is not on this PC yet. Connect to the internet, wait a minute and try again.");
        if (!FolderReachable)
            throw new UserError("Pick your company's shared folder first (Settings › Backup / restore). "
                                + "The bids go through it.");
        // Ids are normalised to the "N" form used as map keys and by ParseExact, e.g.
        // "3F2504E0-4F89-11D3-9A0C-0305E82C3301" becomes "3f2504e04f8911d39a0c0305e82c3301".
        // Duplicates collapse.
        var want = ids.Select(i => i.Replace("-", "").ToLowerInvariant()).Distinct().ToList();
        if (want.Count == 0) throw new UserError("Tick at least one bid.");

        // Every bid goes to the hub before the hub hears about the hand-over — or a
        // teammate assigned a bid that never left this PC opens an empty pipeline.
        await Upload(me, key, 1000, want.ToHashSet());
        var sent = Sent;
        // The upload is checked bid by bid: the hub must hold each local version or newer before
        // the hand-over is assigned. Ids with no local row are not checked.
        if (want.Where(id => core.Estimates.Row(Guid.ParseExact(id, "N")) is { } e
                             && (!sent.TryGetValue(id, out var s) || s < e.Version)).ToList() is { Count: > 0 })
            throw new UserError(
                "Some of these bids could not be sent to the company folder yet. "
                + "Check Settings › Backup / restore and try again.");

        var got = await Assign(want, toMemberId);
        // Falls back to "your teammate" when the hub names no one.
        var to = got.TryGetProperty("to", out var n) ? n.GetString() ?? "your teammate" : "your teammate";

        // Bids this account no longer holds become read-only here: the teammate holds them now.
        var list = await Call("list", new() { ["ownerId"] = MemberId });
        var mine = list.GetProperty("bids").EnumerateArray()
                       .Select(b => b.GetProperty("bidId").GetString()).ToHashSet();
        // Only ids the hub no longer lists under this member turn read-only. The hub's moved count
        // at 175 can differ from this count.
        var gone = want.Where(id => !mine.Contains(id)).ToList();
        SetReadOnly(gone, $"Handed over to {to} on {DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)}");
        Log.Information("Handed {Count} bids to {To}", gone.Count, to);
        return (got.GetProperty("moved").GetInt32(), to);
    }

    /// <summary>This user's own saved bids that are not read-only, newest first.</summary>
    public List<object> MyBids(UserRow me)
    {
        var ro = ReadOnlyMap;
        // AsEnumerable moves the read-only filter into memory, since the map lives in settings,
        // not the database.
        return core.Db.Estimates.Where(e => !e.IsSample && e.OwnerId == me.Id)
                   .OrderByDescending(e => e.UpdatedAt)
                   .AsEnumerable()
                   .Where(e => !ro.ContainsKey(N(e.Id)))
                   .Select(e => new
                   {
                       Id = N(e.Id), e.BidNumber, e.ProjectName, e.GcName, e.Amount, e.Status,
                       Updated = e.UpdatedAt.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                   })
                   .ToList<object>();
    }
    #endregion

    #region Files for a teammate

    /// <summary>Writes the picked bids to one file locked to the company key.</summary>
    public int SaveTeamFile(UserRow me, List<Guid> ids, string path)
    {
        if (!CanLock)
            throw new UserError(IsTeam
                ? "The company key is not on this PC yet. Connect to the internet, wait a minute and try again."
                : "Files for a teammate come with LORRAZO BidWise Business.");
        // Missing ids and samples are dropped without a word. Only an empty result is an error.
        var bids = ids.Distinct()
                      .Select(id => core.Estimates.Load(id))
                      .Where(d => d != null && !d.IsSample)
                      .Select(d => LorrazoFile.ToJson(d!))
                      .ToList();
        if (bids.Count == 0) throw new UserError("Pick at least one saved bid.");

        var json = JsonSerializer.Serialize(new
        {
            From = me.FullName,
            At = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
            Bids = bids,
        });
        // Writing to a .tmp file first and moving it over the target means an existing file is
        // replaced only by a complete one.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Seal("team", Guid.NewGuid().ToString("N"), Encoding.UTF8.GetBytes(json)),
                          new UTF8Encoding(false));
        File.Move(tmp, path, true);
        // The result is not awaited. Note itself swallows only HubOffline and UserError.
        _ = Note("file", $"{Path.GetFileName(path)} ({bids.Count} bid{(bids.Count == 1 ? "" : "s")})", bids.Count);
        return bids.Count;
    }

    /// <summary>Imports the bids of a teammate's file as new bids of this user.</summary>
    public List<(Guid id, string name)> ImportTeamFile(UserRow me, string path)
    {
        var (kind, data) = Unseal(File.ReadAllText(path, Encoding.UTF8), Path.GetFileName(path));
        if (kind != "team")
            throw new UserError(kind == "lorrazo"
                ? "That is a single estimate (.lorrazo). Open it with File › Open."
                : kind == "vendors"
                    ? "That is a vendors file. Open it in Client Info › Vendors › Import team file."
                    : "That is not a file of bids from a teammate.");

        // By now Kind and the lock are checked, so a null result can only come from the payload
        // itself.
        var file = JsonSerializer.Deserialize<TeamFile>(data, ApiHost.Json)
                   ?? throw new UserError("That file is damaged and can't be opened.");
        var added = new List<(Guid, string)>();
        foreach (var json in file.Bids)
        {
            var doc = LorrazoFile.FromJson(json);
            // A fresh id means an import never overwrites an existing bid, even one re-imported by
            // its sender. Version and change log restart as for a new bid.
            doc.Id = Guid.NewGuid();
            doc.IsSample = false;
            doc.Version = 1;
            doc.ChangeLog = new List<ChangeLogEntry>();
            core.Estimates.Save(doc, me.Id, me.Username, LorrazoFile.FileName(doc, core.Initials),
                                "Imported from a teammate's file (" + (file.From ?? "a teammate") + ")");
            // The bid is already saved. A failed .lorrazo copy is only logged.
            try
            {
                core.SaveLorrazo(doc, core.LorrazoPath(doc));
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "Could not write the .lorrazo copy");
            }
            added.Add((doc.Id, doc.Header.BidNumber ?? ""));
        }
        Log.Information("Imported {Count} bids from {File}", added.Count, Path.GetFileName(path));
        return added;
    }

    /// <summary>Writes the picked vendors to one file locked to the company key.</summary>
    public int SaveVendorFile(UserRow me, string vendorsJson, string path)
    {
        if (!CanLock)
            throw new UserError(IsTeam
                ? "The company key is not on this PC yet. Connect to the internet, wait a minute and try again."
                : "Vendor files for teammates come with LORRAZO BidWise Business.");
        // Empty or blank input counts as an empty array and gets the "pick" message, as does a
        // non-array.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(vendorsJson) ? "[]" : vendorsJson);
        if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
            throw new UserError("Pick at least one vendor.");
        var count = doc.RootElement.GetArrayLength();
        // Serialised while doc is still alive; the element can't be used once the using disposes
        // it.
        var json = JsonSerializer.Serialize(new
        {
            From = me.FullName,
            At = DateTime.Now.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture),
            Vendors = doc.RootElement,
        });
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Seal("vendors", Guid.NewGuid().ToString("N"), Encoding.UTF8.GetBytes(json)),
                          new UTF8Encoding(false));
        File.Move(tmp, path, true);
        Log.Information("Saved {Count} vendors to {File}", count, Path.GetFileName(path));
        return count;
    }

    /// <summary>Reads a teammate's vendors file.</summary>
    public JsonElement ImportVendorFile(string path)
    {
        var (kind, data) = Unseal(File.ReadAllText(path, Encoding.UTF8), Path.GetFileName(path));
        if (kind != "vendors")
            throw new UserError(kind == "team"
                ? "That is a file of bids from a teammate. Open it with File › Import › Bids from a teammate."
                : "That is not a vendors file from a teammate.");
        try
        {
            using var doc = JsonDocument.Parse(data);
            // Clone, because the element would be unusable once doc is disposed on return.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new UserError("That file is damaged and can't be opened.");
        }
    }

    /// <summary>Adds a line to the hub's log; false when the hub could not take it.</summary>
    private async Task<bool> Note(string kind, string detail, int bids)
    {
        try
        {
            await Call("log", new() { ["kind"] = kind, ["detail"] = detail, ["bids"] = bids });
            return true;
        }
        catch (Exception ex) when (ex is HubOffline or UserError)
        {
            Log.Debug(ex, "Hub log");
            return false;
        }
    }
    #endregion

    #region Everyone can share, or look and not share (Business)

    /// <summary>The hub's log for this team — errors left for the caller to show.</summary>
    public async Task<JsonElement> HubLog() => await Call("log", null);

    /// <summary>Asks the hub to undo one logged action.</summary>
    public async Task<JsonElement> Undo(int logId) => await Call("undo", new() { ["logId"] = logId });

    /// <summary>Asks the hub to show these bids.</summary>
    public async Task<JsonElement> Show(List<string> ids)
        => await Call("show", new() { ["bidIds"] = ids });

    /// <summary>Asks the hub to restore these bids.</summary>
    public async Task<JsonElement> Restore(List<string> ids)
        => await Call("restore", new() { ["bidIds"] = ids });

    /// <summary>What happens to a leaver's bids from the next sync — `remove` or `readonly`.</summary>
    public async Task SetLeavePolicy(string policy)
    {
        // Anything other than "readonly" is sent as "remove".
        var got = await Call("policy", new() { ["leavePolicy"] = policy == "readonly" ? "readonly" : "remove" });
        KeepState(got);
    }

    /// <summary>
    /// Once the hub's removal date for this PC has passed: the bids the hub already holds
    /// are removed when the policy is `remove`, the rest turn read-only. Runs once and
    /// returns how many bids were removed.
    /// </summary>
    public int CheckLeaver(UserRow me)
    {
        // A removal date from the hub starts the leaver rule; a team whose date was taken
        // back ends it, so the bids made read-only by the removal open again.
        var st = core.License?.Current;
        if (st?.Status?.Team is { } team)
        {
            // Stored with "o" so the parse at 368 round-trips it with its offset.
            if (team.RemoveAt is { } removeAt)
                core.Settings.Set("hub.removeAt", removeAt.ToString("o", CultureInfo.InvariantCulture));
            else if (st.IsTeam && core.Settings.Get("hub.removeAt") != null)
            {
                core.Settings.Set("hub.removeAt", null);
                core.Settings.Set("hub.leaverDone", null);
                // The reason text must keep containing "removed you", as the message at 410 does,
                // or bids made read-only by a removal never open again when the hub takes the date
                // back.
                SetReadOnly(ReadOnlyMap.Where(x => x.Value.Contains("removed you")).Select(x => x.Key).ToList(), null);
            }
        }

        // Runs once per removal. The flag is cleared only when the hub takes the date back.
        if (core.Settings.Get("hub.leaverDone") == "1") return 0;
        // With a missing or unreadable date, or one still in the future, nothing happens.
        if (!DateTimeOffset.TryParse(core.Settings.Get("hub.removeAt"),
                                     CultureInfo.InvariantCulture,
                                     DateTimeStyles.None, out var at) || at > DateTimeOffset.Now)
            return 0;

        var sent = Sent;
        var day = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        var company = CompanyName;
        var removed = new HashSet<Guid>();
        var kept = new List<string>();

        // Materialised first, because bids are deleted inside the loop.
        foreach (var e in core.Db.Estimates.Where(e => !e.IsSample).ToList())
        {
            var hit = N(e.Id);
            // A bid is deleted only when the hub holds this version or newer. Local version 5 with
            // 4 sent is kept read-only instead, so unsent edits are not lost.
            if (LeavePolicy == "remove" && sent.TryGetValue(hit, out var v) && v >= e.Version)
            {
                core.Estimates.Delete(e.Id);
                removed.Add(e.Id);
            }
            else kept.Add(hit);
        }

        // Their .lorrazo copies under every user, auto-saves too.
        if (removed.Count > 0)
            foreach (var user in core.Users.All())
                foreach (var sub in new[] { "Estimates", "AutoSave" })
                {
                    var folder = core.Paths.UserSub(user.Username, sub);
                    try
                    {
                        if (!Directory.Exists(folder)) continue;
                        // Listed in full before any file is deleted.
                        foreach (var f in Directory.EnumerateFiles(folder, "*.lorrazo")
                                                   .Where(f => BidOf(f) is Guid g && removed.Contains(g))
                                                   .ToList())
                            File.Delete(f);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // One folder failing does not stop the others, and the bids stay deleted.
                        Log.Warning(ex, "Leaver: .lorrazo copies in {Folder} were not all removed", folder);
                    }
                }

        // Every bid not deleted turns read-only, including those never sent.
        SetReadOnly(kept, $"{company} removed you from its team on {at.LocalDateTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)}. The company's bids are read-only here.");

        // Without the key and team ref, later Seal and Unseal calls stop with the "company key is
        // not on this PC" message.
        core.Settings.Set("hub.key", null);
        key = null;
        core.Settings.Set("hub.teamRef", null);
        // The done flag is set last, so if anything above throws, the rule runs again on the next
        // check.
        core.Settings.Set("hub.leaverDone", "1");
        Log.Information("Leaver rule ({Policy}) on {Day}: {Removed} bids removed, {Kept} read-only",
                        LeavePolicy, day, removed.Count, kept.Count);
        return removed.Count;
    }

    /// <summary>A saved file's bid id — from a locked file or a plain one.</summary>
    private static Guid? BidOf(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            var r = doc.RootElement;
            // A locked file keeps its id in clear. A plain file's id is taken from an "estimateId"
            // property matched in any case.
            if (r.TryGetProperty("type", out var t) && t.GetString() == LockedType
                                                    && Guid.TryParseExact(r.GetProperty("id").GetString(), "N", out var g))
                return g;
            foreach (var p in r.EnumerateObject())
                if (p.Name.Equals("estimateId", StringComparison.OrdinalIgnoreCase)
                    && p.Value.TryGetGuid(out var x)) return x;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException) { }
        // Unreadable or non-object files give null, so they are left in place.
        return null;
    }
    #endregion

    #region The backup

    /// <summary>A backup is locked with the same key as everything else on this PC.</summary>
    public Func<byte[], string>? BackupLocker()
        => !CanLock ? null : (byte[] bytes) => Seal("backup", Guid.NewGuid().ToString("N"), bytes);

    /// <summary>Opens what <see cref="BackupLocker"/> sealed; nothing for another license.</summary>
    public byte[] OpenBackup(string zipPath)
        => Backup.Unlocked(zipPath, text =>
        {
            // Unseal refuses another team's backup before the kind is checked.
            var (kind, data) = Unseal(text, Path.GetFileName(zipPath));
            if (kind != "backup") throw new UserError("That file is not a BidWise backup.");
            return data;
        });
    #endregion

    #region What locks to what

    /// <summary>This seat is the licensee's own personal licence.</summary>
    public bool IsPersonal => core.License?.Current.IsPersonal == true;

    /// <summary>Whether this computer can lock a file — a team's own computer, or a personal licence.</summary>
    public bool HasLock => IsTeam || IsPersonal;

    /// <summary>A sales build whose licence is an approved sales licence.</summary>
    public bool SalesLinked
        => AppPaths.Sales && core.License is SalesLicense { Approved: true };

    /// <summary>The account saved on this PC, if any.</summary>
    public string? Account
    {
        get
        {
            // An empty saved value counts as no account.
            var v = core.Settings.Get("ws.acct");
            return string.IsNullOrEmpty(v) ? null : v;
        }
    }

    private Dictionary<string, string> OtherMap
    {
        get
        {
            try
            {
                // A corrupt setting reads as empty.
                return JsonSerializer.Deserialize<Dictionary<string, string>?>(
                           core.Settings.Get("ws.other") ?? "{}") ?? new();
            }
            catch { return new(); }
        }
        set => core.Settings.Set("ws.other",
            value.Count == 0 ? null : JsonSerializer.Serialize(value));
    }
    
    /// <summary>
    /// Splits into at most three parts, so "A|B|C|D" gives ("A", "B", "C|D"). Missing parts become
    /// "".
    /// </summary>
    private static (string Admin, string Phone, string Email) Parse(string v)
    {
        var p = v.Split('|', 3);
        return (p[0], p.Length > 1 ? p[1] : "", p.Length > 2 ? p[2] : "");
    }
    #endregion
}
