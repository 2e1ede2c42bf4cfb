using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorrazo.Data;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// The daily backup: one zip of this PC's data (the database, copied through SQLite, and the data folder's
/// files) written to the PC folder and to the cloud, either a cloud drive's folder on this PC (OneDrive,
/// Google Drive, Dropbox, Box) or a Google Drive folder link. With the company key on this PC the zip is
/// locked to the company (<see cref="HubSync.BackupLocker"/>). A whole backup comes back at the next start
/// (<see cref="FinishRestore"/>); single bids come back from it while the program runs (restore.*).
/// </summary>
public static class Backup
{
    /// <summary>How many backups each folder, and the Drive folder, keeps: a month of daily ones.</summary>
    public const int Keep = 30;
    /// <summary>The one entry of a locked backup: the backup zip sealed with the company key.</summary>
    public const string SealedEntry = "backup.cfelock";
    /// <summary>Where a backup holds the database.</summary>
    public const string DbEntry = "Database/lorrazo.db";
    /// <summary>The <c>backup.cloud</c> choice that backs up to a Google Drive folder link.</summary>
    public const string LinkCloud = "link";

    private const string Manifest = "backup.json";
    private const string RestoreDir = "Restore";
    private const string StagedFile = "restore.zip";
    /// <summary>
    /// Finish writes backup.last in this form and DoneToday reads it back in the same form. If they
    /// differ, the last time can't be read and the daily backup runs again.
    /// </summary>
    private const string Stamp = "MM/dd/yyyy h:mm tt";

    /// <summary>The folder a backup goes to inside a cloud drive.</summary>
    public static string FolderName => AppPaths.FolderName + " Backups";
    /// <summary>
    /// Prune finds backups by this prefix, so files in the folder without it are never deleted.
    /// </summary>
    private static string FilePrefix => AppPaths.FolderName + " Backup ";

    /// <summary>A Google Drive folder link ready to take a backup: this copy's client, the signed-in account and the folder.</summary>
    public sealed record DriveLink(GoogleDrive.Client Client, string RefreshToken, string FolderId);

    /// <summary>What one backup will do, gathered on the calling thread so <see cref="Execute"/> can run on another.</summary>
    public sealed class Plan
    {
        /// <summary>False when the automatic backup has already run today (or is switched off).</summary>
        public bool Due { get; init; }
        public string Root { get; init; } = "";
        public string DbFile { get; init; } = "";
        /// <summary>Folders of the data folder that are not backed up (the database's own, the logs, the backups).</summary>
        public List<string> Skip { get; init; } = [];
        public List<(string Name, string Folder)> Folders { get; init; } = [];
        public DriveLink? Drive { get; init; }
        /// <summary>Link mode is on but the link, the sign-in or google-client.json is missing.</summary>
        public bool DriveMissing { get; init; }
        /// <summary>The backups already in the Drive folder, oldest first.</summary>
        public List<string> DriveFiles { get; init; } = [];
        public Func<byte[], string>? Locker { get; init; }
    }

    /// <summary>What a backup did: where it was written, what failed, what could not be read.</summary>
    public sealed class Result
    {
        public List<string> Written { get; } = [];
        public List<string> Failed { get; } = [];
        public List<string> Left { get; } = [];
        public List<string>? DriveFiles { get; set; }
    }

    // --- where backups go -----------------------------------------------------

    /// <summary>This cloud drive's backup folder when the drive's desktop folder is on this PC, else null.</summary>
    public static string? Detect(string cloud)
    {
        // The first root that exists wins, so the order CloudRoots returns is the order of
        // preference.
        var root = CloudRoots(cloud).FirstOrDefault(Directory.Exists);
        return root == null ? null : Path.Combine(root, FolderName);
    }

