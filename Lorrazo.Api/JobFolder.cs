using System.Collections.Frozen;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// A bid's file cabinet: a folder on disk with one sub-folder per kind of paper
/// (plans, specs, addendums …), and its list in <c>.lorrazo/index.json</c>.
/// The list knows who added each file and when, which file is a newer revision
/// of which, and what is in the Recycle bin. Files put into the folder with File
/// Explorer are taken in by <see cref="Scan"/>.
/// </summary>
/// <remarks>
/// On disk: current files in their folder (<see cref="DiskName"/>); older
/// revisions in <c>.lorrazo/old/&lt;id&gt;</c>, deleted files in
/// <c>.lorrazo/bin/&lt;id&gt;</c>, so the folder in Explorer holds what is in force.
/// </remarks>
public sealed class JobFolder
{
    /// <summary>How a file is filed.</summary>
    public sealed class AddOptions
    {
        /// <summary>The folder; null = guessed from the file's name.</summary>
        public string? Folder { get; set; }
        public string? By { get; set; }
        /// <summary>Keep a second copy of a file that is already in the folder.</summary>
        public bool AllowDup { get; set; }
        /// <summary>Answer with the copy already in the folder instead of refusing.</summary>
        public bool ReuseDup { get; set; }
        public string? Source { get; set; }
        public string? Note { get; set; }
        public List<string>? Tags { get; set; }
        /// <summary>A file named like one already in its folder becomes its newer revision.</summary>
        public bool NewRev { get; set; } = true;
        public string? Kind { get; set; }
        public string? From { get; set; }
        public string? To { get; set; }
        public string? Sent { get; set; }
        public string? Subject { get; set; }
    }

    /// <summary>What would happen to a file before it is sent: where it goes, whether it may come in,
    /// the copy already here, and the file it would be a newer revision of.</summary>
    public sealed record CheckResult(string Folder, bool Blocked, JfFile? Dup, JfFile? Older);

    /// <summary>The folders a new Job Folder starts with.</summary>
    public static IReadOnlyList<string> DefaultFolders { get; } = Array.AsReadOnly(new[]
    {
        "Emails / Bid Invite", "Plans", "Specs", "Addendums", "Takeoff & seaming",
        "Change Orders", "Schedules", "Field reports", "Other",
    });

