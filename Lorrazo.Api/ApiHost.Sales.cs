/*
 * Handles the BidWise Sales calls of the API host. SalesCall picks an action by method name, reads
 * its arguments from a JsonElement and returns an anonymous object or a plain value. Bid figures
 * go into an estimate's Extra keys, and SalesInputs reads them back: it uses the sheet's sub total
 * with accepted change orders, or, when that total is zero, the typed sub total with a stored JSON
 * list of change orders and alternates. Leads, sent mail and option lists go through one lazily
 * created SalesLeads, always keyed by the current user's id. Link state comes from SlLink, or from
 * SdLink in the Sales Demo, where SdPrefs rewrites the stored prefs with the demo's mode and
 * change orders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Serilog;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Microsoft.Data.Sqlite;
using Lorrazo.Licensing;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    // A backup, opened without attaching it: read from a temporary copy of its
    // database, without touching the open one.
    private static T WithBackupDb<T>(string zipPath, Func<LorrazoDb, T> read)
    {
        // A GUID in the name gives each call its own temporary file, so two reads never share one;
        // the finally block removes it whether the read succeeds or throws.
        string tmp = Path.Combine(Path.GetTempPath(), "lorrazo-restore-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // The zip is closed before the database is opened, and a backup without the database
            // entry stops here with a UserError.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
                (zip.GetEntry("Database/lorrazo.db") ?? throw new UserError("That file is not a BidWise backup."))
                    .ExtractToFile(tmp);
            using var fromDb = LorrazoDb.Open(tmp);
            return read(fromDb);
        }
        finally
        {
            // Pooled SQLite connections can keep the temporary file open, so the pools are cleared
            // first or the Delete below could fail with the file in use.
            SqliteConnection.ClearAllPools();
            // A file that still cannot be deleted is left behind, so the read's result or its
            // exception is not replaced by an IOException.
            try { File.Delete(tmp); } catch (IOException) { }
        }
    }

    // The salesman's leads (this seat's own BidWise Sales book).
    private SalesLeads Leads => leads ??= new SalesLeads(core.Settings);

    // The address mail goes out from.
    private string MailFrom => core.MailMode == "smtp"
        ? core.Settings.Get("smtp.from") is { Length: > 0 } f ? f : core.Settings.Get("smtp.user")
        : core.Settings.Get("mail.oauthEmail");

    // Whether mail is set up, and the name (and account) it sends as.
    private object SlMailInfo()
    {
        // connected only means an account is set up; ready means it has also been tested.
        var hasAccount = core.MailConfigured;
        var ready = core.MailTested;
        // The sender name falls back to first and last name, trimmed so a missing half leaves no
        // stray space; limited is true for plain users.
        return new
        {
            connected = hasAccount,
            ready,
            mode = core.MailMode,
            from = MailFrom,
            name = core.Settings.Get("smtp.fromName") is { Length: > 0 } n ? n : (Me.FirstName + " " + Me.LastName).Trim(),
            limited = Me.Role == Role.User,
            demo = AppPaths.Demo,
        };
    }

    // A calendar file in the user's Calendar folder; its path back.
    private string SlIcsFile(List<Ics.Event> ev, string organizer = null, IEnumerable<string> attendees = null, string name = "BidWise dates")
    {
        // The folder is created on each call, so a first call works on a fresh profile.
        var dir = core.UserDir("Calendar");
        Directory.CreateDirectory(dir);
        // Each character Windows forbids in a file name becomes an underscore, for example "Walk:
        // 3/4" becomes "Walk_ 3_4".
        var safe = new string([.. name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]).Trim();
        // The name is cut to 60 characters; a name that is blank after trimming falls back to
        // "BidWise dates".
        if (safe.Length > 60) safe = safe.Substring(0, 60);
        // The same name always gives the same path, so a later file overwrites an earlier one, for
        // example each "invite".
        var path = Path.Combine(dir, (safe.Length > 0 ? safe : "BidWise dates") + ".ics");
        // Written as UTF-8 without a byte order mark; a blank smtp.fromName passes null as the
        // organizer's display name.
        File.WriteAllText(path, Ics.Build(ev, organizer, NullIfBlank(core.Settings.Get("smtp.fromName")), attendees, "BidWise Sales"),
            new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Whitespace-only text counts as blank, so it is never sent on as a name.
    /// </summary>
    private static string NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Link actions need a Sales license; any other license ends the call with this message.
    /// </summary>
    private SalesLicense SalesLic() =>
        core.License as SalesLicense
        ?? throw new UserError("The invite code is for BidWise Sales. In LORRAZO BidWise, invite salesmen in Integrate › Team.");

    // The link to the manager's team, as the web side shows it.
    private object SlLink()
    {
        // The Sales Demo answers from its own state before any license is looked at.
        if (AppPaths.SalesDemo) return SdLink();
        // Without a Sales license the reply is "solo", with nulls and false in place of the link's
        // values and no seat or limited field.
        if (core.License is not SalesLicense sl)
            return new
            {
                status = "solo",
                company = (string)null,
                email = (string)null,
                message = (string)null,
                approved = false,
                folder = (string)null,
                reachable = false,
                last = (string)null,
                error = (string)null,
                keyReady = false,
                disclaimer = (JsonElement?)null,
                log = (JsonElement?)null,
            };
        // keyReady needs both the approval and the hub's key; limited is true only when the
        // setting is exactly "1".
        return new
        {
            status = sl.LinkStatus,
            company = sl.Company,
            email = sl.LinkEmail,
            message = sl.LinkMessage,
            approved = sl.Approved,
            seat = sl.Seat,
            limited = core.Settings.Get("sl.link.limited") == "1",
            folder = Hub.CompanyFolder,
            reachable = Hub.FolderReachable,
            last = Hub.Last,
            error = Hub.Error,
            keyReady = sl.Approved && Hub.KeyReady,
            disclaimer = sl.Json("sl.link.disclaimer"),
            log = sl.Json("sl.link.log"),
        };
    }

    /// <summary>
    /// n is 1-based, matching the co[n] keys, and the status is compared exactly, case included.
    /// </summary>
    public static bool CoAccepted(EstimateDocument d, int n) => d.Get($"co[{n}].status") == "Accepted";

    // A bid's sales figures: the base (the sheet's sub total, or the one typed
    // for the bid), its profit, and every accepted Change Order with a nonzero
    // cost, each at its own profit.
    public static (decimal sub, decimal? profitPct, List<CoAdjust> cos) SalesInputs(
        EstimateDocument d, SheetResult main, List<SheetResult> cos)
    {
        // Sample estimates add no change orders. Otherwise index i becomes n = i + 1, and only
        // accepted orders with a nonzero sub total are kept, each at its own profit or 0 when it
        // has none. For example, orders with sub totals 0 and 1200, the second accepted at 0.2,
        // give one CoAdjust(1200, 0.2).
        var add = d.IsSample
            ? new List<CoAdjust>()
            : cos.Select((c, i) => new { c, n = i + 1 })
                .Where(x => x.c.SubTotalJobCost != 0 && CoAccepted(d, x.n))
                .Select(x => new CoAdjust(x.c.SubTotalJobCost, x.c.TotalProfitPct ?? 0)).ToList();
        // The typed base is used only when the sheet's sub total is exactly zero and the typed
        // text parses with invariant culture. In that case the sheet's change orders are set aside
        // for the stored list.
        if (main.SubTotalJobCost == 0 && decimal.TryParse(d.Get(SalesSubKey), NumberStyles.Number, CultureInfo.InvariantCulture, out var typed))
        {
            // The profit is typed as a percent, so "25" becomes 0.25; an empty or unreadable value
            // gives null.
            var ownPct = decimal.TryParse(d.Get(SalesProfitKey), NumberStyles.Number, CultureInfo.InvariantCulture, out var p0) ? p0 / 100 : (decimal?)null;
            var stored = new List<CoAdjust>();
            // Text that is not valid JSON fails on Parse before any entry is read, so the typed
            // base then comes back with no change orders.
            try
            {
                // A missing or empty list leaves the base with no additions.
                var list = d.Get(SalesCosKey);
                if (!string.IsNullOrEmpty(list))
                    foreach (var e in JsonDocument.Parse(list).RootElement.EnumerateArray())
                    {
                        // Only kind "Alt" marks an alternate; any other kind, or none, is read as
                        // a change order.
                        var isAlt = e.TryGetProperty("kind", out var kd) ? kd.GetString() == "Alt" : false;
                        // Alternates count only when accepted is JSON true, while change orders
                        // count unless accepted is JSON false. For example, {"kind":"Alt"} is
                        // skipped but {"amount":500} is kept.
                        if (isAlt ? (!e.TryGetProperty("accepted", out var okv) || okv.ValueKind != JsonValueKind.True)
                                  : (e.TryGetProperty("accepted", out var okc) && okc.ValueKind == JsonValueKind.False)) continue;
                        var amount = Num(e, "amount");
                        // An entry's own pct counts when present and not null or "", and is
                        // divided by 100. Otherwise the bid's typed profit applies, or 0, so pct
                        // "" with a typed 25 gives 0.25.
                        var pct = e.TryGetProperty("pct", out var pe) && !(pe.ValueKind == JsonValueKind.String ? pe.GetString() == "" : pe.ValueKind == JsonValueKind.Null)
                            ? Num(e, "pct") / 100 : ownPct ?? 0;
                        // Zero amounts are dropped, as on the sheet path.
                        if (amount != 0) stored.Add(new CoAdjust(amount, pct));
                    }
            }
            catch (JsonException) { }
            // ownPct may be null here, when no profit was typed.
            return (typed, ownPct, stored);
        }
        // The sheet path returns the sheet's own profit, which may also be null.
        return (main.SubTotalJobCost, main.TotalProfitPct, add);
    }

    /// <summary>
    /// Actions that change bids, leads or the link, or that send mail, call NeedBoardEdit first;
    /// sl.set, sl.leadOpts, the read actions and the calendar actions do not.
    /// </summary>
    private async Task<object> SalesCall(string method, JsonElement a)
    {
        switch (method)
        {
            // Prefs are stored per user under SlKey; the machine name goes along with them.
            case "sl.get":
            {
                // The salesman's sheet; in the Sales Demo, with the demo's mode
                // and the sample change orders laid in.
                return new
                {
                    prefs = AppPaths.SalesDemo
                        ? SdPrefs(core.Settings.Get(SlKey, Me.Id))
                        : core.Settings.Get(SlKey, Me.Id),
                    demo = AppPaths.SalesDemo,
                    machine = Environment.MachineName,
                    link = SlLink(),
                };
            }

            case "sl.bid":
            {
                // The bid must be on the board or already saved as an estimate; with neither, the
                // call stops with a UserError.
                NeedBoardEdit();
                var id = Arg<Guid>(a, "id");
                var row = Board.One(id);
                var doc = core.Estimates.Load(id);
                if (doc == null)
                {
                    if (row == null) throw new UserError("That bid is not on your list any more.");
                    // With no saved estimate, one is built from the board's card and padded before
                    // the figures are laid in.
                    doc = DocFromBid(row);
                    AppCore.Pad(doc);
                }
                else if (row != null)
                {
                    // The board's card is authoritative.
                    var h = doc.Header;
                    // The card's contact fields replace the estimate's header fields on every
                    // save.
                    h.Project = row.Project; h.Company = row.Gc; h.Contact = row.Contact;
                    h.Phone = row.Phone; h.Email = row.Email; h.Location = row.Location;
                    // The due date is copied only when it is exactly yyyy-MM-dd; any other text
                    // keeps the estimate's own date.
                    if (DateTime.TryParseExact(row.Due, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var dt)) h.BidDueDate = dt;
                }

                // A manual Job Total (the full price).
                var amtText = (S(a, "amount") ?? "").Replace("$", "").Replace(",", "").Trim();
                // Only the key's presence matters: an absent amount leaves the stored total alone,
                // while a blank one clears it.
                if (a.TryGetProperty("amount", out _))
                {
                    // "$" and "," are stripped first. "$52,900.505" is stored as 52900.50, since
                    // decimal Math.Round rounds halves to even. Negative values and values of a
                    // billion or more are refused.
                    if (amtText.Length == 0) doc.Extra.Remove("sales.amount");
                    else if (decimal.TryParse(amtText, NumberStyles.Number, CultureInfo.InvariantCulture, out var amt)
                          && amt >= 0 && amt < 1_000_000_000) doc.Extra["sales.amount"] = Math.Round(amt, 2).ToString(CultureInfo.InvariantCulture);
                    else throw new UserError("Type the Job Total in dollars (the full bid price), for example 52,900.");
                }
                // The sub total and profit are touched only when the call sends their keys.
                if (a.TryGetProperty("sub", out _)) SdKeep(SalesSubKey, S(a, "sub"), doc);
                if (a.TryGetProperty("profit", out _)) SdKeep(SalesProfitKey, S(a, "profit"), doc);
                // Any other mode is ignored; every change order is set to the bid's mode, so all
                // parts price the same way.
                if (S(a, "mode") is "Margin" or "Markup")
                {
                    doc.Main.Mode = S(a, "mode") == "Markup" ? ProfitMode.Markup : ProfitMode.Margin;
                    foreach (var co in doc.ChangeOrders) co.Mode = doc.Main.Mode;
                }
                // This raw text is what SalesInputs reads back. It is capped at 40000 characters,
                // and an empty array removes the key.
                if (a.TryGetProperty("cos", out var cosList) && cosList.ValueKind == JsonValueKind.Array)
                {
                    var raw = cosList.GetRawText();
                    if (raw.Length > 40000) throw new UserError("Too many change orders and alternates on this bid to keep.");
                    if (cosList.GetArrayLength() == 0) doc.Extra.Remove(SalesCosKey);
                    else doc.Extra[SalesCosKey] = raw;
                }
                // The system is set only when its text names a CommissionSystem member; unknown
                // names keep the current one.
                if (a.TryGetProperty("com", out var com) && com.ValueKind == JsonValueKind.Object)
                {
                    if (Enum.TryParse<CommissionSystem>(D(com, "system"), out var sys)) doc.Main.Commission = sys;
                    Dc("commission.perjob", D(com, "perJob"), doc);
                    Dc("commission.pergp", D(com, "perGp"), doc);
                    Dc("commission.shopcut", D(com, "shopCut"), doc);
                    Dc("commission.split", D(com, "split"), doc);
                    // At most five tiers are read. i counts every entry, so a malformed entry
                    // leaves its slot as it was; [[0,5],"x",[100000,7]] writes tier0 and tier2
                    // only.
                    if (com.TryGetProperty("tiers", out var ti) && ti.ValueKind == JsonValueKind.Array)
                    {
                        var i = 0;
                        foreach (var tier in ti.EnumerateArray().Take(5))
                        {
                            if (tier.ValueKind == JsonValueKind.Array && tier.GetArrayLength() >= 2)
                            {
                                Dc($"commission.tier{i}.from", tier[0].GetRawText(), doc);
                                Dc($"commission.tier{i}.points", tier[1].GetRawText(), doc);
                            }
                            i++;
                        }
                    }
                }
                // The reply's total comes from TotalWithCo on the saved document.
                Save(doc, "Job Total");
                return new
                {
                    id,
                    total = EstimateStore.TotalWithCo(doc),
                };
            }

            case "sl.link":
            {
                NeedBoardEdit();
                var sl = SalesLic();
                // The disclaimer is optional; without it a default JsonElement is passed.
                await sl.LinkAsync(S(a, "code"), S(a, "email"),
                    a.TryGetProperty("disclaimer", out var dj) ? dj : default);
                return SlLink();
            }
            case "sl.linkStatus":
                // Without a Sales license the link state is returned without a status check.
                if (core.License is not SalesLicense slx) return SlLink();
                // A failed status check is swallowed, so the reply still shows the last known link
                // state.
                try { await slx.StatusAsync(); } catch (UserError) { }
                return SlLink();
            case "sl.unlink":
            {
                // The link is removed first, then the board is trimmed with DropOthers for this
                // user.
                NeedBoardEdit();
                await SalesLic().UnlinkAsync();
                Board.DropOthers(BbMe);
                return SlLink();
            }

            case "sl.set":
            {
                var v = S(a, "value");
                // The value must be valid JSON and at most 40000 characters, or nothing is stored.
                if (v.Length > 40000) throw new UserError("Too much to keep. Shorten your email templates.");
                try { System.Text.Json.JsonDocument.Parse(v); }
                catch (JsonException) { throw new UserError("The settings could not be read."); }
                // In the demo the prefs are rewritten by SdPushCos before storing, and the reply
                // carries the demo's prefs instead of true.
                if (AppPaths.SalesDemo) v = SdPushCos(v);
                core.Settings.Set(SlKey, v, Me.Id);
                return AppPaths.SalesDemo ? new { prefs = SdPrefs(v) } : (object)true;
            }

            // ---- BidWise Sales: leads ----
            // The salesman's leads and his option lists, in one call.
            case "sl.leads":
                // Leads, the user's option lists and the fixed status and temperature lists come
                // back together.
                return new
                {
                    leads = Leads.All(Me.Id),
                    options = Leads.GetOptions(Me.Id),
                    statuses = SalesLeads.Statuses,
                    temps = SalesLeads.Temps,
                };

            case "sl.leadSave":
            {
                // Save one lead, new or changed, with any that look like the same one.
                NeedBoardEdit();
                // A lead that cannot be read as a SalesLeads.Lead ends the call with a UserError.
                var lead = Arg<SalesLeads.Lead>(a, "lead") ?? throw new UserError("The lead could not be read.");
                var res = Leads.Save(Me.Id, lead);
                // Possible duplicates come back with only their short fields.
                return new
                {
                    lead = res.Lead,
                    dupes = res.Dupes.Select(d => new
                        { id = d.Id, no = d.No, company = d.Company, contact = d.Contact, project = d.Project, status = d.Status }).ToList(),
                    added = res.Added,
                };
            }

            case "sl.leadNote":
                NeedBoardEdit();
                // Missing note text is passed as an empty string; the next-step fields may be
                // null.
                return Leads.Note(Me.Id, Arg<Guid>(a, "id"), S(a, "kind"), Arg<string>(a, "text") ?? "",
                    Arg<string>(a, "nextStep"), Arg<string>(a, "nextDate"), Arg<string>(a, "nextTime"));

            case "sl.leadDel":
                NeedBoardEdit();
                // The reply is always true once Delete returns.
                Leads.Delete(Me.Id, Arg<Guid>(a, "id"));
                return true;

            case "sl.leadOpts":
            {
                // Options that cannot be read end the call; the reply is whatever SaveOptions
                // returns.
                var o = Arg<SalesLeads.Options>(a, "options") ?? throw new UserError("The lead options could not be read.");
                return Leads.SaveOptions(Me.Id, o);
            }

            case "sl.leadImport":
            {
                NeedBoardEdit();
                // A missing rows argument imports nothing and returns the counts from an empty
                // import.
                var rows = Arg<List<Dictionary<string, string>>>(a, "rows") ?? [];
                var (added, skipped, errors) = Leads.Import(Me.Id, rows);
                return new { added, skipped, errors };
            }

            case "sl.leadConvert":
            {
                NeedBoardEdit();
                var lead = Leads.One(Me.Id, Arg<Guid>(a, "id")) ?? throw new UserError("That lead is not in BidWise Sales any more.");
                // A lead already linked to a bid that is still on the board and not deleted
                // returns that bid with same set to true, and nothing new is made.
                if (lead.BidId is { } bidId && Board.One(bidId) is { Deleted: null } own)
                    return new { bid = own, lead, same = true };

                var nb = new BidBoard.Bid
                {
                    Project = (Arg<string>(a, "project")?.Trim()) is { Length: > 0 } pp ? pp : (lead.Project ?? ""),
                    Gc = lead.Company,
                    Contact = lead.Contact,
                    Phone = lead.Phone,
                    Email = lead.Email,
                    Location = lead.Location,
                    Size = lead.Size,
                    Due = S(a, "due"),
                    DueTime = Arg<string>(a, "dueTime"),
                    Sale = lead.Kind is null or "GC" ? "Bid" : "Direct",
                    Scope = lead.Flooring ?? "",
                    Notes = string.Join("\n", new[] { "From lead " + lead.No + (lead.Source is null ? "" : " (" + lead.Source + ")"), lead.Notes }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    Source = "sales",
                };
                nb.More["lead"] = lead.No;
                // The bid is saved before the lead is marked, so the lead records the saved bid's
                // id and number.
                var sv = Board.Save(nb, BbMe, BbOwnHighest());
                var link = Leads.MarkConverted(Me.Id, lead.Id, sv.Bid.Id, sv.Bid.No);
                // same lists the board's matching jobs in their short form.
                return new { bid = sv.Bid, lead = link, same = sv.SameJob.Select(BbShort).ToList() };
            }

            // ---- BidWise Sales: the email composer ----
            case "sl.mailInfo":
                return SlMailInfo();
            // What this salesman has sent.
            case "sl.sent":
                return Leads.SentList(Me.Id);

            case "sl.mail":
            {
                NeedBoardEdit();
                var to = S(a, "to").Trim();
                var cc = Arg<string>(a, "cc")?.Trim();
                var sub = S(a, "subject").Trim();
                var body = S(a, "body");
                var recipients = to.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (recipients.Length == 0 || recipients.Any(x => !System.Text.RegularExpressions.Regex.IsMatch(x, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")))
                    throw new UserError("Type the email address it goes to (two or more: put a comma between them).");
                if (sub.Length == 0) throw new UserError("Type the subject.");
                if (body.Trim().Length == 0) throw new UserError("Type the message.");
                List<string> attach = [];
                // Dates go along as a calendar file; as an invite when asked.
                var ev = Arg<List<Ics.Event>>(a, "events");
                var invite = Arg<bool>(a, "invite");
                // A calendar file is attached only when there are events. With invite set, it
                // carries this user as organizer and the recipients as attendees.
                if (ev is { Count: > 0 })
                    attach.Add(SlIcsFile(ev, invite ? MailFrom : null, invite ? recipients : null, invite ? "invite" : "BidWise dates"));
                // The full typed "to" text goes to SendMail; any error text it returns becomes a
                // UserError, and nothing is recorded.
                var err = core.SendMail(to, sub, WithAway(body), string.IsNullOrWhiteSpace(cc) ? null : cc, attach);
                if (err != null) throw new UserError(err);
                // What it sent, so the salesman can see what he sent.
                var refKind = Arg<string>(a, "refKind");
                var refId = Arg<string>(a, "refId");
                // The record keeps the body as typed, before WithAway, and the local time without
                // an offset.
                Leads.AddSent(Me.Id, new SalesLeads.Sent
                {
                    At = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    To = to, Cc = cc, Subject = sub, Body = body,
                    Ref = Arg<string>(a, "ref"), RefId = refId, RefKind = refKind,
                    Invite = invite && ev is { Count: > 0 },
                });
                // A note is added only when the reference is a lead id that still exists for this
                // user.
                if (refKind == "lead" && Guid.TryParse(refId, out var leadId) && Leads.One(Me.Id, leadId) != null)
                    Leads.Note(Me.Id, leadId, "email", "Emailed " + to + ": " + sub, null, null, null);
                return new { sent = true, from = MailFrom };
            }

            // Dates saved where the user picks.
            case "sl.icsSave":
            {
                // Missing events give a file with no events.
                var ev = Arg<List<Ics.Event>>(a, "events") ?? [];
                var fileName = (Arg<string>(a, "fileName") ?? "BidWise dates").Trim();
                var text = Ics.Build(ev, null, null, null, "BidWise Sales");
                // Unlike SlIcsFile, this name is not cut to a length; ".ics" is added in any case
                // when missing.
                var safe = new string([.. fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]);
                if (!safe.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)) safe += ".ics";
                var to = ui.SaveFile("Save calendar file", "Calendar file (*.ics)|*.ics",
                    safe, core.UserDir("Calendar"));
                // A cancelled dialog returns null and writes nothing.
                if (to == null) return null;
                File.WriteAllText(to, text, new UTF8Encoding(false));
                if (Arg<bool>(a, "open")) ui.Open(to);
                return to;
            }
            // A date, in the salesman's own calendar from here.
            case "sl.icsOpen":
            {
                var ev = Arg<List<Ics.Event>>(a, "events") ?? [];
                // Each open writes into the Calendar folder through SlIcsFile, so a repeat of the
                // same name overwrites the earlier file.
                var path = SlIcsFile(ev, null, null, Arg<string>(a, "fileName") ?? "BidWise date");
                ui.Open(path);
                return path;
            }
            // An invite file in the user's Calendar folder; its path back.
            case "sl.icsTemp":
            {
                // The file is always named "invite" with this user as organizer, so each call
                // replaces the last one.
                return SlIcsFile(Arg<List<Ics.Event>>(a, "events") ?? [], MailFrom,
                    Arg<List<string>>(a, "attendees"), "invite");
            }
            default:
                // Any unknown method name ends the call here.
                throw new UserError("Unknown BidWise Sales action.");
        }
    }

    // The Sales Demo's link: approved to the sample company once the demo is
    // connected, solo before.
    private object SdLink()
    {
        // A missing demo state counts as not connected.
        var state = Demo;
        if (state?.SalesConnected != true)
            return new
            {
                status = "solo",
                company = (string)null,
                email = (string)null,
                message = (string)null,
                approved = false,
                seat = false,
                limited = false,
                folder = (string)null,
                reachable = false,
                last = (string)null,
                error = (string)null,
                keyReady = false,
                disclaimer = (JsonElement?)null,
                log = (JsonElement?)null,
                demo = true,
            };
        // The company name falls back to the demo's own name when the setting is missing.
        return new
        {
            status = "approved",
            company = core.Settings.Get("company.name") ?? "Demo Flooring Company",
            email = state.Email,
            message = (string)null,
            approved = true,
            seat = true,
            limited = false,
            folder = "Sample company (no shared folder in the demo)",
            reachable = true,
            last = "Live: the same sample jobs as BidWise Demo",
            error = (string)null,
            keyReady = true,
            disclaimer = (JsonElement?)null,
            log = (JsonElement?)null,
            demo = true,
        };
    }

    // The demo's sheet: its mode, and the change orders of the sample estimates.
    private string SdPrefs(string raw)
    {
        JsonObject prefs;
        try
        {
            // Blank prefs, or JSON that is not an object, start from an empty object; unreadable
            // JSON does the same below.
            prefs = JsonNode.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            prefs = new JsonObject();
        }
        // mode is always overwritten, so a stored value never survives this read.
        prefs["mode"] = Demo?.SalesConnected ?? false ? "connected" : "solo";
        // A failure while pulling change orders is logged, and the prefs are still returned with
        // their mode.
        try { SdPullCos(prefs); }
        catch (Exception ex) { Log.Warning(ex, "Sales Demo: change orders from the sample estimates"); }
        return prefs.ToJsonString();
    }

    /// <summary>
    /// Any suffix containing "ALT", in any case, marks an alternate; every other suffix marks a
    /// change order.
    /// </summary>
    private static string SdKind(EstimateStore.CoInfo c) =>
        c.Suffix.Contains("ALT", StringComparison.OrdinalIgnoreCase) ? "Alt" : "CO";

    // The change order's own words, without its "Change Order #n:" lead.
    private static string SdWhat(EstimateStore.CoInfo c) =>
        Regex.Replace(c.Name, @"^\s*(?:Alternate|Change Order)\s*#\s*\d+\s*:\s*", "");

    /// <summary>
    /// Unknown statuses and null read as drafts. For example, "Change Order #2: Add base" with
    /// "Submitted" becomes "Add base · sent, waiting on the GC".
    /// </summary>
    private static string SdCoName(EstimateStore.CoInfo c, string status)
    {
        var what = SdWhat(c);
        var state = status switch
        {
            "Accepted" => "accepted, in the contract amount",
            "Denied" => "denied by the GC",
            "Submitted" => "sent, waiting on the GC",
            _ => "draft, not sent yet",
        };
        return what + " · " + state;
    }

    public static JsonObject SdCoEntry(EstimateStore.CoInfo c, SheetResult r)
    {
        // Only the exact status "Accepted" counts.
        var accepted = c.Status == "Accepted";
        var e = new JsonObject
        {
            ["kind"] = SdKind(c),
            ["no"] = CoNo(c.Suffix, c.N),
            ["name"] = SdCoName(c, c.Status),
        };
        // A missing sheet result gives an amount of 0, and SalesInputs then drops the entry.
        e["amount"] = r?.SubTotalJobCost ?? 0m;
        // total is zero for accepted orders and their own amount for the rest.
        e["total"] = accepted ? 0m : c.Amount;
        // The sheet's fraction is stored as a percent, since SalesInputs divides it by 100; 0.25
        // is stored as 25.
        e["pct"] = Math.Round((r?.TotalProfitPct ?? 0m) * 100, 10);
        e["accepted"] = accepted;
        e["status"] = c.Status;
        return e;
    }

    /// <summary>
    /// Entries match on kind and number together; when several match, the first one is used.
    /// </summary>
    private static JsonObject SdFind(JsonArray list, EstimateStore.CoInfo c) =>
        list.OfType<JsonObject>().FirstOrDefault(x => (string)x["kind"] == SdKind(c) && (string)x["no"] == CoNo(c.Suffix, c.N));

    /// <summary>
    /// &amp;&amp; binds before ||, so this is true when accepted is JSON true, or when a change
    /// order has no accepted field; alternates need true, as in SalesInputs.
    /// </summary>
    private static bool SdAcc(JsonObject x) =>
        x["accepted"]?.GetValueKind() == JsonValueKind.True
        || x["accepted"] == null && (string)x["kind"] == "CO";
}
