using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorrazo.Api;

/// <summary>
/// The Job Folder actions that are more than a line or two: its settings, emails and their
/// attachments, changing a file's details, search, joining files into one PDF, the files a
/// bid has, the attachments of an email sent from a page, and the addenda line.
/// </summary>
public sealed partial class ApiHost
{
    /// <summary>Files picked with Add files (jf.pick): the only paths on this PC the page may name.</summary>
    private readonly HashSet<string> jfPicked = new();

    /// <summary>One attachment of an email to file, and the folder it goes to.</summary>
    private sealed record JfPick(int Index, string? Folder);

    // ---------------------------------------------------------------
    // Settings › Job Folder
    // ---------------------------------------------------------------

    /// <summary>
    /// The Job Folder settings. What is sent is saved first: the size limit per file (the
    /// team's, set by the Master user, on Business), the size to warn at, the Recycle bin's
    /// days (Business: the company's), big PDFs, the folders a new job starts with, and where
    /// the Job Folders are kept (pickRoot / resetRoot).
    /// </summary>
    private object JfSettings(JsonElement a)
    {
        // A key sent as JSON null counts as not sent.
        bool Sent(string k) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null;
        var ic = CultureInfo.InvariantCulture;

        // The limit is handled first, so a refused limit saves none of the other settings.
        if (Sent("limitMb"))
        {
            var mb = Arg<int>(a, "limitMb");
            if (JfNotMaster) throw new UserError("On LORRAZO BidWise Business the Master user sets the size limit for the team.");
            // On a team the limit goes to the shared setting, never to this PC's.
            if (Hub.IsTeam) Hub.JfSetTeamLimit(mb);
            else core.Settings.Set("jf.limitMb", mb.ToString(ic), Me.Id);
        }
        if (Sent("warnMb"))
            core.Settings.Set("jf.warnMb", Arg<int>(a, "warnMb").ToString(ic), Me.Id);
        // Business goes by the company's days (JfList)
        if (Sent("binDays"))    // Business goes by the company's days (JfList)
            core.Settings.Set("jf.binDays", Arg<int>(a, "binDays").ToString(ic), Me.Id);
        if (Sent("bigPdfs"))
            core.Settings.Set("jf.bigPdfs", Arg<bool>(a, "bigPdfs") ? "1" : "0", Me.Id);
        if (Sent("folders"))
        {
            // Names are trimmed, blanks dropped, and later duplicates that differ only in case
            // removed.
            var list = (Arg<List<string>>(a, "folders") ?? new())
                .Select(x => x.Trim()).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // none: back to the standard folders
            core.Settings.Set("jf.folders", list.Count == 0 ? "" : JsonSerializer.Serialize(list), Me.Id);
        }
        // pickRoot wins over resetRoot. Cancelling the picker keeps the current root.
        if (a.Has("pickRoot"))
        {
            if (ui.PickFolder("Where to keep the Job Folders", JfRoot()) is { Length: > 0 } root)
                core.Settings.Set("jf.root", root, Me.Id);
        }
        else if (a.Has("resetRoot"))
            core.Settings.Set("jf.root", "", Me.Id);

        var warn = int.TryParse(core.Settings.Get("jf.warnMb", Me.Id), out var w) ? w : JfDefaultWarnMb;
        var bin = JfBusiness ? JfRecycleDays
            : int.TryParse(core.Settings.Get("jf.binDays", Me.Id), out var d) ? d : JfRecycleDays;
        return new
        {
            root = JfRoot(),
            limitMb = JfLimitMb(), limits = JfLimits,
            warnMb = warn,
            binDays = bin, binChoices = JfBinDays,
            bigPdfs = JfOn("bigPdfs"),
            folders = JfNewFolders() ?? JobFolder.DefaultFolders.ToList(),
            defaultFolders = JobFolder.DefaultFolders,
            mode = JfBusiness ? "business" : "personal",
            team = Hub.IsTeam, master = Hub.IsMaster,
            canSetLimit = !JfNotMaster,
        };
    }

    // ---------------------------------------------------------------
    // Emails (.msg and .eml) and their attachments
    // ---------------------------------------------------------------

    /// <summary>Reads an email dropped, picked, or already in the Job Folder (fid): who, when,
    /// what it says, and its attachments with the folder each would go to.</summary>
    private object JfReadEmail(JsonElement a)
    {
        // No JobFolder is passed, so one is opened only when a fid is sent.
        var (path, name, _) = JfMailSource(a, null);
        var mail = JfMailOf(path, name);
        var rows = new AttachmentRows { lim = JfLimitMb() };
        return new
        {
            name,
            folder = JobFolder.GuessFolder(name),
            from = mail.From, to = mail.To, sent = mail.Sent, subject = mail.Subject,
            body = mail.Body,
            attachments = mail.Attachments.Select(rows.Row).ToList(),
        };
    }