    /// <summary>Where a cloud drive's desktop program keeps its folder on this PC, most likely first.</summary>
    private static List<string> CloudRoots(string cloud)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var r = new List<string>();
        switch ((cloud ?? "").Trim().ToLowerInvariant())
        {
            case "onedrive":
                foreach (var v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
                    if (Environment.GetEnvironmentVariable(v) is { Length: > 0 } p) r.Add(p);
                r.Add(Path.Combine(home, "OneDrive"));
                break;
            case "google drive":
                // Google Drive for desktop: a drive of its own holding "My Drive", or My Drive mirrored in the user folder.
                try
                {
                    // Only ready drives are checked, because a drive that is not ready can't give
                    // its label.
                    foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.VolumeLabel.Contains("Google Drive", StringComparison.OrdinalIgnoreCase)))
                        r.Add(Path.Combine(d.RootDirectory.FullName, "My Drive"));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Debug(e, "Drives"); }
                r.Add(Path.Combine(home, "My Drive"));
                r.Add(Path.Combine(home, "Google Drive", "My Drive"));
                r.Add(Path.Combine(home, "Google Drive"));
                break;
            case "dropbox":
                // Dropbox says where its folder is in info.json.
                foreach (var dir in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData }
                             .Select(f => Path.Combine(Environment.GetFolderPath(f), "Dropbox")).Append(Path.Combine(home, ".dropbox")))
                {
                    var info = Path.Combine(dir, "info.json");
                    if (!File.Exists(info)) continue;
                    try
                    {
                        using var j = JsonDocument.Parse(File.ReadAllText(info));
                        foreach (var kind in new[] { "personal", "business" })
                            if (j.RootElement.TryGetProperty(kind, out var k) && k.TryGetProperty("path", out var p) && p.GetString() is { Length: > 0 } s)
                                r.Add(s);
                    }
                    catch (Exception e) when (e is IOException or JsonException or InvalidOperationException) { Log.Debug(e, "Dropbox info.json"); }
                }
                r.Add(Path.Combine(home, "Dropbox"));
                break;
            case "box":
                r.Add(Path.Combine(home, "Box"));
                r.Add(Path.Combine(home, "Box Sync"));
                break;
        }
        return r;
    }

    /// <summary>The cloud folder the backup goes to: the one picked, else the backup folder of the cloud drive picked.
    /// Null when no cloud folder was picked, or the Drive folder link is used instead.</summary>
    public static string? CloudFolder(AppCore core)
    {
        if (LinkMode(core)) return null;
        // A folder picked by hand overrides the one detected for the chosen cloud drive.
        if (core.Settings.Get("backup.cloudFolder") is { Length: > 0 } f) return f;
        return core.Settings.Get("backup.cloud") is { Length: > 0 } cloud ? Detect(cloud) : null;
    }

    /// <summary>The backup goes to a Google Drive folder link rather than a folder on this PC.</summary>
    public static bool LinkMode(AppCore core) => core.Settings.Get("backup.cloud") == LinkCloud;

    /// <summary>The Drive folder link ready to use, or null when google-client.json, the sign-in or the link is missing.</summary>
    public static DriveLink? Drive(AppCore core)
    {
        if (GoogleDrive.LoadClient(core.Paths.Root) is not { } client) return null;
        // The token is stored protected. Both the stored text and its unprotected form must be
        // non-empty to use the link.
        if (core.Settings.Get("backup.gToken") is not { Length: > 0 } stored || core.Secrets.Unprotect(stored) is not { Length: > 0 } token) return null;
        if (GoogleDrive.FolderId(core.Settings.Get("backup.driveLink") ?? "") is not { } folder) return null;
        return new DriveLink(client, token, folder);
    }

    /// <summary>The folder on this PC the backup goes to: the one picked, else Backups in the data folder.</summary>
    public static string PcFolder(AppCore core)
        => core.Settings.Get("backup.pcFolder") is { Length: > 0 } f ? f : Path.Combine(core.Paths.Root, "Backups");

    /// <summary>This PC runs LORRAZO BidWise Personal: its backups go to the person's own places only.</summary>
    public static bool Personal(AppCore core) => core.ShownPersonal;

    /// <summary>A folder a company shares: the office server, a mapped network drive, OneDrive for Business,
    /// a Google shared drive, or the company copy's folder.</summary>
    public static bool IsCompanyFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.Trim();
        // A UNC path such as \\server\share is always a shared place.
        if (p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith("//", StringComparison.Ordinal)) return true;
        if (p.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Any(x =>
                x.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase)
                || x.Equals("Shared drives", StringComparison.OrdinalIgnoreCase)
                || x.Equals("LORRAZO Company Copy", StringComparison.OrdinalIgnoreCase)))
            return true;
        try
        {
            var full = Path.GetFullPath(p);
            if (Environment.GetEnvironmentVariable("OneDriveCommercial") is { Length: > 0 } biz && Within(full, biz)) return true;
            // Only Windows reports a network drive type. Elsewhere this check is passed over.
            if (OperatingSystem.IsWindows() && Path.GetPathRoot(full) is { Length: > 0 } root && new DriveInfo(root).DriveType == DriveType.Network) return true;
        }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { Log.Debug(e, "Company folder check"); }
        return false;
    }

    /// <summary>What a backup holds and how big it is, for the settings page.</summary>
    public static object Sizes(AppCore core)
    {
        // The database is sized on its own because FilesOf skips the Database folder.
        long db = File.Exists(core.Paths.DbFile) ? new FileInfo(core.Paths.DbFile).Length : 0, files = 0;
        int count = 0;
        foreach (var f in FilesOf(core.Paths.Root, Skipped(core)))
        {
            try { files += new FileInfo(f).Length; count++; }
            catch (IOException) { }
        }
        return new
        {
            database = db, files, count, total = db + files, keep = Keep,
            pcFolder = PcFolder(core), cloudFolder = CloudFolder(core), link = LinkMode(core),
            last = core.Settings.Get("backup.last"), error = core.Settings.Get("backup.error"),
        };
    }

    // --- making one -------------------------------------------------------------

    /// <summary>Gathers what a backup needs. Not forced, it is due once a day while automatic backups are on.</summary>
    public static Plan Prepare(AppCore core, bool force)
    {
        var pc = PcFolder(core);
        var cloud = CloudFolder(core);
        var folders = new List<(string, string)> { ("PC folder", pc) };
        // A cloud folder that resolves to the PC folder is not added again, so the same file is
        // not written and pruned twice.
        if (cloud != null && !Same(cloud, pc)) folders.Add(($"Cloud folder · {core.Settings.Get("backup.cloud") ?? "cloud"}", cloud));
        var link = LinkMode(core);
        var drive = link ? Drive(core) : null;
        List<string> ids;
        // Unreadable gFiles JSON starts the Drive list empty. Drive backups listed before that are
        // then no longer trashed by the Keep limit.
        try { ids = JsonSerializer.Deserialize<List<string>>(core.Settings.Get("backup.gFiles") ?? "[]") ?? []; }
        catch (JsonException) { ids = []; }
        return new Plan
        {
            Due = force || core.Settings.Get("backup.auto") != "0" && !DoneToday(core.Settings.Get("backup.last")),
            Root = core.Paths.Root,
            DbFile = core.Paths.DbFile,
            Skip = Skipped(core),
            Folders = folders,
            Drive = drive,
            DriveMissing = link && drive == null,
            DriveFiles = ids,
            Locker = core.Hub.BackupLocker(),
        };
    }

    /// <summary>Writes the backup to every place of the plan; a place that fails doesn't stop the others.</summary>
    public static Result Execute(Plan plan, string? who)
    {
        var result = new Result();
        if (!plan.Due) return result;
        // The yyyy-MM-dd HHmm stamp makes name order the same as time order, which Prune relies
        // on. Two backups in the same minute share a name, and the later one replaces the earlier.
        var name = FilePrefix + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ".zip";
        // Each run gets its own work folder, so runs at the same time don't share files.
        var work = Path.Combine(Path.GetTempPath(), "lorrazo-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var zip = Path.Combine(work, name);
            Write(plan, zip, who, work, result);
            if (plan.Locker is { } locker)
            {
                // The locked zip takes the plain zip's name and holds only SealedEntry, so pruning
                // and restoring find it like any other backup.
                var text = locker(File.ReadAllBytes(zip));
                File.Delete(zip);
                // These usings end with the if block. The locked zip is therefore closed and
                // complete before it is copied below.
                using var z = ZipFile.Open(zip, ZipArchiveMode.Create);
                using var w = new StreamWriter(z.CreateEntry(SealedEntry).Open(), new UTF8Encoding(false));
                w.Write(text);
            }

            foreach (var (label, folder) in plan.Folders)
            {
                try
                {
                    // A missing backup folder is made, but only where its parent is there: a drive that is gone stays an error.
                    if (!Directory.Exists(folder))
                    {
                        if (Path.GetDirectoryName(Path.GetFullPath(folder)) is { } parent && Directory.Exists(parent)) Directory.CreateDirectory(folder);
                        else throw new DirectoryNotFoundException($"The folder {folder} was not found.");
                    }
                    var dest = Path.Combine(folder, name);
                    // Copying to .tmp first and then moving means a file with the backup name is
                    // never half-written. FilesOf and Prune both pass over .tmp files.
                    File.Copy(zip, dest + ".tmp", true);
                    File.Move(dest + ".tmp", dest, true);
                    // Pruning happens only after this folder's new backup is in place.
                    Prune(folder);
                    result.Written.Add(dest);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    Log.Warning(e, "Backup to the {Label} failed", label);
                    result.Failed.Add($"{label}: {e.Message}");
                }
            }

            if (plan.DriveMissing)
                result.Failed.Add("Google Drive folder link: paste the Drive folder link and press Sign in with Google.");
            else if (plan.Drive is { } d)
            {
                try
                {
                    var drive = new GoogleDrive(d.Client);
                    // This waits synchronously because Execute runs on a thread of its own and
                    // returns a plain Result.
                    var id = drive.UploadAsync(d.RefreshToken, d.FolderId, zip).GetAwaiter().GetResult();
                    var ids = new List<string>(plan.DriveFiles) { id };
                    // The ids are oldest first, so the oldest go beyond Keep (30). An id is
                    // dropped even when trashing it fails, so it is not tried again.
                    while (ids.Count > Keep)
                    {
                        try { drive.TrashAsync(d.RefreshToken, ids[0]).GetAwaiter().GetResult(); }
                        catch (UserError e) { Log.Information("An old Drive backup was not trashed: {Why}", e.Message); }
                        ids.RemoveAt(0);
                    }
                    // This is set only when the upload succeeded. Otherwise Finish keeps the
                    // stored list as it was.
                    result.DriveFiles = ids;
                    result.Written.Add("Google Drive: " + name);
                }
                catch (Exception e) when (e is UserError or HttpRequestException or TaskCanceledException or IOException or JsonException or KeyNotFoundException)
                {
                    Log.Warning(e, "Backup to the Google Drive folder link failed");
                    result.Failed.Add("Google Drive folder link: " + e.Message);
                }
            }
        }
        finally
        {
            // The work folder is removed whatever happened. A failure to remove it is only logged.
            try { Directory.Delete(work, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Debug(e, "Backup work folder"); }
        }
        return result;
    }

    /// <summary>The backup zip: the database, the data folder's files by their place in it, and who made it when.</summary>
    private static void Write(Plan plan, string zip, string? who, string work, Result result)
    {
        // The database through SQLite's own backup, so a write in progress can't tear the copy.
        var db = Path.Combine(work, "lorrazo.db");
        // The source opens read-only. Pooling is off so each connection lets go of its file when
        // disposed, which lets the work folder be deleted afterwards.
        using (var src = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = plan.DbFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Pooling = false }.ToString()))
        {
            src.Open();
            dst.Open();
            src.BackupDatabase(dst);
        }
        using var z = ZipFile.Open(zip, ZipArchiveMode.Create);
        z.CreateEntryFromFile(db, DbEntry, CompressionLevel.Optimal);
        int count = 0;
        foreach (var f in FilesOf(plan.Root, plan.Skip))
        {
            // Entry names use forward slashes and are relative to the root, so unpacking on
            // restore rebuilds the same layout.
            var rel = Path.GetRelativePath(plan.Root, f).Replace('\\', '/');
            try { z.CreateEntryFromFile(f, rel, CompressionLevel.Optimal); count++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warning("Backup: {File} could not be read: {Why}", rel, e.Message);
                result.Left.Add(rel);
            }
        }
        // The manifest is written last so it can record the file count and the files left out.
        using var m = new StreamWriter(z.CreateEntry(Manifest).Open(), new UTF8Encoding(false));
        m.Write(JsonSerializer.Serialize(new
        {
            app = "LORRAZO BidWise", version = AppCore.Version, at = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
            by = who, machine = Environment.MachineName, files = count, left = result.Left,
        }));
    }

    /// <summary>Records how the backup went: when it last wrote, the Drive backups it keeps, and what went wrong.</summary>
    public static void Finish(AppCore core, Result? result, string? error)
    {
        // An empty result with no error means no backup was due. The settings are then left
        // untouched, so the last time and error are kept.
        if (error == null && result is { Written.Count: 0, Failed.Count: 0 }) return;   // nothing was due
        if (result is { Written.Count: > 0 })
        {
            // The last time is moved forward only when at least one place was written. A run where
            // every place failed stays due today.
            core.Settings.Set("backup.last", DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture));
            Log.Information("Backup written: {Where}", string.Join(" · ", result.Written));
        }
        if (result?.DriveFiles is { } ids) core.Settings.Set("backup.gFiles", JsonSerializer.Serialize(ids));
        var problems = new List<string>();
        if (error != null) problems.Add(error);
        if (result != null)
        {
            problems.AddRange(result.Failed);
            if (result.Left.Count > 0)
                problems.Add($"{result.Left.Count} file(s) were open elsewhere and left out: {string.Join(", ", result.Left.Take(5))}");
        }
        // Null clears backup.error once a run has no problems.
        core.Settings.Set("backup.error", problems.Count == 0 ? null! : string.Join(" · ", problems));
    }

    // --- bringing one back --------------------------------------------------------

    /// <summary>A backup ready to read: the file itself, or, when it is locked to the company, its unlocked copy
    /// in the temporary folder.</summary>
    public static async Task<string> OpenForRestoreAsync(AppCore core, string path)
    {
        if (!File.Exists(path)) throw new UserError("That backup file was not found. Pick it again.");
        bool locked;
        try
        {
            using var z = ZipFile.OpenRead(path);
            locked = z.GetEntry(SealedEntry) != null;
        }
        catch (InvalidDataException) { throw new UserError("That file is not a BidWise backup."); }
        if (!locked) return path;

        var info = new FileInfo(path);
        // The tag comes from the full path, length and last write time. The same unchanged file
        // reuses its unlocked copy, and a changed file gets a new one; 16 hex characters make 64
        // bits.
        var tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}")))[..16];
        var open = Path.Combine(Path.GetTempPath(), "lorrazo-restore-" + tag + ".zip");
        if (File.Exists(open)) return open;
        var bytes = core.Hub.OpenBackup(path);
        // The copy is written under .tmp and then moved, so the File.Exists check above never
        // picks up a half-written copy.
        await File.WriteAllBytesAsync(open + ".tmp", bytes);
        File.Move(open + ".tmp", open, true);
        return open;
    }

    /// <summary>Readies a whole backup to replace this PC's data at the next start (<see cref="FinishRestore"/>).</summary>
    public static async Task StageRestoreAsync(AppCore core, string path)
    {
        var zip = await OpenForRestoreAsync(core, path);
        using (var z = ZipFile.OpenRead(zip))
            if (z.GetEntry(DbEntry) == null) throw new UserError("That file is not a BidWise backup.");
        var dir = Path.Combine(core.Paths.Root, RestoreDir);
        Directory.CreateDirectory(dir);
        // Staging again replaces the earlier staged backup; only the last one is restored.
        File.Copy(zip, Path.Combine(dir, StagedFile), true);
        Log.Information("Backup {File} staged; it replaces this PC's data at the next start", Path.GetFileName(path));
    }

    /// <summary>At start, before the database opens: puts a staged backup in place of the data it holds. What was
    /// there is kept in Restore\Before restore …; a backup that can't be unpacked leaves the data as it was.</summary>
    public static void FinishRestore(AppPaths paths)
    {
        var dir = Path.Combine(paths.Root, RestoreDir);
        var staged = Path.Combine(dir, StagedFile);
        if (!File.Exists(staged)) return;
        var now = DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
        var incoming = Path.Combine(dir, "Incoming " + now);
        try
        {
            // The backup is unpacked beside the data first. If that fails, nothing in the data
            // folder has been touched yet.
            ZipFile.ExtractToDirectory(staged, incoming);
            // The manifest is dropped so it doesn't end up in the data folder.
            File.Delete(Path.Combine(incoming, Manifest));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log.Error(ex, "The staged backup could not be unpacked; this PC's data stays as it was");
            // A backup that can't be unpacked is renamed so it is not tried again at every start.
            File.Move(staged, Path.Combine(dir, "Restore failed " + now + ".zip"), true);
            return;
        }
        var before = Directory.CreateDirectory(Path.Combine(dir, "Before restore " + now)).FullName;
        // Only the top-level entries the backup holds are replaced, each moved aside first.
        // Entries the backup lacks, such as the logs, stay as they are.
        foreach (var from in Directory.GetFileSystemEntries(incoming))
        {
            var top = Path.Combine(paths.Root, Path.GetFileName(from));
            var aside = Path.Combine(before, Path.GetFileName(from));
            if (Directory.Exists(top)) Directory.Move(top, aside);
            else if (File.Exists(top)) File.Move(top, aside);
            if (Directory.Exists(from)) Directory.Move(from, top);
            else File.Move(from, top);
        }
        // The delete is not recursive. It works only because every entry was moved out above.
        Directory.Delete(incoming);
        File.Delete(staged);
        Log.Information("Backup restored; the data from before it is kept in {Before}", before);
    }

    /// <summary>Opens a backup locked by <see cref="HubSync.BackupLocker"/>: hands the sealed text to <paramref name="open"/>.</summary>
    public static T Unlocked<T>(string zip, Func<string, T> open)
    {
        using var z = ZipFile.OpenRead(zip);
        using var r = new StreamReader(z.GetEntry(SealedEntry)!.Open(), Encoding.UTF8);
        return open(r.ReadToEnd());
    }

    // --- helpers --------------------------------------------------------------------

    /// <summary>The data folder's places a backup leaves out: the live database (copied on its own), the logs,
    /// restores, and the backup folders themselves.</summary>
    private static List<string> Skipped(AppCore core)
    {
        var root = core.Paths.Root;
        // The backup folders, both the default one and any picked ones, are skipped so backups
        // don't end up inside backups.
        var skip = new List<string> { Path.Combine(root, "Database"), core.Paths.Logs, Path.Combine(root, RestoreDir), Path.Combine(root, "Backups"), PcFolder(core) };
        if (CloudFolder(core) is { } cloud) skip.Add(cloud);
        return skip;
    }

    /// <summary>Every file under the root but those in skipped folders and half-written .tmp files.</summary>
    private static IEnumerable<string> FilesOf(string root, List<string> skip)
    {
        // The trailing separator keeps "C:\Data\Backups" from also skipping
        // "C:\Data\BackupsOld\x".
        var left = skip.Select(s => Path.TrimEndingDirectorySeparator(Path.GetFullPath(s)) + Path.DirectorySeparatorChar).ToList();
        return Directory.EnumerateFiles(Path.GetFullPath(root), "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && !left.Any(d => f.StartsWith(d, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Keeps the newest <see cref="Keep"/> backups in a folder.</summary>
    private static void Prune(string folder)
    {
        // Names carry the date stamp, so ordinal descending order is newest first. The 31st backup
        // and older are deleted.
        foreach (var old in Directory.GetFiles(folder, FilePrefix + "*.zip").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(Keep))
            try { File.Delete(old); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Information("Old backup {File} not removed: {Why}", old, e.Message); }
    }

    private static bool DoneToday(string? last)
        => DateTime.TryParseExact(last, Stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) && t.Date == DateTime.Today;

    private static bool Same(string a, string b) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    private static bool Within(string path, string folder)
    {
        var f = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // The separator after the folder keeps "C:\B2" from counting as within "C:\B".
        return path.Equals(f, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>One line of the backup folder test: the place, where it is, whether it works, and what to do when it doesn't.</summary>
public sealed record FolderTest(string Name, string Where, bool Ok, string Text, string? Fix);