    /// <summary>Program files (by extension): never kept or opened from a Job Folder.</summary>
    public static ISet<string> Blocked { get; } = new[]
    {
        ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".msix", ".appx", ".scr", ".pif", ".cpl",
        ".dll", ".sys", ".lnk", ".url", ".reg", ".hta", ".js", ".jse", ".vbs", ".vbe", ".wsf",
        ".wsh", ".ws", ".ps1", ".psm1", ".psd1", ".jar", ".application", ".gadget", ".inf", ".scf",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Scan skips names starting with a dot, and DiskName gives folders a leading "_" instead, so
    /// no job folder can land on this one.
    /// </summary>
    const string Meta = ".lorrazo";
    /// <summary>
    /// SafeName turns '"' into an apostrophe before this list is checked; the rest become '-'.
    /// </summary>
    static readonly char[] Bad = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

    public JobFolder(string dir, IEnumerable<string>? folders = null)
    {
        Dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(Dir);
        // An existing list wins: the folders given are then ignored and none are created. A file
        // that reads as null gives an empty list.
        if (File.Exists(IndexFile))
        {
            Index = JsonSerializer.Deserialize<JfIndex>(File.ReadAllText(IndexFile), ApiHost.Json) ?? new JfIndex();
            return;
        }
        // The new list is not written here; index.json first appears on Save.
        Index = new JfIndex();
        if (folders is not null) Index.Folders = folders.ToList();
        // a new job's folders are there to drop files into from File Explorer
        foreach (var x in Index.Folders) Directory.CreateDirectory(Path.Combine(Dir, DiskName(x)));
    }

    /// <summary>The job's folder on disk.</summary>
    public string Dir { get; }

    /// <summary>The list of files and folders.</summary>
    public JfIndex Index { get; private set; }

    /// <summary>Every file not in the Recycle bin (older revisions too).</summary>
    public IEnumerable<JfFile> Live => Index.Files.Where(f => f.Deleted is null);

    /// <summary>Bytes the files take on disk, the Recycle bin included.</summary>
    public long TotalSize => Index.Files.Where(f => f.Kind != "link").Sum(f => f.Size);

    string IndexFile => Path.Combine(Dir, Meta, "index.json");

    // ------------------------------------------------------------------
    // Adding
    // ------------------------------------------------------------------

    /// <summary>Where a file would go, and whether it is a program, a copy, or a newer revision.</summary>
    public CheckResult Check(string name, string sha, string folder)
    {
        // Cleaned the way AddFile cleans it, so the answer matches what adding would do.
        name = SafeName(Path.GetFileName(name));
        var to = FolderFor(folder, name, false);
        // An empty sha means the content is unknown, so no copy is looked for.
        var dup = sha.Length > 0 ? DupOf(sha) : null;
        // With the sha known, a sheet holding the same content counts as a copy, not as an older
        // revision.
        var older = Index.Files.Where(f => IsSheetOf(f, to, name) && (sha.Length == 0 || f.Sha != sha))
            .OrderByDescending(f => f.Rev).FirstOrDefault();
        return new CheckResult(to, Blocked.Contains(Path.GetExtension(name)), dup, older);
    }

    /// <summary>Writes a file made in memory into the folder.</summary>
    public JfFile AddBytes(byte[]? data, string name, AddOptions o)
    {
        // The bytes go through a temp file so they take the same path as a copied file. The temp
        // file is removed even when adding fails, and null data gives an empty file.
        var tmp = Path.GetTempFileName();
        File.WriteAllBytes(tmp, data ?? Array.Empty<byte>());
        try { return AddFile(tmp, name, o); }
        finally { File.Delete(tmp); }
    }

    /// <summary>Keeps a web address (a plan room, a shared drive) among the files.</summary>
    public JfFile AddLink(string url, string title, AddOptions o)
    {
        url = url.Trim();
        if (url.Length > 0 && !url.Contains("://")) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new UserError("Type a web address, like https://plans.example.com/job/123.");
        // AbsoluteUri is what is compared, so two spellings of one address count as the same link.
        url = uri.AbsoluteUri;
        if (!o.AllowDup && Live.FirstOrDefault(f => f.Kind == "link" && f.Url == url) is { } dup)
        {
            if (o.ReuseDup) return dup;
            throw new UserError($"That link is already in the Job Folder ({dup.Folder} › {dup.Name}).");
        }
        var name = title.Trim() is { Length: > 0 } t ? t : uri.Host;
        var f = NewFile(name, FolderFor(o.Folder, name, true), o);
        f.Kind = "link";
        f.Url = url;
        Index.Files.Add(f);
        Save();
        return f;
    }

    /// <summary>Copies a file into the folder.</summary>
    public JfFile AddFile(string src, string name, AddOptions o)
    {
        name = SafeName(Path.GetFileName(name));
        // Checked on the cleaned name, so a trailing dot or space cannot hide the extension.
        if (Blocked.Contains(Path.GetExtension(name)))
            throw new UserError(name + " is a program file. Program files can't be kept in the Job Folder.");
        var sha = Sha(src);
        // A copy is found by content alone: any folder, any name, older revisions included, but
        // not the Recycle bin.
        if (!o.AllowDup && DupOf(sha) is { } dup)
        {
            if (o.ReuseDup) return dup;
            throw new UserError($"{name} is already in the Job Folder ({dup.Folder} › {dup.Name}).");
        }
        var folder = FolderFor(o.Folder, name, true);
        var f = NewFile(name, folder, o);
        f.Sha = sha;
        f.Size = new FileInfo(src).Length;
        f.Kind = o.Kind is { Length: > 0 } k ? k : "file";
        if (o.NewRev)
        {
            // Only revisions in force are moved aside; older ones already point at something
            // newer.
            var older = Index.Files.Where(x => IsSheetOf(x, folder, name)).ToList();
            if (older.Count > 0)
            {
                // Counts every revision not in the bin, older ones too. With rev 1 under
                // .lorrazo/old and rev 2 in force, the new file is rev 3.
                f.Rev = Index.Files.Where(x => x.Deleted is null && x.Kind != "link" && x.Folder == folder
                    && SameSheet(x.Name, name)).Max(x => x.Rev) + 1;
                foreach (var x in older)
                {
                    x.ReplacedBy = f.Id;
                    // The older files leave the folder before the name is chosen below. A new
                    // revision with the same name keeps it instead of becoming "name (2)".
                    Place(x);
                }
            }
        }
        f.Rel = UniqueRel(Path.Combine(DiskName(folder), name), null);
        var path = PathOf(f);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(src, path);
        f.Name = Path.GetFileName(path);
        // Noting the write time lets Scan skip hashing this file again.
        f.Mtime = File.GetLastWriteTimeUtc(path).Ticks;
        Index.Files.Add(f);
        Save();
        return f;
    }

    JfFile NewFile(string name, string folder, AddOptions o) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Name = name,
        Folder = folder,
        Added = Now(),
        By = o.By ?? "",
        Source = o.Source,
        Note = o.Note,
        Tags = o.Tags ?? new(),
        From = o.From,
        To = o.To,
        Sent = o.Sent,
        Subject = o.Subject,
    };