    /// <summary>
    /// Files an email (unless it is already in the Job Folder) with who sent it, to whom, when
    /// and its subject, then the attachments picked (by their place in jf.readEmail's list),
    /// each into its folder and marked as coming from that email. Program files are left out.
    /// </summary>
    private object JfAddEmail(JsonElement a)
    {
        var jf = JfEditable(a);
        var (src, srcName, filed) = JfMailSource(a, jf);
        var mail = JfMailOf(src, srcName);
        var opts = JfOpts(a);
        // An email already in the Job Folder is neither added again nor checked against the limit.
        var fromUpload = filed is null;
        if (filed is null)
        {
            JfLimitCheck(new FileInfo(src).Length, srcName);
            opts.Kind = "email";
            opts.From = mail.From;
            opts.To = mail.To;
            opts.Sent = mail.Sent;
            opts.Subject = mail.Subject;
            filed = jf.AddFile(src, S(a, "name") is { Length: > 0 } n ? n : srcName, opts);
        }

        var added = new List<JfFile>();
        var skipped = new List<string>();
        foreach (var pick in Arg<List<JfPick>>(a, "attachments") ?? new())
        {
            // Index is a place in jf.readEmail's list for the same file; one outside it throws.
            var at = mail.Attachments[pick.Index];
            // A blocked attachment is reported back in skipped instead of failing the call.
            if (JobFolder.Blocked.Contains(Path.GetExtension(at.Name)))
            {
                skipped.Add(at.Name);
                continue;
            }
            // A too-big attachment throws here, and the jf.Save below does not run.
            JfLimitCheck(at.Data.Length, at.Name);
            var f = jf.AddBytes(at.Data, at.Name, new JobFolder.AddOptions
            {
                Folder = pick.Folder is { Length: > 0 } fd ? fd : null,
                By = opts.By,
                Source = "email",
                ReuseDup = true,
                NewRev = opts.NewRev,
            });
            // ??= keeps the parent of an existing file that ReuseDup brought back.
            f.Parent ??= filed.Id;
            added.Add(f);
        }
        jf.Save();
        // The upload is cleaned up only when the email came from a token or a picked path.
        JfDone(a, jf, fromUpload ? src : null);
        return new
        {
            email = JfDto(filed, jf),
            files = added.Select(f => JfDto(f, jf)).ToList(),
            skipped,
        };
    }

    /// <summary>The email to read: a file of the Job Folder (fid), or the one dropped or picked.</summary>
    private (string Path, string Name, JfFile? Filed) JfMailSource(JsonElement a, JobFolder? jf)
    {
        if (S(a, "fid") is { Length: > 0 } fid)
        {
            jf ??= JfOf(a, false);
            var f = jf.Get(fid);
            return (jf.PathOf(f), f.Name, f);
        }
        var (src, name) = JfSource(a, true);
        return (src, name, null);
    }

    private static JfMail.Mail JfMailOf(string path, string name)
    {
        // The check uses the name, because an upload path is a token with no extension.
        if (Path.GetExtension(name).ToLowerInvariant() is not (".msg" or ".eml"))
            throw new UserError(name + " is not an email. Outlook emails (.msg) and .eml files can be read.");
        try
        {
            return JfMail.Read(path);
        }
        catch (Exception ex) when (ex is not UserError)
        {
            Serilog.Log.Warning(ex, "Reading the email {Name}", name);
            throw new UserError(name + " could not be read as an email. Save it from the mail program again and drop that file.");
        }
    }

    // ---------------------------------------------------------------
    // A file's details
    // ---------------------------------------------------------------

    /// <summary>
    /// Changes what is sent of one file (fid) or several (fids): name, folder, note, tags,
    /// work order, attach to emails, addendum acknowledged (and its date), change order.
    /// A new name or folder moves the file on disk too.
    /// </summary>
    private object JfUpdate(JsonElement a)
    {
        var jf = JfEditable(a);
        // Unlike in JfSettings, a key sent as null still counts as sent here.
        bool Sent(string k) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out _);
        var many = Sent("fids");
        // fids wins over fid when both are sent.
        var fids = many ? Arg<List<string>>(a, "fids") ?? new() : new List<string> { S(a, "fid") };
        // Every fid is looked up before any change, so an unknown fid changes nothing.
        var files = fids.Select(jf.Get).ToList();

