/*
 * Dispatches the job-folder actions of the UI channel: each "jf.*" method name in JfCall routes to
 * a handler that resolves the bid's JobFolder, acts on it and returns an anonymous object that the
 * channel turns into JSON. Files come in by two routes. Upload tokens map to temporary files under
 * JfUploadDir through the shared JfUploads table, and picked paths are remembered in jfPicked.
 * JfSource accepts only those two, so a client cannot name an arbitrary disk path. Every changing
 * action goes through JfEditable first and JfDone last, which records the live-file count and, on
 * business editions, pushes the change to the team copy. JfOf decides which disk folder belongs to
 * a bid and keeps that mapping in per-user settings.
 */
using System.IO.Compression;
using System.Text.Json;
using Lorrazo.Calc;
using Lorrazo.Data;
using Lorrazo.Licensing;

namespace Lorrazo.Api;

/// <summary>
/// Entry point of the UI → backend channel. Carries only a method name
/// and a JSON payload; all results are JSON values.
/// </summary>
public sealed partial class ApiHost
{
    // ---------------------------------------------------------------
    // Job Folder
    // ---------------------------------------------------------------

    private async Task<object?> JfCall(string method, JsonElement a)
    {
        // Unknown method names fall to the default branch and raise a UserError rather than
        // returning null.
        switch (method)
        {
            case "jf.list":
                return JfList(a);
            case "jf.settings":
                return JfSettings(a);
            case "jf.check":
            {
                // The reply reports duplicates, an older revision, blocked types and the size
                // limit together, so the UI can warn before it sends any bytes.
                var jf = JfOf(a, true);
                var name = S(a, "name");
                var size = Arg<long>(a, "size");
                var check = jf.Check(name, S(a, "sha"), S(a, "folder"));
                // With a limit of 25, tooBig compares against 25 × 1048576 = 26,214,400 bytes. A
                // 30,000,000-byte file is flagged, and a limit of 0 or less turns the check off.
                var limit = JfLimitMb();
                return new
                {
                    folder = check.Folder,
                    blocked = check.Blocked,
                    dup = check.Dup is { } d ? new { d.Id, d.Name, d.Folder } : null,
                    older = check.Older is { } o ? new { o.Id, o.Name, o.Rev } : null,
                    tooBig = limit > 0 && size > limit * 1048576L,
                    limitMb = limit,
                    pdf = name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase),
                    eraser = !JfNotMaster,
                    bigPdfs = core.Settings.Get("jf.bigPdfs", Me.Id) != "0",
                };
            }
            case "jf.upStart":
            {
                // The token is a 32-digit hex GUID with no dashes, so it doubles as a plain file
                // name in the upload folder.
                var token = Guid.NewGuid().ToString("N");
                var path = Path.Combine(JfUploadDir, token);
                // The empty file has to exist before any chunk arrives, because jf.upChunk opens
                // it in Append mode. Chunks must therefore be sent in order.
                File.WriteAllBytes(path, Array.Empty<byte>());
                JfUploads[token] = (path, JobFolder.SafeName(Path.GetFileName(S(a, "name"))));
                return token;
            }
            case "jf.upChunk":
            {
                // An unknown or already-used token throws "The file was not received" instead of
                // creating a stray file.
                var up = JfUpload(S(a, "token"));
                await using (var fs = new FileStream(up.Path, FileMode.Append, FileAccess.Write))
                {
                    // Each chunk is base64 text that is decoded whole in memory, so the chunk size
                    // the client picks sets how much memory this step uses.
                    var bytes = Convert.FromBase64String(S(a, "data"));
                    await fs.WriteAsync(bytes);
                }
                return true;
            }
            case "jf.fromOutlook":
            {
                // A null or empty result from the drag means nothing usable arrived, and the user
                // gets drag instructions instead of an empty list.
                var dragged = ui.OutlookDragged(null, Path.Combine(JfUploadDir, "outlook"));
                if (dragged is null || dragged.Count <= 0)
                    throw new UserError("BidWise could not get that email from Outlook. In Outlook, click the email once, then drag it again, or drag it to the desktop first and drop that file.");
                var list = new List<object>();
                foreach (var file in dragged)
                {
                    var token = Guid.NewGuid().ToString("N");
                    var path = Path.Combine(JfUploadDir, token);
                    // The dragged file is moved, not copied, into the token's path, so it then
                    // behaves exactly like a finished jf.upStart/jf.upChunk upload.
                    File.Move(file, path);
                    var raw = Path.GetFileName(file);
                    // The first nine characters of the dragged file's name are dropped. A name of
                    // nine characters or fewer is kept whole, so Substring never runs past the
                    // end.
                    var name = JobFolder.SafeName(raw.Length <= 9 ? raw : raw.Substring(9));
                    JfUploads[token] = (path, name);
                    list.Add(new { token, name, size = new FileInfo(path).Length });
                }
                return list;
            }
            case "jf.upCancel":
            {
                // Cancelling an unknown token still returns true. A file that is locked or already
                // gone is ignored so that cancel never fails.
                if (JfUploads.TryRemove(S(a, "token"), out var gone))
                    try { File.Delete(gone.Item1); } catch (IOException) { }
                return true;
            }
            case "jf.pick":
            {
                var picked = ui.OpenFiles("Add files to the Job Folder",
                    "All files (*.*)|*.*|PDF (*.pdf)|*.pdf|Emails (*.msg;*.eml)|*.msg;*.eml|Pictures|*.jpg;*.jpeg;*.png;*.heic", null);
                // A cancelled dialog returns null and adds nothing to jfPicked.
                if (picked is null) return null;
                // Only paths recorded here are later accepted by JfSource, so jf.add with a path
                // works only after a pick in the same session.
                foreach (var p in picked) jfPicked.Add(p);
                return picked.Select(p => new { path = p, name = Path.GetFileName(p), size = new FileInfo(p).Length }).ToList();
            }
            case "jf.add":
            {
                var jf = JfEditable(a);
                var (src, srcName) = JfSource(a);
                // The limit is checked on the source size before anything is copied into the job
                // folder.
                JfLimitCheck(new FileInfo(src).Length, srcName);
                // An explicit non-empty name wins over the uploaded or picked file's own name.
                var added = jf.AddFile(src, S(a, "name") is { Length: > 0 } n ? n : srcName, JfOpts(a));
                JfDone(a, jf, src);
                return JfDto(added, jf);
            }
            case "jf.pdfInfo":
            {
                // Passing true to JfSource here does not remove the upload token, so the same
                // upload can be added afterwards.
                var src = JfSource(a, true).Path;
                try
                {
                    return new { pages = JfPdf.PageCount(src), heads = JfPdf.Heads(src) };
                }
                catch (Exception ex) when (ex is not UserError)
                {
                    Serilog.Log.Warning(ex, "PDF pages");
                    throw new UserError("This PDF could not be read (it may be locked with a password).");
                }
            }
            case "jf.addPages":
            {
                var jf = JfEditable(a);
                var (src, srcName) = JfSource(a);
                // The page text is turned into a list of pages with the document's page count as
                // the upper bound. JfPdf.Ranges decides how out-of-range text is handled.
                var pages = JfPdf.Ranges(S(a, "pages"), JfPdf.PageCount(src));
                var tmp = Path.Combine(JfUploadDir, Guid.NewGuid().ToString("N") + ".pdf");
                try
                {
                    // Only the extracted pages are checked against the limit, which is why the
                    // error message suggests adding fewer pages.
                    JfPdf.Extract(src, pages, tmp);
                    JfLimitCheck(new FileInfo(tmp).Length, srcName, true);
                    var label = S(a, "label") is { Length: > 0 } l ? l : "pages " + S(a, "pages").Replace(" ", "");
                    var name = Path.GetFileNameWithoutExtension(srcName) + " (" + JobFolder.SafeName(label) + ").pdf";
                    var opts = JfOpts(a);
                    // A page extract never supersedes an earlier file as a new revision, whatever
                    // the client sent.
                    opts.NewRev = false;
                    var added = jf.AddFile(tmp, name, opts);
                    // The generated note is used only when the caller gave none, and the index is
                    // saved again so the note is stored.
                    added.Note ??= $"Pages {S(a, "pages")} of {srcName} ({JfPdf.PageCount(src)} pages)";
                    jf.Save();
                    JfDone(a, jf, src);
                    return JfDto(added, jf);
                }
                finally
                {
                    // The temporary extract is removed even when extraction, the limit check or
                    // AddFile throws.
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
            }
            case "jf.readEmail":
                return JfReadEmail(a);
            case "jf.addEmail":
                return JfAddEmail(a);
            case "jf.addLink":
            {
                var jf = JfEditable(a);
                var added = jf.AddLink(S(a, "url"), S(a, "title"), JfOpts(a));
                JfDone(a, jf, null);
                return JfDto(added, jf);
            }
            case "jf.open":
            {
                var jf = JfOf(a, false);
                var f = jf.Get(S(a, "fid"));
                // Link entries have no file on disk, so they are opened by URL and never reach the
                // path checks below.
                if (f.Kind == "link")
                {
                    ui.Open(f.Url);
                    return true;
                }
                var path = jf.PathOf(f);
                // The blocked-extension check runs before the existence check, so a program file
                // is refused even if it is missing.
                if (JobFolder.Blocked.Contains(Path.GetExtension(path)))
                    throw new UserError("Program files can't be opened from the Job Folder.");
                if (!File.Exists(path))
                    throw new UserError(f.Name + " is not in the job's folder any more (it was moved or deleted in File Explorer). Use Show in folder to look.");
                ui.Open(path);
                return true;
            }
            case "jf.reveal":
            {
                var jf = JfOf(a, true);
                var fid = S(a, "fid");
                string dir;
                // A file id wins over a folder name. With neither, the job folder's root is shown.
                if (fid.Length > 0)
                    dir = Path.GetDirectoryName(jf.PathOf(jf.Get(fid)))!;
                else
                    dir = S(a, "folder") is { Length: > 0 } folder
                        ? Path.Combine(jf.Dir, JobFolder.DiskName(folder)) : jf.Dir;
                // The directory is created first so that revealing an empty or renamed folder
                // never fails.
                Directory.CreateDirectory(dir);
                ui.Open(dir);
                return dir;
            }
            case "jf.quick":
            {
                var jf = JfOf(a, false);
                var f = jf.Get(S(a, "fid"));
                var path = jf.PathOf(f);
                var mime = f.Ext switch
                {
                    ".pdf" => "application/pdf",
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    ".webp" => "image/webp",
                    _ => null,
                };
                // Pictures and PDFs up to 40 × 1048576 = 41,943,040 bytes are sent as base64 data.
                // Anything else, or a missing file, falls back to extracted text.
                if (mime is not null && File.Exists(path) && f.Size <= 40L * 1048576L)
                {
                    var bytes = await File.ReadAllBytesAsync(path);
                    return new { mime, data = Convert.ToBase64String(bytes), f.Name };
                }
                var text = jf.TextOf(f);
                // Text is cut at 60,000 characters and marked with an ellipsis. A
                // 100,000-character extract sends its first 60,000.
                return new { mime = "text/plain", text = text.Length > 60000 ? text.Substring(0, 60000) + "\n…" : text, f.Name };
            }
            case "jf.update":
                return JfUpdate(a);
            case "jf.purge":
            case "jf.restore":
            case "jf.delete":
            {
                var jf = JfEditable(a);
                var fids = Arg<List<string>>(a, "fids") ?? new List<string>();
                // The permission check runs before the loop, so a non-master purge changes nothing
                // at all rather than part of the list.
                if (method == "jf.purge" && JfNotMaster)
                    throw new UserError("On LORRAZO BidWise Business only the Master user deletes files for good. They stay in the Recycle bin until then.");
                foreach (var fid in fids)
                {
                    if (method == "jf.delete")
                        jf.Delete(fid, Me.FullName is { Length: > 0 } n ? n : Me.Username);
                    else if (method == "jf.restore")
                        jf.Restore(fid);
                    else
                        jf.Purge(fid);
                }
                // JfDone runs even for an empty id list, and the reply is the number of ids sent,
                // not the number that changed.
                JfDone(a, jf, null);
                return fids.Count;
            }
            case "jf.folder":
            {
                var jf = JfEditable(a);
                switch (S(a, "op"))
                {
                    case "add": jf.AddFolder(S(a, "name")); break;
                    case "rename": jf.RenameFolder(S(a, "name"), S(a, "to")); break;
                    case "delete": jf.DeleteFolder(S(a, "name")); break;
                    default: throw new UserError("Unknown folder action.");
                }
                JfDone(a, jf, null);
                // The reply is the folder list after the change, so the UI can redraw without a
                // second call.
                return jf.Index.Folders;
            }
            case "jf.search":
                return JfSearch(a);
            case "jf.paths":
            {
                var jf = JfOf(a, false);
                // Links have no path and are dropped, so the reply can be shorter than the id
                // list.
                return (Arg<List<string>>(a, "fids") ?? new List<string>())
                    .Select(jf.Get)
                    .Where(f => f.Kind != "link")
                    .Select(f => new { f.Id, f.Name, path = jf.PathOf(f), f.Size })
                    .ToList();
            }
            case "jf.join":
                return JfJoin(a);
            case "jf.keepPdf":
            {
                var made = JfMadePdf(S(a, "path"));
                var jf = JfEditable(a);
                var opts = JfOpts(a);
                // A kept PDF never duplicates an existing file but does become a new revision. It
                // goes to "Other" when no folder is given.
                opts.AllowDup = false;
                opts.NewRev = true;
                opts.Folder ??= "Other";
                try
                {
                    var added = jf.AddFile(made, S(a, "name") is { Length: > 0 } n ? n : Path.GetFileName(made), opts);
                    JfDone(a, jf, null);
                    return JfDto(added, jf);
                }
                catch (UserError ex) when (ex.Message.Contains("already in the Job Folder"))
                {
                    // A duplicate reported by AddFile is treated as already kept and returns null.
                    // Any other UserError still reaches the UI.
                    return null;
                }
            }
            case "jf.zip":
            {
                // The business check comes before any dialog, so the save dialog is never shown on
                // team editions.
                if (JfBusiness)
                    throw new UserError("On LORRAZO BidWise Business, Save all stays locked: the files are shared with your team through the company's shared folder, and a plain ZIP would let them leave the company.");
                var jf = JfOf(a, false);
                var suggested = JobFolder.SafeName(Path.GetFileName(jf.Dir)) + ".zip";
                var to = ui.SaveFile("Save all as ZIP", "ZIP (*.zip)|*.zip", suggested, core.UserDir("Exports"));
                if (to is null) return null;
                // ZipArchiveMode.Create fails on an existing file, so a file the user chose to
                // overwrite is deleted first.
                if (File.Exists(to)) File.Delete(to);
                using (var zip = ZipFile.Open(to, ZipArchiveMode.Create))
                {
                    // Only live, non-link entries whose files still exist are archived. Each entry
                    // keeps its relative path with forward slashes, as ZIP entry names use.
                    foreach (var f in jf.Live.Where(f => f.Kind != "link" && File.Exists(jf.PathOf(f))))
                        zip.CreateEntryFromFile(jf.PathOf(f), f.Rel.Replace('\\', '/'));
                }
                ui.Open(Path.GetDirectoryName(to));
                return to;
            }
            case "jf.printed":
            {
                // With no folder recorded for the bid, the call returns false before JfOf could
                // create one.
                if (core.Settings.Get(JfKey(Arg<Guid>(a, "id")), Me.Id) is null) return false;
                var jf = JfOf(a, false);
                jf.Index.Printed = new JfPrinted
                {
                    Name = S(a, "name"),
                    View = S(a, "view"),
                    At = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                };
                jf.Save();
                return true;
            }
            case "jf.counts":
                return JfCounts(Arg<List<Guid>>(a, "ids") ?? new List<Guid>());
            default:
                throw new UserError("Unknown Job Folder action.");
        }
    }