    // ------------------------------------------------------------------
    // Reading
    // ------------------------------------------------------------------

    /// <summary>A file of the list by its id.</summary>
    public JfFile Get(string fid) =>
        Index.Files.FirstOrDefault(f => f.Id == fid)
        ?? throw new UserError("That file is not in the Job Folder any more. Refresh the list.");

    /// <summary>Where a file is on disk.</summary>
    public string PathOf(JfFile f) => f.Rel.Length > 0
        ? Path.GetFullPath(Path.Combine(Dir, f.Rel.Replace('\\', Path.DirectorySeparatorChar)))
        : Path.Combine(Dir, DiskName(f.Folder), SafeName(f.Name));

    /// <summary>The readable text of a file, for search and the quick look; read once and kept by its content.</summary>
    public string TextOf(JfFile f)
    {
        if (f.Kind == "link") return f.Name + "\n" + f.Url;
        var path = PathOf(f);
        // A missing file gives empty text, and nothing is cached.
        if (!File.Exists(path)) return "";
        // The cache is keyed by content, so files with equal content share it and a changed file
        // gets a fresh one.
        var cache = Path.Combine(Dir, Meta, "text", f.Sha + ".txt");
        if (File.Exists(cache)) return File.ReadAllText(cache);
        var text = JfText.Extract(path, out var pages);
        // Pages is set on the entry only; it is not written to the list here.
        if (pages > 0) f.Pages = pages;
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        File.WriteAllText(cache, text);
        return text;
    }

    // ------------------------------------------------------------------
    // Recycle bin
    // ------------------------------------------------------------------

    /// <summary>Moves a file to the Recycle bin; the revision before it is the current one again.</summary>
    public void Delete(string fid, string by)
    {
        var f = Get(fid);
        // Deleting twice does nothing.
        if (f.Deleted is not null) return;
        f.Deleted = Now();
        f.DeletedBy = by;
        // The file leaves its folder before Unlink, so the revision brought back can take its
        // name.
        Place(f);
        Unlink(f);
        Save();
    }