        string? folder = null;
        // The folder is matched without regard to case and stored in its existing spelling.
        if (Sent("folder"))
            folder = jf.Index.Folders.FirstOrDefault(x => x.Equals(S(a, "folder").Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new UserError($"There is no folder named {S(a, "folder")}.");
        var ackDate = S(a, "ackDate") is { Length: > 0 } ad ? ad : null;

        foreach (var f in files)
        {
            if (Sent("name") || folder is not null)
                JfMove(jf, f, folder ?? f.Folder, Sent("name") ? S(a, "name") : f.Name);
            if (Sent("note")) f.Note = Clean(S(a, "note"), 2000);
            if (Sent("tags")) f.Tags = Arg<List<string>>(a, "tags") ?? new();
            if (Sent("workOrder")) f.WorkOrder = Arg<bool>(a, "workOrder");
            if (Sent("attach")) f.Attach = Arg<bool>(a, "attach");
            if (Sent("ack"))
            {
                f.Ack = Arg<bool>(a, "ack");
                // Setting ack uses the sent date, then the date already kept, then today. Clearing
                // ack clears the date.
                f.AckDate = f.Ack ? ackDate ?? f.AckDate ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            }
            else if (ackDate is not null && f.Ack) f.AckDate = ackDate;
            if (Sent("co")) f.Co = Arg<int?>(a, "co");
        }
        jf.Save();
        JfDone(a, jf, null);
        return many ? files.Select(f => JfDto(f, jf)).ToList() : JfDto(files[0], jf);
    }

    /// <summary>Gives a file a new name and/or folder. A file in force is moved on disk (its type kept);
    /// its older revisions go with it to the new folder.</summary>
    private static void JfMove(JobFolder jf, JfFile f, string folder, string name)
    {
        // The old folder and name are kept to find the revisions that move along.
        var was = f.Folder;
        var wasName = f.Name;
        // The folder is set before the link branch, so links move too.
        f.Folder = folder;
        if (f.Kind == "link")
        {
            f.Name = name.Trim();
            return;
        }
        var ext = f.Ext;
        name = JobFolder.SafeName(name);
        // The type is always kept: "plan" on a ".pdf" becomes "plan.pdf", and "plan.PDF" is left
        // as it is.
        f.Name = name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? name : name + ext;
        if (!f.Current) return;   // an older revision stays where older revisions are kept
        jf.Place(f);
        // Older revisions are matched by the old folder and the old name.
        if (folder != was)
            foreach (var x in jf.Live.Where(x => !x.Current && x.Folder == was && x.Kind != "link"
                         && JobFolder.SameSheet(x.Name, wasName)))
                x.Folder = folder;
    }

    // ---------------------------------------------------------------
    // Search
    // ---------------------------------------------------------------

    /// <summary>The files whose name, note, tags, email details or text hold every word of q,
    /// newest revisions first; with the words' place in the text and, for PDFs, the page.</summary>
    private object JfSearch(JsonElement a)
    {
        var jf = JfOf(a, false);
        // Words are split on whitespace, with repeats dropped without regard to case.
        var words = S(a, "q").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var hits = new List<object>();
        // An empty query returns no hits, and the folder is not read.
        if (words.Count == 0) return hits;
        var pagesRead = false;
        // Current files come first, then by folder and name.
        foreach (var f in jf.Live.OrderBy(f => f.Current ? 0 : 1).ThenBy(f => f.Folder).ThenBy(f => f.Name))
        {
            var about = string.Join("\n", new[] { f.Name, f.Note, string.Join(" ", f.Tags), f.Subject, f.From, f.To, f.Url }
                .Where(x => !string.IsNullOrEmpty(x)));
            bool InAbout(string w) => about.Contains(w, StringComparison.OrdinalIgnoreCase);
            var text = "";
            // The file's text is read only when a word is missing from its details, and never for
            // links.
            if (!words.All(InAbout) && f.Kind != "link")
            {
                var had = f.Pages;
                text = jf.TextOf(f);
                // TextOf may fill in Pages; the index is saved once at the end if it did.
                pagesRead |= f.Pages != had;
            }
            if (!words.All(w => InAbout(w) || text.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;

            string? snippet = null;
            int? page = null;
            // The word was not in the details, so it must be in the text and i is never -1.
            if (words.FirstOrDefault(w => !InAbout(w)) is { } inText)
            {
                var i = text.IndexOf(inText, StringComparison.OrdinalIgnoreCase);
                // A word found at 200 shows characters 130 to 270 plus the word's length.
                var from = Math.Max(0, i - 70);
                var to = Math.Min(text.Length, i + inText.Length + 70);
                snippet = (from > 0 ? "…" : "") + Regex.Replace(text[from..to], @"\s+", " ").Trim() + (to < text.Length ? "…" : "");
                // Form feeds separate pages: two before the hit means page 3.
                if (text.Contains('\f')) page = text.AsSpan(0, i).Count('\f') + 1;
            }
            hits.Add(new { file = JfDto(f, jf), snippet, page });
        }
        if (pagesRead) jf.Save();
        return hits;
    }

    // ---------------------------------------------------------------
    // One PDF from several files
    // ---------------------------------------------------------------

    /// <summary>
    /// Joins the files picked (fids, in that order) into one PDF beside the uploads and opens it;
    /// jf.keepPdf files it. Says which files could not go in.
    /// </summary>
    private object JfJoin(JsonElement a)
    {
        var jf = JfOf(a, false);
        var stored = new StoredFiles { jf = jf };
        var files = (Arg<List<string>>(a, "fids") ?? new()).Select(jf.Get).ToList();
        var usable = files.Where(stored.IsStored).Where(f => JfPdf.CanJoin(jf.PathOf(f))).ToList();
        // Files that cannot be joined are reported by name rather than failing the call.
        var skipped = files.Except(usable).Select(f => f.Name).ToList();
        if (usable.Count == 0)
            throw new UserError("None of these files could be made into a PDF (only PDFs and photos can be joined).");

        var name = S(a, "name") is { Length: > 0 } n ? JobFolder.SafeName(n)
            : Path.GetFileNameWithoutExtension(usable[0].Name) + " (joined)";
        if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
        // Each join gets its own folder, so equal names from two joins never collide.
        var dir = Path.Combine(JfUploadDir, "joined-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var to = Path.Combine(dir, name);
        var failed = JfPdf.Join(usable.Select(f => jf.PathOf(f)), to).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Join reports failures by file name, so they are matched on the stored file's name.
        var joined = usable.Where(f => !failed.Contains(Path.GetFileName(jf.PathOf(f)))).ToList();
        skipped.AddRange(usable.Except(joined).Select(f => f.Name));
        ui.Open(to);
        return new { path = to, name, skipped, files = joined.Select(stored.Entry).ToList() };
    }

    /// <summary>The PDF jf.keepPdf files: one BidWise made (a joined PDF, an export) or one picked.</summary>
    private string JfMadePdf(string path)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator keeps a sibling such as "Exports2" from matching "Exports".
        bool Under(string dir) => full.StartsWith(
            Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
        if (!full.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            || !(Under(JfUploadDir) || Under(core.UserDir("Exports")) || jfPicked.Contains(path)))
            throw new UserError("Only a PDF that BidWise made can be kept in the Job Folder this way. Use Add files for others.");
        return full;
    }

    // ---------------------------------------------------------------
    // Counts, email attachments, addenda
    // ---------------------------------------------------------------

    /// <summary>How many files (in force) each bid's Job Folder has, as last seen on this PC.</summary>
    private object JfCounts(List<Guid> ids) => ids.Distinct().ToDictionary(id => id.ToString(), JfCount);

    /// <summary>How many files (in force) the bid's Job Folder had when last opened here.</summary>
    private int JfCount(Guid id) =>
        int.TryParse(core.Settings.Get("jf.count." + id.ToString("N"), Me.Id), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>The Job Folder files (fids of the bid id) picked in the compose panel, where they are on disk.</summary>
    private List<string> JfAttachPaths(JsonElement a)
    {
        var fids = Arg<List<string>>(a, "fids") ?? new();
        // An empty list returns before JfOf, so no folder is created for it.
        if (fids.Count == 0) return new();
        var jf = JfOf(a, false);
        var stored = new StoredFilter { jf = jf };
        return fids.Select(jf.Get).Where(stored.IsStored).Select(f => jf.PathOf(f)).ToList();
    }

    /// <summary>The addenda acknowledged, as the bid's Addendums box writes them: "No. 1 (03/04/2025), No. 2".</summary>
    private string AddendaText(List<JfFile> acked) => string.Join(", ", acked
        .Select(f => (no: Regex.Match(f.Name, @"addend(?:um|a)?\s*(?:no\.?|number|#)?\s*(\d{1,4})", RegexOptions.IgnoreCase), f))
        .OrderBy(x => x.no.Success ? int.Parse(x.no.Groups[1].Value, CultureInfo.InvariantCulture) : int.MaxValue)
        .ThenBy(x => x.f.Name, StringComparer.OrdinalIgnoreCase)
        .Select(x => (x.no.Success ? "No. " + x.no.Groups[1].Value.TrimStart('0').PadLeft(1, '0') : Path.GetFileNameWithoutExtension(x.f.Name))
            + (x.f.AckDate is { Length: > 0 } d ? " (" + Mdy(d) + ")" : "")));
}