    /// <summary>
    /// A non-empty "jf.root" setting wins. Otherwise the root is the Documents folder on Windows,
    /// or core.Paths.Root when no Documents path is available.
    /// </summary>
    private string JfRoot()
    {
        if (core.Settings.Get("jf.root", Me.Id) is { Length: > 0 } s) return s;
        var docs = OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : "";
        return docs.Length > 0
            ? Path.Combine(docs, "LORRAZO", "Job Folders")
            : Path.Combine(core.Paths.Root, "Job Folders");
    }

    /// <summary>
    /// The key for an id ends in its 32 hex digits without dashes. JfOwns compares against the same
    /// form.
    /// </summary>
    private static string JfKey(Guid id) => "jf.dir." + id.ToString("N");

    /// <summary>Shared bid workspaces are named for who they belong to (the bid and project).</summary>
    private string JfName(Guid id, string? bid, string? project)
    {
        // The MakerLib id gets a fixed name and never looks at an estimate row.
        if (id == MakerLib) return "BidWise Maker files";
        var row = core.Estimates.Row(id);
        // An explicit bid name wins. Otherwise initials "JD" and bid number 104 give "JD-104", and
        // with project "Main St" the name before SafeName is "JD-104 · Main St".
        var name = bid is { Length: > 0 } ? bid
            : row is { } r ? Me.Initials + "-" + r.BidNumber : "New bid";
        project = project is { Length: > 0 } ? project : row?.ProjectName;
        return JobFolder.SafeName(project is { Length: > 0 } ? name + " · " + project : name);
    }