    /// <summary>Brings a file back from the Recycle bin to its folder.</summary>
    public void Restore(string fid)
    {
        var f = Get(fid);
        if (f.Deleted is null) return;
        f.Deleted = null;
        f.DeletedBy = null;
        if (!Index.Folders.Contains(f.Folder)) Index.Folders.Add(f.Folder);
        // A file replaced by something since removed or binned is in force again.
        if (f.ReplacedBy is { } by && Index.Files.FirstOrDefault(x => x.Id == by) is not { Deleted: null })
            f.ReplacedBy = null;
        if (f.ReplacedBy is null && f.Kind != "link")
        {
            // Of the revisions now in force, the newest stays; the others are older revisions again.
            var group = Index.Files.Where(x => x == f || IsSheetOf(x, f.Folder, f.Name)).ToList();
            // Added is fixed-width UTC text, so ordinal order is time order. It decides between
            // equal revision numbers.
            var newest = group.OrderByDescending(x => x.Rev).ThenByDescending(x => x.Added, StringComparer.Ordinal).First();
            foreach (var x in group.Where(x => x != newest))
            {
                x.ReplacedBy = newest.Id;
                Place(x);
            }
        }
        Place(f);
        Save();
    }

    /// <summary>Deletes a file for good, from the disk and the list.</summary>
    public void Purge(string fid)
    {
        var f = Get(fid);
        // Works on files outside the Recycle bin too. Unlink runs after Drop so that files
        // pointing at this one point past it.
        Drop(f);
        Unlink(f);
        Save();
    }

