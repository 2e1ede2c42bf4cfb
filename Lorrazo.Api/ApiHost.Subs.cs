/*
 * Serves the Sub Library actions: a subcontractor's profile, its quote PDFs, and email reminders.
 * SubsCall picks the action by name. Each action that changes data calls NeedEdit first. Actions
 * return either SubOut, which is the profile together with its requirements, the bids it is used
 * on and its quote rows, or QuotesOut, which is only the quote rows. AddQuote copies an uploaded
 * PDF into a folder per sub under SubQuotesDir and stores a path relative to that folder.
 * QuotePath later joins that path back onto the folder to open or delete the file.
 */
using System.Text.Json;
using Lorrazo.Calc;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    // ---------------- Sub Library ----------------

    object? SubsCall(string method, JsonElement a)
    {
        // Any action name not listed here falls to the default case and becomes a UserError.
        switch (method)
        {
            case "subs.list":
                return core.Subs.All()
                    .Select(s => new { s.Id, s.Company, s.Trade, s.Status })
                    .ToList();
            case "subs.requirements":
                return SubRequirements();
            case "subs.get":
                // A non-empty id looks the sub up by id. Otherwise the sub is found by its company
                // name.
                return SubOut(Arg<Guid?>(a, "id") is Guid id && id != Guid.Empty ? core.Subs.Get(id) : core.Subs.Find(S(a, "company")));

            case "subs.save":
            {
                NeedEdit();
                var sub = Arg<SubProfile>(a, "sub") ?? throw new UserError("Nothing to save.");
                // A real change of status records who made it and when; the reminder stamp is
                // kept from the stored profile.
                var before = core.Subs.Get(sub.Id);
                // A null status counts as "", so changing null to "" is not treated as a status
                // change.
                if ((before?.Status ?? "") != (sub.Status ?? ""))
                {
                    sub.StatusBy = Me.FullName;
                    sub.StatusAt = NowText();
                    // ApprovedMissing is cleared whenever the new status is anything other than
                    // "Approved".
                    if (sub.Status != "Approved") sub.ApprovedMissing = null;
                }
                else
                {
                    sub.StatusBy = before?.StatusBy;
                    sub.StatusAt = before?.StatusAt;
                }
                // The ??= keeps the stored reminder stamp only when the incoming profile has none.
                // A reminder stamp sent by the client takes priority.
                if (before != null) { sub.LastReminderAt ??= before.LastReminderAt; sub.LastReminderBy ??= before.LastReminderBy; }
                // An ArgumentException from saving is shown to the user as a UserError carrying
                // the same message.
                try { core.Subs.Save(sub); }
                catch (ArgumentException ex) { throw new UserError(ex.Message); }
                return SubOut(sub);
            }

            case "subs.delete":
                NeedEdit();
                core.Subs.Delete(Arg<Guid>(a, "id"));
                return true;

            // The sub's quote PDFs, one per quote #.

            // Asks for the sub's quote PDF and hands back its path, name and size.
            case "subs.pickQuote":
            {
                var path = ui.OpenFile("Upload the sub's quote", "Quote PDF (*.pdf)|*.pdf|All files|*.*", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                // Returns null when the dialog gives no path. Otherwise the size is read from the
                // file on disk.
                return path == null ? null : new { path, name = Path.GetFileName(path), bytes = new FileInfo(path).Length };
            }

            case "subs.addQuote":
                NeedEdit();
                return AddQuote(a);

            // Corrects a quote's number / date / project / values.
            case "subs.updateQuote":
            {
                NeedEdit();
                var q = core.Subs.Quote(Arg<Guid>(a, "id")) ?? throw new UserError("That quote could not be found.");
                q.QuoteNumber = S(a, "quoteNumber").Trim();
                q.Date = Arg<string>(a, "date");
                q.Project = Arg<string>(a, "project");
                q.Address = Arg<string>(a, "address");
                q.BidNumber = Arg<string>(a, "bidNumber");
                q.Amount = Arg<decimal?>(a, "amount");
                core.Subs.SaveQuote(q);
                return QuotesOut(core.Subs.Get(q.SubId));
            }

            case "subs.deleteQuote":
            {
                NeedEdit();
                var q = core.Subs.Quote(Arg<Guid>(a, "id")) ?? throw new UserError("That quote could not be found.");
                // The record is deleted before the file. If the file is locked, the IOException is
                // ignored and the record stays deleted.
                core.Subs.DeleteQuote(q.Id);
                // The PDF is also removed from the Sub Quotes folder.
                if (q.File != null)
                {
                    var p = QuotePath(q);
                    if (p != null && File.Exists(p)) { try { File.Delete(p); } catch (IOException) { } }
                }
                return QuotesOut(core.Subs.Get(q.SubId));
            }

            case "subs.openQuote":
            {
                var q = core.Subs.Quote(Arg<Guid>(a, "id")) ?? throw new UserError("That quote could not be found.");
                var path = QuotePath(q);
                // The quote's record can still exist after its PDF is gone, so this is reported to
                // the user instead of failing silently.
                if (path == null || !File.Exists(path)) throw new UserError("The PDF for quote " + q.QuoteNumber + " is missing from the Sub Quotes folder.");
                ui.Open(path); // opens in the default app
                return true;
            }

            // Gentle approval reminder: emails the sub with what's missing. Never automatic.
            case "subs.email":
            {
                NeedEdit();
                var sub = core.Subs.Get(Arg<Guid>(a, "id")) ?? throw new UserError("Save the sub's profile first.");
                var to = S(a, "to").Trim();
                // Only checks that the address is non-empty and contains '@'.
                if (to.Length == 0 || !to.Contains('@')) throw new UserError("Type the sub's email in the profile (Email) first.");
                // The subject is passed to WithCoverLine along with the body, and the result is
                // wrapped by WithAway. A non-null result from SendMail is an error message.
                var err = core.SendMail(to, S(a, "subject"), WithAway(WithCoverLine(S(a, "subject"), S(a, "body"))));
                if (err != null) throw new UserError(err);
                // The reminder stamp is written only after SendMail returns no error.
                sub.LastReminderAt = NowText();
                sub.LastReminderBy = Me.FullName;   // shown to the team in the Sub Library
                core.Subs.Save(sub);
                Serilog.Log.Information("Sub reminder emailed to {Company}", sub.Company);
                return SubOut(sub);
            }

            default:
                throw new UserError("Unknown action: " + method);
        }
    }

    object SubOut(SubProfile? s)
    {
        // Usage is looked up by company name, so a new sub with no company gets an empty map and
        // zero counts.
        Dictionary<Guid, (string BidNumber, HashSet<string> Instances)> used = s == null ? new() : core.Subs.UsedOn(s.Company);
        return new
        {
            sub = s,
            reqs = SubReqsFor(s),
            catalog = SubRequirements(),
            usedOn = used.Count,
            usedBids = used.Values.Select(v => v.BidNumber).OrderBy(b => b).ToList(),
            quotes = s == null ? new List<object>() : QuoteRows(s, used),
            mail = core.MailConfigured,
            user = core.User?.FullName,
        };
    }

    object QuotesOut(SubProfile? s) => s == null ? new List<object>() : QuoteRows(s, core.Subs.UsedOn(s.Company));

    List<object> QuoteRows(SubProfile s, Dictionary<Guid, (string BidNumber, HashSet<string> Instances)> used) =>
        core.Subs.Quotes(s.Id).Select(q => (object)new
        {
            q.Id, q.QuoteNumber, q.Date, q.Project, q.Address, q.BidNumber, q.Amount, q.UploadedBy, q.UploadedAt,
            hasFile = q.File != null,
            // In use while a bid still carries this quote's #; onBid is the first such bid.
            used = used.Values.Any(u => u.Instances.Contains(q.QuoteNumber)),
            onBid = used.Where(u => u.Value.Instances.Contains(q.QuoteNumber)).Select(u => (Guid?)u.Key).FirstOrDefault(),
        }).ToList();

    // ---------------- Sub quotes ----------------

    object AddQuote(JsonElement a)
    {
        // The quote needs a sub that has already been saved, because every quote row holds its
        // SubId.
        var sub = core.Subs.Get(Arg<Guid>(a, "subId")) ?? throw new UserError("Save the sub's profile first (Company name), then upload the quote.");
        var no = S(a, "quoteNumber").Trim();
        if (no.Length == 0) throw new UserError("Type the Quote # from the sub's quote.");
        var q = new SubQuoteFile
        {
            SubId = sub.Id, QuoteNumber = no,
            Date = Arg<string>(a, "date"), Project = Arg<string>(a, "project"), Address = Arg<string>(a, "address"),
            BidNumber = Arg<string>(a, "bidNumber"), Amount = Arg<decimal?>(a, "amount"),
            UploadedBy = Me.FullName, UploadedAt = NowText(),
        };
        // The quote PDF is copied into Sub Quotes, in a folder per sub, so every bid can open it.
        // "data" is the file the browser sent (base64); "path" is used when the File dialog gave a path.
        var sourcePath = Arg<string>(a, "path");
        var data = Arg<string>(a, "data");
        var srcName = Arg<string>(a, "name");
        // The PDF is optional. Without a path or data, the quote is saved with File left null.
        if (!string.IsNullOrEmpty(sourcePath) || !string.IsNullOrEmpty(data))
        {
            // The name sent by the browser takes precedence over the dialog path. For example,
            // "Quote.PDF" gives ".pdf" and passes, while "quote.docx" is refused.
            var ext = Path.GetExtension(srcName ?? sourcePath ?? ".pdf").ToLowerInvariant();
            if (ext != ".pdf") throw new UserError("Only the sub's quote PDF is kept here (a .pdf file).");
            var dir = Path.Combine(SubQuotesDir, SafeName(sub.Company));
            Directory.CreateDirectory(dir);
            // Adding the first six hex digits of the quote's id keeps two quotes with the same
            // number from sharing a file. For example, quote "Q-12" is saved as "Q-12_" plus those
            // six characters plus ".pdf".
            var target = Path.Combine(dir, SafeName(no) + "_" + q.Id.ToString("N")[..6] + ".pdf");
            if (!string.IsNullOrEmpty(data))
            {
                byte[] bytes;
                // A data URL such as "data:application/pdf;base64,…" is cut after its first comma.
                // A plain base64 string is decoded as it is.
                try { bytes = Convert.FromBase64String(data.Contains(',') ? data[(data.IndexOf(',') + 1)..] : data); }
                catch (FormatException) { throw new UserError("That file could not be read."); }
                if (bytes.Length > MaxFileBytes) throw new UserError("That PDF is over 25 MB. Save a smaller copy and upload that.");
                File.WriteAllBytes(target, bytes);
            }
            else File.Copy(sourcePath!, target, true);
            // The stored path is relative to SubQuotesDir, and QuotePath combines it with that
            // folder again.
            q.File = Path.GetRelativePath(SubQuotesDir, target);
        }
        core.Subs.SaveQuote(q);
        return QuotesOut(sub);
    }

    static string SafeName(string s)
    {
        // Invalid filename characters and every '.' become '_'. For example, " A.B Co. " is
        // trimmed and becomes "A_B Co_".
        var cleaned = new string(s.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '.' ? '_' : c).ToArray());
        // An empty result falls back to "Sub", and longer names are cut to 60 characters.
        return cleaned.Length == 0 ? "Sub" : cleaned[..Math.Min(cleaned.Length, 60)];
    }

    /// The full path of a quote's PDF (inside Sub Quotes), or null if it has none.
    string? QuotePath(SubQuoteFile q) => q.File == null ? null : Path.GetFullPath(Path.Combine(SubQuotesDir, q.File));
}