    /// <summary>
    /// Gets the bid's folder from settings, or creates and records one. It drops a recorded folder
    /// that another bid owns, renames a folder once a project name appears, and stamps the index
    /// with this bid's owner id.
    /// </summary>
    private JobFolder JfOf(JsonElement a, bool create)
    {
        var id = Arg<Guid>(a, "id");
        if (id == Guid.Empty) throw new UserError("Open an estimate first.");
        var est = core.Estimates.Row(id);
        // An estimate that exists but belongs to another user is refused. An id with no estimate
        // row still gets a folder.
        if (est is not null && est.OwnerId != Me.Id) throw new UserError("This bid is not on this PC any more.");
        var folder = core.Settings.Get(JfKey(id), Me.Id);
        var expected = JfName(id, S(a, "bid"), S(a, "project"));
        // Dropping the record also zeroes the stored count, so the list does not show another
        // bid's files.
        if (folder is not null && Directory.Exists(folder) && !JfOwns(id, folder))
        {
            folder = null; // one bid, one folder: never open another bid's job file
            core.Settings.Set("jf.count." + id.ToString("N"), "0", Me.Id);
        }
        if (folder is null || !Directory.Exists(folder))
        {
            var root = JfRoot();
            Directory.CreateDirectory(root);
            // A recorded path whose parent still exists is recreated where it was. Otherwise a
            // fresh folder is made under the root with the expected name.
            if (folder is null || !Directory.Exists(Path.GetDirectoryName(folder)))
                folder = Path.Combine(root, expected);
            var unique = folder;
            // Name clashes get a suffix: if "JD-104" exists, "JD-104 (2)", then "JD-104 (3)", and
            // so on until a free name is found.
            for (int i = 2; Directory.Exists(folder); i++) folder = $"{unique} ({i})";
            Directory.CreateDirectory(folder);
            core.Settings.Set(JfKey(id), folder, Me.Id);
        }
        else if (Path.GetFileName(folder) != expected
                 && !Path.GetFileName(folder).Contains(" · ")    // already carries a project name
                 && expected.Contains(" · "))                    // bid and project are both in now
        {
            // It catches up by itself once the bid has a project name.
            var renamed = Path.Combine(Path.GetDirectoryName(folder)!, expected);
            // The rename is skipped when the target name is taken. A failed move leaves the old
            // path recorded and is tried again on the next call.
            if (!Directory.Exists(renamed))
            {
                try { Directory.Move(folder, renamed); folder = renamed;
                      core.Settings.Set(JfKey(id), folder, Me.Id); }
                catch (IOException ex)   // something in it is open in Explorer, try next time
                { Serilog.Log.Debug(ex, "Job Folder rename (a file in it is open)"); }
            }
        }
        // How files are divided into folders + which ones a job needs is
        // the shared Maker index's own setup; every job's folder takes
        // whatever the user last arranged (folders can be added or changed
        // per job later).
        var jf = new JobFolder(folder, id == MakerLib
            ? MakerFolders : JfNewFolders());
        // A folder without an owner is claimed by this bid and saved at once, so JfOwns can answer
        // from the index next time.
        if (jf.Index.Owner is null) { jf.Index.Owner = id.ToString("N"); jf.Save(); }
        var ix = jf.Index;
        // The bid label is filled only when the index has none, but a non-empty project argument
        // always overwrites the stored project.
        ix.Bid ??= S(a, "bid") is { Length: > 0 } bidArg ? bidArg
            : (est is not null ? Me.Initials + "-" + est.BidNumber : null);
        if (S(a, "project") is { Length: > 0 } p) jf.Index.Project = p;
        return jf;
    }