    /// <summary>Empties what has been in the Recycle bin longer than the days given (0 or less: never).</summary>
    public int PurgeOld(int days)
    {
        // With days 30, what was deleted more than 30 days ago goes. A Deleted value that does not
        // parse is never purged.
        if (days <= 0) return 0;
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var old = Index.Files.Where(f => f.Deleted is not null
            && DateTime.TryParse(f.Deleted, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            && at < cutoff).ToList();
        foreach (var f in old)
        {
            Drop(f);
            Unlink(f);
        }
        if (old.Count > 0) Save();
        return old.Count;
    }

    /// <summary>Files that had this one as their newer revision point past it, or are in force again.</summary>
    void Unlink(JfFile f)
    {
        foreach (var x in Index.Files.Where(x => x.ReplacedBy == f.Id).ToList())
        {
            // Pointers skip over f: with 1 replaced by 2 and 2 by 3, removing 2 leaves 1 replaced
            // by 3. When f was in force, the files under it are in force again, and Place moves
            // them back.
            x.ReplacedBy = f.ReplacedBy;
            if (x.Deleted is null && x.ReplacedBy is null) Place(x);
        }
    }

    void Drop(JfFile f)
    {
        if (f.Kind != "link" && File.Exists(PathOf(f))) File.Delete(PathOf(f));
        Index.Files.Remove(f);
        // f is already off the list, so DropText keeps the cached text only while another file has
        // the same content.
        DropText(f.Sha);
    }

    void DropText(string sha)
    {
        if (sha.Length == 0 || Index.Files.Any(x => x.Sha == sha)) return;
        var cache = Path.Combine(Dir, Meta, "text", sha + ".txt");
        if (File.Exists(cache)) File.Delete(cache);
    }

    // ------------------------------------------------------------------
    // Folders
    // ------------------------------------------------------------------

    public void AddFolder(string n)
    {
        n = FolderName(n);
        // Names are compared as they land on disk, so "Plans?" and "Plans-" count as the same
        // folder.
        if (Index.Folders.Any(x => DiskName(x).Equals(DiskName(n), StringComparison.OrdinalIgnoreCase)))
            throw new UserError($"There is already a folder named {n}.");
        Index.Folders.Add(n);
        Directory.CreateDirectory(Path.Combine(Dir, DiskName(n)));
        Save();
    }

    public void RenameFolder(string n, string to)
    {
        var from = FindFolder(n) ?? throw new UserError($"There is no folder named {n}.");
        to = FolderName(to);
        // Ordinal compare, so a change of capitals alone still goes through.
        if (to == from) return;
        if (Index.Folders.Any(x => x != from && DiskName(x).Equals(DiskName(to), StringComparison.OrdinalIgnoreCase)))
            throw new UserError($"There is already a folder named {to}.");

        string oldDisk = DiskName(from), newDisk = DiskName(to);
        var oldDir = Path.Combine(Dir, oldDisk);
        var newDir = Path.Combine(Dir, newDisk);
        if (oldDisk != newDisk && Directory.Exists(oldDir))
        {
            // a change of capitals only goes through a passing name on Windows
            var step = oldDir + ".renaming-" + Guid.NewGuid().ToString("N")[..6];
            Directory.Move(oldDir, step);
            Directory.Move(step, newDir);
        }
        // Only files in the folder itself move with it. Those under .lorrazo keep their path and
        // only get the new folder name, which Place uses when they come back.
        var prefix = oldDisk + Path.DirectorySeparatorChar;
        foreach (var f in Index.Files)
        {
            var rel = f.Rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            if (rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                f.Rel = Path.Combine(newDisk, rel[prefix.Length..]);
            if (f.Folder == from) f.Folder = to;
        }
        Index.Folders[Index.Folders.IndexOf(from)] = to;
        Save();
    }

    public void DeleteFolder(string n)
    {
        var name = FindFolder(n) ?? throw new UserError($"There is no folder named {n}.");
        // Files in the Recycle bin don't count. They keep the folder's name, and Restore lists it
        // again.
        var left = Live.Count(f => f.Folder == name);
        if (left > 0)
            throw new UserError($"{name} still has {left} file{(left == 1 ? "" : "s")} in it. Move or delete them first.");
        Index.Folders.Remove(name);
        var disk = Path.Combine(Dir, DiskName(name));
        // The disk folder is removed only when empty. One still holding files is listed again by
        // the next Scan.
        if (Directory.Exists(disk) && !Directory.EnumerateFileSystemEntries(disk).Any()) Directory.Delete(disk);
        Save();
    }

    string? FindFolder(string n) =>
        Index.Folders.FirstOrDefault(x => x.Equals(n.Trim(), StringComparison.OrdinalIgnoreCase));

    static string FolderName(string n)
    {
        n = n.Trim();
        if (n.Length == 0) throw new UserError("Type a name for the folder.");
        return n;
    }

    // ------------------------------------------------------------------
    // Taking in what was changed in File Explorer
    // ------------------------------------------------------------------

    /// <summary>
    /// Compares the list with the disk: files changed, moved or removed in File Explorer are
    /// noted, files put there are added (by <paramref name="who"/>), new folders are listed.
    /// True when something changed.
    /// </summary>
    public bool Scan(string who)
    {
        bool changed = false, touched = false;
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var gone = new List<JfFile>();
        foreach (var f in Index.Files.Where(f => f.Kind != "link"))
        {
            var path = PathOf(f);
            known.Add(path);
            var fi = new FileInfo(path);
            if (!fi.Exists)
            {
                // Only newly missing files are collected; those already marked missing stay as
                // they are.
                if (!f.Missing) gone.Add(f);
                continue;
            }
            if (f.Missing) { f.Missing = false; changed = true; }
            var ticks = fi.LastWriteTimeUtc.Ticks;
            // Same write time and size is taken as unchanged, without hashing.
            if (ticks == f.Mtime && fi.Length == f.Size) continue;
            var sha = Sha(path);
            if (sha != f.Sha)
            {
                var was = f.Sha;
                f.Sha = sha;
                f.Size = fi.Length;
                f.Changed = Now();
                f.Pages = null;
                // Dropped after f.Sha changes, so f itself no longer keeps the old text alive.
                DropText(was);
                changed = true;
            }
            f.Mtime = ticks;
            touched = true;
        }

        // the folders themselves
        foreach (var d in Directory.EnumerateDirectories(Dir).Select(Path.GetFileName))
        {
            // Skips .lorrazo, other dot folders, and the passing name RenameFolder uses.
            if (d is null || d.StartsWith('.') || d.Contains(".renaming-")) continue;
            if (!Index.Folders.Any(x => DiskName(x).Equals(d, StringComparison.OrdinalIgnoreCase)))
            {
                Index.Folders.Add(d);
                changed = true;
            }
        }

        // files nobody listed: moved here from another folder, or new
        foreach (var path in Directory.EnumerateFiles(Dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            var rel = Path.GetRelativePath(Dir, path);
            if (rel.StartsWith(Meta, StringComparison.OrdinalIgnoreCase) || known.Contains(path) || Ignored(path)) continue;
            var top = rel.Split(Path.DirectorySeparatorChar)[0];
            // A file in a sub-folder belongs to the listed folder of its top directory, or to a
            // new folder of that name. A file at the top of the job goes to Other.
            var folder = rel.Contains(Path.DirectorySeparatorChar)
                ? Index.Folders.FirstOrDefault(x => DiskName(x).Equals(top, StringComparison.OrdinalIgnoreCase)) ?? top
                : FolderFor("Other", "", true);
            var fi = new FileInfo(path);
            string sha;
            // A file held open elsewhere is skipped this round and taken in by a later Scan.
            try { sha = Sha(path); }
            catch (IOException ex) { Log.Debug(ex, "Job Folder: {Path} is open elsewhere", path); continue; }

            // A new path whose content matches a file gone from its listed place is that file
            // moved or renamed in File Explorer, not a new one.
            var moved = gone.FirstOrDefault(x => x.Sha == sha && x.Current);
            var f = moved;
            if (f is null)
            {
                f = NewFile(fi.Name, folder, new AddOptions { By = who, Source = "folder" });
                f.Sha = sha;
                Index.Files.Add(f);
            }
            else
            {
                gone.Remove(f);
                f.Name = fi.Name;
                f.Folder = folder;
            }
            f.Rel = rel;
            f.Size = fi.Length;
            f.Mtime = fi.LastWriteTimeUtc.Ticks;
            f.Missing = false;
            changed = true;
        }

        foreach (var f in gone)
        {
            // Files still not found are marked Missing, not removed from the list.
            f.Missing = true;
            changed = true;
        }
        if (changed) Save();
        else if (touched) Write();   // only the times noted: the list is no newer for the team
        return changed;
    }

    static bool Ignored(string path)
    {
        var n = Path.GetFileName(path);
        // Office lock files, hidden files, Windows' folder files and unfinished downloads.
        return n.StartsWith("~$") || n.StartsWith('.')
            || n.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith(".partial", StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------
    // The list
    // ------------------------------------------------------------------

    /// <summary>Writes the list (stamped, so the team's copies know which is newer).</summary>
    public void Save()
    {
        // The stamp always rises, even when the clock goes back or two saves fall in one
        // millisecond: stamp 1000 with the clock at 990 gives 1001.
        Index.Stamp = Math.Max(Index.Stamp + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Write();
    }

    /// <summary>
    /// Takes another copy of the list (the team's, from the company folder) in place of this one,
    /// as it is stamped. Files added here and not shared yet stay on it.
    /// </summary>
    public void Replace(JfIndex index)
    {
        var ids = index.Files.Select(f => f.Id).ToHashSet();
        // Files added here and never shared, unknown to the incoming list, are kept on it.
        foreach (var mine in Index.Files.Where(f => f.SharedSha is null && !ids.Contains(f.Id)))
            index.Files.Add(mine);
        foreach (var f in index.Files.Where(f => !index.Folders.Contains(f.Folder) && f.Deleted is null).ToList())
            index.Folders.Add(f.Folder);
        index.Owner ??= Index.Owner;
        Index = index;
        // Write, not Save: the incoming stamp is kept, so this copy does not look newer than the
        // team's.
        Write();
    }

    void Write()
    {
        var meta = Path.Combine(Dir, Meta);
        if (!Directory.Exists(meta))
        {
            var d = Directory.CreateDirectory(meta);
            if (OperatingSystem.IsWindows()) d.Attributes |= FileAttributes.Hidden;
        }
        var tmp = IndexFile + ".tmp";
        // Written to a temp file and moved over the list, so an interrupted write leaves the old
        // list whole.
        File.WriteAllText(tmp, JsonSerializer.Serialize(Index, ApiHost.Json));
        File.Move(tmp, IndexFile, true);
    }

    // ------------------------------------------------------------------
    // Where files go
    // ------------------------------------------------------------------

    /// <summary>Puts a file where its state says: its folder (and name) when in force, otherwise the older
    /// revisions or the Recycle bin under .lorrazo.</summary>
    public void Place(JfFile f)
    {
        if (f.Kind == "link") return;
        // Paths under bin and old include the id, so only a file in force needs the unique name
        // taken below.
        var rel = f.Deleted is not null ? Path.Combine(Meta, "bin", f.Id, SafeName(f.Name))
            : f.ReplacedBy is not null ? Path.Combine(Meta, "old", f.Id, SafeName(f.Name))
            : Path.Combine(DiskName(f.Folder), SafeName(f.Name));
        var from = PathOf(f);
        var want = Path.GetFullPath(Path.Combine(Dir, rel));
        if (from.Equals(want, StringComparison.OrdinalIgnoreCase)) return;
        if (f.Deleted is null && f.ReplacedBy is null) rel = UniqueRel(rel, f);
        var to = Path.Combine(Dir, rel);
        // A file missing on disk only gets its new path in the list.
        if (File.Exists(from))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Move(from, to, true);
            f.Mtime = File.GetLastWriteTimeUtc(to).Ticks;
        }
        f.Rel = rel;
        if (f.Deleted is null && f.ReplacedBy is null) f.Name = Path.GetFileName(rel);
    }

    /// <summary>A name in the folder nothing else uses: "name (2).pdf" when "name.pdf" is taken.</summary>
    string UniqueRel(string rel, JfFile? self)
    {
        var dir = Path.GetDirectoryName(rel) ?? "";
        var stem = Path.GetFileNameWithoutExtension(rel);
        var ext = Path.GetExtension(rel);
        var candidate = rel;
        // If "Plans/A101.pdf" is taken, this gives "Plans/A101 (2).pdf", then " (3)" and so on.
        for (int i = 2; Taken(candidate, self); i++)
            candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
        return candidate;
    }

    bool Taken(string rel, JfFile? self)
    {
        var full = Path.GetFullPath(Path.Combine(Dir, rel));
        // Taken on disk or by another entry of the list, ignoring case.
        return File.Exists(full)
            || Index.Files.Any(x => x != self && x.Kind != "link" && PathOf(x).Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The folder a file goes to: the one asked for (listed if new, when <paramref name="add"/>),
    /// else the guess from its name when the job has that folder, else Other.</summary>
    string FolderFor(string? asked, string name, bool add)
    {
        if (asked is { Length: > 0 } && asked.Trim() is { Length: > 0 } a)
        {
            // The listed spelling is returned, so a request in other capitals does not make a
            // second folder.
            if (FindFolder(a) is { } had) return had;
            if (add) Index.Folders.Add(a);
            return a;
        }
        // A guessed folder is used only when the job has it; otherwise Other, listed if needed.
        if (FindFolder(GuessFolder(name)) is { } guess) return guess;
        if (FindFolder("Other") is { } other) return other;
        if (add) Index.Folders.Add("Other");
        return "Other";
    }

    /// <summary>
    /// Live includes older revisions, so content matching one counts as a copy.
    /// </summary>
    JfFile? DupOf(string sha) => Live.FirstOrDefault(f => f.Kind != "link" && f.Sha == sha);

    /// <summary>A revision in force of the sheet named, in the folder.</summary>
    static bool IsSheetOf(JfFile x, string folder, string name) =>
        x.Current && x.Kind != "link" && x.Folder == folder && SameSheet(x.Name, name);

    static string Sha(string path)
    {
        // Sharing read, write and delete lets a file open in another program be hashed; a lock can
        // still throw IOException.
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(SHA256.HashData(s));
    }

    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------
    // Names
    // ------------------------------------------------------------------

    /// <summary>A name Windows can keep as a file or folder: no \ / : * ? " &lt; &gt; |, no dot or
    /// space at the end, 150 characters at most.</summary>
    public static string SafeName(string name)
    {
        var sb = new StringBuilder((name ?? "").Length);
        foreach (var c in name ?? "")
            sb.Append(c < ' ' ? ' ' : c == '"' ? '\'' : Array.IndexOf(Bad, c) >= 0 ? '-' : c);
        var s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.', ' ');
        // Over 150 characters, the cut keeps an extension of up to 16 characters: a 200-character
        // name ending ".pdf" becomes 146 characters plus ".pdf".
        if (s.Length > 150)
        {
            var ext = Path.GetExtension(s);
            if (ext.Length > 16) ext = "";
            s = s[..(150 - ext.Length)].TrimEnd('.', ' ') + ext;
        }
        return s.Length == 0 ? "file" : s;
    }

    /// <summary>The name of a folder on disk (never hidden, never .lorrazo).</summary>
    public static string DiskName(string folder)
    {
        var s = SafeName(folder);
        // Leading dots become "_", so ".git" gives "_git".
        return s.StartsWith('.') ? "_" + s.TrimStart('.') : s;
    }

    /// <summary>The folder a file most likely belongs in, from its name.</summary>
    public static string GuessFolder(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        var ext = Path.GetExtension(n);
        // The first match wins, so "addendum 2 plans.pdf" goes to Addendums, not Plans.
        if (ext is ".msg" or ".eml") return "Emails / Bid Invite";
        if (n.Contains("addend")) return "Addendums";
        if (ext is ".cfetakeoff" || Regex.IsMatch(n, @"take[\s\-_]?off|seam")) return "Takeoff & seaming";
        if (Regex.IsMatch(n, @"change[\s\-_]?order|\bco[\s\-_#]*\d")) return "Change Orders";
        if (Regex.IsMatch(n, @"\bspec|project manual|\bsection[\s\-_]*\d{2}")) return "Specs";
        if (Regex.IsMatch(n, @"schedule|look[\s\-_]?ahead")) return "Schedules";
        if (Regex.IsMatch(n, @"(daily|field)[\s\-_]?(report|log)")) return "Field reports";
        if (ext is ".dwg" or ".dxf" || Regex.IsMatch(n, @"plan|drawing|elevation|^[a-z]{1,2}[\-\s_.]?\d{3}"))
            return "Plans";
        return "Other";
    }

    /// <summary>Whether two names are the same sheet: the same file type and name once copy and
    /// revision marks ("rev 2", "R3", "v2", "(2)", "- Copy", "revised") are set aside.</summary>
    public static bool SameSheet(string a, string b)
    {
        var x = SheetKey(a);
        // An empty key never matches, so names made only of revision marks are never the same
        // sheet. Different extensions are different sheets.
        return x.Length > 1 && x == SheetKey(b);
    }

    static string SheetKey(string name)
    {
        var ext = Path.GetExtension(name ?? "").ToLowerInvariant();
        var s = Path.GetFileNameWithoutExtension(name ?? "").ToLowerInvariant().Trim();
        string before;
        // Marks are stripped until nothing changes, so "plan - copy (2) rev 3" ends as "plan".
        do
        {
            before = s;
            s = Regex.Replace(s, @"\s*\(\d{1,3}\)$", "");
            s = Regex.Replace(s, @"[\s_\-]*-?\s*copy$", "");
            s = Regex.Replace(s, @"(^|[\s_\-.])(rev(ision)?|ver(sion)?)\.?[\s_\-#]*[0-9a-z]{1,3}$", "");
            s = Regex.Replace(s, @"(^|[\s_\-.])[rv]\d{1,3}$", "");
            s = Regex.Replace(s, @"(^|[\s_\-.])(revised|updated|final|latest|current)$", "");
            s = s.Trim(' ', '_', '-', '.');
        } while (s != before && s.Length > 0);
        // Other punctuation becomes one space, so "A-101.pdf" and "A 101.pdf" both give ".pdf|a
        // 101".
        s = Regex.Replace(s, @"[^a-z0-9]+", " ").Trim();
        return s.Length == 0 ? "" : ext + "|" + s;
    }
}
