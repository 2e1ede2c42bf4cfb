/*
 * Keeps a copy of each bid this PC sends as an encrypted file in a shared folder chosen by the
 * user, while the license server's team endpoints decide who owns, hides, hands over or deletes
 * each bid. Settings hold the mode, the folder, this PC's key pair, the company key (protected
 * through core.Secrets) and small JSON lists of what was sent and which hides are waiting. Every
 * server request goes through Call, which turns "offline" or "hub_off" into HubOffline and any
 * other failure into UserError. Upload locks a bid's document and metadata with the company key,
 * asks the server with "put", then writes the file. Accept and List read those files back with the
 * same key. CreateKey, Printed, MakeNewRecovery and SetEmergency manage the recovery and emergency
 * locks that also guard that key.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// The company copy: every bid as an encrypted file in a shared folder, with the license server
/// keeping track of who owns what.
/// </summary>
public sealed partial class HubSync
{
    public HubSync(AppCore core) => this.core = core;

    /// <summary>
    /// Any stored value other than Manual, including no value at all, reads as Auto; ModeChosen is
    /// what tells whether the user actually picked one.
    /// </summary>
    public string Mode => core.Settings.Get("hub.mode") == Manual ? Manual : Auto;
    public bool ModeChosen => core.Settings.Get("hub.mode") is Auto or Manual;

    public void SetMode(string m)
    {
        if (m is not (Auto or Manual)) throw new UserError("Pick one of the sync options.");
        core.Settings.Set("hub.mode", m);
    }

    /// <summary>
    /// An empty stored folder counts as not set, so callers only need to test for null.
    /// </summary>
    public string? CompanyFolder => core.Settings.Get("hub.folder") is { Length: > 0 } f ? f : null;
    public bool FolderReachable => CompanyFolder is { } f && Directory.Exists(f);

    public void SetFolder(string folder)
    {
        // Existence is checked before the write probe, so a missing folder gets the clearer
        // message.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new UserError("That folder was not found. Pick the company's shared folder (OneDrive, Google Drive, Dropbox, Box, or the office server).");
        // And it must be writable - every PC writes its own file there.
        var probe = Path.Combine(folder, ".lorrazo-write-test-" + Environment.MachineName);
        // The probe name carries the machine name so two PCs testing the same folder at once don't
        // trip over each other's file; it is deleted right after writing.
        try { File.WriteAllText(probe, "ok"); File.Delete(probe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new UserError("BidWise can't write to that folder: " + ex.Message + " Ask whoever manages the folder for edit access."); }
        // Saved only once the probe write and delete both succeeded.
        core.Settings.Set("hub.folder", folder);
    }

    /// <summary>A shortcut per cloud drive already on this PC - one click, no hunting.</summary>
    public static List<(string place, string path)> Suggestions()
    {
        // For each of the four drive labels that Backup.Detect finds, the suggestion is a "LORRAZO
        // Company Copy" folder beside the detected path. Labels not found are skipped, so the list
        // can be empty. Nothing is created here, so SetFolder rejects a suggestion until that
        // folder exists.
        var r = new List<(string, string)>();
        foreach (var label in new[] { "OneDrive", "Google Drive", "Dropbox", "Box" })
            if (Backup.Detect(label) is { } detected && Path.GetDirectoryName(detected) is { } root)
                r.Add((label, Path.Combine(root, "LORRAZO Company Copy")));
        return r;
    }

    /// <summary>
    /// Uses CompanyFolder with !, so callers must already know a folder is set; the file name is
    /// the bid id plus FileExt.
    /// </summary>
    private string FileFor(string id) => Path.Combine(CompanyFolder!, id + FileExt);
    private LockedFile? ReadFile(string id)
    {
        try
        {
            var path = FileFor(id);
            // A missing file, an I/O or permission error, or bad JSON all give null, so callers
            // treat an unreadable file the same as an absent one.
            return File.Exists(path) ? JsonSerializer.Deserialize<LockedFile>(File.ReadAllText(path), ApiHost.Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    private void WriteFile(LockedFile f)
    {
        var path = FileFor(f.Id);
        // The temp name includes the machine name so two PCs writing the same bid never share a
        // temp file; the move then replaces the final file in one step, so readers of the shared
        // folder see either the old file or the whole new one.
        var tmp = path + ".tmp-" + Environment.MachineName;
        File.WriteAllText(tmp, JsonSerializer.Serialize(f, ApiHost.Json));
        File.Move(tmp, path, overwrite: true);
    }

    // --- state -------------------------------------------------------------
    public bool IsTeam => core.License?.Current.IsTeam == true;
    /// <summary>
    /// A missing license, status or team all count as not master.
    /// </summary>
    public bool IsMaster => core.License?.Current.Status?.Team?.IsMaster == true;
    public string? Last => core.Settings.Get("hub.last");
    public string? Error => core.Settings.Get("hub.error");
    /// <summary>
    /// Only an explicit "0" means offline; an unset value reads as online, and Stamp always sets
    /// "1".
    /// </summary>
    public bool Online => core.Settings.Get("hub.online") != "0";
    public bool KeyReady => CompanyKey() != null;
    public bool RecoveryPrinted => core.Settings.Get("hub.recoveryPrinted") is { Length: > 0 };
    public bool EmergencyOn => core.Settings.Get("hub.emergency") == "1";

    /// <summary>
    /// Maps a bid id (N form) to the last version handled. Stored JSON that can't be read yields an
    /// empty map, which makes every bid look unsent. The getter returns a fresh copy each time, so
    /// callers must assign the map back after changing it.
    /// </summary>
    private Dictionary<string, int> Sent
    {
        get { try { return JsonSerializer.Deserialize<Dictionary<string, int>>(core.Settings.Get("hub.sent") ?? "{}") ?? new(); } catch { return new(); } }
        set => core.Settings.Set("hub.sent", JsonSerializer.Serialize(value));
    }
    /// <summary>
    /// Each entry is "id|label" as built by QueueHide; like Sent, it must be assigned back after a
    /// change.
    /// </summary>
    private List<string> HideQueue
    {
        get { try { return JsonSerializer.Deserialize<List<string>>(core.Settings.Get("hub.hide") ?? "[]") ?? new(); } catch { return new(); } }
        set => core.Settings.Set("hub.hide", JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// The "N" format is 32 hex digits with no hyphens. It is the one id form used for settings
    /// keys, file names and server arguments.
    /// </summary>
    private static string N(Guid id) => id.ToString("N");

    /// <summary>
    /// Counts what Upload would pick with no limit: non-sample bids not in OtherMap whose version
    /// is above the sent one. For example, sent 3 and version 5 is queued, while sent 5 and version
    /// 5 is not.
    /// </summary>
    public int Queued => core.Db.Estimates.Where(e => !e.IsSample).Select(e => new { e.Id, e.Version }).AsEnumerable()
        .Count(e => !OtherMap.ContainsKey(N(e.Id)) && (!Sent.TryGetValue(N(e.Id), out var v) || v < e.Version));

    // --- HTTP --------------------------------------------------------------
    private async Task<JsonElement> Call(string action, Dictionary<string, object?>? args = null)
    {
        // With no license service there is nothing to talk to, so this is treated as offline
        // rather than as an error.
        if (core.License == null) throw new HubOffline("The license service is not running.");
        var r = await core.License.TeamAsync("hub/" + action, args ?? new());
        if (!r.Ok)
        {
            // Only "the server could not be reached" counts as offline; any other failure is
            // reported as the error it is.
            if (r.ErrorCode is "offline" or "hub_off") throw new HubOffline(r.Message ?? "Offline.");
            throw new UserError(r.Message ?? "The company copy did not accept the request.");
        }
        // A successful reply is assumed to carry data.
        return r.Data!.Value;
    }

    // --- the company key ---------------------------------------------------
    private (string pub, string priv) PcKey()
    {
        // The stored pair is reused only when both halves are present. If either is missing, a new
        // pair is made and saved.
        var pub = core.Settings.Get("hub.pub");
        var priv = core.Settings.Get("hub.priv") is { Length: > 0 } p ? core.Secrets.Unprotect(p) : null;
        if (pub is { Length: > 0 } && priv is { Length: > 0 }) return (pub, priv);
        var kp = HubCrypto.NewPcKey();
        core.Settings.Set("hub.pub", kp.Public); core.Settings.Set("hub.priv", core.Secrets.Protect(kp.Private));
        // The cached copy is cleared along with the stored one, so CompanyKey can't hand back a
        // key from before.
        core.Settings.Set("hub.key", null); key = null;        // no company key with this key yet
        return (kp.Public, kp.Private);
    }
    private byte[]? CompanyKey()
    {
        // The cached key wins. Otherwise the stored text is unprotected and base64-decoded, and a
        // decode failure returns null without caching anything.
        if (key != null) return key;
        var enc = core.Settings.Get("hub.key");
        var b = enc is { Length: > 0 } ? core.Secrets.Unprotect(enc) : null;
        if (b == null) return null;
        try { return key = Convert.FromBase64String(b); } catch { return null; }
    }
    private void KeepKey(byte[] k)
    {
        key = k;
        // Stored as base64 text protected by core.Secrets, the reverse of CompanyKey.
        core.Settings.Set("hub.key", core.Secrets.Protect(Convert.ToBase64String(k)));
    }

    /// <summary>
    /// Always marks the hub online. Passing null clears the error and records a success time;
    /// passing an error keeps the previous success time.
    /// </summary>
    private void Stamp(string? error = null)
    {
        core.Settings.Set("hub.online", "1");
        core.Settings.Set("hub.error", error);
        if (error == null) core.Settings.Set("hub.last", DateTime.Now.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Makes the company key, wraps it for this PC's public key, and locks a second copy with a new
    /// recovery code. When wanted, a third copy goes under the emergency lock. The server gets all
    /// of this through "create".
    /// </summary>
    private async Task CreateKey(string pub, JsonElement st)
    {
        var k = HubCrypto.NewKey();                     // the SAME key every PC will have
        var (wrapped, wrapperPub) = HubCrypto.WrapFor(pub, k);
        var code = HubCrypto.NewCode();
        var rec = HubCrypto.LockWithCode(code, k);
        // Only the wrapped forms, salt and iteration count are sent; the raw key and the recovery
        // code stay on this PC.
        var args = new Dictionary<string, object?> { ["wrapped"] = wrapped, ["wrapperPub"] = wrapperPub,
            ["recovery"] = new Dictionary<string, object?> { ["salt"] = rec.Salt, ["iter"] = rec.Iter, ["wrapped"] = rec.Wrapped } };
        // The emergency seal comes along only when it is wanted and the server has its key ready.
        if (core.Settings.Get("hub.emergencyWant") == "1"
            && st.TryGetProperty("emergencyPub", out var ep) && ep.ValueKind == JsonValueKind.Object)
            args["emergency"] = EmergencyLock(k, ep.GetProperty("pub").GetString()!, ep.GetProperty("kid").GetString()!, out _);
        // Call throws on failure before KeepKey runs, so a rejected create leaves no company key
        // and no recovery code stored.
        await Call("create", args);
        KeepKey(k);
        // Kept until the recovery sheet is confirmed printed
        core.Settings.Set("hub.recoveryNew", core.Secrets.Protect(code));
        Log.Information("Company key made on this PC");
    }

    /// <summary>Locks the company key with a fresh code and seals that code for LORRAZO's emergency key.</summary>
    public static Dictionary<string, object?> EmergencyLock(byte[] companyKey, string lorrazoPub, string kid, out string code)
    {
        // A fresh code locks the company key, and the code itself is sealed with the given public
        // key and kid. The code also comes back through out, though both callers here discard it.
        code = HubCrypto.NewCode();
        var l = HubCrypto.LockWithCode(code, companyKey);
        return new() { ["salt"] = l.Salt, ["iter"] = l.Iter, ["wrapped"] = l.Wrapped,
            ["sealed"] = HubCrypto.SealForLorrazo(code, lorrazoPub, kid) };
    }

    // --- records -----------------------------------------------------------
    /// <summary>The bid's metadata in the SAME order every PC writes.</summary>
    private static string MetaOf(EstimateRow r, EstimateDocument d) => JsonSerializer.Serialize(new
    {
        r.BidNumber, r.ProjectName, r.GcName, r.Amount, r.Status,
        owner = d.Header.Estimator, r.Salesman,
        due = r.BidDueDate?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
        updated = r.UpdatedAt.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture),
        r.Version
    });

    /// <summary>
    /// Sends at most max bids, oldest update first. For each one the server is asked through "put"
    /// before the file is written, and the bid is marked sent after each step so progress survives
    /// a later failure.
    /// </summary>
    private async Task Upload(UserRow me, byte[] k, int max, HashSet<string>? only = null)
    {
        var sent = Sent; var other = OtherMap;
        // Only what changed since it was last sent; "only" narrows it to the chosen bids.
        var batch = core.Db.Estimates.Where(e => !e.IsSample).OrderBy(e => e.UpdatedAt).AsEnumerable()
            .Where(e => !other.ContainsKey(N(e.Id)) && (only == null || only.Contains(N(e.Id)))
                        && (!sent.TryGetValue(N(e.Id), out var v) || v < e.Version))
            .Take(max).ToList();
        foreach (var row in batch)
        {
            var d = core.Estimates.Load(row.Id);
            // A bid whose document can't be loaded is skipped without being marked sent, so it
            // stays queued.
            if (d == null) continue;
            var id = N(row.Id);
            // The bid id is passed to Lock as the context and ":meta" is added for the details;
            // Open and ReadMetaRaw must pass the same values to unlock them.
            var blob = HubCrypto.Lock(k, System.Text.Encoding.UTF8.GetBytes(LorrazoFile.ToJson(d)), id);
            var meta = HubCrypto.LockText(k, MetaOf(row, d), id + ":meta");
            var r = await Call("put", new() { ["bidId"] = id, ["version"] = row.Version });
            // When another member owns the bid, no file is written, but the bid is still marked
            // sent at this version below.
            if (r.TryGetProperty("notOwner", out var no) && no.GetBoolean())
            {
                Log.Information("Bid {Bid} now belongs to {Owner}; not sent", row.BidNumber,
                    r.TryGetProperty("owner", out var ow) ? ow.GetString() : "someone else");
            }
            // Not written when the server says the bid is deleted.
            else if (!r.TryGetProperty("skipped", out var sk) || sk.GetString() != "deleted")
            {
                // A write failure records the error through Stamp and stops the batch; this bid is
                // not marked sent, so it is tried again next time.
                try { WriteFile(new("lorrazo-company-copy", 1, id, row.Version, meta, blob)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Stamp("Could not write to the company folder: " + ex.Message); return; }
            }
            // Reached for written, not-owner and deleted bids alike, so none of them count as
            // queued until their version rises.
            sent[id] = row.Version; Sent = sent;
        }
    }
    /// <summary>Remember a hide/show for when we can reach the server (the bid stays for everyone, hidden only for us).</summary>
    public void QueueHide(Guid id, string? bid)
    {
        // Non-team PCs queue nothing. A null bid gives an entry ending in "|", which FlushHides
        // sends as an empty label, not null.
        if (!IsTeam) return; var q = HideQueue; q.Add(N(id) + "|" + bid); HideQueue = q;
    }
    private async Task FlushHides()
    {
        var q = HideQueue;
        while (q.Count > 0)
        {
            // Splits at the first '|' only, so a label containing '|' stays whole.
            var p = q[0].Split('|', 2);
            await Call("hide", new() { ["bidId"] = p[0], ["label"] = p.Length > 1 ? p[1] : null });
            // An entry is removed only after its call succeeds, so an exception leaves it at the
            // front to retry, in order.
            q.RemoveAt(0); HideQueue = q;
        }
    }

    /// <summary>A deleted bid finishes leaving: the server says so, the PC drops the locked file.</summary>
    private async Task RemoveGone()
    {
        // Skipped unless Older accepts the last check time against a 20-hour span.
        if (!Older(core.Settings.Get("hub.goneCheck"), TimeSpan.FromHours(20))) return;
        var r = await Call("deleted");
        var bids = r.GetProperty("bids");
        foreach (var b in bids.EnumerateArray().Where(b => b.GetProperty("gone").GetBoolean()))
        {
            try
            {
                var path = FileFor(b.GetProperty("bidId").GetString()!);
                // Only I/O errors are swallowed; a file that can't be deleted now is tried again
                // at the next check.
                if (File.Exists(path)) File.Delete(path);
            } catch (IOException) { }
        }
        // Written only after the whole list is handled, so a failed call leaves the old time and
        // the check repeats.
        core.Settings.Set("hub.goneCheck", DateTime.Now.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Falls back to "a teammate" when handedFrom is absent or not a string.
    /// </summary>
    private static string CoverName(JsonElement inbox, JsonElement b) => b.TryGetProperty("handedFrom", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString()! : "a teammate";
    /// <summary>
    /// Unlocks with the bid id as context, then parses the UTF-8 JSON as a document.
    /// </summary>
    private static EstimateDocument Open(byte[] k, LockedFile f)
        => LorrazoFile.FromJson(System.Text.Encoding.UTF8.GetString(HubCrypto.Unlock(k, f.Blob, f.Id)));

    private void Import(UserRow me, EstimateDocument d, int version, string summary)
    {
        // Cleared because Upload never sends samples.
        d.IsSample = false;
        var row = core.Estimates.Row(d.Id);
        // The row's version is set one below the incoming version before Save, and d.Version is
        // set to the incoming version afterwards for the .lorrazo copy.
        if (row != null) row.Version = version - 1;
        core.Estimates.Save(d, me.Id, me.Username, LorrazoFile.FileName(d, core.Initials), summary);
        core.Estimates.SetOwner(d.Id, me.Id);
        d.Version = version;
        // Only an I/O failure is caught here; it is logged, and the import still counts.
        try { core.SaveLorrazo(d, core.LorrazoPath(d)); }
        catch (IOException ex) { Log.Warning(ex, "Could not write the .lorrazo copy"); }
        // Sent records the incoming version, so Upload skips the bid while its row version is not
        // above that.
        var sent = Sent; sent[N(d.Id)] = version; Sent = sent;
    }

    /// <summary>A bid's readable details, or null when they can't be unlocked.</summary>
    private static Dictionary<string, JsonElement>? ReadMetaRaw(byte[] k, string id, string? locked)
    {
        // A missing lock gives null, and so does any unlock or parse failure, so List shows the
        // bid without details.
        if (string.IsNullOrEmpty(locked)) return null;
        try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(HubCrypto.UnlockText(k, locked, id + ":meta")); }
        catch { return null; }
    }
    /// <summary>
    /// Parses with round-trip handling, so a UTC instant becomes the local calendar day; null or
    /// unparseable text gives null.
    /// </summary>
    private static string? Day(string? iso)
    {
        // The local date of the instant
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) : null;
    }

    // --- manager ------------------------------------------------------------
    public async Task<int> Accept(UserRow me, List<string> ids)
    {
        // Both key and folder are checked before any server call, so a PC that can't import never
        // accepts.
        var k = CompanyKey() ?? throw new UserError("This PC doesn't have the company key yet. Try again in a minute.");
        if (!FolderReachable) throw new UserError("Pick your company's shared folder first (Settings › Backup / restore). The bids are in there.");
        // Which teammate a bid was handed over FROM, so the manager can see who that person is
        var inbox = (await Call("inbox")).GetProperty("bids").EnumerateArray()
            .ToDictionary(b => b.GetProperty("bidId").GetString()!, b => b);
        // The server accepts every requested id before any file is read; bids whose file hasn't
        // arrived are counted as late and not imported here.
        var r = await Call("accept", new() { ["bidIds"] = ids });
        int late = 0;
        foreach (var bidId in ids)
        {
            var f = ReadFile(bidId);
            if (f == null) { late++; continue; }                            // not in the folder on this PC yet
            var from = inbox.TryGetValue(bidId, out var meta) && meta.GetProperty("handedFrom").ValueKind == JsonValueKind.String ? meta.GetProperty("handedFrom").GetString() : "a teammate";
            Import(me, Open(k, f), f.Version, "Handed over from " + from);
        }
        if (late > 0) Log.Information("{Late} handed-over bids not in the company folder on this PC yet", late);
        // Returns the server's accepted count, which can be higher than the number imported on
        // this PC.
        return r.GetProperty("accepted").GetInt32();
    }

    // --- everything else ------------------------------------------------------
    public async Task<object> Summary() => await Call("summary");

    /// <summary>Live from the server: what is out there and who has it.
    /// Plus what only THIS PC can decrypt - each bid's details - read from the company folder.</summary>
    public async Task<List<object>> List(string? ownerId)
    {
        // Each server row is joined with details unlocked from this PC's copy of the file; meta is
        // null when the file is missing or won't unlock.
        var k = CompanyKey() ?? throw new UserError("This PC doesn't have the company key yet. Try again in a minute.");
        if (!FolderReachable) throw new UserError("Pick your company's shared folder first (Settings › Backup / restore). The bids are in there.");
        var r = await Call("list", new() { ["ownerId"] = ownerId });
        return r.GetProperty("bids").EnumerateArray().Select(b =>
        {
            var id = b.GetProperty("bidId").GetString()!;
            return (object)new
            {
                id,
                meta = ReadMetaRaw(k, id, ReadFile(id)?.Meta),
                owner = b.GetProperty("owner").GetString(),
                author = b.GetProperty("author").GetString(),
                pending = b.GetProperty("pending").GetBoolean(),
                updatedAt = Day(b.GetProperty("updatedAt").GetString())
            };
        }).ToList();
    }

    /// <summary>
    /// The server's reply is passed straight through.
    /// </summary>
    public Task<JsonElement> Assign(List<string> ids, string toMemberId)
        => Call("assign", new() { ["bidIds"] = ids, ["toMemberId"] = toMemberId });

    /// <summary>The recovery code for a NEW company key - kept until it is confirmed printed.</summary>
    public string? NewRecoveryCode => core.Settings.Get("hub.recoveryNew") is { Length: > 0 } n ? core.Secrets.Unprotect(n) : null;
    public async Task Printed()
    {
        // The stored code is cleared only after the server accepts, so a failed call keeps it for
        // another try.
        await Call("printed");
        core.Settings.Set("hub.recoveryNew", null);
        core.Settings.Set("hub.recoveryPrinted", DateTime.Now.ToString("o"));
    }

    /// <summary>A brand-new recovery code for the SAME key - the old sheet stops working when the
    /// server replaces it.</summary>
    public async Task<string> MakeNewRecovery()
    {
        // Locks the same company key under a new code and sends only the locked form.
        var k = CompanyKey() ?? throw new UserError(
            "This PC doesn't have the company key, so it can't make a new recovery key. Use a team PC that has it.");
        var code = HubCrypto.NewCode();
        var rec = HubCrypto.LockWithCode(code, k);
        await Call("newRecovery", new() { ["recovery"] = new Dictionary<string, object?>
            { ["salt"] = rec.Salt, ["iter"] = rec.Iter, ["wrapped"] = rec.Wrapped } });
        // The new code is kept and the printed mark cleared, so RecoveryPrinted stays false until
        // Printed runs again.
        core.Settings.Set("hub.recoveryNew", core.Secrets.Protect(code));
        core.Settings.Set("hub.recoveryPrinted", null);
        return code;
    }

    /// <summary>Turns emergency access on or off: when on, the company key is also locked for the
    /// license server's emergency key.</summary>
    public async Task SetEmergency(bool on)
    {
        if (!on)
        {
            // Set before the server call, so this PC keeps the off flag even if the call fails;
            // "hub.emergency" changes only after success.
            core.Settings.Set("hub.emergencyOff", "1");            // this PC refuses to make it, too
            await Call("emergency", new() { ["on"] = false });
            core.Settings.Set("hub.emergency", "0");
            return;
        }
        core.Settings.Set("hub.emergencyOff", null);
        var k = CompanyKey() ?? throw new UserError("This PC doesn't have the company key yet. Try again in a minute.");
        var st = await Call("state");
        // Turning it on needs the server's emergency public key as an object; without it nothing
        // is sent.
        if (st.GetProperty("emergencyPub").ValueKind != JsonValueKind.Object)
            throw new UserError("BidWise's emergency keys are not ready on the license server yet. Call LORRAZO BidWise support.");
        var e = st.GetProperty("emergencyPub");
        await Call("emergency", new()
        {
            ["on"] = true,
            ["emergency"] = EmergencyLock(k, e.GetProperty("pub").GetString()!, e.GetProperty("kid").GetString()!, out _)
        });
        // Marked on only after the server accepts the new lock.
        core.Settings.Set("hub.emergency", "1");
    }
}