    /// <summary>True when this bid's Job Folder status belongs to this folder. Folders do
    /// not travel automatically, so two named alike (a name reused, or a company
    /// share where the same folder shows up on every PC) must not share one bid's job.</summary>
    private bool JfOwns(Guid id, string dir)
    {
        // The owner in the index is compared in this same 32-hex-digit form, ignoring case.
        var key = id.ToString("N");
        var index = Path.Combine(dir, ".lorrazo", "index.json");
        // The preferred answer: is written inside this bid's own job file.
        // Settings on this PC are only the memory of this PC (another machine's
        // Folder paths do not apply here).
        try
        {
            // An owner written in the folder's own index decides the answer. An unreadable or
            // invalid index falls through to the settings check.
            if (File.Exists(index)
                && JsonSerializer.Deserialize<JfIndex>(File.ReadAllText(index),
                       new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Owner is { Length: > 0 } owner)
                return string.Equals(owner, key, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException or UnauthorizedAccessException)
        { Serilog.Log.Debug(ex, "Job Folder owner check"); }
        // A marked job file written before this check existed (a shared
        // company folder): the record this PC has for it.
        var known = core.Settings.KeysWithValue("jf.dir.", dir, Me.Id).FirstOrDefault();
        // With no owner in the index, the folder belongs to this bid unless this PC recorded it
        // under a different bid's key.
        return known is null || known == JfKey(id);
    }

    /// <summary>
    /// The folder set the user last arranged (their own or the company
    /// standard, whichever their PC last rewrote); null when none is
    /// stored or it cannot be read.
    /// </summary>
    private List<string>? JfNewFolders()
    {
        // An empty or broken setting gives null, which JobFolder receives in place of a folder
        // list.
        try
        {
            var raw = core.Settings.Get("jf.folders", Me.Id);
            return raw is { Length: > 0 }
                ? JsonSerializer.Deserialize<List<string>>(raw) : null;
        }
        catch (JsonException) { return null; }
    }

    private JobFolder JfEditable(JsonElement a)
    {
        // The edit permission check comes first. The read-only reason is then prefixed to the
        // message so the user sees why the folder is locked.
        NeedEstimateEdit();
        var id = Arg<Guid>(a, "id");
        if (id != Guid.Empty && Hub.ReadOnlyWhy(id) is { } sold)
            throw new UserError(sold + " Its Job Folder can be opened but not changed on this PC.");
        return JfOf(a, true);
    }

    /// <summary>Remembers what the bid has in its folder and, on business, pushes the change to the team's shared copy.</summary>
    private void JfDone(JsonElement a, JobFolder jf, string? usedSource)
    {
        // The stored count covers live files marked current only. With 5 live files of which 2
        // were replaced, "3" is stored.
        var id = Arg<Guid>(a, "id");
        core.Settings.Set("jf.count." + id.ToString("N"),
            jf.Live.Count(f => f.Current).ToString(System.Globalization.CultureInfo.InvariantCulture), Me.Id);
        // The file has been sent across, so its picked spot is used up too.
        if (usedSource is not null && S(a, "token") is { Length: > 0 } tok
            && JfUploads.TryRemove(tok, out var up))
            try { File.Delete(up.Item1); } catch (IOException) { }
        // On team editions the shared copy is updated as soon as something
        // changes here (a background copy must never break the action that
        // already went through).
        if (JfBusiness && Hub.JfShareReady)
            try
            {
                // A failed push is only logged. The local change has already been saved and is not
                // rolled back.
                Hub.JfPush(id, jf);
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Job Folder team share of {Id}", id); }
    }

    // ---------------------------------------------------------------
    // Adding files (Add Files button, drag and drop, and Outlook mail)
    // ---------------------------------------------------------------

    private (string Path, string Name) JfUpload(string token) =>
        JfUploads.TryGetValue(token, out var u) ? u : throw new UserError("The file was not received. Drop it again.");

    /// <summary>Where the file being added comes from: a picked spot (an upload token or a picked path).</summary>
    private (string Path, string Name) JfSource(JsonElement a, bool keep = false)
    {
        // A non-empty token always wins over a path. A stale token throws even when a valid path
        // is also present.
        string? token = S(a, "token");
        if (token is { Length: > 0 })
            return JfUpload(token);
        string? path = S(a, "path");
        path ??= "";
        // A path is accepted only if jf.pick returned it earlier in this session, and it must
        // still exist on disk.
        if (path.Length == 0 || !jfPicked.Contains(path))
            throw new UserError("Pick the file with Add files, or drop it on the Job Folder.");
        if (!File.Exists(path)) throw new UserError(Path.GetFileName(path) + " is not there any more.");
        return (path, Path.GetFileName(path));
    }

    /// <summary>The options for a file: which folder, who is adding it (and the Maker machine info).</summary>
    private JobFolder.AddOptions JfOpts(JsonElement a) => new()
    {
        Folder = S(a, "folder") is { Length: > 0 } fd ? fd : null,
        By = S(a, "source") == "field" && S(a, "by") is { Length: > 0 } by
            ? Clean(by, 60) : (Me.FullName is { Length: > 0 } f ? f : Me.Username),
        AllowDup = Arg<bool>(a, "allowDup"),
        ReuseDup = Arg<bool>(a, "reuseDup"),
        Source = S(a, "source") is { Length: > 0 } so ? so : null,
        Note = S(a, "note") is { Length: > 0 } no ? no : null,
        Tags = Arg<List<string>?>(a, "tags"),
        NewRev = !(a.TryGetProperty("newRev", out var nr) && nr.ValueKind == JsonValueKind.False),
    };

    /// <summary>The size limit (MB) per file. On Business it is the team's setting in the shared folder's Group settings.</summary>
    private int JfLimitMb()
    {
        // On team editions the shared limit applies and the personal setting is ignored. The
        // default is used when the team has none.
        if (Hub.IsTeam)
            return Hub.JfTeamLimit() ?? JfDefaultLimitMb;
        // A missing or non-numeric setting gives the default. A stored 0 passes through, and
        // JfLimitCheck then skips the limit.
        return int.TryParse(core.Settings.Get("jf.limitMb", Me.Id), out var n) ? n : JfDefaultLimitMb;
    }

    private void JfLimitCheck(long size, string name, bool pages = false)
    {
        var limit = JfLimitMb();
        // Sizes are shown in megabytes to one decimal: 31,457,280 bytes is "30 MB". The advice
        // changes depending on whether the user can raise the limit.
        if (limit > 0 && size > limit * 1048576L)
            throw new UserError($"{name}{(pages ? " (the pages picked)" : "")} is {size / 1048576.0:0.#} MB, over the {limit} MB limit for one file. {(JfNotMaster ? "Ask your Master user to raise the team's limit (Settings › Job Folder), or add only the pages needed." : "Raise the limit in Settings › Job Folder, or add only the pages needed.")}");
    }

    /// <summary>
    /// The revisions count is other non-deleted, non-link entries in the same folder that SameSheet
    /// matches by name. It lets the UI show how many versions of a sheet exist.
    /// </summary>
    private object JfDto(JfFile f, JobFolder jf) => new
    {
        f.Id, f.Name, f.Folder, f.Size, f.Added, f.By, f.Kind, f.Rev,
        newer = f.ReplacedBy is not null,
        f.ReplacedBy, f.Tags, f.Note,
        f.WorkOrder, f.Attach, f.Ack, f.AckDate, f.Co,
        deleted = f.Deleted, f.DeletedBy,
        f.Missing, f.Changed, f.Url,
        f.From, f.Sent, f.Subject, f.Parent, f.Pages, f.Source,
        f.Sha, ext = f.Ext.TrimStart('.'),
        revisions = jf.Index.Files.Count(x => x.Deleted is null && x.Id != f.Id
            && x.Folder == f.Folder && x.Kind != "link" && JobFolder.SameSheet(x.Name, f.Name)),
        owned = f.SharedSha is not null && f.SharedSha == f.Sha,  // this copy on the company drive is this PC's own
    };

    /// <summary>
    /// Refreshes and returns the whole job-folder view. On business editions it pulls team changes
    /// first, then scans the disk, then clears old recycle-bin entries, then records the count.
    /// </summary>
    private object JfList(JsonElement a)
    {
        var jf = JfOf(a, true);
        // Business: the folder is shared with the team, so changes made on
        // other computers are taken in each time this is called.
        var id = Arg<Guid>(a, "id");
        string? shareWhy = null;
        // A failed pull is logged and the local view is still returned, with the share reason
        // telling the UI what is wrong.
        if (JfBusiness)
        {
            try { Hub.JfPull(id, jf); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Job Folder team pull of {Id}", id); }
            shareWhy = Hub.JfShareWhy();
        }
        var who = Me.FullName is { Length: > 0 } f ? f : Me.Username;
        // Scan compares the index with the disk and attributes any new files to the current user.
        // It returns whether anything changed.
        var changed = jf.Scan(who);
        // Recycle bin, emptied after 30 days (the user's own choice).
        // On Business the period is the company's (one setting everyone goes by).
        int days, ds; days = JfBusiness ? JfRecycleDays : int.TryParse(core.Settings.Get("jf.binDays", Me.Id), out ds) ? ds : JfRecycleDays;
        // Purging anything counts as a change, so JfDone runs and a team copy is pushed.
        if (jf.PurgeOld(days) > 0) changed = true;
        // Without a change, only the count is refreshed and nothing is pushed to the team.
        if (changed) JfDone(a, jf, null); else core.Settings.Set("jf.count." + id.ToString("N"), // JfDone already records this when something changed
            jf.Live.Count(f => f.Current).ToString(System.Globalization.CultureInfo.InvariantCulture), Me.Id);
        // The warning threshold is always personal, unlike the limit, and falls back to the
        // default when it is unset or not a number.
        int w; var warn = int.TryParse(core.Settings.Get("jf.warnMb", Me.Id), out w) ? w : JfDefaultWarnMb;
        // Addenda already acknowledged.
        var acked = jf.Live.Where(f => f.Folder == "Addendums" && f.Current && f.Ack).ToList();
        // Addenda are split in two: acknowledged current files become summary text, and
        // unacknowledged ones are listed by id, name and date for the UI to prompt on.
        return new
        {
            dir = jf.Dir,
            folders = jf.Index.Folders.Select(x => new { name = x, n = jf.Live.Count(f => f.Folder == x && f.Current) }),
            files = jf.Live.Select(f => JfDto(f, jf)).ToList(),
            bin = jf.Index.Files.Where(f => f.Deleted is not null).Select(f => JfDto(f, jf)).ToList(),
            total = jf.TotalSize, warnMb = warn, limitMb = JfLimitMb(), binDays = days,
            mode = JfBusiness ? "business" : "personal", master = Hub.IsMaster, eraser = !JfNotMaster,
            status = id != Guid.Empty ? Hub.ReadOnlyWhy(id) : null,
            share = JfBusiness ? new { ready = Hub.JfShareReady, why = shareWhy } : null,
            printed = jf.Index.Printed,
            addenda = new { text = AddendaText(acked), files = jf.Live.Where(f => f.Folder == "Addendums" && f.Current && !f.Ack)
                .Select(f => new { f.Id, f.Name, f.Added }).ToList() },
        };
    }
}
