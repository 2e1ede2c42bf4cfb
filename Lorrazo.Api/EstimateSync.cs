/*
 * Mirrors each estimator's estimates as .lorrazo files in a per-user subfolder of a chosen folder,
 * and brings in files whose version is higher than the local copy. Setup stores the folder in
 * settings, turns sync on and pushes every estimate the user owns. Push writes one document only
 * when its file is missing or holds a lower version. Pull scans the folder, skipping files whose
 * UTC write time matches the in-memory seen map, and saves newer ones locally. Push and Pull
 * record the time of their last run and any error text in settings.
 */
using Lorrazo.Contracts;
using Lorrazo.Data;

namespace Lorrazo.Api;

// Keeps a copy of each estimator's estimates in their own folder under "LORRAZO Estimating Sync" on a
// shared drive they already have (OneDrive, Google Drive, Dropbox), so a newer copy written from their
// other computer can be brought in here.
public sealed class EstimateSync
{
    public const string FolderName = "LORRAZO Estimating Sync";

    private readonly AppCore core;
    /// <summary>
    /// This is kept only in memory and is cleared by Setup, so a new instance or a newly chosen
    /// folder reads every file once again.
    /// </summary>
    private readonly Dictionary<string, DateTime> seen = new(StringComparer.OrdinalIgnoreCase);

    public EstimateSync(AppCore core) { this.core = core; }

    /// <summary>
    /// Push, Pull and Has all check this first; both the flag and a stored folder are required.
    /// </summary>
    public bool On => core.Settings.GetBool("sync.on") && !string.IsNullOrWhiteSpace(Folder);
    public string? Folder => core.Settings.Get("sync.folder");
    public string? LastSync => core.Settings.Get("sync.last");
    public string? LastError => core.Settings.Get("sync.error");

    /// <summary>
    /// Each character that is not allowed in a file name becomes an underscore, so "a/b" gives
    /// "a_b". Folder! assumes a folder has already been stored.
    /// </summary>
    public string UserFolder(string username)
        => Path.Combine(Folder!, FolderName, new string(username.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()));

    /// <summary>
    /// The "N" format writes the id as 32 hex digits with no hyphens.
    /// </summary>
    string FileFor(string username, Guid id) => Path.Combine(UserFolder(username), id.ToString("N") + ".lorrazo");

    public int Setup(UserRow me, string folder)
    {
        if (!Directory.Exists(folder)) throw new UserError("That folder was not found. Pick your OneDrive, Google Drive or Dropbox folder.");
        core.Settings.Set("sync.folder", folder);
        core.Settings.SetBool("sync.on", true);
        Directory.CreateDirectory(UserFolder(me.Username));
        seen.Clear();
        int count = 0;
        foreach (EstimateRow r in core.Estimates.AllFor(me.Id))
        {
            EstimateDocument? d = core.Estimates.Load(r.Id);
            if (d != null && Push(me, d)) count++;
        }
        Serilog.Log.Information("Sync set up in {Folder}: {Count} estimates sent", folder, count);
        return count;
    }

    public void TurnOff() => core.Settings.SetBool("sync.on", false);

    // Returns true when a (new or strictly newer) file was actually written.
    public bool Push(UserRow me, EstimateDocument d)
    {
        if (!On || d.IsSample) return false;
        try
        {
            string path = FileFor(me.Username, d.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // If the file holds version 4 and the document is 4, nothing is written, while version
            // 5 overwrites it. An unreadable file reads as -1, so it is overwritten.
            if (File.Exists(path) && VersionOf(path) >= d.Version) return false;
            core.SaveLorrazo(d, path);
            // Recording the write time stops the next Pull from reading back the file it just
            // wrote.
            seen[path] = File.GetLastWriteTimeUtc(path);
            Stamp();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(e, "Sync push failed");
            Stamp("Could not write to the sync folder: " + e.Message);
            return false;
        }
    }

    // Every estimate in this estimator's sync folder that is newer than what is here. A file is read
    // again only when its write time has changed since it was last seen.
    public List<(Guid id, string bid, int version)> Pull(UserRow me)
    {
        List<(Guid, string, int)> got = new();
        if (!On) return got;
        string user = UserFolder(me.Username);
        if (!Directory.Exists(user)) return got;
        try
        {
            foreach (string path in Directory.EnumerateFiles(user, "*.lorrazo"))
            {
                DateTime at = File.GetLastWriteTimeUtc(path);
                if (seen.TryGetValue(path, out DateTime was) && was == at) continue;
                EstimateDocument d;
                try { d = core.LoadLorrazo(path); }
                catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidDataException or UserError) { continue; }
                seen[path] = at;
                EstimateRow? row = core.Estimates.Row(d.Id);
                // The file is skipped when the local row is already as new, or when that estimate
                // belongs to another user.
                if (row != null && row.Version >= d.Version) continue;
                if (row != null && row.OwnerId != me.Id) continue;
                d.IsSample = false;
                int version = d.Version;
                // The row's version is set one below the incoming version before Save. Afterwards
                // d.Version is put back, so the local .lorrazo copy carries the incoming number.
                if (row != null) row.Version = version - 1;
                core.Estimates.Save(d, me.Id, me.Username, Lorrazo.Data.LorrazoFile.FileName(d, core.Initials), "Synced from your other computer");
                d.Version = version;
                core.SaveLorrazo(d, core.LorrazoPath(d));
                got.Add((d.Id, d.Header.BidNumber ?? "", version));
            }
            Stamp();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(e, "Sync pull failed");
            Stamp("Could not read the sync folder: " + e.Message);
        }
        if (got.Count > 0) Serilog.Log.Information("Sync brought in {Count} estimates", got.Count);
        return got;
    }

    // True when sync is off, or the synced file already holds at least this version.
    public bool Has(UserRow me, Guid id, int version)
    {
        // With sync off this reports true, so callers treat nothing as still waiting to be synced.
        if (!On) return true;
        string path = FileFor(me.Username, id);
        return File.Exists(path) && VersionOf(path) >= version;
    }

    int VersionOf(string path)
    {
        // Any read or parse failure gives -1, so a broken file counts as older than any document
        // of version 0 or more.
        try { return core.LoadLorrazo(path).Version; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidDataException or UserError) { return -1; }
    }

    void Stamp(string? error = null)
    {
        // The error is always overwritten, so a successful run clears an earlier error. The time
        // is local, formatted in the invariant culture.
        core.Settings.Set("sync.last", DateTime.Now.ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture));
        core.Settings.Set("sync.error", error);
    }
}
