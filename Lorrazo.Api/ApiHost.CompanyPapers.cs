/*
 * Serves several groups of UI requests from shared state: testing backup folders, storing the "My
 * day" plans and logs, filing company paperwork, and recording payments on won bids. Each `*Call`
 * method receives an action name and a JSON argument object, switches on the name, and throws
 * `UserError` for an unknown action. My day data lives in shared settings rows whose keys carry
 * the member id from `MdMe`. Paper records store a file path relative to the owner's papers root,
 * and `PaperPath` resolves it again on each use. Payment changes pass the `PayEditable` checks and
 * are then written into the full estimate document by `PaySave`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Lorrazo.Pdf;
using Serilog;

namespace Lorrazo.Api
{
    public sealed partial class ApiHost
    {
        /// <summary>フォルダがあって書けるか — 試しに書いて読み戻し、空き容量と、クラウドなら同期プログラムが走っているかも見る</summary>
        private static FolderTest TestFolder(string name, string path, string cloud, int minFreeGb)
        {
            // A blank or missing path fails at once, and a path starting with `\\` is a network
            // share, so the message also asks the user to check the office network.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return new FolderTest(name, path, false, "✕ Not working",
                    "The folder was not found. Press Browse… and pick it again"
                    + (path?.StartsWith(@"\\", StringComparison.Ordinal) == true ? ", and check this PC is on the office network." : "."));
            }
            // The probe name holds the machine name and a new GUID, so two PCs testing the same
            // shared folder at once never touch each other's file.
            string probe = Path.Combine(path, $".bidwise-test-{Environment.MachineName}-{Guid.NewGuid():N}.txt");
            try
            {
                string text = "BidWise backup test " + DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                File.WriteAllText(probe, text);
                // Reading the file back and comparing the text catches a folder that accepts a
                // write but does not return the same content.
                if (File.ReadAllText(probe) != text)
                {
                    return new FolderTest(name, path, false, "✕ Not working",
                        "BidWise wrote a test file but could not read it back. Ask your IT person to check the folder.");
                }
                File.Delete(probe);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new FolderTest(name, path, false, "✕ Not working",
                    "BidWise can't write to this folder (" + e.Message + "). Ask whoever manages it for edit access.");
            }
            try
            {
                // Network shares skip the free-space check because `DriveInfo` needs a local drive
                // root.
                if (!path.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    string root = Path.GetPathRoot(Path.GetFullPath(path));
                    if (!string.IsNullOrEmpty(root))
                    {
                        // Bytes are divided by 1024³. For example, 5,368,709,120 free bytes gives
                        // 5.0, which with `minFreeGb` of 10 fails with "Only 5.0 GB free".
                        double freeGb = new DriveInfo(root).AvailableFreeSpace / 1_073_741_824.0;
                        if (freeGb < minFreeGb)
                        {
                            return new FolderTest(name, path, false, "✕ Not working",
                                $"Only {freeGb:0.0} GB free on that drive. Free up space or pick another folder.");
                        }
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // A failed free-space lookup is only logged, and the test goes on as if there were
                // enough space.
                Log.Debug(e, "Free space check");
            }
            // クラウドは、送るプログラムが走っていなければ、送られない（それでも表示だけが緑になる）
            if (cloud != null && CloudPrograms.TryGetValue(cloud, out string[] names) && OperatingSystem.IsWindows() && !names.Any(n =>
            {
                try { return Process.GetProcessesByName(n).Length > 0; }
                catch (InvalidOperationException) { return true; }
            }))
            {
                return new FolderTest(name, path, false, "✕ Not working",
                    $"The folder works, but the {cloud} program is not running on this PC, so nothing goes up to the cloud. Start {cloud} and sign in.");
            }
            return new FolderTest(name, path, true, "✓ All Set", null);
        }

        /// <summary>1週に1回、黙って試す</summary>
        private async Task WeeklyBackupTest()
        {
            // Demo mode and a signed-in-less session never run the background test.
            if (AppPaths.Demo || core.User == null)
            {
                return;
            }
            string at = core.Settings.Get("backup.testAt");
            // A missing or unparsable `backup.testAt` value lets the test run. A stored time less
            // than 7 days old skips it.
            if (at != null && DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime last)
                && DateTime.Now - last < TimeSpan.FromDays(7))
            {
                return;
            }
            await TestBackupFolders();
        }

        // ── My day ──
        private string MdMe => MyMemberId ?? ("u" + Me.Id.ToString("N"));
        /// <summary>
        /// On a team licence the team's master flag decides. If there is no team status or no team,
        /// the user's Admin role decides instead.
        /// </summary>
        private bool MdBoss => (core.License?.Current.Status is { IsTeam: true } s ? s.Team : null)?.IsMaster ?? Me.Role == Role.Admin;

        private object MyDayCall(string method, JsonElement a)
        {
            switch (method)
            {
                case "md.get":
                {
                    var all = new Dictionary<string, string>();
                    // Reads every shared (`UserId == null`) plan row. `Substring(5)` strips the
                    // five-character "md.p." prefix, so "md.p.u1f" becomes "u1f".
                    foreach (var x in core.Db.Settings.Where(x => x.UserId == null && x.Key.StartsWith("md.p."))
                        .Select(x => new { x.Key, x.Value }))
                    { all[x.Key.Substring(5)] = x.Value; }
                    // The display name falls back to the username when first and last name trim to
                    // empty.
                    return new { me = MdMe, name = (Me.FirstName + " " + Me.LastName).Trim() is var f && f.Length > 0 ? f : Me.Username,
                        boss = MdBoss, people = all, settings = core.Settings.Get("md.settings") };
                }
                case "md.set":
                    // In limited mode, saving a plan throws, while `md.log` further down just
                    // returns false.
                    if (core.Limited) { throw new UserError(LimitedMessage); }
                    {
                        string v = S(a, "value");
                        // The length limit is checked before parsing, so oversized input is
                        // refused without parsing it.
                        if (v.Length > MdPersonMax)
                        {
                            throw new UserError("Too much to keep on My day. Clear some Done lines first.");
                        }
                        // The value is parsed only to prove it is valid JSON. The raw string is
                        // what gets stored.
                        try { using JsonDocument _ = JsonDocument.Parse(v); }
                        catch (JsonException) { throw new UserError("My day could not be saved."); }
                        core.Settings.Set("md.p." + MdMe, v);
                        return true;
                    }
                case "md.log":
                    if (core.Limited)
                    {
                        return false;
                    }
                    // 月ごとのキーに追記し、件数と長さの上限を超えたら古いものから落とす
                    {
                        // A missing `items` argument becomes an empty list and returns true
                        // without writing anything.
                        var arr = Arg<List<JsonElement>>(a, "items") ?? new List<JsonElement>();
                        if (arr.Count == 0)
                        {
                            return true;
                        }
                        // One log key per member per month, ending in the year-month, so each
                        // month's log is capped on its own.
                        string monthKey = "md.log." + MdMe + "." + DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                        JsonArray log;
                        // A stored value that is not valid JSON, or not an array, is replaced by a
                        // fresh array and its old content is lost.
                        try { log = JsonNode.Parse(core.Settings.Get(monthKey) ?? "[]") as JsonArray ?? new JsonArray(); }
                        catch (JsonException) { log = new JsonArray(); }
                        // Only the first 50 items of one call are taken, and anything that is not
                        // a JSON object is skipped.
                        foreach (var it in arr.Take(50))
                        {
                            if (it.ValueKind == JsonValueKind.Object)
                            {
                                // Each object is re-parsed into a mutable node and stamped with
                                // the local time, which overwrites any "at" the client sent.
                                var o = JsonNode.Parse(it.GetRawText()).AsObject();
                                o["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                                log.Add(o);
                            }
                        }
                        // The count cap is applied first. The size cap then drops the oldest
                        // entries until the serialized length fits `MdLogMax`.
                        while (log.Count > MdLogEntries)
                        {
                            log.RemoveAt(0);
                        }
                        string ser = log.ToJsonString();
                        // The text is re-serialized after each removal. The loop stops at one
                        // entry, so a single oversized entry is still stored.
                        for (; ser.Length > MdLogMax && log.Count > 1; ser = log.ToJsonString())
                        {
                            log.RemoveAt(0);
                        }
                        core.Settings.Set(monthKey, ser);
                        return true;
                    }
                case "md.logs":
                    {
                        string month = S(a, "month");
                        // Any month argument not shaped like four digits, a dash and two digits
                        // falls back to the current month.
                        if (!Regex.IsMatch(month, @"^\d{4}-\d{2}$"))
                        {
                            month = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                        }
                        string me = MdMe;
                        var logs = new Dictionary<string, string>();
                        foreach (var x in core.Db.Settings
                            .Where(x => x.UserId == null && x.Key.StartsWith("md.log.") && x.Key.EndsWith("." + month))
                            .Select(x => new { x.Key, x.Value }))
                        {
                            // Strips the seven-character "md.log." prefix and the "." plus month
                            // suffix. For "md.log.abc.YYYY-MM" (length 18, month length 7),
                            // Substring(7, 18 − 15) gives "abc".
                            string mid = x.Key.Substring(7, x.Key.Length - (7 + month.Length + 1));
                            // A member's own log, or any log when the caller is the boss, is
                            // returned whole. Other members' logs are cut down to rows addressed
                            // to the caller.
                            if (mid == me || MdBoss)
                            {
                                logs[mid] = x.Value;
                            }
                            else if (x.Value != null && x.Value.Contains("\"forId\""))
                            {
                                try
                                {
                                    var mine = new JsonArray();
                                    foreach (var row in JsonNode.Parse(x.Value) as JsonArray ?? new JsonArray())
                                    {
                                        // A non-string `forId` makes `GetValue<string>` throw
                                        // `InvalidOperationException`. The catch below then drops
                                        // that member's whole log from the result.
                                        if (row?["forId"]?.GetValue<string>() == me)
                                        {
                                            // A JSON node can belong to only one parent, so each
                                            // row is cloned before it is added to the new array.
                                            mine.Add(row.DeepClone());
                                        }
                                    }
                                    if (mine.Count > 0)
                                    {
                                        logs[mid] = mine.ToJsonString();
                                    }
                                }
                                catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
                            }
                        }
                        return logs;
                    }
                default:
                    throw new UserError("Unknown action: " + method);
            }
        }

        // ── 会社の書類 ──
        private string PapersRoot(string owner)
            => HubSync.PapersRoot(owner, core.Paths.Root);

        /// <summary>保管フォルダからの実体パス（ファイルが無ければ null）</summary>
        private string PaperPath(CompanyPaper x)
        {
            if (x.File is null) { return null; }
            // The root depends on the owner ("gc" or "sub"), and the stored relative `File` is
            // joined to it and normalized.
            string root = PapersRoot(x.Owner);
            return Path.GetFullPath(Path.Combine(root, x.File));
        }

        /// <summary>会社ごとの要件: 既定の要件から非表示のものを除き、その会社の追加要件を後ろに足す</summary>
        public List<SubRequirement> SubReqsFor(SubProfile s)
        {
            // Hidden keys match without regard to case and apply to both the default and the extra
            // requirements. Defaults come first, then extras.
            var all = SubRequirements();
            if (s is null) { return all; }
            var hide = new HashSet<string>(s.HiddenReqs ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            return all.Where(r => !hide.Contains(r.Key)).Concat((s.ExtraReqs ?? new List<SubRequirement>()).Where(r => !hide.Contains(r.Key))).ToList();
        }

        /// <summary>
        /// `exists` is true only when a file is recorded and is present on disk right now.
        /// </summary>
        private object PaperOut(CompanyPaper x)
            => new { x.Id, x.Owner, x.OwnerId, x.Company, x.Name, x.Type, x.Added, x.AddedBy, x.Expires, x.ReqKey,
                exists = x.File != null && PaperPath(x) is { } p && File.Exists(p) };

        private object PapersCall(string method, JsonElement a)
        {
            switch (method)
            {
                case "papers.list":
                    {
                        string owner = S(a, "owner");
                        Guid? cid = Arg<Guid?>(a, "id");
                        // An empty owner is passed on as null, together with the optional company
                        // id.
                        return core.Subs.Papers(owner.Length > 0 ? owner : null, cid).Select(PaperOut).ToList<object>();
                    }
                case "papers.add":
                    NeedEdit();
                    {
                        // Any owner other than "gc" is treated as "sub".
                        string owner = S(a, "owner") == "gc" ? "gc" : "sub";
                        Guid id = Arg<Guid>(a, "id");
                        string company = S(a, "company").Trim();
                        // A company that is not saved yet (empty id) or has no name cannot get
                        // papers.
                        if (id == Guid.Empty || company.Length == 0)
                        {
                            throw new UserError("Save the company first, then add its paperwork.");
                        }
                        string path = Arg<string>(a, "path");
                        string data = Arg<string>(a, "data");
                        string name = Arg<string>(a, "name");
                        var p = new CompanyPaper { Owner = owner, OwnerId = id, Company = company, Type = Arg<string>(a, "type"),
                            Expires = Arg<string>(a, "expires"), ReqKey = Arg<string>(a, "reqKey"), AddedBy = Me.FullName,
                            Added = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) };
                        // With neither a path nor inline data, the user picks a file. Cancelling
                        // returns null and nothing is saved.
                        if (string.IsNullOrEmpty(path) && string.IsNullOrEmpty(data))
                        {
                            path = ui.OpenFile("Add paperwork for " + company,
                                "Paperwork (*.pdf;*.jpg;*.png;*.docx;*.xlsx)|*.pdf;*.jpg;*.jpeg;*.png;*.docx;*.doc;*.xlsx;*.xls|All files|*.*",
                                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                            if (path is null) { return null; }
                        }
                        // `GetFileName` strips any folders from a supplied name, so the file lands
                        // directly in the company folder.
                        name = Path.GetFileName(string.IsNullOrEmpty(name) ? path : name);
                        // Files go under the owner root in a folder named from
                        // `SafeName(company)`, which is created if needed.
                        string dir = Path.Combine(PapersRoot(owner), SafeName(company));
                        Directory.CreateDirectory(dir);
                        string dest = Path.Combine(dir, name);
                        if (File.Exists(dest))
                        {
                            // On a name clash, "_" and the first four hex digits of the new paper
                            // id are added, for example "w9.pdf" becomes "w9_3fa8.pdf".
                            dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + "_" + p.Id.ToString("N")[..4] + Path.GetExtension(name));
                        }
                        if (!string.IsNullOrEmpty(data))
                        {
                            byte[] bytes;
                            // Inline data may be a data URL. Only the text after the first comma
                            // is base64-decoded.
                            try { bytes = Convert.FromBase64String(data.Contains(',') ? data[(data.IndexOf(',') + 1)..] : data); }
                            catch (FormatException) { throw new UserError("That file could not be read."); }
                            // The 40 MB cap (41,943,040 bytes) is checked on the decoded bytes.
                            if (bytes.Length > 40 * 1024 * 1024)
                            {
                                throw new UserError("That file is over 40 MB. Save a smaller copy and add that.");
                            }
                            File.WriteAllBytes(dest, bytes);
                        }
                        else
                        {
                            File.Copy(path, dest, true);
                        }
                        // The record keeps the name actually written, which may include the clash
                        // suffix.
                        p.Name = Path.GetFileName(dest);
                        // The path is stored relative to the owner root, so `PaperPath` resolves
                        // it against whatever root `PapersRoot` gives later.
                        p.File = Path.GetRelativePath(PapersRoot(owner), dest);
                        // The record is saved only after the file is written, so a failed write
                        // leaves no record behind.
                        core.Subs.SavePaper(p);
                        return PaperOut(p);
                    }
                case "papers.update":
                    NeedEdit();
                    {
                        CompanyPaper p = core.Subs.Paper(Arg<Guid>(a, "id")) ?? throw new UserError("That paper could not be found.");
                        // Only properties present in the request are changed. Absent ones keep
                        // their old values.
                        if (a.TryGetProperty("type", out _)) { p.Type = Arg<string>(a, "type"); }
                        if (a.TryGetProperty("expires", out _)) { p.Expires = Arg<string>(a, "expires"); }
                        if (a.TryGetProperty("reqKey", out _)) { p.ReqKey = Arg<string>(a, "reqKey"); }
                        core.Subs.SavePaper(p);
                        return PaperOut(p);
                    }
                case "papers.open":
                    {
                        CompanyPaper p = core.Subs.Paper(Arg<Guid>(a, "id")) ?? throw new UserError("That paper could not be found.");
                        string path = PaperPath(p);
                        if (path is null || !File.Exists(path))
                        {
                            // The message names the GC or Sub folder, depending on the paper's
                            // owner.
                            throw new UserError($"{p.Name} is missing from the {( p.Owner == "gc" ? "GC" : "Sub" )} folder.");
                        }
                        ui.Open(path);
                        return true;
                    }
                case "papers.folder":
                    {
                        string owner = S(a, "owner") == "gc" ? "gc" : "sub";
                        string company = S(a, "company").Trim();
                        string dir = company.Length > 0 ? Path.Combine(PapersRoot(owner), SafeName(company)) : PapersRoot(owner);
                        // The folder is created first, so opening it works even for a company with
                        // no papers yet.
                        Directory.CreateDirectory(dir);
                        ui.Open(dir);
                        return dir;
                    }
                case "papers.path":
                    {
                        string owner = S(a, "owner") == "gc" ? "gc" : "sub";
                        string company = S(a, "company").Trim();
                        // Computes the same folder as `papers.folder` but neither creates nor
                        // opens it.
                        return company.Length > 0 ? Path.Combine(PapersRoot(owner), SafeName(company)) : PapersRoot(owner);
                    }
                case "papers.delete":
                    NeedEdit();
                    {
                        CompanyPaper p = core.Subs.Paper(Arg<Guid>(a, "id")) ?? throw new UserError("That paper could not be found.");
                        // The record is removed before the file. A locked file (`IOException`)
                        // stays on disk while the call still reports success.
                        core.Subs.DeletePaper(p.Id);
                        string path = PaperPath(p);
                        if (path != null && File.Exists(path))
                        {
                            try { File.Delete(path); } catch (IOException) { }
                        }
                        return true;
                    }
                default:
                    throw new UserError("Unknown action: " + method);
            }
        }
        // ── Payments ──
        private object PayCall(string method, JsonElement a)
        {
            // For list, add, edit and delete, a bid with a team snapshot is handed to `TeamPay`
            // and the local cases are skipped. `pay.all` never takes this path.
            if (method is "pay.list" or "pay.add" or "pay.edit" or "pay.delete") { var snap = TeamSnap(Arg<Guid>(a, "id")); if (snap != null) { return TeamPay(method, a, Arg<Guid>(a, "id"), snap); } }
            switch (method)
            {
                case "pay.list":
                    {
                        var r = MyEstimate(Arg<Guid>(a, "id")); return PayJob(r);
                    }
                case "pay.add":
                case "pay.edit":
                    {
                        var r = PayEditable(Arg<Guid>(a, "id"));
                        var list = core.Estimates.Payments(r.Id);
                        // For an edit, the old amount is kept for the history line. An unknown
                        // `pid` shows as $0.00. The format turns 1234.5 into "$1,234.50".
                        var before = method == "pay.edit" ? (list.FirstOrDefault(p => p.Id == S(a, "pid"))?.Amount ?? 0m).ToString("$#,##0.00") : null;
                        var p = FillPayment(method, a, list);
                        // The summary reads, for example, "Payment changed: $500.00 → $750.00
                        // Check 1042 on " followed by the date from `Mdy`.
                        PaySave(r, list, $"{( method == "pay.add" ? "Payment recorded" : "Payment changed" )}: {( before != null ? before + " → " : "" )}{p.Amount:$#,##0.00} {p.Method}{( p.Ref != null ? " " + p.Ref : "" )} on {Mdy(p.Date)}");
                        // The row is read again after saving so the totals reflect the new payment
                        // list.
                        return PayJob(core.Estimates.Row(r.Id));
                    }
                case "pay.delete":
                    {
                        var r = PayEditable(Arg<Guid>(a, "id"));
                        var list = core.Estimates.Payments(r.Id);
                        // The payment must still be in the stored list, matched by its `pid`.
                        var p = list.FirstOrDefault(x => x.Id == S(a, "pid")) ?? throw new UserError("That payment is no longer there.");
                        list.Remove(p);
                        PaySave(r, list, $"Payment deleted: {p.Amount:$#,##0.00} {p.Method}{( p.Ref != null ? " " + p.Ref : "" )} on {Mdy(p.Date)}");
                        return PayJob(core.Estimates.Row(r.Id));
                    }
                case "pay.all":
                    {
                        return PayAll();
                    }
                default:
                    throw new UserError("Unknown payments action.");
            }
        }

        private void PaySave(EstimateRow r, List<Payment> list, string summary)
        {
            // The whole estimate document is loaded, its payments replaced, and it is saved with
            // the summary as the change note. A document no longer on disk throws.
            Lorrazo.Contracts.EstimateDocument doc = core.Estimates.Load(r.Id) ?? throw new UserError("This bid is not on this PC any more.");
            EstimateStore.SetPayments(doc, list);
            Save(doc, summary);
        }

        private EstimateRow MyEstimate(Guid id)
        {
            var r = core.Estimates.Row(id);
            // Only estimates owned by the current user are served.
            if (r is null || r.OwnerId != Me.Id) { throw new UserError("This bid is not on this PC any more."); }
            return r;
        }
        private EstimateRow PayEditable(Guid id)
        {
            // Checks run in this order: edit permission, ownership, Won status, then no read-only
            // reason from the hub.
            NeedEstimateEdit();
            var r = MyEstimate(id);
            if (r.Status != "Won")
            {
                throw new UserError("Payments can only be recorded on a Won bid. Mark it Won in the Bid Tracker first.");
            }
            string ro = Hub.ReadOnlyWhy(id);
            if (ro != null) { throw new UserError(ro + " Payments can't be changed on this PC."); }
            return r;
        }

        private decimal AwardOf(EstimateRow r, Dictionary<Guid, Dictionary<string, string>> f = null)
        {
            // A caller may pass fields fetched for many rows at once. Otherwise this one row's
            // award field is loaded.
            f ??= core.Estimates.Fields(new[] { r.Id }, new[] { "bid.award.amount" });
            // The award field is parsed as an invariant number, so "12,500.00" gives 12500. A
            // missing or unparsable value falls back to the row's `Amount`.
            return f.TryGetValue(r.Id, out var fs) && decimal.TryParse(fs.GetValueOrDefault("bid.award.amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d)
                ? d : r.Amount;
        }

        private object PayJob(EstimateRow r)
        {
            var list = core.Estimates.Payments(r.Id);
            var award = AwardOf(r);
            // Outstanding is award minus paid and goes negative on overpayment: an award of 10,000
            // with 10,500 paid gives −500.
            decimal paid = list.Sum(p => p.Amount);
            return new
            {
                r.Id, job = Me.Initials + "-" + r.BidNumber, ProjectName = r.ProjectName ?? "", GcName = r.GcName ?? "", Salesman = r.Salesman ?? "", r.Status,
                award, paid, outstanding = award - paid,
                payments = list.OrderBy(p => p.Date).ThenBy(p => p.At),
                methods = EstimateStore.PayMethods,
                canEdit = r.Status == "Won" && core.CanEditEstimate && Hub.ReadOnlyWhy(r.Id) == null,
            };
        }

        /// <summary>
        /// Sums each bid's payments into one paid total per bid id.
        /// </summary>
        private Dictionary<Guid, decimal> PaidOf(IEnumerable<Guid> ids)
            => PaysOf(ids).ToDictionary(kv => kv.Key, kv => kv.Value.Sum(p => p.Amount));
    }
}
